namespace VellaTor.Agent;

/// <summary>A removed synced file and a present sibling that differ only by letter case.</summary>
internal static class CaseOnlyRespelling
{
    /// <summary>
    /// True when the removal of <paramref name="removedRelativePath" /> is the user respelling it
    /// as <paramref name="siblingRelativePath" />: the paths match ignoring case only, the sibling
    /// holds exactly the removed synced content, and the sibling is not itself held back as a
    /// separate case variant.
    /// </summary>
    internal static bool IsLocalRespelling(
        string removedRelativePath,
        string siblingRelativePath,
        string removedSyncedHash,
        string? siblingLocalHash,
        bool siblingHeldAsCaseVariant)
        => !siblingHeldAsCaseVariant
            && string.Equals(removedRelativePath, siblingRelativePath, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(removedRelativePath, siblingRelativePath, StringComparison.Ordinal)
            && siblingLocalHash is not null
            && string.Equals(removedSyncedHash, siblingLocalHash, StringComparison.OrdinalIgnoreCase);
}
