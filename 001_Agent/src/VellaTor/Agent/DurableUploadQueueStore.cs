/*
 * Keeps a durable SQLite queue of uploads awaiting transfer, keyed by relative path plus content
 * hash, with side tables for quarantined rows, prefix policies, cached-restage permits,
 * version-conflict leases and winner observations. Members take _gate before using the connection.
 * Writes go through WithReopenRetry, which reopens once after a read-only failure, reruns the body
 * and then prunes in-memory upload attempts. A row is pending while uploaded_at_utc and
 * quarantined_at_utc are null and version_conflict_pending_apply is 0. Triggers installed during
 * migration move policy-covered rows into quarantine, drop restage permits when custody ends, and
 * ignore changes to leased rows.
 */
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using FastRsync.Core;
using FastRsync.Delta;
using FastRsync.Diagnostics;
using FastRsync.Hash;
using FastRsync.Signature;
using VellaTor.Agent;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;
using Microsoft.AspNetCore.Http.Features;

namespace VellaTor.Agent;

/// <summary>
/// Wraps one SqliteConnection that WithReopenRetry may swap for a freshly opened one, so members
/// read _connection afresh on each use instead of holding it across calls.
/// </summary>
internal sealed class DurableUploadQueueStore : IDisposable
{
    /// <summary>
    /// Kept so a reopen, the sync-root check on failure and the startup ownership check all refer
    /// to the same database file.
    /// </summary>
    private readonly string _dbPath;
    /// <summary>
    /// Serializes all connection use after construction. C# locks are re-entrant, so a helper such
    /// as ContainsPendingOperation can lock again on a thread that already holds the gate without
    /// deadlocking.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Assigned inside OpenConnection before migrations run; after a read-only failure it is
    /// replaced by a newly opened connection.
    /// </summary>
    private SqliteConnection _connection;
    /// <summary>
    /// Cursor of ReadNextPendingWindow: the rowid of the last entry it returned, or 0 at the start
    /// of a cycle.
    /// </summary>
    private long _pendingWindowAfterRowId;
    /// <summary>
    /// Upper rowid bound of the current window cycle; rows with a larger rowid wait for the next
    /// cycle. Both cursor fields start at 0, so the first call always begins a new cycle.
    /// </summary>
    private long _pendingWindowHighWatermark;

    /// <summary>
    /// Highest user_version ApplyMigrations can produce; opening a database that reports a larger
    /// one throws before any migration step runs.
    /// </summary>
    internal const int LatestKnownSchemaVersion = 8;

    /// <summary>
    /// Set by MarkVersionConflictPendingApply even when that call returns null; once true, startup
    /// dispatch recovery refuses to run.
    /// </summary>
    private bool _dispatchLifetimeStarted;
    /// <summary>
    /// Set only after a successful startup recovery, so a second recovery on the same store throws.
    /// </summary>
    private bool _dispatchStartupRecoveryCompleted;

    internal RenameIntentCoordinator RenameIntents { get; set; }

    /// <summary>
    /// Maps a relative path to the provenance handed to RenameProvenance.NewOperationId when a new
    /// operation id is minted; while it is null, ProvenanceFor yields null.
    /// </summary>
    internal Func<string, string> OperationIdProvenance { get; set; }

    /// <summary>
    /// Runs the provenance callback without holding _gate, because UpsertCore calls it before
    /// locking. SQLite, I/O and invalid-operation failures are logged and reported, then become a
    /// null provenance so the upsert still proceeds; any other exception type escapes to the
    /// caller.
    /// </summary>
    private string ProvenanceFor(string relativePath)
    {
        try
        {
            return OperationIdProvenance?.Invoke(relativePath);
        }
        catch (Exception ex) when (
            ex is SqliteException or System.IO.IOException or InvalidOperationException)
        {
            // Only the exception type name is logged, and the path passes through LogValue.Escape
            // before it reaches the console.
            Console.WriteLine(
                $"[sync] Rename provenance unavailable for {LogValue.Escape(relativePath)} " +
                $"({ex.GetType().Name}).");
            Telemetry.CaptureNotice(
                $"A held rename's renamed-from record could not be read " +
                $"({ex.GetType().Name}); the upload goes without it and other " +
                "devices keep both names.",
                "agent-rename-provenance",
                new[] { "agent-rename-provenance-unavailable" });
            return null;
        }
    }

    /// <summary>
    /// In-memory registry of upload attempts keyed by operation id, path and hash. Entries are
    /// forgotten when a row is marked uploaded and are pruned after each successful WithReopenRetry
    /// body.
    /// </summary>
    internal UploadAttemptSingleFlight UploadAttempts { get; } = new();
    /// <summary>
    /// Per-path async locks handed out by AcquireVersionConflictPathAsync; they are separate from
    /// _gate and guard no database access by themselves.
    /// </summary>
    private readonly PathLockRegistry _versionConflictPathLocks = new();

    /// <summary>
    /// Opens and migrates the database at once, so a newer schema, a failed migration or an
    /// unopenable file surfaces as an exception from the constructor.
    /// </summary>
    public DurableUploadQueueStore(string dbPath)
    {
        _dbPath = dbPath;
        _connection = OpenConnection(dbPath);
    }

    /// <summary>
    /// Opens a non-pooled connection, so disposing it closes the file instead of parking it in a
    /// pool. It then publishes the connection to _connection and migrates. Both the constructor and
    /// the reopen path of WithReopenRetry use it.
    /// </summary>
    private SqliteConnection OpenConnection(string dbPath)
    {
        SyncRootGuard.CreateDirectoryForDb(dbPath);
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Pooling = false
        }.ConnectionString);
        try
        {
            conn.Open();

            // Publish the connection BEFORE migrations: they run against _connection and
            // must see the fresh connection, not null.
            _connection = conn;
            ApplyMigrations();
            return conn;
        }
        catch
        {
            conn.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Runs body once. Only when it fails with SQLite result code 8 (SQLITE_READONLY) does it
    /// reopen and run the body a second time; a second failure propagates, and other exceptions
    /// pass straight through. Bodies must tolerate a rerun. Their transactions are disposed without
    /// commit when the exception escapes, which rolls them back, so the retry starts from the last
    /// committed state.
    /// </summary>
    private T WithReopenRetry<T>(Func<T> body)
    {
        try
        {
            var result = body();
            // After each successful body, attempts whose operation is no longer a pending row
            // (uploaded, removed, quarantined or leased) are dropped from UploadAttempts.
            RetireUnavailableUploadAttempts();
            return result;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 8)
        {
            // Distinguish a sync root that has vanished from an otherwise writable DB.
            if (SyncRootGuard.RootLostWithStateDb(_dbPath))
            {
                // A read-only error can mean the sync root holding the database is gone. In that
                // case no retry happens: SyncRootRemovedException is thrown, naming the root or,
                // when none can be derived, the database path.
                throw new SyncRootRemovedException(
                    SyncRootGuard.SyncRootForDb(_dbPath) ?? _dbPath);
            }

            Console.WriteLine(
                $"[sync] upload-queue.db unwritable ({ex.SqliteExtendedErrorCode}); reopening and retrying.");
            // Capture so a recurring readonly reopen is visible in telemetry
            // rather than only inferable from console logs.
            Telemetry.CaptureNotice(
                $"Agent upload-queue.db went unwritable (SQLITE_READONLY {ex.SqliteExtendedErrorCode}); "
                + "reopening the connection and retrying. Recurring reopens mean queued uploads may not persist.",
                "agent-db",
                new[] { "agent-uploadqueue-db-readonly-reopen" });
            // The stale connection is disposed and its pool cleared, each best-effort with errors
            // ignored. OpenConnection then replaces _connection and reruns migrations on the new
            // one.
            var stale = _connection;
            try { stale.Dispose(); } catch { /* best-effort */ }
            try { SqliteConnection.ClearPool(stale); } catch { /* best-effort */ }
            OpenConnection(_dbPath);
            // Second and last attempt; the prune after it mirrors the success path above.
            var retried = body();
            RetireUnavailableUploadAttempts();
            return retried;
        }
    }

    /// <summary>
    /// Adapter so void bodies share the same retry and attempt pruning; the returned true is
    /// discarded.
    /// </summary>
    private void WithReopenRetry(Action body)
    {
        WithReopenRetry(() =>
        {
            body();
            return true;
        });
    }

    /// <summary>
    /// Unconditional enqueue with no authorization or scan-ownership step; like every non-restage
    /// upsert, it deletes any cached-restage permit for this path and hash.
    /// </summary>
    public string Upsert(
        string relativePath,
        string contentHash,
        long sizeBytes,
        string objectPath)
    {
        return UpsertCore(relativePath, contentHash, sizeBytes, objectPath, scanDrainOwnership: null);
    }


    /// <summary>
    /// Like Upsert, but returns null without writing when the caller's authorization observation is
    /// unauthorized or no longer matches the current epoch once the store lock is held.
    /// </summary>
    internal string TryUpsert(
        string relativePath,
        string contentHash,
        long sizeBytes,
        string objectPath,
        LocalMutationAuthorizationObservation expectedAuthorization)
    {
        return UpsertCore(
            relativePath,
            contentHash,
            sizeBytes,
            objectPath,
            scanDrainOwnership: null,
            expectedAuthorization);
    }

    /// <summary>
    /// Checks the scope once without the lock to return null early. UpsertCore checks it again
    /// under the lock, together with the authorization epoch, so a scope that changes in between is
    /// still caught.
    /// </summary>
    internal string TryUpsertCachedRestage(string relativePath, string contentHash, long sizeBytes,
        string objectPath, LocalMutationAuthorizationObservation expectedAuthorization,
        UploadConflictRecoveryScope expectedScope)
    {
        if (!expectedScope.IsComplete ||
            !UploadOperationConflictRecovery.IsCurrentScope(expectedScope))
        {
            return null;
        }
        return UpsertCore(relativePath, contentHash, sizeBytes, objectPath, null,
            expectedAuthorization, cachedRestage: true,
            cachedRestageScopeKey: expectedScope.StorageKey,
            cachedRestageScope: expectedScope,
            cachedRestageAuthorizationEpoch: expectedAuthorization.Epoch);
    }

    /// <summary>
    /// Variant without an authorization observation or scope object. UpsertCore checks only that
    /// the key is 64 hex characters and the epoch is not negative before recording the permit.
    /// </summary>
    internal string UpsertCachedRestage(string relativePath, string contentHash,
        long sizeBytes, string objectPath, string scopeKey,
        int authorizationEpoch) => UpsertCore(relativePath, contentHash, sizeBytes,
        objectPath, null, cachedRestage: true,
        cachedRestageScopeKey: scopeKey, cachedRestageAuthorizationEpoch: authorizationEpoch);

    /// <summary>
    /// Scan-owned custody: the drain ownership registration happens UNDER the same store
    /// lock as the existence decision.
    /// </summary>
    internal string TryUpsertForScan(
        string relativePath,
        string contentHash,
        long sizeBytes,
        string objectPath,
        ScanDrainOwnership scanDrainOwnership,
        LocalMutationAuthorizationObservation expectedAuthorization)
    {
        return UpsertCore(relativePath, contentHash, sizeBytes, objectPath,
            scanDrainOwnership, expectedAuthorization);
    }

    /// <summary>
    /// Registers new live custody with the scan, as TryUpsertForScan does, but with no
    /// authorization check.
    /// </summary>
    internal string UpsertForScan(
        string relativePath,
        string contentHash,
        long sizeBytes,
        string objectPath,
        ScanDrainOwnership scanDrainOwnership)
    {
        return UpsertCore(relativePath, contentHash, sizeBytes, objectPath, scanDrainOwnership);
    }

    /// <summary>
    /// Shared path for all upserts. Provenance is computed before locking. Then, under _gate and
    /// WithReopenRetry, it checks authorization and restage rules, and in one transaction reuses or
    /// mints an operation id, upserts the row, writes or deletes the restage permit and updates
    /// dispatch history. After commit it registers scan ownership for newly created live rows. It
    /// returns the operation id, or null when a check refuses.
    /// </summary>
    private string UpsertCore(
        string relativePath,
        string contentHash,
        long sizeBytes,
        string objectPath,
        ScanDrainOwnership scanDrainOwnership,
        LocalMutationAuthorizationObservation? expectedAuthorization = null,
        bool cachedRestage = false,
        string cachedRestageScopeKey = null,
        UploadConflictRecoveryScope cachedRestageScope = null,
        int cachedRestageAuthorizationEpoch = -1)
    {
        var provenance = ProvenanceFor(relativePath);
        lock (_gate)
        {
            return WithReopenRetry(() =>
            {
                // The observation the caller made and the current one must both be authorized and
                // share an epoch. Example: the caller saw epoch 3 authorized but the agent has
                // moved to epoch 4, so null is returned and nothing is written.
                if (expectedAuthorization is { } authorization)
                {
                    var current = AgentReaderMode.PeekMutationAuthorization();
                    if (!authorization.Authorized || !current.Authorized ||
                        current.Epoch != authorization.Epoch)
                    {
                        return null;
                    }
                }

                // A cached restage needs a 64-hex scope key and a non-negative epoch. A supplied
                // authorization must carry the restage epoch, and a supplied scope must be
                // complete, current and hold exactly this key. Any failure returns null before the
                // transaction starts.
                if (cachedRestage &&
                    (!IsValidCachedRestageScopeKey(cachedRestageScopeKey) ||
                     cachedRestageAuthorizationEpoch < 0 ||
                     expectedAuthorization is { } auth &&
                     (!auth.Authorized || auth.Epoch != cachedRestageAuthorizationEpoch) ||
                     cachedRestageScope is { } scope &&
                     (!scope.IsComplete ||
                      !UploadOperationConflictRecovery.IsCurrentScope(scope) ||
                      !string.Equals(scope.StorageKey, cachedRestageScopeKey,
                          StringComparison.Ordinal))))
                {
                    return null;
                }

                using var transaction = _connection.BeginTransaction();

                // Reusing the id of an unuploaded live row, or of a quarantined row, with the same
                // path and hash keeps one identity across repeated upserts of identical content.
                // An uploaded row is not matched, so re-enqueuing content that was already
                // uploaded gets a freshly minted id.
                var existingOperationId = TryGetOperationId(relativePath, contentHash, transaction);
                var operationId = existingOperationId ?? RenameProvenance.NewOperationId(provenance);

                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                // The conflict target is the (relative_path, content_hash) primary key. On
                // conflict the row is refreshed in place and uploaded_at_utc is reset to NULL,
                // making it pending again. A quarantine trigger may then move the row into
                // quarantine, and the lease trigger leaves a leased row unchanged if a guarded
                // column would change.
                command.CommandText = @"
INSERT INTO upload_queue(operation_id, relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc)
VALUES($operationId, $path, $hash, $size, $objectPath, $updated, NULL)
ON CONFLICT(relative_path, content_hash) DO UPDATE SET
  operation_id = excluded.operation_id,
  size_bytes = excluded.size_bytes,
  object_path = excluded.object_path,
  updated_at_utc = excluded.updated_at_utc,
  uploaded_at_utc = NULL;";
                command.Parameters.AddWithValue("$operationId", operationId);
                command.Parameters.AddWithValue("$path", relativePath);
                command.Parameters.AddWithValue("$hash", contentHash);
                command.Parameters.AddWithValue("$size", sizeBytes);
                command.Parameters.AddWithValue("$objectPath", objectPath);
                command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                command.ExecuteNonQuery();
                // A cached restage writes or refreshes the permit for this path and hash. Any
                // other upsert deletes an existing permit, so ordinary re-staging revokes an
                // earlier cached-restage permission.
                using (var restage = _connection.CreateCommand())
                {
                    restage.Transaction = transaction;
                    restage.CommandText = cachedRestage
                        ? """
INSERT INTO upload_queue_cached_restages(relative_path, content_hash, size_bytes, object_path, scope_key, authorization_epoch)
VALUES($path, $hash, $size, $objectPath, $scopeKey, $authorizationEpoch)
ON CONFLICT(relative_path, content_hash) DO UPDATE SET
  size_bytes = excluded.size_bytes, object_path = excluded.object_path,
  scope_key = excluded.scope_key, authorization_epoch = excluded.authorization_epoch;
"""
                        : """
DELETE FROM upload_queue_cached_restages WHERE relative_path = $path AND content_hash = $hash;
""";
                    restage.Parameters.AddWithValue("$path", relativePath);
                    restage.Parameters.AddWithValue("$hash", contentHash);
                    if (cachedRestage)
                    {
                        restage.Parameters.AddWithValue("$size", sizeBytes);
                        restage.Parameters.AddWithValue("$objectPath", objectPath);
                        restage.Parameters.AddWithValue("$scopeKey", cachedRestageScopeKey);
                        restage.Parameters.AddWithValue("$authorizationEpoch", cachedRestageAuthorizationEpoch);
                    }
                    restage.ExecuteNonQuery();
                }
                // Only a newly minted id gets a dispatch-history record; a reused id keeps the
                // history it already has.
                if (existingOperationId is null)
                    UploadIdentityDispatchHistory.RecordNewOperation(_connection, transaction, operationId);
                // Unowned settled history is pruned in the same transaction, as after every
                // removal.
                UploadIdentityDispatchHistory.RemoveUnownedSettledHistory(_connection, transaction);
                transaction.Commit();
                // Register scan ownership only when this Upsert actually created new live
                // custody. An existing identical queued operation is not registered again.
                if (existingOperationId is null && scanDrainOwnership is not null &&
                    RowIsInLiveQueue(relativePath, contentHash))
                {
                    scanDrainOwnership.Register(operationId, relativePath, contentHash);
                }
                return operationId;
            });
        }
    }

    /// <summary>
    /// Returns ScopeMismatch without touching the database for an incomplete scope. Unlike
    /// BeginIdentityDispatch, it does not require the scope to be current.
    /// </summary>
    internal UploadIdentityEvidence ReadIdentityEvidence(
        DurableUploadQueueEntry entry, UploadConflictRecoveryScope scope)
    {
        lock (_gate)
        {
            if (!scope.IsComplete) return UploadIdentityEvidence.ScopeMismatch;
            return WithReopenRetry(() =>
                UploadIdentityDispatchHistory.Read(
                    _connection, entry.OperationId, scope.StorageKey));
        }
    }

    /// <summary>
    /// Records the start of dispatch for the given identities under the current scope in one
    /// transaction, returning the tokens that SettleIdentityDispatch later takes. An incomplete or
    /// outdated scope throws UploadIdentityHistoryUnavailableException instead of writing.
    /// </summary>
    internal IReadOnlyList<UploadIdentityDispatchToken> BeginIdentityDispatch(
        IReadOnlyList<PreparedUploadIdentity> identities, UploadConflictRecoveryScope scope)
    {
        lock (_gate)
        {
            if (!scope.IsComplete || !UploadOperationConflictRecovery.IsCurrentScope(scope))
                throw new UploadIdentityHistoryUnavailableException(
                    "No current complete account/relay/folder/device scope.");

            return WithReopenRetry(() =>
            {
                using var transaction = _connection.BeginTransaction();
                var tokens = UploadIdentityDispatchHistory.Begin(
                    _connection, transaction, identities, scope.StorageKey);
                transaction.Commit();
                return tokens;
            });
        }
    }

    /// <summary>
    /// Closes the records opened by BeginIdentityDispatch, passing whether the dispatch actually
    /// started, inside one committed transaction.
    /// </summary>
    internal void SettleIdentityDispatch(
        IReadOnlyList<UploadIdentityDispatchToken> tokens, bool started)
    {
        lock (_gate)
        {
            WithReopenRetry(() =>
            {
                using var transaction = _connection.BeginTransaction();
                UploadIdentityDispatchHistory.Settle(
                    _connection, transaction, tokens, started);
                transaction.Commit();
            });
        }
    }

    /// <summary>
    /// Accepts exactly 64 characters drawn from 0-9, a-f and A-F, the length of a hex SHA-256
    /// digest; a null key fails the length pattern.
    /// </summary>
    private static bool IsValidCachedRestageScopeKey(string scopeKey) =>
        scopeKey is { Length: 64 } && scopeKey.All(Uri.IsHexDigit);

    /// <summary>
    /// A permit counts only if all six stored columns match, so a later change of size, object
    /// path, scope key or epoch voids it. It takes _gate but does not use WithReopenRetry.
    /// </summary>
    private bool HasCachedRestagePermit(DurableUploadQueueEntry entry, string scopeKey,
        int authorizationEpoch)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
SELECT 1 FROM upload_queue_cached_restages
WHERE relative_path = $path AND content_hash = $hash
  AND size_bytes = $size AND object_path = $objectPath AND scope_key = $scopeKey
  AND authorization_epoch = $authorizationEpoch
LIMIT 1;
""";
            command.Parameters.AddWithValue("$path", entry.RelativePath);
            command.Parameters.AddWithValue("$hash", entry.ContentHash);
            command.Parameters.AddWithValue("$size", entry.SizeBytes);
            command.Parameters.AddWithValue("$objectPath", entry.ObjectPath);
            command.Parameters.AddWithValue("$scopeKey", scopeKey);
            command.Parameters.AddWithValue("$authorizationEpoch", authorizationEpoch);
            return command.ExecuteScalar() is not null;
        }
    }

    /// <summary>
    /// Decides whether a cached object may be reused. It checks the hash, scope key and epoch,
    /// looks up the permit, confines the object path to its hash directory, resolves the file
    /// inside the root, and compares size and SHA-256. The permit is checked again after hashing,
    /// because _gate is not held while the file is read, so a permit revoked in the meantime still
    /// yields false.
    /// </summary>
    internal bool HasValidatedCachedRestage(DurableUploadQueueEntry entry, string rootFolder,
        string currentScopeKey, int currentAuthorizationEpoch, bool currentAuthorizationAllowed)
    {
        try
        {
            var hash = entry.ContentHash;
            if (hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c)) ||
                !IsValidCachedRestageScopeKey(currentScopeKey) ||
                !currentAuthorizationAllowed || currentAuthorizationEpoch < 0 ||
                !HasCachedRestagePermit(entry, currentScopeKey, currentAuthorizationEpoch))
            {
                return false;
            }

            // The cache directory is the root's .vellator/objects folder plus two levels taken
            // from the hash; for a hash starting "ab12" that is objects/ab/12.
            var cacheRoot = Path.GetFullPath(Path.Combine(
                Path.GetFullPath(Path.Combine(rootFolder, ".vellator", "objects")),
                hash[..2], hash[2..4]));
            var objectFull = Path.GetFullPath(entry.ObjectPath);
            // Ordinal comparison of full directory paths, so the object must sit directly in that
            // directory, not in a subfolder or under a differently spelled path.
            if (!string.Equals(Path.GetDirectoryName(objectFull), cacheRoot, StringComparison.Ordinal))
            {
                return false;
            }

            // Accept the full-hash name itself or that name with an added extension, and only
            // inside the one exact full-hash cache directory.
            var fileName = Path.GetFileName(objectFull);
            // Example: for hash H, "H" and "H.bin" pass while "H2" or "xH" fail. The prefix test
            // ignores case, but the exact-name test does not.
            if (!string.Equals(fileName, hash, StringComparison.Ordinal) &&
                !fileName.StartsWith(hash + ".", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The object is resolved again relative to the root through RootedPathGuard; a null
            // result or any containment failure rejects it.
            var relative = Path.GetRelativePath(Path.GetFullPath(rootFolder), objectFull);
            var resolved = RootedPathGuard.ResolveExistingPath(
                rootFolder, relative, out var containment);
            if (resolved is null || containment != RootedPathResolutionFailure.None)
            {
                return false;
            }

            // Reparse points and directories are rejected, so what gets hashed is an ordinary file
            // at the resolved path.
            var attributes = File.GetAttributes(resolved);
            if ((attributes & FileAttributes.ReparsePoint) != 0 ||
                (attributes & FileAttributes.Directory) != 0)
            {
                return false;
            }

            var file = new FileInfo(resolved);
            // The size check is cheap and runs first, so a file of the wrong length is never read
            // in full.
            if (!file.Exists || file.Length != entry.SizeBytes)
            {
                return false;
            }

            using var stream = new FileStream(resolved, FileMode.Open,
                FileAccess.Read, FileShare.Read);
            // Convert.ToHexString yields uppercase digits, hence the case-insensitive comparison
            // with the stored hash.
            var observed = Convert.ToHexString(SHA256.HashData(stream));
            return string.Equals(observed, entry.ContentHash, StringComparison.OrdinalIgnoreCase) &&
                HasCachedRestagePermit(entry, currentScopeKey, currentAuthorizationEpoch);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            ArgumentException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            return false;
        }
    }

    /// <summary>
    /// Marks a row uploaded only if it is still pending with this exact operation id, path and
    /// hash. Setting uploaded_at_utc fires the settled trigger, which drops any restage permit. On
    /// success the conflict-recovery and attempt state for the entry is forgotten; false means no
    /// row matched.
    /// </summary>
    public bool MarkUploaded(string operationId, string relativePath, string contentHash)
    {
        lock (_gate)
        {
            // Durable upload/path/hash custody only.
            return WithReopenRetry(() =>
            {
                using var command = _connection.CreateCommand();
                command.CommandText = @"
UPDATE upload_queue
SET uploaded_at_utc = $uploaded, updated_at_utc = $updated
WHERE operation_id = $operationId AND relative_path = $path AND content_hash = $hash
  AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;";
                command.Parameters.AddWithValue("$operationId", operationId);
                command.Parameters.AddWithValue("$path", relativePath);
                command.Parameters.AddWithValue("$hash", contentHash);
                command.Parameters.AddWithValue("$uploaded", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));

                var marked = command.ExecuteNonQuery() > 0;
                if (marked)
                {
                    UploadOperationConflictRecovery.ForgetRetiredEntry(
                        this, operationId, relativePath, contentHash);
                    UploadAttempts.Forget(operationId, relativePath, contentHash);
                }

                return marked;
            });
        }
    }

    /// <summary>
    /// Replaces the operation id of a pending row with one minted from the claim read from the old
    /// id, and clears the stored upload session. Dispatch history moves to the new id in the same
    /// transaction. When no row matches, null is returned and the disposed transaction rolls back.
    /// </summary>
    public string RemintOperationId(string operationId, string relativePath, string contentHash)
    {
        lock (_gate)
        {
            return WithReopenRetry(() =>
            {
                var claim = RenameProvenance.ClaimOf(operationId);
                var fresh = RenameProvenance.NewOperationId(claim);
                using var transaction = _connection.BeginTransaction();
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = """
UPDATE upload_queue
SET operation_id = $fresh, upload_session_id = NULL, updated_at_utc = $updated
WHERE operation_id = $operationId AND relative_path = $path AND content_hash = $hash
  AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;
""";
                command.Parameters.AddWithValue("$fresh", fresh);
                command.Parameters.AddWithValue("$operationId", operationId);
                command.Parameters.AddWithValue("$path", relativePath);
                command.Parameters.AddWithValue("$hash", contentHash);
                command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                if (command.ExecuteNonQuery() == 0)
                {
                    return null;
                }

                UploadIdentityDispatchHistory.Remint(
                    _connection, transaction, operationId, fresh);
                transaction.Commit();
                return fresh;
            });
        }
    }

    /// <summary>
    /// Marks several rows uploaded in one transaction with a single shared timestamp, preparing the
    /// command once and rebinding the three key parameters per entry. The result lists, in input
    /// order, the operation ids whose row was actually updated. An empty input returns at once
    /// without taking the lock.
    /// </summary>
    public IReadOnlyList<string> MarkUploadedBatch(IReadOnlyList<DurableUploadQueueEntry> entries)
    {
        if (entries.Count == 0)
        {
            return Array.Empty<string>();
        }

        lock (_gate)
        {
            return WithReopenRetry(() =>
            {
                List<string> completed;
                using (var transaction = _connection.BeginTransaction())
                using (var command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = """
UPDATE upload_queue
SET uploaded_at_utc = $uploaded, updated_at_utc = $updated
WHERE operation_id = $operationId AND relative_path = $path AND content_hash = $hash
  AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;
""";
                    var operationIdParameter = command.Parameters.Add("$operationId", SqliteType.Text);
                    var pathParameter = command.Parameters.Add("$path", SqliteType.Text);
                    var hashParameter = command.Parameters.Add("$hash", SqliteType.Text);
                    var timestamp = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
                    command.Parameters.AddWithValue("$uploaded", timestamp);
                    command.Parameters.AddWithValue("$updated", timestamp);

                    completed = new List<string>(entries.Count);
                    foreach (var entry in entries)
                    {
                        operationIdParameter.Value = entry.OperationId;
                        pathParameter.Value = entry.RelativePath;
                        hashParameter.Value = entry.ContentHash;
                        if (command.ExecuteNonQuery() > 0)
                        {
                            completed.Add(entry.OperationId);
                        }
                    }

                    transaction.Commit();
                }

                // Cleanup runs after commit and filters by operation id, so any entry whose id
                // matches a completed one is cleaned up too.
                foreach (var entry in entries.Where(entry => completed.Contains(entry.OperationId)))
                {
                    UploadOperationConflictRecovery.ForgetRetiredEntry(
                        this, entry.OperationId, entry.RelativePath, entry.ContentHash);
                    UploadAttempts.Forget(entry.OperationId, entry.RelativePath, entry.ContentHash);
                }

                return completed;
            });
        }
    }

    /// <summary>
    /// Stores the session id on the pending row with this path and hash; unlike MarkUploaded, it
    /// does not match on operation id. When no row matches, the database is left unchanged.
    /// </summary>
    public void MarkUploadSession(string relativePath, string contentHash, string sessionId)
    {
        lock (_gate)
        {
            WithReopenRetry(() =>
            {
                using var command = _connection.CreateCommand();
                command.CommandText = @"
UPDATE upload_queue
SET upload_session_id = $sessionId, updated_at_utc = $updated
WHERE relative_path = $path AND content_hash = $hash
  AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;";
                command.Parameters.AddWithValue("$path", relativePath);
                command.Parameters.AddWithValue("$hash", contentHash);
                command.Parameters.AddWithValue("$sessionId", sessionId);
                command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                command.ExecuteNonQuery();
            });
        }
    }

    /// <summary>
    /// Clears the session on the pending row with this path and hash; a missing row is not an
    /// error.
    /// </summary>
    public void ClearUploadSession(string relativePath, string contentHash)
    {
        lock (_gate)
        {
            WithReopenRetry(() =>
            {
                using var command = _connection.CreateCommand();
                command.CommandText = @"
UPDATE upload_queue
SET upload_session_id = NULL, updated_at_utc = $updated
WHERE relative_path = $path AND content_hash = $hash
  AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;";
                command.Parameters.AddWithValue("$path", relativePath);
                command.Parameters.AddWithValue("$hash", contentHash);
                command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                command.ExecuteNonQuery();
            });
        }
    }

    /// <summary>
    /// Deletes every pending row for the path, whatever its hash. Leased rows fall outside the
    /// predicate. The delete trigger drops restage permits unless a quarantine row holds the same
    /// key. Conflict-recovery state for this store is then dropped while the lock is still held.
    /// </summary>
    public void RemovePending(string relativePath)
    {
        lock (_gate)
        {
            WithReopenRetry(() =>
            {
                using var transaction = _connection.BeginTransaction();
                using var updateCommand = _connection.CreateCommand();
                updateCommand.Transaction = transaction;
                updateCommand.CommandText = @"
DELETE FROM upload_queue
WHERE relative_path = $path AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;";
                updateCommand.Parameters.AddWithValue("$path", relativePath);
                updateCommand.ExecuteNonQuery();
                UploadIdentityDispatchHistory.RemoveUnownedSettledHistory(_connection, transaction);
                transaction.Commit();
            });
            UploadOperationConflictRecovery.ForgetQueue(this);
        }
    }

    /// <summary>
    /// Narrower form that deletes only the pending row with this exact path and hash.
    /// </summary>
    public void RemovePending(string relativePath, string contentHash)
    {
        lock (_gate)
        {
            WithReopenRetry(() =>
            {
                using var transaction = _connection.BeginTransaction();
                using var updateCommand = _connection.CreateCommand();
                updateCommand.Transaction = transaction;
                updateCommand.CommandText = @"
DELETE FROM upload_queue
WHERE relative_path = $path AND content_hash = $hash
  AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;";
                updateCommand.Parameters.AddWithValue("$path", relativePath);
                updateCommand.Parameters.AddWithValue("$hash", contentHash);
                updateCommand.ExecuteNonQuery();
                UploadIdentityDispatchHistory.RemoveUnownedSettledHistory(_connection, transaction);
                transaction.Commit();
            });
            UploadOperationConflictRecovery.ForgetQueue(this);
        }
    }

    /// <summary>
    /// Deletes each listed pending row only if it still carries the same operation id, so a row
    /// reminted since the entries were read survives. All deletes share one transaction; an empty
    /// list returns without locking.
    /// </summary>
    public void RemoveMissingBatch(IReadOnlyList<DurableUploadQueueEntry> entries)
    {
        if (entries.Count == 0)
        {
            return;
        }

        lock (_gate)
        {
            WithReopenRetry(() =>
            {
                using var transaction = _connection.BeginTransaction();
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = """
DELETE FROM upload_queue
WHERE operation_id = $operationId AND relative_path = $path AND content_hash = $hash
  AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;
""";
                var operationIdParameter = command.Parameters.Add("$operationId", SqliteType.Text);
                var pathParameter = command.Parameters.Add("$path", SqliteType.Text);
                var hashParameter = command.Parameters.Add("$hash", SqliteType.Text);
                foreach (var entry in entries)
                {
                    operationIdParameter.Value = entry.OperationId;
                    pathParameter.Value = entry.RelativePath;
                    hashParameter.Value = entry.ContentHash;
                    command.ExecuteNonQuery();
                }
                UploadIdentityDispatchHistory.RemoveUnownedSettledHistory(_connection, transaction);
                transaction.Commit();
            });
            UploadOperationConflictRecovery.ForgetQueue(this);
        }
    }

    /// <summary>
    /// Deletes pending rows whose path equals the prefix with trailing slashes trimmed, or starts
    /// with the prefix. Backslash, % and _ are escaped so they match literally under ESCAPE '\'.
    /// Example: "a_b/" binds "a_b" for equality and "a\_b/%" for LIKE. SQLite's LIKE ignores ASCII
    /// case by default, while the equality branch does not.
    /// </summary>
    public void RemovePendingByPrefix(string relativePathPrefix)
    {
        lock (_gate)
        {
            WithReopenRetry(() =>
            {
                using var transaction = _connection.BeginTransaction();
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = @"
DELETE FROM upload_queue
WHERE uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0
  AND (relative_path = $path OR relative_path LIKE $prefix ESCAPE '\');";
                command.Parameters.AddWithValue("$path", relativePathPrefix.TrimEnd('/'));
                var escaped = relativePathPrefix
                    .Replace(@"\", @"\\", StringComparison.Ordinal)
                    .Replace("%", @"\%", StringComparison.Ordinal)
                    .Replace("_", @"\_", StringComparison.Ordinal);
                command.Parameters.AddWithValue("$prefix", escaped + "%");
                command.ExecuteNonQuery();
                UploadIdentityDispatchHistory.RemoveUnownedSettledHistory(_connection, transaction);
                transaction.Commit();
            });
            UploadOperationConflictRecovery.ForgetQueue(this);
        }
    }

    /// <summary>
    /// Moves pending rows under a normalized prefix into quarantine and records a policy for that
    /// prefix; from then on the triggers divert later inserts and updates under it. The caller
    /// passes the count it expects. A different count returns ActualCount without changes, so rows
    /// added in between cannot be quarantined unseen. Overlap with any existing policy is refused.
    /// </summary>
    public QueueQuarantineOutcome QuarantineByPrefix(
        string relativePathPrefix,
        string reason,
        int expectedCount)
    {
        var prefix = UploadQueueRecovery.NormalizePrefix(relativePathPrefix);

        lock (_gate)
        {
            return WithReopenRetry(() =>
            {
                using var transaction = _connection.BeginTransaction();

                // A new policy may not overlap an existing one in either direction:
                // overlaps would make the quarantined set, the sweep predicate and the LIST-driven
                // summary computations disagree about which rows count.
                foreach (var policyPrefix in ReadPolicyPrefixes(transaction))
                {
                    // Example: with a policy "a/b", quarantining "a" or "a/b/c" is refused, but
                    // "a/bc" is allowed.
                    if (PrefixesIntersect(policyPrefix, prefix))
                    {
                        return new QueueQuarantineOutcome(
                            Quarantined: false,
                            Count: 0,
                            Bytes: 0,
                            ActualCount: 0,
                            Refusal:
                                $"an active quarantine policy '{policyPrefix}/' overlaps " +
                                $"'{prefix}/' — release it first");
                    }
                }

                var (pendingCount, pendingBytes) =
                    CountPendingUnderPrefix(transaction, prefix);
                // On a count mismatch nothing is written, and the transaction rolls back on
                // dispose; the caller can retry with ActualCount.
                if (pendingCount != expectedCount)
                {
                    return new QueueQuarantineOutcome(
                        Quarantined: false,
                        Count: 0,
                        Bytes: 0,
                        ActualCount: pendingCount);
                }

                var timestamp = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
                using (var command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // Park every matching row that has no uploaded_at at this moment.
                    // Cached upload_session_id values travel with the rows -- restoring
                    // them keeps ranged-resume valid.
                    command.CommandText = $@"
INSERT INTO upload_queue_quarantine
  (relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
   operation_id, upload_session_id, quarantined_at_utc, quarantine_reason)
SELECT relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
       operation_id, upload_session_id, $now, $reason
FROM upload_queue
WHERE uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0
  AND {UploadQueueRecovery.PrefixPredicateSql("$prefix")}
ON CONFLICT(relative_path, content_hash) DO UPDATE SET
  size_bytes = excluded.size_bytes,
  object_path = excluded.object_path,
  updated_at_utc = excluded.updated_at_utc,
  upload_session_id = excluded.upload_session_id;

DELETE FROM upload_queue
WHERE uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0
  AND {UploadQueueRecovery.PrefixPredicateSql("$prefix")};

INSERT INTO upload_queue_quarantine_policy(prefix, reason, created_at_utc)
VALUES($prefix, $reason, $now);";
                    command.Parameters.AddWithValue("$prefix", prefix);
                    command.Parameters.AddWithValue("$reason", reason);
                    command.Parameters.AddWithValue("$now", timestamp);
                    // The three statements run in order inside the transaction: copy rows into
                    // quarantine, delete them from the live table, then add the policy. Copying
                    // first matters because the live-delete trigger keeps a restage permit only
                    // while a quarantine row with the same key exists. The quarantine triggers
                    // fire only on inserts and updates of upload_queue, so none of these
                    // statements sets them off.
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
                // After commit, conflict-recovery state cached for this store is dropped, as after
                // every bulk removal.
                UploadOperationConflictRecovery.ForgetQueue(this);
                return new QueueQuarantineOutcome(
                    Quarantined: true,
                    Count: pendingCount,
                    Bytes: pendingBytes,
                    ActualCount: pendingCount);
            });
        }
    }

    /// <summary>
    /// Parks every pending row regardless of path, tagging each with the reason
    /// "authorization-epoch-N"; for epoch 7 that is "authorization-epoch-7". The rows it returns
    /// are read inside the same transaction that moves them. With no pending rows, only the empty
    /// read is committed.
    /// </summary>
    internal IReadOnlyList<DurableUploadQueueEntry> QuarantineForAuthorizationEpoch(
        int authorizationEpoch)
    {
        lock (_gate)
        {
            return WithReopenRetry<IReadOnlyList<DurableUploadQueueEntry>>(() =>
            {
                using var transaction = _connection.BeginTransaction();
                var parked = new List<DurableUploadQueueEntry>();
                using (var select = _connection.CreateCommand())
                {
                    select.Transaction = transaction;
                    select.CommandText = """
SELECT operation_id, relative_path, content_hash, size_bytes, object_path,
       updated_at_utc, uploaded_at_utc, upload_session_id
FROM upload_queue
WHERE uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;
""";
                    using var reader = select.ExecuteReader();
                    while (reader.Read())
                    {
                        parked.Add(new DurableUploadQueueEntry(
                            reader.GetString(0),
                            reader.GetString(1),
                            reader.GetString(2),
                            reader.GetInt64(3),
                            reader.GetString(4),
                            DateTimeOffset.Parse(
                                reader.GetString(5),
                                CultureInfo.InvariantCulture,
                                DateTimeStyles.RoundtripKind),
                            reader.IsDBNull(6) ? null :
                                DateTimeOffset.Parse(
                                    reader.GetString(6),
                                    CultureInfo.InvariantCulture,
                                    DateTimeStyles.RoundtripKind),
                            reader.IsDBNull(7) ? null : reader.GetString(7)));
                    }
                }

                if (parked.Count > 0)
                {
                    using var move = _connection.CreateCommand();
                    move.Transaction = transaction;
                    move.CommandText = """
INSERT INTO upload_queue_quarantine
  (relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
   operation_id, upload_session_id, quarantined_at_utc, quarantine_reason)
SELECT relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
       operation_id, upload_session_id, $now, $reason
FROM upload_queue
WHERE uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0
ON CONFLICT(relative_path, content_hash) DO UPDATE SET
  size_bytes = excluded.size_bytes,
  object_path = excluded.object_path,
  updated_at_utc = excluded.updated_at_utc,
  upload_session_id = excluded.upload_session_id;

DELETE FROM upload_queue
WHERE uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;
""";
                    move.Parameters.AddWithValue("$now",
                        DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                    move.Parameters.AddWithValue("$reason",
                        $"authorization-epoch-{authorizationEpoch}");
                    // Inserting before deleting keeps restage permits, as in QuarantineByPrefix.
                    // When a quarantine row for the same key already exists, ON CONFLICT refreshes
                    // its size, object path, timestamp and session but leaves its earlier reason
                    // and quarantine time unchanged.
                    move.ExecuteNonQuery();
                }

                transaction.Commit();
                UploadOperationConflictRecovery.ForgetQueue(this);
                return parked;
            });
        }
    }

    /// <summary>
    /// Lists rows parked by QuarantineForAuthorizationEpoch, oldest first, with the epoch parsed
    /// from the reason. LIKE ignores case, so the ordinal StartsWith check and the integer parse
    /// skip any reason not of exactly that form; "authorization-epoch-12" yields 12.
    /// </summary>
    internal IReadOnlyList<AuthorizationEpochQuarantinedUpload> ListAuthorizationEpochQuarantine()
    {
        lock (_gate)
        {
            return WithReopenRetry(() =>
            {
                using var query = _connection.CreateCommand();
                query.CommandText = """
SELECT operation_id, relative_path, content_hash, size_bytes, object_path,
       updated_at_utc, uploaded_at_utc, upload_session_id, quarantine_reason
FROM upload_queue_quarantine
WHERE quarantine_reason LIKE 'authorization-epoch-%'
ORDER BY quarantined_at_utc ASC, relative_path ASC;
""";
                using var reader = query.ExecuteReader();
                var result = new List<AuthorizationEpochQuarantinedUpload>();
                while (reader.Read())
                {
                    var reason = reader.GetString(8);
                    if (!reason.StartsWith(
                        "authorization-epoch-", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (!int.TryParse(
                        reason["authorization-epoch-".Length..],
                        out var epoch))
                    {
                        continue;
                    }

                    result.Add(new AuthorizationEpochQuarantinedUpload(
                        new DurableUploadQueueEntry(
                            reader.GetString(0),
                            reader.GetString(1),
                            reader.GetString(2),
                            reader.GetInt64(3),
                            reader.GetString(4),
                            DateTimeOffset.Parse(
                                reader.GetString(5),
                                CultureInfo.InvariantCulture,
                                DateTimeStyles.RoundtripKind),
                            reader.IsDBNull(6) ? null :
                                DateTimeOffset.Parse(
                                    reader.GetString(6),
                                    CultureInfo.InvariantCulture,
                                    DateTimeStyles.RoundtripKind),
                            reader.IsDBNull(7) ? null : reader.GetString(7)),
                        epoch));
                }
                return result;
            });
        }
    }

    /// <summary>
    /// Settles authorization-parked rows. Keys are path plus NUL plus hash, compared
    /// case-insensitively. A superseded key is relabeled and stays quarantined; a restorable key
    /// whose path a policy covers is relabeled with that policy's reason and stays; any other
    /// restorable key moves back to the live queue and is returned. Rows in neither list are
    /// untouched, and a key in both lists is treated as superseded.
    /// </summary>
    internal IReadOnlyList<DurableUploadQueueEntry> ResolveAuthorizationEpochQuarantine(
        IReadOnlyList<DurableUploadQueueEntry> restorable,
        IReadOnlyList<DurableUploadQueueEntry> superseded)
    {
        lock (_gate)
        {
            return WithReopenRetry(() =>
            {
                using var transaction = _connection.BeginTransaction();
                var restorableIds = restorable
                    .Select(entry => entry.RelativePath + "\0" + entry.ContentHash)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                var supersededIds = superseded
                    .Select(entry => entry.RelativePath + "\0" + entry.ContentHash)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                var restored = new List<DurableUploadQueueEntry>();
                var parked = new List<(DurableUploadQueueEntry Entry, bool PolicyStillExcludes)>();

                using (var read = _connection.CreateCommand())
                {
                    read.Transaction = transaction;
                    // The EXISTS column tells, per row, whether any policy covers its path
                    // case-insensitively: equal to the prefix, or beginning with the prefix
                    // followed by a slash.
                    read.CommandText = """
SELECT operation_id, relative_path, content_hash, size_bytes, object_path,
       updated_at_utc, uploaded_at_utc, upload_session_id,
       EXISTS (
         SELECT 1 FROM upload_queue_quarantine_policy p
         WHERE lower(upload_queue_quarantine.relative_path) = lower(p.prefix)
            OR substr(lower(upload_queue_quarantine.relative_path), 1, length(p.prefix) + 1) = lower(p.prefix) || '/')
FROM upload_queue_quarantine
WHERE quarantine_reason LIKE 'authorization-epoch-%';
""";
                    using var reader = read.ExecuteReader();
                    while (reader.Read())
                    {
                        parked.Add((
                            new DurableUploadQueueEntry(
                                reader.GetString(0),
                                reader.GetString(1),
                                reader.GetString(2),
                                reader.GetInt64(3),
                                reader.GetString(4),
                                DateTimeOffset.Parse(
                                    reader.GetString(5),
                                    CultureInfo.InvariantCulture,
                                    DateTimeStyles.RoundtripKind),
                                reader.IsDBNull(6) ? null :
                                    DateTimeOffset.Parse(
                                        reader.GetString(6),
                                        CultureInfo.InvariantCulture,
                                        DateTimeStyles.RoundtripKind),
                                reader.IsDBNull(7) ? null : reader.GetString(7)),
                            reader.GetInt32(8) != 0));
                    }
                }

                using var insert = _connection.CreateCommand();
                insert.Transaction = transaction;
                // Restoring inserts first and deletes second, so the quarantine-delete trigger
                // sees the live row and keeps any restage permit. These rows were found uncovered
                // by every policy earlier in this transaction, so the quarantine insert trigger
                // does not fire for them.
                insert.CommandText = """
INSERT OR IGNORE INTO upload_queue
  (relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
   operation_id, upload_session_id)
SELECT relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
       operation_id, upload_session_id
FROM upload_queue_quarantine
WHERE quarantine_reason LIKE 'authorization-epoch-%'
  AND relative_path = $path AND content_hash = $hash;

DELETE FROM upload_queue_quarantine
WHERE quarantine_reason LIKE 'authorization-epoch-%'
  AND relative_path = $path AND content_hash = $hash;
""";
                var restoredPath = insert.Parameters.Add("$path", SqliteType.Text);
                var restoredHash = insert.Parameters.Add("$hash", SqliteType.Text);

                using var supersede = _connection.CreateCommand();
                supersede.Transaction = transaction;
                // The new reason no longer starts with "authorization-epoch-", so later listing
                // and resolving skip the row. It still starts with "authorization-", which keeps
                // ReleaseByPrefix from releasing it.
                supersede.CommandText = """
UPDATE upload_queue_quarantine
SET quarantine_reason = 'authorization-superseded-reader-mutation'
WHERE quarantine_reason LIKE 'authorization-epoch-%'
  AND relative_path = $path AND content_hash = $hash;
""";
                var supersededPath = supersede.Parameters.Add("$path", SqliteType.Text);
                var supersededHash = supersede.Parameters.Add("$hash", SqliteType.Text);

                using var displace = _connection.CreateCommand();
                displace.Transaction = transaction;
                // Takes the reason of the longest covering prefix; with policies "a" and "a/b",
                // the path "a/b/c" gets the "a/b" reason.
                displace.CommandText = """
UPDATE upload_queue_quarantine
SET quarantine_reason = (
  SELECT p.reason FROM upload_queue_quarantine_policy p
  WHERE lower(upload_queue_quarantine.relative_path) = lower(p.prefix)
     OR substr(lower(upload_queue_quarantine.relative_path), 1, length(p.prefix) + 1) = lower(p.prefix) || '/'
  ORDER BY length(p.prefix) DESC LIMIT 1)
WHERE quarantine_reason LIKE 'authorization-epoch-%'
  AND relative_path = $path AND content_hash = $hash;
""";
                var displacedPath = displace.Parameters.Add("$path", SqliteType.Text);
                var displacedHash = displace.Parameters.Add("$hash", SqliteType.Text);

                foreach (var row in parked)
                {
                    var key = row.Entry.RelativePath + "\0" + row.Entry.ContentHash;
                    if (supersededIds.Contains(key))
                    {
                        supersededPath.Value = row.Entry.RelativePath;
                        supersededHash.Value = row.Entry.ContentHash;
                        supersede.ExecuteNonQuery();
                        continue;
                    }
                    if (!restorableIds.Contains(key)) continue;

                    if (row.PolicyStillExcludes)
                    {
                        displacedPath.Value = row.Entry.RelativePath;
                        displacedHash.Value = row.Entry.ContentHash;
                        displace.ExecuteNonQuery();
                        continue;
                    }
                    restoredPath.Value = row.Entry.RelativePath;
                    restoredHash.Value = row.Entry.ContentHash;
                    insert.ExecuteNonQuery();
                    restored.Add(row.Entry);
                }

                transaction.Commit();
                return restored;
            });
        }
    }

    /// <summary>
    /// Releases quarantined rows under a normalized prefix back into the live queue and deletes the
    /// policy of that exact name. Without an exact policy, only exact legacy rows can be released,
    /// and any overlapping different policy refuses. The expected count must match, no row may
    /// carry an authorization reason, and no live row may occupy a quarantined row's (path, hash)
    /// slot. Each failure returns a refusal without changes.
    /// </summary>
    public QueueQuarantineOutcome ReleaseByPrefix(string relativePathPrefix, int expectedCount)
    {
        var prefix = UploadQueueRecovery.NormalizePrefix(relativePathPrefix);

        lock (_gate)
        {
            return WithReopenRetry(() =>
            {
                using var transaction = _connection.BeginTransaction();

                var policyPrefixes = ReadPolicyPrefixes(transaction);
                // rootPolicy is true only for a policy whose name matches ordinally. A name that
                // differs in case still intersects, so it is refused just below.
                var rootPolicy =
                    policyPrefixes.Any(policy => string.Equals(policy, prefix, StringComparison.Ordinal));
                // Example: with policy "a/b", releasing "a" is refused here, pointing the caller
                // at the policy itself.
                if (!rootPolicy && policyPrefixes.Any(policy => PrefixesIntersect(policy, prefix)))
                {
                    return new QueueQuarantineOutcome(
                        Quarantined: false,
                        Count: 0,
                        Bytes: 0,
                        ActualCount: 0,
                        Refusal:
                            $"a different active quarantine policy overlaps " +
                            $"'{prefix}/' — release that prefix instead");
                }

                // A policy PROTECTS against nested automatic quarantine, but deleting one must release
                // the complete named directory, including rows already parked below it. A parent
                // directory policy may release both its exact-parent and child rows together. Child
                // and orphan repair remains exact and therefore cannot mass-release by prefix.
                foreach (var policyPrefix in policyPrefixes)
                {
                    // This loop only changes the outcome when rootPolicy is true. With policies
                    // "a" and "a/b" both present, releasing "a" is refused because "a/b" still
                    // covers part of the subtree.
                    if (!string.Equals(policyPrefix, prefix, StringComparison.Ordinal) &&
                        PrefixesIntersect(policyPrefix, prefix))
                    {
                        return new QueueQuarantineOutcome(
                            Quarantined: false,
                            Count: 0,
                            Bytes: 0,
                            ActualCount: 0,
                            Refusal:
                                $"a different active quarantine policy '{policyPrefix}/' still " +
                                $"covers '{prefix}/' — release that prefix instead");
                    }
                }

                // With a policy, every quarantined row under the prefix counts, matched
                // case-insensitively. Without one, only rows matched by
                // UploadQueueRecovery.PrefixPredicateSql count, and zero of them is refused as
                // nothing to release.
                var (count, bytes) = rootPolicy
                    ? CountQuarantinedUnderPrefix(transaction, prefix)
                    : CountQuarantinedUnderPrefixExact(transaction, prefix);
                if (!rootPolicy && count == 0)
                {
                    return new QueueQuarantineOutcome(
                        Quarantined: false,
                        Count: 0,
                        Bytes: 0,
                        ActualCount: 0,
                        Refusal: $"no active quarantine policy exactly named '{prefix}/' exists " +
                                 "and no exact legacy quarantine rows are present");
                }
                // Example: the caller previewed 12 rows but 13 are now quarantined, so nothing is
                // released and ActualCount reports 13.
                if (count != expectedCount)
                {
                    return new QueueQuarantineOutcome(
                        Quarantined: false,
                        Count: 0,
                        Bytes: 0,
                        ActualCount: count);
                }

                // Rows parked for an authorization decision must be retained until that
                // decision is resolved; they are never released by prefix.
                using (var authorizationCheck = _connection.CreateCommand())
                {
                    authorizationCheck.Transaction = transaction;
                    // The pattern 'authorization-%' matches both epoch-parked rows and rows
                    // relabeled as superseded, so neither kind can leave quarantine through a
                    // prefix release.
                    authorizationCheck.CommandText = """
SELECT COUNT(*) FROM upload_queue_quarantine
WHERE (lower(relative_path) = lower($prefix)
   OR substr(lower(relative_path), 1, length($prefix) + 1) = lower($prefix) || '/')
  AND quarantine_reason LIKE 'authorization-%';
""";
                    authorizationCheck.Parameters.AddWithValue("$prefix", prefix);
                    var authorizationHeld = Convert.ToInt32(
                        authorizationCheck.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture);
                    if (authorizationHeld > 0)
                    {
                        return new QueueQuarantineOutcome(
                            Quarantined: false, Count: 0, Bytes: 0, ActualCount: count,
                            Refusal: $"{authorizationHeld} row(s) were created in a denied authorization epoch " +
                                     "and cannot be released");
                    }
                }

                // Pre-check that restoring every held row cannot hit a capacity refusal:
                // none of their (path, hash) slots may already be occupied by a live
                // queue row. A collision refuses the whole release up front, so a
                // partial release cannot strand rows invisibly.
                using (var collisionCheck = _connection.CreateCommand())
                {
                    collisionCheck.Transaction = transaction;
                    // Joins on exact path and hash, the live table's primary key. A single such
                    // collision would make the plain INSERT of the release fail partway.
                    collisionCheck.CommandText = """
SELECT COUNT(*)
FROM upload_queue_quarantine q
JOIN upload_queue u ON u.relative_path = q.relative_path AND u.content_hash = q.content_hash
WHERE (lower(q.relative_path) = lower($prefix)
   OR substr(lower(q.relative_path), 1, length($prefix) + 1) = lower($prefix) || '/');
""";
                    collisionCheck.Parameters.AddWithValue("$prefix", prefix);
                    var collisions = Convert.ToInt32(
                        collisionCheck.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture);
                    if (collisions > 0)
                    {
                        return new QueueQuarantineOutcome(
                            Quarantined: false,
                            Count: 0,
                            Bytes: 0,
                            ActualCount: count,
                            Refusal:
                                $"{collisions} live queue row(s) already occupy (path, hash) " +
                                $"slots of quarantined rows — resolve those rows first");
                    }
                }

                using (var command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // The policy is deleted first, so the rows inserted next are no longer covered
                    // (other overlapping policies were already refused) and the quarantine insert
                    // trigger leaves them in the live table. Inserting before deleting from
                    // quarantine keeps restage permits through the quarantine-delete trigger.
                    command.CommandText = @"
DELETE FROM upload_queue_quarantine_policy WHERE prefix = $prefix;

INSERT INTO upload_queue
  (relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
   operation_id, upload_session_id)
SELECT relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
       operation_id, upload_session_id
FROM upload_queue_quarantine
WHERE (lower(relative_path) = lower($prefix)
   OR substr(lower(relative_path), 1, length($prefix) + 1) = lower($prefix) || '/');

DELETE FROM upload_queue_quarantine
WHERE (lower(relative_path) = lower($prefix)
   OR substr(lower(relative_path), 1, length($prefix) + 1) = lower($prefix) || '/');";
                    command.Parameters.AddWithValue("$prefix", prefix);
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
                UploadOperationConflictRecovery.ForgetQueue(this);
                return new QueueQuarantineOutcome(
                    Quarantined: true,
                    Count: count,
                    Bytes: bytes,
                    ActualCount: count);
            });
        }
    }

    /// <summary>
    /// Reads every policy prefix inside the caller's transaction, so the overlap checks see the
    /// same state the later writes act on.
    /// </summary>
    private IReadOnlyList<string> ReadPolicyPrefixes(SqliteTransaction transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT prefix FROM upload_queue_quarantine_policy;";
        using var reader = command.ExecuteReader();
        var prefixes = new List<string>();
        while (reader.Read())
        {
            prefixes.Add(reader.GetString(0));
        }
        return prefixes;
    }

    /// <summary>True when the two normalized prefixes denote overlapping subtrees
    /// (equal, or one is an ancestor of the other), ignoring case.</summary>
    internal static bool PrefixesIntersect(string a, string b)
    {
        // A match needs a slash after the shorter prefix, so "a" intersects "A/b" but not "ab".
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase) ||
               a.StartsWith(b + "/", StringComparison.OrdinalIgnoreCase) ||
               b.StartsWith(a + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Count and total size of pending rows under the prefix, using the predicate text from
    /// UploadQueueRecovery. COALESCE makes the byte total 0 rather than null when nothing matches.
    /// </summary>
    private (int Count, long Bytes) CountPendingUnderPrefix(
        SqliteTransaction transaction,
        string prefix)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $@"
SELECT COUNT(*), COALESCE(SUM(size_bytes), 0) FROM upload_queue
WHERE uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0
  AND {UploadQueueRecovery.PrefixPredicateSql("$prefix")};";
        command.Parameters.AddWithValue("$prefix", prefix);
        using var reader = command.ExecuteReader();
        reader.Read();
        return (reader.GetInt32(0), reader.GetInt64(1));
    }

    /// <summary>
    /// Same totals over the quarantine table with the case-insensitive predicate, used when an
    /// exact policy is released.
    /// </summary>
    private (int Count, long Bytes) CountQuarantinedUnderPrefix(
        SqliteTransaction transaction,
        string prefix)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $@"
SELECT COUNT(*), COALESCE(SUM(size_bytes), 0) FROM upload_queue_quarantine
WHERE {UploadQueueRecovery.PrefixPredicateSqlCaseInsensitive("$prefix")};";
        command.Parameters.AddWithValue("$prefix", prefix);
        using var reader = command.ExecuteReader();
        reader.Read();
        return (reader.GetInt32(0), reader.GetInt64(1));
    }

    /// <summary>
    /// Same totals with the plain predicate, used for legacy rows when no exact policy exists.
    /// </summary>
    private (int Count, long Bytes) CountQuarantinedUnderPrefixExact(
        SqliteTransaction transaction,
        string prefix)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $@"
SELECT COUNT(*), COALESCE(SUM(size_bytes), 0) FROM upload_queue_quarantine
WHERE {UploadQueueRecovery.PrefixPredicateSql("$prefix")};";
        command.Parameters.AddWithValue("$prefix", prefix);
        using var reader = command.ExecuteReader();
        reader.Read();
        return (reader.GetInt32(0), reader.GetInt64(1));
    }

    /// <summary>
    /// Runs without a transaction, after commit and under the caller's lock. It matches the row in
    /// any state, uploaded or not.
    /// </summary>
    private bool RowIsInLiveQueue(string relativePath, string contentHash)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM upload_queue WHERE relative_path = $path AND content_hash = $hash LIMIT 1;";
        command.Parameters.AddWithValue("$path", relativePath);
        command.Parameters.AddWithValue("$hash", contentHash);
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Reads all pending rows at once, ordered by the stored updated_at_utc text. Values written
    /// with the "O" format from UtcNow share one fixed layout, so for them text order follows time
    /// order. It uses no retry wrapper.
    /// </summary>
    public IReadOnlyList<DurableUploadQueueEntry> ListPending()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText =
                """
                SELECT operation_id, relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc, upload_session_id
                FROM upload_queue
                WHERE uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0
                ORDER BY updated_at_utc ASC;
                """;

            using var reader = command.ExecuteReader();
            var result = new List<DurableUploadQueueEntry>();
            while (reader.Read())
            {
                // Timestamps are parsed with the invariant culture and RoundtripKind, keeping the
                // offset written by the "O" format; a NULL uploaded time or session becomes null.
                result.Add(new DurableUploadQueueEntry(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetInt64(3),
                    reader.GetString(4),
                    DateTimeOffset.Parse(reader.GetString(5), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    reader.IsDBNull(6) ? null : DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    reader.IsDBNull(7) ? null : reader.GetString(7)));
            }

            return result;
        }
    }

    /// <summary>
    /// Returns up to limit pending rows in rowid order, resuming after the last rowid returned and
    /// stopping at a bound fixed when the cycle began. Example: with rowids 1 to 10 and limit 4,
    /// calls return 1-4, 5-8 and then 9-10. The next call finds the cursor at the bound, reads the
    /// current maximum rowid, say 15, and starts again from the beginning up to 15. Rows added
    /// above a cycle's bound wait for the next cycle.
    /// </summary>
    public IReadOnlyList<DurableUploadQueueEntry> ReadNextPendingWindow(int limit)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        lock (_gate)
        {
            // A resident upper bound starts a cursor cycle. Rows added or refreshed above
            // the bound move to a later generation instead of perpetually re-entering an
            // older one. When that later generation has no pending rows, scan once from the
            // start and then resume at the current durable high-water mark.
            if (_pendingWindowAfterRowId >= _pendingWindowHighWatermark)
            {
                _pendingWindowAfterRowId = 0;
                _pendingWindowHighWatermark = GetPendingHighWatermark();
            }

            var entries = ListPendingWindow(
                _pendingWindowAfterRowId, _pendingWindowHighWatermark, limit);
            // An empty window restarts from rowid 0 with a refreshed bound when the cursor was
            // mid-cycle or newer rows exist. When it was already at 0 and nothing newer exists,
            // the empty result stands.
            if (entries.Count == 0)
            {
                var refreshedHighWatermark = GetPendingHighWatermark();
                if (_pendingWindowAfterRowId > 0 || refreshedHighWatermark > _pendingWindowHighWatermark)
                {
                    _pendingWindowAfterRowId = 0;
                    _pendingWindowHighWatermark = refreshedHighWatermark;
                    entries = ListPendingWindow(0, _pendingWindowHighWatermark, limit);
                }
            }

            // The cursor becomes the Sequence (rowid) of the last returned entry, or 0 after an
            // empty read.
            _pendingWindowAfterRowId = entries.Count > 0 ? entries[^1].Sequence : 0;
            return entries;
        }
    }

    /// <summary>
    /// Exclusive lower bound, inclusive upper bound, ascending rowid; each entry carries its rowid
    /// as Sequence. Arguments are validated before the lock is taken.
    /// </summary>
    public IReadOnlyList<DurableUploadQueueEntry> ListPendingWindow(
        long afterRowId,
        long highWatermark,
        int limit)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(afterRowId);
        ArgumentOutOfRangeException.ThrowIfNegative(highWatermark);
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
                SELECT rowid, operation_id, relative_path, content_hash, size_bytes, object_path,
                       updated_at_utc, uploaded_at_utc, upload_session_id
                FROM upload_queue
                WHERE uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0
                  AND rowid > $after AND rowid <= $high
                ORDER BY rowid ASC
                LIMIT $limit;
                """;
            command.Parameters.AddWithValue("$after", afterRowId);
            command.Parameters.AddWithValue("$high", highWatermark);
            command.Parameters.AddWithValue("$limit", limit);

            using var reader = command.ExecuteReader();
            var entries = new List<DurableUploadQueueEntry>(limit);
            while (reader.Read())
            {
                entries.Add(new DurableUploadQueueEntry(
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetInt64(4),
                    reader.GetString(5),
                    DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    reader.IsDBNull(7) ? null : DateTimeOffset.Parse(reader.GetString(7), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    reader.IsDBNull(8) ? null : reader.GetString(8),
                    reader.GetInt64(0)));
            }
            return entries;
        }
    }

    /// <summary>
    /// Pending rows whose path matches any of the given paths case-insensitively,
    /// in queue order, at most <paramref name="limit"/> of them.
    /// </summary>
    public IReadOnlyList<DurableUploadQueueEntry> ListPendingForPaths(
        IReadOnlyCollection<string> relativePaths,
        int limit)
    {
        // Paths are de-duplicated case-insensitively and queried in chunks of 200 bound
        // parameters; 450 paths give chunks of 200, 200 and 50. COLLATE NOCASE folds ASCII case
        // only. An empty path set returns an empty list without locking.
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        var matches = new List<DurableUploadQueueEntry>();
        if (relativePaths.Count == 0)
            return matches;

        lock (_gate)
        {
            // Keep every native SQLite argument bound under its small
            // default limit.
            foreach (var chunk in relativePaths
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Chunk(200))
            {
                using var command = _connection.CreateCommand();
                var placeholders = new string[chunk.Length];
                for (var i = 0; i < chunk.Length; i++)
                {
                    // Placeholders $p0, $p1 and so on are bound to the paths; only these generated
                    // names enter the SQL text, never the paths themselves.
                    placeholders[i] = "$p" + i.ToString(
                        CultureInfo.InvariantCulture);
                    command.Parameters.AddWithValue(
                        placeholders[i],
                        chunk[i]);
                }

                command.CommandText = $@"
SELECT rowid, operation_id, relative_path, content_hash, size_bytes, object_path,
       updated_at_utc, uploaded_at_utc, upload_session_id
FROM upload_queue
WHERE uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0
  AND relative_path COLLATE NOCASE IN ({string.Join(", ", placeholders)})
ORDER BY rowid ASC;";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    matches.Add(new DurableUploadQueueEntry(
                        reader.GetString(1),
                        reader.GetString(2),
                        reader.GetString(3),
                        reader.GetInt64(4),
                        reader.GetString(5),
                        DateTimeOffset.Parse(reader.GetString(6),
                            CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                        reader.IsDBNull(7) ? null : DateTimeOffset.Parse(reader.GetString(7),
                            CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                        reader.IsDBNull(8) ? null : reader.GetString(8),
                        reader.GetInt64(0)));
                }
            }
        }

        // Each chunk comes back ordered on its own, so the final sort by rowid restores a single
        // queue order, and the limit is applied only after every chunk has been read.
        return matches
            .OrderBy(entry => entry.Sequence)
            .Take(limit)
            .ToList();
    }

    /// <summary>
    /// Largest rowid in the live table, counting uploaded rows too; 0 for an empty table.
    /// </summary>
    public long GetPendingHighWatermark()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT COALESCE(MAX(rowid), 0) FROM upload_queue;";
            return Convert.ToInt64(command.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Count of pending rows, read without the retry wrapper.
    /// </summary>
    public int CountPending()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM upload_queue WHERE uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;";
            return Convert.ToInt32(command.ExecuteScalar() ?? 0);
        }
    }

    /// <summary>
    /// True when exactly this (path, hash) is a pending (not yet uploaded) queue row.
    /// </summary>
    public bool ContainsPending(string relativePath, string contentHash)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
                SELECT 1 FROM upload_queue
                WHERE relative_path = $path AND content_hash = $hash
                  AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$hash", contentHash);
            return command.ExecuteScalar() is not null;
        }
    }

    /// <summary>
    /// True only when dispatch history for the operation reads DefinitelyNoDispatch or
    /// DispatchObserved in this scope, and the row is uploaded, has no quarantine flag, and joins a
    /// history row with has_dispatch = 1 and the same scope key. An incomplete scope returns false
    /// without touching the database.
    /// </summary>
    internal bool WasUploadedInScope(
        DurableUploadQueueEntry entry, UploadConflictRecoveryScope scope)
    {
        if (!scope.IsComplete) return false;
        lock (_gate)
        {
            return WithReopenRetry(() =>
            {
                if (UploadIdentityDispatchHistory.Read(
                        _connection, entry.OperationId, scope.StorageKey) is not (
                    UploadIdentityEvidence.DefinitelyNoDispatch or
                    UploadIdentityEvidence.DispatchObserved))
                    return false;
                using var command = _connection.CreateCommand();
                command.CommandText = """
SELECT 1 FROM upload_queue q
JOIN upload_identity_history h ON h.operation_id=q.operation_id
WHERE q.operation_id=$operation AND q.relative_path=$path AND q.content_hash=$hash
  AND q.uploaded_at_utc IS NOT NULL AND q.quarantined_at_utc IS NULL
  AND h.has_dispatch=1 AND h.scope_key=$scope
LIMIT 1;
""";
                command.Parameters.AddWithValue("$operation", entry.OperationId);
                command.Parameters.AddWithValue("$path", entry.RelativePath);
                command.Parameters.AddWithValue("$hash", entry.ContentHash);
                command.Parameters.AddWithValue("$scope", scope.StorageKey);
                return command.ExecuteScalar() is not null;
            });
        }
    }

    /// <summary>
    /// Checks the uploaded mark for the exact operation, path and hash. Unlike the scoped variant,
    /// it ignores dispatch history and the quarantine flag.
    /// </summary>
    public bool WasUploaded(string operationId, string relativePath, string contentHash)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
                SELECT 1 FROM upload_queue
                WHERE operation_id = $operationId AND relative_path = $path AND content_hash = $hash
                  AND uploaded_at_utc IS NOT NULL
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$operationId", operationId);
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$hash", contentHash);
            return command.ExecuteScalar() is not null;
        }
    }

    /// <summary>
    /// Replaces both quarantine triggers with versions that also require
    /// version_conflict_pending_apply = 0, so leased rows are not diverted. Each fires after an
    /// insert or update of an unuploaded row whose path a policy covers case-insensitively. It
    /// refreshes an existing quarantine row, or inserts one with the longest policy's reason or
    /// "quarantine-policy", then deletes the live row. It reads the version 8 column, so it must
    /// run after that step.
    /// </summary>
    private static void RecreateQuarantineTriggers(SqliteCommand command)
    {
        command.CommandText = @"
DROP TRIGGER IF EXISTS trg_upload_queue_quarantine_insert;
DROP TRIGGER IF EXISTS trg_upload_queue_quarantine_update;

CREATE TRIGGER trg_upload_queue_quarantine_insert
AFTER INSERT ON upload_queue
WHEN NEW.uploaded_at_utc IS NULL AND NEW.version_conflict_pending_apply = 0 AND EXISTS (
  SELECT 1 FROM upload_queue_quarantine_policy p
  WHERE lower(NEW.relative_path) = lower(p.prefix)
     OR substr(lower(NEW.relative_path), 1, length(p.prefix) + 1) = lower(p.prefix) || '/')
BEGIN
  UPDATE upload_queue_quarantine
  SET size_bytes = NEW.size_bytes,
      object_path = NEW.object_path,
      updated_at_utc = NEW.updated_at_utc,
      upload_session_id = NEW.upload_session_id
  WHERE relative_path = NEW.relative_path AND content_hash = NEW.content_hash;
  INSERT OR IGNORE INTO upload_queue_quarantine
    (relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
     operation_id, upload_session_id, quarantined_at_utc, quarantine_reason)
  VALUES (
    NEW.relative_path, NEW.content_hash, NEW.size_bytes, NEW.object_path, NEW.updated_at_utc,
    NEW.uploaded_at_utc, NEW.operation_id, NEW.upload_session_id,
    strftime('%Y-%m-%dT%H:%M:%fZ', 'now'),
    COALESCE((SELECT p.reason FROM upload_queue_quarantine_policy p
              WHERE lower(NEW.relative_path) = lower(p.prefix)
                 OR substr(lower(NEW.relative_path), 1, length(p.prefix) + 1) = lower(p.prefix) || '/'
              ORDER BY length(p.prefix) DESC LIMIT 1), 'quarantine-policy'));
  DELETE FROM upload_queue
  WHERE relative_path = NEW.relative_path AND content_hash = NEW.content_hash;
END;

CREATE TRIGGER trg_upload_queue_quarantine_update
AFTER UPDATE ON upload_queue
WHEN NEW.uploaded_at_utc IS NULL AND NEW.version_conflict_pending_apply = 0 AND EXISTS (
  SELECT 1 FROM upload_queue_quarantine_policy p
  WHERE lower(NEW.relative_path) = lower(p.prefix)
     OR substr(lower(NEW.relative_path), 1, length(p.prefix) + 1) = lower(p.prefix) || '/')
BEGIN
  UPDATE upload_queue_quarantine
  SET size_bytes = NEW.size_bytes,
      object_path = NEW.object_path,
      updated_at_utc = NEW.updated_at_utc,
      upload_session_id = NEW.upload_session_id
  WHERE relative_path = NEW.relative_path AND content_hash = NEW.content_hash;
  INSERT OR IGNORE INTO upload_queue_quarantine
    (relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
     operation_id, upload_session_id, quarantined_at_utc, quarantine_reason)
  VALUES (
    NEW.relative_path, NEW.content_hash, NEW.size_bytes, NEW.object_path, NEW.updated_at_utc,
    NEW.uploaded_at_utc, NEW.operation_id, NEW.upload_session_id,
    strftime('%Y-%m-%dT%H:%M:%fZ', 'now'),
    COALESCE((SELECT p.reason FROM upload_queue_quarantine_policy p
              WHERE lower(NEW.relative_path) = lower(p.prefix)
                 OR substr(lower(NEW.relative_path), 1, length(p.prefix) + 1) = lower(p.prefix) || '/'
              ORDER BY length(p.prefix) DESC LIMIT 1), 'quarantine-policy'));
  DELETE FROM upload_queue
  WHERE relative_path = NEW.relative_path AND content_hash = NEW.content_hash;
END;";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Evolve the queue DB with the local agent's explicit schema version. The table was
    /// historically user_version 0, so we also recover newly added columns from that
    /// legacy shape. For a future build's schema, refuse before any migration can
    /// run.
    /// </summary>
    private void ApplyMigrations()
    {
        // A database written before versions were recorded reports user_version 0 yet already
        // holds upload_queue. It is classified as version 2 when operation_id exists, else as
        // version 1, and that number is written at once, outside the migration transaction.
        // Example: such a table with operation_id resumes at the version 3 step.
        var userVersion = GetUserVersion();
        if (userVersion == 0 && HasTable("upload_queue"))
        {
            userVersion = HasColumn("upload_queue", "operation_id") ? 2 : 1;
            SetUserVersion(userVersion);
        }

        // The refusal comes before the transaction starts, so a newer database is left untouched
        // and the constructor or reopen fails with this exception.
        if (userVersion > LatestKnownSchemaVersion)
        {
            Telemetry.CaptureNotice(
                $"Agent upload-queue DB schema (v{userVersion}) is newer than this build understands " +
                $"(v{LatestKnownSchemaVersion}); refusing to open the queue for sync/drain " +
                "(fail-closed downgrade guard).",
                "agent-db",
                new[] { "agent-uploadqueue-schema-ahead-fail-closed" });
            throw new InvalidOperationException(
                $"upload-queue DB schema v{userVersion} is newer than this build understands " +
                $"(v{LatestKnownSchemaVersion}); refusing to sync/drain against it. " +
                "Use a build at least as new as the one that created this DB.");
        }

        try
        {
            // All steps and the final user_version write share one transaction. If any step fails,
            // disposal rolls everything back and the error is reported and rethrown, so the
            // database stays at its previous version.
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;

            if (userVersion < 1)
            {
                // A fresh database starts here with the original table keyed by path and hash.
                command.CommandText = @"
CREATE TABLE IF NOT EXISTS upload_queue (
  relative_path TEXT NOT NULL,
  content_hash TEXT NOT NULL,
  size_bytes INTEGER NOT NULL,
  object_path TEXT NOT NULL,
  updated_at_utc TEXT NOT NULL,
  uploaded_at_utc TEXT NULL,
  PRIMARY KEY(relative_path, content_hash)
);";
                command.ExecuteNonQuery();
                userVersion = 1;
            }

            if (userVersion < 2)
            {
                command.CommandText = "ALTER TABLE upload_queue ADD COLUMN operation_id TEXT NULL;";
                command.ExecuteNonQuery();
                // Rows without an id get 16 random bytes written as 32 lowercase hex characters.
                command.CommandText = "UPDATE upload_queue SET operation_id = lower(hex(randomblob(16))) WHERE operation_id IS NULL OR operation_id = '';";
                command.ExecuteNonQuery();
                command.CommandText = "CREATE INDEX IF NOT EXISTS idx_upload_queue_operation_id ON upload_queue(operation_id);";
                command.ExecuteNonQuery();
                userVersion = 2;
            }

            if (userVersion < 3)
            {
                command.CommandText = "ALTER TABLE upload_queue ADD COLUMN upload_session_id TEXT NULL;";
                command.ExecuteNonQuery();
                command.CommandText = "CREATE INDEX IF NOT EXISTS idx_upload_queue_upload_session_id ON upload_queue(upload_session_id);";
                command.ExecuteNonQuery();
                userVersion = 3;
            }

            if (userVersion < 4)
            {
                command.CommandText = "ALTER TABLE upload_queue ADD COLUMN quarantined_at_utc TEXT NULL;";
                command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE upload_queue ADD COLUMN quarantine_reason TEXT NULL;";
                command.ExecuteNonQuery();
                userVersion = 4;
            }

            if (userVersion < 5)
            {
                // Moves rows flagged as quarantined in the old columns into a separate table, with
                // reason "migrated-from-v4" when none was stored. It also creates the policy table
                // and the first quarantine triggers, which RecreateQuarantineTriggers replaces
                // later in this method.
                command.CommandText = @"
CREATE TABLE IF NOT EXISTS upload_queue_quarantine (
  relative_path TEXT NOT NULL,
  content_hash TEXT NOT NULL,
  size_bytes INTEGER NOT NULL,
  object_path TEXT NOT NULL,
  updated_at_utc TEXT NOT NULL,
  uploaded_at_utc TEXT NULL,
  operation_id TEXT NULL,
  upload_session_id TEXT NULL,
  quarantined_at_utc TEXT NOT NULL,
  quarantine_reason TEXT NOT NULL,
  PRIMARY KEY(relative_path, content_hash)
);

CREATE TABLE IF NOT EXISTS upload_queue_quarantine_policy (
  prefix TEXT NOT NULL PRIMARY KEY,
  reason TEXT NOT NULL,
  created_at_utc TEXT NOT NULL
);

INSERT OR REPLACE INTO upload_queue_quarantine
  (relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
   operation_id, upload_session_id, quarantined_at_utc, quarantine_reason)
SELECT relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
       operation_id, upload_session_id, quarantined_at_utc, COALESCE(quarantine_reason, 'migrated-from-v4')
FROM upload_queue
WHERE quarantined_at_utc IS NOT NULL;

DELETE FROM upload_queue WHERE quarantined_at_utc IS NOT NULL;

CREATE TRIGGER IF NOT EXISTS trg_upload_queue_quarantine_insert
AFTER INSERT ON upload_queue
WHEN NEW.uploaded_at_utc IS NULL AND EXISTS (
  SELECT 1 FROM upload_queue_quarantine_policy p
  WHERE lower(NEW.relative_path) = lower(p.prefix)
     OR substr(lower(NEW.relative_path), 1, length(p.prefix) + 1) = lower(p.prefix) || '/')
BEGIN
  UPDATE upload_queue_quarantine
  SET size_bytes = NEW.size_bytes,
      object_path = NEW.object_path,
      updated_at_utc = NEW.updated_at_utc,
      upload_session_id = NEW.upload_session_id
  WHERE relative_path = NEW.relative_path AND content_hash = NEW.content_hash;
  INSERT OR IGNORE INTO upload_queue_quarantine
    (relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
     operation_id, upload_session_id, quarantined_at_utc, quarantine_reason)
  VALUES (
    NEW.relative_path, NEW.content_hash, NEW.size_bytes, NEW.object_path, NEW.updated_at_utc,
    NEW.uploaded_at_utc, NEW.operation_id, NEW.upload_session_id,
    strftime('%Y-%m-%dT%H:%M:%fZ', 'now'),
    COALESCE((SELECT p.reason FROM upload_queue_quarantine_policy p
              WHERE lower(NEW.relative_path) = lower(p.prefix)
                 OR substr(lower(NEW.relative_path), 1, length(p.prefix) + 1) = lower(p.prefix) || '/'
              ORDER BY length(p.prefix) DESC LIMIT 1), 'quarantine-policy'));
  DELETE FROM upload_queue
  WHERE relative_path = NEW.relative_path AND content_hash = NEW.content_hash;
END;

CREATE TRIGGER IF NOT EXISTS trg_upload_queue_quarantine_update
AFTER UPDATE ON upload_queue
WHEN NEW.uploaded_at_utc IS NULL AND EXISTS (
  SELECT 1 FROM upload_queue_quarantine_policy p
  WHERE lower(NEW.relative_path) = lower(p.prefix)
     OR substr(lower(NEW.relative_path), 1, length(p.prefix) + 1) = lower(p.prefix) || '/')
BEGIN
  UPDATE upload_queue_quarantine
  SET size_bytes = NEW.size_bytes,
      object_path = NEW.object_path,
      updated_at_utc = NEW.updated_at_utc,
      upload_session_id = NEW.upload_session_id
  WHERE relative_path = NEW.relative_path AND content_hash = NEW.content_hash;
  INSERT OR IGNORE INTO upload_queue_quarantine
    (relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
     operation_id, upload_session_id, quarantined_at_utc, quarantine_reason)
  VALUES (
    NEW.relative_path, NEW.content_hash, NEW.size_bytes, NEW.object_path, NEW.updated_at_utc,
    NEW.uploaded_at_utc, NEW.operation_id, NEW.upload_session_id,
    strftime('%Y-%m-%dT%H:%M:%fZ', 'now'),
    COALESCE((SELECT p.reason FROM upload_queue_quarantine_policy p
              WHERE lower(NEW.relative_path) = lower(p.prefix)
                 OR substr(lower(NEW.relative_path), 1, length(p.prefix) + 1) = lower(p.prefix) || '/'
              ORDER BY length(p.prefix) DESC LIMIT 1), 'quarantine-policy'));
  DELETE FROM upload_queue
  WHERE relative_path = NEW.relative_path AND content_hash = NEW.content_hash;
END;";
                command.ExecuteNonQuery();
                userVersion = 5;
            }

            if (userVersion < 6)
            {
                // The version 6 tables come from UploadIdentityDispatchHistory and are created in
                // this same transaction.
                UploadIdentityDispatchHistory.CreateSchema(_connection, transaction);
                userVersion = 6;
            }

            if (userVersion < 7)
            {
                // Adds the permit table and three triggers. Deleting a live row drops its permit
                // unless a quarantine row holds the same key; deleting a quarantine row drops it
                // unless a live row holds the key; setting uploaded_at_utc drops it. Moves between
                // the two tables therefore keep permits when the insert precedes the delete.
                command.CommandText = """
CREATE TABLE IF NOT EXISTS upload_queue_cached_restages (
  relative_path TEXT NOT NULL,
  content_hash TEXT NOT NULL,
  size_bytes INTEGER NOT NULL,
  object_path TEXT NOT NULL,
  scope_key TEXT NOT NULL,
  authorization_epoch INTEGER NOT NULL,
  PRIMARY KEY(relative_path, content_hash)
);

CREATE TRIGGER IF NOT EXISTS trg_upload_queue_cached_restage_live_delete
AFTER DELETE ON upload_queue
WHEN NOT EXISTS (
  SELECT 1 FROM upload_queue_quarantine q
  WHERE q.relative_path = OLD.relative_path AND q.content_hash = OLD.content_hash)
BEGIN
  DELETE FROM upload_queue_cached_restages
  WHERE relative_path = OLD.relative_path AND content_hash = OLD.content_hash;
END;

CREATE TRIGGER IF NOT EXISTS trg_upload_queue_cached_restage_quarantine_delete
AFTER DELETE ON upload_queue_quarantine
WHEN NOT EXISTS (
  SELECT 1 FROM upload_queue u
  WHERE u.relative_path = OLD.relative_path AND u.content_hash = OLD.content_hash)
BEGIN
  DELETE FROM upload_queue_cached_restages
  WHERE relative_path = OLD.relative_path AND content_hash = OLD.content_hash;
END;

CREATE TRIGGER IF NOT EXISTS trg_upload_queue_cached_restage_settled
AFTER UPDATE OF uploaded_at_utc ON upload_queue
WHEN NEW.uploaded_at_utc IS NOT NULL
BEGIN
  DELETE FROM upload_queue_cached_restages
  WHERE relative_path = NEW.relative_path AND content_hash = NEW.content_hash;
END;
""";
                command.ExecuteNonQuery();
                userVersion = 7;
            }
            if (userVersion < 8)
            {
                // Adds the lease column, the lease and startup-recovery tables, the
                // lease-protecting triggers and the winner-observation table.
                CreateVersionConflictPendingApplySchema(command);
                userVersion = 8;
            }

            // Runs on every open, even when no step ran, so older trigger definitions are always
            // replaced.
            RecreateQuarantineTriggers(command);

            command.CommandText = $"PRAGMA user_version = {userVersion};";
            command.ExecuteNonQuery();
            transaction.Commit();
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError(
                "Agent upload-queue DB migration failed; the durable upload queue could not be brought to the expected schema, so queued uploads may not persist for this folder.",
                ex);
            throw;
        }
    }

    /// <summary>
    /// Finds the operation id of an unuploaded live row or of any quarantine row with this key,
    /// whichever the query yields first. A missing, NULL or blank id gives null, so UpsertCore
    /// mints a new one.
    /// </summary>
    private string TryGetOperationId(string relativePath, string contentHash, SqliteTransaction transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT operation_id FROM upload_queue
WHERE relative_path = $path AND content_hash = $hash AND uploaded_at_utc IS NULL
UNION ALL
SELECT operation_id FROM upload_queue_quarantine
WHERE relative_path = $path AND content_hash = $hash
LIMIT 1;
""";
        command.Parameters.AddWithValue("$path", relativePath);
        command.Parameters.AddWithValue("$hash", contentHash);

        var value = command.ExecuteScalar();
        if (value is null || value == DBNull.Value)
        {
            return null;
        }

        var operationId = Convert.ToString(value, CultureInfo.InvariantCulture);
        return string.IsNullOrWhiteSpace(operationId) ? null : operationId;
    }

    /// <summary>
    /// SQLite reports 0 for a database that never set user_version, which ApplyMigrations treats as
    /// new or legacy.
    /// </summary>
    private int GetUserVersion()
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Used only for the legacy classification, outside the migration transaction.
    /// </summary>
    private void SetUserVersion(int version)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = $"PRAGMA user_version = {version};";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Looks the name up in sqlite_master, matching tables only.
    /// </summary>
    private bool HasTable(string tableName)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $name LIMIT 1;";
        command.Parameters.AddWithValue("$name", tableName);
        return command.ExecuteScalar() is not null;
    }

    private bool HasColumn(string tableName, string columnName)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = $"PRAGMA table_info({tableName});";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public void Dispose()
    {
        // Disposes under _gate so no call is mid-query on the connection, then drops
        // conflict-recovery state for this store.
        lock (_gate)
        {
            _connection.Dispose();
            UploadOperationConflictRecovery.ForgetQueue(this);
        }
    }

    internal bool ContainsPendingOperation(DurableUploadQueueEntry entry) =>
        ContainsPendingOperation(entry.OperationId, entry.RelativePath, entry.ContentHash);

    /// <summary>
    /// Checks each attempt key with one query against the live table and forgets attempts whose
    /// operation is no longer pending.
    /// </summary>
    private void RetireUnavailableUploadAttempts()
    {
        UploadAttempts.ForgetWhere(key => !ContainsPendingOperation(key.OperationId, key.Path, key.Hash));
    }

    /// <summary>
    /// Matches the exact operation, path and hash among pending rows. It takes _gate itself, so it
    /// works both for callers that hold the lock and for those that do not.
    /// </summary>
    private bool ContainsPendingOperation(string operationId, string relativePath, string contentHash)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
SELECT 1 FROM upload_queue
WHERE operation_id=$operation AND relative_path=$path AND content_hash=$hash
  AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply=0
LIMIT 1;
""";
            command.Parameters.AddWithValue("$operation", operationId);
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$hash", contentHash);
            return command.ExecuteScalar() is not null;
        }
    }

    /// <summary>
    /// Folds dispatches interrupted by a previous run into history. Only valid at startup,
    /// before any mutation worker has used this queue, and only for the folder owning it.
    /// </summary>
    internal long RecoverInterruptedDispatchesAtStartup(DownloadFinalizationRecovery.StartupOwner owner)
    {
        lock (_gate)
        {
            // Refused once any lease has been marked or a recovery has completed, so recovery runs
            // at most once per store and before mutation work.
            if (_dispatchLifetimeStarted || _dispatchStartupRecoveryCompleted)
            {
                throw new InvalidOperationException(
                    "Dispatch recovery requires startup before mutation workers.");
            }

            // Windows paths compare ignoring case and others ordinally. The database must be
            // either the folder's queue file or its legacy path; a store opened on another
            // folder's queue file fails here.
            var comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            var dbFullPath = Path.GetFullPath(_dbPath);
            var queueDbPath = Path.GetFullPath(
                Path.Combine(owner.FolderRoot, ".vellator", "queue", "upload-queue.db"));
            var legacyDbPath = Path.GetFullPath(
                Path.Combine(owner.FolderRoot, ".vellator", "agent-queue.db"));
            if (!string.Equals(dbFullPath, queueDbPath, comparison) &&
                !string.Equals(dbFullPath, legacyDbPath, comparison))
            {
                throw new InvalidOperationException("Startup ownership does not belong to this queue.");
            }

            owner.Validate();
            var relativeDb = Path.GetRelativePath(owner.FolderRoot, dbFullPath).Replace('\\', '/');
            // The database file identity is captured before the fold and compared again inside the
            // transaction, so a file swapped during recovery throws IOException and the fold is
            // rolled back uncommitted.
            var dbIdentity = RootedInboundMutation.CaptureFileIdentity(
                owner.FolderRoot, relativeDb, owner.RootIdentity);
            var folded = WithReopenRetry(() =>
            {
                // The owner is validated before the transaction and again before and after the
                // fold, so ownership lost at any of these points throws.
                owner.Validate();
                using var transaction = _connection.BeginTransaction();
                var count = UploadIdentityDispatchHistory.FoldInterruptedAtStartup(_connection, transaction);
                owner.Validate();
                if (!string.Equals(
                    dbIdentity,
                    RootedInboundMutation.CaptureFileIdentity(owner.FolderRoot, relativeDb, owner.RootIdentity),
                    StringComparison.Ordinal))
                {
                    throw new IOException("Queue binding changed during startup recovery.");
                }

                transaction.Commit();
                return count;
            });
            // Set only after success; a run that throws leaves it false.
            _dispatchStartupRecoveryCompleted = true;
            return folded;
        }
    }

    /// <summary>
    /// Builds the version 8 schema in one multi-statement command. The triggers make SQLite skip,
    /// through RAISE(IGNORE), any delete of a leased row and any update that would change its
    /// identity, size or object path, set it uploaded or clear its flag. The statement itself still
    /// succeeds, with that row unaffected. Updates that only touch updated_at_utc or
    /// upload_session_id pass.
    /// </summary>
    private static void CreateVersionConflictPendingApplySchema(SqliteCommand command)
    {
        command.CommandText = """
ALTER TABLE upload_queue ADD COLUMN version_conflict_pending_apply INTEGER NOT NULL DEFAULT 0
  CHECK(version_conflict_pending_apply IN (0, 1));
CREATE TABLE upload_queue_version_conflict_pending_apply (
  lease_id TEXT NOT NULL PRIMARY KEY,
  operation_id TEXT NOT NULL,
  relative_path TEXT NOT NULL,
  content_hash TEXT NOT NULL,
  size_bytes INTEGER NOT NULL,
  object_path TEXT NOT NULL,
  updated_at_utc TEXT NOT NULL,
  scope_key TEXT NULL,
  root_identity TEXT NULL,
  UNIQUE(relative_path, content_hash)
);

-- Recovery appends proof markers and conservatively folds possibility into history. It does
-- not delete any original dispatch evidence, queue entry, staged object or published copy.
ALTER TABLE upload_identity_dispatch_intents ADD COLUMN producer_lifetime TEXT NULL;
CREATE TABLE upload_identity_startup_recoveries (
  attempt_token TEXT NOT NULL PRIMARY KEY,
  operation_id TEXT NOT NULL,
  scope_key TEXT NOT NULL,
  declared_keyed INTEGER NOT NULL CHECK(declared_keyed IN (0,1)),
  producer_lifetime TEXT NULL
);

-- Protect custody even when a generic writer misses an eligibility predicate. Only exact
-- retirement removes the lease and its queue row together inside one transaction.
CREATE TRIGGER trg_upload_queue_version_conflict_delete
BEFORE DELETE ON upload_queue
WHEN EXISTS (SELECT 1 FROM upload_queue_version_conflict_pending_apply l
             WHERE l.operation_id = OLD.operation_id AND l.relative_path = OLD.relative_path
               AND l.content_hash = OLD.content_hash)
BEGIN SELECT RAISE(IGNORE); END;
CREATE TRIGGER trg_upload_queue_version_conflict_update
BEFORE UPDATE ON upload_queue
WHEN EXISTS (SELECT 1 FROM upload_queue_version_conflict_pending_apply l
             WHERE l.operation_id = OLD.operation_id AND l.relative_path = OLD.relative_path
               AND l.content_hash = OLD.content_hash)
 AND (NEW.operation_id != OLD.operation_id OR NEW.relative_path != OLD.relative_path
      OR NEW.content_hash != OLD.content_hash OR NEW.size_bytes != OLD.size_bytes
      OR NEW.object_path != OLD.object_path OR NEW.uploaded_at_utc IS NOT NULL
      OR NEW.version_conflict_pending_apply != 1)
BEGIN SELECT RAISE(IGNORE); END;
""";
        try
        {
            using (var reader = command.ExecuteReader())
            {
                // Steps through every row and every result set, so each statement in the batch has
                // run before the reader closes and the winner-observation table is created.
                while (reader.Read() || reader.NextResult())
                {
                }
            }

            CreateVersionConflictWinnerObservationSchema(command);
        }
        catch (Exception)
        {
            // The failure is noted and rethrown; ApplyMigrations then reports it as an error, and
            // its transaction rolls back.
            Telemetry.CaptureNotice(
                "Agent upload-queue v8 migration failed; the queue could not be upgraded.",
                "agent-db",
                new[] { "agent-uploadqueue-v8-migration-failed" });
            throw;
        }
    }

    /// <summary>
    /// Puts a pending row into version-conflict hold and returns its lease, or null. The row must
    /// match the expected custody exactly and be unuploaded and unquarantined. With a scope, no
    /// history for the operation may name a different scope. No dispatch intent may exist unless
    /// another producer lifetime made it and startup recovery folded it with matching history
    /// showing a dispatch. An already leased row matches again, and INSERT OR IGNORE keeps its
    /// lease.
    /// </summary>
    internal VersionConflictPendingApplyLease MarkVersionConflictPendingApply(
        DurableUploadQueueEntry expected,
        string scopeKey = null,
        string rootIdentity = null)
    {
        // Scope and root must both be null or both non-blank; a scope with a null root, for
        // example, throws ArgumentException.
        if ((scopeKey is null) != (rootIdentity is null) ||
            scopeKey is not null &&
            (string.IsNullOrWhiteSpace(scopeKey) || string.IsNullOrWhiteSpace(rootIdentity)))
        {
            throw new ArgumentException("Scope and root binding must be supplied together.");
        }

        lock (_gate)
        {
            // Set before any check below, so even a refused mark closes the startup-recovery
            // window.
            _dispatchLifetimeStarted = true;
            return WithReopenRetry<VersionConflictPendingApplyLease>(() =>
            {
                using var transaction = _connection.BeginTransaction();
                using var mark = _connection.CreateCommand();
                mark.Transaction = transaction;
                mark.CommandText = """
UPDATE upload_queue SET version_conflict_pending_apply=1, upload_session_id=NULL
WHERE operation_id=$operation AND relative_path=$path AND content_hash=$hash
 AND size_bytes=$size AND object_path=$object AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL
 AND ($scope IS NULL OR NOT EXISTS(SELECT 1 FROM upload_identity_history h
 WHERE h.operation_id=upload_queue.operation_id AND h.scope_key IS NOT NULL AND h.scope_key<>$scope))
 AND NOT EXISTS(SELECT 1 FROM upload_identity_dispatch_intents i
 WHERE i.operation_id=upload_queue.operation_id AND NOT
(i.producer_lifetime IS NOT $producerLifetime AND EXISTS (
 SELECT 1 FROM upload_identity_startup_recoveries r
 JOIN upload_identity_history h ON h.operation_id=i.operation_id
 WHERE r.attempt_token=i.attempt_token AND r.operation_id=i.operation_id
 AND r.scope_key=i.scope_key AND r.declared_keyed=i.declared_keyed
 AND r.producer_lifetime IS i.producer_lifetime
 AND h.evidence_version=1 AND h.scope_key=i.scope_key AND h.legacy_unknown IN (0,1)
 AND h.may_have_keyed_dispatch IN (0,1) AND h.has_dispatch=1
 AND h.may_have_keyed_dispatch>=i.declared_keyed)));
""";
                BindExpected(mark, expected);
                mark.Parameters.AddWithValue("$scope", (object)scopeKey ?? DBNull.Value);
                mark.Parameters.AddWithValue("$producerLifetime", UploadIdentityDispatchHistory.ProducerLifetime);
                // Exactly one row must change. Otherwise the transaction is disposed uncommitted
                // and null is returned.
                if (mark.ExecuteNonQuery() != 1)
                {
                    return null;
                }

                using var insert = _connection.CreateCommand();
                insert.Transaction = transaction;
                insert.CommandText = """
INSERT OR IGNORE INTO upload_queue_version_conflict_pending_apply
  (lease_id, operation_id, relative_path, content_hash, size_bytes, object_path, updated_at_utc, scope_key, root_identity)
VALUES ($lease, $operation, $path, $hash, $size, $object, $updated, $scope, $root);
""";
                BindExpected(insert, expected);
                insert.Parameters.AddWithValue("$scope", (object)scopeKey ?? DBNull.Value);
                insert.Parameters.AddWithValue("$root", (object)rootIdentity ?? DBNull.Value);
                // Each new lease gets a fresh GUID in 32-digit hex form.
                insert.Parameters.AddWithValue("$lease", Guid.NewGuid().ToString("N"));
                insert.Parameters.AddWithValue("$updated", expected.UpdatedAtUtc.ToString("O", CultureInfo.InvariantCulture));
                insert.ExecuteNonQuery();

                // Reading the stored lease back catches INSERT OR IGNORE keeping an existing lease
                // for this path and hash. A mismatch in custody, scope or root returns null and
                // rolls back the mark; a match returns the stored lease, old or new.
                var lease = ReadVersionConflictPendingApply(
                    expected.RelativePath, expected.ContentHash, transaction);
                if (lease is null || !SameCustody(lease.Entry, expected) ||
                    lease.ScopeKey != scopeKey || lease.RootIdentity != rootIdentity)
                {
                    return null;
                }

                transaction.Commit();
                return lease;
            });
        }
    }

    /// <summary>
    /// Collects hashes still referenced by unuploaded live rows, unuploaded quarantine rows or any
    /// lease, in a case-insensitive set with blanks skipped.
    /// </summary>
    internal HashSet<string> EnumerateRetainedObjectHashes()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
SELECT content_hash FROM upload_queue WHERE uploaded_at_utc IS NULL
UNION SELECT content_hash FROM upload_queue_quarantine WHERE uploaded_at_utc IS NULL
UNION SELECT content_hash FROM upload_queue_version_conflict_pending_apply;
""";
            using var reader = command.ExecuteReader();
            var hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (reader.Read())
            {
                if (!reader.IsDBNull(0) && !string.IsNullOrWhiteSpace(reader.GetString(0)))
                {
                    hashes.Add(reader.GetString(0));
                }
            }

            return hashes;
        }
    }

    /// <summary>
    /// Exact path match, ordered by lease id; the custody fields come from the lease row, not the
    /// queue row.
    /// </summary>
    internal IReadOnlyList<VersionConflictPendingApplyLease> ListVersionConflictPendingApply(string relativePath)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
SELECT lease_id, operation_id, relative_path, content_hash, size_bytes, object_path, updated_at_utc, scope_key, root_identity
FROM upload_queue_version_conflict_pending_apply WHERE relative_path = $path ORDER BY lease_id;
""";
            command.Parameters.AddWithValue("$path", relativePath);
            using var reader = command.ExecuteReader();
            var leases = new List<VersionConflictPendingApplyLease>();
            while (reader.Read())
            {
                leases.Add(ReadLease(reader));
            }

            return leases;
        }
    }

    /// <summary>
    /// Removes a lease and its queue row together. The lease is deleted first, matching every field
    /// and using IS so that a null scope and root match null. Only then can the queue row be
    /// deleted, because while the lease exists the delete trigger ignores it. If either delete
    /// affects no row, false is returned and the uncommitted transaction rolls back, restoring the
    /// lease.
    /// </summary>
    internal bool RetireVersionConflictPendingApply(VersionConflictPendingApplyLease expected)
    {
        lock (_gate)
        {
            return WithReopenRetry(() =>
            {
                using var transaction = _connection.BeginTransaction();
                using var removeLease = _connection.CreateCommand();
                removeLease.Transaction = transaction;
                removeLease.CommandText = """
DELETE FROM upload_queue_version_conflict_pending_apply
WHERE lease_id = $lease AND operation_id = $operation AND relative_path = $path AND content_hash = $hash
  AND size_bytes = $size AND object_path = $object
  AND scope_key IS $scope AND root_identity IS $root;
""";
                BindExpected(removeLease, expected.Entry);
                removeLease.Parameters.AddWithValue("$scope", (object)expected.ScopeKey ?? DBNull.Value);
                removeLease.Parameters.AddWithValue("$root", (object)expected.RootIdentity ?? DBNull.Value);
                removeLease.Parameters.AddWithValue("$lease", expected.LeaseId);
                if (removeLease.ExecuteNonQuery() != 1)
                {
                    return false;
                }

                using var removeRow = _connection.CreateCommand();
                removeRow.Transaction = transaction;
                removeRow.CommandText = """
DELETE FROM upload_queue
WHERE operation_id = $operation AND relative_path = $path AND content_hash = $hash
  AND size_bytes = $size AND object_path = $object AND version_conflict_pending_apply = 1
  AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL;
""";
                BindExpected(removeRow, expected.Entry);
                if (removeRow.ExecuteNonQuery() != 1)
                {
                    return false;
                }

                UploadIdentityDispatchHistory.RemoveUnownedSettledHistory(_connection, transaction);
                transaction.Commit();
                // After commit, the entry's conflict-recovery state is forgotten, as MarkUploaded
                // does for a settled row.
                UploadOperationConflictRecovery.ForgetRetiredEntry(
                    this, expected.Entry.OperationId, expected.Entry.RelativePath, expected.Entry.ContentHash);
                return true;
            });
        }
    }

    /// <summary>
    /// The lease table is unique on path and hash, so at most one row comes back; null when none
    /// exists.
    /// </summary>
    private VersionConflictPendingApplyLease ReadVersionConflictPendingApply(
        string relativePath, string contentHash, SqliteTransaction transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT lease_id, operation_id, relative_path, content_hash, size_bytes, object_path, updated_at_utc, scope_key, root_identity
FROM upload_queue_version_conflict_pending_apply WHERE relative_path = $path AND content_hash = $hash;
""";
        command.Parameters.AddWithValue("$path", relativePath);
        command.Parameters.AddWithValue("$hash", contentHash);
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadLease(reader) : null;
    }

    /// <summary>
    /// Lease entries carry no uploaded time or session and use 0 as Sequence, since the lease table
    /// stores none of these.
    /// </summary>
    private static VersionConflictPendingApplyLease ReadLease(SqliteDataReader reader) =>
        new VersionConflictPendingApplyLease(
            reader.GetString(0),
            new DurableUploadQueueEntry(
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetInt64(4),
                reader.GetString(5),
                DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                null,
                null,
                0L),
            reader.IsDBNull(7) ? null : reader.GetString(7),
            reader.IsDBNull(8) ? null : reader.GetString(8));

    /// <summary>
    /// Ordinal equality of the five custody fields; timestamps, session and sequence are ignored.
    /// </summary>
    private static bool SameCustody(DurableUploadQueueEntry left, DurableUploadQueueEntry right) =>
        left.OperationId == right.OperationId &&
        left.RelativePath == right.RelativePath &&
        left.ContentHash == right.ContentHash &&
        left.SizeBytes == right.SizeBytes &&
        left.ObjectPath == right.ObjectPath;

    /// <summary>
    /// Binds $operation, $path, $hash, $size and $object; every command that uses it must name
    /// exactly these parameters.
    /// </summary>
    private static void BindExpected(SqliteCommand command, DurableUploadQueueEntry expected)
    {
        command.Parameters.AddWithValue("$operation", expected.OperationId);
        command.Parameters.AddWithValue("$path", expected.RelativePath);
        command.Parameters.AddWithValue("$hash", expected.ContentHash);
        command.Parameters.AddWithValue("$size", expected.SizeBytes);
        command.Parameters.AddWithValue("$object", expected.ObjectPath);
    }

    /// <summary>
    /// Waits for the per-path lock, which the caller releases by disposing the returned handle. It
    /// is independent of _gate.
    /// </summary>
    internal Task<IDisposable> AcquireVersionConflictPathAsync(
        string relativePath, CancellationToken cancellationToken) =>
        _versionConflictPathLocks.AcquireAsync(relativePath, cancellationToken);

    /// <summary>
    /// The key covers the lease plus the full winner tuple, so INSERT OR IGNORE absorbs a repeat of
    /// the same observation, while a different winner for the same lease adds a row. Winner version
    /// must be positive and winner size non-negative.
    /// </summary>
    private static void CreateVersionConflictWinnerObservationSchema(SqliteCommand command)
    {
        command.CommandText = """
CREATE TABLE upload_queue_version_conflict_winner_observations (
 lease_id TEXT NOT NULL,
 operation_id TEXT NOT NULL,
 relative_path TEXT NOT NULL,
 losing_hash TEXT NOT NULL,
 losing_size INTEGER NOT NULL,
 losing_object_path TEXT NOT NULL,
 scope_key TEXT NOT NULL,
 root_identity TEXT NOT NULL,
 winner_id TEXT NOT NULL,
 winner_version INTEGER NOT NULL CHECK(winner_version>0),
 winner_hash TEXT NOT NULL,
 winner_size INTEGER NOT NULL CHECK(winner_size>=0),
 winner_file_identity TEXT NOT NULL,
 PRIMARY KEY(lease_id,scope_key,root_identity,winner_id,winner_version,winner_hash,winner_size,winner_file_identity)
);
""";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Records which version won against a path's leased rows. Authorization and scope are
    /// validated before the transaction and again just before commit. The observation must name
    /// each lease on the path exactly once, and each lease must read back unchanged with matching
    /// path, scope and root. Any mismatch throws InvalidOperationException, and the open
    /// transaction rolls back.
    /// </summary>
    internal void RecordVersionConflictWinnerObservation(
        VersionConflictWinnerObservation observation,
        UploadConflictRecoveryScope expectedScope,
        LocalMutationAuthorizationObservation expectedAuthorization)
    {
        lock (_gate)
        {
            WithReopenRetry(() =>
            {
                ValidateObservationAuthorization(expectedScope, observation.ScopeKey, expectedAuthorization);
                using var transaction = _connection.BeginTransaction();
                using (var count = _connection.CreateCommand())
                {
                    count.Transaction = transaction;
                    count.CommandText =
                        "SELECT COUNT(*) FROM upload_queue_version_conflict_pending_apply WHERE relative_path=$path;";
                    count.Parameters.AddWithValue("$path", observation.RelativePath);
                    // Example: an observation that lists two leases while the path has three, or
                    // lists one lease twice, throws here.
                    if (observation.LosingLeases.Count == 0 ||
                        observation.LosingLeases.Select(l => l.LeaseId).Distinct().Count() !=
                            observation.LosingLeases.Count ||
                        Convert.ToInt64(count.ExecuteScalar(), CultureInfo.InvariantCulture) !=
                            observation.LosingLeases.Count)
                    {
                        throw new InvalidOperationException("The exact losing-version set changed.");
                    }
                }

                foreach (var lease in observation.LosingLeases)
                {
                    if (ReadVersionConflictPendingApply(
                            lease.Entry.RelativePath, lease.Entry.ContentHash, transaction) != lease ||
                        lease.Entry.RelativePath != observation.RelativePath ||
                        lease.ScopeKey != observation.ScopeKey ||
                        lease.RootIdentity != observation.RootIdentity)
                    {
                        throw new InvalidOperationException("An exact losing-version lease changed.");
                    }

                    using var insert = _connection.CreateCommand();
                    insert.Transaction = transaction;
                    insert.CommandText = """
INSERT OR IGNORE INTO upload_queue_version_conflict_winner_observations
(lease_id,operation_id,relative_path,losing_hash,losing_size,losing_object_path,scope_key,root_identity,
 winner_id,winner_version,winner_hash,winner_size,winner_file_identity)
VALUES($lease,$operation,$path,$hash,$size,$object,$scope,$root,$winner,$version,$winnerHash,$winnerSize,$winnerIdentity);
""";
                    BindExpected(insert, lease.Entry);
                    insert.Parameters.AddWithValue("$lease", lease.LeaseId);
                    insert.Parameters.AddWithValue("$scope", observation.ScopeKey);
                    insert.Parameters.AddWithValue("$root", observation.RootIdentity);
                    insert.Parameters.AddWithValue("$winner", observation.WinnerId);
                    insert.Parameters.AddWithValue("$version", observation.WinnerVersion);
                    insert.Parameters.AddWithValue("$winnerHash", observation.WinnerHash);
                    insert.Parameters.AddWithValue("$winnerSize", observation.WinnerSize);
                    insert.Parameters.AddWithValue("$winnerIdentity", observation.WinnerFileIdentity);
                    insert.ExecuteNonQuery();
                }

                // The second check catches a scope or authority change that happened while the
                // rows were being written, before anything is committed.
                ValidateObservationAuthorization(expectedScope, observation.ScopeKey, expectedAuthorization);
                transaction.Commit();
            });
        }
    }

    /// <summary>
    /// Throws rather than returning a flag, so a caller inside a transaction abandons it. The scope
    /// must be complete, current and equal to the stored key, and both the expected and the current
    /// authorization must be allowed and share an epoch.
    /// </summary>
    private static void ValidateObservationAuthorization(
        UploadConflictRecoveryScope expectedScope,
        string storedScopeKey,
        LocalMutationAuthorizationObservation expected)
    {
        if (!expectedScope.IsComplete || expectedScope.StorageKey != storedScopeKey ||
            !UploadOperationConflictRecovery.IsCurrentScope(expectedScope))
        {
            throw new InvalidOperationException("Principal lifetime changed before recording the observation.");
        }

        var current = AgentReaderMode.PeekMutationAuthorization();
        if (!expected.Authorized || !current.Authorized || expected.Epoch != current.Epoch)
        {
            throw new InvalidOperationException("Writing authority changed before recording the observation.");
        }
    }
}
