using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// The account's own registration bearer, for bearer providers that may fall back to it when
    /// no device-signed manual-transfer bearer can be had (offer decline and block, the transfers
    /// list): the session the launcher signed in with for this relay, or, where folder recovery is
    /// allowed, the freshest one an agent keeps for one of the candidate folders. Without auth
    /// refresh only the stored session as it stands is used. Null once the captured transfer
    /// context is no longer current, or when no session is usable.
    /// </summary>
    private async Task<string?> ResolveAccountRegistrationBearerAsync(
        string server,
        IReadOnlyList<string> candidateFolders,
        bool authRefreshAllowed,
        TransferOperationContext admission,
        CancellationToken operation)
    {
        if (!IsCurrentTransferContext(admission)) return null;
        string? token;
        if (authRefreshAllowed)
        {
            token = await _auth.ResolveFreshAccountAccessTokenAsync(
                server, candidateFolders.Count > 0 ? candidateFolders : null, operation);
        }
        else
        {
            var session = _auth.ReadAccountSession();
            token = session is not null
                    && _auth.SessionAllowsRelay(session, server)
                    && session.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow
                ? AuthTokenService.NormalizeApiToken(session.AccessToken)
                : null;
        }
        // The account may have changed while the session was read or refreshed.
        return !string.IsNullOrWhiteSpace(token) && IsCurrentTransferContext(admission) ? token : null;
    }
}
