using VellaTor.Core.Sync;

namespace VellaTor.Server;

/// <summary>
/// Presents filesystem history for sync. A move is an independently restart-safe retract/resolve
/// pair; snapshots and downstream polls never observe a synthetic retract for an active unversioned
/// move. Legacy generic-retract hints may still emit old retract identities for that compatibility path.
/// </summary>
internal static class SyncSnapshotProjector
{
    /// <summary>
    /// Paths group case-insensitively, so "A.txt" and "a.txt" merge into one entry; a blank
    /// folderId includes every folder.
    /// </summary>
    public static List<SyncSnapshotRecord> Build(
        IReadOnlyCollection<FileRecord> records,
        string folderId
    ) =>
        records
            .Where(record =>
                string.IsNullOrWhiteSpace(folderId)
                || record.FolderId.Equals(folderId, StringComparison.Ordinal)
            )
            .GroupBy(record => record.FolderId, StringComparer.Ordinal)
            .SelectMany(folder =>
                folder.GroupBy(record => record.RelativePath, StringComparer.OrdinalIgnoreCase))
            .Select(group =>
                new
                {
                    Live = group.Where(record => !record.IsDeleted)
                        .OrderByDescending(record => record.Version)
                        .FirstOrDefault(),
                    EffectiveVersion = group.Max(record => record.Version),
                }
            )
            // A path can also have delete events recorded AFTER its live version was retracted
            // — a rename destination that was later renamed again, e.g. A->B->C. The max-version
            // predicate then selects the trailing delete instead of the live row, and dropping
            // the whole path leaks that version through cursor-based polling: the peer deletes a
            // local copy it was still told to fetch, converging to empty. Anything that was not
            // renamed away but left no version that is not deleted has been deleted.
            .Where(candidate => candidate.Live is not null)
            .Select(candidate => new SyncSnapshotRecord(
                candidate.Live!.Id,
                candidate.Live.RelativePath,
                candidate.Live.OriginalFileName,
                candidate.Live.StoredFileName,
                candidate.Live.Size,
                candidate.Live.ContentHash,
                candidate.EffectiveVersion,
                candidate.Live.UploadedAtUtc,
                LogicalSizeBytes: candidate.Live.LogicalSizeBytes,
                LogicalContentHash: candidate.Live.LogicalContentHash,
                WireSizeBytes: candidate.Live.WireSizeBytes,
                WireContentHash: candidate.Live.WireContentHash
            ))
            .OrderBy(record => record.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToList();

    internal static FileRecord ApplyRenameHintForListing(
        FileRecord record,
        ActiveRenameResolution? hint
    )
    {
        // Single holds because one non-deleted record yields one group; a deleted record yields
        // none and Single throws.
        var snapshot = ApplyRenameHint(
            Build(new[] { record }, record.FolderId).Single(),
            hint
        );

        if (string.IsNullOrEmpty(snapshot.RenamedToRelativePath))
        {
            return record;
        }

        // A path equal to the destination ignoring case means a case-only rename, so the record
        // takes the new spelling in place rather than being marked as renamed away.
        return record.RelativePath.Equals(
            snapshot.RenamedToRelativePath,
            StringComparison.OrdinalIgnoreCase)
            ? record with { RelativePath = snapshot.RenamedToRelativePath }
            : record with { RenamedToRelativePath = snapshot.RenamedToRelativePath };
    }

    /// <summary>
    /// Synthesises the source side of an unversioned rename that is still in flight. The deletion
    /// ledger already records it as a ready-but-unpolled delete, so announcing the source path as
    /// changed gives both consumers the same shape: <c>pollForChanges</c> restages and drops the
    /// old path, and <c>ReconcileWithServer</c>'s one-step rename detection pairs the fetched
    /// destination with that staged delete instead of deleting the file and re-downloading it.
    /// </summary>
    internal static FileRecord AnnounceRenameSource(
        FileRecord source,
        string oldPath,
        string newPath
    ) => source with { RelativePath = oldPath, RenamedToRelativePath = newPath };

    internal static SyncSnapshotRecord ApplyRenameHint(
        SyncSnapshotRecord record,
        ActiveRenameResolution? hint
    )
    {
        var decision = RenameResolutionPolicy.ProjectSnapshot(
            record.RelativePath,
            record.Version,
            hint);
        // A resolution from the policy takes precedence over the announcement checks below.
        if (decision.IsResolution)
        {
            return record with
            {
                Version = decision.Version,
                RenamedToRelativePath = decision.DestinationRelativePath,
                Operation = 5,
            };
        }

        // The hint applies only to the exact source version it was issued for; other versions pass
        // through unchanged.
        if (hint is null
            || record.Version != hint.Version
            || !record.RelativePath.Equals(
                hint.SourceRelativePath,
                StringComparison.OrdinalIgnoreCase))
        {
            return record;
        }

        var disposition = RenameResolutionPolicy.Classify(
            hint.SourceRelativePath,
            hint.DestinationRelativePath);
        // A Noop disposition leaves the record as is, so no rename is announced for it.
        return disposition == RenameAnnouncementDisposition.Noop
            ? record
            : record with
            {
                RelativePath = hint.SourceRelativePath,
                RenamedToRelativePath = hint.DestinationRelativePath,
                Operation = disposition == RenameAnnouncementDisposition.CaseOnly
                    ? 5
                    : 0,
            };
    }
}
