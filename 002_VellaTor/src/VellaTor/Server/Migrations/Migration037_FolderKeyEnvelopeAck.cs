using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Adds <c>folder_key_envelopes.acknowledged_at_utc</c>, the server record
/// of the recipient (target) device confirming it unwrapped the folder
/// content key. Fan-out only proves the server accepted the row — not
/// that the device's E2E toggle was ON and the ECIES unwrap succeeded —
/// so the initiator queries this signal to show per-device E2E status.
/// Nullable: rows minted before this migration, and envelopes wrapped
/// against a since-replaced device key, legitimately stay NULL. Additive
/// only — existing rows unaffected, no down migration.
/// </summary>
public sealed class Migration037_FolderKeyEnvelopeAck : IMigration
{
    public int Version => 37;

    public string Description => "folder_key_envelopes.acknowledged_at_utc (recipient unwrap confirmation)";

    public async Task UpAsync(DbConnection db)
    {
        // This guard is needed because migration 019 created the table without this column.
        var hasColumn = await DbDialect.ColumnExistsAsync(db, "folder_key_envelopes", "acknowledged_at_utc");
        if (!hasColumn)
        {
            await using var add = db.CreateCommand();
            // The column is nullable with no default, so existing envelopes read as
            // unacknowledged.
            add.CommandText = DbDialect.Ddl(
                "ALTER TABLE folder_key_envelopes ADD COLUMN acknowledged_at_utc TEXT NULL;");
            await add.ExecuteNonQueryAsync();
        }
    }

    // No-op Down — additive column rolls forward only.
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
