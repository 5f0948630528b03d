using VellaTor.Core.Queue;

namespace VellaTor.Core.Status;

/// <summary>
/// Maps TransferState and DeliveryPhase to the TimelineToken design language vocabulary.
/// </summary>
public static class TimelineTokenExtensions
{
    /// <summary>Convert to wire-format string.</summary>
    public static string ToWireString(this TimelineToken token) => token switch
    {
        TimelineToken.Done => "done",
        TimelineToken.Active => "active",
        TimelineToken.Pending => "pending",
        TimelineToken.Waiting => "waiting",
        TimelineToken.Failed => "failed",
        TimelineToken.Revoked => "revoked",
        _ => "pending"
    };

    /// <summary>Map from queue TransferState to design language token.</summary>
    public static TimelineToken ToTimelineToken(this TransferState state) => state switch
    {
        TransferState.Pending => TimelineToken.Pending,
        TransferState.Uploading => TimelineToken.Active,
        TransferState.Uploaded => TimelineToken.Waiting,
        TransferState.Downloading => TimelineToken.Active,
        TransferState.Delivered => TimelineToken.Done,
        TransferState.Acknowledged => TimelineToken.Done,
        TransferState.Failed => TimelineToken.Failed,
        TransferState.Cancelled => TimelineToken.Revoked,
        TransferState.Expired => TimelineToken.Revoked,
        _ => TimelineToken.Pending
    };

    /// <summary>Map from delivery phase to design language token.</summary>
    public static TimelineToken ToTimelineToken(this DeliveryPhase phase) => phase switch
    {
        DeliveryPhase.Queued => TimelineToken.Pending,
        DeliveryPhase.Preparing => TimelineToken.Active,
        DeliveryPhase.Uploading => TimelineToken.Active,
        DeliveryPhase.WaitingForRecipient => TimelineToken.Waiting,
        DeliveryPhase.Downloading => TimelineToken.Active,
        DeliveryPhase.Verifying => TimelineToken.Active,
        DeliveryPhase.Completed => TimelineToken.Done,
        DeliveryPhase.Failed => TimelineToken.Failed,
        DeliveryPhase.Cancelled => TimelineToken.Revoked,
        DeliveryPhase.Expired => TimelineToken.Revoked,
        _ => TimelineToken.Pending
    };
}
