using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Crypto;

/// <summary>
/// Device ids that name a public key: "devkey-" and the first 16 bytes of the key's SHA-256 in
/// lowercase hex. A device id of this form can be checked against a claimed key without asking
/// anyone; an id of any other form matches no key.
/// </summary>
public static class DeviceKeyRegistry
{
    private const string Prefix = "devkey-";

    /// <summary>The device id of <paramref name="publicKey"/> (raw point or SPKI bytes, as published).</summary>
    public static string KeyDeviceId(ReadOnlySpan<byte> publicKey)
    {
        if (publicKey.IsEmpty) throw new ArgumentException("A device key is required.", nameof(publicKey));
        return Prefix + Convert.ToHexString(SHA256.HashData(publicKey).AsSpan(0, 16)).ToLowerInvariant();
    }

    /// <summary>True when <paramref name="deviceId"/> is the device id of <paramref name="publicKey"/>.</summary>
    public static bool KeyMatchesDeviceId(string? deviceId, ReadOnlySpan<byte> publicKey)
    {
        if (string.IsNullOrEmpty(deviceId) || publicKey.IsEmpty) return false;
        var expected = Encoding.ASCII.GetBytes(KeyDeviceId(publicKey));
        var actual = Encoding.UTF8.GetBytes(deviceId);
        return CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    /// <summary>The same check for a key given as base64 (as <see cref="DeviceKeyPair.PublicKeyBase64"/>); malformed base64 matches nothing.</summary>
    public static bool KeyMatchesDeviceId(string? deviceId, string? publicKeyBase64)
    {
        if (string.IsNullOrWhiteSpace(publicKeyBase64)) return false;
        byte[] key;
        try { key = Convert.FromBase64String(publicKeyBase64.Trim()); }
        catch (FormatException) { return false; }
        return KeyMatchesDeviceId(deviceId, key);
    }
}
