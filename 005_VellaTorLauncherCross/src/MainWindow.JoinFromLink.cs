/*
 * Runs the Join action for whatever the user pasted into the join box. Device sign-in links and
 * codes are sent to the sign-in dialog. Folder invites are previewed, resolved, checked for scope
 * and given a local destination, and only then consumed, because consuming spends the single-use
 * link. A successful consume either parks the join as pending approval (saved and polled) or
 * returns device tokens. Those tokens become both the agent session and the account session, the
 * folder key is stored and membership is accepted. Window fields such as _joinTimedOutInviteId and
 * _joinPreviewConfirmedInviteId carry state between repeated calls for the same invite.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using VellaTor.Core.Auth;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using Telemetry = VellaTor.Core.Diagnostics.Telemetry;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each return leaves the join dialog in a state the user can act on. The order is preview,
    /// then resolve, then destination checks, then consume, so no check that can still refuse runs
    /// after the invite has been spent.
    /// </summary>
    private async Task JoinFromLinkAsync() {
        // Clears the verdict flag and tone left by a previous attempt before this attempt writes
        // any new status text.
        _joinStatusIsDestinationVerdict = false;
        ApplyJoinStatusTone(false);
        // Null text counts as empty, and trimming sends whitespace-only input to the paste prompt
        // instead of the parsers.
        var link = (JoinLinkTextBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(link)) {
            JoinStatusTextBlock.Text = Loc.T("Main_PasteInviteLink");
            return;
        }

        // Input that is not an invite is tried first as a full device sign-in link, then as a bare
        // code. Anything else ends as a retryable unrecognized-input error.
        if (!InviteService.TryParseInviteLink(link, out var parsed) || parsed == null) {
            if (TryParseAuthLink(link, out var authId, out var code)) {
                DiagLog.Step("JOIN", "device link pasted into Join box — routing to device sign-in authId=" + authId);
                CloseJoinFolderOverlay();
                OpenSignInDialog(true);
                // A full link carries both the auth id and the code, so sign-in is completed
                // directly, while a bare code below is only prefilled.
                SignInDialogView.CompleteWithLinkAsync(authId, code, "paste_join");
                return;
            }

            // Only the Code kind matters here. The other outputs of the classification are
            // discarded.
            if (AuthLinkParser.Classify(link, out _, out _, out _) == PastedAuthInputKind.Code) {
                DiagLog.Step("JOIN", "device code pasted into Join box — routing to device sign-in");
                CloseJoinFolderOverlay();
                OpenSignInDialog(false);
                SignInDialogView.PrefillLinkOrCode(link);
                return;
            }

            SetJoinStatusError(Loc.T("Main_JoinUnrecognizedInput"), true);
            return;
        }

        // When the account must be restored first, the invite is parked in the pending-invite
        // fields with auto-submit on and the owner anchor recorded. The onboarding email step is
        // then shown so the user signs back in before any folder is joined.
        if (ShouldRecoverAccountBeforeFolderJoin(_signedOutDeliberately, _auth.HasLiveAccountSession(), _joinIsAccountLinkAttempt)) {
            _pendingInviteUrl = link;
            _pendingInviteAutoSubmit = true;
            _pendingInviteOwnerUserId = _auth.ReadAccountOwnerAnchor();
            CloseJoinFolderOverlay();
            SyncSignInViewProps(OnboardingSignInView);
            OnboardingSignInView.Reset(false);
            OnboardingSignInView.SetStatus(Loc.T("Main_JoinDeviceOwnedElsewhere"), true);
            OnboardingSkipEmailButton.IsVisible = false;
            OnboardingEmailStep.IsVisible = true;
            OnboardingOverlay.IsVisible = true;
            DiagLog.Step("JOIN", "folder invite parked until the deliberately signed-out account is restored");
            return;
        }

        // Trailing slashes are trimmed, so "host/" and "host" give the same base. The value must
        // parse as an absolute URI, and an empty or relative value stops here before any network
        // call.
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _)) {
            JoinStatusTextBlock.Text = Loc.T("Main_ServerUrlInvalidConfigure");
            return;
        }

        // Disabled for the network steps that follow. Paths that should let the user try again set
        // it back explicitly.
        JoinConfirmButton.IsEnabled = false;
        // The API token is chosen for the API base URL derived from the server URL, not for the
        // raw text in the box.
        var api = _auth.GetApiTokenForRelay(RelayEndpointResolver.ResolveApiBaseUrl(serverUrl));
        var service = new InviteService(serverUrl, api, AppendLog, default);
        DiagLog.Step("JOIN", "resolve+consume invite=" + parsed.InviteId + " server=" + serverUrl);
        JoinStatusTextBlock.Text = _joinIsAccountLinkAttempt ? Loc.T("Main_ResolvingInvite") : Loc.T("Main_LoadingInvitePreview");

        // A failed preview does not stop the join: preview stays null and only the scope, display
        // name and default destination are skipped.
        var previewResult = await service.GetInvitePreviewAsync(parsed.InviteId, default);
        var preview = previewResult.IsSuccess ? previewResult.Value : null;
        if (previewResult.IsSuccess && previewResult.Value != null) {
            ApplyJoinLinkScope(previewResult.Value.Scope);
            _folderDisplayName = previewResult.Value.FolderDisplayName;
            // A destination the user already typed is never overwritten by the suggested default.
            if (string.IsNullOrWhiteSpace(JoinFolderPathTextBox.Text)) {
                JoinFolderPathTextBox.Text = LauncherHelpers.GetDefaultIncomingFolder(_folderDisplayName, previewResult.Value.CreatedByDeviceName);
            }
        }

        // Fallback when the preview failed or suggested nothing. It uses whatever display name is
        // currently held, with no creator device name.
        if (string.IsNullOrWhiteSpace(JoinFolderPathTextBox.Text)) {
            JoinFolderPathTextBox.Text = LauncherHelpers.GetDefaultIncomingFolder(_folderDisplayName, null);
        }

        // This guard comes before resolve and consume because an empty destination would spend the
        // single-use invite with no folder to sync into.
        if (string.IsNullOrWhiteSpace((JoinFolderPathTextBox.Text ?? string.Empty).Trim())) {
            DiagLog.Fail("JOIN", "destination", "empty destination — refusing to consume a single-use invite", null);
            ShowJoinDestinationError(Loc.T("Main_JoinChooseDestinationFirst"));
            JoinConfirmButton.IsEnabled = true;
            Telemetry.CaptureNotice("Join blocked before consuming the invite: the destination folder was empty, so the single-use link would have been burned with no local folder to sync into.", "launcher-join", new[] { "launcher-join-empty-destination" });
            return;
        }

        // Account-link attempts already show the resolving text. Folder joins switch to it here
        // from the preview text.
        if (!_joinIsAccountLinkAttempt) {
            JoinStatusTextBlock.Text = Loc.T("Main_ResolvingInvite");
        }

        // Expired, consumed, revoked and not-found invites are final (not retryable). A bad
        // secret, busy or unreachable server, rate limiting and unknown failures are marked
        // retryable.
        var resolve = await service.ResolveInviteAsync(parsed.InviteId, parsed.InviteSecret, default, _deviceId);
        if (!resolve.IsSuccess || resolve.Value == null) {
            var (message, retryable) = resolve.FailureReason switch {
                InviteFailureReason.InviteExpired => (Loc.T("Main_InviteExpired"), false),
                InviteFailureReason.InviteConsumed => (Loc.T("Main_InviteConsumed"), false),
                InviteFailureReason.InviteRevoked => (Loc.T("Main_InviteRevoked"), false),
                InviteFailureReason.InviteNotFound => (Loc.T("Main_InviteNotFound"), false),
                InviteFailureReason.InviteSecretInvalid => (Loc.T("Main_InviteSecretInvalid"), true),
                InviteFailureReason.ServerBusy => (Loc.T("Main_ServerBusyTryAgain"), true),
                InviteFailureReason.ServerUnreachable => (Loc.T("Main_CannotReachServer"), true),
                InviteFailureReason.RateLimited => (Loc.T("Main_TooManyAttempts"), true),
                _ => (Loc.TF("Main_JoinFailedDetail", resolve.ErrorMessage ?? resolve.FailureReason.ToString()), true),
            };
            DiagLog.Fail("JOIN", "resolve", resolve.FailureReason.ToString(), null);
            SetJoinStatusError(message, retryable);
            return;
        }

        // A timed-out consume of our own can leave the invite marked used; replay it instead of failing.
        var replayTimedOutConsume = string.Equals(resolve.Value.Status, "already_used", StringComparison.OrdinalIgnoreCase)
            && string.Equals(_joinTimedOutInviteId, parsed.InviteId, StringComparison.Ordinal);
        // The replay applies only when this exact invite id had a timed-out consume earlier. An
        // "already_used" status for any other invite still fails below.
        if (replayTimedOutConsume) {
            DiagLog.Step("JOIN", "resolve says already_used but our own consume timed out — replaying it");
        }

        // The request succeeded, but the server reported a non-ok status. "already_used" is split
        // into a request declined elsewhere and a link already spent, and only the spent case is
        // reported to telemetry.
        if (!replayTimedOutConsume && !string.Equals(resolve.Value.Status, "ok", StringComparison.OrdinalIgnoreCase)) {
            var (message, retryable) = resolve.Value.Status switch {
                "already_used" => InviteService.IsDeclinedResolve(resolve.Value)
                    ? (Loc.T("Main_RequestDeclinedElsewhere"), false)
                    : (Loc.T("Main_InviteConsumed"), false),
                "expired" => (Loc.T("Main_InviteExpired"), false),
                "invite_revoked" => (Loc.T("Main_InviteRevoked"), false),
                "not_found" => (Loc.T("Main_InviteNotFound"), false),
                "invalid_secret" => (Loc.T("Main_InviteSecretInvalid"), true),
                _ => (Loc.TF("Main_JoinFailedDetail", resolve.Value.Status), true),
            };
            if (string.Equals(resolve.Value.Status, "already_used", StringComparison.OrdinalIgnoreCase) && !InviteService.IsDeclinedResolve(resolve.Value)) {
                Telemetry.CaptureNotice("Join attempted with an already-used invite link.", "invite-already-used", new[] { "invite-already-used" });
            }

            var reasonCode = resolve.Value.ReasonCode;
            DiagLog.Fail("JOIN", "resolve", !string.IsNullOrEmpty(reasonCode) ? "status=" + resolve.Value.Status + " reasonCode=" + reasonCode : "status=" + resolve.Value.Status, null);
            SetJoinStatusError(message, retryable);
            return;
        }

        // Contact invites are not consumed here, and the confirm button stays disabled so this
        // dialog cannot spend them.
        if (InviteScopePolicy.IsContactScope(resolve.Value.Scope)) {
            DiagLog.Step("JOIN", "resolve says scope=contact — not consuming from the join dialog");
            JoinStatusTextBlock.Text = Loc.T("Main_InviteIsContactInvite");
            JoinConfirmButton.IsEnabled = false;
            return;
        }

        // A scope the server did not state clearly stops the join before consume, but the button
        // is re-enabled so the user can retry.
        if (!InviteScopePolicy.ServerStatedScope(resolve.Value.Scope)) {
            DiagLog.Fail("JOIN", "resolve", "unknown-scope", null);
            JoinStatusTextBlock.Text = Loc.T("Main_InviteScopeUnknown");
            JoinConfirmButton.IsEnabled = true;
            return;
        }

        // The scope from the resolve replaces the one applied from the preview, since the resolve
        // is the later server answer.
        ApplyJoinLinkScope(resolve.Value.Scope);
        // Interactive folder joins show the preview once per invite and return here. When a later
        // call has _joinPreviewConfirmedInviteId equal to this invite id, the step is skipped.
        // Account links, replays and non-interactive QA runs never stop for a preview.
        if (!_joinIsAccountLinkAttempt && !replayTimedOutConsume && !_joinQaNonInteractive
            && !string.Equals(_joinPreviewConfirmedInviteId, parsed.InviteId, StringComparison.Ordinal)) {
            ShowJoinPreview(parsed.InviteId, preview, resolve.Value);
            return;
        }

        // The status key depends on the account-link flag. Account links name the creating device,
        // and folder joins name the folder label from the preview.
        JoinStatusTextBlock.Text = Loc.TF(
            DeviceListHomePresenter.SelectInviteValidJoiningKey(_joinIsAccountLinkAttempt),
            _joinIsAccountLinkAttempt ? resolve.Value.CreatedByDeviceName : JoinPreviewFolderLabel(preview));
        // The destination is normalized against the folder id and the current folder list, and
        // written back so the box shows the final path.
        var destination = ResolveJoinDestination(JoinFolderPathTextBox.Text, resolve.Value.FolderId, _folders);
        JoinFolderPathTextBox.Text = destination;
        if (JoinDestinationNeedsCollisionCheck(_joinIsAccountLinkAttempt, destination, resolve.Value.FolderId, _folders)) {
            var resolution = await ResolveAcceptDestinationCollisionAsync(
                destination,
                resolve.Value.FolderId,
                Path.GetFileName(Path.TrimEndingDirectorySeparator(destination)),
                _joinQaNonInteractive);
            // A null resolution means the user declined to use the occupied folder. The invite is
            // still unspent, so the button is re-enabled.
            if (resolution == null) {
                DiagLog.Step("JOIN", "destination occupied; the user chose not to join yet");
                ShowJoinDestinationError(Loc.T("Main_JoinChooseDestinationFirst"));
                JoinConfirmButton.IsEnabled = true;
                return;
            }

            destination = resolution.Path;
            JoinFolderPathTextBox.Text = destination;
        }

        // This runs after the collision step so the path checked is the final one. Any conflict
        // with an active sync root blocks the join while the invite is still unspent.
        var overlap = SyncRootOverlapPolicy.FindConflict(destination, ActiveRootPaths(resolve.Value.FolderId), null);
        if (overlap != null) {
            DiagLog.Fail("JOIN", "destination", $"root-overlap relation={overlap.Relation}", null);
            ShowJoinDestinationError(SyncRootOverlapPolicy.Describe(overlap) + "\nChoose a different folder below, then try again.");
            JoinConfirmButton.IsEnabled = true;
            return;
        }

        var deviceName = EnsureLocalDeviceName();
        string? accountAccessToken = null;
        // A fresh account access token is fetched only when a verified user exists. Otherwise the
        // consume runs without an account token.
        if (!string.IsNullOrWhiteSpace(_verifiedUserId)) {
            accountAccessToken = await _auth.ResolveFreshAccountAccessTokenAsync(
                RelayEndpointResolver.ResolveApiBaseUrl(serverUrl),
                _folders.Select(f => f.LocalPath));
        }

        var joiningE2ePublicKey = TryGetOwnE2ePublicKey();
        var joinRetriedWithoutSession = false;
        // The consume is wrapped in a retry helper that receives the expected user id and the
        // account token. If it retries without a session, the callback sets
        // joinRetriedWithoutSession, which is later stored with a pending join and used for the
        // waiting hint.
        var consume = await AccountLinkConsumeRetry.ConsumeAsync(
            (expectedUserId, accessToken) => service.ConsumeInviteAsync(parsed.InviteId, parsed.InviteSecret, _deviceId, deviceName, joiningE2ePublicKey, expectedUserId, accessToken),
            _joinIsAccountLinkAttempt,
            string.IsNullOrWhiteSpace(_verifiedUserId) ? null : _verifiedUserId,
            accountAccessToken,
            () => joinRetriedWithoutSession = true);

        if (!consume.IsSuccess || consume.Value == null) {
            // Re-homing is offered at most once per attempt sequence, tracked by
            // _joinRehomeAttempted. A device-owned refusal that cannot be re-homed is reported to
            // telemetry instead.
            var canOfferRehome = DeviceRehomePolicy.CanOfferRehome(_joinIsAccountLinkAttempt, consume.FailureReason) && !_joinRehomeAttempted;
            if (consume.FailureReason == InviteFailureReason.DeviceOwnedByOtherAccount && !canOfferRehome) {
                Telemetry.CaptureNotice("Join refused with device_owned_by_other_account and no re-home could be offered (folder invite, or the refusal repeated after a re-home).", "launcher-join", new[] { "launcher-join-refused-device-owned-by-other-account" });
            }

            if (canOfferRehome) {
                DiagLog.Step("JOIN", "device bound to another account — offering re-home");
                JoinStatusTextBlock.Text = DeviceRehomePolicy.OfferPendingStatus();
                // When the re-home offer does not go ahead, the button is re-enabled so the user
                // can try again.
                if (!await OfferDeviceRehomeAsync(link)) {
                    JoinConfirmButton.IsEnabled = true;
                }

                return;
            }

            var (failureMessage, failureRetryable) = consume.FailureReason switch {
                InviteFailureReason.InviteExpired => (Loc.T("Main_InviteExpired"), false),
                InviteFailureReason.InviteConsumed => (Loc.T("Main_InviteConsumed"), false),
                InviteFailureReason.InviteAlreadyConsumed => (Loc.T("Main_InviteConsumed"), false),
                InviteFailureReason.InviteRevoked => (Loc.T("Main_InviteRevoked"), false),
                InviteFailureReason.RequestDenied => (Loc.T("Main_RequestDeclinedElsewhere"), false),
                InviteFailureReason.InviteNotFound => (Loc.T("Main_InviteNotFound"), false),
                InviteFailureReason.InviteSecretInvalid => (Loc.T("Main_InviteSecretInvalid"), true),
                InviteFailureReason.ServerBusy => (Loc.T("Main_ServerBusyTryAgain"), true),
                InviteFailureReason.ServerUnreachable => (Loc.T("Main_CannotReachServer"), true),
                InviteFailureReason.ServerTimeout => (Loc.T("Main_JoinTimedOutRetry"), true),
                InviteFailureReason.RateLimited => (Loc.T("Main_TooManyAttempts"), true),
                InviteFailureReason.DeviceOwnedByOtherAccount => (Loc.T("Main_JoinDeviceOwnedElsewhere"), false),
                InviteFailureReason.InviteRecipientIsOwner => (Loc.T("Main_InviteRecipientIsSelf"), false),
                _ => (Loc.TF("Main_JoinFailedDetail", consume.ErrorMessage ?? consume.FailureReason.ToString()), true),
            };
            if (consume.FailureReason == InviteFailureReason.InviteConsumed || consume.FailureReason == InviteFailureReason.InviteAlreadyConsumed) {
                Telemetry.CaptureNotice("Join attempted with an already-used invite link.", "invite-already-used", new[] { "invite-already-used" });
            }

            // A timeout records the invite id, so the next resolve that reports "already_used" for
            // it is treated as this device's own consume and replayed. Every other failure clears
            // the record.
            _joinTimedOutInviteId = consume.FailureReason == InviteFailureReason.ServerTimeout ? parsed.InviteId : null;
            DiagLog.Fail("JOIN", "consume", consume.FailureReason.ToString(), null);
            SetJoinStatusError(failureMessage, failureRetryable);
            return;
        }

        var joined = consume.Value;
        _joinTimedOutInviteId = null;
        // Pending approval needs both a join request id and a poll token. Without either, the
        // result is treated as a direct join and must carry device tokens.
        if (string.Equals(joined.Status, "pending_approval", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(joined.JoinRequestId)
            && !string.IsNullOrWhiteSpace(joined.PollToken)) {
            DiagLog.Ok("JOIN", "pending_approval");
            JoinStatusTextBlock.Text = Loc.T("Main_WaitingForApproval");
            JoinConfirmButton.IsEnabled = false;
            // The polling lease is taken before the overlay is shown and is handed to the poller
            // started below.
            var lease = await _pendingJoinPollingOwner.BeginAsync();
            ShowWaitingForApprovalOverlayWithHint(deviceName, joinRetriedWithoutSession);
            CloseJoinFolderOverlay();
            _volatilePendingJoin = new PendingJoinRecord(
                serverUrl,
                joined.JoinRequestId,
                joined.PollToken,
                joined.FolderId,
                destination,
                parsed.WrapSecret,
                deviceName,
                DateTimeOffset.UtcNow,
                false,
                false,
                joinRetriedWithoutSession);
            // When the pending record cannot be saved, the waiting hint and a toast tell the user.
            // Polling still starts from the record held in memory.
            if (!PendingJoinStore.Save(_volatilePendingJoin)) {
                MarkWaitingForApprovalHintNotSaved();
                ShowLocalizedToast("Main_ToastTitle_Device", "Main_WaitingForApprovalNotSaved", null, true, true);
            }

            PollForJoinApprovalAsync(service, joined.JoinRequestId, joined.PollToken, joined.FolderId, destination, parsed.WrapSecret, lease);
            return;
        }

        // Without both device tokens nothing can be signed in or synced, so the join stops here
        // and the button is re-enabled.
        if (joined.Device == null || string.IsNullOrWhiteSpace(joined.Device.AccessToken) || string.IsNullOrWhiteSpace(joined.Device.RefreshToken)) {
            DiagLog.Fail("JOIN", "consume", "server returned no device tokens", null);
            JoinStatusTextBlock.Text = Loc.T("Main_JoinNoDeviceTokens");
            JoinConfirmButton.IsEnabled = true;
            return;
        }

        // When no immediate membership accept is needed, the join is verified by listing the
        // folder's devices with the new device token. If this device id is missing from that list,
        // the join stops as unfinished.
        var membershipPending = InviteService.NeedsImmediateMembershipAccept(joined.MembershipStatus);
        if (!membershipPending) {
            JoinStatusTextBlock.Text = Loc.T("Main_ConfirmingFolderAccess");
            var folderDevices = await service.GetFolderDevicesAsync(joined.FolderId, joined.Device.AccessToken, default, false, true);
            if (!InviteService.JoinLandedServerSide(folderDevices, _deviceId)) {
                DiagLog.Fail("JOIN", "verify", $"folder={joined.FolderId} membership not confirmed (reason={folderDevices.FailureReason})", null);
                JoinStatusTextBlock.Text = Loc.T("Main_JoinNotFinished");
                JoinConfirmButton.IsEnabled = true;
                return;
            }
        }

        // From here on the invite is spent, so destination problems no longer abort the join. They
        // clear localPath and the folder is joined without a local copy.
        var localPath = destination;
        var folderName = string.IsNullOrWhiteSpace(_folderDisplayName) ? Loc.T("Main_SharedFolderDefault") : _folderDisplayName;
        if (!string.IsNullOrWhiteSpace(localPath)) {
            localPath = await ResolveIncomingFolderPathCollisionInteractiveAsync(localPath, joined.FolderId, folderName);
            JoinFolderPathTextBox.Text = localPath;
            var lateOverlap = string.IsNullOrWhiteSpace(localPath)
                ? null
                : SyncRootOverlapPolicy.FindConflict(localPath, ActiveRootPaths(joined.FolderId), null);
            if (lateOverlap != null) {
                DiagLog.Fail("JOIN", "destination-late", $"root-overlap relation={lateOverlap.Relation}", null);
                AppendUserLog("Joined '" + folderName + "', but no local folder was set up: " + SyncRootOverlapPolicy.Describe(lateOverlap));
                localPath = string.Empty;
            }
        }

        // A pending membership only saves a staging record for later activation. An active
        // membership is activated now, and a failed activation clears localPath.
        if (!string.IsNullOrWhiteSpace(localPath)) {
            if (membershipPending) {
                PendingFolderStagingStore.Save(new PendingFolderStagingRecord(joined.FolderId, localPath, folderName, false));
            } else if (!await UpsertAndActivateFolderAsync(localPath, joined.FolderId, folderName, true)) {
                DiagLog.Fail("JOIN", "activate", $"folder={joined.FolderId} local activation failed", null);
                AppendUserLog("Joined '" + folderName + "', but the local folder could not be activated.");
                localPath = string.Empty;
            }
        } else {
            // With no local path, telemetry records the spent invite. A pending membership still
            // stages the folder with an empty path so it can be set up later.
            Telemetry.CaptureNotice("Invite consumed but no local folder was registered (folder=" + joined.FolderId + "). The single-use link is spent and no agent will start for this folder until a destination is set.", "launcher-join", new[] { "launcher-join-consumed-without-local-folder" });
            if (membershipPending) {
                PendingFolderStagingStore.Save(new PendingFolderStagingRecord(joined.FolderId, string.Empty, folderName, false));
            }
        }

        // Local stores are switched from the previously verified user to the joined user. A null
        // scope ends the join, and the scope is disposed when the method returns.
        using var switchScope = await SwitchAccountLocalStoresAsync(_verifiedUserId, joined.Device.UserId, null);
        if (switchScope == null) {
            return;
        }

        _settingsView.SetToken(joined.Device.AccessToken);
        if (!string.IsNullOrWhiteSpace(localPath)) {
            // A failure to create the directory is ignored, and the agent session is written only
            // when a local path exists.
            try {
                Directory.CreateDirectory(localPath);
            } catch { }

            _auth.WriteAgentAuthSession(
                joined.Device.AccessToken,
                joined.Device.AccessTokenExpiresAtUtc,
                joined.Device.RefreshToken,
                joined.Device.RefreshTokenExpiresAtUtc,
                localPath,
                _deviceId,
                joined.Device.UserId,
                true,
                true,
                service.ServerUrl);
        }

        // The consume replaced this device's session at the relay, so the tokens are kept as the
        // account session too: the device stays signed in to the joined account.
        _auth.PersistAccountSession(new AgentAuthSessionFile(
            joined.Device.AccessToken,
            joined.Device.AccessTokenExpiresAtUtc,
            joined.Device.RefreshToken,
            joined.Device.RefreshTokenExpiresAtUtc,
            _deviceId,
            joined.Device.UserId,
            service.ServerUrl));

        // The verified user changes only after both sessions are written. Solicited auth links are
        // cleared so a stale link is not acted on.
        _verifiedUserId = joined.Device.UserId;
        NoteSignInCommitted(_verifiedUserId, _deviceId);
        SolicitedAuthLinkTracker.Default.Clear();
        PreviousAccountFolderIds();
        // The key is stored with the invite's wrap secret. Its outcome is noted for a later retry
        // and also decides which toast is shown below.
        var keyImport = TryStoreJoinedFolderKey(joined, parsed.WrapSecret, localPath);
        NotePendingFolderKeyImport(joined.FolderId, keyImport);
        SaveSettings();
        // If the store switch cannot be completed, the method returns without the success messages
        // or refreshes.
        if (!switchScope.Complete()) {
            return;
        }

        // The identity check is kept in a field so other code can await it. When the check is
        // blocked, the account generation and current access token are recorded with it.
        _deviceIdentityReadyTask = EnsureUniqueLocalDeviceIdentityAsync();
        _joinIdentityValidatedOn = null;
        if (!await _deviceIdentityReadyTask) {
            ReportDeviceIdentityBlocked();
            _joinIdentityValidatedOn = (_accountGeneration.Capture(), _auth.ReadAccountSession()?.AccessToken);
        }

        // The transfer context is captured before the membership accept. If it has changed after
        // the await, for example through an account switch, the method exits silently.
        var transferContext = CaptureTransferContext();
        var membershipAcceptedAtRelay = false;
        if (membershipPending) {
            // The callback marks acceptance at the relay even when local activation then fails,
            // and that mark chooses the incomplete-activation message. A successful accept clears
            // membershipPending.
            var accepted = await AcceptMembershipWithSingleFlightAsync(
                joined.FolderId,
                joined.Device.UserId,
                false,
                false,
                null,
                () => membershipAcceptedAtRelay = true);
            membershipPending = !accepted;
        }

        if (!IsCurrentTransferContext(transferContext)) {
            return;
        }

        DiagLog.Ok("JOIN", $"joined folder={joined.FolderId} invite={parsed.InviteId} status={(membershipPending ? "pending" : "active")}");
        Funnel.Event("first_value_done", "kind=c");
        CloseJoinFolderOverlay();
        // Three endings: activation still pending, key store unavailable, or full success. Each
        // one shows its own toast and log line.
        if (membershipPending) {
            ShowToast(Loc.T("Main_ToastTitle_Invite"), Loc.T(PendingMembershipActivationPolicy.IncompleteActivationMessageKey(membershipAcceptedAtRelay)));
            AppendUserLog(membershipAcceptedAtRelay
                ? "Folder " + joined.FolderId + " was accepted, but local activation did not finish — open Manage access and retry activation."
                : "Folder " + joined.FolderId + " activation did not finish — open Manage access to check its status and retry when ready.");
        } else if (keyImport == FolderKeyImportOutcome.StoreUnavailable) {
            ShowToast(Loc.T("Main_ToastTitle_Invite"), Loc.T("Main_JoinedKeyPending"));
            AppendUserLog("Joined folder " + joined.FolderId + ", but this device could not save its encryption key — the protected key store refused. Nothing in the folder can be read here yet; the key is requested again automatically once the store answers, and the invite link does not need to be used again.");
        } else {
            ShowToast(Loc.T("Main_ToastTitle_Invite"), Loc.T("Main_JoinedSuccessfully"));
            AppendUserLog($"Joined folder {joined.FolderId} via invite {parsed.InviteId}.");
        }

        UpdateEmailReminderBanner();
        // A pending membership refreshes contacts for that folder, and a completed join refreshes
        // the device list instead.
        if (membershipPending) {
            RefreshContactsAsync(joined.FolderId);
        } else {
            RefreshDevicesAsync();
        }
    }
}
