using System.Data.Common;
using VellaTor.Core.Data;

namespace VellaTor.Server;

/// <summary>
/// The joining device withdrawing its own pending link request. Only the device the request
/// names, presenting the request's poll token (compared as its hash), may cancel it, and only
/// while it is still pending; runs in the caller's transaction.
/// </summary>
internal static class DeviceJoinCancellation
{
    internal enum Outcome
    {
        Cancelled,
        RequestNotFound,
        AlreadyDecided,
    }

    internal static async Task<Outcome> CancelAsync(
        DbConnection db,
        DbTransaction transaction,
        string requestId,
        string joiningDeviceId,
        string pollTokenHash,
        CancellationToken cancellationToken = default)
    {
        await using (var cancel = db.CreateCommand())
        {
            cancel.Transaction = transaction;
            cancel.CommandText = """
                UPDATE device_join_requests
                SET status = @cancelled, decided_at_utc = @now, decided_by_device_id = NULL
                WHERE id = @id AND joining_device_id = @device AND poll_token_hash = @poll_token_hash
                  AND status = 'pending';
                """;
            cancel.AddParam("@cancelled", RevokedDeviceJoinRequests.CancelledStatus);
            cancel.AddParam("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
            cancel.AddParam("@id", requestId);
            cancel.AddParam("@device", joiningDeviceId.Trim());
            cancel.AddParam("@poll_token_hash", pollTokenHash);
            if (await cancel.ExecuteNonQueryAsync(cancellationToken) == 1)
                return Outcome.Cancelled;
        }

        // Nothing changed: either the request is not this device's (or the token is wrong), which
        // answers like an unknown id, or it was already decided.
        await using var exists = db.CreateCommand();
        exists.Transaction = transaction;
        exists.CommandText = """
            SELECT 1 FROM device_join_requests
            WHERE id = @id AND joining_device_id = @device AND poll_token_hash = @poll_token_hash
            LIMIT 1;
            """;
        exists.AddParam("@id", requestId);
        exists.AddParam("@device", joiningDeviceId.Trim());
        exists.AddParam("@poll_token_hash", pollTokenHash);
        return await exists.ExecuteScalarAsync(cancellationToken) is null
            ? Outcome.RequestNotFound
            : Outcome.AlreadyDecided;
    }
}
