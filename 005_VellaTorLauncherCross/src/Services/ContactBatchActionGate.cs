/*
 * Runs contact batch actions one at a time through a single-slot semaphore and, while one runs,
 * keeps at most one waiter per batch whose decision later callers overwrite, so the waiter runs
 * the latest decision. EnterAsync returns a Lease that must be disposed to let the next action in;
 * null means the call was folded into an existing waiter or was cancelled.
 */
namespace VellaTor.Launcher.Cross.Services;

internal sealed class ContactBatchActionGate
{
    readonly SemaphoreSlim _gate = new(1, 1);
    readonly Dictionary<string, string> _queued = new(StringComparer.Ordinal);

    internal async Task<Lease?> EnterAsync(
        string batchId,
        string decision,
        Action<string> onQueued,
        CancellationToken ct)
    {
        if (_gate.Wait(0))
            return new Lease(_gate, decision);

        (bool Queued, bool Notify) state;
        lock (_queued)
        {
            var alreadyQueued = _queued.TryGetValue(batchId, out var previous);
            // Example: while a lease is held, "accept" for batch B is queued, notified and waits;
            // a later "decline" for B overwrites it, is notified because it differs, and returns
            // null; the waiter then enters with "decline".
            state = (!alreadyQueued, !alreadyQueued || previous != decision);
            _queued[batchId] = decision;
        }
        if (state.Notify) onQueued(decision);
        if (!state.Queued)
            return null;

        try
        {
            await _gate.WaitAsync(ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            lock (_queued) _queued.Remove(batchId);
            return null;
        }

        string queuedDecision;
        lock (_queued)
        {
            queuedDecision = _queued[batchId];
            _queued.Remove(batchId);
        }
        return new Lease(_gate, queuedDecision);
    }

    internal sealed class Lease : IDisposable
    {
        readonly SemaphoreSlim _gate;
        int _released;

        public Lease(SemaphoreSlim gate, string decision)
        {
            _gate = gate;
            Decision = decision;
        }

        internal string Decision { get; }

        public void Dispose()
        {
            // The exchange makes a repeated Dispose release the semaphore only once.
            if (Interlocked.Exchange(ref _released, 1) == 0)
                _gate.Release();
        }
    }
}
