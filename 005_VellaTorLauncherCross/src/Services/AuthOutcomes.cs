namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Unknown is not zero here, so a default value reads as OutOfDiskSpace.
/// </summary>
public enum AuthSessionWriteFailureCause
{
    OutOfDiskSpace,
    RootMissing,
    NotWritable,
    Unknown,
    CloudPlaceholder,
    UnsafePath,
    MetadataConflict,
    SessionBusy,
}

/// <summary>
/// Ok is the zero default; the Error member is last and serves as the catch-all.
/// </summary>
public enum EmailAuthOutcome
{
    Ok,
    InvalidCode,
    CodeExpired,
    TooManyAttempts,
    DeviceLimit,
    PlanDeviceLimit,
    LinkExpired,
    BadRequest,
    ServerUnreachable,
    ServerError,
    InvalidResponse,
    TimedOut,
    ServerBusy,
    GuestWorkspaceAttachFailed,
    EmailDeliveryFailed,
    ExistingDevice,
    Error,
    // The client answers Ok for a sent code, a verified sign-in and a minted guest alike; callers
    // name that answer by their step.
    CodeSent = Ok,
    Success = Ok,
    Verified = Ok,
}

/// <summary>
/// Unknown is last and not zero, so a default value reads as AuthLink.
/// </summary>
public enum PastedAuthInputKind
{
    AuthLink,
    Code,
    Unknown,
    AccessCode,
    AccessLink,
}

/// <summary>
/// Transient is the zero default, so an unset kind reads as retryable.
/// </summary>
internal enum RefreshFailureKind
{
    Transient,
    SignInRequired,
    Permanent,
}
