/*
 * Holds the shared storage helpers: pruning history rows nothing references any more, running a
 * parameterised statement in the caller's transaction, and a case-insensitive JSON property lookup
 * used when reading prepared requests.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;

internal static partial class UploadIdentityDispatchHistory {
    /// <summary>
    /// A history row is kept while any queue row, quarantine row or intent still refers to its
    /// operation.
    /// </summary>
    internal static void RemoveUnownedSettledHistory(SqliteConnection connection, SqliteTransaction transaction) {
        Execute(connection, transaction, """
DELETE FROM upload_identity_history
WHERE NOT EXISTS(SELECT 1 FROM upload_queue q WHERE q.operation_id=upload_identity_history.operation_id)
AND NOT EXISTS(SELECT 1 FROM upload_queue_quarantine q WHERE q.operation_id=upload_identity_history.operation_id)
AND NOT EXISTS(SELECT 1 FROM upload_identity_dispatch_intents i WHERE i.operation_id=upload_identity_history.operation_id);
""");
    }

    /// <summary>
    /// Returns the affected-row count; several callers require it to equal exactly 1.
    /// </summary>
    private static int Execute(SqliteConnection connection, SqliteTransaction transaction,
        string sql, params (string Name, object Value)[] parameters) {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var parameter in parameters) command.Parameters.AddWithValue(parameter.Name, parameter.Value);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Enumerable.Single throws when the property is absent or appears more than once under names
    /// that differ only by case.
    /// </summary>
    private static JsonElement Property(JsonElement element, string name) =>
        element.EnumerateObject().Single(property =>
            string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)).Value;
}
