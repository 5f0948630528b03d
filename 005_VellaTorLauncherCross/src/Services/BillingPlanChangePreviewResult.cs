namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The server's preview of a plan change, as the server reports it: the outcome (Applied when the
/// preview succeeded), whether the change is deferred to the end of the current period, and the date
/// it takes effect when deferred. Nothing here is derived locally.
/// </summary>
public sealed record BillingPlanChangePreviewResult(
    BillingPlanChangeOutcome Outcome,
    bool Deferred = false,
    DateTimeOffset? EffectiveAt = null);
