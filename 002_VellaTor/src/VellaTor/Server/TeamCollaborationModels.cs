namespace VellaTor.Server;

/// <summary>
/// Describes one collaboration member or reserved seat inside a team workspace.
/// </summary>
internal sealed record TeamWorkspaceMember(
    string UserId,
    string Email,
    string DisplayName,
    string Role,
    string Status,
    DateTimeOffset? ReservedAt,
    DateTimeOffset? JoinedAt);

/// <summary>
/// Represents one immutable audit-log event for team collaboration actions.
/// </summary>
internal sealed record TeamWorkspaceAuditEvent(
    string Id,
    string EventType,
    string? ActorUserId,
    string? TargetUserId,
    string DetailsJson,
    DateTimeOffset OccurredAt);
