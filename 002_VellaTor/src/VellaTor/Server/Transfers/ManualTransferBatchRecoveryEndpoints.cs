/*
 * Registers three authenticated GET routes that let a sender device recover batches it created:
 * paged history, the end-to-end binding of an admitted batch, and a lookup by client batch id.
 * Each handler checks the bearer session and validates its ids. It then opens a connection and
 * transaction and requires the caller to be an active sender, turning
 * TransferAccountUnavailableException into 401. Every later read and write shares that
 * transaction, which is committed just before the JSON response, so an early return or thrown
 * check leaves it uncommitted.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Data;
using VellaTor.Core.Transfers;
using static VellaTor.Server.Transfers.ManualTransferEndpoints;

namespace VellaTor.Server.Transfers;
internal static class ManualTransferBatchRecoveryEndpoints
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, for both the
    /// manifest parsing and the responses.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    internal static void Map(WebApplication app, Dependencies d)
    {
        app.MapGet("/manual-transfer-batches/history", async (HttpRequest request, int? limit, string? cursor) =>
        {
            var (session, challenge) = await d.RequireBearerSessionAsync(request, d.metadataDbPath);
            if (challenge is not null) return challenge;
            // A cursor, when present, must pass the same id rule as batch ids.
            if (cursor is not null && !ManualTransferBatchEndpoints.IsSafeId(cursor))
                return Results.BadRequest(new { error = "invalid_batch_id" });
            var ct = request.HttpContext.RequestAborted;
            await using var db = ServerDb.Create(d.metadataDbPath);
            await db.OpenAsync(ct); await using var tx = await db.BeginTransactionAsync(ct);
            try { await TransferAccountAuthority.RequireActiveSenderAsync(db, tx, session.UserId, session.DeviceId, ct); }
            catch (TransferAccountUnavailableException) { return Results.Unauthorized(); }
            // Page size defaults to 20 and is clamped to 1..100.
            var history = await ManualTransferBatchRecoveryStore.HistoryAsync(db, tx, session.UserId, Math.Clamp(limit ?? 20, 1, 100), cursor, ct);
            await tx.CommitAsync(ct);
            return Results.Json(history, Json);
        });
        app.MapGet("/manual-transfer-batches/admitted-binding", async (HttpRequest request, string clientBatchId, string receiverDeviceId) =>
        {
            var (session, challenge) = await d.RequireBearerSessionAsync(request, d.metadataDbPath);
            if (challenge is not null) return challenge;
            if (!ManualTransferBatchEndpoints.IsSafeId(clientBatchId) || !ManualTransferBatchEndpoints.IsSafeId(receiverDeviceId))
                return Results.BadRequest(new { error = "own_batch_admitted_binding_invalid" });
            var ct = request.HttpContext.RequestAborted;
            await using var db = ServerDb.Create(d.metadataDbPath);
            await db.OpenAsync(ct); await using var tx = await db.BeginTransactionAsync(ct);
            try { await TransferAccountAuthority.RequireActiveSenderAsync(db, tx, session.UserId, session.DeviceId, ct); }
            catch (TransferAccountUnavailableException) { return Results.Unauthorized(); }
            // These stay null unless the scoped query finds a row.
            string? id = null, manifest = null, receiver = null, status = null, expires = null;
            // The batch is matched only within the caller's own user and device, and at most the
            // first row is read.
            await using (var query = ManualTransferBatchSlotStore.Command(db, tx, "SELECT id,manifest_json,receiver_device_id,status,expires_at_utc FROM manual_transfer_batches\nWHERE user_id=@owner AND sender_device_id=@device AND client_batch_id=@client;", ManualTransferBatchSlotStore.Text("@owner", session.UserId), ManualTransferBatchSlotStore.Text("@device", session.DeviceId), ManualTransferBatchSlotStore.Text("@client", clientBatchId)))
            await using (var reader = await query.ExecuteReaderAsync(ct)) if (await reader.ReadAsync(ct)) { id = reader.GetString(0); manifest = reader.GetString(1); receiver = reader.GetString(2); status = reader.GetString(3); expires = reader.GetString(4); }
            // An unmatched client batch id is a normal 200 answer with status "unknown", not an
            // error.
            if (id is null) return Results.Json(new ManualOwnBatchAdmittedLookup("unknown", null), Json);
            // The stored batch must name the requested receiver, be preparing or committed, and
            // have an expiry that parses and lies in the future.
            ManualTransferE2eProtocol.Require(receiver == receiverDeviceId && status is "preparing" or "committed" && DateTimeOffset.TryParse(expires, out var expiry) && expiry > DateTimeOffset.UtcNow, "own_batch_admitted_binding_invalid");
            // The manifest is capped at 1048576 UTF-8 bytes before it is parsed.
            ManualTransferE2eProtocol.Require(manifest is not null && Encoding.UTF8.GetByteCount(manifest) <= 1048576, "own_batch_admitted_binding_invalid");
            var items = JsonSerializer.Deserialize<ManualTransferBatchManifestItem[]>(manifest!, Json);
            // Requires 2 to 100 items, each with E2e data, and indexes exactly 0..n-1 in order.
            // For example, [0,1,2] passes while [0,2] or [1,0] fails.
            ManualTransferE2eProtocol.Require(items is { Length: >= 2 and <= 100 } && items.All(item => item is not null && item.E2e is not null) && items.Select(item => item.Index).SequenceEqual(Enumerable.Range(0, items.Length)), "own_batch_admitted_binding_invalid");
            // Checks the parsed items against the stored batch for this session before any binding
            // is built.
            await ManualTransferE2eEndpoints.ValidateBatchReplayAsync(db, tx, request, session, id, items!, ct);
            // The relay is taken from the first item's context; the receiver's key authority is
            // resolved within the caller's account.
            var authority = await ManualTransferE2eEndpoints.ContactDeviceAsync(db, tx, items![0].E2e.Context.Relay, session.UserId, receiverDeviceId, ct, "manual_e2e_account_key_approval_required");
            // Binding version 1. Each item carries its index and the digest of its E2e payload, so
            // a client can compare digests per item.
            var binding = new ManualOwnBatchAdmittedBinding(1, items[0].E2e.Context.Relay, id, clientBatchId, receiverDeviceId, authority.Root, authority.Root, authority.PublicKey, authority.KeyRevision, status!, expires!, items.Select(item => new ManualOwnBatchAdmittedItem(item.Index, item.E2e.Digest())).ToArray());
            // The full response is serialized once to enforce the 32768-byte cap before the
            // transaction commits.
            ManualTransferE2eProtocol.Require(JsonSerializer.SerializeToUtf8Bytes(new ManualOwnBatchAdmittedLookup("found", binding), Json).Length <= 32768, "manual_e2e_metadata_too_large");
            await tx.CommitAsync(ct);
            return Results.Json(new ManualOwnBatchAdmittedLookup("found", binding), Json);
        });
        app.MapGet("/manual-transfer-batches/lookup", async (HttpRequest request, string clientBatchId) =>
        {
            var (session, challenge) = await d.RequireBearerSessionAsync(request, d.metadataDbPath);
            if (challenge is not null) return challenge;
            if (!ManualTransferBatchEndpoints.IsSafeId(clientBatchId))
                return Results.BadRequest(new { error = "invalid_client_batch_id" });
            var ct = request.HttpContext.RequestAborted;
            await using var db = ServerDb.Create(d.metadataDbPath);
            await db.OpenAsync(ct); await using var tx = await db.BeginTransactionAsync(ct);
            try { await TransferAccountAuthority.RequireActiveSenderAsync(db, tx, session.UserId, session.DeviceId, ct); }
            catch (TransferAccountUnavailableException) { return Results.Unauthorized(); }
            await using var query = ManualTransferBatchSlotStore.Command(db, tx,
                "SELECT id FROM manual_transfer_batches\n" +
                "WHERE user_id=@owner AND sender_device_id=@device AND client_batch_id=@client;",
                ManualTransferBatchSlotStore.Text("@owner", session.UserId),
                ManualTransferBatchSlotStore.Text("@device", session.DeviceId),
                ManualTransferBatchSlotStore.Text("@client", clientBatchId));
            // With no matching row the scalar is null, and the expire and sync steps are skipped.
            var id = await query.ExecuteScalarAsync(ct) as string;
            if (id is not null)
            {
                // Expiry is applied and recovery state synced first, so the lookup below reads the
                // batch's current state.
                await ManualTransferBatchSlotStore.ExpireBatchAsync(db, tx, id, DateTimeOffset.UtcNow, false, ct);
                await ManualTransferBatchRecoveryStore.SyncAsync(db, tx, id, ct);
            }
            // The lookup runs even when no batch id was found, leaving the unknown case to the
            // store.
            var result = await ManualTransferBatchRecoveryStore.LookupAsync(
                db, tx, session.UserId, session.DeviceId, clientBatchId, ct);
            // The lookup result is passed through the device key status annotation before the
            // commit.
            result = await DeviceKeyStoreStatusEndpoints.AnnotateBatchLookupAsync(
                db, tx, session.UserId, result, DateTimeOffset.UtcNow, ct);
            await tx.CommitAsync(ct);
            return Results.Json(result, Json);
        });
    }
}
