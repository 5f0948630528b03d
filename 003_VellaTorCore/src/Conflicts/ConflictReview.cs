using System.Text.RegularExpressions;

namespace VellaTor.Core.Conflicts;

/// <summary>
/// Finds the conflict copies sync left in a folder for the user to review: files named by
/// <see cref="ConflictPathBuilder"/> ("name.conflict-stamp.ext", "name.conflict-stamp-2.ext").
/// The folder's own ".vellator" state directory is not searched.
/// </summary>
public static class ConflictReview
{
    private const string StateDirectoryName = ".vellator";

    private static readonly Regex ConflictName = new(
        @"\.conflict-[^.\\/]+(?:-\d+)?(?:\.[^.\\/]*)?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>How many conflict copies lie under <paramref name="rootPath"/>; 0 when it does not exist.</summary>
    public static int Count(string? rootPath) => Find(rootPath).Count;

    /// <summary>The full paths of the conflict copies under <paramref name="rootPath"/>; none when it does not exist.</summary>
    public static IReadOnlyList<string> Find(string? rootPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath)) return Array.Empty<string>();
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
        var found = new List<string>();
        var pending = new Stack<string>();
        pending.Push(rootPath);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            try
            {
                foreach (var file in Directory.EnumerateFiles(directory, "*", options))
                    if (IsConflictCopy(Path.GetFileName(file))) found.Add(file);
                foreach (var child in Directory.EnumerateDirectories(directory, "*", options))
                    if (!string.Equals(Path.GetFileName(child), StateDirectoryName, StringComparison.OrdinalIgnoreCase))
                        pending.Push(child);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A folder removed or locked while counting is skipped; the rest still counts.
            }
        }
        return found;
    }

    /// <summary>Whether <paramref name="fileName"/> has the shape of a conflict copy.</summary>
    private static bool IsConflictCopy(string? fileName) =>
        !string.IsNullOrEmpty(fileName) && ConflictName.IsMatch(fileName);
}
