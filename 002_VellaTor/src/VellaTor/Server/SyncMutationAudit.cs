/*
 * Records one row per sync mutation event, holding the event's folder, paths, kind and outcome,
 * optional parent and idempotency links, and the acting user, device and client. The store turns a
 * write record and its actor into a single parameterised insert. It runs either on a new
 * connection or inside the caller's connection and transaction.
 */
using System.Data.Common;
using VellaTor.Core.Data;

namespace VellaTor.Server;

// Append-only per-event mutation log, stored in the `sync_mutation_audit` table.
// Writes are idempotent on audit_id.
internal sealed record SyncMutationAuditWrite(
    string AuditId,
    string FolderId,
    string RelativePath,
    string? TargetRelativePath,
    string EventKind,
    string Outcome,
    string? Reason,
    SyncMutationActor Actor,
    string? ParentAuditId = null,
    string? IdempotencyKey = null,
    DateTimeOffset? ServerAtUtc = null);

internal static class SyncMutationAuditStore
{
    /// <summary>
    /// Opens and disposes its own connection and passes no transaction, so the row is committed by
    /// itself, apart from any other change.
    /// </summary>
    public static async Task AppendAsync(string dbPath, SyncMutationAuditWrite write)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await AppendAsync(connection, transaction: null, write);
    }

    /// <summary>
    /// The caller keeps ownership of the connection and transaction; passing the caller's
    /// transaction lets the audit row commit or roll back together with the mutation it describes.
    /// </summary>
    public static async Task AppendAsync(
        DbConnection connection,
        DbTransaction? transaction,
        SyncMutationAuditWrite write)
    {
        var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
INSERT INTO sync_mutation_audit(
    audit_id, parent_audit_id, folder_id, relative_path, target_relative_path,
    event_kind, outcome, reason, user_id, device_id, session_id, role,
    server_at_utc, client_version, client_platform, idempotency_key,
    request_correlation_id)
VALUES(
    @audit_id, @parent_audit_id, @folder_id, @relative_path, @target_relative_path,
    @event_kind, @outcome, @reason, @user_id, @device_id, @session_id, @role,
    @server_at_utc, @client_version, @client_platform, @idempotency_key,
    @request_correlation_id)
ON CONFLICT(audit_id) DO NOTHING;
""";
        cmd.AddParam("@audit_id", write.AuditId);
        // Optional fields are bound as DBNull.Value so that the column stores SQL NULL when the
        // value is absent.
        cmd.AddParam("@parent_audit_id", write.ParentAuditId ?? (object)DBNull.Value);
        cmd.AddParam("@folder_id", write.FolderId);
        cmd.AddParam("@relative_path", write.RelativePath);
        cmd.AddParam("@target_relative_path", write.TargetRelativePath ?? (object)DBNull.Value);
        cmd.AddParam("@event_kind", write.EventKind);
        cmd.AddParam("@outcome", write.Outcome);
        cmd.AddParam("@reason", write.Reason ?? (object)DBNull.Value);
        cmd.AddParam("@user_id", write.Actor.UserId);
        cmd.AddParam("@device_id", write.Actor.DeviceId);
        cmd.AddParam("@session_id", write.Actor.SessionId ?? (object)DBNull.Value);
        cmd.AddParam("@role", write.Actor.Role);
        // Uses the caller's time if given, else the current time; an offset such as +02:00 is
        // shifted to UTC first, then written as round-trip "O" text ending in Z.
        cmd.AddParam("@server_at_utc", (write.ServerAtUtc ?? DateTimeOffset.UtcNow).UtcDateTime.ToString("O"));
        cmd.AddParam("@client_version", write.Actor.ClientVersion);
        cmd.AddParam("@client_platform", write.Actor.ClientPlatform);
        cmd.AddParam("@idempotency_key", write.IdempotencyKey ?? (object)DBNull.Value);
        cmd.AddParam("@request_correlation_id", write.Actor.RequestCorrelationId);
        // The affected row count is discarded, so a duplicate audit_id that inserts nothing raises
        // no error.
        await cmd.ExecuteNonQueryAsync();
    }
}
