/*
 * Records that blobs are deleted in the server database, and measures how many bytes an upload
 * session still takes up in blob storage. Marking first tries one immediate transaction that holds
 * the upload reservation gate. If that fails, it marks each blob on its own and counts the blobs
 * that failed. Measuring lists the objects under the session's prefix, then adds blobs from the
 * session's delete index that the listing missed.
 */
using System.Data.Common;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Data;
using VellaTor.Core.Storage;
using VellaTor.Server.ContactClipboard;
using VellaTor.Server.Transfers;

using Core = VellaTor.Core;

internal partial class Program
{
    /// <summary>
    /// Marks the staged-blob physical sidecars and relay payloads of the
    /// given blobs as verified-deleted in one gated transaction. When the
    /// transactional pass fails, every blob is marked separately instead
    /// and the number of blobs that could not be marked is returned.
    /// </summary>
    private static async Task<int> MarkBlobsVerifiedDeletedAsync(
        IReadOnlyList<string> blobNames,
        string dbPath,
        CancellationToken cancellationToken)
    {
        // With no names or no database there is nothing to mark, so no failures are reported.
        if (blobNames.Count == 0 || !HasServerDb(dbPath)) return 0;

        bool transactionFailed = false;
        try
        {
            await using var db = ServerDb.Create(dbPath);
            await db.OpenAsync(cancellationToken);
            // For SQLite, BeginTransaction(false) starts a non-deferred transaction, which takes
            // the write lock at once instead of on the first update.
            await using DbTransaction tx = db is SqliteConnection sqlite
                ? sqlite.BeginTransaction(false)
                : await db.BeginTransactionAsync(cancellationToken);

            // The gate is taken before any update, so these marks run one at a time with other
            // holders of the same gate.
            await DurableUploadReservationStore.AcquireGateInTransactionAsync(
                db, tx, cancellationToken);

            var now = DateTimeOffset.UtcNow;
            var nowText = now.UtcDateTime.ToString("O");
            foreach (var blobName in blobNames)
            {
                await using (var cmd = db.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // COALESCE keeps an existing deletion time, so marking a blob again leaves its
                    // first timestamp in place.
                    cmd.CommandText = "UPDATE staged_blob_physical_sidecars\nSET deleted_at_utc = COALESCE(deleted_at_utc, @now)\nWHERE blob_name = @blob_name;";
                    cmd.AddParam("@blob_name", blobName);
                    cmd.AddParam("@now", nowText);
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }

                await RelayPayloadDeletionStore.MarkVerifiedDeletedAsync(
                    db,
                    tx,
                    blobName,
                    now,
                    cancellationToken);
            }

            // Nothing is kept unless every blob succeeded; an exception before this point drops
            // the whole transaction.
            await tx.CommitAsync(cancellationToken);
            return 0;
        }
        catch (Exception)
        {
            // Any exception, cancellation included, sends every blob to the per-blob path below.
            transactionFailed = true;
        }

        if (!transactionFailed) return 0;

        int failures = 0;
        // Each blob counts at most one failure; if the sidecar mark throws, its relay payload is
        // not tried.
        foreach (var blobName in blobNames)
        {
            try
            {
                await MarkStagedSidecarDeletedAsync(dbPath, blobName, cancellationToken);
                await RelayPayloadDeletionStore.MarkVerifiedDeletedAsync(dbPath, blobName, cancellationToken);
            }
            catch
            {
                failures++;
            }
        }

        return failures;
    }

    /// <summary>
    /// Upload-session sum of live shard object sizes, for the session
    /// resume reject gate, together with the number of blobs in the
    /// session's delete index. Returns null when the delete index of the
    /// operation belongs to another session.
    /// </summary>
    private static async Task<(long, int)?> MeasureUploadSessionFootprintAsync(
        UploadSessionRecord session,
        IBlobStorage blobStorage,
        string dbPath)
    {
        var prefix = ".upload-sessions/" + session.SessionId + "/";
        var sizes = new Dictionary<string, long>(StringComparer.Ordinal);

        // Only under the Testing environment can these variables force a failure or add a delay.
        if (string.Equals(Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"), "Testing", StringComparison.Ordinal)
            && string.Equals(Environment.GetEnvironmentVariable("VELLATOR_TEST_UPLOAD_SESSION_MEASURE_FAIL"), "1", StringComparison.Ordinal))
        {
            throw new IOException("Test-injected upload-session footprint measurement failure.");
        }

        if (string.Equals(Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"), "Testing", StringComparison.Ordinal)
            && int.TryParse(Environment.GetEnvironmentVariable("VELLATOR_TEST_UPLOAD_SESSION_MEASURE_DELAY_MS"), out var delayMs)
            && delayMs > 0)
        {
            await Task.Delay(delayMs);
        }

        var listed = await blobStorage.ListAsync(prefix, CancellationToken.None);
        foreach (var descriptor in listed)
        {
            // Sizes are keyed by blob name and negative lengths count as zero.
            sizes[descriptor.BlobName] = Math.Max(0L, descriptor.LengthBytes);
        }

        var deleteIndex = await LoadUploadSessionDeleteIndexAsync(
            dbPath,
            session.OperationId,
            CancellationToken.None);
        // An index kept for another session makes the result null instead of a mixed measurement.
        if (deleteIndex.HasValue
            && !string.Equals(deleteIndex.Value.Item1, session.SessionId, StringComparison.Ordinal))
        {
            return null;
        }

        // Blobs already listed are not looked up again, and blobs with no descriptor add nothing.
        foreach (var blobName in deleteIndex?.Item2 ?? new List<string>())
        {
            if (sizes.ContainsKey(blobName)) continue;

            var descriptor = await blobStorage.GetDescriptorAsync(blobName, CancellationToken.None);
            if (descriptor is not null)
            {
                sizes[descriptor.BlobName] = Math.Max(0L, descriptor.LengthBytes);
            }
        }

        // Example: listing a=10 and b=5, with index [b, c] where c=7, gives 22 bytes, because b is
        // counted once.
        long totalBytes = 0L;
        foreach (var length in sizes.Values)
        {
            totalBytes = SaturatingAdd(totalBytes, length);
        }

        // The count covers every index entry, including ones with no stored descriptor, so the
        // example above gives 2.
        int indexedCount = deleteIndex.HasValue ? deleteIndex.Value.Item2.Count() : 0;
        return (totalBytes, indexedCount);
    }
}
