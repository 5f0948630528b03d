/*
 * Serves the identity endpoints: token refresh, device revoke and rename, account display name,
 * contact nickname and the caller's device list. Most handlers first resolve a bearer token to a
 * session. They reject a missing session with 401 and a revoked calling device through
 * RevokedDeviceResult. Revoke and rename also check that the target device belongs to the
 * session's user; without a bearer token they fall back to the admin token check. The revoke path
 * runs in a fixed order: ownership check, a snapshot of the account's devices, the revoke,
 * aborting desktop sessions, an optional contact-key notice, a log line and the response. The
 * device list refreshes the caller's heartbeat before it reads the rows.
 */
using System.Text.Json;
using VellaTor.Core.Data;
using VellaTor.Server.ContactClipboard;

internal partial class Program
{
    private sealed partial class ClientCallHandlers
    {
        /// <summary>
        /// Null fields become empty strings before trimming, so a missing value and a blank value
        /// both get the same 400. Only the trimmed values are passed on, and
        /// RefreshAccessTokenAsync produces the whole result.
        /// </summary>
        internal async Task<Microsoft.AspNetCore.Http.IResult> HandleAuthRefreshAsync(AuthRefreshTokenRequest payload)
        {
            var deviceId = (payload.DeviceId ?? String.Empty).Trim();
            var refreshToken = (payload.RefreshToken ?? String.Empty).Trim();
            if (String.IsNullOrWhiteSpace(deviceId) || String.IsNullOrWhiteSpace(refreshToken))
            {
                return Results.BadRequest("deviceId and refreshToken are required");
            }

            // The caps apply after trimming, so surrounding whitespace does not count. For
            // example, a 300-character device id fails here, but a 250-character id with padding
            // passes.
            if (deviceId.Length > 256 || refreshToken.Length > 1024)
            {
                return Results.BadRequest("deviceId or refreshToken is too long");
            }

            return await RefreshAccessTokenAsync(
                metadataDbPath, deviceId, refreshToken);
        }

        /// <summary>
        /// Revokes a device named in the route. A bearer caller may only revoke devices of their
        /// own account, while the admin token may name any device id.
        /// </summary>
        internal async Task<IResult> HandleDeviceRevokeAsync(
            Microsoft.AspNetCore.Http.HttpRequest request,
            string deviceId,
            VellaTor.Core.Auth.DeviceRevokeRequest payload)
        {
            // The route id is checked but not stored trimmed, so every later use calls Trim(); a
            // request for " abc " acts on "abc".
            if (String.IsNullOrWhiteSpace(deviceId))
            {
                return Results.BadRequest("deviceId is required");
            }

            var accessToken = BearerTokenFromRequest(request);
            var selfSignOut = false;
            // The revoking device, named as the actor of a contact-key holder notice (none for the admin token).
            string? actorDeviceId = null;
            // A bearer token must map to a live session whose device is not revoked. The target
            // device's owner must equal the session's user. An unknown target id has no owner, so
            // on this path it gets the 403 below, not the 404 further down.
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
                actorDeviceId = session.DeviceId;
                // It is a self sign-out only when the caller revokes its own device and the
                // trimmed reason is exactly "device_sign_out" under ordinal comparison. A reason
                // of "Device_Sign_Out" does not count.
                selfSignOut = string.Equals(session.DeviceId, deviceId.Trim(), StringComparison.Ordinal)
                    && string.Equals(payload.Reason?.Trim(), "device_sign_out", StringComparison.Ordinal);
                var ownerId = await GetUserIdForDeviceAsync(metadataDbPath, deviceId.Trim());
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
                // On the admin-token path, actorDeviceId stays null and selfSignOut stays false,
                // so RevokeDeviceAsync always sees an ordinary removal.
                return Results.Unauthorized();
            }

            // When this barrier is set, the request waits here after authorization and before the
            // snapshot and revoke. It passes the request's abort token to the wait.
            if (consumeBeforeInsertTestBarrier is not null)
            {
                await consumeBeforeInsertTestBarrier.SignalAndWaitAsync(
                    request.HttpContext.RequestAborted);
            }

            // The account's devices as they stand before the revoke name the removed one in a notice.
            var ownerUserId = await GetUserIdForDeviceAsync(metadataDbPath, deviceId.Trim());
            // The snapshot must be taken before RevokeDeviceAsync, so that the notice can still
            // label the removed device. An id with no owner gives an empty list, and no notice is
            // possible then anyway because ownerUserId is null.
            var devicesBeforeRevoke = ownerUserId is null ? [] : await GetAccountDevicesAsync(metadataDbPath, ownerUserId);
            // The outcome carries Found, Status, KeyScope and the contact-key holder and self
            // sign-out fields that the steps below branch on.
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
            // The not-found check comes after the second barrier, so both barriers are signalled
            // even for an unknown device id.
            if (!outcome.Found)
            {
                return Results.NotFound(new { error = "device_not_found", deviceId = deviceId.Trim() });
            }

            // Cut off any active desktop-control session for the revoked device.
            var desktopSessionsAborted = remoteDesktopBroker!.AbortSessionsFor(deviceId.Trim(), "device_revoked");

            // A revoke that removed a contact-key holder mails the account (ContactKeySecurityNotice):
            // a counted self sign-out only when it had not proven its standing, any other removal always.
            // This store makes no device wait to set up new keys, so they are available from the revoke.
            if (outcome.Status == "revoked" && outcome.WasContactKeyHolder && ownerUserId is not null &&
                !(outcome.CountedAsSelfSignOut && outcome.SelfSignOutProof == ContactClipboardKeysetStore.SelfSignOutProof.Proven))
            {
                // Worked cases: a self sign-out with proof Proven sends nothing. A self sign-out
                // with NotYetReverified sends "signed-out" with the not-yet-reverified flag set to
                // true. A revoke by another device or by the admin token sends "holder-revoked".
                // One noticeAt value fills both timestamps, so they always match.
                var noticeAt = DateTimeOffset.UtcNow;
                // The label callback comes from SendContactKeyNoticeAsync, which also receives the
                // pre-revoke device list. It is applied to the revoked id and, for holder-revoked,
                // to the actor id, or to an empty string when the admin token made the call.
                await SendContactKeyNoticeAsync(ownerUserId, outcome.CountedAsSelfSignOut ? "signed-out" : "holder-revoked",
                    label => outcome.CountedAsSelfSignOut
                        ? ContactKeySecurityNotice.RenderHolderSignedOut(label(deviceId.Trim()), noticeAt, noticeAt,
                            outcome.SelfSignOutProof == ContactClipboardKeysetStore.SelfSignOutProof.NotYetReverified)
                        : ContactKeySecurityNotice.RenderHolderRevoked(label(deviceId.Trim()), label(actorDeviceId ?? string.Empty), noticeAt, noticeAt),
                    devicesBeforeRevoke);
            }

            // Only a "revoked" status reports its KeyScope as applied; any other status reports
            // "none". The log's priorKeyScope is then empty for "revoked" and KeyScope otherwise.
            // For example, a status other than "revoked" with scope S logs keyScope=none and
            // priorKeyScope=S.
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
            // Unlike the log line, the response's priorKeyScope always holds outcome.KeyScope. The
            // reason is null when the payload had none, and revokedAtUtc is read afresh here.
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

        /// <summary>
        /// The route id is trimmed null-safe once and reused. Authorization runs before name
        /// validation, so an unauthorized caller gets 401 even when the name is also invalid.
        /// </summary>
        internal async Task<Microsoft.AspNetCore.Http.IResult> HandleDeviceRenameAsync(Microsoft.AspNetCore.Http.HttpRequest request, string deviceId, VellaTor.Core.Auth.DeviceRenameRequest payload)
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
            // The 50-character limit applies to the trimmed name, and whitespace-only names were
            // already rejected as empty.
            if (name.Length > 50)
            {
                return Results.BadRequest($"name must be {50} characters or fewer");
            }

            // The statement is parameterized. An id that matches no row gives zero affected rows
            // and a 404; on the bearer path such an id was already refused with 403, so this 404
            // is reached through the admin token.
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
            if (affected == 0)
            {
                return Results.NotFound(new { error = "device_not_found", deviceId = id });
            }
            return Results.Json(new { ok = true });
        }

        /// <summary>
        /// Bearer-only, with no admin-token fallback, so the row updated is always the session
        /// user's own. The same trim and 50-character rules as a device name apply.
        /// </summary>
        internal async Task<Microsoft.AspNetCore.Http.IResult> HandleSetAccountNameAsync(Microsoft.AspNetCore.Http.HttpRequest request, SetMyNameRequest payload)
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
            command.CommandText = "UPDATE users SET display_name = @name WHERE id = @id;";
            VellaTor.Core.Data.DbExtensions.AddParam(command, "@name", name);
            VellaTor.Core.Data.DbExtensions.AddParam(command, "@id", callerUserId);
            var affected = await command.ExecuteNonQueryAsync();
            // Zero rows means the session's user id has no users row. The success body echoes the
            // trimmed name that was stored.
            if (affected == 0)
            {
                return Results.NotFound(new { error = "user_not_found", userId = callerUserId });
            }
            return Results.Json(new { ok = true, name });
        }

        /// <summary>
        /// Bearer-only. The caller's own user id is refused, so a nickname always targets another
        /// account.
        /// </summary>
        internal async Task<Microsoft.AspNetCore.Http.IResult> HandleSetContactNicknameAsync(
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

            // Unlike names, an empty nickname passes validation and is written as an empty string.
            // The response reports it as null.
            var nickname = (payload.Nickname ?? String.Empty).Trim();
            if (nickname.Length > 50)
            {
                return Results.BadRequest($"nickname must be {50} characters or fewer");
            }

            // The relationship check and the write share this one connection.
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
                // The telemetry notice carries fixed text and tags only, not the caller or contact
                // ids.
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

            // Runs only after a relationship is confirmed. It receives the trimmed nickname and
            // the current time.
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

        /// <summary>
        /// AuthorizeAccessTokenRequestAsync yields either a session or an error result. The code
        /// relies on a non-null session whenever authError is null, hence the session! below.
        /// </summary>
        internal async Task<IResult> HandleListMyDevicesAsync(Microsoft.AspNetCore.Http.HttpRequest request, bool? includeRevoked)
        {
            var (session, authError) = await AuthorizeAccessTokenRequestAsync(request, metadataDbPath);
            if (authError is not null)
            {
                return authError;
            }

            // Every authenticated device-list poll is current, so it refreshes
            // the caller's last_seen_utc.
            await using var connection = VellaTor.Core.Data.ServerDb.Create(metadataDbPath);
            await connection.OpenAsync();
            var nowUtc = DateTimeOffset.UtcNow;
            // The heartbeat runs before the SELECT, so the caller's own row comes back with this
            // request's time and reads as online. Matching on user_id as well only touches the
            // caller's device within its own account.
            var heartbeat = connection.CreateCommand();
            heartbeat.CommandText = """
UPDATE devices SET last_seen_utc = @now WHERE id = @id AND user_id = @user_id;
""";
            // The round-trip "O" format keeps the offset, so the DateTimeOffset.Parse in the
            // reader loop reads it back as the same instant.
            heartbeat.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
            heartbeat.AddParam("@id", session!.DeviceId);
            heartbeat.AddParam("@user_id", session.UserId);
            await heartbeat.ExecuteNonQueryAsync();

            var command = connection.CreateCommand();
            // The account's clipboard-ready device ids are fetched once and looked up per row as
            // clipboardE2eReady.
            var clipboardReadyDeviceIds = await VellaTor.Server.AccountKeyEnvelopeStore.GetReadyDeviceIdsAsync(
                connection,
                session.UserId,
                request.HttpContext.RequestAborted);

            // A null or false includeRevoked lists only rows whose revoked_at_utc is NULL. Both
            // queries return the most recently seen devices first.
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
                    // Integer flags read as true only when non-null and non-zero. A row counts as
                    // revoked when revoked_at_utc is non-null and not blank, and a null clipboard
                    // timestamp becomes 0.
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

            // Only non-revoked rows, with their public keys, are sent for custody checking. If the
            // store returns null, every row's folderShareTrusted becomes null.
            var contactCustodyDeviceIds = await VellaTor.Server.ContactClipboard.ContactClipboardKeysetStore.GetCustodyAuthorityDeviceIdsAsync(
                connection,
                contactClipboardRelayDomain,
                session.UserId,
                rawDevices.Where(row => !row.Revoked).Select(row => (row.Id, row.E2ePublicKey)).ToArray(),
                request.HttpContext.RequestAborted);
            // Blocked ids are judged at the same nowUtc as the heartbeat. The flag below is forced
            // to false for revoked rows.
            var blockedDeviceIds = await VellaTor.Server.Transfers.DeviceKeyStoreStatusEndpoints.BlockedDevicesAsync(
                connection, session.UserId, nowUtc, request.HttpContext.RequestAborted);

            var devices = new List<object>(rawDevices.Count);
            foreach (var row in rawDevices)
            {
                // Presence uses the same nowUtc that was written to the caller's row, so the
                // caller's own device is compared against an identical timestamp.
                var isOnline = VellaTor.Core.Devices.DevicePresencePolicy.IsOnline(row.LastSeenUtc, nowUtc);
                var folderKeyCustodyReady = clipboardReadyDeviceIds.Contains(row.Id);
                // For pushCapabilities, null entries are filtered out and "push-token" always
                // comes last. For example, a row with only E2eSupported set yields ["file-e2e",
                // "push-token"].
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
                    clipboardE2eReady = folderKeyCustodyReady,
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
                    keyStoreBlocked = !row.Revoked && blockedDeviceIds.Contains(row.Id)
                });
            }
            // The list keeps the SQL order, and userId is the session's user, not a request value.
            return Results.Json(new { userId = session.UserId, devices });
        }
    }
}
