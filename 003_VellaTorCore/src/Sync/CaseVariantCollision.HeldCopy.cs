using System.Text;

namespace VellaTor.Core.Sync;

/// <summary>
/// Resolves paths through sibling names that differ only by letter case or Unicode normalization.
/// </summary>
public static class CaseVariantCollision
{
    /// <summary>
    /// Rewrites <paramref name="relativePath"/> through the winning variant at the first segment that has case/NFC
    /// variants and is not itself the winner; returns null when every segment is already its own winner.
    /// </summary>
    public static string? FindSyncingVariant(
        string relativePath,
        Func<string, string, IReadOnlyCollection<string>> listSiblings,
        Func<string, bool> isTracked)
    {
        ArgumentNullException.ThrowIfNull(listSiblings);
        ArgumentNullException.ThrowIfNull(isTracked);

        // Backslashes become slashes and empty segments drop, so "a\\b//c/" yields segments a, b,
        // c; an empty or all-slash path yields none and returns null.
        var segments = relativePath
            .Replace('\\', '/')
            .Trim('/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        var parent = string.Empty;
        for (var i = 0; i < segments.Length; i++)
        {
            var name = segments[i];
            // Each segment is looked up under the parent as typed, not under a winner, because a
            // non-winning segment returns before the walk goes deeper.
            var variants = listSiblings(parent, name)
                .Where(sibling => NamesShareIdentity(sibling, name))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // A single variant is the name itself, so only a real collision of two or more
            // distinct spellings can redirect.
            if (variants.Count > 1)
            {
                // Tracking is tested on the full relative path of each candidate, so a tracked
                // variant beats an ordinally earlier untracked one.
                var winner = SelectWinner(variants, candidate => isTracked(JoinRelativePath(parent, candidate)));
                if (!string.Equals(winner, name, StringComparison.Ordinal))
                {
                    // Keep the rest of the path below the winning variant.
                    var remainder = string.Join('/', segments.Skip(i + 1));
                    return remainder.Length != 0
                        ? JoinRelativePath(JoinRelativePath(parent, winner), remainder)
                        : JoinRelativePath(parent, winner);
                }
            }

            parent = JoinRelativePath(parent, name);
        }

        return null;
    }

    /// <summary>
    /// The first tracked variant in ordinal order, or the ordinally first variant when none is tracked.
    /// </summary>
    public static string SelectWinner(IReadOnlyCollection<string> variants, Func<string, bool> isTracked)
    {
        var ordered = variants.OrderBy(variant => variant, StringComparer.Ordinal).ToList();
        // Ordering first makes the pick independent of how siblings were listed; ordered[0] throws
        // on an empty collection, so callers pass at least one variant.
        return ordered.FirstOrDefault(isTracked) ?? ordered[0];
    }

    public static string NameIdentity(string name) => name.Normalize(NormalizationForm.FormC);

    /// <summary>
    /// NFC first, then ordinal case-insensitive, so a precomposed and a decomposed "é" match, as do
    /// "Readme" and "README".
    /// </summary>
    public static bool NamesShareIdentity(string first, string second) => string.Equals(
        NameIdentity(first),
        NameIdentity(second),
        StringComparison.OrdinalIgnoreCase);

    private static string JoinRelativePath(string parent, string name) =>
        parent.Length == 0 ? name : $"{parent}/{name}";
}
