namespace VellaTor.Launcher.Cross;

/// <summary>
/// How a route's attention count is shown on its navigation badge and on the dock badge: the
/// count itself up to 99, "99+" above, and nothing for zero or less.
/// </summary>
internal static class RouteAttentionProjection
{
    /// <summary>Largest count the badge spells out; more reads as "99+".</summary>
    public const int MaxShownCount = 99;

    public static string FormatBadge(int count)
        => count <= 0
            ? string.Empty
            : count > MaxShownCount
                ? MaxShownCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + "+"
                : count.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
