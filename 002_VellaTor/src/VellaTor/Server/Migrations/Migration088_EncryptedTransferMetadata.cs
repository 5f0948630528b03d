/*
 * Adds nullable logical and wire size and hash columns to file_records and change_events, leaving
 * existing rows with NULL in all eight; Down changes nothing.
 */
namespace VellaTor.Server.Migrations;

public sealed class Migration088_EncryptedTransferMetadata : IMigration
{
    public int Version => 88;
    public string Description => "Persist logical and wire transfer metadata";

    public async Task UpAsync(System.Data.Common.DbConnection db)
    {
        // Each tuple names a table, a column and its type. Both tables receive the same four
        // columns, so a new metadata column needs one tuple per table.
        foreach (var (table, column, type) in new[]
        {
            ("file_records", "logical_size_bytes", "INTEGER NULL"),
            ("file_records", "logical_content_hash", "TEXT NULL"),
            ("file_records", "wire_size_bytes", "INTEGER NULL"),
            ("file_records", "wire_content_hash", "TEXT NULL"),
            ("change_events", "logical_size_bytes", "INTEGER NULL"),
            ("change_events", "logical_content_hash", "TEXT NULL"),
            ("change_events", "wire_size_bytes", "INTEGER NULL"),
            ("change_events", "wire_content_hash", "TEXT NULL")
        })
            await MigrationRunner.AddColumnIfMissingAsync(db, table, column, type);
    }

    public Task DownAsync(System.Data.Common.DbConnection db)
    {
        return Task.CompletedTask;
    }
}
