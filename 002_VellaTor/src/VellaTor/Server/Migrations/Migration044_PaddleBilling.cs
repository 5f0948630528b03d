/*
 * Creates four tables that hold billing data: webhook events received, customers, subscriptions
 * and transactions. Each table gets an index on the column that links its rows to a user or a
 * customer. Every statement uses IF NOT EXISTS, so a re-run leaves existing tables and data
 * untouched, and DownAsync drops nothing.
 */
using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

public sealed class Migration044_PaddleBilling : IMigration
{
    public int Version => 44;
    public string Description => "Paddle billing mirror and webhook idempotency";

    public async Task UpAsync(DbConnection db)
    {
        await using var command = db.CreateCommand();
        // paddle_webhook_events is keyed on event_id, so a second insert with the same event id
        // fails on the primary key. The other three tables record both occurred_at and updated_at,
        // and no foreign keys link them, so a subscription or transaction row can be stored before
        // its customer row exists. Totals, period ends and timestamps are all stored as TEXT.
        command.CommandText = DbDialect.Ddl("""
            CREATE TABLE IF NOT EXISTS paddle_webhook_events (
                event_id       TEXT PRIMARY KEY,
                event_type     TEXT NOT NULL,
                occurred_at    TEXT NOT NULL,
                processed_at   TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS paddle_customers (
                customer_id    TEXT PRIMARY KEY,
                email          TEXT NULL,
                user_id        TEXT NULL,
                occurred_at    TEXT NOT NULL,
                updated_at     TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_paddle_customers_user_id
                ON paddle_customers(user_id);

            CREATE TABLE IF NOT EXISTS paddle_subscriptions (
                subscription_id       TEXT PRIMARY KEY,
                customer_id           TEXT NOT NULL,
                status                TEXT NOT NULL,
                product_id            TEXT NULL,
                price_id              TEXT NULL,
                scheduled_action      TEXT NULL,
                current_period_ends_at TEXT NULL,
                occurred_at           TEXT NOT NULL,
                updated_at            TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_paddle_subscriptions_customer_id
                ON paddle_subscriptions(customer_id);

            CREATE TABLE IF NOT EXISTS paddle_transactions (
                transaction_id TEXT PRIMARY KEY,
                customer_id    TEXT NULL,
                subscription_id TEXT NULL,
                status         TEXT NOT NULL,
                currency_code  TEXT NULL,
                total          TEXT NULL,
                occurred_at    TEXT NOT NULL,
                updated_at     TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_paddle_transactions_customer_id
                ON paddle_transactions(customer_id);
            """);
        await command.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
