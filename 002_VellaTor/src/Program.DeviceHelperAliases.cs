using VellaTor.Core.Auth;
using System.Data.Common;

/// <summary>
/// Device registration and session helpers that Program.DeviceSessions and Program.DeviceUpsert ask for under older names;
/// they forward to the readable versions in Program.DeviceSessions, Program.SessionRefresh and Program._.
/// </summary>
internal partial class Program
{
    /// <summary>One device_join_requests row (see <see cref="ReadJoinRequestRecord"/>).</summary>
    internal static DeviceJoinRequestRecord ReadDeviceJoinRequest(DbDataReader reader) => ReadJoinRequestRecord(reader);

    /// <summary>Platforms that keep full folder copies by default: all but phones (see <see cref="IsNonMobilePlatform"/>).</summary>
    internal static bool IsFullFolderSyncDefaultPlatform(string? platform) => IsNonMobilePlatform(platform);

    /// <summary>The device's owning account, or null (see <see cref="GetDeviceOwnerAccountIdAsync"/>).</summary>
    internal static Task<string?> LookupDeviceOwnerAsync(string dbPath, string deviceId) => GetDeviceOwnerAccountIdAsync(dbPath, deviceId);

    /// <summary>
    /// Locks the account authority and the device row and throws <see cref="VellaTor.Server.DeviceOwnershipChangedException"/>
    /// unless the device still belongs to <paramref name="ownerUserId"/> (see <see cref="LockDeviceOwnershipChangeAccountAuthoritiesAsync"/>).
    /// </summary>
    internal static Task VerifyDeviceOwnershipInTransactionAsync(DbConnection connection, DbTransaction transaction, string deviceId, string ownerUserId) =>
        LockDeviceOwnershipChangeAccountAuthoritiesAsync(connection, transaction, deviceId, ownerUserId);

    /// <summary>Rotates the device's session tokens for a presented refresh token (see <see cref="RefreshSessionAsync"/>).</summary>
    internal static Task<AuthSessionTokens?> TryRotateDeviceRefreshTokenCoreAsync(
        string dbPath,
        string deviceId,
        string refreshToken,
        DateTimeOffset nowUtc,
        TimeSpan accessTokenTtl,
        TimeSpan refreshTokenTtl) =>
        RefreshSessionAsync(dbPath, refreshToken, deviceId, nowUtc, accessTokenTtl, refreshTokenTtl);
}
