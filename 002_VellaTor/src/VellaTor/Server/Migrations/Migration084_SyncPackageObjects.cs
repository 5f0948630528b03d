/*
 * Creates three tables: upload receipts keyed by folder, uploader device and operation, package
 * objects that store several sync records in one file, and package items that locate each record
 * by offset and length. It then adds the two transport columns to the receipts table when an
 * existing table lacks them. DownAsync drops only the package tables and their indexes.
 */
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

public sealed class Migration084_SyncPackageObjects : IMigration
{
    public int Version => 84;
    public string Description => "Add scoped upload receipts and bounded sync package objects";

    public async Task UpAsync(System.Data.Common.DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        // One receipt exists per operation per uploader device within a folder. stored_file_name
        // is unique, so no two packages share a stored file. record_id is the item key, so a
        // record sits in at most one package. Items cascade-delete with their package when the
        // database enforces foreign keys. The item index orders a package's items by offset.
        cmd.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS sync_upload_receipts_v2 (
    folder_id TEXT NOT NULL,
    uploader_device_id TEXT NOT NULL,
    operation_id TEXT NOT NULL,
    relative_path TEXT NOT NULL,
    logical_content_hash TEXT NOT NULL,
    logical_size_bytes INTEGER NOT NULL,
    transport_hash TEXT NULL,
    transport_size_bytes INTEGER NULL,
    base_version INTEGER NULL,
    status TEXT NOT NULL,
    result_kind TEXT NULL,
    record_id TEXT NULL,
    record_version INTEGER NULL,
    error TEXT NULL,
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    PRIMARY KEY(folder_id, uploader_device_id, operation_id)
);
CREATE INDEX IF NOT EXISTS idx_sync_upload_receipts_path
    ON sync_upload_receipts_v2(folder_id, relative_path);

CREATE TABLE IF NOT EXISTS sync_package_objects (
    package_id TEXT PRIMARY KEY,
    folder_id TEXT NOT NULL,
    stored_file_name TEXT NOT NULL UNIQUE,
    payload_size_bytes INTEGER NOT NULL,
    item_count INTEGER NOT NULL,
    created_at_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_sync_package_objects_folder
    ON sync_package_objects(folder_id, created_at_utc);

CREATE TABLE IF NOT EXISTS sync_package_items (
    record_id TEXT PRIMARY KEY,
    package_id TEXT NOT NULL,
    offset_bytes INTEGER NOT NULL,
    length_bytes INTEGER NOT NULL,
    transport_hash TEXT NOT NULL,
    FOREIGN KEY(package_id) REFERENCES sync_package_objects(package_id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS idx_sync_package_items_package
    ON sync_package_items(package_id, offset_bytes);");
        await cmd.ExecuteNonQueryAsync();

        // An existing sync_upload_receipts_v2 may predate the transport
        // columns; add them only where missing.  Both statements are
        // individually idempotent.
        await MigrationRunner.AddColumnIfMissingAsync(db, "sync_upload_receipts_v2",
            "transport_hash", "TEXT NULL");
        // The transport size column is added as nullable, so existing receipt rows keep a NULL
        // value.
        await MigrationRunner.AddColumnIfMissingAsync(db, "sync_upload_receipts_v2",
            "transport_size_bytes", "INTEGER NULL");
    }

    /// <summary>
    /// The receipts table and its path index are left in place on rollback.
    /// </summary>
    public async Task DownAsync(System.Data.Common.DbConnection db)
    {
        using var cmd = db.CreateCommand();
        // The item table is dropped before the package table it references, and each drop
        // tolerates an object that is already gone.
        cmd.CommandText = DbDialect.Ddl(
            "DROP INDEX IF EXISTS idx_sync_package_items_package;\n" +
            "DROP TABLE IF EXISTS sync_package_items;\n" +
            "DROP INDEX IF EXISTS idx_sync_package_objects_folder;\n" +
            "DROP TABLE IF EXISTS sync_package_objects;");
        await cmd.ExecuteNonQueryAsync();
    }
}
