namespace VellaTor.Server;

/// <summary>
/// The outcome of one processed Paddle webhook.
/// </summary>
/// <param name="EventId">The Paddle event identity.</param>
/// <param name="EventType">Paddle's event name, for example <c>subscription.activated</c>.</param>
/// <param name="Duplicate">Whether this exact event was already recorded by an earlier delivery.</param>
/// <param name="PreviousPlan">The entitlement plan before the event, when entitlements changed.</param>
/// <param name="CurrentPlan">The entitlement plan after the event, when entitlements changed.</param>
/// <param name="ActivationLatencySeconds">The activation latency in seconds, when known.</param>
internal sealed record PaddleWebhookProcessResult(
    string EventId,
    string EventType,
    bool Duplicate,
    string? PreviousPlan,
    string? CurrentPlan,
    double? ActivationLatencySeconds);

/// <summary>
/// The entitlement transition produced by one webhook.
/// </summary>
/// <param name="PreviousPlan">The plan before the event, when known.</param>
/// <param name="CurrentPlan">The plan after the event.</param>
internal sealed record PaddleEntitlementTransition(string? PreviousPlan, string CurrentPlan);
