using System.Data.Common;
using System.Threading.Tasks;
using VellaTor.Core.Data;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Adds the per-device capability bit that gates the v2 contact-clipboard ciphertext
/// envelope. The migration is skipped when the devices table does not exist.
/// </summary>
public sealed class Migration147_ContactClipboardEnvelopeV2Capability : IMigration
{
    public int Version => 147;
    public string Description => "devices.contact_clipboard_v2_supported (contact clipboard envelope v2 gate)";

    public async Task UpAsync(DbConnection db)
    {
        // Returning early keeps the migration from failing on a database without a devices table.
        if (!await DbDialect.TableExistsAsync(db, "devices")) return;
        // Default 0 marks existing devices as lacking v2 support.
        await MigrationRunner.AddColumnIfMissingAsync(db, "devices", "contact_clipboard_v2_supported", "INTEGER NOT NULL DEFAULT 0");
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
