using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// A device asking to join this account, as listed by the relay for an approving device: who is
/// joining (device id, name, platform and clipboard E2E public key), through which invite, and
/// whether the join is bound to a bearer token (null when the relay did not say). The relay names the request id "id".
/// </summary>
public sealed record PendingJoinRequest(
    [property: JsonPropertyName("id")] string JoinRequestId,
    [property: JsonPropertyName("joiningDeviceId")] string JoiningDeviceId,
    [property: JsonPropertyName("joiningDeviceName")] string? JoiningDeviceName,
    [property: JsonPropertyName("joiningPlatform")] string? JoiningPlatform,
    [property: JsonPropertyName("createdAtUtc")] DateTimeOffset CreatedAtUtc,
    [property: JsonPropertyName("joiningE2ePublicKey")] string? JoiningE2ePublicKey,
    [property: JsonPropertyName("bearerBound")] bool? BearerBound,
    [property: JsonPropertyName("inviteId")] string InviteId,
    [property: JsonPropertyName("isServerAgent")] bool IsServerAgent = false);
