using System;
using System.Collections.Generic;
using System.IO;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Which folders may hold received files. A temporary folder (the user's temp path, /tmp,
/// /var/tmp and the macOS per-user temp tree) is refused, since the system may empty it and the
/// received files would be lost; isolated QA storage may allow it.
/// </summary>
internal static class ReceivedFolderSafety
{
    internal static bool IsAllowed(string? path, bool allowTemporary)
        => !string.IsNullOrWhiteSpace(path) && (allowTemporary || !IsTemporary(path));

    /// <summary>
    /// True when the path is one of the temporary roots or lies under one. A path that cannot be
    /// made absolute counts as temporary, so it is never committed.
    /// </summary>
    internal static bool IsTemporary(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        string full;
        try
        {
            full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            return true;
        }
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        foreach (var root in TemporaryRoots())
        {
            if (string.Equals(full, root, comparison)) return true;
            if (full.StartsWith(root + Path.DirectorySeparatorChar, comparison)) return true;
        }
        return false;
    }

    private static IEnumerable<string> TemporaryRoots()
    {
        var roots = new List<string>();
        void Add(string? root)
        {
            if (string.IsNullOrWhiteSpace(root)) return;
            try { roots.Add(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { }
        }
        Add(Path.GetTempPath());
        if (!OperatingSystem.IsWindows())
        {
            Add("/tmp");
            Add("/var/tmp");
        }
        if (OperatingSystem.IsMacOS())
        {
            Add("/private/tmp");
            Add("/private/var/tmp");
            Add("/private/var/folders");
            Add("/var/folders");
        }
        return roots;
    }
}
