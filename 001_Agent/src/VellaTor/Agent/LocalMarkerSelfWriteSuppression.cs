namespace VellaTor.Agent;

/// <summary>
/// Directory markers the agent writes itself: each write is registered with the file's length and
/// write time afterwards, and the watcher's Created and Changed events for it are consumed once
/// each within a short window, so the agent's own marker is not taken for a user edit. A file
/// changed since the agent wrote it is never consumed.
/// </summary>
internal sealed class LocalMarkerSelfWriteSuppression
{
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(30);
    private readonly object _gate = new();
    private readonly Dictionary<string, Registration> _writes = new(
        OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);

    private sealed record Registration(long Length, DateTime LastWriteUtc, DateTimeOffset ExpiresAtUtc, HashSet<WatcherChangeTypes> Pending);

    /// <summary>Writes the marker at <paramref name="path" /> through <paramref name="write" /> and registers the write.</summary>
    internal async Task WriteAndRegisterAsync(
        string path,
        CancellationToken cancellationToken,
        Func<string, CancellationToken, Task> write)
    {
        var fullPath = Path.GetFullPath(path);
        lock (_gate)
            _writes.Remove(fullPath);
        await write(fullPath, cancellationToken);
        var info = new FileInfo(fullPath);
        lock (_gate)
        {
            PruneExpired(DateTimeOffset.UtcNow);
            _writes[fullPath] = new Registration(
                info.Length,
                info.LastWriteTimeUtc,
                DateTimeOffset.UtcNow + Window,
                [WatcherChangeTypes.Created, WatcherChangeTypes.Changed]);
        }
    }

    private void PruneExpired(DateTimeOffset now)
    {
        foreach (var expired in _writes.Where(pair => pair.Value.ExpiresAtUtc <= now).Select(pair => pair.Key).ToList())
            _writes.Remove(expired);
    }
}
