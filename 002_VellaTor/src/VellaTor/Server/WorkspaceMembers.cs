namespace VellaTor.Server;

/// <summary>
/// Capacity, Usage and Reserved are seat counts for the workspace's plan.
/// </summary>
internal sealed record TeamWorkspaceSummary(
    string WorkspaceId,
    string Name,
    string PlanId,
    string Status,
    string BillingOwnerUserId,
    int    Capacity,
    int    Usage,
    int    Reserved,
    bool   CanManageBilling);

/// <summary>
/// ReservedAt and JoinedAt stay null until that step has happened.
/// </summary>
internal sealed record TeamWorkspaceMember(
    string   UserId,
    string   Email,
    string?  DisplayName,
    string   Role,
    string   Status,
    DateTimeOffset? ReservedAt,
    DateTimeOffset? JoinedAt);
