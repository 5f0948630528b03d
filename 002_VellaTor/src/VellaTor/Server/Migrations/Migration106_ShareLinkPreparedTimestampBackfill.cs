namespace VellaTor.Server.Migrations;

using System.Data.Common;
using VellaTor.Core.Data;

/// <summary>
/// Legacy prepared share-link finalization rows may carry NULL
/// <c>created_at_utc</c>; this backfills them with the current time so they
/// carry a durable timestamp.
/// </summary>
public sealed class Migration106_ShareLinkPreparedTimestampBackfill : IMigration
{
    public int Version => 106;
    public string Description => "Backfill durable timestamps for prepared share-link finalizations";

    public async Task UpAsync(DbConnection db)
    {
        await using var command = db.CreateCommand();
        // Only prepared rows with a NULL timestamp change; rows with a value or another status are
        // untouched, so a rerun changes nothing.
        command.CommandText = """
            UPDATE share_link_finalizations
            SET created_at_utc = @now
            WHERE status = 'prepared' AND created_at_utc IS NULL;
            """;
        // All backfilled rows share one round-trip "O" UTC timestamp taken at migration time, not
        // their real creation time.
        command.AddParam("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Down is a no-op.
    /// </summary>
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
