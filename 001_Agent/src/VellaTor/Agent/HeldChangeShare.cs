namespace VellaTor.Agent;

/// <summary>Makes a held local change eligible for sharing once its hold was released.</summary>
internal static class HeldChangeShare
{
    /// <summary>
    /// An action that makes <paramref name="relativePath" /> eligible for upload: its cached
    /// unchanged-content hash is forgotten (<paramref name="forgetCachedHash" />), so the next scan
    /// reads and stages it. It answers false while the path is still held as a case variant of a
    /// syncing spelling, which stays out of the upload.
    /// </summary>
    internal static Func<bool> MakeUploadEligible(
        string relativePath,
        LocalStateStore stateStore,
        Action<string> forgetCachedHash)
        => () =>
        {
            if (stateStore.HasCaseVariantHold(relativePath))
                return false;
            forgetCachedHash(relativePath);
            return true;
        };
}
