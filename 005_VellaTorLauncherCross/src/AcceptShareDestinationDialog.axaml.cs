/*
 * Asks the user where an accepted shared folder should be stored, showing its name and default
 * destination, and records the answer in Choice before closing. Each button sets one choice and
 * closes; the caller reads Choice after the window has closed.
 */
using Avalonia.Controls;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

public partial class AcceptShareDestinationDialog : Window
{
    /// <summary>
    /// Starts as NotNow, so a window closed without pressing any button reads as declining.
    /// </summary>
    internal AcceptShareDestinationChoice Choice { get; private set; } = AcceptShareDestinationChoice.NotNow;

    /// <summary>
    /// Only loads the layout; labels and button handlers are wired by the overload below, which
    /// chains here first.
    /// </summary>
    public AcceptShareDestinationDialog()
    {
        InitializeComponent();
    }

    public AcceptShareDestinationDialog(string folderDisplayName, string defaultDestination)
        : this()
    {
        Title = Loc.T("AcceptShare_WindowTitle");
        TitleText.Text = Loc.TF("AcceptShare_Heading", folderDisplayName);
        DestinationPathText.Text = defaultDestination;
        // Repeats the full path as a tooltip so it can be read on hover.
        ToolTip.SetTip(DestinationPathText, defaultDestination);

        NotNowButton.Click += (_, _) =>
        {
            Choice = AcceptShareDestinationChoice.NotNow;
            Close();
        };
        Helpers.EscapeDismiss.Bind(this, NotNowButton);

        ChangeLocationButton.Click += (_, _) =>
        {
            Choice = AcceptShareDestinationChoice.ChooseDifferentLocation;
            Close();
        };

        AcceptButton.Click += (_, _) =>
        {
            Choice = AcceptShareDestinationChoice.UseDefault;
            Close();
        };
    }
}
