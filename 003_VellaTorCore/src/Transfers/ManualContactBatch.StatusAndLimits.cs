/*
 * Checks a relay-reported status for a manual contact batch against the locally committed manifest
 * and merges it in, verifies support proofs on a batch preflight, and holds the size limits and
 * wire-length arithmetic for transfers. FromManifest projects a manifest into the status shape,
 * and ApplyTo takes such a status back. ApplyTo validates the committed manifest, requires every
 * identity field to match, and merges only slot states, revisions and delivery evidence. It then
 * validates the merged result again. WireLength and PlainLength are inverse mappings that
 * ScratchReservation, ValidateWire and the batch size checks build on.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.Transfers;

public sealed record ManualContactBatchStatus(
    int ApiVersion,
    int CryptoVersion,
    string Relay,
    string RecipientUserId,
    string RecipientDeviceId,
    string BatchId,
    string ManifestIdentity,
    string SelectionIdentity,
    int OriginalItemCount,
    long ManifestRevision,
    string Status,
    string CreatedAtUtc,
    string ExpiresAtUtc,
    ManualContactBatchClaimResult? Claim,
    IReadOnlyList<ManualContactBatchStatusSlot> Slots)
{
    /// <summary>
    /// Once a committed slot holds one of these states, ApplyTo refuses any change to it and drops
    /// its envelope from the merged manifest.
    /// </summary>
    public static bool IsTerminalSlot(string state) =>
        state is "delivered" or "withdrawn" or "declined" or "expired" or "storage_lost";

    /// <summary>
    /// The parent's terminal set differs from the slot set: "recalled", "invalidated" and
    /// "cancelled" are parent-only, while "withdrawn" and "storage_lost" are slot-only.
    /// </summary>
    public static bool IsTerminalParent(string state) =>
        state is "delivered" or "recalled" or "declined" or "expired" or "invalidated" or "cancelled";
    /// <summary>
    /// Writes API version 1 and crypto version 2, the same constants ApplyTo requires, so a
    /// projection of a manifest can be applied back to that manifest for the same device.
    /// </summary>
    public static ManualContactBatchStatus FromManifest(ManualContactBatchManifest manifest, string recipientDeviceId) => new(
        1,
        2,
        manifest.Selection.Relay,
        manifest.RecipientUserId,
        recipientDeviceId,
        manifest.BatchId,
        manifest.ManifestIdentity,
        manifest.Selection.Identity(),
        manifest.Selection.ItemCount,
        manifest.ManifestRevision,
        manifest.Status,
        manifest.CreatedAtUtc,
        manifest.ExpiresAtUtc,
        manifest.Claim,
        manifest.Slots.Select(slot => new ManualContactBatchStatusSlot(
            slot.Index,
            slot.ClientTransferId,
            slot.TransferId,
            slot.EnvelopeDigest,
            slot.State,
            slot.StateRevision,
            slot.DeliveryEvidence,
            slot.VerifiedAtUtc)).ToArray());

    /// <summary>
    /// Returns a new manifest and leaves the known one unchanged. Any binding or transition
    /// mismatch fails through Require with a single error code.
    /// </summary>
    public ManualContactBatchManifest ApplyTo(ManualContactBatchManifest known, string recipientDeviceId)
    {
        // Checks the committed manifest before anything is compared with it, so an invalid
        // committed state fails here rather than being merged.
        ManualContactBatchE2eClient.ValidateProjection(known);
        // Identity fields must match exactly and the manifest revision may not go backward. The
        // slot count must equal the item count, because the loop below pairs slots by position.
        Require(ApiVersion == 1
            && CryptoVersion == 2
            && Relay == known.Selection.Relay
            && RecipientUserId == known.RecipientUserId
            && RecipientDeviceId == recipientDeviceId
            && BatchId == known.BatchId
            && ManifestIdentity == known.ManifestIdentity
            && SelectionIdentity == known.Selection.Identity()
            && OriginalItemCount == known.Selection.ItemCount
            && Slots is not null
            && Slots.Count == OriginalItemCount
            && ManifestRevision >= known.ManifestRevision
            && CreatedAtUtc == known.CreatedAtUtc
            && ExpiresAtUtc == known.ExpiresAtUtc);
        Require(Status is "offered" or "expired" or "accepted" or "recalled"
            or "declined" or "delivered" or "cancelled" or "invalidated");
        // A terminal parent status is frozen: later lookups must report the same status.
        Require(!IsTerminalParent(known.Status) || Status == known.Status);
        // A parent status lookup is point-in-time: an unchanged revision must
        // carry the committed status.
        Require(ManifestRevision != known.ManifestRevision || Status == known.Status);
        // Uses record equality, so once a claim is committed it must come back identical. A claim
        // may appear, but it cannot change or disappear.
        Require(known.Claim is null || known.Claim == Claim);
        if (Claim is not null)
        {
            ManualTransferE2eProtocol.Id(Claim.ServerClaimId);
            // The claim must be bound to this device, batch, manifest, relay and receiver account,
            // and not merely be present.
            Require(Claim.Claim is not null
                && Claim.Claim.ClaimantDeviceId == recipientDeviceId
                && Claim.Claim.BatchId == BatchId
                && Claim.Claim.ManifestIdentity == ManifestIdentity
                && Claim.Claim.Relay == Relay
                && Claim.Claim.RecipientParticipant == known.Selection.ReceiverAccount);
        }
        var slots = new ManualContactBatchSlot[OriginalItemCount];
        for (var i = 0; i < slots.Length; i++)
        {
            var committed = known.Slots[i];
            var current = Slots[i];
            // Routing and encrypted payload identities are immutable. A lag, deletion, loss or
            // valid authoritative state transition advances only the slot revision and state.
            Require(current is not null
                && current.Index == i
                && current.ClientTransferId == committed.ClientTransferId
                && current.TransferId == committed.TransferId
                && current.EnvelopeDigest == committed.EnvelopeDigest
                && current.StateRevision >= committed.StateRevision
                && current.StateRevision <= ManifestRevision
                && (current.StateRevision != committed.StateRevision || current.State == committed.State)
                && (!IsTerminalSlot(committed.State) || current.State == committed.State));
            // Here "available" is the only non-terminal slot state.
            Require(current.State is "available" or "delivered" or "withdrawn" or "declined" or "expired" or "storage_lost");
            // Delivery evidence follows from the state: "relay-verified-receipt" exactly when
            // delivered, and "none" otherwise.
            Require(current.DeliveryEvidence == (current.State == "delivered"
                ? "relay-verified-receipt" : "none"));
            // A committed verified receipt freezes both the evidence and its verification time.
            Require(committed.DeliveryEvidence != "relay-verified-receipt"
                || current.DeliveryEvidence == committed.DeliveryEvidence && current.VerifiedAtUtc == committed.VerifiedAtUtc);
            // A timestamp must be present and parseable only for delivered slots; all other states
            // must carry null.
            Require(current.State == "delivered"
                ? DateTimeOffset.TryParse(current.VerifiedAtUtc, out _)
                : current.VerifiedAtUtc is null);
            // The committed envelope is kept only while the slot is not terminal;
            // any terminal slot state scrubs it.
            slots[i] = committed with {
                State = current.State,
                StateRevision = current.StateRevision,
                DeliveryEvidence = current.DeliveryEvidence,
                VerifiedAtUtc = current.VerifiedAtUtc,
                Envelope = IsTerminalSlot(current.State) ? null : committed.Envelope
            };
        }
        // A terminal parent needs every slot terminal. A delivered parent needs every slot
        // delivered, while a declined parent may still hold delivered slots.
        Require(!IsTerminalParent(Status) || slots.All(slot => IsTerminalSlot(slot.State)));
        Require(Status != "delivered" || slots.All(slot => slot.State == "delivered"));
        // Only the revision, status, claim and slots are replaced; every other field comes from
        // the committed manifest.
        var result = known with { ManifestRevision = ManifestRevision, Status = Status, Claim = Claim, Slots = slots };
        ManualContactBatchE2eClient.ValidateProjection(result);
        return result;
    }
    /// <summary>
    /// DoesNotReturnIf(false) lets nullability analysis treat the checked condition as true after
    /// the call, for example that Claim.Claim is non-null.
    /// </summary>
    static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool value) =>
        ManualContactBatchProtocol.Require(value, "manual_e2e_batch_status_binding_invalid");
}
/// <summary>
/// Mirrors a manifest slot without its envelope, so a status never carries encrypted payloads.
/// </summary>
public sealed record ManualContactBatchStatusSlot(
    int Index,
    string ClientTransferId,
    string TransferId,
    string EnvelopeDigest,
    string State,
    long StateRevision,
    string DeliveryEvidence,
    string? VerifiedAtUtc);
public static class ManualContactBatchSupportProof
{
    public const string Header = "X-VellaTor-Support-Proof-Interpretation";
    public const string RegisteredSupport = "registered-support-v1";

    /// <summary>
    /// An interpretation is accepted only when registered support was requested and the value
    /// matches. An account may be absent only for a non-new admission with no interpretation, and
    /// in that case no proof is checked. Otherwise the account's root epoch must match the
    /// recipient's before the chosen verification runs.
    /// </summary>
    public static void Verify(
        ManualContactBatchPreflight value,
        ContactClipboardPublicKeySet root,
        long now,
        bool requestedRegisteredSupport,
        bool newAdmission)
    {
        ManualContactBatchProtocol.Require(value.SupportProofInterpretation is null
            || requestedRegisteredSupport && value.SupportProofInterpretation == RegisteredSupport,
            "contact_batch_support_proof_interpretation_invalid");
        ManualContactBatchProtocol.Require(value.Account is not null
            || (!newAdmission && value.SupportProofInterpretation is null),
            "contact_batch_support_proof_upgrade_required");
        if (value.Account is null) return;
        ManualContactBatchProtocol.Require(value.Account.RootEpoch == value.Recipient.Epoch,
            "manual_e2e_recipient_binding_invalid");
        if (value.SupportProofInterpretation == RegisteredSupport)
            value.Account.VerifyRegisteredSupport(root, now);
        else value.Account.Verify(root, now);
    }
}
public static class ManualTransferBatchLimits
{
    /// <summary>
    /// These are 2 GiB and 5 GiB as byte counts.
    /// </summary>
    public const long MaxContactBatchWireBytes = 2L * 1024 * 1024 * 1024;
    public const long MaxBatchWireBytes = 5L * 1024 * 1024 * 1024;
    public const int MaxItems = 100;
    public const int OwnCreateBytes = 1024 * 1024;
    public const int ContactCreateBytes = 4 * 1024 * 1024;
    public const int EnvelopeBytes = 32 * 1024;
    public const int AckBytes = 256 * 1024;
    public const int LookupBytes = 256 * 1024;
    public const int OffersBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Each started 1 MiB chunk costs 21 bytes, with at least one chunk, plus 20 bytes overall. For
    /// example, 0 gives 0+20+21=41, 1048576 gives 1048617, 1048577 gives two chunks and 1048639,
    /// and 1 GiB gives 1073763348.
    /// </summary>
    public static long WireLength(long plainLength)
    {
        ManualTransferE2eProtocol.Require(plainLength is >= 0
            and <= 1024L * 1024 * 1024, "manual_e2e_logical_length_invalid");
        return checked(plainLength + 20 + 21L * Math.Max(1, (plainLength + 1024 * 1024 - 1) / (1024 * 1024)));
    }
    public static long? PlainLength(long wire)
    {
        // The wire length grows strictly with the plain length, so a binary search finds the
        // preimage. Gaps return null: 21..40, and also 1048618..1048638, which falls between the
        // results for 1048576 and 1048577.
        if (wire < 21 || wire > 1024L * 1024 * 1024 + 64 * 1024) return null;
        var low = 0L; var high = 1024L * 1024 * 1024;
        while (low <= high)
        {
            var mid = low + ((high - low) / 2);
            var w = WireLength(mid);
            if (w == wire) return mid;
            if (w < wire) low = mid + 1; else high = mid - 1;
        }
        return null;
    }
    /// <summary>
    /// Sums the wire lengths, adds the largest plain length plus 8 MiB, then adds a margin of the
    /// larger of 64 MiB and 5% rounded up. For two empty items: 82+0+8388608=8388690, the margin is
    /// 67108864, and the total is 75497554. Any length outside 0..1 GiB fails inside WireLength.
    /// </summary>
    public static long ScratchReservation(IEnumerable<long> lengths)
    {
        var values = lengths.ToArray();
        ManualTransferE2eProtocol.Require(values.Length is >= 2 and <= MaxItems, "manual_e2e_batch_invalid");
        var aggregate = checked(values.Sum(WireLength) + values.Max() + 8L * 1024 * 1024);
        return checked(aggregate + Math.Max(64L * 1024 * 1024, (aggregate + 19) / 20));
    }
    /// <summary>
    /// The effective cap is the smaller of the caller's per-item limit and 1 GiB + 64 KiB.
    /// </summary>
    public static void ValidateWire(long plainLength, long maxItemWireBytes)
    {
        ManualTransferE2eProtocol.Require(WireLength(plainLength) <= Math.Min(
            1024L * 1024 * 1024 + 64 * 1024, maxItemWireBytes), "manual_e2e_batch_limit_exceeded");
    }
    /// <summary>
    /// Membership is checked before serializing, and the size limit applies to the exact UTF-8
    /// output. The result of each Header call is discarded, and the bytes are returned only after
    /// every call has completed.
    /// </summary>
    public static byte[] SerializeCreate(ManualContactBatchCreate create)
    {
        create.Admission.ValidateMembership(create.Selection, create.Envelopes);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(create, ManualContactBatchProtocol.Json);
        ManualTransferE2eProtocol.Require(bytes.Length <= ContactCreateBytes, "manual_e2e_metadata_too_large");
        foreach (var envelope in create.Envelopes)
            ManualContactBatchProtocol.Header(envelope.Admission);
        return bytes;
    }
}
