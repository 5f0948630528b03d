namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// How a route's attention count reads on a badge (the rail pill, the macOS Dock): nothing for
/// zero or less, the count up to 99, then "99+".
/// </summary>
internal static class RouteAttentionProjection
{
    internal const int MaximumShownCount = 99;

    internal static string FormatBadge(int count) => count <= 0
        ? string.Empty
        : count > MaximumShownCount
            ? $"{MaximumShownCount}+"
            : count.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
