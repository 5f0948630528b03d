namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// The clipboard offers this launcher has an operation running for (accept, decline, copy), by the
/// contact they came from. Thread-safe; an operation is registered until its lease is disposed.
/// </summary>
internal sealed class ContactClipboardOperationRegistry
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Dictionary<string, int>> _byContact = new(StringComparer.Ordinal);

    /// <summary>Registers an operation on an offer of a contact; dispose the lease when it ends.</summary>
    internal IDisposable Begin(string contactId, string offerId)
    {
        lock (_gate)
        {
            if (!_byContact.TryGetValue(contactId, out var offers))
                _byContact[contactId] = offers = new(StringComparer.Ordinal);
            offers[offerId] = offers.GetValueOrDefault(offerId) + 1;
        }
        return new Lease(this, contactId, offerId);
    }

    /// <summary>The ids of the contact's offers with an operation running; empty when none.</summary>
    internal IReadOnlyCollection<string> AnyOfferIds(string? contactId)
    {
        if (string.IsNullOrWhiteSpace(contactId))
            return Array.Empty<string>();
        lock (_gate)
            return _byContact.TryGetValue(contactId, out var offers)
                ? offers.Keys.ToArray()
                : Array.Empty<string>();
    }

    private void End(string contactId, string offerId)
    {
        lock (_gate)
        {
            if (!_byContact.TryGetValue(contactId, out var offers)
                || !offers.TryGetValue(offerId, out var count))
                return;
            if (count > 1)
                offers[offerId] = count - 1;
            else
                offers.Remove(offerId);
            if (offers.Count == 0)
                _byContact.Remove(contactId);
        }
    }

    private sealed class Lease(ContactClipboardOperationRegistry owner, string contactId, string offerId) : IDisposable
    {
        private int _ended;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _ended, 1) == 0)
                owner.End(contactId, offerId);
        }
    }
}
