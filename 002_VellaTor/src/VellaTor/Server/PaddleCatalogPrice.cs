/*
 * Immutable record tying a catalog price to its plan, billing period and purpose.
 */
namespace VellaTor.Server;

internal sealed record PaddleCatalogPrice(string PriceId, string PlanId, string BillingPeriod, string Purpose = "subscription");
