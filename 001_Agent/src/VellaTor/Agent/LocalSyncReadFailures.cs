namespace VellaTor.Agent;

/// <summary>
/// Per-path memory of local reads that failed while syncing, shared by the upload snapshot reader
/// and the watcher handlers. A path holds either a transient failure (a locked or denied read,
/// <see cref="Note"/>) or a missing-or-irreconcilable mark (the watcher saw the path but could not
/// read it, <see cref="RecordMissingOrIrreconcilableIfAbsent"/>). <see cref="Clear"/> forgets both;
/// when the file is still there it also leaves a success mark, which the watcher consumes once
/// (<see cref="TryConsumeSuccess"/>) to learn that the reconcile it ran did read the content.
/// Paths are full paths, compared ordinally.
/// </summary>
internal static class LocalSyncReadFailures
{
    private enum FailureKind
    {
        Transient,
        MissingOrIrreconcilable,
    }

    private static readonly object Gate = new();
    private static readonly Dictionary<string, FailureKind> Failures = new(StringComparer.Ordinal);
    private static readonly HashSet<string> Successes = new(StringComparer.Ordinal);

    /// <summary>A read of <paramref name="fullPath"/> failed (locked or denied) and will be retried.</summary>
    internal static void Note(string fullPath)
    {
        lock (Gate)
        {
            Successes.Remove(fullPath);
            // A missing-or-irreconcilable mark is the stronger statement; a later lock does not
            // weaken it.
            if (!Failures.ContainsKey(fullPath))
                Failures[fullPath] = FailureKind.Transient;
        }
    }

    /// <summary>
    /// Forgets every failure recorded for <paramref name="fullPath"/>. A file that still exists was
    /// read successfully, so it gets a success mark; a path that is gone gets none.
    /// </summary>
    internal static void Clear(string fullPath)
    {
        var present = File.Exists(fullPath);
        lock (Gate)
        {
            Failures.Remove(fullPath);
            if (present)
                Successes.Add(fullPath);
            else
                Successes.Remove(fullPath);
        }
    }

    /// <summary>True when any read failure is recorded for <paramref name="fullPath"/>.</summary>
    internal static bool Contains(string fullPath)
    {
        lock (Gate)
        {
            return Failures.ContainsKey(fullPath);
        }
    }

    /// <summary>True when <paramref name="fullPath"/> carries a missing-or-irreconcilable mark.</summary>
    internal static bool MissingOrIrreconcilable(string fullPath)
    {
        lock (Gate)
        {
            return Failures.TryGetValue(fullPath, out var kind)
                && kind == FailureKind.MissingOrIrreconcilable;
        }
    }

    /// <summary>
    /// Marks <paramref name="fullPath"/> missing or irreconcilable unless a failure is already
    /// recorded for it, so the first recorded failure stands.
    /// </summary>
    internal static void RecordMissingOrIrreconcilableIfAbsent(string fullPath)
    {
        lock (Gate)
        {
            Successes.Remove(fullPath);
            Failures.TryAdd(fullPath, FailureKind.MissingOrIrreconcilable);
        }
    }

    /// <summary>Removes a missing-or-irreconcilable mark; a transient failure stays recorded.</summary>
    internal static void ClearMissingOrIrreconcilable(string fullPath)
    {
        lock (Gate)
        {
            if (Failures.TryGetValue(fullPath, out var kind)
                && kind == FailureKind.MissingOrIrreconcilable)
            {
                Failures.Remove(fullPath);
            }
        }
    }

    /// <summary>
    /// True once after a successful read of <paramref name="fullPath"/> was recorded; the mark is
    /// removed, so a second call answers false until the next successful read.
    /// </summary>
    internal static bool TryConsumeSuccess(string fullPath)
    {
        lock (Gate)
        {
            return Successes.Remove(fullPath);
        }
    }
}
