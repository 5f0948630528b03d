/*
 * Confirmation window whose answer the caller reads from Confirmed and DontAskAgain after it
 * closes; both stay false unless the delete button is clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

public partial class ClipboardHistoryDeleteDialog : Window
{
    public bool Confirmed { get; private set; }

    public bool DontAskAgain { get; private set; }

    public ClipboardHistoryDeleteDialog()
        : this(localContentOnly: false)
    {
    }

    public ClipboardHistoryDeleteDialog(bool localContentOnly)
    {
        InitializeComponent();

        if (localContentOnly)
        {
            ScopeBody.Text = Loc.T("Transfers_DeleteLocalContent_Body");
            DontAskAgainCheckBox.IsVisible = false;
        }

        CancelButton.Click += (_, _) => Close();
        EscapeDismiss.Bind(this, CancelButton);
        DeleteButton.Click += (_, _) =>
        {
            Confirmed = true;
            // In local-content-only mode the checkbox is hidden, so its state is ignored and
            // DontAskAgain stays false.
            DontAskAgain = !localContentOnly && DontAskAgainCheckBox.IsChecked == true;
            Close();
        };
    }
}
