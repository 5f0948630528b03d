using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

// Members of MainWindow that its pieces call and no piece declares.
public partial class MainWindow
{
    /// <summary>
    /// What a POST to the relay's upload sessions endpoint tells about the account: the HTTP status
    /// (0 when the request itself failed), whether an agent account stands behind the token, and
    /// the plan and folder role it reports.
    /// </summary>
    private sealed record UploadSessionProbe(
        int HttpStatus,
        bool HasAgentAccount,
        string? PlanName,
        string? FolderRole);

    /// <summary>
    /// Reads a successful upload-session reply. Property names match case-insensitively; a body
    /// that is not a JSON object, or lacks the fields, yields a probe without account, plan or role.
    /// </summary>
    private static async Task<UploadSessionProbe> ParseSessionProbeAsync(HttpContent content)
    {
        const int ok = 200;
        try
        {
            await using var stream = await content.ReadAsStreamAsync().ConfigureAwait(false);
            using var doc = await JsonDocument.ParseAsync(stream).ConfigureAwait(false);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return new UploadSessionProbe(ok, false, null, null);
            string? text(params string[] names)
            {
                foreach (var property in doc.RootElement.EnumerateObject())
                {
                    if (names.Any(n => string.Equals(n, property.Name, StringComparison.OrdinalIgnoreCase))
                        && property.Value.ValueKind == JsonValueKind.String)
                        return property.Value.GetString();
                }
                return null;
            }
            var hasAgentAccount = doc.RootElement.EnumerateObject().Any(p =>
                string.Equals(p.Name, "hasAgentAccount", StringComparison.OrdinalIgnoreCase)
                && p.Value.ValueKind == JsonValueKind.True);
            // A reply that names an account id stands for an agent account even without the flag.
            hasAgentAccount |= !string.IsNullOrWhiteSpace(text("accountId", "userId", "ownerUserId"));
            return new UploadSessionProbe(ok, hasAgentAccount, text("planName", "plan"), text("folderRole", "role"));
        }
        catch (JsonException)
        {
            return new UploadSessionProbe(ok, false, null, null);
        }
    }

    /// <summary>
    /// True when the folder's owner, who sent the invitation, is known as a contact of this account
    /// that was since removed or blocked: an invitation the user accepts from a verified sender
    /// must not go through once that sender lost standing. An owner the contact list does not know
    /// is not judged here.
    /// </summary>
    private bool IsMembershipSenderInactiveContact(string folderId)
    {
        var snapshot = _contactStore.Current;
        var folder = snapshot.Folders.FirstOrDefault(f =>
            string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        if (folder is null || string.IsNullOrWhiteSpace(folder.OwnerUserId))
            return false;
        return snapshot.Contacts.Any(c =>
            string.Equals(c.ContactUserId, folder.OwnerUserId, StringComparison.Ordinal)
            && c.Status is ContactStatus.Removed or ContactStatus.Blocked);
    }

    /// <summary>
    /// A join-approval clipboard lifecycle is current while the clipboard lifecycle itself is, and
    /// the signed-in owner, device, approval token and approval server are still the captured ones.
    /// </summary>
    private bool IsClipboardLifecycleCurrent(
        CancellationTokenSource lifecycle,
        long accountGeneration,
        string? owner,
        string? device,
        string? accessToken,
        string? serverUrl) =>
        IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration)
        && string.Equals(_verifiedUserId, owner, StringComparison.Ordinal)
        && string.Equals(_deviceId, device, StringComparison.Ordinal)
        && string.Equals(_pendingJoinApprovalAccessToken, accessToken, StringComparison.Ordinal)
        && string.Equals(_pendingJoinApprovalApiServerUrl, serverUrl, StringComparison.Ordinal);

    /// <summary>
    /// Runs a manual transfer's account-session write only while the transfer service is current,
    /// the account generation is the captured one and the session owner is still the captured
    /// owner; the write runs under the generation gate so a sign-out cannot slip in between.
    /// </summary>
    private bool IsManualTransferAccountCommitCurrent(
        ManualTransferE2eClient service,
        long generation,
        string owner,
        Func<bool> commit)
    {
        try
        {
            service.CheckCurrent(CancellationToken.None);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return false;
        }
        var currentOwner = _auth.ReadAccountSession()?.OwnerUserId;
        if (!string.IsNullOrWhiteSpace(currentOwner)
            && !string.Equals(currentOwner.Trim(), owner.Trim(), StringComparison.Ordinal))
            return false;
        return _accountGeneration.TryExecuteIfCurrent(generation, commit);
    }

    /// <summary>
    /// The first live agent session of a registered folder that is valid for this relay; when every
    /// matching folder session has expired, one refresh is tried through the first of them. Null
    /// when no folder holds a session for this relay.
    /// </summary>
    private async Task<AgentAuthSessionFile?> GetOrRefreshAnyFolderAuthSessionAsync(string serverUrl)
    {
        var relay = (serverUrl ?? string.Empty).Trim().TrimEnd('/');
        if (relay.Length == 0)
            return null;
        string? expiredFolder = null;
        foreach (var folder in BuildSessionCandidateFolders())
        {
            var session = _auth.ReadAgentAuthSession(folder);
            if (session is null
                || string.IsNullOrWhiteSpace(session.AccessToken)
                || !_auth.SessionAllowsRelay(session, relay))
                continue;
            if (session.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow)
                return session;
            expiredFolder ??= folder;
        }
        return expiredFolder is null
            ? null
            : await _auth.TryRefreshSessionAsync(relay, expiredFolder);
    }

    /// <summary>
    /// Asks the relay to move manual transfers still addressed to this account's earlier device ids
    /// (remembered when the device was re-homed) to this device, and forgets the ids it reports as
    /// recovered. Failures are logged; the ids stay for the next poll.
    /// </summary>
    private async Task RecoverRehomedTransfersAsync()
    {
        var context = CaptureTransferContext();
        var userId = context.OwnerAccountId;
        var previousDeviceIds = RehomeTransferRecoveryStore.Get(userId);
        if (previousDeviceIds.Count == 0 || _isClosing || _signOutInProgress)
            return;
        var serverUrl = context.RelayBaseUrl;
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
            return;
        try
        {
            var accessToken = await _auth.ResolveFreshAccountAccessTokenAsync(serverUrl, BuildSessionCandidateFolders());
            if (string.IsNullOrWhiteSpace(accessToken) || !IsCurrentTransferContext(context))
                return;
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{serverUrl.TrimEnd('/')}/manual-transfers/rehome-recovery")
            {
                Content = JsonContent.Create(new ManualTransferRehomeRecoveryRequest(previousDeviceIds)),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                DiagLog.Warn("TRANSFER", $"re-homed transfer recovery refused status={(int)response.StatusCode}");
                return;
            }
            var recovered = await response.Content.ReadFromJsonAsync<ManualTransferRehomeRecoveryResponse>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (!IsCurrentTransferContext(context) || recovered?.RecoveredDeviceIds is not { Count: > 0 } ids)
                return;
            RehomeTransferRecoveryStore.Remove(userId, ids);
            DiagLog.Ok("TRANSFER", $"re-homed transfer recovery moved transfers of {ids.Count} earlier device id(s)");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            DiagLog.Warn("TRANSFER", $"re-homed transfer recovery skipped: {ex.GetType().Name}");
        }
    }

    /// <summary>The status strings a history row's <see cref="TransferViewModel.Status"/> takes.</summary>
    private static class TransferStatus
    {
        internal const string Pending = "pending";
        internal const string Completed = "completed";
        internal const string Cancelled = "cancelled";
    }

    /// <summary>
    /// Shows a batch's keyed notice as its card in the transfer history: the row of the batch takes
    /// the received count as its status text and is noted for attention. Repeated calls for one
    /// batch update the same row. Runs on the UI thread and only while the context is current.
    /// </summary>
    private sealed class BatchCardSink(MainWindow window, TransferOperationContext context)
        : IKeyedBatchNotificationSink
    {
        public Task ShowOrUpdateAsync(string stableId, BatchNotificationEntry entry, CancellationToken cancellationToken)
            => Dispatcher.UIThread.InvokeAsync(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!window.IsCurrentTransferContext(context))
                    return;
                var row = window._transferViewModels.FirstOrDefault(item =>
                    string.Equals(item.BatchRemoteId, entry.BatchId, StringComparison.Ordinal));
                if (row is null)
                    return;
                row.StatusText = Loc.TF("Batch_ReceivedCount", entry.LocalVerifiedCount, entry.OriginalCount);
                window.NoteTransferAttention(row.Id);
            }).GetTask();
    }

    /// <summary>
    /// True when a clipboard action began after a refresh captured <paramref name="actionSequence"/>,
    /// or an action is still running on the offer: the refresh must not overwrite that offer.
    /// </summary>
    private bool ActionSequenceChanged(string offerId, long actionSequence) =>
        Interlocked.Read(ref _contactClipboardActionSequence) != actionSequence
        || _contactClipboardOfferActions.Contains(offerId);

    /// <summary>The account participant keys the clipboard history is read under.</summary>
    private AccountParticipantKeys SyncKeyManager => new(this);

    private readonly record struct AccountParticipantKeys(MainWindow Window)
    {
        /// <summary>The keys of the window's current account.</summary>
        internal AccountParticipantKeys Instance => this;

        /// <summary>
        /// The relay participant id bound to the user in this account generation; Guid.Empty when
        /// the user is not the bound owner nor a resolvable active contact.
        /// </summary>
        internal Guid ComputeParticipantId(string userId) =>
            Window.TryResolveParticipantId(userId, out var participant) ? participant : Guid.Empty;
    }

    /// <summary>
    /// Whether the relationship behind a sender's key set is active: key sets of contacts that were
    /// removed or blocked while still connected are noted as inactive.
    /// </summary>
    private static class ContactClipboardRelationshipActivity
    {
        internal const string Active = "active";
        internal const string InactiveConnected = "inactive-connected";

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> InactiveByKeySet =
            new(StringComparer.Ordinal);

        /// <summary>Notes whether the relationship behind a key set is inactive.</summary>
        internal static void Note(string senderKeySetHash, bool inactive) =>
            InactiveByKeySet[senderKeySetHash] = inactive;

        /// <summary>
        /// The noted activity of the key set; a key set never noted counts as inactive only when
        /// <paramref name="assumeInactive"/> says so.
        /// </summary>
        internal static string Probe(string senderKeySetHash, bool assumeInactive) =>
            (InactiveByKeySet.TryGetValue(senderKeySetHash ?? string.Empty, out var inactive) ? inactive : assumeInactive)
                ? InactiveConnected
                : Active;
    }

    /// <summary>Localized text for deferred row builders (read when the row is built).</summary>
    private static class LocProxy
    {
        internal static string T(string key) => Loc.T(key);
    }

    /// <summary>The signed-in account's session: its live access token and its refresh.</summary>
    private AccountSessionAccess Session => new(this);

    private sealed class AccountSessionAccess(MainWindow window)
    {
        /// <summary>A live account access token for the configured relay, refreshed when due; null when none.</summary>
        public Task<string?> GetValidAccessTokenAsync(CancellationToken cancellationToken = default)
            => window._auth.AcquireAccessTokenAsync(cancellationToken);

        /// <summary>Rotates the account session at the relay; the new access token, or null when refused.</summary>
        public async Task<string?> RefreshAsync(CancellationToken cancellationToken = default)
        {
            var refreshed = await window._auth.TryRefreshAccountSessionAsync(window._auth.ServerUrl, cancellationToken)
                .ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(refreshed?.AccessToken) ? null : refreshed.AccessToken;
        }
    }

    /// <summary>
    /// An HTTP client for the account API of the configured relay, presenting the stored account
    /// token for it.
    /// </summary>
    private HttpClient CreateApiClient()
    {
        var client = _auth.BuildBearerClient(_auth.GetAccountAccessTokenForRelay(_auth.ServerUrl), RelayRequestTimeout);
        if (Uri.TryCreate(_auth.ApiBase, UriKind.Absolute, out var baseAddress))
            client.BaseAddress = baseAddress;
        return client;
    }

    /// <summary>
    /// The token to retry with after the relay refused one, for work bound to a transfer context:
    /// the rotated account token, else a live folder session of the same owner ("hybrid"). Null
    /// when neither is had or the context is no longer current.
    /// </summary>
    private async Task<string?> CheckSessionHybridAsync(TransferOperationContext context, CancellationToken cancellationToken)
    {
        if (!IsCurrentTransferContext(context))
            return null;
        var refreshed = await _auth.TryRefreshAccountSessionAsync(context.RelayBaseUrl, cancellationToken);
        if (!IsCurrentTransferContext(context))
            return null;
        if (!string.IsNullOrWhiteSpace(refreshed?.AccessToken))
            return refreshed.AccessToken;
        var folderSession = await GetOrRefreshAnyFolderAuthSessionAsync(context.RelayBaseUrl);
        return IsCurrentTransferContext(context)
            && folderSession is not null
            && !string.IsNullOrWhiteSpace(folderSession.AccessToken)
            && string.Equals(folderSession.OwnerUserId?.Trim(), context.OwnerAccountId, StringComparison.OrdinalIgnoreCase)
                ? folderSession.AccessToken
                : null;
    }

    /// <summary>Continues a pending single collection under the given cancellation source.</summary>
    private Task ContinueSingleCollectionAsync(PendingSingleCollection pending, CancellationTokenSource cancellation)
        => ContinueSingleCollectionAsync(pending, cancellation.Token);

    /// <summary>The directions a transfer history row is told apart by.</summary>
    private static class TransferRowDirection
    {
        /// <summary>A row this account sent.</summary>
        internal const TransferDirection OutgoingSend = TransferDirection.Sent;
    }

    /// <summary>
    /// A manual-transfer control that sends each request with the account's live bearer for the
    /// configured relay, and stops when the folder-E2E lifecycle ends.
    /// </summary>
    private ManualTransferControl CreateAccountManualTransferControl(CancellationToken lifecycle) =>
        async (requestFactory, ct) =>
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifecycle, ct);
            var token = await _auth.AcquireAccessTokenAsync(linked.Token).ConfigureAwait(false)
                ?? throw new ManualTransferE2eException("manual_e2e_sign_in_required");
            using var http = _auth.BuildBearerClient(token, RelayRequestTimeout);
            using var request = requestFactory();
            return await http.SendAsync(request, linked.Token).ConfigureAwait(false);
        };

    /// <summary>
    /// A copy of the contact display names (user id to name) the caller owns; read on the UI
    /// thread, where the live map is changed.
    /// </summary>
    private IReadOnlyDictionary<string, string> AcceptOwnedDisplayNamesSnapshot() =>
        new Dictionary<string, string>(_contactDisplayNames, StringComparer.Ordinal);

    /// <summary>
    /// Whether this device is (still) added to the signed-in account: the stored account session
    /// names this device and the configured user, for this relay, and the user did not sign out.
    /// Without <paramref name="allowPasswordPrompt"/> nothing is asked of the user; a missing
    /// session then answers false.
    /// </summary>
    private async Task<bool> TryAddDeviceToAccountAsync(bool allowPasswordPrompt, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        bool added()
        {
            var raw = _settingsService.Raw;
            return raw?.SignedOutDeliberately != true
                && _auth.ReadAccountSession() is { } session
                && !string.IsNullOrWhiteSpace(session.OwnerUserId)
                && session.OwnerUserId.Trim() == raw?.UserId?.Trim()
                && session.DeviceId == _deviceId
                && _auth.SessionAllowsRelay(session, _auth.ServerUrl);
        }
        if (added() || !allowPasswordPrompt)
            return added();
        // With a prompt allowed, a refreshable session is rotated first; a sign-in is never
        // started from here.
        await _auth.TryRefreshAccountSessionAsync(_auth.ServerUrl, ct);
        return added();
    }

    // The key closure (ManualTransferKeyScope) the cached manual-transfer client's key callbacks run through; remade
    // whenever the cached client is replaced.
    private ManualTransferKeyScope? _manualE2eKeys;

    /// <summary>
    /// The key closure of the cached manual-transfer client: its relay, the account participant,
    /// its own verification cache and device-key publication gate. Throws session_changed when no
    /// client is cached or the account no longer matches it.
    /// </summary>
    private ManualTransferKeyScope CurrentManualTransferKeys()
    {
        lock (_manualE2eGate)
        {
            var service = _manualE2e ?? throw new ManualTransferE2eException("manual_e2e_session_changed");
            if (_manualE2eKeys is { } keys && ReferenceEquals(keys.service, service))
                return keys;
            var owner = _settingsService.Raw?.UserId?.Trim();
            if (string.IsNullOrWhiteSpace(owner) || !Guid.TryParseExact(service.Participant, "D", out var participant))
                throw new ManualTransferE2eException("manual_e2e_session_changed");
            keys = new ManualTransferKeyScope
            {
                service = service,
                relay = service.Relay,
                keyVerification = new LocalKeyVerificationCache(LocalKeyVerificationCache.DefaultTtl),
                devicePublicationGate = new SemaphoreSlim(1, 1),
                access = new RemoteAccessScope
                {
                    host = this,
                    generation = _accountGeneration.Capture(),
                    deviceId = service.DeviceId,
                    owner = owner,
                    server = service.BaseUrl,
                    participant = participant,
                    scope = _manualE2eScope ?? string.Empty,
                },
            };
            _manualE2eKeys = keys;
            return keys;
        }
    }

    /// <summary>The account's own contact key set for the manual-transfer client (verified, else recovered).</summary>
    private async Task<ContactClipboardKeySet> AuthenticateContactKeyDiscoveryAsync(CancellationToken ct)
        => await CurrentManualTransferKeys().GetKeySetAsync(ct)
            ?? throw new ManualTransferE2eException("manual_e2e_key_unavailable");

    /// <summary>The pinned key set of a contact, or null when none is pinned.</summary>
    private Task<ContactClipboardPublicKeySet?> AuthenticatePeerDeviceKeyDiscoveryAsync(Guid remote, CancellationToken ct)
        => CurrentManualTransferKeys().ReadPeerPublicKeyAsync(remote, ct);

    /// <summary>Pins a contact's key set on first use (when asked) and returns the key set in force.</summary>
    private Task<ContactClipboardPublicKeySet?> PublishDeviceKeyForRecipientGenerationAsync(
        Guid remote, ContactClipboardPublicKeySet candidate, bool pin, CancellationToken ct)
        => CurrentManualTransferKeys().PinPeerPublicKeyAsync(remote, candidate, pin, ct);

    /// <summary>
    /// Whether the cached manual-transfer client still belongs to the signed-in account: the window
    /// is open, no teardown runs, and relay, owner, device and generation equal its scope.
    /// </summary>
    private bool ApplyCurrentEncryptionProtocol()
    {
        if (_isClosing || Volatile.Read(ref _accountTeardownInProgress)
            || _settingsService.Raw?.SignedOutDeliberately == true)
            return false;
        var scope = Volatile.Read(ref _manualE2eScope);
        if (string.IsNullOrEmpty(scope))
            return false;
        var server = RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl.TrimEnd('/'));
        var owner = _settingsService.Raw?.UserId?.Trim();
        return scope.StartsWith($"{server}\n{owner}\n{_deviceId}\n{_accountGeneration.Capture()}\n", StringComparison.Ordinal);
    }

    /// <summary>
    /// The own key set for the poll path of the manual-transfer client of this relay, owner and
    /// device; refused when the client no longer accepts keys for the namespace.
    /// </summary>
    private async Task<ContactClipboardKeySet> TrustAccountRelayForManualTransferAsync(
        string keyNamespace,
        string relay,
        string owner,
        string deviceId,
        CancellationToken ct,
        Func<string, ContactClipboardKeySet, bool> canAccept)
    {
        var keys = CurrentManualTransferKeys();
        if (!string.Equals(keys.relay, relay, StringComparison.Ordinal)
            || !string.Equals(keys.access.owner, owner, StringComparison.Ordinal)
            || !string.Equals(keys.access.deviceId, deviceId, StringComparison.Ordinal))
            throw new ManualTransferE2eException("manual_e2e_session_changed");
        var keySet = await keys.GetKeySetAsync(ct)
            ?? throw new ManualTransferE2eException("manual_e2e_key_unavailable");
        if (!canAccept(keyNamespace, keySet))
        {
            keySet.Dispose();
            throw new ManualTransferE2eException("manual_e2e_session_changed");
        }
        return keySet;
    }

    /// <summary>
    /// Drops the client's verified key state, so the next poll re-verifies the own key set and the
    /// device-key publication instead of reusing them.
    /// </summary>
    private void ScheduleEncryptionRecoveryProbe(ManualTransferE2eClient service)
    {
        ManualTransferKeyScope? keys;
        lock (_manualE2eGate)
            keys = _manualE2eKeys;
        if (keys is not null && ReferenceEquals(keys.service, service))
        {
            keys.InvalidateKeyState();
            DiagLog.Step("MANUAL-E2E", "local key state invalidated; the next poll re-verifies it");
        }
    }

    /// <summary>The key namespaces the account's E2E clients use.</summary>
    private static class MomentsE2eClient
    {
        /// <summary>The namespace of manual transfers.</summary>
        internal const string ManualTransferNamespace = "manual-transfer";
    }

    // Each folder-E2E lifecycle source gets the next epoch number the first time it is read.
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<CancellationTokenSource, object> _lifecycleEpochs = new();
    private long _lastLifecycleEpoch;

    /// <summary>
    /// The account lifecycle a manual-transfer request belongs to: the number of the folder-E2E
    /// lifecycle now in force. Every lifecycle advance (sign-out, switch, teardown) installs a new
    /// source, which reads as a higher number.
    /// </summary>
    private long AccountLifecycleEpoch
    {
        get
        {
            var lifecycle = Volatile.Read(ref _folderE2eLifecycleCts);
            return (long)_lifecycleEpochs.GetValue(lifecycle, _ => Interlocked.Increment(ref _lastLifecycleEpoch));
        }
    }

    /// <summary>
    /// A manual-transfer request is current while its lifecycle epoch is still in force and not
    /// cancelled, its generation holds, and relay, owner and device are still the configured ones.
    /// </summary>
    private bool IsCurrentTransferRequest(
        string server,
        string? owner,
        string device,
        long generation,
        long lifecycleEpoch) =>
        AccountLifecycleEpoch == lifecycleEpoch
        && !CaptureFolderE2eLifecycleToken().IsCancellationRequested
        && !_isClosing
        && _accountGeneration.IsCurrent(generation)
        && string.Equals(_deviceId, device, StringComparison.Ordinal)
        && string.Equals(_settingsService.Raw?.UserId?.Trim(), owner, StringComparison.Ordinal)
        && string.Equals(
            RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl.TrimEnd('/')),
            server.TrimEnd('/'),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>Raises the key-store notice for a request of this generation and lifecycle epoch, if still current.</summary>
    private void SetKeyStoreUnavailable(string source, long generation, long lifecycleEpoch)
    {
        if (AccountLifecycleEpoch != lifecycleEpoch || !_accountGeneration.IsCurrent(generation))
            return;
        SetKeyStoreUnavailable(source, CaptureTransferContext());
    }

    /// <summary>Raises the encryption-recovery state for the current transfer context.</summary>
    private void SetEncryptionRecoveryRequired(string code)
        => SetEncryptionRecoveryRequired(code, CaptureTransferContext());

    /// <summary>Raises the encryption-recovery state for a request of this generation and lifecycle epoch, if still current.</summary>
    private void SetEncryptionRecoveryRequired(string code, long generation, long lifecycleEpoch)
    {
        if (AccountLifecycleEpoch != lifecycleEpoch || !_accountGeneration.IsCurrent(generation))
            return;
        SetEncryptionRecoveryRequired(code, CaptureTransferContext());
    }

    /// <summary>
    /// Raises the encryption-recovery state for the account a preparation captured: its owner,
    /// device and generation on the configured relay, so a changed account is never flagged.
    /// </summary>
    private void SetEncryptionRecoveryRequired(string code, ManualTransferPreparationContext context)
        => SetEncryptionRecoveryRequired(code, new TransferOperationContext(
            RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl.TrimEnd('/')),
            context.Owner ?? string.Empty,
            context.Device,
            context.Generation));

    /// <summary>
    /// One device's presence as the rows show it: online, the status text and label, the dot colour.
    /// Deconstructs like the tuple it is made from.
    /// </summary>
    private readonly record struct PresenceReading(bool Online, string Text, string Label, Avalonia.Media.IBrush Color)
    {
        public bool IsOnline => Online;

        /// <summary>The presence state as a stable token: "ONLINE", "OFFLINE" or "UNKNOWN".</summary>
        public string Fingerprint => Label;

        public static implicit operator PresenceReading(
            (bool IsOnline, string StatusText, string StatusLabel, Avalonia.Media.IBrush StatusColor) presence) =>
            new(presence.IsOnline, presence.StatusText, presence.StatusLabel, presence.StatusColor);
    }

    /// <summary>
    /// The device page's refresh: reads the account roster from the relay and applies it to the
    /// Devices page and the Send targets (through the clipboard reconcile, which guards the roster's
    /// owner) and then lists the pending device join requests, or shows the page's error state when
    /// the roster cannot be read and nothing is shown yet. <paramref name="reachedTerminalState"/> is
    /// called once the page shows a final state.
    /// Nothing is applied once the account generation moved or the refresh was cancelled.
    /// </summary>
    private async Task RefreshDevicesCoreAsync(long generation, CancellationToken cancellationToken, Action reachedTerminalState)
    {
        bool current() => !cancellationToken.IsCancellationRequested && _accountGeneration.IsCurrent(generation);
        void showFailure(string stateKey, string message)
        {
            if (!current())
                return;
            LogDeviceStatusOnce(stateKey, message);
            // Rows already on screen stay; an empty page says it could not load.
            if (_devices.Count == 0)
                _devicesView.SetScreenState(DevicesScreenState.Error);
            reachedTerminalState();
        }

        var server = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        if (!Uri.TryCreate(server, UriKind.Absolute, out _))
        {
            showFailure("devices-no-server", "Devices: no server is configured.");
            return;
        }
        if (_devices.Count == 0)
            _devicesView.SetScreenState(DevicesScreenState.Loading);
        var accessToken = await _auth.ResolveFreshAccountAccessTokenAsync(server, BuildSessionCandidateFolders());
        cancellationToken.ThrowIfCancellationRequested();
        if (!current())
            return;
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            showFailure("devices-no-session", "Devices: not signed in, the device list cannot be read.");
            return;
        }
        InviteFailureReason? failure = null;
        var applied = false;
        await ReconcileClipboardDevicesAsync(
            server,
            accessToken,
            generation,
            rosterReady: devices =>
            {
                ReconcileAccountDevicesPage(devices);
                ReconcileManualTransferTargets(devices);
                // A device new to the account gets its card; this device's row adopts a rename made
                // elsewhere or retries a self rename that failed. The folder discovery adds the folders
                // another device enabled for this one; the folder-key maintenance wraps the
                // folder keys for devices waiting for them and fetches this device's own.
                NotifyNewAccountDevices(devices);
                _ = SynchronizeEnabledServerFoldersAsync(server, accessToken);
                _ = MaintainFolderKeyEnvelopesAsync(server, accessToken);
                if (devices.FirstOrDefault(d => string.Equals(d.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase)) is { } self)
                    _ = ReconcileSelfNameAsync(self.DeviceName, current);
                applied = true;
                LogDeviceStatusOnce("devices-ok", $"Devices: {devices.Count(d => !d.IsRevoked)} device(s) on this account.");
                reachedTerminalState();
            },
            rosterFailure: reason => failure = reason,
            cancellationToken: cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // With the roster applied, the account's pending device join requests fill the join banner
        // (and the first one's approval prompt).
        if (applied && current())
            await MaybePromptPendingJoinAsync(new InviteService(server, string.Empty, AppendLog), server, accessToken, cancellationToken, current);
        if (applied || !current())
            return;
        if (failure is { } reason)
        {
            showFailure("devices-failed-" + reason, reason == InviteFailureReason.AuthRejected
                ? "Devices: the server refused this session; sign in again to see the device list."
                : $"Devices: the device list could not be read ({reason}).");
            return;
        }
        // The roster was discarded (another account's) or the read ended without an answer; the
        // page already shows what the discard left.
        reachedTerminalState();
    }

    /// <summary>
    /// Sends a multi-file collection: through the desktop batch coordinator when it stands (it runs
    /// each operation on runtimes from <paramref name="runtimeFactory"/>, the factory it was built
    /// with), else through the single-collection path, which keeps a durable record and can resume.
    /// </summary>
    private async Task RunDesktopCollectionWithFallbackAsync(
        IReadOnlyList<SendFileDraftItem> files,
        ManualSendTarget target,
        string? note,
        Func<State.BatchSendOperationSnapshot, Action<CancellationToken>, CancellationToken, Task<BatchSendRuntime>> runtimeFactory)
    {
        ArgumentNullException.ThrowIfNull(runtimeFactory);
        if (_desktopBatchSend is not null)
        {
            await SubmitDesktopCollectionAsync(files, target, note ?? string.Empty);
            return;
        }
        DiagLog.Step("SEND", "batch coordinator unavailable; sending the collection as a single collection");
        await SubmitSingleCollectionFromViewAsync(files.Select(file => file.SourcePath).ToList(), target.Id, note);
    }

    /// <summary>
    /// The QA workspace of an isolated QA run: its own profile folder (VELLATOR_APPDATA_DIR when it
    /// is a safe disposable profile); null in a normal install.
    /// </summary>
    private static class QaWorkspaceProbe
    {
        internal static string? Read() =>
            LauncherRuntimeOptions.HasIsolatedQaStorage
                ? LauncherRuntimeOptions.ResolveSafeQaStorageProfile(
                    Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR"),
                    LauncherRuntimeOptions.GetDefaultAppDataFolder())
                : null;
    }

    /// <summary>
    /// Checkpoints a QA lab harness can watch: reaching one leaves a marker file
    /// (qa-signals/&lt;checkpoint&gt;.reached) in the QA workspace. Nothing happens outside a QA run.
    /// </summary>
    private static class QaLabSignals
    {
        internal const string AwaitingReceiptSigning = "awaiting-receipt-signing";

        /// <summary>Marks the checkpoint as reached; false outside a QA run or when the marker cannot be written.</summary>
        internal static bool TryPauseAfterCheckpoint(string checkpoint)
        {
            if (QaWorkspaceProbe.Read() is not { } workspace)
                return false;
            try
            {
                var directory = Path.Combine(workspace, "qa-signals");
                Directory.CreateDirectory(directory);
                File.WriteAllText(Path.Combine(directory, checkpoint + ".reached"),
                    DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>The contact-clipboard faults a QA run can arm (VELLATOR_QA_FAULTS).</summary>
    private static class ContactClipboardQaFaults
    {
        internal const string PauseBeforeReceiptSigning = "contact-clipboard-pause-before-receipt-signing";
        internal const string DurableAckResponseLost = "contact-clipboard-durable-ack-response-lost";
        internal const string IncomingListingLags = "contact-clipboard-incoming-listing-lags";
        private static readonly TimeSpan MaxPause = TimeSpan.FromMinutes(5);

        /// <summary>
        /// With the pause fault armed in a QA workspace, waits before the receipt is signed until the
        /// harness drops qa-signals/awaiting-receipt-signing.release (or five minutes pass, or the
        /// operation is cancelled). Returns at once otherwise.
        /// </summary>
        internal static async Task MaybePauseBeforeReceiptSigningAsync(
            string? workspace, TransferFaultInjection faults, CancellationToken ct)
        {
            if (workspace is null || !faults.IsArmed(PauseBeforeReceiptSigning))
                return;
            var release = Path.Combine(workspace, "qa-signals", QaLabSignals.AwaitingReceiptSigning + ".release");
            var deadline = DateTimeOffset.UtcNow + MaxPause;
            while (!File.Exists(release) && DateTimeOffset.UtcNow < deadline)
                await Task.Delay(TimeSpan.FromMilliseconds(100), ct);
        }
    }

    /// <summary>
    /// QA fault: the copied acknowledgement reaches the relay (it is durable there) but its answer
    /// is lost on the way back, for an offer of a contact whose operation is still running here.
    /// </summary>
    private static class ContactClipboardDurableAckQaFilter
    {
        internal static ContactClipboardWireResult<ContactClipboardOfferDto> HideAcknowledgement(
            TransferOperationContext scope,
            ContactClipboardOfferDto offer,
            ContactClipboardWireResult<ContactClipboardOfferDto> result,
            bool? contactClipboardCapability,
            IReadOnlyCollection<string> runningOfferIds,
            TransferFaultInjection faults)
        {
            if (!faults.IsArmed(ContactClipboardQaFaults.DurableAckResponseLost)
                || contactClipboardCapability != true
                || !result.Succeeded
                || !runningOfferIds.Contains(offer.OfferId, StringComparer.Ordinal))
                return result;
            DiagLog.Step("QA", $"durable acknowledgement answer hidden offer={offer.OfferId} relay={scope.RelayBaseUrl}");
            return new ContactClipboardWireResult<ContactClipboardOfferDto>(
                default, new ContactClipboardWireError(System.Net.HttpStatusCode.GatewayTimeout, "qa_ack_response_lost", true, null));
        }
    }

    /// <summary>
    /// QA fault: the recipient's incoming listing lags behind, leaving out the offers of a sender
    /// that still have an operation running here.
    /// </summary>
    private static class TargetOwnerContactClipboardFilter
    {
        internal static ContactClipboardWireResult<ContactClipboardOfferPage> Filter(
            TransferOperationContext scope,
            bool? contactClipboardCapability,
            ContactClipboardWireResult<ContactClipboardOfferPage> page,
            Func<string?, IReadOnlyCollection<string>> runningOfferIds,
            TransferFaultInjection faults)
        {
            if (!faults.IsArmed(ContactClipboardQaFaults.IncomingListingLags)
                || contactClipboardCapability != true
                || !page.Succeeded
                || page.Value is not { } value)
                return page;
            var kept = value.Items
                .Where(item => !runningOfferIds(item.SenderParticipantId).Contains(item.OfferId, StringComparer.Ordinal))
                .ToList();
            if (kept.Count == value.Items.Count)
                return page;
            DiagLog.Step("QA", $"incoming listing lags: {value.Items.Count - kept.Count} offer(s) held back relay={scope.RelayBaseUrl}");
            return new ContactClipboardWireResult<ContactClipboardOfferPage>(value with { Items = kept }, null);
        }
    }

    /// <summary>Why a manual-transfer preparation ended without a client (a manual_e2e_* code).</summary>
    private sealed record ManualTransferPreparationFailure(string ReasonCode);

    /// <summary>A preparation step that failed but left the client usable (registration is retried on use).</summary>
    private sealed record ManualTransferPreparationDegradation(string Step, string ReasonCode);

    /// <summary>A preparation's result: the account's manual-transfer client, or the failure that ended it.</summary>
    private sealed record ManualTransferPreparation(
        ManualTransferE2eClient? Client,
        ManualTransferPreparationFailure? TerminalFailure);

    /// <summary>
    /// Prepares the account's manual-transfer client for a request captured as server, owner,
    /// device, generation and lifecycle epoch: a bearer must be had (from the provider, else from
    /// the candidate folders' sessions), the client is taken from the window's cache, and its
    /// registration with the relay is ensured. A missing sign-in, a changed request or a local key
    /// failure ends it (told to <paramref name="onTerminalFailure"/>); a registration the relay
    /// could not confirm now is told to <paramref name="onDegradation"/> and the client still
    /// returned.
    /// </summary>
    private async Task<ManualTransferPreparation> PrepareManualTransferAsync(
        string server,
        string? owner,
        string device,
        long generation,
        string[]? candidateFolders,
        string? activeFolder,
        long lifecycleEpoch,
        Func<Task<string?>> accessToken,
        CancellationToken ct,
        Action<ManualTransferPreparationFailure> onTerminalFailure,
        Action<ManualTransferPreparationDegradation> onDegradation)
    {
        ManualTransferPreparation fail(string reasonCode)
        {
            var failure = new ManualTransferPreparationFailure(reasonCode);
            onTerminalFailure(failure);
            return new ManualTransferPreparation(null, failure);
        }

        if (!IsCurrentTransferRequest(server, owner, device, generation, lifecycleEpoch))
            return fail("manual_e2e_session_changed");
        var token = await accessToken();
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(token))
        {
            IEnumerable<string?>? folders = candidateFolders ?? (activeFolder is null ? null : new[] { activeFolder });
            token = await _auth.ResolveFreshAccountAccessTokenAsync(server, folders, ct);
        }
        if (string.IsNullOrWhiteSpace(token))
            return fail("manual_e2e_sign_in_required");
        if (!IsCurrentTransferRequest(server, owner, device, generation, lifecycleEpoch))
            return fail("manual_e2e_session_changed");

        ManualTransferE2eClient client;
        try
        {
            client = GetManualTransferE2eClient();
        }
        catch (ManualTransferE2eException error)
        {
            return fail(error.Code);
        }
        try
        {
            await client.EnsureRegisteredAsync(CreateAccountManualTransferControl(CaptureFolderE2eLifecycleToken()), ct);
        }
        catch (ManualTransferE2eException error) when (
            error.Code == "manual_e2e_session_changed"
            || ManualTransferE2eRefusal.NeedsLocalKeyRecovery(error.Code)
            || ManualTransferE2eRefusal.IsLocalKeyStoreUnavailable(error.Code))
        {
            return fail(error.Code);
        }
        catch (ManualTransferE2eException error)
        {
            onDegradation(new ManualTransferPreparationDegradation("register", error.Code));
        }
        catch (ManualTransferE2eHttpException error)
        {
            onDegradation(new ManualTransferPreparationDegradation("register", "HTTP " + (int)error.Status));
        }
        catch (HttpRequestException error)
        {
            onDegradation(new ManualTransferPreparationDegradation("register", error.GetType().Name));
        }
        return new ManualTransferPreparation(client, null);
    }

    /// <summary>
    /// The account bearer for a manual-transfer request of this server, owner, device and
    /// generation: fresh from the account session, recovering it from the candidate folders (else
    /// the active folder) when needed. Null once the request is no longer current or its lifecycle
    /// ended.
    /// </summary>
    private async Task<string?> ResolveManualTransferTokenAsync(
        string server,
        string? owner,
        string device,
        long generation,
        IReadOnlyList<string>? candidateFolders,
        string? activeFolder,
        CancellationToken lifecycle,
        CancellationToken operation)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifecycle, operation);
        bool current() => !lifecycle.IsCancellationRequested
            && _accountGeneration.IsCurrent(generation)
            && string.Equals(_deviceId, device, StringComparison.Ordinal)
            && string.Equals(_settingsService.Raw?.UserId?.Trim(), owner, StringComparison.Ordinal);
        if (!current())
            return null;
        IEnumerable<string?>? folders = candidateFolders ?? (activeFolder is null ? null : new[] { activeFolder });
        var token = await _auth.ResolveFreshAccountAccessTokenAsync(server, folders, linked.Token);
        return current() && !string.IsNullOrWhiteSpace(token) ? token : null;
    }

    /// <summary>
    /// The account bearer for the manual-transfer client of this participant, device and scope
    /// (only while it is the window's cached client): the account session rotated at the relay;
    /// with <paramref name="allowSessionRecovery"/> a folder session may stand in when rotation
    /// fails. Null otherwise.
    /// </summary>
    private async Task<string?> ResolveManualTransferTokenAsync(
        string server,
        string participantAccountId,
        string deviceId,
        string transferScope,
        bool allowSessionRecovery,
        CancellationToken ct)
    {
        ManualTransferE2eClient? cached;
        lock (_manualE2eGate)
            cached = _manualE2e;
        if (cached is null
            || cached.ParticipantAccountId != participantAccountId
            || cached.DeviceId != deviceId
            || cached.TransferScope != transferScope
            || _auth.ReadAccountSession()?.DeviceId != deviceId)
            return null;
        var refreshed = await _auth.TryRefreshAccountSessionAsync(server, ct);
        if (!string.IsNullOrWhiteSpace(refreshed?.AccessToken))
            return refreshed.AccessToken;
        if (!allowSessionRecovery)
            return null;
        var token = await _auth.ResolveFreshAccountAccessTokenAsync(server, BuildSessionCandidateFolders(), ct);
        return string.IsNullOrWhiteSpace(token) ? null : token;
    }
}
