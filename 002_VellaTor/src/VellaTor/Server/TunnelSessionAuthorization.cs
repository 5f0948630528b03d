using System.Data.Common;
using System.Globalization;
using VellaTor.Core.Data;

namespace VellaTor.Server;

/// <summary>
/// Continuous authorization check for an ESTABLISHED tunnel. Two
/// independent signals can withdraw access while a pinned-channel WebSocket
/// is open: (1) the exact pinned session is revoked or its expiry windows have
/// lapsed (logout/logout-all/rotation), and (2) its device was revoked.
/// Bearer identity is already bound at upgrade; this is recurring revocation
/// detection, not identity. Entitlement withdrawal is NOT checked here.
/// </summary>
internal static class TunnelSessionAuthorization
{
    /// <summary>
    /// True while the pinned session remains usable: its `auth_sessions` row
    /// is unrevoked with a future refresh or access expiry, and the device
    /// has not been revoked. <paramref name="identity"/> is the device-channel
    /// validation that accepted the original upgrade.
    /// </summary>
    internal static async Task<bool> IsCurrentAsync(
        string dbPath, AuthAccessValidation identity, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        // Returns false without a database round trip when the device is already revoked or no
        // session is pinned.
        if (identity.DeviceRevoked || string.IsNullOrWhiteSpace(identity.SessionId))
        {
            return false;
        }

        // Database and timeout errors propagate as exceptions rather than returning false.
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // A hard 5s ceiling bounds the authority probe independently of the
        // caller's CancellationToken.
        command.CommandTimeout = 5;
        // The join requires the device to belong to the same user, and both the session and the
        // device must be unrevoked.
        command.CommandText = """
SELECT s.refresh_expires_at_utc, s.access_expires_at_utc
FROM auth_sessions s
JOIN devices d ON d.id = s.device_id AND d.user_id = s.user_id
WHERE s.session_id = @session_id
  AND s.device_id = @device_id AND s.user_id = @user_id
  AND s.revoked_at_utc IS NULL AND d.revoked_at_utc IS NULL
LIMIT 1;
""";
        command.AddParam("@session_id", identity.SessionId);
        command.AddParam("@device_id", identity.DeviceId);
        command.AddParam("@user_id", identity.UserId);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // No matching row, whether revoked, reassigned or unknown, is a plain false.
        if (!await reader.ReadAsync(cancellationToken))
        {
            return false;
        }

        // Column 0 is the refresh expiry and column 1 is the access expiry; either being in the
        // future is enough. A null or unparsable value counts as expired. Values without an offset
        // are read as UTC.
        for (var i = 0; i < 2; i++)
        {
            if (!reader.IsDBNull(i)
                && DateTimeOffset.TryParse(reader.GetString(i), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var value)
                && value > nowUtc)
            {
                return true;
            }
        }
        return false;
    }
}
