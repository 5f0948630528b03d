namespace VellaTor.Server;

/// <summary>
/// A held lease on one Paddle subscription: only its holder (the operation id) may change the
/// subscription until it is released or expires.
/// </summary>
internal sealed record PaddleSubscriptionOperationLease(
    string SubscriptionId,
    string OperationId,
    string Purpose,
    DateTimeOffset ExpiresAtUtc);
