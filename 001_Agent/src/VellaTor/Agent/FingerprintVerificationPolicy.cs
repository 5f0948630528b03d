namespace VellaTor.Agent;

/// <summary>
/// Which synced rows a verification epoch still has to check by content: a row is due until it was
/// verified in this epoch (<see cref="LocalStateEntry.DeepVerifiedEpoch" />).
/// </summary>
internal static class FingerprintVerificationPolicy
{
    internal static bool IsDue(LocalStateEntry? recorded, int epoch)
        => recorded is not null && recorded.DeepVerifiedEpoch != epoch;
}
