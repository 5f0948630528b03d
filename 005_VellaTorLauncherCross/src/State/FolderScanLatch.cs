using System;
using System.Collections.Generic;
using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// Which folders currently owe their diagnostic scan line, tracked per folder by the run that owns it.
/// </summary>
internal sealed class FolderScanLatch
{
    /// <summary>
    /// Folder ids match regardless of letter case, so ids differing only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, Guid> _runByFolder = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A later start for the same folder replaces the earlier owner.
    /// </summary>
    public void Start(string folderId, Guid runId) => _runByFolder[folderId] = runId;

    public void End(string folderId) => _runByFolder.Remove(folderId);

    // A run other than the folder's owner started scanning: the owed line no longer stands.
    public void RunStarted(string folderId, Guid runId)
    {
        // A run starting on a folder with no entry creates none.
        if (_runByFolder.TryGetValue(folderId, out var owner) && owner != runId)
            _runByFolder.Remove(folderId);
    }

    public void RunExited(string folderId, Guid runId)
    {
        // An exit from a run that does not own the folder leaves the entry as it is.
        if (_runByFolder.TryGetValue(folderId, out var owner) && owner == runId)
            _runByFolder.Remove(folderId);
    }

    public bool IsScanning(string folderId) => _runByFolder.ContainsKey(folderId);

    public void Remove(string folderId) => _runByFolder.Remove(folderId);

    public void Clear() => _runByFolder.Clear();

    // The periodic audit is background work.
    public static bool IsBackgroundAudit(string scanLine)
        => scanLine.Contains(" reason=PeriodicAudit ", StringComparison.Ordinal);

    // A scan may repaint the status only when the last report names no cause and asks no decision.
    public static bool MayRepaintForScan(SyncStatusReport lastReport)
        => lastReport is null
           || (lastReport.Cause == SyncCause.None
               && lastReport.Phase != SyncPhase.ActionNeeded
               && lastReport.ConflictDecisionsRequired == 0);
}
