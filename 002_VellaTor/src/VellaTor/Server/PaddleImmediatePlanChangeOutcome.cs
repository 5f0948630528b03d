/*
 * Results of an immediate Paddle plan change, covering success, recovery, pending confirmation and
 * owner mismatches.
 */
namespace VellaTor.Server;

internal enum PaddleImmediatePlanChangeOutcome
{
    Applied,
    Recovered,
    PendingProviderConfirmation,
    ProviderOwnerMismatch,
    Failed,
    AlreadyApplied,
    RequiresSubscriptionRefresh,
    SubscriptionOwnerMismatch
}
