using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Migration 152 — add <c>invites.server_agent_enroll</c> so a valid invite can mint a
/// server-agent device session (<c>POST /api/server/enroll/complete</c>).
/// </summary>
public sealed class Migration152_InviteServerAgentEnroll : IMigration
{
    public int Version => 152;
    public string Description => "invites.server_agent_enroll (server-agent enroll invite marker)";

    public async Task UpAsync(DbConnection db)
    {
        // Nothing to extend without the table.
        if (!await DbDialect.TableExistsAsync(db, "invites"))
            return;

        // The DEFAULT lets NOT NULL apply to rows already present, so every existing invite reads
        // 0 and is not a server-agent enroll invite.
        await MigrationRunner.AddColumnIfMissingAsync(
            db,
            "invites",
            "server_agent_enroll",
            "INTEGER NOT NULL DEFAULT 0");
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
