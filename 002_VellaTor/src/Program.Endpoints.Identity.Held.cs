using System.Text.Json;
using VellaTor.Core.Data;

// Handlers of the closure class ClientCallHandlers moved unchanged out of Program.Endpoints.Identity.cs: the
// account deletion and reset (HandleAccountDeleteRequestOtpAsync, HandleAccountDeleteConfirmAsync, HandleAccountResetAsync) over the account cascade of
// Program.AccountCascade.cs. The sealed push token (HandleSealedPushTokenAsync) waits in
// Program.Endpoints.Identity.PushToken.Held.cs.
internal partial class Program
{
    private sealed partial class ClientCallHandlers
    {
        internal async Task<Microsoft.AspNetCore.Http.IResult> HandleAccountDeleteRequestOtpAsync(AccountDeleteRequestOtpRequest payload)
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

        internal async Task<IResult> HandleAccountDeleteConfirmAsync(AccountDeleteConfirmRequest payload, HttpContext httpContext, CancellationToken cancellationToken)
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
            tunnelBroker?.AbortSessionsForUser(userId, "account_deleted");
            // Only the SHA-256 hex of the user id is logged, so lifecycle logs do not carry the
            // raw id; the same id always yields the same hash for correlation.
            var userIdHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(userId)));
            Serilog.Log.Information("Lifecycle: {Event} {UserIdHash}", "account_deleted", userIdHash);

            return Results.NoContent();
        }

        internal async Task<IResult> HandleAccountResetAsync(Microsoft.AspNetCore.Http.HttpRequest request)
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
                        DrainRelayPayloadDeletionsAsync,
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
    }
}
