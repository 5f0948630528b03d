using System.Data.Common;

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
}
