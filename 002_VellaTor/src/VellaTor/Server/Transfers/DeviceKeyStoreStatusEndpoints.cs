/*
 * Stores each signed-in device's own report of whether its local key store is blocked, then flags
 * waiting own-device transfers and batch lookups whose receiver device has a recent blocked
 * report. The PUT handler authenticates a bearer session, caps the body at MaxBodyBytes, parses a
 * JSON boolean and writes it with SetAsync against the session's own user and device.
 * BlockedDevicesAsync turns the stored timestamps into the set of currently blocked device ids.
 * AnnotateSentAsync and AnnotateBatchLookupAsync query that set only when some record could need
 * the flag, and return copies made with `with` rather than changing their input.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Data;
using VellaTor.Core.Transfers;

namespace VellaTor.Server.Transfers;

/// <summary>
/// Device key-store readiness. A device may fail to open its local RMK-bearing P-256 key
/// store even though the server still carries local-device wraps for it. In that state
/// the client must not present the stale local wrap as a faster path. This route stores
/// an authenticated current-device report; waiting own-device transfer rows return
/// receiver_key_store_blocked only while the receiver device's own report, made within
/// the report TTL, says it is blocked.
/// </summary>
internal static class DeviceKeyStoreStatusEndpoints
{
    /// <summary>
    /// A blocked report counts only while strictly younger than this; blocked at 10:00 still counts
    /// at 10:14:59 but not at 10:15:00.
    /// </summary>
    internal static readonly TimeSpan ReportTtl = TimeSpan.FromMinutes(15);
    private const int MaxBodyBytes = 1024;

    internal static void Map(WebApplication app, ManualTransferEndpoints.Dependencies d)
    {
        app.MapPut("/me/key-store-status", async (HttpRequest request) =>
        {
            // On success the session is non-null, which the later `session!` relies on.
            var (session, error) = await d.RequireBearerSessionAsync(request, d.metadataDbPath);
            if (error is not null) return error;
            // Rejects early from the declared length; a request with no Content-Length falls
            // through to the bounded read below.
            if (request.ContentLength is > MaxBodyBytes) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            // One byte larger than the limit, so a body that fills the buffer proves it is
            // oversized; the loop ends when the buffer is full or the stream returns 0.
            var body = new byte[MaxBodyBytes + 1];
            var read = 0;
            while (read < body.Length)
            {
                var n = await request.Body.ReadAsync(body.AsMemory(read), request.HttpContext.RequestAborted);
                if (n <= 0) break;
                read += n;
            }
            if (read > MaxBodyBytes) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            // A null result means the body was not a JSON object with a boolean "blocked"
            // property.
            var blocked = ParseBlocked(body.AsSpan(0, read));
            if (blocked is null) return Results.BadRequest(new { error = "key_store_status_invalid" });
            await using var db = ServerDb.Create(d.metadataDbPath);
            await db.OpenAsync(request.HttpContext.RequestAborted);
            // Identity comes only from the session, so a caller can report only for its own
            // device.
            await SetAsync(
                db,
                session!.UserId,
                session.DeviceId,
                blocked.Value,
                DateTimeOffset.UtcNow,
                request.HttpContext.RequestAborted);
            return Results.Json(new { blocked = blocked.Value });
        });
    }

    /// <summary>
    /// Returns true or false only for an object root whose "blocked" property is a JSON boolean;
    /// {"blocked":"true"}, {"blocked":1} or an array root give null, and other properties are
    /// ignored. Malformed JSON raises JsonException, which is caught as null.
    /// </summary>
    internal static bool? ParseBlocked(ReadOnlySpan<byte> body)
    {
        try
        {
            ReadOnlySpan<byte> slice = body;
            var reader = new Utf8JsonReader(slice);
            using var d = JsonDocument.ParseValue(ref reader);
            JsonElement v = default;
            bool hasBlockedBool = d.RootElement.ValueKind == JsonValueKind.Object
                && d.RootElement.TryGetProperty("blocked", out v)
                && v.ValueKind is JsonValueKind.True or JsonValueKind.False;
            return hasBlockedBool ? v.GetBoolean() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Blocked stores the report time in round-trip "O" format, which BlockedDevicesAsync parses
    /// back; unblocked clears the column. Matching on both device id and user id keeps a device
    /// that is not the user's untouched, and the affected row count is not checked.
    /// </summary>
    internal static async Task SetAsync(DbConnection db, string userId, string deviceId, bool blocked, DateTimeOffset now, CancellationToken ct)
    {
        await using var command = db.CreateCommand();
        command.CommandText = blocked
            ? "UPDATE devices SET key_store_blocked_at_utc = @now WHERE id = @device AND user_id = @user;"
            : "UPDATE devices SET key_store_blocked_at_utc = NULL WHERE id = @device AND user_id = @user;";
        command.AddParam("@now", now.UtcDateTime.ToString("O"));
        command.AddParam("@device", deviceId);
        command.AddParam("@user", userId);
        await command.ExecuteNonQueryAsync(ct);
    }

    internal static Task<HashSet<string>> BlockedDevicesAsync(DbConnection db, string userId, DateTimeOffset now, CancellationToken ct = default)
        => BlockedDevicesAsync(db, tx: null, userId, now, ct);

    internal static async Task<HashSet<string>> BlockedDevicesAsync(DbConnection db, DbTransaction? tx, string userId, DateTimeOffset now, CancellationToken ct = default)
    {
        await using var command = db.CreateCommand();
        command.Transaction = tx;
        // Devices never reported blocked, or revoked, are excluded in SQL; freshness is judged
        // afterwards in code.
        command.CommandText = "SELECT id, key_store_blocked_at_utc FROM devices WHERE user_id = @user AND key_store_blocked_at_utc IS NOT NULL AND revoked_at_utc IS NULL;";
        command.AddParam("@user", userId);
        // Ordinal, matching the exact device-id comparisons done by the callers.
        var blocked = new HashSet<string>(StringComparer.Ordinal);
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // A timestamp that fails to parse is skipped, so that device is treated as not
            // blocked.
            if (DateTimeOffset.TryParse(
                    reader.GetString(1),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind,
                    out var changedAt)
                && now - changedAt < ReportTtl)
            {
                blocked.Add(reader.GetString(0));
            }
        }
        return blocked;
    }

    /// <summary>
    /// Returns the same list instance when nothing can be flagged, otherwise a new list in the same
    /// order.
    /// </summary>
    internal static async Task<List<ManualTransferRecord>> AnnotateSentAsync(DbConnection db, string userId, List<ManualTransferRecord> transfers, DateTimeOffset now, CancellationToken ct = default)
    {
        // Avoids the device query when no row is a waiting own-device send.
        if (!transfers.Any(IsWaitingOwnDeviceSend))
        {
            return transfers;
        }
        var blocked = await BlockedDevicesAsync(db, userId, now, ct);
        if (blocked.Count == 0)
        {
            return transfers;
        }
        return transfers
            .Select(transfer => IsWaitingOwnDeviceSend(transfer) && blocked.Contains(transfer.ReceiverDeviceId)
                ? transfer with { ReceiverKeyStoreBlocked = true }
                : transfer)
            .ToList();
    }

    /// <summary>
    /// The optional transaction lets the blocked-device read run inside the caller's transaction.
    /// </summary>
    internal static async Task<ManualBatchRecoveryLookup> AnnotateBatchLookupAsync(
        DbConnection db,
        DbTransaction? tx,
        string userId,
        ManualBatchRecoveryLookup lookup,
        DateTimeOffset now,
        CancellationToken ct = default)
    {
        // Only a found own-device batch with a receiver device and a committed state with an
        // available slot can be flagged; anything else comes back unchanged.
        if (lookup.Outcome != "found"
            || lookup.Route != "own-device"
            || string.IsNullOrEmpty(lookup.ReceiverDeviceId)
            || lookup.State is null
            || !IsWaitingBatch(lookup.State, lookup.Slots.Select(slot => slot.State)))
        {
            return lookup;
        }
        var blocked = await BlockedDevicesAsync(db, tx, userId, now, ct);
        return blocked.Contains(lookup.ReceiverDeviceId)
            ? lookup with { ReceiverKeyStoreBlocked = true }
            : lookup;
    }

    /// <summary>
    /// E.g. committed with slots [claimed, available] is waiting; committed with every slot
    /// claimed, or any other status, is not.
    /// </summary>
    private static bool IsWaitingBatch(string status, IEnumerable<string> slotStates)
        => string.Equals(status, "committed", StringComparison.Ordinal)
           && slotStates.Any(state => string.Equals(state, "available", StringComparison.Ordinal));

    /// <summary>
    /// An own-device send here is pending, has no counterpart user and names a receiver device.
    /// </summary>
    private static bool IsWaitingOwnDeviceSend(ManualTransferRecord transfer)
        => string.Equals(transfer.Status, "pending", StringComparison.Ordinal)
            && string.IsNullOrEmpty(transfer.CounterpartUserId)
            && !string.IsNullOrEmpty(transfer.ReceiverDeviceId);
}
