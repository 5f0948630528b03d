using System.Data.Common;
using System.Threading.Tasks;
using VellaTor.Core.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Adds <c>devices.contact_key_removal_cut_at_utc</c>, so that a later account-wide
/// contact-key cut keeps the removal cool-down.
/// </summary>
public sealed class Migration144_ContactKeyRemovalCut : IMigration
{
    public int Version => 144;
    public string Description => "devices.contact_key_removal_cut_at_utc (a later account-wide cut keeps the removal cool-down)";

    public async Task UpAsync(DbConnection db)
    {
        // The column is nullable and not backfilled, so existing devices carry NULL until a
        // removal cut is recorded for them.
        await MigrationRunner.AddColumnIfMissingAsync(db, "devices", "contact_key_removal_cut_at_utc", "TEXT NULL");
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
