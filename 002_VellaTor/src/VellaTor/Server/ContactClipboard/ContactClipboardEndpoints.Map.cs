/*
 * Registers the contact-clipboard HTTP routes on the web application: reading, publishing and
 * resetting the caller's own key set, exchanging device grants between devices of one account, and
 * reading a mutual contact's key set. Each handler runs inside WithBoundDeviceAsync, or
 * WithSessionAsync for the contact read, which hands it a session carrying UserId and DeviceId.
 * The handler then calls the keyset, offer or quarantine stores with the metadata database path
 * and relay domain taken from the shared dependencies. Store outcomes become JSON bodies or Error
 * responses, and after a successful key change any configured notify callback is awaited before
 * the response is built.
 */
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Crypto;

namespace VellaTor.Server.ContactClipboard;

internal static partial class ContactClipboardEndpoints {
    /// <summary>
    /// Both arguments are checked before any route is mapped, so a null fails at startup instead of
    /// on a request. The dependencies instance is captured by every handler closure below, and the
    /// same app is returned so registration can be chained.
    /// </summary>
    internal static WebApplication MapContactClipboardEndpoints(this WebApplication app, Dependencies dependencies) {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(dependencies);

        // GET of the caller's own key set has three outcomes: 404 when nothing is stored, 409 when
        // a rekey is pending and was not asked for, and otherwise a projection whose extra fields
        // depend on whether State is "current".
        app.MapGet("/contact-clipboard/v1/me/keyset", async (HttpRequest request, CancellationToken cancellationToken) =>
            await WithBoundDeviceAsync(request, dependencies, async session => {
                var current = await ContactClipboardKeysetStore.LoadOwnerAsync(
                    dependencies.MetadataDbPath,
                    dependencies.RelayDomain,
                    session.UserId,
                    cancellationToken);
                // The owner lookup is scoped to this relay domain and the session's user, so a set
                // stored under another domain also yields this 404.
                if (current is null) return Error(404, "not_found", false);
                // includeRekey is compared case-insensitively, so ?includeRekey=TRUE passes, while
                // a missing or different value gives 409. A rekey_required set that passes falls
                // into the non-current branch below.
                if (string.Equals(current.State, "rekey_required", StringComparison.Ordinal) &&
                    !string.Equals((string?)request.Query["includeRekey"], "true", StringComparison.OrdinalIgnoreCase)) {
                    // A pending rekey is only served when the caller explicitly asks for it.
                    return Error(409, "rekey_required", false);
                }
                // Any non-current set is served as the plain projection plus the orphan-rekey
                // hint and the live custody holder summary; custody is not attached.
                if (!string.Equals(current.State, "current", StringComparison.Ordinal)) {
                    // The projection is serialized to a mutable JsonObject with the same
                    // JsonOptions so extra fields can sit beside the projected ones.
                    var projectedBackup = JsonSerializer.SerializeToNode(ProjectKeySet(current), JsonOptions)!.AsObject();
                    // The client needs the recovery hint on this read to decide whether to
                    // offer a continuity rekey.
                    try {
	                        // Available is written whenever the read succeeds, while the timestamp
	                        // field is added only when the store returns one. It is written as the
	                        // round-trip "O" format of the UTC value, ending in Z.
	                        var backupHint = await ContactClipboardKeysetStore.GetOrphanRekeyHintAsync(
	                            dependencies.MetadataDbPath, dependencies.RelayDomain,
	                            session.UserId, session.DeviceId, DateTimeOffset.UtcNow, cancellationToken);
	                        projectedBackup[OrphanRekeyAvailableField] = backupHint.Available;
	                        if (backupHint.AvailableAtUtc is { } backupAt)
	                            projectedBackup[OrphanRekeyAvailableAtField] =
	                                backupAt.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
	                    } catch (Exception exception) when (exception is DbException or FormatException or CryptographicException or InvalidDataException) {
	                        // A missing hint means "not known possible": the picker simply
	                        // offers no rekey gesture this pass.
	                        Telemetry.CaptureError("[contact-clipboard] orphan rekey hint for GET me/keyset failed", exception);
                        }
                        // Fail open: on a read error the holder fields are omitted, never fabricated.
                        try {
	                        (bool HasAnyLiveHolder, bool HasOtherLiveHolder) backupSummary = await ContactClipboardKeysetStore.ReadLiveCustodyHolderSummaryAsync(
	                            dependencies.MetadataDbPath, current, session.DeviceId,
	                            DateTimeOffset.UtcNow, cancellationToken);
	                        // Both holder flags are written together and only when the summary
	                        // read succeeds, so a client never sees one without the other.
	                        projectedBackup["hasAnyLiveCustodyHolder"] = backupSummary.HasAnyLiveHolder;
	                        projectedBackup["hasOtherLiveCustodyHolder"] = backupSummary.HasOtherLiveHolder;
	                    } catch (DbException exception) {
	                        Telemetry.CaptureError("[contact-clipboard] holder summary read for GET me/keyset failed", exception);
                    }
                    // Returned with status 200 whatever the two optional reads produced.
                    return Results.Json(projectedBackup);
                }
                // Declared outside the try so both are definitely assigned afterwards; the catch
                // returns, so the code below runs only when both reads succeeded.
                ContactClipboardCallerCustody custody;
                (bool HasAnyLiveHolder, bool HasOtherLiveHolder) usage;
                // Custody comes from the offer store and the holder summary from the keyset store;
                // a DbException in either drops both.
                try {
                    custody = await ContactClipboardOfferStore.ReadCallerCustodyAsync(
                        dependencies.MetadataDbPath, dependencies.RelayDomain,
                        session.UserId, session.DeviceId, cancellationToken);
                    usage = await ContactClipboardKeysetStore.ReadLiveCustodyHolderSummaryAsync(
                        dependencies.MetadataDbPath, current, session.DeviceId,
                        DateTimeOffset.UtcNow, cancellationToken);
                } catch (DbException exception) {
                    // Degrade to the plain projection without custody fields instead of a 500.
                    Telemetry.CaptureError("[contact-clipboard] custody read for GET me/keyset failed", exception);
                    // This fallback carries none of the custody, holder, quarantine or orphan-hint
                    // fields.
                    return Results.Json(ProjectKeySet(current));
                }
                var projected = JsonSerializer.SerializeToNode(ProjectKeySet(current), JsonOptions)!.AsObject();
                // Only Granted maps to CustodyGranted; every other custody value is reported as
                // approval required.
                projected["custody"] = custody == ContactClipboardCallerCustody.Granted
                    ? CustodyGranted : CustodyApprovalRequired;
                projected["hasAnyLiveCustodyHolder"] = usage.HasAnyLiveHolder;
                projected["hasOtherLiveCustodyHolder"] = usage.HasOtherLiveHolder;
                // Quarantine end: present only while a quarantine is open for this device.
                try {
                    // A separate try, so a failed quarantine read drops only this field and keeps
                    // the custody fields already written.
                    var quarantineEnd = await ContactKeyQuarantine.ReadEndsAtAsync(
                        dependencies.MetadataDbPath, session.UserId, session.DeviceId,
                        DateTimeOffset.UtcNow, cancellationToken);
                    if (quarantineEnd is { } unlocksAt)
                        projected["quarantineEndsAtUtc"] = unlocksAt.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
                } catch (DbException exception) {
                    Telemetry.CaptureError("[contact-clipboard] quarantine read for GET me/keyset failed", exception);
                }
                // Orphan recovery hint for a device without custody, so the client can tell
                // an orphaned device from a plain approval wait. On a read error the hint is
                // omitted.
                if (custody != ContactClipboardCallerCustody.Granted) {
                    // Catches the same four exception kinds as the non-current branch; any other
                    // exception is not handled here.
                    try {
	                        var orphanHint = await ContactClipboardKeysetStore.GetOrphanRekeyHintAsync(
	                            dependencies.MetadataDbPath, dependencies.RelayDomain,
	                            session.UserId, session.DeviceId, DateTimeOffset.UtcNow, cancellationToken);
	                        projected[OrphanRekeyAvailableField] = orphanHint.Available;
	                        if (orphanHint.AvailableAtUtc is { } orphanAvailableAt)
	                            projected[OrphanRekeyAvailableAtField] =
	                                orphanAvailableAt.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
	                    } catch (Exception exception) when (exception is DbException or FormatException
	                        or CryptographicException or InvalidDataException) {
	                        Telemetry.CaptureError("[contact-clipboard] orphan rekey hint for GET me/keyset failed", exception);
	                    }
                }
                // By this point custody and both holder flags are always present, while the
                // quarantine end and hint fields may be absent.
                return Results.Json(projected);
            }));

        // PUT publishes a candidate key set: parse it, publish with the expected directory
        // revision and grant epoch, return any typed refusal, send at most one notice, then map
        // the mutation to a response.
        app.MapPut("/contact-clipboard/v1/me/keyset", async (HttpRequest request, CancellationToken cancellationToken) =>
            await WithBoundDeviceAsync(request, dependencies, async session => {
                // The payload! dereferences below rely on TryParseKeySet accepting only a payload
                // that is present.
                var payload = await ReadPayloadAsync<ContactClipboardKeySetPutRequest>(request, cancellationToken);
                if (!TryParseKeySet(payload, dependencies.RelayDomain, out var candidate))
                    return Error(400, "invalid_request", false);
                // The store decides the mutation from the caller's expectations and the
                // owner-intent and recovery flags carried in the command.
                var result = await ContactClipboardKeysetStore.PublishAsync(
                    dependencies.MetadataDbPath,
                    new ContactClipboardPublishCommand(session.UserId, session.DeviceId, candidate,
                        payload!.ExpectedDirectoryRevision, payload.ExpectedGrantEpoch,
                        payload.ExplicitOwnerIntent, payload.ReplaceOrphanedKeySet,
                        payload.AllowNoLiveHolderRecovery),
                    DateTimeOffset.UtcNow,
                    cancellationToken);
                // A non-null refusal is returned at once, ahead of both notification and mutation
                // mapping.
                var refusal = TypedKeyRefusal(result);
                if (refusal is not null) return refusal;
                // Notices are sent only when the store reports Updated; Created, Unchanged and
                // refusals send none.
                if (result.Mutation == ContactClipboardDirectoryMutation.Updated) {
                    // An orphan rotation gets its own notice instead of the
                    // contact-key-replaced notice that every other rotation sends.
	                    var isOrphanRekey = result.Record?.LastResetId is { } lastResetId &&
	                        string.Equals(lastResetId,
	                        ContactClipboardKeysetStore.OrphanRekeyMarker(session.DeviceId),
	                        StringComparison.Ordinal);
	                    // An orphan rekey is recognised when the stored record's LastResetId
	                    // equals the marker for this device. If NotifyOrphanRekey is unset, an
	                    // orphan rekey sends nothing, because the else branch requires a
	                    // non-orphan rekey. The key-replaced notice is skipped when
	                    // ReplacementCauseWasEmailed reports the replaced reset marker as already
	                    // emailed, or when NotifyKeyChange is unset.
	                    if (isOrphanRekey && dependencies.NotifyOrphanRekey is not null)
	                        await dependencies.NotifyOrphanRekey(session.UserId, session.DeviceId, DateTimeOffset.UtcNow);
	                    else if (!isOrphanRekey && !ReplacementCauseWasEmailed(result.ReplacedResetMarker) &&
	                        dependencies.NotifyKeyChange is { } notifyKeyReplaced) {
	                        // The notice is awaited, so a slow or throwing callback delays or
	                        // fails the response.
	                        await notifyKeyReplaced(session.UserId, session.DeviceId,
	                            ContactKeyNoticeKeyReplaced, DateTimeOffset.UtcNow);
	                    }
                }
                // Unauthorized is resolved by UnauthorizedOrApprovalRequiredAsync with fresh-join
                // activation attempted. Every other mutation goes to DirectoryMutationResult
                // together with the expectations and the candidate.
                return result.Mutation == ContactClipboardDirectoryMutation.Unauthorized
                    ? await UnauthorizedOrApprovalRequiredAsync(
                        dependencies.MetadataDbPath,
                        dependencies.RelayDomain,
                        session,
                        cancellationToken,
                        attemptFreshJoinActivation: true)
                    : DirectoryMutationResult(result, payload!.ExpectedDirectoryRevision, payload.ExpectedGrantEpoch, candidate);
            }));

        // POST reset replaces the key set under a client-chosen reset id, with the same refusal,
        // notice and response flow as publishing.
        app.MapPost("/contact-clipboard/v1/me/keyset/reset", async (HttpRequest request, CancellationToken cancellationToken) =>
            await WithBoundDeviceAsync(request, dependencies, async session => {
                var payload = await ReadPayloadAsync<ContactClipboardKeySetResetRequest>(request, cancellationToken);
                // Every check must pass: the relay domain must match exactly, the reset id must be
                // a canonical GUID, both expectations must be positive and ExplicitOwnerIntent
                // must be true. For example, an ExpectedGrantEpoch of 0 yields 400 before the
                // store is touched.
                if (payload is null ||
                    !string.Equals(payload.RelayDomain, dependencies.RelayDomain, StringComparison.Ordinal) ||
                    !TryParseCanonicalGuid(payload.ResetId, out var resetId) ||
                    payload.ExpectedDirectoryRevision <= 0L ||
                    payload.ExpectedGrantEpoch <= 0L || !payload.ExplicitOwnerIntent) {
                    return Error(400, "invalid_request", false);
                }
                // Unlike publishing, the reset command carries the relay domain and the
                // manual-reset flag explicitly.
                var result = await ContactClipboardKeysetStore.ResetAsync(
                    dependencies.MetadataDbPath,
                    new ContactClipboardResetCommand(dependencies.RelayDomain, session.UserId, session.DeviceId,
                        resetId, payload.ExpectedDirectoryRevision, payload.ExpectedGrantEpoch,
                        payload.ExplicitOwnerIntent, payload.AllowNoLiveHolderRecovery,
                        payload.ManualContactKeyReset),
                    DateTimeOffset.UtcNow,
                    cancellationToken);
                var refusal = TypedKeyRefusal(result);
                if (refusal is not null) return refusal;
                // Resets the store marks as self-heal send no notice; otherwise
                // ManualContactKeyReset picks the manual-reset notice over the plain reset notice.
                if (result.Mutation == ContactClipboardDirectoryMutation.Updated && !result.SelfHealReset &&
                    dependencies.NotifyKeyChange is { } notifyKeyChange) {
                    // Self-healing resets are not announced.
                    await notifyKeyChange(
                        session.UserId,
                        session.DeviceId,
                        payload.ManualContactKeyReset ? ContactKeyNoticeManualReset : ContactKeyNoticeReset,
                        DateTimeOffset.UtcNow);
                }
                // Same mapping as publishing, except no candidate is passed to
                // DirectoryMutationResult.
                return result.Mutation == ContactClipboardDirectoryMutation.Unauthorized
                    ? await UnauthorizedOrApprovalRequiredAsync(
                        dependencies.MetadataDbPath,
                        dependencies.RelayDomain,
                        session,
                        cancellationToken,
                        attemptFreshJoinActivation: true)
                    : DirectoryMutationResult(result, payload.ExpectedDirectoryRevision, payload.ExpectedGrantEpoch);
            }));

        // Devices of this account that are waiting for a device grant from the caller.
        app.MapGet("/contact-clipboard/v1/me/device-grants/pending", async (HttpRequest request, CancellationToken cancellationToken) =>
            await WithBoundDeviceAsync(request, dependencies, async session => {
                // Lists devices waiting for a grant, together with the directory revision, grant
                // epoch and key-set hash that the granting device must build against.
                try {
                    var pending = await ContactClipboardKeysetStore.ListPendingAutoDeviceGrantsAsync(
                        dependencies.MetadataDbPath, dependencies.RelayDomain, session.UserId,
                        session.DeviceId, DateTimeOffset.UtcNow, cancellationToken);
                    // Each device is projected to just its id and public key, whatever else the
                    // store returns.
                    return Results.Json(new {
                        pending.DirectoryRevision,
                        pending.GrantEpoch,
	                        pending.KeySetHash,
	                        Devices = pending.Devices.Select(device => new {
	                            device.DeviceId, device.E2ePublicKey }).ToArray() });
	                } catch (DbException exception) {
	                    Telemetry.CaptureError("[contact-clipboard] pending auto-grants read failed", exception);
	                    // Only database failures become this retryable 503; other exceptions are
	                    // not caught here.
	                    return Error(503, "temporarily_unavailable", true);
	                }
            }));
        // PUT stores grants that the caller device made for other devices, then notifies the new
        // recipients.
        app.MapPut("/contact-clipboard/v1/me/device-grants/auto", async (HttpRequest request, CancellationToken cancellationToken) =>
            await WithBoundDeviceAsync(request, dependencies, async session => {
                var payload = await ReadPayloadAsync<ContactClipboardAutoDeviceGrantsPutRequest>(request, cancellationToken);
                // At most 32 grants are accepted per request and an empty array is allowed, so 33
                // grants yields 400.
                if (payload is null || payload.ExpectedDirectoryRevision <= 0L ||
                    payload.Grants is null || payload.Grants.Length > 32) {
                    return Error(400, "invalid_request", false);
                }
                var grants = new List<ContactClipboardDeviceGrantEnvelope>(payload.Grants.Length);
                // All or nothing: one grant that fails parsing rejects the whole request before
                // the store is called.
                foreach (var wire in payload.Grants) {
                    if (!TryParseAutoGrant(wire, dependencies.RelayDomain, session.DeviceId, out var grant))
                        return Error(400, "invalid_request", false);
                    grants.Add(grant);
                }
                try {
                    var result = await ContactClipboardKeysetStore.PutAutoDeviceGrantsAsync(
                        dependencies.MetadataDbPath, dependencies.RelayDomain, session.UserId,
                            session.DeviceId, payload.ExpectedDirectoryRevision, grants, DateTimeOffset.UtcNow, cancellationToken);
                    // The notice fires whenever the store reports new recipients, before the
                    // mutation is mapped to a response.
                    if (result.NewRecipients is { Count: > 0 } && dependencies.NotifyAutoGrant is { } notify)
                        await notify(session.UserId, session.DeviceId, result.NewRecipients, DateTimeOffset.UtcNow);
                    // Created and Unchanged both return the Saved value; Unavailable maps to 400
                    // and any unlisted mutation to a retryable 503.
                    return result.Mutation switch {
                        ContactClipboardDirectoryMutation.Created or ContactClipboardDirectoryMutation.Unchanged =>
                        Results.Json(new { result.Saved }),
                        ContactClipboardDirectoryMutation.Unauthorized =>
                        await UnauthorizedOrApprovalRequiredAsync(
                            dependencies.MetadataDbPath,
                            dependencies.RelayDomain,
                            session,
                            cancellationToken,
                            attemptFreshJoinActivation: true),
                        ContactClipboardDirectoryMutation.Conflict => Error(409, "state_conflict", false),
                        ContactClipboardDirectoryMutation.Unavailable => Error(400, "invalid_request", false),
                        _ => Error(503, "temporarily_unavailable", true),
                    };
                } catch (DbException exception) {
                    Telemetry.CaptureError("[contact-clipboard] saving auto device grants failed", exception);
                    return Error(503, "temporarily_unavailable", true);
                }
            }));
        // The caller device fetches a grant addressed to it, and the store may acknowledge it
        // during the same call.
        app.MapGet("/contact-clipboard/v1/me/device-grant", async (HttpRequest request, CancellationToken cancellationToken) =>
            await WithBoundDeviceAsync(request, dependencies, async session => {
                try {
                    var fetch = await ContactClipboardKeysetStore.TryAutoAcknowledgeFetchAsync(
                        dependencies.MetadataDbPath, dependencies.RelayDomain, session.UserId,
                        session.DeviceId, DateTimeOffset.UtcNow, cancellationToken);
                    // Found with a null Grant falls through to the default 401, as does any
                    // unlisted status.
                    return fetch.Status switch {
                        ContactClipboardAutoGrantFetchStatus.Found when fetch.Grant is not null =>
                            Results.Json(ProjectGrant(fetch.Grant)),
                        ContactClipboardAutoGrantFetchStatus.NoContent => Results.NoContent(),
                        ContactClipboardAutoGrantFetchStatus.ProofRequired =>
                            Error(409, DeviceKeyProofRequiredCode, false),
                        _ => Error(401, "unauthorized", false),
                    };
                } catch (DbException exception) {
                    Telemetry.CaptureError("[contact-clipboard] loading auto device grant failed", exception);
                    return Error(503, "temporarily_unavailable", true);
                }
            }));
        // A device marks a grant it received as completed.
        app.MapPost("/contact-clipboard/v1/me/device-grants/{joinRequestId}/completed", async (HttpRequest request, string joinRequestId, CancellationToken cancellationToken) =>
            await WithBoundDeviceAsync(request, dependencies, async session => {
                // A malformed id gets the same 404 as an unknown one.
                if (!TryParseJoinRequestId(joinRequestId, out var grantId))
                    return Error(404, "not_found", false);
                // This store call has no catch here, unlike the neighbouring grant reads.
                var cleared = await ContactClipboardKeysetStore.MarkDeviceGrantCompletedAsync(
                    dependencies.MetadataDbPath, dependencies.RelayDomain, session.UserId,
                            session.DeviceId, grantId, DateTimeOffset.UtcNow, cancellationToken);
                // Anything not cleared gets the generic 404.
                return cleared ? Results.NoContent() : Error(404, "not_found", false);
            }));
        app.MapPut("/contact-clipboard/v1/me/device-grants/{joinRequestId}", async (HttpRequest request, string joinRequestId, CancellationToken cancellationToken) =>
            await WithBoundDeviceAsync(request, dependencies, async session => {
				// A null payload is passed on, so validating it is left to PutDeviceGrantAsync.
				var payload = await ReadPayloadAsync<ContactClipboardDeviceGrantPutRequest>(request, cancellationToken);
				return await PutDeviceGrantAsync(request, session, joinRequestId, payload, dependencies, cancellationToken);
            }));
        // The granting device reads back the stored grant envelope.
        // Malformed or unknown ids get a coarse 404.
        app.MapGet("/contact-clipboard/v1/me/device-grants/{joinRequestId}", async (HttpRequest request, string joinRequestId, CancellationToken cancellationToken) =>
            await WithBoundDeviceAsync(request, dependencies, async session => {
                if (!TryParseJoinRequestId(joinRequestId, out var grantId))
                    return Error(404, "not_found", false);
                try {
                    // nowUtc is passed by name after the cancellation token.
                    var grant = await ContactClipboardKeysetStore.LoadDeviceGrantAsync(
                        dependencies.MetadataDbPath, dependencies.RelayDomain, session.UserId,
                            session.DeviceId, grantId, cancellationToken,
							nowUtc: DateTimeOffset.UtcNow);
                    // An id that parses but has no stored grant for this user and device returns
                    // 404.
                    return grant is null ? Error(404, "not_found", false) : Results.Json(ProjectGrant(grant));
                } catch (Exception exception) when (exception is FormatException or CryptographicException or InvalidDataException) {
                    // A stored but unreadable grant is reported as a transient 503, not as
                    // a 404 that would claim nothing was stored.
                    Telemetry.CaptureError(
                        "[contact-clipboard] grant projection failed; the sender is told to retry " +
                        "a request that cannot succeed until the stored grant is repaired",
                        exception);
                    return Error(503, "temporarily_unavailable", true);
                }
            }));
        // A device polls the status of a join request by id; malformed or
        // unknown ids get a coarse 404.
        app.MapGet("/contact-clipboard/v1/me/device-grants/{joinRequestId}/status", async (HttpRequest request, string joinRequestId, CancellationToken cancellationToken) =>
            await WithBoundDeviceAsync(request, dependencies, async session => {
                if (!TryParseJoinRequestId(joinRequestId, out var requestId))
                    return Error(404, "not_found", false);
                // The lookup uses only the user and request id, not the caller's device id, so any
                // device of the account can poll any of its requests.
                var state = await ContactClipboardKeysetStore.ReadDeviceGrantStateAsync(
                    dependencies.MetadataDbPath, dependencies.RelayDomain, session.UserId,
                    requestId, cancellationToken);
                // The state is wrapped in an object with a single State field.
                return state is null
                    ? Error(404, "not_found", false)
                    : Results.Json(new { State = state });
            }));

        // Runs under WithSessionAsync rather than the bound-device wrapper; only the session's
        // UserId is used.
        app.MapGet("/contact-clipboard/v1/contacts/{participantId}/keyset", async (HttpRequest request, string participantId, CancellationToken cancellationToken) =>
            await WithSessionAsync(request, dependencies, async session => {
                // A malformed participant id gets the same 404 as a participant who is not a
                // mutual contact.
                if (!TryParseCanonicalGuid(participantId, out var contactId)) return Error(404, "not_found", false);
                var contact = await ContactClipboardKeysetStore.LoadMutualContactAsync(
                    dependencies.MetadataDbPath, dependencies.RelayDomain, session.UserId, contactId, cancellationToken);
                // A mutual contact's set is projected with ProjectKeySet, without the custody or
                // hint fields of the owner read.
                return contact is null ? Error(404, "not_found", false) : Results.Json(ProjectKeySet(contact));
            }));
        // Returned for chaining after all routes are registered.
        return app;
    }
}
