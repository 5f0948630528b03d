/*
 * Lists relay share links for this device, probes upload-session access, drives the self-serve
 * invite accept and mint paths, refreshes plan state after an upgrade hand-off, and re-runs
 * account key recovery for a pending join approval. The server URL comes from ServerUrlTextBox and
 * is trimmed before use, and account tokens are resolved before each relay call. Errors are mostly
 * folded into return tuples, probe records or user log entries; only the plan refresh lets a
 * usage-refresh exception escape. The join-recovery path snapshots a clipboard lifecycle and
 * applies UI changes only while that snapshot still matches.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Collections.Concurrent;
using VellaTor.Core.Auth;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using VellaTor.Core.Transfers;
using System.Threading;
using System.Threading.Tasks;
using QRCoder;
using System.Buffers.Binary;
using System.Text.RegularExpressions;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    private async Task RefreshManageRelayLinksAsync()
    {
        // Clearing up front means each early exit presents an empty list once the chrome is
        // synced.
        _manageRelayLinks.Clear();
        // Whitespace and a trailing '/' are removed so the path below joins cleanly. A blank or
        // relative URL never reaches the network.
        var serverUrlForLinks = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrlForLinks) || !Uri.TryCreate(serverUrlForLinks, UriKind.Absolute, out _))
        {
            SyncManageRelayLinkChrome();
            return;
        }

        try
        {
            var relayListBase = RelayEndpointResolver.ResolveApiBaseUrl(serverUrlForLinks);
            // ConfigureAwait(true) brings the continuation back to the captured context, where the
            // list and chrome are then updated. A missing bearer ends the refresh like a bad URL.
            var bearer = await ResolveAccountBearerAsync(relayListBase).ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(bearer))
            {
                SyncManageRelayLinkChrome();
                return;
            }

            // The bearer client times out after 10 seconds and is disposed when the method
            // returns.
            using var http = BuildAccountBearerClient(
                bearer,
                TimeSpan.FromSeconds(10),
                serverUrlForLinks);
            // The device id is escaped for the query string, and the request caps results at 100
            // links with no paging.
            var url = $"{serverUrlForLinks}/share-links?deviceId={Uri.EscapeDataString(_deviceId)}&limit=100";
            using var resp = await http.GetAsync(url).ConfigureAwait(true);
            if (!resp.IsSuccessStatusCode)
            {
                SyncManageRelayLinkChrome();
                return;
            }

            var payload = await resp.Content.ReadFromJsonAsync<ShareLinksResponse>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            var now = DateTimeOffset.UtcNow;
            // If the payload or its Links is null, nothing is added and the chrome is still synced
            // with an empty list.
            foreach (var link in payload?.Links ?? [])
            {
                // Rows whose Actor is not "sender" (ignoring case) are dropped.
                if (!string.Equals(link.Actor, "sender", StringComparison.OrdinalIgnoreCase))
                    continue;
                // The local share-link lookup and the process key-custody check go in as
                // delegates, combining server data with local state per row.
                _manageRelayLinks.Add(BuildManageRelayLinkRow(
                    link,
                    now,
                    ShareLinkLocalStore.TryGet,
                    MacOwnKeyCustody.IsCurrentProcessCustody));
            }

            SyncManageRelayLinkChrome();
        }
        catch (Exception ex)
        {
            AppendUserLog($"Could not list share links: {ex.Message}");
            SyncManageRelayLinkChrome();
        }
    }

    /// <summary>
    /// Sends a POST to the upload-sessions path with X-Account-Token set. An HTTP error keeps its
    /// status code with no account or plan details, and any exception yields HttpStatus 0 so
    /// "unreachable" differs from a server rejection.
    /// </summary>
    private async Task<UploadSessionProbe> ProbeUploadSessionAsync(string apiBaseUrl, string accessToken)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{apiBaseUrl.TrimEnd('/')}/upload-sessions");
            req.Headers.TryAddWithoutValidation("X-Account-Token", accessToken);
            var resp = await _http.SendAsync(req).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return new UploadSessionProbe(
                    HttpStatus: (int)resp.StatusCode,
                    HasAgentAccount: false,
                    PlanName: null,
                    FolderRole: null);
            }
            return await ParseSessionProbeAsync(resp.Content).ConfigureAwait(false);
        }
        catch
        {
            return new UploadSessionProbe(
                HttpStatus: 0,
                HasAgentAccount: false,
                PlanName: null,
                FolderRole: null);
        }
    }

    /// <summary>
    /// Requires a verified user id. Missing preconditions come back as a reason string rather than
    /// an exception.
    /// </summary>
    private async Task<(bool Ok, string? Detail)> SelfServeInviteAcceptAsync()
    {
        var userId = _verifiedUserId;
        if (string.IsNullOrWhiteSpace(userId))
        {
            return (false, "no verified userId (device not fully signed in)");
        }
        var pending = PendingFolderStagingStore.All();
        // Staged pending folders take priority, using the first one. Otherwise the first incoming
        // folder invitation is used.
        var resolvedFolderId = pending is { Count: >= 1 } && pending[0] is { } stagedFolder
            ? stagedFolder.FolderId
            : _contactStore.Current.IncomingFolderInvitations.FirstOrDefault()?.FolderId;
        if (string.IsNullOrWhiteSpace(resolvedFolderId))
        {
            return (false, "no pending membership to accept");
        }
        // Uses the single-flight accept path with peer grant requests auto-accepted and the
        // key-recovery route turned on.
        var ok = await AcceptMembershipWithSingleFlightAsync(
                resolvedFolderId,
                userId,
                autoAcceptPeerGrantRequests: true,
                useKeyRecoveryPath: true)
            .ConfigureAwait(false);
        return ok
            ? (true, null)
            : (false, $"accept failed for folder {resolvedFolderId}");
    }

    /// <summary>
    /// The trimmed id must match a folder in _folders, so padded input like " f1 " still resolves
    /// to "f1".
    /// </summary>
    private async Task<(bool Ok, string? Detail, string? JoinUrl)> SelfServeInviteMintAsync(string? folderId)
    {
        var id = (folderId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(id) || _folders.All(f => f.FolderId != id))
            return (false, "folder is not registered on this device", null);
        var apiBaseUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (!Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out _))
            return (false, "server URL is invalid", null);
        // The token and invite service use the canonical API base, not the raw text box string.
        var canonicalApiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl(apiBaseUrl);
        var accountAccessToken = await _auth
            .ResolveFreshAccountAccessTokenAsync(
                canonicalApiBaseUrl,
                BuildSessionCandidateFolders())
            .ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(accountAccessToken))
            return (false, "account session is unavailable", null);
        // 10080 minutes is 7 days (7 × 24 × 60). The invite has unlimited uses and carries the
        // Reader role in wire form.
        var invite = new InviteService(canonicalApiBaseUrl, string.Empty, AppendLog);
        var created = await invite.CreateInviteAsync(
                id, _deviceId, EnsureLocalDeviceName(),
                ttlMinutes: 10080, maxUses: null,
                initialAccessToken: accountAccessToken,
                folderRole: ContactFolderVocabulary.ToShareableWireRole(FolderRole.Reader))
            .ConfigureAwait(false);
        if (!created.IsSuccess || created.Value is null)
        {
            // Uses the service's error message when present, otherwise the failure reason's enum
            // name.
            return (false, created.ErrorMessage ?? created.FailureReason.ToString(), null);
        }
        // A join URL is returned only if the key envelope upload also yields an id. An invite
        // without one is reported as a failure.
        var envelopeId = await TryUploadInviteEnvelopeAsync(
                invite,
                id,
                created.Value,
                accountAccessToken)
            .ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(envelopeId))
        {
            return (false, "folder key envelope was not uploaded", null);
        }
        return (true, null, AppendWrapSecretToJoinUrl(created.Value.JoinUrl, envelopeId));
    }

    private async Task UpgradeSelfServePlanGateAsync()
    {
        // A null plan state reads as "free" on both sides of the comparison.
        var currentPlan = _planState?.Plan ?? "free";
        if (RefreshPlanButton is not null) RefreshPlanButton.IsEnabled = false;
        if (PlansHandoffRow is not null) PlansHandoffRow.IsVisible = true;
        if (PlansHandoffText is not null) PlansHandoffText.Text = VellaTor.Core.Localization.Loc.T("Plans_RefreshChecking");
        // The refresh button comes back in the finally even when the refresh throws. The exception
        // then escapes and the comparison never runs.
        try
        {
            await RefreshRelayUsageAsync();
        }
        finally
        {
            if (RefreshPlanButton is not null) RefreshPlanButton.IsEnabled = true;
        }
        var newPlan = _planState?.Plan ?? "free";
        // Only a change to a plan other than "free" counts as an upgrade. For example,
        // "free"→"team" re-renders and records analytics, while "team"→"free" or no change shows
        // the unchanged message.
        if (!string.Equals(currentPlan, newPlan, StringComparison.Ordinal) && newPlan != "free")
        {
            if (PlansHandoffText is not null) PlansHandoffText.Text = VellaTor.Core.Localization.Loc.TF("Plans_UpgradedFmt", PlanDisplayName(newPlan));
            RenderPlansState();
            VellaTor.Core.Diagnostics.ProductAnalytics.Capture("plan_refresh_succeeded", new Dictionary<string, object?> { ["plan"] = newPlan });
        }
        else
        {
            if (PlansHandoffText is not null) PlansHandoffText.Text = VellaTor.Core.Localization.Loc.T("Plans_PlanUnchanged");
        }
    }

    private async Task ApprovalIndicationClearAwaitingDeviceKeyGateAfterAccountKeyRecoveryReturnedAsync()
    {
        // Skips when recovery is not required or another key recovery or device key gate operation
        // is in progress.
        if (!_joinGrantRecoveryRequired
            || _accountKeyRecoveryInFlight
            || _ownDeviceKeyGate.Busy)
        {
            return;
        }

        var request = _pendingJoinApprovalRequest;
        // All join identifiers must agree on one request, and both the access token and server URL
        // must be present.
        if (request is null
            || string.IsNullOrWhiteSpace(_pendingJoinRequestId)
            || request.JoinRequestId != _pendingJoinRequestId
            || _joinGrantRecoveryRequestId != _pendingJoinRequestId
            || string.IsNullOrWhiteSpace(_pendingJoinApprovalAccessToken)
            || string.IsNullOrWhiteSpace(_pendingJoinApprovalApiServerUrl))
        {
            return;
        }

        // Captures the clipboard lifecycle and the owner, device, token and server.
        // clipboardCurrent compares against that capture so a stale run cannot touch UI for a
        // different request.
        var clipboardLifecycle = CaptureContactClipboardLifecycle(out var clipboardGeneration);
        var lifecycleOwner = _verifiedUserId;
        var lifecycleDevice = _deviceId;
        var lifecycleToken = _pendingJoinApprovalAccessToken;
        var lifecycleServer = _pendingJoinApprovalApiServerUrl;
        bool clipboardCurrent()
            => IsClipboardLifecycleCurrent(
                clipboardLifecycle,
                clipboardGeneration,
                lifecycleOwner,
                lifecycleDevice,
                lifecycleToken,
                lifecycleServer);
        if (!clipboardCurrent())
            return;

        // Resets the latch and disables the controls before awaiting, so nothing can be approved
        // mid-recovery.
        _joinGrantRecoveryReturned = false;
        ApproveJoinRecoveryComparedCheckBox.IsChecked = false;
        ApproveJoinRecoveryComparedCheckBox.IsVisible = false;
        ApproveJoinKeyRecoveryButton.IsEnabled = false;
        ApproveJoinAllowButton.IsEnabled = false;
        var recoveryReturned = false;
        try
        {
            // recoveryReturned becomes true only on a normal return. On failure just the exception
            // type name is logged.
            await RecoverOwnAccountKeysAsync(false);
            recoveryReturned = true;
        }
        catch (Exception ex)
        {
            DiagLog.Warn("CONTACT-CLIPBOARD", $"join key recovery unavailable type={ex.GetType().Name}");
        }
        finally
        {
            // This is a fail-closed local UI latch only: failed recovery
            // cannot unlock Allow.
            if (clipboardCurrent())
            {
                _joinGrantRecoveryReturned = recoveryReturned;
                ApproveJoinKeyRecoveryButton.IsEnabled = true;
                ApproveJoinRecoveryComparedCheckBox.IsChecked = false;
                // The unticked comparison checkbox is shown only after a successful recovery.
                // Allow remains disabled either way.
                ApproveJoinRecoveryComparedCheckBox.IsVisible = recoveryReturned;
                ApproveJoinAllowButton.IsEnabled = false;
            }
        }
    }

    private async Task<string?> ResolveManualTransferAccessTokenAsync(
        ManualTransferE2eClient service,
        string server,
        CancellationToken ct)
    {
        // Checked before starting and again after the await, since session preparation can take
        // long enough for the service to stop being current.
        service.CheckCurrent(ct);
        // The generation is captured before the owner read, and the commit predicate checks both.
        // No owner means null is returned without a server call.
        var generation = _accountGeneration.Capture();
        var owner = _auth.ReadAccountSession()?.OwnerUserId;
        if (string.IsNullOrWhiteSpace(owner))
            return null;
        var session = await _auth.PrepareManualTransferAccountSessionAsync(
            server,
            Array.Empty<string>(),
            owner,
            service.DeviceId,
            true,
            ct,
            commit => IsManualTransferAccountCommitCurrent(service, generation, owner, commit));
        service.CheckCurrent(ct);
        return session?.AccessToken;
    }
}
