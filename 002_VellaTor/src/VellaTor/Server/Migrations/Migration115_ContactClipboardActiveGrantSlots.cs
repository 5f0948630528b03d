/*
 * Rebuilds contact_clipboard_device_grants so retired grants can be kept while each target device
 * has at most one active grant per epoch. When the table exists, one batch creates a replacement
 * table, copies every row, drops the original, renames the copy into its place and adds two
 * indexes. Without the table nothing runs.
 */
namespace VellaTor.Server.Migrations;

using System.Data.Common;
using VellaTor.Server.Data;

public sealed class Migration115_ContactClipboardActiveGrantSlots : IMigration
{
    public int Version => 115;
    public string Description =>
        "Preserve retired device grant history with unique active recipient slots";

    public async Task UpAsync(DbConnection db)
    {
        // Returning here skips the whole rebuild, including both index creations.
        if (!await DbDialect.TableExistsAsync(db, "contact_clipboard_device_grants")) return;
        await using var command = db.CreateCommand();
        // The copy names every column explicitly, so it fails if the old table lacks any of them,
        // including retired_at_utc. It also fails on a grant_epoch of 0 or less, or on two rows
        // that share relay domain, owner and join request id.
        command.CommandText = DbDialect.Ddl("""
            CREATE TABLE contact_clipboard_device_grants_v115 (
                relay_domain                TEXT NOT NULL,
                owner_user_id               TEXT NOT NULL,
                participant_id              TEXT NOT NULL,
                join_request_id             TEXT NOT NULL,
                granting_device_id          TEXT NOT NULL,
                granting_device_public_spki TEXT NOT NULL,
                granting_device_public_hash TEXT NOT NULL,
                target_device_id            TEXT NOT NULL,
                target_device_public_spki   TEXT NOT NULL,
                target_device_public_hash   TEXT NOT NULL,
                grant_epoch                 INTEGER NOT NULL,
                key_set_hash                TEXT NOT NULL,
                nonce                       TEXT NOT NULL,
                ciphertext                  TEXT NOT NULL,
                envelope_digest             TEXT NOT NULL,
                created_at_utc              TEXT NOT NULL,
                consumed_at_utc             TEXT NULL,
                retired_at_utc              TEXT NULL,
                PRIMARY KEY (relay_domain, owner_user_id, join_request_id),
                CHECK (grant_epoch > 0)
            );
            INSERT INTO contact_clipboard_device_grants_v115 (
                relay_domain, owner_user_id, participant_id, join_request_id,
                granting_device_id, granting_device_public_spki, granting_device_public_hash,
                target_device_id, target_device_public_spki, target_device_public_hash,
                grant_epoch, key_set_hash, nonce, ciphertext, envelope_digest,
                created_at_utc, consumed_at_utc, retired_at_utc
            )
            SELECT relay_domain, owner_user_id, participant_id, join_request_id,
                granting_device_id, granting_device_public_spki, granting_device_public_hash,
                target_device_id, target_device_public_spki, target_device_public_hash,
                grant_epoch, key_set_hash, nonce, ciphertext, envelope_digest,
                created_at_utc, consumed_at_utc, retired_at_utc
            FROM contact_clipboard_device_grants;

            DROP TABLE contact_clipboard_device_grants;
            ALTER TABLE contact_clipboard_device_grants_v115 RENAME TO contact_clipboard_device_grants;
            CREATE UNIQUE INDEX idx_contact_clipboard_grants_active_slot
                ON contact_clipboard_device_grants(relay_domain, owner_user_id, target_device_id, grant_epoch)
                WHERE retired_at_utc IS NULL;
            CREATE INDEX idx_contact_clipboard_grants_target
                ON contact_clipboard_device_grants(relay_domain, owner_user_id, target_device_id, retired_at_utc);
            """);
        // The partial unique index counts only rows whose retired_at_utc is NULL. Grants for the
        // same target and epoch may therefore coexist once all but one are retired, but creating
        // the index fails if the copied data already holds two active ones.
        await command.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
