using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Core;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Turns one raw supervisor activity line into the short human sentence an operator actually
/// reads ("↓ Received 163 KB of Download/api-screenshot-021.png"), for the launcher's
/// activity feed.
/// </summary>
public static class SyncActivityFormatter
{
    private const string Separator = "  ·  ";

    /// <summary>
    /// The humanised primary text for one raw line, or <c>null</c> when the line is not an
    /// important sync download, upload, rename or delete, so the caller keeps it out of the feed.
    /// </summary>
    public static string? TryHumanize(string? rawLine, string? folderDisplayName)
    {
        if (string.IsNullOrWhiteSpace(rawLine))
        {
            return null;
        }

        // Tags are matched with ordinal comparison and are case-sensitive.
        string line = rawLine.Trim();
        if (!line.Contains("[sync]", StringComparison.Ordinal)
            || !line.Contains("[IMPORTANT]", StringComparison.Ordinal))
        {
            return null;
        }

        // Order matters: download and upload are tested first, then rename and delete.
        if (Contains(line, "[DOWNLOAD]"))
        {
            // For downloads the path follows the size value, e.g. "size=1024 a/b.png" gives path
            // "a/b.png" and size 1024.
            var (path, size) = ParsePathAndSize(AfterTag(line, "[DOWNLOAD]"), pathIsTrailing: true);
            return Compose("↓", Loc.T("Activity_Received"), path, folderDisplayName, size);
        }

        if (Contains(line, "[UPLOAD]"))
        {
            string payload = AfterTag(line, "[UPLOAD]");
            // An upload payload with "path=" takes everything after it as the path; otherwise it
            // is parsed like a download.
            var (path, size) = ParsePathAndSize(payload, pathIsTrailing: !payload.Contains("path=", StringComparison.Ordinal));
            return Compose("↑", Loc.T("Activity_Sent"), path, folderDisplayName, size);
        }

        if (Contains(line, "[RENAME-DIR]") || Contains(line, "[RENAME]"))
        {
            // The -DIR tag is tested first because "[RENAME]" alone would leave "-DIR]" at the
            // front of the payload.
            string token = Contains(line, "[RENAME-DIR]")
                ? "[RENAME-DIR]"
                : "[RENAME]";
            string payload = AfterTag(line, token).Replace("->", "→").Trim();
            return Compose("✎", Loc.T("Activity_Renamed"), payload, folderDisplayName);
        }

        if (Contains(line, "[DELETE-DIR]") || Contains(line, "[DELETE]"))
        {
            string token = Contains(line, "[DELETE-DIR]")
                ? "[DELETE-DIR]"
                : "[DELETE]";
            string path = AfterTag(line, token).Trim();
            return Compose("✕", Loc.T("Activity_Deleted"), path, folderDisplayName);
        }

        return null;
    }

    private static bool Contains(string line, string token)
        => line.Contains(token, StringComparison.Ordinal);

    private static string AfterTag(string line, string tag)
    {
        int at = line.IndexOf(tag, StringComparison.Ordinal);
        // A missing tag gives an empty payload, not an exception.
        return at < 0 ? string.Empty : line[(at + tag.Length)..].Trim();
    }

    /// <summary>Pulls the byte count (when present) and the relative path out of an activity payload.</summary>
    private static (string Path, long? Size) ParsePathAndSize(string payload, bool pathIsTrailing)
    {
        long? size = null;

        int sizeAt = payload.IndexOf("size=", StringComparison.Ordinal);
        if (sizeAt >= 0)
        {
            // 5 is the length of "size=". A value that does not parse leaves size null, and the
            // path then falls back to the whole payload.
            string afterSize = payload[(sizeAt + 5)..];
            int space = afterSize.IndexOf(' ');
            string number = space < 0 ? afterSize : afterSize[..space];
            if (long.TryParse(number, out long parsed))
            {
                size = parsed;
            }
        }

        string path;
        int pathAt = payload.IndexOf("path=", StringComparison.Ordinal);
        if (pathAt >= 0)
        {
            path = payload[(pathAt + 5)..].Trim();
        }
        else if (pathIsTrailing && size.HasValue)
        {
            string afterSize = payload[(payload.IndexOf("size=", StringComparison.Ordinal) + 5)..];
            int space = afterSize.IndexOf(' ');
            // With no space after the number there is no trailing path, so the path is empty.
            path = space < 0 ? string.Empty : afterSize[(space + 1)..].Trim();
        }
        else
        {
            path = payload.Trim();
        }

        return (path, size);
    }

    private static string Compose(string glyph, string verb, string path, string? folderDisplayName, long? size = null)
    {
        // TrimEnd removes the trailing spaces left when the path is empty.
        string text = $"{glyph} {verb}  {path}".TrimEnd();

        if (!string.IsNullOrWhiteSpace(folderDisplayName))
        {
            text += Separator + Loc.TF("Activity_FolderTag", folderDisplayName);
        }

        // A size of zero or less is left out, so a zero-byte transfer shows no size.
        if (size is > 0)
        {
            text += Separator + LauncherHelpers.FormatBytes(size.Value);
        }

        return text;
    }
}
