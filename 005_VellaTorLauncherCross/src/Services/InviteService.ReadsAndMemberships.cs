using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core.Auth;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The relay's invite reads: an invite's state for its preview and the owner's poll
/// (<c>GET /invites/{id}/status</c>, the relay's invite status handler), and the joining device's
/// check of an invite's id and secret before it consumes it (<c>POST /invites/resolve</c>); the
/// account's device roster (<c>GET /me/devices</c>), a device's revoke and clipboard flag, and the
/// folder memberships a device leaves, accepts or changes the role of. Calls whose relay handler
/// has no mapped route yet use the path the handler implies (device revoke, device clipboard,
/// member role, member accept, pending invites).
/// </summary>
public sealed partial class InviteService
{
    /// <summary>
    /// What an invite leads to and whether it is still open ("pending", "consumed", "expired",
    /// "revoked"). Needs no secret: the relay shows only the folder's name, the issuing device and the expiry.
    /// </summary>
    public async Task<InviteResult<InvitePreviewResponse>> GetInvitePreviewAsync(
        string inviteId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(inviteId))
            return InviteResult<InvitePreviewResponse>.Fail(InviteFailureReason.InviteNotFound, "an invite id is required");
        var result = await SendAsync<InviteStatusReply>(
            HttpMethod.Get, $"/invites/{Uri.EscapeDataString(inviteId.Trim())}/status",
            null, null, "invite preview", cancellationToken).ConfigureAwait(false);
        if (!result.IsSuccess || result.Value is not { } reply)
            return InviteResult<InvitePreviewResponse>.Fail(result.FailureReason, result.ErrorMessage);
        return InviteResult<InvitePreviewResponse>.Ok(new InvitePreviewResponse
        {
            InviteId = reply.InviteId ?? inviteId.Trim(),
            Scope = reply.Kind,
            Status = reply.Status,
            FolderDisplayName = reply.FolderDisplayName,
            CreatedByDeviceName = reply.IssuerDeviceName,
            Role = reply.Role,
            ExpiresAtUtc = reply.ExpiresAtUtc,
        });
    }

    /// <summary>
    /// Checks an invite's id and secret with the relay without spending it. The reply's status is
    /// "ok" for an open invite; otherwise the relay's reason ("invalid_secret", "not_found",
    /// "already_used", "expired", "revoked"), with "request_denied" as reason code when this
    /// device's request on an account link was declined.
    /// </summary>
    public Task<InviteResult<ResolveInviteResponse>> ResolveInviteAsync(
        string inviteId,
        string inviteSecret,
        CancellationToken cancellationToken = default,
        string? joiningDeviceId = null)
    {
        if (string.IsNullOrWhiteSpace(inviteId) || string.IsNullOrWhiteSpace(inviteSecret))
            return Task.FromResult(InviteResult<ResolveInviteResponse>.Fail(InviteFailureReason.InviteNotFound, "an invite id and secret are required"));
        var body = new ResolveInviteRequest(
            inviteId.Trim(),
            inviteSecret.Trim(),
            string.IsNullOrWhiteSpace(joiningDeviceId) ? null : joiningDeviceId.Trim());
        return SendAsync<ResolveInviteResponse>(HttpMethod.Post, "/invites/resolve", body, null, "resolve invite", cancellationToken);
    }

    /// <summary>The relay's invite status reply, as its handler writes it.</summary>
    private sealed record InviteStatusReply(
        [property: JsonPropertyName("inviteId")] string? InviteId,
        [property: JsonPropertyName("status")] string? Status,
        [property: JsonPropertyName("folderDisplayName")] string? FolderDisplayName,
        [property: JsonPropertyName("issuerDeviceName")] string? IssuerDeviceName,
        [property: JsonPropertyName("expiresAtUtc")] DateTimeOffset? ExpiresAtUtc,
        [property: JsonPropertyName("kind")] string? Kind,
        [property: JsonPropertyName("role")] string? Role);

    /// <summary>How long a roster read may answer the next read that does not bypass it.</summary>
    private static readonly TimeSpan RosterCacheLifetime = TimeSpan.FromSeconds(5);

    private static readonly ConcurrentDictionary<string, (DateTimeOffset ReadAtUtc, AccountDevicesResponse Roster)> RosterCache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The account's devices. A roster read for the same relay and bearer within the last few
    /// seconds answers again unless <paramref name="bypassCache"/> asks for a fresh read.
    /// </summary>
    public async Task<InviteResult<AccountDevicesResponse>> GetMyDevicesAsync(
        string? accessToken, CancellationToken cancellationToken = default, bool bypassCache = false)
    {
        var key = RosterCacheKey(accessToken);
        if (!bypassCache && RosterCache.TryGetValue(key, out var cached)
            && DateTimeOffset.UtcNow - cached.ReadAtUtc < RosterCacheLifetime)
            return InviteResult<AccountDevicesResponse>.Ok(cached.Roster);
        var result = await SendAsync<AccountDevicesResponse>(
            HttpMethod.Get, "/me/devices", null, accessToken, "list devices", cancellationToken).ConfigureAwait(false);
        if (!result.IsSuccess || result.Value is null)
            return result;
        var roster = result.Value.Devices is null ? result.Value with { Devices = Array.Empty<AccountDeviceInfo>() } : result.Value;
        RosterCache[key] = (DateTimeOffset.UtcNow, roster);
        return InviteResult<AccountDevicesResponse>.Ok(roster);
    }

    /// <summary>Signs a device of the account out for good.</summary>
    public Task<InviteResult<RevokeDeviceResponse>> RevokeDeviceAsync(
        string deviceId, string? reason, string? accessToken, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return Task.FromResult(InviteResult<RevokeDeviceResponse>.Fail(InviteFailureReason.NotFound, "a device id is required"));
        DropRoster(accessToken);
        return SendAsync<RevokeDeviceResponse>(
            HttpMethod.Post, $"/devices/{Uri.EscapeDataString(deviceId.Trim())}/revoke",
            new DeviceRevokeRequest(string.IsNullOrWhiteSpace(reason) ? null : reason.Trim()), accessToken, "revoke device", cancellationToken);
    }

    /// <summary>
    /// Turns a device's clipboard sharing on or off and answers the relay's stamp of the change
    /// (unix milliseconds). With <paramref name="allowRosterRefresh"/> the cached roster is dropped,
    /// so the next roster read shows the new flag.
    /// </summary>
    public async Task<InviteResult<long>> SetDeviceClipboardAsync(
        string deviceId, bool enabled, string? accessToken, bool allowRosterRefresh = true,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return InviteResult<long>.Fail(InviteFailureReason.NotFound, "a device id is required");
        var result = await SendAsync<DeviceClipboardReply>(
            HttpMethod.Put, $"/devices/{Uri.EscapeDataString(deviceId.Trim())}/clipboard",
            new DeviceClipboardRequest(enabled), accessToken, "set device clipboard", cancellationToken).ConfigureAwait(false);
        if (!result.IsSuccess || result.Value is not { } reply)
            return InviteResult<long>.Fail(result.FailureReason, result.ErrorMessage);
        if (allowRosterRefresh)
            DropRoster(accessToken);
        return InviteResult<long>.Ok(reply.UpdatedMs);
    }

    /// <summary>Leaves a folder (or declines its invitation): the member's own row is removed.</summary>
    public Task<InviteResult<bool>> LeaveFolderAsync(
        string folderId, string userId, string? accessToken, CancellationToken cancellationToken = default)
        => SendMemberCallAsync(HttpMethod.Delete, folderId, userId, string.Empty, null, accessToken, "leave folder", cancellationToken);

    /// <summary>Changes a member's role in a folder the caller owns ("member" or "viewer").</summary>
    public Task<InviteResult<bool>> UpdateFolderMemberRoleAsync(
        string folderId, string userId, string role, string? accessToken, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(role))
            return Task.FromResult(InviteResult<bool>.Fail(InviteFailureReason.UnexpectedError, "a role is required"));
        return SendMemberCallAsync(HttpMethod.Put, folderId, userId, "/role", new { role = role.Trim() }, accessToken, "update member role", cancellationToken);
    }

    /// <summary>Accepts a folder share for the member; the reply carries the authoritative role.</summary>
    public Task<InviteResult<AcceptMembershipResponse>> AcceptMembershipAsync(
        string folderId, string userId, string? accessToken, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(userId))
            return Task.FromResult(InviteResult<AcceptMembershipResponse>.Fail(InviteFailureReason.NotFound, "a folder and a member are required"));
        return SendAsync<AcceptMembershipResponse>(
            HttpMethod.Post, MemberPath(folderId, userId) + "/accept", null, accessToken, "accept membership", cancellationToken);
    }

    /// <summary>The unexpired invites of a folder the caller owns that nobody has used yet.</summary>
    public async Task<InviteResult<PendingInvitesResponse>> ListPendingInvitesAsync(
        string folderId, string? accessToken, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(folderId))
            return InviteResult<PendingInvitesResponse>.Fail(InviteFailureReason.FolderNotFound, "a folder id is required");
        var result = await SendAsync<PendingInvitesResponse>(
            HttpMethod.Get, $"/folders/{Uri.EscapeDataString(folderId.Trim())}/invites", null, accessToken, "list pending invites", cancellationToken)
            .ConfigureAwait(false);
        // A reply without a list holds no invites rather than a failure.
        return result.IsSuccess && result.Value?.Invites is null
            ? InviteResult<PendingInvitesResponse>.Ok(new PendingInvitesResponse(new List<PendingInviteDto>()))
            : result;
    }

    private async Task<InviteResult<bool>> SendMemberCallAsync(
        HttpMethod method, string folderId, string userId, string suffix, object? body, string? accessToken,
        string operation, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(userId))
            return InviteResult<bool>.Fail(InviteFailureReason.NotFound, "a folder and a member are required");
        var result = await SendAsync<JsonElement>(method, MemberPath(folderId, userId) + suffix, body, accessToken, operation, cancellationToken)
            .ConfigureAwait(false);
        return result.IsSuccess ? InviteResult<bool>.Ok(true) : InviteResult<bool>.Fail(result.FailureReason, result.ErrorMessage);
    }

    private static string MemberPath(string folderId, string userId) =>
        $"/folders/{Uri.EscapeDataString(folderId.Trim())}/members/{Uri.EscapeDataString(userId.Trim())}";

    /// <summary>The roster cache key: the relay and a digest of the bearer, never the bearer itself.</summary>
    private string RosterCacheKey(string? accessToken)
    {
        var token = string.IsNullOrWhiteSpace(accessToken) ? _apiToken : accessToken.Trim();
        return _baseUrl + "|" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
    }

    private void DropRoster(string? accessToken) => RosterCache.TryRemove(RosterCacheKey(accessToken), out _);

    /// <summary>The relay's answer to a clipboard flag change.</summary>
    private sealed record DeviceClipboardReply(
        [property: JsonPropertyName("deviceId")] string? DeviceId,
        [property: JsonPropertyName("enabled")] bool Enabled,
        [property: JsonPropertyName("updatedMs")] long UpdatedMs);
}
