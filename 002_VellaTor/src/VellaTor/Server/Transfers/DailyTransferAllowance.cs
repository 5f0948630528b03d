/*
 * Reports a user's daily transfer allowance: the limit, what remains of it today by UTC date, and
 * whether this device already sent the given client transfer id. A limit of -1 returns at once,
 * without touching the database.
 */
using System.Globalization;
using VellaTor.Core;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using Microsoft.Data.Sqlite;
namespace VellaTor.Server.Transfers;
internal sealed record DailyTransferAllowance(int Limit, int Remaining, bool ExistingTransfer)
{
    internal static async Task<DailyTransferAllowance> ReadAsync(string dbPath, string userId, string deviceId, string? clientTransferId, int limit, DateTimeOffset now, CancellationToken ct)
    {
        if (limit == -1) return new(limit, limit, false);
        try
        {
            await using var db = ServerDb.Create(dbPath);
            await db.OpenAsync(ct);
            await using var usage = db.CreateCommand();
            usage.CommandText = "SELECT transfer_count FROM plan_daily_usage WHERE user_id=@user AND usage_date=@date;";
            usage.AddParam("@user", userId);
            usage.AddParam("@date", now.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            // Convert.ToInt32 maps a null scalar to 0, so a day with no usage row counts as zero.
            var count = Convert.ToInt32(await usage.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
            var existing = false;
            // A blank id, or one over 128 characters, is never looked up and leaves existing
            // false.
            if (!string.IsNullOrWhiteSpace(clientTransferId) && clientTransferId.Length <= 128)
            {
                await using var replay = db.CreateCommand();
                replay.CommandText = "SELECT EXISTS(SELECT 1 FROM manual_transfers WHERE user_id=@user AND sender_device_id=@device AND client_transfer_id=@id);";
                replay.AddParam("@user", userId);
                replay.AddParam("@device", deviceId);
                replay.AddParam("@id", clientTransferId);
                var found = await replay.ExecuteScalarAsync(ct);
                existing = Convert.ToInt32(found, CultureInfo.InvariantCulture) != 0;
            }
            // Remaining never goes below zero: a limit of 10 with 12 used gives 0.
            return new(limit, Math.Max(0, limit - count), existing);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any failure except cancellation is recorded and then rethrown, so the request fails
            // rather than being admitted.
            Telemetry.CaptureNotice("Today's transfer allowance could not be read; the request failed before admission.", "manual-transfer", "transfer-allowance-read-failed");
            throw;
        }
    }
}
