/*
 * Creates an append-only ledger of destructive sync requests, then installs UPDATE and DELETE
 * triggers that make any change or removal of an existing row fail, so the table grows only by
 * insert. The table is created first because both trigger forms name it. The trigger SQL is chosen
 * from ServerDb.Backend: there is a Postgres form and a SQLite form, and each survives a rerun.
 */
using System.Data.Common;
using VellaTor.Core.Data;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

public sealed class Migration071_SyncMutationAudit : IMigration
{
    public int Version => 71;
    public string Description => "Append-only attribution ledger for destructive sync requests";

    public async Task UpAsync(DbConnection db)
    {
        await using var command = db.CreateCommand();
        // sequence_id is assigned on insert and increases, and the (folder_id, sequence_id) index
        // uses it to read one folder's history in insertion order. The (user_id, server_at_utc)
        // index serves per-actor lookups by time. audit_id is UNIQUE, so the same audit id cannot
        // be recorded twice.
        command.CommandText = DbDialect.Ddl("""
            CREATE TABLE IF NOT EXISTS sync_mutation_audit (
                sequence_id INTEGER PRIMARY KEY AUTOINCREMENT,
                audit_id TEXT NOT NULL UNIQUE,
                parent_audit_id TEXT NULL,
                folder_id TEXT NOT NULL,
                relative_path TEXT NOT NULL,
                target_relative_path TEXT NULL,
                event_kind TEXT NOT NULL,
                outcome TEXT NOT NULL,
                reason TEXT NULL,
                user_id TEXT NOT NULL,
                device_id TEXT NOT NULL,
                session_id TEXT NULL,
                role TEXT NOT NULL,
                server_at_utc TEXT NOT NULL,
                client_version TEXT NOT NULL,
                client_platform TEXT NOT NULL,
                idempotency_key TEXT NULL,
                request_correlation_id TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_sync_mutation_audit_folder_sequence
                ON sync_mutation_audit(folder_id, sequence_id);
            CREATE INDEX IF NOT EXISTS idx_sync_mutation_audit_actor_time
                ON sync_mutation_audit(user_id, server_at_utc);
            """);
        await command.ExecuteNonQueryAsync();

        await using var guard = db.CreateCommand();
        // The Postgres branch replaces the shared guard function, which raises an exception for
        // every row, and drops each trigger before recreating it so that a rerun succeeds. The
        // SQLite branch uses CREATE TRIGGER IF NOT EXISTS with RAISE(ABORT), which aborts the
        // offending statement.
        guard.CommandText = ServerDb.Backend == DbBackend.Postgres
            ? """
              CREATE OR REPLACE FUNCTION sync_mutation_audit_append_only_guard()
              RETURNS trigger LANGUAGE plpgsql AS $$
              BEGIN
                  RAISE EXCEPTION 'sync_mutation_audit is append-only';
              END;
              $$;
              DROP TRIGGER IF EXISTS sync_mutation_audit_no_update ON sync_mutation_audit;
              DROP TRIGGER IF EXISTS sync_mutation_audit_no_delete ON sync_mutation_audit;
              CREATE TRIGGER sync_mutation_audit_no_update
                  BEFORE UPDATE ON sync_mutation_audit
                  FOR EACH ROW EXECUTE FUNCTION sync_mutation_audit_append_only_guard();
              CREATE TRIGGER sync_mutation_audit_no_delete
                  BEFORE DELETE ON sync_mutation_audit
                  FOR EACH ROW EXECUTE FUNCTION sync_mutation_audit_append_only_guard();
              """
            : """
              CREATE TRIGGER IF NOT EXISTS sync_mutation_audit_no_update
                  BEFORE UPDATE ON sync_mutation_audit
                  BEGIN
                      SELECT RAISE(ABORT, 'sync_mutation_audit is append-only');
                  END;
              CREATE TRIGGER IF NOT EXISTS sync_mutation_audit_no_delete
                  BEFORE DELETE ON sync_mutation_audit
                  BEGIN
                      SELECT RAISE(ABORT, 'sync_mutation_audit is append-only');
                  END;
              """;
        await guard.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
