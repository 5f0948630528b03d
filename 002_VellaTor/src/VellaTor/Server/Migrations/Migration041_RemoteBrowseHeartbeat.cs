/*
 * Adds a nullable TEXT column last_browse_seen_utc to devices through AddColumnIfMissingAsync, so
 * a re-run changes nothing; DownAsync leaves the column in place.
 */
using System.Data.Common;

namespace VellaTor.Server.Migrations;

public sealed class Migration041_RemoteBrowseHeartbeat : IMigration
{
    public int Version => 41;
    public string Description => "device remote-browse heartbeat";

    public Task UpAsync(DbConnection db) =>
        MigrationRunner.AddColumnIfMissingAsync(
            db,
            "devices",
            "last_browse_seen_utc",
            "TEXT NULL");

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
