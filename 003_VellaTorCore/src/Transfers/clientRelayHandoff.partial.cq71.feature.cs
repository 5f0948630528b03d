/*
 * Encrypts a plaintext stream end to end into a framed wire stream plus a signed key envelope, and
 * reverses that on the receiving side. EncryptAsync draws a fresh content key and derives separate
 * payload and manifest keys from it and the context hash. It writes AES-GCM frames, seals a
 * manifest of length, hash and note bound to the wire digest, then wraps the content key to the
 * recipient with ephemeral P-256 ECDH and signs the admission. A receiver recovers the content key
 * with UnwrapForDevice or UnwrapForContact, then calls DecryptAsync, which opens the manifest
 * itself before checking every frame and both whole-stream digests.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Core.Transfers;

public static class ManualTransferE2eCipher
{
 public static async Task<ManualTransferKeyEnvelope> EncryptAsync(Stream source,long plainLength,string plainHash,string note,Stream wire,ManualTransferContext context,byte[] recipientPublic,VellaTor.Core.Crypto.ContactClipboardKeySet signingRoot,CancellationToken ct)
 {
  context.Validate();
  // The signing key set must match the sender account, key id and public key hash in the context,
  // and the recipient key must hash to the context's receiver hash; otherwise nothing is written
  // to the wire.
  ManualTransferE2eProtocol.Require(signingRoot.ParticipantId.ToString("D")==context.SenderAccount&&signingRoot.KeySetId.ToString("D")==context.SenderKeyId&&ManualTransferE2eProtocol.Hex(signingRoot.ExportPublic().Hash())==context.SenderKeyHash&&ManualTransferE2eProtocol.Hex(SHA256.HashData(recipientPublic))==context.ReceiverPublicHash,"manual_e2e_key_binding_invalid");
  using var contentKey=new TransferContentKey(RandomNumberGenerator.GetBytes(32));byte[] contextHash=context.Hash();
  // Payload and manifest keys come from the same content key and context hash but different
  // labels, so neither key can open the other's ciphertext.
  byte[] key=ManualTransferE2eProtocol.Kdf(contentKey.Bytes,contextHash,VellaTor.Core.Crypto.ContactClipboardCanonical.Text("vellator-manual-transfer-e2e-v1/payload-key"));byte[] manifestPlain=new ManualTransferEncryptedManifest(plainLength,plainHash,note).Encode();
  // Header layout: bytes 0-3 magic, bytes 4 and 5 set to 1, bytes 6-7 left zero, bytes 8-11 the 1
  // MiB frame size big-endian, and bytes 12-19 a random per-transfer nonce prefix.
  byte[] header=new byte[20];"TBM1"u8.CopyTo(header);header[4]=1;header[5]=1;System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(8),1048576u);RandomNumberGenerator.Fill(header.AsSpan(12,8));
  using var wireHash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);using var logicalHash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);long written=0;
  // Every wire byte goes through this helper, so the wire hash and the checked byte count always
  // describe exactly what was written.
  async Task WriteWire(byte[] value){await wire.WriteAsync(value,ct);wireHash.AppendData(value);written=checked(written+value.Length);}
  byte[] buffer=new byte[1048576];
  try{
   await WriteWire(header);long remaining=plainLength;uint index=0;
   // Each frame is a flag byte (1 on the last frame), a 4-byte length, the ciphertext and a
   // 16-byte tag, hence 21+length bytes. The nonce is the 8-byte header prefix plus the big-endian
   // frame index. For 2621440 plaintext bytes the frames carry 1048576, 1048576 and 524288 bytes,
   // so the wire length is 20+3*21+2621440 = 2621523. A zero length still emits one empty last
   // frame.
   using(var cipher=new AesGcm(key,16))while(true){ct.ThrowIfCancellationRequested();int length=(int)Math.Min(remaining,buffer.Length);await source.ReadExactlyAsync(buffer.AsMemory(0,length),ct);logicalHash.AppendData(buffer,0,length);bool last=remaining<=buffer.Length;byte[] frame=new byte[21+length];frame[0]=(byte)(last?1:0);System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(1),(uint)length);byte[] nonce=new byte[12];header.AsSpan(12,8).CopyTo(nonce);System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8),index);cipher.Encrypt(nonce,buffer.AsSpan(0,length),frame.AsSpan(5,length),frame.AsSpan(5+length,16),FrameAad(contextHash,header,index,last,length));await WriteWire(frame);remaining-=length;if(last)break;checked{index++;}}
   // The source must end exactly at plainLength and must hash to plainHash; a stream that grew or
   // changed while being read fails here.
   var trailing=new byte[1];ManualTransferE2eProtocol.Require(await source.ReadAsync(trailing,ct)==0&&ManualTransferE2eProtocol.Hex(logicalHash.GetHashAndReset())==plainHash,"manual_e2e_source_changed");
   await wire.FlushAsync(ct);byte[] wireDigest=wireHash.GetHashAndReset();byte[] manifestKey=ManualTransferE2eProtocol.Kdf(contentKey.Bytes,contextHash,VellaTor.Core.Crypto.ContactClipboardCanonical.Text("vellator-manual-transfer-e2e-v1/manifest-key"));byte[] manifest;
   // The manifest's associated data includes the total wire length and wire digest, so the
   // manifest only opens against this exact ciphertext stream.
   try{manifest=ManualTransferE2eProtocol.Seal(manifestKey,manifestPlain,ManifestAad(contextHash,written,wireDigest));}finally{CryptographicOperations.ZeroMemory(manifestKey);}
   // This digest of the sealed manifest is what the admission later carries as its manifest hash.
   byte[] logicalDigest=SHA256.HashData(manifest);
   using var ephemeral=ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);using var recipient=VellaTor.Core.Crypto.ContactClipboardCanonical.ImportEcdhPublic(recipientPublic);
   // The wrap key binds both public keys, and the wrap associated data binds the wire and manifest
   // digests. As a result, the wrapped content key opens only for this recipient, this ephemeral
   // key and this exact output.
   byte[] ephemeralPublic=VellaTor.Core.Crypto.ContactClipboardCanonical.ExportRawPublic(ephemeral);byte[] shared=ephemeral.DeriveRawSecretAgreement(recipient.PublicKey);byte[] wrapShared=WrapKey(shared,contextHash,recipientPublic,ephemeralPublic);byte[] wrapped;try{wrapped=ManualTransferE2eProtocol.Seal(wrapShared,contentKey.Bytes,WrapAad(contextHash,written,wireDigest,logicalDigest,recipientPublic,ephemeralPublic));}finally{CryptographicOperations.ZeroMemory(shared);CryptographicOperations.ZeroMemory(wrapShared);}
   var admission=new ManualTransferAdmission(context,written,ManualTransferE2eProtocol.Hex(wireDigest),ManualTransferE2eProtocol.Hex(logicalDigest),Convert.ToBase64String(ephemeralPublic),Convert.ToBase64String(wrapped),"");
   // The admission is first built with an empty signature so that SigningBytes can be computed,
   // then copied with the signature filled in.
   admission=admission with{Signature=Convert.ToBase64String(signingRoot.Sign(admission.SigningBytes()))};
   return new ManualTransferKeyEnvelope(admission,Convert.ToBase64String(manifest));
  }finally{CryptographicOperations.ZeroMemory(buffer);CryptographicOperations.ZeroMemory(key);CryptographicOperations.ZeroMemory(manifestPlain);}
 }
 public static TransferContentKey UnwrapForDevice(ManualTransferKeyEnvelope envelope,VellaTor.Core.Crypto.DeviceKeyPair device)
 {
  // The ephemeral public key is decoded with an expected length of 65 bytes before import.
  using var ephemeral=VellaTor.Core.Crypto.ContactClipboardCanonical.ImportEcdhPublic(ManualTransferE2eProtocol.B64(envelope.Admission.EphemeralPublicKey,65));
  byte[] shared=device.Agreement.DeriveRawSecretAgreement(ephemeral.PublicKey);try{return Unwrap(envelope,ManualTransferE2eProtocol.DevicePublic(device),shared);}finally{CryptographicOperations.ZeroMemory(shared);}
 }
 public static TransferContentKey UnwrapForContact(ManualTransferKeyEnvelope envelope,VellaTor.Core.Crypto.ContactClipboardKeySet root)
 {
  // A contact key set derives the shared secret itself and checks against its exported receive
  // public key instead of a device agreement key.
  byte[] shared=root.DeriveReceiveSecret(ManualTransferE2eProtocol.B64(envelope.Admission.EphemeralPublicKey,65));try{return Unwrap(envelope,root.ExportPublic().ReceivePublicKey,shared);}finally{CryptographicOperations.ZeroMemory(shared);}
 }
 private static TransferContentKey Unwrap(ManualTransferKeyEnvelope envelope,byte[] recipientPublic,byte[] shared)
 {
  // Before any key derivation, the recipient key is compared to the context's receiver hash, so a
  // wrong-recipient envelope fails with its own error code.
  envelope.ValidateManifest();var admission=envelope.Admission;ManualTransferE2eProtocol.Require(ManualTransferE2eProtocol.Hex(SHA256.HashData(recipientPublic))==admission.Context.ReceiverPublicHash,"manual_e2e_wrong_recipient");byte[] contextHash=admission.Context.Hash();byte[] ephemeral=ManualTransferE2eProtocol.B64(admission.EphemeralPublicKey,65);
  // The associated data is rebuilt from the admission's own fields. Any change to the length, wire
  // hash, manifest hash, recipient or ephemeral key makes Open fail.
  byte[] wrapShared=WrapKey(shared,contextHash,recipientPublic,ephemeral);try{return new TransferContentKey(ManualTransferE2eProtocol.Open(wrapShared,ManualTransferE2eProtocol.B64(admission.WrappedKey,60),WrapAad(contextHash,admission.WireLength,ManualTransferE2eProtocol.HashBytes(admission.WireHash),ManualTransferE2eProtocol.HashBytes(admission.ManifestHash),recipientPublic,ephemeral)));}finally{CryptographicOperations.ZeroMemory(wrapShared);}
 }
 public static ManualTransferEncryptedManifest OpenManifest(ManualTransferKeyEnvelope envelope,TransferContentKey contentKey)
 {
  envelope.ValidateManifest();var admission=envelope.Admission;byte[] contextHash=admission.Context.Hash();byte[] key=ManualTransferE2eProtocol.Kdf(contentKey.Bytes,contextHash,VellaTor.Core.Crypto.ContactClipboardCanonical.Text("vellator-manual-transfer-e2e-v1/manifest-key"));byte[]? clear=null;
  // The sealed manifest must decode to between 73 and 16457 bytes. The decrypted bytes are zeroed
  // once decoded, whether or not decoding succeeds.
  try{clear=ManualTransferE2eProtocol.Open(key,ManualTransferE2eProtocol.B64Range(envelope.Manifest,73,16457),ManifestAad(contextHash,admission.WireLength,ManualTransferE2eProtocol.HashBytes(admission.WireHash)));return ManualTransferEncryptedManifest.Decode(clear);}finally{CryptographicOperations.ZeroMemory(key);if(clear is not null)CryptographicOperations.ZeroMemory(clear);}
 }
 public static async Task DecryptAsync(Stream wire,Stream privatePlain,ManualTransferKeyEnvelope envelope,TransferContentKey contentKey,CancellationToken ct)
 {
  // The manifest is opened first so that its plaintext length and hash can bound and check the
  // frames below.
  ManualTransferEncryptedManifest manifest=OpenManifest(envelope,contentKey);var admission=envelope.Admission;byte[] contextHash=admission.Context.Hash();byte[] key=ManualTransferE2eProtocol.Kdf(contentKey.Bytes,contextHash,VellaTor.Core.Crypto.ContactClipboardCanonical.Text("vellator-manual-transfer-e2e-v1/payload-key"));
  using var wireHash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);using var logicalHash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);long wireRead=0;long plainWritten=0;byte[] clear=new byte[1048576];
  // The bound is written as wireRead <= WireLength - length so the check cannot overflow, and no
  // read may go past the admitted wire length.
  async Task<byte[]> Read(int length){ManualTransferE2eProtocol.Require(length>=0&&wireRead<=admission.WireLength-length,"manual_e2e_wire_length_invalid");byte[] result=new byte[length];await wire.ReadExactlyAsync(result,ct);wireHash.AppendData(result);wireRead+=length;return result;}
  // Only the exact header values EncryptAsync writes are accepted, including zero reserved bytes
  // 6-7.
  try{byte[] header=await Read(20);ManualTransferE2eProtocol.Require(header.AsSpan(0,4).SequenceEqual("TBM1"u8)&&header[4]==1&&header[5]==1&&header[6]==0&&header[7]==0&&System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(8))==1048576u,"manual_e2e_version_unsupported");
   // Non-last frames must be exactly 1 MiB, the flag must be 0 or 1, and the running plaintext
   // total may not exceed the manifest length. Each frame's plaintext is written out as soon as
   // its tag verifies, before the whole-stream checks below run.
   using(var cipher=new AesGcm(key,16)){uint index=0;while(true){byte[] prefix=await Read(5);uint length=System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(prefix.AsSpan(1));bool last=prefix[0]==1;ManualTransferE2eProtocol.Require(prefix[0]<=1&&length<=1048576u&&(last||length==1048576u)&&plainWritten<=manifest.Length-length,"manual_e2e_frame_invalid");byte[] encrypted=await Read(checked((int)length+16));byte[] nonce=new byte[12];header.AsSpan(12,8).CopyTo(nonce);System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8),index);cipher.Decrypt(nonce,encrypted.AsSpan(0,(int)length),encrypted.AsSpan((int)length,16),clear.AsSpan(0,(int)length),FrameAad(contextHash,header,index,last,(int)length));logicalHash.AppendData(clear,0,(int)length);await privatePlain.WriteAsync(clear.AsMemory(0,(int)length),ct);plainWritten+=length;if(last)break;checked{index++;}}}
   // After the last frame the wire must be at end of stream. Byte counts must match the admission
   // and manifest, and both SHA-256 digests must match the recorded hashes.
   var trailing=new byte[1];ManualTransferE2eProtocol.Require(await wire.ReadAsync(trailing,ct)==0&&wireRead==admission.WireLength&&plainWritten==manifest.Length&&ManualTransferE2eProtocol.Hex(wireHash.GetHashAndReset())==admission.WireHash&&ManualTransferE2eProtocol.Hex(logicalHash.GetHashAndReset())==manifest.Hash,"manual_e2e_integrity_failed");
   await privatePlain.FlushAsync(ct);
  }finally{CryptographicOperations.ZeroMemory(key);CryptographicOperations.ZeroMemory(clear);}
 }
 /// <summary>
 /// Frame associated data binds the context, full header, index, last flag and length. Reordering,
 /// truncating or relabelling a frame therefore breaks its tag.
 /// </summary>
 private static byte[] FrameAad(byte[] contextHash,byte[] header,uint index,bool last,int length)=>ManualTransferE2eProtocol.Encode("frame",[VellaTor.Core.Crypto.ContactClipboardCanonical.Bytes(contextHash),VellaTor.Core.Crypto.ContactClipboardCanonical.Bytes(header),VellaTor.Core.Crypto.ContactClipboardCanonical.U32(index),VellaTor.Core.Crypto.ContactClipboardCanonical.U32(last?1u:0),VellaTor.Core.Crypto.ContactClipboardCanonical.U32((uint)length)]);
 private static byte[] ManifestAad(byte[] contextHash,long length,byte[] wireHash)=>ManualTransferE2eProtocol.Encode("manifest",[VellaTor.Core.Crypto.ContactClipboardCanonical.Bytes(contextHash),VellaTor.Core.Crypto.ContactClipboardCanonical.U64((ulong)length),VellaTor.Core.Crypto.ContactClipboardCanonical.Bytes(wireHash)]);
 /// <summary>
 /// The wrap key is derived from the ECDH secret under the label "wrap-key", over both public keys,
 /// so it is specific to one recipient and ephemeral pair.
 /// </summary>
 private static byte[] WrapKey(byte[] secret,byte[] contextHash,byte[] recipient,byte[] ephemeral)=>ManualTransferE2eProtocol.Kdf(secret,contextHash,ManualTransferE2eProtocol.Encode("wrap-key",[VellaTor.Core.Crypto.ContactClipboardCanonical.Bytes(recipient),VellaTor.Core.Crypto.ContactClipboardCanonical.Bytes(ephemeral)]));
 private static byte[] WrapAad(byte[] contextHash,long length,byte[] wireHash,byte[] manifestHash,byte[] recipient,byte[] ephemeral)=>ManualTransferE2eProtocol.Encode("key-envelope",[VellaTor.Core.Crypto.ContactClipboardCanonical.Bytes(contextHash),VellaTor.Core.Crypto.ContactClipboardCanonical.U64((ulong)length),VellaTor.Core.Crypto.ContactClipboardCanonical.Bytes(wireHash),VellaTor.Core.Crypto.ContactClipboardCanonical.Bytes(manifestHash),VellaTor.Core.Crypto.ContactClipboardCanonical.Bytes(recipient),VellaTor.Core.Crypto.ContactClipboardCanonical.Bytes(ephemeral)]);
}
public sealed class ManualTransferE2eHttpException:Exception
{
 /// <summary>
 /// AccountScoped is true only when AccountScope is true; both null and false give false.
 /// </summary>
 public HttpStatusCode Status{get;}public string Code{get;}public bool RowScoped{get;}public bool AccountScoped=>AccountScope==true;public bool? AccountScope{get;}
 /// <summary>
 /// The relay backpressure code is taken directly from TransferRefusal.MiddlewareQuotaCode for the
 /// given status and body.
 /// </summary>
 public static string? ReadRelayBackpressureCode(HttpStatusCode status,System.Text.Json.JsonElement body)=>TransferRefusal.MiddlewareQuotaCode(status,body);
}
public sealed class ManualTransferE2eFileTooLargeException:IOException
{
 public long Length{get;}public long Limit{get;}
 /// <summary>
 /// Both values default to 0, and the message text is the same whatever length and limit are given.
 /// </summary>
 public ManualTransferE2eFileTooLargeException(long length=0,long limit=0):base("The file is larger than the current transfer limit."){Length=length;Limit=limit;}
}
/// <summary>
/// Groups the path of the written wire file, its key envelope and its decoded manifest, along with
/// a binding hash and a preparation time.
/// </summary>
public sealed record ManualTransferPreparedPayload(string WirePath,ManualTransferKeyEnvelope Envelope,ManualTransferEncryptedManifest Logical,string BindingHash,long PreparedAt);
