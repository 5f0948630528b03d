namespace VellaTor.Launcher.Cross;

/// <summary>
/// The device registration a consumed device-link invite returns: the new device and the account it
/// joined, with the access and refresh tokens of its first session (times are ISO-8601 UTC text).
/// </summary>
public sealed record ConsumeInviteDeviceResponse(
    string DeviceId,
    string UserId,
    string DeviceName,
    string Platform,
    string RegisteredAtUtc,
    string LastSeenAtUtc,
    bool Revoked,
    string AccessToken,
    string AccessTokenExpiresAtUtc,
    string RefreshToken,
    string RefreshTokenExpiresAtUtc);
