using System.Security.Cryptography;

namespace VellaTor.Core.Crypto;

/// <summary>
/// This device's P-256 key-agreement key pair. The public half is published as base64
/// SubjectPublicKeyInfo; the private half is stored as base64 PKCS#8. Dispose after use so the
/// private key does not outlive the operation that needed it.
/// </summary>
public sealed class DeviceKeyPair : IDisposable
{
    private DeviceKeyPair(ECDiffieHellman agreement) => Agreement = agreement;

    /// <summary>The ECDH key used for device-to-device agreement.</summary>
    public ECDiffieHellman Agreement { get; }

    /// <summary>Creates a fresh P-256 key pair.</summary>
    public static DeviceKeyPair Generate() => new(ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256));

    /// <summary>Restores a key pair from its base64 PKCS#8 private key; anything but P-256 is refused.</summary>
    public static DeviceKeyPair FromPrivateKeyBase64(string privateKeyBase64)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(privateKeyBase64);
        var raw = Convert.FromBase64String(privateKeyBase64.Trim());
        var ecdh = ECDiffieHellman.Create();
        try
        {
            ecdh.ImportPkcs8PrivateKey(raw, out var consumed);
            if (consumed != raw.Length ||
                ecdh.ExportParameters(false).Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
                throw new CryptographicException("The device key is not a P-256 private key.");
            return new DeviceKeyPair(ecdh);
        }
        catch
        {
            ecdh.Dispose();
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    public string ExportPublicKeyBase64() => Convert.ToBase64String(Agreement.ExportSubjectPublicKeyInfo());

    /// <summary>The public key as base64 SubjectPublicKeyInfo (the same text as <see cref="ExportPublicKeyBase64"/>).</summary>
    public string PublicKeyBase64 => ExportPublicKeyBase64();

    /// <summary>The device id this key names (<see cref="DeviceKeyRegistry.KeyDeviceId"/> of its SPKI).</summary>
    public string DeviceId => DeviceKeyRegistry.KeyDeviceId(Agreement.ExportSubjectPublicKeyInfo());

    public string ExportPrivateKeyBase64()
    {
        var raw = Agreement.ExportPkcs8PrivateKey();
        try { return Convert.ToBase64String(raw); }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    public void Dispose() => Agreement.Dispose();
}
