/*
 * Tags users and devices with a traffic type and users with an identity kind. It then creates a
 * one-row ledger metadata table, an append-only table of lifecycle events, and an outbox that
 * tracks delivery of each event. Last, it installs triggers that block changes to recorded events.
 * The columns are added first because the normalizing UPDATE at the top of the batch reads and
 * writes them. The table batch must run before the triggers are created, since each trigger is
 * attached to lifecycle_events. Every step checks for existence or ignores conflicts, so a re-run
 * keeps existing rows, and DownAsync undoes nothing.
 */
using System.Data.Common;
using VellaTor.Core.Data;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Adds the durable, privacy-safe lifecycle ledger. Existing accounts and
/// devices are intentionally classified as unknown rather than inferred: a
/// restored production database must not make QA or application accounts look
/// like customer activation evidence.
/// </summary>
public sealed class Migration047_LifecycleLedger : IMigration
{
    public int Version => 47;
    public string Description => "privacy-safe lifecycle ledger and monitor metadata";

    public async Task UpAsync(DbConnection db)
    {
        await MigrationRunner.AddColumnIfMissingAsync(
            db,
            "users",
            "traffic_type",
            "TEXT NOT NULL DEFAULT 'unknown'");
        await MigrationRunner.AddColumnIfMissingAsync(
            db,
            "users",
            "identity_kind",
            "TEXT NOT NULL DEFAULT 'unknown'");
        await MigrationRunner.AddColumnIfMissingAsync(
            db,
            "devices",
            "traffic_type",
            "TEXT NOT NULL DEFAULT 'unknown'");

        // Rows that already hold a traffic_type keep it; only NULL or empty values become
        // 'unknown'. identity_kind is worked out from email when it is NULL, empty or 'unknown'. A
        // user whose email is '' or NULL becomes 'anonymous', and one with any other email becomes
        // 'email'. Because the new column defaults to 'unknown', every existing user is classified
        // this way on the first run.
        await using var command = db.CreateCommand();
        // lifecycle_ledger_meta can hold only one row, since CHECK (id = 1) rejects any other id.
        // ON CONFLICT DO NOTHING keeps the row from the first run, so coverage_start_utc stays at
        // the time the migration first ran and is not moved forward. In lifecycle_events, the
        // unique idempotency_key rejects recording the same key twice, and duration_ms is capped
        // at 86400000 ms, which is 24 hours. lifecycle_event_outbox uses event_id as its own key,
        // so each event has at most one delivery row, in the state pending, delivered or failed.
        command.CommandText = DbDialect.Ddl("""
            UPDATE users
            SET traffic_type = CASE
                    WHEN traffic_type IS NULL OR traffic_type = '' THEN 'unknown'
                    ELSE traffic_type
                END,
                identity_kind = CASE
                    WHEN identity_kind IS NULL OR identity_kind = '' OR identity_kind = 'unknown'
                        THEN CASE WHEN COALESCE(email, '') = '' THEN 'anonymous' ELSE 'email' END
                    ELSE identity_kind
                END;
            UPDATE devices
            SET traffic_type = CASE
                    WHEN traffic_type IS NULL OR traffic_type = '' THEN 'unknown'
                    ELSE traffic_type
                END;

            CREATE TABLE IF NOT EXISTS lifecycle_ledger_meta (
                id                    INTEGER PRIMARY KEY,
                coverage_start_utc   TEXT NOT NULL,
                coverage_status      TEXT NOT NULL DEFAULT 'partial',
                retention_days       INTEGER NOT NULL DEFAULT 730,
                created_at_utc       TEXT NOT NULL,
                CHECK (id = 1),
                CHECK (coverage_status IN ('partial', 'complete')),
                CHECK (retention_days BETWEEN 1 AND 3650)
            );

            INSERT INTO lifecycle_ledger_meta(
                id, coverage_start_utc, coverage_status, retention_days, created_at_utc)
            VALUES(1, CURRENT_TIMESTAMP, 'partial', 730, CURRENT_TIMESTAMP)
            ON CONFLICT(id) DO NOTHING;

            CREATE TABLE IF NOT EXISTS lifecycle_events (
                id                  INTEGER PRIMARY KEY AUTOINCREMENT,
                idempotency_key     TEXT NOT NULL UNIQUE,
                event_type          TEXT NOT NULL,
                occurred_at_utc     TEXT NOT NULL,
                recorded_at_utc     TEXT NOT NULL,
                account_subject     TEXT NOT NULL,
                device_subject      TEXT NULL,
                source              TEXT NOT NULL,
                platform            TEXT NOT NULL,
                client_version      TEXT NOT NULL,
                traffic_type        TEXT NOT NULL,
                outcome             TEXT NOT NULL,
                cause               TEXT NULL,
                duration_ms         INTEGER NULL,
                CHECK (event_type IN (
                    'account_created', 'email_verified', 'device_added',
                    'first_sync_success', 'sync_session_active', 'activation_failed')),
                CHECK (length(idempotency_key) BETWEEN 1 AND 256),
                CHECK (length(account_subject) BETWEEN 3 AND 256),
                CHECK (device_subject IS NULL OR length(device_subject) BETWEEN 3 AND 256),
                CHECK (source IN ('server', 'client', 'backfill', 'test')),
                CHECK (length(platform) BETWEEN 1 AND 32),
                CHECK (length(client_version) BETWEEN 1 AND 32),
                CHECK (traffic_type IN ('real', 'qa', 'internal', 'unknown')),
                CHECK (outcome IN ('success', 'failure', 'unknown')),
                CHECK (cause IS NULL OR length(cause) BETWEEN 1 AND 64),
                CHECK (duration_ms IS NULL OR duration_ms BETWEEN 0 AND 86400000)
            );
            CREATE INDEX IF NOT EXISTS idx_lifecycle_events_type_occurred
                ON lifecycle_events(event_type, occurred_at_utc);
            CREATE INDEX IF NOT EXISTS idx_lifecycle_events_account_type
                ON lifecycle_events(account_subject, event_type);
            CREATE INDEX IF NOT EXISTS idx_lifecycle_events_traffic_type
                ON lifecycle_events(traffic_type, event_type, occurred_at_utc);

            CREATE TABLE IF NOT EXISTS lifecycle_event_outbox (
                event_id                 INTEGER PRIMARY KEY,
                delivery_status          TEXT NOT NULL DEFAULT 'pending',
                attempted_at_utc         TEXT NULL,
                delivered_at_utc         TEXT NULL,
                last_failure_code        TEXT NULL,
                FOREIGN KEY(event_id) REFERENCES lifecycle_events(id) ON DELETE CASCADE,
                CHECK (delivery_status IN ('pending', 'delivered', 'failed')),
                CHECK (last_failure_code IS NULL OR length(last_failure_code) BETWEEN 1 AND 64)
            );
            CREATE INDEX IF NOT EXISTS idx_lifecycle_outbox_status
                ON lifecycle_event_outbox(delivery_status, attempted_at_utc);
            """);
        await command.ExecuteNonQueryAsync();

        await using var appendOnlyGuard = db.CreateCommand();
        // Postgres triggers call a plpgsql function, and CREATE TRIGGER there is used without an
        // IF NOT EXISTS form. For that reason the function is replaced, and both triggers are
        // dropped and then recreated. On SQLite the triggers are created only if they are absent,
        // and they raise ABORT. On either backend, any UPDATE or DELETE on a lifecycle_events row
        // fails with the message 'lifecycle_events is append-only'.
        appendOnlyGuard.CommandText = ServerDb.Backend == DbBackend.Postgres
            ? """
                CREATE OR REPLACE FUNCTION lifecycle_events_append_only_guard()
                RETURNS trigger LANGUAGE plpgsql AS $$
                BEGIN
                    RAISE EXCEPTION 'lifecycle_events is append-only';
                END;
                $$;
                DROP TRIGGER IF EXISTS lifecycle_events_no_update ON lifecycle_events;
                DROP TRIGGER IF EXISTS lifecycle_events_no_delete ON lifecycle_events;
                CREATE TRIGGER lifecycle_events_no_update
                    BEFORE UPDATE ON lifecycle_events
                    FOR EACH ROW EXECUTE FUNCTION lifecycle_events_append_only_guard();
                CREATE TRIGGER lifecycle_events_no_delete
                    BEFORE DELETE ON lifecycle_events
                    FOR EACH ROW EXECUTE FUNCTION lifecycle_events_append_only_guard();
                """
            : """
                CREATE TRIGGER IF NOT EXISTS lifecycle_events_no_update
                    BEFORE UPDATE ON lifecycle_events
                    BEGIN
                        SELECT RAISE(ABORT, 'lifecycle_events is append-only');
                    END;
                CREATE TRIGGER IF NOT EXISTS lifecycle_events_no_delete
                    BEFORE DELETE ON lifecycle_events
                    BEGIN
                        SELECT RAISE(ABORT, 'lifecycle_events is append-only');
                    END;
                """;
        await appendOnlyGuard.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
