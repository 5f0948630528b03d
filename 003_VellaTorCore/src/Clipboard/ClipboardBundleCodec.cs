/*
 * Converts clipboard captures to and from one framed byte layout. The layout is a 16-byte header
 * (four magic bytes, version, flags, two zero reserved bytes, then big-endian plain-text and HTML
 * lengths), plus a 4-byte image length in version 2, followed by the plain UTF-8, HTML UTF-8 and
 * PNG sections in that order. Create and CreateImage validate and size-check raw input, build the
 * bytes through EncodeCanonical and hand them to ClipboardBundle.FromCanonical. Decode runs the
 * reverse path and re-runs normalization and sanitizing, rejecting any input that differs from
 * their output. Temporary UTF-8 buffers and rejected image copies are zeroed before being dropped.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Clipboard;

public static class ClipboardBundleCodec
{
    /// <summary>
    /// Written in the HTML length field when there is no HTML section; it differs from a zero
    /// length, which Decode rejects when the HTML flag is set.
    /// </summary>
    private const uint NoSection = uint.MaxValue;
    private const int TextHeaderLength = 16;
    private const int ImageHeaderLength = 20;
    private const byte HtmlFlag = 0b01;
    private const byte ImageFlag = 0b10;

    private static readonly byte[] Magic = "TBCB"u8.ToArray();
    private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };
    /// <summary>
    /// No byte-order mark, and it throws on invalid input, so bad UTF-8 or unpaired surrogates
    /// surface as the fallback exceptions caught below.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    /// <summary>
    /// Length of everything after the header, clamped at zero; for example an 18-byte text bundle
    /// gives 18 - 16 = 2, and a 10-byte one gives 0.
    /// </summary>
    public static long ContentLength(long canonicalLength, bool image)
        => Math.Max(0, canonicalLength - (image ? ImageHeaderLength : TextHeaderLength));

    public static ClipboardBundle Create(string plainText, string? html = null)
    {
        ArgumentNullException.ThrowIfNull(plainText);
        var normalized = ClipboardBundle.NormalizePlainText(plainText);
        var rawUtf8 = Utf8.GetByteCount(normalized);
        // The raw limit counts plain text and HTML together and measures them before sanitizing;
        // checked makes a sum past int.MaxValue throw instead of wrapping.
        if (html is not null) rawUtf8 = checked(rawUtf8 + Utf8.GetByteCount(html));
        if (rawUtf8 > 4194304)
            throw new ClipboardBundleTooLargeException(
                $"Clipboard capture exceeds the {4194304} byte raw limit.",
                1048576L,
                rawUtf8);

        string? safeHtml = null;
        var safePlainText = normalized;
        // An empty HTML string is treated like null, so it yields no HTML section rather than a
        // zero-length one.
        if (!string.IsNullOrEmpty(html))
        {
            var sanitized = ClipboardHtmlSanitizer.Sanitize(html);
            safeHtml = sanitized.Html;
            if (safeHtml is null)
                throw new ClipboardBundleFormatException(
                    "Clipboard HTML has no safe representation; capture was rejected.");
            // Compares the normalized text with what the sanitizer derived from the HTML, so a
            // bundle never carries two representations that disagree.
            if (!ClipboardHtmlSanitizer.RepresentationsAgree(normalized, sanitized))
                throw new ClipboardBundleFormatException(
                    "Clipboard HTML and plain text representations are inconsistent.");
        }

        // A second size check follows because sanitizing can change the HTML and the header adds
        // 16 bytes; an oversized buffer is zeroed before the exception is thrown.
        var canonical = EncodeCanonical(safePlainText, safeHtml, ReadOnlySpan<byte>.Empty);
        if (canonical.Length > 1048576L)
        {
            long length = canonical.Length;
            CryptographicOperations.ZeroMemory(canonical);
            throw new ClipboardBundleTooLargeException(
                $"Clipboard bundle exceeds the {1048576} byte canonical limit.",
                1048576L,
                length);
        }

        return ClipboardBundle.FromCanonical(safePlainText, safeHtml, canonical);
    }

    public static ClipboardBundle CreateImage(ReadOnlySpan<byte> pngBytes)
    {
        if (pngBytes.Length == 0)
            throw new ClipboardBundleFormatException("Clipboard image capture is empty.");
        if (pngBytes.Length < PngSignature.Length
            || !pngBytes[..PngSignature.Length].SequenceEqual(PngSignature))
            throw new ClipboardBundleFormatException("Clipboard image capture is not a PNG.");

        // The PNG bytes plus the 20-byte image header must fit in 8388608 bytes, so the largest
        // accepted PNG is 8388588 bytes.
        var maximumPngLength = 8388608 - ImageHeaderLength;
        if (pngBytes.Length > maximumPngLength)
            throw new ClipboardBundleTooLargeException(
                $"Clipboard image exceeds the {8388608} byte canonical limit.",
                8388608L,
                pngBytes.Length);

        var canonical = EncodeCanonical(string.Empty, null, pngBytes);
        // ToArray gives the bundle its own copy of the PNG, separate from the caller's span.
        return ClipboardBundle.FromCanonical(string.Empty, null, pngBytes.ToArray(), canonical);
    }

    public static ClipboardBundle Decode(ReadOnlySpan<byte> canonicalBytes)
    {
        if (canonicalBytes.Length < TextHeaderLength ||
            canonicalBytes.Length > 8388608)
            throw new ClipboardBundleFormatException("Clipboard bundle framing is outside the supported bounds.");
        if (!canonicalBytes[..4].SequenceEqual(Magic))
            throw new ClipboardBundleFormatException("Clipboard bundle magic is invalid.");

        var version = canonicalBytes[4];
        if (version is not (1 or 2))
            throw new ClipboardBundleFormatException("Clipboard bundle version is unsupported.");
        if (canonicalBytes[6] != 0 || canonicalBytes[7] != 0)
            throw new ClipboardBundleFormatException("Clipboard bundle reserved bytes are non-zero.");

        var isImage = version == 2;
        var flags = canonicalBytes[5];
        var validFlags = isImage
            ? (byte)(HtmlFlag | ImageFlag)
            : HtmlFlag;
        // Any bit other than the HTML flag is rejected, and for version 1 the image flag is
        // rejected as well.
        if ((flags & ~validFlags) != 0)
            throw new ClipboardBundleFormatException("Clipboard bundle flags are invalid.");
        // A known version requires its exact representation: version 1 is text-only,
        // version 2 always carries an image. Flags and version never disagree.
        if (isImage != ((flags & ImageFlag) != 0))
            throw new ClipboardBundleFormatException("Clipboard bundle version does not match its flags.");

        var headerLength = isImage ? ImageHeaderLength : TextHeaderLength;
        var maxBundleLength = isImage ? 8388608 : 1048576;
        if (canonicalBytes.Length < headerLength || canonicalBytes.Length > maxBundleLength)
            throw new ClipboardBundleFormatException("Clipboard bundle framing is outside the supported bounds.");
        var plainLength = BinaryPrimitives.ReadUInt32BigEndian(canonicalBytes.Slice(8, 4));
        var htmlLength = BinaryPrimitives.ReadUInt32BigEndian(canonicalBytes.Slice(12, 4));
        var imageLength = isImage
            ? BinaryPrimitives.ReadUInt32BigEndian(canonicalBytes.Slice(TextHeaderLength, 4))
            : 0;

        // Rejects section lengths beyond the bundle limit, an HTML length that contradicts the
        // HTML flag, an HTML section of zero bytes, and an image section that is empty or absent.
        if (plainLength > maxBundleLength ||
            htmlLength != NoSection && htmlLength > maxBundleLength ||
            (flags & HtmlFlag) == 0 && htmlLength != NoSection ||
            (flags & HtmlFlag) != 0 && (htmlLength == 0 || htmlLength == NoSection) ||
            isImage &&
            (imageLength == 0 || imageLength == NoSection || imageLength > maxBundleLength))
        {
            throw new ClipboardBundleFormatException("Clipboard bundle lengths or flags are invalid.");
        }

        // Sums in long under checked so that the large uint fields cannot wrap; a text bundle with
        // 2 plain bytes and no HTML must be exactly 16 + 2 = 18 bytes long.
        var expected = checked(headerLength + (long)plainLength +
            (htmlLength == NoSection ? 0L : htmlLength) +
            (uint)(isImage ? imageLength : 0));
        if (expected != canonicalBytes.Length || expected > maxBundleLength)
            throw new ClipboardBundleFormatException("Clipboard bundle length framing is invalid.");

        string? plainText;
        string? html = null;
        try
        {
            // Sections follow the header back to back: plain text at headerLength, HTML right
            // after it, and the image after the HTML.
            plainText = Utf8.GetString(canonicalBytes.Slice(headerLength, checked((int)plainLength)));
            if (htmlLength != NoSection)
                html = Utf8.GetString(canonicalBytes.Slice(headerLength + checked((int)plainLength), checked((int)htmlLength)));
        }
        catch (DecoderFallbackException ex)
        {
            throw new ClipboardBundleFormatException("Clipboard bundle is not valid UTF-8.", ex);
        }

        byte[]? imagePng = null;
        if (isImage)
        {
            var imageOffset = headerLength + checked((int)plainLength) +
                (htmlLength == NoSection ? 0 : checked((int)htmlLength));
            // Copies the image into its own array so the bundle does not point into the caller's
            // buffer; a copy that is not a PNG is zeroed before rejecting.
            imagePng = canonicalBytes.Slice(imageOffset, checked((int)imageLength)).ToArray();
            if (imagePng.Length < PngSignature.Length ||
                !imagePng.AsSpan(0, PngSignature.Length).SequenceEqual(PngSignature))
            {
                CryptographicOperations.ZeroMemory(imagePng);
                throw new ClipboardBundleFormatException("Clipboard bundle image section is not a PNG.");
            }
        }

        // Plain text must already equal its normalized form and HTML must come back unchanged from
        // the sanitizer, so non-canonical input is rejected rather than repaired.
        var normalizedPlainText = ClipboardBundle.NormalizePlainText(plainText);
        if (!string.Equals(normalizedPlainText, plainText, StringComparison.Ordinal))
            throw new ClipboardBundleFormatException("Clipboard bundle plain text is not canonically normalized.");
        if (html is not null)
        {
            var sanitized = ClipboardHtmlSanitizer.Sanitize(html);
            if (!string.Equals(sanitized.Html, html, StringComparison.Ordinal) ||
                !ClipboardHtmlSanitizer.RepresentationsAgree(normalizedPlainText, sanitized))
            {
                throw new ClipboardBundleFormatException(
                    "Clipboard bundle HTML is not canonical or consistent.");
            }
        }

        // The bundle keeps a copy of the input bytes as its canonical form.
        return ClipboardBundle.FromCanonical(
            normalizedPlainText,
            html,
            imagePng,
            canonicalBytes.ToArray());
    }

    public static byte[] Encode(ClipboardBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        return bundle.Serialize();
    }

    private static byte[] EncodeCanonical(string plainText, string? html, ReadOnlySpan<byte> imagePng)
    {
        // An empty image span selects the text layout, version 1 and the 16-byte header; any image
        // bytes select version 2 and the 20-byte header.
        var image = imagePng.Length > 0;
        var headerLength = image ? ImageHeaderLength : TextHeaderLength;
        var plainBytes = EncodeUtf8(plainText);
        var htmlBytes = html is null ? null : EncodeUtf8(html);
        try
        {
            var canonical = new byte[checked(headerLength + plainBytes.Length +
                (htmlBytes is null ? 0 : htmlBytes.Length) + imagePng.Length)];
            Magic.CopyTo(canonical, 0);
            // Bytes 6 and 7 stay zero from array allocation, which Decode requires.
            canonical[4] = image ? (byte)2 : (byte)1;
            canonical[5] = (byte)((htmlBytes is null ? 0 : HtmlFlag) | (image ? ImageFlag : 0));
            BinaryPrimitives.WriteUInt32BigEndian(canonical.AsSpan(8, 4), checked((uint)plainBytes.Length));
            BinaryPrimitives.WriteUInt32BigEndian(
                canonical.AsSpan(12, 4),
                htmlBytes is null ? NoSection : checked((uint)htmlBytes.Length));
            if (image)
                BinaryPrimitives.WriteUInt32BigEndian(
                    canonical.AsSpan(TextHeaderLength, 4),
                    checked((uint)imagePng.Length));
            plainBytes.CopyTo(canonical, headerLength);
            htmlBytes?.CopyTo(canonical, headerLength + plainBytes.Length);
            if (image)
                imagePng.CopyTo(canonical.AsSpan(
                    headerLength + plainBytes.Length + (htmlBytes is null ? 0 : htmlBytes.Length)));
            return canonical;
        }
        finally
        {
            // Zeroes the intermediate UTF-8 buffers whether the copy succeeded or threw.
            CryptographicOperations.ZeroMemory(plainBytes);
            if (htmlBytes is not null)
                CryptographicOperations.ZeroMemory(htmlBytes);
        }
    }

    private static byte[] EncodeUtf8(string value)
    {
        try
        {
            return Utf8.GetBytes(value);
        }
        catch (EncoderFallbackException ex)
        {
            throw new ClipboardBundleFormatException("Clipboard text is not valid Unicode.", ex);
        }
    }
}
