/*
 * Rebuilds the exact encrypted bytes of a lineage payload from plaintext and a stored manifest,
 * sealing each frame again with its recorded nonce. Each frame's length, plaintext hash and
 * resulting tag must match its record, and the final wire length and hash must match the manifest.
 * Any mismatch returns false, possibly after some bytes were already written to output.
 */
using System.Buffers;
using System.Security.Cryptography;

namespace VellaTor.Core.Crypto;

public static class TbeLineage
{
    /// <summary>
    /// 16 random bytes, written as 32 lowercase hex characters.
    /// </summary>
    public static string NewLineageId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public static bool TryReconstructWire(
        TbeFrameManifest manifest,
        Stream plaintext,
        Stream output,
        ReadOnlySpan<byte> key,
        string folderId)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(plaintext);
        ArgumentNullException.ThrowIfNull(output);
        // The lineage id and frame size are taken from the manifest itself, so in effect this
        // compares only the folder id and the key fingerprint.
        if (!manifest.Matches(folderId, manifest.LineageId, manifest.FrameSize, TbeFrameManifest.KeyFingerprint(key)))
        {
            return false;
        }

        var header = PayloadCipher.BuildLineageHeader(manifest.FrameSize, manifest.LineageId);
        using var wire = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        output.Write(header);
        wire.AppendData(header);
        long wireLength = header.Length;
        using var gcm = new AesGcm(key, 16);
        var pool = ArrayPool<byte>.Shared;
        // The cipher buffer holds each plaintext frame; rented arrays can be longer than
        // requested, so every use is sliced to record.Length.
        var cipher = pool.Rent(manifest.FrameSize);
        var sealed_ = pool.Rent(manifest.FrameSize);
        var aad = PayloadCipher.BuildLineageAad(folderId, manifest.LineageId!);
        Span<byte> actualTag = stackalloc byte[16];
        Span<byte> prefix = stackalloc byte[17];
        Span<byte> sha = stackalloc byte[SHA256.HashSizeInBytes];
        try
        {
            for (var index = 0; index < manifest.Frames.Count; index++)
            {
                var record = manifest.Frames[index];
                var plainFrame = cipher.AsSpan(0, record.Length);
                if (PayloadCipher.ReadFullInternal(plaintext, plainFrame) != record.Length)
                {
                    return false;
                }

                SHA256.HashData(plainFrame, sha);
                if (!CryptographicOperations.FixedTimeEquals(sha, record.PlaintextSha256))
                {
                    return false;
                }

                PayloadCipher.SetLineageAadFrame(aad, index, record.IsLast);
                // AES-GCM output depends only on the key, nonce, AAD and plaintext, so reusing the
                // recorded nonce reproduces the earlier ciphertext and tag when the plaintext is
                // unchanged.
                gcm.Encrypt(record.Nonce, plainFrame, sealed_.AsSpan(0, record.Length), actualTag, aad);
                if (!CryptographicOperations.FixedTimeEquals(actualTag, record.Tag))
                {
                    return false;
                }

                PayloadCipher.WriteFramePrefix(prefix, record.Nonce, record.IsLast, record.Length);
                output.Write(prefix);
                output.Write(sealed_.AsSpan(0, record.Length));
                output.Write(actualTag);
                wire.AppendData(prefix);
                wire.AppendData(sealed_.AsSpan(0, record.Length));
                wire.AppendData(actualTag);
                wireLength += prefix.Length + record.Length + actualTag.Length;
            }
            // Plaintext left over after the last recorded frame means the input is longer than the
            // manifest describes.
            if (plaintext.ReadByte() != -1)
            {
                return false;
            }
            var wireSha = Convert.ToHexString(wire.GetHashAndReset());
            return wireLength == manifest.WireLength &&
                string.Equals(wireSha, manifest.WireSha256, StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            // Clearing wipes the plaintext and ciphertext from the shared pool buffers.
            pool.Return(cipher, clearArray: true);
            pool.Return(sealed_, clearArray: true);
        }
    }
}
