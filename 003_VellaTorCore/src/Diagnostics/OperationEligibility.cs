using System.Text.Json.Serialization;

namespace VellaTor.Core.Diagnostics;

/// <summary>
/// Serialized by member name, so renaming a member changes the JSON and stops older names from
/// being read.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum OperationEligibility
{
    /// <summary>Current bounded evidence did not contradict normal progress.</summary>
    Eligible = 0,
    Active = 1,
    /// <summary>The local policy or endpoint is paused while preserving durable work.</summary>
    Paused = 2,
    Offline = 3,
    /// <summary>A person must make a choice before this operation can continue.</summary>
    AwaitingUser = 4,
    /// <summary>Waiting for an asynchronous key/device/server authorization step, not live coordination.</summary>
    AwaitingKey = 5,
    /// <summary>A policy allows waiting until space/resources are corrected.</summary>
    ResourceWait = 6,
    /// <summary>Permanent local constraint, such as a disabled transfer area or symlink escape.</summary>
    Ineligible = 7,
    /// <summary>
    /// Unknown is 8, not 0, so default(OperationEligibility) is Eligible.
    /// </summary>
    Unknown = 8,
    /// <summary>No eligibility applies: the outcome does not belong to a resumable operation (a sync-check verdict).</summary>
    None = 9
}
