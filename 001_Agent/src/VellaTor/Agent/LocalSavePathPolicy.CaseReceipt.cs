namespace VellaTor.Agent;

internal static partial class LocalSavePathPolicy
{
    /// <summary>
    /// Applies the relay's receipt for a case-only rename of a file (<paramref name="oldFullPath" />
    /// to <paramref name="newFullPath" />): once <paramref name="verifySource" /> confirms the old
    /// spelling still holds the announced content, the state store retires the old spelling at
    /// <paramref name="sourceVersion" />/<paramref name="sourceHash" /> and the held delete of the
    /// old spelling is settled. Paths outside the root are left alone.
    /// </summary>
    internal static void ApplyAcceptedCaseReceipt(
        string oldFullPath,
        string newFullPath,
        string rootFolder,
        LocalStateStore stateStore,
        AuthorizationMutationQuarantineStore quarantine,
        string receipt,
        int sourceVersion,
        string sourceHash,
        Func<bool> verifySource)
    {
        if (!global::Program.TryGetRelativePath(rootFolder, oldFullPath, out var oldRelativePath)
            || !global::Program.TryGetRelativePath(rootFolder, newFullPath, out var newRelativePath))
        {
            return;
        }
        var retired = false;
        var settled = quarantine.TryCompleteLocalCaseRenameSource(
            oldRelativePath,
            newRelativePath,
            receipt,
            () => verifySource()
                && (retired = stateStore.TryRetireCaseSpelling(oldRelativePath, newRelativePath, sourceVersion, sourceHash)));
        // No held delete at the old spelling: the receipt still retires the old spelling.
        if (!settled && !retired && verifySource())
            stateStore.TryRetireCaseSpelling(oldRelativePath, newRelativePath, sourceVersion, sourceHash);
    }
}
