using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Crypto;

/// <summary>
/// The pairing code two people compare when one device approves another: twelve digits in three
/// groups ("1234 5678 9012"), derived from the joining device's public key, so a key swapped on the
/// way shows a different code on the two screens.
/// </summary>
public static class PairingFingerprint
{
    private const int MinimumKeyBytes = 16;
    private static readonly byte[] Domain = Encoding.ASCII.GetBytes("vellator-pairing-code-v1\0");

    /// <summary>The code for a base64 public key, or null when the text is not a usable key.</summary>
    public static string? TryFromPublicKeyBase64(string? publicKeyBase64)
    {
        if (string.IsNullOrWhiteSpace(publicKeyBase64)) return null;
        byte[] key;
        try
        {
            key = Convert.FromBase64String(publicKeyBase64.Trim());
        }
        catch (FormatException)
        {
            return null;
        }
        if (key.Length < MinimumKeyBytes) return null;

        var material = new byte[Domain.Length + key.Length];
        Domain.CopyTo(material, 0);
        key.CopyTo(material, Domain.Length);
        var digest = SHA256.HashData(material);
        var number = BinaryPrimitives.ReadUInt64BigEndian(digest) % 1_000_000_000_000UL;
        var digits = number.ToString("D12", CultureInfo.InvariantCulture);
        return $"{digits[..4]} {digits[4..8]} {digits[8..]}";
    }
}
