using System;
using System.Security.Cryptography;
using SkiaSharp;

namespace VellaTor.Launcher.Cross;

public static partial class ClipboardImageVerifier
{
    /// <summary>
    /// Fingerprint of the decoded pixels: the image is converted to unpremultiplied RGBA8888, so two
    /// encodings of the same picture (different PNG packers, colour types or chunk layouts) give the
    /// same value. Size is part of the hash. Null when the bitmap can't be converted.
    /// </summary>
    internal static string? ComputeNormalizedFingerprint(SKBitmap bitmap)
    {
        if (bitmap.Width <= 0 || bitmap.Height <= 0)
            return null;
        var info = new SKImageInfo(bitmap.Width, bitmap.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var normalized = new SKBitmap(info);
        if (!bitmap.CopyTo(normalized, SKColorType.Rgba8888) && !bitmap.ExtractSubset(normalized, new SKRectI(0, 0, bitmap.Width, bitmap.Height)))
            return null;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(BitConverter.GetBytes(info.Width));
        hash.AppendData(BitConverter.GetBytes(info.Height));
        var pixels = normalized.GetPixelSpan();
        // Fully transparent pixels carry no visible colour; packers disagree on what RGB they keep,
        // so those pixels are hashed as transparent black.
        var row = new byte[info.Width * 4];
        for (int y = 0; y < info.Height; y++)
        {
            pixels.Slice(y * normalized.RowBytes, row.Length).CopyTo(row);
            for (int x = 0; x < row.Length; x += 4)
            {
                if (row[x + 3] == 0)
                {
                    row[x] = 0; row[x + 1] = 0; row[x + 2] = 0;
                }
            }
            hash.AppendData(row);
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }
}
