/*
 * Holds one snapshot of the account's plan, billing mode, limits, usage, storage figures and
 * optional subscription, and derives from it the flags that decide which plan changes may be
 * offered. CanSelectPlan is built from CanCheckout and IsCurrentPlanTarget, and the founder
 * lifetime offer needs a free plan with no subscription, offers remaining and the plan listed for
 * checkout.
 */
using VellaTor.Core.Quota;

namespace VellaTor.Launcher.Cross;

internal sealed record PlanState(
    string Plan,
    bool SalesLive,
    string PaymentsMode,
    IReadOnlyList<string> AvailablePlans,
    int FounderLifetimeRemaining,
    PlanLimits Limits,
    PlanUsage Usage,
    long EffectiveQuotaBytes,
    long UsedBytes,
    long AvailableBytes,
    PlanSubscriptionState? Subscription = null)
{
    public bool IsSandbox => string.Equals(PaymentsMode, "sandbox", StringComparison.Ordinal);
    public bool CheckoutLive => SalesLive;
    public bool IsPaid => Plan is "pro" or "founder_lifetime" or "team_10" or "team_20" or "team_30";
    /// <summary>
    /// A negative usage or limit, such as PlanUsage's default of -1 collaborators, makes this
    /// false, so an unknown count never reports capacity as reached.
    /// </summary>
    public bool IsAtCollaboratorCapacity =>
        Usage.ActiveCollaborators >= 0
        && Limits.ActiveCollaborators >= 0
        && Usage.ActiveCollaborators >= Limits.ActiveCollaborators;

    /// <summary>
    /// Upgrade ladder for more collaborators: founder_lifetime moves up like pro, while team_30 or
    /// any unknown plan has no next step.
    /// </summary>
    public string? NextCollaboratorPlan => Plan switch
    {
        "free" => "pro",
        "pro" or "founder_lifetime" => "team_10",
        "team_10" => "team_20",
        "team_20" => "team_30",
        _ => null,
    };

    public bool CanCheckout(string plan)
    {
        return SalesLive && AvailablePlans.Contains(plan, StringComparer.Ordinal);
    }

    public bool IsCurrentPlanTarget(string plan)
    {
        // Asking for "pro" also matches founder_lifetime holders, so they are treated as already
        // on pro.
        return plan == "pro"
            ? Plan is "pro" or "founder_lifetime"
            : string.Equals(Plan, plan, StringComparison.Ordinal);
    }

    public bool CanSelectPlan(string plan)
    {
        // Outside sandbox the current plan can't be picked again: Plan "pro" with target "pro"
        // gives false when live, but true in sandbox.
        return CanCheckout(plan) && (IsSandbox || !IsCurrentPlanTarget(plan));
    }

    /// <summary>
    /// An existing subscription blocks a new checkout unless payments run in sandbox.
    /// </summary>
    public bool ShouldCreateCheckout => IsSandbox || Subscription is null;

    public bool HasPlan(string plan)
    {
        return AvailablePlans.Contains(plan, StringComparer.Ordinal);
    }

    public bool FounderOfferAvailable => FounderLifetimeRemaining > 0;
    public bool CanCheckoutFounderLifetime => Plan == "free"
                                             && Subscription is null
                                             && FounderOfferAvailable
                                             && CanCheckout("founder_lifetime");
}

internal sealed record PlanUsage(
    int Devices,
    int ActiveShareLinks,
    int ActiveCollaborators = -1);

internal sealed record PlanSubscriptionState(
    string Status,
    string? ScheduledAction,
    DateTimeOffset? PeriodEndsAt);
