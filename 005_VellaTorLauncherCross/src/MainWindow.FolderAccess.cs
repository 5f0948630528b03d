using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;
using VellaTor.Core.Auth;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Invites;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.DesktopUpdate;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// Gathers one account-scoped subscription snapshot. The enclosing drawer revision and every
    /// account/relay await guard decide whether the result remains eligible to render or persist.
    /// </summary>
    private async Task<(IReadOnlyList<FolderAccessDeviceViewModel>? Devices, SubscriptionOutcome Outcome, bool InvalidServerUrl)>
        LoadOwnDeviceRowsAsync(string folderId)
    {
        long accountGeneration = _accountGeneration.Capture();
        var serverUrl = ResolveContactApiServerUrl();
        if (!IsValidFolderAccessServerUrl(serverUrl))
        {
            AppendUserLog($"[access] cannot load folder access for '{folderId}': invalid server url");
            Telemetry.CaptureNotice(
                "Manage access could not load because the relay address is invalid.",
                "folder-access",
                "folder-access-load-invalid-server");
            return (null, SubscriptionOutcome.ServerUnreachable, InvalidServerUrl: true);
        }

        var token = await ResolveFolderAccessTokenAsync(folderId, serverUrl).ConfigureAwait(true);
        // An account switch during the token await makes this load stale; Unauthorized is returned
        // so the caller discards it without logging or painting anything.
        if (!_accountGeneration.IsCurrent(accountGeneration))
            return (null, SubscriptionOutcome.Unauthorized, InvalidServerUrl: false);
        if (string.IsNullOrWhiteSpace(token))
        {
            AppendUserLog($"[access] cannot load folder access for '{folderId}': no account or folder session");
            Telemetry.CaptureNotice(
                "Manage access could not resolve an account or folder session.",
                "folder-access",
                "folder-access-load-no-session");
            return (null, SubscriptionOutcome.Unauthorized, InvalidServerUrl: false);
        }

        var (outcome, subscriptions) = await new FolderSubscriptionClient(serverUrl)
            .GetSubscriptionsAsync(token, folderId, TimeSpan.FromSeconds(8))
            .ConfigureAwait(true);
        // The same account check after the network call, so a reply for a previous account is
        // never stored or rendered.
        if (!_accountGeneration.IsCurrent(accountGeneration))
            return (null, SubscriptionOutcome.Unauthorized, InvalidServerUrl: false);
        if (outcome != SubscriptionOutcome.Ok || subscriptions is null)
        {
            // Only NotFound and Gone repaint the folder row; Unauthorized, ServerUnreachable and
            // other failures leave the folder state alone and only log.
            if (IsStaleFolderAccessOutcome(outcome))
            {
                var staleVm = _folderViewModels.FirstOrDefault(v => v.FolderId == folderId);
                if (staleVm is not null)
                {
                    // A folder the current user left is painted as left, not as no longer shared,
                    // so the user's own exit keeps its own wording.
                    if (_folders.FirstOrDefault(f => f.FolderId == folderId)?.AccessRemovalReason ==
                        FolderAccessRemovalReason.LeftByCurrentUser)
                    {
                        PaintAccessLeft(staleVm);
                    }
                    else
                    {
                        // NotFound/Gone proves the folder is no longer shared with this account.
                        ApplyFolderState(staleVm, FolderSyncState.NoLongerShared);
                        PersistFolderRestingStateIfChanged(folderId, FolderSyncState.NoLongerShared);
                    }
                }
            }
            AppendUserLog($"[access] could not load folder access for '{folderId}': {outcome}");
            Telemetry.CaptureNotice(
                $"Manage access subscription load failed ({outcome}).",
                "folder-access",
                "folder-access-load-failed",
                outcome.ToString());
            return (null, outcome, InvalidServerUrl: false);
        }
        // Store the complete device snapshot, then order the current install first.
        StoreFolderSubscriptionSnapshot(folderId, subscriptions);
        var orderedDevices = FolderScopeOrdering.OrderSelfFirst(subscriptions.Devices, _deviceId);
        // Names come from the ordered list, so any tie-breaking between devices with equal labels
        // follows the self-first order shown in the drawer.
        var distinctNames = DeviceViewModel.ResolveDistinctNames(
            orderedDevices,
            d => d.DeviceId,
            d => d.DeviceLabel);
        // The returned list holds one row per device in self-first order; the InvalidServerUrl
        // flag is false on every path except the invalid-address return above.
        return (orderedDevices
            .Select(d => new FolderAccessDeviceViewModel(
                d.DeviceId,
                distinctNames[d.DeviceId],
                d.Enabled,
                d.Mode,
                Loc.T("Access_Mode_Stored")))
            .ToList(), SubscriptionOutcome.Ok, false);
    }

    /// <summary>
    /// Only a valid HTTP(S) base WITHOUT userinfo may receive the relay credential. A malformed,
    /// schemeless, or userinfo-bearing "relay" is never a trusted credential target.
    /// </summary>
    internal static bool IsValidFolderAccessServerUrl(string? serverUrl)
    {
        // The scheme check is exact, so only http and https pass; a relative or hostless string,
        // or one with userinfo such as "user@host", returns false.
        if (Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            && !string.IsNullOrEmpty(uri.Host)
            && string.IsNullOrEmpty(uri.UserInfo))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Maps the genuine load outcome to the honest banner key. NotFound/Gone are the folder-
    /// invalidity proof and share the left/deleted copy; Unauthorized keeps the actionable retry
    /// copy (distinct local-credential problem).
    /// </summary>
    internal static string FolderAccessLoadFailureResourceKey(
        SubscriptionOutcome outcome,
        bool invalidServerUrl)
    {
        // The stale check runs first, so NotFound or Gone map to the no-longer-shared copy even
        // when invalidServerUrl is true.
        if (IsStaleFolderAccessOutcome(outcome))
            return "Dash_State_NoLongerShared";
        // Any outcome not listed here, Ok included, falls back to the generic load-failed copy.
        return invalidServerUrl ? "Access_Toast_InvalidServer" :
            outcome switch
            {
                SubscriptionOutcome.Unauthorized => "Access_Toast_SessionExpired",
                SubscriptionOutcome.ServerUnreachable => "Access_Toast_ServerUnreachable",
                _ => "Access_Toast_LoadFailed",
            };
    }

    internal static bool IsStaleFolderAccessOutcome(SubscriptionOutcome outcome) =>
        outcome is SubscriptionOutcome.NotFound
            or SubscriptionOutcome.Gone;

    /// <summary>
    /// Hides the folder-access host and restores focus to the launcher element that opened it.
    /// Focus is moved only when the user deliberately closes the drawer; automatic closes due to
    /// a lost sign-in/sync identity preserve the new owner's current selection/input focus.
    /// </summary>
    private void CloseFolderAccessDrawer()
    {
        CloseFolderAccessDrawer(restoreFocus: true);
    }

    private void CloseFolderAccessDrawer(bool restoreFocus)
    {
        // Bumping the generation makes any in-flight load or save for the previous opening fail
        // the same-opening check and skip its UI updates.
        _folderAccessOpenGeneration++;
        _folderAccessOpeningFolderId = null;
        if (FolderAccessDrawerHost is { } host)
            host.IsVisible = false;

        // The restore target is cleared even when focus is not restored, so a later opening never
        // reuses it.
        var target = _folderAccessFocusRestoreTarget;
        _folderAccessFocusRestoreTarget = null;
        if (restoreFocus && target is not null)
        {
            // Posted at Input priority so focus moves after the drawer is hidden, not while it is
            // still in the visual tree.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => target.Focus(NavigationMethod.Unspecified),
                Avalonia.Threading.DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// Drawer Save. The selection ⋯ Manage part publishes one confirmation-gated,
    /// all-or-nothing request: device changes → roles → staged removals.
    /// The host drawer emits this only after its own participant-count validation.
    /// An entirely empty request is the host's quiet local no-op, not a network call.
    /// </summary>
    private void FolderAccessSaveRequested(object? sender, FolderAccessSaveRequest request)
    {
        // A request with no changes returns here without showing the confirmation or making any
        // network call.
        if (request.ChangeCount == 0)
            return;

        var confirmation = MembershipRevokeConfirmation.ForStagedAccessRemovals(
            FolderAccessDrawerHost.Model?.People);
        if (confirmation.IsRequired)
        {
            // Leave no higher unconfirmable layer beneath the mandatory disclosure;
            // each confirmation method validates its own fresh snapshot token.
            _pendingMembershipChange = null;
            _pendingFolderAccessSave = request;
            RevokeAccessConfirmBodyText.Text = confirmation.Body;
            RevokeAccessConfirmButton.Content = confirmation.ConfirmLabel;
            RevokeAccessConfirmOverlay.IsVisible = true;
            return;
        }

        SubmitFolderAccessSave(request);
    }

    /// <summary>
    /// Captures one account/folder operation at the UI boundary, before confirmation or the
    /// actual remote work begins. A drawer snapshot alone is not authority after a partition,
    /// logout, or account replacement.
    /// </summary>
    private void SubmitFolderAccessSave(FolderAccessSaveRequest request) =>
        _ = ApplyFolderAccessSaveGuardedAsync(request);

    private async Task ApplyFolderAccessSaveGuardedAsync(FolderAccessSaveRequest request)
    {
        // The transfer context and drawer generation are captured before any await, so later
        // checks compare against the state at Save time.
        var context = CaptureTransferContext();
        var drawerGeneration = _folderAccessOpenGeneration;
        using var operation = BeginFolderOperation(context, [request.FolderId],
            "FolderOperation_Saving");
        // A null operation means BeginFolderOperation refused this folder; the save stops before
        // the submitting state is set.
        if (operation is null)
            return;

        FolderAccessDrawerHost.SetSubmitting(true);
        try
        {
            await ApplyFolderAccessSaveAsync(request, context, drawerGeneration)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (!IsCurrentTransferContext(context))
        {
            // A stale owner was intentionally interrupted; never toast over the new owner.
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("[access] folder access save did not complete", ex);
            if (IsCurrentTransferContext(context))
            {
                ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Main_UnexpectedError"));
            }
        }
        finally
        {
            // Disposed before the folder states are reapplied so ApplyFolderOperationStates no
            // longer sees this operation; the using declaration disposes it again at scope exit.
            operation.Dispose();
            if (IsCurrentTransferContext(context))
            {
                // The submitting state is cleared only when the drawer still shows this folder, so
                // a drawer opened for another folder keeps its own state.
                if (FolderAccessDrawerHost.FolderId == request.FolderId)
                    FolderAccessDrawerHost.SetSubmitting(false);
                ApplyFolderOperationStates();
            }
        }
    }

    private async Task ApplyFolderAccessSaveAsync(
        FolderAccessSaveRequest request,
        TransferOperationContext context,
        long drawerGeneration)
    {
        // Each EnsureFolderOperationContext after an await presumably throws
        // OperationCanceledException for a stale owner; the guarded caller swallows that without a
        // toast.
        EnsureFolderOperationContext(context);
        // applied and failed count single mutations across all four steps; a partial save of 3 out
        // of 5 shows applied 3 over applied + failed 5.
        var applied = 0;
        var failed = 0;
        var busy = false;

        // 1) Device on/off PER CHANGED DEVICE (folder subscription route). Other
        //    devices of the same person and devices not in the draft are untouched.
        applied += await ApplyAccessDeviceChangesAsync(
            request,
            n => failed += n,
            context).ConfigureAwait(true);
        EnsureFolderOperationContext(context);

        // 2) Account role edits next (account membership route).
        applied += await ApplyAccessRoleChangesAsync(
            request,
            n => failed += n,
            context).ConfigureAwait(true);
        EnsureFolderOperationContext(context);

        // 3) Gated staged removals, then 4) every still-pending invitation revoke.
        applied += await ApplyAccessRemovalsAsync(
            request,
            n => failed += n,
            () => busy = true,
            context).ConfigureAwait(true);
        EnsureFolderOperationContext(context);
        applied += await ApplyAccessInviteRevocationsAsync(
            request,
            n => failed += n,
            context).ConfigureAwait(true);
        EnsureFolderOperationContext(context);

        // A busy signal from the removal step ends the save with only the busy toast, skipping the
        // projection refresh and the result toast.
        if (busy)
        {
            ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Access_Toast_Busy"));
            return;
        }

        // A 2xx relay response is not account truth while the account projection is
        // refused. Never bind accepted-local copy to an unconfirmed system of record.
        var projectionRefreshed = await RefreshContactProjectionAsync(force: true)
            .ConfigureAwait(true);
        EnsureFolderOperationContext(context);
        await RefreshParticipantCapacityAsync().ConfigureAwait(true);
        EnsureFolderOperationContext(context);

        // A failed projection refresh takes priority over the failure count, so even a save with
        // no failures reports refresh-failed and the drawer stays open.
        if (!projectionRefreshed)
        {
            Telemetry.CaptureNotice(
                "Access mutation completed without a confirmed account projection refresh",
                "folder-access",
                "access-save-projection-refresh-failed");
            ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Access_Toast_RefreshFailed"));
        }
        else if (failed == 0)
        {
            ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Access_Toast_Saved"));
            // The drawer closes only if it is still the same opening of the same folder; a drawer
            // reopened after Save stays open.
            if (FolderAccessDrawerRefreshPolicy.IsSameOpening(
                drawerGeneration,
                _folderAccessOpenGeneration,
                request.FolderId,
                FolderAccessDrawerHost.FolderId))
            {
                CloseFolderAccessDrawer();
            }
        }
        else
        {
            // NoneApplied covers both all-failed and every role change skipped for a blank contact
            // id, because skipped items are neither applied nor failed.
            ShowToast(Loc.T("Access_Toast_Title"), applied == 0
                ? Loc.T("Access_Toast_NoneApplied")
                : Loc.TF("Access_Toast_Partial", applied, applied + failed));
            // Only the SAME drawer opening may continue; a later opening must not
            // inherit this request's pending edits or focus snapshot.
            if (FolderAccessDrawerRefreshPolicy.IsSameOpening(
                drawerGeneration,
                _folderAccessOpenGeneration,
                request.FolderId,
                FolderAccessDrawerHost.FolderId))
            {
                // Reloading the same opening shows what the relay actually accepted; takeFocus
                // keeps its default, so focus moves into the rebuilt drawer.
                await ReopenFolderAccessDrawerAsync(request.FolderId).ConfigureAwait(true);
            }

            EnsureFolderOperationContext(context);
        }
    }

    /// <summary>
    /// Applies staged device toggles on the subscription route. Each toggle is its own
    /// mutation. Other devices of the same person and devices not in the draft remain
    /// untouched; per-change outcomes are reported individually.
    /// </summary>
    private async Task<int> ApplyAccessDeviceChangesAsync(
        FolderAccessSaveRequest request,
        Action<int> reportFailed,
        TransferOperationContext context)
    {
        EnsureFolderOperationContext(context);
        if (request.DeviceChanges.Count == 0)
            return 0;
        var serverUrl = ResolveContactApiServerUrl();
        var accessToken = await ResolveFolderAccessTokenAsync(request.FolderId, serverUrl)
            .ConfigureAwait(true);
        EnsureFolderOperationContext(context);
        // The server address is not checked with IsValidFolderAccessServerUrl here, only for being
        // blank.
        if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(accessToken))
        {
            // Never report per-device changes "saved" without the relay: do not no-op SILENTLY
            // either. Report the whole subscription part as unapplied.
            AppendUserLog($"[access] cannot change folder subscriptions on '{request.FolderId}': no server url or account/folder session");
            Telemetry.CaptureNotice(
                "access save could not reach the subscription route (no server url or account/folder session)",
                "access",
                "access-save-no-subscription-credentials");
            // Every staged device change counts as failed, so the result toast shows a partial or
            // none-applied result instead of a silent success.
            reportFailed(request.DeviceChanges.Count);
            return 0;
        }

        var client = new FolderSubscriptionClient(serverUrl);
        var applied = 0;
        // Changes are sent one at a time in request order; a refused change is counted as failed
        // and the loop goes on.
        foreach (var (deviceId, enabled) in request.DeviceChanges)
        {
            var outcome = await client.SetDeviceEnabledAsync(accessToken, request.FolderId,
                deviceId, enabled, TimeSpan.FromSeconds(15)).ConfigureAwait(true);
            EnsureFolderOperationContext(context);
            if (outcome == SubscriptionOutcome.Ok)
            {
                applied++;
                continue;
            }

            AppendUserLog($"[access] could not change the folder subscription for device '{deviceId}': {outcome}");
            // DATA-FREE breadcrumb — the device id identifies a person's own device, so only the
            // outcome leaves the launcher.
            Telemetry.CaptureNotice(
                $"access save: folder subscription refused ({outcome})",
                "access",
                "access-save-subscription",
                outcome.ToString());
            reportFailed(1);
        }

        return applied;
    }

    /// <summary>
    /// Applies confirmed staged role changes on the ACCOUNT membership route. Only valid
    /// account memberships carry a contact_user_id; each change is its own relay request.
    /// Returns the applied count; failures are reported through `reportFailed` so the Save
    /// toast can distinguish a partial apply from a clean one.
    /// </summary>
    private async Task<int> ApplyAccessRoleChangesAsync(
        FolderAccessSaveRequest request,
        Action<int> reportFailed,
        TransferOperationContext context)
    {
        EnsureFolderOperationContext(context);
        if (request.RoleChanges.Count == 0)
            return 0;
        var serverUrl = ResolveContactApiServerUrl();
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Main_ServerUrlInvalidCheckSettings"));
            // Like the device step, a missing address or session fails every role change at once;
            // this step also shows its own toast before the result toast.
            reportFailed(request.RoleChanges.Count);
            return 0;
        }

        var token = await ResolveContactAccountTokenForRelayAsync(serverUrl).ConfigureAwait(true);
        EnsureFolderOperationContext(context);
        if (string.IsNullOrWhiteSpace(token))
        {
            ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Main_SessionNotFound"));
            reportFailed(request.RoleChanges.Count);
            return 0;
        }

        // The empty second argument to InviteService is passed as is; role updates here use the
        // account token given to each call.
        var invites = new InviteService(serverUrl, string.Empty, AppendLog);
        var applied = 0;
        foreach (var (contactUserId, roleValue) in request.RoleChanges)
        {
            // Only valid account members carry a contact_user_id; defensive guard.
            if (string.IsNullOrWhiteSpace(contactUserId))
                continue;
            var roleResult = await invites.UpdateFolderMemberRoleAsync(
                request.FolderId, contactUserId, roleValue, token).ConfigureAwait(true);
            EnsureFolderOperationContext(context);
            if (roleResult.IsSuccess)
            {
                applied++;
                continue;
            }

            AppendUserLog(
                $"[access] could not change role for '{contactUserId}' on " +
                $"'{request.FolderId}': {roleResult.ErrorMessage ?? roleResult.FailureReason.ToString()}");
            // DATA-FREE breadcrumb — never the contact id or folder id; only the failure reason.
            Telemetry.CaptureNotice(
                $"access save: role change refused ({roleResult.FailureReason})",
                "access",
                "access-save-role",
                roleResult.FailureReason.ToString());
            reportFailed(1);
        }

        return applied;
    }

    // Rebuilds the open drawer when it still shows the same folder.
    private async Task ReopenFolderAccessDrawerAsync(string folderId, bool takeFocus = true)
    {
        if (FolderAccessDrawerHost is not { } host || !host.IsVisible)
            return;
        // Compared case-insensitively, the same as the other folder id checks in this drawer.
        if (!string.Equals(host.FolderId, folderId, StringComparison.OrdinalIgnoreCase))
            return;
        // The current focus restore target is handed to the rebuilt drawer so that closing it
        // later still returns focus to the original opener.
        await OpenFolderAccessDrawerAsync(folderId, focusRestoreTarget: _folderAccessFocusRestoreTarget,
            takeFocus: takeFocus).ConfigureAwait(true);
    }

    private async Task RefreshFolderAccessDrawerAfterMembershipChangeAsync(
        MembershipChangeRequest request, IReadOnlyDictionary<string, string>? recipientNames = null,
        bool allowReload = true)
    {
        var folderId = FolderAccessDrawerHost?.FolderId;
        // With allowReload false, or when the policy declines, the drawer is never rebuilt, which
        // keeps any staged edits.
        if (!allowReload || !FolderAccessDrawerRefreshPolicy.ShouldRefresh(
            FolderAccessDrawerHost is { IsVisible: true },
            FolderAccessDrawerHost?.HasStagedChanges ?? false,
            folderId,
            request.Operations.Select(operation => operation.FolderId)))
        {
            // A dirty Access drawer remains the active authority. A selection mutation
            // (or any non-matching member change) must not replace its staged edits.
            if (FolderAccessDrawerHost is { IsVisible: true } host
                && string.Equals(host.FolderId, folderId, StringComparison.OrdinalIgnoreCase))
            {
                // Only the first Grant for the shown folder is announced; other operations in the
                // request get no announcement.
                var sentGrant = request.Operations.FirstOrDefault(
                    operation => operation.Operation == MembershipOperation.Grant
                        && string.Equals(operation.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
                if (sentGrant is not null)
                {
                    // Prefer the recipient name passed with the change before falling back to the
                    // contact label.
                    var person = recipientNames is not null
                                 && recipientNames.TryGetValue(sentGrant.ContactUserId, out var name)
                                 && !string.IsNullOrWhiteSpace(name)
                        ? name
                        : _contactStore.Current.Contacts.FirstOrDefault(
                            c => string.Equals(c.ContactUserId, sentGrant.ContactUserId, StringComparison.Ordinal))
                            ?.DisplayLabel
                            ?? sentGrant.ContactUserId;
                    host.AnnounceInviteSent(person);
                }
            }

            return;
        }

        // folderId is not null here because ShouldRefresh accepted it; takeFocus is false so a
        // background refresh does not take the user's focus.
        await ReopenFolderAccessDrawerAsync(folderId!, takeFocus: false).ConfigureAwait(true);
    }

    // Opens the membership picker for the selected folder, seeded with the open drawer's
    // staged role changes and removals.
    private void FolderAccessAddPeopleRequested(object? sender, string folderId)
    {
        var snapshot = _contactStore.Current;
        var folder = snapshot.Folders.FirstOrDefault(
            f => string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        if (folder is null)
        {
            ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Access_Toast_FolderGone"));
            return;
        }

        // Only an open drawer for the same folder contributes its people; otherwise none.
        var drawerModel = FolderAccessDrawerHost?.Model;
        // Rows without a contact id cannot be keyed, so they are dropped before both staged sets
        // are built.
        var currentAccessContactKeys = drawerModel is not null
            && string.Equals(drawerModel.FolderId, folder.FolderId, StringComparison.OrdinalIgnoreCase)
            ? drawerModel.People
                .Where(p => !string.IsNullOrEmpty(p.ContactUserId))
                .ToList()
            : new List<FolderAccessPersonViewModel>();
        // The picker model is built from the same contact snapshot whose revision is stamped on
        // its rows below.
        var pickerModel = new FolderContactPickerViewModel(
            folder,
            snapshot.Contacts)
        {
            DrawerStagedRoles = currentAccessContactKeys
                .Where(person => person.HasStagedRoleChange)
                .DistinctBy(person => person.ContactUserId, StringComparer.Ordinal)
                .ToDictionary(
                    person => person.ContactUserId,
                    person => person.StagedRoleIndex == 1
                        ? FolderRole.Reader
                        : FolderRole.Editor,
                    StringComparer.Ordinal),
            DrawerStagedRemovals = currentAccessContactKeys
                .Where(person => person.IsPendingRemoval)
                .Select(person => person.ContactUserId)
                .ToHashSet(StringComparer.Ordinal)
        };
        OpenMembershipPicker(pickerModel, snapshot.SnapshotRevision);
    }

    private void OpenMembershipPicker(IMembershipPickerViewModel model, long snapshotRevision)
    {
        // Every row gets the snapshot revision it was built from, so an answer made against an
        // older contact snapshot can be told apart.
        _openPickerRevision = snapshotRevision;
        foreach (var row in model.Rows)
            row.IntentRevision = snapshotRevision;
        MembershipPickerHost.Load(model);
        // At a window width of 620 or less the picker uses its compact layout; the value is read
        // once, at open.
        MembershipPickerHost.SetCompact(Bounds.Width <= 620);
        MembershipPickerHost.IsVisible = true;
        // Keyboard focus enters the picker on open.
        MembershipPickerHost.FocusInitialControl();
    }

    private void CloseMembershipPicker()
    {
        if (MembershipPickerHost is { } host)
            host.IsVisible = false;
    }
}
