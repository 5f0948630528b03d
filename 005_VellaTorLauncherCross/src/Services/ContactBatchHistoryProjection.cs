/*
 * Maps contact batch records and offer summaries to activity statuses and localized row text for
 * the transfer history. Sender-side offers are projected from their summary status string, and
 * received batches from counts on the record plus each slot's manifest state and local receipt.
 * Parent and Child decide the status, while Headline and ChildLabel reuse those results so wording
 * and status agree.
 */
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

internal sealed record ContactBatchReceiveSession(
    TransferOperationContext Context,
    ManualContactBatchE2eClient Client,
    ManualTransferControl Control,
    string ReceivedRoot,
    Func<CancellationToken, Task<bool>> Current,
    Func<Func<bool>, bool> Mutate,
    Func<string, string> SenderLabel);

internal static class ContactBatchHistoryProjection
{
    /// <summary>
    /// Unrecognized or still-open statuses become ConfirmationPending when the caller passes an
    /// error and Waiting otherwise; a delivered offer shows as Unconfirmed rather than Delivered.
    /// </summary>
    internal static TransferActivityStatus OfferParent(
        ManualContactBatchOfferSummary summary,
        string? error) => summary.Status switch
        {
            "declined" => TransferActivityStatus.Declined,
            "recalled" or "cancelled" => TransferActivityStatus.Withdrawn,
            "expired" => TransferActivityStatus.Expired,
            "invalidated" => TransferActivityStatus.NotDelivered,
            "delivered" => TransferActivityStatus.Unconfirmed,
            _ when error is not null => TransferActivityStatus.ConfirmationPending,
            _ => TransferActivityStatus.Waiting
        };

    /// <summary>
    /// Unlike OfferParent there is no error input and no invalidated or delivered case; any status
    /// that ManualContactBatchStatus.IsTerminalParent accepts becomes ConfirmationPending for child
    /// rows.
    /// </summary>
    internal static TransferActivityStatus OfferChild(ManualContactBatchOfferSummary summary)
        => summary.Status switch
        {
            "declined" => TransferActivityStatus.Declined,
            "recalled" or "cancelled" => TransferActivityStatus.Withdrawn,
            "expired" => TransferActivityStatus.Expired,
            _ when ManualContactBatchStatus.IsTerminalParent(summary.Status) => TransferActivityStatus.ConfirmationPending,
            _ => TransferActivityStatus.Waiting
        };

    /// <summary>
    /// Wording for a batch row from its outcome flags: an accepted batch reads saved when its items
    /// were verified and accepted otherwise; declined and paused batches say so; an unavailable
    /// one reads not delivered (expired when only the expiry applies); else it is still receiving.
    /// </summary>
    internal static string StatusText(
        BatchStatusProjection projection,
        bool verified,
        bool accepted,
        bool declined,
        bool unavailable,
        bool paused)
    {
        // Flags are checked in a fixed precedence, so a batch flagged both accepted and declined
        // reads as accepted, and paused outranks unavailable.
        if (accepted)
            return Loc.T(verified ? "Batch_ReceivedSaved" : "Transfers_Status_Accepted");
        if (declined)
            return Loc.T("Transfers_Outcome_Declined");
        if (paused)
            return Loc.T("Batch_RetryPending");
        if (unavailable || projection == BatchStatusProjection.Unavailable)
            return Loc.T("Batch_NotDelivered");
        return Loc.T("Batch_Receiving");
    }

    internal static string OfferHeadline(ManualContactBatchOfferSummary summary)
    {
        // Offer rows always show zero received against OriginalItemCount; a terminal status adds a
        // reason in front, so an expired five-item offer reads the expiry reason, a middle dot,
        // then the count formatted with 0 and 5.
        var received = Loc.TF("Batch_ReceivedCount", 0, summary.OriginalItemCount);
        var reason = summary.Status switch
        {
            "recalled" or "cancelled" => "Batch_ReasonWithdrawn",
            "expired" => "Batch_ReasonExpired",
            "declined" => "Transfers_Outcome_Declined",
            "invalidated" => "Batch_NotDelivered",
            _ => null
        };
        return reason is null ? received : Loc.T(reason) + " · " + received;
    }

    internal static TransferActivityStatus Parent(ReceivedContactBatchRecord batch)
    {
        // Local edits outrank everything, even a complete batch. For an incomplete batch,
        // unavailable slots give PartiallyReceived when something was verified and NotDelivered
        // when nothing was; with none unavailable, pending confirmations give ConfirmationPending,
        // otherwise Waiting.
        if (batch.LocalChangeCount > 0) return TransferActivityStatus.Unconfirmed;
        if (!batch.Complete)
            return batch.UnavailableCount > 0
                ? batch.LocalVerifiedCount > 0
                    ? TransferActivityStatus.PartiallyReceived
                    : TransferActivityStatus.NotDelivered
                : batch.PendingConfirmationCount > 0
                    ? TransferActivityStatus.ConfirmationPending
                    : TransferActivityStatus.Waiting;
        return TransferActivityStatus.Delivered;
    }

    internal static string Headline(ReceivedContactBatchRecord batch)
    {
        var received = Loc.TF(
            "Batch_ReceivedCount",
            batch.LocalVerifiedCount,
            batch.Manifest.Selection.ItemCount);
        // A waiting batch reads retry pending when any local slot has a retryable error.
        if (Parent(batch) == TransferActivityStatus.Waiting)
            return received + " · " + Loc.T(batch.Slots.Any(HasRetryError) ? "Batch_RetryPending" : "Batch_Receiving");
        if (Parent(batch) is not (TransferActivityStatus.PartiallyReceived or TransferActivityStatus.NotDelivered))
            return received;
        // A specific reason is used only when every unavailable manifest slot shares one state;
        // mixed states or an unmapped state fall back to the generic not-delivered text.
        var unavailableStates = batch.Manifest.Slots.Select(static slot => slot.State)
            .Where(ContactBatchReceiver.IsUnavailable).Distinct().ToArray();
        var reason = unavailableStates.Length == 1
            ? unavailableStates[0] switch
            {
                "withdrawn" => "Batch_ReasonWithdrawn",
                "expired" => "Batch_ReasonExpired",
                "declined" => "Transfers_Outcome_Declined",
                "storage_lost" => "Batch_ReasonStorageLost",
                "legacy_unavailable" => "Batch_ReasonLegacyUnavailable",
                _ => "Batch_NotDelivered"
            }
            : "Batch_NotDelivered";
        var reasonText = Loc.T(reason);
        // The count leads when at least one item was verified and the reason leads when none was;
        // for example a three-item batch with nothing verified and every slot expired reads the
        // expiry reason first.
        return batch.LocalVerifiedCount != 0 ? received + " · " + reasonText : reasonText + " · " + received;
    }

    internal static string? ChildLabel(ReceivedContactBatchRecord batch, ReceivedContactBatchSlot local)
    {
        // Only rows still Waiting get a label; every other child status is shown by the status
        // alone.
        if (Child(batch, local) != TransferActivityStatus.Waiting ||
            batch.Manifest.Slots[local.Index].State == "delivered") return null;
        return Loc.T(HasRetryError(local) ? "Batch_RetryPending" : "Batch_Receiving");
    }

    /// <summary>
    /// A slot is retrying when it has no receipt but a local error other than the changed-locally
    /// marker, which Child reports as Unconfirmed instead.
    /// </summary>
    private static bool HasRetryError(ReceivedContactBatchSlot local)
        => local.Receipt is null && local.LocalError is not null &&
           local.LocalError != "received_batch_item_changed_locally";

    internal static TransferActivityStatus Child(ReceivedContactBatchRecord batch, ReceivedContactBatchSlot local)
    {
        // Local modification wins over any manifest state. local.Index must be a valid index into
        // the manifest slots.
        if (local.Receipt?.LocalCopyChanged == true || local.LocalError == "received_batch_item_changed_locally")
            return TransferActivityStatus.Unconfirmed;
        var slot = batch.Manifest.Slots[local.Index];
        if (slot.State == "withdrawn") return TransferActivityStatus.Withdrawn;
        if (slot.State == "expired") return TransferActivityStatus.Expired;
        if (slot.State == "declined") return TransferActivityStatus.Declined;
        if (ContactBatchReceiver.IsUnavailable(slot.State)) return TransferActivityStatus.NotDelivered;
        // A materialized proof counts as Delivered only when the manifest also says delivered with
        // relay-verified-receipt evidence, otherwise it awaits confirmation; without proof, a
        // delivered manifest state reads Unconfirmed.
        if (local.Receipt?.HasMaterializedProof == true)
            return slot.State == "delivered" && slot.DeliveryEvidence == "relay-verified-receipt"
                ? TransferActivityStatus.Delivered
                : TransferActivityStatus.ConfirmationPending;
        return slot.State == "delivered" ? TransferActivityStatus.Unconfirmed : TransferActivityStatus.Waiting;
    }
}
