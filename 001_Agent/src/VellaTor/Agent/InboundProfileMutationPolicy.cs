/*
 * Restricts file-system changes under a synced root to an explicit set of relative paths, and
 * refuses any path that the profile exclusion reserves. Construction canonicalizes the paths,
 * validates each one up front and captures identities for the root and for the existing ancestor
 * directories. An unlisted or reserved path therefore fails before anything is changed. The static
 * helpers build a single-use policy for one operation and pass it, with the captured root
 * identity, to RootedInboundMutation.
 */
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>Fail-closed authorization for rooted inbound profile mutation.</summary>
internal sealed class InboundProfileMutationPolicy
{
    private readonly string _root;
    private readonly string _rootIdentity;
    private readonly ProfileSyncExclusion _profiles;
    private readonly HashSet<string> _paths;
    private readonly InboundProfileCandidateUse _candidateUse;
    /// <summary>
    /// Maps each relative directory (forward slashes, with "" for the root) to the identity first
    /// observed for it, and later checks compare against that identity.
    /// </summary>
    private readonly Dictionary<string, string> _directories = new(StringComparer.Ordinal);
    internal InboundProfileMutationPolicy(string root, IEnumerable<string> paths,
        ProfileSyncExclusion? profiles = null,
        InboundProfileCandidateUse candidateUse = InboundProfileCandidateUse.VisiblePublication)
    {
        _candidateUse = candidateUse;
        _root = Path.GetFullPath(root);
        _profiles = profiles ?? ProfileSyncExclusion.Current;
        // Duplicates collapse after canonicalization, so two spellings of one path count once; an
        // empty set is refused just below.
        _paths = paths.Select(path => RelativeInboundPath.Parse(path).Canonical).ToHashSet(StringComparer.Ordinal);
        if (_paths.Count == 0)
            throw new ArgumentException("Mutation paths are required.", nameof(paths));
        _rootIdentity = RootedInboundMutation.CaptureRootIdentity(_root);
        _directories[""] = _rootIdentity;
        foreach (var checkedPath in _paths)
        {
            RequirePath(checkedPath);
            var fullPath = Path.Combine(_root, checkedPath.Replace('/', Path.DirectorySeparatorChar));
            // Starts at the path itself when it is an existing directory, otherwise at its parent,
            // and climbs until it reaches the root. Ancestors that do not exist yet are skipped,
            // so RequireDirectory records them later through TryAdd.
            for (var current = Directory.Exists(fullPath) ? fullPath : Path.GetDirectoryName(fullPath);
                current is not null && !string.Equals(current, _root, StringComparison.Ordinal);
                current = Path.GetDirectoryName(current))
            {
                if (!Directory.Exists(current))
                    continue;
                var relative = Path.GetRelativePath(_root, current).Replace('\\', '/');
                _directories[relative] = RootedInboundMutation.CaptureRootIdentity(current);
            }
        }
    }

    internal static void ApplyRemoteRename(string root, string source, string target,
        bool sameCaseAlias)
    {
        if (sameCaseAlias)
        {
            // Case-only renames go through CaseAliasRespelling instead of the no-replace move.
            CaseAliasRespelling.Apply(source, target, root);
            return;
        }
        MoveFile(root, source, target);
    }

    internal static void MoveFile(string root, string source, string target,
        ProfileSyncExclusion? profiles = null, bool createTargetParent = true)
    {
        var sourcePath = Path.GetRelativePath(root, source).Replace('\\', '/');
        var targetPath = Path.GetRelativePath(root, target).Replace('\\', '/');
        var policy = new InboundProfileMutationPolicy(root, [sourcePath, targetPath], profiles,
            InboundProfileCandidateUse.VisiblePublication);
        // A target of "a/b/c.txt" gives the parent "a/b", while a target directly in the root
        // gives an empty parent, so nothing is created.
        var parentPath = Path.GetDirectoryName(targetPath)?.Replace('\\', '/');
        if (createTargetParent && !string.IsNullOrEmpty(parentPath))
        {
            // The parent is admitted after construction, so it is in the allowed set when the
            // policy reaches EnsureDirectory; its own ancestors were not pre-captured.
            policy._paths.Add(RelativeInboundPath.Parse(parentPath).Canonical);
            RootedInboundMutation.EnsureDirectory(root, parentPath, policy);
        }
        // A false result becomes an IOException rather than a silent no-op.
        if (!RootedInboundMutation.MoveFileNoReplace(root, sourcePath, targetPath,
                policy._rootIdentity, policy))
            throw new IOException("The protected inbound move could not be completed without replacement.");
    }

    internal static void EnsureDirectory(string root, string relativeDirectory,
        ProfileSyncExclusion? profiles = null)
    {
        var policy = new InboundProfileMutationPolicy(root, [relativeDirectory], profiles,
            InboundProfileCandidateUse.VisiblePublication);
        RootedInboundMutation.EnsureDirectory(root, relativeDirectory, policy);
    }

    internal string RootIdentity => _rootIdentity;

    internal void RequirePath(string relativePath)
    {
        var canonical = RelativeInboundPath.Parse(relativePath).Canonical;
        var isCheckedPath = _paths.Contains(canonical);
        var isReserved = _profiles.TryGetReason(Path.Combine(_root,
                canonical.Replace('/', Path.DirectorySeparatorChar)), _root,
            out _);
        // Both conditions apply: a path outside the constructor's set fails even when unreserved,
        // and a listed path fails whenever the exclusion reports any reason.
        if (!isCheckedPath || isReserved)
            throw new UnsafeInboundMutationPathException(canonical);
    }

    internal void RequireDirectory(string rootIdentity, string directoryIdentity,
        string relativeDirectory, string relativeTarget)
    {
        RequirePath(relativeTarget);
        var directory = Path.GetFullPath(Path.Combine(_root,
            relativeDirectory.Replace('/', Path.DirectorySeparatorChar)));
        var target = Path.GetFullPath(Path.Combine(_root,
            relativeTarget.Replace('/', Path.DirectorySeparatorChar)));
        // Fails if the caller's root identity is stale, the root changed since construction, the
        // directory's live identity differs from the caller's, it differs from the identity
        // recorded for that relative directory, or the exclusion protects it.
        if (rootIdentity != _rootIdentity || RootedInboundMutation.CaptureRootIdentity(_root) != _rootIdentity ||
            RootedInboundMutation.CaptureRootIdentity(directory) != directoryIdentity ||
            _directories.TryGetValue(relativeDirectory, out var expectedIdentity) &&
                expectedIdentity != directoryIdentity ||
            _profiles.IsProtectedDirectoryIdentity(directoryIdentity, directory, target))
            throw new UnsafeInboundMutationPathException(relativeTarget);
        // The first identity wins, so later calls for the same directory must match it.
        _directories.TryAdd(relativeDirectory, directoryIdentity);
    }

    internal void RequireCandidate(Stream reader)
    {
        // Only VisiblePublication inspects the stream contents; other candidate uses accept any
        // payload.
        if (_candidateUse == InboundProfileCandidateUse.VisiblePublication &&
            ProfileSyncExclusion.IsAccountSessionPayload(reader))
            throw new ProtectedProfilePayloadException();
    }
}
