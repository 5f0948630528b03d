using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Channels;

namespace VellaTor.Core.Diagnostics;

/// <summary>
/// Product events (first launch, plan choices, upgrade moments). Nothing is sent unless an
/// analytics endpoint is configured (<see cref="EndpointVariable"/>) and the user's consent is on;
/// every event is still written to <see cref="LocalDiagSink"/>. Events carry the device, account
/// and plan set by <see cref="Configure"/>, never file names or contents.
/// </summary>
public static class ProductAnalytics
{
    /// <summary>Capture endpoint (PostHog-style JSON <c>/capture/</c>); without it nothing leaves the machine.</summary>
    public const string EndpointVariable = "VELLATOR_ANALYTICS_URL";
    public const string KeyVariable = "VELLATOR_ANALYTICS_KEY";

    private static readonly TimeSpan DefaultDeduplicationInterval = TimeSpan.FromHours(24);
    private const int QueueCapacity = 256;
    private const int MaxRememberedKeys = 1024;

    private static readonly object Gate = new();
    private static readonly Dictionary<string, DateTimeOffset?> Deduplicated = new(StringComparer.Ordinal);
    private static readonly string AnonymousId = Guid.NewGuid().ToString("N");

    private static string _role = "process";
    private static volatile bool _enabled;
    private static Uri? _endpoint;
    private static string? _apiKey;
    private static string? _deviceId;
    private static string? _userId;
    private static string? _plan;
    private static Channel<AnalyticsEvent>? _queue;
    private static long _sent;
    private static long _dropped;

    /// <summary>Receives one line per event for the local diagnostics log.</summary>
    public static Action<string>? LocalDiagSink { get; set; }

    /// <summary>Reads the endpoint configuration for <paramref name="role"/> and applies the consent.</summary>
    public static void Init(string role, bool enabled)
    {
        var configured = Environment.GetEnvironmentVariable(EndpointVariable);
        lock (Gate)
        {
            _role = string.IsNullOrWhiteSpace(role) ? "process" : role.Trim();
            _endpoint = Uri.TryCreate(configured?.Trim(), UriKind.Absolute, out var endpoint)
                        && (endpoint.Scheme == Uri.UriSchemeHttps || endpoint.Scheme == Uri.UriSchemeHttp)
                ? endpoint
                : null;
            _apiKey = Environment.GetEnvironmentVariable(KeyVariable)?.Trim();
            _enabled = enabled;
            if (_endpoint is not null && _queue is null)
            {
                var queue = Channel.CreateBounded<AnalyticsEvent>(new BoundedChannelOptions(QueueCapacity)
                {
                    FullMode = BoundedChannelFullMode.DropWrite,
                    SingleReader = true,
                });
                _queue = queue;
                _ = Task.Run(() => PumpAsync(queue.Reader));
            }
        }
        WriteLocal("[analytics] " + StatusSummary());
    }

    /// <summary>Applies a consent change; events captured while off are dropped.</summary>
    public static void SetEnabled(bool enabled)
    {
        if (_enabled == enabled) return;
        _enabled = enabled;
        WriteLocal("[analytics] consent " + (enabled ? "on" : "off"));
    }

    /// <summary>Sets who the following events belong to.</summary>
    public static void Configure(string? deviceId, string? userId, string? plan)
    {
        lock (Gate)
        {
            _deviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId.Trim();
            _userId = string.IsNullOrWhiteSpace(userId) ? null : userId.Trim();
            _plan = string.IsNullOrWhiteSpace(plan) ? null : plan.Trim();
        }
    }

    /// <summary>One line describing the analytics state, for startup logs.</summary>
    public static string StatusSummary()
    {
        lock (Gate)
            return $"role={_role} endpoint={(_endpoint is null ? "none" : _endpoint.Host)} consent={(_enabled ? "on" : "off")} " +
                   $"sent={Interlocked.Read(ref _sent)} dropped={Interlocked.Read(ref _dropped)}";
    }

    /// <summary>Records <paramref name="eventName"/> with optional properties.</summary>
    public static void Capture(string eventName, IReadOnlyDictionary<string, object?>? properties = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventName);
        WriteLocal($"[analytics] {eventName}{Describe(properties)}");
        if (!_enabled) return;

        Channel<AnalyticsEvent>? queue;
        AnalyticsEvent item;
        lock (Gate)
        {
            queue = _queue;
            if (queue is null) return;
            var merged = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["role"] = _role,
                ["app_version"] = ClientVersionInfo.Version,
                ["platform"] = ClientVersionInfo.Platform,
            };
            if (_deviceId is not null) merged["device_id"] = _deviceId;
            if (_plan is not null) merged["plan"] = _plan;
            if (properties is not null)
                foreach (var (key, value) in properties) merged[key] = value;
            item = new AnalyticsEvent(eventName, _userId ?? _deviceId ?? AnonymousId, merged, DateTimeOffset.UtcNow);
        }
        if (!queue.Writer.TryWrite(item)) Interlocked.Increment(ref _dropped);
    }

    /// <summary>Records the event at most once per <paramref name="key"/> within a day.</summary>
    public static void CaptureDeduplicated(string eventName, string key, IReadOnlyDictionary<string, object?>? properties) =>
        CaptureDeduplicated(eventName, key, properties, DefaultDeduplicationInterval);

    /// <summary>
    /// Records the event at most once per <paramref name="key"/> within
    /// <paramref name="deduplicationInterval"/>; null means once for the life of the process.
    /// </summary>
    public static void CaptureDeduplicated(
        string eventName,
        string key,
        IReadOnlyDictionary<string, object?>? properties,
        TimeSpan? deduplicationInterval)
    {
        var now = DateTimeOffset.UtcNow;
        var dedupKey = eventName + "\u001f" + key;
        lock (Gate)
        {
            if (Deduplicated.TryGetValue(dedupKey, out var until) && (until is null || now < until)) return;
            if (Deduplicated.Count >= MaxRememberedKeys)
            {
                foreach (var expired in Deduplicated.Where(pair => pair.Value is { } end && end <= now).Select(pair => pair.Key).ToList())
                    Deduplicated.Remove(expired);
            }
            if (Deduplicated.Count < MaxRememberedKeys)
                Deduplicated[dedupKey] = deduplicationInterval is { } interval ? now + interval : null;
        }
        Capture(eventName, properties);
    }

    private static async Task PumpAsync(ChannelReader<AnalyticsEvent> reader)
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        await foreach (var item in reader.ReadAllAsync().ConfigureAwait(false))
        {
            Uri? endpoint;
            string? apiKey;
            lock (Gate) { endpoint = _endpoint; apiKey = _apiKey; }
            // Consent is checked again at send time, so events queued before an opt-out stay local.
            if (endpoint is null || !_enabled)
            {
                Interlocked.Increment(ref _dropped);
                continue;
            }
            try
            {
                var payload = new Dictionary<string, object?>
                {
                    ["api_key"] = apiKey,
                    ["event"] = item.Name,
                    ["distinct_id"] = item.DistinctId,
                    ["properties"] = item.Properties,
                    ["timestamp"] = item.Timestamp.ToString("O"),
                };
                using var response = await client.PostAsJsonAsync(endpoint, payload).ConfigureAwait(false);
                if (response.IsSuccessStatusCode) Interlocked.Increment(ref _sent);
                else
                {
                    Interlocked.Increment(ref _dropped);
                    WriteLocal($"[analytics] {item.Name} refused: HTTP {(int)response.StatusCode}");
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or NotSupportedException or System.Text.Json.JsonException)
            {
                Interlocked.Increment(ref _dropped);
                WriteLocal($"[analytics] {item.Name} not sent: {ex.GetType().Name}");
            }
        }
    }

    private static string Describe(IReadOnlyDictionary<string, object?>? properties) =>
        properties is null || properties.Count == 0
            ? string.Empty
            : " " + string.Join(" ", properties.Select(pair => pair.Key + "=" + Telemetry.ScrubText(pair.Value?.ToString())));

    private static void WriteLocal(string line)
    {
        try { LocalDiagSink?.Invoke(line); }
        catch { /* local diagnostics must never break the caller */ }
    }

    private sealed record AnalyticsEvent(
        string Name,
        string DistinctId,
        IReadOnlyDictionary<string, object?> Properties,
        DateTimeOffset Timestamp);
}
