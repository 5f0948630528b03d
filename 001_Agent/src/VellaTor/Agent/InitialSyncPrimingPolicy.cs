namespace VellaTor.Agent;

/// <summary>First-contact priming decides over the reconciled working tree.</summary>
internal static class InitialSyncPrimingPolicy
{
    /// <summary>A live tree with empty local ancestry needs bootstrap reconciliation.</summary>
    public static bool ShouldPrime(bool localStateIsEmpty, int localFileCount) =>
        localStateIsEmpty && localFileCount > 0;
}
