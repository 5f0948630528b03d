using System.Data.Common;
using VellaTor.Core.Data;

namespace VellaTor.Server;

/// <summary>
/// The decision on a device-join request, written as a compare-and-set inside the caller's
/// transaction: only a request still pending takes the decision, so two racing decisions cannot
/// both take effect.
/// </summary>
internal static class DeviceJoinDecisionWrite
{
    /// <summary>
    /// Moves the request from pending to <paramref name="status"/> ("approved" or "denied") and
    /// records when and by which device; false when it was no longer pending.
    /// </summary>
    internal static async Task<bool> TryDecideAsync(
        DbConnection connection,
        DbTransaction transaction,
        string requestId,
        string status,
        DateTimeOffset nowUtc,
        string? decidedByDeviceId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            UPDATE device_join_requests
            SET status = @status, decided_at_utc = @decided_at_utc, decided_by_device_id = @decided_by
            WHERE id = @id AND status = 'pending';
            """;
        command.AddParam("@status", status);
        command.AddParam("@decided_at_utc", nowUtc.UtcDateTime.ToString("O"));
        command.AddParam("@decided_by", decidedByDeviceId ?? (object)DBNull.Value);
        command.AddParam("@id", requestId);
        return await command.ExecuteNonQueryAsync(cancellationToken) == 1;
    }
}
