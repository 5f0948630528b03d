/*
 * Builds end-to-end sealed clipboard bodies and sends them to one chosen target device, one send
 * at a time. SendAsync validates the command, waits on a single-slot gate, then gets a body from
 * GetOrCreatePublishBody. The first request for a client event id seals the bundle through
 * CreatePublishBody and caches it with a fingerprint of its routing fields. Later requests with
 * that id get the same body back, or an operation_id_conflict failure if the fingerprint differs.
 * CompleteOperation drops the cached entry, and RememberPlainOnlyTransport swaps it for the
 * plain-only form of the body. EncodeRichBundle wraps rich bundles behind a marker prefix,
 * TryDecodeBundle unwraps them, and MarkRichIntent adds a suffix to their event ids.
 */
using System;
using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Clipboard;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Outcome of one targeted send; it can only be built through the two static factories, and only
/// Failure writes a log entry.
/// </summary>
internal sealed record TargetedClipboardPublishResult
{
    private TargetedClipboardPublishResult(bool succeeded, long? eventId, string? failureReason,
        bool wasPlainTextFallback = false, bool wasFormatUnconfirmed = false)
    {
        Succeeded = succeeded; EventId = eventId; FailureReason = failureReason;
        WasPlainTextFallback = wasPlainTextFallback; WasFormatUnconfirmed = wasFormatUnconfirmed;
    }

    public bool Succeeded { get; }
    public long? EventId { get; }
    public string? FailureReason { get; }
    public bool WasPlainTextFallback { get; }
    public bool WasFormatUnconfirmed { get; }

    /// <param name="expected">When true the reason is logged as a warning instead of a diagnostics notice.</param>
    public static TargetedClipboardPublishResult Failure(string reason, bool expected = false)
    { if (expected) DiagLog.Warn("SEND", reason); else DiagLog.Notice("SEND", reason, "clipboard-targeted-send", reason); return new(false, null, reason); }
    /// <summary>
    /// Success writes no log; the two flags are stored exactly as given so the caller can inspect
    /// how the body was delivered.
    /// </summary>
    public static TargetedClipboardPublishResult Success(long eventId, bool wasPlainTextFallback = false,
        bool wasFormatUnconfirmed = false) => new(true, eventId, null,
        wasPlainTextFallback, wasFormatUnconfirmed);
}

/// <summary>Serializes targeted Sends one at a time. The sealed body is cached per client event id, so a retry
/// with the same id resends the same body until the operation is completed.</summary>
internal sealed class TargetedClipboardSendService
{
    /// <summary>
    /// Prefix placed before the serialized rich bundle bytes before Base64 encoding, and required
    /// at the start of the decoded bytes when reading them back.
    /// </summary>
    internal const string RichMarker = "vellator-rich-clipboard-v1:";
    /// <summary>
    /// Suffix added to transport event ids of rich text sends; HasRichIntent detects it with an
    /// ordinal ends-with check.
    /// </summary>
    internal const string RichIntentSuffix = "~tb-rich-v1";
    private readonly Func<TargetedClipboardPublishBody, CancellationToken, Task<TargetedClipboardPublishResult>> _publish;
    /// <summary>
    /// Single-slot gate, so only one SendAsync builds and publishes a body at any time.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    /// <summary>
    /// Separate lock for _cachedPublish, because CompleteOperation and RememberPlainOnlyTransport
    /// change it without taking the send gate.
    /// </summary>
    private readonly object _cacheLock = new();
    /// <summary>
    /// Holds at most one operation; building a body for a new client event id replaces the previous
    /// entry.
    /// </summary>
    private CachedPublish? _cachedPublish;
    internal static bool HasRichIntent(string? clientEventId) => clientEventId?.EndsWith(RichIntentSuffix, StringComparison.Ordinal) == true;
    internal static string MarkRichIntent(string clientEventId)
    {
        // The id is returned unchanged only when it already ends with the suffix and fits in 128
        // UTF-8 bytes; an id that has the suffix but is too long goes on to the digest branch.
        if (HasRichIntent(clientEventId) && Encoding.UTF8.GetByteCount(clientEventId) <= 128) return clientEventId;
        string marked = clientEventId + RichIntentSuffix;
        if (Encoding.UTF8.GetByteCount(marked) <= 128) return marked;
        // Fallback when the marked id exceeds 128 bytes: the 64 lowercase hex characters of the
        // SHA-256 of the original id, plus the 11-character suffix, give 75 bytes.
        string digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(clientEventId))).ToLowerInvariant();
        return digest + RichIntentSuffix;
    }
    public TargetedClipboardSendService(Func<TargetedClipboardPublishBody, CancellationToken, Task<TargetedClipboardPublishResult>> publish)
    { _publish = publish ?? throw new ArgumentNullException(nameof(publish)); }

    public async Task<TargetedClipboardPublishResult> SendAsync(
        TargetedClipboardSendCommand command, CancellationToken cancellationToken,
        Func<TargetedClipboardPublishBody, CancellationToken, Task<TargetedClipboardPublishResult>>? publish = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Validation runs before the gate, so a rejected command never waits behind another send.
        string? failure = Validate(command);
        if (failure is not null) return TargetedClipboardPublishResult.Failure(failure);
        // If this wait is cancelled it throws before the try, so the finally never releases a slot
        // that was not taken.
        await _sendGate.WaitAsync(cancellationToken);
        try
        {
            // An ObjectDisposedException raised while building or publishing becomes the
            // clipboard_snapshot_cleared failure; any other exception propagates after the gate is
            // released.
            try
            {
                TargetedClipboardPublishBody body;
                body = GetOrCreatePublishBody(command, out string? identityFailure);
                if (identityFailure is not null) return TargetedClipboardPublishResult.Failure(identityFailure);
                // By this point the body is already cached, so a cancelled send retried with the
                // same id reuses the same sealed body.
                cancellationToken.ThrowIfCancellationRequested();
                // A publish delegate passed to this call takes precedence over the one given to
                // the constructor.
                return await (publish ?? _publish)(body, cancellationToken);
            }
            catch (ObjectDisposedException) { return TargetedClipboardPublishResult.Failure("clipboard_snapshot_cleared"); }
        }
        finally { _sendGate.Release(); }
    }

    public void CompleteOperation(string clientEventId)
    {
        lock (_cacheLock)
        {
            // The entry is cleared only when its id matches, so completing an older operation
            // leaves a newer cached one in place.
            if (string.Equals(_cachedPublish?.ClientEventId, clientEventId, StringComparison.Ordinal))
                _cachedPublish = null;
        }
    }

    /// <summary>When a rich body was delivered through its plain-only form, rebinds the cached operation to the
    /// plain-only body so a retry of the same operation resends that body instead of the rich one.</summary>
    internal void RememberPlainOnlyTransport(TargetedClipboardPublishBody richBody, TargetedClipboardPublishBody plainBody)
    {
        lock (_cacheLock)
        {
            CachedPublish? cached = _cachedPublish;
            // Reference equality makes sure the cache still holds the exact rich body that was
            // sent, not an entry for a later operation.
            if (cached is null || !ReferenceEquals(cached.Body, richBody)) return;
            if (plainBody != richBody with { PayloadBase64 = null }) return; // not the expected rich→plain-only pair: do not rebind
            // From now on a retry with this id gets the plain-only body back from
            // GetOrCreatePublishBody.
            _cachedPublish = cached with { Body = plainBody };
        }
    }

    private TargetedClipboardPublishBody GetOrCreatePublishBody(TargetedClipboardSendCommand command, out string? failure)
    {
        // U+001F separates the fields so adjacent values cannot run together into the same string;
        // the key version is formatted with the invariant culture so the text does not depend on
        // locale.
        string fingerprint = string.Join('\u001F', command.Bundle.BundleSha256, command.TargetDeviceId,
            command.OriginDeviceId, command.OriginPlatform, command.AccountId, command.RelayOrigin,
            command.TargetPlatform, command.KeyVersion.ToString(CultureInfo.InvariantCulture));
        lock (_cacheLock)
        {
            // A repeated client event id must carry the same fingerprint; a different target,
            // origin, account, relay, bundle hash or key version under that id is rejected instead
            // of resending the old body.
            if (_cachedPublish is not null && string.Equals(_cachedPublish.ClientEventId, command.ClientEventId, StringComparison.Ordinal))
            {
                if (!string.Equals(_cachedPublish.Fingerprint, fingerprint, StringComparison.Ordinal)) { failure = "operation_id_conflict"; return null!; }
                failure = null;
                // Returning the cached body means a retry resends identical sealed text instead of
                // sealing again.
                return _cachedPublish.Body;
            }

            // Sealing happens inside the lock, so a concurrent CompleteOperation or
            // RememberPlainOnlyTransport sees either the old entry or the new one, never a partial
            // update.
            var body = CreatePublishBody(command);
            _cachedPublish = new CachedPublish(command.ClientEventId, fingerprint, body);
            failure = null;
            return body;
        }
    }

    internal static TargetedClipboardPublishBody CreatePublishBody(TargetedClipboardSendCommand command)
    {
        if (command.Bundle.IsImage)
        {
            // Checked before reading ImagePng, so a cleared bundle fails here rather than
            // producing a body.
            command.Bundle.ThrowIfCleared();
            // Images are sealed as Base64 PNG payload with no text, under the original client
            // event id and the account-clipboard-sync-v1 context.
            var sealedImage = ClipboardE2e.Seal("image/png", null, Convert.ToBase64String(command.Bundle.ImagePng!),
                command.AccountKey, command.KeyVersion, command.AccountId, command.ClientEventId,
                command.OriginPlatform, command.OriginDeviceId, "account-clipboard-sync-v1");
            return new TargetedClipboardPublishBody(sealedImage.Text, sealedImage.ContentType, sealedImage.PayloadBase64,
                command.OriginPlatform, command.OriginDeviceId, true, sealedImage.ClientEventId, sealedImage.KeyVersion,
                [command.TargetDeviceId], true);
        }

        command.Bundle.ThrowIfCleared();
        // Only rich text uses the suffixed transport id; plain text keeps the client event id as
        // given.
        string transportEventId = command.Bundle.IsRich ? MarkRichIntent(command.ClientEventId) : command.ClientEventId;
        string plainText = command.Bundle.PlainText;
        // The plain text is always sealed as the main text, so a receiver that ignores the rich
        // attachment still gets usable content.
        var sealed1 = ClipboardE2e.Seal("text/plain", plainText, null, command.AccountKey, command.KeyVersion,
            command.AccountId, transportEventId, command.OriginPlatform, command.OriginDeviceId, "account-clipboard-sync-v1");
        string? richAttachment = null;
        if (command.Bundle.IsRich)
        {
            string richContent = EncodeRichBundle(command.Bundle);
            // The rich form is sealed separately under the account-clipboard-rich-v1 context but
            // with the same transport id, so both parts belong to one event.
            richAttachment = ClipboardE2e.Seal("text/plain", richContent, null, command.AccountKey, command.KeyVersion,
                command.AccountId, transportEventId, command.OriginPlatform, command.OriginDeviceId, "account-clipboard-rich-v1").Text;
        }

        // The rich attachment goes in the same constructor position the image path uses for its
        // sealed payload; for plain text it is null.
        return new TargetedClipboardPublishBody(sealed1.Text, sealed1.ContentType, richAttachment,
            command.OriginPlatform, command.OriginDeviceId, true, sealed1.ClientEventId, sealed1.KeyVersion,
            [command.TargetDeviceId], true);
    }

    internal static string EncodeRichBundle(ClipboardBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        if (!bundle.IsRich) throw new ArgumentException("A validated rich bundle is required.", nameof(bundle));
        // marked starts as null so the finally can tell whether the combined buffer was ever
        // allocated.
        byte[] raw = bundle.Serialize(), marked = null!;
        try
        {
            byte[] marker = Encoding.UTF8.GetBytes(RichMarker);
            // checked makes an oversized length throw OverflowException instead of wrapping to a
            // wrong array size.
            marked = new byte[checked(marker.Length + raw.Length)];
            marker.CopyTo(marked, 0); raw.CopyTo(marked, marker.Length);
            return Convert.ToBase64String(marked);
        }
        finally
        {
            // Both plaintext buffers are zeroed once encoding finishes or fails; only the returned
            // Base64 string keeps the content.
            CryptographicOperations.ZeroMemory(raw);
            if (marked is not null) CryptographicOperations.ZeroMemory(marked);
        }
    }

    internal static bool TryDecodeBundle(string decryptedText, out ClipboardBundle? bundle)
    {
        bundle = null;
        // The limit is the Base64 length of a 1 MiB bundle plus the marker: (1048576 + 27 + 2) / 3
        // * 4 = 1398140 characters, rejected before any decoding.
        if (string.IsNullOrWhiteSpace(decryptedText) || decryptedText.Length > ((1048576 + RichMarker.Length + 2) / 3 * 4)) return false;
        byte[]? marked = null;
        try
        {
            marked = Convert.FromBase64String(decryptedText);
            // Re-encoding must reproduce the input exactly, which rejects Base64 that differs from
            // the canonical form, such as text with extra whitespace.
            if (!string.Equals(Convert.ToBase64String(marked), decryptedText, StringComparison.Ordinal)) return false;
            byte[] marker = Encoding.UTF8.GetBytes(RichMarker);
            // The bytes must be longer than the marker and begin with it, so a marker with no
            // bundle after it is rejected.
            if (marked.Length <= marker.Length || !marked.AsSpan(0, marker.Length).SequenceEqual(marker)) return false;
            var decoded = ClipboardBundleCodec.Decode(marked.AsSpan(marker.Length));
            // A decoded bundle that is not rich is disposed here, so the caller receives a bundle
            // only on success.
            if (!decoded.IsRich) { decoded.Dispose(); return false; }
            bundle = decoded; return true;
        }
        catch (FormatException) { return false; }
        finally { if (marked is not null) CryptographicOperations.ZeroMemory(marked); }
    }

    private static string? Validate(TargetedClipboardSendCommand command)
    {
        // Checks run in this order, and the first failure found decides the reason code that is
        // returned.
        if (string.IsNullOrWhiteSpace(command.TargetDeviceId)) return "target_required";
        if (string.Equals(command.TargetDeviceId, command.OriginDeviceId, StringComparison.Ordinal)) return "self_target_forbidden";
        if (!command.EligibleDeviceIds.Contains(command.TargetDeviceId)) return "target_ineligible";
        if (command.KeyVersion <= 0 || string.IsNullOrWhiteSpace(command.AccountId)) return "account_e2e_unavailable";
        if (string.IsNullOrWhiteSpace(command.ClientEventId)) return "operation_id_required";
        return null;
    }

    /// <summary>
    /// Fingerprint is the joined routing fields, compared with each later request that uses the
    /// same client event id.
    /// </summary>
    private sealed record CachedPublish(string ClientEventId, string Fingerprint, TargetedClipboardPublishBody Body);
}
