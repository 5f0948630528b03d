/*
 * Remembers renames this process made itself, keyed by the pair of old and new relative paths, so
 * a later observation of the same rename can be recognized and consumed exactly once. Register
 * opens an entry with a minimum version, Commit may pin it to one exact version, and TryConsume
 * removes it only when the observed version fits. Entries live for a fixed TTL, the registry holds
 * at most maxEntries, and all access to the dictionary is serialized by _gate. Path comparison
 * follows the sync root's case sensitivity unless a comparer is given.
 */
namespace VellaTor.Agent;

using System;
using System.Collections.Generic;
using System.Linq;

using VellaTor.Core.Sync;

/// <summary>
/// Bounded echo token for an observed local rename. It never admits a different old
/// path, a different new path, or an unrelated content change.
/// </summary>
internal sealed class PendingLocalRenameEchoRegistry
{
    private readonly object _gate = new();
    private readonly Dictionary<RenameKey, PendingRename> _entries;
    private readonly TimeSpan _ttl;
    private readonly int _maxEntries;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly IEqualityComparer<RenameKey> _keyComparer;

    public PendingLocalRenameEchoRegistry(
        TimeSpan ttl,
        int maxEntries,
        Func<DateTimeOffset>? utcNow = null,
        StringComparer? pathComparer = null
    )
    {
        if (ttl <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(ttl));
        }

        if (maxEntries <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxEntries));
        }

        _ttl = ttl;
        _maxEntries = maxEntries;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _keyComparer = new RenameKeyComparer(
            pathComparer
                ?? (
                    SyncRootOverlapPolicy.PathsAreCaseSensitive
                        ? StringComparer.Ordinal
                        : StringComparer.OrdinalIgnoreCase
                )
        );
        _entries = new Dictionary<RenameKey, PendingRename>(_keyComparer);
    }

    /// <summary>
    /// Expired entries are purged first so the count reflects only live entries.
    /// </summary>
    internal int Count
    {
        get
        {
            lock (_gate)
            {
                RemoveExpired(_utcNow());
                return _entries.Count;
            }
        }
    }

    public void Register(string oldRelativePath, string newRelativePath, int minimumCommittedVersion)
    {
        DateTimeOffset now = _utcNow();
        RenameKey key = new(oldRelativePath, newRelativePath);

        lock (_gate)
        {
            RemoveExpired(now);
            // Eviction only happens for a new key when the registry is full: with a limit of 2 and
            // entries expiring at 10:00 and 10:05, registering a third removes the 10:00 one.
            // Re-registering an existing key never evicts.
            if (!_entries.ContainsKey(key) && _entries.Count >= _maxEntries)
            {
                RenameKey oldestKey = _entries.MinBy(pair => pair.Value.ExpiresAtUtc).Key;
                _ = _entries.Remove(oldestKey);
            }

            // Re-registering replaces the entry, which clears any committed version and restarts
            // the TTL from now.
            _entries[key] = new PendingRename(minimumCommittedVersion, null, now + _ttl);
        }
    }

    public void Commit(string oldRelativePath, string newRelativePath, int committedVersion)
    {
        DateTimeOffset now = _utcNow();
        RenameKey key = new(oldRelativePath, newRelativePath);

        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out PendingRename? pending))
            {
                return;
            }

            // Expired entries are dropped rather than pinned. Commit keeps the original expiry
            // time.
            if (pending.ExpiresAtUtc <= now)
            {
                _ = _entries.Remove(key);
                return;
            }

            _entries[key] = pending with { CommittedVersion = committedVersion };
        }
    }

    public void Remove(string oldRelativePath, string newRelativePath)
    {
        lock (_gate)
        {
            _ = _entries.Remove(new RenameKey(oldRelativePath, newRelativePath));
        }
    }

    public bool TryConsume(string oldRelativePath, string newRelativePath, int observedVersion)
    {
        DateTimeOffset now = _utcNow();
        RenameKey key = new(oldRelativePath, newRelativePath);

        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out PendingRename? pending))
            {
                return false;
            }

            if (pending.ExpiresAtUtc <= now)
            {
                _ = _entries.Remove(key);
                return false;
            }

            // Before Commit any version at or above the minimum matches, so after Register with 4
            // an observation of 5 is accepted; after Commit with 6, only exactly 6 is. A mismatch
            // leaves the entry in place for a later observation.
            bool matches = pending.CommittedVersion.HasValue
                ? observedVersion == pending.CommittedVersion.Value
                : observedVersion >= pending.MinimumCommittedVersion;
            if (!matches)
            {
                return false;
            }

            // Removal on a match is what limits each registration to a single accepted echo.
            _ = _entries.Remove(key);
            return true;
        }
    }

    /// <summary>
    /// Collects the expired keys first and then removes them, scanning every entry; it runs on each
    /// Count and Register.
    /// </summary>
    private void RemoveExpired(DateTimeOffset now)
    {
        foreach (RenameKey key in _entries
            .Where(pair => pair.Value.ExpiresAtUtc <= now)
            .Select(pair => pair.Key)
            .ToArray())
        {
            _ = _entries.Remove(key);
        }
    }

    private readonly record struct RenameKey(string OldRelativePath, string NewRelativePath);

    private sealed class RenameKeyComparer : IEqualityComparer<RenameKey>
    {
        private readonly StringComparer _comparer;

        public RenameKeyComparer(StringComparer comparer) => _comparer = comparer;

        /// <summary>
        /// Both paths use the same comparer and the hash is built from that comparer's hashes, so
        /// keys that differ only in case are treated as one key when the comparer ignores case.
        /// </summary>
        public bool Equals(RenameKey x, RenameKey y) =>
            _comparer.Equals(x.OldRelativePath, y.OldRelativePath)
            && _comparer.Equals(x.NewRelativePath, y.NewRelativePath);

        public int GetHashCode(RenameKey obj) =>
            HashCode.Combine(
                _comparer.GetHashCode(obj.OldRelativePath),
                _comparer.GetHashCode(obj.NewRelativePath)
            );
    }

    /// <summary>
    /// CommittedVersion stays null until Commit runs, which is what switches TryConsume from a
    /// minimum-version check to an exact match.
    /// </summary>
    private sealed record PendingRename(
        int MinimumCommittedVersion,
        int? CommittedVersion,
        DateTimeOffset ExpiresAtUtc
    );
}
