namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Keeps both Busy and ServerBusy as separate members.
/// </summary>
public enum SubscriptionOutcome
{
    Ok,
    NotFound,
    Denied,
    BadRequest,
    Conflict,
    Busy,
    Unauthorized,
    ServerUnreachable,
    DeviceCannotFullFolderSync,
    Error,
    RequestTimedOut,
    ServerBusy,
}
