/*
 * Persists the agent's per-device sync bookkeeping in a single SQLite file. That covers the synced
 * baseline of each path in file_state, accepted case-only renames, and the change cursor and
 * counters in the one-row sync_meta, plus side tables for blocked downloads, unrepresentable
 * inbound paths, case-variant holds, pending download acks and unrestorable items. All queries
 * share one connection behind the _gate lock, and most writes go through ExecuteWrite, which
 * reopens the connection once after SQLITE_READONLY and leaves a marker file after SQLITE_FULL so
 * the next construction integrity-checks the file and rebuilds it if damaged. Every open registers
 * two custom collations and reruns idempotent schema creation and column migrations, so a reopened
 * or rebuilt file always has the current layout. Writes flagged as changing file_state bump an
 * in-memory revision that scan snapshots record, and a static AsyncLocal counter lets one async
 * flow tell its own writes apart from everyone else's.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Agent;

internal sealed class LocalStateStore : IDisposable, IPreservedLocalStateStore
{
    /// <summary>
    /// Appended to the database path to name the marker file that ExecuteWrite creates on
    /// SQLITE_FULL and that OpenWithDiskFullRecovery checks and deletes on the next construction.
    /// Only the file's existence matters; its contents are never read.
    /// </summary>
    private const string DiskFullMarkerSuffix = ".diskfull";

    /// <summary>
    /// Kept for the life of the store because ExecuteWrite reopens this same file after
    /// SQLITE_READONLY, builds the disk-full marker path from it, and hands it to SyncRootGuard to
    /// learn whether the enclosing sync root is gone.
    /// </summary>
    private readonly string _dbPath;
    /// <summary>
    /// In-memory count of committed file_state writes made through ExecuteWrite with
    /// mutatesFileState set. It starts at zero for each store instance, is never persisted, and is
    /// only read or changed while _gate is held. Scan snapshots record it so a later comparison
    /// shows whether anything changed in between.
    /// </summary>
    private long _fileStateRevision;
    /// <summary>
    /// Counts point reads (Get) and bulk reads (ListAll, CreateScanSnapshot). The increments happen
    /// before _gate is taken, so a call still waiting for the lock is already counted. The Get
    /// calls made inside other methods of this class are counted too.
    /// </summary>
    internal LocalStateReadDiagnostics ReadDiagnostics { get; } = new LocalStateReadDiagnostics();
    /// <summary>
    /// The one connection every query uses. It is not readonly because ExecuteWrite replaces it
    /// after SQLITE_READONLY, which is why every access takes _gate first.
    /// </summary>
    private SqliteConnection _connection;
    /// <summary>
    /// Serializes every use of _connection, reads included, and guards _fileStateRevision. It is a
    /// Monitor lock, so a method already holding it can call Get, Upsert or ExecuteWrite on the
    /// same thread without deadlocking.
    /// </summary>
    private readonly object _gate = new();

    public LocalStateStore(string dbPath)
    {
        _dbPath = dbPath;
        // Opening is eager. A corruption error on a file without a disk-full marker, or a failed
        // rebuild, propagates out of the constructor and no store is created.
        _connection = OpenWithDiskFullRecovery(dbPath);
    }

    /// <summary>
    /// Picks one of three outcomes from the marker next to the DB. Without a marker, the first open
    /// is returned as is. With a marker, an open that throws a corruption error, or an open whose
    /// quick_check does not report ok, leads to deleting the file and its journal sidecars and
    /// opening a fresh one. A passing check keeps the file. In every marker case the marker is
    /// removed only after a connection is open.
    /// </summary>
    private SqliteConnection OpenWithDiskFullRecovery(string dbPath)
    {
        var diskFullMarker = dbPath + DiskFullMarkerSuffix;
        // The marker is sampled once, before opening. The exception filter below depends on this
        // value, so a corruption error on a file without a marker is not caught and leaves the
        // constructor.
        var markerPresent = File.Exists(diskFullMarker);

        SqliteConnection connection;
        try
        {
            // OpenConnection also runs schema creation and the column migrations, so a damaged
            // file can fail here rather than at the quick_check further down.
            connection = OpenConnection(dbPath);
        }
        catch (SqliteException sqliteException) when (markerPresent && IsCorruptionError(sqliteException))
        {
            // Corruption surfaced on the very first open right after a full-disk episode. The cause
            // is known — the DB was being written on a full disk — so rebuilding is the recovery.
            RebuildDatabaseFile(dbPath);
            // This second open is not guarded. If RebuildDatabaseFile could not delete the damaged
            // file and it fails again, the exception leaves the constructor and the marker stays
            // in place for the next start.
            connection = OpenConnection(dbPath);
            // The marker is cleared only after the fresh file opened, so a crash before this point
            // repeats the whole check on the next start.
            TryClearMarker(diskFullMarker);
            Telemetry.CaptureNotice(
                $"Agent local-state.db was corrupt after a full-disk episode and would not open " +
                $"({sqliteException.SqliteExtendedErrorCode}); rebuilt it from schema — local sync state " +
                $"will be re-derived by a full scan. db={dbPath}",
                category: "agent-db", tags: new[] { "agent-state-db-rebuilt-after-diskfull" });
            return connection;
        }

        if (!markerPresent)
        {
            // Ordinary starts end here: without a marker no integrity scan runs, whatever state
            // the file is in.
            return connection;
        }

        // A file that opened fine after a full-disk episode may still hold torn pages, so a
        // successful open is not taken as proof of integrity.
        if (QuickCheckOk(connection))
        {
            TryClearMarker(diskFullMarker);
            Telemetry.CaptureNotice(
                $"Agent local-state.db survived a full-disk episode intact (PRAGMA quick_check ok). db={dbPath}",
                category: "agent-db", tags: new[] { "agent-state-db-diskfull-verified-ok" });
            return connection;
        }

        try
        {
            // The connection must be closed before RebuildDatabaseFile deletes the file underneath
            // it. Pooling is off, so disposing releases the file handle at once.
            connection.Dispose();
        }
        catch
        {
            // Best-effort close of a connection we're about to discard in favour of a rebuild.
        }

        RebuildDatabaseFile(dbPath);
        connection = OpenConnection(dbPath);
        TryClearMarker(diskFullMarker);
        Telemetry.CaptureNotice(
            $"Agent local-state.db was corrupt after a full-disk episode (PRAGMA quick_check failed); rebuilt it from schema — " +
            $"local sync state will be re-derived by a full scan. db={dbPath}",
            category: "agent-db", tags: new[] { "agent-state-db-rebuilt-after-diskfull" });
        return connection;
    }

    /// <summary>
    /// quick_check(1) stops after the first problem and returns a single text row, which is exactly
    /// "ok" when nothing was found. Anything else counts as a failed check and triggers a rebuild:
    /// another text, a null scalar, or a SqliteException raised while checking. Exceptions of other
    /// types are not caught here.
    /// </summary>
    private static bool QuickCheckOk(SqliteConnection connection)
    {
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA quick_check(1);";
            return string.Equals(command.ExecuteScalar() as string, "ok", StringComparison.OrdinalIgnoreCase);
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    private static bool IsCorruptionError(SqliteException exception)
    {
        // Error code 11 is SQLITE_CORRUPT, and the two message checks also cover files reported as
        // malformed or as not a database under another code. Only these failures qualify, so a
        // locking or permission error on the first open after a full disk still propagates instead
        // of deleting the DB.
        return exception.SqliteErrorCode == 11 ||
               exception.Message.Contains("malformed", StringComparison.OrdinalIgnoreCase) ||
               exception.Message.Contains("not a database", StringComparison.OrdinalIgnoreCase);
    }

    private static void RebuildDatabaseFile(string dbPath)
    {
        // Deletes the main file together with its WAL and shared-memory sidecars, so the next open
        // starts from an empty file with none of the old journal files beside it. A file that
        // cannot be deleted is skipped silently, and the following OpenConnection then either
        // succeeds or throws.
        foreach (var path in new[] { dbPath, dbPath + "-wal", dbPath + "-shm" })
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // Best-effort cleanup; OpenConnection below recreates a fresh schema regardless.
            }
        }
    }

    private static void TryClearMarker(string markerPath)
    {
        try
        {
            // A missing marker is not an error: File.Exists guards the delete, and any IO failure
            // is swallowed.
            if (File.Exists(markerPath))
            {
                File.Delete(markerPath);
            }
        }
        catch
        {
            // Marker removal is best-effort; a stale marker is re-checked on the next start.
        }
    }

    /// <summary>
    /// Creates the DB directory, opens without pooling, registers the two custom collations and
    /// then runs InitializeStateSchema. Collations belong to a single connection and must exist
    /// before any statement names them. ExecuteWrite's reopen and both rebuild paths come through
    /// here, so every replacement connection gets them too.
    /// </summary>
    private static SqliteConnection OpenConnection(string dbPath)
    {
        SyncRootGuard.CreateDirectoryForDb(dbPath);
        // With Pooling = false, Dispose closes the underlying file handle immediately instead of
        // parking it in a pool. The recovery paths dispose the connection before deleting or
        // reopening the same file.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Pooling = false
        };
        var connection = new SqliteConnection(builder.ConnectionString);
        try
        {
            connection.Open();

            // TB_ORDINAL_NOCASE folds case with .NET ordinal rules, which also fold non-ASCII
            // letters that SQLite's built-in NOCASE leaves alone. Queries choose it for any path
            // that contains a non-ASCII character.
            connection.CreateCollation("TB_ORDINAL_NOCASE", (left, right) =>
                StringComparer.OrdinalIgnoreCase.Compare(left, right));
            // TB_CANONICAL first normalizes both sides to Unicode Normalization Form C, then
            // compares ordinally ignoring case. A precomposed letter and the same letter written
            // as base plus combining mark therefore compare equal. Null operands pass through the
            // ?. operators unchanged and are ordered by the comparer's null handling.
            connection.CreateCollation("TB_CANONICAL", (left, right) =>
                StringComparer.OrdinalIgnoreCase.Compare(
                    left?.Normalize(NormalizationForm.FormC),
                    right?.Normalize(NormalizationForm.FormC)));
            InitializeStateSchema(connection);
            using var cleanup = connection.CreateCommand();
            // This DROP runs on every open and is a no-op when no index of that name exists.
            cleanup.CommandText = "DROP INDEX IF EXISTS idx_file_state_unicode_canonical;";
            cleanup.ExecuteNonQuery();
            return connection;
        }
        catch
        {
            try
            {
                // Already propagating a migration failure; a dispose failure must not mask it.
                connection.Dispose();
            }
            catch
            {
            }
            // Rethrows the original exception with its stack trace intact, after the half-opened
            // connection has been disposed.
            throw;
        }
    }

    private static void InitializeStateSchema(SqliteConnection connection)
    {
        using (var command = connection.CreateCommand())
        {
            // relative_path PRIMARY KEY is case-SENSITIVE: `Games` and `games` are distinct entries.
            // That is what lets a case-only rename be detected and applied locally; the indexed
            // case-insensitive lookup remains explicit because folded uniqueness must not become
            // file-state identity.
            command.CommandText =
                """
                
                CREATE TABLE IF NOT EXISTS file_state (
                  relative_path TEXT PRIMARY KEY,
                  version INTEGER NOT NULL,
                  last_synced_hash TEXT NULL,
                  updated_at_utc TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS ix_file_state_case_path ON file_state(relative_path COLLATE NOCASE);
                CREATE TABLE IF NOT EXISTS accepted_case_rename (
                  old_path TEXT PRIMARY KEY,
                  new_path TEXT NOT NULL,
                  version INTEGER NOT NULL,
                  content_hash TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS ix_accepted_case_rename_new ON accepted_case_rename(new_path COLLATE NOCASE);
                CREATE TABLE IF NOT EXISTS sync_meta (
                  id INTEGER PRIMARY KEY CHECK(id = 1),
                  change_cursor INTEGER NOT NULL,
                  updated_at_utc TEXT NOT NULL
                );
                -- Downloads that were blocked by a locked local file. These used to live ONLY in an in-memory
                -- map (blockedRetryItems) while the change-cursor advanced past them, so a crash/update/reboot
                -- while a file was locked lost the item permanently — the server only re-delivers changes AFTER
                -- the acked cursor, so it never came back = silent under-sync (audit 2026-07-01 §2.1). Persist
                -- them here so a restart re-attempts them.
                CREATE TABLE IF NOT EXISTS blocked_downloads (
                  relative_path TEXT PRIMARY KEY,
                  item_id TEXT NOT NULL,
                  version INTEGER NOT NULL,
                  content_hash TEXT NULL,
                  size_bytes INTEGER NOT NULL,
                  blocked_at_utc TEXT NOT NULL
                );
                -- Live relay paths that cannot be represented safely on this platform (for example a Windows
                -- filename containing ':'). The change cursor is allowed to advance so one bad name cannot pin
                -- every later file, therefore the blocker must survive agent restarts until a delete/rename event
                -- for that exact path arrives.
                CREATE TABLE IF NOT EXISTS incompatible_inbound_paths (
                  relative_path TEXT PRIMARY KEY,
                  version INTEGER NOT NULL,
                  detected_at_utc TEXT NOT NULL
                );
                -- Local files on a case-sensitive volume whose name differs from a syncing sibling only by letter
                -- case. The relay and peers treat both spellings as one path, so these stay on this device only
                -- and are reported as a name conflict until the user renames or removes them.
                CREATE TABLE IF NOT EXISTS case_variant_holds (
                  relative_path TEXT PRIMARY KEY,
                  syncing_path TEXT NOT NULL,
                  detected_at_utc TEXT NOT NULL
                );
                CREATE TABLE IF NOT EXISTS download_ack_outbox (
                  item_id TEXT NOT NULL,
                  version INTEGER NOT NULL,
                  terminal INTEGER NOT NULL DEFAULT 0,
                  updated_at_utc TEXT NOT NULL,
                  PRIMARY KEY(item_id, version)
                );
                -- Items the relay has proven unrestorable: their staged blob expired and no connected device
                -- holds the content. Without a durable marker the receiver re-requested every one of them on
                -- every cycle forever (2026-07-22 audit: 6,203 attempts for 363 unique paths on one device,
                -- 7,416 relay 404s in 17 minutes). Keyed by the identity of the version we failed on, so a
                -- donor's restage — which supersedes the swept blob under version+1 — is a different record and
                -- re-attempts at once. See UnrestorableItemPolicy.
                CREATE TABLE IF NOT EXISTS unrestorable_items (
                  relative_path TEXT PRIMARY KEY,
                  item_id TEXT NOT NULL,
                  version INTEGER NOT NULL,
                  content_hash TEXT NULL,
                  marked_at_utc TEXT NOT NULL,
                  last_probe_utc TEXT NOT NULL,
                  reason TEXT NOT NULL DEFAULT 'donor-wait',
                  detail TEXT NULL,
                  logical_size_bytes INTEGER NULL,
                  failure_count INTEGER NOT NULL DEFAULT 0,
                  next_attempt_utc TEXT NULL,
                  is_terminal INTEGER NOT NULL DEFAULT 0
                );
                """;
            // Microsoft.Data.Sqlite runs the statements of this multi-statement text one after
            // another inside this single call.
            command.ExecuteNonQuery();
        }

        using (var columnCheck = connection.CreateCommand())
        {
            // sync_meta's CREATE does not declare reset_epoch, restage_probe_utc or
            // sync_progress_generation, so these three ALTERs also run on a brand-new file. SQLite
            // accepts ADD COLUMN with NOT NULL only together with a non-null default, which is why
            // the NOT NULL columns carry DEFAULT 0.
            columnCheck.CommandText = "SELECT COUNT(*) FROM pragma_table_info('sync_meta') WHERE name = 'reset_epoch';";
            if (Convert.ToInt64(columnCheck.ExecuteScalar()) == 0)
            {
                using var add = connection.CreateCommand();
                add.CommandText = "ALTER TABLE sync_meta ADD COLUMN reset_epoch INTEGER NOT NULL DEFAULT 0;";
                add.ExecuteNonQuery();
            }
        }

        using (var columnCheck = connection.CreateCommand())
        {
            columnCheck.CommandText = "SELECT COUNT(*) FROM pragma_table_info('sync_meta') WHERE name = 'restage_probe_utc';";
            if (Convert.ToInt64(columnCheck.ExecuteScalar()) == 0)
            {
                using var add = connection.CreateCommand();
                add.CommandText = "ALTER TABLE sync_meta ADD COLUMN restage_probe_utc TEXT NULL;";
                add.ExecuteNonQuery();
            }
        }

        using (var columnCheck = connection.CreateCommand())
        {
            columnCheck.CommandText = "SELECT COUNT(*) FROM pragma_table_info('sync_meta') WHERE name = 'sync_progress_generation';";
            if (Convert.ToInt64(columnCheck.ExecuteScalar()) == 0)
            {
                using var add = connection.CreateCommand();
                add.CommandText = "ALTER TABLE sync_meta ADD COLUMN sync_progress_generation INTEGER NOT NULL DEFAULT 0;";
                add.ExecuteNonQuery();
            }
        }

        // The unrestorable_items CREATE already lists these six columns, so on a new file every
        // check finds its column and nothing is altered. Only a table created without them gains
        // them here. Existing rows then take the defaults: reason 'donor-wait', failure_count 0,
        // is_terminal 0, the rest NULL.
        foreach (var (columnName, alterStatement) in new[]
                 {
                     ("reason", "ALTER TABLE unrestorable_items ADD COLUMN reason TEXT NOT NULL DEFAULT 'donor-wait';"),
                     ("detail", "ALTER TABLE unrestorable_items ADD COLUMN detail TEXT NULL;"),
                     ("logical_size_bytes", "ALTER TABLE unrestorable_items ADD COLUMN logical_size_bytes INTEGER NULL;"),
                     ("failure_count", "ALTER TABLE unrestorable_items ADD COLUMN failure_count INTEGER NOT NULL DEFAULT 0;"),
                     ("next_attempt_utc", "ALTER TABLE unrestorable_items ADD COLUMN next_attempt_utc TEXT NULL;"),
                     ("is_terminal", "ALTER TABLE unrestorable_items ADD COLUMN is_terminal INTEGER NOT NULL DEFAULT 0;")
                 })
        {
            using var columnCheck = connection.CreateCommand();
            columnCheck.CommandText = "SELECT COUNT(*) FROM pragma_table_info('unrestorable_items') WHERE name = $c;";
            columnCheck.Parameters.AddWithValue("$c", columnName);
            if (Convert.ToInt64(columnCheck.ExecuteScalar()) == 0)
            {
                using var add = connection.CreateCommand();
                add.CommandText = alterStatement;
                add.ExecuteNonQuery();
            }
        }

        // Add the fingerprint columns to pre-existing DBs — SQLite supports ADD COLUMN, and rows
        // from a fingerprint-less DB read back NULL.
        foreach (var (columnName, alterStatement) in new[]
                 {
                     ("size_bytes", "ALTER TABLE file_state ADD COLUMN size_bytes INTEGER NULL;"),
                     ("last_write_ticks", "ALTER TABLE file_state ADD COLUMN last_write_ticks INTEGER NULL;"),
                     ("preserved_local", "ALTER TABLE file_state ADD COLUMN preserved_local INTEGER NOT NULL DEFAULT 0;"),
                     ("content_sample", "ALTER TABLE file_state ADD COLUMN content_sample TEXT NULL;"),
                     ("deep_verified_epoch", "ALTER TABLE file_state ADD COLUMN deep_verified_epoch INTEGER NOT NULL DEFAULT 0;")
                 })
        {
            // file_state's CREATE declares none of these five columns, so a fresh file always gets
            // all five from this loop. Existing rows read preserved_local and deep_verified_epoch
            // as 0 and the other three as NULL.
            using var columnCheck = connection.CreateCommand();
            columnCheck.CommandText = $"SELECT COUNT(*) FROM pragma_table_info('file_state') WHERE name = $c;";
            columnCheck.Parameters.AddWithValue("$c", columnName);
            if (Convert.ToInt64(columnCheck.ExecuteScalar()) == 0)
            {
                using var add = connection.CreateCommand();
                add.CommandText = alterStatement;
                add.ExecuteNonQuery();
            }
        }
    }

    /// <summary>Runs <paramref name="configure"/> 's write statement, and transparently recovers
    /// once from SQLITE_READONLY (8): the agent can lose the file handle to its own
    /// local-state.db, and the connection keeps returning READONLY forever afterwards. A
    /// connection in that state is dropped; a fresh one on the same file is opened in its
    /// place.</summary>
    private int ExecuteWrite(Action<SqliteCommand> configure, bool mutatesFileState = false, bool transactional = false)
    {
        // Runs one configured command, inside its own transaction when transactional is set, and
        // returns the changed-row count SQLite reports. The revision is bumped only after Commit,
        // so a throwing statement or commit never bumps it. The bump ignores the row count, so an
        // update that matched nothing still advances the revision. A transaction disposed without
        // Commit is rolled back.
        int Execute()
        {
            using var transaction = transactional ? _connection.BeginTransaction() : null;
            using var command = _connection.CreateCommand();
            if (transaction is not null) command.Transaction = transaction;
            configure(command);
            var rows = command.ExecuteNonQuery();
            if (transaction is not null) transaction.Commit();
            if (mutatesFileState) BumpFileStateRevision();
            return rows;
        }
        // The attempt, the recovery and the retry all run under _gate, so no other call can see a
        // disposed or half-replaced _connection.
        lock (_gate)
        {
            try
            {
                return Execute();
            }
            catch (SqliteException e) when (e.SqliteErrorCode == 8)
            {
                // If the sync root holding this DB is gone, reopening on the same file cannot
                // succeed; report the removed root instead of retrying.
                if (SyncRootGuard.RootLostWithStateDb(_dbPath))
                {
                    // No reopen is attempted here. The caller gets the missing sync root, or the
                    // DB path when no root can be named, instead of a SqliteException.
                    throw new SyncRootRemovedException(SyncRootGuard.SyncRootForDb(_dbPath) ?? _dbPath);
                }
                Console.WriteLine($"[sync] local-state.db unwritable ({e.SqliteExtendedErrorCode}); reopening and retrying.");
                Telemetry.CaptureNotice(
                    $"Agent local-state.db went unwritable (SQLITE_READONLY {e.SqliteExtendedErrorCode}); " +
                    $"reopening the connection and retrying. Recurring reopens mean the DB file/dir is unstable.",
                    category: "agent-db", tags: new[] { "agent-localstate-db-readonly-reopen" });
                // The old connection is disposed and removed from any pool before the new open, so
                // the retry cannot pick up its handle. Failures of either step are ignored because
                // that connection is being dropped anyway.
                var dead = _connection;
                try { dead.Dispose(); } catch { }
                try { SqliteConnection.ClearPool(dead); } catch { }
                // OpenConnection registers the collations again and reruns the schema migration. A
                // failure here or in the retried Execute is not caught by these handlers, so a
                // write is retried exactly once.
                _connection = OpenConnection(_dbPath);
                return Execute();
            }
            catch (SqliteException e) when (e.SqliteErrorCode == 13)
            {
                // SQLITE_FULL: the disk holding the db filled. Arm the next-start integrity check.
                try { File.WriteAllText(_dbPath + DiskFullMarkerSuffix, string.Empty); } catch { }
                // The empty marker file is all the next constructor needs. If even it cannot be
                // written, that failure is swallowed and no check is armed. The SqliteException is
                // rethrown either way, so the caller sees that the write failed.
                Telemetry.CaptureNotice(
                    $"Agent local-state.db write hit a full disk (SQLITE_FULL {e.SqliteExtendedErrorCode}); " +
                    $"pausing sync until space is freed. The DB is integrity-checked on the next start.",
                    category: "agent-db", tags: new[] { "agent-localstate-db-diskfull" });
                throw;
            }
        }
    }

    /// <summary>
    /// Exact lookup: relative_path is a primary key with SQLite's default binary collation, so
    /// "Games/a" and "games/a" are separate rows. Returns null when no row has this exact spelling.
    /// </summary>
    public LocalStateEntry? Get(string relativePath)
    {
        ReadDiagnostics.IncrementPointRead();
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText =
                @"SELECT relative_path, version, last_synced_hash, size_bytes, last_write_ticks,
                         preserved_local, content_sample, deep_verified_epoch
                  FROM file_state WHERE relative_path = $path";
            command.Parameters.AddWithValue("$path", relativePath);
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }

            return ReadEntry(reader);
        }
    }

    /// <summary>
    /// General write of a synced row or a tombstone, counted as a file_state change so open scan
    /// snapshots go stale. A null lastSyncedHash stores a tombstone and leaves other case spellings
    /// of the path alone. Null size and ticks keep the row's stored fingerprint, as traced in
    /// UpsertCore.
    /// </summary>
    public void Upsert(
        string relativePath,
        int version,
        string? lastSyncedHash = null,
        long? sizeBytes = null,
        long? lastWriteTicks = null,
        bool preservedLocal = false,
        string? contentSample = null)
    {
        UpsertCore(relativePath, version, lastSyncedHash, sizeBytes, lastWriteTicks, preservedLocal, true, contentSample);
    }

    // Reconciliation only: backfill a missing fingerprint after proving an unfingerprinted
    // synced row still names the same version/hash. Do not bump/rewrite that hash merely to
    // say the path was seen, because the persisted last-synced baseline must stay intact.
    internal bool TryBackfillSyncedFingerprint(
        string relativePath,
        int expectedVersion,
        string expectedHash,
        long sizeBytes,
        long lastWriteTicks,
        string? contentSample,
        int? verifiedEpoch)
    {
        // Compare-and-swap: the update applies only while the row has the exact path spelling, the
        // expected version and the expected hash (hex case ignored). It returns true only when
        // exactly one row changed, so a row replaced or tombstoned in the meantime yields false
        // and stays untouched. A null verifiedEpoch is stored as 0.
        return ExecuteWrite(command =>
        {
            command.CommandText =
                """
                UPDATE file_state SET size_bytes = $size, last_write_ticks = $ticks, content_sample = $sample,
                 deep_verified_epoch = $epoch, updated_at_utc = $updated
                WHERE relative_path = $path COLLATE BINARY AND version = $version
                 AND last_synced_hash = $hash COLLATE NOCASE;
                """;
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$version", expectedVersion);
            command.Parameters.AddWithValue("$hash", expectedHash);
            command.Parameters.AddWithValue("$size", sizeBytes);
            command.Parameters.AddWithValue("$ticks", lastWriteTicks);
            command.Parameters.AddWithValue("$sample", contentSample ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$epoch", verifiedEpoch ?? 0);
            command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        }, mutatesFileState: true, transactional: false) == 1;
    }

    // Keep the ownership precondition with the write; remote downloads continue to use the
    // normal fingerprinting Upsert above.
    internal void UpsertFromScanDrainCompletion(
        DurableUploadQueueEntry entry,
        int version,
        string lastSyncedHash,
        ScanDrainOwnership ownership)
    {
        // Ownership is checked before any write, so a completion from a cycle that no longer owns
        // the entry throws and leaves file_state as it was.
        if (!ownership.Owns(entry)) throw new InvalidOperationException(
            "Scan-drain completion is not owned by the current scan cycle.");
        // Null size and ticks keep the stored fingerprint, the content sample and, when the hash
        // is unchanged, deep_verified_epoch. preserved_local is cleared. The false flag means this
        // write does not make open scan snapshots stale.
        UpsertCore(entry.RelativePath, version, lastSyncedHash, null, null, false, false, null);
    }

    /// <summary>
    /// One command with two statements. The first inserts or updates the exact spelling. Then, for
    /// a non-tombstone, it deletes every other spelling that SQLite's ASCII-only NOCASE treats as
    /// the same path, so a case-only change leaves a single baseline. Non-ASCII case variants are
    /// not removed by that delete. The flag becomes ExecuteWrite's mutatesFileState.
    /// </summary>
    private void UpsertCore(string relativePath, int version, string? lastSyncedHash, long? sizeBytes,
        long? lastWriteTicks, bool preservedLocal, bool invalidatesScanSnapshot, string? contentSample)
    {
        ExecuteWrite(command =>
        {
            // Example for the CASE columns, starting from a row with hash h1, sample s and epoch
            // 3. Hash h1 with null size and ticks keeps s and epoch 3. Hash h1 with new size or
            // ticks takes the new sample (possibly null) and resets the epoch to 0. Hash h2 resets
            // the epoch to 0 either way. IS NOT also counts a change between NULL and a value as
            // different.
            command.CommandText =
                @"
INSERT INTO file_state(relative_path, version, last_synced_hash, size_bytes, last_write_ticks, preserved_local, content_sample, deep_verified_epoch, updated_at_utc)
VALUES($path, $version, $hash, $size, $ticks, $preserved, $sample, 0, $updated)
ON CONFLICT(relative_path) DO UPDATE SET
  version = excluded.version,
  last_synced_hash = excluded.last_synced_hash,
  size_bytes = COALESCE(excluded.size_bytes, file_state.size_bytes),
  last_write_ticks = COALESCE(excluded.last_write_ticks, file_state.last_write_ticks),
  preserved_local = excluded.preserved_local,
  content_sample = CASE
    WHEN excluded.size_bytes IS NULL AND excluded.last_write_ticks IS NULL THEN file_state.content_sample
    ELSE excluded.content_sample
  END,
  deep_verified_epoch = CASE
    WHEN excluded.last_synced_hash IS NOT file_state.last_synced_hash THEN 0
    WHEN excluded.size_bytes IS NULL AND excluded.last_write_ticks IS NULL THEN file_state.deep_verified_epoch
    ELSE 0
  END,
  updated_at_utc = excluded.updated_at_utc;
DELETE FROM file_state WHERE $hash IS NOT NULL AND relative_path = $path COLLATE NOCASE
 AND relative_path <> $path COLLATE BINARY;";
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$version", version);
            // A null hash binds as DBNull, which makes "$hash IS NOT NULL" false and skips the
            // DELETE. Writing a tombstone therefore never removes other spellings, while writing
            // "Games/a.txt" with a hash removes a row "games/a.txt".
            command.Parameters.AddWithValue("$hash", lastSyncedHash ?? (object)DBNull.Value);
            // Null size or ticks binds as NULL, which the COALESCE in the update turns into "keep
            // the stored value".
            command.Parameters.AddWithValue("$size", sizeBytes ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$ticks", lastWriteTicks ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$preserved", preservedLocal ? 1 : 0);
            command.Parameters.AddWithValue("$sample", contentSample ?? (object)DBNull.Value);
            // The round-trip "O" format yields an ISO 8601 string with a +00:00 offset, the same
            // shape used for every timestamp in this store.
            command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        }, invalidatesScanSnapshot);
    }

    /// <summary>
    /// Records a committed rename as two guarded Upserts made while _gate is held, so no other call
    /// on this store runs between the checks and the writes. The Upserts are separate statements,
    /// and each bumps the revision. The result reports which side was actually written.
    /// </summary>
    internal CommittedRenameBookkeepingResult ApplyCommittedRenameAtomically(
        LocalStateEntry oldSnapshotEntry,
        string newRelativePath,
        int committedVersion,
        string contentHash,
        long? sizeBytes,
        long? lastWriteTicks,
        bool sourceNotFound,
        string? contentSample = null)
    {
        lock (_gate)
        {
            var currentSource = Get(oldSnapshotEntry.RelativePath);
            // The source is tombstoned only if its row still carries the snapshot's version and
            // exactly the same hash. A row changed since the snapshot keeps its newer state, and
            // sourceCaptured is false.
            var sourceCaptured = currentSource is not null &&
                currentSource.Version == oldSnapshotEntry.Version &&
                string.Equals(currentSource.LastSyncedHash, oldSnapshotEntry.LastSyncedHash, StringComparison.Ordinal);
            if (sourceCaptured)
            {
                // A null hash records the source as a tombstone at the committed version.
                Upsert(oldSnapshotEntry.RelativePath, committedVersion, null);
            }

            // When the source was reported missing, the destination is not looked at and
            // destinationCaptured is false.
            if (sourceNotFound)
            {
                return new CommittedRenameBookkeepingResult(sourceCaptured, false);
            }

            var currentDestination = Get(newRelativePath);
            // The destination is claimed only when it has no row, or has a hashless row no newer
            // than the source snapshot. Example with a source snapshot at version 5: a destination
            // tombstone at 4 is overwritten, while a tombstone at 6, or any row with a hash, is
            // kept.
            var destinationCaptured = currentDestination is null
                || (string.IsNullOrWhiteSpace(currentDestination.LastSyncedHash)
                    && currentDestination.Version <= oldSnapshotEntry.Version);
            if (destinationCaptured)
            {
                // If the two paths differ only in ASCII letter case, this Upsert's case-variant
                // delete also removes the source tombstone written just above, because the
                // destination row carries a hash.
                Upsert(newRelativePath, committedVersion, contentHash, sizeBytes, lastWriteTicks, contentSample: contentSample);
            }

            return new CommittedRenameBookkeepingResult(sourceCaptured, destinationCaptured);
        }
    }

    /// <summary>Number of files whose local copy was preserved instead of being replaced.</summary>
    public int CountPreservedLocal()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // preserved_local is set only when an Upsert passes true, and any later Upsert or
            // scan-drain completion without it clears the flag again.
            command.CommandText = "SELECT COUNT(*) FROM file_state WHERE preserved_local = 1";
            return Convert.ToInt32(command.ExecuteScalar() ?? 0);
        }
    }

    /// <summary>Bounded paths of the preserve-local entries, for the agent's user-facing line. The
    /// LAST SYNCED hash (NULL for a preserve-local created by a server-delete) lets the agent
    /// distinguish a REAL local edit preserved to a sibling — the case that warrants a restore —
    /// from an empty-snapshot flood entry, which must not be turned into a self-pushed re-upload.</summary>
    public IReadOnlyList<(string Path, string? LastSyncedHash)> ListPreservedLocal(int limit)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Ordered by path in binary collation, so repeated calls show the same leading
            // entries. The limit is bound as a parameter, and a negative value makes SQLite return
            // every row.
            command.CommandText = "SELECT relative_path, last_synced_hash FROM file_state WHERE preserved_local = 1 ORDER BY relative_path LIMIT @limit";
            var p = command.CreateParameter();
            p.ParameterName = "@limit";
            p.Value = limit;
            command.Parameters.Add(p);
            var list = new List<(string, string?)>();
            using var reader = command.ExecuteReader();
            while (reader.Read()) list.Add((reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1)));
            return list;
        }
    }

    public HashSet<string> EnumerateSyncedHashes()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // DISTINCT compares in binary, so "AB" and "ab" both arrive. The case-insensitive set
            // then keeps only one of them, giving one entry per hash value regardless of letter
            // case.
            command.CommandText = "SELECT DISTINCT last_synced_hash FROM file_state WHERE last_synced_hash IS NOT NULL";
            using var reader = command.ExecuteReader();
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            while (reader.Read())
            {
                if (!reader.IsDBNull(0))
                {
                    set.Add(reader.GetString(0));
                }
            }

            return set;
        }
    }

    /// <summary>
    /// Reads every file_state row in unspecified order. It records no revision, so unlike
    /// CreateScanSnapshot its result cannot be checked for staleness later.
    /// </summary>
    public IReadOnlyList<LocalStateEntry> ListAll()
    {
        ReadDiagnostics.IncrementBulkRead();
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText =
                @"SELECT relative_path, version, last_synced_hash, size_bytes, last_write_ticks,
                         preserved_local, content_sample, deep_verified_epoch
                  FROM file_state";
            using var reader = command.ExecuteReader();
            var list = new List<LocalStateEntry>();
            while (reader.Read())
            {
                list.Add(ReadEntry(reader));
            }
            return list;
        }
    }

    // One scan-instance baseline snapshot plus the revision it observed. A scan consults
    // only this immutable value; a concurrent committed local-state write bumps the
    // revision and the owner retires the stale scan result instead of consulting a new one.
    public LocalStateScanSnapshot CreateScanSnapshot()
    {
        ReadDiagnostics.IncrementBulkRead();
        // The rows and the revision are read under a single hold of _gate. Every revision bump
        // happens inside ExecuteWrite under the same lock, so the recorded revision matches
        // exactly the rows returned.
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText =
                @"SELECT relative_path, version, last_synced_hash, size_bytes, last_write_ticks,
                         preserved_local, content_sample, deep_verified_epoch
                  FROM file_state";
            using var reader = command.ExecuteReader();
            var entries = new List<LocalStateEntry>();
            while (reader.Read())
            {
                entries.Add(ReadEntry(reader));
            }

            return new LocalStateScanSnapshot(entries, _fileStateRevision);
        }
    }

    /// <summary>
    /// True only if no revision-bumping write has committed since the given revision was captured,
    /// including writes made by the caller itself.
    /// </summary>
    internal bool IsFileStateRevisionCurrent(long revision)
    {
        lock (_gate)
        {
            return _fileStateRevision == revision;
        }
    }

    // AsyncLocal-backed attribution scope: every committed file_state write that bumps the
    // revision also increments the box carried by the current execution context. A flow that
    // opened a scope with AttributeFileStateWritesToCaller() can then discount exactly its own
    // writes, while writes made by sibling flows on the same store stay visible to it.
    private static readonly AsyncLocal<StrongBox<long>?> _ownFileStateWrites = new();
    // Shared "no attribution" box read when no scope is active; it is never incremented.
    private static readonly StrongBox<long> ZeroWrites = new(0);

    /// <summary>
    /// Installs a fresh zero counter in the current execution context and returns a scope that
    /// restores the previous counter on Dispose. AsyncLocal values flow into awaits and tasks
    /// started afterwards as the same box object, so their file_state writes count here. Writes
    /// made inside a nested scope go to the nested box and are not added to this one.
    /// </summary>
    internal static IDisposable AttributeFileStateWritesToCaller()
    {
        var previous = _ownFileStateWrites.Value;
        _ownFileStateWrites.Value = new StrongBox<long>(0);
        return new OwnFileStateWriteScope(previous);
    }

    // The CURRENT async flow's committed-own-write count (volatile read); writes made
    // outside any attributed region change nothing.
    internal static long CurrentOwnFileStateWrites =>
        Volatile.Read(ref (_ownFileStateWrites.Value ?? ZeroWrites).Value);

    /// <summary>
    /// Treats the caller's own writes as expected. Example: a snapshot captured revision 10 and the
    /// caller then made 2 writes inside its scope, so the store is at 12, own is 2, and 12 == 10 +
    /// 2 returns true. If a sibling flow also wrote once, the store is at 13 and the result is
    /// false. Outside any scope own is 0, which makes this the same check as
    /// IsFileStateRevisionCurrent.
    /// </summary>
    internal bool IsFileStateRevisionCurrentIgnoringOwnWrites(long revision)
    {
        var own = CurrentOwnFileStateWrites;
        lock (_gate)
        {
            return _fileStateRevision == revision + own;
        }
    }

    /// <summary>
    /// Called only from ExecuteWrite while _gate is held, so the plain increment of the revision is
    /// serialized. The AsyncLocal is static, so one box can count writes to several store
    /// instances, each under its own _gate; Interlocked keeps those increments from racing.
    /// </summary>
    private void BumpFileStateRevision()
    {
        _fileStateRevision++;
        // Count the write against the attribution scope of the current flow, if any.
        var box = _ownFileStateWrites.Value;
        if (box is not null) Interlocked.Increment(ref box.Value);
    }

    /// <summary>
    /// Restoring the previous value instead of clearing it makes an enclosing scope active again
    /// once a nested scope ends.
    /// </summary>
    private sealed class OwnFileStateWriteScope : IDisposable
    {
        private readonly StrongBox<long>? _previous;
        private bool _disposed;

        internal OwnFileStateWriteScope(StrongBox<long>? previous)
        {
            _previous = previous;
        }

        // Restores the box that was current when the scope was opened.
        public void Dispose()
        {
            // A second Dispose returns here, so it cannot put an old value back over whatever a
            // later scope has set since.
            if (_disposed) return;
            _disposed = true;
            _ownFileStateWrites.Value = _previous;
        }
    }

    /// <summary>Whether any state row names this path in any letter case, the exact spelling
    /// included. ASCII paths use SQLite's NOCASE collation; other paths use an ordinal
    /// case-insensitive comparison.</summary>
    internal bool HasStateForCaseInsensitivePath(string relativePath)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Any non-ASCII character switches to the .NET-backed collation, since SQLite's NOCASE
            // folds only A to Z. For ASCII paths, NOCASE matches the collation of
            // ix_file_state_case_path, so SQLite can answer from that index.
            var collation = relativePath.All(char.IsAscii) ? "NOCASE" : "TB_ORDINAL_NOCASE";
            command.CommandText = $"SELECT 1 FROM file_state WHERE relative_path = $path COLLATE {collation} LIMIT 1";
            command.Parameters.AddWithValue("$path", relativePath);
            return command.ExecuteScalar() is not null;
        }
    }

    internal string? FindCaseVariant(string relativePath)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            var collation = relativePath.All(char.IsAscii) ? "NOCASE" : "TB_ORDINAL_NOCASE";
            // Returns one other spelling of the path that still has a synced baseline: equal under
            // the case-folding collation, different byte for byte, and with a non-empty hash.
            // length(NULL) is NULL, so tombstones are skipped. Example: for "Docs/A.txt" it
            // returns "docs/a.txt" when that row has a hash, and null when only the exact spelling
            // or tombstoned spellings exist. Which candidate comes back when several exist is
            // unspecified.
            command.CommandText = $"""
                SELECT relative_path FROM file_state WHERE relative_path = $path COLLATE {collation}
                AND relative_path <> $path COLLATE BINARY AND length(last_synced_hash)>0 LIMIT 1
                """;
            command.Parameters.AddWithValue("$path", relativePath);
            return command.ExecuteScalar() as string;
        }
    }

    // Canonical (NFC-normalized, case-insensitive) lookup for non-ASCII paths; ASCII paths never
    // consult it.
    internal string? FindCanonicalUnicodeVariant(string relativePath)
    {
        // NFC normalization leaves ASCII text unchanged, so for an ASCII path a canonical match
        // could only be a plain case match. The query is skipped and null returned.
        if (relativePath.All(char.IsAscii)) return null;
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Finds a row that is equal after NFC normalization and case folding but not equal
            // under ordinal case folding alone. Such a spelling differs only in Unicode
            // normalization form, for example a precomposed é against e followed by a combining
            // acute accent. Rows without a hash are skipped.
            command.CommandText = """
                SELECT relative_path FROM file_state WHERE relative_path=$path COLLATE TB_CANONICAL
                AND relative_path<>$path COLLATE TB_ORDINAL_NOCASE AND length(last_synced_hash)>0 LIMIT 1
                """;
            command.Parameters.AddWithValue("$path", relativePath);
            return command.ExecuteScalar() as string;
        }
    }

    internal IReadOnlyList<string> ListCanonicalUnicodeVariants(string relativePath)
    {
        if (relativePath.All(char.IsAscii)) return Array.Empty<string>();
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Same match as FindCanonicalUnicodeVariant, but it returns up to 17 such spellings in
            // unspecified order instead of one.
            command.CommandText = """
                SELECT relative_path FROM file_state WHERE relative_path=$path COLLATE TB_CANONICAL
                AND relative_path<>$path COLLATE TB_ORDINAL_NOCASE AND length(last_synced_hash)>0 LIMIT 17
                """;
            command.Parameters.AddWithValue("$path", relativePath);
            using var reader = command.ExecuteReader();
            var paths = new List<string>();
            while (reader.Read()) paths.Add(reader.GetString(0));
            return paths;
        }
    }

    /// <summary>Retires the state row of an old case spelling once a row for the new spelling of
    /// the same path exists. Does nothing unless the two paths differ only by letter case.</summary>
    internal void RetireCaseSpelling(string oldPath, string newPath)
    {
        // Only pairs that differ yet are equal ignoring case get through, such as "A.txt" and
        // "a.txt". Identical or unrelated paths return without touching the store.
        if (string.Equals(oldPath, newPath, StringComparison.Ordinal) ||
            !string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        ExecuteWrite(command =>
        {
            command.CommandText =
                """
                DELETE FROM file_state WHERE relative_path = $old COLLATE BINARY AND EXISTS (SELECT 1 FROM file_state WHERE relative_path = $new COLLATE BINARY)
                """;
            command.Parameters.AddWithValue("$old", oldPath);
            command.Parameters.AddWithValue("$new", newPath);
        }, mutatesFileState: true);
    }

    // Preserve a proven witnessed baseline across a name-only spelling change. Exact
    // snapshot/path validation keeps an unverified tombstone from being laundered into a new
    // identity.
    internal bool RebindCaseBaseline(
        string oldPath,
        string newPath,
        int? announcedVersion,
        string announcedHash,
        bool verifiedMove = false)
    {
        if (oldPath == newPath ||
            !string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        lock (_gate)
        {
            var verifiedSource = Get(oldPath);
            if (verifiedMove && (announcedVersion is null || verifiedSource?.Version > announcedVersion))
            {
                // A verified move needs a receipt version, and a local baseline already newer
                // than that receipt wins.
                return false;
            }

            // A verified move receipt with a version and hash stands in for the source baseline.
            var source = verifiedMove && announcedVersion > 0 && !string.IsNullOrWhiteSpace(announcedHash)
                ? new LocalStateEntry(oldPath, announcedVersion.Value, announcedHash, null, null, false, null, 0)
                : Get(oldPath);
            // With a synthesized receipt the source is that receipt; otherwise it is the current
            // row of the old spelling. No hash (no row, or a tombstone) means there is no baseline
            // to carry across, so nothing is rebound.
            var sourceHash = source?.LastSyncedHash;
            if (string.IsNullOrEmpty(sourceHash))
            {
                return false;
            }

            // Example for the checks below, with the source at version 4 and hash h. An
            // announcement of 4/h passes. 3/h fails as older, 5 with an empty hash fails, and 4/g
            // fails on the hash. A null announcedVersion falls back to the source's own version.
            var version = announcedVersion ?? source!.Version;
            // A conflicting receipt requires the normal online bootstrap.
            if (version < source!.Version ||
                (version > source.Version && string.IsNullOrEmpty(announcedHash)) ||
                (announcedHash is not null &&
                    !string.Equals(sourceHash, announcedHash, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            var destination = Get(newPath);
            var updateDestination = true;
            if (destination is not null)
            {
                // A destination that is newer, or at the same version with a hash, is not
                // overwritten. The rebind still succeeds when that row has a hash and, at equal
                // version, the same hash; then only the rename record and the old row change.
                // Example with target version 4: a destination at 4/h or 6/any-hash is kept, while
                // 6 without a hash or 4/g returns false. A hashless same-version row or an older
                // row is overwritten.
                if (destination.Version > version ||
                    destination.Version == version && destination.LastSyncedHash is not null)
                {
                    if (destination.LastSyncedHash is null || destination.Version == version &&
                        !string.Equals(destination.LastSyncedHash, sourceHash, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    updateDestination = false;
                }
            }

            ExecuteWrite(command =>
            {
                // The optional destination upsert, the accepted-rename record, removal of any
                // reverse record (new to old) and deletion of the old spelling all run in one
                // transaction, so a failure applies none of them. An upserted destination has its
                // fingerprint, sample and verify epoch cleared and carries only the version and
                // hash until a fingerprint is recorded again.
                command.CommandText = (updateDestination
                    ? """
                    INSERT INTO file_state(relative_path,version,last_synced_hash,updated_at_utc)
                    VALUES($new,$version,$hash,$updated)
                    ON CONFLICT(relative_path) DO UPDATE SET version=excluded.version,
                      last_synced_hash=excluded.last_synced_hash,size_bytes=NULL,last_write_ticks=NULL,
                      content_sample=NULL,deep_verified_epoch=0,updated_at_utc=excluded.updated_at_utc;
                    """
                    : "") + """
                    INSERT INTO accepted_case_rename(old_path,new_path,version,content_hash)
                    VALUES($old,$new,$version,$hash)
                    ON CONFLICT(old_path) DO UPDATE SET new_path=excluded.new_path,
                      version=excluded.version,content_hash=excluded.content_hash;
                    DELETE FROM accepted_case_rename WHERE old_path=$new COLLATE BINARY AND new_path=$old COLLATE BINARY;
                    DELETE FROM file_state WHERE relative_path=$old COLLATE BINARY;
                    """;
                command.Parameters.AddWithValue("$new", newPath);
                command.Parameters.AddWithValue("$old", oldPath);
                command.Parameters.AddWithValue("$version", version);
                command.Parameters.AddWithValue("$hash", sourceHash);
                command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
            }, mutatesFileState: true, transactional: true);
            return true;
        }
    }

    // A relay announcement for a queued destination may overtake the watcher. Reclaim it only when
    // that destination still holds an unchanged receive baseline: dirty local work and different
    // content therefore remain the filesystem authority instead of being destroyed by local echo.
    internal string? FindAcceptedCaseDestination(string oldPath)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Returns the recorded destination of a rename from this exact old spelling only while
            // that destination row has a hash and is newer than the recorded version, or at that
            // version with the same hash (hex case ignored). Example with a record A.txt to a.txt
            // at 4/h: a destination at 4/h or at 5 with any hash qualifies. A destination at 4/g,
            // a tombstone, or no row at all does not.
            command.CommandText = """
                SELECT a.new_path FROM accepted_case_rename a JOIN file_state f
                  ON f.relative_path=a.new_path COLLATE BINARY
                WHERE a.old_path=$old COLLATE BINARY AND length(f.last_synced_hash)>0
                  AND (f.version>a.version OR (f.version=a.version AND f.last_synced_hash=a.content_hash COLLATE NOCASE))
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$old", oldPath);
            return command.ExecuteScalar() as string;
        }
    }

    internal IReadOnlyList<string> ListAcceptedCaseSources(string destination, int limit)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Lists recorded old spellings whose destination equals the given path in any letter
            // case, excluding a record whose old spelling is byte-identical to that path. The
            // limit is clamped to 1..17, so 0 or a negative value still returns up to one row.
            var collation = destination.All(char.IsAscii) ? "NOCASE" : "TB_ORDINAL_NOCASE";
            command.CommandText = $"""
                SELECT old_path FROM accepted_case_rename WHERE
                  new_path=$new COLLATE {collation}
                  AND old_path<>$new COLLATE BINARY ORDER BY old_path LIMIT $limit;
                """;
            command.Parameters.AddWithValue("$new", destination);
            command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 17));
            using var reader = command.ExecuteReader();
            var sources = new List<string>();
            while (reader.Read()) sources.Add(reader.GetString(0));
            return sources;
        }
    }

    internal void ForgetAcceptedCaseDestination(string oldPath, string newPath)
    {
        // Non-case pairs are ignored. The delete removes the record in both directions, old to new
        // and new to old, so the pair is gone however it was recorded. This write does not bump
        // the file_state revision.
        if (oldPath == newPath || !string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase)) return;
        ExecuteWrite(command =>
        {
            command.CommandText = """
                DELETE FROM accepted_case_rename WHERE
                  (old_path=$old COLLATE BINARY AND new_path=$new COLLATE BINARY) OR
                  (old_path=$new COLLATE BINARY AND new_path=$old COLLATE BINARY);
                """;
            command.Parameters.AddWithValue("$old", oldPath);
            command.Parameters.AddWithValue("$new", newPath);
        });
    }

    internal bool TryRetireCaseSpelling(
        string oldPath,
        string newPath,
        int sourceVersion,
        string sourceHash,
        bool allowEmptyDirectory = false)
    {
        if (string.Equals(oldPath, newPath, StringComparison.Ordinal) ||
            !string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        lock (_gate)
        {
            if (allowEmptyDirectory)
            {
                // A folder root carries no file baseline: it counts as retired only when neither
                // the announcement nor the local state names one.
                return sourceVersion == 0 && sourceHash is null && Get(oldPath) is null;
            }

            // Outside the folder case a real baseline is required: a positive version and a
            // non-blank hash.
            if (sourceVersion <= 0 || string.IsNullOrWhiteSpace(sourceHash))
            {
                return false;
            }

            bool SourceMatches(LocalStateEntry? entry) =>
                entry is not null && entry.Version == sourceVersion &&
                string.Equals(entry.LastSyncedHash, sourceHash, StringComparison.OrdinalIgnoreCase);
            // The local baseline may have moved on independently; only retire the exact one.
            if (!SourceMatches(Get(oldPath))) return false;

            // The same version/hash match is an exact witness that our own commit finished;
            // the case-only rename is therefore not a deletion.
            return ExecuteWrite(command =>
            {
                // The delete repeats the version and hash conditions and also requires a row under
                // the new spelling. The result is true when a row was deleted; otherwise it
                // reports whether the old row still matches the announced version and hash after
                // the attempt.
                command.CommandText =
                    """
                    DELETE FROM file_state WHERE relative_path = $old COLLATE BINARY
                     AND version = $version AND last_synced_hash = $hash COLLATE NOCASE
                     AND EXISTS (SELECT 1 FROM file_state WHERE relative_path = $new COLLATE BINARY)
                    """;
                command.Parameters.AddWithValue("$old", oldPath);
                command.Parameters.AddWithValue("$new", newPath);
                command.Parameters.AddWithValue("$version", sourceVersion);
                command.Parameters.AddWithValue("$hash", sourceHash);
            }, mutatesFileState: true) > 0 || SourceMatches(Get(oldPath));
        }
    }

    /// <summary>
    /// Keyset paging over file_state in binary order: each call returns up to limit rows after the
    /// given path. Passing the last returned RelativePath as after resumes without skipping or
    /// repeating rows. A null after starts at the beginning, since every non-empty path sorts after
    /// the empty string.
    /// </summary>
    internal IReadOnlyList<LocalStateEntry> ListSyncedByPrefixPage(string prefix, string? after, int limit)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // When the prefix ends in '/', $upper is the prefix with that slash replaced by '0',
            // the next character in code order, so the range holds exactly the paths that start
            // with the prefix. Example: "docs/" bounds the range to ["docs/", "docs0"). The substr
            // test additionally requires the literal prefix on every row. An empty prefix adds no
            // bounds at all.
            var bounds = prefix.Length == 0 ? "" : """
                AND relative_path >= $prefix COLLATE BINARY AND relative_path < $upper COLLATE BINARY
                AND substr(relative_path,1,length($prefix))=$prefix COLLATE BINARY
                """;
            command.CommandText = """
                SELECT relative_path,version,last_synced_hash,size_bytes,last_write_ticks,preserved_local,content_sample,deep_verified_epoch
                FROM file_state WHERE relative_path > $after COLLATE BINARY
                """ + bounds + " ORDER BY relative_path COLLATE BINARY LIMIT $limit;";
            if (prefix.Length != 0)
            {
                command.Parameters.Add("$prefix", SqliteType.Text).Value = prefix;
                command.Parameters.Add("$upper", SqliteType.Text).Value = prefix[..^1] + '0';
            }
            command.Parameters.Add("$after", SqliteType.Text).Value = after ?? string.Empty;
            // Page size is clamped to 1..128, so a caller can neither ask for an empty page nor
            // read the whole table in one call.
            command.Parameters.Add("$limit", SqliteType.Integer).Value = Math.Clamp(limit, 1, 128);
            using var reader = command.ExecuteReader();
            var entries = new List<LocalStateEntry>();
            while (reader.Read()) entries.Add(ReadEntry(reader));
            return entries;
        }
    }

    internal IReadOnlyList<LocalStateEntry> ListHeldByPrefixPage(string prefix, string? after, int limit)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
                SELECT relative_path,version,last_synced_hash,size_bytes,last_write_ticks,preserved_local,content_sample,deep_verified_epoch
                FROM file_state WHERE relative_path LIKE $prefix ESCAPE '~' AND relative_path > $after COLLATE BINARY
                ORDER BY relative_path COLLATE BINARY LIMIT $limit;
                """;
            // LIKE uses '~' as its escape character. The prefix's own '~', '%' and '_' are escaped
            // to match literally, and a trailing '%' matches any remainder; for example "a_b"
            // becomes "a~_b%". SQLite's LIKE ignores ASCII letter case by default, so this prefix
            // test is case-insensitive for ASCII while paging still follows binary order.
            var escaped = prefix.Replace("~", "~~", StringComparison.Ordinal)
                .Replace("%", "~%", StringComparison.Ordinal).Replace("_", "~_", StringComparison.Ordinal);
            command.Parameters.Add("$prefix", SqliteType.Text).Value = escaped + "%";
            command.Parameters.Add("$after", SqliteType.Text).Value = after ?? string.Empty;
            // Same 1..128 clamp as ListSyncedByPrefixPage, and a null after again starts from the
            // first row.
            command.Parameters.Add("$limit", SqliteType.Integer).Value = Math.Clamp(limit, 1, 128);
            using var reader = command.ExecuteReader();
            var entries = new List<LocalStateEntry>();
            while (reader.Read()) entries.Add(ReadEntry(reader));
            return entries;
        }
    }

    public IReadOnlyList<LocalStateEntry> ListByPrefix(string prefix)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText =
                @"SELECT relative_path, version, last_synced_hash, size_bytes, last_write_ticks,
                         preserved_local, content_sample, deep_verified_epoch
                  FROM file_state WHERE relative_path LIKE $prefix ESCAPE '~'";
            // The wildcards are escaped, so a literal '%' or '_' matches only itself.
            var escaped = prefix
                .Replace("~", "~~", StringComparison.Ordinal)
                .Replace("%", "~%", StringComparison.Ordinal)
                .Replace("_", "~_", StringComparison.Ordinal);
            // Example of the escaping: the prefix "50%_off/" is bound as "50~%~_off/%", which
            // matches only paths beginning with that literal text, ignoring ASCII case. All
            // matching rows come back at once in unspecified order.
            command.Parameters.AddWithValue("$prefix", escaped + "%");
            using var reader = command.ExecuteReader();
            var list = new List<LocalStateEntry>();
            while (reader.Read())
            {
                list.Add(ReadEntry(reader));
            }

            return list;
        }
    }

    private static LocalStateEntry ReadEntry(SqliteDataReader reader)
    {
        // Column positions must match the SELECT lists in Get, ListAll, CreateScanSnapshot and the
        // prefix queries: path, version, hash, size, ticks, preserved, sample, epoch. A NULL
        // preserved_local reads as false and a NULL epoch as 0; the other nullable columns become
        // null.
        var path = reader.GetString(0);
        var version = reader.GetInt32(1);
        string? lastHash = reader.IsDBNull(2) ? null : reader.GetString(2);
        long? lastSizeBytes = reader.IsDBNull(3) ? null : reader.GetInt64(3);
        long? lastWriteTicks = reader.IsDBNull(4) ? null : reader.GetInt64(4);
        var preservedLocal = !reader.IsDBNull(5) && reader.GetInt64(5) != 0;
        var contentSample = reader.IsDBNull(6) ? null : reader.GetString(6);
        var deepVerifiedEpoch = reader.IsDBNull(7) ? 0 : reader.GetInt32(7);
        return new LocalStateEntry(path, version, lastHash, lastSizeBytes, lastWriteTicks, preservedLocal, contentSample, deepVerifiedEpoch);
    }

    /// <summary>Records that the synced row for this path was deep-verified in the given
    /// epoch.</summary>
    public void MarkFingerprintVerified(string relativePath, int epoch)
    {
        // Tombstones (null hash) are left alone. Version is not checked, the file_state revision
        // is not bumped, and an unknown path is a no-op.
        ExecuteWrite(command =>
        {
            command.CommandText =
                @"
UPDATE file_state
SET deep_verified_epoch = $epoch
WHERE relative_path = $path AND last_synced_hash IS NOT NULL;";
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$epoch", epoch);
        });
    }

    /// <summary>Atomically refreshes one still-current fingerprint after deep verification to match
    /// and persists its local-profile proof epoch in the same compare-and-swap update. A
    /// concurrently repaired identity loses the race; the scan can hash it again instead of
    /// writing stale metadata over a newer row.</summary>
    public bool RecordVerifiedMatchIfUnchanged(
        LocalStateEntry hashed,
        long sizeBytes,
        long lastWriteTicks,
        string? contentSample,
        int? epoch)
    {
        if (hashed.LastSyncedHash is null)
        {
            return false;
        }

        // A new sample is written only when one was measured and it differs from the sample the
        // caller hashed against. With no new sample and no epoch there is nothing to record, so no
        // write happens.
        var writeSample = !string.IsNullOrEmpty(contentSample) &&
            !string.Equals(hashed.ContentSample, contentSample, StringComparison.Ordinal);
        if (!writeSample && epoch is null)
        {
            return false;
        }

        return ExecuteWrite(command =>
        {
            // Both statements match the row on path, version and hash (binary comparison here), so
            // a row changed since hashed was read is not updated and the method returns false.
            // When writeSample is false the epoch is non-null by the check above, so the
            // epoch-only update never stores NULL. Only the full update bumps the revision; an
            // epoch-only update leaves open snapshots current.
            command.CommandText = writeSample
                ? """
                
                UPDATE file_state
                SET size_bytes = $size, last_write_ticks = $ticks, content_sample = $sample,
                    deep_verified_epoch = COALESCE($epoch, 0), updated_at_utc = $updated
                WHERE relative_path = $path AND version = $version AND last_synced_hash = $hash;
                """
                : """
                
                UPDATE file_state
                SET deep_verified_epoch = $epoch
                WHERE relative_path = $path AND version = $version AND last_synced_hash = $hash;
                """;
            command.Parameters.AddWithValue("$path", hashed.RelativePath);
            command.Parameters.AddWithValue("$version", hashed.Version);
            command.Parameters.AddWithValue("$hash", hashed.LastSyncedHash);
            command.Parameters.AddWithValue("$size", sizeBytes);
            command.Parameters.AddWithValue("$ticks", lastWriteTicks);
            command.Parameters.AddWithValue("$sample", contentSample ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$epoch", epoch ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        }, mutatesFileState: writeSample) > 0;
    }

    public bool HasFingerprintVerificationPending(int epoch)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // True when at least one hashed row was last deep-verified in an epoch other than the
            // given one; tombstones never count. Changing the epoch therefore makes every hashed
            // row pending until it is marked with the new value.
            command.CommandText =
                @"
SELECT EXISTS(
  SELECT 1
  FROM file_state
  WHERE last_synced_hash IS NOT NULL
    AND deep_verified_epoch <> $epoch
  LIMIT 1
);";
            command.Parameters.AddWithValue("$epoch", epoch);
            return Convert.ToInt64(command.ExecuteScalar() ?? 0) != 0;
        }
    }

    public long GetSyncCursor()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT change_cursor FROM sync_meta WHERE id = 1";
            var value = command.ExecuteScalar();
            // A file that never stored a cursor has no sync_meta row, which reads as 0.
            if (value is null or DBNull)
            {
                return 0;
            }

            return Convert.ToInt64(value);
        }
    }

    public void SetSyncCursor(long cursor)
    {
        ExecuteWrite(command =>
        {
            // Upserts the single sync_meta row, which the CHECK constraint pins to id 1. On
            // conflict only the cursor and its timestamp change, so reset_epoch, the probe time
            // and the progress generation are kept.
            command.CommandText =
                @"
INSERT INTO sync_meta(id, change_cursor, updated_at_utc)
VALUES(1, $cursor, $updated)
ON CONFLICT(id) DO UPDATE SET
  change_cursor = excluded.change_cursor,
  updated_at_utc = excluded.updated_at_utc;";
            command.Parameters.AddWithValue("$cursor", cursor);
            command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        });
    }

    public void ProbeWritable()
    {
        // Performs a real write through ExecuteWrite, so an unwritable file gets the same READONLY
        // reopen and SQLITE_FULL marker handling as any other write. On an existing row only
        // restage_probe_utc changes; a missing row is created with cursor 0.
        ExecuteWrite(command =>
        {
            command.CommandText =
                @"
INSERT INTO sync_meta(id, change_cursor, updated_at_utc, restage_probe_utc)
VALUES(1, 0, $now, $now)
ON CONFLICT(id) DO UPDATE SET
  restage_probe_utc = excluded.restage_probe_utc;";
            command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        });
    }

    public bool EnqueueDownloadAck(string itemId, int version)
    {
        // Returns true only when a new (item, version) pair was inserted. A pair already present,
        // pending or terminal, changes nothing and returns false, so a repeat enqueue never
        // reopens a terminal ack.
        return ExecuteWrite(command =>
        {
            command.CommandText =
                @"
INSERT INTO download_ack_outbox(item_id, version, terminal, updated_at_utc)
VALUES($item_id, $version, 0, $updated)
ON CONFLICT(item_id, version) DO NOTHING;";
            command.Parameters.AddWithValue("$item_id", itemId);
            command.Parameters.AddWithValue("$version", version);
            command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        }) > 0;
    }

    public IReadOnlyList<DownloadAckOutboxRecord> ListPendingDownloadAcks(int? limit = null)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Oldest first by the stored "O" timestamp. These are fixed-width UTC strings, so text
            // order follows time order. The LIMIT clause appears only when a limit is given, and
            // the number itself is bound, not interpolated.
            command.CommandText = $"""
SELECT item_id, version
FROM download_ack_outbox
WHERE terminal = 0
ORDER BY updated_at_utc{(limit is null ? ";" : " LIMIT $limit;")}
""";
            if (limit is not null) command.Parameters.AddWithValue("$limit", limit.Value);
            var records = new List<DownloadAckOutboxRecord>();
            using var reader = command.ExecuteReader();
            while (reader.Read()) records.Add(new(reader.GetString(0), reader.GetInt32(1)));
            return records;
        }
    }

    public void MarkDownloadAckTerminal(string itemId, int version)
    {
        // Marking an ack terminal drops it from ListPendingDownloadAcks, while the row stays and
        // keeps blocking a re-enqueue. An unknown pair updates nothing, and that is not reported.
        ExecuteWrite(command =>
        {
            command.CommandText =
                @"
UPDATE download_ack_outbox
SET terminal = 1, updated_at_utc = $updated
WHERE item_id = $item_id AND version = $version;";
            command.Parameters.AddWithValue("$item_id", itemId);
            command.Parameters.AddWithValue("$version", version);
            command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        });
    }

    // Batch form: one transaction and ONE prepared command (parameters rebound per item) per
    // cycle instead of a transaction per item; per-item statements are unchanged.
    public void MarkDownloadAckTerminalBatch(IReadOnlyList<DownloadAckOutboxRecord> items)
    {
        if (items.Count == 0) return;
        lock (_gate)
        {
            // Runs directly on the connection under _gate rather than through ExecuteWrite, so the
            // READONLY reopen and the SQLITE_FULL marker do not apply here. An exception on any
            // item leaves the transaction uncommitted, and its disposal rolls back every item. All
            // items share one updated_at_utc value.
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                @"
UPDATE download_ack_outbox
SET terminal = 1, updated_at_utc = $updated
WHERE item_id = $item_id AND version = $version;";
            var itemIdParameter = command.Parameters.Add("$item_id", SqliteType.Text);
            var versionParameter = command.Parameters.Add("$version", SqliteType.Integer);
            command.Parameters.Add("$updated", SqliteType.Text).Value = DateTimeOffset.UtcNow.ToString("O");
            foreach (var item in items)
            {
                itemIdParameter.Value = item.ItemId;
                versionParameter.Value = item.Version;
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }
    }

    // Persist a blocked download (locked local file that couldn't be atomically replaced now) so it
    // survives a restart while the change-cursor has advanced past it.
    public void UpsertBlockedDownload(string relativePath, string itemId, int version, string? contentHash, long sizeBytes)
    {
        // One row per path: a later block of the same path replaces the item, version, hash, size
        // and block time, so only the newest blocked download per path is kept.
        ExecuteWrite(command =>
        {
            command.CommandText =
                @"
INSERT INTO blocked_downloads(relative_path, item_id, version, content_hash, size_bytes, blocked_at_utc)
VALUES($path, $id, $version, $hash, $size, $blocked)
ON CONFLICT(relative_path) DO UPDATE SET
  item_id = excluded.item_id,
  version = excluded.version,
  content_hash = excluded.content_hash,
  size_bytes = excluded.size_bytes,
  blocked_at_utc = excluded.blocked_at_utc;";
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$id", itemId);
            command.Parameters.AddWithValue("$version", version);
            command.Parameters.AddWithValue("$hash", contentHash ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$size", sizeBytes);
            command.Parameters.AddWithValue("$blocked", DateTimeOffset.UtcNow.ToString("O"));
        });
    }

    public void RemoveBlockedDownload(string relativePath)
    {
        // Removing a path that is not blocked changes nothing. The file_state revision is not
        // bumped.
        ExecuteWrite(command =>
        {
            command.CommandText = "DELETE FROM blocked_downloads WHERE relative_path = $path;";
            command.Parameters.AddWithValue("$path", relativePath);
        });
    }

    public IReadOnlyList<BlockedDownloadRecord> ListBlockedDownloads()
    {
        lock (_gate)
        {
            var list = new List<BlockedDownloadRecord>();
            using var command = _connection.CreateCommand();
            // Returns every row in unspecified order; blocked_at_utc is stored but not read back.
            command.CommandText = "SELECT relative_path, item_id, version, content_hash, size_bytes FROM blocked_downloads;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new BlockedDownloadRecord(
                    reader.GetString(0), reader.GetString(1), reader.GetInt32(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3), reader.GetInt64(4)));
            }
            return list;
        }
    }

    public void UpsertIncompatibleInboundPath(string relativePath, int version)
    {
        ExecuteWrite(command =>
        {
            // A repeat detection of the same path refreshes its version and detection time, and
            // the detection time orders ListIncompatibleInboundPaths.
            command.CommandText =
                @"
INSERT INTO incompatible_inbound_paths(relative_path, version, detected_at_utc)
VALUES($path, $version, $detected)
ON CONFLICT(relative_path) DO UPDATE SET
  version = excluded.version,
  detected_at_utc = excluded.detected_at_utc;";
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$version", version);
            command.Parameters.AddWithValue("$detected", DateTimeOffset.UtcNow.ToString("O"));
        });
    }

    public bool HasIncompatibleInboundPath(string relativePath)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Exact binary match on the path. A blocked parent folder does not make its
            // descendants report true here.
            command.CommandText =
                @"
SELECT EXISTS(
  SELECT 1
  FROM incompatible_inbound_paths
  WHERE relative_path = $path
);";
            command.Parameters.AddWithValue("$path", relativePath);
            return Convert.ToInt32(command.ExecuteScalar()) != 0;
        }
    }

    public void RemoveIncompatibleInboundPath(string relativePath, bool includeDescendants = false)
    {
        ExecuteWrite(command =>
        {
            // With includeDescendants, rows below the path go as well: the prefix test appends
            // '/', so for "a" it removes "a" and "a/b/c" but not "ab". Without it only the exact
            // row is deleted.
            command.CommandText =
                @"
DELETE FROM incompatible_inbound_paths
WHERE relative_path = $path
   OR ($includeDescendants = 1 AND
       substr(relative_path, 1, length($path) + 1) = $path || '/');";
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$includeDescendants", includeDescendants ? 1 : 0);
        });
    }

    public int CountIncompatibleInboundPaths()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM incompatible_inbound_paths;";
            return Convert.ToInt32(command.ExecuteScalar());
        }
    }

    /// <summary>Records a case-variant local file being held out of sync. Keyed by its own spelling:
    /// one holder exists per syncing sibling, so distinct holders have distinct keys and an upsert
    /// for a known holder is idempotent. The stored `syncing_path` must be canonicalized by the
    /// caller. Returns true only when a new hold was recorded.</summary>
    public bool UpsertCaseVariantHold(string relativePath, string syncingPath)
    {
        string? previous;
        // The holder's current syncing path is read first. Example: no row gives an insert and
        // true; a row pointing at "B.txt" and a call with "b.txt" gives an update and false; a row
        // already pointing at "b.txt" gives no write and false. The read and the write each take
        // _gate separately.
        lock (_gate)
        {
            using var lookup = _connection.CreateCommand();
            lookup.CommandText = "SELECT syncing_path FROM case_variant_holds WHERE relative_path = $path;";
            lookup.Parameters.AddWithValue("$path", relativePath);
            previous = lookup.ExecuteScalar() as string;
        }

        if (string.Equals(previous, syncingPath, StringComparison.Ordinal))
        {
            return false;
        }
        // On conflict only syncing_path changes, so detected_at_utc keeps the time of the first
        // detection, which is what ListCaseVariantHolds orders by.
        ExecuteWrite(command =>
        {
            command.CommandText =
                @"
INSERT INTO case_variant_holds(relative_path, syncing_path, detected_at_utc)
VALUES($path, $syncing, $detected)
ON CONFLICT(relative_path) DO UPDATE SET syncing_path = excluded.syncing_path;";
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$syncing", syncingPath);
            command.Parameters.AddWithValue("$detected", DateTimeOffset.UtcNow.ToString("O"));
        });
        return previous is null;
    }

    public bool HasCaseVariantHold(string relativePath)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT EXISTS(SELECT 1 FROM case_variant_holds WHERE relative_path = $path);";
            command.Parameters.AddWithValue("$path", relativePath);
            // Exact binary match on the holder's own spelling, the table's primary key.
            return Convert.ToInt32(command.ExecuteScalar()) != 0;
        }
    }

    /// <summary>Removes a hold the user resolved on this device: the file was renamed clear of every
    /// synced case variant, or the user confirmed it should be deleted.</summary>
    public void RemoveCaseVariantHold(string relativePath)
    {
        ExecuteWrite(command =>
        {
            command.CommandText = "DELETE FROM case_variant_holds WHERE relative_path = $path;";
            command.Parameters.AddWithValue("$path", relativePath);
        });
    }

    public int CountCaseVariantHolds()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM case_variant_holds;";
            return Convert.ToInt32(command.ExecuteScalar());
        }
    }

    public IReadOnlyList<string> ListCaseVariantHolds(int limit)
    {
        lock (_gate)
        {
            var paths = new List<string>();
            using var command = _connection.CreateCommand();
            command.CommandText = """
                SELECT relative_path FROM case_variant_holds
                ORDER BY detected_at_utc, relative_path
                LIMIT $limit;
                """;
            // A negative limit is raised to 0, which returns no rows; SQLite would otherwise treat
            // a negative LIMIT as no limit.
            command.Parameters.AddWithValue("$limit", Math.Max(0, limit));
            using var reader = command.ExecuteReader();
            while (reader.Read()) paths.Add(reader.GetString(0));
            return paths;
        }
    }

    public bool HasSyncedStateAtOrUnder(string relativePath)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Matches the path itself or anything below it with a binary range instead of LIKE.
            // '0' directly follows '/' in code order, so path || '/' <= x < path || '0' holds
            // exactly for strings that begin with the path plus '/'. Example: for "docs" it finds
            // "docs/a.txt" but not "docs-old" or "docs2". Tombstone rows count too, since the hash
            // is not checked.
            command.CommandText = """
                SELECT EXISTS(
                  SELECT 1 FROM file_state
                  WHERE relative_path = $path
                     OR (relative_path >= $path || '/' AND relative_path < $path || '0')
                );
                """;
            command.Parameters.AddWithValue("$path", relativePath);
            return Convert.ToInt32(command.ExecuteScalar()) != 0;
        }
    }

    public IReadOnlyList<string> ListIncompatibleInboundPaths(int limit)
    {
        lock (_gate)
        {
            var paths = new List<string>();
            using var command = _connection.CreateCommand();
            command.CommandText = """
                SELECT relative_path
                FROM incompatible_inbound_paths
                ORDER BY detected_at_utc, relative_path
                LIMIT $limit;
                """;
            // Oldest detection first, with the path as tie-break; the limit is handled as in
            // ListCaseVariantHolds.
            command.Parameters.AddWithValue("$limit", Math.Max(0, limit));
            using var reader = command.ExecuteReader();
            while (reader.Read()) paths.Add(reader.GetString(0));
            return paths;
        }
    }

    // Durable unrestorable verdicts: the relay reported the staged blob gone and no device able to
    // donate it, so retrying every cycle cannot succeed. Looked up case-insensitively: the relay
    // treats folder/abc.TXT and folder/ABC.txt as the same path, and the lookup must agree. Holds
    // only a path, an identity, timestamps and the outcome kind we chose to record — never file
    // contents or a server message.

    public void UpsertUnrestorable(
        string relativePath,
        string itemId,
        int version,
        string? contentHash,
        DateTimeOffset probedAtUtc,
        Core.Sync.UnrestorableReason reason = Core.Sync.UnrestorableReason.DonorWait,
        string? detail = null,
        long? logicalSizeBytes = null,
        int failureCount = 0,
        DateTimeOffset? nextAttemptUtc = null,
        bool isTerminal = false)
    {
        // Keyed by the exact path spelling. On conflict every column except marked_at_utc is
        // replaced, so marked_at_utc keeps the time of the first verdict while last_probe_utc
        // follows each probe; an insert sets both to probedAtUtc. The reason is stored as the
        // token from UnrestorableItemPolicy.ToToken, and a failure count below 0 is stored as 0.
        ExecuteWrite(command =>
        {
            command.CommandText =
                @"
INSERT INTO unrestorable_items(relative_path, item_id, version, content_hash, marked_at_utc, last_probe_utc, reason, detail, logical_size_bytes, failure_count, next_attempt_utc, is_terminal)
VALUES($path, $id, $version, $hash, $probed, $probed, $reason, $detail, $logical_size, $failure_count, $next_attempt, $is_terminal)
ON CONFLICT(relative_path) DO UPDATE SET
  item_id = excluded.item_id,
  version = excluded.version,
  content_hash = excluded.content_hash,
  last_probe_utc = excluded.last_probe_utc,
  reason = excluded.reason,
  detail = excluded.detail,
  logical_size_bytes = excluded.logical_size_bytes,
  failure_count = excluded.failure_count,
  next_attempt_utc = excluded.next_attempt_utc,
  is_terminal = excluded.is_terminal;";
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$id", itemId);
            command.Parameters.AddWithValue("$version", version);
            command.Parameters.AddWithValue("$hash", contentHash ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$probed", probedAtUtc.ToString("O"));
            command.Parameters.AddWithValue("$reason", Core.Sync.UnrestorableItemPolicy.ToToken(reason));
            command.Parameters.AddWithValue("$detail", detail ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$logical_size", logicalSizeBytes ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$failure_count", Math.Max(0, failureCount));
            // A null next-attempt time is stored as NULL and read back as null by GetUnrestorable
            // and ListUnrestorable.
            command.Parameters.AddWithValue("$next_attempt", nextAttemptUtc?.ToString("O") ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$is_terminal", isTerminal ? 1 : 0);
        });
    }

    public void RemoveUnrestorable(string relativePath)
    {
        // Exact-spelling delete, whereas GetUnrestorable matches in any ASCII letter case; a
        // marker stored under a different spelling stays.
        ExecuteWrite(command =>
        {
            command.CommandText =
                "DELETE FROM unrestorable_items WHERE relative_path = $path;";
            command.Parameters.AddWithValue("$path", relativePath);
        });
    }

    public Core.Sync.UnrestorableMarker? GetUnrestorable(string relativePath)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // The NOCASE lookup also finds a row stored under another ASCII spelling of the path,
            // and when several spellings are stored one of them is returned. Timestamps are parsed
            // with RoundtripKind so the offset written by the "O" format survives.
            command.CommandText =
                """
                SELECT relative_path, item_id, version, content_hash, marked_at_utc, last_probe_utc, reason, detail, logical_size_bytes, failure_count, next_attempt_utc, is_terminal
                FROM unrestorable_items
                WHERE relative_path = $path COLLATE NOCASE;
                """;
            command.Parameters.AddWithValue("$path", relativePath);
            using var reader = command.ExecuteReader();
            if (!reader.Read()) return null;
            // NULL columns read back the way the schema defaults would: a NULL reason reaches
            // ParseReason as null, failure_count becomes 0 and is_terminal false.
            return new Core.Sync.UnrestorableMarker(
                reader.GetString(0), reader.GetString(1), reader.GetInt32(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                DateTimeOffset.Parse(reader.GetString(4), null, System.Globalization.DateTimeStyles.RoundtripKind),
                DateTimeOffset.Parse(reader.GetString(5), null, System.Globalization.DateTimeStyles.RoundtripKind),
                Core.Sync.UnrestorableItemPolicy.ParseReason(reader.IsDBNull(6) ? null : reader.GetString(6)),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetInt64(8),
                reader.IsDBNull(9) ? 0 : reader.GetInt32(9),
                reader.IsDBNull(10) ? null : DateTimeOffset.Parse(reader.GetString(10), null, System.Globalization.DateTimeStyles.RoundtripKind),
                !reader.IsDBNull(11) && reader.GetInt32(11) != 0);
        }
    }

    public Dictionary<string, Core.Sync.UnrestorableMarker> ListUnrestorable()
    {
        lock (_gate)
        {
            // The dictionary ignores case, in line with GetUnrestorable's lookup. If two stored
            // spellings differ only in case, the row read later replaces the earlier one under the
            // same key.
            var result = new Dictionary<string, Core.Sync.UnrestorableMarker>(StringComparer.OrdinalIgnoreCase);
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT relative_path, item_id, version, content_hash, marked_at_utc, last_probe_utc, reason, detail, logical_size_bytes, failure_count, next_attempt_utc, is_terminal FROM unrestorable_items;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                result[reader.GetString(0)] = new Core.Sync.UnrestorableMarker(
                    reader.GetString(0), reader.GetString(1), reader.GetInt32(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    DateTimeOffset.Parse(reader.GetString(4), null, System.Globalization.DateTimeStyles.RoundtripKind),
                    DateTimeOffset.Parse(reader.GetString(5), null, System.Globalization.DateTimeStyles.RoundtripKind),
                    Core.Sync.UnrestorableItemPolicy.ParseReason(reader.IsDBNull(6) ? null : reader.GetString(6)),
                    reader.IsDBNull(7) ? null : reader.GetString(7),
                    reader.IsDBNull(8) ? null : reader.GetInt64(8),
                    reader.IsDBNull(9) ? 0 : reader.GetInt32(9),
                    reader.IsDBNull(10) ? null : DateTimeOffset.Parse(reader.GetString(10), null, System.Globalization.DateTimeStyles.RoundtripKind),
                    !reader.IsDBNull(11) && reader.GetInt32(11) != 0);
            }
            return result;
        }
    }

    // Entry-epoch marker: a hard reset bumps the sync entry epoch in this DB so callers can compare
    // it with the epoch they expect.
    public long GetResetEpoch()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT reset_epoch FROM sync_meta WHERE id = 1";
            var value = command.ExecuteScalar();
            // A missing sync_meta row reads as epoch 0; ClearForReset is the writer of a new
            // epoch.
            return value is null or DBNull ? 0 : Convert.ToInt64(value);
        }
    }

    /// <summary>
    /// Reserves the next generation number in four steps: ensure the singleton row exists, add one,
    /// read the result, commit. Example: on a file with no sync_meta row the insert creates it at
    /// 0, the update makes it 1 and 1 is returned; the next call returns 2. All steps share one
    /// transaction under _gate, so two calls never return the same value.
    /// </summary>
    public long NextSyncProgressGeneration()
    {
        lock (_gate)
        {
            // One writer transaction both repairs a pre-migration/zero counter and reserves this
            // final generation.
            using var transaction = _connection.BeginTransaction();
            // INSERT OR IGNORE leaves an existing row, cursor included, untouched; it only
            // supplies a row for the update below to increment.
            using (var initialize = _connection.CreateCommand())
            {
                initialize.Transaction = transaction;
                initialize.CommandText = """
                INSERT OR IGNORE INTO sync_meta(id, change_cursor, updated_at_utc, sync_progress_generation)
                VALUES(1, 0, $now, 0);
                """;
                initialize.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
                initialize.ExecuteNonQuery();
            }
            using (var advance = _connection.CreateCommand())
            {
                advance.Transaction = transaction;
                advance.CommandText = """
                UPDATE sync_meta
                SET sync_progress_generation = sync_progress_generation + 1,
                    updated_at_utc = $now
                WHERE id = 1;
                """;
                advance.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
                advance.ExecuteNonQuery();
            }

            using var read = _connection.CreateCommand();
            read.Transaction = transaction;
            read.CommandText = "SELECT sync_progress_generation FROM sync_meta WHERE id = 1;";
            var generation = Convert.ToInt64(read.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
            // Commit comes after the read, so a failure at any step rolls the transaction back on
            // disposal and no generation is consumed. This method runs directly on the connection,
            // outside ExecuteWrite's READONLY and SQLITE_FULL handling.
            transaction.Commit();
            return generation;
        }
    }

    // Wipe every epoch-scoped record and carry the bumped entry epoch in the same transaction:
    // a crash between the two would leave an old-epoch DB under a new-epoch marker.
    public void ClearForReset(long newEpoch)
    {
        // Wipes file_state, unrestorable_items and incompatible_inbound_paths, and sets the cursor
        // to 0 together with the new epoch, all in one transaction. blocked_downloads,
        // case_variant_holds, download_ack_outbox and accepted_case_rename are not touched. The
        // revision bump makes every open scan snapshot stale.
        ExecuteWrite(command =>
        {
            command.CommandText =
                @"
DELETE FROM file_state;
DELETE FROM unrestorable_items;
DELETE FROM incompatible_inbound_paths;
INSERT INTO sync_meta(id, change_cursor, reset_epoch, updated_at_utc)
VALUES(1, 0, $epoch, $updated)
ON CONFLICT(id) DO UPDATE SET
  change_cursor = excluded.change_cursor,
  reset_epoch = excluded.reset_epoch,
  updated_at_utc = excluded.updated_at_utc;";
            command.Parameters.AddWithValue("$epoch", newEpoch);
            command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        }, mutatesFileState: true, transactional: true);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Takes _gate, so disposal waits for any query or write already running on the
            // connection.
            _connection.Dispose();
        }
    }
}
