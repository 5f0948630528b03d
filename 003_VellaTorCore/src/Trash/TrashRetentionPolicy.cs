namespace VellaTor.Core.Trash;

/// <summary>
/// Local retention policy for the trash root.
/// The effective window and byte cap come from a
/// plan-bound local policy state, optionally replaced by explicit overrides.
/// An unrecognized tier uses the conservative <see cref="UnknownTierRetentionFloor"/>,
/// and an occupancy notice becomes eligible once protected bytes cross the
/// 5 GB floor or the containing volume reports under 2 GB free.
/// </summary>
public static class TrashRetentionPolicy
{
    public const string RetentionDaysVariable = "VELLATOR_TRASH_RETENTION_DAYS";
    public const string MaxBytesVariable = "VELLATOR_TRASH_MAX_BYTES";

    public static readonly TimeSpan DefaultRetention = TimeSpan.FromDays(30);
    public static readonly TimeSpan FreeRetention = TimeSpan.FromDays(7);

    /// <summary>Conservative local age window when the server tier is not known
    /// locally yet. This is a bound on disk usage, not a server-side truth claim.</summary>
    public static readonly TimeSpan UnknownTierRetentionFloor = TimeSpan.FromDays(30);

    /// <summary>Default local byte cap for the trash root: 5 GB.</summary>
    public const long DefaultMaxBytes = 5L * 1024 * 1024 * 1024;
    public const int DefaultProRetentionDays = 90;
    public static readonly IReadOnlyList<int> AllowedProRetentionDays = [7, 30, 90, 180, 365];
    /// <summary>
    /// The notice threshold is tied to the default cap, so changing DefaultMaxBytes also moves the
    /// point at which the notice fires.
    /// </summary>
    public const long NoticeProtectedBytes = DefaultMaxBytes;
    public const long NoticeVolumeFreeBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>Phase 0 decision #7: only ordinary local deletes age out by
    /// policy. Every other reason is protected from automatic eviction.</summary>
    public static bool IsAutomaticallyEvictable(TrashReason reason) =>
        reason == TrashReason.LocalDelete;

    /// <summary>The effective age window: 30 days unless
    /// <c>VELLATOR_TRASH_RETENTION_DAYS</c> holds an integer from <c>0</c> to
    /// <c>3650</c> (days, <c>0</c> = age eviction off). A malformed value falls back
    /// to the default.</summary>
    public static TimeSpan EffectiveRetention(string? rawDays = null)
    {
        var raw = rawDays ?? SafeEnvironmentValue(RetentionDaysVariable);
        // Out-of-range values fall back to the default instead of being clamped. For example, 4000
        // gives 30 days, not 3650.
        if (int.TryParse(raw, out var days) && days is >= 0 and <= 3650)
        {
            return TimeSpan.FromDays(days);
        }

        return DefaultRetention;
    }

    /// <summary>The effective byte cap: 5 GB unless
    /// <c>VELLATOR_TRASH_MAX_BYTES</c> holds a non-negative integer (<c>0</c> =
    /// no byte cap).</summary>
    public static long EffectiveMaxBytes(string? rawBytes = null)
    {
        var raw = rawBytes ?? SafeEnvironmentValue(MaxBytesVariable);
        // Unlike the command-line override, this value has no upper bound.
        if (long.TryParse(raw, out var bytes) && bytes >= 0)
        {
            return bytes;
        }

        return DefaultMaxBytes;
    }

    /// <summary>True when overrides are active or the tier is known. For an
    /// unknown tier only when age eviction is skipped and a byte cap > 0 is
    /// set.</summary>
    public static bool ShouldSweep(Effective policy, bool overridesActive) =>
        overridesActive || !policy.TierUnknown || policy.SkipAgeEviction && policy.MaxBytes > 0;

    /// <summary>Pure mapping from the local entitlement snapshot to the
    /// retention window + byte cap (decision #8; SPEC-003 Phase 7). No IO.
    /// An unreadable file skips age eviction, keeps <paramref name="lastValidMaxBytes"/>
    /// (0 when none) and leaves the tier unknown with the conservative floor.
    /// FREE gets <see cref="FreeRetention"/> with <see cref="DefaultMaxBytes"/>.
    /// PRO resolves the stored day count against
    /// <see cref="AllowedProRetentionDays"/>, then a stale snapshot's
    /// <paramref name="lastKnownProRetentionDays"/>, then
    /// <see cref="DefaultProRetentionDays"/>; a missing or non-positive byte
    /// cap becomes 0 (no byte cap). Any other tier, or none, is unknown: the
    /// floor window with <see cref="DefaultMaxBytes"/> and the floor as
    /// minimum age under the cap.</summary>
    public static Effective Resolve(
        RetentionPolicyState state,
        long? lastValidMaxBytes = null,
        string? lastKnownTier = null,
        int? lastKnownProRetentionDays = null)
    {
        if (state.Status == RetentionPolicyFileStatus.Unreadable)
        {
            // Tier is left null, so the result counts as unknown. ShouldSweep then allows a sweep
            // only under overrides or a positive carried-over byte cap.
            return new(
                TimeSpan.Zero,
                lastValidMaxBytes ?? 0,
                SkipAgeEviction: true,
                CapMinAge: UnknownTierRetentionFloor);
        }

        // A snapshot without a confirmed tier counts as stale, even when its status is Valid.
        var snapshotStale = state.Status != RetentionPolicyFileStatus.Valid ||
            state.ConfirmedPlanTier is null;
        var tier = snapshotStale
            ? RetentionPolicyFile.NormalizeTier(lastKnownTier)
            : state.ConfirmedPlanTier;

        switch (tier)
        {
            case "free":
                return new(FreeRetention,
                    MaxBytes: DefaultMaxBytes,
                    SkipAgeEviction: false, Tier: tier);
            case "pro":
                var requested = state.ProRetentionDays;
                // The stored day count wins even in a stale snapshot, and the last known value is
                // consulted only when stale. For example, a fresh snapshot storing 45, which is
                // not an allowed value, resolves to 90.
                var days = requested is { } d && AllowedProRetentionDays.Contains(d)
                    ? d
                    : snapshotStale && lastKnownProRetentionDays is { } lastDays &&
                        AllowedProRetentionDays.Contains(lastDays)
                        ? lastDays
                        : DefaultProRetentionDays;
                // A PRO cap that is missing, zero or negative becomes 0, which means no byte cap,
                // not the 5 GB default.
                var maxBytes = state.ProMaxBytes is > 0 and var b ? b : 0L;
                return new(TimeSpan.FromDays(days), maxBytes,
                    SkipAgeEviction: false, Tier: tier);
            default:
                // No Tier is set here, so TierUnknown is true, and the 30-day floor also protects
                // entries from cap eviction.
                return new(UnknownTierRetentionFloor, MaxBytes: DefaultMaxBytes,
                    SkipAgeEviction: false, CapMinAge: UnknownTierRetentionFloor);
        }
    }

    /// <summary>Parse a <c>--trash-retention DAYS</c> override: a non-negative
    /// day count up to 10 years, <c>0</c> meaning age eviction off. False on
    /// anything else.</summary>
    public static bool TryParseRetentionOverride(string? raw, out TimeSpan retention)
    {
        retention = default;
        if (!int.TryParse(raw, out var days) || days is < 0 or > 3650)
        {
            return false;
        }

        retention = TimeSpan.FromDays(days);
        return true;
    }

    /// <summary>Parse a <c>--trash-max-bytes BYTES</c> override: a non-negative
    /// byte count up to 1 TiB, <c>0</c> meaning no byte cap. False on anything
    /// else.</summary>
    public static bool TryParseMaxBytesOverride(string? raw, out long maxBytes)
    {
        maxBytes = 0;
        // The upper bound equals 1024^4 bytes. On a failed parse, TryParse itself leaves maxBytes
        // at 0.
        return long.TryParse(raw, out maxBytes)
            && maxBytes >= 0
            && maxBytes <= 1099511627776L;
    }

    /// <summary>One run's effective policy: a parsed <c>--trash-retention</c>
    /// override replaces the resolved window unless age eviction is skipped;
    /// a positive override shorter than <see cref="Effective.CapMinAge"/> is
    /// raised to it. A <c>--trash-max-bytes</c> override replaces the byte cap,
    /// <c>0</c> included.</summary>
    public static Effective ApplyOverrides(
        Effective policy,
        TimeSpan? retentionOverride,
        long? maxBytesOverride)
    {
        var retention = policy.Retention;
        // When age eviction is skipped, an override is ignored and Retention keeps its resolved
        // value, which is zero for an unreadable file.
        if (retentionOverride is { } r && !policy.SkipAgeEviction)
        {
            // The floor lifts only positive overrides. With an unknown tier, a 7-day override
            // becomes 30 days, but 0 stays 0 and turns age eviction off. Known tiers have a zero
            // CapMinAge, so their overrides pass through unchanged.
            retention = r > TimeSpan.Zero && r < policy.CapMinAge ? policy.CapMinAge : r;
        }

        return policy with
        {
            Retention = retention,
            MaxBytes = maxBytesOverride ?? policy.MaxBytes,
        };
    }

    /// <summary>True once protected bytes cross the local 5 GB floor or
    /// the containing volume reports under 2 GB free (SPEC-003 Phase 7,
    /// decision #8). Unknown (<c>null</c>) free space alone never notifies.</summary>
    public static bool ShouldNotifyOccupancy(long protectedBytes, long? volumeFreeBytes) =>
        protectedBytes > NoticeProtectedBytes
        || volumeFreeBytes is { } free && free < NoticeVolumeFreeBytes;

    /// <summary><c>Environment.GetEnvironmentVariable</c> can be blocked by
    /// sandboxing: a thrown security exception yields <c>null</c>, so the
    /// caller falls back to its default.</summary>
    private static string? SafeEnvironmentValue(string name)
    {
        try
        {
            return Environment.GetEnvironmentVariable(name);
        }
        catch (System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// One entry of the trash root considered for retention: its identity
    /// (the stored trash id), the catalog row's <c>deleted_at_utc</c>, and the
    /// size of its entry.
    /// </summary>
    /// <param name="IsIntermediateOverwrite">An
    /// intermediate overwrite has priority over ordinary history when the
    /// byte cap forces an eviction. False for everything else.</param>
    public readonly record struct Candidate(
        string Id,
        DateTimeOffset DeletedAtUtc,
        long SizeBytes,
        bool IsIntermediateOverwrite = false);

    /// <summary>
    /// The effective knobs (window and byte cap) following decision #8 for
    /// one sweep.
    /// </summary>
    /// <param name="SkipAgeEviction">True when age eviction does not apply,
    /// as for an unreadable local policy file.</param>
    /// <param name="CapMinAge">Minimum age an entry keeps even when the byte
    /// cap is exceeded — the conservative 30-day floor for an unknown tier
    /// (decision #8), zero where the tier is known.</param>
    public readonly record struct Effective(
        TimeSpan Retention,
        long MaxBytes,
        bool SkipAgeEviction,
        TimeSpan CapMinAge = default,
        string? Tier = null)
    {
        public bool TierUnknown => Tier is null;
    }

    /// <summary>
    /// The eviction plan for one retention pass, IO-free output of
    /// <see cref="Select"/>: age-expired entries first, then the size-cap
    /// overflow. An entry already selected by the age pass never appears in
    /// <see cref="OverCap"/>.
    /// </summary>
    public sealed record Plan(
        IReadOnlyList<Candidate> Expired,
        IReadOnlyList<Candidate> OverCap)
    {
        public static Plan Empty { get; } = new(
            Array.Empty<Candidate>(), Array.Empty<Candidate>());

        public IEnumerable<Candidate> All => Expired.Concat(OverCap);

        public int Count => Expired.Count + OverCap.Count;

        /// <summary>
        /// Each read enumerates both lists again.
        /// </summary>
        public long Bytes => All.Sum(c => c.SizeBytes);
    }

    /// <summary>
    /// Pure selection: given the candidates,
    /// the injected UTC now, the retention window, the byte cap and the
    /// minimum age under the cap (<paramref name="capMinAge"/>), return the
    /// eviction plan in one deterministic pass.
    /// Pass 1 (<b>age</b>): every candidate at least <paramref name="retention"/>
    /// old by <c>deleted_at_utc</c> is expired; a zero <paramref name="retention"/>
    /// disables this pass. Pass 2 (<b>size</b>): while the remaining candidates'
    /// total exceeds <paramref name="maxBytes"/>, intermediate overwrites and
    /// then ordinary history, each oldest-first, are added to the plan;
    /// candidates younger than a positive <paramref name="capMinAge"/> are
    /// skipped. A <paramref name="maxBytes"/> of zero disables byte eviction.
    /// No candidate ever appears twice. No mutation and no IO.
    /// </summary>
    public static Plan Select(
        IEnumerable<Candidate> candidates,
        DateTimeOffset nowUtc,
        TimeSpan retention,
        long maxBytes,
        TimeSpan capMinAge = default)
    {
        // The input is materialized so it is enumerated only once.
        var all = candidates.ToList();
        if (all.Count == 0)
        {
            return Plan.Empty;
        }

        var expired = new List<Candidate>();
        var remaining = new List<Candidate>();
        foreach (var candidate in all)
        {
            // The comparison is inclusive. With a 7-day window, an entry deleted exactly 7 days
            // before nowUtc expires.
            if (retention > TimeSpan.Zero && nowUtc - candidate.DeletedAtUtc >= retention)
            {
                expired.Add(candidate);
            }
            else
            {
                remaining.Add(candidate);
            }
        }

        if (maxBytes <= 0)
        {
            // A negative cap also disables byte eviction here, even though both parsers reject
            // negative values.
            return new Plan(expired, Array.Empty<Candidate>());
        }

        // Only the remaining candidates count toward the cap, because the age pass already removes
        // the expired bytes.
        var total = remaining.Sum(c => c.SizeBytes);
        if (total <= maxBytes)
        {
            return new Plan(expired, Array.Empty<Candidate>());
        }

        var overCap = new List<Candidate>();
        // Kind outranks age. An overwrite deleted yesterday goes before ordinary history deleted a
        // year ago, and only within each kind does the oldest go first.
        foreach (var candidate in remaining
            .OrderBy(c => c.IsIntermediateOverwrite ? 0 : 1)
            .ThenBy(c => c.DeletedAtUtc))
        {
            // The cap is checked before each addition, so selection stops at the first point where
            // the total is at or under the cap. For example, with a 5 GB cap and 6 GB remaining,
            // evicting a 2 GB entry ends the pass.
            if (total <= maxBytes)
            {
                break;
            }

            // This is continue rather than break: the order is by kind before age, so a young
            // overwrite under the minimum age can still be followed by older ordinary entries that
            // qualify. If every remaining candidate is too young, the plan can leave the total
            // above the cap.
            if (capMinAge > TimeSpan.Zero && nowUtc - candidate.DeletedAtUtc < capMinAge)
            {
                continue;
            }

            overCap.Add(candidate);
            total -= candidate.SizeBytes;
        }

        return new Plan(expired, overCap);
    }
}
