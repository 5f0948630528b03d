/*
 * Defines fixed, case-sensitive vocabularies for lifecycle event names, traffic types and failure
 * causes, plus record shapes for one incoming event and an aggregate snapshot. ForEmail is the
 * only logic: it moves traffic reported as real to internal or qa based on the email's domain and
 * local part, and passes any other traffic type through unchanged.
 */
namespace VellaTor.Server;

internal static class LifecycleEventNames
{
    internal const string AccountCreated = "account_created";
    internal const string EmailVerified = "email_verified";
    internal const string DeviceAdded = "device_added";
    internal const string FirstSyncSuccess = "first_sync_success";
    internal const string SyncSessionActive = "sync_session_active";
    internal const string ActivationFailed = "activation_failed";

    /// <summary>
    /// Uses ordinal comparison, so membership is case-sensitive; "Account_Created" is not a member.
    /// </summary>
    internal static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        AccountCreated,
        EmailVerified,
        DeviceAdded,
        FirstSyncSuccess,
        SyncSessionActive,
        ActivationFailed
    };
}

internal static class LifecycleTrafficTypes
{
    internal const string Real = "real";
    internal const string Qa = "qa";
    internal const string Internal = "internal";
    internal const string Unknown = "unknown";

    internal static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Real,
        Qa,
        Internal,
        Unknown
    };

    /// <summary>
    /// Matched case-insensitively but only as whole domains, so "sub.example.com" is not in the
    /// set.
    /// </summary>
    internal static readonly IReadOnlySet<string> TestEmailDomains =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "qa.vellator.com",
            "local.vellator",
            "soak.internal",
            "example.com",
            "example.org",
            "example.net"
        };

    /// <summary>
    /// A plus suffix counts as a team address only for the gmail.com domain; every address on
    /// vellator.com matches.
    /// </summary>
    private static bool IsTeamAddress(string local, string domain) =>
        domain.Equals("vellator.com", StringComparison.OrdinalIgnoreCase) ||
        (domain.Equals("gmail.com", StringComparison.OrdinalIgnoreCase) &&
            (local.Equals("vellator", StringComparison.OrdinalIgnoreCase) ||
             local.StartsWith("vellator+", StringComparison.OrdinalIgnoreCase)));

    internal static string ForEmail(string trafficType, string email)
    {
        if (trafficType != Real || string.IsNullOrWhiteSpace(email)) return trafficType;
        var at = email.LastIndexOf('@');
        if (at < 0 || at == email.Length - 1) return trafficType;
        var local = email[..at].Trim();
        // Dropping trailing dots lets a fully qualified "example.com." match the set and the
        // suffix checks.
        var domain = email[(at + 1)..].Trim().TrimEnd('.');
        // The team check runs before the test-domain checks, so any match here is Internal, never
        // Qa.
        if (IsTeamAddress(local, domain)) return Internal;
        return TestEmailDomains.Contains(domain) ||
               domain.EndsWith(".invalid", StringComparison.OrdinalIgnoreCase) ||
               domain.EndsWith(".test", StringComparison.OrdinalIgnoreCase)
            ? Qa
            : trafficType;
    }
}

internal static class LifecycleCauses
{
    /// <summary>
    /// Ordinal and case-sensitive, like the other vocabularies.
    /// </summary>
    internal static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        "metadata_unavailable",
        "blob_storage_unavailable",
        "quota_exceeded",
        "timeout",
        "invalid_payload",
        "sync_failed",
        "unknown"
    };
}

internal sealed partial record LifecycleEventInput(
    string EventType,
    string AccountId,
    string DeviceId,
    DateTimeOffset OccurredAtUtc,
    string Source,
    string Platform,
    string ClientVersion,
    string TrafficType,
    string? Outcome = null,
    string? Cause = null,
    long? DurationMs = null,
    string? IdempotencyKey = null);

internal sealed record LifecycleAggregateSnapshot(
    bool Available,
    string? UnavailableReason,
    DateTimeOffset GeneratedAtUtc,
    DateTimeOffset? CoverageStartUtc,
    string CoverageStatus,
    string Freshness,
    int? AccountIdentitiesTotal,
    int? AnonymousInstallIdentitiesTotal,
    int? VerifiedAccountsTotal,
    int? NewInstallations24h,
    int? ActivatedAccountsTotal,
    int? ActivatedAccounts24h,
    int? ActiveActivatedAccounts24h,
    int? DevicesSeen24h,
    long? LifecycleEventsTotal,
    DateTimeOffset? LastLifecycleEventUtc)
{
    /// <summary>
    /// Counts as incomplete when the snapshot is unavailable or its status is anything other than
    /// exactly "complete".
    /// </summary>
    internal bool ActivationCoverageIncomplete =>
        !Available || !string.Equals(CoverageStatus, "complete", StringComparison.Ordinal);
}
