namespace VellaTor.Server;

/// <summary>
/// Body of a checkout started from the site: the buyer proves the e-mail address with a
/// sign-in code instead of a session. Source falls back to "site".
/// </summary>
internal sealed record PaddleEmailCheckoutRequest(
    string? Email,
    string? Code,
    string? Plan = null,
    string? BillingPeriod = null,
    string? Source = null,
    string? UpgradeMoment = null,
    string? Purpose = null,
    string? IdempotencyKey = null,
    int? IntentRevision = null,
    string? IntentDigest = null,
    string? AggregateId = null);
