/*
 * Probes per-folder agent lock files on background tasks and caches the latest state for callers
 * that poll, such as the UI. Observe returns the cached result at once. When the cache is stale,
 * or belongs to a different path or context, Observe records a desired request and starts a probe
 * through StartLocked. Run performs the probe outside the gate, then either stores the result and
 * raises Completed or, if the slot's generation or desired path has moved on, starts the newest
 * desired request instead. ConsumeUnlocked, Invalidate, InvalidateAll and Dispose bump generations
 * so in-flight results are discarded, and slot state is only touched under _gate.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Key-coalesced, bounded folder-agent lock probing off the UI thread. The injected
/// probe is called with no coordinator lock held. One request may run and one newest
/// desired request may wait per folder; obsolete requests are discarded on finish.
/// </summary>
internal sealed class FolderAgentLockProbeCoordinator : IDisposable
{
    /// <summary>
    /// These error codes are compared against the low 16 bits of an IOException's HResult in
    /// IsSharingViolationCode, and which one applies depends on the current OS.
    /// </summary>
    private const int ErrorSharingViolation = 32;
    private const int LinuxErrorWouldBlock = 11;
    private const int MacErrorWouldBlock = 35;

    /// <summary>
    /// The probe runs on a background task with no lock held and defaults to ProbeLockFile. The
    /// clock is injectable, so refresh timing can be driven by a fake clock.
    /// </summary>
    private readonly Func<string, FolderAgentLockProbeResult> _probe;
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// After a Locked or Unlocked result the slot is reprobed no sooner than this interval. After
    /// an Unknown result _unknownRetryInterval is used instead. The defaults are 2 s and 5 s.
    /// </summary>
    private readonly TimeSpan _knownRefreshInterval;
    private readonly TimeSpan _unknownRetryInterval;
    private readonly object _gate = new();
    /// <summary>
    /// There is one slot per folder id, matched case-insensitively, while path comparisons inside a
    /// slot are ordinal.
    /// </summary>
    private readonly Dictionary<string, Slot> _slots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set by Dispose. After that, Observe returns Unknown and running probes drop their results.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// Raised on the probe thread, outside the gate, only when a probe's result is stored as
    /// current. Exceptions from handlers are swallowed.
    /// </summary>
    internal event Action<FolderAgentLockProbeCompletion>? Completed;

    internal FolderAgentLockProbeCoordinator(
        Func<string, FolderAgentLockProbeResult>? probe = null,
        Func<DateTimeOffset>? utcNow = null,
        TimeSpan? knownRefreshInterval = null,
        TimeSpan? unknownRetryInterval = null)
    {
        _probe = probe ?? ProbeLockFile;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _knownRefreshInterval = knownRefreshInterval ?? TimeSpan.FromSeconds(2);
        _unknownRetryInterval = unknownRetryInterval ?? TimeSpan.FromSeconds(5);
    }

    /// <summary>
    /// Never waits on a probe. Returns Unknown for blank input, after Dispose, or when the cache
    /// belongs to another path or context. Passing preserveUnlockedPermit asks that an Unlocked
    /// result be marked as consumable by ConsumeUnlocked.
    /// </summary>
    internal FolderAgentLockProbeResult Observe(
        string folderId,
        string folderPath,
        FolderAgentLockProbeContext? context = null,
        bool preserveUnlockedPermit = false)
    {
        if (string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(folderPath))
            return new FolderAgentLockProbeResult(FolderAgentLockState.Unknown);
        // Only trailing backslashes are trimmed, so "C:\work\" and "C:\work" share one cache
        // entry.
        var normalizedPath = folderPath.TrimEnd('\\');

        lock (_gate)
        {
            if (_closed) return new FolderAgentLockProbeResult(FolderAgentLockState.Unknown);
            if (!_slots.TryGetValue(folderId, out var slot))
            {
                slot = new Slot();
                _slots[folderId] = slot;
            }

            var sameCachedPath = string.Equals(slot.CachedPath, normalizedPath, StringComparison.Ordinal);
            // A null context matches whatever context is cached, so callers that omit it reuse the
            // last one.
            var sameCachedContext = !context.HasValue || slot.CachedContext == context.Value;
            var cached = sameCachedPath && sameCachedContext
                ? slot.Cached
                : new FolderAgentLockProbeResult(FolderAgentLockState.Unknown);
            // A probe is already running, so this only records the newest desired target. Run
            // starts that target after the current probe if it differs from the running one.
            if (slot.Running is not null)
            {
                // A pending permit request survives only while the desired path and context are
                // unchanged. Example: with a pending permit for the same path, a new call with
                // false keeps it true; for a new path it becomes false.
                var desiredWasUnlocked = string.Equals(
                    slot.DesiredPath,
                    normalizedPath,
                    StringComparison.Ordinal) &&
                    (!context.HasValue || slot.DesiredContext == context.Value);
                slot.DesiredPath = normalizedPath;
                if (context.HasValue)
                    slot.DesiredContext = context.Value;
                slot.DesiredUnlockedPermit = desiredWasUnlocked
                    && slot.DesiredUnlockedPermit || preserveUnlockedPermit;
                // When the target has changed, the cache is rekeyed to the new path with an
                // Unknown value, so later calls do not see the previous folder's state.
                if (!sameCachedPath || !sameCachedContext)
                {
                    slot.CachedPath = normalizedPath;
                    slot.CachedContext = context ?? slot.DesiredContext;
                    slot.CachedUnlockedPermit = false;
                    slot.Cached = new FolderAgentLockProbeResult(FolderAgentLockState.Unknown);
                }
                return cached;
            }

            // Probe when the key changed, when a permit is wanted but the cached Unlocked lacks
            // one, or when RefreshAfterUtc has passed. An Unlocked result that already carries a
            // permit is never refreshed by time alone, so it stays consumable until it is consumed
            // or invalidated.
            var shouldProbe = !sameCachedPath || !sameCachedContext || (
                preserveUnlockedPermit &&
                cached.State == FolderAgentLockState.Unlocked &&
                !slot.CachedUnlockedPermit) || (cached.State == FolderAgentLockState.Unlocked
                    ? !slot.CachedUnlockedPermit && _utcNow() >= slot.RefreshAfterUtc
                    : _utcNow() >= slot.RefreshAfterUtc);
            if (shouldProbe)
            {
                if (context.HasValue)
                    slot.DesiredContext = context.Value;
                slot.DesiredUnlockedPermit = preserveUnlockedPermit;
                // The request captures the current generation, so any later invalidation makes its
                // result obsolete.
                var request = new ProbeRequest(
                    folderId,
                    normalizedPath,
                    slot.Generation,
                    slot.DesiredContext,
                    preserveUnlockedPermit);
                StartLocked(slot, request);
            }
            return cached;
        }
    }

    /// <summary>Consumes a still-current verified-unlocked result without a TOCTOU reprobe.</summary>
    internal bool ConsumeUnlocked(string folderId, string folderPath)
    {
        lock (_gate)
        {
            // Succeeds only when the cached result for this exact trimmed path is Unlocked and
            // carries a permit. A second call returns false because the cache is cleared below.
            if (_closed || !_slots.TryGetValue(folderId, out var slot)
                || !string.Equals(
                    slot.CachedPath,
                    folderPath.TrimEnd('\\'),
                    StringComparison.Ordinal)
                || slot.Cached.State != FolderAgentLockState.Unlocked
                || !slot.CachedUnlockedPermit)
            {
                return false;
            }
            // Bumping the generation makes any running probe obsolete, so a result computed before
            // consumption cannot restore the permit.
            slot.Generation++;
            slot.DesiredPath = null;
            slot.CachedPath = null;
            slot.CachedContext = default;
            slot.CachedUnlockedPermit = false;
            slot.Cached = new FolderAgentLockProbeResult(FolderAgentLockState.Unknown);
            // A slot with a running probe is kept so Run can find it. Run removes the slot
            // afterwards once nothing is desired or cached.
            if (slot.Running is null)
                _slots.Remove(folderId);
            return true;
        }
    }

    /// <summary>Deterministic teardown only. Normal polling must not drop healthy slots.</summary>
    internal void Invalidate(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId)) return;
        lock (_gate)
        {
            if (!_slots.TryGetValue(folderId, out var slot)) return;
            slot.Generation++;
            slot.DesiredPath = null;
            slot.DesiredUnlockedPermit = false;
            slot.CachedPath = null;
            slot.CachedContext = default;
            slot.CachedUnlockedPermit = false;
            slot.Cached = new FolderAgentLockProbeResult(FolderAgentLockState.Unknown);
            // MaxValue blocks time-based refresh while the slot lingers for a running probe. A
            // later Observe still probes, because the cached path no longer matches.
            slot.RefreshAfterUtc = DateTimeOffset.MaxValue;
            if (slot.Running is null) _slots.Remove(folderId);
        }
    }

    /// <summary>
    /// Applies the same reset as Invalidate to every slot, except that RefreshAfterUtc is left as
    /// it is. Slots without a running probe are removed.
    /// </summary>
    internal void InvalidateAll()
    {
        lock (_gate)
        {
            foreach (var slot in _slots.Values)
            {
                slot.Generation++;
                slot.DesiredPath = null;
                slot.DesiredUnlockedPermit = false;
                slot.CachedPath = null;
                slot.CachedContext = default;
                slot.CachedUnlockedPermit = false;
                slot.Cached = new FolderAgentLockProbeResult(FolderAgentLockState.Unknown);
            }
            // The keys are copied with ToList first, so the dictionary is not modified while it is
            // being enumerated.
            foreach (var key in _slots.Where(pair => pair.Value.Running is null)
                .Select(pair => pair.Key).ToList())
            {
                _slots.Remove(key);
            }
        }
    }

    /// <summary>
    /// Counts slots with a probe in flight, which is at most one per folder.
    /// </summary>
    internal int RunningProbeCount
    {
        get { lock (_gate) return _slots.Values.Count(slot => slot.Running is not null); }
    }

    /// <summary>
    /// Calling this twice does nothing the second time. Because _slots is cleared, each in-flight
    /// Run finds no slot after its probe and returns without storing or notifying.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_closed) return;
            _closed = true;
            foreach (var slot in _slots.Values)
            {
                slot.Generation++;
                slot.DesiredPath = null;
                slot.DesiredUnlockedPermit = false;
            }
            _slots.Clear();
        }
    }

    /// <summary>
    /// The caller must hold _gate. This marks the request as running and resets the cache to
    /// Unknown for its key, so Observe returns Unknown until Run stores a result. LongRunning hints
    /// the default scheduler to use a dedicated thread instead of a pool worker.
    /// </summary>
    private void StartLocked(Slot slot, ProbeRequest request)
    {
        slot.Running = request;
        slot.DesiredPath = request.FolderPath;
        slot.DesiredContext = request.Context;
        slot.DesiredUnlockedPermit = request.PreserveUnlockedPermit;
        slot.CachedPath = request.FolderPath;
        slot.CachedContext = request.Context;
        slot.CachedUnlockedPermit = false;
        slot.Cached = new FolderAgentLockProbeResult(FolderAgentLockState.Unknown);
        Task.Factory.StartNew(
            () => Run(request),
            CancellationToken.None,
            TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Checks under the gate that the request is still current, runs the probe with no lock held,
    /// then checks again before storing. The second check is needed because invalidation or a newer
    /// Observe may happen in between.
    /// </summary>
    private void Run(ProbeRequest request)
    {
        lock (_gate)
        {
            // ReferenceEquals, rather than record equality, ties the slot to this exact request,
            // so two requests with equal fields stay distinct.
            if (_closed || !_slots.TryGetValue(request.FolderId, out var slot)
                || !ReferenceEquals(slot.Running, request))
            {
                return;
            }
            // Skips the probe entirely if the slot was invalidated or redirected before the task
            // started.
            if (slot.Generation != request.Generation
                || !string.Equals(slot.DesiredPath, request.FolderPath, StringComparison.Ordinal))
            {
                CompleteObsoleteLocked(slot, request);
                return;
            }
        }

        FolderAgentLockProbeResult result;
        try
        {
            result = _probe(request.FolderPath);
        }
        catch
        {
            // A throwing probe counts as Unknown, which schedules a retry after
            // _unknownRetryInterval.
            result = new FolderAgentLockProbeResult(FolderAgentLockState.Unknown);
        }

        FolderAgentLockProbeCompletion? notification = null;
        lock (_gate)
        {
            if (_closed || !_slots.TryGetValue(request.FolderId, out var slot)
                || !ReferenceEquals(slot.Running, request))
            {
                return;
            }
            slot.Running = null;
            if (slot.Generation == request.Generation
                && string.Equals(slot.DesiredPath, request.FolderPath, StringComparison.Ordinal))
            {
                slot.CachedPath = request.FolderPath;
                slot.CachedContext = slot.DesiredContext;
                // The permit is granted only for an Unlocked result, and only if the latest
                // desired request asked for it.
                slot.CachedUnlockedPermit = result.State == FolderAgentLockState.Unlocked && slot.DesiredUnlockedPermit;
                slot.Cached = result;
                // Example with default intervals: a Locked result stored at 12:00:00 is due again
                // at 12:00:02, while an Unknown result waits until 12:00:05.
                slot.RefreshAfterUtc = _utcNow() + (result.State == FolderAgentLockState.Unknown
                    ? _unknownRetryInterval
                    : _knownRefreshInterval);
                notification = new FolderAgentLockProbeCompletion(
                    request.FolderId,
                    request.FolderPath,
                    result,
                    slot.DesiredContext);
            }
            else
            {
                // The result belongs to an older target, so it is discarded and the newest desired
                // request, if there is one, is started.
                StartDesiredLocked(slot, request.FolderId);
            }
            // Drops the slot when nothing runs and no cache remains, for example after
            // ConsumeUnlocked or Invalidate.
            if (slot.Running is null && slot.CachedPath is null)
                _slots.Remove(request.FolderId);
        }

        if (notification.HasValue)
        {
            // Invoked outside the gate, so handlers may call Observe without deadlocking.
            try { Completed?.Invoke(notification.Value); }
            catch
            {
                // Notification consumers must never be able to poison or wedge a
                // per-folder coordinator slot on the background probe thread.
            }
        }
    }

    /// <summary>
    /// The caller holds _gate. Releases the running mark of a request that was overtaken before it
    /// probed, and hands off to the desired request.
    /// </summary>
    private void CompleteObsoleteLocked(Slot slot, ProbeRequest request)
    {
        if (!ReferenceEquals(slot.Running, request)) return;
        slot.Running = null;
        StartDesiredLocked(slot, request.FolderId);
        if (slot.Running is null && slot.CachedPath is null)
            _slots.Remove(request.FolderId);
    }

    /// <summary>
    /// The caller holds _gate. Does nothing after Dispose or when no desired path remains, which is
    /// how invalidation stops the chain of probes.
    /// </summary>
    private void StartDesiredLocked(Slot slot, string folderId)
    {
        if (_closed || slot.DesiredPath is null || slot.Generation < 0) return;
        StartLocked(slot, new ProbeRequest(
            folderId,
            slot.DesiredPath,
            slot.Generation,
            slot.DesiredContext,
            slot.DesiredUnlockedPermit));
    }

    /// <summary>
    /// First reads the owner pid with shared access, where a missing file or directory means
    /// Unlocked. Then tries an exclusive ReadWrite open: success gives Unlocked, a sharing
    /// violation gives Locked, and any other error gives Unknown. Both later outcomes carry the pid
    /// from the first step.
    /// </summary>
    internal static FolderAgentLockProbeResult ProbeLockFile(string folderPath)
    {
        var lockPath = FolderRunnerService.GetAgentLockPath(folderPath);
        try
        {
            int ownerPid;
            try
            {
                ownerPid = TryReadOwnerPid(lockPath);
            }
            catch (FileNotFoundException) { return new FolderAgentLockProbeResult(FolderAgentLockState.Unlocked); }
            catch (DirectoryNotFoundException) { return new FolderAgentLockProbeResult(FolderAgentLockState.Unlocked); }
            catch (IOException exception) when (IsSharingViolation(exception))
            {
                return new FolderAgentLockProbeResult(FolderAgentLockState.Locked);
            }
            catch { return new FolderAgentLockProbeResult(FolderAgentLockState.Unknown); }

            try
            {
                // The file is opened with FileShare.None only to test exclusivity, and the handle
                // is closed at once by using.
                using var stream = new FileStream(
                    lockPath,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.None);
                return new FolderAgentLockProbeResult(FolderAgentLockState.Unlocked, ownerPid);
            }
            catch (IOException exception) when (IsSharingViolation(exception))
            {
                return new FolderAgentLockProbeResult(FolderAgentLockState.Locked, ownerPid);
            }
            catch { return new FolderAgentLockProbeResult(FolderAgentLockState.Unknown, ownerPid); }
        }
        catch
        {
            // Covers failures outside the inner handlers, including those from GetAgentLockPath.
            return new FolderAgentLockProbeResult(FolderAgentLockState.Unknown);
        }
    }

    /// <summary>Best-effort, shared, metadata-only owner read. It never changes lock exclusivity.</summary>
    private static int TryReadOwnerPid(string lockPath)
    {
        // Sharing ReadWrite and Delete lets this read coexist with a holder that allows those
        // modes.
        using var stream = new FileStream(
            lockPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream);
        // The first line must parse as a positive int. Anything else, including an empty file,
        // gives 0.
        return int.TryParse(reader.ReadLine(), out var pid) && pid > 0 ? pid : 0;
    }

    private static bool IsSharingViolation(IOException exception) =>
        IsSharingViolationCode(
            exception.HResult & 0xFFFF,
            OperatingSystem.IsWindows(),
            OperatingSystem.IsMacOS(),
            OperatingSystem.IsLinux());

    /// <summary>
    /// The OS flags are parameters, so each platform branch can be checked from any OS. Windows
    /// wins first, then macOS. With no flag set the result is false.
    /// </summary>
    internal static bool IsSharingViolationCode(int error, bool isWindows, bool isMacOS, bool isLinux)
    {
        if (isWindows) return error == ErrorSharingViolation;
        if (isMacOS) return error == MacErrorWouldBlock;
        return isLinux && error == LinuxErrorWouldBlock;
    }

    /// <summary>
    /// Immutable snapshot of one probe's target. Generation ties it to the slot state that existed
    /// when it was created.
    /// </summary>
    private sealed record ProbeRequest(
        string FolderId,
        string FolderPath,
        long Generation,
        FolderAgentLockProbeContext Context,
        bool PreserveUnlockedPermit);

    /// <summary>
    /// Running is the in-flight request, the Desired fields hold the newest requested target, and
    /// the Cached fields hold the key and value of the last stored result.
    /// </summary>
    private sealed class Slot
    {
        public long Generation;
        public ProbeRequest? Running;
        public string? DesiredPath;
        public FolderAgentLockProbeContext DesiredContext;
        public bool DesiredUnlockedPermit;
        public string? CachedPath;
        public FolderAgentLockProbeContext CachedContext;
        public bool CachedUnlockedPermit;
        public DateTimeOffset RefreshAfterUtc;
        public FolderAgentLockProbeResult Cached = new(FolderAgentLockState.Unknown);
    }
}
