/*
 * Adds a nullable envelope_fingerprint column to folder_key_envelopes when it is absent, then
 * fills it for every row that still lacks one. All such rows are read into memory first and the
 * reader is closed. Only then is one UPDATE issued per row, keyed on folder_id, target_device_id
 * and key_version. Each value comes from FolderKeyEnvelopeStore.FingerprintEnvelope over the row's
 * ephemeral public key, ciphertext and nonce. DownAsync does nothing, so the column and its values
 * stay in place.
 */
using System.Data.Common;
using VellaTor.Core.Data;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

public sealed class Migration040_FolderKeyEnvelopeFingerprint : IMigration
{
    public int Version => 40;
    public string Description => "folder_key_envelopes immutable envelope fingerprint";

    public async Task UpAsync(DbConnection db)
    {
        // Checking first lets the migration run again on a schema that already has the column
        // without the ALTER failing.
        var hasColumn = await DbDialect.ColumnExistsAsync(db, "folder_key_envelopes", "envelope_fingerprint");
        if (!hasColumn)
        {
            await using var addFingerprint = db.CreateCommand();
            addFingerprint.CommandText = DbDialect.Ddl("""
                ALTER TABLE folder_key_envelopes ADD COLUMN envelope_fingerprint TEXT NULL;
                """);
            await addFingerprint.ExecuteNonQueryAsync();
        }

        await using var read = db.CreateCommand();
        read.CommandText = """
            SELECT folder_id, target_device_id, key_version,
                   ephemeral_public_key, ciphertext, nonce
            FROM folder_key_envelopes
            WHERE envelope_fingerprint IS NULL;
            """;

        var rows = new List<(string FolderId, string TargetDeviceId, int KeyVersion,
            string EphemeralPublicKey, string Ciphertext, string Nonce)>();
        // The reader is disposed before the update loop starts, so no UPDATE runs on the
        // connection while results are still open. GetString throws on a NULL, so every selected
        // column must hold a value.
        await using (var reader = await read.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                rows.Add((
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetInt32(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetString(5)));
            }
        }

        foreach (var r in rows)
        {
            await using var addFingerprint = db.CreateCommand();
            addFingerprint.CommandText = """
                UPDATE folder_key_envelopes
                SET envelope_fingerprint = @fingerprint
                WHERE folder_id = @folder_id
                  AND target_device_id = @target_device_id
                  AND key_version = @key_version
                  AND envelope_fingerprint IS NULL;
                """;
            addFingerprint.AddParam("@fingerprint",
                FolderKeyEnvelopeStore.FingerprintEnvelope(
                    r.EphemeralPublicKey,
                    r.Ciphertext,
                    r.Nonce));
            addFingerprint.AddParam("@folder_id", r.FolderId);
            addFingerprint.AddParam("@target_device_id", r.TargetDeviceId);
            addFingerprint.AddParam("@key_version", r.KeyVersion);
            await addFingerprint.ExecuteNonQueryAsync();
        }
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
