/*
 * HTTP handlers for the clipboard history and account key routes, all sharing the RouteHandlers
 * fields metadataDbPath, options, releaseCatalog, deviceKeyChallenges and
 * contactClipboardRelayDomain. The handlers list, fetch and restore clipboard events, upload,
 * fetch and acknowledge wrapped account clipboard key envelopes, register a device's E2E public
 * key, and check a device's proof that it holds that key. Each handler first calls
 * RequireAccountAsync and returns its failure result unchanged. Changing a device key raises the
 * device's key revision and deletes envelopes aimed at that device, so envelopes bound to the old
 * revision are refused on upload with 409 until they are resealed.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.Sqlite;
using Npgsql;
using VellaTor.Core;
using VellaTor.Core.Auth;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Email;
using Microsoft.Net.Http.Headers;
using VellaTor.Server;
using VellaTor.Server.ContactClipboard;

internal partial class Program
{
    private sealed partial class RouteHandlers
    {
        /// <summary>
        /// Returns up to ten recent clipboard events with their apply records and recipient device
        /// ids. It returns 204 when clipboard is off for the calling device, 426 when the rollout
        /// policy requires an upgrade, and 401 when the session has no user id. Encrypted events
        /// are dropped for a device that cannot decrypt them. The order of checks sets which status
        /// a caller sees: enablement comes first, then the upgrade gate, then the user id.
        /// </summary>
        internal async Task<IResult>
            ListClipboardEventsAsync
            (
                HttpRequest request, 
                int?
                limit, 
                bool?
                includePayload, 
                bool?
                historyOnly
            )
        {
            // Created here but filled only after the events are loaded, because recipients and the
            // payload flag must be set before ToView runs for each event during serialization.
            ClipboardProjectionScope
                projection = new ClipboardProjectionScope
                (
                );
            // RequireAccountAsync returns a session and an optional failure result. A non-null
            // failure (for example an unauthenticated request) is returned as is, and every
            // handler in this class starts the same way.
            var accountCheck = await RequireAccountAsync(request, metadataDbPath);
            (AuthAccessValidation _recentSession, IResult? _failure) = accountCheck;
            AuthAccessValidation recentSession = _recentSession;
            IResult? failure = _failure;
            if (failure is not null)
            {
                return failure;
            }

            // A device with clipboard disabled gets 204 with no body, before any rollout or
            // history logic runs.
            if 
            (
                !await GetClipboardEnabledAsync
                 (
                     metadataDbPath,
                     recentSession.DeviceId
                 )
            )
            {
                return Results.NoContent
                       (
                       );
            }

            // The bool result of TryGetLatest is discarded. The latest release entry is combined
            // with the configured minimum client version and protocol to decide whether the
            // history cutover is ready.
            releaseCatalog.TryGetLatest(out var latest, out var _);
            bool
                isCutoverReady = VellaTor.Server.ClipboardHistoryRolloutPolicy.IsCutoverReady(options.MinSupportedClientVersion, options.MinProtocol, latest);
            // Takes the cutover state, the historyOnly flag and the raw client version header,
            // which is null when the header is absent. When the policy says yes, the 426 body
            // carries the minimum version and protocol from the latest release and a download URL
            // resolved from PublicUrl.
            if 
            (
                ClipboardHistoryRolloutPolicy.RequiresUnidentifiedUpgrade
                (
                    isCutoverReady,
                    historyOnly,
                    request.Headers["X-VellaTor-Client-Version"].FirstOrDefault()
                )
            )
            {
                return Results.Json
                (
                    new
                    {
                        error = "client_too_old",
                        minimumClientVersion = latest.Compatibility.MinimumClientVersion,
                        minimumProtocol = latest.Compatibility.ProtocolMinimum,
                        protocol = 2,
                        downloadUrl = ServerHelpers.ResolveClientBlockDownloadUrl(options.PublicUrl),
                        message = "This version of VellaTor is no longer supported. Please update to keep syncing."
                    },
                    statusCode: StatusCodes.Status426UpgradeRequired
                );
            }

            // The limit defaults to 10 and is clamped to 1..10. For example, null gives 10, 0
            // gives 1, and 50 gives 10.
            int
                resolvedLimit = Math.Clamp
                      (
                          limit 
                          ?? 10,
                          1,
                          10
                      );
            // A session without a user id gets 401 on this route, while the single-event routes
            // answer the same case with 404.
            if 
            (
                string.IsNullOrWhiteSpace
                (
                    recentSession.UserId
                )
            )
            {
                return Results.Unauthorized
                       (
                       );
            }

            // History filtering depends on three inputs: cutover readiness, the historyOnly flag
            // and the protocol parsed from the X-VellaTor-Protocol header.
            List<ClipboardEventRecord>
                events = await GetClipboardEventsAsync(metadataDbPath, resolvedLimit, recentSession.UserId, recentSession.DeviceId, ClipboardHistoryRolloutPolicy.ShouldFilterHistory(isCutoverReady, historyOnly, ServerHelpers.TryParseProtocol(request.Headers["X-VellaTor-Protocol"].FirstOrDefault())), includeAccountWide: false, beforeEventId: 0);
            // The account's E2E policy is used only for the capability filter below.
            ClipboardE2ePolicyResult
                clipboardPolicy = await GetClipboardE2ePolicyAsync
                                  (
                                      metadataDbPath,
                                      recentSession.UserId
                                  );
            bool
                clipboardE2eEnabled = clipboardPolicy.ClipboardE2eEnabled;
            // When the account has clipboard E2E on but this device lacks the capability,
            // encrypted events are removed and plaintext ones kept. Filtering happens before apply
            // records and recipients are fetched, so both lookups cover only the events actually
            // returned.
            if 
            (
                clipboardE2eEnabled 
                &&
                !await GetDeviceClipboardE2eCapabilityAsync
                 (
                     metadataDbPath,
                     recentSession.DeviceId
                 )
            )
            {
                events = events
                                                  .Where
                                                       (
                                                           candidate =>
                                                           !candidate
                                                               .Encrypted
                                                       )
                                                  .ToList
                                                   (
                                                   );
            }

            // Apply records are fetched only for the ids that survived filtering.
            List<ClipboardAppliedRecord>
                applies = await ListClipboardAppliesAsync
                                                    (
                                                        metadataDbPath,
                                                        recentSession.UserId,
                                                        events.Select
                                                         (
                                                             evt =>
                                                                 evt
                                                                     .Id
                                                         )
                                                         .ToArray
                                                          (
                                                          )
                                                    );
            // Recipient device ids are keyed by event id, and the projection reads them when
            // shaping each event.
            Dictionary<long, IReadOnlyList<string>>
                recipients = await GetEventRecipientDeviceIdsAsync
                                                  (
                                                      metadataDbPath,
                                                      recentSession.UserId,
                                                      events.Select
                                                       (
                                                           evt =>
                                                               evt
                                                                   .Id
                                                       )
                                                       .ToArray
                                                        (
                                                        )
                                                  );
            projection.recipients = recipients;
            // Only an explicit true includes the opaque payload. Null or false leave it out.
            projection.includeOpaquePayload = includePayload == true;

            // The response echoes the clamped limit, not the value the client sent.
            return Results.Ok
                  (
                      new
                      {
                          limit = resolvedLimit,
                          events = events.Select(projection.ToView),
                          applies = applies.Select
                                   (
                                       applied =>
                                           new
                                           {
                                               eventId = applied
                                                   .EventId,
                                               receiverPlatform = applied
                                                   .ReceiverPlatform,
                                               receiverDeviceId = applied
                                                   .ReceiverDeviceId,
                                               contentType = applied
                                                   .ContentType,
                                               appliedAtUtc = applied
                                                   .AppliedAtUtc,
                                               appliedFormat = applied
                                                   .AppliedFormat
                                           }
                                   )
                      }
                  );
        }

        /// <summary>
        /// Returns one clipboard event by id, or 404, 204 or an auth failure. Unlike the list
        /// route, it reads historyOnly from the query string. It returns the payload
        /// unconditionally. It consults the E2E policy only when the event itself is encrypted.
        /// </summary>
        internal async Task<IResult>
            GetClipboardEventAsync
            (
                HttpRequest request, 
                long
                eventId
            )
        {
            var accountCheck = await RequireAccountAsync(request, metadataDbPath);
            (AuthAccessValidation _session, IResult? _failure) = accountCheck;
            AuthAccessValidation session = _session;
            IResult? failure = _failure;
            if (failure is not null)
            {
                return failure;
            }

            // A non-positive id or a session with no user id both answer 404, before the
            // clipboard-enabled check.
            if 
            (
                eventId <= 0 
                ||
                string.IsNullOrWhiteSpace
                (
                    session.UserId
                )
            )
            {
                return Results.NotFound
                       (
                       );
            }

            if 
            (
                !await GetClipboardEnabledAsync
                 (
                     metadataDbPath,
                     session.DeviceId
                 )
            )
            {
                return Results.NoContent
                       (
                       );
            }

            releaseCatalog.TryGetLatest(out var latest, out var _);
            bool
                isCutoverReady = VellaTor.Server.ClipboardHistoryRolloutPolicy.IsCutoverReady(options.MinSupportedClientVersion, options.MinProtocol, latest);
            // Only the query value "true", in any letter case, counts as historyOnly. Values like
            // "1" or "yes" are treated as false.
            bool
                filterHistory = VellaTor.Server.ClipboardHistoryRolloutPolicy.ShouldFilterHistory(isCutoverReady, string.Equals(request.Query["historyOnly"], "true", StringComparison.OrdinalIgnoreCase), ServerHelpers.TryParseProtocol(request.Headers["X-VellaTor-Protocol"].FirstOrDefault()));

            // Exactly one row is requested, and it must carry the requested id. If the row that
            // comes back is another event, or no row comes back, the handler answers 404.
            List<ClipboardEventRecord>
                candidates = await GetClipboardEventsAsync(metadataDbPath, 1, session.UserId, session.DeviceId, filterHistory, includeAccountWide: false, beforeEventId: eventId);
            ClipboardEventRecord? selected = candidates
                .FirstOrDefault
                 (
                     candidate =>
                         candidate.Id == eventId
                 );
            if (selected is null)
            {
                return Results.NotFound
                       (
                       );
            }

            // Starts from the event's own encrypted flag, so a plaintext event skips both the
            // policy query and the device capability check.
            bool
                clipboardE2eEnabled = selected.Encrypted;
            if 
            (
                clipboardE2eEnabled
            )
            {
                ClipboardE2ePolicyResult
                    clipboardPolicy = await GetClipboardE2ePolicyAsync
                                      (
                                          metadataDbPath,
                                          session.UserId
                                      );
                // An encrypted event is still served to any device when the account's policy
                // currently has clipboard E2E off, because the capability check below then never
                // runs.
                clipboardE2eEnabled = clipboardPolicy.ClipboardE2eEnabled;
            }

            if 
            (
                clipboardE2eEnabled 
                &&
                !await GetDeviceClipboardE2eCapabilityAsync
                 (
                     metadataDbPath,
                     session.DeviceId
                 )
            )
            {
                // A device without E2E capability gets 204 for an encrypted event, the same status
                // used when clipboard is disabled.
                return Results.NoContent
                       (
                       );
            }

            // The full record, including payloadBase64, is returned here with no opt-in flag,
            // unlike the list route's includePayload.
            return Results.Ok
            (
                new
                {
                    id = selected.Id,
                    originPlatform = selected.OriginPlatform,
                    originDeviceId = selected.OriginDeviceId,
                    text = selected.Text,
                    contentType = selected.ContentType,
                    payloadBase64 = selected.PayloadBase64,
                    encrypted = selected.Encrypted,
                    clientEventId = selected.ClientEventId,
                    keyVersion = selected.KeyVersion,
                    saveToHistory = selected.SaveToHistory
                }
            );
        }

        /// <summary>
        /// Marks one event as restored for the calling user. It answers 204 on success and 404 for
        /// a non-positive id, a missing user id, or when the store reports no matching event. It
        /// makes no clipboard-enabled or rollout checks.
        /// </summary>
        internal async Task<IResult>
            RestoreClipboardEventAsync
            (
                HttpRequest request, 
                long
                eventId
            )
        {
            var accountCheck = await RequireAccountAsync(request, metadataDbPath);
            (AuthAccessValidation _session, IResult? _failure) = accountCheck;
            AuthAccessValidation session = _session;
            IResult? failure = _failure;
            if (failure is not null)
            {
                return failure;
            }

            if 
            (
                eventId <= 0 
                ||
                string.IsNullOrWhiteSpace
                (
                    session.UserId
                )
            )
            {
                return Results.NotFound
                       (
                       );
            }

            bool
                restored = await MarkClipboardEventRestoredAsync
                                                 (
                                                     metadataDbPath,
                                                     eventId,
                                                     session.UserId
                                                 );

            return restored
                ? Results.NoContent
                  (
                  )
                : Results.NotFound
                  (
                  );
        }

        /// <summary>
        /// Stores wrapped account key envelopes for devices on the caller's account as one
        /// all-or-nothing batch. The version read, every validation and every upsert share one
        /// transaction. Any rejected envelope rolls back envelopes already upserted earlier in the
        /// loop, and the handler returns that envelope's error.
        /// </summary>
        internal async Task<IResult>
            PutAccountKeyEnvelopesAsync
            (
                HttpRequest request,
                PutAccountKeyEnvelopesV2Request payload
            )
        {
            var accountCheck = await RequireAccountAsync(request, metadataDbPath);
            (AuthAccessValidation _session, IResult? _failure) = accountCheck;
            AuthAccessValidation session = _session;
            IResult? failure = _failure;
            if (failure is not null)
            {
                return failure;
            }

            // Rejects a non-positive key version and a null or empty envelope array with a single
            // message that names only the envelopes.
            if (payload.KeyVersion <= 0
                || payload.Envelopes is null
                || payload.Envelopes.Length == 0)
            {
                return Results.BadRequest
                       ("envelopes must be a non-empty array");
            }

            int stored = 0;
            await using var connection = ServerDb.Create(metadataDbPath);
            await connection.OpenAsync();
            // Opening the transaction before reading the current version keeps the version check
            // and all upserts inside the same unit of work.
            await using var transaction = await connection.BeginTransactionAsync(request.HttpContext.RequestAborted);
            var current = connection.CreateCommand();
            current.Transaction = transaction;
            current.CommandText = "SELECT clipboard_key_version FROM users WHERE id = @id LIMIT 1;";
            current.AddParam("@id", session.UserId);
            object?
                currentValue = await current
                                                   .ExecuteScalarAsync
                                                    (
                                                        request
                                                            .HttpContext
                                                            .RequestAborted
                                                    );
            // A missing user row or a NULL column reads as version 0. Because positive versions
            // were enforced above, such a user always gets the 409 below.
            int
                currentVersion
                    = currentValue
                      is null
                      or
                      DBNull
                          ? 0
                          : Convert.ToInt32(currentValue);
            // For example, a client that wrapped version 3 while the user row now holds 4 gets 409
            // with reasonCode account_key_version_stale and must re-wrap the current version.
            if (payload.KeyVersion != currentVersion)
            {
                await transaction.RollbackAsync(request.HttpContext.RequestAborted);
                return Results.Problem("Refresh the account clipboard policy and re-wrap the current key version.", statusCode: StatusCodes.Status409Conflict, title: "Account key version changed", extensions: new Dictionary<string, object?> { ["reasonCode"] = "account_key_version_stale" });
            }

            foreach (AccountKeyEnvelopeUpload env in payload.Envelopes)
            {
                // A null target id becomes an empty string, so it fails the required-field check
                // instead of throwing.
                string
                    targetDeviceId = (env.TargetDeviceId ?? string.Empty)
                             .Trim();
                if
                    (
                        string.IsNullOrWhiteSpace(targetDeviceId)
                        ||
                        string.IsNullOrWhiteSpace
                        (
                            env.EphemeralPublicKey
                        )
                        ||
                        string.IsNullOrWhiteSpace(env.Ciphertext)
                        ||
                        string.IsNullOrWhiteSpace(env.Nonce)
                    )
                {
                    await transaction.RollbackAsync(request.HttpContext.RequestAborted);
                    return Results.BadRequest
                           (
                               "Each envelope must include targetDeviceId, ephemeralPublicKey, ciphertext, and nonce."
                           );
                }

                // The target must resolve to a recipient within this user's account. Otherwise the
                // batch is rolled back and the handler answers 403 with reasonCode
                // device_not_owned_or_capable.
                AccountKeyRecipientIdentity?
                    recipient = await AccountKeyEnvelopeStore.GetRecipientIdentityAsync(connection, session.UserId, targetDeviceId, transaction, request.HttpContext.RequestAborted);
                if (recipient is null)
                {
                    await transaction.RollbackAsync(request.HttpContext.RequestAborted);
                    return Results.Problem("The target is not an active clipboard-E2E device on this account.", statusCode: StatusCodes.Status403Forbidden, title: "Device not owned", extensions: new Dictionary<string, object?> { ["reasonCode"] = "device_not_owned_or_capable" });
                }

                // An envelope is treated as bound to a recipient key if it carries a fingerprint
                // or a positive revision. Unbound envelopes skip the identity comparison entirely.
                bool
                    hasRecipientBinding = !string.IsNullOrWhiteSpace(env.RecipientPublicKeyFingerprint) || env.RecipientPublicKeyRevision > 0;
                if 
                (
                    hasRecipientBinding
                )
                {
                    // When bound, the revision must match exactly and the fingerprints must match.
                    // For example, an envelope sealed at revision 2 for a device now at revision 3
                    // gets 409. So does an envelope with a fingerprint but revision 0 when the
                    // recipient's revision is 1.
                    if 
                    (
                        env.RecipientPublicKeyRevision 
                        != 
                        recipient.PublicKeyRevision 
                        ||
                        !FolderKeyGrantIdentity
                         .FingerprintsMatch
                          (
                              env.RecipientPublicKeyFingerprint,
                              recipient
                                  .PublicKeyFingerprint
                          )
                    )
                    {
                        await transaction.RollbackAsync(request.HttpContext.RequestAborted);
                        return Results
                            .Problem
                             (
                                 "Refresh pending grants and seal a new envelope to the current recipient key.",
                                 statusCode:
                                 StatusCodes
                                     .Status409Conflict,
                                 title:
                                 "Recipient key changed",
                                 extensions:
                                 new
                                     Dictionary<
                                         string,
                                         object?>
                                 {
                                     [
                                         "reasonCode"
                                     ]
                                     = "account_key_recipient_identity_stale"
                                 }
                             );
                    }
                }

                // The stored count grows only when UpsertAsync returns true, so it can be lower
                // than the number of envelopes sent even when the batch commits.
                bool
                    upserted = await AccountKeyEnvelopeStore.UpsertAsync(connection, transaction, session.UserId, payload.KeyVersion, env, recipient, DateTimeOffset.UtcNow, request.HttpContext.RequestAborted);
                if (upserted)
                {
                    stored++;
                }
            }

            // The commit happens only after every envelope has passed validation.
            await transaction.CommitAsync(request.HttpContext.RequestAborted);
            return Results.Ok
            (
                new
                {
                    stored
                }
            );
        }

        /// <summary>
        /// Returns the calling device's envelope for the requested key version, or for the user's
        /// current version when none is given. It answers 204 when no envelope exists.
        /// </summary>
        internal async Task<IResult>
            GetAccountKeyEnvelopeAsync
            (
                HttpRequest request, 
                int?
                keyVersion
            )
        {
            var accountCheck = await RequireAccountAsync(request, metadataDbPath);
            (AuthAccessValidation _session, IResult? _failure) = accountCheck;
            AuthAccessValidation session = _session;
            IResult? failure = _failure;
            if (failure is not null)
            {
                return failure;
            }

            // Default to the user's current key version.
            int resolvedVersion;
            if (keyVersion.HasValue)
            {
                // An explicit version is used as given, with no range check.
                resolvedVersion = keyVersion.Value;
            }
            else
            {
                // The current version is read on its own connection outside any transaction. A
                // missing row or NULL value gives 0.
                await using var userConn = ServerDb.Create(metadataDbPath);
                await userConn.OpenAsync();
                var userCmd = userConn.CreateCommand();
                userCmd.CommandText = "SELECT clipboard_key_version FROM users WHERE id = @id LIMIT 1;";
                userCmd.AddParam("@id", session.UserId);
                var v = await userCmd.ExecuteScalarAsync();
                resolvedVersion = (v is null or DBNull) ? 0 : Convert.ToInt32(v);
            }

            await using var connection = ServerDb.Create(metadataDbPath);
            await connection.OpenAsync();
            // The lookup is keyed by the session's own user and device id, so a device can fetch
            // only envelopes addressed to itself.
            StoredAccountKeyEnvelope?
                envelope = await AccountKeyEnvelopeStore.GetCurrentAsync(connection, session.UserId, session.DeviceId, resolvedVersion, request.HttpContext.RequestAborted);
            if (envelope is null)
            {
                return Results.NoContent
                (
                );
            }

            return Results.Ok
            (
                new
                {
                    keyVersion = envelope.KeyVersion,
                    ephemeralPublicKey = envelope.EphemeralPublicKey,
                    ciphertext = envelope.Ciphertext,
                    nonce = envelope.Nonce,
                    envelopeFingerprint = envelope
                        .EnvelopeFingerprint,
                    recipientPublicKeyFingerprint = envelope
                        .RecipientPublicKeyFingerprint,
                    recipientPublicKeyRevision = envelope
                        .RecipientPublicKeyRevision
                }
            );
        }

        /// <summary>
        /// Acknowledges the calling device's envelope against the user's current key version, read
        /// inside the same transaction. When AcknowledgeAsync returns false, the handler rolls back
        /// and answers 409 with reasonCode account_key_envelope_ack_stale.
        /// </summary>
        internal async Task<IResult>
            AckAccountKeyEnvelopeAsync
            (
                HttpRequest request,
                AckAccountKeyEnvelopeRequest payload
            )
        {
            var accountCheck = await RequireAccountAsync(request, metadataDbPath);
            (AuthAccessValidation _session, IResult? _failure) = accountCheck;
            AuthAccessValidation session = _session;
            IResult? failure = _failure;
            if (failure is not null)
            {
                return failure;
            }

            await using var connection = ServerDb.Create(metadataDbPath);
            await connection.OpenAsync();
            await using var transaction = await connection.BeginTransactionAsync(request.HttpContext.RequestAborted);
            var current = connection.CreateCommand();
            current.Transaction = transaction;
            current.CommandText = "SELECT clipboard_key_version FROM users WHERE id = @id LIMIT 1;";
            current.AddParam("@id", session.UserId);
            object?
                currentValue = await current.ExecuteScalarAsync(request.HttpContext.RequestAborted);
            // As in the upload route, a missing row or NULL column gives version 0, and that value
            // goes to AcknowledgeAsync as the current version.
            int
                currentVersion = currentValue is null or DBNull
                    ? 0
                    : Convert.ToInt32(currentValue);
            bool
                acknowledged = await AccountKeyEnvelopeStore.AcknowledgeAsync(connection, transaction, session.UserId, session.DeviceId, currentVersion, payload, DateTimeOffset.UtcNow, request.HttpContext.RequestAborted);
            if (!acknowledged)
            {
                await transaction.RollbackAsync(request.HttpContext.RequestAborted);
                return Results.Problem("Fetch and durably import the current envelope before acknowledging it.", statusCode: StatusCodes.Status409Conflict, title: "Account key envelope acknowledgement is stale", extensions: new Dictionary<string, object?> { ["reasonCode"] = "account_key_envelope_ack_stale" });
            }

            await transaction.CommitAsync(request.HttpContext.RequestAborted);
            // The change feed is pulsed only after the commit, so a stale or failed
            // acknowledgement signals nothing.
            FolderChangeFeed.Pulse(FolderChangeFeed.ClipboardUserKey(session.UserId));
            return Results.Ok(new { acknowledged = true });
        }

        /// <summary>
        /// Registers or replaces the device's E2E public key and capability flags in one
        /// transaction. When the key actually changes, it raises the device's key revision and
        /// deletes account and folder key envelopes addressed to the device. Rekey and custody
        /// bookkeeping then run, and custodyRequired is computed after the commit.
        /// </summary>
        internal async Task<IResult>
            PutDeviceE2eKeyAsync
            (
                HttpRequest request, 
                DeviceE2eKeyRequest
                payload
            )
        {
            var accountCheck = await RequireAccountAsync(request, metadataDbPath);
            (AuthAccessValidation _session, IResult? _failure) = accountCheck;
            AuthAccessValidation session = _session;
            IResult? failure = _failure;
            if (failure is not null)
            {
                return failure;
            }

            // A null payload or a blank key gives 400 before any database work.
            if 
            (
                payload is null 
                ||
                string.IsNullOrWhiteSpace
                (
                    payload.E2ePublicKey
                )
            )
            {
                return Results.BadRequest
                       (
                           "e2ePublicKey is required"
                       );
            }

            // The key is trimmed, so surrounding whitespace is neither stored nor counted as a key
            // change.
            string
                newPublicKey = payload.E2ePublicKey.Trim
                                    (
                                    );
            await using var connection = ServerDb.Create(metadataDbPath);
            await connection.OpenAsync();
            // Every write in this handler, including the rekey and custody steps, shares this
            // transaction and commits or rolls back together.
            await using var transaction = await connection.BeginTransactionAsync();
            DateTimeOffset
                keyUpdatedAtUtc = DateTimeOffset.UtcNow;
            // KeyedContentHashSupported is nullable, and only an explicit true enables it.
            ContactClipboardDeviceKeyUpdateResult
                keyUpdate = await ContactClipboardKeysetStore.UpdateActiveDeviceKeyAsync
                                     (
                                         connection,
                                         transaction,
                                         session.UserId,
                                         session.DeviceId,
                                         newPublicKey,
                                         payload.ClipboardE2eSupported,
                                         payload.E2eSupported,
                                         keyUpdatedAtUtc,
                                         keyedContentHashSupported: payload
                                             .KeyedContentHashSupported
                                             ==
                                             true
                                     );
            // When no active device row was updated, the transaction is rolled back and the
            // handler answers 404 naming the session's device id.
            if (!
                keyUpdate.Updated)
            {
                await transaction.RollbackAsync();
                return Results.NotFound(new { error = "device_not_found", deviceId = session.DeviceId });
            }

            // Raising the revision makes envelopes bound to the old revision fail the exact
            // revision comparison in PutAccountKeyEnvelopesAsync. The update only touches an
            // unrevoked device owned by this user.
            if (keyUpdate.KeyChanged)
            {
                var revisionCommand = connection.CreateCommand();
                revisionCommand.Transaction = transaction;
                revisionCommand.CommandText = @"UPDATE devices
SET e2e_public_key_revision = e2e_public_key_revision + 1
WHERE id = @id AND user_id = @user_id AND revoked_at_utc IS NULL;";
                revisionCommand.AddParam("@id", session.DeviceId);
                revisionCommand.AddParam("@user_id", session.UserId);
                await revisionCommand.ExecuteNonQueryAsync
                (
                    request.HttpContext
                        .RequestAborted
                );
                // Account key and folder key envelopes addressed to this device are deleted. Until
                // new ones are uploaded, GetAccountKeyEnvelopeAsync returns 204 for this device.
                var envelopes = connection.CreateCommand();
                envelopes.Transaction = transaction;
                envelopes.CommandText = "DELETE FROM account_key_envelopes WHERE target_device_id = @id;";
                envelopes.AddParam("@id", session.DeviceId);
                await envelopes.ExecuteNonQueryAsync();
                var grantEnvelopes = connection.CreateCommand();
                grantEnvelopes.Transaction = transaction;
                grantEnvelopes.CommandText = "DELETE FROM folder_key_envelopes WHERE target_device_id = @id;";
                grantEnvelopes.AddParam("@id", session.DeviceId);
                await grantEnvelopes.ExecuteNonQueryAsync();
            }

            // These two calls run whether or not the key changed, and they receive both the
            // previous and the new key to make that comparison themselves.
            await ContactClipboardKeysetStore.MarkRekeyRequiredForDeviceKeyChangeAsync(connection, transaction, session.UserId, session.DeviceId, keyUpdate.PreviousPublicKey, newPublicKey, keyUpdatedAtUtc, default(CancellationToken));
            await DeviceCustodyProof.TrustKeyChangeAsync(connection, transaction, session.UserId, session.DeviceId, keyUpdate.PreviousPublicKey, newPublicKey, keyUpdatedAtUtc, default(CancellationToken));
            await transaction.CommitAsync();
            // Custody status is read after the commit from the database path, so it reflects the
            // writes just made.
            bool
                custodyRequired = await DeviceCustodyProof.IsRequiredAsync
                    (
                        metadataDbPath,
                        session.UserId,
                        session.DeviceId
                    );
            // The updated count is always 1 on this path, because a failed update already returned
            // 404.
            return Results.Ok
            (
                new
                {
                    updated = 1,
                    deviceId = session.DeviceId,
                    keyChanged = keyUpdate.KeyChanged,
                    custodyRequired
                }
            );
        }

        // Lets a device prove it still holds the private key behind the public key it has registered.
        internal async Task<IResult> ProveDeviceKeyAsync(HttpRequest request, DeviceKeyProofPayload payload)
        {
            var accountCheck = await RequireAccountAsync(request, metadataDbPath);
            (AuthAccessValidation _session, IResult? _failure) = accountCheck;
            AuthAccessValidation session = _session;
            IResult? failure = _failure;
            if (failure is not null)
            {
                return failure;
            }

            // One timestamp serves both the challenge consumption and the MayProveAsync check, so
            // both judge expiry against the same instant.
            DateTimeOffset
                nowUtc = DateTimeOffset.UtcNow;
            using ConsumedDeviceKeyProof?
                proof = ConsumedDeviceKeyProof.From(deviceKeyChallenges, payload, session.DeviceId, "custody-proof", nowUtc, ConsumedDeviceKeyProof.KeyProofOrigins(request.Host.Value, options.PublicUrl));
            // The proof is built from a stored challenge for this device with the "custody-proof"
            // purpose and the origins derived from the request host and PublicUrl. A null result
            // means no usable challenge, and the handler answers 400 challenge_invalid.
            if (proof is null)
            {
                return ProofFailure
                (
                    StatusCodes.Status400BadRequest,
                    "challenge_invalid",
                    "The challenge is missing, expired or used."
                );
            }

            await using var connection = ServerDb.Create(metadataDbPath);
            await connection.OpenAsync();
            // On SQLite, BeginTransaction(deferred: false) takes the write lock at the start
            // instead of at the first write. Other backends use the default transaction.
            SqliteConnection? sqliteConnection = connection as SqliteConnection;
            await using var transaction = sqliteConnection is not null
                ? sqliteConnection.BeginTransaction(deferred: false)
                : await connection.BeginTransactionAsync();
            // When locking the account fails, the handler answers 404. The transaction is not
            // committed, and its await using disposal ends it.
            bool
                locked = await ContactClipboardKeysetStore.LockAccountAuthoritiesAsync(connection,
                    transaction,
                    new[] { session.UserId });
            if (!locked)
            {
                return Results.NotFound(new { error = "device_not_found", deviceId = session.DeviceId });
            }

            await using var read = connection.CreateCommand();
            read.Transaction = transaction;
            // On Postgres, FOR UPDATE locks the device row for the rest of the transaction. SQLite
            // relies on the immediate transaction opened above.
            read.CommandText = "SELECT e2e_public_key FROM devices\n" +
                "WHERE id = @id AND user_id = @user_id AND revoked_at_utc IS NULL" +
                (ServerDb.Backend == DbBackend.Postgres ? " FOR UPDATE" : string.Empty) + ";";
            read.AddParam("@id", session.DeviceId);
            read.AddParam("@user_id", session.UserId);
            object? storedValue = await read.ExecuteScalarAsync();
            // A NULL column or a missing row gives a null key, and that null is passed to Verify.
            string? storedKey = storedValue as string;
            // A proof that does not verify against the stored key is logged as a telemetry notice
            // and answered with 403 key_proof_invalid.
            if (!proof.Verify
                    (
                        storedKey
                    ))
            {
                Telemetry.CaptureNotice("A device key proof did not match the key on the caller's own device row.", "server-auth", new[] { "device-key-proof-mismatch" });
                return ProofFailure(StatusCodes.Status403Forbidden, "key_proof_invalid", "The proof does not match this device's key.");
            }

            // MayProveAsync can refuse a key that verifies. The refusal is reported with the time
            // the device's custody was suspended, and the handler answers 409
            // key_replacement_needs_approval.
            if 
            (
                !await DeviceCustodyProof.MayProveAsync
                 (
                     connection,
                     transaction,
                     contactClipboardRelayDomain,
                     session.UserId,
                     session.DeviceId,
                     storedKey,
                     nowUtc,
                     default ( CancellationToken )
                 )
            )
            {
                string
                    enquiry = session.DeviceId;
                DateTimeOffset?
                    suspendedSince = await
                        DeviceCustodyProof.ReadSuspendedSinceAsync
                        (
                            connection,
                            transaction,
                            session.UserId,
                            session.DeviceId
                        );

                DeviceCustodyProof.ReportRefusal
                (
                    "A device key proof was for a key a custody-suspended session published; it needs another device's approval.",
                    "server-auth",
                    "device-key-proof-replacement-unapproved",
                    enquiry,
                    suspendedSince,
                    nowUtc
                );
                return ProofFailure
                (
                    StatusCodes.Status409Conflict,
                    "key_replacement_needs_approval",
                    "This device's key changed after an unproven sign-in. Approve it on another device."
                );
            }

            // The proven key is recorded and committed only after both verification and approval
            // pass. That is why the response can state custodySuspended as false.
            await DeviceCustodyProof.RecordProvenKeyAsync
            (
                connection,
                transaction,
                session.UserId,
                session.DeviceId,
                storedKey,
                default ( CancellationToken )
            );
            await transaction.CommitAsync
            (
            );

            return Results.Ok
            (
                new
                {
                    deviceId = session.DeviceId,
                    custodySuspended = false
                }
            );
        }
    }
}
