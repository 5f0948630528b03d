/*
 * Recognises diagnostic log entries that describe known, expected states and pairs each one with a
 * canned explanation. Each rule has a category, a regex that must match the whole message, and an
 * expected fingerprint. TryClassify returns the first rule that matches all three. The two
 * folder-access rules also accept an optional trailing relay code, which must then appear as an
 * extra fingerprint element.
 */
using System.Text.RegularExpressions;

namespace VellaTor.Core.Diagnostics;

internal sealed record KnownStateNoticeDefinition(
    KnownStateNotice Signal,
    string Message,
    string Category,
    string[] Fingerprint);

internal static class KnownStateNoticeClassifier
{
    /// <summary>
    /// Matches a space, "relayCode=" and 1–48 lowercase letters, digits or underscores, captured as
    /// the "code" group.
    /// </summary>
    private const string RelayCodeSuffix = @"(?: relayCode=(?<code>[a-z0-9_]{1,48}))?";

    /// <summary>
    /// Rules are tried in array order and the first full match wins. The two folder-access rules
    /// share one fingerprint and differ only by the outcome text in their patterns. The two keyset
    /// rules stay distinct because anchoring stops the shorter reason from matching the longer one.
    /// </summary>
    private static readonly Rule[] Rules =
    [
        Create(
            KnownStateNotice.RestageNoLocalDonor,
            "Restage is waiting for a donor; this device cannot supply the missing content.",
            "agent-sync",
            @"Restage poll: [1-9][0-9]* missing blob\(s\) for folder [^\r\n]+ but this device is not a donor \(mismatch=[0-9]+\)\.",
            "agent-restage-no-local-donor"),
        Create(
            KnownStateNotice.RestageCommitPending,
            "Same-hash restage selected a new-version path; commit is pending, not confirmed.",
            "relay-storage",
            @"Restage attempt: same-hash content for [^\r\n]+ selected a new-version path \(missing blob or explicit restage request\); commit is pending\.",
            "server-restage-superseded"),
        Create(
            KnownStateNotice.RestageTreadmill,
            "Server-wide restage recovery was selected again; commit is pending, not confirmed.",
            "relay-storage",
            @"Server-wide restage attempt #[1-9][0-9]* since startup: path=[^\r\n]+ selected recovery; commit is pending\.",
            "server-restage-treadmill"),
        Create(
            KnownStateNotice.UploadSessionCleanup,
            "Stale upload sessions were reaped; inspect recurring abandoned staging under storage pressure.",
            "relay-storage",
            @"Reaped [1-9][0-9]* stale open upload session\(s\) and deleted [0-9]+ orphaned staged chunk blob\(s\) past the [1-9][0-9]*h idle TTL\.",
            "server-staged-chunks-orphaned"),
        Create(
            KnownStateNotice.GlobalProgressStranded,
            "Global sync progress was stranded below completion without an explained deferral; inspect accounting or refused uploads.",
            "launcher-progress",
            @"Global sync progress was stranded below 100% \(plan-add with no matching done-add\); retired when the agent reported every folder idle\. Either the plan/done accounting is wrong, or planned files were refused upload and are still pending\.",
            "launcher-global-progress-stranded"),
        Create(
            KnownStateNotice.DeviceRefreshWatchdog,
            "Device-list refresh exceeded its terminal-state deadline (M09-F03 watchdog).",
            "launcher",
            @"device-list refresh did not reach a terminal screen state within 25s \(M09-F03 watchdog\)",
            "device-roster-refresh-watchdog-timeout"),
        Create(
            KnownStateNotice.ClientServerVersionSkew,
            "Client is newer than the deployed server; check server deployment and protocol compatibility.",
            "version-skew",
            @"Client [0-9]+\.[0-9]+\.[0-9]+ is ahead of the deployed server [0-9]+\.[0-9]+\.[0-9]+(?: \([1-9][0-9]* releases behind\))? — you may be exercising new client code paths against an outdated server\. Deploy the server\.",
            "client-server-version-skew"),
        CreateWithRelayCode(
            KnownStateNotice.FolderAccessDenied,
            "Folder access was denied; the agent is stopped and polling is parked until access returns.",
            "launcher-sync",
            @"Folder no longer shared with this account \(outcome=Denied\); agent stopped and polling parked to every 15 min until access returns\.",
            "launcher-folder-no-longer-shared"),
        CreateWithRelayCode(
            KnownStateNotice.FolderAccessNotFound,
            "The shared folder was not found; the agent is stopped and polling is parked until access returns.",
            "launcher-sync",
            @"Folder no longer shared with this account \(outcome=NotFound\); agent stopped and polling parked to every 15 min until access returns\.",
            "launcher-folder-no-longer-shared"),
        Create(
            KnownStateNotice.KeysetNotCurrent,
            "Contact keyset is not current on the relay; local recovery or device approval is required.",
            "CONTACT-KEYSET",
            @"\[CONTACT-KEYSET\] result=notice reason=t4-relay-not-current",
            "contact-keyset-trigger", "t4-relay-not-current"),
        Create(
            KnownStateNotice.KeysetNoLocal,
            "Contact keyset is not current on the relay and no local keyset is available; recovery is required.",
            "CONTACT-KEYSET",
            @"\[CONTACT-KEYSET\] result=notice reason=t4-relay-not-current-no-local-keyset",
            "contact-keyset-trigger", "t4-relay-not-current-no-local-keyset"),
        Create(
            KnownStateNotice.PaddleCorrelationNotFound,
            "Paddle event carried an unknown checkout correlation",
            "billing",
            @"Paddle event carried an unknown checkout correlation",
            "paddle.correlation_not_found"),
        Create(
            KnownStateNotice.PaddleCustomerUnlinked,
            "Paddle customer is not linked to any VellaTor user — entitlement cannot be applied",
            "billing",
            @"Paddle customer is not linked to any VellaTor user — entitlement cannot be applied",
            "paddle.customer_unlinked")
    ];

    internal static bool TryClassify(
        string message,
        string category,
        string[] fingerprint,
        out KnownStateNoticeDefinition? definition)
    {
        definition = null;
        // The "Exception" test is ordinal and case-sensitive, so a lowercase "exception" does not
        // reject the message. Messages over 4096 characters are refused before any regex runs.
        if (string.IsNullOrWhiteSpace(message)
            || message.Length > 4096
            || TransientNetworkClassifier.HasActionableSignal(message)
            || message.Contains("Exception", StringComparison.Ordinal))
        {
            return false;
        }

        foreach (var rule in Rules)
        {
            // Categories must match exactly and by case, so "contact-keyset" never reaches the
            // CONTACT-KEYSET rules.
            if (category != rule.Definition.Category)
            {
                continue;
            }

            var match = rule.Pattern.Match(message);
            // Take a folder-access message ending "until access returns. relayCode=folder_gone".
            // The expected fingerprint becomes ["launcher-folder-no-longer-shared",
            // "folder_gone"]. Without the suffix it stays the single base element. Rules built
            // without the suffix never have a "code" group, so they always use their base
            // fingerprint.
            var suffixedFingerprint = rule.RelayCodeSuffix && match.Groups["code"].Success
                ? [.. rule.Definition.Fingerprint, match.Groups["code"].Value]
                : rule.Definition.Fingerprint;
            // SequenceEqual requires the same length and order, so a caller's fingerprint with an
            // extra or missing element fails even when the message matches.
            if (match.Success && fingerprint.SequenceEqual(suffixedFingerprint, StringComparer.Ordinal))
            {
                definition = rule.Definition;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The pattern is used as raw regex, so literal parentheses and dots in it must already be
    /// escaped. Wrapping it in \A and \z forces a match of the whole message, with no trailing
    /// newline allowed. A match that runs past 100 ms throws RegexMatchTimeoutException out of
    /// TryClassify.
    /// </summary>
    private static Rule Create(
        KnownStateNotice signal,
        string message,
        string category,
        string pattern,
        params string[] fingerprint)
        => new(
            new KnownStateNoticeDefinition(signal, message, category, fingerprint),
            new Regex(
                "\\A" + pattern + "\\z",
                RegexOptions.Compiled,
                TimeSpan.FromMilliseconds(100)));

    /// <summary>
    /// The suffix goes before \z, so the relay code can only appear at the very end of the message,
    /// and the base fingerprint always has exactly one element.
    /// </summary>
    private static Rule CreateWithRelayCode(
        KnownStateNotice signal,
        string message,
        string category,
        string pattern,
        string fingerprint)
        => new(
            new KnownStateNoticeDefinition(signal, message, category, [fingerprint]),
            new Regex(
                "\\A" + pattern
                + RelayCodeSuffix
                + "\\z",
                RegexOptions.Compiled,
                TimeSpan.FromMilliseconds(100)),
            RelayCodeSuffix: true);

    /// <summary>
    /// RelayCodeSuffix tells TryClassify whether a captured code should be appended to the expected
    /// fingerprint.
    /// </summary>
    private sealed record Rule(
        KnownStateNoticeDefinition Definition,
        Regex Pattern,
        bool RelayCodeSuffix = false);
}

internal readonly record struct KnownStateNoticeReport(long Observations, TimeSpan ObservedFor);
