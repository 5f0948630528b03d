/*
 * Turns an incoming funnel event into a PostHog capture payload and posts it in the background
 * without awaiting the result. BuildPayload runs each free-text field through the static
 * sanitizers. These reject values that look like emails, paths, URLs or IP addresses and strip the
 * rest to a small ASCII set. BuildPayload then picks a distinct id from the device id, the
 * download id or a fresh random id. Queue checks that a token is set and reserves a slot in the
 * shared _inFlight counter. It then builds the payload synchronously and hands the POST to a pool
 * task that releases the slot when it finishes, recording outcomes in FunnelAnalyticsMetrics.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server;

/// <summary>
/// Forwards curated public-funnel facts into PostHog. Queueing is deliberately
/// fire-and-forget: analytics outage must never delay device ingest or return an
/// error to the caller.
/// </summary>
internal sealed class FunnelAnalyticsForwarder
{
    /// <summary>
    /// Ceiling on concurrent background POSTs; a Queue call that would push _inFlight past it is
    /// shed. It is also SanitizeToken's default length cap of 64 characters.
    /// </summary>
    private const int MaxInFlight = 64;

    private readonly string _token;
    private readonly string _host;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly HttpClient _http;
    /// <summary>
    /// Count of POSTs reserved but not yet finished; touched only through Interlocked because Queue
    /// and the background tasks run on different threads.
    /// </summary>
    private int _inFlight;

    internal FunnelAnalyticsForwarder(string token, string host, Microsoft.Extensions.Logging.ILogger logger, HttpClient? http = null)
    {
        _token = token.Trim();
        _host = host.Trim().TrimEnd('/');
        _logger = logger;
        // When no client is supplied, the 8-second timeout bounds how long one in-flight slot can
        // stay held.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
    }

    /// <summary>
    /// A missing token becomes an empty string, so the forwarder is still built but IsArmed is
    /// false and Queue does nothing.
    /// </summary>
    internal static FunnelAnalyticsForwarder FromEnvironment(Microsoft.Extensions.Logging.ILogger logger) =>
        new(
            Environment.GetEnvironmentVariable("VELLATOR_POSTHOG_TOKEN") ?? string.Empty,
            Environment.GetEnvironmentVariable("VELLATOR_POSTHOG_HOST") ?? "https://eu.i.posthog.com",
            logger);

    internal bool IsArmed => !string.IsNullOrWhiteSpace(_token);

    /// <summary>
    /// Traffic segmentation is separate from the direction-specific state field:
    /// a QA or internal send has state=uploader or state=downloader, so it cannot
    /// carry the product taxonomy's completed/receiver_consumed outcome values.
    /// </summary>
    internal static string ResolveTrafficType(string? trafficType, string? state)
    {
        // An explicit traffic type wins over the state, and "test" folds into "qa". Anything else,
        // including null, falls through to the state check, e.g. (null, "qa_test") gives "qa" and
        // (null, "uploader") gives "product".
        var explicitType = trafficType?.Trim().ToLowerInvariant();
        if (explicitType is "qa" or "test")
        {
            return "qa";
        }

        if (explicitType is "internal")
        {
            return "internal";
        }

        var trafficState = state?.Trim().ToLowerInvariant();
        return trafficState is "qa" or "qa_test"
            ? "qa"
            : trafficState == "internal_test" ? "internal" : "product";
    }

    internal static bool ContainsPiiOrPathOrIp(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var value = raw.Trim();
        // Rejects anything that could be an email, a filesystem or URL path, a scheme or port, a
        // query string, or a bare IP literal.
        return value.Contains('@')
               || value.Contains('\\')
               || value.Contains('/')
               || value.Contains(':')
               || value.Contains('?')
               || IPAddress.TryParse(value, out _);
    }

    internal static string? SanitizeToken(string? raw, int maxLength = MaxInFlight)
    {
        // Blank or rejected input returns null; otherwise only ASCII letters, digits, '-', '.',
        // '_' and '~' survive, truncated to maxLength.
        if (string.IsNullOrWhiteSpace(raw) || ContainsPiiOrPathOrIp(raw))
        {
            return null;
        }

        var value = raw.Trim();
        var allowed = new string(value.Where(c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '~').ToArray());
        if (allowed.Length == 0 || IPAddress.TryParse(allowed, out _))
        {
            return null;
        }

        return allowed.Length <= maxLength ? allowed : allowed[..maxLength];
    }

    internal static string? SanitizeAcquisitionValue(string? raw, int maxLength = 100)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var value = raw.Trim();
        // UTM parameters are acquisition labels, never search queries or device transfer facts.
        if (value.Contains('@')
            || value.Contains('\\')
            || value.Contains('=')
            || value.StartsWith('/')
            || value.StartsWith('~')
            || value.Length >= 2 && char.IsAsciiLetter(value[0]) && value[1] == ':'
            || LooksLikeIpAddress(value))
        {
            return null;
        }

        var sanitized = new string(value.Where(c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '~').ToArray());
        if (sanitized.Length == 0 || LooksLikeIpAddress(sanitized))
        {
            return null;
        }

        return sanitized.Length <= maxLength ? sanitized : sanitized[..maxLength];
    }

    private static bool LooksLikeIpAddress(string value)
    {
        // A bare TryParse accepts short forms such as "5" as IPv4. This helper therefore only
        // calls a value IPv4 when it has exactly three dots and parses, and calls a value with a
        // colon an address only when it parses as IPv6.
        if (value.IndexOf(':') != -1)
        {
            return IPAddress.TryParse(value, out var ipv6) && ipv6.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
        }

        return value.Count(c => c == '.') == 3 && IPAddress.TryParse(value, out _);
    }

    internal static string? SanitizeSiteHost(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Lowercased and stripped of a trailing dot, so "Example.COM." becomes "example.com". The
        // final check then admits only lowercase ASCII letters, digits, '-' and '.', so non-ASCII
        // hosts return null.
        var value = raw.Trim().ToLowerInvariant().TrimEnd('.');
        if (value.Length > 128 || value.Contains('@') || value.Contains('/') || value.Contains('\\') || value.Contains(':'))
        {
            return null;
        }

        if (IPAddress.TryParse(value, out _))
        {
            return null;
        }

        return value.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '.') ? value : null;
    }

    internal Dictionary<string, object?> BuildPayload(FunnelAnalyticsEvent value)
    {
        var isApp = string.Equals(value.Source, "app", StringComparison.Ordinal);
        var platform = NormalizePlatform(value.Platform);
        var deviceId = SanitizeToken(value.DeviceId);
        var distinctId = deviceId is null ? null : Prefix("dev_", deviceId);
        var downloadId = SanitizeToken(value.DownloadId);
        // Distinct id priority is device id, then download id, then a random id made per call.
        // E.g. no device id and download "abc" gives "dl_abc", and with neither every event gets a
        // new anonymous id. Prefix adds "dev_" or "dl_" only when missing.
        var distinct = distinctId
                       ?? (string.IsNullOrWhiteSpace(downloadId) ? $"anon-{platform}-{Guid.NewGuid():N}" : Prefix("dl_", downloadId));
        var rawEvent = SanitizeToken(value.Event) ?? "unknown";
        // All app events are sent as "funnel_step" with the raw name kept in the step property;
        // web events are renamed through MapWebEvent.
        var eventName = isApp ? "funnel_step" : MapWebEvent(rawEvent);
        // A literal "-" is kept as is, and any state that sanitizes to null also becomes "-".
        var state = value.State == "-" ? "-" : SanitizeToken(value.State) ?? "-";
        // client_source is "mobile" for app events on android or ios and "desktop" for other app
        // platforms, including the "web" fallback; every non-app event gets "web".
        var properties = new Dictionary<string, object?>
        {
            ["brand"] = "pelverel",
            ["$lib"] = "pelverel-server",
            ["source"] = "server",
            ["client_source"] = isApp ? (platform is "android" or "ios" ? "mobile" : "desktop") : "web",
            ["platform"] = platform,
            ["state"] = state,
            ["traffic_type"] = ResolveTrafficType(value.TrafficType, value.State),
            ["$process_person_profile"] = false,
        };

        if (isApp)
        {
            properties["step"] = rawEvent;
        }

        if (distinctId is not null)
        {
            properties["device_id"] = distinctId;
        }

        if (!string.IsNullOrWhiteSpace(downloadId))
        {
            properties["download_id"] = Prefix("dl_", downloadId);
        }

        // Page and acquisition fields go only on web events. Add skips any field whose sanitizer
        // returned null, so rejected values are omitted rather than sent empty.
        if (!isApp)
        {
            Add(properties, "landingPath", SanitizeLandingPath(value.LandingPath));
            Add(properties, "referrerClass", SanitizeToken(value.ReferrerClass));
            Add(properties, "locale", SanitizeToken(value.Locale, 16));
            Add(properties, "pageKey", SanitizeAcquisitionValue(value.PageKey));
            Add(properties, "contentCluster", SanitizeToken(value.ContentCluster));
            Add(properties, "utm_source", SanitizeAcquisitionValue(value.UtmSource));
            Add(properties, "utm_medium", SanitizeAcquisitionValue(value.UtmMedium));
            Add(properties, "utm_campaign", SanitizeAcquisitionValue(value.UtmCampaign));
            Add(properties, "utm_content", SanitizeAcquisitionValue(value.UtmContent));
            Add(properties, "utm_term", SanitizeAcquisitionValue(value.UtmTerm));
            Add(properties, "surface", SanitizeToken(value.Surface, 32));
            Add(properties, "site_host", SanitizeSiteHost(value.SiteHost));
        }

        return new Dictionary<string, object?>
        {
            ["api_key"] = _token,
            ["event"] = eventName,
            ["distinct_id"] = distinct,
            ["properties"] = properties,
        };
    }

    internal void Queue(FunnelAnalyticsEvent value)
    {
        if (!IsArmed)
        {
            return;
        }

        // Incrementing before checking makes reservation and limit test one atomic step, and on
        // overflow the slot is given back at once. E.g. with 64 in flight, the next call reads 65,
        // decrements back to 64 and is shed.
        if (Interlocked.Increment(ref _inFlight) > MaxInFlight)
        {
            Interlocked.Decrement(ref _inFlight);
            Interlocked.Increment(ref FunnelAnalyticsMetrics.Shed);
            _logger.LogWarning("[funnel] PostHog delivery shed — {Max} requests already in flight", MaxInFlight);
            Telemetry.CaptureNotice("PostHog funnel delivery shed because the in-flight ceiling was reached", "funnel",
                "funnel.posthog.shed");
            return;
        }

        Interlocked.Increment(ref FunnelAnalyticsMetrics.Accepted);
        // Built on the caller's thread before the task starts, so the task only serializes a
        // finished dictionary.
        var payload = BuildPayload(value);
        // The task is discarded rather than awaited, so the caller returns immediately. Failures
        // are caught inside and counted instead of surfacing.
        _ = Task.Run(async () =>
        {
            try
            {
                Interlocked.Increment(ref FunnelAnalyticsMetrics.DeliveryAttempts);
                var json = JsonSerializer.Serialize(payload);
                using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                using var response = await _http.PostAsync(_host + "/i/v0/e/", content).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    Interlocked.Increment(ref FunnelAnalyticsMetrics.Failed);
                    _logger.LogWarning("[funnel] PostHog delivery failed with HTTP {StatusCode}", (int)response.StatusCode);
                    return;
                }

                Interlocked.Increment(ref FunnelAnalyticsMetrics.Delivered);
                Interlocked.Exchange(ref FunnelAnalyticsMetrics.LastDeliveryTimestampSeconds, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            }
            catch (Exception exception)
            {
                Interlocked.Increment(ref FunnelAnalyticsMetrics.Failed);
                _logger.LogWarning(exception, "[funnel] PostHog delivery failed");
            }
            finally
            {
                // Runs after success, HTTP failure and exception alike, so every accepted event
                // frees its slot.
                Interlocked.Decrement(ref _inFlight);
            }
        });
    }

    internal static string? SanitizeLandingPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var value = path.Trim();
        // Only absolute paths of up to 160 characters pass, and they pass unaltered. A query, a
        // scheme or port, '@' or a backslash rejects the path rather than being stripped.
        if (!value.StartsWith('/') || value.Length > 160 || value.Contains('@') || value.Contains('?') || value.Contains('\\') || value.Contains(':'))
        {
            return null;
        }

        return value;
    }

    private static string Prefix(string prefix, string value) =>
        value.StartsWith(prefix, StringComparison.Ordinal) ? value : prefix + value;

    private static void Add(Dictionary<string, object?> properties, string name, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            properties[name] = value;
        }
    }

    /// <summary>
    /// Any unrecognised platform, including an empty one, maps to "web".
    /// </summary>
    private static string NormalizePlatform(string value) => value.Trim().ToLowerInvariant() switch
    {
        "windows" => "windows",
        "macos" or "osx" or "mac" => "macos",
        "linux" => "linux",
        "android" => "android",
        "ios" or "iphone" or "ipad" => "ios",
        _ => "web",
    };

    /// <summary>
    /// Unlisted event names pass through unchanged.
    /// </summary>
    private static string MapWebEvent(string value) => value switch
    {
        "site_landing_view" => "page_view",
        "join_page_view" => "join_page_opened",
        "receive_page_view" => "receive_page_opened",
        _ => value,
    };
}
