/*
 * Relays requests between devices through the server: one device asks another to list a path,
 * fetch a file or make a directory, and a device can queue "add-folder" commands for another
 * device on the same account. Pending work lives in the in-memory browseRequests and agentCommands
 * maps. The requester creates an entry. The target's agent polls, and each poll moves matching
 * entries from "pending" to "dispatched" under a lock on the entry. The agent then submits a
 * browse answer, and the requester reads the result or downloads the staged file. Every HTTP
 * handler starts by authenticating a bearer session and checking device identity against it. Two
 * helpers report stored and committed byte totals read through metadataDbPath.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using VellaTor.Core.Data;
using VellaTor.Core.Quota;
using VellaTor.Core.Storage;
using VellaTor.Server;

internal partial class Program
{
    private sealed partial class RelayEndpoints
    {
        // --- Remote browse: requester side ---
        internal async Task<IResult> CreateBrowseRequestAsync(HttpRequest request, string deviceId, BrowseCreateRequest payload)
        {
            // Authentication comes first, and every later check compares against session.UserId
            // and session.DeviceId from this result.
            var (session, authError) = await AuthenticateBearerAsync(request, metadataDbPath);
            if (authError is not null) return authError;

            var user = await GetUserAsync(metadataDbPath, session.UserId);
            if (user is null) return Results.NotFound(new { error = "user_not_found" });

            // The plan gate applies only when IsPlanEnforced says so for this user. When it does
            // and the plan's limits lack RemoteBrowse, the response is 403, with reasonCode and
            // recommendedPlan extensions a client can act on.
            if (IsPlanEnforced(user) && !PlanEntitlements.Limits(user.Plan).RemoteBrowse)
            {
                return Results.Problem(
                    detail: "Upgrade to Pro to browse files on another device.",
                    statusCode: 403,
                    title: "Remote Browse requires Pro",
                    extensions: new Dictionary<string, object?> { ["reasonCode"] = "remote_browse_requires_pro", ["recommendedPlan"] = "pro" });
            }

            // X-Device-Id is optional. When present and non-blank it must equal the session's
            // device exactly (ordinal, after trimming), so a header cannot claim to be another
            // device.
            var headerDeviceId = request.Headers["X-Device-Id"].FirstOrDefault()?.Trim();
            if (!string.IsNullOrWhiteSpace(headerDeviceId) && !headerDeviceId.Equals(session.DeviceId, StringComparison.Ordinal))
            {
                return Results.Problem(
                    detail: "X-Device-Id must match the authenticated bearer session.",
                    statusCode: 403,
                    title: "Device session mismatch",
                    extensions: new Dictionary<string, object?> { ["reasonCode"] = "device_session_mismatch", ["deviceId"] = headerDeviceId });
            }

            // Null inputs become empty strings before trimming, so every later check works on
            // non-null values. Kind is also lower-cased, so "LIST" is accepted as "list".
            var targetDeviceId = (deviceId ?? string.Empty).Trim();
            var folderId = (payload.FolderId ?? string.Empty).Trim();
            var browsePath = (payload.Path ?? string.Empty).Trim();
            var kind = (payload.Kind ?? string.Empty).Trim().ToLowerInvariant();
            var newName = (payload.NewName ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(targetDeviceId))
                return Results.BadRequest("deviceId is required");

            // Only five kinds pass this check, and "rename" and "delete" are then refused just
            // below with 409. In practice only list, fetch and mkdir reach the queue.
            if (kind is not ("list" or "fetch" or "mkdir" or "rename" or "delete"))
                return Results.BadRequest("kind must be 'list', 'fetch', 'mkdir', 'rename', or 'delete'");

            if (kind is "rename" or "delete")
            {
                app.Logger.LogWarning("Blocked destructive remote browse request kind={Kind} user={UserId} device={DeviceId}", kind, session.UserId, session.DeviceId);
                return Results.Problem(
                    detail: "Remote rename and delete are disabled until the operation is reversible and recoverable.",
                    statusCode: 409,
                    title: "Remote folder mutation disabled",
                    extensions: new Dictionary<string, object?> { ["reasonCode"] = "remote_browse_mutation_disabled", ["kind"] = kind });
            }

            // The "is" pattern binds tighter than "&&". A path is therefore required for every
            // kind except "list", and an empty path with "list" is allowed through.
            if (kind is "fetch" or "mkdir" or "rename" or "delete" && string.IsNullOrWhiteSpace(browsePath))
                return Results.BadRequest("path is required for " + kind + " requests");

            if (kind == "rename" && string.IsNullOrWhiteSpace(newName))
                return Results.BadRequest("newName is required for rename requests");

            // Limits are counted in characters after trimming: more than 2048 for the path or more
            // than 512 for the new name is rejected.
            if (browsePath.Length > 2048 || newName.Length > 512)
                return Results.BadRequest("path is too long");

            // A device cannot target itself. Identity is the exact ordinal id from the session.
            if (targetDeviceId.Equals(session.DeviceId, StringComparison.Ordinal))
                return Results.BadRequest("Cannot browse the requesting device itself");

            string? targetUserId = null;
            var targetRevoked = false;
            // Looks up the target device's owner and revocation state in one query. No row leaves
            // targetUserId null (404 below), and any non-null revoked_at_utc counts as revoked,
            // whatever its value.
            await using (var connection = ServerDb.Create(metadataDbPath))
            {
                await connection.OpenAsync();
                var cmd = connection.CreateCommand();
                cmd.CommandText = "SELECT user_id, revoked_at_utc FROM devices WHERE id = @id LIMIT 1;";
                cmd.AddParam("@id", targetDeviceId);
                await using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    targetUserId = reader.GetString(0);
                    targetRevoked = !reader.IsDBNull(1);
                }
            }

            if (targetUserId is null)
                return Results.NotFound(new { error = "target_device_not_found", deviceId = targetDeviceId });

            if (targetRevoked)
            {
                return Results.Problem(
                    detail: "The target device has been revoked and cannot be browsed.",
                    statusCode: 403,
                    title: "Target device revoked",
                    extensions: new Dictionary<string, object?> { ["reasonCode"] = "target_device_revoked" });
            }

            // With a folder id, both the requesting user and the target device's owner must pass
            // UserHasFolderAccessAsync for that folder, which allows browsing a device on another
            // account that shares the folder. Without a folder id, the target must belong to the
            // requester's own account.
            if (!string.IsNullOrWhiteSpace(folderId))
            {
                if (!await UserHasFolderAccessAsync(metadataDbPath, session.UserId, folderId, false))
                {
                    return Results.Problem(
                        detail: "Bearer token does not grant access to the requested folder.",
                        statusCode: 403,
                        title: "Folder access denied",
                        extensions: new Dictionary<string, object?> { ["reasonCode"] = "folder_access_denied", ["folderId"] = folderId });
                }

                if (!await UserHasFolderAccessAsync(metadataDbPath, targetUserId, folderId, false))
                {
                    return Results.Problem(
                        detail: "The target device does not share the requested folder.",
                        statusCode: 403,
                        title: "Target not a folder member",
                        extensions: new Dictionary<string, object?> { ["reasonCode"] = "target_not_folder_member" });
                }
            }
            else if (!string.Equals(targetUserId, session.UserId, StringComparison.Ordinal))
            {
                return Results.Problem(
                    detail: "A folder-less browse may only target a device on your own account.",
                    statusCode: 403,
                    title: "Device access denied",
                    extensions: new Dictionary<string, object?> { ["reasonCode"] = "device_access_denied" });
            }

            // The prune runs before the in-flight count, so the count reflects only what remains
            // in browseRequests afterwards.
            await PruneExpiredBrowseRequestsAsync(browseRequests, stagedBlobStorage, durableUploadReservationStore, app.Logger);

            // Counts this requester device's entries whose Status is anything other than "done",
            // across all targets. With 8 such entries, a ninth request gets 429 until one is
            // answered or pruned.
            var inFlight = browseRequests.Values.Count(r =>
                r.RequesterDeviceId.Equals(session.DeviceId, StringComparison.Ordinal) && r.Status != "done");
            if (inFlight >= 8)
            {
                return Results.Problem(
                    detail: "Wait for in-flight browse requests to finish before issuing new ones.",
                    statusCode: 429,
                    title: "Too many browse requests",
                    extensions: new Dictionary<string, object?> { ["reasonCode"] = "browse_rate_limited" });
            }

            // Lifetime depends on kind: "fetch" uses browseFetchRequestTtl, and every other kind
            // gets 60 seconds from now. The poll, read and download handlers all compare against
            // this ExpiresAtUtc.
            var now = DateTimeOffset.UtcNow;
            var browseRequest = new BrowseRelayRequest
            {
                Id = Guid.NewGuid().ToString("N"),
                FolderId = folderId,
                TargetDeviceId = targetDeviceId,
                RequesterDeviceId = session.DeviceId,
                Path = browsePath,
                NewName = kind == "rename" ? newName : null,
                ExpiresAtUtc = now.Add(kind == "fetch" ? browseFetchRequestTtl : TimeSpan.FromSeconds(60)),
                Kind = kind,
                Scope = (payload.Scope ?? string.Empty).Trim()
            };
            // The request becomes visible to the target's poll as soon as it is stored here. The
            // returned id is the key the requester later uses for reading or downloading.
            browseRequests[browseRequest.Id] = browseRequest;

            app.Logger.LogInformation("Lifecycle: browse_requested {RequestId} kind={Kind} requester={RequesterDeviceId} target={TargetDeviceId} folderId={FolderId}",
                browseRequest.Id, kind, session.DeviceId, targetDeviceId, folderId);

            return Results.Ok(new { requestId = browseRequest.Id, expiresAtUtc = browseRequest.ExpiresAtUtc });
        }

        // --- Remote browse: agent side ---
        internal async Task<IResult> PollBrowseRequestsAsync(HttpRequest request, string deviceId)
        {
            // Agent side: the bearer session identifies the polling device, and only requests
            // addressed to that device are handed out.
            var (session, authError) = await AuthenticateBearerAsync(request, metadataDbPath);
            if (authError is not null) return authError;

            // An empty route device id falls back to the session's own device. Any other value
            // must match the session exactly, or the poll gets 403.
            var agentDeviceId = (deviceId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(agentDeviceId))
                agentDeviceId = session.DeviceId;

            if (!agentDeviceId.Equals(session.DeviceId, StringComparison.Ordinal))
            {
                return Results.Problem(
                    detail: "The requested device does not match the authenticated bearer session.",
                    statusCode: 403,
                    title: "Device session mismatch",
                    extensions: new Dictionary<string, object?> { ["reasonCode"] = "device_session_mismatch", ["deviceId"] = agentDeviceId });
            }

            await using (var connection = ServerDb.Create(metadataDbPath))
            {
                await connection.OpenAsync();
                var cmd = connection.CreateCommand();
                // Each browse poll stamps both last_seen_utc and last_browse_seen_utc with the
                // same round-trip ("O") UTC timestamp, recording that this device is polling for
                // browse work. The agent-command poll updates only last_seen_utc.
                cmd.CommandText = "UPDATE devices\nSET last_seen_utc = @now,\n    last_browse_seen_utc = @now\nWHERE id = @id;";
                cmd.AddParam("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
                cmd.AddParam("@id", agentDeviceId);
                await cmd.ExecuteNonQueryAsync();
            }

            await PruneExpiredBrowseRequestsAsync(browseRequests, stagedBlobStorage, durableUploadReservationStore, app.Logger);

            var pending = new List<object>();
            foreach (var browseRequest in browseRequests.Values)
            {
                if (!browseRequest.TargetDeviceId.Equals(agentDeviceId, StringComparison.Ordinal)) continue;

                // Locking each entry makes the pending-to-dispatched change a check-and-set. If
                // two polls from the same device run at once, each pending request is returned by
                // only one of them. Entries already dispatched or done are skipped.
                lock (browseRequest)
                {
                    if (browseRequest.Status != "pending") continue;
                    browseRequest.Status = "dispatched";
                }

                // The fields the agent needs to perform the request are copied into the response.
                // Status is not included, because each item here has just become "dispatched".
                pending.Add(new
                {
                    requestId = browseRequest.Id,
                    folderId = browseRequest.FolderId,
                    requesterDeviceId = browseRequest.RequesterDeviceId,
                    path = browseRequest.Path,
                    kind = browseRequest.Kind,
                    newName = browseRequest.NewName,
                    expiresAtUtc = browseRequest.ExpiresAtUtc
                });
            }

            return Results.Json(new { requests = pending });
        }

        internal async Task<IResult> SubmitBrowseResultAsync(HttpRequest request, string requestId, BrowseResultRequest payload)
        {
            var (session, authError) = await AuthenticateBearerAsync(request, metadataDbPath);
            if (authError is not null) return authError;

            // The submitted id is trimmed before lookup. An unknown id, or one already removed
            // from browseRequests, gets 404.
            if (!browseRequests.TryGetValue((requestId ?? string.Empty).Trim(), out var browseRequest))
                return Results.NotFound(new { error = "browse_request_not_found", requestId });

            // Only the device the request was addressed to may answer it, checked against the
            // bearer session's device id.
            if (!browseRequest.TargetDeviceId.Equals(session.DeviceId, StringComparison.Ordinal))
            {
                return Results.Problem(
                    detail: "Only the target device may answer a browse request.",
                    statusCode: 403,
                    title: "Device mismatch",
                    extensions: new Dictionary<string, object?> { ["reasonCode"] = "device_mismatch" });
            }

            var entries = payload.Entries;
            // Listings are capped at 2000 entries, keeping the first ones in order. For example,
            // an answer with 2500 entries stores entries 1 to 2000 and silently drops the rest.
            if (entries is not null && entries.Count > 2000)
                entries = entries.Take(2000).ToList();

            lock (browseRequest)
            {
                // The "done" check and the writes sit under the same lock, so a request is
                // answered at most once. A second submission gets 409 and cannot overwrite the
                // first answer.
                if (browseRequest.Status == "done")
                    return Results.Conflict(new { error = "browse_request_already_answered", requestId });

                browseRequest.Ok = payload.Ok;
                browseRequest.Error = string.IsNullOrWhiteSpace(payload.Error) ? null : payload.Error.Trim();
                // Entries are kept only for a successful answer: an Ok answer with no entries
                // stores an empty list, and a failed answer stores null. A blank error string is
                // stored as null.
                browseRequest.Entries = payload.Ok ? entries ?? new List<BrowseEntry>() : null;
                browseRequest.Status = "done";
            }

            return Results.Ok(new { requestId = browseRequest.Id, status = browseRequest.Status });
        }

        // --- Quota usage ---
        internal long GetTotalStoredBytes()
        {
            return GetStoredBytes(metadataDbPath);
        }

        internal Task<DurableUploadCommittedUsage> GetCommittedUsageAsync(DbConnection connection, DbTransaction transaction, CancellationToken cancellationToken)
        {
            // Builds the committed-usage pair from two metadata-database totals: stored bytes via
            // GetStoredBytes and committed upload bytes via GetCommittedUploadBytes. It returns an
            // already completed task.
            return Task.FromResult(new DurableUploadCommittedUsage(GetStoredBytes(metadataDbPath), GetCommittedUploadBytes(metadataDbPath)));
        }

        // --- Remote browse: results for the requester ---
        internal async Task<IResult> GetBrowseRequestAsync(HttpRequest request, string requestId)
        {
            var (session, authError) = await AuthenticateBearerAsync(request, metadataDbPath);
            if (authError is not null) return authError;

            await PruneExpiredBrowseRequestsAsync(browseRequests, stagedBlobStorage, durableUploadReservationStore, app.Logger);

            if (!browseRequests.TryGetValue((requestId ?? string.Empty).Trim(), out var browseRequest))
                return Results.NotFound(new { error = "browse_request_not_found", requestId });

            // Reading is limited to the device that created the request, so the target device or
            // any other session of the same user gets 403.
            if (!browseRequest.RequesterDeviceId.Equals(session.DeviceId, StringComparison.Ordinal))
            {
                return Results.Problem(
                    detail: "Only the requesting device may read a browse request.",
                    statusCode: 403,
                    title: "Device mismatch",
                    extensions: new Dictionary<string, object?> { ["reasonCode"] = "device_mismatch" });
            }

            lock (browseRequest)
            {
                // The expiry check runs under the lock and is independent of the earlier prune. An
                // entry at or past ExpiresAtUtc is reported as not found even if it is still in
                // the map.
                if (browseRequest.ExpiresAtUtc <= DateTimeOffset.UtcNow)
                    return Results.NotFound(new { error = "browse_request_not_found", requestId });

                // The requester polls this until status is "done". For a fetch, the file fields
                // tell it what the download endpoint will serve.
                return Results.Json(new
                {
                    requestId = browseRequest.Id,
                    status = browseRequest.Status,
                    ok = browseRequest.Ok,
                    error = browseRequest.Error,
                    entries = browseRequest.Entries,
                    fileName = browseRequest.FileName,
                    fileSizeBytes = browseRequest.FileSizeBytes,
                    fileSha256 = browseRequest.FileSha256
                });
            }
        }

        internal async Task<IResult> DownloadBrowseFileAsync(HttpRequest request, string requestId)
        {
            var (session, authError) = await AuthenticateBearerAsync(request, metadataDbPath);
            if (authError is not null) return authError;

            // This handler does no pruning of its own. It treats an entry at or past its expiry
            // exactly like a missing one.
            if (!browseRequests.TryGetValue((requestId ?? string.Empty).Trim(), out var browseRequest) || browseRequest.ExpiresAtUtc <= DateTimeOffset.UtcNow)
                return Results.NotFound(new { error = "browse_request_not_found", requestId });

            if (!browseRequest.RequesterDeviceId.Equals(session.DeviceId, StringComparison.Ordinal))
            {
                return Results.Problem(
                    detail: "Only the requesting device may read a browse request.",
                    statusCode: 403,
                    title: "Device mismatch",
                    extensions: new Dictionary<string, object?> { ["reasonCode"] = "device_mismatch" });
            }

            // A download needs both a finished answer and a staged blob. Before that, or when the
            // agent reported no file, the response is 409 and includes the current status so the
            // client can keep waiting.
            if (browseRequest.Status != "done" || !browseRequest.HasBlob)
                return Results.Conflict(new { error = "browse_file_not_ready", requestId, status = browseRequest.Status });

            // The staged blob's name comes from the request id, so each fetch request maps to
            // exactly one blob.
            var browseBlobName = "browse_" + browseRequest.Id;
            // The presigned URL is set to expire one second before the request does. For example,
            // a request expiring 60 seconds after creation gets a URL valid until second 59.
            var urlExpiresAt = browseRequest.ExpiresAtUtc - TimeSpan.FromSeconds(1);
            var presignedUrl = await stagedBlobStorage.GetPresignedDownloadUrlUntilAsync(browseBlobName, urlExpiresAt, browseRequest.FileName, CancellationToken.None);
            // When storage can presign, the client is redirected and downloads straight from
            // storage. The counter is incremented on this path and on the streaming path below, so
            // it counts each served download once.
            if (presignedUrl is not null)
            {
                Interlocked.Increment(ref downloadsCounter);
                return Results.Redirect(presignedUrl.GetComponents(UriComponents.AbsoluteUri, UriFormat.UriEscaped));
            }

            // If storage cannot presign, the blob is streamed through this server. A null stream
            // means the blob is gone, and the response is 404 "blob_missing" instead of an empty
            // file.
            var stream = await stagedBlobStorage.OpenReadAsync(browseBlobName, CancellationToken.None);
            if (stream is null)
                return Results.NotFound(new { error = "blob_missing", requestId });

            Interlocked.Increment(ref downloadsCounter);
            // "download.bin" is used when the agent supplied no file name.
            return Results.File(stream, "application/octet-stream", browseRequest.FileName ?? "download.bin");
        }

        // --- Agent commands ---
        internal async Task<IResult> CreateAgentCommandAsync(HttpRequest request, string deviceId, AgentCommandCreateRequest payload)
        {
            var (session, authError) = await AuthenticateBearerAsync(request, metadataDbPath);
            if (authError is not null) return authError;

            var targetDeviceId = (deviceId ?? string.Empty).Trim();
            var type = (payload.Type ?? string.Empty).Trim().ToLowerInvariant();

            if (string.IsNullOrWhiteSpace(targetDeviceId))
                return Results.BadRequest("deviceId is required");

            // The type is trimmed and lower-cased before comparison, so only "add-folder" in any
            // letter case is accepted.
            if (type != "add-folder")
                return Results.BadRequest("Unsupported command type (only 'add-folder' is supported)");

            if (targetDeviceId.Equals(session.DeviceId, StringComparison.Ordinal))
                return Results.BadRequest("Cannot send a command to the requesting device itself");

            // The payload is kept as the raw JSON text of the element. A missing payload becomes
            // "{}", and text over 8192 characters is rejected.
            var payloadJson = payload.Payload?.GetRawText() ?? "{}";
            if (payloadJson.Length > 8192)
                return Results.BadRequest("payload is too large");

            string? targetUserId = null;
            var targetRevoked = false;
            await using (var connection = ServerDb.Create(metadataDbPath))
            {
                await connection.OpenAsync();
                var cmd = connection.CreateCommand();
                cmd.CommandText = "SELECT user_id, revoked_at_utc FROM devices WHERE id = @id LIMIT 1;";
                cmd.AddParam("@id", targetDeviceId);
                await using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    targetUserId = reader.GetString(0);
                    targetRevoked = !reader.IsDBNull(1);
                }
            }

            if (targetUserId is null)
                return Results.NotFound(new { error = "target_device_not_found", deviceId = targetDeviceId });

            // Commands stay within one account: the target must belong to the session's user. This
            // check runs before the revocation check, so a revoked device on another account
            // reports "cross_account_target".
            if (!targetUserId.Equals(session.UserId, StringComparison.Ordinal))
            {
                return Results.Problem(
                    detail: "The target device belongs to a different account.",
                    statusCode: 403,
                    title: "Cross-account target",
                    extensions: new Dictionary<string, object?> { ["reasonCode"] = "cross_account_target" });
            }

            if (targetRevoked)
            {
                return Results.Problem(
                    detail: "The target device has been revoked and cannot receive commands.",
                    statusCode: 403,
                    title: "Target device revoked",
                    extensions: new Dictionary<string, object?> { ["reasonCode"] = "target_device_revoked" });
            }

            PruneExpiredAgentCommands(agentCommands);

            // Unlike browse, this counts only "pending" and "dispatched" commands from this
            // requester, with a limit of 16. The 17th concurrent command gets 429.
            var inFlight = agentCommands.Values.Count(c =>
                c.RequesterDeviceId.Equals(session.DeviceId, StringComparison.Ordinal) && c.Status is "pending" or "dispatched");
            if (inFlight >= 16)
            {
                return Results.Problem(
                    detail: "Wait for in-flight agent commands to finish before issuing new ones.",
                    statusCode: 429,
                    title: "Too many pending commands",
                    extensions: new Dictionary<string, object?> { ["reasonCode"] = "agent_command_rate_limited" });
            }

            // Commands live for 10 minutes and also carry the requester's user id, which the
            // polling agent receives with each command.
            var command = new AgentCommandRequest
            {
                Id = Guid.NewGuid().ToString("N"),
                TargetDeviceId = targetDeviceId,
                RequesterDeviceId = session.DeviceId,
                UserId = session.UserId,
                Type = type,
                PayloadJson = payloadJson,
                ExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(10)
            };
            agentCommands[command.Id] = command;

            app.Logger.LogInformation("Lifecycle: agent_command_queued {CommandId} type={Type} requester={RequesterDeviceId} target={TargetDeviceId}",
                command.Id, type, session.DeviceId, targetDeviceId);

            return Results.Ok(new { commandId = command.Id, status = command.Status, expiresAtUtc = command.ExpiresAtUtc });
        }

        internal async Task<IResult> PollAgentCommandsAsync(HttpRequest request, string deviceId)
        {
            var (session, authError) = await AuthenticateBearerAsync(request, metadataDbPath);
            if (authError is not null) return authError;

            var agentDeviceId = (deviceId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(agentDeviceId))
                agentDeviceId = session.DeviceId;

            if (!agentDeviceId.Equals(session.DeviceId, StringComparison.Ordinal))
            {
                return Results.Problem(
                    detail: "The requested device does not match the authenticated bearer session.",
                    statusCode: 403,
                    title: "Device session mismatch",
                    extensions: new Dictionary<string, object?> { ["reasonCode"] = "device_session_mismatch", ["deviceId"] = agentDeviceId });
            }

            // The command poll refreshes only last_seen_utc, leaving last_browse_seen_utc to the
            // browse poll.
            await using (var connection = ServerDb.Create(metadataDbPath))
            {
                await connection.OpenAsync();
                var cmd = connection.CreateCommand();
                cmd.CommandText = "UPDATE devices SET last_seen_utc = @now WHERE id = @id;";
                cmd.AddParam("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
                cmd.AddParam("@id", agentDeviceId);
                await cmd.ExecuteNonQueryAsync();
            }

            PruneExpiredAgentCommands(agentCommands);

            var pending = new List<object>();
            foreach (var command in agentCommands.Values)
            {
                if (!command.TargetDeviceId.Equals(agentDeviceId, StringComparison.Ordinal)) continue;

                // The same per-entry check-and-set as the browse poll: each pending command is
                // handed to exactly one poll, and it then stays dispatched.
                lock (command)
                {
                    if (command.Status != "pending") continue;
                    command.Status = "dispatched";
                }

                pending.Add(new
                {
                    commandId = command.Id,
                    type = command.Type,
                    payloadJson = command.PayloadJson,
                    userId = command.UserId,
                    expiresAtUtc = command.ExpiresAtUtc
                });
            }

            return Results.Json(new { commands = pending });
        }
    }
}
