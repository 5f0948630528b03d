using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Brief §Q4 — schema for the push token registry. One row per
/// device. The Android client persists its FCM/APNs token here on
/// <c>RegisterAsync</c>, and a push sender reads from this table.
///
/// Unique index on (device_id) is the PRIMARY KEY (one token row per
/// device — the <c>POST /api/v1/devices/me/push-token</c> endpoint
/// upserts via ON CONFLICT). Idempotent CREATE TABLE.
/// </summary>
public sealed class Migration010_DevicePushTokens : IMigration
{
    public int Version => 10;
    public string Description =>
        "device_push_tokens table (device_id PK/FK, platform, token, updated_at_utc)";

    public async Task UpAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        // The device_id primary key allows one token per device, the CHECK rejects any platform
        // but fcm or apns, and the reference requires an existing devices row.
        cmd.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS device_push_tokens (
    device_id      TEXT    NOT NULL PRIMARY KEY REFERENCES devices(id),
    platform       TEXT    NOT NULL CHECK(platform IN ('fcm', 'apns')),
    token          TEXT    NOT NULL,
    updated_at_utc TEXT    NOT NULL
);");
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Dropping the table discards every registered push token.
    /// </summary>
    public async Task DownAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        cmd.CommandText = DbDialect.Ddl("DROP TABLE IF EXISTS device_push_tokens;");
        await cmd.ExecuteNonQueryAsync();
    }
}
