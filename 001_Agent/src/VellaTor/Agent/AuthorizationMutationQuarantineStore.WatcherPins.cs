namespace VellaTor.Agent;

internal sealed partial class AuthorizationMutationQuarantineStore
{
    private readonly Dictionary<string, int> _watcherEventPins = new(StringComparer.Ordinal);

    /// <summary>
    /// Pins the quarantine row of the path a watcher event reconciles, so the held-directory sweep
    /// (<see cref="ClearReappearedDirectoryHolds" />) does not clear it under the reconcile;
    /// <paramref name="pinned" /> is the row held when the pin was taken (null when none, or when
    /// an unauthorized event belongs to another epoch than the row). Paths outside
    /// <paramref name="rootFolder" /> pin nothing.
    /// </summary>
    internal IDisposable BeginObservedWatcherEventPinScope(
        string rootFolder,
        string fullPath,
        LocalMutationAuthorizationObservation observation,
        out AuthorizationQuarantineEntry? pinned)
    {
        if (!global::Program.TryGetRelativePath(rootFolder, fullPath, out var relativePath))
        {
            pinned = null;
            return new WatcherEventPin(this, null);
        }
        var key = Normalize(relativePath);
        lock (_watcherEventPins)
            _watcherEventPins[key] = _watcherEventPins.GetValueOrDefault(key) + 1;
        pinned = Get(relativePath);
        if (pinned is not null && !observation.Authorized && pinned.AuthorizationEpoch != observation.Epoch)
            pinned = null;
        return new WatcherEventPin(this, key);
    }

    private bool IsPinnedByWatcherEvent(string relativePath)
    {
        lock (_watcherEventPins)
            return _watcherEventPins.ContainsKey(Normalize(relativePath));
    }

    private sealed class WatcherEventPin(AuthorizationMutationQuarantineStore owner, string? key) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (key is null || Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            lock (owner._watcherEventPins)
            {
                if (owner._watcherEventPins.TryGetValue(key, out var count) && count > 1)
                    owner._watcherEventPins[key] = count - 1;
                else
                    owner._watcherEventPins.Remove(key);
            }
        }
    }
}
