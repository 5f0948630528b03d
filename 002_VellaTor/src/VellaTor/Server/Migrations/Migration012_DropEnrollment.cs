using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Enrollment subsystem REMOVED (REQ-042). Drops the block-zero
/// enrollment tables and their indexes. All references in FolderEndpoints,
/// AuthEndpoints, ClipboardEndpoints, AnonymousEndpoints, GC timer,
/// e2e capability sweeps, ServerDb, MeEndpoints, and the enrollment
/// endpoint classes have been deleted in the same commit (see
/// MIGRATIONS_LIST.md).
///
/// Forward-only: DownAsync does nothing. Manual rollback = restore from backup.
///
/// Idempotent: DROP TABLE IF EXISTS handles re-run on a partially-removed DB.
/// </summary>
public sealed class Migration012_DropEnrollment : IMigration
{
    public int Version => 12;
    public string Description =>
        "drop enrollment_pending + enrollment_tokens (enrollment removed, REQ-042)";

    public async Task UpAsync(DbConnection db)
    {
        // The pending table is dropped before the token table; indexes are dropped along with
        // their tables.
        await using var cmd = db.CreateCommand();
        cmd.CommandText = DbDialect.Ddl(@"DROP TABLE IF EXISTS enrollment_pending;
DROP TABLE IF EXISTS enrollment_tokens;");
        await cmd.ExecuteNonQueryAsync();
    }

    // Forward-only: no rollback path. Manual recovery = restore pre-migration backup.
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
