using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Storage;
using VellaTor.Server;

/// <summary>
/// Relay bookkeeping the browse and quota handlers share: the durable reservation store, the
/// relay's stored-byte total and the pruning of expired browse relays.
/// </summary>
internal partial class Program
{
    /// <summary>The durable upload reservation store over the metadata database; the start sets it.</summary>
    internal static DurableUploadReservationStore durableUploadReservationStore = null!;

    /// <summary>The outcome-episode store over the metadata database; the start sets it.</summary>
    internal static VellaTor.Server.Diagnostics.OperationOutcomeStore operationOutcomeStore = null!;

    /// <summary>The monitor that records outcome reports and marks silent episodes; the start sets it.</summary>
    internal static VellaTor.Server.Diagnostics.OperationOutcomeMonitor operationOutcomeMonitor = null!;

    /// <summary>
    /// The bytes the relay holds for delivery: staged payloads, deduplicated by stored object and
    /// with their live sidecars (see <see cref="GetStagedBlobStats"/>).
    /// </summary>
    internal static long GetStoredBytes(string dbPath) => GetStagedBlobStats(dbPath).StagedBytes;

    /// <summary>
    /// The committed bytes a durable upload admission counts before its own hold: what the relay
    /// already stores (<see cref="GetStoredBytes"/>).
    /// </summary>
    internal static long GetCommittedUploadBytes(string dbPath) => GetStoredBytes(dbPath);

    /// <summary>The same total as <see cref="GetStoredBytes"/>, under the name the storage probe uses.</summary>
    internal static long ReadStorageUsage(string dbPath) => GetStoredBytes(dbPath);

    /// <summary>
    /// Drops browse relays whose deadline passed. A relay whose file is still being uploaded or
    /// cleaned up is left for a later pass. Its file ("browse_" + id, held as a
    /// <c>browse-payload</c> named payload) is deleted under the reservation fence, and the hold
    /// is released only once the object is verified gone; a failed cleanup keeps the hold for the
    /// maintenance sweep. The relay's staged-cap reservation is given back either way.
    /// </summary>
    internal static async Task<int> PruneExpiredBrowseRequestsAsync(
        ConcurrentDictionary<string, BrowseRelayRequest> browseRequests,
        IBlobStorage blobStorage,
        DurableUploadReservationStore reservationStore,
        ILogger logger)
    {
        var nowUtc = DateTimeOffset.UtcNow;
        var pruned = 0;
        foreach (var (id, browseRequest) in browseRequests)
        {
            bool hasBlob;
            StagedCapReservation? capacity;
            lock (browseRequest)
            {
                if (browseRequest.ExpiresAtUtc > nowUtc || browseRequest.FileUploadInProgress || browseRequest.CleanupInProgress)
                    continue;
                browseRequest.CleanupInProgress = true;
                hasBlob = browseRequest.HasBlob;
                capacity = browseRequest.PayloadCapacityReservation;
                browseRequest.PayloadCapacityReservation = null;
            }

            try
            {
                if (hasBlob)
                    await DeleteBrowseBlobAsync("browse_" + id, blobStorage, reservationStore, logger);
            }
            finally
            {
                capacity?.Dispose();
                if (browseRequests.TryRemove(new KeyValuePair<string, BrowseRelayRequest>(id, browseRequest)))
                    pruned++;
            }
        }
        return pruned;
    }

    private static async Task DeleteBrowseBlobAsync(
        string blobName,
        IBlobStorage blobStorage,
        DurableUploadReservationStore reservationStore,
        ILogger logger)
    {
        try
        {
            var disposition = await reservationStore.TryBeginNamedPayloadBlobCleanupAsync(blobName);
            if (disposition is not (DurableNamedPayloadBlobCleanupDisposition.CleanupPending
                or DurableNamedPayloadBlobCleanupDisposition.AlreadyCleanupPending
                or DurableNamedPayloadBlobCleanupDisposition.Unreferenced))
            {
                logger.LogInformation("Expired browse payload cleanup deferred blob={BlobName} disposition={Disposition}", blobName, disposition);
                return;
            }

            await blobStorage.DeleteIfExistsAsync(blobName);
            if (await blobStorage.ExistsAsync(blobName))
            {
                logger.LogWarning("Expired browse payload still exists after delete blob={BlobName}; hold retained", blobName);
                return;
            }
            await reservationStore.ReleaseNamedPayloadBlobAfterVerifiedCleanupAsync(blobName);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Expired browse payload cleanup could not be verified blob={BlobName}", blobName);
            Telemetry.CaptureNotice(
                $"Expired browse payload cleanup deferred ({ex.GetType().Name}: {ex.Message}); the maintenance sweep retries it.",
                "server-browse", "browse-payload-cleanup-deferred");
        }
    }
}
