namespace VellaTor.Server;

/// <summary>
/// Which account a device registration binds to: the signed-in session's account, else the
/// account named in the request (operator-token registrations). A body naming another account
/// than the session's is refused, and so is a device already owned by a different account, which
/// must be re-paired through an invite instead.
/// </summary>
internal static class DeviceRegistrationBinding
{
    internal enum Outcome
    {
        /// <summary>The device registers under <see cref="Decision.EffectiveUserId"/>.</summary>
        Accepted,
        /// <summary>Neither a session nor the request names an account.</summary>
        UserIdRequired,
        /// <summary>The request names a different account than the signed-in session.</summary>
        PrincipalMismatch,
        /// <summary>The device id already belongs to another account.</summary>
        DeviceOwnedByOtherAccount
    }

    /// <summary>The decision; <see cref="EffectiveUserId"/> is set only when accepted.</summary>
    internal sealed record Decision(Outcome Outcome, string? EffectiveUserId);

    internal static Decision Decide(string? bearerUserId, string? bodyUserId, string? existingOwnerUserId)
    {
        var session = string.IsNullOrWhiteSpace(bearerUserId) ? null : bearerUserId.Trim();
        var body = string.IsNullOrWhiteSpace(bodyUserId) ? null : bodyUserId.Trim();
        if (session is not null && body is not null && !string.Equals(session, body, StringComparison.Ordinal))
            return new Decision(Outcome.PrincipalMismatch, null);

        var effective = session ?? body;
        if (effective is null)
            return new Decision(Outcome.UserIdRequired, null);

        if (!string.IsNullOrWhiteSpace(existingOwnerUserId)
            && !string.Equals(existingOwnerUserId.Trim(), effective, StringComparison.Ordinal))
            return new Decision(Outcome.DeviceOwnedByOtherAccount, null);

        return new Decision(Outcome.Accepted, effective);
    }
}
