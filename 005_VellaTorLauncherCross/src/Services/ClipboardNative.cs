/*
 * Turns a clipboard bundle into byte representations keyed by each desktop clipboard's own format
 * names, and checks whether what the OS handed back matches the bundle. A platform adapter chosen
 * by the factory builds a payload of plain UTF-8 text and, when the bundle has sanitized HTML, an
 * HTML flavour and a best-effort RTF flavour. On Windows the HTML is wrapped in the CF_HTML header
 * with byte offsets. After writing, the caller reads the clipboard back into a readback object and
 * passes it to the same adapter, which compares plain text directly and rich content by
 * recomputing the bundle digest. The HTML decoder works the other way: it validates and unwraps
 * raw native HTML bytes, rejecting oversized, non-UTF-8 or inconsistent input with a format
 * exception.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Snapshot of what the OS clipboard held after a write: the plain text, the HTML if any, and the
/// set of format names present.
/// </summary>
public sealed class ClipboardNativeReadback
{
    public ClipboardNativeReadback(string plainText, string? html, IEnumerable<string> formats)
    {
        PlainText = plainText ?? throw new ArgumentNullException(nameof(plainText));
        Html = html;
        // Copies the formats into a case-sensitive set, so format lookups during verification must
        // match the exact spelling, and later changes to the caller's sequence have no effect.
        Formats = new HashSet<string>(
            formats ?? throw new ArgumentNullException(nameof(formats)),
            StringComparer.Ordinal);
    }

    public string PlainText { get; }
    public string? Html { get; }
    public IReadOnlySet<string> Formats { get; }
}

/// <summary>
/// Holds the byte flavours destined for the native clipboard; disposing it wipes their contents.
/// </summary>
public sealed class ClipboardNativePayload : IDisposable
{
    public ClipboardNativePayload(
        ClipboardNativePlatform platform,
        IReadOnlyDictionary<string, byte[]> representations,
        bool requiresProcessLifetime)
    {
        Platform = platform;
        // Only the dictionary is copied; the byte arrays are the same instances, so the caller's
        // arrays are wiped on Dispose too.
        Representations = new Dictionary<string, byte[]>(representations, StringComparer.Ordinal);
        RequiresProcessLifetime = requiresProcessLifetime;
    }

    public ClipboardNativePlatform Platform { get; }
    public IReadOnlyDictionary<string, byte[]> Representations { get; }
    public bool RequiresProcessLifetime { get; }

    /// <summary>
    /// Zeroes every byte array in place rather than releasing it, so any reader holding these
    /// arrays sees all-zero bytes after disposal.
    /// </summary>
    public void Dispose()
    {
        foreach (var bytes in Representations.Values)
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
}

/// <summary>
/// Verification result; a failure carries a human-readable reason, a success carries none.
/// </summary>
public sealed record ClipboardWriteVerification(bool Succeeded, string? FailureReason)
{
    public static ClipboardWriteVerification Success { get; } = new(true, null);

    public static ClipboardWriteVerification Failure(string reason) => new(false, reason);
}

public static class ClipboardNativeAdapters
{
    /// <summary>
    /// Android and iOS get an adapter that refuses every write and fails every verification; an
    /// enum value not listed here throws instead of falling back.
    /// </summary>
    public static IClipboardNativeAdapter For(ClipboardNativePlatform platform) =>
        platform switch
        {
            ClipboardNativePlatform.Windows => new WindowsClipboardNativeAdapter(),
            ClipboardNativePlatform.MacOs => new MacClipboardNativeAdapter(),
            ClipboardNativePlatform.Linux => new LinuxClipboardNativeAdapter(),
            ClipboardNativePlatform.Android => new UnsupportedClipboardNativeAdapter(platform),
            ClipboardNativePlatform.Ios => new UnsupportedClipboardNativeAdapter(platform),
            _ => throw new ArgumentOutOfRangeException(nameof(platform), platform, "Unsupported clipboard platform."),
        };
}

public sealed class WindowsClipboardNativeAdapter : IClipboardNativeAdapter
{
    public ClipboardNativePlatform Platform => ClipboardNativePlatform.Windows;

    /// <summary>
    /// Builds the Windows payload: UTF-8 plain text always, plus CF_HTML and RTF when the bundle
    /// carries sanitized HTML. Throws if the bundle has already been cleared.
    /// </summary>
    public ClipboardNativePayload CreatePayload(ClipboardBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        bundle.ThrowIfCleared();
        var representations = new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["text/plain"] = Utf8(bundle.PlainText),
        };
        if (bundle.SanitizedHtml is not null)
        {
            representations["HTML Format"] = BuildCfHtml(bundle.SanitizedHtml);
            // The RTF flavour is best-effort: if conversion fails or yields nothing, the payload
            // still carries plain text and HTML.
            NativeClipboardRtf.AddTo(representations, "Rich Text Format", bundle);
        }

        return new ClipboardNativePayload(Platform, representations, requiresProcessLifetime: false);
    }

    public ClipboardWriteVerification VerifyReadback(ClipboardBundle expected, ClipboardNativeReadback readback) =>
        NativeClipboardVerification.Verify(expected, readback, "HTML Format", "text/plain");

    /// <summary>
    /// Builds CF_HTML: an ASCII header of byte offsets, then the document prefix, the UTF-8
    /// fragment and the suffix. Offsets count bytes from the start of the buffer. Example: the
    /// header measures 105 bytes and the prefix 32, so StartHTML is 105 and StartFragment is 137.
    /// For "&lt;b&gt;é&lt;/b&gt;" (9 UTF-8 bytes), EndFragment is 146, and with the 32-byte suffix
    /// EndHTML is 178.
    /// </summary>
    private static byte[] BuildCfHtml(string html)
    {
        var htmlBytes = Utf8(html);
        var prefix = Utf8("<html><body><!--StartFragment-->");
        var suffix = Utf8("<!--EndFragment--></body></html>");
        // Every offset is written as ten zero-padded digits, so a header filled with zeros is
        // exactly as long as the real one. That lets its length be measured before the real
        // offsets are known.
        var zeroHeader = string.Create(
            CultureInfo.InvariantCulture,
            $"Version:1.0\r\nStartHTML:{0:D10}\r\nEndHTML:{0:D10}\r\nStartFragment:{0:D10}\r\nEndFragment:{0:D10}\r\n");
        var headerLength = Encoding.ASCII.GetBytes(zeroHeader).Length;
        // Checked arithmetic makes an oversized fragment throw OverflowException instead of
        // writing wrapped, negative offsets.
        var startFragment = checked(headerLength + prefix.Length);
        var endFragment = checked(startFragment + htmlBytes.Length);
        var endHtml = checked(endFragment + suffix.Length);
        var header = Encoding.ASCII.GetBytes(string.Create(
            CultureInfo.InvariantCulture,
            $"Version:1.0\r\nStartHTML:{headerLength:D10}\r\nEndHTML:{endHtml:D10}\r\nStartFragment:{startFragment:D10}\r\nEndFragment:{endFragment:D10}\r\n"));
        var result = new byte[checked(header.Length + prefix.Length + htmlBytes.Length + suffix.Length)];
        header.CopyTo(result, 0);
        prefix.CopyTo(result, header.Length);
        htmlBytes.CopyTo(result, header.Length + prefix.Length);
        suffix.CopyTo(result, header.Length + prefix.Length + htmlBytes.Length);
        // Only the intermediate UTF-8 copy is wiped; the returned buffer still holds the HTML and
        // is later wiped by the payload's Dispose.
        CryptographicOperations.ZeroMemory(htmlBytes);
        return result;
    }

    /// <summary>
    /// Encoder that emits no BOM and throws on invalid input such as lone surrogates, so malformed
    /// text fails the write instead of being silently replaced.
    /// </summary>
    private static byte[] Utf8(string value) => new UTF8Encoding(false, true).GetBytes(value);
}

public sealed class MacClipboardNativeAdapter : IClipboardNativeAdapter
{
    public ClipboardNativePlatform Platform => ClipboardNativePlatform.MacOs;

    public ClipboardNativePayload CreatePayload(ClipboardBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        bundle.ThrowIfCleared();
        var representations = new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["public.utf8-plain-text"] = Utf8(bundle.PlainText),
        };
        if (bundle.SanitizedHtml is not null)
        {
            representations["public.html"] = Utf8(bundle.SanitizedHtml);
            NativeClipboardRtf.AddTo(representations, "public.rtf", bundle);
        }

        return new ClipboardNativePayload(Platform, representations, requiresProcessLifetime: false);
    }

    public ClipboardWriteVerification VerifyReadback(ClipboardBundle expected, ClipboardNativeReadback readback) =>
        NativeClipboardVerification.Verify(expected, readback, "public.html", "public.utf8-plain-text");

    private static byte[] Utf8(string value) => new UTF8Encoding(false, true).GetBytes(value);
}

public sealed class LinuxClipboardNativeAdapter : IClipboardNativeAdapter
{
    public ClipboardNativePlatform Platform => ClipboardNativePlatform.Linux;

    /// <summary>
    /// Same flavour set as the other desktop adapters, but under MIME names, and this is the only
    /// adapter that marks its payload as requiring process lifetime.
    /// </summary>
    public ClipboardNativePayload CreatePayload(ClipboardBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        bundle.ThrowIfCleared();
        var representations = new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["text/plain"] = Utf8(bundle.PlainText),
        };
        if (bundle.SanitizedHtml is not null)
        {
            representations["text/html"] = Utf8(bundle.SanitizedHtml);
            NativeClipboardRtf.AddTo(representations, "text/rtf", bundle);
        }

        return new ClipboardNativePayload(Platform, representations, requiresProcessLifetime: true);
    }

    public ClipboardWriteVerification VerifyReadback(ClipboardBundle expected, ClipboardNativeReadback readback) =>
        NativeClipboardVerification.Verify(expected, readback, "text/html", "text/plain");

    private static byte[] Utf8(string value) => new UTF8Encoding(false, true).GetBytes(value);
}

public sealed class UnsupportedClipboardNativeAdapter : IClipboardNativeAdapter
{
    public UnsupportedClipboardNativeAdapter(ClipboardNativePlatform platform) => Platform = platform;

    public ClipboardNativePlatform Platform { get; }

    /// <summary>
    /// Always throws, so no payload is produced for platforms without a rich implementation; the
    /// discards only acknowledge the unused parameters.
    /// </summary>
    public ClipboardNativePayload CreatePayload(ClipboardBundle bundle)
    {
        _ = bundle;
        throw new ClipboardBundleFormatException(
            $"Rich clipboard representation is not implemented for {Platform}; write failed closed.");
    }

    public ClipboardWriteVerification VerifyReadback(ClipboardBundle expected, ClipboardNativeReadback readback)
    {
        _ = expected;
        _ = readback;
        return ClipboardWriteVerification.Failure($"Rich clipboard representation is unsupported on {Platform}.");
    }
}

internal static class NativeClipboardRtf
{
    /// <summary>
    /// Adds an ASCII RTF flavour under the given format name. Conversion errors of the two caught
    /// kinds are reported as telemetry and leave the dictionary unchanged; any other exception
    /// propagates to CreatePayload. Only called when SanitizedHtml is non-null, which the
    /// null-forgiving operator relies on.
    /// </summary>
    internal static void AddTo(
        Dictionary<string, byte[]> representations,
        string format,
        ClipboardBundle bundle)
    {
        try
        {
            var rtf = ClipboardRtfConverter.ConvertSanitizedHtmlToRtf(
                bundle.SanitizedHtml!, bundle.PlainText);
            // An empty conversion result adds no RTF key at all rather than an empty flavour.
            if (rtf.Length > 0)
            {
                representations[format] = Encoding.ASCII.GetBytes(rtf);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // Only the exception type name is logged, so no clipboard content reaches telemetry.
            Telemetry.CaptureNotice(
                $"Rich clipboard RTF flavour could not be built ({ex.GetType().Name}).",
                "launcher-clipboard",
                "clipboard-rtf-build-failed");
        }
    }
}

internal static class NativeClipboardVerification
{
    /// <summary>
    /// Checks run in order: readback present, plain format present with matching text, then, for
    /// rich bundles only, rich format and HTML present and the recomputed digest equal. The first
    /// failing check decides the reason returned.
    /// </summary>
    public static ClipboardWriteVerification Verify(
        ClipboardBundle expected,
        ClipboardNativeReadback? readback,
        string richFormat,
        string plainFormat)
    {
        ArgumentNullException.ThrowIfNull(expected);
        if (readback is null)
        {
            return ClipboardWriteVerification.Failure("Native clipboard readback was unavailable.");
        }

        // Line endings are folded to LF before comparing: "a\r\nb" and "a\rb" both become "a\nb".
        // The expected text is compared as stored, with no normalisation.
        var normalisedPlainText = readback.PlainText
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');
        if (!readback.Formats.Contains(plainFormat) ||
            !string.Equals(normalisedPlainText, expected.PlainText, StringComparison.Ordinal))
        {
            return ClipboardWriteVerification.Failure("Native plain-text readback did not match the snapshot.");
        }

        // Plain-only bundles pass here; extra rich formats on the clipboard are not examined.
        if (!expected.IsRich)
        {
            return ClipboardWriteVerification.Success;
        }

        if (!readback.Formats.Contains(richFormat) || readback.Html is null)
        {
            return ClipboardWriteVerification.Failure("Native rich clipboard format was not present on readback.");
        }

        try
        {
            using var recomputed = ClipboardBundle.Create(readback.PlainText, readback.Html);
            // The OS may hand the sanitized HTML back re-serialized, so a
            // byte-identical comparison is not attainable. Compare the
            // digest-relevant view instead (see ClipboardBundle).
            return string.Equals(recomputed.BundleSha256, expected.BundleSha256, StringComparison.Ordinal)
                ? ClipboardWriteVerification.Success
                : ClipboardWriteVerification.Failure(
                    "Native rich readback hash did not match the snapshot.");
        }
        catch (ClipboardBundleFormatException)
        {
            // A readback whose HTML or text the bundle factory rejects counts as a verification
            // failure instead of escaping as an exception.
            return ClipboardWriteVerification.Failure("Native rich readback was malformed or inconsistent.");
        }
    }
}

internal static class NativeClipboardHtml
{
    private static readonly UTF8Encoding Utf8 = new(false, true);

    /// <summary>
    /// Turns raw native HTML bytes into a string. Other platforms decode the whole buffer. Windows
    /// bytes are parsed as CF_HTML: the full document with the selection's character range when
    /// StartHTML/EndHTML are given, otherwise just the fragment. Invalid UTF-8 surfaces as a format
    /// exception.
    /// </summary>
    internal static string Decode(ClipboardNativePlatform platform, byte[] bytes)
    {
        // Input larger than 4 MiB is rejected before any decoding.
        if (bytes.Length > 4 * 1024 * 1024)
        {
            throw new ClipboardBundleFormatException("Native HTML exceeds the raw capture limit.");
        }

        try
        {
        if (platform is not ClipboardNativePlatform.Windows)
        {
            // Trailing NUL terminators that some clipboards append are stripped; embedded NULs
            // stay.
            return Utf8.GetString(bytes).TrimEnd('\0');
        }

        var (header, headerLength) = ReadHeader(bytes);
        var startFragment = Offset(header, "StartFragment");
        var endFragment = Offset(header, "EndFragment");
        var startHtml = Offset(header, "StartHTML");
        var endHtml = Offset(header, "EndHTML");
        // StartHTML and EndHTML may both be -1, meaning no document range, but not only one of
        // them. Otherwise the fragment must lie after the header and inside the buffer, and any
        // document range must enclose the fragment. Example: StartHTML -1 with EndHTML 178 is
        // rejected.
        if (startFragment < headerLength || endFragment <= startFragment ||
            endFragment > bytes.Length ||
            (startHtml == -1) != (endHtml == -1) ||
            startHtml < -1 || endHtml < -1 ||
            (startHtml >= 0 && (startHtml < headerLength ||
             startFragment < startHtml || endHtml < endFragment || endHtml > bytes.Length)))
        {
            throw new ClipboardBundleFormatException("Invalid native HTML fragment offsets.");
        }

        // When the full document range is present, parse it directly so the
        // sanitizer sees the real element tree around the selection.
        if (startHtml >= 0)
        {
            var documentHtml = Utf8.GetString(bytes, startHtml, endHtml - startHtml);
            // Exact UTF-8 char counts, not a byte-offset subtraction (that is
            // wrong for multi-byte text).
            var selectionStart = Utf8.GetCharCount(bytes, startHtml, startFragment - startHtml);
            var selectionEnd = checked(
                selectionStart + Utf8.GetCharCount(bytes, startFragment, endFragment - startFragment));
            return ClipboardHtmlSanitizer.SanitizeNativeSelection(
                documentHtml, selectionStart, selectionEnd, requireHydration: true).Html;
        }

        // Fragment-only path, taken when StartHTML and EndHTML are both -1. The fragment is
        // returned as-is unless it starts with a bare table part.
        var fragment = Utf8.GetString(bytes, startFragment, endFragment - startFragment);
        var trimmed = fragment.TrimStart();
        // Orphan table rows or sections are wrapped in a table so they keep their structure when
        // parsed: "<tr><td>x</td></tr>" becomes "<table><tr><td>x</td></tr></table>".
        if (StartsTag(trimmed, "tr") ||
            StartsTag(trimmed, "tbody") ||
            StartsTag(trimmed, "thead") ||
            StartsTag(trimmed, "tfoot"))
        {
            return "<table>" + fragment + "</table>";
        }

        if (StartsTag(trimmed, "td") || StartsTag(trimmed, "th"))
        {
            // A bare cell needs both wrappers: "<td>x</td>" becomes
            // "<table><tr><td>x</td></tr></table>".
            return "<table><tr>" + fragment + "</tr></table>";
        }

        return fragment;
        }
        catch (DecoderFallbackException)
        {
            throw new ClipboardBundleFormatException("Native HTML is not valid UTF-8.");
        }
    }

    /// <summary>
    /// Parses "Name:value" lines from the top of the buffer until the first line that is
    /// unterminated, lacks a name before its colon, or has an unknown name. It returns the fields
    /// and the number of bytes consumed.
    /// </summary>
    private static (Dictionary<string, string> Values, int HeaderLength) ReadHeader(byte[] bytes)
    {
        const int MaximumHeaderLength = 4096;
        // Only the first 4096 bytes are scanned, so a header longer than that ends early. ASCII
        // decodes one byte per char, so string offsets equal byte offsets.
        var text = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, MaximumHeaderLength));
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var offset = 0;
        while (offset < text.Length)
        {
            var lineEnd = text.IndexOf('\n', offset);
            if (lineEnd < 0)
            {
                break;
            }

            // Header lines may end in CRLF or a bare LF.
            var line = text[offset..lineEnd].TrimEnd('\r');
            var separator = line.IndexOf(':');
            if (separator < 1)
            {
                break;
            }

            var name = line[..separator];
            if (name is not ("Version" or "EndHTML" or "StartHTML" or "SourceURL" or
                "StartFragment" or "EndFragment" or "StartSelection" or "EndSelection"))
            {
                break;
            }

            // A repeated field is rejected rather than letting a later value silently override an
            // earlier one.
            if (!result.TryAdd(name, line[(separator + 1)..].Trim()))
            {
                throw new ClipboardBundleFormatException("Duplicate native HTML header field.");
            }
            offset = lineEnd + 1;
        }

        if (!result.ContainsKey("Version"))
        {
            throw new ClipboardBundleFormatException("Native HTML header is missing.");
        }

        // The offset just past the last accepted line is the header length that the fragment
        // offsets are validated against.
        return (result, offset);
    }

    /// <summary>
    /// Matches only a whole tag name followed by "&gt;" or whitespace, case-insensitively:
    /// "&lt;TR&gt;" and "&lt;tr class" match, "&lt;track&gt;" does not.
    /// </summary>
    private static bool StartsTag(string html, string tag) =>
        html.StartsWith("<" + tag, StringComparison.OrdinalIgnoreCase) &&
        html.Length > tag.Length + 1 &&
        (html[tag.Length + 1] == '>' || char.IsWhiteSpace(html[tag.Length + 1]));

    /// <summary>
    /// Every offset field must be present and be a plain integer; a sign is allowed so that -1
    /// parses, while spaces or other characters throw a format exception.
    /// </summary>
    private static int Offset(Dictionary<string, string> header, string name)
    {
        if (!header.TryGetValue(name, out var value) ||
            !int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var parsed))
        {
            throw new ClipboardBundleFormatException("Missing or invalid native HTML offset.");
        }

        return parsed;
    }
}
