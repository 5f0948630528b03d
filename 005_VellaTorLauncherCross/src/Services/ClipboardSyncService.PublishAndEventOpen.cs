/*
 * Captures a baseline of the local clipboard once sync is enabled. It also builds end-to-end
 * sealed publish bodies with idempotent retry keys and opens encrypted incoming clipboard events.
 * It classifies server replies and delivery state, and schedules background key upkeep.
 * ArmPostEnableBaseline must run first: it sets the flag and bumps the epoch that
 * CapturePostEnableBaselineAsync and DeferPostEnableCapture check, so a capture begun under an
 * older arming can neither record a baseline nor push back the retry time. Publishing never falls
 * back to plaintext: CreateLocalPublishBody throws when no account key is ready, and
 * BuildClipboardPublishBody reports that hold before rethrowing.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Input.Platform;
using SkiaSharp;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// Resets every piece of baseline state and increments the arming epoch. Any capture already in
    /// flight then carries a stale epoch, so its result and its failure backoff are both discarded.
    /// The revision and time recorded here are what RevisionMoved and PostEnableArmAgeMs compare
    /// against later.
    /// </summary>
    private void ArmPostEnableBaseline()
    {
        _baselineLocalClipboardOnNextRead = true;
        _baselineArmedRevision = TryReadClipboardRevisionNow();
        _baselineArmedAtUtc = ClipboardUtcNow;
        _postEnableBaseline = null;
        _postEnableCaptureFailures = 0;
        _postEnableCaptureRetryNotBeforeUtc = DateTime.MinValue;
        Interlocked.Increment(ref _postEnableArmingEpoch);
    }

    /// <summary>
    /// Reads the local clipboard once after arming and stores it as the baseline. A null read or an
    /// exception schedules a backoff retry; cancellation just returns without counting as a
    /// failure.
    /// </summary>
    private async Task CapturePostEnableBaselineAsync()
    {
        // Nothing to do unless a baseline is armed and none has been recorded yet.
        if (!_baselineLocalClipboardOnNextRead || _postEnableBaseline is not null)
            return;
        // Respects the backoff set by DeferPostEnableCapture after a failed read.
        if (ClipboardUtcNow < _postEnableCaptureRetryNotBeforeUtc)
            return;
        // Only one capture runs at a time; the flag is cleared in the finally block even when the
        // method returns early.
        if (Interlocked.CompareExchange(ref _postEnableCaptureInFlight, 1, 0) != 0)
            return;
        // The epoch is read before any await so that a re-arm during the read is detected
        // afterwards.
        var epoch = Interlocked.Read(ref _postEnableArmingEpoch);
        try
        {
            // A change in the automatic run generation while awaiting means the run was restarted
            // or stopped, and the read is thrown away.
            var generation = Volatile.Read(ref _automaticRunGeneration);
            using var operation = BeginClipboardOperation(allowAutomaticPublish: true);
            await CurrentClipboardOperation.AdmitAsync();
            if (!IsAutomaticRunCurrent(generation))
                return;
            await RequireCurrentClipboardOperationAsync();
            // A null clipboard from the resolver is treated like a failed read and leads to a
            // deferred retry.
            var local = await GuardClipboardOperationAsync(() =>
            {
                var cb = _clipboardResolver();
                return cb is not null ? TryReadLocalClipboardAsync(cb) : Task.FromResult<LocalClipboardSnapshot?>(null);
            });
            if (local is null)
                DeferPostEnableCapture(epoch);
            // Every gate is checked again after the awaits, because arming, stopping or another
            // capture may have happened during the read.
            if (local is null
                || !IsAutomaticRunCurrent(generation)
                || epoch != Interlocked.Read(ref _postEnableArmingEpoch)
                || !_baselineLocalClipboardOnNextRead
                || _postEnableBaseline is not null)
                return;
            RecordPostEnableBaseline(local, "tick_start");
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The failure counter only moves when the epoch still matches. So the notice below
            // fires only on the first failure of the current arming, because arming resets the
            // counter to zero.
            DeferPostEnableCapture(epoch);
            DiagLog.Warn("CLIPBOARD", "post-enable baseline read deferred: " + exception.GetType().Name);
            if (_postEnableCaptureFailures == 1)
                Telemetry.CaptureNotice("post-enable clipboard baseline read failed (" + exception.GetType().Name + "); retrying with backoff", "launcher-clipboard", "post-enable-baseline-read-failed", exception.GetType().Name);
        }
        finally
        {
            Interlocked.Exchange(ref _postEnableCaptureInFlight, 0);
        }
    }

    /// <summary>
    /// Stale epochs are ignored. The first failure waits 1 second and every later one waits 5
    /// seconds. Failures at t=0 and t=1 s give retry times of t=1 s and t=6 s.
    /// </summary>
    private void DeferPostEnableCapture(long epoch)
    {
        if (epoch != Interlocked.Read(ref _postEnableArmingEpoch))
            return;
        _postEnableCaptureFailures++;
        _postEnableCaptureRetryNotBeforeUtc = ClipboardUtcNow.Add(
            _postEnableCaptureFailures == 1 ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(5));
    }

    private long PostEnableArmAgeMs()
        => (long)(ClipboardUtcNow - _baselineArmedAtUtc).TotalMilliseconds;

    /// <summary>
    /// Returns a string for diagnostics: "true" or "false" when both revisions are known, and
    /// "unknown" when either is null.
    /// </summary>
    private static string RevisionMoved(ClipboardRevision? before, ClipboardRevision? after)
        => before is { } first && after is { } second
            ? (first != second ? "true" : "false")
            : "unknown";

    /// <summary>
    /// Builds the fingerprint from the witness revision, the snapshot hash, a SHA-256 hex of the
    /// text, and the image hash. PlainText is preferred over Text. Empty or null text and image
    /// hashes become null rather than a value.
    /// </summary>
    private static ClipboardSharingPolicy.PostEnableFingerprint PostEnableFingerprintOf(LocalClipboardSnapshot local)
    {
        var plainText = local.PlainText ?? local.Text;
        return new ClipboardSharingPolicy.PostEnableFingerprint(
            local.Witness?.Revision,
            local.Hash,
            string.IsNullOrEmpty(plainText) ? null : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(plainText))),
            string.IsNullOrEmpty(local.ImageHash) ? null : local.ImageHash);
    }

    /// <summary>
    /// Tracks a single held candidate. The same key leaves its hold start time untouched, while a
    /// different key first clears all hold timing.
    /// </summary>
    private void NoteHeldPublishCandidate(string snapshotKey)
    {
        if (string.Equals(_heldPublishSnapshotKey, snapshotKey, StringComparison.Ordinal))
            return;
        ClearHeldPublish();
        _heldPublishSnapshotKey = snapshotKey;
    }

    private void ClearHeldPublish()
    {
        _heldPublishSinceUtc = null;
        _heldPublishSnapshotKey = null;
        _nextHeldPublishPolicyRefreshUtc = DateTime.MinValue;
    }

    /// <summary>
    /// True only while a hold start is recorded and less than HeldPublishFastPolicyWindow has
    /// passed since it.
    /// </summary>
    private bool InHeldPublishFastPolicyWindow(DateTime now)
        => _heldPublishSinceUtc is { } since && now - since < HeldPublishFastPolicyWindow;

    /// <summary>
    /// A synchronous probe that never awaits. If the revision task has not already completed
    /// successfully, the result is null.
    /// </summary>
    private ClipboardRevision? TryReadClipboardRevisionNow()
    {
        try
        {
            var revision = ReadClipboardRevisionAsync();
            return revision.IsCompletedSuccessfully ? revision.Result : null;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>
    /// The episode tracker decides whether to report. When it allows it, one telemetry notice, one
    /// log line and one toast are emitted together.
    /// </summary>
    private void ReportAutomaticPublishEncryptionHold()
    {
        if (!_clipboardPublishEncryptionEpisode.ShouldReport(
                "clipboard-automatic-publish-encryption-not-ready"))
            return;
        Telemetry.CaptureNotice(
            "Automatic clipboard publish held because encryption is not ready; no plaintext fallback.",
            "launcher-clipboard",
            "clipboard-automatic-publish-encryption-not-ready");
        var message = Loc.T("ClipboardSync_EncryptionPausedMessage");
        _log(message);
        _showToast(Loc.T("ClipboardSync_EncryptionPausedTitle"), message);
    }

    private string AccountId
        => ResolveEffectiveAccountId(_serverAccountUserId, ConfiguredUserId);

    internal static string ResolveEffectiveAccountId(string? serverAccountUserId, string? configuredUserId)
        => (serverAccountUserId ?? string.Empty).Trim();

    /// <summary>
    /// Keeps publish retries idempotent. A pending attempt for the same snapshot key is returned
    /// unchanged, so it keeps its client event id and body. Any other key gets a new id and a body
    /// built with it. A blank snapshot key, a null factory or a blank generated id throws.
    /// </summary>
    internal static ClipboardPublishAttempt ResolvePendingLocalPublish(
        ClipboardPublishAttempt? pending,
        string snapshotKey,
        Func<string, ClipboardPublishBody> bodyFactory,
        Func<string>? clientEventIdFactory = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshotKey);
        ArgumentNullException.ThrowIfNull(bodyFactory);
        // The default id is a GUID in "N" format: 32 hex digits without dashes.
        clientEventIdFactory ??= static () => Guid.NewGuid().ToString("N");
        if (pending is not null && string.Equals(pending.SnapshotKey, snapshotKey, StringComparison.Ordinal))
            return pending;
        var clientEventId = clientEventIdFactory();
        if (string.IsNullOrWhiteSpace(clientEventId))
            throw new InvalidOperationException("Clipboard publish idempotency key factory returned an empty value.");
        return new ClipboardPublishAttempt(snapshotKey, bodyFactory(clientEventId));
    }

    /// <summary>
    /// Fields are joined with the U+001F unit separator. A change in device, server account,
    /// content type or hash gives a new key, and so a new publish attempt in
    /// ResolvePendingLocalPublish.
    /// </summary>
    private string GetLocalPublishSnapshotKey(LocalClipboardSnapshot local)
        => string.Join('\u001F', DeviceId, _serverAccountUserId, local.ContentType, local.Hash);

    /// <summary>
    /// A null response or a non-success status shows nothing and returns false.
    /// </summary>
    internal static bool TryShowLocalPublishToast(
        HttpResponseMessage? publish,
        LocalClipboardDeliveryState deliveryState,
        string contentLabel,
        string platformName,
        Action<string, string> showToast)
    {
        if (publish?.IsSuccessStatusCode != true)
            return false;
        showToast("Clipboard", BuildLocalPublishToast(contentLabel, platformName, deliveryState));
        return true;
    }

    /// <summary>
    /// Returns Unknown unless the event id is positive, the history passes validation, the device
    /// id is non-blank, and the event appears in the history as originating from this device. After
    /// that, any apply entry for the event means Applied; otherwise it is Waiting.
    /// </summary>
    internal static LocalClipboardDeliveryState ResolveLocalPublishDeliveryState(
        long? publishedEventId,
        ClipboardRecentResponse? recent,
        string currentDeviceId)
    {
        // The `is not > 0` pattern covers both a null id and a non-positive id.
        if (publishedEventId is not > 0
            || !TransferSourcePayloadValidator.IsValidClipboardHistory(recent)
            || string.IsNullOrWhiteSpace(currentDeviceId))
            return LocalClipboardDeliveryState.Unknown;
        var ownItem = recent.Events.FirstOrDefault(item => item.Id == publishedEventId.Value);
        if (ownItem is null || !string.Equals(ownItem.OriginDeviceId, currentDeviceId, StringComparison.Ordinal))
            return LocalClipboardDeliveryState.Unknown;
        return recent.Applies.Any(item => item.EventId == publishedEventId.Value)
            ? LocalClipboardDeliveryState.Applied
            : LocalClipboardDeliveryState.Waiting;
    }

    /// <summary>
    /// Only the status sentence is localized; the surrounding sentence is fixed text. Any state
    /// other than Waiting or Applied maps to the unconfirmed-delivery key.
    /// </summary>
    internal static string BuildLocalPublishToast(
        string contentLabel,
        string platformName,
        LocalClipboardDeliveryState deliveryState)
    {
        var statusKey = deliveryState switch
        {
            LocalClipboardDeliveryState.Waiting => "Transfers_Status_WaitingForDevice",
            LocalClipboardDeliveryState.Applied => "Transfers_Status_AppliedAutomatically",
            _ => "Transfers_Status_DeliveryUnconfirmed"
        };
        var statusText = Loc.T(statusKey);
        return $"Copied {contentLabel} on {platformName}. {statusText}.";
    }

    /// <summary>
    /// When no active key is available, a null key is passed on, so CreateLocalPublishBody throws
    /// ClipboardEncryptionUnavailableException. That path raises the hold notice. Every exception
    /// is rethrown, so the caller never gets a body to publish.
    /// </summary>
    private ClipboardPublishBody BuildClipboardPublishBody(LocalClipboardSnapshot local, string clientEventId)
    {
        try
        {
            var useE2e = TryGetActiveAccountKey(out var key, out var keyVersion, out var accountId);
            return CreateLocalPublishBody(
                local, clientEventId, _platformToken, DeviceId, useE2e ? key : null, keyVersion, accountId,
                AccountIsE2eMode);
        }
        catch (ClipboardEncryptionUnavailableException)
        {
            ReportAutomaticPublishEncryptionHold();
            throw;
        }
        catch (Exception exception)
        {
            LogSyncErrorThrottled("Clipboard: failed to seal payload for E2E publish: " + FormatExceptionForLog(exception));
            throw;
        }
    }

    /// <summary>
    /// Retries only text publishes that carry a non-blank PayloadBase64 and were answered with 400,
    /// 413, 415 or 422. For example, a rich text body rejected with 413 is resent with
    /// PayloadBase64 cleared; its sealed Text stays in place. Any other response is returned as is.
    /// </summary>
    internal static async Task<HttpResponseMessage> PostAutomaticClipboardWithPlainFallbackAsync(
        ClipboardPublishBody body,
        Func<ClipboardPublishBody, Task<HttpResponseMessage>> publishAsync,
        Action<ClipboardPublishBody> rememberPlainOnly)
    {
        var publish = await publishAsync(body);
        if (body.ContentType != ContentTypeText
            || string.IsNullOrWhiteSpace(body.PayloadBase64)
            || publish.StatusCode is not (HttpStatusCode.BadRequest or HttpStatusCode.RequestEntityTooLarge
                or HttpStatusCode.UnsupportedMediaType or HttpStatusCode.UnprocessableEntity))
            return publish;

        // The first response is disposed here because only the second one is returned to the
        // caller.
        publish.Dispose();
        var plainBody = body with { PayloadBase64 = null };
        // Lets the caller keep the plain-only body, for example to reuse it on later retries.
        rememberPlainOnly(plainBody);
        return await publishAsync(plainBody);
    }

    /// <summary>
    /// Always produces an encrypted body. A missing key, a non-positive key version or a blank
    /// account id throws instead of falling back.
    /// </summary>
    internal static ClipboardPublishBody CreateLocalPublishBody(
        LocalClipboardSnapshot local,
        string clientEventId,
        string platform,
        string deviceId,
        AccountKey? key,
        int keyVersion,
        string? accountId,
        bool accountIsE2eMode)
    {
        if (key is null || keyVersion <= 0 || string.IsNullOrWhiteSpace(accountId))
            throw new ClipboardEncryptionUnavailableException();
        // Rich snapshots mark their outer event id. On the receiving side, HasRichIntent then sets
        // RichFormatExpected even when the rich extension is missing.
        var outerClientEventId = local.IsRich
            ? TargetedClipboardSendService.MarkRichIntent(clientEventId)
            : clientEventId;
        // The primary sealed content for rich snapshots is PlainText; image bytes are included
        // only for PNG image snapshots.
        var primaryPlainText = local.IsRich ? local.PlainText : local.Text;
        var primaryImageBase64 = local.ContentType == ContentTypeImagePng ? local.ImageBase64 : null;
        var sealed_ = ClipboardE2e.Seal(
            local.ContentType,
            primaryPlainText,
            primaryImageBase64,
            key,
            keyVersion,
            accountId,
            outerClientEventId,
            platform,
            deviceId,
            "account-clipboard-sync-v1");
        // For non-rich content, PayloadBase64 carries whatever the primary seal produced, such as
        // the sealed image.
        var richPayloadBase64 = sealed_.PayloadBase64;
        if (local.IsRich)
        {
            // The second seal uses the same key, version, account, event id, platform and device
            // as the first. Only the content type, the content (local.Text) and the purpose label
            // differ.
            var plainMaterial = ClipboardE2e.Seal(
                ContentTypeText,
                local.Text,
                null,
                key,
                keyVersion,
                accountId,
                outerClientEventId,
                platform,
                deviceId,
                "account-clipboard-rich-v1");
            // The sealed rich material is carried in PayloadBase64 as the rich extension, which
            // TryOpenEncryptedEvent opens with OpenRichTextExtension.
            richPayloadBase64 = plainMaterial.Text;
        }
        return new ClipboardPublishBody(
            sealed_.Text,
            sealed_.ContentType,
            richPayloadBase64,
            platform,
            deviceId,
            Encrypted: true,
            ClientEventId: sealed_.ClientEventId,
            KeyVersion: sealed_.KeyVersion);
    }

    /// <summary>
    /// All outputs are reset first. The method returns true only when E2E is active, the policy
    /// enables clipboard E2E with a positive key version, the account id is non-blank, and the key
    /// store reports Found.
    /// </summary>
    private bool TryGetActiveAccountKey(out AccountKey? key, out int keyVersion, out string accountId)
    {
        key = null;
        keyVersion = 0;
        accountId = string.Empty;
        if (!E2eActive || _policy is null || !_policy.ClipboardE2eEnabled || _policy.KeyVersion <= 0)
            return false;
        var canonicalAccountId = AccountId;
        if (string.IsNullOrWhiteSpace(canonicalAccountId))
            return false;

        var read = _keyStore.ReadAccountKey(canonicalAccountId, _policy.KeyVersion);
        if (read.State != SecureStoreState.Found)
            return false;
        key = read.Value;
        keyVersion = _policy.KeyVersion;
        accountId = canonicalAccountId;
        return true;
    }

    /// <summary>
    /// Returns the first matching reason code, checked in order. A read failure gives "pending"
    /// when a recipient envelope is pending, and "store unavailable" otherwise. NotFound gives
    /// "pending", and any other state gives "account_e2e_unavailable".
    /// </summary>
    private string ResolveTargetedAccountE2eFailure()
    {
        if (_keyStore is null)
            return "account_e2e_unavailable";

        if (_deviceCustodyUnavailable || !_keyStore.IsSecureStoreAvailable)
            return "sender_key_store_unavailable";

        // A recorded readiness failure takes precedence over the generic policy reason.
        if (_policy is null)
            return _policyReadinessFailure ?? "account_e2e_policy_unavailable";
        if (!_policy.ClipboardE2eEnabled || _policy.KeyVersion <= 0 || string.IsNullOrWhiteSpace(AccountId))
            return "account_e2e_unavailable";

        var read = _keyStore.ReadAccountKey(AccountId, _policy.KeyVersion);
        if (read.IsFailure
            && _keyStore.IsAccountRecipientPending(AccountId, ServerUrl, DeviceId, _policy.KeyVersion))
            return "account_key_envelope_pending";
        if (read.IsFailure)
            return "sender_key_store_unavailable";
        return read.State == SecureStoreState.NotFound
            ? "account_key_envelope_pending"
            : "account_e2e_unavailable";
    }

    /// <summary>
    /// `opened` starts as the input payload, so callers receive it unchanged on every path that
    /// does not open it. Inactive E2E and cryptographic failures give Invalid, a missing account id
    /// or key gives KeyNotHeld, and a failing store gives KeyStoreUnavailable.
    /// </summary>
    private EncryptedOpenResult TryOpenEncryptedEvent(
        ClipboardEventPayload payload,
        out ClipboardEventPayload opened)
    {
        opened = payload;
        if (!E2eActive)
        {
            LogSyncErrorThrottled("Clipboard: received an encrypted clip but clipboard E2E is not active on this device — skipping it.");
            return EncryptedOpenResult.Invalid;
        }
        var canonicalAccountId = AccountId;
        if (string.IsNullOrWhiteSpace(canonicalAccountId))
        {
            LogSyncErrorThrottled(
                $"Clipboard: encrypted clip (key v{payload.KeyVersion}) received before the canonical account id was resolved — holding it until the account id is in place.");
            return EncryptedOpenResult.KeyNotHeld;
        }
        var read = _keyStore.ReadAccountKey(canonicalAccountId, payload.KeyVersion);
        // Only Invalid discards the clip. The other two outcomes hold it, so it can be opened once
        // the key or the store becomes available.
        if (read.State != SecureStoreState.Found)
        {
            if (read.IsFailure)
            {
                LogSyncErrorThrottled(
                    $"Clipboard: encrypted clip (key v{payload.KeyVersion}) is on hold because this " +
                    $"device's protected key store is {read.State}; the key may already be here. " +
                    $"Nothing is skipped or acknowledged until the store answers again.");
                return EncryptedOpenResult.KeyStoreUnavailable;
            }

            LogSyncErrorThrottled(
                $"Clipboard: encrypted clip (key v{payload.KeyVersion}) received but the account key has not reached this device yet; waiting for key delivery.");
            return EncryptedOpenResult.KeyNotHeld;
        }
        var key = read.Value;
        try
        {
            var (plainText, imageBase64) = ClipboardE2e.Open(payload, key, canonicalAccountId!);
            string? decryptedRichBundleBase64 = null;
            // Rich formatting is expected for text clips that carry an extension or a rich-intent
            // event id. The receiver can then tell when rich content was sent but could not be
            // recovered.
            var richFormatExpected = string.Equals(payload.ContentType, ContentTypeText, StringComparison.Ordinal)
                && (!string.IsNullOrWhiteSpace(payload.PayloadBase64)
                    || TargetedClipboardSendService.HasRichIntent(payload.ClientEventId));
            if (!string.IsNullOrWhiteSpace(payload.PayloadBase64)
                && string.Equals(payload.ContentType, ContentTypeText, StringComparison.Ordinal))
            {
                // A failed extension is not fatal: the clip is still delivered as its
                // authenticated plain text.
                try
                {
                    decryptedRichBundleBase64 = ClipboardE2e.OpenRichTextExtension(
                        payload, key, canonicalAccountId!);
                }
                catch (Exception exception) when (exception is CryptographicException
                    or FormatException or DecoderFallbackException)
                {
                    _log(
                        $"Clipboard: optional Rich extension for event {payload.Id} could not be opened; continuing with plain text. {FormatExceptionForLog(exception)}");
                }
            }
            // PayloadBase64 is replaced by the opened image, which is null for text clips.
            // Encrypted is set to false, so later steps treat the payload as already opened.
            opened = payload with
            {
                Text = plainText,
                PayloadBase64 = imageBase64,
                Encrypted = false,
                DecryptedRichBundleBase64 = decryptedRichBundleBase64,
                RichFormatExpected = richFormatExpected
            };
            return EncryptedOpenResult.Opened;
        }
        catch (Exception exception) when (exception is CryptographicException
            or FormatException or DecoderFallbackException)
        {
            LogSyncErrorThrottled(
                $"Clipboard: discarding an un-openable encrypted clip (key v{payload.KeyVersion}) — we hold a v{payload.KeyVersion} key and the account id is resolved, so the sender used a different v{payload.KeyVersion} key (split-brain) or the clip was tampered with: {FormatExceptionForLog(exception)}");
            return EncryptedOpenResult.Invalid;
        }
    }

    /// <summary>
    /// Accepts the rich bundle only when its PlainText matches the authenticated plain text exactly
    /// (ordinal comparison). A mismatched bundle is disposed here, while on success the caller owns
    /// the returned bundle.
    /// </summary>
    internal static bool TryDecodeMatchingRichExtension(
        string? richExtension,
        string? authenticatedPlainText,
        out ClipboardBundle? bundle)
    {
        bundle = null;
        if (authenticatedPlainText is null
            || !TryDecodeRichClipboardValue(richExtension, out var decoded)
            || decoded is null)
            return false;
        if (!string.Equals(decoded.PlainText, authenticatedPlainText, StringComparison.Ordinal))
        {
            decoded.Dispose();
            return false;
        }
        bundle = decoded;
        return true;
    }

    /// <summary>
    /// Inactive E2E accepts legacy plaintext. Active E2E with an unconfirmed policy holds the
    /// event. A confirmed policy rejects plaintext when enabled and accepts it as legacy when
    /// disabled.
    /// </summary>
    internal static PlaintextClipboardEventDecision DecidePlaintextEventDecision(
        bool e2eActive,
        bool policyConfirmed,
        bool policyEnabled)
    {
        if (!e2eActive)
            return PlaintextClipboardEventDecision.AcceptLegacy;
        if (!policyConfirmed)
            return PlaintextClipboardEventDecision.HoldUntilPolicyConfirmed;
        return policyEnabled
            ? PlaintextClipboardEventDecision.RejectE2ePlaintext
            : PlaintextClipboardEventDecision.AcceptLegacy;
    }

    /// <summary>
    /// Checks case-insensitive substrings in a fixed order. A body containing both "device_revoked"
    /// and "clipboard_e2e_required" reports "device revoked".
    /// </summary>
    internal static string DescribeClipboardResponse(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return "no server detail";
        if (body.Contains("device_revoked", StringComparison.OrdinalIgnoreCase))
            return "device revoked";
        if (body.Contains("device_session_mismatch", StringComparison.OrdinalIgnoreCase))
            return "device/session mismatch";
        if (body.Contains("clipboard_e2e_required", StringComparison.OrdinalIgnoreCase))
            return "encryption required";
        if (body.Contains("clipboard_recipient_unavailable", StringComparison.OrdinalIgnoreCase))
            return "recipient unavailable";
        return "server rejected request";
    }

    /// <summary>
    /// An E2E-required reply asks for a rebuilt, freshly sealed body, and sender-not-ready asks for
    /// a later retry. Anything else, including a null body, suppresses publishing until the
    /// clipboard changes.
    /// </summary>
    internal static ClipboardPublishConflictResolution ResolveClipboardPublishConflict(string? body)
    {
        if (body?.Contains("clipboard_e2e_required", StringComparison.OrdinalIgnoreCase) == true)
            return ClipboardPublishConflictResolution.RetryWithFreshBody;
        if (body?.Contains("clipboard_sender_not_ready", StringComparison.OrdinalIgnoreCase) == true)
            return ClipboardPublishConflictResolution.RetryWhenSenderReady;
        return ClipboardPublishConflictResolution.SuppressUntilClipboardChanges;
    }

    /// <summary>
    /// The window counts as expired at exactly SenderNotReadyRetryWindow.
    /// </summary>
    internal static bool SenderNotReadyRetryExpired(DateTime sinceUtc, DateTime nowUtc)
        => nowUtc - sinceUtc >= SenderNotReadyRetryWindow;

    /// <summary>
    /// True only for an encrypted body sealed under a different key version. A body sealed with v3
    /// while the current version is 4 gives true, and a null attempt gives false.
    /// </summary>
    internal static bool SealedWithStaleKey(
        ClipboardPublishAttempt? attempt, int currentKeyVersion)
        => attempt?.Body is { Encrypted: true } body
           && attempt.Body.KeyVersion != currentKeyVersion;

    /// <summary>
    /// Keeps one sender-not-ready episode per snapshot key; a new key restarts the window and sets
    /// episodeStarted. After the window passes, the episode is cleared, a notice is sent and
    /// publishing is suppressed. A null key suppresses at once.
    /// </summary>
    private ClipboardPublishConflictResolution TrackSenderNotReady(
        string? snapshotKey, out bool episodeStarted)
    {
        var now = ClipboardUtcNow;
        episodeStarted = false;
        if (snapshotKey is null)
            return ClipboardPublishConflictResolution.SuppressUntilClipboardChanges;
        if (_senderNotReadySince is not (var recordedSnapshotKey, var since)
            || recordedSnapshotKey != snapshotKey)
        {
            since = now;
            _senderNotReadySince = (snapshotKey, since);
            episodeStarted = true;
        }
        if (!SenderNotReadyRetryExpired(since, now))
            return ClipboardPublishConflictResolution.RetryWhenSenderReady;

        _senderNotReadySince = null;
        Telemetry.CaptureNotice(
            "clipboard publish: sender still not ready after the retry window",
            "launcher",
            "clipboard-sender-not-ready-expired");
        return ClipboardPublishConflictResolution.SuppressUntilClipboardChanges;
    }

    /// <summary>
    /// Only ClipboardBundleFormatException is turned into false; any other exception from decoding
    /// propagates.
    /// </summary>
    internal static bool TryDecodeRichClipboardValue(string? decryptedText, out ClipboardBundle? bundle)
    {
        try
        {
            return TargetedClipboardSendService.TryDecodeBundle(decryptedText, out bundle);
        }
        catch (ClipboardBundleFormatException)
        {
            bundle = null;
            return false;
        }
    }

    /// <summary>
    /// Every condition must hold. The published device public key must belong to the key store's
    /// current backend generation, so a backend change makes the key not ready. Each call also
    /// reads the key store.
    /// </summary>
    private bool HasReadyClipboardKey()
        => E2eActive
            && _policy is { ClipboardE2eEnabled: true, KeyVersion: > 0 } policy
            && !_deviceCustodyUnavailable
            && _accountKeyConflictVersion != policy.KeyVersion
            && !string.IsNullOrWhiteSpace(_publishedDeviceE2ePublicKey)
            && _publishedDeviceE2eBackendGeneration == _keyStore.SecureStoreBackendGeneration
            && _keyStore.ReadAccountKey(AccountId, policy.KeyVersion).State == SecureStoreState.Found;

    /// <summary>
    /// Starts at most one upkeep run at a time, and no sooner than ReadyMaintenanceInterval after
    /// the last start. The next due time is set before the run starts, so a failing run still waits
    /// a full interval. The method expects to be called inside a clipboard operation, which becomes
    /// the parent.
    /// </summary>
    private void QueueReadyMaintenance(string serverUrl, string? accessToken)
    {
        if (!_readyMaintenanceTask.IsCompleted || ClipboardUtcNow < _nextReadyMaintenanceUtc)
            return;
        _nextReadyMaintenanceUtc = ClipboardUtcNow.Add(ReadyMaintenanceInterval);
        var parent = _clipboardOperation.Value!;
        CancellationTokenSource cancellation;
        // The lock also guards the cleanup in the finally block, so registering this source and
        // clearing it cannot interleave.
        lock (_automaticConsentGate)
        {
            parent.CheckMemory();
            cancellation = new CancellationTokenSource();
            _readyMaintenanceCancellation = cancellation;
        }
        _readyMaintenanceTask = Task.Run(async () =>
        {
            try
            {
                // The run is skipped if the parent operation is no longer current by the time it
                // starts.
                if (!IsReenteredOperationCurrent(parent))
                    return;
                // This token becomes the flow's maintenance token, which
                // CreateMaintenanceRequestTimeout links each request timeout to.
                _maintenanceCancellation.Value = cancellation.Token;
                using (BeginClipboardOperation(allowAutomaticPublish: true))
                {
                    await CurrentClipboardOperation.AdmitAsync();
                    ApplyClipboardHeaders(_maintenanceHttpClient, accessToken);
                    // This upkeep path passes false for account mutation and true for fulfilling
                    // pending grants.
                    await MaintainClipboardE2eCoreAsync(_maintenanceHttpClient, serverUrl,
                        allowAccountMutation: false, fulfillPendingGrants: true);
                    parent.Check();
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                // Failures are logged only while the parent is still current; failures from stale
                // runs stay silent.
                if (IsReenteredOperationCurrent(parent))
                    DiagLog.Warn("CLIPBOARD", "ready upkeep deferred: " + exception.GetType().Name);
            }
            finally
            {
                lock (_automaticConsentGate)
                {
                    // The field is cleared only if it still points to this run's source, so a
                    // newer run's source is left in place.
                    if (ReferenceEquals(_readyMaintenanceCancellation, cancellation))
                        _readyMaintenanceCancellation = null;
                    cancellation.Dispose();
                }
            }
        });
    }

    /// <summary>
    /// Acts only when a connectivity retry is pending and there are no auth failures and no
    /// revocation signal. It then clears the backoff, the due time and the failure counters, so the
    /// next tick is no longer delayed by them.
    /// </summary>
    internal void NotifyConnectivityChanged()
    {
        if (!_connectivityRetryScheduled || _consecutiveAuthFailures != 0 || _deviceRevokedSignaled)
            return;
        _connectivityRetryScheduled = false;
        _clipboardBackoffUntil = DateTime.MinValue;
        _nextClipboardTickDueUtc = DateTime.MinValue;
        _consecutiveConnectivityFailures = 0;
        _consecutivePollTimeouts = 0;
    }

    internal Task WaitForReadyMaintenanceForQaAsync() => _readyMaintenanceTask;

    /// <summary>
    /// Replaces both HTTP clients with clients over the given handler and disables long polling.
    /// Each client is built with disposeHandler set to false, so the handler outlives the disposed
    /// clients, and with an infinite timeout, so cancellation tokens alone bound requests.
    /// </summary>
    internal void SetHttpHandlerForQa(HttpMessageHandler handler)
    {
        _httpClient.Dispose();
        _maintenanceHttpClient.Dispose();
        _longPollAllowed = false;
        _registerTransportForQa = handler;
        _httpClientFactoryForQa = () => new HttpClient(handler, disposeHandler: false)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        _httpClient = _httpClientFactoryForQa();
        _maintenanceHttpClient = new HttpClient(handler, disposeHandler: false)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    /// <summary>
    /// The source is linked to the flow's maintenance token and cancels itself after
    /// ShortRequestTimeout; the caller must dispose it.
    /// </summary>
    private CancellationTokenSource CreateMaintenanceRequestTimeout()
    {
        var timeout = CancellationTokenSource.CreateLinkedTokenSource(
            _maintenanceCancellation.Value);
        timeout.CancelAfter(ShortRequestTimeout);
        return timeout;
    }

    /// <summary>
    /// Runs the core upkeep as a background task of the current clipboard operation. By default it
    /// allows account mutation and fulfils pending grants.
    /// </summary>
    private Task MaintainClipboardE2eAsync(
        HttpClient client,
        string serverUrl,
        bool allowAccountMutation = true,
        bool fulfillPendingGrants = true)
        => CurrentClipboardOperation.RunBackgroundAsync(async () =>
            await MaintainClipboardE2eCoreAsync(
                client,
                serverUrl,
                allowAccountMutation,
                fulfillPendingGrants));
}
