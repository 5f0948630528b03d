using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Detects a launcher that lost a required runtime dependency during packaging,
/// so the user and the diagnostics bundle get an actionable cause instead of
/// the runtime's own resolver failure.
/// </summary>
internal static class LauncherDependencySelfCheck
{
    /// <summary>The dependencies that must travel with the desktop shell.</summary>
    internal static IReadOnlyList<string> CriticalDependencies() =>
        new[] { "System.IO.FileSystem.DriveInfo" };

    /// <summary>
    /// Whether the exception, or any inner exception, is a DllNotFoundException
    /// naming the native Avalonia library, meaning the operating system could not
    /// load the bundled native UI library.
    /// </summary>
    internal static bool IsMissingBundledUiLibrary(Exception ex)
    {
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            // Matched by message text, ordinal and case-sensitive, because the exception type
            // alone does not name the library.
            if (current is DllNotFoundException
                && current.Message.Contains("libAvaloniaNative", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The native UI library (Avalonia native graphics host) macOS loads for the
    /// running process.
    /// </summary>
    internal const string MacNativeLibrary = "libAvaloniaNative.dylib";

    /// <summary>
    /// Returns the missing runtime pieces rather than throwing, so the caller can
    /// still raise a readable startup screen.
    /// </summary>
    internal static List<string> FindMissing() =>
        FindMissing(AppContext.BaseDirectory, OperatingSystem.IsMacOS());

    /// <summary>
    /// <paramref name="isMacOS"/> is an explicit parameter rather than a runtime query,
    /// so the check can be exercised for a platform other than the current one.
    /// </summary>
    internal static List<string> FindMissing(string baseDirectory, bool isMacOS)
    {
        var missing = new List<string>();

        // Only a file check: it says the library is present in the base directory, not that it
        // loads.
        if (isMacOS && !File.Exists(Path.Combine(baseDirectory, MacNativeLibrary)))
        {
            missing.Add(MacNativeLibrary);
        }

        foreach (var name in CriticalDependencies())
        {
            try
            {
                // Loading by simple name goes through the runtime's normal probing; only load
                // failures count as missing, and other exceptions propagate.
                Assembly.Load(name);
            }
            catch (Exception ex) when (ex is FileNotFoundException or FileLoadException or BadImageFormatException)
            {
                missing.Add(name);
            }
        }

        return missing;
    }
}
