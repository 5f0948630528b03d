using System.Linq;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Credential selection for opening a Folder Access drawer: the account token is
/// used when present, otherwise the folder-scoped token, otherwise none.
/// </summary>
internal static class FolderAccessCredentialResolver
{
    internal static async System.Threading.Tasks.Task<string?> ResolveAsync(
        string folderId,
        System.Func<System.Threading.Tasks.Task<string?>> resolveAccountToken,
        System.Func<string, string?> resolveFolderToken)
    {
        // The account token is always requested first, so the folder token is only read when the
        // account has none.
        string? accountToken = await resolveAccountToken().ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(accountToken))
            return accountToken;

        string? folderToken = resolveFolderToken(folderId);
        // A blank folder token becomes null, so callers see a single "no credential" value.
        return string.IsNullOrWhiteSpace(folderToken) ? null : folderToken;
    }
}

/// <summary>
/// Decides whether an open Folder Access drawer refreshes its contract after a
/// folder change signal.
///
/// <para>
/// The drawer refreshes only when it is open, has no staged changes, and the changed
/// folder ids include the drawer's folder.
/// </para>
/// </summary>
internal static class FolderAccessDrawerRefreshPolicy
{
    /// <summary>
    /// An opening counts as the same only if no newer generation has started and the folder id
    /// still matches, ignoring case.
    /// </summary>
    internal static bool IsSameOpening(long capturedGeneration, long currentGeneration,
        string requestedFolderId, string currentFolderId)
        => capturedGeneration == currentGeneration
           && string.Equals(requestedFolderId, currentFolderId,
               System.StringComparison.OrdinalIgnoreCase);

    internal static bool ShouldRefresh(
        bool drawerIsOpen,
        bool drawerHasStagedChanges,
        string? drawerFolderId,
        System.Collections.Generic.IEnumerable<string>? changedFolderIds)
    {
        if (!drawerIsOpen)
            return false;
        // Staged changes block the refresh so that reloading the contract does not replace edits
        // the user has not applied.
        if (drawerHasStagedChanges)
            return false;
        // A blank drawer folder id never matches, even if the changed list holds blank ids.
        if (string.IsNullOrWhiteSpace(drawerFolderId))
            return false;
        // A null change list means nothing changed; an empty list gives false as well.
        if (changedFolderIds is null)
            return false;

        // Blank ids in the change list are skipped, and the match ignores case like the other
        // folder id checks.
        return changedFolderIds.Any(id =>
            !string.IsNullOrWhiteSpace(id)
            && string.Equals(id, drawerFolderId, System.StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// If the visible drawer is already loading the requested folder, the new open is
/// merged into that load instead of starting a second one.
/// </summary>
internal static class FolderAccessOpenPolicy
{
    /// <summary>
    /// Coalescing needs a visible drawer that is still loading the same folder. A blank pending id
    /// never merges, so the new open starts its own load.
    /// </summary>
    internal static bool ShouldCoalesce(
        bool drawerIsVisible,
        bool drawerIsLoading,
        string? pendingFolderId,
        string requestedFolderId)
        => drawerIsVisible
           && drawerIsLoading
           && !string.IsNullOrWhiteSpace(pendingFolderId)
           && string.Equals(pendingFolderId, requestedFolderId,
               System.StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Result of probing a folder agent's lock: its state and the owning process id.
/// </summary>
internal readonly record struct FolderAgentLockProbeResult(
    FolderAgentLockState State,
    int OwnerPid = 0);

/// <summary>
/// Folder and account generations captured when a lock probe started.
/// </summary>
internal readonly record struct FolderAgentLockProbeContext(
    long FolderGeneration,
    long AccountGeneration);

/// <summary>
/// Completion of one folder-agent lock probe, with the folder it was for and the
/// context it was started in.
/// </summary>
internal readonly record struct FolderAgentLockProbeCompletion(
    string FolderId,
    string FolderPath,
    FolderAgentLockProbeResult Result,
    FolderAgentLockProbeContext Context);
