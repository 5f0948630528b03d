/*
 * Drives two device flows in the main window: opening an SSH tunnel to a remote device over the
 * relay, and filling the "add a device" overlay with a device link or an account-link invite. The
 * remote connect captures an account generation and a connect generation up front and re-checks
 * them after every await, so results for a superseded attempt never touch the UI. The add-device
 * path is guarded by an in-flight flag, remembers the last account-link invite in
 * _lastAccountLinkInvite so it can be verified and shown again, and retires that memory once a
 * decided join request consumes the link. Both link kinds render through ShowAddDeviceLink, and
 * status text goes through SetAddDeviceStatus. Opening the folder scope overlay with this device
 * switched on, and wrapping folder row menu actions in error reporting, round out the file.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using VellaTor.DesktopUpdate;
using VellaTor.Core.Auth;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Invites;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Core.Sync;
using Avalonia.Media;
using Avalonia.Animation;
using Avalonia.Threading;
using System.Data;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;

namespace VellaTor.Launcher.Cross;

/// <summary>
///     MainWindow — UI shell.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Opens the SSH listener for deviceId, copies its command, then shows the connection modal.
    /// Each failure is turned into a validation status for InvalidateRemoteAccessCommandSurface
    /// plus a toast, unless the attempt is no longer current.
    /// </summary>
    private async Task RemoteConnectToDeviceAsync(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            ShowToast(
                Core.Localization.Loc.T("Main_ToastTitle_ConnectSsh"),
                Core.Localization.Loc.T("Main_DeviceIdMissing"));
            return;
        }

        // Captured before any await; the local function rebuilds a scope from these values and
        // asks whether it still matches, and every check after an await uses it to return before
        // touching the UI.
        var accountGeneration = _accountGeneration.Capture();
        var connectGeneration = _remoteAccess.CaptureConnectGeneration();
        bool IsCurrentRemoteConnectSurface() => new RemoteAccessConnectScope { owner = this, accountGeneration = accountGeneration, connectGeneration = connectGeneration, deviceId = deviceId }.IsCurrent();

        // Resolve a friendly name for the row before kicking off any IO, so
        // status lines like "Connecting to Alice's MacBook…" work from the
        // very first log entry.
        var device = _devices.FirstOrDefault(d => string.Equals(d.DeviceId, deviceId, StringComparison.Ordinal));
        // Falls back to the raw ID when the device isn't in _devices; this lookup is
        // case-sensitive (Ordinal).
        var displayName = device?.DeviceName ?? deviceId;
        ShowRemoteAccessGuide();
        // Recorded before any IO, so the guide and later command surfaces are tied to this device
        // even while the tunnel is still opening.
        _remoteAccessCommandDeviceId = deviceId;
        _remoteAccessCommandDisplayName = displayName;
        RemoteAccessGuideTitleText.Text = Core.Localization.Loc.T("Main_OpeningTunnelTitle");
        RemoteAccessGuideIntroText.Text = Core.Localization.Loc.TF("Main_OpeningTunnel", displayName);
        // Footnote and steps stay hidden while only the "opening tunnel" intro is meaningful.
        RemoteAccessGuideFootnoteText.IsVisible = false;
        RemoteAccessGuideStepsPanel.IsVisible = false;

        try
        {
            // Uses the live session token.
            var context = await ResolveRemoteAccessContextAsync();
            // Checked before the null test so a stale, signed-out result cannot invalidate the
            // surface of a newer attempt.
            if (!IsCurrentRemoteConnectSurface())
                return;
            // A null context means no session token was available, so the surface is marked
            // TargetUnverified and nothing is opened.
            if (context is null)
            {
                AppendLog($"Couldn't connect to {displayName}: not signed in (no session token).");
                InvalidateRemoteAccessCommandSurface(
                    deviceId,
                    RemoteAccessTunnelValidationStatus.TargetUnverified);
                ShowToast(
                    Core.Localization.Loc.T("Main_ToastTitle_ConnectSsh"),
                    Core.Localization.Loc.T("Main_DeviceIdMissing"));
                return;
            }

            AppendLog($"Connecting (SSH) to {displayName} over the relay…");
            ShowToast(
                Core.Localization.Loc.T("Main_ToastTitle_ConnectSsh"),
                Core.Localization.Loc.TF("Main_OpeningTunnel", displayName));
            ProductAnalytics.Capture("remote_browse_used");

            // Open the listener FIRST so the command is usable as soon as it
            // is shown. Surfaces failures before we open the modal.
            var handle = await _remoteAccess.ConnectAsync(
                accountId: context.Value.ServerUrl,
                deviceId: deviceId,
                remotePort: 22,
                accessToken: context.Value.AccessToken,
                log: AppendLog,
                credentialPath: _auth.AccountSessionPath,
                consumerDeviceId: _deviceCatalog.LocalDeviceId);
            if (!IsCurrentRemoteConnectSurface())
                return;

            // Copy the resolved command to the clipboard NOW so a fast user
            // right-click-paste right after seeing the modal works without
            // also needing to click the Copy button.
            var copyResult = await _remoteAccess.CopySshCommandAsync(
                deviceId,
                context.Value.ServerUrl,
                context.Value.AccessToken,
                localDeviceId: _deviceCatalog.LocalDeviceId);
            if (!IsCurrentRemoteConnectSurface())
                return;
            // These three results mean the command cannot be used. The listener is stopped so it
            // isn't left open, and the exception carries an availability into the catch below. For
            // example, TargetOffline maps to Offline and then to validation status Offline;
            // TargetUnverified and ListenerUnavailable map to Unverified and then to
            // TargetUnverified.
            if (copyResult is RemoteAccessCommandCopyResult.TargetOffline
                or RemoteAccessCommandCopyResult.TargetUnverified
                or RemoteAccessCommandCopyResult.ListenerUnavailable)
            {
                _remoteAccess.StopTunnel(deviceId);
                var availability = copyResult switch
                {
                    RemoteAccessCommandCopyResult.TargetOffline => RemoteTargetAvailability.Offline,
                    RemoteAccessCommandCopyResult.UsernameUnavailable => RemoteTargetAvailability.UsernameUnavailable,
                    _ => RemoteTargetAvailability.Unverified
                };
                throw new RemoteAccessTargetNotReadyException(availability);
            }
            // A missing tunnel after a successful copy raises InvalidOperationException, which the
            // general catch reports with the "couldn't connect" toast.
            var tunnel = _remoteAccess.TunnelState(deviceId)
                         ?? throw new InvalidOperationException(
                             "Remote Access listener disappeared before its command was shown.");
            var sshCommand = tunnel.SshCommand;
            // Any result not rejected above and not a copy leaves copied false, so the log points
            // the user to the Copy button instead.
            var copied = copyResult is RemoteAccessCommandCopyResult.Copied or RemoteAccessCommandCopyResult.CopiedWithoutUsername;
            // The placeholder warning shows whenever the username is uncertain: the copy lacked
            // it, or the tunnel reports UsernameUnavailable or Unverified.
            var usernameUnavailable = copyResult == RemoteAccessCommandCopyResult.CopiedWithoutUsername
                || tunnel.Availability == RemoteTargetAvailability.UsernameUnavailable
                || tunnel.Availability == RemoteTargetAvailability.Unverified;

            AppendUserLog(
                $"SSH tunnel to {displayName} is ready on this device" +
                $"{(copied ? "; command copied. " : "; use Copy SSH command. ")}" +
                $"{(usernameUnavailable ? "Replace REMOTE_USERNAME with that device's login name. " : string.Empty)}" +
                "It stays open until you press Disconnect on the device row or quit the app.");
            AppendLog($"Remote Access command for {displayName}: {sshCommand}");
            // Pushes the new tunnel state into the device rows so each row can reflect the open
            // tunnel.
            ApplyTunnelStateToRoster();

            // Optional remote-desktop viewer bridge. Falls back to a
            // command-only modal when no local viewer port can be allocated.
            RemoteDesktopBridgeSession bridge = null;
            // Only SocketException from port allocation is caught; bridge then stays null and the
            // modal is shown without a viewer.
            try
            {
                bridge = new RemoteDesktopBridgeSession(
                    deviceId,
                    handle.LocalPort,
                    handle.SshUsername,
                    device?.Platform,
                    RemoteDesktopBridgeCommand.FindAvailableLocalPort());
            }
            catch (SocketException ex)
            {
                AppendLog($"Remote desktop bridge: could not allocate a local viewer port — {ex.Message}");
            }

            ShowRemoteAccessConnection(deviceId, displayName, sshCommand, copied, bridge);
            // The username warning takes priority over the copy outcome. For example, copied true
            // and usernameUnavailable false selects Main_RemoteAccessCommandCopiedIntro.
            ShowToast(
                Core.Localization.Loc.T("Main_ToastTitle_ConnectSsh"),
                Core.Localization.Loc.TF(
                    usernameUnavailable
                        ? "Main_RemoteAccessUsernameUnavailableIntro"
                        : copied ? "Main_RemoteAccessCommandCopiedIntro" : "Main_RemoteAccessCommandReadyIntro",
                    displayName));
        }
        catch (OperationCanceledException) when (!IsCurrentRemoteConnectSurface())
        {
            // The user signed out (or signed into another account) while
            // Remote Access was resolving/connecting — stay quiet.
        }
        catch (RemoteAccessTargetNotReadyException ex)
        {
            // A cancellation while this attempt is still current is not swallowed by the filter
            // above; it falls through to the general catch and shows the "couldn't connect" toast.
            if (!IsCurrentRemoteConnectSurface())
                return;
            // Turns the availability carried by the exception into the status the command surface
            // understands; anything other than Offline or UsernameUnavailable becomes
            // TargetUnverified.
            var status = ex.Availability switch
            {
                RemoteTargetAvailability.Offline => RemoteAccessTunnelValidationStatus.Offline,
                RemoteTargetAvailability.UsernameUnavailable => RemoteAccessTunnelValidationStatus.UsernameUnavailable,
                _ => RemoteAccessTunnelValidationStatus.TargetUnverified
            };
            InvalidateRemoteAccessCommandSurface(deviceId, status);
            // Only a username problem gets the username intro; every other not-ready case says the
            // device didn't respond.
            var toastBody = ex.Availability == RemoteTargetAvailability.UsernameUnavailable
                ? Core.Localization.Loc.TF("Main_RemoteAccessUsernameUnavailableIntro", displayName)
                : Core.Localization.Loc.TF("Main_DeviceNoResponse", displayName);
            ShowToast(Core.Localization.Loc.T("Main_ToastTitle_ConnectSsh"), toastBody);
        }
        catch (TimeoutException)
        {
            // Timeouts are treated as an unverified target, not as a generic failure with an error
            // message.
            if (!IsCurrentRemoteConnectSurface())
                return;
            InvalidateRemoteAccessCommandSurface(
                deviceId,
                RemoteAccessTunnelValidationStatus.TargetUnverified);
            ShowToast(
                Core.Localization.Loc.T("Main_ToastTitle_ConnectSsh"),
                Core.Localization.Loc.TF("Main_DeviceNoResponse", displayName));
        }
        catch (Exception ex)
        {
            if (!IsCurrentRemoteConnectSurface())
                return;
            // Any other error marks the surface unverified and shows the exception message in the
            // toast.
            InvalidateRemoteAccessCommandSurface(
                deviceId,
                RemoteAccessTunnelValidationStatus.TargetUnverified);
            ShowToast(
                Core.Localization.Loc.T("Main_ToastTitle_ConnectSsh"),
                Core.Localization.Loc.TF("Main_CouldntConnect", displayName, ex.Message));
        }
    }

    /// <summary>
    /// Only stages a revoke: it validates the ID, refuses the local device, stores the pending ID
    /// and name, and opens the confirmation overlay. The revoke itself is not done here.
    /// </summary>
    private void RevokeRequestedFromDevicesView(object? sender, string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            ShowToast(Core.Localization.Loc.T("Main_ToastTitle_Revoke"), Core.Localization.Loc.T("Main_DeviceIdMissing"));
            return;
        }

        // The user's recovery path when their own laptop is lost or stolen —
        // but never a one-click "log out this computer from here": misclicking
        // Revoke on the row you're actually sitting at strands you signed out
        // with no way back in except a fresh login.
        var localId = _deviceCatalog.LocalDeviceId;
        // Compared case-insensitively; a blank local ID skips this guard altogether.
        if (!string.IsNullOrWhiteSpace(localId) && string.Equals(deviceId, localId, StringComparison.OrdinalIgnoreCase))
        {
            ShowToast(Core.Localization.Loc.T("Main_ToastTitle_Revoke"), Core.Localization.Loc.T("Main_CannotRevokeThisDevice"));
            return;
        }

        // Unlike the connect lookup, this one ignores case, and it falls back to the raw ID as the
        // display name.
        var name = _devices.FirstOrDefault(d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))?.DeviceName
                   ?? deviceId;
        // These fields carry the target to the confirmation overlay's handlers, so they must be
        // set before the overlay becomes visible.
        _pendingRevokeDeviceId = deviceId;
        _pendingRevokeDeviceName = name;
        RevokeDeviceTitleText.Text = Core.Localization.Loc.TF("Main_RevokeDeviceTitleNamed", name);
        RevokeDeviceBodyText.Text = Core.Localization.Loc.T("Main_RevokeDeviceBody");
        RevokeDeviceOverlay.IsVisible = true;
    }

    private void JoinRequestedFromDevicesView(object? sender, EventArgs e) => OpenJoinFolderOverlay();

    /// <summary>
    /// The overlay opening and mint run in OpenAddDeviceOverlayAsync; this handler only forwards
    /// the event.
    /// </summary>
    private async void AddDeviceRequestedFromDevicesView(object? sender, EventArgs e) => await OpenAddDeviceOverlayAsync();

    private async Task OpenAddDeviceOverlayAsync()
    {
        // A second click while a mint is running only re-shows the overlay, so two links are never
        // minted at once.
        if (_addDeviceMintInFlight)
        {
            DiagLog.Step("AUTH", "add-device mint already in flight — showing it instead of minting again");
            AddDeviceOverlay.IsVisible = true;
            return;
        }
        _addDeviceMintInFlight = true;
        try
        {
            await MintAndShowAddDeviceLinkAsync();
        }
        finally
        {
            // Cleared in finally so a throwing mint cannot leave the overlay permanently stuck on
            // "in flight".
            _addDeviceMintInFlight = false;
        }
    }

    // The account-link invite has its own reuse cache: re-clicking shows the
    // remembered link while the server still reports it as usable.
    private async Task<AccountLinkInviteReuseResult> VerifyCachedAccountLinkInviteAsync(
        string serverUrl,
        (string ShareUrl, DateTimeOffset ExpiresAtUtc) cached)
    {
        // An unparseable remembered link is forgotten, so the caller mints a fresh one.
        if (!InviteService.TryParseInviteLink(cached.ShareUrl, out var parsed) || parsed is null)
        {
            _lastAccountLinkInvite = null;
            return AccountLinkInviteReuseResult.NotReusable;
        }

        // Built with an empty second argument; only ResolveInviteAsync is used, with the parsed ID
        // and secret.
        var inviteService = new InviteService(
            RelayEndpointResolver.ResolveApiBaseUrl(serverUrl),
            string.Empty,
            AppendLog);

        var resolved = await inviteService.ResolveInviteAsync(parsed.InviteId, parsed.InviteSecret);
        if (!resolved.IsSuccess || resolved.Value is null)
        {
            var reason = resolved.FailureReason;
            // Busy or unreachable means the link's state is unknown; the cache is kept and
            // HandledFailure tells the caller a status is already shown.
            if (reason is InviteFailureReason.ServerBusy or InviteFailureReason.ServerUnreachable)
            {
                // Couldn't check (server down / busy): keep the remembered
                // link — a transient must not strand the user with no link
                // and no guidance at all.
                SetAddDeviceStatus(Core.Localization.Loc.T("Main_CannotReachServer"), visible: true);
                return AccountLinkInviteReuseResult.HandledFailure;
            }

            // Not found / expired / revoked: a definitive “no” — mint fresh.
            _lastAccountLinkInvite = null;
            return AccountLinkInviteReuseResult.NotReusable;
        }

        // Only a status of "ok", in any case, counts as reusable; every other status clears the
        // cache.
        if (string.Equals(resolved.Value.Status, "ok", StringComparison.OrdinalIgnoreCase))
        {
            return AccountLinkInviteReuseResult.Reused;
        }

        // pending/declined/expired/revoked: never reuse.
        _lastAccountLinkInvite = null;
        DiagLog.Step("AUTH", $"cached account-link invite is no longer reusable status={resolved.Value.Status}");
        return AccountLinkInviteReuseResult.NotReusable;
    }

    // One shared presentation for a fresh device-link mint AND a reused one,
    // so both paths show identical content.
    private void PublishAddDeviceMint(Services.DeviceLinkValue value, bool fromCache)
    {
        AddDeviceCodeHeaderText.IsVisible = true;
        AddDeviceCodeText.IsVisible = true;
        AddDeviceNoCodeText.IsVisible = false;
        _deviceLinkUrl = value.AuthUrl;
        AddDeviceCodeText.Text = value.Code;
        ShowAddDeviceLink(value.AuthUrl);
        var remaining = value.ExpiresAtUtc - DateTimeOffset.UtcNow;
        AddDeviceCodeTtlText.Text = Core.Localization.Loc.TF("Main_LinkAndCodeExpire", LauncherHelpers.FormatDurationWords(remaining));
        SetAddDeviceStatus(string.Empty, visible: false);
        DiagLog.Ok("AUTH", $"device-link {(fromCache ? "reused" : "created")} authId={value.AuthId}");
    }

    /// <summary>
    /// Exactly one of the two footnotes is visible: the link-only one for account invites, the
    /// other for code-based links.
    /// </summary>
    private void ShowAddDeviceFootnote(bool linkOnly)
    {
        AddDeviceFootnoteText.IsVisible = !linkOnly;
        AddDeviceLinkOnlyFootnoteText.IsVisible = linkOnly;
    }

    /// <summary>
    /// With visible false both subtitles hide whatever the limit says; with atDeviceLimit null the
    /// plan state decides.
    /// </summary>
    private void ShowAddDeviceSubtitle(bool? atDeviceLimit = null, bool visible = true)
    {
        // Without an explicit answer the plan's own cap decides which subtitle shows.
        var atLimit = atDeviceLimit ?? IsAtDeviceCap(_planState);
        AddDeviceSubtitleText.IsVisible = visible && !atLimit;
        AddDeviceSubtitleAtLimitText.IsVisible = visible && atLimit;
    }

    private void ShowAddDeviceLink(string url)
    {
        // Resets any "copied" feedback left from a previous link so it doesn't appear to apply to
        // the new URL.
        BrandCopyButtonFeedback.ResetCopyFeedback(AddDeviceCopyLinkButton, _addDeviceCopyLinkButtonContent, ref _addDeviceCopyGeneration);
        AddDeviceCodeSection.IsVisible = true;
        AddDeviceLinkRow.IsVisible = true;
        // A link is on screen, so the normal subtitle is forced rather than the at-limit one.
        ShowAddDeviceSubtitle(atDeviceLimit: false);
        ShowAddDeviceFootnote(linkOnly: false);
        AddDeviceLinkTextBox.Text = url;
        AutomationProperties.SetName(AddDeviceLinkTextBox, url);
        // A QR failure is only logged; the link text and Copy button still work without the image.
        try
        {
            AddDeviceQrImage.Source = QrCodeGenerator.GenerateQrCode(url, pixelsPerModule: 6);
        }
        catch (Exception ex)
        {
            AppendLog($"Pair QR error: {ex.Message}");
        }
        // Hidden on both QR success and failure so the loading text never lingers.
        AddDeviceQrLoadingText.IsVisible = false;
        // Copy is enabled only for a non-blank URL.
        AddDeviceCopyLinkButton.IsEnabled = !string.IsNullOrWhiteSpace(url);
    }

    /// <summary>
    /// Creates an account-join invite for a live folder. It may switch the active folder, and it
    /// makes at most three create calls: the first, one after reconciling a missing or denied
    /// folder, and one transient retry. It then remembers and shows the resulting link.
    /// </summary>
    private async Task<AccountLinkInviteFallbackResult> TryPopulateAccountLinkInviteAsync(string serverUrl, string accessToken)
    {
        var folderId = GetActiveFolderId();
        var apiServerUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
        var serverFolders = await LoadServerFoldersAsync(apiServerUrl, accessToken);
        // Folders pending removal are dropped, so the invite never points at a folder that is
        // about to go.
        var liveFolderIds = ExcludePendingFolderRemovalIds(
            serverFolders.Select(f => f.FolderId ?? string.Empty),
            PendingFolderRemovalIds());
        var targetFolderId = SelectNonPendingFolderForAccountLinkInvite(
            folderId,
            liveFolderIds,
            PendingFolderRemovalIds());

        // No live folder exists yet, so there is nothing to invite into; the overlay shows why and
        // the caller treats it as handled.
        if (string.IsNullOrWhiteSpace(targetFolderId))
        {
            FailAddDeviceMint(Core.Localization.Loc.T("Main_NoLiveFolderYet"));
            return AccountLinkInviteFallbackResult.HandledFailure;
        }

        // When the active folder isn't live, the chosen folder replaces it. With no folders, a
        // default entry is added using a fallback local path; otherwise the first entry's FolderId
        // is overwritten. Settings are saved before the view refresh.
        if (!string.Equals(targetFolderId, folderId, StringComparison.Ordinal))
        {
            var previousFolderId = folderId;
            folderId = targetFolderId;
            if (_folders.Count == 0)
            {
                var localPath = FallbackLocalPathForAccountFolder(folderId);
                _folders.Add(new FolderEntry(
                    localPath,
                    folderId,
                    Core.Localization.Loc.T("Main_MyFolderDefault"),
                    string.Empty,
                    Paused: false,
                    AccessRemovalReason: FolderAccessRemovalReason.None));
            }
            else
            {
                _folders[0] = _folders[0] with { FolderId = folderId };
            }

            SaveSettings();
            RefreshFolderViewModels();
            DiagLog.Warn("AUTH", $"add-device active folder '{previousFolderId}' is not live; using account folder '{folderId}' for link");
        }

        var inviteService = new InviteService(
            apiServerUrl,
            string.Empty,
            AppendLog);

        DiagLog.Step("AUTH", $"account-link fallback create invite folder={folderId} liveFolders={liveFolderIds.Count}");
        // Account-mode invite valid for 60 minutes with no use limit.
        var result = await inviteService.CreateInviteAsync(
            folderId,
            _deviceId,
            EnsureLocalDeviceName(),
            expiresMinutes: 60,
            maxUses: null,
            joinMode: "account",
            accessToken: accessToken);

        // Reconciling helps only when it yields a different folder; the same or a blank ID keeps
        // the failed result.
        if (!result.IsSuccess &&
            result.FailureReason is InviteFailureReason.FolderNotFound or InviteFailureReason.FolderAccessDenied)
        {
            var reconciledFolderId = await TryReconcileActiveFolderAsync(apiServerUrl, accessToken);
            if (!string.IsNullOrWhiteSpace(reconciledFolderId) &&
                !string.Equals(reconciledFolderId, folderId, StringComparison.Ordinal))
            {
                folderId = reconciledFolderId;
                result = await inviteService.CreateInviteAsync(
                    folderId,
                    _deviceId,
                    EnsureLocalDeviceName(),
                    expiresMinutes: 60,
                    maxUses: null,
                    joinMode: "account",
                    accessToken: accessToken);
            }
        }

        // A transient server/network failure gets one retry before the user
        // is told to try again.
        if (!result.IsSuccess && InviteRetryPolicy.IsTransient(result.FailureReason))
        {
            DiagLog.Warn("AUTH", $"account-link create invite failed transiently (reason={result.FailureReason}); retrying once");
            SetAddDeviceStatus(Core.Localization.Loc.T("Main_LinkRetrying"), visible: true);
            result = await inviteService.CreateInviteAsync(
                folderId,
                _deviceId,
                EnsureLocalDeviceName(),
                expiresMinutes: 60,
                maxUses: null,
                joinMode: "account",
                accessToken: accessToken);
        }

        // Failure reasons map to user text; FolderNotFound and FolderAccessDenied share one
        // message, and unknown reasons get the generic one.
        if (!result.IsSuccess || result.Value is null)
        {
            DiagLog.Fail("AUTH", "account-link", $"create invite failed folder={folderId} reason={result.FailureReason}");
            // The telemetry key includes the failure reason, so each reason is recorded
            // separately.
            Telemetry.CaptureNotice(
                $"Creating a device-link invite failed (reason={result.FailureReason}); the Link a device dialog showed the user a dead end.",
                "launcher-auth",
                $"launcher-device-link-create-failed-{result.FailureReason}");
            var body = result.FailureReason switch
            {
                InviteFailureReason.FolderNotFound or InviteFailureReason.FolderAccessDenied => Core.Localization.Loc.T("Main_DeviceNotConnectedToFolder"),
                InviteFailureReason.AuthRejected => Core.Localization.Loc.T("Main_DeviceNotSignedIn"),
                InviteFailureReason.ServerBusy => Core.Localization.Loc.T("Main_ServerBusyTryAgain"),
                InviteFailureReason.ServerUnreachable => Core.Localization.Loc.T("Main_LinkFailedTryAgain"),
                InviteFailureReason.RateLimited => Core.Localization.Loc.T("Main_TooManyLinkAttempts"),
                _ => Core.Localization.Loc.T("Main_CouldNotCreateDeviceLink")
            };
            FailAddDeviceMint(body);
            return AccountLinkInviteFallbackResult.HandledFailure;
        }

        // The ID returned here is passed to AppendWrapSecretToJoinUrl to build the URL the user
        // shares.
        var walletInviteId = await TryUploadInviteEnvelopeAsync(inviteService, folderId, result.Value, accessToken);

        var shareUrl = AppendWrapSecretToJoinUrl(result.Value.JoinUrl, walletInviteId);

        // Remember the link so re-clicking shows this same invitation
        // instead of creating another.
        _lastAccountLinkInvite = (shareUrl, result.Value.ExpiresAtUtc);

        // Shown with reused false, so no reuse line is logged for a freshly created invite.
        PublishAccountLinkInvite(shareUrl, result.Value.ExpiresAtUtc, reused: false);
        DiagLog.Ok("AUTH", $"account-link invite created folder={folderId}");
        Funnel.Event("account_link_invite_created");

        return AccountLinkInviteFallbackResult.Ready;
    }

    /// <summary>
    /// Renders an account-link invite: the code widgets are hidden and the "no code" text and
    /// link-only footnote are shown. Passing either reused or fromCache logs the reuse.
    /// </summary>
    private void PublishAccountLinkInvite(string shareUrl, DateTimeOffset expiresAtUtc, bool reused = false, bool fromCache = false)
    {
        reused |= fromCache;
        _deviceLinkUrl = shareUrl;
        AddDeviceCodeHeaderText.IsVisible = false;
        AddDeviceCodeText.IsVisible = false;
        AddDeviceNoCodeText.IsVisible = true;
        ShowAddDeviceLink(shareUrl);
        ShowAddDeviceFootnote(linkOnly: true);
        // TTL comes from the invite's own expiry, so a reused invite shows less time left than
        // when it was created.
        var remaining = expiresAtUtc - DateTimeOffset.UtcNow;
        AddDeviceCodeTtlText.Text = Core.Localization.Loc.TF("Main_LinkExpiresAddsAccount", LauncherHelpers.FormatDurationWords(remaining));
        SetAddDeviceStatus(string.Empty, visible: false);
        if (reused)
        {
            DiagLog.Ok("AUTH", "account-link invite reused — not minting another");
        }
    }

    /// <summary>
    /// The task is stored before awaiting, so other code can observe the copy still in progress
    /// through PendingAddDeviceCopy.
    /// </summary>
    private async void AddDeviceCopyLinkClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        PendingAddDeviceCopy = CopyAddDeviceLinkAsync();
        await PendingAddDeviceCopy;
    }

    private void CloseAddDeviceOverlayClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        CloseAddDeviceOverlay();
    }

    /// <summary>
    /// Closing clears the QR image and shown URL but keeps _lastAccountLinkInvite, so reopening can
    /// verify and reuse the same invite.
    /// </summary>
    private void CloseAddDeviceOverlay()
    {
        ResetAddDeviceCopyFeedback();
        AddDeviceOverlay.IsVisible = false;
        AddDeviceQrImage.Source = null;
        _deviceLinkUrl = string.Empty;
    }

    /// <summary>
    /// Answers whether a decided join request came from the link currently remembered. A request
    /// without an invite ID counts as a match; no remembered invite or an unparseable URL counts as
    /// no match.
    /// </summary>
    private bool DecidedRequestWasMadeWithShownLink(PendingJoinRequest? request)
    {
        if (string.IsNullOrWhiteSpace(request?.InviteId))
        {
            return true;
        }

        // The invite ID rides in the remembered share URL itself.
        var mint = _lastAccountLinkInvite;
        // The request's ID is trimmed and compared case-sensitively against the ID parsed from the
        // remembered share URL.
        return mint is { } remembered &&
               InviteLinkBuilder.TryParseJoinUrl(
                   remembered.ShareUrl,
                   out var inviteId,
                   out _) &&
               string.Equals(inviteId, request.InviteId.Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Retires the shown link once a join request is decided. It clears the URL, both remembered
    /// mints, and the link widgets, and leaves a status saying the link was declined or already
    /// used.
    /// </summary>
    private void MarkAddDeviceLinkConsumed(bool declined = false, bool wasDenied = false)
    {
        // A denied join request retires the link as declined.
        declined |= wasDenied;
        // With no link shown there is nothing to retire, and the status is left untouched.
        if (string.IsNullOrWhiteSpace(_deviceLinkUrl))
        {
            return;
        }

        DiagLog.Ok("AUTH", "add-device link consumed by a decided join request — retiring it");
        ResetAddDeviceCopyFeedback();
        _deviceLinkUrl = string.Empty;
        // Both caches are cleared, so the next open mints a new link instead of reusing the
        // consumed one.
        _lastDeviceLinkMint = null;
        _lastAccountLinkInvite = null;
        AddDeviceQrImage.Source = null;
        AddDeviceLinkTextBox.Text = string.Empty;
        AutomationProperties.SetName(AddDeviceLinkTextBox, string.Empty);
        AddDeviceCopyLinkButton.IsEnabled = false;
        AddDeviceLinkRow.IsVisible = false;
        AddDeviceCodeSection.IsVisible = false;
        AddDeviceCodeTtlText.Text = string.Empty;
        SetAddDeviceStatus(
            declined
                ? Core.Localization.Loc.T("Main_LinkDeviceDeclined")
                : Core.Localization.Loc.T("Main_LinkDeviceAlreadyUsed"),
            visible: true);
    }

    /// <summary>
    /// Hides the loading text so a failure message doesn't appear beside a spinner-style
    /// placeholder.
    /// </summary>
    private void FailAddDeviceMint(string text)
    {
        AddDeviceQrLoadingText.IsVisible = false;
        SetAddDeviceStatus(text);
    }

    /// <summary>
    /// Text is shown only when visible is true and the text is not blank, so passing an empty
    /// string always hides it.
    /// </summary>
    private void SetAddDeviceStatus(string text, bool visible = true, bool warn = false)
    {
        AddDeviceStatusText.Text = text;
        // A warning (a retry in progress, a pending mint) is styled apart from a plain notice.
        AddDeviceStatusText.Classes.Set("warn", warn);
        AddDeviceStatusText.IsVisible = visible && !string.IsNullOrWhiteSpace(text);
    }

    /// <summary>
    /// Opens the scope overlay for <paramref name="folderId"/> with this
    /// device's row switched on, so the user can enable sync on this device.
    /// </summary>
    private Task OpenScopeOverlayToEnableThisDeviceAsync(string folderId, string? queuedPick = null)
        => OpenScopeOverlayToEnableThisDeviceCoreAsync(folderId, queuedPick, proceedOnCancel: true);

    /// <inheritdoc cref="OpenScopeOverlayToEnableThisDeviceAsync(string, string?)"/>
    private async Task OpenScopeOverlayToEnableThisDeviceCoreAsync(
        string folderId,
        string? queuedPick,
        bool proceedOnCancel)
    {
        // Refuse before the overlay opens while an operation is already
        // running on this folder.
        if (RefuseWhileFolderOperationBusy(folderId))
        {
            // Returns before the overlay opens when the folder already has an operation running.
            return;
        }

        // A stopped folder whose local path is gone must let the picker
        // open so the user can point it at the folder again instead of
        // failing at Save.
        if (!await EnsureStoppedFolderPathExistsAsync(folderId, queuedPick, proceedOnCancel))
        {
            // A false result means the path could not be confirmed, for example when the user
            // cancels the picker and proceedOnCancel does not allow going on.
            return;
        }

        await OpenScopeOverlayAsync(folderId);
        // The await may have let another folder's overlay replace this one or close it, so this
        // device's row is switched only while this folder's overlay is still showing.
        if (_scopeFolderId != folderId || !FolderScopeOverlay.IsVisible)
            return;

        var row = _scopeDevices.FirstOrDefault(d => d.IsThisDevice);
        // Only a row that is off and togglable is switched on; a row already on and togglable
        // falls through both branches with nothing to do.
        if (row != null && !row.Enabled && row.CanToggle)
        {
            // Switch this device on; the user still commits with Save.
            row.Enabled = true;
            return;
        }

        // A missing row and a locked row get different messages and telemetry keys, so each case
        // can be told apart.
        if (row == null || !row.CanToggle)
        {
            // Kept persistent so the explanation stays until the user acts, instead of fading like
            // a plain status.
            SetFolderScopeStatus(Core.Localization.Loc.T(
                row == null
                    ? "Main_ScopeThisDeviceNotListed"
                    : "Main_ScopeDeviceNoFolderSync"), visible: true, persistent: true);
            Telemetry.CaptureNotice(
                "Enable on this device found no switchable row for this device in the folder's device list.",
                "folder-scope",
                row == null ? "enable-here-device-not-listed" : "enable-here-device-locked");
        }
    }

    /// <summary>Runs a folder row menu action; any thrown error is reported
    /// and shown as a toast instead of escaping.</summary>
    private async Task RunRowMenuActionAsync(
        string action,
        Func<Task> run)
    {
        // Errors from the action are reported and shown as a generic folder toast instead of
        // reaching the caller.
        try
        {
            await run();
        }
        catch (Exception ex)
        {
            // The action name goes into the error report so failures can be traced to the menu
            // item.
            Telemetry.CaptureError($"Folder row menu action '{action}' failed.", ex);
            ShowToast(
                Core.Localization.Loc.T("Main_ToastTitle_Folders"),
                Core.Localization.Loc.T("FolderOperation_Failed"));
        }
    }
}
