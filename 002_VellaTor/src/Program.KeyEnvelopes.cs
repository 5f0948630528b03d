/*
 * Handles authenticated metadata requests that manage sealed key envelopes: per-device copies of a
 * folder key, and the generation counter of the account's clipboard key. Every handler first
 * validates the access token against the metadata database and then opens its own connection, so
 * calls share no state beyond the database and the download counter. A sender uploads folder
 * envelopes for target devices. Each target device then fetches its own envelope by folder and key
 * version, acknowledges it by fingerprint, or deletes it so it can be sent again. On the clipboard
 * side, enabling E2E or rotating raises a per-user key version, and the target listing reports
 * devices whose envelope for that version is missing or stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;
using VellaTor.Server;
using VellaTor.Server.Membership;

internal partial class Program
{
    private sealed partial class MetadataEndpoints
    {
        // Devices of the account whose clipboard key envelope is missing or
        // was sealed to an older public key than the one now registered.
        internal async Task<IResult> ListClipboardKeyTargetsAsync(HttpRequest request)
        {
            // A non-null failure result is returned unchanged; otherwise the session's UserId
            // scopes every query below.
            var (session, authFailure) = await ValidateMetadataAccessTokenAsync(request, metadataDbPath);
            if (authFailure is not null)
            {
                return authFailure;
            }

            await using var connection = VellaTor.Core.Data.ServerDb.Create(metadataDbPath);
            await connection.OpenAsync();

            var keyVersionCommand = connection.CreateCommand();
            keyVersionCommand.CommandText = "SELECT clipboard_key_version FROM users WHERE id = @id LIMIT 1;";
            keyVersionCommand.AddParam("@id", session.UserId);
            var rawKeyVersion = await keyVersionCommand.ExecuteScalarAsync();
            // A missing user row or a NULL column gives version 0, and the join below then only
            // matches envelopes stored under version 0.
            var currentKeyVersion = rawKeyVersion is null or DBNull ? 0 : Convert.ToInt32(rawKeyVersion);

            var command = connection.CreateCommand();
            // The LEFT JOIN keeps every eligible device even when it has no envelope for the
            // current version; columns 3 and 4 then read as NULL and the device is reported. Only
            // non-revoked devices with a non-blank public key, a revision above 0 and clipboard
            // E2E support are considered.
            command.CommandText = @"SELECT d.id, d.e2e_public_key, d.e2e_public_key_revision,
       ake.recipient_public_key_fingerprint, ake.recipient_public_key_revision
FROM devices d
LEFT JOIN account_key_envelopes ake
  ON ake.user_id = d.user_id
 AND ake.target_device_id = d.id
 AND ake.key_version = @key_version
WHERE d.user_id = @user_id
  AND d.revoked_at_utc IS NULL
  AND d.e2e_public_key IS NOT NULL
  AND TRIM(d.e2e_public_key) <> ''
  AND d.e2e_public_key_revision > 0
  AND d.clipboard_e2e_supported = 1
ORDER BY d.id;";
            command.AddParam("@user_id", session.UserId);
            command.AddParam("@key_version", currentKeyVersion);

            var devices = new List<object>();
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var publicKey = reader.GetString(1);
                var revision = reader.GetI64(2);
                // The fingerprint is recomputed from the device's currently registered key so it
                // can be compared with the fingerprint the envelope was sealed to.
                var fingerprint = FolderKeyGrantIdentity.FingerprintPublicKey(publicKey);
                // An envelope counts as current only when its recorded fingerprint matches and its
                // recorded revision equals the device's present revision. For example, an envelope
                // recorded at revision 2 for a device now at revision 3 is reported even if the
                // fingerprints compare equal.
                var envelopeIsCurrent = !reader.IsDBNull(3)
                    && FolderKeyGrantIdentity.FingerprintsMatch(reader.GetString(3), fingerprint)
                    && !reader.IsDBNull(4)
                    && reader.GetI64(4) == revision;
                if (!envelopeIsCurrent)
                {
                    // The values returned here are the ones a new envelope has to carry to count
                    // as current on the next call.
                    devices.Add(new
                    {
                        deviceId = reader.GetString(0),
                        e2ePublicKey = publicKey,
                        recipientPublicKeyFingerprint = fingerprint,
                        recipientPublicKeyRevision = revision
                    });
                }
            }

            // keyVersion names the generation the client should seal for; an empty devices list
            // means every eligible device already holds a current envelope.
            return Results.Ok(new { keyVersion = currentKeyVersion, devices });
        }

        internal async Task<IResult> PutFolderKeyEnvelopesAsync(HttpRequest request, PutFolderKeyEnvelopesRequest payload)
        {
            var (session, authFailure) = await ValidateMetadataAccessTokenAsync(request, metadataDbPath);
            if (authFailure is not null)
            {
                return authFailure;
            }

            // A null payload or folder id becomes an empty string and is rejected with 400 before
            // any other field is read.
            var folderId = (payload?.FolderId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(folderId))
            {
                return Results.BadRequest("folderId is required");
            }
            // An empty array is refused rather than treated as a no-op.
            if (payload.Envelopes is null || payload.Envelopes.Length == 0)
            {
                return Results.BadRequest("envelopes must be a non-empty array");
            }
            // The caller's access is checked before any envelope is examined; on denial a 403
            // problem carries reasonCode folder_not_accessible and the folder id.
            if (!await IsFolderAccessibleAsync(metadataDbPath, session.UserId, folderId, false))
            {
                return Results.Problem(
                    $"Folder '{folderId}' is not accessible to this account.",
                    null,
                    StatusCodes.Status403Forbidden,
                    "Folder not accessible",
                    null,
                    new Dictionary<string, object?>
                    {
                        ["reasonCode"] = "folder_not_accessible",
                        ["folderId"] = folderId
                    });
            }

            // Zero or negative versions become 1, so an omitted KeyVersion writes generation 1.
            // Acknowledge, rearm and get apply the same rule, so they address the same rows.
            var keyVersion = payload.KeyVersion <= 0 ? 1 : payload.KeyVersion;
            var stored = 0;
            // RequestAborted lets the scope lookups stop once the client disconnects.
            var cancellationToken = request.HttpContext.RequestAborted;

            await using var connection = VellaTor.Core.Data.ServerDb.Create(metadataDbPath);
            await connection.OpenAsync();

            // The caller's role is computed once for the whole batch; an owner is treated as a
            // member without running the member query.
            var callerOwnsFolder = await FolderKeyGrantScope.IsActiveOwnerAsync(connection, folderId, session.UserId, cancellationToken);
            var callerIsActiveMember = callerOwnsFolder
                || await FolderKeyGrantScope.IsActiveMemberAsync(connection, folderId, session.UserId, cancellationToken);

            // Envelopes are processed in order and each is written as soon as it passes its
            // checks. No transaction is opened, so when a later envelope fails, the error is
            // returned while earlier envelopes stay stored.
            foreach (var env in payload.Envelopes)
            {
                var targetId = (env.TargetDeviceId ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(targetId)
                    || string.IsNullOrWhiteSpace(env.EphemeralPublicKey)
                    || string.IsNullOrWhiteSpace(env.Ciphertext)
                    || string.IsNullOrWhiteSpace(env.Nonce))
                {
                    return Results.BadRequest("Each envelope must have targetDeviceId, ephemeralPublicKey, ciphertext, and nonce");
                }

                // Resolves the user who owns the target; an unknown or revoked device yields null.
                var ownerCommand = connection.CreateCommand();
                ownerCommand.CommandText = "SELECT user_id FROM devices WHERE id = @id AND revoked_at_utc IS NULL LIMIT 1;";
                ownerCommand.AddParam("@id", targetId);
                var ownerUserId = (string?)await ownerCommand.ExecuteScalarAsync();

                // The flags short-circuit: membership is queried only for other users' devices,
                // and ownership only for targets that are active members. For the caller's own
                // device both target flags therefore stay false, and IsGrantAllowed makes the
                // final decision.
                var targetDeviceIsEligible = ownerUserId is not null;
                var targetIsOwnDevice = targetDeviceIsEligible
                    && string.Equals(ownerUserId, session.UserId, StringComparison.Ordinal);
                var targetIsActiveMember = !targetIsOwnDevice && ownerUserId is not null
                    && await FolderKeyGrantScope.IsActiveMemberAsync(connection, folderId, ownerUserId, cancellationToken);
                var targetOwnsFolder = targetIsActiveMember && ownerUserId is not null
                    && await FolderKeyGrantScope.IsActiveOwnerAsync(connection, folderId, ownerUserId, cancellationToken);

                if (!FolderKeyGrantScope.IsGrantAllowed(
                        targetIsOwnDevice,
                        targetDeviceIsEligible,
                        callerIsActiveMember,
                        callerOwnsFolder,
                        targetIsActiveMember,
                        targetOwnsFolder))
                {
                    return Results.Problem(
                        $"Device '{targetId}' does not belong to this account or to an active member of this folder.",
                        null,
                        StatusCodes.Status403Forbidden,
                        "Device not owned",
                        null,
                        new Dictionary<string, object?>
                        {
                            ["reasonCode"] = "device_not_owned",
                            ["targetDeviceId"] = targetId
                        });
                }

                // The sender-supplied fingerprint is passed through as given, together with the
                // normalized key version and the current UTC time.
                await FolderKeyEnvelopeStore.UpsertAsync(
                    connection,
                    folderId,
                    targetId,
                    keyVersion,
                    env.EphemeralPublicKey,
                    env.Ciphertext,
                    env.Nonce,
                    env.RecipientPublicKeyFingerprint,
                    DateTimeOffset.UtcNow);
                stored++;
            }

            // When this line is reached, stored equals the number of envelopes in the request.
            return Results.Ok(new { stored });
        }

        internal async Task<IResult> AcknowledgeFolderKeyEnvelopeAsync(HttpRequest request, AckFolderKeyEnvelopeRequest payload)
        {
            var (session, authFailure) = await ValidateMetadataAccessTokenAsync(request, metadataDbPath);
            if (authFailure is not null)
            {
                return authFailure;
            }

            var folderId = (payload?.FolderId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(folderId))
            {
                return Results.BadRequest("folderId is required");
            }
            if (!await IsFolderAccessibleAsync(metadataDbPath, session.UserId, folderId, false))
            {
                return Results.Problem(
                    $"Folder '{folderId}' is not accessible to this account.",
                    null,
                    StatusCodes.Status403Forbidden,
                    "Folder not accessible",
                    null,
                    new Dictionary<string, object?>
                    {
                        ["reasonCode"] = "folder_not_accessible",
                        ["folderId"] = folderId
                    });
            }

            // Uses the same rule as the upload, so a version of 0 acknowledges generation 1.
            var keyVersion = payload.KeyVersion <= 0 ? 1 : payload.KeyVersion;
            // The fingerprint is trimmed and lower-cased because the SQL comparison below is
            // exact.
            var envelopeFingerprint = (payload.EnvelopeFingerprint ?? string.Empty).Trim().ToLowerInvariant();
            // A blank fingerprint returns 204 without opening the database.
            if (string.IsNullOrWhiteSpace(envelopeFingerprint))
            {
                return Results.NoContent();
            }

            await using var connection = VellaTor.Core.Data.ServerDb.Create(metadataDbPath);
            await connection.OpenAsync();

            var command = connection.CreateCommand();
            command.CommandText = @"UPDATE folder_key_envelopes
SET acknowledged_at_utc = @acknowledged_at_utc
WHERE folder_id = @folder_id
  AND target_device_id = @target_device_id
  AND key_version = @key_version
  AND envelope_fingerprint = @envelope_fingerprint;";
            // The timestamp is stored as a UTC round-trip ("O") string.
            command.AddParam("@acknowledged_at_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
            command.AddParam("@folder_id", folderId);
            // The target is always the calling device, so a device can only acknowledge its own
            // envelope.
            command.AddParam("@target_device_id", session.DeviceId);
            command.AddParam("@key_version", keyVersion);
            command.AddParam("@envelope_fingerprint", envelopeFingerprint);
            var updated = await command.ExecuteNonQueryAsync();

            // 200 is returned only when a row matched; a wrong fingerprint, a wrong version or a
            // missing envelope gives the same 204 as a blank fingerprint.
            return updated > 0 ? Results.Ok(new { acknowledged = true }) : Results.NoContent();
        }

        internal async Task<IResult> RearmFolderKeyEnvelopeAsync(HttpRequest request, RearmFolderKeyEnvelopeRequest payload)
        {
            var (session, authFailure) = await ValidateMetadataAccessTokenAsync(request, metadataDbPath);
            if (authFailure is not null)
            {
                return authFailure;
            }

            var folderId = (payload?.FolderId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(folderId))
            {
                return Results.BadRequest("folderId is required");
            }
            if (!await IsFolderAccessibleAsync(metadataDbPath, session.UserId, folderId, false))
            {
                return Results.Problem(
                    $"Folder '{folderId}' is not accessible to this account.",
                    null,
                    StatusCodes.Status403Forbidden,
                    "Folder not accessible",
                    null,
                    new Dictionary<string, object?>
                    {
                        ["reasonCode"] = "folder_not_accessible",
                        ["folderId"] = folderId
                    });
            }

            // Versions that are zero or below become 1, matching the upload and get handlers.
            var keyVersion = payload?.KeyVersion > 0 ? payload.KeyVersion : 1;

            await using var connection = VellaTor.Core.Data.ServerDb.Create(metadataDbPath);
            await connection.OpenAsync();

            var command = connection.CreateCommand();
            // Deleting the calling device's row makes GetFolderKeyEnvelopeAsync return 204 for
            // this version until a sender uploads a new envelope.
            command.CommandText = "DELETE FROM folder_key_envelopes WHERE folder_id = @folder_id AND target_device_id = @target_device_id AND key_version = @key_version;";
            command.AddParam("@folder_id", folderId);
            command.AddParam("@target_device_id", session.DeviceId);
            command.AddParam("@key_version", keyVersion);
            var deleted = await command.ExecuteNonQueryAsync();

            // Deleting nothing still returns 200, with rearmed false and deleted 0.
            return Results.Ok(new { rearmed = deleted > 0, deleted });
        }

        internal async Task<IResult> GetFolderKeyEnvelopeAsync(HttpRequest request, string folderId, int? keyVersion)
        {
            var (session, authFailure) = await ValidateMetadataAccessTokenAsync(request, metadataDbPath);
            if (authFailure is not null)
            {
                return authFailure;
            }

            var fid = (folderId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(fid))
            {
                return Results.BadRequest("folderId is required");
            }
            if (!await IsFolderAccessibleAsync(metadataDbPath, session.UserId, fid, false))
            {
                return Results.Problem(
                    $"Folder '{fid}' is not accessible to this account.",
                    null,
                    StatusCodes.Status403Forbidden,
                    "Folder not accessible",
                    null,
                    new Dictionary<string, object?>
                    {
                        ["reasonCode"] = "folder_not_accessible",
                        ["folderId"] = fid
                    });
            }

            // A null or non-positive version resolves to 1.
            var resolvedVersion = keyVersion > 0 ? keyVersion.Value : 1;

            await using var connection = VellaTor.Core.Data.ServerDb.Create(metadataDbPath);
            await connection.OpenAsync();

            var command = connection.CreateCommand();
            // Only the calling device's envelope is selected, so one device cannot read another
            // device's copy.
            command.CommandText = @"SELECT key_version, ephemeral_public_key, ciphertext, nonce, envelope_fingerprint
FROM folder_key_envelopes
WHERE folder_id = @folder_id AND target_device_id = @device_id AND key_version = @key_version
LIMIT 1;";
            command.AddParam("@folder_id", fid);
            command.AddParam("@device_id", session.DeviceId);
            command.AddParam("@key_version", resolvedVersion);

            await using var reader = await command.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
            {
                // 204 signals that no envelope exists yet for this device and version.
                return Results.NoContent();
            }

            // When no fingerprint is stored, one is derived from the ephemeral key, ciphertext and
            // nonce. This is the value AcknowledgeFolderKeyEnvelopeAsync later has to receive.
            var envelopeFingerprint = reader.IsDBNull(4)
                ? FolderKeyEnvelopeStore.FingerprintEnvelope(reader.GetString(1), reader.GetString(2), reader.GetString(3))
                : reader.GetString(4);

            // Older rows were stored without a fingerprint; stamp it on first read.
            if (reader.IsDBNull(4))
            {
                // The IS NULL condition limits the write to unstamped rows, so a fingerprint that
                // is already present is never replaced.
                await using var stamp = connection.CreateCommand();
                stamp.CommandText = @"UPDATE folder_key_envelopes
SET envelope_fingerprint = @envelope_fingerprint
WHERE folder_id = @folder_id
  AND target_device_id = @device_id
  AND key_version = @key_version
  AND envelope_fingerprint IS NULL;";
                stamp.AddParam("@envelope_fingerprint", envelopeFingerprint);
                stamp.AddParam("@folder_id", fid);
                stamp.AddParam("@device_id", session.DeviceId);
                stamp.AddParam("@key_version", resolvedVersion);
                await stamp.ExecuteNonQueryAsync();
            }

            // The columns are read from the same row after the stamp; keyVersion comes from the
            // row and equals resolvedVersion.
            return Results.Ok(new
            {
                folderId = fid,
                keyVersion = reader.GetI32(0),
                ephemeralPublicKey = reader.GetString(1),
                ciphertext = reader.GetString(2),
                nonce = reader.GetString(3),
                envelopeFingerprint
            });
        }

        internal async Task<IResult> ListPendingFolderKeyGrantsAsync(HttpRequest request)
        {
            var (session, authFailure) = await ValidateMetadataAccessTokenAsync(request, metadataDbPath);
            if (authFailure is not null)
            {
                return authFailure;
            }

            await using var connection = VellaTor.Core.Data.ServerDb.Create(metadataDbPath);
            await connection.OpenAsync();

            // The listing is scoped to the caller's user and device and evaluated at the current
            // UTC time.
            var pending = await FolderKeyPendingGrants.ListAsync(
                connection,
                session.UserId,
                session.DeviceId,
                DateTimeOffset.UtcNow,
                request.HttpContext.RequestAborted);

            // Only folder, device and public key are exposed for each grant, under a fixed
            // response version of 1.
            return Results.Ok(new
            {
                version = 1,
                grants = pending.Select(g => new
                {
                    folderId = g.FolderId,
                    deviceId = g.DeviceId,
                    e2ePublicKey = g.E2ePublicKey
                })
            });
        }

        internal async Task<IResult> GetClipboardE2ePolicyAsync(HttpRequest request)
        {
            var (session, authFailure) = await ValidateMetadataAccessTokenAsync(request, metadataDbPath);
            if (authFailure is not null)
            {
                return authFailure;
            }

            // The policy is loaded per user and returned as is.
            var policy = await LoadClipboardE2ePolicyAsync(metadataDbPath, session.UserId);
            return Results.Ok(policy);
        }

        internal async Task<IResult> SetClipboardE2eAsync(HttpRequest request, ClipboardE2eToggleRequest payload)
        {
            var (session, authFailure) = await ValidateMetadataAccessTokenAsync(request, metadataDbPath);
            if (authFailure is not null)
            {
                return authFailure;
            }

            // A missing payload or a null Enabled is treated as a request to enable.
            var enable = payload?.Enabled ?? true;
            var policy = await LoadClipboardE2ePolicyAsync(metadataDbPath, session.UserId);
            // Enabling is refused with 409 unless every clipboard-enabled device supports E2E;
            // disabling is never blocked by this check.
            if (enable && !policy.AllDevicesSupport)
            {
                return Results.Problem(
                    "Cannot enable clipboard E2E: not every clipboard-enabled device supports it.",
                    null,
                    StatusCodes.Status409Conflict,
                    "Clipboard E2E not yet safe",
                    null,
                    new Dictionary<string, object?>
                    {
                        ["reasonCode"] = "clipboard_e2e_devices_not_ready",
                        ["allDevicesSupport"] = false
                    });
            }

            await using var connection = VellaTor.Core.Data.ServerDb.Create(metadataDbPath);
            await connection.OpenAsync();

            // Only the transition from off to on raises the key version. For example, a disabled
            // account at version 3 becomes enabled at version 4, while re-enabling an account that
            // is already enabled rewrites the flag without a bump.
            if (enable && !policy.ClipboardE2eEnabled)
            {
                // Switching on starts a fresh account key generation.
                var command = connection.CreateCommand();
                command.CommandText = "UPDATE users SET clipboard_e2e_enabled = 1, clipboard_key_version = clipboard_key_version + 1 WHERE id = @id;";
                command.AddParam("@id", session.UserId);
                await command.ExecuteNonQueryAsync();
            }
            else
            {
                // Disabling writes 0 and leaves clipboard_key_version unchanged, so a later enable
                // continues from the same counter.
                var command = connection.CreateCommand();
                command.CommandText = "UPDATE users SET clipboard_e2e_enabled = @enabled WHERE id = @id;";
                command.AddParam("@enabled", enable ? 1 : 0);
                command.AddParam("@id", session.UserId);
                await command.ExecuteNonQueryAsync();
            }

            // The policy is reloaded so the response reflects the row just written.
            var updatedPolicy = await LoadClipboardE2ePolicyAsync(metadataDbPath, session.UserId);
            return Results.Ok(updatedPolicy);
        }

        internal async Task<IResult> RotateClipboardKeyAsync(HttpRequest request)
        {
            var (session, authFailure) = await ValidateMetadataAccessTokenAsync(request, metadataDbPath);
            if (authFailure is not null)
            {
                return authFailure;
            }

            var policy = await LoadClipboardE2ePolicyAsync(metadataDbPath, session.UserId);
            // Rotation is refused with 409 when E2E is off, so the version only moves for enabled
            // accounts.
            if (!policy.ClipboardE2eEnabled)
            {
                return Results.Problem(
                    "Cannot rotate the clipboard account key: this account is not in E2E mode. Enable it first.",
                    null,
                    StatusCodes.Status409Conflict,
                    "Clipboard E2E not enabled",
                    null,
                    new Dictionary<string, object?>
                    {
                        ["reasonCode"] = "clipboard_e2e_not_enabled"
                    });
            }

            await using var connection = VellaTor.Core.Data.ServerDb.Create(metadataDbPath);
            await connection.OpenAsync();

            var command = connection.CreateCommand();
            // The clipboard_e2e_enabled = 1 condition repeats the check at write time, so an
            // account disabled between the load and this update is not bumped.
            command.CommandText = "UPDATE users SET clipboard_key_version = clipboard_key_version + 1 WHERE id = @id AND clipboard_e2e_enabled = 1;";
            command.AddParam("@id", session.UserId);
            await command.ExecuteNonQueryAsync();

            // The reloaded policy carries the new key version; devices then show up in
            // ListClipboardKeyTargetsAsync until they receive envelopes for it.
            var updatedPolicy = await LoadClipboardE2ePolicyAsync(metadataDbPath, session.UserId);
            return Results.Ok(updatedPolicy);
        }

        internal void CountDownload()
        {
            // The Interlocked increment keeps concurrent requests from losing counts on the shared
            // field.
            Interlocked.Increment(ref downloadsCounter);
        }
    }
}
