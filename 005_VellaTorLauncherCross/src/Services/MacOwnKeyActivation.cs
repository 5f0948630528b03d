using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Activation of a macOS own-key custody generation. Its digest is the one every custody record,
/// seal and carrier is compared by: lowercase hex SHA-256 of the UTF-8 text.
/// </summary>
internal static class MacOwnKeyActivation
{
    /// <summary>
    /// A null value digests as the empty text, so a missing carrier never matches a recorded
    /// digest of real content.
    /// </summary>
    internal static string Digest(string? value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty))).ToLowerInvariant();
}
