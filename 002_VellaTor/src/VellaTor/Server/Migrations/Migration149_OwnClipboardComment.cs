using System.Data.Common;
using System.Threading.Tasks;
using VellaTor.Core.Data;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Own-device clipboard comment. Adds the E2E ciphertext carrier
/// <c>clipboard_events.note_ciphertext</c>, which is opaque to the server. Also adds the
/// per-device capability bit <c>devices.clipboard_comment_supported</c>.
/// Each column is added only when its table exists.
/// </summary>
public sealed class Migration149_OwnClipboardComment : IMigration
{
    public int Version => 149;
    public string Description => "clipboard_events.note_ciphertext and devices.clipboard_comment_supported (own-device clipboard comment)";

    public async Task UpAsync(DbConnection db)
    {
        // Each table is checked on its own, so a missing table skips only its own column.
        if (await DbDialect.TableExistsAsync(db, "clipboard_events"))
        {
            // The column is nullable, so existing clipboard events carry no note.
            await MigrationRunner.AddColumnIfMissingAsync(db, "clipboard_events", "note_ciphertext", "TEXT NULL");
        }

        if (await DbDialect.TableExistsAsync(db, "devices"))
        {
            // Default 0 marks every existing device as not supporting comments.
            await MigrationRunner.AddColumnIfMissingAsync(db, "devices", "clipboard_comment_supported", "INTEGER NOT NULL DEFAULT 0");
        }
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
