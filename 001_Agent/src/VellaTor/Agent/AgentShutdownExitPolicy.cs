namespace VellaTor.Agent;

/// <summary>Classifies an unhandled background exception for the agent's exit.</summary>
internal static class AgentShutdownExitPolicy
{
    /// <summary>
    /// Checked in order: a cancellation (or a disposed resource) after shutdown was requested is
    /// a clean shutdown, a removed sync root stops the folder, everything else is fatal.
    /// </summary>
    internal static AgentShutdownDisposition Classify(Exception? error, bool shutdownRequested, bool syncRootGone)
    {
        if (shutdownRequested && IsCancellation(error))
            return AgentShutdownDisposition.CleanShutdown;
        if (syncRootGone)
            return AgentShutdownDisposition.SyncRootRemoved;
        return AgentShutdownDisposition.Fatal;
    }

    private static bool IsCancellation(Exception? error) => error switch
    {
        OperationCanceledException or ObjectDisposedException => true,
        AggregateException aggregate => aggregate.InnerExceptions.Count > 0 && aggregate.InnerExceptions.All(IsCancellation),
        _ => false,
    };
}
