/*
 * Runs FileContentAttribution's two steps in order: EnsureSchemaAsync first, then BackfillAsync,
 * so the backfill starts only after the schema step has finished. DownAsync does nothing.
 */
using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>See <see cref="FileContentAttribution"/>; cross-reference rule-16-sync-semantics-change-documented.</summary>
public sealed class Migration154_FileContentAttribution : IMigration
{
    public int Version => 154;

    public string Description =>
        "file_records/change_events author_*/actor_* and folders.had_external_members (file versioning 2a)";

    public async Task UpAsync(DbConnection db)
    {
        await FileContentAttribution.EnsureSchemaAsync(db);
        await FileContentAttribution.BackfillAsync(db);
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
