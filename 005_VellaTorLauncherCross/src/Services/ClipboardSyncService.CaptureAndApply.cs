/*
 * Decides whether clipboard content came from the local user or was written back by the app, and
 * builds hashed local snapshots of text, rich text or image content. It also applies remote
 * clipboard events under a persisted apply proof. Pure classifiers turn raw reads (formats, text,
 * marker values) into success and value pairs, and the snapshot builders and comparison helpers
 * sit on top of them. The apply path loads or starts a proof for each event, writes natively only
 * after the proof is saved, then verifies by readback and stores the observed outcome. After every
 * await it rechecks that the clipboard operation and automatic run generation are still current,
 * and gives up with Waiting when they are not.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// Resolves one origin for the whole transfer: the top-level marker advertisement and every
    /// item must agree. A single disagreement yields Unknown. For example, with two items where the
    /// first carries "remote" and the second has no marker, the origin goes AppWritten then
    /// LocalOrUnknown, and the mismatch returns Unknown.
    /// </summary>
    internal static async Task<ClipboardOrigin> ReadCapturedOriginAsync(Avalonia.Input.IAsyncDataTransfer data)
    {
        // Without a dependable native marker format, the absence of a marker proves nothing, so
        // the origin cannot be classified.
        if (!ClipboardRemoteOriginData.HasReliableNativeFormat)
        {
            return ClipboardOrigin.Unknown;
        }

        try
        {
            var advertised = data.Formats.Any(format =>
                format.Identifier == ClipboardRemoteOriginData.MarkerFormat.Identifier);
            ClipboardOrigin? origin = null;
            foreach (var item in data.Items)
            {
                var itemAdvertised = item.Formats.FirstOrDefault(format =>
                    format.Identifier == ClipboardRemoteOriginData.MarkerFormat.Identifier) is not null;
                // An item advertising the marker while the transfer as a whole does not is treated
                // as inconsistent data rather than trusted.
                if (!advertised && itemAdvertised)
                {
                    return ClipboardOrigin.Unknown;
                }
                // The raw value is read only when the item advertises the marker. Otherwise null
                // is passed, which the classifier accepts as a successful unmarked read.
                object? markerValue = itemAdvertised
                    ? await item.TryGetRawAsync(ClipboardRemoteOriginData.MarkerFormat)
                    : null;
                var marker = ClassifyRemoteOriginMarkerRead(
                    itemAdvertised,
                    valueReadSucceeded: true,
                    markerValue as string);
                var next = !marker.Succeeded ?
                    ClipboardOrigin.Unknown :
                    marker.IsMarked ? ClipboardOrigin.AppWritten : ClipboardOrigin.LocalOrUnknown;
                // Items must all map to the same origin; the first disagreement ends the scan with
                // Unknown.
                if (origin is ClipboardOrigin existing && existing != next)
                {
                    return ClipboardOrigin.Unknown;
                }
                origin = next;
            }
            // A top-level marker that no item confirmed as "remote" is not enough to call the
            // content app-written.
            if (advertised && origin != ClipboardOrigin.AppWritten)
            {
                return ClipboardOrigin.Unknown;
            }
            // No items at all gives LocalOrUnknown when nothing was advertised, and Unknown when a
            // marker was advertised but no item backed it.
            return origin ?? (advertised ? ClipboardOrigin.Unknown : ClipboardOrigin.LocalOrUnknown);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return ClipboardOrigin.Unknown;
        }
    }

    /// <summary>
    /// A capture counts as current only if it is a local, unmarked snapshot with a witness, and
    /// neither the app's own write revision nor the clipboard's revision has moved since capture.
    /// With the isolated backend, the stored text and the borrowed in-process object must also
    /// still match.
    /// </summary>
    private async Task<bool> IsCaptureCurrentAsync(
        Avalonia.Input.Platform.IClipboard clipboard,
        LocalClipboardSnapshot snapshot)
    {
        var witness = snapshot.Witness;
        if (witness is null ||
            snapshot.HasRemoteOriginMarker || snapshot.Origin != ClipboardOrigin.LocalOrUnknown)
        {
            return false;
        }

        // The in-process revision comparison runs first. A mismatch means the app itself wrote
        // after the capture, and the clipboard revision read is skipped.
        var stale = witness.OwnRevision != ClipboardWriteCoordinator.Revision;
        if (!stale)
        {
            var revision =
                await GuardClipboardOperationAsync(ReadClipboardRevisionAsync);
            stale = revision != witness.Revision;
        }
        if (stale)
        {
            return false;
        }

        if (IsolatedClipboardBackend.IsEnabled)
        {
            // Reference equality, not value equality, is required: the exact object borrowed at
            // capture time must still be the in-process clipboard data.
            return IsolatedClipboardBackend.TryGetText() == witness.IsolatedText &&
                ReferenceEquals(
                    await clipboard.TryGetInProcessDataAsync(),
                    witness.BorrowedData);
        }

        return true;
    }

    private Task<LocalClipboardSnapshot?> TryReadLocalPlainFallbackClipboardAsync(
        Avalonia.Input.Platform.IClipboard clipboard)
    {
        return ReadCoherentLocalClipboardAsync(clipboard, true);
    }

    /// <summary>
    /// Reads the image first, then the text, and returns null as soon as either read fails. A
    /// failed read is therefore never confused with an empty clipboard. The text read is not
    /// attempted when the image read fails.
    /// </summary>
    internal static async Task<LocalClipboardSnapshot?> ReadPlainFallbackSnapshotAsync(
        Func<Task<ClipboardSnapshotValueRead>> readImageAsync,
        Func<Task<ClipboardSnapshotValueRead>> readTextAsync)
    {
        ArgumentNullException.ThrowIfNull(readImageAsync);
        ArgumentNullException.ThrowIfNull(readTextAsync);

        var imageRead = await readImageAsync();
        if (!imageRead.Succeeded)
        {
            return null;
        }

        var textRead = await readTextAsync();
        if (!textRead.Succeeded)
        {
            return null;
        }

        // Snapshots built here are always marked as not carrying the remote-origin marker.
        return CreatePlainFallbackLocalSnapshot(
            textRead.Value,
            imageRead.Value,
            hasRemoteOriginMarker: false);
    }

    /// <summary>
    /// Produces the text half of a plain fallback read. The isolated backend answers directly, with
    /// success meaning it returned a string. Otherwise the format list is read first so a null text
    /// can later be judged against what the clipboard advertises.
    /// </summary>
    private static async Task<ClipboardSnapshotValueRead> TryReadPlainFallbackTextAsync(Avalonia.Input.Platform.IClipboard clipboard)
    {
        if (IsolatedClipboardBackend.IsEnabled)
        {
            var isolatedText = IsolatedClipboardBackend.TryGetText();
            return new ClipboardSnapshotValueRead(isolatedText is not null, isolatedText);
        }

        var clipboardFormats = (await ClipboardReadScope.ReadFormatsAsync(clipboard))
            .Select(format => format.Identifier)
            .ToArray();
        // On macOS, both the pasteboard bridge and the Avalonia text are read, and the classifier
        // decides which one wins.
        if (OperatingSystem.IsMacOS())
        {
            var pasteboardText = await MacPasteboardTextBridge.TryReadTextAsync();
            var avaloniaText = await ClipboardReadScope.ReadTextAsync(clipboard);
            return ClassifyMacPlainFallbackTextRead(
                pasteboardText.Succeeded,
                pasteboardText.Text,
                avaloniaText,
                clipboardFormats);
        }

        var text = await ClipboardReadScope.ReadTextAsync(clipboard);
        return ClassifyPlainFallbackTextRead(
            clipboardFormats,
            text);
    }

    /// <summary>
    /// A null text still counts as a successful read when the clipboard advertises neither plain
    /// text nor any rich format (ignoring ownership markers and likely image formats). For example,
    /// formats holding only an image format give success with null text, meaning there is no text.
    /// Formats including a plain-text format with null text give failure, because text existed but
    /// could not be read.
    /// </summary>
    internal static ClipboardSnapshotValueRead ClassifyPlainFallbackTextRead(
        IReadOnlyCollection<string> clipboardFormats,
        string? text)
    {
        ArgumentNullException.ThrowIfNull(clipboardFormats);

        if (text is not null)
        {
            return new ClipboardSnapshotValueRead(true, text);
        }

        var hasRichFormat = clipboardFormats.Any(format =>
            !ClipboardImageDataTransfer.IsOwnershipMarkerFormat(format) &&
            !IsPlainTextFormat(format) &&
            !ClipboardImageTransfer.IsLikelyImageFormat(format));

        var hasPlainTextFormat = clipboardFormats.Any(IsPlainTextFormat);
        return new ClipboardSnapshotValueRead(
            !hasRichFormat && !hasPlainTextFormat,
            null);
    }

    internal static ClipboardSnapshotValueRead ClassifyMacPlainFallbackTextRead(
        bool pasteboardReadSucceeded,
        string? pasteboardText,
        string? avaloniaText,
        IReadOnlyCollection<string> clipboardFormats)
    {
        ArgumentNullException.ThrowIfNull(clipboardFormats);

        // Pasteboard text is preferred when its read succeeded, with Avalonia's text as the
        // fallback. After a failed pasteboard read only Avalonia's text is used: "a" from Avalonia
        // still succeeds, while null fails outright.
        var plainText = pasteboardReadSucceeded ? pasteboardText ?? avaloniaText : avaloniaText;
        if (plainText is not null)
        {
            return new ClipboardSnapshotValueRead(true, plainText);
        }

        // The format-based judgment of a null text applies only when the pasteboard read
        // succeeded. A failed pasteboard read with no Avalonia text is always reported as a
        // failure.
        return pasteboardReadSucceeded
            ? ClassifyPlainFallbackTextRead(clipboardFormats, plainText)
            : new ClipboardSnapshotValueRead(false, null);
    }

    /// <summary>
    /// Null text yields no snapshot. Otherwise the same string serves as the text, the payload and
    /// the plain text, and the hash is computed over it.
    /// </summary>
    internal static LocalClipboardSnapshot? CreatePlainTextLocalSnapshot(
        string? text)
    {
        if (text is null)
        {
            return null;
        }

        return new LocalClipboardSnapshot(
            ContentTypeText,
            text,
            null,
            text,
            Helpers.LauncherHelpers.ComputeHash(text),
            HasRemoteOriginMarker: false,
            PlainText: text,
            IsRich: false);
    }

    /// <summary>
    /// Wraps non-null text in a bundle so the shared snapshot policy can decide between text and
    /// image. The bundle is disposed by the using declaration once the snapshot has been built and
    /// the method returns.
    /// </summary>
    internal static LocalClipboardSnapshot? CreatePlainFallbackLocalSnapshot(
        string? text,
        string? imageBase64,
        bool hasRemoteOriginMarker = false)
    {
        if (text is null)
        {
            return CreateLocalSnapshot(null, imageBase64, hasRemoteOriginMarker);
        }

        using var textBundle = VellaTor.Core.Clipboard.ClipboardBundle.Create(text);
        return CreateLocalSnapshot(textBundle, imageBase64, hasRemoteOriginMarker);
    }

    /// <summary>
    /// When the marker is not advertised, the read succeeds only if no value came back, and it is
    /// never marked. When it is advertised, a failed value read fails. A value of exactly "remote"
    /// (ordinal, case-sensitive) is a successful marked read; any other value, including null,
    /// counts as failed.
    /// </summary>
    internal static ClipboardRemoteOriginMarkerRead ClassifyRemoteOriginMarkerRead(
        bool markerFormatAdvertised,
        bool valueReadSucceeded,
        string? markerValue)
    {
        if (!markerFormatAdvertised)
        {
            return new ClipboardRemoteOriginMarkerRead(markerValue is null, false);
        }
        if (!valueReadSucceeded)
        {
            return new ClipboardRemoteOriginMarkerRead(false, false);
        }
        return string.Equals(markerValue, "remote", StringComparison.Ordinal)
            ? new ClipboardRemoteOriginMarkerRead(true, true)
            : new ClipboardRemoteOriginMarkerRead(false, false);
    }

    /// <summary>
    /// Local publishing is suppressed both for marked content and for any marker read that could
    /// not be resolved.
    /// </summary>
    internal static bool ShouldSuppressLocalPublishForMarker(
        ClipboardRemoteOriginMarkerRead marker) =>
        !marker.Succeeded || marker.IsMarked;

    /// <summary>
    /// True only when a current snapshot exists and its plain text differs from both the baseline
    /// and the expected text. With baseline "a" and expected "b", a current value of "c" is
    /// unexpected, while "a" or "b" is not.
    /// </summary>
    internal static bool IsUnexpectedPlainClipboardValue(
        LocalClipboardSnapshot? current,
        string? baselinePlainText,
        string expectedPlainText)
    {
        return current is not null
            && !string.Equals(current.PlainText, baselinePlainText, StringComparison.Ordinal)
            && !string.Equals(current.PlainText, expectedPlainText, StringComparison.Ordinal);
    }

    /// <summary>
    /// A null current snapshot is never unexpected. Without a baseline, any image, or any plain
    /// text other than the expected text, is unexpected.
    /// </summary>
    internal static bool IsUnexpectedPlainFallbackClipboardValue(
        LocalClipboardSnapshot? current,
        LocalClipboardSnapshot? baseline,
        string expectedPlainText)
    {
        if (current is null)
        {
            return false;
        }

        if (baseline is null)
        {
            return current.ImageHash is not null ||
                   !string.Equals(current.PlainText, expectedPlainText, StringComparison.Ordinal);
        }

        // When the current snapshot carries neither plain text nor an image, only its overall hash
        // can be compared, so it is checked against the baseline hash.
        if (current.PlainText is null && current.ImageHash is null)
        {
            return !string.Equals(current.Hash, baseline.Hash, StringComparison.Ordinal);
        }

        return IsUnexpectedPlainClipboardValue(current, baseline.PlainText, expectedPlainText) ||
               IsUnexpectedFallbackImage(current, baseline, expectedPlainText);
    }

    /// <summary>
    /// Same decision as the snapshot-based check, but the baseline is an observation that stores
    /// hashes. The current plain text is hashed before it is compared with the baseline's plain
    /// hash.
    /// </summary>
    private static bool IsUnexpectedPlainFallbackObservation(
        LocalClipboardSnapshot? current,
        ClipboardObservation? baseline,
        string expectedPlainText)
    {
        if (current is null)
        {
            return false;
        }

        if (baseline is null)
        {
            return current.ImageHash is not null ||
                   current.PlainText != expectedPlainText;
        }

        var currentPlainHash = current.PlainText is null
            ? null
            : Helpers.LauncherHelpers.ComputeHash(current.PlainText);
        var currentMatchesExpectedPlain = current.PlainText == expectedPlainText;
        if (currentPlainHash is null && current.ImageHash is null)
        {
            return current.Hash != baseline.Hash;
        }

        // A change in plain text is tolerated only when the new text equals the expected text.
        if (currentPlainHash != baseline.PlainHash && !currentMatchesExpectedPlain)
        {
            return true;
        }

        // An image change is unexpected, except when the baseline had an image and the current
        // snapshot has none while holding the expected text. That is the result of writing the
        // expected plain text over an image.
        return current.ImageHash != baseline.ImageHash &&
               !(baseline.ImageHash is not null &&
                 current.ImageHash is null &&
                 currentMatchesExpectedPlain);
    }

    /// <summary>
    /// Applies the same image rule to two snapshots: equal image hashes (both null included) are
    /// fine. A changed image is tolerated only when an image was replaced by no image and the
    /// current text is the expected text.
    /// </summary>
    private static bool IsUnexpectedFallbackImage(
        LocalClipboardSnapshot current,
        LocalClipboardSnapshot? baseline,
        string expectedPlainText)
    {
        if (string.Equals(current.ImageHash, baseline?.ImageHash, StringComparison.Ordinal))
        {
            return false;
        }

        return baseline?.ImageHash is null ||
               current.ImageHash is not null ||
               !string.Equals(current.PlainText, expectedPlainText, StringComparison.Ordinal);
    }

    internal static LocalClipboardSnapshot? CreateLocalSnapshot(
        VellaTor.Core.Clipboard.ClipboardBundle? textBundle,
        string? localImageBase64,
        bool hasRemoteOriginMarker)
    {
        // Runs before anything is read from the bundle, so a cleared bundle fails with an
        // exception instead of producing a snapshot.
        textBundle?.ThrowIfCleared();
        // An empty image string is treated the same as no image, so it gets no image hash.
        var hasImage = !string.IsNullOrEmpty(localImageBase64);
        var imageHash = hasImage ? Helpers.LauncherHelpers.ComputeHash(localImageBase64!) : null;
        var choice = ClipboardSharingPolicy.ChooseSnapshot(
            hasImage,
            textBundle is not null,
            textBundle?.IsRich == true,
            ClipboardSharingPolicy.IsBareUri(textBundle?.PlainText));
        // The rich text payload is the encoded bundle, and its hash is the bundle's own SHA-256
        // rather than a hash of the payload. The image hash is still recorded so image changes
        // stay detectable.
        if (choice == ClipboardSnapshotChoice.RichText)
        {
            var richPayload = TargetedClipboardSendService.EncodeRichBundle(textBundle!);
            return new LocalClipboardSnapshot(
                ContentTypeText,
                richPayload,
                null,
                richPayload,
                textBundle!.BundleSha256,
                HasRemoteOriginMarker: hasRemoteOriginMarker,
                PlainText: textBundle.PlainText,
                IsRich: true,
                ImageHash: imageHash);
        }
        // Outside the rich case the snapshot holds either the image or the plain text. Missing
        // text becomes an empty payload, which is hashed like any other text, while the Text field
        // itself stays null.
        var useImage = choice == ClipboardSnapshotChoice.Image;
        var plainText = textBundle?.PlainText;
        var textOrEmpty = plainText ?? string.Empty;
        var payload = useImage ? localImageBase64! : textOrEmpty;

        return new LocalClipboardSnapshot(
            useImage ? ContentTypeImagePng : ContentTypeText,
            useImage ? null : plainText,
            useImage ? localImageBase64 : null,
            payload,
            useImage ? imageHash! : Helpers.LauncherHelpers.ComputeHash(payload),
            HasRemoteOriginMarker: hasRemoteOriginMarker,
            PlainText: plainText,
            IsRich: false,
            ImageHash: imageHash);
    }

    /// <summary>
    /// Returns false instead of throwing when the native write fails. The current-operation
    /// requirement is awaited before the failure is logged, throttled, and turned into a user hint
    /// for the operation.
    /// </summary>
    private async Task<bool> TryApplyRemoteClipboardAsync(
        string operation,
        Func<Task> applyAsync)
    {
        try
        {
            await GuardClipboardOperationAsync(applyAsync);
            return true;
        }
        catch (Exception ex)
        {
            await RequireCurrentClipboardOperationAsync();
            LogSyncErrorThrottled($"Clipboard remote apply skipped: {FormatExceptionForLog(ex)}");
            NotifyExceptionHint(ex, operation);
            return false;
        }
    }

    /// <summary>
    /// Applies a remote event at most once, guided by a proof persisted per scope, event, content
    /// type and hash. A saved proof decides between acknowledging, skipping or reverifying.
    /// Otherwise a Started proof is saved before the native write and replaced by the observed
    /// readback outcome afterwards.
    /// </summary>
    private async Task<ClipboardAutomaticApplyOutcome> ApplyRemoteClipboardWithProofAsync(
        Avalonia.Input.Platform.IClipboard clipboard,
        long eventId,
        string contentType,
        string contentHash,
        string? baselineLocalHash,
        Func<LocalClipboardSnapshot, bool> isNewerLocal,
        Func<Task> applyAsync,
        Func<Task<bool>> verifyAfterApplyAsync,
        Func<Task<bool>> verifyOnlyAsync,
        long automaticGeneration,
        Func<Task<LocalClipboardSnapshot?>>? readLocalClipboardAsync = null)
    {
        await RequireCurrentClipboardOperationAsync();
        if (!IsAutomaticRunCurrent(automaticGeneration))
        {
            return ClipboardAutomaticApplyOutcome.Waiting;
        }

        readLocalClipboardAsync ??= () => TryReadLocalClipboardAsync(clipboard);
        var scope = ClipboardApplyScope;
        // TryLoad reports separately whether storage could be read and whether a proof exists.
        // Unreadable storage skips the event rather than risking a second write.
        var (proofLoaded, proof) = await ClipboardStorageAsync(() =>
            (_applyProofStore.TryLoad(
                scope, eventId, contentType, contentHash, out var loadedProof), loadedProof));
        if (!proofLoaded)
        {
            _log("Clipboard: apply proof is unavailable; event will be skipped without another native write.");
            return ClipboardAutomaticApplyOutcome.Skipped("apply_unverified");
        }
        // When no proof exists under the current hashed scope, the older colon-joined scope is
        // checked. A proof found there, or a failed load, also skips the event as unverified.
        if (proof is null)
        {
            var legacyScope = LegacyClipboardApplyScope;
            var (legacyLoaded, legacyProof) = await ClipboardStorageAsync(() =>
                (_applyProofStore.TryLoad(
                    legacyScope, eventId, contentType, contentHash, out var loadedProof),
                 loadedProof));
            if (!legacyLoaded || legacyProof is not null)
            {
                return ClipboardAutomaticApplyOutcome.Skipped("apply_unverified");
            }
        }
        var now = DateTime.UtcNow;
        var recovery = ClipboardApplyRecovery.Decide(
            proof, scope, eventId, contentType, contentHash, now);
        if (recovery == ClipboardApplyRecoveryAction.AcknowledgeOnly)
        {
            return ClipboardAutomaticApplyOutcome.AcknowledgementOnly;
        }
        if (recovery == ClipboardApplyRecoveryAction.SkipLocalNewer)
        {
            return ClipboardAutomaticApplyOutcome.Skipped("local_newer_content");
        }
        if (recovery == ClipboardApplyRecoveryAction.SkipUnverified)
        {
            return ClipboardAutomaticApplyOutcome.Skipped("apply_unverified");
        }
        // An earlier apply whose outcome was not confirmed is only verified again and never
        // rewritten. The local clipboard is read only when the readback does not match, so the
        // recovery step can tell newer local content from a failed apply.
        if (recovery == ClipboardApplyRecoveryAction.ReverifyOnly)
        {
            var readbackMatches = await GuardClipboardOperationAsync(
                () => TryVerifyReadbackAsync(verifyOnlyAsync));
            await RequireCurrentClipboardOperationAsync();
            if (!IsAutomaticRunCurrent(automaticGeneration))
            {
                return ClipboardAutomaticApplyOutcome.Waiting;
            }
            var currentLocal = readbackMatches
                ? null
                : await GuardClipboardOperationAsync(readLocalClipboardAsync);
            await RequireCurrentClipboardOperationAsync();
            if (!IsAutomaticRunCurrent(automaticGeneration))
            {
                return ClipboardAutomaticApplyOutcome.Waiting;
            }
            var reverified = ClipboardApplyRecovery.ObserveReadback(
                proof!,
                readbackMatches,
                isNewerLocal(currentLocal!),
                now);
            return await ClipboardStorageAsync(() => SaveObservedApplyProof(reverified));
        }

        // A blank baseline hash gives no reference point for detecting newer local content, so the
        // event waits.
        if (string.IsNullOrWhiteSpace(baselineLocalHash))
        {
            return ClipboardAutomaticApplyOutcome.Waiting;
        }

        var latestLocal = await GuardClipboardOperationAsync(readLocalClipboardAsync);
        await RequireCurrentClipboardOperationAsync();
        if (!IsAutomaticRunCurrent(automaticGeneration))
        {
            return ClipboardAutomaticApplyOutcome.Waiting;
        }
        if (latestLocal is null)
        {
            return ClipboardAutomaticApplyOutcome.Waiting;
        }
        // Local content changed after the event's baseline wins. A terminal proof recording that
        // reason is saved, and if saving fails the skip still stands and is only logged.
        if (isNewerLocal(latestLocal))
        {
            var newerProof = ClipboardApplyRecovery.Start(
                    scope, eventId, contentType, contentHash, now) with
            {
                State = ClipboardApplyProofState.Terminal,
                TerminalReason = ClipboardApplyTerminalReason.LocalNewerContent,
            };
            await RequireCurrentClipboardOperationAsync();
            if (!await ClipboardStorageAsync(
                () => _applyProofStore.TrySave(newerProof)))
            {
                _log("Clipboard: newer local clipboard preserved; apply proof could not be persisted.");
            }
            return ClipboardAutomaticApplyOutcome.Skipped("local_newer_content");
        }
        var started = ClipboardApplyRecovery.Start(
            scope, eventId, contentType, contentHash, now);
        // The Started proof must be persisted before the native write. Without it, a later run
        // would have nothing to recover from, so the write is not attempted.
        if (!await ClipboardStorageAsync(() => _applyProofStore.TrySave(started)))
        {
            _log("Clipboard: apply proof could not be persisted; event will not be natively written.");
            return ClipboardAutomaticApplyOutcome.Skipped("apply_unverified");
        }
        // Under the consent gate, the generation is checked once more and the long-poll state is
        // reset. Clearing the observation, bumping the receive epoch and cancelling the pending
        // request all happen before the clipboard is written.
        lock (_automaticConsentGate)
        {
            if (!IsAutomaticRunCurrent(automaticGeneration))
            {
                return ClipboardAutomaticApplyOutcome.Waiting;
            }
            CurrentClipboardOperation.CheckMemory();
            _longPollObservation = null;
            Interlocked.Increment(ref _longPollReceiveEpoch);
            CancelLongPollRequest();
        }
        var didApply = await TryApplyRemoteClipboardAsync(OperationApplyRemoteClipboard, applyAsync);
        await RequireCurrentClipboardOperationAsync();
        if (!didApply || !IsAutomaticRunCurrent(automaticGeneration))
        {
            return ClipboardAutomaticApplyOutcome.Waiting;
        }
        var applied = await GuardClipboardOperationAsync(
            () => TryVerifyReadbackAsync(verifyAfterApplyAsync));
        await RequireCurrentClipboardOperationAsync();
        if (!IsAutomaticRunCurrent(automaticGeneration))
        {
            return ClipboardAutomaticApplyOutcome.Waiting;
        }
        // As in the reverify path, the local clipboard is read only when the readback did not
        // confirm the apply.
        var afterApplyLocal = applied
            ? null
            : await GuardClipboardOperationAsync(readLocalClipboardAsync);
        await RequireCurrentClipboardOperationAsync();
        if (!IsAutomaticRunCurrent(automaticGeneration))
        {
            return ClipboardAutomaticApplyOutcome.Waiting;
        }
        var observed = ClipboardApplyRecovery.ObserveReadback(
            started,
            applied,
            isNewerLocal(afterApplyLocal!),
            DateTime.UtcNow);
        // The saved observed proof, not the write itself, decides the outcome returned to the
        // caller.
        return await ClipboardStorageAsync(() => SaveObservedApplyProof(observed));
    }

    /// <summary>
    /// Any exception from the verification becomes a false readback, logged with throttling, so a
    /// verification error is recorded as an unconfirmed apply.
    /// </summary>
    private async Task<bool> TryVerifyReadbackAsync(Func<Task<bool>> verifyAsync)
    {
        try
        {
            return await GuardClipboardOperationAsync(verifyAsync);
        }
        catch (Exception ex)
        {
            await RequireCurrentClipboardOperationAsync();
            LogSyncErrorThrottled($"Clipboard apply readback unavailable: {FormatExceptionForLog(ex)}");
            return false;
        }
    }

    /// <summary>
    /// If the proof cannot be updated, the result is an unverified skip. Otherwise Applied maps to
    /// Applied, a Terminal proof caused by newer local content to a local-newer skip, any other
    /// Terminal proof to an unverified skip, and every other state to Waiting.
    /// </summary>
    private ClipboardAutomaticApplyOutcome SaveObservedApplyProof(
        ClipboardApplyProof proof)
    {
        RequireCurrentClipboardOperation();
        if (!_applyProofStore.TrySave(proof))
        {
            _log("Clipboard: apply proof could not be updated; event will end with a truthful unverified skip.");
            return ClipboardAutomaticApplyOutcome.Skipped("apply_unverified");
        }
        return proof.State switch
        {
            ClipboardApplyProofState.Applied =>
                ClipboardAutomaticApplyOutcome.Applied,
            ClipboardApplyProofState.Terminal when
                proof.TerminalReason ==
                ClipboardApplyTerminalReason.LocalNewerContent =>
                ClipboardAutomaticApplyOutcome.Skipped("local_newer_content"),
            ClipboardApplyProofState.Terminal =>
                ClipboardAutomaticApplyOutcome.Skipped("apply_unverified"),
            _ => ClipboardAutomaticApplyOutcome.Waiting,
        };
    }

    /// <summary>
    /// Surrounding whitespace and trailing slashes are removed from the endpoint, so "X/ " and "X"
    /// give the same scope. The three values are serialized as a JSON array before hashing, so
    /// values that contain separators cannot merge into the same material. The result is
    /// "relay-v1:" followed by 64 uppercase hex characters of the SHA-256 digest.
    /// </summary>
    internal static string BuildClipboardApplyScope(
        string serverUrl,
        string accountId,
        string deviceId)
    {
        var endpoint = serverUrl.Trim().TrimEnd('/');
        var material = JsonSerializer.Serialize(new[] { endpoint, accountId, deviceId });
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
        return "relay-v1:" + hex;
    }

    private string ClipboardApplyScope =>
        BuildClipboardApplyScope(ServerUrl, _serverAccountUserId!, DeviceId);

    /// <summary>
    /// Colon-joined account and device form of the scope, consulted only when no proof exists under
    /// the hashed scope.
    /// </summary>
    private string LegacyClipboardApplyScope => $"{_serverAccountUserId}:{DeviceId}";

    /// <summary>
    /// Local content counts as newer only with a non-blank baseline, and when it matches neither
    /// the expected hash nor, for text snapshots, the expected text, yet differs from the baseline
    /// hash. A null snapshot is never newer.
    /// </summary>
    private static bool IsNewerLocalForApply(
        LocalClipboardSnapshot current,
        string? baselineHash,
        string? expectedHash,
        string? expectedText)
    {
        if (current is null || string.IsNullOrWhiteSpace(baselineHash))
        {
            return false;
        }
        if (expectedHash is not null &&
            string.Equals(current.Hash, expectedHash, StringComparison.Ordinal))
        {
            return false;
        }
        if (expectedText is not null &&
            current.ContentType == ContentTypeText &&
            string.Equals(current.Text, expectedText, StringComparison.Ordinal))
        {
            return false;
        }
        return !string.Equals(current.Hash, baselineHash, StringComparison.Ordinal);
    }

    private void LogSyncErrorThrottled(string message)
    {
        // The throttle decides from the message and the current UTC time whether this entry is
        // written.
        if (_syncErrorThrottle.ShouldLog(message, DateTime.UtcNow))
        {
            _log(message);
        }
    }

    private void NoteSyncSuccess()
    {
        _syncErrorThrottle.NoteSuccess();
    }

    private AgentAuthSessionFile ReadAccountSessionForClipboard()
    {
        // The optional hook runs immediately before every session read made through this path.
        BeforeSessionReadForQa?.Invoke();
        return _auth.ReadAccountSession();
    }

    private AgentAuthSessionFile? ReadClipboardAccountSession()
    {
        var authSession = ReadAccountSessionForClipboard();
        // A session is returned only when the auth service allows relay use for the current server
        // URL; otherwise the result is null.
        return _auth.SessionAllowsRelay(authSession, ServerUrl) ? authSession : null;
    }

    private Task<AgentAuthSessionFile?> ResolveClipboardAccountSessionAsync(
        string serverUrl)
    {
        // Folder paths are captured on the calling thread, and missing settings or folders give an
        // empty array. Only the resolution itself runs on the thread pool through Task.Run.
        var folderPaths = (_settings.Raw?.Folders ?? new())
            .Select(folder => folder.LocalPath)
            .ToArray();
        return Task.Run(() => ResolveClipboardAccountSessionCoreAsync(
            serverUrl,
            folderPaths));
    }
}
