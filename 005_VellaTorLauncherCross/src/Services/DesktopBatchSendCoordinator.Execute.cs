using System.Net.Http;
using System.Text.Json;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

internal sealed partial class DesktopBatchSendCoordinator
{
    /// <summary>How long a committed batch waits between relay observations.</summary>
    private static readonly TimeSpan ObservationInterval = TimeSpan.FromSeconds(30);

    /// <summary>The longest wait before an automatic retry of a transient failure.</summary>
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Drives one batch as far as it can go now, under the batch's journal lease and the single
    /// command slot: a fresh batch is prepared (fingerprinted, sealed), created with the create
    /// intent saved first, uploaded item by item and committed; a committed batch is observed
    /// through the relay lookup; cancel and recall intents are carried out; a terminal batch gets
    /// its local payload released. Every step is saved before the next begins, so a crash resumes
    /// from the journal. A transient failure schedules a retry; a refusal the sender must act on
    /// ends the batch. A stop recorded after <paramref name="stopRevision"/> was captured leaves
    /// the batch as it is.
    /// </summary>
    private async Task<BatchSendOperationSnapshot> ExecuteAsync(
        BatchSendOperationSnapshot operation,
        long generation,
        string? note,
        bool fresh,
        Action<BatchSendOperationSnapshot>? fingerprinted,
        CancellationToken ct,
        bool automatic = false,
        bool observeNow = false,
        long stopRevision = 0)
    {
        var owner = operation.Owner;
        var key = new ObservationKey(owner, operation.OperationId, generation);
        await _commands.WaitAsync(ct);
        try
        {
            if (_disposed || !_isCurrent(owner, generation))
            {
                throw new OperationCanceledException("The batch owner is no longer current.");
            }
            using var lease = _store.TryAcquire(owner, operation.RouteKind, operation.OperationId, generation,
                () => !_disposed && _isCurrent(owner, generation)) ?? throw new IOException("The batch is busy.");
            var row = fresh
                ? lease.Save(operation with { ExecutionGeneration = generation })
                : lease.Load() ?? throw new IOException("The batch journal is unavailable.");
            BatchSendOperationSnapshot Save(BatchSendOperationSnapshot value)
            {
                var saved = lease.Save(value);
                Updated?.Invoke(saved);
                return saved;
            }
            if (fresh)
            {
                Updated?.Invoke(row);
            }
            if (row.IsTerminal)
            {
                return _localPayload is null
                    ? row
                    : await ReleaseTerminalPayloadAsync(row, () => _localPayload(row), Save,
                        () => !_disposed && _isCurrent(owner, generation), ct);
            }
            // An automatic pass leaves a batch alone until its retry is due, unless observation
            // was asked for now.
            if (automatic && !AutomaticDue(row, observeNow))
            {
                return row;
            }
            if (ObservationStopped(key, stopRevision))
            {
                return row;
            }

            using var active = CancellationTokenSource.CreateLinkedTokenSource(ct);
            lock (_gate)
            {
                _active = active;
                _activeOperationId = row.OperationId;
                _activeOwner = owner;
                _activeGeneration = generation;
                _cancelIntent = _pendingCancellation.Remove(row.OperationId);
            }
            using var worker = TryWorkerLease();
            try
            {
                if (_cancelIntent && !row.CancelIntent)
                {
                    row = Save(row with { CancelIntent = true });
                }
                void Check(CancellationToken token)
                {
                    token.ThrowIfCancellationRequested();
                    lease.Check();
                }
                using var runtime = await _runtime(row, active.Token, Check);
                row = await DriveAsync(row, runtime, note, fingerprinted, Save, key, stopRevision, active.Token);
                if (row.IsTerminal && !row.CleanupCompleted)
                {
                    row = await ReleaseTerminalPayloadAsync(row, () => runtime.Payload, Save,
                        () => !_disposed && _isCurrent(owner, generation), ct);
                }
                Trace(row, "settled");
                return row;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The run was interrupted from inside: a cancel carries out the cancel intent on
                // the next pass, a stop is saved by StopAsync, a fence leaves the journal as is.
                bool cancelled;
                lock (_gate) cancelled = _cancelIntent;
                var current = lease.Load() ?? row;
                if (cancelled && !current.IsTerminal && !current.CancelIntent)
                {
                    current = Save(current with { CancelIntent = true, NextRetryAtUtc = DateTimeOffset.UtcNow });
                }
                return current;
            }
            catch (Exception error) when (error is ManualTransferE2eException or ManualTransferE2eHttpException
                or HttpRequestException or IOException or InvalidDataException or JsonException)
            {
                var current = lease.Load() ?? row;
                return Save(Failed(current, error));
            }
            finally
            {
                lock (_gate)
                {
                    if (ReferenceEquals(_active, active))
                    {
                        _active = null;
                        _activeOperationId = null;
                        _activeOwner = null;
                        _cancelIntent = false;
                    }
                }
            }
        }
        finally
        {
            _commands.Release();
        }
    }

    /// <summary>The batch's steps in journal order; each phase hands over to the next.</summary>
    private async Task<BatchSendOperationSnapshot> DriveAsync(
        BatchSendOperationSnapshot row,
        BatchSendRuntime runtime,
        string? note,
        Action<BatchSendOperationSnapshot>? fingerprinted,
        Func<BatchSendOperationSnapshot, BatchSendOperationSnapshot> save,
        ObservationKey key,
        long stopRevision,
        CancellationToken ct)
    {
        var client = runtime.Client;
        var payload = runtime.Payload;
        row = save(row with { AttemptCount = row.AttemptCount + 1, LastAttemptAtUtc = DateTimeOffset.UtcNow, NextRetryAtUtc = null });

        // A cancel before the create request went out ends the batch locally; afterwards the
        // relay is told and then observed.
        if (row.CancelIntent)
        {
            if (row.RemoteBatchId is null && !row.CreateIntentRecorded)
            {
                return save(row with { Phase = "Cancelled", LastErrorCode = null, TerminalObservedAtUtc = DateTimeOffset.UtcNow });
            }
            if (row.RemoteBatchId is null)
            {
                row = await ObserveAsync(row, client, save, ct);
                if (row.RemoteBatchId is null || row.IsTerminal)
                {
                    return row;
                }
            }
            await client.CancelAsync(row, ct);
            return await ObserveAsync(row, client, save, ct);
        }
        if (row.RecallIntent && row.RemoteBatchId is not null)
        {
            await client.RecallAsync(row, ct);
            row = save(row with { RecallIntent = false });
            return await ObserveAsync(row, client, save, ct);
        }

        if (row.Phase == "Initial")
        {
            var limits = await client.CheckEligibilityAsync(row, ct);
            row = await payload.PrepareAsync(row, note ?? string.Empty, limits, value =>
            {
                var saved = save(value);
                if (saved.Phase == "Fingerprinted")
                {
                    fingerprinted?.Invoke(saved);
                }
                return saved;
            }, ct);
        }
        else if (row.Phase == "Fingerprinted" || (row.Phase == "Prepared" && row.CreateBody is null))
        {
            row = await payload.RecoverPreparedAsync(row, save, ct);
        }

        if (row.Phase is "Prepared" or "Creating" && row.RemoteBatchId is null)
        {
            if (row.CreateIntentRecorded)
            {
                // A create that may have reached the relay is looked up before it is sent again,
                // so one batch is never created twice.
                row = await ObserveAsync(row, client, save, ct);
            }
            if (row.RemoteBatchId is null)
            {
                row = save(row with { Phase = "Creating", CreateIntentRecorded = true });
                var remoteBatchId = await client.CreateAsync(row, ct);
                row = save(row with { RemoteBatchId = remoteBatchId, Phase = "Uploading" });
            }
        }

        if (row.Phase is "Prepared" or "Creating" or "Uploading" && row.RemoteBatchId is not null)
        {
            row = save(row with { Phase = "Uploading" });
            foreach (var item in row.Items.Where(static item => item.UploadState == "missing").ToArray())
            {
                ct.ThrowIfCancellationRequested();
                await payload.LoadItemAsync(row, item, ct);
                var progress = new BatchProgress(value => ProgressChanged?.Invoke(row, value));
                var transferId = await client.UploadAsync(row, item, progress, ct);
                row = save(row with
                {
                    Items = row.Items.Select(value => value.Index == item.Index
                        ? value with { UploadState = "uploaded", RemoteTransferId = transferId ?? value.RemoteTransferId }
                        : value).ToArray()
                });
            }
            row = save(row with { Phase = "Committing" });
        }

        if (row.Phase == "Committing")
        {
            await client.CommitAsync(row, ct);
            row = await ObserveAsync(row, client, save, ct);
            if (!row.CommitConfirmedAtUtc.HasValue && !row.IsTerminal)
            {
                row = save(row with { CommitConfirmedAtUtc = DateTimeOffset.UtcNow });
            }
            Trace(row, "committed");
        }
        else if (!row.IsTerminal && row.RemoteBatchId is not null
                 && row.Phase is "WaitingForDevice" or "WaitingForAccept" or "Receiving" or "OutcomeUnknown" or "Paused")
        {
            if (ObservationStopped(key, stopRevision))
            {
                return row;
            }
            row = await ObserveAsync(row, client, save, ct);
        }

        // A batch still in flight is looked at again after the observation interval.
        return row.IsTerminal || row.Phase == "Paused"
            ? row
            : save(row with { NextRetryAtUtc = DateTimeOffset.UtcNow.Add(ObservationInterval) });
    }

    /// <summary>Folds the relay's lookup of this batch into the journal.</summary>
    private static async Task<BatchSendOperationSnapshot> ObserveAsync(
        BatchSendOperationSnapshot row,
        IBatchTransferClient client,
        Func<BatchSendOperationSnapshot, BatchSendOperationSnapshot> save,
        CancellationToken ct)
    {
        var lookup = await client.LookupAsync(row, ct);
        if (lookup.Outcome == "unknown" && lookup.Reason == "no_retained_record" && row.RemoteBatchId is null)
        {
            // The relay retains nothing for this client batch id: the earlier create never
            // reached it, so the create may be sent again.
            return save(row with { Phase = "Prepared", CreateIntentRecorded = false, LastErrorCode = null });
        }
        return save(BatchSendReconciler.Apply(row, lookup));
    }

    /// <summary>
    /// A refusal the sender must act on (a protocol code such as the daily limit or a changed
    /// contact key) ends the batch before admission or parks a committed one; anything else is
    /// retried with a doubling delay.
    /// </summary>
    private static BatchSendOperationSnapshot Failed(BatchSendOperationSnapshot row, Exception error)
    {
        var code = error switch
        {
            ManualTransferE2eException protocol => protocol.Code,
            ManualTransferE2eHttpException http => http.Code ?? "http_" + (int)http.Status,
            _ => error.GetType().Name,
        };
        if (error is ManualTransferE2eException && !row.CommitConfirmedAtUtc.HasValue && row.RemoteBatchId is null)
        {
            return row with { Phase = "FailedTerminal", LastErrorCode = code, NextRetryAtUtc = null, TerminalObservedAtUtc = DateTimeOffset.UtcNow };
        }
        if (error is ManualTransferE2eException)
        {
            return row with { Phase = "Paused", LastErrorCode = code, NextRetryAtUtc = null };
        }
        var delay = TimeSpan.FromSeconds(Math.Min(MaxRetryDelay.TotalSeconds, 5 * Math.Pow(2, Math.Min(row.AttemptCount, 10))));
        return row with { LastErrorCode = code, NextRetryAtUtc = DateTimeOffset.UtcNow.Add(delay) };
    }

    /// <summary>
    /// Releases the local prepared payload of a finished batch once and records that it did; the
    /// provider is only created when a release is needed.
    /// </summary>
    private static async Task<BatchSendOperationSnapshot> ReleaseTerminalPayloadAsync(
        BatchSendOperationSnapshot row,
        Func<IBatchPayloadProvider> payload,
        Func<BatchSendOperationSnapshot, BatchSendOperationSnapshot> save,
        Func<bool> current,
        CancellationToken ct)
    {
        if (!row.IsTerminal || row.CleanupCompleted || !current())
        {
            return row;
        }
        await payload().ReleaseAsync(row, ct);
        return current() ? save(row with { CleanupCompleted = true }) : row;
    }
}
