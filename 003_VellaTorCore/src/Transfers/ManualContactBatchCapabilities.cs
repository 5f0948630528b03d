/*
 * Builds and checks signed, short-lived capability records for the contact-batch transfer feature:
 * one for a recipient account and one for a device under that account's root key set. Each
 * record's SigningBytes validates the fields and then encodes them canonically under its own
 * domain label. Create builds the record with an empty signature and signs those bytes with the
 * root key set. Verify checks expiry and then calls VerifyRegisteredSupport, which binds the
 * record to the root key set, bounds clock skew and checks the signature.
 */
using VellaTor.Core.Crypto;

namespace VellaTor.Core.Transfers;

public sealed record ManualContactBatchAccountCapability(string Relay,string RecipientParticipant,string RootKeyId,string RootKeyHash,long RootEpoch,string Feature,int ApiVersion,int CryptoVersion,long IssuedAt,long ExpiresAt,string Signature)
{
    /// <summary>
    /// Validation runs before encoding, so a malformed record fails in both signing and
    /// verification. The lifetime is capped at 600 seconds: IssuedAt 1000 with ExpiresAt 1600
    /// passes, but ExpiresAt 1601 fails. RootKeyHash is signed as decoded hash bytes, not as its
    /// text.
    /// </summary>
    public byte[] SigningBytes(){ManualContactBatchProtocol.RequireRelay(Relay);ManualTransferE2eProtocol.Participant(RecipientParticipant);ManualTransferE2eProtocol.Participant(RootKeyId);ManualContactBatchProtocol.Require(RootEpoch>0&&Feature=="manual-transfer-contact-batch-v1"&&ApiVersion==1&&CryptoVersion==2&&IssuedAt>0&&ExpiresAt>IssuedAt&&ExpiresAt-IssuedAt<=600,"manual_e2e_capability_invalid");return ManualContactBatchProtocol.Encode("contact-batch-capability",ContactClipboardCanonical.Text(Relay),ContactClipboardCanonical.Text(RecipientParticipant),ContactClipboardCanonical.Text(RootKeyId),ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(RootKeyHash)),ContactClipboardCanonical.U64((ulong)RootEpoch),ContactClipboardCanonical.Text(Feature),ContactClipboardCanonical.U32((uint)ApiVersion),ContactClipboardCanonical.U32((uint)CryptoVersion),ContactClipboardCanonical.U64((ulong)IssuedAt),ContactClipboardCanonical.U64((ulong)ExpiresAt));}
    /// <summary>
    /// Expiry is strict, so now equal to ExpiresAt is already rejected.
    /// </summary>
    public void Verify(ContactClipboardPublicKeySet root,long now){ManualContactBatchProtocol.Require(now<ExpiresAt,"manual_e2e_recipient_upgrade_required");VerifyRegisteredSupport(root,now);}
    /// <summary>
    /// Has no expiry check, so an expired record still passes here. A record issued up to 300
    /// seconds ahead of now is accepted: IssuedAt 1300 passes at now 1000 and fails at now 999. The
    /// root check runs before the signature is verified.
    /// </summary>
    public void VerifyRegisteredSupport(ContactClipboardPublicKeySet root,long now){ManualContactBatchProtocol.Root(root,Relay,RecipientParticipant,RootKeyId,RootKeyHash);ManualContactBatchProtocol.Require(now>=IssuedAt-300,"manual_e2e_recipient_upgrade_required");ManualTransferE2eProtocol.Verify(root.SigningPublicKey,SigningBytes(),Signature);}
    public static ManualContactBatchAccountCapability Create(ContactClipboardKeySet root,long epoch,long now)
    {
        // Signature starts empty because SigningBytes does not cover it. The checked addition
        // throws OverflowException instead of wrapping when now is near long.MaxValue.
        var value=new ManualContactBatchAccountCapability(root.RelayDomain,root.ParticipantId.ToString("D"),root.KeySetId.ToString("D"),ManualTransferE2eProtocol.Hex(root.ExportPublic().Hash()),epoch,"manual-transfer-contact-batch-v1",1,2,now,checked(now+600),"");
        // Signs the unsigned copy, so the stored signature covers every other field.
        return value with {Signature=Convert.ToBase64String(root.Sign(value.SigningBytes()))};
    }
}

public sealed record ManualContactBatchDeviceCapability(string Relay,string ParticipantId,string DeviceId,string PublicKey,string KeySetId,string KeySetHash,long Epoch,long KeyRevision,string Feature,int ApiVersion,int CryptoVersion,long IssuedAt,long ExpiresAt,string Signature)
{
    /// <summary>
    /// Unlike the account record, the device record also requires a positive KeyRevision. It signs
    /// the device key as bytes decoded with a length argument of 65 rather than as Base64 text.
    /// </summary>
    public byte[] SigningBytes(){ManualContactBatchProtocol.RequireRelay(Relay);ManualTransferE2eProtocol.Participant(ParticipantId);ManualTransferE2eProtocol.Id(DeviceId);ManualTransferE2eProtocol.Participant(KeySetId);ManualContactBatchProtocol.Require(Epoch>0&&KeyRevision>0&&Feature=="manual-transfer-contact-batch-v1"&&ApiVersion==1&&CryptoVersion==2&&IssuedAt>0&&ExpiresAt>IssuedAt&&ExpiresAt-IssuedAt<=600,"manual_e2e_capability_invalid");return ManualContactBatchProtocol.Encode("contact-batch-device-capability",ContactClipboardCanonical.Text(Relay),ContactClipboardCanonical.Text(ParticipantId),ContactClipboardCanonical.Text(DeviceId),ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.B64(PublicKey,65)),ContactClipboardCanonical.Text(KeySetId),ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(KeySetHash)),ContactClipboardCanonical.U64((ulong)Epoch),ContactClipboardCanonical.U64((ulong)KeyRevision),ContactClipboardCanonical.Text(Feature),ContactClipboardCanonical.U32((uint)ApiVersion),ContactClipboardCanonical.U32((uint)CryptoVersion),ContactClipboardCanonical.U64((ulong)IssuedAt),ContactClipboardCanonical.U64((ulong)ExpiresAt));}
    public void Verify(ContactClipboardPublicKeySet root,long now){ManualContactBatchProtocol.Require(now<ExpiresAt,"manual_e2e_device_approval_required");VerifyRegisteredSupport(root,now);}
    /// <summary>
    /// The ECDH import is done only as a check and is disposed at once. It runs after the signature
    /// check.
    /// </summary>
    public void VerifyRegisteredSupport(ContactClipboardPublicKeySet root,long now){ManualContactBatchProtocol.Root(root,Relay,ParticipantId,KeySetId,KeySetHash);ManualContactBatchProtocol.Require(now>=IssuedAt-300,"manual_e2e_device_approval_required");ManualTransferE2eProtocol.Verify(root.SigningPublicKey,SigningBytes(),Signature);using(ContactClipboardCanonical.ImportEcdhPublic(ManualTransferE2eProtocol.B64(PublicKey,65))){}}
    public static ManualContactBatchDeviceCapability Create(ContactClipboardKeySet root,string deviceId,byte[] devicePublic,long epoch,long revision,long now)
    {
        // The device key is stored as Base64 of the bytes exactly as given; its length is checked
        // only later, when SigningBytes decodes it.
        var value=new ManualContactBatchDeviceCapability(root.RelayDomain,root.ParticipantId.ToString("D"),deviceId,Convert.ToBase64String(devicePublic),root.KeySetId.ToString("D"),ManualTransferE2eProtocol.Hex(root.ExportPublic().Hash()),epoch,revision,"manual-transfer-contact-batch-v1",1,2,now,checked(now+600),"");
        return value with {Signature=Convert.ToBase64String(root.Sign(value.SigningBytes()))};
    }
}
