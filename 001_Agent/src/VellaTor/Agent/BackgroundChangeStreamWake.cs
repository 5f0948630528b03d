namespace VellaTor.Agent;

/// <summary>
/// How the background change stream wakes the sync loop: the stream signals when the relay's
/// change feed moved past what it last saw, and the loop's wait between cycles ends early.
/// Signals coalesce: many before a wait end that one wait.
/// </summary>
internal static class BackgroundChangeStreamWake
{
    private static readonly SemaphoreSlim Signals = new(0, 1);

    /// <summary>How often the stream polls the change feed.</summary>
    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    /// <summary>Relay changes arrived: the loop should run a cycle now.</summary>
    internal static void Signal()
    {
        try
        {
            Signals.Release();
        }
        catch (SemaphoreFullException)
        {
            // Already signalled; the pending wake covers this one too.
        }
    }

    /// <summary>
    /// Waits up to <paramref name="timeout" /> (the poll interval) for a wake; true when woken
    /// early by the stream.
    /// </summary>
    internal static Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
        => Signals.WaitAsync(timeout, cancellationToken);
}
