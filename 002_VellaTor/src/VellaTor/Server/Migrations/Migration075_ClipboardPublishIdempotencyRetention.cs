using System.Data.Common;
using VellaTor.Core.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Preserve a publish-idempotency tombstone when event-size pruning removes the
/// clipboard event. Databases whose relation lacks ON DELETE SET NULL get the
/// relation repaired.
/// </summary>
public sealed class Migration075_ClipboardPublishIdempotencyRetention : IMigration
{
    public int Version => 75;
    public string Description =>
        "Retain clipboard publish idempotency tombstones after event pruning";

    public async Task UpAsync(DbConnection db)
    {
        if (ServerDb.Backend == DbBackend.Postgres)
        {
            await using var postgres = db.CreateCommand();
            postgres.CommandText = """
                ALTER TABLE clipboard_publish_idempotency
                    DROP CONSTRAINT IF EXISTS clipboard_publish_idempotency_event_id_fkey;
                ALTER TABLE clipboard_publish_idempotency
                    ADD CONSTRAINT clipboard_publish_idempotency_event_id_fkey
                    FOREIGN KEY (event_id) REFERENCES clipboard_events(id) ON DELETE SET NULL;
            """;
            await postgres.ExecuteNonQueryAsync();
            return;
        }

        using var inspect = db.CreateCommand();
        inspect.CommandText = "PRAGMA foreign_key_list('clipboard_publish_idempotency');";
        await using (var reader = await inspect.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                // Columns 2, 3 and 6 of foreign_key_list are the referenced table, the local
                // column and the on-delete action. A match on all three means the relation is
                // already in place, so the rebuild is skipped and a rerun changes nothing.
                if (string.Equals(reader.GetString(2), "clipboard_events",
                        StringComparison.OrdinalIgnoreCase)
                    && string.Equals(reader.GetString(3), "event_id",
                        StringComparison.OrdinalIgnoreCase)
                    && string.Equals(reader.GetString(6), "SET NULL",
                        StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
        }

        await using var rebuild = db.CreateCommand();
        // The new table is created and filled before the old one is dropped, so the rows carry
        // over with every column named. The index is created without IF NOT EXISTS because
        // dropping the old table also removed its index.
        rebuild.CommandText = """
            CREATE TABLE clipboard_publish_idempotency_r75 (
                user_id TEXT NOT NULL,
                origin_device_id TEXT NOT NULL,
                client_event_id TEXT NOT NULL,
                payload_fingerprint TEXT NOT NULL,
                event_id INTEGER NULL UNIQUE,
                PRIMARY KEY (user_id, origin_device_id, client_event_id),
                FOREIGN KEY(event_id) REFERENCES clipboard_events(id) ON DELETE SET NULL
            );
            INSERT INTO clipboard_publish_idempotency_r75(
                user_id, origin_device_id, client_event_id, payload_fingerprint, event_id)
            SELECT user_id, origin_device_id, client_event_id, payload_fingerprint, event_id
            FROM clipboard_publish_idempotency;
            DROP TABLE clipboard_publish_idempotency;
            ALTER TABLE clipboard_publish_idempotency_r75 RENAME TO clipboard_publish_idempotency;
            CREATE INDEX idx_clipboard_publish_idempotency_event
                ON clipboard_publish_idempotency(event_id);
        """;
        await rebuild.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
