/*
 * Turns folder view models and per-folder status observations into the Home sync line and its
 * Review button, and decides which incoming status reports may replace earlier ones.
 * ProjectHomeSyncStatus builds a state token and an optional attention target, calling
 * SelectSyncAttentionTarget for retrying or disk-full states and falling back to local workspace,
 * not-startable and stopped-agent checks. RenderSyncStatusLine reads cached state, details, relay
 * latency and attention fields, formats them through the Resolve and Format helpers, then calls
 * SetSyncAttentionAction. That call stores the folder id and count used later by
 * SyncAttentionActionClicked. The AcceptStatusEnvelope overloads order reports by assignment
 * generation, agent instance and sequence, with retired instance ids tracked per folder in
 * _statusEnvelopeStateByFolder.
 */
using Avalonia.Controls;
using Avalonia.Automation;
using Avalonia.Interactivity;
using Avalonia;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Writes one of two texts: an explicit unavailable reason, or state, details, latency and
        /// attention joined together. Both branches call SetSyncAttentionAction, so the Review
        /// button always matches what the line says.
        /// </summary>
        private void RenderSyncStatusLine()
        {
            // The public IP is rendered before the branch, so it refreshes even when the sync UI
            // is unavailable.
            RenderPublicIp();
            if (IsSyncUiUnavailable)
            {
                // Replacing an engine with an unavailable placeholder is not a prior
                // synchronization result. Do not retain per-folder errors across the
                // boundary; resolve the single explicit reason shown by the UI.
                var unavailableKey = ResolveUnavailableSyncLineKey(
                    IsDeviceIdentityBlocked,
                    ((Visual)SignedOutBanner).IsVisible,
                    AccountSessionForUi == false,
                    ((Visual)SessionExpiredBanner).IsVisible,
                    IsFirstRunSetupActive,
                    IsDeviceIdentityBlockTransient);
                // The resolver returns the generic session-expired key, which is swapped for the
                // current banner key only when that banner is one of the two
                // anonymous-session-ended variants.
                if (unavailableKey == "Main_SessionExpiredBanner"
                    && _sessionExpiredBannerKey is "Main_AnonymousSessionEndedBanner"
                        or "Main_AnonymousSessionEndedFoldersBanner")
                {
                    // An ended anonymous session keeps the wording of its own banner.
                    unavailableKey = _sessionExpiredBannerKey;
                }
                SyncStatusTextBlock!.Text = Loc.T(unavailableKey);
                // Passing null hides the Review button and resets the stored folder id and count
                // to null and 0, so a click cannot open a folder from an earlier state.
                SetSyncAttentionAction(null);
                return;
            }

            var stateToken = _lastSyncState;       // applied | pending | stopped
            var detailsToken = _lastSyncDetails;   // one of the allowlisted tokens

            var stateText = ResolveSyncStateText(stateToken);
            var detailText = ResolveSyncDetailText(detailsToken);
            // When the localized state and detail texts match, the core collapses to the
            // state-only format instead of repeating the word.
            var core = FormatSyncStatusCore(stateText, detailText);
            // Relay latency is wrapped in first, then the attention summary is appended after a
            // middle dot.
            var full = FormatSyncStatusLine(core, _lastRelayLatencyMs, _lastSyncAttentionTarget);
            SyncStatusTextBlock!.Text = full;
            // The button is bound to the same target whose summary was just appended, so its
            // tooltip and the line agree.
            SetSyncAttentionAction(_lastSyncAttentionTarget);
        }

        /// <summary>
        /// Ranks sources of attention in order: blocking causes from fresh reports for retrying or
        /// disk-full states, then a refused root binding, then not-startable folders, then stopped
        /// agents while retrying. Each later source runs only if the earlier ones found nothing.
        /// </summary>
        internal static HomeSyncStatusProjection ProjectHomeSyncStatus(
            IEnumerable<FolderViewModel> folders,
            IReadOnlyCollection<VellaTor.Launcher.Cross.State.StructuredFolderStatusObservation> observations,
            DateTimeOffset nowUtc)
        {
            // Materialized once because the list is scanned several times below.
            var folderList = folders.ToList();
            // A fresh "applied" report in a paused lane must not outshine a full folder queue.
            var stateToken = VellaTor.Launcher.Cross.State.StructuredSyncStatusProjection
                .FromObservations(observations, nowUtc);
            // A folder can be checking/reading/writing while its row status still
            // refers to the previous report. The Home footer must not present
            // that stale report as an idle "good state" while a real folder task
            // is active. (SYN-250)
            if (stateToken.State == "applied" && folderList.Any(folder =>
                    folder.SyncState is FolderSyncState.Checking
                        or FolderSyncState.Transferring
                        or FolderSyncState.Paused))
            {
                // Example: the observations project applied/idle while one folder is Transferring,
                // so the token becomes pending/running. Since running is neither retrying nor
                // disk-full, SelectSyncAttentionTarget is then skipped.
                stateToken = new VellaTor.Launcher.Cross.State.StructuredSyncStatusToken(
                    "pending",
                    "running");
            }
            // Only disk-full narrows selection to folders whose report cause is DiskFull. For
            // retrying, any eligible blocking cause may become the target.
            SyncCause? requiredCause = stateToken.Details == "disk-full" ? SyncCause.DiskFull : null;
            var syncAttention = stateToken.Details is "retrying" or "disk-full"
                ? SelectSyncAttentionTarget(folders, observations, nowUtc, requiredCause)
                : null;
            // Takes the first folder in list order whose diagnosis is a refused root binding and
            // whose row is in Error.
            var localWorkspaceAttention = folderList.FirstOrDefault(folder =>
                folder.StatusDiagnosis?.Code == "folder.root_binding_refused"
                && folder.SyncState == FolderSyncState.Error);
            // This early return also overrides the state token to pending/retrying, even when the
            // projection said applied. The count is 1 and the id list is null.
            if (syncAttention == null && localWorkspaceAttention != null)
            {
                var reason = localWorkspaceAttention.StatusDiagnosis!.HomeReason
                    ?? localWorkspaceAttention.StatusDiagnosis.WhatHappened;
                return new HomeSyncStatusProjection(
                    new VellaTor.Launcher.Cross.State.StructuredSyncStatusToken("pending", "retrying"),
                    new SyncAttentionTarget(
                        localWorkspaceAttention.FolderId,
                        localWorkspaceAttention.DisplayName,
                        reason,
                        $"{localWorkspaceAttention.DisplayName}: {reason}",
                        1,
                        null));
            }
            if (syncAttention == null)
            {
                // The NotStartableHere and ScopeExcludedHere sets are built for every state token,
                // not only retrying, and the token itself is left unchanged here.
                var notStartable = observations
                    .Where(observation => observation.NotStartableHere)
                    .Select(observation => observation.FolderId)
                    .ToHashSet(StringComparer.Ordinal);
                var scopeExcluded = observations
                    .Where(observation => observation.ScopeExcludedHere)
                    .Select(observation => observation.FolderId)
                    .ToHashSet(StringComparer.Ordinal);
                // A candidate needs an Attention-severity diagnosis other than a voluntary leave.
                // An agent_not_running diagnosis qualifies only when the folder is not
                // scope-excluded. Sorting is case-insensitive by name, then ordinal by id, so
                // "alpha" precedes "Beta" and ties resolve the same way every time.
                var scopeCandidates = folderList
                    .Where(folder => notStartable.Contains(folder.FolderId)
                        && folder.StatusDiagnosis is
                        {
                            Severity: VellaTor.Launcher.Cross.State.FolderStatusSeverity.Attention
                        } diagnosis
                        && diagnosis.Code != "folder.voluntary_leave"
                        && (diagnosis.Code != "folder.agent_not_running"
                            || !scopeExcluded.Contains(folder.FolderId)))
                    .OrderBy(folder => folder.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(folder => folder.FolderId, StringComparer.Ordinal)
                    .ToList();
                if (scopeCandidates.Count > 0)
                {
                    var firstFolder = scopeCandidates[0];
                    // A blank display name falls back to the folder id. One candidate gives
                    // "label: reason", and more than one gives the localized count message.
                    var folderLabel = string.IsNullOrWhiteSpace(firstFolder.DisplayName)
                        ? firstFolder.FolderId
                        : firstFolder.DisplayName;
                    var reason = firstFolder.StatusDiagnosis!.HomeReason
                        ?? firstFolder.StatusDiagnosis.Headline;
                    syncAttention = new SyncAttentionTarget(
                        firstFolder.FolderId,
                        folderLabel,
                        reason,
                        scopeCandidates.Count == 1
                            ? $"{folderLabel}: {reason}"
                            : Loc.TF("Home_Attention_FoldersNeedAttention", scopeCandidates.Count),
                        scopeCandidates.Count,
                        scopeCandidates.Select(folder => folder.FolderId).ToArray());
                }
            }
            // Stopped agents are blamed only while the state is retrying. Observations marked as
            // deliberately stopped or not startable here are excluded, so they are not counted
            // twice.
            if (syncAttention == null
                && stateToken.Details == "retrying")
            {
                var nonrunning = observations
                    .Where(observation => observation.KnownAgentNotRunning
                        && !observation.AgentRunning
                        && !observation.DeliberatelyNotRunning
                        && !observation.NotStartableHere)
                    .Select(observation => observation.FolderId)
                    .ToHashSet(StringComparer.Ordinal);
                // Only folders whose own diagnosis also says agent_not_running qualify, using the
                // same name-then-id ordering as the scope candidates.
                var candidates = folderList
                    .Where(folder => nonrunning.Contains(folder.FolderId)
                        && folder.StatusDiagnosis?.Code == "folder.agent_not_running")
                    .OrderBy(folder => folder.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(folder => folder.FolderId, StringComparer.Ordinal)
                    .ToList();
                if (candidates.Count > 0)
                {
                    var firstFolder = candidates[0];
                    var reason = firstFolder.StatusDiagnosis!.HomeReason
                        ?? firstFolder.StatusDiagnosis.Headline;
                    var affectedFolderIds = candidates.Select(folder => folder.FolderId).ToArray();
                    syncAttention = new SyncAttentionTarget(
                        firstFolder.FolderId,
                        firstFolder.DisplayName,
                        reason,
                        candidates.Count == 1
                            ? $"{firstFolder.DisplayName}: {reason}"
                            : Loc.TF("Home_Attention_FoldersNeedAttention", candidates.Count),
                        candidates.Count,
                        affectedFolderIds);
                }
            }
            // The token may be the pending/running upgrade from above, and the attention target
            // may be null when no source matched.
            return new HomeSyncStatusProjection(stateToken, syncAttention);
        }

        // Prioritizes durable causes without lossy bucket distance. SYN-234
        // rows must already have fresh SyncCause receipts; a supported peer's
        // missing required receipt/object is unassigned evidence for SYN-238.
        // Final tie-break is stable folder identity, independent of performance
        // snapshot order.
        internal static SyncAttentionTarget? SelectSyncAttentionTarget(
            IEnumerable<FolderViewModel> folders,
            IReadOnlyCollection<VellaTor.Launcher.Cross.State.StructuredFolderStatusObservation> observations,
            DateTimeOffset nowUtc,
            SyncCause? requiredCause = null)
        {
            // Folders with blank ids are skipped. If two folders share an id, the later one wins.
            var folderById = new Dictionary<string, FolderViewModel>(StringComparer.Ordinal);
            foreach (var folder in folders)
            {
                if (!string.IsNullOrWhiteSpace(folder.FolderId))
                {
                    folderById[folder.FolderId] = folder;
                }
            }

            var candidates = new List<(SyncAttentionTarget Target, SyncCause Cause)>();
            SyncAttentionTarget? primary = null;
            var primaryCause = SyncCause.None;

            foreach (var observation in observations)
            {
                // An observation is ignored when its agent is not running, it has no report, its
                // receipt is not fresh relative to nowUtc, or its folder is not in the map.
                if (!observation.AgentRunning
                    || observation.Report is null
                    || !FolderPresentationReducer.IsStatusReportFresh(
                        observation.ReceivedAtUtc,
                        nowUtc)
                    || !folderById.TryGetValue(observation.FolderId, out var folder))
                {
                    continue;
                }

                // The report is normalized before its cause is compared with requiredCause or
                // ranked.
                var report = SyncStatusInvariant.Normalize(observation.Report);
                if (requiredCause is { } selectedCause && report.Cause != selectedCause)
                {
                    // A global background miss must identify the same folder as
                    // the Home band, even when another folder has a higher
                    // priority peer/stale diagnostic.
                    continue;
                }
                // A report without a cause is ranked as ConflictDecisionRequired. Example: Cause
                // None with Phase Failed passes the check below and competes at that priority,
                // while Cause None, not failed, with zero pending decisions is dropped.
                var cause = report.Cause != SyncCause.None ? report.Cause : SyncCause.ConflictDecisionRequired;
                // SYN-238 makes the cause structurally exclusive. Disk-full is
                // local; FF-02's non-Android peer-existence diagnostic never
                // overlays a supported-peer present-but-unusable decision;
                // durable peer-existence causes never overlay conflict/mixed.
                if (!IsAutomaticAttentionEligible(report, cause)) continue;
                if (!SyncCausePriority.IsBlocking(cause)) continue;
                if (report.Cause == SyncCause.None
                    && report.Phase != SyncPhase.Failed
                    && report.ConflictDecisionsRequired <= 0)
                {
                    continue;
                }

                // The reason is taken from the diagnosis HomeReason, then AttentionReason, then
                // StatusText. A folder with no non-blank reason is not a candidate at all.
                var diagnosisReason = folder.StatusDiagnosis?.HomeReason;
                var fallbackReason = string.IsNullOrWhiteSpace(folder.AttentionReason)
                    ? folder.StatusText
                    : folder.AttentionReason;
                var reason = string.IsNullOrWhiteSpace(diagnosisReason)
                    ? fallbackReason
                    : diagnosisReason;
                if (string.IsNullOrWhiteSpace(reason)) continue;
                // Summary, count and id list are placeholders here. Only the chosen primary
                // receives real values at the end.
                var target = new SyncAttentionTarget(
                    folder.FolderId,
                    string.IsNullOrWhiteSpace(folder.DisplayName) ? folder.FolderId : folder.DisplayName,
                    reason,
                    string.Empty,
                    0,
                    null);
                candidates.Add((target, cause));
                // The first candidate always becomes primary. A later one replaces it only when
                // SelectPrimary returns the new cause. With equal causes either return equals
                // primaryCause, so the earlier observation is kept.
                if (primary is null
                    || SyncCausePriority.SelectPrimary(primaryCause, cause) != primaryCause)
                {
                    primaryCause = cause;
                    primary = target;
                }
            }

            // No candidate, so no attention target.
            if (primary is not { } primaryTarget) return null;

            // The primary comes from cause priority, while the summary lists every candidate in
            // name-then-id order, for example "Docs: reason; Photos: reason".
            var affectedFolders = candidates
                .Select(candidate => candidate.Target)
                .OrderBy(candidate => candidate.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(candidate => candidate.FolderId, StringComparer.Ordinal)
                .ToList();
            var affectedFolderIds = affectedFolders
                .Select(candidate => candidate.FolderId)
                .ToArray();
            var affectedCount = affectedFolders.Count;
            var affectedSummary = string.Join(
                "; ",
                affectedFolders.Select(candidate => $"{candidate.DisplayName}: {candidate.Reason}"));
            return primaryTarget with
            {
                Summary = affectedSummary,
                AffectedFolderCount = affectedCount,
                FolderIds = affectedFolderIds
            };
        }

        /// <summary>
        /// Reports without an instance id or a positive sequence, on either side, are always
        /// accepted. Otherwise a lower generation loses, a higher generation wins, a different
        /// instance at the same generation wins, and the same instance needs a larger sequence.
        /// Example with previous gen 3, instance A, seq 10: A seq 9 is rejected, A seq 11 is
        /// accepted, B seq 1 is accepted, and gen 2 is rejected.
        /// </summary>
        internal static bool AcceptStatusEnvelope(
            SyncStatusReport incoming,
            SyncStatusReport? previous)
        {
            // Heartbeats and legacy rows remain useful presentation of the
            // currently accepted envelope; only sequence identities are fenced.
            if (string.IsNullOrWhiteSpace(incoming.AgentInstanceId)
                || incoming.ReportSequence <= 0)
            {
                return true;
            }
            if (previous is null
                || string.IsNullOrWhiteSpace(previous.AgentInstanceId)
                || previous.ReportSequence <= 0)
            {
                return true;
            }
            if (incoming.AssignmentGeneration < previous.AssignmentGeneration)
            {
                return false;
            }
            if (incoming.AssignmentGeneration > previous.AssignmentGeneration)
            {
                return true;
            }
            if (!string.Equals(
                    incoming.AgentInstanceId,
                    previous.AgentInstanceId,
                    StringComparison.Ordinal))
            {
                return true;
            }
            return incoming.ReportSequence > previous.ReportSequence;
        }

        /// <summary>
        /// Adds retirement on top of the base rules. When a different instance takes over at the
        /// same generation, the previous instance id goes into the caller-owned set, which this
        /// method mutates. Example: B replacing A at gen 3 retires A, so a later A report is
        /// rejected here although the base overload would accept it.
        /// </summary>
        internal static bool AcceptStatusEnvelope(
            SyncStatusReport incoming,
            SyncStatusReport? previous,
            ISet<string> retiredAgentInstanceIds)
        {
            if (!AcceptStatusEnvelope(incoming, previous))
            {
                return false;
            }
            // Every case except a sequenced change of instance within one generation passes
            // through without touching the set.
            if (previous is null
                || string.IsNullOrWhiteSpace(incoming.AgentInstanceId)
                || incoming.ReportSequence <= 0
                || string.IsNullOrWhiteSpace(previous.AgentInstanceId)
                || previous.ReportSequence <= 0
                || incoming.AssignmentGeneration != previous.AssignmentGeneration
                || string.Equals(
                    incoming.AgentInstanceId,
                    previous.AgentInstanceId,
                    StringComparison.Ordinal))
            {
                return true;
            }
            if (retiredAgentInstanceIds.Contains(incoming.AgentInstanceId))
            {
                return false;
            }
            retiredAgentInstanceIds.Add(previous.AgentInstanceId);
            return true;
        }

        /// <summary>
        /// Per-folder variant that keeps its own retirement state in _statusEnvelopeStateByFolder,
        /// keyed by the incoming report's FolderId. The state is seeded from the previous report
        /// the first time a sequenced report arrives for that folder.
        /// </summary>
        private bool AcceptStatusEnvelopeForFolder(
            SyncStatusReport incoming,
            SyncStatusReport previous)
        {
            if (!AcceptStatusEnvelope(incoming, previous))
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(incoming.AgentInstanceId)
                || incoming.ReportSequence <= 0)
            {
                // Unsequenced reports never create or change the per-folder state.
                return true;
            }
            if (!_statusEnvelopeStateByFolder.TryGetValue(
                    incoming.FolderId,
                    out var state))
            {
                // Seeding uses the previous report's generation and instance as the active pair,
                // so the first comparison is made against what was already shown.
                state = new RetiredStatusEnvelopeState
                {
                    AssignmentGeneration = previous.AssignmentGeneration,
                    ActiveAgentInstanceId = previous.AgentInstanceId
                };
                _statusEnvelopeStateByFolder[incoming.FolderId] = state;
            }

            if (incoming.AssignmentGeneration > state.AssignmentGeneration)
            {
                // A newer generation replaces the whole state object, dropping instance ids
                // retired under older generations.
                state = new RetiredStatusEnvelopeState
                {
                    AssignmentGeneration = incoming.AssignmentGeneration,
                    ActiveAgentInstanceId = incoming.AgentInstanceId
                };
                _statusEnvelopeStateByFolder[incoming.FolderId] = state;
                return true;
            }
            // Lower generations and retired instances are rejected even when the base overload
            // accepted them.
            if (incoming.AssignmentGeneration < state.AssignmentGeneration
                || state.RetiredAgentInstanceIds.Contains(incoming.AgentInstanceId))
            {
                return false;
            }
            if (string.Equals(
                    state.ActiveAgentInstanceId,
                    incoming.AgentInstanceId,
                    StringComparison.Ordinal))
            {
                return true;
            }
            // A blank active id is not added to the retired set. The incoming instance becomes the
            // active one either way.
            if (!string.IsNullOrWhiteSpace(state.ActiveAgentInstanceId))
            {
                state.RetiredAgentInstanceIds.Add(state.ActiveAgentInstanceId);
            }
            state.ActiveAgentInstanceId = incoming.AgentInstanceId;
            return true;
        }

        /// <summary>
        /// Example: state "Stopped" and details " stopped " match after trimming under a
        /// case-insensitive current-culture comparison, so only the state-only format is used.
        /// </summary>
        internal static string FormatSyncStatusCore(string state, string details)
        {
            // Locale-safe whole-token comparison.
            return string.Equals(state.Trim(), details.Trim(), StringComparison.CurrentCultureIgnoreCase)
                ? Loc.TF("Main_SyncStatusStateOnlyFormat", state)
                : Loc.TF("Main_SyncStatusFormat", state, details);
        }

        internal static string FormatSyncStatusLine(
            string core,
            int? relayLatencyMs,
            SyncAttentionTarget? attention)
        {
            // Any latency value, including 0, adds the relay format. Only a null value omits it.
            var transport = relayLatencyMs is { } latency
                ? Loc.TF("Main_SyncStatusRelayFormat", core, latency)
                : core;
            // The attention summary always follows a middle dot with spaces, after the transport
            // text.
            return attention is { } target
                ? $"{transport} · {target.Summary}"
                : transport;
        }

        /// <summary>
        /// The folder id and count are stored before the button null check, so the click handler's
        /// state follows the attention target even when the button is absent.
        /// </summary>
        private void SetSyncAttentionAction(SyncAttentionTarget? attention)
        {
            _syncAttentionFolderId = attention?.FolderId;
            _syncAttentionFolderCount = attention?.AffectedFolderCount ?? 0;
            if (SyncAttentionActionButton is null) return;

            // The button label is always Main_Review. Visibility, tag, tooltip and accessible name
            // follow the target, and the accessible name includes the summary when a target
            // exists.
            SyncAttentionActionButton.IsVisible = attention is not null;
            SyncAttentionActionButton.Content = Loc.T("Main_Review");
            SyncAttentionActionButton.Tag = attention?.FolderId;
            ToolTip.SetTip(SyncAttentionActionButton, attention?.Summary);
            AutomationProperties.SetName(
                SyncAttentionActionButton,
                attention is { } target
                    ? $"{Loc.T("Main_Review")}: {target.Summary}"
                    : Loc.T("Main_Review"));
        }

        private void SyncAttentionActionClicked(object? sender, RoutedEventArgs e)
        {
            // More than one affected folder opens the folders view filtered to the last target's
            // ids. When those ids are null, it falls back to every folder whose diagnosis severity
            // is Attention.
            if (_syncAttentionFolderCount > 1)
            {
                // Exactly the ledger's bounded affected IDs; never a
                // presentation-capped full decision queue.
                var folderIds = _lastSyncAttentionTarget?.FolderIds
                    ?? _folderViewModels.Where(folder =>
                            folder.StatusDiagnosis?.Severity
                                == VellaTor.Launcher.Cross.State.FolderStatusSeverity.Attention)
                        .Select(folder => folder.FolderId)
                        .ToArray();
                _folderMembersView.ShowAttentionFolders(folderIds);
                Shell.NavigateTo("folders");
                return;
            }
            // Otherwise, with a count of 0 or 1, a non-blank stored id opens that folder's detail.
            // With no id, the click does nothing.
            if (!string.IsNullOrWhiteSpace(_syncAttentionFolderId))
            {
                OpenFolderDetail(_syncAttentionFolderId);
            }
        }

        // Localized display text for a sync-details token. Mirrors what the
        // Folders Health tile shows, so the Manage header reads in the user's
        // language instead of as a raw English state word.
        internal static string ResolveSyncDetailText(string details) => details switch
        {
            "idle" => Loc.T("Main_SyncDetail_Idle"),
            "running" => Loc.T("Main_SyncDetail_Running"),
            "waiting" => Loc.T("Main_SyncDetail_Waiting"),
            "starting" => Loc.T("Main_SyncDetail_Starting"),
            "stopping" => Loc.T("Main_SyncDetail_Stopping"),
            "stopped" => Loc.T("Main_SyncDetail_Stopped"),
            "disk-full" => Loc.T("Dash_State_DiskFull"),
            "retrying" => Loc.T("Dash_State_Error"),
            _ => Loc.T("Main_SyncDetail_Unknown")
        };

        /// <summary>
        /// Any token other than applied, pending or stopped falls back to the unknown state text.
        /// </summary>
        internal static string ResolveSyncStateText(string state) => state switch
        {
            "applied" => Loc.T("Main_SyncState_Applied"),
            "pending" => Loc.T("Main_SyncState_Pending"),
            "stopped" => Loc.T("Main_SyncState_Stopped"),
            _ => Loc.T("Main_SyncState_Unknown")
        };

        // Clear start/stop-request UI to a known idle/empty state and reset the session counters
        // (files moved this session + last-result rollup). Start/stop no longer clear folder tiles
        // or Manage's last-sync label immediately — the later status snapshot is the only source
        // of truth, so stopping can no longer read as a 100%-complete sync.
        private void ApplyResetTransferUi()
        {
            // The transfer readout goes to the zero snapshot, and the three session counters are
            // zeroed before they are rendered, so the labels show 0.
            SetFolderTransferReadout(TransferSnapshot.Zero);
            _syncedFileCount = 0;
            _unsyncedFileCount = 0;
            _conflictFileCount = 0;
            RenderSyncCounters();
            // The connection badge is refreshed after the counters are reset.
            UpdateConnectionBadge();
        }

        /// <summary>
        /// The Not Synced and Conflicts buttons stay hidden while their counts are 0, while the
        /// completed-transfers label is always written.
        /// </summary>
        private void RenderSyncCounters()
        {
            SyncedFilesTextBlock!.Text = Loc.TF("Main_TransfersCompletedSession", _syncedFileCount);
            UnsyncedFilesButton.Content = Loc.TF("Main_NotSynced", _unsyncedFileCount);
            UnsyncedFilesButton.IsVisible = _unsyncedFileCount > 0;
            ConflictsButton.Content = Loc.TF("Main_Conflicts", _conflictFileCount);
            ConflictsButton.IsVisible = _conflictFileCount > 0;
        }
    }
}
