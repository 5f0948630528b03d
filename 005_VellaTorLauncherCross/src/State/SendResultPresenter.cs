
/*
 * Status values for a send result, plus the observation kinds reported for a send.
 */
namespace VellaTor.Launcher.Cross.State;

public enum SendResultStatus
{
    Uploading,
    Publishing,
    Reconciling,
    WaitingForDevice,
    WaitingForAccept,
    LinkReady,
    Delivered,
    Applied,
    Copied,
    Accepted,
    Declined,
    Recalled,
    Expired,
    Revoked,
    FailedRetryable,
    FailedTerminal,
    OutcomeUnknown,
    AuthenticationRequired,
    Cancelled,
    Completed,
    ConflictPending,
    Failed,
    PairingRequired,
    TransferHistoryAccepted,
}

/// <summary>
/// The observation kinds list the same first seventeen members in the same order as
/// SendResultStatus. So the numbers match, for example Revoked is 13 in both and RetryableFailure
/// and FailedRetryable are both 14.
/// </summary>
public enum SendObservationKind

{
    Uploading,
    Publishing,
    Reconciling,
    WaitingForDevice,
    WaitingForAccept,
    LinkReady,
    Delivered,
    Applied,
    Copied,
    Accepted,
    Declined,
    Recalled,
    Expired,
    Revoked,
    RetryableFailure,
    TerminalFailure,
    OutcomeUnknown,
}
