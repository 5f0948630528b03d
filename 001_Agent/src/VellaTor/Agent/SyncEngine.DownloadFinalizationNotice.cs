namespace VellaTor.Agent;

/// <summary>
/// Notice describing a terminal download-finalization failure, with a stable
/// fingerprint so identical failures aggregate.
/// </summary>
internal readonly record struct DownloadFinalizationNotice(string Message, string Category, string Fingerprint);

internal readonly record struct DownloadFinalizationResult(
    DownloadFinalizationDisposition Disposition,
    bool HasTerminalCleanupFailure);

internal static class DownloadFinalizationNoticeBuilder
{
    // Stable, deliberately NOT embedding the volatile outcome string: there is exactly
    // one terminal fingerprint for the agent, so a later identical failure aggregates
    // into the same Sentry issue instead of spawning a new one per outcome word.
    internal const string StableFingerprint = "agent-download-finalization-terminal";

    /// <summary>
    /// Every notice shares StableFingerprint, so differing outcome words change only the message,
    /// never the grouping.
    /// </summary>
    internal static DownloadFinalizationNotice Create(string outcome)
    {
        return new DownloadFinalizationNotice(
            "[sync] Download finalization terminal cleanup failure; outcome=" + outcome,
            "agent-download-finalization",
            StableFingerprint);
    }
}

/// <summary>
/// Per orchestrator-attempt terminal-notice episode. The sink (telemetry capture by
/// default) is invoked AT MOST ONCE regardless of how many terminal failures
/// the attempt produces, and the episode always retains whether a terminal
/// failure happened.
/// </summary>
internal sealed class DownloadFinalizationEpisode
{
    private readonly Action<DownloadFinalizationNotice> _sink;
    /// <summary>
    /// Holds 0 until the first capture, then 1; it is never reset, so one episode covers one
    /// attempt.
    /// </summary>
    private int _captured;

    internal bool HasTerminalFailure { get; private set; }

    internal DownloadFinalizationEpisode(Action<DownloadFinalizationNotice>? sink = null)
    {
        _sink = sink ?? (notice => VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(notice.Message, notice.Category, new[] { notice.Fingerprint }));
    }

    internal void CaptureTerminalFailure(string outcome)
    {
        // Set before the once-only check so every failure is recorded, even those whose notice is
        // suppressed.
        HasTerminalFailure = true;
        // The atomic exchange lets concurrent failures race safely: exactly one caller sees 0 and
        // invokes the sink.
        if (Interlocked.Exchange(ref _captured, 1) != 0)
        {
            return; // already captured this attempt — never a per-folder storm
        }

        // The sink runs outside any lock; if it throws, later calls still skip it because the flag
        // is already set.
        _sink(DownloadFinalizationNoticeBuilder.Create(outcome));
    }
}
