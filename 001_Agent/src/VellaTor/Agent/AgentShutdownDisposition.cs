namespace VellaTor.Agent;

/// <summary>How an unhandled background exception ends the agent.</summary>
internal enum AgentShutdownDisposition
{
    /// <summary>A task canceled while the agent was already shutting down: an orderly stop.</summary>
    CleanShutdown,

    /// <summary>The sync folder itself was deleted: sync of this folder stops.</summary>
    SyncRootRemoved,

    /// <summary>Anything else: a crash, reported as fatal.</summary>
    Fatal
}
