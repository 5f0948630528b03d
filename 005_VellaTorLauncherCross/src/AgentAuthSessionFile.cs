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
    string? OwnerUserId = null,
    string? ServerUrl = null)
{
    /// <summary>
    /// A session from a server reply that carries its expiry times as ISO-8601 text (an invite
    /// join's device tokens). Internal, so JSON keeps binding through the positional constructor.
    /// </summary>
    internal AgentAuthSessionFile(
        string accessToken,
        string accessTokenExpiresAtUtc,
        string refreshToken,
        string refreshTokenExpiresAtUtc,
        string? deviceId,
        string? ownerUserId,
        string? serverUrl)
        : this(
            accessToken,
            DateTimeOffset.Parse(accessTokenExpiresAtUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal),
            refreshToken,
            DateTimeOffset.Parse(refreshTokenExpiresAtUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal),
            deviceId,
            ownerUserId,
            serverUrl)
    {
    }

    // Settable: a rebased copy (`session with { DeviceId = ... }`) may fill owner and server in
    // afterwards from the session it replaces.
    [JsonPropertyName("ownerUserId")]
    public string? OwnerUserId { get; set; } = OwnerUserId;

    [JsonPropertyName("serverUrl")]
    public string? ServerUrl { get; set; } = ServerUrl;

    /// <summary>The account e-mail the session was issued for; absent in older files.</summary>
    [JsonPropertyName("email")]
    public string? Email { get; init; }

    /// <summary>
    /// The account's user id: the owner id when one was stored, otherwise the logged-in
    /// sentinel that stands in for an account id that was never stored.
    /// </summary>
    /// <summary>The session a reset account continues with, stored as the account session.</summary>
    public static implicit operator AgentAuthSessionFile(VellaTor.Core.AccountGenerationSession session) =>
        new(
            session.AccessToken,
            session.AccessTokenExpiresAtUtc,
            session.RefreshToken,
            session.RefreshTokenExpiresAtUtc,
            session.DeviceId,
            session.UserId,
            session.ServerUrl);

    [JsonIgnore]
    public string UserId => string.IsNullOrWhiteSpace(OwnerUserId)
        ? MainWindow.CatchupUserCoordinator.LoggedInSentinel
        : OwnerUserId.Trim();
}
