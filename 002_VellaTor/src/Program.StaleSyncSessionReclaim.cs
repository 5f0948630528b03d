/*
 * Reclaims one sync upload session inside a single database transaction and returns the blob names
 * it releases, or null when nothing is reclaimed. It takes the durable reservation gate, proceeds
 * only if the session's reservation is cleanup_pending, then reads the session row and any
 * finalization output blobs. A fresh open session has its reservation set back to active, and a
 * completed one is left as is. Otherwise chunk blob names are gathered and their rows deleted, and
 * an open session is first marked aborted. Every read and write shares the one transaction, so the
 * checks and the changes commit together.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Data;
using VellaTor.Server;

internal partial class Program
{
    private static async Task<List<string>?> ReclaimStaleSyncUploadSessionAsync(
        string dbPath,
        string sessionId,
        string operationId,
        TimeSpan ttl,
        bool forceAbortAfterProvenDeadFinalizer)
    {
        await using var conn = ServerDb.Create(dbPath);
        await conn.OpenAsync();
        // For SQLite, deferred false begins an immediate transaction, so the write lock is held
        // before the reads below. Other providers use the default async begin.
        await using DbTransaction tx = conn is SqliteConnection sqlite
            ? sqlite.BeginTransaction(false)
            : await conn.BeginTransactionAsync();

        // Taken before any read, so the status checks below and the writes that depend on them all
        // run under the gate.
        await DurableUploadReservationStore.AcquireGateInTransactionAsync(conn, tx, default);

        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT status FROM durable_upload_reservations\n" +
                              "WHERE scope = 'sync-upload-session' AND operation_id = @operation_id;";
            cmd.AddParam("@operation_id", operationId);
            var status = await cmd.ExecuteScalarAsync();
            // A missing reservation row gives a null status, which fails this check just like any
            // status other than cleanup_pending. In both cases nothing is reclaimed.
            if (!string.Equals(status as string, "cleanup_pending", StringComparison.Ordinal))
            {
                await tx.CommitAsync();
                return null;
            }
        }

        // state stays null when no upload_sessions row matches both ids. updatedAt is parsed from
        // the stored text timestamp.
        string? state = null;
        var updatedAt = default(DateTimeOffset);
        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT state, updated_at_utc\n" +
                              "FROM upload_sessions\n" +
                              "WHERE session_id = @session_id AND operation_id = @operation_id;";
            cmd.AddParam("@session_id", sessionId);
            cmd.AddParam("@operation_id", operationId);
            await using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                state = reader.GetString(0);
                updatedAt = DateTimeOffset.Parse(reader.GetString(1));
            }
        }

        var blobNames = new List<string>();
        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT final_blob_name, delta_blob_name\n" +
                              "FROM upload_session_finalization_outputs\n" +
                              "WHERE reservation_scope = 'sync-upload-session'\n" +
                              "  AND session_id = @session_id AND operation_id = @operation_id;";
            cmd.AddParam("@session_id", sessionId);
            cmd.AddParam("@operation_id", operationId);
            await using var reader = await cmd.ExecuteReaderAsync();
            // Only the first output row is read. Each blob name column that is non-null and not
            // blank is added.
            if (await reader.ReadAsync())
            {
                if (!reader.IsDBNull(0) && !string.IsNullOrWhiteSpace(reader.GetString(0)))
                    blobNames.Add(reader.GetString(0));
                if (!reader.IsDBNull(1) && !string.IsNullOrWhiteSpace(reader.GetString(1)))
                    blobNames.Add(reader.GetString(1));
            }
        }

        // With no session row, finalization outputs are the only sign of leftover work. If there
        // are none, return null. Otherwise the chunk blobs are appended, the chunk rows are
        // deleted, and outputs plus chunks are returned.
        if (state == null)
        {
            if (blobNames.Count == 0)
            {
                await tx.CommitAsync();
                return null;
            }

            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT blob_name FROM upload_session_chunks WHERE session_id = @session_id;";
                cmd.AddParam("@session_id", sessionId);
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                    blobNames.Add(reader.GetString(0));
            }

            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM upload_session_chunks WHERE session_id = @session_id;";
                cmd.AddParam("@session_id", sessionId);
                await cmd.ExecuteNonQueryAsync();
            }

            await tx.CommitAsync();
            return blobNames;
        }

        // Example: with ttl of 30 minutes and now at 12:00, cutoff is 11:30, so a session updated
        // at 11:45 counts as fresh.
        var now = DateTimeOffset.UtcNow;
        var cutoff = now.Subtract(ttl);

        // A fresh open session without the force flag is still live. Its reservation returns to
        // active with expiry now plus ttl. The status guard must match exactly one row, or the
        // exception leaves the transaction uncommitted.
        if (string.Equals(state, "open", StringComparison.Ordinal) && updatedAt >= cutoff && !forceAbortAfterProvenDeadFinalizer)
        {
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE durable_upload_reservations\n" +
                              "SET status = 'active', expires_at_utc = @expires_at_utc, updated_at_utc = @now\n" +
                              "WHERE scope = 'sync-upload-session' AND operation_id = @operation_id\n" +
                              "  AND status = 'cleanup_pending';";
            cmd.AddParam("@operation_id", operationId);
            cmd.AddParam("@expires_at_utc", now.Add(ttl).UtcDateTime.ToString("O"));
            cmd.AddParam("@now", now.UtcDateTime.ToString("O"));
            if (await cmd.ExecuteNonQueryAsync() != 1)
                throw new InvalidOperationException("upload_session_cleanup_reservation_not_pending");
            await tx.CommitAsync();
            return null;
        }

        // A completed session releases no blobs, and its reservation stays cleanup_pending.
        if (string.Equals(state, "completed", StringComparison.Ordinal))
        {
            await tx.CommitAsync();
            return null;
        }

        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT blob_name FROM upload_session_chunks WHERE session_id = @session_id;";
            cmd.AddParam("@session_id", sessionId);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                blobNames.Add(reader.GetString(0));
        }

        if (string.Equals(state, "open", StringComparison.Ordinal))
        {
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // With force, the age filter is dropped, so an open session is aborted however
            // recently it was updated. Without force, the update matches only if the row is still
            // older than cutoff.
            var cutoffClause = forceAbortAfterProvenDeadFinalizer ? string.Empty : " AND updated_at_utc < @cutoff";
            cmd.CommandText = "UPDATE upload_sessions\n" +
                              "SET state = 'aborted', updated_at_utc = @now,\n" +
                              "    completed_at_utc = COALESCE(completed_at_utc, @now)\n" +
                              "WHERE session_id = @session_id AND operation_id = @operation_id\n" +
                              "  AND state = 'open'" + cutoffClause + ";";
            cmd.AddParam("@session_id", sessionId);
            cmd.AddParam("@operation_id", operationId);
            cmd.AddParam("@now", now.UtcDateTime.ToString("O"));
            if (!forceAbortAfterProvenDeadFinalizer)
                cmd.AddParam("@cutoff", cutoff.UtcDateTime.ToString("O"));
            // Any count other than one means the row changed since it was read. Throwing abandons
            // the transaction without committing.
            if (await cmd.ExecuteNonQueryAsync() != 1)
                throw new InvalidOperationException("upload_session_stale_transition_conflict");
        }

        // Reached for stale or forced open sessions and for any state other than open or
        // completed. Those other states keep their session row, but their chunk rows are removed.
        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM upload_session_chunks WHERE session_id = @session_id;";
            cmd.AddParam("@session_id", sessionId);
            await cmd.ExecuteNonQueryAsync();
        }

        // The list holds the finalization output blobs first, then every chunk blob whose row was
        // just deleted.
        await tx.CommitAsync();
        return blobNames;
    }
}
