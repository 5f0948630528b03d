using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>
/// Owner scope of one stored Remote Desktop backend secret: the signed-in account, this device and
/// the backend profile. A secret written for one scope is never read back for another.
/// </summary>
internal readonly record struct RemoteDesktopCredentialScope(
    string AccountId,
    string DeviceId,
    string BackendId)
{
    /// <summary>
    /// Backend used when the caller names none; the teardown clear names it explicitly, so both
    /// address the same slot.
    /// </summary>
    public const string DefaultBackendId = "standard_vnc.loopback";

    /// <summary>
    /// Trims the ids; a null or blank backend falls back to <see cref="DefaultBackendId"/>.
    /// </summary>
    public static RemoteDesktopCredentialScope For(string accountId, string deviceId, string? backendId) =>
        new(
            (accountId ?? string.Empty).Trim(),
            (deviceId ?? string.Empty).Trim(),
            string.IsNullOrWhiteSpace(backendId) ? DefaultBackendId : backendId.Trim());

    /// <summary>
    /// All three parts must be non-blank and free of control characters. The default value of the
    /// struct is never valid.
    /// </summary>
    public bool IsValid =>
        IsPart(AccountId) && IsPart(DeviceId) && IsPart(BackendId);

    /// <summary>
    /// Stable, file-name-safe key for the scope: a hash of the three parts, so account and device
    /// ids never appear in a file or keychain item name.
    /// </summary>
    public string StorageKey()
    {
        var material = Encoding.UTF8.GetBytes(
            $"{AccountId}\n{DeviceId}\n{BackendId}");
        var digest = SHA256.HashData(material);
        return "remote-desktop-" + Convert.ToHexString(digest, 0, 16).ToLowerInvariant();
    }

    private static bool IsPart(string? value) =>
        !string.IsNullOrWhiteSpace(value) && !value.Any(char.IsControl);
}
