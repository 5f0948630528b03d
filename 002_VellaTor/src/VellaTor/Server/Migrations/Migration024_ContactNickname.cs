using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Per-contact nickname. Adds <c>contacts.nickname</c> (nullable
/// up to 128 chars) for the owner-assignable local label exposed by
/// <c>GET /api/account/contacts</c> and shown in the relay app's
/// manage-account view. The migration itself is additive — existing
/// rows stay <c>NULL</c> until a client populates them via
/// <c>PATCH /api/account/contacts/{id}</c>.
/// </summary>
public sealed class Migration024_ContactNickname : IMigration
{
    public int Version => 24;
    public string Description => "Owner-assignable contact nickname";

    public async Task UpAsync(DbConnection db)
    {
        // The column is nullable with no default, so existing contacts read NULL. That means "no
        // nickname", not an empty string.
        var hasColumn = await DbDialect.ColumnExistsAsync(db, "contacts", "nickname");
        if (!hasColumn)
        {
            await using var add = db.CreateCommand();
            add.CommandText = DbDialect.Ddl(
                "ALTER TABLE contacts ADD COLUMN nickname TEXT;");
            await add.ExecuteNonQueryAsync();
        }
    }

    // No-op Down — additive column rolls forward only.
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
