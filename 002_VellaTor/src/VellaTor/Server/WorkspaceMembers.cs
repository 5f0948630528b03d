/*
 * Defines the summary of a team workspace's plan, seat counts and billing rights.
 */
namespace VellaTor.Server;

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
