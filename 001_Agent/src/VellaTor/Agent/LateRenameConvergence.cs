/*
 * Keeps a SQLite journal, stored at the path given to the constructor, of late remote renames for
 * one scope. The journal holds each rename's phase, its claimed notice bits, the listings still
 * waiting to be posted, its restore-failure counts and the renamed-from claims for paths. The
 * entry points take the one-slot `_gate` and open the journal lazily. Private helpers such as
 * `Command`, `List`, `SetPhase` and `NoticeOnce` need the journal already open and the gate
 * already held. After a storage failure, `DeferStorage` or `RecordProvenance` drops the connection
 * and sets a five-second window; while it lasts, the readers return empty results. A separate lock
 * guards `_ownMoves`, which `Move` fills so later filesystem observations at those paths can be
 * matched and consumed.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Local, idempotent convergence for a rename whose public decision arrived only
/// after another path's earlier decision. No path overwrites or deletes a
/// different path's file.
/// </summary>
internal sealed partial class LateRenameConvergence : IDisposable
{
    /// <summary>
    /// Absolute after construction. `Full` joins journal-relative paths to it, and `Move` and
    /// `Safe` pass it as the boundary for path checks.
    /// </summary>
    private readonly string _root;
    private readonly string _databasePath;
    /// <summary>
    /// Filters rows of `late_remote_rename_v1` and `rename_provenance_v2`, and is part of every
    /// observation key built by `Observation`.
    /// </summary>
    private readonly string _scope;
    /// <summary>
    /// Returns a path's last synced version and hash. `ReadState` wraps its `SqliteException` as an
    /// `IOException`, so callers treat a failed lookup as transient.
    /// </summary>
    private readonly Func<string, LocalStateEntry?> _state;
    private readonly Func<string, bool> _usable;
    private readonly Func<string, CancellationToken, Task<string>> _hash;
    private readonly Func<string, string, bool> _hold;
    /// <summary>
    /// `Move` registers each transfer here before moving the file, then completes the registration
    /// on success or cancels it on failure.
    /// </summary>
    private readonly InboundMoveSuppressionRegistry _moves;
    private readonly Action<string, string> _notice;
    /// <summary>
    /// Serialises journal access between the entry points. `Wait` is synchronous, so a caller
    /// blocks its thread until the gate is free.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    // Full source paths of this instance's own moves: false while the move
    // runs, true once it completed.
    private readonly object _ownMoveGate = new();
    /// <summary>
    /// Keys come from `OwnMoveKey`. Ordinal comparison keeps paths that differ only in case as
    /// separate entries.
    /// </summary>
    private readonly Dictionary<string, bool> _ownMoves =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Null until `Open` succeeds. It is set back to null after a storage failure, so the next
    /// `Open` reconnects and re-runs the schema script.
    /// </summary>
    private SqliteConnection? _db;
    /// <summary>
    /// Compared against the real clock (`DateTimeOffset.UtcNow`), not the `UtcNow` seam. It is
    /// pushed five seconds ahead by each storage failure.
    /// </summary>
    private DateTimeOffset _retryStorageAt;
    /// <summary>
    /// Set by the first `DeferStorage` report. While it is set, later deferrals still back off and
    /// drop the connection but do not report again.
    /// </summary>
    private bool _storageNoticeOpen;
    /// <summary>
    /// Phase values in `late_remote_rename_v1`. Rows in the prepared or restoring phase are the
    /// ones picked up for recovery; the outcome helpers move rows to "kept".
    /// </summary>
    private const string SupersededPrepared = "superseded-prepared";
    private const string SupersededApplied = "superseded-applied";
    private const string SupersededRestoring = "superseded-restoring";
    /// <summary>
    /// One-shot report flag shared by `RecordProvenance` and `ClearProvenance`. Only a successful
    /// record re-arms it.
    /// </summary>
    private bool _provenanceNoticeOpen;
    // A restore that keeps failing could loop forever; it is bounded by
    // attempts and wall time.
    internal static readonly TimeSpan RestoreBudget = TimeSpan.FromHours(24);
    // The spacing is computed, never hard-coded beside the cap.
    internal static readonly TimeSpan MaxRestoreBackoff = RestoreBackoff(int.MaxValue);
    /// <summary>
    /// Clamps the failure count to 1..7 and gives 2^(n-1) minutes, capped at 60. For example, 1
    /// gives 1 min, 3 gives 4 min, and 7 gives 64, capped to 60. Zero or a negative count is
    /// treated as 1, and `int.MaxValue` clamps to 7, so `MaxRestoreBackoff` is 60 minutes.
    /// </summary>
    internal static TimeSpan RestoreBackoff(int failures) =>
        TimeSpan.FromMinutes(Math.Min(60,
            Math.Pow(2, Math.Clamp(failures, 1, 7) - 1)));
    /// <summary>
    /// `CountRestoreFailure` gives up only when both limits are reached: at least this many
    /// failures, and at least `RestoreBudget` since the first failure.
    /// </summary>
    internal const int MaxRestoreAttempts = 10;
    // A listing that could not be posted is retried from its durable queue;
    // this is polled, so the backoff below keeps an outage from turning it
    // into a per-second journal write.
    internal static readonly TimeSpan ListingRetryBackoff = TimeSpan.FromMinutes(1);
    /// <summary>
    /// `MinValue` means the next `RetryPendingListings` call runs at once.
    /// </summary>
    private DateTimeOffset _nextListingRetryAt = DateTimeOffset.MinValue;
    /// <summary>
    /// The count of unposted listings left by the last pass. It is returned unchanged while the
    /// backoff is open.
    /// </summary>
    private int _listingsLeft;

    // Test seams for the journal's and the files' attributes and the clock.
    internal Func<string, FileAttributes> JournalAttributes { get; set; } = File.GetAttributes;
    /// <summary>
    /// Read by `ExistingAttributes`, which underlies `HasFile` and `HasDirectory`.
    /// </summary>
    internal Func<string, FileAttributes> PathAttributes { get; set; } = File.GetAttributes;
    /// <summary>
    /// Drives the listing backoff and the restore-attempt times. The storage window and the listing
    /// timestamps use the real clock instead.
    /// </summary>
    internal Func<DateTimeOffset> UtcNow { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>
    /// No argument is validated. A null `notice` selects a default that writes to the console and
    /// sends a telemetry notice.
    /// </summary>
    public LateRenameConvergence(string root, string databasePath, string scope,
        Func<string, LocalStateEntry?> state, Func<string, bool> usable,
        Func<string, CancellationToken, Task<string>> hash,
        Func<string, string, bool> hold,
        InboundMoveSuppressionRegistry moves, Action<string, string>? notice = null)
    {
        // `GetFullPath` resolves a relative root against the current directory at construction
        // time, not at use.
        _root = Path.GetFullPath(root); _databasePath = databasePath; _scope = scope;
        _state = state; _usable = usable; _hash = hash; _hold = hold; _moves = moves;
        _notice = notice ?? ((message, fingerprint) =>
        {
            // The notice names a displaced file under its own name; diagnostics
            // carry only the fingerprint that refers to it when reported.
            Console.WriteLine($"[sync][NOTICE][RENAME-ATTENTION] {message}");
            Telemetry.CaptureNotice(message, "agent-rename-intent", fingerprint);
        });
    }

    // Deterministic and unique per scope, source, destination, version and hash;
    // never the server-wide event identifier on its own.
    internal string PreservedPath(string source, string destination,
        int version, string hash) =>
        Full(PreservedRelativePath(source, destination, version, hash));
    /// <summary>
    /// Upper-casing the hash makes the key ignore hash case; for example, "ab12" and "AB12" give
    /// the same observation key.
    /// </summary>
    private string Observation(string source, string destination, int version, string hash) =>
        RenameIntentCoordinator.Key(_scope, source, destination, version,
            hash.ToUpperInvariant());
    /// <summary>
    /// Uses forward slashes whatever the platform. `Full` converts them to the local separator.
    /// </summary>
    private string PreservedRelativePath(string source, string destination,
        int version, string hash) =>
        $".vellator/rename-preserved/{Observation(source, destination, version, hash)}/payload";

    /// <summary>
    /// Same per-observation folder as `PreservedPath`, but the file keeps the source's last name
    /// segment. For example, "docs/a.txt" becomes ".../&lt;key&gt;/a.txt", backslashes are
    /// normalised first, and a trailing "dir/" yields "dir".
    /// </summary>
    internal string SupersededPreservedPath(string source, string destination,
        int version, string hash) =>
        Full(SupersededRelativePath(source, destination, version, hash));
    private string SupersededRelativePath(string source, string destination,
        int version, string hash) =>
        $".vellator/rename-preserved/{Observation(source, destination, version, hash)}/" +
        source.Replace('\\', '/').TrimEnd('/').Split('/')[^1];

    // Returns whether the journal still holds the observation when a source
    // hold is released.
    internal Func<string, string, bool>? ReleaseHold { get; set; }

    // Observes a kept-both outcome before its listing and notice.
    internal Action<string, string>? KeptBoth { get; set; }
    // Observes the instant before this instance moves a file.
    internal Action<string, string>? BeforeMove { get; set; }
    // Test seam fired at the named instants "keep-decided" and "keep-restored".
    internal Action<string>? Checkpoint { get; set; }
    // Posts a listing; the flag says whether the enqueue may wait.
    internal Func<RenamePreservedCopyEntry, bool, bool>? Listed { get; set; }

    /// <summary>
    /// True only when all five conditions hold. A case-only rename, an excluded destination, a
    /// missing source, or a destination that is not a file closes the lane.
    /// </summary>
    internal static bool SupersededLaneOpen(RemoteRenameOutcome outcome, bool sourceExists,
        bool destinationIsFile, bool caseOnly, bool destinationExcluded) =>
        outcome == RemoteRenameOutcome.Superseded && sourceExists && destinationIsFile
        && !caseOnly && !destinationExcluded;

    // Superseded moves of this scope whose journal row is still prepared or
    // restoring.
    public IReadOnlyList<(string, string, string)> InterruptedSupersededMoves()
    {
        _gate.Wait();
        try
        {
            if (DateTimeOffset.UtcNow < _retryStorageAt) return Array.Empty<(string, string, string)>();
            // With no connection and no journal file, nothing is read. Calling `Open` here would
            // create an empty journal just to answer a query.
            if (_db is null && !JournalExists()) return Array.Empty<(string, string, string)>();
            Open();
            // Returns rows as (observation, source, destination) tuples, only for this scope.
            using var command = Command(
                "SELECT observation,source,destination FROM late_remote_rename_v1 WHERE phase IN ($phase,$restoring) AND scope=$scope;");
            command.Parameters.Add("$phase", SqliteType.Text).Value = SupersededPrepared;
            command.Parameters.Add("$restoring", SqliteType.Text).Value = SupersededRestoring;
            command.Parameters.Add("$scope", SqliteType.Text).Value = _scope;
            using var reader = command.ExecuteReader();
            var moves = new List<(string, string, string)>();
            while (reader.Read())
                moves.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2)));
            return moves;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException)
        {
            DeferStorage(ex, ".vellator/rename-preserved");
            return Array.Empty<(string, string, string)>();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// `GetFullPath` makes relative and absolute spellings of one path map to the same key.
    /// </summary>
    private static string OwnMoveKey(string fullPath) => Path.GetFullPath(fullPath);

    /// <summary>
    /// Removes the path's entry whether its move is still running or already done. A true result
    /// therefore comes once per registered move, and a second call returns false.
    /// </summary>
    internal bool ConsumeOwnMoveDelete(string fullPath)
    {
        lock (_ownMoveGate) return _ownMoves.Remove(OwnMoveKey(fullPath));
    }

    /// <summary>
    /// The old path's entry is dropped even if its move is still running. The new path then gets
    /// the completed-and-present check.
    /// </summary>
    internal void ObserveRenamed(string oldFullPath, string newFullPath)
    {
        lock (_ownMoveGate) _ownMoves.Remove(OwnMoveKey(oldFullPath));
        ObservePresent(newFullPath);
    }

    // A completed own move whose path exists again is no longer awaited.
    internal void ObservePresent(string fullPath)
    {
        string key = OwnMoveKey(fullPath);
        lock (_ownMoveGate)
            if (!_ownMoves.TryGetValue(key, out var completed) || !completed) return;
        // The filesystem check runs outside the lock, so no I/O happens while other threads wait
        // on `_ownMoveGate`.
        if (!File.Exists(key) && !Directory.Exists(key)) return;
        lock (_ownMoveGate) _ownMoves.Remove(key);
    }

    internal void CancelOwnMovesForPresentPaths()
    {
        string[] completed;
        // Snapshots only the completed entries under the lock, then re-checks each one outside it
        // through `ObservePresent`.
        lock (_ownMoveGate)
            completed = _ownMoves.Where(entry => entry.Value).Select(entry => entry.Key).ToArray();
        foreach (var path in completed) ObservePresent(path);
    }

    internal int PendingOwnMoveTokens
    {
        // Counts both running and completed moves.
        get { lock (_ownMoveGate) return _ownMoves.Count; }
    }

    private bool TryList(RenamePreservedCopyEntry entry, bool mayWait)
    {
        // With no `Listed` hook the entry counts as posted. A throwing hook counts as not posted,
        // and only the exception type name goes to telemetry.
        try { return Listed?.Invoke(entry, mayWait) ?? true; }
        catch (Exception ex)
        {
            Telemetry.CaptureNotice(
                $"Rename-preserved entry could not be listed: {ex.GetType().Name}",
                "rename-preserved-listing", "rename-preserved-listing-hook-failed");
            return false;
        }
    }

    // Retries the durably queued listings. Nothing runs while the backoff is
    // open, and a tick that posts nothing writes nothing.
    public int RetryPendingListings()
    {
        // While the backoff is open, the cached count is returned without touching the journal.
        if (UtcNow() < _nextListingRetryAt) return _listingsLeft;
        var pending = ReadPendingListings();
        // Null means the journal is absent, in its storage window, or failed to read. In all of
        // these cases the result is 0, not the cached count.
        if (pending is null) return 0;
        // Each entry is posted outside the gate, with waiting allowed. `ToList` evaluates the
        // posting exactly once.
        var posted = pending
            .Where(entry => TryList(entry, true)).ToList();
        // For example, 5 pending with 3 posted leaves 2 and schedules the next pass one minute
        // later. With 0 left the next pass is due at once.
        _listingsLeft = pending.Count - posted.Count;
        _nextListingRetryAt = _listingsLeft == 0
            ? DateTimeOffset.MinValue : UtcNow() + ListingRetryBackoff;
        if (posted.Count == 0) return _listingsLeft;
        _gate.Wait();
        try
        {
            // If storage failed between the read and this point, the posted rows stay queued and
            // are posted again on a later pass.
            if (DateTimeOffset.UtcNow < _retryStorageAt) return _listingsLeft;
            Open();
            foreach (var entry in posted)
            {
                // Deletes by observation and outcome, the table's primary key, so only the posted
                // row is removed.
                using var drop = Command(
                    "DELETE FROM rename_preserved_listing_pending_v1 WHERE observation=$id AND outcome=$outcome;");
                drop.Parameters.Add("$id", SqliteType.Text).Value = entry.Observation;
                drop.Parameters.Add("$outcome", SqliteType.Text).Value = entry.Outcome;
                drop.ExecuteNonQuery();
            }
            return _listingsLeft;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException)
        {
            DeferStorage(ex, ".vellator/rename-preserved");
            return _listingsLeft;
        }
        finally { _gate.Release(); }
    }

    private List<RenamePreservedCopyEntry>? ReadPendingListings()
    {
        _gate.Wait();
        try
        {
            if (DateTimeOffset.UtcNow < _retryStorageAt) return null;
            if (_db is null && !JournalExists()) return null;
            Open();
            var pending = new List<RenamePreservedCopyEntry>();
            using var command = Command(
                "SELECT observation,outcome,source,destination,preserved_path,observed_at FROM rename_preserved_listing_pending_v1;");
            using var reader = command.ExecuteReader();
            while (reader.Read())
                pending.Add(new RenamePreservedCopyEntry(
                    reader.GetString(0), reader.GetString(1),
                    reader.GetString(2), reader.GetString(3),
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    DateTimeOffset.TryParse(
                        reader.GetString(5), out var at) ? at : DateTimeOffset.UtcNow));
            return pending;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException)
        {
            DeferStorage(ex, ".vellator/rename-preserved");
            return null;
        }
        finally { _gate.Release(); }
    }

    // The listing is posted before the notice so a reported path always has
    // a durable note.
    private void SupersededNotice(string id, string source, string destination, string savedRelative)
    {
        // The outcome "moved" labels a source that was moved to the superseded copy path.
        List(id, "moved", source, destination, savedRelative);
        SupersededMovedNotice(id, source, destination, savedRelative);
    }

    private void List(string id, string outcome, string source, string destination,
        string? savedRelative)
    {
        // Posts once without waiting. Falling back to the queue requires an open journal, so
        // callers must have called `Open` and hold the gate.
        var entry = new RenamePreservedCopyEntry(id, outcome, source, destination, savedRelative,
            DateTimeOffset.UtcNow);
        if (TryList(entry, false)) return;
        // The listing was not posted: queue it so a later pass retries it
        // rather than only this handler's own attempt.
        using var queue = Command(
            "INSERT OR IGNORE INTO rename_preserved_listing_pending_v1(observation,outcome,source,destination,preserved_path,observed_at)\nVALUES($id,$outcome,$source,$destination,$saved,$at);");
        queue.Parameters.Add("$id", SqliteType.Text).Value = id;
        queue.Parameters.Add("$outcome", SqliteType.Text).Value = outcome;
        queue.Parameters.Add("$source", SqliteType.Text).Value = source;
        queue.Parameters.Add("$destination", SqliteType.Text).Value = destination;
        queue.Parameters.Add("$saved", SqliteType.Text).Value = savedRelative as object ?? DBNull.Value;
        // The round-trip "O" format is what `ReadPendingListings` parses back.
        queue.Parameters.Add("$at", SqliteType.Text).Value = entry.ObservedAtUtc.ToString("O");
        queue.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null when no prepared or restoring row exists, or when a stored path fails `Safe`;
    /// in that case the row is left untouched and nothing is reported. Otherwise it hands the row
    /// to `ResolveSupersededAsync`. I/O errors return `Deferred` with notice bit 512, and SQLite
    /// errors defer storage.
    /// </summary>
    private async Task<LateRenameResult?> RecoverSupersededCoreAsync(string id,
        CancellationToken token)
    {
        string source;
        string destination;
        string sourceHash;
        string savedRelative;
        string phase;
        // Read-only visibility preflight: no notice or listing row is opened merely
        // by asking which phase an incomplete attempt is in.
        using (var command = Command(
            "SELECT source,destination,source_hash,preserved_path,phase FROM late_remote_rename_v1\nWHERE observation=$id AND phase IN ($phase,$restoring);"))
        {
            command.Parameters.Add("$id", SqliteType.Text).Value = id;
            command.Parameters.Add("$phase", SqliteType.Text).Value = SupersededPrepared;
            command.Parameters.Add("$restoring", SqliteType.Text).Value = SupersededRestoring;
            using var reader = command.ExecuteReader();
            if (!reader.Read()) return null;
            source = reader.GetString(0);
            destination = reader.GetString(1);
            sourceHash = reader.GetString(2);
            savedRelative = reader.GetString(3);
            phase = reader.GetString(4);
        }
        // A restoring row tells the resolver that a move back to the source name was already under
        // way.
        var restoring = phase == SupersededRestoring;
        if (!Safe(source) || !Safe(destination) || !Safe(savedRelative)) return null;
        try
        {
            return await ResolveSupersededAsync(id, source, destination, sourceHash,
                savedRelative, restoring, token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Transient content-hash or I/O failures leave the row for a later
            // retry.
            try
            {
                // `NoticeOnce` writes to the journal. A `SqliteException` from it only defers
                // storage, and the result is still `Deferred`.
                NoticeOnce(id, 512,
                    $"An interrupted rename recovery for '{source}' is deferred ({ex.GetType().Name}). Its files remain recoverable at their current names or {savedRelative}; nothing was deleted, and recovery is retried on the next pass.",
                    "rename-intent-superseded-recovery-deferred");
            }
            catch (SqliteException sx) { DeferStorage(sx, savedRelative); }
            return LateRenameResult.Deferred;
        }
        catch (SqliteException ex)
        {
            DeferStorage(ex, savedRelative);
            return LateRenameResult.Deferred;
        }
    }

    // Null when no attempt is recorded; otherwise whether the row's next
    // retry is due (a spacing beyond the cap counts as due).
    private bool? RestoreBackoffOpen(string id)
    {
        using var select = Command(
            "SELECT next_try_at FROM late_remote_rename_restore_attempts_v2 WHERE observation=$id;");
        select.Parameters.Add("$id", SqliteType.Text).Value = id;
        if (select.ExecuteScalar() is not string next ||
            !DateTimeOffset.TryParse(next, null,
                DateTimeStyles.RoundtripKind, out var nextAt)) return null;
        var now = UtcNow();
        return now >= nextAt || nextAt - now > MaxRestoreBackoff;
    }

    /// <summary>
    /// Upserts the row: the first failure inserts `attempts=1` with both times set to now, and
    /// later failures add 1. The trailing SELECT in the same command returns the new count and the
    /// stored first-failure time. The result is true when both limits are met; for example, a 10th
    /// failure 25 h after the first gives true, while a 10th at 3 h gives false.
    /// </summary>
    private bool CountRestoreFailure(string id)
    {
        var now = UtcNow();
        using var update = Command(
            "INSERT INTO late_remote_rename_restore_attempts_v2(observation,attempts,first_failed_at,next_try_at) VALUES($id,1,$now,$now)\nON CONFLICT(observation) DO UPDATE SET attempts=attempts+1;\nSELECT attempts,first_failed_at FROM late_remote_rename_restore_attempts_v2 WHERE observation=$id;");
        update.Parameters.Add("$id", SqliteType.Text).Value = id;
        update.Parameters.Add("$now", SqliteType.Text).Value = now.ToString("O");
        int attempts;
        DateTimeOffset firstFailed;
        using (var reader = update.ExecuteReader())
        {
            // The upsert just before it guarantees the row exists, so `Read` finds it.
            reader.Read();
            attempts = reader.GetInt32(0);
            firstFailed = DateTimeOffset.Parse(reader.GetString(1),
                null, DateTimeStyles.RoundtripKind);
        }
        // A clock rewound past the first failure must not restart the budget
        // and let a doomed row retry forever: clamp it to this run, which can
        // only shorten the budget and never lengthen it.
        if (firstFailed > now)
        {
            firstFailed = now;
            using var clamp = Command(
                "UPDATE late_remote_rename_restore_attempts_v2 SET first_failed_at=$now WHERE observation=$id;");
            clamp.Parameters.Add("$id", SqliteType.Text).Value = id;
            clamp.Parameters.Add("$now", SqliteType.Text).Value = now.ToString("O");
            clamp.ExecuteNonQuery();
        }
        using var backoff = Command(
            "UPDATE late_remote_rename_restore_attempts_v2 SET next_try_at=$next WHERE observation=$id;");
        backoff.Parameters.Add("$id", SqliteType.Text).Value = id;
        // For example, a 4th failure schedules the next try 8 minutes ahead.
        backoff.Parameters.Add("$next", SqliteType.Text).Value =
            (now + RestoreBackoff(attempts)).ToString("O");
        backoff.ExecuteNonQuery();
        return attempts >= MaxRestoreAttempts && now - firstFailed >= RestoreBudget;
    }

    /// <summary>
    /// Lists the outcome, then claims notice bit 2048, then sets the phase to "kept".
    /// </summary>
    private LateRenameResult KeptInRecovery(string id, string source, string destination,
        string savedRelative, Exception ex)
    {
        List(id, "kept-in-recovery", source, destination, savedRelative);
        NoticeOnce(id, 2048,
            $"'{source}' could not be put back under its own name after repeated attempts over {RestoreBudget.TotalHours} hours ({ex.GetType().Name}). It stays at {savedRelative}; nothing was deleted. Move it back by hand if you want it under its old name; until then '{source}' is not downloaded to this device.",
            "rename-intent-superseded-restore-kept-in-recovery");
        SetPhase(id, "kept");
        return LateRenameResult.Kept;
    }

    /// <summary>
    /// Same order as `KeptInRecovery`, with outcome "copy-removed" and bit 4096.
    /// </summary>
    private LateRenameResult CopyRemoved(string id, string source, string destination,
        string savedRelative)
    {
        List(id, "copy-removed", source, destination, savedRelative);
        NoticeOnce(id, 4096,
            $"'{source}' was not put back under its own name: its copy is no longer at {savedRelative} (it was moved or deleted on this device). Nothing was re-created or uploaded; until a file exists under '{source}' on this device again, '{source}' is not downloaded to it.",
            "rename-intent-superseded-restore-copy-removed");
        SetPhase(id, "kept");
        return LateRenameResult.Kept;
    }

    private LateRenameResult Restored(string id, string source, string destination,
        string savedRelative)
    {
        // `KeptBoth` fires before the listing. The listing carries no saved path because the file
        // is back under its own name.
        KeptBoth?.Invoke(source, destination);
        List(id, "restored", source, destination, null);
        NoticeOnce(id, 128,
            $"'{source}' was being moved to {savedRelative} because '{destination}' replaced it on another device, but the move was interrupted and '{destination}' has changed since. '{source}' was put back under its own name; both names are kept and nothing was deleted.",
            "rename-intent-superseded-source-restored");
        SetPhase(id, "kept");
        return LateRenameResult.Kept;
    }

    /// <summary>
    /// A SQLite failure is rethrown as an `IOException`, so callers take their transient-failure
    /// path.
    /// </summary>
    private void ReleaseSourceHold(string source, string destination)
    {
        try { ReleaseHold?.Invoke(source, destination); }
        catch (SqliteException ex)
        {
            throw new IOException("Late rename source-hold release is unavailable.", ex);
        }
    }

    // Durable, hash-qualified record of a rename's origin name. The write is
    // best-effort and never gates the rename's success.
    public void RecordProvenance(string path, int version, string hash, string claim)
    {
        // A non-positive version or a blank hash or claim is ignored without opening the journal.
        if (version <= 0 || string.IsNullOrWhiteSpace(hash) ||
            string.IsNullOrWhiteSpace(claim)) return;
        _gate.Wait();
        try
        {
            Open();
            using var command = Command(
                "INSERT INTO rename_provenance_v2(scope,path,version,hash,claim) VALUES($scope,$path,$version,$hash,$claim)\nON CONFLICT(scope,path) DO UPDATE SET version=excluded.version,hash=excluded.hash,claim=excluded.claim;");
            command.Parameters.Add("$scope", SqliteType.Text).Value = _scope;
            command.Parameters.Add("$path", SqliteType.Text).Value = path;
            command.Parameters.Add("$version", SqliteType.Integer).Value = version;
            command.Parameters.Add("$hash", SqliteType.Text).Value = hash;
            command.Parameters.Add("$claim", SqliteType.Text).Value = claim;
            command.ExecuteNonQuery();
            // Re-arms the failure report after a successful write.
            _provenanceNoticeOpen = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException)
        {
            // Applies the same five-second window and connection drop as `DeferStorage`, but
            // reports through the provenance flag.
            _retryStorageAt = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(5);
            _db?.Dispose(); _db = null;
            if (!_provenanceNoticeOpen)
            {
                _provenanceNoticeOpen = true;
                Report($"A renamed-from record could not be saved ({ex.GetType().Name}). A rename that was saved again before it was shared keeps both names on this device; nothing was moved.", "rename-provenance-record-failed");
            }
        }
        finally { _gate.Release(); }
    }

    // Drops the scope's renamed-from records after a folder reset.
    public void ClearProvenance()
    {
        _gate.Wait();
        try
        {
            // With no journal there is nothing to clear, and the journal is not created.
            if (_db is null && !JournalExists()) return;
            Open();
            using var command = Command("DELETE FROM rename_provenance_v2 WHERE scope=$scope;");
            command.Parameters.Add("$scope", SqliteType.Text).Value = _scope;
            command.ExecuteNonQuery();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or SqliteException)
        {
            if (!_provenanceNoticeOpen)
            {
                _provenanceNoticeOpen = true;
                Report($"Renamed-from records could not be cleared after a folder reset ({ex.GetType().Name}).",
                    "rename-provenance-clear-failed");
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Both sides are upper-cased, so hash case does not matter. Null means no row, or a row whose
    /// version or hash differs.
    /// </summary>
    private string? ProvenanceClaim(string path, int version, string hash)
    {
        using var command = Command(
            "SELECT claim FROM rename_provenance_v2 WHERE scope=$scope AND path=$path AND version=$version AND upper(hash)=upper($hash);");
        command.Parameters.Add("$scope", SqliteType.Text).Value = _scope;
        command.Parameters.Add("$path", SqliteType.Text).Value = path;
        command.Parameters.Add("$version", SqliteType.Integer).Value = version;
        command.Parameters.Add("$hash", SqliteType.Text).Value = hash;
        return command.ExecuteScalar() as string;
    }

    // A superseded move that could not be proven keeps both files; a source
    // still in place whose copy was never saved releases its hold.
    private LateRenameResult SupersededNotProven(string id, string? phase, string source,
        string destination, string saved, string savedRelative)
    {
        // With no journal row it returns `NotApplicable` and changes nothing.
        if (phase is null) return LateRenameResult.NotApplicable;
        // The hold is released only when the source is still a file and no saved copy exists. A
        // saved copy keeps the hold in place.
        if (HasFile(Full(source)) && !HasFile(saved)) ReleaseSourceHold(source, destination);
        SetPhase(id, "kept");
        KeptNotice(id, saved, savedRelative);
        return LateRenameResult.Kept;
    }

    private void SupersededMovedNotice(string id, string source, string destination, string savedRelative)
    {
        NoticeOnce(id, 64,
            $"'{source}' was renamed to '{destination}' on another device, which saved '{destination}' again before sharing the rename. This device's unchanged copy of '{source}' was moved, under its original name, to {savedRelative} in this folder instead of being renamed; nothing was deleted. A program that still had '{source}' open writes there; review it before any explicit cleanup.",
            "rename-intent-superseded-source-preserved");
    }

    private void DeferStorage(Exception ex, string savedRelative)
    {
        // The connection is disposed so the next `Open` starts from a fresh handle and re-runs the
        // schema script.
        _retryStorageAt = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(5);
        _db?.Dispose(); _db = null;
        if (_storageNoticeOpen) return;
        _storageNoticeOpen = true;
        Report($"A late rename is deferred ({ex.GetType().Name}). Both files are preserved; recovery retries from its journal. Any displaced copy is at {savedRelative}.", "rename-intent-late-move-deferred");
    }

    /// <summary>
    /// `to` is the full destination path, and `saved` is the full path of the saved copy.
    /// </summary>
    private LateRenameResult Keep(string id, string to, string saved, string savedRelative, string destination)
    {
        // The outcome is recorded before any movement.
        SetPhase(id, "kept");
        Checkpoint?.Invoke("keep-decided");
        // The copy is moved back only when it exists, the target is neither a file nor a
        // directory, and both relative paths pass `Safe`. Otherwise both files stay where they
        // are.
        if (HasFile(saved) && !HasFile(to) && !HasDirectory(to) &&
            Safe(destination) && Safe(savedRelative))
            Move(saved, to, "");
        Checkpoint?.Invoke("keep-restored");
        KeptNotice(id, saved, savedRelative);
        return LateRenameResult.Kept;
    }

    private void KeptNotice(string id, string saved, string savedRelative)
    {
        // The message wording depends on whether the saved copy exists now. Because bit 4 is
        // claimed once, a later change is not reported.
        NoticeOnce(id, 4,
            $"The late rename could not be confirmed, or paths or versions changed; no further automatic move will be attempted for this observation. {(File.Exists(saved) ? $"The additional copy remains at {savedRelative}; review it before explicit cleanup." : "No existing file was overwritten or removed by this attempt.")}",
            "rename-intent-late-versions-kept");
    }

    private bool VersionMatches(string path, int version, string hash)
    {
        var state = ReadState(path);
        // Both version and hash must match. A missing state or an empty stored hash never matches.
        return state?.Version == version && HashEquals(state.LastSyncedHash, hash);
    }
    private LocalStateEntry? ReadState(string path)
    {
        try { return _state(path); }
        catch (SqliteException ex) { throw new IOException("Late rename source-state verification is unavailable.", ex); }
    }
    private bool HoldSource(string source, string destination)
    {
        try { return _hold(source, destination); }
        catch (SqliteException ex) { throw new IOException("Late rename source-hold bookkeeping is unavailable.", ex); }
    }
    private FileAttributes? ExistingAttributes(string path)
    {
        // Only the two not-found exceptions mean absent. An access or I/O error propagates to the
        // caller's catch.
        try { return PathAttributes(path); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }
    private bool HasFile(string path) =>
        ExistingAttributes(path) is { } attributes && (attributes & FileAttributes.Directory) == 0;
    private bool HasDirectory(string path) =>
        ExistingAttributes(path) is { } attributes && (attributes & FileAttributes.Directory) != 0;
    // Existence without open permission: any process may hold the file open,
    // so reading the journal would throw IOException rather than prove its
    // absence, and a read failure must never create the database instead.
    private bool JournalExists()
    {
        // Like `ExistingAttributes`, any exception other than not-found propagates.
        try { JournalAttributes(_databasePath); return true; }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }
    private void Move(string from, string to, string hash)
    {
        // The own-move registration is gated here, not at a call site, so no
        // current or future restore move can inherit an unregistered transfer.
        string token = OwnMoveKey(from);
        // Marked as in flight before anything else, so an observation during the move already sees
        // the entry.
        lock (_ownMoveGate) _ownMoves[token] = false;
        BeforeMove?.Invoke(from, to);
        // The empty hash passed by `Keep` reaches the registry unchanged.
        var registration = _moves.Register(from, to, hash);
        try
        {
            InboundProfileMutationPolicy.MoveFile(_root, from, to);
            registration.Complete();
            // The key may have been consumed during the move. It is marked complete only if still
            // present, never re-added.
            lock (_ownMoveGate) if (_ownMoves.ContainsKey(token)) _ownMoves[token] = true;
        }
        catch
        {
            registration.Cancel();
            // A failed move leaves no entry behind, so a later observation at that path is not
            // taken for this instance's move.
            lock (_ownMoveGate) _ownMoves.Remove(token);
            throw;
        }
    }

    private void Open()
    {
        // Runs once per connection. After a failure drops `_db`, the next call reconnects.
        if (_db is not null) return;
        // The journal directory's creation through any ancestor link to outside
        // the root fails closed rather than creating the directory remotely.
        SyncRootGuard.CreateDirectoryForDb(_databasePath);
        // With pooling off, disposing the connection closes the file handle rather than returning
        // it to a pool.
        var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _databasePath, Pooling = false }.ConnectionString);
        try {
        db.Open();
        using var command = db.CreateCommand();
        command.CommandText = """
PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=1000;
CREATE TABLE IF NOT EXISTS late_remote_rename_v1(
    observation TEXT PRIMARY KEY,scope TEXT NOT NULL,source TEXT NOT NULL,destination TEXT NOT NULL,
    source_version INTEGER NOT NULL,source_hash TEXT NOT NULL,preserved_path TEXT NOT NULL,
    phase TEXT NOT NULL,notice_mask INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS late_remote_rename_notice_v2(
    observation TEXT PRIMARY KEY,notice_mask INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS rename_preserved_listing_pending_v1(
    observation TEXT NOT NULL,outcome TEXT NOT NULL,source TEXT NOT NULL,destination TEXT NOT NULL,
    preserved_path TEXT NULL,observed_at TEXT NOT NULL,PRIMARY KEY(observation,outcome));
CREATE TABLE IF NOT EXISTS late_remote_rename_restore_attempts_v2(
    observation TEXT PRIMARY KEY,attempts INTEGER NOT NULL,first_failed_at TEXT NOT NULL,next_try_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS rename_provenance_v2(
    scope TEXT NOT NULL,path TEXT NOT NULL,version INTEGER NOT NULL,hash TEXT NOT NULL,claim TEXT NOT NULL,
    PRIMARY KEY(scope,path));
""";
        // WAL mode with a one-second busy timeout. Every table is created only if missing, so this
        // script runs on every reconnect.
        command.ExecuteNonQuery();
        // Assigned only after the schema succeeds. On failure the new connection is disposed and
        // `_db` stays null.
        _db = db;
        } catch { db.Dispose(); throw; }
    }

    private SqliteCommand Command(string sql)
    {
        // Needs a prior `Open`; with `_db` null this throws.
        var command = _db!.CreateCommand(); command.CommandText = sql; return command;
    }

    private string? Phase(string id)
    {
        using var command = Command("SELECT phase FROM late_remote_rename_v1 WHERE observation=$id;");
        command.Parameters.Add("$id", SqliteType.Text).Value = id;
        return command.ExecuteScalar() as string;
    }

    private void Forget(string id)
    {
        // Only a prepared row is deleted. Rows in restoring or kept phase survive.
        using var command = Command("DELETE FROM late_remote_rename_v1 WHERE observation=$id AND phase=$phase;");
        command.Parameters.Add("$id", SqliteType.Text).Value = id; command.Parameters.Add("$phase", SqliteType.Text).Value = SupersededPrepared;
        command.ExecuteNonQuery();
    }

    private void SetPhase(string id, string phase)
    {
        // Has no effect when no row exists for the observation.
        using var command = Command("UPDATE late_remote_rename_v1 SET phase=$phase WHERE observation=$id;");
        command.Parameters.Add("$id", SqliteType.Text).Value = id; command.Parameters.Add("$phase", SqliteType.Text).Value = phase;
        command.ExecuteNonQuery();
    }

    private void PreservedNotice(string id, string source, string destination, string saved)
    {
        // Claims notice bit 1.
        NoticeOnce(id, 1, $"'{source}' was renamed to '{destination}' on another device and is renamed here too. This device already had '{destination}' with the same content; that copy was kept at {saved} instead of being overwritten, and nothing was deleted. A program that still had it open writes there.", "rename-intent-late-copy-preserved");
    }

    /// <summary>
    /// Bits used in this class: 1 preserved, 4 kept, 64 moved, 128 restored, 512 deferred, 2048
    /// kept-in-recovery, 4096 copy-removed. For example, with a v1 mask of 5, no v2 row and mask 4,
    /// the check gives 5 &amp; 4 = 4 and returns without reporting.
    /// </summary>
    private void NoticeOnce(string id, int mask, string message, string fingerprint)
    {
        // Rows already present from existing installations have notice_mask 0.
        // Their independent notice table inherits that mask once, preserving
        // at-most-once across migration even for an outcome first replayed
        // after upgrade.
        using var already = Command(
            "SELECT coalesce(\n    (SELECT notice_mask FROM late_remote_rename_notice_v2 WHERE observation=$id),\n    (SELECT notice_mask FROM late_remote_rename_v1 WHERE observation=$id),0) & $mask;");
        already.Parameters.Add("$id", SqliteType.Text).Value = id;
        already.Parameters.Add("$mask", SqliteType.Integer).Value = mask;
        if (Convert.ToInt64(already.ExecuteScalar()) != 0) return;
        // The independent row commits with its SQLite mask update.
        using var transaction = _db!.BeginTransaction();
        using var command = Command(
            "INSERT OR IGNORE INTO late_remote_rename_notice_v2(observation,notice_mask)\nVALUES($id,coalesce((SELECT notice_mask FROM late_remote_rename_v1 WHERE observation=$id),0));");
        command.Transaction = transaction;
        command.Parameters.Add("$id", SqliteType.Text).Value = id;
        command.Parameters.Add("$mask", SqliteType.Integer).Value = mask;
        command.ExecuteNonQuery();
        command.CommandText = "UPDATE late_remote_rename_notice_v2 SET notice_mask=notice_mask|$mask WHERE observation=$id AND (notice_mask & $mask)=0;";
        // Only the update that actually sets the bit claims the notice. A racing claimant finds
        // the bit set and changes no row.
        bool claimed = command.ExecuteNonQuery() != 0;
        command.CommandText = "UPDATE late_remote_rename_v1 SET notice_mask=notice_mask|$mask WHERE observation=$id;";
        command.ExecuteNonQuery();
        // If anything throws before this, disposing the transaction discards the claim and nothing
        // is reported.
        transaction.Commit();
        // Reported only after the commit. A failing observer leaves the bit set, so the notice is
        // not repeated.
        if (claimed) Report(message, fingerprint);
    }

    private void Report(string message, string fingerprint)
    {
        try { _notice(message, fingerprint); }
        catch (Exception ex)
        {
            // A configured observer must not decide the commit outcome, and its
            // failure must still leave a trace when only stdout is looked at.
            try { Console.Error.WriteLine($"[sync][NOTICE][RENAME-ATTENTION] {message} (diagnostics: {ex.GetType().Name})"); } catch { }
        }
    }
    /// <summary>
    /// Converts forward slashes to the platform separator before joining with the root.
    /// </summary>
    private string Full(string path) => Path.Combine(_root, path.Replace('/', Path.DirectorySeparatorChar));

    private bool Safe(string path)
    {
        // Of the resolution result, only `Invalid` rejects the path. Other failures, such as a
        // missing file, still count as safe.
        RootedPathGuard.ResolveExistingPath(_root, path, out var failure);
        return PreservedLocalResolution.IsSafeRelativePath(path)
            && failure != RootedPathResolutionFailure.Invalid
            && !ProfileSyncExclusion.Current.TryGetReason(Full(path), _root, out _, false);
    }

    /// <summary>
    /// A null or empty first hash never matches. Otherwise the comparison is ordinal and ignores
    /// case.
    /// </summary>
    private static bool HashEquals(string? first, string? second) => !string.IsNullOrEmpty(first) &&
        string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Neither step takes the gate, so it must not run while an entry point is in progress.
    /// </summary>
    public void Dispose() { _db?.Dispose(); _gate.Dispose(); }
}
