namespace VellaTor.Server;

/// <summary>
/// Which account a folder join by invite attaches to. A signed-in caller joins with its own
/// account (naming another account is refused); a caller without a session gets a new account
/// and may not name an existing one, since nothing proves it owns it.
/// </summary>
internal static class InviteConsumeBinding
{
    internal enum Outcome
    {
        /// <summary>No session and no account named: the join creates a new account.</summary>
        NewAccount,
        /// <summary>The join uses the signed-in session's account.</summary>
        BearerBound,
        /// <summary>An account was named without a session proving ownership of it.</summary>
        OwnershipRequired
    }

    /// <summary>The decision; <see cref="EffectiveUserId"/> is null unless bearer-bound.</summary>
    internal sealed record Decision(Outcome Outcome, string? EffectiveUserId);

    internal static Decision Decide(string? bearerUserId, string? joiningUserId)
    {
        var claimed = joiningUserId?.Trim();
        if (!string.IsNullOrWhiteSpace(bearerUserId))
        {
            return string.IsNullOrEmpty(claimed) || string.Equals(claimed, bearerUserId, StringComparison.Ordinal)
                ? new Decision(Outcome.BearerBound, bearerUserId)
                : new Decision(Outcome.OwnershipRequired, null);
        }

        return string.IsNullOrEmpty(claimed)
            ? new Decision(Outcome.NewAccount, null)
            : new Decision(Outcome.OwnershipRequired, null);
    }
}
