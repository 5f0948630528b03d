/*
 * Reads an image from the clipboard and returns it as complete PNG bytes, recording the reason for
 * a null result in LastFailure. The read tries a direct PNG target first, then each likely image
 * format with PNG first, TIFF next and the rest alphabetical. It then tries a platform-native byte
 * read and finally encodes a clipboard bitmap. Non-PNG bytes go through the injected converter.
 * PNGs that end before their IEND chunk are rejected, and failures are reported through telemetry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross;

public sealed class ClipboardImageTransfer(
    IClipboardImageSource source,
    IClipboardImageConverter converter)
{
    /// <summary>
    /// Eight-byte signature compared by HasPngSignature; IsCompletePng starts its chunk walk right
    /// after it.
    /// </summary>
    private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    /// <summary>
    /// Reset to None at the start of each read, so it describes only the most recent call.
    /// </summary>
    public ClipboardImageReadFailure LastFailure { get; private set; }

    public async Task<string?> ReadPngBase64Async()
    {
        var bytes = await ReadPngAsync();
        return bytes is null ? null : Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// For the Avalonia-backed source the read is run through the desktop clipboard adapter; any
    /// other source is read directly.
    /// </summary>
    public Task<byte[]?> ReadPngAsync()
    {
        return source is AvaloniaClipboardImageSource
            ? VellaTor.Launcher.Cross.Services.DesktopClipboardAdapter.Current.RunAsync(ReadPngCoreAsync, CancellationToken.None, false, true, false)
            : ReadPngCoreAsync();
    }

    private async Task<byte[]?> ReadPngCoreAsync()
    {
        LastFailure = ClipboardImageReadFailure.None;
        var sawBytes = false;
        string? incompletePngFormat = null;
        // Materialized once because the list is scanned for PNG formats, iterated, and quoted in
        // telemetry.
        string[] formats = OrderImageFormats(await source.GetDataFormatsAsync()).ToArray();
        // The direct read is tried only when a PNG-like format is listed. A complete result
        // returns at once; a truncated one is recorded as "direct:<length>", and reading falls
        // through to the per-format loop.
        if (formats.Any(IsPngFormat) && await source.TryReadPngTargetFirstAsync() is { Length: > 0 } directPng)
        {
            sawBytes = true;
            if (IsCompletePng(directPng))
                return directPng;
            incompletePngFormat = $"direct:{directPng.Length}";
        }
        else if (formats.Any(IsPngFormat) && source.PngTargetWasTooLarge)
        {
            LastFailure = ClipboardImageReadFailure.TooLarge;
            return null;
        }

        foreach (var format in formats)
        {
            var raw = await source.GetDataAsync(format);
            var bytes = ExtractBytes(raw);
            if (bytes is null || bytes.Length == 0)
                continue;
            sawBytes = true;
            // Data that is PNG by name or by signature must be complete; a truncated one is
            // skipped, and only the first is recorded, e.g. "image/png:4096".
            if ((IsPngFormat(format) || HasPngSignature(bytes)) && !IsCompletePng(bytes))
            {
                incompletePngFormat ??= $"{format}:{bytes.Length}";
                continue;
            }
            // Example: "image/tiff" bytes without the PNG signature go to the converter; a null or
            // empty conversion moves on to the next format.
            var png = IsPngFormat(format) || HasPngSignature(bytes)
                ? bytes
                : await converter.ConvertToPngAsync(bytes);
            if (png is { Length: > 0 })
                return png;
        }
        // The platform read still runs after a truncated PNG was seen, and may supply a usable
        // image.
        var platformBytes = await source.TryGetPlatformImageBytesAsync();
        if (platformBytes is { Length: > 0 } && HasPngSignature(platformBytes) && !IsCompletePng(platformBytes))
        {
            sawBytes = true;
            incompletePngFormat ??= $"platform:{platformBytes.Length}";
        }
        else if (platformBytes is { Length: > 0 })
        {
            sawBytes = true;
            var png = HasPngSignature(platformBytes) ? platformBytes : await converter.ConvertToPngAsync(platformBytes);
            if (png is { Length: > 0 })
                return png;
        }
        // Any truncated PNG ends the read as Undecodable, and the bitmap fallback is not tried.
        if (incompletePngFormat is not null)
        {
            LastFailure = ClipboardImageReadFailure.Undecodable;
            Telemetry.CaptureNotice($"Clipboard image target ended before the PNG end marker ({incompletePngFormat}); the image was not sent.",
                "clipboard", "clipboard.image.incomplete_png");
            return null;
        }
        var fromBitmap = EncodeBitmapToPng(await source.TryGetBitmapAsync());
        if (fromBitmap is not null)
            return fromBitmap;
        // When no image format was offered and the platform read was empty, LastFailure stays None
        // and no telemetry is sent.
        if (formats.Length > 0 || (platformBytes is { Length: > 0 }))
        {
            LastFailure = sawBytes
                ? ClipboardImageReadFailure.Undecodable
                : ClipboardImageReadFailure.NoReadableBytes;
            if (sawBytes)
                Telemetry.CaptureNotice($"Clipboard image data was read but could not be converted to PNG (formats: {string.Join(",", formats.Take(6))})",
                    "clipboard", "clipboard.image.undecodable");
            else
                Telemetry.CaptureNotice(
                    $"Clipboard offered {formats.Length} image format(s) but every one returned no data, " +
                    $"and the native read on this OS ({PlatformName()}) produced nothing either — the " +
                    $"image cannot be read (formats: {string.Join(",", formats.Take(6))})",
                    "clipboard", "clipboard.image.no_readable_bytes");
        }
        return null;
    }

    private static string PlatformName()
    {
        if (OperatingSystem.IsMacOS()) return "macOS";
        if (OperatingSystem.IsWindows()) return "Windows";
        if (OperatingSystem.IsLinux()) return "Linux";
        return "unknown";
    }

    // WHY: native marker formats deliberately share the public image/bitmap name ("...owned-image"); never mistake our owner marker for user image content.
    public static bool IsLikelyImageFormat(string? format)
        => !string.IsNullOrWhiteSpace(format) &&
           !ClipboardImageDataTransfer.IsOwnershipMarkerFormat(format) &&
           (format.Contains("image", StringComparison.OrdinalIgnoreCase) ||
            format.Contains("bitmap", StringComparison.OrdinalIgnoreCase) ||
            format.Contains("dib", StringComparison.OrdinalIgnoreCase) ||
            format.Contains("png", StringComparison.OrdinalIgnoreCase) ||
            format.Contains("tiff", StringComparison.OrdinalIgnoreCase) ||
            format.Contains("tif", StringComparison.OrdinalIgnoreCase) ||
            format.Contains("jpeg", StringComparison.OrdinalIgnoreCase) ||
            format.Contains("jpg", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Arrays are returned as is, without copying; streams are rewound if seekable and then read to
    /// the end; any other type yields null.
    /// </summary>
    public static byte[]? ExtractBytes(object? raw)
    {
        return raw switch
        {
            null => null,
            byte[] bytes => bytes,
            ReadOnlyMemory<byte> memory => memory.ToArray(),
            Memory<byte> memory => memory.ToArray(),
            ArraySegment<byte> segment => segment.ToArray(),
            MemoryStream memoryStream => ReadAllBytes(memoryStream),
            Stream stream => ReadAllBytes(stream),
            System.Collections.Generic.IEnumerable<byte> bytes => bytes.ToArray(),
            _ => null
        };
    }

    /// <summary>
    /// Distinct keeps the first spelling of case-insensitive duplicates. OrderByDescending on a
    /// bool puts true first, so ["image/bmp","image/tiff","image/png"] becomes image/png,
    /// image/tiff, image/bmp.
    /// </summary>
    private static IEnumerable<string> OrderImageFormats(IReadOnlyList<string> formats)
        => formats
            .Where(IsLikelyImageFormat)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(IsPngFormat)
            .ThenByDescending(IsTiffFormat)
            .ThenBy(format => format, StringComparer.OrdinalIgnoreCase);

    private static bool IsPngFormat(string format)
        => format.Contains("png", StringComparison.OrdinalIgnoreCase);

    private static bool IsTiffFormat(string format)
        => format.Contains("tiff", StringComparison.OrdinalIgnoreCase) ||
           format.Contains("tif", StringComparison.OrdinalIgnoreCase);

    private static bool HasPngSignature(byte[] bytes)
        => bytes.Length >= PngSignature.Length &&
           bytes.AsSpan(0, PngSignature.Length).SequenceEqual(PngSignature);

    // WHY: a torn clipboard image must be rejected before receivers' PNG decoder can request a partial IDAT row.
    internal static bool IsCompletePng(byte[] bytes)
    {
        if (!HasPngSignature(bytes)) return false;
        long offset = PngSignature.Length;
        while (offset + 12 <= bytes.Length)
        {
            var chunk = bytes.AsSpan((int)offset);
            var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(chunk);
            // Lengths above int.MaxValue are rejected, and long arithmetic keeps chunkEnd from
            // overflowing before the bounds check.
            if (length > int.MaxValue) return false;
            var chunkEnd = offset + 12L + length;
            if (chunkEnd > bytes.Length) return false;
            if (chunk[4] == 'I' && chunk[5] == 'E' && chunk[6] == 'N' && chunk[7] == 'D') return true;
            offset = chunkEnd;
        }
        return false;
    }

    private static byte[] ReadAllBytes(Stream stream)
    {
        // A seekable stream is rewound so bytes already consumed by an earlier reader are not
        // lost.
        if (stream.CanSeek)
            stream.Position = 0;
        using var output = new MemoryStream();
        stream.CopyTo(output);
        return output.ToArray();
    }

    // WHY: Avalonia Bitmap exposes an instance Save(stream, quality?); passing the
    // explicit Nullable<int> selects exactly that overload.
    private static byte[]? EncodeBitmapToPng(global::Avalonia.Media.Imaging.Bitmap? bitmap)
    {
        // No clipboard bitmap means no fallback image; the caller then decides the failure reason.
        if (bitmap is null) return null;
        using var outputStream = new MemoryStream();
        bitmap.Save(outputStream, (int?)null);
        return outputStream.ToArray();
    }
}
