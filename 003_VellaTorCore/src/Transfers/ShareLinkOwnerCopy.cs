using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.Transfers;

/// <summary>
/// A shared link's bundled URL and original filename, encrypted under
/// an account key for an authenticated owner's later retrieval.
///
/// ## Envelope format
///
/// <para>
/// Key version, base64 nonce and base64 ciphertext, where
/// <c>ciphertext</c> is the AEAD ciphertext with the 16-byte
/// GCM tag appended (matches the standard AesGcm convention so
/// callers can stash it in a single base64 field).
/// </para>
///
/// <para>
/// <b>AEAD AAD binding.</b>  The associated data is a compact JSON
/// array <c>["vellator.share-link-owner-copy.v1", accountId,
/// linkId, normalizedServer, keyVersion]</c>.  Binding to all four
/// values defeats substitution / replay: moving the ciphertext to a
/// different link, account, server, or key version makes
/// authentication fail.
/// </para>
/// </summary>
public sealed record ShareLinkOwnerCopy(
    int KeyVersion,
    string Nonce,
    string Ciphertext);

/// <summary>
/// The plaintext carried inside the envelope.
/// </summary>
public sealed record ShareLinkOwnerContent(
    string Url,
    string OriginalFileName,
    long? PlainSizeBytes)
{
    /// <summary>Keeps the URL and file name out of string output.</summary>
    public override string ToString() => "ShareLinkOwnerContent";
}

/// <summary>
/// Seal, open, and validate bundled-URL owner copies.
/// </summary>
public static class ShareLinkOwnerCopyProtocol
{
    /// <summary>Maximum decoded ciphertext size, including the 16-byte GCM tag.</summary>
    public const int MaxCiphertextBytes = 32 * 1024;

    private const int TagBytes = 16;

    public static bool IsValid(ShareLinkOwnerCopy? copy)
    {
        if (copy is null) return false;
        // Zero and negative versions are never issued, so they are refused before decoding.
        if (copy.KeyVersion <= 0) return false;
        if (copy.Nonce is null || copy.Ciphertext is null) return false;
        // Size-cap the encoded fields BEFORE decoding so a hostile
        // response can't blow up base64 decoding on a multi-MB input.
        // A 12-byte nonce encodes to exactly 16 chars and a 32768-byte
        // ciphertext to 43692 chars, matching MaxCiphertextBytes.
        if (copy.Nonce.Length != 16)
            return false;
        if (copy.Ciphertext.Length > 43_692)
            return false;
        try
        {
            var nonce = Convert.FromBase64String(copy.Nonce);
            var data = Convert.FromBase64String(copy.Ciphertext);
            // Exact 12-byte nonce, and at least one content byte beyond the tag.
            return nonce.Length == 12 && data.Length > TagBytes && data.Length <= MaxCiphertextBytes;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public static ShareLinkOwnerCopy Seal(
        ShareLinkOwnerContent content,
        AccountKey key,
        int keyVersion,
        string accountId,
        string linkId,
        string serverUrl)
    {
        // Validation runs before serialization so invalid content is never encrypted.
        if (keyVersion <= 0 || !ValidContent(content, serverUrl))
            throw new ArgumentException("Invalid owner-copy content or key version.");
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(content);
        try
        {
            // Checked so an enormous plaintext throws OverflowException rather than wrapping past
            // the cap. AES-GCM output equals input length, so plaintext plus tag is the stored
            // size.
            if (checked(plaintext.Length + TagBytes) > MaxCiphertextBytes)
                throw new ArgumentException("Owner-copy content exceeds its size limit.");
            // A fresh random 12-byte nonce per seal; reusing a nonce under the same account key
            // would break GCM.
            var nonce = RandomNumberGenerator.GetBytes(12);
            var encrypted = new byte[plaintext.Length + TagBytes];
            using var aead = new AesGcm(
                key.AsSpan(),
                TagBytes);
            aead.Encrypt(
                nonce,
                plaintext,
                encrypted.AsSpan(0, plaintext.Length),
                encrypted.AsSpan(plaintext.Length),
                AssociatedData(accountId, linkId, serverUrl, keyVersion));
            return new ShareLinkOwnerCopy(
                keyVersion,
                Convert.ToBase64String(nonce),
                Convert.ToBase64String(encrypted));
        }
        finally
        {
            // Wipes the serialized URL and name even when the size check or encryption throws.
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    public static ShareLinkOwnerContent? Open(
        ShareLinkOwnerCopy copy,
        AccountKey key,
        string accountId,
        string linkId,
        string serverUrl)
    {
        if (!IsValid(copy)) return null;
        var nonce = Convert.FromBase64String(copy.Nonce);
        var encrypted = Convert.FromBase64String(copy.Ciphertext);
        // Layout matches Seal: ciphertext first, then the 16-byte tag. IsValid guarantees more
        // than 16 bytes, so this length is at least 1.
        var plaintext = new byte[encrypted.Length - TagBytes];
        try
        {
            using var aead = new AesGcm(
                key.AsSpan(),
                TagBytes);
            aead.Decrypt(
                nonce,
                encrypted.AsSpan(0, plaintext.Length),
                encrypted.AsSpan(plaintext.Length),
                plaintext,
                AssociatedData(accountId, linkId, serverUrl, copy.KeyVersion));
            // A JSON null literal deserializes to null and is refused on the next line.
            var content = JsonSerializer.Deserialize<ShareLinkOwnerContent>(plaintext);
            // Re-checked after decryption so content sealed against another server's syntax is
            // still refused.
            return content is not null && ValidContent(content, serverUrl) ? content : null;
        }
        catch (Exception ex) when (
            ex is CryptographicException or JsonException or ArgumentException or FormatException)
        {
            return null;
        }
        finally
        {
            // Cleared on every path, including failed authentication.
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    private static byte[] AssociatedData(string accountId, string linkId, string serverUrl, int version)
    {
        // Blank identifiers throw here; Open catches this as ArgumentException and returns null.
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(linkId);
        // A JSON array keeps field boundaries unambiguous, so "a","bc" and "ab","c" yield
        // different associated data.
        return JsonSerializer.SerializeToUtf8Bytes(new object[]
        {
            "vellator.share-link-owner-copy.v1",
            accountId,
            linkId,
            NormalizeServer(serverUrl),
            version,
        });
    }

    private static string NormalizeServer(string serverUrl) =>
        new Uri(serverUrl, UriKind.Absolute)
            .GetLeftPart(UriPartial.Authority)
            .TrimEnd('/')
            .ToLowerInvariant();

    private static bool ValidContent(ShareLinkOwnerContent content, string serverUrl)
    {
        // The persisted owner copy must use the share-link syntax known
        // to the server and its public fragment envelope, not an
        // arbitrary file or API URL.
        if (content.Url is null or { Length: 0 or > 24_000 } ||
            content.OriginalFileName is { Length: 0 or > 1024 } ||
            content.PlainSizeBytes is < 0 ||
            !Uri.TryCreate(content.Url, UriKind.Absolute, out var bundledUrl) ||
            !Uri.TryCreate(serverUrl, UriKind.Absolute, out var account))
        {
            return false;
        }
        // Only /s/{id} on the account's own origin, with no credentials or query, and a fragment
        // that is empty or starts with "#tbsl1.".
        return bundledUrl.Scheme is "https" or "http" &&
            bundledUrl.GetLeftPart(UriPartial.Authority)
                .Equals(account.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase) &&
            string.IsNullOrEmpty(bundledUrl.UserInfo) &&
            string.IsNullOrEmpty(bundledUrl.Query) &&
            bundledUrl.AbsolutePath.StartsWith("/s/", StringComparison.Ordinal) &&
            bundledUrl.AbsolutePath.Length > "/s/".Length &&
            bundledUrl.AbsolutePath.IndexOf('/', "/s/".Length) < 0 &&
            (bundledUrl.Fragment.Length == 0 ||
                bundledUrl.Fragment.StartsWith("#tbsl1.", StringComparison.Ordinal));
    }
}
