/*
 * Classifies what is durably known about one queued operation's past dispatches, for a
 * caller-chosen scope key, from its history row and any pending intents. Any malformed or
 * contradictory evidence yields Unavailable. Consistent evidence is reduced to one of four
 * answers: ScopeMismatch, Unknown, None or Keyed.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

internal static partial class UploadIdentityDispatchHistory {
    internal static UploadIdentityEvidence Read(SqliteConnection connection, string operationId, string scopeKey) {
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT evidence_version, legacy_unknown, may_have_keyed_dispatch, scope_key,
 EXISTS(SELECT 1 FROM upload_identity_dispatch_intents i WHERE i.operation_id=h.operation_id AND i.declared_keyed=1), has_dispatch,
 EXISTS(SELECT 1 FROM upload_identity_dispatch_intents i WHERE i.operation_id=h.operation_id
 AND (i.declared_keyed NOT IN (0,1) OR h.scope_key IS NULL OR i.scope_key<>h.scope_key))
FROM upload_identity_history h WHERE operation_id=$operation;
""";
        command.Parameters.AddWithValue("$operation", operationId);
        using var reader = command.ExecuteReader();
        // Evidence is Unavailable when any of these hold: the row is missing or is not version 1,
        // or a flag is outside 0/1. It is also Unavailable when an intent has a bad keyed flag or
        // a scope differing from the row's, when the stored scope is blank, or when no scope is
        // stored yet dispatch flags are set.
        if (!reader.Read() || reader.GetInt32(0) != 1 || reader.GetInt32(1) is not (0 or 1) ||
            reader.GetInt32(2) is not (0 or 1) || reader.GetInt32(5) is not (0 or 1) ||
            reader.GetInt32(6) != 0 ||
            (!reader.IsDBNull(3) && string.IsNullOrWhiteSpace(reader.GetString(3))) ||
            (reader.IsDBNull(3) && (reader.GetInt32(2) != 0 || reader.GetInt32(5) != 0))) {
            return UploadIdentityEvidence.Unavailable;
        }
        // A null stored scope never counts as a mismatch. Keyed wins when either the folded flag
        // or any outstanding intent declares keyed, for example may_have_keyed_dispatch=0 with one
        // intent whose declared_keyed=1.
        return !reader.IsDBNull(3) && reader.GetString(3) != scopeKey
            ? UploadIdentityEvidence.ScopeMismatch
            : reader.GetInt32(1) != 0
                ? UploadIdentityEvidence.Unknown
                : reader.GetInt32(2) == 0 && reader.GetInt32(4) == 0
                    ? UploadIdentityEvidence.None
                    : UploadIdentityEvidence.Keyed;
    }
}
