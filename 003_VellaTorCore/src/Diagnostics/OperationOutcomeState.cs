using System.Text.Json.Serialization;

namespace VellaTor.Core.Diagnostics;

/// <summary>
/// Serialized by name, and because Unknown is 0, default(OperationOutcomeState) is Unknown.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum OperationOutcomeState
{
    /// <summary>Present for compatible rolling upgrades from clients that have no diagnostics state yet.</summary>
    Unknown = 0,
    /// <summary>Intent is durable and retryable; there is no proof that local handling completed yet.</summary>
    Pending = 1,
    Retrying = 2,
    /// <summary>A bounded local action is underway; not used as a long-lived substitute for heartbeat.</summary>
    InProgress = 3,
    /// <summary>The strongest success terminal; requires a latest verified event whose stage is Applied.</summary>
    Succeeded = 4,
    /// <summary>A new explicitly linked attempt succeeded; the prior failure remains in history.</summary>
    Recovered = 5,
    /// <summary>Expected non-fault outcome such as already-current content or a deliberate user/policy block.</summary>
    BlockedExpected = 6,
    /// <summary>Some tracked items succeeded and an item-level failure remains.</summary>
    Partial = 7,
    /// <summary>
    /// Failed, Cancelled and Expired are 8–10 here but 11–13 in OperationStage, so map between the
    /// two by name, not by number.
    /// </summary>
    Failed = 8,
    Cancelled = 9,
    Expired = 10,
    /// <summary>Terminal: the operation had nothing to do (for example already current).</summary>
    Skipped = 11,
    /// <summary>Terminal for this emission: the work was postponed to a later attempt.</summary>
    Deferred = 12,
    TimedOut = 13,
    /// <summary>Terminal: a peer or the relay refused the operation.</summary>
    Rejected = 14,
    /// <summary>No outcome could be established; distinct from Unknown, which means none was reported.</summary>
    Unresolved = 15,
    /// <summary>
    /// The relay's terminal block: ConfirmedComplete through CancelledAfterPublish stay one
    /// contiguous range, which the outcome store reads as terminal.
    /// </summary>
    ConfirmedComplete = 16,
    Aborted = 17,
    CancelledBeforePublish = 18,
    CancelledAfterPublish = 19,
    /// <summary>A completion reported after an abort; the two reports contradict each other.</summary>
    Conflict = 20,
    /// <summary>Terminal: the result was checked end to end (the outcome emitter's success).</summary>
    Verified = 21,
    /// <summary>Terminal: a cross-device sync check passed.</summary>
    Success = 22
}
