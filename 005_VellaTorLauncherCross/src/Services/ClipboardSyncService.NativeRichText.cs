/*
 * Extracts rich text by scanning every clipboard item for platform-specific RTF formats and
 * returning the first payload that converts to HTML. If none converts and the process really runs
 * on macOS with Apple rich formats present, the native pasteboard bridge is asked instead;
 * otherwise null.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// Reads rich text from the native clipboard formats of the async clipboard data and converts it to HTML.
    /// </summary>
    private static async Task<string?> TryReadNativeRichTextAsync(ClipboardNativePlatform platform, IAsyncDataTransfer data)
    {
        var rtfFormats = RtfFormatsFor(platform);
        // Identifiers are compared case-insensitively against the platform's RTF list.
        var candidates = data.Formats
            .Where(f => rtfFormats.Contains(f.Identifier, StringComparer.OrdinalIgnoreCase));

        foreach (var format in candidates)
        {
            try
            {
                foreach (var item in data.Items)
                {
                    var raw = await item.TryGetRawAsync(format);
                    string? rtf = null;
                    // Payloads over 1,048,576 bytes or characters are skipped, leaving rtf null so
                    // the next item is tried.
                    if (raw is byte[] bytes && bytes.Length <= 1_048_576)
                    {
                        rtf = ClipboardRtfConverter.DecodeBytes(bytes);
                    }
                    else if (raw is string rawString && rawString.Length <= 1_048_576)
                    {
                        rtf = rawString;
                    }

                    if (rtf != null && ClipboardRtfConverter.TryConvertRtfToHtml(rtf, out var html))
                    {
                        return html;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation reaches the caller instead of being logged as a read failure.
                throw;
            }
            catch (Exception ex)
            {
                // Other failures record only the exception type name, then the next candidate
                // format is tried.
                Telemetry.CaptureNotice(
                    $"Native RTF clipboard format could not be read ({ex.GetType().Name}).",
                    "launcher-clipboard",
                    new[] { "clipboard-native-rtf-read-failed" });
            }
        }

        // Both the reported platform and the running OS must be macOS.
        if (platform == ClipboardNativePlatform.MacOs &&
            OperatingSystem.IsMacOS() &&
            data.Formats.Any(f =>
                MacRtfFormats.Contains(f.Identifier, StringComparer.OrdinalIgnoreCase) ||
                MacAppleOnlyRichFormats.Contains(f.Identifier, StringComparer.OrdinalIgnoreCase) ||
                f.Identifier == "Apple HTML pasteboard type"))
        {
            return await MacPasteboardTextBridge.TryReadHtmlAsync();
        }

        return null;
    }
}
