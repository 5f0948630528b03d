/*
 * Keeps a durable open/closed fence around launches of a managed upload child, stored as three
 * JSON files: a required anchor and a worker roster in the ledger directory, and a state file
 * under the managed home. Every instance entry point takes an in-process lock and then the
 * ledger's managed launch gate, then reads and validates those files. Launch paths may also take
 * over a previous supervisor's records once its recorded processes are shown dead. Launches record
 * child native identities in the roster, Close publishes a closed generation with a complete
 * census, and Reopen consumes that generation once. A nested listener on the child side handles
 * shutdown requests and writes the drain receipt over standard input and output.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Startup;

namespace VellaTor.Agent;

/// <summary>Durable tombstone custody for the managed loopback/upload child and its serialized admission path.</summary>
internal sealed class ManagedUploadRecovery
{
    /// <summary>
    /// Canonical absolute home; ReadControl rejects any control whose Home differs from this exact
    /// string.
    /// </summary>
    private readonly string _home;
    private readonly string _requiredPath;
    private readonly string _statePath;
    private readonly string _rosterPath;
    private readonly Action<string>? _log;
    /// <summary>
    /// Random for each instance, so records written by an earlier supervisor process always count
    /// as foreign and must be adopted or proven gone.
    /// </summary>
    private readonly string _owner = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Generations this instance has already reopened; Reopen refuses any of them again.
    /// </summary>
    private readonly HashSet<string> _consumedReopenGenerations = new(StringComparer.Ordinal);
    private readonly DeviceUploadBudget _ledger;
    private readonly object _controlGate = new();
    /// <summary>
    /// Generation this instance durably opened. AdmissionHeld requires the on-disk generation to
    /// equal it, so clearing it closes admission in memory before any file changes.
    /// </summary>
    private string? _durableOpenGeneration;
    /// <summary>
    /// Set while Reopen writes the open state, and left set if that write fails, so a retry for the
    /// same generation passes even though the file may already read open.
    /// </summary>
    private string? _pendingReopenGeneration;
    /// <summary>
    /// In-memory hold that overrides disk state; steps set it before persisting and leave it set
    /// when they throw.
    /// </summary>
    private bool _activationHeld;
    private readonly Action<string, string>? _persistenceCheckpoint;
    /// <summary>
    /// Generation of a crashed predecessor's unsettled launch and when it was first seen, measured
    /// on MonotonicNow; it is cleared after a takeover.
    /// </summary>
    private (string Generation, TimeSpan Since)? _crashedPredecessorSeen;
    internal TimeSpan CrashedLaunchGrace { get; set; } = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Monotonic by default, from TickCount64, and settable so grace timing can be driven.
    /// </summary>
    internal Func<TimeSpan> MonotonicNow { get; set; } = () => TimeSpan.FromMilliseconds(Environment.TickCount64);
    /// <summary>
    /// True from just before launch runs until its Process is recorded; while set, launches, closes
    /// and shutdown in this instance refuse.
    /// </summary>
    private bool _launchOutcomeUnknown;
    private readonly HashSet<string> _reportedHoldReasons = new(StringComparer.Ordinal);
    /// <summary>
    /// Processes returned by successful owned launches; CaptureRoster removes those that have
    /// exited.
    /// </summary>
    private readonly List<Process> _ownedLaunches = [];
    /// <summary>
    /// Control created by the first launch on a pristine home, reused by later launches. While disk
    /// holds exactly this scope, Read skips the ledger check, and a roster without control files is
    /// accepted as this instance's own reservation.
    /// </summary>
    private Control? _freshLaunchScope;
    /// <summary>
    /// Closure in progress: the scope being published, the state it replaces, and the exact roster
    /// bytes written. A retried Close that finds disk unchanged resumes with the same scope instead
    /// of minting another.
    /// </summary>
    private Control? _pendingClosure;
    private Control? _pendingClosureSource;
    private byte[]? _pendingClosureRosterBytes;

    internal ManagedUploadRecovery(string managedHome, DeviceUploadBudget ledger, Action<string, string>? persistenceCheckpoint = null, Action<string>? log = null)
    {
        // Canonicalizing before hashing gives every spelling of the same home, including through
        // symlinked parents, the same anchor names.
        _home = CanonicalPath(Path.GetFullPath(managedHome));
        // Anchor is the ledger directory plus a lowercase hex SHA-256 of the UTF-8 canonical home,
        // so each home has its own required and roster files there, while state lives in the home
        // itself.
        var anchor = Path.Combine(CanonicalPath(Path.GetFullPath(ledger.DirectoryPath)),
            "managed-upload-recovery-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_home))).ToLowerInvariant());
        _requiredPath = anchor + ".required"; _rosterPath = anchor + ".workers"; _statePath = Path.Combine(_home, "managed-upload-recovery.json");
        _ledger = ledger; _persistenceCheckpoint = persistenceCheckpoint; _log = log;
    }
    /// <summary>
    /// Runs launch only while admission is open for this owner; launch runs inside both gates, so
    /// no Close or Reopen can interleave with it.
    /// </summary>
    internal T RunLaunch<T>(Func<T> launch) => WithControlGate(binding =>
    {
        var state = ReadAdoptingPreviousOwner(binding); if (AdmissionHeld(state)) throw new IOException("Managed upload recovery admission is closed or lacks this owner's durable OPEN permit.");
        return launch();
    });
    internal void AssertLaunchPermitted() => RunLaunch(() => true);
    /// <summary>
    /// IO and permission failures report closed; other exceptions still propagate.
    /// </summary>
    internal bool IsClosed { get { try { return WithControlGate(binding => AdmissionHeld(ReadAdoptingPreviousOwner(binding))); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; } } }
    /// <summary>
    /// Publishes the roster, and control files on a pristine home, before launching. It then
    /// records the returned Process and republishes the roster marked settled.
    /// </summary>
    internal T RunOwnedLaunch<T>(Func<T> launch, Func<T, Process?> returnedProcess) => WithControlGate(binding =>
    {
        var state = ReadAdoptingPreviousOwner(binding); if (AdmissionHeld(state) || _launchOutcomeUnknown) throw new IOException("Managed launch custody is closed or unknown.");
        _activationHeld = true;
        // With no state, the fresh scope takes binding's value as its ledger id, new installation
        // and generation GUIDs, this owner, and open.
        var scope = state ?? (_freshLaunchScope ??= new(1, _home, binding(), Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), _owner, false));
        try
        {
            // Prior roster workers are carried into each new capture unless observed dead, so a
            // second launch keeps the first child's record.
            var prior = state is null ? null : ReadRoster(state, false).Workers;
            // Roster goes first: a crash after it leaves a roster without control files, which
            // later reads treat as unknown custody, not as a pristine home.
            PublishRoster(scope, CaptureRoster(scope, false, [], prior));
            if (state is null)
            {
                // Required is written without overwrite, so File.Move throws if an anchor appeared
                // meanwhile; state follows, and the durable generation lets AdmissionHeld pass
                // next time.
                Publish(_requiredPath, scope, false); Publish(_statePath, scope, true); _durableOpenGeneration = scope.Generation;
            }
            // If launch or returnedProcess throws from here on, the flag stays set and this
            // instance cannot launch, close or shut down cleanly again.
            _launchOutcomeUnknown = true;
            var result = launch(); var process = returnedProcess(result) ?? throw new IOException("Managed launch returned no owned Process.");
            _ownedLaunches.Add(process); _launchOutcomeUnknown = false; _activationHeld = false;
            // The settled roster lets a successor reclaim a crashed owner without the grace wait.
            // Failure is only logged; the roster then keeps its pre-launch content and the result
            // is still returned.
            try { PublishRoster(scope, CaptureRoster(scope, false, [], prior) with { LaunchSettled = true }); }
            catch (Exception ex) { _log?.Invoke("[serve] Managed launch roster not updated after start: " + ex.Message); Telemetry.CaptureNotice("managed launch roster not updated after start", "managed-upload-recovery", ["managed-launch-roster-unsettled"]); }
            return result;
        }
        catch { _activationHeld = true; if (_launchOutcomeUnknown) Telemetry.CaptureNotice("managed launch outcome unknown; admission held until restart", "managed-upload-recovery", ["managed-launch-outcome-unknown"]); throw; }
    });
    /// <summary>
    /// holdFirst closes admission in memory before any file is read, so it stays closed even if
    /// persistence later fails.
    /// </summary>
    internal string Close(IEnumerable<Process>? unresolvedWorkers = null) => WithControlGate(binding => CloseCore(binding, unresolvedWorkers), holdFirst: true);
    /// <summary>
    /// Publishes this owner's closed generation with a roster census, fsyncs all three files, and
    /// marks the roster complete only when the ledger identity was obtained. Repeat calls on an
    /// already complete closure return the same generation.
    /// </summary>
    private string CloseCore(Func<string> binding, IEnumerable<Process>? unresolvedWorkers)
    {
        var current = Read(binding);
        CustodyRoster? prior = null;
        if (current is not null)
        {
            // Retry case: the state is unchanged since the earlier attempt and the roster bytes
            // match what it wrote, so the roster is bound to the pending scope, not to the current
            // state.
            if (current.Owner == _owner && _pendingClosure is { } retryScope
                && current == _pendingClosureSource
                && _pendingClosureRosterBytes is not null
                && File.ReadAllBytes(_rosterPath).AsSpan().SequenceEqual(_pendingClosureRosterBytes))
                prior = ReadRoster(retryScope, false);
            else prior = ReadRoster(current, current.Owner != _owner);
            // A foreign state is reclaimable here only when it is closed and its complete roster
            // shows every worker dead.
            if (current.Owner != _owner && (!current.Closed || !PreviousOwnerWorkersGone(prior)))
                throw new IOException("Activated recovery belongs to a previous supervisor whose custody is not proven gone.");
            // Our own closed state with an incomplete roster is refused unless it is the pending
            // closure being retried.
            if (current.Owner == _owner && current.Closed && !prior.Complete && _pendingClosure != current)
                throw new IOException("Managed launch outcome is unknown; a complete drain receipt cannot be issued.");
        }
        else if (Exists(_rosterPath))
        {
            // A roster with no control files is accepted only as this instance's fresh launch
            // reservation.
            if (_freshLaunchScope is null) throw new IOException("Managed launch reservation has unknown predecessor custody.");
            prior = ReadRoster(_freshLaunchScope, false);
        }
        if (_launchOutcomeUnknown) throw new IOException("Managed launch outcome is unknown; a complete drain receipt cannot be issued.");
        // Idempotent path: the closure is already ours and complete, so nothing is rewritten
        // beyond an fsync.
        if (current is { Closed: true, Owner: var ownedOwner }
            && ownedOwner == _owner && prior is { Complete: true })
        {
            // Example: if the complete roster lists workers 101 and 102 and the caller supplies
            // live worker 103, the census would omit it, so Close throws.
            if (CaptureRoster(current, false, unresolvedWorkers).Workers.Any(worker => !prior.Workers.Contains(worker)))
                throw new IOException("Closed managed census cannot omit a newly supplied live owned handle.");
            PersistExistingControl();
            return current.Generation;
        }
        string generation;
        Exception? identityFailure = null;
        // binding's value becomes the new scope's ledger id. If it fails, the scope is still
        // published with the literal ledger value and the error is raised after fsync.
        try { generation = binding(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            generation = "unavailable";
            identityFailure = ex;
        }
        // Scope choice, in order: an existing closed state we own, the pending closure if disk is
        // unchanged, or a new closed control keeping the installation under a new generation.
        var reusableScope = current is { Closed: true } && current.Owner == _owner ? current
            : _pendingClosure is not null && current == _pendingClosureSource ? _pendingClosure
            : new(1, _home, generation, current?.Installation ?? _freshLaunchScope?.Installation ?? Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), _owner, true);
        // Prior workers are carried only from our own roster; a foreign one reached here already
        // had every worker proven dead.
        var roster = CaptureRoster(reusableScope, false, unresolvedWorkers,
            current?.Owner == _owner ? prior?.Workers : null);
        // Recorded before publishing, so a failure at any later step leaves enough to recognize
        // the half-written roster on retry.
        _pendingClosure = reusableScope;
        _pendingClosureSource = current;
        _pendingClosureRosterBytes = JsonSerializer.SerializeToUtf8Bytes(roster);
        PublishRoster(reusableScope, roster);
        // Required is created when absent, or rewritten when it still holds our fresh scope and
        // the ledger id differs, so Read's ledger check matches afterwards.
        if (current is null) Publish(_requiredPath, reusableScope, false);
        else if (_freshLaunchScope is not null && current == _freshLaunchScope
            && reusableScope.LedgerId != current.LedgerId) Publish(_requiredPath, reusableScope, true);
        Publish(_statePath, reusableScope, true);
        PersistExistingControl();
        // Preserve the closed fence and exact census; no receipt is issued without upload identity.
        if (identityFailure is not null)
            throw new IOException(
                "Managed admission is persistently closed, but upload identity is unavailable; no drain receipt can be issued.", identityFailure);
        // Completion is written last; it is what makes later Close calls idempotent and lets
        // AssertClosedOwnedGeneration pass.
        PublishRoster(reusableScope, roster with { Complete = true });
        _pendingClosure = null;
        _pendingClosureSource = null;
        _pendingClosureRosterBytes = null;
        _freshLaunchScope = null;
        return reusableScope.Generation;
    }
    /// <summary>
    /// Requires every drained and owned process to have exited. A still-open fresh scope of ours is
    /// erased so the home returns to pristine; any other state is closed through CloseCore.
    /// </summary>
    internal void CompleteSuccessfulShutdown(IEnumerable<Process> drained) => WithControlGate(binding =>
    {
        var processes = drained.Concat(_ownedLaunches).Distinct().ToArray();
        if (_launchOutcomeUnknown || processes.Any(process => !process.HasExited)) throw new IOException("Managed shutdown has unknown or live launch custody.");
        var state = Read(binding);
        if (state is not null && state == _freshLaunchScope && state.Owner == _owner && !state.Closed)
        {
            // The roster is validated against our scope before deletion; admission is held while
            // files are removed.
            ReadRoster(state, false); _activationHeld = true; _durableOpenGeneration = null;
            // Each deletion is followed by syncing its directory chain, so a crash leaves a state
            // that Read either sees as pristine or refuses as torn.
            foreach (var path in new[] { _statePath, _requiredPath, _rosterPath })
            { File.Delete(path); SyncDirectoryAncestry(Path.GetDirectoryName(path)); }
            _freshLaunchScope = null; _ownedLaunches.Clear(); _activationHeld = false;
        }
        else if (state is not null) CloseCore(binding, processes);
        return true;
    });
    /// <summary>
    /// Confirms the generation is still our complete, closed one with no live or unknown child,
    /// fsyncs, and rechecks the state after the sync.
    /// </summary>
    internal void AssertClosedOwnedGeneration(string generation) => WithControlGate(binding =>
    {
        var state = Read(binding); RequireOwnedClosed(state, generation);
        var roster = ReadRoster(state!, true);
        // Only a Dead observation passes; a worker whose liveness is Unknown blocks the receipt
        // like a live one.
        if (_launchOutcomeUnknown || _ownedLaunches.Any(process => !process.HasExited)
            || roster.Workers.Any(worker => LinuxProcessOwnership.Observe(worker.Pid, worker.NativeIdentity) != LinuxProcessOwnershipLiveness.Dead))
            throw new IOException("Managed complete census still contains live or unknown owned children; no drain receipt can be issued.");
        PersistExistingControl();
        RequireOwnedClosed(Read(binding), generation); return true;
    });
    /// <summary>
    /// Reopens a generation only when it is ours, not yet consumed, and either closed on disk or a
    /// retry of a failed reopen.
    /// </summary>
    internal void Reopen(string generation) => WithControlGate(binding =>
    {
        var state = Read(binding);
        if (state is null || state.Generation != generation || state.Owner != _owner || _consumedReopenGenerations.Contains(generation) || (!state.Closed && _pendingReopenGeneration != generation))
            throw new IOException("Managed drain generation/owner is stale or belongs to a previous supervisor; recovery remains closed.");
        // ReadRoster with requireComplete refuses to reopen over an incomplete census.
        ReadRoster(state, true); _activationHeld = true; _durableOpenGeneration = null;
        _pendingReopenGeneration = generation;
        Publish(_statePath, state with { Closed = false }, true);
        _consumedReopenGenerations.Add(generation); _pendingReopenGeneration = null;
        _durableOpenGeneration = generation; _activationHeld = false;
        return true;
    });

    /// <summary>
    /// Order matters: the local lock is taken before the ledger gate, and holdFirst changes memory
    /// inside the lock before the ledger gate is awaited.
    /// </summary>
    private T WithControlGate<T>(Func<Func<string>, T> action, bool holdFirst = false)
    {
        lock (_controlGate)
        {
            if (holdFirst)
            { _activationHeld = true; _durableOpenGeneration = null; _pendingReopenGeneration = null; }
            return _ledger.WithManagedLaunchGate(action);
        }
    }


    /// <summary>
    /// Returns null for a pristine home and the state for our own records. Foreign records are
    /// adopted only when shown gone: it closes them under a new generation and immediately reopens
    /// that generation as ours.
    /// </summary>
    private Control? ReadAdoptingPreviousOwner(Func<string> binding)
    {
        var state = Read(binding);
        if (state is null)
        {
            // A roster without control files is accepted only when it is our own fresh reservation
            // with a known launch outcome.
            if (!Exists(_rosterPath)) return null;
            if (_freshLaunchScope is null) throw new IOException("Managed predecessor launch reservation has unknown custody.");
            ReadRoster(_freshLaunchScope, false);
            if (_launchOutcomeUnknown) throw new IOException("Managed launch outcome is unknown.");
            return null;
        }
        if (state.Owner == _owner)
        {
            ReadRoster(state, false);
            return state;
        }
        CustodyRoster prior;
        try { prior = ReadRoster(state, false); }
        catch (IOException ex) { ReportPreviousOwnerHold("predecessor custody roster is unreadable or unbound: " + ex.Message); throw; }
        // A closed, complete predecessor is judged by its census; anything else is treated as a
        // crash and checked with the grace rules.
        var gone = state.Closed && prior.Complete
            ? PreviousOwnerWorkersGone(prior)
            : CrashedPredecessorGone(state, prior);
        if (!gone) throw new IOException("Managed recovery belongs to a previous supervisor whose complete custody is not proven gone.");
        _crashedPredecessorSeen = null;
        // Take over by completing its roster/state, then consuming this fresh open generation.
        var closed = state with { Generation = Guid.NewGuid().ToString("N"), Owner = _owner, Closed = true };
        // The census starts from only our own live launches, because the predecessor's workers
        // were just shown dead.
        var roster = CaptureRoster(closed, false, []);
        _pendingClosure = closed;
        PublishRoster(closed, roster);
        Publish(_statePath, closed, true);
        PersistExistingControl();
        PublishRoster(closed, roster with { Complete = true });
        _pendingClosure = null;
        // Same sequence as Reopen: hold, write open, mark the generation consumed, then set the
        // durable generation so admission passes.
        _activationHeld = true; _pendingReopenGeneration = closed.Generation;
        Publish(_statePath, closed with { Closed = false }, true);
        _consumedReopenGenerations.Add(closed.Generation);
        _pendingReopenGeneration = null;
        _durableOpenGeneration = closed.Generation; _activationHeld = false;
        _reportedHoldReasons.Clear();
        _log?.Invoke("[serve] Managed upload admission taken over after previous supervisor custody was proven gone.");
        return closed with { Closed = false };
    }

    /// <summary>
    /// Requires a complete roster, an owner whose liveness is known (alive is accepted), and every
    /// recorded worker observed dead.
    /// </summary>
    private bool PreviousOwnerWorkersGone(CustodyRoster roster)
    {
        var gone = roster.Complete
            && LinuxProcessOwnership.Observe(roster.NativeOwnerPid, roster.NativeOwnerIdentity) != LinuxProcessOwnershipLiveness.Unknown
            && roster.Workers.All(worker => LinuxProcessOwnership.Observe(worker.Pid, worker.NativeIdentity) == LinuxProcessOwnershipLiveness.Dead);
        if (!gone) ReportPreviousOwnerHold("complete predecessor native custody is not proven gone");
        return gone;
    }

    /// <summary>
    /// Requires the predecessor supervisor and all its workers dead. An unsettled launch
    /// reservation is reclaimable only after CrashedLaunchGrace has passed since this instance
    /// first saw that generation.
    /// </summary>
    private bool CrashedPredecessorGone(Control state, CustodyRoster roster)
    {
        if (LinuxProcessOwnership.Observe(roster.NativeOwnerPid, roster.NativeOwnerIdentity) != LinuxProcessOwnershipLiveness.Dead)
        {
            ReportPreviousOwnerHold("predecessor supervisor is still running or its liveness is unknown");
            return false;
        }
        if (!roster.Workers.All(worker => LinuxProcessOwnership.Observe(worker.Pid, worker.NativeIdentity) == LinuxProcessOwnershipLiveness.Dead))
        {
            ReportPreviousOwnerHold("a worker recorded by a dead predecessor supervisor is still running");
            return false;
        }
        // Every recorded descendant is already gone. Restrict the bounded wait to an
        // unpublished reservation: a completed or launch-settled roster is immediately reclaimable.
        if (roster.Complete || roster.LaunchSettled) return true;
        // Example with the 2-minute grace: first seen at 10s; a check at 100s gives 90s and still
        // holds; at 131s it gives 121s and the predecessor is treated as gone.
        if (_crashedPredecessorSeen?.Generation != state.Generation)
            _crashedPredecessorSeen = (state.Generation, MonotonicNow());
        if (MonotonicNow() - _crashedPredecessorSeen.Value.Since >= CrashedLaunchGrace)
            return true;
        ReportPreviousOwnerHold("dead predecessor supervisor had a launch in flight; waiting for its child to stop");
        return false;
    }

    private void ReportPreviousOwnerHold(string reason)
    {
        // Each distinct reason is logged and sent to telemetry once, until a takeover clears the
        // set.
        if (!_reportedHoldReasons.Add(reason)) return;
        _log?.Invoke("[serve] Managed upload admission held: " + reason);
        Telemetry.CaptureNotice("Managed upload admission held: " + reason, "managed-upload-recovery", ["managed-upload-admission-held-previous-owner"]);
    }


    /// <summary>
    /// Builds a roster bound to the given control. It merges prior workers not observed dead with
    /// live supplied and owned processes, and the current native owner identity.
    /// </summary>
    private CustodyRoster CaptureRoster(Control state, bool complete, IEnumerable<Process>? workers, IEnumerable<RecordedWorker>? prior = null)
    {
        var owner = LinuxProcessOwnership.CaptureCurrent() ?? throw new IOException("Managed native owner scope is unavailable; custody remains unknown.");
        // Prior entries whose liveness is Unknown are kept; only a Dead observation drops them.
        var recorded = new HashSet<RecordedWorker>((prior ?? []).Where(worker => LinuxProcessOwnership.Observe(worker.Pid, worker.NativeIdentity) != LinuxProcessOwnershipLiveness.Dead));
        foreach (var worker in (workers ?? []).Concat(_ownedLaunches).Distinct().ToArray())
        {
            // Exited processes are skipped and pruned from _ownedLaunches; a supplied process not
            // in that list makes Remove a no-op.
            if (worker.HasExited) { _ownedLaunches.Remove(worker); continue; }
            // A missing identity is tolerated only if the process exited meanwhile; for a live
            // child it is an error.
            var identity = LinuxProcessOwnership.CaptureOwned(worker) ?? (worker.HasExited ? null : throw new IOException("Managed owned child native identity is unavailable."));
            if (identity is not null) recorded.Add(new RecordedWorker(worker.Id, identity));
        }
        // The owner identity is captured before and after the scan, so a change during capture
        // fails instead of producing a mixed roster.
        if (owner != LinuxProcessOwnership.CaptureCurrent()) throw new IOException("Managed native custody scope changed during capture.");
        return new(1, state.Home, state.LedgerId, state.Installation, state.Generation, state.Owner, complete, Environment.ProcessId, owner, [.. recorded]);
    }
    private void PublishRoster(Control state, CustodyRoster roster)
    {
        // The roster must carry the same home, ledger, installation, generation and owner as the
        // control it is published under.
        if (roster.Home != state.Home || roster.LedgerId != state.LedgerId || roster.Installation != state.Installation || roster.Generation != state.Generation || roster.Owner != state.Owner)
            throw new IOException("Managed worker roster publication has a foreign binding.");
        var contents = JsonSerializer.SerializeToUtf8Bytes(roster);
        // The same bounds (1024 workers, 64 KiB) are enforced on read, so anything published stays
        // readable.
        if (roster.Workers.Length > 1024 || contents.Length > 64 * 1024) throw new IOException("Managed worker roster publication exceeds its bound.");
        PublishBytes(_rosterPath, contents, true);
    }
    /// <summary>
    /// Opens, bounds, parses and validates the roster against the given control. Missing files and
    /// malformed JSON both surface as IOException, and any Unknown liveness observation fails the
    /// read.
    /// </summary>
    private CustodyRoster ReadRoster(Control state, bool requireComplete)
    {
        EnsurePlainPath(_rosterPath, false);
        try
        {
            using var stream = new FileStream(_rosterPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > 64 * 1024) throw new IOException("Managed worker roster exceeds its bound.");
            var roster = JsonSerializer.Deserialize<CustodyRoster>(stream);
            if (roster is null || roster.Schema != 1 || roster.Home != state.Home || roster.LedgerId != state.LedgerId || roster.Installation != state.Installation || roster.Generation != state.Generation || roster.Owner != state.Owner
                || requireComplete && !roster.Complete
                || roster.NativeOwnerPid <= 0 || string.IsNullOrEmpty(roster.NativeOwnerIdentity)
                || roster.Workers == null || roster.Workers.Length > 1024 || roster.Workers.Any(worker => worker == null || worker.Pid <= 0 || string.IsNullOrEmpty(worker.NativeIdentity)))
                throw new IOException("Managed worker roster is incomplete, malformed or bound to another controller.");
            if (LinuxProcessOwnership.Observe(roster.NativeOwnerPid, roster.NativeOwnerIdentity) == LinuxProcessOwnershipLiveness.Unknown)
                throw new IOException("Managed worker roster native owner scope is unknown.");
            if (roster.Workers.Any(worker => LinuxProcessOwnership.Observe(worker.Pid, worker.NativeIdentity) == LinuxProcessOwnershipLiveness.Unknown))
                throw new IOException("Managed worker roster child native scope is unknown.");
            return roster;
        }
        catch (JsonException ex) { throw new IOException("Managed worker roster is malformed.", ex); }
    }
    [DllImport("libc", SetLastError = true)] private static extern IntPtr opendir(string path);
    [DllImport("libc", SetLastError = true)] private static extern int dirfd(IntPtr directory);
    [DllImport("libc", SetLastError = true)] private static extern int fsync(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int closedir(IntPtr directory);
    [DllImport("libc", SetLastError = true)] private static extern IntPtr realpath(string path, IntPtr resolved);
    [DllImport("libc")] private static extern void free(IntPtr pointer);
    /// <summary>
    /// Resolves the deepest existing ancestor and re-appends the missing tail. Example: with /a/b
    /// existing, /a/b/c/d pushes d then c, resolves /a/b through realpath, and rebuilds it with c
    /// and then d.
    /// </summary>
    private static string CanonicalPath(string path)
    {
        // Resolve the longest existing parent.
        var missing = new Stack<string>();
        var existing = path;
        while (!Directory.Exists(existing) && Path.GetDirectoryName(existing) is { } parent)
        {
            missing.Push(Path.GetFileName(existing));
            existing = parent;
        }
        var canonical = existing;
        if ((OperatingSystem.IsLinux() || OperatingSystem.IsMacOS()))
        {
            // realpath with a null buffer returns memory allocated by libc, so it is released with
            // free in the finally block.
            var resolved = realpath(existing, IntPtr.Zero);
            if (resolved != IntPtr.Zero)
            {
                try { canonical = Marshal.PtrToStringUTF8(resolved) ?? existing; }
                finally { free(resolved); }
            }
        }
        while (missing.Count > 0) canonical = Path.Combine(canonical, missing.Pop());
        return canonical;
    }
    /// <summary>
    /// With no state only the in-memory hold applies, which lets a pristine home take its first
    /// launch.
    /// </summary>
    private bool AdmissionHeld(Control? state) => _activationHeld || (state is not null && (state.Closed || state.Owner != _owner || _durableOpenGeneration != state.Generation));
    private void RequireOwnedClosed(Control? state, string generation)
    {
        if (state is null || !state.Closed || state.Generation != generation || state.Owner != _owner)
            throw new IOException("Managed drain generation/owner is stale or belongs to a previous supervisor; recovery remains closed.");
    }
    /// <summary>
    /// Returns null only when both control files are absent and throws when just one exists. A
    /// state whose ledger id differs from binding's is refused unless it is the source of this
    /// owner's pending closure being retried.
    /// </summary>
    private Control? Read(Func<string> binding)
    {
        EnsurePlainPath(_home, true);
        var requiredExists = Exists(_requiredPath); var stateExists = Exists(_statePath);
        // A pristine installation has no anchor. Any anchor without state is missing/torn
        // custody, never initialization authority.
        if (!requiredExists && !stateExists) return null;
        if (!requiredExists || !stateExists) throw new IOException("Managed recovery lineage or control is missing; admission is held.");
        var required = ReadControl(_requiredPath, null); var state = ReadControl(_statePath, null);
        if (required.Installation != state.Installation) throw new IOException("Managed recovery installation changed; admission is held.");
        // Our untouched fresh scope is returned without calling binding, so early launches do not
        // need ledger identity.
        if (_freshLaunchScope is not null && required == _freshLaunchScope && state == _freshLaunchScope) return state;
        var ledger = binding();
        // Example: after a ledger change, a Close retry still reads the old state when it matches
        // _pendingClosureSource and the pending scope already carries the new ledger id.
        if (required.LedgerId != ledger || state.LedgerId != ledger)
            if (_pendingClosure is null || _pendingClosure.Owner != _owner
                || state != _pendingClosureSource
                || _pendingClosure.LedgerId != ledger
                || required != _pendingClosureSource && required != _pendingClosure)
                throw new IOException("Managed recovery controller belongs to another ledger; admission is held.");
        return state;
    }
    private static bool Exists(string path)
    {
        // Directories and reparse points at a control path are errors rather than absent; only
        // not-found results mean absent.
        try { if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw new IOException("Managed recovery control is not a plain file."); return true; }
        catch (FileNotFoundException) { return false; } catch (DirectoryNotFoundException) { return false; }
    }
    private Control ReadControl(string path, string? ledgerId)
    {
        EnsurePlainPath(path, false);
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > 8192) throw new IOException("Managed recovery control exceeds its bound.");
            var control = JsonSerializer.Deserialize<Control>(stream);
            // Installation, generation and owner must all be 32-digit hex GUIDs in N format.
            if (control is null || control.Schema != 1 || control.Home != _home || string.IsNullOrEmpty(control.LedgerId) || (ledgerId is not null && control.LedgerId != ledgerId) || !Guid.TryParseExact(control.Installation, "N", out _) || !Guid.TryParseExact(control.Generation, "N", out _) || !Guid.TryParseExact(control.Owner, "N", out _))
                throw new IOException("Managed recovery control is malformed or belongs to another scope.");
            return control;
        }
        catch (JsonException ex) { throw new IOException("Managed recovery control is torn; admission is held.", ex); }
    }
    private static void EnsurePlainPath(string path, bool directory)
    {
        // Walks every ancestor up to the root, rejecting any directory that is a link, then
        // rejects a link at the file itself.
        for (var current = new DirectoryInfo(directory ? path : Path.GetDirectoryName(path)!); current is not null; current = current.Parent!)
            if (current.LinkTarget is not null) throw new IOException("Managed recovery scope contains a directory alias.");
        if (!directory && new FileInfo(path).LinkTarget is not null) throw new IOException("Managed recovery control is a link.");
    }
    private void Publish(string path, Control control, bool overwrite)
        => PublishBytes(path, JsonSerializer.SerializeToUtf8Bytes(control), overwrite);
    /// <summary>
    /// Writes to a unique pending file, flushes it to disk with mode 0600, renames it over the
    /// target, then syncs every directory up to the root. The pending file is deleted if anything
    /// fails.
    /// </summary>
    private void PublishBytes(string path, byte[] contents, bool overwrite)
    {
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException("Managed recovery persistence requires Linux.");
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".pending";
        try
        {
            // CreateNew fails rather than reusing an existing pending file.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                stream.Write(contents); stream.Flush(true);
            }
            // Checkpoint hooks fire around the rename, letting a caller fail or observe the write
            // exactly at those points.
            _persistenceCheckpoint?.Invoke("before-rename", path);
            // With overwrite false, the move throws if the target already exists.
            File.Move(temporary, path, overwrite);
            _persistenceCheckpoint?.Invoke("after-rename", path);
            SyncDirectoryAncestry(Path.GetDirectoryName(path));
        }
        finally { try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
    /// <summary>
    /// Fsyncs all three control files and their directory chains; a missing file throws, so it is
    /// only called once all three exist.
    /// </summary>
    private void PersistExistingControl()
    {
        foreach (var path in (string[])[_requiredPath, _statePath, _rosterPath])
        {
            EnsurePlainPath(path, false);
            _persistenceCheckpoint?.Invoke("before-file-sync", path);
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                stream.Flush(true);
            SyncDirectoryAncestry(Path.GetDirectoryName(path));
        }
    }
    private void SyncDirectoryAncestry(string? directory)
    { for (var current = new DirectoryInfo(directory!); current is not null; current = current.Parent!) { _persistenceCheckpoint?.Invoke("before-directory-sync", current.FullName); SyncDirectory(current.FullName); } }
    /// <summary>
    /// opendir gives a handle whose descriptor is fsynced; closedir always runs, even after a
    /// failed fsync.
    /// </summary>
    private static void SyncDirectory(string directory)
    {
        var descriptor = opendir(directory);
        if (descriptor == IntPtr.Zero) throw new IOException("Could not open managed recovery directory for persistence.");
        try { var fd = dirfd(descriptor); if (fd < 0 || fsync(fd) != 0) throw new IOException("Could not persist managed recovery directory."); }
        finally { closedir(descriptor); }
    }
    private sealed record Control(int Schema, string Home, string LedgerId, string Installation, string Generation, string Owner, bool Closed);
    private sealed record RecordedWorker(int Pid, string NativeIdentity);
    /// <summary>
    /// LaunchSettled sits outside the positional list, so with-copies keep it and fresh captures
    /// start false.
    /// </summary>
    private sealed record CustodyRoster(int Schema, string Home, string LedgerId, string Installation, string Generation, string Owner, bool Complete, int NativeOwnerPid, string NativeOwnerIdentity, RecordedWorker[] Workers)
    { public bool LaunchSettled { get; init; } }
    internal const string ShutdownEnvironmentVariable = "VELLATOR_MANAGED_UPLOAD_SHUTDOWN_ID";
    /// <summary>
    /// Child-side watcher on standard input: end of stream means the parent is gone, and a STOP
    /// line with this id is a shutdown request. Both stop reservation admission and cancel the
    /// owner token.
    /// </summary>
    internal sealed class ChildShutdown : IAsyncDisposable
    {
        private readonly string _id;
        private readonly CancellationTokenSource _owner;
        private readonly CancellationTokenSource _reader = new();
        private int _failed;
        private int _parentLost;
        /// <summary>
        /// The read loop is started and not awaited; DisposeAsync stops it through _reader.
        /// </summary>
        internal ChildShutdown(string id, CancellationTokenSource owner) { _id = id; _owner = owner; _ = Task.Run(ReadAsync); }
        private async Task ReadAsync()
        {
            try
            {
                while (!_reader.IsCancellationRequested)
                {
                    string? line = await Console.In.ReadLineAsync(_reader.Token);
                    if (line is null) { Interlocked.Exchange(ref _parentLost, 1); DeviceUploadBudget.StopOwnedReservationAdmission(); _owner.Cancel(); return; }
                    if (string.Equals(line, "STOP " + _id, StringComparison.Ordinal)) { DeviceUploadBudget.StopOwnedReservationAdmission(); _owner.Cancel(); break; }
                }
            }
            catch (OperationCanceledException) when (_reader.IsCancellationRequested) { }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { /* cleanup owns the decision */ }
        }
        internal void MarkFailed() => Interlocked.Exchange(ref _failed, 1);
        public async ValueTask DisposeAsync()
        {
            _reader.Cancel();
            // A failed run or nonzero exit code skips cleanup waiting and the receipt, so the
            // parent never sees a success line then.
            if (Volatile.Read(ref _failed) != 0 || Environment.ExitCode != 0) return;
            DeviceUploadBudget.StopOwnedReservationAdmission();
            // Cleanup waiting is bounded by a 12-second token.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            await DeviceUploadBudget.WaitForOwnedLeaseCleanupAsync(deadline.Token).ConfigureAwait(false);
            // After losing the parent nobody reads stdout, so no receipt is written.
            if (Volatile.Read(ref _parentLost) != 0) return;
            try
            {
                // Per-invocation receipt required to mask a numerically successful child
                // return while its only owned custody threw during disposal.
                await Console.Out.WriteLineAsync(DisposalLine(_id)); await Console.Out.FlushAsync();
            }
            catch (IOException) { /* Receipt loss only preserves tombstones and restart reconciliation. */ }
        }
    }
    /// <summary>
    /// The receipt carries the same id as the STOP request, so each invocation gets its own line.
    /// </summary>
    internal static string DisposalLine(string id) => "[managed-upload-drain] disposed " + id;
    internal static ChildShutdown? ListenForParentShutdown(CancellationTokenSource cancellation)
    {
        // Returns null off Linux or when the variable is missing or not an N-format GUID, so no
        // listener starts.
        if (!OperatingSystem.IsLinux() || Environment.GetEnvironmentVariable(ShutdownEnvironmentVariable) is not string id || !Guid.TryParseExact(id, "N", out _)) return null;
        return new(id, cancellation);
    }
}
