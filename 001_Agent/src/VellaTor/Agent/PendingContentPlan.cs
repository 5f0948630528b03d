using VellaTor.Core;

namespace VellaTor.Agent;

/// <summary>
/// Normalized sender-pending metadata already proven writable by the current ingress scan.
/// Ownership by-path means another member's scan/apply side effect cannot overtake a
/// client blocked before that member's ingress considered the same path.
/// </summary>
internal sealed class PendingContentPlan
{
    /// <summary>
    /// Case-insensitive, so paths differing only in case count as one pending path for
    /// directory-marker decisions.
    /// </summary>
    private readonly HashSet<string> _paths = new(StringComparer.OrdinalIgnoreCase);

    public PendingContentPlan(IEnumerable<string> durablePendingPaths)
    {
        foreach (var path in durablePendingPaths)
            if (!string.IsNullOrWhiteSpace(path)) _paths.Add(Normalize(path));
    }

    public int FileCount { get; private set; }

    public long ByteCount { get; private set; }

    public void AddPlannedFile(string relativePath, long size)
    {
        _paths.Add(Normalize(relativePath));
        FileCount++;
        // Negative sizes add nothing, so a -1 unknown size never lowers the byte total, though the
        // file is still counted.
        ByteCount += Math.Max(0, size);
    }


    public int HeldAbsentFileCount { get; private set; }

    public long HeldAbsentByteCount { get; private set; }

    public void AddHeldAbsentFile(string relativePath, long size)
    {
        _paths.Add(Normalize(relativePath));
        HeldAbsentFileCount++;
        HeldAbsentByteCount += Math.Max(0, size);
    }

    /// <summary>
    /// The holder's durable conflict proves it had kept a known file rather than a
    /// rename/recreate. The path lookup deliberately runs after the fresh scan:
    /// a same-path replacement must be uploaded from disk, not withheld as an absence.
    /// </summary>
    public static bool IsHeldLocalAbsence(
        int? localVersion,
        int relayVersion,
        bool localFileExists,
        bool absenceHeld) =>
        localVersion is > 0 && !localFileExists && absenceHeld;


    /// <summary>
    /// Inventory for the distinct quorum/reconciliation state that HOLDS a
    /// known file absent. This supplies no body and therefore cannot make
    /// peer-stage truthful: it is excluded from peer actions and transferred
    /// totals and is consumed only to compute missing-file and owner signals.
    /// Delete provenance may prove this absence; an orphaned common record may not.
    /// </summary>
    public static SyncableInventory HeldAbsentInventory(
        IEnumerable<(string RelativePath, string Kind, string? RelatedPath)> holds,
        Func<string, LocalStateEntry?> state,
        Func<string, bool> fileExists,
        Func<string, bool>? scanned = null,
        Func<string, LocalStateEntry, long?>? unrecordedSize = null)
    {
        // Unlike the plan's own set, this one is ordinal, so case variants of a hold path are
        // counted separately.
        var paths = new HashSet<string>(StringComparer.Ordinal);
        int files = 0;
        long bytes = 0;
        foreach (var hold in holds)
        {
            // Only delete-type holds can prove a known absence; every other kind is skipped.
            if (hold.Kind is not ("delete" or "rename-source-delete" or "remote-rename-source")) continue;
            var path = Normalize(hold.RelativePath);
            // A blank path, a directory marker or a path already counted is skipped, so each file
            // adds at most once.
            if (path.Length == 0 || IsDirectoryMarker(path) || !paths.Add(path)) continue;

            // A present, freshly scanned promote whose holder and kind prove the
            // other holder had this path absent is represented by the converging
            // promote through Need. Do not demand local bytes the holder cannot have.
            if (RepresentedByPresentNewName(path, hold.Kind, hold.RelatedPath, scanned ?? fileExists, state)) continue;

            var entry = state(path);
            // A file with no last synced hash was never known here, and a file still on disk is
            // not absent; neither counts.
            if (entry?.LastSyncedHash is null || fileExists(path)) continue;
            files++;
            // Recorded size wins, then the fallback size; with neither, the file counts with zero
            // bytes.
            bytes += Math.Max(0, entry.SizeBytes ?? unrecordedSize?.Invoke(path, entry) ?? 0);
        }
        return new SyncableInventory(files, bytes);
    }

    /// <summary>
    /// Whether a missing known file is represented by a converging present promote. Source-first rename is
    /// owned only by its destination; delete needs the independent presence of
    /// the related path, and a case variant is the same destination inode.
    /// </summary>
    public static bool RepresentedByPresentNewName(
        string relativePath,
        string kind,
        string? relatedPath,
        Func<string, bool> scanned,
        Func<string, LocalStateEntry?> state)
    {
        if (string.IsNullOrWhiteSpace(relatedPath)) return false;
        var path = Normalize(relativePath);
        var related = Normalize(relatedPath);
        // A related path equal to the source, or one not seen by the scan, cannot represent the
        // missing file.
        if (related.Length == 0 || string.Equals(related, path, StringComparison.Ordinal) ||
            !scanned(related)) return false;
        // On a case-insensitive filesystem the destination is the same inode
        // whose lowercase source path this member has never materialized.
        // The freshly present path is the existence proof that no local delete runs.
        if (string.Equals(related, path, StringComparison.OrdinalIgnoreCase)) return true;
        // Besides a case variant, only a source-first rename whose destination has no synced
        // history here counts as represented.
        return kind == "rename-source-delete" && state(related)?.LastSyncedHash is null;
    }

    /// <summary>
    /// Reported count/size includes clients withheld for pending/low disk or missing
    /// known bytes, even when those files were not scanned this cycle. Explicit delete
    /// metadata may represent a held known absence but creates no local bytes and no
    /// transfer work. Every HELD byte must be destination-durable and bounded by the
    /// already-composed transfer/deletion preflight before acknowledgement.
    /// </summary>
    public static SyncableInventory LocalInventory(
        int scannedFiles,
        long scannedBytes,
        PendingContentPlan plan,
        SyncableInventory heldAbsent) =>
        new(scannedFiles + Math.Max(plan.HeldAbsentFileCount, heldAbsent.FileCount),
            scannedBytes + Math.Max(plan.HeldAbsentByteCount, heldAbsent.TotalBytes));

    private static bool IsDirectoryMarker(string path) =>
        path.Equals(".vellator.dir", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith("/.vellator.dir", StringComparison.OrdinalIgnoreCase);

    public bool ShouldMaterialize(string markerRelativePath) =>
        DirectoryMarkerPolicy.ShouldMaterialize(markerRelativePath, _paths);

    /// <summary>
    /// Backslashes become slashes and leading slashes are removed, so "\a\b" and "/a/b" both give
    /// "a/b".
    /// </summary>
    private static string Normalize(string path) => path.Replace('\\', '/').TrimStart('/');
}
