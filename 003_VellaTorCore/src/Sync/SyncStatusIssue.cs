/*
 * Immutable record describing one sync status issue for an episode, compared by value; object
 * initializers must set Code and EpisodeId.
 */
namespace VellaTor.Core.Sync;

public sealed record SyncStatusIssue
{
    public required string Code { get; init; }
    public required string EpisodeId { get; init; }
    public string? AgentInstanceId { get; init; }
    public long ReportSequence { get; init; }
    public long AssignmentGeneration { get; init; }
    public DateTimeOffset? ObservedAtUtc { get; init; }
    public SyncStatusIssueScope Scope { get; init; }
    public int? Count { get; init; }
    /// <summary>
    /// An issue stays active unless its initializer sets this to false.
    /// </summary>
    public bool Active { get; init; } = true;

    public SyncStatusIssueReason? Reason { get; init; }
    public SyncRelayCapacity? RelayCapacity { get; init; }
}
