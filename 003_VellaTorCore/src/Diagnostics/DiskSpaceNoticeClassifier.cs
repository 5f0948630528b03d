/*
 * Recognises disk-space notices in agent-sync log messages and tracks them as severity episodes,
 * so that each episode is captured at most once per epoch. TryClassify matches a single-element
 * fingerprint and an exact message shape to a DiskSpaceSignal, and TryParseKey maps short keys to
 * the same values. DiskSpaceTelemetryEpisodes keeps a flag for each active signal, derives one
 * severity from those flags, and calls the caller's capture callback outside its lock.
 */
using System.Text.RegularExpressions;

namespace VellaTor.Core.Diagnostics;

internal static class DiskSpaceNoticeClassifier
{
    /// <summary>
    /// Finds whole-word identifiers ending in "Exception". The 100 ms timeout bounds how long the
    /// match can take on long messages.
    /// </summary>
    private static readonly Regex ExceptionName = new(
        @"\b(?<type>[A-Za-z_][A-Za-z0-9_]*Exception)\b",
        RegexOptions.Compiled,
        TimeSpan.FromMilliseconds(100));

    internal static bool TryClassify(
        string message,
        string category,
        string[] fingerprint,
        out DiskSpaceSignal signal)
    {
        signal = default;
        // A message that names no exception passes this check. One naming only IOException or
        // SqliteException also passes. A message naming any other exception, such as
        // TimeoutException, is rejected, as is any fingerprint that does not have exactly one
        // element.
        if (category != "agent-sync" || fingerprint.Length != 1
            || TransientNetworkClassifier.HasActionableSignal(message)
            || ExceptionName.Matches(message).Any(
                m => m.Groups["type"].Value is not ("IOException" or "SqliteException")))
        {
            return false;
        }

        // The low-disk notice must match both the fixed prefix and the fixed suffix, so extra
        // trailing text makes it unrecognised.
        if (fingerprint[0] == "agent-low-disk-warning"
            && message.StartsWith("Low disk space on sync volume (", StringComparison.Ordinal)
            && message.EndsWith("); sync will retain staging and database safety headroom.", StringComparison.Ordinal))
        {
            signal = DiskSpaceSignal.Low;
            return true;
        }

        if (fingerprint[0] == "agent-restage-disk-full"
            && message.StartsWith("Restage background run hit disk-full (", StringComparison.Ordinal))
        {
            signal = DiskSpaceSignal.Restage;
            return true;
        }

        // Every shape below needs the download fingerprint. A scan-phase message under that
        // fingerprint is classified as Scan, not Download.
        if (fingerprint[0] != "agent-download-disk-full")
        {
            return false;
        }

        if (message.StartsWith("Full scan phase hit disk-full (", StringComparison.Ordinal))
        {
            signal = DiskSpaceSignal.Scan;
            return true;
        }

        if (message.StartsWith("Downloads paused: critically low disk space (", StringComparison.Ordinal)
            || message.StartsWith("Some files skipped for disk space (fill-what-fits): ", StringComparison.Ordinal)
            || message.StartsWith("Download hit disk-full mid-transfer: ", StringComparison.Ordinal)
            || message.StartsWith("Sync cycle hit disk-full (", StringComparison.Ordinal))
        {
            signal = DiskSpaceSignal.Download;
            return true;
        }

        return false;
    }

    internal static bool TryParseKey(string key, out DiskSpaceSignal signal)
    {
        var value = key switch
        {
            "low" => DiskSpaceSignal.Low,
            "download" => DiskSpaceSignal.Download,
            "scan" => DiskSpaceSignal.Scan,
            "restage" => DiskSpaceSignal.Restage,
            _ => (DiskSpaceSignal?)null
        };
        // An unknown key returns false and leaves signal at the enum default.
        signal = value ?? default;
        return value.HasValue;
    }
}

internal sealed class DiskSpaceTelemetryEpisodes
{
    private readonly object _gate = new();
    /// <summary>
    /// Indexed by (int)signal, so each DiskSpaceSignal value must fall in 0..count-1.
    /// </summary>
    private readonly bool[] _active = new bool[Enum.GetValues<DiskSpaceSignal>().Length];
    /// <summary>
    /// Null until the first call, after which it holds the latest accepted epoch.
    /// </summary>
    private (long Binding, long Agent)? _epoch;
    /// <summary>
    /// Null whenever no signal is active.
    /// </summary>
    private Episode? _episode;

    internal void Observe(
        DiskSpaceSignal signal,
        (long Binding, long Agent) epoch,
        Func<DiskSpaceSeverity, bool> capture)
    {
        Episode? episode;
        lock (_gate)
        {
            if (!AcceptEpoch(epoch))
            {
                return;
            }

            _active[(int)signal] = true;
            Reconcile();
            episode = _episode;
            // The episode is non-null here because a signal was just marked active. Skipping when
            // it is InFlight stops two callers from capturing the same episode at once.
            if (episode!.Reported || episode.InFlight)
            {
                return;
            }
            episode.InFlight = true;
        }

        // The callback runs outside the gate, so Observe and Recover calls on other threads are
        // not blocked while it runs.
        var captured = false;
        try
        {
            captured = capture(episode.Severity);
        }
        finally
        {
            lock (_gate)
            {
                // If Reconcile or an epoch change replaced the episode during capture, this result
                // is dropped. If capture returns false or throws, InFlight is cleared and a later
                // Observe retries.
                if (ReferenceEquals(episode, _episode))
                {
                    episode.InFlight = false;
                    if (captured)
                    {
                        episode.Reported = true;
                    }
                }
            }
        }
    }

    internal void Recover(DiskSpaceSignal signal, (long Binding, long Agent) epoch)
    {
        lock (_gate)
        {
            if (!AcceptEpoch(epoch))
            {
                return;
            }

            _active[(int)signal] = false;
            Reconcile();
        }
    }

    private void Reconcile()
    {
        // Any of Download, Scan or Restage means Full. Low alone means Low, and nothing active
        // means null.
        DiskSpaceSeverity? next = _active[(int)DiskSpaceSignal.Download]
            || _active[(int)DiskSpaceSignal.Scan]
            || _active[(int)DiskSpaceSignal.Restage]
            ? DiskSpaceSeverity.Full
            : _active[(int)DiskSpaceSignal.Low] ? DiskSpaceSeverity.Low : null;
        // The episode is replaced only when severity changes. Adding Scan while Download is active
        // keeps the reported Full episode, while going from Full to Low starts a new Low episode
        // that can be captured again.
        if (_episode?.Severity != next)
        {
            _episode = next is null ? null : new Episode(next.Value);
        }
    }

    private bool AcceptEpoch((long Binding, long Agent) epoch)
    {
        if (_epoch is { } current)
        {
            // With a stored epoch of (5,2): (5,1) is rejected, and (6,1) is rejected because Agent
            // went down. (6,2) is accepted and clears all flags and the episode.
            if (epoch.Binding < current.Binding || epoch.Agent < current.Agent)
            {
                return false;
            }
            if (epoch != current)
            {
                Array.Clear(_active);
                _episode = null;
            }
        }

        _epoch = epoch;
        return true;
    }

    private sealed class Episode(DiskSpaceSeverity severity)
    {
        internal readonly DiskSpaceSeverity Severity = severity;
        internal bool InFlight;
        internal bool Reported;
    }
}
