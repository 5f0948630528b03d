/*
 * Runs one worker child process per managed folder path: a join worker started from an invite, or
 * a sync worker relaunched from a JSON manifest. The workers are tracked in a path-keyed roster
 * that a single lock guards. AddBinding writes the binding to the manifest before spawning.
 * ResumeFromManifest and RetryPendingResumes relaunch sync workers using the manifest and each
 * folder's own state files, and remember paths whose credentials are not ready for a later retry.
 * On Linux every launch passes through an upload-recovery object, and each child gets a random
 * shutdown id that it must echo on stdout before a drain succeeds. Draining writes STOP lines to
 * children's stdin and waits for clean exits; on other platforms StopAll kills process trees.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Paths;

namespace VellaTor.Agent;

/// <summary>
/// Server-managed binding supervision.
/// Spawns a join or sync worker child process per binding, persists the manifest
/// logs, and resumes from the manifest when the parent restarts. No direct local
/// commands should drive this path; the only entry points are the server control
/// session or the persisted manifest written by a previous join.
/// </summary>
sealed class ManagedBindingSupervisor
{
    /// <summary>
    /// Roster entry for one child. Mode is "join" or "sync". ShutdownId is empty off Linux, and
    /// also when a replacement spawner returns a process without redirected pipes.
    /// DisposalAcknowledged completes true only on Linux, when stdout carries the disposal line for
    /// that id. It completes false when stdout ends first or reading cannot start.
    /// </summary>
    sealed record WorkerEntry(
        Process Proc,
        string Mode,
        string BuildPath,
        ManagedBinding Binding,
        string ShutdownId,
        Task<bool> DisposalAcknowledged);

    /// <summary>A managed binding as persisted in the supervisor manifest.</summary>
    public sealed record ManagedBinding(
        string ResolvedPath,
        string ServerUrl,
        string? FolderId,
        string InviteId,
        string? UserId = null);

    /// <summary>
    /// Case-insensitive substrings that promote a child's stdout line into the supervisor log.
    /// Other stdout lines go only to the per-binding log file unless the verbose tee is on. Stderr
    /// lines are always forwarded.
    /// </summary>
    static readonly string[] SignificantChildMarkers = new[]
    {
        "fail", "error", "exception", "denied", "unreachable", "crash", "rejected",
        "[important]", "successfully joined", "starting sync", "stored e2e folder key"
    };

    // The supervisor serialises mutations, but child output, child exits, invite
    // retries and shutdown can call it from different callback/thread contexts.
    // Keep one gate as the single writer for workers, pending resumes and shutdown,
    // so restart/exit cleanup cannot lose a binding discovered by another callback.
    readonly object _gate = new();
    /// <summary>
    /// Paths held back from launching, because a credential file is still pending, upload recovery
    /// blocked launches, or a predecessor is still running. RetryPendingResumes acts only on these
    /// paths. The set is trimmed to the manifest's paths on every resume that passes the launch
    /// check.
    /// </summary>
    readonly HashSet<string> _pendingResume = new(StringComparer.Ordinal);
    readonly string _serverUrl;
    readonly string _managedHome;
    readonly string _configuredDeviceId;
    readonly string _controlSessionPath;
    /// <summary>
    /// Keyed by resolved path with ordinal comparison, so paths differing only in case are separate
    /// bindings. Entries for exited children stay until replaced or cleared, which lets
    /// CanReplaceOwnedPredecessor see how the previous worker ended.
    /// </summary>
    readonly Dictionary<string, WorkerEntry> _workers = new(StringComparer.Ordinal);
    readonly Action<string> _log;
    readonly string _manifestPath;
    readonly string _logsDir;
    /// <summary>
    /// Called with a session or device-id file path. A true result means the binding must wait and
    /// stay pending.
    /// </summary>
    readonly Func<string, bool> _requestPending;
    /// <summary>
    /// Replacement for real process creation. It receives the agent arguments, the fully merged
    /// environment and the log file name, and returns the process and its build path.
    /// </summary>
    readonly Func<IReadOnlyList<string>, IDictionary<string, string>?, string, (Process Process, string BuildPath)>? _spawnOverride;
    readonly Action<ManagedBinding>? _persistOverride;
    /// <summary>
    /// Non-null only on Linux. When present it gates every launch, owns the launched processes and
    /// decides when launching is closed or reopened.
    /// </summary>
    readonly ManagedUploadRecovery? _uploadRecovery;
    /// <summary>
    /// Set by DrainOwnedWorkersForShutdownAsync and never cleared. Once it is true, AddBinding,
    /// resume and SpawnChild refuse to launch.
    /// </summary>
    bool _stopping;
    /// <summary>
    /// Keeps a blocked resume from being logged on every retry. It is reset as soon as a resume
    /// passes the launch check.
    /// </summary>
    bool _resumeHoldReported;
    /// <summary>
    /// Optional hook awaited just before each STOP line is written to a child. It gets the child
    /// process and the drain's cancellation token.
    /// </summary>
    readonly Func<Process, CancellationToken, Task>? _beforeStopDelivery;

    /// <summary>
    /// Recovery dependencies stay explicit so Linux drain and held-admission
    /// behavior can be tested without opening Keychain or spawning workers.
    /// </summary>
    public ManagedBindingSupervisor(
        string serverUrl,
        string managedHome,
        string configuredDeviceId,
        Action<string> log,
        Func<string, bool>? requestPending = null,
        Func<IReadOnlyList<string>, IDictionary<string, string>?, string, (Process, string)>? spawnOverride = null,
        Action<ManagedBinding>? persistOverride = null,
        DeviceUploadBudget? uploadRecoveryLedger = null,
        Func<Process, CancellationToken, Task>? beforeStopDelivery = null,
        string? controlSessionPath = null)
    {
        // By default the control session file sits in the managed home; every child learns its
        // location through VELLATOR_MANAGED_CONTROL_SESSION_FILE.
        _controlSessionPath = controlSessionPath ?? Path.Combine(managedHome, "auth-session.json");
        _beforeStopDelivery = beforeStopDelivery;
        _requestPending = requestPending ?? FolderSessionPathSafety.TryRequestMaterialization;
        _spawnOverride = spawnOverride; _persistOverride = persistOverride;
        _serverUrl = serverUrl;
        _managedHome = managedHome;
        _configuredDeviceId = configuredDeviceId;
        _log = log;
        // The manifest and logs both live under the managed home. The logs folder is created up
        // front so the first child's log append has a directory to write into.
        _manifestPath = Path.Combine(managedHome, "bindings.json");
        _logsDir = Path.Combine(managedHome, "logs");
        Directory.CreateDirectory(_logsDir);
        // Upload recovery is built only on Linux, so every `_uploadRecovery?.` call elsewhere does
        // nothing. Without a supplied ledger it gets a fresh DeviceUploadBudget(1, 1L).
        if (OperatingSystem.IsLinux()) _uploadRecovery = new ManagedUploadRecovery(_managedHome, uploadRecoveryLedger ?? new DeviceUploadBudget(1, 1L), null, log);
    }

    // ---- commands -------------------------------------------------------

    /// <summary>
    /// Spawns a join worker for a new binding. The invite secret travels only on
    /// the child command line — it is never persisted in the manifest.
    /// </summary>
    public bool AddBinding(
        string inviteId,
        string inviteSecret,
        string? folderId,
        string? accountUserId,
        string authenticatedDeviceId,
        string accountAccessToken,
        string resolvedPath,
        string? wrapSecret,
        out string? error)
    {
        error = null;
        // The whole add runs under the gate, so the roster check, the manifest write and the spawn
        // cannot interleave with a resume or drain for the same path.
        lock (_gate)
        {
            if (_stopping)
            {
                error = "Managed supervisor is stopping.";
                return false;
            }
            // While upload recovery blocks launching, its IOException message becomes the caller's
            // error, with nothing persisted or spawned.
            try { _uploadRecovery?.AssertLaunchPermitted(); }
            catch (IOException ex) { error = ex.Message; return false; }
            // A live worker on this path makes the add idempotent when identities match. For
            // example, an active binding with FolderId null and a request with FolderId F are
            // compatible, so the entry is refreshed to F and no second child starts.
            if (_workers.TryGetValue(resolvedPath, out var existing) && !existing.Proc.HasExited)
            {
                var requested = new ManagedBinding(resolvedPath, _serverUrl, NullIfBlank(folderId), inviteId, NullIfBlank(accountUserId));
                if (!SameBindingIdentity(existing.Binding, requested))
                {
                    error = "A different managed binding is already active for this path.";
                    return false;
                }

                // Values already known are kept; the request only fills fields that are still
                // null.
                var refreshed = existing.Binding with
                {
                    FolderId = existing.Binding.FolderId ?? requested.FolderId,
                    UserId = existing.Binding.UserId ?? requested.UserId
                };
                try
                {
                    // The manifest is written before the roster entry changes. If persisting
                    // throws, the roster keeps the older binding and the add reports failure.
                    PersistBindingLocked(refreshed);
                    _workers[resolvedPath] = existing with { Binding = refreshed };
                    _log($"[serve] Binding already active for {resolvedPath}; treating add as idempotent.");
                    return true;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return false;
                }
            }
            // Reached when the path has no worker, or its worker has exited. On Linux an exited
            // predecessor is judged here before its slot is reused; `existing` is null when the
            // path was never seen.
            if (!CanReplaceOwnedPredecessor(existing, out error)) return false;
            try
            {
                // The device id is required and is checked before anything is persisted; the join
                // child receives it trimmed.
                if (string.IsNullOrWhiteSpace(authenticatedDeviceId))
                {
                    error = "The managed agent session has no authenticated device id.";
                    return false;
                }
                // Join environment: user id, access token and wrap secret are added only when
                // non-blank, while the invite secret is always set.
                var env = new Dictionary<string, string>
                {
                    ["VELLATOR_DEVICE_ID"] = authenticatedDeviceId.Trim()
                };
                if (!string.IsNullOrWhiteSpace(accountUserId)) env["VELLATOR_JOINING_USER_ID"] = accountUserId!;
                if (!string.IsNullOrWhiteSpace(accountAccessToken)) env["VELLATOR_JOINING_ACCESS_TOKEN"] = accountAccessToken;
                if (!string.IsNullOrWhiteSpace(wrapSecret)) env["VELLATOR_FOLDER_WRAP_SECRET"] = wrapSecret!;
                env["VELLATOR_INVITE_SECRET"] = inviteSecret;

                var binding = new ManagedBinding(
                    resolvedPath, _serverUrl, NullIfBlank(folderId), inviteId, NullIfBlank(accountUserId));

                // Persisting before spawning means a parent restart still sees this path in the
                // manifest. If the spawn throws, that manifest entry stays and the caller gets the
                // error.
                PersistBindingLocked(binding);
                // The invite secret is passed only in the child's environment ("-" stands in its
                // argument), so the process list never shows it. It is left out of the persisted binding.
                var (proc, build, shutdownId, disposal) = SpawnChild(
                    new[] { "join", inviteId, "-", _serverUrl, resolvedPath },
                    env,
                    SafeLogName(resolvedPath));
                // Replaces any exited predecessor's entry for this path.
                _workers[resolvedPath] = new WorkerEntry(proc, "join", build, binding, shutdownId, disposal);
                _log($"[serve] Spawned join worker pid={proc.Id} for {resolvedPath}.");
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Re-attempts resume only for bindings whose session file materialised since
    /// startup. This keeps a not-yet-approved trusted-device sync held without
    /// spawning a doomed unauthenticated child on every poll.
    /// </summary>
    public void RetryPendingResumes()
    {
        // Takes the gate around ResumeFromManifest, which takes it again. Monitor locks are
        // reentrant on one thread, so this cannot deadlock, and here the manifest is also read
        // under the gate.
        lock (_gate)
        {
            if (_pendingResume.Count > 0) ResumeFromManifest(pendingOnly: true);
        }
    }

    /// <summary>
    /// Resumes sync workers for every binding in the manifest whose worker is not
    /// already running. Intended to be called once from the parent's serve loop.
    /// </summary>
    public void ResumeFromManifest()
    {
        ResumeFromManifest(pendingOnly: false);
    }

    /// <summary>
    /// With pendingOnly, only paths already in _pendingResume are launched. The manifest is read
    /// outside the gate and the roster work happens inside it.
    /// </summary>
    void ResumeFromManifest(bool pendingOnly)
    {
        List<ManagedBinding> manifest;
        try
        {
            manifest = LoadManifest();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // LoadManifest wraps read, access and parse failures as IOException. The resume is
            // then skipped and the file left untouched.
            _log($"[serve] Cannot read managed binding manifest; preserving it and skipping resume: {ex.Message}");
            return;
        }
        // A missing manifest loads as an empty list and ends the resume here.
        if (manifest.Count == 0) return;
        if (!pendingOnly) _log($"[serve] Resuming {manifest.Count} persisted binding(s).");

        lock (_gate)
        {
            // Checked under the gate, because shutdown sets the flag under the same gate.
            if (_stopping) return;
            try { _uploadRecovery?.AssertLaunchPermitted(); }
            catch (IOException ex)
            {
                // While launching is blocked, every manifest path becomes pending, so
                // RetryPendingResumes reattempts all of them. The hold is logged once until a
                // later check passes.
                foreach (var held in manifest) _pendingResume.Add(held.ResolvedPath);
                if (!_resumeHoldReported)
                {
                    _resumeHoldReported = true;
                    _log($"[serve] Managed upload recovery inhibits resume; will retry: {ex.Message}");
                }
                return;
            }
            _resumeHoldReported = false;
            // Drops pending paths that are no longer in the manifest, so a removed binding is
            // never retried.
            _pendingResume.IntersectWith(manifest.Select(binding => binding.ResolvedPath));

            foreach (var binding in manifest)
            {
                // In pending-only mode, a binding that is not waiting is skipped even if its
                // worker has exited.
                if (pendingOnly && !_pendingResume.Contains(binding.ResolvedPath)) continue;
                if (!string.IsNullOrWhiteSpace(binding.ResolvedPath))
                {
                    var statePath = Path.Combine(binding.ResolvedPath, ".vellator", "state", "auth-session.json");
                    var deviceIdPath = Path.Combine(binding.ResolvedPath, ".vellator", "state", "device-id");
                    // A pending session file (or, failing that check, a pending device-id file)
                    // keeps the path pending with no child started. This runs before the
                    // folder-existence check.
                    if (_requestPending(statePath) || _requestPending(deviceIdPath))
                    {
                        _pendingResume.Add(binding.ResolvedPath);
                        continue;
                    }
                }
                // A blank path or missing folder is dropped from pending and skipped, but its
                // manifest entry is kept.
                if (string.IsNullOrWhiteSpace(binding.ResolvedPath) || !Directory.Exists(binding.ResolvedPath))
                {
                    _pendingResume.Remove(binding.ResolvedPath);
                    _log($"[serve] Skipping resume for missing path {binding.ResolvedPath}.");
                    continue;
                }
                // A live worker needs nothing launched, so the path just leaves the pending set.
                if (_workers.TryGetValue(binding.ResolvedPath, out var existing) && !existing.Proc.HasExited)
                {
                    _pendingResume.Remove(binding.ResolvedPath);
                    continue;
                }
                // Only on Linux can this refuse: a running predecessor keeps the path pending. An
                // exited one is accepted, with a notice when it ended without acknowledgement.
                if (!CanReplaceOwnedPredecessor(existing, out var predecessorError))
                {
                    _pendingResume.Add(binding.ResolvedPath);
                    _log($"[serve] Retaining unresolved predecessor for {binding.ResolvedPath}: {predecessorError}");
                    continue;
                }

                try
                {
                    var resume = TryReadResumeCredentials(binding.ResolvedPath);
                    var resumeToken = resume.Token;
                    var resumeDeviceId = resume.DeviceId;
                    // A concurrent rotation can replace both files between our reads.
                    // Re-read once before concluding that persisted credentials are absent.
                    if (string.IsNullOrWhiteSpace(resumeToken) && !_requestPending(Path.Combine(binding.ResolvedPath, ".vellator", "state", "auth-session.json")))
                    {
                        // The retry replaces both values together, so the token and device id
                        // always come from the same pass.
                        var retry = TryReadResumeCredentials(binding.ResolvedPath);
                        resumeToken = retry.Token;
                        resumeDeviceId = retry.DeviceId;
                    }
                    // Both a token and a persisted user id are required. A manifest entry without
                    // a user id is never resumed here.
                    if (string.IsNullOrWhiteSpace(resumeToken) || string.IsNullOrWhiteSpace(binding.UserId))
                    {
                        // Missing credentials keep the path pending only while the session file
                        // itself is still pending. Otherwise the path leaves the retry set but
                        // stays in the manifest.
                        if (_requestPending(Path.Combine(binding.ResolvedPath, ".vellator", "state", "auth-session.json")))
                            _pendingResume.Add(binding.ResolvedPath);
                        else
                            _pendingResume.Remove(binding.ResolvedPath);
                        _log($"[serve] Cannot resume {binding.ResolvedPath}: missing persisted session/user id; skipping.");
                        continue;
                    }
                    // The sync child gets the persisted token and user id. The folder id and
                    // device id are added only when known, and the device id comes from the
                    // folder's own state files.
                    var env = new Dictionary<string, string>
                    {
                        ["VELLATOR_SKIP_BOOTSTRAP"] = "1",
                        ["VELLATOR_TOKEN"] = resumeToken,
                        ["VELLATOR_USER_ID"] = binding.UserId,
                    };
                    if (!string.IsNullOrWhiteSpace(binding.FolderId)) env["VELLATOR_FOLDER_ID"] = binding.FolderId;
                    if (!string.IsNullOrWhiteSpace(resumeDeviceId)) env["VELLATOR_DEVICE_ID"] = resumeDeviceId!;
                    var (proc, build, shutdownId, disposal) = SpawnChild(
                        new[] { "sync", binding.ResolvedPath, binding.ServerUrl },
                        env,
                        SafeLogName(binding.ResolvedPath));
                    // Overwrites any exited entry for this path, and a successful launch clears
                    // the pending flag.
                    _workers[binding.ResolvedPath] = new WorkerEntry(proc, "sync", build, binding, shutdownId, disposal);
                    _pendingResume.Remove(binding.ResolvedPath);
                    _log($"[serve] Resumed sync worker pid={proc.Id} for {binding.ResolvedPath}.");
                }
                catch (Exception ex)
                {
                    // A spawn failure is only logged and the pending set is left as it was. A path
                    // that was already pending keeps being retried; one that was not is not added.
                    _log($"[serve] Failed to resume {binding.ResolvedPath}: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Replacement is always allowed without upload recovery or without a previous entry, and a
    /// still-running predecessor always blocks it. An exited predecessor is allowed in every case,
    /// but passes silently only with exit code 0 and an acknowledgement already completed true.
    /// Anything else is logged and sent as a telemetry notice first.
    /// </summary>
    bool CanReplaceOwnedPredecessor(WorkerEntry? existing, out string? error)
    {
        error = null;
        if (_uploadRecovery is null || existing is null) return true;
        if (!existing.Proc.HasExited)
        {
            error = "Owned predecessor is still running; admission is held.";
            return false;
        }
        if (existing.Proc.ExitCode == 0 && existing.DisposalAcknowledged.IsCompletedSuccessfully && existing.DisposalAcknowledged.Result)
            return true;
        var code = existing.Proc.ExitCode;
        _log($"[serve] Managed worker for {existing.Binding.ResolvedPath} exited (code {code}) without upload disposal acknowledgement; replacing it.");
        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
            $"Managed sync worker exited without upload disposal acknowledgement (exit code {code}); replacing it.",
            "managed-supervisor", "managed-worker-unacknowledged-exit");
        return true;
    }

    /// <summary>
    /// Closes upload recovery over a snapshot of the roster under the gate, then drains outside the
    /// gate so awaiting never holds the lock. It then retakes the gate and requires three things:
    /// the same closed generation, no roster entry outside the snapshot, and every snapshot process
    /// exited. Any mismatch throws IOException. The receipt carries the generation that
    /// ResumeAfterUploadRecovery needs.
    /// </summary>
    internal async Task<OwnedDrainReceipt> CloseAndDrainForUploadRecoveryAsync(CancellationToken cancellationToken)
    {
        WorkerEntry[] owned;
        string generation;
        lock (_gate)
        {
            if (_uploadRecovery is null) throw new PlatformNotSupportedException("Managed upload recovery requires Linux.");
            owned = _workers.Values.ToArray();
            // Close returns a generation string identifying this closure; it is checked again
            // after the drain.
            generation = _uploadRecovery.Close(owned.Select(worker => worker.Proc));
        }

        await DrainOwnedAsync(owned, cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            _uploadRecovery!.AssertClosedOwnedGeneration(generation);
            // Contains uses record value equality, so an entry added or changed during the drain
            // fails the check.
            if (_workers.Values.Any(worker => !owned.Contains(worker))) throw new IOException("Managed worker roster changed during drain.");
            foreach (var worker in owned)
            {
                if (!worker.Proc.HasExited) throw new IOException("Owned worker exit could not be verified.");
            }
            return new OwnedDrainReceipt(this, generation);
        }
    }

    /// <summary>
    /// Sends STOP plus each worker's shutdown id, one worker at a time, then verifies all of them.
    /// Workers that had already exited are skipped in the first pass but still verified in the
    /// second, so an earlier unacknowledged exit fails the drain.
    /// </summary>
    async Task DrainOwnedAsync(WorkerEntry[] owned, CancellationToken cancellationToken)
    {
        foreach (var worker in owned)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (worker.Proc.HasExited) continue;
            // A live worker without a shutdown id or a redirected stdin cannot be asked to stop,
            // so the drain throws and recovery stays closed.
            if (worker.ShutdownId.Length == 0 || !HasPrivatePipes(worker.Proc, output: false))
                throw new IOException("An owned legacy worker has no graceful drain channel; recovery remains closed.");
            if (_beforeStopDelivery is not null)
                await _beforeStopDelivery(worker.Proc, cancellationToken).ConfigureAwait(false);
            try
            {
                await worker.Proc.StandardInput.WriteLineAsync(("STOP " + worker.ShutdownId).AsMemory(), cancellationToken);
                await worker.Proc.StandardInput.FlushAsync(cancellationToken);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
            {
                // If writing to the pipe fails, the code waits for that worker's exit and
                // acknowledgement at once; this throws unless the worker ended cleanly.
                await VerifyOwnedExitAsync(worker, cancellationToken).ConfigureAwait(false);
            }
        }
        // Every snapshot worker must show exit code 0 and a true acknowledgement, including those
        // that exited before the drain began.
        foreach (var worker in owned) await VerifyOwnedExitAsync(worker, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Waits for the exit, then awaits the acknowledgement. The stdout handler settles it false at
    /// end of stream, so this wait finishes once output closes. Cancellation surfaces as
    /// OperationCanceledException.
    /// </summary>
    static async Task VerifyOwnedExitAsync(WorkerEntry worker, CancellationToken cancellationToken)
    {
        await worker.Proc.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        if (worker.Proc.HasExited && worker.Proc.ExitCode == 0
            && await worker.DisposalAcknowledged.WaitAsync(cancellationToken).ConfigureAwait(false)) return;
        throw new IOException("Owned worker exit lacks successful upload disposal acknowledgement.");
    }

    /// <summary>
    /// Marks the supervisor as stopping for good, then drains a roster snapshot. On success, upload
    /// recovery records a completed shutdown and the roster is emptied. On any failure, a notice is
    /// captured, recovery is closed over the same processes and the exception is rethrown. Off
    /// Linux, children have no shutdown id, so any live worker makes this drain throw.
    /// </summary>
    internal async Task DrainOwnedWorkersForShutdownAsync(CancellationToken cancellationToken)
    {
        WorkerEntry[] owned;
        lock (_gate)
        {
            _stopping = true;
            owned = _workers.Values.ToArray();
        }
        try
        {
            await DrainOwnedAsync(owned, cancellationToken).ConfigureAwait(false);
            lock (_gate)
            {
                _uploadRecovery?.CompleteSuccessfulShutdown(owned.Select(worker => worker.Proc));
                _workers.Clear();
            }
        }
        catch (Exception ex)
        {
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                $"Managed shutdown drain unresolved: {ex.GetType().Name}: {ex.Message}",
                "managed-supervisor", "managed-shutdown-drain-unresolved");
            lock (_gate) _uploadRecovery?.Close(owned.Select(worker => worker.Proc));
            throw;
        }
    }

    /// <summary>Reopen only the exact unchanged roster named by a drain receipt.</summary>
    internal void ResumeAfterUploadRecovery(OwnedDrainReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        lock (_gate)
        {
            // The receipt must come from this instance. Then every roster entry, not only those
            // named in the receipt, needs exit code 0 and a true acknowledgement before the
            // generation reopens.
            if (!ReferenceEquals(receipt.Owner, this)) throw new IOException("Drain receipt belongs to another supervisor.");
            if (_workers.Values.Any(worker => !worker.Proc.HasExited || worker.Proc.ExitCode != 0
                || !worker.DisposalAcknowledged.IsCompletedSuccessfully || !worker.DisposalAcknowledged.Result))
                throw new IOException("Owned workers remain live or lack successful disposal acknowledgement.");
            _uploadRecovery!.Reopen(receipt.Generation);
            // Clearing leaves no predecessor entries, so the next resume treats every manifest
            // path as free.
            _workers.Clear();
        }
    }

    /// <summary>
    /// Always false off Linux, where no upload recovery exists.
    /// </summary>
    internal bool UploadRecoveryClosed => _uploadRecovery?.IsClosed ?? false;

    /// <summary>Operator stream cutoff; Linux owned destruction must use <see cref="CloseAndDrainForUploadRecoveryAsync(CancellationToken)"/>.</summary>
    public void StopAll()
    {
        // Killing gives no disposal acknowledgement, so on Linux this path is refused outright.
        if (OperatingSystem.IsLinux())
            throw new InvalidOperationException("Linux managed shutdown must use the awaited owned drain; force-stop is not disposal proof.");
        lock (_gate)
        {
            foreach (var (path, entry) in _workers)
            {
                try
                {
                    // Kills the whole process tree of live workers. Failures are logged per path
                    // so one failure does not stop the rest, and the roster is cleared regardless.
                    if (!entry.Proc.HasExited) { entry.Proc.Kill(entireProcessTree: true); }
                }
                catch (Exception ex)
                {
                    _log($"[serve] Could not stop worker for {path}: {ex.Message}");
                }
            }
            _workers.Clear();
        }
    }

    public System.Collections.Generic.IReadOnlyList<LifecycleDiagnostic.BindingSnapshot> GetBindingSnapshots()
    {
        // Built under the gate. Pid is null for exited workers, and errors reading process state
        // are swallowed so one bad entry cannot fail the snapshot.
        lock (_gate)
        {
            var result = new System.Collections.Generic.List<LifecycleDiagnostic.BindingSnapshot>(_workers.Count);
            foreach (var (path, entry) in _workers)
            {
                int? pid = null;
                try { if (!entry.Proc.HasExited) pid = entry.Proc.Id; } catch { }
                result.Add(new LifecycleDiagnostic.BindingSnapshot(
                    path,
                    pid,
                    entry.Mode,
                    entry.BuildPath));
            }
            return result;
        }
    }

    /// <summary>
    /// Creates a managed child and returns the process together with its
    /// runtime build/entry path for diagnostics.
    /// </summary>
    (Process Process, string BuildPath, string ShutdownId, Task<bool> DisposalAcknowledged) SpawnChild(
        IReadOnlyList<string> agentArgs,
        IDictionary<string, string>? extraEnv,
        string logName)
    {
        // Callers already hold the gate. On Linux the launch runs inside RunOwnedLaunch, which is
        // given a selector that picks the process out of the result.
        if (_stopping) throw new IOException("Managed supervisor is stopping.");
        if (_uploadRecovery is not null)
            return _uploadRecovery.RunOwnedLaunch(() => SpawnChildCore(agentArgs, extraEnv, logName), result => result.Process);
        return SpawnChildCore(agentArgs, extraEnv, logName);
    }

    /// <summary>
    /// True when stdin is redirected and, if output is requested, stdout too. An
    /// InvalidOperationException from StartInfo counts as no pipes.
    /// </summary>
    static bool HasPrivatePipes(Process process, bool output)
    {
        try { return process.StartInfo.RedirectStandardInput && (!output || process.StartInfo.RedirectStandardOutput); }
        catch (InvalidOperationException) { return false; }
    }

    // A launcher app host has two observable conventions: `dotnet` supplies the
    // entry assembly in ProcessPath, while native AOT supplies the app host
    // itself. Keep both working, but make the composition seam fail before it
    // can pass the agent executable as its own managed assembly argument.
    internal static string ConfigureWorkerInvocation(
        ProcessStartInfo startInfo,
        string? processPath,
        string? entryAssemblyPath,
        string? dotnetHostPath)
    {
        // When the current process is the agent app host, the child launches that host directly
        // and it becomes the build path. Otherwise the child runs through DOTNET_HOST_PATH or
        // plain "dotnet", with the entry assembly as first argument. An empty entry assembly path
        // throws before any process starts.
        if (AgentProcessInvocation.IsAgentAppHost(processPath))
        {
            startInfo.FileName = processPath!;
            return processPath!;
        }

        if (string.IsNullOrWhiteSpace(entryAssemblyPath))
            throw new InvalidOperationException("The managed agent entry assembly is unavailable.");
        startInfo.FileName = string.IsNullOrWhiteSpace(dotnetHostPath) ? "dotnet" : dotnetHostPath;
        // Added before SpawnChildCore appends the agent arguments, so the assembly stays the first
        // argument.
        startInfo.ArgumentList.Add(entryAssemblyPath);
        return entryAssemblyPath;
    }

    (Process Process, string BuildPath, string ShutdownId, Task<bool> DisposalAcknowledged) SpawnChildCore(
        IReadOnlyList<string> agentArgs,
        IDictionary<string, string>? extraEnv,
        string logName)
    {
        // Copies the caller's dictionary, so the keys set below never change what the caller
        // passed in.
        extraEnv = extraEnv is null
            ? new Dictionary<string, string>()
            : new Dictionary<string, string>(extraEnv);
        // Every child gets these three keys, and they override caller entries with the same names.
        extraEnv["VELLATOR_E2E_ENABLED"] = "1";
        extraEnv["VELLATOR_MANAGED_HOME"] = _managedHome;
        extraEnv["VELLATOR_MANAGED_CONTROL_SESSION_FILE"] = _controlSessionPath;
        // A fresh 32-hex-digit GUID per Linux launch. A disposal line counts only when it carries
        // the child's own id, so one worker's output cannot acknowledge another.
        var shutdownId = OperatingSystem.IsLinux() ? Guid.NewGuid().ToString("N") : "";
        // RunContinuationsAsynchronously keeps awaiting drain code from running inline on the
        // output callback that completes this task.
        var disposed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (_spawnOverride is not null)
        {
            var overrideEnv = new Dictionary<string, string>();
            if (extraEnv is not null)
                foreach (var (key, value) in extraEnv) overrideEnv[key] = value;
            if (OperatingSystem.IsLinux()) overrideEnv["VELLATOR_MANAGED_UPLOAD_SHUTDOWN_ID"] = shutdownId;
            var result = _spawnOverride(agentArgs, overrideEnv, logName);
            // A replacement process without redirected stdin and stdout gets no shutdown id and a
            // permanent false acknowledgement. On Linux, a drain therefore fails on it if it is
            // still running.
            if (!OperatingSystem.IsLinux() || !HasPrivatePipes(result.Process, output: true))
                return (result.Process, result.BuildPath, "", Task.FromResult(false));
            // For replacement processes only stdout is watched, and no log file is written.
            result.Process.OutputDataReceived += (_, e) =>
            {
                if (e.Data is null) disposed.TrySetResult(false);
                else if (string.Equals(e.Data, ManagedUploadRecovery.DisposalLine(shutdownId), StringComparison.Ordinal)) disposed.TrySetResult(true);
            };
            try { result.Process.BeginOutputReadLine(); } catch (InvalidOperationException) { disposed.TrySetResult(false); }
            return (result.Process, result.BuildPath, shutdownId, disposed.Task);
        }
        // Stdin is redirected only on Linux, the only platform that drains through STOP lines.
        // Stdout and stderr are always captured for logging and acknowledgement.
        var psi = new ProcessStartInfo
        {
            WorkingDirectory = _managedHome,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = OperatingSystem.IsLinux()
        };
        if (OperatingSystem.IsLinux()) psi.Environment["VELLATOR_MANAGED_UPLOAD_SHUTDOWN_ID"] = shutdownId;
        var buildPath = ConfigureWorkerInvocation(
            psi,
            Environment.ProcessPath,
            System.Reflection.Assembly.GetEntryAssembly()?.Location ?? string.Empty,
            Environment.GetEnvironmentVariable("DOTNET_HOST_PATH"));
        foreach (var arg in agentArgs) psi.ArgumentList.Add(arg);
        // Never let an ambient VellaTor identity or role hint leak into a
        // managed child. The supervisor's managed home is the authority.
        psi.Environment.Remove("VELLATOR_DEVICE_ID");
        psi.Environment.Remove("VELLATOR_SESSION_FILE");
        psi.Environment.Remove("VELLATOR_FOLDER_ID");
        psi.Environment.Remove("VELLATOR_TOKEN");
        psi.Environment.Remove("VELLATOR_FOLDER_ROLE");
        psi.Environment.Remove("VELLATOR_FOLDER_ROLE_PATH");
        // Caller values are applied after the removals, so explicitly passed keys survive, such as
        // the join's VELLATOR_DEVICE_ID or the resume's VELLATOR_TOKEN.
        if (extraEnv is not null)
        {
            foreach (var (key, value) in extraEnv)
            {
                psi.Environment[key] = value;
            }
        }

        // The file name depends only on the path, so a resumed sync worker appends to the same
        // file as the join before it.
        var logPath = Path.Combine(_logsDir, logName);
        var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // Stdout and stderr callbacks can run on different threads; this lock keeps their appends
        // to one file from overlapping.
        var logGate = new object();
        var prefix = $"[child:{Path.GetFileNameWithoutExtension(logName)}] ";
        // Child stdout/stderr carries outcome-bearing agent output. File logging
        // remains always on; polling lifecycle decorations stay file-only unless
        // the developer explicitly asks for a verbose live tee.
        var verboseTee = string.Equals(
            Environment.GetEnvironmentVariable("VELLATOR_MANAGED_VERBOSE_CHILD_LOGS"), "1",
            StringComparison.Ordinal);
        // Null marks the end of a stream, and only stdout's end settles the acknowledgement, as
        // false unless it was already true. Every non-null line is appended to the log file. It
        // also reaches the supervisor log when the tee is verbose, when it comes from stderr, or
        // when it matches a marker.
        void Handle(string? line, bool isError)
        {
            if (line is null)
            {
                if (!isError) disposed.TrySetResult(false);
                return;
            }
            // Exact ordinal match against this child's disposal line; the line is still logged
            // afterwards.
            if (OperatingSystem.IsLinux() && !isError
                && string.Equals(line, ManagedUploadRecovery.DisposalLine(shutdownId), StringComparison.Ordinal))
                disposed.TrySetResult(true);
            lock (logGate)
            {
                File.AppendAllText(logPath, line + Environment.NewLine);
            }
            if (verboseTee || isError || IsSignificantChildLine(line)) _log(prefix + line);
        }
        process.OutputDataReceived += (_, e) => Handle(e.Data, isError: false);
        process.ErrorDataReceived += (_, e) => Handle(e.Data, isError: true);
        // Both a false return and exceptions from Start reach the callers' catch blocks before any
        // output reading begins.
        if (!process.Start()) throw new IOException("Managed worker did not start.");
        try
        {
            // If reading cannot begin, the acknowledgement is settled false so a later drain does
            // not wait on it forever.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }
        catch (InvalidOperationException) { disposed.TrySetResult(false); }
        return (process, buildPath, shutdownId, disposed.Task);
    }

    // ---- manifest -------------------------------------------------------

    List<ManagedBinding> LoadManifest()
    {
        // A missing file or folder means no bindings. Any other read, access or parse failure,
        // including a JSON null, is rethrown as IOException naming the manifest path.
        try
        {
            var json = File.ReadAllText(_manifestPath);
            return JsonSerializer.Deserialize<List<ManagedBinding>>(
                       json,
                       new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? throw new JsonException("Managed binding manifest contains no binding list.");
        }
        catch (FileNotFoundException) { return new List<ManagedBinding>(); }
        catch (DirectoryNotFoundException) { return new List<ManagedBinding>(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new IOException($"Managed binding manifest could not be read: {_manifestPath}", ex);
        }
    }

    /// <summary>
    /// Read-modify-write of the whole manifest under the caller's lock. It removes every entry with
    /// the same path (ordinal), then appends the new one, leaving exactly one entry for that path.
    /// An unreadable manifest throws before anything is written.
    /// </summary>
    void PersistBindingLocked(ManagedBinding binding)
    {
        if (_persistOverride is not null) { _persistOverride(binding); return; }
        var manifest = LoadManifest();
        manifest.RemoveAll(b => string.Equals(b.ResolvedPath, binding.ResolvedPath, StringComparison.Ordinal));
        manifest.Add(binding);
        // Atomic replace: never expose a half-written manifest to a concurrently
        // exiting worker or the next parent startup.
        var tmp = _manifestPath + ".tmp-" + Path.GetRandomFileName();
        File.WriteAllText(tmp, JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
        // If writing the temporary file throws, the existing manifest is left unchanged.
        File.Move(tmp, _manifestPath, overwrite: true);
    }

    /// <summary>
    /// Every character that is not a letter or digit becomes '_', outer underscores are trimmed,
    /// and only the last 80 characters are kept. For example, "/home/a/My Docs" becomes
    /// "_home_a_My_Docs", then "home_a_My_Docs.log". An empty stem falls back to "binding.log".
    /// </summary>
    static string SafeLogName(string resolvedPath)
    {
        var sb = new StringBuilder(resolvedPath.Length);
        foreach (var ch in resolvedPath)
        {
            sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
        }
        var stem = sb.ToString().Trim('_');
        if (stem.Length > 80) stem = stem[^80..];
        return (stem.Length == 0 ? "binding" : stem) + ".log";
    }

    static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Path, server URL and invite id must match exactly. Folder and user ids only need to agree
    /// when both sides have one, so null versus F passes but F versus G fails.
    /// </summary>
    static bool SameBindingIdentity(ManagedBinding active, ManagedBinding incoming)
    {
        // A local duplicate intentionally omits optional enrollment metadata;
        // a non-empty disagreement on those optional fields is not idempotent.
        return string.Equals(active.ResolvedPath, incoming.ResolvedPath, StringComparison.Ordinal)
               && string.Equals(active.ServerUrl, incoming.ServerUrl, StringComparison.Ordinal)
               && string.Equals(active.InviteId, incoming.InviteId, StringComparison.Ordinal)
               && CompatibleOptionalIdentity(active.FolderId, incoming.FolderId)
               && CompatibleOptionalIdentity(active.UserId, incoming.UserId);
    }

    static bool CompatibleOptionalIdentity(string? active, string? incoming)
        => string.IsNullOrWhiteSpace(active) || string.IsNullOrWhiteSpace(incoming)
           || string.Equals(active, incoming, StringComparison.Ordinal);

    /// <summary>
    /// Linear scan; one marker anywhere in the line is enough.
    /// </summary>
    static bool IsSignificantChildLine(string line)
    {
        foreach (var marker in SignificantChildMarkers)
        {
            if (line.Contains(marker, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Only these two fields are read from the folder's session JSON. Names match
    /// case-insensitively and other properties are ignored.
    /// </summary>
    sealed record ResumeSession(string? AccessToken, string? DeviceId);

    /// <summary>
    /// Proof of a completed drain, holding the supervisor that produced it and the closed
    /// generation. ResumeAfterUploadRecovery rejects a receipt from another instance.
    /// </summary>
    internal sealed class OwnedDrainReceipt
    {
        internal readonly ManagedBindingSupervisor Owner;
        internal readonly string Generation;
        internal OwnedDrainReceipt(ManagedBindingSupervisor owner, string generation)
        {
            Owner = owner; Generation = generation;
        }
    }

    /// <summary>
    /// The token and device id come from the session file, then a non-blank device-id file
    /// overrides the device id. Any failure, including malformed JSON, yields (null, null), which
    /// the caller treats as missing credentials.
    /// </summary>
    static (string? Token, string? DeviceId) TryReadResumeCredentials(string resolvedPath)
    {
        // The control Keychain remains authoritative; materialised session and
        // logical device-id files are recovery inputs for ownership migration.
        // Read each atomically— two independent reads could otherwise mix an old
        // credential with a new rotation's identity.
        try
        {
            var state = Path.Combine(resolvedPath, ".vellator", "state");
            var sessionPath = Path.Combine(state, "auth-session.json");
            string? token = null, device = null;
            if (FolderSessionPathSafety.TryReadTextFile(sessionPath, out var rawSession))
            {
                var session = JsonSerializer.Deserialize<ResumeSession>(rawSession, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                token = NullIfBlank(session?.AccessToken);
                device = NullIfBlank(session?.DeviceId);
            }
            var devicePath = Path.Combine(state, "device-id");
            if (FolderSessionPathSafety.TryReadTextFile(devicePath, out var rawDevice))
            {
                // Trimmed, so a trailing newline in the file does not end up in the child's
                // environment.
                var d = NullIfBlank(rawDevice.Trim());
                if (d is not null) device = d;
            }
            return (token, device);
        }
        catch { return (null, null); }
    }
}
