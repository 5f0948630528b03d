namespace VellaTor.Server;

/// <summary>
/// Whether an account sees paid plans. Each account carries a stored eligibility flag; it only
/// takes effect while the relay's payments mode allows billing at all.
/// </summary>
internal static class MonetizationEligibility
{
    /// <summary>Paid plans apply to the account: billing is on and the account is eligible.</summary>
    internal static bool IsAccountEnabled(string? paymentsMode, bool accountEligible) =>
        accountEligible && PaymentsModeConfiguration.AllowsExternalMutations(paymentsMode);

    /// <summary>
    /// The eligibility first stored for an account that has none yet: an address on the exclusion
    /// list never is; otherwise every account is once sales are live, and before that only
    /// addresses on the allowlist are. List entries are whole addresses or <c>@domain</c>,
    /// compared without case; an account without an address matches no entry.
    /// </summary>
    internal static bool ResolveLegacySeed(
        bool salesLive,
        IReadOnlyList<string> salesLiveAllowlist,
        IReadOnlyList<string> salesLiveExclusionList,
        string? email)
    {
        if (Matches(salesLiveExclusionList, email))
            return false;
        return salesLive || Matches(salesLiveAllowlist, email);
    }

    private static bool Matches(IReadOnlyList<string> entries, string? email)
    {
        var address = email?.Trim();
        if (string.IsNullOrEmpty(address))
            return false;
        var at = address.LastIndexOf('@');
        var domain = at >= 0 ? address[at..] : null;
        foreach (var raw in entries)
        {
            var entry = raw?.Trim();
            if (string.IsNullOrEmpty(entry))
                continue;
            if (string.Equals(entry, address, StringComparison.OrdinalIgnoreCase))
                return true;
            if (entry.StartsWith('@') && domain is not null && string.Equals(entry, domain, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
