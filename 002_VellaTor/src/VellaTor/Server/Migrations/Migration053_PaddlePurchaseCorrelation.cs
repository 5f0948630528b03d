/*
 * Creates the tables behind Paddle checkout correlation, Paddle adjustments and a per-user daily
 * transfer count, and sends all three tables and their indexes as one DDL batch. Every statement
 * carries IF NOT EXISTS, so a second run over a database that already has them changes nothing,
 * and DownAsync leaves them in place.
 */
using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

public sealed class Migration053_PaddlePurchaseCorrelation : IMigration
{
    public int Version => 53;
    public string Description => "Authenticated Paddle checkout correlation and lifecycle state";

    public async Task UpAsync(DbConnection db)
    {
        await using var command = db.CreateCommand();
        // Columns declared NULL (upgrade_moment, linked_customer_id, transaction_id,
        // subscription_id, consumed_at) may be left empty by an insert, and every other column
        // must be supplied. The (user_id, created_at) index serves per-user lookups ordered by
        // creation time. The composite key of plan_daily_usage allows one row per user per
        // usage_date, so a second plain insert for the same user and date is rejected.
        command.CommandText = DbDialect.Ddl("""
            CREATE TABLE IF NOT EXISTS paddle_purchase_correlations (
                correlation_id TEXT PRIMARY KEY,
                user_id TEXT NOT NULL,
                environment TEXT NOT NULL,
                plan_id TEXT NOT NULL,
                billing_period TEXT NOT NULL,
                price_id TEXT NOT NULL,
                source TEXT NOT NULL,
                upgrade_moment TEXT NULL,
                created_at TEXT NOT NULL,
                expires_at TEXT NOT NULL,
                linked_customer_id TEXT NULL,
                transaction_id TEXT NULL,
                subscription_id TEXT NULL,
                consumed_at TEXT NULL,
                updated_at TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_paddle_purchase_correlations_user
                ON paddle_purchase_correlations(user_id, created_at);
            CREATE INDEX IF NOT EXISTS idx_paddle_purchase_correlations_customer
                ON paddle_purchase_correlations(linked_customer_id);

            CREATE TABLE IF NOT EXISTS paddle_adjustments (
                adjustment_id TEXT PRIMARY KEY,
                customer_id TEXT NOT NULL,
                transaction_id TEXT NOT NULL,
                subscription_id TEXT NULL,
                action TEXT NOT NULL,
                adjustment_type TEXT NULL,
                status TEXT NOT NULL,
                occurred_at TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_paddle_adjustments_subscription
                ON paddle_adjustments(subscription_id);

            CREATE TABLE IF NOT EXISTS plan_daily_usage (
                user_id TEXT NOT NULL,
                usage_date TEXT NOT NULL,
                transfer_count INTEGER NOT NULL,
                updated_at TEXT NOT NULL,
                PRIMARY KEY(user_id, usage_date)
            );
            """);
        await command.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
