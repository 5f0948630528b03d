using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

// Members of MainWindow that the pieces MainWindow.2*.cs call and no piece declares (group 2).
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
    /// True when the folder's owner, who sent the invitation, is an active contact of this account
    /// (neither removed nor blocked nor unknown).
    /// </summary>
    private bool IsMembershipSenderActiveContact(string folderId)
    {
        var snapshot = _contactStore.Current;
        var folder = snapshot.Folders.FirstOrDefault(f =>
            string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        if (folder is null || string.IsNullOrWhiteSpace(folder.OwnerUserId))
            return false;
        return snapshot.Contacts.Any(c =>
            string.Equals(c.ContactUserId, folder.OwnerUserId, StringComparison.Ordinal)
            && c.Status == ContactStatus.Active);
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
}
