using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The server's answer to a checkout request: a created checkout carries the page to open.</summary>
public sealed record BillingCheckoutResult(BillingCheckoutOutcome Outcome, Uri? CheckoutUri = null);

/// <summary>
/// Asks the account's server for a hosted checkout (<c>POST /billing/checkout</c>) with the
/// caller's bearer client. The idempotency key lets a retried click reuse the checkout the first
/// click created.
/// </summary>
public sealed class BillingCheckoutClient
{
    private readonly string _apiBaseUrl;

    public BillingCheckoutClient(string rawServerUrl)
    {
        _apiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl((rawServerUrl ?? string.Empty).Trim().TrimEnd('/')).TrimEnd('/');
    }

    public async Task<BillingCheckoutResult> CreateAsync(
        HttpClient http, string plan, string period, string? moment, string? idempotencyKey,
        CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(_apiBaseUrl, UriKind.Absolute, out _))
            return new BillingCheckoutResult(BillingCheckoutOutcome.Unavailable);
        try
        {
            using var response = await http.PostAsJsonAsync(
                _apiBaseUrl + "/billing/checkout",
                new CheckoutBody(plan, period, "app", moment, "subscription", idempotencyKey),
                cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return new BillingCheckoutResult(BillingCheckoutOutcome.Unauthorized);
            if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                // Closed sales answer 503 with reasonCode sales_not_live; any other 503 is an outage.
                var problem = await ReadProblemAsync(response, cancellationToken).ConfigureAwait(false);
                return new BillingCheckoutResult(problem?.ReasonCode == "sales_not_live"
                    ? BillingCheckoutOutcome.NotLive
                    : BillingCheckoutOutcome.Unavailable);
            }
            if ((int)response.StatusCode >= 500)
                return new BillingCheckoutResult(BillingCheckoutOutcome.Unavailable);
            if (!response.IsSuccessStatusCode)
                return new BillingCheckoutResult(BillingCheckoutOutcome.Error);
            var created = await response.Content
                .ReadFromJsonAsync<CheckoutCreated>(cancellationToken: cancellationToken).ConfigureAwait(false);
            // Only an absolute https page is opened; anything else is a broken answer.
            return Uri.TryCreate(created?.CheckoutUrl, UriKind.Absolute, out var checkout)
                   && checkout.Scheme == Uri.UriSchemeHttps
                ? new BillingCheckoutResult(BillingCheckoutOutcome.Created, checkout)
                : new BillingCheckoutResult(BillingCheckoutOutcome.InvalidResponse);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return new BillingCheckoutResult(BillingCheckoutOutcome.InvalidResponse);
        }
        catch (Exception ex) when (ex is HttpRequestException
            || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return new BillingCheckoutResult(BillingCheckoutOutcome.Unavailable);
        }
    }

    private static async Task<ProblemBody?> ReadProblemAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<ProblemBody>(cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }

    private sealed record CheckoutBody(
        [property: JsonPropertyName("plan")] string Plan,
        [property: JsonPropertyName("billingPeriod")] string BillingPeriod,
        [property: JsonPropertyName("source")] string Source,
        [property: JsonPropertyName("upgradeMoment")] string? UpgradeMoment,
        [property: JsonPropertyName("purpose")] string Purpose,
        [property: JsonPropertyName("idempotencyKey")] string? IdempotencyKey);

    private sealed record CheckoutCreated(
        [property: JsonPropertyName("checkoutUrl")] string? CheckoutUrl);

    private sealed record ProblemBody(
        [property: JsonPropertyName("reasonCode")] string? ReasonCode);
}
