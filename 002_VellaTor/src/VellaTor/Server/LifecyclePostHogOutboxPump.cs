using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace VellaTor.Server;

/// <summary>
/// Delivers the lifecycle ledger's outbox to PostHog: every few seconds it reads the pending (and
/// due failed) rows, posts each as one event keyed by its idempotency key and marks it delivered,
/// or failed with a backed-off retry time. Without a PostHog token it never starts, so the outbox
/// simply keeps its rows.
/// </summary>
internal sealed class LifecyclePostHogOutboxPump
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);
    private const int BatchSize = 100;

    private readonly LifecycleLedgerService _ledger;
    private readonly string _dbPath;
    private readonly string? _token;
    private readonly string _host;
    private readonly ILogger _logger;
    private readonly HttpClient _http;
    private int _started;

    internal LifecyclePostHogOutboxPump(
        LifecycleLedgerService ledger,
        string dbPath,
        string? token,
        string host,
        ILogger logger,
        HttpClient? http = null)
    {
        _ledger = ledger;
        _dbPath = dbPath;
        _token = string.IsNullOrWhiteSpace(token) ? null : token.Trim();
        _host = host.Trim().TrimEnd('/');
        _logger = logger;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>True when a PostHog token is configured.</summary>
    internal bool IsArmed => _token is not null;

    /// <summary>Starts the delivery loop once; a second call, or a call while unarmed, does nothing.</summary>
    internal void Start(CancellationToken stoppingToken)
    {
        if (!IsArmed || Interlocked.Exchange(ref _started, 1) == 1)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await PumpOnceAsync(stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[lifecycle] PostHog outbox pass failed");
                }

                try
                {
                    await Task.Delay(PollInterval, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }, CancellationToken.None);
    }

    /// <summary>One pass over the due outbox rows; returns how many were delivered.</summary>
    internal async Task<int> PumpOnceAsync(CancellationToken cancellationToken)
    {
        var delivered = 0;
        var items = await _ledger.ReadPendingOutboxAsync(_dbPath, BatchSize, DateTimeOffset.UtcNow);
        foreach (var item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string? failure;
            try
            {
                using var content = new StringContent(JsonSerializer.Serialize(BuildPayload(item)), System.Text.Encoding.UTF8, "application/json");
                using var response = await _http.PostAsync(_host + "/i/v0/e/", content, cancellationToken);
                failure = response.IsSuccessStatusCode ? null : "http_" + (int)response.StatusCode;
            }
            catch (HttpRequestException)
            {
                failure = "network";
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                failure = "timeout";
            }

            var nowUtc = DateTimeOffset.UtcNow;
            if (failure is null)
            {
                await _ledger.MarkPostHogDeliveryAsync(_dbPath, item.IdempotencyKey, "delivered", nowUtc);
                delivered++;
            }
            else
            {
                // Back off by doubling per attempt, from one minute up to six hours.
                var delay = TimeSpan.FromMinutes(Math.Min(360, Math.Pow(2, Math.Min(item.AttemptCount, 9))));
                await _ledger.MarkPostHogDeliveryAsync(_dbPath, item.IdempotencyKey, "failed", nowUtc, failure, nowUtc + delay);
            }
        }

        return delivered;
    }

    private Dictionary<string, object?> BuildPayload(LifecycleOutboxItem item) => new()
    {
        ["api_key"] = _token,
        ["event"] = item.EventType,
        ["distinct_id"] = item.AccountSubject,
        ["timestamp"] = item.OccurredAtUtc.UtcDateTime.ToString("O"),
        ["properties"] = new Dictionary<string, object?>
        {
            ["$insert_id"] = item.IdempotencyKey,
            ["device_subject"] = item.DeviceSubject,
            ["source"] = item.Source,
            ["platform"] = item.Platform,
            ["client_version"] = item.ClientVersion,
            ["traffic_type"] = item.TrafficType,
            ["outcome"] = item.Outcome,
            ["cause"] = item.Cause,
            ["duration_ms"] = item.DurationMs,
        },
    };
}
