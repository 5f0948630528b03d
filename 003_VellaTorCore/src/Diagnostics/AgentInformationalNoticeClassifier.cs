/*
 * Recognises two exact informational messages, one from agent sync and one from launcher sync, and
 * turns each into a fixed breadcrumb line.
 */
using System.Text.RegularExpressions;

namespace VellaTor.Core.Diagnostics;

internal static class AgentInformationalNoticeClassifier
{
    /// <summary>
    /// Anchored with \A and \z, so the whole message must match; counts starting 1-9 reject zero,
    /// and the 100 ms timeout bounds matching time.
    /// </summary>
    private static readonly Regex RestageCompleted = new(
        @"\ARelay confirmed [1-9]\d* donor restage upload\(s\) for folder [^\r\n]+ \(reported=[1-9]\d*\)\.\z",
        RegexOptions.Compiled,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Only these four latch reasons match.
    /// </summary>
    private static readonly Regex LatchRecovered = new(
        @"\ARetracted a stale folder status latch \((?:NoDevices|Offline|NoLongerShared|AgentNotRunning)\) after a healthy subscription poll — server reachable, folder shared, this device enabled\.\z",
        RegexOptions.Compiled,
        TimeSpan.FromMilliseconds(100));

    internal static bool TryClassify(
        string message,
        string category,
        string[] fingerprint,
        out string breadcrumb)
    {
        breadcrumb = string.Empty;
        // Needs exactly one fingerprint entry and no actionable network signal; otherwise returns
        // false with an empty breadcrumb.
        if (fingerprint.Length != 1 || TransientNetworkClassifier.HasActionableSignal(message)) return false;
        // Category, fingerprint and pattern must all agree; the "Exception" check also rejects any
        // message that mentions one.
        if (category == "agent-sync"
            && fingerprint[0] == "agent-restage-swept-blobs"
            && !message.Contains("Exception", StringComparison.Ordinal)
            && RestageCompleted.IsMatch(message))
        {
            breadcrumb = "Relay confirmed donor restage uploads.";
            return true;
        }
        if (category == "launcher-sync"
            && fingerprint[0] == "launcher-folder-status-latch-cleared"
            && LatchRecovered.IsMatch(message))
        {
            breadcrumb = "Healthy subscription observation retracted a stale folder status latch.";
            return true;
        }
        return false;
    }
}
