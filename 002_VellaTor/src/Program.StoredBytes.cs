internal partial class Program
{
    /// <summary>
    /// Adds two stored-byte totals the way quota math must: a negative total is a bug and throws,
    /// and an overflow clamps to <see cref="long.MaxValue"/> so a limit comparison never sees a
    /// wrapped negative.
    /// </summary>
    internal static long AddStoredBytes(long left, long right)
    {
        if (left < 0 || right < 0)
            throw new ArgumentOutOfRangeException(left < 0 ? nameof(left) : nameof(right), "Stored byte totals must be non-negative.");
        return left > long.MaxValue - right ? long.MaxValue : left + right;
    }
}
