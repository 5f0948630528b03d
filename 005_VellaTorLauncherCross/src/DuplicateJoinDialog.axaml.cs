/*
 * Shows a window that asks how to handle joining when an existing mapped folder already occupies
 * the target, and leaves the answer in Choice for the caller to read after it closes. The
 * three-argument constructor stores the occupant, joining name and suggested path, renders
 * localized text, and wires each button to set Choice and close. While the window is open, culture
 * changes re-render the text.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VellaTor.Core.Folders;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

public partial class DuplicateJoinDialog : Window
{
    /// <summary>
    /// Starts as Cancel, so closing the window without pressing a button reports Cancel.
    /// </summary>
    public DuplicateJoinChoice Choice { get; private set; } = DuplicateJoinChoice.Cancel;

    private MappedFolder? _occupant;
    private string _joiningDisplayName = string.Empty;
    private string _suggestedPath = string.Empty;

    public DuplicateJoinDialog()
    {
        InitializeComponent();
        // Subscribing on Opened and unsubscribing on Closed keeps the shared Loc instance from
        // holding this window after it closes.
        Opened += (_, _) => Loc.Instance.CultureChanged += Relocalize;
        Closed += (_, _) => Loc.Instance.CultureChanged -= Relocalize;
    }

    public DuplicateJoinDialog(MappedFolder occupant, string joiningDisplayName, string suggestedPath)
        : this()
    {
        _occupant = occupant;
        _joiningDisplayName = joiningDisplayName;
        _suggestedPath = suggestedPath;
        RenderCopy();
        PathText.Text = occupant.LocalPath;
        ToolTip.SetTip(PathText, occupant.LocalPath);

        CancelButton.Click += (_, _) =>
        {
            Choice = DuplicateJoinChoice.Cancel;
            Close();
        };
        VellaTor.Launcher.Cross.Helpers.EscapeDismiss.Bind(this, CancelButton);
        ChooseLocationButton.Click += (_, _) =>
        {
            Choice = DuplicateJoinChoice.ChoseDifferentLocation;
            Close();
        };
        KeepBothButton.Click += (_, _) =>
        {
            Choice = DuplicateJoinChoice.OverwriteThisSession;
            Close();
        };
    }

    private void Relocalize()
    {
        // Posting runs the update on the UI thread, and the IsVisible check skips windows that are
        // no longer shown.
        Dispatcher.UIThread.Post(() =>
        {
            if (IsVisible) RenderCopy();
        });
    }

    private void RenderCopy()
    {
        var occ = _occupant;
        // Only the parameterless constructor leaves this null, and then no text is set.
        if (occ is null) return;
        // Real names are trimmed and wrapped in curly quotes, while blank names fall back to
        // unquoted localized text.
        string incomingQuoted = string.IsNullOrWhiteSpace(_joiningDisplayName)
            ? Loc.T("DuplicateJoin_IncomingFallback")
            : $"“{_joiningDisplayName.Trim()}”";
        string existingRaw = string.IsNullOrWhiteSpace(occ.DisplayName) ? Loc.T("DuplicateJoin_ExistingFallback") : occ.DisplayName.Trim();
        string existingQuoted = string.IsNullOrWhiteSpace(occ.DisplayName) ? existingRaw : $"“{existingRaw}”";
        TitleText.Text = Loc.TF("DuplicateJoin_Heading", incomingQuoted);
        ExplanationText.Text = Loc.TF("DuplicateJoin_Explanation", existingQuoted, incomingQuoted, DuplicateJoinResolution.ShortLeaf(_suggestedPath));
        // Uses the unquoted name, unlike the explanation line.
        ExistingText.Text = Loc.TF("DuplicateJoin_ExistingLine", existingRaw);
        HintText.Text = Loc.TF("DuplicateJoin_Hint", DuplicateJoinResolution.ShortLeaf(_suggestedPath));
    }
}
