namespace VellaTor.Core.Quota;

/// <summary>
/// The relay's one admission rule for byte quotas: a request fits when everything already counted
/// plus the request stays within the cap. A cap of zero or less means "no limit". Negative counts
/// (a ledger that briefly undercounts) are read as zero, and sums saturate instead of overflowing,
/// so a huge request is refused rather than wrapped into a small one.
/// </summary>
public static class QuotaGate
{
    /// <summary>Whether <paramref name="requested"/> bytes fit beside <paramref name="used"/> and <paramref name="reserved"/>.</summary>
    public static bool Allows(long used, long reserved, long requested, long cap) =>
        cap <= 0 || Sum(used, reserved, requested) <= cap;

    /// <summary>Whether <paramref name="requested"/> bytes fit beside three separately counted amounts.</summary>
    public static bool Allows(long committed, long other, long reserved, long requested, long cap) =>
        cap <= 0 || Sum(Sum(committed, other, reserved), requested, 0) <= cap;

    /// <summary>
    /// Staged bytes that still count: <paramref name="staged"/> minus the bytes a new upload of the
    /// same path would replace (<paramref name="superseded"/>), never below zero.
    /// </summary>
    public static long EffectiveStagedBytes(long staged, long superseded) =>
        Math.Max(0, Math.Max(0, staged) - Math.Max(0, superseded));

    /// <summary>
    /// How many bytes must be freed for <paramref name="requested"/> to fit: occupancy plus
    /// protected bytes plus the request, minus the cap; zero when it already fits or there is no cap.
    /// </summary>
    public static long Overflow(long occupancy, long protectedBytes, long requested, long cap)
    {
        if (cap <= 0) return 0;
        var total = Sum(occupancy, protectedBytes, requested);
        return total > cap ? total - cap : 0;
    }

    private static long Sum(long a, long b, long c)
    {
        var total = Math.Max(0, a);
        foreach (var part in new[] { b, c })
        {
            var value = Math.Max(0, part);
            total = total > long.MaxValue - value ? long.MaxValue : total + value;
        }
        return total;
    }
}
