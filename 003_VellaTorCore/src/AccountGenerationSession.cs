namespace VellaTor.Core;

/// <summary>
/// The session an account continues with after its generation was reset: tokens, expiries, the
/// device and relay they are bound to, and the relay's epoch hint when it sent one.
/// </summary>
public sealed record AccountGenerationSession(
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAtUtc,
    string RefreshToken,
    DateTimeOffset RefreshTokenExpiresAtUtc,
    string? DeviceId,
    string UserId,
    string? ServerUrl)
{
    public AccountEpochHint? EpochHint { get; init; }
}
