using System.Globalization;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>Avatar initials from a display name.</summary>
public static class DisplayInitials
{
    /// <summary>
    /// The first letters of the first and last words, upper-case ("Ada Lovelace" gives "AL"); a single
    /// word gives its first letter (of an address, the part before '@'). Letters are taken as whole
    /// text elements, so accented or surrogate-pair letters stay intact. An empty name gives "?".
    /// </summary>
    public static string For(string? name)
    {
        var text = (name ?? string.Empty).Trim();
        int at = text.IndexOf('@');
        if (at > 0)
            text = text[..at];
        var words = text.Split(new[] { ' ', '\t', '.', '_', '-' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(word => char.IsLetterOrDigit(word, 0) || char.IsSurrogate(word, 0))
            .ToArray();
        if (words.Length == 0)
            return "?";
        var first = StringInfo.GetNextTextElement(words[0]);
        if (words.Length == 1)
            return first.ToUpper(CultureInfo.CurrentCulture);
        var last = StringInfo.GetNextTextElement(words[^1]);
        return (first + last).ToUpper(CultureInfo.CurrentCulture);
    }
}
