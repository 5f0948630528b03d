/*
 * Two sets of static database helpers for the server. The first sets a missing monetization
 * eligibility flag on user rows and counts how many it assigned. The second tracks where each sync
 * record's bytes sit inside a stored package file: every record id maps to a package row plus an
 * offset, length and transport hash, and there are methods to write, read, share and remove these
 * mappings. It also offers in-process locks, striped over a fixed set of semaphores, that callers
 * can hold per stored file name. Deletion has two steps: CanDeleteStoredBlobAsync checks for
 * staged uploads, then FinalizeDeletedStoredBlobAsync removes the package rows in one transaction.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.RateLimiting;
using FastRsync.Core;
using FastRsync.Diagnostics;
using FastRsync.Hash;
using FastRsync.Signature;
using Npgsql;
using VellaTor.Core;
using VellaTor.Core.Data;
using VellaTor.Core.Sync;

namespace VellaTor.Server;

internal static class MonetizationEligibilityStore
{
    /// <summary>
    /// Result of a backfill run: Assigned counts rows this run actually changed, and Eligible
    /// counts the subset set to eligible.
    /// </summary>
    internal readonly record struct BackfillSummary(int Assigned, int Eligible)
    {
        /// <summary>
        /// For example, 10 assigned and 7 eligible gives 3 excluded.
        /// </summary>
        public int Excluded => this.Assigned - this.Eligible;
    }

    /// <summary>
    /// Opens and disposes its own connection, then runs the connection-based overload below.
    /// </summary>
    internal static async Task<BackfillSummary> BackfillUnassignedAsync(
        string dbPath,
        bool salesLive,
        IReadOnlyList<string> salesLiveAllowlist,
        IReadOnlyList<string> salesLiveExclusionList)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        return await BackfillUnassignedAsync(connection, salesLive, salesLiveAllowlist, salesLiveExclusionList);
    }

    // The caller owns the connection.
    internal static async Task<BackfillSummary> BackfillUnassignedAsync(
        DbConnection connection,
        bool salesLive,
        IReadOnlyList<string> salesLiveAllowlist,
        IReadOnlyList<string> salesLiveExclusionList)
    {
        // All pending rows are read into memory first, so the reader is disposed before any UPDATE
        // runs on the same connection.
        var pending = new List<(string Id, string? Email)>();
        var select = connection.CreateCommand();
        select.CommandText = "SELECT id, email FROM users WHERE monetization_eligible IS NULL;";
        await using (var reader = await select.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                pending.Add((reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1)));
            }
        }

        var assigned = 0;
        var eligibleCount = 0;
        foreach (var (id, email) in pending)
        {
            // Eligibility comes from the sales-live flag, the two lists and the user's email,
            // which may be null.
            var eligible = MonetizationEligibility.ResolveLegacySeed(
                salesLive,
                salesLiveAllowlist,
                salesLiveExclusionList,
                email);

            var update = connection.CreateCommand();
            // Repeating the IS NULL test means a row that got a value after the SELECT is left
            // unchanged and affects zero rows.
            update.CommandText = "UPDATE users SET monetization_eligible = @eligible WHERE id = @id AND monetization_eligible IS NULL;";
            update.AddParam("@eligible", eligible ? 1 : 0);
            update.AddParam("@id", id);
            var rows = await update.ExecuteNonQueryAsync();
            // Only rows this run really changed are counted, so rows set in between are neither
            // assigned nor eligible.
            if (rows > 0)
            {
                assigned++;
                if (eligible)
                {
                    eligibleCount++;
                }
            }
        }

        return new BackfillSummary(assigned, eligibleCount);
    }
}

/// <summary>
/// One record's byte range inside a stored package file, with the package's total payload size and
/// the hash stored for that range.
/// </summary>
internal sealed record PackageSlice(
    string RecordId,
    string PackageId,
    string StoredFileName,
    long PackageSizeBytes,
    long OffsetBytes,
    long LengthBytes,
    string TransportHash);

internal static class PackageObjectStore
{
    /// <summary>
    /// Stripes bound the number of semaphores: distinct file names can share a stripe and block
    /// each other, but one name always maps to the same stripe.
    /// </summary>
    private const int LifecycleStripeCount = 256;
    private static readonly SemaphoreSlim[] LifecycleStripes = Enumerable.Range(0, LifecycleStripeCount)
        .Select(_ => new SemaphoreSlim(1, 1))
        .ToArray();

    /// <summary>
    /// Waits on the file's stripe; disposing the returned lease releases it.
    /// </summary>
    internal static async Task<IDisposable> AcquireLifecycleLeaseAsync(
        string storedFileName,
        CancellationToken cancellationToken = default)
    {
        var semaphore = GetLifecycleStripe(storedFileName);
        await semaphore.WaitAsync(cancellationToken);
        return new LifecycleLease(semaphore);
    }

    internal static async Task<IDisposable> AcquireLifecycleLeasesAsync(
        IEnumerable<string> storedFileNames,
        CancellationToken cancellationToken = default)
    {
        // Duplicate stripes are removed because SemaphoreSlim is not reentrant, so waiting twice
        // on one stripe would block forever. Ascending order gives every caller the same
        // acquisition order, which keeps two multi-file callers from deadlocking on each other.
        var semaphores = storedFileNames
            .Select(GetLifecycleStripeIndex)
            .Distinct()
            .OrderBy(index => index)
            .Select(index => LifecycleStripes[index])
            .ToArray();
        var acquired = new List<SemaphoreSlim>(semaphores.Length);
        try
        {
            foreach (var semaphore in semaphores)
            {
                await semaphore.WaitAsync(cancellationToken);
                acquired.Add(semaphore);
            }
            return new LifecycleLeases(acquired.ToArray());
        }
        catch
        {
            // If a wait is cancelled or fails, the stripes already taken are released in reverse
            // order before the exception propagates.
            for (var i = acquired.Count - 1; i >= 0; i--)
            {
                acquired[i].Release();
            }
            throw;
        }
    }

    private static SemaphoreSlim GetLifecycleStripe(string storedFileName)
    {
        return LifecycleStripes[GetLifecycleStripeIndex(storedFileName)];
    }

    private static int GetLifecycleStripeIndex(string storedFileName)
    {
        // The hash ignores case, so "A.pkg" and "a.pkg" share a stripe. The uint cast keeps the
        // index non-negative: a hash of -1 becomes 4294967295, and modulo 256 gives 255.
        var hashCode = StringComparer.OrdinalIgnoreCase.GetHashCode(storedFileName);
        return (int)((uint)hashCode % LifecycleStripeCount);
    }

    private sealed class LifecycleLease(SemaphoreSlim semaphore) : IDisposable
    {
        private SemaphoreSlim? _semaphore = semaphore;

        public void Dispose()
        {
            // Exchanging to null makes Dispose idempotent: a second call finds null and releases
            // nothing.
            Interlocked.Exchange(ref _semaphore, null)?.Release();
        }
    }

    private sealed class LifecycleLeases(SemaphoreSlim[] semaphores) : IDisposable
    {
        private SemaphoreSlim[]? _semaphores = semaphores;

        public void Dispose()
        {
            // Same idempotent pattern as the single lease, and releases run in reverse order of
            // acquisition.
            var semaphores = Interlocked.Exchange(ref _semaphores, null);
            if (semaphores is null)
            {
                return;
            }
            for (var i = semaphores.Length - 1; i >= 0; i--)
            {
                semaphores[i].Release();
            }
        }
    }

    /// <summary>
    /// Runs inside the caller's transaction, so the package row and its item rows commit or roll
    /// back together.
    /// </summary>
    internal static async Task UpsertAsync(
        DbConnection connection,
        DbTransaction transaction,
        string packageId,
        string folderId,
        string storedFileName,
        long payloadSizeBytes,
        IReadOnlyList<BatchCommitItem> items)
    {
        var packageCommand = connection.CreateCommand();
        packageCommand.Transaction = transaction;
        // On a conflicting package_id, every column except created_at_utc is overwritten, so the
        // first creation time is kept.
        packageCommand.CommandText = """
INSERT INTO sync_package_objects(
    package_id, folder_id, stored_file_name, payload_size_bytes, item_count, created_at_utc)
VALUES(
    @package_id, @folder_id, @stored_file_name, @payload_size_bytes, @item_count, @created_at_utc)
ON CONFLICT(package_id) DO UPDATE SET
    folder_id = excluded.folder_id,
    stored_file_name = excluded.stored_file_name,
    payload_size_bytes = excluded.payload_size_bytes,
    item_count = excluded.item_count;
""";
        packageCommand.AddParam("@package_id", packageId);
        packageCommand.AddParam("@folder_id", folderId);
        packageCommand.AddParam("@stored_file_name", storedFileName);
        packageCommand.AddParam("@payload_size_bytes", payloadSizeBytes);
        packageCommand.AddParam("@item_count", items.Count);
        // Timestamps are stored as round-trip ISO 8601 text.
        packageCommand.AddParam("@created_at_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
        await packageCommand.ExecuteNonQueryAsync();

        var itemCommand = connection.CreateCommand();
        itemCommand.Transaction = transaction;
        itemCommand.CommandText = """
INSERT INTO sync_package_items(record_id, package_id, offset_bytes, length_bytes, transport_hash)
VALUES(@record_id, @package_id, @offset_bytes, @length_bytes, @transport_hash)
ON CONFLICT(record_id) DO UPDATE SET
    package_id = excluded.package_id,
    offset_bytes = excluded.offset_bytes,
    length_bytes = excluded.length_bytes,
    transport_hash = excluded.transport_hash;
""";
        // The parameters are created once and only their values change per item, so one command
        // serves the whole loop.
        var recordId = itemCommand.AddParam("@record_id");
        var itemPackageId = itemCommand.AddParam("@package_id");
        var offset = itemCommand.AddParam("@offset_bytes");
        var length = itemCommand.AddParam("@length_bytes");
        var hash = itemCommand.AddParam("@transport_hash");
        foreach (var item in items)
        {
            // Items without a package slice get no item row.
            if (item.PackageSlice is null)
            {
                continue;
            }
            // Because record_id is the conflict key, re-uploading a record moves its mapping to
            // this package.
            recordId.Value = item.Record.Id;
            itemPackageId.Value = packageId;
            offset.Value = item.PackageSlice.OffsetBytes;
            length.Value = item.PackageSlice.LengthBytes;
            hash.Value = item.PackageSlice.TransportHash;
            await itemCommand.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Uses the batch loader with one id; returns null when the record has no mapping.
    /// </summary>
    internal static async Task<PackageSlice?> LoadAsync(string dbPath, string recordId)
    {
        var slices = await LoadManyAsync(dbPath, [recordId]);
        return slices.GetValueOrDefault(recordId);
    }

    /// <summary>
    /// Transaction-bound variant, so it sees uncommitted writes made earlier in the same
    /// transaction.
    /// </summary>
    internal static async Task<PackageSlice?> LoadAsync(
        DbConnection connection,
        DbTransaction transaction,
        string recordId)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT i.record_id, i.package_id, p.stored_file_name, p.payload_size_bytes,
       i.offset_bytes, i.length_bytes, i.transport_hash
FROM sync_package_items i
INNER JOIN sync_package_objects p ON p.package_id = i.package_id
WHERE i.record_id = @record_id
LIMIT 1;
""";
        command.AddParam("@record_id", recordId);
        await using var reader = await command.ExecuteReaderAsync();
        // No row means no item, or an item whose package row is missing, since the inner join
        // drops it.
        if (!await reader.ReadAsync())
        {
            return null;
        }
        return new PackageSlice(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetI64(3),
            reader.GetI64(4),
            reader.GetI64(5),
            reader.GetString(6));
    }

    /// <summary>
    /// Builds one IN query with a parameter per distinct id, on a connection it opens itself.
    /// </summary>
    internal static async Task<IReadOnlyDictionary<string, PackageSlice>> LoadManyAsync(
        string dbPath,
        IReadOnlyCollection<string> recordIds)
    {
        var result = new Dictionary<string, PackageSlice>(StringComparer.Ordinal);
        // Empty input returns an empty dictionary without opening a connection.
        if (recordIds.Count == 0)
        {
            return result;
        }
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        var names = new List<string>(recordIds.Count);
        var i = 0;
        // Duplicates are dropped before naming parameters: ["a","b","a"] gives @id0 and @id1, so
        // the query ends with IN (@id0,@id1).
        foreach (var recordId in recordIds.Distinct(StringComparer.Ordinal))
        {
            var name = $"@id{i++}";
            names.Add(name);
            command.AddParam(name, recordId);
        }
        command.CommandText = """
SELECT i.record_id, i.package_id, p.stored_file_name, p.payload_size_bytes,
       i.offset_bytes, i.length_bytes, i.transport_hash
FROM sync_package_items i
INNER JOIN sync_package_objects p ON p.package_id = i.package_id
WHERE i.record_id IN (
""" + string.Join(",", names) + ");";
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var slice = new PackageSlice(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetI64(3),
                reader.GetI64(4),
                reader.GetI64(5),
                reader.GetString(6));
            // Ids with no matching row are absent from the result rather than mapped to null.
            result[slice.RecordId] = slice;
        }
        return result;
    }

    /// <summary>
    /// Makes targetRecordId point at the same byte range as the source slice; no bytes are copied,
    /// so both records share one stored range.
    /// </summary>
    internal static async Task CopySliceAsync(
        DbConnection connection,
        DbTransaction transaction,
        PackageSlice sourceSlice,
        string targetRecordId)
    {
        var itemCommand = connection.CreateCommand();
        itemCommand.Transaction = transaction;
        itemCommand.CommandText = """
INSERT INTO sync_package_items(record_id, package_id, offset_bytes, length_bytes, transport_hash)
VALUES(@target_record_id, @package_id, @offset_bytes, @length_bytes, @transport_hash)
ON CONFLICT(record_id) DO UPDATE SET
    package_id = excluded.package_id,
    offset_bytes = excluded.offset_bytes,
    length_bytes = excluded.length_bytes,
    transport_hash = excluded.transport_hash;
""";
        itemCommand.AddParam("@target_record_id", targetRecordId);
        itemCommand.AddParam("@package_id", sourceSlice.PackageId);
        itemCommand.AddParam("@offset_bytes", sourceSlice.OffsetBytes);
        itemCommand.AddParam("@length_bytes", sourceSlice.LengthBytes);
        itemCommand.AddParam("@transport_hash", sourceSlice.TransportHash);
        await itemCommand.ExecuteNonQueryAsync();

        // item_count is recomputed from the actual item rows of the package the target now belongs
        // to, instead of being incremented, so repeated copies keep it accurate.
        var countCommand = connection.CreateCommand();
        countCommand.Transaction = transaction;
        countCommand.CommandText = """
UPDATE sync_package_objects
SET item_count = (
    SELECT COUNT(*) FROM sync_package_items i
    WHERE i.package_id = sync_package_objects.package_id
)
WHERE package_id IN (
    SELECT package_id FROM sync_package_items WHERE record_id = @target_record_id
);
""";
        countCommand.AddParam("@target_record_id", targetRecordId);
        await countCommand.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns true only when no staged_blobs row with status 'staged' still names this file; it
    /// uses its own connection and transaction-free query.
    /// </summary>
    internal static async Task<bool> CanDeleteStoredBlobAsync(string dbPath, string storedFileName)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = """
SELECT COUNT(*)
FROM staged_blobs
WHERE stored_file_name = @stored_file_name
  AND status = 'staged';
""";
        command.AddParam("@stored_file_name", storedFileName);
        // A null scalar is treated as zero.
        var stagedCount = Convert.ToInt64(await command.ExecuteScalarAsync() ?? 0L);
        return stagedCount == 0;
    }

    /// <summary>
    /// Opens its own transaction on the caller's open connection. Since the transaction is disposed
    /// through await using, a failure before CommitAsync rolls back all three steps.
    /// </summary>
    internal static async Task FinalizeDeletedStoredBlobAsync(
        DbConnection connection,
        string storedFileName,
        DateTimeOffset deletedAtUtc)
    {
        await using var transaction = await connection.BeginTransactionAsync();

        var updateBlobCommand = connection.CreateCommand();
        updateBlobCommand.Transaction = transaction;
        // Only rows in 'acked' or 'expired' status get the deletion time.
        updateBlobCommand.CommandText = """
UPDATE staged_blobs
SET blob_deleted_at_utc = @deleted_at_utc
WHERE stored_file_name = @stored_file_name
  AND status IN ('acked', 'expired');
""";
        updateBlobCommand.AddParam("@deleted_at_utc", deletedAtUtc.UtcDateTime.ToString("O"));
        updateBlobCommand.AddParam("@stored_file_name", storedFileName);
        await updateBlobCommand.ExecuteNonQueryAsync();

        // Item rows are deleted first, while the subquery can still find their package ids through
        // sync_package_objects.
        var deleteItemsCommand = connection.CreateCommand();
        deleteItemsCommand.Transaction = transaction;
        deleteItemsCommand.CommandText = """
DELETE FROM sync_package_items
WHERE package_id IN (
    SELECT package_id
    FROM sync_package_objects
    WHERE stored_file_name = @stored_file_name
);
""";
        deleteItemsCommand.AddParam("@stored_file_name", storedFileName);
        await deleteItemsCommand.ExecuteNonQueryAsync();

        // Package rows go last, after nothing in sync_package_items uses their ids.
        var deletePackageCommand = connection.CreateCommand();
        deletePackageCommand.Transaction = transaction;
        deletePackageCommand.CommandText = """
DELETE FROM sync_package_objects
WHERE stored_file_name = @stored_file_name;
""";
        deletePackageCommand.AddParam("@stored_file_name", storedFileName);
        await deletePackageCommand.ExecuteNonQueryAsync();

        await transaction.CommitAsync();
    }
}
