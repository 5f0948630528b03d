using System.Data.Common;
using VellaTor.Core.Data;

internal partial class Program
{
    /// <summary>
    /// Moves the upload operation that produced the file record <paramref name="fileRecordId"/>
    /// (its staged blob has the same id) to <paramref name="state"/>, inside the caller's
    /// transaction, so the state change commits or rolls back with the caller's own update.
    /// An operation with no such record is left alone.
    /// </summary>
    internal static async Task RecordUploadOperationStateAsync(
        DbConnection connection,
        DbTransaction transaction,
        string fileRecordId,
        UploadOperationState state,
        string? error)
    {
        var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
            UPDATE upload_operations
            SET state = @state, last_error = @last_error, updated_at_utc = @updated_at_utc
            WHERE file_record_id = @file_record_id;
            """;
        // Stored as the lower-case enum name, as the full RecordUploadOperationStateAsync does.
        cmd.AddParam("@state", state.ToString().ToLowerInvariant());
        cmd.AddParam("@last_error", (object?)error ?? DBNull.Value);
        cmd.AddParam("@updated_at_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
        cmd.AddParam("@file_record_id", fileRecordId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Marks the upload operation of the file record <paramref name="fileRecordId"/> with
    /// <paramref name="state"/> (for example acked) and clears its last error.
    /// </summary>
    internal static Task UpdateUploadOperationForRecordAsync(
        DbConnection connection,
        DbTransaction transaction,
        string fileRecordId,
        UploadOperationState state) =>
        RecordUploadOperationStateAsync(connection, transaction, fileRecordId, state, null);

    /// <summary>
    /// The state of an <c>upload_operations</c> row: stored as the lower-case member name
    /// ("staged", "acked", "expired", "failed"), read back in any letter case. Any other text is a
    /// corrupt row and throws rather than guessing a state.
    /// </summary>
    internal static UploadOperationState ParseUploadState(string value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            "staged" => UploadOperationState.Staged,
            "acked" => UploadOperationState.Acked,
            "expired" => UploadOperationState.Expired,
            "failed" => UploadOperationState.Failed,
            _ => throw new InvalidDataException($"Unknown upload operation state '{value}'.")
        };
}
