/*
 * Reads a user's clipboard encryption policy, a purchase correlation and a device sync cursor from
 * the server database. Each method opens its own connection from the path and disposes it on
 * return. The clipboard method runs two queries on one connection: first the user's flag and key
 * version, then counts of active clipboard devices and of those that also have a non-blank public
 * key and the support flag. It folds both results into one policy record. The other two methods
 * each look up one row by id and return null when nothing is found.
 */
using VellaTor.Core.Data;

internal partial class Program
{
    public static async Task<ClipboardE2ePolicyResult> LoadClipboardE2ePolicyAsync(string dbPath, string userId)
    {
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync();

        // These defaults stand when no user row matches: encryption off and key version 0.
        bool userE2eEnabled = false;
        int userKeyVersion = 0;
        {
            var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT clipboard_e2e_enabled, clipboard_key_version FROM users WHERE id = @id LIMIT 1;";
            cmd.AddParam("@id", userId);
            await using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                // Any nonzero integer counts as enabled, and NULL counts as disabled.
                userE2eEnabled = !reader.IsDBNull(0) && reader.GetI64(0) != 0;
                userKeyVersion = reader.IsDBNull(1) ? 0 : reader.GetI32(1);
            }
        }

        long total = 0, capable = 0;
        {
            var cmd = db.CreateCommand();
            // SUM yields NULL when no device rows match, so the capable count is checked with
            // IsDBNull below.
            cmd.CommandText = """
SELECT COUNT(*) AS total,
       SUM(CASE WHEN e2e_public_key IS NOT NULL AND TRIM(e2e_public_key) <> '' AND clipboard_e2e_supported = 1 THEN 1 ELSE 0 END) AS capable
FROM devices
WHERE user_id = @user_id AND revoked_at_utc IS NULL AND clipboard_enabled = 1;
""";
            cmd.AddParam("@user_id", userId);
            await using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                total = reader.IsDBNull(0) ? 0L : reader.GetI64(0);
                capable = reader.IsDBNull(1) ? 0L : reader.GetI64(1);
            }
        }

        // At least one device is required, so zero devices gives false even though 0 equals 0. For
        // example, 3 total and 2 capable also gives false.
        bool allCapable = total > 0 && total == capable;
        return new ClipboardE2ePolicyResult(userE2eEnabled, allCapable, userKeyVersion);
    }

    public static async Task<(string Environment, string PlanId, string BillingPeriod, string PriceId, string Purpose)?> TryGetPaddleCorrelationAsync(
        string dbPath,
        string correlationId)
    {
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync();
        var cmd = db.CreateCommand();
        cmd.CommandText = """
SELECT environment, plan_id, billing_period, price_id, COALESCE(purpose, 'subscription')
FROM paddle_purchase_correlations
WHERE correlation_id = @id
LIMIT 1;
""";
        cmd.AddParam("@id", correlationId);
        await using var reader = await cmd.ExecuteReaderAsync();
        // A NULL purpose reads back as "subscription" through the COALESCE in the query.
        return !await reader.ReadAsync()
            ? null
            : (reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4));
    }

    public static async Task<long?> TryGetDeviceSyncCursorAsync(string dbPath, string deviceId)
    {
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync();
        var cmd = db.CreateCommand();
        cmd.CommandText = """
SELECT change_cursor
FROM device_sync_cursors
WHERE device_id = @device_id
LIMIT 1;
""";
        cmd.AddParam("@device_id", deviceId);
        var value = await cmd.ExecuteScalarAsync();
        // Both a missing row (null) and a NULL cursor (DBNull) map to null, so callers cannot tell
        // the two cases apart.
        return value is null || value is DBNull ? null : Convert.ToInt64(value);
    }
}
