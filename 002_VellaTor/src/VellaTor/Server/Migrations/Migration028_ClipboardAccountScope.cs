using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Account-scoped clipboard — the opt-in relay clipboard stream no
/// longer piggybacks on "currently unpaused sync folders". It is bound
/// to the VellaTor account both endpoints opt into. Two additive
/// columns:
///
/// <list type="bullet">
///   <item><c>clipboard_events.user_id</c> (nullable) — the account
///   whose devices may share this clipboard event. NULL on pre-upgrade
///   rows: cloudless delivery can't infer meaning from them, so NULL
///   means "not account-authorized" (never a wildcard). Both the
///   online-push loop and the /since replay filter on it.</item>
///   <item><c>devices.clipboard_enabled</c> (bool, default FALSE) — the
///   per-device opt-in the user flips from Settings; the server
///   re-checks it on every push and replay.</item>
/// </list>
/// Additive only, so Down is a no-op — same pattern as 021/025/026.
/// </summary>
public sealed class Migration028_ClipboardAccountScope : IMigration
{
    public int Version => 28;

    public string Description =>
        "clipboard_events.user_id + devices.clipboard_enabled (account-scoped clipboard)";

    public async Task UpAsync(DbConnection db)
    {
        // Nullable column — a plain ADD COLUMN on both providers, same as
        // the folder_id migration. No default: NULL means "unscoped
        // pre-upgrade row", not "today".
        if (!await DbDialect.ColumnExistsAsync(db, "clipboard_events", "user_id"))
        {
            await using var add = db.CreateCommand();
            add.CommandText = DbDialect.Ddl(
                "ALTER TABLE clipboard_events ADD COLUMN user_id TEXT NULL;");
            await add.ExecuteNonQueryAsync();
        }

        await using var index = db.CreateCommand();
        // The index runs outside the column guard, and IF NOT EXISTS keeps repeats harmless.
        index.CommandText = DbDialect.Ddl(
            "CREATE INDEX IF NOT EXISTS idx_clipboard_events_user_id "
            + "ON clipboard_events(user_id);");
        await index.ExecuteNonQueryAsync();

        // Default 0 (off): the opt-in happens device by device, so no
        // device shares its clipboard until the user turns it on.
        if (!await DbDialect.ColumnExistsAsync(db, "devices", "clipboard_enabled"))
        {
            await using var add = db.CreateCommand();
            // NOT NULL DEFAULT 0 leaves every existing device with the opt-out value 0.
            add.CommandText = DbDialect.Ddl(
                "ALTER TABLE devices ADD COLUMN clipboard_enabled INTEGER NOT NULL DEFAULT 0;");
            await add.ExecuteNonQueryAsync();
        }
    }

    // No-op: additive columns roll forward only.
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
