using System.Security.Cryptography;

namespace VellaTor.Core.Crypto;

/// <summary>A folder's 256-bit AES-GCM content key.</summary>
public sealed class FolderKey
{
    public const int SizeBytes = 32;

    private readonly byte[] _key;

    private FolderKey(byte[] key) => _key = key;

    public static FolderKey Generate() => new(RandomNumberGenerator.GetBytes(SizeBytes));

    /// <summary>Takes a copy of exactly <see cref="SizeBytes"/> bytes.</summary>
    public static FolderKey FromBytes(ReadOnlySpan<byte> key)
    {
        if (key.Length != SizeBytes)
            throw new CryptographicException($"A folder key must be {SizeBytes} bytes.");
        return new FolderKey(key.ToArray());
    }

    public static FolderKey FromBase64(string base64)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(base64);
        var raw = Convert.FromBase64String(base64.Trim());
        try { return FromBytes(raw); }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    public ReadOnlySpan<byte> AsSpan() => _key;

    public string ToBase64() => Convert.ToBase64String(_key);
}
