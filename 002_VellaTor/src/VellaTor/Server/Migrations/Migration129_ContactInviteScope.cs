using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// A contact relationship needs its own persisted invite kind. Inferring it from event_id let either folder
/// handler accept the other shape, and let a forged stranger relationship bind to a real folder invite.
/// Existing rows default to folder because every previously accepted or pending relationship was folder shaped.
/// </summary>
public sealed class Migration129_ContactInviteScope : IMigration
{
    public int Version => 129;
    public string Description => "invites.scope distinguishes contact relationships from folder grants and account device links";

    public async Task UpAsync(DbConnection db)
    {
        // On a database without an invites table there is nothing to scope, so the step does
        // nothing.
        if (!await DbDialect.TableExistsAsync(db, "invites"))
            return;
        // The NOT NULL DEFAULT makes every existing row 'folder' in one step.
        await MigrationRunner.AddColumnIfMissingAsync(db, "invites", "scope", "TEXT NOT NULL DEFAULT 'folder'");
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
