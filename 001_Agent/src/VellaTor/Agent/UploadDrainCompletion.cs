namespace VellaTor.Agent;

/// <summary>
/// Records a finished upload: the queue row is marked uploaded first, and only a row this call
/// completed writes its version and hash into the local state. A drain that runs for a scan cycle
/// (with its <see cref="ScanDrainOwnership" />) writes back only the entries that cycle queued
/// itself; the others stay completed in the queue and are left to their own cycle's scan.
/// </summary>
internal static class UploadDrainCompletion
{
    /// <summary>One uploaded entry of a batch with the version and hash the server committed.</summary>
    internal sealed record BatchCompletion(DurableUploadQueueEntry Entry, int Version, string? ContentHash);

    /// <summary>
    /// Completes one upload. Returns false when the queue row was no longer pending under this
    /// operation (already completed, removed, held or quarantined): nothing else is written then.
    /// </summary>
    internal static bool Complete(
        DurableUploadQueueStore uploadQueue,
        LocalStateStore stateStore,
        DurableUploadQueueEntry entry,
        int version,
        string? contentHash,
        ScanDrainOwnership? scanDrainOwnership,
        Action removeSignature,
        Action<DateTimeOffset>? onUploadSucceeded)
    {
        if (!uploadQueue.MarkUploaded(entry.OperationId, entry.RelativePath, entry.ContentHash))
            return false;
        WriteState(stateStore, entry, version, contentHash, scanDrainOwnership);
        removeSignature();
        onUploadSucceeded?.Invoke(DateTimeOffset.UtcNow);
        return true;
    }

    /// <summary>
    /// Completes a batch in one queue transaction and returns the entries it completed, in the
    /// order given.
    /// </summary>
    internal static IReadOnlyList<DurableUploadQueueEntry> CompleteBatch(
        DurableUploadQueueStore uploadQueue,
        LocalStateStore stateStore,
        IReadOnlyList<BatchCompletion> completions,
        ScanDrainOwnership? scanDrainOwnership,
        Action<DurableUploadQueueEntry> removeSignature,
        Action<DateTimeOffset>? onUploadSucceeded)
    {
        if (completions.Count == 0)
            return Array.Empty<DurableUploadQueueEntry>();

        var marked = new HashSet<string>(
            uploadQueue.MarkUploadedBatch(completions.Select(c => c.Entry).ToList()),
            StringComparer.Ordinal);
        var completed = new List<DurableUploadQueueEntry>(marked.Count);
        foreach (var completion in completions)
        {
            if (!marked.Contains(completion.Entry.OperationId))
                continue;
            WriteState(stateStore, completion.Entry, completion.Version, completion.ContentHash, scanDrainOwnership);
            removeSignature(completion.Entry);
            completed.Add(completion.Entry);
        }

        if (completed.Count > 0)
            onUploadSucceeded?.Invoke(DateTimeOffset.UtcNow);
        return completed;
    }

    private static void WriteState(
        LocalStateStore stateStore,
        DurableUploadQueueEntry entry,
        int version,
        string? contentHash,
        ScanDrainOwnership? scanDrainOwnership)
    {
        var hash = string.IsNullOrWhiteSpace(contentHash) ? entry.ContentHash : contentHash;
        if (scanDrainOwnership is null)
        {
            // Null size and ticks keep the stored fingerprint; the next scan refreshes it.
            stateStore.Upsert(entry.RelativePath, version, hash);
            return;
        }

        if (scanDrainOwnership.Owns(entry))
            stateStore.UpsertFromScanDrainCompletion(entry, version, hash, scanDrainOwnership);
    }
}
