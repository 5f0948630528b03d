/*
 * Makes a sync status report agree with its own counters. Each nonzero problem counter folds its
 * cause into the current one through SyncCausePriority.SelectPrimary, in a fixed order. A blocking
 * result forces the Blocked phase, the verified flag is recomputed, and the blocked-file count is
 * raised to cover unreadable and over-limit files.
 */
namespace VellaTor.Core.Sync;

public static class SyncStatusInvariant
{
    public static SyncStatusReport Normalize(SyncStatusReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        var cause = report.WaitingForDonorFiles > 0
            ? SyncCausePriority.SelectPrimary(report.Cause, SyncCause.DonorWait)
            : report.Cause;

        if (report.IntegrityFailures > 0)
            cause = SyncCausePriority.SelectPrimary(cause, SyncCause.DownloadIntegrityFailure);

        if (report.UnreadableLocalFiles > 0)
            cause = SyncCausePriority.SelectPrimary(cause, SyncCause.LocalFolderUnreadable);

        if (report.OverRelayLimitFiles > 0)
            cause = SyncCausePriority.SelectPrimary(cause, SyncCause.FileOverRelayLimit);

        // Only blocking causes override the phase; other causes keep the report's phase.
        var blocking = SyncCausePriority.IsBlocking(cause);
        // Verified stays true only if the report already claims it and nothing is pending: in
        // sync, no cause, a verification time, no queued uploads and all files done.
        var verified = report.Verified
            && report.Phase == SyncPhase.InSync
            && cause == SyncCause.None
            && report.LastVerifiedUtc.HasValue
            && report.QueuedUploads == 0
            && report.FilesDone >= report.FilesTotal;

        return report with
        {
            Cause = cause,
            Phase = blocking ? SyncPhase.Blocked : report.Phase,
            Verified = verified,
            BlockedFiles = Math.Max(
                report.BlockedFiles,
                Math.Max(report.UnreadableLocalFiles, report.OverRelayLimitFiles))
        };
    }
}
