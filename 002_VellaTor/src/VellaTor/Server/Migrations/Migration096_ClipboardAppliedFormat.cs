/*
 * Adds a nullable applied_format text column to clipboard_applies, leaving existing
 * acknowledgements with NULL. Up hands back the helper's task directly, and Down throws rather
 * than drop the column.
 */
namespace VellaTor.Server.Migrations;

public sealed class Migration096_ClipboardAppliedFormat : IMigration
{
    public int Version => 96;
    public string Description => "persist the clipboard format verified by the receiver";

    public Task UpAsync(System.Data.Common.DbConnection db)
        => MigrationRunner.AddColumnIfMissingAsync(db, "clipboard_applies", "applied_format", "TEXT NULL");

    public Task DownAsync(System.Data.Common.DbConnection db)
        => throw new NotSupportedException(
            "Applied clipboard format is receiver evidence; it cannot be removed from existing acknowledgements.");
}
