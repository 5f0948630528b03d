namespace VellaTor.Agent;

/// <summary>
/// The uploads one scan cycle queued itself. Only a queue entry registered here (same operation,
/// path and content) may write its completion back into the local state from the scan's drain, so
/// a result that belongs to another cycle never lands in file_state.
/// </summary>
internal sealed class ScanDrainOwnership
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (string RelativePath, string ContentHash)> _byOperation = new(StringComparer.Ordinal);

    public void Register(string operationId, string relativePath, string contentHash)
    {
        lock (_gate)
            _byOperation[operationId] = (relativePath, contentHash);
    }

    public bool Owns(DurableUploadQueueEntry entry)
    {
        lock (_gate)
        {
            return _byOperation.TryGetValue(entry.OperationId, out var owned)
                && string.Equals(owned.RelativePath, entry.RelativePath, StringComparison.Ordinal)
                && string.Equals(owned.ContentHash, entry.ContentHash, StringComparison.Ordinal);
        }
    }

    public int Count
    {
        get
        {
            lock (_gate)
                return _byOperation.Count;
        }
    }
}
