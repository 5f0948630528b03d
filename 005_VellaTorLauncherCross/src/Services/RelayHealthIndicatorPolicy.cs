namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Converts authenticated probe observations into a stable UI/diagnostic state. A transient
/// miss never consumes the last known health; definite failures and healthy probes always do.
/// </summary>
internal sealed class RelayHealthIndicatorPolicy
{
    public int ConsecutiveMisses { get; private set; }

    /// <summary>
    /// Returns true or false for a definite result and null for a transient miss, meaning keep
    /// showing the previous state; only transient misses accumulate in ConsecutiveMisses.
    /// </summary>
    public bool? Observe(bool isHealthy, bool isTransient)
    {
        if (isHealthy)
        {
            ConsecutiveMisses = 0;
            return true;
        }
        if (!isTransient)
        {
            ConsecutiveMisses = 0;
            return false;
        }
        ++ConsecutiveMisses;
        return null;
    }
}
