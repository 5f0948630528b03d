/*
 * Creates clipboard_publish_idempotency, with one row per user, origin device and client event id.
 * Each row holds the payload fingerprint and the clipboard event that the publish produced.
 */
using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

public sealed class Migration074_ClipboardPublishIdempotency : IMigration
{
    public int Version => 74;
    public string Description => "Transactional clipboard publish idempotency";

    public async Task UpAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        // ON DELETE SET NULL keeps the row, with event_id cleared, when its clipboard_events row
        // is deleted. UNIQUE on event_id lets at most one row point at an event and still allows
        // many null values.
        cmd.CommandText = DbDialect.Ddl("""
            CREATE TABLE IF NOT EXISTS clipboard_publish_idempotency (
                user_id TEXT NOT NULL,
                origin_device_id TEXT NOT NULL,
                client_event_id TEXT NOT NULL,
                payload_fingerprint TEXT NOT NULL,
                event_id INTEGER NULL UNIQUE,
                PRIMARY KEY (user_id, origin_device_id, client_event_id),
                FOREIGN KEY(event_id) REFERENCES clipboard_events(id) ON DELETE SET NULL
            );
            CREATE INDEX IF NOT EXISTS idx_clipboard_publish_idempotency_event
                ON clipboard_publish_idempotency(event_id);
        """);
        await cmd.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
