/*
 * Creates clipboard_event_recipients, which lists the devices an event in clipboard_events is
 * addressed to, with one row per event and device pair. The composite primary key rejects the same
 * device twice for one event, and ON DELETE CASCADE removes recipient rows along with their event.
 * DownAsync drops the table.
 */
using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

public sealed class Migration043_ClipboardEventRecipients : IMigration
{
    public int Version => 43;
    public string Description => "target devices for clipboard events";

    public async Task UpAsync(DbConnection db)
    {
        await using var command = db.CreateCommand();
        // The index leads with device_id, so the events for one device can be found without
        // scanning by event.
        command.CommandText = DbDialect.Ddl("""
            CREATE TABLE IF NOT EXISTS clipboard_event_recipients (
                event_id INTEGER NOT NULL,
                device_id TEXT NOT NULL,
                PRIMARY KEY(event_id, device_id),
                FOREIGN KEY(event_id) REFERENCES clipboard_events(id) ON DELETE CASCADE
            );
            CREATE INDEX IF NOT EXISTS idx_clipboard_event_recipients_device_event
                ON clipboard_event_recipients(device_id, event_id);
            """);
        await command.ExecuteNonQueryAsync();
    }

    public async Task DownAsync(DbConnection db)
    {
        using var command = db.CreateCommand();
        command.CommandText = "DROP TABLE IF EXISTS clipboard_event_recipients;";
        await command.ExecuteNonQueryAsync();
    }
}
