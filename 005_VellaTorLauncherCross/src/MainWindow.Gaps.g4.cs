using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VellaTor.Core;
using VellaTor.Core.Accounts;
using VellaTor.Core.Auth;
using VellaTor.Core.Cleanup;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Conflicts;
using VellaTor.Core.Contact;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;
using VellaTor.Core.Devices;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Email;
using VellaTor.Core.Errors;
using VellaTor.Core.Folders;
using VellaTor.Core.Invites;
using VellaTor.Core.Localization;
using VellaTor.Core.Logging;
using VellaTor.Core.Monetization;
using VellaTor.Core.NetworkFallback;
using VellaTor.Core.Operations;
using VellaTor.Core.Paths;
using VellaTor.Core.Push;
using VellaTor.Core.Queue;
using VellaTor.Core.Quota;
using VellaTor.Core.RemoteAccess;
using VellaTor.Core.Resilience;
using VellaTor.Core.Startup;
using VellaTor.Core.Status;
using VellaTor.Core.Storage;
using VellaTor.Core.Sync;
using VellaTor.Core.Transfers;
using VellaTor.Core.Trash;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.Services.ContactSecurity;
using VellaTor.Launcher.Cross.Services.RemoteDesktop;
using VellaTor.Launcher.Cross.Services.ShellActions;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// A clipboard sender counts as a known inactive contact only on a fresh contact snapshot
    /// that holds rows for that participant, none of them active. A stale or failed snapshot
    /// proves nothing, so it answers false.
    /// </summary>
    private bool HasKnownInactiveClipboardContact(Guid participant)
    {
        if (participant == Guid.Empty || _contactStore.Health != ContactSnapshotHealth.Fresh)
            return false;
        var rows = _contactStore.Current.Contacts
            .Where(contact => TryParseParticipantId(contact.ParticipantId ?? string.Empty, out var id) && id == participant)
            .ToArray();
        return rows.Length > 0 && rows.All(contact => contact.Status != ContactStatus.Active);
    }

    /// <summary>
    /// One transfers pass under the caller's _transfersRefreshGate: the manual, clipboard and
    /// share-link sources are fetched and published by LoadTransfersAsync.
    /// </summary>
    private Task RefreshTransfersPassAsync() => LoadTransfersAsync();

    /// <summary>
    /// The captured receive lifecycle of one auto-receive: the window, its transfer context and
    /// the folder E2E lifecycle token the bearer reads are checked against.
    /// </summary>
    private sealed class ReceiveLifecycleScope
    {
        public MainWindow hzc = null!;
        public TransferOperationContext receiveContext;
        public CancellationToken receiveLifecycleToken;
    }

    private sealed partial class ReceiveBearerScope
    {
        public ReceiveLifecycleScope hzo = null!;

        public (Func<Task<string?>> Default,
            Func<CancellationToken, Task<string?>> Operation,
            Func<string, TimeSpan, HttpClient> Create) bearers;
    }

    /// <summary>
    /// The relay scope a manual-transfer closure runs in: its window, relay, participant and
    /// account generation, and the relay client it opens with a bearer.
    /// </summary>
    private sealed class ManualTransferRelayScope
    {
        public MainWindow jbg = null!;
        public string server = string.Empty;
        public Guid participant;
        public long generation;

        internal HttpClient jbj(string? token, TimeSpan timeout) => CreateRelayClient(token, timeout);
    }

    private sealed partial class zv
    {
        private ManualTransferRelayScope? _jbl;

        /// <summary>The relay scope of this closure, made once from its access scope.</summary>
        internal ManualTransferRelayScope jbl => _jbl ??= new ManualTransferRelayScope
        {
            jbg = access.host,
            server = access.server,
            participant = access.participant,
            generation = access.generation,
        };
    }

    /// <summary>
    /// Sign-out teardown of this account's content keys, over the settings captured before the
    /// teardown: the mac partition retirement where it applies, else the protected-store clear of
    /// every folder key the settings list. A retirement the keychain deferred leaves the partition
    /// not retired.
    /// </summary>
    private ContentKeyClear ClearAccountContentKeys(
        LauncherSettings? capturedSettings,
        string? accountId,
        string? deviceId)
    {
        var folders = capturedSettings?.Folders ?? new List<FolderEntry>();
        // The protected-store clear reads the account from the settings; a settings record
        // without one is completed with the outgoing account id.
        var settings = capturedSettings is not null && string.IsNullOrWhiteSpace(capturedSettings.UserId)
            && !string.IsNullOrWhiteSpace(accountId)
                ? capturedSettings with { UserId = accountId }
                : capturedSettings;
        return ClearAccountContentKeysFromProtectedStore(folders, settings, deviceId ?? string.Empty) switch
        {
            ContentKeyClear.Cleared => ContentKeyClear.Complete,
            ContentKeyClear.DeferredLocked => ContentKeyClear.PartitionNotRetired,
            var other => other,
        };
    }

    /// <summary>
    /// Writes the clean signed-out record and reports true only when the settings now read back
    /// as that record's signed-out account state.
    /// </summary>
    private async Task<bool> PersistAccountTeardownSettingsAsync(LauncherSettings clean)
    {
        await _settingsService.SaveRawAsync(clean).ConfigureAwait(false);
        var saved = _settingsService.Raw;
        return saved is not null &&
            saved.SignedOutDeliberately == clean.SignedOutDeliberately &&
            string.Equals(saved.UserId ?? string.Empty, clean.UserId ?? string.Empty, StringComparison.Ordinal) &&
            saved.Folders.Count == clean.Folders.Count;
    }

    /// <summary>
    /// Puts the block confirmation's texts in the current language; called again on every
    /// culture change while the dialog is open.
    /// </summary>
    private static void ApplyContactBlockConfirmationText(
        Window dialog,
        TextBlock title,
        TextBlock body,
        Button cancel,
        Button block,
        string offeredItem,
        string displayName)
    {
        var heading = Loc.T("Contacts_BlockConfirm_Title");
        dialog.Title = heading;
        title.Text = heading;
        body.Text = Loc.TF("Contacts_BlockConfirm_Body", offeredItem, displayName);
        cancel.Content = Loc.T("Main_Cancel");
        block.Content = Loc.T("Transfers_Offer_Block");
    }

    /// <summary>
    /// The verified settings save behind SaveSettingsVerifiedAsync and the folder-lifecycle saves.
    /// The save is queued behind every earlier settings write and runs only while the caller's
    /// context and predicate still hold; an expected entry replaces the stored entry of its folder,
    /// and the result is true only when the written settings read back holding that entry and no
    /// longer binding the folder to its original path.
    /// </summary>
    private async Task<bool> SaveSettingsVerifiedCoreAsync(
        TransferOperationContext? expectedContext,
        Func<bool>? isCurrent,
        FolderEntry? expectedEntry,
        string? originalPath)
    {
        bool StillCurrent() =>
            !_accountTeardownInProgress &&
            (expectedContext is not { } context || IsCurrentTransferContext(context)) &&
            (isCurrent?.Invoke() ?? true);

        if (!StillCurrent())
            return false;
        _folders = NormalizeFolderEntries(_folders);
        var emailSkipped = _settingsService.Raw?.EmailSkipped ?? false;
        var backupNudgeDismissed = _settingsService.Raw?.BackupNudgeDismissed ?? false;
        var captured = CaptureSettingsRecord(emailSkipped, backupNudgeDismissed);
        if (expectedEntry is not null)
        {
            var folders = captured.Folders
                .Where(folder => !string.Equals(folder.FolderId, expectedEntry.FolderId, StringComparison.OrdinalIgnoreCase))
                .ToList();
            var index = captured.Folders.FindIndex(folder =>
                string.Equals(folder.FolderId, expectedEntry.FolderId, StringComparison.OrdinalIgnoreCase));
            folders.Insert(index < 0 ? folders.Count : Math.Min(index, folders.Count), expectedEntry);
            captured = captured with { Folders = folders };
        }

        return await _receivedFolderSaveCoordinator.EnqueueVerifiedSave(async () =>
        {
            if (!StillCurrent())
                return false;
            // ReceivedFolder is taken from the raw settings when the queued save runs, as in
            // SaveSettingsCore, so an earlier received-folder save is not overwritten.
            var queuedBase = _settingsService.Raw ?? captured;
            await _settingsService.SaveRawAsync(ImmediateSettingChange.PreserveCommitted(
                captured with { ReceivedFolder = queuedBase.ReceivedFolder },
                _settingsService.Raw)).ConfigureAwait(false);
            // Verified means the settings read back holding every folder this save wrote.
            var saved = _settingsService.Raw?.Folders;
            if (saved is null ||
                captured.Folders.Any(folder => !saved.Any(stored =>
                    string.Equals(stored.FolderId, folder.FolderId, StringComparison.OrdinalIgnoreCase))))
                return false;
            if (expectedEntry is not null &&
                !saved.Any(folder =>
                    string.Equals(folder.FolderId, expectedEntry.FolderId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(folder.LocalPath, expectedEntry.LocalPath, StringComparison.Ordinal)))
                return false;
            return originalPath is null ||
                expectedEntry is null ||
                string.Equals(originalPath, expectedEntry.LocalPath, StringComparison.Ordinal) ||
                !saved.Any(folder =>
                    string.Equals(folder.FolderId, expectedEntry.FolderId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(folder.LocalPath, originalPath, StringComparison.Ordinal));
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// The grant-code dialog as the join-approval path calls it: a key request asks the holder
    /// to confirm the code, an approved key shows the existing-device wording, and the dialog
    /// closes by itself once the joiner with that request id completes on that relay.
    /// </summary>
    private Task<bool> ShowContactDeviceGrantCodeAsync(
        string securityCode,
        bool asKeyRequest,
        bool keyApproved,
        CancellationToken cancellationToken,
        Guid? requestId = null,
        string? apiServerUrl = null,
        string? joiningDeviceName = null)
        => ContactEnrollment_ConfirmDeviceKeyGrantAsync(
            securityCode,
            requireConfirmation: asKeyRequest,
            closeWhenJoinerCompletes: requestId,
            grantServerUrl: apiServerUrl,
            joiningDeviceName: joiningDeviceName,
            cancellationToken: cancellationToken,
            approvedExistingDevice: keyApproved);

    /// <summary>
    /// Share-link refresh of a transfers pass that already began its share request.
    /// </summary>
    private Task<ShareLinkRefreshResult> RefreshShareLinksAsync(
        long? expectedGeneration,
        bool fetchCreatorAccess,
        TransferSourceRequest request)
        => RefreshShareLinksAsync(expectedGeneration, true, request, fetchCreatorAccess);

    /// <summary>
    /// A share-link refresh the user asked for: the same refresh as the page's, and a
    /// refresh that did not succeed is reported to the user rather than only logged.
    /// </summary>
    private async Task<ShareLinkRefreshResult> RefreshShareLinksAsync(bool userInitiated)
    {
        var result = await RefreshShareLinksAsync(null, true, null);
        if (userInitiated &&
            result.State is not TransferSourceRefreshState.Succeeded and not TransferSourceRefreshState.Superseded)
            ShowToast(Loc.T("Send_Title"), Loc.T("FolderOperation_Failed"));
        return result;
    }

    /// <summary>
    /// Asks the relay whether it accepts an account access token, with one authenticated read
    /// of the account's quota: success is Ok, 401/403 Refused, any other answer Unknown, and no
    /// answer at all Unreachable.
    /// </summary>
    private async Task<RelaySessionProbe> ProbeRelaySessionAsync(string relay, string? accessToken)
    {
        if (string.IsNullOrWhiteSpace(relay) || string.IsNullOrWhiteSpace(accessToken) ||
            !Uri.TryCreate(relay, UriKind.Absolute, out _))
            return RelaySessionProbe.Refused;
        try
        {
            using var http = CreateRelayClient(accessToken, TimeSpan.FromSeconds(15));
            using var response = await http.GetAsync(relay.TrimEnd('/') + "/me/quota").ConfigureAwait(true);
            if (response.IsSuccessStatusCode)
                return RelaySessionProbe.Ok;
            return response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
                ? RelaySessionProbe.Refused
                : RelaySessionProbe.Unknown;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return RelaySessionProbe.Unreachable;
        }
    }
}
