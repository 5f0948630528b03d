using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Pure, dependency-free helpers for the account-clipboard E2E path. Keeping them free of UI state
/// makes the rekey grace / stagger / rank / key-conflict windows testable without an Avalonia UI thread.
///
/// Sealed vs held:
///   - a device that holds the account's current key seals its payloads under that key;
///   - a device in an E2E-mode account that does NOT yet hold the current key HOLDS
///     publication and may drive a rekey once the adaptive grace elapses.
/// </summary>
internal static class ClipboardE2e
{
    /// <summary>Content type for the UTF-8 text clipboard format.</summary>
    internal const string ContentTypeText = "text/plain";
    /// <summary>Content type for base64-encoded PNG image clipboard data.</summary>
    internal const string ContentTypeImagePng = "image/png";
    /// <summary>Caller data purpose for account clipboard sync.</summary>
    internal const string Purpose = "account-clipboard-sync-v1";
    /// <summary>Caller data purpose for the wire-v3 Rich-text companion; distinct from the image/text sync AAD.</summary>
    internal const string RichTextPurpose = "account-clipboard-rich-v1";
    /// <summary>
    /// Ciphertext ceiling for text: the server's 2 MiB plaintext limit plus 32 bytes of envelope overhead.
    /// </summary>
    internal const int MaxEncryptedTextBytes = (2 * 1024 * 1024) + 32;
    /// <summary>
    /// Ciphertext ceiling for PNG images: the server's 512 MiB plaintext limit plus 32 bytes of envelope overhead.
    /// </summary>
    internal const int MaxEncryptedImageBytes = (512 * 1024 * 1024) + 32;
    /// <summary>
    /// Number of jitter slots for E2E-mode account key conflict rekeys (see <see cref="ConflictStaggerSlot"/>).
    /// </summary>
    public const int ConflictStaggerSlots = 4;

    /// <summary>How to publish one locally-observed clipboard change for an account.</summary>
    public enum PublishMode
    {
        /// <summary>The account is not in E2E mode (or encryption is disabled): send inline plaintext.</summary>
        Plaintext,

        /// <summary>Consenting E2E account + the account key is held: encrypt, ship sealed.</summary>
        Encrypt,

        /// <summary>
        /// E2E-mode account but THIS device does not hold the current account key (mid-rotation, new
        /// device, or a missed key-update): publish nothing for now and request a rekey; the local
        /// text is NOT encrypted under whatever key we hold.
        /// </summary>
        Hold,
    }

    /// <summary>
    /// Decide how to publish, BEFORE the rekey is driven. Publication is encrypted only for an
    /// account in E2E mode whose current key this device holds; everything else holds.
    /// </summary>
    public static PublishMode DecidePublishMode(bool accountIsE2eMode, bool holdsCurrentKey)
    {
        // Non-E2E accounts return Hold here, so the Plaintext member is never produced by this
        // method.
        if (!accountIsE2eMode)
            return PublishMode.Hold;

        // Hold means nothing is published, not even text sealed under an older key.
        return holdsCurrentKey ? PublishMode.Encrypt : PublishMode.Hold;
    }

    /// <summary>
    /// Whether this device should self-drive an account rekey. Requires an E2E-mode account,
    /// NO key, a non-negative candidate rank, the adaptive keyless grace, and an elapsed
    /// request/presence cooldown.
    /// </summary>
    /// <param name="accountIsE2eMode"><c>true</c> when the account is in E2E mode.</param>
    /// <param name="holdsCurrentKey"><c>true</c> whenever the account key blob is present.</param>
    /// <param name="rankAmongKeylessCandidates">This device's index among the E2E-mode, support-confirmed devices that still lack
    /// the key, ASCENDING.</param>
    /// <param name="keylessFor">How long continuously keyless.</param>
    /// <param name="sinceLastRekeyAttempt">Time since the last request or presence publish for this account.</param>
    /// <param name="timing">Adaptive grace / stagger / cooldown.</param>
    public static bool ShouldDriveAccountRekey(
        bool accountIsE2eMode, bool holdsCurrentKey, int rankAmongKeylessCandidates,
        TimeSpan keylessFor, TimeSpan sinceLastRekeyAttempt, RekeyTiming timing)
    {
        // The gates are checked cheapest first, and any single false blocks the rekey.
        if (!accountIsE2eMode)
            return false;

        if (holdsCurrentKey)
            return false; // already holds the current key

        // A negative rank marks a device that is not a candidate at all.
        if (rankAmongKeylessCandidates < 0)
            return false; // this device cannot/should not drive

        // The cooldown is measured from the last request or presence publish, so a second request
        // cannot go out until it elapses, whatever the grace says.
        if (sinceLastRekeyAttempt < timing.Cooldown)
            return false; // hold ONE request until the cooldown elapses — never 1-per-second spam

        // base grace + stagger × rank — fan-out capped by rank.
        var minimum = timing.BaseGrace + timing.RankStagger * rankAmongKeylessCandidates;
        // Example: with a base of 10 s and a stagger of 5 s, rank 0 may drive at 10 s keyless and
        // rank 2 at 20 s. The device ranked lowest fires first and the others wait for it.
        return keylessFor >= minimum;
    }

    /// <summary>
    /// Cooldown + rank-stagger gate for E2E-mode ACCOUNT KEY CONFLICT rekeys: the cooldown since
    /// the account's last rekey attempt must have elapsed, and the conflict must have persisted for
    /// at least the base grace plus the stagger for this device's slot.
    /// </summary>
    public static bool ShouldRekeyOnAccountKeyConflict(
        TimeSpan conflictFor, TimeSpan sinceLastRekeyAttempt, int staggerSlot, RekeyTiming timing) =>
        sinceLastRekeyAttempt >= timing.Cooldown
        && conflictFor >= (timing.BaseGrace + (timing.RankStagger * Math.Max(0, staggerSlot)));

    /// <summary>
    /// Whether a SENDER discards a candidate key it minted in this attempt instead of caching it:
    /// a refused rotation drops the candidate, and so does a rotation that resolved to a
    /// different key version than the candidate's.
    /// </summary>
    public static bool ShouldDiscardRotationCandidate(
        bool mintedThisAttempt, bool rotateRefused, int? resultingVersion, int candidateVersion)
    {
        // Only a candidate minted in this same attempt can be discarded. Keys that arrived by
        // other routes are never dropped here.
        if (!mintedThisAttempt)
            return false;

        if (rotateRefused)
            return true;

        // A null resulting version keeps the candidate. Only a known, different version discards
        // it.
        return resultingVersion is int version && version != candidateVersion;
    }

    /// <summary>
    /// Deterministic stagger slot for a device, derived from the SHA-256 of its id; <c>0</c> without an id.
    /// </summary>
    public static int ConflictStaggerSlot(string? deviceId)
    {
        // Without an id every device falls into slot 0 and gets no stagger.
        if (string.IsNullOrEmpty(deviceId))
            return 0;

        // The first hash byte (0–255) modulo 4 gives a stable slot in 0–3 that survives restarts.
        // With a 5 s stagger the extra wait is 0–15 s. Because 256 divides evenly by 4, the four
        // slots are equally likely.
        return SHA256.HashData(Encoding.UTF8.GetBytes(deviceId))[0] % ConflictStaggerSlots;
    }

    /// <summary>
    /// Whether this device should drive enabling E2E mode for the account. Requires the gate to be on,
    /// every device to support it, the account not yet in E2E mode, a non-negative candidate rank,
    /// an elapsed cooldown, and the base grace plus rank stagger.
    /// </summary>
    public static bool ShouldDriveAccountEnable(
        bool gateOn, bool allDevicesSupport, bool accountAlreadyE2eMode, int rankAmongCandidates,
        TimeSpan candidateFor, TimeSpan sinceLastEnableAttempt, RekeyTiming timing)
    {
        // All preconditions must hold. The rank and timing arithmetic mirrors the rekey gate.
        if (!gateOn)
            return false;

        if (!allDevicesSupport)
            return false;

        if (accountAlreadyE2eMode)
            return false;

        if (rankAmongCandidates < 0)
            return false;

        if (sinceLastEnableAttempt < timing.Cooldown)
            return false;

        // Example: a base of 30 s and a stagger of 10 s makes rank 1 wait at least 40 s as a
        // candidate.
        var minimum = timing.BaseGrace + timing.RankStagger * rankAmongCandidates;
        return candidateFor >= minimum;
    }

    // Note: there is intentionally no text-length double-encode guard or 48 KiB text truncation
    // on the OUTBOUND path. The encrypted text item is bounded as needed, preserving exact UTF-8 text
    // up to the server's 2 MiB plaintext ceiling.
    /// <summary>
    /// Seal a single account-sync clipboard item.
    ///
    /// <para>Key version lives only in the returned metadata, never inside the ciphertext.
    /// Origin platform, origin device id and purpose must be supplied together or not at all;
    /// when supplied they are bound into the authenticated metadata.</para>
    /// </summary>
    public static SealedClip Seal(string? contentType, string? text, string? imageBase64,
        AccountKey key, int keyVersion, string accountId, string clientEventId,
        string? originPlatform = null, string? originDeviceId = null, string? purpose = null)
    {
        // Arguments are validated before any plaintext buffer is allocated.
        ArgumentNullException.ThrowIfNull(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientEventId);
        // Whitespace-only values count as absent. Mixing present and absent metadata throws rather
        // than silently sealing without it.
        var hasAnyMetadata = !string.IsNullOrWhiteSpace(originPlatform)
            || !string.IsNullOrWhiteSpace(originDeviceId)
            || !string.IsNullOrWhiteSpace(purpose);
        var hasAllMetadata = !string.IsNullOrWhiteSpace(originPlatform)
            && !string.IsNullOrWhiteSpace(originDeviceId)
            && !string.IsNullOrWhiteSpace(purpose);
        if (hasAnyMetadata && !hasAllMetadata)
            throw new ArgumentException("origin and purpose metadata must be supplied together.");

        // With metadata, the content type is also bound into the authenticated data, so a payload
        // resealed under another type fails to open.
        byte[] SealBytes(ReadOnlySpan<byte> bytes) => hasAllMetadata
            ? ClipboardCipher.Encrypt(bytes, key, accountId, clientEventId,
                contentType!, originPlatform!, originDeviceId!, purpose!)
            : ClipboardCipher.Encrypt(bytes, key, accountId, clientEventId);

        // Exact ordinal match. Any type other than image/png or text/plain throws below.
        if (contentType == ContentTypeImagePng)
        {
            // A null image becomes an empty payload. Malformed base64 throws FormatException
            // before anything is encrypted.
            var plain = Convert.FromBase64String(imageBase64 ?? string.Empty);
            try
            {
                var ct = SealBytes(plain);
                return new SealedClip(ContentTypeImagePng, null, Convert.ToBase64String(ct), clientEventId, keyVersion);
            }
            finally
            {
                // The decoded image bytes are wiped whether sealing succeeds or throws. Only the
                // ciphertext leaves this method.
                CryptographicOperations.ZeroMemory(plain);
            }
        }

        if (contentType != ContentTypeText)
            throw new ArgumentException("Unsupported clipboard content type.", nameof(contentType));

        // This path strictly encodes an explicit string: invalid UTF-16 throws instead of
        // being silently replaced with U+FFFD.
        var plainText = new UTF8Encoding(false, true).GetBytes(text ?? string.Empty);
        try
        {
            var ct = SealBytes(plainText);
            return new SealedClip(ContentTypeText, Convert.ToBase64String(ct), null, clientEventId, keyVersion);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plainText);
        }
    }

    /// <summary>
    /// Whether <paramref name="value"/> is exactly the canonical base64 encoding of
    /// <paramref name="bytes"/>, compared chunk by chunk without allocating a full base64 string.
    /// </summary>
    internal static bool MatchesCanonicalBase64(ReadOnlySpan<byte> bytes, string? value)
    {
        // Canonical base64 length is ceil(n/3)*4. For example, 4 bytes need exactly 8 chars. The
        // long arithmetic avoids int overflow near the size ceilings.
        if (value is null || (bytes.Length + 2L) / 3 * 4 != value.Length)
            return false;

        // 4096 chars holds the base64 of exactly 3072 bytes. Because the chunk is a multiple of 3,
        // no padding appears mid-stream, so the chunks concatenate to the full canonical string.
        Span<char> encoded = stackalloc char[4 * 1024]; // base64 of exactly 3 KiB plaintext per loop
        try
        {
            var byteOffset = 0;
            var charOffset = 0;
            while (byteOffset < bytes.Length)
            {
                // Only the last chunk can be shorter, and only it can carry "=" padding.
                var byteChunkLength = Math.Min(3 * 1024, bytes.Length - byteOffset);
                if (!Convert.TryToBase64Chars(bytes.Slice(byteOffset, byteChunkLength), encoded,
                        out var encodedLength, Base64FormattingOptions.None)
                    || !encoded[..encodedLength].SequenceEqual(value.AsSpan(charOffset, encodedLength)))
                {
                    return false;
                }

                byteOffset += byteChunkLength;
                charOffset += encodedLength;
            }

            return true;
        }
        finally
        {
            // Erase the encoded chunks, including consumed prior loop iterations.
            CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(encoded));
        }
    }

    /// <summary>
    /// Decrypt an inbound event carrying any authenticated clipboard metadata. Format is
    /// determined by the PUBLIC <c>contentType</c> — never inferred from the payload bytes.
    /// Returns the text or the base64-PNG.
    /// Throws CryptographicException on an event with no/wrong key or tampered content.
    /// </summary>
    public static (string? Text, string? ImageBase64) Open(
        ClipboardEventPayload payload, AccountKey key, string accountId)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        // Metadata-bearing envelopes require the event's content type and origin, which are
        // bound into the authenticated data together with the sync purpose.
        var eventId = payload.ClientEventId;
        byte[] DecryptCiphertext(byte[] blob, string type)
        {
            // The blob's own format decides whether metadata is required, so older envelopes
            // without it still open through the four-argument path.
            if (ClipboardCipher.IsMetadataAuthenticated(blob))
            {
                if (string.IsNullOrWhiteSpace(payload.ContentType)
                    || string.IsNullOrWhiteSpace(payload.OriginPlatform)
                    || string.IsNullOrWhiteSpace(payload.OriginDeviceId))
                    throw new CryptographicException("TBC2 clipboard event is missing authenticated metadata.");
                // Purpose is fixed to the sync purpose here. A payload sealed under
                // RichTextPurpose therefore fails authentication on this path.
                return ClipboardCipher.Decrypt(blob, key, accountId, eventId,
                    type, payload.OriginPlatform, payload.OriginDeviceId, Purpose);
            }
            return ClipboardCipher.Decrypt(blob, key, accountId, eventId);
        }
        // Checked before decoding, so an event without an id never reaches decryption.
        if (string.IsNullOrWhiteSpace(eventId))
            throw new CryptographicException("Encrypted clipboard event is missing its clientEventId (AAD binding).");
        // A missing content type defaults to text. The ciphertext is then read from Text, not
        // PayloadBase64.
        var contentType = string.IsNullOrWhiteSpace(payload.ContentType) ? ContentTypeText : payload.ContentType;
        if (contentType == ContentTypeImagePng)
        {
            // The image ciphertext must be canonical base64 within 512 MiB + 32 bytes.
            var imageCt = DecodeCanonicalCipherBase64(payload.PayloadBase64, MaxEncryptedImageBytes, "image");
            try
            {
                var plain = DecryptCiphertext(imageCt, contentType);
                try { return (null, Convert.ToBase64String(plain)); }
                finally { CryptographicOperations.ZeroMemory(plain); }
            }
            finally
            {
                // The nested finally blocks wipe both the plaintext and the ciphertext, even when
                // decryption throws.
                CryptographicOperations.ZeroMemory(imageCt);
            }
        }
        if (contentType != ContentTypeText)
            throw new CryptographicException("Unsupported encrypted clipboard content type.");
        var textCt = DecodeCanonicalCipherBase64(payload.Text, MaxEncryptedTextBytes, "text");
        try
        {
            var plain = DecryptCiphertext(textCt, contentType);
            // Strict decoding throws on invalid UTF-8 instead of substituting U+FFFD.
            try { return (new UTF8Encoding(false, true).GetString(plain), null); }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(textCt);
        }
    }

    /// <summary>
    /// Open only the Rich-text extension of a text event. The envelope must be canonical base64 of a
    /// metadata-authenticated ciphertext; the fixed <see cref="RichTextPurpose"/> is included in the AAD.
    /// </summary>
    internal static string OpenRichTextExtension(ClipboardEventPayload payload, AccountKey key, string accountId)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        // The rich extension is only accepted on a text event that carries its full origin
        // binding. The content type match is ordinal.
        if (!string.Equals(payload.ContentType, ContentTypeText, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(payload.ClientEventId)
            || string.IsNullOrWhiteSpace(payload.OriginPlatform)
            || string.IsNullOrWhiteSpace(payload.OriginDeviceId)
            || string.IsNullOrWhiteSpace(payload.PayloadBase64))
            throw new CryptographicException("Encrypted Rich clipboard extension is missing its text-event binding.");

        byte[]? envelope = null;
        byte[]? rtf = null;
        try
        {
            // Keep the base64 text itself within the encoded size of MaxEncryptedTextBytes,
            // before allocating the decoded ciphertext.
            if (payload.PayloadBase64.Length % 4 != 0 || payload.PayloadBase64.Length > 2_796_248)
                throw new FormatException("Encrypted Rich clipboard extension is not canonical base64.");
            // Whitespace inside the string could pass the length check and decode.
            // MatchesCanonicalBase64 below rejects it.
            envelope = Convert.FromBase64String(payload.PayloadBase64);
            if (envelope.Length > MaxEncryptedTextBytes
                || !MatchesCanonicalBase64(envelope, payload.PayloadBase64)
                || !ClipboardCipher.IsMetadataAuthenticated(envelope))
                throw new FormatException("Encrypted Rich clipboard extension must be a canonical TBC2 envelope.");
            // RichTextPurpose in the authenticated data keeps an ordinary text envelope from
            // opening as RTF, and keeps RTF from opening as text.
            rtf = ClipboardCipher.Decrypt(envelope, key, accountId, payload.ClientEventId,
                ContentTypeText, payload.OriginPlatform, payload.OriginDeviceId, RichTextPurpose);
            return new UTF8Encoding(false, true).GetString(rtf);
        }
        finally
        {
            // Erase the RTF plaintext AND its envelope intermediate. The caller owns the
            // produced extension string.
            if (rtf is not null) CryptographicOperations.ZeroMemory(rtf);
            if (envelope is not null) CryptographicOperations.ZeroMemory(envelope);
        }
    }


    // Decodes canonical base64 ciphertext within a byte ceiling; a rejected buffer is zeroed
    // before the exception is thrown.
    internal static byte[] DecodeCanonicalCipherBase64(string? value, int maxBytes, string label)
    {
        // Reject inputs whose encoded length already exceeds the caller's
        // ciphertext byte ceiling, before allocating the decoded buffer.
        if (string.IsNullOrWhiteSpace(value) || value.Length % 4 != 0)
            throw new FormatException($"Encrypted clipboard {label} is not canonical base64.");
        // checked() throws on overflow rather than wrapping for very large ceilings. Example: a
        // ceiling of 2,097,184 bytes allows 2,796,248 chars.
        var maxEncoded = checked((maxBytes + 2) / 3 * 4);
        if (value.Length > maxEncoded)
            throw new FormatException($"Encrypted clipboard {label} exceeds its byte limit.");
        byte[] decoded;
        try
        {
            // Re-wrapped so callers see one message style, with the original exception kept as the
            // inner exception.
            decoded = Convert.FromBase64String(value);
        }
        catch (FormatException exception)
        {
            throw new FormatException($"Encrypted clipboard {label} is not canonical base64.", exception);
        }
        // Re-encode the decoded bytes and assert an exact match so non-canonical strings
        // (e.g. whitespace-padded) cannot reach AEAD decrypt.
        if (decoded.Length > maxBytes || !MatchesCanonicalBase64(decoded, value))
        {
            // Rejected bytes are wiped before the throw, since the caller never receives the
            // buffer to wipe it.
            CryptographicOperations.ZeroMemory(decoded);
            throw new FormatException($"Encrypted clipboard {label} is not canonical or exceeds its byte limit.");
        }
        // The caller owns the returned buffer and must zero it itself.
        return decoded;
    }

    /// <summary>
    /// The encrypted on-wire clipboard content: content type, text or image ciphertext,
    /// the client event id bound into the AAD, and the key version it was sealed under.
    /// </summary>
    /// <param name="ContentType">Payload content type (<see cref="ContentTypeText"/> or <see cref="ContentTypeImagePng"/>).</param>
    /// <param name="Text">Base64 text ciphertext, or <c>null</c> for an image payload.</param>
    /// <param name="PayloadBase64">Base64 image ciphertext, or <c>null</c> for a text payload.</param>
    /// <param name="ClientEventId">Client event identifier; bound into the AAD as the anti-spoof token.</param>
    /// <param name="KeyVersion">Account key version the payload was sealed under.</param>
    internal sealed record SealedClip(
        string ContentType,
        string? Text,
        string? PayloadBase64,
        string ClientEventId,
        int KeyVersion)
    {
        /// <summary>
        /// Redacted record formatting: text and image ciphertext are account content, so the
        /// record's <c>ToString</c> never prints them.
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
        {
            // Only the id, type and version are printed. Ciphertext shows as <redacted> or null.
            builder.Append("ContentType = ").Append(ContentType)
                .Append(", Text = ").Append(Text is null ? "null" : "<redacted>")
                .Append(", PayloadBase64 = ").Append(PayloadBase64 is null ? "null" : "<redacted>")
                .Append(", ClientEventId = ").Append(ClientEventId)
                .Append(", KeyVersion = ").Append(KeyVersion);
            // Returning true tells the record's ToString that members were written.
            return true;
        }
    }

    /// <summary>
    /// Rekey timing triple for the pure rekey-gate helpers: BaseGrace + RankStagger × rank
    /// grace, plus the request/presence cooldown.
    /// </summary>
    internal readonly record struct RekeyTiming(TimeSpan BaseGrace, TimeSpan RankStagger, TimeSpan Cooldown);
}
