using Microsoft.Extensions.Logging;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server.Diagnostics;

/// <summary>
/// Watches the outcome episodes devices report. Each report is recorded through the
/// <see cref="OperationOutcomeStore"/>; in the background, an episode that is still unfinished
/// and has not been reported for <see cref="StaleAfter"/> is marked <c>monitoring_gap</c>, so a
/// device that went silent mid-operation shows up instead of staying "in progress" forever.
/// </summary>
public sealed class OperationOutcomeMonitor
{
    internal const string MonitoringGapCode = "monitoring_gap";

    /// <summary>How long an unfinished episode may stay unreported before it counts as a gap.</summary>
    internal static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(15);

    /// <summary>How often the background pass looks for stale episodes.</summary>
    internal static readonly TimeSpan ScanInterval = TimeSpan.FromMinutes(1);

    private readonly OperationOutcomeStore _store;
    private readonly ILogger _logger;

    public OperationOutcomeMonitor(OperationOutcomeStore store, ILogger logger)
    {
        _store = store;
        _logger = logger;
    }

    /// <summary>
    /// Records one report of a device. Returns the episode as stored, whether this report was new
    /// (false for a repeat of a report already recorded), the detector's finding on the episode
    /// (null when none) and the reason the report was refused (null when it was accepted).
    /// </summary>
    public async Task<(OperationOutcomeSummary? Summary, bool Inserted, OutcomeDetectorDecision? Decision, string? Error)> ObserveAsync(
        string userId,
        string deviceId,
        OperationOutcome outcome,
        CancellationToken cancellationToken = default)
    {
        var (summary, inserted, error) = await _store.RecordAsync(userId, deviceId, outcome, cancellationToken);
        if (error is not null || summary is null)
            return (null, false, null, error ?? "outcome_not_recorded");

        var decision = string.IsNullOrWhiteSpace(summary.DetectorCode)
            ? null
            : new OutcomeDetectorDecision(summary.DetectorCode, DescribeDetectorCode(summary.DetectorCode));
        return (summary, inserted, decision, null);
    }

    /// <summary>Marks stale unfinished episodes until <paramref name="stoppingToken"/> fires.</summary>
    public async Task RunAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(ScanInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                try
                {
                    await MarkStaleEpisodesAsync(DateTimeOffset.UtcNow, stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Operation outcome monitor pass failed; it runs again on the next tick");
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>Marks every unfinished episode last reported before now minus <see cref="StaleAfter"/>; returns how many changed.</summary>
    internal async Task<int> MarkStaleEpisodesAsync(DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        var marked = 0;
        foreach (var episode in await _store.ListStaleAsync(nowUtc - StaleAfter, cancellationToken))
        {
            if (await _store.MarkDetectorAsync(episode.EpisodeId, MonitoringGapCode, cancellationToken))
            {
                marked++;
                _logger.LogInformation(
                    "Operation outcome episode {EpisodeId} ({Kind}) went unreported since {LastSeen}; marked {Code}",
                    episode.EpisodeId, episode.OperationKind, episode.LastSeenAtUtc, MonitoringGapCode);
            }
        }
        return marked;
    }

    private static string DescribeDetectorCode(string code) => code switch
    {
        MonitoringGapCode => "The device stopped reporting this operation before it finished.",
        _ => "The server flagged this operation: " + code + ".",
    };
}
