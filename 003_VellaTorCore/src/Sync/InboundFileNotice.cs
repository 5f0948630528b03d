using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaTor.Core.Sync;

/// <summary>
/// The inbound-file change notice: a versioned event announcing that a remote file changed,
/// riding a sync activity-log line. Pure so the encoding, the held-restore exclusion, the
/// "did a peer change it" decision, and the eviction identity are all unit-tested without
/// touching the engine, the network, or the UI.
///
/// The line is always written: the activity log renders every event, so a log-only client
/// still gets the readable line. The notice payload makes the event machine-consumable.
///
/// Payload contract:
///   line: "[sync][INBOUND] " + JSON.
///   JSON: { "path": relative path with '/' separators, "v": remote version int }.
///   Unknown JSON fields must be ignored by consumers (forward compatibility); further
///   fields may be added without a protocol bump as long as path and v remain.
/// </summary>
public static class InboundFileNotice
{
    /// <summary>Activity-log line prefix that marks a machine-consumable inbound event.</summary>
    public const string Prefix = "[sync][INBOUND] ";

    /// <summary>
    /// A null display name omits "by" entirely, so a notice without an actor keeps the two-field
    /// shape.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Deserialization uses default options: property names are case-sensitive, unknown fields are
    /// ignored, and a missing "v" becomes 0.
    /// </summary>
    private sealed record Payload(
        [property: JsonPropertyName("path")] string Path,
        [property: JsonPropertyName("v")] int V,
        [property: JsonPropertyName("by")] string? By = null);

    /// <summary>
    /// Cap on a <c>by</c> display name. A generous cap on what is a short profile name: a
    /// contact cannot bloat the log or the per-file memory. On overflow the value is truncated
    /// on a text-element boundary (no torn surrogate pair or combining mark) rather than
    /// dropped, so a long but useful name still identifies the actor.
    /// </summary>
    public const int MaxByLength = 80;

    /// <summary>
    /// Whether this change is worth announcing: the sync is not a restore applying a commit the
    /// user chose earlier (restores hold, so every restore apply is a <c>heldRestore</c>), and
    /// the file either has no prior known version or moved past it.
    /// </summary>
    public static bool IsPeerChange(int? priorVersion, int version, bool heldRestore)
        => !heldRestore && (!priorVersion.HasValue || version > priorVersion.Value);

    /// <summary>
    /// The display name for the actor of a change, by scope. A contact-scoped change carries
    /// the peer's name in <c>actedBy</c>; a self-scoped one carries our own name there, so it
    /// folds into the sender variable by design (it is the same name). A self-scoped change with
    /// a missing or empty <c>actedBy</c>, and any other scope, degrade to the sender fallback.
    /// </summary>
    public static string ChangedBy(string? uploadedBy, string? actedBy, string? actedByScope)
        => actedByScope?.Trim().ToLowerInvariant() switch
        {
            "contact" => actedBy!,
            "self" when !string.IsNullOrWhiteSpace(actedBy) => actedBy!,
            _ => uploadedBy!,
        };

    /// <summary>
    /// The display name is cleaned before writing, and may be truncated or dropped. The relative
    /// path is written exactly as given.
    /// </summary>
    public static string Format(string relativePath, int version, string? by = null)
        => Prefix + JsonSerializer.Serialize(
               new Payload(relativePath, version, CleanDisplayName(by)), WriteOptions);

    /// <summary>
    /// Parses a log line as an inbound-file event. False for any line that is not this event
    /// (so a consumer can route every line through it) including malformed or incomplete
    /// payloads - a consumer that cannot parse the notice still has the readable line.
    /// </summary>
    public static bool TryParse(string line, out string relativePath, out int version)
        => TryParse(line, out relativePath, out version, out _);

    /// <summary>Parses a notice including the optional <c>by</c> display name.</summary>
    public static bool TryParse(string line, out string relativePath, out int version, out string? by)
    {
        // Every out value is set before any return, so a false result always leaves "", 0 and
        // null.
        relativePath = "";
        version = 0;
        by = null;
        // A null line is rejected like any line without the exact prefix.
        if (line is null || !line.StartsWith(Prefix, StringComparison.Ordinal))
            return false;

        try
        {
            var payload = JsonSerializer.Deserialize<Payload>(line.AsSpan(Prefix.Length));
            // A blank path or a negative version rejects the line. A version of 0, including one
            // from a missing "v", is accepted.
            if (payload is null || string.IsNullOrWhiteSpace(payload.Path) || payload.V < 0)
                return false;
            relativePath = payload.Path;
            version = payload.V;
            by = CleanDisplayName(payload.By);
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON is reported as false, the same as a line that is not a notice.
            return false;
        }
    }

    /// <summary>
    /// Makes a peer-supplied display name safe to place in the JSON. System.Text.Json already
    /// escapes control characters and <c>"</c>/<c>\</c> on write, so exact byte preservation is
    /// impossible; instead each would-be control/bidi character becomes a space (same width, so
    /// length and word boundaries hold) and the result is bounded. Null, empty, or unusable input
    /// yields null so every consumer falls back to the existing sender rule.
    /// </summary>
    public static string? CleanDisplayName(string? name)
    {
        // Null, empty and whitespace-only names all yield null.
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Invisible formatting is removed before rendering instead of replaced with a space.
        // Otherwise a name can become "\t\t\t" or "a‌b ‌" after cleaning and still parse, causing
        // persisted contact state, visible messages, and UI models to diverge.
        var cleaned = new string(name
            .Where(c => !IsInvisibleFormat(c))
            .Select(c => char.IsControl(c) || IsBidiControl(c) || IsLineBreak(c) ? ' ' : c)
            .ToArray());
        cleaned = cleaned.Trim().Trim('\u200C', '\u200D').Trim();
        if (cleaned.Length == 0 || cleaned.All(c =>
                char.IsWhiteSpace(c) || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format))
            return null;
        // MaxByLength counts UTF-16 code units, so a surrogate-pair emoji uses two.
        if (cleaned.Length <= MaxByLength) return cleaned;

        // Over cap: truncate on a text-element boundary so a literal emoji (a surrogate pair) or
        // a combining mark is never split. The ellipsis is a display concern, so it is omitted
        // rather than spent against the byte budget.
        var index = 0;
        // Whole text elements are taken while they still fit. Example: 79 ASCII characters
        // followed by an emoji stop at index 79, dropping the emoji.
        while (index < cleaned.Length)
        {
            var width = System.Globalization.StringInfo.GetNextTextElementLength(cleaned, index);
            if (index + width > MaxByLength) break;
            index += width;
        }

        // The cut may end on a space or joiner, so trimming repeats. If the first text element
        // alone exceeds the cap, nothing fits and null is returned.
        var @truncated = cleaned[..index].TrimEnd().TrimEnd('\u200C', '\u200D').TrimEnd();
        return @truncated.Length == 0 ? null : @truncated;
    }

    // The Unicode line and paragraph separator categories (U+2028/2029). Replacing them
    // preserves this protocol field as one log line even for a custom, peer-supplied notice
    // that did not come from the JSON escaper.
    private static bool IsLineBreak(char c) =>
        char.GetUnicodeCategory(c) is System.Globalization.UnicodeCategory.LineSeparator
            or System.Globalization.UnicodeCategory.ParagraphSeparator;

    // Unicode bidirectional embedding, override, and isolate controls. RLM/LRM have directional
    // semantics inside a bidi paragraph even though they are Format, not Control, characters.
    private static bool IsBidiControl(char c) =>
        c is >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069' or '\u061C' or '\u200E' or '\u200F';

    // Remove a format character unless it is emoji segmentation or an already sanitized bidi
    // control. ZWSP, BOM, soft hyphen, and their kin are therefore erased before rendering.
    private static bool IsInvisibleFormat(char c) =>
        c is not ('\u200C' or '\u200D') &&
        !IsBidiControl(c) &&
        char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format;
}
