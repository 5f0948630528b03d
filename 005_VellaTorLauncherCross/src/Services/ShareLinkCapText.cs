/*
 * Returns " / cap (localized unit)" when a download cap is given, otherwise an empty string.
 */
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services;

internal static class ShareLinkCapText
{
    public static string Suffix(int? maxDownloads)
    {
        return maxDownloads is int cap
            ? $" / {cap} ({Loc.T("Main_ShareLinkCapUnit")})"
            : "";
    }
}
