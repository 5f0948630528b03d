/*
 * Declares result enums for contact clipboard offer and directory mutations, plus the calling
 * device's key custody status.
 */
namespace VellaTor.Server.ContactClipboard;

internal enum ContactClipboardOfferMutation
{
    Created,
    Unchanged,
    Claimed,
    Copied,
    Declined,
    Recalled,
    NotFound,
    Unauthorized,
    Conflict,
    AlreadyClaimed,
    Expired,
    KeyInvalid,
    LimitReached,
    RateLimited,
    Unavailable,
    AlreadyPresent,
    Inserted,
    PeerNeedsUpdate,
    SharedDeliveryOnly
}

internal enum ContactClipboardDirectoryMutation
{
    Created,
    Updated,
    Unchanged,
    Conflict,
    Unauthorized,
    Unavailable,
    NotFound,
    Refused
}

/// <summary>
/// DeviceInactive is declared first, so it is the default value of a new
/// ContactClipboardCallerCustody.
/// </summary>
internal enum ContactClipboardCallerCustody
{
    DeviceInactive,
    NoCurrentKeySet,
    Granted,
    ApprovalRequired
}
