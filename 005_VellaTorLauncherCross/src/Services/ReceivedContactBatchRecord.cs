/*
 * Holds the saved state of one received contact batch and derives progress counts and an outcome
 * label from it. Local slot receipts give the verified and locally changed counts, while manifest
 * slot states give relay delivery and unavailability.
 */
using System.Collections.Generic;
using System.Linq;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

internal sealed record ReceivedContactBatchRecord(
    int Version,
    string OwnerAccountId,
    string RelayBaseUrl,
    string OwnerDeviceId,
    long OwnerGeneration,
    ManualContactBatchManifest Manifest,
    string ReceivedRoot,
    string FinalFolder,
    string? WorkFolder,
    string? PublishToken,
    bool CaseSensitiveRoot,
    string? ClaimAttemptId,
    ContactBatchClaim? PendingClaim,
    bool Published,
    IReadOnlyList<ReceivedContactBatchSlot> Slots,
    string SenderLabel,
    bool PublicationPrepared = false)
{
    /// <summary>
    /// A null receipt counts as not verified.
    /// </summary>
    internal int LocalVerifiedCount => Slots.Count(slot => slot.Receipt?.HasMaterializedProof == true);
    internal int RelayDeliveredCount => Manifest.Slots.Count(slot =>
        slot.State == "delivered" &&
        slot.DeliveryEvidence == "relay-verified-receipt");
    /// <summary>
    /// Looks up the manifest slot at each local slot's Index, so every Index must be a valid
    /// position in Manifest.Slots.
    /// </summary>
    internal int PendingConfirmationCount => Slots.Count(slot =>
        slot.Receipt?.HasMaterializedProof == true &&
        Manifest.Slots[slot.Index].State == "available" &&
        slot.Receipt.Ack == ReceivedTransferAckState.Pending);
    internal int WithdrawnCount => Manifest.Slots.Count(slot =>
        slot.State == "withdrawn");
    internal int ExpiredCount => Manifest.Slots.Count(slot =>
        slot.State == "expired");
    internal int UnavailableCount => Manifest.Slots.Count(slot =>
        ContactBatchReceiver.IsUnavailable(slot.State));
    internal int LocalChangeCount => Slots.Count(slot =>
        slot.LocalError == "received_batch_item_changed_locally" ||
        slot.Receipt?.LocalCopyChanged == true);
    /// <summary>
    /// With 3 items, 3 verified locally but 2 relay-delivered is not complete.
    /// </summary>
    internal bool Complete => LocalVerifiedCount == Manifest.Selection.ItemCount
        && RelayDeliveredCount == Manifest.Selection.ItemCount
        && LocalChangeCount == 0;
    /// <summary>
    /// A local change overrides completeness, and any unavailable slot gives partial even when
    /// confirmations are pending.
    /// </summary>
    internal string Outcome => LocalChangeCount > 0 ? "local-copy-changed"
        : Complete ? "complete"
        : Manifest.Slots.Any(slot => ContactBatchReceiver.IsUnavailable(slot.State)) ? "partial"
        : PendingConfirmationCount > 0 ? "confirmation-pending"
        : "receiving";
}
