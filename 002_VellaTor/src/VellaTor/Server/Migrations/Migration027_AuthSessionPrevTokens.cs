using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Refresh-grace for the device-session ring. Adds three nullable
/// columns to <c>auth_sessions</c> so a device mid-flight on its
/// pre-refresh access/refresh token pair can still authenticate within a
/// short grace window after the daemon's background rotation swaps them
/// out. Old columns stay valid for any cookie generation that still
/// carries them; the auth ring expires them via
/// <c>AuthService.PreviousTokenGracePeriodSeconds</c>.
/// </summary>
public sealed class Migration027_AuthSessionPrevTokens : IMigration
{
    public int Version => 27;
    public string Description =>
        "auth_sessions: prev_access_token_hash, prev_refresh_token_hash, rotated_at_utc";

    public async Task UpAsync(DbConnection db)
    {
        // All three columns are nullable TEXT, so sessions that were never rotated read NULL and
        // have no previous token to honour.
        await AddNullableTextColumnAsync(db, "auth_sessions", "prev_access_token_hash");
        await AddNullableTextColumnAsync(db, "auth_sessions", "prev_refresh_token_hash");
        await AddNullableTextColumnAsync(db, "auth_sessions", "rotated_at_utc");
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;

    private static async Task AddNullableTextColumnAsync(DbConnection db, string table, string column)
    {
        // A column that is already present is skipped, so a partly applied migration can be rerun
        // column by column.
        if (await DbDialect.ColumnExistsAsync(db, table, column)) return;
        await using var add = db.CreateCommand();
        // The table and column names are interpolated, so only literals from this class are passed
        // in.
        add.CommandText = DbDialect.Ddl($"ALTER TABLE {table} ADD COLUMN {column} TEXT NULL;");
        await add.ExecuteNonQueryAsync();
    }
}
