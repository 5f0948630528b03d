/*
 * Encrypts a plaintext stream into a framed AES-GCM wire format, seals a small manifest, wraps the
 * content key for one recipient with an ephemeral P-256 key agreement, and returns a signed
 * admission; the receiving side reverses each step. One random content key yields separate payload
 * and manifest keys through labelled derivations bound to the context hash. The layers are built
 * in order: the manifest's associated data binds the finished wire length and wire hash, and the
 * wrapped key's associated data adds the manifest ciphertext hash. On the receiving side the
 * manifest must be opened before frames are decrypted, since its plain length and hash are what
 * the frames are checked against.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.Transfers;

public static class ManualContactBatchCipher
{
    /// <summary>
    /// Public entry point; passing null entropy makes the content key, nonce prefix, manifest and
    /// wrap nonces and ephemeral scalar all random.
    /// </summary>
    public static Task<ManualContactBatchEnvelope> EncryptAsync(Stream source, long plainLength, string plainHash, string note, Stream wire, ManualContactBatchContext context, byte[] recipientPublic, ContactClipboardKeySet signingRoot, CancellationToken ct)
        => EncryptCoreAsync(source, plainLength, plainHash, note, wire, context, recipientPublic, signingRoot, ct, null);
    /// <summary>
    /// Same path, but every random value is taken from the supplied entropy, so identical inputs
    /// give identical output.
    /// </summary>
    internal static Task<ManualContactBatchEnvelope> EncryptWithEntropyAsync(Stream source, long plainLength, string plainHash, string note, Stream wire, ManualContactBatchContext context, byte[] recipientPublic, ContactClipboardKeySet signingRoot, CancellationToken ct, Entropy entropy)
        => EncryptCoreAsync(source, plainLength, plainHash, note, wire, context, recipientPublic, signingRoot, ct, entropy);
    /// <summary>
    /// The nonce prefix must be 8 bytes and the manifest and wrap nonces 12 bytes; those lengths
    /// are checked where each value is used.
    /// </summary>
    internal sealed record Entropy(byte[] ContentKey, byte[] NoncePrefix, byte[] ManifestNonce, byte[] WrapNonce, byte[] EphemeralScalar);

    /// <summary>
    /// Every wire byte passes through Write, so written and wireHash always describe exactly what
    /// reached the stream; checked addition throws on overflow, and wireHash must be assigned
    /// before the first Write.
    /// </summary>
    private sealed class EncryptTarget { public Stream wire; public CancellationToken ct; public long written; public IncrementalHash wireHash = null!; internal EncryptTarget(Stream wire, CancellationToken ct) { this.wire = wire; this.ct = ct; } internal async Task Write(ReadOnlyMemory<byte> value) { await wire.WriteAsync(value, ct); wireHash.AppendData(value.Span); written = checked(written + value.Length); } }
    private static async Task<ManualContactBatchEnvelope> EncryptCoreAsync(Stream source, long plainLength, string plainHash, string note, Stream wire, ManualContactBatchContext context, byte[] recipientPublic, ContactClipboardKeySet signingRoot, CancellationToken ct, Entropy? entropy)
    {
        // The note is replaced by its normalized text from validation, and an empty or otherwise
        // rejected note stops encryption before anything is written.
        context.Validate(); var validated = TransferNoteText.Validate(note); ManualTransferE2eProtocol.Require(validated.CanSubmit,"manual_e2e_note_invalid"); note=validated.Text;
        // A strict UTF-8 encoder throws on unpaired surrogates instead of substituting characters,
        // and that failure is reported as an invalid note.
        try { if(note is not null) new UTF8Encoding(false,true).GetByteCount(note); } catch(EncoderFallbackException){throw new ManualTransferE2eException("manual_e2e_note_invalid");}
        // The signing key set's participant, key set id and public key hash, and the SHA-256 of
        // the recipient key, must all match the context; any mismatch rejects the call before
        // output starts.
        ManualTransferBatchLimits.ValidateWire(plainLength); ManualTransferE2eProtocol.Require(signingRoot.ParticipantId.ToString("D")==context.SenderAccount&&signingRoot.KeySetId.ToString("D")==context.SenderKeyId&&ManualTransferE2eProtocol.Hex(signingRoot.ExportPublic().Hash())==context.SenderKeyHash&&ManualTransferE2eProtocol.Hex(SHA256.HashData(recipientPublic))==context.ReceiverPublicHash,"manual_e2e_key_binding_invalid");
        // The payload key is derived from the 32-byte content key under its own label, so it never
        // equals the manifest key derived later from the same content key.
        var target = new EncryptTarget(wire, ct); using TransferContentKey contentKey = new(entropy?.ContentKey.ToArray() ?? RandomNumberGenerator.GetBytes(32)); var contextHash = context.Hash(); byte[] key = ManualTransferE2eProtocol.Kdf(contentKey.Bytes, contextHash, ContactClipboardCanonical.Text("vellator-manual-transfer-e2e-v2/payload-key")); byte[]? manifestPlain = new ManualTransferEncryptedManifest(plainLength, plainHash, note).Encode();
        // Header layout is a 4-byte magic, bytes 2 and 1, two zero bytes, frame size 1048576
        // big-endian at offset 8, and an 8-byte nonce prefix at offset 12. The whole header goes
        // into every frame's associated data.
        byte[] header = new byte[20]; "TBM2"u8.CopyTo(header); header[4]=2; header[5]=1; BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(8),1048576); if(entropy is null) RandomNumberGenerator.Fill(header.AsSpan(12,8)); else { ManualContactBatchProtocol.Require(entropy.NoncePrefix.Length==8,"manual_e2e_encoding_invalid"); entropy.NoncePrefix.CopyTo(header,12); }
        using var wireHash = target.wireHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); using var logicalHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The cipher buffer holds a 5-byte prefix, up to 1048576 ciphertext bytes and a 16-byte
        // tag: 1048597. Pooled arrays may be larger, so only explicit spans are used.
        target.written=0; byte[] clear=ArrayPool<byte>.Shared.Rent(1048576), cipher=ArrayPool<byte>.Shared.Rent(1048597);
        try { await target.Write(header); long remaining=plainLength; uint index=0;
            // For plainLength 2,500,000 the frames carry 1048576, 1048576 and 402848 bytes with
            // indexes 0, 1 and 2, and only the third is flagged last. Each nonce is the header
            // prefix followed by the big-endian index. Because the index, last flag and length are
            // in the associated data, reordered or truncated frames fail to authenticate.
            using(var aes=new AesGcm(key,16)){ while(true){ ct.ThrowIfCancellationRequested(); int n=(int)Math.Min(remaining,1048576); await source.ReadExactlyAsync(clear.AsMemory(0,n),ct); logicalHash.AppendData(clear,0,n); bool last=remaining<=1048576; cipher[0]=(byte)(last?1:0); BinaryPrimitives.WriteUInt32BigEndian(cipher.AsSpan(1),(uint)n); byte[] nonce=new byte[12]; header.AsSpan(12,8).CopyTo(nonce); BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8),index); aes.Encrypt(nonce,clear.AsSpan(0,n),cipher.AsSpan(5,n),cipher.AsSpan(5+n,16),FrameAad(contextHash,header,index,last,n)); await target.Write(cipher.AsMemory(0,21+n)); remaining-=n; if(last)break; index=checked(index+1);} }
            // The source must end exactly at plainLength and hash to plainHash, otherwise it
            // changed while being read. The wire hash is taken after the flush and covers the
            // header and all frames.
            byte[] one=new byte[1]; ManualTransferE2eProtocol.Require(await source.ReadAsync(one,ct)==0 && ManualTransferE2eProtocol.Hex(logicalHash.GetHashAndReset())==plainHash,"manual_e2e_source_changed"); await target.wire.FlushAsync(ct); byte[] wireHashValue=target.wireHash.GetHashAndReset();
            // The manifest can only be sealed now, because its associated data needs the final
            // written length and wire hash.
            byte[] manifestKey=ManualTransferE2eProtocol.Kdf(contentKey.Bytes,contextHash,ContactClipboardCanonical.Text("vellator-manual-transfer-e2e-v2/manifest-key")); byte[] manifest; try{manifest=Seal(manifestKey,manifestPlain,ManifestAad(contextHash,target.written,wireHashValue),entropy?.ManifestNonce);}finally{CryptographicOperations.ZeroMemory(manifestKey);} byte[] manifestHash=SHA256.HashData(manifest);
            // With entropy the ephemeral private scalar is imported instead of generated. The wrap
            // key mixes the shared secret with both public keys, and the shared secret and wrap
            // key are zeroed whether sealing succeeds or throws.
            using var ephemeral=ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256); if(entropy is not null) ephemeral.ImportParameters(new ECParameters{Curve=ECCurve.NamedCurves.nistP256,D=entropy.EphemeralScalar.ToArray()}); using var recipient=ContactClipboardCanonical.ImportEcdhPublic(recipientPublic); var ephemeralPublic=ContactClipboardCanonical.ExportRawPublic(ephemeral); var shared=ephemeral.DeriveRawSecretAgreement(recipient.PublicKey); var wrapKey=WrapKey(shared,contextHash,recipientPublic,ephemeralPublic); byte[] wrapped; try{wrapped=Seal(wrapKey,contentKey.Bytes,WrapAad(contextHash,target.written,wireHashValue,manifestHash,recipientPublic,ephemeralPublic),entropy?.WrapNonce);}finally{CryptographicOperations.ZeroMemory(shared);CryptographicOperations.ZeroMemory(wrapKey);}
            // The admission is first built with an empty signature so SigningBytes can be
            // computed, then copied with the signature filled in.
            var item=new ManualContactBatchItemAdmission(context,target.written,ManualTransferE2eProtocol.Hex(wireHashValue),ManualTransferE2eProtocol.Hex(manifestHash),Convert.ToBase64String(ephemeralPublic),Convert.ToBase64String(wrapped),""); item=item with{Signature=Convert.ToBase64String(signingRoot.Sign(item.SigningBytes()))}; return new(item,Convert.ToBase64String(manifest));
        } finally {CryptographicOperations.ZeroMemory(key); if(manifestPlain is not null)CryptographicOperations.ZeroMemory(manifestPlain); CryptographicOperations.ZeroMemory(clear);ArrayPool<byte>.Shared.Return(clear);CryptographicOperations.ZeroMemory(cipher);ArrayPool<byte>.Shared.Return(cipher);} }
    /// <summary>
    /// Output layout is 12-byte nonce, ciphertext, 16-byte tag, so the length is plain plus 28; a
    /// 32-byte content key becomes 60 bytes, the length Unwrap requires.
    /// </summary>
    private static byte[] Seal(ReadOnlySpan<byte> key,ReadOnlySpan<byte> plain,byte[] aad,byte[]? nonce){ if(nonce is null) return ManualTransferE2eProtocol.Seal(key,plain,aad); ManualContactBatchProtocol.Require(nonce.Length==12,"manual_e2e_encoding_invalid"); byte[] combined=new byte[plain.Length+28]; nonce.CopyTo(combined,0); using var aes=new AesGcm(key,16); aes.Encrypt(nonce,plain,combined.AsSpan(12,plain.Length),combined.AsSpan(12+plain.Length,16),aad); return combined; }

    /// <summary>
    /// The receiver derives the shared secret from its own key set and the sender's 65-byte
    /// ephemeral public key, then unwraps against its own receive public key.
    /// </summary>
    public static TransferContentKey UnwrapForContact(ManualContactBatchEnvelope envelope, ContactClipboardKeySet root)
    {
        var ephemeral = ManualTransferE2eProtocol.B64(envelope.Admission.EphemeralPublicKey, 65);
        byte[] shared=root.DeriveReceiveSecret(ephemeral); try{return Unwrap(envelope, root.ExportPublic().ReceivePublicKey, shared);}finally{CryptographicOperations.ZeroMemory(shared);}
    }
    /// <summary>
    /// The recipient hash is checked before any key derivation. Opening fails if the wire length,
    /// wire hash, manifest hash or either public key differs from what was sealed.
    /// </summary>
    private static TransferContentKey Unwrap(ManualContactBatchEnvelope envelope, byte[] recipientPublic, byte[] shared)
    {
        envelope.ValidateManifest(); var item=envelope.Admission; ManualTransferE2eProtocol.Require(ManualTransferE2eProtocol.Hex(SHA256.HashData(recipientPublic))==item.Context.ReceiverPublicHash,"manual_e2e_wrong_recipient");
        var contextHash=item.Context.Hash(); var ephemeral=ManualTransferE2eProtocol.B64(item.EphemeralPublicKey,65); var wrapKey=WrapKey(shared,contextHash,recipientPublic,ephemeral);
        try{var key=ManualTransferE2eProtocol.Open(wrapKey,ManualTransferE2eProtocol.B64(item.WrappedKey,60),WrapAad(contextHash,item.WireLength,ManualTransferE2eProtocol.HashBytes(item.WireHash),ManualTransferE2eProtocol.HashBytes(item.ManifestHash),recipientPublic,ephemeral)); return new(key);}finally{CryptographicOperations.ZeroMemory(wrapKey);}
    }
    /// <summary>
    /// The manifest is authenticated against the admission's wire length and wire hash. The wire
    /// length recomputed from the decoded plain length must then equal the admitted one.
    /// </summary>
    public static ManualTransferEncryptedManifest OpenManifest(ManualContactBatchEnvelope envelope, TransferContentKey contentKey)
    {
        envelope.ValidateManifest(); var item=envelope.Admission; var contextHash=item.Context.Hash(); byte[] manifestKey=ManualTransferE2eProtocol.Kdf(contentKey.Bytes,contextHash,ContactClipboardCanonical.Text("vellator-manual-transfer-e2e-v2/manifest-key")); byte[]? plain=null;
        try
        {
            // Invalid UTF-8 in the decoded note surfaces as a note error rather than a decoder
            // exception.
            plain=ManualTransferE2eProtocol.Open(manifestKey,ManualTransferE2eProtocol.B64Range(envelope.Manifest,73,16457),ManifestAad(contextHash,item.WireLength,ManualTransferE2eProtocol.HashBytes(item.WireHash))); ManualTransferEncryptedManifest result; try { result = ManualTransferEncryptedManifest.Decode(plain); } catch (DecoderFallbackException) { throw new ManualTransferE2eException("manual_e2e_note_invalid"); } ManualContactBatchProtocol.Require(ManualTransferBatchLimits.WireLength(result.Length)==item.WireLength,"manual_e2e_wire_length_invalid"); return result;
        }
        finally{CryptographicOperations.ZeroMemory(manifestKey); if(plain is not null)CryptographicOperations.ZeroMemory(plain);}
    }
    /// <summary>
    /// Reads are limited by the admitted wire length. The test wireRead &lt;= WireLength - length
    /// cannot overflow the way wireRead + length could. Every byte read is hashed.
    /// </summary>
    private sealed class DecryptTarget { public long wireRead; public ManualContactBatchItemAdmission admission = null!; public Stream wire; public CancellationToken ct; public IncrementalHash wireHash = null!; internal DecryptTarget(Stream wire, CancellationToken ct) { this.wire = wire; this.ct = ct; } internal async Task<byte[]> Read(int length) { ManualTransferE2eProtocol.Require(length>=0 && wireRead<=admission.WireLength-length,"manual_e2e_wire_length_invalid"); var result=new byte[length]; await wire.ReadExactlyAsync(result,ct); wireHash.AppendData(result); wireRead+=length; return result; } internal async Task ReadInto(byte[] target,int length) { ManualTransferE2eProtocol.Require(length>=0 && wireRead<=admission.WireLength-length,"manual_e2e_wire_length_invalid"); await wire.ReadExactlyAsync(target.AsMemory(0,length),ct); wireHash.AppendData(target,0,length); wireRead+=length; } }
    /// <summary>
    /// Plaintext is written frame by frame after each frame authenticates, and the whole stream is
    /// verified only after the last frame.
    /// </summary>
    public static async Task DecryptAsync(Stream wire, Stream privatePlain, ManualContactBatchEnvelope envelope, TransferContentKey contentKey, CancellationToken ct)
    {
        // OpenManifest runs first, and its Length and Hash become the targets for every frame
        // check and the final check.
        var m=OpenManifest(envelope,contentKey); var a=envelope.Admission; var contextHash=a.Context.Hash(); byte[] key=ManualTransferE2eProtocol.Kdf(contentKey.Bytes,contextHash,ContactClipboardCanonical.Text("vellator-manual-transfer-e2e-v2/payload-key"));
        var target=new DecryptTarget(wire,ct); target.admission=a;
        using var wireHash=target.wireHash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256); using var logicalHash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The body buffer fits the largest ciphertext plus its tag: 1048576 + 16 = 1048592.
        try{ target.wireRead=0; long plainWritten=0; byte[] clear=ArrayPool<byte>.Shared.Rent(1048576); byte[] body=ArrayPool<byte>.Shared.Rent(1048592);
        // The header must match the encryption layout byte for byte, including the two zero bytes,
        // or the version is treated as unsupported.
        try{ byte[] header=await target.Read(20); ManualTransferE2eProtocol.Require(header.AsSpan(0,4).SequenceEqual("TBM2"u8)&&header[4]==2&&header[5]==1&&header[6]==0&&header[7]==0&&BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(8))==1048576,"manual_e2e_version_unsupported");
            // Each frame's flag must be 0 or 1, every non-last frame must be exactly 1048576
            // bytes, and n may not carry plainWritten past the manifest length.
            using var cipher=new AesGcm(key,16); uint index=0;
            while(true){ byte[] commonHeader=await target.Read(5); uint n=BinaryPrimitives.ReadUInt32BigEndian(commonHeader.AsSpan(1)); bool last=commonHeader[0]==1; ManualTransferE2eProtocol.Require(commonHeader[0]<=1&&n<=1048576&&(last||n==1048576)&&!(plainWritten > m.Length-n),"manual_e2e_frame_invalid"); await target.ReadInto(body,checked((int)n+16));
                // Decrypt throws on a bad tag before this frame's plaintext reaches privatePlain;
                // bytes from earlier frames have already been written by then.
                byte[] nonce=new byte[12]; header.AsSpan(12,8).CopyTo(nonce); BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8),index); cipher.Decrypt(nonce,body.AsSpan(0,(int)n),body.AsSpan((int)n,16),clear.AsSpan(0,(int)n),FrameAad(contextHash,header,index,last,(int)n)); logicalHash.AppendData(clear,0,(int)n); await privatePlain.WriteAsync(clear.AsMemory(0,(int)n),ct); plainWritten+=n; if(last)break; index=checked(index+1);}
            // The final check requires no trailing byte, the exact admitted wire length, the exact
            // plain length, and both the wire hash and the plaintext hash to match.
            byte[] extra=new byte[1]; ManualTransferE2eProtocol.Require(await wire.ReadAsync(extra,ct)==0&&target.wireRead==a.WireLength&&plainWritten==m.Length&&ManualTransferE2eProtocol.Hex(wireHash.GetHashAndReset())==a.WireHash&&ManualTransferE2eProtocol.Hex(logicalHash.GetHashAndReset())==m.Hash,"manual_e2e_integrity_failed");
            await privatePlain.FlushAsync(ct);
        }finally{CryptographicOperations.ZeroMemory(clear);ArrayPool<byte>.Shared.Return(clear);CryptographicOperations.ZeroMemory(body);ArrayPool<byte>.Shared.Return(body);} } finally { CryptographicOperations.ZeroMemory(key); }
    }
    /// <summary>
    /// Frame associated data binds the context hash, the full header, the index, the last flag and
    /// the length.
    /// </summary>
    private static byte[] FrameAad(byte[] contextHash, byte[] header, uint index, bool last, int length)=>ManualContactBatchProtocol.Encode("frame",ContactClipboardCanonical.Bytes(contextHash),ContactClipboardCanonical.Bytes(header),ContactClipboardCanonical.U32(index),ContactClipboardCanonical.U32(last?1U:0),ContactClipboardCanonical.U32((uint)length));
    /// <summary>
    /// Manifest associated data ties the manifest to one exact wire length and wire hash.
    /// </summary>
    private static byte[] ManifestAad(byte[] contextHash,long length,byte[] wireHash)=>ManualContactBatchProtocol.Encode("manifest",ContactClipboardCanonical.Bytes(contextHash),ContactClipboardCanonical.U64((ulong)length),ContactClipboardCanonical.Bytes(wireHash));
    /// <summary>
    /// Wrap key derivation includes both public keys, so a swapped ephemeral or recipient key
    /// derives a different key.
    /// </summary>
    private static byte[] WrapKey(byte[] secret,byte[] contextHash,byte[] recipient,byte[] ephemeral)=>ManualTransferE2eProtocol.Kdf(secret,contextHash,ManualContactBatchProtocol.Encode("wrap-key",ContactClipboardCanonical.Bytes(recipient),ContactClipboardCanonical.Bytes(ephemeral)));
    /// <summary>
    /// Key-envelope associated data chains the wire, the manifest ciphertext hash and both public
    /// keys into the wrapped content key.
    /// </summary>
    private static byte[] WrapAad(byte[] contextHash,long length,byte[] wireHash,byte[] manifestHash,byte[] recipient,byte[] ephemeral)=>ManualContactBatchProtocol.Encode("key-envelope",ContactClipboardCanonical.Bytes(contextHash),ContactClipboardCanonical.U64((ulong)length),ContactClipboardCanonical.Bytes(wireHash),ContactClipboardCanonical.Bytes(manifestHash),ContactClipboardCanonical.Bytes(recipient),ContactClipboardCanonical.Bytes(ephemeral));
}
