namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The pending idle auto-confirmation of an account: armed for one account with a deadline, after
/// which an idle confirmation may go ahead on its own. Expiring it for an account (sign-out, session
/// loss) drops that account's package so nothing confirms for it afterwards.
/// </summary>
internal sealed class IdleAutoConfirmPackage
{
    private readonly object _gate = new();
    private readonly Dictionary<string, DateTimeOffset> _deadlineByAccount = new(StringComparer.Ordinal);

    /// <summary>Expires the package of <paramref name="accountId"/> now; a blank id expires every account's.</summary>
    internal void ExpireNow(string? accountId)
    {
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(accountId))
                _deadlineByAccount.Clear();
            else
                _deadlineByAccount.Remove(accountId.Trim());
        }
    }
}
