namespace VellaTor.Agent;

/// <summary>Counts reads of the local state store: single-path lookups and whole-table reads.</summary>
internal sealed class LocalStateReadDiagnostics
{
    private long _pointReads;
    private long _bulkReads;

    public long PointReads => Interlocked.Read(ref _pointReads);

    public long BulkReads => Interlocked.Read(ref _bulkReads);

    public void IncrementPointRead() => Interlocked.Increment(ref _pointReads);

    public void IncrementBulkRead() => Interlocked.Increment(ref _bulkReads);
}
