/*
 * Runs the account reset flow and the key and keychain cleanup around it. The reset has to be
 * confirmed by typing RESET. It then calls the server, optionally mints and verifies a replacement
 * epoch, clears this account's content keys, and empties folders and the local account. Next it
 * binds a fresh device id to a new account generation and finishes through the normal signed-in
 * path. When macOS keychain partition retirement fails, the debt is written to an on-disk owed
 * record. That record is retried later under `_macPartitionOwedGate` and resolved when the owning
 * account signs back in. If an error comes after the server reset may have started, the flow goes
 * through the cleanup-failure path, which clears the session or keeps it depending on whether the
 * legacy key owner could be secured.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    // Withdraws the "baseline gone" flag when a sign-out that was treated as committed turns out to have been
    // aborted, so the restored session's clipboard baseline works again instead of staying gated by a sign-out
    // that never happened.
    private void RestoreClipboardStateAfterAbortedSignOut(
        bool baselineForgottenBeforeSignOut)
    {
        // With no verified user there is no restored session to unblock, so the flags keep
        // whatever the sign-out left.
        if (string.IsNullOrWhiteSpace(_verifiedUserId))
        {
            return;
        }

        // Puts back the value captured before the sign-out began, so a baseline that was already
        // forgotten stays forgotten.
        _clipboardBaselineForgotten = baselineForgottenBeforeSignOut;
        // A pending clipboard-off that belongs to the same account is re-armed as a pending
        // self-disable. A pending-off left by a different account is dropped below without being
        // applied.
        if (SameAccountId(_clipboardPendingOffUserId, _verifiedUserId))
        {
            _clipboardSelfDisablePending = true;
            // The pending stamp is carried over only when it is positive, so a zero stamp never
            // overwrites the server stamp already held.
            if (_clipboardPendingOffStampMs > 0)
            {
                _clipboardSelfServerStampMs = _clipboardPendingOffStampMs;
            }

            _clipboardPendingOffStampMs = 0;
        }

        // The pending record is cleared whether or not it matched, so a stale record cannot be
        // picked up by a later restore.
        _clipboardPendingOffUserId = null;
    }
    /// <summary>
    /// Clearing the typed text means the next time the overlay opens it starts without a
    /// confirmation.
    /// </summary>
    private void CloseStartOverOverlayClicked(object? sender, RoutedEventArgs e)
    {
        StartOverOverlay.IsVisible = false;
        StartOverConfirmTextBox.Text = string.Empty;
    }

    private void StartOverConfirmTextChanged(object? sender, TextChangedEventArgs e)
    {
        var text = (StartOverConfirmTextBox.Text ?? string.Empty).Trim();
        // The match is exact and case-sensitive after trimming. For example, "  RESET " enables
        // the button, while "reset" or "RESETS" leaves it disabled.
        StartOverConfirmButton.IsEnabled = string.Equals(text, "RESET", StringComparison.Ordinal);
    }

    /// <summary>
    /// This is an async void handler, so every failure is caught here. The finally block always
    /// clears the working state, and it ends the account-work registration when one was made.
    /// </summary>
    private async void StartOverConfirmClicked(object? sender, RoutedEventArgs e)
    {
        // The button is disabled and the text cleared before any await, so a second click cannot
        // start a parallel reset.
        StartOverConfirmTextBox.Text = string.Empty;
        StartOverConfirmButton.IsEnabled = false;
        SetStartOverStatus(null);
        SetWorking("Resetting account...", isBusy: true);

        // Generated before any server or local reset state changes.
        var newEmailTag = VellaTor.Core.AccountWork.EmailTag.Create();
        // These three flags steer the exit paths. The work id is ended only if it was registered.
        // `serverResetMayHaveStarted` decides whether an exception shows a plain error or goes
        // through the post-server cleanup path.
        Guid startOverWorkId = default;
        bool startOverWorkRegistered = false;
        bool serverResetMayHaveStarted = false;
        try
        {
            var existing = _auth.ReadAccountSession();
            // This returns before any state changes, and the button is re-enabled so the user can
            // retry once signed in.
            if (existing == null || !_auth.IsConfigured)
            {
                SetWorking(null);
                SetStartOverStatus("Not signed in.");
                StartOverConfirmButton.IsEnabled = true;
                return;
            }

            // The clipboard is stamped self-disabled and applied at once, before account work
            // begins, so clipboard traffic is stopped for the whole reset.
            StampSelfDisabledBeforeReset();
            ApplyClipboardStateNow();
            // The returned work session carries the epoch fence on which the new email tag is
            // stamped. The same tag is sent to the server below.
            startOverWorkId = BeginAccountWorkForeground(VellaTor.Core.AccountWork.Purpose.Reset, existing.OwnerUserId, existing.UserId, out var startOverWorkSession);
            startOverWorkRegistered = true;
            StampEmailTagOnEpochFence(startOverWorkSession, newEmailTag);

            var client = new VellaTor.Core.AccountClient(_auth.ApiBase, utcNowProvider: VellaTor.Core.EpochGuard.Clock.NowUtc);
            var snapshot = existing;
            // This is set before the await rather than after it. A throw during the call may still
            // come after the server accepted the reset, so the catch must treat the reset as
            // possibly done.
            serverResetMayHaveStarted = true;
            var play = await client.StartOverAsync(snapshot.UserId, snapshot.Email, newEmailTag);
            // A rejection is a normal return, not an exception. No local state has changed yet,
            // and the finally block still ends the work registration.
            if (!play.Ok)
            {
                SetWorking(null);
                AppendLog("Reset account failed: " + play.Error);
                SetStartOverStatus("Server rejected the request. Check the log.");
                return;
            }

            // Device id and email are captured before teardown and `SetDeviceId` change them. The
            // email falls back to `_accountEmail` when the session has none, and it is reused when
            // the window re-enters the signed-in state.
            var capturedDeviceId = _deviceId;
            var capturedEmail = snapshot.Email ?? _accountEmail;
            var capturedFolderKeyDeviceId = capturedDeviceId;
            var firstShareSettings = _settingsService.Raw;
            RefreshVisibilityOwedSnapshotAt(firstShareSettings);
            // Builds the account's full known folder set. Shares from the owed-visibility snapshot
            // come first, but only when the snapshot belongs to this owner, and then the live
            // `_folders`. Duplicates are dropped by case-insensitive folder id, so the first entry
            // wins. For example, snapshot "AbC" and live "abc" keep only the snapshot entry.
            var priorFolders = new List<FolderEntry>();
            if (_visibilityOwedSnapshot is { } snap && string.Equals(snap.Identity.AccountId, snapshot.OwnerUserId, StringComparison.Ordinal))
            {
                foreach (var share in snap.Shares)
                {
                    if (!VellaTor.Launcher.Cross.Services.FolderKeyStore.ValidFolderId(share.FolderId)) continue;
                    // A share without a display name is named by its folder id, and a missing path
                    // becomes empty. Ids rejected by `ValidFolderId` were skipped just above.
                    var owedFolder = new FolderEntry { FolderId = share.FolderId, Path = share.Path ?? string.Empty, Name = share.DisplayName ?? share.FolderId };
                    if (!priorFolders.Any(f => string.Equals(f.FolderId, share.FolderId, StringComparison.OrdinalIgnoreCase))) priorFolders.Add(owedFolder);
                }
            }
            foreach (var folder in _folders)
            {
                if (!priorFolders.Any(f => string.Equals(f.FolderId, folder.FolderId, StringComparison.OrdinalIgnoreCase))) priorFolders.Add(folder);
            }

            // This desktop is the key authority: mint the replacement epoch now and upload the first shares
            // only after every replacement wrap is verified readable.
            var mintRunner = _replacementEpochMintRunner;
            // With no mint runner this step is skipped and the reset goes on without a replacement
            // epoch.
            if (mintRunner != null)
            {
                var prepareResult = await mintRunner.Invoke(
                    client, snapshot.UserId, priorFolders, firstShareSettings, capturedFolderKeyDeviceId);
                if (!prepareResult.Ok)
                {
                    SetWorking(null);
                    // The visibility failure is detected by comparing the error string, while the
                    // other cases use the abort reason. Baseline-protection and visibility
                    // failures are titled "Reset stopped", and everything else "Reset aborted".
                    // The body checks, in order: baseline protection, ambiguous baseline, missing
                    // expected folder, visibility failure, and finally a generic message.
                    var isVisibilityFailure = prepareResult.Error == ReplacementEpochParticipation.VisibilityRefreshFailedError;
                    var expectedBaselineProtection = prepareResult.Reason == ReplacementEpochParticipation.AbortReason.ExpectedEncryptedShareBaselineRefreshFailed;
                    var stoppedAction = expectedBaselineProtection ? "Reset stopped" : isVisibilityFailure ? "Reset stopped" : "Reset aborted";
                    var body = expectedBaselineProtection
                        ? "VellaTor could not prove that every account on this desktop has a trustworthy encrypted-share baseline, so no reset was published and no account was offered a replacement key. Finish setup or repair the account's share state before resetting again."
                        : prepareResult.Reason == ReplacementEpochParticipation.AbortReason.AmbiguousBaseline
                        ? "This desktop cannot tell whether the expected encrypted account shares may exist yet. No reset was published and this account was not advanced locally. Make sure this desktop is signed in, wait for its first account-share check to finish, and then retry the reset."
                        : prepareResult.Reason == ReplacementEpochParticipation.AbortReason.ExpectedFolderMissing
                        ? "VellaTor could not prove that every encrypted account share expected on this desktop was present, and it left the existing keys untouched. No reset was published and this account was not advanced locally. Make the missing share available on this desktop, then retry the reset."
                        : isVisibilityFailure
                        ? "This desktop could not check the current share count from the server, so it kept its encryption keys and all server state unchanged. Check the connection and try again; existing sent and shared accesses are unaffected."
                        : "VellaTor could not verify the replacement shares needed before reset, so it stopped without changing the reset or this desktop's keys.";
                    AppendLog($"Reset account aborted before the server reset was published: {prepareResult.Error}");
                    ShowAccountActionDone(stoppedAction, body);
                    // No reset was published and no keys changed here, so the user may retry right
                    // away.
                    StartOverConfirmButton.IsEnabled = true;
                    return;
                }
            }
            // The nickname coverage verdict is emitted from the settings captured before teardown,
            // ahead of any key or folder clearing.
            await EmitNicknameSinkCoverageVerdictForTeardownAsync(firstShareSettings);

            BeginContactIdentityRebuild();
            // One protected-store transaction both clears this account's content keys and writes the reset
            // avoidance note; it runs only now that every wrap for the new epoch is verified downloadable.
            var contentKeyClear = ClearAccountContentKeysFromProtectedStore(
                priorFolders,
                capturedSettings: firstShareSettings,
                deviceId: capturedFolderKeyDeviceId);
            // Only a keystore that was locked is recorded for a later clear. The same result later
            // chooses the telemetry outcome and reason: Cleared gives "done"/"cleared",
            // DeferredLocked gives "cleared"/"keystore-locked", and Unverified gives
            // "cleared"/"unverified".
            if (contentKeyClear == ContentKeyClear.DeferredLocked)
            {
                RecordDeferredAccountKeyResetClear(snapshot.OwnerUserId);
            }

            // Folder clearing only happens when folders exist. The inbox cursor below is reset
            // either way.
            if (_folders.Count > 0)
            {
                // `_suppressFolderSave` is raised around the clear and the explicit save, and
                // lowered before the UI reloads.
                _suppressFolderSave = true;
                _folders.Clear();
                _settingsService.Raw.Folders = new List<FolderEntry>();
                _settingsService.Save();
                _suppressFolderSave = false;

                ReloadFoldersUi();
                RebuildSharesUi();

                SchedulePeerSend("reset-account");

                TryStopWatcher(force: true, waitForDrain: true);
            }
            // The inbox poll cursor restarts at 0 for the new generation, even when there were no
            // folders.
            _settingsService.Raw.AccountPollInboxCursor = 0;
            _settingsService.Save();

            // Reset is a genuine return to zero. There is no identity with a marker, cursor, or tombstone that
            // may outlive the local account secret, and no local identity to carry devices forward to. State
            // produced by an abandoned start-over stews on the server under that start-over's own token, which
            // is dead the moment the returned session is saved; the current generation's state is fenced too.
            _linkedDevicesJanitor.ClearPersistedState();
            // The GC session uses the owner id for both user ids. The fence pulse runs on the
            // original client and returns the session that the device collection and the account
            // retirement then use.
            var gcSession = new VellaTor.Core.AccountSession(snapshot.OwnerUserId, snapshot.OwnerUserId, snapshot.Email);
            var gcClient = new VellaTor.Core.AccountClient(_auth.ApiBase, utcNowProvider: VellaTor.Core.EpochGuard.Clock.NowUtc);
            gcSession = await PreWriteKeyAccountFence.CompletePulseAsync(
                client, gcSession, PreWriteKeyAccountFence.ForegroundPolicy, default);
            // The order is pulse, then collect linked devices, then retire the account. Retirement
            // comes last, after the collection has used the fenced session.
            await _linkedDevicesJanitor.CollectAsync(
                gcClient, gcSession, client, default);
            await PreWriteKeyAccountFence.RetireAccountAsync(
                gcClient, gcSession, PreWriteKeyAccountFence.ForegroundPolicy, default);

            // Session suppression starts before teardown. The prior device id is captured here
            // because teardown and `SetDeviceId` come next, and that old id is still needed for
            // routing and the purge.
            _auth.BeginAccountSessionSuppression();
            var priorDeviceId = _deviceId;
            // The owed-retirement record is recorded just before the first delete attempt (inside the
            // teardown). The keychain partitions of the whole reset map are collected before the first
            // delete and walked in the background, so app exit does not cancel the partition removal.
            var teardownDeviceIds = await CompleteLocalAccountTeardownAndForgetIdAsync();
            // nonce-free outcome and reason as resetAccount (never the list length, never the ids)
            Telemetry.CaptureNotice(IdMapMaintenance.Descriptor(
                contentKeyClear == ContentKeyClear.Cleared ? "done" : "cleared",
                contentKeyClear == ContentKeyClear.DeferredLocked
                    ? "keystore-locked" : contentKeyClear == ContentKeyClear.Unverified
                        ? "unverified" : "cleared"), "account-teardown", IdMapMaintenance.Tags);
            // A new GUID in "n" format, which is 32 hex digits without hyphens. It becomes the
            // live device id only after the prior id has been persisted.
            var freshDeviceId = Guid.NewGuid().ToString("n");
            // Same ordering as the delete path: after a device switch the OLD device must be the routing
            // id, and the fresh generation waits until the saved session is bound under the new id.
            _settingsService.Raw.DeviceId = priorDeviceId;
            // The prior id is saved and protected first, so the settings on disk still route under
            // the old device at the moment the in-memory id switches.
            _settingsService.SaveAndProtect();
            SetDeviceId(freshDeviceId);
            // The new generation is requested with the same email tag created at the start. The
            // returned session is written straight away, before any later step that could throw.
            var newSession = await client.ResetAccountGenerationAsync(snapshot.OwnerUserId, snapshot.Email, newEmailTag);
            _auth.WriteAccountSession(newSession);
            // Persisted now, before the fresh device's workers can post: this account starts at zero-valued
            // generation B, and workspace_init cannot mistake that for a stale-delivery regression.
            SaveAccountGenerationMemory(snapshot.OwnerUserId, newSession.EpochHint?.TokenVersion ?? 0);
            // A snapshot holding the logged-in sentinel has no real user id stored. The new
            // session's id is saved trimmed and lower-cased, and the onboarding catch-up is run.
            if (string.Equals(snapshot.UserId, CatchupUserCoordinator.LoggedInSentinel, StringComparison.Ordinal))
            {
                _settingsService.Raw.AccountUserId = newSession.UserId.Trim().ToLowerInvariant();
                _settingsService.SaveAndProtect();
                RunOnboardingLoginDbCatchup();
            }
            // The device ids returned by teardown are passed along, so retirement covers every
            // device the teardown collected, not only the prior one.
            RetireSessionEndedByServerAction(snapshot.OwnerUserId, priorDeviceId, teardownDeviceIds);
            // The prior devices are purged with the old device as the fenced outgoing id, checked
            // against the new session just written.
            await PurgePriorDevicesIfAcceptedAsync(firstShareSettings, fencedOutgoingDeviceId: priorDeviceId, expectedNewSession: newSession);
            // The window goes on under the new session through a sign-in's finish (identity, status, folders).
            HandleSignedIn(new EmailVerifyOutcome(newSession.UserId, newSession.AccessToken, newSession.AccessTokenExpiresAtUtc,
                newSession.RefreshToken, newSession.RefreshTokenExpiresAtUtc, _deviceId, capturedEmail, ServerUrl: newSession.ServerUrl), showWelcome: false);
            AppendLog("Account reset: cleared server state and local data.");
            ShowAccountActionDone("Reset complete", "Reset complete. It will take effect within 1 minute.");
        }
        catch (Exception ex)
        {
            AppendLog("Reset account failed: " + ex.Message);
            // Before the server call, nothing has been reset, so a plain status message is enough.
            if (!serverResetMayHaveStarted)
            {
                SetStartOverStatus("Reset failed. Check the log.");
                return;
            }
            // An exception from this point may come after the server reset has already happened, so the
            // screen recovers through the cleanup-failure path instead of showing a plain error.
            ShowLocalCleanupFailureAfterServerAction("reset", ex);
        }
        finally
        {
            // If `BeginAccountWorkForeground` threw, the flag is still false and the default id is
            // never ended.
            if (startOverWorkRegistered)
            {
                EndAccountWorkForeground(startOverWorkId);
            }
            // Clears the busy indicator on every exit, including the early returns inside the try.
            SetWorking(null);
        }
    }

    /// <summary>
    /// Both account dialogs are hidden first, so the result overlay never stacks on top of a
    /// confirmation dialog.
    /// </summary>
    private void ShowAccountActionDone(string title, string body)
    {
        DeleteAccountOverlay.IsVisible = false;
        StartOverOverlay.IsVisible = false;
        AccountActionDoneTitle.Text = title;
        AccountActionDoneBody.Text = body;
        AccountActionDoneOverlay.IsVisible = true;
    }

    private void AccountActionDoneContinueClicked(object? sender, RoutedEventArgs e)
    {
        AccountActionDoneOverlay.IsVisible = false;
    }

    /// <summary>
    /// Passing null or whitespace hides the status line as well as clearing it.
    /// </summary>
    private void SetStartOverStatus(string? text)
    {
        StartOverStatus.Text = text;
        StartOverStatus.IsVisible = !string.IsNullOrWhiteSpace(text);
    }

    private void WipeFolderLocalState(string folderPath)
    {
        // A failed wipe is only logged with its reason; it never throws, so the reset goes on.
        if (!AccountLocalFolderState.TryWipeControlDirectory(folderPath, out var wipeReason))
        {
            AppendLog($"[reset] Could not fully remove {folderPath}/.vellator: {wipeReason}");
        }
    }

    /// <summary>
    /// Terminal-account-work teardown. Clears the account's per-folder content keys from the
    /// protected store.
    /// </summary>
    // `folders` must be the account's full known folder set, including folders feature-suspended on another
    // plan. Suspension is routing state, not a loss of ownership: clearing only the active subset would leave
    // a demoted folder's stored content key behind, and the local key store must match what the server wipes.
    private ContentKeyClear ClearAccountContentKeysFromProtectedStore(
        IReadOnlyList<FolderEntry> folders,
        LauncherSettings? capturedSettings,
        string deviceId)
    {
        // The owed-enrollment snapshot is read before retirement. If retirement throws and the
        // partitions can no longer be read, `RecordOwedMacPartitionRetirement` can still record
        // the debt from this earlier read. With no account id the snapshot is null.
        var accountId = capturedSettings?.UserId?.Trim();
        var macRetirementRunning = false;
        try
        {
            _macTeardownOwedSnapshot = !string.IsNullOrWhiteSpace(accountId)
                ? (accountId, _owedMacEnrollments(accountId, deviceId))
                : null;
            // The flag is true only around the macOS retirement call. An exception from there,
            // including a lease timeout, records an owed retirement, while a throw from the folder
            // key store does not.
            macRetirementRunning = true;
            var macRetired = _retireMacPartitionForTeardown(capturedSettings, deviceId);
            macRetirementRunning = false;
            // A non-null result means the macOS path decided the outcome: true is Cleared and
            // false is DeferredLocked. A null result falls through to the folder key store.
            if (macRetired is { } retired)
            {
                return retired ? ContentKeyClear.Cleared : ContentKeyClear.DeferredLocked;
            }

            // The store is created lazily. A false result from the clear maps to Unverified, not
            // to a deferred clear.
            _folderKeyStore ??= FolderKeyStore.Create();
            if (_folderKeyStore.ClearAllAccountContentKeys(folders.Select(folder => folder.FolderId).ToArray()))
            {
                return ContentKeyClear.Cleared;
            }

            // User-log writes are posted to the UI thread, so this method can run off it.
            Dispatcher.UIThread.Post(() =>
                AppendUserLog("Could not verify removal of this account's encryption keys from the system key store."));
            Telemetry.CaptureNotice(
                "account content key inventory or clear was not verified; protected slots remain possible",
                "account-teardown",
                new[] { "account-content-key-clear-unverified" });
            return ContentKeyClear.Unverified;
        }
        catch (Exception ex)
        {
            Dispatcher.UIThread.Post(() =>
                AppendUserLog("Could not clear this account's encryption keys from the system key store."));
            Telemetry.CaptureError("account content keys could not be cleared from the protected store during teardown", ex);
            if (macRetirementRunning)
            {
                RecordOwedMacPartitionRetirement(accountId, deviceId);
            }

            return ContentKeyClear.Unverified;
        }
    }

    /// <summary>
    /// Returns null when the macOS path does not apply, meaning an unsupported platform or a
    /// profile fence not in the "present" state; the caller then uses the folder key store. Returns
    /// false when there is no account id, which the caller treats as a locked keystore. Returns
    /// true when the partition is retired or already was.
    /// </summary>
    private static bool? RetireMacPartitionForTeardown(LauncherSettings? capturedSettings, string deviceId)
    {
        if (!MacKeyAccessRecoveryProcess.IsSupported)
        {
            return null;
        }

        // The profile lease is taken synchronously with a 2-second timeout and released before
        // retirement starts. A cancelled acquisition throws to the caller.
        var profilePath = LauncherRuntimeOptions.GetVellaTorPath(Array.Empty<string>());
        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
        using (var lease = ProfileEpochGuard.AcquireAsync(profilePath, timeout.Token).GetAwaiter().GetResult())
        {
            if (lease.ReadFence().State != "present")
            {
                return null;
            }
        }

        var accountId = capturedSettings?.UserId?.Trim();
        if (string.IsNullOrWhiteSpace(accountId))
        {
            return false;
        }

        var binding = MacOwnKeyBinding.FromSettings(capturedSettings, accountId, deviceId);
        // This short-circuits. If the binding is missing or invalid, or retiring the current
        // partition fails, it checks whether every partition of the account is already retired.
        return (binding != null && binding.IsValid && MacOwnKeyCustody.RetireCurrentPartition(profilePath, deviceId, binding))
            || MacOwnKeyRetirement.AccountPartitionsRetired(profilePath, deviceId, accountId);
    }

    /// <summary>
    /// Retries owed partition retirements under the owed-record gate and returns the fingerprints
    /// it retired. The returned account's own entries are resolved first without scrubbing and then
    /// excluded. Any exception yields an empty list.
    /// </summary>
    private IReadOnlyList<string> RetryOwedMacPartitionRetirements(string deviceId, string? returned)
    {
        try
        {
            lock (_macPartitionOwedGate)
            {
                // `ResolveOwedMacPartitionForReturningAccount` takes the same gate again.
                // `Monitor` is re-entrant, so on this thread its `TryEnter` succeeds without
                // waiting.
                if (!string.IsNullOrWhiteSpace(returned))
                {
                    ResolveOwedMacPartitionForReturningAccount(returned, deviceId, signIn: false);
                }

                var owed = (MacPartitionRetireOwedRecord.ReadAt(_macPartitionOwedPath) ?? Array.Empty<MacPartitionRetireOwedRecord.Entry>())
                    .Where(entry => !string.Equals(entry.AccountId, returned, StringComparison.Ordinal))
                    .ToArray();
                // An unreadable slot listing stops the retry before anything is retired, even when
                // entries are owed.
                var listed = MacPartitionRetireOwedRecord.ReadSlotsAt(_macPartitionOwedPath);
                if (listed == null)
                {
                    return Array.Empty<string>();
                }

                if (owed.Length == 0)
                {
                    return Array.Empty<string>();
                }

                // Before each fingerprint is retired, the callback re-reads the record. A
                // fingerprint proceeds only if it is still owed and not owned by the account
                // signed in at that moment, so an account returning during the retry keeps its
                // partition.
                var retired = _retireOwedMacPartitions(
                    owed.Select(entry => entry.Fingerprint).ToArray(),
                    deviceId,
                    fingerprint =>
                    {
                        var current = MacPartitionRetireOwedRecord.ReadAt(_macPartitionOwedPath);
                        if (current == null)
                        {
                            return false;
                        }

                        return current.Any(entry => entry.Fingerprint == fingerprint
                            && !string.Equals(entry.AccountId, ReturnedAccountForMacRetry(), StringComparison.Ordinal));
                    },
                    fingerprint => MacPartitionRetireOwedRecord.SlotsOf(listed, fingerprint));
                if (retired == null)
                {
                    return Array.Empty<string>();
                }

                // Only entries whose fingerprints were actually retired are removed; the rest stay
                // owed for the next retry.
                foreach (var retiredEntry in owed.Where(entry => retired.Contains(entry.Fingerprint, StringComparer.Ordinal)))
                {
                    MacPartitionRetireOwedRecord.Remove(_macPartitionOwedPath, retiredEntry);
                }

                // For example, with 3 entries owed and 2 retired, one stays in the record and a
                // notice is sent.
                if (retired.Count < owed.Length)
                {
                    Telemetry.CaptureNotice(
                        "macOS keychain partition retirement still owed after a silent retry; nobody is blocked",
                        "account-teardown",
                        new[] { "mac-partition-retire-retry-failed" });
                }

                return retired;
            }
        }
        catch (Exception ex)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Fail("ACCOUNT", "startup", "owed keychain partition retirement retry failed", ex);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Prefers the session owner and falls back to the settings user id when the owner is blank.
    /// Any read failure returns null, and null matches no entry that has an account id.
    /// </summary>
    private string? ReturnedAccountForMacRetry()
    {
        try
        {
            var sessionOwner = _auth.ReadAccountSession()?.OwnerUserId?.Trim();
            return string.IsNullOrWhiteSpace(sessionOwner) ? _settingsService.Raw?.UserId?.Trim() : sessionOwner;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Runs on the thread pool with `signIn` true, so an active partition may be scrubbed in place.
    /// </summary>
    private Task ResolveOwedMacPartitionForReturningAccountOffUiAsync(string? accountId, string? deviceId)
    {
        return Task.Run(() => ResolveOwedMacPartitionForReturningAccount(accountId, deviceId, signIn: true));
    }

    private void ResolveOwedMacPartitionForReturningAccount(string? accountId, string? deviceId, bool signIn = true)
    {
        accountId = accountId?.Trim();
        if (string.IsNullOrWhiteSpace(accountId))
        {
            return;
        }

        var gateTaken = false;
        try
        {
            // This first read is unlocked, which lets the common case of nothing owed skip waiting
            // on the gate.
            var anyOwed = (MacPartitionRetireOwedRecord.ReadAt(_macPartitionOwedPath) ?? Array.Empty<MacPartitionRetireOwedRecord.Entry>())
                .Any(entry => string.Equals(entry.AccountId, accountId, StringComparison.Ordinal));
            if (!anyOwed)
            {
                return;
            }

            // The wait is bounded. When the gate is busy, the entry is left in the record and a
            // notice is sent.
            Monitor.TryEnter(_macPartitionOwedGate, _macPartitionOwedGateWait, ref gateTaken);
            if (!gateTaken)
            {
                Telemetry.CaptureNotice(
                    "owed macOS keychain partition entry was busy at sign-in; the startup retry resolves it later",
                    "account-teardown",
                    new[] { "mac-partition-owed-gate-busy" });
                return;
            }

            // The record is re-read under the gate because it may have changed since the unlocked
            // check.
            var owed = (MacPartitionRetireOwedRecord.ReadAt(_macPartitionOwedPath) ?? Array.Empty<MacPartitionRetireOwedRecord.Entry>())
                .Where(entry => string.Equals(entry.AccountId, accountId, StringComparison.Ordinal))
                .ToArray();
            if (owed.Length == 0)
            {
                return;
            }

            // Without a readable slot listing, no entry is classified or removed.
            var listed = MacPartitionRetireOwedRecord.ReadSlotsAt(_macPartitionOwedPath);
            if (listed == null)
            {
                return;
            }

            foreach (var owedEntry in owed)
            {
                var slots = MacPartitionRetireOwedRecord.SlotsOf(listed, owedEntry.Fingerprint);
                // A null device id is classified as an empty string.
                var (enrollment, binding) = _classifyOwedMacPartition(owedEntry.Fingerprint, deviceId ?? string.Empty, slots);
                // Inactive entries stay in the record. Every other class is removed, and None is
                // removed without a notice.
                if (enrollment == MacOwnKeyRetirement.OwedEnrollment.Inactive)
                {
                    continue;
                }

                // A failed removal only sends a notice, and the entry may still be retired by a
                // later retry.
                if (!MacPartitionRetireOwedRecord.Remove(_macPartitionOwedPath, owedEntry))
                {
                    Telemetry.CaptureNotice(
                        "owed macOS keychain partition entry could not be removed for its returning account; a later retry may retire its partition",
                        "account-teardown",
                        new[] { "mac-partition-retire-owed-unremovable" });
                }
                else if (enrollment != MacOwnKeyRetirement.OwedEnrollment.None)
                {
                    // Scrubbing is tried only at sign-in, for an Active enrollment that has a
                    // binding. If the scrub fails or is not attempted, the notice below reports
                    // that the old content was kept.
                    if (signIn && enrollment == MacOwnKeyRetirement.OwedEnrollment.Active && binding != null
                        && _scrubReturningMacPartition(binding, deviceId ?? string.Empty, slots))
                    {
                        VellaTor.Launcher.Cross.Diagnostics.DiagLog.Ok("ACCOUNT", "returning account's pre-reset keychain partition emptied in place");
                        continue;
                    }

                    Telemetry.CaptureNotice(
                        "returning account kept its pre-reset macOS keychain partition content; its old keys are dead on the server",
                        "account-teardown",
                        new[] { "mac-partition-pre-reset-keys-kept" });
                }
            }
        }
        catch (Exception ex)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Fail("ACCOUNT", "sign-in", "owed keychain partition entry could not be resolved", ex);
        }
        finally
        {
            // The gate is released only if it was actually taken. The early returns before
            // `TryEnter` leave `gateTaken` false.
            if (gateTaken)
            {
                Monitor.Exit(_macPartitionOwedGate);
            }
        }
    }

    private void RecordOwedMacPartitionRetirement(string? accountId, string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(accountId))
        {
            return;
        }

        var recorded = false;
        try
        {
            // The pre-teardown snapshot is used only when it belongs to the same trimmed account
            // id.
            var snapshotPartitions = _macTeardownOwedSnapshot is { } snapshot && snapshot.Item1 == accountId.Trim()
                ? snapshot.Item2
                : null;
            var currentPartitions = _owedMacEnrollments(accountId.Trim(), deviceId ?? string.Empty);
            // A fresh read wins; the snapshot is used only when the fresh read returns null.
            var partitions = currentPartitions ?? snapshotPartitions;
            if (partitions != null && partitions.Count > 0)
            {
                // `All` stops at the first failed add. The debt counts as recorded only if every
                // partition was added, and a null or empty partition set leaves it unrecorded.
                recorded = partitions.All(partition =>
                    MacPartitionRetireOwedRecord.TryAdd(_macPartitionOwedPath, partition.Enrollment, accountId, partition.Slots));
                if (currentPartitions == null)
                {
                    Telemetry.CaptureNotice(
                        "macOS keychain partition state unreadable after a failed retirement; the debt was recorded from the read before it",
                        "account-teardown",
                        new[] { "mac-partition-retire-owed-from-pre-read" });
                }
            }
        }
        catch (Exception ex)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Fail("ACCOUNT", "teardown", "owed keychain partition could not be recorded", ex);
        }

        if (!recorded)
        {
            Telemetry.CaptureNotice(
                "macOS keychain partition retirement deferred but not recorded; no other account can read it, nothing retries it",
                "account-teardown",
                new[] { "mac-partition-retire-unrecorded" });
        }
    }

    /// <summary>
    /// Returns false only when the legacy key slots could be neither pinned to the outgoing account
    /// nor recorded on disk. With no account id there is nothing to secure, so it returns true.
    /// </summary>
    private bool SecureOutgoingLegacyKeyOwner(string context)
    {
        var accountId = (_auth.ReadAccountSession()?.OwnerUserId ?? _verifiedUserId)?.Trim();
        if (string.IsNullOrWhiteSpace(accountId))
        {
            return true;
        }

        try
        {
            if (_folderKeyStore == null)
            {
                _folderKeyStore = FolderKeyStore.Create();
            }

            // A false pin result and a thrown pin both fall through to the on-disk owner record.
            if (_folderKeyStore.PinLegacyAccountKeysTo(accountId))
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("legacy clipboard key pin threw (" + context + ")", ex);
        }

        if (LegacyAccountKeyOwnerRecord.TryRecord(_legacyKeyOwnerRecordPath, accountId))
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("ACCOUNT", "legacy key slots could not be pinned (" + context + "); owner recorded on disk");
            Telemetry.CaptureNotice(
                "legacy clipboard key slots could not be pinned in the store; outgoing owner recorded on disk (" + context + ")",
                "account-teardown",
                new[] { "legacy-account-key-owner-recorded" });
            return true;
        }

        Telemetry.CaptureNotice(
            "legacy clipboard key owner could be neither pinned nor recorded; session kept (" + context + ")",
            "account-teardown",
            new[] { "legacy-account-key-owner-unrecorded" });
        return false;
    }

    /// <summary>
    /// Called when the keystore was locked during reset. A thrown recording counts as not recorded,
    /// and each outcome leaves a different user-log message.
    /// </summary>
    private void RecordDeferredAccountKeyResetClear(string? accountId)
    {
        if (string.IsNullOrWhiteSpace(accountId))
        {
            return;
        }

        var recorded = false;
        try
        {
            if (_folderKeyStore == null)
            {
                _folderKeyStore = FolderKeyStore.Create();
            }

            recorded = _folderKeyStore.RecordDeferredResetClear(accountId);
        }
        catch (Exception ex)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Fail("ACCOUNT", "teardown", "deferred account key clear could not be recorded", ex);
        }

        if (recorded)
        {
            AppendUserLog(Loc.T("Main_ResetKeyStoreLockedDeferred"));
            Telemetry.CaptureNotice(
                "account key clear deferred until the protected store unlocks; reuse is blocked by the on-disk record",
                "account-teardown",
                new[] { "account-key-reset-clear-deferred" });
            return;
        }

        AppendUserLog(Loc.T("Main_ResetKeyStoreLockedUnrecorded"));
        Telemetry.CaptureNotice(
            "account key clear could be neither finished nor recorded; a returning account may reuse its pre-reset key",
            "account-teardown",
            new[] { "account-key-reset-clear-unrecorded" });
    }

    /// <summary>
    /// The message is posted to the UI thread, so this callback can be raised from any thread.
    /// </summary>
    private void OnDeferredResetClearStuck(string slot)
    {
        Dispatcher.UIThread.Post(() =>
            AppendUserLog("An old encryption key of a reset account could not be removed from the system key store, and the note that sets it aside could not be saved in the VellaTor settings folder, so that account's clipboard stays paused on this computer. VellaTor keeps retrying by itself; other accounts are not affected."));
    }

    /// <summary>
    /// Writes the same deferred-clear record ahead of teardown. A failure here is only logged and
    /// shows nothing to the user.
    /// </summary>
    private void RecordResetClearBeforeTeardown(string? accountId)
    {
        if (string.IsNullOrWhiteSpace(accountId))
        {
            return;
        }

        try
        {
            if (_folderKeyStore == null)
            {
                _folderKeyStore = FolderKeyStore.Create();
            }

            if (!_folderKeyStore.RecordDeferredResetClear(accountId))
            {
                VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("ACCOUNT", "teardown: the deferred key clear could not be recorded up front");
            }
        }
        catch (Exception ex)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Fail("ACCOUNT", "teardown", "deferred account key clear could not be recorded up front", ex);
        }
    }

    /// <summary>
    /// Failures are contained so the caller's teardown continues; only the exception type name is
    /// logged.
    /// </summary>
    internal void RefreshSettingsAfterAccountTeardown()
    {
        try
        {
            _settingsView.ShowSignedOutIdentity();
            RefreshAccountStatus();
        }
        catch (Exception ex)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Step("ACCOUNT", "settings refresh after teardown failed: " + ex.GetType().Name);
            Telemetry.CaptureNotice(
                "Settings could not be repainted after the account teardown (" + ex.GetType().Name + ")",
                "account-teardown",
                new[] { "account-teardown-settings-refresh-failed" });
        }
    }

    /// <summary>
    /// The outgoing device id is read when the call starts. In the reset flow that is before
    /// `SetDeviceId` switches it.
    /// </summary>
    private Task<IReadOnlyList<string>> CompleteLocalAccountTeardownAndForgetIdAsync()
    {
        return RunThenForgetDeviceIdAsync<IReadOnlyList<string>>(
            CompleteLocalAccountTeardownAsync,
            PriorDeviceIdHistory.DefaultPath,
            _deviceId);
    }

    /// <summary>
    /// The history entry is removed in a finally block, so it is cleared whether the body returns
    /// or throws. A failed removal only adds a notice, and the body's result or exception passes
    /// through unchanged.
    /// </summary>
    internal static async Task<T> RunThenForgetDeviceIdAsync<T>(Func<Task<T>> body, string historyPath, string? outgoingDeviceId)
    {
        try
        {
            return await body();
        }
        finally
        {
            if (!PriorDeviceIdHistory.Remove(historyPath, outgoingDeviceId))
            {
                VellaTor.Launcher.Cross.Diagnostics.DiagLog.Notice(
                    "ACCOUNT",
                    "could not clear the earlier device id history after teardown",
                    new[] { "device-id-history-clear-failed", "teardown" });
            }
        }
    }

    private void ShowLocalCleanupFailureAfterServerAction(string action, Exception ex)
    {
        // When the session was cleared, the window returns to a blank onboarding sign-in. Every
        // field and error indicator is reset, and the localized message matches the action.
        var locallyCleared = ClearAccountSessionAfterServerAction(action, ex);
        if (locallyCleared)
        {
            DeleteAccountOverlay.IsVisible = false;
            StartOverOverlay.IsVisible = false;
            OnboardingSignInView.Reset();
            OnboardingSignInView.SetStatus(
                Loc.T(action == "delete"
                    ? "Main_AccountDeletedLocalCleanupIncomplete"
                    : "Main_AccountResetLocalCleanupIncomplete"),
                isError: true);
            OnboardingSignInView.SetEmail(string.Empty);
            OnboardingSignInView.SetPassword(string.Empty);
            OnboardingSignInView.SetPasswordConfirm(string.Empty);
            OnboardingSignInView.SetTermsAccepted(false);
            OnboardingSignInEmailError.IsVisible = false;
            OnboardingSignInPasswordError.IsVisible = false;
            OnboardingSignInPasswordConfirmError.IsVisible = false;
            OnboardingSignInTermsError.IsVisible = false;
            OnboardingSignInConnectionError.IsVisible = false;
            OnboardingEmailStep.IsVisible = true;
            SyncSignInViewProps(OnboardingSignInView);
            OnboardingOverlay.IsVisible = true;
            return;
        }
        // The session was kept. For delete, the confirm button stays disabled. Any action other
        // than "delete" is handled as a reset, and its button is re-enabled so the user can retry.
        if (action == "delete")
        {
            DeleteAccountStep2Status.Text = Loc.T("Main_AccountDeletedKeysNotProtected");
            DeleteAccountStep2Status.IsVisible = true;
            DeleteAccountConfirmButton.IsEnabled = false;
        }
        else
        {
            // The localized keys-not-protected message replaces the reset status, and the button
            // is re-enabled for a local retry.
            SetStartOverStatus(Loc.T("Main_AccountResetKeysNotProtected"));
            StartOverConfirmButton.IsEnabled = true;
        }
    }

    private bool ClearAccountSessionAfterServerAction(string action, Exception ex)
    {
        AppendUserLog("Account " + (action == "delete" ? "deleted" : "reset") + " on server, but local cleanup hit an error: " + ex.Message);
        Telemetry.CaptureError("account " + action + ": local cleanup threw after the server action succeeded", ex);
        // Use the still-available server-proven owner for the local expiry fallback.
        var accountId = _verifiedUserId ?? _auth.ReadAccountSession()?.OwnerUserId;
        // The session is retired with the verified id, or failing that the stored session owner,
        // and with the current device id.
        RetireSessionEndedByServerAction(accountId, _deviceId);
        if (!SecureOutgoingLegacyKeyOwner(action + "-catch"))
        {
            // The pin failed AND the owner record could not be written, so the legacy slots still belong to
            // this account but the next start would shape-adopt them into whatever account signs in. Do not
            // clear the session around them: the user can retry locally without losing the fence.
            AppendUserLog(Loc.T("Main_ResetKeysProtectFailedStartOver"));
            RefreshAccountStatus();
            return false;
        }
        try
        {
            // A failed clear is logged and swallowed. The method still returns true, so the caller
            // moves to onboarding.
            _auth.ClearAccountSession();
        }
        catch (Exception cleanupEx)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Fail("ACCOUNT", "teardown", "account session clear failed", cleanupEx);
            // The reset/delete already landed server-side, so this failure stays contained: leaving the
            // session files behind is retry-harmless, while a throw here would leave the onboarding screen stuck.
        }
        // Status is refreshed on this path as well as on the kept-session path above.
        RefreshAccountStatus();
        return true;
    }

    /// <summary>
    /// Clears every pending rename and nickname target, so the next open of the overlay starts
    /// empty.
    /// </summary>
    private void CloseRenameDeviceOverlayClicked(object? sender, RoutedEventArgs e)
    {
        RenameDeviceOverlay.IsVisible = false;
        _pendingRenameDeviceId = null;
        _pendingRenameDeviceName = null;
        _pendingNicknameContactUserId = null;
        RenameDeviceValidationText.IsVisible = false;
    }
}
