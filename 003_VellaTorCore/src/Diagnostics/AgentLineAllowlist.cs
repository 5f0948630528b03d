/*
 * Scrubs agent log lines tagged `[sync]` or `[browse]` by splitting them on whitespace and keeping
 * each token only if it matches a known-safe shape; any other token becomes a redaction marker.
 * ScrubToken tests the whole token first. It then strips opening brackets and quotes and trailing
 * punctuation, and tests what remains. A key=value remainder keeps its key, and either collapses
 * to `<path>` or redacts an unsafe value. Once every token is replaced, neighbouring markers merge
 * into one.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace VellaTor.Core.Diagnostics;

// Value-shaped allowlist scrub for agent `[sync]`/`[browse]` log LINES. Every token that is not a known-safe
// shape (tag chain, placeholder, punctuation, number, version, ratio, time, id, exception type or template
// vocabulary word) is redacted; key=value pairs keep their key, and path-like keys collapse to `<path>`.
internal static class AgentLineAllowlist
{
    private const string Redacted = "<redacted>";

    /// <summary>
    /// Matches only when the line starts, after optional whitespace, with a `[sync]` or `[browse]`
    /// tag; Scrub returns any other line unchanged.
    /// </summary>
    public static bool Applies(string value)
    {
        return AgentLineRx.IsMatch(value);
    }

    public static string Scrub(string value)
    {
        return Applies(value) ? ScrubAll(value) : value;
    }

    // Scrubs every whitespace-separated token, then collapses adjacent redactions into one.
    public static string ScrubAll(string value)
    {
        string scrubbed = TokenRx.Replace(value, match => ScrubToken(match.Value));
        // Markers separated by whitespace, with an optional comma or semicolon before it, merge
        // into one, so "<redacted>, <redacted>" becomes "<redacted>". A closing bracket or quote
        // between them keeps them apart.
        return RedactedRunRx.Replace(scrubbed, Redacted);
    }

    private static string ScrubToken(string token)
    {
        if (IsSafeWhole(token))
        {
            return token;
        }
        // `node(s)`, `file(s)` — singular/plural wrappers of a benign word.
        Match plural = PluralRx.Match(token);
        if (plural.Success && IsTemplateWord(plural.Groups["word"].Value))
        {
            return token;
        }

        // EdgesRx always matches, and its lazy core leaves all trailing punctuation in trail:
        // "(42ms)," splits into "(", "42ms" and "),", and NumberRx accepts the core.
        Match edges = EdgesRx.Match(token);
        string lead = edges.Groups["lead"].Value;
        string core = edges.Groups["core"].Value;
        string trail = edges.Groups["trail"].Value;
        // An empty core comes from tokens made only of brackets, quotes or trailing punctuation,
        // such as "()", which are kept.
        if (core.Length == 0 || IsSafeWhole(core) || IsSafeCore(core))
        {
            return token;
        }
        Match pair = KeyValueRx.Match(core);
        if (pair.Success)
        {
            string key = pair.Groups["key"].Value;
            // Path-like keys hide the value even when it would pass as safe, and the key match
            // ignores case.
            if (PathKeys.Contains(key))
            {
                return $"{lead}{key}=<path>{trail}";
            }
            // The value is trimmed of its own edges, so "count=(3" is tested as "3" and kept.
            string value = EdgesRx.Match(pair.Groups["value"].Value).Groups["core"].Value;
            if (value.Length != 0 && !IsSafeWhole(value) && !IsSafeValue(value))
            {
                return $"{lead}{key}={Redacted}{trail}";
            }
            // Reached for an empty or safe value; the token is returned with its original value.
            return token;
        }
        return lead + Redacted + trail;
    }

    // Bracketed tag chains, placeholders and bare punctuation ship as they are.
    private static bool IsSafeWhole(string token)
    {
        return TagChainRx.IsMatch(token) || PlaceholderRx.IsMatch(token) || PunctuationRx.IsMatch(token);
    }

    private static bool IsSafeCore(string core)
    {
        return NumberRx.IsMatch(core) || VersionRx.IsMatch(core)
            || RatioRx.IsMatch(core) || TimeRx.IsMatch(core) || HexIdRx.IsMatch(core) || GuidRx.IsMatch(core) || PrefixedIdRx.IsMatch(core)
            || ExceptionTypeRx.IsMatch(core) || IsTemplateWord(core);
    }

    // Values additionally admit upper/lower code shapes and Python-repr booleans.
    private static bool IsSafeValue(string value)
    {
        return IsSafeCore(value) || UpperCodeRx.IsMatch(value) || LowerCodeRx.IsMatch(value)
            || value == "True" || value == "False";
    }

    // A word is safe when every letter run of two or more letters is in the agent vocabulary.
    private static bool IsTemplateWord(string core)
    {
        // WordRx rejects cores with other symbols, such as "a/b", before any vocabulary lookup.
        if (!WordRx.IsMatch(core))
        {
            return false;
        }
        foreach (Match run in LetterRunRx.Matches(core))
        {
            // Single letters skip the lookup, so "a-1" passes; "re-upload" passes only if both
            // "re" and "upload" are vocabulary words.
            if (run.Length >= 2 && !AgentLogVocabulary.Words.Contains(run.Value))
            {
                return false;
            }
        }
        return true;
    }

    private static readonly Regex AgentLineRx = new("^\\s*\\[(?:sync|browse)\\]", RegexOptions.Compiled);
    private static readonly Regex TokenRx = new("\\S+", RegexOptions.Compiled);
    private static readonly Regex RedactedRunRx = new("<redacted>(?:[,;]?\\s+<redacted>)+", RegexOptions.Compiled);
    private static readonly Regex PluralRx = new("^(?<word>[A-Za-z]+)\\(s\\)[,.;:!?]*$", RegexOptions.Compiled);
    private static readonly Regex EdgesRx = new("^(?<lead>[\\(\\[\\{'\"`]*)(?<core>.*?)(?<trail>[\\)\\]\\}'\"`,.;:!?]*)$", RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex TagChainRx = new("^(?:\\[[A-Za-z0-9_-]+\\])+:?$", RegexOptions.Compiled);
    private static readonly Regex PlaceholderRx = new("^<(?:path|redacted|url|email|user|id)>$", RegexOptions.Compiled);
    private static readonly Regex KeyValueRx = new("^(?<key>[A-Za-z][A-Za-z0-9_.-]*)=(?<value>.*)$", RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex PunctuationRx = new("^[-–—>=<|+*#/\\\\~.…&%]+$", RegexOptions.Compiled);
    /// <summary>
    /// Digit groups may be joined by dots or commas and may carry one unit suffix, so "1,024KB" and
    /// "-3.5%" pass.
    /// </summary>
    private static readonly Regex NumberRx = new("^[+-]?\\d+(?:[.,]\\d+)*(?:%|ms|s|m|h|x|B|KB|MB|GB|TB|KiB|MiB|GiB)?$", RegexOptions.Compiled);
    private static readonly Regex VersionRx = new("^v\\d+(?:\\.\\d+)*$", RegexOptions.Compiled);
    private static readonly Regex RatioRx = new("^\\d+/\\d+$", RegexOptions.Compiled);
    private static readonly Regex TimeRx = new("^\\d{4}-\\d{2}-\\d{2}(?:[T ][\\d:.]+(?:Z|[+-]\\d{2}:?\\d{2})?)?$|^\\d{1,2}:\\d{2}(?::\\d{2}(?:\\.\\d+)?)?$", RegexOptions.Compiled);
    /// <summary>
    /// Any run of eight or more hex digits counts as an id, including long plain numbers.
    /// </summary>
    private static readonly Regex HexIdRx = new("^[0-9a-fA-F]{8,}$", RegexOptions.Compiled);
    private static readonly Regex GuidRx = new("^[0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}$", RegexOptions.Compiled);
    /// <summary>
    /// Accepts a short lowercase prefix joined by a dash or underscore to eight or more hex or dash
    /// characters.
    /// </summary>
    private static readonly Regex PrefixedIdRx = new("^[a-z]{1,12}[-_][0-9a-fA-F-]{8,}$", RegexOptions.Compiled);
    private static readonly Regex ExceptionTypeRx = new("^(?:[A-Z][A-Za-z0-9]*\\.)*[A-Z][A-Za-z0-9]*(?:Exception|Error)$", RegexOptions.Compiled);
    private static readonly Regex UpperCodeRx = new("^[A-Z][A-Z0-9]*(?:_[A-Z0-9]+)*$", RegexOptions.Compiled);
    private static readonly Regex LowerCodeRx = new("^[a-z0-9]+(?:[_:-][a-z0-9]+)*$", RegexOptions.Compiled);
    private static readonly Regex WordRx = new("^[A-Za-z0-9]+(?:['’-][A-Za-z0-9]+)*$", RegexOptions.Compiled);
    private static readonly Regex LetterRunRx = new("[A-Za-z]+", RegexOptions.Compiled);

    /// <summary>
    /// The comparer ignores case, so these keys match in any letter case.
    /// </summary>
    private static readonly HashSet<string> PathKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "path", "relativePath", "file", "filename", "filepath", "objectFile", "objectPath",
        "incumbent", "existing-copy", "kept-local", "saved-incoming-as", "applied-published",
        "preserved-own-edit-as", "preserved-losing-edit-as", "renamed-local-diverged-will-reupload",
        "name", "folder", "folderPath", "localPath", "absolutePath", "directory", "dir",
        "target", "source", "from", "to", "old", "new", "currentFile", "root", "body",
    };
}
