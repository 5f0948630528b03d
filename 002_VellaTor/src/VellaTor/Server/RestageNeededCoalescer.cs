/*
 * Shares one running scan among concurrent callers asking for the same folder, limit and result
 * type, and reuses a successful result for a short window after it finishes. Each key maps to a
 * lazily created flight holding the scan task, its cancellation source and a waiter count; callers
 * join under the flight's lock and wait with their own token, and the last waiter to leave an
 * unfinished flight cancels the scan. Failed, stale or abandoned flights are removed and replaced
 * on the next call.
 */
using System.Collections.Concurrent;

namespace VellaTor.Server;

/// <summary>
/// Coalesces concurrent restage-needed scans for the same folder and selector shape.
/// </summary>
internal static class RestageNeededCoalescer
{
    /// <summary>
    /// How long a successful result stays reusable: a scan finished at t serves a caller at t+3s,
    /// while a caller at t+6s starts a new scan.
    /// </summary>
    internal static TimeSpan FreshWindow { get; set; } = TimeSpan.FromSeconds(5);

    internal static Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>
    /// Lazy with ExecutionAndPublication ensures racing GetOrAdd calls create at most one flight
    /// per key; results are stored as object so one map holds every result type.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Flight<object?>>> Flights =
        new(StringComparer.Ordinal);

    private sealed class Flight<T>
    {
        internal Task<T> Work = null!;
        internal CancellationTokenSource Cts = null!;
        internal int Waiters;
        internal bool Abandoned;
        internal DateTimeOffset? CompletedAtUtc;
    }

    internal static Task<List<T>> GetAsync<T>(
        string folderId,
        int limit,
        Func<CancellationToken, Task<List<T>>> scan,
        CancellationToken callerToken)
    {
        // The unit-separator character delimits the parts so Invalidate can match a folder by
        // prefix without "f1" also matching "f10".
        var key = $"{folderId}\u001f{limit}\u001f{typeof(T).Name}";
        return RunAsync(key, scan, callerToken);
    }

    internal static void Invalidate(string folderId)
    {
        var prefix = folderId + "\u001f";
        // Keys is a snapshot, so removing entries while iterating is allowed; scans already
        // running keep serving their joined callers.
        foreach (var key in Flights.Keys.Where(x => x.StartsWith(prefix, StringComparison.Ordinal)))
        {
            Flights.TryRemove(key, out _);
        }
    }

    private static async Task<List<T>> RunAsync<T>(
        string key,
        Func<CancellationToken, Task<List<T>>> scan,
        CancellationToken callerToken)
    {
        var joined = false;
        while (true)
        {
            // Only the caller that creates the flight has its scan delegate used; later callers
            // joining the same key wait on that first scan.
            var lazyFlight = Flights.GetOrAdd(key, _ => new Lazy<Flight<object?>>(() => NewFlight(scan), LazyThreadSafetyMode.ExecutionAndPublication));
            var flight = lazyFlight.Value;
            lock (flight)
            {
                if (flight.Abandoned)
                {
                    // Removing by key and value deletes only this exact flight, never a newer one
                    // another caller has already stored under the key.
                    Flights.TryRemove(new KeyValuePair<string, Lazy<Flight<object?>>>(key, lazyFlight));
                    continue;
                }
                if (flight.CompletedAtUtc is { } completed && Clock() - completed > FreshWindow)
                {
                    Flights.TryRemove(new KeyValuePair<string, Lazy<Flight<object?>>>(key, lazyFlight));
                    continue;
                }
                // A faulted or cancelled flight is never reused; the loop starts a fresh scan
                // instead.
                if (flight.Work.IsCompleted && !flight.Work.IsCompletedSuccessfully)
                {
                    Flights.TryRemove(new KeyValuePair<string, Lazy<Flight<object?>>>(key, lazyFlight));
                    continue;
                }
                flight.Waiters++;
                joined = true;
            }

            try
            {
                // WaitAsync lets this caller stop waiting on its own token without cancelling the
                // shared scan; the cast holds because the key includes the result type's name.
                return (List<T>)(await flight.Work.WaitAsync(callerToken).ConfigureAwait(false))!;
            }
            finally
            {
                if (joined)
                {
                    var cancel = false;
                    lock (flight)
                    {
                        flight.Waiters--;
                        // Example: two callers join and the first cancels, leaving one waiter and
                        // the scan running; when the second also leaves before completion, the
                        // flight is marked abandoned and its scan cancelled.
                        if (flight.Waiters <= 0 && !flight.Work.IsCompleted)
                        {
                            flight.Abandoned = true;
                            Flights.TryRemove(new KeyValuePair<string, Lazy<Flight<object?>>>(key, lazyFlight));
                            cancel = true;
                        }
                    }
                    if (cancel)
                    {
                        // Cancel runs outside the lock, and the source may already be disposed if
                        // the scan finished meanwhile.
                        try { flight.Cts.Cancel(); } catch (ObjectDisposedException) { }
                    }
                }
            }
        }
    }

    private static Flight<object?> NewFlight<T>(
        Func<CancellationToken, Task<List<T>>> scan)
    {
        // The cancellation source is set before Work starts so the scan can read its token.
        var flight = new Flight<object?> { Cts = new CancellationTokenSource() };
        flight.Work = ExecuteAsync(flight, scan);
        return flight;
    }

    private static async Task<object?> ExecuteAsync<T>(
        Flight<object?> flight,
        Func<CancellationToken, Task<List<T>>> scan)
    {
        // Makes the scan body start only after NewFlight has assigned Work and returned, not
        // synchronously inside the Lazy factory.
        await Task.Yield();
        try
        {
            var result = await scan(flight.Cts.Token).ConfigureAwait(false);
            // Set only on success and under the same lock the readers take.
            lock (flight) flight.CompletedAtUtc = Clock();
            return result;
        }
        finally
        {
            flight.Cts.Dispose();
        }
    }

    /// <summary>
    /// Clears every flight; scans already running are not cancelled.
    /// </summary>
    internal static void Reset() => Flights.Clear();
}
