using VellaTor.Core.Quota;

namespace VellaTor.Server;

/// <summary>
/// Rules for changing a subscription's plan: how many participants (the owner and the active
/// collaborators) a plan holds, and which changes are downgrades that wait for the period end.
/// </summary>
internal static class PaddleSubscriptionChangePolicy
{
    /// <summary>The participants the plan holds; a plan without a collaborator limit holds any number.</summary>
    internal static int ParticipantCapacity(string? planId)
    {
        var collaborators = PlanEntitlements.Limits(planId).ActiveCollaborators;
        return collaborators < 0 ? int.MaxValue : collaborators;
    }

    /// <summary>
    /// True when the target plan ranks below the current one on the plan ladder, or when the plan
    /// stays and the billing period goes from annual to monthly.
    /// </summary>
    internal static bool IsDowngrade(string? currentPlanId, string? currentBillingPeriod, string? targetPlanId, string? targetBillingPeriod)
    {
        var currentRank = Rank(currentPlanId);
        var targetRank = Rank(targetPlanId);
        if (targetRank != currentRank)
            return targetRank < currentRank;
        return IsAnnual(currentBillingPeriod) && !IsAnnual(targetBillingPeriod);
    }

    private static int Rank(string? planId) => PlanEntitlements.Normalize(planId) switch
    {
        PlanEntitlements.Team30 => 5,
        PlanEntitlements.Team20 => 4,
        PlanEntitlements.Team10 => 3,
        PlanEntitlements.Pro or PlanEntitlements.FounderLifetime => 2,
        _ => 1,
    };

    private static bool IsAnnual(string? billingPeriod) =>
        billingPeriod?.Trim().ToLowerInvariant() is "annual" or "yearly" or "year";
}
