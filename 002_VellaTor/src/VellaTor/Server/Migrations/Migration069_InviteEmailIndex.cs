using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Backs the signed-in invitation inbox, which matches an invite to any of the account's
/// verified e-mail addresses rather than to one device's local session -- a query by email alone,
/// which the shares table's existing email index (freeform share emails, not sync invites) does
/// not serve.
/// </summary>
public sealed class Migration069_InviteEmailIndex : IMigration
{
    public int Version => 69;
    public string Description => "Index invites by recipient email so an addressee can find their invitation";

    public async Task UpAsync(DbConnection db)
    {
        await using var command = db.CreateCommand();
        // Serves lookups of invites by recipient email alone. Matching depends on how emails are
        // stored, since no normalization happens here.
        command.CommandText = DbDialect.Ddl("""
            CREATE INDEX IF NOT EXISTS idx_invites_email
            ON invites (email);
        """);
        await command.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
