using System;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Re-applies a merge payload that last committed <i>partially</i> — some rows durable, some
/// owed. Each pass may return the time at which it should be retried; the scheduler then waits
/// until that time (at least one second), and a <see cref="Wake"/> call either cuts the wait
/// short or, during a pass, requests an immediate rerun.
/// </summary>
internal sealed class OwedMergeRetryScheduler
{
    private readonly Func<Task<DateTimeOffset?>> _runPass;
    private readonly Func<bool> _stopped;
    private readonly Func<DateTimeOffset> _now;
    private CancellationTokenSource? _wait;
    private bool _running;
    private bool _inPass;
    private bool _rerun;
    private readonly object _gate = new();

    public OwedMergeRetryScheduler(Func<Task<DateTimeOffset?>> runPass, Func<bool> stopped, Func<DateTimeOffset>? now = null)
    {
        _runPass = runPass;
        _stopped = stopped;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    internal Task? Current { get; private set; }

    public void Wake()
    {
        lock (_gate)
        {
            if (_stopped()) return;
            // While a pass runs, Wake only flags a rerun; while waiting it cancels the delay so
            // the next pass starts at once.
            if (_running)
            {
                if (_inPass) { _rerun = true; return; }
                _wait?.Cancel();
                return;
            }
            _running = true;
        }
        // Started outside the lock so the first pass does not run while _gate is held.
        Current = RunAsync();
    }

    private async Task RunAsync()
    {
        var delay = TimeSpan.Zero;
        try
        {
            while (true)
            {
                if (delay > TimeSpan.Zero)
                {
                    var wait = _wait;
                    if (wait is not null)
                    {
                        // Cancellation through Wake is the expected way to cut the wait short, so
                        // it is swallowed and the pass proceeds.
                        try { await Task.Delay(delay, wait.Token); }
                        catch (OperationCanceledException) { }
                        finally { lock (_gate) { _wait = null; } wait.Dispose(); }
                    }
                }
                lock (_gate)
                {
                    if (_stopped()) { _running = false; return; }
                    _inPass = true;
                    // Cleared at pass start, so only Wake calls arriving during this pass cause an
                    // immediate rerun.
                    _rerun = false;
                }
                var retryAt = await _runPass();
                lock (_gate)
                {
                    _inPass = false;
                    if (_rerun) { delay = TimeSpan.Zero; continue; }
                    if (retryAt is { } at)
                    {
                        var wait = at - _now();
                        // A retry time already past still waits one second, so a pass that keeps
                        // returning past times cannot spin.
                        delay = wait > TimeSpan.Zero ? wait : TimeSpan.FromSeconds(1);
                        // Created under the lock before the wait begins, so a Wake arriving in
                        // between has a source to cancel.
                        _wait = new CancellationTokenSource();
                        continue;
                    }
                    _running = false;
                    return;
                }
            }
        }
        catch
        {
            // Resets the flags so a later Wake can start a fresh loop after a failed pass; the
            // exception still surfaces through Current.
            lock (_gate) { _running = _inPass = false; }
            throw;
        }
    }
}
