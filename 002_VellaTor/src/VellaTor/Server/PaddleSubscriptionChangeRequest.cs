namespace VellaTor.Server;

/// <summary>
/// Body of a signed-in subscription change: the target plan ("pro", "team_10", ...) and billing
/// period ("monthly" or "annual"); a missing value is refused by the handler.
/// </summary>
internal sealed record PaddleSubscriptionChangeRequest(
    string? Plan = null,
    string? BillingPeriod = null);
