using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Adds the recipient device public-key fingerprint to folder-key
/// envelope rows. This lets the folder-key variant preflight verify that
/// a recipient's X25519 envelope was wrapped for the exact key material
/// the server is about to encrypt the folder body with. Additive only:
/// legacy rows keep NULL and are rejected for folder-body content rows;
/// recipient re-registration replaces advertised E2E keys before the server
/// requests a fresh encrypted content-key envelope.
/// </summary>
public sealed class Migration039_FolderKeyEnvelopeRecipientFingerprint : IMigration
{
    public int Version => 39;

    public string Description => "folder-key envelope recipient public-key fingerprint";

    public async Task UpAsync(DbConnection db)
    {
        var hasColumn = await DbDialect.ColumnExistsAsync(
            db, "folder_key_envelopes", "recipient_public_key_fingerprint");
        if (!hasColumn)
        {
            await using var addFingerprint = db.CreateCommand();
            addFingerprint.CommandText = DbDialect.Ddl(
                "ALTER TABLE folder_key_envelopes ADD COLUMN recipient_public_key_fingerprint TEXT NULL;");
            await addFingerprint.ExecuteNonQueryAsync();

        }

        await using var index = db.CreateCommand();
        // The first three index columns repeat the primary key. Adding the fingerprint lets the
        // lookups for folder, device, version and fingerprint be answered from the index alone.
        index.CommandText = DbDialect.Ddl(
            "CREATE INDEX IF NOT EXISTS ix_folder_key_envelopes_identity ON folder_key_envelopes(folder_id, target_device_id, key_version, recipient_public_key_fingerprint);");
        await index.ExecuteNonQueryAsync();
    }

    // No-op Down: additive columns roll forward only.
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
