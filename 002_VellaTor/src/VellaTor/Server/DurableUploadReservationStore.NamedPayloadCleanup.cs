using System.Data.Common;
using VellaTor.Core.Data;

namespace VellaTor.Server;

public sealed partial class DurableUploadReservationStore
{
    /// <summary>
    /// Fences a named payload blob for deletion under the admission gate: the reservations that
    /// name it move to <c>cleanup_pending</c> unless a live writer or a finalizing reservation
    /// still needs it (see <see cref="NamedPayloadCleanupScope"/>). The caller deletes the blob only
    /// on CleanupPending and then calls <see cref="ReleaseNamedPayloadBlobAfterVerifiedCleanupAsync"/>.
    /// </summary>
    public Task<DurableNamedPayloadBlobCleanupDisposition> TryBeginNamedPayloadBlobCleanupAsync(
        string payloadBlobName,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(payloadBlobName);
        var scope = new NamedPayloadCleanupScope(this, payloadBlobName);
        return ExecuteAdmissionAsync(scope.ResolveDispositionAsync, cancellationToken);
    }

    /// <summary>
    /// Releases the holds of every reservation fenced for the blob once its deletion was verified:
    /// only rows in <c>cleanup_pending</c> are released, so a reservation that took the blob again
    /// in the meantime keeps its hold. Returns the number of reservations released.
    /// </summary>
    public Task<int> ReleaseNamedPayloadBlobAfterVerifiedCleanupAsync(
        string payloadBlobName,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(payloadBlobName);
        return ExecuteAdmissionAsync(async (connection, transaction, ct) =>
        {
            await using DbCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                UPDATE durable_upload_reservations
                SET user_hold_bytes = 0, global_hold_bytes = 0, status = 'released',
                    updated_at_utc = @now, released_at_utc = @now
                WHERE payload_blob_name = @blob_name AND status = 'cleanup_pending';
                """;
            command.AddParam("@blob_name", payloadBlobName);
            command.AddParam("@now", DateTimeOffset.UtcNow.ToString("O"));
            return await command.ExecuteNonQueryAsync(ct);
        }, cancellationToken);
    }
}
