using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// The account's own registration bearer as it is stored, for bearer providers that may fall
    /// back to it once the manual-transfer resolve (which refreshes near expiry and may recover a
    /// folder session) gave none: offer decline and block, the transfers list. The stored session
    /// counts only while it is this relay's, this device's and this owner's and its access token has
    /// not expired; a short request may still use a token inside the refresh margin that could not
    /// be refreshed. Null once the captured transfer context is no longer current.
    /// </summary>
    private string? ReadAccountRegistrationBearer(
        string server,
        string? owner,
        string device,
        TransferOperationContext admission)
    {
        if (!IsCurrentTransferContext(admission)) return null;
        var session = _auth.ReadAccountSession();
        if (session is null
            || !_auth.SessionAllowsRelay(session, server)
            || session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow
            || (session.DeviceId is { } sessionDevice && !string.Equals(sessionDevice, device, StringComparison.Ordinal))
            || (session.OwnerUserId is { } sessionOwner && !string.Equals(sessionOwner, owner, StringComparison.Ordinal)))
            return null;
        var token = AuthTokenService.NormalizeApiToken(session.AccessToken);
        // The account may have changed while the session file was read.
        return token.Length > 0 && IsCurrentTransferContext(admission) ? token : null;
    }
}
