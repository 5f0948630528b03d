namespace VellaTor.Launcher.Cross.Services;

public sealed partial class InviteService
{
    /// <summary>
    /// <see cref="CreateInviteAsync(string, string, string, int, int?, string?, string?, string?, CancellationToken)"/>
    /// under the names the folder flows use: the lifetime as <paramref name="ttlMinutes"/> or
    /// <paramref name="expiresAtMinutes"/>, the bearer as <paramref name="accessToken"/> or
    /// <paramref name="initialAccessToken"/>. The relay's invite carries no device role, so any
    /// device may redeem it; a caller asking for a device role other than the generic "account"
    /// is refused rather than handed an invite that does not say what it asked.
    /// </summary>
    public Task<InviteResult<CreateInviteResponse>> CreateInviteAsync(
        string folderId,
        string createdByDeviceId,
        string createdByDeviceName,
        int? ttlMinutes = null,
        int? expiresAtMinutes = null,
        int? maxUses = null,
        string? initialAccessToken = null,
        string? accessToken = null,
        string? folderRole = null,
        string? deviceRole = null,
        CancellationToken cancellationToken = default)
    {
        if (!string.IsNullOrWhiteSpace(deviceRole)
            && !string.Equals(deviceRole.Trim(), "account", StringComparison.Ordinal))
            return Task.FromResult(InviteResult<CreateInviteResponse>.Fail(
                InviteFailureReason.UnexpectedError, "invites carry no device role; only a generic one can be made"));
        var minutes = ttlMinutes ?? expiresAtMinutes;
        if (minutes is null)
            return Task.FromResult(InviteResult<CreateInviteResponse>.Fail(
                InviteFailureReason.UnexpectedError, "an invite lifetime is required"));
        return CreateInviteAsync(folderId, createdByDeviceId, createdByDeviceName, minutes.Value, maxUses,
            joinMode: null, accessToken ?? initialAccessToken, folderRole, cancellationToken);
    }
}
