using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Data;

namespace VellaTor.Server;

/// <summary>
/// Device-revocation invalidation for pending join requests. Deliberately dialect-free SQL
/// (no RETURNING, aggregates, or window functions) so SQLite and Postgres parity holds by
/// construction rather than by parity tests alone.
/// </summary>
internal static class RevokedDeviceJoinRequests
{
    internal const string CancelledStatus = "cancelled";

    /// <summary>
    /// The shared decision for which requests a device revocation makes stale: a
    /// bearer-bound request whose joining device belongs to the requesting account and was
    /// revoked at or after the request was created.
    /// </summary>
    internal static string StalePredicate(string alias) => $$"""
        ({{alias}}.bearer_bound = 1 AND EXISTS (SELECT 1 FROM devices revoked_device
                WHERE revoked_device.id = {{alias}}.joining_device_id
                  AND revoked_device.user_id = {{alias}}.account_user_id
                  AND revoked_device.revoked_at_utc IS NOT NULL
                  AND revoked_device.revoked_at_utc >= {{alias}}.created_at_utc))
        """;

    /// <summary>
    /// The creation cutoff for cancellation: the revocation time, but never later than now.
    /// </summary>
    private static DateTimeOffset CutoffUtc(DateTimeOffset revokedAtUtc)
    {
        // A revocation time later than now widens the cutoff to include requests created up to
        // that time; an earlier time is raised to now, so requests created after revocation and
        // before this call are also cancelled.
        var now = DateTimeOffset.UtcNow;
        return now < revokedAtUtc ? revokedAtUtc : now;
    }

    /// <summary>
    /// Cancels the pending bearer-bound join requests of a revoked device, in the revoking
    /// transaction. Returns rows cancelled.
    /// </summary>
    internal static async Task<int> CancelPendingForRevokedDeviceAsync(
        DbConnection db, DbTransaction transaction,
        string ownerUserId, string deviceId, DateTimeOffset revokedAtUtc,
        CancellationToken cancellationToken = default)
    {
        using var command = db.CreateCommand();
        command.Transaction = transaction;
        // Only pending bearer-bound rows are touched, so already decided requests keep their
        // outcome and the returned count covers only newly cancelled rows.
        command.CommandText = """
            UPDATE device_join_requests
            SET status = @cancelled, decided_at_utc = @now, decided_by_device_id = NULL
            WHERE account_user_id = @owner AND joining_device_id = @device
              AND status = 'pending' AND bearer_bound = 1 AND created_at_utc <= @cutoff;
            """;
        command.AddParam("@cancelled", CancelledStatus);
        // The decision time is recorded as the revocation time, not the time this runs.
        command.AddParam("@now", revokedAtUtc.UtcDateTime.ToString("O"));
        command.AddParam("@cutoff", CutoffUtc(revokedAtUtc).UtcDateTime.ToString("O"));
        command.AddParam("@owner", ownerUserId);
        command.AddParam("@device", deviceId);
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Cancels pending bearer-bound requests of an account revoked as a whole, in the same
    /// transaction as the revocation. Returns rows cancelled.
    /// </summary>
    internal static async Task<int> CancelPendingForRevokedAccountAsync(
        DbConnection db, DbTransaction transaction,
        string ownerUserId, DateTimeOffset revokedAtUtc,
        CancellationToken cancellationToken = default)
    {
        using var command = db.CreateCommand();
        command.Transaction = transaction;
        // Same rule as the per-device cancel, but across every joining device of the account.
        command.CommandText = """
            UPDATE device_join_requests
            SET status = @cancelled, decided_at_utc = @now, decided_by_device_id = NULL
            WHERE account_user_id = @owner AND status = 'pending' AND bearer_bound = 1
              AND created_at_utc <= @cutoff;
            """;
        command.AddParam("@cancelled", CancelledStatus);
        command.AddParam("@now", revokedAtUtc.UtcDateTime.ToString("O"));
        command.AddParam("@cutoff", CutoffUtc(revokedAtUtc).UtcDateTime.ToString("O"));
        command.AddParam("@owner", ownerUserId);
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Whether the given request matches <see cref="StalePredicate"/>.
    /// </summary>
    internal static async Task<bool> IsStaleAsync(
        DbConnection db, DbTransaction transaction,
        string requestId,
        CancellationToken cancellationToken = default)
    {
        using var command = db.CreateCommand();
        command.Transaction = transaction;
        // Reuses the shared predicate so this check and any other SQL built on it cannot drift
        // apart.
        command.CommandText = "SELECT 1 FROM device_join_requests r\nWHERE r.id = @id AND "
            + StalePredicate("r") + "\nLIMIT 1;";
        command.AddParam("@id", requestId);
        var found = await command.ExecuteScalarAsync(cancellationToken);
        return found != null;
    }

    /// <summary>
    /// Cancels one still-pending request. Returns whether exactly one row was cancelled.
    /// </summary>
    internal static async Task<bool> CancelStaleAsync(
        DbConnection db, DbTransaction transaction,
        string requestId, DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        using var command = db.CreateCommand();
        command.Transaction = transaction;
        // Does not recheck staleness; the pending guard makes a second call, or a request decided
        // meanwhile, return false.
        command.CommandText = """
            UPDATE device_join_requests
            SET status = @cancelled, decided_at_utc = @now, decided_by_device_id = NULL
            WHERE id = @id AND status = 'pending';
            """;
        command.AddParam("@cancelled", CancelledStatus);
        command.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
        command.AddParam("@id", requestId);
        return await command.ExecuteNonQueryAsync(cancellationToken) == 1;
    }
}
