/*
 * Turns a plaintext stream into authenticated 1 MiB AES-GCM frames, then seals a manifest of the
 * plaintext length, hash and note, wraps the content key for one recipient through an ephemeral
 * P-256 agreement, and signs the resulting admission. Decryption works backwards: UnwrapForContact
 * recovers the content key, OpenManifest authenticates the manifest against the admitted wire
 * length and hash, and DecryptAsync streams frames while holding every length and hash to those
 * values. Payload and manifest keys both come from the content key and the context hash under
 * different labels. The order is fixed: each sealed layer's associated data includes hashes of the
 * layer finished before it.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.Transfers;

public static class ManualContactBatchCipher
{
    /// <summary>
    /// Generates the content key, nonce prefix, manifest and wrap nonces and ephemeral key at
    /// random.
    /// </summary>
    public static System.Threading.Tasks.Task<ManualContactBatchEnvelope> EncryptAsync(
        Stream source, long plainLength, string plainHash, string note, Stream wire,
        ManualContactBatchContext context, byte[] recipientPublic,
        ContactClipboardKeySet signingRoot, System.Threading.CancellationToken ct)
        => EncryptCoreAsync(source, plainLength, plainHash, note, wire, context,
            recipientPublic, signingRoot, ct, null);

    /// <summary>
    /// Replaces every random value with the supplied entropy, so the same inputs produce the same
    /// envelope.
    /// </summary>
    internal static System.Threading.Tasks.Task<ManualContactBatchEnvelope> EncryptWithEntropyAsync(
        Stream source, long plainLength, string plainHash, string note, Stream wire,
        ManualContactBatchContext context, byte[] recipientPublic,
        ContactClipboardKeySet signingRoot, System.Threading.CancellationToken ct,
        Entropy entropy)
        => EncryptCoreAsync(source, plainLength, plainHash, note, wire, context,
            recipientPublic, signingRoot, ct, entropy);

    private static async System.Threading.Tasks.Task<ManualContactBatchEnvelope>
        EncryptCoreAsync(
        Stream source, long plainLength, string plainHash, string note, Stream wire,
        ManualContactBatchContext context, byte[] recipientPublic,
        ContactClipboardKeySet signingRoot, System.Threading.CancellationToken ct,
        Entropy entropy)
    {
        context.Validate();
        var noteResult = TransferNoteText.Validate(note);
        ManualTransferE2eProtocol.Require(noteResult.CanSubmit, "manual_e2e_note_invalid");
        note = noteResult.Text;
        // throwOnInvalidBytes is true, so an unpaired surrogate in the note throws here and is
        // reported as an invalid note.
        try { if (note is not null) new System.Text.UTF8Encoding(false, true).GetByteCount(note); }
        catch (System.Text.EncoderFallbackException)
        { throw new ManualTransferE2eException("manual_e2e_note_invalid", null, false); }
        // The plain length is checked against the wire limit before any byte is written.
        ManualTransferBatchLimits.ValidateWire(plainLength, 1073807360L);
        // The sender's key set must be the one named in the context, and the recipient key must
        // hash to the context's receiver hash; otherwise nothing is encrypted.
        ManualTransferE2eProtocol.Require(
            signingRoot.ParticipantId.ToString("D") == context.SenderAccount &&
            signingRoot.KeySetId.ToString("D") == context.SenderKeyId &&
            ManualTransferE2eProtocol.Hex(signingRoot.ExportPublic().Hash()) ==
                context.SenderKeyHash &&
            ManualTransferE2eProtocol.Hex(SHA256.HashData(recipientPublic)) ==
                context.ReceiverPublicHash,
            "manual_e2e_key_binding_invalid");

        // The content key is 32 bytes, copied from entropy when supplied, and disposed when the
        // method exits.
        using var contentKey = new TransferContentKey(
            entropy?.ContentKey.ToArray() ?? RandomNumberGenerator.GetBytes(32));
        var contextHash = context.Hash();
        // The payload key label differs from the manifest key label used after the frames, so one
        // content key yields two independent keys.
        var key = ManualTransferE2eProtocol.Kdf(contentKey.Bytes, contextHash,
            ContactClipboardCanonical.Text("vellator-manual-transfer-e2e-v2/payload-key"));
        var manifest = new ManualTransferEncryptedManifest(plainLength, plainHash, note)
            .Encode();
        // Header layout: magic at 0, bytes 2 and 1 at 4 and 5, zeros at 6 and 7, frame size at 8,
        // nonce prefix at 12. DecryptAsync accepts only exactly this layout.
        var header = new byte[20];
        "TBM2"u8.CopyTo(header);
        header[4] = 2; header[5] = 1;
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(8), 1048576u);
        // The 8-byte prefix forms the first part of every frame nonce, and the frame index fills
        // the last four bytes.
        if (entropy is null) RandomNumberGenerator.Fill(header.AsSpan(12, 8));
        else
        {
            ManualContactBatchProtocol.Require(
                entropy.NoncePrefix.Length == 8, "manual_e2e_encoding_invalid");
            entropy.NoncePrefix.CopyTo(header, 12);
        }
        using var wireHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var logicalHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // written counts header plus frames and becomes the admitted wire length.
        long written = 0;

        // Routing every wire write through this helper keeps the stream contents, written and
        // wireHash in step.
        async System.Threading.Tasks.Task Write(byte[] value)
        {
            await wire.WriteAsync(value, ct);
            wireHash.AppendData(value);
            written = checked(written + value.Length);
        }

        var clear = new byte[1048576];
        try
        {
            await Write(header);
            using var cipher = new AesGcm(key, 16);
            long remaining = plainLength;
            uint index = 0;
            // A plainLength of zero still writes one empty last frame, since DecryptAsync always
            // reads at least one frame prefix.
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // For plainLength 2,500,000, n is 1048576, then 1048576, then 402848.
                var n = (int)Math.Min(remaining, clear.Length);
                await source.ReadExactlyAsync(clear.AsMemory(0, n), ct);
                logicalHash.AppendData(clear, 0, n);
                // An exact multiple such as 2,097,152 gives two full frames with the second
                // flagged last, so no empty frame follows.
                var last = remaining <= clear.Length;
                // Frame layout: flag byte, big-endian length, ciphertext, 16-byte tag; 21 bytes of
                // overhead per frame.
                var frame = new byte[5 + n + 16];
                frame[0] = last ? (byte)1 : (byte)0;
                BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(1), (uint)n);
                var nonce = new byte[12];
                header.AsSpan(12, 8).CopyTo(nonce);
                // Nonce is prefix followed by the big-endian index, unique for each frame under
                // this payload key.
                BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8), index);
                // The associated data binds index, last flag and length, so reordering, dropping
                // or truncating frames breaks authentication.
                cipher.Encrypt(nonce, clear.AsSpan(0, n), frame.AsSpan(5, n),
                    frame.AsSpan(5 + n, 16),
                    FrameAad(contextHash, header, index, last, n));
                await Write(frame);
                remaining -= n;
                if (last) break;
                // Checked increment throws instead of wrapping the index back to 0 and repeating a
                // nonce.
                index = checked(index + 1);
            }
            // The source must be at its end and hash to plainHash; more bytes or a different hash
            // means it changed during reading.
            var probe = new byte[1];
            ManualTransferE2eProtocol.Require(
                await source.ReadAsync(probe.AsMemory(), ct) == 0 &&
                ManualTransferE2eProtocol.Hex(logicalHash.GetHashAndReset()) == plainHash,
                "manual_e2e_source_changed");
            // The wire hash is taken after the flush, covering header and frames exactly as
            // written.
            await wire.FlushAsync(ct);
            var payloadHash = wireHash.GetHashAndReset();
            var manifestKey = ManualTransferE2eProtocol.Kdf(contentKey.Bytes, contextHash,
                ContactClipboardCanonical.Text("vellator-manual-transfer-e2e-v2/manifest-key"));
            byte[] manifestCiphertext;
            try
            {
                // Sealed only now because the associated data needs the final written length and
                // payload hash.
                manifestCiphertext = Seal(manifestKey, manifest,
                    ManifestAad(contextHash, written, payloadHash), entropy?.ManifestNonce);
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(manifestKey); }
            // The hash of the sealed manifest goes into the wrap associated data, tying the
            // wrapped key to this manifest.
            var manifestHash = SHA256.HashData(manifestCiphertext);
            using var ephemeral = ECDiffieHellman.Create(
                System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
            // With entropy the ephemeral private scalar is imported; otherwise the freshly
            // generated key is used.
            if (entropy is not null) ephemeral.ImportParameters(new ECParameters
            {
                Curve = System.Security.Cryptography.ECCurve.NamedCurves.nistP256,
                D = entropy.EphemeralScalar.ToArray()
            });
            using var receive = ContactClipboardCanonical.ImportEcdhPublic(recipientPublic);
            var ephemeralPublic = ContactClipboardCanonical.ExportRawPublic(ephemeral);
            // The raw agreement is zeroed in the outer finally even if wrap-key derivation or
            // sealing throws.
            var agreement = ephemeral.DeriveRawSecretAgreement(receive.PublicKey);
            byte[] wrapKey;
            byte[] wrapped;
            try
            {
                wrapKey = WrapKey(agreement, contextHash, recipientPublic, ephemeralPublic);
                try
                {
                    // The content key is sealed under the wrap key; with a 32-byte key the result
                    // is 60 bytes.
                    wrapped = Seal(wrapKey, contentKey.Bytes,
                        WrapAad(contextHash, written, payloadHash, manifestHash,
                            recipientPublic, ephemeralPublic), entropy?.WrapNonce);
                }
                finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(wrapKey); }
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(agreement); }
            // Built with an empty signature first, because SigningBytes is computed from the
            // admission itself.
            var admission = new ManualContactBatchItemAdmission(
                context, written, ManualTransferE2eProtocol.Hex(payloadHash),
                ManualTransferE2eProtocol.Hex(manifestHash),
                Convert.ToBase64String(ephemeralPublic),
                Convert.ToBase64String(wrapped), "");
            // The signature is attached last, so any change to the admission after this point
            // would invalidate it.
            admission = admission with
            {
                Signature = Convert.ToBase64String(signingRoot.Sign(admission.SigningBytes()))
            };
            // The envelope carries the signed admission and the base64 manifest ciphertext; the
            // frames exist only on the wire stream.
            return new ManualContactBatchEnvelope(admission,
                Convert.ToBase64String(manifestCiphertext));
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(clear); System.Security.Cryptography.CryptographicOperations.ZeroMemory(key); System.Security.Cryptography.CryptographicOperations.ZeroMemory(manifest); }
    }

    /// <summary>
    /// With no nonce the library seal is used. With a nonce the output is nonce, ciphertext and
    /// tag, plain length plus 28 bytes.
    /// </summary>
    private static byte[] Seal(System.ReadOnlySpan<byte> key,
        System.ReadOnlySpan<byte> plain, byte[] aad, byte[] nonce)
    {
        if (nonce is null)
        {
            return ManualTransferE2eProtocol.Seal(key, plain, aad);
        }
        ManualContactBatchProtocol.Require(nonce.Length == 12, "manual_e2e_encoding_invalid");
        byte[] output = new byte[checked(plain.Length + 28)];
        nonce.CopyTo(output, 0);
        using var cipher = new AesGcm(key, 16);
        cipher.Encrypt(nonce, plain, output.AsSpan(12, plain.Length),
            output.AsSpan(12 + plain.Length, 16), aad);
        return output;
    }

    /// <summary>
    /// The shared secret comes from the receiver's own key set and the sender's 65-byte ephemeral
    /// public key, and is zeroed after unwrapping.
    /// </summary>
    public static TransferContentKey UnwrapForContact(ManualContactBatchEnvelope envelope,
        ContactClipboardKeySet root)
    {
        var shared = root.DeriveReceiveSecret(ManualTransferE2eProtocol.B64(
            envelope.Admission.EphemeralPublicKey, 65));
        try { return Unwrap(envelope, root.ExportPublic().ReceivePublicKey, shared); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(shared); }
    }

    private static TransferContentKey Unwrap(ManualContactBatchEnvelope envelope,
        byte[] recipientPublic, byte[] shared)
    {
        envelope.ValidateManifest();
        var admission = envelope.Admission;
        // The recipient key must hash to the context's receiver hash before any derivation, which
        // rejects envelopes meant for another key.
        ManualTransferE2eProtocol.Require(ManualTransferE2eProtocol.Hex(
            SHA256.HashData(recipientPublic)) == admission.Context.ReceiverPublicHash,
            "manual_e2e_wrong_recipient");
        var contextHash = admission.Context.Hash();
        var ephemeral = ManualTransferE2eProtocol.B64(admission.EphemeralPublicKey, 65);
        var wrap = WrapKey(shared, contextHash, recipientPublic, ephemeral);
        try
        {
            // 28 + 32 is nonce plus tag plus the 32-byte content key. Opening fails if the wire
            // length, either hash or either public key differs from what was sealed.
            return new TransferContentKey(ManualTransferE2eProtocol.Open(wrap,
                ManualTransferE2eProtocol.B64(admission.WrappedKey, 28 + 32),
                WrapAad(contextHash, admission.WireLength,
                ManualTransferE2eProtocol.HashBytes(admission.WireHash),
                ManualTransferE2eProtocol.HashBytes(admission.ManifestHash), recipientPublic,
                ephemeral)));
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(wrap); }
    }

    public static ManualTransferEncryptedManifest OpenManifest(
        ManualContactBatchEnvelope envelope, TransferContentKey contentKey)
    {
        envelope.ValidateManifest();
        var admission = envelope.Admission;
        var contextHash = admission.Context.Hash();
        var manifestKey = ManualTransferE2eProtocol.Kdf(contentKey.Bytes, contextHash,
            ContactClipboardCanonical.Text("vellator-manual-transfer-e2e-v2/manifest-key"));
        byte[] manifestPlain = null;
        try
        {
            // The associated data is rebuilt from the admission, so a manifest paired with a
            // different wire length or hash does not open.
            manifestPlain = ManualTransferE2eProtocol.Open(manifestKey,
                ManualTransferE2eProtocol.B64Range(envelope.Manifest, 73, 16457),
                ManifestAad(contextHash, admission.WireLength,
                ManualTransferE2eProtocol.HashBytes(admission.WireHash)));
            ManualTransferEncryptedManifest parsed;
            // Invalid UTF-8 in the note is reported as a note error rather than a decoder
            // exception.
            try { parsed = ManualTransferEncryptedManifest.Decode(manifestPlain); }
            catch (System.Text.DecoderFallbackException)
            { throw new ManualTransferE2eException("manual_e2e_note_invalid"); }
            // The wire length recomputed from the manifest's plain length must equal the admitted
            // length, so the two cannot disagree.
            ManualContactBatchProtocol.Require(
                ManualTransferBatchLimits.WireLength(parsed.Length) == admission.WireLength,
                "manual_e2e_wire_length_invalid");
            return parsed;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(manifestKey);
            if (manifestPlain is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(manifestPlain);
        }
    }

    /// <summary>
    /// Plaintext is written as each frame authenticates; the wire and plaintext hashes are checked
    /// only after the final frame.
    /// </summary>
    public static async System.Threading.Tasks.Task DecryptAsync(Stream wire, Stream privatePlain,
        ManualContactBatchEnvelope envelope, TransferContentKey contentKey,
        System.Threading.CancellationToken ct)
    {
        // Opening the manifest first supplies the plain length and hash that every frame check
        // relies on.
        var manifest = OpenManifest(envelope, contentKey);
        var admission = envelope.Admission;
        var contextHash = admission.Context.Hash();
        var key = ManualTransferE2eProtocol.Kdf(contentKey.Bytes, contextHash,
            ContactClipboardCanonical.Text("vellator-manual-transfer-e2e-v2/payload-key"));
        using var wireHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var logicalHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long wireRead = 0;
        // The bound is written as length <= WireLength - wireRead so the comparison cannot
        // overflow, and reads never go past the admitted length.
        async System.Threading.Tasks.Task<byte[]> ReadWire(int length)
        {
            ManualTransferE2eProtocol.Require(length >= 0 &&
                length <= admission.WireLength - wireRead, "manual_e2e_wire_length_invalid");
            var result = new byte[length];
            await wire.ReadExactlyAsync(result, ct);
            wireHash.AppendData(result);
            wireRead += length;
            return result;
        }
        long plainWritten = 0;
        var clear = new byte[1048576];
        try
        {
            var header = await ReadWire(20);
            // Any header other than the exact layout written during encryption is rejected as an
            // unsupported version.
            ManualTransferE2eProtocol.Require(header.AsSpan(0, 4).SequenceEqual("TBM2"u8) &&
                header[4] == 2 && header[5] == 1 && header[6] == 0 && header[7] == 0 &&
                BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(8)) ==
                    1048576u, "manual_e2e_version_unsupported");
            using var cipher = new AesGcm(key, 16);
            uint index = 0;
            while (true)
            {
                var prefix = await ReadWire(5);
                var n = BinaryPrimitives.ReadUInt32BigEndian(prefix.AsSpan(1));
                var last = prefix[0] == 1;
                // For a manifest length of 1,500,000, frame 0 (n 1048576) passes since 0 <=
                // 451424, and frame 1 must be last with n 451424; a second full non-last frame
                // fails because 1048576 > 451424.
                ManualTransferE2eProtocol.Require(prefix[0] <= 1 &&
                    n <= 1048576u &&
                    (last || n == 1048576u) &&
                    plainWritten <= manifest.Length - (long)n, "manual_e2e_frame_invalid");
                // The read covers ciphertext plus the 16-byte tag; checked conversion guards the
                // int cast.
                var frame = await ReadWire(checked((int)n + 16));
                var nonce = new byte[12];
                header.AsSpan(12, 8).CopyTo(nonce);
                BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8), index);
                // Decrypt throws on a bad tag, so this frame's plaintext is never written; earlier
                // frames are already in privatePlain.
                cipher.Decrypt(nonce, frame.AsSpan(0, (int)n),
                    frame.AsSpan((int)n, 16),
                    clear.AsSpan(0, (int)n),
                    FrameAad(contextHash, header, index, last, (int)n));
                logicalHash.AppendData(clear, 0, (int)n);
                await privatePlain.WriteAsync(clear.AsMemory(0, (int)n), ct);
                plainWritten += n;
                if (last) break;
                index = checked(index + 1);
            }
            var trailing = new byte[1];
            // A trailing byte, a short read, the wrong plain length or either hash mismatch all
            // raise the same integrity error.
            ManualTransferE2eProtocol.Require(await wire.ReadAsync(trailing, ct) == 0 &&
                wireRead == admission.WireLength && plainWritten == manifest.Length &&
                ManualTransferE2eProtocol.Hex(wireHash.GetHashAndReset()) == admission.WireHash &&
                ManualTransferE2eProtocol.Hex(logicalHash.GetHashAndReset()) == manifest.Hash,
                "manual_e2e_integrity_failed");
            await privatePlain.FlushAsync(ct);
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(key); System.Security.Cryptography.CryptographicOperations.ZeroMemory(clear); }
    }

    /// <summary>
    /// Frame associated data binds context hash, full header, index, last flag and length.
    /// </summary>
    private static byte[] FrameAad(byte[] contextHash, byte[] header,
        uint index, bool last, int length) => ManualContactBatchProtocol.Encode(
        "frame", ContactClipboardCanonical.Bytes(contextHash),
        ContactClipboardCanonical.Bytes(header), ContactClipboardCanonical.U32(index),
        ContactClipboardCanonical.U32(last ? 1u : 0u), ContactClipboardCanonical.U32((uint)length));

    /// <summary>
    /// Manifest associated data fixes one wire length and wire hash.
    /// </summary>
    private static byte[] ManifestAad(byte[] contextHash, long length, byte[] wireHash)
        => ManualContactBatchProtocol.Encode("manifest",
            ContactClipboardCanonical.Bytes(contextHash),
            ContactClipboardCanonical.U64((ulong)length),
            ContactClipboardCanonical.Bytes(wireHash));

    /// <summary>
    /// The wrap key depends on both public keys as well as the secret, so substituting either key
    /// derives a different wrap key.
    /// </summary>
    private static byte[] WrapKey(byte[] secret, byte[] contextHash,
        byte[] recipient, byte[] ephemeral) => ManualTransferE2eProtocol.Kdf(secret,
        contextHash, ManualContactBatchProtocol.Encode("wrap-key",
            ContactClipboardCanonical.Bytes(recipient),
            ContactClipboardCanonical.Bytes(ephemeral)));

    /// <summary>
    /// Key-envelope associated data chains the wire length, wire hash, manifest hash and both
    /// public keys.
    /// </summary>
    private static byte[] WrapAad(byte[] contextHash, long length, byte[] wireHash,
        byte[] manifestHash, byte[] recipient, byte[] ephemeral) =>
        ManualContactBatchProtocol.Encode("key-envelope",
            ContactClipboardCanonical.Bytes(contextHash),
            ContactClipboardCanonical.U64((ulong)length),
            ContactClipboardCanonical.Bytes(wireHash),
            ContactClipboardCanonical.Bytes(manifestHash),
            ContactClipboardCanonical.Bytes(recipient),
            ContactClipboardCanonical.Bytes(ephemeral));
    /// <summary>
    /// The nonce prefix must be 8 bytes and the manifest and wrap nonces 12 bytes, as checked where
    /// each is used.
    /// </summary>
    internal sealed record Entropy(byte[] ContentKey, byte[] NoncePrefix,
        byte[] ManifestNonce, byte[] WrapNonce, byte[] EphemeralScalar);
}
