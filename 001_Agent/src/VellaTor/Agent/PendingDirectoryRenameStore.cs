/*
 * Keeps a durable SQLite queue of pending directory renames, partitioned by scope, so their
 * retirement can be retried across runs. Record adds a row, and Drain walks pending rows in id
 * order, handing each one to a caller-supplied retire callback and marking it done when the
 * callback succeeds or the row is 24 hours old. Every database call goes through WithStore, which
 * opens the connection lazily, creates or upgrades the schema, and after an I/O or SQLite failure
 * drops the connection and waits five seconds before trying again. Notices go through Report,
 * which never throws.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using VellaTor.Core.Diagnostics;
namespace VellaTor.Agent;
internal sealed class PendingDirectoryRenameStore : IDisposable {
    private readonly string _path;
    private readonly string _scope;
    private readonly Func<DateTimeOffset> _now;
    private readonly Action<string, string> _notice;
    private SqliteConnection? _db;
    /// <summary>
    /// Next instant at which WithStore may touch the database; _unavailableReported makes the
    /// outage notice fire once per outage rather than once per call.
    /// </summary>
    private DateTimeOffset _retryAt;
    private bool _unavailableReported;
    /// <summary>
    /// Id of the last row Drain looked at, so successive calls page through the backlog instead of
    /// rereading the same first 128 rows.
    /// </summary>
    private long _cursor;
    /// <summary>
    /// The default notice handler writes to the console and sends the fingerprint to telemetry;
    /// tests can inject a clock and a handler instead.
    /// </summary>
    public PendingDirectoryRenameStore(string path, string scope, Func<DateTimeOffset>? now = null, Action<string, string>? notice = null) { _path = path; _scope = scope; _now = now ?? (() => DateTimeOffset.UtcNow); _notice = notice ?? ((message, fingerprint) => { Console.WriteLine("[sync][NOTICE][RENAME-ATTENTION] " + message); Telemetry.CaptureNotice(message, "agent-rename-intent", [fingerprint]); }); }
    /// <summary>
    /// Returns false only when the store is unavailable or in its retry delay; a duplicate of an
    /// existing (scope, observation, source, destination) row is silently kept as the original and
    /// still returns true.
    /// </summary>
    public bool Record(string source, string destination, string observation) => WithStore(() => { using SqliteCommand c = Command("INSERT INTO pending_directory_rename_v1(scope,observation,source,destination,created_ticks)\nVALUES($scope,$observation,$source,$destination,$now)\nON CONFLICT(scope,observation,source,destination) DO NOTHING;"); c.Parameters.Add("$observation", SqliteType.Text).Value = observation; c.Parameters.Add("$source", SqliteType.Text).Value = source; c.Parameters.Add("$destination", SqliteType.Text).Value = destination; c.ExecuteNonQuery(); });
    public void Drain(Func<PendingDirectoryRename, bool> retire) => WithStore(() => {
        var rows = new List<(PendingDirectoryRename P, long Created)>();
        // Fetches at most 128 pending rows of this scope after the cursor, so one Drain call does
        // bounded work.
        using (var q = Command("SELECT id,source,destination,observation,created_ticks FROM pending_directory_rename_v1\nWHERE scope=$scope AND pending=1 AND id>$after ORDER BY id LIMIT 128;")) {
            q.Parameters.Add("$after", SqliteType.Integer).Value = _cursor;
            using SqliteDataReader r = q.ExecuteReader();
            while (r.Read()) rows.Add((new(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3)), r.GetInt64(4)));
        }
        // An empty page means the end of the backlog was reached, so the next call starts again
        // from the lowest id and revisits rows left pending.
        if (rows.Count == 0) _cursor = 0;
        foreach (var (p, created) in rows) {
            _cursor = p.Id;
            // Age is measured from created_ticks; a row recorded at 09:00 is expired from 09:00
            // the next day, and is then closed without calling retire.
            bool expired = _now().UtcTicks - created >= TimeSpan.FromHours(24).Ticks;
            if (!expired) {
                try {
                    // A false result leaves the row pending for a later pass.
                    if (!retire(p)) continue;
                } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException) {
                    // Bit 1 of notice_mask records that the deferral notice was already sent, so
                    // the update only changes a row, and Report only fires, the first time this
                    // row fails.
                    using var report = Command("UPDATE pending_directory_rename_v1 SET notice_mask=notice_mask|1 WHERE id=$id AND scope=$scope AND (notice_mask & 1)=0;");
                    report.Parameters.Add("$id", SqliteType.Integer).Value = p.Id;
                    if (report.ExecuteNonQuery() != 0) Report("Safe retirement of " + p.Source + " is deferred (" + ex.GetType().Name + "); its contents are preserved and other directory observations may continue.", "rename-intent-directory-item-deferred");
                    continue;
                }
            }
            using var mark = Command("UPDATE pending_directory_rename_v1 SET pending=0,completed_ticks=$now WHERE id=$id AND scope=$scope AND pending=1;");
            mark.Parameters.Add("$id", SqliteType.Integer).Value = p.Id;
            // The update counts a row only if it was still pending, so the expiry notice is sent
            // at most once per row.
            if (mark.ExecuteNonQuery() != 0 & expired) Report("An old rename directory was preserved because safe retirement did not complete within 24 hours. Review " + p.Source + "; no contents were deleted.", "rename-intent-directory-replay-expired");
        }
        // Completed rows are deleted once completed_ticks is more than seven days old, again at
        // most 128 per call.
        using var prune = Command("DELETE FROM pending_directory_rename_v1 WHERE id IN\n(SELECT id FROM pending_directory_rename_v1 WHERE scope=$scope AND pending=0\n AND completed_ticks<$cutoff ORDER BY id LIMIT 128);");
        prune.Parameters.Add("$cutoff", SqliteType.Integer).Value = (_now() - TimeSpan.FromDays(7)).UtcTicks;
        prune.ExecuteNonQuery();
    });
    /// <summary>
    /// Binds $scope and $now on every command; $now is read when the command is built. It relies on
    /// _db already being open, so it is only usable inside WithStore.
    /// </summary>
    private SqliteCommand Command(string sql) { var c = _db!.CreateCommand(); c.CommandText = sql; c.Parameters.Add("$scope", SqliteType.Text).Value = _scope; c.Parameters.Add("$now", SqliteType.Integer).Value = _now().UtcTicks; return c; }
    private bool WithStore(Action action) {
        // During the five-second delay after a failure, calls return false without touching the
        // disk.
        if (_now() < _retryAt) return false;
        try {
            if (_db == null) {
                SyncRootGuard.CreateDirectoryForDb(_path);
                _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path, Pooling = false }.ConnectionString);
                _db.Open();
                using var init = _db.CreateCommand();
                // WAL and a 1000 ms busy timeout let other connections read while this one writes;
                // the unique constraint is what makes Record idempotent, and the index matches
                // Drain's scope/pending/id lookup.
                init.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=1000;\nCREATE TABLE IF NOT EXISTS pending_directory_rename_v1(\n    id INTEGER PRIMARY KEY,scope TEXT NOT NULL,observation TEXT NOT NULL,\n    source TEXT NOT NULL,destination TEXT NOT NULL,created_ticks INTEGER NOT NULL,\n    pending INTEGER NOT NULL DEFAULT 1,completed_ticks INTEGER NOT NULL DEFAULT 0,\n    UNIQUE(scope,observation,source,destination));\nCREATE INDEX IF NOT EXISTS ix_pending_directory_rename_v1 ON pending_directory_rename_v1(scope,pending,id);";
                init.ExecuteNonQuery();
                using var pragma = _db.CreateCommand();
                pragma.CommandText = "SELECT count(*) FROM pragma_table_info('pending_directory_rename_v1') WHERE name='notice_mask';";
                // Tables created before notice_mask existed get the column added here, with
                // existing rows defaulting to no notices sent.
                if (Convert.ToInt64(pragma.ExecuteScalar()) == 0) { using var add = _db.CreateCommand(); add.CommandText = "ALTER TABLE pending_directory_rename_v1 ADD COLUMN notice_mask INTEGER NOT NULL DEFAULT 0;"; add.ExecuteNonQuery(); }
            }
            action();
            // Any successful call ends the outage, so a later failure is reported again.
            _unavailableReported = false;
            return true;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException) {
            // Dropping the connection forces the next attempt to reopen and rerun schema setup.
            // Exceptions of other types are not caught here and reach the caller.
            _db?.Dispose(); _db = null; _retryAt = _now() + TimeSpan.FromSeconds(5);
            if (!_unavailableReported) { _unavailableReported = true; Report("Deferred directory rename bookkeeping is unavailable (" + ex.GetType().Name + "); the old directory is preserved and bookkeeping will retry.", "rename-intent-directory-replay-unavailable"); }
            return false;
        }
    }
    /// <summary>
    /// If the notice handler throws, the message falls back to standard error, and a failure there
    /// too is ignored, so reporting never breaks Drain or WithStore.
    /// </summary>
    private void Report(string message, string fingerprint) { try { _notice(message, fingerprint); } catch (Exception ex) { try { Console.Error.WriteLine("[sync][NOTICE][RENAME-ATTENTION] " + message + " (diagnostics: " + ex.GetType().Name + ")"); } catch { } } }
    public void Dispose() => _db?.Dispose();
}
