/*
 * Reads the local desktop clipboard into snapshots and writes synced bundles back to it, with a
 * read-back check after each write. A capture tries a rich read first and falls back to plain
 * text. Each read runs inside a read scope and between two revision reads, so a change during the
 * read fails the capture. An apply publishes plain text, HTML plus text, or an image, always
 * tagged with the remote-origin marker and, for contact applies, a per-call owner token. Contact
 * applies write, then verify, and may retry as plain text only after revision checks. The instance
 * path keeps the too-large notice key, its revisions and a log timestamp as shared state.
 */
using System.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Input.Platform;
using SkiaSharp;
using Avalonia.Input;
using Avalonia.Threading;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// Returns the result unchanged and only writes a diagnostic step when rich content was
    /// dropped. A null DiscardReason is logged as "unknown".
    /// </summary>
    private static LocalClipboardCaptureResult LogRichDiscard(LocalClipboardCaptureResult result)
    {
        if (result.RichWasDiscarded)
            DiagLog.Step("CLIPBOARD", "rich format discarded, plain text kept: reason=" + (result.DiscardReason ?? "unknown"));
        return result;
    }

    /// <summary>
    /// Runs the read through the desktop adapter and hands the opened data to the overload below. A
    /// clipboard with no data yields null instead of an exception.
    /// </summary>
    private static Task<string?> ReadNativeHtmlAsync(
        IClipboard clipboard,
        ClipboardNativePlatform platform,
        bool allowLegacyWindowsName = false)
        => DesktopClipboardAdapter.Current.RunAsync(async () =>
        {
            using var read = await ClipboardReadScope.OpenAsync(clipboard);
            return read.Data is null
                ? null : await ReadNativeHtmlAsync(read.Data, platform, allowLegacyWindowsName);
        }, default, false, true, false);

    /// <summary>
    /// Candidates are the platform HTML format, then "CF_HTML" only on Windows with the legacy name
    /// allowed. Byte values are decoded directly, and string values are re-encoded to UTF-8 first.
    /// With no candidate advertised, HTML is derived from RTF instead. Example: on Linux with
    /// allowLegacyWindowsName true, the list is still just "text/html".
    /// </summary>
    internal static async Task<string?> ReadNativeHtmlAsync(
        IAsyncDataTransfer data,
        ClipboardNativePlatform platform,
        bool allowLegacyWindowsName = false)
    {
        var htmlFormat = RichTextFormat(platform);
        var publicFormat = allowLegacyWindowsName && platform == ClipboardNativePlatform.Windows
            ? new[] { htmlFormat, "CF_HTML" }
            : new[] { htmlFormat };
        // A later candidate is reached only when the earlier one is not advertised at all. An
        // advertised but unreadable candidate throws below and ends the search.
        for (var f = 0; f < publicFormat.Length; f++)
        {
            var candidate = publicFormat[f];
            // Identifiers match ordinally, so the format name must match exactly, including case.
            var nativeFormat = data.Formats.FirstOrDefault(item =>
                string.Equals(item.Identifier, candidate, StringComparison.Ordinal));
            if (nativeFormat is null)
                continue;
            // The first item that returns either bytes or a string decides the result. Items
            // returning anything else are skipped.
            foreach (var item in data.Items)
            {
                var raw = await item.TryGetRawAsync(nativeFormat);
                if (raw is byte[] bytes)
                    return NativeClipboardHtml.Decode(platform, bytes);
                if (raw is string text)
                {
                    // A string format is an interchange channel, but this app
                    // still receives a byte[]; decode private copies that can
                    // be zero-cleared exactly like native byte values.
                    var privateCopy = new UTF8Encoding(false, true).GetBytes(text);
                    // The finally clears the copy even when Decode throws. The strict encoder
                    // throws on unpaired surrogates instead of substituting characters.
                    try { return NativeClipboardHtml.Decode(platform, privateCopy); }
                    finally { CryptographicOperations.ZeroMemory(privateCopy); }
                }
            }

            // The advertised format exposed no usable byte representation.
            // Treating this as plain text would publish placeholder HTML over
            // readable native rich text.
            throw new ClipboardBundleFormatException("Native HTML was advertised but could not be read.");
        }

        // Reached only when none of the candidate formats is listed.
        return await ReadRtfDerivedHtmlAsync(data, platform);
    }

    /// <summary>
    /// True when neither the native HTML format nor, on Windows, "CF_HTML" is listed, which is the
    /// case where ReadNativeHtmlAsync falls through to RTF. The legacy name is checked here whether
    /// or not the reader would allow it.
    /// </summary>
    internal static bool IsHtmlDerivedFromRtf(IAsyncDataTransfer data, ClipboardNativePlatform platform)
    {
        var native = RichTextFormat(platform);
        return !data.Formats.Any(f => string.Equals(f.Identifier, native, StringComparison.Ordinal)
            || (platform == ClipboardNativePlatform.Windows
                && string.Equals(f.Identifier, "CF_HTML", StringComparison.Ordinal)));
    }

    /// <summary>
    /// Produces PNG bytes of a clipboard image or null. The isolated backend skips the probe. Any
    /// failure is reported by exception type name only and becomes null, so the snapshot continues
    /// with text.
    /// </summary>
    private static async Task<byte[]?> TryReadSnapshotImagePngAsync(IClipboard clipboard)
    {
        if (IsolatedClipboardBackend.IsEnabled)
            return null;
        try
        {
            using var source = new AvaloniaClipboardImageSource(clipboard);
            var reader = new ClipboardImageTransfer(source, new ClipboardImageConverter());
            return await reader.ReadPngAsync();
        }
        catch (Exception ex)
        {
            Telemetry.CaptureNotice(
                $"Clipboard snapshot could not probe for an image ({ex.GetType().Name}); falling back to the text representation.",
                "launcher-clipboard", ["clipboard-snapshot-image-probe-failed"]);
            return null;
        }
    }

    /// <summary>
    /// In the isolated backend the text goes to TrySetText and its result is ignored. Without an
    /// owner the shared text helper builds the data. With an owner, one item carries the text, the
    /// "remote" marker and the owner bytes, so a later readback can recognise this exact write.
    /// </summary>
    private static async Task WriteLocalTextAsync(
        IClipboard clipboard,
        string text,
        byte[]? contactOwner = null,
        Action? requireCurrent = null)
    {
        if (IsolatedClipboardBackend.IsEnabled)
        {
            IsolatedClipboardBackend.TrySetText(text);
            return;
        }
        if (contactOwner is null)
        {
            await ClipboardWriteCoordinator.SetDataAsync(
                clipboard, ClipboardRemoteOriginData.CreateText(text), requireCurrent);
            return;
        }

        var item = new DataTransferItem();
        item.SetText(text);
        item.Set(ClipboardRemoteOriginData.MarkerFormat, "remote");
        item.Set(ContactApplyOwnerFormat, contactOwner);
        var data = new DataTransfer();
        data.Add(item);
        await ClipboardWriteCoordinator.SetDataAsync(clipboard, data, requireCurrent);
    }

    /// <summary>
    /// Images are decoded and published through ClipboardImagePublication. Other bundles become one
    /// item with the plain text, the remote marker, the optional owner and every native
    /// representation from the platform adapter. The isolated backend rejects rich data outright
    /// because it only handles text.
    /// </summary>
    private static async Task WriteLocalBundleAsync(
        IClipboard clipboard,
        ClipboardBundle bundle,
        byte[]? contactOwner = null,
        Action? requireCurrent = null)
    {
        if (IsolatedClipboardBackend.IsEnabled)
            throw new InvalidOperationException(
                "Rich clipboard apply is unavailable in isolated text-only QA mode.");
        if (bundle.IsImage)
        {
            // Checked before ImagePng is read, so a cleared bundle fails here instead of reaching
            // the decoder.
            bundle.ThrowIfCleared();
            if (!TryDecodeImageBytes(bundle.ImagePng, out var bitmap, out var pngBytes))
                throw new ClipboardBundleFormatException("Clipboard image bundle could not be decoded for apply.");
            using var publication = new ClipboardImagePublication(bitmap, pngBytes, contactOwner, 8 * 1024 * 1024);
            await publication.PublishAsync(clipboard, requireCurrent);
            return;
        }

        var adapter = ClipboardNativeAdapters.For(CurrentClipboardPlatform());
        var native = adapter.CreatePayload(bundle);
        ClipboardOwnedDataTransfer? owned = null;
        try
        {
            var item = new DataTransferItem();
            item.SetText(bundle.PlainText);
            item.Set(ClipboardRemoteOriginData.MarkerFormat, "remote");
            if (contactOwner is not null)
                item.Set(ContactApplyOwnerFormat, contactOwner);
            foreach (var representation in native.Representations)
            {
                // Plain-text keys are skipped because SetText already put the bundle's text on
                // this item.
                if (IsPlainTextFormat(representation.Key)) continue;
                item.Set(DataFormat.CreateBytesPlatformFormat(representation.Key), representation.Value);
            }

            var data = new DataTransfer();
            data.Add(item);
            // From here on, the wrapper owns the native payload, and the catch below disposes
            // through it.
            owned = new ClipboardOwnedDataTransfer(data, native);
            await ClipboardWriteCoordinator.SetDataAsync(clipboard, owned, requireCurrent);
        }
        catch
        {
            if (owned is null)
                native.Dispose();
            else if (!DesktopClipboardAdapter.Current.WasHandedToProvider(owned))
                owned.DisposeUnpublished();
            throw;
        }
    }

    /// <summary>
    /// Runs the core through the desktop adapter with the caller's cancellation token. The result
    /// codes are described on the core method.
    /// </summary>
    internal static Task<uint?> ApplyContactBundleAndVerifyWithFallbackAsync(
        IClipboard clipboard,
        ClipboardBundle bundle,
        Func<bool> isCurrent,
        CancellationToken cancellationToken = default,
        Func<bool>? canWrite = null)
        => DesktopClipboardAdapter.Current.RunAsync(
            () => ApplyContactBundleAndVerifyWithFallbackCoreAsync(
                clipboard, bundle, isCurrent, cancellationToken, canWrite),
            cancellationToken, true, true, true);

    /// <summary>
    /// Returns 3 for a verified image, 2 for verified rich text, 1 for verified plain text (a
    /// non-rich bundle or the plain retry), and null when nothing could be verified. Order: a
    /// baseline snapshot for rich bundles, a write under a fresh owner, a native check, a fallback
    /// snapshot check, and then the optional plain retry.
    /// </summary>
    private static async Task<uint?> ApplyContactBundleAndVerifyWithFallbackCoreAsync(
        IClipboard clipboard,
        ClipboardBundle bundle,
        Func<bool> isCurrent,
        CancellationToken cancellationToken,
        Func<bool>? canWrite)
    {
        // Calls the local function declared just below, so a canWrite that is already false stops
        // the apply before anything is read.
        RequireCurrent();
        if (IsolatedClipboardBackend.IsEnabled)
            throw new InvalidOperationException(
                "Contact native clipboard apply is unavailable in isolated text-only QA mode.");
        // A new 16-byte token per call. Both the rich write and the plain retry carry it, which
        // lets ownership checks tell this apply apart from any other write.
        var liveOwner = Guid.NewGuid().ToByteArray();

        void RequireCurrent()
        {
            if (canWrite is not null && !canWrite())
                throw new OperationCanceledException();
            cancellationToken.ThrowIfCancellationRequested();
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Only rich bundles can reach the plain retry, so only they need a pre-write baseline for
        // MayRetryContactPlain.
        var baseline = bundle.IsRich ? await ReadContactFallbackAsync(clipboard) : null;
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // After the whole capture the owner must still belong to the live
            // contact, not merely to the app. Revoking in the hop modal clears
            // this while the capture is still in flight; otherwise apply would
            // publish and then lose provider ownership immediately.
            RequireCurrent();
            // RequireCurrent is passed on so the write coordinator can check again at publish
            // time, not only before the call.
            await WriteLocalBundleAsync(clipboard, bundle, liveOwner, RequireCurrent);
            cancellationToken.ThrowIfCancellationRequested();
            var nativeVerified = await VerifyAppliedClipboardBundleAsync(
                clipboard, bundle, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            var postNative = await ReadContactFallbackAsync(clipboard);
            cancellationToken.ThrowIfCancellationRequested();
            // Success needs both the adapter's native verification and a snapshot that is marked
            // remote with readable HTML.
            if (nativeVerified && postNative is { IsRemote: true, HtmlReadable: true })
            {
                if (bundle.IsImage)
                {
                    if (IsVerifiedContactImage(postNative, bundle.ImagePng))
                        return 3u;
                }
                else if (postNative.IsOwned && postNative.Value?.ImageHash == null
                    && string.Equals(postNative.Value?.PlainText, bundle.PlainText, StringComparison.Ordinal))
                {
                    // The reader normalized removable HTML and provider hashes
                    // the original copied bytes. When they differ, do not call
                    // the weaker plain verification a successful rich apply.
                    using var applied = ClipboardBundle.Create(postNative.Value!.PlainText, postNative.Html!);
                    // Example: if the readback HTML was normalised differently, the two hashes
                    // differ, nothing is returned here, and control moves to the plain retry path.
                    if (applied.BundleSha256 == bundle.BundleSha256)
                        return bundle.IsRich ? 2u : 1u;
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { cancellationToken.ThrowIfCancellationRequested(); }

        // A plain write is necessary but not sufficient: read it back, still
        // under the same lease, and recapture so unrelated local clipboard
        // activity that arrived after the verifier's staleness check cannot be
        // overwritten by a late retry.
        if (!bundle.IsRich) return null;
        // A fresh snapshot is taken after the failed rich attempt and compared against the
        // pre-write baseline.
        var current = await ReadContactFallbackAsync(clipboard);
        cancellationToken.ThrowIfCancellationRequested();
        if (!MayRetryContactPlain(
            bundle,
            current,
            baseline,
            OperatingSystem.IsWindows(),
            OperatingSystem.IsMacOS()))
            return null;
        // The live Windows sequence number must still equal the snapshot's. Any write since then
        // cancels the retry.
        if (OperatingSystem.IsWindows() && GetClipboardSequenceNumber() != current.WindowsRevision)
            return null;
        // The macOS pasteboard revision must likewise be unchanged since the snapshot was taken.
        if (OperatingSystem.IsMacOS()
            && await MacPasteboardTextBridge.TryReadRevisionAsync() != current.MacRevision)
            return null;
        RequireCurrent();
        await WriteLocalTextAsync(clipboard, bundle.PlainText, liveOwner, RequireCurrent);
        cancellationToken.ThrowIfCancellationRequested();
        var plainOnly = await ReadContactFallbackAsync(clipboard);
        cancellationToken.ThrowIfCancellationRequested();
        // The retry counts only if the plain readback meets the same strict checks as
        // IsVerifiedContactPlain.
        return IsVerifiedContactPlain(plainOnly, bundle.PlainText) ? 1u : null;
    }

    /// <summary>
    /// The snapshot must be owned, remote and readable, with no HTML, no plain text and a non-empty
    /// base64 image. Normalised fingerprints of both images are then compared ordinally. Malformed
    /// base64 or a null expected fingerprint gives false.
    /// </summary>
    internal static bool IsVerifiedContactImage(
        ContactFallbackSnapshot? snapshot,
        byte[] expectedPng)
    {
        if (snapshot is not { IsOwned: true, IsRemote: true, HtmlReadable: true, Html: null }
            || !string.IsNullOrEmpty(snapshot.Value?.PlainText)
            || snapshot.Value?.ImageBase64 is not { Length: > 0 } imageBase64)
            return false;
        try
        {
            var expected = ClipboardImageVerifier.ComputeNormalizedFingerprint(expectedPng);
            return expected is not null
                && string.Equals(expected,
                    ClipboardImageVerifier.ComputeNormalizedFingerprint(Convert.FromBase64String(imageBase64)),
                    StringComparison.Ordinal);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Needs the same ownership, remote and readability flags as the image check, no HTML, no image
    /// hash, and plain text equal ordinally to expectedPlain.
    /// </summary>
    internal static bool IsVerifiedContactPlain(
        ContactFallbackSnapshot? snapshot,
        string expectedPlain)
        => snapshot is
        {
            IsOwned: true,
            IsRemote: true,
            HtmlReadable: true,
            Html: null
        } && snapshot.Value?.ImageHash == null
          && string.Equals(snapshot.Value?.PlainText, expectedPlain, StringComparison.Ordinal);

    /// <summary>Automatic deeper recovery is safe even after it makes a state
    /// visible. It never republishes rich data or a provider that already exposed
    /// ownership; it only falls back to the plain text proven when the hop landed,
    /// and then only when this device is still in the same local clipboard state.</summary>
    internal static bool MayRetryContactPlain(
        ClipboardBundle bundle,
        ContactFallbackSnapshot? current,
        ContactFallbackSnapshot? baseline,
        bool windowsRevisionRequired,
        bool macRevisionRequired)
    {
        // A non-rich bundle, a missing snapshot, or a current value judged unexpected against the
        // baseline rules out a retry before any state is compared.
        if (!bundle.IsRich
            || current is null
            || IsUnexpectedPlainFallbackClipboardValue(
                current.Value,
                baseline?.Value,
                bundle.PlainText))
            return false;

        // Same state means a baseline exists, both snapshots are readable, and formats, HTML and
        // value hash are equal. Windows or macOS revisions must also match when the caller
        // requires them.
        var sameState = baseline is not null
            && baseline.HtmlReadable
            && current.HtmlReadable
            && baseline.Formats == current.Formats
            && baseline.Html == current.Html
            && baseline.Value?.Hash == current.Value?.Hash
            && (!windowsRevisionRequired
                || baseline.WindowsRevision == current.WindowsRevision)
            && (!macRevisionRequired
                || baseline.MacRevision == current.MacRevision);

        // A rich write can land and HTML readback can recover while the
        // provider publication itself is still being observed. Do not publish
        // a later provider change, but a deeper automatic plain rewrite is
        // still recoverable when no ownership transition is exposed and the
        // current local clipboard contains the exact intended text.
        var intendedText = current.IsOwned
            && current.Value?.ImageHash == null
            && string.Equals(current.Value?.PlainText, bundle.PlainText, StringComparison.Ordinal);
        // When HTML is present, the intended-text finding holds only if a bundle rebuilt from that
        // HTML hashes the same as the original. HTML that cannot form a bundle returns false even
        // when sameState is true.
        if (intendedText && current.HtmlReadable && current.Html != null)
        {
            try
            {
                using var currentBundle = ClipboardBundle.Create(bundle.PlainText, current.Html);
                intendedText = currentBundle.BundleSha256 == bundle.BundleSha256;
            }
            catch (ClipboardBundleFormatException)
            {
                return false;
            }
        }

        // Either finding permits the retry. Both are already-computed booleans, so evaluating both
        // has no side effects.
        return sameState | intendedText;
    }

    /// <summary>
    /// Used for non-contact applies. There is no owner token, and the cancellation check acts as
    /// the write's currency check. The result is the verifier's answer.
    /// </summary>
    internal static async Task<bool> ApplyLocalBundleAndVerifyAsync(
        IClipboard clipboard,
        ClipboardBundle bundle,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(bundle);
        cancellationToken.ThrowIfCancellationRequested();
        await WriteLocalBundleAsync(
            clipboard,
            bundle,
            requireCurrent: cancellationToken.ThrowIfCancellationRequested);
        cancellationToken.ThrowIfCancellationRequested();
        return await VerifyAppliedClipboardBundleAsync(clipboard, bundle, cancellationToken);
    }

    /// <summary>
    /// An image must match the expected PNG and carry the remote marker. Text is read back as plain
    /// text and, for rich bundles, as native HTML. The readback lists only the formats actually
    /// read, and the platform adapter judges it. Missing plain text, or missing HTML for a rich
    /// bundle, gives false.
    /// </summary>
    private static async Task<bool> VerifyAppliedClipboardBundleAsync(
        IClipboard clipboard,
        ClipboardBundle expected,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (expected.IsImage)
        {
            expected.ThrowIfCleared();
            using var source = new AvaloniaClipboardImageSource(clipboard);
            return await ClipboardImageVerifier
                .MatchesAsync(source, new ClipboardImageConverter(), expected.ImagePng)
                && await ClipboardRemoteOriginData.IsMarkedAsync(clipboard);
        }
        var platform = CurrentClipboardPlatform();
        var adapter = ClipboardNativeAdapters.For(platform);
        var plainText = await ReadLocalSnapshotTextAsync(clipboard);
        cancellationToken.ThrowIfCancellationRequested();
        if (plainText is null)
            return false;

        var formats = new HashSet<string>(StringComparer.Ordinal)
        {
            PlainTextFormat(platform),
        };
        string? html = null;
        if (expected.IsRich)
        {
            // The legacy Windows name is not allowed here, so only the platform's own HTML format
            // or RTF-derived HTML is verified.
            html = await ReadNativeHtmlAsync(clipboard, platform);
            cancellationToken.ThrowIfCancellationRequested();
            if (html is null)
                return false;

            formats.Add(RichTextFormat(platform));
        }

        return adapter.VerifyReadback(
            expected,
            new ClipboardNativeReadback(plainText, html, formats)).Succeeded
            && await ClipboardRemoteOriginData.IsMarkedAsync(clipboard);
    }

    /// <summary>
    /// Checked in the order Windows, macOS, Linux. Any other OS throws, so every rich path fails
    /// there.
    /// </summary>
    private static ClipboardNativePlatform CurrentClipboardPlatform()
    {
        if (OperatingSystem.IsWindows()) return ClipboardNativePlatform.Windows;
        if (OperatingSystem.IsMacOS()) return ClipboardNativePlatform.MacOs;
        if (OperatingSystem.IsLinux()) return ClipboardNativePlatform.Linux;
        throw new PlatformNotSupportedException(
            "Rich clipboard is supported on Windows, macOS, and Linux.");
    }

    /// <summary>
    /// macOS uses the UTF-8 plain-text type identifier, and the other platforms use
    /// ContentTypeText.
    /// </summary>
    private static string PlainTextFormat(ClipboardNativePlatform platform)
        => platform == ClipboardNativePlatform.MacOs ? "public.utf8-plain-text" : ContentTypeText;

    private static string RichTextFormat(ClipboardNativePlatform platform)
        => platform switch
        {
            ClipboardNativePlatform.Windows => "HTML Format",
            ClipboardNativePlatform.MacOs => "public.html",
            ClipboardNativePlatform.Linux => "text/html",
            _ => throw new PlatformNotSupportedException(),
        };

    /// <summary>
    /// Both names are recognised on every platform, so the bundle's text never reaches the item
    /// twice.
    /// </summary>
    private static bool IsPlainTextFormat(string format)
        => string.Equals(format, ContentTypeText, StringComparison.Ordinal)
            || string.Equals(format, "public.utf8-plain-text", StringComparison.Ordinal);

    /// <summary>
    /// Capture entry point. A snapshot resets the too-large state, so a later oversized copy is
    /// noted again. Too-large errors become a notice, and other errors a throttled log plus a hint.
    /// This holds whether the error was returned by the reader or thrown. Each report first awaits
    /// RequireCurrentClipboardOperationAsync.
    /// </summary>
    private async Task<LocalClipboardSnapshot?> TryReadLocalClipboardAsync(IClipboard clipboard)
    {
        // The QA hook fires before every capture attempt, including ones that later fail.
        LocalCaptureStartedForQa?.Invoke();
        try
        {
            var read = await ReadLocalClipboardWithPlainFallbackAsync(
                () => TryReadLocalRichClipboardAsync(clipboard),
                () => TryReadLocalPlainFallbackClipboardAsync(clipboard));
            if (read.Snapshot is not null)
            {
                _tooLargeNoticeKey = null;
                _tooLargeRevision = null;
            }
            if (read.Snapshot is not null && read.RichDiscarded)
                _log("Clipboard: Rich clipboard data could not be read; continuing with the verified plain-text snapshot.");
            // A too-large copy is noted once per clipboard state; any other
            // read failure is logged and surfaced.
            if (read.Snapshot is null && read.Error is ClipboardBundleTooLargeException richTooLarge)
            {
                await RequireCurrentClipboardOperationAsync();
                await NoteClipboardTooLargeAsync(richTooLarge);
            }
            else if (read.Snapshot is null && read.Error is not null)
            {
                await RequireCurrentClipboardOperationAsync();
                LogSyncErrorThrottled("Clipboard local read skipped: " + FormatExceptionForLog(read.Error));
                NotifyExceptionHint(read.Error, OperationReadLocalClipboard);
            }
            return read.Snapshot;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (ClipboardBundleTooLargeException tooLarge)
        {
            await RequireCurrentClipboardOperationAsync();
            await NoteClipboardTooLargeAsync(tooLarge);
            return null;
        }
        catch (Exception ex)
        {
            await RequireCurrentClipboardOperationAsync();
            LogSyncErrorThrottled("Clipboard local read skipped: " + FormatExceptionForLog(ex));
            NotifyExceptionHint(ex, OperationReadLocalClipboard);
            return null;
        }
    }

    /// <summary>
    /// The key combines revision version and owner with the observed and limit byte counts.
    /// Example: revision 7, owner 2, 9000000 observed and 8000000 limit give "7:2:9000000:8000000".
    /// A repeat of that state stays silent, and a null revision gives "::9000000:8000000".
    /// </summary>
    private async Task NoteClipboardTooLargeAsync(ClipboardBundleTooLargeException tooLarge)
    {
        // Capture the contamination candidate under the same provider
        // synchronization as the capture itself. The product is content-free.
        var ownRevision = ClipboardWriteCoordinator.Revision;
        var capturedRevision = await GuardClipboardOperationAsync(ReadClipboardRevisionAsync);
        _tooLargeRevision = capturedRevision;
        _tooLargeOwnRevision = ownRevision;
        var key = $"{capturedRevision?.Version}:{capturedRevision?.Owner}:" +
            $"{tooLarge.ObservedBytes}:{tooLarge.LimitBytes}";
        if (string.Equals(key, _tooLargeNoticeKey, StringComparison.Ordinal))
            return;
        _tooLargeNoticeKey = key;

        var limit = RelayTransferLimits.Describe(tooLarge.LimitBytes);
        var diagnostic = $"Clipboard: copied item is {tooLarge.ObservedBytes} bytes, " +
            $"over the {tooLarge.LimitBytes} byte limit; not synced to other devices.";
        DiagLog.Warn("CLIPBOARD", diagnostic);
        _log(diagnostic);
        _showToast("Clipboard", Loc.TF("Clipboard_TooLargeNotSynced", limit));
    }

    /// <summary>
    /// Logs at most once per 30 seconds across threads. A call within the window returns early.
    /// Otherwise a compare-exchange lets only one racing caller claim the new timestamp. Example:
    /// last log at t, a call at t+10s is skipped, and one at t+31s logs.
    /// </summary>
    private void LogOriginSuppression(string stage, string reason)
    {
        var now = DateTime.UtcNow.Ticks;
        var last = Interlocked.Read(ref _originSuppressionLogAt);
        if (now - last < TimeSpan.FromSeconds(30).Ticks
            || Interlocked.CompareExchange(ref _originSuppressionLogAt, now, last) != last)
            return;
        _log($"Clipboard automatic: stage={stage}, reason={reason}.");
    }

    /// <summary>
    /// When this returns a non-null task, it replaces the real revision reader everywhere in this
    /// class.
    /// </summary>
    internal Func<Task<ClipboardRevision?>>? RevisionReaderForQa { get; set; }

    private Task<ClipboardRevision?> ReadClipboardRevisionAsync()
    {
        var fromQa = RevisionReaderForQa?.Invoke();
        if (fromQa is not null)
            return fromQa;
        // The isolated backend always reports revision (0, 0), so before/after checks there never
        // detect a change.
        return IsolatedClipboardBackend.IsEnabled
            ? Task.FromResult<ClipboardRevision?>(new ClipboardRevision(0, 0))
            : ClipboardRevision.ReadAsync();
    }

    private Task<LocalClipboardSnapshot?> TryReadLocalRichClipboardAsync(IClipboard clipboard)
        => ReadCoherentLocalClipboardAsync(clipboard, plainOnly: false);

    /// <summary>
    /// Revisions are read before and after the capture. If they differ, the call throws, and the
    /// caller treats that as an ordinary read failure.
    /// </summary>
    private Task<LocalClipboardSnapshot?> ReadCoherentLocalClipboardAsync(
        IClipboard clipboard,
        bool plainOnly)
    {
        // After an application-owned publication, keep the revision before
        // and after the read. A newer owner invalidates the generation so a
        // late probe cannot resurrect or re-enter the settled contact clipboard.
        return DesktopClipboardAdapter.Current.RunAsync(async () =>
        {
            await using var read = await ClipboardReadScope.OpenAsync(clipboard);
            // No data goes to the capture too, which reads a clipboard listing no format as empty.
            var data = read.Data;
            var before = await ReadClipboardRevisionAsync().ConfigureAwait(false);
            var result = await TryReadLocalSnapshotCoreAsync(clipboard, data, plainOnly);
            var after = await ReadClipboardRevisionAsync().ConfigureAwait(false);
            return before == after ? result
                : throw new InvalidOperationException("Clipboard changed while it was being read.");
        }, default, false, true, false);
    }

    /// <summary>
    /// Zero or one item returns the data as is. Otherwise the first item offering text, a bitmap, a
    /// likely image format or the platform HTML format is chosen, or the first item when none does.
    /// The HTML check calls CurrentClipboardPlatform, which throws on unsupported systems.
    /// </summary>
    private static IAsyncDataTransfer SelectSnapshotItem(IAsyncDataTransfer data)
    {
        // Atomically select one complete provider item; no platform write occurs
        // here and only format metadata is inspected. This keeps an earlier
        // sentinel from hiding later text while avoiding concatenation of two
        // unrelated provider representations.
        if (data.Items.Count <= 1) return data;
        var selected = data.Items.FirstOrDefault(item => item.Formats.Any(format =>
            format == DataFormat.Text
            || format == DataFormat.Bitmap
            || ClipboardImageTransfer.IsLikelyImageFormat(format.Identifier)
            || format.Identifier == RichTextFormat(CurrentClipboardPlatform())));
        return new SelectedItemData(selected ?? data.Items[0]);
    }
}
