using System.Globalization;
using System.Text;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Makes a device name that another device chose safe to put in a sentence: control, format
/// (bidi overrides, zero-width) and line characters are dropped, runs of white space collapse to
/// one space, and the result is capped at <see cref="MaxLength"/> text elements.
/// </summary>
internal static class DeviceNameDisplay
{
    internal const int MaxLength = 64;

    /// <summary>Null when nothing displayable remains.</summary>
    public static string? Sanitize(string? deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName)) return null;
        var builder = new StringBuilder(deviceName.Length);
        var pendingSpace = false;
        foreach (var rune in deviceName.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            if (Rune.IsWhiteSpace(rune) || Rune.IsControl(rune) ||
                category is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator)
            {
                pendingSpace = builder.Length > 0;
                continue;
            }

            if (category is UnicodeCategory.Format or UnicodeCategory.Surrogate
                or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned)
                continue;

            if (pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = false;
            }

            builder.Append(rune.ToString());
        }

        if (builder.Length == 0) return null;
        var text = builder.ToString();
        var info = new StringInfo(text);
        return info.LengthInTextElements <= MaxLength
            ? text
            : info.SubstringByTextElements(0, MaxLength).TrimEnd() + "\u2026";
    }
}
