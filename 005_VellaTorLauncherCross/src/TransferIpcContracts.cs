using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Account marks entries tied to the user's own account rather than a sent or received transfer.
/// Outgoing and Incoming are the clipboard history's names for Sent and Received; Other is a
/// batch that names this device on neither side.
/// </summary>
public enum TransferDirection { Sent, Received, Account, Other, Outgoing = Sent, Incoming = Received }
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
