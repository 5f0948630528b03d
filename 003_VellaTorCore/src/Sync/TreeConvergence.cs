using System.Security.Cryptography;

namespace VellaTor.Core.Sync;

/// <summary>
/// Recursive byte equality check between two directory trees. Files are compared by
/// relative path; a file present in only one tree is a divergence. Each common file is
/// checked size-first (cheap) then by SHA-256.
/// </summary>
public static class TreeConvergence
{
    public enum DivergenceKind
    {
        MissingOnLeft,
        MissingOnRight,
        SizeDiffers,
        ContentDiffers,
    }

    public sealed record Divergence(string RelativePath, DivergenceKind Kind, string Detail)
    {
        public override string ToString() => RelativePath + ": " + Detail;
    }

    /// <summary>
    /// True if the path is part of VellaTor control/trash scaffolding
    /// (.foldpair*, .vellator*, .trash*, *.tombstone) rather than user data.
    /// </summary>
    public static bool IsControlOrTrashPath(string relativePath)
    {
        // A null or empty path is never treated as scaffolding, so it is kept.
        if (string.IsNullOrEmpty(relativePath))
        {
            return false;
        }
        // Inspect every path component and the final file name.
        var components = relativePath.Split('/', '\\');
        foreach (var component in components)
        {
            // Prefix match on any component, case-insensitive: a folder such as .trash hides
            // everything below it, and names like .trashbin or .FoldPair-state match too.
            if (component.StartsWith(".foldpair", StringComparison.OrdinalIgnoreCase)
                || component.StartsWith(".vellator", StringComparison.OrdinalIgnoreCase)
                || component.StartsWith(".trash", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        // Split always yields at least one element. Only the last component is tested for
        // .tombstone, so a folder ending in .tombstone does not hide its contents.
        var fileName = components[^1];
        return fileName.EndsWith(".tombstone", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares the two trees and returns every divergence (empty list means
    /// converged), in ordinal order of relative path. <paramref name="ignore"/> (optional)
    /// drops matching relative paths; it defaults to <see cref="IsControlOrTrashPath"/>.
    /// </summary>
    public static IReadOnlyList<Divergence> Compare(string leftDir, string rightDir, Func<string, bool>? ignore = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(leftDir);
        ArgumentException.ThrowIfNullOrEmpty(rightDir);
        // A caller-supplied filter replaces this default rather than adding to it.
        ignore ??= IsControlOrTrashPath;

        var left = RelativeFiles(leftDir, ignore);
        var right = RelativeFiles(rightDir, ignore);
        var divergences = new List<Divergence>();

        // Ordinal keys are case-sensitive, so A.txt and a.txt are separate paths. Sorting keeps
        // the report order deterministic.
        var all = left.Keys.Union(right.Keys, StringComparer.Ordinal).OrderBy(p => p, StringComparer.Ordinal);
        foreach (var relative in all)
        {
            var onLeft = left.TryGetValue(relative, out var leftPath);
            // Every path comes from the union, so absence on the right implies presence on the
            // left.
            if (!right.TryGetValue(relative, out var rightPath))
            {
                divergences.Add(new Divergence(relative, DivergenceKind.MissingOnRight, "missing on right tree"));
                continue;
            }
            if (!onLeft)
            {
                divergences.Add(new Divergence(relative, DivergenceKind.MissingOnLeft, "missing on left tree"));
                continue;
            }

            // Comparing lengths first avoids hashing both files whenever their sizes differ.
            var leftSize = new FileInfo(leftPath!).Length;
            var rightSize = new FileInfo(rightPath!).Length;
            if (leftSize != rightSize)
            {
                divergences.Add(new Divergence(relative, DivergenceKind.SizeDiffers, $"size differs ({leftSize} vs {rightSize} bytes)"));
                continue;
            }

            var leftHash = HashFile(leftPath!);
            var rightHash = HashFile(rightPath!);
            if (!string.Equals(leftHash, rightHash, StringComparison.Ordinal))
            {
                divergences.Add(new Divergence(relative, DivergenceKind.ContentDiffers, $"content differs (sha256 {Short(leftHash)} vs {Short(rightHash)})"));
            }
        }

        return divergences;
    }

    /// <summary>True when the two trees are byte- and structure-identical (after ignore filtering).</summary>
    public static bool AreConverged(string leftDir, string rightDir, Func<string, bool>? ignore = null) =>
        Compare(leftDir, rightDir, ignore).Count == 0;

    /// <summary>
    /// Whole-tree convergence assertion: throws with an itemized divergence list
    /// if the trees differ.
    /// </summary>
    public static void AssertConverged(string leftDir, string rightDir, Func<string, bool>? ignore = null)
    {
        var divergences = Compare(leftDir, rightDir, ignore);
        if (divergences.Count == 0)
        {
            return;
        }
        var message = new System.Text.StringBuilder();
        message.Append(divergences.Count).Append(divergences.Count == 1 ? " tree divergence between " : " tree divergences between ")
            .Append('\'').Append(leftDir).Append("' and '").Append(rightDir).Append("':");
        foreach (var divergence in divergences)
        {
            message.Append("\n  - ").Append(divergence);
        }
        throw new InvalidOperationException(message.ToString());
    }

    private static Dictionary<string, string> RelativeFiles(string dir, Func<string, bool> ignore)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // A missing directory counts as an empty tree. Two missing trees converge, and against a
        // populated tree every file reports as missing.
        if (!Directory.Exists(dir))
        {
            return map;
        }
        foreach (var absolute in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            // Normalizing to '/' makes keys from both trees match and gives the filter one
            // separator.
            var relative = Path.GetRelativePath(dir, absolute).Replace('\\', '/');
            if (ignore(relative))
            {
                continue;
            }
            map[relative] = absolute;
        }
        return map;
    }

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// A 64-char SHA-256 hex string shows as its first 12 chars plus an ellipsis.
    /// </summary>
    private static string Short(string hex) => hex.Length > 12 ? hex[..12] + "…" : hex;
}
