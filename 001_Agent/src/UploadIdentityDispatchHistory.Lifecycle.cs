/*
 * Tracks upload dispatches as durable intents that are settled by the caller or folded in after a
 * crash, all inside a transaction the caller supplies. Begin checks each prepared identity against
 * its live queue row and history row, claims the history row's scope, and writes one intent per
 * attempt. Settle then folds started attempts into the history flags and deletes their intents. At
 * startup, FoldInterruptedAtStartup treats intents left by an earlier process lifetime as possibly
 * dispatched. It folds them and writes a recovery marker so they stop counting as outstanding. Any
 * inconsistency throws UploadIdentityHistoryUnavailableException.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

internal static partial class UploadIdentityDispatchHistory {
    /// <summary>
    /// Returns one token per identity, in input order. The caller must keep the tokens and pass
    /// them to Settle; intents that are never settled can only be cleared by
    /// FoldInterruptedAtStartup in a later process lifetime.
    /// </summary>
    internal static IReadOnlyList<UploadIdentityDispatchToken> Begin(
        SqliteConnection connection, SqliteTransaction transaction,
        IReadOnlyList<PreparedUploadIdentity> identities, string scopeKey) {
        var tokens = new List<UploadIdentityDispatchToken>(identities.Count);
        foreach (var identity in identities) {
            // Exactly one matching row must exist that is not uploaded, not quarantined and has no
            // pending version-conflict apply. Zero matches or duplicate matches both abort the
            // whole call.
            using (var live = connection.CreateCommand()) {
                live.Transaction = transaction;
                live.CommandText = """
SELECT COUNT(*) FROM upload_queue WHERE operation_id=$operation
AND relative_path=$path AND content_hash=$hash AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;
""";
                live.Parameters.AddWithValue("$operation", identity.Entry.OperationId);
                live.Parameters.AddWithValue("$path", identity.Entry.RelativePath);
                live.Parameters.AddWithValue("$hash", identity.Entry.ContentHash);
                if (Convert.ToInt64(live.ExecuteScalar()) != 1) {
                    throw new UploadIdentityHistoryUnavailableException(
                        "The dispatch no longer owns the exact live queued operation.");
                }
            }
            // A missing history row is created as legacy unknown, with version 1,
            // legacy_unknown=1, both dispatch flags 0 and no scope. An operation that was never
            // recorded is therefore treated as having an unknown past.
            Execute(connection, transaction, """
INSERT OR IGNORE INTO upload_identity_history VALUES ($operation, 1, 1, 0, 0, NULL);
""", ("$operation", identity.Entry.OperationId));
            using (var history = connection.CreateCommand()) {
                history.Transaction = transaction;
                history.CommandText = """
SELECT evidence_version, scope_key, legacy_unknown, may_have_keyed_dispatch, has_dispatch,
 EXISTS(SELECT 1 FROM upload_identity_dispatch_intents i WHERE i.operation_id=h.operation_id
 AND (i.declared_keyed NOT IN (0,1) OR h.scope_key IS NULL OR i.scope_key<>h.scope_key))
 FROM upload_identity_history h WHERE operation_id=$operation;
""";
                history.Parameters.AddWithValue("$operation", identity.Entry.OperationId);
                using (var reader = history.ExecuteReader()) {
                    // The stored scope must be null or equal to the requested one. Flags must be
                    // 0/1, no intent may be malformed or carry another scope, and a scopeless row
                    // must have no dispatch flags set.
                    if (!reader.Read() || reader.GetInt32(0) != 1 ||
                        (!reader.IsDBNull(1) && reader.GetString(1) != scopeKey) ||
                        reader.GetInt32(2) is not (0 or 1) || reader.GetInt32(3) is not (0 or 1) ||
                        reader.GetInt32(4) is not (0 or 1) || reader.GetInt32(5) != 0 ||
                        (reader.IsDBNull(1) && (reader.GetInt32(3) != 0 || reader.GetInt32(4) != 0))) {
                        throw new UploadIdentityHistoryUnavailableException(
                            "The operation's identity evidence belongs to another scope or is unknown.");
                    }
                }
                using var outstanding = connection.CreateCommand();
                outstanding.Transaction = transaction;
                outstanding.CommandText =
                    "SELECT COUNT(*) FROM upload_identity_dispatch_intents i WHERE operation_id=$operation\nAND NOT " +
                    RecoveredIntentPredicateSql + ";";
                outstanding.Parameters.AddWithValue("$operation", identity.Entry.OperationId);
                outstanding.Parameters.AddWithValue("$producerLifetime", ProducerLifetime);
                // Intents that RecoveredIntentPredicateSql accepts as recovered are excluded from
                // the count. With 64 unrecovered intents already present, the 65th Begin for that
                // operation throws instead of inserting.
                if (Convert.ToInt64(outstanding.ExecuteScalar()) >= MaximumOutstandingIntentsPerOperation) {
                    throw new UploadIdentityHistoryUnavailableException(
                        "Uncertain dispatch intents require exclusive recovery before more publication.");
                }
                // Claims the scope only if it is still unset; a row already carrying this scope is
                // left unchanged.
                Execute(connection, transaction, """
UPDATE upload_identity_history SET scope_key=$scope WHERE operation_id=$operation AND scope_key IS NULL;
""", ("$scope", scopeKey), ("$operation", identity.Entry.OperationId));
            }
            // The attempt token is a fresh 32-hex-digit GUID. DeclaredKeyed is whatever
            // KeyedContentHash.IsKeyed reports for the declared identity, and it is stored as 0/1
            // with this process's ProducerLifetime.
            var token = new UploadIdentityDispatchToken(Guid.NewGuid().ToString("N"),
                identity.Entry.OperationId, scopeKey, VellaTor.Core.Crypto.KeyedContentHash.IsKeyed(identity.DeclaredIdentity));
            Execute(connection, transaction, """
INSERT INTO upload_identity_dispatch_intents
(attempt_token,operation_id,scope_key,declared_keyed,producer_lifetime)
VALUES($token,$operation,$scope,$keyed,$lifetime);
""", ("$token", token.AttemptToken), ("$operation", token.OperationId), ("$scope", scopeKey),
                ("$keyed", token.DeclaredKeyed ? 1 : 0), ("$lifetime", ProducerLifetime));
            tokens.Add(token);
        }
        return tokens;
    }

    /// <summary>
    /// The started flag applies to every token in the list. When it is true, each surviving intent
    /// is folded into its history row as a real dispatch; when it is false, the intents are
    /// discarded without changing the dispatch flags.
    /// </summary>
    internal static void Settle(SqliteConnection connection, SqliteTransaction transaction,
        IReadOnlyList<UploadIdentityDispatchToken> tokens, bool started) {
        foreach (var token in tokens) {
            using (var existing = connection.CreateCommand()) {
                existing.Transaction = transaction;
                existing.CommandText = """
SELECT declared_keyed FROM upload_identity_dispatch_intents
WHERE attempt_token=$token AND operation_id=$operation AND scope_key=$scope;
""";
                existing.Parameters.AddWithValue("$token", token.AttemptToken);
                existing.Parameters.AddWithValue("$operation", token.OperationId);
                existing.Parameters.AddWithValue("$scope", token.ScopeKey);
                var value = existing.ExecuteScalar();
                // A token whose exact intent is gone is skipped, so settling the same tokens a
                // second time does nothing for them.
                if (value is null) continue;
                var keyed = Convert.ToInt32(value);
                // The stored keyed flag must be 0/1 and agree with the token; otherwise the intent
                // is kept and the call throws.
                if (keyed is not (0 or 1) || (keyed == 1) != token.DeclaredKeyed) {
                    throw new UploadIdentityHistoryUnavailableException("Persisted intent is malformed; uncertainty retained.");
                }
                using var historyOwner = connection.CreateCommand();
                historyOwner.Transaction = transaction;
                historyOwner.CommandText = """
SELECT COUNT(*) FROM upload_identity_history WHERE operation_id=$operation
AND evidence_version=1 AND scope_key=$scope AND legacy_unknown IN (0,1)
AND may_have_keyed_dispatch IN (0,1) AND has_dispatch IN (0,1);
""";
                historyOwner.Parameters.AddWithValue("$operation", token.OperationId);
                historyOwner.Parameters.AddWithValue("$scope", token.ScopeKey);
                if (Convert.ToInt64(historyOwner.ExecuteScalar()) != 1) {
                    throw new UploadIdentityHistoryUnavailableException(
                        "Exact intent has no valid scoped history owner; uncertainty retained.");
                }
                // The update must touch exactly one row. MAX keeps a keyed flag sticky: an earlier
                // 1 stays 1 even when this attempt is unkeyed.
                if (started && Execute(connection, transaction, """
UPDATE upload_identity_history SET has_dispatch=1,
may_have_keyed_dispatch=MAX(may_have_keyed_dispatch, $keyed)
WHERE operation_id=$operation AND scope_key=$scope AND EXISTS(SELECT 1 FROM upload_identity_dispatch_intents
WHERE attempt_token=$token AND operation_id=$operation AND scope_key=$scope);
""", ("$operation", token.OperationId), ("$scope", token.ScopeKey), ("$token", token.AttemptToken), ("$keyed", keyed)) != 1) {
                    throw new UploadIdentityHistoryUnavailableException(
                        "Dispatch evidence was not durably folded; uncertainty retained.");
                }
                // The intent is removed only after the checks and any fold have succeeded, so a
                // throw earlier leaves it in place.
                Execute(connection, transaction, """
DELETE FROM upload_identity_dispatch_intents
WHERE attempt_token=$token AND operation_id=$operation AND scope_key=$scope;
""", ("$token", token.AttemptToken), ("$operation", token.OperationId), ("$scope", token.ScopeKey));
            }
        }
        // Runs across every history row, not only the settled tokens. A row with no dispatch
        // evidence, no legacy flag and no intents gives up its scope claim, so a later Begin may
        // claim it under another scope.
        Execute(connection, transaction, """
UPDATE upload_identity_history SET scope_key=NULL
WHERE has_dispatch=0 AND legacy_unknown=0 AND may_have_keyed_dispatch=0
AND NOT EXISTS(SELECT 1 FROM upload_identity_dispatch_intents i WHERE i.operation_id=upload_identity_history.operation_id);
""");
        RemoveUnownedSettledHistory(connection, transaction);
    }

    /// <summary>
    /// Returns the number of recovery markers inserted by this call. Intents are not deleted here;
    /// the markers make RecoveredIntentPredicateSql treat them as recovered, and those intents then
    /// stop counting toward Begin's limit.
    /// </summary>
    internal static long FoldInterruptedAtStartup(SqliteConnection connection, SqliteTransaction transaction) {
        using (var markers = connection.CreateCommand()) {
            markers.Transaction = transaction;
            markers.CommandText = """
SELECT COUNT(*) FROM upload_identity_startup_recoveries r
WHERE NOT EXISTS(SELECT 1 FROM upload_identity_dispatch_intents i
 WHERE r.attempt_token=i.attempt_token AND r.operation_id=i.operation_id AND r.scope_key=i.scope_key
 AND r.declared_keyed=i.declared_keyed AND r.producer_lifetime IS i.producer_lifetime);
""";
            // Every existing marker must match its intent on all five columns. IS compares the
            // lifetimes so that two nulls count as equal.
            if (Convert.ToInt64(markers.ExecuteScalar()) != 0) {
                throw new UploadIdentityHistoryUnavailableException("Recovery marker has no exact original evidence.");
            }
        }
        var recovered = 0L;
        string? after = null;
        // Keyset paging in batches of 256 ordered by attempt_token. On the first pass $first=1
        // selects from the start; later passes resume after the last token of the previous batch.
        while (true) {
            using var read = connection.CreateCommand();
            read.Transaction = transaction;
            read.CommandText =
                "SELECT i.attempt_token,i.operation_id,i.scope_key,i.declared_keyed,i.producer_lifetime,\nCASE WHEN " +
                RecoveredIntentPredicateSql + " THEN 1 ELSE 0 END,\n" +
                "EXISTS(SELECT 1 FROM upload_identity_startup_recoveries r WHERE r.attempt_token=i.attempt_token)\n" +
                "FROM upload_identity_dispatch_intents i\n" +
                "WHERE $first=1 OR i.attempt_token>$after ORDER BY i.attempt_token LIMIT 256;";
            read.Parameters.AddWithValue("$producerLifetime", ProducerLifetime);
            read.Parameters.AddWithValue("$first", after is null ? 1 : 0);
            read.Parameters.AddWithValue("$after", after ?? string.Empty);
            var batch = new List<(UploadIdentityDispatchToken Token, string? Lifetime, bool AlreadyRecovered, bool Marker)>(256);
            // The batch is read completely and the reader is disposed before any of the writes
            // below run.
            using (var reader = read.ExecuteReader()) {
                while (reader.Read()) {
                    if (reader.IsDBNull(0) || reader.IsDBNull(1) || reader.IsDBNull(2) ||
                        reader.IsDBNull(3) || string.IsNullOrWhiteSpace(reader.GetString(0)) ||
                        string.IsNullOrWhiteSpace(reader.GetString(1)) ||
                        string.IsNullOrWhiteSpace(reader.GetString(2)) ||
                        reader.GetInt32(3) is not (0 or 1)) {
                        throw new UploadIdentityHistoryUnavailableException("Interrupted dispatch evidence cannot be safely recovered.");
                    }
                    var recordedLifetime = reader.IsDBNull(4) ? null : reader.GetString(4);
                    if (recordedLifetime is not null && !Guid.TryParseExact(recordedLifetime, "N", out _)) {
                        throw new UploadIdentityHistoryUnavailableException("Malformed producer lifetime remains uncertain.");
                    }
                    // An intent from the current lifetime may belong to a producer still running,
                    // so recovery refuses to guess about it.
                    if (recordedLifetime == ProducerLifetime) {
                        throw new UploadIdentityHistoryUnavailableException("A producer from this process lifetime may still dispatch.");
                    }
                    batch.Add((new UploadIdentityDispatchToken(reader.GetString(0), reader.GetString(1),
                        reader.GetString(2), reader.GetInt32(3) == 1), recordedLifetime,
                        reader.GetInt32(5) == 1, reader.GetInt32(6) == 1));
                }
            }
            if (batch.Count == 0) break;
            foreach (var item in batch) {
                // A marker whose intent no longer satisfies the recovered predicate means the
                // history row lost its folded evidence, for example has_dispatch is back to 0 or
                // the scope changed.
                if (item.Marker && !item.AlreadyRecovered) {
                    throw new UploadIdentityHistoryUnavailableException("Recovered evidence no longer has its valid scoped history.");
                }
                if (!item.AlreadyRecovered) {
                    // Each unrecovered interrupted intent is treated as a started dispatch. It
                    // sets has_dispatch and raises the keyed flag exactly as Settle(started: true)
                    // would, and it requires exactly one valid history row with the same scope.
                    if (Execute(connection, transaction, """
UPDATE upload_identity_history
SET has_dispatch=1,may_have_keyed_dispatch=MAX(may_have_keyed_dispatch,$keyed)
WHERE operation_id=$operation AND evidence_version=1 AND scope_key=$scope AND legacy_unknown IN(0,1)
 AND may_have_keyed_dispatch IN(0,1) AND has_dispatch IN(0,1);
""", ("$operation", item.Token.OperationId), ("$scope", item.Token.ScopeKey),
                        ("$keyed", item.Token.DeclaredKeyed ? 1 : 0)) != 1) {
                        throw new UploadIdentityHistoryUnavailableException("Interrupted intent has no valid scoped history owner.");
                    }
                    // A null producer lifetime is stored as NULL, so the IS comparisons in the
                    // predicate and the marker check still match it.
                    recovered += Execute(connection, transaction, """
INSERT INTO upload_identity_startup_recoveries
(attempt_token,operation_id,scope_key,declared_keyed,producer_lifetime)
VALUES($token,$operation,$scope,$keyed,$lifetime);
""", ("$token", item.Token.AttemptToken), ("$operation", item.Token.OperationId),
                        ("$scope", item.Token.ScopeKey), ("$keyed", item.Token.DeclaredKeyed ? 1 : 0),
                        ("$lifetime", item.Lifetime ?? (object)DBNull.Value));
                }
            }
            // The loop ends only when a page comes back empty, so a short final page costs one
            // more query.
            after = batch[^1].Token.AttemptToken;
        }
        return recovered;
    }
}
