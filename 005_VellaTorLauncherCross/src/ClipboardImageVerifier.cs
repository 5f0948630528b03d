/*
 * Checks whether the clipboard currently holds a given image by comparing fingerprints of decoded
 * images, not raw bytes. MatchesAsync fingerprints the expected PNG, reads the clipboard through
 * ClipboardImageTransfer, and fingerprints that result. Any undecodable image or empty read gives
 * false.
 */
using System;
using System.Threading.Tasks;
using SkiaSharp;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross;

// WHY: Avalonia clipboard PNG encoding and platform PNG packagers are not byte-stable across macOS/Windows. Compare decoded pixels instead, otherwise valid clipboard images look like mismatches.
public static partial class ClipboardImageVerifier
{
    public static async Task<bool> MatchesAsync(
        IClipboardImageSource source,
        IClipboardImageConverter converter,
        byte[] expectedPngBytes)
    {
        // An undecodable expected image returns false before the clipboard is touched.
        var expectedFingerprint = ComputeNormalizedFingerprint(expectedPngBytes);
        if (expectedFingerprint is null)
            return false;

        // Reuses the full clipboard read path, including its format ordering and truncation
        // checks.
        var actualPng = await new ClipboardImageTransfer(source, converter).ReadPngAsync();
        if (actualPng is not { Length: > 0 })
            return false;

        var actualFingerprint = ComputeNormalizedFingerprint(actualPng);
        return actualFingerprint is not null &&
               string.Equals(expectedFingerprint, actualFingerprint, StringComparison.Ordinal);
    }

    internal static string? ComputeNormalizedFingerprint(byte[] imageBytes)
    {
        try
        {
            // SkiaSharp returns null for data it cannot decode; that case and any thrown exception
            // both yield a null fingerprint.
            using var decoded = SKBitmap.Decode(imageBytes);
            return decoded is null ? null : ComputeNormalizedFingerprint(decoded);
        }
        catch
        {
            return null;
        }
    }
}
