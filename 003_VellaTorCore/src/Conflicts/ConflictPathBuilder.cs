/*
 * Builds a sibling path for a conflicting copy by putting ".conflict-" and the stamp before the
 * extension, and adds a counter while that name is taken.
 */
namespace VellaTor.Core.Conflicts;

public static class ConflictPathBuilder
{
    public static string Build(string targetPath, string stamp, Func<string, bool> exists)
    {
        ArgumentNullException.ThrowIfNull(exists);
        var directory = Path.GetDirectoryName(targetPath) ?? string.Empty;
        var extension = Path.GetExtension(targetPath);
        var name = Path.GetFileNameWithoutExtension(targetPath);
        var candidate = Path.Combine(directory, name + ".conflict-" + stamp + extension);
        // Numbering starts at 2: for "a.txt" and stamp "s" it tries "a.conflict-s.txt", then
        // "a.conflict-s-2.txt", then "a.conflict-s-3.txt".
        var suffix = 2;
        while (exists(candidate))
        {
            candidate = Path.Combine(directory, $"{name}.conflict-{stamp}-{suffix}{extension}");
            suffix++;
        }
        return candidate;
    }
}
