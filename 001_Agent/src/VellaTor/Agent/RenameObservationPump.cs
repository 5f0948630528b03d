using System.Threading.Channels;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Agent;

/// <summary>
/// Non-blocking observation queue for FileSystemWatcher callbacks.
/// Existing sessions use Wait mode so bursts backpressure instead of silently
/// dropping events. If a caller still overflows (including the startup window
/// before a session adopts this queue), lost observations or Error events set
/// a reconciliation high-water mark: the consumer first drains every retained
/// event, then invokes one conservative rescan and resets the mark only if that
/// rescan succeeds. Queue/rescan failures are rate-limited, logged, and captured
/// as Sentry diagnostics; workers continue to drain.
/// </summary>
internal sealed class RenameObservationPump<T> : IRenameObservationBarrier, IDisposable
{
    // Serializes FIFO publication with reader drain/reconciliation. Ordinary
    // publication is allocation-free and non-blocking; barriers and recovery
    // are already outside the interactive mutation fast path.
    private readonly object _publicationGate = new();
    private readonly Channel<Observation> _channel;
    private readonly Action<T> _commit;
    private readonly Action _reconcile;
    private readonly Action<string, string> _notice;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _worker;
    private int _queued;
    private long _published;
    private long _completed;
    private long _lost;
    private long _reconciled;
    private long _announcedLost;
    private int _callbackFailureReported;
    private bool _overflowReported;
    private bool _disposed;
    private bool _faulted;
    private bool _rescanFailureReported;
    private TaskCompletionSource _changed = Signal();

    public RenameObservationPump(Action<T> commit, Action reconcile, Action<string, string>? notice = null, int capacity = 1024)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _commit = commit;
        _reconcile = reconcile;
        _notice = notice ?? ((message, fingerprint) =>
        {
            Console.WriteLine($"[sync][NOTICE][RENAME-ATTENTION] {message}");
            Telemetry.CaptureNotice(message, "agent-rename-intent", fingerprint);
        });
        // In Wait mode TryWrite never blocks; when the channel is full it returns false and
        // TryPost records a loss. Synchronous continuations are off so the worker never resumes on
        // the writing watcher thread.
        _channel = Channel.CreateBounded<Observation>(new BoundedChannelOptions(capacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait,
            AllowSynchronousContinuations = false
        });
        _worker = Task.Run(WorkAsync);
    }

    public bool TryPost(T value)
    {
        try
        {
            long sequence;
            lock (_publicationGate)
            {
                if (_disposed)
                    return false;
                // The sequence is taken before the write, so a rejected observation still counts
                // as published and keeps HasPending true until a rescan covers it.
                sequence = ++_published;
                // TryWrite fails when the channel is full or completed; a full channel sets the
                // loss mark so the worker rescans after it drains.
                if (_channel.Writer.TryWrite(new Observation(sequence, value, HasValue: true)))
                {
                    _queued++;
                    return true;
                }
                // No worker will read again, so the accounting is closed here; otherwise
                // DrainAsync would wait forever on this sequence.
                if (_faulted || _channel.Reader.Completion.IsCompleted)
                {
                    _completed = sequence;
                    _reconciled = _lost;
                    PulseLocked();
                }
                else
                    _announcedLost = _lost = sequence;
                return false;
            }
        }
        catch (Exception ex)
        {
            ReportCallbackFailure(ex);
            return false;
        }
    }

    /// <summary>
    /// Mark an unprovable or faulted-stream window without ever blocking the
    /// FileSystemWatcher callback. Existing file events behind the mark must be
    /// drained before the conservative rescan starts.
    /// </summary>
    public void RequestReconciliation(bool announce = true)
    {
        lock (_publicationGate)
        {
            if (_disposed)
                return;
            var sequence = ++_published;
            _lost = sequence;
            if (announce)
                _announcedLost = _lost;
            if (_faulted)
            {
                _completed = _published;
                _reconciled = _lost;
                PulseLocked();
                return;
            }
            // The marker carries no value and only wakes an idle worker so ReconcileLoss runs.
            // When the channel is full the write is skipped, and the busy worker still reconciles
            // after its next pass.
            if (_channel.Writer.TryWrite(new Observation(_published, Value: default!, HasValue: false)))
                _queued++;
        }
    }

    /// <summary>
    /// OS watcher Error callback: losses may have happened physically even if no
    /// exception reaches this process. Defer the rescan behind already-queued
    /// valid observations and report at most once per pump.
    /// </summary>
    public void ReportCallbackFailure(Exception ex)
    {
        RequestReconciliation();
        // This flag is shared with the worker's commit-failure notice, so a pump reports at most
        // one of the two.
        if (Interlocked.Exchange(ref _callbackFailureReported, 1) != 0)
            return;
        var type = ex.GetType().Name;
        // Reported off the watcher thread so console and telemetry IO cannot stall the callback.
        _ = Task.Run(() => Report($"Rename observation failed ({type}); identity reconciliation was requested and existing files are preserved.", "rename-intent-watcher-callback-failed"));
    }

    public bool HasPending
    {
        get
        {
            lock (_publicationGate) return PendingLocked();
        }
    }

    /// <summary>
    /// Pending while an observation is queued, a published sequence is not yet drained (a rejected
    /// write counts), or a loss mark is newer than the last rescan.
    /// </summary>
    private bool PendingLocked() => _queued != 0 || _completed < _published || _reconciled < _lost;

    /// <summary>Barrier for sync/hydration/login code needing a current keyspace.</summary>
    public async Task DrainAsync(CancellationToken token = default)
    {
        while (true)
        {
            Task next;
            lock (_publicationGate)
            {
                if (_disposed)
                    throw new ObjectDisposedException(nameof(RenameObservationPump<T>));
                if (!PendingLocked())
                    return;
                // Captured under the gate, so a pulse after unlocking still completes this task
                // and no wake-up is missed.
                next = _changed.Task;
            }
            await next.WaitAsync(token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Publication barrier for callers that must reject or defer work while a
    /// rename observation is already admitted but not yet attributed. It never
    /// waits, so it cannot stall unrelated live workspaces or pair-control IO.
    /// </summary>
    public Task<TResult> StartIfDrained<TResult>(Func<Task<TResult>> start)
    {
        lock (_publicationGate)
        {
            if (_disposed || PendingLocked())
                throw new RenamePublicationDeferredException();
            // Only the synchronous part of start runs under the gate, so nothing is published
            // between the pending check and that part.
            return start();
        }
    }

    private async Task WorkAsync()
    {
        try
        {
            while (await _channel.Reader.WaitToReadAsync(_stop.Token).ConfigureAwait(false))
            {
                // Bound a continuous burst so cooperative cancellation remains
                // observable; a true stop still exits at the next pass.
                int pass = 0;
                // At most 128 per pass, then ReconcileLoss runs before waiting again.
                while (pass++ < 128 && _channel.Reader.TryRead(out var observation))
                    try
                    {
                        if (observation.HasValue)
                            _commit(observation.Value);
                    }
                    catch (Exception ex)
                    {
                        // The committer must preserve ambiguous copies on its own;
                        // never drop the only retained accounting for this slot.
                        lock (_publicationGate)
                            _lost = _announcedLost = Math.Max(_lost, observation.Sequence);
                        if (Interlocked.Exchange(ref _callbackFailureReported, 1) == 0)
                            Report($"Rename worker deferred an observation ({ex.GetType().Name}); identity reconciliation will keep ambiguous copies.", "rename-intent-observation-worker-failed");
                    }
                    finally
                    {
                        lock (_publicationGate)
                        {
                            _queued--;
                            // Max is needed because ReconcileLoss may already have moved
                            // _completed past this sequence.
                            _completed = Math.Max(_completed, observation.Sequence);
                            PulseLocked();
                        }
                    }
                ReconcileLoss();
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
            // Normal shutdown.
        }
        catch (Exception ex)
        {
            lock (_publicationGate)
            {
                // From here on, posts close their own accounting instead of queuing, and
                // everything published counts as done so waiters are released.
                _faulted = true;
                _channel.Writer.TryComplete();
                while (_channel.Reader.TryRead(out _)) { /* discard stale edges */ }
                _queued = 0;
                _completed = _published;
                _reconciled = _lost;
                PulseLocked();
            }
            Report($"Rename observation worker stopped ({ex.GetType().Name}). Restart sync to recover observations.", "rename-intent-observation-worker-stopped");
        }
        finally
        {
            lock (_publicationGate) PulseLocked();
        }
    }

    private void ReconcileLoss()
    {
        long sequence;
        bool announce;
        lock (_publicationGate)
        {
            // This is a snapshot, so losses recorded during the rescan stay above it and trigger
            // another rescan later.
            sequence = _lost;
            // Retained observations are committed first; the rescan waits for an empty queue.
            if (sequence <= _reconciled || _queued != 0)
                return;
            // Requests made with announce false rescan without the overflow notice.
            announce = _announcedLost > _reconciled;
        }

        if (announce && !_overflowReported)
        {
            _overflowReported = true;
            Report("Rename observations overflowed or were unavailable; a conservative identity rescan is running. Unproven renames keep both copies.", "rename-intent-observation-overflow");
        }

        try
        {
            // The rescan runs outside the gate so callbacks keep publishing meanwhile. The two
            // report flags are touched only on the worker and need no lock.
            _reconcile();
            _overflowReported = false;
            _rescanFailureReported = false;
        }
        catch (Exception ex)
        {
            if (!_rescanFailureReported)
            {
                _rescanFailureReported = true;
                Report($"Rename overflow reconciliation was incomplete ({ex.GetType().Name}); ordinary integrity scans will retry. No user file was removed.", "rename-intent-overflow-rescan-incomplete");
            }
        }

        lock (_publicationGate)
        {
            _reconciled = sequence;
            // This covers sequences consumed by failed writes that never reached the channel.
            _completed = Math.Max(_completed, sequence);
            PulseLocked();
        }
    }

    private void Report(string message, string fingerprint)
    {
        try { _notice(message, fingerprint); }
        catch (Exception ex)
        {
            try { Console.Error.WriteLine($"[sync][NOTICE][RENAME-ATTENTION] {message} (diagnostics: {ex.GetType().Name})"); }
            catch { /* absolutely no fallback may recurse or throw */ }
        }
    }

    /// <summary>
    /// Asynchronous continuations keep awaiters from resuming inside PulseLocked while the gate is
    /// held.
    /// </summary>
    private static TaskCompletionSource Signal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private void PulseLocked()
    {
        var finished = _changed;
        // The task is swapped before completing, so a waiter that rechecks gets a fresh,
        // uncompleted task.
        _changed = Signal();
        finished.TrySetResult();
    }

    public void Dispose()
    {
        lock (_publicationGate)
        {
            if (_disposed)
                return;
            _disposed = true;
            _channel.Writer.TryComplete();
            PulseLocked();
        }
        _stop.Cancel();
        // This blocks until the worker exits, so calling Dispose from the commit or reconcile
        // callback would wait on itself.
        _worker.GetAwaiter().GetResult();
        _stop.Dispose();
    }

    private sealed record Observation(long Sequence, T Value, bool HasValue);
}
