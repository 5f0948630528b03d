using System.Data.Common;
using System.Threading.Tasks;
using VellaTor.Core.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Adds <c>devices.contact_key_quarantine_started_at_utc</c>. It holds the start of the
/// 72 h quarantine that follows an automatic contact-key grant to a device.
/// </summary>
public sealed class Migration140_ContactKeyQuarantine : IMigration
{
    public int Version => 140;
    public string Description => "devices.contact_key_quarantine_started_at_utc (72 h quarantine after an automatic contact-key grant)";

    public async Task UpAsync(DbConnection db)
    {
        // NULL means no quarantine has started. Migration141 writes this column only where it is
        // still NULL.
        await MigrationRunner.AddColumnIfMissingAsync(db, "devices", "contact_key_quarantine_started_at_utc", "TEXT NULL");
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
