/*
 * Forwards funnel events to PostHog's capture endpoint as fire-and-forget HTTP POSTs, and does so
 * only when a token is configured. Queue checks the token and caps concurrent deliveries at 64 by
 * counting in _inFlight. It builds the JSON body with BuildPayload, then posts on the thread pool
 * and records each outcome in FunnelAnalyticsMetrics. BuildPayload chooses a distinct id, renames
 * some web events, normalizes the platform and copies optional web attribution fields.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server;

internal sealed class FunnelAnalyticsForwarder
{
    private readonly string _token;
    private readonly string _host;
    private readonly ILogger _logger;
    private readonly HttpClient _http;
    private const int MaxInFlight = 64;
    /// <summary>
    /// Counts deliveries that were accepted and have not yet finished, whatever their outcome.
    /// </summary>
    private int _inFlight;

    internal FunnelAnalyticsForwarder(
        string token,
        string host,
        ILogger logger,
        HttpClient? http = null)
    {
        _token = token.Trim();
        // Trailing slashes are stripped so that appending "/i/v0/e/" never produces a double
        // slash.
        _host = host.Trim().TrimEnd('/');
        _logger = logger;
        // The default client times out after 8 seconds. A timeout throws, and the delivery is
        // counted as failed.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
    }

    /// <summary>
    /// A missing token becomes an empty string, which leaves IsArmed false and makes Queue a no-op.
    /// </summary>
    internal static FunnelAnalyticsForwarder FromEnvironment(ILogger logger) => new(
        Environment.GetEnvironmentVariable("VELLATOR_POSTHOG_TOKEN") ?? string.Empty,
        Environment.GetEnvironmentVariable("VELLATOR_POSTHOG_HOST") ?? "https://eu.i.posthog.com",
        logger);

    internal bool IsArmed => !string.IsNullOrWhiteSpace(_token);

    internal Dictionary<string, object?> BuildPayload(FunnelAnalyticsEvent value)
    {
        // Only the "app" source counts as desktop; every other source is treated as web.
        var isDesktop = string.Equals(value.Source, "app", StringComparison.Ordinal);
        var device = string.IsNullOrWhiteSpace(value.DeviceId)
            ? null : Prefix("dev_", value.DeviceId.Trim());
        // The device id is preferred, then the download id, then a fresh random id on each call.
        // For example, DeviceId "" with DownloadId "abc" gives "dl_abc".
        var distinctId = device ?? (string.IsNullOrWhiteSpace(value.DownloadId)
            ? $"anon-{value.Platform}-{Guid.NewGuid():N}" : Prefix("dl_", value.DownloadId.Trim()));
        // Every desktop event shares the name funnel_step, and its own name moves to the step
        // property.
        var name = isDesktop ? "funnel_step" : MapWebEvent(value.Event);
        var properties = new Dictionary<string, object?>
        {
            ["source"] = "server", ["client_source"] = isDesktop ? "desktop" : "web",
            ["platform"] = NormalizePlatform(value.Platform), ["state"] = value.State,
            ["traffic_type"] =
                string.Equals(value.State, "internal_test", StringComparison.OrdinalIgnoreCase) ? "internal" : "product",
            ["$process_person_profile"] = false
        };
        if (isDesktop) properties["step"] = value.Event;
        if (device is not null) properties["device_id"] = device;
        if (!string.IsNullOrWhiteSpace(value.DownloadId))
            properties["download_id"] = Prefix("dl_", value.DownloadId.Trim());
        if (!isDesktop)
        {
            Add(properties, "landingPath", value.LandingPath);
            Add(properties, "referrerClass", value.ReferrerClass);
            Add(properties, "locale", value.Locale);
            Add(properties, "pageKey", value.PageKey);
            Add(properties, "contentCluster", value.ContentCluster);
            Add(properties, "utm_source", value.UtmSource);
            Add(properties, "utm_medium", value.UtmMedium);
            Add(properties, "utm_campaign", value.UtmCampaign);
            Add(properties, "utm_content", value.UtmContent);
            Add(properties, "utm_term", value.UtmTerm);
        }
        return new Dictionary<string, object?>
        {
            ["api_key"] = _token, ["event"] = name, ["distinct_id"] = distinctId, ["properties"] = properties
        };
    }

    internal void Queue(FunnelAnalyticsEvent value)
    {
        if (!IsArmed) return;
        // Incrementing before the check means concurrent callers cannot both slip past the cap.
        // With 64 in flight, the 65th call reads 65, rolls back to 64 and is shed.
        if (Interlocked.Increment(ref _inFlight) > MaxInFlight)
        {
            Interlocked.Decrement(ref _inFlight);
            Interlocked.Increment(ref FunnelAnalyticsMetrics.Shed);
            _logger.LogWarning("[funnel] PostHog delivery shed — {Max} requests already in flight", MaxInFlight);
            Telemetry.CaptureNotice(
                "PostHog funnel delivery shed because the in-flight ceiling was reached", "funnel",
                new[] { "funnel.posthog.shed" });
            return;
        }
        Interlocked.Increment(ref FunnelAnalyticsMetrics.Accepted);
        // The payload, including any random anonymous id, is fixed before the background task
        // runs.
        var payload = BuildPayload(value);
        _ = Task.Run(async () =>
        {
            try
            {
                Interlocked.Increment(ref FunnelAnalyticsMetrics.DeliveryAttempts);
                using var body = new StringContent(
                    JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                using var response = await _http
                    .PostAsync(_host + "/i/v0/e/", body)
                    .ConfigureAwait(false);
                // A non-success status throws nothing, so it is counted here rather than in the
                // catch.
                if (!response.IsSuccessStatusCode)
                {
                    Interlocked.Increment(ref FunnelAnalyticsMetrics.Failed);
                    _logger.LogWarning("[funnel] PostHog delivery failed with HTTP {StatusCode}", (int)response.StatusCode);
                }
                else
                {
                    Interlocked.Increment(ref FunnelAnalyticsMetrics.Delivered);
                    Interlocked.Exchange(
                        ref FunnelAnalyticsMetrics.LastDeliveryTimestampSeconds,
                        DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                }
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref FunnelAnalyticsMetrics.Failed);
                _logger.LogWarning(ex, "[funnel] PostHog delivery failed");
            }
            finally
            {
                // The slot is released in finally, so failures and timeouts also free room under
                // the ceiling.
                Interlocked.Decrement(ref _inFlight);
            }
        });
    }

    /// <summary>
    /// Adds the prefix only when it is missing, so it can be applied repeatedly: "abc" becomes
    /// "dl_abc", and "dl_abc" stays unchanged.
    /// </summary>
    private static string Prefix(string prefix, string value) =>
        value.StartsWith(prefix, StringComparison.Ordinal) ? value : prefix + value;

    private static void Add(Dictionary<string, object?> properties, string name, string? value)
    {
        // Null, empty and whitespace-only values are left out of the properties.
        if (!string.IsNullOrWhiteSpace(value)) properties[name] = value;
    }

    /// <summary>
    /// Matching is case-insensitive after trimming, so "OSX" gives "macos". Anything unrecognized,
    /// including an empty value, becomes "web".
    /// </summary>
    private static string NormalizePlatform(string value) => value.Trim().ToLowerInvariant() switch
    {
        "windows" => "windows", "macos" or "osx" or "mac" => "macos", "linux" => "linux", "android" => "android",
        _ => "web"
    };

    /// <summary>
    /// Three page-view names are renamed; every other event name passes through unchanged.
    /// </summary>
    private static string MapWebEvent(string value) => value switch
    {
        "site_landing_view" => "page_view",
        "join_page_view" => "join_page_opened",
        "receive_page_view" => "receive_page_opened",
        _ => value
    };
}
