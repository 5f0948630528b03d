using Avalonia.Controls;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// The send composer as the main window's manual-send page uses it: SendView with the few
/// read-outs and text setters that page drives directly.
/// </summary>
public sealed class ManualSendView : SendView
{
    public ManualSendView()
    {
    }

    /// <summary>The destination the composer has chosen (a device, a contact, or none).</summary>
    internal ManualSendTarget SelectedTransferDestination => SelectedTarget;

    /// <summary>The chosen contact's user id, or null when the destination is not a contact.</summary>
    internal string? SelectedContactUserId => SelectedTarget.IsContact ? SelectedTarget.RecipientUserId : null;

    /// <summary>
    /// The conversation key of the paired inbox the composer points at: the chosen contact's id,
    /// or null when no contact is chosen.
    /// </summary>
    internal string? GetSelectedPairedInboxConversationKey() =>
        SelectedTarget.IsContact && !string.IsNullOrWhiteSpace(SelectedTarget.Id)
            ? SelectedTarget.Id
            : null;

    /// <summary>
    /// A batch recipient was just saved as a contact: the composer takes it as its destination, so
    /// the next send goes to the saved contact.
    /// </summary>
    internal void ConsumeBatchRecipient(Guid contactId)
    {
        if (contactId == Guid.Empty)
            return;
        PreselectContact(contactId.ToString("D"));
    }

    /// <summary>Whether the status panel shows an operation of the given kind.</summary>
    internal bool HasVisibleFileOperation(ManualSendOperationKind kind) =>
        HasSendStatus && OperationKind == kind;

    /// <summary>
    /// Once a collection has a durable record, cancelling it is a real choice (it gives the
    /// resumable send up), so the cancel button is offered; before that it is hidden.
    /// </summary>
    internal void SetManualCollectionCancelRelevant(bool relevant)
    {
        ManualSendCancelButton.IsVisible = relevant;
        ManualSendCancelButton.IsEnabled = relevant;
    }

    /// <summary>
    /// The hint under the composer for a clipboard file send: what the clipboard holds, and whether
    /// only an image can go.
    /// </summary>
    internal void SetManualFileFormatHint(bool hadAnyFiles, bool imageFormat)
    {
        SendHintText.Text = hadAnyFiles
            ? Loc.T("ManualSend_FormatFile")
            : Loc.T("Status_ClipboardNoFile");
        // An image payload is marked for styling; the text stays the file format's.
        SendHintText.Classes.Set("image", hadAnyFiles && imageFormat);
        SendHintText.IsVisible = true;
    }

    /// <summary>The one-line review of what will be sent.</summary>
    internal void SetSendSummaryText(string text)
    {
        SendReviewText.Text = text;
        SendReviewText.IsVisible = !string.IsNullOrWhiteSpace(text);
    }

    /// <summary>The clipboard panel's summary (as its tooltip) and its status line.</summary>
    internal void SetClipboardOverlay(string summary, string message)
    {
        ToolTip.SetTip(ClipboardSnapshotStatusText, string.IsNullOrWhiteSpace(summary) ? null : summary);
        ClipboardSnapshotStatusText.Text = message;
        ClipboardSnapshotStatusText.IsVisible = !string.IsNullOrWhiteSpace(message);
    }
}
