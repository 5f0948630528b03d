/*
 * Fills the relay share-link list, probes the relay's upload-session endpoint, runs the self-serve
 * invite accept and mint flows, refreshes the plan after an upgrade, and re-runs account key
 * recovery for a pending join approval. Most methods read the server URL from ServerUrlTextBox,
 * normalise it, and resolve an account token before calling the relay. Failures come back as
 * tuples, probe records or log lines rather than exceptions. The one exception is the plan
 * refresh, which lets an error from the usage refresh propagate. The join-recovery method captures
 * a clipboard lifecycle snapshot first and only writes UI state while that snapshot is still
 * current.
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
        // The list is cleared before any check, so every early return below leaves it empty when
        // SyncManageRelayLinkChrome runs.
        _manageRelayLinks.Clear();
        // Trimming whitespace and a trailing slash lets the query path below be joined with a
        // single '/'. Empty or non-absolute input skips the network call entirely.
        var serverUrlForLinks = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrlForLinks) || !Uri.TryCreate(serverUrlForLinks, UriKind.Absolute, out _))
        {
            SyncManageRelayLinkChrome();
            return;
        }

        try
        {
            var relayListBase = RelayEndpointResolver.ResolveApiBaseUrl(serverUrlForLinks);
            // ConfigureAwait(true) resumes on the captured context, so the later changes to
            // _manageRelayLinks and the chrome sync run there. A missing bearer is treated like an
            // invalid URL.
            var bearer = await ResolveAccountBearerAsync(relayListBase).ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(bearer))
            {
                SyncManageRelayLinkChrome();
                return;
            }

            // The client carries the bearer and a 10 second timeout. It is disposed when the
            // method exits.
            using var http = BuildAccountBearerClient(
                bearer,
                TimeSpan.FromSeconds(10),
                serverUrlForLinks);
            // The device id is URL-escaped. The server is asked for at most 100 links in one call,
            // with no paging here.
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
            // A null payload or null Links collection iterates nothing, so the list ends up empty
            // but is still synced.
            foreach (var link in payload?.Links ?? [])
            {
                // Only rows whose Actor is "sender", compared case-insensitively, are shown. Other
                // actors are skipped.
                if (!string.Equals(link.Actor, "sender", StringComparison.OrdinalIgnoreCase))
                    continue;
                // The local share-link store lookup and the process key-custody check are passed
                // as delegates, so each row is built from both server and local state.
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
    /// POSTs to the upload sessions endpoint with the account token in X-Account-Token. A
    /// non-success reply returns its status code with no account or plan data. Any exception
    /// returns HttpStatus 0, so callers can tell "no response" from an HTTP error.
    /// </summary>
    private async Task<RelaySessionProbe> ProbeUploadSessionAsync(string apiBaseUrl, string accessToken)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{apiBaseUrl.TrimEnd('/')}/upload/sessions");
            req.Headers.TryAddWithoutValidation("X-Account-Token", accessToken);
            var resp = await _http.SendAsync(req).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return new RelaySessionProbe(
                    HttpStatus: (int)resp.StatusCode,
                    HasAgentAccount: false,
                    PlanName: null,
                    FolderRole: null);
            }
            return await ParseSessionProbeAsync(resp.Content).ConfigureAwait(false);
        }
        catch
        {
            return new RelaySessionProbe(
                HttpStatus: 0,
                HasAgentAccount: false,
                PlanName: null,
                FolderRole: null);
        }
    }

    /// <summary>
    /// Needs a verified user id. It returns a human-readable reason instead of throwing when a
    /// precondition is missing.
    /// </summary>
    private async Task<(bool Ok, string? Detail)> SelfServeInviteAcceptAsync()
    {
        var userId = _verifiedUserId;
        if (string.IsNullOrWhiteSpace(userId))
        {
            return (false, "no verified userId (device not fully signed in)");
        }
        var pending = PendingFolderStagingStore.All();
        // The first staged pending folder wins. Only when the staging store is empty does it fall
        // back to the first incoming folder invitation in the contact store.
        var resolvedFolderId = pending is { Count: >= 1 } && pending[0] is { } stagedFolder
            ? stagedFolder.FolderId
            : _contactStore.Current.IncomingFolderInvitations.FirstOrDefault()?.FolderId;
        if (string.IsNullOrWhiteSpace(resolvedFolderId))
        {
            return (false, "no pending membership to accept");
        }
        // Acceptance goes through the single-flight path with peer grant auto-accept and the
        // key-recovery route both enabled.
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
    /// The folder must already be in _folders. The id is trimmed first, so " abc " matches "abc".
    /// </summary>
    private async Task<(bool Ok, string? Detail, string? JoinUrl)> SelfServeInviteMintAsync(string? folderId)
    {
        var id = (folderId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(id) || _folders.All(f => f.FolderId != id))
            return (false, "folder is not registered on this device", null);
        var apiBaseUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (!Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out _))
            return (false, "server URL is invalid", null);
        // The token is resolved against the canonicalised base URL, not the raw text box value.
        var canonicalApiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl(apiBaseUrl);
        var accountAccessToken = await _auth
            .ResolveFreshAccountAccessTokenAsync(
                canonicalApiBaseUrl,
                BuildSessionCandidateFolders())
            .ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(accountAccessToken))
            return (false, "account session is unavailable", null);
        // The invite lasts 10080 minutes (7 × 24 × 60, i.e. 7 days), has no use limit, and grants
        // the Reader role converted to its wire form.
        var invite = new InviteService(canonicalApiBaseUrl, string.Empty, AppendLog);
        var created = await invite.CreateInviteAsync(
                id, _deviceId, EnsureLocalDeviceName(),
                ttlMinutes: 10080, maxUses: null,
                initialAccessToken: accountAccessToken,
                folderRole: ContactFolderVocabulary.ToShareableWireRole(FolderRole.Reader))
            .ConfigureAwait(false);
        if (!created.IsSuccess || created.Value is null)
        {
            // Prefers the service's error message and falls back to the failure reason's enum
            // name.
            return (false, created.ErrorMessage ?? created.FailureReason.ToString(), null);
        }
        // Success needs both a created invite and an uploaded key envelope. An invite with no
        // envelope id is reported as failed and no join URL is returned.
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
        // A null plan state counts as "free" both before and after the refresh, so a missing state
        // never registers as a change.
        var currentPlan = _planState?.Plan ?? "free";
        if (RefreshPlanButton is not null) RefreshPlanButton.IsEnabled = false;
        if (PlansHandoffRow is not null) PlansHandoffRow.IsVisible = true;
        if (PlansHandoffText is not null) PlansHandoffText.Text = VellaTor.Core.Localization.Loc.T("Plans_RefreshChecking");
        // The finally re-enables the refresh button even if the usage refresh throws. The
        // exception still propagates and skips the comparison below.
        try
        {
            await RefreshRelayUsageAsync();
        }
        finally
        {
            if (RefreshPlanButton is not null) RefreshPlanButton.IsEnabled = true;
        }
        var newPlan = _planState?.Plan ?? "free";
        // Reports an upgrade only when the plan changed to something other than "free". For
        // example, "free"→"pro" shows the upgraded text and re-renders, while "pro"→"free" shows
        // the unchanged text.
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
        // Does nothing unless join-grant recovery is required and neither account key recovery nor
        // the device key gate is already busy.
        if (!_joinGrantRecoveryRequired
            || _accountKeyRecoveryInFlight
            || _ownDeviceKeyGate.Busy)
        {
            return;
        }

        var request = _pendingJoinApprovalRequest;
        // The pending request, its id and the recovery request id must all refer to the same join
        // request, with a token and server URL present.
        if (request is null
            || string.IsNullOrWhiteSpace(_pendingJoinRequestId)
            || request.JoinRequestId != _pendingJoinRequestId
            || _joinGrantRecoveryRequestId != _pendingJoinRequestId
            || string.IsNullOrWhiteSpace(_pendingJoinApprovalAccessToken)
            || string.IsNullOrWhiteSpace(_pendingJoinApprovalApiServerUrl))
        {
            return;
        }

        // Snapshots the clipboard lifecycle plus owner, device, token and server. clipboardCurrent
        // re-checks all of them, so work started for one request cannot update UI after any of
        // them changes.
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

        // The latch and controls are reset before the await, so Allow and the recovery button stay
        // disabled while recovery runs.
        _joinGrantRecoveryReturned = false;
        ApproveJoinRecoveryComparedCheckBox.IsChecked = false;
        ApproveJoinRecoveryComparedCheckBox.IsVisible = false;
        ApproveJoinKeyRecoveryButton.IsEnabled = false;
        ApproveJoinAllowButton.IsEnabled = false;
        var recoveryReturned = false;
        try
        {
            // Only a normal return sets recoveryReturned. An exception is logged with just its
            // type name and leaves it false.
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
                // The comparison checkbox reappears unticked only after a successful recovery.
                // Allow stays disabled in both outcomes.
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
        // The service is checked against the cancellation token before any work and again after
        // the await, because session preparation can outlast the service's current state.
        service.CheckCurrent(ct);
        // The account generation is captured before the owner is read, and the commit callback
        // compares against that capture and owner. With no signed-in owner it returns null without
        // contacting the server.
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
