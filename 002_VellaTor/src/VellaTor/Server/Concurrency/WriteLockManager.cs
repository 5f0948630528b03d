using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server.Concurrency;

/// <summary>
/// Bounded writer concurrency. Every acquisition times out, so one runaway request cannot wedge
/// every later write. A timed-out acquisition is logged with the lock key and throws
/// <see cref="WriteLockBusyException"/>, so the request fails with one 503 instead of queueing forever.
///
/// In the default global mode every write shares one lease. With <c>VELLATOR_WRITE_LOCK_MODE=sharded</c>
/// each folder key gets its own lease, so writes to unrelated folders overlap.
///
/// A **soft throttle** (<c>VELLATOR_WRITE_SOFT_LIMIT_PER_MIN</c>) delays — but never rejects — the
/// writes beyond the per-minute limit for a lock key. The count is per LOCK KEY, not per tenant.
///
/// The global lease is bounded by the constructor's timeout; <c>VELLATOR_FOLDER_WRITE_LOCK_TIMEOUT_SECONDS</c>
/// bounds each per-folder lease.
/// </summary>
public sealed class WriteLockManager
{
    /// <summary>
    /// One monotonic clock shared by every instance. Its Elapsed.Ticks are TimeSpan ticks of 100
    /// ns, so dividing by 10 gives microseconds. Wall-clock changes cannot skew wait ages, hold
    /// ages or throttle windows.
    /// </summary>
    private static readonly Stopwatch s_clock = Stopwatch.StartNew();

    /// <summary>
    /// This value cannot collide with a trimmed folder key only as long as callers never pass it as
    /// a folder key. Metrics and telemetry rely on comparing against it to tell global from folder.
    /// </summary>
    public const string GlobalKey = "::global::";

    /// <summary>Holder of the current async flow, captured when a lease is acquired. Null for background acquirers.</summary>
    public static readonly AsyncLocal<WriteLockHolder?> AmbientHolder = new();

    private readonly SemaphoreSlim _globalSem = new(1, 1);
    private readonly KeyStat _globalStat = new();
    private readonly TimeSpan _timeout;
    private readonly TimeSpan _folderTimeout;

    /// <summary>Sharded mode only. Keys are trimmed folder keys supplied by callers.
    /// Entries are reference-counted while held or waited on and removed by the last holder.</summary>
    private readonly ConcurrentDictionary<string, FolderLockEntry> _folderLocks =
        new(StringComparer.Ordinal);
    private readonly bool _sharded;

    /// <summary>Bounded history of metrics for folder keys that have been released.</summary>
    private const int RecentFolderMetricCapacity = 1024;
    private readonly object _recentFolderMetricsGate = new();
    private readonly Dictionary<string, WriteLockKeyMetric> _recentFolderMetrics =
        new(StringComparer.Ordinal);
    /// <summary>Soft-throttle windows of released folder keys, bounded like the metric history.</summary>
    private readonly Dictionary<string, (long Start, long Count, long Throttled)> _recentThrottleWindows =
        new(StringComparer.Ordinal);

    /// <summary>Aggregate counters across all keys.</summary>
    private long _aggAcquisitions;
    private long _aggWaitMicrosTotal;
    private long _aggBusyTimeouts;
    private long _aggThrottleDelays;
    private long _aggThrottleDelayMicros;

    /// <summary>
    /// Per-folder lease state. References counts holders plus waiters, and Gate guards References
    /// together with removal from the map.
    /// </summary>
    private sealed class FolderLockEntry
    {
        public SemaphoreSlim Semaphore { get; } = new(1, 1);
        public KeyStat Stat { get; } = new();
        public object Gate { get; } = new();
        public int References { get; set; }
    }

    /// <summary>Per-key counters (a folder path, or <see cref="GlobalKey"/>). Each counter is its
    /// own <c>long</c>, read with <c>Interlocked.Read</c>.</summary>
    private sealed class KeyStat
    {
        public long Acquisitions;
        public long WaitMicrosTotal;
        public long WaitMicrosMax;
        public long BusyTimeouts;
        public long ThrottleDelays;
        public long InFlight;
        /// <summary>
        /// -1 means never acquired. Any real wait start is at least 0, so a first timeout on a
        /// never-acquired key reports a wedged holder.
        /// </summary>
        public long LastAcquiredMonotonicTicks = -1;

        public volatile WriteLockHolder? Holder;
        /// <summary>Monotonic ticks the CURRENT hold began; -1 when free. Set after `sem.WaitAsync` resolves,
        /// reset on Release. Read by the watchdog for age reporting.</summary>
        public long HeldSinceMonotonicTicks = -1;
        /// <summary>The <see cref="Acquisitions"/> value we last reported as long-held, so a still-held lease is reported once per hold episode, not every watchdog tick.</summary>
        public long ReportedHoldEpisode = -1;

        // Per-key soft-throttle window (lock-free).
        public long WindowStartMicros;
        public long WindowCount;
        public long ThrottledThisWindow;
    }

    /// <summary>
    /// <paramref name="timeout"/> bounds the global lease. In sharded mode the per-folder lease is
    /// bounded by <c>VELLATOR_FOLDER_WRITE_LOCK_TIMEOUT_SECONDS</c> (default 60s), independently of
    /// the global timeout.
    /// </summary>
    public WriteLockManager(TimeSpan timeout)
        : this(timeout, shardedOverride: null, folderTimeoutOverride: null) { }

    /// <summary>
    /// For tests: pin the mode instead of reading <c>VELLATOR_WRITE_LOCK_MODE</c>. The env var is
    /// process-wide, so tests should construct with the mode they need directly.
    /// </summary>
    internal WriteLockManager(TimeSpan timeout, bool sharded, TimeSpan? folderTimeout = null)
        : this(timeout, shardedOverride: sharded, folderTimeoutOverride: folderTimeout ?? timeout) { }

    /// <summary>
    /// Both public constructors funnel here. An explicit override wins over the environment
    /// variables, and unparsable or out-of-range values fall back to defaults.
    /// </summary>
    private WriteLockManager(TimeSpan timeout, bool? shardedOverride, TimeSpan? folderTimeoutOverride)
    {
        _timeout = timeout;
        // Stamp -1 never equals a real second (seconds start at 0). Without this, unused slots
        // would count as second 0 in RecentBusyTimeouts.
        Array.Fill(_busyRingStampSec, -1L);
        Array.Fill(_globalBusyRingStampSec, -1L);

        var modeRaw = Environment.GetEnvironmentVariable("VELLATOR_WRITE_LOCK_MODE")?.Trim().ToLowerInvariant();
        // Any value other than "sharded" (case-insensitive, trimmed), or no value at all, means
        // global mode.
        _sharded = shardedOverride ?? (modeRaw == "sharded");

        // Per-FOLDER lease timeout, independent of the global lease timeout.
        _folderTimeout = folderTimeoutOverride ??
            (int.TryParse(Environment.GetEnvironmentVariable("VELLATOR_FOLDER_WRITE_LOCK_TIMEOUT_SECONDS"), out var secs) && secs is >= 1 and <= 300
                ? TimeSpan.FromSeconds(secs)
                : TimeSpan.FromSeconds(60));

        // Negative or unparsable values disable the throttle, the same as 0.
        _softLimitPerMin = int.TryParse(Environment.GetEnvironmentVariable("VELLATOR_WRITE_SOFT_LIMIT_PER_MIN"), out var softLimit) && softLimit >= 0
            ? softLimit
            : 0; // 0 / unset = soft limit off

        // Values outside 0..10000 ms fall back to 2000 ms. A value of 0 turns throttling into
        // counting only; see the delayMs check.
        var maxDelayMs = int.TryParse(Environment.GetEnvironmentVariable("VELLATOR_WRITE_SOFT_MAX_DELAY_MS"), out var md) && md is >= 0 and <= 10_000
            ? md
            : 2_000; // cap so useful traffic never sits behind an artificial ceiling
        _maxThrottleDelay = TimeSpan.FromMilliseconds(maxDelayMs);

        Log.Information(
            "WriteLockManager: mode={Mode} softLimitPerMin={SoftLimit} maxThrottleDelayMs={MaxDelay} timeoutSeconds={Timeout:0.#} folderTimeoutSeconds={FolderTimeout:0.#}",
            _sharded ? "sharded" : "global",
            _softLimitPerMin,
            maxDelayMs,
            _timeout.TotalSeconds,
            _folderTimeout.TotalSeconds);
    }

    /// <summary>True when configured for per-folder striping. The call sites need not know this; the
    /// method a caller uses (<c>WaitAsync()</c> vs <c>WaitAsync(folder)</c>) already decides it.</summary>
    public bool IsSharded => _sharded;

    private const int BusyRingSeconds = 120;
    private readonly object _busyRingLock = new();
    private readonly long[] _busyRingStampSec = new long[BusyRingSeconds];
    private readonly int[] _busyRingCount = new int[BusyRingSeconds];
    private readonly long[] _globalBusyRingStampSec = new long[BusyRingSeconds];
    private readonly int[] _globalBusyRingCount = new int[BusyRingSeconds];

    /// <summary>
    /// Locks that have been held past <paramref name="threshold"/>, with the holder doing the holding,
    /// so a wedged holder can be named by endpoint and correlation id. Reported once per hold episode
    /// (a still-held lease is not re-reported each tick). Purely observational — releases nothing.
    /// </summary>
    public IReadOnlyList<WriteLockLongHold> ReportLongHolders(TimeSpan threshold)
    {
        // One timestamp for the whole pass, so every key is aged against the same instant.
        var nowTicks = s_clock.Elapsed.Ticks;
        var reported = new List<WriteLockLongHold>();
        static bool Check(string key, KeyStat stat, long nowTicks, TimeSpan threshold, List<WriteLockLongHold> reported)
        {
            var since = Interlocked.Read(ref stat.HeldSinceMonotonicTicks);
            if (since < 0) return false; // free
            var age = TimeSpan.FromTicks(nowTicks - since);
            if (age < threshold) return false;
            // Acquisitions only changes on a new acquisition, so it identifies the current hold
            // episode. A lease that is released and reacquired gets a new number and can be
            // reported again.
            var episode = Interlocked.Read(ref stat.Acquisitions);
            // Exchange both records and tests in one step, so two concurrent passes cannot both
            // report the same episode.
            if (Interlocked.Exchange(ref stat.ReportedHoldEpisode, episode) == episode) return false; // already reported this episode
            // A null Holder means the lease was taken outside any request flow.
            var holder = stat.Holder ?? WriteLockHolder.Background;
            reported.Add(new WriteLockLongHold(key, holder, age));
            return true;
        }
        Check(GlobalKey, _globalStat, nowTicks, threshold, reported);
        // Only live folder entries are checked. Retired folders are already free.
        foreach (var (key, entry) in _folderLocks) Check(key, entry.Stat, nowTicks, threshold, reported);

        foreach (var r in reported)
        {
            var scope = r.Key == GlobalKey ? "global" : "folder";
            Log.Warning("Write lock {Key} held {Seconds:0}s by {Route} (correlationId={CorrelationId}); every waiter on it is timing out.",
                r.Key, r.Age.TotalSeconds, r.Holder.Route, r.Holder.CorrelationId ?? "none");
            // Telemetry failures are swallowed so the remaining long holders still get logged and
            // returned.
            try
            {
                Telemetry.CaptureNotice(
                    $"Write lock {scope} held {r.Age.TotalSeconds:0}s by {r.Holder.Route} (correlationId={r.Holder.CorrelationId ?? "none"}, key={r.Key}).",
                    category: "write-lock",
                    tags: new[] { "write-lock-held-long", scope, r.Holder.Route });
            }
            catch { /* alerting must never break the pass */ }
        }
        return reported;
    }

    /// <summary>
    /// Background watchdog loop that samples long write-lock holders at <paramref name="interval"/> and reports them via
    /// <see cref="ReportLongHolders"/>. Stops on cancellation. Observational only — it never releases a lease.
    /// </summary>
    public async Task RunLongHoldWatchdogAsync(TimeSpan threshold, TimeSpan interval, CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(interval);
        try
        {
            // WaitForNextTickAsync throws on cancellation. The filter below swallows only that,
            // and only when this token asked for it.
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                // One failed pass must not end the watchdog loop.
                try { ReportLongHolders(threshold); }
                catch (Exception ex) { Log.Error(ex, "Write lock long-hold watchdog pass failed"); }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
    }

    /// <summary>The per-folder lease timeout.</summary>
    internal TimeSpan FolderTimeout => _folderTimeout;

    /// <summary>The single global write lease. Used by cross-folder mutations (and in
    /// the default global mode, every write).</summary>
    public Task WaitAsync() => AcquireAsync(GlobalKey, _globalSem, _globalStat, _timeout, CancellationToken.None);

    /// <summary>
    /// Pairs only with the parameterless WaitAsync(). Leases from WaitAsync(folderKey) release
    /// through their WriteLease.
    /// </summary>
    public void Release() => Release(_globalSem, _globalStat);

    /// <summary>
    /// Per-folder lease. In sharded mode each distinct folder key gets its own semaphore, so writes
    /// to unrelated folders overlap. In global mode this is identical to <see cref="WaitAsync()"/>.
    /// </summary>
    public Task<WriteLease> WaitAsync(string folderKey) => WaitAsync(folderKey, CancellationToken.None);

    /// <summary>
    /// <paramref name="cancellationToken"/> lets a caller stop waiting on this lease.
    /// </summary>
    public async Task<WriteLease> WaitAsync(string folderKey, CancellationToken cancellationToken)
    {
        // A null, empty or whitespace folder key, or global mode, falls back to the global lease.
        // Keys are trimmed, so " a" and "a" share one lease.
        var useFolderLock = _sharded && !string.IsNullOrWhiteSpace(folderKey);
        var key = useFolderLock ? folderKey.Trim() : GlobalKey;
        if (!useFolderLock)
        {
            await AcquireAsync(key, _globalSem, _globalStat, _timeout, cancellationToken).ConfigureAwait(false);
            // In this path the lease releases only the global semaphore; there is no folder
            // reference to drop.
            return new WriteLease(() => Release(_globalSem, _globalStat));
        }

        // Reserve before waiting, so the entry cannot be removed while this caller is queued on
        // its semaphore.
        var entry = ReserveFolderLock(key);
        try
        {
            await AcquireAsync(key, entry.Semaphore, entry.Stat, _folderTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // The caller never receives a lease, including on cancellation/timeout, so release its reservation here.
            ReleaseFolderReference(key, entry);
            throw;
        }
        // Order matters: release the semaphore first, then drop the reference. The last reference
        // may retire the entry.
        return new WriteLease(() =>
        {
            Release(entry.Semaphore, entry.Stat);
            ReleaseFolderReference(key, entry);
        });
    }

    private FolderLockEntry ReserveFolderLock(string key)
    {
        // Loops only while it keeps finding an entry that a releaser has just removed. Each retry
        // sees either a fresh entry or the same live one.
        while (true)
        {
            var entry = _folderLocks.GetOrAdd(key, _ => NewFolderLockEntry(key));
            lock (entry.Gate)
            {
                // A releasing holder may have removed this exact object after GetOrAdd returned it.
                // Retry with the current map entry instead of waiting on an unreachable semaphore.
                if (_folderLocks.TryGetValue(key, out var current) && ReferenceEquals(current, entry))
                {
                    entry.References++;
                    return entry;
                }
            }
        }
    }

    private void ReleaseFolderReference(string key, FolderLockEntry entry)
    {
        lock (entry.Gate)
        {
            entry.References--;
            if (entry.References == 0)
            {
                // Snapshot the counters before removal so the released folder still shows up in
                // SnapshotMetrics.
                RememberFolderMetric(key, entry.Stat);
                // Safe only under this same per-entry gate; new waiters create/re-add a fresh entry.
                _folderLocks.TryRemove(new KeyValuePair<string, FolderLockEntry>(key, entry));
            }
        }
    }

    private FolderLockEntry NewFolderLockEntry(string key)
    {
        var entry = new FolderLockEntry();
        lock (_recentFolderMetricsGate)
        {
            if (_recentThrottleWindows.TryGetValue(key, out var w))
            {
                entry.Stat.WindowStartMicros = w.Start;
                entry.Stat.WindowCount = w.Count;
                entry.Stat.ThrottledThisWindow = w.Throttled;
            }
        }
        return entry;
    }

    private void RememberFolderMetric(string key, KeyStat stat)
    {
        var metric = BuildKeyMetric(key, stat);
        lock (_recentFolderMetricsGate)
        {
            _recentThrottleWindows.Remove(key);
            _recentThrottleWindows[key] = (Interlocked.Read(ref stat.WindowStartMicros),
                Interlocked.Read(ref stat.WindowCount), Interlocked.Read(ref stat.ThrottledThisWindow));
            while (_recentThrottleWindows.Count > RecentFolderMetricCapacity)
                _recentThrottleWindows.Remove(_recentThrottleWindows.Keys.First());
            // The bound keeps nodes that write many folders from retaining an unbounded key set.
            _recentFolderMetrics.Remove(key);
            _recentFolderMetrics[key] = metric;
            // Trims back to RecentFolderMetricCapacity (1024) entries after each insert.
            while (_recentFolderMetrics.Count > RecentFolderMetricCapacity)
                _recentFolderMetrics.Remove(_recentFolderMetrics.Keys.First());
        }
    }

    private static void Release(SemaphoreSlim sem, KeyStat stat)
    {
        // Reset the long-hold marker BEFORE releasing, while we still exclusively own the lease
        // (sem.Release may hand the next waiting holder ownership).
        Interlocked.Exchange(ref stat.HeldSinceMonotonicTicks, -1);
        // Cleared before Release so a watchdog pass never pairs the next holder's hold with this
        // holder's identity.
        stat.Holder = null;
        sem.Release();
        // InFlight is decremented after the semaphore is released, so a snapshot can briefly show
        // 2 for one key.
        Interlocked.Decrement(ref stat.InFlight);
    }

    private async Task AcquireAsync(string key, SemaphoreSlim sem, KeyStat stat, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // Throttle delay and queueing happen only for callers that have not already cancelled.
        cancellationToken.ThrowIfCancellationRequested(); // reject doomed writes before queueing behind a busy lock
        await MaybeThrottleAsync(key, stat, cancellationToken).ConfigureAwait(false);

        var waitStart = s_clock.Elapsed.Ticks;
        var sw = Stopwatch.StartNew();
        // Returns false on timeout. On cancellation it throws OperationCanceledException, so no
        // wait or timeout counters are recorded for that case.
        var acquired = await sem.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
        sw.Stop();

        // Example: a 2.5 s wait is 25,000,000 ticks, recorded as 2,500,000 µs.
        var waitMicros = sw.Elapsed.Ticks / 10;
        Interlocked.Add(ref _aggWaitMicrosTotal, waitMicros);
        Interlocked.Add(ref stat.WaitMicrosTotal, waitMicros);
        InterlockedMax(ref stat.WaitMicrosMax, waitMicros);

        if (!acquired)
        {
            Interlocked.Increment(ref _aggBusyTimeouts);
            Interlocked.Increment(ref stat.BusyTimeouts);
            RecordBusyTimeoutRolling(key == GlobalKey);

            // No acquisition since this wait began means the lock never turned over.
            var lastAcquiredAt = Interlocked.Read(ref stat.LastAcquiredMonotonicTicks);
            // Example: the wait starts at tick 100 and the last acquisition was at tick 80. Nobody
            // got the lock during the whole wait, so the message reports a wedged holder.
            var holderWedged = lastAcquiredAt < waitStart;
            Log.Error(
                "Write lock {Key} acquisition timed out after {Seconds:0.#}s — {Cause}; failing the request with 503. (acquisitions={Acquisitions} inFlight={InFlight} busyTimeouts={BusyTimeouts})",
                key,
                sw.Elapsed.TotalSeconds,
                holderWedged
                    ? "a holder is wedged"
                    : "write contention, the lock kept turning over",
                Interlocked.Read(ref stat.Acquisitions),
                Interlocked.Read(ref stat.InFlight),
                Interlocked.Read(ref stat.BusyTimeouts));
            throw new WriteLockBusyException(key, sw.Elapsed, holderWedged);
        }

        var now = s_clock.Elapsed.Ticks;
        // Stamped before HeldSince and the counters, so a timeout judging "wedged" sees this
        // turnover.
        Interlocked.Exchange(ref stat.LastAcquiredMonotonicTicks, now);
        // Snapshot who currently holds this key (null for background acquirers) and
        // start the long-hold clock.
        stat.Holder = AmbientHolder.Value;
        Interlocked.Exchange(ref stat.HeldSinceMonotonicTicks, now);

        Interlocked.Increment(ref _aggAcquisitions);
        Interlocked.Increment(ref stat.Acquisitions);
        Interlocked.Increment(ref stat.InFlight);
    }

    private readonly TimeSpan _maxThrottleDelay;
    private readonly int _softLimitPerMin;

    /// <summary>Delay (bounded) this write if it is past the per-key soft rate limit. Never rejects.</summary>
    private async Task MaybeThrottleAsync(string key, KeyStat stat, CancellationToken cancellationToken)
    {
        // Throttling happens before the semaphore wait, so a delayed writer does not hold the
        // lease while it sleeps.
        if (_softLimitPerMin <= 0) return; // soft limit disabled

        var nowMicros = s_clock.Elapsed.Ticks / 10; // Stopwatch-based
        var windowStart = Interlocked.Read(ref stat.WindowStartMicros);
        // 60,000,000 µs is 60 s. Concurrent callers may each reset the window, and a few counts
        // can be lost at the boundary; the limit is soft.
        if (nowMicros - windowStart >= 60_000_000)
        {
            Interlocked.Exchange(ref stat.WindowStartMicros, nowMicros);
            Interlocked.Exchange(ref stat.WindowCount, 0);
            Interlocked.Exchange(ref stat.ThrottledThisWindow, 0);
        }

        var count = Interlocked.Increment(ref stat.WindowCount);
        if (count <= _softLimitPerMin) return;

        // Over the soft limit: delay proportionally, capped at the configured max delay.
        var overBy = count - _softLimitPerMin;
        // 25 ms per write over the limit. Example with a limit of 100: the 101st write waits 25
        // ms, the 180th write waits 80 × 25 = 2000 ms, and later writes stay capped at the maximum
        // delay.
        var delayMs = Math.Min(_maxThrottleDelay.TotalMilliseconds, overBy * 25);
        // Reached only when the maximum delay is configured as 0.
        if (delayMs <= 0) return;

        Interlocked.Increment(ref _aggThrottleDelays);
        Interlocked.Increment(ref stat.ThrottleDelays);
        Interlocked.Add(ref _aggThrottleDelayMicros, (long)(delayMs * 1000));

        // At most one throttle notice per folder key per 60s window; the counters above carry the volume.
        if (Interlocked.Exchange(ref stat.ThrottledThisWindow, 1) == 0 && key != GlobalKey)
        {
            Telemetry.CaptureNotice(
                $"Write soft-throttle engaged for tenant key={key}: {count} writes/min over soft limit {_softLimitPerMin}; delaying up to {_maxThrottleDelay.TotalMilliseconds:0}ms (no hard stop).",
                category: "write-throttle",
                tags: new[] { "write-soft-throttle", key });
        }

        // Cancellation during the delay throws before any semaphore wait is started.
        await Task.Delay(TimeSpan.FromMilliseconds(delayMs), cancellationToken).ConfigureAwait(false);
    }

    private void RecordBusyTimeoutRolling(bool global)
    {
        // Whole seconds of process uptime. The slot is that second modulo 120, so second 250 uses
        // slot 10.
        var sec = s_clock.ElapsedMilliseconds / 1000;
        var idx = (int)(sec % BusyRingSeconds);
        lock (_busyRingLock)
        {
            // A stale stamp means the slot holds a count from 120 or more seconds ago, so it
            // restarts at 0.
            if (_busyRingStampSec[idx] != sec)
            {
                _busyRingStampSec[idx] = sec;
                _busyRingCount[idx] = 0;
            }
            _busyRingCount[idx]++;
            // Global timeouts are counted in both rings. The all-keys ring always includes them.
            if (global)
            {
                if (_globalBusyRingStampSec[idx] != sec)
                {
                    _globalBusyRingStampSec[idx] = sec;
                    _globalBusyRingCount[idx] = 0;
                }
                _globalBusyRingCount[idx]++;
            }
        }
    }

    /// <summary>Busy timeouts recorded in the last <paramref name="windowSeconds"/> (all keys),
    /// derived from the rolling ring.</summary>
    public int RecentBusyTimeouts(int windowSeconds) =>
        RecentBusyTimeouts(windowSeconds, _busyRingStampSec, _busyRingCount);

    /// <summary>Global-key busy timeouts in the last <paramref name="windowSeconds"/>. Folder-key
    /// timeouts are folder contention the global lock does not participate in, so they are not counted here.</summary>
    public int RecentGlobalBusyTimeouts(int windowSeconds) =>
        RecentBusyTimeouts(windowSeconds, _globalBusyRingStampSec, _globalBusyRingCount);

    private int RecentBusyTimeouts(int windowSeconds, long[] stamps, int[] counts)
    {
        // Zero or a negative window yields 0. Windows larger than the ring are clamped to 120 s.
        if (windowSeconds <= 0) return 0;
        var w = Math.Min(windowSeconds, BusyRingSeconds);
        var nowSec = s_clock.ElapsedMilliseconds / 1000;
        // Inclusive range. Example: now = 300 and a 60 s window gives seconds 241 to 300.
        var floorSec = nowSec - w + 1;
        var sum = 0;
        lock (_busyRingLock)
        {
            for (var i = 0; i < BusyRingSeconds; i++)
            {
                var stamp = stamps[i];
                // Slots stamped outside the range belong to older seconds whose slot has not been
                // reused yet.
                if (stamp >= floorSec && stamp <= nowSec) sum += counts[i];
            }
        }
        return sum;
    }

    /// <summary>
    /// topN below 0 returns no keys. The per-key list covers live entries plus recently retired
    /// folders.
    /// </summary>
    public WriteLockMetricsSnapshot SnapshotMetrics(int topN = 5)
    {
        var allKeyMetrics = _folderLocks
            .Select(kv => BuildKeyMetric(kv.Key, kv.Value.Stat))
            .ToList();
        List<WriteLockKeyMetric> recentKeyMetrics;
        lock (_recentFolderMetricsGate)
            recentKeyMetrics = [.. _recentFolderMetrics.Values];

        var activeKeys = allKeyMetrics
            .Select(metric => metric.Key)
            .ToHashSet(StringComparer.Ordinal);
        // A folder that has already released is retired, but its counters remain useful for
        // "which folder has been busy?" without letting the map retain an unbounded key set.
        var keyMetrics = allKeyMetrics
            .Concat(recentKeyMetrics.Where(metric => !activeKeys.Contains(metric.Key)))
            .ToList();

        var top = keyMetrics
            .Where(m => m.Key != GlobalKey)
            .OrderByDescending(m => m.Acquisitions)
            .Take(Math.Max(0, topN))
            .ToList();

        return new WriteLockMetricsSnapshot(
            _sharded ? "sharded" : "global",
            _folderLocks.Count,
            Interlocked.Read(ref _aggAcquisitions),
            Interlocked.Read(ref _aggWaitMicrosTotal),
            Interlocked.Read(ref _aggBusyTimeouts),
            Interlocked.Read(ref _globalStat.BusyTimeouts),
            Interlocked.Read(ref _aggThrottleDelays),
            Interlocked.Read(ref _aggThrottleDelayMicros),
            top);
    }

    private static WriteLockKeyMetric BuildKeyMetric(string key, KeyStat stat) => new(
        key,
        Interlocked.Read(ref stat.Acquisitions),
        Interlocked.Read(ref stat.WaitMicrosTotal),
        Interlocked.Read(ref stat.WaitMicrosMax),
        Interlocked.Read(ref stat.BusyTimeouts),
        Interlocked.Read(ref stat.ThrottleDelays),
        Interlocked.Read(ref stat.InFlight));

    /// <summary>
    /// Lock-free maximum. The loop retries only when another writer changed the target between the
    /// read and the swap.
    /// </summary>
    private static void InterlockedMax(ref long target, long value)
    {
        while (true)
        {
            var current = Interlocked.Read(ref target);
            if (value <= current) return;
            // CompareExchange fails only if the value changed after the read, so the next
            // iteration re-reads it.
            if (Interlocked.CompareExchange(ref target, value, current) == current) return;
        }
    }
}
