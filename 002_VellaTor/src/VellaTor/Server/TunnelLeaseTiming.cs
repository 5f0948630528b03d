namespace VellaTor.Server;

/// <summary>
/// Timing for established-tunnel access revalidation.
///
/// A missed plan entitlement write, entitlement-sweeper pass, or refresh-session
/// revocation is an access-integrity problem, not a transport event.
/// <see cref="Legacy"/> keeps a fixed 5-second cadence with a 30-second grace
/// while bounding how long each re-evaluation may block.
/// </summary>
internal sealed record TunnelLeaseTiming(
    TimeSpan MinInterval,
    TimeSpan MaxInterval,
    TimeSpan CheckTimeout,
    TimeSpan RevalidationGrace)
{
    /// <summary>
    /// These are the FromEnvironment defaults. Legacy uses its own fixed values.
    /// </summary>
    internal const int DefaultMinIntervalSeconds = 30;
    internal const int DefaultMaxIntervalSeconds = 60;

    /// <summary>Timing used when no timing is supplied.</summary>
    internal static TunnelLeaseTiming Legacy { get; } = new(
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(30));

    internal static TunnelLeaseTiming FromEnvironment(Func<string, string?>? read = null)
    {
        read ??= Environment.GetEnvironmentVariable;
        var min = int.TryParse(read("VELLATOR_TUNNEL_LEASE_MIN_SECONDS"), out var configuredMin) && configuredMin > 0
            ? configuredMin : DefaultMinIntervalSeconds;
        var max = int.TryParse(read("VELLATOR_TUNNEL_LEASE_MAX_SECONDS"), out var configuredMax) && configuredMax > 0
            ? configuredMax : DefaultMaxIntervalSeconds;
        // Keeps the range from being inverted. For example, min=90 with max unset (60) makes max
        // 90.
        max = Math.Max(min, max);
        // A renewal must receive more than one full failed-refresh interval
        // after the nominal deadline before a bounded outage closes a tunnel.
        return new TunnelLeaseTiming(
            TimeSpan.FromSeconds(min),
            TimeSpan.FromSeconds(max),
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(Math.Max(DefaultMinIntervalSeconds, max * 2)));
    }

    internal TimeSpan NextInterval()
    {
        // Picks a value uniformly in [Min, Max). The default gives 30–60s; equal bounds give a
        // fixed interval.
        var span = MaxInterval - MinInterval;
        return span <= TimeSpan.Zero
            ? MinInterval
            : MinInterval + TimeSpan.FromTicks((long)(Random.Shared.NextDouble() * span.Ticks));
    }
}
