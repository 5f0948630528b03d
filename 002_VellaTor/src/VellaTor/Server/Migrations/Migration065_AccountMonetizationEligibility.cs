using System.Data.Common;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Adds the server-owned eligibility result to signed-in account profiles. The column remains
/// nullable for existing rows; readers distinguish that pre-v0.2.678 database value from a real
/// decision and therefore preserve any explicit ServerFeatures opt-out the server persisted.
/// </summary>
public sealed class Migration065_AccountMonetizationEligibility : IMigration
{
    public int Version => 65;
    public string Description => "Persist account monetization eligibility";

    public async Task UpAsync(DbConnection db)
    {
        // NULL, for existing rows, is kept apart from a stored 0 or 1 decision, so readers can
        // tell "never decided" from "not eligible".
        await MigrationRunner.AddColumnIfMissingAsync(db, "users", "monetization_eligible", "INTEGER NULL");
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
