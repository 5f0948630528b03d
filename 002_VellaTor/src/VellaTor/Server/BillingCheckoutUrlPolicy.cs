namespace VellaTor.Server;

/// <summary>
/// Where a signed-in checkout sends the buyer: the product site's checkout page when payments are
/// live, the page named by VELLATOR_SANDBOX_CHECKOUT_BASE_URL in sandbox mode (so test checkouts
/// never land on the live page). With payments off there is no checkout page at all.
/// </summary>
internal static class BillingCheckoutUrlPolicy
{
    internal static readonly Uri LiveCheckoutBaseUrl = new("https://vellator.com/checkout");

    /// <exception cref="InvalidOperationException">Payments are off, or sandbox mode has no valid absolute http(s) checkout URL.</exception>
    internal static Uri Resolve(string? paymentsMode, string? sandboxCheckoutBaseUrl)
    {
        switch (PaymentsModeConfiguration.Normalize(paymentsMode))
        {
            case PaymentsModeConfiguration.Live:
                return LiveCheckoutBaseUrl;
            case PaymentsModeConfiguration.Sandbox:
                if (Uri.TryCreate(sandboxCheckoutBaseUrl?.Trim(), UriKind.Absolute, out var sandbox)
                    && (sandbox.Scheme == Uri.UriSchemeHttps || sandbox.Scheme == Uri.UriSchemeHttp))
                {
                    return sandbox;
                }
                throw new InvalidOperationException("Sandbox checkout needs VELLATOR_SANDBOX_CHECKOUT_BASE_URL set to an absolute http(s) URL.");
            default:
                throw new InvalidOperationException("Payments are off on this relay; there is no checkout page.");
        }
    }
}
