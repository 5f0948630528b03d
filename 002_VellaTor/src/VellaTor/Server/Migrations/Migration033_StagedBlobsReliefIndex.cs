using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Bounded quota-relief support for pending stages. Server-relay file
/// changes cap raw file upload at 200 MiB, but a large file could be
/// encrypted-chunked into several pending stages and exceed the 500 MiB
/// per-device pending-byte quota before its FinishFile row exists. Once a
/// staging device has exceeded its published quota, the server may safely
/// archive that same device's LRU pending stage and retry. This index keeps
/// the "can anything be reclaimed?" SELECT and the quota SUM — both run
/// while the per-device file-change advisory lock is held — off the FULL
/// <c>staged_blobs</c> scan once acked/archived rows accumulate (the
/// row-cost guard, plan-upload-finalize-quota §13).
/// </summary>
public sealed class Migration033_StagedBlobsReliefIndex : IMigration
{
    public int Version => 33;

    public string Description => "staged_blobs(status, staged_at_utc) index for the bounded quota-relief scan";

    public async Task UpAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        // This DDL skips DbDialect.Ddl and is passed raw, so it must stay valid on both SQLite and
        // Postgres as written.
        cmd.CommandText =
            "CREATE INDEX IF NOT EXISTS idx_staged_blobs_status_staged_at ON staged_blobs(status, staged_at_utc);";
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DownAsync(DbConnection db)
    {
        // Down drops only the index, which leaves data intact. IF EXISTS keeps it harmless when Up
        // never ran.
        using var cmd = db.CreateCommand();
        cmd.CommandText = "DROP INDEX IF EXISTS idx_staged_blobs_status_staged_at;";
        await cmd.ExecuteNonQueryAsync();
    }
}
