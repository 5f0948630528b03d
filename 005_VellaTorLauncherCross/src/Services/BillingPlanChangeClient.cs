using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Changes the paid plan of the signed-in account through its server: <see cref="PreviewAsync"/>
/// asks what the change would do (now, or deferred to the period end) without changing anything,
/// <see cref="ApplyAsync"/> makes it (<c>POST /billing/subscription/change</c>). Every outcome is
/// the server's; nothing is derived locally.
/// </summary>
public sealed class BillingPlanChangeClient
{
    private readonly string _apiBaseUrl;

    public BillingPlanChangeClient(string rawServerUrl)
    {
        _apiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl((rawServerUrl ?? string.Empty).Trim().TrimEnd('/')).TrimEnd('/');
    }

    public Task<BillingPlanChangePreviewResult> PreviewAsync(
        HttpClient http, string plan, string period, CancellationToken cancellationToken = default)
        => SendAsync(http, "/billing/subscription/change/preview", plan, period, cancellationToken);

    public Task<BillingPlanChangePreviewResult> ApplyAsync(
        HttpClient http, string plan, string period, CancellationToken cancellationToken = default)
        => SendAsync(http, "/billing/subscription/change", plan, period, cancellationToken);

    private async Task<BillingPlanChangePreviewResult> SendAsync(
        HttpClient http, string route, string plan, string period, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(_apiBaseUrl, UriKind.Absolute, out _))
            return new BillingPlanChangePreviewResult(BillingPlanChangeOutcome.Unavailable);
        try
        {
            using var response = await http.PostAsJsonAsync(
                _apiBaseUrl + route, new ChangeBody(plan, period), cancellationToken).ConfigureAwait(false);
            var body = await ReadBodyAsync(response, cancellationToken).ConfigureAwait(false);
            switch (response.StatusCode)
            {
                case HttpStatusCode.Unauthorized:
                    return new BillingPlanChangePreviewResult(BillingPlanChangeOutcome.Unauthorized);
                case HttpStatusCode.NotFound when body?.Error == "active_subscription_not_found":
                    return new BillingPlanChangePreviewResult(BillingPlanChangeOutcome.NoActiveSubscription);
                case HttpStatusCode.Conflict:
                    return new BillingPlanChangePreviewResult(body?.Error == "team_capacity_exceeded"
                        ? BillingPlanChangeOutcome.CapacityExceeded
                        : BillingPlanChangeOutcome.Conflict);
            }
            if (!response.IsSuccessStatusCode)
                return new BillingPlanChangePreviewResult(BillingPlanChangeOutcome.Unavailable);
            if (body is null)
                return new BillingPlanChangePreviewResult(BillingPlanChangeOutcome.InvalidResponse);
            // A deferred change (a downgrade at the period end) names the date it takes effect.
            DateTimeOffset? effectiveAt = DateTimeOffset.TryParse(
                body.EffectiveAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
                ? at
                : null;
            var deferred = body.Status == "downgrade_scheduled" || body.Deferred == true;
            // A previewed change reports Applied (it may go ahead); an applied deferred change is Scheduled.
            var outcome = deferred && route.EndsWith("/change", StringComparison.Ordinal)
                ? BillingPlanChangeOutcome.Scheduled
                : BillingPlanChangeOutcome.Applied;
            return new BillingPlanChangePreviewResult(outcome, deferred, effectiveAt);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return new BillingPlanChangePreviewResult(BillingPlanChangeOutcome.InvalidResponse);
        }
        catch (Exception ex) when (ex is HttpRequestException
            || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return new BillingPlanChangePreviewResult(BillingPlanChangeOutcome.Unavailable);
        }
    }

    private static async Task<ChangeAnswer?> ReadBodyAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(text))
            return null;
        try
        {
            return JsonSerializer.Deserialize<ChangeAnswer>(text);
        }
        catch (JsonException) when (!response.IsSuccessStatusCode)
        {
            // A refusal body that is not JSON still carries its status code.
            return null;
        }
    }

    private sealed record ChangeBody(
        [property: JsonPropertyName("plan")] string Plan,
        [property: JsonPropertyName("billingPeriod")] string BillingPeriod);

    private sealed record ChangeAnswer(
        [property: JsonPropertyName("status")] string? Status,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("deferred")] bool? Deferred,
        [property: JsonPropertyName("effectiveAt")] string? EffectiveAt);
}
