using System;
using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Serialized as JSON with fixed camelCase names; renaming a property or changing its
/// JsonPropertyName makes existing session files unreadable. Device, owner and server default to
/// null when absent.
/// </summary>
public sealed record AgentAuthSessionFile(
    [property: JsonPropertyName("accessToken")] string AccessToken,
    [property: JsonPropertyName("accessTokenExpiresAtUtc")] DateTimeOffset AccessTokenExpiresAtUtc,
    [property: JsonPropertyName("refreshToken")] string RefreshToken,
    [property: JsonPropertyName("refreshTokenExpiresAtUtc")] DateTimeOffset RefreshTokenExpiresAtUtc,
    [property: JsonPropertyName("deviceId")] string? DeviceId = null,
    [property: JsonPropertyName("ownerUserId")] string? OwnerUserId = null,
    [property: JsonPropertyName("serverUrl")] string? ServerUrl = null);
