/*
 * Creates a reconcile state table that holds one text revision per customer id. It also adds a
 * reconciliation_absent flag to paddle_subscriptions, where existing rows get 0. Down changes
 * nothing.
 */
namespace VellaTor.Server.Migrations;

public sealed class Migration097_PaddleSubscriptionObservation : IMigration
{
    public int Version => 97;
    public string Description => "Paddle subscription snapshot commit fences and absence provenance";

    public async Task UpAsync(System.Data.Common.DbConnection db)
    {
        await using var command = db.CreateCommand();
        // With customer_id as the primary key, each customer can have only one revision row.
        command.CommandText = VellaTor.Server.Data.DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS paddle_subscription_reconcile_state (
    customer_id TEXT PRIMARY KEY,
    revision TEXT NOT NULL
);");
        await command.ExecuteNonQueryAsync();

        await MigrationRunner.AddColumnIfMissingAsync(
            db,
            "paddle_subscriptions",
            "reconciliation_absent",
            "INTEGER NOT NULL DEFAULT 0");
    }

    public Task DownAsync(System.Data.Common.DbConnection db) => Task.CompletedTask;
}
