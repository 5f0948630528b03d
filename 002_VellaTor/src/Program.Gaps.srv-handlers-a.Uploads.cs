using System.Data.Common;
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
}
