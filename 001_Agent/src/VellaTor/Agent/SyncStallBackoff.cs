namespace VellaTor.Agent;

/// <summary>
/// Escalating delay for work that keeps stalling: the base delay doubles with each attempt
/// (attempt 1 waits the base) and never exceeds the cap.
/// </summary>
internal static class SyncStallBackoff
{
    internal static int NextDelaySeconds(int baseDelaySeconds, int attempt, int maxDelaySeconds)
    {
        if (baseDelaySeconds <= 0)
            return 0;
        var cap = Math.Max(baseDelaySeconds, maxDelaySeconds);
        // Doubling stops once the cap is reached, so a long run of attempts cannot overflow.
        long delay = baseDelaySeconds;
        for (var step = 1; step < attempt && delay < cap; step++)
            delay *= 2;
        return (int)Math.Min(delay, cap);
    }
}
