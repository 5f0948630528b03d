namespace VellaTor.Server.Migrations;

using System.Data.Common;
using VellaTor.Server.Data;

/// <summary>
/// Adds the nullable applied-format column to contact clipboard offers. NULL
/// is legacy behavior; 1, 2 and 3 are the accepted receipt formats.
/// </summary>
public sealed class Migration113_ContactClipboardAppliedFormat : IMigration
{
    public int Version => 113;
    public string Description =>
        "signed contact clipboard actual applied format, legacy nullable";

    public async Task UpAsync(DbConnection db)
    {
        // Skipped when the offers table is absent.
        if (!await DbDialect.TableExistsAsync(db, "contact_clipboard_offers")) return;
        // Existing offers get NULL, which passes the CHECK, since an IN test on NULL is not false.
        await MigrationRunner.AddColumnIfMissingAsync(
            db,
            "contact_clipboard_offers",
            "receipt_applied_format",
            "INTEGER NULL CHECK (receipt_applied_format IN (1,2,3))");
    }

    /// <summary>
    /// Down is a no-op.
    /// </summary>
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
