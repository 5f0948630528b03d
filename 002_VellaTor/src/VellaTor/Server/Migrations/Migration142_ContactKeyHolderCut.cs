using System.Data.Common;
using System.Threading.Tasks;
using VellaTor.Core.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Adds <c>devices.contact_key_holder_cut_at_utc</c>. The stamp marks where a removed
/// device counts as new when it gets the contact keys again.
/// </summary>
public sealed class Migration142_ContactKeyHolderCut : IMigration
{
    public int Version => 142;
    public string Description => "devices.contact_key_holder_cut_at_utc (a removed device counts as new when it gets the contact keys again)";

    public async Task UpAsync(DbConnection db)
    {
        // The column is nullable and not backfilled, so existing devices start with no cut
        // recorded.
        await MigrationRunner.AddColumnIfMissingAsync(db, "devices", "contact_key_holder_cut_at_utc", "TEXT NULL");
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
