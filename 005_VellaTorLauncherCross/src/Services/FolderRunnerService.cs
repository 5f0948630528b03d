/*
 * Launches and tracks one sync agent child process per folder, and keeps the gating and lock-probe
 * state around those processes. Batch, single-folder and replayed starts all pass through
 * StartProcessesCore, which admits the call against custody holds. StartProcessesCoreAdmitted then
 * filters each folder by overlap, pause, park, disable and access state and by an on-disk agent
 * lock probe, and only then spawns the agent with its environment. A probe that has not settled
 * leaves a pending intent; HandleLockProbeCompleted later checks it against the current path and
 * generations before raising FolderLockAvailable. All maps, sets, counters and flags are guarded
 * by _processesGate, while process waits, probes and event raising happen outside it. Every exit
 * path, whether an exit callback, a per-folder stop, a batch stop or a custody stop, ends in
 * HandleProcessExited, which unregisters the agent and emits Exited, plus AllStopped when it is
 * the last one.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Crypto;
using VellaTor.Core.Folders;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The public constructor wires the real lock-probe coordinator and start-info builder; the
/// internal constructor lets tests substitute both.
/// </summary>
public sealed class FolderRunnerService : IFolderRunner
{
    /// <summary>
    /// Registered agent per folder id, compared case-insensitively, so "F1" and "f1" share one
    /// slot. An entry leaves only through HandleProcessExited, or when a start finds its process
    /// already exited.
    /// </summary>
    private readonly Dictionary<string, Process> _processes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Exit watcher attached at spawn. Every stop path in this class calls MarkExpectedStop on it
    /// before killing, so the watcher can tell the kill apart from an unprompted exit.
    /// </summary>
    private readonly Dictionary<string, AgentExitWatcher> _exitWatchers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last trimmed local path per folder, written by starts and NoteFolderPath. Lock-probe
    /// completions must match it ordinally, and QuiesceForCustodyAsync probes every value in it.
    /// </summary>
    private readonly Dictionary<string, string> _folderPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Single lock for every mutable field of this instance; events, probes and process waits are
    /// issued after it is released.
    /// </summary>
    private readonly object _processesGate = new();
    /// <summary>
    /// Path snapshot taken by QuiesceForCustodyAsync; it is readable through
    /// CaptureQuiescedCustodyFolderPaths only while _custodyPaused is set.
    /// </summary>
    private string[] _custodyFolderPaths = Array.Empty<string>();
    /// <summary>
    /// StopProcessesCore sets this when it finds registered agents. HandleProcessExited reads and
    /// clears it when the last agent leaves and passes it to AllStopped; a new start clears it as
    /// well.
    /// </summary>
    private bool _manualStopRequested;
    /// <summary>
    /// Set by QuiesceForCustodyAsync to close admission. Each start checkpoint and every probe
    /// completion tests it.
    /// </summary>
    private bool _custodyPaused;
    /// <summary>
    /// Starts between admission and their finally block. The step from 0 to 1 creates
    /// _custodyStartsIdle and the step back to 0 completes it.
    /// </summary>
    private int _custodyStartsInProgress;
    /// <summary>
    /// Outstanding park holds. Any value above zero refuses starts exactly as _custodyPaused does.
    /// </summary>
    private int _custodyParkHolds;
    /// <summary>
    /// Completed when in-flight starts drain to zero, so quiesce and park can wait until no
    /// admitted start can still spawn. RunContinuationsAsynchronously keeps TrySetResult, which is
    /// called under _processesGate, from running the awaiting code inline inside the lock.
    /// </summary>
    private TaskCompletionSource<bool>? _custodyStartsIdle;
    /// <summary>
    /// Processes from custody stops not yet proven exited. The list is kept across calls, so a
    /// survivor of an earlier park is killed and waited for again on the next one.
    /// </summary>
    private readonly List<Process> _custodySurvivors = new();
    // The last batch start, replayed by StartMonitoring; forgotten with the account's bookkeeping.
    private StartRequest? _lastStartRequest;
    /// <summary>
    /// Made true by ForgetAll when a start was remembered, and reset to false by the next batch
    /// start. It is sticky across repeated ForgetAll calls until then.
    /// </summary>
    private bool _accountForgottenSinceStart;
    /// <summary>
    /// Shared counter for lock generations. Each advance draws a new value, so a probe context
    /// captured before the advance can never equal the folder's generation again.
    /// </summary>
    private long _nextFolderLockGeneration;

    // Test seam: production behavior is the Win32 TerminateProcess via Kill(true); tests substitute it
    // to prove the survivor contract (transient Win32Exception and an already-exited, disposed handle
    // cannot fabricate termination evidence) without killing real processes.
    internal Action<Process> KillAgentProcess { get; set; } = process => process.Kill(entireProcessTree: true);

    /// <summary>
    /// Paused folders are skipped by starts; pausing also drops any pending intent.
    /// </summary>
    private readonly HashSet<string> _pausedFolderIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Access-parked folders; this set is independent of the paused and disabled sets, and any one
    /// of them alone blocks a start.
    /// </summary>
    private readonly HashSet<string> _accessParkedFolderIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Folders whose subscription is disabled; starts skip them.
    /// </summary>
    private readonly HashSet<string> _subscriptionDisabledFolderIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Path at which another owner was last seen holding a folder's agent lock. Starts use it to
    /// log "already running elsewhere" once per path, and IsExternallyOwnedFor reports from it.
    /// </summary>
    private readonly Dictionary<string, string> _externallyOwnedFolderPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Account generation recorded with the folder's last start or path; a probe completion must
    /// carry the same value to be acted on.
    /// </summary>
    private readonly Dictionary<string, long> _folderAccountGenerations = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Current lock generation per folder. Pause, park, disable, cancel, stop and a path change all
    /// advance it, which orphans any outstanding probe context.
    /// </summary>
    private readonly Dictionary<string, long> _folderLockGenerations = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Folders waiting on a lock probe, each with the exact context its completion must equal. Any
    /// entry here makes HasPendingStart true.
    /// </summary>
    private readonly Dictionary<string, FolderAgentLockProbeContext> _pendingStartIntents = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-run identity, with a new Guid for each launch, so the Exited event carries the same
    /// RunId, generation and source path as the Started event.
    /// </summary>
    private readonly Dictionary<string, (Guid RunId, long AccountGeneration, string SourcePath)> _uiRuns = new(StringComparer.OrdinalIgnoreCase);
    private readonly FolderAgentLockProbeCoordinator _lockProbes;
    /// <summary>
    /// Turns the agent argument string into start info; a null result means no agent executable,
    /// which ends the batch.
    /// </summary>
    private readonly Func<string, ProcessStartInfo?> _buildStartInfo;

    public FolderRunnerService() : this(new FolderAgentLockProbeCoordinator(), AgentProcessFactory.BuildStartInfo)
    {
    }

    // Poll interval for the WaitForCustodySurvivorsExitAsync loop. Production keeps the 2-second
    // cadence for exit detection of an unresponded custody verb; tests shorten it so the abandonment
    // diagnostic surfaces within a test timeout.
    internal TimeSpan CustodySurvivorPollInterval { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Subscribes to probe completions for the instance's lifetime; Close unsubscribes. A null
    /// builder falls back to the factory default.
    /// </summary>
    internal FolderRunnerService(
        FolderAgentLockProbeCoordinator lockProbes,
        Func<string, ProcessStartInfo?>? buildStartInfo = null)
    {
        _lockProbes = lockProbes;
        _buildStartInfo = buildStartInfo ?? AgentProcessFactory.BuildStartInfo;
        _lockProbes.Completed += HandleLockProbeCompleted;
    }

    public bool IsRunning
    {
        get
        {
            lock (_processesGate)
            {
                // Counts only handles registered here, not agents seen through lock files, and
                // only those still running.
                return _processes.Values.Any(p => !p.HasExited);
            }
        }
    }

    public bool HasPendingStart
    {
        get
        {
            lock (_processesGate)
            {
                // StartMonitoring uses this to avoid replaying a start while a probe may still
                // trigger one.
                return _pendingStartIntents.Count > 0;
            }
        }
    }

    /// <summary>
    /// Changed only by RunTestAsync and CancelTestAsync; neither launches a process.
    /// </summary>
    public bool IsTesting { get; private set; }

    public event EventHandler? StateChanged;
    /// <summary>
    /// Arguments are folder id, line text and account generation.
    /// </summary>
    public event Action<string, string, long>? LogEmitted;
    public event Action<string, string, long>? ErrorEmitted;
    /// <summary>
    /// Richer per-run stream consumed by the window: Started, Output, Error, Stopping, Exited and
    /// AllStopped.
    /// </summary>
    internal event Action<AgentUiEvent>? UiEventEmitted;
    /// <summary>
    /// Argument is true when the stop was requested manually.
    /// </summary>
    public event Action<bool>? AllStopped;
    /// <summary>
    /// Argument is the folder id whose agent was unregistered.
    /// </summary>
    public event Action<string>? ProcessExited;

    /// <summary>
    /// Raised only after a background owner probe proves that no owner is present.  The
    /// launcher remains the sole authority allowed to start an agent in response.
    /// </summary>
    public event Action<string, string, long>? FolderLockAvailable;

    /// <summary>
    /// No-op; agents start only through the explicit start methods.
    /// </summary>
    public Task StartAsync() => Task.CompletedTask;

    public Task StopAsync() => Task.CompletedTask;

    // Stable identities of the live agent processes for the custody snapshot.
    internal MacCustodyProcessIdentity[] CaptureCustodyProcesses()
    {
        lock (_processesGate)
        {
            // Exited handles are skipped, so only live agents are identified; capture runs under
            // the lock against a stable registry.
            return _processes.Values
                .Where(process => !process.HasExited)
                .Select(MacOwnKeyActivation.CaptureProcess)
                .ToArray();
        }
    }

    // The custody folder set is captured under _processesGate while admission is closed: every
    // custody-held handle's folder is either a ledger row key or a registered folder path, so the
    // custodian's reachable folders are a subset — re-locking each folder converges.
    internal string[] CaptureQuiescedCustodyFolderPaths()
    {
        lock (_processesGate)
        {
            // Before quiesce, starts could still add paths after this snapshot, so an open
            // admission throws instead of returning a list that may be incomplete.
            if (!_custodyPaused)
            {
                throw new InvalidOperationException("Folder custody admission is still open.");
            }
            return _custodyFolderPaths.ToArray();
        }
    }

    /// <summary>
    /// Closes admission, kills every live agent, waits for each exit and then requires every folder
    /// lock file to probe as Unlocked. It returns true only when all of this succeeds; an identity
    /// mismatch, a probe that is not Unlocked, cancellation or any exception yields false.
    /// </summary>
    public async Task<bool> QuiesceForCustodyAsync(
        CancellationToken cancellationToken,
        IReadOnlyCollection<string>? additionalFolderPaths = null)
    {
        // Process id and UTC start time captured under the lock are compared again just before the
        // kill; any difference aborts with false instead of killing.
        var owned = new List<(string FolderId, Process Process, int ProcessId, DateTime StartUtc)>();
        string[] paths;
        Task startsIdle;
        lock (_processesGate)
        {
            // Setting this first makes every later start checkpoint bail out, so the only starts
            // left are those already counted in _custodyStartsInProgress, which startsIdle waits
            // for.
            _custodyPaused = true;
            startsIdle = _custodyStartsInProgress == 0
                ? Task.CompletedTask
                : _custodyStartsIdle!.Task;
            // Advancing each pending folder's generation makes any probe completion already in
            // flight fail the generation check in HandleLockProbeCompleted.
            foreach (var folderId in _pendingStartIntents.Keys.ToArray())
            {
                AdvanceFolderLockGenerationLocked(folderId);
            }

            _pendingStartIntents.Clear();
            // The coming kills are announced to each watcher as expected.
            foreach (var watcher in _exitWatchers.Values)
            {
                watcher.MarkExpectedStop();
            }
            // Example: registered {"C:\A","C:\B"} plus additional {"C:\B"," "} gives
            // {"C:\A","C:\B"}. Blank entries are dropped and duplicates removed ordinally, which
            // is case-sensitive, unlike the folder-id maps.
            paths = _folderPaths.Values
                .Concat(additionalFolderPaths ?? Array.Empty<string>())
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            _custodyFolderPaths = paths;
            // HasExited or StartTime can throw for an inaccessible process; any failure while
            // capturing ends the quiesce with false, with admission already closed.
            try
            {
                foreach (var (folderId, process) in _processes)
                {
                    if (!process.HasExited)
                    {
                        owned.Add((folderId, process, process.Id, process.StartTime.ToUniversalTime()));
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        // Runs outside the lock and drops all cached probe results, so the final probes read the
        // lock files afresh.
        _lockProbes.InvalidateAll();
        try
        {
            // Starts admitted before the flag was set finish first; cancellation surfaces as an
            // exception here and becomes false.
            await startsIdle.WaitAsync(cancellationToken).ConfigureAwait(false);
            foreach (var record in owned)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // An agent that already exited needs no kill but still goes through the wait loop
                // below.
                if (record.Process.HasExited)
                {
                    continue;
                }
                if (record.Process.Id != record.ProcessId ||
                    record.Process.StartTime.ToUniversalTime() != record.StartUtc)
                {
                    return false;
                }
                // The whole tree is killed, including any children the agent spawned.
                record.Process.Kill(entireProcessTree: true);
            }
            foreach (var record in owned)
            {
                // Bounded only by the token. HandleProcessExited with the expected handle then
                // unregisters the agent and emits Exited, and AllStopped if it was the last.
                await record.Process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
                if (!record.Process.HasExited)
                {
                    return false;
                }
                HandleProcessExited(record.FolderId, record.Process);
            }
            foreach (var path in paths)
            {
                // Each path is probed on the thread pool; any state other than Unlocked, for
                // example a lock still held by a process outside this registry, fails the quiesce.
                var result = await Task.Run(
                    () => FolderAgentLockProbeCoordinator.ProbeLockFile(path),
                    cancellationToken).ConfigureAwait(false);
                if (result.State != FolderAgentLockState.Unlocked)
                {
                    return false;
                }
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Pausing drops the pending intent and advances the generation, so an outstanding probe can no
    /// longer raise FolderLockAvailable; a running agent is not stopped here. Unpausing only clears
    /// the flag and issues no start. Blank ids are ignored.
    /// </summary>
    public void SetPaused(string folderId, bool paused)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }
        lock (_processesGate)
        {
            if (paused)
            {
                _pausedFolderIds.Add(folderId);
                _pendingStartIntents.Remove(folderId);
                AdvanceFolderLockGenerationLocked(folderId);
            }
            else
            {
                _pausedFolderIds.Remove(folderId);
            }
        }
        if (paused)
        {
            // Cached probe state is dropped after the lock is released.
            _lockProbes.Invalidate(folderId);
        }
    }

    public bool IsPaused(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return false;
        }
        lock (_processesGate)
        {
            return _pausedFolderIds.Contains(folderId);
        }
    }

    /// <summary>
    /// Same shape as SetPaused, kept in its own set so access parking and pausing can be lifted
    /// independently.
    /// </summary>
    public void SetAccessParked(string folderId, bool parked)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }
        lock (_processesGate)
        {
            if (parked)
            {
                _accessParkedFolderIds.Add(folderId);
                _pendingStartIntents.Remove(folderId);
                AdvanceFolderLockGenerationLocked(folderId);
            }
            else
            {
                _accessParkedFolderIds.Remove(folderId);
            }
        }
        if (parked)
        {
            _lockProbes.Invalidate(folderId);
        }
    }

    public bool IsAccessParked(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return false;
        }
        lock (_processesGate)
        {
            return _accessParkedFolderIds.Contains(folderId);
        }
    }

    /// <summary>
    /// Same shape as SetPaused; disabling cancels the intent but leaves a running agent alone.
    /// </summary>
    public void SetSubscriptionDisabled(string folderId, bool disabled)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }
        lock (_processesGate)
        {
            if (disabled)
            {
                _subscriptionDisabledFolderIds.Add(folderId);
                _pendingStartIntents.Remove(folderId);
                AdvanceFolderLockGenerationLocked(folderId);
            }
            else
            {
                _subscriptionDisabledFolderIds.Remove(folderId);
            }
        }
        if (disabled)
        {
            _lockProbes.Invalidate(folderId);
        }
    }

    public bool IsSubscriptionDisabled(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return false;
        }
        lock (_processesGate)
        {
            return _subscriptionDisabledFolderIds.Contains(folderId);
        }
    }

    /// <summary>
    /// Drops every per-folder record except a registered process, its exit watcher and its run
    /// entry. Because the lock generation is removed, the next start allocates a fresh one from the
    /// shared counter.
    /// </summary>
    public void ClearFolderRuntimeState(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }

        lock (_processesGate)
        {
            _pausedFolderIds.Remove(folderId);
            _accessParkedFolderIds.Remove(folderId);
            _subscriptionDisabledFolderIds.Remove(folderId);
            _externallyOwnedFolderPaths.Remove(folderId);
            _folderPaths.Remove(folderId);
            _folderAccountGenerations.Remove(folderId);
            _folderLockGenerations.Remove(folderId);
            _pendingStartIntents.Remove(folderId);
        }
        _lockProbes.Invalidate(folderId);
    }

    public void ForgetAll()
    {
        // Running agents stay registered; only bookkeeping and the remembered start are cleared,
        // so StartMonitoring refuses to replay for the new account.
        lock (_processesGate)
        {
            _pausedFolderIds.Clear();
            _accessParkedFolderIds.Clear();
            _subscriptionDisabledFolderIds.Clear();
            _externallyOwnedFolderPaths.Clear();
            _folderPaths.Clear();
            _folderAccountGenerations.Clear();
            _folderLockGenerations.Clear();
            _pendingStartIntents.Clear();
            _manualStopRequested = false;
            // A remembered start belongs to the account whose bookkeeping is forgotten here.
            _accountForgottenSinceStart |= _lastStartRequest is not null;
            _lastStartRequest = null;
        }
        _lockProbes.InvalidateAll();
    }

    /// <summary>
    /// Clears intents and unsubscribes before disposing the coordinator, so later completions no
    /// longer reach HandleLockProbeCompleted. Running agents are not stopped here.
    /// </summary>
    public void Close()
    {
        lock (_processesGate)
        {
            _pendingStartIntents.Clear();
        }
        _lockProbes.Completed -= HandleLockProbeCompleted;
        _lockProbes.Dispose();
    }

    /// <summary>
    /// Advancing the generation orphans any in-flight probe for this folder even when no intent was
    /// recorded.
    /// </summary>
    public void CancelPendingStart(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }

        lock (_processesGate)
        {
            _pendingStartIntents.Remove(folderId);
            AdvanceFolderLockGenerationLocked(folderId);
        }
        _lockProbes.Invalidate(folderId);
    }

    /// <summary>
    /// Only flips the flag and notifies listeners; no agent is launched.
    /// </summary>
    public Task RunTestAsync()
    {
        IsTesting = true;
        StateChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task CancelTestAsync()
    {
        IsTesting = false;
        StateChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Example: [{id "1", path " C:\A "}, {id "2", path "C:\B"}, {id "3", path ""}] excluding "2"
    /// yields ["C:\A"]. Ids are compared ordinally, which is case-sensitive unlike the registry,
    /// paths are trimmed, and a null list yields an empty result.
    /// </summary>
    internal static IReadOnlyList<string> ClaimedRootPaths(
        IReadOnlyList<FolderEntry> folders,
        string? excludeFolderId)
    {
        if (folders is null)
        {
            return Array.Empty<string>();
        }
        return folders
            .Where(other => excludeFolderId is null
                         || !string.Equals(other.FolderId, excludeFolderId, StringComparison.Ordinal))
            .Where(other => !string.IsNullOrWhiteSpace(other.LocalPath))
            .Select(other => other.LocalPath.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    internal static string? BuildActiveRootsValue(
        IReadOnlyList<FolderEntry> folders,
        string? currentFolderId)
    {
        if (folders is null)
        {
            return null;
        }
        var roots = ClaimedRootPaths(folders, currentFolderId);
        // Null means "no other roots". The caller then leaves VELLATOR_ACTIVE_SYNC_ROOTS unset
        // rather than setting it to an empty string.
        if (roots.Count <= 0)
        {
            return null;
        }
        // Example: other roots "C:\A" and "C:\D" become "C:\A\nC:\D".
        return string.Join('\n', roots);
    }

    /// <summary>
    /// Thin wrapper that reports only the started count.
    /// </summary>
    public int StartProcesses(
        IReadOnlyList<FolderEntry> folders,
        string serverUrl,
        string token,
        int pollSeconds,
        string excludes,
        string deviceId,
        string deviceName,
        string userId,
        string browseRoots,
        Action<string> uiLog,
        long accountGeneration = 0)
        => StartProcessesWithOutcome(
            folders,
            serverUrl,
            token,
            pollSeconds,
            excludes,
            deviceId,
            deviceName,
            userId,
            browseRoots,
            uiLog,
            accountGeneration).Started;

    /// <summary>
    /// Remembers the request for replay and clears the forgotten-account flag before starting, even
    /// if admission then refuses. Any exception cancels pending intents for every folder in the
    /// batch, logs, reports to telemetry and returns the all-zero outcome.
    /// </summary>
    internal FolderProcessStartOutcome StartProcessesWithOutcome(
        IReadOnlyList<FolderEntry> folders,
        string serverUrl,
        string token,
        int pollSeconds,
        string excludes,
        string deviceId,
        string deviceName,
        string userId,
        string browseRoots,
        Action<string> uiLog,
        long accountGeneration = 0)
    {
        lock (_processesGate)
        {
            // ToArray copies the list, so a later change to the caller's collection does not alter
            // what StartMonitoring replays.
            _lastStartRequest = new StartRequest(folders.ToArray(), serverUrl, token, pollSeconds, excludes,
                deviceId, deviceName, userId, browseRoots, uiLog, accountGeneration);
            _accountForgottenSinceStart = false;
        }
        try
        {
            return StartProcessesCore(
                folders,
                serverUrl,
                token,
                pollSeconds,
                excludes,
                deviceId,
                deviceName,
                userId,
                browseRoots,
                uiLog,
                onlyFolderId: null,
                accountGeneration);
        }
        catch (Exception ex)
        {
            CancelPendingStarts(folders.Select(folder => folder.FolderId));
            var message = "Could not start sync agent: " + ex.Message;
            uiLog(message);
            Telemetry.CaptureError(message, ex);
            return default;
        }
    }

    /// <summary>
    /// Runs the same core limited to one folder id, matched case-insensitively. The request is not
    /// remembered for replay, and a blank id returns 0.
    /// </summary>
    public int StartProcessForFolder(
        string folderId,
        IReadOnlyList<FolderEntry> folders,
        string serverUrl,
        string token,
        int pollSeconds,
        string excludes,
        string deviceId,
        string deviceName,
        string userId,
        string browseRoots,
        Action<string> uiLog,
        long accountGeneration = 0)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return 0;
        }

        return TryStart(
            () => StartProcessesCore(folders, serverUrl, token, pollSeconds, excludes, deviceId,
                deviceName, userId, browseRoots, uiLog, folderId, accountGeneration).Started,
            uiLog,
            onFailure: () => CancelPendingStart(folderId));
    }

    /// <summary>
    /// Returns the started count, or 0 after running onFailure, logging and reporting when start
    /// throws.
    /// </summary>
    internal static int TryStart(Func<int> start, Action<string> uiLog, Action? onFailure = null)
    {
        try
        {
            return start();
        }
        catch (Exception ex)
        {
            onFailure?.Invoke();
            var message = "Could not start sync agent: " + ex.Message;
            uiLog(message);
            // The search/menu path swallowed this silently; route it through telemetry (which
            // forwards Error to Sentry) so remote diagnostics see start failures too.
            Telemetry.CaptureError(message, ex);
            return 0;
        }
    }

    private FolderProcessStartOutcome StartProcessesCore(
        IReadOnlyList<FolderEntry> folders,
        string serverUrl,
        string token,
        int pollSeconds,
        string excludes,
        string deviceId,
        string deviceName,
        string userId,
        string browseRoots,
        Action<string> uiLog,
        string? onlyFolderId,
        long accountGeneration)
    {
        // Admission check and begin share one critical section so a close request can never
        // observe "no start in flight" between admission and the in-progress count.
        lock (_processesGate)
        {
            if (_custodyPaused || _custodyParkHolds > 0)
            {
                // A refused start returns the all-zero outcome without touching the in-flight
                // counter.
                return default;
            }
            // Post-increment: only the first concurrent start creates a new completion source;
            // later ones share it until the count returns to zero.
            if (_custodyStartsInProgress++ == 0)
            {
                _custodyStartsIdle = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }
        try
        {
            return StartProcessesCoreAdmitted(
                folders, serverUrl, token, pollSeconds, excludes, deviceId,
                deviceName, userId, browseRoots, uiLog, onlyFolderId, accountGeneration);
        }
        finally
        {
            // The decrement runs even when the start throws, so quiesce and park waiters are never
            // left waiting on a start that is gone.
            lock (_processesGate)
            {
                if (--_custodyStartsInProgress == 0)
                {
                    _custodyStartsIdle?.TrySetResult(true);
                }
            }
        }
    }

    /// <summary>
    /// Walks the folders in list order and returns started, pending-probe and externally-locked
    /// counts. A custody change mid-batch breaks the loop; a ledger block or a missing executable
    /// returns at once, leaving later folders unattempted.
    /// </summary>
    private FolderProcessStartOutcome StartProcessesCoreAdmitted(
        IReadOnlyList<FolderEntry> folders,
        string serverUrl,
        string token,
        int pollSeconds,
        string excludes,
        string deviceId,
        string deviceName,
        string userId,
        string browseRoots,
        Action<string> uiLog,
        string? onlyFolderId,
        long accountGeneration)
    {
        lock (_processesGate)
        {
            if (_custodyPaused || _custodyParkHolds > 0)
            {
                return default;
            }
            // A fresh start resets the manual-stop flag, so a later last-agent exit is not
            // reported as manual.
            _manualStopRequested = false;
        }

        var started = 0;
        var pendingLockProbes = 0;
        var externallyLocked = 0;
        // Conflicts are keyed by list index, so each folder's position in folders must match its
        // position in the path list built here; the paths are passed untrimmed.
        var overlapConflicts = SyncRootOverlapPolicy.Partition(folders.Select(f => f.LocalPath).ToList()).Conflicts
            .ToDictionary(conflict => conflict.Index);
        for (var index = 0; index < folders.Count; index++)
        {
            var folder = folders[index];
            // With onlyFolderId set, every other folder is skipped before any bookkeeping is
            // touched.
            if (onlyFolderId is not null && !string.Equals(folder.FolderId, onlyFolderId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var localPath = folder.LocalPath;
            if (string.IsNullOrWhiteSpace(localPath))
            {
                continue;
            }

            // Trailing backslashes are removed, so "C:\Sync\" and "C:\Sync" register as the same
            // path.
            var folderPath = localPath.TrimEnd('\\');
            FolderAgentLockProbeContext probeContext;
            lock (_processesGate)
            {
                // Checked per folder, so a quiesce or park that begins mid-batch stops the
                // remaining folders.
                if (_custodyPaused || _custodyParkHolds > 0)
                {
                    break;
                }
                // Path and account generation are recorded even if the folder is skipped later, so
                // probe completions and NoteFolderPath can match them. An existing lock generation
                // is kept and a new folder draws the next counter value; any older intent is
                // discarded.
                _folderPaths[folder.FolderId] = folderPath;
                _folderAccountGenerations[folder.FolderId] = accountGeneration;
                if (!_folderLockGenerations.TryGetValue(folder.FolderId, out var generation))
                {
                    _folderLockGenerations[folder.FolderId] = generation = ++_nextFolderLockGeneration;
                }
                probeContext = new FolderAgentLockProbeContext(generation, accountGeneration);
                _pendingStartIntents.Remove(folder.FolderId);
            }
            if (overlapConflicts.TryGetValue(index, out var conflict))
            {
                // A running agent for an overlapping root is stopped as well as refused.
                StopProcessForFolder(folder.FolderId);
                uiLog("Folder start blocked: " + SyncRootOverlapPolicy.Describe(conflict));
                continue;
            }

            lock (_processesGate)
            {
                if (_pausedFolderIds.Contains(folder.FolderId))
                {
                    continue;
                }
                if (_accessParkedFolderIds.Contains(folder.FolderId))
                {
                    continue;
                }
                // Subscription disabled: the agent is fully stopped; nothing signals, polls, or
                // uploads for this folder until the user re-enables it.
                if (_subscriptionDisabledFolderIds.Contains(folder.FolderId))
                {
                    continue;
                }
            }
            // A forbidden or policy-cancelled folder must never start any agent process: the
            // per-folder authority gate already refuses to wake/poll such a host.
            if (folder.AccessRemovalReason != FolderAccessRemovalReason.None)
            {
                continue;
            }
            // Host-root-missing parking (operation 68 v2): an unavailable live host descended from
            // an established desktop root must not spawn the agent at all. The agent itself also
            // recognizes the root-missing lifecycle envelope as defense-in-depth, but the launcher
            // owns the primary poll and the Win process launch.
            if (folder.RootMissingParked)
            {
                continue;
            }

            var alreadyRunning = false;
            lock (_processesGate)
            {
                // A dead handle is dropped so the slot can be reused by this start.
                if (_processes.TryGetValue(folder.FolderId, out var existing) && !existing.HasExited)
                {
                    alreadyRunning = true;
                }
                else
                {
                    _processes.Remove(folder.FolderId);
                }
            }
            if (alreadyRunning)
            {
                uiLog("Agent is already running for folder: " + folderPath);
                continue;
            }

            lock (_processesGate)
            {
                // Only a start that survived every preflight/cancellation guard may publish its
                // latest path/generation as the retry context. A stale event from an older path or
                // generation remains rejected by the identity check in HandleLockProbeCompleted.
                if (_custodyPaused || _custodyParkHolds > 0)
                {
                    break;
                }
                _pendingStartIntents[folder.FolderId] = probeContext;
            }
            // Anything other than Unlocked counts as pending and keeps the intent just published;
            // Locked additionally counts as external ownership.
            var lockProbe = _lockProbes.Observe(
                folder.FolderId,
                folderPath,
                probeContext,
                preserveUnlockedPermit: true);
            if (lockProbe.State != FolderAgentLockState.Unlocked)
            {
                pendingLockProbes++;
                if (lockProbe.State == FolderAgentLockState.Locked)
                {
                    externallyLocked++;
                    bool announce;
                    lock (_processesGate)
                    {
                        // Logs only the first time, or when the locked path changes. Example: a
                        // recorded "C:\A" with the current "C:\A" stays silent, while "C:\B" logs
                        // again.
                        announce = !_externallyOwnedFolderPaths.TryGetValue(folder.FolderId, out var previousPath)
                                || !string.Equals(previousPath, folderPath, StringComparison.Ordinal);
                        _externallyOwnedFolderPaths[folder.FolderId] = folderPath;
                    }
                    if (announce)
                    {
                        var owner = lockProbe.OwnerPid > 0 ? $" (PID {lockProbe.OwnerPid})" : string.Empty;
                        uiLog($"Agent is already running in another VellaTor instance{owner} for folder: {folderPath}");
                    }
                }
                continue;
            }
            // An Unlocked result must also be consumed as a permit; if that fails, the folder
            // stays pending with its intent.
            if (!_lockProbes.ConsumeUnlocked(folder.FolderId, folderPath))
            {
                pendingLockProbes++;
                continue;
            }
            lock (_processesGate)
            {
                _externallyOwnedFolderPaths.Remove(folder.FolderId);
            }

            var resolvedBase = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
            // Example: path C:\A, base B, poll 30, excludes "*.tmp" produces: sync "C:\A" "B" 30
            // "*.tmp".
            var arguments = $"sync \"{folderPath}\" \"{resolvedBase}\" {pollSeconds} \"{excludes}\"";
            // UPLOAD-LEDGER-07 v3 (default launch): while the user ledger is unavailable every
            // sync agent is held Stopped — agents are what claim and advance ledger rows.
            if (UploadLedgerStartup.BlocksFolderAgents)
            {
                // Returns with the counts so far; folders after this one are not attempted in this
                // batch.
                this.CancelPendingStart(folder.FolderId);
                uiLog(Loc.T("Main_UploadsHeldBanner_AgentBroken"));
                return new FolderProcessStartOutcome(started, pendingLockProbes, externallyLocked);
            }
            var startInfo = _buildStartInfo(arguments);
            if (startInfo is null)
            {
                // Same early return as the ledger block, after cancelling this folder's intent.
                this.CancelPendingStart(folder.FolderId);
                uiLog("VellaTor.Agent executable not found.");
                return new FolderProcessStartOutcome(started, pendingLockProbes, externallyLocked);
            }
            // The resource budget is applied before the environment is filled in.
            AgentProcessFactory.ApplyBackgroundSyncResourceBudget(startInfo);

            // Placeholder device ids are never handed to the agent.
            if (!AuthTokenService.IsPlaceholderDeviceId(deviceId))
            {
                startInfo.EnvironmentVariables["VELLATOR_DEVICE_ID"] = deviceId;
            }
            // The bearer token travels in the environment rather than on the command line.
            startInfo.EnvironmentVariables["VELLATOR_TOKEN"] = token;
            // The roots of the other folders in the batch, excluding this one.
            var activeRoots = BuildActiveRootsValue(folders, folder.FolderId);
            if (activeRoots is not null)
            {
                startInfo.EnvironmentVariables["VELLATOR_ACTIVE_SYNC_ROOTS"] = activeRoots;
            }
            startInfo.EnvironmentVariables["VELLATOR_AWAIT_LAUNCHER_SESSION"] = "1";
            // The launcher locks this same per-user file while reading the current credential,
            // rotating it, and replacing the DPAPI/Keychain secret. The agent uses the same
            // endpoint rather than rotating its private per-folder token copy.
            startInfo.EnvironmentVariables["VELLATOR_AUTH_REFRESH_LOCK"] = LauncherRuntimeOptions.GetVellaTorPath("auth-refresh.lock");
        // Folder Contract E2E Stabilization R1: hand the agent the active account's authorized
        // signature-key private half through a per-folder file (encrypted under the same
        // data-protection scope as folder secrets; the agent deletes it after ingestion). Every
        // agent now decrypts encrypted surfaces; an agent without the folder key holds E2E
        // decrypts instead of uploading ciphertext the user could never recover.
        startInfo.EnvironmentVariables["VELLATOR_FOLDER_KEY_PATH"] = GetFolderKeyHandoffPath(folder.FolderId);
        // Folder Contract R2 D3: the agent's wake/trash/clean fences resolve their OWN folder's
        // server-authored role. An agent whose role never arrives stays unauthorized.
        startInfo.EnvironmentVariables["VELLATOR_FOLDER_ID"] = folder.FolderId;
        // The role file path is always passed; a role value is added only when the handoff file
        // yields a non-blank role for this folder and user.
        var folderRolePath = GetFolderRoleHandoffPath(folder.FolderId);
        startInfo.EnvironmentVariables["VELLATOR_FOLDER_ROLE_PATH"] = folderRolePath;
        var selectedRole = FolderRoleHandoff.TryRead(folderRolePath, folder.FolderId, userId);
        if (!string.IsNullOrWhiteSpace(selectedRole))
        {
            startInfo.EnvironmentVariables["VELLATOR_FOLDER_ROLE"] = selectedRole;
        }
            // Active-only E2E-5: seed the agent's root-established memory at spawn so it does not
            // re-elect its root from folder inventory mutations — which would grapple against a root
            // taken off the shared-seq timeline by Reset Cloud Storage (or exercise the take before
            // the first sync signal flips the session live). Agents spawned without this envelope
            // (direct invocation) keep today's establish-while-live behavior.
            startInfo.EnvironmentVariables["VELLATOR_ROOT_ESTABLISHED"] = folder.RootEstablished ? "1" : "0";

            // SYNC-FILTER-5 X7: E2E is the only mode (pouch architecture); the flag tells each agent to
            // hold uploads off while stale server keys are present.
            startInfo.EnvironmentVariables["VELLATOR_E2E_ENABLED"] = "1";
            if (!string.IsNullOrWhiteSpace(userId))
            {
                startInfo.EnvironmentVariables["VELLATOR_USER_ID"] = userId;
            }
            if (!string.IsNullOrWhiteSpace(deviceName))
            {
                startInfo.EnvironmentVariables["VELLATOR_DEVICE_NAME"] = deviceName;
            }
            if (!string.IsNullOrWhiteSpace(folder.DisplayName))
            {
                startInfo.EnvironmentVariables["VELLATOR_FOLDER_DISPLAY_NAME"] = folder.DisplayName;
            }
            if (!string.IsNullOrWhiteSpace(browseRoots))
            {
                startInfo.EnvironmentVariables["VELLATOR_BROWSE_ROOTS"] = browseRoots;
            }

            // The output handlers capture runStartedUtc as a variable, so lines read after the
            // assignment under the lock carry the real launch time.
            var capturedFolderId = folder.FolderId;
            var capturedSourcePath = folder.LocalPath;
            var runId = Guid.NewGuid();
            var runStartedUtc = DateTimeOffset.MinValue;
            // EnableRaisingEvents is required for the Exited callback to fire.
            var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            // The handler passes this exact process, so a callback arriving after a restart cannot
            // unregister the replacement.
            process.Exited += (_, _) => HandleProcessExited(capturedFolderId, process);
            var exitWatcher = AgentTelemetry.Attach(process, "sync");
            process.OutputDataReceived += (_, outArgs) =>
            {
                if (!string.IsNullOrWhiteSpace(outArgs.Data))
                {
                    PublishAgentOutput(new AgentUiEvent(AgentUiEventKind.Output, capturedFolderId, runId, accountGeneration,
                        DateTimeOffset.UtcNow, outArgs.Data, false, false, MainWindow.FolderStatusSignal.None, null, false, capturedSourcePath, false, runStartedUtc, 0));
                }
            };
            process.ErrorDataReceived += (_, errArgs) =>
            {
                if (!string.IsNullOrWhiteSpace(errArgs.Data))
                {
                    PublishAgentOutput(new AgentUiEvent(AgentUiEventKind.Error, capturedFolderId, runId, accountGeneration,
                        DateTimeOffset.UtcNow, errArgs.Data, false, false, MainWindow.FolderStatusSignal.None, null, false, capturedSourcePath, false, runStartedUtc, 0));
                }
            };

            lock (_processesGate)
            {
                if (_custodyPaused || _custodyParkHolds > 0)
                {
                    // The unstarted process is disposed and the batch stops when admission closed
                    // after the checks above.
                    process.Dispose();
                    break;
                }
                // The launch timestamp and OS start are in this same section. Close cannot capture an
                // in-between window where kernel custody contains an agent missing from memory, nor a
                // launch time that postdates live-run.invalidate artifact retirement.
                runStartedUtc = DateTimeOffset.UtcNow;
                // If Start throws, the lock is released, nothing is registered, and the caller's
                // catch handles it.
                process.Start();
                _externallyOwnedFolderPaths.Remove(capturedFolderId);
                _processes[capturedFolderId] = process;
                _uiRuns[capturedFolderId] = (runId, accountGeneration, capturedSourcePath);
                _exitWatchers[capturedFolderId] = exitWatcher;
                _pendingStartIntents.Remove(capturedFolderId);
            }
            UploadLedgerStartup.RegisterOwnAgent(process);
            // Started is raised before the readers begin, so listeners see Started before any
            // Output or Error from this run.
            UiEventEmitted?.Invoke(new AgentUiEvent(AgentUiEventKind.Started, capturedFolderId, runId, accountGeneration,
                runStartedUtc, string.Empty, false, false, MainWindow.FolderStatusSignal.None, null, false, capturedSourcePath, false, runStartedUtc, 0));
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Cached probe state is dropped, since this agent now owns the lock.
            _lockProbes.Invalidate(capturedFolderId);
            started++;
            uiLog(Loc.TF("Log_StartedTwoWaySync", folderPath));
            if (process.HasExited)
            {
                // Already died before its Exited callback was wired up — mirror HandleProcessExited.
                this.HandleProcessExited(capturedFolderId, process);
            }
        }

        if (started > 0)
        {
            // Listeners are notified only when at least one agent launched.
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        return new FolderProcessStartOutcome(started, pendingLockProbes, externallyLocked);
    }

    // An agent's "client_too_old" block line latches the client-block state with the minimum
    // version and download URL it reports.
    internal static bool MaybeLatchClientBlock(string line, ClientBlockState? target = null)
    {
        // Example: "[sync][BLOCKED] client_too_old minVersion=2.1 downloadUrl=U" gives minVersion
        // "2.1" and downloadUrl "U". The prefix match is ordinal and case-sensitive; other lines
        // return false without touching the state.
        const string tag = "[sync][BLOCKED] client_too_old ";
        if (!line.StartsWith(tag, StringComparison.Ordinal))
        {
            return false;
        }
        var minVersion = ExtractLineToken(line, "minVersion=");
        var downloadUrl = ExtractLineToken(line, "downloadUrl=");
        return (target ?? ClientBlockState.Instance).MarkBlocked(minVersion, downloadUrl, string.Empty);
    }

    private static string ExtractLineToken(string line, string key)
    {
        // The value runs from just after the first occurrence of key up to the next space or the
        // end of the line. Example: key "b=" in "a=1 b=2" gives "2". A missing key gives an empty
        // string.
        var start = line.IndexOf(key, StringComparison.Ordinal);
        if (start < 0)
        {
            return string.Empty;
        }
        start += key.Length;
        var end = line.IndexOf(' ', start);
        return (end < 0 ? line[start..] : line[start..end]).Trim();
    }

    internal void PublishAgentOutput(AgentUiEvent item, ClientBlockState? blockState = null)
    {
        // Runs on the process reader threads without the lock. The order is telemetry, Output-only
        // checks, QA mirror (with an "ERR: " prefix for errors), UI event, then the Error or Log
        // event.
        Telemetry.IngestAgentLine(item.Line);
        if (item.Kind == AgentUiEventKind.Output)
        {
            MaybeLatchClientBlock(item.Line, blockState);
            // SYNC-FILTER-3: the agent's gate reports the shared ledger unavailable through its own
            // stream. Every sync agent opens the same DB, so any one report is the evidence.
            if (UploadLedgerStartup.IsAgentLedgerUnavailableLine(item.Line))
            {
                UploadLedgerStartup.ReportAgentLedgerUnavailable();
            }
        }
        QaLogMirror.Write(item.Kind == AgentUiEventKind.Error ? $"ERR: {item.Line}" : item.Line);
        UiEventEmitted?.Invoke(item);

        if (item.Kind == AgentUiEventKind.Error)
        {
            ErrorEmitted?.Invoke(item.FolderId, item.Line, item.AccountGeneration);
        }
        else
        {
            LogEmitted?.Invoke(item.FolderId, item.Line, item.AccountGeneration);
        }
    }

    /// <summary>
    /// Only the registered process may unregister itself; a call without expectedProcess removes
    /// unconditionally. Because events follow a successful removal, the Exited callback and the
    /// explicit call after a kill produce a single Exited event.
    /// </summary>
    private void HandleProcessExited(string folderId, Process? expectedProcess = null)
    {
        var removed = false;
        var lastExited = false;
        var manuallyRequested = false;
        (Guid RunId, long AccountGeneration, string SourcePath) exitedRun = default;

        lock (_processesGate)
        {
            // A synchronous stop/restart can replace this folder's executable before the old
            // callback reaches removal. That stale callback is not authority over the new process.
            if (expectedProcess is not null && !(_processes.TryGetValue(folderId, out var current) && ReferenceEquals(current, expectedProcess)))
            {
                return;
            }
            // A missing run entry leaves the default tuple (Guid.Empty, generation 0, null path);
            // the null path is sent as "".
            _uiRuns.Remove(folderId, out exitedRun);
            removed = _processes.Remove(folderId);
            _exitWatchers.Remove(folderId);
            // Example: with two agents, the first exit leaves one and raises no AllStopped; the
            // second empties the registry and reports the manual flag, which is then cleared.
            if (removed && _processes.Count == 0)
            {
                lastExited = true;
                manuallyRequested = _manualStopRequested;
                _manualStopRequested = false;
            }
        }

        if (!removed)
        {
            return;
        }

        UiEventEmitted?.Invoke(new AgentUiEvent(
            AgentUiEventKind.Exited, folderId, exitedRun.RunId, exitedRun.AccountGeneration, DateTimeOffset.UtcNow,
            string.Empty, false, false, MainWindow.FolderStatusSignal.None, null, false, exitedRun.SourcePath ?? ""));
        ProcessExited?.Invoke(folderId);
        if (lastExited)
        {
            UiEventEmitted?.Invoke(new AgentUiEvent(
                AgentUiEventKind.AllStopped, "", Guid.Empty, exitedRun.AccountGeneration, DateTimeOffset.UtcNow,
                string.Empty, manuallyRequested, false, MainWindow.FolderStatusSignal.None, null, false, ""));
            AllStopped?.Invoke(manuallyRequested);
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    internal static string GetAgentLockPath(string folderPath)
    {
        // Example: "C:\A" gives "C:\A\.vellator\state\agent.lock" with the Windows separator.
        return Path.Combine(folderPath, ".vellator", "state", "agent.lock");
    }

    internal static string GetFolderRoleHandoffPath(string folderId)
    {
        // Per-folder role file under the app's "folder-roles" directory.
        return FolderRoleHandoff.ConfiguredPathFor(
            LauncherRuntimeOptions.GetVellaTorPath("folder-roles"),
            folderId);
    }

    internal static bool TryPublishAuthoritativeRole(string handoffPath, string folderId, string userId, string role)
    {
        // Roles that ParseRole maps to Unknown are rejected and nothing is written.
        if (ContactFolderVocabulary.ParseRole(role) == FolderRole.Unknown)
        {
            return false;
        }
        return FolderRoleHandoff.TryWrite(handoffPath, folderId, userId, role);
    }

    internal static bool TryPublishCreatedFolderOwnerRole(string handoffPath, string folderId, string creatorUserId)
    {
        // A folder's creator is recorded with the "owner" role.
        return TryPublishAuthoritativeRole(handoffPath, folderId, creatorUserId, "owner");
    }

    /// <summary>
    /// Picks the first member whose user id matches case-insensitively and whose trimmed status is
    /// "active". A recognized role is written as is; otherwise "unauthorized" is written, so a user
    /// missing from the list does not keep an older role. A null list writes nothing and returns
    /// false.
    /// </summary>
    internal static bool TryPublishAuthoritativeRoleSnapshot(
        string handoffPath,
        string folderId,
        string userId,
        IEnumerable<FolderMemberDto>? authoritativeMembers)
    {
        if (authoritativeMembers is null)
        {
            return false;
        }
        var selected = authoritativeMembers.FirstOrDefault(member =>
            string.Equals(member.UserId, userId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(member.Status?.Trim(), "active", StringComparison.OrdinalIgnoreCase));
        var role = selected is not null
            && ContactFolderVocabulary.ParseRole(selected.Role) != FolderRole.Unknown
                ? selected.Role
                : "unauthorized";
        return FolderRoleHandoff.TryWrite(handoffPath, folderId, userId, role);
    }

    internal static string GetFolderKeyHandoffPath(string folderId)
    {
        // Per-folder key handoff file under the app's "folder-keys" directory.
        return FolderKeyHandoff.ConfiguredPathFor(
            LauncherRuntimeOptions.GetVellaTorPath("folder-keys"),
            folderId);
    }

    /// <summary>
    /// Stops every agent. <paramref name="forceHard"/> skips the per-agent wait for exit after the
    /// kill (the registry drops them at once). <paramref name="removeGeneratedTokens"/> also forgets
    /// the remembered start (it holds the token handed to the agents), so monitoring cannot replay
    /// it. This runner keeps no acknowledgement queue of its own, so <paramref name="clearPendingAcks"/>
    /// has nothing to clear here; callers pass false to state that the acknowledgements they own
    /// survive the stop.
    /// </summary>
    public void StopProcesses(
        bool manuallyRequested = false,
        bool forceHard = false,
        bool clearPendingAcks = false,
        bool removeGeneratedTokens = false)
    {
        // forceHard maps to waitForExit false, so kills are issued and entries dropped without the
        // 2-second waits.
        _ = StopProcessesCore(manuallyRequested, waitForExit: !forceHard);
        if (removeGeneratedTokens)
        {
            lock (_processesGate)
            {
                _lastStartRequest = null;
            }
        }
    }

    /// <summary>
    /// Stops the registry, adds the stopped handles to the survivor list and kills older survivors
    /// again. It then waits for all of them against one budget and prunes the proven exits. True
    /// needs every exit seen, no survivor, no registered live agent and no pending start.
    /// </summary>
    internal bool StopProcessesForCustody(TimeSpan exitBudget)
    {
        var processes = StopProcessesCore(false).Select(entry => entry.Value).ToArray();
        Process[] survivors;
        lock (_processesGate)
        {
            foreach (var process in processes)
            {
                // Deduplicated by reference, so a handle already held from an earlier park is not
                // added twice.
                if (!_custodySurvivors.Contains(process))
                {
                    _custodySurvivors.Add(process);
                }
            }
            survivors = _custodySurvivors.ToArray();
        }
        // Handles from this call were already killed by StopProcessesCore; only survivors from
        // earlier calls are killed again here, with failures ignored.
        foreach (var process in survivors.Except(processes))
        {
            try
            {
                if (!process.HasExited)
                {
                    KillAgentProcess(process);
                }
            }
            catch
            {
            }
        }
        var allExited = AllExited(survivors, exitBudget);
        lock (_processesGate)
        {
            // A handle whose HasExited throws stays in the list until an exit can be proven.
            _custodySurvivors.RemoveAll(ProvenExited);
        }
        return allExited && !HasCustodySurvivor && !IsRunning && !HasPendingStart;
    }

    internal bool HasCustodySurvivor
    {
        get
        {
            lock (_processesGate)
            {
                // Reading this prunes proven exits as a side effect.
                _custodySurvivors.RemoveAll(ProvenExited);
                return _custodySurvivors.Count > 0;
            }
        }
    }

    // Called when a revocation-driven park's exit budget expired with survivors still running
    // (no responding registry, or a migrated agent that ignored the verb). Keeps polling until
    // the agent exits or the custodian hands the survivor to an abandonment artifact (`abandon`);
    // then a revoked v13 key does not stay resident until unrelated app quit/crash.
    internal async Task WaitForCustodySurvivorsExitAsync(Func<bool> abandon)
    {
        // Checks survivors first, then the abandon callback on each pass; the loop ends on either
        // condition and reports neither.
        while (HasCustodySurvivor && !abandon())
        {
            await Task.Delay(CustodySurvivorPollInterval).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// An exception counts as not exited, so a survivor stays tracked whenever exit cannot be
    /// proven.
    /// </summary>
    private static bool ProvenExited(Process process)
    {
        try
        {
            return process.HasExited;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Adds a park hold that closes admission; the hold remains even when this returns false and is
    /// lifted only by ReleaseCustodyParkHold. The budget bounds the wait for in-flight starts and,
    /// separately, the exit wait inside StopProcessesForCustody, which runs on the thread pool
    /// because it blocks.
    /// </summary>
    internal async Task<bool> PauseForCustodyParkAsync(TimeSpan exitBudget)
    {
        Task startsIdle;
        lock (_processesGate)
        {
            _custodyParkHolds++;
            startsIdle = _custodyStartsInProgress == 0
                ? Task.CompletedTask
                : _custodyStartsIdle!.Task;
        }
        if (await Task.WhenAny(startsIdle, Task.Delay(exitBudget)).ConfigureAwait(false) != startsIdle)
        {
            return false;
        }
        return await Task.Run(() => StopProcessesForCustody(exitBudget)).ConfigureAwait(false);
    }

    /// <summary>
    /// Extra releases are ignored once the count reaches zero.
    /// </summary>
    internal void ReleaseCustodyParkHold()
    {
        lock (_processesGate)
        {
            if (_custodyParkHolds > 0)
            {
                _custodyParkHolds--;
            }
        }
    }

    /// <summary>True while a custody release (QuiesceForCustodyAsync) holds the agents stopped with admission closed.</summary>
    internal bool IsReleaseInFlight
    {
        get { lock (_processesGate) return _custodyPaused; }
    }

    /// <summary>True while at least one custody park hold keeps agent starts closed.</summary>
    internal bool CustodyHoldInProgress
    {
        get { lock (_processesGate) return _custodyParkHolds > 0; }
    }

    /// <summary>
    /// True when the account's bookkeeping was forgotten (sign-out, account switch) after the last start
    /// request, so that request must not be replayed for whoever is signed in now.
    /// </summary>
    internal bool AccountChangedFromPending
    {
        get { lock (_processesGate) return _accountForgottenSinceStart; }
    }

    /// <summary>
    /// Resumes monitoring after a custody park: replays the last batch start (same folders, relay, bearer
    /// and settings) when nothing runs or is starting. Returns the number of agents started; 0 when there
    /// is no start to replay, agents already run, or the account changed since.
    /// </summary>
    internal int StartMonitoring()
    {
        StartRequest? request;
        lock (_processesGate)
        {
            // The request is read under the lock; replaying it through StartProcessesWithOutcome
            // records it again and keeps the forgotten-account flag false.
            request = _accountForgottenSinceStart ? null : _lastStartRequest;
        }
        if (request is null || IsRunning || HasPendingStart)
            return 0;
        return StartProcessesWithOutcome(request.Folders, request.ServerUrl, request.Token, request.PollSeconds,
            request.Excludes, request.DeviceId, request.DeviceName, request.UserId, request.BrowseRoots,
            request.UiLog, request.AccountGeneration).Started;
    }

    /// <summary>
    /// Keeps the bearer token in memory until ForgetAll, a new batch start, or StopProcesses with
    /// removeGeneratedTokens replaces or clears it.
    /// </summary>
    private sealed record StartRequest(
        IReadOnlyList<FolderEntry> Folders,
        string ServerUrl,
        string Token,
        int PollSeconds,
        string Excludes,
        string DeviceId,
        string DeviceName,
        string UserId,
        string BrowseRoots,
        Action<string> UiLog,
        long AccountGeneration);

    /// <summary>
    /// Closes admission without stopping anything; it pairs with ReleaseCustodyParkHold exactly
    /// like the hold taken by PauseForCustodyParkAsync.
    /// </summary>
    internal void HoldCustodyPark()
    {
        lock (_processesGate)
        {
            _custodyParkHolds++;
        }
    }

    // Polls HasExited across ALL processes against one shared absolute deadline so a stuck process can't
    // stretch past the structural-park exit budget (a per-process WaitForExit loop had no such bound).
    // HasExited (vs WaitForExit) also lets an already-exited process short-circuit instead of spinning.
    internal static bool AllExited(IReadOnlyList<Process> processes, TimeSpan budget)
    {
        // Deadline in stopwatch ticks. Example: a 5-second budget at 10,000,000 ticks per second
        // sets the deadline 50,000,000 ticks ahead. An empty list returns true.
        var deadline = Stopwatch.GetTimestamp() + (long)(budget.TotalSeconds * Stopwatch.Frequency);
        foreach (var process in processes)
        {
            try
            {
                // Bound each wait by what's left of the SHARED deadline (floored at 0 once spent), so one
                // hung process can never stretch a later-listed one — the next process gets a ~0 wait and
                // the scan goes false promptly instead of a per-process 50 ms lag accumulating across the pool.
                var remaining = TimeSpan.FromSeconds(Math.Max(0, deadline - Stopwatch.GetTimestamp()) / (double)Stopwatch.Frequency);
                // A zero wait still returns true for an exited process, so processes that already
                // exited cost nothing once the budget is spent.
                if (!process.WaitForExit(remaining) || !process.HasExited)
                {
                    return false;
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Under the lock it clears intents, advances their generations, snapshots the registry and
    /// marks watchers. After the lock it emits Stopping, drops probe caches, kills, optionally
    /// waits, and unregisters each snapshot entry. The returned snapshot is what
    /// StopProcessesForCustody tracks.
    /// </summary>
    private List<KeyValuePair<string, Process>> StopProcessesCore(bool manuallyRequested, bool waitForExit = true)
    {
        List<KeyValuePair<string, Process>> snapshot;
        bool emitAllStopped;
        long emittedAccountGeneration;
        long snapshotGeneration;
        DateTimeOffset snapshotTime;
        bool pendingStartStopped;
        lock (_processesGate)
        {
            var pending = _pendingStartIntents.Keys.ToArray();
            // Example: run generations {3} and folder generations {2,5} give 5; with both maps
            // empty the value is 0.
            emittedAccountGeneration = _uiRuns.Values.Select(run => run.AccountGeneration)
                .Concat(_folderAccountGenerations.Values).DefaultIfEmpty(0).Max();
            // Taken from pending folders only, for the AllStopped event of a stop that found
            // nothing running.
            snapshotGeneration = pending.Select(id => _folderAccountGenerations.GetValueOrDefault(id))
                .DefaultIfEmpty(0).Max();
            pendingStartStopped = pending.Length > 0;
            _pendingStartIntents.Clear();
            foreach (var folderId in pending)
            {
                AdvanceFolderLockGenerationLocked(folderId);
            }
            // A manual stop that cancelled only pending starts, with no agent registered, still
            // reports AllStopped(true), because no exit callback will ever do it.
            emitAllStopped = manuallyRequested && pendingStartStopped && _processes.Count == 0;
            if (_processes.Count == 0)
            {
                _manualStopRequested = false;
                snapshot = new List<KeyValuePair<string, Process>>();
            }
            else
            {
                // Recorded so the last exit's HandleProcessExited reports whether the stop was
                // manual.
                _manualStopRequested = manuallyRequested;
                snapshot = _processes.ToList();
            }
            snapshotTime = DateTimeOffset.UtcNow;
            foreach (var watcher in _exitWatchers.Values)
            {
                watcher.MarkExpectedStop();
            }

        }
        UiEventEmitted?.Invoke(new AgentUiEvent(
            AgentUiEventKind.Stopping, "", Guid.Empty, emittedAccountGeneration, snapshotTime));
        _lockProbes.InvalidateAll();

        if (snapshot.Count == 0)
        {
            if (emitAllStopped)
            {
                UiEventEmitted?.Invoke(new AgentUiEvent(
                    AgentUiEventKind.AllStopped, "", Guid.Empty, snapshotGeneration, DateTimeOffset.UtcNow, string.Empty, true));
                AllStopped?.Invoke(true);
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
            return snapshot;
        }

        foreach (var entry in snapshot)
        {
            var process = entry.Value;
            try
            {
                if (!process.HasExited)
                {
                    // The test seam is used here; kill failures are swallowed, and waiting and
                    // unregistering continue regardless.
                    KillAgentProcess(process);
                }
            }
            catch
            {
            }
        }

        foreach (var entry in snapshot)
        {
            // Each wait lasts up to 2 seconds in turn, so n hung agents can take about 2n seconds;
            // with waitForExit false the loop exits at once.
            if (!waitForExit)
                break;
            var process = entry.Value;
            try
            {
                process.WaitForExit(TimeSpan.FromSeconds(2));
            }
            catch
            {
            }
        }

        foreach (var entry in snapshot)
        {
            var folderId = entry.Key;
            var process = entry.Value;
            // Entries still registered are removed even if their process has not exited yet; if an
            // Exited callback already removed one, this call does nothing.
            HandleProcessExited(folderId, process);
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
        return snapshot;
    }

    /// <summary>
    /// Cancels the intent, advances the generation and emits Stopping even when no agent is
    /// registered. It then kills the tree, waits up to 2 seconds and unregisters the agent. The
    /// manual-stop flag is not touched, so a last-agent exit here reports whatever flag was last
    /// set.
    /// </summary>
    public void StopProcessForFolder(string folderId)
    {
        Process? target;
        long emittedAccountGeneration;
        DateTimeOffset snapshotTime;
        lock (_processesGate)
        {
            _pendingStartIntents.Remove(folderId);
            AdvanceFolderLockGenerationLocked(folderId);
            _processes.TryGetValue(folderId, out target);
            // Uses the run's generation, else the folder's recorded generation, else 0.
            emittedAccountGeneration = _uiRuns.TryGetValue(folderId, out var run)
                ? run.AccountGeneration
                : _folderAccountGenerations.GetValueOrDefault(folderId);
            snapshotTime = DateTimeOffset.UtcNow;
            if (_exitWatchers.TryGetValue(folderId, out var watcher))
            {
                watcher.MarkExpectedStop();
            }

        }
        UiEventEmitted?.Invoke(new AgentUiEvent(
            AgentUiEventKind.Stopping, folderId, Guid.Empty, emittedAccountGeneration, snapshotTime));
        _lockProbes.Invalidate(folderId);

        if (target is null)
        {
            return;
        }

        try
        {
            if (!target.HasExited)
            {
                target.Kill(entireProcessTree: true);
            }
        }
        catch
        {
        }

        try
        {
            target.WaitForExit(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }

        HandleProcessExited(folderId, target);
    }

    public int RunningCount
    {
        get
        {
            lock (_processesGate)
            {
                // Counts registered entries, including exited ones not yet removed.
                return _processes.Count;
            }
        }
    }

    /// <summary>
    /// Live agent count without side effects on the registry.
    /// </summary>
    public int LiveProcessCount
    {
        get
        {
            lock (_processesGate)
            {
                // A handle whose HasExited throws is counted as not live.
                return _processes.Values.Count(p => { try { return !p.HasExited; } catch { return false; } });
            }
        }
    }

    /// <summary>
    /// True for a live agent registered here; otherwise probes the lock file at the registered
    /// path, or at the last externally seen path, and returns true only for Locked. A non-Locked
    /// probe clears the external record when it was for the same path.
    /// </summary>
    public bool IsRunningFor(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return false;
        }
        string? path = null;
        lock (_processesGate)
        {
            if (_processes.TryGetValue(folderId, out var process))
            {
                try
                {
                    if (!process.HasExited)
                    {
                        // A live agent of our own overrides any earlier external-owner record.
                        _externallyOwnedFolderPaths.Remove(folderId);
                        return true;
                    }
                }
                catch
                {
                }
            }

            if (!_folderPaths.TryGetValue(folderId, out path) || string.IsNullOrWhiteSpace(path))
            {
                _externallyOwnedFolderPaths.TryGetValue(folderId, out path);
            }
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        // The probe runs outside the lock with no context, so it creates no start intent.
        if (_lockProbes.Observe(folderId, path, null, preserveUnlockedPermit: false).State == FolderAgentLockState.Locked)
        {
            return true;
        }
        lock (_processesGate)
        {
            if (_externallyOwnedFolderPaths.TryGetValue(folderId, out var observedPath)
                && string.Equals(observedPath, path, StringComparison.Ordinal))
            {
                _externallyOwnedFolderPaths.Remove(folderId);
            }
        }
        return false;
    }

    /// <summary>
    /// Registers a path without starting anything. A new folder, a changed path or a missing
    /// generation draws a new generation and drops the pending intent. Example: "C:\A\" against a
    /// stored "C:\A" keeps the generation, while "C:\B" replaces it. The probe is always observed
    /// with the current context.
    /// </summary>
    public void NoteFolderPath(string folderId, string localPath)
    {
        if (string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(localPath))
        {
            return;
        }
        var folderPath = localPath.TrimEnd('\\');
        FolderAgentLockProbeContext context;
        var invalidatePending = false;
        lock (_processesGate)
        {
            if (!_folderPaths.TryGetValue(folderId, out var existing)
                || !string.Equals(existing, folderPath, StringComparison.Ordinal)
                || !_folderLockGenerations.TryGetValue(folderId, out var generation))
            {
                _folderLockGenerations[folderId] = generation = ++_nextFolderLockGeneration;
                _pendingStartIntents.Remove(folderId);
                invalidatePending = true;
            }
            _folderPaths[folderId] = folderPath;
            // The account generation defaults to 0 when none was recorded.
            _folderAccountGenerations.TryGetValue(folderId, out var accountGeneration);
            context = new FolderAgentLockProbeContext(generation, accountGeneration);
        }
        if (invalidatePending)
        {
            _lockProbes.Invalidate(folderId);
        }
        _lockProbes.Observe(folderId, folderPath, context, preserveUnlockedPermit: false);
    }

    /// <summary>
    /// A live agent of our own yields false and clears any stale external record. Otherwise a
    /// previously recorded external path is required, and its probe must still show Locked.
    /// </summary>
    public bool IsExternallyOwnedFor(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return false;
        }
        string? path;
        lock (_processesGate)
        {
            if (HasTrackedLiveProcessLocked(folderId))
            {
                _externallyOwnedFolderPaths.Remove(folderId);
                return false;
            }
            _externallyOwnedFolderPaths.TryGetValue(folderId, out path);
        }
        return !string.IsNullOrWhiteSpace(path)
            && _lockProbes.Observe(folderId, path, null, preserveUnlockedPermit: false).State == FolderAgentLockState.Locked;
    }

    /// <summary>
    /// A completion is ignored unless admission is open and its path, lock generation, account
    /// generation and exact pending context all still match. Example: a folder paused after its
    /// probe began has a new generation, so its result is dropped.
    /// </summary>
    private void HandleLockProbeCompleted(FolderAgentLockProbeCompletion completion)
    {
        lock (_processesGate)
        {
            if (_custodyPaused
                || !_folderPaths.TryGetValue(completion.FolderId, out var path)
                || !string.Equals(path, completion.FolderPath, StringComparison.Ordinal)
                || !_folderLockGenerations.TryGetValue(completion.FolderId, out var generation)
                || generation != completion.Context.FolderGeneration
                || !_folderAccountGenerations.TryGetValue(completion.FolderId, out var accountGeneration)
                || accountGeneration != completion.Context.AccountGeneration
                || !_pendingStartIntents.TryGetValue(completion.FolderId, out var pending)
                || pending != completion.Context)
            {
                return;
            }
            // Our own agent already owns the folder, so the intent is simply retired.
            if (HasTrackedLiveProcessLocked(completion.FolderId))
            {
                _externallyOwnedFolderPaths.Remove(completion.FolderId);
                _pendingStartIntents.Remove(completion.FolderId);
                return;
            }
            if (completion.Result.State == FolderAgentLockState.Locked)
            {
                _externallyOwnedFolderPaths[completion.FolderId] = completion.FolderPath;
            }
            else
            {
                _externallyOwnedFolderPaths.Remove(completion.FolderId);
            }
        }
        // Raised outside the lock, and only for Unlocked. The intent stays until the listener's
        // start, or a cancel, removes it.
        if (completion.Result.State == FolderAgentLockState.Unlocked)
        {
            FolderLockAvailable?.Invoke(completion.FolderId, completion.FolderPath, completion.Context.AccountGeneration);
        }
    }

    /// <summary>
    /// Callers hold _processesGate. A HasExited exception counts as not live.
    /// </summary>
    private bool HasTrackedLiveProcessLocked(string folderId)
    {
        if (!_processes.TryGetValue(folderId, out var process))
        {
            return false;
        }
        try
        {
            return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Blank ids are dropped and duplicates merged case-insensitively; invalidation runs after the
    /// lock is released.
    /// </summary>
    private void CancelPendingStarts(IEnumerable<string> folderIds)
    {
        var ids = folderIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        lock (_processesGate)
        {
            foreach (var folderId in ids)
            {
                _pendingStartIntents.Remove(folderId);
                AdvanceFolderLockGenerationLocked(folderId);
            }
        }
        foreach (var folderId in ids)
        {
            _lockProbes.Invalidate(folderId);
        }
    }

    /// <summary>
    /// Callers hold _processesGate. The counter is shared across folders, so every generation value
    /// is unique.
    /// </summary>
    private void AdvanceFolderLockGenerationLocked(string folderId)
    {
        _folderLockGenerations[folderId] = ++_nextFolderLockGeneration;
    }
}
