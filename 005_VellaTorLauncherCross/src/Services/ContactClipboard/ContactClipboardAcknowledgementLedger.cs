namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// In-memory record, per clipboard lifecycle, of how far each received offer's acknowledgement
/// (the copied receipt sent back to the sender) got. Cleared when the lifecycle is replaced, so a
/// new account never sees the previous one's acknowledgements. Thread-safe.
/// </summary>
internal sealed class ContactClipboardAcknowledgementLedger
{
    /// <summary>The acknowledgement the relay confirmed; an offer in this state may be archived.</summary>
    internal const string Acknowledged = "acknowledged";

    /// <summary>One offer's acknowledgement: its state and the key it is archived under.</summary>
    internal sealed record Entry(string OfferId, string ArchiveKey, string State);

    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _byOffer = new(StringComparer.Ordinal);

    /// <summary>Notes the latest acknowledgement state of an offer.</summary>
    internal void Record(string offerId, string archiveKey, string state)
    {
        lock (_gate)
            _byOffer[offerId] = new Entry(offerId, archiveKey, state);
    }

    /// <summary>The offer's acknowledgement, or null when none was noted in this lifecycle.</summary>
    internal Entry? StateFor(string offerId)
    {
        lock (_gate)
            return _byOffer.GetValueOrDefault(offerId);
    }

    /// <summary>
    /// True when an offer archived under this key had its acknowledgement confirmed, so its history
    /// row may move to the archive even before the relay lists it as copied.
    /// </summary>
    internal bool ShouldArchive(string archiveKey)
    {
        lock (_gate)
            return _byOffer.Values.Any(entry =>
                string.Equals(entry.ArchiveKey, archiveKey, StringComparison.Ordinal)
                && entry.State == Acknowledged);
    }

    /// <summary>Forgets every acknowledgement (the lifecycle ended).</summary>
    internal void Reset()
    {
        lock (_gate)
            _byOffer.Clear();
    }
}
