using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Members of MainWindow that its pieces call and no piece declared.
public partial class MainWindow
{
    /// <summary>The user id that stands in for an account whose id was never stored.</summary>
    internal static class CatchupUserCoordinator
    {
        internal const string LoggedInSentinel = "logged-in";
    }

    /// <summary>What kind of content a transfer or link carries; ordered, so <c>&lt;= Text</c> means plain text.</summary>
    internal enum TransferClipboardClass
    {
        Text = 0,
        Image = 1,
        File = 2,
    }

    /// <summary>Size limits of content that is shown inline instead of as a file.</summary>
    internal static class ClipboardPayloadLimits
    {
        /// <summary>Longest text shown inline; 0 would mean no limit.</summary>
        internal static int? TextCharLimit => ClipboardHistoryPreview.MaxPreviewTextCharacters;
    }

    /// <summary>Fixed parts of share-link URLs.</summary>
    internal static class ShareLinkPolicyIdentifiers
    {
        /// <summary>The scheme prefix dropped from a link for its short display form.</summary>
        internal const string LinkUrlPrefix = "https://";
    }

    /// <summary>Repaints every device row's tunnel fields from the remote-access service's open tunnels.</summary>
    private void ApplyTunnelStateToRoster()
    {
        foreach (var device in _devices)
        {
            var snapshot = _remoteAccess.TunnelState(device.DeviceId);
            device.HasOpenTunnel = snapshot is not null;
            device.TunnelPort = snapshot?.LocalPort ?? 0;
            device.TunnelSshUsername = snapshot?.SshUsername ?? string.Empty;
            device.TunnelSshCommand = snapshot?.SshCommand ?? string.Empty;
            device.TunnelAvailability = snapshot?.Availability ?? default;
            device.ActiveTunnelConnections = snapshot?.ActiveConnections ?? 0;
            device.LastTunnelSessionDisconnected = snapshot?.LastSessionDisconnected ?? false;
        }
    }

    /// <summary>The account and device a settings reload must still belong to.</summary>
    private LauncherSettingsAccountFacts CurrentSettingsFacts() =>
        new(_verifiedUserId ?? _settingsService.Raw?.UserId, _deviceId);

    /// <summary>
    /// Saves a folder record merged onto the settings committed on disk: the committed received
    /// folder wins, and a folder whose committed path moved somewhere other than the record's path
    /// or the path expected before a rebind refuses the save. With
    /// <paramref name="trustRelayCommittedMerge"/> the committed server bindings are kept as the
    /// relay confirmed them.
    /// </summary>
    private async Task<bool> TrySaveMergedFolderSettingsAsync(
        LauncherSettings folderRecord,
        string? expectedPreviousBindingPath,
        Func<bool>? bindingCurrent,
        bool trustRelayCommittedMerge,
        TransferOperationContext? expectedContext)
    {
        bool Current() => (bindingCurrent?.Invoke() ?? true)
            && (!expectedContext.HasValue || IsCurrentTransferContext(expectedContext.Value));
        if (!Current())
            return false;
        var committed = _settingsService.Raw;
        var merged = ImmediateSettingChange.PreserveCommitted(
            folderRecord with { ReceivedFolder = committed?.ReceivedFolder ?? folderRecord.ReceivedFolder },
            committed);
        if (committed is not null)
        {
            foreach (var folder in folderRecord.Folders ?? new List<FolderEntry>())
            {
                var persisted = committed.Folders?.FirstOrDefault(f => f.FolderId == folder.FolderId);
                if (persisted is not null
                    && persisted.LocalPath != folder.LocalPath
                    && persisted.LocalPath != expectedPreviousBindingPath)
                {
                    return false;
                }
            }
            if (trustRelayCommittedMerge && committed.ServerBindings is not null)
                merged = merged with { ServerBindings = committed.ServerBindings };
        }
        return await _settingsService.SaveRecordGatedAsync(merged, Current);
    }

    /// <summary>
    /// The relay routes behind the transfers screen's manual-file paths: <c>received/{device}</c>
    /// (with <c>includeHistory=1</c>) is the account's manual-transfer history, served at
    /// <c>/manual-transfers/sent</c> in account scope (this device's sends and the account's other
    /// devices' sends, those to this device among them); other paths stay under
    /// <c>/manual-files/</c>, where the relay serves <c>records/received/{device}</c> (the clipboard
    /// history, Program.42's ListClipboardEventsAsync).
    /// </summary>
    internal static class ManualFilesApiUrls
    {
        internal static string Build(string apiBaseUrl, string relativePath)
        {
            var baseUrl = apiBaseUrl.Trim().TrimEnd('/');
            var path = relativePath.TrimStart('/');
            var segments = path.Split('?')[0].Split('/');
            return segments is ["received", var device]
                ? ManualSentHistoryUrl(baseUrl, Uri.UnescapeDataString(device))
                : baseUrl + "/manual-files/" + path;
        }
    }

    /// <summary>
    /// Confirms this launcher's device identity for the signed-in account: a placeholder or
    /// malformed device id is replaced by a fresh one, and an account session that is bound to a
    /// different device id blocks sync until the identity is repaired. True when sync may run.
    /// </summary>
    private async Task<bool> EnsureUniqueLocalDeviceIdentityAsync()
    {
        ConfigureFileSendCoordinator();
        await Task.Yield();
        if (AuthTokenService.IsPlaceholderDeviceId(_deviceId)
            || !VellaTor.Core.Auth.DeviceAuthContracts.IsValidDeviceId(_deviceId))
        {
            var fresh = Guid.NewGuid().ToString("N");
            DiagLog.Step("AUTH", "device id was a placeholder or malformed; a fresh one was minted");
            // The id and the settings it is saved with belong to the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                SetDeviceId(fresh);
                SaveSettings();
            });
        }

        var session = _auth.ReadAccountSession();
        if (session?.DeviceId is { Length: > 0 } boundDeviceId
            && !AuthTokenService.IsPlaceholderDeviceId(boundDeviceId)
            && !string.Equals(boundDeviceId, _deviceId, StringComparison.Ordinal))
        {
            _deviceIdentityBlocked = true;
            SetDeviceIdentityBlockedReason("account session is bound to another device id");
            return false;
        }

        // The relay confirms the account: one it no longer knows, or a session it refuses, stops
        // sync until a new sign-in; an outage retries on the revalidation loop.
        if (session?.ServerUrl is { Length: > 0 } relay)
        {
            var server = RelayEndpointResolver.ResolveApiBaseUrl(relay).TrimEnd('/');
            var token = await _auth.ResolveFreshAccountAccessTokenAsync(server, null);
            var (_, failure) = await ReadAuthoritativeIdentityAsync(
                server, string.IsNullOrWhiteSpace(token) ? session.AccessToken : token);
            // The answers show on the window, so they are applied on the UI thread.
            if (failure != IdentityReadFailure.None)
                return await Dispatcher.UIThread.InvokeAsync(() => failure switch
                {
                    IdentityReadFailure.AccountGone => IdentityValidationAccountGone(),
                    IdentityReadFailure.Outage => IdentityValidationTransientlyFailed(),
                    IdentityReadFailure.Retryable => IdentityValidationTransientlyFailed(outage: false),
                    _ => IdentityValidationNeedsSignIn("the relay refused this session"),
                });
        }

        _deviceIdentityBlocked = false;
        SetDeviceIdentityBlockedReason(null);
        return true;
    }

    /// <summary>Asks before a share link is revoked; true only when the user confirms.</summary>
    private Task<bool> ConfirmShareLinkRevokeAsync(string? fileName = null)
    {
        var title = Loc.T("Transfers_Action_RevokeLink");
        var dialog = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
        };
        var body = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 16 };
        body.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(fileName) ? title + "?" : title + ": " + fileName + "?",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        var confirm = new Button { Content = title };
        var cancel = new Button { Content = Loc.T("Main_Cancel") };
        var buttons = new ConfirmDialogButtons { dialog = dialog };
        confirm.Click += buttons.OnConfirmClick;
        cancel.Click += buttons.OnCancelClick;
        VellaTor.Launcher.Cross.Helpers.EscapeDismiss.Bind(dialog, cancel);
        actions.Children.Add(confirm);
        actions.Children.Add(cancel);
        body.Children.Add(actions);
        dialog.Content = body;
        // Closing the window without a button resolves false, the safe answer.
        return dialog.ShowDialog<bool>(this);
    }

    /// <summary>The clipboard-history delete confirmation: confirmed, and whether to stop asking.</summary>
    private async Task<ClipboardHistoryDeleteDecision> ShowClipboardDeleteConfirmationAsync()
    {
        var dialog = new ClipboardHistoryDeleteDialog();
        await dialog.ShowDialog(this).ConfigureAwait(true);
        return new ClipboardHistoryDeleteDecision(dialog.Confirmed, dialog.DontAskAgain);
    }

    /// <summary>Remembers "don't ask again" for clipboard-history deletes in this account's settings.</summary>
    private async Task<bool> PersistClipboardDeletePreferenceAsync(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested || _settingsService is not SettingsService settings)
            return false;
        var context = CaptureTransferContext();
        return await settings.TryRememberClipboardHistoryDeletionAsync(
            context,
            () => !cancellationToken.IsCancellationRequested && IsCurrentTransferContext(context)).ConfigureAwait(true);
    }

    /// <summary>The account key of the given version from the protected store, or null.</summary>
    private VellaTor.Core.Crypto.AccountKey? ResolveAccountKeyForSnapshot(string accountId, int keyVersion)
    {
        _folderKeyStore ??= FolderKeyStore.Create();
        return _folderKeyStore.TryGetAccountKey(accountId, keyVersion);
    }

    /// <summary>Link secrets on disk are read only by the process that holds the key custody.</summary>
    private static bool CanReadRelaySecretsFromDisk() => MacOwnKeyCustody.IsCurrentProcessCustody();

    /// <summary>Starts a share upload of a ready file (or folder) on the given relay.</summary>
    private async Task StartSharedEncryptedUploadAsync(
        ShareUploadRequest request,
        string serverUrl,
        bool closePendingShareOverlayOnSuccess)
    {
        // A link carries one file; a folder is refused the way a multi-file selection is.
        if (request.IsFolder)
        {
            ShareLinkStatusText.Text = Loc.T("Send_BatchLinkUnavailable");
            ShareLinkStatusText.IsVisible = true;
            return;
        }
        var normalized = request with { ServerUrl = serverUrl.Trim().TrimEnd('/') };
        if (!string.IsNullOrWhiteSpace(request.Title))
        {
            ShareLinkStatusText.Text = string.IsNullOrWhiteSpace(request.Hint)
                ? request.Title
                : request.Title + " " + request.Hint;
            ShareLinkStatusText.IsVisible = true;
        }
        await StartInlineShareLinkUploadAsync(normalized).ConfigureAwait(true);
        // A finished upload has a link id; only then is the pending share overlay closed.
        if (closePendingShareOverlayOnSuccess && !_uploadInProgress && !string.IsNullOrWhiteSpace(_shareLinkId))
            ShareLinkOverlay.IsVisible = false;
    }

    /// <summary>Revokes one link from the Manage links overlay, then refreshes quota and list.</summary>
    private async Task RevokeRelayLinkByIdAsync(string shareId)
    {
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(shareId)) return;
        var row = _manageRelayLinks.FirstOrDefault(link => string.Equals(link.Id, shareId, StringComparison.Ordinal));
        var context = CaptureTransferContext();
        if (!await ConfirmShareLinkRevokeAsync(row?.FileName) || _isClosing || !IsCurrentTransferContext(context)) return;
        try
        {
            var bearer = await ResolveAccountBearerAsync(RelayEndpointResolver.ResolveApiBaseUrl(serverUrl));
            if (_isClosing || !IsCurrentTransferContext(context)) return;
            var outcome = await _shareLinkCoordinator.RevokeAsync(serverUrl, shareId, bearer);
            if (_isClosing || !IsCurrentTransferContext(context) || outcome.LifecycleEnded) return;
            if (outcome.NoSession)
            {
                ShowToast(Loc.T("Main_ToastTitle_Relay"), Loc.T("Main_SignInToRevoke"));
                return;
            }
            if (!outcome.Ok)
            {
                ShowToast(Loc.T("Main_ToastTitle_Relay"), Loc.TF("Main_RevokeFailedHttp", (int)outcome.Status));
                return;
            }
            ApplyConfirmedShareLinkRevocation(shareId);
            AppendUserLog($"[sharelink] revoked id={shareId} (manage links)");
            await RefreshRelayUsageAsync();
            if (_isClosing || !IsCurrentTransferContext(context)) return;
            await PopulateManageRelayLinksAsync();
        }
        catch (Exception ex)
        {
            DiagLog.Fail("SHARELINK", "revoke", "exception", ex);
            if (_isClosing || !IsCurrentTransferContext(context)) return;
            ShowToast(Loc.T("Main_ToastTitle_Relay"), Loc.TF("Main_RevokeError", SendFailureText.PlainCause(ex)));
        }
    }

    // ----- Relay usage tile (Manage relay overlay and dashboard card) -----

    /// <summary>How close the account is to its relay storage limit.</summary>
    internal enum RelayLimitState
    {
        Unknown,
        BelowLimit,
        NearLimit,
        AtLimit,
    }

    /// <summary>Which plan/billing footnote the usage actions carry.</summary>
    internal enum BillingUsageActionPolicy
    {
        /// <summary>Plans are chosen from the usage tile.</summary>
        PlanHasMovedHere,
        /// <summary>Plans and the billing portal are both reached from the usage tile.</summary>
        PlanAndBillingHaveMovedHere,
    }

    /// <summary>What the usage tile last showed, so later repaints and actions read one state.</summary>
    private sealed record RelayUsageTileState(
        string Text,
        double Progress,
        string Percent,
        string GrowthNote,
        bool Warning,
        bool? ServerReachable,
        RelayLimitState LimitState,
        IReadOnlyList<string> Actions,
        BillingUsageActionPolicy ActionsFootnote,
        string Detail);

    private RelayUsageTileState? _relayUsageTile;

    /// <summary>Paints the relay usage tile: headline, percent, detail and growth note.</summary>
    private void UpdateRelayUsageTile(
        string text,
        double progress,
        string percent,
        string growthNote,
        bool warning,
        bool? serverReachable,
        RelayLimitState limitState,
        IReadOnlyList<string> actions,
        BillingUsageActionPolicy actionsFootnote,
        string detail)
    {
        _relayUsageTile = new RelayUsageTileState(
            text, Math.Clamp(progress, 0, 100), percent, growthNote, warning, serverReachable,
            limitState, actions, actionsFootnote, detail);
        var lines = string.Join(Environment.NewLine,
            new[] { text, detail, growthNote }.Where(line => !string.IsNullOrWhiteSpace(line)));
        if (RelayUsagePercentText is { } percentText) percentText.Text = percent;
        if (RelayUsageText is { } usageText) usageText.Text = lines;
        if (ManageRelayUsageText is { } manageText) manageText.Text = lines;
        // The upgrade moment shows only where the usage actions offer plans.
        if (ManageRelayUpgradeBanner is { } banner && !actions.Contains("see-plans"))
            banner.Hide();
    }

    /// <summary>The tile's actions: free space first when the limit is hard, then plans and billing.</summary>
    private IReadOnlyList<string> ResolveUsageActions(bool hard)
    {
        var actions = new List<string>();
        if (hard) actions.Add("free-space");
        actions.Add("manage-links");
        if (FeatureFlags.Monetization && IsFreePlan()) actions.Add("see-plans");
        if (GetPremiumBillingPortalUrl() is not null) actions.Add("billing-portal");
        return actions;
    }

    /// <summary>
    /// The billing portal address, only for an account whose last quota reply shows an active paid
    /// subscription with payments on; null otherwise (no subscription means nothing to manage).
    /// </summary>
    private string? GetPremiumBillingPortalUrl()
    {
        if (_planState is not { Subscription.Status: "active" } plan
            || string.Equals(plan.PaymentsMode, "off", StringComparison.OrdinalIgnoreCase))
            return null;
        var server = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        return Uri.TryCreate(server, UriKind.Absolute, out _)
            ? RelayEndpointResolver.ResolveApiBaseUrl(server).TrimEnd('/') + "/billing/portal"
            : null;
    }

    /// <summary>The quota read failed; the tile keeps the last known numbers marked stale, or shows unknown.</summary>
    private void ShowQuotaUnavailableTile(HttpStatusCode? status = null, bool missingBody = false, Exception? problem = null)
    {
        var reason = problem is not null
            ? "exception-" + problem.GetType().Name
            : missingBody
                ? "missing-body"
                : "http-" + (int)(status ?? 0);
        DiagLog.Warn("QUOTA", "usage unavailable: " + reason);
        if (status == HttpStatusCode.Unauthorized)
            SetSessionExpiredBannerVisible(true);
        RenderRelayUsageUnavailable(reason);
    }

    /// <summary>Applies a /me/quota reply: the usage card, the plan state and the server-verified identity.</summary>
    private void ApplyRelayUsageDto(MeQuotaDto dto)
    {
        RenderRelayUsage(new RelayQuotaResponse(
            dto.EffectiveQuotaBytes,
            dto.UserStagedBytes,
            dto.UserShareLinkBytes,
            dto.UserUsedBytes,
            dto.AvailableBytes));
        UpdatePlanState(dto);
        if (dto.AccountIdentityIncluded && !string.IsNullOrWhiteSpace(dto.UserId))
            ApplyAuthoritativeAccountIdentity(dto.UserId, dto.AccountEmail ?? string.Empty, true);
        UpdateManageRelayOverflow();
    }

    /// <summary>
    /// The Manage links overlay lists at most <see cref="MaxVisibleManageRelayLinks"/> rows; when the
    /// list is full or the plan's active-link limit is reached, the upgrade moment explains it.
    /// </summary>
    private void UpdateManageRelayOverflow()
    {
        if (ManageRelayUpgradeBanner is null) return;
        var linkLimit = _planState?.Limits.ActiveShareLinks ?? 0;
        var overflowing = _manageRelayLinks.Count >= MaxVisibleManageRelayLinks
            || (linkLimit > 0 && _manageRelayLinks.Count >= linkLimit);
        if (overflowing && FeatureFlags.Monetization && IsFreePlan())
            ManageRelayUpgradeBanner.ShowLocalized("relay_limit_hit", "manage_relay", "Moment_RelayMoreSpace");
        else
            ShowManageRelayMoment();
    }

    /// <summary>True when an account session can serve a cloud action; logs the purpose when it cannot.</summary>
    private bool EnsureCloudSessionReady(string purpose)
    {
        if (_auth.HasUsableAccountSession())
            return true;
        DiagLog.Step("AUTH", $"{purpose}: no usable account session");
        return false;
    }

    /// <summary>The relay API base, the account access token for it and this device id, when all are usable.</summary>
    private bool TryPrepareAccountAccess(out string serverUrl, out string accessToken, out string deviceId)
    {
        var raw = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        serverUrl = Uri.TryCreate(raw, UriKind.Absolute, out _) ? RelayEndpointResolver.ResolveApiBaseUrl(raw) : string.Empty;
        accessToken = serverUrl.Length > 0 ? _auth.GetAccountAccessTokenForRelay(serverUrl) : string.Empty;
        deviceId = _deviceId ?? string.Empty;
        return serverUrl.Length > 0 && accessToken.Length > 0 && deviceId.Length > 0;
    }

    /// <summary>
    /// Decides whether a server-verified account id or e-mail should replace the local one. Null
    /// when the reply carried no identity or no usable id; otherwise the id and e-mail to keep and
    /// whether either changed (ids trimmed and compared ordinally, e-mails case-insensitively).
    /// </summary>
    internal static class AccountIdentityReconciliation
    {
        internal sealed record Decision(string UserId, string? AccountEmail, bool Changed);

        internal static Decision? Decide(
            string? currentUserId,
            string? currentEmail,
            string? authoritativeUserId,
            string? authoritativeAccountEmail,
            bool accountIdentityIncluded)
        {
            if (!accountIdentityIncluded || string.IsNullOrWhiteSpace(authoritativeUserId))
                return null;
            var userId = authoritativeUserId.Trim();
            var email = string.IsNullOrWhiteSpace(authoritativeAccountEmail)
                ? currentEmail
                : authoritativeAccountEmail.Trim();
            var changed = !string.Equals(currentUserId?.Trim(), userId, StringComparison.Ordinal)
                || !string.Equals(currentEmail?.Trim(), email, StringComparison.OrdinalIgnoreCase);
            return new Decision(userId, email, changed);
        }
    }

    // ----- Agents, folders and pending joins -----

    /// <summary>
    /// Restarts running (or starting) agents so a changed setting reaches them. Stopped sync only
    /// notes that the change applies at the next start.
    /// </summary>
    private async Task RestartAgentsForSettingsChange(string diagnosticTag, string reason, string pendingRestartText)
    {
        if (!_folderRunner.IsRunning && !HasPreparingAgentStart)
            return;
        if (_syncStoppedByUser)
        {
            AppendUserLog(pendingRestartText);
            return;
        }
        DiagLog.Step("AGENT", $"{diagnosticTag}: restarting agents ({reason})");
        // A newer start request makes any start still preparing under the old settings stale.
        Interlocked.Increment(ref _agentStartRequestEpoch);
        _folderRunner.StopProcesses();
        if (!await StartAllAgentsAsync())
            AppendUserLog(pendingRestartText);
    }

    /// <summary>Starts agents for discovered folders: one folder, or all but access-parked ones when the request names none.</summary>
    private async Task StartAgentsForDiscoveredFoldersAsync(DiscoveredStartRequest request)
    {
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(request.Token)
            || !IsDiscoveredStartCurrent(request))
            return;
        var pollSeconds = int.TryParse(_settingsView.CommittedPollSeconds.Trim(), out var parsed) && parsed > 0 ? parsed : 3;
        var excludes = _settingsView.CommittedExcludePatterns.Trim();
        IReadOnlyList<FolderEntry>? candidates = string.IsNullOrWhiteSpace(request.OnlyFolderId)
            ? _folders.Where(folder => !_folderRunner.IsAccessParked(folder.FolderId)).ToArray()
            : _folders.Where(folder => string.Equals(folder.FolderId, request.OnlyFolderId, StringComparison.Ordinal)).ToArray();
        if (candidates is { Count: 0 })
            return;
        var outcome = await SeedFoldersThenStartAgents(
            serverUrl, request.Token, pollSeconds, excludes, _auth.ReadAccountSession(),
            allowAccountLinkRehome: false, accountLinkRehomeFolderIds: null, phase: "discovered", candidates: candidates);
        DiagLog.Step("AGENT", $"discovered folders: started={outcome.Started} deferred={outcome.Deferred} unseeded={outcome.Unseeded}");
    }

    /// <summary>Removes a folder from this device (its files stay) and waits until the removal is saved.</summary>
    private async Task RemoveFolderByIdAsync(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId) || !RemoveFolderAndQueuePersistence(folderId))
            return;
        // This device's subscription is turned off on the relay; where there is no server identity
        // or the relay did not take it, the local opt-out keeps auto-discovery from adding it back.
        var server = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        var token = Uri.TryCreate(server, UriKind.Absolute, out _)
            ? await ResolveFolderManagementAccessTokenAsync(server, folderId)
            : null;
        var outcome = string.IsNullOrWhiteSpace(token)
            ? SubscriptionOutcome.Unauthorized
            : await new FolderSubscriptionClient(server).SetDeviceEnabledAsync(
                token, folderId, _deviceId, false, TimeSpan.FromSeconds(15));
        if (ShouldRecordDeviceFolderOptOut(!string.IsNullOrWhiteSpace(token), outcome))
            _deviceFolderOptOuts.Record(folderId);
        if (!await SaveSettingsVerifiedAsync())
        {
            DiagLog.Warn("FOLDERS", $"folder {folderId} removed in memory; the settings write was not confirmed");
            return;
        }
        AppendUserLog($"Folder '{ResolveFolderUserFacingName(folderId)}' was removed from this device; its files stay on disk.");
    }

    /// <summary>
    /// "Use an existing local copy" for a server folder this device has no entry for: the user picks
    /// the local folder, which is bound to the server folder and activated.
    /// </summary>
    private async Task HandleRebindOfFolderNotOnThisDeviceAsync(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
            return;
        var generation = _accountGeneration.Capture();
        var displayName = ResolveFolderUserFacingName(folderId);
        var picked = await PickJoinDestinationAsync(string.Empty);
        if (string.IsNullOrWhiteSpace(picked) || _isClosing || !_accountGeneration.IsCurrent(generation))
            return;
        var activated = await UpsertAndActivateFolderCoreAsync(
            picked.Trim(), folderId, displayName, received: true, CancellationToken.None,
            () => !_isClosing && _accountGeneration.IsCurrent(generation));
        if (!activated)
            return;
        await SaveSettingsVerifiedAsync();
        RefreshFolderViewModels();
        if (_folderRunner.IsRunning)
            await StartAllAgentsAsync();
    }

    /// <summary>
    /// Cancels the pending join on this device and on the relay. The cancellation is recorded before polling stops,
    /// so a restart in between resumes as a cancel; if the approval already won, that is shown.
    /// </summary>
    private async Task CancelWaitingForApprovalAsync()
    {
        var pending = _volatilePendingJoin ?? PendingJoinStore.Load();
        if (pending is { CancellationRequested: false })
        {
            pending = pending with { CancellationRequested = true };
            _volatilePendingJoin = pending;
            if (!PendingJoinStore.Save(pending))
            {
                SetWaitingForApprovalStatus(Loc.T("Main_JoinCancelFailed"), terminal: true);
                return;
            }
        }
        await _pendingJoinPollingOwner.CancelAsync();
        // The relay withdraws the request too, so the owner's list no longer offers it to approve.
        if (pending is { CancellationApprovalWon: false })
        {
            var withdrawn = await new InviteService(pending.ServerUrl, string.Empty, AppendLog)
                .CancelJoinRequestAsync(pending.JoinRequestId, _deviceId ?? string.Empty, pending.PollToken);
            if (!withdrawn.IsSuccess)
                DiagLog.Warn("JOIN", "the relay did not cancel the pending request: " + withdrawn.FailureReason);
        }
        if (pending is { CancellationApprovalWon: true })
        {
            ShowCancelledJoinApprovalWinner();
            return;
        }
        PendingJoinStore.Clear();
        _volatilePendingJoin = null;
        HideWaitingForApprovalOverlay();
        DiagLog.Step("JOIN", "pending approval cancelled on this device");
    }

    /// <summary>The approval landed before the cancel did: the device is in, and the overlay says so.</summary>
    private void ShowCancelledJoinApprovalWinner()
    {
        PendingJoinStore.Clear();
        _volatilePendingJoin = null;
        SetWaitingForApprovalStatus(Loc.T("Main_ApprovedYoureIn"), terminal: true);
        DiagLog.Step("JOIN", "cancel lost to an approval that already landed");
    }

    // ----- Manual send routing and refusals -----

    /// <summary>
    /// A relay refusal of a manual send caused by the sender's own state (its plan, its device, its
    /// own retry identity) rather than by the file or the receiver: the stable reason, the text to
    /// show, and whether trying again can help.
    /// </summary>
    internal static class ManualSendSenderRefusal
    {
        internal enum ReasonKind
        {
            ContactTransfersDisabled,
            SenderDeviceRevoked,
            DuplicateTransfer,
        }

        internal sealed record Refusal(ReasonKind Reason, string Message, bool CanRetry)
        {
            /// <summary>A privacy-safe telemetry fingerprint: the reason only, never the body.</summary>
            public string Fingerprint => "manual-send-refusal-" + Reason.ToString().ToLowerInvariant();
        }

        /// <summary>Classifies the relay's error code; null when the refusal is not about the sender.</summary>
        internal static Refusal? TryClassify(HttpStatusCode status, string? body)
        {
            var code = ExtractErrorCode(body);
            return code switch
            {
                "transfers_to_contacts_disabled" => new Refusal(ReasonKind.ContactTransfersDisabled, Loc.T("Main_SendContactNotAuthorized"), false),
                "device_revoked" when status is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized
                    => new Refusal(ReasonKind.SenderDeviceRevoked, Loc.T("Main_DeviceRevoked"), false),
                "client_transfer_id_conflict" when status == HttpStatusCode.Conflict
                    => new Refusal(ReasonKind.DuplicateTransfer, Loc.T("Send_BatchDuplicateSkipped"), false),
                _ => null,
            };
        }

        /// <summary>
        /// A contact is marked unreachable only when the relay could not find the receiving side
        /// (404) and the refusal is neither about the sender nor an end-to-end key question.
        /// </summary>
        internal static bool MarksContactUnreachable(HttpStatusCode status, string? e2eCode, Refusal? refusal) =>
            refusal is null && status == HttpStatusCode.NotFound && string.IsNullOrWhiteSpace(e2eCode);

        private static string? ExtractErrorCode(string? body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("error", out var error)
                    && error.ValueKind == System.Text.Json.JsonValueKind.String
                        ? error.GetString()
                        : null;
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }
    }

    // ----- Device identity retirement and approved joins -----

    /// <summary>Retires (revokes) this device's identity on the relay it leaves.</summary>
    internal static class DeviceRehomeRetirement
    {
        /// <summary>
        /// Posts the revoke for <paramref name="deviceId"/> with the leaving account's token. True
        /// when the relay dropped the device (or no longer knows it); false when it could not be
        /// confirmed, including a missing token or relay.
        /// </summary>
        internal static async Task<bool> TryRetireAsync(
            string apiBaseUrl,
            string accessToken,
            string? deviceId,
            Action<string> log,
            string reason,
            CancellationToken cancellationToken)
        {
            var relay = (apiBaseUrl ?? string.Empty).Trim().TrimEnd('/');
            if (string.IsNullOrWhiteSpace(relay) || !Uri.TryCreate(relay, UriKind.Absolute, out _)
                || string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(deviceId)
                || AuthTokenService.IsPlaceholderDeviceId(deviceId))
            {
                log($"[device] retirement skipped ({reason}): no relay, token or device id");
                return false;
            }
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken.Trim());
            using var body = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(new { reason }),
                System.Text.Encoding.UTF8,
                "application/json");
            using var response = await http.PostAsync(
                relay + "/devices/" + Uri.EscapeDataString(deviceId.Trim()) + "/revoke", body, cancellationToken);
            var dropped = response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound;
            log($"[device] retirement ({reason}) HTTP {(int)response.StatusCode}");
            return dropped;
        }
    }

    /// <summary>
    /// Applies an approved join: the joined account's device tokens become this device's account
    /// session, the approved folder is bound to the chosen local folder with its folder key, the
    /// pending join ends, and agents start for the joined account.
    /// </summary>
    private async Task ApplyJoinedDeviceSession(
        InviteService service,
        ConsumeInviteDeviceResponse? device,
        string approvedFolderId,
        string joinFolderInput,
        string joinRequestId,
        JoinApprovalPollResponse poll,
        string wrapSecret,
        PendingJoinPollingOwner.Lease pollingLease)
    {
        var serverUrl = _volatilePendingJoin?.ServerUrl ?? (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        void EndWithoutSession()
        {
            _volatilePendingJoin = null;
            PendingJoinStore.Clear();
            _pendingJoinPollingOwner.Complete(pollingLease);
            SetWaitingForApprovalStatus(Loc.T("Main_ApprovedNoSession"), true);
        }
        if (device is null || string.IsNullOrWhiteSpace(device.AccessToken) || string.IsNullOrWhiteSpace(device.RefreshToken))
        {
            EndWithoutSession();
            return;
        }
        AgentAuthSessionFile session;
        try
        {
            session = new AgentAuthSessionFile(
                device.AccessToken,
                device.AccessTokenExpiresAtUtc,
                device.RefreshToken,
                device.RefreshTokenExpiresAtUtc,
                _deviceId,
                device.UserId,
                serverUrl);
        }
        catch (FormatException)
        {
            EndWithoutSession();
            return;
        }
        if (!_auth.PersistAccountSession(session))
        {
            EndWithoutSession();
            return;
        }

        _verifiedUserId = device.UserId;
        if (!string.IsNullOrWhiteSpace(poll.AccountEmail))
            _accountEmail = poll.AccountEmail.Trim();
        NoteSignInCommitted(_verifiedUserId, _deviceId);
        _volatilePendingJoin = null;
        PendingJoinStore.Clear();
        _pendingJoinPollingOwner.Complete(pollingLease);

        var localPath = joinFolderInput?.Trim();
        if (!string.IsNullOrWhiteSpace(localPath) && !string.IsNullOrWhiteSpace(approvedFolderId)
            && await UpsertAndActivateFolderCoreAsync(
                localPath, approvedFolderId, string.IsNullOrWhiteSpace(_folderDisplayName) ? Loc.T("Main_SharedFolderDefault") : _folderDisplayName, received: true, CancellationToken.None))
        {
            var keyImport = TryStoreJoinedFolderKeyCore(
                approvedFolderId, poll.E2eFolderKeyCiphertext ?? string.Empty, poll.E2eFolderKeyNonce ?? string.Empty,
                wrapSecret, localPath);
            NotePendingFolderKeyImport(approvedFolderId, keyImport);
        }
        SaveSettings();
        HideWaitingForApprovalOverlay();
        // The joined account's work (the sync check's participation) resumes with its session.
        MarkAccountSessionRecovered();
        DiagLog.Ok("JOIN", $"approved join applied request={joinRequestId}");
        // The approved folder is live for the joined account: its fresh tree may take the session.
        await StartAgentsAfterJoinAsync(device.AccessToken, session, allowAccountLinkRehome: true,
            accountLinkRehomeFolderIds: new HashSet<string>(StringComparer.Ordinal) { approvedFolderId });
    }

    // ----- Account reset (start over) -----

    /// <summary>Shows a working text in the reset overlay's status line; null leaves the line as it is. A busy state disables the confirm button.</summary>
    private void SetWorking(string? text, bool isBusy = false)
    {
        if (text is not null) SetStartOverStatus(text);
        if (isBusy)
            StartOverConfirmButton.IsEnabled = false;
    }

    /// <summary>
    /// Records this device's own clipboard switch-off before a reset publishes, with the time it
    /// was decided, so the pending self-disable survives a restart in between.
    /// </summary>
    private void StampSelfDisabledBeforeReset()
    {
        _clipboardSelfDisablePending = true;
        _clipboardSelfServerStampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        _clipboardPendingOffUserId = _verifiedUserId?.Trim();
        _clipboardPendingOffStampMs = _clipboardSelfServerStampMs;
        SaveSettings();
    }

    /// <summary>Applies the clipboard switch state now: a pending self-disable stops clipboard sync at once.</summary>
    private void ApplyClipboardStateNow()
    {
        if (!_clipboardSelfDisablePending)
            return;
        _clipboardSync.Disable();
        if (ClipboardSyncCheckBox.IsChecked == true)
            ClipboardSyncCheckBox.IsChecked = false;
    }

    private readonly Dictionary<Guid, (VellaTor.Core.AccountWork.Purpose Purpose, VellaTor.Core.AccountSession Session)> _accountWorkForeground = new();
    private readonly Dictionary<string, VellaTor.Core.AccountWork.EmailTag> _accountWorkEmailTags = new(StringComparer.Ordinal);

    /// <summary>
    /// Registers foreground account work (a reset or delete) and hands out the account session it
    /// runs under. The relay calls of that work authenticate with this window's account bearer; the
    /// session the account continues with is the relay's registration of this machine's current
    /// (fresh) device id under the last bearer the work used, since the local teardown has
    /// cleared the stored session by the time it is asked for.
    /// </summary>
    private Guid BeginAccountWorkForeground(
        VellaTor.Core.AccountWork.Purpose purpose,
        string? ownerUserId,
        string userId,
        out VellaTor.Core.AccountSession session)
    {
        string? workBearer = null;
        VellaTor.Core.AccountClient.DefaultBearerProvider = async (apiBase, _) =>
            await ResolveAccountBearerAsync(apiBase) is { Length: > 0 } bearer ? workBearer = bearer : null;
        VellaTor.Core.AccountClient.DefaultSessionRotator = async (apiBase, cancellationToken) =>
        {
            if (string.IsNullOrWhiteSpace(workBearer))
                return null;
            using var http = _auth.BuildBearerClient(workBearer, TimeSpan.FromSeconds(15));
            using var response = await http.PostAsJsonAsync(apiBase + "/devices/register", new
            {
                deviceId = _deviceId,
                deviceName = string.IsNullOrWhiteSpace(_deviceName) ? Environment.MachineName : _deviceName,
                platform = Helpers.LauncherHelpers.GetPlatformToken(),
                publicKey = BuildDevicePublicKey(_deviceId),
            }, cancellationToken);
            var issued = response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<VellaTor.Core.Auth.DeviceRegistrationResponse>(cancellationToken)
                : null;
            return issued is not null
                && DateTimeOffset.TryParse(issued.AccessTokenExpiresAtUtc, out var accessExpires)
                && DateTimeOffset.TryParse(issued.RefreshTokenExpiresAtUtc, out var refreshExpires)
                ? new VellaTor.Core.AccountGenerationSession(
                    issued.AccessToken, accessExpires, issued.RefreshToken, refreshExpires,
                    issued.DeviceId, issued.UserId, _auth.ServerUrl)
                : null;
        };
        session = new VellaTor.Core.AccountSession(
            string.IsNullOrWhiteSpace(ownerUserId) ? userId : ownerUserId.Trim(),
            userId,
            _accountEmail);
        var workId = Guid.NewGuid();
        lock (_accountWorkForeground)
            _accountWorkForeground[workId] = (purpose, session);
        DiagLog.Step("ACCOUNT", $"account work started purpose={purpose}");
        return workId;
    }

    /// <summary>Ends foreground account work registered by <see cref="BeginAccountWorkForeground"/>.</summary>
    private void EndAccountWorkForeground(Guid workId)
    {
        bool removed;
        lock (_accountWorkForeground)
            removed = _accountWorkForeground.Remove(workId, out var work)
                && _accountWorkEmailTags.Remove(work.Session.OwnerUserId);
        DiagLog.Step("ACCOUNT", $"account work ended tagged={removed}");
    }

    /// <summary>Marks the account's epoch fence with the reset's e-mail tag for the length of the work.</summary>
    private void StampEmailTagOnEpochFence(VellaTor.Core.AccountSession session, VellaTor.Core.AccountWork.EmailTag emailTag)
    {
        lock (_accountWorkForeground)
            _accountWorkEmailTags[session.OwnerUserId] = emailTag;
    }

    /// <summary>
    /// Rebuilds the snapshot of the shares the account owes visibility for from the given settings:
    /// the account's own (not received) folders.
    /// </summary>
    private void RefreshVisibilityOwedSnapshotAt(LauncherSettings? settings)
    {
        var accountId = settings?.UserId?.Trim();
        if (string.IsNullOrWhiteSpace(accountId))
        {
            _visibilityOwedSnapshot = null;
            return;
        }
        _visibilityOwedSnapshot = new VisibilityOwedSnapshot(
            new VisibilityOwedSnapshot.OwnerIdentity(accountId),
            (settings!.Folders ?? new List<FolderEntry>())
                .Where(folder => !folder.Received && !string.IsNullOrWhiteSpace(folder.FolderId))
                .Select(folder => new VisibilityOwedSnapshot.OwedShare(folder.FolderId, folder.LocalPath, folder.DisplayName))
                .ToArray());
    }

    /// <summary>
    /// Reports, before the teardown, whether the local contact names (nicknames) of the account are
    /// covered by the teardown: they live in the account-scoped contact store that is cleared with it.
    /// </summary>
    private async Task EmitNicknameSinkCoverageVerdictForTeardownAsync(LauncherSettings? settings)
    {
        await Task.Yield();
        var contacts = _contactStore.Current.Contacts.Count;
        var scoped = !string.IsNullOrWhiteSpace(settings?.UserId);
        Telemetry.CaptureNotice(
            scoped
                ? "account teardown: local contact names are held in the account-scoped store and are cleared with it"
                : "account teardown: no account id in settings; local contact names are cleared with the contact store",
            "account-teardown",
            new[] { "nickname-sink-coverage", contacts == 0 ? "no-contacts" : "contacts-present" });
    }

    /// <summary>Drops the contact identities of the ended account; the store refills from the new one.</summary>
    private void BeginContactIdentityRebuild()
    {
        _contactStore.ResetForAccountChange();
        RefreshAccountStatus();
    }

    private void ReloadFoldersUi() => RefreshFolderViewModels();

    /// <summary>Repaints the share links list for the (now empty) account.</summary>
    private void RebuildSharesUi() => _ = RefreshShareLinksAsync();

    /// <summary>Lets this account's other devices learn the change (the device list is read again).</summary>
    private void SchedulePeerSend(string reason)
    {
        DiagLog.Step("ACCOUNT", $"peer refresh scheduled: {reason}");
        Dispatcher.UIThread.Post(() => _ = RefreshDevicesAsync());
    }

    /// <summary>
    /// Stops the folder agents. <paramref name="force"/> also forgets their runtime state;
    /// <paramref name="waitForDrain"/> waits for each agent to exit. True when none is left running.
    /// </summary>
    private bool TryStopWatcher(bool force, bool waitForDrain)
    {
        try
        {
            _folderRunner.StopProcesses(manuallyRequested: false, forceHard: !waitForDrain);
            if (force)
                _folderRunner.ForgetAll();
        }
        catch (Exception ex)
        {
            DiagLog.Warn("AGENT", $"stopping agents failed: {ex.GetType().Name}");
        }
        return !_folderRunner.IsRunning;
    }

    /// <summary>Privacy-safe telemetry wording for id-map maintenance after an account teardown.</summary>
    internal static class IdMapMaintenance
    {
        internal static readonly string[] Tags = { "id-map-maintenance", "account-teardown" };

        internal static string Descriptor(string outcome, string reason) =>
            $"account id map maintenance: outcome={outcome} reason={reason}";
    }

    /// <summary>
    /// Remembers the token version an account generation starts at, so a fresh device's first
    /// workspace read cannot mistake a zero-valued generation for a stale delivery.
    /// </summary>
    private void SaveAccountGenerationMemory(string? ownerUserId, long tokenVersion)
    {
        if (string.IsNullOrWhiteSpace(ownerUserId))
            return;
        try
        {
            var path = LauncherRuntimeOptions.GetVellaTorPath("account-generation-memory.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(new
            {
                ownerUserId = ownerUserId.Trim(),
                tokenVersion,
                savedAtUtc = DateTimeOffset.UtcNow,
            }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagLog.Warn("ACCOUNT", $"account generation memory not saved: {ex.GetType().Name}");
        }
    }

    /// <summary>After the real account id was stored, the per-account local state catches up with it.</summary>
    private void RunOnboardingLoginDbCatchup()
    {
        _verifiedUserId = _settingsService.Raw?.AccountUserId ?? _verifiedUserId;
        RefreshSettingsIdentityForNewAccount();
        RefreshAccountStatus();
    }

    /// <summary>
    /// The relay ended this session (account reset or delete): its access token is marked refused
    /// so no folder fallback offers it again, when it belongs to that account and to this device or
    /// one of the devices the teardown retired.
    /// </summary>
    private void RetireSessionEndedByServerAction(string? accountId, string? deviceId, IReadOnlyList<string>? teardownDeviceIds = null)
    {
        var session = _auth.ReadAccountSession();
        if (session is null)
            return;
        var ownerMatches = string.IsNullOrWhiteSpace(accountId)
            || string.Equals(session.OwnerUserId?.Trim(), accountId.Trim(), StringComparison.Ordinal);
        var deviceMatches = string.IsNullOrWhiteSpace(session.DeviceId)
            || string.Equals(session.DeviceId, deviceId, StringComparison.Ordinal)
            || (teardownDeviceIds?.Contains(session.DeviceId, StringComparer.Ordinal) ?? false);
        if (ownerMatches && deviceMatches)
            AuthTokenService.NoteSessionRefusedByRelay(session.AccessToken);
    }

    /// <summary>
    /// Once the reset account's new session is the stored one, the device id this machine used before
    /// the reset is revoked on the relay and dropped from the prior-id history.
    /// </summary>
    private async Task PurgePriorDevicesIfAcceptedAsync(
        LauncherSettings? capturedSettings,
        string? fencedOutgoingDeviceId,
        VellaTor.Core.AccountGenerationSession expectedNewSession)
    {
        var stored = _auth.ReadAccountSession();
        if (stored is null || !string.Equals(stored.AccessToken, expectedNewSession.AccessToken, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(fencedOutgoingDeviceId)
            || string.Equals(fencedOutgoingDeviceId, stored.DeviceId, StringComparison.Ordinal))
            return;
        var relay = RelayEndpointResolver.ResolveApiBaseUrl(expectedNewSession.ServerUrl ?? capturedSettings?.ServerUrl ?? _auth.ServerUrl);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        try
        {
            if (await DeviceRehomeRetirement.TryRetireAsync(
                    relay, stored.AccessToken, fencedOutgoingDeviceId, AppendLog, "account_reset", timeout.Token))
                PriorDeviceIdHistory.Remove(PriorDeviceIdHistory.DefaultPath, fencedOutgoingDeviceId);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            DiagLog.Warn("ACCOUNT", $"prior device not retired after reset: {ex.GetType().Name}");
        }
    }

    /// <summary>Signs the local account out and removes its state; the labels of what could not be removed.</summary>
    private Task<IReadOnlyList<string>> CompleteLocalAccountTeardownAsync() => TearDownLocalAccountAsync();

    /// <summary>Local per-folder control state (the .vellator directory) of a folder the account leaves.</summary>
    internal static class AccountLocalFolderState
    {
        internal static bool TryWipeControlDirectory(string folderPath, out string? reason)
        {
            reason = null;
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                reason = "no folder path";
                return false;
            }
            var control = Path.Combine(folderPath, ".vellator");
            try
            {
                if (Directory.Exists(control))
                    Directory.Delete(control, recursive: true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                reason = ex.GetType().Name;
                return false;
            }
        }
    }

    /// <summary>
    /// How a replacement-epoch mint before a reset ends, and why it stopped. The abort reasons name
    /// the share-baseline checks the mint runs before anything is published.
    /// </summary>
    internal static class ReplacementEpochParticipation
    {
        internal const string VisibilityRefreshFailedError = "visibility_refresh_failed";

        internal enum AbortReason
        {
            None,
            ExpectedEncryptedShareBaselineRefreshFailed,
            AmbiguousBaseline,
            ExpectedFolderMissing,
        }

        internal sealed record PrepareResult(bool Ok, string? Error, AbortReason Reason);
    }

    /// <summary>
    /// The check around the account keys that a reset runs on the relay: the pulse confirms that the
    /// relay accepts the account session, retrying per the policy; retiring revokes this machine's
    /// earlier device identities still listed for the account.
    /// </summary>
    internal static class PreWriteKeyAccountFence
    {
        internal sealed record FencePolicy(int Attempts, TimeSpan Delay);

        internal static FencePolicy ForegroundPolicy { get; } = new(3, TimeSpan.FromSeconds(1));

        internal static async Task<VellaTor.Core.AccountSession> CompletePulseAsync(
            VellaTor.Core.AccountClient client,
            VellaTor.Core.AccountSession session,
            FencePolicy policy,
            CancellationToken cancellationToken)
        {
            for (var attempt = 0; attempt < Math.Max(1, policy.Attempts); attempt++)
            {
                if (attempt > 0)
                    await Task.Delay(policy.Delay, cancellationToken);
                if (await client.ProbeAsync(cancellationToken))
                    return session with { PulsedAtUtc = client.NowUtc };
            }
            DiagLog.Warn("ACCOUNT", "account fence pulse not confirmed by the relay");
            return session;
        }

        internal static async Task RetireAccountAsync(
            VellaTor.Core.AccountClient client,
            VellaTor.Core.AccountSession session,
            FencePolicy policy,
            CancellationToken cancellationToken)
        {
            var active = await client.ListActiveDeviceIdsAsync(cancellationToken);
            if (active is null)
                return;
            foreach (var priorId in PriorDeviceIdHistory.Read(PriorDeviceIdHistory.DefaultPath)
                         .Where(id => active.Contains(id, StringComparer.Ordinal)))
            {
                for (var attempt = 0; attempt < Math.Max(1, policy.Attempts); attempt++)
                {
                    if (await client.RevokeDeviceAsync(priorId, "account_reset", cancellationToken))
                        break;
                    await Task.Delay(policy.Delay, cancellationToken);
                }
            }
            DiagLog.Step("ACCOUNT", $"account fence retired pulsed={session.PulsedAtUtc is not null}");
        }
    }

    // Error labels of the e-mail/password onboarding form. This onboarding view signs in by code or
    // link and shows its errors in its own status line, so these stay detached and hidden.
    private readonly TextBlock OnboardingSignInEmailError = new() { IsVisible = false };
    private readonly TextBlock OnboardingSignInPasswordError = new() { IsVisible = false };
    private readonly TextBlock OnboardingSignInPasswordConfirmError = new() { IsVisible = false };
    private readonly TextBlock OnboardingSignInTermsError = new() { IsVisible = false };
    private readonly TextBlock OnboardingSignInConnectionError = new() { IsVisible = false };

    /// <summary>Gives the file-send coordinator this window's bearers, end-to-end client and lifecycle.</summary>
    private void ConfigureFileSendCoordinator() =>
        _fileSendCoordinator.Configure(
            (apiBase, operation) => CreateManualTransferBearerProviders(apiBase, operation),
            GetManualTransferE2eClient,
            CaptureFolderE2eLifecycleToken);

    /// <summary>
    /// Starts the transfer readout for a file-send attempt under the coordinator's attempt id, while
    /// that attempt is still the current one.
    /// </summary>
    internal void BeginManualUploadProgress(
        long attemptId, long currentAttempt, string fileName, string serverUrl, ViewModels.ManualSendTarget target)
    {
        if (attemptId != currentAttempt || !_manualUploads.Begin(attemptId, fileName))
            return;
        DiagLog.Step("SEND", $"upload attempt={attemptId} kind={target.Kind} relay-set={!string.IsNullOrWhiteSpace(serverUrl)}");
        RenderTransferReadout();
    }
}
