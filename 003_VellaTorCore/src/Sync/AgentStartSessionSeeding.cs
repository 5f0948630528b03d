namespace VellaTor.Core.Sync;

/// <summary>
/// Coordinates Start All's durable target seed with change-feed hydration.
/// Every tracked folder is handed to the seed step before any folder is
/// started. Only folders that will start and already have a durable session
/// are started; folders without a session are reported as unseeded.
/// </summary>
public static class AgentStartSessionSeeding
{
    public static AgentStartSeedResult SeedThenStart<TFolder>(
        IReadOnlyList<TFolder>? folders,
        Func<TFolder, UnseededFolder> describe,
        Action<IReadOnlyList<TFolder>> seed,
        Func<TFolder, bool> willStart,
        Func<TFolder, bool> hasSession,
        Func<IReadOnlyList<TFolder>, int> start)
    {
        // A null folder list counts as empty.
        ArgumentNullException.ThrowIfNull(describe);
        ArgumentNullException.ThrowIfNull(seed);
        ArgumentNullException.ThrowIfNull(willStart);
        ArgumentNullException.ThrowIfNull(hasSession);
        ArgumentNullException.ThrowIfNull(start);
        IReadOnlyList<TFolder> known = folders ?? [];
        var fresh = known.ToList();
        // With no folders, neither seed nor start runs.
        if (fresh.Count == 0)
            return new AgentStartSeedResult(0, []);

        // The complete tracked set is seeded before any folder is started.
        seed(fresh);
        var skipped = new List<UnseededFolder>();
        var startable = new List<TFolder>();
        foreach (var folder in fresh)
        {
            // describe is unguarded, so its exceptions propagate after seeding.
            var description = describe(folder);
            // A blank path, or a willStart that is false or throws, drops the folder without
            // reporting it.
            if (string.IsNullOrWhiteSpace(description.LocalPath)
                || !Safe(willStart, folder))
                continue;
            // A throwing hasSession counts as no session, so the folder is reported unseeded.
            if (Safe(hasSession, folder)) startable.Add(folder);
            else skipped.Add(description);
        }

        // start runs only when at least one folder is startable.
        return new AgentStartSeedResult(
            startable.Count == 0 ? 0 : start(startable),
            skipped);
    }

    /// <summary>
    /// Any exception from the predicate is treated as false.
    /// </summary>
    private static bool Safe<TFolder>(
        Func<TFolder, bool> predicate,
        TFolder folder)
    {
        try { return predicate(folder); }
        catch { return false; }
    }
}
