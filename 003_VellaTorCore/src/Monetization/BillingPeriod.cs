namespace VellaTor.Core.Monetization;

/// <summary>
/// Wire vocabulary for a plan's billing period. These strings are stored on plan
/// records and sent by client code, so they must stay stable across releases; this
/// is the single source of truth rather than scattering bare literals through the
/// relay and local store.
/// </summary>
public static class BillingPeriod
{
    /// <summary>
    /// All values are lowercase. Stored plan records hold these exact strings, so never change
    /// their spelling or casing.
    /// </summary>
    public const string Monthly = "monthly";
    public const string Yearly = "yearly";
    public const string Lifetime = "lifetime";
}
