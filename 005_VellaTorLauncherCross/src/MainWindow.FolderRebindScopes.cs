/*
 * Enables per-folder content E2E, registers this device's public key with the relay, and carries
 * the state for rebinding a folder to a new root. Small scope objects hold captured values for
 * callbacks, so each callback can check that its work is still current. Those checks look at
 * whether the window is closing, the account generation, and, where relevant, the transfer context
 * or the remote-access connect generation. Work started for one account or operation is re-checked
 * before and after each await, so it stops once something newer replaces it. In a rebind,
 * FolderRebindCommit activates the selected root paused, hands off folder keys, saves settings,
 * and can either roll back or restore the paused flag. FolderRebindRelease then clears the pending
 * rebind once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Sentry;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns false as soon as CurrentWork reports the work stale. Otherwise it returns true after
    /// visiting every folder, including folders that were skipped or deferred, and whatever
    /// TryEnableFolderE2eAsync achieved.
    /// </summary>
    private async Task<bool> EnableSatelliteFolderContentE2eForActiveDevicesAsync()
    {
        // Walks a ToList snapshot, because enumerating the live list directly would throw if the
        // list changes across the awaits below.
        foreach (var entry in _folders.ToList())
        {
            var folderId = (entry.FolderId ?? string.Empty).Trim();
            var desiredState = publicationBinding.EnabledStateKey(folderId);
            // The desired-state key is computed first, so a folder whose key is already recorded
            // as known-enabled is not enabled again on a later pass.
            if (string.IsNullOrWhiteSpace(folderId) || _folderE2eKnownEnabled.Contains(desiredState))
                continue;
            if (!CurrentWork()) return false;
            // Received and auto-discovered entries are skipped. Only entries with neither flag set
            // go on to key handling.
            if (entry.Received || entry.AutoDiscovered) continue;

            var folderKeyRead = _folderKeyStore.ReadFolderKey(folderId);
            if (folderKeyRead.IsFailure)
            {
                // A failed key read goes ahead only when its state is LegacyNormalized and the
                // recipient is still pending for this user, server, device and folder. Any other
                // failure logs a warning and leaves the folder for a later pass.
                if (folderKeyRead.State != SecureStoreReadState.LegacyNormalized ||
                    !_folderKeyStore.IsFolderRecipientPending(
                        _verifiedUserId ?? string.Empty, serverUrl, _deviceId, folderId))
                {
                    DiagLog.Warn("E2E",
                        $"folder-content enable deferred for {folderId}: protected store " +
                        folderKeyRead.State);
                    continue;
                }
            }

            // The value can be null on the pending-recipient path. In that case no handoff is
            // written, and the enable call is told that no key is present.
            var folderKey = folderKeyRead.Value;
            if (folderKey != null)
            {
                if (!CurrentWork()) return false;
                // CurrentWork is checked on both sides of the handoff, so a stale run neither
                // writes the handoff nor goes on to the enable call.
                WriteGlobalFolderKeyHandoff(folderId, folderKey);
                if (!CurrentWork()) return false;
            }
            await TryEnableFolderE2eAsync(
                serverUrl, accessToken, folderId, true, folderKey != null, cancellationToken, CurrentWork,
                desiredState);
            if (!CurrentWork()) return false;
        }

        return true;
    }

    /// <summary>
    /// Returns true only if four things hold: the key post succeeds, no custody proof is needed,
    /// any needed proof succeeds or ends in an expected outcome, and the work is still current.
    /// </summary>
    private async Task<bool> EnsureRegisteredAccountDeviceAsync(
        HttpClient http,
        DeviceKeyPair pair,
        CancellationToken token)
    {
        if (!CurrentWork())
            return false;
        try
        {
            using var response = await http.PostAsJsonAsync(
                serverUrl + "/me/device-e2e-key",
                new
                {
                    e2ePublicKey = pair.ExportPublicKeyBase64(),
                    e2eSupported = true,
                    custodyProofCapable = true
                },
                token);
            if (!CurrentWork() || !response.IsSuccessStatusCode)
                return false;

            string? proofOutcome = null;
            // The post response says whether the relay wants a custody proof. If it does, a proof
            // is attempted, and a null outcome means the proof went through.
            var proofFailed = await DeviceKeyProofClient.ReadCustodyProofRequiredAsync(response, token);
            if (proofFailed)
            {
                proofOutcome = await DeviceKeyProofClient.TryProveCustodyAsync(
                    http, serverUrl, _deviceId, OwnDeviceKeyProofFactory(), token);
                proofFailed = proofOutcome != null;
            }

            if (proofFailed)
            {
                // An expected outcome only adds an info breadcrumb and still reaches the final
                // CurrentWork result. Any other outcome captures a notice tagged with its cause
                // and returns false.
                if (DeviceKeyProofClient.IsExpectedCustodyProofOutcome(proofOutcome))
                {
                    Telemetry.AddBreadcrumb(
                        "The relay needs another device to approve this device's new key before its key management resumes.",
                        "launcher",
                        BreadcrumbLevel.Info);
                }
                else
                {
                    Telemetry.CaptureNotice(
                        "The relay suspended this device's contact-clipboard custody and the key proof did not go through (cause=" +
                        proofOutcome + ").",
                        "launcher",
                        new[] { "device-custody-proof-failed", proofOutcome! });
                    return false;
                }
            }

            return CurrentWork();
        }
        catch (Exception ex) when (IsTransientNetworkError(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// The flag makes Release idempotent: the pending rebind is removed, eligibility is recomputed
    /// and the lease is disposed only on the first call.
    /// </summary>
    private sealed class FolderRebindRelease
    {
        public bool rebindReleased;
        public MainWindow owner = null!;
        public FolderEntry existing = null!;
        public FolderOperationCoordinator.Lease lease = null!;

        public void Release()
        {
            if (rebindReleased)
                return;
            rebindReleased = true;
            owner._pendingFolderRebinds.Remove(existing.FolderId);
            owner.UpdatePendingFolderSessionEligibility();
            lease.Dispose();
        }
    }

    /// <summary>
    /// Holds one rebind from the original entry and path to selectedPath. originalIndex and
    /// folderWasKnownLive record what a rollback must put back.
    /// </summary>
    private sealed class FolderRebindCommit
    {
        public MainWindow owner = null!;
        public long selectedAccount;
        public FolderEntry existing = null!;
        public string originalPath = null!;
        public TransferOperationContext commitContext;
        public FolderEntry? activatedEntry;
        public string folderId = null!;
        public string selectedPath = null!;
        public FolderServiceBindingTransaction binding = null!;
        public int originalIndex;
        public bool folderWasKnownLive;

        /// <summary>
        /// The original entry counts as current only while that exact object, compared by
        /// reference, is still in the folder list and its path is still ordinally equal to
        /// originalPath. Replacing or moving the entry therefore ends the commit.
        /// </summary>
        public bool IsOriginalEntryCurrent()
        {
            return !owner._isClosing &&
                   owner._accountGeneration.IsCurrent(selectedAccount) &&
                   owner._folders.Any(folder => ReferenceEquals(folder, existing)) &&
                   string.Equals(existing.LocalPath, originalPath, StringComparison.Ordinal);
        }

        public bool IsCommitCurrent()
        {
            return IsOriginalEntryCurrent() && owner.IsCurrentTransferContext(commitContext);
        }

        public bool IsActivatedEntryCurrent()
        {
            if (owner._isClosing || !owner.IsCurrentTransferContext(commitContext))
                return false;
            // Once activated, the entry is matched by value equality, because it is swapped for
            // with-copies. Before activation this falls back to IsCommitCurrent.
            if (activatedEntry != null)
                return owner._folders.Any(folder => folder.Equals(activatedEntry));
            return IsCommitCurrent();
        }

        public Task StopFolderProcessAsync()
        {
            // Stops the folder's process on the thread pool, and only while the selected account
            // generation is still current.
            return Task.Run(() => owner._accountGeneration.TryExecuteIfCurrent(selectedAccount, () =>
            {
                owner._folderRunner.StopProcessForFolder(folderId);
                return true;
            }));
        }

        public async Task<bool> ActivateSelectedRootAsync()
        {
            if (!IsCommitCurrent())
                return false;

            // Runtime state and the sync-check proof are cleared before the upsert, so nothing
            // recorded for the old root carries over to the new one.
            owner._folderRunner.ClearFolderRuntimeState(folderId);
            owner.InvalidateSyncCheckProof(folderId);
            var activated = await owner.UpsertAndActivateFolderCoreAsync(
                selectedPath,
                folderId,
                existing.DisplayName,
                existing.Received,
                default,
                IsCommitCurrent,
                false);
            if (!owner._accountGeneration.IsCurrent(selectedAccount))
                return false;
            if (activated)
            {
                // Picks the entry with this folder id whose path relates to selectedPath as Same.
                // If there is none, or activation failed, the method returns false.
                activatedEntry = owner._folders.FirstOrDefault(folder =>
                    folder.FolderId == folderId &&
                    FolderRebindPathPolicy.RelateToCurrentRoot(folder.LocalPath, selectedPath) == SyncRootRelation.Same);
            }
            if (!activated || activatedEntry == null)
                return false;

            var selectedEntry = activatedEntry;
            // The activated entry is replaced in place by a paused copy. The runner is paused and
            // the id is marked known-live, so the entry stays paused until
            // RestorePausedStateAsync.
            activatedEntry = selectedEntry with { Paused = true };
            var index = owner._folders.FindIndex(folder => folder.Equals(selectedEntry));
            if (index < 0)
                return false;
            owner._folders[index] = activatedEntry;
            owner._folderRunner.SetPaused(folderId, true);
            owner._knownLiveServerFolderIds.Add(folderId);

            // The filter admits only the activated entry, and only while it is current. The server
            // URL is trimmed of spaces and trailing slashes, so a value ending in "/" loses that
            // slash.
            var handoff = owner.PrepareStartupFolderKeyHandoffs(
                selectedAccount,
                owner.GetConfiguredUserId(),
                owner.ResolveAgentLaunchDeviceId(),
                (owner.ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'),
                null,
                folder => IsActivatedEntryCurrent() && folder.Equals(activatedEntry));
            var handoffFolders = new[] { activatedEntry };
            // The handoff runs on a long-running task that cannot be cancelled and does not attach
            // to a parent. Currency is checked again after it finishes.
            await Task.Factory.StartNew(
                () => handoff(handoffFolders),
                CancellationToken.None,
                TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach,
                TaskScheduler.Default);
            return IsActivatedEntryCurrent();
        }

        public Task<bool> SaveActivatedEntryAsync()
        {
            return owner.SaveSettingsVerifiedCoreAsync(commitContext, IsActivatedEntryCurrent, activatedEntry, originalPath);
        }

        public void CommitBinding()
        {
            // After the binding commits, any recorded root-binding refusals for this folder are
            // dropped.
            binding.Commit();
            owner._rootBindingRefusals.Remove(folderId);
            owner._rootBindingRetiredRefusalRuns.Remove(folderId);
        }

        /// <summary>
        /// Saves the original entry before changing the list, and swaps the list back only if the
        /// save succeeded and the entry is still current. The index is clamped, so an originalIndex
        /// of 5 in a 3-item list inserts at 3. The known-live mark is removed only if the folder
        /// was not live before.
        /// </summary>
        public async Task<bool> RollbackAsync()
        {
            if (activatedEntry != null)
            {
                if (!IsActivatedEntryCurrent())
                    return false;
                if (!await owner.SaveSettingsVerifiedCoreAsync(commitContext, IsActivatedEntryCurrent, existing, null) ||
                    !IsActivatedEntryCurrent())
                    return false;
                owner._folders.RemoveAll(folder => folder.Equals(activatedEntry));
                owner._folders.Insert(Math.Clamp(originalIndex, 0, owner._folders.Count), existing);
                activatedEntry = null;
            }

            if (!IsCommitCurrent())
                return false;
            if (!folderWasKnownLive)
                owner._knownLiveServerFolderIds.Remove(folderId);
            owner.RefreshFolderViewModels();
            owner._folderRunner.SetPaused(folderId, existing.Paused);
            return true;
        }

        /// <summary>
        /// Saves a copy that carries the original paused flag. If that save fails, it re-saves the
        /// paused entry so that settings keep matching the in-memory entry, then returns false.
        /// After a successful save the list entry and the runner are updated.
        /// </summary>
        public async Task<bool> RestorePausedStateAsync()
        {
            if (activatedEntry == null || !IsActivatedEntryCurrent())
                return false;

            var pausedEntry = activatedEntry;
            var restoredEntry = pausedEntry with { Paused = existing.Paused };
            if (!await owner.SaveSettingsVerifiedCoreAsync(commitContext, IsActivatedEntryCurrent, restoredEntry, null))
            {
                if (IsActivatedEntryCurrent())
                    await owner.SaveSettingsVerifiedCoreAsync(commitContext, IsActivatedEntryCurrent, pausedEntry, null);
                return false;
            }

            if (!IsActivatedEntryCurrent())
                return false;
            var index = owner._folders.FindIndex(folder => folder.Equals(pausedEntry));
            if (index < 0)
                return false;
            owner._folders[index] = restoredEntry;
            activatedEntry = restoredEntry;
            owner._folderRunner.SetPaused(folderId, existing.Paused);
            owner.RefreshFolderViewModels();
            return true;
        }
    }

    /// <summary>
    /// Button handlers that close the dialog with true for confirm and false for cancel.
    /// </summary>
    private sealed class ConfirmDialogCloseHandlers
    {
        public Window dialog = null!;

        public void OnConfirm(object? sender, RoutedEventArgs e)
        {
            dialog.Close(true);
        }

        public void OnCancel(object? sender, RoutedEventArgs e)
        {
            dialog.Close(false);
        }
    }

    /// <summary>
    /// Scope for the add-folder choice. It is current while the window stays open, the lifecycle
    /// token is not cancelled and the generation is current.
    /// </summary>
    private sealed class AddFolderChoiceScope
    {
        public MainWindow owner = null!;
        public CancellationToken lifecycleCancellationToken;
        public long generation;
        public string displayName = null!;
        public string chosenExistingId = null!;

        public bool IsCurrent()
        {
            return !owner._isClosing &&
                   !lifecycleCancellationToken.IsCancellationRequested &&
                   owner._accountGeneration.IsCurrent(generation);
        }

        public bool MatchesDisplayName(FolderListItem f)
        {
            // Both names are trimmed and compared case-insensitively, so " Photos" matches
            // "photos". An item with a null name never matches.
            return string.Equals(f.DisplayName?.Trim(), displayName.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public bool IsChosenExisting(FolderListItem f)
        {
            return string.Equals(f.FolderId, chosenExistingId, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Compares folder ids ordinally for settings entries and access items. Neither overload reads
    /// coverage.
    /// </summary>
    private sealed class FolderIdMatch
    {
        public string folderId = null!;
        public SubDeviceCoverage coverage = null!;

        public bool Matches(FolderEntry f)
        {
            return string.Equals(f.FolderId, folderId, StringComparison.Ordinal);
        }

        public bool Matches(FolderAccessItem item)
        {
            return string.Equals(item.FolderId, folderId, StringComparison.Ordinal);
        }
    }

    private sealed partial class RemoteAccessConnectScope
    {
        public MainWindow owner = null!;
        public long accountGeneration;
        public long connectGeneration;
        public string deviceId = null!;

        /// <summary>
        /// Current only while the window is open and both the account generation and the
        /// remote-access connect generation still match.
        /// </summary>
        public bool IsCurrent()
        {
            return !owner._isClosing &&
                   owner._accountGeneration.IsCurrent(accountGeneration) &&
                   owner._remoteAccess.IsCurrentConnectGeneration(connectGeneration);
        }
    }
}
