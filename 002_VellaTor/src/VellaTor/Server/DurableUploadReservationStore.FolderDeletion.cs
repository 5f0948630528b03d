using VellaTor.Core.Data;

namespace VellaTor.Server;

/// <summary>
/// The folder deletion's part of the reservation store: the recovery checkpoints its upload
/// sessions leave, and the resolution of each session it fenced.
/// </summary>
public sealed partial class DurableUploadReservationStore
{
    /// <summary>
    /// Deletes the recovery checkpoints (recovery identity and finalization output rows) of upload
    /// sessions that are gone and whose operation holds no live reservation. These rows carry no
    /// folder, so once a deleted folder's sessions went its dead checkpoints are among these;
    /// checkpoints of an operation still holding a reservation stay for the orphan reconcile.
    /// </summary>
    internal async Task<int> DeleteFolderCheckpointsAsync(string dbPath, string folderId)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var deleted = 0;
        foreach (var table in new[] { "upload_session_recovery_identities", "upload_session_finalization_outputs" })
        {
            await using var command = connection.CreateCommand();
            command.CommandText = $"""
                DELETE FROM {table}
                WHERE reservation_scope = 'sync-upload-session'
                  AND session_id NOT IN (SELECT session_id FROM upload_sessions)
                  AND NOT EXISTS (SELECT 1 FROM durable_upload_reservations r
                                  WHERE r.scope = {table}.reservation_scope AND r.operation_id = {table}.operation_id
                                    AND r.status <> 'released');
                """;
            deleted += await command.ExecuteNonQueryAsync();
        }
        Serilog.Log.Information("Folder {FolderId} deletion removed {Count} dead upload checkpoint row(s)", folderId, deleted);
        return deleted;
    }

    /// <summary>
    /// Resolves one upload session a folder deletion fenced, once its payload set was cleaned up:
    /// its recovery rows go and its reservation is released.
    /// </summary>
    internal async Task MarkResolvedAsync(string dbPath, string operationId, string payloadSetId, CancellationToken ct)
    {
        await using (var connection = ServerDb.Create(dbPath))
        {
            await connection.OpenAsync(ct);
            foreach (var table in new[] { "upload_session_recovery_identities", "upload_session_finalization_outputs" })
            {
                await using var command = connection.CreateCommand();
                command.CommandText = $"DELETE FROM {table} WHERE reservation_scope = 'sync-upload-session' AND operation_id = @operation_id AND session_id = @session_id;";
                command.AddParam("@operation_id", operationId);
                command.AddParam("@session_id", payloadSetId);
                await command.ExecuteNonQueryAsync(ct);
            }
        }
        await ReleaseAfterCleanupAsync("sync-upload-session", operationId, ct);
    }
}
