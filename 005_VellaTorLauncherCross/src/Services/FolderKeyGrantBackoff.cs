namespace VellaTor.Launcher.Cross.Services;

// Rate limit for the holder-side envelope *re*deliveries of one (folder, recipient, key
// version): a recipient that deletes its local vault gets the envelopes again, but at most this
// often. Process-scoped on purpose – a launcher restart may redeliver once, which is cheap and
// idempotent.
internal sealed class FolderKeyGrantBackoff
{
    /// <summary>
    /// Minimum spacing between two deliveries of the same key; defaults to six hours when the
    /// caller passes null.
    /// </summary>
    private readonly TimeSpan _window;
    private readonly Dictionary<string, DateTimeOffset> _lastDeliveredAt = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _redeliveryCount = new(StringComparer.Ordinal);

    public FolderKeyGrantBackoff(TimeSpan? window = null)
    {
        _window = window ?? TimeSpan.FromHours(6);
    }

    /// <summary>
    /// True on first sight of the key, or once at least one full window has passed since the last
    /// delivery; a clock that moved backwards gives a negative gap and suppresses delivery.
    /// </summary>
    public bool ShouldDeliver(string folderId, string deviceId, int keyVersion, string publicKey, DateTimeOffset now)
    {
        // The public key is part of the identity, so a recipient presenting a new public key is
        // treated as a fresh target with no backoff.
        var key = Key(folderId, deviceId, keyVersion, publicKey);
        return !_lastDeliveredAt.TryGetValue(key, out var last) || now - last >= _window;
    }

    // Records a delivery and returns the ordinal of this delivery (1 = first, 2 = first
    // redelivery, …) within the process. The very first delivery of a key is the normal flow;
    // every later one is a redelivery (a peer wiped its vault or missed the previous drop).
    public int MarkDelivered(string folderId, string deviceId, int keyVersion, string publicKey, DateTimeOffset now)
    {
        var key = Key(folderId, deviceId, keyVersion, publicKey);
        _lastDeliveredAt[key] = now;
        var ordinal = _redeliveryCount.TryGetValue(key, out var count) ? count + 1 : 1;
        _redeliveryCount[key] = ordinal;
        // Pruning runs only past 2048 entries, so small maps are never scanned on the delivery
        // path.
        if (_lastDeliveredAt.Count > 2048)
        {
            Prune(now);
        }

        return ordinal;
    }

    private void Prune(DateTimeOffset now)
    {
        // Two windows back: an entry older than that would already be deliverable, so dropping it
        // loses only its ordinal, and a later delivery counts as first again.
        var expiry = now - _window - _window;
        foreach (var stale in _lastDeliveredAt.Where(pair => pair.Value < expiry).ToArray())
        {
            _lastDeliveredAt.Remove(stale.Key);
            _redeliveryCount.Remove(stale.Key);
        }
    }

    /// <summary>
    /// The unit separator keeps parts apart, so folder "a" plus device "bc" cannot collide with
    /// "ab" plus "c".
    /// </summary>
    private static string Key(string folderId, string deviceId, int keyVersion, string publicKey)
        => $"{folderId}\u001f{deviceId}\u001f{keyVersion}\u001f{publicKey}";
}
