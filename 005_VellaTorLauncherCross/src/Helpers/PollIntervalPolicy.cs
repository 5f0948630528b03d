/*
 * Accepts a polling interval written only as unsigned digits, after trimming outer whitespace,
 * from 1 to 3600 seconds. ClampLegacy returns a valid value unchanged, turns any larger value into
 * 3600, and turns anything else into 3.
 */
using System.Globalization;

namespace VellaTor.Launcher.Cross.Helpers;

/// <summary>
/// Validates the launcher registry polling interval in whole seconds.
/// </summary>
internal static class PollIntervalPolicy
{
    internal const int MinSeconds = 1;
    internal const int MaxSeconds = 3600;

    internal static bool TryParse(string? text, out int seconds)
    {
        return int.TryParse(
                (text ?? string.Empty).Trim(),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out seconds) &&
            seconds >= MinSeconds &&
            seconds <= MaxSeconds;
    }

    internal static int ClampLegacy(string? text)
    {
        if (TryParse(text, out var seconds))
        {
            return seconds;
        }

        // "7200" gives 3600, while "0", "-5" and digits that overflow int all give 3.
        return int.TryParse(
            (text ?? string.Empty).Trim(),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var parsed) && parsed > MaxSeconds
            ? MaxSeconds
            : 3;
    }
}
