namespace VellaTor.Agent;

/// <summary>
/// A finite, structured wait for one startup step. A step may overrun the
/// caller's deadline, but it receives no running continuation of that caller.
/// Any completion that did happen earlier remains ordered before observation;
/// after a timeout the caller only stops waiting and observes that attempt's
/// sentinel without another blocking synchronization point.
/// </summary>
internal sealed record StartupStepResult<T>(
    T? Value, bool TimedOut, Exception? Error)
{
    internal bool Succeeded => !TimedOut && Error is null;
}

internal static class AgentStartupGate
{
    internal static StartupStepResult<T> Run<T>(Func<T> work, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(work);
        // A zero or negative timeout becomes 1 ms, so the wait is always finite and the step gets
        // at least a brief chance.
        if (timeout <= TimeSpan.Zero) timeout = TimeSpan.FromMilliseconds(1);

        var task = Task.Run(work);
        if (!ReferenceEquals(
                Task.WhenAny(task, Task.Delay(timeout)).GetAwaiter().GetResult(), task))
        {
            // The caller stops waiting after a timeout, but the step keeps running. A late result
            // is disposed if it is IDisposable, and a fault is read so it is not left unobserved.
            _ = task.ContinueWith(
                    static task =>
                    {
                        if (task.Status == TaskStatus.RanToCompletion)
                            (task.Result as IDisposable)?.Dispose();
                        else _ = task.Exception;
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            return new(default, TimedOut: true, null);
        }

        // GetResult rethrows the step's own exception, not an AggregateException, so Error holds
        // that exception.
        try { return new(task.GetAwaiter().GetResult(), false, null); }
        catch (Exception ex) { return new(default, false, ex); }
    }
}
