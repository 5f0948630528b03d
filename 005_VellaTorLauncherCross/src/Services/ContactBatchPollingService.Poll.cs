using System.Net.Http;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

internal sealed partial class ContactBatchPollingService
{
    private const int OfferPageLimit = 20;
    private const int OfferPageMaximum = 10;

    /// <summary>
    /// One sweep of this account's contact batches: every offer page is read, offered batches are
    /// verified and handed to the host as the new offer snapshot, accepted batches this device
    /// already planned are resumed, and one page of batch history is reconciled. With an expected
    /// context the sweep runs only for that account. True when the sweep ran to its end for a
    /// current account; false when no session was captured or the account moved.
    /// </summary>
    internal async Task<bool> PollOnceAsync(CancellationToken ct, TransferOperationContext? expected = null)
    {
        await _pollGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var session = await _capture(ct).ConfigureAwait(false);
            if (session is null
                || (expected is { } wanted && !session.Context.Matches(wanted))
                || !await session.Current(ct).ConfigureAwait(false))
            {
                return false;
            }
            _pollNumber++;
            // A new account starts with no offers, no history position and no strike counts from
            // the account before it.
            if (_snapshotContext is not { } previous || !previous.Matches(session.Context))
            {
                _snapshotContext = session.Context;
                _snapshot = Array.Empty<ContactBatchIncoming>();
                _historyCursor = null;
                _historyNextCheck.Clear();
                _busyStrikes.Clear();
            }

            // The relay lists offers only to a device that registered its receiver capability (as
            // the receiver's acknowledgement does before each ack).
            await session.Client.RegisterCapabilityAsync(session.Control, ct).ConfigureAwait(false);
            var offers = new List<ContactBatchIncoming>();
            string? cursor = null;
            for (int page = 0; page < OfferPageMaximum; page++)
            {
                var listed = await ContactBatchReceiver.RequestJsonAsync<ManualContactBatchOfferPage>(
                    session.Control,
                    session.Client.BaseUrl,
                    HttpMethod.Get,
                    "/offers?limit=" + OfferPageLimit +
                    (cursor is null ? string.Empty : "&cursor=" + Uri.EscapeDataString(cursor)),
                    null,
                    ct).ConfigureAwait(false);
                if (!await session.Current(ct).ConfigureAwait(false)) { return false; }
                foreach (var summary in listed.Batches)
                {
                    if (!await session.Current(ct).ConfigureAwait(false)) { return false; }
                    await PollOfferAsync(session, summary, offers, ct).ConfigureAwait(false);
                }
                cursor = listed.NextCursor;
                if (cursor is null) { break; }
            }

            if (!await session.Current(ct).ConfigureAwait(false)) { return false; }
            _snapshot = offers;
            await _offers(session.Context, offers).ConfigureAwait(false);
            await ReconcileHistoryAsync(session, ct).ConfigureAwait(false);
            // A sweep that got this far clears the poll and offer episodes, so a later failure of
            // either is reported again.
            ClearPollEpisodes();
            return await session.Current(ct).ConfigureAwait(false);
        }
        finally
        {
            _pollGate.Release();
        }
    }

    /// <summary>
    /// An offered batch is verified and added to the offers; an accepted batch with a local
    /// record is received on from where it stopped. Terminal batches are left to the history
    /// reconciliation. A failing offer is reported under the offer code and left out, so one bad
    /// batch does not hide the others.
    /// </summary>
    private async Task PollOfferAsync(
        ContactBatchReceiveSession session,
        ManualContactBatchOfferSummary summary,
        List<ContactBatchIncoming> offers,
        CancellationToken ct)
    {
        if (summary.Status is not ("offered" or "accepted"))
        {
            return;
        }
        try
        {
            var manifest = await session.Client.GetManifestAsync(session.Control, summary.BatchId, ct)
                .ConfigureAwait(false);
            if (!await session.Current(ct).ConfigureAwait(false)
                || !string.Equals(manifest.BatchId, summary.BatchId, StringComparison.Ordinal))
            {
                return;
            }
            var sender = session.SenderLabel(manifest.Selection.SenderAccount);
            if (summary.Status == "accepted")
            {
                // Only a batch this device planned is resumed; one accepted elsewhere is not ours
                // to download.
                if (_batches.Load(session.Context, summary.BatchId) is null) { return; }
                var result = await Receive(session, manifest, sender, false, ct).ConfigureAwait(false);
                if (result.Error is not null) { NoteStatusFailure(summary.BatchId, result.Error); }
                else { _busyStrikes.Remove(summary.BatchId); }
                return;
            }
            var verified = await session.Client.ReceiveMetadataAsync(
                session.Control, manifest, SenderTrust.Offer, ct, poll: true).ConfigureAwait(false);
            if (!await session.Current(ct).ConfigureAwait(false)) { return; }
            offers.Add(new ContactBatchIncoming(
                verified,
                summary,
                sender,
                summary.RefusalCode,
                manifest.Selection.SenderAccount));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception error) when (IsPollFailure(error))
        {
            Report("contact-batch-offer-retry-pending", error, transport: true, cause: DescribeCause(error));
        }
    }
}
