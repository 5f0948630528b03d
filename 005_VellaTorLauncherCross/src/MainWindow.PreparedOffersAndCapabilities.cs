/*
 * Prepares incoming contact clipboard offers and applies them to window state, alongside small
 * helpers for folder access, contact capability probes and guarded contact-offer actions.
 * PrepareContactClipboardOffersAsync reads history once per recipient and computes lifecycle
 * projections, through the coordinator when one is given or otherwise by aging the snapshot's
 * projection. It then builds the desired history records and upserts archived rows.
 * ApplyPreparedContactClipboardOffers takes that result and writes it into the shared per-offer
 * dictionaries and row collections, skipping offers that changed in the meantime. Both steps
 * compare a caller-captured actionSequence with _contactClipboardActionSequence, so work from an
 * older sequence writes nothing.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Localization;
using VellaTor.Core.Crypto;
using Avalonia.Media.Imaging;
using System.Runtime.InteropServices;
using Avalonia.Media;
namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns one tuple per offer that has a projection and is not canceling, plus a flag that is
    /// true only when every history read was available and every upsert it ran succeeded.
    /// </summary>
    private async Task<(
        List<(
            ContactClipboardOfferDto Offer,
            ContactClipboardLifecycleProjection Projection,
            ContactClipboardLifecycleProjection FilterProjection,
            ContactClipboardHistoryRecord? HistoryWrite)> Prepared,
        bool HistoryComplete)> PrepareContactClipboardOffersAsync(
        (ContactClipboardOfferDto Value,
            ContactClipboardLifecycleProjection? Projection,
            bool Canceling,
            bool PreserveArchivedTombstone,
            bool HasKnownInactiveSender,
            ContactClipboardHistoryRecord? History,
            string SenderLabel)[] snapshot,
        ContactClipboardCoordinator? coordinator,
        TransferOperationContext context,
        long now,
        long actionSequence,
        CancellationToken cancellationToken)
    {
        var prepared = new List<(
            ContactClipboardOfferDto Offer,
            ContactClipboardLifecycleProjection Projection,
            ContactClipboardLifecycleProjection FilterProjection,
            ContactClipboardHistoryRecord? HistoryWrite)>();
        // Distinct runs before ToDictionary so that several offers to one recipient share a single
        // history read and never raise a duplicate-key error.
        var historyByParticipant = snapshot
            .Select(static item => item.Value.ParsedRecipientId)
            .Distinct()
            .ToDictionary(static participant => participant, participant => _contactClipboardHistory.Read(context, participant, now));
        var archivedByRecipient = new Dictionary<Guid, List<ContactClipboardHistoryRecord>>();
        var historyComplete = historyByParticipant.Values.All(static cache => cache.Available);
        foreach (var entry in snapshot)
        {
            // Checked once per entry, so a canceled token throws before the next receipt
            // verification is awaited.
            cancellationToken.ThrowIfCancellationRequested();
            var offer = entry.Value;
            var historyLoad = historyByParticipant[offer.ParsedRecipientId];
            // A loaded row with the same offer id wins. The snapshot's own History is used only
            // when the read was unavailable, so an available read without a matching row yields
            // null.
            var existingHistory =
                historyLoad.Items.FirstOrDefault(row => row.OfferId == offer.ParsedOfferId)
                ?? (!historyLoad.Available && entry.History?.OfferId == offer.ParsedOfferId ? entry.History : null);
            ContactClipboardLifecycleProjection? projection;
            ContactClipboardLifecycleProjection? filterProjection;
            if (coordinator != null)
            {
                var appliedJournalReadable = coordinator.TryGetApplyJournal(
                    offer,
                    out ContactClipboardApplyJournalEntry? appliedJournal);
                var proof = await coordinator.VerifyReceiptAsync(offer, cancellationToken);
                if (proof)
                {
                    // Re-read after a successful receipt proof so the projection uses the journal
                    // state as it stands after verification.
                    appliedJournalReadable = coordinator.TryGetApplyJournal(
                        offer,
                        out appliedJournal);
                }
                // The displayed projection keeps an archived tombstone when the entry asks for it
                // or the stored row was archived once. filterProjection passes false, so it
                // reflects the lifecycle without that tombstone.
                projection = ContactClipboardLifecyclePolicy.Project(
                    offer, appliedJournal, appliedJournalReadable, proof, entry.Canceling,
                    entry.PreserveArchivedTombstone || existingHistory?.ArchivedOnce == true, now);
                filterProjection = ContactClipboardLifecyclePolicy.Project(
                    offer, appliedJournal, appliedJournalReadable, proof, entry.Canceling, false, now);
            }
            else
            {
                projection = entry.Projection;
                // Without a coordinator the snapshot projection is aged. With deadline 1000 and
                // now 1000, a Pending projection turns into History while other phases stay until
                // now exceeds 1000. AckOnly projections become "unconfirmed", the rest
                // "apply_unknown". Canceling entries are never aged.
                if (!entry.Canceling &&
                    projection?.DeadlineUnixMs is { } applyDeadline &&
                    (projection.Phase == ContactClipboardPresentationPhase.Pending
                        ? now >= applyDeadline
                        : now > applyDeadline))
                {
                    projection = new ContactClipboardLifecycleProjection(
                        ContactClipboardPresentationPhase.History,
                        projection.AckOnly ? "unconfirmed" : "apply_unknown",
                        projection.AckOnly ? "ContactClipboard_HistoryAppliedUnconfirmed" : "ContactClipboard_HistoryUnknown",
                        false, false, null);
                }
                // In this branch no separate unarchived projection exists, so filtering uses the
                // same one.
                filterProjection = projection;
            }
            // Canceling entries and entries without a projection are left out of the result
            // entirely.
            if (projection != null && !entry.Canceling)
            {
                projection = ApplyClipboardRelationshipPresentation(
                    projection,
                    entry.HasKnownInactiveSender,
                    filterProjection,
                    existingHistory);
                var accountRelay = ContactClipboardHistoryRecord.RelayForContext(context);
                // The archived flag stays set once it is true anywhere: in the projection, in the
                // entry's tombstone request or in the stored row.
                var desired = new ContactClipboardHistoryRecord(
                    accountRelay,
                    context.OwnerAccountId,
                    context.DeviceId,
                    offer.ParsedRecipientId,
                    offer.ParsedOfferId,
                    offer.EnvelopeDigest,
                    offer.Revision,
                    offer.CreatedAtUnixMs,
                    offer.Format,
                    offer.BundleLength,
                    SafeContactClipboardLabel(entry.SenderLabel, existingHistory?.SenderLabel),
                    projection.Status,
                    projection.TextKey,
                    projection.IsHistory || entry.PreserveArchivedTombstone || existingHistory?.ArchivedOnce == true,
                    context.AccountGeneration)
                {
                    HasLocalContent = (existingHistory?.HasLocalContent ?? false) &&
                        existingHistory.Digest == offer.EnvelopeDigest &&
                        existingHistory.CreatedAtUnixMs == offer.CreatedAtUnixMs &&
                        existingHistory.Format == offer.Format &&
                        existingHistory.Size == offer.BundleLength
                };
                // Only History rows whose recipient history loaded are queued for writing, grouped
                // by recipient. A row that != finds equal to the stored one is not queued.
                if (projection.IsHistory && historyLoad.Available)
                {
                    if (!archivedByRecipient.TryGetValue(offer.ParsedRecipientId, out var desiredRows))
                        archivedByRecipient[offer.ParsedRecipientId] = desiredRows = [];
                    if (existingHistory != desired) desiredRows.Add(desired);
                }
                // The desired record travels with every prepared offer, including those not queued
                // for upsert, because the apply step builds history rows from it.
                prepared.Add((offer, projection, filterProjection, desired));
            }
        }
        // If a newer action has started since actionSequence was captured, no history is written
        // and historyComplete keeps its read-based value. Each upsert that returns false clears
        // it.
        if (Interlocked.Read(ref _contactClipboardActionSequence) == actionSequence)
            foreach (var recipient in archivedByRecipient)
                if (recipient.Value.Count > 0)
                    historyComplete &= _contactClipboardHistory.Upsert(
                        context,
                        recipient.Key,
                        recipient.Value,
                        now,
                        cancellationToken);
        return (prepared, historyComplete);
    }

    /// <summary>
    /// Runs after preparation and discards the whole result if the caller's context or the action
    /// sequence is no longer current.
    /// </summary>
    private void ApplyPreparedContactClipboardOffers(
        TransferOperationContext context,
        long now,
        long actionSequence,
        long statusSequence,
        Func<bool> isCurrent,
        (List<(
            ContactClipboardOfferDto Offer,
            ContactClipboardLifecycleProjection Projection,
            ContactClipboardLifecycleProjection FilterProjection,
            ContactClipboardHistoryRecord? HistoryWrite)> Prepared,
        bool HistoryComplete) prepared)
    {
        if (!isCurrent() ||
            Interlocked.Read(ref _contactClipboardActionSequence) != actionSequence)
            return;
        // Incomplete history marks incoming refresh as Failed, but the prepared offers are still
        // applied.
        if (!prepared.HistoryComplete) _contactClipboardIncomingState = TransferSourceRefreshState.Failed;
        foreach (var item in prepared.Prepared)
        {
            var snapshotOffer = item.Offer;
            var projection = item.Projection;
            var filterProjection = item.FilterProjection;
            var historyWrite = item.HistoryWrite;
            var offerId = snapshotOffer.OfferId;
            // Skips offers that are gone, replaced by a different instance (checked by reference,
            // not equality) or currently being applied.
            if (!_contactClipboardOffers.TryGetValue(offerId, out var liveOffer) ||
                !ReferenceEquals(liveOffer, snapshotOffer) ||
                _contactClipboardApplyingOffers.Contains(offerId)) continue;
            // While a user action on the offer is pending, only AckOnly projections may update it.
            if (_contactClipboardOfferActions.Contains(offerId) && !projection.AckOnly) continue;
            // A status written under a later status sequence takes precedence over this older
            // prepared result.
            if (_contactClipboardOfferStatusRevision.GetValueOrDefault(offerId) > statusSequence) continue;
            // A "copied" lifecycle is never downgraded to another status.
            if (_contactClipboardLifecycles.GetValueOrDefault(offerId)?.Status == "copied" &&
                projection.Status != "copied") continue;
            // Relationship presentation is recomputed from the current inactive-contact state,
            // with no stored history, because it may have changed since preparation.
            var uiProjection = ApplyClipboardRelationshipPresentation(
                projection, HasKnownInactiveClipboardContact(snapshotOffer.ParsedSenderId), filterProjection, null);
            // Once archived during this lifetime, an offer stays in History and cannot be accepted
            // again.
            if (_contactClipboardArchivedLifetime.Contains(offerId) && !uiProjection.IsHistory)
                uiProjection = uiProjection with
                {
                    Phase = ContactClipboardPresentationPhase.History,
                    CanAccept = false
                };
            _contactClipboardLifecycles[offerId] = uiProjection;
            _contactClipboardOfferCanAccept[offerId] = uiProjection.CanAccept;
            _contactClipboardOfferAckOnly[offerId] = uiProjection.AckOnly;
            // An empty TextKey leaves any previous status text in place.
            if (uiProjection.TextKey.Length > 0)
                _contactClipboardOfferStatus[offerId] = ContactClipboardPhaseText(offerId, uiProjection.TextKey);
            // Offers past retention lose both their live row and their history row. History offers
            // move from the live rows to the history rows. All others get a fresh live row.
            if (!ContactClipboardLifecyclePolicy.Retained(snapshotOffer.CreatedAtUnixMs, now))
            {
                _contactClipboardOfferRows.Remove(offerId);
                _contactClipboardIncomingHistoryRows.Remove(ContactClipboardRowId.ForOffer(offerId));
            }
            else if (uiProjection.IsHistory)
            {
                _contactClipboardArchivedLifetime.Add(offerId);
                _contactClipboardOfferRows.Remove(offerId);
                _contactClipboardIncomingHistoryRows[ContactClipboardRowId.ForOffer(offerId)] =
                    BuildContactClipboardHistoryRow(historyWrite!, snapshotOffer, uiProjection, new Dictionary<Guid, string>());
            }
            else _contactClipboardOfferRows[offerId] = ToContactOfferViewModel(snapshotOffer);
        }
        // Reloading and publishing happen once after all items rather than per offer.
        LoadAllContactOffers(); PublishTransferProjection(context);
    }

    /// <summary>
    /// Matches the button by its automation id, "ContactMoreActions_" followed by the user id,
    /// compared ordinally.
    /// </summary>
    private static bool IsContactMoreActionsButton(Button button, string contactUserId) =>
        string.Equals(
            AutomationProperties.GetAutomationId(button),
            "ContactMoreActions_" + contactUserId,
            StringComparison.Ordinal);

    private bool IsTransferContextActive(TransferOperationContext context) =>
        !_isClosing && !_signOutInProgress && IsCurrentTransferContext(context);

    /// <summary>
    /// Folder ids compare case-insensitively; the two overloads cover view-model and stored-entry
    /// forms.
    /// </summary>
    private static bool IsFolder(FolderViewModel candidate, string folderId) =>
        string.Equals(candidate.FolderId, folderId, StringComparison.OrdinalIgnoreCase);

    private static bool IsFolder(FolderEntry candidate, string folderId) =>
        string.Equals(candidate.FolderId, folderId, StringComparison.OrdinalIgnoreCase);

    private static FolderAccessDeviceViewModel ToFolderAccessDevice(
        FolderSubDevice device,
        IReadOnlyDictionary<string, string> distinctNames)
    {
        // Falls back to the raw device id when no distinct name exists. Enabled devices show the
        // localized enabled text with its key, others show the platform or an empty string with no
        // key.
        var displayName = distinctNames.TryGetValue(device.DeviceId, out var name) ? name : device.DeviceId;
        return new FolderAccessDeviceViewModel
        {
            DeviceId = device.DeviceId,
            DisplayName = displayName,
            Initials = FolderStackAvatarViewModel.For(device.DeviceId, displayName).Initials,
            DetailText = device.Enabled ? Loc.T("Access_Device_Enabled") : device.Platform ?? string.Empty,
            DetailTextKey = device.Enabled ? "Access_Device_Enabled" : null,
            IsEnabled = device.Enabled
        };
    }

    /// <summary>
    /// Maps the enabled flag to Enable or Disable and always passes FolderRole.Unknown.
    /// </summary>
    private static MembershipChangeOperation ToMembershipChange(
        FolderAccessSaveRequest request,
        (string DeviceId, bool Enabled) change) =>
        MembershipChangeOperation.For(
            request.FolderId,
            change.DeviceId,
            change.Enabled ? MembershipOperation.Enable : MembershipOperation.Disable,
            FolderRole.Unknown);

    /// <summary>
    /// A probe result counts only while the window is open, its generation is current and its
    /// context is still the active one.
    /// </summary>
    private bool IsCurrentContactCapabilityProbe(long probeGeneration, TransferOperationContext probeContext) =>
        !_isClosing &&
        _contactCapabilityGeneration.IsCurrent(probeGeneration) &&
        IsCurrentTransferContext(probeContext);

    private void ApplyContactCapabilities(
        long probeGeneration,
        TransferOperationContext probeContext,
        bool transferAdvertised,
        bool clipboardAdvertised,
        bool clipboardImagesAdvertised,
        bool fileNotesAdvertised)
    {
        // Stale probes are ignored entirely, so a late response cannot overwrite newer
        // capabilities.
        if (!IsCurrentContactCapabilityProbe(probeGeneration, probeContext)) return;
        _manualSendView?.SetContactSendAvailable(transferAdvertised);
        _manualSendView?.SetContactClipboardAvailable(clipboardAdvertised, clipboardImagesAdvertised);
        _manualSendView?.SetFileNotesAvailable(fileNotesAdvertised);
        RenderContactBook();
    }

    /// <summary>
    /// Clearing goes through the same currency check, so a stale probe cannot clear newer
    /// capabilities either.
    /// </summary>
    private void ClearContactCapabilities(long probeGeneration, TransferOperationContext probeContext) =>
        ApplyContactCapabilities(probeGeneration, probeContext, false, false, false, false);

    /// <summary>
    /// Never escalates while closing or signing out; otherwise the decision is left to the
    /// poll-episode tracker for the contact-offer source.
    /// </summary>
    private bool ContactOfferPollEscalates(TransferOperationContext pollContext) =>
        !_isClosing &&
        !_signOutInProgress &&
        ManualTransferPollEpisodes.EscalatesWhenCurrent(
            _manualPollEpisodes,
            IsCurrentTransferContext(pollContext),
            pollContext,
            ManualTransferPollSource.ContactOffers);

    /// <summary>
    /// The lease is checked against a freshly captured context, and the action's own context must
    /// also still be the current one.
    /// </summary>
    private bool IsContactOfferActionCurrent(
        PerTransferActionLease actionCancellation,
        TransferOperationContext actionContext) =>
        !_isClosing &&
        _contactOfferActionGate.IsCurrent(actionCancellation, CaptureTransferContext()) &&
        IsCurrentTransferContext(actionContext);

    /// <summary>
    /// The returned delegate fetches a bearer only if the action is still current when it is
    /// invoked and yields null otherwise. Only the Bearer member of the tuple is used.
    /// </summary>
    private Func<Task<string?>> GuardContactOfferBearer(
        (Func<Task<string>> Bearer,
            Func<CancellationToken, Task<string>> BearerWithCancellation,
            Func<string, TimeSpan, HttpClient> CreateClient) bearers,
        PerTransferActionLease actionCancellation,
        TransferOperationContext actionContext) =>
        async () => await IsContactOfferActionCurrentAsync(
                () => IsContactOfferActionCurrent(actionCancellation, actionContext),
                actionCancellation.Token).ConfigureAwait(false)
            ? await bearers.Bearer().ConfigureAwait(false)
            : null;
}
