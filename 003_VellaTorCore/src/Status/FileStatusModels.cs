/*
 * Delivery phases and timeline tokens for file status, each numbered from zero in declaration
 * order.
 */
namespace VellaTor.Core.Status;

public enum DeliveryPhase
{
    Queued,
    Preparing,
    Uploading,
    WaitingForRecipient,
    Downloading,
    Verifying,
    Completed,
    Failed,
    Cancelled,
    Expired,
}

public enum TimelineToken
{
    Done,
    Active,
    Pending,
    Waiting,
    Failed,
    Revoked,
}
