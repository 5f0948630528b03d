namespace VellaTor.Agent;

/// <summary>
/// The part of the local state store that resolving a preserved local copy reads and writes: one
/// path's recorded state, and a new baseline for it.
/// </summary>
internal interface IPreservedLocalStateStore
{
    LocalStateEntry? Get(string relativePath);

    void Upsert(
        string relativePath,
        int version,
        string? lastSyncedHash,
        long? sizeBytes = null,
        long? lastWriteTicks = null,
        bool preservedLocal = false,
        string? contentSample = null);
}
