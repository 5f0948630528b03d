using VellaTor.Core.Data;

namespace VellaTor.Server;

/// <summary>
/// One operation at a time per Paddle subscription (paddle_subscription_operations): a scheduled
/// downgrade, an immediate plan change and the plan-change worker take a lease before they call
/// Paddle, so two of them never change the same subscription at once. A lease left behind by a
/// crashed holder expires and can then be taken again.
/// </summary>
internal sealed class PaddleSubscriptionOperationStore(string databasePath)
{
    /// <summary>How long a lease protects its subscription when it is not released.</summary>
    internal static readonly TimeSpan LeaseLifetime = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Takes the lease on the subscription for <paramref name="purpose"/>; null while another,
    /// unexpired lease holds it.
    /// </summary>
    internal async Task<PaddleSubscriptionOperationLease?> TryAcquireAsync(string subscriptionId, string purpose, DateTimeOffset nowUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subscriptionId);
        var lease = new PaddleSubscriptionOperationLease(
            subscriptionId, Guid.NewGuid().ToString("N"), purpose, nowUtc.Add(LeaseLifetime));

        await using var connection = ServerDb.Create(databasePath);
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        await using (var expired = connection.CreateCommand())
        {
            expired.Transaction = transaction;
            expired.CommandText = "DELETE FROM paddle_subscription_operations WHERE subscription_id = @subscription_id AND expires_at_utc <= @now;";
            expired.AddParam("@subscription_id", subscriptionId);
            expired.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
            await expired.ExecuteNonQueryAsync();
        }

        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
            INSERT INTO paddle_subscription_operations (subscription_id, operation_id, purpose, acquired_at_utc, expires_at_utc)
            VALUES (@subscription_id, @operation_id, @purpose, @acquired_at_utc, @expires_at_utc)
            ON CONFLICT(subscription_id) DO NOTHING;
            """;
        insert.AddParam("@subscription_id", subscriptionId);
        insert.AddParam("@operation_id", lease.OperationId);
        insert.AddParam("@purpose", purpose);
        insert.AddParam("@acquired_at_utc", nowUtc.UtcDateTime.ToString("O"));
        insert.AddParam("@expires_at_utc", lease.ExpiresAtUtc.UtcDateTime.ToString("O"));
        var inserted = await insert.ExecuteNonQueryAsync();
        await transaction.CommitAsync();
        return inserted == 1 ? lease : null;
    }

    /// <summary>Gives the lease back; a lease that already expired and was taken by another holder is left alone.</summary>
    internal async Task ReleaseAsync(PaddleSubscriptionOperationLease lease)
    {
        ArgumentNullException.ThrowIfNull(lease);
        await using var connection = ServerDb.Create(databasePath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM paddle_subscription_operations WHERE subscription_id = @subscription_id AND operation_id = @operation_id;";
        command.AddParam("@subscription_id", lease.SubscriptionId);
        command.AddParam("@operation_id", lease.OperationId);
        await command.ExecuteNonQueryAsync();
    }
}
