using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VellaTor.Core.Sync;
using VellaTor.Core.Localization;
using VellaTor.Core.Paths;
using VellaTor.Core.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using System.Net.Http.Json;
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Points an existing folder at a local copy the user picked. Each stage must pass before the
    /// next one runs: path checks, overlap with the other roots, the previous-account prompt, the
    /// root check, the server URL, the session, and then the server-side enable. Only after that
    /// does anything change locally. Any failure before the commit leaves the row, the runner and
    /// folders.json untouched.
    /// </summary>
    private async Task RebindFolderToSelectedLocalCopyCoreAsync(FolderEntry existing, string selectedPath, long selectedAccount, string originalPath, Func<string, Task<RootBindingCheck>> checkRoot, Action releaseRebind)
    {
        var folderId = existing.FolderId;
        // Every await below may outlive a sign-out, an account switch or the window closing.
        bool IsStillCurrent() => !_isClosing && _accountGeneration.IsCurrent(selectedAccount);

        // The caller may resolve the pick long after it was requested, so the account and window
        // are checked again before any toast or work.
        if (!IsStillCurrent()) return;
        // Whitespace-only picks become empty here and are dropped silently rather than reported as
        // a failure.
        selectedPath = selectedPath.Trim();
        if (selectedPath.Length == 0) return;
        if (!Directory.Exists(selectedPath) || IsInternalVellatorPath(selectedPath) || !FolderSessionPathSafety.IsSafeFolderSessionPath(selectedPath))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_RebindFailed"));
            return;
        }

        // The relation is only used to choose the toast text. The conflict test on the next line
        // decides whether the rebind is refused.
        var relation = FolderRebindPathPolicy.RelateToCurrentRoot(selectedPath, existing.LocalPath);
        if (FolderRebindPathPolicy.ConflictsWithCurrentRoot(selectedPath, existing.LocalPath))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), relation == SyncRootRelation.Same ? Loc.T("Main_RebindSamePath") : Loc.T("Main_RebindOverlappingCurrentPath"));
            return;
        }

        // The folder's own id is left out of the active roots, so its current root cannot count as
        // a peer overlap. The overlap with the current root is covered by the policy above.
        var conflict = SyncRootOverlapPolicy.FindConflict(selectedPath, ActiveRootPaths(folderId));
        if (conflict is not null)
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), SyncRootOverlapPolicy.Describe(conflict));
            return;
        }

        // This prompt can sit open indefinitely, so it receives IsStillCurrent and can drop its
        // result if the account changes meanwhile.
        if (!await ConfirmPickNearPreviousAccountsFolderAsync("FOLDER-REBIND", selectedPath, folderId, IsStillCurrent)) return;

        var rootCheck = await checkRoot(selectedPath);
        // Re-checked after every await, because any of them may outlive a sign-out, an account
        // switch or the window closing.
        if (!IsStillCurrent()) return;
        if (rootCheck != RootBindingCheck.Ok)
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T(rootCheck == RootBindingCheck.BindingRefused ? "FolderDiagnosis_Why_RootBinding" : "FolderDiagnosis_RootCheckUnavailable"));
            return;
        }

        var rawServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (rawServerUrl.Length == 0 || !Uri.TryCreate(rawServerUrl, UriKind.Absolute, out _))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_ServerUrlInvalidCheckSettings"));
            return;
        }

        var session = await EnsureBootstrapSessionAsync(rawServerUrl, false);
        if (!IsStillCurrent()) return;
        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_CouldntReachServerSetup"));
            return;
        }

        // The server must accept this device for the folder before any local state moves. A
        // timeout or refusal ends the rebind with nothing changed locally.
        var enableOutcome = await new FolderSubscriptionClient(RelayEndpointResolver.ResolveApiBaseUrl(rawServerUrl))
            .SetDeviceEnabledAsync(session.AccessToken, folderId, _deviceId, enabled: true, TimeSpan.FromSeconds(15));
        if (!IsStillCurrent()) return;
        if (enableOutcome != SubscriptionOutcome.Success)
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_RebindFailed"));
            return;
        }

        // Begin with isNewFolder: true treats the picked copy as a fresh binding. Disposing the
        // binding without preserving it lets it roll back, and RollbackRestored reports whether
        // that worked.
        using var binding = FolderServiceBinding.Begin(selectedPath, folderId, isNewFolder: true);
        if (binding.Result == FolderServiceBindingResult.Refused)
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_RebindFailed"));
            return;
        }

        var commitContext = CaptureTransferContext();
        // The row is addressed by its index and by reference identity. If the list is reordered,
        // or the row is replaced while an await is pending, the commit stages detect it as
        // superseded instead of overwriting another row.
        var originalIndex = _folders.IndexOf(existing);
        // Captured so a restore can remove the id again only when this rebind was what added it to
        // the known-live set.
        var folderWasKnownLive = _knownLiveServerFolderIds.Contains(folderId);
        FolderEntry? activatedEntry = null;

        bool IsRowUnchanged() =>
            IsStillCurrent() && originalIndex >= 0 && originalIndex < _folders.Count && ReferenceEquals(_folders[originalIndex], existing);
        bool IsRowActivated() =>
            IsStillCurrent() && activatedEntry is not null && originalIndex >= 0 && originalIndex < _folders.Count && ReferenceEquals(_folders[originalIndex], activatedEntry);

        Task StopPreviousAgentAsync()
        {
            InvalidateSyncCheckProof(folderId);
            _folderRunner.StopProcessForFolder(folderId);
            return Task.CompletedTask;
        }

        Task<bool> ActivateSelectedCopyAsync()
        {
            if (!IsRowUnchanged()) return Task.FromResult(false);
            // The record is copied with only LocalPath changed. The original instance stays
            // available for RestoreOriginalRowAsync.
            activatedEntry = existing with { LocalPath = selectedPath };
            _folders[originalIndex] = activatedEntry;
            _folderRunner.NoteFolderPath(folderId, selectedPath);
            return Task.FromResult(true);
        }

        Task<bool> SaveFoldersAsync() =>
            Task.FromResult(GenerationSafeSaveFolders(_folders) == SaveFoldersOutcome.Saved);

        Task<bool> RestoreOriginalRowAsync()
        {
            // A restore is only allowed while the row still holds the entry this rebind installed.
            // Otherwise a newer change would be undone.
            if (!IsRowActivated()) return Task.FromResult(false);
            _folders[originalIndex] = existing;
            _folderRunner.NoteFolderPath(folderId, originalPath);
            if (!folderWasKnownLive) _knownLiveServerFolderIds.Remove(folderId);
            return Task.FromResult(true);
        }

        // This is the last point where the row can have moved before the agent session is written.
        // The binding is preserved rather than rolled back, because it may already belong to
        // whatever superseded this rebind.
        if (!IsRowUnchanged())
        {
            binding.PreserveForRecovery();
            return;
        }
        // The binding is preserved only once the commit is kept, so the explicit Dispose calls on
        // the failure paths below trigger its rollback.

        // The agent session now points at selectedPath. If it cannot be written, nothing else has
        // been committed, so the binding is rolled back.
        if (!_auth.WriteAgentAuthSession(session.AccessToken, session.AccessTokenExpiresAtUtc, session.RefreshToken, session.RefreshTokenExpiresAtUtc, selectedPath, _deviceId, _verifiedUserId, true, true, session.ServerUrl))
        {
            binding.Dispose();
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T(binding.RollbackRestored ? "Main_RebindFailedNoChanges" : "Main_RebindRecoveryRetained"));
            return;
        }

        // Stop, activate and save run in that order. The two row predicates let the runner
        // distinguish a superseded row from a failure. The restore and the second save are the
        // compensating pair used on failure.
        var commit = await FolderRebindCommitStages.RunAsync(
            StopPreviousAgentAsync,
            ActivateSelectedCopyAsync,
            SaveFoldersAsync,
            IsRowUnchanged,
            IsRowActivated,
            RefreshFolderViewModels,
            RestoreOriginalRowAsync,
            SaveFoldersAsync);
        // Another change owns the row now. The binding is kept for recovery and no toast is shown,
        // because this rebind no longer speaks for the row.
        if (commit.Status == FolderRebindCommitStatus.Superseded)
        {
            binding.PreserveForRecovery();
            return;
        }
        if (commit.Status == FolderRebindCommitStatus.Retained)
        {
            binding.PreserveForRecovery();
            RefreshFolderViewModels();
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_RebindRecoveryRetained"));
            return;
        }
        if (commit.Status == FolderRebindCommitStatus.Failed)
        {
            // Only the exception type name is logged, so no paths or message text reach the
            // diagnostics log.
            DiagLog.Fail("REBIND", "commit", commit.Error?.GetType().Name ?? "unknown");
            binding.Dispose();
            RefreshFolderViewModels();
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T(binding.RollbackRestored ? "Main_RebindFailedNoChanges" : "Main_RebindRecoveryRetained"));
            return;
        }

        binding.PreserveForRecovery();
        // The rebind guard is released before the agents start. A failure to start is reported
        // below but does not reverse a committed rebind.
        releaseRebind();
        try
        {
            StartAgentsForDiscoveredFolders(session.AccessToken);
        }
        catch (Exception error)
        {
            DiagLog.Fail("REBIND", "start-agent", error.GetType().Name);
            Telemetry.CaptureError($"Folder rebind committed but its agent did not start for folder {folderId}.", error);
        }
        AppendUserLog($"Folder '{existing.DisplayName}' now uses the existing local copy at '{selectedPath}'. " +
                      $"The previous local folder '{existing.LocalPath}' was left untouched.");
        ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Main_RebindSuccess", existing.DisplayName, selectedPath));
    }

    // Removal bookkeeping after the server removal already succeeded — handed to the coordinator,
    // which persists the pending marker first and retries the save instead of locking the user out
    // of the folder when the file cannot be rewritten.
    private void RemoveFolder(string folderId)
    {
        // Remove + persist atomically with respect to sign-out: a sign-out must never wipe the folder list and then be
        // resurrected by this delayed removal's save. See AccountGenerationGate.
        // Remote removal is the point of no return, but stopping the process is local runtime
        // cleanup rather than folder deletion. Keep stopping even if account generation changed,
        // then let the generation gate decide whether to publish the in-memory removal.
        var stopIds = _folders
            .Where(folder => string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase))
            .Select(folder => folder.FolderId)
            .Append(folderId)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Proofs for every id are invalidated before any process stops, so a stop that is still in
        // progress cannot be treated as a verified sync.
        foreach (var stopId in stopIds) InvalidateSyncCheckProof(stopId);
        // Stopping runs regardless of the account generation, because it is runtime cleanup and
        // not a change to the folder list.
        foreach (var stopId in stopIds) { _folderRunner.StopProcessForFolder(stopId); _folderRunner.ClearFolderRuntimeState(stopId); _folderKeyOfferWatch.Clear(stopId); }

        var removed = false;
        // The loop retries until the removal runs under a generation that is still current. If the
        // generation changes between Capture and the execute call, the removal is tried again
        // under the new generation rather than being lost.
        while (!removed)
        {
            var generation = _accountGeneration.Capture();
            removed = _accountGeneration.TryExecuteIfCurrent(generation, () =>
            {
                // The lifecycle only advances when a matching row actually exists, so a repeated
                // or empty removal does not bump it.
                if (_folders.Any(folder => string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase)))
                    AdvanceFolderE2eLifecycle();
                _folders.RemoveAll(f => string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
                return true;
            });
        }
    }

    private bool RemoveFolderAndQueuePersistence(string folderId)
    {
        // The pending marker must be durable before anything is removed in memory. If it cannot be
        // written, the mapping stays in place and false is returned.
        if (!_folderRemovalPersistence.MarkPending(folderId))
        {
            ReportFolderRemovalIntentPersistenceFailure(folderId);
            return false;
        }

        RemoveFolder(folderId);
        RefreshFolderViewModels();
        return true;
    }

    private void ReportFolderRemovalIntentPersistenceFailure(string folderId)
    {
        AppendUserLog($"Could not safely save the removal of folder '{folderId}', so its local mapping was kept for retry; no local files were deleted.");
        Telemetry.CaptureNotice(
            $"Folder removal intent could not be persisted for {folderId}; the local mapping was kept.",
            "launcher-sync",
            ["launcher-folder-removal-intent-write-failed"]);
    }

    /// <summary>
    /// Falls back from the persisted row to the projection and then to the view model, and finally
    /// to the raw id. Blank names are skipped at every level.
    /// </summary>
    private string ResolveFolderUserFacingName(string folderId) =>
        new[]
        {
            _folders.FirstOrDefault(folder => folder.FolderId == folderId)?.DisplayName,
            ResolveProjectedFolder(folderId)?.DisplayName,
            _folderViewModels.FirstOrDefault(folder => folder.FolderId == folderId)?.DisplayName
        }.FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? folderId;

    // The one account the small window can see: the verified identity of the current startup. After sign-out it is
    // blank and previous-account folders are therefore unverified/not syncing here.
    private string GetConfiguredUserId() => _verifiedUserId?.Trim() ?? string.Empty;

    /// <summary>
    /// Shows or hides the notice listing folders bound under a signed-out account that the current
    /// account is not using.
    /// </summary>
    private void UpdatePreviousAccountFolderNotice()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Background callers must not read mutable folder/account state outside the UI thread.
            Dispatcher.UIThread.Post(UpdatePreviousAccountFolderNotice);
            return;
        }
        // Run the scan every pass, not only on a cache miss: it raises the undecryptable-credential
        // evidence signal, and a scan that breaks or times out must stay visible rather than being
        // ridden out by the identity-keyed cache result.
        PreviousAccountFolderIds();
        // Without the notice control the scan above still runs for its side effects. Only the text
        // update is skipped.
        if (PreviousAccountFolderNoticeText is null) return;

        // The key combines the user, every folder's id and path, and every signed-out binding,
        // split by "--". Any change to these recomputes the left-behind list. An equal key reuses
        // the cached list.
        var state = string.Join('\n', [_verifiedUserId ?? string.Empty, .. _folders.Select(f => $"{f.FolderId}|{f.LocalPath}"), "--", .. _signedOutFolderBindings.Select(b => $"{b.UserId}|{b.Folder.FolderId}|{b.Folder.LocalPath}")]);
        if (!string.Equals(state, _leftBehindNoticeKey, StringComparison.Ordinal))
        {
            _leftBehindNoticeKey = state;
            _leftBehindNoticePaths = StarterFolderPlacement.LeftBehindFolders(_signedOutFolderBindings, _verifiedUserId, _folders);
        }
        var leftBehind = _leftBehindNoticePaths;
        PreviousAccountFolderNoticeText.IsVisible = leftBehind.Count > 0;
        PreviousAccountFolderNoticeText.Text = leftBehind.Count == 0 ? string.Empty :
            Loc.TF("Dash_PreviousAccountFolderNotSyncing", string.Join(", ", leftBehind));
    }

    private void RecheckPreviousAccountFolderNotice()
    {
        // Clearing the key forces the next update to recompute even when nothing in the key has
        // changed.
        _leftBehindNoticeKey = null;
        UpdatePreviousAccountFolderNotice();
    }

    /// <summary>
    /// Reconciles _folderViewModels in place with _folders and the projection-only ids. Rows are
    /// moved rather than recreated, so bound controls keep their state.
    /// </summary>
    private void RefreshFolderViewModels()
    {
        UpdatePreviousAccountFolderNotice();
        HideConfirmedDeletedFolders();
        UpdatePendingFolderSessionEligibility();
        // US-W6-031 [G2A]: the fixture declares the pane's exact rows (set and order);
        // this normal synchronization must not merge, reorder, or repaint over it.
        if (_qaVisualFixtureActive) return;

        var byId = new Dictionary<string, FolderViewModel>(StringComparer.Ordinal);
        // A duplicate FolderId row is a pre-existing defect: keep the first row for each id,
        // never index a duplicate twice.
        foreach (var existing in _folderViewModels.ToList())
        {
            var key = (existing.FolderId ?? string.Empty).Trim();
            // Rows with a blank id, and second rows with an id already seen, are dropped from the
            // collection itself.
            if (string.IsNullOrWhiteSpace(key) || byId.ContainsKey(key)) _folderViewModels.Remove(existing);
            else byId[key] = existing;
        }
        // Projection-only ids count as present, so their rows are not removed here.
        // RefreshProjectionOnlyFolderRows maintains them further down.
        var newIds = _folders.Select(f => f.FolderId)
            .Concat(ProjectionOnlyFolderIds())
            .ToHashSet(StringComparer.Ordinal);
        foreach (var id in byId.Keys.Where(id => !newIds.Contains(id)).ToList())
        {
            var toRemove = byId[id];
            _folderViewModels.Remove(toRemove);
            _folderKeyOfferWatch.Clear(id);
        }

        for (var i = 0; i < _folders.Count; i++)
        {
            var folder = _folders[i];
            var accessLost = IsOutgoingOrigin(folder);
            _folderRunner?.SetPaused(folder.FolderId, folder.Paused);
            _folderRunner?.NoteFolderPath(folder.FolderId, folder.LocalPath);

            FolderViewModel vm;
            if (byId.TryGetValue(folder.FolderId, out var existing))
            {
                vm = existing;
                var wasProjectionOnly = existing.IsProjectionOnly;
                existing.IsProjectionOnly = false;
                existing.DisplayName = folder.DisplayName;
                existing.LocalPath = folder.LocalPath;
                existing.IsOutgoing = accessLost;
                existing.IsPaused = folder.Paused;
                existing.IsStarterFolder = folder.StarterFolder;

                var currentIndex = _folderViewModels.IndexOf(existing);
                // Moving by index keeps the view-model order equal to the _folders order. Earlier
                // iterations have already filled slots 0..i-1.
                if (currentIndex != i) _folderViewModels.Move(currentIndex, i);
                if (wasProjectionOnly)
                {
                    // A projected row still displays the server's optimistic resting state.
                    // The now-local folder is truthful at rest, and no runner state has
                    // been established yet.
                    var projectedState = folder.Paused
                        ? FolderSyncState.Paused
                        : FolderSyncState.Idle;
                    existing.IsRootOverlapBlocked = false;
                    existing.ProgressText = string.Empty;
                    existing.StatusText = Loc.T("Main_StatusIdle");
                    existing.StatusColor = "#9AA7B4";
                    // The stale resting token is dropped so it cannot repaint the projected status
                    // onto the now-local row.
                    _folderRestingStates.Remove(folder.FolderId);
                    ApplyFolderState(existing, projectedState);
                }
            }
            else
            {
                vm = new FolderViewModel
                {
                    FolderId = folder.FolderId,
                    DisplayName = folder.DisplayName,
                    LocalPath = folder.LocalPath,
                    StatusText = Loc.T("Main_StatusIdle"),
                    StatusColor = "#9AA7B4",
                    IsOutgoing = accessLost,
                    IsPaused = folder.Paused,
                    IsStarterFolder = folder.StarterFolder
                };
                _folderViewModels.Insert(i, vm);
                ApplyFolderState(vm, FolderSyncState.Idle);
                // A paused folder keeps the plain Idle state. Only an unpaused one restores its
                // persisted resting state, and NoDevices additionally offers adding devices.
                if (!folder.Paused &&
                    RestingStateFromToken(_folderRestingStates.TryGetValue(folder.FolderId, out var resting) ? resting : null) is { } restingState)
                {
                    ApplyFolderState(vm, restingState);
                    if (restingState == FolderSyncState.NoDevices)
                    {
                        vm.ShowAddDevices = true;
                        vm.DeviceSummary = Loc.T("Dash_DeviceSummary_OnlyThis");
                    }
                }
            }

            if (RootMaterializationPolicy.ShouldPaintRootMissingRow(folder.RootMissingParked, folder.Paused))
            {
                PaintRootMissing(vm);
            }
        }

        RefreshProjectionOnlyFolderRows();
        // Then project session-only server facts (never persisted into folders.json). [US-020]
        ApplyProjectionToFolderRows();
        FolderRowIdentityPresentation.Apply(_folderViewModels);
        ApplyFolderOperationStates();
        _folderMembersView.LoadFolders(_folderViewModels);

        // Apply root-overlap states derived above. [A3]/[I-3]
        ApplyRootOverlapStates();
        // Previously LEFT rows are parked across runner rebuilds (a rebuild has no
        // offboarding knowledge) and repainted from the persisted marker.
        foreach (var folder in _folders.Where(f => f.AccessRemovalReason == FolderAccessRemovalReason.LeftByCurrentUser))
        {
            // Parking is reapplied on every refresh, because a runner rebuild forgets it.
            _folderRunner?.SetAccessParked(folder.FolderId, true);
            var viewModel = _folderViewModels.FirstOrDefault(viewModel =>
                string.Equals(viewModel.FolderId, folder.FolderId, StringComparison.OrdinalIgnoreCase));
            if (viewModel is not null) PaintAccessLeft(viewModel);
        }

        if (ServiceLocator.GetOptional<IFolderCatalog>() is FolderCatalogStub folderCatalog)
        {
            folderCatalog.Sync(_folderViewModels);
        }
    }

    private void ApplyRootOverlapStates()
    {
        // Conflicts are indexed by position in _folders, so the loop below must walk _folders in
        // the same order.
        var overlapByIndex = SyncRootOverlapPolicy.Partition(_folders.Select(folder => folder.LocalPath).ToList())
            .Conflicts
            .ToDictionary(conflict => conflict.Index);
        List<FolderViewModel>? unblocked = null;
        for (var i = 0; i < _folders.Count; i++)
        {
            var vm = _folderViewModels.FirstOrDefault(folder => folder.FolderId == _folders[i].FolderId);
            if (vm is null) continue;
            var wasBlocked = vm.IsRootOverlapBlocked;
            // IsRootOverlapBlocked is assigned before the checks, so the transition test compares
            // the old value with the new one.
            vm.IsRootOverlapBlocked = overlapByIndex.TryGetValue(i, out var overlap);
            if (!vm.IsRootOverlapBlocked && wasBlocked)
            {
                // Transient observation, not a resting state: never persisted, re-derived from the
                // paths by ApplyRootOverlapStates. Must never be written as the status token.
                ApplyFolderState(vm, FolderSyncState.Checking);
                (unblocked ??= []).Add(vm);
            }
            if (vm.IsRootOverlapBlocked)
            {
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.AttentionIsSticky = true;
                ApplyCanonicalFolderDiagnosis(
                    vm,
                    FolderRowKind.BlockedGeneric,
                    null,
                    $"Blocked: {SyncRootOverlapPolicy.Describe(overlap!)}",
                    null,
                    FolderStatusLocalCondition.RootOverlap);
            }
        }

        // The overlap classification clears the instant the peer folder is removed or the
        // conflicting root is renamed away, but the runner ticks never schedule the folder
        // again on their own. Re-arm synchronization for the cleared folder so its agent and
        // runner resume.
        if (unblocked is { Count: > 0 })
            ReArmAfterRootOverlapCleared(unblocked);
    }

    private void ReArmAfterRootOverlapCleared(IReadOnlyList<FolderViewModel> unblocked)
    {
        // The account session token is preferred. The first unblocked folder's token is only a
        // fallback, and with no token the agents are not started, though rows are still checked
        // below.
        var startToken = _auth.ReadAccountSession()?.AccessToken ?? string.Empty;
        if (string.IsNullOrWhiteSpace(startToken))
            startToken = GetAccessTokenForFolder(unblocked[0].FolderId ?? string.Empty);
        if (!string.IsNullOrWhiteSpace(startToken))
        {
            DiagLog.Ok("OVERLAP", $"root overlap cleared for {unblocked.Count} folder(s); re-arming agents");
            StartAgentsForDiscoveredFolders(startToken);
        }

        foreach (var folder in unblocked)
        {
            var folderId = folder.FolderId;
            if (string.IsNullOrWhiteSpace(folderId)) continue;
            // Still unscheduled after the re-arm attempt: the agent is blocked for a reason
            // other than the (now cleared) root overlap, and the row must not keep pretending
            // the folder will pick up on its own.
            if (!_folderRunner.IsRunningFor(folderId) && !folder.IsPaused)
            {
                ApplyFolderState(folder, FolderSyncState.Error);
                folder.AttentionIsSticky = true;
                ApplyCanonicalFolderDiagnosis(
                    folder,
                    FolderRowKind.BlockedGeneric,
                    null,
                    Loc.T("Dash_RootOverlapCleared_NeedsStart"),
                    null,
                    FolderStatusLocalCondition.RootOverlapRestartRequired);
                // Quiet noticed-failures ledger: exactly once per folder, only for the persistent
                // still-unscheduled case (the steady healthy state emits nothing), payload-clean.
                if (_rootOverlapRearmFailedReported.Add(folderId))
                    Telemetry.CaptureNotice(
                        "Sync-root overlap cleared but the folder still has no owning agent process after a re-arm; the row is asking the user to press Start.",
                        "launcher-sync",
                        ["launcher-root-overlap-rearm-failed"]);
            }
        }
    }

    /// <summary>
    /// This is an async void event handler. AddFolderAsync's finally always clears the busy flag,
    /// even when the add throws.
    /// </summary>
    private async void AddFolderClicked(object? sender, RoutedEventArgs e) => await AddFolderAsync();

    private async Task AddFolderAsync()
    {
        // A second click while a pick is still in flight must not stack a second folder-picker
        // dialog nor race a second add over the same path.
        if (_addFolderInProgress)
        {
            DiagLog.Step("FOLDERS", "add ignored: one is already in progress");
            return;
        }
        _addFolderInProgress = true;
        SetAddFolderBusy(true);
        try { await AddFolderCoreAsync(); }
        finally
        {
            _addFolderInProgress = false;
            SetAddFolderBusy(false);
        }
    }

    // A picker open past the no-answer threshold is abandoned UNCANCELLED (the platform
    // dialog cannot be closed). A pick that arrives later is honoured under exactly these
    // conditions and no others: nothing in flight, account unchanged, not closing. Every
    // other late outcome changes nothing; the user gets a calm retryable notice instead.
    private async Task HonourLateAddFolderPickAsync(Task<AddFolderPick?> pickTask, long generation)
    {
        AddFolderPick? late;
        // A faulted pick is only logged. The busy state belonged to the abandoned add and has
        // already been released.
        try { late = await pickTask; }
        catch (Exception e)
        {
            DiagLog.Warn("FOLDERS", "late folder picker answer failed: " + e.GetType().Name);
            return;
        }
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // The unanswered-picker slot is cleared only if it still refers to this picker. A
            // newer picker's slot is left alone.
            if (ReferenceEquals(_unansweredAddFolderPicker, pickTask)) _unansweredAddFolderPicker = null;
            if (late is null || _isClosing || !_accountGeneration.IsCurrent(generation)) return;
            if (_addFolderInProgress)
            {
                DiagLog.Step("FOLDERS", "late folder pick dropped: another add is in progress");
                ShowFailureToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_AddFolderLatePickNotAdded"));
                return;
            }
            DiagLog.Step("FOLDERS", "late folder pick accepted");
            // The late pick takes the same guard as a normal add, so a click during it is ignored.
            _addFolderInProgress = true;
            SetAddFolderBusy(true);
            try { await AddFolderCoreAsync(late); }
            finally
            {
                _addFolderInProgress = false;
                SetAddFolderBusy(false);
            }
        });
    }

    private void SetAddFolderBusy(bool busy)
    {
        if (_addFolderButton is not null) _addFolderButton.IsEnabled = !busy;
        _folderMembersView?.SetAddFolderBusy(busy);
    }

    // A folder picker that is still open well past a minute is almost certainly waiting
    // behind another OS window (seen live: a stale account-set window left open hid the
    // folder dialog). Make the stall diagnosable; the picker itself is never cancelled or
    // retried — a second dialog stacked on a hidden one would only worsen the trap.
    private async Task ReportIfAddFolderPickerNeverAnswersAsync(Task pickTask)
    {
        await Task.WhenAny(pickTask, Task.Delay(PickerWatchdog.NoAnswerNoticeAfter));
        // Both branches of WhenAny are waited out. Completion is tested directly, so an answer
        // that lands exactly at the threshold counts as answered.
        if (pickTask.IsCompleted) return; // an answer arrived in time
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Reports only if this is still the outstanding picker, so an answer or a newer picker
            // that arrived during the dispatch suppresses the notice.
            if (ReferenceEquals(_unansweredAddFolderPicker, pickTask))
                ReportUnansweredAddFolderPicker(pickTask, "no answer within the notice window");
        });
    }

    private void ReportUnansweredAddFolderPicker(Task pickTask, string how)
    {
        if (ReferenceEquals(_reportedAddFolderPicker, pickTask)) return; // report once per picker
        _reportedAddFolderPicker = pickTask;
        DiagLog.Warn("FOLDERS", "folder picker never answered (" + how + ")");
        Telemetry.CaptureNotice("The Add folder picker never answered (" + how + ").", "folders", ["add-folder-picker-no-answer"]);
    }
    // Test seam: a non-null override stands in for the folder picker in automated runs.
    internal Func<Task<AddFolderPick?>>? AddFolderPickerOverride { get; set; }

    // Production: the platform folder picker. The suggested location is a pure presentation
    // hint — the chosen path is whatever the user confirmed.
    private async Task<AddFolderPick?> OpenAddFolderPickerAsync(string? start)
    {
        var picked = (await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Loc.T("Main_Picker_SelectFolderToSync"),
            SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(start!)
        })).FirstOrDefault();
        // TryGetLocalPath can give null for a folder with no local path. The pick still carries
        // the folder's name.
        return picked is null ? null : new AddFolderPick(picked.TryGetLocalPath(), picked.Name);
    }

    // Test seam: a non-null override stands in for the previous-account adoption
    // confirmation, so automated runs keep deterministic outcomes. Unset in production.
    internal Func<string, Task<bool>>? ConfirmAdoptPreviousAccountFolderOverride { get; set; }
}
