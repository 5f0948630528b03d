namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Process-local reservations for outbound contact offers, bounded to the most recent entries. While an
/// offer is reserved, a withdrawal text observed by polling can be recorded against it. It is not
/// persisted: after restart nothing is reserved.
/// </summary>
internal sealed class LocalContactOfferRecalls
{
    /// <summary>
    /// When the limit is passed, the oldest reservations are evicted first. A withdrawal for an
    /// evicted ID is then no longer recorded.
    /// </summary>
    private const int Capacity = 256;
    private readonly object _gate = new();
    private readonly LinkedList<string> _order = new();
    private readonly Dictionary<string, string?> _ids = new(StringComparer.Ordinal);

    // Reserve an ID synchronously before its item can reach the poll loop. Only withdrawals observed
    // while reserved are recorded.
    public void Begin(string transferId)
    {
        if (string.IsNullOrWhiteSpace(transferId)) return;
        lock (_gate)
        {
            // A duplicate Begin keeps the existing entry, its recorded text and its place in
            // eviction order.
            if (!_ids.TryAdd(transferId, null)) return;
            _order.AddLast(transferId);
            // _order and _ids always hold the same IDs. Both are changed only under _gate.
            while (_order.Count > Capacity) { _ids.Remove(_order.First!.Value); _order.RemoveFirst(); }
        }
    }

    public void NotePollObservedWithdrawal(string transferId, string withdrawnText)
    {
        // This does nothing for IDs that are not reserved. A later call overwrites earlier text.
        lock (_gate) if (_ids.ContainsKey(transferId)) _ids[transferId] = withdrawnText;
    }

    public string? PollObservedWithdrawal(string transferId)
    {
        // This returns null both when the ID is not reserved and when it is reserved but no
        // withdrawal was seen.
        lock (_gate) return _ids.TryGetValue(transferId, out var text) ? text : null;
    }

    // Removes one reservation. Exactly one concurrent caller can remove it.
    public string? Abandon(string transferId)
    {
        lock (_gate)
        {
            if (!_ids.Remove(transferId, out var text)) return null;
            _order.Remove(transferId);
            return text;
        }
    }

    public bool Claims(string transferId)
    {
        lock (_gate) return _ids.ContainsKey(transferId);
    }
}
