namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Whether a newer launcher may ask the running older one to step aside, and the identity check
/// that must pass before it signals anything: the process behind the marker's PID must be a VellaTor
/// launcher that started when the marker says, so a recycled PID of another program is never
/// touched.
/// </summary>
public static class UpgradeTakeover
{
    /// <summary>How long the newer launcher waits for the older one to exit after asking it.</summary>
    public static readonly TimeSpan DefaultStopTimeout = TimeSpan.FromSeconds(20);

    public enum HolderMatch
    {
        /// <summary>A VellaTor process whose start time agrees with the marker.</summary>
        Match,
        /// <summary>Nothing about the process names VellaTor.</summary>
        NotVellaTor,
        /// <summary>A VellaTor process, but not the one the marker recorded.</summary>
        StartTimeMismatch,
    }

    /// <summary>Only a newer build facing a recorded older holder tries a takeover; an unknown
    /// running version or an equal or newer one never does.</summary>
    public static bool ShouldAttempt(SecondInstanceKind kind, RunningInstanceInfo? holder) =>
        kind == SecondInstanceKind.NewerBuildBlocked
        && holder is { Pid: > 0 }
        && holder.Pid != Environment.ProcessId;

    /// <summary>
    /// The process counts as VellaTor when its name says so, or, for a launcher run by the dotnet
    /// host, when its command line names the launcher. Its start time must be within the tolerance
    /// of the marker's.
    /// </summary>
    public static HolderMatch ClassifyHolder(
        string processName,
        DateTimeOffset observedStartUtc,
        DateTimeOffset markerStartUtc,
        TimeSpan tolerance,
        string? commandLine)
    {
        bool named = (processName ?? string.Empty).Contains("vellator", StringComparison.OrdinalIgnoreCase)
            || (commandLine ?? string.Empty).Contains("VellaTor.Launcher", StringComparison.OrdinalIgnoreCase);
        if (!named)
            return HolderMatch.NotVellaTor;
        return (observedStartUtc - markerStartUtc).Duration() <= tolerance
            ? HolderMatch.Match
            : HolderMatch.StartTimeMismatch;
    }

    public static bool IsPlausibleHolder(
        string processName,
        DateTimeOffset observedStartUtc,
        DateTimeOffset markerStartUtc,
        TimeSpan tolerance,
        string? commandLine) =>
        ClassifyHolder(processName, observedStartUtc, markerStartUtc, tolerance, commandLine) == HolderMatch.Match;
}
