/*
 * Backs the HTTP endpoints for device-link join requests, invite lookup and revocation, the public
 * contact and waitlist forms, and client compatibility checks. Each handler takes the same
 * trailing set of server dependencies and returns an IResult. Join and invite state is read from
 * and written to the metadata database at metadataDbPath. The shared WriteLockManager serializes
 * the steps that mint device credentials or revoke invites, so a racing request sees the state the
 * winner left. Form submissions go to JSON files under storageRoot, not to the database.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.RateLimiting;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;
using FastRsync.Delta;
using FastRsync.Signature;
using VellaTor.Core;
using VellaTor.Core.Auth;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;
using VellaTor.Server;

internal partial class Program
{
    /// <summary>
    /// Cancels a pending device join request inside one database transaction. The request is
    /// returned to callers only if the cancel commits; every early return disposes the transaction
    /// without committing, so nothing is kept.
    /// </summary>
    public static async Task<IResult> HandleJoinCancel(
        HttpRequest request,
        string id,
        DeviceJoinCancelRequest payload,
        ServerOptions options,
        WebApplication app,
        ReleaseCatalog releaseCatalog,
        string metadataDbPath,
        WriteLockManager locker,
        string storageRoot)
    {
        var reqId = (id ?? string.Empty).Trim();
        // The device id and poll token are both required. The poll token is the only proof that
        // the caller owns this join request.
        if (string.IsNullOrWhiteSpace(reqId) || string.IsNullOrWhiteSpace(payload.DeviceId) || string.IsNullOrWhiteSpace(payload.PollToken))
        {
            return Results.BadRequest();
        }

        await using var connection = ServerDb.Create(metadataDbPath);
        await connection.OpenAsync(request.HttpContext.RequestAborted);
        // With SQLite, BeginTransaction(false) starts a non-deferred transaction, which takes the
        // write lock at once instead of on the first write. Other providers begin asynchronously
        // with the request's cancellation token.
        await using var transaction = connection is SqliteConnection sqliteConnection
            ? sqliteConnection.BeginTransaction(false)
            : await connection.BeginTransactionAsync(request.HttpContext.RequestAborted);

        // The record is read first only to learn its account user id, which the authority lock
        // below needs. A missing record and a failed lock give the same 404.
        var preCancelRecord = await GetJoinRequestAsync(connection, transaction, reqId);
        if (preCancelRecord is null || !await VellaTor.Server.ContactClipboard.ContactClipboardKeysetStore.LockAccountAuthoritiesAsync(
            connection, transaction, new[] { preCancelRecord.AccountUserId }, request.HttpContext.RequestAborted))
        {
            return Results.NotFound(new { error = "join_request_not_found" });
        }

        // The poll token is trimmed and hashed the same way as when it was stored, so only hashes
        // are compared.
        var outcome = await DeviceJoinCancellation.CancelAsync(
            connection,
            transaction,
            reqId,
            payload.DeviceId,
            ServerHelpers.HashInviteSecret(payload.PollToken.Trim()),
            request.HttpContext.RequestAborted);

        if (outcome == DeviceJoinCancellation.Outcome.RequestNotFound)
        {
            return Results.NotFound(new { error = "join_request_not_found" });
        }

        // The record is read again so the 409 body can report the status that blocked the cancel,
        // for example "approved".
        if (outcome == DeviceJoinCancellation.Outcome.AlreadyDecided)
        {
            var existing = await GetJoinRequestAsync(connection, transaction, reqId);
            return Results.Conflict(new { error = "already_decided", status = existing?.Status, id = reqId });
        }

        await transaction.CommitAsync(request.HttpContext.RequestAborted);

        return Results.Ok(new { status = "cancelled", id = reqId });
    }

    /// <summary>
    /// Answers a joining device's poll. It reports pending, denied or approved, and on approval
    /// returns session credentials plus the invite's encrypted folder key. The credentials are
    /// minted once and stored encrypted, so repeated polls with the same token return the same
    /// tokens.
    /// </summary>
    public static async Task<IResult> GetDeviceLinkStatusAsync(
        string? id,
        string? pollToken,
        ServerOptions options,
        WebApplication app,
        ReleaseCatalog releaseCatalog,
        string metadataDbPath,
        WriteLockManager locker,
        string storageRoot)
    {
        var reqId = (id ?? string.Empty).Trim();
        var token = (pollToken ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(reqId) || string.IsNullOrWhiteSpace(token))
        {
            return Results.BadRequest("id and pollToken are required");
        }

        var joinRequest = await GetJoinRequestAsync(metadataDbPath, reqId);
        // FixedTimeEquals compares the stored hash with the hash of the supplied token without
        // timing leaks, and returns false on a length mismatch. A wrong token gives the same 404
        // as an unknown id.
        if (joinRequest is null ||
            !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(joinRequest.PollTokenHash),
                Encoding.UTF8.GetBytes(ServerHelpers.HashInviteSecret(token))))
        {
            return Results.NotFound(new { error = "join_request_not_found" });
        }

        // For a pending request, a positive count from EndWhereLinkGoneAsync means the request was
        // just ended, so it is reported as gone, not as pending.
        if (joinRequest.Status is "pending" &&
            await DeferredDeviceLinkClaim.EndWhereLinkGoneAsync(
                metadataDbPath,
                null,
                reqId,
                DateTimeOffset.UtcNow,
                CancellationToken.None) > 0)
        {
            return Results.NotFound(new { error = "join_request_not_found" });
        }

        // A cancelled request whose invite was revoked gets an extra reason field. Other cancelled
        // requests fall through to the plain 404 below.
        if (joinRequest.Status is "cancelled")
        {
            var linkInviteForPoll = await GetInviteAsync(metadataDbPath, joinRequest.InviteId);
            if (linkInviteForPoll?.RevokedAtUtc.HasValue == true)
            {
                return Results.NotFound(new { error = "join_request_not_found", reason = "invite_revoked" });
            }
        }

        if (joinRequest.Status is "cancelled" or "expired")
        {
            return Results.NotFound(new { error = "join_request_not_found" });
        }

        if (joinRequest.Status == "denied")
        {
            return Results.Ok(new { status = "denied", id = reqId });
        }

        // Any status other than the ones handled above, "pending" included, is reported to the
        // client as pending.
        if (joinRequest.Status != "approved")
        {
            return Results.Ok(new { status = "pending", id = reqId });
        }

        VellaTor.Core.Auth.AuthSessionTokens pollTokens;
        await locker.WaitAsync();
        try
        {
            // Re-read under the lock so a racing cancel or expiry mints nothing.
            var liveRequest = await GetJoinRequestAsync(metadataDbPath, reqId);
            // The token is checked again under the lock because the record was re-read. This keeps
            // the check tied to the row that credentials are minted for.
            if (liveRequest is null ||
                liveRequest.Status != "approved" ||
                !CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(liveRequest.PollTokenHash),
                    Encoding.UTF8.GetBytes(ServerHelpers.HashInviteSecret(token))))
            {
                return Results.NotFound(new { error = "join_request_not_found" });
            }
            joinRequest = liveRequest;

            // A stored ciphertext and nonce mean an earlier poll already minted credentials. They
            // are decrypted with the poll token instead of creating a second session.
            if (!string.IsNullOrWhiteSpace(joinRequest.PollDeliveryCiphertext) &&
                !string.IsNullOrWhiteSpace(joinRequest.PollDeliveryNonce))
            {
                // Already delivered under this token: recover the credentials from the stored delivery.
                if (!TryOpenDeviceJoinPollDelivery(joinRequest, token, out var generatedTokens))
                {
                    // If the stored delivery cannot be opened with this token, no new session is
                    // issued. The client gets a 409 and must start a new link.
                    return Results.Problem(
                        "The approved device credentials could not be recovered. Request a new device link.",
                        statusCode: 409,
                        title: "Join delivery unavailable",
                        extensions: new Dictionary<string, object?>
                        {
                            ["code"] = "join_delivery_unavailable"
                        });
                }

                pollTokens = generatedTokens;
            }
            else
            {
                var issuedAtUtc = DateTimeOffset.UtcNow;
                // Used only on the first approved poll. It is passed two lifetimes, 60 minutes and
                // 30 days, and the resulting tokens are persisted below.
                pollTokens = await CreateOrReplaceDeviceSessionAsync(
                    metadataDbPath,
                    joinRequest.JoiningDeviceId,
                    joinRequest.AccountUserId,
                    issuedAtUtc,
                    TimeSpan.FromMinutes(60),
                    TimeSpan.FromDays(30));

                // The tokens are encrypted under the poll token and saved before the lock is
                // released. Every later poll then takes the recovery branch above.
                var poll = CreateDeviceJoinPollDelivery(joinRequest, token, pollTokens);
                await PersistDeviceJoinPollDelivery(metadataDbPath, reqId, poll.Ciphertext, poll.Nonce);
            }
        }
        finally
        {
            locker.Release();
        }

        // The response is assembled after the lock is released. The invite and user reads here
        // only enrich the body and do not decide the outcome.
        var responseNowUtc = DateTimeOffset.UtcNow;
        var responseInvite = await GetInviteAsync(metadataDbPath, joinRequest.InviteId);

        var reader = await GetUserAsync(metadataDbPath, joinRequest.AccountUserId);
        // A blank stored email is sent as null, not as an empty string.
        var email = string.IsNullOrWhiteSpace(reader?.Email) ? null : reader.Email;

        // Both registration timestamps carry the response time. All times use the "O" round-trip
        // format, for example 2025-01-01T00:00:00.0000000Z.
        return Results.Ok(new
        {
            status = "approved",
            id = reqId,
            folderId = responseInvite?.FolderId,
            folderKeyCiphertext = responseInvite?.E2eFolderKeyCiphertext,
            folderKeyNonce = responseInvite?.E2eFolderKeyNonce,
            email,
            session = new DeviceRegistrationResponse(
                joinRequest.JoiningDeviceId,
                joinRequest.AccountUserId,
                joinRequest.JoiningDeviceName,
                joinRequest.JoiningPlatform,
                responseNowUtc.UtcDateTime.ToString("O"),
                responseNowUtc.UtcDateTime.ToString("O"),
                Revoked: false,
                AccessToken: pollTokens.AccessToken,
                AccessTokenExpiresAtUtc: pollTokens.AccessTokenExpiresAtUtc.UtcDateTime.ToString("O"),
                RefreshToken: pollTokens.RefreshToken,
                RefreshTokenExpiresAtUtc: pollTokens.RefreshTokenExpiresAtUtc.UtcDateTime.ToString("O"))
        });
    }

    /// <summary>
    /// Reports an invite's lifecycle status by its id, with display fields for the client. Nothing
    /// is modified.
    /// </summary>
    public static async Task<IResult> GetInviteStatusAsync(
        string? inviteId,
        ServerOptions options,
        WebApplication app,
        ReleaseCatalog releaseCatalog,
        string metadataDbPath,
        WriteLockManager locker,
        string storageRoot)
    {
        var id = (inviteId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(id))
        {
            return Results.BadRequest("inviteId is required");
        }

        var invite = await GetInviteAsync(metadataDbPath, id);
        if (invite is null)
        {
            return Results.NotFound(new { error = "invite_not_found" });
        }

        var now = DateTimeOffset.UtcNow;
        // Precedence is revoked, then consumed, then expired, then pending. An invite that is both
        // revoked and past expiry reports "revoked". An expiry exactly equal to now already counts
        // as expired.
        var status = invite.RevokedAtUtc is not null
            ? "revoked"
            : invite.ConsumedAtUtc is not null
                ? "consumed"
                : invite.ExpiresAtUtc <= now
                    ? "expired"
                    : "pending";

        return Results.Ok(new
        {
            inviteId = invite.Id,
            status,
            folderDisplayName = invite.FolderDisplayName,
            issuerDeviceName = invite.CreatedByDeviceName,
            expiresAtUtc = invite.ExpiresAtUtc,
            kind = GetInviteKind(invite),
            role = string.Equals(invite.Scope, "contact", StringComparison.OrdinalIgnoreCase)
                ? null
                : FolderRoleVocabulary.ToPresentationRole(invite.Role)
        });
    }

    /// <summary>
    /// Looks up an invite from a user-typed short code. The code is normalized, hashed, and matched
    /// by hash, so the raw code is never compared directly.
    /// </summary>
    public static async Task<IResult> ResolveInviteByCodeAsync(
        ResolveInviteCodeRequest payload,
        ServerOptions options,
        WebApplication app,
        ReleaseCatalog releaseCatalog,
        string metadataDbPath,
        WriteLockManager locker,
        string storageRoot)
    {
        var normalized = ServerHelpers.NormalizeShortCode(payload.Code);
        // A code that normalizes to nothing, such as only whitespace, is rejected before any
        // database read.
        if (normalized.Length == 0)
        {
            return Results.BadRequest("code is required");
        }

        var invite = await GetInviteByShortCodeHashAsync(metadataDbPath, ServerHelpers.HashInviteSecret(normalized));
        if (invite is null)
        {
            return Results.NotFound(new { error = "invite_not_found" });
        }

        var now = DateTimeOffset.UtcNow;
        // Same status precedence as GetInviteStatusAsync. Change both together so the two
        // endpoints agree.
        var status = invite.RevokedAtUtc is not null
            ? "revoked"
            : invite.ConsumedAtUtc is not null
                ? "consumed"
                : invite.ExpiresAtUtc <= now
                    ? "expired"
                    : "pending";

        return Results.Ok(new
        {
            inviteId = invite.Id,
            status,
            folderDisplayName = invite.FolderDisplayName,
            issuerDeviceName = invite.CreatedByDeviceName,
            expiresAtUtc = invite.ExpiresAtUtc,
            kind = GetInviteKind(invite),
            role = string.Equals(invite.Scope, "contact", StringComparison.OrdinalIgnoreCase)
                ? null
                : FolderRoleVocabulary.ToPresentationRole(invite.Role)
        });
    }

    /// <summary>
    /// Revokes an invite for either the admin token holder or an authenticated session that is
    /// allowed to revoke it. Linked pending records are revoked in the same call.
    /// </summary>
    public static async Task<IResult> HandleInviteRevokeAsync(
        HttpRequest request,
        string inviteId,
        RevokeInviteRequest payload,
        ServerOptions options,
        WebApplication app,
        ReleaseCatalog releaseCatalog,
        string metadataDbPath,
        WriteLockManager locker,
        string storageRoot)
    {
        var bearerToken = ExtractBearerToken(request);
        var hasAdminToken = IsAuthorized(request, options.Token);
        // Either credential is enough to continue. The bearer token is only validated later, under
        // the lock, and only when the admin token is absent.
        if (string.IsNullOrWhiteSpace(bearerToken) && !hasAdminToken)
        {
            return Results.Unauthorized();
        }

        var id = (inviteId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(id))
        {
            return Results.BadRequest("inviteId is required");
        }

        // This check outside the lock gives a quick 404. The invite is read again under the lock
        // because it may change while waiting.
        var invite = await GetInviteAsync(metadataDbPath, id);
        if (invite is null)
        {
            return Results.NotFound(new { error = "invite_not_found" });
        }

        await locker.WaitAsync();
        try
        {
            invite = await GetInviteAsync(metadataDbPath, id);
            if (invite is null)
            {
                return Results.NotFound(new { error = "invite_not_found" });
            }

            AuthAccessValidation? session = null;
            // The admin token skips all per-user checks, including the device-revoked and
            // ownership checks.
            if (!hasAdminToken)
            {
                session = await ValidateAccessTokenAsync(metadataDbPath, bearerToken, DateTimeOffset.UtcNow);
                if (session is null)
                {
                    return Results.Unauthorized();
                }

                if (session.DeviceRevoked)
                {
                    return BuildDeviceRevokedResult(session.DeviceId);
                }

                if (string.Equals(invite.Scope, "contact", StringComparison.OrdinalIgnoreCase))
                {
                    // Contact-scope invites can only be revoked by the account that created them.
                    if (string.IsNullOrWhiteSpace(invite.CreatedByUserId) ||
                        !string.Equals(invite.CreatedByUserId, session.UserId, StringComparison.Ordinal))
                    {
                        return Results.Problem(
                            "Only the account that created this contact invite can revoke it.",
                            statusCode: 403,
                            title: "Inviter access required");
                    }
                }
                else
                {
                    // When the invite records no creating account, any member whose role is
                    // exactly "owner" may revoke it. Otherwise only that creating account may, for
                    // example a device link created by user A can be revoked only by A.
                    var creatorAccountUserId = invite.AccountUserId;
                    var canRevokeInvite = string.IsNullOrWhiteSpace(creatorAccountUserId)
                        ? (await ListFolderMembersAsync(metadataDbPath, invite.FolderId, null))
                            .Any(m => m.UserId == session.UserId && string.Equals(m.Role, "owner", StringComparison.Ordinal))
                        : string.Equals(creatorAccountUserId, session.UserId, StringComparison.Ordinal);

                    if (!canRevokeInvite)
                    {
                        return Results.Problem(
                            string.IsNullOrWhiteSpace(creatorAccountUserId)
                                ? "Only a folder owner can revoke this invite."
                                : "Only the account that created this device link can revoke it.",
                            statusCode: 403,
                            title: "Owner access required");
                    }
                }
            }

            // The revoke itself decides NotFound and AlreadyConsumed, so a consumed invite is
            // reported as a 409 even after authorization passed.
            var revokeResult = await VellaTor.Server.Membership.EmailAddressedInvitations.RevokeInviteAndLinkedPendingAsync(
                metadataDbPath, id, DateTimeOffset.UtcNow);
            if (revokeResult.Outcome == VellaTor.Server.Membership.EmailAddressedInvitations.EmailInviteRevokeOutcome.NotFound)
            {
                return Results.NotFound(new { error = "invite_not_found" });
            }
            if (revokeResult.Outcome == VellaTor.Server.Membership.EmailAddressedInvitations.EmailInviteRevokeOutcome.AlreadyConsumed)
            {
                return Results.Conflict(new { error = "invite_already_consumed", id });
            }

            app.Logger.LogInformation("Invite revoked inviteId={InviteId}", id);
            Serilog.Log.Information("Lifecycle: {Event} {InviteId} {Status} folderId={FolderId}",
                "invite_revoked", id, "ok", invite.FolderId);
            return Results.Ok(new { status = "revoked", id });
        }
        finally
        {
            locker.Release();
        }
    }

    /// <summary>
    /// Accepts a public contact message, saves it as a JSON file, and optionally starts an email
    /// notification. The caller's success does not depend on the email.
    /// </summary>
    public static async Task<IResult> HandleContactFormAsync(
        ContactFormRequest body,
        ServerOptions options,
        WebApplication app,
        ReleaseCatalog releaseCatalog,
        string metadataDbPath,
        WriteLockManager locker,
        string storageRoot)
    {
        // Validate
        if (string.IsNullOrWhiteSpace(body.Message))
        {
            return Results.BadRequest(new { error = "message_required" });
        }
        // Limits are 5000 characters for the message and 200, 320 and 300 for name, email and
        // subject. Null optional fields count as length zero.
        if (body.Message.Length > 5000)
        {
            return Results.BadRequest(new { error = "message_too_long" });
        }
        if ((body.Name?.Length ?? 0) > 200 || (body.Email?.Length ?? 0) > 320 || (body.Subject?.Length ?? 0) > 300)
        {
            return Results.BadRequest(new { error = "field_too_long" });
        }

        // Save to file
        var dir = Path.Combine(storageRoot, "contact-submissions");
        // CreateDirectory does nothing if the directory already exists.
        Directory.CreateDirectory(dir);

        // The id is a 32-character hex GUID. Null optional fields are stored as empty strings, and
        // the IP is read from the current HttpContext when an accessor is registered.
        var submission = new
        {
            id = Guid.NewGuid().ToString("N"),
            name = (body.Name ?? "").Trim(),
            email = (body.Email ?? "").Trim(),
            subject = (body.Subject ?? "").Trim(),
            message = body.Message.Trim(),
            ipAddress = app.Services.GetService<IHttpContextAccessor>()?.HttpContext?.Connection.RemoteIpAddress?.ToString(),
            submittedAtUtc = DateTime.UtcNow.ToString("o")
        };

        // The file name joins a second-resolution UTC timestamp with the first 8 hex characters of
        // the id, in the form yyyyMMdd-HHmmss-xxxxxxxx.json. Two submissions in the same second
        // still get distinct names.
        var filename = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{submission.id[..8]}.json";
        var filePath = Path.Combine(dir, filename);
        // The file is written before any email attempt, so the submission is kept even if
        // notification fails.
        await File.WriteAllTextAsync(filePath, JsonSerializer.Serialize(submission, new JsonSerializerOptions { WriteIndented = true }));

        app.Logger.LogInformation("Contact form submission saved: {Id}", submission.id[..8]);

        // Send email notification (best-effort, don't fail if SMTP isn't configured)
        // Without SMTP the server's e-mail sender writes the message to the log.
        var notification = VellaTor.Core.Contact.ContactNotificationPlan.Plan(
            emailSender is not null, options.ContactEmail, submission.email);
        // ContactNotificationPlan.Plan decides from whether emailSender is non-null, the
        // configured contact address and the submitter's email. A skip is only logged, with its
        // reason.
        if (!notification.ShouldSend)
        {
            app.Logger.LogWarning("Contact submission {Id} saved but no email sent: {Reason}", submission.id[..8], notification.SkipReason);
        }
        else
        {
            var email = new ContactEmailScope
            {
                submission = new ContactSubmission(submission.id, submission.name, submission.email, submission.subject,
                    submission.message, submission.ipAddress ?? "unknown", submission.submittedAtUtc),
                notification = notification,
                routes = new RouteScope { options = options, app = app, emailSender = emailSender! },
            };
            // The send runs in the background and is not awaited. The response below returns at
            // once, and send errors never reach this caller.
            _ = Task.Run(email.SendContactEmailAsync);
        }

        return Results.Ok(new { status = "ok", message = "Thank you! We'll get back to you soon." });
    }

    /// <summary>
    /// Records a waitlist signup as one JSON file per normalized email address. A repeat signup is
    /// reported as already on the list rather than overwriting the first one.
    /// </summary>
    public static async Task<IResult> HandleWaitlistSignupAsync(
        WaitlistSignupRequest body,
        ServerOptions options,
        WebApplication app,
        ReleaseCatalog releaseCatalog,
        string metadataDbPath,
        WriteLockManager locker,
        string storageRoot)
    {
        // Explicit consent is required. We never store the raw email as a filename;
        // a stable hash dedupes re-signups.
        if (!body.Consent)
        {
            return Results.BadRequest(new { error = "consent_required" });
        }

        var email = (body.Email ?? "").Trim().ToLowerInvariant();
        // Requiring the parsed Address to equal the input rejects forms that MailAddress accepts
        // but that are not a bare address, such as a display name with angle brackets.
        if (!MailAddress.TryCreate(email, out var addr) || !string.Equals(addr.Address, email, StringComparison.OrdinalIgnoreCase))
        {
            return Results.BadRequest(new { error = "email_invalid" });
        }
        if ((body.Name?.Length ?? 0) > 120 || (body.UseCase?.Length ?? 0) > 1000)
        {
            return Results.BadRequest(new { error = "field_too_long" });
        }

        // Honeypot: silently accept bots that fill the hidden field, store nothing.
        if (!string.IsNullOrWhiteSpace(body.Website))
        {
            return Results.Ok(new { status = "ok", alreadyOnList = false, message = "You're on the list." });
        }

        // Unrecognized values fall back to defaults: any plan but "team" becomes "pro", and any
        // period but "monthly" becomes "yearly".
        var plan = body.Plan?.Trim().ToLowerInvariant() == "team" ? "team" : "pro";
        var period = body.Period?.Trim().ToLowerInvariant() == "monthly" ? "monthly" : "yearly";
        // Source defaults to "site". Source and moment are cut to their first 80 characters rather
        // than rejected.
        var source = (body.Source ?? "site").Trim();
        if (source.Length > 80) source = source[..80];
        var moment = (body.Moment ?? "").Trim();
        if (moment.Length > 80) moment = moment[..80];

        var dir = Path.Combine(storageRoot, "waitlist");
        Directory.CreateDirectory(dir);
        // Owner-only (0o700): CreateDirectory would otherwise default to 0o755.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(dir, UnixFileMode.UserWrite | UnixFileMode.UserRead | UnixFileMode.UserExecute);
        }

        // The file name is the 64-character lowercase hex SHA-256 of the normalized email. The
        // record's own id is a separate random GUID.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email))).ToLowerInvariant();
        var filePath = Path.Combine(dir, id + ".json");

        var signup = new
        {
            id = Guid.NewGuid().ToString("N"),
            email,
            name = (body.Name ?? "").Trim(),
            useCase = (body.UseCase ?? "").Trim(),
            plan,
            period,
            source,
            moment,
            consent = true,
            signedUpAtUtc = DateTime.UtcNow.ToString("o")
        };

        try
        {
            // CreateNew so a concurrent duplicate (two simultaneous signups, same
            // email) can't clobber an existing entry — it just reports already-on-list.
            await using var fs = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            await JsonSerializer.SerializeAsync(fs, signup, new JsonSerializerOptions { WriteIndented = true });
            // Owner-only.
            if (!OperatingSystem.IsWindows())
            {
                // The file mode is tightened after the content is written, on non-Windows systems
                // only.
                File.SetUnixFileMode(filePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            app.Logger.LogInformation("Waitlist signup saved: {Id} plan={Plan} source={Source}", signup.id[..8], plan, source);
        }
        catch (IOException) when (File.Exists(filePath))
        {
            return Results.Ok(new { status = "ok", alreadyOnList = true, message = "You're already on the list." });
        }

        return Results.Ok(new { status = "ok", alreadyOnList = false, message = "You're on the list. We'll email you when early access opens." });
    }

    /// <summary>
    /// Classifies a client version and protocol as blocked, update_recommended or ok against the
    /// configured floors and the latest approved release. The result is returned along with the
    /// floors themselves.
    /// </summary>
    public static IResult HandleCompatibilityCheck(
        string? version,
        int? protocol,
        string? platform,
        ServerOptions options,
        WebApplication app,
        ReleaseCatalog releaseCatalog,
        string metadataDbPath,
        WriteLockManager locker,
        string storageRoot)
    {
        var normalized = (version ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return Results.BadRequest("version is required");
        }

        ReleaseManifest? approvedUpgrade = null;
        // The release catalog is consulted only when a hard gate is configured or the client is
        // below the recommended version. Otherwise approvedUpgrade stays null.
        var shouldLookupApproved =
            ServerHelpers.IsCompatibilityGateEnabled(options.MinSupportedClientVersion, options.MinProtocol) ||
            ServerHelpers.IsClientBelowFloor(normalized, options.RecommendedClientVersion);
        if (shouldLookupApproved)
        {
            _ = releaseCatalog.TryGetLatest(out approvedUpgrade, out _);
        }

        var release = ServerHelpers.EvaluateApprovedReleaseGate(
            normalized,
            protocol,
            approvedUpgrade,
            options.MinSupportedClientVersion,
            options.MinProtocol,
            platform);
        // A soft update needs both an announceable approved release for this platform and a client
        // below the recommended version.
        var softUpdate = ServerHelpers.IsUpdateWorthAnnouncing(normalized, approvedUpgrade, platform) &&
                         ServerHelpers.IsClientBelowFloor(normalized, options.RecommendedClientVersion);
        // Blocked outranks update_recommended. A client below either the version floor or the
        // protocol floor is blocked, even if an update would also be recommended.
        var state = release.ClientVersionBelowFloor || release.ClientProtocolBelowFloor ? "blocked" : softUpdate ? "update_recommended" : "ok";

        return Results.Ok(new
        {
            compatibilityState = state,
            minSupportedClientVersion = options.MinSupportedClientVersion,
            recommendedClientVersion = options.RecommendedClientVersion,
            minProtocol = options.MinProtocol,
            currentProtocol = 2,
            clientVersion = normalized,
            clientProtocol = protocol,
            clientPlatform = string.IsNullOrWhiteSpace(platform) ? null : platform.Trim()
        });
    }
}
