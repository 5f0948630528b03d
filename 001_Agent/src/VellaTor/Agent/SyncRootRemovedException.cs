namespace VellaTor.Agent;

/// <summary>
/// The sync folder was deleted while the agent ran; its state cannot be reopened or recreated, so
/// sync for this folder stops instead of retrying.
/// </summary>
internal sealed class SyncRootRemovedException : Exception
{
    public SyncRootRemovedException(string syncRoot)
        : base($"Sync root was removed: {syncRoot}")
    {
        SyncRoot = syncRoot;
    }

    public string SyncRoot { get; }
}
