using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Gives manual_transfers the columns an account-addressed handoff needs rather than leaving that
/// as pure client-side bookkeeping: a recipient identity, a copy of both ends' display names (a
/// per-device VellaTorSettings.Display fallback is not an account-wide name, and reading one back
/// for another member's device would have nothing to fall back to), and separate accept/decline
/// timestamps so a recipient can pause without conflating that with any of the four download-facing
/// statuses. The index backs the recipient's coalesced inbox poll the same way
/// idx_manual_transfers_contact backs the sender's.
/// </summary>
public sealed class Migration070_ContactAddressedTransfers : IMigration
{
    public int Version => 70;
    public string Description => "Allow a manual transfer to be addressed to a contact and claimed by one of their devices";

    public async Task UpAsync(DbConnection db)
    {
        // All five columns are nullable, so existing device-to-device transfers keep NULL
        // recipient and offer fields. Each add is skipped when the column already exists.
        await MigrationRunner.AddColumnIfMissingAsync(db, "manual_transfers", "recipient_user_id", "TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(db, "manual_transfers", "sender_display_name", "TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(db, "manual_transfers", "recipient_display_name", "TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(db, "manual_transfers", "offer_accepted_at_utc", "TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(db, "manual_transfers", "offer_declined_at_utc", "TEXT NULL");

        await using var index = db.CreateCommand();
        // Key order (recipient_user_id, status) lets a recipient's inbox filter by status without
        // a scan.
        index.CommandText = DbDialect.Ddl("""
            CREATE INDEX IF NOT EXISTS idx_manual_transfers_recipient
            ON manual_transfers (recipient_user_id, status);
        """);
        await index.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
