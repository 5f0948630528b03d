using System.Text.Json;
using VellaTor.Core.Data;

internal partial class Program
{
    private sealed partial class wt
    {
        internal async Task<Microsoft.AspNetCore.Http.IResult> nbp(AccountDeleteRequestOtpRequest payload)
        {
            var email = VellaTor.Core.Auth.EmailAuthValidation.NormalizeEmail(payload?.Email);
            if (email is null || !VellaTor.Core.Auth.EmailAuthValidation.IsValidEmail(email))
            {
                // Empty or malformed addresses get the same 202 body as a real send, so the
                // response never reveals whether an address is usable or registered.
                return Results.Accepted((string?)null, new { status = "sent", retryInSeconds = 30 });
            }

            var nowUtc = DateTimeOffset.UtcNow;
            var user = await GetUserByEmailAsync(metadataDbPath, email);

            if (user is null)
            {
                // Unknown accounts also get the identical 202, keeping this endpoint from
                // confirming which emails have accounts.
                return Results.Accepted((string?)null, new { status = "sent", retryInSeconds = 30 });
            }

            string? codeToSend = null;
            // The read-then-upsert of the OTP row runs under the shared lock so two concurrent
            // requests cannot both pass the cooldown check and overwrite each other's code.
            await locker!.WaitAsync();
            try
            {
                var existing = await GetEmailOtpRow(metadataDbPath, email, "delete");
                // A new code is issued only when no "delete" row exists or the last one is at
                // least 30 seconds old; inside that window the stored code stays valid and nothing
                // is sent, yet the caller still sees "sent". The 30 here matches the
                // retryInSeconds in every response.
                var cooldownElapsed = existing is null || nowUtc - existing.CreatedAtUtc >= TimeSpan.FromSeconds(30);
                if (cooldownElapsed)
                {
                    var code = VellaTor.Core.Auth.EmailOtp.GenerateCode();
                    // Expiry is 60 minutes, and the same 60 is passed to the email template below;
                    // change both together.
                    var expiresAt = nowUtc.AddMinutes(60);
                    // Only the hash of the code is stored; the plain code exists only in memory
                    // until the email is sent.
                    await UpsertEmailOtp(metadataDbPath, email, VellaTor.Core.Auth.EmailOtp.Hash(code), expiresAt, nowUtc, "delete");
                    codeToSend = code;
                }
            }
            finally
            {
                locker.Release();
            }

            // The email is sent after the lock is released so a slow mail provider does not hold
            // the lock for every other writer.
            if (codeToSend is not null)
            {
                var content = VellaTor.Core.Email.EmailTemplates.OtpCodeOnly(codeToSend, 60);
                try
                {
                    await emailSender!.SendAsync(VellaTor.Core.Email.EmailMessage.For(email, content));
                    Serilog.Log.Information("Lifecycle: {Event} {Status}", "account_delete_otp_start", "sent");
                }
                catch (Exception ex)
                {
                    app.Logger.LogError(ex, "Lifecycle: {Event} {Status}", "account_delete_otp_send", "failed");
                    VellaTor.Core.Diagnostics.Telemetry.CaptureError("Account delete OTP email send failed", ex);
                }
            }

            return Results.Accepted((string?)null, new { status = "sent", retryInSeconds = 30 });
        }

        internal async Task<IResult> nbq(AccountDeleteConfirmRequest payload, HttpContext httpContext, CancellationToken cancellationToken)
        {
            // The "delete" purpose scopes the lookup so a code issued for another purpose cannot
            // confirm a deletion.
            var userId = await GetUserIdFromOtpAsync(metadataDbPath, payload.Email, payload.Code, "delete");

            if (userId is null)
            {
                return Results.Problem("Invalid or expired OTP code.", null, 401, "Verification failed");
            }

            var folderIdsToRemove = Array.Empty<string>();
            await locker!.WaitAsync();
            try
            {
                // Blocking shares are checked inside the lock, right before the delete, so a share
                // created between the check and the delete cannot slip through.
                var blockingShares = await GetSharedFoldersBlockingUserDeletion(metadataDbPath, userId);
                if (blockingShares.Count > 0)
                {
                    return BlockingSharedFolderResult(userId);
                }

                // The database delete returns the ids of the removed folders; their staged blobs
                // are cleaned after the lock is released.
                folderIdsToRemove = DeleteAccountSqliteInternal(metadataDbPath, userId);
            }
            finally
            {
                locker.Release();
            }

            // The cleanups below run outside the lock; a failure in any of them does not undo the
            // deletion already committed.
            await CleanupStagedBlobsForFoldersBestEffort(metadataDbPath, stagedBlobStorage, folderIdsToRemove, "account-delete");
            await CleanupDurableUploadReservationsForUserBestEffort(metadataDbPath, durableUploadReservationStore, userId, "account-delete");
            CleanupBrowseRequestsForUser(browseRequests!, userId);
            CleanupBrowseRequestsInDb(metadataDbPath, userId);
            // Only the SHA-256 hex of the user id is logged, so lifecycle logs do not carry the
            // raw id; the same id always yields the same hash for correlation.
            var userIdHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(userId)));
            Serilog.Log.Information("Lifecycle: {Event} {UserIdHash}", "account_deleted", userIdHash);

            return Results.NoContent();
        }

        internal async Task<IResult> nbr(Microsoft.AspNetCore.Http.HttpRequest request)
        {
            var accessToken = BearerTokenFromRequest(request);
            if (String.IsNullOrWhiteSpace(accessToken))
            {
                return Results.Unauthorized();
            }

            var nowUtc = DateTimeOffset.UtcNow;
            var session = await GetAccessTokenSessionAsync(metadataDbPath, accessToken, nowUtc);
            if (session is null)
            {
                return Results.Unauthorized();
            }
            if (session.DeviceRevoked)
            {
                return RevokedDeviceResult(session.DeviceId);
            }

            IReadOnlyList<string> folderIdsToRemove = Array.Empty<string>();

            // This first shared-folder check runs without the lock, only to fail fast before the
            // costly measurement; it is repeated under the lock below.
            var sharedFolders = await GetSharedFoldersBlockingUserDeletion(metadataDbPath, session.UserId);
            if (sharedFolders.Count > 0)
            {
                return RuntimeException(
                    StatusCodes.Status409Conflict,
                    "ownership_transfer_required",
                    "Transfer ownership or delete each shared folder before resetting the account.");
            }
            IReadOnlyDictionary<string, long> accountPreMeasuredSizes;
            try
            {
                // Owned folders are measured before taking the write lock so the long measurement
                // does not hold it; the results are passed in as pre-measured sizes.
                accountPreMeasuredSizes = await folderPayloadMeasurer!
                    .EnsureOwnedFoldersMeasuredAsync(session.UserId);
            }
            catch (OperationCanceledException) when (app.Lifetime.ApplicationStopping.IsCancellationRequested)
            {
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(
                    ex,
                    "Account reset payload preparation failed before the write lease");
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "Account reset stopped because relay payload measurement failed.",
                    "relay-payload",
                    "account-reset-payload-preparation-failed",
                    ex.GetType().Name);
                // Retry-After of 30 seconds goes with every retryable 503 in this method except
                // the shutdown path.
                request.HttpContext.Response.Headers["Retry-After"] = "30";
                return Results.Problem(
                    statusCode: StatusCodes.Status503ServiceUnavailable,
                    title: "Could not prepare the account for reset. Please retry.");
            }

            await locker!.WaitAsync();
            try
            {
                // Shares may have been created while measuring, so the check repeats under the
                // lock before any data is cleared.
                var blockingShares = await GetSharedFoldersBlockingUserDeletion(metadataDbPath, session.UserId);
                if (blockingShares.Count > 0)
                {
                    return RuntimeException(
                        StatusCodes.Status409Conflict,
                        "ownership_transfer_required",
                        "Transfer ownership or delete each shared folder before resetting the account.");
                }

                try
                {
                    // The lock itself is passed down, so ClearAccountDataAsync runs while this
                    // request still holds it.
                    folderIdsToRemove = await ClearAccountDataAsync(
                        metadataDbPath,
                        session.UserId,
                        nowUtc,
                        remoteDesktopBroker!,
                        stagedBlobStorage,
                        locker,
                        scrubUserRecovery: false,
                        mzd,
                        accountPreMeasuredSizes,
                        VellaTor.Server.FolderPayloadDeletionSizing
                            .LeasedMeasurementBudget);
                }
                catch (VellaTor.Server.FolderPayloadDeletionSizing
                           .LeasedMeasurementBudgetExceededException overBudget)
                {
                    // During shutdown a bare 503 is returned, without telemetry or Retry-After.
                    if (app.Lifetime.ApplicationStopping.IsCancellationRequested)
                    {
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                    }

                    VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                        "Account reset deferred: payload preparation exceeded the write-lease budget " +
                        $"({overBudget.Unmeasured} unmeasured payloads).",
                        "write-lock",
                        "account-reset-leased-measure-budget");
                    request.HttpContext.Response.Headers["Retry-After"] = "30";
                    return RuntimeException(
                        StatusCodes.Status503ServiceUnavailable,
                        "server_busy",
                        "The account is still being prepared for reset. Please retry.");
                }
                catch (OperationCanceledException)
                    when (app.Lifetime.ApplicationStopping.IsCancellationRequested)
                {
                    return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(
                        ex,
                        "Account reset payload preparation or cascade failed");
                    VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                        "Account reset could not complete relay payload preparation or cleanup.",
                        "relay-payload",
                        "account-reset-payload-preparation-failed",
                        ex.GetType().Name);
                    request.HttpContext.Response.Headers["Retry-After"] = "30";
                    return Results.Problem(
                        statusCode: StatusCodes.Status503ServiceUnavailable,
                        title: "Could not complete the account reset. Please retry.");
                }
            }
            finally
            {
                locker.Release();
            }

            // Runs only after a successful clear; every failure path above returns first, leaving
            // folderIdsToRemove empty.
            await CleanupStagedBlobsForFoldersBestEffort(metadataDbPath, stagedBlobStorage, folderIdsToRemove, "account-reset");
            // Reset sweeps orphaned relay state broadly instead of per user as deletion does.
            await CleanupOrphanedRelayStateBestEffort(browseRequests!, stagedBlobStorage, durableUploadReservationStore, app.Logger);
            var userIdHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(session.UserId)));
            Serilog.Log.Information("Lifecycle: {Event} {UserIdHash}", "account_reset", userIdHash);
            return Results.NoContent();
        }

        internal async Task<Microsoft.AspNetCore.Http.IResult> nbs(AuthRefreshTokenRequest payload)
        {
            // Null is treated as empty so a missing field falls into the "required" response
            // instead of throwing.
            var deviceId = (payload.DeviceId ?? String.Empty).Trim();
            var refreshToken = (payload.RefreshToken ?? String.Empty).Trim();
            if (String.IsNullOrWhiteSpace(deviceId) || String.IsNullOrWhiteSpace(refreshToken))
            {
                return Results.BadRequest("deviceId and refreshToken are required");
            }

            // Length caps of 256 and 1024 bound the input before any database lookup.
            if (deviceId.Length > 256 || refreshToken.Length > 1024)
            {
                return Results.BadRequest("deviceId or refreshToken is too long");
            }

            return await RefreshAccessTokenAsync(
                metadataDbPath, deviceId, refreshToken);
        }

        internal async Task<IResult> nbt(
            Microsoft.AspNetCore.Http.HttpRequest request,
            string deviceId,
            VellaTor.Core.Auth.DeviceRevokeRequest payload)
        {
            if (String.IsNullOrWhiteSpace(deviceId))
            {
                return Results.BadRequest("deviceId is required");
            }

            var accessToken = BearerTokenFromRequest(request);
            // Stays false on the admin-token path, so an admin revoke is never treated as a self
            // sign-out.
            var selfSignOut = false;
            if (!String.IsNullOrWhiteSpace(accessToken))
            {
                var session = await GetAccessTokenSessionAsync(metadataDbPath, accessToken, DateTimeOffset.UtcNow);
                if (session is null)
                {
                    return Results.Unauthorized();
                }
                if (session.DeviceRevoked)
                {
                    return RevokedDeviceResult(session.DeviceId);
                }
                // Self sign-out needs both the caller's own device and the exact reason
                // "device_sign_out"; ordinal comparison means case matters.
                selfSignOut = string.Equals(session.DeviceId, deviceId.Trim(), StringComparison.Ordinal)
                    && string.Equals(payload.Reason?.Trim(), "device_sign_out", StringComparison.Ordinal);
                var ownerId = await GetUserIdForDeviceAsync(metadataDbPath, deviceId.Trim());
                // An unknown device and one owned by another user both get 403, so a bearer caller
                // cannot tell which ids exist.
                if (ownerId is null || !string.Equals(ownerId, session.UserId, StringComparison.Ordinal))
                {
                    return Results.Problem(
                        detail: "Bearer token does not grant access to the requested device.",
                        statusCode: StatusCodes.Status403Forbidden,
                        title: "Device access denied",
                        extensions: new System.Collections.Generic.Dictionary<string, object?>
                        {
                            ["reasonCode"] = "device_access_denied",
                            ["deviceId"] = deviceId.Trim()
                        });
                }
            }
            else if (!IsAuthorized(request, options.Token))
            {
                return Results.Unauthorized();
            }

            // The test barriers are set only in tests; otherwise these calls are skipped.
            if (consumeBeforeInsertTestBarrier is not null)
            {
                await consumeBeforeInsertTestBarrier.SignalAndWaitAsync(
                    request.HttpContext.RequestAborted);
            }

            var outcome = await RevokeDeviceAsync(
                metadataDbPath,
                deviceId.Trim(),
                DateTimeOffset.UtcNow,
                selfSignOut);

            if (consumeAfterRevokeTestBarrier is not null)
            {
                await consumeAfterRevokeTestBarrier.SignalAndWaitAsync(
                    request.HttpContext.RequestAborted);
            }
            // Not-found is checked after the revoke call; under the admin path an unknown id ends
            // here as 404.
            if (!outcome.Found)
            {
                return Results.NotFound(new { error = "device_not_found", deviceId = deviceId.Trim() });
            }

            // Cut off any active desktop-control session for the revoked device.
            var desktopSessionsAborted = remoteDesktopBroker!.AbortSessionsFor(deviceId.Trim(), "device_revoked");

            // The key scope is reported as applied only when this call performed the revoke; other
            // statuses report "none" and keep the stored scope as priorKeyScope.
            var appliedKeyScope = outcome.Status == "revoked" ? outcome.KeyScope : "none";
            Serilog.Log.Information(
                "Lifecycle: {Event} {DeviceId} {Status} reason={Reason} keyScope={KeyScope} priorKeyScope={PriorKeyScope} desktopSessionsAborted={Aborted}",
                "device_revoked",
                deviceId.Trim(),
                outcome.Status,
                payload.Reason?.Trim() ?? string.Empty,
                appliedKeyScope,
                outcome.Status == "revoked" ? string.Empty : outcome.KeyScope,
                desktopSessionsAborted);
            return Results.Ok(new
            {
                status = outcome.Status,
                deviceId = deviceId.Trim(),
                reason = payload.Reason?.Trim(),
                keyScope = appliedKeyScope,
                priorKeyScope = outcome.KeyScope,
                revokedAtUtc = DateTimeOffset.UtcNow
            });
        }

        internal async Task<Microsoft.AspNetCore.Http.IResult> nbu(
            Microsoft.AspNetCore.Http.HttpRequest request,
            string deviceId,
            VellaTor.Core.Auth.PushTokenRequest payload)
        {
            var accessToken = BearerTokenFromRequest(request);
            if (String.IsNullOrWhiteSpace(accessToken))
            {
                return Results.Unauthorized();
            }
            var session = await GetAccessTokenSessionAsync(metadataDbPath, accessToken, DateTimeOffset.UtcNow);
            if (session is null)
            {
                return Results.Unauthorized();
            }
            if (session.DeviceRevoked)
            {
                return RevokedDeviceResult(session.DeviceId);
            }
            // TokenLimit bounds the declared length before storage; the message states it as 192
            // KiB.
            if (payload.CiphertextLength > TokenLimit)
            {
                return Results.BadRequest(new { error = "ciphertext token cannot exceed 192 KiB" });
            }
            // A non-null outcome from the store is an error result and is returned as is.
            var (outcome, error) = await SetDevicePushTokenAsync(metadataDbPath, deviceId, session.UserId, payload.CiphertextToken, payload.CiphertextLength);
            if (outcome is not null)
            {
                return outcome;
            }
            // "absent" means the token was cleared by sending null; otherwise the stored token is
            // opaque to the server.
            return Results.Ok(new { deviceId, registered = true, lifecycle = payload.CiphertextToken is null ? "absent" : "opaque", updatedAtUtc = DateTimeOffset.UtcNow });
        }

        internal async Task<Microsoft.AspNetCore.Http.IResult> nbv(Microsoft.AspNetCore.Http.HttpRequest request, string deviceId, VellaTor.Core.Auth.DeviceRenameRequest payload)
        {
            var id = (deviceId ?? String.Empty).Trim();
            if (String.IsNullOrWhiteSpace(id))
            {
                return Results.BadRequest("deviceId is required");
            }

            // Accept either Bearer JWT or admin token. We additionally verify the
            // calling user owns the target device below.
            var accessToken = BearerTokenFromRequest(request);
            if (!String.IsNullOrWhiteSpace(accessToken))
            {
                var session = await GetAccessTokenSessionAsync(metadataDbPath, accessToken, DateTimeOffset.UtcNow);
                if (session is null)
                {
                    return Results.Unauthorized();
                }
                if (session.DeviceRevoked)
                {
                    return RevokedDeviceResult(session.DeviceId);
                }
                var ownerId = await GetUserIdForDeviceAsync(metadataDbPath, id);
                if (ownerId is null || !string.Equals(ownerId, session.UserId, StringComparison.Ordinal))
                {
                    return Results.Problem(
                        detail: "Bearer token does not grant access to the requested device.",
                        statusCode: StatusCodes.Status403Forbidden,
                        title: "Device access denied",
                        extensions: new System.Collections.Generic.Dictionary<string, object?>
                        {
                            ["reasonCode"] = "device_access_denied",
                            ["deviceId"] = id
                        });
                }
            }
            else if (!IsAuthorized(request, options.Token))
            {
                return Results.Unauthorized();
            }

            var name = (payload.Name ?? String.Empty).Trim();
            if (String.IsNullOrWhiteSpace(name))
            {
                return Results.BadRequest("name must not be empty");
            }
            // The 50-character limit counts UTF-16 code units after trimming.
            if (name.Length > 50)
            {
                return Results.BadRequest($"name must be {50} characters or fewer");
            }

            await using var connection = VellaTor.Core.Data.ServerDb.Create(metadataDbPath);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText = """
UPDATE devices
SET name = @name
WHERE id = @id;
""";
            VellaTor.Core.Data.DbExtensions.AddParam(command, "@id", id);
            VellaTor.Core.Data.DbExtensions.AddParam(command, "@name", name);
            var affected = await command.ExecuteNonQueryAsync();
            // Zero rows means the device vanished after the ownership check or, on the admin path,
            // never existed.
            if (affected == 0)
            {
                return Results.NotFound(new { error = "device_not_found", deviceId = id });
            }
            return Results.Json(new { ok = true });
        }

        internal async Task<Microsoft.AspNetCore.Http.IResult> nbw(Microsoft.AspNetCore.Http.HttpRequest request, SetMyNameRequest payload)
        {
            var accessToken = BearerTokenFromRequest(request);
            if (String.IsNullOrWhiteSpace(accessToken))
            {
                return Results.Unauthorized();
            }
            var session = await GetAccessTokenSessionAsync(metadataDbPath, accessToken, DateTimeOffset.UtcNow);
            if (session is null)
            {
                return Results.Unauthorized();
            }
            if (session.DeviceRevoked)
            {
                return RevokedDeviceResult(session.DeviceId);
            }
            var callerUserId = session.UserId;

            var name = (payload.Name ?? String.Empty).Trim();
            if (String.IsNullOrWhiteSpace(name))
            {
                return Results.BadRequest("name must not be empty");
            }
            if (name.Length > 50)
            {
                return Results.BadRequest($"name must be {50} characters or fewer");
            }

            await using var connection = VellaTor.Core.Data.ServerDb.Create(metadataDbPath);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            // Only the caller's own row is updated; the id comes from the session, never from the
            // request.
            command.CommandText = "UPDATE users SET display_name = @name WHERE id = @id;";
            VellaTor.Core.Data.DbExtensions.AddParam(command, "@name", name);
            VellaTor.Core.Data.DbExtensions.AddParam(command, "@id", callerUserId);
            var affected = await command.ExecuteNonQueryAsync();
            if (affected == 0)
            {
                return Results.NotFound(new { error = "user_not_found", userId = callerUserId });
            }
            return Results.Json(new { ok = true, name });
        }

        internal async Task<Microsoft.AspNetCore.Http.IResult> nbx(
            Microsoft.AspNetCore.Http.HttpRequest request,
            string contactUserId,
            SetContactNicknameRequest payload)
        {
            var accessToken = BearerTokenFromRequest(request);
            if (String.IsNullOrWhiteSpace(accessToken))
            {
                return Results.Unauthorized();
            }
            var session = await GetAccessTokenSessionAsync(metadataDbPath, accessToken, DateTimeOffset.UtcNow);
            if (session is null)
            {
                return Results.Unauthorized();
            }
            if (session.DeviceRevoked)
            {
                return RevokedDeviceResult(session.DeviceId);
            }
            var callerUserId = session.UserId;

            var contactId = (contactUserId ?? String.Empty).Trim();
            if (string.IsNullOrWhiteSpace(contactId))
            {
                return Results.BadRequest("contactUserId is required");
            }
            if (string.Equals(contactId, callerUserId, StringComparison.Ordinal))
            {
                return Results.BadRequest("cannot nickname yourself");
            }

            // An empty nickname after trimming is allowed and is reported back as null.
            var nickname = (payload.Nickname ?? String.Empty).Trim();
            if (nickname.Length > 50)
            {
                return Results.BadRequest($"nickname must be {50} characters or fewer");
            }

            await using var connection = VellaTor.Core.Data.ServerDb.Create(metadataDbPath);
            await connection.OpenAsync();

            // A nickname may only attach to a real relationship. One status for
            // unknown and non-contact ids keeps this endpoint from becoming a
            // directory probe through its 404.
            var relationship = await VellaTor.Server.Contacts.ContactWrites.HasRelationshipAsync(
                connection,
                callerUserId,
                contactId);
            if (!relationship)
            {
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "[contacts] nickname refused: the caller has no relationship with that account",
                    "contacts",
                    "contacts-nickname-no-relationship");
                return Results.Problem(
                    detail: "You can only label an account you already share a folder or a contact with.",
                    statusCode: StatusCodes.Status404NotFound,
                    title: "Contact not found",
                    extensions: new System.Collections.Generic.Dictionary<string, object?>
                    {
                        ["reasonCode"] = "contact_not_found"
                    });
            }

            await VellaTor.Server.Contacts.ContactWrites.SetNicknameAsync(
                connection,
                callerUserId,
                contactId,
                nickname,
                DateTimeOffset.UtcNow);

            return Results.Json(new
            {
                ok = true,
                nickname = nickname.Length == 0 ? (string?)null : nickname
            });
        }

        internal async Task<IResult> nby(Microsoft.AspNetCore.Http.HttpRequest request, bool? includeRevoked)
        {
            var (session, authError) = await AuthorizeAccessTokenRequestAsync(request, metadataDbPath);
            if (authError is not null)
            {
                return authError;
            }

            // Every authenticated device-list poll is current, so it refreshes
            // the caller's last_seen_utc.
            await using var connection = VellaTor.Core.Data.ServerDb.Create(metadataDbPath);
            // The heartbeat is scoped by both device and user so a session cannot touch another
            // user's device row.
            await connection.OpenAsync();
            var nowUtc = DateTimeOffset.UtcNow;
            var heartbeat = connection.CreateCommand();
            heartbeat.CommandText = """
UPDATE devices SET last_seen_utc = @now WHERE id = @id AND user_id = @user_id;
""";
            // Round-trip "O" format keeps the stored time parseable by DateTimeOffset.Parse when
            // the list is read back.
            heartbeat.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
            heartbeat.AddParam("@id", session!.DeviceId);
            heartbeat.AddParam("@user_id", session.UserId);
            await heartbeat.ExecuteNonQueryAsync();

            var command = connection.CreateCommand();
            var clipboardReadyDeviceIds = await VellaTor.Server.AccountKeyEnvelopeStore.GetReadyDeviceIdsAsync(
                connection,
                session.UserId,
                request.HttpContext.RequestAborted);

            // Revoked devices are listed only when includeRevoked is true; null or false hides
            // them.
            command.CommandText = includeRevoked == true
                ? """
SELECT id, name, platform, last_seen_utc, revoked_at_utc, clipboard_enabled, is_server_agent, clipboard_enabled_updated_ms, e2e_supported, clipboard_e2e_supported, full_folder_sync_supported, e2e_public_key
FROM devices
WHERE user_id = @user_id
ORDER BY last_seen_utc DESC;
"""
                : """
SELECT id, name, platform, last_seen_utc, revoked_at_utc, clipboard_enabled, is_server_agent, clipboard_enabled_updated_ms, e2e_supported, clipboard_e2e_supported, full_folder_sync_supported, e2e_public_key
FROM devices
WHERE user_id = @user_id AND revoked_at_utc IS NULL
ORDER BY last_seen_utc DESC;
""";
            command.AddParam("@user_id", session.UserId);

            var rawDevices = new List<(string Id, string Name, string Platform, DateTimeOffset LastSeenUtc, bool Revoked, bool ClipboardEnabled, bool IsServerAgent, long ClipboardEnabledUpdatedMs, bool E2eSupported, bool ClipboardE2eSupported, bool FullFolderSyncSupported, string? E2ePublicKey)>();
            await using (var reader = await command.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    rawDevices.Add((
                        Id: reader.GetString(0),
                        Name: reader.GetString(1),
                        Platform: reader.GetString(2),
                        LastSeenUtc: DateTimeOffset.Parse(reader.GetString(3)),
                        Revoked: !reader.IsDBNull(4) && !string.IsNullOrWhiteSpace(reader.GetString(4)),
                        ClipboardEnabled: !reader.IsDBNull(5) && VellaTor.Core.Data.DbExtensions.GetI64(reader, 5) != 0,
                        IsServerAgent: !reader.IsDBNull(6) && VellaTor.Core.Data.DbExtensions.GetI64(reader, 6) != 0,
                        ClipboardEnabledUpdatedMs: reader.IsDBNull(7) ? 0L : VellaTor.Core.Data.DbExtensions.GetI64(reader, 7),
                        E2eSupported: !reader.IsDBNull(8) && VellaTor.Core.Data.DbExtensions.GetI64(reader, 8) != 0,
                        ClipboardE2eSupported: !reader.IsDBNull(9) && VellaTor.Core.Data.DbExtensions.GetI64(reader, 9) != 0,
                        FullFolderSyncSupported: !reader.IsDBNull(10) && VellaTor.Core.Data.DbExtensions.GetI64(reader, 10) != 0,
                        E2ePublicKey: reader.IsDBNull(11) ? null : reader.GetString(11)));
                }
            }

            var contactCustodyDeviceIds = await VellaTor.Server.ContactClipboard.ContactClipboardKeysetStore.GetCustodyAuthorityDeviceIdsAsync(
                connection,
                contactClipboardRelayDomain,
                session.UserId,
                rawDevices.Where(row => !row.Revoked).Select(row => (row.Id, row.E2ePublicKey)).ToArray(),
                request.HttpContext.RequestAborted);
            var blockedDeviceIds = await VellaTor.Server.Transfers.DeviceKeyStoreStatusEndpoints.BlockedDevicesAsync(
                connection, session.UserId, nowUtc, request.HttpContext.RequestAborted);

            var devices = new List<object>(rawDevices.Count);
            foreach (var row in rawDevices)
            {
                var isOnline = VellaTor.Core.Devices.DevicePresencePolicy.IsOnline(row.LastSeenUtc, nowUtc);
                var folderKeyCustodyReady = clipboardReadyDeviceIds.Contains(row.Id);
                devices.Add(new
                {
                    id = row.Id,
                    name = row.Name,
                    platform = row.Platform,
                    lastSeenUtc = row.LastSeenUtc,
                    revoked = row.Revoked,
                    // Online is derived from last_seen_utc, never stored.
                    isOnline,
                    clipboardEnabled = row.ClipboardEnabled,
                    isServerAgent = row.IsServerAgent,
                    e2eSupported = row.E2eSupported,
                    clipboardE2eSupported = row.ClipboardE2eSupported,
                    folderKeyCustodyReady,
                    fullFolderSyncSupported = row.FullFolderSyncSupported,
                    e2ePublicKey = row.E2ePublicKey,
                    // Null where the viewer cannot judge trust, as for a revoked row.
                    folderShareTrusted = !row.Revoked && contactCustodyDeviceIds is not null
                        ? contactCustodyDeviceIds.Contains(row.Id)
                        : (bool?)null,
                    pushCapabilities = new[]
                    {
                        row.E2eSupported ? "file-e2e" : null,
                        row.ClipboardE2eSupported ? "clipboard-e2e" : null,
                        row.FullFolderSyncSupported ? "folder-sync" : null,
                        "push-token"
                    }.Where(capability => capability is not null).ToArray(),
                    clipboardEnabledUpdatedMs = row.ClipboardEnabledUpdatedMs,
                    isCurrentDevice = string.Equals(row.Id, session.DeviceId, StringComparison.Ordinal),
                    folderKeyFailFast = !row.Revoked && blockedDeviceIds.Contains(row.Id)
                });
            }
            return Results.Json(new { userId = session.UserId, devices });
        }
    }
}
