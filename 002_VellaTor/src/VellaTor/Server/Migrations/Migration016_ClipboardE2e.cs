using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Migration 016 — clipboard E2E with user-managed key distribution.
///
/// Adds:
///   devices.e2e_public_key         TEXT NULL  — device's X25519 public key (base64).
///     Uploaded by device on first registration and on key rotation.
///     Allows other devices to wrap the account_key for delivery.
///
///   devices.clipboard_e2e_supported INTEGER NOT NULL DEFAULT 0  — device-level flag.
///     Set when device uploads e2e_public_key during registration or key sync.
///
///   users.clipboard_e2e_enabled    INTEGER NOT NULL DEFAULT 0  — account-level flag.
///     1 when at least one device for this user has uploaded an e2e_public_key.
///
///   users.clipboard_key_version    INTEGER NOT NULL DEFAULT 0  — incremented each time
///     the account_key is rotated.
///
///   clipboard_events.encrypted      INTEGER NOT NULL DEFAULT 0  — 1 when the event
///     carries AES-256-GCM-encrypted entries.
///   clipboard_events.client_event_id TEXT NULL          — client-supplied idempotency key.
///   clipboard_events.key_version    INTEGER NOT NULL DEFAULT 0 — users.clipboard_key_version at send time.
///
/// New table:
///   account_key_envelopes — server stores opaque envelopes; server never sees plaintext account_key.
///     user_id              TEXT NOT NULL
///     target_device_id     TEXT NOT NULL
///     key_version          INTEGER NOT NULL
///     ephemeral_public_key TEXT NOT NULL  (base64)  — sender's one-time DH public key
///     ciphertext           TEXT NOT NULL  (base64)  — AES-256-GCM(DH(e_priv, recipient_pub), account_key)
///     nonce                TEXT NOT NULL  (base64)  — 12-byte AES-GCM IV
///     created_at_utc       TEXT NOT NULL
///     PRIMARY KEY (user_id, target_device_id, key_version)
///
/// SIMPLIFICATION NOTES:
///   - Desktop clients (Windows/Linux) do not yet support clipboard E2E;
///     they always send plaintext entries. The NO RETRO DECRYPTION guarantee still holds.
///   - All mobile clients (Android, iOS, Huawei) support clipboard E2E.
///   - Idempotent via AddColumnIfMissingAsync.
///   - Down is a no-op.
/// </summary>
public sealed class Migration016_ClipboardE2e : IMigration
{
    public int Version => 16;
    public string Description =>
        "Clipboard E2E: device public keys, account key envelopes, encrypted clipboard events";

    public async Task UpAsync(DbConnection db)
    {
        // devices: add E2E public key + clipboard capability flag
        await AddTextColumnIfMissingAsync(db, "devices", "e2e_public_key");
        // All integer flags and counters here start at 0 on existing rows.
        await AddIntColumnIfMissingAsync(db, "devices", "clipboard_e2e_supported");

        // users: add clipboard E2E state
        await AddIntColumnIfMissingAsync(db, "users", "clipboard_e2e_enabled");
        await AddIntColumnIfMissingAsync(db, "users", "clipboard_key_version");

        // clipboard_events: add encryption metadata columns
        await AddIntColumnIfMissingAsync(db, "clipboard_events", "encrypted");
        // client_event_id is nullable, so events written earlier keep no idempotency key.
        await AddTextColumnIfMissingAsync(db, "clipboard_events", "client_event_id");
        await AddIntColumnIfMissingAsync(db, "clipboard_events", "key_version");

        // new table: account_key_envelopes
        await using var createCmd = db.CreateCommand();
        // The key allows one envelope per device per key version; a second insert with the same
        // triple fails unless it is handled as an upsert.
        createCmd.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS account_key_envelopes (
    user_id              TEXT NOT NULL,
    target_device_id     TEXT NOT NULL,
    key_version          INTEGER NOT NULL,
    ephemeral_public_key TEXT NOT NULL,
    ciphertext           TEXT NOT NULL,
    nonce                TEXT NOT NULL,
    created_at_utc       TEXT NOT NULL,
    PRIMARY KEY (user_id, target_device_id, key_version)
);");
        await createCmd.ExecuteNonQueryAsync();
    }

    // No rollback needed: the column additions are additive and the server continues
    // to work without them (clients that don't use E2E clipboard are unaffected).
    public Task DownAsync(DbConnection db) => Task.CompletedTask;

    /// <summary>Adds an INTEGER NOT NULL DEFAULT 0 column if it doesn't exist yet.</summary>
    private static async Task AddIntColumnIfMissingAsync(DbConnection db, string table, string column)
    {
        var exists = await DbDialect.ColumnExistsAsync(db, table, column);
        if (exists) return;

        await using var alterCmd = db.CreateCommand();
        alterCmd.CommandText = DbDialect.Ddl(
            $"ALTER TABLE {table} ADD COLUMN {column} INTEGER NOT NULL DEFAULT 0;");
        await alterCmd.ExecuteNonQueryAsync();
    }

    /// <summary>Adds a TEXT NULL column if it doesn't exist yet.</summary>
    private static async Task AddTextColumnIfMissingAsync(DbConnection db, string table, string column)
    {
        var exists = await DbDialect.ColumnExistsAsync(db, table, column);
        if (exists) return;

        await using var alterCmd = db.CreateCommand();
        alterCmd.CommandText = DbDialect.Ddl(
            $"ALTER TABLE {table} ADD COLUMN {column} TEXT NULL;");
        await alterCmd.ExecuteNonQueryAsync();
    }
}
