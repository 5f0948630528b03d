/*
 * Builds and checks the per-item context for an ordered contact batch, then wraps it in a signed
 * admission record. FromSelection derives one context per selection item, Validate enforces the
 * field rules, CanonicalBytes serializes the fields in a fixed order under a "context" tag, and
 * Hash is SHA-256 over those bytes. The admission embeds the context's canonical bytes in its own
 * signing bytes, so changing any context field changes both the signature input and the digest.
 * Verify matches the sender key set against the context before checking the signature.
 */
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.Transfers;

/// <summary>
/// Exact ordered-batch context. Every child knows the batch size and its index.
/// </summary>
public sealed record ManualContactBatchContext(
    int Version,
    string Relay,
    string OperationId,
    string SenderAccount,
    string SenderDeviceBinding,
    string ReceiverAccount,
    string SenderKeyId,
    string SenderKeyHash,
    long SenderEpoch,
    string ReceiverKeyId,
    string ReceiverKeyHash,
    long ReceiverEpoch,
    string ReceiverPublicHash,
    string ClientBatchId,
    int BatchIndex,
    int BatchCount,
    string SelectionIdentity,
    long RelationshipPermissionGeneration,
    long CreatedAt,
    long ExpiresAt,
    string FileName)
{
    /// <summary>
    /// Each rule goes through a protocol helper with its own error code. Sender and receiver must
    /// be different accounts, and both epochs and the permission generation must be positive.
    /// </summary>
    public void Validate()
    {
        ManualContactBatchProtocol.Require(Version == 2, "manual_e2e_version_unsupported");
        ManualContactBatchProtocol.RequireRelay(Relay);
        ManualTransferE2eProtocol.Id(OperationId);
        ManualTransferE2eProtocol.Id(ClientBatchId);
        ManualTransferE2eProtocol.Participant(SenderAccount);
        ManualTransferE2eProtocol.Participant(ReceiverAccount);
        ManualTransferE2eProtocol.Participant(SenderKeyId);
        ManualTransferE2eProtocol.Participant(ReceiverKeyId);
        ManualTransferE2eProtocol.HashBytes(SenderDeviceBinding);
        ManualTransferE2eProtocol.HashBytes(SenderKeyHash);
        ManualTransferE2eProtocol.HashBytes(ReceiverKeyHash);
        ManualTransferE2eProtocol.HashBytes(ReceiverPublicHash);
        ManualTransferE2eProtocol.HashBytes(SelectionIdentity);
        ManualContactBatchProtocol.Require(
            SenderAccount != ReceiverAccount &&
            SenderEpoch > 0 &&
            ReceiverEpoch > 0 &&
            RelationshipPermissionGeneration > 0,
            "manual_e2e_recipient_invalid");
        var count = BatchCount;
        // A batch holds 2 to 100 items, so a single-item batch is rejected. The index is
        // zero-based: with a count of 3, only indexes 0, 1 and 2 pass.
        ManualContactBatchProtocol.Require(count >= 2 && count <= 100 &&
            BatchIndex >= 0 && BatchIndex < BatchCount, "manual_e2e_batch_invalid");
        ManualContactBatchProtocol.Lifetime(CreatedAt, ExpiresAt);
        ManualContactBatchProtocol.FileName(FileName);
    }

    public byte[] CanonicalBytes()
    {
        // Validation runs first, so the unchecked casts below only see the positive epochs and
        // generation and the in-range index and count that Validate requires. The field order that
        // follows is the encoding itself, and reordering it changes every hash and signature built
        // on it.
        Validate();
        return ManualContactBatchProtocol.Encode("context",
            ContactClipboardCanonical.U32(unchecked((uint)Version)), ContactClipboardCanonical.Text(Relay),
            ContactClipboardCanonical.Text(OperationId), ContactClipboardCanonical.Text(SenderAccount),
            ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(SenderDeviceBinding)),
            ContactClipboardCanonical.Text(ReceiverAccount), ContactClipboardCanonical.Text(SenderKeyId),
            ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(SenderKeyHash)),
            ContactClipboardCanonical.U64(unchecked((ulong)SenderEpoch)), ContactClipboardCanonical.Text(ReceiverKeyId),
            ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(ReceiverKeyHash)),
            ContactClipboardCanonical.U64(unchecked((ulong)ReceiverEpoch)),
            ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(ReceiverPublicHash)),
            ContactClipboardCanonical.Text(ClientBatchId), ContactClipboardCanonical.U32(unchecked((uint)BatchIndex)),
            ContactClipboardCanonical.U32(unchecked((uint)BatchCount)),
            ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(SelectionIdentity)),
            ContactClipboardCanonical.U64(unchecked((ulong)RelationshipPermissionGeneration)),
            ContactClipboardCanonical.U64(unchecked((ulong)CreatedAt)), ContactClipboardCanonical.U64(unchecked((ulong)ExpiresAt)),
            ContactClipboardCanonical.Text(FileName));
    }

    public byte[] Hash() => System.Security.Cryptography.SHA256.HashData(CanonicalBytes());

    /// <summary>
    /// The item's ClientTransferId becomes the OperationId and also feeds the device binding, so
    /// each child gets its own binding. BatchCount is the selection's ItemCount: for a selection of
    /// 3 items, index 2 gives BatchIndex 2 and BatchCount 3.
    /// </summary>
    public static ManualContactBatchContext FromSelection(ContactBatchSelection selection, int index, string senderDeviceId)
    {
        selection.Validate();
        ManualContactBatchProtocol.Require(index >= 0 && index < selection.ItemCount, "manual_e2e_batch_invalid");
        var item = selection.Items[index];
        return new ManualContactBatchContext(
            2, selection.Relay, item.ClientTransferId,
            selection.SenderAccount,
            ManualContactBatchProtocol.DeviceBinding(selection.Relay, selection.SenderAccount, senderDeviceId, item.ClientTransferId),
            selection.ReceiverAccount, selection.SenderKeyId, selection.SenderKeyHash, selection.SenderEpoch,
            selection.ReceiverKeyId, selection.ReceiverKeyHash, selection.ReceiverEpoch, selection.ReceiverPublicHash,
            selection.ClientBatchId, index, selection.ItemCount, selection.Identity(),
            selection.RelationshipPermissionGeneration, selection.CreatedAt, selection.ExpiresAt, item.FileName);
    }
}

public sealed record ManualContactBatchItemAdmission(
    ManualContactBatchContext Context,
    long WireLength,
    string WireHash,
    string ManifestHash,
    string EphemeralPublicKey,
    string WrappedKey,
    string Signature)
{
    /// <summary>
    /// WireLength must lie between 41 and 1073807360 inclusive. The ephemeral key and wrapped key
    /// are decoded with the lengths 65 and 60 passed to B64, and the context is embedded through
    /// its own canonical bytes.
    /// </summary>
    public byte[] SigningBytes()
    {
        ManualContactBatchProtocol.Require(Context is not null &&
            WireLength >= 41 &&
            WireLength <= 1073807360L, "manual_e2e_wire_length_invalid");
        return ManualContactBatchProtocol.Encode("admission",
            ContactClipboardCanonical.Bytes(Context.CanonicalBytes()), ContactClipboardCanonical.U64(unchecked((ulong)WireLength)),
            ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(WireHash)),
            ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(ManifestHash)),
            ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.B64(EphemeralPublicKey, 65)),
            ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.B64(WrappedKey, 60)));
    }

    /// <summary>
    /// The digest covers the signing bytes plus the decoded signature, using the length 64 passed
    /// to B64, so two envelopes that differ only in their signature get different digests.
    /// </summary>
    public string Digest() => ManualTransferE2eProtocol.Hex(SHA256.HashData(ManualContactBatchProtocol.Encode("envelope-digest",
        ContactClipboardCanonical.Bytes(SigningBytes()), ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.B64(Signature, 64)))));

    public void Verify(ContactClipboardPublicKeySet root)
    {
        // This first call checks that Context is not null and that the wire length is in range
        // before any Context field is read for the root check below.
        SigningBytes();
        // The supplied key set must match the context's relay, sender account, key id and key hash
        // before its signing key is used to check the signature.
        ManualContactBatchProtocol.Root(root, Context.Relay, Context.SenderAccount, Context.SenderKeyId, Context.SenderKeyHash);
        ManualTransferE2eProtocol.Verify(root.SigningPublicKey, SigningBytes(), Signature);
    }
}
