namespace VellaTor.Core.Quota;

/// <summary>
/// The plan ladder (free, pro, founder_lifetime, team_10, team_20, team_30) and what each plan
/// allows. Every plan text from the database, Paddle or a client goes through
/// <see cref="Normalize"/> first, so unknown or empty plans get the free plan's limits.
/// </summary>
public static class PlanEntitlements
{
    public const string Free = "free";
    public const string Pro = "pro";
    public const string FounderLifetime = "founder_lifetime";
    public const string Team10 = "team_10";
    public const string Team20 = "team_20";
    public const string Team30 = "team_30";

    private const long GiB = 1024L * 1024 * 1024;

    private static readonly PlanLimits FreeLimits = new(
        Devices: 3,
        RelayBytes: 1 * GiB,
        RetentionHours: 24,
        ActiveShareLinks: 3,
        TransfersPerDay: 10,
        SavedClips: 20,
        RemoteBrowse: false,
        ActiveCollaborators: 1);

    // Founder lifetime buys the Pro entitlement for good.
    private static readonly PlanLimits ProLimits = new(
        Devices: 10,
        RelayBytes: 10 * GiB,
        RetentionHours: 168,
        ActiveShareLinks: -1,
        TransfersPerDay: -1,
        SavedClips: -1,
        RemoteBrowse: true,
        ActiveCollaborators: 5);

    private static PlanLimits TeamLimits(int seats) => new(
        Devices: -1,
        RelayBytes: seats * 10 * GiB,
        RetentionHours: 336,
        ActiveShareLinks: -1,
        TransfersPerDay: -1,
        SavedClips: -1,
        RemoteBrowse: true,
        ActiveCollaborators: seats);

    private static readonly PlanLimits Team10Limits = TeamLimits(10);
    private static readonly PlanLimits Team20Limits = TeamLimits(20);
    private static readonly PlanLimits Team30Limits = TeamLimits(30);

    /// <summary>
    /// Lower-case, trimmed plan id. The legacy "team" plan is team_10 (migration 56); anything
    /// unknown, null or blank is "free".
    /// </summary>
    public static string Normalize(string? plan)
    {
        var normalized = plan?.Trim().ToLowerInvariant();
        return normalized switch
        {
            Pro or FounderLifetime or Team10 or Team20 or Team30 => normalized,
            "team" => Team10,
            _ => Free
        };
    }

    public static PlanLimits Limits(string? plan = null) => Normalize(plan) switch
    {
        Pro or FounderLifetime => ProLimits,
        Team10 => Team10Limits,
        Team20 => Team20Limits,
        Team30 => Team30Limits,
        _ => FreeLimits
    };

    /// <summary>
    /// The user's relay quota: the plan's allowance, or the quota stored on the user row when an
    /// operator granted more than the plan gives.
    /// </summary>
    public static long EffectiveQuotaBytes(long userRelayQuotaBytes, string? plan) =>
        Math.Max(Math.Max(0, userRelayQuotaBytes), Limits(plan).RelayBytes);

    /// <summary>
    /// How long the plan's staged payloads are kept, never past the relay-wide TTL when one is
    /// configured (a non-positive relay TTL leaves the plan's retention as it is).
    /// </summary>
    public static int EffectiveRetentionHours(string? plan, int globalTtlHours)
    {
        var planHours = Limits(plan).RetentionHours;
        return globalTtlHours > 0 ? Math.Max(1, Math.Min(planHours, globalTtlHours)) : planHours;
    }
}
