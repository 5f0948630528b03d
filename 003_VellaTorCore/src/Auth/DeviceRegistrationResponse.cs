namespace VellaTor.Core.Auth;

/// <summary>
/// A registered device and its fresh session, as the server answers a registration or sign-in.
/// Timestamps are round-trip ("O") UTC strings.
/// </summary>
public sealed record DeviceRegistrationResponse(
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
