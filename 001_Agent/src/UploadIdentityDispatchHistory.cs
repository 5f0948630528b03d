/*
 * Defines the per-process producer identity, the outstanding-intent limit and the recovered-intent
 * SQL predicate. It creates and seeds the history and intent tables, records new and reminted
 * operations, and derives the declared identity of each queued entry from a prepared HTTP request.
 * The derived identities feed Begin, whose tokens go to Settle; Read answers evidence queries from
 * the same tables.
 */
using System.Data.Common;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Data.Sqlite;

internal static partial class UploadIdentityDispatchHistory {
    /// <summary>
    /// Generated once when the type is initialised, so every process run gets a different value.
    /// FoldInterruptedAtStartup uses it to tell leftover intents from live ones.
    /// </summary>
    internal static string ProducerLifetime { get; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Checked by Begin against the count of unrecovered intents for one operation.
    /// </summary>
    internal const int MaximumOutstandingIntentsPerOperation = 64;
    /// <summary>
    /// Expects the intent table aliased as i and a bound $producerLifetime parameter. An intent
    /// counts as recovered only when it comes from another lifetime (a null lifetime counts as
    /// another), has an exactly matching startup marker, and has a history row with the same scope,
    /// has_dispatch=1 and a keyed flag at least as high as the intent's.
    /// </summary>
    internal const string RecoveredIntentPredicateSql = """

(i.producer_lifetime IS NOT $producerLifetime AND EXISTS (
 SELECT 1 FROM upload_identity_startup_recoveries r
 JOIN upload_identity_history h ON h.operation_id=i.operation_id
 WHERE r.attempt_token=i.attempt_token AND r.operation_id=i.operation_id
 AND r.scope_key=i.scope_key AND r.declared_keyed=i.declared_keyed
 AND r.producer_lifetime IS i.producer_lifetime
 AND h.evidence_version=1 AND h.scope_key=i.scope_key AND h.legacy_unknown IN (0,1)
 AND h.may_have_keyed_dispatch IN (0,1) AND h.has_dispatch=1
 AND h.may_have_keyed_dispatch>=i.declared_keyed))
""";

    /// <summary>
    /// Every operation already present in the queue or in quarantine is seeded as legacy unknown
    /// with no scope, so Read reports Unknown for it until new evidence appears.
    /// </summary>
    internal static void CreateSchema(SqliteConnection connection, SqliteTransaction transaction) {
        Execute(connection, transaction, """
CREATE TABLE upload_identity_history (
  operation_id TEXT NOT NULL PRIMARY KEY,
  evidence_version INTEGER NOT NULL,
  legacy_unknown INTEGER NOT NULL,
  may_have_keyed_dispatch INTEGER NOT NULL,
  has_dispatch INTEGER NOT NULL,
  scope_key TEXT NULL
);
CREATE TABLE upload_identity_dispatch_intents (
  attempt_token TEXT NOT NULL PRIMARY KEY,
  operation_id TEXT NOT NULL,
  scope_key TEXT NOT NULL,
  declared_keyed INTEGER NOT NULL
);
CREATE INDEX idx_upload_identity_intents_operation ON upload_identity_dispatch_intents(operation_id);
INSERT OR IGNORE INTO upload_identity_history
SELECT operation_id, 1, 1, 0, 0, NULL FROM upload_queue;
INSERT OR IGNORE INTO upload_identity_history
SELECT operation_id, 1, 1, 0, 0, NULL FROM upload_queue_quarantine;
""");
    }

    /// <summary>
    /// A fresh operation starts with no legacy flag and no dispatches, so Read reports None for it.
    /// An existing row is left untouched.
    /// </summary>
    internal static void RecordNewOperation(SqliteConnection connection,
        SqliteTransaction transaction, string operationId) {
        Execute(connection, transaction, """
INSERT OR IGNORE INTO upload_identity_history VALUES ($operation, 1, 0, 0, 0, NULL);
""", ("$operation", operationId));
    }

    /// <summary>
    /// Copies the old row to the new id and folds in the old operation's outstanding intents as
    /// possible dispatches. For example, an unkeyed old row with one keyed intent becomes
    /// has_dispatch=1 and may_have_keyed_dispatch=1. A plain INSERT raises a constraint error if
    /// the new id already has a row.
    /// </summary>
    internal static void Remint(SqliteConnection connection, SqliteTransaction transaction,
        string oldOperation, string newOperation) {
        Execute(connection, transaction, """
INSERT INTO upload_identity_history
SELECT $new, evidence_version, legacy_unknown,
 MAX(may_have_keyed_dispatch, EXISTS(SELECT 1 FROM upload_identity_dispatch_intents i
 WHERE i.operation_id=h.operation_id AND i.declared_keyed=1)),
 MAX(has_dispatch, EXISTS(SELECT 1 FROM upload_identity_dispatch_intents i WHERE i.operation_id=h.operation_id)), scope_key
FROM upload_identity_history h WHERE operation_id=$old;
""", ("$new", newOperation), ("$old", oldOperation));
        // Only takes effect when the old id had no history row; the new id then starts as legacy
        // unknown.
        Execute(connection, transaction, """
INSERT OR IGNORE INTO upload_identity_history VALUES ($new,1,1,0,0,NULL);
""", ("$new", newOperation));
        RemoveUnownedSettledHistory(connection, transaction);
    }

    /// <summary>
    /// Selects a parsing branch from the request path and body type and maps each queued entry to
    /// the content identity the request declares. Any request it cannot match to these entries
    /// throws.
    /// </summary>
    internal static async Task<IReadOnlyList<PreparedUploadIdentity>> ReadPreparedIdentitiesAsync(
        HttpRequestMessage request,
        IReadOnlyList<DurableUploadQueueEntry> entries,
        UploadConflictRecoveryScope scope,
        CancellationToken cancellationToken,
        string? completionSessionId = null) {
        if (request.RequestUri is null || !request.RequestUri.AbsoluteUri.StartsWith(
                scope.ServerOrigin + "/", StringComparison.Ordinal)) {
            throw new UploadIdentityHistoryUnavailableException("Prepared request does not belong to the current relay scope.");
        }
        // A trailing slash is ignored, so a path ending in /upload/ matches the /upload branch.
        var path = request.RequestUri.AbsolutePath.TrimEnd('/');
        var identities = new List<PreparedUploadIdentity>();
        if (completionSessionId is not null && entries.Count == 1 && request.Method == HttpMethod.Post &&
            path.EndsWith("/upload-sessions/" + completionSessionId + "/complete", StringComparison.Ordinal)) {
            identities.Add(new(entries[0], entries[0].ContentHash));
        } else if (path.EndsWith("/upload", StringComparison.Ordinal) &&
                   entries.Count == 1 && request.Content is MultipartFormDataContent single) {
            var entry = entries[0];
            var operation = request.Headers.TryGetValues("X-Upload-Operation-Id", out var operationValues)
                ? operationValues.SingleOrDefault() : null;
            var reads = single.Where(part => part.Headers.ContentDisposition?.Name?.Trim('"') == "relativePath")
                .ToArray();
            // The operation header must carry exactly one value and match the entry, and exactly
            // one relativePath form part must equal the entry's path.
            if (operation != entry.OperationId || reads.Length != 1 ||
                await reads[0].ReadAsStringAsync(cancellationToken) != entry.RelativePath) {
                throw new UploadIdentityHistoryUnavailableException("Prepared single request does not own the queued operation/path.");
            }
            var declared = request.Headers.TryGetValues("X-Logical-Content-Hash", out var declaredValues)
                ? declaredValues.SingleOrDefault() : null;
            identities.Add(new(entry, declared ?? entry.ContentHash));
        } else if (path.EndsWith("/upload-batch", StringComparison.Ordinal) &&
            request.Content is MultipartFormDataContent batch) {
            var manifests = batch.Where(part => part.Headers.ContentDisposition?.Name?.Trim('"') == "manifest").ToArray();
            if (manifests.Length != 1) {
                throw new UploadIdentityHistoryUnavailableException("Prepared batch has no unique manifest.");
            }
            using var document = JsonDocument.Parse(await manifests[0].ReadAsStringAsync(cancellationToken));
            if (document.RootElement.GetProperty("folderId").GetString() != scope.FolderId) {
                throw new UploadIdentityHistoryUnavailableException("Prepared batch belongs to another folder.");
            }
            foreach (var file in document.RootElement.GetProperty("files").EnumerateArray()) {
                var operation = file.GetProperty("operationId").GetString()!;
                var relativePath = file.GetProperty("relativePath").GetString()!;
                var entry = entries.SingleOrDefault(candidate => candidate.OperationId == operation &&
                    candidate.RelativePath == relativePath) ?? throw new UploadIdentityHistoryUnavailableException(
                        "Prepared batch does not own the queued operation/path.");
                // logicalContentHash is used only when it is a JSON string; otherwise the file's
                // contentHash applies.
                var declared = file.TryGetProperty("logicalContentHash", out var logical) &&
                    logical.ValueKind == JsonValueKind.String ? logical.GetString() : null;
                identities.Add(new(entry, declared ?? file.GetProperty("contentHash").GetString()!));
            }
        } else if ((path.EndsWith("/upload-sessions", StringComparison.Ordinal) ||
                    path.EndsWith("/upload-sessions/delta", StringComparison.Ordinal)) &&
                   entries.Count == 1 && request.Content is not null) {
            using var document = JsonDocument.Parse(await request.Content.ReadAsStringAsync(cancellationToken));
            var entry = entries[0];
            // Looked up without regard to case; the declared identity is the body's contentHash.
            if (Property(document.RootElement, "operationId").GetString() != entry.OperationId ||
                Property(document.RootElement, "relativePath").GetString() != entry.RelativePath) {
                throw new UploadIdentityHistoryUnavailableException("Prepared session does not own the queued operation/path.");
            }
            identities.Add(new(entry,
                Property(document.RootElement, "contentHash").GetString()!));
        } else {
            throw new UploadIdentityHistoryUnavailableException("Unsupported prepared publication request.");
        }
        // Every entry must be covered exactly once with a non-blank identity. For example, a
        // manifest that lists the same file twice for two entries yields two identities but only
        // one distinct operation, so it throws.
        if (identities.Count != entries.Count || identities.Select(item => item.Entry.OperationId).Distinct().Count() != entries.Count ||
            identities.Any(item => string.IsNullOrWhiteSpace(item.DeclaredIdentity))) {
            throw new UploadIdentityHistoryUnavailableException("Prepared publication has incomplete or duplicate identity declarations.");
        }
        return identities;
    }
}
