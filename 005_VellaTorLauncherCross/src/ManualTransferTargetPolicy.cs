using VellaTor.Core.Devices;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Which of the account's devices the Devices page lists and the manual Send dropdown offers, and
/// whether a device roster the relay returned belongs to the account it was asked for.
/// </summary>
internal static class ManualTransferTargetPolicy
{
    /// <summary>
    /// The Devices page rows, the account's other devices (the page shows this device in its own
    /// header): every one that is not revoked, one row per device id (the first wins, blank ids are
    /// dropped), online devices first, then by name.
    /// </summary>
    public static IReadOnlyList<DeviceViewModel> ForDevicesPage(
        IEnumerable<AccountDeviceInfo> accountDevices,
        string? localDeviceId,
        DateTimeOffset now)
        => accountDevices
            .Where(device => !device.IsRevoked && !string.IsNullOrWhiteSpace(device.DeviceId))
            .GroupBy(device => device.DeviceId, StringComparer.OrdinalIgnoreCase)
            .Select(group => DeviceViewModel.FromAccountDevice(
                group.First(), localDeviceId ?? string.Empty, now, DevicePresencePolicy.OnlineWindow))
            .Where(device => !device.IsThisDevice)
            .OrderByDescending(device => device.IsOnline)
            .ThenBy(device => device.DeviceName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>The manual Send targets: the Devices page's devices (a file is not sent to this one).</summary>
    public static IReadOnlyList<DeviceViewModel> FromAccountDevices(
        IEnumerable<AccountDeviceInfo> accountDevices,
        string? localDeviceId,
        DateTimeOffset now)
        => ForDevicesPage(accountDevices, localDeviceId, now);

    /// <summary>True when the roster's owner is the account the request was made for.</summary>
    public static bool IsRosterOwnedByExpectedAccount(string? rosterUserId, string? expectedUserId)
        => !string.IsNullOrWhiteSpace(rosterUserId)
            && !string.IsNullOrWhiteSpace(expectedUserId)
            && string.Equals(rosterUserId.Trim(), expectedUserId.Trim(), StringComparison.Ordinal);

    /// <summary>True when the roster's owner is one of the identities this window knows (the verified user or the session owner).</summary>
    public static bool IsRosterOwnedByAnyKnownIdentity(string? rosterUserId, string? verifiedUserId, string? sessionOwnerUserId)
        => IsRosterOwnedByExpectedAccount(rosterUserId, verifiedUserId)
            || IsRosterOwnedByExpectedAccount(rosterUserId, sessionOwnerUserId);
}
