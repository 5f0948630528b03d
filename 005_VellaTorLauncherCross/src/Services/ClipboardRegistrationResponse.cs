using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The relay's answer to POST /devices/register for a clipboard session.</summary>
internal sealed record ClipboardRegistrationResponse(
    [property: JsonPropertyName("accessToken")] string? AccessToken,
    [property: JsonPropertyName("accessTokenExpiresAtUtc")] string? AccessTokenExpiresAtUtc,
    [property: JsonPropertyName("refreshToken")] string? RefreshToken,
    [property: JsonPropertyName("refreshTokenExpiresAtUtc")] string? RefreshTokenExpiresAtUtc,
    [property: JsonPropertyName("deviceId")] string? DeviceId,
    [property: JsonPropertyName("userId")] string? UserId);
