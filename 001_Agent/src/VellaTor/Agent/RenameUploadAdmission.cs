using System.Security.Cryptography;

namespace VellaTor.Agent;

/// <summary>
/// Queue-admission policy for a rename observation. Queued entries whose path
/// is no longer usable or whose source bytes are gone are removed as stale;
/// entries still fenced by an undecided rename are held back from publishing.
/// </summary>
internal static class RenameUploadAdmission
{
    /// <summary>
    /// Read one bounded pending window and keep only its publishable entries.
    /// Rejected entries are reported through <paramref name="stale"/> and
    /// removed from the queue in one batch per page. Entries of <paramref name="wakeTargets"/>
    /// (paths a drain was woken for) are read first, then the window fills as usual.
    /// </summary>
    internal static List<DurableUploadQueueEntry> ReadWindow(
        DurableUploadQueueStore queue,
        int limit,
        Func<DurableUploadQueueEntry, bool> sourcePresent,
        Action<DurableUploadQueueEntry> stale,
        bool advanceWindow = false,
        IReadOnlyCollection<string>? targetPaths = null,
        IReadOnlyCollection<string>? wakeTargets = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        if (targetPaths != null)
            return KeepPublishable(
                queue,
                queue.ListPendingForPaths(targetPaths, limit),
                sourcePresent,
                stale);
        if (advanceWindow)
            return KeepPublishable(queue, queue.ReadNextPendingWindow(limit), sourcePresent, stale);

        // The high-water mark is snapshotted so entries enqueued during this scan are not read and
        // the loop ends.
        var high = queue.GetPendingHighWatermark();
        var result = new List<DurableUploadQueueEntry>(limit);
        var woken = new HashSet<long>();
        if (wakeTargets is { Count: > 0 })
        {
            foreach (var entry in KeepPublishable(queue, queue.ListPendingForPaths(wakeTargets, limit), sourcePresent, stale))
            {
                result.Add(entry);
                woken.Add(entry.Sequence);
            }
        }
        long after = 0;
        while (after < high && result.Count < limit)
        {
            // Each page asks only for the room still left, but filtering may keep fewer entries,
            // so more pages can follow.
            var page = queue.ListPendingWindow(after, high, limit - result.Count);
            if (page.Count == 0)
                break;
            result.AddRange(KeepPublishable(
                queue, woken.Count == 0 ? page : page.Where(entry => !woken.Contains(entry.Sequence)).ToList(), sourcePresent, stale));
            // The cursor moves past the raw page, rejected and held entries included, so none is
            // read twice in this call.
            after = page[^1].Sequence;
        }
        return result;
    }

    private static List<DurableUploadQueueEntry> KeepPublishable(
        DurableUploadQueueStore queue,
        IReadOnlyList<DurableUploadQueueEntry> page,
        Func<DurableUploadQueueEntry, bool> sourcePresent,
        Action<DurableUploadQueueEntry> stale)
    {
        List<DurableUploadQueueEntry> publishable = new(page.Count);
        List<DurableUploadQueueEntry> rejected = new();
        foreach (var entry in page)
            if (queue.RenameIntents?.IsUsableQueuedPath(entry.RelativePath) == false || !sourcePresent(entry))
            {
                rejected.Add(entry);
                stale(entry);
            }
            else if (queue.RenameIntents?.CanPublish(entry.RelativePath) ?? true)
            {
                publishable.Add(entry);
            }
        // Held-back entries stay queued; only rejected ones are removed.
        queue.RemoveMissingBatch(rejected);
        return publishable;
    }
}
