using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

internal static partial class BatchSendPresentation
{
    /// <summary>
    /// The Activity row of one batch this device sends: one child per item in the item's own
    /// terms (delivered only with a relay-verified receipt, otherwise its slot state, otherwise the
    /// batch's ending), a parent that counts verified deliveries, and the stop, resume, recall and
    /// send-again actions the batch still allows. The row carries the operation id as its batch id
    /// and, once the relay named the batch, the route-qualified history identity the account rows
    /// use.
    /// </summary>
    internal static TransferViewModel Row(
        BatchSendOperationSnapshot batch,
        DateTimeOffset now,
        DateTimeOffset? keyConfirmedAt)
    {
        var keyConfirmed = KeyConfirmedSince(batch, keyConfirmedAt);
        var children = batch.Items.OrderBy(static item => item.Index).Select(item =>
            new TransferViewModel
            {
                Id = $"batch-send-item:{batch.OperationId}:{item.Index}",
                Direction = TransferDirection.Sent,
                SizeBytes = item.LogicalLength,
                SizeText = LauncherHelpers.FormatSize(item.LogicalLength),
                CreatedAtUtc = batch.CreatedAtUtc,
                ClipboardEncrypted = true,
                BatchStatus = ItemStatus(batch, item),
            }.WithLocalizedText(row =>
            {
                row.FileName = item.LogicalFileName;
                row.DeviceName = batch.Destination.DisplayName;
            })).ToArray();
        var delivered = children.Count(static child => child.BatchStatus == TransferActivityStatus.Delivered);
        var committed = batch.CommitConfirmedAtUtc.HasValue;
        var row = new TransferViewModel
        {
            Id = $"batch-send:{batch.OperationId}",
            Direction = TransferDirection.Sent,
            SizeBytes = batch.PlaintextTotal,
            SizeText = LauncherHelpers.FormatSize(batch.PlaintextTotal),
            CreatedAtUtc = batch.CreatedAtUtc,
            TimeAgo = LauncherHelpers.FormatTimeAgo(batch.CreatedAtUtc),
            Children = children,
            ClipboardEncrypted = true,
            BatchRemoteId = batch.OperationId,
            BatchHistoryIdentity = batch.RemoteBatchId is null ? null : batch.RouteKind + ":" + batch.RemoteBatchId,
            BatchStatus = delivered == children.Length && children.Length > 0
                ? TransferActivityStatus.Delivered
                : delivered > 0 ? TransferActivityStatus.PartiallyReceived : PhaseStatus(batch.Phase),
            // Stop pauses a committed batch that is still moving; resume picks a paused one up
            // again; recall withdraws what a committed batch has not delivered yet.
            CanStopBatch = committed && !batch.IsTerminal && batch.Phase != "Paused" && !batch.CancelIntent,
            CanResumeBatch = !batch.IsTerminal && batch.Phase == "Paused" && !batch.CancelIntent,
            CanRecallBatch = committed && !batch.IsTerminal && !batch.RecallIntent
                && delivered < children.Length,
            CanSendBatchAsNew = batch.IsTerminal && delivered < children.Length,
        };
        return row.WithLocalizedText(value =>
        {
            value.FileName = Loc.TF("Send_BatchHistoryTitle", children.Length);
            value.DeviceName = batch.Destination.DisplayName;
            value.TimeAgo = LauncherHelpers.FormatTimeAgo(batch.CreatedAtUtc);
            // A committed batch waiting on its receiver shows how long delivery stays open: seven
            // days after the commit, as the account history reads it.
            value.BatchStatusText = batch.CancelIntent && !batch.IsTerminal
                ? CancellingText(batch)
                : WithExpiry(
                    committed && !batch.IsTerminal && delivered > 0
                        ? Loc.TF("Send_BatchDeliveredCount", delivered, children.Length)
                        : StatusText(batch, keyConfirmed),
                    committed && batch.Phase is "WaitingForDevice" or "WaitingForAccept" or "Receiving",
                    batch.CommitConfirmedAtUtc?.AddDays(7).ToString("O"),
                    now);
            value.DetailsText = RefusalCause(batch, keyConfirmed) ?? string.Empty;
        });
    }

    /// <summary>
    /// A slot the relay settled speaks for itself; an unsettled one reads as the batch's ending, or
    /// as waiting while the batch is still under way.
    /// </summary>
    private static TransferActivityStatus ItemStatus(BatchSendOperationSnapshot batch, BatchSendItem item) => item.SlotState switch
    {
        "delivered" when item.DeliveryEvidence == "relay-verified-receipt" => TransferActivityStatus.Delivered,
        "delivered" or "confirmation_pending" => TransferActivityStatus.ConfirmationPending,
        "declined" => TransferActivityStatus.Declined,
        "expired" => TransferActivityStatus.Expired,
        "withdrawn" or "recalled" => TransferActivityStatus.Withdrawn,
        "storage_lost" => TransferActivityStatus.NotDelivered,
        _ => PhaseStatus(batch.Phase),
    };

    private static TransferActivityStatus PhaseStatus(string phase) => phase switch
    {
        "Delivered" => TransferActivityStatus.Delivered,
        "Cancelled" => TransferActivityStatus.Cancelled,
        "Declined" => TransferActivityStatus.Declined,
        "Recalled" => TransferActivityStatus.Withdrawn,
        "Expired" => TransferActivityStatus.Expired,
        "Revoked" => TransferActivityStatus.Revoked,
        "FailedTerminal" => TransferActivityStatus.Failed,
        "Paused" => TransferActivityStatus.NeedsAttention,
        _ => TransferActivityStatus.Waiting,
    };
}
