/*
 * Turns per-folder subscription snapshots and sync status reports into peer name lists, row kinds
 * and the folder status detail overlay of the main window. Peer helpers filter the snapshot's
 * enabled, full-sync, non-local devices and deduplicate them by a name key. One shared
 * DispatcherTimer serves every folder: ScheduleFolderDiagnosisDeadline records a per-folder
 * deadline and arms the timer for the earliest one. Each tick, RefreshExpiredFolderDiagnoses
 * repaints the expired rows and re-arms the timer. Opening the detail records the folder id and
 * the control to return focus to, then fills the overlay; closing clears both, so later ticks stop
 * repainting it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns Unknown when the folder has no snapshot, or when any enabled full-sync remote peer
    /// is missing from the presence map. Otherwise it returns the offline peer names and the
    /// configured peer count. Example: three such peers, all in the map, two marked offline, gives
    /// those two names and a count of three. The count comes from the deduplicated name list, so
    /// two devices with the same name count once.
    /// </summary>
    private MainWindow.DonorWaitPeers ResolveDonorWaitPeers(string folderId)
    {
        if (!_folderSubscriptionSnapshots.TryGetValue(folderId, out var sub))
            return MainWindow.DonorWaitPeers.Unknown;

        // Peer wiring is rolling out. Legacy devices or a partial peer map may
        // omit a shared folder from the online-peer view. "No known peer is
        // available" is only true when the subscription and peer map cover the
        // complete enabled peer set; otherwise the donor truth is unknown.
        var presenceById = BuildDevicePresenceMap();
        // Only a peer that is absent from the map makes the answer Unknown. A peer mapped to false
        // is known to be offline and is reported by name below.
        var hasUnknownPeerAvailability = sub.Devices.Any(device =>
            device.Enabled &&
            device.SupportsFullFolderSync &&
            !string.Equals(device.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase) &&
            !presenceById.ContainsKey(device.DeviceId));
        if (hasUnknownPeerAvailability)
            return MainWindow.DonorWaitPeers.Unknown;

        // The presence map already covers every relevant peer here, so the names returned are
        // exactly the peers it marks as offline.
        var names = OfflineFolderDeviceNames(sub, _deviceId, presenceById);
        // Uses the same filter and name deduplication as the offline list, so both numbers
        // describe the same peer set.
        var configuredPeers = RelevantFolderDeviceNames(sub, _deviceId).Count;
        return new MainWindow.DonorWaitPeers(names, configuredPeers);
    }

    /// <summary>
    /// Keeps only peers the map reports as offline. A device absent from onlineById fails
    /// TryGetValue and is dropped instead of being treated as offline. Blank display names are
    /// dropped, peers sharing a dedup key show once (the first one kept), and the result is sorted
    /// case-insensitively in the current culture.
    /// </summary>
    internal static IReadOnlyList<string> OfflineFolderDeviceNames(
        FolderSubscriptions snapshot,
        string localDeviceId,
        IReadOnlyDictionary<string, bool> onlineById)
    {
        return snapshot.Devices
            .Where(device => device.Enabled &&
                             device.SupportsFullFolderSync &&
                             !string.Equals(device.DeviceId, localDeviceId, StringComparison.OrdinalIgnoreCase) &&
                             onlineById.TryGetValue(device.DeviceId, out var online) &&
                             !online)
            .Select(device => (Key: PeerNameDedupKey(device),
                               Name: FolderPeerDisplayName.Resolve(device.DeviceName, device.DeviceId)))
            .Where(peer => !string.IsNullOrWhiteSpace(peer.Name))
            .DistinctBy(peer => peer.Key, StringComparer.OrdinalIgnoreCase)
            .Select(peer => peer.Name)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Unlike the name lists, this keeps every relevant device by id without merging names. The
    /// empty fallback uses the same case-insensitive comparer, so lookups behave the same whether
    /// or not a snapshot exists.
    /// </summary>
    private IReadOnlyDictionary<string, string> RelevantFolderDeviceNamesById(string folderId)
    {
        if (!_folderSubscriptionSnapshots.TryGetValue(folderId, out var sub))
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        return sub.Devices
            .Where(d => d.Enabled && d.SupportsFullFolderSync &&
                        !string.Equals(d.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase))
            .ToDictionary(
                d => d.DeviceId,
                d => FolderPeerDisplayName.Resolve(d.DeviceName, d.DeviceId),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Dedup key for a peer. A missing (or whitespace) name yields a DISTINCT
    /// per-device sentinel, so two nameless peers can never collapse into one.
    /// </summary>
    private static string PeerNameDedupKey(FolderSubDevice device)
    {
        // A trimmed name that is blank or equal to the device's own id gives the NUL-prefixed id
        // key. Example: a device with no name and id "abc", and one named "ABC" with id "abc",
        // both key to the NUL-prefixed "abc" form. A device named "Laptop" keys to "Laptop", so
        // two devices both named "Laptop" merge into one entry.
        var name = device.DeviceName?.Trim();
        return string.IsNullOrWhiteSpace(name) || string.Equals(name, device.DeviceId?.Trim(), StringComparison.OrdinalIgnoreCase)
            ? "\0id:" + device.DeviceId
            : name;
    }

    /// <summary>
    /// Lists every enabled, full-sync remote peer whatever its presence. The filtering,
    /// deduplication and ordering match OfflineFolderDeviceNames, minus the online check.
    /// </summary>
    internal static IReadOnlyList<string> RelevantFolderDeviceNames(FolderSubscriptions snapshot, string localDeviceId)
    {
        return snapshot.Devices
            .Where(device => device.Enabled &&
                             device.SupportsFullFolderSync &&
                             !string.Equals(device.DeviceId, localDeviceId, StringComparison.OrdinalIgnoreCase))
            .Select(device => (Key: PeerNameDedupKey(device),
                               Name: FolderPeerDisplayName.Resolve(device.DeviceName, device.DeviceId)))
            .Where(peer => !string.IsNullOrWhiteSpace(peer.Name))
            .DistinctBy(peer => peer.Key, StringComparer.OrdinalIgnoreCase)
            .Select(peer => peer.Name)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Pending and NoDevices/Offline are refined by the report's Cause, and the pattern arms are
    /// tried in order, so the first matching cause wins. Example: Pending with
    /// WaitingForColdStartPeers and evidence other than Verified gives WaitingForDonorUnknown.
    /// Pending with no report gives WaitingForPeerStart. Error with no report falls through to
    /// RestingUnchanged.
    /// </summary>
    internal static FolderRowKind RowKindForState(FolderSyncState state, SyncStatusReport? report) => state switch
    {
        FolderSyncState.Syncing => report is { Phase: SyncPhase.Connecting } ? FolderRowKind.Preparing : FolderRowKind.Transferring,
        FolderSyncState.InSync => report?.Verified == true ? FolderRowKind.InSyncVerified : FolderRowKind.InSync,
        FolderSyncState.Checking => FolderRowKind.Checking,
        FolderSyncState.Idle or FolderSyncState.Connected => FolderRowKind.RestingUnchanged,
        FolderSyncState.Pending when report is { Cause: SyncCause.WaitingForColdStartPeers } =>
            report.DonorEvidence == DonorWaitEvidence.Verified
                ? FolderRowKind.WaitingForDonorVerified
                : FolderRowKind.WaitingForDonorUnknown,
        FolderSyncState.Pending when report is { Cause: SyncCause.WaitingForAcceptance } =>
            FolderRowKind.WaitingForAcceptance,
        FolderSyncState.Pending when report is { Cause: SyncCause.WaitingForSubscriptionsRefresh } =>
            FolderRowKind.WaitingForSubscriptionsRefresh,
        FolderSyncState.Pending => FolderRowKind.WaitingForPeerStart,
        FolderSyncState.NoDevices when report is { Cause: SyncCause.NoSharedDevices } => FolderRowKind.WaitingForSharedDevice,
        FolderSyncState.NoDevices => FolderRowKind.PausedForYou,
        FolderSyncState.Offline when report is { Cause: SyncCause.AllPeersOffline } => FolderRowKind.WaitingForDevices,
        FolderSyncState.Offline => FolderRowKind.PausedForYou,
        FolderSyncState.Error when report != null => FolderPresentationReducer.ClassifyStatusRow(report, restingWins: false, hasUnknownPeer: false),
        _ => FolderRowKind.RestingUnchanged
    };

    // Folder-status diagnosis timers and access reducers.

    private void ScheduleFolderDiagnosisDeadline(
        string folderId,
        DateTimeOffset? deadlineUtc,
        DateTimeOffset nowUtc)
    {
        // Close is terminal. A daemon/peer event callback already executing on
        // another thread when the UI stops must not recreate or restart a
        // DispatcherTimer while the window teardown continues.
        if (_folderDiagnosisLifetimeClosed)
            return;

        // A null deadline, or one already reached, removes the folder's entry, so callers can pass
        // null to cancel a folder's pending diagnosis.
        if (deadlineUtc is not { } deadline || deadline <= nowUtc)
            _folderDiagnosisDeadlineByFolder.Remove(folderId);
        else
            _folderDiagnosisDeadlineByFolder[folderId] = deadline;

        // One timer is created lazily and reused for all folders. Stopping it first lets the new
        // interval take effect cleanly, and leaves it stopped when nothing remains.
        _folderDiagnosisDeadlineTimer ??= CreateFolderDiagnosisDeadlineTimer();
        _folderDiagnosisDeadlineTimer.Stop();

        if (_folderDiagnosisDeadlineByFolder.Count == 0)
            return;

        // The timer waits for the earliest deadline across folders. Example: deadlines 5 s and 30
        // s away give a 5 s interval. An entry that is already past, from another folder, gets 1
        // ms so it is handled on the next dispatcher turn.
        var nextDeadline = _folderDiagnosisDeadlineByFolder.Values.Min();
        _folderDiagnosisDeadlineTimer.Interval = nextDeadline <= nowUtc
            ? TimeSpan.FromMilliseconds(1)
            : nextDeadline - nowUtc;
        _folderDiagnosisDeadlineTimer.Start();
    }

    /// <summary>
    /// The tick reads the wall clock at firing time, so expiry is judged against the real current
    /// time rather than the time the timer was armed.
    /// </summary>
    private Avalonia.Threading.DispatcherTimer CreateFolderDiagnosisDeadlineTimer()
    {
        var timer = new Avalonia.Threading.DispatcherTimer();
        timer.Tick += (_, _) => RefreshExpiredFolderDiagnoses(DateTimeOffset.UtcNow);
        return timer;
    }

    /// <summary>
    /// Stops the one-shot timer before any work. The end of this method re-arms it only if
    /// deadlines remain.
    /// </summary>
    private void RefreshExpiredFolderDiagnoses(DateTimeOffset nowUtc)
    {
        _folderDiagnosisDeadlineTimer?.Stop();
        if (_folderDiagnosisLifetimeClosed)
            return;

        // Expired ids are copied into an array first, because the loop removes entries from the
        // dictionary it would otherwise be enumerating.
        var expiredFolderIds = _folderDiagnosisDeadlineByFolder
            .Where(pair => pair.Value <= nowUtc)
            .Select(pair => pair.Key)
            .ToArray();

        foreach (var folderId in expiredFolderIds)
        {
            // The entry is dropped even when the folder's view model no longer exists, so a
            // vanished folder cannot keep the timer firing.
            _folderDiagnosisDeadlineByFolder.Remove(folderId);
            var folder = _folderViewModels.FirstOrDefault(candidate => candidate.FolderId == folderId);
            if (folder is null)
                continue;

            // The daemon-owned stall window is separate from the UI grace
            // window. Apply the canonical stalled projection once its authority
            // time has elapsed instead of reverting the row to Idle.
            if (folder.SyncState == FolderSyncState.Connected
                && _folderUnprovenSince.TryGetValue(folderId, out var unprovenSince)
                && nowUtc >= unprovenSince + InitialSyncWatchdog.DefaultStallWindow)
            {
                // Example: a row unproven since time T, still Connected at T plus the default
                // stall window or later, is moved to InitialSyncStalled instead of being
                // re-diagnosed.
                ApplyFolderState(folder, FolderSyncState.InitialSyncStalled);
            }
            else if (folder.AccessEnded
                && _lastDiagnosisSnapshotByFolder.GetValueOrDefault(folderId)?.LocalCondition == FolderStatusLocalCondition.AccessRevoked)
            {
                // A revoked row is repainted whole, as on a language change: its row kind alone
                // does not carry the revoked condition and would project Status unknown.
                PaintAccessRevoked(folder);
            }
            else
            {
                // Prefers the last painted row kind. When none is recorded, it derives one from
                // the current state and the last status report, so the diagnosis keeps the row's
                // current meaning.
                var diagnosisBaseRow = _lastFolderRowKindByFolder.GetValueOrDefault(
                    folderId,
                    RowKindForState(folder.SyncState, _lastStatusByFolder.GetValueOrDefault(folderId)));
                // The tick time is passed as the snapshot time, so the re-diagnosis is judged
                // against this tick's time.
                ApplyCanonicalFolderDiagnosis(folder, diagnosisBaseRow, unverifiableSnapshotUtc: nowUtc);
            }
            // Repaints the overlay only when it currently shows this folder, so the detail stays
            // consistent with the updated row.
            if (_folderDetailOpenFolderId == folderId)
                PopulateFolderDetail(folderId);
        }

        // Re-arms for deadlines that are still in the future, including any added by the repaints
        // above, using the same earliest-deadline rule as scheduling.
        if (_folderDiagnosisDeadlineByFolder.Count > 0)
        {
            var nextDeadline = _folderDiagnosisDeadlineByFolder.Values.Min();
            _folderDiagnosisDeadlineTimer.Interval = nextDeadline <= nowUtc
                ? TimeSpan.FromMilliseconds(1)
                : nextDeadline - nowUtc;
            _folderDiagnosisDeadlineTimer.Start();
        }
    }

    /// <summary>
    /// Restores a paused folder's access state: access management is re-enabled and the ended flag
    /// cleared. The action policy for owner or non-owner is then applied from isOwner.
    /// </summary>
    internal static void ApplyPausedFolderAccess(FolderViewModel vm, bool isOwner)
    {
        vm.IsOwner = isOwner;
        vm.CanManageAccess = true;
        vm.AccessEnded = false;
        ApplyProjectedFolderActionPolicy(vm, isOwner);
    }

    /// <summary>
    /// Marks access as ended and turns off both sharing and access management. IsOwner is left as
    /// it was.
    /// </summary>
    internal static void DisableStaleFolderAccess(FolderViewModel vm)
    {
        vm.CanManageSharing = false;
        vm.CanManageAccess = false;
        vm.AccessEnded = true;
    }

    // Folder status detail surface.
    private void OpenFolderDetail(string folderId) =>
        OpenFolderDetailFromControl(folderId, FocusManager?.GetFocusedElement());

    /// <summary>
    /// A blank id is ignored. The return target is captured before the overlay takes focus. The
    /// close-button focus is posted at Input priority so it runs after the overlay has been made
    /// visible.
    /// </summary>
    private void OpenFolderDetailFromControl(string folderId, IInputElement? invokingControl)
    {
        if (string.IsNullOrWhiteSpace(folderId))
            return;

        _folderDetailReturnFocus = invokingControl ?? FocusManager?.GetFocusedElement();
        _folderDetailOpenFolderId = folderId;
        FolderDetailOverlay.IsVisible = true;
        PopulateFolderDetail(folderId);
        Dispatcher.UIThread.Post(
            () => FolderDetailCloseButton.Focus(),
            Avalonia.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Builds the overlay from the folder's view model and its last status report. A folder with no
    /// report gets an empty report carrying only its id. An unknown folder falls back to its id as
    /// the title.
    /// </summary>
    private void PopulateFolderDetail(string folderId)
    {
        var folder = _folderViewModels.FirstOrDefault(f => f.FolderId == folderId);
        var title = folder?.DisplayName ?? folderId;

        if (!_lastStatusByFolder.TryGetValue(folderId, out var report))
        {
            report = new SyncStatusReport { FolderId = folderId };
        }

        // Uses the row's stored diagnosis when present. Otherwise it projects one on the spot:
        // from Idle/RestingUnchanged for an unknown folder, or from the row's state, exclusion,
        // agent and online-peer facts.
        var diagnosis = folder?.StatusDiagnosis ?? VellaTor.Launcher.Cross.State.FolderStatusDiagnosisProjector.Project(folder is null
            ? new VellaTor.Launcher.Cross.State.FolderStatusDiagnosisSnapshot { State = FolderSyncState.Idle, RowKind = FolderRowKind.RestingUnchanged, Report = report }
            : new VellaTor.Launcher.Cross.State.FolderStatusDiagnosisSnapshot
            {
                State = folder.SyncState,
                NotSyncedHere = folder.SyncState != FolderSyncState.NoLongerShared && IsFolderExcludedFromThisDevice(folder.FolderId),
                RowKind = RowKindForState(folder.SyncState, report),
                Report = report,
                AgentRunning = folder.SyncState != FolderSyncState.AgentNotRunning,
                OnlinePeerDeviceIds = OnlineFolderPeerIds(folder.FolderId, DateTimeOffset.UtcNow)
            });
        // The last painted transfer figures are merged into the report only while the row shows
        // progress text, so the detail's numbers match the row.
        if (folder?.ProgressText.Length > 0 && _lastPaintedTransferByFolder.TryGetValue(folderId, out var detailTransfer))
            report = VellaTor.Launcher.Cross.State.FolderDetailViewModel.WithDisplayedProgress(report, detailTransfer);
        var vm = VellaTor.Launcher.Cross.State.FolderDetailViewModel.FromDiagnosis(title, report, diagnosis);

        // Intent-first detail: show the clean path as secondary context
        // under the name, with the full path available on hover.
        FolderDetailTitle.Text = string.IsNullOrWhiteSpace(folder?.LocalPath) ? vm.Title : vm.Title + " · " + FolderPathDisplay.Shorten(folder.LocalPath, 46);
        // The full local path is the tooltip. A folder without a path gets a null tip, clearing
        // any tooltip left from a folder shown earlier.
        Avalonia.Controls.ToolTip.SetTip(FolderDetailTitle, string.IsNullOrWhiteSpace(folder?.LocalPath) ? null : folder.LocalPath);
        FolderDetailSeverity.Text = vm.SeverityText;
        FolderDetailHeadline.Text = vm.Headline;
        FolderDetailWhatHappened.Text = vm.WhatHappened;
        FolderDetailWhy.Text = vm.Why;
        FolderDetailDataSafety.Text = vm.DataSafety;
        FolderDetailAutomaticRecovery.Text = vm.AutomaticRecovery;
        FolderDetailResolvedWhen.Text = vm.ResolvedWhen;
        FolderDetailEvidenceSection.IsVisible = vm.HasEvidence;
        FolderDetailEvidence.Text = vm.Evidence;
        FolderDetailSecondaryIssuesSection.IsVisible = vm.HasSecondaryIssues;
        FolderDetailSecondaryIssues.Text = vm.SecondaryIssues;
        FolderDetailAffectedItemsSection.IsVisible = vm.HasAffectedItems;
        FolderDetailAffectedItems.Text = vm.AffectedItems;
        // Problems beyond those listed are summarized as one extra line. This forces the
        // affected-items section visible even when the view model had no affected items of its
        // own.
        if (_lastStatusByFolder.TryGetValue(folderId, out var nameStatus))
        {
            var hidden = VellaTor.Launcher.Cross.State.FolderNameProblem.HiddenCount(nameStatus);
            if (hidden > 0)
            {
                FolderDetailAffectedItems.Text += "\n" + Loc.TF("FolderName_MoreProblems", hidden);
                FolderDetailAffectedItemsSection.IsVisible = true;
            }
        }
        RenderFolderNameProblems(folder?.LocalPath, vm.Diagnosis.NameProblems);
        RenderRenamePreservedCopies(folder?.LocalPath, folder?.IsOperationBusy ?? false);
        FolderDetailTechnicalDetails.Text = vm.TechnicalDetails;
        FolderDetailActionsPanel.Children.Clear();
        // Buttons are rebuilt on every populate. The first gets the primary style.
        // ReviewNameProblems stays disabled when there are no name problems. The action id is
        // stored in Tag, where TryGetFolderDetailAction can read it back.
        for (var index = 0; index < vm.Actions.Count; index++)
        {
            var action = vm.Actions[index];
            var button = new Button
            {
                Content = action.Label,
                IsEnabled = action.IsEnabled && (action.Id != VellaTor.Launcher.Cross.State.FolderStatusActionId.ReviewNameProblems || vm.Diagnosis.NameProblems.Count > 0),
                Tag = action.Id,
                Margin = new Thickness(0, 0, 8, 8),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
            };
            if (index == 0) button.Classes.Add("primary");
            Avalonia.Automation.AutomationProperties.SetAutomationId(button, $"FolderDetailAction_{action.Id}");
            button.Click += CopyFolderErrorDetailClicked;
            FolderDetailActionsPanel.Children.Add(button);
        }
        // The reasons of disabled actions are shown once each, one per line. The section hides
        // when no disabled action gives a reason.
        var unavailableReasons = vm.Actions
            .Where(action => !action.IsEnabled && !string.IsNullOrWhiteSpace(action.UnavailableReason))
            .Select(action => action.UnavailableReason!)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        FolderDetailActionUnavailable.IsVisible = unavailableReasons.Length > 0;
        FolderDetailActionUnavailable.Text = string.Join(Environment.NewLine, unavailableReasons);
        FolderDetailNowSection.IsVisible = vm.HasNowTransferring;
        FolderDetailNowText.Text = vm.NowTransferring;
        FolderDetailRemainingSection.IsVisible = vm.HasRemaining;
        FolderDetailRemainingText.Text = vm.Remaining;
        // The "now" moment is shown while the folder is working or checking local changes, or
        // whenever secondary issues exist.
        ShowFolderDetailMoment(
            vm.Diagnosis.Severity is VellaTor.Launcher.Cross.State.FolderStatusSeverity.Working or VellaTor.Launcher.Cross.State.FolderStatusSeverity.CheckingLocalChanges
            || vm.HasSecondaryIssues);
        FolderDetailCompletedSection.IsVisible = vm.HasCompleted;
        FolderDetailCompletedText.Text = vm.Completed;

        // A selected per-folder operation owns the main status presentation while
        // busy. Sync and connection facts remain in the separate sections and
        // technical disclosure; clear secondary blocker content before rendering
        // the neutral operation state.
        FolderDetailOperationProgress.IsVisible = folder?.ShowOperationProgress ?? false;
        // A busy per-folder operation overrides the detail built above: its status text fills the
        // headline and technical details, and every evidence, progress and action section is
        // hidden. Blocked recovery is told apart by its status key, and so is deletion
        // verification.
        if (folder?.IsOperationBusy == true)
        {
            var isBlocked = folder.OperationStatusKey == "FolderOperation_RecoveryBlocked";
            var isMonitorOnly = folder.OperationStatusKey == "FolderOperation_VerifyingDeletion";
            FolderDetailSeverity.Text = Loc.T(isBlocked ? "Notify_Label_Warning" : "FolderOperation_Working");
            FolderDetailHeadline.Text = folder.StatusText;
            FolderDetailWhatHappened.Text = folder.StatusText;
            FolderDetailWhy.Text = Loc.T("FolderOperation_ConflictingActionsBlocked");
            FolderDetailDataSafety.Text = Loc.T("FolderOperation_FilesPreserved");
            FolderDetailAutomaticRecovery.Text = Loc.T(isBlocked ? "FolderOperation_JournalRepairRequired" : isMonitorOnly ? "FolderOperation_ReadBackOnly" : "FolderOperation_WaitForRequest");
            FolderDetailResolvedWhen.Text = Loc.T(isBlocked ? "FolderOperation_JournalRepairRequired" : "FolderOperation_AwaitingConfirmation");
            FolderDetailEvidenceSection.IsVisible = false;
            FolderDetailSecondaryIssuesSection.IsVisible = false;
            FolderDetailAffectedItemsSection.IsVisible = false;
            FolderDetailNameProblemsSection.IsVisible = false;
            FolderDetailRenamePreservedSection.IsVisible = false;
            FolderDetailNowSection.IsVisible = false;
            FolderDetailRemainingSection.IsVisible = false;
            FolderDetailCompletedSection.IsVisible = false;
            FolderDetailActionsPanel.Children.Clear();
            FolderDetailActionUnavailable.IsVisible = false;
            FolderDetailTechnicalDetails.Text = folder.StatusText;
            ShowFolderDetailMoment(false);
        }
    }

    /// <summary>
    /// Clearing the open folder id keeps later diagnosis ticks from repopulating the hidden
    /// overlay. Focus goes back, posted at Input priority, only if a return target was captured.
    /// </summary>
    private void CloseFolderDetailClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        FolderDetailOverlay.IsVisible = false;
        _folderDetailOpenFolderId = null;
        var returnFocus = _folderDetailReturnFocus;
        _folderDetailReturnFocus = null;
        if (returnFocus is not null)
            Dispatcher.UIThread.Post(() => returnFocus.Focus(), Avalonia.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Accepts either the enum value itself or any value whose string form Enum.TryParse accepts.
    /// Null, or text that does not parse, returns false.
    /// </summary>
    internal static bool TryGetFolderDetailAction(object? value, out VellaTor.Launcher.Cross.State.FolderStatusActionId action)
    {
        if (value is VellaTor.Launcher.Cross.State.FolderStatusActionId typed)
        {
            action = typed;
            return true;
        }
        return Enum.TryParse(value?.ToString(), out action);
    }
    /// <summary>
    /// Passes the folder list together with a conflict root guard captured from the same list when
    /// the dialog is created.
    /// </summary>
    private ConflictReviewDialog CreateReadOnlyConflictDialog(
        IReadOnlyList<(string FolderId, string Label)> folders) => new(folders, CaptureConflictRootGuard(folders), null);
}
