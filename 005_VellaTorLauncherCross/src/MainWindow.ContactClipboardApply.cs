/*
 * Applies an incoming contact clipboard offer and keeps the window's per-offer state consistent
 * while it runs. Each step checks an isCurrent delegate or the lifecycle, account generation and
 * transfer context, so work that has gone stale stops instead of writing. The offer id is added to
 * the applying set on the UI thread before a wait or write and removed in a finally block.
 * Activation must come before the bundle write, and the write before the accepted history is
 * saved.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Core.Crypto;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// All three checks must pass: the lifecycle and account generation, the offer's own action
    /// generation, and the transfer context. A newer action on the same offer makes an older
    /// action's generation stale.
    /// </summary>
    private bool IsCurrentContactClipboardAction(
        CancellationTokenSource lifecycle,
        long accountGeneration,
        string offerId,
        long actionGeneration,
        TransferOperationContext actionContext) =>
        IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration) &&
        _contactClipboardActionGeneration.IsCurrent(offerId, actionGeneration) &&
        IsCurrentTransferContext(actionContext);

    private async Task<ContactClipboardApplyOutcome> RetryContactClipboardAcknowledgementAsync(
        ContactClipboardOfferDto offer,
        CancellationTokenSource lifecycle,
        long accountGeneration,
        TransferOperationContext sourceContext,
        CancellationToken cancellationToken)
    {
        // The currency check and coordinator creation both run on the UI thread. A stale lifecycle
        // or context is raised as cancellation rather than returned as null.
        var coordinator = await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            if (!IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration) ||
                !IsCurrentTransferContext(sourceContext))
                throw new OperationCanceledException(cancellationToken);
            return await CreateContactClipboardCoordinatorAsync(
                cancellationToken,
                ContactSecurityReviewOrigin.Clipboard);
        });
        // A null coordinator is reported as an error, not as a cancellation, so callers can tell
        // the two apart.
        if (coordinator is null)
            throw new InvalidOperationException("Clipboard acknowledgement context is unavailable.");
        return await coordinator.RetryAcknowledgementAsync(offer, cancellationToken);
    }

    /// <summary>
    /// Waits until the window is active so that the clipboard write happens
    /// while the application owns the foreground.  The offer is marked as
    /// applying while activation is awaited and released if it never comes.
    /// </summary>
    private async Task<bool> ActivateContactClipboardApplyWindowAsync(
        string offerId,
        Func<bool> isCurrent,
        ulong deadlineUnixMs,
        CancellationToken cancellationToken)
    {
        // When the action is no longer current, nothing is marked, but the finally block still
        // runs its removals.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (!isCurrent())
                return;
            _contactClipboardApplyingOffers.Add(offerId);
            _contactClipboardAwaitingActivation.Add(offerId);
            SetContactClipboardOfferStatus(
                offerId,
                Loc.T("ContactClipboard_ClickToFinishCopying"),
                false,
                isCurrent);
        });

        bool activated = false;
        try
        {
            // Polls every 200 ms until the window is active, the deadline passes or the action
            // goes stale. For example, a deadline 1000 ms away gives about five polls. A cancelled
            // delay throws, and the finally block still clears both markers.
            while (isCurrent())
            {
                if (await Dispatcher.UIThread.InvokeAsync(() => IsActive))
                {
                    activated = true;
                    break;
                }
                if ((ulong)ContactClipboardNowUnixMs() >= deadlineUnixMs)
                    break;
                await Task.Delay(200, cancellationToken);
            }
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _contactClipboardAwaitingActivation.Remove(offerId);
                // After a successful activation the applying marker is left in place for the write
                // that follows. After a timeout or staleness it is released.
                if (!activated)
                    _contactClipboardApplyingOffers.Remove(offerId);
            });
        }
        return activated;
    }

    /// <summary>
    /// Writes the bundle to the clipboard and verifies it, keeping the offer
    /// marked as applying for the duration of the write.
    /// </summary>
    private async Task<uint?> ApplyContactClipboardBundleAsync(
        IClipboard clipboard,
        ClipboardBundle bundle,
        string offerId,
        CancellationTokenSource lifecycle,
        long accountGeneration,
        TransferOperationContext actionContext,
        Func<bool> isCurrent,
        CancellationToken cancellationToken)
    {
        // Cancellation and staleness are checked before the marker is added. Throwing here happens
        // outside the try, so no marker is left behind.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!isCurrent())
                throw new OperationCanceledException(cancellationToken);
            _contactClipboardApplyingOffers.Add(offerId);
        });
        try
        {
            // IsActive is passed as a delegate so the service can check whether the window still
            // has the foreground during verification.
            return await ClipboardSyncService.ApplyContactBundleAndVerifyWithFallbackAsync(
                clipboard,
                bundle,
                isCurrent,
                cancellationToken,
                () => IsActive);
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The marker is cleared only while the lifecycle, account generation and transfer
                // context are still current.
                if (IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration) &&
                    IsCurrentTransferContext(actionContext))
                    _contactClipboardApplyingOffers.Remove(offerId);
            });
        }
    }

    private bool PersistAcceptedContactHistoryRecord(
        Func<bool> isCurrent,
        TransferOperationContext context,
        Guid localId,
        ContactClipboardHistoryRecord acceptedHistory,
        ContactClipboardOfferDto accepted,
        ClipboardBundle bundle,
        CancellationToken cancellationToken)
    {
        // The history record is saved with its revision replaced by the accepted offer's revision
        // and stamped with the current time. A stale action returns false without saving.
        if (isCurrent())
            return _contactClipboardHistory.SaveAccepted(
                context,
                localId,
                acceptedHistory with {Revision = accepted.Revision},
                bundle,
                ContactClipboardNowUnixMs(),
                cancellationToken);
        return false;
    }

    /// <summary>
    /// Packs the try result and the journal entry into one tuple. The entry is meaningful only when
    /// the first item is true.
    /// </summary>
    private static (bool, ContactClipboardApplyJournalEntry) TryGetContactClipboardApplyJournal(
        ContactClipboardCoordinator coordinator,
        ContactClipboardOfferDto actionOffer)
    {
        ContactClipboardApplyJournalEntry entry;
        return (coordinator.TryGetApplyJournal(actionOffer, out entry), entry);
    }

    private void RefreshContactClipboardOfferRow(string offerId, Func<bool> isCurrent)
    {
        if (!isCurrent())
            return;
        // The row view model is rebuilt only for a known offer whose lifecycle is not marked as
        // history. The full offer list reloads whenever the action is current.
        if (_contactClipboardOffers.TryGetValue(offerId, out var offer) &&
            _contactClipboardLifecycles.GetValueOrDefault(offerId)?.IsHistory != true)
            _contactClipboardOfferRows[offerId] = ToContactOfferViewModel(offer);
        LoadAllContactOffers();
    }

    /// <summary>
    /// Captures the offer's state in one call: lifecycle projection, applying and archived flags,
    /// whether the sender is a known inactive contact, the accepted history record (present only
    /// when the incoming history row came from an accepted contact), and a display label that falls
    /// back to an empty stored label.
    /// </summary>
    private (ContactClipboardOfferDto,
             ContactClipboardLifecycleProjection?,
             bool,
             bool,
             bool,
             ContactClipboardHistoryRecord?,
             string)
        CaptureContactClipboardOfferSnapshot(ContactClipboardOfferDto offer) =>
        (offer,
         _contactClipboardLifecycles.GetValueOrDefault(offer.OfferId),
         _contactClipboardApplyingOffers.Contains(offer.OfferId),
         _contactClipboardArchivedLifetime.Contains(offer.OfferId),
         HasKnownInactiveClipboardContact(offer.ParsedSenderId),
         (_contactClipboardIncomingHistoryRows.GetValueOrDefault(
             ContactClipboardRowId.ForOffer(offer.OfferId))?.HistorySource as
             ClipboardHistorySource.AcceptedContact)?.Record,
         SafeContactClipboardLabel(
             LookupContactClipboardDisplayName(
                 offer.ParsedSenderId,
                 _contactClipboardOfferLabels.GetValueOrDefault(offer.OfferId).Item2 ?? string.Empty) ?? string.Empty,
             null));
}
