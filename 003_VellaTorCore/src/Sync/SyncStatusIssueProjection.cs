using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Sync;

/// <summary>
/// Deterministically projects a client-private sync status observation into the
/// bounded, structured states a signed report may carry.
///
/// The projection is pure: no device, path, name, or plaintext is read, stored, or
/// emitted, and the count of issues per report is hard-capped. Episode ids are
/// SHA-256 over only (folder id, issue code) — stable restarts of the same existing
/// condition, distinct for distinct conditions.
/// </summary>
public static class SyncStatusIssueProjection
{
    /// <summary>Hard per-report cap on structured issues (bounded payload).</summary>
    public const int MaxIssues = 32;

    /// <summary>The key-unavailable fold-forward code (client halt state).</summary>
    public const string FolderKeyUnavailableCode = "folder_key_unavailable";

    public const string FileOverRelayLimitCode = "file_over_relay_limit";

    /// <summary>The server's definitive quota-denial code (path/hash-free).</summary>
    public const string QuotaExceededCode = "quota_exceeded";

    /// <summary>
    /// The server-capacity issue emitted when the client can observe opaque relay
    /// capacity separately from offline quota.
    /// </summary>
    public const string RelayCapacityCode = "relay_capacity";

    public const string E2ePolicyDowngradeRefusedCode = "e2e_policy_downgrade_refused";
    public const string E2ePlaintextRevisionRefusedCode = "e2e_plaintext_revision_refused";
    public const string E2eDeviceWithoutEncryptionCode = "e2e_device_without_encryption";

    /// <summary>
    /// Returns false for a null report. A null Issues list counts as no issues, and only active
    /// issues are checked.
    /// </summary>
    public static bool ReportsFolderKeyBlocked(SyncStatusReport report) =>
        report is not null
        && (report.Cause == SyncCause.FolderKeyUnavailable
            || (report.Issues?.Any(issue => issue.Active && issue.Code == FolderKeyUnavailableCode) ?? false));

    /// <summary>
    /// The same rules as ReportsFolderKeyBlocked apply, for the device-without-encryption hold.
    /// </summary>
    public static bool ReportsDeviceWithoutE2eHold(SyncStatusReport report) =>
        report is not null
        && (report.Cause == SyncCause.E2eDeviceWithoutEncryption
            || (report.Issues?.Any(issue => issue.Active && issue.Code == E2eDeviceWithoutEncryptionCode) ?? false));

    /// <summary>
    /// Returns the first active relay-capacity issue, or null when the report, its issue list or a
    /// match is absent.
    /// </summary>
    public static SyncStatusIssue? RelayCapacityIssue(SyncStatusReport report) =>
        report?.Issues?.FirstOrDefault(issue => issue.Active && issue.Code == RelayCapacityCode);

    /// <param name="folderKeyBlocked">
    /// True only when the caller still HOLDS a non-empty blocked set for this
    /// folder — the invariant the issue demands ("set is non-empty" ⇒ folder_key_unavailable).
    /// </param>
    /// <param name="uploadsHeld">
    /// True only when queued local uploads are currently held back by an unavailable
    /// folder/relay or receive-only setup. Queue depth alone is unrelated healthy work.
    /// </param>
    /// <param name="downgradeHeld">
    /// Refused optional-to-E2E policy cutover while the prior mode remains active.
    /// </param>
    /// <param name="plaintextRevisionRefused">
    /// Plaintext relay content was ignored in E2E mode; only a count/code leaves.
    /// </param>
    /// <param name="deviceWithoutE2eHeld">
    /// The device connection lacks an encrypted-transfers capability while the
    /// folder cannot safely transfer its plaintext fallback.
    /// </param>
    /// <param name="relayCapacityReason">
    /// The caller observed the server's path-free opaque capacity contract.
    /// When present, the issue appears even before its first automatic retry exists.
    /// </param>
    public static IReadOnlyList<SyncStatusIssue> FromReport(
        SyncStatusReport report,
        string agentInstanceId,
        long reportSequence,
        long assignmentGeneration,
        DateTimeOffset observedAtUtc,
        bool folderKeyBlocked = false,
        bool uploadsHeld = false,
        bool downgradeHeld = false,
        bool plaintextRevisionRefused = false,
        bool deviceWithoutE2eHeld = false,
        SyncStatusIssueReason? relayCapacityReason = null,
        SyncRelayCapacity? relayCapacity = null)
    {
        var issues = new List<SyncStatusIssue>();

        void Add(string code, SyncStatusIssueScope scope, int? count = null, SyncStatusIssueReason? reason = null, SyncRelayCapacity? capacity = null)
        {
            // Issues past MaxIssues are dropped silently, so the order of Add calls sets their
            // priority. The headline cause comes first and owner_pending_decisions last.
            if (issues.Count >= MaxIssues)
            {
                return;
            }

            // Every projected issue is created active.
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
                RelayCapacity = capacity
            });
        }

        // The folder's primary cause is the headline structured issue; secondary
        // conditions are added, never substituted.
        switch (report.Cause)
        {
            case SyncCause.DiskFull:
                Add("disk_full", SyncStatusIssueScope.Agent);
                break;
            case SyncCause.AuthExpired:
                Add("signed_out", SyncStatusIssueScope.Account);
                break;
            case SyncCause.RootMissing:
                Add("root_missing", SyncStatusIssueScope.Agent);
                break;
            case SyncCause.LocalFolderUnreadable:
                Add("local_folder_unreadable", SyncStatusIssueScope.Agent);
                break;
            case SyncCause.FolderNotWritable:
                Add("folder_not_writable", SyncStatusIssueScope.Agent);
                break;
            case SyncCause.FileOverRelayLimit:
                Add(FileOverRelayLimitCode, SyncStatusIssueScope.LocalSend, report.OverRelayLimitFiles);
                break;
            case SyncCause.E2ePolicyDowngradeRefused:
                Add(E2ePolicyDowngradeRefusedCode, SyncStatusIssueScope.Account);
                break;
            case SyncCause.E2ePlaintextRevisionRefused:
                Add(E2ePlaintextRevisionRefusedCode, SyncStatusIssueScope.Verification);
                break;
            case SyncCause.FolderKeyUnavailable:
                Add(FolderKeyUnavailableCode, SyncStatusIssueScope.Account);
                break;
            case SyncCause.E2eDeviceWithoutEncryption:
                Add(E2eDeviceWithoutEncryptionCode, SyncStatusIssueScope.Account);
                break;
            case SyncCause.ServerUnreachable:
                Add("server_unreachable", SyncStatusIssueScope.Blocked);
                break;
            case SyncCause.PeerOffline:
                Add("peer_offline", SyncStatusIssueScope.Blocked);
                break;
            case SyncCause.PeerSyncing:
                Add("peer_syncing", SyncStatusIssueScope.Blocked);
                break;
            case SyncCause.PeerStatusUnknown:
                Add("peer_status_unknown", SyncStatusIssueScope.Blocked);
                break;
            case SyncCause.RateLimited:
                Add("rate_limited", SyncStatusIssueScope.Blocked);
                break;
            case SyncCause.EncryptedUploadWaitingForRelay:
                Add("encrypted_upload_waiting_for_relay", SyncStatusIssueScope.Blocked, report.QueuedUploads);
                break;
            case SyncCause.FileInUse:
                // The larger of the two counts is reported, e.g. 2 files in use and 5 blocked
                // files give a count of 5. The secondary file_in_use below counts FilesInUse only.
                Add("file_in_use", SyncStatusIssueScope.Agent, Math.Max(report.FilesInUse, report.BlockedFiles));
                break;
            case SyncCause.JoinedNotSyncing:
                Add("joined_not_syncing", SyncStatusIssueScope.Account);
                break;
            case SyncCause.NoSubscriber:
                Add("no_subscriber", SyncStatusIssueScope.Account, report.QueuedUploads);
                break;
            case SyncCause.DonorWait:
                // A donor known to need access is reported as PeerDenied, and any other waiting
                // donor as Unreachable.
                Add("donor_wait", SyncStatusIssueScope.LocalReceive, report.WaitingForDonorFiles, report.KnownDonorNeedsAccess ? SyncStatusIssueReason.PeerDenied : SyncStatusIssueReason.Unreachable);
                break;
            case SyncCause.LocalDivergence:
                // Automatic restaging needs no user decision, so no local_divergence issue is
                // raised for it.
                if (!ManifestShortfall.IsAutomaticRestaging(report))
                    Add("local_divergence", SyncStatusIssueScope.ConflictReview, report.ConflictDecisionsRequired);
                break;
            case SyncCause.PathCollision:
                Add("path_collision", SyncStatusIssueScope.Agent, report.PathCollisions);
                break;
            case SyncCause.LocalChangesNotShared:
                Add("local_changes_not_shared", SyncStatusIssueScope.LocalSend, report.LocalChangesNotSharedCount);
                break;
            case SyncCause.DownloadIntegrityFailure:
                Add("download_integrity_failure", SyncStatusIssueScope.Verification, report.BlockedFiles);
                break;
            case SyncCause.UploadsHeld:
                Add("uploads_held", SyncStatusIssueScope.LocalSend, report.QueuedUploads);
                break;
            case SyncCause.Unknown:
                Add("unknown", SyncStatusIssueScope.Verification);
                break;
        }

        // QuotaExceeded has no case in the switch, so it is added here after the headline and at
        // most once.
        if (report.Cause == SyncCause.QuotaExceeded)
        {
            Add(QuotaExceededCode, SyncStatusIssueScope.LocalSend);
        }

        // Relay capacity is added whenever a reason is supplied, whatever the headline cause. The
        // capacity itself may still be null.
        if (relayCapacityReason.HasValue)
        {
            Add(RelayCapacityCode, SyncStatusIssueScope.Blocked, reason: relayCapacityReason, capacity: relayCapacity);
        }

        // Each secondary block adds its code only if the headline did not already emit it. A
        // second entry would repeat the same episode id.
        if (folderKeyBlocked
            && !issues.Any(issue => issue.Code == FolderKeyUnavailableCode))
        {
            Add(FolderKeyUnavailableCode, SyncStatusIssueScope.Account);
        }

        if (downgradeHeld
            && !issues.Any(issue => issue.Code == E2ePolicyDowngradeRefusedCode))
        {
            Add(E2ePolicyDowngradeRefusedCode, SyncStatusIssueScope.Account);
        }

        if (deviceWithoutE2eHeld
            && !issues.Any(issue => issue.Code == E2eDeviceWithoutEncryptionCode))
        {
            Add(E2eDeviceWithoutEncryptionCode, SyncStatusIssueScope.Account);
        }

        if (plaintextRevisionRefused
            && !issues.Any(issue => issue.Code == E2ePlaintextRevisionRefusedCode))
        {
            Add(E2ePlaintextRevisionRefusedCode, SyncStatusIssueScope.Verification);
        }

        // Secondary conditions reported alongside the headline cause.
        if (uploadsHeld
            && !issues.Any(issue => issue.Code == "uploads_held"))
        {
            Add("uploads_held", SyncStatusIssueScope.LocalSend, report.QueuedUploads);
        }

        if (report.WaitingForDonorFiles > 0)
        {
            if (!issues.Any(issue => issue.Code == "donor_wait"))
            {
                Add("donor_wait", SyncStatusIssueScope.LocalReceive, report.WaitingForDonorFiles, report.KnownDonorNeedsAccess ? SyncStatusIssueReason.PeerDenied : SyncStatusIssueReason.Unreachable);
            }
        }

        if (report.ConflictDecisionsRequired > 0)
        {
            // A LocalDivergence headline that was skipped for automatic restaging adds nothing
            // above. Pending decisions then surface here as "conflicts" instead.
            if (!issues.Any(issue => issue.Code is "local_divergence" or "conflicts"))
            {
                Add("conflicts", SyncStatusIssueScope.ConflictReview, report.ConflictDecisionsRequired);
            }
        }

        if (report.FilesInUse > 0)
        {
            if (!issues.Any(issue => issue.Code == "file_in_use"))
            {
                Add("file_in_use", SyncStatusIssueScope.Agent, report.FilesInUse);
            }
        }

        // This fallback counts IntegrityFailures with reason Unknown. The headline form counts
        // BlockedFiles and carries no reason.
        if (report.IntegrityFailures > 0)
        {
            if (!issues.Any(issue => issue.Code == "download_integrity_failure"))
            {
                Add("download_integrity_failure", SyncStatusIssueScope.Verification, report.IntegrityFailures, SyncStatusIssueReason.Unknown);
            }
        }

        if (report.LocalChangesNotSharedCount > 0)
        {
            if (!issues.Any(issue => issue.Code == "local_changes_not_shared"))
            {
                Add("local_changes_not_shared", SyncStatusIssueScope.LocalSend, report.LocalChangesNotSharedCount);
            }
        }

        if (report.PathCollisions > 0)
        {
            if (!issues.Any(issue => issue.Code == "path_collision"))
            {
                Add("path_collision", SyncStatusIssueScope.Agent, report.PathCollisions);
            }
        }

        if (report.OverRelayLimitFiles > 0)
        {
            if (!issues.Any(issue => issue.Code == FileOverRelayLimitCode))
            {
                Add(FileOverRelayLimitCode, SyncStatusIssueScope.LocalSend, report.OverRelayLimitFiles);
            }
        }

        // This code has no other source, so it needs no duplicate check.
        if (report.OwnerPendingDecisions > 0)
        {
            Add("owner_pending_decisions", SyncStatusIssueScope.Account, report.OwnerPendingDecisions);
        }

        return issues;
    }

    /// <summary>
    /// Stable, restart-safe episode id: SHA-256 over ONLY the folder-scoped issue
    /// subject. No device id, path, name, size, hash, or plaintext digest is mixed
    /// in (byte identity not required — restarts of one existing condition collapse).
    /// </summary>
    public static string EpisodeId(string folderId, string code)
    {
        // The id is built from the folder id and code alone, so two issues with the same code in
        // one folder share an id. The duplicate checks below keep each code to one entry per
        // report.
        var material = Encoding.UTF8.GetBytes("vellator:status:" + folderId + ":" + code);
        var digest = SHA256.HashData(material);
        // Only the first 12 of the 32 digest bytes are kept, giving 24 lowercase hex characters.
        // The same folder id and code always give the same id, so a repeat of one condition maps
        // to one episode.
        return Convert.ToHexString(digest.AsSpan()[..12]).ToLowerInvariant();
    }
}

public sealed record PeerProgressGap(
    string DeviceId,
    string Freshness,
    DateTimeOffset? ReportedAtUtc);
