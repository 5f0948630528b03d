using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Controls;

public partial class SendView
{
    /// <summary>
    /// The file set a validated pick leaves: appended after the files already staged, or in their
    /// place. Duplicates are collapsed by the draft itself.
    /// </summary>
    private static IReadOnlyList<SendFileDraftItem> ApplyValidatedFileSelection(
        IReadOnlyList<SendFileDraftItem> current,
        IReadOnlyList<SendFileDraftItem> verified,
        bool append) =>
        append ? current.Concat(verified).ToArray() : verified;

    /// <summary>
    /// After the content changed, a contact chosen for a clipboard send needs a fresh security
    /// check: the earlier result is dropped and a new one is requested for that contact.
    /// </summary>
    private void ScheduleContactSecurityCheck()
    {
        if (_sendInFlight || _contentMode != SendContentMode.Clipboard || !_selectedTarget.IsContact)
            return;
        ResetContactClipboardSecurity();
        ContactClipboardSecurityText.Text = Loc.T("Send_ContactSecurityChecking");
        ContactClipboardSecurityNotice.IsVisible = true;
        _contactSecurityPendingFor = _selectedTarget.Id;
        UpdateUi();
        ContactClipboardSecurityRequested?.Invoke(this, _selectedTarget.Id);
    }
}
