namespace VellaTor.Agent;

/// <summary>
/// Races the given wakes against a delay, and cancels a set of workers while
/// giving them one bounded drain that still honors process shutdown.
/// </summary>
internal static class IdleWaitTaskDrain
{
    /// <summary>
    /// Waits for the first of the given tasks or the delay to complete, and
    /// returns the winner together with the delay task.
    /// </summary>
    public static async Task<IdleWaitRaceResult> WaitForFirstAsync(
        TimeSpan timeout, CancellationToken cancellationToken,
        params Task[] tasks)
    {
        // The delay shares the token, so cancellation completes the delay first and the race
        // returns right away.
        Task delay = Task.Delay(timeout, cancellationToken);
        Task[] candidates = [.. tasks, delay];
        // WhenAny never throws, so the winner must be inspected by the caller. The delay task is
        // returned so the caller can tell a timeout from a wake.
        Task winner = await Task.WhenAny(candidates);

        return new IdleWaitRaceResult(winner, delay);
    }

    /// <summary>
    /// Cancel first so bounded sync and snapshot waits can take their fast
    /// outcomes. The bound starts only after cancel; the result reports
    /// whether every task finished within it.
    /// </summary>
    public static async Task<bool> CancelAndObserveAsync(
        CancellationTokenSource cancellation, TimeSpan timeout,
        CancellationToken shutdownToken, params Task[] tasks)
    {
        // Cancellation comes first, so the timeout bounds only the drain that follows it.
        cancellation.Cancel();
        Task combined = Task.WhenAll(tasks);
        try
        {
            await combined.WaitAsync(timeout, shutdownToken);
            return true;
        }
        catch (OperationCanceledException)
        {
            // This also covers the shutdown token firing. That is reported as finished, so
            // shutdown is never delayed by a worker.
            return true;
        }
        catch (TimeoutException)
        {
            // The task may still fault later. The continuation reads its exception so the fault is
            // not left unobserved.
            ObserveLateFault(combined);
            return false;
        }
        catch
        {
            // A combined task still running is observed later; a completed
            // one has its exception observed now.
            if (!combined.IsCompleted)
            {
                ObserveLateFault(combined);
                return false;
            }

            // Reading the exception marks the fault as observed, and the task finished within the
            // bound.
            _ = combined.Exception;
            return true;
        }
    }

    private static void ObserveLateFault(Task task)
        => task.ContinueWith(
            static completed => completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.NotOnRanToCompletion,
            TaskScheduler.Default);
}
