/*
 * Describes one clipboard bundle offered to one contact; each new request gets a fresh OfferId
 * unless init sets one, plus its own SendLease.
 */
using VellaTor.Core.Clipboard;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross.ViewModels;

public sealed record ContactClipboardSendRequest(
    ClipboardBundle Bundle,
    string ContactUserId,
    string ContactDisplayName,
    bool RichWasDiscarded = false)
{
    public Guid OfferId { get; init; } = Guid.NewGuid();

    internal ContactClipboardSendLease SendLease { get; } = new();
}
