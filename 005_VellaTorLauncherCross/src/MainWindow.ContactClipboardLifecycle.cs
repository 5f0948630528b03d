/*
 * Projects incoming contact clipboard offers into live offer rows or saved history rows in the
 * main window. It also persists and reads those history records, and copies a saved item back to
 * the system clipboard. The projection, row and archive maps are shared mutable state, and slow
 * history and disk work runs through Task.Run. Each step then re-checks the caller's isCurrent or
 * lifecycle generation before touching those maps. The display is rebuilt by LoadAllContactOffers,
 * and PublishTransferProjection is called after each batch of changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Core.Localization;
using VellaTor.Core.Clipboard;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using System.Collections.Concurrent;
using L = VellaTor.Core.Localization.Loc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Turns a lifecycle projection into the one shown for the sender's relationship state;
    /// inactive means the sender's key set probes as inactive-connected. For an inactive sender, a
    /// pending or recovery phase becomes a history entry with the inactive-contact text: pending
    /// maps to status "declined" and recovery to "unconfirmed". An unknown history entry whose
    /// unarchived phase was pending or recovery is handled the same way.
    /// </summary>
    internal static ContactClipboardLifecycleProjection ApplyClipboardRelationshipPresentation(
        ContactClipboardLifecycleProjection phase, bool inactive,
        ContactClipboardLifecycleProjection? unarchivedPhase = null,
        ContactClipboardHistoryRecord? saved = null)
    {
        // For an active sender, only a saved declined inactive-contact record can replace the
        // phase; otherwise the phase is returned unchanged.
        if (!inactive)
        {
            // The saved decline is restored for an unknown history entry that was pending before
            // archiving, or for a phase that is still pending.
            var savedDecline = phase.IsHistory
                && phase.TextKey == "ContactClipboard_HistoryUnknown"
                && unarchivedPhase?.Phase == ContactClipboardPresentationPhase.Pending
                    ? SavedInactiveContactDecline(saved) : KeepSavedInactiveContactDecline(phase, saved);
            return savedDecline ?? phase;
        }
        // ordinary is the phase whose state decides the status: the phase itself if pending or
        // recovery, else the unarchived phase behind an unknown history entry, else null.
        ContactClipboardLifecycleProjection? ordinary = phase.Phase is ContactClipboardPresentationPhase.Pending
            or ContactClipboardPresentationPhase.Recovery ? phase
            : phase.IsHistory && phase.TextKey == "ContactClipboard_HistoryUnknown" && unarchivedPhase?.Phase is
                ContactClipboardPresentationPhase.Pending or ContactClipboardPresentationPhase.Recovery ?
                unarchivedPhase : null;
        return ordinary is null ? phase : new ContactClipboardLifecycleProjection(
            ContactClipboardPresentationPhase.History,
            ordinary.Phase == ContactClipboardPresentationPhase.Pending ? "declined" : "unconfirmed",
            "ContactClipboard_HistoryInactiveContact", false, false);
    }
    /// <summary>
    /// Yields the inactive-contact decline projection only when the saved record carries both
    /// status "declined" and the inactive-contact text key; any other record, or null, gives null.
    /// </summary>
    private static ContactClipboardLifecycleProjection? SavedInactiveContactDecline(ContactClipboardHistoryRecord? saved) =>
        saved is { Status: "declined", TextKey: "ContactClipboard_HistoryInactiveContact" }
            ? new ContactClipboardLifecycleProjection(ContactClipboardPresentationPhase.History, "declined",
                "ContactClipboard_HistoryInactiveContact", false, false)
            : null;
    /// <summary>
    /// Only a pending phase may be replaced by a saved decline.
    /// </summary>
    private static ContactClipboardLifecycleProjection? KeepSavedInactiveContactDecline(ContactClipboardLifecycleProjection phase, ContactClipboardHistoryRecord? saved) =>
        phase.Phase is ContactClipboardPresentationPhase.Pending ? SavedInactiveContactDecline(saved) : null;
    /// <summary>
    /// Picks the history record for an offer id, matched against the Guid in "D" format (lowercase,
    /// hyphenated).
    /// </summary>
    private ContactClipboardHistoryRecord? SavedContactClipboardHistoryRecord(string offerId,
        IEnumerable<ContactClipboardHistoryRecord> records)
    {
        var persisted = records.FirstOrDefault(row => row.OfferId.ToString("D") == offerId);
        // A persisted inactive-contact decline wins over anything held in memory.
        if (persisted is not null && SavedInactiveContactDecline(persisted) is not null) return persisted;
        // Otherwise prefers the record attached to the in-memory history row, then falls back to
        // the first persisted match, which may be null.
        return (_contactClipboardIncomingHistoryRows.GetValueOrDefault(
            ContactClipboardRowId.ForOffer(offerId))?.HistorySource as ClipboardHistorySource.AcceptedContact)?.Record
                ?? records.FirstOrDefault(row => row.OfferId.ToString("D") == offerId);
    }
    /// <summary>
    /// Returns the freshly observed offer only when it is the same offer: same id, digest, relay,
    /// participants, key set hashes, timestamps, format and lengths. Its revision must not be
    /// lower, and it must pass validation against the context relay and the original recipient. Any
    /// mismatch or a null observation keeps the original. Example: original revision 3 and observed
    /// revision 4 with equal fields gives observed; observed revision 2 gives original.
    /// </summary>
    private static ContactClipboardOfferDto ResolveContactClipboardActionOffer(
        ContactClipboardOfferDto original, ContactClipboardOfferDto? observed,
        TransferOperationContext context) => observed is null || observed.OfferId != original.OfferId ||
        observed.Revision < original.Revision || observed.EnvelopeDigest != original.EnvelopeDigest ||
        observed.RelayDomain != original.RelayDomain ||
        observed.SenderParticipantId != original.SenderParticipantId ||
        observed.RecipientParticipantId != original.RecipientParticipantId ||
        observed.SenderKeySetHash != original.SenderKeySetHash ||
        observed.RecipientKeySetHash != original.RecipientKeySetHash ||
        observed.CreatedAtUnixMs != original.CreatedAtUnixMs || observed.ExpiresAtUnixMs != original.ExpiresAtUnixMs ||
        observed.Format != original.Format || observed.BundleLength != original.BundleLength ||
        observed.CiphertextLength != original.CiphertextLength || !ContactClipboardOfferValidator.IsValidOffer(
            observed, context.RelayBaseUrl, original.ParsedRecipientId, true)
            ? original : observed;

    /// <summary>
    /// Re-projects every known offer in three stages. A snapshot is taken on the calling thread,
    /// presentation is computed on a worker, and the result is applied on the UI thread. Each stage
    /// re-checks isCurrent and the incoming owner so a stale refresh cannot overwrite newer state.
    /// </summary>
    private async Task RefreshKnownContactClipboardLifecycleAsync(
        TransferOperationContext context, ContactClipboardCoordinator coordinator,
        Func<bool> isCurrent, CancellationToken cancellationToken)
    {
        // Nothing is refreshed unless this refresh is current and the incoming owner matches the
        // context.
        if (!isCurrent() || _contactClipboardIncomingOwner?.Matches(context) != true) return;
        var now = ContactClipboardNowUnixMs();
        var statusSequence = _contactClipboardStatusSequence;
        // The action sequence captured here lets the apply stage skip offers that a user action
        // touched while the refresh ran.
        var actionSequence = Interlocked.Read(ref _contactClipboardActionSequence);
        // The snapshot is materialised with ToArray so the worker stage does not enumerate the
        // live offer map.
        var snapshot = _contactClipboardOffers.Values.Select(offer =>
        {
            var archived = _contactClipboardArchivedLifetime.Contains(offer.OfferId);
            // retained needs both: the offer is still inside the retention window, and it already
            // has a history row.
            var retained = ContactClipboardLifecyclePolicy.Retained(offer.CreatedAtUnixMs, now) &&
                _contactClipboardIncomingHistoryRows.ContainsKey(ContactClipboardRowId.ForOffer(offer.OfferId));
            var phase = ContactClipboardLifecyclePolicy.Project(
                offer, context.RelayBaseUrl, _verifiedUserId ?? string.Empty, now,
                archived, coordinator.CachedResult(context.RelayBaseUrl, offer, context.TransportIdentity));
            // pausedUnknown chooses the unknown-history text variant when the offer is archived,
            // history cannot be written, or the refresh has gone stale.
            var pausedUnknown = archived || !_contactClipboardHistory.Writable || !isCurrent();
            return (offer, phase, pausedUnknown, archived, retained,
                _contactClipboardHistory.Read(context, SyncKeyManager.Instance.ComputeParticipantId(_verifiedUserId!), now)
                    .Items.FirstOrDefault(row => row.OfferId == offer.ParsedOfferId), offer.OfferId);
        }).ToArray();
        // Worker stage: reads only the snapshot and returns the projections plus the history
        // disk-format flag.
        var prepared = await Task.Run(() =>
        {
            var projections = new List<(ContactClipboardOfferDto Offer, ContactClipboardLifecycleProjection Phase,
                ContactClipboardLifecycleProjection? Unknown, ContactClipboardHistoryRecord? Saved)>();
            foreach (var (offer, phase, pausedUnknown, archived, retained, saved, _) in snapshot)
            {
                // Archived offers get no target, so the apply stage treats them as removed.
                if (archived) continue;
                // Live offers get the relationship check, and history entries are never flagged
                // inactive here.
                var displayPhase = ApplyClipboardRelationshipPresentation(
                    phase, !phase.IsHistory && string.Equals(
                        ContactClipboardRelationshipActivity.Probe(offer.SenderKeySetHash, false),
                        ContactClipboardRelationshipActivity.InactiveConnected, StringComparison.Ordinal));
                // History entries that are not retained carry an Unknown projection. Retained ones
                // carry their saved record so the apply stage can rebuild the history row.
                if (!phase.IsHistory)
                    projections.Add((offer, displayPhase, null, null));
                else
                    projections.Add((offer, ApplyClipboardRelationshipPresentation(phase, false),
                        retained ? null : new ContactClipboardLifecycleProjection(phase.Phase, phase.Status,
                            ContactClipboardUiText.HistoryUnknownKey(phase.Status, pausedUnknown), false, false),
                        retained ? saved : null));
            }
            return (projections, _contactClipboardHistory.DiskFormatReady);
        }, cancellationToken);
        // Bail out before waiting on the barrier if the refresh is already stale.
        if (!isCurrent()) return;
        var barrier = ContactClipboardLocalCommitBarrier;
        // When a local commit barrier is set, it is awaited so the apply stage runs after that
        // pending commit.
        if (barrier is not null) await barrier(cancellationToken);
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Ownership is checked again on the UI thread because it may have changed during the
            // awaits.
            if (!isCurrent() || _contactClipboardIncomingOwner is not { } owner ||
                !owner.Matches(context)) return;
            // Targets are keyed by offer id with ordinal comparison, matching the keys used by the
            // offer maps.
            var targets = prepared.projections.ToDictionary(projection => projection.Offer.OfferId,
                StringComparer.Ordinal);
            // Snapshot offers without a target (the archived ones) are dropped from the live maps.
            // Their history row is dropped only when it was retained.
            foreach (var removedOffer in snapshot.Where(item => !targets.ContainsKey(item.OfferId)).ToArray())
            {
                _contactClipboardOffers.Remove(removedOffer.OfferId);
                _contactClipboardLifecycles.Remove(removedOffer.OfferId);
                _contactClipboardOfferRows.Remove(removedOffer.OfferId);
                if (removedOffer.retained)
                    _contactClipboardIncomingHistoryRows.Remove(ContactClipboardRowId.ForOffer(removedOffer.OfferId));
            }
            // Archived offers whose saved record has plaintext released are put back as history
            // entries, provided a history state exists and the offer still validates.
            foreach (var (offer, _, _, archived, _, saved, _) in snapshot)
            {
                if (!archived || saved is null || !saved.PlaintextReleased)
                    continue;
                // Falls back to the lifecycle state stored in history when no live projection
                // remains for the offer.
                var transient = _contactClipboardLifecycles.TryGetValue(offer.OfferId, out var live)
                    ? live : _contactClipboardHistory.Read(context, saved.Participant, now)
                        .States.FirstOrDefault(state => state.OfferId == offer.OfferId);
                // Skipped when there is neither a history state nor a live row, or when the offer
                // fails validation against the saved recipient.
                if ((transient?.IsHistory is not true &&
                        !_contactClipboardOfferRows.TryGetValue(offer.OfferId, out _)) ||
                    !ContactClipboardOfferValidator.IsValidOffer(offer, context.RelayBaseUrl,
                        saved.ParsedRecipientId, true))
                    continue;
                // Uses the stored history state if present, otherwise a history projection built
                // from the saved record's status and text.
                var archivedPhase = transient?.IsHistory is true
                    ? transient
                    : new ContactClipboardLifecycleProjection(ContactClipboardPresentationPhase.History,
                        saved.Status, saved.TextKey, false, false);
                _contactClipboardOffers[offer.OfferId] = offer;
                _contactClipboardLifecycles[offer.OfferId] = archivedPhase;
                _contactClipboardIncomingHistoryRows[ContactClipboardRowId.ForOffer(offer.OfferId)] =
                    BuildContactClipboardHistoryRow(saved, offer, archivedPhase, new Dictionary<Guid, string>());
            }
            // Lifecycle entries for offers with no target are removed.
            foreach (var removed in _contactClipboardLifecycles.Keys
                .Where(offerId => !targets.ContainsKey(offerId)).ToArray())
                _contactClipboardLifecycles.Remove(removed);
            foreach (var (offerId, target) in targets)
            {
                // An existing lifecycle is overwritten only when it equals the target's Unknown
                // projection, so a newer projection set elsewhere is kept. Offers with a changed
                // action sequence are also skipped.
                if (ActionSequenceChanged(offerId, actionSequence) ||
                    _contactClipboardLifecycles.TryGetValue(offerId, out var live) && live != target.Unknown)
                    continue;
                // Targets whose offer left the map meanwhile are ignored.
                if (!_contactClipboardOffers.TryGetValue(offerId, out var retainedOffer))
                    continue;
                var phase = target.Phase;
                // An acknowledgement-only offer that still has a live row is moved to history with
                // an unknown-state text.
                if (phase.AckOnly && _contactClipboardOfferRows.ContainsKey(offerId))
                {
                    // The text depends on history storage: a ready disk format gives the unknown
                    // key, paused when not writable. Otherwise no expected relay means an active
                    // account is required, and an expected relay means a migration is required.
                    var unknown = _contactClipboardHistory.DiskFormatReady
                        ? ContactClipboardUiText.HistoryUnknownKey(phase.Status, !_contactClipboardHistory.Writable)
                        : _contactClipboardHistory.ExpectedRelay is null
                            ? "ContactClipboard_ActiveAccountRequired"
                            : "ContactClipboard_HistoryMigrationRequired";
                    _contactClipboardLifecycles[offerId] = new ContactClipboardLifecycleProjection(
                        ContactClipboardPresentationPhase.History, phase.Status, unknown);
                    _contactClipboardOfferRows.Remove(offerId);
                    LoadAllContactOffers();
                    continue;
                }
                // A history target removes the live row and shows either the Unknown text or
                // saved-metadata text.
                if (phase.IsHistory)
                {
                    _contactClipboardLifecycles[offerId] = new ContactClipboardLifecycleProjection(
                        ContactClipboardPresentationPhase.History, phase.Status,
                        target.Unknown?.TextKey ?? "ContactClipboard_HistorySavedMetadata");
                    _contactClipboardOfferRows.Remove(offerId);
                    // The history row is rebuilt from the saved record only when one was carried
                    // through, which means the offer was retained.
                    if (target.Saved is not null && retainedOffer is not null)
                        _contactClipboardIncomingHistoryRows[ContactClipboardRowId.ForOffer(offerId)] =
                            BuildContactClipboardHistoryRow(target.Saved, retainedOffer,
                            _contactClipboardLifecycles[offerId], new Dictionary<Guid, string>());
                    LoadAllContactOffers();
                }
                else
                {
                    // Live targets update an existing row in place; a missing row is created by
                    // reloading all offers.
                    _contactClipboardLifecycles[offerId] = phase;
                    if (_contactClipboardOfferRows.TryGetValue(offerId, out var row))
                    {
                        row.Phase = phase.Phase; row.Status = phase.Status;
                        row.TextKey = phase.TextKey; row.DeadlineUnixMs = phase.DeadlineUnixMs;
                        row.CanAccept = phase.CanAccept;
                    }
                    else LoadAllContactOffers();
                }
            }
            // A final reload and publish apply every change above in one pass.
            LoadAllContactOffers();
            PublishTransferProjection(context);
        });
    }
    /// <summary>
    /// Saves the offer as a confirmed copy: a history phase with status "copied" and the confirmed
    /// text.
    /// </summary>
    private Task SaveConfirmedContactClipboardHistoryAsync(TransferOperationContext context,
        ContactClipboardOfferDto offer, Func<bool> isCurrent, CancellationToken cancellationToken) =>
        SaveContactClipboardHistoryAsync(context, offer, new(ContactClipboardPresentationPhase.History,
            "copied", "ContactClipboard_HistoryConfirmed", false, false), isCurrent, cancellationToken);

    /// <summary>
    /// Persists a history record on a worker, then moves the offer from a live row into the
    /// archived history view. The UI state is updated even when the write fails, and the incoming
    /// source is then marked Failed.
    /// </summary>
    private async Task SaveContactClipboardHistoryAsync(TransferOperationContext context,
        ContactClipboardOfferDto offer, ContactClipboardLifecycleProjection phase,
        Func<bool> isCurrent, CancellationToken cancellationToken)
    {
        if (!isCurrent()) return;
        var record = CreateContactClipboardHistoryRecord(context, offer, phase);
        // The record read back after the write replaces the locally built one when the read finds
        // it.
        var (persisted, savedRecord) = await Task.Run(() => PersistContactClipboardHistory(context, record, cancellationToken), cancellationToken);
        record = savedRecord;
        // State is left alone if ownership changed while the write ran.
        if (!isCurrent()) return;
        _contactClipboardArchivedLifetime.Add(offer.OfferId);
        _contactClipboardLifecycles[offer.OfferId] = phase;
        _contactClipboardOfferRows.Remove(offer.OfferId);
        // A history row is shown only while the offer's creation time is inside the retention
        // window.
        if (ContactClipboardLifecyclePolicy.Retained(offer.CreatedAtUnixMs, ContactClipboardNowUnixMs()))
            _contactClipboardIncomingHistoryRows[ContactClipboardRowId.ForOffer(offer.OfferId)] =
                BuildContactClipboardHistoryRow(record, offer, phase, new Dictionary<Guid, string>());
        if (!persisted) _contactClipboardIncomingState = TransferSourceRefreshState.Failed;
        LoadAllContactOffers();
        PublishTransferProjection(context);
    }

    /// <summary>
    /// Builds the history record from the context and offer. The sender label comes from the
    /// contact lookup, with the offer's stored email as its input, and is capped by
    /// SafeContactClipboardLabel.
    /// </summary>
    private ContactClipboardHistoryRecord CreateContactClipboardHistoryRecord(TransferOperationContext context,
        ContactClipboardOfferDto offer, ContactClipboardLifecycleProjection phase) => new(
        ContactClipboardHistoryRecord.RelayForContext(context), context.OwnerAccountId, context.DeviceId,
        offer.ParsedRecipientId, offer.ParsedOfferId, offer.EnvelopeDigest, offer.Revision,
        offer.CreatedAtUnixMs, offer.Format, offer.BundleLength, SafeContactClipboardLabel(
        LookupContactClipboardDisplayName(offer.ParsedSenderId,
            _contactClipboardOfferLabels.GetValueOrDefault(offer.OfferId).Email ?? string.Empty) ?? string.Empty), phase.Status,
        phase.TextKey, true, context.AccountGeneration);

    /// <summary>
    /// Upserts the record for its participant and reads it back. The read-back copy is returned
    /// when found, else the input record; Persisted is the upsert result. Callers run this off the
    /// UI thread.
    /// </summary>
    private (bool Persisted, ContactClipboardHistoryRecord Record) PersistContactClipboardHistory(
        TransferOperationContext context, ContactClipboardHistoryRecord record, CancellationToken cancellationToken)
    {
        var now = ContactClipboardNowUnixMs();
        var persisted = _contactClipboardHistory.Upsert(context, record.Participant,
            new ContactClipboardHistoryDocument<ContactClipboardHistoryRecord>(record), now, cancellationToken);
        var saved = _contactClipboardHistory.Read(context, record.Participant, now).Items
            .FirstOrDefault(row => row.OfferId == record.OfferId);
        return (persisted, saved ?? record);
    }

    /// <summary>
    /// Drops history rows whose creation time has left the retention window. A creation time before
    /// the Unix epoch makes the checked ulong conversion throw OverflowException.
    /// </summary>
    private void PruneContactClipboardHistory(long nowUnixMs)
    {
        foreach (var offerId in _contactClipboardIncomingHistoryRows.Where(pair =>
            !ContactClipboardLifecyclePolicy.Retained(checked((ulong)pair.Value.CreatedAtUtc.ToUnixTimeMilliseconds()), nowUnixMs))
            .Select(pair => pair.Key).ToArray())
            _contactClipboardIncomingHistoryRows.Remove(offerId);
    }

    /// <summary>
    /// Builds the received clipboard row shown for a history record; phase and labels only shape
    /// the texts.
    /// </summary>
    private TransferViewModel BuildContactClipboardHistoryRow(ContactClipboardHistoryRecord record,
        ContactClipboardOfferDto? offer, ContactClipboardLifecycleProjection? phase, IReadOnlyDictionary<Guid, string> labels)
    {
        // Without an offer, the persisted label is refreshed through the user-id-prefix contact
        // lookup; with an offer, the sender is looked up by id and the labels map.
        var senderLabel = offer is null
            ? TransferCounterpartName.RefreshPersistedLabel(record.SenderLabel, LookupContactNameByUserIdPrefix)
            : LookupContactClipboardDisplayName(offer.ParsedSenderId, labels.GetValueOrDefault(offer.ParsedSenderId) ?? string.Empty);
        if (string.IsNullOrWhiteSpace(senderLabel))
            senderLabel = L.T("ContactClipboard_SenderUnavailable");
        // CreatedAtUnixMs above long.MaxValue makes the checked conversion throw
        // OverflowException.
        var createdAt = DateTimeOffset.FromUnixTimeMilliseconds(checked((long)record.CreatedAtUnixMs));
        var detailsKey = phase?.TextKey ?? "ContactClipboard_HistorySavedMetadata";
        var row = new TransferViewModel
        {
            Id = ContactClipboardRowId.ForOffer(record.OfferId.ToString("D")),
            Direction = TransferDirection.Received, ContentKind = TransferContentKind.Clipboard,
            FileName = L.T("Transfers_Type_Clipboard"), DeviceName = senderLabel,
            CounterpartEmail = offer is null ? "" : LookupContactEmail(labels.GetValueOrDefault(offer.ParsedSenderId)),
            ClipboardEncrypted = true, ClipboardContentType = ContactClipboardOfferContentType(record.Format),
            SizeBytes = (long)record.Size, SizeText = LauncherHelpers.FormatSize(ContactClipboardContentBytes(record.Format, record.Size)),
            CreatedAtUtc = createdAt, TimeAgo = LauncherHelpers.FormatTimeAgo(createdAt), Status = phase?.Status ?? "unconfirmed",
            DetailsText = L.T(detailsKey), DetailsLocalizationKey = detailsKey,
            HistorySource = new ClipboardHistorySource.AcceptedContact(record),
            CanRetryContactClipboardAcknowledgement = phase?.AckOnly == true
        };
        // A declined inactive-contact entry additionally shows the not-accepted batch status.
        return phase is { Status: "declined", TextKey: "ContactClipboard_HistoryInactiveContact" }
            ? row.WithLocalizedText(item => item.BatchStatusText = L.T("Transfers_Status_NotAccepted")) : row;
    }

    /// <summary>
    /// Reads a saved bundle on a worker and writes it to the clipboard with verification. The
    /// result is a failure code, plain-text fallback success, or success.
    /// </summary>
    private async Task<ClipboardHistoryActionResult> CopyContactClipboardHistoryAsync(TransferOperationContext context,
        ContactClipboardHistoryRecord record, Func<bool> isCurrent, CancellationToken cancellationToken)
    {
        if (!isCurrent()) return ClipboardHistoryActionResult.Failure("owner_changed");
        // The bundle is disposed when this method returns, after the clipboard write.
        using var bundle = await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return _contactClipboardHistory.ReadContent(context, record.Participant, record,
                ContactClipboardNowUnixMs());
        }, cancellationToken);
        if (bundle is null || !isCurrent()) return ClipboardHistoryActionResult.Failure("content_unavailable");
        // A resolver override, when set, replaces the window's top-level clipboard.
        var clipboard = ContactClipboardResolverOverride is { } resolveClipboard
            ? resolveClipboard() : TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null) return ClipboardHistoryActionResult.Failure("clipboard_unavailable");
        var fallback = await ClipboardSyncService.ApplyContactBundleAndVerifyWithFallbackAsync(
            clipboard, bundle, isCurrent, cancellationToken, () => IsActive);
        // Null from the apply call means verification failed. A result of 1 for a rich bundle is
        // reported as plain-text fallback success.
        return fallback is null ? ClipboardHistoryActionResult.Failure("verification_failed")
            : bundle.IsRich && fallback == 1
                ? ClipboardHistoryActionResult.PlainTextFallbackSuccess
                : ClipboardHistoryActionResult.Success;
    }

    /// <summary>
    /// Archives an acknowledgement-only offer into history; other offers and unknown ids are
    /// ignored.
    /// </summary>
    private async Task ArchiveContactClipboardOfferAsync(string offerId)
    {
        if (!_contactClipboardOffers.TryGetValue(offerId, out var offer)
            || _contactClipboardLifecycles.GetValueOrDefault(offerId)?.AckOnly != true) return;
        var context = CaptureTransferContext();
        var lifecycle = CaptureContactClipboardLifecycle(out var generation);
        // Without a resolvable participant id for the verified user, nothing is archived.
        if (!TryResolveParticipantId(_verifiedUserId ?? string.Empty, out var participantId)) return;
        var phase = _contactClipboardLifecycles[offerId];
        var row = new ContactClipboardHistoryRecord(ContactClipboardHistoryRecord.RelayForContext(context), context.OwnerAccountId, context.DeviceId,
            participantId, offer.ParsedOfferId, offer.EnvelopeDigest, offer.Revision, offer.CreatedAtUnixMs, offer.Format,
            offer.BundleLength, SafeContactClipboardLabel(LookupContactClipboardDisplayName(offer.ParsedSenderId, string.Empty) ?? string.Empty),
            phase.Status, phase.TextKey, true, context.AccountGeneration);
        // The write uses the lifecycle token, so cancelling that lifecycle also cancels the
        // persist.
        var stored = await Task.Run(() => PersistContactClipboardHistory(context, row, lifecycle.Token), lifecycle.Token);
        var didPersist = stored.Persisted;
        row = stored.Record;
        // If the lifecycle generation or transfer context changed during the write, no UI state is
        // touched and no toast is shown.
        if (!IsCurrentContactClipboardLifecycle(lifecycle, generation) || !IsCurrentTransferContext(context)) return;
        if (!didPersist)
            ShowFailureToast(L.T("Transfers_Type_Clipboard"), L.T("ContactClipboard_ArchiveFailed"));
        else
        {
            _contactClipboardArchivedLifetime.Add(offerId);
            // Keeps the status, text and acknowledgement flag, but moves the phase to history and
            // disables accepting.
            var archivePhase = phase with { Phase = ContactClipboardPresentationPhase.History, CanAccept = false };
            _contactClipboardLifecycles[offerId] = archivePhase;
            _contactClipboardOfferRows.Remove(offerId);
            _contactClipboardIncomingHistoryRows[ContactClipboardRowId.ForOffer(offerId)] =
                BuildContactClipboardHistoryRow(row, offer, archivePhase, new Dictionary<Guid, string>());
            LoadAllContactOffers();
            PublishTransferProjection(context);
            await RefreshContactClipboardActionSourcesAsync();
        }
    }

    /// <summary>
    /// Substitutes the fallback for a null or whitespace label, caps the length at 256 chars, and
    /// turns null into an empty string. Example: a 300-char label returns its first 256 chars.
    /// </summary>
    private static string? SafeContactClipboardLabel(string? label, string? fallback = null)
    {
        label = string.IsNullOrWhiteSpace(label) ? fallback : label;
        return label is { Length: > 256 } ? label[..256] : label ?? string.Empty;
    }

    /// <summary>
    /// Reports an ended offer as an action failure whose cause is "local:" plus the state, which
    /// IsExpectedOfferActionCause recognises.
    /// </summary>
    private void ReportEndedContactClipboardOffer(string offerId, string text, string state,
        Func<bool> isCurrent) => ReportContactClipboardActionFailure(offerId, text,
            false, isCurrent, "local:" + state);

    /// <summary>
    /// Gives the text and state to show when an offer's decline cannot go ahead, or null if none
    /// applies.
    /// </summary>
    private (string Text, string State)? EndedContactClipboardDeclineText(string offerId)
    {
        var phase = _contactClipboardLifecycles.GetValueOrDefault(offerId);
        if (phase is null) return null;
        // For a history entry, the decline-conflict key for its status decides the result; a
        // status with no key gives null.
        if (phase.IsHistory)
        {
            var key = ContactClipboardUiText.DeclineConflictOutcome(phase.Status);
            return key is null ? null : (L.T(key), phase.Status);
        }
        // A pending offer counts as expired once now reaches its deadline. Example: deadline 5000
        // and now 5000 gives "expired"; now 4999 gives null.
        return phase.Phase == ContactClipboardPresentationPhase.Pending && phase.DeadlineUnixMs is { } deadline &&
            ContactClipboardNowUnixMs() >= deadline ? (L.T("ContactClipboard_Expired"), "expired") : null;
    }
    /// <summary>
    /// True only for causes that begin with the ordinal "local:" prefix; null gives false.
    /// </summary>
    internal static bool IsExpectedOfferActionCause(string? cause) =>
        cause?.StartsWith("local:", StringComparison.Ordinal) == true;
}
