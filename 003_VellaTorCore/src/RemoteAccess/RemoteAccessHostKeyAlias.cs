using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.Auth;

namespace VellaTor.Core.RemoteAccess;

/// <summary>
/// Derives the server-role host alias for a VellaTor device ID. IDs that
/// pass the length and character checks are used directly; any other input
/// is replaced by a truncated SHA-256 hash so the alias stays display-safe.
/// </summary>
public static class RemoteAccessHostKeyAlias
{
    public static string Build(string deviceId)
    {
        var trimmed = (deviceId ?? string.Empty).Trim();

        // Blank IDs, IDs over 128 characters, and IDs with any disallowed character are hashed
        // instead, e.g. "abc" becomes "vellator-abc".
        if (trimmed.Length > 0
            && trimmed.Length <= 128
            && trimmed.All(DeviceAuthContracts.IsAllowedDeviceIdCharacter))
        {
            return $"vellator-{trimmed}";
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(trimmed));

        // 32 hex characters keep the first 16 bytes of the hash.
        return $"vellator-device-{Convert.ToHexString(hash).ToLowerInvariant()[..32]}";
    }
}
