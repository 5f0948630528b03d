using System.Net;
using System.Text.Json;
using VellaTor.Core.Diagnostics;

namespace VellaTor;

/// <summary>
/// Who Paddle says it sends webhooks from: Paddle publishes its IPv4 source ranges at <c>GET /ips</c>,
/// and this fetches them, keeps a snapshot, and decides whether a caller is one of them.
///
/// The address is chosen from the Paddle environment known at startup. The default is fail-closed on a
/// missing or unreadable list: a relay whose list is broken refuses webhooks until it loads.
/// <c>VELLATOR_PADDLE_WEBHOOK_IP_ALLOWLIST=off</c> disables the check.
/// </summary>
internal sealed class PaddleWebhookSourceAllowlist
{
    /// <summary><c>off</c> disables the source check; anything else, including unset, is fail-closed.</summary>
    internal const string ModeEnvironmentVariable = "VELLATOR_PADDLE_WEBHOOK_IP_ALLOWLIST";

    /// <summary>
    /// Replaces the URL the environment maps to. It is ignored unless it is an http(s) loopback URL on a
    /// non-live relay.
    /// </summary>
    internal const string IpsUrlOverrideEnvironmentVariable = "VELLATOR_PADDLE_IPS_URL";

    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(1);

    /// <summary>Spacing between fetch attempts when the last one failed, so a dead endpoint is not a tight loop.</summary>
    private static readonly TimeSpan RetryGap = TimeSpan.FromSeconds(30);

    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How long refreshes may keep failing before the warning becomes the louder stale notice.
    /// </summary>
    internal static readonly TimeSpan StaleAfter = TimeSpan.FromHours(24);

    private readonly HttpClient _httpClient;
    private readonly Uri? _ipsUri;
    private readonly bool _enabled;
    /// <summary>
    /// Injectable clock, so tests can move time past RefreshInterval, RetryGap and StaleAfter.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;

    // A single slot, replaced wholesale on a successful refresh, so a check reads either the old list
    // whole or the new one whole. Writes go through _refreshGate.
    private volatile Snapshot? _snapshot;
    /// <summary>
    /// Makes the no-environment notice fire once per instance rather than on every webhook.
    /// </summary>
    private volatile bool _noEnvironmentReported;

    /// <summary>
    /// The start of the current run of refresh failures, cleared on any success.
    /// </summary>
    private DateTimeOffset? _failingSince;

    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    /// <summary>
    /// When an attempt last happened, failed or not, which makes <see cref="RetryGap"/> a floor between attempts.
    /// </summary>
    private DateTimeOffset _lastAttempt = DateTimeOffset.MinValue;

    /// <summary>
    /// Holds only the most recent background refresh; the test hook waits on that one alone.
    /// </summary>
    private Task _backgroundRefresh = Task.CompletedTask;

    internal PaddleWebhookSourceAllowlist(
        HttpClient httpClient,
        string? environment,
        string? mode,
        Func<DateTimeOffset>? now = null,
        string? ipsUrlOverride = null)
    {
        _httpClient = httpClient;
        _ipsUri = IpsUriFor(environment);
        if (!string.IsNullOrWhiteSpace(ipsUrlOverride))
        {
            // The override is refused on live, so a live relay's list can never be sourced from
            // anywhere but Paddle's endpoint.
            var live = string.Equals(environment?.Trim(), "live", StringComparison.OrdinalIgnoreCase);
            if (!live
                && Uri.TryCreate(ipsUrlOverride.Trim(), UriKind.Absolute, out var uri)
                && uri.Scheme is "http" or "https"
                && uri.IsLoopback)
            {
                _ipsUri = uri;
            }
            else
            {
                Telemetry.CaptureNotice(
                    "VELLATOR_PADDLE_IPS_URL ignored: it is honoured only for a loopback URL on a non-live relay",
                    "billing",
                    ["paddle.webhook.ips_override_ignored"]);
            }
        }
        // Anything other than "off", including null, an empty value or a typo, leaves the check
        // on.
        _enabled = !string.Equals(mode?.Trim(), "off", StringComparison.OrdinalIgnoreCase);
        _now = now ?? (static () => DateTimeOffset.UtcNow);

        if (!_enabled && string.Equals(environment?.Trim(), "live", StringComparison.OrdinalIgnoreCase))
        {
            Telemetry.CaptureNotice(
                "VELLATOR_PADDLE_WEBHOOK_IP_ALLOWLIST=off on a LIVE relay — Paddle webhooks are accepted from any address",
                "billing",
                ["paddle.webhook.ip_allowlist_off_live"]);
        }
    }

    /// <summary>
    /// The IP-list endpoint for <paramref name="environment"/>. Null for anything but sandbox or live,
    /// which leaves the check with no source: unavailable, and so refusing.
    /// </summary>
    internal static Uri? IpsUriFor(string? environment) => environment?.Trim().ToLowerInvariant() switch
    {
        "live" => new Uri("https://api.paddle.com/ips"),
        "sandbox" => new Uri("https://sandbox-api.paddle.com/ips"),
        _ => null,
    };

    /// <summary>
    /// Whether <paramref name="caller"/> is one of Paddle's published webhook source addresses.
    /// </summary>
    internal async Task<PaddleWebhookSourceDecision> CheckAsync(IPAddress? caller, CancellationToken cancellationToken)
    {
        if (!_enabled)
        {
            return PaddleWebhookSourceDecision.Allowed;
        }

        var snapshot = _snapshot;
        if (snapshot is null)
        {
            // First read, or an earlier fetch failed: do this one ourselves and take its answer.
            await RefreshAsync(waitForGate: true, cancellationToken);
            // Still null if this refresh failed, fell inside RetryGap, or there is no source URL;
            // that leads to Unavailable below.
            snapshot = _snapshot;
        }
        else if (_now() - snapshot.FetchedAt >= RefreshInterval)
        {
            // Stale: answer from what we have and refresh in the background. The background task catches
            // its own failures so it cannot surface as an unobserved task exception.
            RefreshInBackgroundAsync();
        }

        if (snapshot is null)
        {
            // Unavailable is kept distinct from Rejected so the caller can refuse with 503 rather
            // than treat it as a bad sender.
            return PaddleWebhookSourceDecision.Unavailable;
        }
        if (caller is null)
        {
            // There is no address to check, and admitting one we could not check would fail open.
            return PaddleWebhookSourceDecision.Rejected;
        }

        // Without unmapping, an IPv4 caller on a dual-stack socket would never match the IPv4
        // ranges, which are the only ones parsed.
        var address = caller.IsIPv4MappedToIPv6 ? caller.MapToIPv4() : caller;
        foreach (var network in snapshot.Networks)
        {
            // The family is compared first, so an IPv6 caller is never tested against IPv4
            // networks.
            if (network.BaseAddress.AddressFamily == address.AddressFamily && network.Contains(address))
            {
                return PaddleWebhookSourceDecision.Allowed;
            }
        }
        return PaddleWebhookSourceDecision.Rejected;
    }

    /// <summary>Completes once any in-flight background refresh has finished. Lets tests observe its effect without sleeping.</summary>
    internal Task WaitForBackgroundRefreshForTestsAsync() => _backgroundRefresh;

    private Task RefreshInBackgroundAsync()
    {
        var task = Task.Run(async () =>
        {
            try
            {
                await RefreshAsync(waitForGate: false, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // RefreshAsync handles its own expected failures; anything reaching here is unexpected.
                Telemetry.CaptureError("Paddle webhook IP list background refresh crashed", ex);
            }
        });
        // Written without synchronisation; under concurrent stale reads the last writer wins.
        _backgroundRefresh = task;
        return task;
    }

    private async Task RefreshAsync(bool waitForGate, CancellationToken cancellationToken)
    {
        // No gate is taken and nothing is stamped, so every check without a snapshot repeats this
        // quick return.
        if (_ipsUri is null)
        {
            if (!_noEnvironmentReported)
            {
                _noEnvironmentReported = true;
                Telemetry.CaptureNotice(
                    "Paddle webhook IP allowlist has no source: VELLATOR_PADDLE_ENVIRONMENT is not sandbox or live",
                    "billing",
                    ["paddle.webhook.ips_no_environment"]);
            }
            return;
        }

        if (waitForGate)
        {
            await _refreshGate.WaitAsync(cancellationToken);
        }
        else if (!_refreshGate.Wait(0))
        {
            // Another refresh is already setting _snapshot; there is no need to queue a second one behind it.
            return;
        }

        try
        {
            var current = _snapshot;
            var now = _now();
            // Done again under the gate because a waiter may find the work already finished by the
            // caller ahead of it.
            if (current is not null && now - current.FetchedAt < RefreshInterval)
            {
                // A refresh completed while this caller waited behind the gate, so this one would only repeat it.
                return;
            }
            if (now - _lastAttempt < RetryGap)
            {
                // A failed refresh never moves FetchedAt, so without this spacing every request would fire
                // another fetch while the endpoint is failing.
                return;
            }
            // Stamped before the attempt, so every failure below comes with its cooldown.
            _lastAttempt = now;

            // The fetch gets its own 5 s timeout, separate from the caller's token, so a hung
            // endpoint cannot hold the gate indefinitely.
            using var fetchTimeout = new CancellationTokenSource(FetchTimeout);
            try
            {
                using var response = await _httpClient.GetAsync(_ipsUri, fetchTimeout.Token);
                response.EnsureSuccessStatusCode();
                var body = await response.Content.ReadAsByteArrayAsync(fetchTimeout.Token);
                // The snapshot is stamped with the time taken before the fetch, so the next hourly
                // refresh counts from the attempt, not from its completion.
                _snapshot = new Snapshot(Parse(body), now);
                _failingSince = null;
            }
            // JsonException and FormatException are what a response that is not the expected document comes
            // back as; they are handled like any other failed fetch.
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or FormatException)
            {
                // OperationCanceledException covers the 5 s fetch timeout.
                _failingSince ??= now;
                // hasList uses the snapshot read under the gate, which is the one this refresh
                // found.
                var (message, fingerprint) = DescribeRefreshFailure(
                    hasList: current is not null, _failingSince.Value, now);
                LastRefreshFailureFingerprint = fingerprint;
                Telemetry.CaptureNotice(
                    message,
                    "billing",
                    [fingerprint]);
            }
        }
        finally
        {
            // Release runs on every path after the gate was taken, including the early returns
            // above.
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// The fingerprint of the last notice <see cref="RefreshAsync"/> raised.
    /// </summary>
    internal string? LastRefreshFailureFingerprint { get; private set; }

    /// <summary>
    /// Which message a failed refresh raises, and its fingerprint. Before the first fetch there is no list
    /// and webhooks are refused. Past <see cref="StaleAfter"/> the failure has kept up for a day and a
    /// sender Paddle added since may be refused. Between the two, the relay is merely behind Paddle's list.
    ///
    /// Fingerprinted by state rather than by failure kind.
    /// </summary>
    internal static (string Message, string Fingerprint) DescribeRefreshFailure(
        bool hasList, DateTimeOffset failingSince, DateTimeOffset now)
    {
        if (!hasList)
        {
            return ("Paddle webhook IP list could not be fetched — webhooks are refused with 503 until it loads", "paddle.webhook.ips_unavailable");
        }
        // For example, failing since 09:00 on one day, a failure at 09:00 the next day is exactly
        // 24 h and already counts as stale.
        if (now - failingSince >= StaleAfter)
        {
            return (
                $"Paddle webhook IP list refreshes have been failing for over {StaleAfter.TotalHours:0} h"
                + " — a sender Paddle added since then is being refused",
                "paddle.webhook.ips_stale");
        }
        return ("Paddle webhook IP list refresh failed — still using the last fetched list", "paddle.webhook.ips_refresh_failed");
    }

    /// <summary>
    /// Reads <c>data.ipv4_cidrs</c> from a <c>GET /ips</c> response. Entries that do not parse as a
    /// network are passed over rather than failing the whole refresh, so one malformed entry cannot leave
    /// the list stale. Only IPv4 ranges are read.
    /// </summary>
    internal static IReadOnlyList<IPNetwork> Parse(byte[] body)
    {
        // Invalid JSON throws JsonException, which RefreshAsync handles as a failed fetch.
        using var document = JsonDocument.Parse(body);
        if (!document.RootElement.TryGetProperty("data", out var data)
            || data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("ipv4_cidrs", out var ranges)
            || ranges.ValueKind != JsonValueKind.Array)
        {
            throw new FormatException("Paddle /ips response has no data.ipv4_cidrs array.");
        }

        var networks = new List<IPNetwork>();
        var unparseable = 0;
        foreach (var range in ranges.EnumerateArray())
        {
            if (range.ValueKind != JsonValueKind.String || !IPNetwork.TryParse(range.GetString(), out var network))
            {
                unparseable++;
                continue;
            }
            networks.Add(network);
        }

        // A list with every entry unparseable is treated as a failed fetch, so the previous
        // snapshot is kept rather than replaced by one that refuses every sender.
        if (networks.Count == 0)
        {
            throw new FormatException("Paddle /ips response lists no usable addresses.");
        }
        if (unparseable > 0)
        {
            Telemetry.CaptureNotice(
                $"Paddle /ips response had {unparseable} entr{(unparseable == 1 ? "y" : "ies")} that is not a CIDR; using the other {networks.Count}",
                "billing",
                ["paddle.webhook.ips_entry_skipped"]);
        }
        return networks;
    }

    private sealed record Snapshot(IReadOnlyList<IPNetwork> Networks, DateTimeOffset FetchedAt);
}
