/*
 * Compares clipboard plain text with a second text rendering as tab-separated tables, and prepares
 * a local clipboard capture that keeps the plain text even when the optional HTML is rejected.
 * ClipboardTableText splits both texts into rows and cells, honouring quoted cells, and compares
 * them cell by cell after ClipboardBundle normalization. A looser comparison walks both texts line
 * by line and tolerates blank lines present on only one side, but not between two quoted table
 * lines. LocalClipboardCapture.PrepareAsync checks that the capture is still current before
 * reading HTML, after reading it and before a retry, then builds a bundle with the plain text and
 * HTML. If the HTML fails validation and fallback is allowed, it rebuilds a plain-only bundle and
 * returns a short reason code.
 */
namespace VellaTor.Core.Clipboard;

internal static class ClipboardTableText
{
    /// <summary>
    /// Parse enforces these caps by throwing ClipboardBundleFormatException instead of truncating;
    /// MaxCells counts cells across the whole table, not per row.
    /// </summary>
    internal const int MaxRows = 512;
    internal const int MaxColumns = 128;
    internal const int MaxCells = 8192;

    /// <summary>
    /// Both texts must give the same row count, the same cell count in each row, and ordinally
    /// equal ComparisonText for each cell; parse errors propagate as exceptions. Trace: "a\tb\n"
    /// and "a\tb" each parse to one row [a, b], because a trailing newline adds no empty row.
    /// </summary>
    internal static bool Equivalent(string plain, string semantic)
    {
        var left = Parse(ClipboardBundle.NormalizePlainText(plain));
        var right = Parse(ClipboardBundle.NormalizePlainText(semantic));
        if (left.Count != right.Count)
        {
            return false;
        }

        for (int row = 0; row < left.Count; row++)
        {
            if (left[row].Count != right[row].Count)
            {
                return false;
            }

            for (int column = 0; column < left[row].Count; column++)
            {
                if (!string.Equals(ClipboardBundle.ComparisonText(left[row][column]), ClipboardBundle.ComparisonText(right[row][column]), StringComparison.Ordinal))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// After the strict check fails, logical lines are matched in order: blank pairs are skipped
    /// together, and a blank line on only one side is skipped alone. Each non-blank pair must parse
    /// as one row with equal cells.
    /// </summary>
    internal static bool EquivalentOutsideTableGaps(string plain, string semantic)
    {
        if (Equivalent(plain, semantic))
        {
            return true;
        }

        var left = LogicalLines(ClipboardBundle.NormalizePlainText(plain));
        var right = LogicalLines(ClipboardBundle.NormalizePlainText(semantic));
        int itemLeft = 0;
        int itemRight = 0;
        int previousMatchedRight = -1;
        while (itemLeft < left.Count || itemRight < right.Count)
        {
            bool leftBlank = itemLeft < left.Count && IsBlank(left[itemLeft]);
            bool rightBlank = itemRight < right.Count && IsBlank(right[itemRight]);
            if (leftBlank && rightBlank)
            {
                itemLeft++;
                itemRight++;
                continue;
            }

            if (leftBlank != rightBlank)
            {
                int blankRight = itemRight;
                while (blankRight < right.Count && IsBlank(right[blankRight]))
                {
                    blankRight++;
                }

                // A one-sided blank gap is rejected when the last matched right line and the next
                // non-blank right line both start with a quote, so rows of one quoted table cannot
                // be split apart.
                if (IsTableRow(right, previousMatchedRight) && IsTableRow(right, blankRight))
                {
                    return false;
                }

                if (leftBlank)
                {
                    itemLeft++;
                }
                else
                {
                    itemRight++;
                }

                continue;
            }

            // One side has run out while the other still has a non-blank line, so the texts cannot
            // match.
            if (itemLeft >= left.Count || itemRight >= right.Count)
            {
                return false;
            }

            var leftRows = Parse(left[itemLeft]);
            var rightRows = Parse(right[itemRight]);
            if (leftRows.Count != 1 || rightRows.Count != 1 || leftRows[0].Count != rightRows[0].Count)
            {
                return false;
            }

            for (int column = 0; column < leftRows[0].Count; column++)
            {
                if (!string.Equals(ClipboardBundle.ComparisonText(leftRows[0][column]), ClipboardBundle.ComparisonText(rightRows[0][column]), StringComparison.Ordinal))
                {
                    return false;
                }
            }

            // Recorded so the gap check above knows which right line came before a later blank
            // run.
            previousMatchedRight = itemRight;
            itemLeft++;
            itemRight++;
        }

        return true;
    }

    /// <summary>
    /// Blank means only spaces, form feeds or no-break spaces, so an empty line is blank; a tab is
    /// not, because tabs separate cells.
    /// </summary>
    private static bool IsBlank(string line)
    {
        foreach (char ch in line)
        {
            if (ch != ' ' && ch != '\f' && ch != '\u00a0')
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsTableRow(List<string> lines, int index)
    {
        return index >= 0 && index < lines.Count && lines[index].StartsWith('"');
    }

    /// <summary>
    /// Splits on newlines outside quoted regions and keeps the quote characters, so each piece can
    /// later be parsed as one row. A quote opens a region only at line start or after a tab.
    /// </summary>
    private static List<string> LogicalLines(string text)
    {
        var result = new List<string>();
        var current = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (quoted)
            {
                if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"')
                {
                    // A doubled quote stays doubled, so Parse still sees the escape and does not
                    // treat it as a closing quote.
                    current.Append("\"\"");
                    i++;
                    continue;
                }

                if (ch == '"')
                {
                    quoted = false;
                }

                current.Append(ch);
                continue;
            }

            if (ch == '"' && (current.Length == 0 || current[^1] == '\t'))
            {
                quoted = true;
            }

            if (ch == '\n')
            {
                result.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }

        // The text after the last newline becomes a line unless the text ends with a newline:
        // "a\nb\n" gives [a, b], "a\n\nb" gives [a, "", b], and empty text gives one empty line.
        if (current.Length > 0 || text.Length == 0 || text[^1] != '\n')
        {
            result.Add(current.ToString());
        }

        // This cap on logical lines is separate from MaxRows, which Parse applies to each piece.
        if (result.Count > 2048)
        {
            throw new ClipboardBundleFormatException("Clipboard table exceeds the row limit.");
        }

        return result;
    }

    private static List<List<string>> Parse(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new System.Text.StringBuilder();
        bool quoted = false;
        bool closedQuote = false;
        int cells = 0;
        void EndField()
        {
            // The column check runs before the cell is added, so a row holds at most MaxColumns
            // cells.
            if (++cells > MaxCells || row.Count >= MaxColumns)
            {
                throw new ClipboardBundleFormatException("Clipboard table exceeds the cell/column limit.");
            }

            row.Add(field.ToString());
            field.Clear();
            closedQuote = false;
        }

        void EndRow()
        {
            EndField();
            if (rows.Count >= MaxRows)
            {
                throw new ClipboardBundleFormatException("Clipboard table exceeds the row limit.");
            }

            rows.Add(row);
            row = new List<string>();
        }

        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (quoted)
            {
                if (ch != '"')
                {
                    field.Append(ch);
                    continue;
                }

                // Inside quotes a doubled quote is one literal quote; a single quote closes the
                // cell.
                if (i + 1 < text.Length && text[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                    continue;
                }

                quoted = false;
                closedQuote = true;
                continue;
            }

            if (ch == '\t')
            {
                EndField();
                continue;
            }

            if (ch == '\n')
            {
                EndRow();
                continue;
            }

            // After a closing quote only a tab or a newline may follow; any other character is
            // rejected.
            if (closedQuote)
            {
                throw new ClipboardBundleFormatException("Malformed quoted clipboard table cell.");
            }

            // A quote opens a quoted cell only at the start of a cell; elsewhere it is kept as a
            // literal character.
            if (ch == '"' && field.Length == 0)
            {
                quoted = true;
                continue;
            }

            field.Append(ch);
        }

        if (quoted)
        {
            throw new ClipboardBundleFormatException("Unclosed quoted clipboard table cell.");
        }

        // The final row is closed unless the text ends with a newline; empty text therefore gives
        // one row with one empty cell.
        if (text.Length == 0 || text[^1] != '\n' || quoted || closedQuote || row.Count > 0 || field.Length > 0)
        {
            EndRow();
        }

        return rows;
    }
}

/// <summary>
/// The result owns the bundle, and disposing the result disposes the bundle.
/// </summary>
public sealed record LocalClipboardCaptureResult(ClipboardBundle Bundle, bool RichWasDiscarded = false, string? DiscardReason = null) : IDisposable
{
    public void Dispose() => Bundle.Dispose();
}

/// <summary>
/// Prepares local clipboard capture and discards only the optional rich representation when it
/// fails validation; the plain text always remains.
/// </summary>
public static partial class LocalClipboardCapture
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> ReportedReasons = new(StringComparer.Ordinal);

    private static int _noticesSent;

    /// <summary>
    /// Read with Volatile.Read so a test thread sees the latest count.
    /// </summary>
    internal static int NoticesSentForTests => Volatile.Read(ref _noticesSent);

    public static async Task<LocalClipboardCaptureResult> PrepareAsync(
        string plainText,
        Func<Task<string?>> readOptionalHtml,
        Func<bool> isCurrent,
        bool allowPlainFallback = true)
    {
        // The injected reader represents a callback on the thread that owns the clipboard.
        // The capture is checked for currency before and after that read.
        EnsureCurrent(isCurrent);
        string? html;
        try
        {
            // The filter lets cancellation propagate; any other read failure is reported and the
            // capture continues with plain text only.
            html = await readOptionalHtml();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Report(ex);
            html = null;
        }

        // Rechecked after the await because the clipboard may have changed while the HTML was
        // read.
        EnsureCurrent(isCurrent);
        try
        {
            // Errors outside the filter below propagate, as do all errors when html is null or
            // allowPlainFallback is false.
            return new LocalClipboardCaptureResult(ClipboardBundle.Create(plainText, html), false);
        }
        catch (Exception ex) when (html is not null && allowPlainFallback &&
            ex is ClipboardBundleTooLargeException or ClipboardBundleFormatException or
                System.Text.EncoderFallbackException or System.NotSupportedException)
        {
            // The rich representation failed validation; retry with the plain string only.
            Report(ex);
            // Checked again so a plain-only bundle is not built for a capture that is no longer
            // current; a failure in that rebuild propagates.
            EnsureCurrent(isCurrent);
            return new LocalClipboardCaptureResult(ClipboardBundle.Create(plainText), true, DiscardReasonOf(ex));
        }
    }

    /// <summary>
    /// Cases are tried in order, so a format message containing both "inconsistent" and "UTF-8"
    /// maps to "representations_disagree". Any other format message gives "html_invalid", and
    /// unlisted exception types give "unexpected".
    /// </summary>
    public static string DiscardReasonOf(Exception error) => error switch
    {
        ClipboardBundleTooLargeException => "too_large",
        ClipboardBundleFormatException format when format.Message.Contains("inconsistent", StringComparison.Ordinal) => "representations_disagree",
        ClipboardBundleFormatException format when format.Message.Contains("no safe", StringComparison.Ordinal) => "html_unsafe",
        ClipboardBundleFormatException format when format.Message.Contains("UTF-8", StringComparison.Ordinal) => "html_not_utf8",
        ClipboardBundleFormatException format when format.Message.Contains("could not be read", StringComparison.Ordinal) => "html_unreadable",
        ClipboardBundleFormatException => "html_invalid",
        System.Text.EncoderFallbackException => "encoding",
        System.NotSupportedException => "unsupported",
        _ => "unexpected",
    };

    /// <summary>
    /// The OperationCanceledException thrown here escapes PrepareAsync because its catch filters
    /// exclude that type.
    /// </summary>
    private static void EnsureCurrent(Func<bool> isCurrent)
    {
        if (!isCurrent())
        {
            throw new OperationCanceledException("Clipboard capture is no longer current.");
        }
    }
}
