namespace VellaTor.Launcher.Cross;

/// <summary>
/// Why an invite, join or membership request failed; None is zero and means it did not fail.
/// </summary>
public enum InviteFailureReason
{
    None,
    UnexpectedError,
    AuthRejected,
    ClipboardE2eDeviceNotReady,
    ClipboardPolicyInvalid,
    ClipboardPolicyMissing,
    ClipboardPolicyUpgradeRequired,
    ConnectionError,
    DeviceOwnedByOtherAccount,
    Expired,
    FolderAccessDenied,
    FolderNotFound,
    InviteAlreadyConsumed,
    InviteConsumed,
    InviteExpired,
    InviteNotFound,
    InviteRecipientIsOwner,
    InviteRevoked,
    InviteSecretInvalid,
    JoinAlreadyDecided,
    NoInternet,
    NotFound,
    RateLimited,
    RequestDenied,
    ServerBusy,
    ServerTimeout,
    ServerUnreachable,
}
