/*
 * Tears down the signed-in account on this device and shows the confirmation prompts used around
 * contacts, device joining and leaving folders. TearDownLocalAccountAsync stops sync, remote
 * access and clipboard work, clears content keys off the UI thread, purges key material and then
 * saves clean settings through the save coordinator. It returns the items whose removal could not
 * be verified. The confirmation methods each wait for the user's answer: a modal window, an
 * in-window panel completed through a shared TaskCompletionSource field, or a separate dialog
 * class. ResumeJoinAfterCancellationApprovalWon turns a won cancellation approval back into the
 * normal pending-join resume path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Unicode;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Data;
using Avalonia.Interactivity; // RoutedEventArgs
using Avalonia.Input.Platform;
using Microsoft.Win32;
using QRCoder;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Diagnostics;
using Sentry;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Outcomes of ClearAccountContentKeys. TearDownLocalAccountAsync branches only on Complete,
    /// Unverified and PartitionNotRetired. Cleared and DeferredLocked trigger none of its follow-up
    /// steps.
    /// </summary>
    private enum ContentKeyClear
    {
        Complete,
        Cleared,
        Unverified,
        PartitionNotRetired,
        DeferredLocked,
    }

    /// <summary>
    /// Prefers the in-memory pending join over the stored one. It fails with a status message only
    /// when neither is available. If the approval flag is not set, it returns without any message.
    /// </summary>
    private async void ResumeJoinAfterCancellationApprovalWon()
    {
        var (loadStatus, storedJoin) = PendingJoinStore.LoadForCancellation();
        if (_volatilePendingJoin is null && loadStatus != PendingJoinStore.CancellationLoadStatus.Ready)
        {
            WaitingForApprovalStatusText.Text = Loc.T("Main_JoinCancelFailed");
            return;
        }

        // When _volatilePendingJoin is set, storedJoin is not used, so a non-Ready load status
        // does not matter in that case.
        var pending = _volatilePendingJoin ?? storedJoin;
        if (!_joinCancellationApprovalWon)
        {
            return;
        }

        // Both cancellation flags are persisted as cleared before any in-memory state changes. If
        // the save fails, _joinCancellationApprovalWon stays true and the button stays as it was.
        if (!PendingJoinStore.Save(pending with { CancellationRequested = false, CancellationApprovalWon = false }))
        {
            WaitingForApprovalStatusText.Text = Loc.T("Main_JoinCancelFailed");
            return;
        }

        _joinCancellationApprovalWon = false;
        WaitingForApprovalCompleteJoinButton.IsVisible = false;
        await ResumePendingJoinIfAnyAsync();
    }

    /// <summary>
    /// Returns human-readable names of whatever could not be verified as removed; an empty list
    /// means full cleanup. It throws AccountKeyCustodyNotClearedException if legacy key ownership
    /// cannot be secured. It throws IOException if the clean settings fail to save on both
    /// attempts.
    /// </summary>
    private async Task<IReadOnlyList<string>> TearDownLocalAccountAsync()
    {
        var residual = new List<string>();
        _accountTeardownInProgress = true;
        AdvanceAccountGeneration();
        CancelContactClipboardOperations();

        // Uses the verified id first, then the stored session's owner. The result may be null, and
        // later steps check it with IsNullOrWhiteSpace.
        var outgoingAccountId = (_verifiedUserId ?? _auth.ReadAccountSession()?.OwnerUserId)?.Trim();
        var outgoingDeviceId = _deviceId?.Trim();
        RetireSessionEndedByServerAction(outgoingAccountId, outgoingDeviceId);
        RecordResetClearBeforeTeardown(outgoingAccountId);
        if (!ClearAccountRemoteDesktopCredential(outgoingAccountId, outgoingDeviceId))
        {
            residual.Add("Remote Desktop credential");
        }

        DisposeManagedRemoteDesktop();
        // A snapshot is taken before the runner forgets its folders. It drives the per-folder
        // wipe, the parked bindings and the logged count.
        var folders = _folders.ToList();
        _folderRunner.StopProcesses(false);
        _folderRunner.ForgetAll();
        _clipboardSync.Disable();
        // The |= keeps a notice already owed from an earlier teardown while adding whether sync
        // was on now.
        _clipboardOffForNextAccountNotice |= ClipboardSyncCheckBox.IsChecked.GetValueOrDefault();
        ClipboardSyncCheckBox.IsChecked = false;
        _remoteAccess.StopAllTunnels();
        _remoteAccess.Stop();
        _remoteAccessEnabled = false;
        _deviceRefreshTimer.Stop();

        foreach (var folder in folders)
        {
            _auth.ClearFolderAuthSessions(folder.LocalPath);
            WipeFolderLocalState(folder.LocalPath);
        }

        // Raw is read on the UI thread before Task.Run, so the background clear works from the
        // settings as they stood at this point.
        var capturedSettings = _settingsService.Raw;
        var keyClear = await Task.Run(() => ClearAccountContentKeys(capturedSettings, outgoingAccountId, outgoingDeviceId));
        // PartitionNotRetired skips both branches below. It neither records a deferred key clear
        // nor forgets one.
        if (keyClear == ContentKeyClear.PartitionNotRetired)
        {
            residual.Add("account keychain partition");
            AppendUserLog(Loc.T("Main_ResetKeychainPartitionPending"));
            Telemetry.CaptureNotice(
                "macOS keychain partition retirement deferred; the next account rebinds to its own partition",
                "account-teardown",
                new[] { "mac-partition-retire-deferred" });
            RecordOwedMacPartitionRetirement(outgoingAccountId, outgoingDeviceId);
        }

        // Unverified records a deferred clear for later. Complete drops any earlier deferred
        // clear, but only when an account id is known.
        if (keyClear == ContentKeyClear.Unverified)
        {
            residual.Add("account encryption keys");
            RecordDeferredAccountKeyResetClear(outgoingAccountId);
        }
        else if (keyClear == ContentKeyClear.Complete && !string.IsNullOrWhiteSpace(outgoingAccountId))
        {
            _folderKeyStore?.ForgetDeferredResetClear(outgoingAccountId);
        }

        // The purge is handed to the store as a delegate, and the store returns the report.
        // Removed, Retained and Failed in that report are handled separately below.
        var report = await _contactClipboardSecurityStore.ResetAndPurgeAsync(
            () => AccountKeyMaterialTeardown.Purge(LauncherRuntimeOptions.GetVellaTorPath()));
        if (report.Removed.Count > 0)
        {
            AppendUserLog("Removed the previous account's keys: " + string.Join(", ", report.Removed) + ".");
        }

        if (report.Retained is { Count: > 0 })
        {
            AppendUserLog(Loc.T("Main_ResetKeysRetainedNote"));
        }

        foreach (var failed in report.Failed)
        {
            AppendUserLog("Could not remove previous account key material: " + failed + ".");
            Telemetry.CaptureNotice(
                "account key material left on disk after teardown (" + failed + ")",
                "account-teardown",
                new[] { "account-key-material-purge-failed" });
        }

        // However many paths failed, they add only one residual entry.
        if (report.Failed.Count > 0)
        {
            residual.Add("account key material");
        }

        // This check comes before ClearAccountSession, so a failure here throws while the account
        // session is still stored.
        if (!SecureOutgoingLegacyKeyOwner("teardown"))
        {
            throw new AccountKeyCustodyNotClearedException("Could not verify ownership of legacy account keys.");
        }

        _syncStoppedByUser = false;
        _syncStopping = false;
        _auth.ClearAccountSession();
        if (residual.Count > 0)
        {
            AppendUserLog("Local cleanup could not verify removal of: " + string.Join(", ", residual) + ".");
        }

        _folders.Clear();
        // Folders are parked under the outgoing account id. When that id is blank, the user id
        // saved in settings is used instead.
        _signedOutFolderBindings = AccountTeardownSettings.ParkDeletedAccountFolders(
            _signedOutFolderBindings,
            string.IsNullOrWhiteSpace(outgoingAccountId) ? _settingsService.Raw?.UserId : outgoingAccountId,
            folders);
        _remoteDesktopPreferences.Clear();
        _contactsFolderId = null;
        _settingsView.ClearToken();
        _verifiedUserId = null;
        ForgetDeliveryReceiptsForAccountChange();
        _accountEmail = null;
        _lastDeviceLinkMint = null;
        _lastAccountLinkInvite = null;
        _signedOutDeliberately = true;

        // Used only when no settings were ever loaded. Its fields are positional, so their order
        // must match the LauncherSettings constructor.
        var settings = _settingsService.Raw ?? new LauncherSettings(
            string.Empty, string.Empty, 3, string.Empty, false, _deviceId ?? string.Empty, null,
            new List<FolderEntry>(), null, null, null, false, null, null, false, null, false, false, true,
            null, null, null, 0L, null, true, null, null, false, null, null, null, 0L);
        // The parked bindings are written into the base settings first, so the saved clean state
        // keeps them.
        var clean = AccountTeardownSettings.Create(
            settings with { SignedOutFolderBindings = _signedOutFolderBindings.ToList() },
            (ServerUrlTextBox.Text ?? string.Empty).Trim(),
            _deviceId ?? string.Empty,
            _deviceName,
            outgoingAccountId);

        // The save is tried twice. Everything below, including clearing
        // _accountTeardownInProgress, runs only once a save has been verified.
        if (!await _receivedFolderSaveCoordinator.EnqueueVerifiedSave(() => PersistAccountTeardownSettingsAsync(clean)))
        {
            if (!await _receivedFolderSaveCoordinator.EnqueueVerifiedSave(() => PersistAccountTeardownSettingsAsync(clean)))
            {
                throw new IOException("Could not persist clean local account state.");
            }
        }

        ForgetClipboardSwitchForAccountChange(false);
        ClearDeviceRoster();
        RefreshFolderViewModels();
        _accountTeardownInProgress = false;
        RefreshSettingsAfterAccountTeardown();
        DiagLog.Ok("ACCOUNT", $"local teardown persisted folders={folders.Count} files=untouched residual={residual.Count}");
        return residual;
    }

    /// <summary>
    /// Returns false without showing anything if a block confirmation is already open or the window
    /// is closing. Otherwise it resolves true only when the block button closes the dialog.
    /// </summary>
    private async Task<bool> ConfirmContactBlockAsync(string offeredItem, string displayName)
    {
        if (_contactBlockConfirmationOpen || _isClosing)
        {
            return false;
        }

        _contactBlockConfirmationOpen = true;
        try
        {
            // SizeToContent.Height lets the wrapped text set the height while the width stays
            // fixed at 460.
            var dialog = new Window
            {
                Width = 460,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            AutomationProperties.SetAutomationId(dialog, "ContactBlockConfirmation");
            dialog.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Ink2Brush"));

            var title = new TextBlock { FontSize = 18, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap };
            var body = new TextBlock { Name = "ContactBlockConfirmationBody", TextWrapping = TextWrapping.Wrap };
            title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg0Brush"));
            body.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg0Brush"));

            var cancel = new Button();
            var block = new Button();
            block.Classes.Add("danger");
            AutomationProperties.SetAutomationId(cancel, "CancelContactBlock");
            AutomationProperties.SetAutomationId(block, "ConfirmContactBlock");

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 10,
            };
            buttons.Children.Add(cancel);
            buttons.Children.Add(block);

            var content = new StackPanel { Margin = new Thickness(22), Spacing = 16 };
            content.Children.Add(title);
            content.Children.Add(body);
            content.Children.Add(buttons);
            dialog.Content = content;

            // Text is applied once before showing and again on every culture change while the
            // dialog is open.
            void Localize() => ApplyContactBlockConfirmationText(dialog, title, body, cancel, block, offeredItem, displayName);
            void OnCancel(object? sender, RoutedEventArgs e) => dialog.Close(false);
            void OnBlock(object? sender, RoutedEventArgs e) => dialog.Close(true);
            // Focus starts on the cancel button rather than the destructive one.
            void OnOpened(object? sender, EventArgs e) => cancel.Focus();

            cancel.Click += OnCancel;
            block.Click += OnBlock;
            // Escape is bound to the cancel button, so dismissing with the keyboard resolves the
            // same way as Cancel.
            EscapeDismiss.Bind(dialog, cancel);
            dialog.Opened += OnOpened;
            Localize();
            Loc.Instance.CultureChanged += Localize;
            try
            {
                return await dialog.ShowDialog<bool>(this);
            }
            finally
            {
                // Unsubscribing after the dialog closes stops culture changes from reaching a
                // closed dialog.
                Loc.Instance.CultureChanged -= Localize;
            }
        }
        finally
        {
            // The outer finally clears the guard even if building or showing the dialog throws.
            _contactBlockConfirmationOpen = false;
        }
    }

    /// <summary>
    /// Shows the code in the waiting panel and waits for _joiningCodeConfirmation to be completed
    /// elsewhere. Cancellation makes the await throw instead of returning false.
    /// </summary>
    private async Task<bool> ConfirmJoiningCodeAsync(string securityCode, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Any earlier pending confirmation is reset before the new completion source replaces it.
        ResetJoiningCodeConfirmation();
        // RunContinuationsAsynchronously keeps the code that completes the task from running this
        // method's continuation inline.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _joiningCodeConfirmation = completion;
        JoiningCodeConfirmationText.Text = securityCode;
        JoiningCodeConfirmationPanel.IsVisible = true;
        WaitingForApprovalTitleText.Text = Loc.T("ContactDeviceGrant_CompareTitle");
        WaitingForApprovalBodyText.IsVisible = false;
        WaitingForApprovalFingerprintPanel.IsVisible = false;
        ClearWaitingForApprovalHint();
        WaitingForApprovalStatusText.Text = Loc.T("Main_JoiningCodeConfirmationNeeded");
        WaitingForApprovalCancelButton.Content = Loc.T("Main_Cancel");
        JoiningCodeMatchesButton.Focus(NavigationMethod.Unspecified, KeyModifiers.None);

        using (cancellationToken.Register(() => completion.TrySetCanceled()))
        {
            try
            {
                return await completion.Task;
            }
            finally
            {
                // The reset runs only if this call still owns the field, so a newer confirmation
                // started meanwhile is left intact.
                if (_joiningCodeConfirmation == completion)
                {
                    ResetJoiningCodeConfirmation();
                }
            }
        }
    }

    /// <summary>
    /// Looks up the folder case-insensitively among contact folders and the folder view models.
    /// Each shown field prefers the contact store's value, then the view model's. The name finally
    /// falls back to the raw id, and the owner and path fall back to empty.
    /// </summary>
    private async Task<bool> ConfirmLeaveFolderAsync(string folderId)
    {
        var access = _contactStore.Current.Folders.FirstOrDefault(folder =>
            string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        var viewModel = _folderViewModels.FirstOrDefault(folder =>
            string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));

        var folderName = access?.DisplayName ?? viewModel?.DisplayName ?? folderId;
        var ownerName = access?.OwnerDisplayName ?? viewModel?.OwnerDisplayName ?? string.Empty;
        var localPath = access?.LocalPath ?? viewModel?.LocalPath ?? string.Empty;

        var dialog = new LeaveFolderConfirmationDialog(folderName, ownerName, localPath);
        await dialog.ShowDialog(this).ConfigureAwait(true);
        // Confirmed is read after the dialog closes, so the result depends on how the dialog set
        // it before closing.
        return dialog.Confirmed;
    }
}
