namespace VellaTor.Core.Devices;

/// <summary>
/// The platform names devices report to the relay ("windows", "macos", "linux", "ios",
/// "android"), the spellings older builds used for them, and their display names.
/// </summary>
public static class DevicePlatform
{
    public const string Windows = "windows";
    public const string MacOs = "macos";
    public const string Linux = "linux";
    public const string Ios = "ios";
    public const string Android = "android";

    /// <summary>The platform of the running process, as reported to the relay.</summary>
    public static string Current() =>
        OperatingSystem.IsWindows() ? Windows
        : OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst() ? MacOs
        : OperatingSystem.IsIOS() ? Ios
        : OperatingSystem.IsAndroid() ? Android
        : OperatingSystem.IsLinux() ? Linux
        : Normalize(Environment.OSVersion.Platform.ToString());

    /// <summary>
    /// The canonical lowercase name for <paramref name="platform"/> ("osx", "mac" and "darwin" give
    /// "macos"; "win", "win32" and "win64" give "windows"); unknown names come back trimmed and
    /// lowercased, blank gives an empty string.
    /// </summary>
    public static string Normalize(string? platform)
    {
        var value = (platform ?? string.Empty).Trim().ToLowerInvariant();
        return value switch
        {
            "macos" or "osx" or "mac" or "darwin" or "macosx" or "mac os x" => MacOs,
            "windows" or "win" or "win32" or "win64" or "win32nt" => Windows,
            "linux" or "unix" => Linux,
            "ios" or "iphone" or "ipad" or "ipados" => Ios,
            "android" => Android,
            _ => value,
        };
    }

    /// <summary>A name to show for <paramref name="platform"/>; an unknown one is shown as given.</summary>
    public static string DisplayName(string? platform) => Normalize(platform) switch
    {
        MacOs => "macOS",
        Windows => "Windows",
        Linux => "Linux",
        Ios => "iPhone / iPad",
        Android => "Android",
        "" => "device",
        _ => platform!.Trim(),
    };
}
