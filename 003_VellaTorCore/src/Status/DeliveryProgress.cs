namespace VellaTor.Core.Status;

/// <summary>One transfer's delivery progress as the tracker last saw it.</summary>
public sealed record DeliveryProgress
{
    public DeliveryPhase Phase { get; init; }
    public string FileName { get; init; } = string.Empty;
    public long FileSizeBytes { get; init; }
    public long BytesTransferred { get; init; }
    public int TotalChunks { get; init; }
    public int ChunksCompleted { get; init; }
    public long TransferRateBytesPerSec { get; init; }
    public DateTimeOffset? StartedAt { get; init; }
    public DateTimeOffset? CompletedAt { get; init; }
    public string? SourceDeviceName { get; init; }
    public string? TargetDeviceName { get; init; }
    public string? FailureReason { get; init; }

    /// <summary>0 to 100; an empty file counts as complete only once it is delivered.</summary>
    public double PercentComplete => FileSizeBytes > 0
        ? Math.Clamp(BytesTransferred * 100.0 / FileSizeBytes, 0, 100)
        : Phase == DeliveryPhase.Completed ? 100 : 0;

    /// <summary>Completed, failed, cancelled and expired transfers do not change again.</summary>
    public bool IsTerminal => Phase is DeliveryPhase.Completed or DeliveryPhase.Failed
        or DeliveryPhase.Cancelled or DeliveryPhase.Expired;

    /// <summary>Seconds left at the current rate, or null while no rate is known.</summary>
    public double? EstimatedRemainingSeconds => TransferRateBytesPerSec > 0 && FileSizeBytes > BytesTransferred
        ? (FileSizeBytes - BytesTransferred) / (double)TransferRateBytesPerSec
        : null;
}
