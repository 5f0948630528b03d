using System.Data.Common;
using VellaTor.Core.Data;

namespace VellaTor.Server;

public sealed partial class DurableUploadReservationStore
{
    /// <summary>
    /// Commits a named-payload reservation inside the caller's transaction: the caller's writer
    /// lease is removed, and the row is released with both holds zeroed. A released row makes
    /// named-payload cleanup report Released, so the blob that is now committed is never deleted
    /// by it (cleanup deletes only after CleanupStarted or CleanupPending).
    /// </summary>
    public static async Task TransferNamedPayloadToCommittedInTransactionAsync(
        DbConnection connection,
        DbTransaction transaction,
        string scope,
        string operationId,
        string writerId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(writerId);
        var row = await ReadRowAsync(connection, transaction, scope, operationId, cancellationToken)
            ?? throw new InvalidOperationException("The named payload reservation is missing.");
        if (row.PayloadBlobName is null)
            throw new InvalidOperationException(
                "Chunked holds must use the committed transfer without a payload name.");
        // A row already in cleanup may have lost its blob, so it can no longer be committed.
        if (row.Status is not ("active" or "finalizing"))
            throw new InvalidOperationException($"Named payload reservation cannot commit from {row.Status}.");

        // The caller's own lease goes first, in the same transaction, so it does not block the commit.
        await DeleteWriterLeaseAsync(connection, transaction, scope, operationId, writerId, cancellationToken, reaping: true);
        if (await CountWritersAsync(connection, transaction, scope, operationId, cancellationToken) > 0)
            throw new InvalidOperationException("Cannot commit a named payload while another blob writer is active.");

        await using DbCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"UPDATE durable_upload_reservations
SET user_hold_bytes = 0, global_hold_bytes = 0, status = 'released',
    updated_at_utc = @now, released_at_utc = @now
WHERE scope = @scope AND operation_id = @operation_id AND status IN ('active', 'finalizing');";
        AddKey(command, scope, operationId);
        command.AddParam("@now", DateTimeOffset.UtcNow.ToString("O"));
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new InvalidOperationException("The named payload reservation changed during commit.");
    }
}
