using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Launcher.Cross.Helpers;

/// <summary>
/// Small shared helpers of the launcher: sizes, speeds and times as text, default folder paths,
/// free sibling paths, the platform token and content hashes.
/// </summary>
internal static partial class LauncherHelpers
{
    private static readonly string[] ByteUnits = { "B", "KB", "MB", "GB", "TB" };

    /// <summary>Lower-case hex SHA-256 of the UTF-8 text; the launcher's own content fingerprint.</summary>
    public static string ComputeHash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty))).ToLowerInvariant();

    /// <summary>The unit name of 1024^<paramref name="power"/> bytes, capped at TB.</summary>
    public static string ByteUnit(int power) => ByteUnits[Math.Clamp(power, 0, ByteUnits.Length - 1)];

    /// <summary>"0 B", "512 B", "1.5 KB", "12 MB": one decimal below ten units, none above. Null or
    /// negative sizes give an empty string.</summary>
    public static string FormatSize(long? bytes)
    {
        if (bytes is not { } value || value < 0) return string.Empty;
        double size = value;
        int power = 0;
        while (size >= 1024 && power < ByteUnits.Length - 1)
        {
            size /= 1024;
            power++;
        }
        string number = power == 0 || size >= 10
            ? Math.Round(size).ToString("0", CultureInfo.CurrentCulture)
            : size.ToString("0.#", CultureInfo.CurrentCulture);
        return number + " " + ByteUnit(power);
    }

    /// <summary>A byte total for quotas and uploads, always with one decimal above bytes.</summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return Math.Max(0, bytes).ToString(CultureInfo.CurrentCulture) + " " + ByteUnit(0);
        double size = bytes;
        int power = 0;
        while (size >= 1024 && power < ByteUnits.Length - 1)
        {
            size /= 1024;
            power++;
        }
        return size.ToString("0.0", CultureInfo.CurrentCulture) + " " + ByteUnit(power);
    }

    /// <summary>Transferred amounts in a progress line, the same scale as <see cref="FormatSize"/>.</summary>
    public static string FormatTransferBytes(long bytes) => FormatSize(Math.Max(0, bytes));

    /// <summary>"1.2 MB/s"; a speed that is not positive gives an empty string.</summary>
    public static string FormatSpeed(double bytesPerSecond) =>
        bytesPerSecond > 0 && double.IsFinite(bytesPerSecond)
            ? FormatSize((long)Math.Round(bytesPerSecond)) + "/s"
            : string.Empty;

    /// <summary>Time left at the given speed, as a short duration; unknown (empty) when the speed is
    /// not positive.</summary>
    public static string FormatEta(long remainingBytes, double bytesPerSecond)
    {
        if (bytesPerSecond <= 0 || !double.IsFinite(bytesPerSecond) || remainingBytes < 0) return string.Empty;
        return FormatDuration(TimeSpan.FromSeconds(Math.Ceiling(remainingBytes / bytesPerSecond)));
    }

    /// <summary>Compact duration: "45s", "12m", "3h 5m", "2d 4h". Negative spans count as zero.</summary>
    public static string FormatDuration(TimeSpan span)
    {
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        if (span.TotalMinutes < 1) return $"{(int)span.TotalSeconds}s";
        if (span.TotalHours < 1) return $"{(int)span.TotalMinutes}m";
        if (span.TotalDays < 1) return span.Minutes > 0 ? $"{(int)span.TotalHours}h {span.Minutes}m" : $"{(int)span.TotalHours}h";
        return span.Hours > 0 ? $"{(int)span.TotalDays}d {span.Hours}h" : $"{(int)span.TotalDays}d";
    }

    /// <summary>Duration in words for expiry notes: "2 days", "1 hour", "5 minutes", "less than a minute".</summary>
    public static string FormatDurationWords(TimeSpan span)
    {
        if (span.TotalMinutes < 1) return "less than a minute";
        if (span.TotalHours < 1) return Plural((int)span.TotalMinutes, "minute");
        if (span.TotalDays < 1) return Plural((int)span.TotalHours, "hour");
        return Plural((int)span.TotalDays, "day");
    }

    /// <summary>"just now", "5 min ago", "3 h ago", "2 days ago"; a missing time gives "never" and
    /// a time in the future reads as just now.</summary>
    public static string FormatTimeAgo(DateTimeOffset? whenUtc)
    {
        if (whenUtc is not { } when) return "never";
        var age = DateTimeOffset.UtcNow - when;
        if (age.TotalMinutes < 1) return "just now";
        if (age.TotalHours < 1) return $"{(int)age.TotalMinutes} min ago";
        if (age.TotalDays < 1) return $"{(int)age.TotalHours} h ago";
        if (age.TotalDays < 30) return Plural((int)age.TotalDays, "day") + " ago";
        return when.ToLocalTime().ToString("d", CultureInfo.CurrentCulture);
    }

    /// <summary>Short local date and time in the user's culture.</summary>
    public static string FormatLocalDateTime(DateTimeOffset whenUtc) =>
        whenUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    /// <summary>The user's languages, most preferred first, as culture names ("de-DE", "en").</summary>
    public static IReadOnlyList<string> GetSystemPreferredLanguages()
    {
        var languages = new List<string>();
        // LANGUAGE (a colon list) and LANG are what Linux and macOS terminals expose; the UI culture covers Windows.
        foreach (var raw in (Environment.GetEnvironmentVariable("LANGUAGE") ?? string.Empty).Split(':', StringSplitOptions.RemoveEmptyEntries)
                     .Append(Environment.GetEnvironmentVariable("LANG") ?? string.Empty))
        {
            var name = raw.Split('.', '@')[0].Replace('_', '-').Trim();
            if (name.Length > 0 && name is not ("C" or "POSIX") && !languages.Contains(name, StringComparer.OrdinalIgnoreCase))
                languages.Add(name);
        }
        var ui = CultureInfo.CurrentUICulture.Name;
        if (ui.Length > 0 && !languages.Contains(ui, StringComparer.OrdinalIgnoreCase))
            languages.Add(ui);
        return languages;
    }

    /// <summary>"windows", "macos" or "linux", as the server's device records name platforms.</summary>
    public static string GetPlatformToken() =>
        OperatingSystem.IsWindows() ? "windows"
        : OperatingSystem.IsMacOS() ? "macos"
        : "linux";

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>Where the starter sync folder goes: ~/VellaTor.</summary>
    public static string GetDefaultFolder() => Path.Combine(Home, "VellaTor");

    /// <summary>Where received files land by default: ~/Downloads/VellaTor, outside every sync root.</summary>
    public static string GetDefaultReceivedFolder() => Path.Combine(Home, "Downloads", "VellaTor");

    /// <summary>Suggested place for a folder shared with this device, named after the folder and,
    /// when known, its sender: ~/VellaTor Shared/Name (Sender).</summary>
    public static string GetDefaultIncomingFolder(string displayName, string? senderDisplayName = null)
    {
        var name = string.IsNullOrWhiteSpace(senderDisplayName)
            ? displayName
            : $"{displayName} ({senderDisplayName.Trim()})";
        return Path.Combine(Home, "VellaTor Shared", GetSafeIncomingFolderName(name));
    }

    /// <summary>The name with characters no file system accepts replaced by '_', trimmed of dots and
    /// spaces; an empty result becomes "Shared folder".</summary>
    public static string GetSafeIncomingFolderName(string? displayName)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToHashSet();
        var safe = new string((displayName ?? string.Empty).Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray())
            .Trim().TrimEnd('.', ' ');
        return safe.Length == 0 ? "Shared folder" : safe;
    }

    /// <summary>The path itself when it is free, else the first free "path (2)", "path (3)", ...</summary>
    public static string GetUniqueFolderPath(string path, Func<string, bool>? isTaken = null)
    {
        isTaken ??= candidate => Directory.Exists(candidate) || File.Exists(candidate);
        if (!isTaken(path)) return path;
        for (int n = 2; ; n++)
        {
            var candidate = $"{path} ({n})";
            if (!isTaken(candidate)) return candidate;
        }
    }

    /// <summary>A free path for the file in the directory: "name.ext", then "name (2).ext", ...</summary>
    public static string GetUniqueFilePath(string directory, string fileName, Func<string, bool> exists)
    {
        var safeName = Path.GetFileName(fileName);
        var candidate = Path.Combine(directory, safeName);
        if (!exists(candidate)) return candidate;
        var stem = Path.GetFileNameWithoutExtension(safeName);
        var extension = Path.GetExtension(safeName);
        for (int n = 2; ; n++)
        {
            candidate = Path.Combine(directory, $"{stem} ({n}){extension}");
            if (!exists(candidate)) return candidate;
        }
    }

    private static string Plural(int count, string unit) =>
        count.ToString(CultureInfo.CurrentCulture) + " " + (count == 1 ? unit : unit + "s");

    /// <summary>
    /// The bearer for a folder-management request: the account token when one is live (folder
    /// management is an account action), otherwise the folder's own agent token; empty when neither.
    /// </summary>
    public static string ResolveFolderManagementAccessToken(string? accountToken, string? folderToken)
    {
        if (!string.IsNullOrWhiteSpace(accountToken)) return accountToken.Trim();
        return string.IsNullOrWhiteSpace(folderToken) ? string.Empty : folderToken.Trim();
    }
}
