/*
 * Turns folder sync facts into decisions for one folder row without holding any state of its own.
 * ReduceStructuredStatus is the entry point for a status report. It works out whether the row's
 * current settled state should outlast the report, using IsDeviceFactRestingState and the
 * offline-release predicates. It then passes that flag to ClassifyStatusRow, which maps the
 * report's cause and phase to a FolderRowKind. The remaining predicates compare timestamps against
 * two fixed freshness windows, or test state sets, to decide when a latch is kept, retracted or
 * overridden by live progress.
 */
using System;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Pure behavior decisions for one folder row. The view model consumes these
/// decisions; this file contains no Avalonia, process, watcher, TCP, or timer
/// state so truth tables can exercise the live branches directly.
/// </summary>
internal static partial class FolderPresentationReducer
{
    internal const int DonorWaitStrandedHours = 24;

    /// <summary>
    /// Assigns the state directly with no transition checks, so callers must already have settled
    /// the decision through the predicates below.
    /// </summary>
    internal static void SetState(FolderViewModel folder, FolderSyncState state)
    {
        folder.SyncState = state;
    }

    internal static FolderRowKind ReduceStructuredStatus(
        FolderSyncState current,
        SyncStatusReport report,
        bool isFreshObservation,
        bool hasUnknownPeer = false)
    {
        // Request/observation-owned rows have no cached Core report. A
        // status reply can prove the agent is alive, but it does not decide
        // membership or latest-state acceptance, so it cannot replace those
        // rows with a structured status result.
        if (current == FolderSyncState.NotSyncedHere)
        {
            return FolderRowKind.RestingUnchanged;
        }

        // Only Offline can ever be released, because both release predicates require current ==
        // Offline. For example, Quota with a fresh report still rests. Offline with a fresh, idle,
        // cause-free, verified report sets restingWins to false, so the row becomes
        // UpToDateVerified.
        bool restingWins = IsDeviceFactRestingState(current)
            && (!isFreshObservation || !StatusReleasesOfflineLatch(current, report));
        return ClassifyStatusRow(report, restingWins, hasUnknownPeer);
    }

    /// <summary>
    /// Hard-failure causes ignore restingWins and always surface, as do DownloadIntegrity and a
    /// Paused phase. Waiting causes collapse to RestingUnchanged whenever restingWins is set. Any
    /// cause not listed becomes BlockedGeneric.
    /// </summary>
    internal static FolderRowKind ClassifyStatusRow(
        SyncStatusReport report,
        bool restingWins,
        bool hasUnknownPeer = false) => report.Cause switch
        {
            SyncCause.KeyupNoSpace => FolderRowKind.DiskFull,
            SyncCause.RootMissing => FolderRowKind.RootMissing,
            SyncCause.SignedOut => FolderRowKind.SignedOut,
            SyncCause.Quota => FolderRowKind.Quota,
            SyncCause.LocalFolderUnreadable => FolderRowKind.LocalFolderUnreadable,
            SyncCause.FolderNotWritable => FolderRowKind.FolderNotWritable,
            SyncCause.FileOverRelayLimit => FolderRowKind.FileOverRelayLimit,
            SyncCause.JoinedNotSyncing => FolderRowKind.JoinedNotSyncing,
            SyncCause.FolderKeyUnavailable => FolderRowKind.FolderKeyUnavailable,
            SyncCause.PartialReplacement =>
                VellaTor.Core.Sync.ManifestShortfall.IsAutomaticRestaging(report)
                    ? restingWins
                        ? FolderRowKind.RestingUnchanged
                        : FolderRowKind.Preparing
                    : FolderRowKind.LocalDivergence,
            SyncCause.CaseCollision => FolderRowKind.PathCollision,
            SyncCause.LocalChangesNotShared => FolderRowKind.LocalChangesNotShared,
            SyncCause.NoSubscriber => FolderRowKind.NoSubscriber,
            SyncCause.DonorWait =>
                report.DonorEvidence == DonorWaitEvidence.Expired
                    ? FolderRowKind.StrandedNoDonor
                    : FolderRowKind.WaitingDonor,
            SyncCause.ServerUnreachable =>
                restingWins ? FolderRowKind.RestingUnchanged : FolderRowKind.WaitingServer,
            SyncCause.PeerOffline =>
                restingWins
                    ? FolderRowKind.RestingUnchanged
                    : FolderRowKind.WaitingPeer,
            SyncCause.PeerConnectionLost =>
                restingWins ? FolderRowKind.RestingUnchanged : FolderRowKind.WaitingPeer,
            SyncCause.PeerWithdrawn =>
                restingWins ? FolderRowKind.RestingUnchanged
                            : FolderRowKind.WaitingPeer,
            SyncCause.RateLimited => restingWins
                ? FolderRowKind.RestingUnchanged
                : FolderRowKind.WaitingRateLimited,
            SyncCause.TcpBackoff => restingWins
                ? FolderRowKind.RestingUnchanged
                : FolderRowKind.WaitingFileInUse,
            SyncCause.UploadQueued => restingWins
                ? FolderRowKind.RestingUnchanged
                : FolderRowKind.WaitingUploadsHeld,
            SyncCause.DownloadIntegrity => FolderRowKind.DownloadIntegrityFailure,
            SyncCause.None => report.ConflictDecisionsRequired > 0
                ? FolderRowKind.Conflicts
                : report.QueuedUploads > 0 && report.Phase == SyncPhase.Idle
                    ? restingWins
                        ? FolderRowKind.RestingUnchanged
                        : FolderRowKind.Syncing
                    : hasUnknownPeer && report.Phase == SyncPhase.Idle
                        ? restingWins
                            ? FolderRowKind.RestingUnchanged
                            : FolderRowKind.WaitingPeer
                        : report.Phase switch
                        {
                            SyncPhase.Uploading or SyncPhase.Downloading =>
                                restingWins ? FolderRowKind.RestingUnchanged : FolderRowKind.Syncing,
                            SyncPhase.SnapshotInbound =>
                                restingWins ? FolderRowKind.RestingUnchanged : FolderRowKind.Preparing,
                            SyncPhase.Paused => FolderRowKind.BlockedGeneric,
                            _ when restingWins => FolderRowKind.RestingUnchanged,
                            _ when report.FilesTotal > report.FilesDone && report.FilesTotal > 0 => FolderRowKind.Backfill,
                            _ when report.Verified
                                   && report.LastVerifiedUtc is not null => FolderRowKind.UpToDateVerified,
                            _ => FolderRowKind.Checking
                        },
            _ => FolderRowKind.BlockedGeneric
        };

    internal static bool ShouldRetractPollOwnedLatch(
        FolderSyncState current,
        bool hasCachedStatus,
        bool agentRunning,
        bool hasSyncPeer = true)
    {
        // The `is ... or ...` pattern binds tighter than `&&`. The result is true only with a
        // cached status, a sync peer, and a current state of NoDevices, NoLongerShared or Offline.
        // A missing cached status always keeps the latch.
        return hasCachedStatus
            && !(current == FolderSyncState.AgentNotRunning && agentRunning)
            && (hasSyncPeer && current is FolderSyncState.NoDevices or FolderSyncState.NoLongerShared
                or FolderSyncState.Offline);
    }

    /// <summary>
    /// Either a verified idle report or an active transfer is enough to lift Offline. No other
    /// current state is affected.
    /// </summary>
    internal static bool StatusReleasesOfflineLatch(
        FolderSyncState current,
        SyncStatusReport report) =>
        VerifiedStatusReleasesOffline(current, report)
        || ActiveTransferReleasesOffline(current, report);

    /// <summary>
    /// An idle, cause-free, verified report lifts Offline: the agent reached the server and
    /// confirmed the folder since the latch was set.
    /// </summary>
    internal static bool VerifiedStatusReleasesOffline(
        FolderSyncState current,
        SyncStatusReport report) =>
        current == FolderSyncState.Offline
        && report.Cause == SyncCause.None
        && report.Phase == SyncPhase.Idle
        && report.Verified
        && report.LastVerifiedUtc is not null;

    /// <summary>
    /// Unlike the verified path, an upload or download in progress lifts Offline even when the
    /// report is not verified, since data is visibly moving.
    /// </summary>
    internal static bool ActiveTransferReleasesOffline(
        FolderSyncState current,
        SyncStatusReport report) =>
        current == FolderSyncState.Offline
        && report.Cause == SyncCause.None
        && report.Phase is SyncPhase.Uploading or SyncPhase.Downloading;

    internal static bool ShouldKeepCurrentDuringSubscriptionOutage(
        SyncStatusReport? latestStatus,
        bool agentRunning,
        DateTimeOffset? lastStatusReceivedUtc,
        DateTimeOffset nowUtc)
    {
        // Every condition must hold. The report must have arrived no more than 75 s ago and not in
        // the future, and it must be idle, cause-free and verified. For example, a report received
        // 60 s ago that was verified 20 minutes ago returns true, while one verified 31 minutes
        // ago returns false.
        if (agentRunning
            && lastStatusReceivedUtc is { } receivedAt
            && nowUtc >= receivedAt
            && nowUtc - receivedAt <= StatusReportFreshnessWindow
            && latestStatus is not null
            && latestStatus.Phase == SyncPhase.Idle
            && latestStatus.Cause == SyncCause.None
            && latestStatus.Verified
            && latestStatus.LastVerifiedUtc is { } lastVerified)
        {
            return IsVerificationFresh(lastVerified, nowUtc);
        }

        return false;
    }

    /// <summary>
    /// StatusReportFreshnessWindow bounds how old a received report may be.
    /// VerificationFreshnessWindow separately bounds how old its verification may be.
    /// </summary>
    internal static readonly TimeSpan StatusReportFreshnessWindow = TimeSpan.FromSeconds(75);
    internal static readonly TimeSpan VerificationFreshnessWindow = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Only the upper bound is checked. A lastVerifiedUtc later than nowUtc gives a negative span,
    /// which counts as fresh.
    /// </summary>
    internal static bool IsVerificationFresh(DateTimeOffset lastVerifiedUtc, DateTimeOffset nowUtc)
        => nowUtc - lastVerifiedUtc <= VerificationFreshnessWindow;

    /// <summary>
    /// Returns false for a null time or a time ahead of nowUtc. The bound is inclusive, so a report
    /// received exactly 75 s ago is still fresh.
    /// </summary>
    internal static bool IsStatusReportFresh(
        DateTimeOffset? receivedAtUtc,
        DateTimeOffset nowUtc)
        => receivedAtUtc is { } received
           && nowUtc >= received
           && nowUtc - received <= StatusReportFreshnessWindow;

    /// <summary>
    /// Settled device-fact states the status lane may replace only on
    /// a fresh observation that releases the offline latch.
    /// </summary>
    internal static bool IsDeviceFactRestingState(FolderSyncState state)
        => state is
            FolderSyncState.Offline or
            FolderSyncState.Quota or
            FolderSyncState.SignedOut or
            FolderSyncState.PausedNoFolder or
            FolderSyncState.ExcludedFromSync or
            FolderSyncState.UpdatedFromPhone;

    /// <summary>
    /// Extends the resting states with Conflicts, PathCollision and InSync: states where no
    /// transfer is running but the row is settled.
    /// </summary>
    internal static bool IsSettledNoTransferState(FolderSyncState state)
        => IsDeviceFactRestingState(state)
           || state is FolderSyncState.Conflicts or FolderSyncState.PathCollision
               or FolderSyncState.InSync;

    internal static bool ShouldPromoteLiveProgressState(
        FolderSyncState current,
        FolderTransferProgress progress)
    {
        // Promotion needs progress that is both active and not stalled. Offline and the other
        // device-fact states are absent from the list, so live progress alone never promotes them
        // here.
        return progress.IsActive
            && !progress.IsStalled
            && current is FolderSyncState.WaitingForPeer
                or FolderSyncState.Conflicts
                or FolderSyncState.PathCollision
                or FolderSyncState.InSync
                or FolderSyncState.AgentNotRunning;
    }
}
