using System.Text;

namespace VellaTor.Core.Sync;

/// <summary>
/// Detects same-folder names that resolve to the same remote path through a server's
/// case-insensitive store but are stored as distinct local files on a case-sensitive volume.
/// The store's single tracking row for that path cannot denote the remote file that the user
/// did not edit, so a competing variant is an integrity collision. It is checked for the file
/// and every ancestor directory before a path reaches the engine.
/// </summary>
public static class CaseVariantCollision
{
    /// <summary>
    /// Returns the path rewritten so the first component whose case-variant group is won by a
    /// different spelling uses the winner, with the remaining components appended unchanged.
    /// Returns null when no component has a competing variant or the caller's spelling wins at
    /// every level.
    /// </summary>
    public static string? FindSyncingVariant(
        string relativePath,
        Func<string, string, IReadOnlyCollection<string>> listSiblings,
        Func<string, bool> isTracked)
    {
        ArgumentNullException.ThrowIfNull(listSiblings);
        ArgumentNullException.ThrowIfNull(isTracked);

        var components = relativePath.Replace('\\', '/')
            .Trim('/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries);

        var parent = string.Empty;
        for (var i = 0; i < components.Length; i++)
        {
            var name = components[i];
            // Ordinal Distinct keeps a listing that repeats the same spelling from counting as a
            // collision; only spellings that differ count.
            var variants = listSiblings(parent, name)
                .Where(sibling => NamesShareIdentity(sibling, name))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (variants.Count > 1)
            {
                var winner = SelectWinner(variants, sibling => isTracked(Join(parent, sibling)));
                // When the caller's spelling is the winner the walk continues, because a deeper
                // component may still collide.
                if (!string.Equals(winner, name, StringComparison.Ordinal))
                {
                    var suffix = string.Join('/', components.Skip(i + 1));
                    // Example: for "Docs/a.txt" with siblings "Docs" and "docs", where only "docs"
                    // is tracked, the result is "docs/a.txt".
                    return suffix.Length == 0 ? Join(parent, winner) : Join(Join(parent, winner), suffix);
                }
            }

            parent = Join(parent, name);
        }

        return null;
    }

    public static string SelectWinner(
        IReadOnlyCollection<string> variants,
        Func<string, bool> isTracked)
    {
        // Ordinal ordering makes the pick independent of listing order: the first tracked variant
        // wins, otherwise the ordinal-smallest (e.g. "Readme" before "readme"). An empty
        // collection throws at ordered[0].
        var ordered = variants.OrderBy(variant => variant, StringComparer.Ordinal).ToList();
        return ordered.FirstOrDefault(isTracked) ?? ordered[0];
    }

    /// <summary>
    /// NFC makes a precomposed accented letter and its base-plus-combining-mark form the same
    /// identity before the case-insensitive compare.
    /// </summary>
    public static string NameIdentity(string name) => name.Normalize(NormalizationForm.FormC);

    public static bool NamesShareIdentity(string first, string second)
        => string.Equals(NameIdentity(first), NameIdentity(second), StringComparison.OrdinalIgnoreCase);

    private static string Join(string parent, string name)
        => parent.Length == 0 ? name : parent + "/" + name;
}
