using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Members of MainWindow that its pieces call and no piece declared (group g5 of the mw integration).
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

    /// <summary>URLs of the relay's manual-files routes.</summary>
    internal static class ManualFilesApiUrls
    {
        internal static string Build(string apiBaseUrl, string relativePath) =>
            apiBaseUrl.Trim().TrimEnd('/') + "/manual-files/" + relativePath.TrimStart('/');
    }

    /// <summary>
    /// Confirms this launcher's device identity for the signed-in account: a placeholder or
    /// malformed device id is replaced by a fresh one, and an account session that is bound to a
    /// different device id blocks sync until the identity is repaired. True when sync may run.
    /// </summary>
    private async Task<bool> EnsureUniqueLocalDeviceIdentityAsync()
    {
        await Task.Yield();
        if (AuthTokenService.IsPlaceholderDeviceId(_deviceId)
            || !VellaTor.Core.Auth.DeviceAuthContracts.IsValidDeviceId(_deviceId))
        {
            var fresh = Guid.NewGuid().ToString("N");
            DiagLog.Step("AUTH", "device id was a placeholder or malformed; a fresh one was minted");
            SetDeviceId(fresh);
            SaveSettings();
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
        confirm.Click += (_, _) => dialog.Close(true);
        cancel.Click += (_, _) => dialog.Close(false);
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
}
