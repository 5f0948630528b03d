namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Decides from the three identity sources (the user the relay reports, the owner stamped in the
/// stored session, the configured user) whether clipboard work may run for this account.
/// </summary>
internal static class ClipboardAccountPrincipalPolicy
{
    internal static ClipboardAccountPrincipalDecision Decide(
        string? serverAccountUserId,
        string? sessionOwnerUserId,
        string? configuredUserId)
    {
        var server = Normalize(serverAccountUserId);
        var owner = Normalize(sessionOwnerUserId);
        var configured = Normalize(configuredUserId);
        // Nothing is decided before the relay has said whose session this is.
        if (server is null)
        {
            return ClipboardAccountPrincipalDecision.HoldUnresolved;
        }
        if ((owner is not null && !string.Equals(owner, server, StringComparison.Ordinal))
            || (configured is not null && !string.Equals(configured, server, StringComparison.Ordinal)))
        {
            return ClipboardAccountPrincipalDecision.HoldMismatch;
        }
        // A confirmed session that carries no owner stamp yet gets one.
        return owner is null
            ? ClipboardAccountPrincipalDecision.AllowAndPersistOwner
            : ClipboardAccountPrincipalDecision.Allow;
    }

    private static string? Normalize(string? userId)
        => string.IsNullOrWhiteSpace(userId) ? null : userId.Trim();
}
