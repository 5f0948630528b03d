using Microsoft.Data.Sqlite;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>A local mutation held in quarantine because it was observed before authorization.</summary>
internal sealed record AuthorizationQuarantineEntry(
    string RelativePath,
    string MutationKind,
    string? ContentHash,
    long? SizeBytes,
    long? LastWriteTicks,
    int AuthorizationEpoch,
    DateTimeOffset ObservedAtUtc,
    string? RelatedPath,
    long Revision,
    string? Incarnation = "");

internal readonly record struct AuthorizationEpochTransition(bool Changed, int Epoch);
internal readonly record struct LocalMutationAuthorizationObservation(int Epoch, bool Authorized);

internal static class AuthorizationMutationQuarantineReconciler
{
    /// <summary>
    /// Files are always quarantined. A directory is not quarantined when the state store already
    /// holds an authoritative marker for it.
    /// </summary>
    public static bool ShouldQuarantineCreatedPath(string relativePath, bool isDirectory, LocalStateStore stateStore)
        => !isDirectory || !HasAuthoritativeDirectoryMarker(relativePath, stateStore);

    public static IReadOnlyList<AuthorizationQuarantineEntry> ListActionable(
        AuthorizationMutationQuarantineStore mutationQuarantine,
        LocalStateStore stateStore)
    {
        // The first pass clears rows from the store itself. Afterwards the store is listed again,
        // so the returned list reflects those removals.
        foreach (var candidate in mutationQuarantine.ListActionable())
        {
            if (IsDirectoryMarkerPath(candidate.RelativePath))
            {
                // The marker is internal evidence that the parent was authoritative. It is never
                // user-actionable.
                mutationQuarantine.ClearAfterAuthoritativeApply(candidate);
                continue;
            }

            // Only watcher creates can be cleared by a marker. Every other kind stays actionable
            // for the later filters.
            if (!string.Equals(candidate.MutationKind, "watcher-create", StringComparison.Ordinal))
                continue;

            if (!HasAuthoritativeDirectoryMarker(candidate.RelativePath, stateStore))
                continue;

            // A create for a directory that already has an authoritative marker is not an
            // unauthorized mutation.
            mutationQuarantine.ClearAfterAuthoritativeApply(candidate);
        }

        return mutationQuarantine.ListActionable()
            // Internal marker rows are never exposed as user decisions.
            .Where(entry => !IsDirectoryMarkerPath(entry.RelativePath))
            // A removal of a path that never had stored authority has nothing to restore or retire.
            .Where(entry => !IsRemovalOfNeverSharedPath(entry, stateStore))
            .ToList();
    }

    /// <summary>
    /// Select the entries the user has to decide on. A delete whose path is an unrestorable
    /// path, or one of its ancestors, is already covered and left out.
    /// </summary>
    public static IReadOnlyList<AuthorizationQuarantineEntry> ListUserActionable(
        AuthorizationMutationQuarantineStore mutationQuarantine,
        LocalStateStore stateStore,
        IReadOnlyCollection<string> unrestorableRelativePaths,
        Func<string, bool>? isExcluded = null)
    {
        // When isExcluded is null every entry passes. An excluded entry survives only if it has a
        // non-empty related path that is not excluded, so a move out of an excluded area still
        // reaches the user.
        var actionable = ListActionable(mutationQuarantine, stateStore)
            .Where(entry => isExcluded?.Invoke(entry.RelativePath) != true
                // An excluded source is still kept when its related destination is not excluded.
                || (!string.IsNullOrEmpty(entry.RelatedPath) && isExcluded?.Invoke(entry.RelatedPath) != true))
            .ToList();

        // With nothing reported as unrestorable, no delete can be covered, so the ancestor set is
        // skipped.
        if (unrestorableRelativePaths.Count == 0)
            return actionable;

        var coveredRemovals = new HashSet<string>(StringComparer.Ordinal);
        foreach (var path in unrestorableRelativePaths)
        {
            // Trailing slashes are trimmed so "a/b/" and "a/b" produce the same key. The loop then
            // adds "a/b" and "a", and stops once no slash is left.
            var currentPath = ManifestShortfall.NormalizePathKey(path).TrimEnd('/');
            while (!string.IsNullOrWhiteSpace(currentPath))
            {
                // The reported path and each of its ancestors cover a delete observation.
                coveredRemovals.Add(currentPath);
                var slash = currentPath.LastIndexOf('/');
                if (slash < 0) break;
                currentPath = currentPath[..slash];
            }
        }

        // Only plain "delete" entries are filtered by coverage. A "rename-source-delete" is still
        // listed even when its path is unrestorable.
        return actionable
            .Where(entry => !string.Equals(entry.MutationKind, "delete", StringComparison.Ordinal)
                || !coveredRemovals.Contains(ManifestShortfall.NormalizePathKey(entry.RelativePath).TrimEnd('/')))
            .ToList();
    }

    /// <summary>
    /// A removal is hidden only when the path itself and every stored descendant lack both a
    /// positive version and a synced hash. One synced file under a directory keeps the directory's
    /// delete visible.
    /// </summary>
    private static bool IsRemovalOfNeverSharedPath(AuthorizationQuarantineEntry entry, LocalStateStore stateStore)
        => IsRemovalKind(entry.MutationKind)
            && stateStore.Get(entry.RelativePath) is not ({ Version: > 0 } or { LastSyncedHash: not null })
            && entry.RelativePath.Replace('\\', '/').TrimEnd('/') is var normalized
            && !string.IsNullOrWhiteSpace(normalized)
            // Without any synced descendant, this path never entered local authority.
            && !stateStore.ListByPrefix(normalized + "/").Any(descendant =>
                descendant.Version > 0 || descendant.LastSyncedHash is not null);

    private static bool IsRemovalKind(string mutationKind)
        => string.Equals(mutationKind, "delete", StringComparison.Ordinal)
            || string.Equals(mutationKind, "rename-source-delete", StringComparison.Ordinal);

    private const string DirectoryMarkerFileName = ".vellator.dir";

    private static bool HasAuthoritativeDirectoryMarker(string relativePath, LocalStateStore stateStore)
    {
        // Unlike the removal check, leading slashes are also trimmed here. An empty or root path
        // never has a marker.
        var normalized = relativePath.Replace('\\', '/').Trim('/');
        if (string.IsNullOrWhiteSpace(normalized)) return false;
        var markerPath = normalized + "/" + DirectoryMarkerFileName;
        // Only a marker with a synced hash counts as authority.
        return stateStore.Get(markerPath)?.LastSyncedHash is not null;
    }

    private static bool IsDirectoryMarkerPath(string relativePath)
        => relativePath.EndsWith("/" + DirectoryMarkerFileName, StringComparison.OrdinalIgnoreCase)
           || relativePath.Equals(DirectoryMarkerFileName, StringComparison.OrdinalIgnoreCase);
}
