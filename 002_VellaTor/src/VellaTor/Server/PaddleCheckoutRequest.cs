namespace VellaTor.Server;

/// <summary>
/// Body of a signed-in checkout request. Plan, BillingPeriod, Purpose and Source fall back to
/// "pro", "annual", "subscription" and "app" when left out; IntentRevision falls back to 1.
/// </summary>
internal sealed record PaddleCheckoutRequest(
    string? Plan = null,
    string? BillingPeriod = null,
    string? Source = null,
    string? UpgradeMoment = null,
    string? Purpose = null,
    string? IdempotencyKey = null,
    int? IntentRevision = null,
    string? IntentDigest = null,
    string? AggregateId = null);
