using System.Text.Json.Serialization;

namespace VellaTor.Core.Diagnostics;

/// <summary>
/// Serialized by name, so renaming a member changes the JSON.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum OperationStage
{
    Intent = 0,
    RelayAccepted = 1,
    ReceiverStarted = 2,
    Verified = 3,
    /// <summary>A discovery/list API identified candidate content; it is debug, not actionable application work.</summary>
    Discovered = 4,
    Queued = 5,
    Started = 6,
    /// <summary>Use sparingly as a latest bounded activity fact; never ordinary per-byte/per-chunk diagnostics.</summary>
    Progress = 7,
    Committed = 8,
    /// <summary>
    /// OperationOutcomeState.Succeeded requires the latest verified event to be at this stage.
    /// </summary>
    Applied = 9,
    /// <summary>Optional stronger peer acknowledgement; not required by every operation.</summary>
    ReceiptAccepted = 10,
    Failed = 11,
    Cancelled = 12,
    Expired = 13,
    /// <summary>The operation finished; terminal.</summary>
    Completed = 14,
    TimedOut = 15,
    /// <summary>The result is being checked before it is reported.</summary>
    Verifying = 16,
    /// <summary>The operation is being abandoned.</summary>
    Aborting = 17
}
