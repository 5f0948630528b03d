using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Sentry;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Outcome of receiving one batch: a receipt when it succeeded, otherwise an error message.
/// </summary>
internal sealed record ManualTransferBatchReceiveV2Result(
    ReceivedBatchRecordV2? Receipt,
    string? Error)
{
    /// <summary>Another receive of this batch holds its lease; nothing was read or written.</summary>
    internal static ManualTransferBatchReceiveV2Result Unavailable { get; } = new(null, "batch_receiver_busy") { Outcome = "unavailable" };

    /// <summary>The account, relay or device changed under the receive; its work stopped.</summary>
    internal static ManualTransferBatchReceiveV2Result ContextChanged { get; } = new(null, "account_context_changed") { Outcome = "context_changed" };

    /// <summary>Items are still owed; a later poll resumes from the saved journal.</summary>
    internal static ManualTransferBatchReceiveV2Result RetryLater { get; } = new(null, "batch_receive_retry_later") { Outcome = "retry_later" };

    /// <summary>The journal the result speaks for (the same value as <see cref="Receipt"/>).</summary>
    internal ReceivedBatchRecordV2? Batch
    {
        get => Receipt;
        init => Receipt = value;
    }

    /// <summary>Why publication stopped, when it did: an exception type or "operation_cancelled".</summary>
    internal string? PublicationError { get; init; }

    /// <summary>delivered, already_received, partially_received, retry_later, unavailable, context_changed or failed.</summary>
    internal string Outcome { get; init; } = "delivered";

    /// <summary>The lowest slot index that failed, or 0 when none did.</summary>
    internal int FirstFailedIndex { get; init; }

    /// <summary>How many slots are not yet received.</summary>
    internal int RemainingCount { get; init; }

    internal OperationResultKind? Kind { get; init; }

    internal Exception? Exception { get; init; }

    internal static ManualTransferBatchReceiveV2Result Delivered(ReceivedBatchRecordV2 batch, int firstFailedIndex, int remaining) =>
        new(batch, null) { FirstFailedIndex = firstFailedIndex, RemainingCount = remaining };

    /// <summary>Every delivered slot already had materialized proof before this run.</summary>
    internal static ManualTransferBatchReceiveV2Result AlreadyReceived(ReceivedBatchRecordV2 batch) =>
        new(batch, null) { Outcome = "already_received" };

    /// <summary>Some items will never arrive (withdrawn, declined, expired or lost); the rest were kept.</summary>
    internal static ManualTransferBatchReceiveV2Result PartiallyReceived(ReceivedBatchRecordV2 batch, int firstFailedIndex, int remaining) =>
        new(batch, null) { Outcome = "partially_received", FirstFailedIndex = firstFailedIndex, RemainingCount = remaining };

    internal static ManualTransferBatchReceiveV2Result Failed(string error, OperationResultKind kind, Exception exception) =>
        new(null, error) { Outcome = "failed", Kind = kind, Exception = exception };
}
