/*
 * Adds owner-based Team workspaces with member, folder-link and audit-event tables. It then makes
 * every user whose plan is team, team_10, team_20 or team_30 the billing owner of a new workspace
 * and enrolls that user as its active owner member. billing_owner_user_id and folder_id are both
 * UNIQUE, so a user owns at most one workspace and a folder links to at most one. Both seed
 * inserts skip conflicting rows, so a rerun adds only the workspaces and owner rows that are still
 * missing.
 */
using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Managed Team workspaces as first-class, owner-owned composition rather than merely cloned
/// per-user plan rows. Existing legacy Team accounts are adopted under their own account id so
/// current identities and folder access are unchanged.
/// </summary>
public sealed class Migration056_TeamWorkspaces : IMigration
{
    public int Version => 56;
    public string Description => "Managed Team workspaces, roster, folders, and audit feed";

    public async Task UpAsync(DbConnection db)
    {
        await using var command = db.CreateCommand();
        // A legacy owner with id u7, display name Ops and plan team becomes workspace team-u7,
        // named Ops's workspace, on plan team_10. A null or empty display name gives the name Team
        // workspace, and team_20 or team_30 pass through unchanged. The owner-row insert reads
        // every workspace, not only new ones, and copies created_at_utc into joined_at_utc. Its
        // WHERE 1 = 1 is needed because SQLite requires a WHERE in an INSERT ... SELECT that has
        // an ON CONFLICT clause; without it, the ON is parsed as a join constraint.
        command.CommandText = DbDialect.Ddl("""
            CREATE TABLE IF NOT EXISTS team_workspaces (
                id TEXT PRIMARY KEY,
                billing_owner_user_id TEXT NOT NULL UNIQUE,
                name TEXT NOT NULL,
                plan_id TEXT NOT NULL,
                status TEXT NOT NULL,
                created_at_utc TEXT NOT NULL,
                updated_at_utc TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS team_workspace_members (
                workspace_id TEXT NOT NULL,
                user_id TEXT NOT NULL,
                role TEXT NOT NULL,
                status TEXT NOT NULL,
                reserved_at_utc TEXT NULL,
                joined_at_utc TEXT NULL,
                removed_at_utc TEXT NULL,
                updated_at_utc TEXT NOT NULL,
                PRIMARY KEY(workspace_id, user_id)
            );
            CREATE INDEX IF NOT EXISTS idx_team_workspace_members_status
                ON team_workspace_members(workspace_id, status);

            CREATE TABLE IF NOT EXISTS team_workspace_folders (
                workspace_id TEXT NOT NULL,
                folder_id TEXT NOT NULL UNIQUE,
                linked_at_utc TEXT NOT NULL,
                PRIMARY KEY(workspace_id, folder_id)
            );

            CREATE TABLE IF NOT EXISTS team_workspace_audit_events (
                id TEXT PRIMARY KEY,
                workspace_id TEXT NOT NULL,
                actor_user_id TEXT NULL,
                event_type TEXT NOT NULL,
                target_user_id TEXT NULL,
                details_json TEXT NULL,
                occurred_at_utc TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_team_workspace_audit_occurred
                ON team_workspace_audit_events(workspace_id, occurred_at_utc DESC);

            INSERT INTO team_workspaces(
                id, billing_owner_user_id, name, plan_id, status, created_at_utc, updated_at_utc)
            SELECT 'team-' || id, id,
                   CASE WHEN display_name IS NULL OR display_name = '' THEN 'Team workspace'
                        ELSE display_name || '''s workspace' END,
                   CASE WHEN plan = 'team' THEN 'team_10' ELSE plan END,
                   'active', created_at_utc, created_at_utc
            FROM users
            WHERE plan IN ('team', 'team_10', 'team_20', 'team_30')
            ON CONFLICT(billing_owner_user_id) DO NOTHING;

            INSERT INTO team_workspace_members(
                workspace_id, user_id, role, status, joined_at_utc, updated_at_utc)
            SELECT id, billing_owner_user_id, 'owner', 'active', created_at_utc, updated_at_utc
            FROM team_workspaces
            WHERE 1 = 1
            ON CONFLICT(workspace_id, user_id) DO NOTHING;
            """);
        await command.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
