using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Managed folders — folder-key E2E: the per-folder content key (FCK) is
/// wrapped per recipient device (ECIES Box); this is the server-side store
/// of the wrapped FCK. The server never sees or stores a content key; it
/// just routes ciphertext to the recipient device.
///
/// One row per (folder_id, target_device_id, key_version) because re-
/// wrapping for a different recipient must coexist with the existing
/// recipient's wrap until the key is rotated. Version is monotonically
/// increasing per (folder, device); FolderKeyController picks the
/// highest version when serving the recipient and walks back on
/// fetch-of-stale-history (so a device that missed a rotation can still
/// decrypt older history events).
/// </summary>
public sealed class Migration019_FolderKeyEnvelopes : IMigration
{
    /// <summary>
    /// Version must stay unique across migrations; the runner orders and records schema state by
    /// this number, so renumbering an applied migration would make it run again or be skipped.
    /// </summary>
    public int Version => 19;
    public string Description => "Folder-key E2E: per-device ECIES-wrapped folder content keys";

    public async Task UpAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        // One command carries both statements, so the provider must accept multiple statements per
        // command. IF NOT EXISTS lets a rerun after a partial apply succeed.
        cmd.CommandText = DbDialect.Ddl(@"
CREATE TABLE IF NOT EXISTS folder_key_envelopes (
    folder_id            TEXT NOT NULL,
    target_device_id     TEXT NOT NULL,
    key_version          INTEGER NOT NULL DEFAULT 1,
    ephemeral_public_key TEXT NOT NULL,
    ciphertext           TEXT NOT NULL,
    nonce                TEXT NOT NULL,
    created_at_utc       TEXT NOT NULL,
    PRIMARY KEY (folder_id, target_device_id, key_version)
);

CREATE INDEX IF NOT EXISTS ix_folder_key_envelopes_device
    ON folder_key_envelopes(target_device_id);");
        // The composite primary key rejects a second envelope with the same folder, device and
        // version; a re-wrap for that device needs a new key_version.
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DownAsync(DbConnection db)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = DbDialect.Ddl(@"DROP INDEX IF EXISTS ix_folder_key_envelopes_device;
DROP TABLE IF EXISTS folder_key_envelopes;");
        // The index is dropped before the table. Both use IF EXISTS, so Down is harmless when Up
        // never ran.
        await cmd.ExecuteNonQueryAsync();
    }
}
