/*
 * Creates two tables keyed by reservation scope and operation id, each with a session index. One
 * holds recovery identities linking an operation to its upload session, and the other holds
 * finalization outputs naming the final blob and an optional delta blob. The same batch then
 * backfills recovery identities from upload_sessions and durable_upload_reservations.
 */
namespace VellaTor.Server.Migrations;

using System.Data.Common;
using VellaTor.Server.Data;

public sealed class Migration110_UploadSessionFinalizationOutputs : IMigration
{
    public int Version => 110;
    public string Description => "Durable upload-session recovery and finalization output identities";

    public async Task UpAsync(DbConnection db)
    {
        await using var command = db.CreateCommand();
        // A session is copied when its state is not 'completed', or when a reservation under scope
        // 'sync-upload-session' with its operation id exists and is not released. A completed
        // session with a released reservation, or with none, is skipped, and ON CONFLICT DO
        // NOTHING keeps existing identities.
        command.CommandText = DbDialect.Ddl("""
CREATE TABLE IF NOT EXISTS upload_session_recovery_identities (
    reservation_scope TEXT NOT NULL,
    operation_id TEXT NOT NULL,
    session_id TEXT NOT NULL,
    created_at_utc TEXT NOT NULL,
    PRIMARY KEY(reservation_scope, operation_id)
);
CREATE INDEX IF NOT EXISTS idx_upload_session_recovery_identities_session
    ON upload_session_recovery_identities(session_id, operation_id);

CREATE TABLE IF NOT EXISTS upload_session_finalization_outputs (
    reservation_scope TEXT NOT NULL,
    operation_id TEXT NOT NULL,
    session_id TEXT NOT NULL,
    final_blob_name TEXT NOT NULL,
    delta_blob_name TEXT NULL,
    created_at_utc TEXT NOT NULL,
    PRIMARY KEY(reservation_scope, operation_id)
);
CREATE INDEX IF NOT EXISTS idx_upload_session_finalization_outputs_session
    ON upload_session_finalization_outputs(session_id, operation_id);

INSERT INTO upload_session_recovery_identities(
    reservation_scope, operation_id, session_id, created_at_utc)
SELECT 'sync-upload-session', us.operation_id, us.session_id, us.created_at_utc
FROM upload_sessions us
LEFT JOIN durable_upload_reservations dur
  ON dur.scope = 'sync-upload-session' AND dur.operation_id = us.operation_id
WHERE us.state <> 'completed' OR
      (dur.operation_id IS NOT NULL AND dur.status <> 'released')
ON CONFLICT(reservation_scope, operation_id) DO NOTHING;
""");
        await command.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
