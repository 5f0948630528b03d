/// <summary>
/// Immutable records for a device join request, whose optional decision and delivery fields default
/// to null or false, plus a ciphertext-nonce pair and an access and refresh token payload.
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
  bool InviteClaimDeferred = false,
  bool IsServerAgent = false);

/// <summary>
/// Same pair that the request record holds as nullable PollDeliveryCiphertext and
/// PollDeliveryNonce.
/// </summary>
internal sealed record DeviceJoinPollDelivery(
  string Ciphertext,
  string Nonce);

/// <summary>
/// Access and refresh tokens each carry their own expiry timestamp.
/// </summary>
internal sealed record DeviceJoinPollDeliveryPayload(
  string AccessToken,
  DateTimeOffset AccessTokenExpiresAtUtc,
  string RefreshToken,
  DateTimeOffset RefreshTokenExpiresAtUtc);
