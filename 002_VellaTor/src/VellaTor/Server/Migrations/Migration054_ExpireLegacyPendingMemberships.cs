using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Folder co-owners had no invitation window before v0.2.631, so pre-existing pending rows carry
/// no invitation_expires_at_utc value at all. Now that every new pending row
/// always carries one, move the unattributable legacy rows straight to expired instead of leaving
/// them stuck forever or inventing a new expiry they never had.
/// </summary>
/// <remarks>
/// Re-runs are harmless: the conditional WHERE makes a second pass over already-expired rows a no-op.
/// </remarks>
public sealed class Migration054_ExpireLegacyPendingMemberships : IMigration
{
    public int Version => 54;
    public string Description => "expire legacy pending memberships without invitation ttl";

    /// <summary>
    /// Returns early when the table or the expiry column is absent, so a database without them
    /// passes this step unchanged.
    /// </summary>
    public async Task UpAsync(DbConnection db)
    {
        if (!await DbDialect.TableExistsAsync(db, "folder_members")
            || !await DbDialect.ColumnExistsAsync(db, "folder_members",
                "invitation_expires_at_utc"))
            return;
        await using var command = db.CreateCommand();
        // Only live pending rows with a NULL or blank expiry are touched. The expiry is set to the
        // join time, so these rows read as already past their window rather than receiving a fresh
        // one.
        command.CommandText = """
            UPDATE folder_members
            SET invitation_expires_at_utc = joined_at_utc,
                status = 'expired'
            WHERE status = 'pending'
              AND removed_at_utc IS NULL
              AND (invitation_expires_at_utc IS NULL OR TRIM(invitation_expires_at_utc) = '');
            """;
        await command.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
