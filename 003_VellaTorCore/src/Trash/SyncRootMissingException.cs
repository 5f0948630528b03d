namespace VellaTor.Core.Trash;

/// <summary>
/// Raised when a synced folder no longer exists on this device, so its recovery
/// bin cannot be opened, letting the caller tell that apart from a location that
/// simply has no bin yet.
/// </summary>
public sealed class SyncRootMissingException : DirectoryNotFoundException
{
    /// <summary>
    /// It derives from DirectoryNotFoundException, so existing catches of that type still handle
    /// it, while SyncRoot lets a more specific catch prompt re-selection.
    /// </summary>
    public SyncRootMissingException(string syncRoot)
        : base(
            $"The synced folder '{syncRoot}' no longer exists on this device, so its " +
            "recovery bin cannot be opened. Re-select the folder's location first.")
    {
        SyncRoot = syncRoot;
    }

    /// <summary>
    /// Exactly the sync folder path the exception was constructed with.
    /// </summary>
    public string SyncRoot { get; }
}
