/*
 * Parses clipboard HTML with a strict hand-written parser into a Node tree. Malformed, unclosed,
 * oversized or unsupported markup throws ClipboardBundleFormatException, dropped subtrees are
 * skipped, and stylesheets are collected for ClipboardHtmlStyles to resolve per element once
 * parsing ends. SanitizeTree then validates tables, rewrites empty-line blocks, extracts semantic
 * plain text and re-renders only allowed tags, turning CSS emphasis into b, i, u and s. It
 * re-parses that output and throws unless the text matches. SanitizeNativeSelection first cuts a
 * character range out of the tree by recorded source offsets, and RepresentationsAgree reuses the
 * same text extraction against a companion plain-text format.
 */
using System.Net;
using System.Text;

namespace VellaTor.Core.Clipboard;

public static class ClipboardHtmlSanitizer
{
    /// <summary>
    /// Checked before each non-void element is pushed onto the parser stack, which already holds
    /// the root, so 32 nested open elements are accepted and a 33rd throws. The same cap bounds the
    /// open contexts tracked while skipping a head element.
    /// </summary>
    public const int MaxDomDepth = 32;
    /// <summary>
    /// Counted once per opening tag read by ConsumeOpeningTag, including the opening tag of a
    /// dropped element; text runs and tags skipped inside a dropped subtree are not counted.
    /// </summary>
    public const int MaxNodeCount = 10000;
    /// <summary>
    /// Counted per tag after the duplicate-name check, so attributes that are later discarded still
    /// count toward the limit.
    /// </summary>
    public const int MaxAttributesPerNode = 16;
    /// <summary>
    /// Applied to an href after entity decoding and trimming but before the scheme check, so an
    /// over-long URL throws even when its scheme would have caused it to be discarded.
    /// </summary>
    public const int MaxUrlUtf8Bytes = 2048;
    /// <summary>
    /// Compared with the UTF-8 byte count of the whole input string, not its character count,
    /// before any parsing.
    /// </summary>
    private const int MaxRawHtmlBytes = 4194304;
    /// <summary>
    /// The row and cell caps apply to totals across every table in a document, because
    /// ValidateTables shares one pair of counters for the whole walk.
    /// </summary>
    private const int MaxTableRows = 512;
    /// <summary>
    /// A row with more cells than this, or with no td or th at all, throws.
    /// </summary>
    private const int MaxTableCellsPerRow = 128;
    private const int MaxTableCells = 8192;
    /// <summary>
    /// Only these tags are written back as elements by RenderNode. A tag in none of the sets here
    /// renders nothing, children included, so any text it held is missing from the output that
    /// SanitizeTree compares against the source text.
    /// </summary>
    private static readonly HashSet<string> AllowedTags = new(StringComparer.Ordinal)
    {
        "a","b","blockquote","br","caption","code","dd","del","dl","dt","em","h1","h2","h3","h4",
        "h5","h6","i","ins","li","mark","ol","p","pre","s","strike","strong","sub","sup","table",
        "tbody","td","tfoot","th","thead","tr","u","ul"
    };

    /// <summary>
    /// These tags are never emitted themselves: RenderNode renders their children in place, and the
    /// ones also listed in TransparentBlockTags go through RenderBlockWrapper instead.
    /// </summary>
    private static readonly HashSet<string> TransparentTags = new(StringComparer.Ordinal)
    {
        "abbr","acronym","address","article","aside","big","body","button","center","cite","data",
        "dfn","div","figcaption","figure","font","footer","header","hgroup","html","kbd","label",
        "main","nav","nobr","output","samp","section","small","span","time","tt","var"
    };

    /// <summary>
    /// The parser skips these elements together with their content, so they never appear in the
    /// Node tree. They are also the only tags on which a hidden attribute does not throw.
    /// </summary>
    private static readonly HashSet<string> DroppedSubtrees = new(StringComparer.Ordinal)
    {
        "audio","canvas","embed","form","head","iframe","img","link","math","meta","object","picture",
        "script","source","style","svg","textarea","title","track","video"
    };

    /// <summary>
    /// Transparent tags that still behave as blocks: plain-text extraction puts them on their own
    /// lines, and rendering wraps their loose inline content in p elements.
    /// </summary>
    private static readonly HashSet<string> TransparentBlockTags = new(StringComparer.Ordinal)
    {
        "address","article","aside","center","div","figcaption","figure","footer","header","hgroup",
        "main","nav","section"
    };

    /// <summary>
    /// Allowed tags that start and end a line in the extracted plain text and always count as
    /// block-producing during rendering.
    /// </summary>
    private static readonly HashSet<string> BlockTags = new(StringComparer.Ordinal)
    {
        "blockquote","caption","dd","dt","h1","h2","h3","h4","h5","h6","li","p","pre","tr"
    };

    /// <summary>
    /// Blocks that ExtractPlainText turns into one blank line, and NormalizeEmptyLineBlocks reduces
    /// to a single br, when they hold nothing but whitespace plus at least one nbsp or br.
    /// </summary>
    private static readonly HashSet<string> EmptyLineBlockTags = new(StringComparer.Ordinal)
    {
        "blockquote","div","h1","h2","h3","h4","h5","h6","p","pre"
    };

    /// <summary>
    /// Inline wrappers that may sit inside an empty-line block, at any depth, without stopping it
    /// from counting as empty.
    /// </summary>
    private static readonly HashSet<string> EmptyLineInlineTags = new(StringComparer.Ordinal)
    {
        "a","b","code","del","em","font","i","ins","mark","s","span","strike","strong","sub",
        "sup","u"
    };

    /// <summary>
    /// Checks whether a representation exposes the same text as its companion.
    ///
    /// Plain-text table runs preserve only the first row, so a matching HTML table may be
    /// equivalent to the first text row subject to asymmetric line-break compatibility.
    /// </summary>
    public static bool RepresentationsAgree(string plainText, SanitizedClipboardHtml sanitized) =>
        RepresentationsAgree(plainText, sanitized, false);

    /// <summary>
    /// Tries up to three readings and returns at the first that agrees. First comes the text stored
    /// at sanitization, then a fresh extraction from the sanitized HTML with paragraph spacing. For
    /// non-table content only, a last per-gap comparison lets the plain text use either the single
    /// or the spaced line-break count.
    /// </summary>
    internal static bool RepresentationsAgree(
        string plainText,
        SanitizedClipboardHtml sanitized,
        bool legacy)
    {
        // SanitizeTree sets TabularPlainText only when the tree contained a table element, so its
        // presence selects the table comparison rules.
        var hasTable = sanitized.TabularPlainText is not null;
        // Table content is compared through ClipboardTableText, with legacy choosing Equivalent
        // over EquivalentOutsideTableGaps. Other content must match ordinally after both sides
        // pass through ClipboardBundle.ComparisonText.
        bool Agrees(string semantic) => hasTable
            ? legacy
                ? ClipboardTableText.Equivalent(plainText, semantic)
                : ClipboardTableText.EquivalentOutsideTableGaps(plainText, semantic)
            : string.Equals(
                ClipboardBundle.ComparisonText(plainText),
                ClipboardBundle.ComparisonText(semantic),
                StringComparison.Ordinal);

        if (Agrees(sanitized.TabularPlainText ?? sanitized.SemanticPlainText)) return true;
        // Reparses the stored HTML so that p and heading blocks are separated by a blank line, and
        // lists too outside legacy mode. Cells are quoted whenever TabularPlainText exists,
        // matching how that text was produced.
        var rawSemantic = ExtractPlainText(
            new Parser(sanitized.Html).Parse(),
            quoteCells: hasTable,
            paragraphSpacing: true,
            listSpacing: !legacy);
        if (Agrees(rawSemantic)) return true;

        // Secondary extractor calibration, not canonical browser layout. Outside table cells,
        // paragraphs preserve one separator. Tables preserve compatible HTML layout gaps;
        // lists remain rejected rather than causing unnecessary fallback churn.
        return !hasTable &&
            ParagraphSpacingAgrees(
                ClipboardBundle.ComparisonText(plainText),
                ClipboardBundle.ComparisonText(sanitized.SemanticPlainText),
                ClipboardBundle.ComparisonText(rawSemantic));
    }

    /// <summary>
    /// Walks the three texts in step. Outside newline runs, every character must match in all
    /// three. At each run the spaced version needs at least as many newlines as the semantic one,
    /// and the plain run must equal one of the two. Example: with semantic a\nb and spaced a\n\nb,
    /// plain a\nb or a\n\nb passes and a\n\n\nb fails.
    /// </summary>
    private static bool ParagraphSpacingAgrees(
        string plain,
        string semantic,
        string paragraphs)
    {
        int p = 0, q = 0, t = 0;
        while (q < semantic.Length && t < paragraphs.Length && p < plain.Length)
        {
            // A newline in one text facing a non-newline in another fails here, so all three must
            // reach each gap at the same point.
            if (semantic[q] != paragraphs[t] || plain[p] != semantic[q])
                return false;
            if (semantic[q] != '\n')
            {
                q++;
                t++;
                p++;
                continue;
            }

            // Each CountNewlines call moves its own index past the whole run, so the loop resumes
            // at the next non-newline character of every text.
            var semanticRun = CountNewlines(semantic, ref q);
            var paragraphRun = CountNewlines(paragraphs, ref t);
            var plainRun = CountNewlines(plain, ref p);
            if (paragraphRun < semanticRun ||
                plainRun != semanticRun && plainRun != paragraphRun)
                return false;
        }
        // Leftover text in any one of them, such as extra trailing characters in the plain text,
        // fails the match.
        return q == semantic.Length && t == paragraphs.Length && p == plain.Length;
    }

    /// <summary>
    /// Returns the length of the newline run starting at offset, or zero when the character there
    /// is not a newline, and leaves offset just past the run.
    /// </summary>
    internal static int CountNewlines(string text, ref int offset)
    {
        var start = offset;
        while (offset < text.Length && text[offset] == '\n') offset++;
        return offset - start;
    }

    /// <summary>
    /// True when the HTML carries no text at all (e.g. just an &lt;img&gt;). Such an HTML
    /// representation is a rich-content companion, not a representation of the plain text.
    /// </summary>
    public static bool HasNoVisibleText(string html)
    {
        // Uses the same byte limit as Sanitize. Parsing and table validation run before the text
        // check, so malformed markup or invalid tables throw instead of returning a result.
        if (Encoding.UTF8.GetByteCount(html) > MaxRawHtmlBytes)
        {
            throw new ClipboardBundleFormatException("Clipboard HTML exceeds the raw limit.");
        }

        var root = new Parser(html).Parse();
        ValidateTables(root);
        // ExtractPlainText drops leading and trailing blank lines and trailing spaces, so markup
        // holding only whitespace or only empty-line blocks also returns true.
        return ExtractPlainText(root).Length == 0;
    }

    /// <summary>
    /// Any failed parsing or sanitizing check throws ClipboardBundleFormatException; no partial
    /// output is returned.
    /// </summary>
    public static SanitizedClipboardHtml Sanitize(string html)
    {
        ArgumentNullException.ThrowIfNull(html);
        if (Encoding.UTF8.GetByteCount(html) > MaxRawHtmlBytes)
        {
            throw new ClipboardBundleFormatException(
                $"Clipboard HTML exceeds the {MaxRawHtmlBytes} byte raw limit.");
        }

        var root = new Parser(html).Parse();
        return SanitizeTree(root);
    }

    /// <summary>
    /// Models a browser-native range by retaining ancestor tags and untouched entity spans.
    /// Public callers must still return a fresh enveloped selection.
    /// </summary>
    public static SanitizedClipboardHtml SanitizeNativeSelection(
        string context,
        int start,
        int end,
        bool allowImageCompanion = false,
        bool requireHydration = false)
    {
        ArgumentNullException.ThrowIfNull(context);
        // start and end are character offsets into context, with end exclusive. An empty range,
        // where end equals start, is rejected along with anything outside the string.
        if (Encoding.UTF8.GetByteCount(context) > MaxRawHtmlBytes ||
            start < 0 || end <= start || end > context.Length)
        {
            throw new ClipboardBundleFormatException("Native clipboard selection is outside the supported bounds.");
        }

        // The whole context is parsed, so markup outside the range must still be well formed. The
        // selection is then copied out of that tree into a new root.
        var source = new Parser(context).Parse();
        var root = new Node(null);
        foreach (var child in source.Children)
        {
            // Nodes that do not overlap the range come back null and are left out.
            if (ExtractSelection(child, context, start, end) is { } node) root.Children.Add(node);
        }

        // With requireHydration, the selection must resolve inside the document's element tree
        // (it is rebuilt from its ancestor elements); a range that yields only bare top-level
        // text, or nothing, throws.
        if (requireHydration && !root.Children.Any(static child => child.Tag is not null))
        {
            throw new ClipboardBundleFormatException("Native clipboard selection lies outside the document's elements.");
        }

        // A selection without text would make SanitizeTree throw. When image companions are
        // allowed, a bare img placeholder with empty semantic text is returned instead, after the
        // same table checks.
        if (allowImageCompanion && ExtractPlainText(root).Length == 0)
        {
            ValidateTables(root);
            return new SanitizedClipboardHtml("<img>", string.Empty);
        }

        return SanitizeTree(root);
    }

    private static SanitizedClipboardHtml SanitizeTree(Node root)
    {
        // Tables are validated first. Empty-line blocks are then rewritten in place, so the tree
        // that is rendered and the tree whose text is compared with the re-parsed output are the
        // same.
        ValidateTables(root);
        NormalizeEmptyLineBlocks(root);
        var hasTable = HasTable(root);

        var semantic = ExtractPlainText(root);
        // Text from dropped or whitespace-only markup does not count, so such input throws here.
        if (semantic.Length == 0)
        {
            throw new ClipboardBundleFormatException("Clipboard HTML contains no safe visible text.");
        }

        var rendered = RenderDocument(root);
        if (rendered.Length == 0)
        {
            throw new ClipboardBundleFormatException("Clipboard HTML has no safe representation.");
        }

        // The rendered string goes back through the same strict parser, so it must itself be well
        // nested and within every limit.
        var outputRoot = new Parser(rendered).Parse();
        var outputSemantic = ExtractPlainText(outputRoot);
        // For tables, both sides use quoted cells, so cell boundaries take part in the comparison.
        if (hasTable && !ClipboardTableText.Equivalent(
                ExtractPlainText(root, quoteCells: true),
                ExtractPlainText(outputRoot, quoteCells: true)))
        {
            throw new ClipboardBundleFormatException("Clipboard HTML sanitizer changed table structure.");
        }

        // Rendering intentionally omits invisible or dropped markup represented as bare text nodes.
        // A valid sanitized representation must not disagree with its own emitted semantic text.
        // Canonical equality is deliberately exact here: timestamps, dates, speaker labels, and
        // field padding are clipboard data, while intentional fragments must fail closed rather
        // than substituting text that both inputs have in common.
        if (!string.Equals(
                ClipboardBundle.ComparisonText(semantic),
                ClipboardBundle.ComparisonText(outputSemantic),
                StringComparison.Ordinal))
        {
            throw new ClipboardBundleFormatException("Clipboard HTML sanitizer changed semantic text.");
        }

        // Semantic text is the unquoted reading. The quoted table reading is stored only when a
        // table is present, and it is what RepresentationsAgree compares against.
        return new SanitizedClipboardHtml(
            rendered,
            semantic,
            hasTable ? ExtractPlainText(root, quoteCells: true) : null);
    }

    /// <summary>
    /// Renders the top-level children in order. If no top-level node is block-producing and the
    /// output starts with text, it is wrapped in one p, e.g. hi &lt;b&gt;x&lt;/b&gt; becomes
    /// &lt;p&gt;hi &lt;b&gt;x&lt;/b&gt;&lt;/p&gt;. Output starting with a tag, such as
    /// &lt;b&gt;x&lt;/b&gt; hi, is returned unwrapped.
    /// </summary>
    private static string RenderDocument(Node root)
    {
        var builder = new StringBuilder();
        foreach (var child in root.Children)
        {
            RenderNode(child, builder);
        }

        var rendered = builder.ToString();
        // A non-empty representation must remain parseable by the implicit-paragraph insertion mode.
        if (rendered.Length == 0 || ProducesBlockStructure(new Parser(rendered).Parse()))
            return rendered;
        return rendered.StartsWith('<')
            // Preserve a non-empty verified fragment if a future input's block-ness cannot be
            // inferred. This is an escape hatch, not a weaker verification policy.
            ? rendered
            : $"<p>{rendered}</p>";
    }

    /// <summary>
    /// Emphasis is a bit mask: 1 bold, 2 italic, 4 underline, 8 strike. emphasis holds the mask
    /// returned by Style.Apply along the ancestor chain, and explicitEmphasis holds the bits
    /// already written as an enclosing element. Text is wrapped only for the remaining bits.
    /// </summary>
    private static void RenderNode(Node node, StringBuilder builder, int emphasis = 0, int explicitEmphasis = 0)
    {
        var style = node.Style;
        // Throws on a hidden style, or on CSS that disables a bit an enclosing emitted tag
        // supplies. The rendered output carries no style attributes, so neither effect could be
        // kept.
        if (style.Hidden || (style.Disable & explicitEmphasis) != 0)
            throw new ClipboardBundleFormatException("Clipboard CSS hides or cancels enclosing semantic emphasis.");
        emphasis = node.Style.Apply(emphasis);
        if (node.Tag is null)
        {
            var text = node.Text ?? string.Empty;
            // Whitespace-only text gets no wrappers. Example: emphasis 3 under a b element, where
            // explicitEmphasis is 1, gives classes 2 and wraps the text only in i.
            var classes = string.IsNullOrWhiteSpace(text) ? 0 : emphasis & ~explicitEmphasis;
            // Wrappers open in b, i, u, s order and close in reverse, so they always nest.
            if ((classes & 1) != 0) builder.Append("<b>");
            if ((classes & 2) != 0) builder.Append("<i>");
            if ((classes & 4) != 0) builder.Append("<u>");
            if ((classes & 8) != 0) builder.Append("<s>");
            // The parser decoded entities in the text, so it is encoded again here.
            builder.Append(WebUtility.HtmlEncode(text));
            if ((classes & 8) != 0) builder.Append("</s>");
            if ((classes & 4) != 0) builder.Append("</u>");
            if ((classes & 2) != 0) builder.Append("</i>");
            if ((classes & 1) != 0) builder.Append("</b>");
            return;
        }

        var emphasisFlag = node.Tag switch
        {
            "strong" or "b" => 1,
            "em" or "i" => 2,
            "u" => 4,
            "strike" or "s" => 8,
            _ => 0,
        };
        // A transparent tag, or an emphasis tag whose own CSS disables its own bit, renders only
        // its children.
        if (TransparentTags.Contains(node.Tag) || (emphasisFlag & node.Style.Disable) != 0)
        {
            if (TransparentBlockTags.Contains(node.Tag))
            {
                RenderBlockWrapper(node, builder, emphasis, explicitEmphasis);
            }
            else
            {
                foreach (var child in node.Children)
                {
                    RenderNode(child, builder, emphasis, explicitEmphasis);
                }
            }
            return;
        }

        // Tags in neither set are dropped together with their content.
        if (!AllowedTags.Contains(node.Tag))
        {
            return;
        }

        // From here down, text is not wrapped again for this bit, and descendant CSS that disables
        // it throws at the top of RenderNode.
        explicitEmphasis |= emphasisFlag;

        builder.Append('<').Append(node.Tag);
        // Only a carries an attribute in the output, and only href. The parser kept href just for
        // http, https and mailto values.
        if (node.Tag == "a" && node.Attributes.TryGetValue("href", out var href))
        {
            builder.Append(" href=\"").Append(EncodeAttribute(href)).Append('"');
            builder.Append(" rel=\"noreferrer noopener\"");
        }
        // br is written as an empty element and never gets children.
        if (node.Tag == "br")
        {
            builder.Append(" />");
            return;
        }
        builder.Append('>');
        foreach (var child in node.Children)
        {
            RenderNode(child, builder, emphasis, explicitEmphasis);
        }
        builder.Append("</").Append(node.Tag).Append('>');
    }

    /// <summary>
    /// Splits children into inline runs and block-producing children. Each run is emitted as a p
    /// and each block child renders directly, so a div holding a, then p with b, then c becomes
    /// &lt;p&gt;a&lt;/p&gt;&lt;p&gt;b&lt;/p&gt;&lt;p&gt;c&lt;/p&gt;. If nothing was emitted at all,
    /// an empty p is written.
    /// </summary>
    private static void RenderBlockWrapper(
        Node node, StringBuilder builder, int emphasis, int explicitEmphasis)
    {
        var inline = new StringBuilder();
        var rendered = false;
        foreach (var child in node.Children)
        {
            if (!IsBlockProducing(child))
            {
                RenderNode(child, inline, emphasis, explicitEmphasis);
                continue;
            }

            // Mixed editable content such as text directly inside div/section is a paragraph.
            // Nested block children remain the block elements themselves, preventing wrapper drift.
            rendered |= FlushParagraph(inline, builder);
            // Comparing lengths shows whether the block child produced any output, since a dropped
            // child writes nothing.
            var index = builder.Length;
            RenderNode(child, builder, emphasis, explicitEmphasis);
            rendered |= builder.Length > index;
        }
        rendered |= FlushParagraph(inline, builder);
        if (!rendered)
        {
            // Preserve an empty paragraph from an editable block wrapper.
            builder.Append("<p></p>");
        }
    }

    /// <summary>
    /// Writes the pending inline run as one p and empties it for the next run. An empty run writes
    /// nothing and returns false.
    /// </summary>
    private static bool FlushParagraph(StringBuilder run, StringBuilder builder)
    {
        if (run.Length == 0) return false;
        builder.Append("<p>").Append(run).Append("</p>");
        run.Clear();
        return true;
    }

    /// <summary>
    /// Text never produces blocks. Block, transparent-block, list and table tags always do. Any
    /// other allowed or transparent tag does only when some descendant does: a span around a p
    /// counts, a b around text does not. Tags in neither set never count.
    /// </summary>
    private static bool IsBlockProducing(Node node)
    {
        if (node.Tag is null) return false;
        var structural = BlockTags.Contains(node.Tag) || TransparentBlockTags.Contains(node.Tag) ||
            node.Tag is "table" or "ul" or "ol" or "dl";
        return structural || ((TransparentTags.Contains(node.Tag) || AllowedTags.Contains(node.Tag)) &&
            ProducesBlockStructure(node));
    }

    private static bool ProducesBlockStructure(Node node)
    {
        foreach (var child in node.Children) if (IsBlockProducing(child)) return true;
        return false;
    }

    /// <summary>
    /// Escapes the ampersand first, so the entities added by the later replacements are not escaped
    /// twice. The href values passed here were already decoded by the parser.
    /// </summary>
    private static string EncodeAttribute(string value)
    {
        return value
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal);
    }

    private static string ExtractPlainText(
        Node root,
        bool quoteCells = false,
        bool paragraphSpacing = false,
        bool listSpacing = false)
    {
        var builder = new StringBuilder();
        // pendingWhitespace and breakEnd are shared across the whole walk, so whitespace
        // collapsing and br handling carry across sibling and nested nodes.
        var pendingWhitespace = false;
        var breakEnd = -1;
        foreach (var child in root.Children) AppendSemanticText(
            child,
            builder,
            false,
            ref pendingWhitespace,
            ref breakEnd,
            quoteCells,
            paragraphSpacing,
            listSpacing);

        // With quoteCells, only line endings are normalized and outer newlines trimmed; trailing
        // spaces inside lines are kept.
        if (quoteCells) return builder.ToString().Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n').Trim('\n');
        // Otherwise, trailing spaces and tabs are trimmed per line and leading and trailing empty
        // lines dropped, while inner empty lines stay. For example, a \n\n\nb\n becomes a\n\n\nb.
        var lines = builder.ToString().Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n').Split('\n');
        for (var i = 0; i < lines.Length; i++) lines[i] = lines[i].TrimEnd(' ', '\t');
        while (lines.Length > 0 && lines[0].Length == 0) lines = lines[1..];
        while (lines.Length > 0 && lines[^1].Length == 0) lines = lines[..^1];
        var normalized = new StringBuilder();
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0) normalized.Append('\n');
            normalized.Append(lines[i]);
        }
        return normalized.ToString();
    }

    /// <summary>
    /// Appends one node's text to the builder and recurses into its children. Line breaks come from
    /// rows, br, blocks and empty-line blocks. The spacing options add blank lines around
    /// paragraphs, headings and, with listSpacing, lists.
    /// </summary>
    private static void AppendSemanticText(
        Node node,
        StringBuilder builder,
        bool inPreformattedBlock,
        ref bool pendingWhitespace,
        ref int breakEnd,
        bool quoteCells = false,
        bool paragraphSpacing = false,
        bool listSpacing = false)
    {
        if (node.Tag is null)
        {
            var raw = node.Text ?? string.Empty;
            // Inside pre, text is copied as is apart from line endings, and no pending space
            // carries over.
            if (inPreformattedBlock)
            {
                pendingWhitespace = false;
                builder.Append(raw.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n'));
                return;
            }

            var text = raw.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                // Whitespace, including nbsp, is not written directly. It sets a pending flag and
                // becomes one space only before the next visible character, and only when the
                // builder is non-empty and does not end in a newline, space or tab. So a  \n b
                // yields a b, and whitespace at the start of a line vanishes.
                if (c is '\t' or '\n' or '\f' or ' ' or '\u00A0')
                {
                    pendingWhitespace = true;
                    continue;
                }

                if (pendingWhitespace && builder.Length > 0
                    && builder[^1] is not ('\n' or ' ' or '\t'))
                {
                    builder.Append(' ');
                }

                pendingWhitespace = false;
                builder.Append(c);
            }
            return;
        }

        // Each row starts on a new line and ends with one. Its td and th children are extracted
        // separately and joined by tabs, and other children are ignored. With quoteCells each cell
        // is quoted and inner quotes doubled, so cells a and x"y give "a", a tab, then "x""y".
        if (node.Tag == "tr")
        {
            pendingWhitespace = false;
            if (builder.Length > 0 && builder[^1] != '\n') builder.Append('\n');
            var cells = node.Children
                .Where(child => child.Tag is "td" or "th")
                .ToList();
            for (var i = 0; i < cells.Count; i++)
            {
                if (i > 0) builder.Append('\t');
                var cellText = ExtractPlainText(cells[i]);
                if (quoteCells) builder.Append('"')
                    .Append(cellText.Replace("\"", "\"\"", StringComparison.Ordinal)).Append('"');
                else builder.Append(cellText);
            }
            builder.Append('\n');
            return;
        }

        // A br adds a newline unless the builder is empty or already ends in one. A newline
        // written by the previous br, tracked by breakEnd, does not block it. So a<br><br>b gives
        // a\n\nb, while a br right after a block's closing newline adds nothing.
        if (node.Tag == "br")
        {
            pendingWhitespace = false;
            if (builder.Length > 0 &&
                (builder[^1] != '\n' || builder.Length == breakEnd))
            {
                builder.Append('\n');
                breakEnd = builder.Length;
            }
            return;
        }

        // An empty-line block is not descended into. It ends the current line and adds one blank
        // line, unless nothing precedes it. Example: text a, then an empty-line p, then p with b
        // gives a\n\nb.
        if (IsEmptyLineBlock(node))
        {
            pendingWhitespace = false;
            if (builder.Length > 0)
            {
                if (builder[^1] != '\n') builder.Append('\n');
                builder.Append('\n');
            }
            return;
        }

        var block = BlockTags.Contains(node.Tag) || TransparentBlockTags.Contains(node.Tag);
        // Every case needs paragraphSpacing; listSpacing applies only to ul and ol.
        var paragraph = paragraphSpacing && (node.Tag is "p" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6"
            || listSpacing && node.Tag is "ul" or "ol");
        if (block && builder.Length > 0 && builder[^1] != '\n')
        {
            pendingWhitespace = false;
            builder.Append('\n');
        }
        // For p and headings, whose block newline was just ensured, this adds a second newline
        // unless one is already there. With paragraphSpacing, paragraphs a and b therefore read
        // a\n\nb.
        if (paragraph && builder.Length > 0)
        {
            if (builder.Length < 2 || builder[^2] != '\n') builder.Append('\n');
        }

        // A td or th reached here, rather than through a row, is bracketed by tabs. Cells inside a
        // row go through the tr branch, which extracts each cell's children directly.
        var cell = node.Tag is "td" or "th";
        if (cell && builder.Length > 0 && builder[^1] is not ('\n' or '\t')) builder.Append('\t');
        foreach (var child in node.Children)
        {
            // pre status is inherited by every descendant.
            AppendSemanticText(child, builder, inPreformattedBlock || node.Tag == "pre",
                ref pendingWhitespace, ref breakEnd, quoteCells, paragraphSpacing, listSpacing);
        }
        if (cell && builder.Length > 0 && builder[^1] is not ('\t' or '\n')) builder.Append('\t');

        if (block && builder.Length > 0 && builder[^1] != '\n')
        {
            pendingWhitespace = false;
            builder.Append('\n');
        }
        if (paragraph && builder.Length > 0)
        {
            if (builder.Length < 2 || builder[^2] != '\n') builder.Append('\n');
        }
    }

    /// <summary>
    /// Collapsed caret boundaries produce block markup without textual value.
    /// Keep them as trusted visual structure while losing neither line identity nor
    /// whether the page supplied a height-bearing &lt;br&gt; carrier.
    /// </summary>
    private static bool IsEmptyLineBlock(Node node) =>
        node.Tag is not null && EmptyLineBlockTags.Contains(node.Tag) &&
        EmptyLineContent(node, out var marker) && marker;

    /// <summary>
    /// Succeeds when every child is whitespace text, a br, or an EmptyLineInlineTags element that
    /// itself succeeds. marker records whether an nbsp or br occurs anywhere. An element with no
    /// children succeeds with marker false, so an empty or space-only p is not an empty-line block,
    /// while one holding nbsp or br is.
    /// </summary>
    private static bool EmptyLineContent(Node node, out bool marker)
    {
        marker = false;
        foreach (var child in node.Children)
        {
            if (child.Tag is null)
            {
                var text = child.Text ?? string.Empty;
                if (text.Any(ch => !char.IsWhiteSpace(ch) && ch != '\u00A0')) return false;
                marker |= text.Contains('\u00A0');
            }
            else if (child.Tag == "br")
            {
                marker = true;
            }
            else if (EmptyLineInlineTags.Contains(child.Tag) &&
                     EmptyLineContent(child, out var childMarker))
            {
                marker |= childMarker;
            }
            else return false;
        }
        return true;
    }

    /// <summary>
    /// Searches all descendants, not just direct children, so a br inside an inline wrapper counts.
    /// </summary>
    private static bool ContainsBreak(Node node) =>
        node.Children.Any(child => child.Tag == "br" || ContainsBreak(child));

    /// <summary>Use the browser's serialized empty-line carrier explicitly.</summary>
    private static void NormalizeEmptyLineBlocks(Node node)
    {
        // The content of an empty-line block without a br is replaced by a single br, e.g.
        // <p>&nbsp;</p> becomes <p><br /></p>. The replaced node is not descended into.
        if (IsEmptyLineBlock(node) && !ContainsBreak(node))
        {
            node.Children.Clear();
            node.Children.Add(new Node("br"));
            return;
        }
        // Recursion reaches every node that was not itself replaced.
        foreach (var child in node.Children) NormalizeEmptyLineBlocks(child);
    }

    private static bool HasTable(Node node) =>
        node.Tag == "table" || node.Children.Any(HasTable);

    /// <summary>
    /// Starts the recursive walk with row and cell totals at zero, shared across the whole tree.
    /// </summary>
    private static void ValidateTables(Node root)
    {
        var rows = 0;
        var cells = 0;
        ValidateTables(root, null, false, ref rows, ref cells);
    }

    private static void ValidateTables(
        Node node,
        string? parent,
        bool inTable,
        ref int rows,
        ref int cells)
    {
        // inTable stays true for every descendant of a table, so a table anywhere inside another
        // throws.
        if (node.Tag == "table" && inTable)
            throw new ClipboardBundleFormatException("Nested clipboard tables are unsupported.");
        if (node.Tag == "tr")
        {
            // A row must sit directly in a table or a row group. The row total increments only
            // after that check passes.
            var rowsParent = parent is "table" or "tbody" or "thead" or "tfoot";
            if (!rowsParent || ++rows > MaxTableRows) throw
                new ClipboardBundleFormatException("Invalid or oversized clipboard table rows.");
            var rowCells = node.Children.Count(child => child.Tag is "td" or "th");
            // A row needs between 1 and 128 td or th children, and the running cell total must
            // stay within 8192. Because of short-circuiting, cells accumulate only for rows that
            // pass the per-row check.
            if (rowCells is 0 or > MaxTableCellsPerRow || (cells += rowCells) > MaxTableCells)
                throw new ClipboardBundleFormatException("Invalid or oversized clipboard table cells.");
        }
        // Cells need a tr parent, and row groups, caption and colgroup need a table parent, so
        // misplaced parts throw before any text is read.
        if (node.Tag is "td" or "th" && parent != "tr")
            throw new ClipboardBundleFormatException("Clipboard table cell is outside a row.");
        if (node.Tag is "tbody" or "thead" or "tfoot" or "caption" or "colgroup" && parent != "table")
            throw new ClipboardBundleFormatException("Invalid clipboard table group.");

        // Direct non-whitespace data is invalid when the browser parses the fragment.
        if (parent is "table" or "tbody" or "thead" or "tfoot" or "tr" or "colgroup")
        {
            // Text among table structure must be whitespace. Each structural parent accepts only
            // its own children: tables take caption, colgroup, col, row groups and tr; rows take
            // cells; colgroup takes col; row groups take tr.
            var valid = node.Tag is null
                ? string.IsNullOrWhiteSpace(node.Text)
                : parent switch
                {
                    "table" => node.Tag is "caption" or "colgroup" or "col" or "tbody" or "thead" or "tfoot"
                        or "tr",
                    "tr" => node.Tag is "td" or "th",
                    "colgroup" => node.Tag == "col",
                    _ => node.Tag == "tr",
                };
            if (!valid)
                throw new ClipboardBundleFormatException("Clipboard table would require browser repair.");
        }
        foreach (var child in node.Children)
            ValidateTables(child, node.Tag, inTable || node.Tag == "table", ref rows, ref cells);
    }

    /// <summary>
    /// A null Tag marks either a text node, which carries Text, or the root. Attributes holds at
    /// most style, class and an a element's href. Style is filled in only after the whole document
    /// is parsed.
    /// </summary>
    private sealed class Node(string? tag, string? text = null)
    {
        public string? Tag { get; } = tag;
        public string? Text { get; } = text;
        public Dictionary<string, string> Attributes { get; } = new(StringComparer.Ordinal);
        public List<Node> Children { get; } = [];
        public ClipboardHtmlStyles.Style Style { get; set; }

        // Native range modeling uses original source spans, including untouched entities.
        public int SourceStart { get; set; }
        /// <summary>
        /// For elements, SourceStart to OpenEnd spans the opening tag and CloseStart to SourceEnd
        /// the closing tag. A void or self-closed element keeps all three at the end of its opening
        /// tag. Text nodes set only SourceStart and SourceEnd.
        /// </summary>
        public int OpenEnd { get; set; }
        public int CloseStart { get; set; }
        public int SourceEnd { get; set; }
    }

    private static Node? ExtractSelection(Node node, string source, int start, int end)
    {
        // Range checks are half-open, so a node ending at start or beginning at end is outside and
        // returns null.
        if (node.SourceEnd <= start || node.SourceStart >= end) return null;

        if (node.Tag is null)
        {
            // Text is clipped to the range on raw source offsets and decoded only afterwards, so
            // entity references stay whole.
            var textStart = Math.Max(start, node.SourceStart);
            var textEnd = Math.Min(end, node.SourceEnd);
            // Browser selections never split an entity reference or character reference.
            foreach (var boundary in new[] { textStart, textEnd })
            {
                // A boundary splits an entity when the text before it has an ampersand after its
                // last semicolon and a semicolon still follows inside the node. Cutting a&amp;b
                // right after a&am therefore throws. A boundary at the node's own start has no
                // text before it and passes.
                var before = source.AsSpan(node.SourceStart, boundary - node.SourceStart);
                var ampersand = before.LastIndexOf('&');
                if (ampersand >= 0 && ampersand > before.LastIndexOf(';') &&
                    source.AsSpan(boundary, node.SourceEnd - boundary).IndexOf(';') >= 0)
                {
                    throw new ClipboardBundleFormatException("Native clipboard selection splits an HTML entity.");
                }
            }
            return new Node(null, WebUtility.HtmlDecode(source[textStart..textEnd]));
        }

        foreach (var boundary in new[] { start, end })
        {
            // A boundary may touch a tag's edge but not fall strictly inside its opening or
            // closing tag text.
            if ((boundary > node.SourceStart && boundary < node.OpenEnd) ||
                (boundary > node.CloseStart && boundary < node.SourceEnd))
            {
                throw new ClipboardBundleFormatException("Native clipboard selection splits a tag.");
            }
        }

        // Copies the element with its resolved style and attributes and keeps only the children
        // the range reaches, so ancestors of the selected text survive.
        var result = new Node(node.Tag) { Style = node.Style };
        foreach (var attribute in node.Attributes) result.Attributes[attribute.Key] = attribute.Value;
        foreach (var child in node.Children)
        {
            if (ExtractSelection(child, source, start, end) is { } selectedChild)
                result.Children.Add(selectedChild);
        }
        // An element left with no selected children is kept only when its whole opening tag lies
        // inside the range, as for a br selected together with its neighbours.
        if (result.Children.Count == 0 &&
            (node.SourceStart < start || node.OpenEnd > end)) return null;
        return result;
    }

    /// <summary>
    /// Makes a single forward pass with a cursor and a stack of open elements, with the root at the
    /// bottom. Nesting is strict: every non-void element needs an exactly matching closing tag, and
    /// no closes are implied.
    /// </summary>
    private sealed class Parser(string html)
    {
        private readonly string _html = html;
        private int _position;
        /// <summary>
        /// _nodeCount enforces MaxNodeCount, _textStart remembers where the current text run began,
        /// and _styles gathers stylesheets collected while skipping style elements.
        /// </summary>
        private int _nodeCount;
        private int _textStart;
        private readonly Node _root = new(null);
        private readonly List<Node> _stack = [];
        private readonly ClipboardHtmlStyles _styles = new();

        public Node Parse()
        {
            _stack.Add(_root);
            while (_position < _html.Length)
            {
                if (_html[_position] != '<')
                {
                    AddText(ReadText());
                    continue;
                }

                // Comments and declarations add no nodes. Any other '<', including one followed by
                // a space as in a < b, is read as an opening tag and throws for lacking a name.
                if (StartsWith("<!--")) ConsumeComment();
                else if (StartsWith("</")) ConsumeClosingTag();
                else if (StartsWith("<!") || StartsWith("<?")) ConsumeDeclaration();
                else ConsumeOpeningTag();
            }

            if (_stack.Count != 1)
            {
                throw new ClipboardBundleFormatException("Clipboard HTML contains an unclosed element.");
            }

            // Browser styles cascade independently of source order.
            void ApplyStyles(Node node)
            {
                if (node.Tag is not null)
                {
                    // Styles are resolved from the tag and its decoded class and style values,
                    // after every stylesheet in the document has been collected.
                    node.Style = _styles.Resolve(
                        node.Tag,
                        node.Attributes.GetValueOrDefault("class"),
                        node.Attributes.GetValueOrDefault("style"));
                }
                foreach (var child in node.Children) ApplyStyles(child);
            }
            ApplyStyles(_root);
            return _root;
        }

        /// <summary>
        /// Reads up to the next '&lt;' and decodes entities in that run. The span recorded for the
        /// node covers the raw, undecoded characters.
        /// </summary>
        private string ReadText()
        {
            var start = _position;
            _textStart = start;
            while (_position < _html.Length && _html[_position] != '<') _position++;
            return WebUtility.HtmlDecode(_html[start.._position]);
        }

        private void AddText(string text)
        {
            if (text.Length > 0) _stack[^1].Children.Add(new Node(null, text)
            {
                SourceStart = _textStart,
                SourceEnd = _position,
            });
        }

        private void ConsumeComment()
        {
            // The cursor moves past the comment's final '>' and no node is added.
            var end = FindCommentEnd(_position);
            if (end < 0) throw new ClipboardBundleFormatException("Clipboard HTML contains an unterminated comment.");
            _position = end;
        }

        /// <summary>
        /// Returns the index after the comment's final '&gt;', or -1. &lt;!--&gt; and &lt;!---&gt;
        /// end at once. Otherwise it looks for -- followed by '&gt;' or '!&gt;', retrying one
        /// character after each miss so runs like ---&gt; are found. For example, &lt;!--x--&gt;
        /// starting at 0 returns 8.
        /// </summary>
        private int FindCommentEnd(int open)
        {
            var closeSearch = open + 4;
            if (closeSearch < _html.Length && _html[closeSearch] == '>') return closeSearch + 1;
            if (closeSearch + 1 < _html.Length && _html[closeSearch] == '-' &&
                _html[closeSearch + 1] == '>') return closeSearch + 2;

            while (closeSearch < _html.Length)
            {
                var dash = _html.IndexOf("--", closeSearch, StringComparison.Ordinal);
                if (dash < 0) return -1;
                var contentEnd = dash + 2;
                if (contentEnd < _html.Length && _html[contentEnd] == '>') return contentEnd + 1;
                if (contentEnd + 1 < _html.Length && _html[contentEnd] == '!' &&
                    _html[contentEnd + 1] == '>') return contentEnd + 2;
                closeSearch = dash + 1;
            }
            return -1;
        }

        private void ConsumeDeclaration()
        {
            // Skips a doctype or processing instruction to its first '>', with no quote handling.
            var end = _html.IndexOf('>', _position + 2);
            if (end < 0) throw new ClipboardBundleFormatException("Clipboard HTML contains an unterminated declaration.");
            _position = end + 1;
        }

        /// <summary>
        /// Names are lowercased and whitespace may surround them, but the tag must match the
        /// innermost open element exactly and hold nothing else before '&gt;'. A stray or
        /// out-of-order close throws.
        /// </summary>
        private void ConsumeClosingTag()
        {
            var tagStart = _position;
            _position += 2;
            SkipWhitespace();
            var tag = ReadName();
            SkipWhitespace();
            Require('>');
            if (_stack.Count <= 1 || !string.Equals(_stack[^1].Tag, tag, StringComparison.Ordinal))
            {
                throw new ClipboardBundleFormatException("Clipboard HTML closing tags are not properly nested.");
            }
            // Records the closing tag's span for selection extraction before the element is
            // popped.
            _stack[^1].CloseStart = tagStart;
            _stack[^1].SourceEnd = _position;
            _stack.RemoveAt(_stack.Count - 1);
        }

        /// <summary>
        /// Reads the name and attributes and applies the attribute rules. It then either skips a
        /// dropped element's whole subtree or adds an element node, pushing it unless it is void or
        /// self-closed.
        /// </summary>
        private void ConsumeOpeningTag()
        {
            var tagStart = _position;
            _position++;
            var tag = ReadName();
            if (tag.Length == 0) throw new ClipboardBundleFormatException("Clipboard HTML contains a malformed tag.");

            if (++_nodeCount > ClipboardHtmlSanitizer.MaxNodeCount)
            {
                throw new ClipboardBundleFormatException(
                    $"Clipboard HTML exceeds the {ClipboardHtmlSanitizer.MaxNodeCount} node limit.");
            }

            var attributes = new Dictionary<string, string>(StringComparer.Ordinal);
            var attributeCount = 0;
            // ReadName lowercases names, so duplicates differing only in case, such as class and
            // CLASS, also throw.
            var names = new HashSet<string>(StringComparer.Ordinal);
            var selfClosing = false;
            while (true)
            {
                SkipWhitespace();
                if (_position >= _html.Length) throw new ClipboardBundleFormatException("Clipboard HTML contains an unterminated tag.");
                if (_html[_position] == '>') { _position++; break; }
                if (_html[_position] == '/' && _position + 1 < _html.Length && _html[_position + 1] == '>')
                {
                    _position += 2;
                    selfClosing = true;
                    break;
                }

                var name = ReadName();
                // A character that cannot start a name, such as a stray quote, throws.
                if (name.Length == 0) throw new ClipboardBundleFormatException("Clipboard HTML contains a malformed attribute.");
                if (!names.Add(name))
                    throw new ClipboardBundleFormatException("Duplicate clipboard HTML attributes are unsupported.");
                if (++attributeCount > ClipboardHtmlSanitizer.MaxAttributesPerNode)
                    throw new ClipboardBundleFormatException(
                        $"Clipboard HTML exceeds the {ClipboardHtmlSanitizer.MaxAttributesPerNode} attribute-per-node limit.");
                SkipWhitespace();
                // An attribute without '=' gets an empty value, as for a bare hidden.
                var value = string.Empty;
                if (_position < _html.Length && _html[_position] == '=')
                {
                    _position++;
                    SkipWhitespace();
                    value = ReadAttributeValue();
                }

                // Values are decoded, trimmed and lowercased first. A style element whose media or
                // type falls outside these values, or that is scoped, throws instead of being
                // collected.
                if (tag == "style" && (
                    (name == "media" && WebUtility.HtmlDecode(value).Trim().ToLowerInvariant() is not
                     ("" or "all" or "screen")) ||
                    (name == "type" && WebUtility.HtmlDecode(value).Trim().ToLowerInvariant() is not
                     ("" or "text/css")) ||
                    name == "scoped"))
                {
                    throw new ClipboardBundleFormatException("Conditional clipboard stylesheets are unsupported.");
                }
                // style and class are kept decoded on every element for style resolution.
                if (name is "style" or "class")
                    attributes[name] = WebUtility.HtmlDecode(value);
                if (name == "hidden" && !ClipboardHtmlSanitizer.DroppedSubtrees.Contains(tag))
                    throw new ClipboardBundleFormatException("Hidden clipboard content is unsupported.");
                // Any colspan or rowspan other than 1, including an empty value, throws.
                if ((tag is "td" or "th") && name is ("colspan" or "rowspan") &&
                    value.Trim() != "1")
                    throw new ClipboardBundleFormatException("Merged clipboard table cells are unsupported.");
                // href is decoded, trimmed and length-checked on any tag. It is stored only when
                // IsSafeUrl accepts it and later copied to the node only for a elements.
                if (name == "href")
                {
                    var url = WebUtility.HtmlDecode(value).Trim();
                    if (Encoding.UTF8.GetByteCount(url) > ClipboardHtmlSanitizer.MaxUrlUtf8Bytes)
                        throw new ClipboardBundleFormatException(
                            $"Clipboard URL exceeds the {ClipboardHtmlSanitizer.MaxUrlUtf8Bytes} byte limit.");
                    if (IsSafeUrl(url)) attributes[name] = url;
                }
            }

            if (ClipboardHtmlSanitizer.DroppedSubtrees.Contains(tag))
            {
                // Void dropped tags and self-closed svg or math have no content to skip. Every
                // other dropped tag is skipped to its matching close, even when written
                // self-closed.
                if (!IsVoidTag(tag) && (!selfClosing || !IsForeignContentTag(tag))) SkipDroppedSubtree(tag);
                return;
            }
            // Self-closing syntax is accepted only on void tags: <br/> passes, <p/> throws.
            if (selfClosing && !IsVoidTag(tag))
            {
                throw new ClipboardBundleFormatException("Self-closing non-void clipboard HTML is unsupported.");
            }

            // The spans start collapsed at the end of the opening tag. ConsumeClosingTag later
            // moves CloseStart and SourceEnd.
            var node = new Node(tag)
            {
                SourceStart = tagStart,
                OpenEnd = _position,
                CloseStart = _position,
                SourceEnd = _position,
            };

            foreach (var preservedAttribute in new[] { "style", "class" })
            {
                if (attributes.TryGetValue(preservedAttribute, out var value))
                    node.Attributes[preservedAttribute] = value;
            }

            if (tag == "a" && attributes.TryGetValue("href", out var href))
                node.Attributes["href"] = href;

            _stack[^1].Children.Add(node);
            if (!selfClosing && !IsVoidTag(tag))
            {
                // Checked only for elements that will stay open.
                if (_stack.Count > ClipboardHtmlSanitizer.MaxDomDepth)
                {
                    throw new ClipboardBundleFormatException(
                        $"Clipboard HTML exceeds the {ClipboardHtmlSanitizer.MaxDomDepth} depth limit.");
                }
                _stack.Add(node);
            }
        }

        private void SkipDroppedSubtree(string tag)
        {
            // Raw-text elements are skipped by finding their closing tag directly. A style
            // element's content is collected as a stylesheet only when every element on the stack
            // is the root or an allowed or transparent tag.
            if (IsRawTextTag(tag))
            {
                _position = FindRawTextElementEnd(
                    tag, _position, tag == "style" && _stack.All(node => node.Tag is null ||
                        ClipboardHtmlSanitizer.AllowedTags.Contains(node.Tag) ||
                        ClipboardHtmlSanitizer.TransparentTags.Contains(node.Tag)));
                return;
            }
            SkipStructuredSubtree(tag);
        }

        /// <summary>
        /// Finds a case-insensitive &lt;/tag not followed by another name character, so &lt;/styles
        /// does not close style, then skips to that tag's '&gt;'. Returns the index after it. With
        /// collectStyle, the text between from and the closing tag becomes a stylesheet.
        /// </summary>
        private int FindRawTextElementEnd(string tag, int from, bool collectStyle = false)
        {
            var closing = "</" + tag;
            var search = from;
            while (true)
            {
                var start = _html.IndexOf(closing, search, StringComparison.OrdinalIgnoreCase);
                if (start < 0) throw new ClipboardBundleFormatException("Clipboard HTML contains an unclosed unsafe element.");
                var afterName = start + closing.Length;
                if (afterName >= _html.Length || !IsNameCharacter(_html[afterName]))
                {
                    var closeEnd = FindTagEnd(afterName);
                    if (closeEnd < 0) throw new ClipboardBundleFormatException("Clipboard HTML contains a malformed unsafe closing tag.");
                    if (collectStyle) _styles.AddStylesheet(_html[from..start]);
                    return closeEnd + 1;
                }
                search = afterName;
            }
        }

        private int FindTagEnd(int from) => FindTagEnd(from, out _);

        /// <summary>
        /// Scans to the '&gt;' that ends a tag, skipping quoted attribute values so a '&gt;' inside
        /// quotes does not end it. selfClosing is true only when '/' comes right before '&gt;'
        /// outside any value. Returns -1 on an unterminated quote or when the input ends.
        /// </summary>
        private int FindTagEnd(int from, out bool selfClosing)
        {
            selfClosing = false;
            var i = from;
            var previousSlash = false;
            while (i < _html.Length)
            {
                var ch = _html[i];
                if (ch == '>')
                {
                    selfClosing = previousSlash;
                    return i;
                }
                if (ch != '=')
                {
                    previousSlash = ch == '/';
                    i++;
                    continue;
                }
                previousSlash = false;
                i++;
                while (i < _html.Length && char.IsWhiteSpace(_html[i])) i++;
                if (i >= _html.Length) break;
                if (_html[i] is not ('"' or '\''))
                {
                    while (i < _html.Length && !char.IsWhiteSpace(_html[i]) && _html[i] != '>') i++;
                    continue;
                }
                var quoted = _html.IndexOf(_html[i], i + 1);
                if (quoted < 0) return -1;
                i = quoted + 1;
            }
            return -1;
        }

        /// <summary>
        /// Skips raw markup up to the closing tag that balances the dropped element, counting
        /// nested same-name tags in depth. CDATA, comments, declarations and raw-text elements are
        /// jumped over whole, so a same-name tag inside a script does not count. For head, open
        /// non-void elements are tracked so stylesheets written directly inside head are collected.
        /// Anything unterminated throws.
        /// </summary>
        private void SkipStructuredSubtree(string tag)
        {
            var depth = 1;
            var openContexts = new List<string>();
            var position = _position;
            while (position < _html.Length)
            {
                var start = _html.IndexOf('<', position);
                if (start < 0) break;

                if (_html.AsSpan(start).StartsWith("<![CDATA[", StringComparison.Ordinal))
                {
                    var end = _html.IndexOf("]]>", start + 9, StringComparison.Ordinal);
                    if (end < 0) break;
                    position = end + 3;
                    continue;
                }
                if (_html.AsSpan(start).StartsWith("<!--", StringComparison.Ordinal))
                {
                    var end = FindCommentEnd(start);
                    if (end < 0) break;
                    position = end;
                    continue;
                }

                var closing = start + 1 < _html.Length && _html[start + 1] == '/';
                var nameStart = start + (closing ? 2 : 1);
                var nameEnd = nameStart;
                while (nameEnd < _html.Length && IsNameCharacter(_html[nameEnd])) nameEnd++;
                // A '<' not followed by a name character is treated as text, unless it begins a
                // closing tag or a ! or ? construct, which are skipped to their '>'.
                if (nameEnd == nameStart)
                {
                    if (closing || start + 1 < _html.Length && _html[start + 1] is '!' or '?')
                    {
                        var close = _html.IndexOf('>', nameStart);
                        if (close < 0) break;
                        position = close + 1;
                    }
                    else
                    {
                        position = start + 1;
                    }
                    continue;
                }

                var tagName = _html[nameStart..nameEnd].ToLowerInvariant();
                var tagEnd = FindTagEnd(nameEnd, out var selfClosing);
                if (tagEnd < 0) break;
                if (!closing && IsRawTextTag(tagName))
                {
                    // A style directly inside head is run through ConsumeOpeningTag, so its
                    // attributes are checked and its content may be collected. The local cursor
                    // then resumes after its closing tag.
                    if (tag == "head" && tagName == "style" && openContexts.Count == 0)
                    {
                        _position = start;
                        ConsumeOpeningTag();
                        position = _position;
                    }
                    else
                    {
                        position = FindRawTextElementEnd(tagName, tagEnd + 1);
                    }
                    continue;
                }

                // Within head, open non-void elements are stacked. A matching close pops the last
                // one and an unmatched close is ignored, so a style nested inside any such element
                // is skipped as raw text instead.
                if (tag == "head" && tagName != tag && !IsVoidTag(tagName))
                {
                    if (closing && openContexts.Count > 0 && openContexts[^1] == tagName)
                    {
                        openContexts.RemoveAt(openContexts.Count - 1);
                    }
                    else if (!closing && !(IsForeignContentTag(tagName) && selfClosing))
                    {
                        if (openContexts.Count >= ClipboardHtmlSanitizer.MaxDomDepth)
                            throw new ClipboardBundleFormatException(
                                "Clipboard inert context exceeds the depth limit.");
                        openContexts.Add(tagName);
                    }
                }

                if (string.Equals(tagName, tag, StringComparison.Ordinal))
                {
                    // The subtree ends when depth returns to zero. A self-closed svg or math of
                    // the same name does not raise it.
                    if (closing)
                    {
                        depth--;
                        if (depth == 0)
                        {
                            _position = tagEnd + 1;
                            return;
                        }
                    }
                    else if (!(IsForeignContentTag(tag) && selfClosing))
                    {
                        depth++;
                    }
                }
                position = tagEnd + 1;
            }
            throw new ClipboardBundleFormatException("Clipboard HTML contains an unclosed unsafe element.");
        }

        /// <summary>
        /// Reads a run of name characters, possibly empty, lowercased with the invariant culture.
        /// </summary>
        private string ReadName()
        {
            var start = _position;
            while (_position < _html.Length && IsNameCharacter(_html[_position])) _position++;
            return _html[start.._position].ToLowerInvariant();
        }

        /// <summary>
        /// char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII.
        /// </summary>
        private static bool IsNameCharacter(char value) =>
            char.IsLetterOrDigit(value) || value is '-' or '_' or ':';

        /// <summary>
        /// Quoted values run to the matching quote and may contain whitespace and '&gt;'. Unquoted
        /// values stop at whitespace or '&gt;'. The raw text is returned undecoded.
        /// </summary>
        private string ReadAttributeValue()
        {
            if (_position >= _html.Length) throw new ClipboardBundleFormatException("Clipboard HTML contains a missing attribute value.");
            if (_html[_position] is '"' or '\'')
            {
                var quote = _html[_position++];
                var start = _position;
                while (_position < _html.Length && _html[_position] != quote) _position++;
                if (_position >= _html.Length) throw new ClipboardBundleFormatException("Clipboard HTML contains an unterminated attribute value.");
                var value = _html[start.._position];
                _position++;
                return value;
            }
            var unquotedStart = _position;
            while (_position < _html.Length && !char.IsWhiteSpace(_html[_position]) && _html[_position] != '>') _position++;
            return _html[unquotedStart.._position];
        }

        private void SkipWhitespace()
        {
            while (_position < _html.Length && char.IsWhiteSpace(_html[_position])) _position++;
        }

        private void Require(char expected)
        {
            if (_position >= _html.Length || _html[_position] != expected)
                throw new ClipboardBundleFormatException("Clipboard HTML contains malformed tag syntax.");
            _position++;
        }

        /// <summary>
        /// Ordinal, so constructs such as &lt;!-- and &lt;/ are matched case-sensitively at the
        /// cursor.
        /// </summary>
        private bool StartsWith(string value)
        {
            return _html.AsSpan(_position).StartsWith(value, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Elements whose content is skipped as text up to their closing tag, rather than scanned for
    /// nested markup.
    /// </summary>
    private static bool IsRawTextTag(string tag) =>
        tag is "script" or "style" or "textarea" or "title";

    private static bool IsForeignContentTag(string tag) => tag is "svg" or "math";

    /// <summary>
    /// Includes tags outside AllowedTags, such as hr, col and input. Those not in DroppedSubtrees
    /// enter the tree as childless nodes and render nothing.
    /// </summary>
    private static bool IsVoidTag(string tag) =>
        tag is "area" or "base" or "link" or "meta" or "br" or "hr" or "col" or "img" or "wbr" or
            "embed" or "input" or "param" or "track" or "source";

    private static bool IsSafeUrl(string value)
    {
        return value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);
    }
}
