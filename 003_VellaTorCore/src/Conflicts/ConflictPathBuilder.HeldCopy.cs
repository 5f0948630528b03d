/*
 * Builds a sibling path for a conflicting copy of a file by inserting ".conflict-" and the stamp
 * before the extension, then asks the caller's existence check until a free name turns up.
 */
using System;
using System.IO;

namespace VellaTor.Core.Conflicts;

public static class ConflictPathBuilder
{
    public static string Build(string targetPath, string stamp, Func<string, bool> exists)
    {
        ArgumentNullException.ThrowIfNull(exists);
        var directory = Path.GetDirectoryName(targetPath) ?? string.Empty;
        var extension = Path.GetExtension(targetPath);
        var stem = Path.GetFileNameWithoutExtension(targetPath);
        var candidate = Path.Combine(directory, $"{stem}.conflict-{stamp}{extension}");
        // The first fallback is numbered 2, so "a.txt" with stamp "s" tries "a.conflict-s.txt",
        // then "a.conflict-s-2.txt", then "a.conflict-s-3.txt".
        var suffix = 2;
        while (exists(candidate))
        {
            candidate = Path.Combine(directory, $"{stem}.conflict-{stamp}-{suffix}{extension}");
            suffix++;
        }
        return candidate;
    }
}
