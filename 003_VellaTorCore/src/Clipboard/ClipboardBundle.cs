using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Clipboard;

/// <summary>
/// One captured clipboard content: normalized plain text, optional sanitized HTML or a PNG image,
/// and the canonical bytes (<see cref="ClipboardBundleCodec"/>) that are hashed, encrypted and
/// sent. <see cref="Dispose"/> wipes the canonical bytes and image; a cleared bundle refuses use.
/// </summary>
public sealed class ClipboardBundle : IDisposable
{
    private readonly byte[] _canonical;
    private readonly byte[]? _imagePng;
    private bool _cleared;

    private ClipboardBundle(string plainText, string? sanitizedHtml, byte[]? imagePng, byte[] canonical)
    {
        PlainText = plainText;
        SanitizedHtml = sanitizedHtml;
        _imagePng = imagePng;
        _canonical = canonical;
        CanonicalSizeBytes = canonical.LongLength;
        Version = canonical.Length > 4 ? canonical[4] : (byte)0;
        BundleSha256 = Convert.ToHexString(SHA256.HashData(canonical)).ToLowerInvariant();
    }

    public string PlainText { get; }

    /// <summary>The sanitized HTML, or null for a plain-text or image bundle.</summary>
    public string? SanitizedHtml { get; }

    public bool IsRich => SanitizedHtml is not null;

    public bool IsImage => _imagePng is not null;

    /// <summary>The PNG bytes of an image bundle, or null.</summary>
    public byte[]? ImagePng
    {
        get
        {
            ThrowIfCleared();
            return _imagePng;
        }
    }

    /// <summary>Lowercase hex SHA-256 of the canonical bytes; equal content gives an equal hash.</summary>
    public string BundleSha256 { get; }

    public long CanonicalSizeBytes { get; }

    /// <summary>The canonical format version: 1 for text, 2 for an image bundle.</summary>
    public byte Version { get; }

    public static ClipboardBundle Create(string plainText, string? html = null) =>
        ClipboardBundleCodec.Create(plainText, html);

    public static ClipboardBundle CreateImage(ReadOnlySpan<byte> pngBytes) =>
        ClipboardBundleCodec.CreateImage(pngBytes);

    public static ClipboardBundle Decode(ReadOnlySpan<byte> canonicalBytes) =>
        ClipboardBundleCodec.Decode(canonicalBytes);

    /// <summary>Wraps already validated parts; the bundle takes ownership of the buffers.</summary>
    internal static ClipboardBundle FromCanonical(string plainText, string? sanitizedHtml, byte[] canonical) =>
        new(plainText, sanitizedHtml, null, canonical);

    internal static ClipboardBundle FromCanonical(string plainText, string? sanitizedHtml, byte[]? imagePng, byte[] canonical) =>
        new(plainText, sanitizedHtml, imagePng, canonical);

    /// <summary>A fresh copy of the canonical bytes.</summary>
    public byte[] Serialize()
    {
        ThrowIfCleared();
        return (byte[])_canonical.Clone();
    }

    public void ThrowIfCleared() => ObjectDisposedException.ThrowIf(_cleared, this);

    public void Dispose()
    {
        if (_cleared) return;
        _cleared = true;
        CryptographicOperations.ZeroMemory(_canonical);
        if (_imagePng is not null) CryptographicOperations.ZeroMemory(_imagePng);
    }

    /// <summary>
    /// The canonical plain-text form: line breaks become LF and the text is Unicode NFC, so one
    /// visible text always encodes to the same bytes.
    /// </summary>
    public static string NormalizePlainText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var unified = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        try
        {
            return unified.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException ex)
        {
            throw new ClipboardBundleFormatException("Clipboard text is not valid Unicode.", ex);
        }
    }

    /// <summary>
    /// The form two texts are compared in: normalized, every whitespace run (including no-break
    /// spaces and line breaks) as one space, and no leading or trailing whitespace.
    /// </summary>
    public static string ComparisonText(string text)
    {
        var normalized = NormalizePlainText(text);
        var builder = new StringBuilder(normalized.Length);
        var pendingSpace = false;
        foreach (var c in normalized)
        {
            if (char.IsWhiteSpace(c))
            {
                pendingSpace = builder.Length > 0;
                continue;
            }
            if (pendingSpace) builder.Append(' ');
            pendingSpace = false;
            builder.Append(c);
        }
        return builder.ToString();
    }
}
