/*
 * Encrypts a stream into a framed AES-GCM wire format under a fresh random content key, and
 * reverses it. EncryptAsync reads the source in 1 MiB chunks and writes a 20-byte header and one
 * authenticated frame per chunk. It then seals a manifest (length, hash, note) bound to the wire
 * length and digest, wraps the content key to the recipient with an ephemeral P-256 agreement, and
 * signs the resulting admission. Receivers recover the content key with UnwrapForDevice or
 * UnwrapForContact, then call DecryptAsync, which opens the manifest and checks every frame and
 * both whole-stream hashes. Payload and manifest keys both come from the content key and context
 * hash, under distinct labels.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.Transfers;

/// <summary>Stream AEAD. Large files are incremental; no RAM-sized full-file probe.</summary>
public static class ManualTransferE2eCipher
{
    /// <summary>
    /// The caller must supply the exact plaintext length and its hex SHA-256. The source is read
    /// for exactly plainLength bytes and rehashed, so a mismatch or a longer source ends in
    /// manual_e2e_source_changed, but only after the whole wire has been written. Returns the
    /// signed admission plus the base64 manifest envelope; the wire stream itself holds only the
    /// header and frames.
    /// </summary>
    public static async Task<ManualTransferKeyEnvelope> EncryptAsync(
        Stream source,
        long plainLength,
        string plainHash,
        string note,
        Stream wire,
        ManualTransferContext context,
        byte[] recipientPublic,
        ContactClipboardKeySet signingRoot,
        CancellationToken ct)
    {
        context.Validate();
        // The signing key set and the recipient key must match the identities and hashes already
        // recorded in the context, so the signed admission cannot name one sender or recipient
        // while being produced with another's keys.
        ManualTransferE2eProtocol.Require(
            signingRoot.ParticipantId.ToString("D") == context.SenderAccount &&
            signingRoot.KeySetId.ToString("D") == context.SenderKeyId &&
            ManualTransferE2eProtocol.Hex(signingRoot.ExportPublic().Hash()) == context.SenderKeyHash &&
            ManualTransferE2eProtocol.Hex(SHA256.HashData(recipientPublic)) == context.ReceiverPublicHash,
            "manual_e2e_key_binding_invalid");
        // A fresh 32-byte content key for each transfer. Only this key is wrapped for the
        // recipient, and the payload and manifest keys are derived from it.
        using var contentKey = new TransferContentKey(RandomNumberGenerator.GetBytes(32));
        var contextHash = context.Hash();
        var key = ManualTransferE2eProtocol.Kdf(
            contentKey.Bytes,
            contextHash,
            ContactClipboardCanonical.Text("vellator-manual-transfer-e2e-v1/payload-key"));
        var manifestPlain = new ManualTransferEncryptedManifest(plainLength, plainHash, note).Encode();
        // Header layout: bytes 0-3 are the magic, bytes 4 and 5 are set to 1, and bytes 6 and 7
        // stay zero. Bytes 8-11 hold the big-endian chunk size and bytes 12-19 a random nonce
        // prefix. DecryptAsync rejects any header whose first twelve bytes differ from this.
        var header = new byte[20];
        "TBM1"u8.CopyTo(header);
        header[4] = 1;
        header[5] = 1;
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(8), 1048576u);
        RandomNumberGenerator.Fill(header.AsSpan(12, 8));
        using var wireHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long written;
        // Every byte sent to the wire passes through here, which keeps the wire digest and the
        // running length exactly in step with what was written. Both values later go into the
        // manifest AAD, the wrap AAD and the admission.
        async Task emit(ReadOnlyMemory<byte> value)
        {
            await wire.WriteAsync(value, ct);
            wireHash.AppendData(value.Span);
            written = checked(written + value.Length);
        }
        using var logicalHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        written = 0;
        // One pooled buffer holds a chunk of plaintext. The other holds a frame: a 5-byte prefix,
        // up to 1 MiB of ciphertext and a 16-byte tag, totalling 1048597 bytes. Both are zeroed
        // before being returned in the finally.
        var buffer = ArrayPool<byte>.Shared.Rent(1048576);
        var frame = ArrayPool<byte>.Shared.Rent(1048597);
        try
        {
            await emit(header);
            var remaining = plainLength;
            uint index = 0;
            using var cipher = new AesGcm(key, 16);
            // The loop always runs at least once: with plainLength 0, a single empty frame flagged
            // last is written, giving a wire of 20 + 21 = 41 bytes. For 2,621,440 bytes the frames
            // carry 1,048,576, 1,048,576 and 524,288 bytes, with only the third flagged last. The
            // wire length is then 20 + 3 × 21 + 2,621,440 = 2,621,523.
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var length = (int)Math.Min(remaining, 1048576L);
                // Throws if the source ends before plainLength bytes have been read.
                await source.ReadExactlyAsync(buffer.AsMemory(0, length), ct);
                logicalHash.AppendData(buffer, 0, length);
                var last = remaining <= 1048576L;
                frame[0] = last ? (byte)1 : (byte)0;
                BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(1), (uint)length);
                // The nonce is the header's 8 random bytes followed by the big-endian frame index,
                // so frames within one transfer never share a nonce. The checked increment below
                // throws rather than letting the index wrap.
                var nonce = new byte[12];
                header.AsSpan(12, 8).CopyTo(nonce);
                BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8), index);
                // The AAD ties each frame to the context, the full header, its index, its last
                // flag and its length. Reordering frames, dropping the final frame's flag, or
                // moving frames between transfers therefore fails authentication.
                cipher.Encrypt(
                    nonce,
                    buffer.AsSpan(0, length),
                    frame.AsSpan(5, length),
                    frame.AsSpan(5 + length, 16),
                    FrameAad(contextHash, header, index, last, length));
                await emit(frame.AsMemory(0, 21 + length));
                remaining -= length;
                if (last) break;
                index = checked(index + 1);
            }
            // Reading one more byte detects a source longer than plainLength; the logical hash
            // check catches content that differs from plainHash.
            var extra = new byte[1];
            ManualTransferE2eProtocol.Require(
                await source.ReadAsync(extra, ct) == 0 &&
                ManualTransferE2eProtocol.Hex(logicalHash.GetHashAndReset()) == plainHash,
                "manual_e2e_source_changed");
            await wire.FlushAsync(ct);
            var wireDigest = wireHash.GetHashAndReset();
            // Uses the same content key and context as the payload key, but a different label, so
            // the two derived keys are distinct.
            var manifestKey = ManualTransferE2eProtocol.Kdf(
                contentKey.Bytes,
                contextHash,
                ContactClipboardCanonical.Text("vellator-manual-transfer-e2e-v1/manifest-key"));
            byte[] manifestEnvelope;
            try
            {
                // The manifest AAD binds the exact wire length and digest, so the manifest opens
                // only against the wire it was produced with.
                manifestEnvelope = ManualTransferE2eProtocol.Seal(
                    manifestKey,
                    manifestPlain,
                    ManifestAad(contextHash, written, wireDigest));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(manifestKey);
            }
            // The manifest envelope's digest goes into the wrap AAD and into the admission,
            // chaining the key envelope to the manifest and the manifest to the wire.
            var manifestDigest = SHA256.HashData(manifestEnvelope);
            // A new ephemeral key for each transfer. Its raw public point is published in the
            // admission so the recipient can repeat the agreement.
            using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            using var recipientKey = ContactClipboardCanonical.ImportEcdhPublic(recipientPublic);
            var ephemeralPublic = ContactClipboardCanonical.ExportRawPublic(ephemeral);
            var shared = ephemeral.DeriveRawSecretAgreement(recipientKey.PublicKey);
            byte[] wrapEnvelope;
            // Mixes the raw shared secret with the context hash and both public keys. Unwrap
            // rebuilds this key from the same inputs on the receiving side.
            var wrapKey = WrapKey(shared, contextHash, recipientPublic, ephemeralPublic);
            try
            {
                wrapEnvelope = ManualTransferE2eProtocol.Seal(
                    wrapKey,
                    contentKey.Bytes,
                    WrapAad(contextHash, written, wireDigest, manifestDigest, recipientPublic, ephemeralPublic));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(shared);
                CryptographicOperations.ZeroMemory(wrapKey);
            }
            // The record is built with an empty signature, SigningBytes is computed from that
            // unsigned record, and a copy is then made with the signature filled in.
            var admission = new ManualTransferAdmission(
                context,
                written,
                ManualTransferE2eProtocol.Hex(wireDigest),
                ManualTransferE2eProtocol.Hex(manifestDigest),
                Convert.ToBase64String(ephemeralPublic),
                Convert.ToBase64String(wrapEnvelope),
                "");
            admission = admission with
            {
                Signature = Convert.ToBase64String(signingRoot.Sign(admission.SigningBytes()))
            };
            return new ManualTransferKeyEnvelope(
                admission,
                Convert.ToBase64String(manifestEnvelope));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
            ArrayPool<byte>.Shared.Return(buffer);
            CryptographicOperations.ZeroMemory(frame);
            ArrayPool<byte>.Shared.Return(frame);
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(manifestPlain);
        }
    }

    /// <summary>
    /// Device path: repeats the agreement using the device's agreement key against the sender's
    /// 65-byte ephemeral point. The raw shared secret is zeroed once Unwrap returns or throws.
    /// </summary>
    public static TransferContentKey UnwrapForDevice(ManualTransferKeyEnvelope envelope, DeviceKeyPair device)
    {
        using var ephemeral = ContactClipboardCanonical.ImportEcdhPublic(
            ManualTransferE2eProtocol.B64(envelope.Admission.EphemeralPublicKey, 65));
        var shared = device.Agreement.DeriveRawSecretAgreement(ephemeral.PublicKey);
        try { return Unwrap(envelope, ManualTransferE2eProtocol.DevicePublic(device), shared); }
        finally { CryptographicOperations.ZeroMemory(shared); }
    }

    /// <summary>
    /// Contact path: the key set derives the shared secret itself. Its exported receive public key
    /// serves as the recipient key and must hash to the context's receiver hash.
    /// </summary>
    public static TransferContentKey UnwrapForContact(ManualTransferKeyEnvelope envelope, ContactClipboardKeySet root)
    {
        var shared = root.DeriveReceiveSecret(
            ManualTransferE2eProtocol.B64(envelope.Admission.EphemeralPublicKey, 65));
        try { return Unwrap(envelope, root.ExportPublic().ReceivePublicKey, shared); }
        finally { CryptographicOperations.ZeroMemory(shared); }
    }

    private static TransferContentKey Unwrap(
        ManualTransferKeyEnvelope envelope,
        byte[] recipientPublic,
        byte[] shared)
    {
        envelope.ValidateManifest();
        var admission = envelope.Admission;
        // Checks the recipient before any decryption, so a wrongly addressed key fails with
        // manual_e2e_wrong_recipient rather than at the AEAD open.
        ManualTransferE2eProtocol.Require(
            ManualTransferE2eProtocol.Hex(SHA256.HashData(recipientPublic)) ==
            admission.Context.ReceiverPublicHash,
            "manual_e2e_wrong_recipient");
        var contextHash = admission.Context.Hash();
        var ephemeralPublic = ManualTransferE2eProtocol.B64(admission.EphemeralPublicKey, 65);
        var wrapKey = WrapKey(shared, contextHash, recipientPublic, ephemeralPublic);
        try
        {
            // The AAD is rebuilt from the admission's own fields, so any change to the wire
            // length, wire hash, manifest hash or ephemeral key makes the open fail.
            var bytes = ManualTransferE2eProtocol.Open(
                wrapKey,
                ManualTransferE2eProtocol.B64(admission.WrappedKey, 60),
                WrapAad(
                    contextHash,
                    admission.WireLength,
                    ManualTransferE2eProtocol.HashBytes(admission.WireHash),
                    ManualTransferE2eProtocol.HashBytes(admission.ManifestHash),
                    recipientPublic,
                    ephemeralPublic));
            return new TransferContentKey(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrapKey);
        }
    }

    /// <summary>
    /// Derives the manifest key from the content key and opens the base64 manifest, whose decoded
    /// size must fall within the B64Range bounds. The decrypted plaintext is zeroed after decoding,
    /// on both success and failure.
    /// </summary>
    public static ManualTransferEncryptedManifest OpenManifest(
        ManualTransferKeyEnvelope envelope,
        TransferContentKey contentKey)
    {
        envelope.ValidateManifest();
        var admission = envelope.Admission;
        var contextHash = admission.Context.Hash();
        var manifestKey = ManualTransferE2eProtocol.Kdf(
            contentKey.Bytes,
            contextHash,
            ContactClipboardCanonical.Text("vellator-manual-transfer-e2e-v1/manifest-key"));
        byte[]? plain = null;
        try
        {
            var envelopeBytes = ManualTransferE2eProtocol.B64Range(envelope.Manifest, 73, 16457);
            plain = ManualTransferE2eProtocol.Open(
                manifestKey,
                envelopeBytes,
                ManifestAad(
                    contextHash,
                    admission.WireLength,
                    ManualTransferE2eProtocol.HashBytes(admission.WireHash)));
            return ManualTransferEncryptedManifest.Decode(plain);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(manifestKey);
            if (plain is not null) CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// Needs the content key recovered by one of the Unwrap methods. Each frame's plaintext is
    /// written to privatePlain as soon as its GCM tag verifies. The checks on total length and on
    /// both hashes run only after the last frame, so output from earlier frames is already in
    /// privatePlain if a final check fails.
    /// </summary>
    public static async Task DecryptAsync(
        Stream wire,
        Stream privatePlain,
        ManualTransferKeyEnvelope envelope,
        TransferContentKey contentKey,
        CancellationToken ct)
    {
        var manifest = OpenManifest(envelope, contentKey);
        var admission = envelope.Admission;
        var contextHash = admission.Context.Hash();
        var key = ManualTransferE2eProtocol.Kdf(
            contentKey.Bytes,
            contextHash,
            ContactClipboardCanonical.Text("vellator-manual-transfer-e2e-v1/payload-key"));
        using var wireHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long wireRead = 0;
        // Both readers refuse to read past admission.WireLength; the check is written as wireRead
        // <= WireLength - length so the sum cannot overflow. They feed the wire hash in the same
        // order as the sender's emit.
        async Task<byte[]> readExact(int length)
        {
            ManualTransferE2eProtocol.Require(
                length >= 0 && wireRead <= admission.WireLength - length,
                "manual_e2e_wire_length_invalid");
            var value = new byte[length];
            await wire.ReadExactlyAsync(value, ct);
            wireHash.AppendData(value);
            wireRead += length;
            return value;
        }
        async Task readExactInto(byte[] target, int length)
        {
            ManualTransferE2eProtocol.Require(
                length >= 0 && wireRead <= admission.WireLength - length,
                "manual_e2e_wire_length_invalid");
            await wire.ReadExactlyAsync(target.AsMemory(0, length), ct);
            wireHash.AppendData(target, 0, length);
            wireRead += length;
        }
        using var logicalHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long plainWritten = 0;
        var clear = ArrayPool<byte>.Shared.Rent(1048576);
        var body = ArrayPool<byte>.Shared.Rent(1048592);
        try
        {
            // Accepts only the layout EncryptAsync writes: the magic, both version bytes, zero
            // reserved bytes and the 1 MiB chunk size.
            var header = await readExact(20);
            ManualTransferE2eProtocol.Require(
                header.AsSpan(0, 4).SequenceEqual("TBM1"u8) &&
                header[4] == 1 &&
                header[5] == 1 &&
                header[6] == 0 &&
                header[7] == 0 &&
                BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(8)) == 1048576u,
                "manual_e2e_version_unsupported");
            uint index = 0;
            using var cipher = new AesGcm(key, 16);
            while (true)
            {
                var prefix = await readExact(5);
                var n = BinaryPrimitives.ReadUInt32BigEndian(prefix.AsSpan(1));
                var last = prefix[0] == 1;
                // The flag must be 0 or 1, a non-last frame must be a full 1,048,576 bytes, and no
                // frame may push output past the manifest length. For example, with a manifest
                // length of 524,288, a first frame not flagged last is rejected because it would
                // have to carry 1,048,576 bytes.
                ManualTransferE2eProtocol.Require(
                    prefix[0] <= 1 && n <= 1048576u &&
                    (last || n == 1048576u) &&
                    plainWritten <= manifest.Length - n,
                    "manual_e2e_frame_invalid");
                // n is at most 1,048,576 here, so n + 16 fits both the int conversion and the
                // 1048592-byte body buffer.
                await readExactInto(body, checked((int)n + 16));
                var nonce = new byte[12];
                header.AsSpan(12, 8).CopyTo(nonce);
                BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8), index);
                cipher.Decrypt(
                    nonce,
                    body.AsSpan(0, (int)n),
                    body.AsSpan((int)n, 16),
                    clear.AsSpan(0, (int)n),
                    FrameAad(contextHash, header, index, last, unchecked((int)n)));
                logicalHash.AppendData(clear, 0, unchecked((int)n));
                await privatePlain.WriteAsync(clear.AsMemory(0, unchecked((int)n)), ct);
                plainWritten += n;
                if (last) break;
                index = checked(index + 1);
            }
            var extra = new byte[1];
            // Requires no trailing bytes, the exact wire length, the exact plaintext length, and
            // both digests matching the admission and the manifest. A wire cut short mid-frame
            // fails earlier, inside the read itself.
            ManualTransferE2eProtocol.Require(
                await wire.ReadAsync(extra, ct) == 0 &&
                wireRead == admission.WireLength &&
                plainWritten == manifest.Length &&
                ManualTransferE2eProtocol.Hex(wireHash.GetHashAndReset()) == admission.WireHash &&
                ManualTransferE2eProtocol.Hex(logicalHash.GetHashAndReset()) == manifest.Hash,
                "manual_e2e_integrity_failed");
            await privatePlain.FlushAsync(ct);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(clear);
            ArrayPool<byte>.Shared.Return(clear);
            CryptographicOperations.ZeroMemory(body);
            ArrayPool<byte>.Shared.Return(body);
        }
    }

    private static byte[] FrameAad(byte[] contextHash, byte[] header, uint index, bool last, int length) =>
        ManualTransferE2eProtocol.Encode("frame",
            ContactClipboardCanonical.Bytes(contextHash),
            ContactClipboardCanonical.Bytes(header),
            ContactClipboardCanonical.U32(index),
            ContactClipboardCanonical.U32(last ? 1U : 0U),
            ContactClipboardCanonical.U32((uint)length));
    private static byte[] ManifestAad(byte[] contextHash, long length, byte[] wireHash) =>
        ManualTransferE2eProtocol.Encode("manifest",
            ContactClipboardCanonical.Bytes(contextHash),
            ContactClipboardCanonical.U64((ulong)length),
            ContactClipboardCanonical.Bytes(wireHash));
    private static byte[] WrapKey(byte[] secret, byte[] contextHash, byte[] recipient, byte[] ephemeral) =>
        ManualTransferE2eProtocol.Kdf(secret, contextHash,
            ManualTransferE2eProtocol.Encode("wrap-key",
                ContactClipboardCanonical.Bytes(recipient),
                ContactClipboardCanonical.Bytes(ephemeral)));
    private static byte[] WrapAad(
        byte[] contextHash,
        long length,
        byte[] wireHash,
        byte[] manifestHash,
        byte[] recipient,
        byte[] ephemeral) =>
        ManualTransferE2eProtocol.Encode("key-envelope",
            ContactClipboardCanonical.Bytes(contextHash),
            ContactClipboardCanonical.U64((ulong)length),
            ContactClipboardCanonical.Bytes(wireHash),
            ContactClipboardCanonical.Bytes(manifestHash),
            ContactClipboardCanonical.Bytes(recipient),
            ContactClipboardCanonical.Bytes(ephemeral));
}
