using System.Data.Common;
using System.Threading.Tasks;
using VellaTor.Core.Data;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Server-agent enrollment: a flag on join requests.
/// A device join request may declare itself a headless server agent enrollment
/// (<c>is_server_agent</c>). The migration is skipped when the device_join_requests
/// table does not exist.
/// </summary>
public sealed class Migration150_DeviceJoinRequestServerAgent : IMigration
{
    public int Version => 150;
    public string Description => "device_join_requests.is_server_agent (headless server agent enrollment flag)";

    public async Task UpAsync(DbConnection db)
    {
        // Returns early instead of failing when the table is absent.
        if (!await DbDialect.TableExistsAsync(db, "device_join_requests")) return;
        // Default 0 marks every existing join request as an ordinary device enrollment, not a
        // server agent.
        await MigrationRunner.AddColumnIfMissingAsync(db, "device_join_requests", "is_server_agent", "INTEGER NOT NULL DEFAULT 0");
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
