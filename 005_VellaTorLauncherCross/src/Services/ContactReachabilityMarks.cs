namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// In-memory same-session reachability memory (10.8.110b): when a peer refusal names them
/// unreachable (`contact_peer_unavailable`), their contacts surface keeps the picker from presenting
/// an offer as send-ready ‚Äî until the answer is demonstrably stale or presence says the peer is back.
/// Session-local by design.
/// </summary>
public sealed class ContactReachabilityMarks
{
    /// <summary>
    /// A peer falsely believed unreachable becomes sendable again after this long ‚Äî or immediately
    /// when presence reports them online (<see cref="Reachable"/>).
    /// </summary>
    public static readonly TimeSpan SendableAgainWithin = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Lifetime of a recorded refusal (30.2.13 slice B). The refusal's proof is short-lived
    /// (discovery ttl 120s, open-intent ttl 300s), so "known unreachable for a few minutes" matches
    /// the surface truth operators actually see.
    /// </summary>
    public static readonly TimeSpan RefusalTtl = TimeSpan.FromMinutes(4);

    /// <summary>
    /// There is no lock, so calls are expected from one thread. Entries map a contact id to the
    /// moment the refusal stops counting.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _refusedUntilUtc = new(StringComparer.Ordinal);

    /// <summary>Records a `contact_peer_unavailable` answer for a contact row, alive for
    /// <see cref="RefusalTtl"/> from now.</summary>
    public void Refused(string contactUserId, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(contactUserId))
        {
            return;
        }

        // A repeated refusal replaces the entry and restarts the four-minute window from now. For
        // example, refusals at 10:00 and 10:03 keep the contact unreachable until 10:07.
        _refusedUntilUtc[contactUserId] = nowUtc + RefusalTtl;
    }

    /// <summary>Presence observed the peer online ‚Äî the false belief is falsified as of now.</summary>
    public void Reachable(string contactUserId)
    {
        if (string.IsNullOrWhiteSpace(contactUserId))
        {
            return;
        }

        _refusedUntilUtc.Remove(contactUserId);
    }

    /// <summary>True while a recorded refusal for this contact is still within its window; an expired
    /// entry is dropped on read.</summary>
    public bool IsUnreachable(string contactUserId, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(contactUserId))
        {
            return false;
        }

        if (!_refusedUntilUtc.TryGetValue(contactUserId, out DateTimeOffset expiresAtUtc))
        {
            return false;
        }

        // The window end is exclusive: at exactly the expiry time the contact counts as reachable
        // again.
        if (nowUtc < expiresAtUtc)
        {
            return true;
        }

        // Reading an expired entry removes it, so this check also changes the map.
        _refusedUntilUtc.Remove(contactUserId);
        return false;
    }

    /// <summary>Drops entries past their window (the send-eligibility tick calls this so an unattended
    /// recovery window reopens without another interaction); true when anything was dropped ‚Äî
    /// display only, never a guard.</summary>
    public bool DropExpired(DateTimeOffset nowUtc)
    {
        if (_refusedUntilUtc.Count == 0)
        {
            return false;
        }

        List<string>? expiredKeys = null;
        // Expired keys are collected first because a Dictionary cannot be changed while it is
        // being enumerated.
        foreach ((string userId, DateTimeOffset expiresAtUtc) in _refusedUntilUtc)
        {
            if (nowUtc >= expiresAtUtc)
            {
                (expiredKeys ??= new()).Add(userId);
            }
        }

        if (expiredKeys is null)
        {
            return false;
        }

        foreach (string userId in expiredKeys)
        {
            _refusedUntilUtc.Remove(userId);
        }

        return true;
    }
}
