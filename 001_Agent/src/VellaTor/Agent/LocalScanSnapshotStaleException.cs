namespace VellaTor.Agent;

/// <summary>
/// A scan-time snapshot of the local folder no longer matches the live filesystem or local state,
/// so the mutation it would have fed is dropped and the next scan looks again.
/// </summary>
internal sealed class LocalScanSnapshotStaleException : InvalidOperationException
{
    public LocalScanSnapshotStaleException()
        : base("The local scan snapshot is stale; the live folder changed after it was taken.")
    {
    }
}
