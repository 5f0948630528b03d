/*
 * Serves a clipboard sync service: it talks to a relay server about clipboard history events,
 * derives connection and identity values from current settings, drives the automatic tick, and
 * captures the local clipboard into a shareable bundle. History copy and preview share one read
 * path that differs only in the payload callback it is given, while delete maps HTTP status codes
 * to short failure reason strings. Local capture runs through the desktop clipboard adapter and
 * picks a source in turn: the isolated backend, the macOS native pasteboard, or Avalonia data. It
 * then reads a PNG image, prepares text or rich text, checks that the clipboard revision did not
 * move during capture, and lets the sharing policy choose text, rich text, an image or nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Input.Platform;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// Parses the body as JSON and tries the keys reason, reasonCode, code and error in that order,
    /// returning the first string value of 1 to 48 characters made only of lowercase ASCII letters,
    /// digits and underscores. For example, {"reason":"Bad","code":"stale_rev"} yields "stale_rev",
    /// because the uppercase letter rejects "Bad". A non-object root, unparsable JSON or a failed
    /// body read yields null. Cancellation is not caught, so it propagates to the caller.
    /// </summary>
    private static async Task<string?> ReadConflictReasonAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            using var document = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(cancellationToken));
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            foreach (var name in new[] { "reason", "reasonCode", "code", "error" })
            {
                if (document.RootElement.TryGetProperty(name, out var value)
                    && value.ValueKind == JsonValueKind.String
                    && value.GetString() is { Length: > 0 and <= 48 } reason
                    && reason.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_'))
                    return reason;
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException
            or HttpRequestException)
        {
        }
        return null;
    }

    /// <summary>
    /// Passes no payload callback to the shared read path, whereas ReadHistoryPreviewAsync supplies
    /// one that builds a preview from the payload.
    /// </summary>
    public async Task<ClipboardHistoryActionResult> CopyHistoryEventAsync(
        long eventId,
        CancellationToken cancellationToken = default,
        CancellationToken? completionCancellationToken = default)
        => await ReadOrCopyHistoryEventAsync(
            eventId,
            null,
            cancellationToken,
            completionCancellationToken);

    /// <summary>
    /// Runs the shared read path on the thread pool and captures the payload into a preview through
    /// the callback. The preview is returned only when the result succeeded and the callback
    /// actually ran; otherwise an Unavailable preview is returned.
    /// </summary>
    public async Task<ClipboardHistoryPreview> ReadHistoryPreviewAsync(
        long eventId,
        CancellationToken cancellationToken = default)
    {
        ClipboardHistoryPreview? preview = null;
        try
        {
            var result = await Task.Run(() => ReadOrCopyHistoryEventAsync(
                eventId,
                payload => preview = ClipboardHistoryPreview.FromPayload(payload),
                cancellationToken),
                cancellationToken)
                .ConfigureAwait(false);
            // A cancellation that arrives after the read has finished still throws here, and the
            // catch below then disposes the preview that was already built.
            cancellationToken.ThrowIfCancellationRequested();
            return result.Succeeded && preview is not null
                ? preview
                : ClipboardHistoryPreview.Unavailable();
        }
        catch
        {
            // Any exception, including cancellation, disposes a preview the callback may have
            // created before rethrowing, so that preview is not leaked.
            preview?.Dispose();
            throw;
        }
    }

    public async Task<ClipboardHistoryActionResult> DeleteHistoryEventAsync(
        long eventId,
        CancellationToken cancellationToken = default)
    {
        // Ids of zero or below are rejected without sending a request; for example, 0 gives the
        // reason "invalid_event".
        if (eventId <= 0)
            return ClipboardHistoryActionResult.Failure("invalid_event");
        using var response = await _httpClient.DeleteAsync(
            $"{ServerUrl}/clipboard/{eventId}",
            cancellationToken);
        // A non-success status becomes "http_" followed by the numeric code, so a 404 response
        // gives "http_404".
        return response.IsSuccessStatusCode
            ? ClipboardHistoryActionResult.Success
            : ClipboardHistoryActionResult.Failure($"http_{(int)response.StatusCode}");
    }

    /// <summary>
    /// Resets the automatic-sync state under the consent gate, which also advances the run
    /// generation and releases the app-nap hold. Only after that does it advance the session
    /// generation, stop the timer, cancel the long-poll wake, and finally dispose both HTTP
    /// clients.
    /// </summary>
    public void Dispose()
    {
        lock (_automaticConsentGate)
        {
            Interlocked.Increment(ref _automaticRunGeneration);
            IsEnabled = false;
            _readyMaintenanceCancellation?.Cancel();
            _pendingLocalPublish = null;
            _senderNotReadySince = null;
            AppNapGuard.SetHeld(false);
        }
        Interlocked.Increment(ref _clipboardSessionGeneration);
        _timer.Stop();
        CancelLongPollWake(disposeCancellation: true);
        _httpClient.Dispose();
        _maintenanceHttpClient.Dispose();
    }

    /// <summary>
    /// Recomputed from the current settings on every access; missing settings or a missing server
    /// URL pass an empty string to the resolver.
    /// </summary>
    private string ServerUrl
        => RelayEndpointResolver.ResolveApiBaseUrl(_settings.Raw?.ServerUrl ?? string.Empty);

    /// <summary>
    /// A non-blank effective device id takes precedence over the trimmed value stored in settings.
    /// </summary>
    private string DeviceId
        => !string.IsNullOrWhiteSpace(_effectiveDeviceId)
            ? _effectiveDeviceId
            : SettingsDeviceId;

    private string SettingsDeviceId
        => (_settings.Raw?.DeviceId ?? string.Empty).Trim();

    private string ApiToken => _auth.ApiToken;

    private string ConfiguredUserId
        => (_settings.Raw?.UserId ?? string.Empty).Trim();

    /// <summary>
    /// Falls back to the literal "default-folder" when no folder is configured.
    /// </summary>
    private string ActiveFolderId
        => ResolveClipboardFolder()?.FolderId ?? "default-folder";

    private FolderEntry? ResolveClipboardFolder()
        => SelectMetadataFolder(_settings.Raw?.Folders);

    /// <summary>
    /// A null or empty list gives null. For example, with [A without a local path, B with "/x"] the
    /// result is B; with [A, C], neither having a path, the result is A.
    /// </summary>
    internal static FolderEntry? SelectMetadataFolder(IReadOnlyList<FolderEntry>? folders)
    {
        if (folders is not { Count: > 0 })
            return null;
        // Prefer a folder that has a local path; otherwise fall back to the first one.
        return folders.FirstOrDefault(folder => !string.IsNullOrWhiteSpace(folder.LocalPath))
            ?? folders[0];
    }

    internal async Task TickAsync()
    {
        // The baseline capture runs before the busy and backoff checks, so it happens even on
        // ticks that then skip the sync.
        await CapturePostEnableBaselineAsync();
        // A nonzero in-progress flag or a time before the backoff deadline skips this tick
        // entirely.
        if (_syncInProgress != 0 || ClipboardUtcNow < _clipboardBackoffUntil)
            return;
        var received = _pendingLongPoll;
        // A pending long poll that has neither a response nor a failure is cleared from the field
        // but is still handed to this run.
        if (received is not null && received.Response is null && received.Failure is null)
            _pendingLongPoll = null;
        try
        {
            await RunAutomaticTickAsync(received);
        }
        finally
        {
            // If the same long poll is still pending but its context is no longer current, it is
            // dropped so that it is not replayed on a later tick.
            if (received is not null
                && ReferenceEquals(_pendingLongPoll, received)
                && !IsLongPollContextCurrent(received.Context))
                _pendingLongPoll = null;
            // The response is disposed only once the field no longer refers to it; while it stays
            // pending, the field keeps ownership for the next tick.
            if (!ReferenceEquals(_pendingLongPoll, received))
                received?.Response?.Dispose();
        }
    }

    internal void UseManualTicksForQa()
    {
        // Stops the timer and resets the next due time to the earliest possible DateTime.
        _timer.Stop();
        _nextClipboardTickDueUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Source order is the isolated backend, then the QA reader override, then the macOS pasteboard
    /// bridge, then the Avalonia read scope. On macOS a null from the bridge is returned as it is,
    /// with no fallback to Avalonia.
    /// </summary>
    private Task<string?> ReadAppliedTextAsync(IClipboard clipboard)
        => DesktopClipboardAdapter.Current.RunAsync(
            async () =>
            {
                if (IsolatedClipboardBackend.IsEnabled)
                    return IsolatedClipboardBackend.TryGetText();
                if (_appliedClipboardTextReaderForQa is { } reader)
                    return await reader(clipboard);
                return OperatingSystem.IsMacOS()
                    ? await MacPasteboardTextBridge.TryGetTextAsync()
                    : await ClipboardReadScope.ReadTextAsync(clipboard);
            });

    /// <summary>
    /// The optional parameters let callers force the platform choice and substitute the pasteboard
    /// reader.
    /// </summary>
    internal static Task<string?> ReadLocalSnapshotTextAsync(
        IClipboard clipboard,
        bool? isMacOS = null,
        Func<Task<string?>>? macPasteboardReader = null)
        => DesktopClipboardAdapter.Current.RunAsync(async () =>
        {
            // Isolation must not inherit AppKit as a second authoritative source.
            if (IsolatedClipboardBackend.IsEnabled)
                return IsolatedClipboardBackend.TryGetText();
            // On macOS, non-null native text wins; a null result falls through to the Avalonia
            // read below.
            if (isMacOS ?? OperatingSystem.IsMacOS())
            {
                macPasteboardReader ??= MacPasteboardTextBridge.TryGetTextAsync;
                var nativeText = await macPasteboardReader();
                if (nativeText is not null)
                    return nativeText;
            }
            return await ClipboardReadScope.ReadTextAsync(clipboard);
        });

    internal static Task<LocalClipboardCaptureResult?> CaptureLocalBundleAsync(
        IClipboard clipboard,
        Func<bool>? isCurrent = null,
        ManualCaptureDiagnostics? diagnostics = null)
        => DesktopClipboardAdapter.Current.RunAsync(
            () => CaptureLocalBundleCoreAsync(clipboard, isCurrent, diagnostics));

    /// <summary>
    /// Returns null when nothing shareable is found. It throws OperationCanceledException when the
    /// caller becomes stale or the clipboard revision changes mid-capture, and format or size
    /// exceptions when the content cannot be represented.
    /// </summary>
    private static async Task<LocalClipboardCaptureResult?> CaptureLocalBundleCoreAsync(
        IClipboard clipboard,
        Func<bool>? isCurrent,
        ManualCaptureDiagnostics? diagnostics)
    {
        ArgumentNullException.ThrowIfNull(clipboard);
        // With no staleness check supplied, the capture is always treated as current.
        isCurrent ??= static () => true;
        if (IsolatedClipboardBackend.IsEnabled)
        {
            diagnostics?.SelectBackend(ManualCaptureBackend.Isolated);
            diagnostics?.Advance(ManualCaptureStage.IsolatedRead);
            var isolatedText = await ReadLocalSnapshotTextAsync(clipboard);
            // Staleness is checked after the awaited read, so a superseded capture discards its
            // result instead of returning it.
            if (!isCurrent()) throw new OperationCanceledException();
            return string.IsNullOrEmpty(isolatedText)
                ? null
                : new LocalClipboardCaptureResult(
                    ClipboardBundle.Create(isolatedText, html: null));
        }

        // This revision is taken before the read scope opens and is compared again near the end to
        // detect changes made during capture.
        var captureRevision = await ClipboardRevision.ReadAsync();
        using var read = await ClipboardReadScope.OpenAsync(clipboard);
        var data = read.Data;
        if (data is null) return null;
        // Data counts as this app's own publication only if the adapter recognizes it and its
        // recorded revision equals the current one. On macOS the revision must also be non-null;
        // elsewhere two null revisions compare as equal and still match.
        var ownPublication = DesktopClipboardAdapter.Current.TryGetPublicationRevision(
                data,
                out var publicationRevision)
            && (!OperatingSystem.IsMacOS() || publicationRevision.HasValue)
            && publicationRevision == await ClipboardRevision.ReadAsync();
        diagnostics?.SelectBackend(ownPublication ? ManualCaptureBackend.OwnPublication
            : OperatingSystem.IsMacOS() ? ManualCaptureBackend.NativeAppKit
            : OperatingSystem.IsWindows() ? ManualCaptureBackend.NativeWin32
            : ManualCaptureBackend.AvaloniaX11);
        var sequence = OperatingSystem.IsWindows() ? GetClipboardSequenceNumber() : 0;
        diagnostics?.Advance(ManualCaptureStage.NativeCapture);
        // The native read is skipped for own publications; the default tuple then leaves the
        // capture null.
        var macRead = OperatingSystem.IsMacOS() && !ownPublication
            ? await MacPasteboardTextBridge.TryReadCaptureWithStatusAsync()
            : default;
        var mac = macRead.Capture;
        if (OperatingSystem.IsMacOS() && !ownPublication)
            diagnostics?.ObserveNative(macRead.Failure);
        // On macOS, foreign data with no native snapshot is an error rather than a fallback to
        // Avalonia data.
        if (OperatingSystem.IsMacOS() && !ownPublication && mac is null)
            throw new InvalidOperationException("Native clipboard snapshot could not be read.");
        diagnostics?.Advance(ManualCaptureStage.ProviderRead);
        diagnostics?.Advance(ManualCaptureStage.ItemValidate);
        // Only a single clipboard item can be captured; several items are refused outright.
        if (data.Items.Count != 1)
            throw new ClipboardBundleFormatException("Clipboard contains multiple items.");
        var nativeImageSource = new AvaloniaClipboardImageSource(clipboard);
        // Ownership is set when the read scope owns the data or the data is an owned image. Native
        // fallback is disabled for own publications, and the selection is foreign only when the
        // scope owns data that is not an owned image.
        var imageSource = new CapturedItemImageSource(
            data,
            nativeImageSource,
            read.OwnsData || ClipboardImageDataTransfer.IsOwnedImage(data),
            allowNativeFallback: !ownPublication,
            foreignSelection: read.OwnsData
                && !ClipboardImageDataTransfer.IsOwnedImage(data),
            captureRevision);
        try
        {
            diagnostics?.Advance(ManualCaptureStage.ImageRead);
            var imageTransfer = new ClipboardImageTransfer(imageSource, new ClipboardImageConverter(null));
            // The PNG is read before the text so that its bytes can feed imageAvailable and the
            // final choice.
            var imagePng = await imageTransfer.ReadPngAsync();
            diagnostics?.ObserveImage(imageTransfer.LastFailure);
            LocalClipboardCaptureResult? text = null;
            diagnostics?.Advance(ManualCaptureStage.TextPrepare);
            try
            {
                // Any one of these is enough: non-empty PNG bytes, a native report of an image, or
                // any format identifier that looks like an image.
                var imageAvailable = imagePng is { Length: > 0 }
                    || (mac?.HasImage ?? false)
                    || data.Formats.Any(f => ClipboardImageTransfer.IsLikelyImageFormat(f.Identifier));
                if (mac is not null)
                {
                    var plain = mac.PlainText;
                    if (!string.IsNullOrEmpty(plain) && !ClipboardSharingPolicy.IsBareUri(plain))
                    {
                        // The final flag is true when the HTML was derived, or when there is no
                        // image, no external payload and no secondary file or URL payload.
                        var rich = await LocalClipboardCapture.PrepareAsync(
                            plain,
                            () => Task.FromResult<string?>(mac.Html),
                            isCurrent,
                            mac.HtmlDerived || (!imageAvailable && !mac.HasExternalPayload
                                && !HasSecondaryClipboardPayload(data.Items[0])));
                        text = LogRichDiscard(rich);
                    }
                    else if (mac.HtmlInvalid)
                        throw new ClipboardBundleFormatException(
                            "Ambiguous native clipboard representation cannot fall back to text.");
                    else if (mac.Html is not null
                        && (!imageAvailable || !ClipboardHtmlSanitizer.HasNoVisibleText(mac.Html)))
                    {
                        // Plain text may be null in this branch, so an empty string is
                        // substituted.
                        var bundle = CreateRichOrPlain(plain ?? string.Empty, mac.Html, mac.HtmlDerived);
                        if (bundle is not null)
                            text = new LocalClipboardCaptureResult(bundle);
                    }
                    else if (!string.IsNullOrEmpty(plain))
                        text = new LocalClipboardCaptureResult(
                            ClipboardBundle.Create(plain, html: null));
                }
                else
                    text = await CaptureLocalTextItemAsync(
                        data,
                        imageAvailable,
                        CurrentClipboardPlatform(),
                        isCurrent);
                diagnostics?.Advance(ManualCaptureStage.NativeRevision);
                // Own publications re-check the publication revision; macOS foreign captures
                // compare the bridge revision with the snapshot's revision; other platforms pass
                // that part. Independently, a known capture revision must still match, so 41 at
                // the start and 42 now cancels the capture.
                var revisionCurrent = (ownPublication
                        ? publicationRevision == await ClipboardRevision.ReadAsync()
                        : mac is null || await MacPasteboardTextBridge.TryReadRevisionAsync() == mac.Revision)
                    && (!captureRevision.HasValue
                        || captureRevision == await ClipboardRevision.ReadAsync());
                diagnostics?.Advance(
                    revisionCurrent ? ManualCaptureStage.NativeRevision : ManualCaptureStage.TextOrImage);
                if (!revisionCurrent || !isCurrent())
                    throw new OperationCanceledException("Clipboard changed during capture.");
                diagnostics?.Advance(ManualCaptureStage.BundleSelect);
                // Presence of an image is insufficient because Avalonia enumerates TIFF
                // as an alias that often contains empty bytes. The selector requires
                // non-empty representable PNG bytes before discarding text.
                var snapshotChoice = ClipboardSharingPolicy.ChooseSnapshot(
                    imagePng is { Length: > 0 }
                        || imageTransfer.LastFailure == ClipboardImageReadFailure.TooLarge,
                    text is not null,
                    text?.Bundle.IsRich ?? false,
                    ClipboardSharingPolicy.IsBareUri(text?.Bundle.PlainText));
                // The captured text is moved out of the local before returning, so the finally
                // block does not dispose the bundle handed to the caller.
                if (snapshotChoice is ClipboardSnapshotChoice.Text or ClipboardSnapshotChoice.RichText)
                {
                    var captured = text;
                    text = null;
                    return captured;
                }
                // TooLarge was counted as an image above, so an oversized image selects this
                // branch and throws with the 8388608-byte limit instead of falling back to text.
                if (snapshotChoice == ClipboardSnapshotChoice.Image)
                {
                    text?.Bundle.Dispose();
                    text = null;
                    if (imageTransfer.LastFailure == ClipboardImageReadFailure.TooLarge)
                        throw new ClipboardBundleTooLargeException(
                            "Clipboard image exceeds the 8388608 byte limit.",
                            8388608L,
                            0L);
                    return new LocalClipboardCaptureResult(
                        ClipboardBundle.CreateImage(imagePng!));
                }
                // Any other choice shares nothing; the finally block disposes whatever text was
                // prepared.
                return null;
            }
            finally { text?.Bundle.Dispose(); }
        }
        finally { imageSource.Dispose(); nativeImageSource.Dispose(); }
    }

    /// <summary>
    /// Text path for non-native data: usable plain text goes through rich preparation, otherwise
    /// HTML alone is considered.
    /// </summary>
    internal static async Task<LocalClipboardCaptureResult?> CaptureLocalTextItemAsync(
        IAsyncDataTransfer data,
        bool imageAvailable,
        ClipboardNativePlatform platform,
        Func<bool> isCurrent)
    {
        if (data.Items.Count != 1)
            throw new ClipboardBundleFormatException("Clipboard contains multiple items.");
        var item = data.Items[0];
        var plain = await item.TryGetTextAsync();
        if (!isCurrent()) throw new OperationCanceledException();
        if (!string.IsNullOrEmpty(plain) && !ClipboardSharingPolicy.IsBareUri(plain))
        {
            // Native HTML is supplied as a delegate rather than read up front, and the plain text
            // is already known at this point.
            var rich = await LocalClipboardCapture.PrepareAsync(
                plain,
                () => ReadNativeHtmlAsync(data, platform, true),
                isCurrent,
                IsHtmlDerivedFromRtf(data, platform)
                    || (!imageAvailable && !HasSecondaryClipboardPayload(item)));
            return LogRichDiscard(rich);
        }
        var html = await ReadNativeHtmlAsync(data, platform, true);
        if (!isCurrent()) throw new OperationCanceledException();
        // HTML without visible text beside an image, with empty or bare-URI plain text, gives null
        // so the text does not take the place of the image.
        if (html is not null && imageAvailable
            && (string.IsNullOrEmpty(plain) || ClipboardSharingPolicy.IsBareUri(plain))
            && ClipboardHtmlSanitizer.HasNoVisibleText(html))
            return null;
        if (string.IsNullOrEmpty(plain) && html is null) return null;
        var bundle = CreateRichOrPlain(plain ?? string.Empty, html, IsHtmlDerivedFromRtf(data, platform));
        return bundle is null ? null : new LocalClipboardCaptureResult(bundle);
    }

    /// <summary>
    /// A format exception is rethrown unless the HTML was derived from RTF. In that case a
    /// breadcrumb is logged and a plain-only bundle is returned, or null when the plain text is
    /// empty.
    /// </summary>
    private static ClipboardBundle? CreateRichOrPlain(
        string plain,
        string? html,
        bool htmlDerived)
    {
        try { return ClipboardBundle.Create(plain, html); }
        catch (ClipboardBundleFormatException) when (htmlDerived)
        {
            Telemetry.AddBreadcrumb(
                "RTF-derived clipboard HTML refused; captured plain or nothing",
                "launcher-clipboard",
                Sentry.BreadcrumbLevel.Info);
            return plain.Length > 0 ? ClipboardBundle.Create(plain, html: null) : null;
        }
    }

    /// <summary>
    /// True when the item also carries a file or a URL in any of the listed platform format
    /// identifiers.
    /// </summary>
    private static bool HasSecondaryClipboardPayload(IAsyncDataTransferItem item)
        => item.Formats.Any(format =>
            format == DataFormat.File
            || format.Identifier is "FileNames" or "text/uri-list" or "public.file-url"
                or "public.url" or "UniformResourceLocator" or "UniformResourceLocatorW");

    /// <summary>
    /// Ownership marker formats are ignored when deciding what was advertised. A plain-text format
    /// that is listed but cannot be read throws rather than silently yielding no text.
    /// </summary>
    private static async Task<ClipboardBundle?> TryCaptureTextBundleAsync(
        IClipboard clipboard, IAsyncDataTransfer data, bool imageAvailable, bool plainOnly, bool useNativeText)
    {
        if (IsolatedClipboardBackend.IsEnabled)
        {
            var isolated = await ReadLocalSnapshotTextAsync(clipboard);
            return string.IsNullOrEmpty(isolated)
                ? null
                : ClipboardBundle.Create(isolated, html: null);
        }
        var dataFormats = data.Formats.Select(format => format.Identifier)
            .Where(format => !ClipboardImageDataTransfer.IsOwnershipMarkerFormat(format))
            .ToArray();
        var hasPlainTextFormat = dataFormats.Any(IsPlainTextFormat);
        string? plainText;
        if (OperatingSystem.IsMacOS() && useNativeText)
        {
            var pasteboardRead = await MacPasteboardTextBridge.TryReadTextAsync();
            var avaloniaPlainText = await data.TryGetTextAsync();
            // A successful native read that returns null text still falls back to the Avalonia
            // text.
            plainText = pasteboardRead.Succeeded
                ? pasteboardRead.Text ?? avaloniaPlainText
                : avaloniaPlainText;
            if (plainOnly && !pasteboardRead.Succeeded && avaloniaPlainText is null)
                throw new InvalidOperationException("Native clipboard text could not be read.");
            if (plainText is null && hasPlainTextFormat)
                throw new InvalidOperationException("Plain-text clipboard data was advertised but could not be read.");
        }
        else
        {
            plainText = await data.TryGetTextAsync();
            if (plainText is null && hasPlainTextFormat)
                throw new InvalidOperationException("Plain-text clipboard data was advertised but could not be read.");
        }
        // With plainOnly set, HTML is never read.
        var html = plainOnly ? null : await ReadNativeHtmlAsync(data, CurrentClipboardPlatform(), true);
        // Throws when nothing is readable, no image exists and formats were listed, provided there
        // are no items, or plainOnly is set and a native HTML format was present.
        if (plainText is null && html is null && !imageAvailable
            && dataFormats.Length > 0
            && (data.Items.Count == 0 || (plainOnly && HasNativeHtmlFormat(dataFormats, CurrentClipboardPlatform()))))
        {
            throw new InvalidOperationException(
                "Clipboard formats were advertised but could not be read.");
        }
        // Invisible rich data beside an image is not shared, while empty HTML beside
        // real text keeps the text path.
        if (html is not null && imageAvailable
            && (string.IsNullOrEmpty(plainText) || ClipboardSharingPolicy.IsBareUri(plainText))
            && ClipboardHtmlSanitizer.HasNoVisibleText(html))
            return null;
        if (string.IsNullOrEmpty(plainText) && html is null) return null;
        return CreateRichOrPlain(
            plainText ?? string.Empty,
            html,
            IsHtmlDerivedFromRtf(data, CurrentClipboardPlatform()));
    }

    /// <summary>
    /// The platform's rich format and Windows CF_HTML match exactly, while alternates ignore case;
    /// for example, "TEXT/HTML" matches on Windows.
    /// </summary>
    internal static bool HasNativeHtmlFormat(
        IReadOnlyList<string> dataFormats,
        ClipboardNativePlatform platform)
    {
        var richFormat = RichTextFormat(platform);
        var alternates = AlternateRichFormats(platform);
        return dataFormats.Any(format =>
            string.Equals(format, richFormat, StringComparison.Ordinal)
            || (platform == ClipboardNativePlatform.Windows
                && string.Equals(format, "CF_HTML", StringComparison.Ordinal))
            || alternates.Contains(format, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An unrecognized platform gets an empty list.
    /// </summary>
    internal static string[] RtfFormatsFor(ClipboardNativePlatform platform) => platform switch
    {
        ClipboardNativePlatform.Windows => WindowsRtfFormats,
        ClipboardNativePlatform.MacOs => MacRtfFormats,
        ClipboardNativePlatform.Linux => LinuxRtfFormats,
        _ => Array.Empty<string>()
    };

    /// <summary>
    /// Each platform's list ends with or includes its RTF formats; macOS also adds RTFD and web
    /// archive types, and an unrecognized platform gets none.
    /// </summary>
    private static string[] AlternateRichFormats(ClipboardNativePlatform platform) => platform switch
    {
        ClipboardNativePlatform.Windows =>
        [
            "text/html",
            "public.html",
            .. WindowsRtfFormats
        ],
        ClipboardNativePlatform.MacOs =>
        [
            "Apple HTML pasteboard type",
            "text/html",
            .. MacRtfFormats,
            "com.apple.flat-rtfd",
            "NeXT RTFD pasteboard type",
            "com.apple.webarchive",
            "Apple Web Archive pasteboard type"
        ],
        ClipboardNativePlatform.Linux =>
        [
            "application/xhtml+xml",
            "public.html",
            .. LinuxRtfFormats
        ],
        _ => Array.Empty<string>()
    };
}
