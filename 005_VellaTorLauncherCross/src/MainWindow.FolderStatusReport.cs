/*
 * Applies one sync status report from the agent to its folder row. Each report is filtered against
 * the agent UI run tracker and envelope ordering, then cached per folder and classified by the
 * presentation reducer into a row kind. That kind drives the row's state, status text and
 * attention text, and a still-valid sync-check proof may then override it. The cached report, the
 * held local changes, the stored row kind and the sync-check proofs are shared across calls:
 * subscription snapshots can invalidate a proof and repaint its row. Every painted report ends by
 * refreshing the device "not syncing" banner, which is decided from the reachability reports and
 * the account poll.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using VellaTor.Core;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using FolderSubscriptions = VellaTor.Launcher.Cross.Services.FolderSubscriptions;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// isRelocalize marks a repaint of an already-cached report, so side effects such as idle
    /// notes, progress registration, root parking and the structured refresh are skipped.
    /// isFreshObservation marks a newly received report, which gets the envelope ordering check and
    /// a recorded receive time. source ties the report to an agent UI run.
    /// </summary>
    private void ApplyFolderStatusReportCoreAt(
        SyncStatusReport r,
        bool isRelocalize,
        bool isFreshObservation,
        DateTimeOffset observedUtc,
        AgentUiEvent? source)
    {
        // While the run for this folder is incomplete, only reports that carry a source can paint;
        // unsourced ones are dropped without any bookkeeping.
        if (_agentUiRuns.IsIncomplete(r.FolderId) && source is null)
            return;
        // A sourced report the run tracker refuses is logged as rejected and never reaches the
        // cache.
        if (source is not null && !_agentUiRuns.CanAcceptStatus(source, r))
        {
            ObserveAgentUiRender(source, "source-rejected", false);
            return;
        }
        // A pendingGap is a sourced, non-scanning report that would heal a gap in the run. It
        // stops the local scan flag from being folded in below, and once it is committed it also
        // removes the folder's scan entry.
        var pendingGap = source is not null
            && r.Phase != SyncPhase.Scanning
            && _agentUiRuns.WouldHealGap(source);
        // Local scanning and recent in-flight telemetry are projected into the report before
        // normalization; every later step reads this normalized r, not the raw input.
        r = SyncStatusInvariant.Normalize(ProjectObservedActivity(
            r,
            _folderScans.IsScanning(r.FolderId) && !pendingGap,
            _telemetry.HasRecentInFlight(r.FolderId, observedUtc)));
        // With no row for the folder, the report is dropped uncached, so a later repaint has
        // nothing to replay.
        var vm = _folderViewModels.FirstOrDefault(f => f.FolderId == r.FolderId);
        if (vm is null)
        {
            ObserveAgentUiRender(source, "missing-row", false);
            return;
        }

        if (TryPaintExcludedFolder(vm))
        {
            ObserveAgentUiRender(source, "excluded", false);
            return;
        }

        // While sync is stopping, live reports paint AgentNotRunning. A relocalize still falls
        // through, so the cached report is repainted with new strings.
        if (_syncStopping && !isRelocalize)
        {
            ApplyFolderState(vm, FolderSyncState.AgentNotRunning);
            ObserveAgentUiRender(source, "sync-stopping", false);
            return;
        }

        // The envelope is compared with the last cached report or, failing that, the one saved
        // before a gap; a refused envelope is dropped before it overwrites the cache.
        if (isFreshObservation)
        {
            var previousStatus = _lastStatusByFolder.TryGetValue(r.FolderId, out var previous)
                ? previous
                : (_agentUiStatusOrderingBeforeGap.TryGetValue(r.FolderId, out var gapPrevious)
                    ? gapPrevious
                    : null);
            if (previousStatus is not null
                && !AcceptStatusEnvelopeForFolder(r, previousStatus))
            {
                ObserveAgentUiRender(source, "old-envelope", false);
                return;
            }
        }
        // Commit happens only after every early return above, so a report dropped for a missing
        // row, an exclusion, a stop or an old envelope is never committed to the run.
        if (source is not null && _agentUiRuns.CommitStatus(source, r))
        {
            if (pendingGap)
                _folderScans.Remove(r.FolderId);
            _telemetry.NoteFolderIdle(r.FolderId);
        }
        // The pre-gap ordering baseline is used at most once: any report that gets this far
        // discards it.
        _agentUiStatusOrderingBeforeGap.Remove(r.FolderId);

        // Runs before the cache is overwritten below, while the previous report is still stored.
        TrackHeldLocalChanges(r, isFreshObservation, observedUtc);
        // oldConflicts is null on a folder's first report; oldReport is also reused for the
        // hold-release note.
        int? oldConflicts = _lastStatusByFolder.TryGetValue(r.FolderId, out var oldReport)
                ? oldReport.Conflicts
                : (int?)null;
        _lastStatusByFolder[r.FolderId] = r;
        if (isFreshObservation && oldReport is not null)
            UploadLedgerStartup.NoteFolderHoldReleased(oldReport.Cause, r.Cause);
        if (isFreshObservation)
            _lastStatusReceivedUtcByFolder[r.FolderId] = observedUtc;
        // The first argument is the result of adding the folder to the structured set, so a
        // folder's first structured report can trigger a recount as well as a change in conflicts.
        if (ShouldRecountOnStatus(_structuredFolders.Add(r.FolderId), oldConflicts, r.Conflicts))
            RequestConflictCountRefresh();
        // From here on the report counts as cached even if the root-overlap block returns before
        // any painting.
        ObserveAgentUiRender(source, "cached", true);

        // Root overlap block: the agent reports ordinary readiness while a separate invariant
        // blocks every entry.
        if (vm.IsRootOverlapBlocked)
        {
            if (!isRelocalize) RefreshStructuredSyncStatus();
            return;
        }

        // Activity and "Checked recently" evidence observes acknowledged work/check boundaries.
        if (!isRelocalize
            && ((r.Phase == SyncPhase.Idle && r.FilesTotal <= r.FilesDone)
                || (r.Phase == SyncPhase.Complete
                    && r.FilesTotal <= r.FilesDone
                    && r.BytesTotal == 0
                    && r.QueuedUploads == 0)
                || r.Cause == SyncCause.Rebalancing))
        {
            // Idle is noted when the agent is idle with no files left (for example FilesTotal 10
            // and FilesDone 10, but not FilesDone 9), when it is complete with no bytes or queued
            // uploads left, or when it is rebalancing or waiting on the server.
            _telemetry.NoteFolderIdle(r.FolderId);
        }
        else if (!isRelocalize && r.Cause == SyncCause.WaitingServer)
            _telemetry.NoteFolderIdle(r.FolderId);

        // Every live report counts as progress for the folder's stuck tracker, whatever its phase.
        if (!isRelocalize && _folderStuck.TryGetValue(r.FolderId, out var prog))
            prog.RegisterProgress();

        // The reducer also receives the row's current state, which lets kinds such as
        // RestingUnchanged keep the earlier painting.
        var presentation = FolderPresentationReducer.ReduceStructuredStatus(
            vm.SyncState,
            r,
            isFreshObservation,
            HasUnknownRequiredPeer(r.FolderId, DateTimeOffset.UtcNow));
        // Held local changes take priority over the terminal waits, so the row explains the
        // unshared changes instead of the missing subscriber or donor.
        bool isTerminalWait = presentation is FolderRowKind.NoSubscriber
            or FolderRowKind.WaitingDonor;
        if (isTerminalWait && _heldLocalChangesByFolder.ContainsKey(r.FolderId))
            presentation = FolderRowKind.LocalChangesNotShared;
        // This kind is stored before any sync-check override and is overwritten further down if a
        // current proof applies.
        _lastFolderRowKindByFolder[r.FolderId] = presentation;
        SyncCheckPresentation.FolderRowPresentation? syncCheckPresentation = null;
        // Cases that assign no StatusText leave whatever text the row already had at this point;
        // the canonical diagnosis below runs for every kind.
        switch (presentation)
        {
            case FolderRowKind.Syncing:
                ApplyFolderState(vm, FolderSyncState.Syncing);
                vm.StatusText = Loc.T(SyncingStatusKey(r.Phase));
                break;
            case FolderRowKind.Preparing:
                ApplyFolderState(vm, FolderSyncState.Syncing);
                vm.StatusText = Loc.T("Dash_State_Preparing");
                break;
            case FolderRowKind.UpToDate:
                ApplyFolderState(vm, FolderSyncState.InSync);
                // A plain UpToDate row keeps its existing status text unless a coverage wait is
                // noted.
                if (NoteCoverageWait(r))
                    vm.StatusText = Loc.T("SyncCheck_Incomplete_Title");
                break;
            case FolderRowKind.UpToDateVerified:
                ApplyFolderState(vm, FolderSyncState.InSync);
                vm.StatusText = NoteCoverageWait(r)
                    ? Loc.T("SyncCheck_Incomplete_Title")
                    : Loc.T("Dash_State_UpToDate");
                // When fleet coverage is incomplete, the attention text is the Why from a one-off
                // diagnosis projection. Otherwise it is the localized "checked ago" text built
                // from the last verification time.
                vm.AttentionReason = r.FleetCoverageIncomplete
                    ? FolderStatusDiagnosisProjector.Project(new FolderStatusDiagnosisSnapshot
                    {
                        State = FolderSyncState.InSync,
                        RowKind = FolderRowKind.UpToDateVerified,
                        Report = r,
                        ReportReceivedUtc = DateTimeOffset.UtcNow,
                        AgentRunning = true,
                        PeerDeviceNamesById = RelevantFolderDeviceNamesById(r.FolderId),
                        OnlinePeerDeviceIds = OnlineFolderPeerIds(r.FolderId, DateTimeOffset.UtcNow),
                    })!.Why
                    : Loc.TF("Dash_Verified_CheckedAgo", LauncherHelpers.FormatTimeAgo(r.LastVerifiedUtc));
                break;
            case FolderRowKind.Checking:
                ApplyFolderState(vm, FolderSyncState.Checking);
                break;
            case FolderRowKind.Backfill:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.AttentionReason = Loc.TF("Dash_Attention_Backfill", r.FilesDone, r.FilesTotal);
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.DiskFull:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.StatusText = Loc.T("Dash_State_DiskFull");
                vm.AttentionReason = Loc.T("Dash_Attention_DiskFull"); vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.RootMissing:
                PaintRootMissing(vm);
                // Parking happens only on live reports, so a relocalize repaint cannot park the
                // folder again.
                if (!isRelocalize) ParkRootMissingFolder(r.FolderId);
                break;
            case FolderRowKind.SignedOut:
                var session = AccountSessionForUi;
                // A null session counts as not signed out, just like true. The row shows the
                // signed-out error only when the session is false or the expired banner is already
                // showing.
                if (session is not false && !SessionExpiredBanner.IsVisible)
                {
                    ApplyFolderState(vm, FolderSyncState.Offline);
                }
                else
                {
                    ApplyFolderState(vm, FolderSyncState.Error);
                    vm.StatusText = Loc.T("Dash_State_SignedOut");
                    vm.AttentionReason = Loc.T("Dash_Attention_SignedOut"); vm.AttentionIsSticky = true;
                }
                break;
            case FolderRowKind.Quota:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.StatusText = Loc.T("Dash_State_QuotaExceeded");
                vm.AttentionReason = Loc.T("Dash_Attention_Quota"); vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.LocalFolderUnreadable:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.StatusText = Loc.T("Dash_State_LocalFolderUnreadable");
                vm.AttentionReason = Loc.T("Dash_Attention_LocalFolderUnreadable"); vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.FolderNotWritable:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.StatusText = Loc.T("Dash_State_FolderNotWritable");
                vm.AttentionReason = Loc.T("Dash_Attention_FolderNotWritable"); vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.FileOverRelayLimit:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.StatusText = Loc.T("Dash_State_FileOverRelayLimit");
                vm.AttentionReason = FolderStatusDiagnosisProjector.DescribeOverRelayLimit(r);
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.JoinedNotSyncing:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.AttentionReason = Loc.T("Dash_Attention_JoinedNotSyncing");
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.FolderKeyUnavailable:
                // A non-null label means the key was never offered to a peer: the row is then
                // Pending with sticky attention. Otherwise it is an Error with non-sticky
                // attention.
                var neverOfferedPeer = FolderKeyNeverOfferedLabel(vm);
                bool waitingForDestination = neverOfferedPeer is not null;
                ApplyFolderState(vm, waitingForDestination
                    ? FolderSyncState.Pending : FolderSyncState.Error);
                vm.AttentionIsSticky = waitingForDestination;
                vm.StatusText = FolderStatusDiagnosisProjector.FolderKeyUnavailableHeadline(
                    neverOfferedPeer is not null);
                vm.AttentionReason = neverOfferedPeer is not null
                    ? FolderStatusDiagnosisProjector.FolderKeyNeverOfferedWhy(
                        neverOfferedPeer, vm.OwnershipKnown && vm.IsOwner)
                    : Loc.T("Dash_Attention_FolderKeyUnavailable");
                break;
            case FolderRowKind.LocalDivergence:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.AttentionReason = Loc.T("Dash_Attention_LocalDivergence");
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.PathCollision:
                ApplyFolderState(vm, FolderSyncState.Error);
                // The collision headline is chosen by whether any sanitized inbound paths remain,
                // not by the raw list.
                vm.StatusText = SyncStatusReport.SanitizeAffectedPaths(r.IncompatibleInboundPaths, false).Count > 0
                    ? Loc.T("FolderName_Headline")
                    : Loc.T("Dash_State_PathCollision");
                vm.AttentionReason = FolderStatusDiagnosisProjector.PathCollisionAttention(r);
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.LocalChangesNotShared:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.AttentionReason = DescribeLocalChangesNotShared(
                    ReadAuthoritativeFolderRole(r.FolderId));
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.Conflicts:
                ApplyFolderState(vm, FolderSyncState.Error);
                // The count is formatted with N0, so the current culture groups the digits, for
                // example 1234 becomes "1,234" under an English culture.
                vm.AttentionReason = Loc.TF("Dash_Attention_Conflicts", r.ConflictDecisionsRequired.ToString("N0"));
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.NoSubscriber:
                ApplyFolderState(vm, FolderSyncState.NoDevices);
                vm.AttentionReason = DescribeTerminalWait(presentation, r);
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.WaitingDonor:
                // A donor wait is Pending and non-sticky, while a stranded folder is a sticky
                // Error; both resolve the donor peers for their text.
                var donorPeers = ResolveDonorWaitPeers(r.FolderId);
                ApplyFolderState(vm, FolderSyncState.Pending);
                vm.StatusText = DescribeDonorWaitStatus(r, donorPeers);
                vm.AttentionReason = DescribeTerminalWait(presentation, r, donorPeers);
                break;
            case FolderRowKind.StrandedNoDonor:
                var strandedPeers = ResolveDonorWaitPeers(r.FolderId);
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.AttentionReason = DescribeTerminalWait(presentation, r, strandedPeers);
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.WaitingServer:
                ApplyFolderState(vm, FolderSyncState.Offline);
                vm.AttentionReason = Loc.T("Dash_Waiting_Server");
                break;
            case FolderRowKind.WaitingPeer:
                ApplyFolderState(vm, FolderSyncState.Pending);
                vm.StatusText = DescribeWaitingPeerStatus(r);
                // VerifyDeferredToLargerPeer selects the incomplete-check body, and WaitingPeer or
                // NoOwnerPresent with nothing queued selects "peer syncing". Any other cause shows
                // the queued count, for example NoOwnerPresent with 3 queued uploads.
                vm.AttentionReason = r.Cause == SyncCause.VerifyDeferredToLargerPeer
                    ? Loc.T("SyncCheck_Incomplete_Body")
                    : (r.Cause == SyncCause.WaitingPeer
                       || (r.Cause == SyncCause.NoOwnerPresent && r.QueuedUploads == 0)
                        ? Loc.T("Dash_Waiting_PeerSyncing")
                    : Loc.TF("Dash_Waiting_Peer", r.QueuedUploads));
                break;
            case FolderRowKind.WaitingRateLimited:
                // A rate-limited folder still paints as Syncing, with non-sticky attention.
                ApplyFolderState(vm, FolderSyncState.Syncing);
                vm.AttentionReason = Loc.T("Dash_Waiting_RateLimited");
                break;
            case FolderRowKind.WaitingFileInUse:
                ApplyFolderState(vm, FolderSyncState.Pending);
                vm.AttentionReason = Loc.TF("Dash_Waiting_FileInUse", r.BlockedFiles);
                break;
            case FolderRowKind.WaitingUploadsHeld:
                ApplyFolderState(vm, FolderSyncState.Pending);
                vm.StatusText = Loc.T("Dash_State_UploadsHeld");
                vm.AttentionReason = Loc.T("Dash_Waiting_UploadsHeld");
                break;
            case FolderRowKind.BlockedGeneric:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.AttentionReason = Loc.T("Dash_Attention_NoProgress");
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.DownloadIntegrityFailure:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.AttentionReason = Loc.T("Dash_Attention_NoProgress");
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.RestingUnchanged:
                // Auto-sync cycles and periodic idle re-emits hold last good state.
                break;
        }

        // The proof lookup runs after every row kind, so a current sync-check proof overrides the
        // reducer's painting. Its state, stickiness and stored kind replace the values set above.
        syncCheckPresentation = ResolveFreshSyncCheckPresentation(
            r,
            observedUtc);
        if (syncCheckPresentation is not null)
        {
            ApplyFolderState(vm, syncCheckPresentation.State);
            vm.AttentionIsSticky = syncCheckPresentation.State == FolderSyncState.Error;
            if (_syncCheckProofByFolder.TryGetValue(r.FolderId, out var proof))
            {
                // A timed-out check on a Complete report is reclassified from the report itself;
                // otherwise the row kind comes from the check result.
                presentation = proof.Folder.Status == SyncCheckStatus.TimedOut
                    && r.Phase == SyncPhase.Complete
                    ? FolderPresentationReducer.ClassifyStatusRow(r, false, false)
                    : RowKindForSyncCheckResult(proof.Folder, proof.RefusePass);
            }
            else
            {
                presentation = RowKindForState(
                    syncCheckPresentation.State,
                    r);
            }
            _lastFolderRowKindByFolder[r.FolderId] = presentation;
        }

        // For held local changes, both the diagnosis and its start time come from the held
        // snapshot rather than the latest report.
        var diagnosisReport = presentation == FolderRowKind.LocalChangesNotShared
            && _heldLocalChangesByFolder.TryGetValue(r.FolderId, out var held)
            ? held.Report
            : r;
        ApplyCanonicalFolderDiagnosis(
            vm,
            presentation,
            diagnosisReport,
            syncCheckPresentation?.Detail,
            observedUtc: observedUtc,
            coordinationStartedUtc: presentation == FolderRowKind.LocalChangesNotShared
                && _heldLocalChangesByFolder.TryGetValue(r.FolderId, out var heldStart)
                    ? heldStart.StartedUtc
                    : null);

        // Settled, no-transfer states clear any leftover progress so the row shows no stale
        // percentage.
        if (FolderPresentationReducer.IsSettledNoTransferState(vm.SyncState))
        {
            vm.ProgressText = string.Empty;
            vm.ProgressPercent = 0;
        }
        vm.ExcludedNote = DescribeExcludedNote(r);
        // When local files are unreadable, the tooltip describes them instead of showing the
        // generic exclusion tip.
        vm.ExcludedNoteTooltip = r.UnreadableLocalFiles > 0
            ? FolderStatusDiagnosisProjector.DescribeLocalUnreadable(r)
            : Loc.T("Dash_Excluded_Tip");

        // The detail pane is rebuilt only when it is open on this folder.
        if (_folderDetailOpenFolderId == r.FolderId)
            PopulateFolderDetail(r.FolderId);

        if (!isRelocalize)
            RefreshStructuredSyncStatus();
        // The banner is refreshed even on relocalize, so its text follows the current language.
        RefreshDeviceSyncBanner();
    }

    /// <summary>
    /// Matches the WaitingPeer attention text above: NoOwnerPresent with queued uploads reads as
    /// Pending, and every other waiting cause reads as waiting for a peer.
    /// </summary>
    internal static string DescribeWaitingPeerStatus(SyncStatusReport r)
        => r.Cause == SyncCause.NoOwnerPresent && r.QueuedUploads > 0
            ? Loc.T("Dash_State_Pending")
            : Loc.T("Dash_State_WaitingForPeer");

    /// <summary>
    /// Returns the row presentation for a stored sync-check proof while that proof still matches
    /// the report, and null otherwise. A proof that fails any check is removed, so once stale it
    /// cannot come back on a later report.
    /// </summary>
    private SyncCheckPresentation.FolderRowPresentation? ResolveFreshSyncCheckPresentation(
        SyncStatusReport report,
        DateTimeOffset nowUtc)
    {
        // Held local changes or a root binding refusal discard the proof outright, so neither can
        // be hidden behind a passed check.
        if (_heldLocalChangesByFolder.ContainsKey(report.FolderId) || HasRootBindingRefusal(report.FolderId))
        {
            _syncCheckProofByFolder.Remove(report.FolderId);
            return null;
        }
        if (!_syncCheckProofByFolder.TryGetValue(report.FolderId, out var proof))
            return null;
        // The proof is current only for an idle report with no cause and a non-blank digest equal
        // (ordinal) to the proof's, before its expiry and within the verification freshness
        // window. For example, a matching digest during Syncing still drops the proof.
        var proofIsCurrent = report.Phase == SyncPhase.Idle
            && report.Cause == SyncCause.None
            && !string.IsNullOrWhiteSpace(report.Digest)
            && string.Equals(report.Digest, proof.Digest, StringComparison.Ordinal)
            && nowUtc < proof.ExpiresAtUtc
            && FolderPresentationReducer.IsVerificationFresh(proof.VerifiedUtc, nowUtc);
        if (proofIsCurrent)
            return SyncCheckPresentation.FolderRow(proof.Folder, proof.RefusePass);
        _syncCheckProofByFolder.Remove(report.FolderId);
        return null;
    }

    /// <summary>
    /// The proof is compared with the new snapshot before that snapshot is stored. If the enabled
    /// full-sync device set differs, or the proof recorded no set, the proof is invalidated and its
    /// row repainted.
    /// </summary>
    private void StoreFolderSubscriptionSnapshot(string folderId, FolderSubscriptions snapshot)
    {
        if (_syncCheckProofByFolder.TryGetValue(folderId, out var proof))
        {
            var enabled = EnabledFullSyncDeviceIds(snapshot);
            if (proof.SubscribedDeviceIds is null || !proof.SubscribedDeviceIds.SetEquals(enabled))
                InvalidateSyncCheckProof(folderId);
        }
        _folderSubscriptionSnapshots[folderId] = snapshot;
    }

    /// <summary>
    /// Reverts a row to Checking after its proof is invalidated, but only while the row still shows
    /// that proof's result.
    /// </summary>
    private void RepaintInvalidatedSyncCheckProof(
        string folderId,
        SyncCheckResultProof proof)
    {
        var row = _folderViewModels.FirstOrDefault(candidate => candidate.FolderId == folderId);
        if (row is null)
            return;
        var presentation = SyncCheckPresentation.FolderRow(
            proof.Folder,
            proof.RefusePass);
        var rowKind = RowKindForSyncCheckResult(proof.Folder, proof.RefusePass);
        // The reducer owns the row when a diagnosis exists and the stored kind equals the kind
        // this proof maps to; in that case the status text need not match.
        var reducerOwnsStructuredPresentation = row.StatusDiagnosis is not null
            && _lastFolderRowKindByFolder.TryGetValue(folderId, out var diagnosisRow)
            && diagnosisRow == rowKind;
        // Only stop a check that is still presenting or reducer-owning its own
        // result. All higher-priority states remain untouched.
        if (row.SyncState != presentation.State
            || (!reducerOwnsStructuredPresentation
                && !string.Equals(
                    row.StatusText,
                    presentation.StatusText,
                    StringComparison.Ordinal)))
            return;
        // The stored kind is updated to Checking along with the state, so later diagnosis and
        // repaint checks see the revert.
        ApplyFolderState(row, FolderSyncState.Checking);
        _lastFolderRowKindByFolder[folderId] = FolderRowKind.Checking;
        row.AttentionIsSticky = false;
    }

    /// <summary>
    /// Only enabled devices supporting full folder sync count; blank ids are dropped, and ids
    /// differing only by case collapse into one entry.
    /// </summary>
    private static IReadOnlySet<string> EnabledFullSyncDeviceIds(
        FolderSubscriptions snapshot)
        => snapshot.Devices
            .Where(device => device.Enabled && device.SupportsFullFolderSync)
            .Select(device => device.DeviceId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Does nothing when no proof is stored; otherwise the removed proof is used to repaint its
    /// row.
    /// </summary>
    private void InvalidateSyncCheckProof(string folderId)
    {
        if (_syncCheckProofByFolder.Remove(folderId, out var proof))
            RepaintInvalidatedSyncCheckProof(folderId, proof);
    }

    /// <summary>
    /// Clears every proof without repainting; rows keep their current painting until the next
    /// report.
    /// </summary>
    private void ClearSyncCheckProofs()
        => _syncCheckProofByFolder.Clear();

    /// <summary>
    /// A forced banner is left untouched. Session-expired or signed-out banners hide this one
    /// unless the device identity is blocked.
    /// </summary>
    private void RefreshDeviceSyncBanner()
    {
        if (_forceNotSyncingBanner)
            return;
        if ((SessionExpiredBanner.IsVisible || SignedOutBanner.IsVisible) && !IsDeviceIdentityBlocked)
        {
            NotSyncingBanner.IsVisible = false;
            return;
        }
        // No account poll is passed while the sync UI is unavailable, so only reports and the
        // identity block decide the banner.
        var state = EvaluateDeviceSyncBanner(
            CurrentReachabilityReports(),
            _updateChecker?.UpdateAvailable == true,
            IsDeviceIdentityBlocked,
            IsSyncUiUnavailable
                ? null
                : _deviceReachability.Read(CaptureDevicePresentationContext(), DateTimeOffset.UtcNow),
            identityBlockTransient: IsDeviceIdentityBlockTransient);
        if (!state.Show)
        {
            NotSyncingBanner.IsVisible = false;
            return;
        }
        // The identity block wins over an update suggestion, and the update suggestion wins over
        // the plain unreachable text.
        NotSyncingBannerText.Text = state.Reason == DeviceSyncBannerReason.IdentityBlocked
            ? Loc.T("Main_DeviceIdentityBlocked")
            : state.SuggestUpdate
            ? Loc.T("Dash_NotSyncing_UpdateMayFix")
            : Loc.T("Dash_NotSyncing_CantReachServer");
        NotSyncingUpdateButton.IsVisible = state.SuggestUpdate;
        NotSyncingBanner.IsVisible = true;
    }

    /// <summary>
    /// Opens the update page through the shell; a blank URL is ignored and any failure to start is
    /// swallowed.
    /// </summary>
    private void NotSyncingUpdateClicked(object? sender, RoutedEventArgs e)
    {
        var url = _updateChecker?.UpdatePageUrl;
        if (string.IsNullOrWhiteSpace(url)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* opening the release page is best-effort */ }
    }

    /// <summary>
    /// A transient identity block shows as server-unreachable with no update suggestion, and a
    /// persistent one shows as IdentityBlocked. Otherwise the banner shows only when the server is
    /// judged unreachable, and suggests an update only then; the reason stays default when it is
    /// hidden.
    /// </summary>
    internal static DeviceSyncBannerState EvaluateDeviceSyncBanner(
        IReadOnlyCollection<SyncStatusReport> reports,
        bool updateAvailable,
        bool identityBlocked = false,
        DeviceCatalogRefreshResult? accountPoll = null,
        DateTimeOffset? now = null,
        bool identityBlockTransient = false)
    {
        if (identityBlocked && identityBlockTransient)
            return new(true, false, DeviceSyncBannerReason.ServerUnreachable);
        if (identityBlocked)
            return new(true, false, DeviceSyncBannerReason.IdentityBlocked);
        var unreachable = IsDeviceServerUnreachable(reports, accountPoll, now);
        return new(unreachable, unreachable && updateAvailable,
            unreachable ? DeviceSyncBannerReason.ServerUnreachable : default);
    }

    /// <summary>
    /// Unreachable needs no positive evidence and at least one negative signal. Positive evidence
    /// is an Ok account poll, or any cause-free report that is staging, syncing, or idle and
    /// verified within the freshness window, with a verification time not in the future. Negative
    /// is an Unreachable poll or any AgentBlocked report. So a null poll with one AgentBlocked
    /// report and one cause-free Syncing report is reachable, and empty reports with a null poll
    /// are reachable too.
    /// </summary>
    internal static bool IsDeviceServerUnreachable(
        IReadOnlyCollection<SyncStatusReport> reports,
        DeviceCatalogRefreshResult? accountPoll = null,
        DateTimeOffset? now = null)
    {
        // Callers can pin the clock through now; otherwise the current UTC time is used.
        var observedNow = now ?? DateTimeOffset.UtcNow;
        return !(accountPoll == DeviceCatalogRefreshResult.Ok
               || reports.Any(r => r.Cause == SyncCause.None
                   && (r.Phase == SyncPhase.Staging
                       || r.Phase == SyncPhase.Syncing
                       || (r.Phase == SyncPhase.Idle
                           && r.Verified
                           && r.LastVerifiedUtc is { } verified
                           && verified <= observedNow
                           && observedNow - verified
                               <= DeviceReachabilityEvidence.Freshness))))
            && (accountPoll == DeviceCatalogRefreshResult.Unreachable
                || reports.Any(r => r.Cause == SyncCause.AgentBlocked));
    }
}
