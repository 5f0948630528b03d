using System.Runtime.Versioning;

namespace VellaTor.Core.Sync;

/// <summary>One existing root that a candidate root collides with.</summary>
/// <param name="Index">
/// Position of the candidate: its index in the requested collection, or
/// <c>-1</c> when it is evaluated on its own.
/// </param>
/// <param name="Path">The candidate path as the caller supplied it.</param>
/// <param name="ConflictingIndex">Position of the existing root it collides with.</param>
/// <param name="ConflictingPath">The existing root's path as the caller supplied it.</param>
/// <param name="Relation">How the two overlap. Never <see cref="SyncRootRelation.Unrelated"/>.</param>
public sealed record SyncRootConflict(
    int Index,
    string Path,
    int ConflictingIndex,
    string ConflictingPath,
    SyncRootRelation Relation);

/// <summary>
/// The outcome of settling a set of candidate roots against one another.
/// </summary>
/// <param name="KeptIndexes">
/// Indexes of the roots that survive, in their original order. A kept root
/// never overlaps another kept root.
/// </param>
/// <param name="Conflicts">
/// One entry per dropped root, in the order they were dropped. Each names the
/// kept root that superseded it, so a UI or a log line can say exactly why.
/// </param>
public sealed record SyncRootPartition(
    IReadOnlyList<int> KeptIndexes,
    IReadOnlyList<SyncRootConflict> Conflicts);

/// <summary>
/// Decides whether two client sync roots <em>collide</em> &#8212; that is, whether
/// one of them is the same as, contains, or is contained by the other.
///
/// <para>Each path is made absolute (<see cref="Path.GetFullPath(string)"/>),
/// passed through an optional link resolver
/// (<see cref="ResolveDirectoryLinks"/> fits that role), has its separators
/// unified, and has trailing separators stripped. Paths are then compared
/// segment-wise: case-insensitively on macOS and Windows, case-sensitively on
/// Linux.</para>
/// </summary>
public static class SyncRootOverlapPolicy
{
    /// <summary>
    /// Whether the active filesystem treats <c>/Data/Client</c> and
    /// <c>/data/client</c> as different folders. <c>true</c> on Linux only.
    /// </summary>
    public static bool PathsAreCaseSensitive => OperatingSystem.IsLinux();

    /// <summary>The ordinal comparison that goes with <see cref="PathsAreCaseSensitive"/>.</summary>
    private static StringComparison Comparison =>
        PathsAreCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    /// <summary>
    /// Produces the canonical comparison key for a path: absolute,
    /// passed through the supplied link resolver, separator-unified, and
    /// without a trailing separator.
    /// </summary>
    public static string Normalize(string path, Func<string, string>? linkResolver = null)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        // Surrounding whitespace would otherwise make " /a" and "/a" distinct keys. GetFullPath
        // also folds "." and ".." segments and anchors relative paths to the current directory.
        var trimmed = path.Trim();
        string absolute;
        try
        {
            absolute = Path.GetFullPath(trimmed);
        }
        catch (Exception ex) when (
            ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Not every string is a legal path. Fall back to the trimmed
            // spelling rather than throwing out of Partition on one bad string.
            absolute = trimmed;
        }

        // The resolver normally sees an absolute path. After the fallback above, it sees only the
        // trimmed spelling.
        var resolved = ResolveLinks(absolute, linkResolver);

        // The alternate separator is unified before trimming so that "C:/x/" and "C:\x" give the
        // same key on Windows. Without the trailing trim, "/a/b/" would not equal "/a/b", and the
        // boundary check in Contains would look at the wrong character.
        return resolved
            .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
            .TrimEnd(Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Applies the supplied link resolver (if any) to the absolute path.
    /// Falls back to the absolute path when the resolver returns nothing
    /// or throws.
    /// </summary>
    private static string ResolveLinks(string absolute, Func<string, string>? linkResolver)
    {
        if (linkResolver is not null)
        {
            try
            {
                var resolved = linkResolver(absolute);
                // A blank result from the resolver is treated as "no answer" rather than as an
                // empty key.
                return string.IsNullOrWhiteSpace(resolved) ? absolute : resolved;
            }
            catch
            {
                return absolute;
            }
        }
        return absolute;
    }

    /// <summary>
    /// A link resolver for <see cref="Normalize"/>. Walks the path from its root and, the moment
    /// an existing directory is reached that is a link, redirects onto its final
    /// target and continues from there. After a redirect it re-examines the
    /// path from its root, so a link reached through another link is followed too.
    ///
    /// <para>This never creates or copies anything &#8212; it only asks where an
    /// existing link points. At most 16 redirects are followed.</para>
    ///
    /// <para>Returns the absolute path unchanged when no component is a link, and
    /// the input unchanged when the path cannot be examined.</para>
    /// </summary>
    public static string ResolveDirectoryLinks(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            var absolute = Path.GetFullPath(path.Trim());

            // Each pass redirects at one link and then rescans from the root, so a chain of n
            // nested links uses n passes.
            const int maxRedirects = 16; // A cycle cannot spin forever.

            for (var redirect = 0; redirect < maxRedirects; redirect++)
            {
                var root = Path.GetPathRoot(absolute);
                if (string.IsNullOrEmpty(root))
                {
                    return absolute;
                }

                // RemoveEmptyEntries drops the empty pieces that doubled separators would produce.
                var relative = absolute[root.Length..];
                var components = relative.Split(
                    [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                    StringSplitOptions.RemoveEmptyEntries);

                var current = root;
                var redirected = false;

                for (var i = 0; i < components.Length; i++)
                {
                    // current grows lexically from the root. It is spliced onto a real target only
                    // after a link is found.
                    current = Path.Combine(current, components[i]);
                    var info = new DirectoryInfo(current);

                    // A link whose target is missing has Exists false but LinkTarget set. Such a
                    // link is still resolved rather than treated as the end of the path.
                    if (!info.Exists && info.LinkTarget is null)
                    {
                        // Does not exist and is not a link: nothing further to resolve.
                        break;
                    }

                    FileSystemInfo? target;
                    try
                    {
                        // If the chain of links cannot be followed, the path reached before this
                        // component is returned.
                        target = info.ResolveLinkTarget(returnFinalTarget: true);
                    }
                    catch (IOException)
                    {
                        return absolute;
                    }

                    // ResolveLinkTarget returns null for a directory that is not a link.
                    if (target is null)
                    {
                        // Plain directory. Keep walking lexically.
                        continue;
                    }

                    // Splice the tail back onto the resolved target; the next pass
                    // re-examines the result, since the target may itself hold a link.
                    var rebuilt = target.FullName;
                    // Only the components after the link are carried over. For "/a/link/x" with
                    // link pointing to "/mnt/t", the result is "/mnt/t/x".
                    for (var rest = i + 1; rest < components.Length; rest++)
                    {
                        rebuilt = Path.Combine(rebuilt, components[rest]);
                    }

                    var resolved = Path.GetFullPath(rebuilt);
                    // This only catches a redirect that lands back on the same spelling. Longer
                    // cycles are bounded by maxRedirects.
                    if (string.Equals(resolved, absolute, Comparison))
                    {
                        // A link resolving to itself is a loop, not progress. Stop rather
                        // than spin.
                        return absolute;
                    }

                    absolute = resolved;
                    redirected = true;
                    break;
                }

                // Leaving the inner loop without a redirect means either every component was plain
                // or a missing component ended the walk.
                if (!redirected)
                {
                    // No component was a link: the path is the answer.
                    return absolute;
                }
            }

            // Hit the redirect cap. Return the path reached so far rather than
            // hang the comparison.
            return absolute;
        }
        catch
        {
            // On any failure the caller's original string is returned, untrimmed and possibly
            // relative.
            return path;
        }
    }

    /// <summary>
    /// Classifies how two candidate roots overlap, normalizing them first.
    /// </summary>
    public static SyncRootRelation Relate(string left, string right, Func<string, string>? linkResolver = null)
        => RelateNormalized(Normalize(left, linkResolver), Normalize(right, linkResolver));

    /// <summary>Classifies how two roots that are already <see cref="Normalize">normalized</see> overlap.</summary>
    public static SyncRootRelation RelateNormalized(string left, string right)
    {
        if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
        {
            // Blank inputs both normalize to empty; treat them as the same
            // rather than claiming one contains the other.
            if (left.Length == 0 && right.Length == 0) return SyncRootRelation.Same;
        }

        // Equality is tested first because Contains requires the inner path to be strictly longer.
        if (string.Equals(left, right, Comparison))
        {
            return SyncRootRelation.Same;
        }

        // Ancestor means left contains right, and Descendant means the reverse.
        if (Contains(left, right))
        {
            return SyncRootRelation.Ancestor;
        }

        if (Contains(right, left))
        {
            return SyncRootRelation.Descendant;
        }

        return SyncRootRelation.Unrelated;
    }

    /// <summary>True when the two roots collide in either direction or are the same.</summary>
    public static bool Overlaps(string left, string right, Func<string, string>? linkResolver = null)
        => Relate(left, right, linkResolver) != SyncRootRelation.Unrelated;

    /// <summary>
    /// True when <paramref name="outer"/> strictly contains <paramref name="inner"/>.
    /// Both are normalized and absolute. The boundary check requires the
    /// character after the outer prefix to be a separator, so <c>.../client</c>
    /// does not "contain" the sibling <c>.../client2</c>.
    /// </summary>
    private static bool Contains(string outer, string inner)
        => inner.Length > outer.Length
           && inner[outer.Length] == Path.DirectorySeparatorChar
           && inner.AsSpan(0, outer.Length).Equals(outer.AsSpan(), Comparison);

    /// <summary>
    /// Returns the first existing root that <paramref name="candidate"/> collides
    /// with, or <c>null</c> when it collides with none. Blank existing roots are
    /// skipped.
    /// </summary>
    public static SyncRootConflict? FindConflict(
        string candidate,
        IReadOnlyList<string> existingRoots,
        Func<string, string>? linkResolver = null)
    {
        ArgumentNullException.ThrowIfNull(existingRoots);

        // A blank candidate never conflicts with anything. An empty list skips normalization and
        // calls no resolver.
        if (string.IsNullOrWhiteSpace(candidate) || existingRoots.Count == 0)
        {
            return null;
        }

        var normalizedCandidate = Normalize(candidate, linkResolver);
        for (var i = 0; i < existingRoots.Count; i++)
        {
            var existing = existingRoots[i];
            // Blank existing roots are skipped before normalization, so they can never be reported
            // as the conflicting root.
            if (string.IsNullOrWhiteSpace(existing))
            {
                continue;
            }

            var relation = RelateNormalized(normalizedCandidate, Normalize(existing, linkResolver));
            if (relation != SyncRootRelation.Unrelated)
            {
                // -1 marks a candidate that does not come from a collection.
                return new SyncRootConflict(-1, candidate, i, existing, relation);
            }
        }

        return null;
    }

    /// <summary>A user-facing explanation of why a folder was refused.</summary>
    public static string Describe(SyncRootConflict conflict)
    {
        ArgumentNullException.ThrowIfNull(conflict);

        // The default arm handles Unrelated and any undefined value. Conflicts built in this class
        // never carry Unrelated.
        var relation = conflict.Relation switch
        {
            SyncRootRelation.Same => "is the same folder as",
            SyncRootRelation.Ancestor => "contains",
            SyncRootRelation.Descendant => "is inside",
            _ => "overlaps",
        };

        return $"This folder ({conflict.Path}) {relation} another folder already syncing on this device "
            + $"({conflict.ConflictingPath}). A folder can only belong to one sync root. "
            + "Choose a different folder, or remove the other one first.";
    }

    /// <summary>
    /// Settles <paramref name="roots"/> against one another in order: a root is
    /// kept unless it overlaps a root kept before it, in which case it is recorded
    /// as a conflict. Blank roots are neither kept nor recorded.
    /// </summary>
    public static SyncRootPartition Partition(IReadOnlyList<string> roots, Func<string, string>? linkResolver = null)
    {
        ArgumentNullException.ThrowIfNull(roots);

        var kept = new List<int>();
        var conflicts = new List<SyncRootConflict>();

        // Each root is normalized once, so the resolver runs once per root rather than once per
        // pair. Blank roots are normalized too, but they are skipped below.
        var normalized = new string[roots.Count];
        for (var i = 0; i < roots.Count; i++)
        {
            normalized[i] = Normalize(roots[i], linkResolver);
        }

        for (var i = 0; i < roots.Count; i++)
        {
            // The test uses the raw input, not its key, so a whitespace-only root is dropped
            // silently and never appears in Conflicts.
            if (string.IsNullOrWhiteSpace(roots[i]))
            {
                continue;
            }

            var conflictingIndex = -1;
            var relation = SyncRootRelation.Unrelated;
            // Only kept roots are compared, and the first match in kept order wins, so a dropped
            // root never causes a later drop. For ["/a", "/a/b", "/a/b/c"], both later roots
            // report index 0 as Descendant.
            foreach (var keptIndex in kept)
            {
                var candidateRelation = RelateNormalized(normalized[i], normalized[keptIndex]);
                if (candidateRelation != SyncRootRelation.Unrelated)
                {
                    conflictingIndex = keptIndex;
                    relation = candidateRelation;
                    break;
                }
            }

            if (conflictingIndex >= 0)
            {
                // Relation reads from the dropped root's side. For ["/a/b", "/a"], the entry for
                // "/a" says Ancestor, because it contains the kept "/a/b".
                conflicts.Add(new SyncRootConflict(i, roots[i], conflictingIndex, roots[conflictingIndex], relation));
            }
            else
            {
                kept.Add(i);
            }
        }

        return new SyncRootPartition(kept, conflicts);
    }
}
