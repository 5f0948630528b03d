/*
 * Adds a local folder to the signed-in account's sync set, then binds and activates it on this
 * device. The path comes from an injected QA pick, a late picker answer passed in, or a folder
 * picker guarded by a watchdog. It then goes through local checks before any server call is made.
 * After that the flow signs in, lists the account's server folders and may resolve same-named
 * duplicates through a dialog. It either reconnects an existing folder or creates a new one and
 * makes it private. The captured account generation is re-checked after most awaits, and
 * `_foldersBeingAdded` holds the folder id so discovery does not race the add.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Core.Localization;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// Asks the user whether a previous account's folder may be adopted for the given path. The
    /// result is true only when Confirm is clicked.
    /// </summary>
    private System.Threading.Tasks.Task<bool> ConfirmAdoptPreviousAccountFolderAsync(string localPath)
    {
        // When an override delegate is set, it answers in place of the dialog, and no window is
        // built.
        var confirmAdoptPreviousAccountFolder = ConfirmAdoptPreviousAccountFolderOverride;
        if (confirmAdoptPreviousAccountFolder is not null) return confirmAdoptPreviousAccountFolder(localPath);
        // A plain top-level dialog, modal to the main window. Escape → Cancel (the safe answer).
        var dialog = new Window
        {
            Title = Loc.T("Main_AdoptPreviousAccountFolderTitle"),
            Width = 460,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
        };
        // The body text carries the local path through the localized format string, so the user
        // sees exactly which folder is meant.
        var body = new StackPanel { Margin = new Thickness(20), Spacing = 16 };
        body.Children.Add(new TextBlock
        {
            Text = Loc.TF("Main_AdoptPreviousAccountFolderBody", localPath),
            TextWrapping = TextWrapping.Wrap,
        });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var confirm = new Button { Content = Loc.T("Main_AdoptPreviousAccountFolderConfirm") };
        var cancel = new Button { Content = Loc.T("Main_Cancel") };
        // Each button closes the dialog with its own result, which becomes the value of the
        // `ShowDialog<bool>` task below.
        confirm.Click += (_, _) => dialog.Close(true);
        cancel.Click += (_, _) => dialog.Close(false);
        VellaTor.Launcher.Cross.Helpers.EscapeDismiss.Bind(dialog, cancel);
        actions.Children.Add(confirm);
        actions.Children.Add(cancel);
        body.Children.Add(actions);
        dialog.Content = body;
        // The dialog is modal to this window. A close that gives no result, such as the title-bar
        // button, yields default(bool), which is false, so it counts as a refusal.
        return dialog.ShowDialog<bool>(this);
    }

    /// <summary>
    /// Runs the whole add flow. When `latePick` is given, the picker step is skipped and that pick
    /// is used as if the user had just answered.
    /// </summary>
    private async System.Threading.Tasks.Task AddFolderCoreAsync(AddFolderPick? latePick = null)
    {
        // Everything this method does awaits I/O, and a remove/disable/add or a sign-out may land in between.
        // Each continuation re-checks the captured account generation and stops if it changed.
        var generation = _accountGeneration.Capture();
        // The lifecycle token is captured once and passed to every server call below, so those
        // calls can be cancelled as a group.
        var lifecycleCancellationToken = CaptureFolderE2eLifecycleToken();
        if (!RefreshGenerationStillCurrent(generation)) return;

        // The picker start location is computed up front, but only the real picker uses it.
        var pickerStart = LauncherHelpers.GetAddFolderPickerStart();
        string localPath;
        // A queued QA folder path takes precedence over both a late pick and the picker. Note that
        // it bypasses the empty-path check in the else branch, though it still goes through all
        // the checks after it.
        if (VellaTor.Launcher.Cross.Diagnostics.QaPickerBridge.TryDequeue(VellaTor.Launcher.Cross.Diagnostics.QaPickerBridge.PickKind.Folder, out var injectedFolderPath))
        {
            localPath = injectedFolderPath!;
        }
        else
        {
            AddFolderPick? pick;
            if (latePick is not null)
            {
                pick = latePick;
            }
            else
            {
                // When the watchdog refuses to open another picker, the warned flag is set and the
                // add stops with a toast. The flag is passed back in on the next attempt, so the
                // watchdog can decide with knowledge that the user was already warned.
                if (!PickerWatchdog.MayOpenAnotherPicker(
                        _unansweredAddFolderPicker,
                        _unansweredAddFolderPickerWarned))
                {
                    _unansweredAddFolderPickerWarned = true;
                    DiagLog.Step("FOLDERS", "add paused: the previous folder picker may still be open");
                    ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_AddFolderPickerStillOpen"));
                    return;
                }
                // A previous picker that is still pending is reported as replaced and then
                // forgotten. From here on only the new picker task is tracked.
                var previousPicker = _unansweredAddFolderPicker;
                if (previousPicker is not null && !previousPicker.IsCompleted)
                {
                    ReportUnansweredAddFolderPicker(previousPicker, "replaced by a new picker");
                }
                _unansweredAddFolderPicker = null;
                // An installed picker override supplies the pick task; otherwise the real folder
                // picker opens at the computed start.
                var pickTask = AddFolderPickerOverride is { } pickFolder
                    ? pickFolder()
                    : OpenAddFolderPickerAsync(pickerStart);
                (bool answered, pick) = await PickerWatchdog.WaitAsync(
                    pickTask,
                    PickerWatchdog.AddFolderTimeout);
                // On timeout, the Add folder action is released without waiting. The pending task
                // is kept as the unanswered picker, the warned flag is reset, and two unawaited
                // watchers start: one reports a picker that never answers, and the other honours a
                // late answer under the generation captured here.
                if (!answered)
                {
                    DiagLog.Warn("FOLDERS", "folder picker did not answer within the add-folder timeout; releasing Add folder and waiting for a late answer");
                    ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_AddFolderPickerNoAnswer"));
                    _unansweredAddFolderPicker = pickTask;
                    _unansweredAddFolderPickerWarned = false;
                    ReportIfAddFolderPickerNeverAnswersAsync(pickTask);
                    HonourLateAddFolderPickAsync(pickTask, generation);
                    return;
                }
            }
            if (!RefreshGenerationStillCurrent(generation)) return; // a remove/sign-out landed while the picker was open
            if (pick is null) return; // cancelled
            // A null LocalPath is treated the same as an empty one, so the whitespace check below
            // catches both.
            localPath = pick.LocalPath ?? string.Empty;
            if (string.IsNullOrWhiteSpace(localPath))
            {
                // A picker that returns an item without any usable local path must not drive add: it would
                // create a server folder rooted at an empty path.
                DiagLog.Warn("FOLDERS", $"folder picker returned no local path for '{pick.Name}'");
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("The folder picker returned an item with no usable local path, so Add Folder had nothing to add and would otherwise have created a folder rooted at an empty path.", "folders", new[] { "folder-picker-no-local-path-add" });
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Send_Reject_NoLocalPath", pick.Name));
                return;
            }
        }

        // An internal VellaTor folder is never a sync candidate, even when picked by hand.
        if (IsInternalVellatorPath(localPath))
        {
            // Returns before any name, server or binding work is done.
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_InternalControlFolder"));
            return;
        }

        // Already synced? Adding it again would create a duplicate server folder with the same contents.
        if (ShowAlreadySyncedLocalFolder(localPath))
        {
            // The helper is expected to tell the user itself, since this branch only returns.
            return;
        }

        // Start Fresh keeps its requested name; a plain pick is named after the folder itself.
        var startFreshAdd = _startFreshAdding is { } freshAdd
            && StarterFolderPlacement.SamePath(freshAdd.LocalPath, localPath);
        // Example: "/home/u/Photos/" has its trailing separators trimmed to "/home/u/Photos", and
        // GetFileName gives "Photos". A root such as "/" trims to "", GetFileName gives "", and
        // the next line falls back to the localized default name.
        var displayName = startFreshAdd && !string.IsNullOrWhiteSpace(_startFreshAdding!.DisplayName)
            ? _startFreshAdding!.DisplayName.Trim()
            : Path.GetFileName(localPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.IsNullOrWhiteSpace(displayName)) displayName = Loc.T("Main_MyFolderDefault");

        // A non-null result is the user-facing error text. It is shown as is, while the user log
        // records the length reason.
        if (ValidateAddFolderDisplayName(displayName) is { } pastedNameError)
        {
            ShowToast(
                Loc.T("Main_ToastTitle_Folders"),
                pastedNameError);
            AppendUserLog($"Cannot add '{displayName}': folder name exceeds 100 characters.");
            return;
        }

        // Refuse a nested/equal relationship with any active sync root.
        if (SyncRootOverlapPolicy.FindConflict(localPath, ActiveRootPaths(), SyncRootOverlapPolicy.ResolveDirectoryLinks) is { } overlap)
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), SyncRootOverlapPolicy.Describe(overlap));
            AppendUserLog($"Cannot add '{displayName}': {SyncRootOverlapPolicy.Describe(overlap)}");
            // Only the kind of relation is logged, not the paths involved.
            DiagLog.Fail("FOLDERS", "add", $"root-overlap relation={overlap.Relation}");
            return;
        }

        // Reject directory/file indirection BEFORE the server folder is created.
        if (FolderServiceBindingRefusalText.AddFolderPathRefusalKey(localPath) is { } pathRefusalKey)
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T(pathRefusalKey));
            AppendUserLog($"Cannot add '{displayName}': {Loc.T(pathRefusalKey)}");
            DiagLog.Warn("FOLDER-ADD", FolderServiceBindingRefusalText.UnsafePathLogReason(pathRefusalKey));
            // This classification only feeds telemetry. A path classified as a usable directory,
            // even though refused by the key above, is not reported.
            var refusalReason = FolderSessionPathSafety.ClassifyFolderSessionPath(localPath);
            // Unsafe paths are inherently local, so do not Sentry-log the selected path/folder name.
            if (refusalReason != FolderSessionPathRefusal.UsableDirectory)
            {
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice($"Add-folder refused the local path before binding (refusal={refusalReason}).", "folder-add", new[] { "folder-add-unsafe-path-refused", refusalReason.ToString() });
            }
            return;
        }

        // Start Fresh adds skip the previous-accounts check. The lambda lets the confirmation step
        // stop by itself if the account generation changes while it waits.
        if (!startFreshAdd
            && !await ConfirmPickNearPreviousAccountsFolderAsync(
                "FOLDER-ADD",
                localPath,
                null,
                () => RefreshGenerationStillCurrent(generation)))
        {
            return;
        }

        // The working toast goes up before any network step, because the steps below can take a
        // while.
        ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Dash_AddFolder_Working"));

        var rawServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(rawServerUrl) || !Uri.TryCreate(rawServerUrl, UriKind.Absolute, out _))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_ServerUrlInvalidCheckSettings"));
            return;
        }

        // The generation is checked before the null check, so a session obtained for a stale
        // account is discarded silently rather than reported.
        var sourceSession = await EnsureBootstrapSessionAsync(rawServerUrl);
        if (!RefreshGenerationStillCurrent(generation)) return; // the update flow rotated the session while we were signing in
        if (sourceSession is null || string.IsNullOrWhiteSpace(sourceSession.AccessToken))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_CouldntReachServerSetup"));
            AppendUserLog("Cannot add a synced folder: failed to obtain an access token (server unreachable?).");
            return;
        }

        // API calls use the resolved base URL, while the session keeps its own ServerUrl for the
        // agent auth write below.
        var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(rawServerUrl);
        var sourceDeviceId = _deviceId;
        // createdNew decides how binding is prepared, whether a refused bind deletes the server
        // folder, and whether E2E and the scope overlay follow.
        var createdNew = false;
        string? chosenExistingId = null;

        // Resolve which server folder this add attaches to, from the account's folder list.
        var serverFolders = await TryLoadServerFoldersAsync(serverUrl, sourceSession.AccessToken);
        if (!RefreshGenerationStillCurrent(generation)) return; // a remove/sign-out landed while the listing was in flight
        // An unverifiable folder list aborts the add instead of assuming no duplicates, since that
        // could create another same-named server folder.
        if (serverFolders is null)
        {
            DiagLog.Fail("FOLDER-ADD", "folder-list", "Add folder aborted because the account folder list could not be verified.");
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("Add folder aborted because the account folder list could not be verified.", "folder-add", new[] { "folder-add-folder-list-unavailable" });
            AppendUserLog("Add folder aborted because the account folder list could not be verified. Try again when the server is reachable.");
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_CannotReachServer"));
            return;
        }
        // Start Fresh never matches existing folders, so it always creates a new one. Otherwise
        // names are compared case-insensitively, with the newest listed first.
        var existingSameName = startFreshAdd
            ? new List<FolderListItem>()
            : serverFolders
                .Where(f => string.Equals(f.DisplayName, displayName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.CreatedAtUtc)
                .ToList();
        // Duplicates are logged and reported even when the count does not lead to a prompt.
        if (existingSameName.Count > 0)
        {
            var duplicateMessage = $"Add folder '{displayName}': {existingSameName.Count} same-named server folder(s) already on the account.";
            DiagLog.Step("FOLDER-ADD", duplicateMessage);
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(duplicateMessage, "folder-add", new[] { "folder-add-duplicate-name" });
        }
        // Whether the chooser opens depends only on the number of same-named folders found.
        if (VellaTor.Core.Folders.DuplicateFolderResolution.ShouldPromptForExistingName(existingSameName.Count))
        {
            var candidates = new List<VellaTor.Core.Folders.SameNamedFolder>();
            var confirmedEmptyImpacts = new Dictionary<string, FolderDeletionImpact>(StringComparer.Ordinal);
            var subscriptionClient = new FolderSubscriptionClient(serverUrl);
            foreach (var duplicate in existingSameName)
            {
                // Each duplicate's live file count is fetched one at a time, with a generation
                // check after every call.
                var duplicateFileCount = await GetFolderLiveFileCountAsync(serverUrl, sourceSession.AccessToken, duplicate.FolderId);
                if (!RefreshGenerationStillCurrent(generation)) return;
                var connectedHere = _folders.Any(folder => string.Equals(folder.FolderId, duplicate.FolderId, StringComparison.Ordinal));
                // Only an empty duplicate that is not connected in this app gets a deletion-impact
                // check. It is confirmed only when the call succeeds, the server allows removing
                // it as an empty stray, and the impact names the same folder id.
                if (duplicateFileCount == 0 && !connectedHere)
                {
                    // Only an empty stray that the server confirms as safely removable is offered for cleanup.
                    var (impactOutcome, impact) = await subscriptionClient.GetDeletionImpactAsync(
                        sourceSession.AccessToken,
                        duplicate.FolderId,
                        TimeSpan.FromSeconds(15), lifecycleCancellationToken);
                    if (!RefreshGenerationStillCurrent(generation)) return;
                    if (impactOutcome is SubscriptionOutcome.Ok
                        && impact?.CanRemoveEmptyStray == true
                        && string.Equals(impact.FolderId, duplicate.FolderId, StringComparison.Ordinal))
                    {
                        confirmedEmptyImpacts[duplicate.FolderId] = impact;
                    }
                    else
                    {
                        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                            "Duplicate cleanup was not offered because a safe empty-stray deletion impact is unavailable.",
                            "folder-add",
                            new[] { "folder-empty-stray-impact-unavailable" });
                    }
                }
                // Each candidate tells the dialog its file count and whether it is connected here
                // or confirmed as removable.
                candidates.Add(new VellaTor.Core.Folders.SameNamedFolder(
                    duplicate.FolderId,
                    duplicate.CreatedAtUtc,
                    duplicateFileCount,
                    ConnectedInThisApp: connectedHere,
                    ConfirmedEmptyStray: confirmedEmptyImpacts.ContainsKey(duplicate.FolderId)));
            }

            // Row labels are refreshed, then mapped by folder id (case-insensitive) so the dialog
            // can name folders already shown in the list.
            FolderRowIdentityPresentation.Apply(_folderViewModels);
            var duplicateFolderNames = _folderViewModels
                .Where(vm => !string.IsNullOrWhiteSpace(vm.FolderId) && !string.IsNullOrWhiteSpace(vm.DisplayLabel))
                .ToDictionary(vm => vm.FolderId, vm => vm.DisplayLabel, StringComparer.OrdinalIgnoreCase);
            var dialog = new DuplicateFolderDialog(
                displayName,
                candidates,
                duplicateFolderNames);
            await dialog.ShowDialog(this);
            if (!RefreshGenerationStillCurrent(generation)) return;
            // Cancelling leaves the server untouched, because no deletion has run yet.
            if (dialog.Action == DuplicateFolderDialog.ResultAction.Cancel)
            {
                AppendUserLog($"Add folder '{displayName}': cancelled at the duplicate-folder chooser.");
                return;
            }

            // Duplicate cleanup deletes only confirmed-empty strays.
            foreach (var deleteId in dialog.FolderIdsToDelete)
            {
                if (!RefreshGenerationStillCurrent(generation)) return;
                // Never delete the folder being connected to, or one already synced here.
                if (string.Equals(deleteId, dialog.SelectedFolderId, StringComparison.Ordinal))
                    continue;
                if (_folders.Any(folder => string.Equals(folder.FolderId, deleteId, StringComparison.Ordinal)))
                    continue;

                // Ids with no confirmed impact are skipped without notice. A confirmed one is
                // deleted using the impact captured earlier, and a false result means the server
                // no longer agreed with it.
                if (confirmedEmptyImpacts.TryGetValue(deleteId, out var cleanupImpact))
                {
                    var deleted = await DeleteServerFolderAsync(serverUrl, sourceSession.AccessToken, deleteId, cleanupImpact, lifecycleCancellationToken);
                    if (!RefreshGenerationStillCurrent(generation)) return;
                    if (!deleted)
                    {
                        ShowToast(
                            Loc.T("Main_ToastTitle_Folders"),
                            Loc.T("Main_RemoveFolder_ImpactChanged"));
                    }
                    AppendUserLog($"Add folder cleanup: {(deleted ? "removed" : "could not remove")} empty duplicate server folder {deleteId}.");
                    VellaTor.Core.Diagnostics.Telemetry.CaptureNotice($"Duplicate-folder cleanup: delete {deleteId} ok={deleted}.", "folder-add", new[] { "folder-add-duplicate-delete" });
                }
            }
            // Only Connect selects an existing folder. The cleanup above still runs for any
            // non-cancel choice.
            if (dialog.Action == DuplicateFolderDialog.ResultAction.Connect)
            {
                chosenExistingId = dialog.SelectedFolderId;
                AppendUserLog($"Add folder: connected this device to chosen folder ({chosenExistingId}).");
            }
            // Any other choice leaves chosenExistingId null → create a brand-new server folder as usual.
        }

        string folderId;
        string folderName;
        if (chosenExistingId is { } chosenFolderId)
        {
            // The chosen id is looked up among the same-named folders listed above. The server's
            // name wins unless it is blank.
            var chosen = existingSameName.First(f => string.Equals(f.FolderId, chosenFolderId, StringComparison.Ordinal));
            folderId = chosen.FolderId;
            folderName = string.IsNullOrWhiteSpace(chosen.DisplayName) ? displayName : chosen.DisplayName;
            // Claim the folder before switching this device back on so discovery does not race this add.
            _foldersBeingAdded.Add(folderId);
            // Earlier opt-out records for this id are dropped so the re-added folder starts
            // without them.
            _optOutRefusalsReported.Remove(folderId);
            _deviceFolderOptOuts.Forget(folderId);
            var transferredConnectionOutcome = await new FolderSubscriptionClient(serverUrl).SetDeviceEnabledAsync(
                sourceSession.AccessToken, folderId, sourceDeviceId, true, TimeSpan.FromSeconds(15), lifecycleCancellationToken);
            // The claim is released by hand here, because the try/finally that normally releases
            // it has not been entered yet.
            if (!RefreshGenerationStillCurrent(generation)) { _foldersBeingAdded.Remove(folderId); return; }
            if (transferredConnectionOutcome is SubscriptionOutcome.Ok)
            {
                DiagLog.Ok("SCOPE", $"folder={folderId} device={_deviceId} enabled=True (folder re-added)");
                // The folder's resting state is persisted as Idle only when the device was
                // actually switched back on.
                PersistFolderRestingStateIfChanged(folderId, FolderSyncState.Idle);
            }
            else
            {
                // The reconnect did not take (access denied, the server folder deleted mid-dialog, network). Say so —
                // silent success would leave the user with a "re-added" folder that is still off and not syncing.
                var message =
                    $"Add folder '{displayName}': reconnected to existing server folder {folderId} " +
                    $"but could not switch this device back on ({transferredConnectionOutcome}).";
                DiagLog.Warn("FOLDER-ADD", "reattach: " + message);
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice($"Add folder reconnected to an existing server folder but could not switch this device back on ({transferredConnectionOutcome}).", "folder-add", new[] { "folder-add-reattach-subscription-failed" });
                ShowToast(
                    Loc.T("Main_ToastTitle_Folders"),
                    Loc.TF("Main_FolderReconnectedButOff", displayName));
            }
        }
        else
        {
            // A new server folder is created from the display name and a "local:" source built
            // from the full local path.
            var id = await CreateServerFolderAsync(serverUrl, sourceSession.AccessToken, displayName, "local:" + Path.GetFullPath(localPath), lifecycleCancellationToken);
            if (!RefreshGenerationStillCurrent(generation)) return; // aborted before registering this device
            // No claim has been taken yet, so returning here leaves nothing to release.
            if (id is null || string.IsNullOrWhiteSpace(id.FolderId))
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_CouldNotCreateFolder"));
                return;
            }

            folderId = id.FolderId;
            folderName = string.IsNullOrWhiteSpace(id.DisplayName) ? displayName : id.DisplayName;
            createdNew = true;

            _foldersBeingAdded.Add(folderId);
            _optOutRefusalsReported.Remove(folderId);
            _deviceFolderOptOuts.Forget(folderId);
            // Pre-set the fresh server folder's scope to "selected" (private) so the account's other devices
            // do not start syncing it.
            await MakeFolderPrivateAsync(serverUrl, sourceSession.AccessToken, folderId, sourceDeviceId, lifecycleCancellationToken);
            // As in the reconnect branch, the claim is released by hand before the try/finally is
            // reached.
            if (!RefreshGenerationStillCurrent(generation)) { _foldersBeingAdded.Remove(folderId); return; }
        }

        // From here every exit, including the scope-overlay return, drops the claim in the finally
        // block.
        try
        {
            // Binding preparation is told whether the server folder was just created. It returns a
            // result plus a refusal reason for the toast, log and telemetry.
            var (bind, refusal) = FolderServiceBinding.PrepareDetailed(localPath, folderId, createdNew);
            if (bind == FolderServiceBindingResult.Refused)
            {
                // A created server row is removed to avoid an orphaned reservation; an existing chosen folder is
                // left untouched.
                if (createdNew)
                {
                    // The delete passes no impact and ignores the result. The generation check
                    // follows the delete so the cleanup still runs first.
                    await DeleteServerFolderAsync(serverUrl, sourceSession.AccessToken, folderId, null, lifecycleCancellationToken);
                }
                if (!RefreshGenerationStillCurrent(generation)) return; // the update flow rotated the session while we were aborting this add

                ShowToast(
                    Loc.T("Main_ToastTitle_Folders"),
                    Loc.T(FolderServiceBindingRefusalText.ToastKey(refusal)));
                DiagLog.Warn("FOLDER-ADD", FolderServiceBindingRefusalText.BindRefusalLogReason(localPath, folderId, refusal));
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice($"Add-folder was refused before activation: the local folder could not be bound (reason={refusal}).", "folder-add", new[] { "folder-add-service-binding-refused", refusal.ToString() });
                return;
            }

            // Reset is not a failure; stale internal state for a retained path was cleared and the
            // add continues.
            if (bind == FolderServiceBindingResult.Reset)
            {
                DiagLog.Ok("FOLDER-ADD", "reset stale internal sync state before binding retained path to folder " + folderId);
            }

            // The folder is written to local state and activated. It starts paused only for a
            // Start Fresh add that asked for it.
            if (!await UpsertAndActivateFolderWithCancellationAsync(localPath, folderId, folderName, lifecycleCancellationToken, startFreshAdd && _startFreshAdding!.Paused))
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_CouldNotCreateFolder"));
                return;
            }
            if (!RefreshGenerationStillCurrent(generation)) return;

            // Recording the id as known-live happens only after activation has succeeded.
            _knownLiveServerFolderIds.Add(folderId);
            // The new row's owner, role and access actions come from the account projection.
            _ = PollContactProjectionAsync();
            // The key-readiness result is kept for the E2E step below instead of failing the add
            // here.
            var encryptionKeyReady = EnsureFolderEncryptionKey(folderId, localPath);
            if (!RefreshGenerationStillCurrent(generation)) return;

            // The current session's tokens, the new local path, this device and the verified user
            // are written for the agent. The current folder profile is activated and folder states
            // no longer referenced are pruned.
            _auth.WriteAgentAuthSession(
                sourceSession.AccessToken,
                sourceSession.AccessTokenExpiresAtUtc,
                sourceSession.RefreshToken,
                sourceSession.RefreshTokenExpiresAtUtc,
                localPath,
                _deviceId,
                _verifiedUserId,
                activateCurrentFolderProfile: true,
                pruneUnreferencedFolderStates: true,
                sourceSession.ServerUrl);
            // Settings are saved before the generation check, so a successful activation is
            // persisted even if the account changes right after.
            SaveSettings();
            if (!RefreshGenerationStillCurrent(generation)) return;

            // A new folder gets end-to-end encryption and the scope overlay; an existing one just starts syncing.
            if (createdNew)
            {
                // E2E is enabled only for new folders, with the generation lambda and this
                // device's enabled-state key passed down.
                await TryEnableFolderE2eAsync(
                    serverUrl, sourceSession.AccessToken, folderId, true, encryptionKeyReady,
                    lifecycleCancellationToken,
                    () => RefreshGenerationStillCurrent(generation),
                    CaptureDeviceE2ePublicationBinding().EnabledStateKey(folderId));
                if (!RefreshGenerationStillCurrent(generation)) return; // the update flow rotated the session while this was in flight
                // Start Fresh adds do not open the scope overlay; they fall through to the finally
                // block. Plain new folders hand off to the overlay and return.
                if (!startFreshAdd)
                {
                    await OpenScopeOverlayAsync(folderId, forNewFolder: true);
                    return;
                }
            }
            else
            {
                // A reconnected existing folder skips E2E setup and simply starts agents for the
                // discovered folders.
                StartAgentsForDiscoveredFolders(sourceSession.AccessToken);
            }
        }
        finally
        {
            _foldersBeingAdded.Remove(folderId);
        }
    }

    /// <summary>
    /// Makes a new server folder private to this device. It sets the scope to "selected", reads the
    /// device subscriptions, switches off the other enabled devices the policy names, and then
    /// switches this device on.
    /// </summary>
    private async Task MakeFolderPrivateAsync(
        string serverUrl,
        string accessToken,
        string folderId,
        string sourceDeviceId,
        CancellationToken cancellationToken)
    {
        try
        {
            var client = new FolderSubscriptionClient(serverUrl);
            await client.SetScopeAsync(accessToken, folderId, "selected", TimeSpan.FromSeconds(15), cancellationToken);
            // Cancellation returns silently at each step, leaving whatever was already changed on
            // the server.
            if (cancellationToken.IsCancellationRequested) return;

            // Read the folder's device subscriptions and leave only this device enabled.
            var (snapshotOutcome, ownerSnapshot) = await client.GetSubscriptionsAsync(
                accessToken, folderId, TimeSpan.FromSeconds(15), cancellationToken);
            if (cancellationToken.IsCancellationRequested) return;
            // If the subscription snapshot is unavailable, no device is switched off and this
            // device is not explicitly switched on either.
            if (snapshotOutcome is SubscriptionOutcome.Ok && ownerSnapshot is not null)
            {
                foreach (var dev in ownerSnapshot.Devices.Where(d =>
                    d.Enabled && NewFolderScopePolicy.ShouldDisableDuringPrivateSetup(d.DeviceId, sourceDeviceId)))
                {
                    if (cancellationToken.IsCancellationRequested) return;
                    await client.SetDeviceEnabledAsync(
                        accessToken, folderId, dev.DeviceId, false, TimeSpan.FromSeconds(15), cancellationToken);
                }
                // This device is enabled last, after the others have been switched off.
                await client.SetDeviceEnabledAsync(
                    accessToken, folderId, sourceDeviceId, true, TimeSpan.FromSeconds(15), cancellationToken);
            }
        }
        catch (Exception ex)
        {
            // The new folder already exists — being unable to pre-set its scope is not worth failing the add over,
            // but say it rather than eating it.
            AppendLog($"[folder-add] Could not pre-set new folder '{folderId}' to private scope: {ex.Message}");
        }
    }
}
