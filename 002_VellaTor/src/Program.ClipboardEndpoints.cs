/*
 * Serves the clipboard-sync HTTP calls: publishing a text or PNG event, long-polling for the next
 * event, reporting an event as applied or skipped on a receiving device, and reading the current
 * event. Every handler first authenticates the device session with ValidateDeviceAccessAsync and
 * returns its error result unchanged. All handlers work against the same metadataDbPath store. A
 * successful first-time publish pulses FolderChangeFeed under the user's clipboard key, which
 * wakes long-poll requests registered under that same key. When the account requires end-to-end
 * encryption, the read paths hide encrypted events from devices without the E2E capability.
 */
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Push;
using VellaTor.Server;

internal partial class Program
{
    private sealed partial class ClientCallHandlers
    {
        /// <summary>
        /// Validates the payload, saves it through SaveClipboardEventAsync and, unless the save was
        /// a replay, wakes waiters and schedules push notifications. Checks run from cheap to
        /// costly: auth, origin, encryption policy, content shape, recipients, then the sender's
        /// clipboard switch. The first failing check decides the error result.
        /// </summary>
        internal async Task<IResult> PublishClipboardAsync(HttpRequest request, ClipboardPublishRequest payload)
        {
            var (publishSession, authError) = await ValidateDeviceAccessAsync(request, metadataDbPath);
            if (authError != null)
            {
                return authError;
            }

            // Presence is refreshed right after auth, so a request rejected later for bad content
            // still counts as activity from this device.
            await TouchClipboardPresenceAsync(clipboardPresenceTouched, clipboardPresenceThrottle, metadataDbPath, publishSession.DeviceId, publishSession.UserId, app);

            var originPlatform = (payload.OriginPlatform ?? string.Empty).Trim();
            var originDeviceId = (payload.OriginDeviceId ?? string.Empty).Trim();
            // Both fields are trimmed first, so values made only of whitespace are rejected here
            // rather than stored.
            if (string.IsNullOrWhiteSpace(originPlatform) || string.IsNullOrWhiteSpace(originDeviceId))
            {
                return Results.BadRequest("originPlatform and originDeviceId are required");
            }

            // A session can only publish as its own device. The comparison is ordinal, so case
            // differences count as a mismatch.
            if (!originDeviceId.Equals(publishSession.DeviceId, StringComparison.Ordinal))
            {
                return EndpointSecurityResponses.DeviceSessionMismatch(originDeviceId);
            }

            // A missing contentType defaults to text/plain. Lowercasing lets "Image/PNG" match the
            // switch cases below.
            var requestedContentType = (payload.ContentType ?? "text/plain").Trim().ToLowerInvariant();
            var isEncrypted = payload.Encrypted.GetValueOrDefault();

            var trimmedClientEventId = payload.ClientEventId?.Trim();
            if (trimmedClientEventId != null)
            {
                try
                {
                    // The encoder is built to throw on invalid input, so a string holding a lone
                    // surrogate fails here instead of being counted. The 128 limit is in bytes,
                    // not characters: 43 characters of three UTF-8 bytes each (129 bytes) are
                    // rejected.
                    if (new UTF8Encoding(false, true).GetByteCount(trimmedClientEventId) > 128)
                    {
                        return Results.BadRequest($"clientEventId is limited to {128} UTF-8 bytes");
                    }
                }
                catch (EncoderFallbackException)
                {
                    return Results.BadRequest("clientEventId is not valid UTF-8");
                }
            }

            var clipboardPolicy = await GetClipboardE2ePolicyAsync(metadataDbPath, publishSession.UserId);
            // The account policy is checked before any content parsing, so an unencrypted event on
            // an E2E account gets this 409 with reasonCode clipboard_e2e_required even when its
            // content is malformed.
            if (clipboardPolicy.ClipboardE2eEnabled && !isEncrypted)
            {
                return Results.Problem(
                    "This account requires end-to-end encrypted clipboard events.",
                    null,
                    409,
                    "Clipboard encryption required",
                    null,
                    new Dictionary<string, object?> { ["reasonCode"] = "clipboard_e2e_required" });
            }

            // Encrypted events must carry a client event id and a positive key version. The raw id
            // is tested with IsNullOrWhiteSpace, which has the same effect as testing the trimmed
            // value.
            if (isEncrypted
                && (string.IsNullOrWhiteSpace(payload.ClientEventId) || payload.KeyVersion.GetValueOrDefault() <= 0))
            {
                return Results.BadRequest("encrypted clipboard events require a non-empty clientEventId and keyVersion > 0");
            }

            var text = string.Empty;
            string? payloadBase64 = null;
            switch (requestedContentType)
            {
                case "text/plain":
                    text = payload.Text ?? string.Empty;
                    // Encrypted text may be empty at this point; it is rejected further down if it
                    // does not decode to an accepted envelope.
                    if (!isEncrypted && string.IsNullOrWhiteSpace(text))
                    {
                        return Results.BadRequest("text is required when contentType is text/plain");
                    }

                    if (isEncrypted)
                    {
                        // The ciphertext budget is twice the plain-text limit plus 32 bytes. With
                        // ClipboardMaxTextLength 1000 this is 2032 bytes, and the base64 budget is
                        // (2032 + 2) / 3 * 4 = 2712 characters. checked makes a huge configured
                        // limit throw instead of wrapping to a negative budget.
                        var maxCipherBytes = checked(options.ClipboardMaxTextLength * 2 + 32);
                        var maxCipherBase64Length = checked((maxCipherBytes + 2) / 3 * 4);
                        // The string length is checked before decoding, so an oversized string is
                        // rejected without being decoded.
                        if (text.Length > maxCipherBase64Length)
                        {
                            return Results.BadRequest("Encrypted clipboard text payload is too large");
                        }

                        byte[] cipherText;
                        try
                        {
                            cipherText = Convert.FromBase64String(text);
                        }
                        catch (FormatException)
                        {
                            return Results.BadRequest("Encrypted clipboard text is not a valid base64 value");
                        }

                        // The decoded length is checked again, because the character limit alone
                        // lets through up to two bytes more than the byte budget.
                        if (cipherText.Length > maxCipherBytes)
                        {
                            return Results.BadRequest("Encrypted clipboard text payload is too large");
                        }

                        // Decoding and re-encoding must give back the exact input. This rejects
                        // text that decodes but differs from the canonical form, for example
                        // base64 with embedded whitespace, which FromBase64String skips.
                        if (!string.Equals(Convert.ToBase64String(cipherText), text, StringComparison.Ordinal))
                        {
                            return Results.BadRequest("Encrypted clipboard text is not canonical base64");
                        }

                        // The decoded bytes must pass ClipboardCipher.LooksEncrypted. The error
                        // names the two envelope formats that are accepted.
                        if (!ClipboardCipher.LooksEncrypted(cipherText))
                        {
                            return Results.BadRequest("Encrypted clipboard text is not a valid TBC1/TBC2 envelope");
                        }

                        // A rich extension is accepted only next to encrypted text. It passes the
                        // same decode, size and canonical checks as the text and must also pass
                        // IsMetadataAuthenticated.
                        if (!string.IsNullOrWhiteSpace(payload.PayloadBase64))
                        {
                            byte[] richExtension;
                            try
                            {
                                richExtension = Convert.FromBase64String(payload.PayloadBase64);
                            }
                            catch (FormatException)
                            {
                                return Results.BadRequest("Encrypted Rich clipboard extension is not valid base64");
                            }

                            // An extension that decodes to zero bytes is rejected here, sharing
                            // the too-large message. Its upper bound is the same byte budget as
                            // the encrypted text.
                            if (richExtension.Length == 0 || richExtension.Length > maxCipherBytes)
                            {
                                return Results.BadRequest("Encrypted Rich clipboard extension is too large");
                            }

                            if (!string.Equals(Convert.ToBase64String(richExtension), payload.PayloadBase64, StringComparison.Ordinal))
                            {
                                return Results.BadRequest("Encrypted Rich clipboard extension is not canonical base64");
                            }

                            if (!ClipboardCipher.LooksEncrypted(richExtension) || !ClipboardCipher.IsMetadataAuthenticated(richExtension))
                            {
                                return Results.BadRequest("Encrypted Rich clipboard extension must be a TBC2 envelope");
                            }

                            payloadBase64 = payload.PayloadBase64;
                        }
                    }
                    else
                    {
                        // Unencrypted text cannot carry a rich extension.
                        if (!string.IsNullOrWhiteSpace(payload.PayloadBase64))
                        {
                            return Results.BadRequest("Rich clipboard extension requires an encrypted text event");
                        }

                        int textByteCount;
                        try
                        {
                            // The plain-text limit counts UTF-8 bytes, so "é" uses 2 of the
                            // ClipboardMaxTextLength budget while "e" uses 1.
                            textByteCount = new UTF8Encoding(false, true).GetByteCount(text);
                        }
                        catch (EncoderFallbackException)
                        {
                            return Results.BadRequest("Clipboard text is not valid UTF-8");
                        }

                        if (textByteCount > options.ClipboardMaxTextLength)
                        {
                            return Results.BadRequest("Clipboard text payload is too large");
                        }
                    }

                    break;
                case "image/png":
                    // Images always need payloadBase64, encrypted or not.
                    if (string.IsNullOrWhiteSpace(payload.PayloadBase64))
                    {
                        return Results.BadRequest("payloadBase64 is required when contentType is image/png");
                    }

                    if (isEncrypted)
                    {
                        byte[] cipherImage;
                        try
                        {
                            cipherImage = Convert.FromBase64String(payload.PayloadBase64);
                        }
                        catch (FormatException)
                        {
                            return Results.BadRequest("payloadBase64 is not a valid base64 value");
                        }

                        if (!string.Equals(Convert.ToBase64String(cipherImage), payload.PayloadBase64, StringComparison.Ordinal))
                        {
                            return Results.BadRequest("Encrypted clipboard image is not canonical base64");
                        }

                        if (!ClipboardCipher.LooksEncrypted(cipherImage))
                        {
                            return Results.BadRequest("Encrypted clipboard image is not a valid TBC1/TBC2 envelope");
                        }

                        // Encrypted images may be 32 bytes over the plain image limit. This size
                        // check runs after the full decode and the envelope check.
                        if (cipherImage.Length > checked(options.ClipboardMaxImageBytes + 32))
                        {
                            return Results.BadRequest($"Clipboard image payload is too large (max {options.ClipboardMaxImageBytes} bytes)");
                        }

                        // The encrypted image is stored as the client sent it, which the canonical
                        // check has already proven equal to the re-encoded bytes.
                        payloadBase64 = payload.PayloadBase64;
                    }
                    else
                    {
                        byte[] imageBytes;
                        try
                        {
                            imageBytes = Convert.FromBase64String(payload.PayloadBase64);
                        }
                        catch (FormatException)
                        {
                            return Results.BadRequest("payloadBase64 is not a valid base64 value");
                        }

                        if (imageBytes.Length == 0)
                        {
                            return Results.BadRequest("Image payload is empty");
                        }

                        if (imageBytes.Length > options.ClipboardMaxImageBytes)
                        {
                            return Results.BadRequest($"Clipboard image payload is too large (max {options.ClipboardMaxImageBytes} bytes)");
                        }

                        // Unencrypted images are stored as the re-encoding of the decoded bytes,
                        // so whitespace or other non-canonical input is normalised before saving.
                        // Content is not checked to be PNG beyond this.
                        payloadBase64 = Convert.ToBase64String(imageBytes);
                    }

                    break;
                default:
                    return Results.BadRequest("Unsupported contentType. Allowed values: text/plain, image/png");
            }

            // The folder header is optional. Its first value is trimmed, and it is null when the
            // header is absent.
            var publishFolderId = request.Headers["X-Folder-Id"].FirstOrDefault()?.Trim();
            var publishUserId = publishSession.UserId;
            // A session without a user id gets 401 only here, after all content checks have
            // passed.
            if (string.IsNullOrWhiteSpace(publishUserId))
            {
                return Results.Unauthorized();
            }

            // Returns either the resolved recipient list, which may be null, or an error result.
            // The last argument is true only when the event is encrypted and the account enforces
            // E2E.
            var (recipientDeviceIds, recipientError) = await ResolveClipboardRecipientDeviceIdsAsync(
                metadataDbPath,
                publishUserId,
                originDeviceId,
                payload.RecipientDeviceIds,
                isEncrypted,
                isEncrypted && clipboardPolicy.ClipboardE2eEnabled);
            if (recipientError != null)
            {
                return recipientError;
            }

            // The sender's own clipboard switch is checked after recipient resolution. A disabled
            // sender gets 409 with reason clipboard_disabled.
            if (!await GetClipboardEnabledAsync(metadataDbPath, publishSession.DeviceId))
            {
                return Results.Conflict(new { status = "rejected", reason = "clipboard_disabled" });
            }

            // When the client omits SaveToHistory, it becomes true only if an explicit, non-empty
            // recipient list was resolved; with a null or empty list it becomes false.
            var saveResult = await SaveClipboardEventAsync(
                metadataDbPath,
                originPlatform,
                originDeviceId,
                requestedContentType,
                text,
                payloadBase64,
                publishFolderId,
                publishUserId,
                isEncrypted,
                payload.ClientEventId,
                payload.KeyVersion.GetValueOrDefault(),
                recipientDeviceIds,
                payload.SaveToHistory ?? (recipientDeviceIds != null && recipientDeviceIds.Count > 0));
            // A non-empty rejection reason from the save becomes a 409 that carries that reason as
            // its reasonCode.
            if (!string.IsNullOrWhiteSpace(saveResult.RejectionReason))
            {
                return Results.Problem(
                    "The sending device must stay enabled and acknowledge its exact current account-key envelope before publishing.",
                    null,
                    409,
                    "Clipboard sender is not ready",
                    null,
                    new Dictionary<string, object?> { ["reasonCode"] = saveResult.RejectionReason });
            }

            // A reused client event id with different content or recipients, or a save that
            // returned no event, becomes a 409 with reasonCode clipboard_event_replay_conflict.
            if (saveResult.IdempotencyConflict || saveResult.Event is null)
            {
                return Results.Problem(
                    "The client event id was already used for different clipboard content or recipients.",
                    null,
                    409,
                    "Clipboard replay conflict",
                    null,
                    new Dictionary<string, object?> { ["reasonCode"] = "clipboard_event_replay_conflict" });
            }

            var saved = saveResult.Event;
            // A replayed save returns the earlier event without waking long-poll waiters, so
            // repeating a publish does not re-announce it.
            if (!saveResult.Replayed)
            {
                FolderChangeFeed.Pulse(FolderChangeFeed.ClipboardUserKey(publishUserId));
            }

            // A retention cleanup failure does not fail the publish. Only the exception type name
            // is sent to telemetry.
            try
            {
                await CleanupClipboardHistoryAsync(metadataDbPath, publishUserId);
            }
            catch (Exception cleanupError)
            {
                Telemetry.CaptureNotice(
                    "Clipboard retention cleanup deferred (" + cleanupError.GetType().Name + ").",
                    "clipboard",
                    new[] { "clipboard-retention-cleanup-failed" });
            }

            // These values are copied into locals for the background closure below, which keeps
            // running after this request has returned.
            var clipEventId = saved.Id.ToString();
            var clipSenderDeviceId = originDeviceId;
            var clipUserId = publishUserId;
            if (!saveResult.Replayed)
            {
                // Push delivery is fire-and-forget: the HTTP response does not wait for it, and a
                // failed send is never reported to the client. Replays send no push.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var pushTargets = await GetClipboardNotificationTargetsAsync(
                            metadataDbPath,
                            clipUserId,
                            clipSenderDeviceId,
                            recipientDeviceIds,
                            isEncrypted && clipboardPolicy.ClipboardE2eEnabled);
                        // Each recipient is tried separately, so one failed send is logged and the
                        // loop carries on with the rest.
                        foreach (var (recipientDeviceId, senderName) in pushTargets)
                        {
                            try
                            {
                                var message = new PushMessage(
                                    PushPriority.High,
                                    null,
                                    new Dictionary<string, string>
                                    {
                                        ["event_type"] = "incoming_clip",
                                        ["event_id"] = clipEventId,
                                        ["title"] = requestedContentType.Equals("image/png", StringComparison.OrdinalIgnoreCase)
                                            ? "New clipboard image"
                                            : "New clipboard text",
                                        ["body"] = "From " + senderName,
                                        ["sender_name"] = senderName,
                                        ["content_type"] = requestedContentType
                                    },
                                    true);
                                // The default token means request cancellation does not stop the
                                // send.
                                await pushSender.SendAsync(recipientDeviceId, message, default);
                            }
                            catch (Exception error)
                            {
                                app.Logger.LogError(error, "Push: failed to notify device={DeviceId} for clip event={EventId}", recipientDeviceId, clipEventId);
                                Telemetry.CaptureError("Push notify failed for clip event=" + clipEventId + " recipient=" + recipientDeviceId, error);
                            }
                        }
                    }
                    catch (Exception batchError)
                    {
                        app.Logger.LogError(batchError, "Push: clipboard push batch failed for event={EventId}", clipEventId);
                        Telemetry.CaptureError("Push clipboard batch failed for event=" + clipEventId, batchError);
                    }
                });
            }

            // The response echoes the stored id, timestamp and content type. A replay returns the
            // earlier event's values.
            return Results.Ok(new
            {
                status = "ok",
                id = saved.Id,
                createdAtUtc = saved.CreatedAtUtc,
                contentType = saved.ContentType
            });
        }

        /// <summary>
        /// Returns the next event after afterId, either at once or after waiting up to 25 seconds.
        /// A long-poll hit returns only the event id. A miss, timeout or cancellation returns 204.
        /// </summary>
        internal async Task<IResult> GetLatestClipboardAsync(HttpRequest request, long? afterId, int? waitSeconds, CancellationToken requestAborted)
        {
            var (latestSession, authError) = await ValidateDeviceAccessAsync(request, metadataDbPath);
            if (authError != null)
            {
                return authError;
            }

            if (string.IsNullOrWhiteSpace(latestSession.UserId))
            {
                AuthRejectDiagnostics.Record("session_has_no_user");
                return Results.Unauthorized();
            }

            await TouchClipboardPresenceAsync(clipboardPresenceTouched, clipboardPresenceThrottle, metadataDbPath, latestSession.DeviceId, latestSession.UserId, app);

            // waitSeconds is clamped to 0..25. Null or 0 means one query and no waiting, and 40
            // becomes 25. The deadline is fixed once, so every loop pass shares the same total
            // budget.
            var wait = TimeSpan.FromSeconds(Math.Clamp(waitSeconds.GetValueOrDefault(), 0, 25));
            var deadlineUtc = DateTimeOffset.UtcNow + wait;
            // A waiter scope is entered only when waiting. Its token, linked to requestAborted, is
            // what ends the wait early.
            using var supersede = wait > TimeSpan.Zero
                ? ClipboardLongPollWaiters.Enter(latestSession.DeviceId, requestAborted)
                : null;

            while (true)
            {
                // The registration is made before the query, so a publish pulse arriving between
                // the query and the wait still completes registration.Task. It is disposed at the
                // end of each pass.
                using var registration = supersede != null
                    ? FolderChangeFeed.Register(FolderChangeFeed.ClipboardUserKey(latestSession.UserId))
                    : null;

                // A device with its clipboard switched off sees no events. Its wait then lasts
                // until the deadline or a cancellation.
                var latest = await GetClipboardEnabledAsync(metadataDbPath, latestSession.DeviceId)
                    ? await GetNextClipboardEventAsync(metadataDbPath, afterId.GetValueOrDefault(), latestSession.UserId, latestSession.DeviceId)
                    : null;

                // An encrypted event is hidden from this device when the account enforces E2E and
                // the device lacks the capability. While waiting, this counts as no new event.
                if (latest is { Encrypted: true }
                    && (await GetClipboardE2ePolicyAsync(metadataDbPath, latestSession.UserId)).ClipboardE2eEnabled
                    && !await GetDeviceClipboardE2eCapabilityAsync(metadataDbPath, latestSession.DeviceId))
                {
                    latest = null;
                }

                // In long-poll mode only the id is returned. The caller needs a separate
                // non-waiting request to get the event body.
                if (latest != null && supersede != null)
                {
                    return Results.Ok(new { id = latest.Id });
                }

                if (latest != null)
                {
                    return Results.Ok(new
                    {
                        id = latest.Id,
                        originPlatform = latest.OriginPlatform,
                        originDeviceId = latest.OriginDeviceId,
                        contentType = latest.ContentType,
                        text = latest.Text,
                        payloadBase64 = latest.PayloadBase64,
                        createdAtUtc = latest.CreatedAtUtc,
                        encrypted = latest.Encrypted,
                        clientEventId = latest.ClientEventId,
                        keyVersion = latest.KeyVersion
                    });
                }

                var remaining = deadlineUtc - DateTimeOffset.UtcNow;
                // Any one condition ends the request with 204: no waiting requested, the deadline
                // passed, the waiter token cancelled, or the change feed draining.
                if (supersede == null
                    || remaining <= TimeSpan.Zero
                    || supersede.Token.IsCancellationRequested
                    || FolderChangeFeed.IsDraining)
                {
                    return Results.NoContent();
                }

                using var delayCancel = CancellationTokenSource.CreateLinkedTokenSource(supersede.Token);
                try
                {
                    // Whichever ends first, the pulse or the remaining delay, sends control back
                    // to the top of the loop to query again. A timeout then exits through the
                    // deadline check.
                    await Task.WhenAny(registration!.Task, Task.Delay(remaining, delayCancel.Token));
                }
                catch (OperationCanceledException)
                {
                    return Results.NoContent();
                }
                finally
                {
                    // Cancelling on every exit stops the pending delay when the pulse wins, so its
                    // timer does not outlive the pass.
                    delayCancel.Cancel();
                }
            }
        }

        /// <summary>
        /// Records that the calling device applied an event. Unlike publish, the clipboard switch
        /// is checked before presence is refreshed, so a disabled device gets 409 without counting
        /// as active.
        /// </summary>
        internal async Task<IResult> MarkClipboardAppliedAsync(HttpRequest request, ClipboardAppliedRequest payload)
        {
            var (appliedSession, authError) = await ValidateDeviceAccessAsync(request, metadataDbPath);
            if (authError != null)
            {
                return authError;
            }

            if (!await GetClipboardEnabledAsync(metadataDbPath, appliedSession.DeviceId))
            {
                return Results.Conflict(new { status = "clipboard_disabled" });
            }

            await TouchClipboardPresenceAsync(clipboardPresenceTouched, clipboardPresenceThrottle, metadataDbPath, appliedSession.DeviceId, appliedSession.UserId, app);

            var receiverPlatform = (payload.ReceiverPlatform ?? string.Empty).Trim();
            var receiverDeviceId = (payload.ReceiverDeviceId ?? string.Empty).Trim();
            // An empty or whitespace format becomes null, which is allowed. Any other value is
            // trimmed and lowercased before validation.
            var appliedFormat = string.IsNullOrWhiteSpace(payload.AppliedFormat)
                ? null
                : payload.AppliedFormat.Trim().ToLowerInvariant();
            if (payload.EventId <= 0L || string.IsNullOrWhiteSpace(receiverPlatform) || string.IsNullOrWhiteSpace(receiverDeviceId))
            {
                return Results.BadRequest("eventId, receiverPlatform and receiverDeviceId are required");
            }

            // Only null, "plain" or "rich" pass here.
            if (appliedFormat is not null and not "plain" and not "rich")
            {
                return Results.BadRequest("appliedFormat must be plain or rich");
            }

            // "rich" requires the request's own contentType to be text/plain, compared without
            // regard to case after trimming.
            if (appliedFormat == "rich"
                && !string.Equals(payload.ContentType?.Trim(), "text/plain", StringComparison.OrdinalIgnoreCase))
            {
                return Results.BadRequest("rich appliedFormat requires a text/plain event");
            }

            // The receiver must be the authenticated device itself, so a session cannot mark
            // events for another device.
            if (!receiverDeviceId.Equals(appliedSession.DeviceId, StringComparison.Ordinal))
            {
                return EndpointSecurityResponses.DeviceSessionMismatch(receiverDeviceId);
            }

            var applied = await Program.MarkClipboardAppliedAsync(
                metadataDbPath,
                appliedSession.UserId,
                payload.EventId,
                receiverPlatform,
                receiverDeviceId,
                payload.ContentType,
                appliedFormat);
            // A null result from the store becomes 404 and carries the requested event id.
            if (applied is null)
            {
                return Results.NotFound(new { error = "clipboard_event_not_found", eventId = payload.EventId });
            }

            return Results.Ok(new
            {
                status = "ok",
                eventId = applied.EventId,
                receiverPlatform = applied.ReceiverPlatform,
                receiverDeviceId = applied.ReceiverDeviceId,
                appliedAtUtc = applied.AppliedAtUtc,
                appliedFormat = applied.AppliedFormat
            });
        }

        /// <summary>
        /// Records that the calling device skipped an event, with the same auth, switch, presence
        /// and device-match sequence as the applied handler.
        /// </summary>
        internal async Task<IResult> MarkClipboardSkippedAsync(HttpRequest request, ClipboardSkippedRequest payload)
        {
            var (skippedSession, authError) = await ValidateDeviceAccessAsync(request, metadataDbPath);
            if (authError != null)
            {
                return authError;
            }

            if (!await GetClipboardEnabledAsync(metadataDbPath, skippedSession.DeviceId))
            {
                return Results.Conflict(new { status = "clipboard_disabled" });
            }

            await TouchClipboardPresenceAsync(clipboardPresenceTouched, clipboardPresenceThrottle, metadataDbPath, skippedSession.DeviceId, skippedSession.UserId, app);

            var receiverPlatform = (payload.ReceiverPlatform ?? string.Empty).Trim();
            var receiverDeviceId = (payload.ReceiverDeviceId ?? string.Empty).Trim();
            // The reason is trimmed and must be non-empty. No further limit on its content or
            // length is applied here.
            var reason = (payload.Reason ?? string.Empty).Trim();
            if (payload.EventId <= 0L
                || string.IsNullOrWhiteSpace(receiverPlatform)
                || string.IsNullOrWhiteSpace(receiverDeviceId)
                || string.IsNullOrWhiteSpace(reason))
            {
                return Results.BadRequest("eventId, receiverPlatform, receiverDeviceId and reason are required");
            }

            if (!receiverDeviceId.Equals(skippedSession.DeviceId, StringComparison.Ordinal))
            {
                return EndpointSecurityResponses.DeviceSessionMismatch(receiverDeviceId);
            }

            // The store call gets the session's user id, not a value from the payload.
            var skipped = await Program.MarkClipboardSkippedAsync(
                metadataDbPath,
                skippedSession.UserId,
                payload.EventId,
                receiverPlatform,
                receiverDeviceId,
                reason);
            if (skipped is null)
            {
                return Results.NotFound(new { error = "clipboard_event_not_found", eventId = payload.EventId });
            }

            return Results.Ok(new
            {
                status = "ok",
                eventId = skipped.EventId,
                receiverPlatform = skipped.ReceiverPlatform,
                receiverDeviceId = skipped.ReceiverDeviceId,
                reason = skipped.Reason,
                skippedAtUtc = skipped.SkippedAtUtc
            });
        }

        /// <summary>
        /// Returns the first event from ListClipboardEventsAsync for this user and device, or 204
        /// when there is none, when clipboard is disabled, or when E2E rules hide it.
        /// </summary>
        internal async Task<IResult> GetCurrentClipboardAsync(HttpRequest request)
        {
            var (session, authError) = await ValidateDeviceAccessAsync(request, metadataDbPath);
            if (authError != null)
            {
                return authError;
            }

            if (string.IsNullOrWhiteSpace(session.UserId))
            {
                return Results.Unauthorized();
            }

            if (!await GetClipboardEnabledAsync(metadataDbPath, session.DeviceId))
            {
                return Results.NoContent();
            }

            // Takes the first element of the returned list. An empty list gives 204.
            var recentEvents = await ListClipboardEventsAsync(metadataDbPath, 1, session.UserId, session.DeviceId, false, true, 0L);
            var current = recentEvents.FirstOrDefault();
            if (current is null)
            {
                return Results.NoContent();
            }

            // Same E2E visibility rule as the long-poll path, but it always ends in 204 because
            // nothing waits here.
            if (current.Encrypted
                && (await GetClipboardE2ePolicyAsync(metadataDbPath, session.UserId)).ClipboardE2eEnabled
                && !await GetDeviceClipboardE2eCapabilityAsync(metadataDbPath, session.DeviceId))
            {
                return Results.NoContent();
            }

            // Unlike the full long-poll response, this one also includes saveToHistory.
            return Results.Ok(new
            {
                id = current.Id,
                originPlatform = current.OriginPlatform,
                originDeviceId = current.OriginDeviceId,
                contentType = current.ContentType,
                text = current.Text,
                payloadBase64 = current.PayloadBase64,
                encrypted = current.Encrypted,
                clientEventId = current.ClientEventId,
                keyVersion = current.KeyVersion,
                createdAtUtc = current.CreatedAtUtc,
                saveToHistory = current.SaveToHistory
            });
        }
    }
}
