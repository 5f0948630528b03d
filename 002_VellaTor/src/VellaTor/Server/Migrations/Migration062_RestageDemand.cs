using System.Data.Common;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Records when demand for a staged blob last arrived specifically through the restage request
/// surface. An expired blob's <c>restage_note</c> is sender-authored, up to 240 text characters, and
/// shown verbatim in the recipient's console as ordinary delivery content — a nonzero demand count
/// that is nothing but that note's presence is therefore attacker-controlled, spoofed metadata,
/// not a demand signal at all. The existing <c>restage_demand_count</c> stays as the durable
/// lifetime total it has always been; this timestamp is the visibility target the v0.2.602
/// suppression made necessary, updated by exactly one call site (<c>RequestRestageAsync</c>) and
/// read only by display code that gates on it together with a real prior bundle download.
/// </summary>
public sealed class Migration062_RestageDemand : IMigration
{
    public int Version => 62;
    public string Description => "Demand timestamp for expired relay blob restage";

    /// <summary>
    /// Adds a nullable column, so existing blobs read as never requested through restage, and
    /// restage_demand_count is left as it was.
    /// </summary>
    public Task UpAsync(DbConnection db)
        => MigrationRunner.AddColumnIfMissingAsync(
            db, "staged_blobs", "restage_requested_at_utc", "TEXT NULL");

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
