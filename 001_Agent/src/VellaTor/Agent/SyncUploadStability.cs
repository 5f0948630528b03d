using System.Collections.Concurrent;

namespace VellaTor.Agent;

// Tracks the source file object between upload decision, durable metadata commit, and server confirmation.
internal sealed class UploadFileStabilityTracker
{
    /// <summary>
    /// Upper bound on entries in each dictionary; once it is reached, Observe and Retain first
    /// evict entries older than two minutes.
    /// </summary>
    internal const int Capacity = 4096;
    internal static readonly TimeSpan RetentionCap = TimeSpan.FromMinutes(2);
    private readonly TimeProvider _time;
    private readonly object _gate = new();

    /// <summary>
    /// Keyed by full path with ordinal comparison; Since resets whenever the snapshot changes, but
    /// FirstObserved survives snapshot changes so capacity eviction can age out long-lived entries.
    /// </summary>
    private readonly Dictionary<string, Observation> _observations = new(StringComparer.Ordinal);
    // Value is (retained-at, no preserved observation, retention count).
    private readonly Dictionary<string, (long RetainedAt, bool NoObservation, int Count)> _retained = new(StringComparer.Ordinal);
    internal static UploadFileStabilityTracker Current { get; } = new();
    internal UploadFileStabilityTracker(TimeProvider? time = null) => _time = time ?? TimeProvider.System;
    internal long CaptureObservationTimestamp() => _time.GetTimestamp();
    /// <summary>
    /// Returns true only when the same snapshot was already recorded at least two seconds earlier;
    /// e.g. snapshot A seen at t=0 and t=1.5 gives false, then at t=2.1 gives true; a different
    /// snapshot at t=3 resets Since to 3 but keeps FirstObserved at 0.
    /// </summary>
    internal bool Observe(string path, FileSnapshot snapshot, string observedPath = null)
    {
        var now = _time.GetTimestamp();
        lock (_gate)
        {
            if (_observations.TryGetValue(path, out var existing) && existing.Snapshot == snapshot)
            {
                _observations[path] = existing with
                {
                    ObservedPath = observedPath ?? path,
                    LastObserved = now
                };
                return _time.GetElapsedTime(existing.Since, now) >= TimeSpan.FromSeconds(2);
            }
            // Eviction runs only for a path not yet tracked, so updates to known paths still
            // succeed when full.
            if (_observations.Count >= Capacity && !_observations.ContainsKey(path))
            {
                foreach (var stale in _observations.Where(pair => _time.GetElapsedTime(pair.Value.FirstObserved, now) > TimeSpan.FromMinutes(2)).Select(pair => pair.Key).ToArray())
                    _observations.Remove(stale);
                if (_observations.Count >= Capacity)
                    // Reject a new identity while preserving existing observations, including their first-seen time.
                    return false;
            }
            // When TryGetValue failed, existing is null, so a brand-new path starts with
            // FirstObserved equal to now.
            _observations[path] = new Observation(snapshot, now, existing?.FirstObserved ?? now, observedPath ?? path, now);
            return false;
        }
    }
    internal bool HasPending(string root, object scope, int authorizationEpoch, IReadOnlySet<string> currentFiles = null, long? scanStarted = null)
    {
        // Appending a separator keeps a root like "data" from matching siblings such as "data2".
        var prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (!Path.EndsInDirectorySeparator(prefix)) prefix += Path.DirectorySeparatorChar;
        var start = scanStarted ?? _time.GetTimestamp();
        lock (_gate)
        {
            foreach (var path in _observations.Keys.Where(path => path.StartsWith(prefix, StringComparison.Ordinal)).ToArray())
            {
                var item = _observations[path];
                // Drops entries from another scope (reference comparison on object) or
                // authorization epoch, entries whose file is gone, and, when a file set is given,
                // entries not refreshed since the scan started whose observed path the scan did
                // not list.
                if (item.Snapshot.Scope != scope || item.Snapshot.AuthorizationEpoch != authorizationEpoch || !File.Exists(path) || currentFiles != null && item.LastObserved < start && !currentFiles.Contains(item.ObservedPath))
                    _observations.Remove(path);
            }
            return _observations.Keys.Any(path => path.StartsWith(prefix, StringComparison.Ordinal));
        }
    }
    internal bool ScheduleIntegrityHealIfPending(string root, object complete, int authorizationEpoch, FullScanScheduler scheduler, DateTimeOffset now)
    {
        if (!HasPending(root, complete, authorizationEpoch)) return false;
        // The heal is scheduled two seconds out, matching the stability window in Observe.
        scheduler.ScheduleIntegrityHeal(now + TimeSpan.FromSeconds(2));
        return true;
    }
    internal void Forget(string path) { lock (_gate) _observations.Remove(path); }
    internal void Retain(string path)
    {
        var now = _time.GetTimestamp();
        lock (_gate)
        {
            if (_retained.Count >= Capacity)
                foreach (var stale in _retained.Where(pair => _time.GetElapsedTime(pair.Value.RetainedAt, now) > RetentionCap).Select(pair => pair.Key).ToArray())
                    _retained.Remove(stale);
            // NoObservation is fixed at the first Retain; a missing entry yields a default Count
            // of 0, so the first call stores 1.
            var noObservation = _retained.TryGetValue(path, out var current) ? current.NoObservation : !_observations.ContainsKey(path);
            _retained[path] = (now, noObservation, current.Count + 1);
        }
    }
    internal void Release(string path)
    {
        lock (_gate)
        {
            if (!_retained.TryGetValue(path, out var item)) return;
            if (item.Count > 1) _retained[path] = item with { Count = item.Count - 1 };
            else
            {
                _retained.Remove(path);
                // Only an observation created after the first retention is discarded here; one
                // that already existed is left for Forget or ForgetUnlessRetained.
                if (item.NoObservation) _observations.Remove(path);
            }
        }
    }
    internal void ForgetUnlessRetained(string path)
    {
        var now = _time.GetTimestamp();
        lock (_gate)
        {
            if (_retained.TryGetValue(path, out var item))
            {
                // A retention still within two minutes protects the observation; an older one is
                // discarded along with it.
                if (_time.GetElapsedTime(item.RetainedAt, now) <= RetentionCap) return;
                _retained.Remove(path);
            }
            _observations.Remove(path);
        }
    }
    private sealed record Observation(FileSnapshot Snapshot, long Since, long FirstObserved, string ObservedPath, long LastObserved);
}

internal sealed class UploadSourceRetention : IDisposable
{
    private readonly UploadFileStabilityTracker _tracker;
    private readonly List<string> _keys = [];
    internal UploadSourceRetention(UploadFileStabilityTracker tracker = null) => _tracker = tracker ?? UploadFileStabilityTracker.Current;
    /// <summary>
    /// Retaining the same key twice adds it twice, so Dispose releases it twice and the tracker's
    /// count returns to its prior value.
    /// </summary>
    internal void Retain(string key) { _keys.Add(key); _tracker.Retain(key); }
    /// <summary>
    /// Clearing the list makes a second Dispose release nothing.
    /// </summary>
    public void Dispose() { foreach (var key in _keys) _tracker.Release(key); _keys.Clear(); }
}
