/*
 * Runs one maintenance pass over clipboard offers and returns counts of what it did. It first
 * advances offer states, then claims up to 100 due payload deletions. For each claimed deletion it
 * aborts any staged write, deletes the blob, confirms the blob is gone, and marks the deletion
 * completed or failed. Expired tombstones are purged last.
 */
using Microsoft.Extensions.Logging;
using VellaTor.Core.Storage;

namespace VellaTor.Server.ContactClipboard;

/// <summary>
/// When a result is returned, DeleteAttempts always equals DeletedPayloads plus
/// FailedPayloadDeletes, because each claimed obligation either increments one of those counters or
/// aborts the sweep with an exception.
/// </summary>
internal sealed record ContactClipboardMaintenanceResult(
    int StateTransitions,
    int DeleteAttempts,
    int DeletedPayloads,
    int FailedPayloadDeletes,
    int DeletedTombstones);

internal static class ContactClipboardOfferMaintenance
{
    public static async Task<ContactClipboardMaintenanceResult> SweepAsync(
        string dbPath,
        IBlobStorage blobStorage,
        DateTimeOffset nowUtc,
        ILogger? logger = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(blobStorage);
        // This check runs before any database call, so a non-staged store fails the whole sweep
        // even if no obligation has a session id.
        if (blobStorage is not IStagedBlobStorage stagedBlobStorage)
            throw new InvalidOperationException(
                "Contact Clipboard requires staged blob storage.");

        var transitions = await ContactClipboardOfferStore.SweepStateAsync(
            dbPath,
            nowUtc,
            cancellationToken);
        // The take of 100 caps the work done per sweep; further due deletions are left for later
        // sweeps.
        var obligations = await ContactClipboardOfferStore.ClaimDueDeletionsAsync(
            dbPath,
            nowUtc,
            take: 100,
            cancellationToken);
        int deleted = 0, failed = 0;
        foreach (var obligation in obligations)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // A staged write is aborted only when the obligation has a session id; the blob is
                // deleted either way.
                if (!string.IsNullOrWhiteSpace(obligation.StorageSessionId))
                {
                    await stagedBlobStorage.AbortStagedWriteAsync(
                        obligation.BlobName,
                        obligation.StorageSessionId,
                        cancellationToken);
                }
                await blobStorage.DeleteIfExistsAsync(
                    obligation.BlobName,
                    cancellationToken);
                // The re-check sends a blob that survives the delete call into the failure path
                // instead of recording it as deleted.
                if (await blobStorage.ExistsAsync(obligation.BlobName, cancellationToken))
                    throw new IOException(
                        "Contact Clipboard payload still exists after deletion.");
                // Completion is recorded only after the blob is confirmed absent.
                await ContactClipboardOfferStore.CompleteDeletionAsync(
                    dbPath,
                    obligation,
                    nowUtc,
                    cancellationToken);
                deleted += 1;
            }
            catch (OperationCanceledException)
                when (cancellationToken.IsCancellationRequested)
            {
                // Cancellation from this sweep's token propagates without recording a failure; an
                // OperationCanceledException raised without that token being cancelled falls to
                // the general handler and counts as a failure.
                throw;
            }
            catch (Exception exception)
            {
                failed += 1;
                // If recording the failure throws, the exception escapes and ends the sweep.
                await ContactClipboardOfferStore.FailDeletionAsync(
                    dbPath,
                    obligation,
                    nowUtc,
                    cancellationToken);
                // AttemptCount is logged as held by the claimed obligation.
                logger?.LogWarning(
                    exception,
                    "Contact Clipboard payload deletion failed offerId={OfferId} attempt={Attempt}",
                    obligation.OfferId,
                    obligation.AttemptCount);
            }
        }

        var tombstonesDeleted =
            await ContactClipboardOfferStore.DeleteExpiredTombstonesAsync(
                dbPath,
                nowUtc,
                cancellationToken);
        return new ContactClipboardMaintenanceResult(
            transitions,
            obligations.Count,
            deleted,
            failed,
            tombstonesDeleted);
    }
}
