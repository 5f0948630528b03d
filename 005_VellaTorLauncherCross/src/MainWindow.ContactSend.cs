/*
 * Handles saves from the folder membership picker and the relay capability probe that turns
 * contact send, contact clipboard and file notes on or off. A picker save may first wait on a
 * revoke confirmation overlay. It then runs as a fire-and-forget guarded task that holds a
 * folder-operation lease, applies the mutations, refreshes the contact projection and capacity,
 * and reports the outcome in the picker, a toast or the user log. After each await, the work is
 * checked against the transfer context captured at the start. The probe caches answers per server
 * URL with expiries and pushes availability to the manual send view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    private void MembershipPickerEmailInviteRequested(object? sender, EmailInviteRequest request)
    {
        // The invite overlay is opened for the requested folder and role first, and only then is
        // the email box filled with the requested address.
        OpenInviteOverlayForFolderWithRole(request.FolderId, false, request.Role);
        InviteEmailTextBox.Text = request.Email;
    }

    private void MembershipPickerSaveRequested(object? sender, MembershipChangeRequest request)
    {
        // Without a mutation service the save is ignored. The picker rows fall back to an empty
        // array when no picker model exists, so the confirmation is still computed from the
        // operations alone.
        if (_membershipMutations is null) return;
        var confirmation = MembershipRevokeConfirmation.For(
            request.Operations,
            (IReadOnlyList<MembershipPickerRowViewModel>?)MembershipPickerHost?.Model?.Rows ?? Array.Empty<MembershipPickerRowViewModel>());
        if (confirmation.IsRequired)
        {
            // The overlay holds one pending request at a time. Setting the membership change
            // clears the folder-access save, so the confirm button submits this request rather
            // than an older folder save.
            _pendingFolderAccessSave = null;
            _pendingMembershipChange = request;
            RevokeAccessConfirmBodyText.Text = confirmation.Body;
            RevokeAccessConfirmButton.Content = confirmation.ConfirmLabel;
            RevokeAccessConfirmOverlay.IsVisible = true;
            return;
        }

        SubmitMembershipChange(request);
    }

    private void CancelRevokeAccessConfirmClicked(object? sender, RoutedEventArgs e)
    {
        // Both pending requests are dropped, so a later confirm cannot submit a request the user
        // cancelled.
        _pendingMembershipChange = null;
        _pendingFolderAccessSave = null;
        RevokeAccessConfirmOverlay.IsVisible = false;
    }

    private void ConfirmRevokeAccessClicked(object? sender, RoutedEventArgs e)
    {
        // Both pending requests are copied and cleared before anything is submitted, so they are
        // used only once. If both are set, the membership change wins and the folder-access save
        // is discarded.
        var membershipChange = _pendingMembershipChange;
        var folderAccessSave = _pendingFolderAccessSave;
        _pendingMembershipChange = null;
        _pendingFolderAccessSave = null;
        RevokeAccessConfirmOverlay.IsVisible = false;
        if (membershipChange is not null)
        {
            SubmitMembershipChange(membershipChange);
            return;
        }

        if (folderAccessSave is not null)
            SubmitFolderAccessSave(folderAccessSave);
    }

    private void SubmitMembershipChange(MembershipChangeRequest request)
    {
        // The task is discarded on purpose. The guarded method catches every exception thrown by
        // the apply step, so failures still reach telemetry or a toast.
        _ = ApplyMembershipChangeGuardedAsync(request);
    }

    private async Task ApplyMembershipChangeGuardedAsync(MembershipChangeRequest request)
    {
        var context = CaptureTransferContext();
        var picker = MembershipPickerHost.Model;
        // The lease covers every folder touched by the operations. A null lease ends the save with
        // no message and no submitting state.
        using var lease = BeginFolderOperation(
            context, request.Operations.Select(o => o.FolderId), "FolderOperation_Saving");
        if (lease is null) return;
        MembershipPickerHost.SetSubmitting(true);
        try
        {
            await ApplyMembershipChangeAsync(request, context, picker).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (!IsCurrentTransferContext(context))
        {
        }
        catch (Exception ex)
        {
            // Cancellation under a context that is no longer current is dropped silently. Any
            // other failure is recorded, but the user sees a toast only while the context is still
            // current.
            Telemetry.CaptureError("[contacts] membership changes did not complete", ex);
            if (IsCurrentTransferContext(context))
                ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Main_UnexpectedError"));
        }
        finally
        {
            // The lease is released before ApplyFolderOperationStates runs, so that refresh
            // happens after this operation no longer holds the folders.
            lease.Dispose();
            if (IsCurrentTransferContext(context))
            {
                // The submitting flag is cleared only on the picker model captured at the start. A
                // picker reopened in the meantime keeps its own state.
                if (ReferenceEquals(MembershipPickerHost.Model, picker))
                    MembershipPickerHost.SetSubmitting(false);
                ApplyFolderOperationStates();
            }
        }
    }

    private async Task ApplyMembershipChangeAsync(
        MembershipChangeRequest request, TransferOperationContext context, IMembershipPickerViewModel? picker)
    {
        if (_membershipMutations is null) return;
        // Names come from the contact snapshot taken before the mutation. Each distinct user id
        // maps to its display label, or to an empty string when unknown. For example, operations
        // for u1 on two folders plus u2 give two entries.
        var namesSnapshot = _contactStore.Current;
        var recipientNames = request.Operations
            .Select(op => op.ContactUserId)
            .Distinct(StringComparer.Ordinal)
            .ToDictionary(
                id => id,
                id => namesSnapshot.Contacts
                    .FirstOrDefault(c => string.Equals(c.ContactUserId, id, StringComparison.Ordinal))
                    ?.DisplayLabel ?? string.Empty,
                StringComparer.Ordinal);
        var serverUrl = ResolveContactApiServerUrl();
        // A blank server URL stops the save before any mutation is sent.
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Main_ServerUrlInvalidCheckSettings"));
            return;
        }

        // The mutation runs with no cancellation and carries the picker revision open at this
        // moment. A report rejected as concurrent ends with the busy toast and no refresh.
        var report = await _membershipMutations
            .ApplyAsync(serverUrl, request, _openPickerRevision, CancellationToken.None)
            .ConfigureAwait(true);
        // The captured context is checked again after each await in this method.
        EnsureFolderOperationContext(context);
        if (report.WasRejectedAsConcurrent)
        {
            ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Access_Toast_Busy"));
            return;
        }

        // The result is kept: the mutations have already happened, and a failed refresh changes
        // how the save is reported further down.
        var projectionRefreshed = await RefreshContactProjectionAsync(true).ConfigureAwait(true);
        EnsureFolderOperationContext(context);
        // Notices are built from the refreshed store but use the names captured before the
        // mutation.
        var existingMembers = ExistingMemberNotice.For(
            report, _contactStore.Current, _contactStore.Health, recipientNames);
        // The picker is reconciled only if it is the same model and still visible. Otherwise any
        // existing-member notices are shown as one toast, one message per line.
        if (ReferenceEquals(MembershipPickerHost.Model, picker) && MembershipPickerHost.IsVisible && picker is not null)
        {
            MembershipPickerReconciliation.Apply(picker, report, _contactStore.Current, _contactStore.Health);
            MembershipPickerHost.ShowExistingMemberNotices(existingMembers, report.AllSatisfied);
        }
        else if (existingMembers.Count > 0)
        {
            ShowToast(Loc.T("Access_Toast_Title"),
                string.Join(Environment.NewLine, existingMembers.Select(n => n.Message)));
        }

        await RefreshParticipantCapacityAsync().ConfigureAwait(true);
        EnsureFolderOperationContext(context);
        // Only results with the Applied outcome go into appliedChange. For example, five results
        // with two Applied give a request of two operations for the access drawer refresh.
        var appliedChange = new MembershipChangeRequest(report.Results
            .Where(result => result.Outcome == MembershipMutationOutcome.Applied)
            .Select(result => result.Operation)
            .ToArray());
        await RefreshFolderAccessDrawerAfterMembershipChangeAsync(appliedChange, recipientNames, projectionRefreshed)
            .ConfigureAwait(true);
        EnsureFolderOperationContext(context);
        // When the projection refresh failed, the save ends with a refresh-failed toast and a
        // telemetry notice instead of the success or partial messages.
        if (!projectionRefreshed)
        {
            Telemetry.CaptureNotice(
                "Access mutation completed without a confirmed account projection refresh",
                "folder-access",
                new[] { "membership-save-projection-refresh-failed" });
            ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Access_Toast_RefreshFailed"));
            return;
        }

        // Full success closes the picker and shows the saved toast only when there are no
        // existing-member notices. With notices, the method returns quietly, because they were
        // already shown on the picker or in a toast.
        if (report.AllSatisfied)
        {
            if (existingMembers.Count == 0)
            {
                if (ReferenceEquals(MembershipPickerHost.Model, picker) && MembershipPickerHost.IsVisible)
                    CloseMembershipPicker();
                ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Access_Toast_Saved"));
            }
            return;
        }

        // If any result hit the collaborator limit, the upgrade flow opens instead of a
        // partial-failure toast.
        if (report.Results.Any(result =>
                string.Equals(result.ReasonCode, "collaborator_limit_reached", StringComparison.Ordinal)))
        {
            TryOpenCollaboratorCapacityUpgrade(true);
            return;
        }

        // For example, 2 satisfied out of 5 results gives the partial toast with 2 and 5, while 0
        // satisfied gives the none-applied toast. Each unsatisfied result is then logged with its
        // operation, contact, folder and outcome. Its reason code is added in parentheses when
        // present.
        var satisfiedCount = report.SatisfiedCount;
        ShowToast(Loc.T("Access_Toast_Title"),
            satisfiedCount == 0
                ? Loc.T("Access_Toast_NoneApplied")
                : Loc.TF("Access_Toast_Partial", new object[] { satisfiedCount, report.Results.Count }));
        foreach (var failed in report.Results.Where(r => !r.IsSatisfied))
            AppendUserLog(
                $"[access] {failed.Operation.Operation} for {failed.Operation.ContactUserId} on {failed.Operation.FolderId}: {failed.Outcome}"
                + (string.IsNullOrWhiteSpace(failed.ReasonCode) ? string.Empty : " (" + failed.ReasonCode + ")"));
    }

    /// <summary>
    /// When set, this supplies the HttpClient for the capability probe in place of
    /// CreateRelayClient. The probe disposes whichever client it gets.
    /// </summary>
    internal Func<HttpClient>? ContactCapabilityClientFactoryOverride { get; set; }

    /// <summary>
    /// Failed and Unauthenticated capability states take precedence. Otherwise an unknown answer
    /// reports the capability state, a negative answer reports NotSupported, and a positive one
    /// defers to the offer source for the context.
    /// </summary>
    private TransferSourceRefreshState ContactOfferSourceStateFor(TransferOperationContext context) =>
        _contactCapabilityState is TransferSourceRefreshState.Failed or TransferSourceRefreshState.Unauthenticated
            ? _contactCapabilityState
            : _contactSendCapability switch
            {
                null => _contactCapabilityState,
                false => TransferSourceRefreshState.NotSupported,
                true => _contactOfferSource.StateFor(context),
            };

    private void RefreshContactSendTargets(IReadOnlyList<ContactListItem> contacts)
    {
        // All lookups are rebuilt from the given list on each call. User ids skip blank entries,
        // and only Active contacts become send targets.
        _contactSendTargets.Clear();
        _contactDisplayNames = ContactNameDirectory.Build(contacts);
        _contactEmails = ContactNameDirectory.BuildEmails(contacts);
        _contactUserIds = contacts
            .Where(contact => !string.IsNullOrWhiteSpace(contact.ContactUserId))
            .Select(contact => contact.ContactUserId!)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var contact in contacts.Where(c => c.Status == ContactStatus.Active))
            _contactSendTargets.Add(SendContactTargetViewModel.ForContact(contact));
        _manualSendView?.LoadContactTargets(_contactSendTargets);
    }

    /// <summary>Resolve a contact's display name from the contact projection. Null when the id is unknown.</summary>
    private string? LookupContactNickname(string counterpartUserId) =>
        ContactNameDirectory.Lookup(_contactDisplayNames, counterpartUserId);

    private string? LookupContactNameByUserIdPrefix(string userIdPrefix) =>
        ContactNameDirectory.LookupByPrefix(_contactDisplayNames, userIdPrefix);

    /// <summary>
    /// An unknown contact gives an empty string rather than null.
    /// </summary>
    private string LookupContactEmail(string counterpartUserId) =>
        ContactNameDirectory.Lookup(_contactEmails, counterpartUserId) ?? string.Empty;

    /// <summary>
    /// Blank ids are never treated as known contacts.
    /// </summary>
    private bool IsKnownContact(string counterpartUserId) =>
        !string.IsNullOrWhiteSpace(counterpartUserId) && _contactUserIds.Contains(counterpartUserId);

    /// <summary>
    /// Probe the relay's /version capabilities and update the contact send, clipboard and file-note surfaces.
    /// Answers are cached per server URL until they expire.
    /// </summary>
    private async Task RefreshContactSendCapabilityAsync(string serverUrl, bool forceProbe = false, bool force = false)
    {
        var probeContext = CaptureTransferContext();
        var probeGeneration = _contactCapabilityGeneration.Begin();
        // The probe counts as current only while its context is current and the relay URL is
        // unchanged. The URL comparison ignores case.
        bool StillCurrent() => IsCurrentTransferContext(probeContext)
                               && string.Equals(probeContext.RelayBaseUrl, serverUrl, StringComparison.OrdinalIgnoreCase);
        if (!StillCurrent()) return;
        var hasEndpoint = RelayEndpointResolver.TryCreateCapabilityUri(serverUrl, out var versionUri);
        // An invalid endpoint or a different server URL wipes the cached answers and the
        // file-notes negative expiry. It then marks the state Loading and hides all three surfaces
        // on the UI thread before probing.
        if (!hasEndpoint || !string.Equals(_contactSendCapabilityServerUrl, serverUrl, StringComparison.OrdinalIgnoreCase))
        {
            _contactSendCapability = null;
            _contactClipboardCapability = null;
            _contactClipboardImagesCapability = null;
            _fileNotesCapability = null;
            _fileNotesCapabilityNegativeUntil = default;
            _contactCapabilityState = TransferSourceRefreshState.Loading;
            _contactSendCapabilityServerUrl = serverUrl;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _manualSendView?.SetContactSendAvailable(false);
                _manualSendView?.SetContactClipboardAvailable(false, false);
                _manualSendView?.SetFileNotesAvailable(false);
                RenderContactBook();
            });
        }

        if (!StillCurrent()) return;
        // With no valid capability URI, no request is made. The state becomes Failed, and
        // telemetry is sent once for this episode key.
        if (!hasEndpoint)
        {
            _contactCapabilityState = TransferSourceRefreshState.Failed;
            if (_contactCapabilityUnreadableEpisode.ShouldReport("invalid-relay-uri"))
                Telemetry.CaptureNotice(
                    "Contact-transfer capability probe is waiting for a valid absolute relay address.",
                    area: "contact-transfers",
                    path:
                    [
                        "relay-capabilities-invalid-uri"
                    ]);
            await RefreshTransfersSourceHealthAsync();
            return;
        }

        // Each cached answer is re-evaluated against the current time. A null result means that
        // answer must be probed again.
        var now = DateTimeOffset.UtcNow;
        _contactSendCapability = ContactSendCapabilityAnswer.Usable(
            _contactSendCapability, _contactSendCapabilityNegativeUntil, now);
        var activeClipboard = ContactSendCapabilityAnswer.ExpiringAnswer(
            _contactClipboardCapability, _contactClipboardCapabilityExpiresAtUtc, now);
        var clipboardProbeRequired = activeClipboard is null;
        _fileNotesCapability = ContactSendCapabilityAnswer.Usable(
            _fileNotesCapability, _fileNotesCapabilityNegativeUntil, now);
        var fileNotesProbeRequired = _fileNotesCapability is null;
        // Fast path: with no force flags and all three answers still usable, the cached values go
        // to the view and the state becomes Succeeded without any request.
        if (!forceProbe && !force && _contactSendCapability is not null && !clipboardProbeRequired && !fileNotesProbeRequired)
        {
            if (!StillCurrent()) return;
            _manualSendView?.SetContactSendAvailable(_contactSendCapability.Value);
            _manualSendView?.SetContactClipboardAvailable(
                _contactClipboardCapability.GetValueOrDefault(),
                _contactClipboardImagesCapability.GetValueOrDefault());
            _manualSendView?.SetFileNotesAvailable(_fileNotesCapability.GetValueOrDefault());
            RenderContactBook();
            _contactCapabilityState = TransferSourceRefreshState.Succeeded;
            return;
        }

        // Loading is published before the request, so source health reflects the probe while it is
        // in flight.
        if (StillCurrent())
        {
            _contactCapabilityState = TransferSourceRefreshState.Loading;
            await RefreshTransfersSourceHealthAsync();
        }
        try
        {
            // The relay client gets a 10-second timeout. It and the response are disposed when the
            // try block ends.
            using var http = ContactCapabilityClientFactoryOverride?.Invoke() ?? CreateRelayClient(string.Empty, TimeSpan.FromSeconds(10));
            using var response = await http.GetAsync(versionUri!);
            // On an error status, the clipboard surface is retired only if its answer had expired.
            // The other cached answers stay as they were.
            if (!response.IsSuccessStatusCode)
            {
                if (clipboardProbeRequired && StillCurrent())
                    await RetireExpiredContactClipboardCapabilityAsync();
                if (StillCurrent())
                {
                    _contactCapabilityState = ClassifyContactClipboardStatus(response.StatusCode);
                    await RefreshTransfersSourceHealthAsync();
                }
                return;
            }
            var json = await response.Content.ReadAsStringAsync();
            // The envelope must parse with unknown entries quarantined. A malformed body marks the
            // state Failed and leaves the cached answers untouched.
            if (!ContactWireCapabilities.TryReadCapabilities(json, quarantineUnknown: true, out _))
            {
                if (StillCurrent())
                {
                    _contactCapabilityState = TransferSourceRefreshState.Failed;
                    DiagLog.Warn("SEND", "relay returned a malformed /version capability envelope");
                    await RefreshTransfersSourceHealthAsync();
                }
                return;
            }

            // Infer the relay's advertised contact-transfer capabilities from the feature list.
            var advertised = ContactWireCapabilities.Advertises(json, "transfers-to-contacts-v1");
            var clipboardAdvertised = ContactWireCapabilities.Advertises(json, "contact-clipboard-v1");
            var fileNotesAdvertised = ContactWireCapabilities.Advertises(json, "file-notes-v1");
            var clipboardImagesAdvertised = ContactWireCapabilities.Advertises(json, "contact-clipboard-images-v1");
            // If the context changed during the read, the probe stops before writing any cached
            // answer.
            if (!StillCurrent()) return;
            _contactSendCapability = advertised;
            _contactClipboardCapability = clipboardAdvertised;
            _contactClipboardImagesCapability = clipboardImagesAdvertised;
            _fileNotesCapability = fileNotesAdvertised;
            // Negative contact-send and file-notes answers get an expiry, and positive ones get
            // none here. The clipboard answer is given an expiry every time, whatever its value.
            if (!fileNotesAdvertised)
                _fileNotesCapabilityNegativeUntil = ContactSendCapabilityAnswer.NegativeAnswerExpiry(
                    DateTimeOffset.UtcNow);
            _contactSendCapabilityServerUrl = serverUrl;
            if (!advertised)
                _contactSendCapabilityNegativeUntil = ContactSendCapabilityAnswer.NegativeAnswerExpiry(
                    DateTimeOffset.UtcNow);
            _contactClipboardCapabilityExpiresAtUtc = ContactSendCapabilityAnswer.AnswerExpiry(DateTimeOffset.UtcNow);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _manualSendView?.SetContactSendAvailable(advertised);
                // Clipboard send also needs an active contact. The images flag is passed exactly
                // as advertised.
                _manualSendView?.SetContactClipboardAvailable(
                    clipboardAdvertised && ActiveContactId is not null,
                    clipboardImagesAdvertised);
                _manualSendView?.SetFileNotesAvailable(fileNotesAdvertised);
                RenderContactBook();
                // A relay that no longer serves contact clipboard leaves no offer rows behind.
                ClearContactClipboardProjectionIfUnsupported();
            });
            if (!StillCurrent()) return;
            _contactCapabilityState = TransferSourceRefreshState.Succeeded;
            await RefreshTransfersSourceHealthAsync();
            DiagLog.Step("SEND", $"relay contact-transfer capability={advertised}; contact-clipboard capability={clipboardAdvertised}; " +
                $"file-notes capability={fileNotesAdvertised}; " +
                $"contact-clipboard-images capability={clipboardImagesAdvertised}");
            // The episode is cleared only after a full success, so a later unreadable response is
            // reported again.
            _contactCapabilityUnreadableEpisode.Clear();
        }
        catch (Exception ex)
        {
            // A probe whose context went stale drops the exception without touching state or
            // telemetry.
            if (!StillCurrent()) return;
            if (clipboardProbeRequired && StillCurrent())
                await RetireExpiredContactClipboardCapabilityAsync();
            DiagLog.Warn("SEND", "could not read relay capabilities: " + ex.GetType().Name);
            // Telemetry is sent at most as often as the episode allows for each exception type
            // name.
            if (_contactCapabilityUnreadableEpisode.ShouldReport(ex.GetType().Name))
                Telemetry.CaptureNotice(
                    $"Could not read the relay's contact-transfer capabilities ({ex.GetType().Name}: {ex.Message}); send-to-a-contact stays unavailable until a later poll answers.",
                    area: "contact-transfers",
                    path:
                    [
                        "relay-capabilities-unreadable", ex.GetType().Name
                    ]);
            // Don't cache failure — leave it unknown and try again on the next selection.
            if (StillCurrent())
            {
                _contactCapabilityState = TransferSourceRefreshState.Failed;
                await RefreshTransfersSourceHealthAsync();
            }
        }
    }

    /// <summary>
    /// Applied to every non-success status: 401 and 403 mean Unauthenticated, and anything else
    /// means Failed.
    /// </summary>
    private static TransferSourceRefreshState ClassifyContactClipboardStatus(System.Net.HttpStatusCode statusCode) =>
        statusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
            ? TransferSourceRefreshState.Unauthenticated
            : TransferSourceRefreshState.Failed;

    /// <summary>
    /// Only the two clipboard answers are dropped and the clipboard surface hidden on the UI
    /// thread. The send and file-notes answers are unchanged.
    /// </summary>
    private async Task RetireExpiredContactClipboardCapabilityAsync()
    {
        _contactClipboardCapability = null;
        _contactClipboardImagesCapability = null;
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _manualSendView?.SetContactClipboardAvailable(false, false);
            RenderContactBook();
        });
    }

    /// <summary>
    /// Passes the default token, so a poll started here cannot be cancelled by the caller.
    /// </summary>
    private Task PollContactOffersAsync() => PollContactOffersCoreAsync(default);
}
