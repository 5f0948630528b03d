using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The relay's invite reads: an invite's state for its preview and the owner's poll
/// (<c>GET /invites/{id}/status</c>, the relay's invite status handler), and the joining device's
/// check of an invite's id and secret before it consumes it (<c>POST /invites/resolve</c>).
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
}
