/*
 * Takes snapshots of the desktop clipboard through Avalonia and serves their formats, raw data and
 * bitmap. It also reads native images on macOS and Windows and an X11 PNG target, converts
 * clipboard image bytes to PNG, and remembers refused truncated PNGs. GetDataFormatsAsync must run
 * first: under _lifetimeGate it opens a read scope and caches the formats and a raw getter.
 * TryGetBitmapAsync, GetDataAsync and TryReadPngTargetFirstAsync read only that cached snapshot
 * and return null until it exists. Each new capture, a failed capture and Dispose release the
 * previous snapshot through DisposeTransfer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Avalonia-backed clipboard snapshot. The only place that talks to Avalonia.
/// </summary>
public sealed class AvaloniaClipboardImageSource : IClipboardImageSource, IDisposable
{
    /// <summary>
    /// Byte cap handed to the macOS bridge and written into the script text as well: 64 * 1024 *
    /// 1024 = 67,108,864 bytes.
    /// </summary>
    private const int MaxImageReadBytes = 64 * 1024 * 1024;

    /// <summary>
    /// May be null; it is passed to ClipboardReadScope.OpenAsync unchanged.
    /// </summary>
    private readonly IClipboard? _clipboard;
    private bool _disposed;
    /// <summary>
    /// Read scope from the last capture; disposing it ends the snapshot that _cachedFormats and
    /// _cachedGetRaw refer to.
    /// </summary>
    private IDisposable? _dataTransferDisposable;
    /// <summary>
    /// Bitmap kept after the first successful read; DisposeTransfer disposes it only when
    /// _ownsSnapshot is set.
    /// </summary>
    private Bitmap? _cachedBitmap;
    private bool _ownsSnapshot;
    private IReadOnlyList<DataFormat>? _cachedFormats;
    /// <summary>
    /// Besides reading data, this delegate's reference identifies the snapshot: TryGetBitmapAsync
    /// compares it after its await to notice that the snapshot was replaced or cleared.
    /// </summary>
    private Func<DataFormat, Task<object?>>? _cachedGetRaw;
    /// <summary>
    /// Set when the scope owns the data but the data is not an owned image; only then does
    /// TryReadPngTargetFirstAsync read the PNG target.
    /// </summary>
    private bool _foreignNativeSnapshot;
    /// <summary>
    /// Read before the scope opens, and only when an X11 PNG reader exists; handed to the PNG
    /// target read.
    /// </summary>
    private ClipboardRevision? _snapshotRevision;
    private bool _pngTargetWasTooLarge;
    /// <summary>
    /// Guards every mutable field; each await runs outside it, so state is re-checked after each
    /// await.
    /// </summary>
    private readonly object _lifetimeGate = new();

    public AvaloniaClipboardImageSource(IClipboard? clipboard)
    {
        _clipboard = clipboard;
    }

    public Task<Bitmap?> TryGetBitmapAsync()
    {
        return DesktopClipboardAdapter.Current.RunAsync(async () =>
        {
            Func<DataFormat, Task<object?>> getRaw;
            bool ownsSnapshot;
            // Copies the getter and ownership under the lock, so the read below uses one
            // consistent snapshot even if a new capture starts meanwhile.
            lock (_lifetimeGate)
            {
                if (_disposed || _cachedGetRaw is null || _cachedFormats is null)
                {
                    return null;
                }
                if (_cachedBitmap is not null)
                {
                    return _cachedBitmap;
                }
                if (!_cachedFormats.Contains(DataFormat.Bitmap))
                {
                    return null;
                }
                getRaw = _cachedGetRaw;
                ownsSnapshot = _ownsSnapshot;
            }

            try
            {
                var bitmap = await getRaw(DataFormat.Bitmap) as Bitmap;
                lock (_lifetimeGate)
                {
                    // The snapshot was disposed or replaced during the await, so this bitmap is
                    // stale; it is disposed only when its snapshot was owned.
                    if (_disposed || !ReferenceEquals(_cachedGetRaw, getRaw))
                    {
                        if (ownsSnapshot)
                        {
                            bitmap?.Dispose();
                        }
                        return null;
                    }
                    // Two calls can read at once; the first to reach the lock fills the cache, the
                    // other disposes its own owned copy, and both return the cached bitmap.
                    if (_cachedBitmap is null)
                    {
                        _cachedBitmap = bitmap;
                    }
                    else if (ownsSnapshot && bitmap is not null && !ReferenceEquals(_cachedBitmap, bitmap))
                    {
                        bitmap.Dispose();
                    }
                    return _cachedBitmap;
                }
            }
            catch
            {
                // A failed read caches nothing, so a later call tries again.
                return null;
            }
        });
    }

    public Task<IReadOnlyList<string>> GetDataFormatsAsync()
    {
        return DesktopClipboardAdapter.Current.RunAsync<IReadOnlyList<string>>(async () =>
        {
            lock (_lifetimeGate)
            {
                if (_disposed)
                {
                    return Array.Empty<string>();
                }
                // Drops the old snapshot before reading, so a capture that fails leaves no stale
                // formats behind.
                DisposeTransfer();
            }

            try
            {
                // The revision is taken before the scope opens, so it reflects the clipboard as of
                // this capture.
                ClipboardRevision? revision = X11PngTargetRead.ForCapture() is null
                    ? null : await ClipboardRevision.ReadAsync();
                var scope = await ClipboardReadScope.OpenAsync(_clipboard);
                var dataTransfer = scope.Data;
                var ownsSnapshot = scope.OwnsData || ClipboardImageDataTransfer.IsOwnedImage(dataTransfer);
                if (dataTransfer is null)
                {
                    // Nothing will hold the scope, so it is released here.
                    scope.Dispose();
                    return Array.Empty<string>();
                }
                lock (_lifetimeGate)
                {
                    // Dispose may have run during the awaits; the scope is released instead of
                    // being stored on a disposed object.
                    if (_disposed)
                    {
                        scope.Dispose();
                        return Array.Empty<string>();
                    }
                    // Clears any snapshot that a concurrent capture stored during the awaits, so
                    // the last capture to reach the lock wins.
                    DisposeTransfer();
                    _ownsSnapshot = ownsSnapshot;
                    _foreignNativeSnapshot =
                        scope.OwnsData && !ClipboardImageDataTransfer.IsOwnedImage(dataTransfer);
                    _snapshotRevision = revision;
                    _dataTransferDisposable = scope;
                    _cachedFormats = dataTransfer.Formats;
                    // Asks each item in turn and returns the first non-null value, or null when no
                    // item has the format; the closure keeps dataTransfer alive only for the
                    // scope's lifetime.
                    _cachedGetRaw = async df =>
                    {
                        foreach (var item in dataTransfer.Items)
                        {
                            if (await item.TryGetRawAsync(df) is { } bytes)
                            {
                                return bytes;
                            }
                        }
                        return null;
                    };
                    // These identifiers are the strings GetDataAsync later matches, ignoring case.
                    return _cachedFormats.Select(f => f.Identifier).ToArray();
                }
            }
            catch
            {
                // Clears whatever part of a snapshot was stored before the failure.
                lock (_lifetimeGate)
                {
                    DisposeTransfer();
                }
                return Array.Empty<string>();
            }
        }, retryLater: true);
    }

    public void Dispose()
    {
        lock (_lifetimeGate)
        {
            // Set before releasing, so in-flight reads see it after their awaits and drop their
            // results.
            _disposed = true;
            DisposeTransfer();
        }
    }

    public Task<object?> GetDataAsync(string format)
    {
        return DesktopClipboardAdapter.Current.RunAsync(async () =>
        {
            IReadOnlyList<DataFormat> formats;
            DataFormat? selected;
            Func<DataFormat, Task<object?>> getRaw;
            lock (_lifetimeGate)
            {
                if (_disposed || _cachedFormats is null || _cachedGetRaw is null)
                {
                    return null;
                }
                formats = _cachedFormats;
                // Matches ignoring case and takes the first hit; asking for "TEXT" finds an
                // identifier stored as "Text".
                selected = formats.FirstOrDefault(f => string.Equals(f.Identifier, format, StringComparison.OrdinalIgnoreCase));
                if (selected is null)
                {
                    return null;
                }

                // Bitmap is covered separately through Avalonia's managed renderer.
                if (selected == DataFormat.Bitmap)
                {
                    // Bitmap data is served only through TryGetBitmapAsync.
                    return null;
                }
                getRaw = _cachedGetRaw;
            }

            try
            {
                // Runs outside the lock; any exception from the read becomes null below.
                return await getRaw(selected);
            }
            catch
            {
                return null;
            }
        }, retryLater: true);
    }

    /// <summary>
    /// Marshals through the adapter with retryLater, like the other clipboard reads.
    /// </summary>
    public Task<byte[]?> TryGetPlatformImageBytesAsync()
        => DesktopClipboardAdapter.Current.RunAsync(TryGetPlatformImageBytesCoreAsync, retryLater: true);

    /// <summary>True when the last PNG target read was refused because the
    /// target was too large; cleared when the next read starts.</summary>
    public bool PngTargetWasTooLarge { get { lock (_lifetimeGate) { return _pngTargetWasTooLarge; } } }

    /// <summary>Reads the PNG target for the current snapshot. Only foreign
    /// native snapshots are eligible. Null when nothing readable.</summary>
    public async Task<byte[]?> TryReadPngTargetFirstAsync()
    {
        // Without a PNG reader this returns at once and leaves PngTargetWasTooLarge as it was.
        var png = X11PngTargetRead.ForCapture();
        if (png is null) return null;
        ClipboardRevision? revision;
        lock (_lifetimeGate)
        {
            // Reset before the eligibility checks, so a refused or ineligible call still clears
            // the flag.
            _pngTargetWasTooLarge = false;
            if (_disposed || !_foreignNativeSnapshot) return null;
            revision = _snapshotRevision;
        }
        // Awaited outside the lock with the revision saved at capture and the adapter's current
        // deadline.
        var result = await png.TryReadWithOutcomeAsync(
            revision, DesktopClipboardAdapter.Current.CurrentDeadline);
        // Only a TooLarge outcome sets the flag; Bytes may be null for any outcome.
        if (result.Outcome == X11SelectionReader.Outcome.TooLarge)
        {
            lock (_lifetimeGate) _pngTargetWasTooLarge = true;
        }
        return result.Bytes;
    }

    private Task<byte[]?> TryGetPlatformImageBytesCoreAsync()
    {
        lock (_lifetimeGate)
        {
            // Only disposal is checked; these reads go to the native clipboard and need no cached
            // snapshot.
            if (_disposed)
            {
                return Task.FromResult<byte[]?>(null);
            }
        }
        if (OperatingSystem.IsMacOS())
        {
            // Foreign apps commonly publish PNG or TIFF pasteboard types; the
            // native bridge reads them with a size bound.
            // https://developer.apple.com/documentation/appkit/nspasteboard
            // https://developer.apple.com/documentation/appkit/nstiffpboardtype
            return ReadMacTiffPasteboardAsync();
        }
        if (OperatingSystem.IsWindows())
        {
            // The Windows read runs on the thread pool.
            return Task.Run(WindowsClipboardImage.TryRead);
        }

        // Any other platform has no native image path here.
        return Task.FromResult<byte[]?>(null);
    }

    private static async Task<byte[]?> ReadMacTiffPasteboardAsync()
        => (await ReadMacPasteboardImageWithStatusAsync()).Bytes;

    /// <summary>Reads the general pasteboard, or the named owned pasteboard
    /// when one is given, and reports the read outcome.</summary>
    internal static Task<MacClipboardPipeBridge.ReadResult>
        ReadMacPasteboardImageWithStatusAsync(string? ownedPasteboardName = null)
    {
        // A null name yields empty stdin, which the script treats as the general pasteboard;
        // otherwise it parses a JSON object and opens the board named by its name field.
        return MacClipboardPipeBridge.ReadWithStatusAsync(
            MacImageReadScript,
            MacPasteboardTextBridge.OwnedCaptureInput(ownedPasteboardName),
            MaxImageReadBytes,
            "clipboard.mac.image-read-failed");
    }

    /// <summary>JXA: prefer the PNG types, then TIFF, then NSImage's TIFF
    /// representation. Oversized data and reads during which the pasteboard
    /// changed are refused.</summary>
    internal static readonly string MacImageReadScript =
        "ObjC.import('AppKit'); ObjC.import('Foundation');\n" +
        "function run() {\n" +
        "  const input=$.NSFileHandle.fileHandleWithStandardInput.readDataToEndOfFile;\n" +
        "  const args=Number(input.length)>0?JSON.parse(ObjC.unwrap($.NSString.alloc.initWithDataEncoding(input,$.NSUTF8StringEncoding))):null;\n" +
        "  const pasteboard=args?$.NSPasteboard.pasteboardWithName($(args.name)):$.NSPasteboard.generalPasteboard;\n" +
        "  if (!pasteboard || pasteboard.isNil()) return 'refused:board-unavailable';\n" +
        "  const revision=Number(pasteboard.changeCount);\n" +
        "  function finish(value) {\n" +
        "    return Number(pasteboard.changeCount)===revision ? value : 'refused:revision-changed';\n" +
        "  }\n" +
        "  function encode(data) {\n" +
        "    if (!data || data.isNil() || Number(data.length)===0) return 'none';\n" +
        $"    if (Number(data.length)>{MaxImageReadBytes}) return 'refused:capture-size';\n" +
        "    return 'data:' + ObjC.unwrap(data.base64EncodedStringWithOptions(0));\n" +
        "  }\n" +
        // Public.png first, then the legacy Apple PNG type, then the TIFF types.
        "  const formats=['public.png','Apple PNG pasteboard type','public.tiff','NeXT TIFF v4.0 pasteboard type'];\n" +
        "  let failedType=false;\n" +
        "  for (const format of formats) {\n" +
        "    let data;\n" +
        "    try { data=pasteboard.dataForType(format); }\n" +
        "    catch (_) { failedType=true; continue; }\n" +
        "    if (data && !data.isNil() && Number(data.length)>0) return finish(encode(data));\n" +
        "  }\n" +
        // Fall back to NSImage's TIFF representation.
        "  try {\n" +
        "    const image=$.NSImage.alloc.initWithPasteboard(pasteboard);\n" +
        "    if (!image || image.isNil()) return finish(failedType ? 'refused:capture-decode' : 'none');\n" +
        "    const frame=encode(image.TIFFRepresentation);\n" +
        "    return finish(failedType && frame==='none' ? 'refused:capture-decode' : frame);\n" +
        "  } catch (_) { return finish('refused:capture-decode'); }\n" +
        "}";

    /// <summary>
    /// Every caller holds _lifetimeGate. Fields are cleared first, then the owned bitmap is
    /// disposed, and the scope last, since the bitmap came from it.
    /// </summary>
    private void DisposeTransfer()
    {
        var disposable = _dataTransferDisposable;
        var ownedBitmap = _ownsSnapshot ? _cachedBitmap : null;
        _cachedBitmap = null;
        _ownsSnapshot = false;
        _foreignNativeSnapshot = false;
        _snapshotRevision = null;
        _dataTransferDisposable = null;
        _cachedFormats = null;
        _cachedGetRaw = null;
        ownedBitmap?.Dispose();
        disposable?.Dispose();
    }
}

/// <summary>Image compatibility converter. The only place that knows Avalonia
/// bitmap decoding, DIB framing, and the platform converters agree.</summary>
public sealed class ClipboardImageConverter : IClipboardImageConverter
{
    /// <summary>
    /// Upper bound on AppKit output, 8 * 1024 * 1024 = 8,388,608 bytes; the script refuses anything
    /// larger.
    /// </summary>
    private const int MaxConvertedPngBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Optional; used only for the message when every strategy fails.
    /// </summary>
    private readonly Action<string>? _log;

    public ClipboardImageConverter(Action<string>? log = null)
    {
        _log = log;
    }

    public async Task<byte[]?> ConvertToPngAsync(byte[] bytes)
    {
        // 1) Avalonia's bitmap decoder handles most formats directly.
        var viaAvalonia = TryConvertWithAvaloniaBitmap(bytes);
        if (viaAvalonia is not null)
        {
            return viaAvalonia;
        }

        // 2) A bare DIB gets its BMP file header and is then PNG re-encoded
        // by Avalonia.
        var viaDib = TryConvertDibToPng(bytes);
        if (viaDib is not null)
        {
            return viaDib;
        }

        // 3) macOS: convert through AppKit's JXA bridge.
        if (OperatingSystem.IsMacOS())
        {
            var viaAppKit = await TryConvertWithAppKitAsync(bytes);
            if (viaAppKit is not null)
            {
                return viaAppKit;
            }
        }

        // Reached after both managed strategies fail and, on macOS, AppKit too; the log and
        // telemetry fire once per failed call.
        _log?.Invoke($"Clipboard: no converter could turn {bytes.Length} bytes into PNG");
        Core.Diagnostics.Telemetry.CaptureNotice(
            "Clipboard image could not be converted to PNG by any available strategy",
            category: "clipboard",
            codes: new[] { "clipboard.image.convert_failed" });
        return null;
    }

    /// <summary>
    /// Converts a device-independent-bitmap payload to PNG, returning null when
    /// the bytes do not carry enough information to make an image.
    /// </summary>
    internal static byte[]? TryConvertDibToPng(byte[] dib)
    {
        var bmp = TryWrapDibAsBmp(dib);
        // Null when the payload is not a DIB; otherwise Avalonia decodes the wrapped bytes, which
        // may still fail and give null.
        return bmp is null ? null : TryConvertWithAvaloniaBitmap(bmp);
    }

    /// <summary>
    /// Wraps a bare CF_DIB payload in the 14-byte <c>BITMAPFILEHEADER</c> the
    /// Win32 clipboard format omits, so Avalonia's bitmap decoder can read it.
    /// Returns null when the input is not a recognisable DIB.
    /// </summary>
    /// <remarks>
    /// Reference:
    /// https://learn.microsoft.com/en-us/windows/win32/gdi/storing-an-image
    /// </remarks>
    internal static byte[]? TryWrapDibAsBmp(byte[] dib)
    {
        try
        {
            // Twelve bytes covers the smallest header size and the core header's read at offset
            // 10.
            if (dib.Length < 12)
            {
                return null;
            }

            var headerSize = BitConverter.ToInt32(dib, 0);
            // Only these six header sizes are accepted; any other leading value means the payload
            // is not treated as a DIB.
            if (headerSize != 12 && headerSize != 40 && headerSize != 52 &&
                headerSize != 56 && headerSize != 108 && headerSize != 124)
            {
                return null;
            }
            // For a 40-byte header this guarantees the reads at offsets 14, 16 and 32 stay inside
            // the array.
            if (headerSize > dib.Length)
            {
                return null;
            }

            int bitCount;
            int compression;
            int colorsUsed;
            if (headerSize == 12)
            {
                // BITMAPCOREHEADER: 16-bit width/height, no compression or palette size.
                bitCount = BitConverter.ToInt16(dib, 10);
                compression = 0;
                colorsUsed = 0;
            }
            else
            {
                // In the larger headers, bit count sits at offset 14, compression at 16 and
                // colours used at 32, after the 32-bit width and height.
                bitCount = BitConverter.ToInt16(dib, 14);
                compression = BitConverter.ToInt32(dib, 16);
                colorsUsed = BitConverter.ToInt32(dib, 32);
            }

            // Core headers store three-byte palette entries; all later headers use four.
            var paletteEntryBytes = headerSize == 12 ? 3 : 4;
            // Palettes exist only up to 8 bits; an 8-bit DIB with colorsUsed 0 gets 1 << 8 = 256
            // entries, which is 1024 bytes with 4-byte entries or 768 with 3-byte core entries.
            var paletteCount = bitCount <= 8 ? (colorsUsed != 0 ? colorsUsed : 1 << bitCount) : 0;
            var paletteBytes = paletteCount * paletteEntryBytes;

            // BI_BITFIELDS with BITMAPINFOHEADER stores three channel masks after the
            // header. V4/V5 headers already contain them inside their structure.
            var appendedMaskBytes = headerSize == 40 && (compression == 3 || compression == 6)
                ? compression == 6 ? 16 : 12
                : 0;

            // Pixel data starts after the 14-byte file header, DIB header, palette and masks: a
            // 24-bit 40-byte header gives 54, and an 8-bit one with a full palette gives 14 + 40 +
            // 1024 = 1078.
            var dataOffset = 14 + headerSize + paletteBytes + appendedMaskBytes;
            // The file size is the payload plus the 14 added bytes; the DIB is copied unchanged.
            var fileSize = 14 + dib.Length;

            using var stream = new MemoryStream(fileSize);
            using var writer = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true);
            // BinaryWriter writes little-endian: the two signature bytes, the 32-bit size, two
            // zero reserved shorts and the 32-bit offset make exactly 14 bytes.
            writer.Write((byte)'B');
            writer.Write((byte)'M');
            writer.Write(fileSize);
            writer.Write((short)0);
            writer.Write((short)0);
            writer.Write(dataOffset);
            writer.Write(dib);
            writer.Flush();
            return stream.ToArray();
        }
        catch
        {
            // Any failure during parsing or writing means the payload is not recognised.
            return null;
        }
    }

    private static byte[]? TryConvertWithAvaloniaBitmap(byte[] bytes)
    {
        try
        {
            using var input = new MemoryStream(bytes);
            // Decoding throws on unsupported data, which the catch turns into null so the next
            // strategy runs.
            using var bitmap = new Bitmap(input);
            using var output = new MemoryStream();
            // Avalonia saves a bitmap as PNG, so any format it can decode comes out as PNG.
            bitmap.Save(output);
            return output.ToArray();
        }
        catch
        {
            return null;
        }
    }

    private static Task<byte[]?> TryConvertWithAppKitAsync(byte[] bytes)
    {
        // Returns only the bytes; ConvertWithAppKitWithStatusAsync runs the same script and also
        // keeps the transport status.
        return MacClipboardPipeBridge.ReadAsync(
            AppKitConversionScript,
            bytes,
            MaxConvertedPngBytes,
            "clipboard.mac.image-convert-failed");
    }

    /// <summary>Transport status for the publish lane's refusal copy.</summary>
    internal static Task<MacClipboardPipeBridge.ReadResult> ConvertWithAppKitWithStatusAsync(byte[] bytes)
    {
        return MacClipboardPipeBridge.ReadWithStatusAsync(
            AppKitConversionScript,
            bytes,
            MaxConvertedPngBytes,
            "clipboard.mac.image-convert-failed");
    }

    // JXA: decodes the stdin bytes with NSBitmapImageRep and re-encodes them
    // as PNG; an oversized result is refused rather than returned.
    // https://developer.apple.com/documentation/appkit/nsbitmapimagerep
    private static readonly string AppKitConversionScript =
        "ObjC.import('AppKit'); ObjC.import('Foundation');\n" +
        "function run() {\n" +
        // The bridge hands the bytes over stdin.
        "  const data = $.NSFileHandle.fileHandleWithStandardInput.readDataToEndOfFile;\n" +
        "  const bitmap = $.NSBitmapImageRep.imageRepWithData(data);\n" +
        "  if (!bitmap || bitmap.isNil()) return 'failed';\n" +
        "  const png = bitmap.representationUsingTypeProperties($.NSPNGFileType, $.NSDictionary.dictionary);\n" +
        "  if (!png || png.isNil() || Number(png.length)===0) return 'failed';\n" +
        $"  if (Number(png.length)>{MaxConvertedPngBytes}) return 'refused:capture-size';\n" +
        "  return 'data:' + ObjC.unwrap(png.base64EncodedStringWithOptions(0));\n" +
        "}";
}

/// <summary>Process-wide memory of received clipboard images that were
/// refused as incomplete PNGs, so each one is reported once per session.</summary>
internal static class ClipboardReceivedPng
{
    // The cap only bounds the set across a very long session. A forgotten
    // hash is reported again, never applied.
    private const int MaxRemembered = 64;

    /// <summary>
    /// Guards Reported; it is shared by every thread in the process.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Holds uppercase hex SHA-256 digests, compared ordinally.
    /// </summary>
    private static readonly HashSet<string> Reported = new(StringComparer.Ordinal);

    /// <summary>Sink for the once-per-image session notice.</summary>
    internal static Action<string>? NoticeSink;

    /// <summary>Applies the truncated-PNG refusal. True = refused (the caller
    /// must not apply the bytes).</summary>
    internal static bool Refuse(byte[] bytes)
    {
        // Nothing is refused when the bytes are shorter than eight, pass IsCompletePng, or do not
        // begin with the eight listed bytes; only a PNG start without a complete PNG is refused.
        if (bytes.Length < 8 || ClipboardImageTransfer.IsCompletePng(bytes)
            || !bytes.AsSpan(0, 8).SequenceEqual(
                new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
        {
            return false;
        }
        // Hashes the whole payload, so identical refused images share one entry and are reported
        // once.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
        var fresh = false;
        lock (Gate)
        {
            // At 64 entries the whole set is cleared, so the next distinct image starts a fresh
            // set and earlier images may be reported again.
            if (Reported.Count >= MaxRemembered) Reported.Clear();
            fresh = Reported.Add(hash);
        }
        // Reporting runs outside the lock; a repeat image is still refused, just silently.
        if (fresh)
        {
            var message = "A received clipboard image ended before the PNG end marker "
                + $"({bytes.Length} bytes); it was refused, not applied.";
            NoticeSink?.Invoke("clipboard.image.incomplete_png_received: " + message);
            Core.Diagnostics.Telemetry.CaptureNotice(
                message,
                category: "clipboard",
                codes: new[] { "clipboard.image.incomplete_png_received" });
        }
        return true;
    }
}
