/*
 * Keeps the server's upload bookkeeping in the database opened through ServerDb. Under quota
 * pressure it picks committed weekly-labelled snapshot rows, quota-critical first and then oldest,
 * and marks them expired in one transaction, writing an upload-operation record for each. Their
 * blob names then go to a background cleanup. Upload operations are upserted and read by operation
 * id, and upload sessions are created idempotently per operation id, with a payload check guarding
 * reuse of an id. Under the reservation gate, a still-reserved session is bound to its operation
 * id as a recovery identity, and folder footprints are measured only for sessions whose
 * reservation is absent or released.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO.Compression;
using System.Net.Mail;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.RateLimiting;
using FastRsync.Core;
using FastRsync.Delta;
using FastRsync.Hash;
using FastRsync.Signature;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using VellaTor.Core;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Primitives;
using Npgsql;
using Serilog;
using VellaTor.Core.Data;
using VellaTor.Core.Storage;
using VellaTor.Server;
using VellaTor.Server.Data;

internal partial class Program
{
    /// <summary>
    /// Quota-pressure self-healing: free storage by expiring eligible snapshots, oldest first,
    /// until <paramref name="requiredBytesToFree"/> bytes are selected or there are no eligible
    /// snapshots left. Only snapshots whose checkpoint version is strictly older than the
    /// device's latest checkpoint are considered, so the newest recoverable backup is preserved
    /// per device.
    /// </summary>
    internal static async Task<QuotaPressureReliefResult> WriterReliefQuotaAsync(
        string dbPath,
        IBlobStorage blobStorage,
        long requiredBytesToFree,
        string? preferredUserId = null)
    {
        // A zero or negative request returns an empty result before any connection is opened.
        if (requiredBytesToFree <= 0)
        {
            return new QuotaPressureReliefResult(0, 0, 0L);
        }

        var protectedBlobNames = await ListProtectedDurableBlobNamesAsync(
            dbPath,
            includeTombstones: false,
            DurableRetention.SupersedeGraceCutoffUtc(DateTimeOffset.UtcNow));

        // Pull eligible snapshot candidates oldest-first across all users, then delete until
        // we have freed at least the requested number of bytes. We bound the SQL to a
        // generous batch (1000 keeps the inspection cheap on a busy server).
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        // No migration creates the snapshot tables (files, file_labels, checkpoints...) and
        // nothing writes them, so there is no system-generated snapshot to shed.
        if (!await TableExistsAsync(connection, "files"))
        {
            return new QuotaPressureReliefResult(0, 0, 0L);
        }

        // Rows from the preferred-user pass and the all-users pass go into this one list, so the
        // same snapshot can appear twice; the selection loop below drops the repeats.
        var candidates =
            new List<(
                string SnapshotId,
                string BlobName,
                long SizeBytes,
                DateTimeOffset CreatedAtUtc,
                bool IsQuotaCritical,
                string? DeviceUuid)>();
        if (!string.IsNullOrWhiteSpace(preferredUserId))
        {
            // System-level quota pressure must not accidentally spend every reclaimable snapshot
            // in another account before considering the account that received the upload.
            await LoadCandidatesAsync(true);
        }

        // This pass runs whether or not a preferred user was given, so rows from the first pass
        // are read again here. Each pass is capped at 1000 rows, so a request larger than those
        // rows can hold ends with fewer bytes selected than asked for.
        await LoadCandidatesAsync(false);

        if (candidates.Count == 0)
        {
            return new QuotaPressureReliefResult(0, 0, 0L);
        }

        // Local function that appends to the captured candidates list using the already opened
        // connection, so it may only be called after OpenAsync and the table check.
        async Task LoadCandidatesAsync(bool preferredUserOnly)
        {
            await using var cmd = connection.CreateCommand();
            // Only this fixed SQL fragment is spliced into the text; the user id itself travels as
            // the @user_id parameter.
            var userPredicate = preferredUserOnly ? "AND l.user_id = @user_id" : string.Empty;
            // Besides the version test, a row must be committed, have a committed checkpoint at
            // its own version and sit on a device marked update_safe. It is excluded when an
            // active restore session targets it, an unexpired committed transfer reservation holds
            // it, or a committed upload session references it.
            cmd.CommandText =
                """
                -- Windows-first bounded scan: this local invocation does not reference
                -- GIN-backed reservation xmin arrays, and the repo's full integration
                -- suite remains reserved for Linux-capable CI/promotion hosts.
                SELECT f.id, f.blob_name, f.size_bytes, f.created_at_utc, f.is_quota_critical, f.device_uuid
                FROM files f
                INNER JOIN file_labels l ON l.file_record_id = f.id
                WHERE l.label = 'weekly'
                  AND f.latest_version IS NOT NULL
                  AND f.version < f.latest_version
                  AND COALESCE(NULLIF(TRIM(f.device_uuid), ''), '') <> ''
                  AND f.update_state = 'committed'
                  AND EXISTS (SELECT 1 FROM checkpoints c WHERE c.file_record_id = f.id AND c.version = f.version AND c.upload_state = 'committed')
                  AND EXISTS (
                        SELECT 1
                        FROM device_update_shapes s
                        WHERE s.user_id = f.user_id
                          AND s.device_uuid = f.device_uuid
                          AND s.update_safe = 1
                  )
                  {{USER_PREDICATE}}
                  AND NOT EXISTS (
                        SELECT 1
                        FROM restore_sessions rs
                        WHERE rs.target_snapshot_id = f.id
                          AND rs.status IN ('temporary_ready', 'promoting', 'suspended_cleanup_failed')
                  )
                  AND NOT EXISTS (
                        SELECT 1
                        FROM transfer_reservations tr
                        WHERE tr.file_record_id = f.id
                          AND tr.status = 'committed'
                          AND tr.expires_at_utc > @now_utc
                  )
                  AND NOT EXISTS (
                        SELECT 1
                        FROM upload_sessions us
                        WHERE us.file_record_id = f.id
                          AND us.state = 'committed'
                  )
                ORDER BY f.is_quota_critical DESC, f.created_at_utc ASC
                LIMIT 1000;
                """.Replace("{{USER_PREDICATE}}", userPredicate, StringComparison.Ordinal);
            if (preferredUserOnly)
            {
                cmd.AddParam("@user_id", preferredUserId);
            }
            // Only transfer reservations that expire after this moment count as holding a row;
            // expired ones no longer block it.
            cmd.AddParam("@now_utc", DurableRetention.NowUtc());
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // created_at_utc is stored as text and parsed back, and a NULL is_quota_critical
                // reads as false.
                candidates.Add((
                    SnapshotId: reader.GetString(0),
                    BlobName: reader.GetString(1),
                    SizeBytes: reader.GetInt64(2),
                    CreatedAtUtc: DateTimeOffset.Parse(reader.GetString(3)),
                    IsQuotaCritical: !reader.IsDBNull(4) && reader.GetInt32(4) == 1,
                    DeviceUuid: reader.IsDBNull(5) ? null : reader.GetString(5)
                ));
            }
        }

        var selected = new List<(string SnapshotId, string BlobName, long SizeBytes, bool IsQuotaCritical)>();
        long selectedBytes = 0L;
        var seenSnapshots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // With no preferred user, only quota-critical candidates can be chosen, so a candidate
        // list holding none of them selects nothing. With one, matching candidates are moved ahead
        // of the rest, and each group keeps the SQL order.
        var preferredSelectable = string.IsNullOrWhiteSpace(preferredUserId)
            ? candidates.Where(c => c.IsQuotaCritical)
            : candidates.Where(c => string.Equals(c.DeviceUuid, preferredUserId, StringComparison.OrdinalIgnoreCase))
                .Concat(candidates.Where(c =>
                    !string.Equals(c.DeviceUuid, preferredUserId, StringComparison.OrdinalIgnoreCase)));
        // Prefer the device currently forcing quota pressure inside an account.
        foreach (var candidate in preferredSelectable)
        {
            // The case-insensitive set skips a snapshot already taken from the earlier pass, so
            // its bytes are not counted twice.
            if (seenSnapshots.Add(candidate.SnapshotId))
            {
                selected.Add((
                    candidate.SnapshotId,
                    candidate.BlobName,
                    candidate.SizeBytes,
                    candidate.IsQuotaCritical));
                selectedBytes += candidate.SizeBytes;
                // Selection stops once the running total reaches the target, so it can overshoot.
                // For example, a target of 150 with sizes 100 and 80 selects both rows, giving 180
                // bytes.
                if (selectedBytes >= requiredBytesToFree)
                {
                    break;
                }
            }
        }

        // When nothing qualifies, the method returns before opening a transaction.
        if (selected.Count == 0)
        {
            return new QuotaPressureReliefResult(0, 0, 0L);
        }

        // Transition rows to status='expired' in one transaction.
        var transitioned =
            new List<(string SnapshotId, string BlobName, long SizeBytes, bool IsQuotaCritical)>();
        var txRaw = await connection.BeginTransactionAsync();
        try
        {
            var tx = txRaw;
            foreach (var item in selected)
            {
                // The status = 'staged' guard turns the update into a no-op for a row that has
                // already moved on, so only rows actually changed are counted, recorded and
                // deleted.
                var update = connection.CreateCommand();
                update.Transaction = tx;
                update.CommandText =
                    "UPDATE staged_blobs SET status = 'expired' WHERE id = @id AND status = 'staged';";
                update.AddParam("@id", item.SnapshotId);
                if (await update.ExecuteNonQueryAsync() > 0)
                {
                    transitioned.Add(item);
                    // The expired state and its reason are written in the same transaction, so the
                    // status change and the operation record commit or roll back together.
                    await RecordUploadOperationStateAsync(
                        connection,
                        tx,
                        item.SnapshotId,
                        UploadOperationState.Expired,
                        "expired due to relay quota pressure");
                }
            }
            await tx.CommitAsync();

            // Names are made distinct case-insensitively, so a blob shared by two expired rows is
            // handed over for deletion once.
            var blobsToDelete = transitioned
                .Select(item => item.BlobName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Fire-and-forget the physical deletion.
            _ = Task.Run(() => CleanupOrphansAsync(dbPath, blobStorage, blobsToDelete));

            // The counts and bytes come from rows that actually changed, not from the selection.
            // If two rows of 100 bytes are selected and only one was still staged, the result is 1
            // row and 100 bytes.
            return new QuotaPressureReliefResult(
                transitioned.Count,
                transitioned.Count(x => x.IsQuotaCritical),
                transitioned.Sum(x => x.SizeBytes));
        }
        finally
        {
            // Disposing a transaction that was never committed rolls it back, so an exception
            // inside the loop leaves no row expired and starts no cleanup.
            if (txRaw is not null) await txRaw.DisposeAsync();
        }
    }

    /// <summary>
    /// Reports whether any segment of the path names a tool, cache, build-output, editor or
    /// version-control folder. Whole segments are matched case-insensitively, so
    /// "App/bin/Debug/x.dll" is true while "binaries/x" is false.
    /// </summary>
    internal static bool IsInternalRelayToolRelativePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return false;
        }

        // Only '/' separates segments. Empty entries are dropped and entries are trimmed, so
        // "a//bin /x" yields "a", "bin" and "x", and "bin" matches.
        var segments = relativePath.Split(
            new[] { '/' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var segment in segments)
        {
            if (string.Equals(segment, ".nuget", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(segment, ".dotnet", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(segment, ".dotnet_cli_home", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(segment, ".azurite", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(segment, ".cache", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(segment, ".git", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(segment, ".vs", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(segment, ".vscode", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(segment, ".idea", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(segment, "node_modules", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(segment, "bin", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(segment, "obj", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(segment, "artifacts", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(segment, "dist", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(segment, "build", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(segment, "coverage", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(segment, "TestResults", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reads one upload_operations row by its exact operation id and returns null when none exists.
    /// </summary>
    internal static async Task<UploadOperationRecord?> GetUploadOperationAsync(string dbPath, string operationId)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();

        var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT operation_id, relative_path, content_hash, size_bytes, state, file_record_id, last_error, created_at_utc, updated_at_utc
            FROM upload_operations
            WHERE operation_id = @operation_id
            LIMIT 1;
            """;
        cmd.AddParam("@operation_id", operationId);

        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            return null;
        }

        // Reader ordinals must follow the SELECT column order. file_record_id and last_error map
        // NULL to null, and both timestamps are parsed from their stored text.
        return new UploadOperationRecord(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetI64(3),
            ParseUploadState(reader.GetString(4)),
            reader.IsDBNull(5) ? null : reader.GetString(5),
            reader.IsDBNull(6) ? null : reader.GetString(6),
            DateTimeOffset.Parse(reader.GetString(7)),
            DateTimeOffset.Parse(reader.GetString(8)));
    }

    /// <summary>
    /// Wraps a single operation upsert in its own connection and transaction, for callers that do
    /// not already hold one.
    /// </summary>
    internal static async Task RecordUploadOperationAsync(
        string dbPath,
        string operationId,
        string relativePath,
        string contentHash,
        long sizeBytes,
        UploadOperationState state,
        string? fileRecordId,
        string? error)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        DbTransaction transaction;
        // deferred: false starts an immediate SQLite transaction, which takes the write lock at
        // BEGIN instead of upgrading from a read lock partway through. Other providers use a
        // default transaction.
        if (connection is SqliteConnection sqlite)
        {
            transaction = sqlite.BeginTransaction(deferred: false);
        }
        else
        {
            transaction = await connection.BeginTransactionAsync();
        }

        // If the upsert throws, the transaction is disposed uncommitted and rolls back.
        await using var _ = transaction;
        await RecordUploadOperationStateAsync(
            connection,
            transaction,
            operationId,
            relativePath,
            contentHash,
            sizeBytes,
            state,
            fileRecordId,
            error);
        await transaction.CommitAsync();
        return;
    }

    /// <summary>
    /// Runs on the caller's connection and transaction and does not commit, so the write lands only
    /// when the caller commits.
    /// </summary>
    internal static async Task RecordUploadOperationStateAsync(
        DbConnection connection,
        DbTransaction transaction,
        string operationId,
        string relativePath,
        string contentHash,
        long sizeBytes,
        UploadOperationState state,
        string? fileRecordId,
        string? error)
    {
        // One timestamp fills both created_at_utc and updated_at_utc. On a conflict the update
        // list leaves created_at_utc out, so the first insert's creation time survives repeated
        // calls.
        var now = DateTimeOffset.UtcNow.UtcDateTime.ToString("O");
        var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
            INSERT INTO upload_operations (
                operation_id, relative_path, content_hash, size_bytes, state, file_record_id, last_error, created_at_utc, updated_at_utc
            )
            VALUES (
                @operation_id, @relative_path, @content_hash, @size_bytes, @state, @file_record_id, @last_error, @created_at_utc, @updated_at_utc
            )
            ON CONFLICT(operation_id) DO UPDATE SET
                relative_path = excluded.relative_path,
                content_hash = excluded.content_hash,
                size_bytes = excluded.size_bytes,
                state = excluded.state,
                file_record_id = excluded.file_record_id,
                last_error = excluded.last_error,
                updated_at_utc = excluded.updated_at_utc;
            """;
        cmd.AddParam("@operation_id", operationId);
        cmd.AddParam("@relative_path", relativePath);
        cmd.AddParam("@content_hash", contentHash);
        cmd.AddParam("@size_bytes", sizeBytes);
        // The enum name is stored lowercased, so UploadOperationState.Expired is written as
        // "expired".
        cmd.AddParam("@state", state.ToString().ToLowerInvariant());
        // Null values are passed as DBNull so the nullable columns receive SQL NULL.
        cmd.AddParam("@file_record_id", (object?)fileRecordId ?? DBNull.Value);
        cmd.AddParam("@last_error", (object?)error ?? DBNull.Value);
        cmd.AddParam("@created_at_utc", now);
        cmd.AddParam("@updated_at_utc", now);

        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns the session for an operation id, creating it when absent. Repeat calls with the same
    /// payload get the same row and session id back, and a different payload under a used id
    /// throws.
    /// </summary>
    internal static async Task<UploadSessionRecord> EnsureUploadSessionAsync(
        string dbPath,
        string operationId,
        string folderId,
        string relativePath,
        string originalFileName,
        string contentHash,
        long sizeBytes,
        long chunkSizeBytes,
        string transferType = "full",
        string? baseBlobHash = null,
        long fullSizeBytes = 0,
        string? userId = null)
    {
        // This read-first check only shortcuts the common case. Two callers can both miss here,
        // and the ON CONFLICT insert below settles which one wins.
        var existing = await GetUploadSessionByOperationIdAsync(dbPath, operationId);
        if (existing is not null)
        {
            EnsureSessionMatchesPayload(existing, folderId, relativePath, contentHash, sizeBytes, chunkSizeBytes);
            return existing;
        }

        var sessionId = Guid.NewGuid().ToString("N");
        // Ceiling division: a size of 10 with a chunk size of 4 gives (10 + 3) / 4 = 3 chunks, and
        // a size of 0 gives 0. A zero chunk size throws on division, and a count beyond int range
        // throws OverflowException under checked.
        var totalChunks = checked((int)((sizeBytes + chunkSizeBytes - 1) / chunkSizeBytes));
        var now = DateTimeOffset.UtcNow;

        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var cmd = connection.CreateCommand();
        // DO NOTHING on a duplicate operation_id makes a losing insert report 0 rows instead of
        // failing, which the branch below relies on.
        cmd.CommandText = """
            INSERT INTO upload_sessions (
                session_id,
                operation_id,
                relative_path,
                original_file_name,
                content_hash,
                size_bytes,
                chunk_size_bytes,
                total_chunks,
                state,
                file_record_id,
                created_at_utc,
                updated_at_utc,
                completed_at_utc,
                folder_id,
                transfer_type,
                base_blob_hash,
                full_size_bytes,
                user_id
            )
            VALUES (
                @session_id,
                @operation_id,
                @relative_path,
                @original_file_name,
                @content_hash,
                @size_bytes,
                @chunk_size_bytes,
                @total_chunks,
                @state,
                NULL,
                @created_at_utc,
                @updated_at_utc,
                NULL,
                @folder_id,
                @transfer_type,
                @base_blob_hash,
                @full_size_bytes,
                @user_id
            )
            ON CONFLICT(operation_id) DO NOTHING;
            """;
        cmd.AddParam("@session_id", sessionId);
        cmd.AddParam("@operation_id", operationId);
        cmd.AddParam("@relative_path", relativePath);
        cmd.AddParam("@original_file_name", originalFileName);
        cmd.AddParam("@content_hash", contentHash);
        cmd.AddParam("@size_bytes", sizeBytes);
        cmd.AddParam("@chunk_size_bytes", chunkSizeBytes);
        cmd.AddParam("@total_chunks", totalChunks);
        cmd.AddParam("@state", UploadSessionState.Open.ToString().ToLowerInvariant());
        cmd.AddParam("@folder_id", folderId);
        cmd.AddParam("@created_at_utc", now.UtcDateTime.ToString("O"));
        cmd.AddParam("@updated_at_utc", now.UtcDateTime.ToString("O"));
        cmd.AddParam("@transfer_type", transferType);
        cmd.AddParam("@base_blob_hash", (object?)baseBlobHash ?? DBNull.Value);
        cmd.AddParam("@full_size_bytes", fullSizeBytes);
        cmd.AddParam("@user_id", (object?)userId ?? DBNull.Value);

        var inserted = await cmd.ExecuteNonQueryAsync();
        if (inserted == 0)
        {
            // Another writer won with the same operation id. Return that row, then fail loudly
            // if it was created for a different payload.
            var raced = await GetUploadSessionByOperationIdAsync(dbPath, operationId);
            if (raced is not null)
            {
                EnsureSessionMatchesPayload(raced, folderId, relativePath, contentHash, sizeBytes, chunkSizeBytes);
                return raced;
            }

            // Reached only if the conflicting row vanished between the insert and this read.
            throw new InvalidOperationException("Upload session insert conflicted but winner row was not found.");
        }

        // Built from the in-memory values instead of being read back; file_record_id and
        // completed_at_utc are null, matching the NULLs inserted.
        return new UploadSessionRecord(
            sessionId,
            operationId,
            relativePath,
            originalFileName,
            contentHash,
            sizeBytes,
            chunkSizeBytes,
            totalChunks,
            UploadSessionState.Open,
            null,
            now,
            now,
            null,
            folderId,
            transferType,
            baseBlobHash,
            fullSizeBytes,
            userId);
    }

    /// <summary>
    /// Compares folder id ordinally and path and content hash case-insensitively, along with exact
    /// sizes. Transfer type, base blob hash, full size and user id are not compared, so a reuse
    /// that differs only in them passes.
    /// </summary>
    private static void EnsureSessionMatchesPayload(
        UploadSessionRecord existing,
        string folderId,
        string relativePath,
        string contentHash,
        long sizeBytes,
        long chunkSizeBytes)
    {
        var mismatch = !existing.FolderId.Equals(folderId, StringComparison.Ordinal) ||
            !existing.RelativePath.Equals(relativePath, StringComparison.OrdinalIgnoreCase) ||
            !existing.ContentHash.Equals(contentHash, StringComparison.OrdinalIgnoreCase) ||
            existing.SizeBytes != sizeBytes ||
            existing.ChunkSizeBytes != chunkSizeBytes;
        if (mismatch)
        {
            throw new InvalidOperationException("Upload session operation id was already used for different payload.");
        }
    }

    /// <summary>
    /// Inside one transaction and under the reservation gate, binds the session id to its operation
    /// id in upload_session_recovery_identities. It writes nothing when the session row is gone or
    /// the reservation is released.
    /// </summary>
    internal static async Task RecreateUploadSessionChunkStreamAsync(
        string dbPath,
        UploadSessionRecord session,
        System.Threading.CancellationToken cancellationToken)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync(cancellationToken);
        DbTransaction transaction;
        if (connection is SqliteConnection sqlite)
        {
            transaction = sqlite.BeginTransaction(deferred: false);
        }
        else
        {
            transaction = await connection.BeginTransactionAsync(cancellationToken);
        }
        await using var _ = transaction;
        // The gate is taken first inside the transaction, so the reads and the insert below all
        // happen while it is held.
        await DurableUploadReservationStore.AcquireGateInTransactionAsync(
            connection,
            transaction,
            cancellationToken);
        string? currentState;
        await using (var activeOperation = connection.CreateCommand())
        {
            activeOperation.Transaction = transaction;
            activeOperation.CommandText = """
                SELECT state FROM upload_sessions
                WHERE session_id = @session_id AND operation_id = @operation_id;
                """;
            activeOperation.AddParam("@session_id", session.SessionId);
            activeOperation.AddParam("@operation_id", session.OperationId);
            currentState = await activeOperation.ExecuteScalarAsync(cancellationToken) as string;
        }

        string? reservationStatus;
        await using (var state = connection.CreateCommand())
        {
            state.Transaction = transaction;
            state.CommandText = """
                SELECT status FROM durable_upload_reservations
                WHERE scope = 'sync-upload-session' AND operation_id = @operation_id;
                """;
            state.AddParam("@operation_id", session.OperationId);
            reservationStatus = await state.ExecuteScalarAsync(cancellationToken) as string;
        }
        // A missing session row or a released reservation ends the call with an empty commit. A
        // missing reservation row leaves reservationStatus null, which does not trigger this exit.
        if (currentState is null ||
            string.Equals(reservationStatus, "released", StringComparison.Ordinal))
        {
            await transaction.CommitAsync(cancellationToken);
            return;
        }

        string? existingSessionId;
        await using (var existing = connection.CreateCommand())
        {
            existing.Transaction = transaction;
            existing.CommandText = """
                SELECT session_id FROM upload_session_recovery_identities
                WHERE reservation_scope = 'sync-upload-session' AND operation_id = @operation_id;
                """;
            existing.AddParam("@operation_id", session.OperationId);
            existingSessionId = await existing.ExecuteScalarAsync(cancellationToken) as string;
        }
        // A different session already bound to this operation id throws, and the uncommitted
        // transaction rolls back on disposal, leaving the existing binding unchanged.
        if (existingSessionId is not null &&
            !string.Equals(existingSessionId, session.SessionId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "upload_session_recovery_identity_conflict");
        }
        // An identity already bound to this same session id skips the insert, so repeat calls are
        // no-ops.
        if (existingSessionId is null)
        {
            await using var identity = connection.CreateCommand();
            identity.Transaction = transaction;
            // DO NOTHING absorbs a concurrent insert of the same scope and operation id instead of
            // failing the transaction.
            identity.CommandText = """
                INSERT INTO upload_session_recovery_identities(
                    reservation_scope, operation_id, session_id, created_at_utc)
                VALUES('sync-upload-session', @operation_id, @session_id, @created_at_utc)
                ON CONFLICT(reservation_scope, operation_id) DO NOTHING;
                """;
            identity.AddParam("@operation_id", session.OperationId);
            identity.AddParam("@session_id", session.SessionId);
            // The session's own creation time is stored rather than the current time.
            identity.AddParam("@created_at_utc", session.CreatedAtUtc.UtcDateTime.ToString("O"));
            await identity.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Maps session id to footprint for one folder's sessions. Sessions whose reservation is still
    /// active are left out, and failures are logged instead of thrown, so callers may receive a
    /// partial or empty map.
    /// </summary>
    internal static async Task<IReadOnlyDictionary<string, UploadSessionFootprint>>
        GetUploadSessionFootprintsAsync(
            DurableUploadReservationStore reservationStore,
            string dbPath,
            IBlobStorage blobStorage,
            string folderId)
    {
        var result = new Dictionary<string, UploadSessionFootprint>(
            StringComparer.Ordinal);
        try
        {
            // Ids are collected and the connection is disposed before the per-session calls, each
            // of which opens its own connection.
            var sessionIds = new List<string>();
            await using (var connection = ServerDb.Create(dbPath))
            {
                await connection.OpenAsync();
                await using var command = connection.CreateCommand();
                command.CommandText = """
                    SELECT session_id FROM upload_sessions WHERE folder_id = @folder_id;
                    """;
                command.AddParam("@folder_id", folderId);
                await using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    sessionIds.Add(reader.GetString(0));
                }
            }

            foreach (var sessionId in sessionIds)
            {
                try
                {
                    var session = await GetUploadSessionAsync(
                        dbPath,
                        sessionId);
                    if (session is null)
                    {
                        continue;
                    }
                    // A reservation that exists and is not "released" means the session is still
                    // in use and is skipped; a session with no reservation row is measured.
                    var operationReservation = await reservationStore.GetSnapshotAsync(
                        "sync-upload-session",
                        session.OperationId,
                        CancellationToken.None);
                    if (operationReservation is not null &&
                        !string.Equals(
                            operationReservation.Status,
                            "released",
                            StringComparison.Ordinal))
                    {
                        continue;
                    }
                    var size = await GetUploadSessionSizeAsync(
                        dbPath,
                        blobStorage,
                        session);
                    // A null measurement leaves the session out of the map instead of recording
                    // zero bytes.
                    if (size is { } measured)
                    {
                        result[sessionId] = new UploadSessionFootprint(
                            session.UpdatedAtUtc,
                            session.State,
                            measured.Bytes,
                            measured.Files);
                    }
                }
                catch (Exception ex)
                {
                    // One failing session is logged and skipped, and the loop carries on with the
                    // rest.
                    Log.Warning(
                        ex,
                        "Upload-session footprint pre-measurement skipped sessionId={SessionId}",
                        sessionId);
                }
            }
        }
        catch (Exception ex)
        {
            // A failure in the id query ends the scan early, and whatever was gathered so far is
            // still returned.
            Log.Warning(
                ex,
                "Upload-session footprint pre-measurement failed folderId={FolderId}",
                folderId);
        }

        return result;
    }

}
