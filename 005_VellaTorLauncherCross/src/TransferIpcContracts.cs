using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Account marks entries tied to the user's own account rather than a sent or received transfer.
/// </summary>
public enum TransferDirection { Sent, Received, Account }
public enum TransferContentKind { File, Clipboard, Link }

/// <summary>
/// One shared status set covers every direction and content kind.
/// </summary>
public enum TransferActivityStatus
{
    Waiting,
    Delivered,
    Applied,
    Copied,
    Declined,
    Withdrawn,
    Expired,
    Deleted,
    Failed,
    Unconfirmed,
    Active,
    Revoked,
    Locked,
    PartiallyReceived,
    NotDelivered,
    ConfirmationPending,
    Cancelled,
    Completed,
    NeedsAttention,
    RecipientScanTamperingDetected,
}
