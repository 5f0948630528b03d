/*
 * Builds the ordered list of status issues for one sync report. FromReport maps the report's
 * primary Cause to at most one issue, then appends issues for secondary conditions, both the
 * caller's folderKeyBlocked and uploadsHeld flags and report counters above zero, skipping any
 * code already present. Every issue goes through the local Add helper, which stamps it with the
 * caller's agent id, sequence, generation and observation time, marks it active, and refuses
 * entries past MaxIssues. ReportsFolderKeyBlocked reads the same folder-key condition back from a
 * report's Cause or its active issues.
 */
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Sync;

/// <summary>Single authoring path for the status issue taxonomy built from a sync report.</summary>
public static class SyncStatusIssueProjection
{
    // A local preflight/export summary can name many over-limit files; the issue list is capped
    // at this many entries.
    public const int MaxIssues = 32;

    /// <summary>True when the report's primary Cause is the folder-key wait, or when its issues
    /// carry an active folder_key_unavailable entry.</summary>
    public static bool ReportsFolderKeyBlocked(SyncStatusReport? report)
        => report != null && (report.Cause == SyncCause.FolderKeyUnavailable || (report.Issues?.Any(issue => issue.Active && issue.Code == FolderKeyUnavailableCode) ?? false));

    // The folder-key ask's stable issue code.
    public const string FolderKeyUnavailableCode = "folder_key_unavailable";

    // Local-preflight skips and local transfer export skips expose this issue code.
    public const string FileOverRelayLimitCode = "file_over_relay_limit";

    /// <summary>All issues visible in one report: the primary cause first, then the other
    /// conditions the report still carries.</summary>
    public static IReadOnlyList<SyncStatusIssue> FromReport(SyncStatusReport report, string agentInstanceId, long reportSequence, long assignmentGeneration, DateTimeOffset observedAtUtc, bool folderKeyBlocked = false, bool uploadsHeld = false)
    {
        // Add captures this list, so insertion order is the order callers see: the primary-cause
        // issue, if any, comes first.
        var issues = new List<SyncStatusIssue>();
        // A Cause with no case here adds no primary issue, and LocalDivergence can also add none,
        // so the list may start with a secondary condition or be empty.
        switch (report.Cause)
        {
            case SyncCause.DiskFull:
                Add("disk_full", SyncStatusIssueScope.LocalReceive);
                break;
            case SyncCause.AuthExpired:
                Add("signed_out", SyncStatusIssueScope.Membership);
                break;
            case SyncCause.RootMissing:
                // The root being absent/not-a-directory/unreadable is the receive folder missing.
                Add("root_missing", SyncStatusIssueScope.LocalReceive);
                break;
            case SyncCause.QuotaExceeded:
                Add("quota_exceeded", SyncStatusIssueScope.LocalPublish);
                break;
            case SyncCause.LocalFolderUnreadable:
                Add("local_folder_unreadable", SyncStatusIssueScope.LocalReceive);
                break;
            case SyncCause.FolderNotWritable:
                Add("folder_not_writable", SyncStatusIssueScope.LocalReceive);
                break;
            case SyncCause.FileOverRelayLimit:
                Add(FileOverRelayLimitCode, SyncStatusIssueScope.LocalPublish, report.OverRelayLimitFiles);
                break;
            case SyncCause.FolderKeyUnavailable:
                Add(FolderKeyUnavailableCode, SyncStatusIssueScope.Membership);
                break;
            case SyncCause.ServerUnreachable:
                Add("server_unreachable", SyncStatusIssueScope.Transport);
                break;
            case SyncCause.PeerOffline:
                Add("peer_offline", SyncStatusIssueScope.Transport);
                break;
            case SyncCause.PeerSyncing:
                Add("peer_syncing", SyncStatusIssueScope.Transport);
                break;
            case SyncCause.PeerStatusUnknown:
                Add("peer_status_unknown", SyncStatusIssueScope.Transport);
                break;
            case SyncCause.RateLimited:
                Add("rate_limited", SyncStatusIssueScope.Transport);
                break;
            case SyncCause.FileInUse:
                // Counts whichever is larger, so FilesInUse 2 and BlockedFiles 5 gives 5; the
                // later file_in_use check then sees the code and adds nothing.
                Add("file_in_use", SyncStatusIssueScope.LocalReceive, Math.Max(report.FilesInUse, report.BlockedFiles));
                break;
            case SyncCause.JoinedNotSyncing:
                Add("joined_not_syncing", SyncStatusIssueScope.Membership);
                break;
            case SyncCause.NoSubscriber:
                Add("no_subscriber", SyncStatusIssueScope.Membership, report.QueuedUploads);
                break;
            case SyncCause.DonorWait:
                // The reason is FolderKeyUnavailable when the known donor needs access and
                // BlockStorageUnavailable otherwise; the same choice below keeps the reason
                // consistent whether donor_wait is primary or secondary.
                Add("donor_wait", SyncStatusIssueScope.LocalReceive, report.WaitingForDonorFiles, report.KnownDonorNeedsAccess ? SyncStatusIssueReason.FolderKeyUnavailable : SyncStatusIssueReason.BlockStorageUnavailable);
                break;
            case SyncCause.LocalDivergence:
                // The divergence is only reported when it is not an automatic restaging.
                if (!ManifestShortfall.IsAutomaticRestaging(report))
                {
                    // When this is skipped as an automatic restaging, the secondary check further
                    // down still adds a conflicts issue if ConflictDecisionsRequired is above
                    // zero, e.g. 3 pending decisions give conflicts with count 3.
                    Add("local_divergence", SyncStatusIssueScope.PreservedCopy, report.ConflictDecisionsRequired);
                }
                break;
            case SyncCause.PathCollision:
                Add("path_collision", SyncStatusIssueScope.LocalReceive, report.PathCollisions);
                break;
            case SyncCause.LocalChangesNotShared:
                Add("local_changes_not_shared", SyncStatusIssueScope.LocalPublish, report.LocalChangesNotSharedCount);
                break;
            case SyncCause.DownloadIntegrityFailure:
                // As the primary cause the count is BlockedFiles with no reason; the secondary
                // path instead counts IntegrityFailures and sets reason Unknown.
                Add("download_integrity_failure", SyncStatusIssueScope.Verification, report.BlockedFiles);
                break;
            case SyncCause.UploadsHeld:
                Add("uploads_held", SyncStatusIssueScope.LocalPublish, report.QueuedUploads);
                break;
            case SyncCause.Unknown:
                // Surfaced as unknown machine evidence only — nothing owner-actionable.
                Add("unknown", SyncStatusIssueScope.Verification);
                break;
        }

        // Independent conditions the report still carries alongside the primary cause. These
        // are emitted after the primary issue (if any), skipping codes already present; the cap
        // stops at MaxIssues.
        if (folderKeyBlocked && !issues.Any(i => i.Code == FolderKeyUnavailableCode))
        {
            // Runs only from the caller's flag; when Cause was already FolderKeyUnavailable the
            // presence check stops a second copy.
            Add(FolderKeyUnavailableCode, SyncStatusIssueScope.Membership);
        }
        if (uploadsHeld && !issues.Any(i => i.Code == "uploads_held"))
        {
            // Counts QueuedUploads, the same figure the primary UploadsHeld case uses.
            Add("uploads_held", SyncStatusIssueScope.LocalPublish, report.QueuedUploads);
        }
        if (report.WaitingForDonorFiles > 0 && !issues.Any(i => i.Code == "donor_wait"))
        {
            Add("donor_wait", SyncStatusIssueScope.LocalReceive, report.WaitingForDonorFiles, report.KnownDonorNeedsAccess ? SyncStatusIssueReason.FolderKeyUnavailable : SyncStatusIssueReason.BlockStorageUnavailable);
        }
        // local_divergence and conflicts both carry ConflictDecisionsRequired, so either code
        // already present suppresses this one.
        if (report.ConflictDecisionsRequired > 0 && !issues.Any(i => (i.Code == "local_divergence" || i.Code == "conflicts")))
        {
            Add("conflicts", SyncStatusIssueScope.PreservedCopy, report.ConflictDecisionsRequired);
        }
        if (report.FilesInUse > 0 && !issues.Any(i => i.Code == "file_in_use"))
        {
            // Unlike the primary FileInUse case this counts only FilesInUse, without BlockedFiles.
            Add("file_in_use", SyncStatusIssueScope.LocalReceive, report.FilesInUse);
        }
        if (report.IntegrityFailures > 0 && !issues.Any(i => i.Code == "download_integrity_failure"))
        {
            Add("download_integrity_failure", SyncStatusIssueScope.Verification, report.IntegrityFailures, SyncStatusIssueReason.Unknown);
        }
        if (report.LocalChangesNotSharedCount > 0 && !issues.Any(i => i.Code == "local_changes_not_shared"))
        {
            Add("local_changes_not_shared", SyncStatusIssueScope.LocalPublish, report.LocalChangesNotSharedCount);
        }
        if (report.PathCollisions > 0 && !issues.Any(i => i.Code == "path_collision"))
        {
            Add("path_collision", SyncStatusIssueScope.LocalReceive, report.PathCollisions);
        }
        if (report.OverRelayLimitFiles > 0 && !issues.Any(i => i.Code == FileOverRelayLimitCode))
        {
            Add(FileOverRelayLimitCode, SyncStatusIssueScope.LocalPublish, report.OverRelayLimitFiles);
        }
        if (report.OwnerPendingDecisions > 0)
        {
            // An open owner decision, not a device problem.
            Add("owner_pending_decisions", SyncStatusIssueScope.Membership, report.OwnerPendingDecisions);
        }

        // An empty list means the cause had no mapping or was an automatic restaging, and no flag
        // or counter raised a secondary issue.
        return issues;

        // A null count or reason means the issue carries no figure or sub-reason; every issue is
        // created with Active set to true.
        void Add(string code, SyncStatusIssueScope scope, int? count = null, SyncStatusIssueReason? reason = null)
        {
            // The secondary checks run in a fixed order, so if the cap were reached, the
            // conditions checked last would be the ones left out.
            if (issues.Count >= MaxIssues) return; // the cap stops at MaxIssues
            // EpisodeId hashes the report's FolderId with the code and keeps the first 12 bytes of
            // the SHA-256 digest as 24 lowercase hex characters, so the same code in the same
            // folder maps to the same key across reports.
            issues.Add(new SyncStatusIssue
            {
                Code = code,
                EpisodeId = EpisodeId(report.FolderId, code),
                AgentInstanceId = agentInstanceId,
                ReportSequence = reportSequence,
                AssignmentGeneration = assignmentGeneration,
                ObservedAtUtc = observedAtUtc,
                Scope = scope,
                Count = count,
                Active = true,
                Reason = reason,
            });
        }
    }

    /// <summary>Stable episode key: folder × code.</summary>
    public static string EpisodeId(string folderId, string code)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("vellator:status:" + folderId + ":" + code)).AsSpan(0, 12)).ToLowerInvariant();
}
