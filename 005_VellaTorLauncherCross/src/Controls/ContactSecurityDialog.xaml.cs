/*
 * A modal window that shows a contact's security state and reports the user's single choice
 * through Result. Callers pick a mode with ConfigureLocalRecovery or a Configure overload, and
 * each one calls ResetConfiguration first so a reused window starts from defaults. The configure
 * step sets the private flags and hides controls. The checkbox handlers enable buttons from those
 * flags, and the confirm, mismatch and replace handlers check the same flags again before setting
 * Result and closing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross.Controls;

internal partial class ContactSecurityDialog : Window
{
    private bool _localRecovery;
    private bool _noRemoteKey;
    private bool _identityReady;
    private bool _allowReplacement;
    /// <summary>
    /// True only when not in recovery, a remote key and code exist, and the identity can be
    /// verified; for example, recovery being true makes it false whatever the identity state.
    /// </summary>
    private bool ComparisonReady => !_localRecovery && !_noRemoteKey && _identityReady;

    public ContactSecurityDialog()
    {
        InitializeComponent();
        Helpers.EscapeDismiss.Bind(this, CloseButton);
    }

    /// <summary>
    /// Read by the caller after the window closes. It stays None when the window closes without a
    /// result button, and the close button sets Dismissed.
    /// </summary>
    public ContactSecurityDialogResult Result { get; private set; }

    public void ConfigureLocalRecovery(string deviceName)
    {
        ResetConfiguration();
        Title = Core.Localization.Loc.T("KeyRecovery_RecoveryNeeded");
        DialogHeadingText.Text = Title;
        MinHeight = 320;
        Height = 400;
        ParticipantsText.Text = deviceName;
        // ConfigureRecovery overwrites StateText and the confirm caption, so the recovery-specific
        // texts below must be set after this call to take effect.
        ConfigureRecovery(approvalRequired: false);
        StateText.Text = Core.Localization.Loc.T("KeyRecovery_ConfirmBody");
        ConfirmButton.Content = Core.Localization.Loc.T("KeyRecovery_Repair");
    }

    /// <summary>
    /// Hides the code comparison and reuses the compared checkbox as a risk acknowledgement.
    /// Confirm stays disabled until that box is checked, which ComparedChanged allows through
    /// _localRecovery.
    /// </summary>
    private void ConfigureRecovery(bool approvalRequired)
    {
        _localRecovery = true;
        StateText.Text = Core.Localization.Loc.T(approvalRequired
            ? "ContactSecurity_DeviceApprovalBody"
            : "ContactSecurity_RepairBody");
        CodeHeadingText.IsVisible = false;
        SecurityCodeText.IsVisible = false;
        CompareHelpText.IsVisible = false;
        ComparedCheckBox.Content = Core.Localization.Loc.T("ContactSecurity_RiskAccepted");
        ComparedCheckBox.IsVisible = true;
        MismatchButton.IsVisible = false;
        RiskExpander.IsVisible = false;
        ConfirmButton.Content = Core.Localization.Loc.T("ContactSecurity_Repair");
        ConfirmButton.IsEnabled = false;
    }

    /// <summary>
    /// Clears the flags and restores every control toggled by either mode, so nothing carries over
    /// from an earlier configuration.
    /// </summary>
    private void ResetConfiguration()
    {
        _localRecovery = false;
        _noRemoteKey = false;
        _identityReady = false;
        _allowReplacement = false;
        Result = ContactSecurityDialogResult.None;
        Title = Core.Localization.Loc.T("ContactSecurity_Title");
        DialogHeadingText.Text = Title;
        MinHeight = 480;
        Height = 620;
        AccountIdentityPanel.IsVisible = false;
        CodeHeadingText.IsVisible = true;
        SecurityCodeText.IsVisible = true;
        SecurityCodeText.Text = string.Empty;
        CompareHelpText.IsVisible = true;
        ComparedCheckBox.IsChecked = false;
        ComparedCheckBox.IsVisible = true;
        ComparedCheckBox.Content = Core.Localization.Loc.T("ContactSecurity_ComparedWithAccountId");
        ConfirmButton.IsEnabled = false;
        ConfirmButton.IsVisible = true;
        MismatchButton.IsVisible = true;
        RiskExpander.IsVisible = false;
        RiskExpander.IsExpanded = false;
        RiskCheckBox.IsChecked = false;
        ReplaceButton.IsEnabled = false;
    }

    public void Configure(
        string localName,
        string contactName,
        ContactClipboardSecuritySnapshot snapshot)
    {
        // Supplies no participant id or email, so identity resolution gets only the snapshot
        // scope.
        Configure(localName, contactName, null, null, snapshot);
    }

    public void Configure(
        string localName,
        string contactName,
        string resolvedParticipantId,
        string contactEmail,
        ContactClipboardSecuritySnapshot snapshot)
    {
        ResetConfiguration();
        ParticipantsText.Text = Core.Localization.Loc.TF("ContactSecurity_Participants", localName, contactName);
        var identity = ContactSecurityIdentityPolicy.Resolve(resolvedParticipantId, snapshot.Scope);
        _identityReady = identity.CanVerify;
        // The device-approval code picks the approval wording in ConfigureRecovery.
        var deviceRekey = string.Equals(snapshot.ErrorCode, "device_key_approval_required", System.StringComparison.Ordinal);
        // Recovery applies for either rekey code, or for security_unavailable when no local key
        // set exists. For example, security_unavailable with a LocalKeySet present continues to
        // the verification view.
        _localRecovery = deviceRekey ||
            string.Equals(snapshot.ErrorCode, "local_rekey_required", System.StringComparison.Ordinal) ||
            (string.Equals(snapshot.ErrorCode, "security_unavailable", System.StringComparison.Ordinal) &&
                snapshot.LocalKeySet is null);
        if (_localRecovery)
        {
            ConfigureRecovery(deviceRekey);
            return;
        }
        AccountIdentityPanel.IsVisible = true;
        ContactIdentityEmailText.Text = ViewModels.ContactEmailLine.For(contactEmail, null);
        AccountIdentityValueText.Text = identity.AccountId ??
            Core.Localization.Loc.T("ContactSecurity_AccountIdUnavailable");
        LocalAccountIdentityValueText.Text = identity.LocalAccountId ??
            Core.Localization.Loc.T("ContactSecurity_AccountIdUnavailable");
        AccountIdentityHelpText.Text = Core.Localization.Loc.T(_identityReady
            ? "ContactSecurity_AccountIdHelp"
            : "ContactSecurity_AccountIdMissing");
        StateText.Text = ContactClipboardUiText.SecurityState(snapshot.State, contactName);
        // A remote key set with a blank security code still counts as no remote key, because there
        // is nothing to compare.
        _noRemoteKey = snapshot.RemoteKeySet is null || string.IsNullOrWhiteSpace(snapshot.SecurityCode);
        // This is a view-only state: the identity panel and state text remain, but every action is
        // hidden, so only closing is possible.
        if (_noRemoteKey || !_identityReady)
        {
            CodeHeadingText.IsVisible = false;
            SecurityCodeText.IsVisible = false;
            CompareHelpText.IsVisible = false;
            ComparedCheckBox.IsChecked = false;
            ComparedCheckBox.IsVisible = false;
            ConfirmButton.IsEnabled = false;
            ConfirmButton.IsVisible = false;
            MismatchButton.IsVisible = false;
            RiskExpander.IsVisible = false;
            ReplaceButton.IsEnabled = false;
            return;
        }

        SecurityCodeText.Text = snapshot.SecurityCode;
        var changed = snapshot.State == ContactClipboardSecurityState.Changed;
        CodeHeadingText.Text = Core.Localization.Loc.T(changed
            ? "ContactSecurity_NewCode"
            : "ContactSecurity_Code");
        ConfirmButton.Content = Core.Localization.Loc.T(changed
            ? "ContactSecurity_ConfirmNew"
            : "ContactSecurity_Confirm");
        // Replacing an unverified key is offered only when the snapshot state is Changed.
        _allowReplacement = changed;
        RiskExpander.IsVisible = changed;
        ConfirmButton.IsEnabled = false;
        ReplaceButton.IsEnabled = false;
    }

    private void ComparedChanged(object? sender, RoutedEventArgs e)
    {
        // ComparisonReady is always false in recovery, so the _localRecovery term is what lets the
        // checkbox enable confirm there.
        ConfirmButton.IsEnabled = (_localRecovery || ComparisonReady) &&
            ComparedCheckBox.IsChecked == true;
    }

    private void RiskChanged(object? sender, RoutedEventArgs e)
    {
        // All three conditions are needed, so checking the risk box does nothing outside a Changed
        // comparison.
        ReplaceButton.IsEnabled = ComparisonReady && _allowReplacement && RiskCheckBox.IsChecked == true;
    }

    private void ConfirmClicked(object? sender, RoutedEventArgs e)
    {
        if (_localRecovery)
        {
            // Checked again here so a confirm that bypasses the disabled state still yields no
            // result.
            if (ComparedCheckBox.IsChecked != true)
                return;
            Result = ContactSecurityDialogResult.RepairLocal;
            Close();
            return;
        }

        if (!ComparisonReady || ComparedCheckBox.IsChecked != true)
            return;

        Result = ContactSecurityDialogResult.Verified;
        Close();
    }

    private void MismatchClicked(object? sender, RoutedEventArgs e)
    {
        // Mismatch needs no checkbox, but it is refused when no comparison was possible.
        if (!ComparisonReady)
            return;
        Result = ContactSecurityDialogResult.Mismatch;
        Close();
    }

    private void ReplaceClicked(object? sender, RoutedEventArgs e)
    {
        // Repeats the conditions from RiskChanged, so a replace is returned only when that button
        // could have been enabled.
        if (!ComparisonReady || !_allowReplacement || RiskCheckBox.IsChecked != true)
            return;
        Result = ContactSecurityDialogResult.ReplaceUnverified;
        Close();
    }

    private void CloseClicked(object? sender, RoutedEventArgs e)
    {
        Result = ContactSecurityDialogResult.Dismissed;
        Close();
    }
}
