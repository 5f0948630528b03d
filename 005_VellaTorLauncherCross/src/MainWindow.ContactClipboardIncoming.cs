/*
 * Rebuilds the incoming contact-clipboard view in two stages that share a result tuple.
 * PrepareContactClipboardIncomingRefreshAsync awaits a receipt check for each incoming offer and
 * projects its lifecycle. It then upserts retained history records, re-reads the merged store, and
 * returns lifecycles, history rows, history-only offer ids with confirmed proof, and two flags.
 * ApplyContactClipboardIncomingRefresh drops that tuple if its transfer context is no longer
 * current. Otherwise it clears and refills every per-offer map, rebuilds history rows and sets the
 * source refresh state. ContactClipboardAckDeadlineOpen reads the same lifecycle map to test an
 * ack-only deadline.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using QRCoder;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns Saves as the full merged history set, not only the records written in this pass.
        /// CompleteRows is true only when the upsert and re-read both succeeded and no stored
        /// revision outranked a live offer. WriteHistory mirrors whether the initial history read
        /// was available.
        /// </summary>
        private async Task<(
            Dictionary<string, ContactClipboardLifecycleProjection> Lifecycles,
            ContactClipboardHistoryRecord[] Saves,
            HashSet<Guid> Offers,
            bool CompleteRows,
            bool WriteHistory)> PrepareContactClipboardIncomingRefreshAsync(
            Guid localId,
            long nowMs,
            Dictionary<string, ContactClipboardOfferDto> incoming,
            HashSet<string> unavailableJournals,
            TransferOperationContext sourceContext,
            ContactClipboardCoordinator coordinator,
            IReadOnlySet<string> applying,
            IReadOnlySet<Guid> inactiveSenders,
            IReadOnlyDictionary<Guid, string> displayLabels,
            CancellationToken cancellationToken)
        {
            var historyLoad = _contactClipboardHistory.Read(
                sourceContext,
                localId,
                nowMs);
            // Keyed by the parsed Guid offer id, while lifecycles below use the string form.
            // ToDictionary throws if the store returns two rows with the same id.
            var histories = historyLoad.Items
                .ToDictionary(row => row.OfferId);
            var lifecycles = new Dictionary<string, ContactClipboardLifecycleProjection>(StringComparer.Ordinal);
            var saves = new List<ContactClipboardHistoryRecord>();
            // Set when stored history is newer than a live offer, which later keeps the result
            // from counting as complete.
            var relationshipIntegrityChanged = false;
            foreach (var offer in incoming.Values)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The journal is read once before the receipt check and again only if a receipt
                // was verified, because verification can change what the journal holds.
                var journalResult = coordinator.TryGetApplyJournal(offer, out var journal);
                var messageReceived = await coordinator.VerifyReceiptAsync(
                    offer,
                    cancellationToken);
                if (messageReceived) journalResult = coordinator.TryGetApplyJournal(
                    offer,
                    out journal);
                // Offers whose journal storage is known to be unavailable are projected as if no
                // journal exists, whatever the lookups returned.
                if (unavailableJournals.Contains(offer.OfferId))
                {
                    journalResult = false;
                    journal = null;
                }
                histories.TryGetValue(offer.ParsedOfferId, out var existingHistory);
                // An offer counts as archived if its stored history was archived once or the
                // acknowledgement store asks to archive it. Once archived, a row stays archived
                // across refreshes.
                var projection = ContactClipboardLifecyclePolicy.Project(
                    offer,
                    journal,
                    journalResult,
                    messageReceived,
                    applying.Contains(offer.OfferId),
                    existingHistory?.ArchivedOnce == true ||
                        _contactClipboardAcknowledgements.ShouldArchive(
                            ContactClipboardAcknowledgementKey(sourceContext, offer)),
                    nowMs);
                // Same projection with the archived flag forced off, so the relationship
                // presentation can see the underlying business state of an archived offer.
                var businessHint = ContactClipboardLifecyclePolicy.Project(
                    offer,
                    journal,
                    journalResult,
                    messageReceived,
                    applying.Contains(offer.OfferId),
                    false,
                    nowMs);
                projection = ApplyClipboardRelationshipPresentation(
                    projection,
                    inactiveSenders.Contains(offer.ParsedSenderId),
                    businessHint,
                    existingHistory);
                // For example, stored revision 5 against a live offer at revision 3 marks the
                // integrity change. Unless the journal is Confirmed, the offer is shown only as
                // unconfirmed history that cannot be accepted.
                if (existingHistory != null &&
                    existingHistory.Revision > offer.Revision)
                {
                    relationshipIntegrityChanged = true;
                    if (journal?.State != ContactClipboardApplyState.Confirmed)
                        projection = new ContactClipboardLifecycleProjection(
                            ContactClipboardPresentationPhase.History,
                            "unconfirmed",
                            "ContactClipboard_HistorySavedMetadata",
                            false,
                            false,
                            null);
                }
                // Every incoming offer gets a lifecycle entry even when it is too old to be saved,
                // and the apply step indexes this map for each incoming id.
                lifecycles[offer.OfferId] = projection;
                // Offers outside the retention window get no history record.
                if (!ContactClipboardLifecyclePolicy.Retained(
                    offer.CreatedAtUnixMs,
                    nowMs))
                    continue;
                // The sender label comes from the current display labels when present, with the
                // previously stored label passed as the fallback.
                var save = new ContactClipboardHistoryRecord(
                    ContactClipboardHistoryRecord.RelayForContext(sourceContext),
                    sourceContext.OwnerAccountId,
                    sourceContext.DeviceId,
                    localId,
                    offer.ParsedOfferId,
                    offer.EnvelopeDigest,
                    offer.Revision,
                    offer.CreatedAtUnixMs,
                    offer.Format,
                    offer.BundleLength,
                    SafeContactClipboardLabel(
                        displayLabels.GetValueOrDefault(offer.ParsedSenderId) ?? string.Empty,
                        existingHistory?.SenderLabel),
                    projection.Status,
                    projection.TextKey,
                    projection.IsHistory || existingHistory?.ArchivedOnce == true,
                    sourceContext.AccountGeneration);
                // The in-memory history is only replaced when the offer is not older. A stored
                // revision 4 keeps its row against an offer at revision 3, while revision 4 or
                // higher replaces it. The record is still queued for upsert either way.
                if (existingHistory == null || offer.Revision >= existingHistory.Revision)
                    histories[offer.ParsedOfferId] = save;
                saves.Add(save);
            }
            var persistenceAvailable = historyLoad.Available;
            // Nothing is written when the first read reported the store unavailable, and persisted
            // then stays false.
            var persisted = persistenceAvailable &&
                _contactClipboardHistory.Upsert(
                    sourceContext,
                    localId,
                    saves,
                    nowMs,
                    cancellationToken);
            // Re-reading after a successful upsert lets the returned rows reflect what the store
            // actually merged. A failed re-read downgrades persisted, leaving the locally updated
            // dictionary in place.
            var merged = persisted
                ? _contactClipboardHistory.Read(
                    sourceContext,
                    localId,
                    nowMs)
                : null;
            if (merged is { Available: true })
                histories = merged.Items.ToDictionary(row => row.OfferId);
            else
                persisted = false;

            // Any archived history row forces its live lifecycle into the History phase with
            // accepting closed. Offers already in History keep their projection unchanged.
            foreach (var archived in histories.Values
                .Where(row => row.ArchivedOnce))
            {
                if (!lifecycles.TryGetValue(archived.OfferId.ToString("D"), out var current) ||
                    current.IsHistory)
                    continue;
                lifecycles[archived.OfferId.ToString("D")] = current with
                {
                    Phase = ContactClipboardPresentationPhase.History,
                    CanAccept = false
                };
            }

            var completeRows = persisted && !relationshipIntegrityChanged;
            // These are history rows with no live offer in this refresh but with confirmed proof
            // from the coordinator. The apply step shows them as confirmed copies.
            var offers = histories.Values
                .Where(row =>
                    !incoming.ContainsKey(row.OfferId.ToString("D")) &&
                    coordinator.HasConfirmedHistoryProof(row))
                .Select(row => row.OfferId)
                .ToHashSet();
            return (lifecycles, histories.Values.ToArray(), offers, completeRows, historyLoad.Available);
        }

        /// <summary>
        /// Runs after preparation and mutates window state, so it must run on the thread that owns
        /// these maps. The stale-context check must precede every mutation.
        /// </summary>
        private void ApplyContactClipboardIncomingRefresh(
            Dictionary<string, ContactClipboardOfferDto> incoming,
            HashSet<string> unavailableJournals,
            (Dictionary<string, ContactClipboardLifecycleProjection> Lifecycles,
                ContactClipboardHistoryRecord[] Saves,
                HashSet<Guid> Offers,
                bool CompleteRows,
                bool WriteHistory) prepared,
            ContactClipboardOfferSelection selection,
            TransferOperationContext sourceContext,
            IReadOnlyDictionary<Guid, string> labels,
            Dictionary<string, ContactClipboardRecoveryAction> recoveryByOffer,
            long nowMs)
        {
            // A refresh started for an older transfer context is discarded without touching any
            // state.
            if (!IsCurrentTransferOperation(sourceContext))
                return;
            // Captures the status, accept, ack-only and revision values already shown for
            // non-archived incoming offers before the maps are cleared, so they can be restored
            // below. When no state is stored, the defaults are the Ready text and accepting
            // enabled.
            var advertised = incoming.Keys.Where(id => !_contactClipboardArchivedLifetime.Contains(id))
                .ToDictionary(
                    id => id,
                    id => (Text: _contactClipboardOfferStatus.GetValueOrDefault(id,
                            ContactClipboardPhaseText(id, "ContactClipboard_Ready")),
                        Available: _contactClipboardOfferCanAccept.GetValueOrDefault(id, true),
                        AckOnly: _contactClipboardOfferAckOnly.GetValueOrDefault(id),
                        Revision: _contactClipboardOfferStatusRevision.GetValueOrDefault(id)),
                    StringComparer.Ordinal);
            // Snapshots the existing history rows that are still within retention so they survive
            // the clear that follows.
            var incomingHistory = _contactClipboardIncomingHistoryRows
                .Where(pair => _contactClipboardIncomingHistoryRows.TryGetValue(pair.Key, out var claimed) && ContactClipboardLifecyclePolicy.Retained(
                    checked((ulong)claimed.CreatedAtUtc.ToUnixTimeMilliseconds()),
                    nowMs))
                .ToArray();
            var authoritativeBrowser = prepared.CompleteRows;
            _contactClipboardOffers.Clear();
            _contactClipboardOfferRows.Clear();
            _contactClipboardOfferLabels.Clear();
            _contactClipboardOfferStatus.Clear();
            _contactClipboardOfferStatusRevision.Clear();
            _contactClipboardAuthoritativeSafetyStatus.Clear();
            _contactClipboardStorageUnavailableOffers.Clear();
            _contactClipboardProcessedOffers.Clear();
            _contactClipboardOfferCanAccept.Clear();
            _contactClipboardOfferAckOnly.Clear();
            _contactClipboardLifecycles.Clear();
            // History rows are cleared only when the store was readable. The retained snapshot is
            // then restored, so only expired rows disappear.
            if (prepared.WriteHistory)
                _contactClipboardIncomingHistoryRows.Clear();
            foreach (var stable in incomingHistory)
                _contactClipboardIncomingHistoryRows[stable.Key] = stable.Value;
            // Expired rows are also removed when the store was unreadable and nothing was cleared
            // above.
            var expiredHistory = _contactClipboardIncomingHistoryRows
                .Where(pair => !ContactClipboardLifecyclePolicy.Retained(
                    checked((ulong)pair.Value.CreatedAtUtc.ToUnixTimeMilliseconds()),
                    nowMs))
                .Select(pair => pair.Key)
                .ToArray();
            foreach (var key in expiredHistory)
                _contactClipboardIncomingHistoryRows.Remove(key);
            // A durable eviction can prove an incoming row is archived while
            // that exact stable id remains inside the current relay manifest.
            // The live lifecycle map is the authoritative barrier for that
            // edge: downgrade without deleting, preserving later proof.
            foreach (var offerId in prepared.Lifecycles.Keys.ToArray())
            {
                // Inactive-contact declines from the saved record win over the generic History
                // downgrade. The null-coalesce falls back to History with accepting closed.
                if (_contactClipboardArchivedLifetime.Contains(offerId) &&
                    !prepared.Lifecycles[offerId].IsHistory)
                {
                    prepared.Lifecycles[offerId] = KeepSavedInactiveContactDecline(
                            prepared.Lifecycles[offerId],
                            SavedContactClipboardHistoryRecord(
                                offerId, prepared.Saves)) ??
                        prepared.Lifecycles[offerId] with
                        {
                            Phase = ContactClipboardPresentationPhase.History,
                            CanAccept = false
                        };
                }
            }
            // Only archived or lifetime-archived saved rows that are still retained get history
            // rows here.
            foreach (var saved in prepared.Saves.Where(row =>
                (row.ArchivedOnce ||
                    _contactClipboardArchivedLifetime.Contains(row.OfferId.ToString("D"))) &&
                ContactClipboardLifecyclePolicy.Retained(row.CreatedAtUnixMs, nowMs)))
            {
                var offer = incoming.GetValueOrDefault(saved.OfferId.ToString("D"));
                // A live offer uses its lifecycle. A row without confirmed proof becomes an
                // inactive-contact decline, which may be null. A row with confirmed proof is shown
                // as copied.
                var projection = offer != null
                    ? prepared.Lifecycles.GetValueOrDefault(offer.OfferId)
                    : !prepared.Offers.Contains(saved.OfferId)
                        ? SavedInactiveContactDecline(saved) ??
                            SavedInactiveContactDecline(
                                SavedContactClipboardHistoryRecord(
                                    saved.OfferId.ToString("D"),
                                    Array.Empty<ContactClipboardHistoryRecord>()))
                        // The system share is only delivered after the durable
                        // copied transition. History therefore retains the proof
                        // even when no live offer or transient lifecycle remains.
                        : new ContactClipboardLifecycleProjection(
                            ContactClipboardPresentationPhase.History,
                            "copied",
                            "ContactClipboard_HistoryConfirmed",
                            false,
                            false,
                            null);
                // A saved record that already reads as an inactive decline is used as is.
                // Otherwise, a projection that declined for an inactive contact overwrites the
                // saved status and text key before the row is built.
                var historyProjection = SavedInactiveContactDecline(saved) != null
                    ? saved
                    : projection != null &&
                        projection.Status == "declined" &&
                        projection.TextKey == "ContactClipboard_HistoryInactiveContact"
                            ? saved with
                            {
                                Status = projection.Status,
                                TextKey = projection.TextKey
                            }
                            : saved;
                _contactClipboardIncomingHistoryRows[
                    ContactClipboardRowId.ForOffer(saved.OfferId.ToString("D"))] =
                    BuildContactClipboardHistoryRow(
                        historyProjection,
                        offer,
                        projection,
                        labels);
            }
            // Later branches in this loop overwrite earlier ones. Order matters: advertised state
            // comes first, then recovery and claim rules, then format and storage checks, and
            // lifecycle ack-only values last.
            foreach (var item in incoming)
            {
                var id = item.Key;
                var offer = item.Value;
                _contactClipboardOffers[id] = offer;
                // Restores the pre-clear display state for offers that were not archived.
                if (advertised.TryGetValue(id, out var advertisedState))
                {
                    _contactClipboardOfferStatus[id] = advertisedState.Text;
                    _contactClipboardOfferCanAccept[id] = advertisedState.Available;
                    _contactClipboardOfferAckOnly[id] = advertisedState.AckOnly;
                    _contactClipboardOfferStatusRevision[id] = advertisedState.Revision;
                }
                // Durable retry knowledge is a stricter safety network than a
                // concurrent offer-state callback. Re-apply it after any live
                // UI transition from AppliedPendingAck to Applied.
                if (recoveryByOffer.TryGetValue(id, out var recovery) &&
                    recovery == ContactClipboardRecoveryAction.AwaitHeartbeat)
                {
                    // Dropping the revision and marking the id as authoritative safety status
                    // keeps later offer-state callbacks from replacing this text. The same pair
                    // recurs in each branch below.
                    _contactClipboardOfferStatusRevision.Remove(id);
                    _contactClipboardAuthoritativeSafetyStatus.Add(id);
                    _contactClipboardOfferStatus[id] =
                        Loc.T("ContactClipboard_RetryAcknowledgement");
                    _contactClipboardOfferCanAccept[id] = true;
                    _contactClipboardOfferAckOnly[id] = true;
                    _contactClipboardProcessedOffers.Add(id);
                }
                else if (!recoveryByOffer.ContainsKey(id) &&
                         offer.Claim == null &&
                         offer.State is "claimed" or "apply_unknown")
                {
                    // A server claim is stronger than the advisory durable
                    // journal when the device never won the claim: do not show
                    // Copy as actionable, and do not promise an unknown write
                    // outcome was applied.
                    _contactClipboardOfferStatusRevision.Remove(id);
                    _contactClipboardAuthoritativeSafetyStatus.Add(id);
                    // Claimed means another device won the claim. apply_unknown without a local
                    // claim adds the unknown-outcome text to the accepted-elsewhere text.
                    var otherDevice = offer.State == "claimed"
                        ? Loc.T("ContactClipboard_AcceptedElsewhere")
                        : Loc.T("ContactClipboard_AcceptedElsewhere") + " " +
                          Loc.T("ContactClipboard_ApplyUnknown");
                    _contactClipboardOfferStatus[id] = otherDevice;
                    _contactClipboardProcessedOffers.Add(id);
                    _contactClipboardOfferAckOnly.Remove(id);
                    _contactClipboardOfferCanAccept[id] = false;
                }
                else if ((recoveryByOffer.TryGetValue(id, out var verifiedRecovery) &&
                             verifiedRecovery == ContactClipboardRecoveryAction.VerifyAtomically) ||
                         string.Equals(offer.State, "apply_unknown", StringComparison.Ordinal))
                {
                    // A reconciliation conflict is not proof of this device's
                    // write. Re-verify the exact offer and keep copying closed.
                    _contactClipboardOfferStatusRevision.Remove(id);
                    // This branch also catches apply_unknown offers that carry a local claim or
                    // any recovery other than AwaitHeartbeat.
                    _contactClipboardAuthoritativeSafetyStatus.Add(id);
                    _contactClipboardOfferStatus[id] = Loc.T("ContactClipboard_ApplyUnknown");
                    _contactClipboardProcessedOffers.Add(id);
                    _contactClipboardOfferAckOnly.Remove(id);
                    _contactClipboardOfferCanAccept[id] = false;
                }

                // Applies whatever the earlier branches decided, so an unsupported format always
                // ends with the upgrade error and accepting closed at this point.
                if (!ContactClipboardOfferHeader.IsSupportedFormat(offer.Format))
                {
                    // Candidate-controlled tags must never enable local
                    // sensitivity or render raw plaintext in compatibility UI.
                    _contactClipboardOfferStatusRevision.Remove(id);
                    _contactClipboardAuthoritativeSafetyStatus.Add(id);
                    _contactClipboardOfferStatus[id] = Loc.T("ContactClipboard_ErrorUpgrade");
                    _contactClipboardOfferAckOnly.Remove(id);
                    _contactClipboardOfferCanAccept[id] = false;
                }
                // Storage-unavailable status is skipped for unsupported formats and for
                // apply_unknown, so those keep the text set above.
                if (unavailableJournals.Contains(id) &&
                    ContactClipboardOfferHeader.IsSupportedFormat(offer.Format) &&
                    offer.State != "apply_unknown")
                {
                    _contactClipboardOfferStatusRevision.Remove(id);
                    _contactClipboardAuthoritativeSafetyStatus.Add(id);
                    _contactClipboardStorageUnavailableOffers.Add(id);
                    _contactClipboardOfferStatus[id] = Loc.T("ContactSecurity_Unavailable");
                    _contactClipboardOfferAckOnly.Remove(id);
                    _contactClipboardOfferCanAccept[id] = false;
                }
                // The indexer throws if preparation produced no lifecycle for this key.
                var lifecycle = prepared.Lifecycles[id];
                _contactClipboardLifecycles[id] = lifecycle;
                // An ack-only lifecycle sets ack-only on and copies its CanAccept value, after all
                // the branches above have run.
                if (lifecycle.AckOnly)
                {
                    _contactClipboardOfferAckOnly[id] = true;
                    _contactClipboardOfferCanAccept[id] = lifecycle.CanAccept;
                }
                // Lifecycle text is used only for offers that had no restored advertised state.
                if (lifecycle.TextKey.Length > 0 && !advertised.ContainsKey(id))
                    _contactClipboardOfferStatus[id] =
                        ContactClipboardPhaseText(id, lifecycle.TextKey);
                // Throws if the labels passed in lack this sender.
                var senderLabel = labels[offer.ParsedSenderId];
                _contactClipboardOfferLabels[id] =
                    (offer.ParsedSenderId, senderLabel);
                // Only live, non-history offers within retention get an offer row and an attention
                // note. History-phase offers appear only through the history rows built above.
                if (!lifecycle.IsHistory &&
                    ContactClipboardLifecyclePolicy.Retained(
                        offer.CreatedAtUnixMs,
                        nowMs))
                {
                    _contactClipboardOfferRows[id] =
                        BuildContactClipboardOfferRow(offer, senderLabel);
                    NoteTransferAttention(id);
                }
            }
            _contactClipboardIncomingOwner = sourceContext;
            // Authoritative requires no rejected items, no unavailable journals, and a complete
            // persisted history without revision conflicts. Anything else is Degraded.
            _contactClipboardIncomingState = selection.RejectedItems.Count == 0 &&
                unavailableJournals.Count == 0 &&
                authoritativeBrowser
                    ? TransferSourceRefreshState.Authoritative
                    : TransferSourceRefreshState.Degraded;
            // Runs after all maps are rebuilt so the reload sees this refresh's state.
            LoadAllContactOffers();
            ReportContactClipboardMalformedOffers(selection, true);
        }

        /// <summary>
        /// Throws if the offer has no lifecycle entry. The deadline is inclusive: with a deadline
        /// of 1000, a nowMs of 1000 is open and 1001 is closed. An ack-only lifecycle without a
        /// deadline counts as closed.
        /// </summary>
        private static bool ContactClipboardAckDeadlineOpen(
            Dictionary<string, ContactClipboardLifecycleProjection> lifecycles,
            ContactClipboardOfferDto offer,
            long nowMs)
        {
            var lifecycle = lifecycles[offer.OfferId];
            return lifecycle.AckOnly &&
                lifecycle.DeadlineUnixMs is long deadline &&
                deadline >= nowMs;
        }
    }
}
