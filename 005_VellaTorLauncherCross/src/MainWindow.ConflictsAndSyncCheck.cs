using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using VellaTor.Core.Sync;
using VellaTor.Core.Folders;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Conflicts;
using VellaTor.Core;
using VellaTor.Core.Paths;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a predicate that re-checks, at call time, that a conflict root still belongs to the
    /// same account and the same folder binding as when it was captured. The snapshot is taken now,
    /// while the root is tested later, so an account switch or a rebinding in between makes every
    /// root fail rather than act on another account's folder.
    /// </summary>
    private Func<string, bool> CaptureConflictRootGuard(IReadOnlyList<(string FolderId, string Path)> folders)
    {
        // The generation token is captured once; IsCurrent later refuses any root once the account
        // generation has moved on, even if the owner id happens to match again.
        var generation = _accountGeneration.Capture();
        var owner = ResolveTransferOwnerAccountId();
        // Only folders whose local path matches one of the requested paths are bound, so a root
        // outside the requested set never passes even if it is a known folder.
        var bindings = _folders
            .Where(folder => folders.Any(item => StarterFolderPlacement.SamePath(item.Path, folder.LocalPath)))
            .Select(folder => (folder.FolderId, folder.LocalPath))
            .ToArray();
        // A blank owner refuses everything. Each root must also carry an auth session owned by
        // that same account, must not be a previous account's folder path, and must still be bound
        // to the same folder id at the same path in the live folder list.
        return root => !string.IsNullOrWhiteSpace(owner) &&
                       _accountGeneration.IsCurrent(generation) &&
                       string.Equals(owner, ResolveTransferOwnerAccountId(), StringComparison.Ordinal) &&
                       !IsPreviousAccountFolderPath(root) &&
                       string.Equals(owner, _auth.ReadAgentAuthSession(root)?.OwnerUserId, StringComparison.Ordinal) &&
                       bindings.Any(binding =>
                           StarterFolderPlacement.SamePath(binding.Path, root) &&
                           _folders.Any(current =>
                               current.FolderId == binding.FolderId &&
                               StarterFolderPlacement.SamePath(current.LocalPath, binding.Path)));
    }

    /// <summary>
    ///     The folder-detail "Local conflicts" row: shows the row root's preserved
    ///     local files first (when there are any), then its sync conflicts.
    /// </summary>
    private async void ReviewFolderConflictsClicked(object? sender, RoutedEventArgs e)
    {
        // The detail panel's open folder is read again at click time, so a folder removed or
        // unbound since the panel opened takes the context-changed toast instead of a dialog.
        var folderId = _folderDetailOpenFolderId;
        var folder = _folders.FirstOrDefault(f => f.FolderId == folderId);
        if (folder is null || string.IsNullOrWhiteSpace(folder.LocalPath))
        {
            ShowLocalizedToast("Main_ToastTitle_Folders", "Main_ReviewContextChanged");
            return;
        }
        var scopes = new[] { (folder.DisplayName, folder.LocalPath) };
        // The conflict dialog is created before the preserved-files dialog is shown, so its
        // context and remaining count reflect the state at the moment of the click.
        var conflictDialog = CreateReadOnlyConflictDialog(scopes);
        var preserved = BuildPreservedLocalPresentation(scopes);
        var showedPreserved = preserved.HasAnythingToReport;
        if (showedPreserved)
        {
            await new PreservedLocalDialog(scopes).ShowDialog(this);
            // The preserved dialog may have resolved files, so the tile is recounted before the
            // conflict step runs.
            RecountAllConflicts();
            // The window may have been closed while the modal was open; stop here rather than open
            // a second dialog on a hidden owner.
            if (!IsVisible)
            {
                return;
            }
        }
        // A lost context wins over the count, so the user is told the review no longer applies
        // instead of seeing an empty list.
        if (!conflictDialog.HasCurrentContext)
        {
            ShowLocalizedToast("Main_ToastTitle_Folders", "Main_ReviewContextChanged");
        }
        else if (conflictDialog.RemainingCount > 0)
        {
            await conflictDialog.ShowDialog(this);
        }
        else if (!showedPreserved)
        {
            RecountAllConflicts(); // resets the (still zero) tile, honestly
            ShowLocalizedToast("Main_ToastTitle_Folders", "Main_NoConflictsRemain");
        }
    }

    private async Task ReviewFolderLocalChangesAsync(string folderId)
    {
        var f = _folders.FirstOrDefault(x => x.FolderId == folderId);
        if (f is null || string.IsNullOrWhiteSpace(f.LocalPath))
        {
            return;
        }

        // The role comes from the authoritative folder role. Only Owner and Editor may share held
        // local changes; any other or unparsed role opens the dialog read-only.
        var role = ContactFolderVocabulary.ParseRole(ReadAuthoritativeFolderRole(f.FolderId));
        var localPath = f.LocalPath;
        var label = ResolveFolderDisplayLabel(f.FolderId, f.DisplayName);
        var canShare = role is FolderRole.Owner or FolderRole.Editor;
        await new LocalChangesNotSharedDialog(localPath, label, canShare).ShowDialog(this);
    }

    /// <summary>
    ///     Resolve a relative path reported by the FROZEN Differs comparison only
    ///     under its own captured root. Every component is checked rather than
    ///     only the first colon: backup names are a verbatim Windows sibling name
    ///     with its typed dots and system bits, so a generic dotfile grammar
    ///     would be wrong here. Rooted, drive-qualified (including
    ///     "backup:stream" after a valid-looking folder), missing, UNC/device,
    ///     and escaping forms stay refused.
    /// </summary>
    internal static string? ResolveLocalChangePath(string? rootPath, string? relativePath)
    {
        // Blank inputs and any relative path that resolves to the root itself or escapes it are
        // refused before any path is built.
        if (string.IsNullOrWhiteSpace(rootPath) ||
            string.IsNullOrWhiteSpace(relativePath) ||
            SyncPathSafety.IsRootOrEscapes(rootPath, relativePath))
        {
            return null;
        }

        try
        {
            // Combine followed by GetFullPath normalises separators and dot segments. GetFullPath
            // throws on malformed forms, and the catch turns that into a refusal.
            return System.IO.Path.GetFullPath(System.IO.Path.Combine(rootPath, relativePath));
        }
        catch
        {
            return null; // GetFullPath is the last sink; any malformed form is refused.
        }
    }

    /// <summary>
    /// Reads listings through PreservedLocalListing.TryRead, and uses Directory.Exists so a
    /// vanished root is reported as such rather than read.
    /// </summary>
    private static PreservedLocalPresentation BuildPreservedLocalPresentation(
        IReadOnlyList<(string FolderId, string Path)> folders) =>
        PreservedLocalPresentation.Build(
            folders,
            VellaTor.Core.Sync.PreservedLocalListing.TryRead,
            Directory.Exists);

    /// <summary>
    ///     Reflect a changed conflict count immediately in the one canonical status
    ///     owner, while deliberately leaving ownership of the current sync-state
    ///     text and icon to the existing status/state reducer.
    /// </summary>
    private void UpdateFolderConflictCount(string folderId, int remaining)
    {
        // When a status is already known, it is re-applied with only the count changed, so the
        // phase text and icon stay with the existing reducer.
        if (_lastStatusByFolder.TryGetValue(folderId, out var last))
        {
            ApplyFolderStatusReport(last with { Conflicts = remaining }, false, false);
        }
        else
        {
            // With no prior report, a count-only report is stored so later reports have a base.
            // The detail panel is repainted directly because no status apply ran.
            _lastStatusByFolder[folderId] = new SyncStatusReport { FolderId = folderId, Conflicts = remaining };
            if (_folderDetailOpenFolderId == folderId)
            {
                PopulateFolderDetail(folderId);
            }
        }
    }

    /// <summary>
    ///     Global recount of the conflict tile. Conflicts are revealed by the core
    ///     ONLY from a SyncStatus event, which fires only on a phase TRANSITION — a
    ///     row sitting in a given phase (e.g. Ready, "live watching") emits no more
    ///     events, so a later-appearing conflict would otherwise never show without
    ///     a folder toggle. This walks every folder and counts both classes (a
    ///     cheap stat walk, no hashing).
    /// </summary>
    private void RecountAllConflicts()
    {
        foreach (var f in _folders)
        {
            try
            {
                // Both classes count: sync conflicts plus preserved local files under the root's
                // .vellator directory. For example, 2 conflict files and 3 preserved files give 5.
                var conflictFiles = VellaTor.Core.Conflicts.ConflictReview.Count(f.LocalPath);
                var preserved = VellaTor.Core.Sync.PreservedLocalListing.TryRead(
                    System.IO.Path.Combine(f.LocalPath, ".vellator"));
                // An unreadable preserved listing skips the folder and leaves its last count in
                // place, rather than reporting 0 and falsely clearing the tile.
                if (preserved is null) continue;
                var c = conflictFiles + preserved.TotalCount;
                UpdateFolderConflictCount(f.FolderId, c);
            }
            catch { /* one unreadable root must not blank the rest */ }
        }
        // Runs once after the whole walk, not once per folder.
        RequestConflictCountRefresh();
    }

    /// <summary>
    ///     The per-folder escalation, created on first use and kept on the window
    ///     so folder-row presentation has one durable owner.
    /// </summary>
    private FolderStuckEscalation GetFolderStuck(string folderId)
    {
        // Created lazily, so a folder's escalation state persists across repaints for as long as
        // the window lives.
        if (!_folderStuck.TryGetValue(folderId, out var stuck))
        {
            _folderStuck[folderId] = stuck = new FolderStuckEscalation();
        }
        return stuck;
    }

    private async void OnCheckSyncStatusRequested(object? sender, EventArgs e)
    {
        // A second request while the dialog is open, for example from the tray icon, is ignored
        // instead of stacking another modal.
        if (_syncCheck is null || _syncCheckDialogOpen)
        {
            return;
        }
        // The flag is set before the await so re-entry during ShowDialog is already blocked.
        _syncCheckDialogOpen = true;
        try
        {
            var dlg = new SyncCheckDialog(_syncCheck, RequestFolderResync);
            await dlg.ShowDialog(this);
            // Fold the live dialog's latest outcome into the dashboard even when the
            // user closed before a triggerless refresh (Refresh / Re-check folder)
            // could repaint it — same single presentation path, same vocabulary.
            var so = dlg.FinalOutcome;
            // A dialog closed before any outcome arrived leaves the dashboard unchanged.
            if (so is not null)
            {
                ApplySyncCheckOutcomeWithExpiry(so, dlg.FinalExpiresAtUtc);
            }
        }
        catch (Exception ex)
        {
            AppendLog("Check Sync Status dialog error: " + ex.Message);
        }
        finally
        {
            // The dialog owns its hub poll (Cancel button → CTS.Dispose + poll.Dispose);
            // this flag just closes the tray-icon re-entry window.
            _syncCheckDialogOpen = false;
        }
    }

    /// <summary>
    ///     Fold a folder-set-sync-status check outcome into the dashboard — the SAME
    ///     <see cref="SyncCheckPresentation.FolderRow"/> method the dialog's live poll
    ///     uses (architecture: one owner).
    /// </summary>
    private void ApplySyncCheckOutcomeWithExpiry(
        SyncCheckOutcome outcome, DateTimeOffset? expiresAtUtc) =>
        ApplySyncCheckOutcomeWithExpiryAt(outcome, expiresAtUtc, DateTimeOffset.UtcNow);

    /// <summary>
    /// Test-visible inner with an injected observation instant. An expired
    /// session leaves last-known per-folder rows untouched (never inferred
    /// InSync by elapsed time, and NOT mass-replaced with fabricated "still
    /// syncing" rows from last-known engine phases) — freshness-honesty
    /// contract: act → result → verify → expire.
    /// </summary>
    private void ApplySyncCheckOutcomeWithExpiryAt(
        SyncCheckOutcome outcome, DateTimeOffset? expiresAtUtc, DateTimeOffset observedUtc)
    {
        // A missing or already passed expiry withdraws each folder's proof but leaves its row as
        // it was. An outcome expiring exactly at the observation instant counts as expired.
        if (expiresAtUtc is not { } until || until <= observedUtc)
        {
            foreach (var withdrawn in outcome.Folders)
            {
                InvalidateSyncCheckProof(withdrawn.FolderId);
            }
            return;
        }
        foreach (var folder in outcome.Folders)
        {
            var vm = _folderViewModels.FirstOrDefault(candidate =>
                string.Equals(candidate.FolderId, folder.FolderId, StringComparison.Ordinal));
            if (vm is null)
            {
                continue;
            }
            var presentation = SyncCheckPresentation.FolderRow(outcome, folder);
            // A folder with a root-binding refusal can never be shown InSync from a check; its
            // proof is withdrawn and its row is left alone.
            if (presentation.State == FolderSyncState.InSync && HasRootBindingRefusal(folder.FolderId))
            {
                InvalidateSyncCheckProof(folder.FolderId);
                continue;
            }
            // Held local changes outrank a passing check. The proof is dropped, and a row still
            // showing InSync is turned into a sticky LocalChangesNotShared error. A row already in
            // another state is left unchanged.
            if (presentation.State == FolderSyncState.InSync &&
                _heldLocalChangesByFolder.TryGetValue(folder.FolderId, out var held))
            {
                _syncCheckProofByFolder.Remove(folder.FolderId);
                if (vm.SyncState == FolderSyncState.InSync)
                {
                    ApplyFolderState(vm, FolderSyncState.Error);
                    vm.AttentionIsSticky = true;
                    _lastFolderRowKindByFolder[folder.FolderId] = FolderRowKind.LocalChangesNotShared;
                    ApplyCanonicalFolderDiagnosis(
                        vm,
                        FolderRowKind.LocalChangesNotShared,
                        held.Report,
                        null,
                        null,
                        FolderStatusLocalCondition.None,
                        observedUtc,
                        held.ObservedUtc);
                }
            }
            else
            {
                // Only this device's own cell can back a proof, and only when it is sending or
                // matches and carries a non-blank digest.
                var thisDeviceCell = folder.Cells.FirstOrDefault(cell =>
                    cell.State is SyncCheckCellState.SentMatches or SyncCheckCellState.Sending &&
                    string.Equals(cell.DeviceId, _deviceId, StringComparison.Ordinal) &&
                    !string.IsNullOrWhiteSpace(cell.Digest));
                // Only a calm, settled row carrying this device's digest may record a proof.
                if ((presentation.State is FolderSyncState.Checking or FolderSyncState.InSync or
                         FolderSyncState.Pending or FolderSyncState.NoDevices or
                         FolderSyncState.Resting or FolderSyncState.Dormant) &&
                    !string.IsNullOrWhiteSpace(thisDeviceCell?.Digest))
                {
                    // With no subscription snapshot, the expected peers are null rather than an
                    // empty set.
                    var expectedPeers = _folderSubscriptionSnapshots.TryGetValue(folder.FolderId, out var subscriptions)
                        ? EnabledFullSyncDeviceIds(subscriptions)
                        : null;
                    _syncCheckProofByFolder[folder.FolderId] = new SyncCheckResultProof(
                        thisDeviceCell.Digest!, observedUtc, until, folder,
                        SyncCheckPresentation.ShouldRefusePass(outcome, folder), expectedPeers);
                }
                else
                {
                    // Any other state drops a stale proof so no earlier pass outlives this result.
                    _syncCheckProofByFolder.Remove(folder.FolderId);
                }
                ApplyFolderState(vm, presentation.State);
                // Engine-Error stickiness preserved; a Pass decays to summary.
                vm.AttentionIsSticky = presentation.State == FolderSyncState.Error;
                // The refusal is recomputed here to choose the row kind; a refused pass shows as
                // WaitingPeer whatever the status.
                var refused = SyncCheckPresentation.ShouldRefusePass(outcome, folder);
                var rowKind = RowKindForSyncCheckResult(folder, refused);
                // A registered source whose engine phase is Unavailable keeps
                // its specific Unavailable presentation.
                if (folder.Status == SyncCheckStatus.Incomplete &&
                    _lastStatusByFolder.TryGetValue(folder.FolderId, out var registeredSource) &&
                    registeredSource.Phase == SyncPhase.Unavailable)
                {
                    rowKind = FolderPresentationReducer.ClassifyStatusRow(
                        registeredSource,
                        false,
                        false);
                }
                _lastFolderRowKindByFolder[folder.FolderId] = rowKind;
                ApplyCanonicalFolderDiagnosis(
                    vm, rowKind, null, presentation.Detail, null,
                    FolderStatusLocalCondition.None, null, null);
            }
        }
    }

    private static FolderRowKind RowKindForSyncCheckResult(
        SyncCheckFolderResult folder,
        bool refusePass) =>
        refusePass ? FolderRowKind.WaitingPeer : folder.Status switch
        {
            SyncCheckStatus.Pass when SyncCheckPresentation.HasNoSubscribedDevices(folder) =>
                FolderRowKind.RestingUnchanged,
            SyncCheckStatus.Pass => FolderRowKind.UpToDate,
            SyncCheckStatus.Incomplete => FolderRowKind.BlockedGeneric,
            SyncCheckStatus.LocalUnindexed => FolderRowKind.LocalDivergence,
            SyncCheckStatus.Unavailable when
                folder.Cells.Any(cell => cell.State == SyncCheckCellState.Unavailable && cell.IsThisDevice) =>
                FolderRowKind.RootMissing,
            SyncCheckStatus.Unavailable => FolderRowKind.WaitingPeer,
            SyncCheckStatus.Waiting => FolderRowKind.WaitingDonor,
            SyncCheckStatus.Checking
                when SyncCheckEvaluator.IsPureComparisonFormatUnverified(folder) =>
                // Not an "indexing/comparing" claim: this viewer does not yet
                // hold the pinned pure, single-chunk comparison format, and may
                // not compare a chunked or refinement-shaped digest as Pass.
                FolderRowKind.Checking,
            SyncCheckStatus.Checking when SyncCheckPresentation.HasOnlyComparisonBusy(folder) =>
                FolderRowKind.WaitingPeer,
            SyncCheckStatus.Checking => FolderRowKind.Syncing,
            _ => FolderRowKind.Checking
        };

    /// <summary>
    ///     The local folder set, snapshotted ON the UI thread
    ///     (<see cref="_folderViewModels"/> is UI-owned). Rows without a folder id
    ///     and projection-only rows are skipped.
    /// </summary>
    private IReadOnlyList<SyncCheckFolderInput> BuildSyncCheckFolderInputs()
    {
        // Invoke blocks the calling thread until the UI thread has built the list, so callers on
        // other threads get the same snapshot.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            return Dispatcher.UIThread.Invoke(BuildSyncCheckFolderInputs);
        }
        var inputs = new List<SyncCheckFolderInput>();
        foreach (var vm in _folderViewModels)
        {
            if (string.IsNullOrWhiteSpace(vm.FolderId))
            {
                continue;
            }
            if (vm.IsProjectionOnly)
            {
                continue;
            }
            _lastStatusByFolder.TryGetValue(vm.FolderId, out var last);
            _folderRestingStates.TryGetValue(vm.FolderId, out var rest);
            // A folder with no status report sends a null digest with zero files and bytes.
            var snapshotDigest = last?.Digest;
            var availability = SyncCheckFolderSnapshotPolicy.Decide(vm.SyncState, rest, last);
            inputs.Add(new SyncCheckFolderInput(
                vm.FolderId!,
                string.IsNullOrWhiteSpace(vm.DisplayName) ? vm.FolderId! : vm.DisplayName,
                vm.LocalPath ?? string.Empty,
                snapshotDigest,
                last?.DigestFiles ?? 0,
                last?.DigestBytes ?? 0L,
                // A parked or missing root is reported as root-missing; otherwise
                // unavailable, else the last engine phase.
                _folders.Any(folder => folder.FolderId == vm.FolderId && folder.RootMissingParked)
                    ? "root-missing"
                    : last?.Cause == SyncCause.RootMissing
                        ? "root-missing"
                        : availability.Unavailable
                            ? "unavailable"
                            : last?.Phase.ToString().ToLowerInvariant(),
                availability.SubscriptionEnabled,
                availability.Busy,
                availability.WaitingForDonor,
                availability.WaitingForDonorFiles,
                availability.DonorWaitHours));
        }
        return inputs;
    }

    // Explicit per-folder re-sync trigger (FR-006). The engine owns .vellator/, so the
    // launcher signals it via a marker file (cross-toolkit, no IPC): 'fullscan.request'.
    private void RequestFolderResync(string? folderId)
    {
        var vm = _folderViewModels.FirstOrDefault(f => f.FolderId == folderId);
        var path = vm?.LocalPath;
        // A folder id with no row or no local path is ignored without logging.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        try
        {
            var syncDir = System.IO.Path.Combine(path, ".vellator");
            Directory.CreateDirectory(syncDir);
            // The marker's content is an ISO 8601 UTC stamp. Rewriting the file for a new request
            // overwrites the previous one.
            File.WriteAllText(System.IO.Path.Combine(syncDir, "fullscan.request"), DateTimeOffset.UtcNow.ToString("O"));
            AppendUserLog($"Re-sync requested for {vm!.DisplayName}.");
        }
        catch (Exception ex)
        {
            AppendUserLog($"Re-sync request failed: {ex.Message}");
        }
    }

    // One canonical transfer presentation for dashboard and folder detail. A live
    // progress event is authoritative enough to leave name-first/error-placeholder
    // wait/stalled engine rows and show the truthful active transfer.
    private void OnFolderTransferUpdated(string folderId, FolderTransferProgress progress)
    {
        var vm = _folderViewModels.FirstOrDefault(f => f.FolderId == folderId);
        if (vm is null)
        {
            return;
        }
        // A live progress event may lift a waiting or stalled row into Syncing before the phase is
        // refreshed below.
        if (FolderPresentationReducer.ShouldPromoteLiveProgressState(
                vm.SyncState,
                progress))
        {
            ApplyFolderState(vm, FolderSyncState.Syncing);
        }
        if (progress.IsActive && !progress.IsStalled && vm.SyncState == FolderSyncState.Syncing)
        {
            // Any other direction is shown as Classifying.
            var phase = progress.Direction switch
            {
                FolderTransferDirection.Receiving => SyncPhase.Receiving,
                FolderTransferDirection.Sending => SyncPhase.Sending,
                _ => SyncPhase.Classifying
            };
            // A live body transfer proves sync activity, not that this row's
            // ingestion is healthy: only the phase view is refreshed here.
            ApplyCanonicalFolderDiagnosis(
                vm,
                FolderRowKind.Syncing,
                new SyncStatusReport { FolderId = folderId, Phase = phase },
                null,
                null,
                FolderStatusLocalCondition.None,
                null,
                null);
        }
        // An inactive transfer, or a row that is settled, clears the line and percentage and
        // returns before the last-painted progress is recorded.
        if (!progress.IsActive || FolderPresentationReducer.IsSettledNoTransferState(vm.SyncState))
        {
            vm.ProgressText = string.Empty;
            vm.ProgressPercent = 0d;
            return;
        }
        vm.ProgressPercent = progress.Percent;
        vm.ProgressText = FormatFolderProgressText(progress);
        // Remembered so the line can be re-rendered after a culture change.
        _lastPaintedTransferByFolder[folderId] = progress;
    }

    /// <summary>
    ///     A folder's active-transfer progress line (US3 / FR-013). A transfer
    ///     without a resolved plan carries under-counted byte / file totals (the
    ///     engine did not yet know the real total when it announced the transfer),
    ///     so the plan or the running count is the truth figure; and a single
    ///     file moves as one atomic transfer with no intermediate byte events,
    ///     so the bytes-moved line states the plan.
    /// </summary>
    internal static string FormatFolderProgressText(FolderTransferProgress p)
    {
        // A per-folder transfer total is for humans, not raw archival bytes: the same
        // ≤2-decimal 1024-step conversion every tile and detail total already uses.
        var doneBytes = p.BytesDone == 0 ? "0 B" : LauncherHelpers.FormatSize(p.BytesDone);
        // Totals never fall below the moved counts. For example, 5 planned bytes after 8 have
        // moved show 8 as the total.
        var totalBytes = Math.Max(p.BytesPlanned, p.BytesDone);
        var totalFiles = Math.Max(p.FilesPlanned, p.FilesDone);
        // One file or none uses the bytes-only template, because a single file sends no file-count
        // progress.
        if (totalFiles <= 1)
        {
            return Loc.TF("Dash_Progress_BytesOnly", doneBytes,
                LauncherHelpers.FormatSize(totalBytes));
        }
        return Loc.TF("Dash_Progress_Format", doneBytes, LauncherHelpers.FormatSize(totalBytes),
            p.FilesDone, totalFiles);
    }

    /// <summary>
    ///     Re-phrase a live transfer progress line after a culture change by
    ///     ABSOLUTE SHAPE, not by translation equality: while the line is in
    ///     progress the painted template is either the standard complete format
    ///     or the one-file bytes-only format, so comparing against a
    ///     then-translated template would leave a German line untouched but
    ///     misrepresent which localization it was.
    /// </summary>
    internal static string? RelocalizedFolderProgressText(
        string? shownText, FolderTransferProgress? painted) =>
        !string.IsNullOrEmpty(shownText) && painted is { } progress
            ? FormatFolderProgressText(progress)
            : null;

    private void OnFolderStatusReport(SyncStatusReport r) =>
        ApplyFolderStatusReport(r, isRelocalize: false, isFreshObservation: true);

    /// <summary>
    ///     Fold one engine status report onto its folder (AT-003) through the single
    ///     press-triggered mapper — never the periodic Ready decoration path.
    /// </summary>
    /// <remarks>
    ///     Without flags: a repaint of a report already seen. The callers' other names: <c>forceRelabel</c> repaints only the derived copy (a
    ///     relocalize); a report re-applied from cache or replayed (<c>acceptStateJump</c>,
    ///     <c>logTransition</c>, <c>allowCongestionFastPath</c> or <c>recordTelemetry</c> false,
    ///     <c>replayed</c> true) is not a fresh observation, so it logs no transition and records
    ///     no telemetry or stuck-progress sample.
    /// </remarks>
    private void ApplyFolderStatusReport(
        SyncStatusReport r, bool isRelocalize = false, bool isFreshObservation = false,
        bool forceRelabel = false, bool acceptStateJump = true, bool logTransition = true,
        bool allowCongestionFastPath = true, bool replayed = false, bool recordTelemetry = true) =>
        ApplyFolderStatusReportAt(r,
            isRelocalize || forceRelabel,
            isFreshObservation && acceptStateJump && logTransition && allowCongestionFastPath
                && !replayed && recordTelemetry,
            DateTimeOffset.UtcNow);

    /// <summary>
    /// An id that is null or only whitespace is described as the empty id.
    /// </summary>
    private string FolderKeyOfferDiagnosticsLine(FolderViewModel vm) =>
        _folderKeyOfferWatch.DescribeForDiagnostics((vm.FolderId ?? string.Empty).Trim());

    /// <summary>
    ///     Banner text for a folder that has spent its bounded "waiting for an
    ///     added device" window without that device ever sending the donor
    ///     handshake — or <see langword="null"/> while it hasn't (most folders,
    ///     most of the time), so the caller keeps its normal state-driven text.
    ///     <see cref="FolderKeyOfferWatch.IsNeverOffered"/> holds this off until
    ///     at least one add-key protocol event has ever been seen (never
    ///     diagnose a missing protocol signal while the live engine shows it
    ///     running).
    /// </summary>
    private string? FolderKeyNeverOfferedLabel(FolderViewModel vm)
    {
        var folder = (vm.FolderId ?? string.Empty).Trim();
        // A blank id never gets the banner.
        if (folder.Length == 0 || !_folderKeyOfferWatch.IsNeverOffered(folder))
        {
            return null;
        }
        // Prefer the folder's actual path as the folder's own name (it already
        // essentially is a path) over vm.DisplayName, which may be forced to the
        // bare numeric Folder ID when synthesised by a coarse-state-only report.
        return string.IsNullOrWhiteSpace(vm.LocalPath)
            ? vm.DisplayName
            : FolderPathDisplay.Shorten(vm.LocalPath, 46);
    }

    private void ApplyFolderStatusReportAt(
        SyncStatusReport r, bool isRelocalize, bool isFreshObservation, DateTimeOffset observedUtc)
    {
        ApplyFolderStatusReportCoreAt(r, isRelocalize, isFreshObservation, observedUtc, null);
    }
}
