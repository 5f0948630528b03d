using System.Collections.Concurrent;
using System.Text.Json;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A missing or unreadable file loads as an empty list, so a corrupt intent file drops its pending
/// removals rather than blocking startup.
/// </summary>
internal sealed class FolderRemovalIntentStore : IFolderRemovalIntentStore
{
    private readonly string _path;
    private static readonly JsonSerializerOptions WriteOptions =
        new() { WriteIndented = true };

    public FolderRemovalIntentStore(string path) => _path = path;

    internal static FolderRemovalIntentStore CreateDefault() =>
        new(LauncherRuntimeOptions.GetVellaTorPath("pending-folder-removals.json"));

    public IReadOnlyList<string> Load()
    {
        try
        {
            return File.Exists(_path)
                ? Normalize(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_path)))
                : [];
        }
        catch (Exception ex)
        {
            DiagLog.Warn("SETTINGS", $"could not read pending folder removals: {ex.Message}");
            return [];
        }
    }

    public bool TrySave(IReadOnlyCollection<string> folderIds)
    {
        var tempPath = string.Empty;
        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
            // The unique temp name keeps concurrent saves from overwriting each other's partial
            // file before the move.
            tempPath = _path + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(tempPath, JsonSerializer.Serialize(Normalize(folderIds), WriteOptions));
            // The write goes to a temp file and is then moved over the target, so a crash
            // mid-write leaves the previous file in place.
            File.Move(tempPath, _path, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            if (!string.IsNullOrWhiteSpace(tempPath))
            {
                try { File.Delete(tempPath); }
                catch { /* Startup load will simply ignore a leftover temp file. */ }
            }
            DiagLog.Warn("SETTINGS", $"could not persist pending folder removals: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Trimming, dropping blanks, ordinal dedup and sorting make ["b", " a", "a", ""] save as
    /// ["a","b"], so the same set always writes the same file.
    /// </summary>
    private static List<string> Normalize(IEnumerable<string>? folderIds) =>
        (folderIds ?? [])
            .Select(folderId => (folderId ?? string.Empty).Trim())
            .Where(folderId => folderId.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(folderId => folderId, StringComparer.Ordinal)
            .ToList();
}

// A small, crash-visible intent set for removals whose in-memory visibility has
// already changed but whose folders.json mutation must wait until that process
// stop is confirmed. The flush gate serializes both concurrent attempts to
// mutate folders.json and startup reloads against those mutations.
internal sealed class FolderRemovalPersistenceCoordinator
{
    private readonly IFolderRemovalIntentStore _store;
    private readonly object _pendingGate = new();
    private readonly Dictionary<string, long> _pendingFolderIds = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    /// <summary>
    /// Every mark gets a new generation, so a re-marked id is told apart from the entry a flush
    /// captured.
    /// </summary>
    private long _nextIntentGeneration;

    internal FolderRemovalPersistenceCoordinator()
        : this(FolderRemovalIntentStore.CreateDefault())
    {
    }

    internal FolderRemovalPersistenceCoordinator(IFolderRemovalIntentStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        foreach (var folderId in _store.Load())
        {
            if (string.IsNullOrWhiteSpace(folderId))
                continue;
            // Reloaded ids get fresh generations in load order, starting at 1.
            _pendingFolderIds[folderId] = ++_nextIntentGeneration;
        }
    }

    internal bool HasPending
    {
        get
        {
            lock (_pendingGate)
                return _pendingFolderIds.Count > 0;
        }
    }

    internal IReadOnlyList<string> PendingFolderIds
    {
        get
        {
            lock (_pendingGate)
                return _pendingFolderIds.Keys.OrderBy(id => id, StringComparer.Ordinal).ToArray();
        }
    }

    internal bool MarkPending(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
            return false;
        lock (_pendingGate)
        {
            // The durable file is written before memory changes, so a failed save leaves the
            // in-memory set unchanged and returns false.
            var combined = _pendingFolderIds.Keys.Append(folderId).Distinct(StringComparer.Ordinal).ToArray();
            if (!_store.TrySave(combined))
                return false;
            // Re-marking an existing id keeps it in the file but bumps its generation.
            _pendingFolderIds[folderId] = ++_nextIntentGeneration;
            return true;
        }
    }

    /// <summary>
    /// Cancels a future folders.json mutation before its process stop starts, or
    /// after a force-close confirmed that this thread had the exact child stopped.
    /// </summary>
    internal async Task<bool> CancelPendingAsync(string folderId, Func<bool>? isCurrent = null)
    {
        if (string.IsNullOrWhiteSpace(folderId))
            return false;
        await _flushGate.WaitAsync();
        try
        {
            // Currency is checked under the flush gate, so a flush cannot interleave between this
            // check and the removal.
            if (isCurrent?.Invoke() == false)
                return false;
            lock (_pendingGate)
            {
                // Cancelling an id that is not pending counts as success.
                if (!_pendingFolderIds.ContainsKey(folderId))
                    return true;
                var remaining = _pendingFolderIds.Keys
                    .Where(id => !string.Equals(id, folderId, StringComparison.Ordinal))
                    .ToArray();
                if (!_store.TrySave(remaining))
                    return false;
                _pendingFolderIds.Remove(folderId);
                return true;
            }
        }
        finally
        {
            _flushGate.Release();
        }
    }

    /// <summary>
    /// Persists the current pending snapshot under the single mutation gate. The
    /// surrounding account drain remains open across the mutation, so any process
    /// spawned after this rewrite cannot be recovered under the old account.
    /// </summary>
    internal async Task<bool> TryFlushAsync(Func<IReadOnlyList<string>, Task<bool>> persist)
    {
        ArgumentNullException.ThrowIfNull(persist);
        await _flushGate.WaitAsync();
        try
        {
            KeyValuePair<string, long>[] batch;
            lock (_pendingGate)
                batch = _pendingFolderIds.ToArray();
            if (batch.Length == 0)
                return true;

            var snapshot = batch.Select(entry => entry.Key).ToArray();
            // When persist fails, every entry stays pending for a later flush.
            if (!await persist(snapshot))
                return false;

            lock (_pendingGate)
            {
                // If this same folder was re-marked while the confirmed delete
                // was in flight, its generation changed. Do not erase that
                // newer remediation request merely because its predecessor won.
                var capturedGenerations = batch.ToDictionary(
                    entry => entry.Key,
                    entry => entry.Value,
                    StringComparer.Ordinal);
                // This keeps ids added during persist and ids whose generation changed, then saves
                // that set before memory is trimmed.
                var remaining = _pendingFolderIds
                    .Where(entry => !capturedGenerations.TryGetValue(entry.Key, out var generation)
                        || generation != entry.Value)
                    .Select(entry => entry.Key)
                    .ToArray();
                if (!_store.TrySave(remaining))
                    return false;
                foreach (var (folderId, generation) in batch)
                {
                    if (_pendingFolderIds.TryGetValue(folderId, out var current)
                        && current == generation)
                    {
                        _pendingFolderIds.Remove(folderId);
                    }
                }
            }
            return true;
        }
        finally
        {
            _flushGate.Release();
        }
    }
}
