namespace VellaTor.Server;

using VellaTor.Core.Data;

/// <summary>
/// Independent test/load participation barrier. It never synchronizes with storage and
/// exists only when this explicitly named environment variable is present.
/// </summary>
internal sealed class TestOnlyRequestBarrier
{
    private int _remaining;
    /// <summary>
    /// RunContinuationsAsynchronously keeps released waiters from running inline on the thread that
    /// calls TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource _released = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private TestOnlyRequestBarrier(int participantCount) => _remaining = participantCount;

    /// <summary>
    /// A missing or unparsable value, or a count of 0 or 1, yields no barrier. For example, "4"
    /// makes the first four callers wait for each other.
    /// </summary>
    public static TestOnlyRequestBarrier? FromEnvironment(string variableName)
    {
        return int.TryParse(Environment.GetEnvironmentVariable(variableName), out int count)
            && count > 1
            ? new TestOnlyRequestBarrier(count)
            : null;
    }

    public async Task SignalAndWaitAsync(CancellationToken cancellationToken)
    {
        // The caller that brings the count to zero releases everyone. Later callers drive it
        // negative and pass straight through because the task has already completed.
        if (Interlocked.Decrement(ref _remaining) == 0) _released.TrySetResult();
        // If too few participants arrive within 30 seconds, WaitAsync throws TimeoutException
        // instead of hanging.
        await _released.Task.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken);
    }
}
