using System.Data.Common;
using VellaTor.Core.Data;

namespace VellaTor.Server;

public sealed partial class DurableUploadReservationStore
{
    /// <summary>
    /// Settles a named-payload attempt hold once its blob was committed in the caller's
    /// transaction. With no retained blob the hold is released like any committed named payload.
    /// With one (the earlier attempt's blob, kept for a while after being replaced), the same hold
    /// is moved onto that blob and stays active until <paramref name="retainedExpiresAtUtc"/>, so
    /// the retained bytes stay accounted until cleanup. The caller's writer lease is dropped first.
    /// </summary>
    public static async Task RetargetOrReleaseNamedPayloadInTransactionAsync(
        DbConnection connection,
        DbTransaction transaction,
        string scope,
        string operationId,
        string writerId,
        string? retainedBlobName,
        CancellationToken cancellationToken = default,
        DateTimeOffset? retainedExpiresAtUtc = null)
    {
        if (retainedBlobName is null)
        {
            await TransferNamedPayloadToCommittedInTransactionAsync(
                connection, transaction, scope, operationId, writerId, cancellationToken);
            return;
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(writerId);
        ArgumentException.ThrowIfNullOrWhiteSpace(retainedBlobName);
        if (retainedExpiresAtUtc is null)
            throw new ArgumentNullException(nameof(retainedExpiresAtUtc), "A retained blob needs a hold expiry.");
        var row = await ReadRowAsync(connection, transaction, scope, operationId, cancellationToken)
            ?? throw new InvalidOperationException("The named payload reservation is missing.");
        if (row.PayloadBlobName is null)
            throw new InvalidOperationException(
                "Chunked holds must use the committed transfer without a payload name.");
        if (row.Status is not ("active" or "finalizing"))
            throw new InvalidOperationException($"Named payload reservation cannot be retargeted from {row.Status}.");

        await DeleteWriterLeaseAsync(connection, transaction, scope, operationId, writerId, cancellationToken, reaping: true);
        if (await CountWritersAsync(connection, transaction, scope, operationId, cancellationToken) > 0)
            throw new InvalidOperationException("Cannot retarget a named payload while another blob writer is active.");

        await using DbCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"UPDATE durable_upload_reservations
SET payload_blob_name = @retained, status = 'active', expires_at_utc = @expires_at, updated_at_utc = @now
WHERE scope = @scope AND operation_id = @operation_id AND status IN ('active', 'finalizing');";
        AddKey(command, scope, operationId);
        command.AddParam("@retained", retainedBlobName);
        command.AddParam("@expires_at", retainedExpiresAtUtc.Value.ToUniversalTime().ToString("O"));
        command.AddParam("@now", DateTimeOffset.UtcNow.ToString("O"));
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new InvalidOperationException("The named payload reservation changed during retarget.");
    }
}
