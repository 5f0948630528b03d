/*
 * Record of one stored subscription plan change: target plan, period, price, effective time,
 * attempts, optional lease.
 */
namespace VellaTor.Server;
internal sealed record ScheduledPaddlePlanChange(
    string Id,
    string UserId,
    string SubscriptionId,
    string SourcePlanId,
    string TargetPlanId,
    string TargetBillingPeriod,
    string TargetPriceId,
    DateTimeOffset EffectiveAt,
    int AttemptCount,
    string? LeaseToken = null);
