using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

internal static partial class ContactBatchReceiver
{
    private sealed partial class Session
    {
        /// <summary>
        /// One receive of a contact batch under its lease: verify the metadata, plan or merge the
        /// local record, claim the batch when the user accepted it, then reconcile, download,
        /// publish, promote and acknowledge, saving the record after every step. A refused lease
        /// reads as busy, an account change as account_context_changed, and a protocol or I/O
        /// failure keeps what was saved and reports its code.
        /// </summary>
        internal async Task<ContactBatchReceiveResult> RunAsync()
        {
            ReceivedContactBatchRecord? record = null;
            try
            {
                await Current();
                IDisposable? acquired = null;
                Mutate(() => acquired = batches.TryLease(context, manifest.BatchId));
                using IDisposable? lease = acquired;
                if (lease is null)
                {
                    return new ContactBatchReceiveResult(null, "batch_receiver_busy");
                }
                RequireOwner(client, context, manifest);

                // An accepted offer pins the sender key on this first use; a resumed batch only
                // trusts the key pinned when it was accepted.
                ManualContactBatchReceivedBatch metadata = await client.ReceiveMetadataAsync(
                    control,
                    manifest,
                    explicitAccept ? SenderTrust.FirstUsePin : SenderTrust.PinnedOnly,
                    ct).ConfigureAwait(false);
                await Current();
                ReceivedContactBatchRecord? previous = batches.Load(context, manifest.BatchId);
                _record = previous is null ? Plan(metadata) : Merge(previous, metadata);
                record = _record;
                Save();

                if (_record.Manifest.Claim is null)
                {
                    // Only the user's accept claims a batch; a poll never claims on its own.
                    if (!explicitAccept)
                    {
                        return new ContactBatchReceiveResult(_record, "batch_claim_required");
                    }
                    // The attempt id was saved with the plan, so a claim retried after a crash
                    // reuses it instead of claiming twice.
                    ManualContactBatchClaimResult claim = await client.ClaimAsync(
                        control,
                        _record.Manifest,
                        _record.ClaimAttemptId ?? Guid.NewGuid().ToString("N"),
                        ct).ConfigureAwait(false);
                    await Current();
                    ManualContactBatchManifest claimed = await client.GetManifestAsync(
                        control,
                        _record.Manifest.BatchId,
                        ct).ConfigureAwait(false);
                    await Current();
                    ValidateRevision(_record.Manifest, claimed);
                    _record = _record with
                    {
                        Manifest = claimed.Claim is null ? claimed with { Claim = claim } : claimed,
                        PendingClaim = claim.Claim,
                    };
                    record = _record;
                    Save();
                }

                // Order matters: stores are reconciled and an interrupted folder move is recovered
                // before any slot is downloaded, so a crash between the move and the save is not
                // mistaken for missing files.
                await Reconcile();
                RecoverPublication();
                foreach (ManualContactBatchSlot slot in _record.Manifest.Slots)
                {
                    await ReceiveSlot(slot);
                }
                await PublishFolder();
                await Promote();
                Refresh();
                Save();
                await Acknowledge();
                Refresh();
                Save();
                record = _record;
                await Observe();
                return new ContactBatchReceiveResult(_record);
            }
            catch (ContextChanged)
            {
                return new ContactBatchReceiveResult(record, "account_context_changed");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception) when (
                exception is IOException
                    or InvalidDataException
                    or JsonException
                    or UnauthorizedAccessException
                    or CryptographicException
                    or ManualTransferE2eException
                    or ManualTransferE2eHttpException
                    or HttpRequestException)
            {
                return new ContactBatchReceiveResult(
                    _record ?? record,
                    exception is ManualTransferE2eException protocol
                        ? protocol.Code
                        : "batch_receive_retry_pending");
            }
        }
    }
}
