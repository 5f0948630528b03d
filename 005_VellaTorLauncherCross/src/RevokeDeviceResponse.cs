namespace VellaTor.Launcher.Cross;

/// <summary>
/// Server response to a successful device revoke.
/// </summary>
public sealed record RevokeDeviceResponse(
    string Status,
    string DeviceId,
    string Reason,
    DateTimeOffset Utc);
