namespace VellaTor.Agent;

/// <summary>
/// All file_state rows read in one pass for a full scan, with the file-state revision they were
/// read at; any later write to file_state bumps the revision and makes the snapshot stale
/// (<see cref="LocalStateStore.IsFileStateRevisionCurrent" />).
/// </summary>
internal sealed class LocalStateScanSnapshot
{
    private readonly Dictionary<string, LocalStateEntry> _byPath;

    public LocalStateScanSnapshot(IReadOnlyList<LocalStateEntry> entries, long revision)
    {
        Revision = revision;
        _byPath = new Dictionary<string, LocalStateEntry>(entries.Count, StringComparer.Ordinal);
        foreach (var entry in entries)
            _byPath[entry.RelativePath] = entry;
    }

    /// <summary>The file-state revision the rows were read at.</summary>
    public long Revision { get; }

    public int Count => _byPath.Count;

    /// <summary>The row recorded for <paramref name="relativePath" /> when the snapshot was taken.</summary>
    public bool TryGet(string relativePath, out LocalStateEntry? entry)
    {
        var found = _byPath.TryGetValue(relativePath, out var value);
        entry = value;
        return found;
    }

    /// <summary>
    /// The row for <paramref name="relativePath" />: from the snapshot while no file_state write
    /// happened since it was read, otherwise read afresh from <paramref name="stateStore" />.
    /// </summary>
    public LocalStateEntry? Get(string relativePath, LocalStateStore stateStore)
    {
        if (!stateStore.IsFileStateRevisionCurrent(Revision))
            return stateStore.Get(relativePath);
        return TryGet(relativePath, out var entry) ? entry : null;
    }
}
