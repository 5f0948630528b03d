using System.Data.Common;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Auth;
using VellaTor.Core.Data;
using VellaTor.Core.Email;
using VellaTor.Core.Push;
using VellaTor.Server;
using VellaTor.Server.Concurrency;

/// <summary>
/// Sign-in by e-mail code, device registration and session issuance that the start's
/// /auth/email/verify, /devices/register and /auth/anonymous routes call.
/// </summary>
internal partial class Program
{
    /// <summary>Access tokens live 60 minutes, refresh tokens 30 days (the anonymous sign-up's lifetimes).</summary>
    internal static readonly TimeSpan SignInAccessTokenTtl = TimeSpan.FromMinutes(60);
    internal static readonly TimeSpan SignInRefreshTokenTtl = TimeSpan.FromDays(30);

    /// <summary>
    /// POST /auth/email/verify: checks the e-mail code (or the link's authId and secret), finds or
    /// creates the account, binds the device under the e-mail binding guard (an existing device
    /// must prove its key, or present its owner's bearer, to stay proven), and issues the session.
    /// </summary>
    internal static async Task<IResult> VerifyEmailOtpAsync(
        HttpRequest request,
        EmailVerifyRequest payload,
        string dbPath,
        ServerOptions options,
        WriteLockManager locker,
        DeviceKeyChallengeStore deviceKeyChallenges,
        string? contactClipboardRelayDomain,
        LifecycleLedgerService lifecycleLedger,
        IEmailSender? emailSender,
        IPushSender pushSender,
        ILogger logger,
        Func<bool, bool> isMonetizationEnabledForAccount,
        Action<string> onFolderMembershipChanged)
    {
        if (payload is null)
        {
            return ProblemResult(400, "invalid_request", "A request body is required.");
        }

        var credentialError = EmailAuthValidation.ValidateVerifyCredentials(payload);
        if (credentialError is not null)
        {
            return ProblemResult(400, "invalid_request", credentialError + ".");
        }

        var deviceError = EmailAuthValidation.ValidateVerifyDevice(payload.Device);
        if (deviceError is not null)
        {
            return ProblemResult(400, "invalid_device", deviceError + ".");
        }

        var device = payload.Device;
        var deviceId = device.DeviceId.Trim();
        var nowUtc = DateTimeOffset.UtcNow;
        var trafficType = ResolveTrafficType(request, options.TrafficMarkerToken);
        var clientVersion = ResolveClientVersion(request);

        EmailOtpRow otp;
        await locker.WaitAsync();
        try
        {
            if (!string.IsNullOrWhiteSpace(payload.Code))
            {
                var email = EmailAuthValidation.NormalizeEmail(payload.Email);
                if (email is null || !EmailAuthValidation.IsValidEmail(email))
                {
                    return ProblemResult(400, "invalid_email", "Enter a valid email address.");
                }

                // A locked e-mail is refused before any code is compared, so a correct guess
                // after the limit still fails.
                if (await IsEmailOtpLockedOutAsync(dbPath, email, "login", nowUtc))
                {
                    return ProblemResult(429, "invalid_code", "Too many wrong codes for this email. Wait a while, then try again.");
                }

                var latest = await GetLatestEmailOtpAsync(dbPath, email, "login");
                if (latest is null)
                {
                    return ProblemResult(400, "invalid_code", "The code is incorrect.");
                }

                var result = EmailOtp.Verify(latest.CodeHash, latest.ExpiresAtUtc, latest.Attempts, latest.DevicesEnrolled, payload.Code.Trim(), nowUtc);
                if (result != EmailOtpVerifyResult.Ok)
                {
                    if (result == EmailOtpVerifyResult.InvalidCode)
                    {
                        await IncrementEmailOtpAttemptsAsync(dbPath, latest.RowId);
                    }

                    return VerifyFailure(result);
                }

                otp = latest;
            }
            else
            {
                var byAuthId = await GetEmailOtpByAuthIdAsync(dbPath, payload.AuthId.Trim());
                if (byAuthId is null || byAuthId.LinkSecretHash is null)
                {
                    return ProblemResult(404, "link_expired", "The link is invalid or expired. Request a new one.");
                }

                var result = EmailOtp.VerifyByLink(byAuthId.LinkSecretHash, byAuthId.ExpiresAtUtc, byAuthId.DevicesEnrolled, payload.Secret.Trim(), nowUtc);
                if (result != EmailOtpVerifyResult.Ok)
                {
                    return result == EmailOtpVerifyResult.NotFound
                        ? ProblemResult(404, "link_expired", "The link is invalid or expired. Request a new one.")
                        : VerifyFailure(result);
                }

                otp = byAuthId;
            }

            // The code is single-use: it is gone before the account and device are written.
            if (otp.AuthId is not null)
            {
                await ConsumeEmailOtpByAuthIdAsync(dbPath, otp.AuthId);
            }
        }
        finally
        {
            locker.Release();
        }

        var existingUser = await GetUserByEmailAsync(dbPath, otp.Email);
        var accountExistedWithVerifiedEmail = existingUser is not null && !string.IsNullOrWhiteSpace(existingUser.Email);
        var user = existingUser ?? await UpsertUserAsync(
            dbPath,
            Guid.NewGuid().ToString("N"),
            otp.Email,
            otp.Email,
            "free",
            0L,
            nowUtc,
            trafficType,
            "email",
            lifecycleLedger,
            device.Platform.Trim(),
            clientVersion);

        var preVerifyDeviceOwner = await GetDeviceOwnerAccountIdAsync(dbPath, deviceId);

        // The device-key proof is consumed once here; the binding guard asks it about the stored
        // key only, so a new key never proves itself.
        using var keyProof = device.KeyProof is null
            ? null
            : ConsumedDeviceKeyProof.From(
                deviceKeyChallenges,
                device.KeyProof,
                deviceId,
                VellaTor.Core.Crypto.DeviceKeyPossessionProof.EmailVerifyPurpose,
                nowUtc,
                ConsumedDeviceKeyProof.KeyProofOrigins(request.Host.Value, options.PublicUrl));
        var bearerToken = ExtractBearerToken(request);
        var bindingProof = new EmailDeviceBindingProof(
            deviceId,
            user.UserId,
            string.IsNullOrWhiteSpace(bearerToken) ? string.Empty : ServerHelpers.HashSessionToken(bearerToken),
            TimeSpan.FromSeconds(60),
            keyProof is null ? null : storedKey => keyProof.Verify(storedKey),
            ConsumedDeviceKeyProof.IsPresented(device.KeyProof),
            contactClipboardRelayDomain ?? string.Empty);

        // "Add email" on an anonymous device: its account (proven by the device's own bearer) is
        // merged into the verified one, so its folders, devices and sessions follow.
        var merge = GhostMergeOutcome.NotMerged;
        if (preVerifyDeviceOwner is not null && !string.Equals(preVerifyDeviceOwner, user.UserId, StringComparison.Ordinal))
        {
            try
            {
                merge = await TryMergeGhostIntoVerifiedUserAsync(dbPath, preVerifyDeviceOwner, user.UserId, payload.RebindableFolderIds, bindingProof);
            }
            catch (EmailDeviceBindingDeniedException denied)
            {
                var reasonCode = denied.Decision?.RefusalCode ?? "device_owned_by_other_account";
                logger.LogWarning("Lifecycle: {Event} {DeviceId} {Status}", "email_verify", deviceId, "refused_" + reasonCode);
                return ProblemResult(403, reasonCode, "This device cannot be signed in to this account. Sign in on it with its current account first.");
            }
        }

        DeviceRegistrationRecord registration;
        AuthSessionTokens tokens;
        await using (var connection = ServerDb.Create(dbPath))
        {
            await connection.OpenAsync(request.HttpContext.RequestAborted);
            await using var transaction = connection is SqliteConnection sqlite
                ? sqlite.BeginTransaction(deferred: false)
                : await connection.BeginTransactionAsync(request.HttpContext.RequestAborted);
            try
            {
                registration = await UpsertDeviceAsync(
                    connection,
                    transaction,
                    deviceId,
                    user.UserId,
                    device.DeviceName.Trim(),
                    device.Platform.Trim(),
                    device.PublicKey.Trim(),
                    device.E2eSupported,
                    device.E2ePublicKey,
                    device.ClipboardE2eSupported,
                    isServerAgent: null,
                    clientVersion: clientVersion,
                    allowUnrevoke: true,
                    lifecycleLedger: lifecycleLedger,
                    fullFolderSyncSupported: device.FullFolderSyncSupported,
                    trafficType: trafficType,
                    emailBindingProof: bindingProof,
                    isMonetizationEnabledForAccount: isMonetizationEnabledForAccount,
                    cancellationToken: request.HttpContext.RequestAborted);
            }
            catch (EmailDeviceBindingDeniedException denied)
            {
                await transaction.RollbackAsync(request.HttpContext.RequestAborted);
                var reasonCode = denied.Decision?.RefusalCode ?? "device_owned_by_other_account";
                logger.LogWarning("Lifecycle: {Event} {DeviceId} {Status}", "email_verify", deviceId, "refused_" + reasonCode);
                return ProblemResult(403, reasonCode, "This device cannot be signed in to this account. Sign in on it with its current account first.");
            }

            tokens = await IssueAuthSessionTokensInTransactionAsync(
                connection,
                transaction,
                registration.DeviceId,
                registration.UserId,
                nowUtc,
                SignInAccessTokenTtl,
                SignInRefreshTokenTtl);
            await transaction.CommitAsync(request.HttpContext.RequestAborted);
        }

        // After the commit, so a cached refresh for this device cannot outlive the new session.
        AuthRefreshCoalescer.InvalidateDevice(registration.DeviceId);

        if (emailSender is not null)
        {
            var notice = EmailVerifyKeyReplacementNotice.TryBuildCandidate(
                accountExistedWithVerifiedEmail,
                user.Email,
                preVerifyDeviceOwner,
                registration,
                nowUtc);
            if (notice is { } candidate)
            {
                _ = EmailVerifyKeyReplacementNotice.TrySendAsync(
                    emailSender,
                    candidate,
                    logWarning: (exception, message) => logger.LogWarning(exception, "{Message}", message));
            }
        }

        logger.LogInformation("Lifecycle: {Event} {DeviceId} {Status} {UserId}", "email_verified", registration.DeviceId, "ok", registration.UserId);
        var registeredDevice = new DeviceRegistrationResponse(
            registration.DeviceId,
            registration.UserId,
            registration.DeviceName,
            registration.Platform,
            registration.RegisteredAtUtc.UtcDateTime.ToString("O"),
            registration.LastSeenAtUtc.UtcDateTime.ToString("O"),
            registration.RevokedAtUtc.HasValue,
            tokens.AccessToken,
            tokens.AccessTokenExpiresAtUtc.UtcDateTime.ToString("O"),
            tokens.RefreshToken,
            tokens.RefreshTokenExpiresAtUtc.UtcDateTime.ToString("O"));
        return Results.Ok(new EmailVerifyResponse(
            registration.UserId,
            tokens.AccessToken,
            tokens.AccessTokenExpiresAtUtc.UtcDateTime.ToString("O"),
            tokens.RefreshToken,
            tokens.RefreshTokenExpiresAtUtc.UtcDateTime.ToString("O"),
            registeredDevice,
            user.Email,
            LinkedFromUserId: merge.Merged ? preVerifyDeviceOwner : null,
            RetiredFolders: merge.Merged && merge.RetiredFolders.Count > 0 ? merge.RetiredFolders : null));

        static IResult VerifyFailure(EmailOtpVerifyResult result) => result switch
        {
            EmailOtpVerifyResult.TooManyAttempts => ProblemResult(429, "invalid_code", "Too many wrong codes. Request a new one."),
            EmailOtpVerifyResult.Expired => ProblemResult(410, "code_expired", "The code has expired. Request a new one."),
            EmailOtpVerifyResult.DeviceLimit => ProblemResult(409, "device_limit", "This code has already signed in its maximum number of devices."),
            _ => ProblemResult(400, "invalid_code", "The code is incorrect."),
        };
    }

    /// <summary>
    /// Writes (or refreshes) a device row for <paramref name="userId"/> inside the caller's
    /// transaction (see Program.DeviceUpsert's UpsertDeviceAsync); <paramref name="setSignedIn"/> lifts a
    /// revocation of the same account's row.
    /// </summary>
    internal static async Task<DeviceRegistrationRecord> UpsertDeviceRegistrationAsync(
        DbConnection connection,
        DbTransaction transaction,
        string deviceId,
        string userId,
        string deviceName,
        string platform,
        string publicKey,
        DateTimeOffset nowUtc,
        bool setSignedIn,
        bool? e2eSupported,
        string? e2ePublicKey,
        bool? clipboardE2eSupported,
        bool? isServerAgent,
        bool? fullFolderSyncSupported,
        string trafficType,
        LifecycleLedgerService? lifecycleLedger,
        string? clientVersion,
        CancellationToken cancellationToken) =>
        await UpsertDeviceAsync(
            connection,
            transaction,
            deviceId,
            userId,
            deviceName,
            platform,
            publicKey,
            e2eSupported,
            e2ePublicKey,
            clipboardE2eSupported,
            isServerAgent,
            clientVersion,
            allowUnrevoke: setSignedIn,
            lifecycleLedger: lifecycleLedger,
            fullFolderSyncSupported: fullFolderSyncSupported,
            trafficType: trafficType,
            cancellationToken: cancellationToken);

    /// <summary>A new session for the device inside the caller's transaction (see <see cref="CreateSessionTokensAsync"/>).</summary>
    internal static Task<AuthSessionTokens> IssueAuthSessionTokensInTransactionAsync(
        DbConnection connection,
        DbTransaction transaction,
        string deviceId,
        string userId,
        DateTimeOffset nowUtc,
        TimeSpan accessTokenTtl,
        TimeSpan refreshTokenTtl) =>
        CreateSessionTokensAsync(connection, transaction, deviceId, userId, nowUtc, accessTokenTtl, refreshTokenTtl);

    /// <summary>
    /// A session for a committed device registration on its own connection; without
    /// <paramref name="forceNewSession"/> a session the device holds may be adopted (see
    /// <see cref="CreateOrReplaceDeviceSessionAsync(string, string, string, DateTimeOffset, TimeSpan, TimeSpan, bool)"/>).
    /// </summary>
    internal static Task<AuthSessionTokens> IssueAuthSessionTokensAsync(
        string dbPath,
        string deviceId,
        string userId,
        DateTimeOffset nowUtc,
        TimeSpan accessTokenTtl,
        TimeSpan refreshTokenTtl,
        bool forceNewSession) =>
        CreateOrReplaceDeviceSessionAsync(dbPath, deviceId, userId, nowUtc, accessTokenTtl, refreshTokenTtl, forceNewSession);

    /// <summary>
    /// Whether an account's limits are enforced: only when billing is configured and the account
    /// is eligible (billing stays off unless its settings are set).
    /// </summary>
    internal static bool IsMonetizationEligible(bool accountEligible)
        => accountEligible && paddleCatalog?.IsConfigured == true;

    /// <summary>A folder's members changed: its cached restage scans no longer hold.</summary>
    internal static void OnFolderMembershipChanged(string folderId) => RestageNeededCoalescer.Invalidate(folderId);
    /// <summary>
    /// The traffic type a request is held to: the <see cref="VellaTor.Core.TrafficMarker.TrafficTypeHeader"/>
    /// value (qa or internal) counts only when this server has a marker token and the request
    /// presents it in <see cref="VellaTor.Core.TrafficMarker.TokenHeader"/>; everything else is real.
    /// </summary>
    internal static string ResolveTrafficType(HttpRequest request, string? trafficMarkerToken)
    {
        if (string.IsNullOrEmpty(trafficMarkerToken))
        {
            return VellaTor.Core.TrafficMarker.Real;
        }

        var presented = request.Headers[VellaTor.Core.TrafficMarker.TokenHeader].ToString();
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(presented),
                System.Text.Encoding.UTF8.GetBytes(trafficMarkerToken)))
        {
            return VellaTor.Core.TrafficMarker.Real;
        }

        var requested = request.Headers[VellaTor.Core.TrafficMarker.TrafficTypeHeader].ToString().Trim().ToLowerInvariant();
        return requested is VellaTor.Core.TrafficMarker.Qa or VellaTor.Core.TrafficMarker.Internal
            ? requested
            : VellaTor.Core.TrafficMarker.Real;
    }

    /// <summary>The client's X-VellaTor-Client-Version header, or "unknown".</summary>
    internal static string ResolveClientVersion(HttpRequest request)
    {
        var version = request.Headers["X-VellaTor-Client-Version"].ToString().Trim();
        return version.Length == 0 ? "unknown" : version;
    }
    /// <summary>The account row by id, or null (see <see cref="GetUserAsync"/>).</summary>
    internal static Task<UserRecord?> LoadUserAsync(string dbPath, string userId) => GetUserAsync(dbPath, userId);

    /// <summary>Stores a sign-in code or device-link credential (see <see cref="StorePendingEmailOtpAsync"/>).</summary>
    internal static Task StoreEmailOtpAsync(
        string dbPath,
        string email,
        string codeHash,
        DateTimeOffset expiresAtUtc,
        DateTimeOffset nowUtc,
        string purpose,
        string? authId,
        string? linkSecretHash) =>
        StorePendingEmailOtpAsync(dbPath, email, codeHash, expiresAtUtc, nowUtc, purpose, authId, linkSecretHash);
    /// <summary>A bearer access token's session at <paramref name="nowUtc"/> (see <see cref="ValidateAccessTokenAsync"/>).</summary>
    internal static Task<AuthAccessValidation?> ValidateSessionAsync(string dbPath, string? accessToken, DateTimeOffset nowUtc) =>
        ValidateAccessTokenAsync(dbPath, accessToken, nowUtc);
    /// <summary>
    /// POST /auth/refresh: rotates the device's session for a presented refresh token (see
    /// <see cref="TryRotateDeviceRefreshTokenAsync"/>); 401 for an unknown, expired or revoked one.
    /// </summary>
    internal static async Task<IResult> RefreshAuthSessionAsync(AuthRefreshTokenRequest? payload, string dbPath)
    {
        var deviceId = payload?.DeviceId?.Trim();
        var refreshToken = payload?.RefreshToken?.Trim();
        if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(refreshToken))
        {
            return Results.Unauthorized();
        }

        var tokens = await TryRotateDeviceRefreshTokenAsync(
            dbPath, deviceId, refreshToken, DateTimeOffset.UtcNow, SignInAccessTokenTtl, SignInRefreshTokenTtl);
        return tokens is null
            ? Results.Unauthorized()
            : Results.Ok(new
            {
                accessToken = tokens.AccessToken,
                accessTokenExpiresAtUtc = tokens.AccessTokenExpiresAtUtc.UtcDateTime.ToString("O"),
                refreshToken = tokens.RefreshToken,
                refreshTokenExpiresAtUtc = tokens.RefreshTokenExpiresAtUtc.UtcDateTime.ToString("O"),
            });
    }
}
