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
}
