/*
 * Decides whether a clipboard history row may be deleted and whether the user must confirm, by
 * matching a saved delete preference against the current account, relay and device. It then runs
 * one deletion per source id through confirm, delete and remember callbacks supplied by the
 * caller. After every await it checks whether the call is still current, so a result that arrives
 * after cancellation or after the caller stops being current is reported as Ignored rather than
 * acted on. The second type builds size-bounded previews of history entries from plain text, JSON
 * payloads or PNG bytes, and it zeroes byte buffers it no longer needs.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The user's answer to the confirmation prompt; Remember asks for the choice to be saved, and it
/// is only acted on when Confirmed is also true.
/// </summary>
internal readonly record struct ClipboardHistoryDeleteDecision(bool Confirmed, bool Remember)
{
    public static ClipboardHistoryDeleteDecision Cancel => new(false, false);
}

internal sealed class ClipboardHistoryDeletion
{
    /// <summary>
    /// Source ids whose deletion is in flight; access goes through lock(_pending) because the async
    /// method resumes on arbitrary threads.
    /// </summary>
    private readonly HashSet<string> _pending = new();

    /// <summary>
    /// A row is deletable only while it is still shown and the projection that produced it was
    /// built for the same operation context as the current one; a null owner always refuses.
    /// </summary>
    internal static bool CanDeleteRow(
        TransferOperationContext? projectionOwner,
        TransferOperationContext current,
        bool rowStillPresent) =>
        rowStillPresent && projectionOwner.HasValue && projectionOwner.Value.Matches(current);

    /// <summary>
    /// Confirmation is skipped only when a saved preference exists and its scope matches this exact
    /// account, relay and device.
    /// </summary>
    internal static bool ShouldConfirm(
        ClipboardHistoryDeletePreference? preference,
        TransferOperationContext context) =>
        preference == null || !MatchesScope(preference, context);

    internal static bool MatchesScope(
        ClipboardHistoryDeletePreference preference,
        TransferOperationContext context)
    {
        // An incomplete context never matches, so an anonymous session or an unusable relay always
        // falls back to asking.
        if (context.OwnerAccountId == null) return false;
        var relay = NormalizeRelay(context.OwnerRelay);
        if (relay == null || string.IsNullOrWhiteSpace(context.DeviceId)) return false;

        // The account id is compared case-insensitively with only the preference side trimmed, the
        // relays are compared after both are normalized, and the device id is compared
        // case-sensitively with both sides trimmed.
        return string.Equals(
                preference.AccountId?.Trim(),
                context.OwnerAccountId,
                StringComparison.OrdinalIgnoreCase) &&
            string.Equals(NormalizeRelay(preference.Relay), relay, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(
                preference.DeviceId?.Trim(),
                context.DeviceId.Trim(),
                StringComparison.Ordinal);
    }

    private static string? NormalizeRelay(string? relay)
    {
        // Rejects anything other than an absolute http or https URL with a host and no user info,
        // query or fragment, so an odd relay string yields null and fails the scope match.
        if (!Uri.TryCreate(relay?.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
            string.IsNullOrEmpty(uri.Host) ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment))
        {
            return null;
        }

        // Trailing slashes are stripped so that, for example, a relay with and without a final
        // slash compares equal after resolution.
        return RelayEndpointResolver.ResolveApiBaseUrl(relay!.Trim()).TrimEnd('/');
    }

    /// <summary>
    /// Hands back the preference only when it belongs to this context, which prevents a setting
    /// saved for another account or device from being applied here.
    /// </summary>
    internal static ClipboardHistoryDeletePreference? ForContext(
        ClipboardHistoryDeletePreference? preference,
        TransferOperationContext context) =>
        preference != null && MatchesScope(preference, context) ? preference : null;

    internal Task<ClipboardHistoryDeleteOutcome> DeleteAsync(
        long eventId,
        bool shouldConfirm,
        Func<Task<ClipboardHistoryDeleteDecision>> confirm,
        Func<CancellationToken, Task<bool>> delete,
        Func<Task<bool>> remember,
        Func<bool> isCurrent,
        CancellationToken cancellationToken)
    {
        // Non-positive ids are ignored; id 42 becomes the key "event:42", which shares the
        // in-flight set with string-keyed deletions.
        return eventId > 0
            ? DeleteAsync(
                "event:" + eventId.ToString(CultureInfo.InvariantCulture),
                shouldConfirm,
                confirm,
                delete,
                remember,
                isCurrent,
                cancellationToken)
            : Task.FromResult(ClipboardHistoryDeleteOutcome.Ignored);
    }

    internal async Task<ClipboardHistoryDeleteOutcome> DeleteAsync(
        string sourceId,
        bool shouldConfirm,
        Func<Task<ClipboardHistoryDeleteDecision>> confirm,
        Func<CancellationToken, Task<bool>> delete,
        Func<Task<bool>> remember,
        Func<bool> isCurrent,
        CancellationToken cancellationToken)
    {
        // Staleness means either the token was cancelled or the caller reports that its view has
        // moved on.
        bool Current() => !cancellationToken.IsCancellationRequested && isCurrent();
        lock (_pending)
        {
            // Blank ids and ids already in flight return before the try, so a duplicate call never
            // runs the finally and cannot remove the first call's entry.
            if (string.IsNullOrWhiteSpace(sourceId) || !_pending.Add(sourceId))
                return ClipboardHistoryDeleteOutcome.Ignored;
        }
        try
        {
            if (!Current()) return ClipboardHistoryDeleteOutcome.Ignored;
            // Without a prompt the deletion proceeds as confirmed with nothing to remember.
            var decision = shouldConfirm ? await confirm() : new ClipboardHistoryDeleteDecision(true, false);
            if (!Current()) return ClipboardHistoryDeleteOutcome.Ignored;
            if (!decision.Confirmed) return ClipboardHistoryDeleteOutcome.Cancelled;
            var deleted = await delete(cancellationToken);
            // The check comes after the server call, so a delete that finished after the view
            // changed still reports Ignored, not Deleted or Failed.
            if (!Current()) return ClipboardHistoryDeleteOutcome.Ignored;
            if (!deleted) return ClipboardHistoryDeleteOutcome.Failed;
            if (!decision.Remember) return ClipboardHistoryDeleteOutcome.Deleted;
            bool remembered;
            // Failures while saving the preference are swallowed; the row is already gone, so the
            // outcome becomes DeletedPreferenceNotSaved rather than an error.
            try { remembered = await remember(); }
            catch { remembered = false; }
            if (!Current()) return ClipboardHistoryDeleteOutcome.Ignored;
            return remembered
                ? ClipboardHistoryDeleteOutcome.Deleted
                : ClipboardHistoryDeleteOutcome.DeletedPreferenceNotSaved;
        }
        catch (OperationCanceledException) when (!Current())
        {
            // Cancellation is absorbed only when the call is stale; other exceptions from the
            // callbacks propagate to the caller.
            return ClipboardHistoryDeleteOutcome.Ignored;
        }
        finally
        {
            // Runs on every path after the id was added, allowing a later retry of the same
            // source.
            lock (_pending) _pending.Remove(sourceId!);
        }
    }
}

/// <summary>
/// Holds either text or PNG bytes for display; disposing it zeroes the image and drops both
/// references.
/// </summary>
public sealed class ClipboardHistoryPreview : IDisposable
{
    internal const int MaxPreviewTextCharacters = 64 * 1024;
    /// <summary>
    /// Upper bound on a preview response body, enforced both from the declared length and while
    /// streaming.
    /// </summary>
    internal const int MaxResponseBytes = 24 * 1024 * 1024;

    private ClipboardHistoryPreview(string? text, byte[]? png, bool truncated = false)
    {
        Text = text;
        ImagePng = png;
        Truncated = truncated;
    }

    public bool Truncated { get; }
    public string? Text { get; private set; }
    public byte[]? ImagePng { get; private set; }
    public bool Available => Text != null || ImagePng != null;

    public static ClipboardHistoryPreview Unavailable() => new(null, null);

    internal static ClipboardHistoryPreview PlainText(string text)
    {
        var limit = Math.Min(text.Length, MaxPreviewTextCharacters);
        // If the cut would split a surrogate pair it moves back one character; a 70,000-character
        // text with a high surrogate at index 65,535 is cut to 65,535 characters and marked
        // truncated.
        if (limit < text.Length && char.IsHighSurrogate(text[limit - 1])) limit--;
        return new(text[..limit], null, limit < text.Length);
    }

    internal static async Task<ClipboardEventPayload?> ReadPayloadAsync(HttpContent content, CancellationToken token)
    {
        // A declared length over the cap is refused before reading, and a missing length falls
        // through to the streamed check.
        if (content.Headers.ContentLength is > MaxResponseBytes) return null;
        await using var input = await content.ReadAsStreamAsync(token);
        using var bounded = new MemoryStream();
        var buffer = new byte[8192];
        try
        {
            while (await input.ReadAsync(buffer, token) is { } read and > 0)
            {
                // Stops as soon as the next chunk would exceed the cap, so the stream is never
                // fully buffered for oversized bodies.
                if (bounded.Length + read > MaxResponseBytes) return null;
                bounded.Write(buffer, 0, read);
            }

            bounded.Position = 0;
            return await JsonSerializer.DeserializeAsync<ClipboardEventPayload>(
                bounded,
                new JsonSerializerOptions(JsonSerializerDefaults.Web),
                token);
        }
        finally
        {
            // Zeroes the read buffer and the bytes written to the memory stream on every path,
            // including size rejection and JSON failure.
            CryptographicOperations.ZeroMemory(buffer);
            if (bounded.TryGetBuffer(out var data)) CryptographicOperations.ZeroMemory(data.AsSpan());
        }
    }

    internal static ClipboardHistoryPreview FromPayload(ClipboardEventPayload payload)
    {
        if (payload.Encrypted) return Unavailable();
        // Encrypted payloads never produce a preview; a missing content type is treated as plain
        // text.
        if (payload.ContentType is null or "text/plain")
        {
            return payload.Text == null ? Unavailable() : PlainText(payload.Text);
        }

        // Only PNG is accepted, with the Base64 text capped at 16 Mi characters before decoding.
        if (payload.ContentType != "image/png" ||
            payload.PayloadBase64 is not { Length: <= 16 * 1024 * 1024 } text)
        {
            return Unavailable();
        }

        try { return FromOwnedImage(Convert.FromBase64String(text)); }
        catch (FormatException) { return Unavailable(); }
    }

    internal static ClipboardHistoryPreview FromBundle(ClipboardBundle bundle)
    {
        // Clones the bundle image so that the preview owns bytes it may zero without touching the
        // bundle.
        bundle.ThrowIfCleared();
        return bundle.ImagePng is { } image
            ? FromOwnedImage((byte[])image.Clone())
            : PlainText(bundle.PlainText);
    }

    private static ClipboardHistoryPreview FromOwnedImage(byte[] owned)
    {
        try
        {
            // Requires room for the signature and the IHDR header, a fixed eight-byte signature,
            // and a first chunk of length 13 whose type is IHDR.
            if (owned.Length < 33 ||
                !owned.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) ||
                BinaryPrimitives.ReadUInt32BigEndian(owned.AsSpan(8, 4)) != 13 ||
                !owned.AsSpan(12, 4).SequenceEqual("IHDR"u8))
            {
                return Unavailable();
            }

            var width = BinaryPrimitives.ReadUInt32BigEndian(owned.AsSpan(16, 4));
            var height = BinaryPrimitives.ReadUInt32BigEndian(owned.AsSpan(20, 4));
            // Rejects zero or oversized dimensions and more than 32 million pixels; 8,000 by 4,000
            // is exactly at the limit and passes, while 16,384 by 16,384 fails.
            if (width == 0 || height == 0 || width > 16_384 || height > 16_384 ||
                checked((ulong)width * height) > 32_000_000)
            {
                return Unavailable();
            }

            var preview = new ClipboardHistoryPreview(null, owned);
            // Clearing the local marks ownership as passed to the preview, so the finally zeroes
            // the array only on rejection or on an exception.
            owned = null!;
            return preview;
        }
        finally
        {
            if (owned != null) CryptographicOperations.ZeroMemory(owned);
        }
    }

    public void Dispose()
    {
        if (ImagePng != null) CryptographicOperations.ZeroMemory(ImagePng);
        ImagePng = null;
        Text = null;
    }
}
