namespace VellaTor.Agent;

/// <summary>
/// One full scan of a sync root: the files found on disk, the file_state rows read in the same
/// pass, and the local filesystem generation the scan started at. Creating it registers that
/// generation with <see cref="MaintenanceReconcileGate" />, so maintenance work fed by this scan
/// stops as soon as the watcher sees the tree move on.
/// </summary>
internal sealed class LocalFolderScanSnapshot
{
    public LocalFolderScanSnapshot(
        string rootFolder,
        IReadOnlyList<string> files,
        LocalStateScanSnapshot state,
        long filesystemGeneration)
    {
        RootFolder = rootFolder;
        Files = files;
        State = state;
        FilesystemGeneration = filesystemGeneration;
        MaintenanceReconcileGate.RecordSnapshot(rootFolder, filesystemGeneration);
    }

    public string RootFolder { get; }

    /// <summary>Full paths of the files seen by the scan.</summary>
    public IReadOnlyList<string> Files { get; }

    /// <summary>The file_state rows as they were when the scan ran.</summary>
    public LocalStateScanSnapshot State { get; }

    /// <summary>The local filesystem generation the scan was taken at.</summary>
    public long FilesystemGeneration { get; }
}
