using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Folder invites — human-typeable short-code support.
///
/// Adds <c>invites.short_code_hash</c> (text, SHA-256 of the normalized
/// short code) plus an index for the
/// <c>POST /api/sharing/request</c> lookup. The plaintext short code
/// never leaves the inviter device; the server stores + queries the
/// hash only.
///
/// Default value '' on existing rows so SQLite (and Postgres via
/// <see cref="DbDialect.ColumnExistsAsync"/>) treat them as "no
/// fallback code" rather than NULL. Rows created before this column
/// existed don't have a fallback code; the deep-link URL flow still
/// works because the id is unchanged.
/// </summary>
public sealed class Migration021_InviteShortCode : IMigration
{
    public int Version => 21;
    public string Description => "Invite short-code hash (human-typeable folder-invite fallback code)";

    public async Task UpAsync(DbConnection db)
    {
        // The guard makes a rerun skip the ALTER. The index is still created every time, and IF
        // NOT EXISTS keeps that idempotent.
        var hasColumn = await DbDialect.ColumnExistsAsync(db, "invites", "short_code_hash");
        if (!hasColumn)
        {
            await using var add = db.CreateCommand();
            add.CommandText = DbDialect.Ddl(
                "ALTER TABLE invites ADD COLUMN short_code_hash TEXT NOT NULL DEFAULT '';");
            await add.ExecuteNonQueryAsync();
        }

        await using var index = db.CreateCommand();
        index.CommandText = DbDialect.Ddl(
            "CREATE INDEX IF NOT EXISTS idx_invites_short_code_hash ON invites(short_code_hash);");
        await index.ExecuteNonQueryAsync();
    }

    // No-op Down — additive column rolls forward only.
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
