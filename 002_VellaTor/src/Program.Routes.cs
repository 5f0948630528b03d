/*
 * Handles HTTP routes for team workspace listings, folder creation and listing, folder device
 * presence, end-to-end encryption state and per-file events, each returning an IResult. Most
 * handlers follow the same order: read the bearer token or run the admin check, validate the
 * session against the metadata database, refuse revoked devices, check the caller's access to the
 * folder, then read or write records. The handlers share the metadata database path, the options
 * token used by the admin check and, during folder creation, a lock held around the writes. Bearer
 * callers are held to their own user, while admin requests can name any user when creating or
 * listing folders.
 */
using System.Collections.Generic;
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Serilog;
using VellaTor.Core.Data;
using VellaTor.Core.Devices;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Folders;
using VellaTor.Server;

internal partial class Program
{
    private sealed partial class RouteHandlers
    {
        /// <summary>
        /// Lists the members of the caller's team workspace. The request-based session check
        /// returns either a validation or a ready-made rejection, and a rejection is passed back
        /// unchanged. A caller with no team workspace gets 404 with team_workspace_not_found.
        /// </summary>
        internal async Task<IResult> HandleListTeamWorkspaceMembers(
                HttpRequest request,
                CancellationToken cancellationToken)
        {
            var (validation, rejected) = await TryValidatePersonalAccessAccountSessionAsync(request, metadataDbPath);
            if (rejected is not null)
            {
                return rejected;
            }

            // The null-forgiving operator relies on validation being set whenever no rejection was
            // returned.
            var workspace = await TryGetMyTeamWorkspaceAsync(
                metadataDbPath,
                validation!.UserId,
                paddleCatalog,
                options.FounderLifetimeCap,
                cancellationToken,
                true);

            if (workspace is null)
            {
                return Results.NotFound(new { error = "team_workspace_not_found" });
            }

            var members = await TeamWorkspaceStore.ListMembersAsync(metadataDbPath, workspace.WorkspaceId, cancellationToken);

            return Results.Ok(new { workspaceId = workspace.WorkspaceId, members });
        }

        /// <summary>
        /// Follows the same flow as the member list but returns the workspace's audit events. When
        /// the query omits limit, 50 events are requested; any supplied value is passed through as
        /// is.
        /// </summary>
        internal async Task<IResult> HandleListTeamWorkspaceAudit(
                HttpRequest request,
                int? limit,
                CancellationToken cancellationToken)
        {
            var (validation, rejected) = await TryValidatePersonalAccessAccountSessionAsync(request, metadataDbPath);
            if (rejected is not null)
            {
                return rejected;
            }

            var workspace = await TryGetMyTeamWorkspaceAsync(
                metadataDbPath,
                validation!.UserId,
                paddleCatalog,
                options.FounderLifetimeCap,
                cancellationToken,
                true);

            if (workspace is null)
            {
                return Results.NotFound(new { error = "team_workspace_not_found" });
            }

            var events = await TeamWorkspaceStore.ListAuditAsync(metadataDbPath, workspace.WorkspaceId, limit ?? 50, cancellationToken);

            return Results.Ok(new { workspaceId = workspace.WorkspaceId, events });
        }

        /// <summary>
        /// Creates a folder owned by one user, records that user as its active owner member, and
        /// subscribes the creating device when one is known. Admin requests take the user and
        /// device from the payload. Bearer requests take both from the session and may only name
        /// their own user.
        /// </summary>
        internal async Task<IResult> HandleCreateFolder(HttpRequest request, CreateFolderRequest payload)
        {
            // This one timestamp is captured up front and reused for the folder, member and
            // subscription records, so they all carry the same instant.
            var nowUtc = DateTimeOffset.UtcNow;
            var isAdminRequest = IsAdminRequest(request, options.Token);
            string userId;
            string? sourceDeviceId;
            if (isAdminRequest)
            {
                // A missing UserId becomes an empty string, so the required-field check below
                // returns 400 instead of Trim being called on null.
                userId = (payload.UserId ?? string.Empty).Trim();
                // A blank device id becomes null, which later skips the device subscription step.
                sourceDeviceId = string.IsNullOrWhiteSpace(payload.SourceDeviceId)
                    ? null
                    : payload.SourceDeviceId.Trim();
            }
            else
            {
                var token = ReadBearerToken(request);
                if (string.IsNullOrWhiteSpace(token))
                {
                    return Results.Unauthorized();
                }

                var session = await TryValidatePersonalAccessAccountSessionAsync(metadataDbPath, token, nowUtc);
                if (session is null)
                {
                    return Results.Unauthorized();
                }

                if (session.DeviceRevoked)
                {
                    return DeviceRevokedResult(session.DeviceId);
                }

                userId = session.UserId;
                sourceDeviceId = session.DeviceId;
                // A blank payload UserId is accepted and means the session's own user. Any other
                // value must match the session user exactly under ordinal comparison, or the
                // request gets 403.
                var requestedUserId = (payload.UserId ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(requestedUserId) && !string.Equals(requestedUserId, session.UserId, StringComparison.Ordinal))
                {
                    return ProblemWithReasonCode(StatusCodes.Status403Forbidden, "folder_access_denied", "Bearer token can only create folders for its own user.");
                }
            }

            var displayName = (payload.DisplayName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(displayName))
            {
                return Results.BadRequest("userId and displayName are required");
            }

            if (!FolderDisplayNameLimits.IsValid(displayName))
            {
                return ProblemWithReasonCode(
                    StatusCodes.Status400BadRequest,
                    "invalid_name",
                    "displayName must be 100 characters or fewer and cannot contain path separators.");
            }

            // Everything from the session recheck to the subscription write runs while locker is
            // held, so it does not interleave with other code that takes the same lock. The
            // finally block releases the lock on every return and on exceptions.
            await locker.WaitAsync();
            try
            {
                if (!isAdminRequest)
                {
                    // The session is validated again under the lock with a fresh time, because it
                    // may have expired or its device may have been revoked while this request
                    // waited. It must also still belong to the user captured earlier.
                    var stillValidSession = await TryValidatePersonalAccessAccountSessionAsync(
                        metadataDbPath,
                        ReadBearerToken(request),
                        DateTimeOffset.UtcNow);
                    if (stillValidSession is null || !string.Equals(stillValidSession.UserId, userId, StringComparison.Ordinal))
                    {
                        return Results.Unauthorized();
                    }

                    if (stillValidSession.DeviceRevoked)
                    {
                        return DeviceRevokedResult(stillValidSession.DeviceId);
                    }
                }

                // The user must exist before any folder write. A missing user yields 404 with the
                // user id echoed back.
                var user = await GetUserAsync(metadataDbPath, userId);
                if (user is null)
                {
                    return Results.NotFound(new
                    {
                        error = "user_not_found",
                        userId
                    });
                }

                // A folder id supplied by the caller is kept after trimming. Otherwise a new GUID
                // in N format is used: 32 hex digits with no hyphens.
                var folderId = string.IsNullOrWhiteSpace(payload.FolderId)
                    ? Guid.NewGuid().ToString("N")
                    : payload.FolderId.Trim();
                // Admins go through the upsert helper, and bearer callers go through the
                // owned-create helper. A null result from the owned-create helper is treated below
                // as an id clash and answered with 409.
                var folder = isAdminRequest
                    ? await UpsertFolderRecordAsync(metadataDbPath, folderId, userId, displayName, sourceDeviceId, nowUtc)
                    : await TryCreateOwnedFolderRecordAsync(metadataDbPath, folderId, userId, displayName, sourceDeviceId, nowUtc);
                if (!isAdminRequest && folder is null)
                {
                    return Results.Conflict(new
                    {
                        error = "folder_id_already_exists",
                        message = "A bearer-authenticated folder create cannot change an existing folder's owner."
                    });
                }

                // Owner membership is written after the folder record. Role and member kind are
                // both owner, status is active, and there is no expiry, inviter or assigner.
                await UpsertFolderMemberRecordAsync(
                    metadataDbPath,
                    folderId: folderId,
                    userId: userId,
                    role: "owner",
                    invitedByUserId: null,
                    updatedAtUtc: nowUtc,
                    memberKind: "owner",
                    membershipStatus: "active",
                    autoAccept: false,
                    expiresAtUtc: null,
                    isAgentSubscriberLicense: false,
                    assignedBy: null);

                // For bearer callers this is the session's device; for admins it is the payload's
                // device, if one was given.
                if (!string.IsNullOrWhiteSpace(sourceDeviceId))
                {
                    await SetDeviceFolderSubscriptionAsync(
                        metadataDbPath,
                        folderId: folderId,
                        deviceId: sourceDeviceId,
                        subscribed: true,
                        updatedAtUtc: nowUtc);
                }

                // Returns the folder record produced by the upsert or create helper.
                return Results.Ok(folder);
            }
            finally
            {
                locker.Release();
            }
        }

        /// <summary>
        /// Lists folders. Admins may pass any userId, trimmed, or pass none at all. Bearer callers
        /// are limited to their own user, and an omitted userId defaults to the session user.
        /// </summary>
        internal async Task<IResult> HandleListFolders(HttpRequest request, string? userId)
        {
            if (IsAdminRequest(request, options.Token))
            {
                var adminFolders = await ListFoldersAsync(metadataDbPath, userId?.Trim());
                return Results.Ok(adminFolders);
            }

            var token = ReadBearerToken(request);
            if (string.IsNullOrWhiteSpace(token))
            {
                return Results.Unauthorized();
            }

            var session = await TryValidatePersonalAccessAccountSessionAsync(metadataDbPath, token, DateTimeOffset.UtcNow);
            if (session is null)
            {
                return Results.Unauthorized();
            }
            if (session.DeviceRevoked)
            {
                return DeviceRevokedResult(session.DeviceId);
            }

            // For example, a session for user u1 that requests userId u2 gets 403 with
            // folder_access_denied, and the requested id is placed in the problem extensions.
            var requestedUserId = userId?.Trim();
            if (!string.IsNullOrWhiteSpace(requestedUserId) &&
                !string.Equals(requestedUserId, session.UserId, StringComparison.Ordinal))
            {
                return Results.Problem(
                    detail: "Bearer token can only list folders for its own user.",
                    statusCode: StatusCodes.Status403Forbidden,
                    title: "Folder access denied",
                    extensions: new Dictionary<string, object?>
                    {
                        ["reasonCode"] = "folder_access_denied",
                        ["userId"] = requestedUserId
                    });
            }

            var folders = await ListFoldersAsync(metadataDbPath, session.UserId);
            return Results.Ok(folders);
        }

        /// <summary>
        /// Returns the devices attached to a folder together with presence flags. Only a bearer
        /// caller with access to that folder is served; no admin path exists here.
        /// </summary>
        internal async Task<IResult> HandleGetFolderDevices(HttpRequest request, string folderId)
        {
            var token = ReadBearerToken(request);
            if (string.IsNullOrWhiteSpace(token))
            {
                return Results.Unauthorized();
            }

            var session = await TryValidatePersonalAccessAccountSessionAsync(metadataDbPath, token, DateTimeOffset.UtcNow);
            if (session is null)
            {
                return Results.Unauthorized();
            }

            if (session.DeviceRevoked)
            {
                return DeviceRevokedResult(session.DeviceId);
            }

            var normalizedFolderId = (folderId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedFolderId))
            {
                return Results.BadRequest("folderId is required");
            }

            // The folder-grant helper decides access for the session user. A false result means
            // 403 with the folder id echoed back.
            var grantedFolder = await TryGetOwnedFolderForUserAsync(metadataDbPath, session.UserId, normalizedFolderId, ignoreMuted: false);
            if (!grantedFolder)
            {
                return Results.Problem(
                    detail: "Bearer token does not grant access to the requested folder.",
                    statusCode: StatusCodes.Status403Forbidden,
                    title: "Folder access denied",
                    extensions: new Dictionary<string, object?>
                    {
                        ["reasonCode"] = "folder_access_denied",
                        ["folderId"] = normalizedFolderId
                    });
            }

            // Touch the viewer's own last_seen_utc so that its presence stays online.
            var nowUtc = DateTimeOffset.UtcNow;
            // The touch runs before the device list is read, so the viewer's own device carries
            // the fresh timestamp in this response. A failure is logged and reported to telemetry
            // but does not fail the request.
            try
            {
                await using var touchConn = VellaTor.Core.Data.ServerDb.Create(metadataDbPath);
                await touchConn.OpenAsync();
                var touchCmd = touchConn.CreateCommand();
                touchCmd.CommandText = "UPDATE devices SET last_seen_utc = @now WHERE id = @id;";
                // The timestamp is written in the round-trip O format, ISO 8601 with a UTC offset.
                touchCmd.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
                touchCmd.AddParam("@id", session.DeviceId);
                await touchCmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                app.Logger.LogWarning(ex, "folder-devices presence touch failed for device {DeviceId}", session.DeviceId);
                VellaTor.Core.Diagnostics.Telemetry.CaptureError("folder-devices presence touch failed for device " + session.DeviceId, ex);
            }

            var devices = await GetFolderDevicesAsync(metadataDbPath, normalizedFolderId);
            // E2E confirmation only counts non-revoked devices.
            var live = devices.Where(d => !d.IsRevoked).ToList();
            // With no live devices the result is false, because the count check runs first and All
            // on an empty list would return true. For example, two live devices where one lacks
            // E2E support gives false; revoked devices are ignored either way.
            var allSupport = live.Count > 0 && live.All(d => d.E2eSupported);
            // All devices are returned, revoked ones included. Revoked devices are always reported
            // offline for both sync and browse presence, and browse presence is false when no
            // browse timestamp exists. Both flags are judged against the same nowUtc that was
            // written for the viewer.
            var devicesWire = devices.Select(d => new
            {
                deviceId = d.DeviceId,
                deviceName = d.DeviceName,
                platform = d.Platform,
                last_seen_utc = d.LastSeenAtUtc,
                is_revoked = d.IsRevoked,
                is_online = !d.IsRevoked && DevicePresencePolicy.IsOnline(d.LastSeenAtUtc, nowUtc),
                is_browse_online = !d.IsRevoked && d.LastBrowseSeenAtUtc is { } browseSeen && DevicePresencePolicy.IsOnline(browseSeen, nowUtc),
                E2eSupported = d.E2eSupported,
                is_server_agent = d.IsServerAgent
            });
            return Results.Ok(new { allDevicesSupportE2e = allSupport, devices = devicesWire });
        }

        /// <summary>
        /// Reports a folder's E2E flag, whether all its devices support E2E, and which machines are
        /// ready for off-LAN transport.
        /// </summary>
        internal async Task<IResult> HandleGetFolderE2E(HttpRequest request, string folderId)
        {
            var normalizedId = (folderId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedId))
            {
                return Results.BadRequest("folderId is required");
            }

            // Any member of the folder may read this; revoked devices are refused
            // and admin requests are allowed.
            var bearer = ReadBearerToken(request);
            // When a bearer token is present, it alone decides access: an invalid or revoked token
            // is refused even if the request would also pass the admin check. Only requests
            // without a bearer fall back to the admin check.
            if (!string.IsNullOrWhiteSpace(bearer))
            {
                var sess = await TryValidatePersonalAccessAccountSessionAsync(metadataDbPath, bearer, DateTimeOffset.UtcNow);
                if (sess is null)
                {
                    return Results.Unauthorized();
                }
                if (sess.DeviceRevoked)
                {
                    return DeviceRevokedResult(sess.DeviceId);
                }
                var granted = await TryGetOwnedFolderForUserAsync(metadataDbPath, sess.UserId, normalizedId, ignoreMuted: false);
                if (!granted)
                {
                    return Results.Problem(
                        detail: "Bearer token does not grant access to the requested folder.",
                        statusCode: StatusCodes.Status403Forbidden,
                        title: "Folder access denied",
                        extensions: new Dictionary<string, object?>
                        {
                            ["reasonCode"] = "folder_access_denied",
                            ["folderId"] = normalizedId
                        });
                }
            }
            else if (!IsAdminRequest(request, options.Token))
            {
                return Results.Unauthorized();
            }

            // The folder lookup comes after authorisation, so bearer callers without a grant are
            // refused before the folder is looked up.
            var folder = await GetFolderAsync(metadataDbPath, normalizedId);
            if (folder is null)
            {
                return Results.NotFound(new { error = "folder_not_found", folderId = normalizedId });
            }

            var allSupport = await AllFolderDevicesSupportE2eAsync(metadataDbPath, normalizedId);
            var machinesReadyForOffLanTransport = await GetMachinesReadyForOffLanTransportAsync(metadataDbPath, normalizedId);

            return Results.Ok(new
            {
                folder_id = normalizedId,
                e2e_enabled = folder.E2eEnabled,
                all_devices_support_e2e = allSupport,
                machines_ready_for_off_lan_transport = machinesReadyForOffLanTransport,
            });
        }

        /// <summary>
        /// Reports whether the session's device has a first-downloaded record for the folder.
        /// </summary>
        internal async Task<IResult> HandleGetFolderFileStatus(HttpRequest request, string folderId)
        {
            var normalizedFolderId = (folderId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedFolderId))
            {
                return Results.BadRequest("folderId is required");
            }

            var token = ReadBearerToken(request);
            if (string.IsNullOrWhiteSpace(token))
            {
                return Results.Unauthorized();
            }

            var session = await TryValidatePersonalAccessAccountSessionAsync(metadataDbPath, token, DateTimeOffset.UtcNow);
            if (session is null)
            {
                return Results.Unauthorized();
            }

            if (session.DeviceRevoked)
            {
                return DeviceRevokedResult(session.DeviceId);
            }

            var grantedFolder = await TryGetOwnedFolderForUserAsync(metadataDbPath, session.UserId, normalizedFolderId, ignoreMuted: false);
            if (!grantedFolder)
            {
                return Results.Problem(
                    detail: "Bearer token does not grant access to the requested folder.",
                    statusCode: StatusCodes.Status403Forbidden,
                    title: "Folder access denied",
                    extensions: new Dictionary<string, object?>
                    {
                        ["reasonCode"] = "folder_access_denied",
                        ["folderId"] = normalizedFolderId
                    });
            }

            // The helper's value is returned as firstSeenAt. Any value above zero sets seen to
            // true; zero or less leaves it false.
            var seenCount = await GetFirstDownloadedTimestampAsync(metadataDbPath, normalizedFolderId, session.DeviceId);
            return Results.Ok(new
            {
                folderId = normalizedFolderId,
                seen = seenCount > 0,
                firstSeenAt = seenCount
            });
        }

        /// <summary>
        /// Turns E2E mode on or off for a folder. Bearer callers must hold the owner role, and
        /// requests without a bearer must pass the admin check.
        /// </summary>
        internal async Task<IResult> HandleSetFolderE2E(HttpRequest request, string folderId, FolderE2eRequest? payload)
        {
            var normalizedId = (folderId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedId))
            {
                return Results.BadRequest("folderId is required");
            }

            var bearer = ReadBearerToken(request);
            if (!string.IsNullOrWhiteSpace(bearer))
            {
                var sess = await TryValidatePersonalAccessAccountSessionAsync(metadataDbPath, bearer, DateTimeOffset.UtcNow);
                if (sess is null)
                {
                    return Results.Unauthorized();
                }
                if (sess.DeviceRevoked)
                {
                    return DeviceRevokedResult(sess.DeviceId);
                }
                // The role comparison is exact and ordinal, so any role other than owner gets 403
                // with folder_owner_required. A null role from no membership also gets 403.
                var role = await GetFolderRoleAsync(metadataDbPath, sess.UserId, normalizedId);
                if (!string.Equals(role, "owner", StringComparison.Ordinal))
                {
                    return Results.Problem(
                        detail: "Only the folder owner can change E2E mode.",
                        statusCode: StatusCodes.Status403Forbidden,
                        title: "Folder access denied",
                        extensions: new Dictionary<string, object?>
                        {
                            ["reasonCode"] = "folder_owner_required",
                            ["folderId"] = normalizedId
                        });
                }
            }
            else if (!IsAdminRequest(request, options.Token))
            {
                return Results.Unauthorized();
            }

            var folder = await GetFolderAsync(metadataDbPath, normalizedId);
            if (folder is null)
            {
                return Results.NotFound(new { error = "folder_not_found", folderId = normalizedId });
            }

            // A missing payload or a missing Enabled value both mean enable.
            var enable = payload?.Enabled ?? true;
            var allSupport = await AllFolderDevicesSupportE2eAsync(metadataDbPath, normalizedId);
            // Only enabling depends on device support; disabling goes ahead whatever the support
            // helper reports. For example, enable true with the helper returning false gives 409
            // e2e_devices_not_ready, while enable false in the same state is written.
            if (enable && !allSupport)
            {
                return Results.Problem(
                    detail: "Cannot enable E2E: not every live device on this folder supports it. All devices must upgrade first.",
                    statusCode: StatusCodes.Status409Conflict,
                    title: "E2E not yet safe",
                    extensions: new Dictionary<string, object?>
                    {
                        ["reasonCode"] = "e2e_devices_not_ready",
                        ["folderId"] = normalizedId,
                        ["allDevicesSupportE2e"] = allSupport
                    });
            }

            // The change is logged as a lifecycle event after it is stored, and the response
            // echoes the applied value.
            await SetFolderE2eEnabledAsync(metadataDbPath, normalizedId, enable);
            Log.Information("Lifecycle: {Event} {FolderId} {Status}", "folder_e2e", normalizedId, enable ? "enabled" : "disabled");

            return Results.Ok(new
            {
                folder_id = normalizedId,
                e2e_enabled = enable,
                all_devices_support_e2e = allSupport,
            });
        }

        /// <summary>
        /// Records an opened, seen or downloaded event for one file in a folder, tied to the
        /// session's device and user.
        /// </summary>
        internal async Task<IResult> HandleReportFileEvent(HttpRequest request, string folderId, ReportFileEventRequest payload)
        {
            var token = ReadBearerToken(request);
            if (string.IsNullOrWhiteSpace(token))
            {
                return Results.Unauthorized();
            }

            var session = await TryValidatePersonalAccessAccountSessionAsync(metadataDbPath, token, DateTimeOffset.UtcNow);
            if (session is null)
            {
                return Results.Unauthorized();
            }

            if (session.DeviceRevoked)
            {
                return DeviceRevokedResult(session.DeviceId);
            }

            // Authentication is checked before the folder id, so an unauthenticated request with a
            // blank folder id gets 401, not 400.
            var fid = (folderId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(fid))
            {
                return Results.BadRequest("folderId is required");
            }

            var relativePath = (payload.RelativePath ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return Results.BadRequest("relativePath is required");
            }

            // Type is trimmed and lower-cased before the check, so Opened is accepted as opened.
            // Anything else, including a blank value, gets 400 naming the value.
            var type = (payload.Type ?? string.Empty).Trim().ToLowerInvariant();
            string[] allowedTypes = { "opened", "seen", "downloaded" };
            if (!allowedTypes.Contains(type, StringComparer.Ordinal))
            {
                return Results.BadRequest($"Invalid type '{type}'. Allowed: opened, seen, downloaded.");
            }

            var grantedFolder = await TryGetOwnedFolderForUserAsync(metadataDbPath, session.UserId, fid, ignoreMuted: false);
            if (!grantedFolder)
            {
                return Results.Problem(
                    detail: "Bearer token does not grant access to the requested folder.",
                    statusCode: StatusCodes.Status403Forbidden,
                    title: "Folder access denied",
                    extensions: new Dictionary<string, object?>
                    {
                        ["reasonCode"] = "folder_access_denied",
                        ["folderId"] = fid
                    });
            }

            // Without a client timestamp the server's current time is used; a supplied timestamp
            // is stored as given.
            var atUtc = payload.AtUtc ?? DateTimeOffset.UtcNow;
            await UpsertFileEventAsync(metadataDbPath, fid, session.DeviceId, session.UserId, relativePath, type, atUtc);

            return Results.Ok(new { status = "recorded", folderId = fid, type, atUtc });
        }

        /// <summary>
        /// Lists a folder's recorded file events merged with file-open telemetry, oldest first.
        /// Bearer callers must be the folder owner; requests without a bearer must pass the admin
        /// check.
        /// </summary>
        internal async Task<IResult> HandleListFileEvents(HttpRequest request, string folderId)
        {
            var token = ReadBearerToken(request);
            var isAdmin = IsAdminRequest(request, options.Token);

            // When a token is present, the bearer branch below decides the outcome, even if the
            // admin check also passed.
            if (string.IsNullOrWhiteSpace(token) && !isAdmin)
            {
                return Results.Unauthorized();
            }

            var fid = (folderId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(fid))
            {
                return Results.BadRequest("folderId is required");
            }

            if (!string.IsNullOrWhiteSpace(token))
            {
                var session = await TryValidatePersonalAccessAccountSessionAsync(metadataDbPath, token, DateTimeOffset.UtcNow);
                if (session is null)
                {
                    return Results.Unauthorized();
                }

                if (session.DeviceRevoked)
                {
                    return DeviceRevokedResult(session.DeviceId);
                }

                // Only the folder owner can view the opened telemetry log.
                var members = await ListFolderMembersAsync(metadataDbPath, fid, null);
                // The caller's membership is found by scanning all members with ==, which compares
                // strings ordinally. A non-member or any non-owner role gets 403.
                var member = members.FirstOrDefault(m => m.UserId == session.UserId);
                if (member is null || !string.Equals(member.Role, "owner", StringComparison.Ordinal))
                {
                    return Results.Problem(
                        detail: "File-open telemetry is visible only to the folder owner.",
                        statusCode: StatusCodes.Status403Forbidden,
                        title: "Owner access required",
                        extensions: new Dictionary<string, object?>
                        {
                            ["reasonCode"] = "owner_access_required",
                            ["folderId"] = fid
                        });
                }
            }

            // Existence is checked only after the owner check, so a bearer caller who is not the
            // owner gets 403 before any folder lookup.
            var folderExists = await FolderExistsAsync(metadataDbPath, fid);
            if (!folderExists)
            {
                return Results.NotFound(new { error = "folder_not_found", folderId = fid });
            }

            var persistedRecords = await ListFileEventsAsync(metadataDbPath, fid);
            var telemetryRecords = await ListFileOpenTelemetryAsync(metadataDbPath, fid);
            // Both lists are merged and sorted by parsed AtUtc, and timestamps that fail to parse
            // sort as DateTimeOffset.MinValue, so they come first. OrderBy is stable, so when
            // times are equal, persisted events stay ahead of telemetry records.
            var records = persistedRecords
                .Concat(telemetryRecords)
                .OrderBy(item => DateTimeOffset.TryParse(item.AtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var result) ? result : DateTimeOffset.MinValue)
                .ToList();

            // The projection keeps AtUtc as the stored string, not the parsed value used for
            // sorting.
            var items = records.Select(e => new
            {
                deviceId = e.DeviceId,
                deviceName = e.DeviceName,
                userId = e.UserId,
                relativePath = e.RelativePath,
                type = e.Type,
                atUtc = e.AtUtc
            });

            return Results.Ok(new { folderId = fid, items = items });
        }
    }
}
