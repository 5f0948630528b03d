using System.Data.Common;
using VellaTor.Server;

/// <summary>
/// The names the start's /devices/register route calls, pointed at the helpers that already do
/// the work.
/// </summary>
internal partial class Program
{
    /// <summary>The operator token check (see <see cref="IsAuthorized"/>).</summary>
    internal static bool IsApiTokenAuthorized(HttpRequest request, string? token) => IsAuthorized(request, token);

    /// <summary>
    /// Whether the request's bearer token still names <paramref name="session"/> (same session,
    /// device and account, device not revoked), read under the registration's transaction.
    /// </summary>
    internal static async Task<bool> IsBearerSessionCurrentAsync(
        HttpRequest request, DbConnection connection, DbTransaction transaction, AuthAccessValidation session)
    {
        var bearerToken = ExtractBearerToken(request);
        if (string.IsNullOrWhiteSpace(bearerToken))
            return false;
        var current = await ValidateAccessTokenAsync(connection, transaction, bearerToken.Trim(), DateTimeOffset.UtcNow);
        return current is not null
            && !current.DeviceRevoked
            && string.Equals(current.DeviceId, session.DeviceId, StringComparison.Ordinal)
            && string.Equals(current.UserId, session.UserId, StringComparison.Ordinal)
            && string.Equals(current.SessionId, session.SessionId, StringComparison.Ordinal);
    }

    /// <summary>Whether the device row exists and holds an E2E key (see <see cref="DeviceDirectorStateAsync"/>).</summary>
    internal static Task<(bool Exists, bool HasKey)> ReadDeviceKeyStateAsync(
        DbConnection connection, DbTransaction? transaction, string deviceId) =>
        DeviceDirectorStateAsync(connection, transaction, deviceId);

    /// <summary>Whether a pending join request names the device id (see <see cref="HasPendingDeviceJoinRequestForDeviceAsync"/>).</summary>
    internal static Task<bool> HasPendingJoinForDeviceAsync(
        DbConnection connection, DbTransaction transaction, string accountUserId, string deviceId) =>
        HasPendingDeviceJoinRequestForDeviceAsync(connection, transaction, accountUserId, deviceId);
}
