using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Only the first three members must be implemented; the byte-reading members default to returning
/// null and PngTargetWasTooLarge defaults to false, so sources without platform byte access report
/// no bytes and never signal an oversized PNG.
/// </summary>
public interface IClipboardImageSource
{
    /// <summary>
    /// Attempts to retrieve a bitmap from the clipboard using platform-specific logic.
    /// Returns null if no image is found or on headless/unsupported platforms.
    /// </summary>
    Task<Bitmap?> TryGetBitmapAsync();

    /// <summary>
    /// Returns the list of available data formats in the clipboard.
    /// </summary>
    Task<IReadOnlyList<string>> GetDataFormatsAsync();

    /// <summary>
    /// Retrieves raw data for the specified format string.
    /// </summary>
    Task<object?> GetDataAsync(string format);

    /// <summary>
    /// Retrieves raw image bytes from the platform clipboard, preserving alpha (e.g. transparent PNG when
    /// macOS places TIFF ahead of public.png on the pasteboard, which can confuse strict image decoders).
    /// Default: not supported (other clipboard sources).
    /// </summary>
    Task<byte[]?> TryGetPlatformImageBytesAsync() => Task.FromResult<byte[]?>(null);

    /// <summary>
    /// Reads PNG clipboard bytes only when the PNG representation is listed first among image formats on the
    /// pasteboard. This avoids decoder fallbacks trying TIFF transparency decoders first (macOS can otherwise
    /// log "TIFF ... ColorSync" errors while still pasting).
    /// </summary>
    Task<byte[]?> TryReadPngTargetFirstAsync() => Task.FromResult<byte[]?>(null);

    /// <summary>
    /// True when <see cref="TryReadPngTargetFirstAsync"/> saw PNG was listed first but the PNG payload exceeded
    /// <see cref="ImageClipboardPngCap.MaxPngBytes"/> (callers should not probe TIFF as a substitute on macOS).
    /// </summary>
    bool PngTargetWasTooLarge => false;
}
