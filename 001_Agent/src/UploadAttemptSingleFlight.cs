/*
 * Deduplicates concurrent upload attempts. The first caller for a key becomes the owner and runs
 * the publish delegate in the background, and callers that own or join a flight await its shared
 * completion source. A finished flight stays in the dictionary only when its record is non-null
 * and retainReceipt returns true, so later keys that differ only in Identity can reuse it.
 * Failures remove the flight and tag the exception so ReportFailure captures it once. Forget
 * retires flights, and a flight still pending is removed when its publish ends.
 */
using System.Runtime.CompilerServices;

/// <summary>
/// Joins live upload attempts. The key names the client operation, path, expected hash, queue scope, retry epoch, and receipt identity.
/// A finished attempt with a record is reused by keys that differ only in receipt identity. Waiters that did not publish receive null
/// when the publisher is cancelled, and every waiter sees the publisher's failure. Forgotten flights are retired and can no longer be joined.
/// </summary>
internal sealed class UploadAttemptSingleFlight
{
    internal readonly record struct Key(string OperationId, string Path, string Hash, string Scope, int Epoch, string Identity);

    private sealed class Flight
    {
        /// <summary>
        /// Set by Forget. The reuse scan skips retired flights, and PublishAsync removes them when
        /// it completes.
        /// </summary>
        internal bool Retired;
        /// <summary>
        /// Set through the callback handed to publish, and read by AwaitAsync after completion to
        /// fire the caller's onRenameDeferred.
        /// </summary>
        internal bool RenameDeferred;
        /// <summary>
        /// The result is set while holding _gate, so continuations must not run inline there.
        /// </summary>
        internal readonly TaskCompletionSource<ServerFileRecord?> Result =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class FailureReport
    {
        internal int Captured;
    }

    /// <summary>
    /// Keyed by exception identity, so an entry lives only as long as its exception.
    /// </summary>
    private static readonly ConditionalWeakTable<Exception, FailureReport> SharedFailures = new();
    private readonly object _gate = new();
    private readonly Dictionary<Key, Flight> _flights = new();

    internal Task<ServerFileRecord?> RunAsync(
        Key key, Func<Task<ServerFileRecord?>> publish, Func<bool> retainReceipt, CancellationToken cancellationToken) =>
        RunAsync(key, _ => publish(), retainReceipt, cancellationToken, onRenameDeferred: null);

    internal Task<ServerFileRecord?> RunAsync(
        Key key, Func<Action, Task<ServerFileRecord?>> publish, Func<bool> retainReceipt, CancellationToken cancellationToken,
        Action? onRenameDeferred)
    {
        cancellationToken.ThrowIfCancellationRequested();
        bool owner;
        Flight? flight;
        lock (_gate)
        {
            // Compares keys with Identity ignored. For example, a key with Identity "b" reuses a
            // retained flight stored under "a" when the other five fields are equal.
            if (_flights.FirstOrDefault(pair =>
                    !pair.Value.Retired &&
                    (pair.Key with { Identity = key.Identity }) == key &&
                    pair.Value.Result.Task.IsCompletedSuccessfully &&
                    pair.Value.Result.Task.Result is not null).Value is { } reusable)
                return reusable.Result.Task.WaitAsync(cancellationToken);
            owner = !_flights.TryGetValue(key, out flight);
            if (owner) _flights.Add(key, flight = new Flight());
        }
        // The task can be discarded because PublishAsync routes every exception into the flight.
        // Publish runs outside the lock.
        if (owner) _ = PublishAsync(key, flight!, () => publish(() => flight!.RenameDeferred = true), retainReceipt);
        return AwaitAsync(flight!, cancellationToken, onRenameDeferred, owner);
    }

    private static async Task<ServerFileRecord?> AwaitAsync(
        Flight flight, CancellationToken token, Action? onRenameDeferred, bool owner)
    {
        try
        {
            ServerFileRecord? record = await flight.Result.Task.WaitAsync(token).ConfigureAwait(false);
            if (flight.RenameDeferred) onRenameDeferred?.Invoke();
            return record;
        }
        catch (OperationCanceledException) when (!owner && !token.IsCancellationRequested)
        {
            return null;
        }
    }

    private async Task PublishAsync(
        Key key, Flight flight, Func<Task<ServerFileRecord?>> publish, Func<bool> retainReceipt)
    {
        try
        {
            ServerFileRecord? record = await publish().ConfigureAwait(false);
            // retainReceipt is consulted only for a non-null record.
            bool retain = record is not null && retainReceipt();
            lock (_gate)
            {
                // Removal and completion happen under one lock, so no caller can join a flight
                // after it is decided but before it is completed.
                if (!retain || flight.Retired) _flights.Remove(key);
                flight.Result.TrySetResult(record);
            }
        }
        catch (Exception error)
        {
            // Registers the exception before completing the flight, so waiters calling
            // ReportFailure find the entry.
            _ = SharedFailures.GetValue(error, _ => new FailureReport());
            lock (_gate)
            {
                _flights.Remove(key);
                if (error is OperationCanceledException canceled)
                    flight.Result.TrySetCanceled(canceled.CancellationToken);
                else
                    flight.Result.TrySetException(error);
            }
        }
    }

    internal static void ReportFailure(Exception error, Action capture)
    {
        // An unregistered exception always captures. A registered one captures only for the first
        // caller, which flips Captured from 0 to 1.
        if (!SharedFailures.TryGetValue(error, out FailureReport? report) ||
            Interlocked.CompareExchange(ref report.Captured, 1, 0) == 0)
            capture();
    }

    /// <summary>Retires the flights of every key that matches the predicate.</summary>
    internal void ForgetWhere(Func<Key, bool> retired)
    {
        Key[] retiredFlights;
        // The snapshot is taken under the lock so the predicate can run outside it.
        lock (_gate) retiredFlights = _flights.Keys.ToArray();
        foreach (Key key in retiredFlights)
            if (retired(key)) Forget(key.OperationId, key.Path, key.Hash);
    }

    internal void Forget(string operationId, string path, string hash)
    {
        lock (_gate)
            foreach ((Key key, Flight flight) in _flights
                         .Where(pair => pair.Key.OperationId == operationId && pair.Key.Path == path && pair.Key.Hash == hash).ToArray())
            {
                flight.Retired = true;
                // Pending flights stay so joiners keep awaiting them. PublishAsync removes them
                // later.
                if (flight.Result.Task.IsCompleted) _flights.Remove(key);
            }
    }
}
