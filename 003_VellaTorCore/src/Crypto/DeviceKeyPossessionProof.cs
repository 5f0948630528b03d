/*
 * Proves that a device holds its P-256 private key. Both sides run ECDH between the device key and
 * a server ephemeral key, derive an HMAC key from the shared secret with HKDF, and tag a
 * newline-joined transcript of the version, purpose, normalized origin, device id, challenge id
 * and device public key. Compute builds the base64 tag on the device, and Verify rebuilds it from
 * the stored device key and compares it. Shared secrets and derived keys are zeroed once used.
 */
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Crypto;

public static class DeviceKeyPossessionProof
{
    public const string Version = "tb-device-pop-v2";
    public const string EmailVerifyPurpose = "email-verify";
    public const string CustodyProofPurpose = "custody-proof";

    /// <summary>
    /// This is both the HKDF key length and the HMAC-SHA256 output length, so Verify can reject a
    /// proof of any other length before doing key work.
    /// </summary>
    private const int ProofBytes = 32;

    public static string Compute(DeviceKeyPair device, string serverEphemeralSpkiBase64,
        string origin, string deviceId, string challengeId, string purpose)
    {
        ArgumentNullException.ThrowIfNull(device);
        // A malformed or non-P-256 challenge key throws here, whereas Verify returns false for bad
        // input.
        using var serverPublic = ImportP256(serverEphemeralSpkiBase64) ??
                                 throw new CryptographicException("The challenge key is not a P-256 public key.");
        var shared = device.Agreement.DeriveRawSecretAgreement(serverPublic.PublicKey);
        try
        {
            // The device's exported public key string enters the transcript, so the verifier's
            // stored string must match it after trimming.
            return Convert.ToBase64String(Mac(shared, device.ExportPublicKeyBase64(),
                origin, deviceId, challengeId, purpose));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(shared);
        }
    }

    public static bool Verify(ECDiffieHellman serverEphemeral, string? storedDeviceSpkiBase64,
        string origin, string deviceId, string challengeId, string purpose, string? proofBase64)
    {
        ArgumentNullException.ThrowIfNull(serverEphemeral);
        // Missing input yields false. Only a null serverEphemeral throws.
        if (string.IsNullOrWhiteSpace(storedDeviceSpkiBase64) || string.IsNullOrWhiteSpace(proofBase64)) return false;
        byte[] proof;
        try
        {
            proof = Convert.FromBase64String(proofBase64.Trim());
        }
        catch (FormatException)
        {
            return false;
        }
        if (proof.Length != ProofBytes) return false;

        using var devicePublic = ImportP256(storedDeviceSpkiBase64.Trim());
        if (devicePublic is null) return false;
        byte[] shared;
        try
        {
            // A stored key on a different curve from serverEphemeral fails the agreement here, so
            // it is reported as false.
            shared = serverEphemeral.DeriveRawSecretAgreement(devicePublic.PublicKey);
        }
        catch (CryptographicException)
        {
            return false;
        }
        try
        {
            // Both arrays are 32 bytes, and the fixed-time compare keeps timing from revealing how
            // many leading bytes matched.
            return CryptographicOperations.FixedTimeEquals(
                Mac(shared, storedDeviceSpkiBase64.Trim(), origin, deviceId, challengeId, purpose),
                proof);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(shared);
        }
    }

    public static string? KeyHash(string? spkiBase64)
    {
        if (string.IsNullOrWhiteSpace(spkiBase64)) return null;
        try
        {
            // Hashes the decoded bytes as they are, without checking that they form a key. Returns
            // null on blank input or bad base64.
            return Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(spkiBase64.Trim())));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Both sides must produce this exact string, so field order and origin normalization cannot
    /// change on one side alone.
    /// </summary>
    public static string Transcript(string purpose, string origin, string deviceId,
        string challengeId, string deviceSpkiBase64)
        => string.Join('\n', Version, purpose, NormalizeOrigin(origin), deviceId, challengeId,
            deviceSpkiBase64);

    public static string NormalizeOrigin(string? urlOrAuthority)
    {
        var text = (urlOrAuthority ?? string.Empty).Trim();
        if (text.Length == 0) return string.Empty;
        if (!text.Contains("://", StringComparison.Ordinal)) text = "tb://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            return string.Empty;
        var host = uri.Host.TrimEnd('.').ToLowerInvariant();
        var defaultPort = uri.Port == -1 || uri.Port == 80 || uri.Port == 443;
        return defaultPort ? host : $"{host}:{uri.Port}";
    }

    private static byte[] Mac(byte[] shared, string deviceSpkiBase64, string origin,
        string deviceId, string challengeId, string purpose)
    {
        // Using the challenge id as salt gives each challenge its own key.
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, ProofBytes,
            Encoding.UTF8.GetBytes(challengeId), Encoding.UTF8.GetBytes(Version));
        try
        {
            return HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(
                Transcript(purpose, origin, deviceId, challengeId, deviceSpkiBase64)));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private static ECDiffieHellman? ImportP256(string spkiBase64)
    {
        var ecdh = ECDiffieHellman.Create();
        try
        {
            var raw = Convert.FromBase64String(spkiBase64);
            ecdh.ImportSubjectPublicKeyInfo(raw, out var consumed);
            // Trailing bytes after the SubjectPublicKeyInfo cause rejection.
            if (consumed == raw.Length)
            {
                var parameters = ecdh.ExportParameters(false);
                // Keys on other curves import without error, so the curve is checked explicitly.
                if (parameters.Curve.Oid.Value == ECCurve.NamedCurves.nistP256.Oid.Value)
                    return ecdh;
            }
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
        }
        // Disposed only on failure. On success the caller owns the returned instance.
        ecdh.Dispose();
        return null;
    }
}
