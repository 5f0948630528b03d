/*
 * Builds a catalog of Paddle price IDs from environment variables and answers which plan, billing
 * period and purpose a price ID stands for. FromEnvironment reads and trims the variables. Create
 * validates each price and files it under its ID. The Resolve methods look prices up by ID, by
 * plan and period, or for the gift. Derived properties combine the configured prices with fixed
 * capability gates and opt-in environment flags to decide which plans may be sold, and
 * IsPublicCheckoutCorrelationAvailable applies that decision to a checkout's plan, period, price
 * and purpose. PaddleCheckoutPolicy adds a separate rule for existing subscriptions.
 */
namespace VellaTor.Server;

internal sealed class PaddleCatalog
{
    /// <summary>
    /// Keyed by Paddle price ID with ordinal comparison, or empty when the environment is neither
    /// sandbox nor live; no member here changes it after construction.
    /// </summary>
    private readonly IReadOnlyDictionary<string, PaddleCatalogPrice> _prices;

    private PaddleCatalog(string environment, IReadOnlyDictionary<string, PaddleCatalogPrice> prices)
    { Environment = environment; _prices = prices; }

    internal string Environment { get; }
    /// <summary>
    /// True only when both Pro subscription prices exist; founder, team and gift prices do not
    /// count, and an empty catalog always gives false.
    /// </summary>
    internal bool IsConfigured => Resolve("pro", "monthly") is not null && Resolve("pro", "annual") is not null;
    internal bool IsGiftConfigured => ResolveGift() is not null;
    /// <summary>
    /// Needs all six team prices; AddPair already forces the monthly and annual price of one size
    /// to come together, but any missing size still makes this false.
    /// </summary>
    internal bool IsTeamConfigured =>
        Resolve("team_10", "monthly") is not null && Resolve("team_10", "annual") is not null && Resolve("team_20", "monthly") is not null && Resolve("team_20", "annual") is not null && Resolve("team_30", "monthly") is not null && Resolve("team_30", "annual") is not null;
    // Compiled-in capability gates, not runtime configuration.
    internal bool GiftCheckoutAvailable => false;
    /// <summary>
    /// With the gate above returning false this is always false, and by short-circuit the
    /// environment flag is never read.
    /// </summary>
    internal bool GiftSalesLive =>
        GiftCheckoutAvailable && IsGiftConfigured && IsExplicitlyEnabled("VELLATOR_GIFT_SALES_LIVE");
    internal bool ManagedTeamCheckoutAvailable => false;
    internal bool TeamSalesLive =>
        ManagedTeamCheckoutAvailable && IsTeamConfigured && IsExplicitlyEnabled("VELLATOR_TEAM_SALES_LIVE");
    // Runtime diagnostics expose only opaque configured IDs; plan/period
    // metadata remains server-side for signed checkout request construction.
    internal IReadOnlyCollection<string> PriceIds => _prices.Keys.ToArray();
    /// <summary>
    /// Founder lifetime counts here because Add defaults its purpose to subscription, while gift
    /// does not; with pro, team_10 and founder_lifetime configured the result is founder_lifetime,
    /// pro, team_10.
    /// </summary>
    internal IReadOnlyCollection<string> PlanIds => _prices.Values
        .Where(price => price.Purpose == "subscription")
        .Select(price => price.PlanId)
        .Distinct(StringComparer.Ordinal)
        .OrderBy(plan => plan, StringComparer.Ordinal)
        .ToArray();
    /// <summary>
    /// Team plans are dropped while TeamSalesLive is false, so the sample above leaves
    /// founder_lifetime and pro.
    /// </summary>
    internal IReadOnlyCollection<string> AvailableCheckoutPlanIds => PlanIds
        .Where(plan => !plan.StartsWith("team_", StringComparison.Ordinal) || TeamSalesLive)
        .ToArray();
    internal bool IsPublicCheckoutCorrelationAvailable(
        string planId,
        string billingPeriod,
        string priceId,
        string purpose)
    {
        // The tuple must match a stored price exactly before any sales rule is applied.
        if (!IsExactCheckoutCorrelationTuple(planId, billingPeriod, priceId, purpose)) return false;
        // Existing successful checkouts must remain correlatable even after a
        // sales flag closes, but new public payment sessions must fail closed.
        if (purpose == "gift") return GiftSalesLive;
        // Any purpose other than gift or subscription is refused.
        return purpose == "subscription" &&
            AvailableCheckoutPlanIds.Contains(planId, StringComparer.Ordinal);
    }
    internal bool IsExactCheckoutCorrelationTuple(
        string planId,
        string billingPeriod,
        string priceId,
        string purpose)
    {
        // A null or unknown price ID resolves to null and fails; all comparisons are ordinal, so
        // Pro does not equal pro.
        var price = Resolve(priceId);
        return price is not null &&
            string.Equals(price.PlanId, planId, StringComparison.Ordinal) &&
            string.Equals(price.BillingPeriod, billingPeriod, StringComparison.Ordinal) &&
            string.Equals(price.Purpose, purpose, StringComparison.Ordinal);
    }

    internal static PaddleCatalog FromEnvironment()
    {
        // An unset variable becomes the empty string, which Create treats like any unknown
        // environment.
        var environment = System.Environment
            .GetEnvironmentVariable("VELLATOR_PADDLE_ENVIRONMENT")
            ?.Trim()
            .ToLowerInvariant() ?? string.Empty;
        var monthlyPriceId = System.Environment
            .GetEnvironmentVariable("VELLATOR_PADDLE_PRO_MONTHLY_PRICE_ID")?.Trim();
        var annualPriceId = System.Environment
            .GetEnvironmentVariable("VELLATOR_PADDLE_PRO_ANNUAL_PRICE_ID")?.Trim();
        var founderLifetimePriceId = System.Environment
            .GetEnvironmentVariable("VELLATOR_PADDLE_FOUNDER_LIFETIME_PRICE_ID")?.Trim();
        var team10MonthlyPriceId = System.Environment.GetEnvironmentVariable("VELLATOR_PADDLE_TEAM_10_MONTHLY_PRICE_ID")?.Trim();
        var team10AnnualPriceId = System.Environment.GetEnvironmentVariable("VELLATOR_PADDLE_TEAM_10_ANNUAL_PRICE_ID")?.Trim();
        var team20MonthlyPriceId = System.Environment.GetEnvironmentVariable("VELLATOR_PADDLE_TEAM_20_MONTHLY_PRICE_ID")?.Trim();
        var team20AnnualPriceId = System.Environment.GetEnvironmentVariable("VELLATOR_PADDLE_TEAM_20_ANNUAL_PRICE_ID")?.Trim();
        var team30MonthlyPriceId = System.Environment.GetEnvironmentVariable("VELLATOR_PADDLE_TEAM_30_MONTHLY_PRICE_ID")?.Trim();
        var team30AnnualPriceId = System.Environment.GetEnvironmentVariable("VELLATOR_PADDLE_TEAM_30_ANNUAL_PRICE_ID")?.Trim();
        var giftProAnnualPriceId = System.Environment.GetEnvironmentVariable("VELLATOR_PADDLE_GIFT_PRO_ANNUAL_PRICE_ID")?.Trim();
        // Blank price variables reach Create as null or whitespace and are skipped there.
        return Create(environment, monthlyPriceId, annualPriceId, founderLifetimePriceId, team10MonthlyPriceId, team10AnnualPriceId, team20MonthlyPriceId, team20AnnualPriceId, team30MonthlyPriceId, team30AnnualPriceId, giftProAnnualPriceId);
    }

    internal static PaddleCatalog Create(
        string environment,
        string? monthlyPriceId,
        string? annualPriceId,
        string? founderLifetimePriceId = null,
        string? team10MonthlyPriceId = null,
        string? team10AnnualPriceId = null,
        string? team20MonthlyPriceId = null,
        string? team20AnnualPriceId = null,
        string? team30MonthlyPriceId = null,
        string? team30AnnualPriceId = null,
        string? giftProAnnualPriceId = null)
    {
        // An unknown environment yields an empty catalog without validating any price ID, so
        // malformed IDs only throw for sandbox or live; the comparison is exact, so direct callers
        // must pass lowercase.
        if (environment != "sandbox" && environment != "live")
            return new PaddleCatalog(environment, new Dictionary<string, PaddleCatalogPrice>());
        var prices = new Dictionary<string, PaddleCatalogPrice>(StringComparer.Ordinal);
        // Each step may throw: a half-configured pair, an ID without the pri_ prefix, or an ID
        // already used elsewhere in the catalog, since Dictionary.Add rejects duplicate keys.
        AddPair(prices, "Pro", "pro", monthlyPriceId, annualPriceId);
        // Founder lifetime has no pair and keeps the default subscription purpose with a one_time
        // period.
        Add(prices, founderLifetimePriceId, "founder_lifetime", "one_time");
        AddPair(prices, "Team 10", "team_10", team10MonthlyPriceId, team10AnnualPriceId);
        AddPair(prices, "Team 20", "team_20", team20MonthlyPriceId, team20AnnualPriceId);
        AddPair(prices, "Team 30", "team_30", team30MonthlyPriceId, team30AnnualPriceId);
        // Gift is intentionally separate from the selectable subscription
        // catalog.
        Add(prices, giftProAnnualPriceId, "gift_pro", "one_time", "gift");
        return new PaddleCatalog(environment, prices);
    }
    internal PaddleCatalogPrice? Resolve(string? priceId)
        => priceId is not null && _prices.TryGetValue(priceId, out var price) ? price : null;
    /// <summary>
    /// Only subscription-purpose prices match, so the gift price never comes back here; it is a
    /// linear scan that returns null when the plan has no price for that period.
    /// </summary>
    internal PaddleCatalogPrice? Resolve(string planId, string billingPeriod) =>
        _prices.Values.FirstOrDefault(price => string.Equals(price.PlanId, planId, StringComparison.Ordinal)
            && string.Equals(price.Purpose, "subscription", StringComparison.Ordinal)
            && string.Equals(price.BillingPeriod, billingPeriod, StringComparison.Ordinal));
    /// <summary>
    /// Matches only the entry Create adds from the gift price variable.
    /// </summary>
    internal PaddleCatalogPrice? ResolveGift() => _prices.Values.FirstOrDefault(price =>
        price.Purpose == "gift" && price.PlanId == "gift_pro" && price.BillingPeriod == "one_time");

    private static void AddPair(
        IDictionary<string, PaddleCatalogPrice> prices,
        string displayName,
        string planId,
        string? monthlyPriceId,
        string? annualPriceId)
    {
        // Throws when exactly one of the two is blank; both blank adds nothing and leaves the plan
        // unconfigured.
        if (string.IsNullOrWhiteSpace(monthlyPriceId) != string.IsNullOrWhiteSpace(annualPriceId))
            throw new InvalidOperationException($"Both Paddle {displayName} price IDs must be configured together.");
        Add(prices, monthlyPriceId, planId, "monthly"); Add(prices, annualPriceId, planId, "annual");
    }

    private static void Add(IDictionary<string, PaddleCatalogPrice> prices, string? priceId, string planId, string billingPeriod, string purpose = "subscription")
    {
        if (string.IsNullOrWhiteSpace(priceId)) return;
        // The prefix check is case-sensitive, and the message names the billing period, such as
        // monthly, not the plan.
        if (!priceId.StartsWith("pri_", StringComparison.Ordinal))
            throw new InvalidOperationException($"Paddle {billingPeriod} price must be a Paddle price ID.");
        prices.Add(priceId, new PaddleCatalogPrice(priceId, planId, billingPeriod, purpose));
    }

    /// <summary>
    /// Read on every evaluation, so a changed flag takes effect without rebuilding the catalog;
    /// after trimming and lowercasing only 1, true, yes or on enable it, so TRUE counts but enabled
    /// does not.
    /// </summary>
    private static bool IsExplicitlyEnabled(string name)
    {
        var value = System.Environment.GetEnvironmentVariable(name);
        return !string.IsNullOrWhiteSpace(value) &&
            value.Trim().ToLowerInvariant() is "1" or "true" or "yes" or "on";
    }
}

internal static class PaddleCheckoutPolicy
{
    /// <summary>
    /// True only for an existing subscription outside sandbox mode; the match is ordinal, so live
    /// with an active subscription gives true, sandbox gives false, and Sandbox gives true.
    /// </summary>
    internal static bool RequiresSubscriptionChange(string paymentsMode, bool hasActiveSubscription) =>
        hasActiveSubscription && !string.Equals(paymentsMode, "sandbox", StringComparison.Ordinal);
}
