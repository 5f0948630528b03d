using System;
using System.Text.RegularExpressions;

namespace VellaTor.Core.Diagnostics;

// Classifies agent INFO/DEBUG lines that report something went wrong but show it has already healed or been
// retracted. Such notices are kept as breadcrumbs instead of raising events. A message that carries an
// actionable signal always stays on the raw path.
internal static class AgentInformationalNoticeClassifier
{
    // Donor restage upload success notice.
    private static readonly Regex RestageCompleted = new(
        @"\ARelay confirmed [1-9]\d* donor restage upload\(s\) for folder [^\r\n]+ \(reported=[1-9]\d*\)\.\z",
        RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));

    // Retraction of a stale folder status latch after a healthy subscription poll.
    private static readonly Regex LatchRecovered = new(
        @"\ARetracted a stale folder status latch \((?:NoDevices|Offline|NoLongerShared|AgentNotRunning)\) after a healthy subscription poll — server reachable, folder shared, this device enabled\.\z",
        RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));

    internal static bool TryClassify(string message, string category, string[] fingerprint, out string breadcrumb)
    {
        // Assigned first so the out value is defined on every false return.
        breadcrumb = string.Empty;
        // Only a single-entry fingerprint can qualify; any other length stays on the raw path.
        if (fingerprint.Length != 1)
        {
            return false; // exact group shape
        }
        // An actionable-signal match means the message could still carry an exception/error escalation.
        if (TransientNetworkClassifier.HasActionableSignal(message))
        {
            return false;
        }
        // The folder part of the pattern accepts any text, so a separate check keeps a message
        // that mentions "Exception" from becoming a breadcrumb.
        if (category == "agent-sync" && fingerprint[0] == "agent-restage-swept-blobs"
            && !message.Contains("Exception", StringComparison.Ordinal) && RestageCompleted.IsMatch(message))
        {
            // A fixed text that carries no folder name or counts, so the breadcrumb holds nothing
            // identifying.
            breadcrumb = "Relay confirmed donor restage uploads.";
            return true;
        }
        // The category, the fingerprint and the exact sentence must all match. The same wording
        // under another fingerprint is not downgraded.
        if (category == "launcher-sync" && fingerprint[0] == "launcher-folder-status-latch-cleared"
            && LatchRecovered.IsMatch(message))
        {
            breadcrumb = "Healthy subscription observation retracted a stale folder status latch.";
            return true;
        }
        return false;
    }
}
