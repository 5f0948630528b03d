/*
 * Shows a confirmation window for leaving a shared folder and reports the user's choice through
 * Confirmed. Blank or whitespace arguments are replaced with localized fallback text before
 * display. Cancel only closes the window, and only the leave button sets Confirmed before closing.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross;

public partial class LeaveFolderConfirmationDialog : Window
{
    public LeaveFolderConfirmationDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the named controls exist before they are filled.
    /// </summary>
    public LeaveFolderConfirmationDialog(string folderName, string ownerName, string localPath)
        : this()
    {
        // For example, "  Docs " becomes "Docs", while null or whitespace uses the localized
        // default.
        string normalizedFolderName = string.IsNullOrWhiteSpace(folderName) ? Loc.T("Main_SharedFolderDefault") : folderName.Trim();
        string normalizedOwnerName = string.IsNullOrWhiteSpace(ownerName) ? Loc.T("Main_LeaveFolderOwnerUnknown") : ownerName.Trim();
        string normalizedLocalPath = string.IsNullOrWhiteSpace(localPath) ? Loc.T("Main_LeaveFolderLocalPathUnavailable") : localPath.Trim();
        Title = Loc.TF("Main_LeaveFolderConfirmTitle", normalizedFolderName);
        TitleText.Text = Loc.TF("Main_LeaveFolderConfirmTitle", normalizedFolderName);
        BodyText.Text = Loc.TF("Main_LeaveFolderConfirmBody", normalizedOwnerName, normalizedLocalPath);
        FolderText.Text = normalizedFolderName;
        OwnerText.Text = normalizedOwnerName;
        PathText.Text = normalizedLocalPath;
        ToolTip.SetTip(PathText, normalizedLocalPath);

        CancelButton.Click += (_, _) => Close();
        EscapeDismiss.Bind(this, CancelButton);
        LeaveButton.Click += (_, _) =>
        {
            Confirmed = true;
            Close();
        };
    }

    /// <summary>
    /// Stays false unless the leave button was clicked, so any other way of closing reads as
    /// declining.
    /// </summary>
    internal bool Confirmed { get; private set; }
}
