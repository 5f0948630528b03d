/*
 * Binds the JSON fields "authId" and "secret" to an immutable request record.
 */
using System.Text.Json.Serialization;

namespace VellaTor.Server;

internal sealed record AuthResolveRequest(
    [property: JsonPropertyName("authId")] string AuthId,
    [property: JsonPropertyName("secret")] string Secret);
