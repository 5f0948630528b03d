namespace VellaTor.Launcher.Cross;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using VellaTor.Core.Clipboard;

/// <summary>Adapts AppKit pasteboard text without trusting Avalonia's macOS string transfer.</summary>
internal static class MacPasteboardTextBridge
{
    /// <summary>
    /// Shared script helpers that expect a pasteboard item bound to the name item in the enclosing
    /// script. soft caps each read at 1 MiB unless given a cap, and any exception or nil becomes
    /// null. derivedHtml tries Apple HTML, then RTF, then RTFD, then a web archive, returning the
    /// first that converts to nonempty HTML as base64.
    /// </summary>
    private const string DerivedHtmlHelpers =
        "function soft(t,cap){try{const d=item.dataForType(t);if(!d||d.isNil()||Number(d.length)>(cap||1048576))return null;return d;}catch(e){return null;}} " +
        "function attrHtml(a){try{if(!a||a.isNil())return null;const len=Number(a.length);if(!(len>0))return null;const o=$.NSDictionary.dictionaryWithObjectForKey($.NSHTMLTextDocumentType,$.NSDocumentTypeDocumentAttribute);const d=a.dataFromRangeDocumentAttributesError($.NSMakeRange(0,len),o,null);if(!d||d.isNil()||Number(d.length)>1048576)return null;return ObjC.unwrap(d.base64EncodedStringWithOptions(0));}catch(e){return null;}} " +
        "function derivedHtml(){let h=null,d=soft('Apple HTML pasteboard type');if(d)return ObjC.unwrap(d.base64EncodedStringWithOptions(0));d=soft('public.rtf')||soft('NeXT Rich Text Format v1.0 pasteboard type');if(d){h=attrHtml($.NSAttributedString.alloc.initWithRTFDocumentAttributes(d,null));if(h)return h;}d=soft('com.apple.flat-rtfd')||soft('NeXT RTFD pasteboard type');if(d){h=attrHtml($.NSAttributedString.alloc.initWithRTFDDocumentAttributes(d,null));if(h)return h;}d=soft('com.apple.webarchive')||soft('Apple Web Archive pasteboard type');if(d){const o=$.NSDictionary.dictionaryWithObjectForKey($.NSWebArchiveTextDocumentType,$.NSDocumentTypeDocumentAttribute);h=attrHtml($.NSAttributedString.alloc.initWithDataOptionsDocumentAttributesError(d,o,null,null));if(h)return h;}return null;} ";

    // Upper bound on the helper output for one full pasteboard capture.
    internal const int MaxCapturePipeBytes = 12 * 1024 * 1024;

    /// <summary>
    /// Deletes the pre-fix helper's leftover plaintext temp files that are at
    /// least ten minutes old. Only exact 32-hex names are touched. A delete
    /// error never makes the launch fatal, but is telemetry-visible.
    /// </summary>
    internal static int SweepPreFixTempResidue(string tempRoot, DateTime nowUtc)
    {
        int swept = 0;
        int failures = 0;

        // The wildcard also matches other names, so the regex below filters down to the exact
        // 32-hex form.
        foreach (string path in Directory.EnumerateFiles(
            tempRoot,
            "vellator-pasteboard-*.txt",
            SearchOption.TopDirectoryOnly))
        {
            if (!PreFixTempName.IsMatch(Path.GetFileName(path)))
            {
                continue;
            }

            try
            {
                // Files newer than ten minutes are skipped. They may belong to a helper that is
                // still running. A future write time gives a negative age and is also skipped.
                if (nowUtc - File.GetLastWriteTimeUtc(path) < TimeSpan.FromMinutes(10))
                {
                    continue;
                }

                File.Delete(path);
                swept++;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                failures++;
            }
        }

        if (failures > 0)
        {
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                $"Could not delete {failures} leftover plaintext clipboard temp file(s) from an older build.",
                "clipboard",
                "clipboard-temp-residue-sweep-failed");
        }

        // The return value counts only deleted files. Failures are reported through telemetry, not
        // in this count.
        return swept;
    }
    private static readonly Regex PreFixTempName = new(
        "^vellator-pasteboard-[0-9a-f]{32}\\.txt$",
        RegexOptions.CultureInvariant);

    public static async Task<string?> TryGetTextAsync()
    {
        var read = await TryReadTextAsync();
        // A failed read and an empty clipboard both become null for this caller. Use
        // TryReadTextAsync when the two must be told apart.
        return read.Succeeded ? read.Text : null;
    }

    /// <summary>Reads text/plain through the native Foundation API. A missing
    /// public.utf8-plain-text item is a true empty clipboard; a bridge failure
    /// must not replace a nonempty in-app clipboard with empty sync material.</summary>
    public static async Task<(bool Succeeded, string? Text)> TryReadTextAsync()
    {
        if (!OperatingSystem.IsMacOS()) return (false, null);
        const string Script = """
ObjC.import('AppKit'); ObjC.import('Foundation');
function run() {
  const text = $.NSPasteboard.generalPasteboard.stringForType('public.utf8-plain-text');
  if (!text || text.isNil()) return 'none';
  const data = text.dataUsingEncoding($.NSUTF8StringEncoding);
  return 'data:' + ObjC.unwrap(data.base64EncodedStringWithOptions(0));
}
""";
        var read = await MacClipboardPipeBridge.ReadWithStatusAsync(
            Script,
            null,
            4 * 1024 * 1024,
            "clipboard.mac.text-read-failed");
        if (!read.Succeeded) return (false, null);
        // Success with null bytes is kept as an empty clipboard, separate from failure.
        return (true, read.Bytes is null ? null : Encoding.UTF8.GetString(read.Bytes));
    }

    /// <summary>Reads macOS public.html, or HTML derived from rich text or a web
    /// archive, from a single pasteboard item at one pasteboard revision; any
    /// missing, invalid, torn, or ambiguous state is null and never becomes an
    /// empty sync copy.</summary>
    internal static async Task<string?> TryReadHtmlAsync()
    {
        if (!OperatingSystem.IsMacOS()) return null;
        const string Script = """
ObjC.import('AppKit'); ObjC.import('Foundation');
function run() { const p=$.NSPasteboard.generalPasteboard; const rev=Number(p.changeCount); const items=p.pasteboardItems; if (!items || items.isNil() || Number(items.count)!==1) return 'none'; const item=items.objectAtIndex(0); function soft(t,cap){try{const d=item.dataForType(t);if(!d||d.isNil()||Number(d.length)>(cap||1048576))return null;return d;}catch(e){return null;}} function attrHtml(a){try{if(!a||a.isNil())return null;const len=Number(a.length);if(!(len>0))return null;const o=$.NSDictionary.dictionaryWithObjectForKey($.NSHTMLTextDocumentType,$.NSDocumentTypeDocumentAttribute);const d=a.dataFromRangeDocumentAttributesError($.NSMakeRange(0,len),o,null);if(!d||d.isNil()||Number(d.length)>1048576)return null;return ObjC.unwrap(d.base64EncodedStringWithOptions(0));}catch(e){return null;}} function derivedHtml(){let h=null,d=soft('Apple HTML pasteboard type');if(d)return ObjC.unwrap(d.base64EncodedStringWithOptions(0));d=soft('public.rtf')||soft('NeXT Rich Text Format v1.0 pasteboard type');if(d){h=attrHtml($.NSAttributedString.alloc.initWithRTFDocumentAttributes(d,null));if(h)return h;}d=soft('com.apple.flat-rtfd')||soft('NeXT RTFD pasteboard type');if(d){h=attrHtml($.NSAttributedString.alloc.initWithRTFDDocumentAttributes(d,null));if(h)return h;}d=soft('com.apple.webarchive')||soft('Apple Web Archive pasteboard type');if(d){const o=$.NSDictionary.dictionaryWithObjectForKey($.NSWebArchiveTextDocumentType,$.NSDocumentTypeDocumentAttribute);h=attrHtml($.NSAttributedString.alloc.initWithDataOptionsDocumentAttributesError(d,o,null,null));if(h)return h;}return null;} const d=soft('public.html',4194304); const h=d?ObjC.unwrap(d.base64EncodedStringWithOptions(0)):derivedHtml(); if(!h || Number(p.changeCount)!==rev) return 'none'; return 'data:'+h; }
""";

        var read = await MacClipboardPipeBridge.ReadWithStatusAsync(
            Script,
            null,
            4 * 1024 * 1024,
            "clipboard.mac.html-read-failed");
        // A missing item and a failed read both come out as null here, so HTML never produces an
        // empty copy.
        if (!read.Succeeded || read.Bytes is null) return null;
        try
        {
            // A non-UTF-8 HTML representation is dropped rather than decoded
            // lossily.
            return new UTF8Encoding(false, true).GetString(read.Bytes);
        }
        catch (DecoderFallbackException)
        {
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "Native macOS pasteboard HTML was not valid UTF-8.",
                "clipboard",
                "clipboard-mac-html-invalid-utf8");
            return null;
        }
        finally
        {
            // This runs after decoding on both paths, so the raw HTML bytes are cleared even when
            // the UTF-8 check throws.
            CryptographicOperations.ZeroMemory(read.Bytes);
        }
    }

    /// <summary>
    /// The property names must match the JSON keys written by the capture script exactly.
    /// </summary>
    private sealed record TextCaptureWire(
        long Revision,
        string? PlainBase64,
        string? HtmlBase64,
        bool HtmlInvalid,
        bool HasImage,
        bool HasExternalPayload,
        // Derived HTML is best-effort exactness for that one representation,
        // not a promise the generic writer can reproduce a native source app.
        bool HtmlDerived = false);

    internal readonly record struct CaptureReadResult(
        TextCapture? Capture,
        MacClipboardPipeBridge.FailureCode Failure = MacClipboardPipeBridge.FailureCode.None);

    internal sealed record TextCapture(
        long Revision,
        string? PlainText,
        string? Html,
        bool HtmlInvalid,
        bool HasImage,
        bool HasExternalPayload,
        // True when Html came from another representation (Apple HTML, RTF,
        // RTFD, or a web archive) rather than the item's public.html.
        bool HtmlDerived = false);

    internal static TextCapture DecodeCapture(byte[] json)
    {
        // A JSON literal null deserializes to null and is rejected the same way as malformed
        // framing.
        var wire = JsonSerializer.Deserialize<TextCaptureWire>(json)
            ?? throw new ClipboardBundleFormatException("Native clipboard capture framing is invalid.");
        string? plain = Decode(wire.PlainBase64);
        bool invalid = wire.HtmlInvalid;
        string? html = null;
        // Only the HTML decode is guarded. A bad plain-text payload still throws out of
        // DecodeCapture.
        try { html = Decode(wire.HtmlBase64); }
        catch (Exception exception) when (
            exception is FormatException or DecoderFallbackException)
        {
            // An undecodable HTML representation is flagged invalid instead of
            // failing the whole capture.
            invalid = true;
        }
        return new(
            wire.Revision,
            plain,
            html,
            invalid,
            wire.HasImage,
            wire.HasExternalPayload,
            wire.HtmlDerived);
    }

    /// <summary>Captures all representations from one pasteboard item at one
    /// explicit revision. Returns null rather than a truncated representation,
    /// an ambiguous item, or representations assembled from different readings.</summary>
    internal static async Task<TextCapture?> TryReadCaptureAsync(
        string? ownedPasteboardName = null)
    {
        var outcome = await TryReadCaptureWithStatusAsync(ownedPasteboardName);
        return outcome.Capture;
    }

    /// <summary>Preserves helper failure classes so app telemetry can
    /// distinguish real exits/decoding corruption from legitimate fail-closed
    /// clipboard outcomes such as image/external payloads or size refusals.</summary>
    internal static async Task<CaptureReadResult> TryReadCaptureWithStatusAsync(
        string? ownedPasteboardName = null)
    {
        // The item count and changeCount are checked in the helper so that every representation
        // comes from one item at one revision. A count change between the first read and the final
        // check refuses the whole capture.
        const string Script =
            "ObjC.import('AppKit'); ObjC.import('Foundation');\n" +
            "function run() { const input=$.NSFileHandle.fileHandleWithStandardInput.readDataToEndOfFile; const args=Number(input.length)>0?JSON.parse(ObjC.unwrap($.NSString.alloc.initWithDataEncoding(input,$.NSUTF8StringEncoding))):null; const p=args?$.NSPasteboard.pasteboardWithName($(args.name)):$.NSPasteboard.generalPasteboard; if(!p || p.isNil()) return 'refused:board-unavailable'; const rev=Number(p.changeCount); const items=p.pasteboardItems; if (!items || items.isNil() || Number(items.count)!==1) return 'refused:item-count'; const item=items.objectAtIndex(0); const types=ObjC.deepUnwrap(item.types); function bytes(type,optional) { const d=item.dataForType(type); if (!d || d.isNil()) return optional && types.indexOf(type)>=0 ? false : null; if (Number(d.length)>4194304) { if(optional)return false; return 'oversized'; } return ObjC.unwrap(d.base64EncodedStringWithOptions(0)); } " +
            DerivedHtmlHelpers +
            "const plain=bytes('public.utf8-plain-text',false); let html=bytes('public.html',true); let derived=false; if(html===null && types.some(t=>['Apple HTML pasteboard type','public.rtf','NeXT Rich Text Format v1.0 pasteboard type','com.apple.flat-rtfd','NeXT RTFD pasteboard type','com.apple.webarchive','Apple Web Archive pasteboard type'].indexOf(t)>=0)){const alt=derivedHtml(); if(alt){html=alt;derived=true;}} if(plain==='oversized') return 'refused:capture-size'; if(Number(p.changeCount)!==rev) return 'refused:revision-changed'; const json=JSON.stringify({Revision:rev,PlainBase64:plain,HtmlBase64:html===false?null:html,HtmlInvalid:html===false,HtmlDerived:derived,HasImage:types.some(t=>['public.png','public.tiff','public.jpeg','public.heic','public.heif','public.bmp','com.apple.pict','public.image'].indexOf(t)>=0),HasExternalPayload:types.some(t=>['public.url','public.file-url','NSFilenamesPboardType','text/uri-list'].indexOf(t)>=0)}); const data=$(json).dataUsingEncoding($.NSUTF8StringEncoding); return 'data:'+ObjC.unwrap(data.base64EncodedStringWithOptions(0)); }";

        var read = await MacClipboardPipeBridge.ReadWithStatusAsync(
            Script,
            OwnedCaptureInput(ownedPasteboardName),
            MaxCapturePipeBytes,
            "clipboard.mac.capture-read-failed");
        // Refusals such as item-count or capture-size arrive here as failures whose code is kept
        // for telemetry, not as empty captures.
        if (!read.Succeeded || read.Bytes is null)
        {
            return new CaptureReadResult(null, read.Failure);
        }
        return DecodeCaptureWithStatus(read);
    }

    internal static CaptureReadResult DecodeCaptureWithStatus(
        MacClipboardPipeBridge.ReadResult read)
    {
        // Repeated here because this method also accepts a read result from outside
        // TryReadCaptureWithStatusAsync.
        if (!read.Succeeded || read.Bytes is null)
        {
            return new CaptureReadResult(null, read.Failure);
        }
        try
        {
            var capture = DecodeCapture(read.Bytes);
            // The process succeeded and its canonical wire decoded correctly;
            // clear a helper-decode marker left by a previous poll.
            MacClipboardPipeBridge.ClearFailure("clipboard.mac.capture-decode-failed");
            return new CaptureReadResult(
                capture,
                MacClipboardPipeBridge.FailureCode.None);
        }
        catch (Exception exception) when (
            exception is JsonException or FormatException or DecoderFallbackException)
        {
            MacClipboardPipeBridge.ReportFailure(
                "clipboard.mac.capture-decode-failed",
                MacClipboardPipeBridge.FailureCode.CaptureDecode,
                read.ExitCode,
                read.ElapsedMilliseconds);
            return new CaptureReadResult(
                null,
                MacClipboardPipeBridge.FailureCode.CaptureDecode);
        }
        finally
        {
            // Do not leave the raw text/HTML bytes in the read buffer.
            CryptographicOperations.ZeroMemory(read.Bytes);
        }
    }

    internal static byte[]? OwnedCaptureInput(string? name)
    {
        // Null selects the general pasteboard, and the script gets empty stdin.
        if (name is null)
        {
            return null;
        }
        // Only synthetic test pasteboards may be selected by name.
        if (!name.StartsWith("vellator-capture06-test-", StringComparison.Ordinal) ||
            name.Length > 128)
        {
            throw new ArgumentException(
                "Only an owned synthetic pasteboard may be selected.",
                nameof(name));
        }
        // This serializes to {"name":...}, which the script reads as args.name.
        return JsonSerializer.SerializeToUtf8Bytes(new { name });
    }

    /// <summary>Returns the current generalPasteboard change count, or null
    /// when it cannot be read.</summary>
    internal static async Task<long?> TryReadRevisionAsync()
    {
        const string Script = """
ObjC.import('AppKit'); ObjC.import('Foundation'); function run() { const data=$(String(Number($.NSPasteboard.generalPasteboard.changeCount))).dataUsingEncoding($.NSUTF8StringEncoding); return 'data:'+ObjC.unwrap(data.base64EncodedStringWithOptions(0)); }
""";
        var read = await MacClipboardPipeBridge.ReadWithStatusAsync(
            Script,
            null,
            32,
            "clipboard.mac.capture-revision-failed");
        if (!read.Succeeded || read.Bytes is null) return null;
        try
        {
            // Parsing fails for output that is not a plain integer, which is treated the same as
            // an unreadable count.
            return long.TryParse(Encoding.ASCII.GetString(read.Bytes), out long revision)
                ? revision
                : null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(read.Bytes);
        }
    }

    internal static string? Decode(string? encoded)
    {
        if (encoded is null) return null;
        byte[] bytes = Convert.FromBase64String(encoded);
        try
        {
            // The check runs on the decoded length, so the 4 MiB cap matches the helper's
            // per-representation limit.
            if (bytes.Length > 4 * 1024 * 1024)
            {
                throw new ClipboardBundleFormatException("Native clipboard capture exceeds the raw limit.");
            }
            // Keep a leading BOM; invalid UTF-8 throws instead of being replaced.
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
        }
        finally
        {
            // The decoded buffer is cleared even when the size check or the UTF-8 check throws.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>Writes the clipboard as plain UTF-8 text through the native
    /// Foundation API. Returns false when the bridge cannot run or the write
    /// is not confirmed.</summary>
    public static async Task<bool> TrySetTextAsync(string text)
    {
        // The text goes through stdin as UTF-8, not in the script source. The helper confirms the
        // write by returning the single byte 0x01, and the output cap is one byte.
        byte[]? output = await MacClipboardPipeBridge.ReadAsync(
            """
ObjC.import('AppKit'); ObjC.import('Foundation');
function run() {
  const bytes = $.NSFileHandle.fileHandleWithStandardInput.readDataToEndOfFile;
  const text = $.NSString.alloc.initWithDataEncoding(bytes, $.NSUTF8StringEncoding);
  if (!text || text.isNil()) return 'failed';
  const pasteboard = $.NSPasteboard.generalPasteboard;
  pasteboard.clearContents;
  return pasteboard.setStringForType(text, 'public.utf8-plain-text') ? 'data:AQ==' : 'failed';
}
""",
            Encoding.UTF8.GetBytes(text),
            1,
            "clipboard.mac.text-write-failed");
        // Any output other than exactly that one confirmation byte counts as an unconfirmed write.
        return output is [1];
    }
}
