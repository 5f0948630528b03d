/*
 * Serves the HTTP calls for invites and device join requests. These calls attach an encrypted
 * folder-key envelope to an invite, resolve an invite from its id and secret, and list, approve or
 * deny the pending join requests of the caller's account. Envelope writes read the invite once to
 * find its folder, then take a per-folder lease and re-read it before checking revocation,
 * consumption and bearer folder access. Approve and deny open one SQLite transaction that takes
 * the write lock at once, lock the account authority and revalidate the session inside it. They
 * then compare-and-set the request status, so the device write, the link claim and the decision
 * commit together. Resolution always answers 200 and hides folder metadata unless the secret
 * proves out.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.RateLimiting;
using HttpResults = Microsoft.AspNetCore.Http.Results;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Server;
using VellaTor.Server.ContactClipboard;
using Serilog;
using Serilog.Sinks.Grafana.Loki;

partial class Program
{
    sealed partial class ClientCallHandlers
    {
        /// <summary>
        /// Stores the ciphertext and nonce of an encrypted folder key on an existing invite and
        /// returns 200 with the invite id. It is refused with 401 when there is no bearer token and
        /// IsAuthorized rejects the request against options.Token. It is refused with 400 for a
        /// blank id, ciphertext or nonce, with 404 for an unknown invite, and with 409 for a
        /// revoked or consumed invite. A bearer caller also needs a valid, unrevoked device and
        /// access to the invite's folder.
        /// </summary>
        internal async Task<IResult> SetInviteEnvelopeAsync(HttpRequest request, string inviteId, SetInviteEnvelopeRequest payload)
        {
            // A null or whitespace result selects the non-bearer path. It also skips the bearer
            // validation and folder check further down, so the token chosen here decides both the
            // gate and the later checks.
            var bearerToken = TryGetBearerToken(request);
            // Folder access remains caller scoped: revoked devices are explicitly non-authorizing, and legacy/no-bearer callers may still hold the folder secret.
            if (string.IsNullOrWhiteSpace(bearerToken) && !IsAuthorized(request, options.Token))
            {
                return HttpResults.Unauthorized();
            }

            // Null becomes empty and is then rejected; surrounding spaces are dropped, so " abc "
            // and "abc" name the same invite.
            var id = (inviteId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(id))
            {
                return HttpResults.BadRequest("inviteId is required");
            }

            // Both values are stored in trimmed form, and each must be non-blank after trimming or
            // the call returns 400 before any database read.
            var ciphertext = (payload.Ciphertext ?? string.Empty).Trim();
            var nonce = (payload.Nonce ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(ciphertext) || string.IsNullOrWhiteSpace(nonce))
            {
                return HttpResults.BadRequest("ciphertext and nonce are required");
            }

            // This first read serves only to learn the FolderId that keys the lease, and it lets
            // an unknown id return 404 without waiting on the lock.
            var invite = await GetInviteAsync(metadataDbPath, id);
            if (invite is null)
            {
                return HttpResults.NotFound(new { error = "invite_not_found" });
            }

            // The lease is keyed by folder id, so envelope writes for invites of the same folder
            // run one at a time. It is released in the finally block below on every return and
            // exception path.
            var envelopeInviteLease = await locker.WaitAsync(invite.FolderId);
            try
            {
                // Re-read under the lease because the invite may have been deleted, revoked or
                // consumed between the first read and acquiring the lock. All checks and the write
                // below use this fresh copy.
                invite = await GetInviteAsync(metadataDbPath, id);
                if (invite is null)
                {
                    return HttpResults.NotFound(new { error = "invite_not_found" });
                }

                // Revocation is tested before consumption, so an invite that is both revoked and
                // consumed reports invite_revoked.
                if (invite.RevokedAtUtc.HasValue)
                {
                    return HttpResults.Conflict(new { error = "invite_revoked", inviteId = id });
                }

                if (invite.ConsumedAtUtc.HasValue)
                {
                    return HttpResults.Conflict(new { error = "invite_already_consumed", inviteId = id });
                }

                // Only bearer callers get the token and folder checks; a caller admitted through
                // IsAuthorized without a bearer skips straight to the write.
                if (!string.IsNullOrWhiteSpace(bearerToken))
                {
                    // A null result means the token does not validate at the current time and
                    // yields 401. A revoked device yields DeviceRevokedResult rather than a plain
                    // 401, so the client can tell the two apart.
                    var access = await GetAuthAccessValidationAsync(metadataDbPath, bearerToken, DateTimeOffset.UtcNow);
                    if (access is null)
                    {
                        return HttpResults.Unauthorized();
                    }

                    if (access.DeviceRevoked)
                    {
                        return DeviceRevokedResult(access.DeviceId);
                    }

                    // Access is judged by the token's user id against the invite's folder, not
                    // against the device, and a denial returns a 403 problem carrying reasonCode
                    // and folderId.
                    var allowed = await BearerHasFolderAccessAsync(metadataDbPath, access.UserId, invite.FolderId);
                    if (!allowed)
                    {
                        return HttpResults.Problem(
                            detail: "Bearer token does not grant access to the requested folder.",
                            statusCode: StatusCodes.Status403Forbidden,
                            title: "Folder access denied",
                            extensions: new Dictionary<string, object?>
                            {
                                ["reasonCode"] = "folder_access_denied",
                                ["folderId"] = invite.FolderId
                            });
                    }
                }

                // The with-expression copies the invite and replaces only the two envelope fields,
                // so a second call overwrites any envelope already stored while every other field
                // is kept.
                var updated = invite with
                {
                    E2eFolderKeyCiphertext = ciphertext,
                    E2eFolderKeyNonce = nonce
                };

                // The write happens while the lease is still held and after the fresh checks, so
                // it is based on the invite state read under the lock.
                await UpsertInviteAsync(metadataDbPath, updated);
                Log.Information("Lifecycle: {Event} {InviteId} {Status} folderId={FolderId}", "invite_envelope_set", id, "ok", invite.FolderId);
                return HttpResults.Ok(new { status = "ok", inviteId = id });
            }
            finally
            {
                // Releasing in finally keeps an early return or a thrown exception from leaving
                // the folder's lock held for later callers.
                envelopeInviteLease.Release();
            }
        }
        /// <summary>
        /// Checks an invite id and secret and reports the outcome in the status field of a 200
        /// response, including failures. ResolveInvite decides the status, and an ok folder invite
        /// whose folder has no active owner is turned into not_found. Folder metadata is returned
        /// only for statuses other than invalid_secret and not_found. A creator display name is
        /// added for ok folder invites, and a request_denied reason for used account invites
        /// declined for the joining device.
        /// </summary>
        internal async Task<IResult> ResolveInviteAsync(ResolveInviteRequest payload)
        {
            var inviteId = (payload.InviteId ?? string.Empty).Trim();
            var inviteSecret = (payload.InviteSecret ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(inviteId) || string.IsNullOrWhiteSpace(inviteSecret))
            {
                return HttpResults.BadRequest("inviteId and inviteSecret are required");
            }

            // GetInviteAsync may return null for an unknown id. The null is passed to
            // ResolveInvite, which then sets the status together with the secret check and current
            // time.
            var invite = await GetInviteAsync(metadataDbPath, inviteId);
            var resolution = ResolveInvite(invite, inviteSecret, DateTimeOffset.UtcNow);

            // An invite whose folder has no active owner is reported as not found.
            // Account-scoped and contact invites are unaffected.
            if (resolution.Status == "ok"
                && resolution.Invite is not null
                && string.IsNullOrWhiteSpace(resolution.Invite.AccountUserId)
                && !string.Equals(resolution.Invite.Scope, "contact", StringComparison.OrdinalIgnoreCase)
                && !await FolderHasActiveOwnerAsync(metadataDbPath, resolution.Invite.FolderId))
            {
                Telemetry.CaptureNotice(
                    "/invites/resolve hid an invite because its folder has no active owner row (deleted or ownerless).",
                    "server-membership",
                    ["invite-folder-unavailable"]);
                // Replacing the invite with null, as well as setting not_found, makes
                // revealMetadata false and clears every metadata field below, so an ownerless
                // folder answers exactly like an unknown id.
                resolution = new InviteResolution("not_found", null);
            }

            // Folder metadata is disclosed only once the presented secret proves out; a mismatched
            // secret against a real invite id gets the same generic shape as an unknown id, so the
            // id is not an enumeration oracle for folder ids / device names / expiry.
            var revealMetadata = resolution.Status is not ("invalid_secret" or "not_found");
            // The creator name stays null unless the status is ok and the invite is a non-contact
            // invite with no account user and a creator id. A blank or placeholder stored name is
            // also sent as null, so clients see no name rather than a filler.
            string? createdByDisplayName = null;
            if (resolution.Status == "ok"
                && resolution.Invite is { AccountUserId: null } optionallyAccountScopedInvite
                && optionallyAccountScopedInvite.CreatedByUserId is { Length: > 0 } createdByUserId
                && !string.Equals(optionallyAccountScopedInvite.Scope, "contact", StringComparison.OrdinalIgnoreCase))
            {
                var creator = await GetUserAsync(metadataDbPath, createdByUserId);
                var storedName = creator?.DisplayName?.Trim();
                createdByDisplayName = string.IsNullOrWhiteSpace(storedName) || ServerHelpers.IsPlaceholderDisplayName(storedName)
                    ? null
                    : storedName;
            }

            // The reason code stays null except for an already_used invite with a non-empty
            // account user id whose deferred claim was declined for the joining device id sent in
            // the payload; that client then sees request_denied.
            string? reasonCode = null;
            if (resolution.Status == "already_used" && resolution.Invite is { AccountUserId.Length: > 0 } claimedInvite
                && await DeferredDeviceLinkClaim.WasDeclinedForDeviceAsync(
                        metadataDbPath, claimedInvite.Id, payload.JoiningDeviceId, CancellationToken.None))
            {
                reasonCode = "request_denied";
            }

            // Status and inviteId are always echoed back, while each metadata field is gated on
            // revealMetadata. createdByDisplayName and reasonCode were already computed only for
            // the cases that may show them.
            return HttpResults.Ok(new
            {
                status = resolution.Status,
                reasonCode,
                inviteId,
                folderId = revealMetadata ? resolution.Invite?.FolderId : null,
                // The joining launcher consumes only an invite whose scope the server states.
                scope = revealMetadata && resolution.Invite is not null ? InviteScope(resolution.Invite) : null,
                createdByDeviceId = revealMetadata ? resolution.Invite?.CreatedByDeviceId : null,
                createdByDeviceName = revealMetadata ? resolution.Invite?.CreatedByDeviceName : null,
                createdByDisplayName,
                expiresAtUtc = revealMetadata ? resolution.Invite?.ExpiresAtUtc : null,
                consumedAtUtc = revealMetadata ? resolution.Invite?.ConsumedAtUtc : null,
                e2eFolderKeyCiphertext = revealMetadata && resolution.Invite is not null
                    ? ResolveE2eFolderKeyCiphertext(resolution.Invite)
                    : null
            });
        }
        /// <summary>
        /// Lists the pending join requests of the authenticated session's account. Each entry
        /// carries the joining device's id, name, platform, creation time, E2E public key, bearer
        /// binding and invite id; JoiningPublicKey is not part of the projection.
        /// </summary>
        internal async Task<IResult> ListDeviceJoinRequestsAsync(HttpRequest request)
        {
            // A non-null failure is returned unchanged; when it is null the session is used with
            // the null-forgiving operator, so the helper must return a session in that case.
            var (session, failure) = await AuthenticateClipboardRequestAsync(request, metadataDbPath);
            if (failure is not null)
            {
                return failure;
            }

            var requests = await ListPendingDeviceJoinRequests(metadataDbPath, session!.UserId);
            return HttpResults.Json(new
            {
                joinRequests = requests.Select(r => new
                {
                    id = r.Id,
                    joiningDeviceId = r.JoiningDeviceId,
                    joiningDeviceName = r.JoiningDeviceName,
                    joiningPlatform = r.JoiningPlatform,
                    createdAtUtc = r.CreatedAtUtc,
                    joiningE2ePublicKey = r.JoiningE2ePublicKey,
                    bearerBound = r.BearerBound,
                    inviteId = r.InviteId
                }).ToList()
            });
        }
        /// <summary>
        /// Approves a pending join request of the caller's own account inside one transaction. It
        /// writes the joining device record under the account, claims any deferred link and
        /// compare-and-sets the status to approved, then subscribes the account to peer space
        /// members after commit. It refuses with 401, 404, 403 or 409 for a bad session, unknown
        /// request, other account, decided or stale request, foreign device owner, still-active
        /// device or a spent deferred link.
        /// </summary>
        internal async Task<IResult> ApproveDeviceJoinRequestAsync(HttpRequest request, string id)
        {
            var (session, failure) = await AuthenticateClipboardRequestAsync(request, metadataDbPath);
            if (failure is not null)
            {
                return failure;
            }

            // The connection and transaction are disposed by await using. Every early return that
            // does not commit leaves the transaction uncommitted, and disposal then rolls it back.
            await using var connection = ServerDb.Create(metadataDbPath);
            await connection.OpenAsync(request.HttpContext.RequestAborted);
            // For SQLite, BeginTransaction(deferred: false) takes the write lock at BEGIN, so the
            // state read below cannot be changed by another writer before this commit. Other
            // connection types fall back to the default asynchronous begin.
            SqliteConnection? sqliteConnection = connection as SqliteConnection;
            await using var transaction = sqliteConnection?.BeginTransaction(deferred: false)
                ?? await connection.BeginTransactionAsync(request.HttpContext.RequestAborted);

            // The account authority is locked first and the session is revalidated inside the same
            // transaction, so a session revoked concurrently is caught at decision time; either
            // failure returns 401.
            if (!await ContactClipboardKeysetStore.LockAccountAuthoritiesAsync(
                    connection,
                    transaction,
                    new[] { session!.UserId },
                    request.HttpContext.RequestAborted))
            {
                return HttpResults.Unauthorized();
            }
            if (!await ValidateClipboardSessionInTransactionAsync(
                    request,
                    connection,
                    transaction,
                    session))
            {
                return HttpResults.Unauthorized();
            }

            // Null becomes the empty string and surrounding spaces are dropped before the lookup,
            // which runs on this transaction's connection.
            var reqId = (id ?? string.Empty).Trim();
            var joinRequest = await GetJoinRequestAsync(connection, transaction, reqId);
            if (joinRequest is null)
            {
                return HttpResults.NotFound(new { error = "join_request_not_found" });
            }
            // Ordinal comparison, so only a session of exactly the request's account may approve;
            // any other account gets a 403 with reasonCode not_your_account.
            if (!string.Equals(joinRequest.AccountUserId, session.UserId, StringComparison.Ordinal))
            {
                return HttpResults.Problem(
                    detail: "Only a device already on this account may approve the join.",
                    statusCode: StatusCodes.Status403Forbidden,
                    title: "Not your account",
                    extensions: new Dictionary<string, object?>
                    {
                        ["reasonCode"] = "not_your_account"
                    });
            }
            // Every non-pending status returns 409 already_decided with that status. Expired adds
            // invite_expired, and cancelled adds invite_revoked only when the linked invite is
            // found and carries a revocation time.
            if (joinRequest.Status != "pending")
            {
                if (joinRequest.Status == "expired")
                {
                    return HttpResults.Conflict(new
                    {
                        error = "already_decided",
                        status = joinRequest.Status,
                        reasonCode = "invite_expired"
                    });
                }
                // This invite lookup goes through metadataDbPath rather than the open transaction;
                // a missing invite yields null here and falls through to the plain conflict below.
                if (joinRequest.Status == "cancelled"
                    && (await GetInviteAsync(metadataDbPath, joinRequest.InviteId))?.RevokedAtUtc is not null)
                {
                    return HttpResults.Conflict(new
                    {
                        error = "already_decided",
                        status = joinRequest.Status,
                        reasonCode = "invite_revoked"
                    });
                }
                return HttpResults.Conflict(new { error = "already_decided", status = joinRequest.Status });
            }

            // Re-read the requester's device row at decision time: the revoked check
            // at request creation does not cover revocation raced after it.
            if (await RevokedDeviceJoinRequests.IsStaleAsync(
                    connection, transaction, reqId, request.HttpContext.RequestAborted))
            {
                await RevokedDeviceJoinRequests.CancelStaleAsync(
                    connection, transaction, reqId, DateTimeOffset.UtcNow, request.HttpContext.RequestAborted);
                // Committed rather than rolled back so the cancellation made by CancelStaleAsync
                // persists, and later decisions on this request see status cancelled.
                await transaction.CommitAsync(request.HttpContext.RequestAborted);
                Log.Warning(
                    "Lifecycle: {Event} {JoinRequestId} {Status} joiningDeviceId={JoiningDeviceId} approvedBy={ApprovedBy}",
                    "device_join_request_decide",
                    reqId,
                    "refused_requester_revoked",
                    joinRequest.JoiningDeviceId,
                    session.DeviceId);
                Telemetry.CaptureNotice(
                    "/device-join-requests approve refused: the request was filed before its device was revoked.",
                    "server-auth",
                    ["device-join-approve-requester-revoked"]);
                return HttpResults.Conflict(new { error = "already_decided", status = "cancelled" });
            }

            // A pending request for a device id now held by another account
            // must not mint a membership for this account.
            var deviceOwnerAccountId = await GetDeviceOwnerAccountIdAsync(metadataDbPath, joinRequest.JoiningDeviceId);
            // A null owner means no account holds the device id yet, and approval continues. This
            // refusal's problem uses the extension key code, not reasonCode, and nothing has been
            // written yet, so returning simply discards the transaction.
            if (deviceOwnerAccountId is not null
                && !string.Equals(deviceOwnerAccountId, joinRequest.AccountUserId, StringComparison.Ordinal))
            {
                Log.Warning(
                    "Lifecycle: {Event} {JoinRequestId} {Status} joiningDeviceId={JoiningDeviceId} owner={Owner} targetUser={TargetUser}",
                    "device_join_request_decide",
                    reqId,
                    "refused_device_owned_by_other_account",
                    joinRequest.JoiningDeviceId,
                    deviceOwnerAccountId,
                    joinRequest.AccountUserId);
                Telemetry.CaptureNotice(
                    "/device-join-requests approve refused: the pending device is now owned by another account.",
                    "server-auth",
                    ["device-join-approve-device-owned-by-other-account"]);
                return HttpResults.Problem(
                    detail: "The joining device belongs to another account.",
                    statusCode: StatusCodes.Status403Forbidden,
                    title: "Join not permitted",
                    extensions: new Dictionary<string, object?>
                    {
                        ["code"] = "device_owned_by_other_account"
                    });
            }

            // The guard receives the request's bearer binding along with the device id. Nothing
            // has been written at this point, and the explicit rollback ends the transaction
            // before the 409 device_still_active problem is returned.
            if (await ExistingDeviceJoinGuard.RefusesAsync(
                    connection, transaction, joinRequest.JoiningDeviceId, joinRequest.BearerBound, request.HttpContext.RequestAborted))
            {
                await transaction.RollbackAsync(request.HttpContext.RequestAborted);
                Log.Warning(
                    "Lifecycle: {Event} {JoinRequestId} {Status} joiningDeviceId={JoiningDeviceId} approvedBy={ApprovedBy}",
                    "device_join_request_decide",
                    reqId,
                    "refused_device_still_active",
                    joinRequest.JoiningDeviceId,
                    session.DeviceId);
                Telemetry.CaptureNotice(
                    "/device-join-requests approve refused: the link names a device that is still active and was not made by its own session.",
                    "server-auth",
                    ["device-join-approve-device_still_active"]);
                return HttpResults.Problem(
                    detail: "This device is still active on your account. Remove it from your devices first, then approve the link again.",
                    statusCode: StatusCodes.Status409Conflict,
                    title: "Device still active",
                    extensions: new Dictionary<string, object?>
                    {
                        ["code"] = "device_still_active"
                    });
            }

            // One timestamp is shared by the deferred claim, the device write, the status decision
            // and the auto-subscription, so all of them record the same instant.
            var nowUtc = DateTimeOffset.UtcNow;

            // A deferred request mints membership only at approval: its claim is transitioned in the
            // same transaction as the device write below and the request's pending->approved CAS.
            // Expired, revoked or already-used deferred links fail closed.
            var deferredClaim = await DeferredDeviceLinkClaim.ClaimForDecisionAsync(
                connection, transaction, reqId, joinRequest.InviteId, approved: true, nowUtc,
                session.DeviceId, request.HttpContext.RequestAborted);
            // Expired is committed, not rolled back, so whatever the claim call recorded for the
            // expired link persists; the client gets 409 with status expired and reasonCode
            // invite_expired.
            if (deferredClaim == DeferredDeviceLinkClaim.DecisionClaim.Expired)
            {
                await transaction.CommitAsync(request.HttpContext.RequestAborted);
                Log.Warning(
                    "Lifecycle: {Event} {JoinRequestId} {Status} joiningDeviceId={JoiningDeviceId} approvedBy={ApprovedBy}",
                    "device_join_request_decide",
                    reqId,
                    "refused_deferred_link_expired",
                    joinRequest.JoiningDeviceId,
                    session.DeviceId);
                Telemetry.CaptureNotice(
                    "/device-join-requests approve refused: the request's link expired before the decision.",
                    "server-auth",
                    ["device-join-approve-deferred-link-expired"]);
                return HttpResults.Conflict(new
                {
                    error = "already_decided",
                    status = "expired",
                    reasonCode = "invite_expired"
                });
            }
            if (deferredClaim is DeferredDeviceLinkClaim.DecisionClaim.AlreadyConsumed
                or DeferredDeviceLinkClaim.DecisionClaim.Revoked)
            {
                await transaction.CommitAsync(request.HttpContext.RequestAborted);
                // Revoked maps to invite_revoked and AlreadyConsumed to already_used. The same
                // suffix builds the log status and telemetry tag, for example
                // refused_deferred_link_already_used, and the client sees status cancelled.
                var deferredReason = deferredClaim == DeferredDeviceLinkClaim.DecisionClaim.Revoked
                    ? "invite_revoked"
                    : "already_used";
                Log.Warning(
                    "Lifecycle: {Event} {JoinRequestId} {Status} joiningDeviceId={JoiningDeviceId} approvedBy={ApprovedBy}",
                    "device_join_request_decide",
                    reqId,
                    "refused_deferred_link_" + deferredReason,
                    joinRequest.JoiningDeviceId,
                    session.DeviceId);
                Telemetry.CaptureNotice(
                    "/device-join-requests approve refused: the link of a deferred request was used or revoked before the decision.",
                    "server-auth",
                    ["device-join-approve-deferred-link-" + deferredReason]);
                return HttpResults.Conflict(new
                {
                    error = "already_decided",
                    status = "cancelled",
                    reasonCode = deferredReason
                });
            }

            // A missing JoiningPublicKey is written as an empty string. The E2E arguments derive
            // from one key: a key "k" passes true, "k", true, while a blank key passes null, the
            // blank value as given, false.
            await UpsertDeviceRecordAsync(
                connection,
                transaction,
                joinRequest.JoiningDeviceId,
                joinRequest.AccountUserId,
                joinRequest.JoiningDeviceName,
                joinRequest.JoiningPlatform,
                joinRequest.JoiningPublicKey ?? string.Empty,
                nowUtc,
                true,
                string.IsNullOrWhiteSpace(joinRequest.JoiningE2ePublicKey) ? null : true,
                joinRequest.JoiningE2ePublicKey,
                !string.IsNullOrWhiteSpace(joinRequest.JoiningE2ePublicKey),
                null,
                null,
                "real",
                lifecycleLedger,
                GetLifecycleCommitCommand(request),
                default,
                null,
                null);

            // CAS the request status in the same transaction as the device write: two racing
            // decisions cannot both take effect, and a lost CAS unwinds the work above.
            var decision = await DeviceJoinDecisionWrite.TryDecideAsync(
                connection, transaction, reqId, "approved", nowUtc, session.DeviceId, request.HttpContext.RequestAborted);
            // The conflict response is built by DeviceJoinDecisionCasConflictAsync, which is
            // handed the still-open transaction so that nothing written above is committed on this
            // path.
            if (!decision)
            {
                return await DeviceJoinDecisionCasConflictAsync(transaction, reqId, "approve", request.HttpContext.RequestAborted);
            }

            // This single commit makes the device record, the deferred claim and the approved
            // status visible together; before it none of them is.
            await transaction.CommitAsync(request.HttpContext.RequestAborted);

            // The barrier is consulted only when it is set, after the commit, so a concurrent call
            // can be ordered against the moment the approval became durable.
            if (deferredConsumeRaceTestBarrier is not null)
            {
                await deferredConsumeRaceTestBarrier.SignalAndWaitAsync(request.HttpContext.RequestAborted);
            }

            // Auto-subscription runs after the commit and outside the transaction, so an exception
            // here propagates to the caller but leaves the approval already committed; only the
            // count of subscriptions is logged.
            var autoSubscribed = await AutoSubscribeUserToPeerSpaceMembersAsync(
                metadataDbPath, joinRequest.AccountUserId, joinRequest.JoiningDeviceId, nowUtc);

            Log.Information(
                "Lifecycle: {Event} {JoinRequestId} {Status} accountUserId={AccountUserId} joiningDeviceId={JoiningDeviceId} approvedBy={ApprovedBy} autoSubscribed={AutoSubscribed}",
                "device_join_request_decided",
                reqId,
                "approved",
                joinRequest.AccountUserId,
                joinRequest.JoiningDeviceId,
                session.DeviceId,
                autoSubscribed.Count);

            return HttpResults.Ok(new
            {
                status = "approved",
                joinRequestId = reqId,
                joiningDeviceId = joinRequest.JoiningDeviceId
            });
        }
        /// <summary>
        /// Denies a pending join request of the caller's own account, retiring any deferred link in
        /// the same transaction as the denied status. It also lets the joining device itself report
        /// mismatched security codes on an approved or denied request, which retires its approved
        /// grant when that is declinable.
        /// </summary>
        internal async Task<IResult> DenyDeviceJoinRequestAsync(HttpRequest request, string id)
        {
            var (session, failure) = await AuthenticateClipboardRequestAsync(request, metadataDbPath);
            if (failure is not null)
            {
                return failure;
            }

            // The mismatch intent is read from the request before the database is opened, so it is
            // known before the transaction and its locks are taken.
            var codeMismatch = await DeviceJoinDenyIntent.IsCodeMismatchAsync(request);

            await using var connection = ServerDb.Create(metadataDbPath);
            await connection.OpenAsync(request.HttpContext.RequestAborted);
            SqliteConnection? sqliteConnection = connection as SqliteConnection;
            // As in approval, SQLite takes the write lock at BEGIN, and any return before a commit
            // leaves the transaction to roll back on disposal.
            await using var transaction = sqliteConnection?.BeginTransaction(deferred: false)
                ?? await connection.BeginTransactionAsync(request.HttpContext.RequestAborted);

            if (!await ContactClipboardKeysetStore.LockAccountAuthoritiesAsync(
                    connection,
                    transaction,
                    new[] { session!.UserId },
                    request.HttpContext.RequestAborted))
            {
                return HttpResults.Unauthorized();
            }
            if (!await ValidateClipboardSessionInTransactionAsync(
                    request,
                    connection,
                    transaction,
                    session))
            {
                return HttpResults.Unauthorized();
            }

            var reqId = (id ?? string.Empty).Trim();
            var joinRequest = await GetJoinRequestAsync(connection, transaction, reqId);
            if (joinRequest is null)
            {
                return HttpResults.NotFound(new { error = "join_request_not_found" });
            }
            if (!string.Equals(joinRequest.AccountUserId, session.UserId, StringComparison.Ordinal))
            {
                return HttpResults.Problem(
                    detail: "Only a device already on this account may decide the join.",
                    statusCode: StatusCodes.Status403Forbidden,
                    title: "Not your account",
                    extensions: new Dictionary<string, object?>
                    {
                        ["reasonCode"] = "not_your_account"
                    });
            }

            // The requesting device itself may report mismatched security codes for an
            // approved or denied request; its approved grant is then retired.
            if (codeMismatch
                && joinRequest.Status is "approved" or "denied"
                && string.Equals(joinRequest.JoiningDeviceId, session.DeviceId, StringComparison.Ordinal))
            {
                var mismatchDecline = await ContactClipboardKeysetStore
                    .DeclineDeviceGrantOnRequesterMismatchAsync(
                        connection,
                        transaction,
                        session.UserId,
                        session.DeviceId,
                        joinRequest.Id,
                        DateTimeOffset.UtcNow,
                        request.HttpContext.RequestAborted);
                // NotDeclinable falls through to the status check, which then answers 409 for an
                // approved or denied request. Any other result returns 200 with
                // requester_code_mismatch, but only Declined commits, logs and records telemetry.
                if (mismatchDecline != ContactClipboardKeysetStore.RequesterMismatchDecline.NotDeclinable)
                {
                    if (mismatchDecline == ContactClipboardKeysetStore.RequesterMismatchDecline.Declined)
                    {
                        await transaction.CommitAsync(request.HttpContext.RequestAborted);
                        // approvedBy here logs the request's DecidedByDeviceId, the device that
                        // made the earlier decision, not the reporting session device.
                        Log.Warning(
                            "Lifecycle: {Event} {JoinRequestId} {Status} accountUserId={AccountUserId} joiningDeviceId={JoiningDeviceId} approvedBy={ApprovedBy}",
                            "device_join_request_decided",
                            reqId,
                            "declined_by_requester_code_mismatch",
                            joinRequest.AccountUserId,
                            joinRequest.JoiningDeviceId,
                            joinRequest.DecidedByDeviceId);
                        Telemetry.CaptureNotice(
                            "/device-join-requests deny: the requesting device reported the security codes did not match; its approved grant was retired.",
                            "server-auth",
                            ["device-join-requester-code-mismatch"]);
                    }
                    return HttpResults.Ok(new
                    {
                        status = "denied",
                        joinRequestId = reqId,
                        reasonCode = "requester_code_mismatch"
                    });
                }
            }

            // Only pending requests reach the deny path; any other status returns 409
            // already_decided with that status.
            if (joinRequest.Status != "pending")
            {
                return HttpResults.Conflict(new { error = "already_decided", status = joinRequest.Status });
            }

            // Denying a deferred request also retires its invite, in the same transaction as the decision.
            await DeferredDeviceLinkClaim.ClaimForDecisionAsync(
                connection, transaction, reqId, joinRequest.InviteId, approved: false, DateTimeOffset.UtcNow,
                session.DeviceId, request.HttpContext.RequestAborted);

            // The deferred claim result is not inspected on deny, so denial proceeds whatever it
            // returns. Here UtcNow is read again, so the claim and decision times can differ
            // slightly.
            var decision = await DeviceJoinDecisionWrite.TryDecideAsync(
                connection, transaction, reqId, "denied", DateTimeOffset.UtcNow, session.DeviceId, request.HttpContext.RequestAborted);
            if (!decision)
            {
                return await DeviceJoinDecisionCasConflictAsync(transaction, reqId, "deny", request.HttpContext.RequestAborted);
            }

            // The claim and the denied status commit together; a lost compare-and-set above
            // returned before this line.
            await transaction.CommitAsync(request.HttpContext.RequestAborted);

            // As in approval, the optional barrier runs only after the commit, so a concurrent
            // call can be ordered against the committed denial.
            if (deferredConsumeRaceTestBarrier is not null)
            {
                await deferredConsumeRaceTestBarrier.SignalAndWaitAsync(request.HttpContext.RequestAborted);
            }

            Log.Information(
                "Lifecycle: {Event} {JoinRequestId} {Status} accountUserId={AccountUserId} joiningDeviceId={JoiningDeviceId} deniedBy={DeniedBy}",
                "device_join_request_decided",
                reqId,
                "denied",
                joinRequest.AccountUserId,
                joinRequest.JoiningDeviceId,
                session.DeviceId);

            // The normal denial carries no reasonCode, unlike the requester mismatch response, so
            // clients can tell the two denial paths apart.
            return HttpResults.Ok(new { status = "denied", joinRequestId = reqId });
        }
    }
}
