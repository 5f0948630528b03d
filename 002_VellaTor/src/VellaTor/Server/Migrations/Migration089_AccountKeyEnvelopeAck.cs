/*
 * Adds a key revision column to devices, plus identity and acknowledgement columns to
 * account_key_envelopes, through two local helpers. It then seeds revisions and builds a readiness
 * index. The seed UPDATE must run after the revision column exists, and it relies on that column
 * starting at 0 for every existing device. Down changes nothing.
 */
namespace VellaTor.Server.Migrations;

/// <summary>
/// Binds account key envelopes to the recipient device's public key fingerprint and
/// key revision, and records the recipient's acknowledgement.
///
/// Existing devices that already hold a public key start at key revision 1; devices
/// without one keep revision 0.
/// </summary>
public sealed class Migration089_AccountKeyEnvelopeAck : IMigration
{
    public int Version => 89;
    public string Description => "account clipboard envelope identity, device-key revision, and recipient acknowledgement";

    public async Task UpAsync(System.Data.Common.DbConnection db)
    {
        await AddIntColumnAsync(db, "devices", "e2e_public_key_revision", notNull: true);

        await AddTextColumnAsync(db, "account_key_envelopes", "recipient_public_key_fingerprint");
        await AddIntColumnAsync(db, "account_key_envelopes", "recipient_public_key_revision", notNull: true);
        await AddTextColumnAsync(db, "account_key_envelopes", "envelope_fingerprint");
        await AddTextColumnAsync(db, "account_key_envelopes", "acknowledged_at_utc");

        // Example: a device at revision 0 with a stored key becomes 1, while one whose key is
        // NULL, empty or only spaces stays 0. Rows already above 0 are left alone, so a second run
        // changes nothing.
        await using (var seedRevision = db.CreateCommand())
        {
            seedRevision.CommandText = @"UPDATE devices
SET e2e_public_key_revision = 1
WHERE e2e_public_key_revision = 0
  AND e2e_public_key IS NOT NULL
  AND TRIM(e2e_public_key) <> '';";
            await seedRevision.ExecuteNonQueryAsync();
        }

        // The index is created last, after every column it covers has been added.
        await using var index = db.CreateCommand();
        index.CommandText = VellaTor.Server.Data.DbDialect.Ddl(@"CREATE INDEX IF NOT EXISTS ix_account_key_envelopes_readiness
ON account_key_envelopes(user_id, target_device_id, key_version, recipient_public_key_revision);");
        await index.ExecuteNonQueryAsync();
    }

    public Task DownAsync(System.Data.Common.DbConnection db)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Skips the ALTER when DbDialect.ColumnExistsAsync reports the column, so a repeated run adds
    /// nothing twice.
    /// </summary>
    private static async Task AddTextColumnAsync(System.Data.Common.DbConnection db, string table, string column)
    {
        if (await VellaTor.Server.Data.DbDialect.ColumnExistsAsync(db, table, column))
            return;
        await using var command = db.CreateCommand();
        command.CommandText = VellaTor.Server.Data.DbDialect.Ddl($"ALTER TABLE {table} ADD COLUMN {column} TEXT NULL;");
        await command.ExecuteNonQueryAsync();
    }

    private static async Task AddIntColumnAsync(System.Data.Common.DbConnection db, string table, string column, bool notNull)
    {
        if (await VellaTor.Server.Data.DbDialect.ColumnExistsAsync(db, table, column))
            return;
        await using var command = db.CreateCommand();
        // A NOT NULL column added to a table that already has rows needs a DEFAULT to fill them,
        // so the NOT NULL form carries DEFAULT 0.
        var suffix = notNull ? " INTEGER NOT NULL DEFAULT 0" : " INTEGER NULL";
        command.CommandText = VellaTor.Server.Data.DbDialect.Ddl($"ALTER TABLE {table} ADD COLUMN {column}{suffix};");
        await command.ExecuteNonQueryAsync();
    }
}
