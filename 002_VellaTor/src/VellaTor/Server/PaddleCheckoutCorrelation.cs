namespace VellaTor.Server;

/// <summary>
/// A checkout correlation read from server-owned state.
/// </summary>
/// <param name="CorrelationId">The opaque value identifying the checkout.</param>
/// <param name="PriceId">The Paddle price the checkout was opened for.</param>
/// <param name="PlanId">The plan that price maps to.</param>
/// <param name="BillingPeriod">The declared billing period.</param>
/// <param name="Environment">Paddle's environment the correlation was recorded for.</param>
/// <param name="ExpiresAt">When the correlation stops being accepted.</param>
/// <param name="Purpose">What completes from this checkout. Defaults to <c>subscription</c>.</param>
internal sealed record PaddleCheckoutCorrelationResult(
    string CorrelationId,
    string PriceId,
    string PlanId,
    string BillingPeriod,
    string Environment,
    DateTimeOffset ExpiresAt,
    string Purpose = "subscription",
    int IntentRevision = 1,
    string? IntentDigest = null,
    string? AggregateId = null,
    string Source = "app",
    string? UpgradeMoment = null);

/// <summary>
/// The expectation a checkout correlation is validated against.
/// </summary>
/// <param name="Environment">The expected environment.</param>
/// <param name="PlanId">The expected plan.</param>
/// <param name="BillingPeriod">The expected billing period.</param>
/// <param name="PriceId">The expected price identity.</param>
/// <param name="ExpiresAt">The validation instant.</param>
/// <param name="Purpose">The outcome the caller intends to act on. Defaults to <c>subscription</c>.</param>
internal sealed record PaddleCheckoutCorrelationValidation(
    string? Environment,
    string? PlanId,
    string? BillingPeriod,
    string? PriceId,
    DateTimeOffset ExpiresAt,
    string Purpose = "subscription",
    int IntentRevision = 1,
    string? IntentDigest = null,
    string? AggregateId = null);
