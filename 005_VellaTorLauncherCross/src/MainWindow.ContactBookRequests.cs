/*
 * Handles the contact book's requests in the main window: sharing with a contact, blocking or
 * unblocking, removing a contact, accepting or declining folder invitations, opening the folder
 * access drawer, and revoking pending invitations saved from that drawer. The async handlers
 * capture a transfer context before their first await and check it again after each await, so a
 * result that arrives after the context has changed does not touch the UI. Server work goes
 * through an account-name client or an InviteService. It is followed by a contact projection
 * refresh and a repaint of the affected view. The remove-contact overlay keeps the chosen card in
 * window fields that are set when it opens and cleared when it closes. Drawer opens carry a
 * generation number, so a later open supersedes an earlier one that is still loading.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Models;
using System.Collections.Generic;
using VellaTor.Launcher.Cross.ViewModels;
using System.Threading.Tasks;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    private void ContactBookShareWithContactRequested(object? sender, string contactUserId)
    {
        // The contact and the folders come from one snapshot, and that snapshot's revision is
        // passed to the picker along with them.
        var snapshot = _contactStore.Current;
        var contact = snapshot.Contacts.FirstOrDefault(c => string.Equals(c.ContactUserId, contactUserId, StringComparison.Ordinal));
        // A contact missing from the current snapshot gets a toast and no picker.
        if (contact is null)
        {
            ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Access_Toast_ContactGone"));
            return;
        }

        OpenMembershipPicker(new ContactFolderPickerViewModel(contact, snapshot.Folders), snapshot.SnapshotRevision);
    }

    private async Task SetContactBlockedAsync(ContactCardViewModel? card, bool blocked)
    {
        // A null card or a blank contact id is ignored without any message.
        if (card is null || string.IsNullOrWhiteSpace(card.ContactUserId))
            return;

        // The context is captured before any await so that every later check can tell whether this
        // request is still current.
        var context = CaptureTransferContext();
        string serverUrl = ResolveContactApiServerUrl();
        // The URL must be non-blank and parse as an absolute URI. A relative value such as
        // "host/api" fails here and shows the invalid-URL toast.
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            ShowFailureToast(Loc.T("Access_Toast_Title"), Loc.T("Main_ServerUrlInvalid"));
            return;
        }

        try
        {
            // && binds tighter than ||, so this reads (blocked && !confirmed) || !currentContext.
            // Unblocking skips the confirmation prompt. Either action stops if the context changed
            // while the prompt was open.
            if (blocked
                && !await ConfirmContactBlockAsync(card.DisplayName).ConfigureAwait(true)
                || !IsCurrentTransferContext(context))
                return;
            // The client gets a callback that rechecks the captured context, so it can test
            // whether the request is still current.
            var result = await BuildAccountNameClient(serverUrl, string.Empty, () => IsCurrentTransferContext(context))
                .SetContactBlockedAsync(serverUrl, card.ContactUserId, blocked)
                .ConfigureAwait(true);
            // A stale context drops the result silently, with no toast either way.
            if (!IsCurrentTransferContext(context)) return;
            if (!result.IsSuccess)
            {
                // The outcome picks the message. Session unavailable asks the user to sign in
                // again. An HTTP failure with a status from 400 to 499, such as 403, reads as
                // refused. Anything else, such as a 500, reads as a generic failure.
                string message = result.Outcome == NameChangeOutcome.AccountSessionUnavailable
                    ? Loc.T("Main_SignInAgainToRename")
                    : result.Outcome == NameChangeOutcome.HttpFailure && result.StatusCode is >= 400 and < 500
                        ? Loc.T("Contacts_Book_BlockRefused")
                        : Loc.T("Contacts_Book_BlockFailed");
                ShowFailureToast(Loc.T("Access_Toast_Title"), message);
                return;
            }

            // Unblocking a card that still has chips, say 2, produces the retains-access text with
            // the pluralized count. Blocking, or unblocking with 0 chips, produces the plain
            // toast.
            string outcome = !blocked && card.Chips.Count > 0
                ? Loc.TF("Contacts_Book_UnblockedRetainsAccess", card.DisplayName, Loc.TP("Contacts_Book_RemoveContactAccessCount", card.Chips.Count))
                : Loc.TF(blocked ? "Contacts_Book_BlockedToast" : "Contacts_Book_UnblockedToast", card.DisplayName);
            ShowToast(Loc.T("Access_Toast_Title"), outcome);
            // The projection is re-read after success so the card shows its new blocked state.
            await RefreshContactProjectionAsync(forceViewMigration: true).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // The action name in the log depends on the direction. The failure toast appears only
            // if the context is still current.
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Fail(
                "CONTACTS",
                blocked ? "block-contact" : "unblock-contact",
                "exception",
                ex);
            if (IsCurrentTransferContext(context))
                ShowFailureToast(Loc.T("Access_Toast_Title"), Loc.T("Contacts_Book_BlockFailed"));
        }
    }

    /// <summary>
    /// CanManageSharing needs both the projected owner flag and the row's existing CanManageAccess.
    /// For example, owner true with CanManageAccess false gives false.
    /// </summary>
    internal static void ApplyProjectedFolderActionPolicy(FolderViewModel row, bool projectedIsOwner)
    {
        row.IsOwner = projectedIsOwner;
        row.CanManageSharing = projectedIsOwner && row.CanManageAccess;
    }

    /// <summary>
    /// The card and its id stay in window fields while the overlay is open.
    /// CloseRemoveContactOverlayClicked clears them again.
    /// </summary>
    private void ContactBookRemoveContactRequested(object? sender, ContactCardViewModel card)
    {
        if (card is null || string.IsNullOrWhiteSpace(card.ContactUserId))
            return;
        _pendingRemoveContactUserId = card.ContactUserId;
        _pendingRemoveContactCard = card;
        RemoveContactTitleText.Text = Loc.TF("Contacts_Book_RemoveContactTitle", card.DisplayName);
        // The visible access count is the card's chip count. With at least one chip, the body
        // names the count and the also-revoke checkbox is shown. With none, the checkbox is
        // hidden.
        int visibleAccessCount = card.Chips.Count;
        if (visibleAccessCount > 0)
        {
            RemoveContactBodyText.Text = Loc.TF(
                "Contacts_Book_RemoveContactAccessFmt",
                card.DisplayName,
                Loc.TP("Contacts_Book_RemoveContactAccessCount", visibleAccessCount));
            RemoveContactAlsoRevokeCheck.Content = Loc.TP("Contacts_Book_RemoveContactAlsoRevoke", visibleAccessCount);
            RemoveContactAlsoRevokeCheck.IsVisible = true;
        }
        else
        {
            RemoveContactBodyText.Text = Loc.T("Contacts_Book_RemoveContactNoAccessBody");
            RemoveContactAlsoRevokeCheck.IsVisible = false;
        }

        // Two kinds of pending offers are counted separately: offers that can still be withdrawn,
        // and last-known-only pending offers.
        int unclaimedCount = CountUnclaimedOffersTo(_transferViewModels, card.ContactUserId);
        int lastKnownPendingCount = CountLastKnownPendingOffersTo(_transferViewModels, card.ContactUserId);
        RemoveContactPendingFileText.IsVisible = unclaimedCount + lastKnownPendingCount > 0;
        // Only non-null sentences are joined, with spaces between them. With 2 unclaimed and 0
        // last-known offers, just one sentence appears. With 0 and 0, the text is empty and also
        // hidden.
        RemoveContactPendingFileText.Text = string.Join(" ", new[]
        {
            unclaimedCount > 0 ? Loc.TP("Contacts_Book_RemoveContactPendingFiles", unclaimedCount) : null,
            lastKnownPendingCount > 0 ? Loc.TP("Contacts_Book_RemoveContactPendingFilesLastKnown", lastKnownPendingCount) : null
        }.Where(text => text is not null));
        // The checkbox is reset on every open, so an earlier choice never carries into the next
        // removal.
        RemoveContactAlsoRevokeCheck.IsChecked = false;
        RemoveContactOverlay.IsVisible = true;
    }

    /// <summary>
    /// A blank contact id yields 0. Otherwise this counts transfers that can be withdrawn and whose
    /// counterpart matches the id ordinally, so case must match exactly.
    /// </summary>
    internal static int CountUnclaimedOffersTo(IEnumerable<TransferViewModel> transfers, string? contactUserId)
        => string.IsNullOrWhiteSpace(contactUserId) ? 0
            : transfers.Count(t => t.CanWithdraw && string.Equals(t.CounterpartUserId, contactUserId, StringComparison.Ordinal));

    /// <summary>
    /// This counts sent, last-known-only transfers to the contact whose status is "pending" in any
    /// letter case. An expiry that is missing or cannot be parsed keeps the offer counted. A parsed
    /// expiry counts only if it is still later than the current UTC time, so one that expired a
    /// minute ago is excluded.
    /// </summary>
    internal static int CountLastKnownPendingOffersTo(IEnumerable<TransferViewModel> transfers, string? contactUserId)
        => string.IsNullOrWhiteSpace(contactUserId) ? 0 : transfers.Count(t =>
            t.IsLastKnownOnly
            && t.IsSent
            && string.Equals(t.Status, "pending", StringComparison.OrdinalIgnoreCase)
            && string.Equals(t.CounterpartUserId, contactUserId, StringComparison.Ordinal)
            && (!DateTimeOffset.TryParse(
                t.ExpiresAtUtc,
                null,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var expires) || expires > DateTimeOffset.UtcNow));

    private void CloseRemoveContactOverlayClicked(object? sender, RoutedEventArgs e)
    {
        // Closing the overlay clears the same state the open handler set, so the next open starts
        // fresh.
        RemoveContactOverlay.IsVisible = false;
        _pendingRemoveContactUserId = null;
        _pendingRemoveContactCard = null;
        RemoveContactAlsoRevokeCheck.IsChecked = false;
    }

    /// <summary>
    /// Chips without a folder id are skipped. Each other chip becomes one operation: a pending chip
    /// becomes an uninvite, and a held chip becomes a member removal, both with an unknown role.
    /// </summary>
    internal static IReadOnlyList<MembershipChangeOperation> BuildContactRevokeOperations(ContactCardViewModel card)
        => card.Chips
            .Where(chip => !string.IsNullOrWhiteSpace(chip.FolderId))
            .Select(chip => MembershipChangeOperation.For(
                chip.FolderId!,
                card.ContactUserId,
                chip.IsPending ? MembershipOperation.UninviteMember : MembershipOperation.RemoveMember,
                FolderRole.Unknown))
            .ToList();

    private void ContactBookFolderAccessRequested(object? sender, (string FolderId, string ContactUserId) e)
    {
        // The focus target is taken only when the sender is a ContactBookView. Otherwise it is
        // null and the drawer gets no restore target.
        var trigger = (sender as ContactBookView)?.FolderAccessFocusTarget;
        // Navigation happens first, then the drawer opens without being awaited, so the handler
        // returns at once.
        Shell.NavigateTo("folders");
        _ = OpenFolderAccessDrawerAsync(e.FolderId, e.ContactUserId, trigger);
    }

    private void ContactBookParticipantHolderAccessRequested(object? sender, (string FolderId, string UserId) e)
    {
        // Both ids must be non-blank. This path passes no highlight focus target, only the user id
        // to highlight.
        if (string.IsNullOrWhiteSpace(e.FolderId) || string.IsNullOrWhiteSpace(e.UserId))
            return;
        Shell.NavigateTo("folders");
        _ = OpenFolderAccessDrawerAsync(e.FolderId, e.UserId);
    }

    private async void ContactBookAcceptInvitationRequested(object? sender, string folderId)
    {
        // Accepting needs the verified user id. Without it, or with a blank folder id, nothing
        // happens.
        var myUserId = _verifiedUserId;
        if (string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(myUserId))
            return;
        var context = CaptureTransferContext();
        _contactBookView?.ClearInvitationActionError();
        InviteFailureReason? failure = null;
        // The failure reason arrives through a callback rather than the return value. It is
        // recorded into a local variable for inspection once the call returns.
        await AcceptMembershipWithSingleFlightAsync(
                folderId,
                myUserId,
                expectedSenderVerified: true,
                clipboardResultToast: false,
                reportFailure: reason => failure = reason)
            .ConfigureAwait(true);
        if (!IsCurrentTransferContext(context))
            return;
        // Only an expired invitation gets an inline error. Other failures leave the error area
        // cleared.
        if (failure == InviteFailureReason.InviteExpired)
        {
            _contactBookView?.ShowInvitationActionError(Loc.T("Main_MembershipInvitationExpired"));
        }
        // A refused response does not prove canceled. Re-read the contact
        // projection so the current status surfaces either way.
        await RefreshContactProjectionAsync(forceViewMigration: true).ConfigureAwait(true);
        // The repaint happens only if the context survived the projection refresh.
        if (IsCurrentTransferContext(context))
        {
            RenderContactBook();
        }
    }

    private async void ContactBookDeclineInvitationRequested(object? sender, string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
            return;
        var context = CaptureTransferContext();
        // A null lease means the folder operation could not begin, so the decline is skipped
        // entirely.
        using var lease = BeginFolderOperation(context, [folderId], "FolderOperation_Declining");
        if (lease is null) {
            return;
        }
        try
        {
            await DeclineFolderInvitationCoreAsync(folderId, context);
        }
        catch (OperationCanceledException) when (!IsCurrentTransferContext(context))
        {
            // A cancellation that comes after the context changed returns quietly. A cancellation
            // while the context is still current falls through to the general handler and shows
            // the unexpected-error toast.
            return;
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("[contacts] invitation decline did not complete", ex);
            if (IsCurrentTransferContext(context))
                ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Main_UnexpectedError"));
        }
        finally
        {
            lease.Dispose();
            // Folder operation states are reapplied after the lease is released, but only for a
            // context that is still current.
            if (IsCurrentTransferContext(context))
            {
                ApplyFolderOperationStates();
            }
        }
    }

    /// <summary>
    /// Declines a folder invitation by leaving the folder on the server,
    /// then refreshes and repaints the contact book.
    /// </summary>
    private async Task DeclineFolderInvitationCoreAsync(string folderId, TransferOperationContext context)
    {
        var myUserId = _verifiedUserId;
        // This check repeats the caller's blank check and adds one for the verified user id.
        if (string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(myUserId))
            return;

        // The folder is matched case-insensitively. When it is absent, the toast falls back to
        // showing the raw folder id.
        string? folderName = _contactStore.Current.Folders
            .FirstOrDefault(f => string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase))
            ?.DisplayName ?? folderId;

        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_ServerUrlInvalid"));
            return;
        }

        // Prefer a fresh account token; fall back to the current folder access token.
        var apiServerUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
        // The context is checked again right after the token await, before any fallback or further
        // server work.
        var accessToken = await _auth.ResolveFreshAccountAccessTokenAsync(apiServerUrl, this.BuildSessionCandidateFolders()).ConfigureAwait(true);
        EnsureFolderOperationContext(context);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            // The folder access token is used only when no fresh account token came back.
            accessToken = _auth.GetCurrentFolderAccessTokenForRelay(apiServerUrl);
        }

        if (string.IsNullOrWhiteSpace(accessToken))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_SessionNotFound"));
            return;
        }

        // Declining is done as leaving the folder for the signed-in user with the resolved token.
        var inviteService = new InviteService(apiServerUrl, string.Empty, AppendLog);
        var leave = await inviteService.LeaveFolderAsync(folderId, myUserId, accessToken).ConfigureAwait(true);
        EnsureFolderOperationContext(context);
        if (leave.IsSuccess)
        {
            // Drop the staging keyed by this folder id so a stale pending
            // deposit cannot replay after the decline.
            PendingFolderStagingStore.Remove(folderId);
            AppendUserLog($"Declined the folder invitation to '{folderId}'.");
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Contacts_Invitations_Declined", folderName));
        }
        else
        {
            // The reason uses the server's message when present, otherwise the failure reason's
            // enum name.
            string reason = leave.ErrorMessage ?? leave.FailureReason.ToString();
            AppendUserLog($"Could not decline the folder invitation to '{folderId}': {reason}");
            // Leave failures must never be silent.
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                $"[contacts] folder invitation decline failed: {leave.FailureReason}",
                "contacts",
                $"invitation-decline-{leave.FailureReason}");
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Contacts_Invitations_DeclineFailed", reason));
        }

        // Refresh the contact projection and repaint.
        await RefreshContactProjectionAsync(forceViewMigration: true).ConfigureAwait(true);
        // The repaint follows a final context check after the refresh.
        EnsureFolderOperationContext(context);
        RenderContactBook();
    }

    /// <summary>
    /// Load projected management state and present it through <see cref="FolderAccessDrawer.Load"/>.
    /// </summary>
    private async Task OpenFolderAccessDrawerAsync(string folderId, string? highlightContactUserId = null, IInputElement? focusRestoreTarget = null, bool takeFocus = true, bool requestMemberManagement = false)
    {
        // A blank folder id opens nothing.
        if (string.IsNullOrWhiteSpace(folderId))
            return;
        // If the policy says this request matches a drawer that is already showing or loading, the
        // drawer is only refocused and no new load starts.
        if (FolderAccessOpenPolicy.ShouldCoalesce(
                FolderAccessDrawerHost.IsVisible,
                FolderAccessDrawerHost.IsLoading,
                _folderAccessOpeningFolderId,
                folderId))
        {
            FolderAccessDrawerHost.FocusInitialControl();
            return;
        }
        // Each open increments the generation. After each await, a mismatch means a newer open has
        // taken over, and this one stops without touching the drawer.
        var openGeneration = ++_folderAccessOpenGeneration;
        _folderAccessOpeningFolderId = folderId;
        _folderAccessFocusRestoreTarget = focusRestoreTarget;

        // Show the drawer shell immediately in its loading state; the populated
        // state replaces it in place once the projection arrives.
        var shellName = _contactStore.Current.Folders.FirstOrDefault(f => string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase))?.DisplayName;
        // The loading shell uses the store's display name if one is already known, so the title
        // appears before the data does.
        FolderAccessDrawerHost.ShowLoading(folderId, ResolveFolderDisplayLabel(folderId, shellName));
        // The drawer is compact when the window is 620 wide or narrower. A width of 600 is
        // compact, 700 is not. This is applied again after loading because the width may have
        // changed meanwhile.
        FolderAccessDrawerHost.SetCompact(Bounds.Width <= 620);
        FolderAccessDrawerHost.IsVisible = true;
        if (takeFocus)
            FolderAccessDrawerHost.FocusInitialControl();

        // The account generation is captured so that a sign-in change during loading abandons the
        // open.
        var accountGeneration = _accountGeneration.Capture();
        // The projection refresh and the device-row load run at the same time, and both must
        // finish before going on.
        var contactProjectionTask = RefreshContactProjectionAsync(forceViewMigration: false);
        var deviceRowsTask = LoadOwnDeviceRowsAsync(folderId);
        await Task.WhenAll(contactProjectionTask, deviceRowsTask).ConfigureAwait(true);
        if (openGeneration != _folderAccessOpenGeneration || !_accountGeneration.IsCurrent(accountGeneration))
            return;
        // The task has already completed, so this await only takes its result.
        var owners = await deviceRowsTask.ConfigureAwait(true);
        if (openGeneration != _folderAccessOpenGeneration)
            return;
        // A null device list means loading failed. The drawer closes, and the toast key comes from
        // the outcome and from whether the server URL was invalid.
        if (owners.Devices is null)
        {
            CloseFolderAccessDrawer();
            ShowFailureToast(
                Loc.T("Access_Toast_Title"),
                Loc.T(FolderAccessLoadFailureResourceKey(owners.Outcome, owners.InvalidServerUrl)));
            return;
        }

        var folder = _contactStore.Current.Folders.FirstOrDefault(f => string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        // A folder no longer in the projection closes the drawer with a folder-gone toast.
        if (folder is null)
        {
            CloseFolderAccessDrawer();
            ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Access_Toast_FolderGone"));
            return;
        }
        var freshSnapshot = _contactStore.Current;
        // The folder, names and emails are all read from one captured snapshot so they agree with
        // each other. A miss here closes the drawer without a toast.
        folder = freshSnapshot.Folders.FirstOrDefault(f => string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        if (folder is null)
        {
            CloseFolderAccessDrawer();
            return;
        }
        // Contact ids must be unique within the snapshot, because ToDictionary throws on a
        // duplicate key.
        var contactNames = freshSnapshot.Contacts.ToDictionary(c => c.ContactUserId, c => c.DisplayLabel, StringComparer.Ordinal);
        var contactEmails = ContactNameDirectory.BuildEmails(freshSnapshot.Contacts);
        // Owner-only outstanding-invitation ledger read: a member's drawer must
        // not carry outgoing invitations it has no claim to.
        var invited = await LoadOutstandingInvitationsAsync(folderId, folder.IsOwner).ConfigureAwait(true);
        // The invitation read is another await, so the generation is checked again before loading.
        if (openGeneration != _folderAccessOpenGeneration)
            return;
        FolderAccessDrawerHost.Load(FolderAccessViewModel.FromFolder(
            folder,
            owners.Devices,
            contactNames,
            ResolveCurrentFolderActionPolicy(folderId),
            highlightContactUserId,
            invited,
            contactEmails,
            ResolveFolderDisplayLabel(folder.FolderId, folder.DisplayName)));
        // Only owners get the pending-invitations warning. Members get null, which clears it.
        FolderAccessDrawerHost.SetPendingInvitationsWarning(
            folder.IsOwner ? PendingInvitationWarning(_outgoingInvitations.Read(folderId)) : null);
        // The drawer opens in a submitting state if an operation on this folder is still running.
        FolderAccessDrawerHost.SetSubmitting(IsFolderOperationBusy(folderId));
        FolderAccessDrawerHost.SetCompact(Bounds.Width <= 620);
        // The opening id is cleared only after the populated state is shown, so requests for this
        // folder coalesce while it loads.
        _folderAccessOpeningFolderId = null;
        if (takeFocus)
            FolderAccessDrawerHost.FocusInitialControl();
        // Opened to manage members: the people list is brought into view once it is filled.
        if (requestMemberManagement)
            FolderAccessDrawerHost.PeopleList.BringIntoView();
        // For owners, outgoing invitations are refreshed in the background without being awaited.
        if (folder.IsOwner)
            _ = RefreshOutgoingInvitationFolderAsync(folderId);
    }

    private Task<IReadOnlyList<PendingInviteViewModel>> LoadOutstandingInvitationsAsync(string folderId, bool isOwner)
    {
        IReadOnlyList<PendingInviteViewModel> result;
        // Non-owners always get an empty list. Owners get the local ledger's items. No server
        // request is made, and the task is already complete when returned.
        if (!isOwner)
        {
            IReadOnlyList<PendingInviteViewModel> empty = Array.Empty<PendingInviteViewModel>();
            result = empty;
        }
        else
        {
            result = _outgoingInvitations.Read(folderId).Items;
        }
        return Task.FromResult(result);
    }

    /// <summary>
    /// Revokes each pending invitation removed in the access drawer, one server request per
    /// invitation. Returns the number revoked and reports the number that could not be revoked.
    /// </summary>
    private async Task<int> ApplyAccessInviteRevocationsAsync(FolderAccessSaveRequest request, Action<int> reportFailed, TransferOperationContext context)
    {
        // With no revoked ids, the result is 0, and neither the token lookup nor any server
        // request is made.
        EnsureFolderOperationContext(context);
        if (request.RevokedInviteIds.Count == 0)
        {
            return 0;
        }

        var serverUrl = ResolveContactApiServerUrl();
        var accessToken = await ResolveFolderAccessTokenAsync(request.FolderId, serverUrl).ConfigureAwait(true);
        EnsureFolderOperationContext(context);
        // A missing URL or token counts every requested revocation as failed. For example, 3 ids
        // give reportFailed(3) and a return of 0.
        if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(accessToken))
        {
            reportFailed(request.RevokedInviteIds.Count);
            return 0;
        }

        var service = new InviteService(serverUrl, string.Empty, AppendLog);
        int applied = 0, failed = 0;
        // Revocations run one at a time, with a context check after each server response.
        foreach (var inviteId in request.RevokedInviteIds)
        {
            var revoke = await service.RevokeInviteAsync(inviteId, reason: "revoked from Manage access", accessToken).ConfigureAwait(true);
            EnsureFolderOperationContext(context);
            if (revoke.IsSuccess)
            {
                applied++;
                // A pending invitation the server just revoked must not
                // linger in this device's outstanding-invited ledger.
                _outgoingInvitations.Remove(request.FolderId, inviteId);
                // After each success the entry leaves the ledger and the pending-invitation views
                // are repainted, so the UI follows partial progress.
                RenderPendingInvitationSurfaces();
            }
            else
            {
                failed++;
            }
        }

        // The failure callback runs only when something failed. For example, 3 ids with 2
        // successes return 2 and report 1.
        if (failed > 0)
        {
            reportFailed(failed);
        }

        return applied;
    }
}
