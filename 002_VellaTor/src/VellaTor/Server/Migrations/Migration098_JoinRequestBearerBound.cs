namespace VellaTor.Server.Migrations;

/// <summary>
/// Records whether a device join request was made by the named device's own session.
///
/// The change is purely additive. Existing rows migrate to the conservative
/// non-bearer-bound value.
/// </summary>
public sealed class Migration098_JoinRequestBearerBound : IMigration
{
    public int Version => 98;
    public string Description => "device_join_requests.bearer_bound (request made by the named device's own session)";

    /// <summary>
    /// The default of 0 marks every existing join request as not bearer-bound, which is the
    /// conservative value.
    /// </summary>
    public Task UpAsync(System.Data.Common.DbConnection db)
        => MigrationRunner.AddColumnIfMissingAsync(
            db,
            "device_join_requests",
            "bearer_bound",
            "INTEGER NOT NULL DEFAULT 0");

    /// <summary>
    /// No-op. The additive column can stay after a rollback.
    /// </summary>
    public Task DownAsync(System.Data.Common.DbConnection db) => Task.CompletedTask;
}
