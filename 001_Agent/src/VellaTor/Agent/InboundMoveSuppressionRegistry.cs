/*
 * Records file moves the agent expects to make, keyed by the full target path, so that watcher
 * events those moves cause can be recognised and suppressed. Register stores an expected move
 * under a fresh id and returns a Registration handle. The handle's Cancel, Complete and
 * SetNativeSource change the entry only while that id still matches, so a stale handle never
 * touches a newer registration for the same target. Only committed entries expire by time. Every
 * dictionary access is under one lock; ShouldSuppressTargetMutationAsync hashes the file outside
 * the lock and then checks the entry again.
 */
using System.Security.Cryptography;

namespace VellaTor.Agent;

internal sealed partial class InboundMoveSuppressionRegistry
{
    /// <summary>
    /// Keys are results of Normalize, compared without case on Windows and with case elsewhere.
    /// </summary>
    private readonly Dictionary<string, ExpectedMove> _byTarget;
    private readonly object _gate = new();
    private readonly TimeSpan _retention;
    private readonly int _maxEntries;
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Raised only under the lock, so each registration gets a distinct, increasing id that tells
    /// successive entries for one target apart.
    /// </summary>
    private long _nextId;
    private readonly StringComparison _pathComparison;

    internal sealed class CapacityException : IOException
    {
        public CapacityException(int capacity)
            : base($"Inbound move suppression capacity ({capacity}) is occupied by active publications.")
        {
        }
    }

    public InboundMoveSuppressionRegistry(
        TimeSpan retention,
        int maxEntries,
        Func<DateTimeOffset>? utcNow = null)
    {
        if (retention <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(retention));
        if (maxEntries <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxEntries));
        _retention = retention;
        _maxEntries = maxEntries;
        // The clock can be injected; the default is the system UTC time.
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        // The dictionary comparer and _pathComparison are chosen the same way, so key lookups and
        // the source comparisons in MatchesExpectedRename agree on case.
        var comparer = OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;
        _pathComparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        _byTarget = new Dictionary<string, ExpectedMove>(
            comparer);
    }

    public Registration Register(
        string sourcePath, string targetPath, string contentHash, string? priorContentHash = null)
    {
        var source = Normalize(sourcePath);
        var target = Normalize(targetPath);
        var now = _utcNow();
        lock (_gate)
        {
            RemoveExpired(now);
            // Replacing an existing target does not grow the count, so only a new target can hit
            // the limit. For example, with maxEntries 2 and two entries held, the committed entry
            // with the earliest expiry is evicted. If neither entry is committed,
            // CapacityException is thrown.
            if (_byTarget.Count >= _maxEntries && !_byTarget.ContainsKey(target))
            {
                var completed = _byTarget.Values
                    .Where(entry => entry.CommitCompleted)
                    .MinBy(entry => entry.ExpiresAtUtc);
                if (completed is not null)
                    _byTarget.Remove(completed.TargetPath);
                else
                    throw new CapacityException(_maxEntries);
            }
            var id = ++_nextId;
            // This overwrites any earlier entry for the target, so the earlier handle's id no
            // longer matches. PublicationId holds the id of an entry whose target is this move's
            // source, or null if there is none.
            _byTarget[target] = new ExpectedMove(
                id,
                source,
                null,
                target,
                contentHash,
                priorContentHash,
                _byTarget.TryGetValue(source, out var publication) ? publication.Id : null,
                now + _retention,
                false);
            return new Registration(this, target, id);
        }
    }

    internal void ApplyExpectedRename(
        string sourcePath, string targetPath, string contentHash, Action apply)
    {
        // Registering before apply runs means the entry already exists when the rename's watcher
        // event arrives. On any exception the entry is cancelled and the exception is rethrown.
        var registration = Register(sourcePath, targetPath, contentHash);
        try
        {
            apply();
            registration.Complete();
        }
        catch
        {
            registration.Cancel();
            throw;
        }
    }

    // Matching is path-specific.
    public bool MatchesExpectedRename(string sourcePath, string targetPath)
    {
        var source = Normalize(sourcePath);
        var target = Normalize(targetPath);
        var now = _utcNow();
        lock (_gate)
        {
            RemoveExpired(now);
            // Matches when the target has an entry and the source equals either the registered
            // source or the native source set later through SetNativeSource.
            return _byTarget.TryGetValue(target, out var expected)
                && (string.Equals(expected.SourcePath, source, _pathComparison)
                    || !string.IsNullOrWhiteSpace(expected.NativeSourcePath)
                        && string.Equals(expected.NativeSourcePath, source, _pathComparison));
        }
    }

    public async Task<bool> ShouldSuppressTargetMutationAsync(
        string targetPath, CancellationToken cancellationToken)
    {
        var target = Normalize(targetPath);
        ExpectedMove publication;
        lock (_gate)
        {
            RemoveExpired(_utcNow());
            // The entry is copied under the lock, and the file is hashed without holding it.
            if (!_byTarget.TryGetValue(target, out publication!))
                return false;
        }

        string observedHash;
        try
        {
            // Sharing ReadWrite and Delete lets hashing go ahead while another handle has the file
            // open for writing or deletion.
            await using var stream = new FileStream(
                target,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 81920,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            // ToHexString gives uppercase hex, and the hash comparisons ignore case.
            observedHash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        }
        catch (FileNotFoundException)
        {
            return await ShouldSuppressMissingPublicationAsync(target, publication, cancellationToken);
        }
        catch (DirectoryNotFoundException)
        {
            return await ShouldSuppressMissingPublicationAsync(target, publication, cancellationToken);
        }
        catch (IOException)
        {
            // Other I/O errors, such as a sharing violation, count as suppression and leave the
            // entry in place.
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }

        lock (_gate)
        {
            // The entry may have been cancelled or replaced during hashing. If it is gone, the
            // result is false. If it was replaced by a newer id, the result is true.
            if (!_byTarget.TryGetValue(target, out var current))
                return false;
            if (current.Id != publication.Id)
                return true;
            if (string.Equals(
                    observedHash, publication.ContentHash, StringComparison.OrdinalIgnoreCase))
                return true;

            // The content differs from the published hash. The entry is kept only when the move is
            // uncommitted and the file still holds the prior content, because the move has not
            // landed yet. Otherwise it is dropped so later changes are not suppressed. The result
            // is false either way.
            if (current.CommitCompleted
                || !string.Equals(
                    observedHash, current.PriorContentHash, StringComparison.OrdinalIgnoreCase))
            {
                _byTarget.Remove(target);
            }
            return false;
        }
    }

    /// <summary>
    /// For example, root "/r" and source "/r/.vellator/tmp/a" give ".vellator/tmp/a", which returns
    /// true. "/r/.vellatorx" returns false, because the prefix must end in a slash.
    /// </summary>
    public static bool IsServiceSourcePath(string rootFolder, string sourcePath)
    {
        // Backslashes become forward slashes so the prefix test works with either separator. For
        // example, ".vellator\\tmp" becomes ".vellator/tmp".
        var relative = Path.GetRelativePath(rootFolder, sourcePath).Replace('\\', '/');
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return string.Equals(relative, ".vellator", comparison)
            || relative.StartsWith(".vellator/", comparison);
    }

    private void Cancel(string targetPath, long id)
    {
        lock (_gate)
        {
            // The id check stops a stale handle from removing a newer registration for the same
            // target.
            if (_byTarget.TryGetValue(targetPath, out var expected) && expected.Id == id)
                _byTarget.Remove(targetPath);
        }
    }

    // Deliberately retains the entry: the filesystem watcher observes the target
    // asynchronously.
    private void Complete(string targetPath, long id)
    {
        lock (_gate)
        {
            // Expiry restarts at commit, so the retention window is counted from completion rather
            // than from registration.
            if (_byTarget.TryGetValue(targetPath, out var expected) && expected.Id == id)
                _byTarget[targetPath] = expected with
                {
                    CommitCompleted = true,
                    ExpiresAtUtc = _utcNow() + _retention
                };
        }
    }

    private bool SetNativeSource(string targetPath, long id, string sourcePath)
    {
        var normalized = Normalize(sourcePath);
        lock (_gate)
        {
            var now = _utcNow();
            RemoveExpired(now);
            // Returns false if the entry has expired, been removed or been replaced. On success
            // the expiry is also pushed forward from now.
            if (_byTarget.TryGetValue(targetPath, out var expected) && expected.Id == id)
            {
                _byTarget[targetPath] = expected with
                {
                    NativeSourcePath = normalized,
                    ExpiresAtUtc = now + _retention
                };
                return true;
            }
            return false;
        }
    }

    internal bool HandleUnavailableTarget(string targetPath, long expectedId)
    {
        lock (_gate)
        {
            // No entry gives false. A different id or an uncommitted move gives true and keeps the
            // entry. Only a committed entry with a matching id is removed, and then the result is
            // false.
            if (!_byTarget.TryGetValue(targetPath, out var expected))
                return false;
            if (expected.Id != expectedId)
                return true;
            if (!expected.CommitCompleted)
                return true;
            _byTarget.Remove(targetPath);
            return false;
        }
    }

    private void RemoveExpired(DateTimeOffset now)
    {
        // The keys are copied with ToArray before any removal, because removing from a dictionary
        // while enumerating it throws. Uncommitted entries never expire here.
        foreach (var key in _byTarget
            .Where(pair => pair.Value.CommitCompleted && pair.Value.ExpiresAtUtc <= now)
            .Select(pair => pair.Key)
            .ToArray())
        {
            _byTarget.Remove(key);
        }
    }

    /// <summary>
    /// GetFullPath resolves relative paths and collapses "." and ".." segments, so differently
    /// written paths reach the same key.
    /// </summary>
    private static string Normalize(string path) => Path.GetFullPath(path);

    private sealed record ExpectedMove(
        long Id,
        string SourcePath,
        string? NativeSourcePath,
        string TargetPath,
        string ContentHash,
        string? PriorContentHash,
        long? PublicationId,
        DateTimeOffset ExpiresAtUtc,
        bool CommitCompleted);

    /// <summary>
    /// Binds one registration's target and id, so every call through it is ignored once the entry
    /// has been replaced.
    /// </summary>
    internal sealed class Registration
    {
        private readonly InboundMoveSuppressionRegistry _owner;
        private readonly string _targetPath;
        private readonly long _id;

        internal Registration(InboundMoveSuppressionRegistry owner, string targetPath, long id)
        {
            _owner = owner;
            _targetPath = targetPath;
            _id = id;
        }

        public void Cancel() => _owner.Cancel(_targetPath, _id);
        public void Complete() => _owner.Complete(_targetPath, _id);
        public bool SetNativeSource(string sourcePath) =>
            _owner.SetNativeSource(_targetPath, _id, sourcePath);
        internal long Id => _id;
    }
}
