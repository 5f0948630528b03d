/*
 * Coordinates desktop batch sends of two to one hundred files, backed by a journal store. It
 * covers submitting, resuming, recalling, stopping observation, automatic recovery and cleanup of
 * expired payloads. Submit, resume, recall and recover build or load an operation snapshot and
 * pass it to ExecuteAsync on a thread-pool task. Stop, recall and cleanup write the journal
 * through store leases while holding the single-permit _commands semaphore. In-memory state is
 * guarded by _gate: the active run, planned and pending-cancel ids, the fence revision and
 * per-operation observation stops. A stop revision is captured before work starts, so a stop
 * recorded after that capture makes later recall or run steps treat the operation as stopped.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

internal sealed partial class DesktopBatchSendCoordinator : IDisposable
{
    /// <summary>
    /// One permit: stop persistence, the journal write in recall and payload cleanup wait here, so
    /// these lease-based writes never run at the same time.
    /// </summary>
    private readonly SemaphoreSlim _commands = new(1, 1);
    private readonly object _gate = new();
    private readonly BatchSendJournalStore _store;
    private readonly Func<BatchSendOperationSnapshot, CancellationToken, Action<CancellationToken>, Task<BatchSendRuntime>> _runtime;
    /// <summary>
    /// Answers whether an owner and generation pair is still current; it is checked before
    /// mutations and inside lease predicates, so work for a superseded generation is abandoned.
    /// </summary>
    private readonly Func<BatchSendOwner, long, bool> _isCurrent;
    private readonly Func<BatchSendOperationSnapshot, IBatchPayloadProvider>? _localPayload;
    private readonly Func<string, bool> _admission;
    /// <summary>
    /// Identity of the running operation; StopAsync cancels this source only when operation id,
    /// owner and generation all match, while Cancel, Fence and Dispose cancel it directly.
    /// </summary>
    private CancellationTokenSource? _active;
    /// <summary>
    /// Set by Cancel when it cancels the active run, and cleared by Fence before Fence cancels the
    /// run itself.
    /// </summary>
    private bool _cancelIntent;
    private string? _activeOperationId;
    private BatchSendOwner? _activeOwner;
    private long _activeGeneration;
    /// <summary>
    /// Bumped by Fence. StopAsync captures it, and the lease predicate in PersistStopAsync requires
    /// it unchanged, so a fence between the two abandons the Paused write.
    /// </summary>
    private long _fenceRevision;
    private bool _disposed;
    /// <summary>
    /// Revision counts stop requests and Pending counts stop writes still in flight;
    /// PruneObservationStops drops an entry once Pending is zero and the generation is no longer
    /// current or the operation is terminal.
    /// </summary>
    private readonly Dictionary<ObservationKey, ObservationStop> _observationStops = [];
    /// <summary>
    /// Ids that SubmitAsync has registered but whose call has not yet finished; Cancel records a
    /// cancellation for such ids in _pendingCancellation, and both sets are cleared in
    /// SubmitAsync's finally block.
    /// </summary>
    private readonly HashSet<string> _plannedOperations = new(StringComparer.Ordinal);
    private readonly HashSet<string> _pendingCancellation = new(StringComparer.Ordinal);
    private readonly Action<string, string[]?> _trace;

    internal event Action<BatchSendOperationSnapshot>? Updated;
    internal event Action<BatchSendOperationSnapshot, UploadByteProgress>? ProgressChanged;

    internal DesktopBatchSendCoordinator(BatchSendJournalStore store,
        Func<BatchSendOperationSnapshot, CancellationToken, Action<CancellationToken>, Task<BatchSendRuntime>> runtime,
        Func<BatchSendOwner, long, bool> isCurrent, Func<BatchSendOperationSnapshot, IBatchPayloadProvider>? localPayload = null,
        Func<string, bool>? admission = null, Action<string, string[]?>? trace = null)
    {
        // The default sink sends lines without a fingerprint to DiagLog.Step and lines with one to
        // DiagLog.Notice together with the fingerprint array.
        _trace = trace ?? ((line, fingerprint) => {
            if (fingerprint is null) DiagLog.Step("BATCH-SEND", line);
            else DiagLog.Notice("BATCH-SEND", line, fingerprint);
        });
        _store = store;
        _runtime = runtime;
        _isCurrent = isCurrent;
        _localPayload = localPayload;
        // The default admission uses the own-send flag for the "own-device" route and the contact
        // flag for every other route.
        _admission = admission ?? (route => route == "own-device" ? FeatureFlags.DesktopBatchOwnSend : FeatureFlags.DesktopBatchContactSend);
    }

    internal IReadOnlyList<BatchSendOperationSnapshot> ForOwner(BatchSendOwner owner) => _store.ForOwner(owner);

    internal async Task<BatchSendOperationSnapshot> SubmitAsync(BatchSendOwner owner, long generation, long draftRevision,
        IReadOnlyList<SendFileDraftItem> files, BatchSendDestination destination, string? note, Action<BatchSendOperationSnapshot>? fingerprinted = null,
        CancellationToken ct = default, Action<string>? planned = null)
    {
        var checkedNote = TransferNoteText.Validate(note);
        // The note must be submittable, there must be 2 to 100 files and each must be valid, and
        // the destination must be one of two kinds; for example, one file or 101 files throws
        // here.
        if (!checkedNote.CanSubmit || files.Count is < 2 or > 100 || files.Any(item => !item.IsValid) ||
            destination.Kind is not ("ownDevice" or "contactAccount")) throw new InvalidOperationException("The collection is not ready to submit.");
        // The "N" format gives 32 hex digits without hyphens; Trace later takes the first 8 of
        // them.
        var operationId = Guid.NewGuid().ToString("N");
        var route = destination.Kind == "ownDevice" ? "own-device" : "contact-account";
        if (!_admission(route)) throw new InvalidOperationException("New batch admission is disabled.");
        // Each item gets its list index and its own fresh id. The total size is a checked sum, so
        // overflow throws OverflowException; for example, files of 3 MB and 5 MB give 8 MB. The
        // "e2e-items" value and the true flag are set only when the validated note has text.
        var operation = new BatchSendOperationSnapshot(1, 0, operationId, operationId, route,
            destination.Kind == "ownDevice" ? 1 : 2, owner, destination, generation, draftRevision, DateTimeOffset.UtcNow,
            [.. files.Select((item, index) => new BatchSendItem(index, Guid.NewGuid().ToString("N"), item.FileName, item.SizeBytes,
                item.SourceIdentity, item.SourcePath, item.SourceStamp, null, null, null, null, null, null, null,
                "missing", "reserved", "none", null, 0))], files.Aggregate(0L, (sum, item) => checked(sum + item.SizeBytes)),
            checkedNote.Text is null ? null : "e2e-items", checkedNote.Text is not null, "Initial");
        // The id is registered before the planned callback, so a Cancel issued from that callback,
        // or a Cancel with no id while this is the only planned operation, is recorded as pending.
        lock (_gate) _plannedOperations.Add(operationId);
        try
        {
            planned?.Invoke(operationId);
            // Passing ct to Task.Run as well means a token that is already cancelled throws before
            // ExecuteAsync starts.
            return await Task.Run(() => ExecuteAsync(operation, generation, checkedNote.Text, true, fingerprinted, ct), ct);
        }
        finally { lock (_gate) { _plannedOperations.Remove(operationId); _pendingCancellation.Remove(operationId); } }
    }

    internal async Task<BatchSendOperationSnapshot?> ResumeAsync(BatchSendOwner owner, string operationId, long generation, CancellationToken ct = default)
    {
        // The stop revision is captured before the journal is read, so any stop requested after
        // this point is detectable later; a missing operation yields null.
        var revision = StopRevision(new(owner, operationId, generation));
        var operation = _store.ForOwner(owner).SingleOrDefault(row => row.OperationId == operationId);
        return operation is null ? null : await Task.Run(() =>
            ExecuteAsync(operation, generation, null, false, null, ct, false, false, revision), ct);
    }

    internal async Task StopAsync(BatchSendOwner owner, string operationId, long generation, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var operation = _store.ForOwner(owner).SingleOrDefault(row => row.OperationId == operationId);
        // Only non-terminal operations with a confirmed commit can be stopped; every other case
        // returns without effect.
        if (operation is not { IsTerminal: false, CommitConfirmedAtUtc: not null }) return;
        var key = new ObservationKey(owner, operationId, generation);
        ObservationStop? stop = null;
        var fenceRevision = 0L;
        if (!_store.TryMutate(generation, () =>
        {
            ct.ThrowIfCancellationRequested();
            if (_disposed || !_isCurrent(owner, generation)) return false;
            lock (_gate)
            {
                ct.ThrowIfCancellationRequested();
                if (_disposed) return false;
                fenceRevision = _fenceRevision;
                // Revision and Pending are raised before anything is persisted; the nonzero
                // Pending makes ObservationStopped true until PersistStopAsync lowers it again.
                if (!_observationStops.TryGetValue(key, out stop)) _observationStops.Add(key, stop = new());
                stop.Revision = checked(stop.Revision + 1);
                ++stop.Pending;
                if (_activeOperationId == operationId && _activeOwner == owner && _activeGeneration == generation) _active?.Cancel();
            }
            return true;
        })) return;
        // The mutate delegate assigns stop before returning true, so it is non-null here.
        await Task.Run(() => PersistStopAsync(owner, operationId, generation, stop!, fenceRevision));
    }

    private async Task PersistStopAsync(BatchSendOwner owner, string operationId, long generation,
        ObservationStop stop, long fenceRevision)
    {
        var waited = false;
        try
        {
            // The wait takes no cancellation token, so the Pending decrement in finally always
            // pairs with StopAsync's increment; waited ensures the semaphore is released only if
            // it was acquired.
            await _commands.WaitAsync(CancellationToken.None);
            waited = true;
            var operation = _store.ForOwner(owner).SingleOrDefault(row => row.OperationId == operationId);
            if (operation is null || operation.IsTerminal || !operation.CommitConfirmedAtUtc.HasValue) return;
            // A null lease throws "busy"; the finally block still lowers Pending and prunes the
            // entry.
            using var lease = _store.TryAcquire(owner, operation.RouteKind, operation.OperationId, generation,
                () => !_disposed && _fenceRevision == fenceRevision && _isCurrent(owner, generation)) ?? throw new IOException("The batch is busy.");
            operation = lease.Load();
            if (operation.IsTerminal || !operation.CommitConfirmedAtUtc.HasValue) return;
            // This Paused shape with "observation_stopped" is what PausedObservation matches, so
            // RecoverAsync with observeNow picks the operation up again.
            operation = lease.Save(operation with { Phase = "Paused", NextRetryAtUtc = null, LastErrorCode = "observation_stopped" });
            Trace(operation, "stop");
            Updated?.Invoke(operation);
        }
        finally
        {
            if (waited) _commands.Release();
            lock (_gate) --stop.Pending;
            PruneObservationStops();
        }
    }

    internal Task<BatchSendOperationSnapshot?> RecallAsync(BatchSendOwner owner, string operationId, long generation, CancellationToken ct = default)
    {
        var key = new ObservationKey(owner, operationId, generation);
        // The revision is captured on the caller's thread before the work is queued, so a stop
        // issued while the task waits for the semaphore is still seen.
        var revision = StopRevision(key);
        return Task.Run(() => RecallCoreAsync(owner, operationId, generation, key, revision, ct), ct);
    }

    private async Task<BatchSendOperationSnapshot?> RecallCoreAsync(BatchSendOwner owner, string operationId, long generation,
        ObservationKey key, long revision, CancellationToken ct)
    {
        await _commands.WaitAsync(ct);
        BatchSendOperationSnapshot? operation;
        try
        {
            operation = _store.ForOwner(owner).SingleOrDefault(operation => operation.OperationId == operationId);
            // A missing or terminal operation, or one stopped since the capture, is returned
            // unchanged.
            if (operation is null or { IsTerminal: true } || ObservationStopped(key, revision)) return operation;
            using var lease = _store.TryAcquire(owner, operation.RouteKind, operation.OperationId, generation,
                () => !_disposed && _isCurrent(owner, generation)) ?? throw new IOException("The batch is busy.");
            operation = lease.Load();
            if (operation.IsTerminal) return operation;
            var recorded = false;
            // The callback re-checks the stop under the lease and returns null to skip the write;
            // recorded tells whether RecallIntent was actually saved.
            operation = lease.Save(operation, value =>
            {
                if (ObservationStopped(key, revision)) return null;
                recorded = true;
                return value with { RecallIntent = true };
            });
            if (!recorded) return operation;
            Trace(operation, "recall-requested");
            Updated?.Invoke(operation);
        }
        finally { _commands.Release(); }
        // The run happens after the semaphore is released and carries the captured revision.
        return await ExecuteAsync(operation, generation, null, false, null, ct, false, false, revision);
    }

    internal async Task RecoverAsync(BatchSendOwner owner, long generation, CancellationToken ct = default, bool observeNow = false)
    {
        // Revisions are captured for all rows before cleanup, so stops that arrive during cleanup
        // are still visible to each run.
        var operations = _store.ForOwner(owner).Select(row =>
            (row, StopRevision(new ObservationKey(owner, row.OperationId, generation)))).ToArray();
        await CleanupExpiredPayloadsAsync(owner, generation, ct);
        // Due operations run one at a time, oldest first. A generation change or cancellation ends
        // the pass, and an IOException, such as a busy lease, skips to the next row.
        foreach (var request in operations.Where(request => AutomaticDue(request.row, observeNow)).OrderBy(row => row.row.CreatedAtUtc))
        {
            if (!_isCurrent(owner, generation) || ct.IsCancellationRequested) return;
            try { await Task.Run(() => ExecuteAsync(request.row, generation, null, false, null, ct, true, observeNow, request.Item2), ct); }
            catch (OperationCanceledException) { return; }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Without a payload factory there is nothing to release. Each call visits at most 100 rows not
    /// yet cleaned, and the sweep dictionary keeps one provider per route kind so each route is
    /// swept once at the end.
    /// </summary>
    internal async Task CleanupExpiredPayloadsAsync(BatchSendOwner owner, long generation, CancellationToken ct = default)
    {
        if (_localPayload is null) return;
        await _commands.WaitAsync(ct);
        try
        {
            var sweep = new Dictionary<string, IBatchPayloadProvider>(StringComparer.Ordinal);
            foreach (var snapshot in _store.ForOwner(owner).Where(row => !row.CleanupCompleted).Take(100))
            {
                ct.ThrowIfCancellationRequested();
                if (_disposed || !_isCurrent(owner, generation)) return;
                using var lease = _store.TryAcquire(owner, snapshot.RouteKind, snapshot.OperationId, generation,
                    () => !_disposed && _isCurrent(owner, generation));
                if (lease is null) continue;
                var row = lease.Load();
                if (row is null) continue;
                IBatchPayloadProvider? payload = null;
                if (row.IsTerminal)
                {
                    // For terminal rows the provider is created through the callback; it joins the
                    // sweep only if it was created and cleanup completed.
                    row = await ReleaseTerminalPayloadAsync(row, () => payload = _localPayload(row), value =>
                    {
                        var saved = lease.Save(value);
                        Updated?.Invoke(saved);
                        return saved;
                    }, () => !_disposed && _isCurrent(owner, generation), ct);
                    if (row.CleanupCompleted && payload != null) sweep.TryAdd(row.RouteKind, payload);
                    continue;
                }
                payload = _localPayload(row);
                // Non-terminal rows are released only when their provider reports them expired as
                // of now; they are then marked CleanupCompleted.
                if (!payload.CanReleaseExpired(row, DateTimeOffset.UtcNow)) continue;
                await payload.ReleaseAsync(row, ct);
                row = lease.Save(row with { CleanupCompleted = true });
                Updated?.Invoke(row);
                sweep.TryAdd(row.RouteKind, payload);
            }
            if (!_disposed && _isCurrent(owner, generation)) foreach (var payload in sweep.Values) await payload.SweepExpiredAsync(ct);
        }
        finally { _commands.Release(); }
    }

    internal void Cancel(string? operationId = null) { lock (_gate) {
        // With no id, the target is the active operation or else the only planned one; with two or
        // more planned and none active, nothing happens.
        operationId ??= _activeOperationId ?? (_plannedOperations.Count == 1 ? _plannedOperations.Single() : null);
        if (operationId is null) return;
        if (_activeOperationId == operationId) { _cancelIntent = true; _active?.Cancel(); return; }
        if (_plannedOperations.Contains(operationId)) _pendingCancellation.Add(operationId); } }
    /// <summary>
    /// Raising the revision makes any stop lease captured earlier fail its predicate.
    /// </summary>
    internal void Fence() { lock (_gate) { ++_fenceRevision; _cancelIntent = false; _active?.Cancel(); } }

    internal int ObservationStopCount { get { lock (_gate) return _observationStops.Count; } }

    /// <summary>
    /// Candidates are copied under the lock, and the store lookups run outside it. An entry for the
    /// current generation is kept while its operation is missing or non-terminal.
    /// </summary>
    private void PruneObservationStops()
    {
        KeyValuePair<ObservationKey, ObservationStop>[] candidates;
        lock (_gate) candidates = _observationStops.Where(pair => pair.Value.Pending == 0).ToArray();
        foreach (var pair in candidates)
        {
            if (_isCurrent(pair.Key.Owner, pair.Key.Generation))
            {
                var operation = _store.ForOwner(pair.Key.Owner).SingleOrDefault(row => row.OperationId == pair.Key.OperationId);
                if (operation is null || !operation.IsTerminal) continue;
            }
            // The removal re-checks that the entry is the same object with zero Pending, because a
            // stop may have arrived since the copy was taken.
            lock (_gate) if (_observationStops.TryGetValue(pair.Key, out var current) && current == pair.Value && current.Pending == 0) _observationStops.Remove(pair.Key);
        }
    }

    /// <summary>
    /// Returns 0 when there is no entry. For example, after two stops it returns 2; a third stop
    /// raises it to 3, and ObservationStopped then reports the earlier capture as stopped.
    /// </summary>
    private long StopRevision(ObservationKey key)
    {
        PruneObservationStops();
        lock (_gate) return _observationStops.TryGetValue(key, out var stop) ? stop.Revision : 0;
    }

    /// <summary>
    /// Returns false when there is no entry; otherwise it returns true if the revision moved or a
    /// stop write is still pending.
    /// </summary>
    private bool ObservationStopped(ObservationKey key, long revision) { lock (_gate) return _observationStops.TryGetValue(key, out var stop) && (stop.Revision != revision || stop.Pending != 0); }

    /// <summary>
    /// &amp;&amp; binds tighter than ||. A null NextRetryAtUtc makes the first comparison false, so
    /// such a row is due only in one of the listed in-progress phases, or when observeNow matches
    /// the observation shapes.
    /// </summary>
    private static bool AutomaticDue(BatchSendOperationSnapshot row, bool observeNow = false) =>
        !row.IsTerminal && (row.NextRetryAtUtc <= DateTimeOffset.UtcNow || observeNow && (ObservationOnly(row) || PausedObservation(row)) ||
            row.NextRetryAtUtc is null && row.Phase is "Initial" or "Fingerprinted" or "Prepared" or "Creating" or "Uploading" or "Committing");

    private static bool PausedObservation(BatchSendOperationSnapshot row) => row is { Phase: "Paused", LastErrorCode: "observation_stopped" } and { CommitConfirmedAtUtc: not null, RecallIntent: false, CancelIntent: false };

    private static bool ObservationOnly(BatchSendOperationSnapshot row) => row is { NextRetryAtUtc: not null, CommitConfirmedAtUtc: not null, RecallIntent: false, CancelIntent: false } &&
        row.Phase is "WaitingForDevice" or "WaitingForAccept" or "Receiving";

    private void Trace(BatchSendOperationSnapshot row, string step)
    {
        // The delivered count covers items whose slot state is "delivered", for example
        // "delivered=3/5".
        var line = $"batch={row.OperationId.Substring(0, 8)} route={row.RouteKind} {step} delivered={row.Items.Count(item => item.SlotState == "delivered")}/{row.Items.Count}";
        _trace(line + (row.LastErrorCode is { } code ? " code=" + code : ""), null);
    }

    /// <summary>
    /// The kind gets a "batch-send-" prefix and goes into the fingerprint array; with the default
    /// sink this reaches DiagLog.Notice.
    /// </summary>
    private void ReportBatchFailure(BatchSendOperationSnapshot row, string message, string kind, string cause, string phase) =>
        _trace("batch=" + row.OperationId.Substring(0, 8) + " " + message, ["batch-send-" + kind, cause, phase]);

    private FileStream? TryWorkerLease()
    {
        try
        {
            var workerPath = Path.Combine(_store.Root, ".payload-worker.lock");
            // FileShare.None makes a second concurrent open fail with IOException, which returns
            // null; the caller owns the returned stream and releases the lock by disposing it.
            var value = new FileStream(workerPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            BatchSendJournalStore.ProtectFile(workerPath);
            return value;
        }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// _disposed is checked by the lease predicates and mutation delegates, so work still in flight
    /// stops at its next check.
    /// </summary>
    public void Dispose() { lock (_gate) { _disposed = true; _active?.Cancel(); } }

    private readonly record struct ObservationKey(BatchSendOwner Owner, string OperationId, long Generation);
    private sealed class ObservationStop { internal long Revision; internal int Pending; }
    private sealed class BatchProgress(Action<UploadByteProgress> report) : IProgress<UploadByteProgress>
    { public void Report(UploadByteProgress value) => report(value); }
}
