namespace VellaTor.Core.Quota;

/// <summary>
/// The one admission rule every relay ledger shares: what is already held plus what is asked for
/// must fit under the cap. A sum that would pass <see cref="long.MaxValue"/> is refused, so huge or
/// hostile sizes never wrap around into a pass. Callers decide what a non-positive cap
/// means (the staged-cap ledgers treat it as "no cap" before they get here).
/// </summary>
public static class QuotaGate
{
    /// <summary>True when committed + reserved + requested fits within <paramref name="capBytes"/>.</summary>
    public static bool Allows(long committedBytes, long reservedBytes, long requestedBytes, long capBytes) =>
        requestedBytes >= 0 && Fits(capBytes, committedBytes, reservedBytes, requestedBytes);

    /// <summary>Same rule with share-link bytes held apart from the staged bytes.</summary>
    public static bool Allows(
        long committedBytes,
        long shareLinkBytes,
        long reservedBytes,
        long requestedBytes,
        long capBytes) =>
        requestedBytes >= 0 && Fits(capBytes, committedBytes, shareLinkBytes, reservedBytes, requestedBytes);

    /// <summary>
    /// Staged bytes that count against a quota: bytes the new write supersedes (the same folder
    /// and path) are discounted, never below zero.
    /// </summary>
    public static long EffectiveStagedBytes(long stagedBytes, long supersededBytes) =>
        Math.Max(0, Math.Max(0, stagedBytes) - Math.Max(0, supersededBytes));

    /// <summary>
    /// How many bytes must be freed for <paramref name="requestedBytes"/> to fit: occupancy plus
    /// the protected bytes (which eviction cannot free but which still count) plus the request,
    /// less the cap; zero when it already fits.
    /// </summary>
    public static long Overflow(long occupancyBytes, long protectedBytes, long requestedBytes, long capBytes)
    {
        var total = Sum(occupancyBytes, protectedBytes, requestedBytes);
        return total <= capBytes ? 0 : total - Math.Max(0, capBytes);
    }

    /// <summary>True when the parts add up to at most the cap; a sum past long.MaxValue never fits.</summary>
    private static bool Fits(long capBytes, params long[] values)
    {
        long total = 0;
        foreach (var value in values)
        {
            var part = Math.Max(0, value);
            if (total > long.MaxValue - part)
                return false;
            total += part;
        }
        return total <= capBytes;
    }

    private static long Sum(params long[] values)
    {
        long total = 0;
        foreach (var value in values)
        {
            var part = Math.Max(0, value);
            total = total > long.MaxValue - part ? long.MaxValue : total + part;
        }
        return total;
    }
}
