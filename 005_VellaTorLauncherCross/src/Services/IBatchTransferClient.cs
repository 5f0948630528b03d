/*
 * The calls of a batch send, each taking the operation snapshot: an eligibility check that yields
 * limits, a lookup for recovery, create, per-item upload with byte progress, commit, recall and
 * cancel.
 */
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

internal interface IBatchTransferClient
{
    Task<BatchSendLimits> CheckEligibilityAsync(BatchSendOperationSnapshot operation, CancellationToken ct);
    Task<ManualBatchRecoveryLookup> LookupAsync(BatchSendOperationSnapshot operation, CancellationToken ct);
    Task<string> CreateAsync(BatchSendOperationSnapshot operation, CancellationToken ct);
    /// <summary>
    /// The progress reporter is nullable, so a caller may pass no byte reports.
    /// </summary>
    Task<string> UploadAsync(BatchSendOperationSnapshot operation, BatchSendItem item,
        IProgress<UploadByteProgress>? progress, CancellationToken ct);
    Task CommitAsync(BatchSendOperationSnapshot operation, CancellationToken ct);
    Task RecallAsync(BatchSendOperationSnapshot operation, CancellationToken ct);
    Task CancelAsync(BatchSendOperationSnapshot operation, CancellationToken ct);
}
