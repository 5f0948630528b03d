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
    /// <summary>The folder existed once but the relay answers that it is gone (HTTP 410).</summary>
    Gone,
    /// <summary>A roster read that came back with a listing.</summary>
    Measured,
    /// <summary>A roster read that got no answer (network, timeout).</summary>
    TransportFailed,
    /// <summary>A roster read the relay answered with a non-success status.</summary>
    HttpFailed,
    /// <summary>The same outcome as <see cref="Ok"/>, under the name the write calls test.</summary>
    Success = Ok,
}
