namespace VellaTor.Core;

/// <summary>
/// Decides when a Windows client is pointed at the Microsoft Store listing instead of, or beside,
/// the direct installer. The Store is offered only on Windows, only with a valid live version and
/// only when that version is newer than the installed one; it leads when it is not behind the
/// direct release.
/// </summary>
public static class WindowsStoreUpdatePolicy
{
    /// <summary>A live version is a plain dotted version (2 to 4 numeric parts), surrounding blanks allowed.</summary>
    public static bool IsValidLiveVersion(string? liveVersion) => TryParse(liveVersion, out _);

    public static WindowsStoreUpdateChoice Evaluate(
        string? platform,
        string? currentVersion,
        string? directVersion,
        string? liveVersion)
    {
        if (!IsWindows(platform) || !TryParse(liveVersion, out var live))
            return WindowsStoreUpdateChoice.None;

        // An installed version at or above the Store's gains nothing from the Store.
        if (TryParse(currentVersion, out var current) && current >= live)
            return WindowsStoreUpdateChoice.None;

        // Without a comparable direct version the Store cannot be shown to be behind.
        var preferStore = !TryParse(directVersion, out var direct) || live >= direct;
        return new WindowsStoreUpdateChoice(true, preferStore, liveVersion!.Trim());
    }

    private static bool IsWindows(string? platform)
    {
        var normalized = platform?.Trim().ToLowerInvariant();
        return !string.IsNullOrEmpty(normalized) && normalized.StartsWith("win", StringComparison.Ordinal);
    }

    private static bool TryParse(string? value, out Version version)
    {
        version = new Version();
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed.Split('.').Length < 2 ||
            !trimmed.All(c => char.IsAsciiDigit(c) || c == '.'))
        {
            return false;
        }

        if (!Version.TryParse(trimmed, out var parsed))
            return false;
        version = parsed;
        return true;
    }
}
