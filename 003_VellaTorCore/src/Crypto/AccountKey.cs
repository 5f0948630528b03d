/*
 * Holds an account's 32-byte key, made at random or restored from raw or base64 bytes whose length
 * must be exactly 32, and hands it out as a span or base64.
 */
using System.Security.Cryptography;

namespace VellaTor.Core.Crypto;

/// <summary>
/// An account's 256-bit symmetric key, shared by the account's own devices (clipboard history,
/// owner copies of share links).
/// </summary>
public sealed class AccountKey
{
    public const int SizeBytes = 32;

    private readonly byte[] _key;

    private AccountKey(byte[] key) => _key = key;

    public static AccountKey Generate() => new(RandomNumberGenerator.GetBytes(SizeBytes));

    public static AccountKey FromBytes(ReadOnlySpan<byte> key)
    {
        if (key.Length != SizeBytes)
            throw new CryptographicException($"An account key must be {SizeBytes} bytes.");
        // Copies the span, so the caller may wipe or reuse its buffer.
        return new AccountKey(key.ToArray());
    }

    public static AccountKey FromBase64(string base64)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(base64);
        var raw = Convert.FromBase64String(base64.Trim());
        // FromBytes copies, so zeroing the decoded buffer afterwards, even when the length check
        // throws, leaves the key intact.
        try { return FromBytes(raw); }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    /// <summary>
    /// A view of the held array, not a copy.
    /// </summary>
    public ReadOnlySpan<byte> AsSpan() => _key;

    public string ToBase64() => Convert.ToBase64String(_key);
}
