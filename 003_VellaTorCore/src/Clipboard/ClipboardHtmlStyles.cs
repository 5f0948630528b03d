/*
 * Parses a narrow CSS subset into bit flags for bold (1), italic (2), underline (4) and
 * line-through (8), plus a hidden marker, and resolves the style for one element. AddStylesheet
 * turns each stylesheet block into rules held in _rules, each with a specificity and an insertion
 * order. Resolve picks the rules that match an element's tag and classes, folds them from least to
 * most specific, then folds the inline style on top. Folding uses Style.Then, where a later
 * style's set and cleared flags override earlier ones. Constructs that would change emphasis but
 * are not supported raise ClipboardBundleFormatException instead of being ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace VellaTor.Core.Clipboard;

/// <summary>
/// Deliberately small browser-style computed-value model for the exact set of CSS properties
/// and selectors that VellaTor emits or accepts.
/// </summary>
internal sealed class ClipboardHtmlStyles
{
    /// <summary>
    /// Used only for the font shorthand, so only these four characters separate its tokens.
    /// </summary>
    private static readonly char[] AsciiWhitespace = [' ', '\t', '\r', '\n'];

    /// <summary>
    /// Applies the contract's strict subset: comma-separated element, .class and element.class
    /// selectors with the emphasis and visibility declarations. Comments and HTML comment markers
    /// are removed before scanning. Other selectors are skipped when their block sets nothing and
    /// refused otherwise; nested or malformed blocks are refused.
    /// </summary>
    internal void AddStylesheet(string source)
    {
        // HTML comment markers are dropped after CSS comments are removed, so the text between
        // them stays and is parsed as CSS.
        var stripped = RemoveComments(source).Replace("<!--", "", StringComparison.Ordinal)
            .Replace("-->", "", StringComparison.Ordinal);
        var cursor = 0;
        while (cursor < stripped.Length)
        {
            var open = stripped.IndexOf('{', cursor);
            if (open < 0) break;
            var close = stripped.IndexOf('}', open + 1);
            // Any '{' before the matching '}' means a nested block, so only flat blocks pass; a
            // missing '}' is refused the same way.
            if (close < 0 || stripped.IndexOf('{', open + 1, close - open - 1) >= 0)
                throw new ClipboardBundleFormatException("Nested or malformed clipboard CSS is unsupported.");
            var style = Parse(stripped[(open + 1)..close]);
            // The selector text runs from the end of the previous block to this '{', so any stray
            // text between blocks becomes part of the first selector.
            foreach (var rawSelector in stripped[cursor..open].Split(','))
            {
                var parts = rawSelector.Trim().Split('.');
                var tag = parts[0];
                var @class = parts.Length is 2 ? parts[1] : null;
                // Refused shapes include more than one dot, an empty selector such as one left by
                // a trailing comma, and names with characters outside IsName, for example '*' or
                // 'p:hover'.
                if (parts.Length > 2 || tag.Length == 0 && @class is null ||
                    tag.Length > 0 && !IsName(tag) || @class is not null && !IsName(@class))
                {
                    // A block with no declarations of interest parses to the default Style, so an
                    // unsupported selector on it changes nothing and is skipped.
                    if (style != default)
                        throw new ClipboardBundleFormatException("Unsupported clipboard emphasis selector.");
                    continue;
                }
                // The limit counts selectors, not blocks, because each comma-separated selector
                // adds its own rule.
                if (_rules.Count >= 2048)
                    throw new ClipboardBundleFormatException("Clipboard CSS exceeds the rule limit.");
                // A class adds 10 and a tag adds 1, so 'p' is 1, '.x' is 10 and 'p.x' is 11; Order
                // breaks ties by insertion. Tags are stored lowercase while classes keep their
                // case.
                _rules.Add(new Rule(tag.ToLowerInvariant(), @class, style, (@class is null ? 0 : 10) + (tag.Length > 0 ? 1 : 0), _rules.Count));
            }
            cursor = close + 1;
        }
    }

    internal Style Resolve(string tag, string? classes, string? inline)
    {
        // Classes split on any whitespace and match case-sensitively. The tag is compared
        // ordinally against lowercase rule tags, so it must arrive lowercase to match.
        var names = (classes ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var style = new Style();
        // Rules with an empty tag match every element. Ascending order folds the most specific and
        // latest rule last, so it wins.
        foreach (var rule in _rules.Where(rule => (rule.Tag.Length == 0 || rule.Tag == tag) &&
            (rule.Class is null || names.Contains(rule.Class, StringComparer.Ordinal)))
            .OrderBy(rule => rule.Specificity).ThenBy(rule => rule.Order))
            style = style.Then(rule.Style);
        // The inline style is folded after all rules, so it overrides them.
        return inline is null ? style : style.Then(Parse(inline));
    }

    internal static Style Parse(string source)
    {
        // The limit applies both to stylesheet block bodies and to inline styles, and is checked
        // before comments are removed.
        if (source.Length > 8192)
            throw new ClipboardBundleFormatException("Clipboard inline style exceeds the limit.");
        var style = new Style();
        // Declarations fold in order, so a later declaration of the same flag overrides an earlier
        // one. Text without a colon and properties outside the list below are ignored.
        foreach (var declaration in RemoveComments(source).Split(';'))
        {
            var colon = declaration.IndexOf(':');
            if (colon < 0) continue;
            var property = declaration[..colon].Trim().ToLowerInvariant();
            var raw = declaration[(colon + 1)..].Trim().ToLowerInvariant();
            if (property is not ("font" or "font-weight" or "font-style" or "visibility" or
                "text-decoration" or "text-decoration-line" or "display" or "mso-hide")) continue;
            var important = raw.EndsWith("!important", StringComparison.Ordinal);
            if (important) raw = raw[..^"!important".Length].TrimEnd();
            var enable = 0;
            var disable = 0;
            var hidden = false;
            switch (property)
            {
                case "font-weight":
                    // For example, '700' sets enable 1, '400' sets disable 1, and 'bolder' throws.
                    if (raw is "bold" || (int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var weight) && weight is >= 600 and <= 1000))
                        enable = 1;
                    else if (raw is "normal" || (int.TryParse(raw, out weight) && weight is >= 100 and < 600))
                        disable = 1;
                    else throw new ClipboardBundleFormatException("Unsupported clipboard font weight.");
                    break;
                case "font":
                    ParseFontShorthand(raw, out enable, out disable);
                    break;
                case "font-style":
                    if (raw is "italic" or "oblique") enable = 2;
                    else if (raw is "normal") disable = 2;
                    else throw new ClipboardBundleFormatException("Unsupported clipboard font style.");
                    break;
                case "text-decoration" or "text-decoration-line":
                    var tokens = raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Contains("underline", StringComparer.Ordinal)) enable |= 4;
                    if (tokens.Contains("line-through", StringComparer.Ordinal)) enable |= 8;
                    // 'none' clears both underline and line-through. In 'underline none' the same
                    // Style enables 4 and disables 12, and Apply keeps underline because Enable is
                    // applied after Disable.
                    if (tokens.Contains("none", StringComparer.Ordinal)) disable = 12;
                    break;
                case "display":
                    // Hidden can only become true; a later 'display: block' does not clear it,
                    // because Then ORs Hidden.
                    hidden = raw is "none";
                    break;
                case "visibility":
                    hidden = raw is "hidden" or "collapse";
                    break;
                case "mso-hide":
                    hidden = raw is "all";
                    break;
            }
            // '!important' is accepted only when the declaration has no effect here.
            if (important && ((enable | disable) != 0 || hidden))
                throw new ClipboardBundleFormatException("Important clipboard emphasis requires an unsupported cascade.");
            style = style.Then(new Style(enable, disable, hidden));
        }
        return style;
    }

    private readonly List<Rule> _rules = new();

    private static bool IsAsciiDigit(char ch) => ch is >= '0' and <= '9';

    private static void ParseFontShorthand(string value, out int enable, out int disable)
    {
        enable = 0;
        disable = 0;
        var normalWeight = false;
        foreach (var token in value.Split(AsciiWhitespace, StringSplitOptions.RemoveEmptyEntries))
        {
            // Style and weight come before the size in the shorthand. Scanning stops at the first
            // quoted family or size token, such as '12px' or 'small', so nothing after it is read.
            if (token[0] is '"' or '\'' ||
                IsAsciiDigit(token[0]) && !token.All(IsAsciiDigit) ||
                token is "xx-small" or "xx-large" or "x-small" or "x-large" or
                    "smaller" or "small" or "large" or "medium" or "larger")
                break;
            switch (token)
            {
                case "bold":
                    enable |= 1;
                    continue;
                case "italic" or "oblique":
                    enable |= 2;
                    continue;
                case "normal":
                    normalWeight = true;
                    continue;
                case "bolder" or "lighter":
                    throw new ClipboardBundleFormatException("Unsupported clipboard font weight.");
            }
            // Other tokens, for example 'small-caps', are skipped.
            if (!int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out var weight))
                continue;
            if (weight is >= 600 and <= 1000)
                enable |= 1;
            else if (weight is >= 100 and < 600)
                disable |= 1;
        }
        // A lone 'normal' resets both bold and italic: 'normal 12px serif' gives disable 3, while
        // 'normal bold' gives enable 1 and nothing disabled.
        if (normalWeight && enable == 0 && disable == 0)
            disable = 3;
        // A flag that is both enabled and disabled stays enabled: 'bold 400' ends with enable 1
        // and disable 0.
        disable &= ~enable;
    }

    private static bool IsName(string value) =>
        value.Length > 0 && value.All(ch => ch is >= 'A' and <= 'Z' or >= 'a' and <= 'z'
            or >= '0' and <= '9' or '-' or '_');

    private static string RemoveComments(string source)
    {
        var output = new StringBuilder();
        var cursor = 0;
        while (cursor < source.Length)
        {
            var start = source.IndexOf("/*", cursor, StringComparison.Ordinal);
            // A comment is removed with no replacement, so the text on either side of it joins.
            if (start < 0) { output.Append(source.AsSpan(cursor)); break; }
            output.Append(source.AsSpan(cursor, start - cursor));
            var end = source.IndexOf("*/", start + 2, StringComparison.Ordinal);
            if (end < 0) throw new ClipboardBundleFormatException("Unclosed clipboard CSS comment.");
            cursor = end + 2;
        }
        return output.ToString();
    }

    internal readonly record struct Style(int Enable, int Disable, bool Hidden = false)
    {
        /// <summary>
        /// For example, inherited 3 (bold and italic) with Disable 1 and Enable 4 gives 3 &amp; ~1
        /// | 4 = 6.
        /// </summary>
        internal int Apply(int inherited) => inherited & ~Disable | Enable;
        /// <summary>
        /// next overrides this style: its enabled flags leave Disable and its disabled flags leave
        /// Enable. For example, {Enable 1} then {Disable 1} gives Enable 0 and Disable 1.
        /// </summary>
        internal Style Then(Style next) => new(Enable & ~next.Disable | next.Enable,
            Disable & ~next.Enable | next.Disable, Hidden || next.Hidden);
    }
    private sealed record Rule(string Tag, string? Class, Style Style, int Specificity, int Order);
}
