namespace VellaTor.Launcher.Cross;

/// <summary>
/// Where one contact-security refresh stands: its sequence id, the stage it reached (for the
/// watchdog's report), whether the watchdog gave up on it, and the signals its waiters use: an
/// answer for the waiting send button, and completion once every requested recipient confirmed.
/// Only the refresh with the newest id is current.
/// </summary>
internal sealed class ContactSecurityRefreshProgress : IDisposable
{
    private static long _latestId;
    private long _id;
    private int _confirmations;
    private volatile bool _timedOut;
    private volatile string _stage = "start";

    public ContactSecurityRefreshProgress()
    {
    }

    public ContactSecurityRefreshProgress(long id)
    {
        Id = id;
    }

    /// <summary>Setting the id publishes it as the newest when no newer one was issued.</summary>
    public long Id
    {
        get => Interlocked.Read(ref _id);
        set
        {
            Interlocked.Exchange(ref _id, value);
            long latest;
            do
            {
                latest = Interlocked.Read(ref _latestId);
                if (value <= latest) break;
            }
            while (Interlocked.CompareExchange(ref _latestId, value, latest) != latest);
        }
    }

    /// <summary>Set once the refresh has an answer for the send button.</summary>
    public TaskCompletionSource Answered { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Set once every requested recipient confirmed; cancelled when the refresh ends.</summary>
    public TaskCompletionSource Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Cancelled by the watchdog or the refresh's own time limit.</summary>
    public CancellationTokenSource TimeoutCts { get; } = new();

    /// <summary>The same source as <see cref="TimeoutCts"/>.</summary>
    public CancellationTokenSource TimeoutSource => TimeoutCts;

    public bool TimedOut
    {
        get => _timedOut;
        set => _timedOut = value;
    }

    public string Stage
    {
        get => _stage;
        set => _stage = value ?? "start";
    }

    /// <summary>How many confirmations complete the refresh.</summary>
    public int RequestedOrMissingCount { get; set; }

    public int Confirmations => Volatile.Read(ref _confirmations);

    /// <summary>
    /// Counts one recipient's confirmation; the last one needed completes <see cref="Completion"/>.
    /// </summary>
    public void Confirm()
    {
        var count = Interlocked.Increment(ref _confirmations);
        if (RequestedOrMissingCount > 0 && count >= RequestedOrMissingCount)
            Completion.TrySetResult();
    }

    /// <summary>
    /// True while the watchdog has not given up on this refresh and no newer refresh has started.
    /// </summary>
    public bool StillCurrent() =>
        !_timedOut && Interlocked.Read(ref _latestId) == Id;

    public void Dispose()
    {
        Answered.TrySetCanceled();
        Completion.TrySetCanceled();
        TimeoutCts.Dispose();
    }
}
