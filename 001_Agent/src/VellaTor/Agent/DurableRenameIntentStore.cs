/*
 * Keeps a durable SQLite record of pending file and directory renames, per scope, so they survive
 * restarts and can fence, order and time out later local changes. The constructor creates the
 * schema, migrates older rows and imports rows from rename_hints before any other call runs.
 * Command binds the scope given at construction, and intent and identity rows are filtered by it.
 * Reserve and Expand write intents, DependOn links them, and Pending, ActiveSource, IsBlocked and
 * DependencyPending read them. Complete, StartAttempt, Retry and AdvanceOnline change their state.
 * Paths are matched first by an uppercase, slash-normalised key that indexes can use, then by
 * exact spelling with COLLATE BINARY.
 */
using Microsoft.Data.Sqlite;

namespace VellaTor.Agent;

internal sealed class DurableRenameIntentStore : IDisposable
{
    /// <summary>
    /// Owned by this instance and disposed in Dispose or when the constructor fails. Pooling is
    /// off, so disposing it closes the underlying connection instead of returning it to a pool.
    /// </summary>
    private readonly SqliteConnection _connection;
    /// <summary>
    /// Bound as $scope on every command from Command, so queries that filter on it ignore rows
    /// written by other scopes in the same file.
    /// </summary>
    private readonly string _scope;
    /// <summary>
    /// Used three ways: added to the online clock for a new intent's online_deadline_ticks, added
    /// to the creation time for child deadlines in Expand, and written as online_deadline_ticks
    /// during the backfill in Migrate.
    /// </summary>
    private readonly long _lifetimeTicks;
    /// <summary>
    /// This column order is the contract with ReadIntent, which reads by position from id at 0 to
    /// completed_ticks at 20. Adding or reordering a name here needs the same change there.
    /// </summary>
    private const string Columns = """
id,parent_id,old_path,new_path,is_directory,expansion_cursor,source_version,source_hash,
file_identity,authorization_epoch,authorized,origin,created_ticks,deadline_ticks,outcome,attempted,retry_at_ticks,
fence_released,online_deadline_ticks,hold_until_ticks,completed_ticks
""";
    /// <summary>
    /// Matches a pending intent whose fence is still held and whose destination key is either the
    /// path's own key ($exact) or a directory key among its ancestors. PathCommand replaces
    /// __KEYS__. INDEXED BY makes SQLite fail the statement, rather than scan, if
    /// ix_rename_fence_v2 cannot be used.
    /// </summary>
    internal const string BlockedQuery = """
SELECT EXISTS(SELECT 1 FROM rename_intent_v1 INDEXED BY ix_rename_fence_v2
WHERE scope=$scope AND new_key IN (__KEYS__) AND outcome='pending' AND fence_released=0
    AND (new_key=$exact OR is_directory=1));
""";

    // Test hook invoked before each operation.
    internal Action? BeforeOperation { get; set; }

    /// <summary>
    /// Every scoped command is built here. It runs the test hook first, attaches the optional
    /// transaction so the statement joins it, and binds $scope, so callers add only their own
    /// parameters. The caller disposes the returned command.
    /// </summary>
    private SqliteCommand Command(string sql, SqliteTransaction? transaction = null)
    {
        BeforeOperation?.Invoke();
        var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.Add("$scope", SqliteType.Text).Value = _scope;
        return command;
    }

    /// <summary>
    /// Scope and lifetime are fixed for the life of the instance. now is used only as the timestamp
    /// for backfilled and imported rows.
    /// </summary>
    public DurableRenameIntentStore(string path, string scope, DateTimeOffset now, TimeSpan lifetime)
    {
        _scope = scope;
        _lifetimeTicks = lifetime.Ticks;
        SyncRootGuard.CreateDirectoryForDb(path);
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Pooling = false
        }.ConnectionString);
        // If opening, schema creation, migration or import fails, the connection is disposed
        // before rethrowing, because no instance will exist to dispose it later.
        try
        {
            _connection.Open();
            using var schema = _connection.CreateCommand();
            // Uses WAL with synchronous NORMAL and a 1000 ms busy timeout. Every table and index
            // uses IF NOT EXISTS, so reopening an existing database changes nothing here.
            schema.CommandText = """
PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;
PRAGMA busy_timeout=1000;
CREATE TABLE IF NOT EXISTS rename_intent_v1(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    scope TEXT NOT NULL,
    dedup_key TEXT NOT NULL,
    parent_id INTEGER NULL,
    old_path TEXT NOT NULL,
    new_path TEXT NOT NULL,
    is_directory INTEGER NOT NULL,
    expansion_cursor TEXT NOT NULL DEFAULT '',
    source_version INTEGER NOT NULL,
    source_hash TEXT NULL,
    file_identity TEXT NULL,
    authorization_epoch INTEGER NOT NULL,
    authorized INTEGER NOT NULL,
    origin TEXT NOT NULL,
    created_ticks INTEGER NOT NULL,
    deadline_ticks INTEGER NOT NULL,
    outcome TEXT NOT NULL DEFAULT 'pending',
    attempted INTEGER NOT NULL DEFAULT 0,
    retry_at_ticks INTEGER NOT NULL DEFAULT 0,
    notice_mask INTEGER NOT NULL DEFAULT 0,
    UNIQUE(scope, dedup_key));
CREATE INDEX IF NOT EXISTS ix_rename_intent_pending_v1
    ON rename_intent_v1(scope, outcome, is_directory, retry_at_ticks, id);
CREATE INDEX IF NOT EXISTS ix_rename_intent_parent_v1 ON rename_intent_v1(parent_id);
CREATE TABLE IF NOT EXISTS rename_intent_dependency_v1(
    intent_id INTEGER PRIMARY KEY,
    predecessor_id INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS rename_identity_v1(
    scope TEXT NOT NULL,
    relative_path TEXT NOT NULL,
    file_identity TEXT NOT NULL,
    root_identity TEXT NOT NULL,
    source_version INTEGER NOT NULL,
    source_hash TEXT NOT NULL,
    authorization_epoch INTEGER NOT NULL,
    observed_intent_id INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY(scope, relative_path));
CREATE INDEX IF NOT EXISTS ix_rename_identity_object_v1
    ON rename_identity_v1(scope, file_identity, root_identity);
CREATE TABLE IF NOT EXISTS rename_hints(
    old_relative_path TEXT NOT NULL,
    new_relative_path TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    PRIMARY KEY(old_relative_path, new_relative_path));
""";
            schema.ExecuteNonQuery();
            // Migrate must run before ImportLegacy. Reserve writes the key and hold columns that
            // Migrate adds, and it reads the rename_runtime_v2 row that Migrate seeds.
            Migrate(now);
            ImportLegacy(now, lifetime);
        }
        catch
        {
            _connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Inserts only if no row has the same (scope, dedup_key). On a duplicate nothing changes and
    /// the existing row's id comes back, so repeating a reservation keeps the first values.
    /// Example: created at T with the online clock at 5 minutes and a 10-minute lifetime gives
    /// online_deadline_ticks of 15 minutes and hold_until_ticks of T plus 24 hours.
    /// </summary>
    public long Reserve(
        string key, string oldPath, string newPath, bool directory, int version, string? hash, string? identity,
        LocalMutationAuthorizationObservation authorization, string origin, long createdTicks, long deadlineTicks,
        long? parentId = null, SqliteTransaction? transaction = null)
    {
        using var command = Command("""
INSERT INTO rename_intent_v1(scope,dedup_key,parent_id,old_path,new_path,is_directory,
    source_version,source_hash,file_identity,authorization_epoch,authorized,origin,created_ticks,deadline_ticks,
    old_key,new_key,online_deadline_ticks,hold_until_ticks)
VALUES($scope,$key,$parent,$old,$new,$dir,$version,$hash,$identity,$epoch,$authorized,$origin,$created,$deadline,
    $oldKey,$newKey,(SELECT active_ticks FROM rename_runtime_v2 WHERE scope=$scope)+$lifetime,$holdUntil)
ON CONFLICT(scope,dedup_key) DO NOTHING;
SELECT id FROM rename_intent_v1 WHERE scope=$scope AND dedup_key=$key;
""", transaction);
        command.Parameters.Add("$key", SqliteType.Text).Value = key;
        command.Parameters.Add("$parent", SqliteType.Integer).Value = (object?)parentId ?? DBNull.Value;
        command.Parameters.Add("$old", SqliteType.Text).Value = oldPath;
        command.Parameters.Add("$new", SqliteType.Text).Value = newPath;
        command.Parameters.Add("$dir", SqliteType.Integer).Value = directory ? 1 : 0;
        command.Parameters.Add("$version", SqliteType.Integer).Value = version;
        command.Parameters.Add("$hash", SqliteType.Text).Value = (object?)hash ?? DBNull.Value;
        command.Parameters.Add("$identity", SqliteType.Text).Value = (object?)identity ?? DBNull.Value;
        command.Parameters.Add("$epoch", SqliteType.Integer).Value = authorization.Epoch;
        command.Parameters.Add("$authorized", SqliteType.Integer).Value = authorization.Authorized ? 1 : 0;
        command.Parameters.Add("$origin", SqliteType.Text).Value = origin;
        command.Parameters.Add("$created", SqliteType.Integer).Value = createdTicks;
        command.Parameters.Add("$deadline", SqliteType.Integer).Value = deadlineTicks;
        // Keys are stored beside the exact paths so lookups can use indexes case-insensitively and
        // then recheck the spelling.
        command.Parameters.Add("$oldKey", SqliteType.Text).Value = PathKey(oldPath);
        command.Parameters.Add("$newKey", SqliteType.Text).Value = PathKey(newPath);
        command.Parameters.Add("$lifetime", SqliteType.Integer).Value = _lifetimeTicks;
        command.Parameters.Add("$holdUntil", SqliteType.Integer).Value = createdTicks + SourceHoldWindow.Ticks;
        // The trailing SELECT supplies the id, whether the row was just inserted or already
        // existed.
        return Convert.ToInt64(command.ExecuteScalar());
    }

    // Reservation and dependency creation share one transaction.
    public long ReserveOrdered(
        string key, string oldPath, string newPath, bool directory, int version, string? hash, string? identity,
        LocalMutationAuthorizationObservation authorization, string origin, long createdTicks, long deadlineTicks,
        long? predecessorId)
    {
        using var transaction = _connection.BeginTransaction();
        var id = Reserve(key, oldPath, newPath, directory, version, hash, identity, authorization, origin,
            createdTicks, deadlineTicks, transaction: transaction);
        // When Reserve hits an existing row, id is that older row's id. DependOn then links it
        // only if that id is greater than the predecessor's and the row has no link yet.
        if (predecessorId is long previous)
            DependOn(id, previous, transaction);
        transaction.Commit();
        return id;
    }

    /// <summary>
    /// Returns null when the id does not exist or belongs to another scope.
    /// </summary>
    public RenameIntent? Get(long id)
    {
        using var command = Command($"SELECT {Columns} FROM rename_intent_v1 WHERE scope=$scope AND id=$id;");
        command.Parameters.Add("$id", SqliteType.Integer).Value = id;
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadIntent(reader) : null;
    }

    /// <summary>
    /// Returns due pending intents of one kind only: directoryOnly=false yields files, not
    /// everything. Rows are ordered by retry time, then id, and limit is clamped to 1..128, so 0
    /// becomes 1 and 500 becomes 128.
    /// </summary>
    public IReadOnlyList<RenameIntent> Pending(bool directoryOnly, long now, int limit = 64)
    {
        using var command = Command($"""
SELECT {Columns} FROM rename_intent_v1
WHERE scope=$scope AND outcome='pending' AND is_directory=$dir AND retry_at_ticks<=$now
ORDER BY retry_at_ticks,id LIMIT $limit;
""");
        command.Parameters.Add("$dir", SqliteType.Integer).Value = directoryOnly ? 1 : 0;
        command.Parameters.Add("$now", SqliteType.Integer).Value = now;
        command.Parameters.Add("$limit", SqliteType.Integer).Value = Math.Clamp(limit, 1, 128);
        using var reader = command.ExecuteReader();
        var result = new List<RenameIntent>();
        while (reader.Read()) result.Add(ReadIntent(reader));
        return result;
    }

    /// <summary>
    /// True when this scope has at least one row in rename_identity_v1, which Remember writes.
    /// </summary>
    public bool HasIdentityHistory()
    {
        using var command = Command("SELECT EXISTS(SELECT 1 FROM rename_identity_v1 WHERE scope=$scope);");
        return Convert.ToInt64(command.ExecuteScalar()) != 0;
    }

    /// <summary>
    /// Looks for an intent with exactly this source and destination spelling, source version and
    /// authorization epoch whose id is above afterIntentId, such as a watermark stored by Remember.
    /// The key columns narrow the candidates, and the BINARY comparisons reject paths that differ
    /// only in case or slash style.
    /// </summary>
    public bool HasObservedPair(string source, string destination, int version, int epoch, long afterIntentId)
    {
        using var command = Command("""
SELECT EXISTS(SELECT 1 FROM rename_intent_v1 WHERE scope=$scope AND old_key=$old AND new_key=$new
    AND old_path=$source COLLATE BINARY AND new_path=$destination COLLATE BINARY
    AND source_version=$version AND authorization_epoch=$epoch AND id>$after);
""");
        command.Parameters.Add("$old", SqliteType.Text).Value = PathKey(source);
        command.Parameters.Add("$new", SqliteType.Text).Value = PathKey(destination);
        command.Parameters.Add("$source", SqliteType.Text).Value = source;
        command.Parameters.Add("$destination", SqliteType.Text).Value = destination;
        command.Parameters.Add("$version", SqliteType.Integer).Value = version;
        command.Parameters.Add("$epoch", SqliteType.Integer).Value = epoch;
        command.Parameters.Add("$after", SqliteType.Integer).Value = afterIntentId;
        return Convert.ToInt64(command.ExecuteScalar()) != 0;
    }

    /// <summary>
    /// Finds the newest intent that still holds this path as its source, either by exact spelling
    /// or as a path under a directory intent's old_path. Example: "A/b/c.txt" gives the keys
    /// A/B/C.TXT, A/B and A, and a directory intent with old_path "A/b" matches because the path
    /// starts with "A/b/". Only pending, accepted or expanded rows still inside their hold window
    /// count.
    /// </summary>
    public RenameIntent? ActiveSource(string path, long nowTicks)
    {
        using var command = PathCommand($"""
SELECT {Columns} FROM rename_intent_v1 INDEXED BY ix_rename_source_v2
WHERE scope=$scope AND old_key IN (__KEYS__)
    AND (old_path=$spelling COLLATE BINARY OR
        (is_directory=1 AND substr($spelling,1,length(old_path)+1)=old_path||'/' COLLATE BINARY))
    AND outcome IN ('pending','accepted','expanded') AND hold_until_ticks>$now
ORDER BY id DESC LIMIT 1;
""", path);
        command.Parameters.Add("$now", SqliteType.Integer).Value = nowTicks;
        command.Parameters.Add("$spelling", SqliteType.Text).Value = path;
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadIntent(reader) : null;
    }
    /// <summary>
    /// Uses the current UTC time, so the answer turns false once SourceHoldWindow has passed since
    /// the intent's creation.
    /// </summary>
    public bool HasObservedSource(string path) => ActiveSource(path, DateTimeOffset.UtcNow.UtcTicks) is not null;

    /// <summary>
    /// Returns the newest intent whose destination has this exact spelling, whatever its outcome or
    /// age. The key comparison lets ix_rename_destination_v2 find the candidates.
    /// </summary>
    public RenameIntent? PriorDestination(string path)
    {
        using var command = Command($"SELECT {Columns} FROM rename_intent_v1 INDEXED BY ix_rename_destination_v2 WHERE scope=$scope AND new_key=$path AND new_path=$spelling COLLATE BINARY ORDER BY id DESC LIMIT 1;");
        command.Parameters.Add("$path", SqliteType.Text).Value = PathKey(path);
        command.Parameters.Add("$spelling", SqliteType.Text).Value = path;
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadIntent(reader) : null;
    }
    /// <summary>
    /// Adds at most one predecessor per intent, because intent_id is the primary key and INSERT OR
    /// IGNORE keeps the first link. The link is written only if the intent exists in this scope.
    /// </summary>
    private void DependOn(long intentId, long predecessorId, SqliteTransaction transaction)
    {
        if (predecessorId >= intentId) return; // Only earlier predecessors, so dependencies cannot form cycles.
        using var command = Command("""
INSERT OR IGNORE INTO rename_intent_dependency_v1(intent_id,predecessor_id)
SELECT $id,$previous WHERE EXISTS(SELECT 1 FROM rename_intent_v1 WHERE scope=$scope AND id=$id);
""", transaction);
        command.Parameters.Add("$id", SqliteType.Integer).Value = intentId;
        command.Parameters.Add("$previous", SqliteType.Integer).Value = predecessorId;
        command.ExecuteNonQuery();
    }

    // A branch remains ordered through pending descendants of its rename root.
    public bool DependencyPending(RenameIntent intent)
    {
        // Checks links on the intent and on its parent, so a child made by Expand waits on
        // whatever its directory intent waits on. A predecessor blocks while it is pending or
        // while any intent it expanded is pending. With no parent, $parent is NULL and that
        // comparison never matches.
        using var command = Command("""
SELECT EXISTS(SELECT 1 FROM rename_intent_dependency_v1 d JOIN rename_intent_v1 p ON p.id=d.predecessor_id
WHERE p.scope=$scope AND (d.intent_id=$id OR d.intent_id=$parent) AND
    (p.outcome='pending' OR EXISTS(SELECT 1 FROM rename_intent_v1 c WHERE c.parent_id=p.id AND c.outcome='pending')));
""");
        command.Parameters.Add("$id", SqliteType.Integer).Value = intent.Id;
        command.Parameters.Add("$parent", SqliteType.Integer).Value = (object?)intent.ParentId ?? DBNull.Value;
        return Convert.ToInt64(command.ExecuteScalar()) != 0;
    }

    // Rebases destinations under oldPath onto newPath, but only when none of
    // them was attempted, finished, or authorized under another epoch.
    public bool RebaseUnattempted(string oldPath, string newPath, bool directory, int authorizationEpoch)
    {
        var oldKey = PathKey(oldPath);
        var newKey = PathKey(newPath);
        // The check and the update share one transaction. Returning false disposes it uncommitted,
        // so no row moves if any matching row is attempted, not pending or expanded, unauthorized,
        // or from another epoch.
        using var transaction = _connection.BeginTransaction();
        using (var check = Command("""
SELECT EXISTS(SELECT 1 FROM rename_intent_v1 WHERE scope=$scope AND (new_key=$old OR ($dir=1 AND new_key >= $prefix AND new_key < $end))
AND (new_path=$spelling COLLATE BINARY OR
    ($dir=1 AND substr(new_path,1,length($spelling)+1)=$spelling||'/' COLLATE BINARY)) AND
    (attempted<>0 OR outcome NOT IN ('pending','expanded') OR authorized<>1 OR authorization_epoch<>$epoch));
""", transaction))
        {
            AddRange(check, oldKey, directory);
            check.Parameters.Add("$spelling", SqliteType.Text).Value = oldPath;
            check.Parameters.Add("$epoch", SqliteType.Integer).Value = authorizationEpoch;
            if (Convert.ToInt64(check.ExecuteScalar()) != 0) return false;
        }
        // Replaces the old prefix with the new one in both columns. Example: rebasing directory
        // "Docs/A" to "Docs/B" turns new_path "Docs/A/x.txt" into "Docs/B/x.txt" and new_key
        // "DOCS/A/X.TXT" into "DOCS/B/X.TXT". The method returns true only when at least one row
        // moved.
        using var update = Command("""
UPDATE rename_intent_v1 SET new_path=$new||substr(new_path,length($spelling)+1),
    new_key=$newKey||substr(new_key,length($old)+1)
WHERE scope=$scope AND attempted=0 AND outcome IN ('pending','expanded') AND (new_key=$old OR ($dir=1 AND new_key >= $prefix AND new_key < $end))
AND (new_path=$spelling COLLATE BINARY OR
    ($dir=1 AND substr(new_path,1,length($spelling)+1)=$spelling||'/' COLLATE BINARY));
""", transaction);
        AddRange(update, oldKey, directory);
        update.Parameters.Add("$new", SqliteType.Text).Value = newPath;
        update.Parameters.Add("$newKey", SqliteType.Text).Value = newKey;
        update.Parameters.Add("$spelling", SqliteType.Text).Value = oldPath;
        var rows = update.ExecuteNonQuery();
        transaction.Commit();
        return rows > 0;
    }
    /// <summary>
    /// Binds $old for the exact key and, for directories, the half-open range from key + "/" to key
    /// + "0". Because '0' is the character right after '/', the range holds every key starting with
    /// key + "/" under binary ordering: "DOCS/A/X" is inside, "DOCS/AB" is not.
    /// </summary>
    private static void AddRange(SqliteCommand command, string key, bool directory)
    {
        command.Parameters.Add("$old", SqliteType.Text).Value = key;
        command.Parameters.Add("$dir", SqliteType.Integer).Value = directory ? 1 : 0;
        command.Parameters.Add("$prefix", SqliteType.Text).Value = key + "/";
        command.Parameters.Add("$end", SqliteType.Text).Value = key + "0";
    }

    /// <summary>
    /// True while a pending rename with a held fence targets this path's key or an ancestor
    /// directory's key. Matching uses keys only, so spellings that differ in case or slash style
    /// block each other. Complete, a complete Expand, or AdvanceOnline at the online deadline
    /// releases the fence.
    /// </summary>
    public bool IsBlocked(string path)
    {
        using var command = PathCommand(BlockedQuery, path);
        return Convert.ToInt64(command.ExecuteScalar()) != 0;
    }
    // Query plan details of the blocked query.
    internal IReadOnlyList<string> ExplainBlockedQuery(string path)
    {
        // Each plan row's detail text is column 3 of EXPLAIN QUERY PLAN output, which shows
        // whether ix_rename_fence_v2 is chosen.
        using var command = PathCommand("EXPLAIN QUERY PLAN " + BlockedQuery, path);
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read()) rows.Add(reader.GetString(3));
        return rows;
    }

    /// <summary>
    /// Expands __KEYS__ into one parameter per ancestor key and binds $exact to the path's own key,
    /// which AncestorKeys always yields first. Example: "a/b/c" gives $k0=A/B/C, $k1=A/B and $k2=A.
    /// </summary>
    private SqliteCommand PathCommand(string sql, string path)
    {
        var keys = AncestorKeys(path).ToArray();
        var names = keys.Select((_, index) => "$k" + index).ToArray();
        var command = Command(sql.Replace("__KEYS__", string.Join(",", names), StringComparison.Ordinal));
        for (var i = 0; i < keys.Length; i++) command.Parameters.Add(names[i], SqliteType.Text).Value = keys[i];
        command.Parameters.Add("$exact", SqliteType.Text).Value = keys[0];
        return command;
    }

    /// <summary>
    /// Backslashes become '/', trailing slashes are removed and letters are upper-cased with the
    /// invariant culture, so "docs\a.txt/" and "DOCS/a.txt" share the key "DOCS/A.TXT".
    /// </summary>
    internal static string PathKey(string path) => path.Replace('\\', '/').TrimEnd('/').ToUpperInvariant();
    /// <summary>
    /// Yields the full key, then each shorter prefix ending before a '/', longest first. The loop
    /// stops at slash index 0, so "/x/y" yields "/X/Y" and "/X" but no empty key. A key without '/'
    /// yields only itself.
    /// </summary>
    private static IEnumerable<string> AncestorKeys(string path)
    {
        var key = PathKey(path);
        yield return key;
        var slash = key.LastIndexOf('/');
        while (slash > 0) { yield return key[..slash]; slash = key.LastIndexOf('/', slash - 1); }
    }

    /// <summary>
    /// Writes one page of a directory intent's children and advances the parent in one transaction.
    /// Only children with a last-synced hash that canAnnounce accepts get a file intent. The dedup
    /// key holds the parent id and child path, so replaying a page adds no duplicates.
    /// </summary>
    public void Expand(RenameIntent parent, IReadOnlyList<LocalStateEntry> page, bool complete, Func<LocalStateEntry, bool> canAnnounce, long? expandedAtTicks = null, Func<LocalStateEntry, SqliteTransaction, string?>? sourceIdentity = null)
    {
        using var transaction = _connection.BeginTransaction();
        foreach (var child in page)
        {
            if (child.LastSyncedHash is not null && canAnnounce(child))
            {
                // The child's relative path is expected to start with parent.OldPath, and the
                // suffix keeps its leading '/'. Example: parent "A" to "B" with child "A/x.txt"
                // gives destination "B/x.txt".
                var suffix = child.RelativePath[parent.OldPath.Length..];
                Reserve($"child:{parent.Id}:{child.RelativePath}", child.RelativePath,
                    parent.NewPath + suffix, false, child.Version, child.LastSyncedHash,
                    sourceIdentity?.Invoke(child, transaction),
                    new LocalMutationAuthorizationObservation(parent.AuthorizationEpoch, parent.Authorized),
                    "child", expandedAtTicks ?? parent.CreatedTicks,
                    (expandedAtTicks ?? parent.CreatedTicks) + _lifetimeTicks, parent.Id, transaction);
            }
        }
        // Applies only while the parent is pending. A complete expansion marks it expanded and
        // releases its fence; otherwise it stays pending, with the cursor on the page's last
        // child, or unchanged for an empty page.
        using var command = Command("UPDATE rename_intent_v1 SET expansion_cursor=$cursor,outcome=$outcome,\n    fence_released=CASE WHEN $outcome='expanded' THEN 1 ELSE fence_released END\nWHERE scope=$scope AND id=$id AND outcome='pending';", transaction);
        command.Parameters.Add("$cursor", SqliteType.Text).Value = page.Count == 0 ? parent.Cursor : page[^1].RelativePath;
        command.Parameters.Add("$outcome", SqliteType.Text).Value = complete ? "expanded" : "pending";
        command.Parameters.Add("$id", SqliteType.Integer).Value = parent.Id;
        command.ExecuteNonQuery(); transaction.Commit();
    }

    /// <summary>
    /// Moves a pending intent to the given outcome, releases its fence and stamps completed_ticks,
    /// where 0 means the current UTC time. Returns false when the intent is missing, in another
    /// scope or no longer pending, so only the first completion takes effect.
    /// </summary>
    public bool Complete(long id, string outcome, long nowTicks = 0)
    {
        using var command = Command("UPDATE rename_intent_v1 SET outcome=$outcome,fence_released=1,completed_ticks=$now\nWHERE scope=$scope AND id=$id AND outcome='pending';");
        command.Parameters.Add("$id", SqliteType.Integer).Value = id;
        command.Parameters.Add("$outcome", SqliteType.Text).Value = outcome;
        command.Parameters.Add("$now", SqliteType.Integer).Value = nowTicks == 0 ? DateTimeOffset.UtcNow.UtcTicks : nowTicks;
        return command.ExecuteNonQuery() == 1;
    }
    /// <summary>
    /// Once a pending intent is marked attempted, RebaseUnattempted refuses to move its
    /// destination.
    /// </summary>
    public void StartAttempt(long id)
    {
        using var command = Command("UPDATE rename_intent_v1 SET attempted=1 WHERE scope=$scope AND id=$id AND outcome='pending';");
        command.Parameters.Add("$id", SqliteType.Integer).Value = id;
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Pending skips the intent until retryAt, and among due rows an earlier retry time sorts
    /// first.
    /// </summary>
    public void Retry(long id, long retryAt)
    {
        using var command = Command("UPDATE rename_intent_v1 SET retry_at_ticks=$retry\nWHERE scope=$scope AND id=$id AND outcome='pending';");
        command.Parameters.Add("$id", SqliteType.Integer).Value = id;
        command.Parameters.Add("$retry", SqliteType.Integer).Value = retryAt;
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Adds elapsed time to the scope's online clock and, in the same transaction, releases the
    /// fence on every pending intent whose online deadline is reached. Deadlines count only time
    /// reported here, not wall time. Example: clock 0 and a 10-minute lifetime give a deadline of
    /// 10 minutes, and two 6-minute calls reach 12 and release it. Zero or negative elapsed does
    /// nothing.
    /// </summary>
    public void AdvanceOnline(TimeSpan elapsed)
    {
        if (elapsed <= TimeSpan.Zero) return;
        using var transaction = _connection.BeginTransaction();
        using (var add = Command("UPDATE rename_runtime_v2 SET active_ticks=active_ticks+$elapsed WHERE scope=$scope;", transaction))
        {
            add.Parameters.Add("$elapsed", SqliteType.Integer).Value = elapsed.Ticks; add.ExecuteNonQuery();
        }
        using var locks = Command("UPDATE rename_intent_v1 SET fence_released=1\nWHERE scope=$scope AND outcome='pending' AND fence_released=0\n    AND online_deadline_ticks <= (SELECT active_ticks FROM rename_runtime_v2 WHERE scope=$scope);", transaction);
        locks.ExecuteNonQuery(); transaction.Commit();
    }

    /// <summary>
    /// Deletes up to 128 finished intents per call. An intent qualifies if it has a terminal
    /// outcome, or is expanded with no pending child. It must also be older than TerminalRetention,
    /// measured from the later of its creation and completion, be past its hold, and have no
    /// pending dependent. Example: completed eight days ago and past its hold means deleted; six
    /// days means kept. Up to 128 orphaned dependency rows are then removed.
    /// </summary>
    public void Prune(long nowTicks)
    {
        using var command = Command("""
DELETE FROM rename_intent_v1 WHERE id IN (
    SELECT i.id FROM rename_intent_v1 i WHERE i.scope=$scope
        AND (i.outcome NOT IN ('pending','expanded') OR
            (i.outcome='expanded' AND NOT EXISTS(SELECT 1 FROM rename_intent_v1 c WHERE c.parent_id=i.id AND c.outcome='pending')))
        AND max(i.created_ticks,i.completed_ticks) < $before AND i.hold_until_ticks < $now
        AND NOT EXISTS(SELECT 1 FROM rename_intent_dependency_v1 d
            JOIN rename_intent_v1 child ON child.id=d.intent_id
            WHERE d.predecessor_id=i.id AND child.outcome='pending')
    LIMIT 128);
DELETE FROM rename_intent_dependency_v1 WHERE intent_id IN (
    SELECT d.intent_id FROM rename_intent_dependency_v1 d
    WHERE NOT EXISTS(SELECT 1 FROM rename_intent_v1 i WHERE i.id=d.intent_id) LIMIT 128);
""");
        command.Parameters.Add("$before", SqliteType.Integer).Value = nowTicks - TerminalRetention.Ticks;
        command.Parameters.Add("$now", SqliteType.Integer).Value = nowTicks;
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Reserve adds this to the creation time. ActiveSource reports intents only inside this
    /// window, and Prune keeps them until it ends.
    /// </summary>
    internal static readonly TimeSpan SourceHoldWindow = TimeSpan.FromHours(24);
    /// <summary>
    /// Minimum age, counted from creation or completion, before Prune deletes a finished intent.
    /// </summary>
    internal static readonly TimeSpan TerminalRetention = TimeSpan.FromDays(7);

    // One-time notice gate per version, independent of rename intents.
    public bool TakeFolderVersionNotice(string version)
    {
        // Returns true only for the first call per scope and version, because the insert is
        // ignored once that primary key exists.
        using var command = Command("INSERT OR IGNORE INTO rename_notice_v2(scope,version) VALUES($scope,$version);");
        command.Parameters.Add("$version", SqliteType.Text).Value = version;
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Sets the given bits in notice_mask and returns true only if none of them were set before, so
    /// each notice is taken once per intent. UnreportedTimeouts checks bit 1.
    /// </summary>
    public bool TakeNotice(long id, int mask)
    {
        using var command = Command("UPDATE rename_intent_v1 SET notice_mask=notice_mask|$mask\nWHERE scope=$scope AND id=$id AND (notice_mask & $mask)=0;");
        command.Parameters.Add("$id", SqliteType.Integer).Value = id;
        command.Parameters.Add("$mask", SqliteType.Integer).Value = mask;
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Reads by position, in the column order of the SELECTs in IdentityAt and FindIdentity.
    /// </summary>
    private static RenameIdentityCheckpoint ReadIdentity(SqliteDataReader reader) => new(
        reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3), reader.GetString(4), reader.GetInt32(5), reader.GetInt64(6));

    /// <summary>
    /// Looks up the checkpoint for this exact relative path, without key normalisation. The
    /// optional transaction lets the read join one the caller already holds.
    /// </summary>
    public RenameIdentityCheckpoint? IdentityAt(string path, SqliteTransaction? transaction = null)
    {
        using var command = Command("""
SELECT relative_path,file_identity,root_identity,source_version,source_hash,authorization_epoch,observed_intent_id
FROM rename_identity_v1 WHERE scope=$scope AND relative_path=$path;
""", transaction);
        command.Parameters.Add("$path", SqliteType.Text).Value = path;
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadIdentity(reader) : null;
    }

    /// <summary>
    /// Returns at most three checkpoints for a file identity within a root identity, ordered by
    /// path.
    /// </summary>
    public IReadOnlyList<RenameIdentityCheckpoint> FindIdentity(string identity, string rootIdentity)
    {
        using var command = Command("""
SELECT relative_path,file_identity,root_identity,source_version,source_hash,authorization_epoch,observed_intent_id
FROM rename_identity_v1 WHERE scope=$scope AND file_identity=$identity AND root_identity=$root
ORDER BY relative_path LIMIT 3;
""");
        command.Parameters.Add("$identity", SqliteType.Text).Value = identity;
        command.Parameters.Add("$root", SqliteType.Text).Value = rootIdentity;
        using var reader = command.ExecuteReader();
        var rows = new List<RenameIdentityCheckpoint>();
        while (reader.Read()) rows.Add(ReadIdentity(reader));
        return rows;
    }

    /// <summary>
    /// Makes the checkpoint the only path for its file and root identity: other paths with that
    /// pair are deleted, then this path's row is inserted or overwritten, in one transaction.
    /// observed_intent_id records the scope's highest intent id at that moment, or 0 when there is
    /// none, so any intent with a larger id was reserved afterwards.
    /// </summary>
    public void Remember(RenameIdentityCheckpoint checkpoint)
    {
        using var transaction = _connection.BeginTransaction();
        using var command = Command("""
DELETE FROM rename_identity_v1 WHERE scope=$scope AND file_identity=$identity AND root_identity=$root
    AND relative_path<>$path;
INSERT INTO rename_identity_v1(scope,relative_path,file_identity,root_identity,source_version,source_hash,authorization_epoch,observed_intent_id)
VALUES($scope,$path,$identity,$root,$version,$hash,$epoch,
    (SELECT coalesce(max(id),0) FROM rename_intent_v1 WHERE scope=$scope))
ON CONFLICT(scope,relative_path) DO UPDATE SET file_identity=excluded.file_identity,
    root_identity=excluded.root_identity,source_version=excluded.source_version,
    source_hash=excluded.source_hash,authorization_epoch=excluded.authorization_epoch,observed_intent_id=excluded.observed_intent_id;
""", transaction);
        command.Parameters.Add("$path", SqliteType.Text).Value = checkpoint.Path;
        command.Parameters.Add("$identity", SqliteType.Text).Value = checkpoint.Identity;
        command.Parameters.Add("$root", SqliteType.Text).Value = checkpoint.RootIdentity;
        command.Parameters.Add("$version", SqliteType.Integer).Value = checkpoint.Version;
        command.Parameters.Add("$hash", SqliteType.Text).Value = checkpoint.Hash;
        command.Parameters.Add("$epoch", SqliteType.Integer).Value = checkpoint.AuthorizationEpoch;
        command.ExecuteNonQuery(); transaction.Commit();
    }

    public IReadOnlyList<RenameIntent> UnreportedTimeouts()
    {
        // Lists up to 64 pending intents whose fence was released without completing, oldest
        // first. It skips those whose root intent, meaning the parent or the intent itself when it
        // has none, already has notice bit 1 set. AdvanceOnline and the one-time recovery in
        // Migrate put rows in this state.
        using var command = Command($"""
SELECT {Columns} FROM rename_intent_v1 i WHERE scope=$scope AND outcome='pending' AND fence_released=1
AND NOT EXISTS(SELECT 1 FROM rename_intent_v1 p WHERE p.scope=$scope
    AND p.id=coalesce(i.parent_id,i.id) AND (p.notice_mask & 1)<>0)
ORDER BY id LIMIT 64;
""");
        using var reader = command.ExecuteReader();
        var rows = new List<RenameIntent>();
        while (reader.Read()) rows.Add(ReadIntent(reader));
        return rows;
    }

    /// <summary>
    /// Each step checks before it changes anything, so running this on every open does nothing once
    /// the database is current.
    /// </summary>
    private void Migrate(DateTimeOffset now)
    {
        using (var runtime = _connection.CreateCommand())
        {
            runtime.CommandText = """
CREATE TABLE IF NOT EXISTS rename_runtime_v2(scope TEXT PRIMARY KEY, active_ticks INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS rename_notice_v2(scope TEXT NOT NULL, version TEXT NOT NULL, PRIMARY KEY(scope,version));
CREATE TABLE IF NOT EXISTS rename_schema_v2(id INTEGER PRIMARY KEY CHECK(id=1));
""";
            runtime.ExecuteNonQuery();
        }
        foreach (var (name, type) in new[] {("old_key","TEXT NULL"),("new_key","TEXT NULL"),("fence_released","INTEGER NOT NULL DEFAULT 0"),("online_deadline_ticks","INTEGER NOT NULL DEFAULT 0"),("hold_until_ticks","INTEGER NOT NULL DEFAULT 0"),("completed_ticks","INTEGER NOT NULL DEFAULT 0")})
        {
            using var exists = _connection.CreateCommand();
            exists.CommandText = "SELECT count(*) FROM pragma_table_info('rename_intent_v1') WHERE name=$column;";
            exists.Parameters.Add("$column", SqliteType.Text).Value = name;
            if (Convert.ToInt64(exists.ExecuteScalar()) != 0) continue;
            using var alter = _connection.CreateCommand(); alter.CommandText = $"ALTER TABLE rename_intent_v1 ADD COLUMN {name} {type};"; alter.ExecuteNonQuery();
        }
        using (var indexes = _connection.CreateCommand())
        {
            indexes.CommandText = """
CREATE INDEX IF NOT EXISTS ix_rename_keys_missing_v2 ON rename_intent_v1(old_key,id);
CREATE INDEX IF NOT EXISTS ix_rename_fence_v2 ON rename_intent_v1(scope,new_key,outcome,fence_released,is_directory);
CREATE INDEX IF NOT EXISTS ix_rename_destination_v2 ON rename_intent_v1(scope,new_key,id DESC);
CREATE INDEX IF NOT EXISTS ix_rename_source_v2 ON rename_intent_v1(scope,old_key,id DESC);
CREATE INDEX IF NOT EXISTS ix_rename_pair_v2 ON rename_intent_v1(scope,old_key,new_key,source_version,authorization_epoch,id);
CREATE INDEX IF NOT EXISTS ix_rename_parent_outcome_v2 ON rename_intent_v1(parent_id,outcome);
CREATE INDEX IF NOT EXISTS ix_rename_clock_v2 ON rename_intent_v1(scope,outcome,fence_released,online_deadline_ticks);
CREATE INDEX IF NOT EXISTS ix_rename_dependency_previous_v2 ON rename_intent_dependency_v1(predecessor_id);
""";
            indexes.ExecuteNonQuery();
        }
        // Seeds this scope's online clock at 0. Reserve reads this row and AdvanceOnline updates
        // it.
        using (var seed = Command("INSERT OR IGNORE INTO rename_runtime_v2(scope) VALUES($scope);")) seed.ExecuteNonQuery();
        // Backfills keys on rows written before the key columns existed, 128 per batch with one
        // transaction each. The read has no scope filter, so every scope's rows are converted.
        // Each update sets old_key, so converted rows leave the next read, and the loop ends when
        // none remain.
        while (true)
        {
            var rows = new List<(long Id, string Old, string New)>();
            using (var read = Command("SELECT id,old_path,new_path FROM rename_intent_v1 WHERE old_key IS NULL ORDER BY id LIMIT 128;"))
            using (var reader = read.ExecuteReader()) while (reader.Read()) rows.Add((reader.GetInt64(0), reader.GetString(1), reader.GetString(2)));
            if (rows.Count == 0) break;
            using var transaction = _connection.BeginTransaction();
            try
            {
                foreach (var row in rows)
                {
                    // Backfilled rows get no source hold and an online deadline equal to the
                    // lifetime. Their fence stays held only while pending, and finished rows get a
                    // completion time of now.
                    using var update = Command("UPDATE rename_intent_v1 SET old_key=$old,new_key=$new,\n    fence_released=CASE WHEN outcome='pending' THEN 0 ELSE 1 END,\n    online_deadline_ticks=$lifetime,hold_until_ticks=0,\n    completed_ticks=CASE WHEN outcome='pending' THEN 0 ELSE $now END\nWHERE id=$id AND old_key IS NULL;", transaction);
                    update.Parameters.Add("$id", SqliteType.Integer).Value = row.Id;
                    update.Parameters.Add("$old", SqliteType.Text).Value = PathKey(row.Old);
                    update.Parameters.Add("$new", SqliteType.Text).Value = PathKey(row.New);
                    update.Parameters.Add("$lifetime", SqliteType.Integer).Value = _lifetimeTicks;
                    update.Parameters.Add("$now", SqliteType.Integer).Value = now.UtcTicks;
                    update.ExecuteNonQuery();
                }
                transaction.Commit();
            }
            finally { transaction.Dispose(); }
        }
        // One-time recovery across all scopes, guarded by the marker row in rename_schema_v2.
        // Timed-out rows and refused rows of legacy origin go back to pending, with the fence
        // released and no retry delay. The marker is inserted in the same transaction, so this
        // never runs again.
        using (var transaction = _connection.BeginTransaction())
        using (var recover = Command("UPDATE rename_intent_v1 SET outcome='pending',fence_released=1,retry_at_ticks=0,completed_ticks=0\n    WHERE (outcome='timeout' OR (origin='legacy' AND outcome='refused'))\n        AND NOT EXISTS(SELECT 1 FROM rename_schema_v2 WHERE id=1);\nINSERT OR IGNORE INTO rename_schema_v2(id) VALUES(1);", transaction))
        {
            recover.ExecuteNonQuery();
            transaction.Commit();
        }
    }

    /// <summary>
    /// Moves every rename_hints row into this scope as a legacy intent, 128 per transaction. Each
    /// gets version 0, no hash or identity, epoch -1, no authorization and a deadline of now plus
    /// lifetime. Its hint is deleted in the same transaction, so a failure rolls back both
    /// together, and the dedup key keeps a repeated hint from adding a second intent.
    /// </summary>
    private void ImportLegacy(DateTimeOffset now, TimeSpan lifetime)
    {
        while (true)
        {
            var rows = new List<(string Old, string New)>();
            using (var fetch = Command("SELECT old_relative_path,new_relative_path FROM rename_hints LIMIT 128;"))
            using (var reader = fetch.ExecuteReader())
                while (reader.Read()) rows.Add((reader.GetString(0), reader.GetString(1)));
            if (rows.Count == 0) break;
            using var transaction = _connection.BeginTransaction();
            try
            {
                foreach (var row in rows)
                {
                    Reserve("legacy:" + RenameIntentCoordinator.Key(row.Old, row.New), row.Old, row.New,
                        false, 0, null, null, new LocalMutationAuthorizationObservation(-1, false), "legacy",
                        now.UtcTicks, (now + lifetime).UtcTicks, transaction: transaction);
                    using var delete = Command("DELETE FROM rename_hints WHERE old_relative_path=$old AND new_relative_path=$new;", transaction);
                    delete.Parameters.Add("$old", SqliteType.Text).Value = row.Old;
                    delete.Parameters.Add("$new", SqliteType.Text).Value = row.New;
                    delete.ExecuteNonQuery();
                }
                transaction.Commit();
            }
            finally { transaction.Dispose(); }
        }
    }

    // Bind an old destination-keyed v1 path to verified immutable source
    // metadata before it can perform the first download or rename.
    public void HydrateLegacy(long id, LocalStateEntry state, LocalMutationAuthorizationObservation authorization, string? identity, bool directory = false)
    {
        // Only a pending row with origin 'legacy' changes, and its origin becomes
        // 'legacy-verified', so a second call on the same id does nothing. Clearing
        // hold_until_ticks keeps ActiveSource from reporting it as a held source.
        using var command = Command("""
UPDATE rename_intent_v1 SET source_version=$version,source_hash=$hash,authorization_epoch=$epoch,
    authorized=$authorized,is_directory=$directory,file_identity=$identity,origin='legacy-verified',hold_until_ticks=0
WHERE scope=$scope AND id=$id AND outcome='pending' AND origin='legacy';
""");
        command.Parameters.Add("$id", SqliteType.Integer).Value = id;
        command.Parameters.Add("$version", SqliteType.Integer).Value = state.Version;
        command.Parameters.Add("$hash", SqliteType.Text).Value = (object?)state.LastSyncedHash ?? DBNull.Value;
        command.Parameters.Add("$epoch", SqliteType.Integer).Value = authorization.Epoch;
        command.Parameters.Add("$authorized", SqliteType.Integer).Value = authorization.Authorized ? 1 : 0;
        command.Parameters.Add("$directory", SqliteType.Integer).Value = directory ? 1 : 0;
        command.Parameters.Add("$identity", SqliteType.Text).Value = (object?)identity ?? DBNull.Value;
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Maps a row by position in Columns. parent_id, source_hash and file_identity may be NULL and
    /// become null; every other column is read as non-null.
    /// </summary>
    private static RenameIntent ReadIntent(SqliteDataReader r) => new(r.GetInt64(0), r.IsDBNull(1) ? null : r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetInt32(4) != 0, r.GetString(5), r.GetInt32(6), r.IsDBNull(7) ? null : r.GetString(7), r.IsDBNull(8) ? null : r.GetString(8), r.GetInt32(9), r.GetInt32(10) != 0, r.GetString(11), r.GetInt64(12), r.GetInt64(13), r.GetString(14), r.GetInt32(15) != 0, r.GetInt64(16), r.GetInt32(17) != 0, r.GetInt64(18), r.GetInt64(19), r.GetInt64(20));
    /// <summary>
    /// Closes the single connection that every command and transaction of this store runs on.
    /// </summary>
    public void Dispose() => _connection.Dispose();
}
