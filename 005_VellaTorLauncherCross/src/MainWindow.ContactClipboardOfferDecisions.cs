using Avalonia.Threading;
using System.Net.Http;
using Avalonia.Controls;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Services.ContactSecurity;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// MainWindow members the group-3 pieces call and nothing declared.
/// </summary>
public partial class MainWindow
{
    // ----- Contact security -----

    /// <summary>
    /// Which contact-security error codes belong to this account's own device key rather than to a
    /// contact's key: those start the own-device approval flow instead of a contact review.
    /// </summary>
    private static class OwnDeviceKeyClassification
    {
        internal static bool IsOwnDeviceKeySurface(string? errorCode) =>
            errorCode is "needs_approval" or "manual_e2e_account_key_approval_required"
            || (errorCode is not null && OwnAccountKeyRecoveryFailure(errorCode).Item3);
    }

    /// <summary>The block confirmation for a contact card, where no offered item is named.</summary>
    private Task<bool> ConfirmContactBlockAsync(string displayName) =>
        ConfirmContactBlockAsync(string.Empty, displayName);

    /// <summary>
    /// Blocking a sender from one of their offers: the block goes first, and the offer is declined
    /// only once the block stands, so a failed block never leaves a declined offer behind it.
    /// </summary>
    private static class BlockOfferCoordinator
    {
        internal static async Task<(NameChangeResult BlockResult, ManualTransferReceiver.Outcome? DeclineResult)> ExecuteAsync(
            Func<Task<NameChangeResult>> block,
            Func<Task<ManualTransferReceiver.Outcome>>? decline)
        {
            var blocked = await block().ConfigureAwait(true);
            if (!blocked.IsSuccess || decline is null)
            {
                return (blocked, null);
            }
            return (blocked, await decline().ConfigureAwait(true));
        }
    }

    // ----- Contact offers: relay session -----

    private readonly TransferTransportGateway _transportGateway = new();

    /// <summary>The relay session the contact offer polls ride on.</summary>
    private TransferTransportGateway TransportGateway => _transportGateway;

    /// <summary>
    /// Identifies the relay session in use: <see cref="Client"/> is replaced and
    /// <see cref="StateVersion"/> moves on each reset, so a poll that captured an older pair knows
    /// it ran on a session that has since been replaced.
    /// </summary>
    private sealed class TransferTransportGateway
    {
        private object _client = new();
        private long _stateVersion;

        public object Client => Volatile.Read(ref _client);

        public long StateVersion => Interlocked.Read(ref _stateVersion);

        public void Reset()
        {
            Volatile.Write(ref _client, new object());
            Interlocked.Increment(ref _stateVersion);
        }
    }

    /// <summary>
    /// A poll that kept failing on a session other than the current one: start a fresh relay
    /// session and poll the offers again on it.
    /// </summary>
    private async Task ResetAndRetryCurrentSessionAsync(TransferOperationContext pollContext)
    {
        if (!IsCurrentTransferContext(pollContext))
            return;
        TransportGateway.Reset();
        DiagLog.Warn("CONTACT-TRANSFERS", "offer poll session mismatch; relay session reset, polling again");
        await RerunPollContactOffersObservedAsync().ConfigureAwait(true);
    }

    private ManualTransferHttpClientFactory? _httpClientFactory;

    /// <summary>Builds the plain bearer clients the offer actions send through.</summary>
    private ManualTransferHttpClientFactory HttpClientFactory => _httpClientFactory ??= new(this);

    private sealed class ManualTransferHttpClientFactory(MainWindow owner)
    {
        /// <summary>A relay client carrying <paramref name="token"/> and this device's id.</summary>
        public HttpClient CreateManualTransferBearerClient(string token)
        {
            var client = owner._auth.BuildBearerClient(token, RelayRequestTimeout);
            client.DefaultRequestHeaders.Add("X-Device-Id", owner._deviceId);
            return client;
        }
    }

    // ----- Join preview -----

    /// <summary>The preview the join card shows, kept so a language change can re-render it.</summary>
    private (InvitePreviewResponse Preview, ResolveInviteResponse Resolved)? _joinPreviewShown;

    /// <summary>Culture change: the visible join preview is rendered again in the new language.</summary>
    private void RelocalizeJoinPreview()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RelocalizeJoinPreview);
            return;
        }
        if (!JoinPreviewCard.IsVisible || _joinPreviewShown is not { } shown)
            return;
        var view = JoinPreviewPresentation.For(shown.Preview, shown.Resolved);
        JoinPreviewFolderText.Text = view.Folder;
        JoinPreviewFromText.Text = view.From;
        JoinPreviewRoleText.Text = view.Role;
    }

    // ----- Sign-in -----

    /// <summary>
    /// True once a sign-in finish of the running batch has committed its account: a finish that
    /// wakes after that has been overtaken, and the committed finish itself may go on.
    /// </summary>
    private bool IsCurrentSignIn() => _signInCommittedUserId is not null;

    // ----- Contact clipboard offer actions -----

    /// <summary>
    /// Accepts an incoming clipboard offer: the coordinator checks the sender's key, opens the
    /// offer and writes it to this device's clipboard, verifying what landed there.
    /// </summary>
    private async Task AcceptContactClipboardOfferAsync(string offerId)
    {
        if (!_contactClipboardOffers.TryGetValue(offerId, out var offer)) return;
        var (context, lifecycle, isCurrent) = BeginContactClipboardOfferAction();
        var coordinator = await CreateContactClipboardCoordinatorAsync(lifecycle.Token);
        if (!isCurrent()) return;
        if (coordinator is null)
        {
            ReportContactClipboardActionFailure(offerId, ContactClipboardUiText.Error("coordinator_unavailable", true),
                true, isCurrent, "local:coordinator-unavailable");
            return;
        }
        var clipboard = ContactClipboardResolverOverride is { } resolveClipboard
            ? resolveClipboard() : TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            ReportContactClipboardActionFailure(offerId, ContactClipboardUiText.Error("clipboard_unavailable", true),
                true, isCurrent, "local:clipboard-unavailable");
            return;
        }
        var outcome = await coordinator.AcceptAndCopyWithFormatAsync(
            offer,
            (bundle, token) => ClipboardSyncService.ApplyContactBundleAndVerifyWithFallbackAsync(
                clipboard, bundle, isCurrent, token, () => IsActive),
            lifecycle.Token,
            // The accepted item and its content go to this account's clipboard history, where its
            // row can copy it again or delete it.
            (accepted, bundle, token) => PersistAcceptedContactHistoryRecord(isCurrent, context, accepted.ParsedRecipientId,
                CreateContactClipboardHistoryRecord(context, accepted, new(ContactClipboardPresentationPhase.History,
                    "copied", "ContactClipboard_HistoryConfirmed", false, false)), accepted, bundle, token));
        if (!isCurrent()) return;
        if (!outcome.Succeeded)
        {
            var retryable = outcome.Status is ContactClipboardOperationStatus.RetryableFailure
                or ContactClipboardOperationStatus.ApplyUnknown;
            var code = outcome.ErrorCode ?? outcome.Status.ToString();
            ReportContactClipboardActionFailure(offerId, ContactClipboardUiText.AcceptError(code, retryable),
                retryable, isCurrent, code);
            return;
        }
        DiagLog.Ok("CONTACT-CLIPBOARD", "accepted offer=" + offerId);
        await RefreshContactClipboardActionSourcesAsync();
    }

    /// <summary>Declines an incoming clipboard offer; an offer that already ended says how it ended instead.</summary>
    private async Task DeclineContactClipboardOfferAsync(string offerId)
    {
        if (!_contactClipboardOffers.TryGetValue(offerId, out var offer)) return;
        var (_, lifecycle, isCurrent) = BeginContactClipboardOfferAction();
        if (EndedContactClipboardDeclineText(offerId) is { } ended)
        {
            ReportEndedContactClipboardOffer(offerId, ended.Text, ended.State, isCurrent);
            return;
        }
        var coordinator = await CreateContactClipboardCoordinatorAsync(lifecycle.Token);
        if (!isCurrent()) return;
        if (coordinator is null)
        {
            ReportContactClipboardActionFailure(offerId, ContactClipboardUiText.Error("coordinator_unavailable", true),
                true, isCurrent, "local:coordinator-unavailable");
            return;
        }
        var declined = await coordinator.DeclineAsync(offer, lifecycle.Token);
        if (!isCurrent()) return;
        if (!declined.Succeeded)
        {
            var error = declined.Error;
            ReportContactClipboardActionFailure(offerId,
                ContactClipboardUiText.DeclineError(error?.Code ?? "unknown", error?.Retryable ?? true,
                    _contactClipboardLifecycles.GetValueOrDefault(offerId)?.Status),
                true, isCurrent, error?.Code);
            return;
        }
        DiagLog.Ok("CONTACT-CLIPBOARD", "declined offer=" + offerId);
        await RefreshContactClipboardActionSourcesAsync();
    }

    /// <summary>
    /// Blocks the sender of an incoming clipboard offer after the user confirms; once the block
    /// stands the offer itself is declined.
    /// </summary>
    private async Task BlockContactClipboardOfferAsync(string offerId)
    {
        if (!_contactClipboardOffers.TryGetValue(offerId, out var offer)) return;
        var (_, lifecycle, isCurrent) = BeginContactClipboardOfferAction();
        var senderUserId = ContactUserIdForParticipant(offer.ParsedSenderId);
        var senderName = LookupContactClipboardDisplayName(offer.ParsedSenderId, senderUserId)
            ?? Loc.T("Transfers_Offers_UnknownSender");
        if (!await ConfirmContactBlockAsync(senderName).ConfigureAwait(true) || !isCurrent()) return;
        var serverUrl = ResolveContactApiServerUrl();
        var blocked = await _auth.BlockContactAsync(serverUrl, senderUserId, lifecycle.Token).ConfigureAwait(true);
        if (!isCurrent()) return;
        if (!blocked.IsSuccess)
        {
            ShowFailureToast(Loc.T("Transfers_Type_Clipboard"),
                blocked.Outcome == NameChangeOutcome.HttpFailure && blocked.StatusCode is >= 400 and < 500
                    ? Loc.T("Contacts_Book_BlockRefused")
                    : Loc.T("Contacts_Book_BlockFailed"));
            return;
        }
        DiagLog.Ok("CONTACT-CLIPBOARD", "blocked sender of offer=" + offerId);
        ShowToast(Loc.T("Transfers_Type_Clipboard"), Loc.TF("Contacts_Book_BlockedToast", senderName));
        await DeclineContactClipboardOfferAsync(offerId);
    }

    /// <summary>Recalls a clipboard offer this account sent, named by its transfer row id.</summary>
    private async Task RecallContactClipboardOfferAsync(string rowId)
    {
        if (!ContactClipboardRowId.TryParseOfferId(rowId, out var offerId)
            || !_contactClipboardSentOffers.TryGetValue(offerId, out var offer)) return;
        var (_, lifecycle, isCurrent) = BeginContactClipboardOfferAction();
        var coordinator = await CreateContactClipboardCoordinatorAsync(lifecycle.Token);
        if (!isCurrent()) return;
        if (coordinator is null)
        {
            ShowFailureToast(Loc.T("Transfers_Type_Clipboard"), ContactClipboardUiText.Error("coordinator_unavailable", true));
            return;
        }
        var recalled = await coordinator.RecallAsync(offer, lifecycle.Token);
        if (!isCurrent()) return;
        if (!recalled.Succeeded)
        {
            var error = recalled.Error;
            DiagLog.Warn("CONTACT-CLIPBOARD", $"recall failed offer={offerId} code={error?.Code ?? "(none)"}");
            ShowFailureToast(Loc.T("Transfers_Type_Clipboard"),
                ContactClipboardUiText.RecallError(error?.Code ?? "unknown", error?.Retryable ?? true));
            return;
        }
        DiagLog.Ok("CONTACT-CLIPBOARD", "recalled offer=" + offerId);
        await RefreshContactClipboardActionSourcesAsync();
    }

    /// <summary>
    /// The context, contact-clipboard lifecycle and currency check one offer action runs under:
    /// an account switch, teardown or new lifecycle during the action stops it before it writes.
    /// </summary>
    private (TransferOperationContext Context, CancellationTokenSource Lifecycle, Func<bool> IsCurrent)
        BeginContactClipboardOfferAction()
    {
        var context = CaptureTransferContext();
        var lifecycle = CaptureContactClipboardLifecycle(out var generation);
        return (context, lifecycle,
            () => IsCurrentContactClipboardLifecycle(lifecycle, generation) && IsCurrentTransferContext(context));
    }

    /// <summary>The contact whose clipboard participant is <paramref name="participant"/>; its id text when none is known.</summary>
    private string ContactUserIdForParticipant(Guid participant)
    {
        foreach (var contact in _contactStore.Current.Contacts)
        {
            if (TryResolveParticipantId(contact.ContactUserId, out var candidate) && candidate == participant)
                return contact.ContactUserId;
        }
        return participant.ToString("D");
    }

    // ----- Small helpers -----

    /// <summary>Folder ids as the launcher accepts them from stores and parked records.</summary>
    private static class FolderIds
    {
        /// <summary>The key store's rule: an id that can name a protected key slot.</summary>
        internal static bool IsValidFolderId(string? folderId) => FolderKeyStore.ValidFolderId(folderId);
    }

    /// <summary>Runs window reads on the UI thread, inline when already there.</summary>
    private static class UiThreadMarshal
    {
        internal static T Run<T>(Func<T> read) =>
            Dispatcher.UIThread.CheckAccess() ? read() : Dispatcher.UIThread.Invoke(read);
    }

    private sealed partial class ManualTransferKeyScope
    {
        /// <summary>
        /// The slow path behind <see cref="GetKeySetAsync"/>: this device's key is published (the
        /// relay checks key sets and grants against it), the local key set is recovered through the
        /// contact-clipboard coordinator's automatic path (a set another device holds is asked for,
        /// never reset), reloaded, and remembered as verified for this device's public key. Null
        /// when no verified key set could be had for this session.
        /// </summary>
        private async Task<ContactClipboardKeySet?> RecoverVerifiedKeySetAsync(CancellationToken ct)
        {
            service.CheckCurrent(ct);
            // The coordinator is refused while the relay's contact-clipboard answer is unknown, as
            // it is right after a launcher start (the transfers refresh asks later): ask it first.
            if (access.host._contactClipboardCapability is null)
                await Dispatcher.UIThread.InvokeAsync(() =>
                    access.host.RefreshContactSendCapabilityAsync(access.host.CaptureTransferContext().RelayBaseUrl));
            service.CheckCurrent(ct);
            var coordinator = await access.host.CreateContactClipboardCoordinatorAsync(ct);
            service.CheckCurrent(ct);
            if (coordinator is null)
                return null;
            await PublishDeviceKeyAsync(await access.ResolveBearerAsync(), ct);
            var recovered = await coordinator.TryAutoRecoverRekeyRequiredAsync(ct);
            service.CheckCurrent(ct);
            if (!recovered.Succeeded)
            {
                DiagLog.Warn("MANUAL-E2E", "local key set recovery failed code=" + (recovered.ErrorCode ?? "(none)"));
                // Another device holds the account's key set: this device asks it for approval. Its
                // own local key set is what the grant's authenticator is checked against on import.
                if (recovered.ErrorCode == ContactClipboardCoordinator.DeviceKeyApprovalRequired)
                {
                    access.host.GetOrCreateContactClipboardSecurityStore(ct).InitializeKeySet(relay, access.participant);
                    access.host.NoteOwnDeviceKeyApprovalRequired();
                }
                return null;
            }
            string publicKey;
            using (var key = ManualTransferAccountSessionRecovery.ReadDeviceKey(
                () => FolderKeyStore.Create().GetOrCreateDeviceKeyPair()))
            {
                publicKey = key.ExportPublicKeyBase64();
            }
            var loaded = access.host
                .GetOrCreateContactClipboardSecurityStore(ct)
                .LoadKeySet(relay, access.participant);
            if (loaded.Status == ContactSecurityLoadStatus.Ready && loaded.KeySet is { } keySet)
            {
                service.CheckCurrent(ct);
                keyVerification.MarkVerified(LocalKeyVerificationCache.Fingerprint(publicKey, keySet));
                return keySet;
            }
            loaded.KeySet?.Dispose();
            return null;
        }
    }

    // ----- Share link overlay -----

    /// <summary>
    /// Brings the share-link overlay in line with the upload now running, from the window's current
    /// upload fields: inline when <paramref name="immediate"/>, otherwise on the next UI pass, where
    /// the state read then wins over the state at the call.
    /// </summary>
    private void SyncShareLinkOverlayToCurrentState(bool immediate)
    {
        if (immediate)
        {
            SyncShareLinkOverlayToCurrentState(_uploadInProgress, _uploadLastPct);
            return;
        }
        Dispatcher.UIThread.Post(() => SyncShareLinkOverlayToCurrentState(_uploadInProgress, _uploadLastPct));
    }

    // ----- Mac key custody -----

    /// <summary>
    /// Shows or hides the banner that leads to macOS key recovery, shown while protected key slots
    /// could not be read; where recovery is not supported the banner says the key store is unavailable.
    /// </summary>
    internal void ShowMacCustodyRecoveryNavigation(bool visible)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ShowMacCustodyRecoveryNavigation(visible));
            return;
        }
        if (visible)
        {
            MacCustodyRecoveryBannerText.Text = Loc.T(MacKeyAccessRecoveryProcess.IsSupported
                ? "MacKeyRecovery_NavigationBody"
                : "Security_KeyStoreUnavailable_Body");
        }
        MacCustodyRecoveryBanner.IsVisible = visible;
    }

    private OperationCancellationScope? _operationCancellation;

    /// <summary>The cancellation account-scoped work started from the window runs under.</summary>
    private OperationCancellationScope OperationCancellation => _operationCancellation ??= new(this);

    private sealed class OperationCancellationScope(MainWindow owner)
    {
        /// <summary>Cancelled when the window closes, so no account-scoped save outlives it.</summary>
        public CancellationToken Current => owner._lifetimeCancellation.Token;
    }

    // ----- Fresh account key custody -----

    /// <summary>
    /// The protected store's backend, the state of this device's identity key in it, and whether the
    /// store is reachable at all: what decides if a fresh account may create its identity anew.
    /// </summary>
    internal static (SecureTokenBackendState BackendState, SecureStoreState State, bool Available) ObserveFreshAccountIdentity(
        ISecureTokenStore store) =>
        (store.BackendState,
         store.ReadSecretState(FreshAccountKeyCustodyGrant.DeviceKeyName).State,
         store.IsAvailable);

    /// <summary>
    /// An account minted on this device while the platform keystore refuses its identity (the
    /// recovery backend is active, or code signing refused the primary store, and no identity
    /// exists yet) is granted custody of its own fresh keys. True when such a grant now stands.
    /// </summary>
    private bool GrantFreshAccountKeyCustodyIfMinted(string userId)
    {
        var store = SecureTokenStore.Create();
        var (backend, identity, _) = ObserveFreshAccountIdentity(store);
        if (!FreshAccountKeyCustodyGrant.IdentityMayBeCreatedFresh(backend, identity, store.PrimaryRefusedByCodeSigning))
            return false;
        return FreshAccountKeyCustodyGrant.Record(
            FreshAccountKeyCustodyGrant.DefaultPath, userId, _deviceId,
            FreshAccountKeyCustodyGrant.ProcessRecoveryService, identityAbsent: true);
    }

    private Func<bool>? _freshEmailGrantApplies;

    /// <summary>
    /// The local half of the email-account grant rule: the identity may be created fresh and this
    /// device holds no folders. The roster half runs in <see cref="GrantFreshEmailAccountKeyCustodyAsync"/>.
    /// </summary>
    private Func<bool>? FreshEmailGrantApplies => _freshEmailGrantApplies ??= () =>
    {
        var store = SecureTokenStore.Create();
        var (backend, identity, _) = ObserveFreshAccountIdentity(store);
        return _folders.Count == 0
            && FreshAccountKeyCustodyGrant.IdentityMayBeCreatedFresh(backend, identity, store.PrimaryRefusedByCodeSigning);
    };

    /// <summary>
    /// Grants an email account custody of its fresh keys when the full rule holds: this device is
    /// the account's only active device, it has no folders, and either a key reset is pending for it
    /// on this device or its device row is new and neither the previous owner nor the legacy key
    /// owner of this device is this account.
    /// </summary>
    private async Task GrantFreshEmailAccountKeyCustodyAsync(EmailVerifyOutcome value)
    {
        // Read before the sign-in saves its settings, so this is the previous owner of the device.
        var priorOwner = _settingsService.Raw?.UserId;
        var deviceId = _deviceId;
        var folderCount = _folders.Count;
        try
        {
            var server = RelayEndpointResolver.ResolveApiBaseUrl((value.ServerUrl ?? _auth.ServerUrl ?? string.Empty).Trim().TrimEnd('/'));
            var roster = await new InviteService(server, string.Empty, AppendLog)
                .GetMyDevicesAsync(value.AccessToken, CancellationToken.None, bypassCache: true)
                .ConfigureAwait(true);
            if (!roster.IsSuccess || roster.Value is null)
            {
                DiagLog.Warn("AUTH", "fresh email key grant skipped: device roster unavailable (" + roster.FailureReason + ")");
                return;
            }
            var active = roster.Value.Devices
                .Where(device => !device.IsRevoked && !device.IsServerAgent)
                .Select(device => device.DeviceId)
                .ToArray();
            var legacy = LegacyAccountKeyOwnerRecord.ReadAt(LegacyAccountKeyOwnerRecord.DefaultPath);
            var resetPending = AccountKeyResetPendingRecord.ReadAt(AccountKeyResetPendingRecord.DefaultPath)?
                .Contains(value.UserId, StringComparer.Ordinal) == true;
            if (!FreshAccountKeyCustodyGrant.EmailAccountQualifies(
                    value.UserId, deviceId, active, folderCount, priorOwner, legacy.Owner,
                    resetPending, value.DeviceRowCreated))
                return;
            if (FreshAccountKeyCustodyGrant.Record(
                    FreshAccountKeyCustodyGrant.DefaultPath, value.UserId, deviceId,
                    FreshAccountKeyCustodyGrant.ProcessRecoveryService, identityAbsent: true))
                DiagLog.Ok("AUTH", "fresh email account key custody granted");
            else
                DiagLog.Warn("AUTH", "fresh email account key custody could not be recorded");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagLog.Fail("AUTH", "fresh-email-key-grant", "grant check failed", ex);
        }
    }

    /// <summary>
    /// Removes the previous account's key material from the launcher's data folder: the folder-key
    /// handoff files and the pending folder-key, key-recovery and own-device key-request records.
    /// The key-reset obligation and the legacy key owner marker are kept on purpose (they outlive
    /// the account); anything that could not be removed is reported, never retried silently.
    /// </summary>
    private static class AccountKeyMaterialTeardown
    {
        private static readonly string[] RemovedItems =
        [
            "folder-keys",
            "pending-folder-keys.json",
            "folder-key-recovery.json",
            "own-device-key-request-v1.json",
        ];

        private static readonly string[] RetainedItems =
        [
            AccountKeyResetPendingRecord.FileName,
            LegacyAccountKeyOwnerRecord.FileName,
        ];

        internal static AccountKeyMaterialTeardownReport Purge(string dataRoot)
        {
            var removed = new List<string>();
            var failed = new List<string>();
            foreach (var item in RemovedItems)
            {
                var path = Path.Combine(dataRoot, item);
                try
                {
                    if (Directory.Exists(path))
                    {
                        Directory.Delete(path, recursive: true);
                        removed.Add(item);
                    }
                    else if (File.Exists(path))
                    {
                        File.Delete(path);
                        removed.Add(item);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    failed.Add(item);
                }
            }
            var retained = RetainedItems
                .Where(item => File.Exists(Path.Combine(dataRoot, item)))
                .ToArray();
            return new AccountKeyMaterialTeardownReport(removed, failed, retained.Length > 0 ? retained : null);
        }
    }

    /// <summary>The remote-access sign-in prompt was logged; it is logged once until a new account clears it.</summary>
    private bool _remoteAccessSessionPromptLogged;

    /// <summary>Folders on this machine for the "also sync here" choice.</summary>
    private static class LocalFolderPicker
    {
        /// <summary>
        /// Makes <paramref name="name"/> under <paramref name="parent"/> (an existing folder is
        /// fine) and returns its full path; null for a name that is not one folder name, or when
        /// the folder cannot be made.
        /// </summary>
        internal static string? CreateFolder(string parent, string name)
        {
            var folderName = (name ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(parent) || folderName.Length == 0 || folderName is "." or ".."
                || folderName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || folderName.IndexOfAny(['/', '\\']) >= 0)
                return null;
            try
            {
                return Directory.CreateDirectory(Path.Combine(parent, folderName)).FullName;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                DiagLog.Warn("FOLDERS", "local folder could not be made (" + ex.GetType().Name + ")");
                return null;
            }
        }
    }
}
