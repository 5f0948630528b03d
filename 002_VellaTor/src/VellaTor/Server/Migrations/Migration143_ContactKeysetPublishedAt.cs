using System.Data.Common;
using System.Threading.Tasks;
using VellaTor.Core.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Adds <c>contact_clipboard_keysets.published_at_utc</c>, so that a cut publisher keeps
/// no key authority. Legacy rows leave the column empty.
/// </summary>
public sealed class Migration143_ContactKeysetPublishedAt : IMigration
{
    public int Version => 143;
    public string Description => "contact_clipboard_keysets.published_at_utc (a cut publisher keeps no key authority)";

    public async Task UpAsync(DbConnection db)
    {
        // The column is not backfilled. Keysets published before this migration keep NULL, so code
        // reading it sees no publish time for them.
        await MigrationRunner.AddColumnIfMissingAsync(db, "contact_clipboard_keysets", "published_at_utc", "TEXT NULL");
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
