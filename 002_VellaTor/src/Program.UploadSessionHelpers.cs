using System.Data.Common;
using Serilog;
using VellaTor.Core.Data;
using VellaTor.Core.Storage;

/// <summary>
/// Upload-operation and upload-session helpers the record store and the upload handlers call.
/// </summary>
internal partial class Program
{
    /// <summary>Inserts or updates an upload operation row (see <see cref="RecordUploadOperationStateAsync(DbConnection, DbTransaction, string, string, string, long, UploadOperationState, string?, string?)"/>).</summary>
    internal static Task UpsertUploadOperationAsync(
        DbConnection connection,
        DbTransaction transaction,
        string operationId,
        string relativePath,
        string contentHash,
        long sizeBytes,
        UploadOperationState state,
        string? fileRecordId,
        string? error) =>
        RecordUploadOperationStateAsync(connection, transaction, operationId, relativePath, contentHash, sizeBytes, state, fileRecordId, error);

    /// <summary>
    /// The bytes and indexed blob count an upload session still occupies in storage (see
    /// <see cref="MeasureUploadSessionFootprintAsync"/>); null when the session cannot be measured
    /// on its own because its operation's delete index belongs to another session.
    /// </summary>
    internal static async Task<(long Bytes, int Files)?> GetUploadSessionSizeAsync(
        string dbPath,
        IBlobStorage blobStorage,
        UploadSessionRecord session) =>
        await MeasureUploadSessionFootprintAsync(session, blobStorage, dbPath) is { } measured
            ? (measured.Item1, measured.Item2)
            : null;

    /// <summary>
    /// The session the recovery identity of a sync upload operation names; null when none was
    /// recorded.
    /// </summary>
    internal static async Task<string?> ReadUploadSessionRecoveryIdentityAsync(
        string dbPath,
        string operationId,
        CancellationToken cancellationToken)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT session_id FROM upload_session_recovery_identities
            WHERE reservation_scope = 'sync-upload-session' AND operation_id = @operation_id;
            """;
        command.AddParam("@operation_id", operationId);
        return await command.ExecuteScalarAsync(cancellationToken) as string;
    }

    /// <summary>The session row of a sync upload operation (see <see cref="GetUploadSessionByOperationIdAsync"/>).</summary>
    internal static Task<UploadSessionRecord?> ReadUploadSessionAsync(string dbPath, string operationId) =>
        GetUploadSessionByOperationIdAsync(dbPath, operationId);

    /// <summary>
    /// What the operation's recorded outputs leave to delete once its session row is gone: the
    /// session that owned them and their blob names (see <see cref="LoadUploadSessionDeleteIndexAsync"/>).
    /// </summary>
    internal static Task<(string, IReadOnlyList<string>)?> ReadUploadSessionMetadataRemovalAsync(
        string dbPath,
        string operationId,
        CancellationToken cancellationToken) =>
        LoadUploadSessionDeleteIndexAsync(dbPath, operationId, cancellationToken);

    /// <summary>
    /// Ends an upload session whose stored objects were verified gone: once nothing is left under
    /// its prefix, its chunk, session, recovery-identity and output rows are removed in one
    /// transaction and its durable hold is released. With objects still present nothing changes.
    /// </summary>
    internal static async Task ReleaseUploadSessionWithoutMetadataAsync(
        string dbPath,
        IBlobStorage blobStorage,
        string sessionId,
        string operationId,
        CancellationToken cancellationToken)
    {
        var remaining = await blobStorage.ListAsync(".upload-sessions/" + sessionId + "/", cancellationToken);
        if (remaining.Count > 0)
        {
            Log.Warning(
                "Upload-session release deferred: {Count} object(s) remain sessionId={SessionId}",
                remaining.Count,
                sessionId);
            return;
        }

        await using (var connection = ServerDb.Create(dbPath))
        {
            await connection.OpenAsync(cancellationToken);
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            foreach (var sql in new[]
            {
                "DELETE FROM upload_session_chunks WHERE session_id = @session_id;",
                "DELETE FROM upload_sessions WHERE session_id = @session_id AND operation_id = @operation_id;",
                "DELETE FROM upload_session_recovery_identities WHERE reservation_scope = 'sync-upload-session' AND operation_id = @operation_id AND session_id = @session_id;",
                "DELETE FROM upload_session_finalization_outputs WHERE reservation_scope = 'sync-upload-session' AND operation_id = @operation_id AND session_id = @session_id;",
            })
            {
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = sql;
                command.AddParam("@session_id", sessionId);
                command.AddParam("@operation_id", operationId);
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
            await transaction.CommitAsync(cancellationToken);
        }

        await durableUploadReservationStore.ReleaseAfterCleanupAsync("sync-upload-session", operationId, cancellationToken);
    }

    /// <summary>
    /// Moves an open upload session untouched for <paramref name="sessionTtl"/> to aborted (any open
    /// session once its abandoned finalization was recovered) and returns its chunk blob names;
    /// null when the session is gone, no longer open, or still within its time to live.
    /// </summary>
    internal static async Task<IReadOnlyList<string>?> ReadUploadSessionExpiryTransitionAsync(
        string dbPath,
        string sessionId,
        string operationId,
        TimeSpan sessionTtl,
        bool abandonedFinalizationRecovered)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        string? updatedAtRaw;
        await using (var read = connection.CreateCommand())
        {
            read.CommandText = """
                SELECT updated_at_utc FROM upload_sessions
                WHERE session_id = @session_id AND operation_id = @operation_id AND state = 'open';
                """;
            read.AddParam("@session_id", sessionId);
            read.AddParam("@operation_id", operationId);
            updatedAtRaw = await read.ExecuteScalarAsync() as string;
        }
        if (updatedAtRaw is null)
            return null;
        var nowUtc = DateTimeOffset.UtcNow;
        if (!abandonedFinalizationRecovered && DateTimeOffset.Parse(updatedAtRaw) > nowUtc - sessionTtl)
            return null;

        await using var transaction = await connection.BeginTransactionAsync();
        await using (var expire = connection.CreateCommand())
        {
            expire.Transaction = transaction;
            // Matching the timestamp read above means a session touched in between stays open.
            expire.CommandText = """
                UPDATE upload_sessions
                SET state = 'aborted', updated_at_utc = @now, completed_at_utc = COALESCE(completed_at_utc, @now)
                WHERE session_id = @session_id AND operation_id = @operation_id
                  AND state = 'open' AND updated_at_utc = @read_updated_at;
                """;
            expire.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
            expire.AddParam("@session_id", sessionId);
            expire.AddParam("@operation_id", operationId);
            expire.AddParam("@read_updated_at", updatedAtRaw);
            if (await expire.ExecuteNonQueryAsync() != 1)
                return null;
        }

        var chunkBlobNames = new List<string>();
        await using (var chunks = connection.CreateCommand())
        {
            chunks.Transaction = transaction;
            chunks.CommandText = "SELECT blob_name FROM upload_session_chunks WHERE session_id = @session_id;";
            chunks.AddParam("@session_id", sessionId);
            await using var reader = await chunks.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                if (!reader.IsDBNull(0) && !string.IsNullOrWhiteSpace(reader.GetString(0)))
                    chunkBlobNames.Add(reader.GetString(0));
            }
        }
        await transaction.CommitAsync();
        return chunkBlobNames;
    }

    /// <summary>Where chunk temp files of an upload session go under the storage root (the root of them all for an empty id).</summary>
    internal static string UploadChunkTempDirectory(string storageRoot, string sessionId) =>
        string.IsNullOrEmpty(sessionId)
            ? GetStorageTempDirectory(storageRoot, "upload-chunks")
            : Path.Combine(GetStorageTempDirectory(storageRoot, "upload-chunks"), sessionId);

    /// <summary>The blob-name prefix under which a share upload's chunks and metadata are staged.</summary>
    internal static string ShareUploadDirectoryPrefix(string uploadId) => ".share-uploads/" + uploadId + "/";

    /// <summary>The staged metadata blob of a share upload.</summary>
    internal static string ShareUploadMetaBlob(string uploadId) => ShareUploadDirectoryPrefix(uploadId) + "meta.json";

    /// <summary>The whole content of a stored blob; null when the store does not hold it.</summary>
    internal static async Task<byte[]> ReadAllBytesAsync(IBlobStorage storage, string blobName, CancellationToken cancellationToken)
    {
        if (!await storage.ExistsAsync(blobName, cancellationToken))
            return null!;
        await using var stream = await storage.OpenReadAsync(blobName, cancellationToken);
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, cancellationToken);
        return buffer.ToArray();
    }
}
