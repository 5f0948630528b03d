using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Core.Auth;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Folders;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>When a folder-scope block is also waiting for donor files, returns the reason the
    /// breadcrumb should show instead of the plain phase caption, or null when the rule does not
    /// apply.</summary>
    internal static string? DescribeFolderScopeDonorWait(SyncStatusReport r)
    {
        // This applies only to the folder-scope block with at least one awaited file. Any other
        // cause, or a zero or negative count, gives null so the caller keeps the phase caption.
        if (r.Cause != SyncCause.FolderScopeBlocked || r.WaitingForDonorFiles <= 0) return null;
        // The names are joined raw here, unlike DescribeDonorWait. An empty list falls back to the
        // nameless hint on the next line.
        string? donorNames = r.DonorDeviceNames is { Count: > 0 } names ? string.Join(", ", r.DonorDeviceNames) : null;
        if (donorNames is null) return Loc.TF("Main_FolderScopeDonorWaitHint", r.WaitingForDonorFiles);

        return Loc.TF(
            r.KnownDonorNeedsAccess ? "Main_FolderScopeKnownDonorNeedsAccessHint" : "Main_FolderScopeKnownDonorHint",
            r.WaitingForDonorFiles,
            donorNames);
    }

    private string? ReadAuthoritativeFolderRole(string folderId)
    {
        // The role is read from the per-folder handoff file and checked against this folder and
        // the verified user. The result may be null when TryRead yields nothing.
        return FolderRoleHandoff.TryRead(FolderRunnerService.GetFolderRoleHandoffPath(folderId), folderId, _verifiedUserId);
    }

    internal static string DescribeLocalChangesNotShared(string? currentRole)
    {
        // Every role that does not parse as Reader gets the general wording, and that includes a
        // null or unrecognised role.
        var parsedRole = ContactFolderVocabulary.ParseRole(currentRole);
        return parsedRole == FolderRole.Reader
            ? Loc.T("FolderDiagnosis_Why_LocalChangesNotShared_Reader")
            : Loc.T("FolderDiagnosis_Why_LocalChangesNotShared");
    }

    /// <summary>
    /// Build the per-folder "what does NOT sync and why" breadcrumb from the agent's excluded-item
    /// breakdown, unreadable-file sample and peer exclusions. Startup/installation-local
    /// advisories are left out, and a truncated summary is marked with the missing count.
    /// Null when there is nothing to explain.
    /// </summary>
    internal static string? DescribeExcludedNote(VellaTor.Core.Sync.SyncStatusReport report)
    {
        // The list holds at most three notes: the excluded summary, the unreadable files and the
        // peer exclusions. It is joined with " · ".
        var parts = new System.Collections.Generic.List<string>(2);
        if (report.ExcludedItems > 0)
        {
            var summary = report.ExcludedSummary?.Trim();
            if (!string.IsNullOrEmpty(summary))
            {
                // The summary may have been cut off — then ExcludedItems exceeds what we show, and a
                // "+N" marker keeps the two consistent. Startup/installation-local advisories are not
                // user files, so they stay out of this breadcrumb.
                var entries = summary!.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
                    .Where(e => !e.Equals("profile", System.StringComparison.OrdinalIgnoreCase) &&
                                !e.Equals("profile-identity-unavailable", System.StringComparison.OrdinalIgnoreCase) &&
                                !e.Equals("outside-sync-root", System.StringComparison.OrdinalIgnoreCase) &&
                                !e.StartsWith("internal:", System.StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (entries.Count > 0)
                {
                    var shown = string.Join(", ", entries);
                    // The "+N" marker is added only when the count exceeds the listed entries and
                    // the summary has no '+' of its own, so a marker is never doubled. For
                    // example, 7 items with 4 entries shown gives "(+3)". If every entry is
                    // filtered out, no excluded note is added at all, even when the count is
                    // positive.
                    if (report.ExcludedItems > entries.Count && !shown.Contains('+'))
                        shown = $"{shown} (+{report.ExcludedItems - entries.Count})";
                    parts.Add(Loc.TF("Dash_Excluded_Note", shown));
                }
            }
            else
            {
                // No summary: show the bare count.
                parts.Add(Loc.TF("Dash_Excluded_Note", report.ExcludedItems.ToString("N0")));
            }
        }

        // A file the agent could not read is counted here so it stays visible, with the sampled
        // affected paths when there are any.
        if (report.UnreadableLocalFiles > 0)
        {
            // Ambiguous relative paths are allowed everywhere except Windows. When no path
            // survives sanitizing, the bare count is shown instead, and a truncated sample ends in
            // " …".
            var unreadablePaths = SyncStatusReport.SanitizeAffectedPaths(report.UnreadableLocalPaths, allowAmbiguousRelativePaths: !OperatingSystem.IsWindows());
            var shown = unreadablePaths.Count == 0
                ? report.UnreadableLocalFiles.ToString("N0")
                : string.Join(", ", unreadablePaths) + (report.UnreadableLocalPathsTruncated ? " …" : string.Empty);
            parts.Add(Loc.TF("Dash_Excluded_Note", shown));
        }

        if (report.PeerExcludedItems > 0)
        {
            parts.Add(Loc.TF("Dash_Excluded_Peer_Note", report.PeerExcludedItems));
        }

        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }

    /// <param name="folderId">Folder this line belongs to.</param>
    private void UpdateFolderVmStatus(string line, string folderId)
    {
        UpdateFolderVmStatusAt(line, folderId, DateTimeOffset.UtcNow);
    }

    /// <summary>Map one non-empty stdout line from the per-folder agent onto the folder row.</summary>
    /// <param name="observedUtc">When this agent stdout line arrived at the launcher.</param>
    private void UpdateFolderVmStatusAt(string line, string folderId, DateTimeOffset observedUtc)
    {
        // Lines for a folder that no longer has a row are dropped silently.
        var vm = _folderViewModels.FirstOrDefault(f => f.FolderId == folderId);
        if (vm == null) return;
        // The root-overlap pause is applied and cleared by the launcher alone, so the agent's own
        // state lines must not strip it.
        if (vm.IsRootOverlapBlocked) return;
        // Excluded suppresses the row, so no transfer or error line may paint over it.
        if (TryPaintExcludedFolder(vm)) return;
        // This is captured before any state change below, so the whole line is judged against the
        // row's state as it was on arrival.
        var restingSynced = FolderPresentationReducer.IsDeviceFactRestingState(vm.SyncState);
        // Every incident signal is remembered per folder with its receipt time.
        var signal = ClassifyFolderLine(line);
        if (signal != FolderStatusSignal.None)
        {
            // The entry keeps only the latest signal; a newer line replaces it. A None line leaves
            // the previous entry in place.
            _lastLegacyStatusByFolder[folderId] = (signal, observedUtc);
        }

        // Only genuine forward progress (transfer lines / completed syncs) may reset the escalation
        // — a mere stdout line proves liveness, not a finished transfer, so folding it into
        // RegisterProgress would let constant traffic defer the stuck escalation forever.
        SyncStatusReport? progressReport = null;
        switch (signal)
        {
            case FolderStatusSignal.Progress:
                if (_folderStuck.TryGetValue(folderId, out var stuckTracker)) stuckTracker.RegisterProgress();
                if (IsSyncCompletionLine(line))
                {
                    // Observation time, not later append handling time.
                    vm.LastCleanSyncAt = observedUtc;
                }
                if (!restingSynced)
                {
                    // A row that is already resting in a device-fact state is not pulled back into
                    // Syncing by progress chatter.
                    ApplyFolderState(vm, FolderSyncState.Syncing);
                    // Attribute the receive/send side ONLY when this folder has no structured status
                    // yet; once a structured report exists it owns the direction.
                    if (!_lastStatusByFolder.ContainsKey(folderId))
                    {
                        var phase = InferProgressPhase(line);
                        // A line that names neither side gives the default phase, which
                        // SyncingStatusKey maps to plain "Syncing".
                        progressReport = new SyncStatusReport { FolderId = folderId, Phase = phase.GetValueOrDefault() };
                    }
                }
                break;
            case FolderStatusSignal.DiskFull:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.StatusText = Loc.T("Dash_State_DiskFull");
                vm.AttentionReason = Loc.T("Dash_Attention_DiskFull");
                vm.AttentionIsSticky = true;
                break;
            case FolderStatusSignal.Deferred:
                // Recognized transient per-file wording. The user must not wait forever, so repeated
                // deferrals with zero forward progress on the folder escalate to a sticky error.
                if (!restingSynced && GetFolderStuck(folderId).RegisterDeferral(observedUtc))
                {
                    ApplyFolderState(vm, FolderSyncState.Error);
                    vm.AttentionReason = Loc.T("Dash_Attention_NoProgress");
                    vm.AttentionIsSticky = true;
                    Telemetry.CaptureNotice(
                        "Folder sync shows no forward progress after repeated deferrals; " +
                        "latest: " + line,
                        "launcher-sync", new[] { "launcher-folder-no-progress" });
                }
                break;
            case FolderStatusSignal.RootMissing:
                PaintRootMissing(vm);
                // The row is painted before the folder is parked, so the root-missing state is on
                // screen when parking takes effect.
                ParkRootMissingFolder(folderId);
                break;
            case FolderStatusSignal.CloudPlaceholder:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.StatusText = Loc.T("Dash_State_WaitingForCloudDownload");
                vm.AttentionReason = Loc.T("Dash_Attention_WaitingForCloudDownload");
                vm.AttentionIsSticky = true;
                break;
            case FolderStatusSignal.Failure:
                // Not sticky: a later fresh status may replace this error.
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.AttentionReason = Loc.T("Dash_Attention_SyncError");
                vm.AttentionIsSticky = false;
                break;
        }

        if (signal != FolderStatusSignal.None)
        {
            // A structured report, if one exists, still decides the row kind. Only a None line
            // skips the canonical diagnosis, leaving the row untouched.
            var reducerReport = _lastStatusByFolder.GetValueOrDefault(folderId);
            ApplyCanonicalFolderDiagnosis(
                vm,
                RowKindForState(vm.SyncState, reducerReport),
                progressReport);
        }
    }


    /// <summary>Which side of a transfer this agent stdout line reports: the <c>type=</c> token
    /// first, then the download/upload wording. Null when the line names neither.</summary>
    internal static SyncPhase? InferProgressPhase(string line)
    {
        var typeIndex = line.IndexOf("type=", StringComparison.OrdinalIgnoreCase);
        if (typeIndex >= 0)
        {
            var start = typeIndex + "type=".Length;
            // The type value runs up to the next space or to the end of the line. For example,
            // "type=FILE_DOWNLOAD size=3" yields "FILE_DOWNLOAD".
            var end = line.IndexOf(' ', start);
            var type = end >= 0 ? line.Substring(start, end - start) : line.Substring(start);
            if (type.Contains("DOWNLOAD", StringComparison.OrdinalIgnoreCase)) return SyncPhase.Downloading;
            if (type.Contains("UPLOAD", StringComparison.OrdinalIgnoreCase)) return SyncPhase.Uploading;
        }

        // The fallback checks for "Downloaded" but not for "Downloading", so that wording alone
        // returns null.
        if (line.Contains("Downloaded", StringComparison.OrdinalIgnoreCase)) return SyncPhase.Downloading;
        if (line.Contains("Uploading", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("Uploaded", StringComparison.OrdinalIgnoreCase))
            return SyncPhase.Uploading;

        return null;
    }

    /// <summary>Classify one agent stdout line into the folder row's incident signal.</summary>
    internal static MainWindow.FolderStatusSignal ClassifyFolderLine(string line)
    {
        // The order of these tests decides precedence. Disk-full outranks everything, and progress
        // outranks removal and failure wording. Deferred is tested before Failure, so a deferral
        // line that also says "fail" stays Deferred.
        if (line.Contains("[sync][DISKFULL]", StringComparison.Ordinal))
        {
            return FolderStatusSignal.DiskFull;
        }

        if (IsTransferProgressLine(line)
            || line.Contains("Uploading", StringComparison.OrdinalIgnoreCase)
            || line.Contains("Downloaded", StringComparison.OrdinalIgnoreCase)
            || IsRecoverableDeltaResendLine(line)
            || IsSyncSuccessLine(line))
        {
            return FolderStatusSignal.Progress;
        }

        if (line.Contains("SYNC_FOLDER_REMOVED", StringComparison.Ordinal) ||
            line.Contains("[sync][REMOVED]", StringComparison.Ordinal) ||
            line.Contains("Sync folder was deleted", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("Sync root missing", StringComparison.OrdinalIgnoreCase))
        {
            return FolderStatusSignal.RootMissing;
        }

        if (line.Contains("[sync][CLOUD-PLACEHOLDER]", StringComparison.Ordinal)) return FolderStatusSignal.CloudPlaceholder;

        if (SyncTelemetryTracker.IsTransferDeferredLine(line)) return FolderStatusSignal.Deferred;

        if (IsActionableFailureLine(line)) return FolderStatusSignal.Failure;

        return FolderStatusSignal.None;
    }

    /// <summary>
    /// A line that means a file actually finished syncing: the <c>done-add</c> metrics line or a
    /// per-file success line. Stamps the clean-sync time.
    /// </summary>
    private static bool IsSyncCompletionLine(string line)
        => line.Contains("[sync][METRICS] done-add", StringComparison.Ordinal)
            || IsSyncSuccessLine(line);

    /// <summary>
    /// A per-file success line: the engine's upload/download success markers.
    /// </summary>
    private static bool IsSyncSuccessLine(string line)
        => line.Contains("[sync] Uploaded:", StringComparison.Ordinal)
            || line.Contains("[sync] Downloaded v", StringComparison.Ordinal);

    /// <summary>
    /// True when a stdout line is an ACTIONABLE sync failure. Recoverable delta notices and transient
    /// deferrals are excluded so a self-healing folder does not flip to sync-error.
    /// </summary>
    internal static bool IsActionableFailureLine(string line)
    {
        // These two exclusions repeat the classifier's ordering, so the method gives the same
        // answer when called directly.
        if (IsRecoverableDeltaResendLine(line)) return false;
        if (SyncTelemetryTracker.IsTransferDeferredLine(line)) return false;
        // Incidental values are stripped first so they cannot match the wording tests below.
        var diagnosticLine = Telemetry.StripIncidentalValues(line);
        // The wording tests are broad substring matches, so any remaining line that mentions
        // "error" or "fail" counts as actionable.
        return diagnosticLine.StartsWith("ERR:", StringComparison.OrdinalIgnoreCase) ||
            diagnosticLine.Contains("error", StringComparison.OrdinalIgnoreCase) ||
            diagnosticLine.Contains("fail", StringComparison.OrdinalIgnoreCase) ||
            diagnosticLine.Contains("HTTP 4", StringComparison.Ordinal) ||
            diagnosticLine.Contains("HTTP 5", StringComparison.Ordinal);
    }

    private static bool IsRecoverableDeltaResendLine(string line)
        => line.Contains("[sync][DELTA]", StringComparison.OrdinalIgnoreCase) &&
           (line.Contains("[RECOVER]", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("will re-send the full file", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("re-sending the full file", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Recognize the machine-readable per-file progress records the agent emits as it transfers
    /// content.
    /// </summary>
    private static bool IsTransferProgressLine(string line)
        => line.Contains("[sync][METRICS] plan-add", StringComparison.Ordinal) ||
           line.Contains("[sync][METRICS] done-add", StringComparison.Ordinal) ||
           line.Contains("[sync][METRICS] upload-progress", StringComparison.Ordinal) ||
           line.Contains("[sync][METRICS] download-progress", StringComparison.Ordinal) ||
           line.Contains("[sync][BATCH][IMPORTANT][UPLOAD]", StringComparison.Ordinal) ||
           line.Contains("[sync][IMPORTANT][UPLOAD]", StringComparison.Ordinal);

    private void UpgradeButtonClicked(object? sender, RoutedEventArgs e)
    {
        UnsyncedReportOverlay.IsVisible = false;
        OpenPlansScreen("relay_limit_hit");
    }

    private void ApplyMonetizationFlags()
    {
        // With monetization off, the report offers no upgrade.
        if (!FeatureFlags.Monetization && UnsyncedUpgradeButton != null)
            UnsyncedUpgradeButton.IsVisible = false;
    }

    private void UnsyncedFilesButtonClicked(object? sender, RoutedEventArgs e)
    {
        UnsyncedReportTextBox.Text = _telemetry.BuildUnsyncedFilesReport();
        UnsyncedReportOverlay.IsVisible = true;
    }

    private void CloseUnsyncedReportClicked(object? sender, RoutedEventArgs e)
    {
        UnsyncedReportOverlay.IsVisible = false;
    }

    private async void ConflictsButtonClicked(object? sender, RoutedEventArgs e)
    {
        // The same root list is used for the conflict count, the preserved-file check and both
        // dialogs, so they all see the same folders.
        var roots = _folders.Select(f => (f.DisplayName, f.LocalPath)).ToList();
        var conflictDialog = CreateReadOnlyConflictDialog(roots);
        // The counter is refreshed from the dialog's count before any modal opens.
        _conflictFileCount = conflictDialog.RemainingCount;
        RenderSyncCounters();

        // Preserved (non-conflict) counterpart files are a separate group. Show them only when
        // there are some, so the common, conflict-free case opens the familiar diff browser untouched.
        var preservedPresentation = BuildPreservedLocalPresentation(roots);
        if (preservedPresentation.HasAnythingToReport)
        {
            var preservedModal = new PreservedLocalDialog(roots);
            await preservedModal.ShowDialog(this);
            // The preserved-file modal may change files on disk, so conflicts are recounted after
            // it closes.
            RecountAllConflicts();
            // If the user navigated away while the modal was open, don't resurface the diff browser
            // for a screen they already left.
            if (!IsVisible) return;
        }

        if (conflictDialog.HasCurrentContext)
        {
            await conflictDialog.ShowDialog(this);
        }
        else
        {
            // When the dialog has no current context, a toast is shown instead of an empty
            // browser.
            ShowLocalizedToast("Main_ToastTitle_Folders", "Main_ReviewContextChanged", null, false, true);
        }
    }

    /// <summary>Open the deleted-file recovery browser for the selected folder. Does nothing when the
    /// folder or its local root is unknown.</summary>
    private async System.Threading.Tasks.Task OpenRecoverDeletedDialogAsync(string? folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId)) return;
        var folder = _folders.FirstOrDefault(f => f.FolderId == folderId);
        if (folder is null || string.IsNullOrWhiteSpace(folder.LocalPath)) return;
        var label = ResolveFolderDisplayLabel(folder.FolderId, folder.DisplayName);
        var recoverDialog = new RecoverDeletedFilesDialog(label, folder.LocalPath);
        await recoverDialog.ShowDialog(this);
    }

    private void CloseConflictsReportClicked(object? sender, RoutedEventArgs e)
    {
        ConflictsReportOverlay.IsVisible = false;
    }

    private void UpdateSyncStatus(string state, string details, SyncAttentionTarget? attention = null)
    {
        _lastSyncState = state;
        _lastSyncDetails = details;
        _lastSyncAttentionTarget = attention;
        RenderSyncStatusLine();
    }

    private void RefreshStructuredSyncStatus()
    {
        // While sync is stopping, the status line keeps its last value instead of projecting
        // folders that are going down.
        if (_syncStopping) return;
        var now = DateTimeOffset.UtcNow;
        // One observation is built per row, all against a single "now", so staleness is judged
        // consistently across folders.
        var observations = _folderViewModels
            .Select(vm => new StructuredFolderStatusObservation(
                vm.FolderId,
                _folderRunner.IsRunningFor(vm.FolderId),
                _lastStatusByFolder.GetValueOrDefault(vm.FolderId),
                _lastStatusReceivedUtcByFolder.GetValueOrDefault(vm.FolderId),
                _syncStoppedByUser || vm.IsPaused,
                !_folderRunner.IsRunningFor(vm.FolderId) && IsFolderNotStartableHere(vm),
                vm.StatusDiagnosis?.Code == "folder.agent_not_running",
                vm.SyncState == FolderSyncState.NotSyncedHere || IsFolderExcludedFromThisDevice(vm.FolderId)))
            .ToList();
        var projection = ProjectHomeSyncStatus(_folderViewModels, observations, now);
        UpdateSyncStatus(projection.Status.State, projection.Status.Details, projection.Attention);
    }

    private bool IsFolderNotStartableHere(FolderViewModel vm)
    {
        if (vm.SyncState is FolderSyncState.NotSyncedHere or FolderSyncState.AccessRemoved
            || vm.IsRootOverlapBlocked
            || _folderRunner.IsAccessParked(vm.FolderId)
            || IsFolderExcludedFromThisDevice(vm.FolderId))
            return true;
        var config = _folders.FirstOrDefault(folder => string.Equals(folder.FolderId, vm.FolderId, StringComparison.OrdinalIgnoreCase));
        // A folder with no configuration entry counts as not startable here. A set
        // AccessRemovalReason does too.
        return config is null || config.RootMissingParked || config.AccessRemovalReason != default;
    }

    private void InvalidateStructuredFolderStatus(string folderId)
    {
        _folderScans.Remove(folderId);
        InvalidateSyncCheckProof(folderId);
        _structuredFolders.Remove(folderId);
        _lastStatusByFolder.Remove(folderId);
        _agentUiStatusOrderingBeforeGap.Remove(folderId);
        // Per-folder bookkeeping for refusals, key offers and agent runs survives while the folder
        // is still configured, and is dropped only once it is gone.
        if (!IsFolderConfigured(folderId))
        {
            _heldLocalChangesByFolder.Remove(folderId);
            _rootBindingRefusals.Remove(folderId);
            _rootBindingRetiredRefusalRuns.Remove(folderId);
            _folderKeyOfferWatch.Clear(folderId);
            _agentUiRuns.Forget(folderId);
        }
        _statusEnvelopeStateByFolder.Remove(folderId);
        _lastFolderRowKindByFolder.Remove(folderId);
        _lastLegacyStatusByFolder.Remove(folderId);
        _lastStatusReceivedUtcByFolder.Remove(folderId);
    }

    private bool IsFolderConfigured(string folderId)
        => _folders.Any(folder => string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));

    private void HandleFolderProcessExited(string folderId, bool replacementIsRunning)
    {
        InvalidateSyncCheckProof(folderId);
        // The status is cleared, refreshed and repainted only when no replacement agent took over,
        // so a restart does not flash the row. A rearm is queued either way.
        if (!replacementIsRunning)
        {
            _telemetry.NoteFolderIdle(folderId);
            InvalidateStructuredFolderStatus(folderId);
            RefreshStructuredSyncStatus();
            PaintFolderRowAfterUnexpectedAgentExit(folderId);
        }
        QueueFolderAgentRearm(folderId);
    }

    private void PaintFolderRowAfterUnexpectedAgentExit(string folderId)
    {
        if (_isClosing || _syncStoppedByUser) return;
        var vm = _folderViewModels.FirstOrDefault(f => f.FolderId == folderId);
        if (vm == null || vm.IsPaused) return;
        // Preserve authoritative bad states. A folder-key wait row is transient and must repaint
        // from AgentNotRunning, not stay stuck until the key arrives.
        var preserveStopped = vm.SyncState == FolderSyncState.Error && !IsFolderKeyWaitRow(vm);
        if (!preserveStopped)
            preserveStopped = vm.SyncState is FolderSyncState.NotSyncedHere or FolderSyncState.AccessRemoved or FolderSyncState.AgentNotRunning or FolderSyncState.Paused;
        if (preserveStopped) return;
        // A root-missing stop awaits a user reconnect decision, not retry backoff.
        var config = _folders.FirstOrDefault(f => string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        if (config?.RootMissingParked == true) return;
        ApplyFolderState(vm, FolderSyncState.AgentNotRunning);
    }

    private static bool IsFolderKeyWaitRow(FolderViewModel vm)
        => vm.StatusDiagnosis?.Code == "folder.key_unavailable";

    /// <summary>
    /// The awaited folder key arrived on this device. Drop the key-wait and repaint the row from the
    /// folder's latest structured status when an agent is running, or as agent-not-running when not.
    /// </summary>
    private void EndFolderKeyWait(string folderId)
    {
        if (_folderKeyOfferWatch.Clear(folderId))
            RepaintFolderRowAfterKeyWaitEnded(folderId);
    }

    private void RepaintFolderRowAfterKeyWaitEnded(string folderId)
    {
        // The repaint touches view models, so a call from another thread is re-posted to the UI
        // thread.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => RepaintFolderRowAfterKeyWaitEnded(folderId));
            return;
        }
        if (_isClosing || _syncStoppedByUser) return;
        var vm = _folderViewModels.FirstOrDefault(f => f.FolderId == folderId);
        // Only a row still showing the key wait is repainted, so a state set in the meantime is
        // not overwritten.
        if (vm == null || vm.IsPaused || !IsFolderKeyWaitRow(vm)) return;
        if (_folderRunner.IsRunningFor(folderId) && _lastStatusByFolder.TryGetValue(folderId, out var report))
            ApplyFolderStatusReport(report);
        else
            ApplyFolderState(vm, FolderSyncState.AgentNotRunning);
        RefreshStructuredSyncStatus();
    }

    private bool IsFirstRunSetupActive => _firstRunSetupActive && !_signedOutDeliberately;

    /// <summary>Record whether first-run setup is running and refresh the status line and the
    /// connection badge.</summary>
    private void SetFirstRunSetupActive(bool active)
    {
        // The early return makes a repeated call with the same value a no-op. While closing, the
        // flag is stored but nothing is rendered.
        if (_firstRunSetupActive == active) return;
        _firstRunSetupActive = active;
        if (_isClosing) return;
        RenderSyncStatusLine();
        UpdateConnectionBadge();
    }

    internal static string ResolveUnavailableSyncLineKey(
        bool identityBlocked,
        bool signedOutBannerVisible,
        bool accountSessionAbsent,
        bool sessionExpiredVisible,
        bool firstRunSetupActive,
        bool identityBlockTransient = false)
    {
        // The order sets priority. A transient identity block reads as server unreachable, ahead
        // of every other reason. First-run setup yields only to a visible session-expired banner.
        if (identityBlocked && identityBlockTransient) return "Devices_Coherence_ServerUnreachable";
        if (identityBlocked) return "Devices_Coherence_IdentityBlocked";
        if (firstRunSetupActive && !sessionExpiredVisible) return "Main_SyncDetail_SettingUp";
        if (signedOutBannerVisible || accountSessionAbsent) return "Dash_Attention_SignedOut";
        if (sessionExpiredVisible) return "Main_SessionExpiredBanner";
        return "Main_SyncDetail_Unknown";
    }
}
