/*
 * Keeps the process-wide upload hold that follows a failed check of the local reservation ledger,
 * and decides when that hold is rechecked, reported and released. All fields sit behind Gate, and
 * state changes go through Set, which raises Changed outside the lock. Configure must supply the
 * probe before RetryNow can run it on the thread pool; ApplyCheckResult then routes the outcome
 * into MarkReady or MarkHeld plus Emit. Agent output lines, folder hold releases and the registry
 * of launched agents feed the same state, and VersionSkewTelemetryGate separately limits a
 * version-skew notice to one per instance.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace VellaTor.Launcher.Cross.Services;

internal static class UploadLedgerStartup
{
    private static readonly object Gate = new();
    private static UploadLedgerFailureKind _heldKind = UploadLedgerFailureKind.None;
    private static string? _subject;
    private static bool _checking;
    private static bool _recheckAfterCurrent;
    private static DateTimeOffset? _lastClearedAt;
    private static Func<CancellationToken, UploadLedgerAttempt>? _attempt;
    private static CancellationToken _lifetime;
    /// <summary>
    /// Dedupe keys of the form "held:" plus the kind. A key stays until ResetForTests, so each held
    /// kind is reported at most once per process.
    /// </summary>
    private static readonly HashSet<string> ReportedThisSession = new(StringComparer.Ordinal);
    /// <summary>
    /// Launched agents keyed by process id, with whether each was registered as a folder (leasing)
    /// agent; FormatOwnAgents prunes exited entries.
    /// </summary>
    private static readonly Dictionary<int, (Process Process, bool CanLease)> OwnAgents = new();

    internal static Func<DateTimeOffset> Clock = () => DateTimeOffset.UtcNow;
    internal static TimeSpan AgentReportRecheckDelay = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan AgentReportRecheckCooldown = TimeSpan.FromMinutes(10);
    // A released Agent report is one fact; the watch right half-opens at C+this so
    // only a genuinely later episode starts a new cooldown window.
    internal static readonly TimeSpan AgentReportNewEpisodeAfterClear = TimeSpan.FromMinutes(2);
    internal static readonly TimeSpan BusyReportGrace = TimeSpan.FromMinutes(2);
    internal static readonly string[] AgentLedgerUnavailableLines =
    {
        "[sync] Upload drain deferred: local reservation ledger unavailable; files remain queued.",
        "[sync][BACKPRESSURE] Upload held: local reservation ledger unavailable; the next scan retries it.",
        "[sync] Upload hold: local reservation ledger unavailable; files remain queued."
    };

    public static event Action? Changed;
    public static bool UploadsHeld { get { lock (Gate) return _heldKind != UploadLedgerFailureKind.None; } }
    public static UploadLedgerFailureKind HeldKind { get { lock (Gate) return _heldKind; } }
    public static string? HeldSubject { get { lock (Gate) return _subject; } }
    public static bool Checking { get { lock (Gate) return _checking; } }

    public static bool BlocksFolderAgents
    {
        get
        {
            lock (Gate)
                return _heldKind is UploadLedgerFailureKind.AgentPathDrift or UploadLedgerFailureKind.AgentPathDown;
        }
    }

    /// <summary>
    /// Agents start despite a hold only when the check began blocked, the held kind does not block
    /// folder agents, and nothing else stands in the way: no user stop, no agents already running
    /// or starting, and no visible onboarding.
    /// </summary>
    internal static bool ShouldStartAgentsWhileHeld(
        bool blockedBeforeCheck, bool blocksFolderAgents,
        bool stoppedByUser, bool agentsRunningOrStarting, bool onboardingVisible)
        => blockedBeforeCheck && !blocksFolderAgents && !stoppedByUser &&
           !agentsRunningOrStarting && !onboardingVisible;

    internal static bool IsTransient(UploadLedgerFailureKind kind)
        => kind is not (UploadLedgerFailureKind.AgentPathDrift or
            UploadLedgerFailureKind.AgentPathDown);

    internal static bool NeedsRestart(UploadLedgerFailureKind kind)
        => kind == UploadLedgerFailureKind.OwnFolderAgents;

    // Automatic recheck discipline comes from dependency truth, not from one
    // universal poll interval. Invalid input/contract violations wait for an
    // explicit user retry; only current-executable identity changes restart.
    internal static TimeSpan? AutomaticProbeInterval(UploadLedgerFailureKind kind)
        => kind switch
        {
            UploadLedgerFailureKind.AgentMissing => TimeSpan.FromMinutes(1),
            UploadLedgerFailureKind.OwnFolderAgents or
            UploadLedgerFailureKind.AgentPathDown => null,
            _ => TimeSpan.FromSeconds(20),
        };

    internal static bool ShouldRecheckAfterAgentReport(
        UploadLedgerFailureKind previous, UploadLedgerFailureKind current,
        DateTimeOffset? lastAutomaticRecheckUtc, DateTimeOffset nowUtc,
        DateTimeOffset? lastClearedUtc = null)
    {
        // Only an entry into LedgerLost qualifies; staying in LedgerLost or reporting any other
        // kind never triggers a recheck.
        if (current != UploadLedgerFailureKind.LedgerLost || previous == UploadLedgerFailureKind.LedgerLost)
            return false;
        if (lastAutomaticRecheckUtc is not { } lastRecheck || nowUtc - lastRecheck >= AgentReportRecheckCooldown)
            return true;
        // Inside the cooldown, a clear at or after the last recheck can still open a new episode.
        // Example: with a recheck at t=0, a clear at t=1m and now at t=5m, the 4m since the clear
        // is at least 2m, so the result is true; a clear at t=4m gives 1m and false.
        return lastClearedUtc is { } cleared && cleared >= lastRecheck
            && nowUtc - cleared >= AgentReportNewEpisodeAfterClear;
    }

    // Marks already cleared on this device: a routine save/release cycle. The
    // clear itself normally precedes the report by seconds; the small grace covers
    // reordering between the drain and the Agent's report line.
    internal static readonly TimeSpan ClearGrace = TimeSpan.FromSeconds(30);

    internal static DateTimeOffset? LastClearedAt { get { lock (Gate) return _lastClearedAt; } }

    /// <summary>
    /// None, the two agent-path kinds and OwnFolderAgents cannot be retried, so RetryNow returns at
    /// once for them.
    /// </summary>
    internal static bool CanRetry(UploadLedgerFailureKind kind)
        => kind != UploadLedgerFailureKind.None && IsTransient(kind) && !NeedsRestart(kind);

    public static void MarkHeld(UploadLedgerFailureKind kind, string? subject = null)
    {
        // A hold stored as None would read as not held, so it is stored as Other.
        if (kind == UploadLedgerFailureKind.None) kind = UploadLedgerFailureKind.Other;
        Set(kind, subject);
    }

    public static void MarkReady()
    {
        lock (Gate) _lastClearedAt = Clock();
        Set(UploadLedgerFailureKind.None, null);
    }

    internal static void ResetForTests()
    {
        lock (Gate)
        {
            _heldKind = UploadLedgerFailureKind.None; _subject = null; _checking = false;
            _recheckAfterCurrent = false;
            _lastClearedAt = null; _busySince = null; ReportedThisSession.Clear();
            _attempt = null; _lifetime = default; OwnAgents.Clear();
        }
        Report = null;
        Clock = () => DateTimeOffset.UtcNow;
        AgentReportRecheckDelay = TimeSpan.FromSeconds(30);
    }

    private static void Set(UploadLedgerFailureKind kind, string? subject)
    {
        lock (Gate)
        {
            // Writing the same kind and subject does nothing, so Changed fires only on a real
            // change, and it is raised after the lock is released.
            if (_heldKind == kind && _subject == subject) return;
            _heldKind = kind;
            _subject = subject;
        }
        RaiseChanged();
    }

    private static void RaiseChanged()
    { try { Changed?.Invoke(); } catch { } }

    // ---- Application-service telemetry -----------------------------------
    // One sink (`Report`) carries both the startup gate and the watch. A held
    // state is announced at most once per session.
    internal static Action<UploadLedgerAttempt, string>? Report;

    private static DateTimeOffset? _busySince;

    private static void Emit(UploadLedgerAttempt attempt, string phase)
    {
        // Busy check: a freshly held Busy state gets a short grace before it is
        // reported, so a transient state can clear quietly. Anything still Busy
        // after the grace, and every other held kind, reports once per session.
        // Transition kinds (cleared) are never suppressed — the dedupe key only
        // gates the held/recheck reports.
        if (phase != "cleared")
        {
            bool record;
            lock (Gate)
            {
                bool withinGrace = false;
                if (attempt.Kind == UploadLedgerFailureKind.Busy)
                {
                    var now = Clock();
                    _busySince ??= now;
                    withinGrace = now - _busySince.Value < BusyReportGrace;
                }
                else _busySince = null;
                // The startup, held and reported phases share one key per kind, so whichever comes
                // first keeps its phase and later ones become "attempt". Busy example: first seen
                // at t=0, a report at t=1m is within grace and downgraded without using the key;
                // at t=2m the grace has passed and the key is added.
                record = !withinGrace && ReportedThisSession.Add("held:" + attempt.Kind);
            }
            if (!record) phase = "attempt";
        }
        else { lock (Gate) _busySince = null; }
        Report?.Invoke(attempt, phase);
    }

    internal static void ReportStartup(UploadLedgerAttempt attempt) => Emit(attempt, "startup");

    // ---- Own-folder Agents: identity for a precise stop ------------------
    public static void RegisterOwnAgent(Process process, bool canLease = true, string? ledgerRoot = null)
    {
        // The identity lock path is the ledger directory path with ".identity.lock" appended,
        // taken under ledgerRoot when one is given; read-only agents skip this.
        if (canLease)
            NoteFolderAgentStarted((ledgerRoot is null
                ? VellaTor.Core.Sync.UploadLedgerLocation.Directory()
                : VellaTor.Core.Sync.UploadLedgerLocation.DirectoryUnder(ledgerRoot)) + ".identity.lock");
        try
        {
            lock (Gate)
            {
                // Reading process.Id throws InvalidOperationException when the process has no id,
                // and such a process stays unregistered. A reused id overwrites the earlier entry.
                OwnAgents[process.Id] = (process, canLease);
            }
        }
        catch (InvalidOperationException) { }
    }

    internal static void NoteFolderAgentStarted(string identityLockPath)
    {
        // Every folder agent's ledger is beside its identity file. The flag only
        // says "now is the time to notify".
        if (AgentProcessFactory.FolderAgentStartedBesideIdentity)
            return;
        // A non-empty lock file counts as a lease; a missing file or directory counts as none.
        bool canLease;
        try { canLease = new FileInfo(identityLockPath).Length > 0; }
        catch (FileNotFoundException) { canLease = false; }
        catch (DirectoryNotFoundException) { canLease = false; }
        // When the lock file cannot be read for another reason, assume a lease.
        catch { canLease = true; }
        if (canLease) AgentProcessFactory.MarkFolderAgentStartedBesideIdentity();
    }

    // "pid:starticks:role;…" where role f=folder, r=read-only. Exited Processes
    // are dropped here so the list also cleans itself up at every Status tick.
    public static string FormatOwnAgents()
    {
        var parts = new List<string>();
        lock (Gate)
        {
            // Iterating a copy lets entries be removed inside the loop. Example: pid 42 as a
            // folder agent gives "42:<UTC start ticks>:f".
            foreach (var (pid, (process, canLease)) in OwnAgents.ToList())
            {
                try
                {
                    if (process.HasExited) { OwnAgents.Remove(pid); continue; }
                    parts.Add($"{pid.ToString(CultureInfo.InvariantCulture)}:{process.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture)}:{(canLease ? "f" : "r")}");
                }
                catch (Exception inner) when (inner is InvalidOperationException or System.ComponentModel.Win32Exception)
                { OwnAgents.Remove(pid); }
            }
        }
        return string.Join(';', parts);
    }

    // The probe and the process-wide shutdown token are supplied by the caller.
    public static void Configure(Func<CancellationToken, UploadLedgerAttempt> attempt, CancellationToken lifetime)
    { lock (Gate) { _attempt = attempt; _lifetime = lifetime; } }

    public static Task RetryNow()
    {
        Func<CancellationToken, UploadLedgerAttempt>? attempt;
        CancellationToken lifetime;
        lock (Gate)
        {
            // Only one check runs at a time. A call while checking, before Configure, or for a
            // kind CanRetry rejects does nothing.
            if (_checking || _attempt is null || !CanRetry(_heldKind)) return Task.CompletedTask;
            _checking = true;
            attempt = _attempt;
            lifetime = _lifetime;
        }
        RaiseChanged();
        return Task.Run(() =>
        {
            try
            {
                var result = Invoke(attempt, lifetime);
                // Once shutdown has been requested the result is dropped, leaving the held state
                // unchanged.
                if (!lifetime.IsCancellationRequested) ApplyCheckResult(result);
            }
            finally
            {
                bool releaseRecheck;
                lock (Gate)
                {
                    _checking = false;
                    // A release noted by NoteFolderHoldReleased during this run is honoured only
                    // if the kind still clears on release and shutdown is not pending; the flag is
                    // cleared either way.
                    releaseRecheck = _recheckAfterCurrent
                        && ClearsOnHoldRelease(_heldKind)
                        && !lifetime.IsCancellationRequested;
                    _recheckAfterCurrent = false;
                }
                RaiseChanged();
                // The follow-up call comes after _checking is false, so the gate does not refuse
                // it.
                if (releaseRecheck) _ = RetryNow();
            }
        });
    }

    internal static void ApplyCheckResult(UploadLedgerAttempt result)
    {
        // A ready result always emits "cleared", which Emit never downgrades; a held one goes
        // through the per-session dedupe.
        if (result.Ready) { MarkReady(); Emit(result, "cleared"); }
        else { MarkHeld(result.Kind, result.Subject); Emit(result, "held"); }
    }

    private static UploadLedgerAttempt Invoke(Func<CancellationToken, UploadLedgerAttempt> attempt, CancellationToken token)
    {
        // A throwing probe becomes a non-ready Other attempt carrying the exception type name and
        // message, so the caller always gets a result to apply.
        try { return attempt(token); }
        catch (Exception ex) { return new(false, UploadLedgerFailureKind.Other, ex.GetType().Name + ": " + ex.Message, null); }
    }

    public static void ReportAgentLedgerUnavailable()
    {
        lock (Gate)
        {
            // An existing held state owns the guard state: an ordinary ledger/upload
            // guard report must not downgrade it.
            if (_heldKind != UploadLedgerFailureKind.None) return;
            // Example: after a clear at t, a report at t+10s falls inside the 30s ClearGrace and
            // is ignored; at t+40s it holds uploads as LedgerLost.
            if (_lastClearedAt is { } cleared && Clock() - cleared < ClearGrace) return;
        }
        MarkHeld(UploadLedgerFailureKind.LedgerLost);
        Emit(new(false, UploadLedgerFailureKind.LedgerLost,
            "A running Agent reported the local upload ledger unavailable.", null), "reported");
    }

    internal static void NoteFolderHoldReleased(VellaTor.Core.Sync.SyncCause previous, VellaTor.Core.Sync.SyncCause current)
    {
        // Acts only on the transition out of BackpressureHeld into any other cause.
        if (previous != VellaTor.Core.Sync.SyncCause.BackpressureHeld ||
            current == VellaTor.Core.Sync.SyncCause.BackpressureHeld)
            return;
        lock (Gate)
        {
            if (!ClearsOnHoldRelease(_heldKind))
                return;
            // A running check cannot be started again, so the request is parked and RetryNow's
            // finally starts it.
            if (_checking)
            {
                _recheckAfterCurrent = true;
                return;
            }
        }
        _ = RetryNow();
    }

    /// <summary>
    /// These are the kinds a folder hold release may recheck; CanRetry accepts all three.
    /// </summary>
    internal static bool ClearsOnHoldRelease(UploadLedgerFailureKind kind)
        => kind is UploadLedgerFailureKind.LedgerLost or
           UploadLedgerFailureKind.AgentMissing or
           UploadLedgerFailureKind.CorruptInstall;

    internal static bool IsAgentLedgerUnavailableLine(string line)
    {
        if (string.IsNullOrEmpty(line)) return false;
        // Surrounding whitespace is ignored, but the text must match one of
        // AgentLedgerUnavailableLines exactly and case-sensitively.
        var value = line.Trim();
        foreach (var expected in AgentLedgerUnavailableLines)
            if (string.Equals(value, expected, StringComparison.Ordinal)) return true;
        return false;
    }
}

/// <summary>
/// Lets one version-skew notice through per instance. _checking, flipped from 0 to 1 with
/// Interlocked, keeps checks from overlapping. _reported is set only after capture succeeds, so a
/// declined capture or a non-warning result lets a later check try again.
/// </summary>
internal sealed class VersionSkewTelemetryGate
{
    private readonly Func<VellaTor.Core.Diagnostics.VersionSkewResult, bool> _capture;
    private readonly Action<string> _log;
    private int _reported;
    private int _checking;
    internal VersionSkewTelemetryGate(Func<VellaTor.Core.Diagnostics.VersionSkewResult, bool>? capture = null, Action<string>? log = null)
    {
        _capture = capture ?? VellaTor.Core.Diagnostics.Telemetry.TryCaptureVersionSkewNotice;
        _log = log ?? (message =>
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("VERSION-SKEW", message));
    }

    internal async Task CheckAsync(Func<Task<VellaTor.Core.Diagnostics.VersionSkewResult?>> observe)
    {
        if (Volatile.Read(ref _reported) != 0 ||
            Interlocked.CompareExchange(ref _checking, 1, 0) != 0)
            return;
        try
        {
            // Read again after winning _checking, since another check may have reported between
            // the first read and the exchange.
            if (Volatile.Read(ref _reported) != 0) return;
            var observed = await observe().ConfigureAwait(true);
            if (observed is not { } result || !result.ShouldWarn) return;
            if (!_capture(result)) return;
            Volatile.Write(ref _reported, 1);
            _log(result.Message);
        }
        finally { Volatile.Write(ref _checking, 0); }
    }
}
