/*
 * Checks and normalizes a semicolon-separated list of absolute folder paths, then tests whether
 * each folder can be listed. The result of that test is turned into a short code, a message for
 * the current platform, or an error string. A list of results can be written as a prefixed JSON
 * line, and TryReadHealthLine reads that line back into results. The class keeps no state apart
 * from the prefix.
 */
using System.Text.Json;

namespace VellaTor.Core.RemoteAccess;

public static class ApprovedBrowseRoots
{
    /// <summary>
    /// TryReadHealthLine refuses any line that does not start with this exact text.
    /// </summary>
    public const string HealthPrefix = "[browse-root-health-v1] ";
    /// <summary>
    /// Invalid entries are dropped without notice, and duplicates are removed, ignoring case on
    /// Windows. For example, "C:\A\;c:\a" on Windows yields only "C:\A".
    /// </summary>
    public static List<string> Parse(string? raw)
    {
        var roots = new List<string>();
        var comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        foreach (var path in Split(raw))
        {
            var value = Canonicalize(path);
            if (value is not null && !roots.Contains(value, comparer)) roots.Add(value);
        }
        return roots;
    }

    /// <summary>
    /// A null input gives an empty array, and blank entries and surrounding spaces are removed.
    /// </summary>
    public static string[] Split(string? raw) => (raw ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    /// <summary>
    /// Unlike Parse, a single bad entry makes the whole setting invalid; an empty or null setting
    /// counts as valid.
    /// </summary>
    public static bool IsValidConfiguration(string? raw) => Split(raw).All(path => Canonicalize(path) is not null);

    /// <summary>
    /// The \\?\ prefix is skipped before checking. A colon is allowed only as the second character
    /// after an ASCII letter, so "C:\x" passes and "C:\a:b" fails.
    /// </summary>
    internal static bool HasValidWindowsPathCharacters(string path)
    {
        var verbatim = path.StartsWith(@"\\?\", StringComparison.Ordinal);
        var usablePath = verbatim ? path[4..] : path;
        for (var index = 0; index < usablePath.Length; index++)
        {
            var character = usablePath[index];
            if (character < ' ' || "<>\"|?*".Contains(character)) return false;
            if (character == ':' && (index != 1 || !char.IsAsciiLetter(usablePath[0]))) return false;
        }
        return true;
    }

    public static string? Canonicalize(string path)
    {
        try
        {
            // A semicolon is rejected because it separates entries in the list, and leading or
            // trailing spaces are rejected rather than trimmed.
            if (!Path.IsPathFullyQualified(path) || path.Contains('\0') || path.Contains(';') ||
                (OperatingSystem.IsWindows() && !HasValidWindowsPathCharacters(path)) ||
                !string.Equals(path, path.Trim(), StringComparison.Ordinal)) return null;
            // Removing a trailing separator makes "C:\Data\" and "C:\Data" give the same value, so
            // Parse can find duplicates.
            var value = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            return string.Equals(value, value.Trim(), StringComparison.Ordinal) ? value : null;
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or IOException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// A caller can pass its own enumerate action in place of the real directory listing. The
    /// default reads at most one entry, so an empty folder still counts as Ready. The path is
    /// probed exactly as given, not in its canonical form.
    /// </summary>
    public static BrowseRootAccess Probe(string path, Action<string>? enumerate = null)
    {
        if (Canonicalize(path) is null) return BrowseRootAccess.InvalidPath;
        try
        {
            if (enumerate is not null) enumerate(path);
            else using (var entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator()) _ = entries.MoveNext();
            return BrowseRootAccess.Ready;
        }
        catch (Exception error) when (error is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return IsPermissionDenied(error) ? BrowseRootAccess.PermissionDenied : BrowseRootAccess.Unavailable;
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException)
        {
            return BrowseRootAccess.InvalidPath;
        }
    }

    /// <summary>
    /// An IOException counts as denied only when its HResult equals this exact value; any other
    /// IOException counts as unavailable.
    /// </summary>
    public static bool IsPermissionDenied(Exception error) =>
        error is UnauthorizedAccessException or System.Security.SecurityException ||
        (error is IOException && error.HResult is unchecked((int)0x80070005));

    /// <summary>
    /// Any value not listed falls through to "invalid_path".
    /// </summary>
    public static string Code(BrowseRootAccess access) => access switch
    { BrowseRootAccess.Ready => "ready", BrowseRootAccess.PermissionDenied => "permission_denied", BrowseRootAccess.Unavailable => "unavailable", _ => "invalid_path" };

    /// <summary>
    /// Each platform-specific case comes before the general case for the same state, so the general
    /// case only answers when neither flag matches.
    /// </summary>
    public static string Describe(BrowseRootAccess access, bool isMacOS, bool isWindows) => access switch
    {
        BrowseRootAccess.Ready => "Readable by the running agent.",
        BrowseRootAccess.PermissionDenied when isMacOS => "macOS denied access. In System Settings → Privacy & Security → Files and Folders, allow VellaTor to access this folder, then check again. Use the installed VellaTor app; a changed app or agent identity may need permission again.",
        BrowseRootAccess.PermissionDenied when isWindows => "Windows denied access. Check this user's folder permissions and any network-share credentials, then check again.",
        BrowseRootAccess.PermissionDenied => "The operating system denied access. Check this user's folder permissions, then check again.",
        BrowseRootAccess.Unavailable when isWindows => "Folder unavailable. Reconnect the drive or network share, check a redirected Documents/Desktop location, or choose another approved folder.",
        BrowseRootAccess.Unavailable => "Folder unavailable. Reconnect its volume or restore the folder, or choose another approved folder.",
        _ => "Invalid folder path. Choose an absolute folder path; relative paths are not shared."
    };

    /// <summary>
    /// Only PermissionDenied gets the permission code; every other state gets the unavailable code.
    /// </summary>
    public static string Error(BrowseRootAccess access) =>
        (access == BrowseRootAccess.PermissionDenied ? "BROWSE_PERMISSION_DENIED" : "BROWSE_ROOT_UNAVAILABLE") + ": " +
        Describe(access, OperatingSystem.IsMacOS(), OperatingSystem.IsWindows());

    /// <summary>
    /// For example, [Ready, Unavailable] becomes the prefix followed by ["ready","unavailable"].
    /// </summary>
    public static string HealthLine(IReadOnlyList<BrowseRootAccess> states) => HealthPrefix + JsonSerializer.Serialize(states.Select(Code).ToArray());
    public static bool TryReadHealthLine(string line, out BrowseRootAccess[] states)
    {
        states = Array.Empty<BrowseRootAccess>();
        // Lines longer than 64K characters are rejected before any JSON is parsed.
        if (!line.StartsWith(HealthPrefix, StringComparison.Ordinal) || line.Length > 64 * 1024) return false;
        try
        {
            var codes = JsonSerializer.Deserialize<string[]>(line[HealthPrefix.Length..]);
            // JSON null deserializes to null and is rejected.
            if (codes is null) return false;
            var values = new List<BrowseRootAccess?>();
            foreach (var code in codes)
            {
                values.Add(code switch
                {
                    "ready" => BrowseRootAccess.Ready,
                    "permission_denied" => BrowseRootAccess.PermissionDenied,
                    "unavailable" => BrowseRootAccess.Unavailable,
                    "invalid_path" => BrowseRootAccess.InvalidPath,
                    _ => (BrowseRootAccess?)null
                });
                // A single unknown code rejects the whole line, and states stays empty.
                if (values[^1] is null) return false;
            }
            states = values.Select(value => value!.Value).ToArray();
            return true;
        }
        catch (JsonException) { return false; }
    }
}
