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
        public MainWindow owner = null!;
        public TransferOperationContext receiveContext;
        public CancellationToken receiveLifecycleToken;
    }

    private sealed partial class ReceiveBearerScope
    {
        public ReceiveLifecycleScope lifecycle = null!;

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
        public MainWindow host = null!;
        public string server = string.Empty;
        public Guid participant;
        public long generation;

        internal HttpClient OpenClient(string? token, TimeSpan timeout) => CreateRelayClient(token, timeout);
    }

    private sealed partial class ManualTransferKeyScope
    {
        private ManualTransferRelayScope? _relayScope;

        /// <summary>The relay scope of this closure, made once from its access scope.</summary>
        internal ManualTransferRelayScope RelayScope => _relayScope ??= new ManualTransferRelayScope
        {
            host = access.host,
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
    /// Share-link refresh of a transfers pass that already began its share request. The pass's
    /// generation is the window's transfers-refresh generation, which the pass checks around this
    /// call; the refresh's own expected generation is the account's (AuthTokenService), so it is
    /// not passed on, and the begun request alone tells whether a newer pass took over.
    /// </summary>
    private Task<ShareLinkRefreshResult> RefreshShareLinksAsync(
        long? transfersGeneration,
        bool fetchCreatorAccess,
        TransferSourceRequest request)
        => RefreshShareLinksAsync(null, true, request, fetchCreatorAccess);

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

    /// <summary>
    /// The account bearer a presence poll reads the roster with: the account token the auth
    /// service holds for its own relay, or null when it holds none.
    /// </summary>
    private static string? ResolveBearerToken(AuthTokenService auth)
    {
        var relay = RelayEndpointResolver.ResolveApiBaseUrl(auth.ServerUrl);
        var token = auth.GetAccountAccessTokenForRelay(relay);
        return string.IsNullOrWhiteSpace(token) ? null : token;
    }

    /// <summary>
    /// The user id this device knows for a relay: the owner of the account session when that
    /// session belongs to the relay, else the user id stored in settings for the same server.
    /// </summary>
    private string? ReadKnownUserId(string server)
    {
        var session = _auth.ReadAccountSession();
        if (session is not null && !string.IsNullOrWhiteSpace(session.OwnerUserId) &&
            _auth.SessionAllowsRelay(session, server))
            return session.OwnerUserId.Trim();
        var settings = _settingsService.Raw;
        return settings is not null && !string.IsNullOrWhiteSpace(settings.UserId) &&
            string.Equals(
                RelayEndpointResolver.ResolveApiBaseUrl((settings.ServerUrl ?? string.Empty).Trim().TrimEnd('/')),
                server,
                StringComparison.OrdinalIgnoreCase)
            ? settings.UserId.Trim()
            : null;
    }

    /// <summary>The unexpired token the folder's agent holds for this relay; empty otherwise.</summary>
    private string ReadFolderAccessToken(string server, string folderPath) =>
        _auth.GetFolderAccessTokenForRelay(folderPath, server);

    /// <summary>
    /// Builds the folder-key handoff step of an agent start: for every folder handed in, while the
    /// account generation and the start request are still current and the caller's predicate
    /// holds, the verified folder key is written where the folder's agent reads it. A folder
    /// without a readable key is skipped; its agent waits for the key through folder-key
    /// maintenance.
    /// </summary>
    private Action<IReadOnlyList<FolderEntry>> PrepareStartupFolderKeyHandoffs(
        long generation,
        string? ownerUserId,
        string? deviceId,
        string serverUrl,
        long? startEpoch,
        Func<FolderEntry, bool>? isFolderCurrent = null)
    {
        bool IsCurrent() =>
            !_isClosing &&
            _accountGeneration.IsCurrent(generation) &&
            (startEpoch is not { } epoch || Volatile.Read(ref _agentStartRequestEpoch) == epoch);

        return folders =>
        {
            foreach (var folder in folders)
            {
                if (!IsCurrent()) return;
                if (isFolderCurrent is not null && !isFolderCurrent(folder)) continue;
                var folderId = (folder.FolderId ?? string.Empty).Trim();
                if (folderId.Length == 0) continue;
                var store = _folderKeyStore ??= FolderKeyStore.Create();
                var read = store.ReadFolderKey(folderId);
                if (read.State != SecureStoreState.Found || read.Value is null)
                {
                    if (read.IsFailure &&
                        !store.IsFolderRecipientPending(ownerUserId ?? string.Empty, serverUrl, deviceId ?? string.Empty, folderId))
                        DiagLog.Warn("E2E", $"startup key handoff skipped for {folderId}: protected store {read.State}");
                    continue;
                }
                if (!IsCurrent()) return;
                try
                {
                    WriteGlobalFolderKeyHandoff(folderId, read.Value);
                }
                catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
                {
                    DiagLog.Warn("E2E", $"startup key handoff failed for {folderId}: {ex.GetType().Name}");
                }
            }
        };
    }

    /// <summary>
    /// Read states of the folder-key store under the names the E2E enable pass compares: a
    /// legacy record the store normalized reads back as Corrupt in the current format.
    /// </summary>
    private static class SecureStoreReadState
    {
        internal const SecureStoreState LegacyNormalized = SecureStoreState.Corrupt;
    }

    // The folder E2E work of the current account: its relay, its account bearer, the folder-key
    // maintenance cancellation and the device-key publication binding it runs under.
    private string serverUrl => RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl);

    private string accessToken => _auth.GetAccountAccessTokenForRelay(serverUrl);

    private CancellationToken cancellationToken => _folderKeyMaintenanceCts.Token;

    private DeviceE2ePublicationBinding publicationBinding => CaptureDeviceE2ePublicationBinding();

    /// <summary>
    /// The folder E2E work may go on while the window is open, folder-key maintenance is not
    /// cancelled and the device-key publication binding is still the current one.
    /// </summary>
    private bool CurrentWork() =>
        !_isClosing &&
        !cancellationToken.IsCancellationRequested &&
        IsPublicationBindingCurrent(publicationBinding);

    /// <summary>
    /// The history row of one file received into this account's Received folder. The saved time
    /// is read as UTC, an unreadable one sorting last; the row opens the saved copy only while a
    /// saved receipt's file is still on disk and shows the missing-copy note otherwise.
    /// </summary>
    private TransferViewModel BuildReceivedTransferRow(ReceivedTransferRecord record)
    {
        var savedAt = DateTimeOffset.TryParse(
            record.SavedAtUtc,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out var parsed)
            ? parsed
            : DateTimeOffset.MinValue;
        var (path, missing) = ReceivedRowFile(record);
        return new TransferViewModel
        {
            Id = record.Id,
            FileName = record.FileName,
            Direction = TransferDirection.Received,
            ContentKind = TransferContentKind.File,
            DeviceName = record.SenderDeviceName,
            SizeBytes = record.SizeBytes,
            SizeText = LauncherHelpers.FormatSize(record.SizeBytes),
            CreatedAtUtc = savedAt,
            TimeAgo = LauncherHelpers.FormatTimeAgo(savedAt),
            Status = "received",
            LocalPath = path,
            LocalFileMissing = missing,
            NoteText = record.NoteText,
        };
    }

    /// <summary>
    /// Loads the preview of one clipboard history row for the transfer context it was published
    /// under: the account's own clipboard event from the relay, or an accepted contact item from
    /// this device's encrypted history content. A row of a context that is no longer current, or
    /// without readable content, previews as unavailable.
    /// </summary>
    private async Task<ClipboardHistoryPreview> LoadClipboardHistoryAsync(
        ClipboardHistorySource source,
        TransferOperationContext context,
        CancellationToken cancellationToken)
    {
        if (!IsCurrentTransferContext(context))
            return ClipboardHistoryPreview.Unavailable();
        switch (source)
        {
            case ClipboardHistorySource.OwnEvent own when own.EventId > 0:
                return await _clipboardSync.ReadHistoryPreviewAsync(own.EventId, cancellationToken).ConfigureAwait(true);
            case ClipboardHistorySource.AcceptedContact accepted when accepted.Record.HasLocalContent:
                var now = ContactClipboardNowUnixMs();
                using (var bundle = await Task.Run(() =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return _contactClipboardHistory.ReadContent(context, accepted.Record.Participant, accepted.Record, now);
                }, cancellationToken).ConfigureAwait(true))
                {
                    return bundle is null || !IsCurrentTransferContext(context)
                        ? ClipboardHistoryPreview.Unavailable()
                        : ClipboardHistoryPreview.FromBundle(bundle);
                }
            default:
                return ClipboardHistoryPreview.Unavailable();
        }
    }

    /// <summary>
    /// Applies one batch-history source's refresh attempt to its snapshot under the captured
    /// context. A page that was read replaces the rows; the attempt's state is then recorded
    /// (states other than Succeeded keep the rows). False when the snapshot refused the attempt
    /// as belonging to another owner or an older request.
    /// </summary>
    private static bool ApplyBatchHistoryRefreshAttempt(
        TransferSourceSnapshot<TransferViewModel> source,
        TransferSourceRequest request,
        TransferSourceRefreshState state,
        List<TransferViewModel> rows,
        bool pageRead,
        ref TransferOperationContext current)
    {
        if (state == TransferSourceRefreshState.Succeeded)
            return source.TryCommit(request, current, state, pageRead ? rows : source.RowsFor(current));
        if (pageRead && !source.TryCommit(request, current, TransferSourceRefreshState.Succeeded, rows))
            return false;
        return source.TryCommit(request, current, state);
    }

    /// <summary>
    /// Grants the joining device this account's contact-clipboard custody as part of approving
    /// its join request, under this device's own key: a grant stuck behind an earlier prepared
    /// grant is recovered first (its code shown once), and a retry after a refused protected
    /// store retries that store before approving again. An unbound (membership) request needs no
    /// grant and answers NoGrantNeeded. Any step that cannot run answers Failed
    /// with its cause; nothing is granted then.
    /// </summary>
    private async Task<ContactClipboardDeviceGrantOutcome> ApproveJoinWithContactCustodyAsync(
        PendingJoinRequest request,
        string comparedJoiningDeviceCode,
        string serverUrl,
        string? accessToken,
        CancellationToken cancellationToken,
        bool retryProtectedStorage,
        bool isMembershipApproval)
    {
        static ContactClipboardDeviceGrantOutcome Failed(string cause) =>
            new(ContactClipboardDeviceGrantStatus.Failed, cause, FailureCause: cause);

        if (!Guid.TryParse(request.JoinRequestId, out var joinRequestId) || joinRequestId == Guid.Empty)
            return Failed("join_request_invalid");
        // An unbound request names a device the account does not hold yet, so no grant can name
        // it: the join approval alone admits it (its own key request follows once it is signed in).
        if (isMembershipApproval)
            return new(ContactClipboardDeviceGrantStatus.NoGrantNeeded);
        if (string.IsNullOrWhiteSpace(request.JoiningE2ePublicKey))
            return Failed("joining_device_key_missing");
        if (string.IsNullOrWhiteSpace(accessToken))
            return Failed("account_session_unavailable");
        var (coordinator, miss) = await TryCreateContactClipboardCoordinatorAsync(cancellationToken).ConfigureAwait(true);
        if (coordinator is null)
            return Failed("contact_clipboard_" + miss.ToString().ToLowerInvariant());

        async Task<IReadOnlyCollection<Guid>> ListPendingAsync(CancellationToken ct) =>
            await ListPendingJoinRequestIdsAsync(serverUrl, accessToken, ct).ConfigureAwait(true)
            ?? throw new InvalidOperationException("The pending join requests could not be listed.");

        Task ShowRecoveredCodeAsync(string code) =>
            ShowContactDeviceGrantCodeAsync(
                code,
                asKeyRequest: false,
                keyApproved: false,
                cancellationToken,
                requestId: null,
                apiServerUrl: serverUrl,
                joiningDeviceName: request.JoiningDeviceName);

        try
        {
            _folderKeyStore ??= FolderKeyStore.Create();
            using var grantingDevice = _folderKeyStore.GetOrCreateDeviceKeyPair();
            return retryProtectedStorage
                ? await coordinator.RetryProtectedStorageAndApproveAsync(
                    joinRequestId,
                    request.JoiningDeviceId,
                    request.JoiningE2ePublicKey,
                    comparedJoiningDeviceCode,
                    grantingDevice,
                    ListPendingAsync,
                    ShowRecoveredCodeAsync,
                    cancellationToken,
                    isMembershipApproval).ConfigureAwait(true)
                : await coordinator.ApproveJoiningDeviceRecoveringAsync(
                    joinRequestId,
                    request.JoiningDeviceId,
                    request.JoiningE2ePublicKey,
                    comparedJoiningDeviceCode,
                    grantingDevice,
                    ListPendingAsync,
                    ShowRecoveredCodeAsync,
                    cancellationToken,
                    isMembershipApproval).ConfigureAwait(true);
        }
        catch (InvalidOperationException ex)
        {
            DiagLog.Warn("JOIN", $"contact custody grant for joinRequest={request.JoinRequestId} not made: {ex.Message}");
            return Failed("grant_step_unavailable");
        }
    }

    /// <summary>
    /// An authenticated account refresh begun under <paramref name="generation"/> may still
    /// complete only while the window is open, the account generation, the typed relay address
    /// and the transfer context are unchanged, and the account session is unexpired and belongs
    /// to this context's device; the session is handed back then.
    /// </summary>
    private bool CanCompleteAuthenticatedAccountRefresh(
        long generation,
        string rawEndpoint,
        TransferOperationContext context,
        out AgentAuthSessionFile? currentSession)
    {
        currentSession = null;
        if (_isClosing ||
            !_accountGeneration.IsCurrent(generation) ||
            !string.Equals((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'), rawEndpoint, StringComparison.Ordinal) ||
            !IsCurrentTransferContext(context))
            return false;
        var session = _auth.ReadAccountSession();
        if (session is null ||
            string.IsNullOrWhiteSpace(session.AccessToken) ||
            session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow ||
            !string.Equals(session.DeviceId, context.DeviceId, StringComparison.Ordinal))
            return false;
        currentSession = session;
        return true;
    }

    /// <summary>
    /// Resumes the sync this launch found persisted (signed in, folders configured, not stopped by
    /// the user) once the upload ledger lets folder agents run. True when nothing is left to
    /// resume: sync runs or starts, the user stopped it, or there is nothing to start. False while
    /// the ledger still blocks the agents; with <paramref name="growLedgerOnBlock"/> the ledger is
    /// asked to check again so the next retry sees its fresh state.
    /// </summary>
    private async Task<bool> ResumePersistedSyncOnLaunchAsync(bool growLedgerOnBlock)
    {
        if (_isClosing || _syncStoppedByUser)
            return true;
        if (!IsSignedIn || _folders.Count == 0)
            return true;
        if (_folderRunner.IsRunning || _folderRunner.HasPendingStart)
            return true;
        if (UploadLedgerStartup.BlocksFolderAgents)
        {
            if (growLedgerOnBlock)
                await UploadLedgerStartup.RetryNow().ConfigureAwait(true);
            if (UploadLedgerStartup.BlocksFolderAgents || _isClosing)
                return false;
        }
        return await StartAllAgentsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// The Transfers row of one clipboard item this account sent to a contact. The relay's offer
    /// state becomes the sent-row status (taken or applied reads as delivered, recalled as
    /// withdrawn); a pending offer past its expiry, or older than <paramref name="windowMs"/>,
    /// reads as expired.
    /// </summary>
    private TransferViewModel ProjectContactClipboardOfferRow(
        ContactClipboardOfferDto offer,
        long nowUnixMs,
        long windowMs)
    {
        var created = checked((long)offer.CreatedAtUnixMs);
        var expires = Math.Min(checked((long)offer.ExpiresAtUnixMs), created + windowMs);
        var status = offer.State switch
        {
            "pending" => nowUnixMs >= expires ? "expired" : "pending",
            "claimed" or "applied" or "apply_unknown" or "acknowledged" => "downloaded",
            "recalled" => "withdrawn",
            "invalidated" or "invalidated_key" => "expired",
            var other => other,
        };
        var createdAt = DateTimeOffset.FromUnixTimeMilliseconds(created);
        return new TransferViewModel
        {
            Id = ContactClipboardRowId.ForOffer(offer.OfferId),
            Direction = TransferDirection.Sent,
            ContentKind = TransferContentKind.Clipboard,
            FileName = Loc.T("Transfers_Type_Clipboard"),
            DeviceName = LookupContactClipboardDisplayName(offer.ParsedRecipientId, string.Empty) ?? string.Empty,
            ClipboardEncrypted = true,
            ClipboardContentType = ContactClipboardOfferContentType(offer.Format),
            SizeBytes = offer.BundleLength,
            SizeText = LauncherHelpers.FormatSize(ContactClipboardContentBytes(offer.Format, offer.BundleLength)),
            CreatedAtUtc = createdAt,
            TimeAgo = LauncherHelpers.FormatTimeAgo(createdAt),
            ExpiresAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(expires).ToString("O"),
            Status = status,
        };
    }

    /// <summary>
    /// Reads the clipboard items contacts offered to this account and hands them to the known
    /// lifecycle refresh, for the transfer context and clipboard lifecycle current when it began.
    /// A relay without contact clipboard leaves the source NotSupported; an unreadable page marks
    /// it Failed and keeps the offers already shown.
    /// </summary>
    private async Task PollContactClipboardOffersAsync()
    {
        if (_isClosing || _signOutInProgress)
            return;
        var context = CaptureTransferContext();
        if (_contactClipboardCapability == false)
        {
            _contactClipboardIncomingState = TransferSourceRefreshState.NotSupported;
            return;
        }
        var lifecycle = CaptureContactClipboardLifecycle(out var generation);
        bool IsCurrent() =>
            !_isClosing &&
            IsCurrentContactClipboardLifecycle(lifecycle, generation) &&
            IsCurrentTransferContext(context);
        try
        {
            var (coordinator, miss) = await TryCreateContactClipboardCoordinatorAsync(lifecycle.Token).ConfigureAwait(true);
            if (!IsCurrent())
                return;
            if (coordinator is null)
            {
                _contactClipboardIncomingState = miss == ContactClipboardCoordinatorMiss.Unauthenticated
                    ? TransferSourceRefreshState.Unauthenticated
                    : TransferSourceRefreshState.Unavailable;
                PublishTransferProjection(context);
                return;
            }
            var page = await coordinator.ListIncomingAsync(lifecycle.Token).ConfigureAwait(true);
            if (!IsCurrent())
                return;
            // The page is read for this account's bound participant only.
            if (!page.Succeeded || string.IsNullOrWhiteSpace(_verifiedUserId) ||
                !TryGetOwnParticipant(_verifiedUserId, out var participant))
            {
                _contactClipboardIncomingState = TransferSourceRefreshState.Failed;
                PublishTransferProjection(context);
                return;
            }
            var selection = ContactClipboardOfferIsolation.Select(
                page.Value!,
                context.RelayBaseUrl,
                participant,
                incoming: true);
            _contactClipboardOffers.Clear();
            foreach (var offer in selection.Items)
                _contactClipboardOffers[offer.OfferId] = offer;
            _contactClipboardIncomingOwner = context;
            _contactClipboardIncomingState = selection.RejectedItems.Count == 0
                ? TransferSourceRefreshState.Loaded
                : TransferSourceRefreshState.Degraded;
            ReportContactClipboardMalformedOffers(selection, true);
            // Each listed offer is projected (apply journal, receipt, history) and gets its row or
            // history row; then the known lifecycles are refreshed and offers no longer listed go.
            var now = ContactClipboardNowUnixMs();
            var actionSequence = Interlocked.Read(ref _contactClipboardActionSequence);
            var statusSequence = _contactClipboardStatusSequence;
            var prepared = await PrepareContactClipboardOffersAsync(_contactClipboardOffers.Values
                .Select(CaptureContactClipboardOfferSnapshot).ToArray(), coordinator, context, now, actionSequence, lifecycle.Token).ConfigureAwait(true);
            ApplyPreparedContactClipboardOffers(context, now, actionSequence, statusSequence, IsCurrent, prepared);
            await RefreshKnownContactClipboardLifecycleAsync(context, coordinator, IsCurrent, lifecycle.Token).ConfigureAwait(true);
            if (!IsCurrent())
                return;
            LoadAllContactOffers();
            PublishTransferProjection(context);
        }
        catch (OperationCanceledException) when (lifecycle.IsCancellationRequested || !IsCurrent())
        {
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or System.Text.Json.JsonException or OperationCanceledException)
        {
            DiagLog.Warn("CONTACT-CLIPBOARD", $"incoming clipboard poll failed ({ex.GetType().Name})");
            if (IsCurrent())
            {
                _contactClipboardIncomingState = TransferSourceRefreshState.Failed;
                PublishTransferProjection(context);
            }
        }
    }

    /// <summary>
    /// Reads the clipboard items this account sent to contacts and publishes them as sent rows.
    /// With <paramref name="allowCapabilityProbe"/> a relay whose contact clipboard support is not
    /// known yet is asked first; a relay without it leaves the source NotSupported.
    /// </summary>
    private async Task PollContactClipboardSentCoreAsync(bool allowCapabilityProbe)
    {
        if (_isClosing || _signOutInProgress)
            return;
        var context = CaptureTransferContext();
        if (_contactClipboardCapability is null && allowCapabilityProbe)
        {
            await RefreshContactSendCapabilityAsync(context.RelayBaseUrl).ConfigureAwait(true);
            if (_isClosing || !IsCurrentTransferContext(context))
                return;
        }
        if (_contactClipboardCapability == false)
        {
            _contactClipboardSentState = TransferSourceRefreshState.NotSupported;
            return;
        }
        var lifecycle = CaptureContactClipboardLifecycle(out var generation);
        var sentGeneration = _contactClipboardSentGeneration.Begin();
        bool IsCurrent() =>
            !_isClosing &&
            IsCurrentContactClipboardLifecycle(lifecycle, generation) &&
            _contactClipboardSentGeneration.IsCurrent(sentGeneration) &&
            IsCurrentTransferContext(context);
        try
        {
            var (coordinator, miss) = await TryCreateContactClipboardCoordinatorAsync(lifecycle.Token).ConfigureAwait(true);
            if (!IsCurrent())
                return;
            if (coordinator is null)
            {
                _contactClipboardSentState = miss == ContactClipboardCoordinatorMiss.Unauthenticated
                    ? TransferSourceRefreshState.Unauthenticated
                    : TransferSourceRefreshState.Unavailable;
                PublishTransferProjection(context);
                return;
            }
            var page = await coordinator.ListSentAsync(lifecycle.Token).ConfigureAwait(true);
            if (!IsCurrent())
                return;
            // The page is read for this account's bound participant only.
            if (!page.Succeeded || string.IsNullOrWhiteSpace(_verifiedUserId) ||
                !TryGetOwnParticipant(_verifiedUserId, out var participant))
            {
                _contactClipboardSentState = TransferSourceRefreshState.Failed;
                PublishTransferProjection(context);
                return;
            }
            var selection = ContactClipboardOfferIsolation.Select(
                page.Value!,
                context.RelayBaseUrl,
                participant,
                incoming: false);
            var now = ContactClipboardNowUnixMs();
            _contactClipboardSentRows.Clear();
            _contactClipboardSentOffers.Clear();
            foreach (var offer in selection.Items)
            {
                // The row window is one day, as for the sent lifecycle transition.
                var row = ProjectContactClipboardOfferRow(offer, now, 24L * 60L * 60L * 1_000L);
                _contactClipboardSentRows[row.Id] = row;
                _contactClipboardSentOffers[row.Id] = offer;
            }
            _contactClipboardRowsOwner = context;
            _contactClipboardSentState = selection.RejectedItems.Count > 0
                ? TransferSourceRefreshState.Failed
                : TransferSourceRefreshState.Loaded;
            ReportContactClipboardMalformedOffers(selection, false);
            PublishTransferProjection(context);
        }
        catch (OperationCanceledException) when (lifecycle.IsCancellationRequested || !IsCurrent())
        {
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or System.Text.Json.JsonException or OperationCanceledException)
        {
            DiagLog.Warn("CONTACT-CLIPBOARD", $"sent clipboard poll failed ({ex.GetType().Name})");
            if (IsCurrent())
            {
                _contactClipboardSentState = TransferSourceRefreshState.Failed;
                PublishTransferProjection(context);
            }
        }
    }

    /// <summary>
    /// Waits for the target a shell action named to turn up at the composer, matched by its
    /// shell token (kind and id), bounded like the token-based wait.
    /// </summary>
    private Task<ManualSendTarget?> WaitForShellTargetAsync(
        ManualSendTarget expected, Func<IEnumerable<ManualSendTarget>> available)
        => WaitForShellTargetAsync(Services.ShellActions.ShellTarget.Token(expected), available);

    /// <summary>
    /// The key an incoming offer's acknowledgement is archived under: the offer's envelope in the
    /// exact relay, account, device and account generation of the transfer context, so an
    /// acknowledgement noted under one owner never archives another owner's row.
    /// </summary>
    private static string ContactClipboardAcknowledgementKey(
        TransferOperationContext context,
        ContactClipboardOfferDto offer) =>
        string.Join('\u001F',
            ContactClipboardHistoryRecord.RelayForContext(context),
            context.OwnerAccountId ?? string.Empty,
            context.DeviceId,
            context.AccountGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture),
            offer.OfferId,
            offer.EnvelopeDigest);
}
