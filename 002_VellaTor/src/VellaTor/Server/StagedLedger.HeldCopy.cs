/*
 * Reads and moves rows of the staged_blobs table between the statuses 'staged', 'acked' and
 * 'expired' using parameterized SQL. Methods that take a dbPath open their own connection, while
 * overloads that take a DbConnection, and optionally a transaction, run on the caller's
 * connection; several path overloads simply wrap those. Deleting a folder removes ack rows before
 * blob rows in one transaction. Expired rows can be flagged for restaging, and staged rows that
 * nothing references can be swept to expired.
 */
using System.Data.Common;
using VellaTor.Core.Data;

namespace VellaTor.Server;

public static class StagedLedger
{
    /// <summary>
    /// Ack rows are matched to the folder through file_records; DeleteFolderStagedLedgerAsync runs
    /// this first, in the same transaction as the blob delete.
    /// </summary>
    private const string DeleteAcksSql = @"DELETE FROM staged_blob_acks
WHERE record_id IN (SELECT id FROM file_records WHERE folder_id = @folder_id);";

    private const string DeleteBlobsSql = @"DELETE FROM staged_blobs
WHERE id IN (SELECT id FROM file_records WHERE folder_id = @folder_id);";

    public static async Task<string?> GetStatusAsync(string dbPath, string id)
    {
        await using var conn = ServerDb.Create(dbPath);
        await conn.OpenAsync();
        var readCmd = conn.CreateCommand();
        readCmd.CommandText = "SELECT status FROM staged_blobs WHERE id = @id LIMIT 1;";
        readCmd.AddParam("@id", id);
        var scalar = await readCmd.ExecuteScalarAsync();
        // The 'as string' cast yields null both when no row matches and when the status value is
        // not a string.
        return scalar as string;
    }

    /// <summary>
    /// Reads the current status of every supplied staged-blob id in one round trip.
    /// Ids absent from the table are omitted from the result.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, string>> GetStatusesAsync(
        string dbPath,
        IReadOnlyCollection<string> ids)
    {
        // Ordinal keys match the Distinct below, so ids that differ only in case stay separate
        // entries.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (ids.Count == 0)
        {
            return result;
        }

        await using var conn = ServerDb.Create(dbPath);
        await conn.OpenAsync();
        var cmd = conn.CreateCommand();

        var placeholders = new List<string>(ids.Count);
        var index = 0;
        // One placeholder per distinct id: for ids {a, b, a} this builds "IN (@id0,@id1)". The
        // empty case returned early above, so an empty "IN ()" is never sent.
        foreach (var id in ids.Distinct(StringComparer.Ordinal))
        {
            var p = $"@id{index++}";
            placeholders.Add(p);
            cmd.AddParam(p, id);
        }

        cmd.CommandText =
            "SELECT id, status FROM staged_blobs WHERE id IN (" +
            string.Join(',', placeholders) +
            ");";

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result[reader.GetString(0)] = reader.GetString(1);
        }

        return result;
    }

    public static async Task<long> GetSupersededStagedBytesForPathAsync(
        DbConnection conn,
        string userId,
        string folderId,
        string relativePath)
    {
        var cmd = conn.CreateCommand();
        // Sums the sizes of still-staged blobs for this user at the path, matched
        // case-insensitively, that no sync package item references; COALESCE turns an empty sum
        // into 0, so the conversion below never sees NULL.
        cmd.CommandText = @"
SELECT COALESCE(SUM(sb.size_bytes), 0)
FROM staged_blobs sb
JOIN file_records fr ON fr.id = sb.id
WHERE sb.user_id = @user_id
  AND sb.status = 'staged'
  AND fr.folder_id = @folder_id
  AND fr.relative_path = @relative_path COLLATE NOCASE
  AND NOT EXISTS (
      SELECT 1 FROM sync_package_items spi WHERE spi.record_id = sb.id
  );";
        cmd.AddParam("@user_id", userId);
        cmd.AddParam("@folder_id", folderId);
        cmd.AddParam("@relative_path", relativePath);
        return Convert.ToInt64(await cmd.ExecuteScalarAsync());
    }

    public static async Task<bool> ExpireAsync(string dbPath, string id)
    {
        await using var conn = ServerDb.Create(dbPath);
        await conn.OpenAsync();
        return await ExpireAsync(conn, id);
    }

    public static async Task<bool> ExpireAsync(DbConnection conn, string id)
    {
        var cmd = conn.CreateCommand();
        // Only 'staged' or 'acked' rows move to 'expired'. A missing id or an already-expired row
        // changes nothing and returns false, so true means this call made the transition.
        cmd.CommandText = @"
UPDATE staged_blobs
SET status = 'expired'
WHERE id = @id AND status IN ('staged', 'acked');";
        cmd.AddParam("@id", id);
        var changed = await cmd.ExecuteNonQueryAsync();
        return changed > 0;
    }

    /// <summary>
    /// Any other status, including 'staged' and null, counts as not drained.
    /// </summary>
    public static bool IsDrainedStatus(string status) =>
        string.Equals(status, "acked", StringComparison.Ordinal)
        || string.Equals(status, "expired", StringComparison.Ordinal);

    public static async Task<bool> EnsureMissingBlobIsRestageableAsync(
        string dbPath,
        string id,
        string storedFileName,
        long sizeBytes)
    {
        await using var conn = ServerDb.Create(dbPath);
        await conn.OpenAsync();
        var cmd = conn.CreateCommand();
        // Inserts an 'expired' row only when a file_records row with this id exists. If a
        // staged_blobs row already exists, only its status flips to 'expired', keeping its stored
        // name and size. The call returns false when there is no file record or the row is already
        // expired.
        cmd.CommandText = @"
INSERT INTO staged_blobs
    (id, stored_file_name, size_bytes, status, staged_at_utc, acked_at_utc,
     origin_device_id, user_id)
SELECT
    @id, @stored_file_name, @size_bytes, 'expired', @staged_at_utc, NULL,
    NULL, NULL
WHERE EXISTS (SELECT 1 FROM file_records WHERE id = @id)
ON CONFLICT(id) DO UPDATE SET
    status = 'expired'
WHERE staged_blobs.status <> 'expired';";
        cmd.AddParam("@id", id);
        cmd.AddParam("@stored_file_name", storedFileName);
        cmd.AddParam("@size_bytes", sizeBytes);
        cmd.AddParam(
            "@staged_at_utc",
            DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
        var changed = await cmd.ExecuteNonQueryAsync();
        return changed > 0;
    }

    public static async Task<bool> MarkRestageRequestedAsync(
        string dbPath,
        string id,
        DateTimeOffset requestedAtUtc)
    {
        await using var conn = ServerDb.Create(dbPath);
        await conn.OpenAsync();
        var cmd = conn.CreateCommand();
        // A restage request is recorded only on expired rows, and IsRestageRequestedAsync reads it
        // back under the same status condition.
        cmd.CommandText = @"
UPDATE staged_blobs
SET restage_requested_at_utc = @requested_at_utc
WHERE id = @id AND status = 'expired';";
        cmd.AddParam("@id", id);
        cmd.AddParam("@requested_at_utc", requestedAtUtc.UtcDateTime.ToString("O"));
        var changed = await cmd.ExecuteNonQueryAsync();
        return changed > 0;
    }

    public static async Task<bool> IsRestageRequestedAsync(string dbPath, string id)
    {
        await using var conn = ServerDb.Create(dbPath);
        await conn.OpenAsync();
        var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT 1
FROM staged_blobs
WHERE id = @id
  AND status = 'expired'
  AND restage_requested_at_utc IS NOT NULL
LIMIT 1;";
        cmd.AddParam("@id", id);
        // ExecuteScalarAsync gives null when no row matches, so any returned value means a request
        // is pending.
        return await cmd.ExecuteScalarAsync() is not null;
    }

    public static async Task<int> DeleteFolderStagedLedgerAsync(
        DbConnection conn,
        DbTransaction tx,
        string folderId)
    {
        // Both commands carry the caller's transaction. Only the blob delete count is returned;
        // the ack count is discarded.
        var ackCmd = conn.CreateCommand();
        ackCmd.Transaction = tx;
        ackCmd.CommandText = DeleteAcksSql;
        ackCmd.AddParam("@folder_id", folderId);
        await ackCmd.ExecuteNonQueryAsync();

        var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = DeleteBlobsSql;
        cmd.AddParam("@folder_id", folderId);
        return await cmd.ExecuteNonQueryAsync();
    }

    public static async Task<int> DeleteFolderStagedLedgerAsync(string dbPath, string folderId)
    {
        await using var conn = ServerDb.Create(dbPath);
        await conn.OpenAsync();
        // Commit happens only after both deletes succeed; an exception disposes the transaction
        // uncommitted, which rolls it back.
        await using var tx = conn.BeginTransaction();
        var deleted = await DeleteFolderStagedLedgerAsync(conn, tx, folderId);
        tx.Commit();
        return deleted;
    }

    /// <summary>
    /// The IS NOT NULL filter matters: without it, a single NULL record_id would make the NOT IN
    /// test never true, and no rows would be expired.
    /// </summary>
    private const string ExpireOrphansSql = @"UPDATE staged_blobs
SET status = 'expired'
WHERE status = 'staged'
  AND id NOT IN (SELECT id FROM file_records)
  AND id NOT IN (SELECT record_id FROM change_events WHERE record_id IS NOT NULL);";

    public static async Task<int> ExpireOrphanedStagedBlobsAsync(
        DbConnection conn,
        DbTransaction? tx = null)
    {
        var cmd = conn.CreateCommand();
        // Without a transaction the update runs on the connection as a standalone statement.
        if (tx is not null)
        {
            cmd.Transaction = tx;
        }

        cmd.CommandText = ExpireOrphansSql;
        return await cmd.ExecuteNonQueryAsync();
    }

    public static async Task<int> ExpireOrphanedStagedBlobsAsync(string dbPath)
    {
        await using var conn = ServerDb.Create(dbPath);
        await conn.OpenAsync();
        await using var tx = conn.BeginTransaction();
        var expired = await ExpireOrphanedStagedBlobsAsync(conn, tx);
        tx.Commit();
        return expired;
    }
}
