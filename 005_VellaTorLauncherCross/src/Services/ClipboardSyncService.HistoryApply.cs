/*
 * Fetches one clipboard history event from the sync server and either hands it to a preview
 * callback or writes it to the local clipboard, then verifies and acknowledges the write. A single
 * core method runs a fixed pipeline: take the sync flag shared with other sync work, resolve the
 * account session and device, check the account principal, download and if needed decrypt the
 * event, then choose rich text, PNG image or plain text handling. Each successful write stores the
 * resulting hash in both _lastLocalClipboardHash and _lastAppliedRemoteHash and reports back to
 * the server with the current session generation. Most failures come back as result values with
 * short string codes, while cancellation surfaces as an exception.
 */
using System;
using System.Buffers;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// A non-null previewReader selects preview mode: no clipboard is resolved, the body is
    /// streamed after the headers arrive, and a 30-second cap applies. Otherwise the event is
    /// applied to the clipboard returned by _clipboardResolver. Returns Success,
    /// PlainTextFallbackSuccess when only plain text landed where rich format was wanted, or a
    /// Failure code.
    /// </summary>
    private async Task<ClipboardHistoryActionResult> ApplyClipboardHistoryCoreAsync(
        long eventId,
        CancellationToken cancellationToken,
        Func<ClipboardEventPayload, Task>? previewReader,
        CancellationToken? completionCancellationToken)
    {
        // Zero or negative ids fail before any network or lock work is done.
        if (eventId <= 0)
        {
            return ClipboardHistoryActionResult.Failure("invalid_event");
        }

        // Preview never touches the clipboard, so the resolver is only called when applying.
        var clipboard = previewReader is not null ? null : _clipboardResolver();
        if (previewReader is null && clipboard is null)
        {
            return ClipboardHistoryActionResult.Failure("clipboard_unavailable");
        }

        // Linking to the account lifecycle token makes a sign-out or account switch abort the
        // whole operation, not just the caller's token.
        using var activationCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _auth.CaptureAccountLifecycleToken());
        using var completionLifetime = CancellationTokenSource.CreateLinkedTokenSource(
            completionCancellationToken ?? cancellationToken,
            _auth.CaptureAccountLifecycleToken());
        if (previewReader is not null)
        {
            // Only preview gets a hard deadline here; applying relies on the caller's token and
            // the HTTP timeout below.
            activationCancellation.CancelAfter(TimeSpan.FromSeconds(30));
        }

        // From here on every await observes the linked token rather than the caller's token alone.
        cancellationToken = activationCancellation.Token;
        cancellationToken.ThrowIfCancellationRequested();

        var serverUrl = ServerUrl;
        using var httpClient = _httpClientFactoryForQa?.Invoke() ?? CreateClipboardHttpClient();
        httpClient.Timeout = TimeSpan.FromSeconds(30);
        // The acknowledgement calls below receive the client but not the token, so this
        // registration is what lets cancellation abort those requests too.
        using var cancellationRegistration = cancellationToken.Register(httpClient.CancelPendingRequests);

        // Waits in 50 ms steps until it can switch _syncInProgress from 0 to 1. The wait sits
        // outside the try, so a cancelled wait never clears a flag it did not take.
        while (Interlocked.CompareExchange(ref _syncInProgress, 1, 0) != 0)
        {
            await Task.Delay(50, cancellationToken);
        }

        try
        {
            using var activation = BeginClipboardOperation();
            await CurrentClipboardOperation.AdmitAsync();
            // Cancellation is checked again after the session lookup so that a lifecycle change
            // during the lookup stops the work before any request is sent.
            var session = await ResolveClipboardAccountSessionAsync(serverUrl);
            cancellationToken.ThrowIfCancellationRequested();
            if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
            {
                return ClipboardHistoryActionResult.Failure("authentication_required");
            }

            await SafeSetStatusAsync();
            // The resolved device id is cached in _effectiveDeviceId before the request headers
            // are applied.
            var deviceId = await ClipboardStorageAsync(() => ResolveEffectiveDeviceId());
            _effectiveDeviceId = deviceId;
            ApplyClipboardHeaders(httpClient, session.AccessToken);
            // This call runs before the principal check below, which reads _serverAccountUserId.
            await EnsureAccountUserIdAsync(httpClient, serverUrl);

            await SafeSetStatusAsync();
            // Any non-default decision from the policy blocks the fetch. The policy compares the
            // server's user id, the session owner and the configured user.
            if (ClipboardAccountPrincipalPolicy.Decide(
                    _serverAccountUserId,
                    session.OwnerUserId,
                    ConfiguredUserId) != default)
            {
                return ClipboardHistoryActionResult.Failure("account_identity_unavailable");
            }

            // Applying reads the whole body up front. Preview asks for headers only, so
            // ClipboardHistoryPreview.ReadPayloadAsync can consume the stream itself.
            using var response = await httpClient.GetAsync(
                $"{serverUrl}/clipboard/{eventId}",
                previewReader is null
                    ? HttpCompletionOption.ResponseContentRead
                    : HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            await SafeSetStatusAsync();
            // Non-success statuses map to codes built from the status number, for example http_404
            // for a 404 response.
            if (!response.IsSuccessStatusCode)
            {
                return ClipboardHistoryActionResult.Failure(
                    $"http_{(int)response.StatusCode}");
            }

            var payload = previewReader is null
                ? await response.Content.ReadFromJsonAsync<ClipboardEventPayload>(cancellationToken)
                : await ClipboardHistoryPreview.ReadPayloadAsync(
                        response.Content,
                        cancellationToken);
            await SafeSetStatusAsync();
            // A payload whose id differs from the requested one is treated as unavailable rather
            // than applied.
            if (payload is null || payload.Id != eventId)
            {
                return ClipboardHistoryActionResult.Failure("event_unavailable");
            }

            // The flag is captured before payload is replaced by its decrypted form, because the
            // rich branch below applies only to events that arrived encrypted.
            var encrypted = payload.Encrypted;
            if (encrypted)
            {
                var encryptedPayload = payload;
                var (openResult, decrypted) = await ClipboardStorageAsync(() => TryOpenEncryptedPayload(encryptedPayload));
                // Every open result other than Opened fails as content_locked, without
                // distinguishing the reason.
                if (openResult != EncryptedOpenResult.Opened)
                {
                    return ClipboardHistoryActionResult.Failure(
                        "content_locked");
                }
                payload = decrypted;
            }
            await SafeSetStatusAsync();

            // The decrypted payload goes to the callback, and the method returns without writing
            // the clipboard, storing hashes or notifying the server.
            if (previewReader is not null)
            {
                previewReader(payload);
                await SafeSetStatusAsync();
                return ClipboardHistoryActionResult.Success;
            }

            // Outside preview mode the earlier check already returned when no clipboard was
            // resolved. This check narrows the nullable local for the writes below.
            if (clipboard is null)
            {
                return ClipboardHistoryActionResult.Failure("clipboard_unavailable");
            }

            ClipboardRichContentBundle? historyRichBundle = null;
            // Rich handling needs an encrypted event, a non-blank decrypted rich bundle, the text
            // content type, and a bundle that decodes as matching payload.Text. If any of these
            // fails, control falls through to the image or plain text paths.
            if (encrypted &&
                !string.IsNullOrWhiteSpace(payload.DecryptedRichBundleBase64) &&
                string.Equals(payload.ContentType, ContentTypeText, StringComparison.Ordinal) &&
                TryDecodeMatchingRichExtension(
                    payload.DecryptedRichBundleBase64,
                    payload.Text,
                    out historyRichBundle) &&
                historyRichBundle is not null)
            {
                try
                {
                    var historyPlainText = payload.Text;
                    // The clipboard is sampled before the rich write so that the fallback check
                    // can tell the old value apart from a partial write.
                    var localBeforeRich = await TryReadLocalClipboardAsync(clipboard);
                    var expectedLocalAfterRich = historyRichBundle.BundleSha256;
                    // Success requires both the rich write and a read-back verification of the
                    // bundle. If either fails, control continues to the plain text fallback.
                    if (await TryApplyRemoteClipboardAsync(
                            OperationApplyRemoteClipboard,
                            () => ApplyRichContentExtensionAsync(
                                clipboard,
                                historyPlainText,
                                historyRichBundle)) &&
                        await GuardClipboardOperationAsync(() =>
                            VerifyAppliedRichClipboardAsync(clipboard, historyRichBundle)))
                    {
                        await SafeSetStatusAsync();
                        // Both hashes get the bundle hash, which is what the clipboard now holds.
                        // The acknowledgement carries the session generation, read atomically.
                        _lastLocalClipboardHash = expectedLocalAfterRich;
                        _lastAppliedRemoteHash = expectedLocalAfterRich;
                        var appliedRich = await TryNotifyAppliedAsync(
                            httpClient,
                            serverUrl,
                            eventId,
                            payload.ContentType ?? ContentTypeText,
                            Interlocked.Read(ref _clipboardSessionGeneration));
                        return appliedRich
                            ? ClipboardHistoryActionResult.Success
                            : ClipboardHistoryActionResult.Failure(
                                "applied_ack_failed");
                    }

                    await SafeSetStatusAsync();
                    // mixedClearStatus is true when the clipboard cannot be read, or when
                    // IsUnexpectedPlainFallbackClipboardValue flags its value against the
                    // pre-write sample and the bundle's plain text. Plain text is written again
                    // only in that case, and the flag clears if that write succeeds.
                    var localAfterRich = await TryReadLocalPlainFallbackClipboardAsync(clipboard);
                    var mixedClearStatus =
                        localAfterRich is null ||
                        IsUnexpectedPlainFallbackClipboardValue(
                            localAfterRich,
                            localBeforeRich,
                            historyRichBundle.PlainText);
                    if (mixedClearStatus &&
                        await TryApplyRemoteClipboardAsync(
                            OperationApplyRemoteClipboard,
                            () => clipboard.SetTextAsync(historyPlainText)))
                    {
                        mixedClearStatus = false;
                    }

                    // Even without a rewrite, the read-back text must equal the history text
                    // exactly. A rich write that already left the right plain text in place
                    // therefore still passes.
                    if (mixedClearStatus ||
                        !string.Equals(
                            await GuardClipboardOperationAsync(() => ReadAppliedTextAsync(clipboard)),
                            historyPlainText,
                            StringComparison.Ordinal))
                    {
                        return ClipboardHistoryActionResult.Failure(
                            "verification_failed");
                    }

                    await SafeSetStatusAsync();
                    // Fallback success records the plain text hash instead of the bundle hash,
                    // tags the acknowledgement with "plain" and returns PlainTextFallbackSuccess.
                    var plainFallbackHash = LauncherHelpers.ComputeHash(historyPlainText);
                    _lastLocalClipboardHash = plainFallbackHash;
                    _lastAppliedRemoteHash = plainFallbackHash;
                    var appliedPlainFallback = await TryNotifyAppliedAsync(
                        httpClient,
                        serverUrl,
                        eventId,
                        payload.ContentType ?? ContentTypeText,
                        Interlocked.Read(ref _clipboardSessionGeneration),
                        "plain");
                    return appliedPlainFallback
                        ? ClipboardHistoryActionResult.PlainTextFallbackSuccess
                        : ClipboardHistoryActionResult.Failure(
                            "applied_ack_failed");
                }
                finally
                {
                    // The decoded bundle is disposed on every exit from the rich branch, including
                    // early returns and exceptions.
                    historyRichBundle?.Dispose();
                }
            }

            if (string.Equals(payload.ContentType, ContentTypeImagePng, StringComparison.Ordinal))
            {
                // A blank or undecodable PNG payload fails as verification_failed, not
                // content_unavailable.
                if (string.IsNullOrWhiteSpace(payload.PayloadBase64) ||
                    !TryDecodeImagePayload(
                        payload.PayloadBase64,
                        out var historyImage,
                        out var historyImageHash))
                {
                    return ClipboardHistoryActionResult.Failure(
                        "verification_failed");
                }

                // The publication holds the decoded image for the write and is disposed when the
                // image branch returns.
                using var historyImagePublication = new ClipboardImagePublication(
                    historyImage,
                    historyImageHash);
                // Read-back is checked against the hash produced by decoding. The stored hash
                // fields, however, both hold ComputeHash of payload.PayloadBase64.
                if (await TryApplyRemoteClipboardAsync(
                        OperationApplyRemoteClipboard,
                        () => ApplyImageClipboardAsync(clipboard, historyImagePublication)) &&
                    await VerifyAppliedClipboardImageAsync(clipboard, historyImageHash))
                {
                    await SafeSetStatusAsync();
                    _lastLocalClipboardHash = LauncherHelpers.ComputeHash(
                        payload.PayloadBase64);
                    _lastAppliedRemoteHash = _lastLocalClipboardHash;
                    var appliedImage = await TryNotifyAppliedAsync(
                        httpClient,
                        serverUrl,
                        eventId,
                        payload.ContentType ?? ContentTypeText,
                        Interlocked.Read(ref _clipboardSessionGeneration));
                    return appliedImage
                        ? ClipboardHistoryActionResult.Success
                        : ClipboardHistoryActionResult.Failure(
                            "applied_ack_failed");
                }

                return ClipboardHistoryActionResult.Failure(
                    "verification_failed");
            }

            // Every content type other than PNG lands here, as do text events that did not qualify
            // for rich handling. Blank text and a failed write both report content_unavailable.
            if (string.IsNullOrWhiteSpace(payload.Text) ||
                !await TryApplyRemoteClipboardAsync(
                    OperationApplyRemoteClipboard,
                    () => clipboard.SetTextAsync(payload.Text)))
            {
                return ClipboardHistoryActionResult.Failure(
                    "content_unavailable");
            }

            var localAfter = await ReadAppliedTextAsync(clipboard);
            await SafeSetStatusAsync();
            // The comparison is ordinal, so any character difference in what the clipboard returns
            // fails verification.
            if (!string.Equals(localAfter, payload.Text, StringComparison.Ordinal))
            {
                return ClipboardHistoryActionResult.Failure(
                    "verification_failed");
            }

            _lastLocalClipboardHash = LauncherHelpers.ComputeHash(payload.Text);
            _lastAppliedRemoteHash = _lastLocalClipboardHash;
            // When the event expected rich format but only text was written, the acknowledgement
            // is tagged "plain" and the result is PlainTextFallbackSuccess. A failed
            // acknowledgement turns an applied clipboard into applied_ack_failed.
            var appliedPlugin = await TryNotifyAppliedAsync(
                httpClient,
                serverUrl,
                eventId,
                payload.ContentType ?? ContentTypeText,
                Interlocked.Read(ref _clipboardSessionGeneration),
                payload.RichFormatExpected ? "plain" : null);
            if (!appliedPlugin)
            {
                return ClipboardHistoryActionResult.Failure(
                    "applied_ack_failed");
            }

            return payload.RichFormatExpected
                ? ClipboardHistoryActionResult.PlainTextFallbackSuccess
                : ClipboardHistoryActionResult.Success;
        }
        finally
        {
            // Releasing the flag in finally means every return or exception after it was taken
            // frees it for the next sync.
            Interlocked.Exchange(ref _syncInProgress, 0);
        }
    }
}
