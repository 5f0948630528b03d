/*
 * Converts rich text between the RTF and HTML clipboard formats in both directions. On the read
 * side, DecodeBytes turns raw clipboard bytes into a string, and TryConvertRtfToHtml checks the
 * header and size before handing it to RtfReader. RtfReader makes one forward pass, keeps group
 * state on a stack, collects styled runs per paragraph and writes escaped p, b, i, u, s, a and br
 * markup. On the write side, HtmlTree.Parse builds a small tag tree from already sanitized HTML,
 * and RtfWriter walks it, turning blocks into \par or \line breaks, lists into text prefixes,
 * cells into \tab and links into HYPERLINK fields. Every reader and writer holds mutable state for
 * one conversion and is created fresh per call, and a failed or empty conversion ends in false or
 * a plain-text RTF fallback.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace VellaTor.Core.Clipboard;

/// <summary>
/// Converts clipboard RTF to sanitizer-friendly HTML and sanitized Clipboard HTML back to RTF.
/// The reader is deliberately bounded: it extracts the common paragraph, emphasis, list,
/// table and hyperlink semantics without interpreting fonts, styles, pictures, objects or
/// fields as executable or remote content.
/// </summary>
public static class ClipboardRtfConverter
{
    /// <summary>
    /// Compared against the decoded string's character count, not a byte count; longer input is
    /// rejected before any parsing.
    /// </summary>
    public const int MaxRtfBytes = 1024 * 1024;
    /// <summary>
    /// Number of groups that may be open at once; the brace that would open one more makes Read
    /// fail.
    /// </summary>
    private const int MaxGroupDepth = 64;
    /// <summary>
    /// Ceiling on the generated HTML, checked after every token so that small input which expands
    /// heavily still stops early.
    /// </summary>
    private const int MaxHtmlChars = 4 * 1024 * 1024;
    private const string TelemetryCategory = "clipboard.rtf";

    /// <summary>
    /// Destinations whose content is never rendered. Naming one anywhere in a group switches that
    /// group to Destination.Ignore until its closing brace, and Clone passes that to every group
    /// nested inside it.
    /// </summary>
    private static readonly HashSet<string> IgnoredDestinations = new(StringComparer.Ordinal)
    {
        "fonttbl", "colortbl", "stylesheet", "info", "pict", "object", "header", "headerl", "headerr", "headerf",
        "footer", "footerl", "footerr", "footerf", "footnote", "listtable", "listoverridetable", "rsidtbl",
        "themedata", "colorschememapping", "latentstyles", "datastore", "xmlnstbl", "generator", "bkmkstart",
        "bkmkend", "private", "revtbl", "pgptbl", "mmathPr", "fldtype", "shpinst", "nonshppict"
    };

    /// <summary>
    /// Decodes clipboard RTF bytes. Data without a \binN control word is read as strict UTF-8;
    /// if that fails, or if binary data is present, the bytes are read as Latin-1 so that
    /// byte-oriented \'hh and \binN content keeps its values.
    /// </summary>
    public static string DecodeBytes(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (!HasBinControlWord(bytes))
        {
            try
            {
                // Strict decoding, so invalid UTF-8 is detected rather than replaced with U+FFFD.
                return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                // Not valid UTF-8; fall back to the byte-preserving reading below.
            }
        }

        // RTF is an ASCII/control-word stream with byte-oriented \'hh and \binN escapes. If text has
        // deliberately ANSI-coded rather than Unicode-coded paste, UTF-8 guessing corrupts escaped bytes.
        return Encoding.Latin1.GetString(bytes);
    }

    /// <summary>
    /// Looks for an unescaped \binN control word by checking the backslashes just before each match
    /// of the four bytes \bin; an odd count means the matched backslash is itself escaped. Example:
    /// in \\bin5 the match starts at the second backslash with one slash before it, so it is
    /// literal text; in \bin12 no slash precedes it and a digit follows, so the result is true. A
    /// minus before the digits is accepted.
    /// </summary>
    private static bool HasBinControlWord(ReadOnlySpan<byte> bytes)
    {
        for (var position = 0; position < bytes.Length;)
        {
            var relative = bytes[position..].IndexOf("\\bin"u8);
            if (relative < 0) return false;
            var start = position + relative;
            var slashes = 0;
            for (var cursor = start - 1; cursor >= 0 && bytes[cursor] == (byte)'\\'; cursor--) slashes++;
            var digitStart = start + 4;
            if (digitStart < bytes.Length && bytes[digitStart] == (byte)'-') digitStart++;
            if (slashes % 2 == 0 && digitStart < bytes.Length && bytes[digitStart] is >= (byte)'0' and <= (byte)'9') return true;
            // Resume after the matched four bytes so that later occurrences are still checked.
            position = start + 4;
        }
        return false;
    }

    /// <summary>
    /// Returns true with HTML only when the input starts with {\rtf after whitespace and NUL
    /// characters, fits MaxRtfBytes, parses without one of the listed exceptions and holds at least
    /// one visible character; otherwise html stays empty.
    /// </summary>
    public static bool TryConvertRtfToHtml(string? rtf, out string html)
    {
        html = string.Empty;
        if (string.IsNullOrEmpty(rtf)) { return false; }
        var start = 0;
        while (start < rtf.Length && (char.IsWhiteSpace(rtf[start]) || rtf[start] == '\0')) { start++; }
        // CompareOrdinal returns nonzero when fewer than five characters remain, so short input is
        // rejected here as well.
        if (string.CompareOrdinal(rtf, start, @"{\rtf", 0, 5) != 0) { return false; }
        if (rtf.Length > MaxRtfBytes) { Diagnostics.Telemetry.CaptureNotice("Clipboard RTF exceeds the conversion limit.", TelemetryCategory, "rtf-too-large"); return false; }

        try
        {
            // Parsing starts at the opening brace, so the skipped leading whitespace is never read
            // as text.
            var reader = new RtfReader(rtf, start);
            if (!reader.Read(out var result)) { return false; }
            html = result;
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or FormatException or OverflowException)
        {
            // Only the exception type name is reported, not its message or any of the RTF content.
            Diagnostics.Telemetry.CaptureNotice("Clipboard RTF could not be converted: " + ex.GetType().Name + ".", TelemetryCategory, "rtf-parse-failure");
            return false;
        }
    }

    /// <summary>
    /// Always returns RTF. The sanitized HTML is tried first, and if it is blank, fails to parse or
    /// produces no block, a fresh writer encodes fallbackPlainText line by line. With a null or
    /// empty fallback the result is still a header-only document, because WritePlain opens one
    /// block for the single empty line.
    /// </summary>
    public static string ConvertSanitizedHtmlToRtf(string? sanitizedHtml, string? fallbackPlainText)
    {
        var writer = new RtfWriter();
        if (!string.IsNullOrWhiteSpace(sanitizedHtml))
        {
            try
            {
                var tree = HtmlTree.Parse(sanitizedHtml);
                // The parsed root has no tag of its own; only its children are written.
                writer.WriteChildren(tree);
                var converted = writer.Finish();
                if (converted.Length > 0) return converted;
            }
            catch (InvalidOperationException)
            {
                Diagnostics.Telemetry.CaptureNotice("Sanitized clipboard HTML could not be converted to RTF.", TelemetryCategory, "html-to-rtf-failure");
            }
        }

        // A new writer is used so that partial output from the failed HTML attempt is not mixed
        // in.
        var plain = new RtfWriter();
        plain.WritePlain(fallbackPlainText ?? string.Empty);
        return plain.Finish();
    }

    /// <summary>
    /// Single-pass RTF tokenizer. Each '{' saves the current GroupState and continues with a copy
    /// of it, and each '}' restores the saved one, so formatting and destination changes end with
    /// their group. Visible text builds up as Runs until a paragraph break, when FlushParagraph
    /// renders them into _html.
    /// </summary>
    private sealed class RtfReader(string rtf, int start)
    {
        private enum Destination { Normal, Ignore, FieldInstruction }

        /// <summary>
        /// Properties inherited by nested groups. AtStart stays true until the first token in a
        /// group, and Star records a \* seen there; together they identify destination groups such
        /// as {\*\fldinst ...}.
        /// </summary>
        private sealed class GroupState
        {
            public bool Bold;
            public bool Italic;
            public bool Underline;
            public bool Strike;
            public bool Hidden;
            public bool AtStart;
            public bool Star;
            public Destination Destination;
            public string? Href;
            /// <summary>
            /// Bit mask read by FlushParagraph and AppendRun: 1 bold, 2 italic, 4 underline, 8
            /// strike. Hidden is left out because hidden text never becomes a run.
            /// </summary>
            public int Style => (Bold ? 1 : 0) | (Italic ? 2 : 0) | (Underline ? 4 : 0) | (Strike ? 8 : 0);
            /// <summary>
            /// A shallow copy is enough, since every field is a value type or an immutable string.
            /// </summary>
            public GroupState Clone() => (GroupState)MemberwiseClone();
            public int UnicodeSkip = 1;
        }

        /// <summary>
        /// A null Text marks a \line break; Href is the link target in force when the text was
        /// read.
        /// </summary>
        private readonly record struct Run(string? Text, int Style, string? Href);

        private readonly string _rtf = rtf;
        private int _position = start;
        private readonly Stack<GroupState> _stack = [];
        private GroupState _state = new();
        private readonly List<Run> _runs = [];
        private readonly StringBuilder _html = new();
        /// <summary>
        /// Gathers the text of the current field instruction group until its closing brace.
        /// </summary>
        private readonly StringBuilder _fieldInstruction = new();
        /// <summary>
        /// Consecutive \'hh bytes are kept together so that multi-byte code pages decode a lead
        /// byte and a trail byte as one character.
        /// </summary>
        private readonly List<byte> _pendingBytes = [];
        /// <summary>
        /// Link parsed from the last field instruction, waiting for the following \fldrslt group to
        /// take it.
        /// </summary>
        private string? _fieldHref;
        /// <summary>
        /// Applies to the whole document, unlike GroupState fields, so a closing brace does not
        /// reset it; set by \ansicpg, \mac, \pc and \pca.
        /// </summary>
        private int _codePage = 1252;
        private int _skipFallback;
        /// <summary>
        /// _visible becomes true once any non-whitespace text appears anywhere; _paragraphVisible
        /// covers only the current paragraph and also counts line breaks.
        /// </summary>
        private bool _visible;
        private bool _paragraphVisible;

        /// <summary>
        /// Handles one token per loop iteration. Pending \'hh bytes are flushed before a brace so
        /// they decode with the group they belong to. At the end of input the open paragraph is
        /// flushed without an empty-paragraph marker, and the result is false when no visible
        /// character was seen, even if markup was produced.
        /// </summary>
        public bool Read(out string html)
        {
            while (_position < _rtf.Length)
            {
                switch (_rtf[_position])
                {
                    case '{':
                        FlushBytes();
                        _position++;
                        // _stack holds one entry per open group, so 64 nested groups are allowed
                        // and the 65th stops the read.
                        if (_stack.Count >= MaxGroupDepth)
                        {
                            Diagnostics.Telemetry.CaptureNotice("Clipboard RTF nesting exceeds the limit.", TelemetryCategory, "rtf-too-deep");
                            html = string.Empty;
                            return false;
                        }
                        _stack.Push(_state);
                        // The new group starts from the enclosing formatting but gets its own
                        // start-of-group markers.
                        _state = _state.Clone();
                        _state.AtStart = true;
                        _state.Star = false;
                        break;
                    case '}':
                        FlushBytes();
                        _position++;
                        CloseGroup();
                        break;
                    case '\\':
                        ReadControl();
                        break;
                    // Raw line breaks and NUL are not content in RTF; only \par or an escaped
                    // newline ends a paragraph.
                    case '\r':
                    case '\n':
                    case '\0':
                        _position++;
                        break;
                    default:
                        ReadText();
                        break;
                }
                if (_html.Length > MaxHtmlChars)
                {
                    Diagnostics.Telemetry.CaptureNotice("Clipboard RTF conversion output exceeds the limit.", TelemetryCategory, "rtf-output-too-large");
                    html = string.Empty;
                    return false;
                }
            }

            FlushBytes();
            FlushParagraph(explicitPar: false);
            html = _html.ToString();
            return _visible;
        }

        private void CloseGroup()
        {
            // A field instruction is parsed when its group closes, so the href is ready before the
            // \fldrslt group that follows it.
            if (_state.Destination == Destination.FieldInstruction && _fieldInstruction.Length > 0)
            {
                _fieldHref = ParseHyperlink(_fieldInstruction.ToString());
                _fieldInstruction.Clear();
            }
            // An unmatched closing brace at the outermost level leaves the current state as it is
            // instead of throwing.
            if (_stack.Count > 0) { _state = _stack.Pop(); }
        }

        private void ReadText()
        {
            var begin = _position;
            while (_position < _rtf.Length && _rtf[_position] is not ('\\' or '{' or '}' or '\r' or '\n' or '\0'))
            {
                _position++;
            }
            _state.AtStart = false;
            // Any \'hh bytes came before this text, so they are decoded first to keep the order.
            FlushBytes();
            var text = _rtf.AsSpan(begin, _position - begin);
            if (_skipFallback > 0)
            {
                var consumed = Math.Min(_skipFallback, text.Length);
                text = text[consumed..];
                _skipFallback -= consumed;
            }
            AddText(text.ToString());
        }

        /// <summary>
        /// Parses one control word or symbol after a backslash. A run of letters forms the word,
        /// then an optional minus and digits form the parameter, and one following space is a
        /// delimiter that is consumed. If a minus has no digits after it, the position is rewound
        /// so the minus stays text. Example: \b0 x gives word b, parameter 0, then text x.
        /// </summary>
        private void ReadControl()
        {
            _position++;
            // A lone backslash at the very end of the input is ignored.
            if (_position >= _rtf.Length) { return; }
            var symbol = _rtf[_position];
            if (!char.IsAsciiLetter(symbol))
            {
                _position++;
                ReadSymbol(symbol);
                return;
            }

            // Control words can change the destination or style, so pending bytes are decoded
            // under the current state first.
            FlushBytes();
            var wordStart = _position;
            while (_position < _rtf.Length && char.IsAsciiLetter(_rtf[_position])) { _position++; }
            var word = _rtf[wordStart.._position];
            int? parameter = null;
            var number = _position;
            if (_position < _rtf.Length && _rtf[_position] == '-') { _position++; }
            var digitStart = _position;
            while (_position < _rtf.Length && char.IsAsciiDigit(_rtf[_position])) { _position++; }
            if (_position > digitStart)
            {
                var text = _rtf.AsSpan(number, _position - number);
                // Saturate explicit RTF parameters. Destinations and bin trust this arithmetic,
                // so preserving an unrepresentable size as absence permits out-of-bounds payload
                // and fallback-state traversal in forged fragments.
                parameter = int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value)
                    ? value
                    : text[0] == '-' ? int.MinValue : int.MaxValue;
            }
            else
            {
                _position = number;
            }
            if (_position < _rtf.Length && _rtf[_position] == ' ') { _position++; }
            if (word.SequenceEqual("bin"))
            {
                // Skip binary blocks at whatever group depth they appear. Parsing an image as
                // visible text would be both invalid and unnecessarily expensive for large data.
                // The advance is clamped to the end of the input so parsing always terminates.
                if (parameter is > 0)
                {
                    // The count is in characters. When the string came from DecodeBytes, a \binN
                    // made the bytes decode as Latin-1 at one character per byte, so N characters
                    // cover the N payload bytes.
                    _position = (int)Math.Min(_rtf.Length, (long)_position + parameter.Value);
                }
                // A zero, negative or missing count skips nothing.
                return;
            }

            ApplyWord(word.ToString(), parameter);
        }

        private void ReadSymbol(char symbol)
        {
            if (symbol == '*') { _state.Star = true; return; }
            if (symbol == '\'')
            {
                _state.AtStart = false;
                if (_position + 1 < _rtf.Length && byte.TryParse(_rtf.AsSpan(_position, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
                {
                    _position += 2;
                    if (_skipFallback > 0) { _skipFallback--; }
                    else if (_state.Destination == Destination.Normal && !_state.Hidden) { _pendingBytes.Add(value); }
                }
                return;
            }

            FlushBytes();
            _skipFallback = 0;
            _state.AtStart = false;
            switch (symbol)
            {
                case '\\' or '{' or '}': AddText(symbol.ToString()); break;
                case '~': AddText("\u00A0"); break;
                case '_': AddText("\u2011"); break;
                // A backslash before a raw line break means the same as \par.
                case '\n' or '\r': ApplyWord("par", null); break;
            }
        }

        /// <summary>
        /// Applies a control word to the current group. A word counts as a destination marker only
        /// when it is the group's first token: {\*\fldinst starts collecting a field instruction,
        /// and any other {\*\word makes the group ignored. Words in IgnoredDestinations switch the
        /// group off wherever they appear, and formatting words act only in normal destinations.
        /// </summary>
        private void ApplyWord(string word, int? parameter)
        {
            if (word != "u") { _skipFallback = 0; }
            var atStart = _state.AtStart;
            var star = _state.Star;
            _state.AtStart = false;
            if (atStart)
            {
                // Checked before the star test because field instructions are commonly written as
                // {\*\fldinst ...}.
                if (word == "fldinst") { _state.Destination = Destination.FieldInstruction; _fieldInstruction.Clear(); return; }
                if (star) { _state.Destination = Destination.Ignore; return; }
            }
            if (IgnoredDestinations.Contains(word)) { _state.Destination = Destination.Ignore; return; }
            // Moves the pending link to this result group, so runs read inside it, and inside
            // groups nested in it, carry the href until its closing brace.
            if (word == "fldrslt" && _state.Destination != Destination.Ignore) { _state.Href = _fieldHref; _fieldHref = null; return; }
            // Starting a new field drops any link left over from an earlier one.
            if (word == "field") { _fieldHref = null; return; }
            if (_state.Destination != Destination.Normal) { return; }

            // A missing parameter turns a toggle on and 0 turns it off: \b sets bold and \b0
            // clears it, while any other number counts as on.
            var on = parameter != 0;
            switch (word)
            {
                case "b": _state.Bold = on; break;
                case "i": _state.Italic = on; break;
                case "ul" or "uld" or "uldash" or "uldashd" or "uldashdd" or "uldb" or "ulhwave" or "ulth" or "ulw" or "ulwave" or "ululdbwave":
                    _state.Underline = on; break;
                case "ulnone": _state.Underline = false; break;
                case "strike" or "striked": _state.Strike = on; break;
                case "v": _state.Hidden = on; break;
                case "plain":
                    _state.Bold = _state.Italic = _state.Underline = _state.Strike = _state.Hidden = false;
                    break;
                case "uc": _state.UnicodeSkip = Math.Clamp(parameter ?? 1, 0, 8); break;
                case "ansicpg": _codePage = parameter ?? 1252; break;
                case "mac": _codePage = 10000; break;
                case "pc": _codePage = 437; break;
                case "pca": _codePage = 850; break;
                case "par" or "sect": FlushParagraph(explicitPar: true); break;
                // A table row ends the paragraph without the empty-paragraph marker that \par
                // would write.
                case "row": FlushParagraph(explicitPar: false); break;
                case "line": AddRun(new Run(null, _state.Style, null)); break;
                // Cells become tab-separated text inside one paragraph per row.
                case "tab" or "cell": AddText("\t"); break;
                case "emspace" or "enspace" or "qmspace": AddText(" "); break;
                case "bullet": AddText("•"); break;
                case "endash": AddText("–"); break;
                case "emdash": AddText("—"); break;
                case "lquote": AddText("‘"); break;
                case "rquote": AddText("’"); break;
                case "ldblquote": AddText("“"); break;
                case "rdblquote": AddText("”"); break;
                case "u" when parameter is not null:
                    var code = unchecked((short)parameter.Value);
                    AddText(((char)code).ToString()); _skipFallback = _state.UnicodeSkip; break;
            }
        }

        /// <summary>
        /// Routes text by destination: field instructions collect it as is, ignored or hidden
        /// groups drop it, and normal text becomes a run with the current style and link.
        /// </summary>
        private void AddText(string text)
        {
            if (text.Length == 0) { return; }
            if (_state.Destination == Destination.FieldInstruction) { _fieldInstruction.Append(text); return; }
            if (_state.Destination != Destination.Normal || _state.Hidden) { return; }
            // C0 controls other than tab are not visible RTF text.
            var clean = new StringBuilder(text.Length);
            foreach (var ch in text) { if (ch >= 0x20 || ch == '\t') { clean.Append(ch); } }
            if (clean.Length == 0) return;
            AddRun(new Run(clean.ToString(), _state.Style, _state.Href));
        }

        /// <summary>
        /// Tracks visibility: a line break makes the paragraph visible but not the document, and
        /// text made only of whitespace or no-break spaces is kept but counts as neither.
        /// </summary>
        private void AddRun(Run run)
        {
            if (run.Text is null) { _paragraphVisible = true; }
            else if (run.Text.Any(static ch => !char.IsWhiteSpace(ch) && ch != '\u00A0'))
            {
                _visible = true;
                _paragraphVisible = true;
            }
            _runs.Add(run);
        }

        /// <summary>
        /// Decodes queued \'hh bytes with the document code page. When the lookup gives no encoding
        /// or throws ArgumentException, Latin-1 is used so that each byte still maps to one
        /// character.
        /// </summary>
        private void FlushBytes()
        {
            if (_pendingBytes.Count == 0) { return; }
            Encoding encoding;
            try
            {
                encoding = CodePagesEncodingProvider.Instance.GetEncoding(_codePage) ?? Encoding.Latin1;
            }
            catch (ArgumentException)
            {
                // Out-of-range source data should not prevent salvaging the XML-safe HTML fragment.
                encoding = Encoding.Latin1;
            }
            var bytes = _pendingBytes.ToArray();
            _pendingBytes.Clear();
            AddText(encoding.GetString(bytes));
        }

        /// <summary>
        /// Renders the collected runs as one p element. A paragraph with nothing visible writes an
        /// empty p holding a br only for an explicit \par or \sect, so blank lines survive but
        /// implicit ends add no empty paragraphs. Adjacent text runs with the same style and link
        /// are merged; example: bold Hel followed by bold lo gives one b element holding Hello.
        /// </summary>
        private void FlushParagraph(bool explicitPar)
        {
            FlushBytes();
            if (!_paragraphVisible)
            {
                _runs.Clear();
                _paragraphVisible = false;
                if (explicitPar) { _html.Append("<p><br></p>"); }
                return;
            }
            _html.Append("<p>");
            var index = 0;
            while (index < _runs.Count)
            {
                var run = _runs[index];
                // Line-break runs interrupt any merge and write a br.
                if (run.Text is null)
                {
                    _html.Append("<br>");
                    index++;
                    continue;
                }
                var text = new StringBuilder();
                var end = index;
                while (end < _runs.Count && _runs[end].Text is not null && _runs[end].Style == run.Style && _runs[end].Href == run.Href)
                {
                    text.Append(_runs[end++].Text);
                }
                AppendRun(text.ToString(), run.Style, run.Href);
                index = end;
            }
            _html.Append("</p>");
            _runs.Clear();
            _paragraphVisible = false;
        }

        /// <summary>
        /// Opens tags in a fixed order and closes them in reverse, so the output is always properly
        /// nested; example: style 5 with a link gives a, then b, then u around the text, closed as
        /// u, b, a.
        /// </summary>
        private void AppendRun(string text, int style, string? href)
        {
            if (href is not null) { _html.Append("<a href=\"").Append(Escape(href)).Append("\">"); }
            if ((style & 1) != 0) { _html.Append("<b>"); }
            if ((style & 2) != 0) { _html.Append("<i>"); }
            if ((style & 4) != 0) { _html.Append("<u>"); }
            if ((style & 8) != 0) { _html.Append("<s>"); }
            _html.Append(Escape(text));
            if ((style & 8) != 0) { _html.Append("</s>"); }
            if ((style & 4) != 0) { _html.Append("</u>"); }
            if ((style & 2) != 0) { _html.Append("</i>"); }
            if ((style & 1) != 0) { _html.Append("</b>"); }
            if (href is not null) { _html.Append("</a>"); }
        }

        /// <summary>
        /// Ampersands are replaced first so that the entities added by the later replacements are
        /// not escaped again. Quotes are covered because the same method escapes href attribute
        /// values.
        /// </summary>
        private static string Escape(string value) => value
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);

        /// <summary>
        /// Takes the first double-quoted argument of a HYPERLINK instruction, so HYPERLINK "target"
        /// \o "tip" yields target. Only http, https and mailto targets are returned; another
        /// scheme, a missing quote or another field type gives null, and the result text stays
        /// unlinked.
        /// </summary>
        private static string? ParseHyperlink(string instruction)
        {
            var text = instruction.Trim();
            if (!text.StartsWith("HYPERLINK", StringComparison.OrdinalIgnoreCase)) { return null; }
            var first = text.IndexOf('"');
            var second = first < 0 ? -1 : text.IndexOf('"', first + 1);
            if (second < 0) { return null; }
            var href = text[(first + 1)..second].Trim();
            return href.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || href.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || href.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
                ? href
                : null;
        }
    }

    /// <summary>
    /// Builds an RTF body from an HtmlTree in document order. _blockEmitted and _separatorWritten
    /// put one \par before each block after the first and let a container share its break with its
    /// first child; inside table cells, block starts become \line instead. Whitespace collapses as
    /// in HTML: a pending space is recorded and written only before later text on the same line.
    /// </summary>
    private sealed class RtfWriter
    {
        private const string Header = @"{\rtf1\ansi\ansicpg1252\uc1\deff0{\fonttbl{\f0\fnil\fcharset0 Helvetica;}{\f1\fmodern\fcharset0 Courier New;}}\fs24 ";
        private readonly StringBuilder _body = new();
        /// <summary>
        /// One entry per open ul or ol, innermost last, holding how many item numbers it has handed
        /// out so far.
        /// </summary>
        private readonly List<(bool Ordered, int Index)> _lists = [];
        /// <summary>
        /// List depth at which _pendingPrefix was created, used to give its number back if the
        /// prefix is never written.
        /// </summary>
        private int _prefixListDepth;
        private bool _atLineStart = true;
        private bool _blockEmitted;
        /// <summary>
        /// Item marker waiting for the item's first block to begin.
        /// </summary>
        private string? _pendingPrefix;
        /// <summary>
        /// Cell state: _cellDepth above zero turns block starts into \line, _cellHasContent decides
        /// whether that \line is needed, and _rowCells counts cells so that a \tab goes before
        /// every cell but the first.
        /// </summary>
        private int _cellDepth;
        private bool _cellHasContent;
        private int _rowCells;
        private bool _separatorWritten;
        private bool _pendingSpace;
        private int _preDepth;

        /// <summary>
        /// Returns an empty string when nothing opened a block, which is how
        /// ConvertSanitizedHtmlToRtf detects HTML that produced no output.
        /// </summary>
        public string Finish() => _blockEmitted ? Header + _body + "}" : string.Empty;

        /// <summary>
        /// Writes each line as its own paragraph; example: "a\r\nb" gives a, then \par, then b.
        /// </summary>
        public void WritePlain(string text)
        {
            // RTF's control-word grammar means a raw CRLF must never survive, and a newline
            // must never survive as a bare carriage return.
            var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
            foreach (var line in lines)
            {
                BeginBlock();
                AppendEscaped(line);
            }
        }

        /// <summary>
        /// Writes a node's children. When an element other than a list, row or table wrapper mixes
        /// blocks and inline content, WriteContainerChildren puts each inline stretch in its own
        /// paragraph; otherwise the children are written in sequence.
        /// </summary>
        public void WriteChildren(HtmlTree node)
        {
            // HTML whitespace between structural flow elements does not place a break into visible
            // content. Preserve \tab semantics for spaces inside a cell; restrict elision to
            // whitespace bounded by row/list/table containers.
            if (node.Tag is not ("ul" or "ol" or "tr" or "table" or "tbody" or "thead" or "tfoot") &&
                node.Children.Any(IsBlock))
            {
                WriteContainerChildren(node);
                return;
            }

            foreach (var child in node.Children) { Write(child, node); }
        }

        /// <summary>
        /// Containers whose direct whitespace-only text is source formatting and is dropped.
        /// </summary>
        private static bool IsStructural(HtmlTree? parent) => parent?.Tag is "ul" or "ol" or "tr" or "table" or "tbody" or "thead" or "tfoot";
        private static bool IsHtmlWhitespace(char ch) => ch is ' ' or '\t' or '\r' or '\n' or '\f';
        private static bool IsCollapsibleOnly(string? text) => text is null || text.All(IsHtmlWhitespace);
        /// <summary>
        /// True when the first-child chain reaches a br before any text node.
        /// </summary>
        private static bool StartsWithBreak(HtmlTree node) => node.Children.Count > 0 && (node.Children[0].Tag == "br" || node.Children[0].Tag is not null && StartsWithBreak(node.Children[0]));
        /// <summary>
        /// True when any text node below has a character other than HTML whitespace.
        /// </summary>
        private static bool HasText(HtmlTree node) => node.Tag is null ? !IsCollapsibleOnly(node.Text) : node.Children.Any(HasText);

        /// <summary>
        /// Writes one node. Text is written literally inside pre, dropped when it is only
        /// whitespace directly inside a structural container, and collapsed otherwise.
        /// </summary>
        private void Write(HtmlTree node, HtmlTree? parent)
        {
            if (node.Tag is null)
            {
                // HTML collapses inter-block whitespace as well as its break beside a block.
                // \tab in RTF deliberately writes a tab character, so preserve it only where HTML
                // semantics contain meaningful tab/newline text rather than source indentation.
                var text = node.Text ?? string.Empty;
                // HTML does not collapse runs inside <pre>. Route them literally rather than
                // as ordinary inline text, which would fold newlines into spaces; paragraph
                // fidelity for Clipboard HTML depends on this branch.
                if (_preDepth > 0) { WriteText(text); }
                else if (!IsStructural(parent) || !IsCollapsibleOnly(text)) { WriteCollapsedText(text); }
                return;
            }
            switch (node.Tag)
            {
                // A break starts a new line, so a space pending before it is discarded.
                case "br": _body.Append(@"\line "); _atLineStart = true; _pendingSpace = false; break;
                case "p" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6" or "li" or "tr" or "dt" or "dd" or "blockquote" or "pre" or "caption":
                    // _preDepth counts nested pre blocks, so text stays literal until the
                    // outermost one ends.
                    if (node.Tag == "pre") { _preDepth++; }
                    WriteBlock(node);
                    if (node.Tag == "pre") { _preDepth--; }
                    break;
                case "ul" or "ol":
                    // The list entry exists only while its children are written, so each list
                    // numbers from 1 and a nested list numbers on its own.
                    _lists.Add((node.Tag == "ol", 0)); WriteChildren(node); _lists.RemoveAt(_lists.Count - 1); break;
                case "td" or "th":
                    // Cells in a row are separated by one tab; the count was reset when WriteBlock
                    // began the row.
                    if (_rowCells++ > 0) { _body.Append(@"\tab "); }
                    _cellDepth++;
                    // Each cell starts as an empty line, so its first block writes no \line.
                    _cellHasContent = false;
                    _atLineStart = true;
                    _pendingSpace = false;
                    // Table headers are emphasized even when the renderer supplies no bold style.
                    WrapGroup(node, node.Tag == "th" ? @"\b " : null);
                    _cellDepth--;
                    break;
                // Table wrappers add nothing of their own; rows supply the paragraph breaks.
                case "table" or "thead" or "tbody" or "tfoot": WriteChildren(node); break;
                case "a": WriteLink(node); break;
                default:
                    WrapGroup(node, InlineControl(node.Tag));
                    break;
            }
        }

        /// <summary>
        /// Maps inline tags to the control word opened in a group around their content; other tags
        /// return null and their children are written without a group.
        /// </summary>
        private static string? InlineControl(string tag) => tag switch
        {
            "strong" or "b" => @"\b ",
            "em" or "i" => @"\i ",
            "ins" or "u" => @"\ul ",
            "strike" or "del" or "s" => @"\strike ",
            "code" => @"\f1 ",
            "sup" => @"\super ",
            "sub" => @"\sub ",
            _ => null,
        };

        /// <summary>
        /// A pending collapsed space is written before the opening brace so it lands outside the
        /// formatting; example: a &lt;b&gt;b&lt;/b&gt; gives a {\b b}. No space is written when the
        /// element has no text or begins with a break.
        /// </summary>
        private void WrapGroup(HtmlTree node, string? control)
        {
            if (HasText(node) && !StartsWithBreak(node)) { FlushPendingSpace(); }
            if (control is not null) { _body.Append('{').Append(control); }
            WriteChildren(node);
            if (control is not null) { _body.Append('}'); }
        }

        private void FlushPendingSpace()
        {
            // Emit a pending collapsed space unless at the start of a line or inside preformatted text.
            if (_pendingSpace && !_atLineStart && _preDepth == 0) { _body.Append(' '); }
            _pendingSpace = false;
        }

        /// <summary>
        /// Opens a block element. A block holding other blocks writes only the separator and leaves
        /// its children to start their own paragraphs; any other block starts a paragraph directly.
        /// Headings, blockquotes and pre wrap their content in a bold, italic or monospace group.
        /// </summary>
        private void WriteBlock(HtmlTree node)
        {
            var container = node.Tag != "tr" && node.Children.Any(IsBlock);
            var style = node.Tag switch
            {
                "h1" or "h2" or "h3" or "h4" or "h5" or "h6" => @"\b ",
                "blockquote" => @"\i ",
                // Preformatted text keeps a monospace font.
                "pre" => @"\f1 ",
                _ => null,
            };
            // An item whose prefix was never written gives its number back to the list it was
            // opened in; the new item then takes the next prefix of the innermost list.
            if (node.Tag == "li")
            {
                // Example: in <ol><li><ol><li>x</li></ol></li></ol> the outer item takes 1. but,
                // as a container, never writes it; when the inner item opens, the outer list's
                // count drops from 1 back to 0, and x is written with the inner list's 1.
                if (_pendingPrefix is not null && _prefixListDepth is >= 1 && _prefixListDepth <= _lists.Count)
                {
                    var (ordered, index) = _lists[_prefixListDepth - 1];
                    _lists[_prefixListDepth - 1] = (ordered, index - 1);
                }
                _prefixListDepth = _lists.Count;
                _pendingPrefix = ListPrefix();
            }
            // Row cells are counted from zero for each row.
            if (node.Tag == "tr") { _rowCells = 0; }
            if (container) { WriteSeparator(); } else { BeginBlock(); }
            if (style is not null) { _body.Append('{').Append(style); }
            // A block other than a list item that holds only breaks and whitespace writes no content.
            if (!(node.Tag != "li" && node.Children.All(child => child.Tag == "br" || child.Tag is null && IsCollapsibleOnly(child.Text))))
            {
                if (container) { WriteContainerChildren(node); } else { WriteChildren(node); }
            }
            if (style is not null) { _body.Append('}'); }
        }

        /// <summary>
        /// Example: for &lt;div&gt;a&lt;p&gt;b&lt;/p&gt;c&lt;/div&gt;, a and c each get their own
        /// paragraph around b. Whitespace-only text outside pre does not open a paragraph, and a br
        /// at the start of an inline stretch is skipped.
        /// </summary>
        private void WriteContainerChildren(HtmlTree node)
        {
            // Inline content between blocks forms its own paragraph; breaks that would open
            // such a paragraph are dropped.
            var pending = false;
            foreach (var child in node.Children)
            {
                if (IsBlock(child)) { pending = false; }
                else
                {
                    if (child.Tag == "br" && !pending) { continue; }
                    if (!pending && (child.Tag is not null || _preDepth > 0 || !IsCollapsibleOnly(child.Text)))
                    {
                        BeginBlock();
                        pending = true;
                    }
                }
                Write(child, node);
            }
        }

        /// <summary>
        /// Elements that start or hold paragraphs; td, th, tbody, thead and tfoot are not in the
        /// set.
        /// </summary>
        private static bool IsBlock(HtmlTree node) => node.Tag is "p" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6" or "li" or "ul" or "ol"
            or "tr" or "dt" or "dd" or "blockquote" or "pre" or "table";

        /// <summary>
        /// Hands out the next marker for the innermost list: 1. then 2. and so on for ol, and a
        /// bullet for ul or for an li outside any list.
        /// </summary>
        private string ListPrefix()
        {
            if (_lists.Count == 0) { return "• "; }
            var (ordered, index) = _lists[^1];
            _lists[^1] = (ordered, index + 1);
            return ordered ? index + 1 + ". " : "• ";
        }

        /// <summary>
        /// Starts a paragraph. Outside cells it writes the separator and any pending list prefix;
        /// inside a cell it writes \line only when the cell already has content, so the first block
        /// in a cell begins on the cell's own line.
        /// </summary>
        private void BeginBlock()
        {
            if (_cellDepth > 0)
            {
                if (_cellHasContent) { _body.Append(@"\line "); }
                _atLineStart = true;
                _pendingSpace = false;
                // A prefix counts as cell content, so the next block in the same cell goes on a
                // new line.
                if (_pendingPrefix is { } cellPrefix) { _pendingPrefix = null; _blockEmitted = true; _cellHasContent = true; _atLineStart = false; AppendEscaped(cellPrefix); }
                return;
            }
            WriteSeparator();
            _separatorWritten = false;
            _atLineStart = true;
            _pendingSpace = false;
            if (_pendingPrefix is { } prefix) { _pendingPrefix = null; AppendEscaped(prefix); }
        }

        /// <summary>
        /// Writes \par before every block except the first; _separatorWritten lets a container's
        /// break be reused by its first child instead of being doubled.
        /// </summary>
        private void WriteSeparator()
        {
            if (_cellDepth > 0 || _separatorWritten) { return; }
            if (_blockEmitted) { _body.Append(@"\par "); }
            _blockEmitted = true;
            _separatorWritten = true;
            _atLineStart = true;
            _pendingSpace = false;
        }

        /// <summary>
        /// Writes a HYPERLINK field in the shape RtfReader recognizes: the target in a \*\fldinst
        /// group and the underlined text in \fldrslt. An a element without a non-empty href writes
        /// its children as plain text.
        /// </summary>
        private void WriteLink(HtmlTree node)
        {
            if (!node.Attributes.TryGetValue("href", out var href) || href.Length == 0) { WriteChildren(node); return; }
            if (HasText(node)) { FlushPendingSpace(); }
            _body.Append(@"{\field{\*\fldinst{HYPERLINK """);
            // Double quotes in the target become %22 so they cannot end the quoted argument early;
            // backslashes and braces are escaped by AppendEscaped.
            AppendEscaped(href.Replace("\"", "%22", StringComparison.Ordinal));
            _body.Append(@"""}}{\fldrslt{\ul ");
            WriteChildren(node);
            _body.Append(@"}}}");
        }

        /// <summary>
        /// Literal text for pre: tabs and newlines reach AppendEscaped and become \tab and \line.
        /// </summary>
        private void WriteText(string text)
        {
            if (text.Length == 0) { return; }
            _blockEmitted = true;
            _cellHasContent |= _cellDepth > 0;
            _atLineStart = false;
            AppendEscaped(text);
        }

        /// <summary>
        /// Collapses HTML whitespace one character at a time: any run of spaces, tabs or newlines
        /// becomes one pending space, written before the next visible character and never at the
        /// start of a line. Example: a, three spaces, b gives a b.
        /// </summary>
        private void WriteCollapsedText(string text)
        {
            foreach (var ch in text)
            {
                if (IsHtmlWhitespace(ch)) { _pendingSpace = true; continue; }
                if (_pendingSpace && !_atLineStart) { _body.Append(' '); }
                _pendingSpace = false;
                _atLineStart = false;
                _blockEmitted = true;
                _cellHasContent |= _cellDepth > 0;
                AppendEscaped(ch.ToString());
            }
        }

        /// <summary>
        /// Escapes text for the RTF body: tab and newline become control words, backslash and
        /// braces get a backslash, other control characters including carriage return are dropped,
        /// and non-ASCII characters go through AppendUnicode.
        /// </summary>
        private void AppendEscaped(string text)
        {
            foreach (var ch in text)
            {
                switch (ch)
                {
                    case '\t': _body.Append(@"\tab "); break;
                    case '\n': _body.Append(@"\line "); break;
                    case '\\' or '{' or '}':
                        _body.Append('\\').Append(ch);
                        break;
                    default:
                        if (ch < 0x20) { break; }
                        if (ch > 0x7F) { AppendUnicode(ch); }
                        else { _body.Append(ch); }
                        break;
                }
            }
        }

        private void AppendUnicode(char ch)
        {
            _body.Append(@"\u").Append(unchecked((short)ch).ToString(CultureInfo.InvariantCulture)).Append('?');
        }
    }

    /// <summary>
    /// Minimal tree of lowercased tags, attributes and decoded text for the writer; the root has a
    /// null Tag and Text and only holds children.
    /// </summary>
    private sealed class HtmlTree
    {
        private HtmlTree(string? tag, string? text)
        {
            Tag = tag;
            Text = text;
        }

        public string? Tag { get; }
        public string? Text { get; }
        public List<HtmlTree> Children { get; } = [];
        public Dictionary<string, string> Attributes { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Parses left to right with a stack of open elements, decoding entities in the text
        /// between tags into text nodes. Any closing tag pops one level whatever its name, and the
        /// root is never popped. A br, or a tag ending in a slash, is added without being opened. A
        /// '&lt;' with no later '&gt;' throws InvalidOperationException, which
        /// ConvertSanitizedHtmlToRtf turns into the plain-text fallback.
        /// </summary>
        public static HtmlTree Parse(string html)
        {
            var root = new HtmlTree(null, null);
            var stack = new Stack<HtmlTree>();
            stack.Push(root);
            for (var position = 0; position < html.Length;)
            {
                if (html[position] != '<')
                {
                    var textEnd = html.IndexOf('<', position);
                    if (textEnd < 0) { textEnd = html.Length; }
                    stack.Peek().Children.Add(new HtmlTree(null, WebUtility.HtmlDecode(html[position..textEnd])));
                    position = textEnd;
                    continue;
                }

                var end = html.IndexOf('>', position);
                if (end < 0) { throw new InvalidOperationException("Unterminated tag."); }
                var raw = html[(position + 1)..end];
                position = end + 1;
                if (raw.StartsWith('/'))
                {
                    if (stack.Count > 1) { stack.Pop(); }
                    continue;
                }
                var selfClosed = raw.EndsWith('/');
                if (selfClosed) { raw = raw[..^1]; }
                // The tag name ends at the first whitespace, and the rest is parsed as attributes.
                var tagEnd = raw.IndexOfAny([' ', '\t', '\r', '\n']);
                var tag = (tagEnd < 0 ? raw : raw[..tagEnd]).ToLowerInvariant();
                var node = new HtmlTree(tag, null);
                if (tagEnd >= 0) { ReadAttributes(raw[tagEnd..], node); }
                stack.Peek().Children.Add(node);
                if (!selfClosed && tag is not "br") { stack.Push(node); }
            }
            return root;
        }

        /// <summary>
        /// Reads name="value" pairs. A name ends at a space or '=', and a name with no value is
        /// skipped. A value must be double-quoted or InvalidOperationException is thrown, and a
        /// repeated name keeps its last value.
        /// </summary>
        private static void ReadAttributes(string source, HtmlTree node)
        {
            for (var i = 0; i < source.Length;)
            {
                while (i < source.Length && char.IsWhiteSpace(source[i])) { i++; }
                var nameStart = i;
                while (i < source.Length && source[i] is not (' ' or '=')) { i++; }
                var name = source[nameStart..i].ToLowerInvariant();
                if (i < source.Length && source[i] == '=')
                {
                    i++;
                    if (i >= source.Length || source[i] != '"') { throw new InvalidOperationException("Unquoted attribute."); }
                    var valueEnd = source.IndexOf('"', i + 1);
                    if (valueEnd < 0) { throw new InvalidOperationException("Unterminated attribute."); }
                    if (name.Length > 0) { node.Attributes[name] = WebUtility.HtmlDecode(source[(i + 1)..valueEnd]); }
                    i = valueEnd + 1;
                }
            }
        }
    }
}
