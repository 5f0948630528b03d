/*
 * Implements a framed AES-GCM file encryption format and the link fragment that carries its key.
 * BuildFragment encrypts the file name, size and optional note under an HKDF-derived key and packs
 * it, with the raw key, into a base64url fragment. EncryptAsync writes a 20-byte header and then 1
 * MiB frames, each sealed with the raw key, a nonce made from the header's prefix and the frame
 * index, and AAD binding the header, name, total size, index, final flag and length. DecryptAsync
 * reverses this with the same name and size. ValidateWireAsync checks only the structure, without
 * a key.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Transfers;

public static class ShareLinkE2eProtocol
{
    public const int Version = 1;
    /// <summary>
    /// Plaintext bytes per frame, 1,048,576; every frame but the last must carry exactly this many.
    /// </summary>
    public const int FrameSize = 1024 * 1024;
    public const int HeaderSize = 20;
    /// <summary>
    /// One flag byte (0 or 1 for the final frame) followed by a 4-byte big-endian ciphertext
    /// length.
    /// </summary>
    public const int FramePrefixSize = 5;
    public const int TagSize = 16;
    public const int KeySize = 32;
    public const int NoncePrefixSize = 8;
    /// <summary>
    /// Also the length of every frame nonce and the header offset where the nonce prefix starts.
    /// </summary>
    public const int MetadataNonceSize = 12;
    public const string OpaqueFileName = "encrypted-file";

    /// <summary>
    /// Binary search for the largest plaintext size whose encrypted size fits in wireLimitBytes,
    /// which works because WireSizeForPlaintext never decreases as the size grows. Example: a limit
    /// of 1,048,617 (1 MiB + 20 + 21) returns 1,048,576, since one more byte needs a second frame
    /// and 1,048,639 wire bytes.
    /// </summary>
    public static long MaximumPlaintextSizeForWireLimit(long wireLimitBytes)
    {
        // At most 41 bytes cannot hold the header plus one frame with a 1-byte body, so no
        // plaintext fits; a limit of 42 returns 1.
        if (wireLimitBytes <= HeaderSize + FramePrefixSize + TagSize)
        {
            return 0;
        }

        var low = 0L;
        var high = wireLimitBytes;
        while (low < high)
        {
            var distance = high - low;
            // Rounds the midpoint up so that setting low to candidate always advances and the loop
            // ends.
            var candidate = low + distance / 2 + distance % 2;
            if (WireSizeForPlaintext(candidate) <= wireLimitBytes)
            {
                low = candidate;
            }
            else
            {
                high = candidate - 1;
            }
        }
        return low;
    }

    /// <summary>
    /// Header plus, per frame, a 5-byte prefix and a 16-byte tag on top of the plaintext. Example:
    /// 2.5 MiB gives 3 frames and 20 + 63 = 83 bytes of overhead.
    /// </summary>
    private static long WireSizeForPlaintext(long plainSizeBytes)
    {
        if (plainSizeBytes <= 0)
        {
            return 0;
        }

        var frames = plainSizeBytes / FrameSize + (plainSizeBytes % FrameSize == 0 ? 0 : 1);
        var framingOverhead = (long)HeaderSize + checked(frames * (FramePrefixSize + TagSize));
        // Saturates at long.MaxValue instead of overflowing, so very large candidates in the
        // search simply compare as too big.
        return plainSizeBytes <= long.MaxValue - framingOverhead
            ? plainSizeBytes + framingOverhead
            : long.MaxValue;
    }
    private static ReadOnlySpan<byte> Magic => "TBSL"u8;
    /// <summary>
    /// Domain strings keep frame AAD and metadata key derivation apart; the trailing zero bytes are
    /// part of the hashed or authenticated input, so changing any byte breaks compatibility with
    /// existing links.
    /// </summary>
    private static ReadOnlySpan<byte> AadDomain => "TBSL1/frame\0"u8;
    private static ReadOnlySpan<byte> MetadataSalt => "TBSL1/metadata-salt\0"u8;
    private static ReadOnlySpan<byte> MetadataInfo => "TBSL1/metadata-key\0"u8;
    private static ReadOnlySpan<byte> MetadataAad => "TBSL1/metadata\0"u8;

    public static byte[] CreateKey() => RandomNumberGenerator.GetBytes(KeySize);

    public static byte[] CreateNoncePrefix() => RandomNumberGenerator.GetBytes(NoncePrefixSize);

    /// <summary>
    /// Draws a fresh random 12-byte metadata nonce, delegates, and zeroes the nonce copy
    /// afterwards.
    /// </summary>
    public static string BuildFragment(
        ReadOnlySpan<byte> key,
        string fileName,
        long plainSizeBytes,
        string? noteText = null)
    {
        var metadataNonce = RandomNumberGenerator.GetBytes(MetadataNonceSize);
        try
        {
            return BuildFragment(key, fileName, plainSizeBytes, metadataNonce, noteText);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(metadataNonce);
        }
    }

    /// <summary>
    /// Produces "#tbsl1." + base64url(key) + "." + base64url(nonce ‖ encrypted metadata ‖ tag). The
    /// explicit-nonce overload lets callers pin the nonce; reusing one with the same key repeats
    /// the GCM keystream.
    /// </summary>
    public static string BuildFragment(
        ReadOnlySpan<byte> key,
        string fileName,
        long plainSizeBytes,
        ReadOnlySpan<byte> metadataNonce,
        string? noteText = null)
    {
        ValidateMetadata(key, fileName, plainSizeBytes);
        if (metadataNonce.Length != MetadataNonceSize)
        {
            throw new ArgumentException("Invalid share-link metadata nonce.", nameof(metadataNonce));
        }
        var normalized = fileName.Normalize(NormalizationForm.FormC);
        if (!string.Equals(fileName, normalized, StringComparison.Ordinal))
        {
            throw new ArgumentException("The share-link file name must be NFC normalized.", nameof(fileName));
        }

        // Only Text and IsTooLong of the result are used here; a null Text means the note field is
        // left out entirely.
        var note = TransferNoteText.Validate(noteText);
        if (note.IsTooLong)
        {
            throw new ArgumentOutOfRangeException(nameof(noteText), "The share-link note exceeds the supported length.");
        }
        var nameBytes = Encoding.UTF8.GetBytes(fileName);
        var noteBytes = note.Text is null ? [] : Encoding.UTF8.GetBytes(note.Text);
        // The note field is omitted when empty; otherwise it is a 2-byte length plus the UTF-8
        // bytes.
        var noteLengthBytes = noteBytes.Length == 0 ? 0 : 2 + noteBytes.Length;
        // Layout: version byte, 2-byte big-endian name length, name, 8-byte big-endian size, then
        // the optional note field. Example: "a.txt" with no note gives 3 + 5 + 8 = 16 bytes and a
        // 44-byte wrapped blob (12 + 16 + 16).
        var metadata = new byte[3 + nameBytes.Length + 8 + noteLengthBytes];
        metadata[0] = Version;
        // ValidateMetadata caps the name at 1024 UTF-8 bytes, so this length always fits in 16
        // bits.
        BinaryPrimitives.WriteUInt16BigEndian(metadata.AsSpan(1), checked((ushort)nameBytes.Length));
        nameBytes.CopyTo(metadata.AsSpan(3));
        var sizeOffset = 3 + nameBytes.Length;
        BinaryPrimitives.WriteUInt64BigEndian(metadata.AsSpan(sizeOffset), checked((ulong)plainSizeBytes));
        if (noteBytes.Length != 0)
        {
            var noteOffset = sizeOffset + 8;
            BinaryPrimitives.WriteUInt16BigEndian(metadata.AsSpan(noteOffset), checked((ushort)noteBytes.Length));
            noteBytes.CopyTo(metadata.AsSpan(noteOffset + 2));
        }

        var metadataBytes = metadata;

        // The metadata is sealed under an HKDF-SHA256 key derived from the link key with fixed
        // salt and info, so it never uses the same key as the frames, which use the raw link key
        // directly.
        var ikm = key.ToArray();
        var salt = MetadataSalt.ToArray();
        var info = MetadataInfo.ToArray();
        byte[] metadataKeyBytes;
        try
        {
            metadataKeyBytes = HKDF.DeriveKey(
                HashAlgorithmName.SHA256,
                ikm,
                KeySize,
                salt,
                info);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(ikm);
            CryptographicOperations.ZeroMemory(salt);
            CryptographicOperations.ZeroMemory(info);
        }
        var metadataCiphertext = new byte[metadataBytes.Length];
        var metadataTag = new byte[TagSize];
        var wrapped = new byte[MetadataNonceSize + metadataCiphertext.Length + TagSize];
        try
        {
            // The fixed MetadataAad must be supplied unchanged by whatever decrypts the metadata.
            using var cipher = new AesGcm(metadataKeyBytes, TagSize);
            cipher.Encrypt(metadataNonce, metadataBytes, metadataCiphertext, metadataTag, MetadataAad);
            metadataNonce.CopyTo(wrapped);
            metadataCiphertext.CopyTo(wrapped.AsSpan(MetadataNonceSize));
            metadataTag.CopyTo(wrapped.AsSpan(MetadataNonceSize + metadataCiphertext.Length));
            // The returned string still contains the key in encoded form; only the byte buffers
            // built here are zeroed in the finally block.
            return "#tbsl1." + Base64Url(key) + "." + Base64Url(wrapped);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(nameBytes);
            CryptographicOperations.ZeroMemory(noteBytes);
            CryptographicOperations.ZeroMemory(metadata);
            CryptographicOperations.ZeroMemory(metadataKeyBytes);
            CryptographicOperations.ZeroMemory(metadataCiphertext);
            CryptographicOperations.ZeroMemory(metadataTag);
            CryptographicOperations.ZeroMemory(wrapped);
        }
    }

    /// <summary>
    /// Encrypts a source file into a new, uniquely named file in the temp directory and returns its
    /// path with sizes and hashes. On success the caller owns that file and must remove it.
    /// </summary>
    public static async Task<ShareLinkE2eEncryptedFile> EncryptToTemporaryFileAsync(
        string sourcePath,
        string fileName,
        long expectedPlainSizeBytes,
        string expectedPlainHash,
        ReadOnlyMemory<byte> key,
        ReadOnlyMemory<byte> noncePrefix,
        CancellationToken cancellationToken = default)
    {
        ValidateEncryptionArguments(fileName, expectedPlainSizeBytes, expectedPlainHash, key.Span, noncePrefix.Span);
        var tempPath = Path.Combine(Path.GetTempPath(), "vellator-share-e2e-" + Guid.NewGuid().ToString("N") + ".tbs1");
        try
        {
            await using var source = TransferFileAccess.OpenSequentialRead(sourcePath);
            // CreateNew makes the open fail rather than overwrite if the random name already
            // exists.
            await using var encrypted = new FileStream(
                tempPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                128 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            var content = await EncryptAsync(
                source,
                encrypted,
                fileName,
                expectedPlainSizeBytes,
                expectedPlainHash,
                key,
                noncePrefix,
                cancellationToken).ConfigureAwait(false);
            // Both streams are declared inside the try, so they are disposed before the catch
            // block runs and the delete below can remove the file.
            return new ShareLinkE2eEncryptedFile(
                tempPath,
                content.PlainSizeBytes,
                content.WireSizeBytes,
                content.PlainHash,
                content.WireHash);
        }
        catch
        {
            // Any failure, including cancellation or a changed source, deletes the partial file; a
            // delete error is swallowed so the original exception is the one rethrown.
            try { File.Delete(tempPath); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Reads exactly expectedPlainSizeBytes, writes the header and then each frame as prefix,
    /// ciphertext and tag, and hashes both the plaintext and every written byte. If the source
    /// proves larger or its SHA-256 differs from expectedPlainHash, it throws after the output has
    /// already been partly or fully written.
    /// </summary>
    public static async Task<ShareLinkE2eEncryptedContent> EncryptAsync(
        Stream plaintext,
        Stream encryptedOutput,
        string fileName,
        long expectedPlainSizeBytes,
        string expectedPlainHash,
        ReadOnlyMemory<byte> key,
        ReadOnlyMemory<byte> noncePrefix,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        ArgumentNullException.ThrowIfNull(encryptedOutput);
        if (ReferenceEquals(plaintext, encryptedOutput))
        {
            throw new ArgumentException("Share-link input and output must be distinct streams.");
        }
        if (!plaintext.CanRead || !encryptedOutput.CanWrite)
        {
            throw new ArgumentException("Share-link encryption requires readable input and writable output.");
        }
        ValidateEncryptionArguments(fileName, expectedPlainSizeBytes, expectedPlainHash, key.Span, noncePrefix.Span);
        cancellationToken.ThrowIfCancellationRequested();

        // plainHash covers the plaintext read; wireHash covers the exact bytes sent to
        // encryptedOutput, in write order.
        using var plainHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var wireHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var header = CreateHeader(noncePrefix.Span);
        await WriteHashedAsync(encryptedOutput, header, wireHash, cancellationToken).ConfigureAwait(false);
        long wireSize = header.Length;

        using var cipher = new AesGcm(key.Span, TagSize);
        var nameBytes = Encoding.UTF8.GetBytes(fileName);
        var plainBuffer = new byte[FrameSize];
        try
        {
            var remaining = expectedPlainSizeBytes;
            uint frameIndex = 0;
            // ValidateMetadata rejects a size of zero, so this loop always runs at least once and
            // the last frame is marked final.
            while (remaining > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Example: 2,500,000 bytes gives frames of 1,048,576, 1,048,576 and 402,848 bytes.
                var length = (int)Math.Min(FrameSize, remaining);
                await ReadExactlyAsync(plaintext, plainBuffer.AsMemory(0, length), cancellationToken).ConfigureAwait(false);
                plainHash.AppendData(plainBuffer, 0, length);
                remaining -= length;
                var finalFrame = remaining == 0;
                var ciphertext = new byte[length];
                var tag = new byte[TagSize];
                // The nonce is the 8-byte prefix followed by the big-endian frame index, so nonces
                // differ within one file; a fresh prefix per encryption keeps files under the same
                // key apart.
                var nonce = CreateNonce(noncePrefix.Span, frameIndex);
                try
                {
                    // The AAD ties each frame to its position, the final flag, the file name and
                    // the total size, so reordering, truncating or relabelling frames fails
                    // authentication on decryption.
                    cipher.Encrypt(
                        nonce,
                        plainBuffer.AsSpan(0, length),
                        ciphertext,
                        tag,
                        CreateAad(header, nameBytes, expectedPlainSizeBytes, frameIndex, finalFrame, length));
                    var prefix = CreateFramePrefix(finalFrame, length);
                    await WriteHashedAsync(encryptedOutput, prefix, wireHash, cancellationToken).ConfigureAwait(false);
                    await WriteHashedAsync(encryptedOutput, ciphertext, wireHash, cancellationToken).ConfigureAwait(false);
                    await WriteHashedAsync(encryptedOutput, tag, wireHash, cancellationToken).ConfigureAwait(false);
                    wireSize = checked(wireSize + prefix.Length + ciphertext.Length + tag.Length);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(plainBuffer.AsSpan(0, length));
                    CryptographicOperations.ZeroMemory(ciphertext);
                    CryptographicOperations.ZeroMemory(tag);
                    CryptographicOperations.ZeroMemory(nonce);
                }
                // Checked so that wrapping past 2^32 frames throws rather than reusing a nonce.
                frameIndex = checked(frameIndex + 1);
            }

            // A read past the expected size that still returns data means the source grew after
            // its size was taken.
            var extra = new byte[1];
            try
            {
                if (await plaintext.ReadAsync(extra, cancellationToken).ConfigureAwait(false) != 0)
                {
                    throw new InvalidDataException("The selected file changed while it was being encrypted.");
                }
            }
            finally { CryptographicOperations.ZeroMemory(extra); }
            // ToHexString yields uppercase, so the comparison ignores case to accept lowercase
            // expected hashes.
            var measuredPlainHash = Convert.ToHexString(plainHash.GetHashAndReset());
            if (!measuredPlainHash.Equals(expectedPlainHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The selected file changed while it was being encrypted.");
            }
            await encryptedOutput.FlushAsync(cancellationToken).ConfigureAwait(false);
            return new ShareLinkE2eEncryptedContent(
                expectedPlainSizeBytes,
                wireSize,
                measuredPlainHash,
                Convert.ToHexString(wireHash.GetHashAndReset()));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plainBuffer);
            CryptographicOperations.ZeroMemory(nameBytes);
        }
    }

    /// <summary>
    /// The expected hash must be 64 hex characters, the length of a hex SHA-256 digest.
    /// </summary>
    private static void ValidateEncryptionArguments(
        string fileName,
        long expectedPlainSizeBytes,
        string expectedPlainHash,
        ReadOnlySpan<byte> key,
        ReadOnlySpan<byte> noncePrefix)
    {
        ValidateMetadata(key, fileName, expectedPlainSizeBytes);
        if (noncePrefix.Length != NoncePrefixSize)
        {
            throw new ArgumentException("Invalid share-link nonce prefix.", nameof(noncePrefix));
        }
        if (expectedPlainHash is null || expectedPlainHash.Length != 64 || expectedPlainHash.Any(c => !Uri.IsHexDigit(c)))
        {
            throw new ArgumentException("Invalid source content hash.", nameof(expectedPlainHash));
        }
    }

    /// <summary>
    /// Decrypts a wire stream into privatePlaintext. fileName and expectedPlainSizeBytes must equal
    /// the values used during encryption, because both are inside every frame's AAD. Each frame is
    /// written out only after its tag verifies, but earlier frames may already be written when a
    /// later one fails.
    /// </summary>
    public static async Task DecryptAsync(
        Stream wire,
        Stream privatePlaintext,
        string fileName,
        long expectedPlainSizeBytes,
        ReadOnlyMemory<byte> key,
        CancellationToken cancellationToken = default)
    {
        ValidateMetadata(key.Span, fileName, expectedPlainSizeBytes);
        var header = new byte[HeaderSize];
        await ReadExactlyAsync(wire, header, cancellationToken).ConfigureAwait(false);
        ValidateHeader(header);
        // Bytes 12 to 19 of the header hold the nonce prefix written by CreateHeader.
        var noncePrefix = header.AsSpan(MetadataNonceSize, NoncePrefixSize).ToArray();
        var nameBytes = Encoding.UTF8.GetBytes(fileName);
        using var cipher = new AesGcm(key.Span, TagSize);
        var clear = new byte[FrameSize];
        try
        {
            long written = 0;
            uint frameIndex = 0;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var prefix = new byte[FramePrefixSize];
                await ReadExactlyAsync(wire, prefix, cancellationToken).ConfigureAwait(false);
                // Flag values other than 0 and 1 are rejected before any length is trusted.
                var finalFrame = prefix[0] switch
                {
                    0 => false,
                    1 => true,
                    _ => throw new InvalidDataException("The share-link frame is malformed."),
                };
                // A length above int.MaxValue raises OverflowException rather than
                // InvalidDataException.
                var length = checked((int)BinaryPrimitives.ReadUInt32BigEndian(prefix.AsSpan(1)));
                var expectedRemaining = expectedPlainSizeBytes - written;
                var expectedLength = (int)Math.Min(FrameSize, expectedRemaining);
                // Because each length must equal min(FrameSize, remaining) and the final flag must
                // match whether the rest fits in one frame, the whole frame sequence is fixed by
                // the expected size. Example: 1,048,577 bytes needs a full non-final frame, then a
                // final 1-byte frame.
                if (length <= 0 || length != expectedLength || finalFrame != (expectedRemaining <= FrameSize))
                {
                    throw new InvalidDataException("The share-link frame is malformed.");
                }
                var ciphertext = new byte[length];
                var tag = new byte[TagSize];
                await ReadExactlyAsync(wire, ciphertext, cancellationToken).ConfigureAwait(false);
                await ReadExactlyAsync(wire, tag, cancellationToken).ConfigureAwait(false);
                var nonce = CreateNonce(noncePrefix, frameIndex);
                // A wrong key, wrong name or size, or altered bytes make AesGcm throw here, before
                // the frame is written out.
                cipher.Decrypt(
                    nonce,
                    ciphertext,
                    tag,
                    clear.AsSpan(0, length),
                    CreateAad(header, nameBytes, expectedPlainSizeBytes, frameIndex, finalFrame, length));
                await privatePlaintext.WriteAsync(clear.AsMemory(0, length), cancellationToken).ConfigureAwait(false);
                CryptographicOperations.ZeroMemory(clear.AsSpan(0, length));
                CryptographicOperations.ZeroMemory(ciphertext);
                CryptographicOperations.ZeroMemory(tag);
                CryptographicOperations.ZeroMemory(nonce);
                written += length;
                if (finalFrame)
                {
                    break;
                }
                frameIndex = checked(frameIndex + 1);
            }

            // After the final frame the wire must be exhausted; any extra byte is rejected.
            var extra = new byte[1];
            if (await wire.ReadAsync(extra, cancellationToken).ConfigureAwait(false) != 0 ||
                written != expectedPlainSizeBytes)
            {
                throw new InvalidDataException("The share-link payload has trailing or missing data.");
            }
            await privatePlaintext.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
            CryptographicOperations.ZeroMemory(noncePrefix);
        }
    }

    /// <summary>
    /// Checks the header and frame structure against a known total wire size without a key, reading
    /// ciphertext and tags into a 64 KiB scratch buffer and discarding them. It does not check the
    /// plaintext length or any tag.
    /// </summary>
    public static async Task ValidateWireAsync(
        Stream wire,
        long expectedWireSizeBytes,
        CancellationToken cancellationToken = default)
    {
        // The smallest valid payload is 42 bytes: the header, one prefix, a 1-byte body and a tag.
        if (expectedWireSizeBytes < HeaderSize + FramePrefixSize + TagSize + 1)
        {
            throw new InvalidDataException("The share-link payload is too short.");
        }
        var header = new byte[HeaderSize];
        await ReadExactlyAsync(wire, header, cancellationToken).ConfigureAwait(false);
        ValidateHeader(header);
        long consumed = HeaderSize;
        var scratch = new byte[64 * 1024];
        while (consumed < expectedWireSizeBytes)
        {
            var prefix = new byte[FramePrefixSize];
            await ReadExactlyAsync(wire, prefix, cancellationToken).ConfigureAwait(false);
            consumed += FramePrefixSize;
            var finalFrame = prefix[0] switch
            {
                0 => false,
                1 => true,
                _ => throw new InvalidDataException("The share-link frame is malformed."),
            };
            var length = checked((int)BinaryPrimitives.ReadUInt32BigEndian(prefix.AsSpan(1)));
            // Non-final frames must be exactly FrameSize; the final frame may be from 1 to
            // FrameSize bytes.
            if (length <= 0 || length > FrameSize || (!finalFrame && length != FrameSize))
            {
                throw new InvalidDataException("The share-link frame is malformed.");
            }
            var remainingFrame = length + TagSize;
            // Written as a subtraction from the expected size so that the bounds check cannot
            // overflow. Example: at 42 expected bytes, consumed is 25 after one prefix and the 17
            // remaining fit exactly.
            if (consumed > expectedWireSizeBytes - remainingFrame)
            {
                throw new InvalidDataException("The share-link payload is truncated.");
            }
            while (remainingFrame > 0)
            {
                var count = Math.Min(remainingFrame, scratch.Length);
                await ReadExactlyAsync(wire, scratch.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
                remainingFrame -= count;
            }
            consumed += length + TagSize;
            // The final frame must end exactly at the expected size and the stream must then be
            // empty.
            if (finalFrame)
            {
                if (consumed != expectedWireSizeBytes)
                {
                    throw new InvalidDataException("The share-link payload has trailing data.");
                }
                var extra = new byte[1];
                if (await wire.ReadAsync(extra, cancellationToken).ConfigureAwait(false) != 0)
                {
                    throw new InvalidDataException("The share-link payload has trailing data.");
                }
                return;
            }
        }
        // Reached when the expected size is used up by non-final frames.
        throw new InvalidDataException("The share-link payload is missing its final frame.");
    }

    /// <summary>
    /// Layout: bytes 0 to 3 magic, 4 version, 5 fixed 0x01, 6 and 7 zero, 8 to 11 big-endian frame
    /// size, 12 to 19 nonce prefix.
    /// </summary>
    public static byte[] CreateHeader(ReadOnlySpan<byte> noncePrefix)
    {
        if (noncePrefix.Length != NoncePrefixSize)
        {
            throw new ArgumentException("Invalid nonce prefix.", nameof(noncePrefix));
        }
        var header = new byte[HeaderSize];
        Magic.CopyTo(header);
        header[4] = Version;
        header[5] = 0x01;
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(8), FrameSize);
        noncePrefix.CopyTo(header.AsSpan(MetadataNonceSize));
        return header;
    }

    /// <summary>
    /// Accepts only the exact layout CreateHeader writes. Every mismatch, including the reserved
    /// zero bytes or a different frame size, gets the same exception.
    /// </summary>
    public static void ValidateHeader(ReadOnlySpan<byte> header)
    {
        if (header.Length != HeaderSize ||
            !header[..4].SequenceEqual(Magic) ||
            header[4] != Version ||
            header[5] != 0x01 ||
            header[6] != 0 || header[7] != 0 ||
            BinaryPrimitives.ReadUInt32BigEndian(header.Slice(8, 4)) != FrameSize)
        {
            throw new InvalidDataException("The share-link envelope version is unsupported.");
        }
    }

    /// <summary>
    /// Layout: domain string, full header, 4-byte name length, name, 8-byte total size, 4-byte
    /// frame index, 1-byte final flag, 4-byte frame length, all big-endian. The length prefix keeps
    /// the name's boundary unambiguous, and encryption and decryption must build it identically.
    /// </summary>
    public static byte[] CreateAad(
        ReadOnlySpan<byte> header,
        ReadOnlySpan<byte> fileNameUtf8,
        long plainSizeBytes,
        uint frameIndex,
        bool finalFrame,
        int frameLength)
    {
        var bytes = new byte[AadDomain.Length + HeaderSize + 4 + fileNameUtf8.Length + 8 + 4 + 1 + 4];
        var offset = 0;
        AadDomain.CopyTo(bytes);
        offset += AadDomain.Length;
        header.CopyTo(bytes.AsSpan(offset));
        offset += HeaderSize;
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(offset), checked((uint)fileNameUtf8.Length));
        offset += 4;
        fileNameUtf8.CopyTo(bytes.AsSpan(offset));
        offset += fileNameUtf8.Length;
        BinaryPrimitives.WriteUInt64BigEndian(bytes.AsSpan(offset), checked((ulong)plainSizeBytes));
        offset += 8;
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(offset), frameIndex);
        offset += 4;
        bytes[offset++] = finalFrame ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(offset), checked((uint)frameLength));
        return bytes;
    }

    private static byte[] CreateFramePrefix(bool finalFrame, int length)
    {
        var bytes = new byte[FramePrefixSize];
        bytes[0] = finalFrame ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(1), checked((uint)length));
        return bytes;
    }

    /// <summary>
    /// A 12-byte AES-GCM nonce: the 8-byte prefix, then the index. Example: index 1 ends in 00 00
    /// 00 01.
    /// </summary>
    private static byte[] CreateNonce(ReadOnlySpan<byte> noncePrefix, uint index)
    {
        var nonce = new byte[MetadataNonceSize];
        noncePrefix.CopyTo(nonce);
        BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(NoncePrefixSize), index);
        return nonce;
    }

    /// <summary>
    /// Shared checks for the key, size and name. The name must be non-blank, not "." or "..", free
    /// of path separators, NUL and line breaks, at most 1024 UTF-8 bytes and already in NFC form,
    /// so every side derives the same name bytes.
    /// </summary>
    private static void ValidateMetadata(ReadOnlySpan<byte> key, string fileName, long plainSizeBytes)
    {
        if (key.Length != KeySize)
        {
            throw new ArgumentException("Invalid share-link key.", nameof(key));
        }
        if (plainSizeBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(plainSizeBytes));
        }
        if (string.IsNullOrWhiteSpace(fileName) ||
            fileName is "." or ".." ||
            fileName.IndexOfAny(['/', '\\', '\0', '\r', '\n']) >= 0 ||
            Encoding.UTF8.GetByteCount(fileName) > 1024)
        {
            throw new ArgumentException("Invalid share-link file name.", nameof(fileName));
        }
        if (!string.Equals(fileName, fileName.Normalize(NormalizationForm.FormC), StringComparison.Ordinal))
        {
            throw new ArgumentException("The share-link file name must be NFC normalized.", nameof(fileName));
        }
    }

    /// <summary>
    /// Base64 with the URL-safe alphabet and no padding; a 32-byte key becomes 43 characters.
    /// </summary>
    private static string Base64Url(ReadOnlySpan<byte> value) =>
        Convert.ToBase64String(value, Base64FormattingOptions.None)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    /// <summary>
    /// Loops over partial reads until the buffer is full; a zero-length buffer returns at once.
    /// </summary>
    private static async Task ReadExactlyAsync(
        Stream stream,
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var count = await stream.ReadAsync(buffer[read..], cancellationToken).ConfigureAwait(false);
            // A zero-byte read means end of stream before the buffer filled, reported as
            // truncation.
            if (count == 0)
            {
                throw new EndOfStreamException("The share-link payload is truncated.");
            }
            read += count;
        }
    }

    private static Task WriteHashedAsync(
        Stream stream,
        byte[] bytes,
        IncrementalHash hash,
        CancellationToken cancellationToken)
    {
        // The bytes are hashed before they are written, so the wire hash can include bytes whose
        // write then fails; callers await each write, which keeps hash order equal to stream
        // order.
        hash.AppendData(bytes);
        return stream.WriteAsync(bytes, cancellationToken).AsTask();
    }
}
