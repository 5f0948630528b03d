/*
 * Builds and refreshes the rows for incoming contact clipboard offers and pending contact batch
 * offers in the transfers view. Per-offer state lives in dictionaries and sets keyed by offer id:
 * status text, accept and ack-only flags, lifecycles and the storage-unavailable set.
 * ToContactOfferViewModel and BuildContactClipboardOfferRow read that state to build a row, which
 * is cached in _contactClipboardOfferRows. LoadAllContactOffers merges the cached rows,
 * _contactOffers and batch cards into the view and, when the attention flag is on, marks rows that
 * need action. Rows appear only while their owner matches the captured transfer context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds status text and cached rows from the stored lifecycle text keys, then reloads the
    /// view. The work is posted to the UI thread because it touches view-bound state and
    /// _transfersView.
    /// </summary>
    private void RelocalizeContactClipboardStorageStatus()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            foreach (var (offerId, lifecycle) in _contactClipboardLifecycles)
            {
                // History lifecycles and empty text keys are left as they are, and an offer
                // missing from _contactClipboardOffers has nothing to rebuild its row from.
                if (lifecycle.IsHistory || lifecycle.TextKey.Length == 0
                    || !_contactClipboardOffers.TryGetValue(offerId, out var offer)) continue;
                _contactClipboardOfferStatus[offerId] = ContactClipboardPhaseText(offerId, lifecycle.TextKey);
                _contactClipboardOfferRows[offerId] = ToContactOfferViewModel(offer);
            }
            // This loop runs after the lifecycle loop, so the unavailable text overrides any phase
            // text for the same offer, except for offers already in history.
            foreach (var offerId in _contactClipboardStorageUnavailableOffers)
            {
                if (!_contactClipboardOffers.TryGetValue(offerId, out var offer)) continue;
                if (_contactClipboardLifecycles.GetValueOrDefault(offerId)?.IsHistory == true) continue;
                _contactClipboardOfferStatus[offerId] = Loc.T("ContactSecurity_Unavailable");
                _contactClipboardOfferRows[offerId] = ToContactOfferViewModel(offer);
            }
            LoadAllContactOffers();
        });
    }

    /// <summary>
    /// Marks an offer's storage as unavailable. It does nothing if isCurrent reports a stale
    /// context, the offer is unknown or its format is unsupported. It also does nothing if the
    /// offer is in the "apply_unknown" state and is not ack-only.
    /// </summary>
    private void SetContactClipboardStorageUnavailable(string offerId, Func<bool> isCurrent)
    {
        var existingLifecycle = _contactClipboardLifecycles.GetValueOrDefault(offerId);
        var ackOnly = existingLifecycle?.AckOnly == true || _contactClipboardOfferAckOnly.GetValueOrDefault(offerId);
        if (!isCurrent()
            || !_contactClipboardOffers.TryGetValue(offerId, out var offer)
            || !VellaTor.Core.Crypto.ContactClipboardOfferHeader.IsSupportedFormat(offer.Format)
            || (offer.State == "apply_unknown" && !ackOnly))
            return;
        // An authoritative safety status on a non-ack-only offer is kept, unless the offer is
        // already marked unavailable, so a repeat call still goes through.
        if (_contactClipboardAuthoritativeSafetyStatus.Contains(offerId) && !ackOnly
            && !_contactClipboardStorageUnavailableOffers.Contains(offerId)) return;
        // Setting TextKey lets RelocalizeContactClipboardStorageStatus regenerate the unavailable
        // text later, and clearing AckOnly and CanAccept removes the accept and archive actions
        // from the row.
        if (existingLifecycle is not null)
            _contactClipboardLifecycles[offerId] = existingLifecycle with
            {
                AckOnly = false,
                CanAccept = false,
                TextKey = "ContactSecurity_Unavailable"
            };
        var rowId = ContactClipboardRowId.ForOffer(offerId);
        // The history row is recreated with every field copied except the details text, its
        // localization key and the acknowledgement-retry flag.
        if (_contactClipboardIncomingHistoryRows.TryGetValue(rowId, out var row))
            _contactClipboardIncomingHistoryRows[row.Id] = new TransferViewModel
            {
                Id = row.Id,
                Direction = row.Direction,
                ContentKind = row.ContentKind,
                FileName = row.FileName,
                DeviceName = row.DeviceName,
                ClipboardEncrypted = row.ClipboardEncrypted,
                ClipboardContentType = row.ClipboardContentType,
                SizeBytes = row.SizeBytes,
                SizeText = row.SizeText,
                CreatedAtUtc = row.CreatedAtUtc,
                TimeAgo = row.TimeAgo,
                Status = row.Status,
                DetailsText = Loc.T("ContactSecurity_Unavailable"),
                DetailsLocalizationKey = "ContactSecurity_Unavailable",
                CanRetryContactClipboardAcknowledgement = false
            };
        // The id is taken out of the authoritative set around the status call and put back
        // afterwards, so the set contains it once the unavailable text is in place.
        _contactClipboardAuthoritativeSafetyStatus.Remove(offerId);
        SetContactClipboardOfferStatus(offerId, Loc.T("ContactSecurity_Unavailable"), false, isCurrent);
        _contactClipboardAuthoritativeSafetyStatus.Add(offerId);
        _contactClipboardStorageUnavailableOffers.Add(offerId);
        // The projection is published only if the context is still current after the updates
        // above.
        if (isCurrent()) PublishTransferProjection(CaptureTransferContext());
    }

    /// <summary>
    /// The stored label is used only when the account binding is still live, the incoming owner
    /// matches the current context and the label's recorded sender equals the offer's parsed
    /// sender. In every other case an empty label is passed on as the contact user id.
    /// </summary>
    private ViewModels.ContactOfferViewModel ToContactOfferViewModel(ContactClipboardOfferDto offer)
    {
        string label = string.Empty;
        var binding = Volatile.Read(ref _accountParticipantBinding);
        if (binding is not null && ParticipantBindingLifetimeCurrent(binding)
            && _contactClipboardIncomingOwner is { } owner)
        {
            // The server URL is trimmed and stripped of trailing slashes before resolving, so it
            // compares like the value captured in the owner's context.
            var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
            if (owner.Matches(new TransferOperationContext(serverUrl, _verifiedUserId, _deviceId ?? string.Empty,
                    _accountGeneration.Capture())) && _contactClipboardOfferLabels.TryGetValue(
                    offer.OfferId, out var labeled) && labeled.Item1 == offer.ParsedSenderId)
                label = labeled.Item2;
        }
        return BuildContactClipboardOfferRow(offer, label);
    }

    private ViewModels.ContactOfferViewModel BuildContactClipboardOfferRow(
        ContactClipboardOfferDto offer, string? contactUserId)
    {
        // Display name fallback order: the looked-up name, then the contact user id, then the
        // localized "sender unavailable" text.
        var senderDisplayName = LookupContactClipboardDisplayName(offer.ParsedSenderId, contactUserId);
        if (string.IsNullOrWhiteSpace(senderDisplayName))
            senderDisplayName = string.IsNullOrWhiteSpace(contactUserId)
                ? Loc.T("ContactClipboard_SenderUnavailable")
                : contactUserId!;
        var id = offer.OfferId;
        var status = _contactClipboardOfferStatus.TryGetValue(id, out var text) ? text : string.Empty;
        // A missing accept entry counts as allowed, while a missing ack-only entry counts as not
        // ack-only.
        var canAccept = !_contactClipboardOfferCanAccept.TryGetValue(id, out var value) || value;
        var ackOnly = _contactClipboardOfferAckOnly.TryGetValue(id, out var retryOnly) && retryOnly;
        var lifecycle = _contactClipboardLifecycles.GetValueOrDefault(id);
        // A sender who is a known inactive contact puts the row into preparation recovery, which
        // suppresses both the decision state and accepting.
        var preparationRecovery = !ackOnly && HasKnownInactiveClipboardContact(offer.ParsedSenderId);
        var row = new ViewModels.ContactOfferViewModel
        {
            Id = id,
            FileName = Loc.T("Transfers_Type_Clipboard"),
            SenderDisplayName = senderDisplayName,
            SizeText = LauncherHelpers.FormatSize(ContactClipboardContentBytes(offer.Format, offer.BundleLength)),
            ExpiresAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(lifecycle?.DeadlineUnixMs ?? (long)offer.ExpiresAtUnixMs)
                .ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            ExpiresText = ContactOfferPresentation.FormatExpiry(
                DateTimeOffset.FromUnixTimeMilliseconds((long)offer.ExpiresAtUnixMs)
                    .ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                DateTimeOffset.FromUnixTimeMilliseconds(ContactClipboardNowUnixMs())),
            ContentKind = TransferContentKind.Clipboard,
            ClipboardContentType = ContactClipboardOfferContentType(offer.Format),
            SizeBytes = offer.BundleLength,
            ContentHash = offer.EnvelopeDigest,
            SenderUserId = contactUserId,
            SenderEmail = LookupContactEmail(contactUserId),
            SenderIsKnownContact = IsKnownContact(contactUserId),
            IsBusy = _contactClipboardOfferActions.Contains(id),
            IsAwaitingDecision = !preparationRecovery
                && lifecycle?.Phase == ContactClipboardPresentationPhase.Decision,
            CanArchive = ackOnly && lifecycle?.Phase == ContactClipboardPresentationPhase.Acknowledgement,
            DecisionDeadlineUnixMs = lifecycle?.DeadlineUnixMs,
            CreatedText = DateTimeOffset.FromUnixTimeMilliseconds((long)offer.CreatedAtUnixMs).ToLocalTime()
                .ToString("g", System.Globalization.CultureInfo.CurrentCulture),
            IsAcknowledgementRetry = ackOnly,
            IsPreparationRecovery = lifecycle?.Phase == ContactClipboardPresentationPhase.Recovery,
            CanAccept = !preparationRecovery && canAccept && (lifecycle?.CanAccept ?? false)
                && !ackOnly && offer.State is not ("apply_unknown" or "invalidated_key"),
            StatusText = status
        };
        return row;
    }

    private void LoadAllContactOffers()
    {
        var context = CaptureTransferContext();
        // Clipboard rows are shown only for the owner that matches the current context, so rows
        // from another account or server are hidden.
        var activeClipboardRows = _contactClipboardIncomingOwner is { } owner && owner.Matches(context)
            ? _contactClipboardOfferRows.Values
            : Enumerable.Empty<ViewModels.ContactOfferViewModel>();
        var rows = _contactOffers.Concat(activeClipboardRows)
            .Concat(PendingContactBatchOfferCards(context)).ToList();
        _transfersView!.LoadContactOffers(rows);
        if (!FeatureFlags.AttentionModel) return;
        // Action ids come from batch rows that offer any action and either have no remote id or
        // have not been decided yet.
        var contactActionIds = _transferProjectionOwner is { } projectionOwner && projectionOwner.Matches(context)
            ? _transferViewModels
                .Where(row => (row.CanAcceptContactBatch || row.CanDeclineContactBatch || row.CanReviewBatchSecurity)
                    && (row.BatchRemoteId is not { } remote || !_contactBatchDecided.Contains(remote)))
                .Select(row => row.Id)
            : Enumerable.Empty<string>();
        // The transfers route is flagged for attention by offers awaiting a decision plus those
        // batch action ids.
        _attention.SetActionRequired(TransfersRoute,
            rows.Where(offer => offer.IsAwaitingDecision).Select(offer => offer.Id)
                .Concat(contactActionIds));
    }

    /// <summary>
    /// Converts pending batch transfers into offer cards. A missing size becomes 0, and a failed
    /// batch is shown as an acknowledgement retry.
    /// </summary>
    private System.Collections.Generic.IEnumerable<ViewModels.ContactOfferViewModel> PendingContactBatchOfferCards(
        TransferOperationContext context)
        => _transferProjectionOwner is { } owner && owner.Matches(context)
            ? _transferViewModels.Where(IsPendingContactBatchOffer).Select(row => new ViewModels.ContactOfferViewModel
            {
                Id = row.Id,
                FileName = row.FileName,
                SenderDisplayName = row.DeviceName,
                SizeText = row.SizeText,
                SizeBytes = row.SizeBytes ?? 0,
                ContentKind = TransferContentKind.File,
                ContentHash = row.BatchRootDonationHash,
                CanAccept = row.CanAcceptContactBatch,
                CanDecline = row.CanDeclineContactBatch,
                CanArchive = row.CanArchiveContactBatch,
                CreatedText = row.TimeAgo,
                StatusText = row.Status,
                IsAcknowledgementRetry = row.BatchStatus == TransferActivityStatus.Failed
            })
            : Enumerable.Empty<ViewModels.ContactOfferViewModel>();

    /// <summary>
    /// A batch counts as pending only if it can be both accepted and declined and has an undecided
    /// remote id. Rows with no remote id are excluded here, unlike in the attention ids.
    /// </summary>
    private bool IsPendingContactBatchOffer(TransferViewModel row)
        => row.CanAcceptContactBatch && row.CanDeclineContactBatch
            && row.BatchRemoteId is { } remote && !_contactBatchDecided.Contains(remote);

    /// <summary>
    /// The caller's failure text is kept when identity confirmation is needed or something was
    /// already persisted or written natively. Otherwise the error code is mapped using canAccept
    /// and the offer's current state, which is null if the offer is gone.
    /// </summary>
    private string RefusedAcceptTextAfterRefresh(string offerId,
        ContactClipboardApplyOutcome outcome, string failureText, bool canAccept)
    {
        if (outcome.Status == ContactClipboardApplyStatus.NeedsIdentityConfirmation
            || outcome.AppliedPersisted || outcome.NativeWritePerformed)
            return failureText;
        return ContactClipboardUiText.AcceptError(outcome.ErrorCode, canAccept,
            _contactClipboardOffers.TryGetValue(offerId, out var offer) ? offer.State : null);
    }
}
