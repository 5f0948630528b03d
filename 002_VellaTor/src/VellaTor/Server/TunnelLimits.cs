namespace VellaTor.Server;

/// <summary>
/// Admission (per-account and global) and idle-timeout policy for the tunnel
/// manager. Env-configurable, defaulted generously enough that a legitimate
/// user with many devices is rarely capped while a single account still cannot
/// monopolize the gateway.
/// </summary>
internal sealed record TunnelLimits(
    int MaxTunnelsPerAccount,
    int MaxTunnelsGlobal,
    TimeSpan? IdleTimeout)
{
    internal const int DefaultMaxTunnelsPerAccount = 64;
    internal const int DefaultMaxTunnelsGlobal = 4096;

    internal static TunnelLimits Default { get; } = new(
        DefaultMaxTunnelsPerAccount,
        DefaultMaxTunnelsGlobal,
        null);

    internal static TunnelLimits FromEnvironment(Func<string, string?>? read = null)
    {
        read ??= Environment.GetEnvironmentVariable;
        // An unparsable, zero or negative value leaves IdleTimeout null, the same as Default.
        var idle = int.TryParse(read("VELLATOR_TUNNEL_IDLE_TIMEOUT_MINUTES"), out var configuredIdle) && configuredIdle > 0
            ? TimeSpan.FromMinutes(configuredIdle)
            : (TimeSpan?)null;
        return new TunnelLimits(
            ParsePositive(read("VELLATOR_TUNNEL_MAX_PER_ACCOUNT"), DefaultMaxTunnelsPerAccount),
            ParsePositive(read("VELLATOR_TUNNEL_MAX_GLOBAL"), DefaultMaxTunnelsGlobal),
            idle);
    }

    /// <summary>
    /// Null, non-numeric, zero and negative values all use the fallback, so a limit is never below
    /// 1.
    /// </summary>
    internal static int ParsePositive(string? raw, int fallback)
        => int.TryParse(raw, out var value) && value > 0 ? value : fallback;
}
