/*
 * Immutable records for purchase conversion, active subscription and entitlement state; a snapshot
 * holds a user's entitlement sources and, separately, queued gifts.
 */
namespace VellaTor.Server;

internal sealed record PaddlePurchaseConversionStatus(
    string Environment,
    bool Completed,
    string? TransactionId,
    decimal? Value,
    string? Currency);

internal sealed record PaddleActiveSubscription(
    string SubscriptionId,
    string PlanId,
    string BillingPeriod,
    string Status,
    string? PeriodEndsAt,
    string? ScheduledAction,
    string? CustomerId);

/// <summary>
/// QueuePosition defaults to null, so sources built without it carry no position.
/// </summary>
internal sealed record PaddleEntitlementSource(
    string Kind,
    string PlanId,
    string? ReferenceId,
    string Status,
    DateTimeOffset? StartsAt,
    DateTimeOffset? EndsAt,
    int? QueuePosition = null);

/// <summary>
/// Record equality compares the two lists with their own Equals, which for ordinary lists means by
/// reference.
/// </summary>
internal sealed record PaddleEntitlementSnapshot(
    string UserId,
    string EffectivePlan,
    string PersonalPlan,
    IReadOnlyList<PaddleEntitlementSource> Sources,
    IReadOnlyList<PaddleEntitlementSource> QueuedGifts);
