/*
 * Stores in one SQLite file the local changes seen while sync authorization was withdrawn. The
 * same file also holds a singleton authorization epoch row, rename-source observations, directory
 * retirements, released rename edits and held-removal restore groups. Storage access is serialized
 * on _gate and goes through ReadyConnection, which reopens a connection flagged as stale.
 * Multi-step writes run inside an OwnedTransaction. Each Upsert raises a row's revision, and later
 * clears or restores match on revision and incarnation, so work based on an older read cannot
 * erase newer evidence. When a state write fails, the epoch lives in memory as fallback state
 * until a later read or write flushes it.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace VellaTor.Agent;

internal sealed partial class AuthorizationMutationQuarantineStore : IDisposable
{
    /// <summary>
    /// Path of the SQLite file. It is kept so TryReopen can rebuild the connection and check
    /// whether the sync root disappeared together with the database.
    /// </summary>
    private readonly string _dbPath;
    /// <summary>
    /// Lock for all storage access and in-memory state. A C# lock is reentrant on the same thread,
    /// so helpers such as Get, Upsert and RecordDelete can be called from code that already holds
    /// it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// TryReopen replaces this after a failure, so it is not readonly. Outside schema setup and
    /// validation, reach it through ReadyConnection rather than directly.
    /// </summary>
    private SqliteConnection _connection;
    /// <summary>
    /// Set at the start of every reopen, when a transaction fails to dispose, and when a
    /// non-contention storage error is announced. While it is true, ReadyConnection and the state
    /// writers reopen before use.
    /// </summary>
    private bool _connectionNeedsReopen;
    /// <summary>
    /// Once this is true, ReadyConnection and TryReopen throw ObjectDisposedException instead of
    /// reopening.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// True while the authorization state lives only in _fallbackEpoch and _fallbackUnauthorized
    /// because a durable state write failed. State reads and writes try to flush it first. The
    /// sweep and restore queries return empty or refuse while it is set.
    /// </summary>
    private bool _fallbackStateActive;
    private bool _fallbackUnauthorized;
    private int _fallbackEpoch;
    /// <summary>
    /// Used as a 0/1 flag through Interlocked so the outage notice prints once per outage. A
    /// successful state write or flush resets it to 0. WriteState also reads it to force a rewrite
    /// of an unchanged row.
    /// </summary>
    private int _storageUnavailableAnnounced;
    // The last state this store successfully read or wrote, kept across a storage outage so that
    // seeding the fallback from the current epoch survives a reopen whose state read still fails.
    private bool _lastKnownStateValid;
    private bool _lastKnownUnauthorized;
    private int _lastKnownEpoch;

    // The epoch takes the upper bits, the flags the lower two. 0 means "unknown" and reads as unauthorized.
    private long _watcherAuthorization;

    // Test hooks that inject storage faults.
    internal static Func<Exception> FaultOnStateRead;
    internal static Func<Exception> FaultOnStateWrite;
    internal static Func<Exception> FaultOnObservedMutationWrite;
    internal static Func<string, Exception> FaultOnObservedDeleteWrite;
    // Diagnostics only.
    internal long QueuedUploadRecordAttempts { get; private set; }

    /// <summary>
    /// Path of the last row in the previous full sweep page. Null makes the next sweep start at the
    /// first held delete. It is reset to null once a page comes back shorter than
    /// HeldDirectorySweepBatch.
    /// </summary>
    private string _directorySweepCursor;
    /// <summary>
    /// While at most this many plain deletes are held, sweeps run on every call; above it they are
    /// throttled to HeldDirectorySweepInterval. ResolveHeldRestoreSuccessors also uses this value
    /// as its pass limit.
    /// </summary>
    internal const int HeldDirectorySweepRowCap = 64;
    /// <summary>
    /// Rows read per sweep page. Together with _directorySweepCursor it walks a large hold set in
    /// slices instead of all at once.
    /// </summary>
    internal int HeldDirectorySweepBatch { get; set; } = 1024;
    /// <summary>
    /// MinValue lets the first throttled sweep run at once. The field is only updated when the
    /// throttle applies.
    /// </summary>
    private DateTimeOffset _lastHeldDirectorySweepUtc = DateTimeOffset.MinValue;
    internal static readonly TimeSpan HeldDirectorySweepInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Injectable clock for self-delete windows, the sweep throttle and released-edit freshness.
    /// Restore receipts use HeldRestoreUtcNow instead.
    /// </summary>
    internal Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>
    /// Paging position by group_id for PruneHeldRestoreCompletions. It returns to its initial value
    /// whenever a page yields no candidates, so the next prune starts over.
    /// </summary>
    private string _heldRestoreExpiryCursor = "";

    /// <summary>
    /// Paths observed present again after a hold was recorded. RecordDeleteCore consumes an entry
    /// so a later removal is recorded afresh instead of being folded into the existing delete row.
    /// The set lives only in memory and is empty after a restart.
    /// </summary>
    private readonly HashSet<string> _directoriesSeenPresent = new(StringComparer.Ordinal);

    /// <summary>
    /// Maps a normalized path to the instant after which a reported delete there is no longer
    /// treated as this process's own echo. ExpectSelfDelete fills it and IsSelfDeleteEcho prunes it
    /// lazily.
    /// </summary>
    private readonly Dictionary<string,DateTimeOffset> _expectedSelfDeletes=
        new(StringComparer.Ordinal);

    /// <summary>
    /// Clock for restore receipt publication and retention. Its values are stored as Unix
    /// milliseconds, unlike the round-trip ISO strings used in the mutation table.
    /// </summary>
    internal Func<DateTimeOffset> HeldRestoreUtcNow { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>
    /// Opens or creates the database and applies the schema. If either step fails, the connection
    /// is disposed and the exception rethrown, so no half-open handle survives.
    /// </summary>
    public AuthorizationMutationQuarantineStore(string dbPath)
    {
        _dbPath = dbPath;
        // The directory must exist before ReadWriteCreate can create the file inside it.
        SyncRootGuard.CreateDirectoryForDb(dbPath);
        _connection = CreateConnection();
        try
        {
            _connection.Open();
            ApplySchema();
        }
        catch
        {
            // Pooling is off and nothing else owns this handle, so it is disposed here before the
            // exception leaves.
            _connection.Dispose();
            throw;
        }
    }

    // A recoverable storage failure at startup is reported to `onStorageUnavailable` instead of
    // being thrown; the caller then gets no store.
    internal static AuthorizationMutationQuarantineStore OpenForStartup(
        string dbPath,
        Action<Exception> onStorageUnavailable)
    {
        // Only exception types that IsRecoverableStorageException accepts become a null result;
        // all others propagate. A held-restore schema that does not match throws IOException, so
        // it is reported here rather than thrown.
        try
        {
            return new AuthorizationMutationQuarantineStore(dbPath);
        }
        catch (Exception exception) when (IsRecoverableStorageException(exception))
        {
            onStorageUnavailable(exception);
            return null;
        }
    }

    /// <summary>
    /// Reads through ReadStateSafely, so an unreadable state reports true instead of throwing.
    /// </summary>
    public bool IsUnauthorized
    {
        get
        {
            lock (_gate) return ReadStateSafely().Unauthorized;
        }
    }

    /// <summary>
    /// During an outage this returns the fallback epoch, or 0 when no fallback has been set.
    /// </summary>
    public int CurrentEpoch
    {
        get
        {
            lock (_gate) return ReadStateSafely().Epoch;
        }
    }

    /// <summary>
    /// The returned pair is meant to be handed back later. TryRecordObservedMutation and the
    /// Release methods compare its epoch with the then-current one and do nothing when the epoch
    /// has moved.
    /// </summary>
    public LocalMutationAuthorizationObservation ObserveAuthorization()
    {
        lock (_gate)
        {
            var state = ReadStateSafely();
            return new LocalMutationAuthorizationObservation(state.Epoch, !state.Unauthorized);
        }
    }

    // Best-effort sample of the state ObserveAuthorization() would return, without taking _gate and
    // without a SQLite read. Unknown state reads as unauthorized.
    public LocalMutationAuthorizationObservation PeekAuthorization()
    {
        // Bits: value >> 2 is the epoch, bit 1 marks the state as known, and bit 0 as authorized;
        // only both low bits set reads as authorized. Example: 23 peeks as (5, true), 22 as (5,
        // false), and 0 as (0, false).
        var value = Volatile.Read(ref _watcherAuthorization);
        return new LocalMutationAuthorizationObservation((int)(value >> 2), (value & 3) == 3);
    }

    public bool TryRecordLocalRenameSourceOnce(string relativePath, string observation)
    {
        // Normalizing before taking the lock makes an invalid path throw ArgumentException without
        // opening a transaction.
        var path = Normalize(relativePath);
        lock (_gate)
        {
            // Disposing the owned transaction without Commit rolls it back, so an exception inside
            // RecordLocalRenameSourceOnce leaves no partial rows.
            using var transaction = BeginOwnedTransaction();
            var result=RecordLocalRenameSourceOnce(path,observation,transaction.Transaction);
            transaction.Transaction.Commit();
            return result;
        }
    }

    // A child is recorded only while the directory's own rename-source observation still holds.
    public bool TryRecordLocalDirectoryRenameSourceOnce(
        string oldRoot,
        string newRoot,
        string rootObservation,
        string relativePath,
        string observation)
    {
        // Example: with oldRoot "a", relativePath "a/b.txt" passes the guard, but "ab/c" does not,
        // because the prefix tested is "a/". A rename onto the same root is rejected as well.
        var root=Normalize(oldRoot); var destination=Normalize(newRoot); var path=Normalize(relativePath);
        if(root==destination || !path.StartsWith(root+"/",StringComparison.Ordinal)) return false;
        lock(_gate)
        {
            using var transaction=BeginOwnedTransaction(); using var check=ReadyConnection.CreateCommand();
            check.Transaction=transaction.Transaction;
            // The root's observation must still be live: unreleased, with the same incarnation as
            // the row at the root. That row must be either the original unacknowledged plain
            // delete at the observed revision, or the acknowledged remote-rename-source to newRoot
            // left by MarkLocalRenameAnnounced, whose revision is one higher.
            check.CommandText="""
SELECT 1 FROM local_rename_source_observation o
 JOIN unauthorized_local_mutation m ON m.relative_path=o.relative_path
 WHERE o.observation=$observation AND o.relative_path=$path COLLATE BINARY
   AND o.released=0 AND o.incarnation=m.incarnation
   AND ((m.mutation_kind='delete' AND m.related_path IS NULL AND m.acknowledged_at_utc IS NULL
         AND m.revision=o.revision)
     OR (m.mutation_kind=$kind AND m.related_path=$new COLLATE BINARY AND m.acknowledged_at_utc IS NOT NULL
         AND m.revision=o.revision+1));
""";
            check.Parameters.AddWithValue("$observation",rootObservation); check.Parameters.AddWithValue("$path",root);
            check.Parameters.AddWithValue("$new",destination); check.Parameters.AddWithValue("$kind","remote-rename-source");
            // Returning here skips Commit, so the transaction rolls back with nothing written.
            if(check.ExecuteScalar()==null) return false;
            var result=RecordLocalRenameSourceOnce(path,observation,transaction.Transaction);
            transaction.Transaction.Commit(); return result;
        }
    }

    /// <summary>
    /// The first time an observation key is seen, records a held plain delete at path plus an
    /// observation row tied to that delete's incarnation and revision; a repeated key writes
    /// nothing. Either way, the result says whether an unreleased observation for this exact path
    /// still has a held row there, so a retry reports the same outcome.
    /// </summary>
    private bool RecordLocalRenameSourceOnce(
        string path,
        string observation,
        SqliteTransaction transaction)
    {
        using var command = ReadyConnection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT EXISTS(SELECT 1 FROM local_rename_source_observation WHERE observation=$observation);
""";
        command.Parameters.Add("$observation",SqliteType.Text).Value=observation;
        var existed = Convert.ToInt64(command.ExecuteScalar()) != 0;
        // Bound only now because the EXISTS probe above does not use it. The same command object
        // carries every later statement in this method.
        command.Parameters.Add("$path",SqliteType.Text).Value=path;
        if(!existed)
        {
            // Three statements run in one batch. INSERT OR IGNORE keeps any row already at the
            // path, the observation row is inserted, and at most 128 observations older than 30
            // days are pruned per call.
            command.CommandText = """
INSERT OR IGNORE INTO unauthorized_local_mutation(relative_path,mutation_kind,content_hash,
 size_bytes,last_write_ticks,authorization_epoch,observed_at_utc,related_path,revision,incarnation)
VALUES($path,'delete',NULL,NULL,NULL,
 (SELECT current_epoch FROM authorization_epoch_state WHERE singleton=1),$observed,NULL,1,$incarnation);
INSERT INTO local_rename_source_observation(observation,observed_ticks,relative_path,released,incarnation,revision)
VALUES($observation,$ticks,$path,0,$incarnation,$receiptRevision);
DELETE FROM local_rename_source_observation WHERE observation IN
 (SELECT observation FROM local_rename_source_observation WHERE observed_ticks<$retention LIMIT 128);
""";
            var now=DateTimeOffset.UtcNow;
            command.Parameters.Add("$observed",SqliteType.Text).Value=now.ToString("O");
            command.Parameters.Add("$ticks",SqliteType.Integer).Value=now.UtcTicks;
            // Example: when now is day 40, observations stamped before day 10 fall below
            // $retention and become eligible for pruning.
            command.Parameters.Add("$retention",SqliteType.Integer).Value=(now-TimeSpan.FromDays(30)).UtcTicks;
            // These defaults match the new row the INSERT creates: revision 1 with this
            // incarnation.
            var incarnation=Guid.NewGuid().ToString("N");
            var receiptRevision=1L;
            // When an unacknowledged plain delete of the current epoch is already held at the path
            // while authorized, the observation adopts that row's incarnation and revision. If
            // instead the INSERT is ignored because another row is present, the observation's
            // incarnation matches no row. The incarnation-checked queries in
            // CaseRenameSourcePredicate and MarkLocalRenameAnnounced then never treat it as live.
            using(var read=ReadyConnection.CreateCommand())
            {
                read.Transaction=transaction;
                read.CommandText="""
SELECT m.incarnation,m.revision FROM unauthorized_local_mutation m, authorization_epoch_state s
WHERE s.singleton=1 AND s.unauthorized=0 AND m.relative_path=$path
  AND m.mutation_kind='delete' AND m.related_path IS NULL AND m.authorization_epoch=s.current_epoch
  AND m.acknowledged_at_utc IS NULL;
""";
                read.Parameters.AddWithValue("$path",path);
                using var reader=read.ExecuteReader();
                if(reader.Read())
                {
                    incarnation=reader.GetString(0);
                    receiptRevision=reader.GetInt64(1);
                }
            }
            command.Parameters.Add("$incarnation",SqliteType.Text).Value=incarnation;
            command.Parameters.Add("$receiptRevision",SqliteType.Integer).Value=receiptRevision;
            command.ExecuteNonQuery();
        }
        // The answer is read after the inserts and ignores incarnation. It reports whether an
        // unreleased observation row for this path exists alongside any held row there.
        command.CommandText = """
SELECT EXISTS(SELECT 1 FROM local_rename_source_observation o
 JOIN unauthorized_local_mutation m ON m.relative_path=o.relative_path
 WHERE o.observation=$observation AND o.relative_path=$path COLLATE BINARY AND o.released=0);
""";
        return Convert.ToInt64(command.ExecuteScalar())!=0;
    }

    /// <summary>
    /// Tries the durable write first and advances the epoch in memory only if that fails. Example:
    /// seed (4, false) gives epoch 5 and a transition marked as a change; seed (5, true) keeps 5
    /// and reports no change. checked makes an epoch at int.MaxValue throw OverflowException
    /// instead of wrapping.
    /// </summary>
    public AuthorizationEpochTransition EnterUnauthorized()
    {
        lock (_gate)
        {
            if (TryPersistAuthorizationState(unauthorized: true, out var transition)) return transition;
            var current = FallbackSeed();
            var next = current.Unauthorized ? current.Epoch : checked(current.Epoch + 1);
            ActivateFallbackState(next, unauthorized: true);
            return new AuthorizationEpochTransition(!current.Unauthorized, next);
        }
    }

    /// <summary>
    /// Leaving the unauthorized state never changes the epoch. The transition only reports whether
    /// the state actually flipped.
    /// </summary>
    public AuthorizationEpochTransition RestoreAuthorization()
    {
        lock (_gate)
        {
            if (TryPersistAuthorizationState(unauthorized: false, out var transition)) return transition;
            var current = FallbackSeed();
            ActivateFallbackState(current.Epoch, unauthorized: false);
            return new AuthorizationEpochTransition(current.Unauthorized, current.Epoch);
        }
    }

    /// <summary>
    /// Unlike RestoreAuthorization, a failure here leaves any fallback state untouched instead of
    /// switching to authorized in memory. The caller therefore learns that nothing was persisted.
    /// </summary>
    public bool TryRestoreAuthorizationDurably(out AuthorizationEpochTransition transition)
    {
        lock (_gate) return TryPersistAuthorizationState(unauthorized: false, out transition);
    }

    /// <summary>
    /// Goes through the locked Upsert, which stamps the current epoch and overwrites any existing
    /// row at the path, raising its revision.
    /// </summary>
    public void RecordFile(
        string relativePath,
        string contentHash,
        long sizeBytes,
        long? lastWriteTicks,
        string mutationKind = "content")
    {
        Upsert(relativePath, mutationKind, contentHash, sizeBytes, lastWriteTicks);
    }

    // Do not route this through RecordFile: a queued row has no contents-backed size, last write, or
    // mutation kind of its own, and the quarantined upload already carries the exact bytes that were
    // captured before local authorization ended. Overwriting an existing content/rename quarantine
    // entry for the same path would also destroy the local-only evidence.
    public void RecordQueuedUploads(IReadOnlyList<AuthorizationEpochQuarantinedUpload> uploads)
    {
        // Snapshotting the list first lets an empty input return without taking the lock or
        // opening a transaction.
        var entries = uploads.ToArray();
        if (entries.Length == 0) return;
        lock (_gate)
        {
            // Counted before writing, so ignored duplicates and rolled-back batches still count.
            QueuedUploadRecordAttempts += entries.Length;
            using var transaction = BeginOwnedTransaction();
            var owned = transaction.Transaction;
            using var command = ReadyConnection.CreateCommand();
            command.Transaction = owned;
            // OR IGNORE keeps whatever row already holds the path. Each marker carries the
            // upload's own epoch rather than the current state's, and a new marker starts at
            // revision 1 with its own incarnation.
            command.CommandText = """
INSERT OR IGNORE INTO unauthorized_local_mutation(
  relative_path, mutation_kind, content_hash, size_bytes, last_write_ticks,
  authorization_epoch, observed_at_utc, related_path, revision, incarnation)
VALUES($path, 'queued-upload', $hash, $size, NULL, $epoch, $observed, NULL, 1, $incarnation);
""";
            // The parameters are created once and rebound for each entry, so one command serves
            // the whole batch.
            var path = command.Parameters.Add("$path", SqliteType.Text);
            var hash = command.Parameters.Add("$hash", SqliteType.Text);
            var size = command.Parameters.Add("$size", SqliteType.Integer);
            var epoch = command.Parameters.Add("$epoch", SqliteType.Integer);
            var observed = command.Parameters.Add("$observed", SqliteType.Text);
            var incarnation = command.Parameters.Add("$incarnation", SqliteType.Text);
            foreach (var entry in entries)
            {
                path.Value = Normalize(entry.Entry.RelativePath);
                hash.Value = entry.Entry.ContentHash;
                size.Value = entry.Entry.SizeBytes;
                epoch.Value = entry.AuthorizationEpoch;
                observed.Value = DateTimeOffset.UtcNow.ToString("O");
                incarnation.Value = Guid.NewGuid().ToString("N");
                command.ExecuteNonQuery();
            }
            owned.Commit();
        }
    }

    /// <summary>
    /// Reads through ReadState rather than ReadStateSafely, so a storage failure propagates to the
    /// caller instead of reading as unauthorized.
    /// </summary>
    internal bool IsCurrentEpochDelete(string relativePath, int expectedEpoch)
    {
        lock (_gate)
        {
            var state = ReadState();
            // True only while authorized in exactly the expected epoch and while an unacknowledged
            // plain delete of that epoch is held at the path.
            if (state.Unauthorized || state.Epoch != expectedEpoch) return false;
            using var command = ReadyConnection.CreateCommand();
            command.CommandText = """
SELECT 1 FROM unauthorized_local_mutation WHERE relative_path=$path
 AND mutation_kind='delete' AND related_path IS NULL AND authorization_epoch=$epoch
 AND acknowledged_at_utc IS NULL;
""";
            command.Parameters.AddWithValue("$path", Normalize(relativePath));
            command.Parameters.AddWithValue("$epoch", expectedEpoch);
            return command.ExecuteScalar() != null;
        }
    }

    /// <summary>
    /// The bool result of the two-argument overload is discarded. With pathWasSynced false, a
    /// delete at a rename target drops the target's row instead of keeping a delete there.
    /// </summary>
    public void RecordDelete(string relativePath) =>
        RecordDelete(relativePath, pathWasSynced: false);

    /// <summary>
    /// Calling again for the same path replaces the expiry. Example: with Clock at 10:00 and a
    /// 5-second window, deletes reported until 10:00:05 are candidates for suppression.
    /// </summary>
    internal void ExpectSelfDelete(string relativePath, TimeSpan window)
    {
        lock(_gate) _expectedSelfDeletes[Normalize(relativePath)] = Clock()+window;
    }

    /// <summary>
    /// Called from RecordDeleteCore with _gate held. An expired window is removed only when the
    /// path is looked up again.
    /// </summary>
    private bool IsSelfDeleteEcho(string normalizedPath)
    {
        if(!_expectedSelfDeletes.TryGetValue(normalizedPath,out var expiresAt)) return false;
        if(Clock()>expiresAt) { _expectedSelfDeletes.Remove(normalizedPath); return false; }
        // The window alone is not proof of a self-echo: only a still-held plain delete at the
        // path is suppressed.
        var entry=Get(normalizedPath);
        return entry!=null&&entry.MutationKind=="delete"&&entry.RelatedPath==null;
    }

    // Baselining a restored value makes its own notification an echo.
    internal void NoteHeldRestoreApplied(string relativePath, bool fileExistsNow)
    {
        lock (_gate)
        {
            // Marking the path present lets the next delete there become a new row rather than
            // being folded into the restored hold.
            _directoriesSeenPresent.Add(Normalize(relativePath));
            if (fileExistsNow) return;
            // Restoring a remote rename release keeps that exact rename marker.
            if (Get(relativePath) is {MutationKind:"remote-rename-source",RelatedPath:{} restoredFinal})
            {
                Upsert(relativePath,"remote-rename-source",null,null,null,restoredFinal);
                return;
            }
            // Any other row, or no row at all, becomes a delete recorded as synced. A delete at a
            // rename target therefore keeps its own delete row.
            RecordDelete(relativePath, pathWasSynced: true);
        }
    }

    internal int SeenPresentCountForTests { get { lock (_gate) return _directoriesSeenPresent.Count; } }

    /// <summary>
    /// Retries under the lock. Busy or locked errors (codes 5 and 6) get three attempts, with a
    /// reopen and a 50 ms pause between them. Other recoverable errors get two attempts with a
    /// reopen only. Example: busy three times returns false after the third attempt; an I/O error
    /// twice returns false after the second.
    /// </summary>
    public bool RecordDelete(string relativePath, bool pathWasSynced)
    {
        lock (_gate)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    // The fault hook receives the raw, unnormalized path.
                    var fault = FaultOnObservedDeleteWrite?.Invoke(relativePath);
                    if (fault != null) throw fault;
                    RecordDeleteCore(relativePath, pathWasSynced);
                    return true;
                }
                catch (Exception exception) when (IsRecoverableStorageException(exception))
                {
                    AnnounceStorageUnavailable(
                        StorageFailureStage.ObservedDeleteWrite,
                        exception);
                    if (attempt >= (IsTransientContentionException(exception) ? 2 : 1)) return false;
                    TryReopen();
                    if (IsTransientContentionException(exception)) Thread.Sleep(50);
                }
            }
        }
    }

    /// <summary>
    /// Builds or keeps the delete hold at one path inside one transaction. The steps run in this
    /// order: self-echo check, existing rename-source row check, same-epoch replay check,
    /// rename-target collapse, and finally a plain delete Upsert.
    /// </summary>
    private void RecordDeleteCore(string relativePath, bool pathWasSynced)
    {
        var normalizedPath=Normalize(relativePath);
        // Runs before any transaction is opened, so a suppressed echo writes nothing at all.
        if(IsSelfDeleteEcho(normalizedPath)) return;
        using var transaction = BeginOwnedTransaction();
        var owned = transaction.Transaction;
        var normalized = Normalize(relativePath);
        using (var counterpart = ReadyConnection.CreateCommand())
        {
            counterpart.Transaction = owned;
            // A rename-source-delete row already records the removal of this old name. Writing a
            // plain delete over it would lose the rename edge and clear its removal request.
            counterpart.CommandText = """
SELECT 1 FROM unauthorized_local_mutation
WHERE relative_path = $path AND mutation_kind = 'rename-source-delete' AND related_path IS NOT NULL;
""";
            counterpart.Parameters.AddWithValue("$path", normalized);
            if (counterpart.ExecuteScalar() != null) { owned.Commit(); return; }
        }
        // Read inside the same transaction, so the epoch stamped on the row matches the state the
        // collapse decisions saw.
        var epoch = ReadState(owned).Epoch;
        // Remove both tests and consumes the mark, so one sighting of presence permits exactly one
        // fresh delete row.
        var seenPresent = _directoriesSeenPresent.Remove(normalized);
        var priorHold=ReadRestoreHold(owned,normalized);
        // Replaying a removal already held in this epoch, with no presence seen since, keeps the
        // existing row rather than creating a second restore fence.
        if(priorHold is {MutationKind:"delete",RelatedPath:null}
           && priorHold.AuthorizationEpoch==epoch && !seenPresent)
        {
            // Leaving the row unchanged keeps its revision, so the update trigger does not retire
            // restore groups anchored to it.
            owned.Commit();
            return;
        }
        // A delete at a path that another path was renamed to is half of a rename; the source's
        // own row already stands for it.
        if (!TryCollapseDeleteOfRenameTarget(owned, normalized, epoch, pathWasSynced))
        {
            Upsert(
                owned,
                normalized,
                "delete",
                contentHash: null,
                sizeBytes: null,
                lastWriteTicks: null,
                authorizationEpoch: epoch);
        }
        owned.Commit();
    }

    /// <summary>
    /// Records a content hold that carries the hash and the rename destination, unless another kind
    /// of row already holds the source. A blank hash returns false and writes nothing. A storage
    /// failure is announced and also returns false.
    /// </summary>
    public bool TryRecordRemoteRenameEdit(string source, string destination, string currentHash)
    {
        if(string.IsNullOrWhiteSpace(currentHash)) return false;
        try {
        lock(_gate)
        {
            var normalized=Get(source);
            // A held local change of another kind takes precedence. Returning true tells the
            // caller the edit is accounted for.
            if(normalized!=null && normalized.MutationKind!="remote-rename-source") return true;
            // Stored as kind "content" with the destination as related path.
            // ReleaseHeldContentForShare reads exactly this shape when it records a released edge.
            Upsert(source,"content",currentHash,null,null,Normalize(destination));
            return true;
        }} catch(Exception e) when(IsRecoverableStorageException(e))
            { AnnounceStorageUnavailable(StorageFailureStage.RemoteRenameSource, e); return false; }
    }

    public bool RecordRemoteRenameSource(string oldRelativePath, string newRelativePath) =>
        RecordRemoteRenameSource(oldRelativePath,newRelativePath,false);

    // A failed marker store returns false so the caller can defer and retry this record.
    public bool RecordRemoteRenameSource(string oldRelativePath,string newRelativePath,bool preserveExisting)
    {
        try {
        lock(_gate)
        {
            // With preserveExisting, an already held old name keeps its existing row.
            if(preserveExisting&&Get(oldRelativePath)!=null) return true;
            // Upsert keeps an existing acknowledgment only if the row was already a
            // remote-rename-source. AcknowledgeUnsharedRemoval then stamps it, so the marker acts
            // as a fence that ListActionable does not list. The two steps commit separately.
            Upsert(oldRelativePath,"remote-rename-source",null,null,null,Normalize(newRelativePath));
            AcknowledgeUnsharedRemoval(oldRelativePath);
            return true;
        }} catch(Exception e) when(IsRecoverableStorageException(e))
            { AnnounceStorageUnavailable(StorageFailureStage.RemoteRenameSource, e); return false; }
    }

    /// <summary>
    /// Handles one report of a removed or renamed remote directory. A first report for an empty
    /// source records an acknowledged remote-rename-source marker and returns it in hold. A report
    /// for a present, non-empty source drops a marker that names the same destination. Returns
    /// false only on a recoverable storage failure.
    /// </summary>
    public bool TryBeginRemoteDirectoryRetirement(string source, string destination, string observation,
        bool emptySource, out bool firstObservation, out AuthorizationQuarantineEntry hold,
        bool sourceAbsent = false)
    {
        firstObservation=false; hold=null;
        try {
        lock(_gate)
        {
            source=Normalize(source); destination=Normalize(destination);
            using var transaction=BeginOwnedTransaction();
            var owned=transaction.Transaction;
            using(var command=ReadyConnection.CreateCommand())
            {
                command.Transaction=owned;
                command.CommandText = """
INSERT OR IGNORE INTO remote_directory_retirement(relative_path, observation, destination)
VALUES($path, $observation, $destination);
""";
                command.Parameters.AddWithValue("$path", source);
                command.Parameters.AddWithValue("$observation", observation);
                command.Parameters.AddWithValue("$destination", destination);
                // Short-circuit: the retirement row is inserted only for an empty or absent
                // source, and firstReport is true only when that (path, observation) pair was new.
                // Example: of two reports with observation "o1", only the first is a first report.
                var firstReport=(emptySource||sourceAbsent)&&command.ExecuteNonQuery()!=0;
                AuthorizationQuarantineEntry current;
                using(var read=ReadyConnection.CreateCommand())
                {
                    read.Transaction=owned;
                    read.CommandText="""
SELECT relative_path, mutation_kind, content_hash, size_bytes, last_write_ticks,
       authorization_epoch, observed_at_utc, related_path, revision, incarnation
FROM unauthorized_local_mutation WHERE relative_path = $path;
""";
                    read.Parameters.AddWithValue("$path",source);
                    using var reader=read.ExecuteReader();
                    // Read inside the transaction before any change, so the decisions below see
                    // the row as it stood.
                    current=reader.Read()?ReadEntry(reader):null;
                }
                // The first report of an empty source records one acknowledged marker naming the destination.
                if(firstReport&&emptySource)
                {
                    // Any other kind of hold at the source is left untouched, and hold stays null.
                    if(current==null || current.MutationKind=="remote-rename-source")
                    {
                        // Upsert raises an existing marker's revision. The UPDATE then sets
                        // acknowledged_at_utc equal to observed_at_utc, and the re-read row is
                        // what ReleaseRemoteDirectoryRetirement must later match.
                        Upsert(owned,source,"remote-rename-source",null,null,null,ReadState(owned).Epoch,destination);
                        using var initial = ReadyConnection.CreateCommand(); initial.Transaction=owned;
                        initial.CommandText="""
UPDATE unauthorized_local_mutation SET acknowledged_at_utc = observed_at_utc WHERE relative_path = $path;
SELECT relative_path, mutation_kind, content_hash, size_bytes, last_write_ticks,
       authorization_epoch, observed_at_utc, related_path, revision, incarnation
FROM unauthorized_local_mutation WHERE relative_path = $path;
""";
                        initial.Parameters.AddWithValue("$path",source);
                        using var reader=initial.ExecuteReader(); if(reader.Read()) hold=ReadEntry(reader);
                    }
                }
                // A non-empty, present source drops a marker that names the same destination.
                if(!emptySource&&!sourceAbsent&&current?.MutationKind=="remote-rename-source"
                   &&current.RelatedPath==destination)
                {
                    using var delete=ReadyConnection.CreateCommand(); delete.Transaction=owned;
                    delete.CommandText="DELETE FROM unauthorized_local_mutation WHERE relative_path = $path;";
                    delete.Parameters.AddWithValue("$path",source); delete.ExecuteNonQuery();
                }
                owned.Commit();
                // Set only after Commit, so an exception cannot report a first observation whose
                // write was rolled back.
                firstObservation=firstReport;
            }
            return true;
        }} catch(Exception e) when(IsRecoverableStorageException(e))
            { hold=null; AnnounceStorageUnavailable(StorageFailureStage.RemoteDirectoryRetirement, e); return false; }
    }

    /// <summary>
    /// Deletes the marker only if it is still exactly the row handed out as hold: same path, kind,
    /// revision, observed time and destination. A row that changed since is left in place. True
    /// means the statement ran, not that a row was deleted.
    /// </summary>
    public bool ReleaseRemoteDirectoryRetirement(AuthorizationQuarantineEntry expected)
    {
        try {
        lock(_gate)
        {
            using var command=ReadyConnection.CreateCommand();
            command.CommandText="""
DELETE FROM unauthorized_local_mutation
WHERE relative_path = $path AND mutation_kind = $kind AND revision = $revision
  AND observed_at_utc = $observed AND related_path = $destination;
""";
            command.Parameters.AddWithValue("$path",expected.RelativePath);
            command.Parameters.AddWithValue("$kind","remote-rename-source");
            command.Parameters.AddWithValue("$revision",expected.Revision);
            // Relies on the round-trip "O" format reproducing the stored text. The value was
            // written with ToString("O") and parsed back by ReadEntry.
            command.Parameters.AddWithValue("$observed",expected.ObservedAtUtc.ToString("O"));
            command.Parameters.AddWithValue("$destination",expected.RelatedPath??"");
            command.ExecuteNonQuery(); return true;
        }} catch(Exception e) when(IsRecoverableStorageException(e))
            { AnnounceStorageUnavailable(StorageFailureStage.ReleaseRemoteDirectoryRetirement, e); return false; }
    }

    /// <summary>
    /// Fire-and-forget form: the caller cannot tell whether the mutation was recorded.
    /// </summary>
    public void RecordObservedMutation(
        string relativePath,
        string mutationKind,
        LocalMutationAuthorizationObservation observation) =>
        TryRecordObservedMutation(relativePath, mutationKind, observation);

    // Returning false lets the caller leave the observation pending rather than discarding the only
    // evidence that content changed while sync authority was unavailable.
    public bool TryRecordObservedMutation(
        string relativePath,
        string mutationKind,
        LocalMutationAuthorizationObservation observation,
        Func<string, bool> hasSharedCopy = null)
    {
        // An authorized observation needs no hold, so it reports success without touching storage.
        if (observation.Authorized) return true;
        lock (_gate)
        {
            // Makes three attempts, reopening the connection and sleeping 50 ms between them. A
            // state mismatch returns false at once and is not retried.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    var fault = FaultOnObservedMutationWrite?.Invoke();
                    if (fault != null) throw fault;
                    using var transaction = BeginOwnedTransaction();
                    var owned = transaction.Transaction;
                    var state = ReadState(owned);
                    // Do not write a row into a newly-created epoch: RestoreAuthorization cannot
                    // erase it, and the next unauthorized window would mislabel it as a local mutation.
                    if (!state.Unauthorized || state.Epoch != observation.Epoch)
                    {
                        owned.Commit();
                        return false;
                    }
                    // A watcher create at a path that already has a shared copy is really an edit
                    // of that copy, so it is held as an update.
                    if (mutationKind == "watcher-create" && hasSharedCopy != null && hasSharedCopy(relativePath))
                        mutationKind = "watcher-update";
                    var watcherUpdate = mutationKind == "watcher-update";
                    var prior = watcherUpdate
                        ? ReadRestoreHold(owned, Normalize(relativePath))
                        : null;
                    // Example: a "create" row in epoch 7 followed by a watcher-update in epoch 7,
                    // for a path with no shared copy, keeps kind "create", so the path still reads
                    // as new. The row is still re-upserted, which raises its revision.
                    if (watcherUpdate
                        && prior is { MutationKind: "create" or "watcher-create", RelatedPath: null }
                        && prior.AuthorizationEpoch == observation.Epoch
                        && (hasSharedCopy == null || !hasSharedCopy(relativePath)))
                        mutationKind = prior.MutationKind;
                    // A DELETE event at a path that another path was renamed to is half of a rename,
                    // and that rename's own row already stands for it.
                    if (mutationKind != "delete"
                        || !TryCollapseDeleteOfRenameTarget(owned, Normalize(relativePath), observation.Epoch, pathWasSynced: false))
                    {
                        Upsert(
                            owned,
                            Normalize(relativePath),
                            mutationKind,
                            contentHash: null,
                            sizeBytes: null,
                            lastWriteTicks: null,
                            authorizationEpoch: observation.Epoch);
                    }
                    owned.Commit();
                    return true;
                }
                catch (Exception exception) when (IsRecoverableStorageException(exception))
                {
                    AnnounceStorageUnavailable(
                        StorageFailureStage.ObservedMutationWrite,
                        exception);
                    if (attempt < 2)
                    {
                        TryReopen();
                        Thread.Sleep(50);
                    }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Uses the same authorization gate and retry loop as TryRecordObservedMutation, but records a
    /// rename. When the old name was itself a rename target or a new file, the chain is collapsed.
    /// Otherwise it writes a rename-source-delete at the old name and a rename-target at the new
    /// one, each pointing at the other. No content details are recorded.
    /// </summary>
    public bool TryRecordObservedRename(
        string oldRelativePath,
        string newRelativePath,
        LocalMutationAuthorizationObservation observation)
    {
        if (observation.Authorized) return true;
        lock (_gate)
        {
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    var fault = FaultOnObservedMutationWrite?.Invoke();
                    if (fault != null) throw fault;
                    using var transaction = BeginOwnedTransaction();
                    var owned = transaction.Transaction;
                    var state = ReadState(owned);
                    if (!state.Unauthorized || state.Epoch != observation.Epoch)
                    {
                        owned.Commit();
                        return false;
                    }
                    var oldPath = Normalize(oldRelativePath);
                    var newPath = Normalize(newRelativePath);
                    if (!TryCollapseRenameChain(owned, oldPath, newPath, null, null, null, observation.Epoch, oldPathWasSynced: false))
                    {
                        Upsert(owned, oldPath, "rename-source-delete", null, null, null, observation.Epoch, newPath);
                        Upsert(owned, newPath, "rename-target", null, null, null, observation.Epoch, oldPath);
                    }
                    owned.Commit();
                    return true;
                }
                catch (Exception exception) when (IsRecoverableStorageException(exception))
                {
                    AnnounceStorageUnavailable(
                        StorageFailureStage.ObservedRenameWrite,
                        exception);
                    if (attempt < 2)
                    {
                        TryReopen();
                        Thread.Sleep(50);
                    }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Records a rename together with the target's content details. Unlike TryRecordObservedRename,
    /// it neither checks authorization nor retries: the current epoch is stamped and storage errors
    /// propagate.
    /// </summary>
    public void RecordRename(
        string oldRelativePath,
        string newRelativePath,
        string contentHash,
        long sizeBytes,
        long? lastWriteTicks,
        bool oldPathWasSynced = false)
    {
        lock(_gate)
        {
        using var transaction = BeginOwnedTransaction();
        var owned = transaction.Transaction;
        var epoch = ReadState(owned).Epoch;
        var oldPath=Normalize(oldRelativePath); var newPath=Normalize(newRelativePath);
        if(!TryCollapseRenameChain(owned,oldPath,newPath,contentHash,sizeBytes,lastWriteTicks,epoch,oldPathWasSynced))
        {
            Upsert(owned, oldPath, "rename-source-delete", contentHash: null, sizeBytes: null,
                lastWriteTicks: null, authorizationEpoch: epoch, relatedPath: newPath);
            Upsert(owned, newPath, "rename-target", contentHash, sizeBytes, lastWriteTicks,
                epoch, oldPath);
        }
        owned.Commit();
        }
    }

    // A delete at a rename target turns its rename sources into plain deletes. The target itself
    // keeps a delete row only when it was synced before; otherwise its row is dropped.
    private bool TryCollapseDeleteOfRenameTarget(
        SqliteTransaction transaction,
        string path,
        int epoch,
        bool pathWasSynced)
    {
        var sources = new List<string>();
        using var search = ReadyConnection.CreateCommand();
        search.Transaction = transaction;
        // ORDER BY keeps the rewrite order deterministic when several sources point at the same
        // path.
        search.CommandText = """
SELECT s.relative_path
FROM unauthorized_local_mutation AS b
JOIN unauthorized_local_mutation AS s
  ON s.related_path = b.relative_path AND s.mutation_kind = 'rename-source-delete'
WHERE b.relative_path = $path
  AND b.mutation_kind IN ('rename-target', 'update', 'content', 'create', 'watcher-create')
ORDER BY s.relative_path;
""";
        search.Parameters.AddWithValue("$path", path);
        using (var reader = search.ExecuteReader())
            while (reader.Read()) sources.Add(reader.GetString(0));
        if (sources.Count == 0 || sources.Contains(path, StringComparer.Ordinal)) return false;
        if (pathWasSynced)
        {
            Upsert(transaction, path, "delete", contentHash: null, sizeBytes: null,
                lastWriteTicks: null, authorizationEpoch: epoch);
        }
        else
        {
            using var delete = ReadyConnection.CreateCommand();
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM unauthorized_local_mutation WHERE relative_path = $path;";
            delete.Parameters.AddWithValue("$path", path);
            delete.ExecuteNonQuery();
        }
        foreach (var source in sources)
            Upsert(transaction, source, "delete", contentHash: null, sizeBytes: null,
                lastWriteTicks: null, authorizationEpoch: epoch);
        return true;
    }

    /// <summary>
    /// Folds a rename of a path that was itself reached by renames. created records the kind held
    /// at oldPath, which is the same on every joined row. Example: after a→b then b→c with b never
    /// synced, b's row goes, a becomes rename-source-delete→c, and c becomes a rename-target
    /// related to a. If b was synced, b is held again as rename-source-delete→c.
    /// </summary>
    private bool TryCollapseRenameChain(
        SqliteTransaction transaction,
        string oldPath,
        string newPath,
        string contentHash,
        long? sizeBytes,
        long? lastWriteTicks,
        int epoch,
        bool oldPathWasSynced)
    {
        var sources = new List<string>();
        string created = null;
        using (var search = ReadyConnection.CreateCommand())
        {
            search.Transaction = transaction;
            search.CommandText = """
SELECT s.relative_path, b.mutation_kind
FROM unauthorized_local_mutation AS b
JOIN unauthorized_local_mutation AS s
  ON s.related_path = b.relative_path AND s.mutation_kind = 'rename-source-delete'
WHERE b.relative_path = $old
  AND b.mutation_kind IN ('rename-target', 'update', 'content', 'create', 'watcher-create')
ORDER BY s.relative_path;
""";
            search.Parameters.AddWithValue("$old", oldPath);
            using var reader = search.ExecuteReader();
            while (reader.Read())
            {
                sources.Add(reader.GetString(0));
                created = reader.GetString(1);
            }
        }
        // No source points at oldPath, so the caller writes the plain two-row rename instead.
        if (sources.Count == 0 || sources.Contains(oldPath, StringComparer.Ordinal)) return false;
        // The intermediate row is removed first; the branches below rewrite whatever should
        // remain.
        using (var delete = ReadyConnection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM unauthorized_local_mutation WHERE relative_path = $old;";
            delete.Parameters.AddWithValue("$old", oldPath);
            delete.ExecuteNonQuery();
        }
        if (oldPathWasSynced)
        {
            // A synced intermediate name is held again, and every source now names the final target.
            foreach (var source in sources.Where(source =>
                !string.Equals(source, newPath, StringComparison.Ordinal)))
            {
                Upsert(
                    transaction,
                    source,
                    "rename-source-delete",
                    contentHash: null,
                    sizeBytes: null,
                    lastWriteTicks: null,
                    authorizationEpoch: epoch,
                    relatedPath: newPath);
            }
            Upsert(
                transaction,
                oldPath,
                "rename-source-delete",
                contentHash: null,
                sizeBytes: null,
                lastWriteTicks: null,
                authorizationEpoch: epoch,
                relatedPath: newPath);
            // The new target points back at the synced intermediate name, the nearest held name it
            // came from.
            Upsert(
                transaction,
                newPath,
                "rename-target",
                contentHash,
                sizeBytes,
                lastWriteTicks,
                epoch,
                relatedPath: oldPath);
        }
        else
        {
            // A never-synced intermediate name is dropped; the remaining sources name the final target.
            var keptSources = sources
                .Where(source => !string.Equals(source, newPath, StringComparison.Ordinal))
                .ToArray();
            foreach (var source in keptSources)
            {
                Upsert(
                    transaction,
                    source,
                    "rename-source-delete",
                    contentHash: null,
                    sizeBytes: null,
                    lastWriteTicks: null,
                    authorizationEpoch: epoch,
                    relatedPath: newPath);
            }
            // Example: a→b then b→a leaves no kept source. If b held an edit, a is stored as an
            // update with the new content details. Otherwise a's own rename row is deleted and
            // nothing remains held at a.
            if (keptSources.Length == 0)
            {
                // Renamed back onto its only source: an edit keeps its content promise as an
                // update, anything else leaves nothing held at the destination.
                if (created == "update" || created == "content")
                    Upsert(transaction, newPath, "update", contentHash, sizeBytes, lastWriteTicks, epoch);
                else
                {
                    using var delete = ReadyConnection.CreateCommand();
                    delete.Transaction = transaction;
                    delete.CommandText = "DELETE FROM unauthorized_local_mutation WHERE relative_path = $path;";
                    delete.Parameters.AddWithValue("$path", newPath);
                    delete.ExecuteNonQuery();
                }
            }
            else
                Upsert(
                    transaction,
                    newPath,
                    created == "update" || created == "content" ? "update" : "rename-target",
                    contentHash,
                    sizeBytes,
                    lastWriteTicks,
                    epoch,
                    relatedPath: created == "update" || created == "content" ? null : keptSources[0]);
        }
        return true;
    }

    /// <summary>
    /// Any row counts, including acknowledged fences and queued-upload markers.
    /// </summary>
    public bool IsQuarantined(string relativePath)
    {
        lock (_gate)
        {
            using var command = ReadyConnection.CreateCommand();
            command.CommandText = """
SELECT 1 FROM unauthorized_local_mutation WHERE relative_path = $path LIMIT 1;
""";
            command.Parameters.AddWithValue("$path", Normalize(relativePath));
            return command.ExecuteScalar() != null;
        }
    }

    /// <summary>
    /// Returns the row at the normalized path whatever its kind or acknowledgment, or null when
    /// none exists.
    /// </summary>
    public AuthorizationQuarantineEntry Get(string relativePath)
    {
        lock (_gate)
        {
            using var command = ReadyConnection.CreateCommand();
            command.CommandText = """
SELECT relative_path, mutation_kind, content_hash, size_bytes, last_write_ticks,
       authorization_epoch, observed_at_utc, related_path, revision, incarnation
FROM unauthorized_local_mutation
WHERE relative_path = $path;
""";
            command.Parameters.AddWithValue("$path", Normalize(relativePath));
            using var reader = command.ExecuteReader();
            return reader.Read() ? ReadEntry(reader) : null;
        }
    }

    /// <summary>
    /// Returns every row, including acknowledged and queued-upload rows, in path order.
    /// </summary>
    public IReadOnlyList<AuthorizationQuarantineEntry> List()
    {
        lock (_gate)
        {
            using var command = ReadyConnection.CreateCommand();
            command.CommandText = """
SELECT relative_path, mutation_kind, content_hash, size_bytes, last_write_ticks,
       authorization_epoch, observed_at_utc, related_path, revision, incarnation
FROM unauthorized_local_mutation
ORDER BY relative_path;
""";
            using var reader = command.ExecuteReader();
            var entries = new List<AuthorizationQuarantineEntry>();
            while (reader.Read())
                entries.Add(ReadEntry(reader));
            return entries;
        }
    }

    // A rename's old name is listed on its own only while no unacknowledged, non-removal change is
    // held at its target; otherwise the target's row stands for it.
    public IReadOnlyList<AuthorizationQuarantineEntry> ListActionable()
    {
        // Example: with a rename-source-delete at "a" pointing at "b" and an unacknowledged
        // rename-target at "b", only "b" is listed. Once b is released or becomes a delete, "a" is
        // listed on its own.
        lock (_gate)
        {
            using var command = ReadyConnection.CreateCommand();
            // An acknowledged entry is kept as the restore fence, so it must not keep the row visible.
            command.CommandText = """
SELECT relative_path, mutation_kind, content_hash, size_bytes, last_write_ticks,
       authorization_epoch, observed_at_utc, related_path, revision, incarnation
FROM unauthorized_local_mutation AS m
WHERE m.acknowledged_at_utc IS NULL
  AND (m.mutation_kind <> 'rename-source-delete'
       -- A rename's old name is represented by its target's row while that row is held. Once the
       -- target is released (re-saved, shared) the old name's removal is still held and is listed
       -- on its own, so it never sits invisible (REV4-A-02).
       -- A pre-related_path row (NULL) cannot be matched to its target and stays as it was.
       -- REV6-A-01: only an unacknowledged change at the target stands for it; an acknowledged
       -- or removal row there (a pre-fix chain A -> B -> C) must not hide the old name forever.
       OR (m.related_path IS NOT NULL AND NOT EXISTS (
           SELECT 1 FROM unauthorized_local_mutation AS target
           WHERE target.relative_path = m.related_path
             AND target.acknowledged_at_utc IS NULL
             AND target.mutation_kind NOT IN ('rename-source-delete', 'delete'))))
ORDER BY relative_path;
""";
            using var reader = command.ExecuteReader();
            var entries = new List<AuthorizationQuarantineEntry>();
            while (reader.Read())
                entries.Add(ReadEntry(reader));
            return entries;
        }
    }

    // target -> the first held name whose rename-source-delete row names it as its new location.
    public IReadOnlyDictionary<string,string> RenameSourcesByTarget()
    {
        lock (_gate)
        {
            using var command = ReadyConnection.CreateCommand();
            command.CommandText = """
SELECT relative_path, related_path FROM unauthorized_local_mutation
WHERE mutation_kind = 'rename-source-delete' AND related_path IS NOT NULL
  AND acknowledged_at_utc IS NULL
ORDER BY relative_path;
""";
            using var reader = command.ExecuteReader();
            var map = new Dictionary<string,string>(StringComparer.Ordinal);
            while (reader.Read()) map.TryAdd(reader.GetString(1), reader.GetString(0));
            return map;
        }
    }

    // Every unacknowledged held name whose rename edge names the target.
    public IReadOnlyList<string> RenameSourcesOf(string target)
    {
        lock (_gate)
        {
            using var command = ReadyConnection.CreateCommand();
            command.CommandText = """
SELECT relative_path FROM unauthorized_local_mutation
WHERE mutation_kind = 'rename-source-delete' AND related_path = $target AND acknowledged_at_utc IS NULL
ORDER BY relative_path;
""";
            command.Parameters.AddWithValue("$target", Normalize(target));
            using var reader = command.ExecuteReader();
            var paths = new List<string>();
            while (reader.Read()) paths.Add(reader.GetString(0));
            return paths;
        }
    }

    // The user's choice to remove the held old name as well. Returns false when the row no longer
    // names that target, so the choice is re-offered against what is actually held.
    public bool RequestOldNameRemoval(string oldRelativePath, string newRelativePath)
    {
        // COALESCE keeps the first request time when the request is repeated. The attempt counters
        // and any kept reason start over.
        lock (_gate)
        {
            using var command = ReadyConnection.CreateCommand();
            command.CommandText = """
UPDATE unauthorized_local_mutation
SET old_name_removal_attempts = 0,
    old_name_removal_tries = 0,
    old_name_removal_next_try_utc = NULL,
    old_name_removal_requested_at_utc = COALESCE(old_name_removal_requested_at_utc, $now),
    old_name_kept_reason = NULL
WHERE relative_path = $path AND mutation_kind = 'rename-source-delete' AND related_path = $related;
""";
            command.Parameters.AddWithValue("$path",Normalize(oldRelativePath));
            command.Parameters.AddWithValue("$related",Normalize(newRelativePath));
            command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            return command.ExecuteNonQuery() > 0;
        }
    }

    /// <summary>
    /// Clears only the request. The attempt and try counters stay until the next
    /// RequestOldNameRemoval or KeepOldName resets them. A row of any kind with an active request
    /// qualifies.
    /// </summary>
    public bool CancelOldNameRemovalRequest(string oldRelativePath)
    {
        lock (_gate)
        {
            using var command = ReadyConnection.CreateCommand();
            command.CommandText = """
UPDATE unauthorized_local_mutation SET old_name_removal_requested_at_utc = NULL
WHERE relative_path = $path AND old_name_removal_requested_at_utc IS NOT NULL;
""";
            command.Parameters.AddWithValue("$path",Normalize(oldRelativePath));
            return command.ExecuteNonQuery() > 0;
        }
    }

    /// <summary>
    /// Ends the request and records why the old name stays. OldNamesKept reports the reason until
    /// the row is acknowledged or an Upsert for a different rename clears it.
    /// </summary>
    public bool KeepOldName(string oldRelativePath, string reason)
    {
        lock (_gate)
        {
            using var command = ReadyConnection.CreateCommand();
            command.CommandText = """
UPDATE unauthorized_local_mutation
SET old_name_removal_requested_at_utc = NULL, old_name_removal_attempts = 0, old_name_removal_tries = 0,
    old_name_removal_next_try_utc = NULL, old_name_kept_reason = $reason
WHERE relative_path = $path AND mutation_kind = 'rename-source-delete';
""";
            command.Parameters.AddWithValue("$path",Normalize(oldRelativePath));
            command.Parameters.AddWithValue("$reason",reason);
            return command.ExecuteNonQuery() > 0;
        }
    }

    // The next attempt happens no sooner than next_try_utc, stored as UTC so the round-tripped
    // string is never misread as local time. Only a pass that counts as an online attempt raises
    // the attempt count; every pass raises the try count.
    public bool DeferOldNameRemoval(string oldRelativePath, DateTimeOffset nextTryUtc,
        bool countsAsOnlineAttempt = true)
    {
        // Rows without an active request are not touched, so a deferral after cancellation returns
        // false. Example: countsAsOnlineAttempt false adds 0 to attempts and 1 to tries.
        lock (_gate)
        {
            using var command = ReadyConnection.CreateCommand();
            command.CommandText = """
UPDATE unauthorized_local_mutation
SET old_name_removal_attempts = old_name_removal_attempts + $count,
    old_name_removal_tries = old_name_removal_tries + 1,
    old_name_removal_next_try_utc = $next
WHERE relative_path = $path AND old_name_removal_requested_at_utc IS NOT NULL;
""";
            command.Parameters.AddWithValue("$path",Normalize(oldRelativePath));
            command.Parameters.AddWithValue("$next",nextTryUtc.ToUniversalTime().ToString("O"));
            command.Parameters.AddWithValue("$count",countsAsOnlineAttempt ? 1 : 0);
            return command.ExecuteNonQuery() > 0;
        }
    }

    // The attempt count is returned with the row so the sweep can report how many passes a removal
    // that had to wait actually made.
    public IReadOnlyList<(AuthorizationQuarantineEntry Entry, DateTimeOffset NextTryUtc, int Attempts, int Tries)> ListDueOldNameRemovals(DateTimeOffset nowUtc)
    {
        // ReadEntry reads only the first ten columns, so the four removal columns that follow are
        // read by index afterwards.
        lock(_gate)
        {
            using var command=ReadyConnection.CreateCommand();
            command.CommandText="""
SELECT relative_path, mutation_kind, content_hash, size_bytes, last_write_ticks,
       authorization_epoch, observed_at_utc, related_path, revision, incarnation,
       old_name_removal_requested_at_utc, old_name_removal_attempts, old_name_removal_next_try_utc,
       old_name_removal_tries
FROM unauthorized_local_mutation
WHERE mutation_kind = 'rename-source-delete' AND related_path IS NOT NULL
  AND old_name_removal_requested_at_utc IS NOT NULL
  AND acknowledged_at_utc IS NULL
-- REV9-A-04: least recently tried first (never-tried rows lead), so a row that keeps failing and ends
-- a pass early never starves the rows behind it. Next-try values are UTC round-trip strings.
ORDER BY old_name_removal_next_try_utc IS NOT NULL, old_name_removal_next_try_utc, relative_path;
""";
            using var reader = command.ExecuteReader();
            var rows = new List<(AuthorizationQuarantineEntry, DateTimeOffset, int, int)>();
            // A row is due when its next-try time is unset, unparseable, or not later than nowUtc.
            // Only a parsed future time skips it.
            while(reader.Read())
            {
                // Parsed round-trip so a UTC value is never shifted by the local offset.
                if(!reader.IsDBNull(12) && DateTimeOffset.TryParse(reader.GetString(12),
                       CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out var nextTry) && nextTry>nowUtc)
                    continue;
                var nextTryUtc = DateTimeOffset.TryParse(reader.GetString(10),
                    CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed) ? parsed : nowUtc;
                rows.Add((ReadEntry(reader), nextTryUtc, reader.GetInt32(11), reader.GetInt32(13)));
            }
            return rows;
        }
    }

    // Every held old name the user had offered for removal, and why it ended up staying.
    public IReadOnlyDictionary<string,string> OldNamesKept()
    {
        lock(_gate)
        {
            using var command=ReadyConnection.CreateCommand();
            command.CommandText = """
SELECT relative_path, old_name_kept_reason FROM unauthorized_local_mutation
WHERE mutation_kind IN ('rename-source-delete', 'remote-rename-source') AND related_path IS NOT NULL
  AND old_name_kept_reason IS NOT NULL AND acknowledged_at_utc IS NULL
ORDER BY relative_path;
""";
            using var reader=command.ExecuteReader();
            var kept = new Dictionary<string, string>(StringComparer.Ordinal);
            while(reader.Read()) kept[reader.GetString(0)]=reader.GetString(1);
            return kept;
        }
    }

    // Every name the user has asked to be removed as well.
    public IReadOnlyList<AuthorizationQuarantineEntry> ListRequestedOldNameRemovals()
    {
        // Unlike ListDueOldNameRemovals, this ignores next-try times and returns every active
        // request.
        lock(_gate)
        {
            using var command=ReadyConnection.CreateCommand();
            command.CommandText = """
SELECT relative_path, mutation_kind, content_hash, size_bytes, last_write_ticks,
       authorization_epoch, observed_at_utc, related_path, revision, incarnation
FROM unauthorized_local_mutation
WHERE mutation_kind = 'rename-source-delete' AND related_path IS NOT NULL
  AND old_name_removal_requested_at_utc IS NOT NULL
  -- REV6-U-03: an old name marked as reviewed stays on the other devices.
  AND acknowledged_at_utc IS NULL
ORDER BY relative_path;
""";
            using var reader=command.ExecuteReader();
            var entries=new List<AuthorizationQuarantineEntry>();
            while(reader.Read()) entries.Add(ReadEntry(reader));
            return entries;
        }
    }

    /// <summary>
    /// Counts every row, including acknowledged fences and queued-upload markers.
    /// </summary>
    public int Count()
    {
        lock (_gate)
        {
            using var command = ReadyConnection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM unauthorized_local_mutation;";
            return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }

    // A pending upload is durable state the caller still owns; its queued-upload marker is removed
    // only when path and content hash still match.
    public int ClearQueuedUploadsPresentIn(IReadOnlyList<DurableUploadQueueEntry> pendingUploads)
    {
        // Empty input returns 0 without taking the lock. Hashes compare with SQL = on a column
        // without a collation, so a hash that differs only in letter case keeps its marker.
        var queued = pendingUploads.ToArray();
        if (queued.Length == 0) return 0;
        lock (_gate)
        {
        using var transaction = BeginOwnedTransaction();
        var owned = transaction.Transaction;
        using var command = ReadyConnection.CreateCommand();
        command.Transaction = owned;
        command.CommandText = """
DELETE FROM unauthorized_local_mutation
WHERE mutation_kind = 'queued-upload'
  AND relative_path = $path
  AND content_hash = $hash;
""";
        var path = command.Parameters.Add("$path", SqliteType.Text);
        var hash = command.Parameters.Add("$hash", SqliteType.Text);
        var removed = 0;
        foreach (var entry in queued)
        {
            path.Value = Normalize(entry.RelativePath);
            hash.Value = entry.ContentHash;
            // Counts rows deleted. Because relative_path is the key, that is at most one per
            // entry.
            removed += command.ExecuteNonQuery();
        }
        owned.Commit();
        return removed;
        }
    }

    // Queued-upload markers whose path is no longer in the remaining quarantine are moved to the
    // resolved table; any entry still quarantined stays for the next startup to classify again.
    public int ArchiveResolvedQueuedUploads(
        IReadOnlyList<AuthorizationEpochQuarantinedUpload> remainingQuarantine)
    {
        // Retained paths compare case-insensitively, so a marker whose path differs only by case
        // from a remaining entry is kept as well.
        var retainedPaths = remainingQuarantine
            .Select(entry => Normalize(entry.Entry.RelativePath))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        lock (_gate)
        {
        using var transaction = BeginOwnedTransaction();
        var owned = transaction.Transaction;
        var candidates = new List<string>();
        using (var select = ReadyConnection.CreateCommand())
        {
            select.Transaction = owned;
            select.CommandText = """
SELECT relative_path
FROM unauthorized_local_mutation
WHERE mutation_kind = 'queued-upload';
""";
            using var reader = select.ExecuteReader();
            while (reader.Read()) candidates.Add(reader.GetString(0));
        }
        using var archive = ReadyConnection.CreateCommand();
        archive.Transaction = owned;
        // The copy and the delete share one command, so both run for each path inside the owned
        // transaction. The archived copy does not carry revision or incarnation.
        archive.CommandText = """
INSERT INTO resolved_authorization_mutation(
  relative_path, mutation_kind, content_hash, size_bytes, last_write_ticks,
  authorization_epoch, observed_at_utc, related_path, resolved_at_utc, resolution)
SELECT relative_path, mutation_kind, content_hash, size_bytes, last_write_ticks,
       authorization_epoch, observed_at_utc, related_path, $resolved, 'restored-pre-denial-upload'
FROM unauthorized_local_mutation
WHERE mutation_kind = 'queued-upload' AND relative_path = $path;

DELETE FROM unauthorized_local_mutation
WHERE mutation_kind = 'queued-upload' AND relative_path = $path;
""";
        var path = archive.Parameters.Add("$path", SqliteType.Text);
        archive.Parameters.AddWithValue("$resolved", DateTimeOffset.UtcNow.ToString("O"));
        var archived = 0;
        foreach (var candidate in candidates.Where(candidate => !retainedPaths.Contains(candidate)))
        {
            path.Value = candidate;
            // Adds one per path whose batch changed any row, not one per affected row.
            archived += archive.ExecuteNonQuery() > 0 ? 1 : 0;
        }
        owned.Commit();
        return archived;
        }
    }

    // Only an authorized observation in the current epoch releases the path and the non-rename rows
    // that point at it.
    public bool ReleaseForExplicitAuthorizedMutation(
        string relativePath,
        LocalMutationAuthorizationObservation observation)
    {
        lock(_gate)
        {
        // During an outage, ReadStateSafely reports unauthorized, so nothing is released.
        var state=ReadStateSafely();
        if(!observation.Authorized||state.Unauthorized||state.Epoch!=observation.Epoch) return false;
        using var command=ReadyConnection.CreateCommand();
        // Example: releasing "b" deletes b's row and a content row related to "b". A
        // rename-source-delete at "a" pointing at "b" survives, so the old name's removal is still
        // held.
        command.CommandText = """
DELETE FROM unauthorized_local_mutation
WHERE relative_path = $path
   OR (related_path = $path AND mutation_kind NOT IN ('rename-source-delete', 'remote-rename-source', 'rename-target'));
""";
        command.Parameters.AddWithValue("$path",Normalize(relativePath));
        command.ExecuteNonQuery(); return true; }
    }

    // Keeping held content is the user's explicit choice to share anyway. Returns the rename edge
    // the content still pointed at, if any.
    public bool ReleaseHeldContentForShare(
        string relativePath,
        LocalMutationAuthorizationObservation observation) =>
        ReleaseHeldContentForShare(relativePath,observation,out _);

    /// <summary>
    /// Releases held change rows at the path, but only under a current authorized observation. If
    /// the released row was a content row carrying a rename destination, the edge is stored in
    /// shared_remote_rename_edit for TryConsumeSharedRemoteRenameEdit. Removal rows at the path are
    /// not released here.
    /// </summary>
    public bool ReleaseHeldContentForShare(
        string relativePath,
        LocalMutationAuthorizationObservation observation,
        out string remoteRenameDestination)
    {
        remoteRenameDestination=null;
        lock(_gate)
        {
        var state=ReadStateSafely();
        if(!observation.Authorized||state.Unauthorized||state.Epoch!=observation.Epoch) return false;
        var path=Normalize(relativePath);
        // The rename edge this path's content moved by, read before the hold is deleted.
            using var transaction = BeginOwnedTransaction();
            var owned = transaction.Transaction;
            string chained;
            using(var read = ReadyConnection.CreateCommand())
            {
                read.Transaction=owned;
                read.CommandText = "SELECT related_path FROM unauthorized_local_mutation WHERE relative_path = $path AND mutation_kind = 'content' AND related_path IS NOT NULL;";
                read.Parameters.AddWithValue("$path",path); chained=read.ExecuteScalar() as string;
            }
        using var command=ReadyConnection.CreateCommand();
        command.Transaction=owned;
            command.CommandText = """
DELETE FROM unauthorized_local_mutation
WHERE relative_path = $path
  AND mutation_kind IN ('create', 'watcher-create', 'update', 'content', 'rename-target');
""";
        command.Parameters.AddWithValue("$path",path);
        // When no change row is held at the path, returning here skips Commit, so nothing is
        // released and no edge is recorded.
        if(command.ExecuteNonQuery()==0) return false;
        if(chained!=null)
        {
            // Record the released edge for this exact destination.
            using var record=ReadyConnection.CreateCommand();
            record.Transaction=owned;
            record.CommandText = """
INSERT INTO shared_remote_rename_edit(relative_path, related_path, relay_version, released_at_utc)
VALUES($path, $related, NULL, $now)
ON CONFLICT(relative_path) DO UPDATE SET
  related_path = excluded.related_path,
  relay_version = NULL,
  released_at_utc = excluded.released_at_utc;
""";
            record.Parameters.AddWithValue("$path",path);
            record.Parameters.AddWithValue("$related",chained);
            record.Parameters.AddWithValue("$now",Clock().ToString("O"));
            record.ExecuteNonQuery();
        }
            owned.Commit(); remoteRenameDestination=chained; return true; } }

    // A released edge is consumable only within a day, for the exact destination, and when its
    // relay version is unset or equal; otherwise it is dropped.
    public bool TryConsumeSharedRemoteRenameEdit(
        string source,
        string destination,
        long relayVersion)
    {
        try {
        lock(_gate)
        {
        source=Normalize(source);
        // A path that is held again locally takes precedence, and the stored edge is left
        // untouched for later.
        if(Get(source)!=null) return false;
            using var transaction=BeginOwnedTransaction();
            var owned=transaction.Transaction;
            string related=null; long? edgeVersion=null; string releasedAt=null;
            using(var read=ReadyConnection.CreateCommand())
            {
                read.Transaction=owned;
                read.CommandText = "SELECT related_path, relay_version, released_at_utc FROM shared_remote_rename_edit WHERE relative_path = $path;";
                read.Parameters.AddWithValue("$path",source);
                using var reader=read.ExecuteReader();
                if(!reader.Read()) return false;
                related=reader.GetString(0);
                edgeVersion=reader.IsDBNull(1)?null:reader.GetInt64(1);
                releasedAt=reader.GetString(2);
            }
            // An unparseable release time counts as stale, so the edge is deleted.
            var fresh=DateTimeOffset.TryParse(releasedAt,CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,out var releasedUtc)
                && Clock()-releasedUtc<TimeSpan.FromDays(1);
            var named=string.Equals(related,Normalize(destination),StringComparison.Ordinal);
            // Example: an edge released at 09:00 and consumed at 11:00 for the stored destination
            // with relay version 9 stamps 9 and returns true. A second call with 9 is still
            // consumable; a call with 10 deletes the edge and returns false.
            var consumable=fresh&&named&&(edgeVersion==relayVersion||edgeVersion==null);
            using var command=ReadyConnection.CreateCommand();
            command.Transaction=owned;
            command.CommandText = consumable
                ? "UPDATE shared_remote_rename_edit SET relay_version = $version WHERE relative_path = $path;"
                : "DELETE FROM shared_remote_rename_edit WHERE relative_path = $path;";
            command.Parameters.AddWithValue("$path",source);
            command.Parameters.AddWithValue("$version",relayVersion);
            command.ExecuteNonQuery();
            owned.Commit();
            return consumable;
        }}
        catch(Exception exception)when(IsRecoverableStorageException(exception))
        { AnnounceStorageUnavailable(StorageFailureStage.RemoteRenameSource,exception); return false; }
    }

    // Releases the path and its whole subtree, and the non-rename rows pointing into it. Rename
    // edges pointing into the subtree survive.
    public bool ReleaseSubtreeForExplicitAuthorizedMutation(
        string relativePath,
        LocalMutationAuthorizationObservation observation)
    {
        lock(_gate)
        {
        var state=ReadStateSafely();
        if(!observation.Authorized||state.Unauthorized||state.Epoch!=observation.Epoch) return false;
        var path=Normalize(relativePath);
        using var command=ReadyConnection.CreateCommand();
        command.CommandText = """
DELETE FROM unauthorized_local_mutation
WHERE relative_path = $path OR relative_path LIKE $prefix ESCAPE '\'
   OR ((related_path = $path OR related_path LIKE $prefix ESCAPE '\')
       AND mutation_kind NOT IN ('rename-source-delete', 'remote-rename-source', 'rename-target'));
""";
        command.Parameters.AddWithValue("$path",path);
        // Escaping keeps wildcards in the path literal. Example: path "a_b" gives prefix "a\_b/%",
        // which matches "a_b/c" but not "axb/c".
        command.Parameters.AddWithValue("$prefix",EscapeLike(path)+"/%");
        command.ExecuteNonQuery(); return true; } }

    // A rename releases both names unless something is held only at the new name. Rename sources
    // that named the old path are repointed at the new one.
    public bool ReleaseRenameForExplicitAuthorizedMutation(
        string oldRelativePath,
        string newRelativePath,
        LocalMutationAuthorizationObservation observation)
    {
        lock(_gate)
        {
            var state=ReadStateSafely();
            if(!observation.Authorized||state.Unauthorized||state.Epoch!=observation.Epoch) return false;
            var oldPath=Normalize(oldRelativePath);
            var newPath=Normalize(newRelativePath);
            // Example: when something is held at the new name only, this returns false. When
            // nothing is held at either name, it proceeds and simply deletes nothing.
            if(HasQuarantineAtPath(newPath)&&!HasQuarantineAtPath(oldPath)) return false;
            // Runs before the UPDATE below, which clears the request timestamps this note looks
            // for.
            NoteRequestedOldNamesDroppedByRename(oldPath,newPath,subtree:false);
            using var command=ReadyConnection.CreateCommand();
            // Sources that pointed at the old name are repointed at the new one and lose any
            // removal request. Rows at either name are excluded because the DELETE removes them.
            command.CommandText = """
UPDATE unauthorized_local_mutation
SET related_path = $newPath, old_name_removal_requested_at_utc = NULL
WHERE mutation_kind = 'rename-source-delete' AND related_path = $oldPath
  AND relative_path <> $newPath AND relative_path <> $oldPath;
DELETE FROM unauthorized_local_mutation
WHERE relative_path = $oldPath OR relative_path = $newPath
   OR ((related_path = $oldPath OR related_path = $newPath)
       AND mutation_kind NOT IN ('rename-source-delete', 'remote-rename-source', 'rename-target'));
""";
            command.Parameters.AddWithValue("$oldPath",oldPath);
            command.Parameters.AddWithValue("$newPath",newPath);
            command.ExecuteNonQuery();
            return true; } }

    // A rename releasing a name whose removal the user had asked for withdraws the request
    // explicitly and says so on the name itself. Rows the rename did not touch keep their request.
    private void NoteRequestedOldNamesDroppedByRename(string oldPath, string newPath, bool subtree)
    {
        // Runs as its own statement outside any transaction, so it commits before the caller's
        // release statement. Example for a subtree with old root "d": a row related to "d/x"
        // counts, but a row whose own path lies under "d" or under the new name does not, since
        // the rename removes it.
        using var note = ReadyConnection.CreateCommand();
        note.CommandText = """
UPDATE unauthorized_local_mutation SET old_name_kept_reason = 'new-name-renamed'
WHERE mutation_kind = 'rename-source-delete' AND old_name_removal_requested_at_utc IS NOT NULL
  AND (related_path = $oldPath OR ($subtree = 1 AND related_path LIKE $oldPrefix ESCAPE '\'))
  AND relative_path <> $oldPath AND relative_path <> $newPath
  AND NOT ($subtree = 1 AND (relative_path LIKE $oldPrefix ESCAPE '\' OR relative_path LIKE $newPrefix ESCAPE '\'));
""";
        note.Parameters.AddWithValue("$oldPath",oldPath);
        note.Parameters.AddWithValue("$newPath",newPath);
        note.Parameters.AddWithValue("$subtree",subtree ? 1 : 0);
        note.Parameters.AddWithValue("$oldPrefix",EscapeLike(oldPath)+"/%");
        note.Parameters.AddWithValue("$newPrefix",EscapeLike(newPath)+"/%");
        var withdrawn = note.ExecuteNonQuery();
        if(withdrawn == 0) return;
        // Only rows actually changed produce the console line and the telemetry notice.
        Console.WriteLine("[sync][IMPORTANT] held rename old-name removal withdrawn cause=new-name-renamed count=" + withdrawn);
        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
            $"A requested old-name removal was withdrawn because its new name was renamed again ({withdrawn} row(s)); the old name stays held.",
            "preserved-local-resolve",
            "held-rename-share-old-name-not-removed", "new-name-renamed");
    }

    /// <summary>
    /// Subtree form of ReleaseRenameForExplicitAuthorizedMutation. The order of note, repoint and
    /// delete is the same, but every test covers the path and all names below it.
    /// </summary>
    public bool ReleaseSubtreeRenameForExplicitAuthorizedMutation(
        string oldRelativePath,
        string newRelativePath,
        LocalMutationAuthorizationObservation observation)
    {
        lock(_gate)
        {
        var state=ReadStateSafely();
        if(!observation.Authorized||state.Unauthorized||state.Epoch!=observation.Epoch) return false;
        var oldPath=Normalize(oldRelativePath);
        var newPath=Normalize(newRelativePath);
        // A subtree rename has no single leaf name to weigh: any remaining quarantine anywhere on
        // either path decides.
        if(HasQuarantineAtPathOrSubtree(newPath)&&!HasQuarantineAtPathOrSubtree(oldPath)) return false;
            NoteRequestedOldNamesDroppedByRename(oldPath,newPath,subtree:true);
        using var command=ReadyConnection.CreateCommand();
        // The repoint keeps the tail below the old root. Example: with old "d", new "e" and
        // related "d/x/y", substr from length("d")+1 gives "/x/y", so the new value is "e/x/y".
        command.CommandText = """
UPDATE unauthorized_local_mutation
SET related_path = $newPath || substr(related_path, length($oldPath) + 1),
    old_name_removal_requested_at_utc = NULL
WHERE mutation_kind = 'rename-source-delete'
  AND (related_path = $oldPath OR related_path LIKE $oldPrefix ESCAPE '\')
  AND NOT (relative_path = $oldPath OR relative_path LIKE $oldPrefix ESCAPE '\'
        OR relative_path = $newPath OR relative_path LIKE $newPrefix ESCAPE '\');
DELETE FROM unauthorized_local_mutation
WHERE relative_path = $oldPath OR relative_path LIKE $oldPrefix ESCAPE '\'
   OR relative_path = $newPath OR relative_path LIKE $newPrefix ESCAPE '\'
   OR ((related_path = $oldPath OR related_path LIKE $oldPrefix ESCAPE '\'
        OR related_path = $newPath OR related_path LIKE $newPrefix ESCAPE '\')
       AND mutation_kind NOT IN ('rename-source-delete', 'remote-rename-source', 'rename-target'));
""";
        command.Parameters.AddWithValue("$oldPath",oldPath);
        command.Parameters.AddWithValue("$oldPrefix",EscapeLike(oldPath)+"/%");
        command.Parameters.AddWithValue("$newPath",newPath);
        command.Parameters.AddWithValue("$newPrefix",EscapeLike(newPath)+"/%");
        command.ExecuteNonQuery();
            return true; } }

    /// <summary>
    /// Takes an already normalized path. Any row counts, acknowledged or not.
    /// </summary>
    private bool HasQuarantineAtPath(string relativePath)
    {
        using var command = ReadyConnection.CreateCommand();
        command.CommandText = "SELECT 1 FROM unauthorized_local_mutation WHERE relative_path = $path LIMIT 1;";
        command.Parameters.AddWithValue("$path", relativePath);
        return command.ExecuteScalar() != null;
    }

    /// <summary>
    /// Like HasQuarantineAtPath, but also true for any row below the path, with LIKE wildcards
    /// escaped.
    /// </summary>
    private bool HasQuarantineAtPathOrSubtree(string relativePath)
    {
        using var command = ReadyConnection.CreateCommand();
        command.CommandText = """
SELECT 1 FROM unauthorized_local_mutation
WHERE relative_path = $path OR relative_path LIKE $prefix ESCAPE '\'
LIMIT 1;
""";
        command.Parameters.AddWithValue("$path", relativePath);
        command.Parameters.AddWithValue("$prefix",EscapeLike(relativePath)+"/%");
        return command.ExecuteScalar() != null;
    }

    // Releases a held row whose content has changed since it was recorded, or an absence row that
    // an authorized observation now settles.
    public bool ReleaseIfReauthoredWhileAuthorized(
        string relativePath,
        string currentContentHash,
        LocalMutationAuthorizationObservation observation,
        bool pathWasSyncedDirectory = false)
    {
        // A blank current hash proves nothing about content, so it never releases anything.
        if (string.IsNullOrWhiteSpace(currentContentHash)) return false;
        lock (_gate)
        {
        var state = ReadStateSafely();
        if (!observation.Authorized || state.Unauthorized || state.Epoch != observation.Epoch) return false;
        var path = Normalize(relativePath);
        using var lookup = ReadyConnection.CreateCommand();
        lookup.CommandText = """
SELECT content_hash, mutation_kind, related_path FROM unauthorized_local_mutation
WHERE relative_path = $path LIMIT 1;
""";
        lookup.Parameters.AddWithValue("$path", path);
        string storedHash;
        string kind;
        string confiscatedRenameDestination;
        using (var reader = lookup.ExecuteReader())
        {
            if (!reader.Read()) return false;
            storedHash = reader.IsDBNull(0) ? null : reader.GetString(0);
            kind = reader.IsDBNull(1) ? null : reader.GetString(1);
            confiscatedRenameDestination = reader.IsDBNull(2) ? null : reader.GetString(2);
        }
        // A row without a stored hash is an absence or rename marker. It is released only as an
        // old-name absence or as a plain delete with nothing below it, and never while it anchors
        // a directory retirement.
        if (string.IsNullOrWhiteSpace(storedHash))
        {
            if (!IsOldNameAbsence(kind, confiscatedRenameDestination)
                && !IsPlainDeleteAbsence(path, kind, pathWasSyncedDirectory))
                return false;
            if (IsDirectoryRetirementHold(path, kind, confiscatedRenameDestination)) return false;
            using var deleteRemoval = ReadyConnection.CreateCommand();
            deleteRemoval.CommandText = "DELETE FROM unauthorized_local_mutation WHERE relative_path = $path;";
            deleteRemoval.Parameters.AddWithValue("$path", path);
            return deleteRemoval.ExecuteNonQuery() > 0;
        }
        // The comparison ignores case, so the same hash in another letter case still means
        // unchanged content and keeps the hold. Example: stored "AB12" with current "ab12" keeps
        // the row; current "cd34" releases it along with non-rename rows pointing at it.
        if (string.Equals(storedHash, currentContentHash, StringComparison.OrdinalIgnoreCase)) return false;
        using var delete = ReadyConnection.CreateCommand();
        delete.CommandText = """
DELETE FROM unauthorized_local_mutation
WHERE relative_path = $path
   OR (related_path = $path AND mutation_kind NOT IN ('rename-source-delete', 'remote-rename-source', 'rename-target'));
""";
        delete.Parameters.AddWithValue("$path", path);
        return delete.ExecuteNonQuery() > 0;
        }
    }

    /// <summary>
    /// An old name is absent when it is a remote rename marker, or a local rename source that still
    /// names its destination.
    /// </summary>
    private static bool IsOldNameAbsence(string kind, string relatedPath) =>
        kind == "remote-rename-source" || (kind == "rename-source-delete" && !string.IsNullOrWhiteSpace(relatedPath));

    // A plain delete counts only when it is not a synced directory and nothing is held below it.
    private bool IsPlainDeleteAbsence(string path, string kind, bool pathWasSyncedDirectory)
    {
        if(kind!="delete" || pathWasSyncedDirectory) return false;
        using var command=ReadyConnection.CreateCommand();
        // The prefix test uses substr, so LIKE wildcards in the path have no effect. Example: path
        // "a" tests "a/", which matches "a/b" but not "ab".
        command.CommandText="""
SELECT 1 FROM unauthorized_local_mutation
WHERE substr(relative_path, 1, length($prefix)) = $prefix LIMIT 1;
""";
        command.Parameters.AddWithValue("$prefix",path+"/");
        return command.ExecuteScalar()==null;
    }

    /// <summary>
    /// True when a remote-rename-source row at path is backed by a remote_directory_retirement row
    /// for the same destination. Retirement rows are only written for empty or absent sources.
    /// </summary>
    private bool IsDirectoryRetirementHold(string path, string kind, string relatedPath)
    {
        if(kind!="remote-rename-source") return false;
        // Directory retirement is keyed by the removed path and the exact destination.
        using var command=ReadyConnection.CreateCommand();
        command.CommandText="""
SELECT 1 FROM remote_directory_retirement
WHERE relative_path = $path AND destination IS $destination LIMIT 1;
""";
        command.Parameters.AddWithValue("$path",path);
        // IS matches a null destination as well as an equal one.
        command.Parameters.AddWithValue("$destination",(object)relatedPath ?? DBNull.Value);
        return command.ExecuteScalar()!=null;
    }

    // Clears the exact expected row only when the authoritative and local hashes agree.
    public bool ClearIfAuthoritativeContentMatches(
        string authoritativeContentHash,
        string localContentHash,
        AuthorizationQuarantineEntry expected)
    {
        // The hashes compare ignoring case. A null local hash never equals a non-blank
        // authoritative one, so it returns false.
        if (expected == null ||
            string.IsNullOrWhiteSpace(authoritativeContentHash) ||
            !string.Equals(authoritativeContentHash, localContentHash, StringComparison.OrdinalIgnoreCase))
            return false;
        return ClearAfterAuthoritativeApply(expected);
    }

    // Advances the exact held rename source to an acknowledged remote rename source.
    public bool MarkRenameAnnounced(AuthorizationQuarantineEntry expected)
    {
        // The revision bump makes older copies of the entry stop matching
        // ClearAfterAuthoritativeApply, and it fires the update trigger that retires restore
        // groups tied to the row. Returns false when the row changed since the caller read it.
        lock(_gate)
        {
        using var command=ReadyConnection.CreateCommand();
        command.CommandText = """
UPDATE unauthorized_local_mutation
SET mutation_kind = $kind,
    revision = revision + 1,
    acknowledged_at_utc = $now,
    old_name_removal_requested_at_utc = NULL,
    old_name_removal_attempts = 0,
    old_name_removal_tries = 0,
    old_name_removal_next_try_utc = NULL,
    old_name_kept_reason = NULL
WHERE relative_path = $path
  AND mutation_kind = 'rename-source-delete'
  AND revision = $revision
  AND incarnation = $incarnation;
""";
        command.Parameters.AddWithValue("$kind","remote-rename-source");
        command.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$path",Normalize(expected.RelativePath));
        command.Parameters.AddWithValue("$revision",expected.Revision);
        command.Parameters.AddWithValue("$incarnation",expected.Incarnation);
        return command.ExecuteNonQuery()>0;
        }
    }

    // Turns held deletes backed by a live local rename-source observation (optionally only the given
    // observation) into acknowledged remote rename sources; for a directory, its descendants too.
    public int MarkLocalRenameAnnounced(
        string oldRelativePath,
        string newRelativePath,
        bool directory,
        string observation=null)
    {
        lock(_gate)
        {
        using var command=ReadyConnection.CreateCommand();
        // Example: with old "d", new "e" and directory true, the row at "d" gets related "e" and a
        // child "d/f" gets "e/f". The revision bump leaves the row one above its observation,
        // which is exactly the announced form TryRecordLocalDirectoryRenameSourceOnce accepts.
        // Returns the number of rows changed.
        command.CommandText = """
UPDATE unauthorized_local_mutation
SET mutation_kind = $kind,
    related_path = CASE WHEN relative_path = $path THEN $new
                        ELSE $new || substr(relative_path, length($path) + 1) END,
    revision = revision + 1,
    acknowledged_at_utc = $now
WHERE mutation_kind = 'delete'
  AND acknowledged_at_utc IS NULL
  AND EXISTS (SELECT 1 FROM local_rename_source_observation o
      WHERE o.relative_path = unauthorized_local_mutation.relative_path COLLATE BINARY
        AND o.incarnation = unauthorized_local_mutation.incarnation AND o.released = 0
        AND o.revision = unauthorized_local_mutation.revision
        AND ($observation IS NULL OR o.observation = $observation))
  AND (relative_path = $path
       OR ($directory = 1 AND substr(relative_path, 1, length($path) + 1) = $path || '/'));
""";
        command.Parameters.AddWithValue("$kind","remote-rename-source");
        command.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$path",Normalize(oldRelativePath));
        command.Parameters.AddWithValue("$new",Normalize(newRelativePath));
        command.Parameters.AddWithValue("$directory",directory ? 1 : 0);
        command.Parameters.AddWithValue("$observation",(object)observation??DBNull.Value);
        return command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Shared by the probe, the update and the delete in TryCompleteLocalCaseRenameSource, so each
    /// tests the same row state. That state is an unacknowledged plain delete at the exact
    /// spelling, backed by an unreleased observation whose incarnation and revision match.
    /// </summary>
    private const string CaseRenameSourcePredicate = """
relative_path = $path COLLATE BINARY AND mutation_kind = 'delete'
 AND acknowledged_at_utc IS NULL AND related_path IS NULL
 AND EXISTS (SELECT 1 FROM local_rename_source_observation o
     WHERE o.observation = $observation AND o.relative_path = $path COLLATE BINARY
       AND o.released = 0 AND o.incarnation = unauthorized_local_mutation.incarnation
       AND o.revision = unauthorized_local_mutation.revision)
""";

    // A case-only rename settles the held delete at the old spelling, but only after the caller's
    // checkpoint agrees. A directory source may be kept as an acknowledged remote rename source.
    internal bool TryCompleteLocalCaseRenameSource(
        string oldRelativePath,
        string newRelativePath,
        string observation,
        Func<bool> retireCheckpoint,
        bool directoryRoot = false)
    {
        var oldPath = Normalize(oldRelativePath);
        var newPath = Normalize(newRelativePath);
        // Example: "Foo.txt" to "foo.txt" passes. Identical paths, or names that differ beyond
        // letter case, return false.
        if (string.IsNullOrWhiteSpace(observation) ||
            string.Equals(oldPath, newPath, StringComparison.Ordinal) ||
            !string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
            return false;
        lock (_gate)
        {
            using var transaction = BeginOwnedTransaction();
            using var command = ReadyConnection.CreateCommand();
            command.Transaction = transaction.Transaction;
            command.Parameters.AddWithValue("$path", oldPath);
            command.Parameters.AddWithValue("$observation", observation);
            command.CommandText = "SELECT 1 FROM unauthorized_local_mutation WHERE \n" + CaseRenameSourcePredicate;
            // retireCheckpoint runs under the lock and inside the transaction, and only after the
            // hold is confirmed. If it returns false, everything rolls back.
            if (command.ExecuteScalar() == null || !retireCheckpoint()) return false;
            if (directoryRoot)
            {
                command.Parameters.AddWithValue("$kind", "remote-rename-source");
                command.Parameters.AddWithValue("$new", newPath);
                command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
                command.CommandText = "UPDATE unauthorized_local_mutation SET mutation_kind=$kind,related_path=$new,acknowledged_at_utc=$now,revision=revision+1 WHERE \n" +
                    CaseRenameSourcePredicate;
            }
            else
            {
                command.CommandText = "DELETE FROM unauthorized_local_mutation WHERE \n" + CaseRenameSourcePredicate;
            }
            // changed reports whether the predicate still matched. The commit runs even when it
            // did not.
            var changed = command.ExecuteNonQuery() > 0;
            transaction.Transaction.Commit();
            return changed;
        }
    }

    // A held absence at a spelling that differs from the current path only by case.
    public AuthorizationQuarantineEntry CaseOnlyAbsenceOf(string currentPath)
    {
        lock (_gate)
        {
            // NOCASE folds ASCII letters only. LIMIT 1 returns a single match when several
            // spellings are held.
            using var command = ReadyConnection.CreateCommand();
            command.CommandText = """
SELECT relative_path, mutation_kind, content_hash, size_bytes, last_write_ticks,
 authorization_epoch, observed_at_utc, related_path, revision, incarnation
FROM unauthorized_local_mutation
WHERE relative_path = $path COLLATE NOCASE AND relative_path <> $path COLLATE BINARY
 AND mutation_kind IN ('delete','remote-rename-source') LIMIT 1;
""";
            command.Parameters.AddWithValue("$path", Normalize(currentPath));
            using var reader = command.ExecuteReader();
            return reader.Read() ? ReadEntry(reader) : null;
        }
    }

    /// <summary>
    /// Both hashes must be present and equal ignoring case. The case-only absence is then cleared
    /// through the same exact-row check ClearAfterAuthoritativeApply uses.
    /// </summary>
    public bool ClearCaseAbsenceIfAuthoritativeContentMatches(string currentPath, string relayHash, string localHash)
    {
        if (string.IsNullOrWhiteSpace(relayHash) || string.IsNullOrWhiteSpace(localHash) ||
            !string.Equals(relayHash, localHash, StringComparison.OrdinalIgnoreCase))
            return false;
        var absence = CaseOnlyAbsenceOf(currentPath);
        return absence != null && ClearAfterAuthoritativeApply(absence);
    }

    // Makes an acknowledged remote rename source visible again when its old name changed elsewhere.
    public bool ReportOldNameChanged(AuthorizationQuarantineEntry expected)
    {
        lock (_gate)
        {
            // Matches the exact revision and incarnation and leaves both unchanged, so restore
            // groups tied to the row stay valid. The NOCASE test skips markers for case-only
            // renames.
            using var command = ReadyConnection.CreateCommand();
            command.CommandText = """
UPDATE unauthorized_local_mutation SET acknowledged_at_utc = NULL,
 old_name_kept_reason = 'old-name-changed-elsewhere'
WHERE relative_path = $path AND revision = $revision AND incarnation = $incarnation
 AND mutation_kind = $kind AND related_path <> relative_path COLLATE NOCASE;
""";
            command.Parameters.AddWithValue("$path", expected.RelativePath);
            command.Parameters.AddWithValue("$revision", expected.Revision);
            command.Parameters.AddWithValue("$incarnation", expected.Incarnation);
            command.Parameters.AddWithValue("$kind", "remote-rename-source");
            return command.ExecuteNonQuery() > 0;
        }
    }

    /// <summary>
    /// Stamps whichever row is held at the path, of any kind. An already acknowledged row keeps its
    /// original time. ListActionable then stops listing the row while it remains as a fence.
    /// </summary>
    public bool AcknowledgeUnsharedRemoval(string relativePath)
    {
        lock (_gate)
        {
            using var command = ReadyConnection.CreateCommand();
            command.CommandText = """
UPDATE unauthorized_local_mutation
SET acknowledged_at_utc = $now
WHERE relative_path = $path AND acknowledged_at_utc IS NULL;
""";
            command.Parameters.AddWithValue("$path",Normalize(relativePath));
            command.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));
            return command.ExecuteNonQuery() > 0;
        }
    }

    // A folder's removal acknowledges the removal rows of its whole subtree: deletes, rename-source
    // deletes and remote rename sources only.
    public bool AcknowledgeUnsharedRemovalTree(string relativePath)
    {
        var normalized = Normalize(relativePath);
        lock (_gate)
        {
            using var command = ReadyConnection.CreateCommand();
            command.CommandText = """
UPDATE unauthorized_local_mutation
SET acknowledged_at_utc = $now
WHERE acknowledged_at_utc IS NULL
  AND mutation_kind IN ('delete', 'rename-source-delete', 'remote-rename-source')
  AND (relative_path = $path COLLATE BINARY
       OR (relative_path >= $prefix COLLATE BINARY AND relative_path < $end COLLATE BINARY));
""";
            // Binary range test: '0' is the character after '/', so the range from path + "/" up
            // to path + "0" covers exactly the names below path. Example: "a" covers "a/b" but not
            // "ab" or "a0".
            command.Parameters.AddWithValue("$path", normalized);
            command.Parameters.AddWithValue("$prefix", normalized + "/");
            command.Parameters.AddWithValue("$end", normalized + "0");
            command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            return command.ExecuteNonQuery() > 0;
        }
    }

    // `expected` is the exact row the caller observed while sending or receiving those bytes.
    // A newer local edit advances the revision or incarnation, so stale work cannot erase it.
    public bool ClearAfterAuthoritativeApply(AuthorizationQuarantineEntry expected)
    {
        lock (_gate)
        {
        // Deleting the row fires the schema triggers. Its rename-source observations are marked
        // released, and restore groups anchored at or targeting it are retired.
        using var command = ReadyConnection.CreateCommand();
        command.CommandText = """
DELETE FROM unauthorized_local_mutation
WHERE relative_path = $path
  AND revision = $revision
  AND incarnation = $incarnation;
""";
        command.Parameters.AddWithValue("$path", Normalize(expected.RelativePath));
        command.Parameters.AddWithValue("$revision", expected.Revision);
        command.Parameters.AddWithValue("$incarnation", expected.Incarnation);
        return command.ExecuteNonQuery() > 0;
        }
    }

    // Clears held plain deletes whose directory reappeared on disk without synced state. A path
    // anchoring an unfinished restore is only noted as seen present. Large hold sets are swept in
    // batches no more often than HeldDirectorySweepInterval.
    internal int ClearReappearedDirectoryHolds(
        Func<string, bool> hasSyncedState,
        Func<string, bool> directoryExists)
    {
        // Counting stops at cap + 1, which is enough to tell whether the throttle applies.
        // Example: 65 held deletes exceed 64, so the sweep runs at most once per interval.
        var heldDeletes=CountHeldDeleteRows(HeldDirectorySweepRowCap+1);
        if(heldDeletes==0) return 0;
        if(heldDeletes>HeldDirectorySweepRowCap)
        {
            var now=Clock();
            if(now-_lastHeldDirectorySweepUtc<HeldDirectorySweepInterval) return 0;
            _lastHeldDirectorySweepUtc=now;
        }
        var entries=ListPlainDeleteRows(_directorySweepCursor,HeldDirectorySweepBatch);
        // A short page means the end was reached, so the next sweep starts from the beginning
        // again.
        _directorySweepCursor=entries.Count<HeldDirectorySweepBatch?null:entries[^1].RelativePath;
        // The two callbacks run without _gate held.
        var eligible=entries
            .Where(entry=>!hasSyncedState(entry.RelativePath) && directoryExists(entry.RelativePath))
            .ToList();
        if(eligible.Count==0) return 0;
        {
            var cleared=0;
            lock(_gate)
            {
                // Collects anchors of unfinished restores: incomplete member rows, and links whose
                // group has no completion receipt yet.
                var durableRestores=new HashSet<string>(StringComparer.Ordinal);
                using(var snapshot=ReadyConnection.CreateCommand())
                {
                    snapshot.CommandText =
                        "SELECT DISTINCT anchor_path FROM held_removal_restore_v2 WHERE completed=0\nUNION SELECT anchor_path FROM held_removal_restore_link l\n WHERE NOT EXISTS (SELECT 1 FROM held_removal_restore_completion c WHERE c.group_id=l.group_id);";
                    using var rows=snapshot.ExecuteReader();
                    while(rows.Read()) durableRestores.Add(rows.GetString(0));
                }
                // Each clear matches the row's exact revision and incarnation as listed, so a row
                // that changed since the page was read stays.
                foreach(var entry in eligible)
                {
                    // Never erase a hold that anchors an unfinished durable restore.
                    if(durableRestores.Contains(entry.RelativePath))
                        _directoriesSeenPresent.Add(entry.RelativePath);
                    else if(!IsPinnedByWatcherEvent(entry.RelativePath) && ClearAfterAuthoritativeApply(entry))
                        cleared++;
                }
            }
            return cleared;
        }
    }

    /// <summary>
    /// Keyset paging in binary order: returns rows after afterPath, at most limit of them. Returns
    /// empty while fallback state is active.
    /// </summary>
    private IReadOnlyList<AuthorizationQuarantineEntry> ListPlainDeleteRows(
        string afterPath,
        int limit)
    {
        lock(_gate)
        {
            if(_fallbackStateActive) return Array.Empty<AuthorizationQuarantineEntry>();
            using var command=ReadyConnection.CreateCommand();
            command.CommandText = """
SELECT relative_path, mutation_kind, content_hash, size_bytes, last_write_ticks,
       authorization_epoch, observed_at_utc, related_path, revision, incarnation
FROM unauthorized_local_mutation
WHERE mutation_kind='delete' AND related_path IS NULL AND ($after IS NULL OR relative_path > $after COLLATE BINARY)
ORDER BY relative_path COLLATE BINARY LIMIT $limit;
""";
            command.Parameters.AddWithValue("$after",(object)afterPath ?? DBNull.Value);
            command.Parameters.AddWithValue("$limit",limit);
            using var reader=command.ExecuteReader();
            var entries=new List<AuthorizationQuarantineEntry>();
            while(reader.Read()) entries.Add(ReadEntry(reader));
            return entries;
        }
    }

    /// <summary>
    /// The inner LIMIT stops counting once limit rows are found.
    /// </summary>
    internal int CountHeldDeleteRows(int limit)
    {
        lock(_gate)
        {
            if(_fallbackStateActive) return 0;
            using var command=ReadyConnection.CreateCommand();
            command.CommandText="SELECT COUNT(*) FROM (SELECT 1 FROM unauthorized_local_mutation\n WHERE mutation_kind='delete' AND related_path IS NULL LIMIT $limit);";
            command.Parameters.AddWithValue("$limit",limit);
            return (int)Convert.ToInt64(command.ExecuteScalar());
        }
    }

    /// <summary>
    /// True when anything other than a plain delete is held below the directory. It uses the same
    /// range test as AcknowledgeUnsharedRemovalTree.
    /// </summary>
    internal bool HasUnfinishedHoldBelow(string relativeDirectory)
    {
        lock(_gate)
        {
            if(_fallbackStateActive) return false;
            using var command=ReadyConnection.CreateCommand();
            command.CommandText="SELECT EXISTS(SELECT 1 FROM unauthorized_local_mutation\n WHERE relative_path>=$low COLLATE BINARY AND relative_path<$high COLLATE BINARY\n   AND (mutation_kind<>'delete' OR related_path IS NOT NULL));";
            var parent=Normalize(relativeDirectory).TrimEnd('/');
            command.Parameters.AddWithValue("$low",parent+"/");
            command.Parameters.AddWithValue("$high",parent+"0");
            return Convert.ToInt64(command.ExecuteScalar())!=0;
        }
    }

    /// <summary>
    /// Only unfinished member rows in held_removal_restore_v2 count; links are not consulted.
    /// </summary>
    internal bool HasPendingRestoreAnchoredAt(string relativePath)
    {
        lock(_gate)
        {
            using var command=ReadyConnection.CreateCommand();
            command.CommandText="SELECT EXISTS(SELECT 1 FROM held_removal_restore_v2 WHERE completed=0 AND anchor_path=$path COLLATE BINARY);";
            command.Parameters.AddWithValue("$path",Normalize(relativePath));
            return Convert.ToInt64(command.ExecuteScalar())!=0;
        }
    }

    // Reports settled held-restore groups; returns true once a group's outcome was published.
    internal Func<string,bool,bool> HeldRestoreFinished { get; set; }

    internal bool CanAcceptHeldRestoreRequest(string groupId)
      => GetHeldRestoreRequestOwnership(groupId)==HeldRestoreRequestOwnership.Accept;

    // A group id already used by a completion receipt or a successor link is not accepted again.
    internal HeldRestoreRequestOwnership GetHeldRestoreRequestOwnership(string groupId)
    {
        lock(_gate)
        {
            // While fallback state is active, the receipts are not read and the request is
            // answered Unavailable.
            if(_fallbackStateActive) return HeldRestoreRequestOwnership.Unavailable;
            try
            {
                using var command=ReadyConnection.CreateCommand();
                command.CommandText="SELECT EXISTS(SELECT 1 FROM held_removal_restore_completion WHERE group_id=$group)"+
                    " OR EXISTS(SELECT 1 FROM held_removal_restore_link WHERE group_id=$group);";
                command.Parameters.AddWithValue("$group",groupId);
                return Convert.ToInt64(command.ExecuteScalar())==0
                    ? HeldRestoreRequestOwnership.Accept
                    : HeldRestoreRequestOwnership.Queued;
            }
            catch(Exception exception) when(exception is Microsoft.Data.Sqlite.SqliteException || IsRecoverableStorageException(exception))
            {
                System.Console.WriteLine("[sync][REVIEW] Restore receipt state is unavailable; no request was reauthorized.");
                return HeldRestoreRequestOwnership.Unavailable;
            }
        }
    }

    // Decides whether a published completion receipt past its retention may be deleted.
    internal Func<string,bool> HeldRestoreReceiptCanExpire { get; set; }

    /// <summary>
    /// Deletes published receipts older than ResultRetention, up to 64 per call in group_id order.
    /// It skips any receipt still named as a successor by a link and any the callback declines. The
    /// DELETE repeats the age and link tests in case they changed.
    /// </summary>
    internal void PruneHeldRestoreCompletions()
    {
        lock(_gate)
        {
            if(_fallbackStateActive||HeldRestoreReceiptCanExpire==null) return;
            try
            {
                using var command=ReadyConnection.CreateCommand();
                command.CommandText="SELECT group_id FROM held_removal_restore_completion WHERE published=1"+
                    " AND published_at_utc IS NOT NULL AND published_at_utc < $cutoff AND group_id > $cursor"+
                    " AND NOT EXISTS (SELECT 1 FROM held_removal_restore_link l WHERE l.successor_group="+
                    "held_removal_restore_completion.group_id) ORDER BY group_id LIMIT 64;";
                // The cutoff is in Unix milliseconds, the unit FlushHeldRestoreCompletions stores.
                command.Parameters.AddWithValue("$cutoff",(HeldRestoreUtcNow()-VellaTor.Core.Sync.PreservedLocalRequestQueue.ResultRetention).ToUnixTimeMilliseconds());
                command.Parameters.AddWithValue("$cursor",_heldRestoreExpiryCursor);
                var candidates=new List<string>();
                using(var expired=command.ExecuteReader())while(expired.Read())candidates.Add(expired.GetString(0));
                // The cursor moves to the last candidate whether or not it was deleted. Declined
                // receipts are therefore passed over until a page comes back empty and the cursor
                // starts over.
                _heldRestoreExpiryCursor=candidates.Count==0?"":candidates[^1];
                command.Parameters.RemoveAt("$cursor");
                foreach(var groupId in candidates)
                {
                    if(HeldRestoreReceiptCanExpire?.Invoke(groupId)!=true) continue;
                    command.CommandText="DELETE FROM held_removal_restore_completion WHERE group_id=$group"+
                        " AND published=1 AND published_at_utc < $cutoff AND NOT EXISTS (SELECT 1"+
                        " FROM held_removal_restore_link l WHERE l.successor_group=held_removal_restore_completion.group_id);";
                    command.Parameters.AddWithValue("$group",groupId);
                    command.ExecuteNonQuery();
                    command.Parameters.RemoveAt("$group");
                }command.Parameters.Clear();
            }
            catch(Exception exception) when(exception is IOException || exception is UnauthorizedAccessException
                || exception is Microsoft.Data.Sqlite.SqliteException)
            {
                // One unreadable or busy receipt must not escape into the caller.
                System.Console.WriteLine("[sync][REVIEW] Restore receipt cleanup deferred; duplicate fences retained.");
            }
        }
    }

    /// <summary>
    /// Settles groups whose files were taken over by newer groups. A group with no unfinished
    /// member of its own and a receipt for every successor gets its own receipt, marked completed
    /// when no successor ended incomplete. A completed group consumes its anchor holds at the exact
    /// revision and incarnation. Its rows and links are then removed.
    /// </summary>
    private void ResolveHeldRestoreSuccessors()
    {
        using(var pruneSuccessors=ReadyConnection.CreateCommand())
        {
            // Links of groups that already have a receipt no longer decide anything, so they are
            // removed first.
            pruneSuccessors.CommandText="DELETE FROM held_removal_restore_link WHERE EXISTS (SELECT 1 FROM held_removal_restore_completion c WHERE c.group_id=held_removal_restore_link.group_id);";
            pruneSuccessors.ExecuteNonQuery();
        }
        // Each pass can make more groups ready, because a settled group's receipt may be the last
        // one its predecessors waited on. At most 64 passes run per call.
        for(var pass=0;pass<HeldDirectorySweepRowCap;pass++)
        {
            using var command=ReadyConnection.CreateCommand();
            command.CommandText="SELECT g.group_id,(SELECT COUNT(*) FROM held_removal_restore_link l"+
                " JOIN held_removal_restore_completion c ON c.group_id=l.successor_group WHERE l.group_id=g.group_id AND c.completed=0),"+
                "(SELECT COUNT(*) FROM held_removal_restore_link l WHERE l.group_id=g.group_id) FROM (SELECT DISTINCT group_id"+
                " FROM held_removal_restore_link) g WHERE NOT EXISTS (SELECT 1 FROM held_removal_restore_v2 r"+
                " WHERE r.group_id=g.group_id AND r.completed=0) AND NOT EXISTS (SELECT 1 FROM"+
                " held_removal_restore_link l3 WHERE l3.group_id=g.group_id"+
                " AND NOT EXISTS (SELECT 1 FROM held_removal_restore_completion c3"+
                " WHERE c3.group_id=l3.successor_group)) LIMIT 64;";
            var resolved=new List<(string Group,long Incomplete,long Total)>();
            using(var rows=command.ExecuteReader()) while(rows.Read())resolved.Add((rows.GetString(0),rows.GetInt64(1),rows.GetInt64(2)));
            if(resolved.Count==0) break;
            foreach(var item in resolved)
            {
                // Each group settles in its own transaction, so a failure later in the pass keeps
                // earlier groups settled.
                using var transaction=BeginOwnedTransaction();
                using var prepare=ReadyConnection.CreateCommand();
                prepare.Transaction=transaction.Transaction;
                prepare.Parameters.AddWithValue("$group",item.Group);
                prepare.Parameters.AddWithValue("$completed",item.Incomplete==0?1:0);
                if(item.Incomplete!=0)
                    System.Console.WriteLine($"[sync][REVIEW] A held restore request ended incomplete: {item.Incomplete} of {item.Total} newer requests holding its files did not finish.");
                prepare.CommandText="INSERT OR IGNORE INTO held_removal_restore_completion(group_id,completed)"+
                    " VALUES($group,$completed);";
                prepare.ExecuteNonQuery();
                // Deleting held rows here fires the delete trigger, which can retire other groups
                // anchored at the same paths.
                prepare.CommandText="DELETE FROM unauthorized_local_mutation WHERE EXISTS (SELECT 1"+
                    " FROM held_removal_restore_completion c WHERE c.group_id=$group AND c.completed=1) AND"+
                    " (EXISTS (SELECT 1 FROM held_removal_restore_v2 r WHERE r.group_id=$group"+
                    " AND r.anchor_path=unauthorized_local_mutation.relative_path COLLATE BINARY"+
                    " AND r.anchor_revision=unauthorized_local_mutation.revision"+
                    " AND r.anchor_incarnation=unauthorized_local_mutation.incarnation) OR EXISTS"+
                    " (SELECT 1 FROM held_removal_restore_link k WHERE k.group_id=$group"+
                    " AND k.anchor_path=unauthorized_local_mutation.relative_path COLLATE BINARY"+
                    " AND k.anchor_revision=unauthorized_local_mutation.revision"+
                    " AND k.anchor_incarnation=unauthorized_local_mutation.incarnation));"+
                    "DELETE FROM held_removal_restore_v2 WHERE group_id=$group;"+
                    "DELETE FROM held_removal_restore_link WHERE group_id=$group;";
                prepare.ExecuteNonQuery();transaction.Transaction.Commit();
            }
        }
    }

    /// <summary>
    /// Resolves successor links, then hands up to 64 unpublished receipts to HeldRestoreFinished. A
    /// receipt is marked published, with a Unix-millisecond time, only when the callback returns
    /// true. Otherwise it stays pending for the next call.
    /// </summary>
    internal void FlushHeldRestoreCompletions()
    {
        lock(_gate)
        {
            if(_fallbackStateActive) return;
            try { ResolveHeldRestoreSuccessors(); }
            catch(Exception exception) when(exception is IOException || exception is UnauthorizedAccessException
                || exception is Microsoft.Data.Sqlite.SqliteException)
            { System.Console.WriteLine("[sync][REVIEW] Held restore link resolution deferred."); }
            if(HeldRestoreFinished==null) return;
        try
        {
            using var command=ReadyConnection.CreateCommand();
            command.CommandText="SELECT group_id,completed FROM held_removal_restore_completion WHERE published=0"+
                " ORDER BY group_id LIMIT 64;";
            var groups=new List<(string GroupId,bool Completed)>();
            using var rows=command.ExecuteReader(); while(rows.Read())groups.Add((rows.GetString(0),rows.GetInt32(1)!=0));
            // The reader is closed before the same command is reused for the updates.
            rows.Close();
            foreach(var group in groups)
                if(HeldRestoreFinished(group.GroupId,group.Completed))
                {
                    // The completed test keeps a receipt from being marked published under an
                    // outcome other than the one the callback was given.
                    command.CommandText="UPDATE held_removal_restore_completion SET published=1,published_at_utc=$now WHERE group_id=$group AND completed=$completed AND published=0;";
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("$group",group.GroupId);command.Parameters.AddWithValue("$completed",group.Completed?1:0);
                    command.Parameters.AddWithValue("$now",HeldRestoreUtcNow().ToUnixTimeMilliseconds());
                    command.ExecuteNonQuery();
                }
            }
        catch(Exception exception) when(exception is IOException || exception is UnauthorizedAccessException
            || exception is Microsoft.Data.Sqlite.SqliteException)
        {
            // The receipt stays pending, so a later poll retries the publication.
            System.Console.WriteLine("[sync][REVIEW] Held restore completion remains pending in durable storage.");
        }
        }
    }

    /// <summary>
    /// Records a restore group for an anchor hold and the chosen targets at or below it, each
    /// checked against the snapshot the caller took. Returns false without writing when anything
    /// changed. Throws when the scope or the token says to stop.
    /// </summary>
    internal bool AuthorizeHeldRestore(
        AuthorizationQuarantineEntry anchor,
        IReadOnlyList<HeldRestoreTarget> targets,
        HeldRemovalRestoreScope scope,
        int expectedEpoch,
        CancellationToken cancellationToken,
        string resultRequestId=null)
    {
        scope.RequireCurrent(cancellationToken);
        var selected=targets.ToArray();
        // Rejected before locking: no targets, an anchor that is not restorable, duplicate target
        // paths, or a remote-rename-source anchor asked to restore anything other than itself.
        if(selected.Length==0||!IsRestorableHold(anchor)||
            (selected.Select(target=>target.RelativePath).Distinct(StringComparer.Ordinal).Count()
                !=selected.Length)||
            (anchor.MutationKind=="remote-rename-source"&&(selected.Length!=1||
                selected[0].RelativePath!=anchor.RelativePath))) return false;
        lock(_gate)
        {
            using var transaction=BeginOwnedTransaction();
            var owned=transaction.Transaction;
            // Fallback state, a moved epoch or a changed anchor row refuses the request.
            if(_fallbackStateActive || ReadState(owned).Epoch!=expectedEpoch ||
                !MatchesRestoreHold(ReadRestoreHold(owned,anchor.RelativePath),anchor))
                return false;
            // Example: anchor "d" admits "d" and "d/x" but not "dx". A target whose snapshot Hold
            // was null must still have no row.
            foreach(var target in selected)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only restorable members at or below the anchor, unchanged since the snapshot, qualify.
                if(!RelativeInboundPath.TryParse(target.RelativePath,out _) ||
                    (target.RelativePath!=anchor.RelativePath &&
                    !target.RelativePath.StartsWith(anchor.RelativePath.TrimEnd('/')+"/",StringComparison.Ordinal)) ||
                    !MatchesRestoreHold(ReadRestoreHold(owned,target.RelativePath),target.Hold))
                    return false;
            }
            using var command=ReadyConnection.CreateCommand();
            command.Transaction=owned;
            command.Parameters.AddWithValue("$group",resultRequestId??Guid.NewGuid().ToString("N"));
            command.CommandText="SELECT EXISTS(SELECT 1 FROM held_removal_restore_completion WHERE group_id=$group) OR EXISTS(SELECT 1 FROM held_removal_restore_link WHERE group_id=$group);";
            // A group id already used by a receipt or a link is never reused.
            if(Convert.ToInt64(command.ExecuteScalar())!=0) return false;
            // Unfinished groups at this anchor end incomplete before the new group takes over.
            command.CommandText="INSERT OR IGNORE INTO held_removal_restore_completion(group_id,completed)\n"+
                "SELECT DISTINCT group_id,0 FROM held_removal_restore_v2\n"+
                "WHERE anchor_path=$anchor COLLATE BINARY AND completed=0 AND group_id<>$group;";
            // The incomplete receipts are written first, so replaced groups report as ended
            // incomplete.
            command.Parameters.AddWithValue("$anchor",anchor.RelativePath);command.ExecuteNonQuery();
            // Links that waited on the replaced groups now wait on this group.
            command.CommandText="UPDATE OR IGNORE held_removal_restore_link SET successor_group=$group\n"+
                " WHERE successor_group IN (SELECT group_id FROM held_removal_restore_v2\n"+
                "   WHERE anchor_path=$anchor COLLATE BINARY AND group_id<>$group)\n"+
                "   AND group_id<>$group;\n"+
                "DELETE FROM held_removal_restore_link WHERE successor_group IN\n"+
                " (SELECT group_id FROM held_removal_restore_v2 WHERE anchor_path=$anchor COLLATE BINARY"+
                "  AND group_id<>$group);";
            // UPDATE OR IGNORE skips links whose new key would collide, and the DELETE that
            // follows removes those leftovers.
            command.ExecuteNonQuery();
            command.CommandText="DELETE FROM held_removal_restore_v2 WHERE anchor_path=$anchor COLLATE BINARY;";
            command.ExecuteNonQuery();
            var path=command.Parameters.Add("$path",SqliteType.Text);
            var priorLinks=new Dictionary<string,(string AnchorPath,long Revision,string Incarnation)>(StringComparer.Ordinal);
            // A target still held by another group's unfinished row is taken over. That group is
            // remembered so it can wait on this one through a link.
            foreach(var target in selected) {
                path.Value=target.RelativePath;
                command.CommandText="SELECT DISTINCT group_id,anchor_path,anchor_revision,anchor_incarnation FROM held_removal_restore_v2 WHERE relative_path=$path COLLATE BINARY AND group_id<>$group;";
                using(var read=command.ExecuteReader()) while(read.Read())
                    priorLinks[read.GetString(0)]=(read.GetString(1),read.GetInt64(2),read.GetString(3));
                command.CommandText="DELETE FROM held_removal_restore_v2 WHERE relative_path=$path COLLATE BINARY AND group_id<>$group;";
                command.ExecuteNonQuery();
            }
            // A link is added only for a group that has no receipt yet. That group can then settle
            // in ResolveHeldRestoreSuccessors once this group has a receipt.
            foreach(var prior in priorLinks) {
                using var link=ReadyConnection.CreateCommand();
                link.Transaction=owned;
                link.CommandText="INSERT OR IGNORE INTO held_removal_restore_link"+
                    "(group_id,successor_group,anchor_path,anchor_revision,anchor_incarnation)"+
                    " SELECT $touched,$group,$linkAnchor,$linkRevision,$linkIncarnation"+
                    " WHERE NOT EXISTS (SELECT 1 FROM held_removal_restore_completion WHERE group_id=$touched);";
                link.Parameters.AddWithValue("$touched",prior.Key);
                link.Parameters.AddWithValue("$group",command.Parameters["$group"].Value);
                link.Parameters.AddWithValue("$linkAnchor",prior.Value.AnchorPath);
                link.Parameters.AddWithValue("$linkRevision",prior.Value.Revision);
                link.Parameters.AddWithValue("$linkIncarnation",prior.Value.Incarnation);
                link.ExecuteNonQuery();
            }
            // OR REPLACE is used because relative_path is the table's key.
            command.CommandText="""
INSERT OR REPLACE INTO held_removal_restore_v2(relative_path,request_id,group_id,
 anchor_path,anchor_revision,anchor_incarnation,anchor_kind,anchor_related_path,target_revision,target_incarnation,
 scope_key,root_identity,authorization_epoch,completed)
VALUES($path,$request,$group,$anchor,$anchorRevision,$anchorIncarnation,$anchorKind,$anchorRelated,
 $targetRevision,$targetIncarnation,$scope,$root,$epoch,0);
""";
            command.Parameters.AddWithValue("$anchorRevision",anchor.Revision);
            command.Parameters.AddWithValue("$anchorIncarnation",anchor.Incarnation);
            command.Parameters.AddWithValue("$anchorKind",anchor.MutationKind);
            command.Parameters.AddWithValue("$anchorRelated",(object)anchor.RelatedPath??DBNull.Value);
            command.Parameters.AddWithValue("$scope",scope.StorageKey);
            command.Parameters.AddWithValue("$root",scope.RootIdentity);
            command.Parameters.AddWithValue("$epoch",expectedEpoch);
            var request=command.Parameters.Add("$request",SqliteType.Text);
            var targetRevision=command.Parameters.Add("$targetRevision",SqliteType.Integer);
            var targetIncarnation=command.Parameters.Add("$targetIncarnation",SqliteType.Text);
            foreach(var target in selected)
            {
                path.Value=target.RelativePath;
                request.Value=Guid.NewGuid().ToString("N");
                // A null snapshot stores NULL target revision and incarnation, which
                // ReadHeldRestore reads as a requirement that the path still has no row.
                targetRevision.Value=(object)target.Hold?.Revision ?? DBNull.Value;
                targetIncarnation.Value=(object)target.Hold?.Incarnation ?? DBNull.Value;
                command.ExecuteNonQuery();
            }
            // Checked again after all writes, so a scope that went stale meanwhile rolls the whole
            // group back.
            scope.RequireCurrent(cancellationToken);
            transaction.Transaction.Commit();return true;
        }
    }

    /// <summary>
    /// A stale scope returns null without touching storage.
    /// </summary>
    internal HeldRestoreAuthorization GetHeldRestore(string relativePath,HeldRemovalRestoreScope scope)
    {if(!scope.IsCurrent())return null;lock(_gate)return ReadHeldRestore(relativePath,scope,null);}

    /// <summary>
    /// Returns the restore row for the path only while it is still valid. It must be in the current
    /// epoch, unfinished, and in the same scope and root. The anchor row must be unchanged in kind,
    /// destination, revision and incarnation. The target row must be absent as when recorded, or
    /// unchanged. Returns null during fallback state.
    /// </summary>
    private HeldRestoreAuthorization ReadHeldRestore(string relativePath,HeldRemovalRestoreScope scope,
        SqliteTransaction transaction)
    {
        if(_fallbackStateActive) return null;
        using var command=ReadyConnection.CreateCommand();
        command.Transaction=transaction;
        command.CommandText="""
SELECT r.relative_path,r.request_id,r.group_id,r.anchor_path,r.anchor_revision,
 r.anchor_incarnation,r.target_revision,r.target_incarnation,r.scope_key,r.root_identity,r.authorization_epoch,r.anchor_kind
FROM held_removal_restore_v2 r
JOIN unauthorized_local_mutation a ON a.relative_path=r.anchor_path COLLATE BINARY
LEFT JOIN unauthorized_local_mutation t ON t.relative_path=r.relative_path COLLATE BINARY
JOIN authorization_epoch_state e ON e.singleton=1
WHERE r.relative_path=$path COLLATE BINARY AND r.scope_key=$scope AND r.root_identity=$root
 AND r.authorization_epoch=e.current_epoch AND r.completed=0
 AND a.mutation_kind=r.anchor_kind AND a.related_path IS r.anchor_related_path
 AND ((r.anchor_kind='delete' AND r.anchor_related_path IS NULL) OR
      (r.anchor_kind='remote-rename-source' AND r.anchor_related_path IS NOT NULL AND r.relative_path=r.anchor_path COLLATE BINARY))
 AND a.revision=r.anchor_revision AND a.incarnation=r.anchor_incarnation
 AND ((r.target_revision IS NULL AND t.relative_path IS NULL) OR
      (((t.mutation_kind='delete' AND t.related_path IS NULL) OR
        (r.relative_path=r.anchor_path COLLATE BINARY AND t.mutation_kind=r.anchor_kind AND t.related_path IS r.anchor_related_path)) AND t.revision=r.target_revision
       AND t.incarnation=r.target_incarnation));
""";
        command.Parameters.AddWithValue("$path",relativePath);
        command.Parameters.AddWithValue("$scope",scope.StorageKey);
        command.Parameters.AddWithValue("$root",scope.RootIdentity);
        using var reader=command.ExecuteReader();
        return !reader.Read()?null:new HeldRestoreAuthorization(reader.GetString(0),reader.GetString(1),
            reader.GetString(2),reader.GetString(3),reader.GetInt64(4),reader.GetString(5),
            reader.IsDBNull(6)?null:reader.GetInt64(6),reader.IsDBNull(7)?null:reader.GetString(7),
            reader.GetString(8),reader.GetString(9),reader.GetInt32(10),reader.GetString(11));
    }

    /// <summary>
    /// Throws HeldRestoreAuthorizationChangedException when the fresh read differs from expected,
    /// including when the read is now null.
    /// </summary>
    internal void RequireHeldRestore(
        HeldRestoreAuthorization expected,
        HeldRemovalRestoreScope scope,
        CancellationToken cancellationToken)
    {
        scope.RequireCurrent(cancellationToken);
        if(GetHeldRestore(expected.RelativePath,scope) != expected) throw new HeldRestoreAuthorizationChangedException();
    }

    /// <summary>
    /// The paths are collected and the reader closed first, because ReadHeldRestore issues new
    /// commands on the same connection. Each path is then validated again.
    /// </summary>
    internal bool HasPendingHeldRestores(HeldRemovalRestoreScope scope)
    {
        if(!scope.IsCurrent()) return false;
        lock(_gate)
        {
            using var command=ReadyConnection.CreateCommand();
            command.CommandText="SELECT relative_path FROM held_removal_restore_v2 WHERE completed=0 AND scope_key=$scope AND root_identity=$root;";
            command.Parameters.AddWithValue("$scope",scope.StorageKey);
            command.Parameters.AddWithValue("$root",scope.RootIdentity);
            using var rows=command.ExecuteReader();
            var paths=new List<string>();
            while(rows.Read()) paths.Add(rows.GetString(0));
            rows.Close();
            return paths.Any(path=>ReadHeldRestore(path,scope,null) is not null);
        }
    }

    /// <summary>
    /// Does nothing unless the exact request row still exists. Otherwise the group gets an
    /// incomplete receipt, all its rows are removed, and the receipt is flushed at once.
    /// </summary>
    internal void CancelHeldRestore(HeldRestoreAuthorization expected)
    {
        lock(_gate)
        {
            using var transaction=BeginOwnedTransaction();
            using var command=ReadyConnection.CreateCommand();
            command.Transaction=transaction.Transaction;
            command.CommandText="""
INSERT OR IGNORE INTO held_removal_restore_completion(group_id,completed)
 SELECT $group,0 WHERE EXISTS
 (SELECT 1 FROM held_removal_restore_v2 WHERE relative_path=$path COLLATE BINARY AND request_id=$request);
DELETE FROM held_removal_restore_v2 WHERE group_id=$group AND EXISTS
 (SELECT 1 FROM held_removal_restore_v2 WHERE relative_path=$path COLLATE BINARY AND request_id=$request);
""";
            command.Parameters.AddWithValue("$group",expected.GroupId);
            command.Parameters.AddWithValue("$path",expected.RelativePath);command.Parameters.AddWithValue("$request",expected.RequestId);
            // changed is true when the batch wrote any row.
            var changed=command.ExecuteNonQuery()>0;transaction.Transaction.Commit();
            if(changed) FlushHeldRestoreCompletions();
        }
    }

    /// <summary>
    /// Marks one member complete. When the target differs from the anchor and had a held row at
    /// snapshot time, that exact row is removed. Once no unfinished member and no link remain, the
    /// group gets a completed receipt and its anchor hold is consumed. Returns false and rolls back
    /// when the proof no longer matches or the scope went stale.
    /// </summary>
    internal bool CompleteHeldRestore(HeldRestoreAuthorization expected, HeldRemovalRestoreScope scope)
    {
        if(!scope.IsCurrent()) return false;
        lock(_gate)
        {
            // The proof is re-read inside the same transaction that consumes it.
            using var transaction=BeginOwnedTransaction();
            var owned=transaction.Transaction;
            if(ReadHeldRestore(expected.RelativePath,scope,owned)!=expected) return false;
            using var command=ReadyConnection.CreateCommand();
            command.Transaction=owned;
            command.CommandText="UPDATE held_removal_restore_v2 SET completed=1 WHERE relative_path=$path COLLATE BINARY AND request_id=$request;";
            command.Parameters.AddWithValue("$path",expected.RelativePath);command.Parameters.AddWithValue("$request",expected.RequestId);
            command.Parameters.AddWithValue("$group",expected.GroupId);
            command.Parameters.AddWithValue("$anchor",expected.AnchorPath);
            command.Parameters.AddWithValue("$anchorRevision",expected.AnchorRevision);
            command.Parameters.AddWithValue("$anchorIncarnation",expected.AnchorIncarnation);
            command.ExecuteNonQuery();
            // Replace only the exact original marker. A fresher local deletion may share the path
            // but has a different revision or incarnation and therefore remains.
            if(expected.TargetRevision is {} receivedRevision) {
                if(expected.RelativePath!=expected.AnchorPath)
                {
                    command.CommandText="DELETE FROM unauthorized_local_mutation WHERE relative_path=$path COLLATE BINARY AND revision=$targetRevision AND incarnation=$targetIncarnation;";
                    command.Parameters.AddWithValue("$targetRevision",receivedRevision);
                    command.Parameters.AddWithValue("$targetIncarnation",expected.TargetIncarnation);
                    command.ExecuteNonQuery();
                }
            }
            command.CommandText="SELECT COUNT(*) FROM held_removal_restore_v2 WHERE group_id=$group AND completed=0;";
            // Counted after this member was marked complete, so the last member sees zero.
            var settled=Convert.ToInt64(command.ExecuteScalar())==0;
            command.CommandText="SELECT EXISTS(SELECT 1 FROM held_removal_restore_link WHERE group_id=$group);";
            // The group completes only when every member is complete and no successor link remains;
            // its anchor is consumed in the same transaction.
            if(settled&&Convert.ToInt64(command.ExecuteScalar())==0){
                command.CommandText="INSERT OR IGNORE INTO held_removal_restore_completion(group_id,completed) VALUES($group,1);"
                    + "DELETE FROM unauthorized_local_mutation WHERE relative_path=$anchor COLLATE BINARY AND revision=$anchorRevision AND incarnation=$anchorIncarnation;"
                    + "DELETE FROM held_removal_restore_v2 WHERE group_id=$group;";
                command.ExecuteNonQuery();
            }
            if(!scope.IsCurrent()) return false;
            transaction.Transaction.Commit();
            // Cleared only after the commit, because the restored path no longer needs its
            // presence mark.
            _directoriesSeenPresent.Remove(Normalize(expected.RelativePath));
            if(settled) FlushHeldRestoreCompletions();return true;
        }
    }

    /// <summary>
    /// Exact binary match on a path the caller has already normalized. Returns null when nothing is
    /// held there.
    /// </summary>
    private AuthorizationQuarantineEntry ReadRestoreHold(SqliteTransaction transaction,string relativePath)
    {
        using var command=ReadyConnection.CreateCommand();
        command.Transaction=transaction;
        command.CommandText="""
SELECT relative_path,mutation_kind,content_hash,size_bytes,last_write_ticks,
 authorization_epoch,observed_at_utc,related_path,revision,incarnation
FROM unauthorized_local_mutation WHERE relative_path=$path COLLATE BINARY;
""";
        command.Parameters.AddWithValue("$path",relativePath);
        using var reader=command.ExecuteReader();
        return reader.Read()?ReadEntry(reader):null;
    }

    /// <summary>
    /// Restorable means a plain delete, or a remote-rename-source whose destination is a different
    /// path that RelativeInboundPath accepts.
    /// </summary>
    internal static bool IsRestorableHold(AuthorizationQuarantineEntry hold)
        => (hold.MutationKind=="delete" && hold.RelatedPath==null) ||
            ((hold.MutationKind=="remote-rename-source" && hold.RelatedPath!=null
            && hold.RelatedPath!=hold.RelativePath && RelativeInboundPath.TryParse(hold.RelatedPath,out _)));

    internal bool HasSharedCopyRestore(AuthorizationQuarantineEntry expected)
      => false;

    /// <summary>
    /// A null expected snapshot matches only a null current row. Otherwise every identifying field
    /// must be equal and the current row must still be restorable.
    /// </summary>
    private static bool MatchesRestoreHold(AuthorizationQuarantineEntry current,
        AuthorizationQuarantineEntry expected)
      => expected is null? current is null :
        current is not null && current.RelativePath==expected.RelativePath&&IsRestorableHold(current)
        && current.MutationKind==expected.MutationKind && current.RelatedPath==expected.RelatedPath
        && current.Revision==expected.Revision && current.Incarnation==expected.Incarnation;

    /// <summary>
    /// Convenience form that opens its own transaction and stamps the current epoch.
    /// </summary>
    private void Upsert(
        string relativePath,
        string mutationKind,
        string contentHash,
        long? sizeBytes,
        long? lastWriteTicks,
        string relatedPath = null)
    {
        lock(_gate)
        {
        using var transaction = BeginOwnedTransaction();
        var owned = transaction.Transaction;
        var state = ReadState(owned);
        Upsert(owned, Normalize(relativePath), mutationKind, contentHash, sizeBytes, lastWriteTicks,
            state.Epoch, relatedPath);
        owned.Commit();
        }
    }

    /// <summary>
    /// Inserts a new row at revision 1 with a fresh incarnation, or updates the existing row: every
    /// data column is replaced and the revision rises by one, while the incarnation is kept.
    /// Example: a delete at revision 3 re-recorded as a delete becomes revision 4 and keeps its
    /// acknowledgment. Re-recorded as "create", it also loses the acknowledgment and any old-name
    /// removal state.
    /// </summary>
    private void Upsert(
        SqliteTransaction transaction,
        string relativePath,
        string mutationKind,
        string contentHash,
        long? sizeBytes,
        long? lastWriteTicks,
        int authorizationEpoch,
        string relatedPath = null)
    {
        using var command = ReadyConnection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO unauthorized_local_mutation(
  relative_path, mutation_kind, content_hash, size_bytes, last_write_ticks,
  authorization_epoch, observed_at_utc, related_path, revision, incarnation)
VALUES($path, $kind, $hash, $size, $ticks, $epoch, $observed, $related, 1, $incarnation)
ON CONFLICT(relative_path) DO UPDATE SET
  mutation_kind = excluded.mutation_kind,
  content_hash = excluded.content_hash,
  size_bytes = excluded.size_bytes,
  last_write_ticks = excluded.last_write_ticks,
  authorization_epoch = excluded.authorization_epoch,
  observed_at_utc = excluded.observed_at_utc,
  related_path = excluded.related_path,
  revision = unauthorized_local_mutation.revision + 1,
  -- A requested old-name removal (REV6-A-04) belongs to that exact rename only.
  old_name_removal_requested_at_utc = CASE
    WHEN unauthorized_local_mutation.mutation_kind = excluded.mutation_kind
     AND unauthorized_local_mutation.related_path IS excluded.related_path
      THEN unauthorized_local_mutation.old_name_removal_requested_at_utc
    ELSE NULL
  END,
  -- REV7-A-01: so do its wait (attempts, next try) and the reason it was kept.
  old_name_removal_attempts = CASE
    WHEN unauthorized_local_mutation.mutation_kind = excluded.mutation_kind
     AND unauthorized_local_mutation.related_path IS excluded.related_path
      THEN unauthorized_local_mutation.old_name_removal_attempts
    ELSE 0
  END,
  old_name_removal_next_try_utc = CASE
    WHEN unauthorized_local_mutation.mutation_kind = excluded.mutation_kind
     AND unauthorized_local_mutation.related_path IS excluded.related_path
      THEN unauthorized_local_mutation.old_name_removal_next_try_utc
    ELSE NULL
  END,
  old_name_removal_tries = CASE
    WHEN unauthorized_local_mutation.mutation_kind = excluded.mutation_kind
     AND unauthorized_local_mutation.related_path IS excluded.related_path
      THEN unauthorized_local_mutation.old_name_removal_tries
    ELSE 0
  END,
  old_name_kept_reason = CASE
    WHEN unauthorized_local_mutation.mutation_kind = excluded.mutation_kind
     AND unauthorized_local_mutation.related_path IS excluded.related_path
      THEN unauthorized_local_mutation.old_name_kept_reason
    ELSE NULL
  END,
  -- An acknowledgement survives an IDENTICAL re-observation. The reconcile scan re-detects the
  -- same missing file on every pass and re-records it, so clearing the flag here would resurrect
  -- an entry the user has already dismissed, minutes after they dismissed it. A row whose KIND
  -- changed (the path was recreated, then removed again) is a genuinely new event and is unread.
  acknowledged_at_utc = CASE
    WHEN unauthorized_local_mutation.mutation_kind = excluded.mutation_kind
      THEN unauthorized_local_mutation.acknowledged_at_utc
    ELSE NULL
  END;
""";
        command.Parameters.AddWithValue("$path", relativePath);
        command.Parameters.AddWithValue("$kind", mutationKind);
        command.Parameters.AddWithValue("$hash", contentHash ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$size", sizeBytes ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$ticks", lastWriteTicks ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$epoch", authorizationEpoch);
        // Every write refreshes the observed time, which ReleaseRemoteDirectoryRetirement later
        // matches on.
        command.Parameters.AddWithValue("$observed", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$related", relatedPath ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$incarnation", Guid.NewGuid().ToString("N"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Everything except schema setup and validation reaches the connection through here. A failed
    /// reopen throws IOException, which IsRecoverableStorageException accepts, so callers' catch
    /// blocks treat it as an outage.
    /// </summary>
    private SqliteConnection ReadyConnection
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_connectionNeedsReopen || _connection.State != System.Data.ConnectionState.Open)
            {
                if (!TryReopen())
                    throw new IOException("Authorization quarantine storage is unavailable.");
            }
            return _connection;
        }
    }

    /// <summary>
    /// Callers dispose the returned wrapper, so a transaction left uncommitted is rolled back on
    /// every exit path.
    /// </summary>
    private OwnedTransaction BeginOwnedTransaction() => new(this, ReadyConnection.BeginTransaction());

    /// <summary>
    /// Wraps a transaction so that a failing rollback on dispose marks the connection for reopen
    /// and clears the peeked authorization before it decides whether to rethrow. Disposing without
    /// Commit rolls back.
    /// </summary>
    private sealed class OwnedTransaction(AuthorizationMutationQuarantineStore owner, SqliteTransaction transaction) : IDisposable
    {
        internal SqliteTransaction Transaction { get; } = transaction;

        public void Dispose()
        {
            try { Transaction.Dispose(); }
            catch (Exception exception)
            {
                // These run even when the error below is swallowed, so the next access still
                // reopens.
                owner._connectionNeedsReopen = true;
                Volatile.Write(ref owner._watcherAuthorization, 0);
                // Disposing a transaction that is no longer active is not a storage outage.
                if (exception is SqliteException sqlite && sqlite.SqliteErrorCode == 1 &&
                    sqlite.Message.Contains("no transaction is active", StringComparison.OrdinalIgnoreCase))
                    return;
                throw;
            }
        }
    }

    /// <summary>
    /// Pooling is off, so disposing really closes the file. Reopens pass ReadWrite, which cannot
    /// create a file, so a missing database fails to open instead of coming back empty.
    /// </summary>
    private SqliteConnection CreateConnection(SqliteOpenMode mode = SqliteOpenMode.ReadWriteCreate)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _dbPath,
            Mode = mode,
            Pooling = false
        };
        return new QuarantineConnection(builder.ConnectionString);
    }

    private sealed class QuarantineConnection(string connectionString) : SqliteConnection(connectionString)
    {
        public override void Close()
        {
            // A transaction object left behind after SQLite already returned to autocommit is
            // forgotten before closing.
            if (State == System.Data.ConnectionState.Open && Transaction != null &&
                SQLitePCL.raw.sqlite3_get_autocommit(Handle) != 0)
                Transaction = null;
            base.Close();
        }
    }

    /// <summary>
    /// Names the operation that failed; it appears in the outage diagnostic.
    /// </summary>
    internal enum StorageFailureStage
    {
        RemoteRenameSource,
        RemoteDirectoryRetirement,
        ReleaseRemoteDirectoryRetirement,
        ObservedMutationWrite,
        ObservedRenameWrite,
        StateRead,
        FlushFallbackState,
        StateWrite,
        Reopen,
        StartupOpen,
        ObservedDeleteWrite
    }

    /// <summary>
    /// Picks the state a fallback should start from. It uses the active fallback, unless a newer
    /// last-known epoch exists; otherwise the last-known state; otherwise a read through
    /// ReadStateSafely. Example: fallback epoch 3 with last-known epoch 5 seeds epoch 5 with the
    /// last-known flag.
    /// </summary>
    private (int Epoch, bool Unauthorized) FallbackSeed()
    {
        if (_fallbackStateActive)
        {
            if (!_lastKnownStateValid || _fallbackEpoch >= _lastKnownEpoch)
                return (_fallbackEpoch, _fallbackUnauthorized);
            // Seeding from the newer known epoch keeps this store's count monotonic with what is durable.
            return (_lastKnownEpoch, _lastKnownUnauthorized);
        }
        if (_lastKnownStateValid)
            return (_lastKnownEpoch, _lastKnownUnauthorized);
        return ReadStateSafely();
    }

    /// <summary>
    /// Disposes the old connection, refuses to recreate a lost sync root, then opens read-write and
    /// validates the file. Success clears the reopen flag. A recoverable failure is announced and
    /// leaves the flag set.
    /// </summary>
    private bool TryReopen()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _connectionNeedsReopen = true;
        try
        {
            _connection.Dispose();
            // A sync root that was removed together with its state database is reported, not recreated.
            if (SyncRootGuard.RootLostWithStateDb(_dbPath))
                throw new SyncRootRemovedException(
                    SyncRootGuard.SyncRootForDb(_dbPath) ?? _dbPath);
            SyncRootGuard.CreateDirectoryForDb(_dbPath);
            _connection = CreateConnection(SqliteOpenMode.ReadWrite);
            _connection.Open();
            ValidateReopenedDatabase();
            _connectionNeedsReopen = false;
            return true;
        }
        catch (Exception exception) when (IsRecoverableStorageException(exception))
        {
            AnnounceStorageUnavailable(StorageFailureStage.Reopen, exception);
            return false;
        }
    }

    // The reopened database must still hold the state row and every table and column this store uses.
    private void ValidateReopenedDatabase()
    {
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
SELECT EXISTS(SELECT 1 FROM authorization_epoch_state WHERE singleton=1);
""";
            // A missing state row throws IOException.
            if (Convert.ToInt64(command.ExecuteScalar())==0)
                throw new IOException("Authorization quarantine state is missing.");
            // LIMIT 0 reads no data, but the statement fails with SQLite error code 1 when a
            // listed table or column is missing. That error is turned into IOException so it
            // counts as recoverable.
            command.CommandText = """
SELECT relative_path, revision, incarnation FROM unauthorized_local_mutation LIMIT 0;
SELECT observation, relative_path, released, incarnation, revision FROM local_rename_source_observation LIMIT 0;
SELECT relative_path, observation, destination FROM remote_directory_retirement LIMIT 0;
SELECT relative_path, resolution FROM resolved_authorization_mutation LIMIT 0;
""";
            command.ExecuteNonQuery();
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 1)
        {
            throw new IOException("Authorization quarantine schema is unavailable.", exception);
        }
    }

    /// <summary>
    /// Also updates the last-known state and the peeked value, so PeekAuthorization reflects the
    /// fallback.
    /// </summary>
    private void ActivateFallbackState(int epoch, bool unauthorized)
    {
        _fallbackStateActive = true;
        _fallbackEpoch = epoch;
        _fallbackUnauthorized = unauthorized;
        RecordLastKnownState(epoch, unauthorized);
    }

    /// <summary>
    /// Example of the packed value: epoch 5 authorized is (5&lt;&lt;2)|2|1 = 23, and unauthorized
    /// it is 22. Bit 1 marks the value as known, so 0 can stand for unknown.
    /// </summary>
    private void RecordLastKnownState(int epoch, bool unauthorized)
    {
        _lastKnownStateValid = true;
        _lastKnownEpoch = epoch;
        _lastKnownUnauthorized = unauthorized;
        Volatile.Write(ref _watcherAuthorization,
            ((long)epoch << 2) | 2 | (unauthorized ? 0L : 1L));
    }

    /// <summary>
    /// Builds a one-line diagnostic from the failure's type and SQLite codes only, never from its
    /// message. Example: an IOException during Reopen with no known state yields "stage=Reopen
    /// category=io lastKnownState=false".
    /// </summary>
    internal static string StorageFailureDiagnostic(
        StorageFailureStage stage,
        Exception exception,
        bool lastKnownState = false)
    {
        var category = exception switch
        {
            SqliteException => "sqlite",
            UnauthorizedAccessException => "access-denied",
            IOException => "io",
            _ => "unexpected"
        };
        var sqlite = exception as SqliteException;
        var unresolved = sqlite is null ? "" :
            $" sqliteCode={sqlite.SqliteErrorCode} sqliteExtendedCode={sqlite.SqliteExtendedErrorCode}";
        return $"stage={stage} category={category}{unresolved} lastKnownState={lastKnownState.ToString().ToLowerInvariant()}";
    }

    /// <summary>
    /// The reopen flag and the peek reset happen on every non-contention call; only the notice is
    /// limited to once per outage.
    /// </summary>
    private void AnnounceStorageUnavailable(StorageFailureStage stage, Exception exception)
    {
        lock (_gate)
        {
            if (!IsTransientContentionException(exception))
            {
                // Anything but transient contention invalidates the connection and the cached state.
                _connectionNeedsReopen = true;
                Volatile.Write(ref _watcherAuthorization, 0);
            }
            if (Interlocked.Exchange(ref _storageUnavailableAnnounced, 1) != 0) return;
            var diagnostic = StorageFailureDiagnostic(stage, exception, _lastKnownStateValid);
            // Only the stage and category are reported; paths and raw messages never leave.
            Console.WriteLine(
                $"[sync][STATE] Authorization quarantine storage unavailable ({diagnostic}); outbound mutations remain suppressed until local state recovers.");
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "Authorization quarantine storage became unavailable; outbound mutations remain suppressed until local state recovers. " + diagnostic,
                "agent-state", "authorization-quarantine-storage-unavailable");
        }
    }

    /// <summary>
    /// SQLite primary codes BUSY (5), LOCKED (6), READONLY (8), IOERR (10), FULL (13) and CANTOPEN
    /// (14) count as recoverable, along with IOException and UnauthorizedAccessException. Anything
    /// else propagates to the caller.
    /// </summary>
    private static bool IsRecoverableStorageException(Exception exception) =>
        exception is IOException or UnauthorizedAccessException ||
        exception is SqliteException
        {
            SqliteErrorCode: 5 or 6 or 8 or 10 or 13 or 14
        };

    /// <summary>
    /// A pending fallback must reach disk before the durable row is believed, because the row does
    /// not carry it yet. On an unrecoverable read, this returns unauthorized with the fallback
    /// epoch, or 0 when none is active, without activating fallback.
    /// </summary>
    private (int Epoch, bool Unauthorized) ReadStateSafely()
    {
        if (_fallbackStateActive && !TryFlushFallbackState())
            return (_fallbackEpoch, _fallbackUnauthorized);
        try
        {
            var fault = FaultOnStateRead?.Invoke();
            if (fault != null) throw fault;
            var state = ReadState();
            RecordLastKnownState(state.Epoch, state.Unauthorized);
            return state;
        }
        catch (Exception exception) when (IsRecoverableStorageException(exception))
        {
            // SQLITE_BUSY / LOCKED are contention, not evidence that this handle's state is unknown.
            if (IsTransientContentionException(exception) && _lastKnownStateValid && !_connectionNeedsReopen)
                return (_lastKnownEpoch, _lastKnownUnauthorized);
            AnnounceStorageUnavailable(StorageFailureStage.StateRead, exception);
            return (_fallbackStateActive ? _fallbackEpoch : 0, true);
        }
    }

    /// <summary>
    /// True only for BUSY and LOCKED; every other code is treated as a broken connection.
    /// </summary>
    private static bool IsTransientContentionException(Exception exception) =>
        exception is SqliteException { SqliteErrorCode: 5 or 6 };

    /// <summary>
    /// Writes the in-memory state back without letting the epoch go backwards. Example: durable (4,
    /// authorized) with fallback (4, unauthorized) writes 5, giving the unauthorized window its own
    /// epoch. Durable (6, unauthorized) with fallback (5, unauthorized) writes 6.
    /// </summary>
    private bool TryFlushFallbackState()
    {
        try
        {
            var fault = FaultOnStateWrite?.Invoke();
            if (fault != null) throw fault;
            if (_connectionNeedsReopen || _connection.State != System.Data.ConnectionState.Open)
            {
                if (!TryReopen())
                    return false;
            }
            using var transaction = BeginOwnedTransaction();
            var owned = transaction.Transaction;
            var current = ReadState(owned);
            var epoch = Math.Max(_fallbackEpoch, current.Epoch);
            if (_fallbackUnauthorized && !current.Unauthorized)
                epoch = Math.Max(epoch, checked(current.Epoch + 1));
            // Written while _fallbackStateActive is still true, so WriteState forces the row to be
            // rewritten.
            WriteState(owned, epoch, _fallbackUnauthorized);
            owned.Commit();
            _fallbackEpoch = epoch;
            RecordLastKnownState(epoch, _fallbackUnauthorized);
            _fallbackStateActive = false;
            Interlocked.Exchange(ref _storageUnavailableAnnounced, 0);
            return true;
        }
        catch (Exception exception) when (IsRecoverableStorageException(exception))
        {
            AnnounceStorageUnavailable(StorageFailureStage.FlushFallbackState, exception);
            return false;
        }
    }

    // The boolean return lets an explicit-resolve caller answer an honest failure instead of
    // claiming a success whose authorization record was never written.
    private bool TryPersistAuthorizationState(bool unauthorized, out AuthorizationEpochTransition transition)
    {
        // A pending fallback is flushed first; if that fails, nothing further is tried.
        if (_fallbackStateActive && !TryFlushFallbackState())
        {
            transition = default;
            return false;
        }
        // A stale connection or a short busy state is retried with a reopen before giving up.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                var fault = FaultOnStateWrite?.Invoke();
                if (fault != null) throw fault;
                // A failed reopen uses up an attempt without the 50 ms pause.
                if (_connectionNeedsReopen || _connection.State != System.Data.ConnectionState.Open)
                {
                    if (!TryReopen()) continue;
                }
                using var transaction = BeginOwnedTransaction();
                var owned = transaction.Transaction;
                var current = ReadState(owned);
                // The epoch rises only when entering unauthorized from authorized. Example: (4,
                // authorized) going unauthorized writes 5; (5, unauthorized) going authorized
                // keeps 5.
                var epoch = unauthorized && !current.Unauthorized
                    ? checked(current.Epoch + 1)
                    : current.Epoch;
                WriteState(owned, epoch, unauthorized);
                owned.Commit();
                _fallbackStateActive = false;
                _fallbackEpoch = epoch;
                _fallbackUnauthorized = unauthorized;
                RecordLastKnownState(epoch, unauthorized);
                Interlocked.Exchange(ref _storageUnavailableAnnounced, 0);
                transition = new AuthorizationEpochTransition(
                    current.Unauthorized != unauthorized,
                    epoch);
                return true;
            }
            catch (Exception exception) when (IsRecoverableStorageException(exception))
            {
                AnnounceStorageUnavailable(StorageFailureStage.StateWrite, exception);
                if (attempt < 2)
                {
                    TryReopen();
                    Thread.Sleep(50);
                }
            }
        }
        transition = default;
        return false;
    }

    /// <summary>
    /// Throws IOException when the singleton row is missing. Storage errors propagate, unlike in
    /// ReadStateSafely.
    /// </summary>
    private (int Epoch, bool Unauthorized) ReadState(SqliteTransaction transaction = null)
    {
        using var command = ReadyConnection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT current_epoch, unauthorized FROM authorization_epoch_state WHERE singleton = 1;
""";
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            throw new System.IO.IOException("Authorization quarantine state is missing.");
        return (reader.GetInt32(0), reader.GetInt32(1) != 0);
    }

    private void WriteState(SqliteTransaction transaction, int epoch, bool unauthorized)
    {
        using var command = ReadyConnection.CreateCommand();
        command.Transaction = transaction;
        // An unchanged state is normally not rewritten; during a failure window it is rewritten anyway.
        command.CommandText = """
UPDATE authorization_epoch_state
SET current_epoch = $epoch, unauthorized = $unauthorized, updated_at_utc = $updated
WHERE singleton = 1
 AND ($force = 1 OR current_epoch <> $epoch OR unauthorized <> $unauthorized);
""";
        // force is 1 while fallback is active or an outage has been announced.
        command.Parameters.AddWithValue("$force", _fallbackStateActive || Volatile.Read(ref _storageUnavailableAnnounced) != 0 ? 1 : 0);
        command.Parameters.AddWithValue("$epoch", epoch);
        command.Parameters.AddWithValue("$unauthorized", unauthorized ? 1 : 0);
        command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    
    }

    // Creates the held restore tables, or verifies the exact shape of existing ones.
    private void ApplyHeldRestoreSchema()
    {
        using var transaction=_connection.BeginTransaction();
        using var command=_connection.CreateCommand(); command.Transaction=transaction;
        command.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name"+
            " IN ('held_removal_restore_v2','held_removal_restore_schema_v2');";
        // Either both tables exist or neither does; one without the other is refused.
        var tables=Convert.ToInt64(command.ExecuteScalar());
        if(tables!=0)
        {
            if(tables!=2) throw new IOException("Unrecognized held restore schema; restore intent was not adopted.");
            command.CommandText="SELECT version FROM held_removal_restore_schema_v2 WHERE singleton=1;";
            if(Convert.ToInt64(command.ExecuteScalar())!=2) throw new IOException("Unsupported held restore schema version.");
            command.CommandText="PRAGMA table_info(held_removal_restore_v2);";
            using var reader=command.ExecuteReader();
            var shape=new List<string>();
            while(reader.Read())shape.Add(string.Join(':',reader.GetString(1),reader.GetString(2),
                reader.GetInt64(3),reader.GetInt64(5)));
            if(!shape.SequenceEqual(new[]{"relative_path:TEXT:1:1","request_id:TEXT:1:0",
                "group_id:TEXT:1:0","anchor_path:TEXT:1:0","anchor_revision:INTEGER:1:0",
                "anchor_incarnation:TEXT:1:0","anchor_kind:TEXT:1:0","anchor_related_path:TEXT:0:0",
                "target_revision:INTEGER:0:0","target_incarnation:TEXT:0:0",
                "scope_key:TEXT:1:0","root_identity:TEXT:1:0",
                "authorization_epoch:INTEGER:1:0","completed:INTEGER:1:0"}))
                throw new IOException("Unrecognized held restore schema shape.");
            return;
        }
        command.CommandText="""
CREATE TABLE held_removal_restore_v2 (
  relative_path TEXT NOT NULL PRIMARY KEY COLLATE BINARY,
  request_id TEXT NOT NULL,
  group_id TEXT NOT NULL,
  anchor_path TEXT NOT NULL COLLATE BINARY,
  anchor_revision INTEGER NOT NULL,
  anchor_incarnation TEXT NOT NULL,
  anchor_kind TEXT NOT NULL,
  anchor_related_path TEXT NULL,
  target_revision INTEGER NULL,
  target_incarnation TEXT NULL,
  scope_key TEXT NOT NULL,
  root_identity TEXT NOT NULL,
  authorization_epoch INTEGER NOT NULL,
  completed INTEGER NOT NULL DEFAULT 0 CHECK(completed IN (0,1))
);
CREATE INDEX ix_held_removal_restore_v2_group ON held_removal_restore_v2(group_id);
CREATE TABLE held_removal_restore_schema_v2 (
 singleton INTEGER NOT NULL PRIMARY KEY CHECK(singleton=1), version INTEGER NOT NULL CHECK(version=2));
INSERT INTO held_removal_restore_schema_v2(singleton,version) VALUES(1,2);
""";
        command.ExecuteNonQuery();transaction.Commit();
    }

    /// <summary>
    /// Brings the file to the current schema on open. Restore tables come first in their own
    /// transaction, then base tables and the singleton state row, then columns added for older
    /// files. A final transaction adds receipts, links, publication columns and triggers. A new
    /// file starts at epoch 0, authorized.
    /// </summary>
    private void ApplySchema()
    {
        ApplyHeldRestoreSchema();
        using var command = _connection.CreateCommand();
        command.CommandText = """
CREATE TABLE IF NOT EXISTS authorization_epoch_state (
  singleton INTEGER NOT NULL PRIMARY KEY CHECK(singleton = 1),
  current_epoch INTEGER NOT NULL,
  unauthorized INTEGER NOT NULL CHECK(unauthorized IN (0, 1)),
  updated_at_utc TEXT NOT NULL
);

INSERT OR IGNORE INTO authorization_epoch_state(singleton, current_epoch, unauthorized, updated_at_utc)
VALUES(1, 0, 0, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));

CREATE TABLE IF NOT EXISTS unauthorized_local_mutation (
  relative_path TEXT NOT NULL PRIMARY KEY,
  mutation_kind TEXT NOT NULL,
  content_hash TEXT NULL,
  size_bytes INTEGER NULL,
  last_write_ticks INTEGER NULL,
  authorization_epoch INTEGER NOT NULL,
  observed_at_utc TEXT NOT NULL,
  related_path TEXT NULL,
  revision INTEGER NOT NULL DEFAULT 0,
  incarnation TEXT NOT NULL DEFAULT ''
);

CREATE INDEX IF NOT EXISTS idx_unauthorized_local_mutation_epoch
ON unauthorized_local_mutation(authorization_epoch);

CREATE TABLE IF NOT EXISTS local_rename_source_observation (
  observation TEXT NOT NULL PRIMARY KEY,
  observed_ticks INTEGER NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_local_rename_source_observation_retention
ON local_rename_source_observation(observed_ticks);

CREATE TABLE IF NOT EXISTS shared_remote_rename_edit (
  relative_path TEXT NOT NULL PRIMARY KEY,
  related_path TEXT NOT NULL,
  relay_version INTEGER NULL,
  released_at_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS remote_directory_retirement (
  relative_path TEXT NOT NULL,
  observation TEXT NOT NULL,
  destination TEXT NOT NULL,
  PRIMARY KEY(relative_path, observation)
);

CREATE TABLE IF NOT EXISTS resolved_authorization_mutation (
  id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
  relative_path TEXT NOT NULL,
  mutation_kind TEXT NOT NULL,
  content_hash TEXT NULL,
  size_bytes INTEGER NULL,
  last_write_ticks INTEGER NULL,
  authorization_epoch INTEGER NOT NULL,
  observed_at_utc TEXT NOT NULL,
  related_path TEXT NULL,
  resolved_at_utc TEXT NOT NULL,
  resolution TEXT NOT NULL
);
""";
        command.ExecuteNonQuery();
        EnsureColumn("unauthorized_local_mutation", "related_path", "TEXT NULL");
        EnsureColumn("unauthorized_local_mutation", "acknowledged_at_utc", "TEXT NULL");
        EnsureColumn("unauthorized_local_mutation", "revision", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn("unauthorized_local_mutation", "incarnation", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn("unauthorized_local_mutation", "old_name_removal_requested_at_utc", "TEXT NULL");
        EnsureColumn("unauthorized_local_mutation", "old_name_removal_attempts", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn("unauthorized_local_mutation", "old_name_removal_next_try_utc", "TEXT NULL");
        EnsureColumn("unauthorized_local_mutation", "old_name_kept_reason", "TEXT NULL");
        EnsureColumn("unauthorized_local_mutation", "old_name_removal_tries", "INTEGER NOT NULL DEFAULT 0");
        // ReadyConnection returns the freshly opened connection here, because no reopen has been
        // flagged.
        using (var casePathIndex = ReadyConnection.CreateCommand())
        {
            casePathIndex.CommandText = "CREATE INDEX IF NOT EXISTS ix_mutation_case_path ON unauthorized_local_mutation(relative_path COLLATE NOCASE);";
            casePathIndex.ExecuteNonQuery();
        }
        // Older observation tables had only two columns; the others are added here.
        EnsureColumn("local_rename_source_observation", "relative_path", "TEXT NULL");
        EnsureColumn("local_rename_source_observation", "released", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn("local_rename_source_observation", "incarnation", "TEXT NULL");
        EnsureColumn("local_rename_source_observation", "revision", "INTEGER NULL");

        using var migration = _connection.BeginTransaction();
        command.Transaction = migration;
        command.CommandText = """
CREATE TABLE IF NOT EXISTS held_removal_restore_completion (
 group_id TEXT NOT NULL PRIMARY KEY, completed INTEGER NOT NULL CHECK(completed IN (0,1)),
 published INTEGER NOT NULL DEFAULT 0 CHECK(published IN (0,1)), published_at_utc INTEGER NULL);
""";
        command.ExecuteNonQuery();
        command.CommandText = """
CREATE TABLE IF NOT EXISTS held_removal_restore_link (
 group_id TEXT NOT NULL, successor_group TEXT NOT NULL,
 anchor_path TEXT NOT NULL, anchor_revision INTEGER NOT NULL, anchor_incarnation TEXT NOT NULL,
 PRIMARY KEY(group_id, successor_group));
""";
        command.ExecuteNonQuery();
        // Older completion tables predate publication tracking.
        command.CommandText = "PRAGMA table_info(held_removal_restore_completion);";
        var hasPublished = false;
        var hasPublishedAt = false;
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                hasPublished |= reader.GetString(1) == "published";
                hasPublishedAt |= reader.GetString(1) == "published_at_utc";
            }
        }
        if (!hasPublished)
        {
            command.CommandText = "ALTER TABLE held_removal_restore_completion ADD COLUMN published INTEGER NOT NULL DEFAULT 0 CHECK(published IN (0,1));";
            command.ExecuteNonQuery();
        }
        if (!hasPublishedAt)
        {
            command.CommandText = "ALTER TABLE held_removal_restore_completion ADD COLUMN published_at_utc INTEGER NULL;";
            command.ExecuteNonQuery();
        }
        // Backfills a time for receipts published before the column existed, so
        // PruneHeldRestoreCompletions can age them from this open on.
        command.CommandText = "UPDATE held_removal_restore_completion SET published_at_utc=$now WHERE published=1 AND published_at_utc IS NULL;";
        command.Parameters.AddWithValue("$now", HeldRestoreUtcNow().ToUnixTimeMilliseconds());
        command.ExecuteNonQuery();
        command.Parameters.Clear();

        // The two restore triggers are dropped and recreated on every open. Deleting a held row
        // retires groups anchored there or still unfinished at that path; an update that changes
        // revision, incarnation, kind or related path does the same. A retired group gets an
        // incomplete receipt only if it had an unfinished member. The epoch trigger and the
        // cleanup drop other epochs' rows.
        command.CommandText = """
DROP TRIGGER IF EXISTS held_removal_restore_v2_retire;
DROP TRIGGER IF EXISTS held_removal_restore_v2_invalidate;
CREATE TRIGGER held_removal_restore_v2_retire
AFTER DELETE ON unauthorized_local_mutation
BEGIN
  INSERT OR IGNORE INTO held_removal_restore_completion(group_id,completed)
   SELECT DISTINCT group_id,0 FROM held_removal_restore_v2 r
   WHERE (anchor_path=OLD.relative_path COLLATE BINARY OR
          (relative_path=OLD.relative_path COLLATE BINARY AND completed=0))
     AND EXISTS (SELECT 1 FROM held_removal_restore_v2 p WHERE p.group_id=r.group_id AND p.completed=0);
  DELETE FROM held_removal_restore_v2 WHERE group_id IN
   (SELECT group_id FROM held_removal_restore_v2
    WHERE anchor_path=OLD.relative_path COLLATE BINARY OR
          (relative_path=OLD.relative_path COLLATE BINARY AND completed=0));
END;
CREATE TRIGGER held_removal_restore_v2_invalidate
AFTER UPDATE ON unauthorized_local_mutation
WHEN OLD.revision<>NEW.revision OR OLD.incarnation<>NEW.incarnation OR
     OLD.mutation_kind<>NEW.mutation_kind OR OLD.related_path IS NOT NEW.related_path
BEGIN
  INSERT OR IGNORE INTO held_removal_restore_completion(group_id,completed)
   SELECT DISTINCT group_id,0 FROM held_removal_restore_v2 r
   WHERE (anchor_path=OLD.relative_path COLLATE BINARY OR relative_path=OLD.relative_path COLLATE BINARY)
     AND EXISTS (SELECT 1 FROM held_removal_restore_v2 p WHERE p.group_id=r.group_id AND p.completed=0);
  DELETE FROM held_removal_restore_v2 WHERE group_id IN
   (SELECT group_id FROM held_removal_restore_v2
    WHERE anchor_path=OLD.relative_path COLLATE BINARY OR relative_path=OLD.relative_path COLLATE BINARY);
END;

CREATE TRIGGER IF NOT EXISTS held_removal_restore_epoch_invalidate
AFTER UPDATE OF current_epoch ON authorization_epoch_state
WHEN OLD.current_epoch<>NEW.current_epoch
BEGIN
 INSERT OR IGNORE INTO held_removal_restore_completion(group_id,completed)
  SELECT DISTINCT group_id,0 FROM held_removal_restore_v2 WHERE authorization_epoch<>NEW.current_epoch AND completed=0;
 DELETE FROM held_removal_restore_v2 WHERE authorization_epoch<>NEW.current_epoch;
END;
INSERT OR IGNORE INTO held_removal_restore_completion(group_id,completed)
 SELECT DISTINCT group_id,0 FROM held_removal_restore_v2
 WHERE completed=0 AND authorization_epoch<>(SELECT current_epoch FROM authorization_epoch_state WHERE singleton=1);
DELETE FROM held_removal_restore_v2
 WHERE authorization_epoch<>(SELECT current_epoch FROM authorization_epoch_state WHERE singleton=1);

CREATE INDEX IF NOT EXISTS ix_local_rename_source_observation_path
 ON local_rename_source_observation(relative_path,released);
CREATE TRIGGER IF NOT EXISTS local_rename_source_release_v2
 AFTER DELETE ON unauthorized_local_mutation
 BEGIN
  UPDATE local_rename_source_observation SET released=1
   WHERE relative_path=OLD.relative_path AND released=0;
 END;
""";
        command.ExecuteNonQuery();
        migration.Commit();
    }

    /// <summary>
    /// Column names compare case-insensitively. The table and column text come from the constant
    /// arguments in ApplySchema.
    /// </summary>
    private void EnsureColumn(string table,string column,string declaration)
    {
        using var command=_connection.CreateCommand();
        command.CommandText="PRAGMA table_info("+table+");";
        using var reader=command.ExecuteReader();
        while(reader.Read())if(string.Equals(reader.GetString(1),column,StringComparison.OrdinalIgnoreCase))return;
        reader.Close();
        using var add=_connection.CreateCommand();add.CommandText=$"ALTER TABLE {table} ADD COLUMN {column} {declaration};";add.ExecuteNonQuery();
    }

    /// <summary>
    /// The column order must match the ten-column SELECT lists used throughout this class; any
    /// extra trailing columns are ignored.
    /// </summary>
    private static AuthorizationQuarantineEntry ReadEntry(SqliteDataReader reader)
    {
        var relativePath = reader.GetString(0);
        var mutationKind = reader.GetString(1);
        var contentHash = reader.IsDBNull(2) ? null : reader.GetString(2);
        var sizeBytes = reader.IsDBNull(3) ? (long?)null : reader.GetInt64(3);
        var lastWriteTicks = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4);
        var epoch = reader.GetInt32(5);
        var observed = DateTimeOffset.Parse(reader.GetString(6));
        var relatedPath = reader.IsDBNull(7) ? null : reader.GetString(7);
        var revision = reader.GetInt64(8);
        var incarnation = reader.GetString(9);
        return new AuthorizationQuarantineEntry(
            relativePath,
            mutationKind,
            contentHash,
            sizeBytes,
            lastWriteTicks,
            epoch,
            observed,
            relatedPath,
            revision,
            incarnation);
    }

    /// <summary>
    /// Example: "\docs\a.txt\" becomes "docs/a.txt". Empty or whitespace input, ".", a leading
    /// "../" and rooted paths throw ArgumentException.
    /// </summary>
    private static string Normalize(string relativePath)
    {
        var path = (relativePath ?? string.Empty)
            .Replace('\\', '/')
            .Trim('/');
        if (string.IsNullOrWhiteSpace(path) || path == "." || path.StartsWith("../", StringComparison.Ordinal) ||
            Path.IsPathRooted(path))
            throw new ArgumentException("A safe relative path is required.", nameof(relativePath));
        return path;
    }

    /// <summary>
    /// The backslash is escaped first, so the escapes added for % and _ are not doubled. Example:
    /// "a_b%" becomes "a\_b\%".
    /// </summary>
    private static string EscapeLike(string value) => value
        .Replace(@"\", @"\\", StringComparison.Ordinal)
        .Replace("%", @"\%", StringComparison.Ordinal)
        .Replace("_", @"\_", StringComparison.Ordinal);

    /// <summary>
    /// Runs under the lock, so no operation is mid-flight. Afterwards the peek reads as
    /// unauthorized, and every later storage access throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            Volatile.Write(ref _watcherAuthorization, 0);
            _connection.Dispose();
        }
    }
}
