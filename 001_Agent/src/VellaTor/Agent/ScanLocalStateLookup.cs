namespace VellaTor.Agent;

/// <summary>
/// Resolves a path's file_state row during a scan: from the scan's state snapshot when one is
/// given, otherwise with a point read of the store.
/// </summary>
internal static class ScanLocalStateLookup
{
    internal static LocalStateEntry? Resolve(
        string relativePath,
        LocalStateStore stateStore,
        LocalStateScanSnapshot? scanStateSnapshot)
    {
        return scanStateSnapshot is null
            ? stateStore.Get(relativePath)
            : scanStateSnapshot.Get(relativePath, stateStore);
    }
}
