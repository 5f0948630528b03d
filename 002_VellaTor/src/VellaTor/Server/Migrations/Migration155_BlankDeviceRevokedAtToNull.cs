/*
 * Turns devices.revoked_at_utc values that are empty or made only of whitespace into SQL NULL,
 * choosing the SQL from ServerDb.Backend. Does nothing when the column is absent.
 */
using System.Data.Common;
using VellaTor.Core.Data;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Migration 155 — normalize blank/whitespace <c>devices.revoked_at_utc</c> to SQL NULL.
/// Cross-reference rule-16-sync-semantics-change-documented.
/// </summary>
public sealed class Migration155_BlankDeviceRevokedAtToNull : IMigration
{
    public int Version => 155;

    public string Description => "devices.revoked_at_utc: blank or whitespace -> NULL";

    public async Task UpAsync(DbConnection db)
    {
        if (!await DbDialect.ColumnExistsAsync(db, "devices", "revoked_at_utc"))
            return;

        await using var cmd = db.CreateCommand();
        // Both branches strip the same four characters: space, tab, line feed and carriage return.
        // A one-argument trim strips only spaces, so a lone tab would survive it. Existing NULLs
        // and non-blank values are never matched, so a re-run changes nothing.
        cmd.CommandText = ServerDb.Backend == DbBackend.Postgres
            ? """
              UPDATE devices SET revoked_at_utc = NULL
              WHERE revoked_at_utc IS NOT NULL AND btrim(revoked_at_utc, E' \t\r\n') = '';
              """
            : """
              UPDATE devices SET revoked_at_utc = NULL
              WHERE revoked_at_utc IS NOT NULL
                AND trim(revoked_at_utc, ' ' || char(9) || char(10) || char(13)) = '';
              """;
        await cmd.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
