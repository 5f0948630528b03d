/*
 * Two immutable records that System.Text.Json serializes with snake_case keys: device_id, and
 * challenge_id with proof.
 */
using System.Text.Json.Serialization;

namespace VellaTor.Core.Auth;

public sealed record DeviceKeyChallengeRequest([property: JsonPropertyName("device_id")] string DeviceId);

public sealed record DeviceKeyProofPayload(
    [property: JsonPropertyName("challenge_id")] string ChallengeId,
    [property: JsonPropertyName("proof")] string Proof);
