using System;
using System.Threading;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Raised when a batch-transfer cancellation raced ahead of a create request that was never
/// sent, so the caller can treat the batch as cancelled rather than failed.
/// </summary>
/// <param name="cause">The cancellation that lost the race.</param>
internal sealed class BatchCreateNotDispatchedException : OperationCanceledException
{
    /// <summary>
    /// Cause and token are kept so callers can see which cancellation won and treat it as an
    /// ordinary cancel.
    /// </summary>
    public BatchCreateNotDispatchedException(OperationCanceledException cause, CancellationToken ct)
        : base("Batch create was cancelled before producing a request.", cause, ct)
    {
    }
}
