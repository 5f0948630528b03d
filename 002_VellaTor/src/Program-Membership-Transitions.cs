/*
 * HTTP handlers for membership and folder settings: accepting a pending share, removing a member,
 * listing and toggling per-device folder subscriptions, and owner-only rename or default-scope
 * changes. Accept and remove run their state change through FolderMembershipTransitions on a fresh
 * database connection while holding the locker, then map each returned outcome to a status code.
 * The subscription and update handlers read and write through Program helpers without taking the
 * locker. Accept is self-only, remove is owner-or-self, subscriptions need folder access plus
 * device ownership, and updates need an exact "owner" role.
 */
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Server;
using VellaTor.Server.Membership;
using Serilog;
using Microsoft.AspNetCore.Http.HttpResults;

internal partial class Program
{
    // Membership transitions.
    private sealed partial class RouteHandlers
    {
        /// <summary>
        /// Accepts the caller's own pending share. Authorization is checked before the lock, and
        /// the transition, subscription enrollment and role read all run while the lock is held.
        /// </summary>
        internal async Task<IResult> AcceptFolderMemberAsync(HttpRequest request, string folderId, string userId)
        {
            // ValidateAccessToken returns either a session or a ready failure result; a null
            // failure means session is set.
            var (session, failure) = await ValidateAccessToken(request, metadataDbPath);
            if (failure is not null) return failure;

            // The ids are trimmed but not checked for blank values here, so no 400 is returned; a
            // blank id goes straight to the self-only comparison below.
            var fid = (folderId ?? string.Empty).Trim();
            var uid = (userId ?? string.Empty).Trim();

            // Accept is self-only: the account being invited accepts their own
            // invite. Anyone else naming them as the userId is refused, so one
            // member cannot move another member's membership to 'active'.
            if (!string.Equals(session.UserId, uid, StringComparison.Ordinal))
            {
                return Results.Problem(
                    "A pending share can only be accepted by the account it was shared with.",
                    statusCode: StatusCodes.Status403Forbidden,
                    title: "Accept is self-only",
                    extensions: new Dictionary<string, object?> { ["reasonCode"] = "accept_self_only" });
            }

            // When membershipTestBarrier is set, the handler signals and waits on it before taking
            // the lock, using the request's abort token.
            if (membershipTestBarrier is not null)
            {
                await membershipTestBarrier.SignalAndWaitAsync(request.HttpContext.RequestAborted);
            }

            // Uses the parameterless WaitAsync paired with locker.Release in the finally, unlike
            // the per-folder lease object that removal uses.
            await locker.WaitAsync();
            try
            {
                MembershipAcceptOutcome outcome;
                // The connection covers the transition only. It is disposed before the
                // subscription and member-list helpers run, and those take metadataDbPath
                // themselves.
                await using (var conn = ServerDb.Create(metadataDbPath))
                {
                    await conn.OpenAsync();
                    outcome = await FolderMembershipTransitions.AcceptAsync(conn, fid, uid, DateTimeOffset.UtcNow);
                }

                // Refusal outcomes are checked before any side effect. Member not found and an
                // unavailable folder both give 404 with different reason codes; a revoked
                // membership gives 409, and an expired invitation gives a 409 problem. None of
                // these enroll a subscription.
                if (outcome == MembershipAcceptOutcome.MemberNotFound)
                {
                    Telemetry.CaptureNotice(
                        "[membership] accept refused: no pending share exists for this account",
                        area: "membership",
                        messageParams: ["membership-accept-member-not-found"]);
                    return Results.NotFound(new { reasonCode = "member_not_found", folderId = fid, userId = uid });
                }

                if (outcome == MembershipAcceptOutcome.FolderUnavailable)
                {
                    Telemetry.CaptureNotice(
                        "[membership] accept refused: the folder no longer exists or has no active owner",
                        area: "membership",
                        messageParams: ["membership-accept-folder-unavailable"]);
                    return Results.NotFound(new { reasonCode = "folder_not_found", folderId = fid, userId = uid });
                }

                if (outcome == MembershipAcceptOutcome.MembershipRevoked)
                {
                    Telemetry.CaptureNotice(
                        "[membership] accept refused: the membership was revoked before it could be accepted",
                        area: "membership",
                        messageParams: ["membership-accept-revoked"]);
                    return Results.Conflict(new { reasonCode = "membership_revoked", folderId = fid, userId = uid });
                }

                if (outcome == MembershipAcceptOutcome.InvitationExpired)
                {
                    return Results.Problem(
                        "This folder invitation has expired. Ask the folder owner to send a new invitation.",
                        statusCode: StatusCodes.Status409Conflict,
                        title: "Invitation expired",
                        extensions: new Dictionary<string, object?> { ["reasonCode"] = "membership_invitation_expired" });
                }

                // This step is reached for both a new accept and AlreadyActive, so a repeated
                // accept from a capable device enables its subscription again. Devices without
                // full-folder support are not enrolled.
                var enrollDeviceSubscription = await DeviceSupportsFolderSubscriptionAsync(
                    metadataDbPath,
                    session.DeviceId);
                if (enrollDeviceSubscription)
                {
                    await Program.SetFolderSubscriptionAsync(
                        metadataDbPath,
                        fid,
                        session.DeviceId,
                        enabled: true,
                        DateTimeOffset.UtcNow);
                    Log.Information(
                        "Lifecycle: {Event} {FolderId} {DeviceId} {Status}",
                        "folder_subscription_set",
                        fid,
                        session.DeviceId,
                        "enabled (membership accept)");
                }

                // The role is read back from the member list after the transition. A missing
                // member or a blank role becomes 500 rather than a guessed role.
                var members = await ListFolderMembersAsync(metadataDbPath, fid);
                var device = members.FirstOrDefault(member => string.Equals(
                    member.UserId,
                    uid,
                    StringComparison.Ordinal));
                if (device is null || string.IsNullOrWhiteSpace(device.Role))
                {
                    return Results.Problem(
                        "The membership became active but its authoritative role could not be read.",
                        statusCode: StatusCodes.Status500InternalServerError,
                        title: "Accepted membership role unavailable");
                }

                // AlreadyActive returns the same shape with alreadyActive true and skips the
                // share-accepted lifecycle log, so only a first acceptance is logged.
                if (outcome == MembershipAcceptOutcome.AlreadyActive)
                {
                    return Results.Ok(new { status = "active", folderId = fid, userId = uid, role = device.Role, alreadyActive = true });
                }

                Log.Information(
                    "Lifecycle: {Event} {Status} folderId={FolderId} userId={UserId}",
                    "folder_share_accepted",
                    "active",
                    fid,
                    uid);
                return Results.Ok(new { status = "active", folderId = fid, userId = uid, role = device.Role, alreadyActive = false });
            }
            finally
            {
                locker.Release();
            }
        }

        // An owner can remove anyone; anyone else may only remove themselves (leave).
        internal async Task<IResult> RemoveFolderMemberAsync(HttpRequest request, string folderId, string userId)
        {
            // There are two ways in: a bearer device token, or, when no bearer is given, the
            // shared options.Token checked by HasValidToken. A blank bearer together with an
            // invalid shared token is 401.
            var writeToken = ExtractBearerToken(request);
            if (string.IsNullOrWhiteSpace(writeToken) && !HasValidToken(request, options.Token))
            {
                return Results.Unauthorized();
            }

            var fid = (folderId ?? string.Empty).Trim();
            var uid = (userId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(fid) || string.IsNullOrWhiteSpace(uid))
            {
                return Results.BadRequest("folderId and userId are required");
            }

            // actorUserId stays null on the shared-token path, so the owner-or-self checks below
            // are skipped and RemoveAsync receives no actor.
            string? actorUserId = null;
            if (!string.IsNullOrWhiteSpace(writeToken))
            {
                var session = await ValidateDeviceAccessTokenAsync(
                    metadataDbPath,
                    writeToken,
                    DateTimeOffset.UtcNow);
                if (session is null)
                {
                    return Results.Unauthorized();
                }
                if (session.DeviceRevoked)
                {
                    return BuildDeviceRevokedResult(session.DeviceId);
                }

                // The folder existence check runs only for bearer callers.
                var folderExists = await FolderExistsAsync(metadataDbPath, fid);
                if (!folderExists)
                {
                    return Results.NotFound(new { error = "folder_not_found", folderId = fid });
                }

                actorUserId = session.UserId;
                var members = await ListFolderMembersAsync(metadataDbPath, fid);
                // Plain == on strings is ordinal. An owner removing user B passes as owner, and
                // member B removing B passes as self. A caller missing from the member list fails
                // both checks, even when naming themselves.
                var actor = members.FirstOrDefault(m => m.UserId == session.UserId);
                var actorIsOwner = actor is not null &&
                                   string.Equals(actor.Role, "owner", StringComparison.Ordinal);
                var actorRemovesThemselves = actor is not null &&
                                             string.Equals(session.UserId, uid, StringComparison.Ordinal);
                if (!actorIsOwner && !actorRemovesThemselves)
                {
                    return Results.Problem(
                        "Only a folder owner can remove other members; a member may remove only themselves.",
                        statusCode: StatusCodes.Status403Forbidden,
                        title: "Owner access required");
                }
            }

            // nowUtc is captured before the barriers, so waiting on them does not change the
            // timestamp passed to RemoveAsync.
            var nowUtc = DateTimeOffset.UtcNow;
            if (membershipTestBarrier is not null)
            {
                await membershipTestBarrier.SignalAndWaitAsync(request.HttpContext.RequestAborted);
            }

            // Each barrier that is set is signalled and awaited in turn with the request's abort
            // token.
            if (inviteCreateTestBarrier is not null)
            {
                await inviteCreateTestBarrier.SignalAndWaitAsync(request.HttpContext.RequestAborted);
            }

            // Folder-scoped: a removal must not block sync on other folders while it runs.
            var removeLease = await locker.WaitAsync(fid);
            try
            {
                MembershipRemoveOutcome outcome;
                await using (var conn = ServerDb.Create(metadataDbPath))
                {
                    await conn.OpenAsync();
                    // RemoveAsync receives the actor and runs under the folder lease. It can still
                    // return Forbidden after the pre-lease check passed.
                    outcome = await FolderMembershipTransitions.RemoveAsync(
                        conn,
                        fid,
                        uid,
                        nowUtc,
                        request.HttpContext.RequestAborted,
                        actorUserId);
                }

                // The after-remove barrier runs once the connection is disposed, while the folder
                // lease is still held.
                if (inviteCreateAfterRemoveTestBarrier is not null)
                {
                    await inviteCreateAfterRemoveTestBarrier.SignalAndWaitAsync(
                        request.HttpContext.RequestAborted);
                }

                if (outcome == MembershipRemoveOutcome.Forbidden)
                {
                    Telemetry.CaptureNotice(
                        "[membership] removal refused: current owner authorization is no longer present",
                        area: "membership",
                        messageParams: ["membership-remove-actor-forbidden"]);
                    return Results.Problem(
                        "Only a folder owner can remove other members; a member may remove only themselves.",
                        statusCode: StatusCodes.Status403Forbidden,
                        title: "Owner access required");
                }

                // LastOwner maps to 409 with error last_owner, so the folder's only remaining
                // owner cannot be removed, including by themselves.
                if (outcome == MembershipRemoveOutcome.LastOwner)
                {
                    Telemetry.CaptureNotice(
                        "[membership] removal refused: this is the folder's last remaining owner",
                        area: "membership",
                        messageParams: ["membership-remove-last-owner"]);
                    return Results.Conflict(new { error = "last_owner", reason = "Cannot remove the last owner of a folder." });
                }

                // Every outcome other than Forbidden and LastOwner is reported as removed.
                return Results.Ok(new { status = "removed" });
            }
            finally
            {
                removeLease.Release();
            }
        }

        // Lists the caller's devices and whether each one is subscribed to the folder.
        internal async Task<IResult> GetFolderSubscriptionsAsync(HttpRequest request, string folderId)
        {
            // Any member with folder access may list subscriptions, not only the owner; canManage
            // reports whether the caller's role is exactly "owner".
            var bearerToken1 = ExtractBearerToken(request);
            if (string.IsNullOrWhiteSpace(bearerToken1))
            {
                return Results.Unauthorized();
            }

            var session = await ValidateDeviceAccessTokenAsync(
                metadataDbPath,
                bearerToken1,
                DateTimeOffset.UtcNow);
            if (session is null)
            {
                return Results.Unauthorized();
            }
            if (session.DeviceRevoked)
            {
                return BuildDeviceRevokedResult(session.DeviceId);
            }

            var fid = (folderId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(fid))
            {
                return Results.BadRequest("folderId is required");
            }

            var folder = await GetFolderAsync(metadataDbPath, fid);
            if (folder is null)
            {
                return BuildFolderDeleteRejection(404, "not_found", "Folder not found.");
            }
            // Access is required here, not ownership; a caller without access gets 403
            // folder_access_denied.
            var hasAccess = await UserHasFolderAccessAsync(metadataDbPath, session.UserId, fid);
            if (!hasAccess)
            {
                return BuildFolderDeleteRejection(
                    403,
                    "folder_access_denied",
                    "Bearer token does not grant access to the requested folder.");
            }

            // Only the caller's own account devices are listed; other members' devices never
            // appear in this response.
            var devices = await GetAccountDevicesAsync(metadataDbPath, session.UserId);
            var subscriptions = await GetFolderDeviceSubscriptionsAsync(metadataDbPath, fid);
            var role = await GetFolderRoleAsync(metadataDbPath, session.UserId, fid);
            // defaultTargetDeviceId is null unless SourceDeviceRecorded is true. isSubscribed
            // requires full-folder-sync support and then FolderScope.IsDeviceEnabled with the
            // folder's default scope and the device's explicit setting, or null when the device
            // has no entry.
            return Results.Ok(new
            {
                defaultScope = folder.DefaultScope,
                defaultTargetDeviceId =
                    folder.SourceDeviceRecorded ? folder.SourceDeviceId : null,
                defaultTargetDeviceRecorded = folder.SourceDeviceRecorded,
                canManage = string.Equals(role, "owner", StringComparison.Ordinal),
                devices = devices.Select(d => new
                {
                    deviceId = d.DeviceId,
                    deviceName = d.DeviceName,
                    platform = d.Platform,
                    isSubscribed = d.FullFolderSyncSupported &&
                        VellaTor.Core.Folders.FolderScope.IsDeviceEnabled(
                            folder.DefaultScope,
                            subscriptions.TryGetValue(d.DeviceId, out var enabled)
                                ? enabled
                                : null),
                    supportsFullFolderSync = d.FullFolderSyncSupported
                })
            });
        }

        // Subscribe or unsubscribe one of the caller's devices to a folder.
        internal async Task<IResult> SetFolderSubscriptionAsync(
            HttpRequest request,
            string folderId,
            string deviceId,
            FolderSubscriptionRequest? payload)
        {
            // A per-device toggle open to any member with folder access, but limited to devices
            // owned by the caller.
            var bearerToken = ExtractBearerToken(request);
            if (string.IsNullOrWhiteSpace(bearerToken))
            {
                return Results.Unauthorized();
            }

            var nowUtcLocal = DateTimeOffset.UtcNow;
            var session = await ValidateDeviceAccessTokenAsync(metadataDbPath, bearerToken, nowUtcLocal);
            if (session is null)
            {
                return Results.Unauthorized();
            }
            if (session.DeviceRevoked)
            {
                return BuildDeviceRevokedResult(session.DeviceId);
            }

            var fid = (folderId ?? string.Empty).Trim();
            var did = (deviceId ?? string.Empty).Trim();
            // Enabled is nullable: a missing payload or a missing enabled value is 400, while
            // false is a valid unsubscribe.
            if (string.IsNullOrWhiteSpace(fid) || string.IsNullOrWhiteSpace(did) || payload?.Enabled is null)
            {
                return Results.BadRequest("folderId, deviceId and a boolean 'enabled' are required");
            }

            // Accessible, not necessarily owned: every member curates its own
            // devices, and the column is per-device rather than one shared set.
            var folder = await GetFolderAsync(metadataDbPath, fid);
            if (folder is null)
            {
                return BuildFolderDeleteRejection(404, "not_found", "Folder not found.");
            }
            var hasAccessLocal = await UserHasFolderAccessAsync(metadataDbPath, session.UserId, fid);
            if (!hasAccessLocal)
            {
                return BuildFolderDeleteRejection(
                    403,
                    "folder_access_denied",
                    "Bearer token does not grant access to the requested folder.");
            }

            // An unknown device is 404; a device registered to another account is 403.
            var ownerUserIdLocal = await GetAccountDeviceUserIdAsync(metadataDbPath, did);
            if (ownerUserIdLocal is null)
            {
                return BuildFolderDeleteRejection(404, "not_found", "Device not found.");
            }
            if (!string.Equals(ownerUserIdLocal, session.UserId, StringComparison.Ordinal))
            {
                return BuildFolderDeleteRejection(403, "device_not_owned", "You can only subscribe your own devices.");
            }

            var enabled = payload.Enabled.Value;

            // A device that cannot keep a full copy of a folder cannot be
            // subscribed to one.
            if (enabled && !await DeviceSupportsFolderSubscriptionAsync(metadataDbPath, did))
            {
                // Only enabling is gated on full-folder support, and the refusal is logged before
                // the 409. Disabling goes through for any owned device.
                Log.Information(
                    "Lifecycle: {Event} {FolderId} {DeviceId} {Status}",
                    "folder_subscription_set",
                    fid,
                    did,
                    "refused_no_full_folder_sync");
                return BuildFolderDeleteRejection(
                    409,
                    "device_cannot_full_folder_sync",
                    "This device cannot keep a full copy of a folder, so it cannot be subscribed to one.");
            }

            // Program.SetFolderSubscriptionAsync is the static store write, distinct from this
            // handler of the same name.
            await Program.SetFolderSubscriptionAsync(metadataDbPath, fid, did, enabled, nowUtcLocal);
            // On disable, the device's entry is removed from the in-memory folderSyncProgress map
            // for this folder, if that folder has one; enabling leaves progress untouched.
            if (!enabled && folderSyncProgress.TryGetValue(fid, out var folderProgress))
            {
                folderProgress.TryRemove(did, out _);
            }

            Log.Information(
                "Lifecycle: {Event} {FolderId} {DeviceId} {Status}",
                "folder_subscription_set",
                fid,
                did,
                enabled ? "enabled" : "disabled");
            return Results.Ok(new { deviceId = did, isSubscribed = enabled });
        }

        // Owner-only: rename a folder and/or change the scope new members default to.
        internal async Task<IResult> UpdateFolderAsync(
            HttpRequest request,
            string folderId,
            FolderScopeRequest? payload)
        {
            // Payload validation runs before any folder lookup, and the owner check comes after
            // it. Scope and name are written separately, so a request carrying both performs two
            // writes.
            var bearerToken = ExtractBearerToken(request);
            if (string.IsNullOrWhiteSpace(bearerToken))
            {
                return Results.Unauthorized();
            }

            var nowUtc = DateTimeOffset.UtcNow;
            var session = await ValidateDeviceAccessTokenAsync(metadataDbPath, bearerToken, nowUtc);
            if (session is null)
            {
                return Results.Unauthorized();
            }
            if (session.DeviceRevoked)
            {
                return BuildDeviceRevokedResult(session.DeviceId);
            }

            var fid = (folderId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(fid))
            {
                return Results.BadRequest("folderId is required");
            }

            // Whitespace-only values count as not provided. Example: displayName "  Docs " sets
            // nameProvided, newName becomes "Docs", and scope keeps folder.DefaultScope.
            var scopeProvided = !string.IsNullOrWhiteSpace(payload?.DefaultScope);
            var nameProvided = !string.IsNullOrWhiteSpace(payload?.DisplayName);
            if (!scopeProvided && !nameProvided)
            {
                return BuildFolderDeleteRejection(400, "empty_patch", "Provide defaultScope and/or displayName.");
            }

            // Validity is checked on the trimmed lower-case form, so "Selected " passes; the
            // stored value comes from FolderScope.Normalize applied to the raw input.
            if (scopeProvided &&
                !VellaTor.Core.Folders.FolderScope.IsValid(payload!.DefaultScope!.Trim().ToLowerInvariant()))
            {
                return BuildFolderDeleteRejection(400, "invalid_scope", "defaultScope must be 'all_devices' or 'selected'.");
            }

            var newName = (payload?.DisplayName ?? string.Empty).Trim();
            // newName is already trimmed, so the display-name limits apply to the trimmed text.
            if (nameProvided && !VellaTor.Core.Folders.FolderDisplayNameLimits.IsValid(newName))
            {
                return BuildFolderDeleteRejection(
                    400,
                    "invalid_name",
                    "displayName must be 100 characters or fewer and cannot contain path separators.");
            }

            var folder = await GetFolderAsync(metadataDbPath, fid);
            if (folder is null)
            {
                return BuildFolderDeleteRejection(404, "not_found", "Folder not found.");
            }

            var role = await GetFolderRoleAsync(metadataDbPath, session.UserId, fid);
            if (!string.Equals(role, "owner", StringComparison.Ordinal))
            {
                return BuildFolderDeleteRejection(403, "not_owner", "Only the folder owner can change it.");
            }

            // The response echoes either the new value or the folder's current one for each field,
            // so both are always present.
            var scope = scopeProvided
                ? VellaTor.Core.Folders.FolderScope.Normalize(payload!.DefaultScope!)
                : folder.DefaultScope;
            if (scopeProvided)
            {
                await SetFolderDefaultScopeAsync(metadataDbPath, fid, scope, nowUtc);
                Log.Information("Lifecycle: {Event} {FolderId} {Scope}", "folder_scope_set", fid, scope);
            }

            var displayName = nameProvided ? newName : folder.DisplayName;
            if (nameProvided)
            {
                await SetFolderDisplayNameAsync(metadataDbPath, fid, newName);
                Log.Information("Lifecycle: {Event} {FolderId}", "folder_renamed", fid);
            }

            return Results.Ok(new { folderId = fid, defaultScope = scope, displayName });
        }
    }
}
