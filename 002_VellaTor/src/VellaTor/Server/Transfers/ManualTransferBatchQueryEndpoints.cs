/*
 * Registers two authenticated GET routes that list batch-member transfers for the calling device:
 * one for it as a receiver, one for it as a sender. Each handler resolves a bearer session first
 * and returns any challenge unchanged. It then opens its own connection and runs a parameterised
 * query. Every row goes through dependencies.ReadManualTransferRow and is projected for its
 * audience before the list is returned as a JSON array. The class also holds the SQL text for
 * fetching one sender's batch by client batch id.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Data;

namespace VellaTor.Server.Transfers;

internal static class ManualTransferBatchQueryEndpoints
{
    /// <summary>
    /// One sender's batch by its client batch id, in the column order
    /// <see cref="ManualTransferBatchEndpoints.Read"/> expects, followed by the stored manifest and
    /// items hash that a replayed create is compared with.
    /// </summary>
    internal const string BatchByClientSql = """
        SELECT id, client_batch_id, sender_device_id, receiver_device_id, item_count,
               status, created_at_utc, committed_at_utc, expires_at_utc, manifest_json, items_hash
        FROM manual_transfer_batches
        WHERE sender_device_id = @sender_device_id AND client_batch_id = @client_batch_id
        LIMIT 1;
        """;

    internal static void Map(WebApplication app, ManualTransferEndpoints.Dependencies dependencies)
    {
        app.MapGet("/manual-transfer-batches/incoming", async (HttpRequest request) =>
        {
            var (session, challenge) = await dependencies.RequireBearerSessionAsync(request, dependencies.metadataDbPath);
            if (challenge != null) return challenge;
            await using var connection = ServerDb.Create(dependencies.metadataDbPath);
            await connection.OpenAsync();
            // A device without a current receiver capability gets a 409 before any transfer query
            // runs.
            if (!await ManualTransferBatchEndpoints.HasCurrentCapabilityAsync(connection,
                    session.UserId, session.DeviceId, request.HttpContext.RequestAborted))
                return Results.Conflict(new { error = "batch_receiver_capability_required" });
            // The current time is passed as an ISO 8601 round-trip string and compared in SQL
            // against expires_at_utc on both batches and transfers.
            var now = DateTimeOffset.UtcNow.UtcDateTime.ToString("O");
            await using var command = connection.CreateCommand();
            // A transfer is kept only when its batch is committed and unexpired and at least one
            // transfer in the same batch is still pending and unexpired. For example, a batch with
            // item 0 downloaded and item 1 pending returns both rows, but once item 1 is
            // downloaded the whole batch drops out. Rows are ordered by their batch's creation
            // time, then by batch_index.
            command.CommandText = "SELECT " + ManualTransferQueries.RowColumns("status") + """

FROM manual_transfers
WHERE receiver_device_id = @device_id
  AND user_id = @user_id
  AND manual_transfers.status IN ('pending', 'downloaded')
  AND EXISTS (
      SELECT 1 FROM manual_transfer_batches b
      WHERE b.id = manual_transfers.batch_id
        AND b.status = 'committed' AND b.expires_at_utc > @now)
  AND EXISTS (
      SELECT 1 FROM manual_transfers pending
      WHERE pending.batch_id = manual_transfers.batch_id AND pending.status = 'pending'
        AND pending.expires_at_utc > @now)
ORDER BY (SELECT created_at_utc FROM manual_transfer_batches
          WHERE id = manual_transfers.batch_id), batch_index;
""";
            command.AddParam("@device_id", session.DeviceId);
            command.AddParam("@user_id", session.UserId);
            command.AddParam("@now", now);
            var transfers = new List<object>();
            await using var reader = await command.ExecuteReaderAsync(request.HttpContext.RequestAborted);
            while (await reader.ReadAsync(request.HttpContext.RequestAborted))
            {
                // ForRecipient shapes each row for the receiving side.
                var row = dependencies.ReadManualTransferRow(reader);
                transfers.Add(ManualTransferProjection.ForRecipient(in row));
            }
            return Results.Json(transfers);
        });
        // limit and batchId come from the query string; both are optional.
        app.MapGet("/manual-transfer-batches/sent", async (HttpRequest request, int? limit, string? batchId) =>
        {
            var (session, challenge) = await dependencies.RequireBearerSessionAsync(request, dependencies.metadataDbPath);
            if (challenge != null) return challenge;
            await using var connection = ServerDb.Create(dependencies.metadataDbPath);
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            // The id is trimmed before validation, so surrounding spaces are not rejected. An
            // absent batchId skips both validation and the filter.
            var trimmedBatchId = batchId?.Trim();
            if (trimmedBatchId != null && !ManualTransferBatchEndpoints.IsSafeId(trimmedBatchId))
                return Results.BadRequest(new { error = "invalid_batch_id" });
            // Only the fixed filter text is spliced into the SQL; the id value itself is bound as
            // @batch_id further down.
            var batchFilter = trimmedBatchId == null ? string.Empty : " AND batch_id = @batch_id";
            // The status column is rewritten: a pending transfer reads as 'expired' when its own
            // expiry has passed or its batch is expired or cancelled, and other statuses pass
            // through. Transfers outside any batch are excluded, and the newest come first.
            command.CommandText = $"""
SELECT {ManualTransferQueries.RowColumns(
    "CASE WHEN status = 'pending' AND (expires_at_utc <= @now OR EXISTS " +
    "(SELECT 1 FROM manual_transfer_batches batch_state " +
    "WHERE batch_state.id = manual_transfers.batch_id " +
    "AND batch_state.status IN ('expired', 'cancelled'))) THEN 'expired' ELSE status END")}
FROM manual_transfers
WHERE sender_device_id = @device_id AND user_id = @user_id
  AND batch_id IS NOT NULL
  {batchFilter}
ORDER BY created_at_utc DESC
LIMIT @limit;
""";
            command.AddParam("@device_id", session.DeviceId);
            command.AddParam("@user_id", session.UserId);
            command.AddParam("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
            // Example: no limit gives 100, 0 gives 1, and 500 gives 100.
            command.AddParam("@limit", Math.Clamp(limit ?? 100, 1, 100));
            if (trimmedBatchId != null)
                command.AddParam("@batch_id", trimmedBatchId);
            var transfers = new List<object>();
            await using var reader = await command.ExecuteReaderAsync(request.HttpContext.RequestAborted);
            while (await reader.ReadAsync(request.HttpContext.RequestAborted))
            {
                var row = dependencies.ReadManualTransferRow(reader);
                // ForSender shapes each row for the sending side, using the rewritten status.
                transfers.Add(ManualTransferProjection.ForSender(in row));
            }
            return Results.Json(transfers);
        });
    }
}
