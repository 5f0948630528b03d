namespace VellaTor.Launcher.Cross.Services;

/// <summary>When we last confirmed a contact's announced key, per contact account id. Held in memory
/// for the session.</summary>
internal sealed class ContactKeyConfirmationLedger
{
    /// <summary>
    /// Every method takes this lock, so the ledger can be stamped and read from different threads.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, DateTimeOffset> _confirmedAt = new(StringComparer.Ordinal);

    public void Stamp(string contactUserId, DateTimeOffset now)
    {
        lock (_gate)
        {
            _confirmedAt[contactUserId] = now;
        }
    }

    public DateTimeOffset ConfirmedAt(string contactUserId)
    {
        lock (_gate)
        {
            // An unknown contact returns default(DateTimeOffset), the minimum value, so it reads
            // as never confirmed rather than failing.
            return _confirmedAt.GetValueOrDefault(contactUserId);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _confirmedAt.Clear();
        }
    }
}
