namespace VellaTor.Agent;

/// <summary>
/// How many content verifications one scan pass may spend; shared by the scan's workers, so a
/// large folder is verified over several passes instead of in one long read.
/// </summary>
internal sealed class FingerprintVerificationBudget
{
    private int _remaining;

    internal FingerprintVerificationBudget(int verifications)
    {
        _remaining = Math.Max(0, verifications);
    }

    /// <summary>Takes one verification from the budget; false once it is spent.</summary>
    internal bool TryAcquire()
    {
        while (true)
        {
            var remaining = Volatile.Read(ref _remaining);
            if (remaining <= 0)
                return false;
            if (Interlocked.CompareExchange(ref _remaining, remaining - 1, remaining) == remaining)
                return true;
        }
    }
}
