/*
 * Immutable positional records describe a device join request, a ciphertext-and-nonce pair, and a
 * payload of access and refresh tokens with their expiry times.
 */
namespace VellaTor.Server;

/// <summary>
/// Every field after CreatedAtUtc is optional and defaults to null or false, so a request can be
/// built from its first ten values alone.
/// </summary>
internal sealed record DeviceJoinRequestRecord(
    string Id,
    string InviteId,
    string AccountUserId,
    string JoiningDeviceId,
    string JoiningDeviceName,
    string JoiningPlatform,
    string JoiningPublicKey,
    string PollTokenHash,
    string Status,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? DecidedAtUtc = null,
    string? DecidedByDeviceId = null,
    string? JoiningE2ePublicKey = null,
    string? PollDeliveryCiphertext = null,
    string? PollDeliveryNonce = null,
    bool BearerBound = false,
    bool InviteClaimDeferred = false);

internal sealed record DeviceJoinPollDelivery(
    string Ciphertext,
    string Nonce);

internal sealed record DeviceJoinPollDeliveryPayload(
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAtUtc,
    string RefreshToken,
    DateTimeOffset RefreshTokenExpiresAtUtc);
