/*
 * Defines the two signed records of a contact batch: a claim on an offered manifest revision, and
 * a per-item receipt. Each record checks its own fields, then builds a fixed, ordered list of
 * canonical byte fields, passes it to ManualContactBatchProtocol.Encode under its own label, and
 * gets back the bytes that are signed. Verify first passes the root key set to
 * ManualContactBatchProtocol.Root with the relay, recipient and root key fields, then checks
 * Signature against SigningBytes using that set's signing key.
 */
using VellaTor.Core.Crypto;

namespace VellaTor.Core.Transfers {
    /// <summary>
    /// Signature is the only field left out of the signed bytes; every other field is encoded.
    /// </summary>
    public sealed record ContactBatchClaim(int Version, string Relay, string BatchId, string ManifestIdentity, long OfferedManifestRevision, string ClaimAttemptId, string RecipientParticipant, string ClaimantDeviceId, string ReceiverRootKeyId, string ReceiverRootKeyHash, long ReceiverEpoch, long ClaimantDeviceKeyRevision, string ClaimantDevicePublicHash, string Signature) {
        public byte[] SigningBytes() {
            // The positive checks keep the later casts to ulong from turning a negative revision
            // or epoch into a huge unsigned value.
            ManualContactBatchProtocol.Require(Version==2 && OfferedManifestRevision>0 && ReceiverEpoch>0 && ClaimantDeviceKeyRevision>0,"manual_e2e_claim_invalid");
            ManualContactBatchProtocol.RequireRelay(Relay); ManualTransferE2eProtocol.Id(BatchId); ManualTransferE2eProtocol.Id(ClaimAttemptId); ManualTransferE2eProtocol.Participant(RecipientParticipant); ManualTransferE2eProtocol.Id(ClaimantDeviceId); ManualTransferE2eProtocol.Participant(ReceiverRootKeyId);
            // The array order is the wire order, so reordering, adding or dropping an entry
            // changes every signature. Fields that hold hashes go through HashBytes and are
            // encoded as bytes, not as their text.
            return ManualContactBatchProtocol.Encode("batch-claim",new byte[][]{ContactClipboardCanonical.U32((uint)Version),ContactClipboardCanonical.Text(Relay),ContactClipboardCanonical.Text(BatchId),ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(ManifestIdentity)),ContactClipboardCanonical.U64((ulong)OfferedManifestRevision),ContactClipboardCanonical.Text(ClaimAttemptId),ContactClipboardCanonical.Text(RecipientParticipant),ContactClipboardCanonical.Text(ClaimantDeviceId),ContactClipboardCanonical.Text(ReceiverRootKeyId),ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(ReceiverRootKeyHash)),ContactClipboardCanonical.U64((ulong)ReceiverEpoch),ContactClipboardCanonical.U64((ulong)ClaimantDeviceKeyRevision),ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(ClaimantDevicePublicHash))});
        }
        /// <summary>
        /// SigningBytes runs as an argument, so its field checks happen after Root and before the
        /// signature is checked.
        /// </summary>
        public void Verify(ContactClipboardPublicKeySet root) { ManualContactBatchProtocol.Root(root,Relay,RecipientParticipant,ReceiverRootKeyId,ReceiverRootKeyHash); ManualTransferE2eProtocol.Verify(root.SigningPublicKey,SigningBytes(),Signature); }
    }
    /// <summary>
    /// Unlike a claim, a receipt names one item by Index and carries the transfer ids, envelope
    /// digest and server claim id. It has no offered manifest revision and no device public hash.
    /// </summary>
    public sealed record ContactBatchReceipt(int Version, string Relay, string BatchId, string ManifestIdentity, int Index, string ClientTransferId, string RemoteTransferId, string EnvelopeDigest, string ServerClaimId, string RecipientParticipant, string ClaimantDeviceId, string ReceiverRootKeyId, string ReceiverRootKeyHash, long ReceiverEpoch, long ClaimantDeviceKeyRevision, string Signature) {
        public byte[] SigningBytes() {
            // Index must fall in 0 to 99 inclusive: 99 passes, but 100 or -1 fails with
            // manual_e2e_receipt_invalid.
            ManualContactBatchProtocol.Require(Version==2 && Index>=0 && Index<100 && ReceiverEpoch>0 && ClaimantDeviceKeyRevision>0,"manual_e2e_receipt_invalid");
            ManualContactBatchProtocol.RequireRelay(Relay); ManualTransferE2eProtocol.Id(BatchId); ManualTransferE2eProtocol.Id(ClientTransferId); ManualTransferE2eProtocol.Id(RemoteTransferId); ManualTransferE2eProtocol.Id(ServerClaimId); ManualTransferE2eProtocol.Participant(RecipientParticipant); ManualTransferE2eProtocol.Id(ClaimantDeviceId); ManualTransferE2eProtocol.Participant(ReceiverRootKeyId);
            // The "batch-receipt" label differs from the claim's "batch-claim", and the field
            // lists differ.
            return ManualContactBatchProtocol.Encode("batch-receipt",new byte[][]{ContactClipboardCanonical.U32((uint)Version),ContactClipboardCanonical.Text(Relay),ContactClipboardCanonical.Text(BatchId),ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(ManifestIdentity)),ContactClipboardCanonical.U32((uint)Index),ContactClipboardCanonical.Text(ClientTransferId),ContactClipboardCanonical.Text(RemoteTransferId),ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(EnvelopeDigest)),ContactClipboardCanonical.Text(ServerClaimId),ContactClipboardCanonical.Text(RecipientParticipant),ContactClipboardCanonical.Text(ClaimantDeviceId),ContactClipboardCanonical.Text(ReceiverRootKeyId),ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(ReceiverRootKeyHash)),ContactClipboardCanonical.U64((ulong)ReceiverEpoch),ContactClipboardCanonical.U64((ulong)ClaimantDeviceKeyRevision)});
        }
        /// <summary>
        /// Same order as the claim: Root is checked first, then the signature over this receipt's
        /// bytes.
        /// </summary>
        public void Verify(ContactClipboardPublicKeySet root) { ManualContactBatchProtocol.Root(root,Relay,RecipientParticipant,ReceiverRootKeyId,ReceiverRootKeyHash); ManualTransferE2eProtocol.Verify(root.SigningPublicKey,SigningBytes(),Signature); }
    }
}
