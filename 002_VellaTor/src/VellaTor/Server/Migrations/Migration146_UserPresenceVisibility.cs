using System.Data.Common;
using System.Threading.Tasks;
using VellaTor.Core.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Presence privacy: reciprocal user visibility.
/// Adds a per-user presence-visibility setting. It is on by default (1), so contacts see
/// when a contact is online unless the setting is turned off.
/// </summary>
public sealed class Migration146_UserPresenceVisibility : IMigration
{
    public int Version => 146;
    public string Description => "users.share_presence (reciprocal contact presence visibility setting, default enabled)";

    /// <summary>
    /// DEFAULT 1 also fills existing users, so every account shares presence after this migration
    /// until the user turns the setting off.
    /// </summary>
    public Task UpAsync(DbConnection db)
        => MigrationRunner.AddColumnIfMissingAsync(db, "users", "share_presence", "INTEGER NOT NULL DEFAULT 1");

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
