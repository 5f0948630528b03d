using System.Collections.Concurrent;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server.Transfers;

/// <summary>On-disk staging for manual-transfer offer bodies, so that a body is never read fully
/// into managed memory.
///
/// There is one entry per (user, device, client idempotency key), and each entry holds one
/// <c>.body</c> file in <see cref="Directory"/>. Entries live in memory and their files are
/// transient, so the store does not outlive the relay process. Files left over from an earlier
/// process are deleted at startup.
/// Each device may hold <see cref="MaxActivePerCaller"/> unconsumed entries at a time. The store
/// also keeps up to <see cref="MaxConsumedPerCaller"/> consumed results per device so that a
/// retried request gets the same answer.</summary>
internal sealed class ManualTransferStagedBodyStore : IDisposable
{
    internal const int MaxActivePerCaller = 2;
    internal const int MaxConsumedPerCaller = 8;
    internal const long EnvelopeAllowanceBytes = 64 * 1024;
    internal const int MaxAppendBytes = 8 * 1024 * 1024;
    internal const int MaxCachedResultBytes = 256 * 1024;
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    // Guards the per-owner index and admission, so that count and reserve happen together.
    private readonly object _admission = new();
    private readonly Dictionary<string, List<Entry>> _byOwner = new(StringComparer.Ordinal);
    private readonly Func<DateTimeOffset> _clock;
    private readonly Timer? _sweepTimer;
    private long _lastSweepTicks = long.MinValue;
    internal string Directory { get; }
    internal TimeSpan IdleTtl { get; init; } = TimeSpan.FromHours(1);
    // An owner's own stalled entries do not trip the process-wide idle TTL above for some time.
    // Without this limit, a device that has used all its slots on abandoned partials could not
    // start a new upload. A receiving entry idle for longer than this is reclaimed, oldest
    // first, to free a slot.
    internal TimeSpan OwnEvictionIdle { get; init; } = TimeSpan.FromMinutes(5);
    internal TimeSpan NoticeInterval { get; init; } = TimeSpan.FromMinutes(15);
    internal Action<string, string[]> NoticeSink { get; init; } = (message, fingerprint) =>
        Telemetry.CaptureNotice(message, "manual-transfer", fingerprint);
    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastNotice = new(StringComparer.Ordinal);

    internal ManualTransferStagedBodyStore(string directory, Func<DateTimeOffset>? clock = null, bool startSweepTimer = true)
    {
        Directory = directory;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // Entries live in memory and their files are transient. A staged file found at startup
        // therefore belongs to an earlier process that never finalized it.
        if (System.IO.Directory.Exists(directory))
            foreach (var leftover in System.IO.Directory.EnumerateFiles(directory))
                try { File.Delete(leftover); }
                catch (IOException ex)
                {
                    // A file that will not delete is reported rather than kept silently.
                    Telemetry.CaptureError("Could not delete a staged manual-transfer body left by an earlier relay process.", ex);
                }
        System.IO.Directory.CreateDirectory(directory);
        if (startSweepTimer)
            // Covers the case in which no caller is left to trigger a sweep.
            _sweepTimer = new Timer(_ => SweepExpired(), null,
                TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
    }

    internal DateTimeOffset Now => _clock();
    /// <summary>
    /// Consumed entries hold only a cached answer, not a body, so they are not counted.
    /// </summary>
    internal int Count => _entries.Values.Count(pair => pair.State != EntryState.Consumed);

    internal Entry? Find(string id) => _entries.TryGetValue(id, out var entry) ? entry : null;
    internal int ConsumedCount(string userId, string deviceId) =>
        Owned(userId, deviceId).Count(entry => entry.State == EntryState.Consumed);
    internal Entry? FindByClientKey(string userId, string deviceId, string clientKey) =>
        Owned(userId, deviceId).FirstOrDefault(entry => string.Equals(entry.ClientKey, clientKey, StringComparison.Ordinal));

    internal void Notice(string message, params string[] fingerprint)
    {
        var key = string.Join('|', fingerprint);
        var now = _clock();
        var due = true;
        _lastNotice.AddOrUpdate(key, now, (_, last) =>
        {
            // A suppressed notice keeps the old timestamp, so the interval runs from the last
            // notice actually sent. Repeats therefore cannot push it back forever. The first
            // notice for a fingerprint is always sent.
            if (now - last < NoticeInterval) { due = false; return last; }
            return now;
        });
        if (due) NoticeSink(message, fingerprint);
    }

    /// <summary>Owner-atomic admission, done under the store lock.
    ///
    /// An unconsumed entry with the same client key, total size and content type is returned
    /// with <c>Existing</c> set. Otherwise the method first evicts the owner's abandoned partials
    /// to make room at the active ceiling, and then counts the owner's entries again. If the
    /// owner is still at the ceiling, it returns no entry. If not, it reserves a new entry and
    /// its body file.</summary>
    internal (Entry? Winner, bool Existing) TryAdmit(
        string userId,
        string deviceId,
        long totalBytes,
        string contentType,
        string clientKey,
        IDisposable quota,
        IDisposable stagedCap,
        IDisposable disk)
    {
        lock (_admission)
        {
            var now = _clock();
            var nowOwned = Owned(userId, deviceId);
            // A matching key with a different size or content type does not match. It takes a new
            // slot instead.
            var existing = nowOwned.FirstOrDefault(entry =>
                string.Equals(entry.ClientKey, clientKey, StringComparison.Ordinal) &&
                entry.State != EntryState.Consumed &&
                entry.TotalBytes == totalBytes &&
                string.Equals(entry.ContentType, contentType, StringComparison.Ordinal));
            if (existing is not null)
                return (existing, true);

            var ownerActiveAtLock = nowOwned
                .Where(entry => entry.State == EntryState.Receiving)
                .OrderBy(entry => entry.Touched)
                .ToList();
            var ownerTotalAtLock = nowOwned.Count(entry => entry.State != EntryState.Consumed);
            // Evict idle abandoned partials, oldest first, to make room at the active ceiling.
            foreach (var candidate in ownerActiveAtLock)
            {
                // Finalizing entries count toward the ceiling but are never evicted.
                if (ownerTotalAtLock < MaxActivePerCaller) break;
                // Candidates are ordered oldest first, so once one is too recent to evict, every
                // later one is too.
                if (now - candidate.Touched < OwnEvictionIdle) break;

                // A held gate means the entry is in the middle of a write, not abandoned; skip it.
                var candidateGateHeld = candidate.Gate.Wait(0);
                if (!candidateGateHeld) continue;
                try
                {
                    // The state may have changed before the gate was taken.
                    if (candidate.State != EntryState.Receiving) continue;
                    // Remove takes the admission lock again, which works because Monitor locks are
                    // reentrant on the same thread.
                    if (Remove(candidate, "evicted")) ownerTotalAtLock--;
                }
                finally { candidate.Gate.Release(); }
            }

            // When no entry is returned, the quota, staged-cap and disk holds stay with the
            // caller. The entry owns them only when a new entry is returned.
            if (ownerTotalAtLock >= MaxActivePerCaller) return (null, false);

            // Reserve the per-owner slot under the same lock so that a sibling cannot admit
            // against a stale count.
            var id = Guid.NewGuid().ToString("N");
            var path = Path.Combine(Directory, id + ".body");
            // CreateNew creates the empty body file before the entry is registered. If it throws,
            // no slot is reserved and nothing is added to the index.
            using (new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
            var entry = new Entry
            {
                Id = id,
                UserId = userId,
                DeviceId = deviceId,
                TotalBytes = totalBytes,
                ContentType = contentType,
                ClientKey = clientKey,
                Path = path,
                Touched = now,
                Quota = quota,
                StagedCap = stagedCap,
                Disk = disk
            };
            _entries[id] = entry;
            var ownerId = OwnerKey(userId, deviceId);
            if (!_byOwner.TryGetValue(ownerId, out var perOwner))
                _byOwner[ownerId] = perOwner = [];
            perOwner.Add(entry);
            return (entry, false);
        }
    }

    /// <summary>Removes every expired record that is not in the middle of a transfer. Calls are
    /// throttled to one pass per 30 seconds, so many concurrent callers do not each rescan.</summary>
    internal void SweepIfDue()
    {
        var now = _clock().UtcTicks;
        var last = Interlocked.Read(ref _lastSweepTicks);
        // The long.MinValue sentinel means no sweep has run yet. Without this test, now minus
        // long.MinValue would overflow to a negative value, and the first sweep would never run.
        if (last != long.MinValue && now - last < TimeSpan.FromSeconds(30).Ticks) return;
        // Only the caller whose compare-exchange succeeds sweeps. Concurrent callers that lose the
        // race return without waiting.
        if (Interlocked.CompareExchange(ref _lastSweepTicks, now, last) != last) return;
        SweepExpired();
    }

    internal void SweepExpired()
    {
        var now = _clock();
        foreach (var entry in _entries.Values)
        {
            // Finalizing entries are skipped because a finalize is still using the body. Consumed
            // entries expire here too, IdleTtl after Consume stamped Touched.
            if (entry.State == EntryState.Finalizing || now - entry.Touched < IdleTtl) continue;
            if (!entry.Gate.Wait(0)) continue;
            try
            {
                // The state and age are checked again under the gate, because either may have
                // changed between the first check and acquiring the gate.
                if (entry.State == EntryState.Finalizing || now - entry.Touched < IdleTtl) continue;
                Remove(entry, entry.State == EntryState.Consumed ? "consumed-expired" : "idle_ttl");
            }
            finally { entry.Gate.Release(); }
        }
    }

    internal bool Remove(Entry entry, string reason)
    {
        // This removes the pair only if the key still maps to this same instance, so a second
        // Remove of an entry returns false and its holds and file are never released twice. The
        // entry leaves the dictionary before the owner index, and Owned filters on the dictionary
        // to cover that gap.
        if (!_entries.TryRemove(new(entry.Id, entry))) return false;
        lock (_admission)
        {
            var ownerId = OwnerKey(entry.UserId, entry.DeviceId);
            if (_byOwner.TryGetValue(ownerId, out var perOwner) && perOwner.Remove(entry) && perOwner.Count == 0)
                _byOwner.Remove(ownerId);
        }
        ReleaseLogical(entry);
        DeleteBody(entry);
        // These reasons are expected ends and raise no notice. Any other reason raises a notice,
        // throttled per reason.
        if (reason is not ("consumed-expired" or "deleted" or "finalize_refused" or "admission_refused"))
            Notice("A staged manual-transfer body was dropped before it was finalized (" + reason + ").",
                "manual-transfer-staged-body-dropped", reason);
        return true;
    }

    /// <summary>Replaces an entry's resumable body with the small cached answer that a retry of
    /// the same request repeats. The owner keeps at most <see cref="MaxConsumedPerCaller"/>
    /// consumed answers, and the oldest expire first, so the map cannot grow without bound.</summary>
    internal void Consume(Entry entry, int status, byte[]? body, string? contentType, DateTimeOffset now)
    {
        // The entry stays in the map so a retry can read the cached result. Only its holds and
        // body file are dropped here. The holds are set to null, so a later Remove releases
        // nothing twice.
        ReleaseLogical(entry);
        DeleteBody(entry);
        entry.ResultStatus = status;
        entry.ResultBody = body;
        entry.ResultContentType = contentType;
        entry.Touched = now;
        entry.State = EntryState.Consumed;
        // The newest MaxConsumedPerCaller - 1 other results are kept, plus this one. For example,
        // with 10 older results and a limit of 8, SkipLast(7) removes the 3 oldest.
        foreach (var old in Owned(entry.UserId, entry.DeviceId)
            .Where(other => other.State == EntryState.Consumed && other != entry)
            .OrderBy(other => other.Touched)
            .SkipLast(MaxConsumedPerCaller - 1))
            Remove(old, "consumed-expired");
    }

    internal static void ReleaseLogical(Entry entry)
    {
        entry.Quota?.Dispose();
        entry.Quota = null;
        entry.StagedCap?.Dispose();
        entry.StagedCap = null;
    }

    private static void DeleteBody(Entry entry)
    {
        try { File.Delete(entry.Path); }
        catch (IOException ex)
        {
            // A body file that will not delete is reported rather than kept silently.
            Telemetry.CaptureError("Could not delete a staged manual-transfer body.", ex);
        }
        // The disk hold is released only after the delete attempt, so it still covers the file
        // while the file exists.
        entry.Disk?.Dispose();
        entry.Disk = null;
    }

    private static string OwnerKey(string userId, string deviceId) => userId + "\n" + deviceId;
    private List<Entry> Owned(string userId, string deviceId)
    {
        lock (_admission)
        {
            return _byOwner.TryGetValue(OwnerKey(userId, deviceId), out var entries)
                ? entries.Where(entry => _entries.TryGetValue(entry.Id, out var current) && ReferenceEquals(current, entry)).ToList()
                : [];
        }
    }

    /// <summary>
    /// Only the sweep timer is stopped. Staged files remain on disk until the next startup deletes
    /// them.
    /// </summary>
    public void Dispose() => _sweepTimer?.Dispose();

    internal sealed class Entry
    {
        public required string Id { get; init; }
        public required string UserId { get; init; }
        public required string DeviceId { get; init; }
        public required long TotalBytes { get; init; }
        public required string ContentType { get; init; }
        public required string ClientKey { get; init; }
        public required string Path { get; init; }
        public long ReceivedBytes;
        public DateTimeOffset Touched;
        public EntryState State;
        public readonly SemaphoreSlim Gate = new(1, 1);
        public IDisposable? Quota;
        public IDisposable? StagedCap;
        public IDisposable? Disk;
        public int ResultStatus;
        public byte[]? ResultBody;
        public string? ResultContentType;

        public bool OwnedBy(string userId, string deviceId) =>
            string.Equals(UserId, userId, StringComparison.Ordinal) && string.Equals(DeviceId, deviceId, StringComparison.Ordinal);
    }

    internal enum EntryState { Receiving, Finalizing, Consumed }
}
