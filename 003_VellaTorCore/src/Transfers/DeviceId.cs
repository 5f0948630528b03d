/*
 * Defines the error type for manual end-to-end transfers and two records that validate transfer
 * metadata and turn it into canonical bytes for hashing and signing. ManualTransferContext checks
 * its fields and then encodes them under a "context" label. ManualTransferAdmission places those
 * context bytes inside its own "admission" signing bytes and checks a trusted sender key set
 * against the context before it checks the signature.
 */
namespace VellaTor.Core.Transfers;

/// <summary>Failure of a manual end-to-end transfer check, carrying its code and optional account scope.</summary>
public sealed class ManualTransferE2eException : System.Security.Cryptography.CryptographicException
{
    /// <summary>
    /// AccountScope prefers an explicit accountScope; otherwise accountScoped=true yields true and
    /// false yields null. For example, (accountScoped: true, accountScope: false) gives false.
    /// </summary>
    public ManualTransferE2eException(string code, string? reasonCode = null, bool accountScoped = false, System.Exception? inner = null, bool? accountScope = null, string? DiagnosticText = null) : base(code,inner){Code=code;AccountScope=accountScope??(accountScoped?true:null);ReasonCode=reasonCode;this.DiagnosticText=DiagnosticText;}
    /// <summary>
    /// A relay refusal: the launcher's code, what the relay answered (as diagnostic text), whether
    /// another attempt may succeed, and the relay's own code for the refusal (the reason code).
    /// </summary>
    public ManualTransferE2eException(string code, string? diagnosticText, bool transient, string? nativeCode)
        : this(code, reasonCode: nativeCode, DiagnosticText: diagnosticText)
    {
        // Only this constructor sets IsTransient, so exceptions built with the other constructor
        // report false.
        IsTransient = transient;
    }

    /// <summary>Whether the failure may pass on another attempt (a 5xx, 408 or 429 answer).</summary>
    public bool IsTransient { get; }
 /// <summary>
 /// AccountScoped is true only when AccountScope is exactly true; both null and false read as
 /// false.
 /// </summary>
 public string Code{get;} public string? DiagnosticText{get;} public bool AccountScoped=>AccountScope==true;public bool? AccountScope{get;} public string? ReasonCode{get;}
}

/// <summary>Transfer context encoded as domain-separated canonical bytes.</summary>
public sealed record ManualTransferContext(int Version,string Relay,string OperationId,string SenderAccount,string SenderDeviceBinding,string ReceiverAccount,string ReceiverDevice,string SenderKeyId,string SenderKeyHash,long SenderEpoch,string ReceiverKeyId,string ReceiverKeyHash,long ReceiverEpoch,string ReceiverPublicHash,long ReceiverKeyRevision,string ClientBatchId,int BatchIndex,long CreatedAt,long ExpiresAt,string FileName)
{
    /// <summary>
    /// Validate runs first, so an invalid context is never encoded. BatchIndex is written as
    /// BatchIndex+1, so the "no batch" value -1 encodes as 0 and index 0 encodes as 1.
    /// </summary>
    public byte[] CanonicalBytes(){Validate();return ManualTransferE2eProtocol.Encode("context",Core.Crypto.ContactClipboardCanonical.U32((uint)Version),Core.Crypto.ContactClipboardCanonical.Text(Relay),Core.Crypto.ContactClipboardCanonical.Text(OperationId),Core.Crypto.ContactClipboardCanonical.Text(SenderAccount),Core.Crypto.ContactClipboardCanonical.Text(SenderDeviceBinding),Core.Crypto.ContactClipboardCanonical.Text(ReceiverAccount),Core.Crypto.ContactClipboardCanonical.Text(ReceiverDevice),Core.Crypto.ContactClipboardCanonical.Text(SenderKeyId),Core.Crypto.ContactClipboardCanonical.Text(SenderKeyHash),Core.Crypto.ContactClipboardCanonical.U64((ulong)SenderEpoch),Core.Crypto.ContactClipboardCanonical.Text(ReceiverKeyId),Core.Crypto.ContactClipboardCanonical.Text(ReceiverKeyHash),Core.Crypto.ContactClipboardCanonical.U64((ulong)ReceiverEpoch),Core.Crypto.ContactClipboardCanonical.Text(ReceiverPublicHash),Core.Crypto.ContactClipboardCanonical.U64((ulong)ReceiverKeyRevision),Core.Crypto.ContactClipboardCanonical.Text(ClientBatchId),Core.Crypto.ContactClipboardCanonical.U32(checked((uint)(BatchIndex+1))),Core.Crypto.ContactClipboardCanonical.U64((ulong)CreatedAt),Core.Crypto.ContactClipboardCanonical.U64((ulong)ExpiresAt),Core.Crypto.ContactClipboardCanonical.Text(FileName));}
    /// <summary>
    /// Because this hashes CanonicalBytes, computing the hash also runs Validate.
    /// </summary>
    public byte[] Hash()=>System.Security.Cryptography.SHA256.HashData(CanonicalBytes());
    public void Validate()
    {
        // Fields are checked in a fixed order, so the first failing rule decides which code is
        // reported.
        ManualTransferE2eProtocol.Require(Version==1,"manual_e2e_version_unsupported");
        Core.Crypto.ContactClipboardCanonical.RequireCanonicalRelayOrigin(Relay);
        // Account and key ids go through Participant, operation ids through Id, and the four hash
        // strings through HashBytes.
        ManualTransferE2eProtocol.Id(OperationId);ManualTransferE2eProtocol.Participant(SenderAccount);ManualTransferE2eProtocol.Participant(ReceiverAccount);ManualTransferE2eProtocol.Participant(SenderKeyId);ManualTransferE2eProtocol.Participant(ReceiverKeyId);ManualTransferE2eProtocol.HashBytes(SenderDeviceBinding);ManualTransferE2eProtocol.HashBytes(SenderKeyHash);ManualTransferE2eProtocol.HashBytes(ReceiverKeyHash);ManualTransferE2eProtocol.HashBytes(ReceiverPublicHash);
        // Epochs must be at least 1, but the key revision may be 0, which the recipient rules
        // below depend on.
        ManualTransferE2eProtocol.Require(SenderEpoch>0&&ReceiverEpoch>0&&ReceiverKeyRevision>=0,"manual_e2e_key_epoch_invalid");
        // There are two recipient shapes. An empty ReceiverDevice means another account with
        // revision 0. A non-empty one means a device of the sender's own account with revision 1
        // or more; the same account with revision 0 fails.
        if(ReceiverDevice.Length==0) ManualTransferE2eProtocol.Require(SenderAccount!=ReceiverAccount&&ReceiverKeyRevision==0,"manual_e2e_recipient_invalid");
        else {ManualTransferE2eProtocol.Id(ReceiverDevice);ManualTransferE2eProtocol.Require(SenderAccount==ReceiverAccount&&ReceiverKeyRevision>0,"manual_e2e_recipient_invalid");}
        // Without a batch id, BatchIndex must be -1. With one, it must be 0 to 9999, and the
        // transfer must target a device.
        if(ClientBatchId.Length==0) ManualTransferE2eProtocol.Require(BatchIndex==-1,"manual_e2e_batch_invalid");
        else {ManualTransferE2eProtocol.Id(ClientBatchId);ManualTransferE2eProtocol.Require(BatchIndex>=0&&BatchIndex<10000&&ReceiverDevice.Length>0,"manual_e2e_batch_invalid");}
        // ExpiresAt must be later than CreatedAt and no more than 604800 after it. For example,
        // CreatedAt 100 allows ExpiresAt from 101 to 604900.
        ManualTransferE2eProtocol.Require(CreatedAt>0&&ExpiresAt>CreatedAt&&ExpiresAt-CreatedAt<=604800L,"manual_e2e_expiry_invalid");
        // The name may not be "." or "..", and may not contain slashes, backslashes, NUL or line
        // breaks. The limit of 1024 counts UTF-8 bytes, not characters.
        ManualTransferE2eProtocol.Require(!string.IsNullOrEmpty(FileName)&&FileName is not "."&& FileName is not ".."&&FileName.IndexOfAny(new[]{'/','\\','\0','\r','\n'})<0&&System.Text.Encoding.UTF8.GetByteCount(FileName)<=1024,"manual_e2e_filename_invalid");
    }
}

/// <summary>Signed admission of a transfer context with wire and manifest hashes, ephemeral public key and wrapped key.</summary>
public sealed record ManualTransferAdmission(ManualTransferContext Context,long WireLength,string WireHash,string ManifestHash,string EphemeralPublicKey,string WrappedKey,string Signature)
{
    /// <summary>
    /// WireLength is range-checked before encoding. The context's canonical bytes are nested whole,
    /// so any context change alters the signed bytes, and the key fields are decoded with expected
    /// lengths 65 and 60.
    /// </summary>
    public byte[] SigningBytes(){ManualTransferE2eProtocol.Require(WireLength>=41&&WireLength<=1073807360L,"manual_e2e_wire_length_invalid");return ManualTransferE2eProtocol.Encode("admission",Core.Crypto.ContactClipboardCanonical.Bytes(Context.CanonicalBytes()),Core.Crypto.ContactClipboardCanonical.U64((ulong)WireLength),Core.Crypto.ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(WireHash)),Core.Crypto.ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(ManifestHash)),Core.Crypto.ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.B64(EphemeralPublicKey,65)),Core.Crypto.ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.B64(WrappedKey,60)));}
    /// <summary>
    /// The digest covers both the signing bytes and the signature, so a change to either changes
    /// the hex result.
    /// </summary>
    public string Digest()=>ManualTransferE2eProtocol.Hex(System.Security.Cryptography.SHA256.HashData(ManualTransferE2eProtocol.Encode("envelope-digest",Core.Crypto.ContactClipboardCanonical.Bytes(SigningBytes()),Core.Crypto.ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.B64(Signature,64)))));
    /// <summary>
    /// The key set is validated and matched against the context's relay, sender account, key id and
    /// key hash before any signature work; a mismatch fails with manual_e2e_sender_key_changed.
    /// </summary>
    public void Verify(Core.Crypto.ContactClipboardPublicKeySet trustedSender)
    {trustedSender.Validate();ManualTransferE2eProtocol.Require(trustedSender.RelayDomain==Context.Relay&&trustedSender.ParticipantId.ToString("D")==Context.SenderAccount&&trustedSender.KeySetId.ToString("D")==Context.SenderKeyId&&ManualTransferE2eProtocol.Hex(trustedSender.Hash())==Context.SenderKeyHash,"manual_e2e_sender_key_changed");ManualTransferE2eProtocol.Verify(trustedSender.SigningPublicKey,SigningBytes(),Signature);}
}
