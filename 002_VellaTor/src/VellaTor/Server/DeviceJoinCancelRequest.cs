/*
 * Carries a device identifier and poll token, serialized under the JSON names device_id and
 * poll_token.
 */
#nullable enable
using System.Text.Json.Serialization;
namespace VellaTor.Server;
internal sealed record DeviceJoinCancelRequest(string DeviceId, string PollToken)
{
    [JsonPropertyName("device_id")]
    public string DeviceId { get; init; } = DeviceId;

    [JsonPropertyName("poll_token")]
    public string PollToken { get; init; } = PollToken;
}
