using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Backs the v0.2.672 conversion fallback: when a renewal or change of plan cannot be inferred
/// from the update carrier, the oldest completed transaction on a subscription is looked up.
/// </summary>
public sealed class Migration064_PaddleConversionLookupIndex : IMigration
{
    public int Version => 64;
    public string Description => "Paddle purchase conversion fallback lookup index";

    /// <summary>
    /// Column order supports looking up a subscription's rows by status and reading them oldest
    /// first by occurred_at, with transaction_id breaking ties.
    /// </summary>
    public async Task UpAsync(DbConnection db)
    {
        await using var command = db.CreateCommand();
        command.CommandText = DbDialect.Ddl("""
            CREATE INDEX IF NOT EXISTS idx_paddle_transactions_subscription_conversion
                ON paddle_transactions(subscription_id, status, occurred_at, transaction_id);
            """);
        await command.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
