/*
 * Outcomes of billing calls that create a checkout, change a plan or open the customer portal. A
 * plan change tells an applied change from a scheduled one, and Created is another name for
 * checkout Ok.
 */
namespace VellaTor.Launcher.Cross.Services;

public enum BillingCheckoutOutcome
{
    Ok,
    /// <summary>The checkout caller's name for Ok: a checkout was created.</summary>
    Created = Ok,
    Unauthorized,
    NotLive,
    Unavailable,
    InvalidResponse,
    Error,
}

public enum BillingPlanChangeOutcome
{
    Ready,
    Applied,
    Scheduled,
    Unauthorized,
    NoActiveSubscription,
    CapacityExceeded,
    Conflict,
    Unavailable,
    InvalidResponse,
}

public enum BillingPortalOutcome
{
    Ok,
    CustomerNotFound,
    Unauthorized,
    Unavailable,
    InvalidResponse,
    Error,
}
