namespace VellaTor.Server.Migrations;

using System.Data.Common;

/// <summary>
/// Re-runs the complete idempotent v101 table/gate/index contract as its own
/// migration so databases with an older v101 lineage converge.
/// </summary>
public sealed class Migration112_DurableUploadReservationsConvergence : IMigration
{
    public int Version => 112;
    public string Description =>
        "Converge durable staged upload reservations after historical v101 lineage";

    /// <summary>
    /// Delegates to v101's fully idempotent body, so on databases already at v101's shape it
    /// changes nothing.
    /// </summary>
    public Task UpAsync(DbConnection db) =>
        new Migration101_DurableUploadReservations().UpAsync(db);

    /// <summary>
    /// Down is a no-op.
    /// </summary>
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
