/*
 * These endpoints record and read per-device folder sync progress and list, add and re-role folder
 * members, along with listing a folder's pending invites. Most handlers first resolve the bearer
 * token to a device session and reject missing or revoked sessions. Folder and device access
 * checks against the metadata database come next. Progress lives only in the in-memory
 * `folderSyncProgress` map, keyed first by folder id and then by device id. The per-folder
 * `locker` lease serializes progress writes, member adds and role changes, so the checks and the
 * write for one folder run under a single lease.
 */
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Npgsql;
using System.Buffers;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Net.Mime;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Linq;
using System.Threading.RateLimiting;
using FastRsync.Core;
using FastRsync.Delta;
using FastRsync.Hash;
using FastRsync.Signature;
using Serilog;

internal partial class Program
{
    private sealed partial class ServerEndpoints
    {
        /// <summary>
        /// Records the calling device's progress for one folder. The caller's user must hold a role
        /// on the folder, and the device must be eligible for it. A replay check against the
        /// device's previous report decides whether the new one replaces it.
        /// </summary>
        internal async Task<IResult> ReportSyncProgress(HttpRequest request, string folderId, SyncProgressReportRequest payload)
        {
            // An empty or whitespace token ends with 401 before any database lookup.
            var bearerToken = ExtractAccessToken(request);
            if (string.IsNullOrWhiteSpace(bearerToken))
                return Microsoft.AspNetCore.Http.Results.Unauthorized();
            // The session is resolved against the current UTC time, and an unknown or expired
            // token yields null, which becomes 401.
            var session = await RequireDeviceAccessSession(metadataDbPath, bearerToken, DateTimeOffset.UtcNow);
            if (session is null)
                return Microsoft.AspNetCore.Http.Results.Unauthorized();
            // A revoked device gets its own dedicated result rather than a plain 401.
            if (session.DeviceRevoked)
                return RevokedDeviceResult(session.DeviceId);

            // A null route value becomes an empty string. Authentication runs before this check,
            // so a bad token with a blank folder id still gets 401 rather than 400.
            var fid = (folderId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(fid))
                return Microsoft.AspNetCore.Http.Results.BadRequest<string>("folderId is required");

            // The lease is taken before the access checks, so the checks, the replay decision and
            // the write all see one consistent view for this folder. The `finally` block releases
            // it on every return path inside the `try`.
            var lease = await locker.WaitAsync(fid).ConfigureAwait(false);
            try
            {
                // This first gate is user-level: the session's user must have an access role on
                // the folder.
                var hasFolderAccess = await HasAccessRole(metadataDbPath, session.UserId, fid);
                if (!hasFolderAccess)
                    return Microsoft.AspNetCore.Http.Results.Problem(
                        "Bearer token does not grant access to the requested folder.",
                        statusCode: StatusCodes.Status403Forbidden,
                        title: "Folder access denied",
                        extensions: new Dictionary<string, object?>
                        {
                            ["reasonCode"] = "folder_access_denied",
                            ["folderId"] = fid,
                        });

                // This second gate is device-level: a user with folder access can still be refused
                // if this particular device is not eligible for the folder.
                var deviceEligibleForOwnProgress = await IsDeviceEligibleForFolder(metadataDbPath, fid, session.DeviceId);
                if (!deviceEligibleForOwnProgress)
                    return Microsoft.AspNetCore.Http.Results.Problem(
                        "This device cannot report sync progress for a folder it is not subscribed to.",
                        statusCode: StatusCodes.Status403Forbidden,
                        title: "Folder subscription disabled",
                        extensions: new Dictionary<string, object?>
                        {
                            ["reasonCode"] = "folder_subscription_disabled",
                            ["folderId"] = fid,
                        });

                // The test delay runs while the lease is held, so other progress reports for the
                // same folder queue behind it.
                if (syncProgressTestDelay > TimeSpan.Zero)
                {
                    Log.Information("Test hook: sync progress delayed folder={FolderId}", fid);
                    await Task.Delay(syncProgressTestDelay).ConfigureAwait(false);
                }

                // Counts are clamped to the range 0 to 10,000,000, and a missing value counts as
                // 0. For example, -5 becomes 0 and 20,000,000 becomes 10,000,000.
                var pending = Math.Clamp(payload.PendingUploads ?? 0, 0, 10_000_000);
                var syncableCount = Math.Clamp(payload.SyncableCount ?? 0, 0, 10_000_000);
                // Byte totals are only floored at zero and have no upper cap.
                var syncableBytes = Math.Max(0L, payload.SyncableBytes ?? 0L);
                // Missing count or byte fields are stored as 0, but this flag records whether both
                // were actually sent. A real zero inventory can therefore be told apart from an
                // unknown one.
                var inventoryKnown = payload.SyncableCount.HasValue && payload.SyncableBytes.HasValue;
                var excludedItems = Math.Clamp(payload.ExcludedItems ?? 0, 0, 10_000_000);
                var ownerPendingDecisions = Math.Clamp(payload.OwnerPendingDecisions ?? 0, 0, 10_000_000);
                // The inner per-device map is created on first use with ordinal comparison, so
                // device ids are matched case-sensitively.
                var byDevice = folderSyncProgress.GetOrAdd(fid, _ => new ConcurrentDictionary<string, DeviceSyncProgress>(StringComparer.Ordinal));
                var receivedAtUtc = DateTimeOffset.UtcNow;
                // When the device has not reported for this folder before, `current` stays null.
                byDevice.TryGetValue(session.DeviceId, out var current);
                // The replay policy compares the stored entry's generation and sequence with the
                // incoming ones, using the receive time and the freshness window.
                if (!SyncProgressReplayPolicy.ShouldAccept(
                        current,
                        payload.Generation,
                        payload.Sequence,
                        receivedAtUtc,
                        syncProgressFreshness))
                {
                    // A rejected report still answers 200, with status `ignored_stale`, and echoes
                    // the stored pending count rather than the value the client sent.
                    return Microsoft.AspNetCore.Http.Results.Ok(new { status = "ignored_stale", folderId = fid, pendingUploads = current.PendingUploads });
                }

                // The whole entry is replaced rather than merged. The reporting user's id is
                // attached so later projections know who reported it.
                byDevice[session.DeviceId] = new DeviceSyncProgress(
                    pending,
                    syncableCount,
                    syncableBytes,
                    inventoryKnown,
                    excludedItems,
                    receivedAtUtc,
                    payload.Generation,
                    payload.Sequence,
                    ownerPendingDecisions)
                { ReporterUserId = session.UserId };
                return Microsoft.AspNetCore.Http.Results.Ok(new { status = "recorded", folderId = fid, pendingUploads = pending });
            }
            finally
            {
                // Releasing the lease here lets the next queued report or membership change for
                // this folder proceed.
                lease.Release();
            }
        }
        /// <summary>
        /// Summarizes sync progress from the other eligible devices on a folder. It reads the
        /// shared progress map without taking the folder lease.
        /// </summary>
        internal async Task<IResult> GetSyncProgressState(HttpRequest request, string folderId)
        {
            var bearerToken = ExtractAccessToken(request);
            if (string.IsNullOrWhiteSpace(bearerToken))
                return Microsoft.AspNetCore.Http.Results.Unauthorized();

            var session = await RequireDeviceAccessSession(metadataDbPath, bearerToken, DateTimeOffset.UtcNow);
            if (session is null)
                return Microsoft.AspNetCore.Http.Results.Unauthorized();
            if (session.DeviceRevoked)
                return RevokedDeviceResult(session.DeviceId);

            var fid = (folderId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(fid))
                return Microsoft.AspNetCore.Http.Results.BadRequest<string>("folderId is required");

            // The eligibility lookup is short-circuited, so it only runs when the user already has
            // folder access.
            var hasFolderAccess = await HasAccessRole(metadataDbPath, session.UserId, fid);
            var deviceEligible = hasFolderAccess && await IsDeviceEligibleForFolder(metadataDbPath, fid, session.DeviceId);
            // The policy turns the session and both checks into one decision. Only the two denial
            // outcomes return early; any other decision goes on to the projection.
            var accessDecision = SyncProgressAccessPolicy.Decide(session, hasFolderAccess, deviceEligible);
            if (accessDecision == SyncProgressAccessDecision.FolderAccessDenied)
                return Microsoft.AspNetCore.Http.Results.Problem(
                    "Bearer token does not grant access to the requested folder.",
                    statusCode: StatusCodes.Status403Forbidden,
                    title: "Folder access denied",
                    extensions: new Dictionary<string, object?>
                    {
                        ["reasonCode"] = "folder_access_denied",
                        ["folderId"] = fid,
                    });

            if (accessDecision == SyncProgressAccessDecision.DeviceIneligible)
                return Microsoft.AspNetCore.Http.Results.Problem(
                    "This device cannot read sync progress for a folder it is not subscribed to.",
                    statusCode: StatusCodes.Status403Forbidden,
                    title: "Folder subscription disabled",
                    extensions: new Dictionary<string, object?>
                    {
                        ["reasonCode"] = "folder_subscription_disabled",
                        ["folderId"] = fid,
                    });

            // The caller's own device is dropped by ordinal id comparison, so the response
            // describes peers only.
            var devices = await ListEligibleDevicesForFolder(metadataDbPath, fid);
            var eligiblePeers = devices
                .Where(device => !string.Equals(device.DeviceId, session.DeviceId, StringComparison.Ordinal))
                .ToList();
            // A folder that has never received a report gets an empty map, so the projection runs
            // with no progress entries instead of being skipped.
            IReadOnlyDictionary<string, DeviceSyncProgress> progressByDevice = folderSyncProgress.TryGetValue(fid, out var byDevice)
                ? byDevice
                : new Dictionary<string, DeviceSyncProgress>(StringComparer.Ordinal);
            // The folder's owning user id, or null when the folder record is missing, is handed to
            // the projector alongside the reports.
            var folderUser = await GetFolderAsync(metadataDbPath, fid);
            // The projection uses the current time with the same freshness window as the write
            // path. The 10,000,000 figure matches the clamp applied to incoming counts.
            var projection = SyncProgressProjector.Project(
                eligiblePeers,
                progressByDevice,
                DateTimeOffset.UtcNow,
                syncProgressFreshness,
                10_000_000,
                folderUser?.UserId);
            return Microsoft.AspNetCore.Http.Results.Ok(new
            {
                folderId = fid,
                peerStateKnown = projection.PeerStateKnown,
                peerSyncing = projection.PeerSyncing,
                peerPendingUploads = projection.PeerPendingUploads,
                peerInventoryKnown = projection.PeerInventoryKnown,
                peerSyncableCount = projection.PeerSyncableCount,
                peerSyncableBytes = projection.PeerSyncableBytes,
                peerExcludedItems = projection.PeerExcludedItems,
                ownerPendingDecisions = projection.OwnerPendingDecisions,
                peerContributors = SyncProgressPublicContract.CreateContributors(projection.PeerReporters),
                peerReporters = SyncProgressPublicContract.CreateReporters(projection.PeerReporters),
            });
        }
        /// <summary>
        /// Returns a folder's member list, trimmed according to who is asking. Callers without a
        /// bearer token must pass the control-token check; they have no user id and receive the
        /// unfiltered roster.
        /// </summary>
        internal async Task<IResult> ListMembers(HttpRequest request, string folderId)
        {
            var bearerToken = ExtractAccessToken(request);
            var hasBearerHeader = !string.IsNullOrWhiteSpace(bearerToken);
            string? callerUserId = null;
            bool callerCanSeeFullRoster = true;
            // When a bearer token is present, the control-token check is skipped entirely and the
            // session path below decides access.
            if (!hasBearerHeader && !AuthorizeControl(request, options.Token))
                return Microsoft.AspNetCore.Http.Results.Unauthorized();

            if (hasBearerHeader)
            {
                var session = await RequireDeviceAccessSession(metadataDbPath, bearerToken!, DateTimeOffset.UtcNow);
                if (session is null)
                    return Microsoft.AspNetCore.Http.Results.Unauthorized();
                if (session.DeviceRevoked)
                    return RevokedDeviceResult(session.DeviceId);
                callerUserId = session.UserId;

                // The folder id is trimmed here but not checked for emptiness, so a blank id
                // simply fails the role lookups.
                var fid = (folderId ?? string.Empty).Trim();
                var hasActiveMembership = await HasAccessRole(metadataDbPath, session.UserId, fid);
                // The pending-membership lookup only runs when there is no active role, which lets
                // an invited but not yet accepting user read a reduced view.
                if (!hasActiveMembership && !await HasAccessRole(metadataDbPath, session.UserId, fid, requirePending: true))
                    return Microsoft.AspNetCore.Http.Results.Problem(
                        "Bearer token does not grant access to the requested folder.",
                        statusCode: StatusCodes.Status403Forbidden,
                        title: "Folder access denied",
                        extensions: new Dictionary<string, object?>
                        {
                            ["reasonCode"] = "folder_access_denied",
                            ["folderId"] = fid,
                        });
                // Active members go on to the full-roster branch, while pending-only callers fall
                // into the restricted branch below.
                callerCanSeeFullRoster = hasActiveMembership;
            }

            // The caller's user id, null on the control-token path, is passed through to the
            // member query.
            var members = await ListFolderMembersAsync(metadataDbPath, (folderId ?? string.Empty).Trim(), callerUserId);
            // A pending-only caller sees just their own row, and `ownerUserId` is forced to null
            // in that projection.
            if (!callerCanSeeFullRoster && callerUserId is not null)
            {
                var partialRoster = members
                    .Where(member => string.Equals(member.UserId, callerUserId, StringComparison.Ordinal))
                    .Select(member => new
                    {
                        id = member.Id,
                        folderId = member.FolderId,
                        userId = member.UserId,
                        role = member.Role,
                        ownerUserId = (string?)null,
                        joinedAtUtc = member.JoinedAtUtc,
                        userDisplayName = member.UserDisplayName,
                        source = member.Source,
                        status = member.Status,
                        participantId = member.ParticipantId,
                        email = member.Email,
                        lastSeenAtUtc = member.LastSeenAtUtc,
                    });
                return Microsoft.AspNetCore.Http.Results.Ok(new { members = partialRoster });
            }
            // An active caller who is not an active owner sees active members plus their own row;
            // pending invitees are hidden. For example, with an active owner, active member A and
            // pending member B, A sees the owner and A, while the owner sees all three.
            if (callerUserId is not null && !members.Any(member =>
                    string.Equals(member.UserId, callerUserId, StringComparison.Ordinal)
                    && string.Equals(member.Role, "owner", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(member.Status, "active", StringComparison.OrdinalIgnoreCase)))
            {
                members = members
                    .Where(member => string.Equals(member.UserId, callerUserId, StringComparison.Ordinal)
                        || string.Equals(member.Status, "active", StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            return Microsoft.AspNetCore.Http.Results.Ok(new
            {
                members,
            });
        }
        /// <summary>
        /// Adds a member or viewer to a folder. With a bearer token, the caller must be the folder
        /// owner. The new row is pending unless the added user is the folder's own owning account.
        /// </summary>
        internal async Task<IResult> AddMember(HttpRequest request, string folderId, AddFolderMemberRequest payload)
        {
            var bearerToken = ExtractAccessToken(request);
            var hasBearerHeader = !string.IsNullOrWhiteSpace(bearerToken);
            // This uses the same two-mode authentication as member listing. The bearer session
            // itself is only validated further down, inside the lease.
            if (!hasBearerHeader && !AuthorizeControl(request, options.Token))
                return Microsoft.AspNetCore.Http.Results.Unauthorized();

            var fid = (folderId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(fid))
                return Microsoft.AspNetCore.Http.Results.BadRequest<string>("folderId is required");
            if (string.IsNullOrWhiteSpace(payload.UserId))
                return Microsoft.AspNetCore.Http.Results.BadRequest<string>("userId is required");
            var userId = payload.UserId.Trim();

            // Only member or viewer can be granted here; owner grants need an ownership-transfer flow.
            var role = string.IsNullOrWhiteSpace(payload.Role) ? "member" : payload.Role.Trim().ToLowerInvariant();
            // The role is lowercased before this check, so " Viewer " is accepted as "viewer",
            // while "owner" or an empty role is handled as shown.
            string[] allowedRoles = ["member", "viewer"];
            if (!allowedRoles.Contains(role, StringComparer.Ordinal))
                return Microsoft.AspNetCore.Http.Results.BadRequest<string>($"Invalid role '{role}'. Allowed: member, viewer. Owner grants require a dedicated ownership-transfer flow.");

            // The lease covers the existence check, owner check, capacity check, insert and
            // readback, so concurrent adds to one folder cannot interleave.
            var addMemberLease = await locker.WaitAsync(fid).ConfigureAwait(false);
            try
            {
                // The folder is confirmed to exist before the bearer session is checked.
                if (!await FolderExistsAsync(metadataDbPath, fid))
                    return Microsoft.AspNetCore.Http.Results.NotFound(new { error = "folder_not_found", folderId = fid });

                string? addingUserId = null;
                if (hasBearerHeader)
                {
                    var session = await RequireDeviceAccessSession(metadataDbPath, bearerToken!, DateTimeOffset.UtcNow);
                    if (session is null)
                        return Microsoft.AspNetCore.Http.Results.Unauthorized();
                    if (session.DeviceRevoked)
                        return RevokedDeviceResult(session.DeviceId);
                    var members = await ListFolderMembersAsync(metadataDbPath, fid);
                    // Ownership here needs the exact lowercase role "owner" on the caller's row.
                    // That row's status is not consulted.
                    var callerMember = members.FirstOrDefault(m => m.UserId == session.UserId);
                    if (callerMember is null || !string.Equals(callerMember.Role, "owner", StringComparison.Ordinal))
                        return Microsoft.AspNetCore.Http.Results.Problem(
                            "Only folder owners can add members.",
                            statusCode: StatusCodes.Status403Forbidden,
                            title: "Owner access required");
                    // On the control-token path, `addingUserId` stays null and is passed to the
                    // insert as null.
                    addingUserId = session.UserId;
                }

                var addedUser = await GetUserAsync(metadataDbPath, userId);
                if (addedUser is null)
                    return Microsoft.AspNetCore.Http.Results.NotFound(new { error = "user_not_found", userId });

                var nowUtc = DateTimeOffset.UtcNow;
                var ownerFolder = await GetFolderAsync(metadataDbPath, fid);
                // The source is `same_account` only when the added user is the folder's owning
                // user. Otherwise it is `other_account`, which gives status `pending`; for
                // example, adding some other user yields `other_account` and `pending`.
                var addedSource = ownerFolder is not null && string.Equals(userId, ownerFolder.UserId, StringComparison.Ordinal)
                    ? "same_account"
                    : "other_account";
                var addedStatus = string.Equals(addedSource, "other_account", StringComparison.Ordinal) ? "pending" : "active";
                // The owner's user record is loaded only when the folder exists, and it decides
                // whether collaborator capacity applies at all.
                var ownerUserForCapacity = ownerFolder is null ? null : await GetUserAsync(metadataDbPath, ownerFolder.UserId);
                // When the owner's account requires paid collaborator capacity, a refused check
                // returns 409. The response carries the usage, limit and recommended plan, and
                // nothing is written.
                if (ownerFolder is not null && RequiresPaidCollaboratorOwner(ownerUserForCapacity))
                {
                    var cap = await VellaTor.Server.Contacts.CollaboratorCapacity.CheckAsync(
                        metadataDbPath, ownerFolder.UserId, userId, role, request.HttpContext.RequestAborted);
                    if (!cap.Allowed)
                        return Microsoft.AspNetCore.Http.Results.Problem(
                            "Contacts stay unlimited. Upgrade the workspace capacity to grant Editor access to another person.",
                            statusCode: StatusCodes.Status409Conflict,
                            title: "Upgrade required for another active collaborator",
                            extensions: new Dictionary<string, object?>
                            {
                                ["reasonCode"] = "collaborator_limit_reached",
                                ["usage"] = cap.Usage,
                                ["limit"] = cap.Limit,
                                ["recommendedPlan"] = cap.RecommendedPlan,
                                ["draftResumable"] = true,
                            });
                }

                try
                {
                    // The write checks the acting user's ownership again. If that authorization is
                    // no longer there, it throws, and the exception is mapped to the same 403 as
                    // the earlier check.
                    await AddFolderMember(
                        metadataDbPath, fid, userId, role, ownerFolder?.UserId, nowUtc,
                        addedSource, addedStatus, RequiresPaidCollaboratorOwner(ownerUserForCapacity),
                        addingUserId, true, addingUserId);
                }
                catch (FolderMemberActorNotOwnerException)
                {
                    Telemetry.CaptureNotice(
                        "[membership] direct add refused: current owner authorization is no longer present",
                        "membership", ["membership-direct-add-actor-forbidden"]);
                    return Microsoft.AspNetCore.Http.Results.Problem(
                        "Only folder owners can add members.",
                        statusCode: StatusCodes.Status403Forbidden,
                        title: "Owner access required");
                }

                // The member list is re-read so the response carries the stored row. If no row
                // matches the user, `Ok` is given null.
                var refreshed = await ListFolderMembersAsync(metadataDbPath, fid);
                var added = refreshed.FirstOrDefault(m => m.UserId == userId);
                return Microsoft.AspNetCore.Http.Results.Ok(added);
            }
            finally
            {
                addMemberLease.Release();
            }
        }

        /// <summary>
        /// Changes a non-owner member's role to member or viewer. Several gates run in order: an
        /// owner session, input validation, a ban on changing one's own role, an owner-role check
        /// and a capacity check. The role transition itself runs under the folder lease, and its
        /// outcome is mapped to an HTTP result.
        /// </summary>
        internal async Task<IResult> UpdateMemberRole(
            HttpRequest request, string folderId, string userId,
            UpdateFolderMemberRoleRequest payload)
        {
            // The helper returns either a session or a ready error result, and any error result is
            // returned unchanged.
            var (session, authResult) = await RequireOwnerSession(request, metadataDbPath);
            if (authResult is not null) return authResult!;
            var fid  = (folderId ?? string.Empty).Trim();
            var uid  = (userId   ?? string.Empty).Trim();
            var role = (payload.Role ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(fid) || string.IsNullOrWhiteSpace(uid))
                return Microsoft.AspNetCore.Http.Results.BadRequest<string>("folderId and userId are required");
            // Only the two lowercase roles pass; for example, "OWNER" becomes "owner" and is
            // rejected here with `invalid_role`.
            if (role is not ("member" or "viewer"))
                return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = "invalid_role", hint = "Allowed roles: member, viewer." });
            // A caller may not change their own role.
            if (string.Equals(session!.UserId, uid, StringComparison.Ordinal))
                return Microsoft.AspNetCore.Http.Results.Problem(
                    statusCode: StatusCodes.Status403Forbidden,
                    title: "Self role changes are not allowed");
            // Only a folder owner may change roles.
            var members = await ListFolderMembersAsync(metadataDbPath, fid);
            // As in the add path, the role must be exactly "owner", and membership status is not
            // checked.
            var callerMember = members.FirstOrDefault(m => m.UserId == session!.UserId);
            if (callerMember is null || !string.Equals(callerMember.Role, "owner", StringComparison.Ordinal))
                return Microsoft.AspNetCore.Http.Results.Problem(
                    "Only a folder owner can change member roles.",
                    statusCode: StatusCodes.Status403Forbidden,
                    title: "Owner access required");
            // The capacity check runs before the lease is taken, using the folder's owning user
            // and the requested role.
            var roleFolder = await GetFolderAsync(metadataDbPath, fid);
            var roleOwner = roleFolder is null ? null : await GetUserAsync(metadataDbPath, roleFolder.UserId);
            if (roleFolder is not null && RequiresPaidCollaboratorOwner(roleOwner))
            {
                var cap = await VellaTor.Server.Contacts.CollaboratorCapacity.CheckAsync(
                    metadataDbPath, roleFolder.UserId, uid, role, request.HttpContext.RequestAborted);
                if (!cap.Allowed)
                    return Microsoft.AspNetCore.Http.Results.Problem(
                        "Upgrade the workspace capacity to grant folder access to another person.",
                        statusCode: StatusCodes.Status409Conflict,
                        title: "Upgrade required for another active collaborator",
                        extensions: new Dictionary<string, object?>
                        {
                            ["reasonCode"] = "collaborator_limit_reached",
                            ["usage"] = cap.Usage,
                            ["limit"] = cap.Limit,
                            ["recommendedPlan"] = cap.RecommendedPlan,
                        });
            }
            // The test barrier sits before the lease, so concurrent requests can be lined up and
            // then contend for the same folder lock.
            if (membershipTestBarrier is not null)
                await membershipTestBarrier.SignalAndWaitAsync(request.HttpContext.RequestAborted);
            var roleLease = await locker.WaitAsync(fid).ConfigureAwait(false);
            try
            {
                VellaTor.Server.Membership.MembershipRoleChangeOutcome outcome;
                // A dedicated connection is opened for the transition and disposed before the
                // outcome is handled.
                await using (var conn = ServerDb.Create(metadataDbPath))
                {
                    await conn.OpenAsync();
                    // The transition receives the acting user id, so it can report `Forbidden`
                    // when ownership is no longer present at write time.
                    outcome = await VellaTor.Server.Membership.FolderMembershipTransitions.ChangeRoleAsync(
                        conn, fid, uid, role, roleFolder?.UserId, RequiresPaidCollaboratorOwner(roleOwner),
                        request.HttpContext.RequestAborted,
                        actorUserId: session.UserId);
                }
                // Each refusal outcome logs a telemetry notice and maps to its own status. Any
                // outcome not listed falls through to the readback.
                switch (outcome)
                {
                    case VellaTor.Server.Membership.MembershipRoleChangeOutcome.Forbidden:
                        Telemetry.CaptureNotice(
                            "[membership] role change refused: current owner authorization is no longer present",
                            "membership", ["membership-role-actor-forbidden"]);
                        return Microsoft.AspNetCore.Http.Results.Problem(
                            "Only a folder owner can change member roles.",
                            statusCode: StatusCodes.Status403Forbidden,
                            title: "Owner access required");
                    case VellaTor.Server.Membership.MembershipRoleChangeOutcome.MemberNotFound:
                        Telemetry.CaptureNotice(
                            "[membership] role change refused: no such member on this folder",
                            "membership", ["membership-role-member-not-found"]);
                        return Microsoft.AspNetCore.Http.Results.NotFound(new { error = "member_not_found", folderId = fid, userId = uid });
                    case VellaTor.Server.Membership.MembershipRoleChangeOutcome.OwnerRoleImmutable:
                        Telemetry.CaptureNotice(
                            "[membership] role change refused: an owner's role is not editable",
                            "membership", ["membership-role-owner-immutable"]);
                        return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = "owner_role_immutable" });
                    case VellaTor.Server.Membership.MembershipRoleChangeOutcome.MemberPending:
                        Telemetry.CaptureNotice(
                            "[membership] role change refused: the member has not accepted the share yet",
                            "membership", ["membership-role-member-pending"]);
                        return Microsoft.AspNetCore.Http.Results.Conflict(new { error = "member_pending" });
                }
                // The updated row is read back. If it has vanished, the response is 404 with the
                // same error body as the `MemberNotFound` outcome.
                var refreshed = await ListFolderMembersAsync(metadataDbPath, fid);
                var member = refreshed.FirstOrDefault(m => m.UserId == uid);
                return member is null
                    ? Microsoft.AspNetCore.Http.Results.NotFound(new { error = "member_not_found", folderId = fid, userId = uid })
                    : Microsoft.AspNetCore.Http.Results.Ok(member);
            }
            finally
            {
                roleLease.Release();
            }
        }
        /// <summary>
        /// Lists a folder's pending invites for its owner. The lookup takes the current time and
        /// runs without the folder lease.
        /// </summary>
        internal async Task<IResult> ListPendingInvites(HttpRequest request, string folderId)
        {
            var (session, authResult) = await RequireOwnerSession(request, metadataDbPath);
            if (authResult is not null) return authResult!;
            var fid = (folderId ?? string.Empty).Trim();
            var members = await ListFolderMembersAsync(metadataDbPath, fid);
            // The caller needs a row with the exact role "owner" on this folder; otherwise the
            // response is 403.
            if (!members.Any(m => m.UserId == session!.UserId && string.Equals(m.Role, "owner", StringComparison.Ordinal)))
                return Microsoft.AspNetCore.Http.Results.Problem("Only a folder owner can list pending invites.",
                    statusCode: StatusCodes.Status403Forbidden, title: "Owner access required");
            var pending = await ListPendingInvitesAsync(metadataDbPath, fid, DateTimeOffset.UtcNow);
            return Microsoft.AspNetCore.Http.Results.Ok(new { invites = pending });
        }
    }
}
