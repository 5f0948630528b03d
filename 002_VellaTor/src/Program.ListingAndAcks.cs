/*
 * Serves the admin and device endpoints for listing files that need restaging, deep-probing blob
 * storage, acknowledging downloads singly or in batches, and creating invites. Each handler first
 * authorizes the caller with the shared admin token, the client contract check or a device
 * session. It then validates input and calls metadata and ledger helpers against the database at
 * metadataDbPath. The acknowledgement handlers record the ack first and only then release staged
 * blobs through CleanupAuthoritativeBlobsAsync. Invite creation checks scope and role before
 * taking a per-folder or per-user write lock, re-checks ownership, enforces active-invite caps and
 * stores the invite inside the lock, and sends email after releasing it.
 */
using System.Text.Json;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Threading.RateLimiting;
using System.Web;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.Grafana.Loki;
using Microsoft.Extensions.FileProviders;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebUtilities;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Email;
using VellaTor.Core.Auth;
using VellaTor.Core.Invites;
using VellaTor.Core.Storage;
using VellaTor.Server;

partial class Program
{
    /// <summary>
    /// Admin-only listing of records that the maintenance check flags for restaging, optionally
    /// narrowed to one origin device. The full list is loaded first and filtered in memory, so
    /// count is taken after the filter. For example, five records with two from device "A" and
    /// originDeviceId=a return count 2, because the match ignores case.
    /// </summary>
    static async Task<Microsoft.AspNetCore.Http.IResult> RestageNeeded(
        HttpRequest req,
        ServerOptions o,
        string metadataDbPath,
        IBlobStorage stagedBlobStorage,
        WebApplication app)
    {
        if (!IsAuthorized(req, o.Token))
        {
            return Results.Unauthorized();
        }

        // Trimmed so a padded query value still matches. An absent or blank value leaves the list
        // unfiltered.
        var originFilter = req.Query["originDeviceId"].FirstOrDefault()?.Trim();
        List<RestageNeededItem> records;
        try
        {
            // Only failures classified as blob storage unavailability become a problem response.
            // Any other exception propagates out of the handler.
            records = await ListMaintenanceRestageNeededAsync(metadataDbPath, stagedBlobStorage);
        }
        catch (Exception exception) when (UploadFailureClassifier.Classify(exception) == UploadFailureKind.BlobStorageUnavailable)
        {
            app.Logger.LogWarning(exception, "Maintenance restage-needed unavailable because blob storage could not be checked");
            // Reported as a storage outage instead of an empty list, so an unreachable backend is
            // not read as nothing needing restaging.
            return BlobStorageUnavailableProblem(
                req,
                "The relay storage backend is temporarily unavailable. Please retry.");
        }

        if (!string.IsNullOrWhiteSpace(originFilter))
        {
            records = records.Where(x => string.Equals(x.OriginDeviceId, originFilter, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        return Results.Ok(new
        {
            status = "ok",
            generatedAtUtc = DateTimeOffset.UtcNow,
            count = records.Count,
            items = records.Select(x => new
            {
                id = x.Id,
                relativePath = x.RelativePath,
                contentHash = x.ContentHash,
                size = x.Size,
                originDeviceId = x.OriginDeviceId,
                folderId = x.FolderId,
                version = x.Version
            })
        });
    }

    /// <summary>
    /// Runs a deep probe of staged blob storage against the configured staged-byte limit and maps
    /// the outcome to HTTP. The checks go in a fixed order: global capacity rejection wins over
    /// physical capacity rejection, which wins over a generic failure. A probe that both exceeds
    /// capacity and is not Ok therefore answers as capacity, not 503.
    /// </summary>
    static async Task<Microsoft.AspNetCore.Http.IResult> BlobStorageDeepProbeResponse(
        HttpRequest req,
        ServerOptions o,
        string metadataDbPath,
        IBlobStorage stagedBlobStorage,
        DurableUploadReservationStore durableUploadReservationStore,
        UploadScratchReservationFactory uploadScratchReservationFactory)
    {
        if (!IsAuthorized(req, o.Token))
        {
            return Results.Unauthorized();
        }

        var result = await ProbeBlobStorageDeepAsync(
            metadataDbPath,
            stagedBlobStorage,
            durableUploadReservationStore,
            uploadScratchReservationFactory,
            o.MaxTotalStagedBytes);
        if (result.GlobalCapacityRejected)
        {
            return GlobalCapacityExceededResult(result.Bytes);
        }
        if (result.PhysicalCapacityRejected)
        {
            // Only the byte total from the probe is known here, so the after-total and the staged
            // file counts are passed as zero.
            return BlobStorageCapacityExceededResult(
                totalBytesBefore: result.Bytes,
                totalBytesAfter: 0,
                stagedFilesBefore: 0,
                stagedFilesAfter: 0,
                message: result.Message);
        }

        if (!result.Ok)
        {
            // Any other probe failure is a 503 tagged blob_storage_unavailable, so clients can
            // handle it like other storage outages.
            return Results.Problem(
                result.Message,
                statusCode: 503,
                title: "Blob storage deep probe failed",
                extensions: new Dictionary<string, object?> { ["reasonCode"] = "blob_storage_unavailable" });
        }

        // Reports the probe's object name, byte count and elapsed time.
        return Results.Ok(new
        {
            status = "ok",
            object_name = result.ObjectName,
            bytes = result.Bytes,
            elapsed_ms = result.ElapsedMs,
            probed_at_utc = DateTimeOffset.UtcNow
        });
    }

    /// <summary>
    /// Acknowledges up to 500 downloaded records for the session's device in one request and
    /// returns one status per requested id, in request order. One invalid item rejects the whole
    /// batch. Records that are missing or filtered out come back as not_found instead of failing
    /// the batch.
    /// </summary>
    static async Task<Microsoft.AspNetCore.Http.IResult> AckBatch(
        HttpRequest req,
        ServerOptions o,
        string metadataDbPath,
        IBlobStorage stagedBlobStorage,
        LifecycleLedgerService lifecycleLedger,
        WebApplication app,
        TestOnlyRequestBarrier? packageDownloadCleanupTestBarrier,
        AckBatchRequest payload)
    {
        // The client contract check runs before the payload is inspected, so an outdated client
        // gets that response even for an empty or oversized batch.
        var contractFailure = await RejectIfOutdatedAsync(
            req, o.Token, metadataDbPath);
        if (contractFailure is not null)
        {
            return contractFailure;
        }

        var items = payload.Items ?? Array.Empty<AckBatchItem>();
        if (items.Length == 0)
        {
            return Results.BadRequest("items must contain at least one acknowledgement");
        }

        if (items.Length > 500)
        {
            return Results.BadRequest("ack batch exceeds maximum of 500 items");
        }

        // The acknowledging device comes from the validated session, not from the payload.
        var auth = await ValidateSessionAsync(req, metadataDbPath);
        if (auth is null)
        {
            return Results.Unauthorized();
        }

        var deviceId = auth.DeviceId;
        var originFilter = GetAckOriginFilter(req);
        var normalizedIds = new List<string>(items.Length);
        // Comparison is ordinal and runs after trimming. Ids that differ only in surrounding
        // whitespace count as duplicates, while ids that differ only in case do not.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            var id = item.Id?.Trim();
            // One bad item fails the whole batch with 400. The version is only range-checked here
            // and is not otherwise used by this handler.
            if (string.IsNullOrWhiteSpace(id) || item.Version < 0 || !seen.Add(id))
            {
                return Results.BadRequest("ack batch items must contain unique non-empty ids and non-negative versions");
            }

            normalizedIds.Add(id);
        }

        // Records outside the origin filter are dropped here and later report not_found.
        var records = await TryGetByIdsAsync(metadataDbPath, normalizedIds, originFilter);
        IReadOnlyDictionary<string, AckResult> ackResults;
        try
        {
            // Test hook that, when configured, pauses the request here so a test can interleave
            // other work before the acknowledgements are written.
            if (packageDownloadCleanupTestBarrier is not null)
            {
                await packageDownloadCleanupTestBarrier.SignalAndWaitAsync(req.HttpContext.RequestAborted);
            }

            // Returns a status only for the ids it handled. Ids absent from the dictionary are
            // mapped to not_found below.
            ackResults = await AcknowledgeManyAsync(
                metadataDbPath,
                records,
                deviceId,
                lifecycleLedger,
                GetObservedDeviceName(req));
        }
        catch (Exception exception) when (
            exception is IOException or InvalidOperationException or TimeoutException)
        {
            app.Logger.LogWarning(exception, "Ack batch deferred count={Count}", items.Length);
            // These exception kinds are treated as transient. The request still answers 200, but
            // every id is marked retryable_error so the client can resend the batch, and no blob
            // cleanup runs.
            var deferred = normalizedIds.Select(id => new AckBatchResult(id, "retryable_error")).ToList();
            return Results.Ok(new { results = deferred });
        }

        // Example: ids a, b and c, with a acked, b expired and c missing from ackResults, yield
        // acked, expired, not_found in that order.
        var results = normalizedIds.Select(id =>
            new AckBatchResult(
                id,
                ackResults.TryGetValue(id, out var ackResult)
                    ? ackResult switch
                    {
                        AckResult.Acked => "acked",
                        AckResult.AlreadyAcked => "already_acked",
                        AckResult.Expired => "expired",
                        _ => "not_found"
                    }
                    : "not_found")).ToList();

        // Expired records are cleaned up along with acked ones here, while the single-item
        // endpoint returns 409 on expiry without cleanup. In the example above, a and b are
        // cleaned up.
        var cleanupIds = ackResults
            .Where(pair => pair.Value is AckResult.Acked
                              or AckResult.AlreadyAcked
                              or AckResult.Expired)
            .Select(pair => pair.Key)
            .ToArray();

        if (cleanupIds.Length > 0)
        {
            // Runs only after the acknowledgements are recorded, passing the id list instead of a
            // single record id, and is cancelled if the request aborts.
            await CleanupAuthoritativeBlobsAsync(
                metadataDbPath,
                stagedBlobStorage,
                app.Logger,
                recordId: null,
                recordIds: cleanupIds,
                cancellationToken: req.HttpContext.RequestAborted);
        }

        Log.Information(
            "Ack batch completed count={Count} terminal={TerminalCount}",
            items.Length,
            results.Count(result => result.Status is "acked" or "already_acked" or "not_found" or "expired"));

        return Results.Ok(new { results });
    }

    /// <summary>
    /// Acknowledges one downloaded record for the session's device and releases the staged payload
    /// once the staged ledger confirms it. An expired ack returns 409 and keeps the payload, and a
    /// repeat ack returns 200 with idempotent set to true.
    /// </summary>
    static async Task<Microsoft.AspNetCore.Http.IResult> AckDownload(
        HttpRequest req,
        ServerOptions o,
        string id,
        string metadataDbPath,
        IBlobStorage stagedBlobStorage,
        LifecycleLedgerService lifecycleLedger,
        WebApplication app,
        TestOnlyRequestBarrier? packageDownloadCleanupTestBarrier)
    {
        var contractFailure = await RejectIfOutdatedAsync(
            req, o.Token, metadataDbPath);
        if (contractFailure is not null)
        {
            return contractFailure;
        }

        // The record must exist and pass the origin filter before the session is validated.
        // Failing either check answers 404.
        var rec = await LoadFileRecordByIdAsync(metadataDbPath, id);
        if (rec is null)
        {
            return Results.NotFound();
        }

        var originFilter = GetAckOriginFilter(req);
        if (!MatchesOriginFilter(rec, originFilter))
        {
            return Results.NotFound();
        }

        var auth = await ValidateSessionAsync(req, metadataDbPath);
        if (auth is null)
        {
            return Results.Unauthorized();
        }

        var deviceId = auth.DeviceId;
        if (packageDownloadCleanupTestBarrier is not null)
        {
            await packageDownloadCleanupTestBarrier.SignalAndWaitAsync(req.HttpContext.RequestAborted);
        }

        var observedDeviceName = GetObservedDeviceName(req);

        // The result drives the response: NotFound gives 404, Expired gives 409, and Acked or
        // AlreadyAcked continue to cleanup and 200.
        var result = await AcknowledgeAsync(
            metadataDbPath,
            id,
            deviceId,
            lifecycleLedger,
            observedDeviceName);
        if (result == AckResult.NotFound)
        {
            return Results.NotFound();
        }

        if (result == AckResult.Expired)
        {
            return Results.Conflict(new { status = "expired", id, checkedAtUtc = DateTimeOffset.UtcNow });
        }

        // The staged payload is released only once the ledger reports the file as acked.
        var canReleaseStagedPayload = result is AckResult.Acked or AckResult.AlreadyAcked
            && string.Equals(
                await StagedLedger.GetStatusAsync(metadataDbPath, id),
                "acked",
                StringComparison.Ordinal);
        if (canReleaseStagedPayload)
        {
            await CleanupAuthoritativeBlobsAsync(
                metadataDbPath,
                stagedBlobStorage,
                app.Logger,
                recordId: id,
                recordIds: null,
                cancellationToken: req.HttpContext.RequestAborted);
        }
        // Falls back to "none" when no correlation id was stored for the request.
        var correlationId = req.HttpContext.Items["CorrelationId"]?.ToString() ?? "none";
        Log.Information("Lifecycle: {Event} {FileId} {Status} {DeviceId} {CorrelationId} idempotent={Idempotent}",
            "ack_received",
            id,
            result.ToString().ToLowerInvariant(),
            deviceId ?? string.Empty,
            correlationId,
            result == AckResult.AlreadyAcked);
        // Acked and AlreadyAcked both report status acked, and idempotent tells them apart.
        return Results.Ok(new { status = "acked", id, idempotent = result == AckResult.AlreadyAcked, acknowledgedAtUtc = DateTimeOffset.UtcNow });
    }

    /// <summary>
    /// Creates a folder, account or contact invite, returns its join URL and short code, and
    /// optionally emails it. A folder invite needs an active owner's session or the shared admin
    /// token, while account and contact invites need a signed-in session. Checks run first, the
    /// record is written under a write lock, and the email is sent after the lock is released so a
    /// slow send does not hold it.
    /// </summary>
    static async Task<Microsoft.AspNetCore.Http.IResult> CreateInvite(
        HttpRequest req,
        ServerOptions o,
        WriteLockManager locker,
        TestOnlyRequestBarrier? inviteCreateTestBarrier,
        TestOnlyRequestBarrier? inviteCreateAfterRemoveTestBarrier,
        string metadataDbPath,
        WebApplication app,
        IEmailSender emailSender,
        string? inviteEchoFile,
        TimeSpan inviteEmailSendBudget,
        CreateInviteRequest payload)
    {
        // Nulls become empty strings, so the blank checks below cover both missing and
        // whitespace-only values.
        var folderId = (payload.FolderId ?? string.Empty).Trim();
        var createdByDeviceId = (payload.CreatedByDeviceId ?? string.Empty).Trim();
        var createdByDeviceName = (payload.CreatedByDeviceName ?? string.Empty).Trim();

        // A Bearer session takes precedence over the shared admin token when
        // both are present.
        var token = GetBearerToken(req);
        // Without a bearer token the shared admin token must match. With one, the session is
        // validated further down and the admin token is not consulted.
        if (string.IsNullOrWhiteSpace(token) && !IsAuthorized(req, o.Token))
        {
            return Results.Unauthorized();
        }

        // Contact invites are not folder grants.
        var contactScope = string.Equals((payload.Scope ?? string.Empty).Trim(), "contact", StringComparison.OrdinalIgnoreCase);
        if (contactScope)
        {
            // Any folderId sent with a contact invite is discarded.
            folderId = string.Empty;
        }

        // folderId is required except for contact invites, whose folderId was cleared above.
        // createdByDeviceId is always required.
        if ((string.IsNullOrWhiteSpace(folderId) && !contactScope) || string.IsNullOrWhiteSpace(createdByDeviceId))
        {
            return Results.BadRequest("folderId and createdByDeviceId are required");
        }

        // Role and email apply only to folder grants, so sending either with a contact invite
        // gives 400 instead of being ignored.
        if (contactScope && (!string.IsNullOrWhiteSpace(payload.Role) || !string.IsNullOrWhiteSpace(payload.Email)))
        {
            return Results.BadRequest(new { error = "invalid_contact_invite", message = "A contact invite does not accept a folder role or email." });
        }

        // Missing means member. A present but invalid role is rejected rather
        // than silently granting member.
        var inviteRole = "member";
        if (!string.IsNullOrWhiteSpace(payload.Role))
        {
            // A null result means the role cannot be granted through an invite.
            var normalizedRole = FolderRoleVocabulary.NormalizeGrantableStorageRole(payload.Role);
            if (normalizedRole is null)
            {
                return Results.BadRequest(new { error = "invalid_role", message = "Allowed roles: member, viewer. Owner grants require a dedicated ownership-transfer flow." });
            }

            inviteRole = normalizedRole;
        }

        // Matched the same way as the contact scope, trimmed and case-insensitive. Any other or
        // missing scope means a folder invite.
        var accountScope = string.Equals((payload.Scope ?? string.Empty).Trim(), "account", StringComparison.OrdinalIgnoreCase);
        string? accountUserId = null;
        // A folder invite re-checks ownership again at final insert time.
        string? ownerRecheckUserId = null;
        string? createdByUserId = null;
        if (!string.IsNullOrWhiteSpace(token))
        {
            // Validated against the current time. An expired or unknown token gives 401.
            var session = await ValidateAccessTokenAsync(metadataDbPath, token, DateTimeOffset.UtcNow);
            if (session is null)
            {
                return Results.Unauthorized();
            }

            // A revoked device still holds a valid session; without this gate it could
            // mint an invite that, once accepted, grants a fresh device a newly
            // provisioned membership.
            if (session.DeviceRevoked)
            {
                return BuildDeviceRevokedResult(session.DeviceId);
            }

            // The device named in the body must be the session's own device, compared ordinally,
            // so a session cannot issue invites for another device.
            if (!createdByDeviceId.Equals(session.DeviceId, StringComparison.Ordinal))
            {
                return EndpointSecurityResponses.DeviceSessionMismatch(createdByDeviceId);
            }

            createdByUserId = session.UserId;

            // The name shown to other devices is resolved from the authenticated
            // session's device, not echoed from the request body.
            var devices = await GetAccountDevicesAsync(metadataDbPath, session.UserId);
            var session_device = devices.FirstOrDefault(device => device.DeviceId.Equals(session.DeviceId, StringComparison.Ordinal));
            if (session_device is null)
            {
                // Stale session: the device behind it is no longer in the directory.
                return Results.NotFound(new { error = "device_not_found", deviceId = session.DeviceId });
            }

            createdByDeviceName = session_device.DeviceName;

            if (accountScope)
            {
                var folders = await ListFoldersForUserAsync(metadataDbPath, session.UserId);
                // Uses the requested folder when the user has it and otherwise falls back to the
                // user's first folder. A user with no folders cannot create an account invite.
                var selected = folders.FirstOrDefault(folder => string.Equals(folder.FolderId, folderId, StringComparison.Ordinal))
                    ?? folders.FirstOrDefault();
                if (selected is null)
                {
                    return GrantInviteProblem(409, "account_scope_requires_folder", "Create a folder before linking another device to this account.");
                }

                // A switched folder is logged as a warning, and the invite continues with the
                // selected folder.
                if (!string.Equals(selected.FolderId, folderId, StringComparison.Ordinal))
                {
                    Serilog.Log.Warning("Lifecycle: {Event} requestedFolderId={RequestedFolderId} selectedFolderId={SelectedFolderId} userId={UserId}",
                        "account_invite_folder_reselected",
                        folderId,
                        selected.FolderId,
                        session.UserId);
                    folderId = selected.FolderId;
                }

                // Only account invites store the user id that the recipient device will join.
                accountUserId = session.UserId;
            }
            else if (contactScope)
            {
                // A contact invite carries no folder binding, so a per-user
                // create rate bounds how many a session can mint.
                if (!ContactInviteLimits.TryAcquireCreate(session.UserId, DateTimeOffset.UtcNow))
                {
                    Telemetry.AddBreadcrumb("/invites/create refused a contact invite: per-user create rate exceeded.", "server-invite");
                    return Results.Problem(
                        "Too many contact invites were created in a short time. Try again in a minute.",
                        statusCode: 429,
                        title: "Too many invites",
                        extensions: new Dictionary<string, object?> { ["code"] = "invite_rate_limited" });
                }
            }
            else
            {
                // The role is fetched only for an active folder. An inactive folder yields null,
                // which fails the owner check like any non-owner role.
                var inviteActorRole = await FolderIsActiveForUserAsync(metadataDbPath, session.UserId, folderId, false)
                    ? await GetFolderRoleAsync(metadataDbPath, session.UserId, folderId)
                    : null;
                if (!string.Equals(inviteActorRole, "owner", StringComparison.OrdinalIgnoreCase))
                {
                    return Results.Problem(
                        "Only an active folder owner can invite another person.",
                        statusCode: 403,
                        title: "Folder invite access denied",
                        extensions: new Dictionary<string, object?>
                        {
                            ["reasonCode"] = "invite_manage_access_denied",
                            ["folderId"] = folderId
                        });
                }

                // Saved so ownership is checked again under the lock below. Admin-token, account
                // and contact invites skip that re-check.
                ownerRecheckUserId = session.UserId;
            }
        }
        else if (accountScope || contactScope)
        {
            // With only the admin token there is no user to bind an account or contact invite to.
            return GrantInviteProblem(403, "invite_scope_requires_session", "An account or contact invite requires a signed-in session, not the shared admin token.");
        }

        var normalizedEmail = EmailAuthValidation.NormalizeEmail(payload.Email);
        // An address that fails normalization or validation is dropped instead of rejected, so the
        // invite is still created but not emailed.
        var inviteEmail = normalizedEmail is not null && EmailAuthValidation.IsValidEmail(normalizedEmail)
            ? normalizedEmail
            : null;

        // Test hooks that pause the request before the lock is taken, letting tests change state
        // or race other creates in this window.
        if (inviteCreateTestBarrier is not null)
        {
            await inviteCreateTestBarrier.SignalAndWaitAsync(req.HttpContext.RequestAborted);
        }

        if (inviteCreateAfterRemoveTestBarrier is not null)
        {
            await inviteCreateAfterRemoveTestBarrier.SignalAndWaitAsync(req.HttpContext.RequestAborted);
        }

        // Serialize invite creation per folder, or per user for contact invites.
        var createInviteLease = await locker.WaitAsync(contactScope ? "contact-invite:" + createdByUserId : folderId);
        // Declared outside the try because the URL, email and response built after the lock is
        // released need them.
        UserRecord? ownerUser;
        string inviteId;
        string inviteSecret;
        string shortCode;
        DateTimeOffset expiresAtUtc;
        string folderDisplayName;
        try
        {
            // Re-check ownership under the lock: the caller may have lost
            // ownership while the awaits above were pending.
            if (ownerRecheckUserId is not null
                && (!await FolderIsActiveForUserAsync(metadataDbPath, ownerRecheckUserId, folderId, false)
                    || !string.Equals(
                        await GetFolderRoleAsync(metadataDbPath, ownerRecheckUserId, folderId),
                        "owner",
                        StringComparison.OrdinalIgnoreCase)))
            {
                Telemetry.CaptureNotice(
                    "[membership] invite create refused: current owner authorization is no longer present",
                    "membership",
                    ["membership-invite-actor-forbidden"]);
                return Results.Problem(
                    "Only an active folder owner can invite another person.",
                    statusCode: 403,
                    title: "Folder invite access denied",
                    extensions: new Dictionary<string, object?>
                    {
                        ["reasonCode"] = "invite_manage_access_denied",
                        ["folderId"] = folderId
                    });
            }

            // The active-invite cap is checked inside the write lock so a burst
            // of concurrent creates can't all pass a count taken before the
            // others' inserts.
            FolderRecord? folderForInvite = null;
            if (contactScope)
            {
                // Counts this user's unexpired contact invites. Reaching MaxActivePerUser refuses
                // the new one with 429.
                var activeContactInvites = await CountActiveUserContactInvitesAsync(
                    metadataDbPath,
                    createdByUserId!,
                    DateTimeOffset.UtcNow);
                if (activeContactInvites >= ContactInviteLimits.MaxActivePerUser)
                {
                    Telemetry.AddBreadcrumb("/invites/create refused a contact invite: active contact invite cap reached.", "server-invite");
                    return Results.Problem(
                        $"An account can have at most {ContactInviteLimits.MaxActivePerUser} active contact invites. Revoke one first.",
                        statusCode: 429,
                        title: "Too many active invites",
                        extensions: new Dictionary<string, object?> { ["code"] = "too_many_active_contact_invites" });
                }
            }

            if (!contactScope)
            {
                // For admin-token callers this is the first check that the folder exists, so a
                // missing folder gives 404 inside the lock.
                folderForInvite = await GetFolderAsync(metadataDbPath, folderId);
                if (folderForInvite is null)
                {
                    return Results.NotFound(new { error = "folder_not_found", folderId });
                }

                var outstandingInvites = await CountActiveFolderInvitesAsync(
                    metadataDbPath,
                    folderId,
                    DateTimeOffset.UtcNow);
                // The folder limit is fixed at 50: with 50 active invites, the next attempt gets
                // 429.
                if (outstandingInvites >= 50)
                {
                    return Results.Problem(
                        "A folder can have at most 50 active (unconsumed, unexpired) invites.",
                        statusCode: 429,
                        title: "Too many active invites",
                        extensions: null);
                }
            }

            // For contact invites the owner is the creating user. Otherwise it is the folder's
            // owning user, whoever issued the invite.
            ownerUser = await GetUserAsync(
                metadataDbPath,
                contactScope ? createdByUserId! : folderForInvite!.UserId);
            var normalizedOwnerEmail = EmailAuthValidation.NormalizeEmail(ownerUser?.Email);
            // Inviting the owner's own address is refused with 409, pointing to device linking.
            // The comparison is ordinal on the normalized forms and is skipped when either address
            // is missing.
            if (inviteEmail is not null
                && normalizedOwnerEmail is not null
                && string.Equals(inviteEmail, normalizedOwnerEmail, StringComparison.Ordinal))
            {
                return Results.Problem(
                    "Use device linking to sync this folder on another device in your account.",
                    statusCode: 409,
                    title: "Recipient is the folder owner",
                    extensions: new Dictionary<string, object?>
                    {
                        ["code"] = "invite_recipient_is_owner"
                    });
            }

            // The requested lifetime passes through InviteTtl.ClampMinutes before it is added to
            // the current time to get expiresAtUtc.
            var ttlMinutes = InviteTtl.ClampMinutes(payload.ExpiresInMinutes);
            inviteId = Guid.NewGuid().ToString("N");
            // Only the secret's hash goes into the record. The plain secret is used below only to
            // build the join URL.
            inviteSecret = ServerHelpers.GenerateInviteSecret();
            var inviteSecretHash = ServerHelpers.HashInviteSecret(inviteSecret);

            // A short code lets the recipient redeem this invite by typing it;
            // only its hash is stored.
            shortCode = ServerHelpers.GenerateShortCode();
            // The short code is normalized before hashing, so a typed code that normalizes to the
            // same form matches.
            var shortCodeHash = ServerHelpers.HashInviteSecret(ServerHelpers.NormalizeShortCode(shortCode));

            expiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(ttlMinutes);
            folderDisplayName = folderForInvite?.DisplayName ?? string.Empty;
            // Account invites are stored with scope folder plus accountUserId, and only contact
            // invites get the contact scope. The creator user id is null for admin-token invites.
            // The E2E key ciphertext and nonce from the payload are stored as given.
            var invite = new InviteRecord(
                inviteId,
                folderId,
                createdByDeviceId,
                createdByDeviceName,
                inviteSecretHash,
                expiresAtUtc,
                null,
                null,
                folderDisplayName,
                inviteEmail,
                payload.E2eFolderKeyCiphertext,
                payload.E2eFolderKeyNonce,
                accountUserId,
                shortCodeHash,
                inviteRole,
                createdByUserId,
                contactScope ? "contact" : "folder");
            await UpsertInviteAsync(metadataDbPath, invite);
        }
        finally
        {
            // Released before the URL building, the echo write and the email send, none of which
            // writes to the invite store.
            createInviteLease.Release();
        }

        // Trailing slashes are trimmed from the base URL before the id is appended. The escaped
        // secret sits in the fragment, which browsers do not send in requests, and account and
        // contact invites add their scope after it.
        var joinUrl = $"{o.JoinBaseUrl.TrimEnd('/')}/{inviteId}#secret={Uri.EscapeDataString(inviteSecret)}{(accountScope ? "&scope=account" : contactScope ? "&scope=contact" : string.Empty)}";

        // Envelope-only diagnostics for in-process tests; not a stable wire contract.
        if (inviteEchoFile is not null)
        {
            try
            {
                var envelope = JsonSerializer.Serialize(new
                {
                    inviteId,
                    folderId,
                    scope = accountScope ? "account" : contactScope ? "contact" : "folder",
                    userId = accountUserId,
                    joinUrl,
                    expiresAtUtc = DateTimeOffset.UtcNow,
                });
                // Appends one JSON object per line.
                File.AppendAllText(inviteEchoFile, envelope + "\n");
            }
            catch (Exception ex)
            {
                app.Logger.LogWarning(ex, "Lifecycle: {Event} {InviteId} {Status}",
                    "invite_echo_write",
                    inviteId,
                    "failed");
                // A broken diagnostics sink must never fail the real invite.
                VellaTor.Core.Diagnostics.Telemetry.CaptureError("invite echo write failed inviteId=" + inviteId, ex);
            }
        }

        var emailed = false;
        var emailPending = false;
        if (inviteEmail is not null)
        {
            // Uses the owner's display name unless it is blank or a placeholder, then the creating
            // device's name, then "Someone".
            var inviterDisplayName = !string.IsNullOrWhiteSpace(ownerUser?.DisplayName)
                && !ServerHelpers.IsPlaceholderDisplayName(ownerUser!.DisplayName)
                    ? ownerUser.DisplayName
                    : !string.IsNullOrWhiteSpace(createdByDeviceName)
                        ? createdByDeviceName
                        : "Someone";
            var displayName = !string.IsNullOrWhiteSpace(folderDisplayName) ? folderDisplayName : "a shared folder";
            var content = EmailTemplates.FolderInvite(inviterDisplayName, displayName, joinUrl, expiresAtUtc, inviteEmail);
            // Waits at most inviteEmailSendBudget. A send still running when the budget ends is
            // reported as StillSending and shows as emailPending instead of failed.
            var dispatchOutcome = await BoundedEmailDispatch.SendWithinAsync(
                emailSender,
                EmailMessage.For(inviteEmail, content),
                inviteEmailSendBudget,
                line => app.Logger.LogWarning("Lifecycle: {Event} {InviteId} {Line}",
                    "invite_email_send",
                    inviteId,
                    line),
                context: "invite");
            emailed = dispatchOutcome == EmailDispatchOutcome.Sent;
            emailPending = dispatchOutcome == EmailDispatchOutcome.StillSending;
            // A failed send is logged, but the request still succeeds because the invite is
            // already stored and the join URL is returned.
            if (dispatchOutcome == EmailDispatchOutcome.Failed)
            {
                app.Logger.LogError("Lifecycle: {Event} {InviteId} {Status}",
                    "invite_email_send",
                    inviteId,
                    "failed");
            }
        }

        Log.Information("Lifecycle: {Event} {InviteId} {Status} {DeviceId} folderId={FolderId} emailed={Emailed} emailPending={EmailPending}", "invite_created", inviteId, "ok", createdByDeviceId, folderId, emailed, emailPending);
        // shortCode is returned in plain form, while the store holds only its hash.
        return Results.Ok(new
        {
            inviteId,
            expiresAtUtc,
            joinUrl,
            shortCode,
            scope = accountScope ? "account" : contactScope ? "contact" : "folder",
            emailed,
            emailPending
        });
    }
}
