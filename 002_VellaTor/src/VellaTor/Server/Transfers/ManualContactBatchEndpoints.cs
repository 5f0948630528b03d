/*
 * Serves the HTTP API for contact batches. A sender registers a capability, checks a recipient,
 * creates a batch from signed per-item admissions, uploads each item's ciphertext and commits the
 * batch as an offer; the recipient lists offers, accepts with a signed claim, downloads items and
 * acknowledges them with signed receipts, and either party can end the batch. A middleware on the
 * route prefix authenticates the bearer session and stores the session, clock and admission switch
 * in HttpContext.Items, which the handlers read back. Most handlers open their own connection and
 * transaction and call LockedAsync, which checks membership and authority, locks the batch row and
 * applies expiry before re-reading the header, so later checks run against a locked, current
 * state. Refusals are thrown as ManualTransferE2eException and turned into a JSON error by the
 * middleware, with the status chosen by StatusFor.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.ExceptionServices;
using Microsoft.AspNetCore.Http.Features;
using System.Security.Cryptography;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Quota;
using VellaTor.Core.Storage;
using VellaTor.Core.Transfers;

namespace VellaTor.Server.Transfers;

/// <summary>
/// Holds no per-request state in static fields; everything a request needs is passed in or read
/// from HttpContext.Items under the three key objects below.
/// </summary>
internal static class ManualContactBatchEndpoints
{
    /// <summary>
    /// Shared by the middleware's prefix test and every route template, so a change here moves the
    /// whole API together.
    /// </summary>
    private const string Prefix = "/manual-transfer-contact-batches/v1";
    /// <summary>
    /// Plain object instances used as HttpContext.Items keys; compared by reference, they cannot
    /// match a key set by any other component.
    /// </summary>
    private static readonly object SessionItem = new();
    private static readonly object ClockItem = new();
    private static readonly object AdmissionEnabledItem = new();
    /// <summary>
    /// Adds the middleware first and then the routes; the handlers read their session and clock
    /// from Items, so they only work on requests that passed through this middleware.
    /// </summary>
    internal static void Map(
        WebApplication app,
        ManualTransferEndpoints.Dependencies d,
        TimeProvider? timeProvider = null)
    {
        // A test can pass its own TimeProvider; it is stored per request and read back by
        // RequestClock for expiry decisions.
        var clock = timeProvider ?? TimeProvider.System;
        // Read once when the routes are mapped, so each request sees the value the capability had
        // at startup.
        var enabled = ServerCapabilities.IsManualContactBatchEnabled();
        app.Use(async (context, next) =>
        {
            var r = context.Request;
            // Segment matching means a path such as the prefix followed by extra characters
            // without a slash is not treated as part of this API.
            if (!r.Path.StartsWithSegments(Prefix, StringComparison.Ordinal))
            {
                await next(context);
                return;
            }
            // Set before authentication, so error responses for this API also carry no-store.
            context.Response.Headers.CacheControl = "no-store";
            // A failed session check writes its own result and returns without calling next, so no
            // handler runs for an unauthenticated request.
            var (session, failure) = await d.RequireBearerSessionAsync(r, d.metadataDbPath);
            if (failure is not null)
            {
                await failure.ExecuteAsync(context);
                return;
            }
            // These three Items entries are what Session, RequestClock and the admission checks
            // cast back; the casts use the null-forgiving operator and rely on these assignments.
            context.Items[SessionItem] = session;
            context.Items[ClockItem] = clock;
            context.Items[AdmissionEnabledItem] = enabled;
            try
            {
                await next(context);
            }
            catch (ManualTransferE2eException refused) when (!context.Response.HasStarted)
            {
                // Converts a refusal code into a JSON error body with the status from StatusFor;
                // when the response has already started, the filter does not match and the
                // exception propagates.
                await Error(refused.Code, StatusFor(refused.Code)).ExecuteAsync(context);
            }
        });
        // Each handler receives the shared dependencies object; route values and query parameters
        // are bound by name.
        app.MapPut($"{Prefix}/capability", (HttpRequest r) => RegisterAsync(r, d));
        app.MapGet($"{Prefix}/admitted-binding", (HttpRequest r) => AdmittedBindingAsync(r, d));
        app.MapGet($"{Prefix}/preflight",
            (HttpRequest r, string recipientUserId) => PreflightAsync(r, recipientUserId, d));
        app.MapPost(Prefix, (HttpRequest r) => CreateAsync(r, d));
        app.MapGet($"{Prefix}/lookup",
            (HttpRequest r, string clientBatchId) => LookupAsync(r, clientBatchId, d));
        app.MapGet($"{Prefix}/offers",
            (HttpRequest r, int? limit, string? cursor) => OffersAsync(r, limit, cursor, d));
        app.MapGet($"{Prefix}/sent",
            (HttpRequest r, int? limit, string? cursor) => SentAsync(r, limit, cursor, d));
        // The literal segments capability, admitted-binding, preflight, lookup, offers and sent
        // take precedence over the {id} parameter in routing, so they do not reach ManifestAsync.
        app.MapGet($"{Prefix}/{{id}}", (HttpRequest r, string id) => ManifestAsync(r, id, d));
        app.MapGet($"{Prefix}/{{id}}/status",
            (HttpRequest r, string id, string manifestIdentity) =>
                RecipientStatusAsync(r, id, manifestIdentity, d));
        app.MapGet($"{Prefix}/{{id}}/sender-key", (HttpRequest r, string id) => SenderKeyAsync(r, id, d));
        // The int constraint means a non-numeric index does not match this route at all.
        app.MapPost($"{Prefix}/{{id}}/items/{{index:int}}", (HttpRequest r, string id, int index) =>
            UploadAsync(r, id, index, d));
        app.MapPost($"{Prefix}/{{id}}/commit", (HttpRequest r, string id) => CommitAsync(r, id, d));
        app.MapPost($"{Prefix}/{{id}}/accept", (HttpRequest r, string id) => AcceptAsync(r, id, d));
        app.MapGet($"{Prefix}/{{id}}/items/{{index:int}}/download",
            (HttpRequest r, string id, int index) => DownloadAsync(r, id, index, d));
        app.MapPost($"{Prefix}/{{id}}/ack", (HttpRequest r, string id) => AckAsync(r, id, d));
        // Cancel, decline and recall share TerminalAsync; the target string selects both who may
        // act and which prior states are allowed.
        app.MapDelete($"{Prefix}/{{id}}", (HttpRequest r, string id) => TerminalAsync(r, id, "cancelled", d));
        app.MapPost($"{Prefix}/{{id}}/decline", (HttpRequest r, string id) => TerminalAsync(r, id, "declined", d));
        app.MapPost($"{Prefix}/{{id}}/recall", (HttpRequest r, string id) => TerminalAsync(r, id, "recalled", d));
    }

    /// <summary>
    /// Defaults to 409, the same fallback StatusFor uses for unlisted codes.
    /// </summary>
    private static IResult Error(string code, int status = 409) =>
        Results.Json(new { error = code }, statusCode: status);
    /// <summary>
    /// Valid only after the middleware stored the session; the cast would fail on a request that
    /// skipped it.
    /// </summary>
    private static AuthAccessValidation Session(HttpRequest r) =>
        (AuthAccessValidation)r.HttpContext.Items[SessionItem]!;
    private static TimeProvider RequestClock(HttpRequest r) =>
        (TimeProvider)r.HttpContext.Items[ClockItem]!;
    /// <summary>
    /// Every signed object and binding is compared against this one normalized relay origin, so all
    /// handlers derive it the same way from PublicUrl.
    /// </summary>
    private static string Relay(ManualTransferEndpoints.Dependencies d) =>
        ContactClipboardCanonical.NormalizeRelayOrigin(d.options.PublicUrl ?? "");

    /// <summary>
    /// Reads at most max bytes and decodes with the same bound; a null result from the bounded
    /// reader is reported as contact_batch_metadata_too_large, which StatusFor maps to 413.
    /// </summary>
    private static async Task<T> BodyAsync<T>(HttpRequest r, int max)
    {
        var data = await BoundedRequestBodyReader.ReadAsync(
            r.Body, max, r.HttpContext.RequestAborted) ??
            throw new ManualTransferE2eException(
                "contact_batch_metadata_too_large", null, false);
        return ManualContactBatchProtocol.Decode<T>(data, max);
    }

    /// <summary>
    /// The caller owns and disposes the returned connection; if opening fails the connection is
    /// disposed here before the exception is rethrown.
    /// </summary>
    private static async Task<DbConnection> OpenAsync(
        ManualTransferEndpoints.Dependencies d, CancellationToken ct)
    {
        var db = ServerDb.Create(d.metadataDbPath);
        try
        {
            await db.OpenAsync(ct);
        }
        catch
        {
            await db.DisposeAsync();
            throw;
        }

        return db;
    }

    /// <summary>
    /// Every id-based handler goes through this: authorize, optionally re-check the selection, lock
    /// the row, expire it if due, then re-read. The returned header reflects any status change made
    /// by expiry, which the first read cannot show.
    /// </summary>
    private static async Task<ManualContactBatchStore.Header> LockedAsync(
        DbConnection db,
        DbTransaction tx,
        AuthAccessValidation session,
        string id,
        string relay,
        CancellationToken ct,
        bool statusOnly = false,
        TimeProvider? timeProvider = null)
    {
        // The id is checked before any query touches the database; the returned value is not used
        // here.
        ManualTransferE2eProtocol.Id(id);
        var found = await ManualContactBatchStore.ReadHeaderAsync(db, tx, id, ct) ??
            throw new ManualTransferE2eException("contact_batch_not_found", null, false);
        // A user who is neither sender nor recipient gets the same not_found code as for a missing
        // batch, so the two cases look identical to the caller.
        ManualTransferE2eProtocol.Require(session.UserId == found.SenderOwner ||
                session.UserId == found.RecipientOwner,
            "contact_batch_not_found");
        // The last argument is the counterpart: the recipient when the caller is the sender,
        // otherwise the sender.
        await TransferAccountAuthority.RequireActiveSenderAsync(
            db, tx, session.UserId, session.DeviceId, ct,
            session.UserId == found.SenderOwner ? found.RecipientOwner : found.SenderOwner);
        // ManifestAsync, RecipientStatusAsync, OffersAsync and TerminalAsync pass statusOnly;
        // ManifestAsync re-runs the selection check itself for recipients and OffersAsync catches
        // it to report a refusal per batch.
        if (!statusOnly)
            await ManualContactBatchAuthority.RequireSelectionAsync(
                db, tx, found.Selection,
                found.SenderOwner, found.SenderDevice, found.RecipientOwner,
                session.UserId, relay, ct, timeProvider);
        // The lock is taken only after the authority checks pass, and before expiry runs, so
        // expiry and the final read happen under the lock.
        await ManualContactBatchStore.LockAsync(db, tx, id, ct);
        // Uses the injected clock when one is given, so tests can move a batch past its expiry.
        await ManualContactBatchLifecycle.ExpireAsync(
            db, tx, id, (timeProvider ?? TimeProvider.System).GetUtcNow(), ct);
        // The row was found above and is locked in this transaction, so the second read is
        // expected to return it.
        return (await ManualContactBatchStore.ReadHeaderAsync(db, tx, id, ct))!;
    }

    /// <summary>
    /// Stores the caller's capability registration in one transaction and answers with fixed
    /// protocol constants; the capacity of 100 matches the item limit reported by PreflightAsync.
    /// </summary>
    private static async Task<IResult> RegisterAsync(
        HttpRequest r,
        ManualTransferEndpoints.Dependencies d)
    {
        var ct = r.HttpContext.RequestAborted;
        // Registration bodies are limited to 32 KiB.
        var registration = await BodyAsync<ManualContactBatchCapabilityRegistration>(r, 32 * 1024);
        await using var db = await OpenAsync(d, ct);
        await using var tx = await db.BeginTransactionAsync(ct);
        await ManualContactBatchAuthority.RegisterAsync(
            db, tx, Relay(d), Session(r), registration, ct);
        await tx.CommitAsync(ct);
        return Results.Ok(new
        {
            protocol = "manual-transfer-contact-batch-v1",
            apiVersion = 1, cryptoVersion = 2,
            transportSerializer = 1,
            manifestVersion = 2,
            capacity = 100
        });
    }

    /// <summary>
    /// Requires exactly one non-empty value, so a missing parameter, an empty one or a repeated one
    /// such as ?x=a&amp;x=b is refused with the same code.
    /// </summary>
    private static string ExactQuery(HttpRequest request, string name)
    {
        ManualTransferE2eProtocol.Require(
            request.Query.TryGetValue(name, out var values) && values.Count == 1 &&
            !string.IsNullOrEmpty(values[0]),
            "contact_batch_admitted_binding_invalid");
        return values[0]!;
    }

    /// <summary>
    /// Lets a sender find the server batch behind its own client batch id and get back the full
    /// admitted binding, but only if recipient and manifest identity match what it claims.
    /// </summary>
    private static async Task<IResult> AdmittedBindingAsync(
        HttpRequest r, ManualTransferEndpoints.Dependencies d)
    {
        // Query values are read with ExactQuery rather than model binding, so duplicates are
        // refused instead of one being picked.
        var clientId = ManualTransferE2eProtocol.Id(ExactQuery(r, "clientBatchId"));
        var recipient = ManualTransferE2eProtocol.Id(ExactQuery(r, "recipientUserId"));
        var identity = ExactQuery(r, "manifestIdentity");
        // Called only for its check of the identity's form; the decoded value is discarded.
        _ = ManualTransferE2eProtocol.HashBytes(identity);
        var session = Session(r);
        var ct = r.HttpContext.RequestAborted;
        var relay = Relay(d);
        await using var db = await OpenAsync(d, ct);
        await using var tx = await db.BeginTransactionAsync(ct);
        // The recipient is passed as counterpart, so this fails before any lookup if the sender
        // cannot send to that recipient.
        await TransferAccountAuthority.RequireActiveSenderAsync(
            db, tx, session.UserId, session.DeviceId, ct, recipient);
        var id = await ManualContactBatchStore.FindByClientIdAsync(
            db, tx, session.UserId, session.DeviceId, clientId, ct);
        // Covers both a client id with no mapping and a mapping whose batch row is gone; both
        // answer unknown.
        var header = id is null
            ? null
            : await ManualContactBatchStore.ReadHeaderAsync(db, tx, id, ct);
        // An unknown result is a successful 200 response with the transaction committed.
        if (header is null)
        {
            await tx.CommitAsync(ct);
            return Results.Json(new ManualContactBatchAdmittedLookup("unknown", null),
                ManualContactBatchProtocol.Json);
        }

        // A batch that exists but differs in any bound field is an error rather than unknown, so a
        // wrong recipient or identity is not reported as a missing batch.
        ManualTransferE2eProtocol.Require(
            header.SenderOwner == session.UserId &&
            header.SenderDevice == session.DeviceId &&
            header.Selection.ClientBatchId == clientId &&
            header.RecipientOwner == recipient &&
            header.Identity == identity,
            "contact_batch_admitted_binding_invalid");
        // Only after the unlocked binding check does this lock and expire the batch.
        header = await LockedAsync(db, tx, session, id!, relay, ct,
            timeProvider: RequestClock(r));
        // Re-checked after LockedAsync, since expiry may have moved the status out of preparing,
        // offered or accepted.
        var current = header.Identity == identity &&
            header.RecipientOwner == recipient &&
            header.Status is "preparing" or "offered" or "accepted";
        // Expires is parsed with the invariant culture and must be strictly later than the request
        // clock's now; a batch expiring at exactly now is unavailable.
        ManualTransferE2eProtocol.Require(current &&
                DateTimeOffset.Parse(header.Expires, CultureInfo.InvariantCulture) >
                    RequestClock(r).GetUtcNow(),
            "contact_batch_admitted_binding_unavailable");
        // The session user is passed as sender owner, device and acting user, so the binding
        // reflects the caller's own authority at this moment.
        var (sender, recipientRoot) = await ManualContactBatchAuthority.RequireSelectionAsync(
            db, tx, header.Selection, session.UserId, session.DeviceId,
            recipient, session.UserId, relay, ct, RequestClock(r));
        // Assembles the binding from the locked header and the freshly checked sender and
        // recipient roots, including the status, revision and expiry the client can compare
        // against.
        var binding = new ManualContactBatchAdmittedBinding(
            1, 2, relay, header.Id, clientId, recipient,
            header.Selection.Identity(), header.Identity, sender, recipientRoot,
            header.Selection.RelationshipPermissionGeneration,
            header.Status, header.Revision, header.Expires);
        await tx.CommitAsync(ct);
        return Results.Json(new ManualContactBatchAdmittedLookup("found", binding),
            ManualContactBatchProtocol.Json);
    }

    /// <summary>
    /// Absent header means false; a present header must be exactly one value equal to
    /// registered-support-v1, otherwise the request fails instead of being treated as absent.
    /// </summary>
    private static bool RegisteredSupportRequested(HttpRequest request)
    {
        if (!request.Headers.TryGetValue(
                "X-VellaTor-Support-Proof-Interpretation", out var value))
            return false;
        ManualTransferE2eProtocol.Require(
            value.Count == 1 && value[0] == "registered-support-v1",
            "contact_batch_support_proof_interpretation_invalid");
        return true;
    }

    /// <summary>
    /// Reports whether the recipient can receive a contact batch from this
    /// device, together with the relationship generation and the size limits
    /// that apply. Nothing is uploaded or stored.
    /// </summary>
    private static async Task<IResult> PreflightAsync(
        HttpRequest r, string recipientUserId, ManualTransferEndpoints.Dependencies d)
    {
        // Parsed before any database work, so a malformed header fails without opening a
        // connection.
        var registeredSupport = RegisteredSupportRequested(r);
        var ct = r.HttpContext.RequestAborted;
        var session = Session(r);
        var relay = Relay(d);
        await using var db = await OpenAsync(d, ct);
        await using var tx = await db.BeginTransactionAsync(ct);
        // The recipient is passed as counterpart, so a sender barred from this recipient is
        // refused before anything is looked up.
        await TransferAccountAuthority.RequireActiveSenderAsync(
            db, tx, session.UserId, session.DeviceId, ct, recipientUserId);
        // The relationship generation returned here is echoed in the response.
        var generation = await ManualContactBatchAuthority.RequireRelationshipAuthorityAsync(
            db, tx, session.UserId, recipientUserId, ct);
        // The sender device must have an approved account key; the code passed is what the client
        // sees if not.
        var sender = await ManualTransferE2eEndpoints.ContactDeviceAsync(
            db, tx, relay, session.UserId, session.DeviceId, ct,
            "manual_e2e_account_key_approval_required");
        var recipient = await ManualTransferE2eEndpoints.ContactRootAsync(
            db, tx, relay, recipientUserId, ct, "manual_e2e_recipient_unavailable");
        // No capability at all for the recipient means 428 with recipient_upgrade_required.
        var capability = await ManualContactBatchAuthority.CapabilityAsync(
            db, tx, relay, recipientUserId, recipient, ct);
        if (capability is null) return Error(
            "contact_batch_recipient_upgrade_required", 428);
        // Without the support header a second, stricter lookup is made; when only that one fails
        // the client gets the separate support_proof_upgrade_required code.
        if (!registeredSupport)
        {
            capability = await ManualContactBatchAuthority.CapabilityAsync(
                db, tx, relay, recipientUserId, recipient, ct,
                requireRegisteredSupportRequest: true);
            if (capability is null) return Error(
                "contact_batch_support_proof_upgrade_required", 428);
        }

        // Reject a known account-policy refusal before the sender creates an
        // offer the recipient can only see as an unexplained waiting state.
        // Measure zero bytes now; the exact total is checked when the batch
        // is created.
        var authorization = await ContactTransferAuthorization.AuthorizeAsync(
            db, session.UserId, recipientUserId, 0, DateTimeOffset.UtcNow, ct, tx);

        // Admission is reported as possible only when the startup switch is on and the account
        // policy authorizes. The limits are 100 items, a per-item size of min(MaxUploadBytes, 2^31
        // bytes) and a total of 2^31 bytes; with MaxUploadBytes at 100 MiB the per-item value is
        // 100 MiB.
        var result = new ManualContactBatchPreflight(
            1, 2, relay, recipientUserId, sender.Root, recipient, capability.Account,
            generation,
            (bool)r.HttpContext.Items[AdmissionEnabledItem]! && authorization.IsAuthorized,
            100, Math.Min(d.options.MaxUploadBytes, 2147483648L), 2147483648L,
            registeredSupport ? "registered-support-v1" : null);
        await tx.CommitAsync(ct);
        return Results.Json(result, ManualContactBatchProtocol.Json);
    }

    /// <summary>
    /// Creates a batch once every signature, binding, capability, policy, quota and daily limit
    /// check passes inside one admission transaction, or returns the existing batch for a matching
    /// retry.
    /// </summary>
    private static async Task<IResult> CreateAsync(
        HttpRequest r, ManualTransferEndpoints.Dependencies d)
    {
        // Read before the body, so a malformed support header fails without reading up to 4 MiB.
        var registeredSupport = RegisteredSupportRequested(r);
        // Creation bodies, which carry every envelope admission, are limited to 4 MiB.
        var payload = await BodyAsync<ManualContactBatchCreate>(r, 4 * 1024 * 1024);
        // Membership is validated before any database access.
        payload.Admission.ValidateMembership(payload.Selection, payload.Envelopes);
        // A client id that differs from the selection's client id is reported with the same
        // limit_exceeded code as oversized totals or items.
        ManualTransferE2eProtocol.Require(
            payload.ClientBatchId == payload.Selection.ClientBatchId &&
            payload.Admission.TotalWireBytes <= 2147483648L &&
            payload.Envelopes.All(x => x.Admission.WireLength <= d.options.MaxUploadBytes),
            "contact_batch_limit_exceeded");
        var session = Session(r);
        var ct = r.HttpContext.RequestAborted;
        var relay = Relay(d);
        // The user and quota are read outside the admission transaction and reused inside it.
        var user = await d.GetUserByIdAsync(d.metadataDbPath, session.UserId);
        var quota = d.GetEffectiveQuotaBytes(user, d.options.RelayQuotaBytes);
        // Resolved per request; a fallback store is built when none is configured.
        var store = Reservations(d);
        // Held until the method returns, so the admission gate also covers the manifest read
        // below.
        await using var admission = await PayloadAdmissionCoordinator
            .EnterUserAndGlobalAsync(session.UserId, ct);
        var id = await store.ExecuteAdmissionAsync(async (db, tx, token) =>
        {
            // Repeated inside the admission transaction so the account check and the writes below
            // share one snapshot.
            await TransferAccountAuthority.RequireActiveSenderAsync(
                db, tx, session.UserId, session.DeviceId, token,
                payload.RecipientUserId);
            var (senderRoot, recipientRoot) =
                await ManualContactBatchAuthority.RequireSelectionAsync(
                    db, tx, payload.Selection, session.UserId, session.DeviceId,
                    payload.RecipientUserId, session.UserId, relay, token,
                    RequestClock(r));
            // The batch admission must carry a valid signature under the sender root's keys for
            // this relay.
            payload.Admission.Verify(senderRoot.PublicKeySet(relay));
            // The batch device binding must match one recomputed from the relay, sender
            // participant, session device and client batch id, so an admission signed for another
            // device or batch is refused.
            ManualTransferE2eProtocol.Require(
                payload.Admission.SenderDeviceBinding ==
                    ManualContactBatchProtocol.BatchDeviceBinding(
                        relay, senderRoot.ParticipantId, session.DeviceId, payload.ClientBatchId),
                "contact_batch_sender_binding_invalid");
            // Each envelope carries its own signed admission and a binding tied to its operation
            // id; one bad envelope refuses the whole batch.
            foreach (var envelope in payload.Envelopes)
            {
                envelope.Admission.Verify(senderRoot.PublicKeySet(relay));
                ManualTransferE2eProtocol.Require(
                    envelope.Admission.Context.SenderDeviceBinding ==
                        ManualContactBatchProtocol.DeviceBinding(
                            relay, senderRoot.ParticipantId, session.DeviceId,
                            envelope.Admission.Context.OperationId),
                    "contact_batch_sender_binding_invalid");
            }

            // A retry with the same client batch id returns the existing id when digest and
            // recipient match. This runs before the admission switch, capability, quota and daily
            // checks, so a matching retry is not charged again and still succeeds after admission
            // is switched off.
            var prior = await ManualContactBatchStore.FindByClientIdAsync(
                db, tx, session.UserId, session.DeviceId, payload.ClientBatchId, token);
            if (prior is not null)
            {
                var header = await ManualContactBatchStore.ReadHeaderAsync(db, tx, prior, token);
                ManualTransferE2eProtocol.Require(
                    header is not null && header.Identity == payload.Admission.Digest() &&
                    header.RecipientOwner == payload.RecipientUserId,
                    "client_batch_id_conflict");
                return prior;
            }
            // Only new batches are subject to the startup admission switch.
            ManualTransferE2eProtocol.Require(
                (bool)r.HttpContext.Items[AdmissionEnabledItem]!, "contact_batch_admission_disabled");
            var capability = await ManualContactBatchAuthority.CapabilityAsync(
                db, tx, relay, payload.RecipientUserId, recipientRoot, token);
            ManualTransferE2eProtocol.Require(
                capability is not null, "contact_batch_recipient_upgrade_required");
            // Same two-step capability check as in PreflightAsync, here enforced rather than
            // reported.
            if (!registeredSupport)
            {
                capability = await ManualContactBatchAuthority.CapabilityAsync(
                    db, tx, relay, payload.RecipientUserId, recipientRoot, token,
                    requireRegisteredSupportRequest: true);
                ManualTransferE2eProtocol.Require(
                    capability is not null,
                    "contact_batch_support_proof_upgrade_required");
            }

            // Each client transfer id must be unused by this sender device in any batch slot, not
            // just the current batch.
            foreach (var selected in payload.Selection.Items)
            {
                await using var reused = ManualTransferBatchSlotStore.Command(
                    db, tx,
                    "SELECT 1 FROM manual_contact_batch_slots " +
                    "WHERE sender_user_id=@owner AND sender_device_id=@device " +
                    "AND client_transfer_id=@client;",
                    ManualTransferBatchSlotStore.Text("@owner", session.UserId),
                    ManualTransferBatchSlotStore.Text("@device", session.DeviceId),
                    ManualTransferBatchSlotStore.Text("@client", selected.ClientTransferId));
                ManualTransferE2eProtocol.Require(
                    await reused.ExecuteScalarAsync(token) is null,
                    "client_transfer_id_conflict");
            }

            // Unlike preflight, the real total wire bytes are passed to the policy check.
            var authorization = await ContactTransferAuthorization.AuthorizeAsync(
                db, session.UserId, payload.RecipientUserId,
                payload.Admission.TotalWireBytes, DateTimeOffset.UtcNow, token, tx);
            // A refusal is reported as offer_limit_reached when that is the verdict, otherwise as
            // permission_revoked.
            ManualTransferE2eProtocol.Require(
                authorization.IsAuthorized,
                authorization.Verdict == ContactTransferVerdict.OfferLimitReached
                    ? "contact_batch_offer_limit_reached"
                    : "contact_batch_permission_revoked");
            // Usage combines stored payload bytes, share-link bytes and in-memory reservations;
            // checked addition throws OverflowException rather than wrapping.
            var userBytes = checked(
                await d.GetUserQuotaBytes(d.metadataDbPath, session.UserId, token) +
                await d.GetUserShareLinkBytes(d.metadataDbPath, session.UserId, token) +
                d.uploadQuotaLedger.ReservedBytes(session.UserId));
            // Global committed bytes plus staged reservations, also summed with overflow checking.
            var committed = await d.GetGlobalCommittedPayloadBytes(d.metadataDbPath, token);
            var staged = checked(committed + d.stagedCapLedger.ReservedBytes);
            // Remaining quota is quota minus min(quota, used), which stops at zero. With quota
            // 1000 and usage 400 a total of 600 fits and 601 is refused; with usage 1200 the
            // remainder is 0.
            ManualTransferE2eProtocol.Require(
                payload.Admission.TotalWireBytes <= quota - Math.Min(quota, userBytes),
                "relay_quota_exceeded");
            // A MaxTotalStagedBytes of zero or less turns the global check off; otherwise the same
            // floor-at-zero remainder is used.
            ManualTransferE2eProtocol.Require(
                d.options.MaxTotalStagedBytes <= 0 ||
                payload.Admission.TotalWireBytes <=
                    d.options.MaxTotalStagedBytes - Math.Min(d.options.MaxTotalStagedBytes, staged),
                "global_staged_cap_exceeded");
            // Charged in the admission transaction, so a failure after this point also rolls the
            // daily count back.
            await ChargeDailyAsync(
                db, tx, d, user, session.UserId, payload.Selection.ItemCount, token);
            // Inserts the batch and its slots and returns the new id, which becomes the callback's
            // result.
            return await ManualContactBatchStore.CreateAsync(
                db, tx, session.UserId, session.DeviceId, payload, token);
        }, ct);
        // The manifest is read on a fresh connection with no transaction, after the admission work
        // has finished.
        await using var resultDb = await OpenAsync(d, ct);
        var manifest = await ManualContactBatchStore.ManifestAsync(
            resultDb, null, id, session.UserId, ct);
        return Results.Json(manifest, ManualContactBatchProtocol.Json);
    }

    /// <summary>
    /// Uses the configured store when present, otherwise builds one from the database path and the
    /// two in-memory ledgers.
    /// </summary>
    private static DurableUploadReservationStore Reservations(ManualTransferEndpoints.Dependencies d) =>
        d.durableUploadReservationStore ?? new DurableUploadReservationStore(
            d.metadataDbPath, null,
            d.uploadQuotaLedger.ReservedBytes, () => d.stagedCapLedger.ReservedBytes);

    /// <summary>
    /// Adds count transfers to today's usage row in one statement and refuses when that would pass
    /// the plan's daily limit.
    /// </summary>
    private static async Task ChargeDailyAsync(
        DbConnection db, DbTransaction tx, ManualTransferEndpoints.Dependencies d,
        UserRecord? user, string owner, int count, CancellationToken ct)
    {
        // A limit of -1, or monetization being off for the user, means no daily charge at all.
        var limit = PlanEntitlements.Limits(user?.Plan).TransfersPerDay;
        if (!d.IsMonetizationEnabled(user) || limit == -1) return;
        // A batch larger than the whole daily limit is refused before touching the table.
        ManualTransferE2eProtocol.Require(count <= limit, "transfer_daily_limit_reached");
        var now = DateTimeOffset.UtcNow;
        // The usage date is the UTC calendar day. A new day inserts count directly; otherwise the
        // update runs only while the stored count is at most limit minus count. With limit 10 and
        // 7 used, count 3 passes (7<=7) and count 4 does not (7<=6).
        await using var command = ManualTransferBatchSlotStore.Command(db, tx,
            "INSERT INTO plan_daily_usage(user_id,usage_date,transfer_count,updated_at) " +
            "VALUES(@owner,@date,@count,@now)\n" +
            "ON CONFLICT(user_id,usage_date) DO UPDATE SET transfer_count=plan_daily_usage.transfer_count+@count,updated_at=excluded.updated_at\n" +
            "WHERE plan_daily_usage.transfer_count<=@limit-@count;",
            ManualTransferBatchSlotStore.Text("@owner", owner),
            ManualTransferBatchSlotStore.Text("@date", now.UtcDateTime.ToString("yyyy-MM-dd")),
            ManualTransferBatchSlotStore.Number("@count", count),
            ManualTransferBatchSlotStore.Text("@now", now.UtcDateTime.ToString("O")),
            ManualTransferBatchSlotStore.Number("@limit", limit));
        // One affected row means the insert or the update happened; zero means the WHERE clause
        // blocked the update.
        ManualTransferE2eProtocol.Require(
            await command.ExecuteNonQueryAsync(ct) == 1,
            "transfer_daily_limit_reached");
    }

    /// <summary>
    /// Looks up the caller's batch by client batch id for the caller's own device, applying expiry
    /// and syncing the lookup record first when the batch still exists.
    /// </summary>
    private static async Task<IResult> LookupAsync(
        HttpRequest r, string clientId, ManualTransferEndpoints.Dependencies d)
    {
        // The client id is checked before the database is opened.
        ManualTransferE2eProtocol.Id(clientId);
        var session = Session(r);
        var ct = r.HttpContext.RequestAborted;
        await using var db = await OpenAsync(d, ct);
        await using var tx = await db.BeginTransactionAsync(ct);
        await TransferAccountAuthority.RequireActiveSenderAsync(
            db, tx, session.UserId, session.DeviceId, ct);
        var id = await ManualContactBatchStore.FindByClientIdAsync(
            db, tx, session.UserId, session.DeviceId, clientId, ct);
        // Expiry and lookup sync run only when both the mapping and the batch row exist; otherwise
        // the lookup reads whatever is stored.
        if (id is not null &&
            await ManualContactBatchStore.ReadHeaderAsync(db, tx, id, ct) is not null)
        {
            await ManualContactBatchLifecycle.ExpireAsync(
                db, tx, id, DateTimeOffset.UtcNow, ct);
            await ManualContactBatchStore.SyncLookupAsync(db, tx, id, ct);
        }
        // Reads the lookup result after the sync, in the same transaction.
        var result = await ManualContactBatchStore.LookupAsync(
            db, tx, session.UserId, session.DeviceId, clientId, ct);
        await tx.CommitAsync(ct);
        return Results.Json(result, ManualContactBatchProtocol.Json);
    }

    /// <summary>
    /// Returns the manifest to either party; the recipient must also pass the selection, key and
    /// capability checks that LockedAsync skipped because statusOnly is set.
    /// </summary>
    private static async Task<IResult> ManifestAsync(
        HttpRequest r, string id, ManualTransferEndpoints.Dependencies d)
    {
        var session = Session(r);
        var ct = r.HttpContext.RequestAborted;
        await using var db = await OpenAsync(d, ct);
        await using var tx = await db.BeginTransactionAsync(ct);
        // statusOnly lets the sender read its manifest without the selection check.
        var header = await LockedAsync(
            db, tx, session, id, Relay(d), ct, true, RequestClock(r));
        if (session.UserId == header.RecipientOwner)
        {
            // A batch still preparing is hidden from the recipient with 404, as if not offered.
            if (header.Status == "preparing")
                return Error("contact_batch_not_offered", 404);
            // The selection is checked against the stored sender and recipient with the caller as
            // actor; only refusal matters, the returned roots are discarded.
            _ = await ManualContactBatchAuthority.RequireSelectionAsync(
                db, tx, header.Selection, header.SenderOwner, header.SenderDevice,
                header.RecipientOwner, session.UserId, Relay(d), ct, RequestClock(r));
            var selfRoot = await ManualTransferE2eEndpoints.ContactRootAsync(
                db, tx, Relay(d), session.UserId, ct,
                "manual_e2e_account_key_approval_required");
            // The recipient's current device must have a registered receiver capability.
            ManualTransferE2eProtocol.Require(
                await ManualContactBatchAuthority.CapabilityAsync(
                    db, tx, Relay(d), session.UserId, selfRoot, ct, session.DeviceId) is not null,
                "contact_batch_receiver_capability_required");
        }
        // The manifest is read for the calling user.
        var manifest = await ManualContactBatchStore.ManifestAsync(db, tx, id, session.UserId, ct);
        await tx.CommitAsync(ct);
        return Results.Json(manifest, ManualContactBatchProtocol.Json);
    }

    /// <summary>
    /// Gives a recipient device a status view of an offered batch it names by manifest identity;
    /// every failed condition answers not_found.
    /// </summary>
    private static async Task<IResult> RecipientStatusAsync(
        HttpRequest r, string id, string manifestIdentity,
        ManualTransferEndpoints.Dependencies d)
    {
        var session = Session(r);
        var ct = r.HttpContext.RequestAborted;
        // Called only for its check of the identity's form; the decoded value is discarded.
        _ = ManualTransferE2eProtocol.HashBytes(manifestIdentity);
        await using var db = await OpenAsync(d, ct);
        await using var tx = await db.BeginTransactionAsync(ct);
        var header = await LockedAsync(
            db, tx, session, id, Relay(d), ct, true, RequestClock(r));
        // The caller must be the recipient, the batch must have been offered, the identity and
        // relay must match, and once a device has claimed the batch only that device passes.
        ManualTransferE2eProtocol.Require(
            session.UserId == header.RecipientOwner &&
            header.Offered is not null &&
            manifestIdentity == header.Identity &&
            header.Selection.Relay == Relay(d) &&
            (header.ClaimantDevice is null || header.ClaimantDevice == session.DeviceId),
            "contact_batch_not_found");
        var manifest = await ManualContactBatchStore.ManifestAsync(db, tx, id, session.UserId, ct);
        // The status is derived from the manifest for the calling device.
        var result = ManualContactBatchStatus.FromManifest(manifest, session.DeviceId);
        await tx.CommitAsync(ct);
        r.HttpContext.Response.Headers.CacheControl = "no-store";
        return Results.Json(result, ManualContactBatchProtocol.Json);
    }

    /// <summary>
    /// Returns the sender's contact root to the recipient of an offered or accepted batch, after a
    /// full selection check.
    /// </summary>
    private static async Task<IResult> SenderKeyAsync(
        HttpRequest r, string id, ManualTransferEndpoints.Dependencies d)
    {
        var session = Session(r);
        var ct = r.HttpContext.RequestAborted;
        await using var db = await OpenAsync(d, ct);
        await using var tx = await db.BeginTransactionAsync(ct);
        // Not statusOnly, so a lapsed selection authority refuses this request.
        var header = await LockedAsync(
            db, tx, session, id, Relay(d), ct, timeProvider: RequestClock(r));
        // Any other caller or status is reported as not_found.
        ManualTransferE2eProtocol.Require(session.UserId == header.RecipientOwner &&
            header.Status is "offered" or "accepted", "contact_batch_not_found");
        // The error code for a missing root is chosen from both users by RootMissingCode.
        var root = await ManualTransferE2eEndpoints.ContactRootAsync(
            db, tx, Relay(d), header.SenderOwner, ct,
            ManualTransferE2eEndpoints.RootMissingCode(header.SenderOwner, session.UserId));
        await tx.CommitAsync(ct);
        return Results.Json(root, ManualContactBatchProtocol.Json);
    }

    /// <summary>
    /// Pages the caller's offered batches by batch id, marking each with a refusal code instead of
    /// failing the page when its authority has lapsed.
    /// </summary>
    private static async Task<IResult> OffersAsync(
        HttpRequest r, int? limit, string? cursor,
        ManualTransferEndpoints.Dependencies d)
    {
        // A cursor, when present, must pass the same id check as a batch id.
        if (cursor is not null) ManualTransferE2eProtocol.Id(cursor);
        var session = Session(r);
        var ct = r.HttpContext.RequestAborted;
        await using var db = await OpenAsync(d, ct);
        // The caller's own root and receiver capability are checked without a transaction before
        // the list query.
        var self = await ManualTransferE2eEndpoints.ContactRootAsync(
            db, null, Relay(d), session.UserId, ct,
            "manual_e2e_account_key_approval_required");
        ManualTransferE2eProtocol.Require(
            await ManualContactBatchAuthority.CapabilityAsync(
                db, null, Relay(d), session.UserId, self, ct, session.DeviceId) is not null,
            "contact_batch_receiver_capability_required");
        // Page size defaults to 20 and is clamped to 1..100, so limit 0 becomes 1 and 500 becomes
        // 100.
        var size = Math.Clamp(limit ?? 20, 1, 100);
        var ids = new List<string>();
        // Rows are ordered by batch id and the cursor is exclusive; batches whose expiry lies up
        // to 30 days in the past are still listed. One extra row is fetched to tell whether
        // another page exists.
        await using (var query = ManualTransferBatchSlotStore.Command(db, null,
            "SELECT batch_id FROM manual_contact_batches WHERE recipient_user_id=@owner AND offered_at_utc IS NOT NULL\n" +
            "    AND expires_at_utc>=@cutoff AND (@cursor IS NULL OR batch_id>@cursor) ORDER BY batch_id LIMIT @limit;",
            ManualTransferBatchSlotStore.Text("@owner", session.UserId),
            ManualTransferBatchSlotStore.Text(
                "@cutoff", DateTimeOffset.UtcNow.AddDays(-30).UtcDateTime.ToString("O")),
            new("@cursor", cursor, DbType.String),
            ManualTransferBatchSlotStore.Number("@limit", size + 1)))
        {
            await using var reader = await query.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) ids.Add(reader.GetString(0));
        }

        // Only the first size ids are summarized; the extra one only signals a next page.
        var summaries = new List<ManualContactBatchOfferSummary>();
        foreach (var id in ids.Take(size))
        {
            // Each batch gets its own transaction, so each lock is released before the next batch
            // is handled.
            await using var tx = await db.BeginTransactionAsync(ct);
            var header = await LockedAsync(
                db, tx, session, id, Relay(d), ct, true, RequestClock(r));
            string? refusal = null;
            try
            {
                // Not needed for the listing itself; a refusal here is recorded in the summary
                // instead of failing the page.
                _ = await ManualContactBatchAuthority.RequireSelectionAsync(
                    db, tx, header.Selection, header.SenderOwner,
                    header.SenderDevice, header.RecipientOwner,
                    session.UserId, Relay(d), ct, RequestClock(r));
            }
            catch (ManualTransferE2eException refused)
            {
                refusal = refused.Code;
            }
            var manifest = await ManualContactBatchStore.ManifestAsync(
                db, tx, id, session.UserId, ct);
            // The status comes from the manifest rather than the header.
            summaries.Add(new ManualContactBatchOfferSummary(
                id, header.Selection.ClientBatchId, header.Identity,
                header.Revision, header.Selection.ItemCount, manifest.Status,
                header.Created, header.Expires, refusal));
            await tx.CommitAsync(ct);
        }
        // When the extra row was fetched, the next cursor is the last id on this page; with size
        // 20 and 21 rows it is the 20th id.
        return Results.Json(new ManualContactBatchOfferPage(
            summaries, ids.Count > size ? ids[size - 1] : null), ManualContactBatchProtocol.Json);
    }

    /// <summary>
    /// Body of a commit request; only the manifest identity is needed.
    /// </summary>
    private sealed record CommitRequest(string ManifestIdentity);

    /// <summary>
    /// Moves a fully uploaded batch from preparing to offered, or returns the manifest again for a
    /// batch already offered.
    /// </summary>
    private static async Task<IResult> CommitAsync(
        HttpRequest r, string id, ManualTransferEndpoints.Dependencies d)
    {
        // Commit bodies are limited to 32 KiB.
        var payload = await BodyAsync<CommitRequest>(r, 32 * 1024);
        var session = Session(r);
        var ct = r.HttpContext.RequestAborted;
        await using var db = await OpenAsync(d, ct);
        await using var tx = await db.BeginTransactionAsync(ct);
        var header = await LockedAsync(
            db, tx, session, id, Relay(d), ct, timeProvider: RequestClock(r));
        // Only the creating device of the sender may commit, and it must name the current manifest
        // identity.
        ManualTransferE2eProtocol.Require(session.UserId == header.SenderOwner &&
            session.DeviceId == header.SenderDevice &&
            payload.ManifestIdentity == header.Identity, "contact_batch_sender_binding_invalid");
        if (header.Status == "preparing")
        {
            // Counts slots that are available and have a blob; the batch is complete only when
            // that equals the selection's item count.
            await using var complete = ManualTransferBatchSlotStore.Command(db, tx,
                "SELECT COUNT(*) FROM manual_contact_batch_slots WHERE batch_id=@id AND state='available' AND blob_name IS NOT NULL;",
                ManualTransferBatchSlotStore.Text("@id", id));
            ManualTransferE2eProtocol.Require(
                Convert.ToInt64(await complete.ExecuteScalarAsync(ct)) ==
                    header.Selection.ItemCount,
                "contact_batch_incomplete");
            // The status condition in the WHERE clause makes the change happen once; revision is
            // incremented as part of the same update.
            await using var update = ManualTransferBatchSlotStore.Command(db, tx,
                "UPDATE manual_contact_batches SET status='offered',offered_at_utc=@now,revision=revision+1 WHERE batch_id=@id AND status='preparing';",
                ManualTransferBatchSlotStore.Text("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O")),
                ManualTransferBatchSlotStore.Text("@id", id));
            // Zero affected rows means the batch left preparing under this lock, reported as
            // commit_race.
            ManualTransferE2eProtocol.Require(
                await update.ExecuteNonQueryAsync(ct) == 1,
                "contact_batch_commit_race");
            // Keeps the client-id lookup record in step with the new status.
            await ManualContactBatchStore.SyncLookupAsync(db, tx, id, ct);
        }
        else ManualTransferE2eProtocol.Require(header.Offered is not null,
            "contact_batch_not_preparing");
        var manifest = await ManualContactBatchStore.ManifestAsync(db, tx, id, session.UserId, ct);
        await tx.CommitAsync(ct);
        return Results.Json(manifest, ManualContactBatchProtocol.Json);
    }

    /// <summary>
    /// Pages the caller's sent batches the same way OffersAsync pages received ones, but in one
    /// transaction, with expiry applied to each row and no refusal field.
    /// </summary>
    private static async Task<IResult> SentAsync(
        HttpRequest r, int? limit, string? cursor,
        ManualTransferEndpoints.Dependencies d)
    {
        if (cursor is not null) ManualTransferE2eProtocol.Id(cursor);
        var session = Session(r);
        var ct = r.HttpContext.RequestAborted;
        // Same clamp as OffersAsync: default 20, range 1..100.
        var size = Math.Clamp(limit ?? 20, 1, 100);
        await using var db = await OpenAsync(d, ct);
        await using var tx = await db.BeginTransactionAsync(ct);
        await TransferAccountAuthority.RequireActiveSenderAsync(
            db, tx, session.UserId, session.DeviceId, ct);
        var ids = new List<string>();
        // Also fetches size plus one rows, ordered by batch id with an exclusive cursor, and keeps
        // batches up to 30 days past expiry.
        await using (var query = ManualTransferBatchSlotStore.Command(db, tx,
            "SELECT batch_id FROM manual_contact_batches WHERE sender_user_id=@owner AND expires_at_utc>=@cutoff\n" +
            "    AND (@cursor IS NULL OR batch_id>@cursor) ORDER BY batch_id LIMIT @limit;",
            ManualTransferBatchSlotStore.Text("@owner", session.UserId),
            new("@cursor", cursor, DbType.String),
            ManualTransferBatchSlotStore.Number("@limit", size + 1),
            ManualTransferBatchSlotStore.Text(
                "@cutoff", DateTimeOffset.UtcNow.AddDays(-30).UtcDateTime.ToString("O"))))
        {
            await using var reader = await query.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) ids.Add(reader.GetString(0));
        }
        var rows = new List<ManualContactBatchOfferSummary>();
        foreach (var id in ids.Take(size))
        {
            // Expiry runs without taking the batch lock, inside the shared transaction.
            await ManualContactBatchLifecycle.ExpireAsync(
                db, tx, id, DateTimeOffset.UtcNow, ct);
            var manifest = await ManualContactBatchStore.ManifestAsync(
                db, tx, id, session.UserId, ct);
            // The summary is built from the manifest; the refusal field is always null for sent
            // batches.
            rows.Add(new ManualContactBatchOfferSummary(
                id, manifest.Selection.ClientBatchId, manifest.ManifestIdentity,
                manifest.ManifestRevision, manifest.Selection.ItemCount,
                manifest.Status, manifest.CreatedAtUtc, manifest.ExpiresAtUtc, null));
        }
        await tx.CommitAsync(ct);
        return Results.Json(new ManualContactBatchOfferPage(
            rows, ids.Count > size ? ids[size - 1] : null), ManualContactBatchProtocol.Json);
    }

    /// <summary>
    /// Records a recipient device's signed claim on an offered batch, binding the claim to that
    /// device's current key revision and the root epoch.
    /// </summary>
    private static async Task<IResult> AcceptAsync(
        HttpRequest r, string id, ManualTransferEndpoints.Dependencies d)
    {
        // Claim bodies are limited to 32 KiB.
        var claim = await BodyAsync<ContactBatchClaim>(r, 32 * 1024);
        var session = Session(r);
        var ct = r.HttpContext.RequestAborted;
        var relay = Relay(d);
        await using var db = await OpenAsync(d, ct);
        await using var tx = await db.BeginTransactionAsync(ct);
        // Not statusOnly, so the selection authority is checked before a claim is accepted.
        var header = await LockedAsync(
            db, tx, session, id, relay, ct, timeProvider: RequestClock(r));
        ManualTransferE2eProtocol.Require(
            session.UserId == header.RecipientOwner, "contact_batch_not_found");
        // The claiming device must have an approved key; its root and key revision are what the
        // claim is compared with.
        var current = await ManualTransferE2eEndpoints.ContactDeviceAsync(
            db, tx, relay, session.UserId, session.DeviceId, ct,
            "manual_e2e_account_key_approval_required");
        ManualTransferE2eProtocol.Require(
            await ManualContactBatchAuthority.CapabilityAsync(
                db, tx, relay, session.UserId, current.Root, ct, session.DeviceId) is not null,
            "contact_batch_receiver_capability_required");
        // The claim signature is checked against the recipient root's current keys for this relay.
        claim.Verify(current.Root.PublicKeySet(relay));
        // Every bound field must match: batch, relay, manifest identity, device, participant,
        // epoch and key revision, and the device public key hash must equal the hex SHA-256 of the
        // stored device public key as decoded here.
        ManualTransferE2eProtocol.Require(
            claim.BatchId == id && claim.Relay == relay &&
            claim.ManifestIdentity == header.Identity &&
            claim.ClaimantDeviceId == session.DeviceId &&
            claim.RecipientParticipant == current.Root.ParticipantId &&
            claim.ReceiverEpoch == current.Root.Epoch &&
            claim.ClaimantDeviceKeyRevision == current.KeyRevision &&
            claim.ClaimantDevicePublicHash == ManualTransferE2eProtocol.Hex(
                SHA256.HashData(ManualTransferE2eProtocol.B64(current.PublicKey, 65))),
            "contact_batch_claim_binding_invalid");
        // The state change itself and any rule on the batch's status are handled by the store.
        await ManualContactBatchStore.AcceptAsync(
            db, tx, id, session.DeviceId, current, claim, DateTimeOffset.UtcNow, ct);
        var manifest = await ManualContactBatchStore.ManifestAsync(
            db, tx, id, session.UserId, ct);
        await tx.CommitAsync(ct);
        return Results.Json(manifest, ManualContactBatchProtocol.Json);
    }

    /// <summary>
    /// Ends a batch as cancelled, declined or recalled; the target decides who may act and from
    /// which states, and the store performs the transition.
    /// </summary>
    private static async Task<IResult> TerminalAsync(
        HttpRequest r, string id, string target,
        ManualTransferEndpoints.Dependencies d)
    {
        var session = Session(r);
        var ct = r.HttpContext.RequestAborted;
        await using var db = await OpenAsync(d, ct);
        await using var tx = await db.BeginTransactionAsync(ct);
        // statusOnly, so a party can end the batch even after its selection authority has lapsed.
        var header = await LockedAsync(
            db, tx, session, id, Relay(d), ct, true, RequestClock(r));
        // Only the recipient may decline, only before any claim exists, and only while offered;
        // declining an already declined batch also passes.
        if (target == "declined")
            ManualTransferE2eProtocol.Require(session.UserId == header.RecipientOwner &&
                header.ClaimId is null &&
                header.Status is "offered" or "declined", "contact_batch_cannot_decline");
        else
        {
            // Only the sender may cancel or recall; cancel must come from the creating device,
            // while recall is accepted from any of the sender's devices.
            ManualTransferE2eProtocol.Require(session.UserId == header.SenderOwner &&
                (target == "recalled" || session.DeviceId == header.SenderDevice),
                "contact_batch_sender_binding_invalid");
            // Cancel is allowed while preparing or already cancelled; recall needs the batch to
            // have been offered. The refusal codes differ to match.
            ManualTransferE2eProtocol.Require(target == "cancelled"
                ? header.Status is "preparing" or "cancelled"
                : header.Offered is not null, target == "cancelled"
                ? "batch_already_committed"
                : "contact_batch_not_offered");
        }
        // The reason stored with the transition is declined for a decline and withdrawn for both
        // sender actions.
        await ManualContactBatchLifecycle.TerminalizeAsync(
            db, tx, id, target, target == "declined" ? "declined" : "withdrawn",
            DateTimeOffset.UtcNow, ct);
        var manifest = await ManualContactBatchStore.ManifestAsync(
            db, tx, id, session.UserId, ct);
        await tx.CommitAsync(ct);
        return Results.Json(manifest, ManualContactBatchProtocol.Json);
    }

    /// <summary>
    /// Streams one accepted item to the claiming device, using a short transaction for checks and
    /// slot metadata and doing storage work after it has committed.
    /// </summary>
    private static async Task<IResult> DownloadAsync(
        HttpRequest r, string id, int index, ManualTransferEndpoints.Dependencies d)
    {
        var session = Session(r);
        var ct = r.HttpContext.RequestAborted;
        await using var db = await OpenAsync(d, ct);
        string blob;
        string digest;
        string hash;
        long length;
        BlobObjectDescriptor? descriptor;
        // The scoped transaction commits before any storage access, so the batch lock is not held
        // while the blob is read or streamed.
        await using (var tx = await db.BeginTransactionAsync(ct))
        {
            // Not statusOnly, so the selection authority is checked on each download.
            var header = await LockedAsync(
                db, tx, session, id, Relay(d), ct, timeProvider: RequestClock(r));
            // Only an accepted batch, requested by the recipient from the claiming device, may be
            // downloaded.
            ManualTransferE2eProtocol.Require(
                header.Status == "accepted" && header.RecipientOwner == session.UserId &&
                header.ClaimantDevice == session.DeviceId && header.Claim is not null,
                "contact_batch_claim_required");
            var claim = header.Claim ?? throw new ManualTransferE2eException(
                "contact_batch_claim_required");
            var current = await ManualTransferE2eEndpoints.ContactDeviceAsync(
                db, tx, Relay(d), session.UserId, session.DeviceId, ct,
                "manual_e2e_account_key_approval_required");
            // A device whose key revision or root epoch changed since the claim is refused.
            ManualTransferE2eProtocol.Require(
                current.KeyRevision == claim.ClaimantDeviceKeyRevision &&
                current.Root.Epoch == claim.ReceiverEpoch,
                "contact_batch_claim_key_changed");
            // The slot must be available and have a blob name; a null blob_name is reported as
            // unavailable.
            await using var query = ManualTransferBatchSlotStore.Command(db, tx,
                "SELECT blob_name,envelope_digest,wire_hash,wire_length FROM manual_contact_batch_slots WHERE batch_id=@id AND item_index=@index AND state='available';",
                ManualTransferBatchSlotStore.Text("@id", id), ManualTransferBatchSlotStore.Number("@index", index));
            await using var reader = await query.ExecuteReaderAsync(ct);
            ManualTransferE2eProtocol.Require(await reader.ReadAsync(ct) && !reader.IsDBNull(0),
                "contact_batch_item_unavailable");
            blob = reader.GetString(0); digest = reader.GetString(1);
            hash = reader.GetString(2); length = reader.GetI64(3);
            // Disposed explicitly so no reader is open on the connection when the transaction
            // commits.
            await reader.DisposeAsync();
            await tx.CommitAsync(ct);
        }

        // Checked first so a missing object is marked lost instead of failing mid-stream.
        descriptor = await d.stagedBlobStorage.GetDescriptorAsync(blob, ct);
        if (descriptor is null)
        {
            // A new transaction takes the batch lock before the slot is moved to storage_lost and
            // the blob is recorded as verified deleted; the client gets 410.
            await using var tx = await db.BeginTransactionAsync(ct);
            await ManualContactBatchStore.LockAsync(db, tx, id, ct);
            await ManualContactBatchStore.TransitionSlotAsync(
                db, tx, id, index, "storage_lost", DateTimeOffset.UtcNow, ct);
            await RelayPayloadDeletionStore.MarkVerifiedDeletedAsync(
                db, tx, blob, DateTimeOffset.UtcNow, ct);
            await tx.CommitAsync(ct);
            return Error("contact_batch_storage_lost", 410);
        }
        // The response carries the protocol version, envelope digest and content hash from the
        // slot row.
        r.HttpContext.Response.Headers["X-VellaTor-Manual-E2E"] = "2";
        r.HttpContext.Response.Headers["X-VellaTor-Manual-Envelope"] = digest;
        r.HttpContext.Response.Headers["X-Content-Hash"] = hash;
        // When storage does not report a length, a descriptor is built with the length recorded in
        // the slot row.
        var objectPayload = descriptor.LengthKnown
            ? descriptor
            : new BlobObjectDescriptor(blob, length, descriptor.LastModifiedUtc, true);
        // Range and If-Range are passed through so the plan can serve partial content; the key
        // combines batch id and index.
        var object_ = RelayFullObjectDownload.Plan(
            $"{id}:{index}", objectPayload,
            r.Headers.Range.ToString(), r.Headers.IfRange.ToString());
        return await ManualTransferDownloadDelivery.CreateAsync(
            d.stagedBlobStorage, blob, null, object_,
            descriptor.LastModifiedUtc, ct);
    }

    /// <summary>
    /// Records signed per-item receipts from the claiming device, moving available slots to
    /// delivered and reporting which of the receipted indices are now delivered.
    /// </summary>
    private static async Task<IResult> AckAsync(
        HttpRequest r, string id, ManualTransferEndpoints.Dependencies d)
    {
        // Receipt bodies are limited to 256 KiB.
        var payload = await BodyAsync<ManualContactBatchAck>(r, 256 * 1024);
        var session = Session(r);
        var ct = r.HttpContext.RequestAborted;
        var relay = Relay(d);
        await using var db = await OpenAsync(d, ct);
        await using var tx = await db.BeginTransactionAsync(ct);
        var header = await LockedAsync(
            db, tx, session, id, relay, ct, timeProvider: RequestClock(r));
        // Only the recipient's claiming device may acknowledge.
        ManualTransferE2eProtocol.Require(session.UserId == header.RecipientOwner &&
            header.Claim is not null && header.ClaimantDevice == session.DeviceId,
            "contact_batch_claim_required");
        var expectedClaim = header.Claim ?? throw new ManualTransferE2eException(
            "contact_batch_claim_required");
        // A stale identity or revision is answered with 409 and the current manifest, and the
        // transaction still commits, keeping any expiry change from LockedAsync.
        if (payload.ManifestIdentity != header.Identity ||
            payload.ManifestRevision != header.Revision)
        {
            var refresh = await ManualContactBatchStore.ManifestAsync(
                db, tx, id, session.UserId, ct);
            await tx.CommitAsync(ct);
            return Results.Json(new
            {
                error = "batch_manifest_revision_mismatch",
                currentManifest = refresh
            }, ManualContactBatchProtocol.Json, statusCode: StatusCodes.Status409Conflict);
        }
        // Between 1 and 100 receipts, with indices strictly ascending and unique: the list must
        // equal its own distinct sorted form, so [0,2,5] passes while [2,0] or [1,1] fail.
        ManualTransferE2eProtocol.Require(
            payload.Receipts is [_, ..] && payload.Receipts.Count <= 100 &&
            payload.Receipts.Select(x => x.Index).SequenceEqual(
                payload.Receipts.Select(x => x.Index).Distinct().Order()),
            "contact_batch_invalid_receipt_indices");
        // Receipts are bound to the device key and root epoch recorded in the claim, checked just
        // below.
        var current = await ManualTransferE2eEndpoints.ContactDeviceAsync(
            db, tx, relay, session.UserId, session.DeviceId, ct,
            "manual_e2e_account_key_approval_required");
        ManualTransferE2eProtocol.Require(
            current.KeyRevision == expectedClaim.ClaimantDeviceKeyRevision &&
            current.Root.Epoch == expectedClaim.ReceiverEpoch,
            "contact_batch_claim_key_changed");
        // Index range checks use this manifest's slot count.
        var manifest = await ManualContactBatchStore.ManifestAsync(
            db, tx, id, session.UserId, ct);
        // All receipts are checked before any is recorded, so one bad receipt refuses the whole
        // acknowledgement.
        foreach (var receipt in payload.Receipts)
        {
            ManualTransferE2eProtocol.Require(
                receipt.Index >= 0 && receipt.Index < manifest.Slots.Count,
                "contact_batch_invalid_receipt_indices");
            var slot = manifest.Slots[receipt.Index];
            // Each receipt must carry a valid signature under the recipient root's current keys.
            receipt.Verify(current.Root.PublicKeySet(relay));
            // A receipt must match the slot's client and remote transfer ids and envelope digest,
            // the server claim id, and the same device, participant, epoch and key revision.
            ManualTransferE2eProtocol.Require(
                receipt.Relay == relay && receipt.BatchId == id &&
                receipt.ManifestIdentity == header.Identity &&
                receipt.ClientTransferId == slot.ClientTransferId &&
                receipt.RemoteTransferId == slot.TransferId &&
                receipt.EnvelopeDigest == slot.EnvelopeDigest &&
                receipt.ServerClaimId == header.ClaimId &&
                receipt.ClaimantDeviceId == session.DeviceId &&
                receipt.RecipientParticipant == current.Root.ParticipantId &&
                receipt.ReceiverEpoch == current.Root.Epoch &&
                receipt.ClaimantDeviceKeyRevision == current.KeyRevision,
                "contact_batch_receipt_binding_invalid");
        }
        // One timestamp is shared by all receipts in this acknowledgement and the activation
        // entry.
        var acknowledgedAtUtc = DateTimeOffset.UtcNow;
        var deliveredAny = false;
        // Only slots still available are recorded; receipts for slots already delivered are
        // skipped, so repeating an acknowledgement records nothing twice.
        foreach (var receipt in payload.Receipts.Where(x =>
                     manifest.Slots[x.Index].State == "available"))
        {
            await ManualContactBatchStore.RecordReceiptAsync(
                db, tx, header, current, receipt, acknowledgedAtUtc, ct);
            deliveredAny = true;
        }
        // Re-read so the response and deliveredIndices reflect the slots just changed.
        manifest = await ManualContactBatchStore.ManifestAsync(
            db, tx, id, session.UserId, ct);
        // An activation entry is appended only when at least one slot changed in this request and
        // sender and recipient are different users.
        if (deliveredAny &&
            !string.Equals(header.SenderOwner, session.UserId, StringComparison.Ordinal))
        {
            await ManualTransferEndpoints.AppendTransferActivationInTransactionAsync(
                d, db, tx, r, session.DeviceId, header.SenderDevice, acknowledgedAtUtc);
        }
        await tx.CommitAsync(ct);
        // deliveredIndices lists every receipted index now delivered, including ones delivered by
        // an earlier acknowledgement.
        return Results.Json(new
        {
            status = "ok",
            currentManifest = manifest,
            deliveredIndices = payload.Receipts
                .Where(x => manifest.Slots[x.Index].State == "delivered")
                .Select(x => x.Index).ToArray()
        }, ManualContactBatchProtocol.Json);
    }

    /// <summary>
    /// Shared item admission for the pre-check and the upload: parses the admission header, locks
    /// the batch and confirms the admission equals the one stored for that slot, then commits so no
    /// lock is held while the body is read.
    /// </summary>
    private static async Task<(ManualContactBatchItemAdmission Admitted,
        ManualContactBatchSlot Slot)> AdmitItemAsync(
        DbConnection db, HttpRequest r, AuthAccessValidation session, string id,
        int index, string relay, long maxUploadBytes, TimeProvider clock,
        CancellationToken ct)
    {
        // Exactly one admission header is required.
        ManualTransferE2eProtocol.Require(r.Headers["X-VellaTor-Manual-Admission"].Count == 1,
            "manual_e2e_admission_required");
        var admitted = ManualContactBatchProtocol.FromHeader<ManualContactBatchItemAdmission>(
            r.Headers["X-VellaTor-Manual-Admission"][0]!);
        await using var tx = await db.BeginTransactionAsync(ct);
        // Not statusOnly, so the selection authority is rechecked for each item.
        var header = await LockedAsync(
            db, tx, session, id, relay, ct, timeProvider: clock);
        // Only the creating device may upload, and only while the batch is preparing.
        ManualTransferE2eProtocol.Require(session.UserId == header.SenderOwner &&
            session.DeviceId == header.SenderDevice && header.Status == "preparing",
            "contact_batch_not_preparing");
        var manifest = await ManualContactBatchStore.ManifestAsync(db, tx, id, session.UserId, ct);
        // An index outside the manifest's slots is refused here, before the slot is read.
        ManualTransferE2eProtocol.Require(index >= 0 && index < manifest.Slots.Count,
            "contact_batch_index_invalid");
        var slot = manifest.Slots[index];
        // The header admission must equal the slot's stored admission, with a matching digest, and
        // its wire length must not exceed the per-item maximum.
        ManualTransferE2eProtocol.Require(
            admitted.Digest() == slot.EnvelopeDigest && admitted == slot.Envelope?.Admission &&
            admitted.WireLength <= maxUploadBytes, "manual_e2e_admission_mismatch");
        // The commit releases the lock; callers that change state must lock again.
        await tx.CommitAsync(ct);
        return (admitted, slot);
    }


    /// <summary>
    /// True only for exactly one header whose value is 2.
    /// </summary>
    private static bool HasProtocolVersion(HttpRequest r) =>
        r.Headers["X-VellaTor-Manual-E2E"].Count == 1 &&
        r.Headers["X-VellaTor-Manual-E2E"][0] == "2";

    /// <summary>
    /// Runs the metadata-only item admission before the upload body is read.
    /// It checks no ciphertext body and changes no slot state or quota.
    /// </summary>
    internal static async Task<IResult?> PrecheckItemAsync(
        HttpRequest r, string id, string index,
        AuthAccessValidation session, ManualTransferEndpoints.Dependencies d)
    {
        // A missing or different protocol version is final, answered with 428.
        if (!HasProtocolVersion(r))
            return Error("contact_batch_e2e_upgrade_required", 428);
        // A missing admission header or an unparsable index returns null, leaving the refusal to
        // the upload path.
        if (r.Headers["X-VellaTor-Manual-Admission"].Count != 1 ||
            !int.TryParse(index, NumberStyles.Integer, CultureInfo.InvariantCulture, out var slot))
            return null;
        // A null result means the caller may go on reading the body; a non-null result is a final
        // refusal.
        var ct = r.HttpContext.RequestAborted;
        try
        {
            // Uses the system clock rather than an injected one.
            await using var db = await OpenAsync(d, ct);
            await AdmitItemAsync(db, r, session, id, slot, Relay(d),
                d.options.MaxUploadBytes, TimeProvider.System, ct);
            return null;
        }
        catch (Exception changed) when (changed is System.Text.Json.JsonException or OverflowException)
        {
            // JSON decoding and overflow failures from the header both become metadata_invalid,
            // which StatusFor maps to 409.
            return Error("contact_batch_metadata_invalid",
                StatusFor("contact_batch_metadata_invalid"));
        }
        catch (ManualTransferE2eException refused)
            when (PrecheckFinalCodes.Contains(refused.Code))
        {
            // Codes in PrecheckFinalCodes are returned at once with their mapped status.
            return Error(refused.Code, StatusFor(refused.Code));
        }
        catch (ManualTransferE2eException)
        {
            // Other refusals are left to the upload itself, which checks
            // them again.
            return null;
        }
        catch (TransferAccountUnavailableException)
        {
            // An unavailable account is left to the upload path to report.
            return null;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Any other failure is logged and not answered; once the request is cancelled the
            // filter does not match and the exception propagates.
            Telemetry.CaptureError(
                "The staged-body contact-batch admission pre-check failed unexpectedly.",
                ex);
            return null;
        }
    }

    /// <summary>
    /// Refusals the pre-check reports at once; any other refusal code from admission yields null.
    /// </summary>
    private static readonly HashSet<string> PrecheckFinalCodes = new(StringComparer.Ordinal)
    {
        "contact_batch_not_found",
        "contact_batch_not_preparing",
        "contact_batch_index_invalid",
        "manual_e2e_admission_mismatch",
        "contact_batch_authority_changed",
        "contact_batch_metadata_invalid"
    };

    /// <summary>
    /// Maps refusal codes to HTTP statuses; any code not listed, including the limit and conflict
    /// codes, becomes 409.
    /// </summary>
    private static int StatusFor(string code) => code switch
    {
        "contact_batch_support_proof_upgrade_required" => 428,
        "relay_storage_pressure" or "global_staged_cap_exceeded" => 507,
        "relay_quota_exceeded" => 403,
        "contact_batch_metadata_too_large" or
        "contact_batch_ciphertext_form_too_large" => 413,
        "contact_batch_not_found" => 404,
        _ => 409
    };

    /// <summary>
    /// Stores one item's ciphertext: admit it, bound and parse the multipart form, hash the file,
    /// reserve quota durably with a writer lease, write the blob and bind it to the slot, and clean
    /// up the blob and reservation on failure.
    /// </summary>
    private static async Task<IResult> UploadAsync(
        HttpRequest r, string id, int index, ManualTransferEndpoints.Dependencies d)
    {
        var ct = r.HttpContext.RequestAborted;
        var session = Session(r);
        // A non-form body is refused before the database is opened.
        ManualTransferE2eProtocol.Require(r.HasFormContentType,
            "contact_batch_ciphertext_form_required");
        var relay = Relay(d);
        await using var db = await OpenAsync(d, ct);
        // Admission commits before the body is read, so the batch is not locked during the upload.
        var (admitted, slot) = await AdmitItemAsync(
            db, r, session, id, index, relay, d.options.MaxUploadBytes, RequestClock(r), ct);

        // Reject a too-long body before reading it or reserving quota.
        var maxRequest = checked(admitted.WireLength + 65536);
        // The ceiling is the admitted wire length plus 65536 bytes; an item of 1,000,000 bytes
        // allows a request of up to 1,065,536.
        var requestLimit = r.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();
        // The server limit can only be changed while the feature is writable; otherwise the
        // existing limit stays.
        if (requestLimit is not null && !requestLimit.IsReadOnly)
            requestLimit.MaxRequestBodySize = maxRequest;
        // A declared Content-Length above the ceiling is refused; a request without one passes
        // here and is bounded by the multipart limit below.
        ManualTransferE2eProtocol.Require(
            r.ContentLength is null || r.ContentLength <= maxRequest,
            "contact_batch_ciphertext_form_too_large");
        // Replaces the form feature so the multipart body, headers, boundary and values are read
        // under these limits, with at most three values.
        r.HttpContext.Features.Set<IFormFeature>(new FormFeature(r, new FormOptions
        {
            MultipartBodyLengthLimit = maxRequest,
            MultipartHeadersLengthLimit = 8 * 1024,
            MultipartBoundaryLengthLimit = 128,
            ValueLengthLimit = 32 * 1024,
            ValueCountLimit = 3,
            MemoryBufferThreshold = 65_536
        }));
        // Reserves scratch space for the declared length or the ceiling, whichever is smaller; no
        // reservation yields relay_storage_pressure, which StatusFor maps to 507.
        using var scratch = d.uploadScratchReservationFactory.TryReserve(
            Math.Min(r.ContentLength ?? maxRequest, maxRequest), 0,
            admitted.WireLength) ?? throw new ManualTransferE2eException(
                "relay_storage_pressure");

        if (!r.HasFormContentType)
            return Error("contact_batch_ciphertext_form_invalid", 400);
        IFormCollection form;
        // Malformed or truncated multipart data becomes a 400 form_invalid instead of a 409.
        try { form = await r.ReadFormAsync(ct); }
        catch (Exception ex) when (ex is InvalidDataException || ServerHelpers.IsTruncatedMultipartStreamException(ex))
        { return Error("contact_batch_ciphertext_form_invalid", 400); }
        // The form must hold one file named file of exactly the admitted wire length and exactly
        // two fields, whose client transfer id and admission digest match the slot.
        ManualTransferE2eProtocol.Require(form.Files.Count == 1 &&
            form.Files[0].Name == "file" && form.Files[0].Length == admitted.WireLength &&
            form.Count == 2 && form["clientTransferId"].Count == 1 &&
            form["clientTransferId"][0] == slot.ClientTransferId && form["admissionDigest"].Count == 1 &&
            form["admissionDigest"][0] == slot.EnvelopeDigest, "contact_batch_ciphertext_form_invalid");
        await using var stream = form.Files[0].OpenReadStream();
        // The whole file is hashed before any quota is reserved.
        var hash = ManualTransferE2eProtocol.Hex(
            await SHA256.HashDataAsync(stream, ct));
        ManualTransferE2eProtocol.Require(
            hash == admitted.WireHash, "manual_e2e_ciphertext_hash_mismatch");
        // A slot already available returns success without storing again, so a repeated upload of
        // the same item is answered the same way.
        if (slot.State == "available")
            return Results.Ok(new { transferId = slot.TransferId, index, state = "available" });

        // Any state other than reserved or available refuses the upload.
        ManualTransferE2eProtocol.Require(slot.State == "reserved",
            "contact_batch_item_unavailable");
        var user = await d.GetUserByIdAsync(d.metadataDbPath, session.UserId);
        var quota = d.GetEffectiveQuotaBytes(user, d.options.RelayQuotaBytes);
        var store = Reservations(d);
        // Scope, operation and blob name come from the batch id, index and transfer id, so a retry
        // of the same item uses the same reservation keys and blob.
        var scope = ManualContactBatchStore.Scope(id);
        var operation = ManualContactBatchStore.Operation(index, slot.TransferId);
        var blob = ManualContactBatchStore.BlobName(slot.TransferId);
        // The hold is for the admitted wire length under the user's quota and the global staged
        // cap, until the admission context's expiry given in Unix seconds.
        var reservation = await store.TryReserveNamedPayloadWithWriterAsync(
            new DurableNamedPayloadHoldRequest(scope, operation, session.UserId,
                slot.EnvelopeDigest, blob, admitted.WireLength, admitted.WireLength, quota,
                d.options.MaxTotalStagedBytes,
                DateTimeOffset.FromUnixTimeSeconds(
                    admitted.Context.ExpiresAt)),
            async (txDb, tx, token) =>
            {
                // Runs inside the reservation transaction: the batch must still be preparing for
                // this device and the slot still reserved.
                var lockedHeader = await LockedAsync(
                    txDb, tx, session, id, relay, token, timeProvider: RequestClock(r));
                ManualTransferE2eProtocol.Require(
                    lockedHeader.Status == "preparing" &&
                    lockedHeader.SenderDevice == session.DeviceId,
                    "contact_batch_not_preparing");
                await using var heldState = ManualTransferBatchSlotStore.Command(
                    txDb, tx,
                    "SELECT state FROM manual_contact_batch_slots WHERE batch_id=@id AND item_index=@index;",
                    ManualTransferBatchSlotStore.Text("@id", id),
                    ManualTransferBatchSlotStore.Number("@index", index));
                ManualTransferE2eProtocol.Require(
                    await heldState.ExecuteScalarAsync(token) as string == "reserved",
                    "contact_batch_item_not_reserved");
                // Bytes already held in reservations are read in the same transaction.
                var held = await DurableUploadReservationStore.GetHeldBytesInTransactionAsync(
                    txDb, tx, session.UserId, token);
                var durableUserPayload = checked(await d.GetUserQuotaBytes(
                        d.metadataDbPath, session.UserId, token) +
                    await d.GetUserShareLinkBytes(d.metadataDbPath, session.UserId, token));
                // Committed usage is stored payload minus held bytes minus this item's length,
                // floored at zero, for both the user and the global figure.
                var durableUsage = new DurableUploadCommittedUsage(
                    Math.Max(0, durableUserPayload - held.UserBytes -
                        admitted.WireLength),
                    Math.Max(0, (await d.GetGlobalCommittedPayloadBytes(
                        d.metadataDbPath, token)) - held.GlobalBytes -
                        admitted.WireLength));
                return durableUsage;
            },
            ct, true, true);
        var disposition = reservation.Disposition;
        // No writer lease means the hold was refused; the disposition picks the code, and anything
        // unlisted is reported as upload_in_progress.
        if (reservation.WriterLease is null)
            throw new ManualTransferE2eException(disposition switch
            {
                DurableUploadReservationDisposition.UserQuotaExceeded => "relay_quota_exceeded",
                DurableUploadReservationDisposition.GlobalCapExceeded => "global_staged_cap_exceeded",
                DurableUploadReservationDisposition.Conflict => "client_transfer_id_conflict",
                _ => "contact_batch_upload_in_progress"
            });
        // Disposed at method end; the failure path disposes it earlier.
        await using var writerLease = reservation.WriterLease;
        try
        {
            // Opened again because the hashing pass above read the file to its end.
            await using var bodyStream = form.Files[0].OpenReadStream();
            // The blob is written before the slot is bound, so a failure after this point leaves a
            // blob for the cleanup below.
            await d.stagedBlobStorage.PutAsync(blob, bodyStream, ct);
            await using var tx = await db.BeginTransactionAsync(ct);
            // The reservation gate is taken before the batch lock in this transaction.
            await DurableUploadReservationStore.AcquireGateInTransactionAsync(db, tx, ct);
            // Locked again because the batch may have left preparing while the blob was being
            // written.
            var header = await LockedAsync(db, tx, session, id, relay, ct,
                timeProvider: RequestClock(r));
            ManualTransferE2eProtocol.Require(header.Status == "preparing" &&
                header.SenderDevice == session.DeviceId, "contact_batch_not_preparing");
            // Binds the blob, reservation keys and writer id to the slot; the commit makes the
            // slot's upload durable.
            await ManualContactBatchStore.BindUploadAsync(
                db, tx, id, index, blob, scope, operation, writerLease.WriterId, ct);
            await tx.CommitAsync(ct);
            // The slot binding and durable writer owner are committed
            // before acknowledgement.
            return Results.Ok(new { transferId = slot.TransferId, index, state = "available" });
        }
        catch (Exception ex)
        {
            // The lease is released before cleanup starts.
            await writerLease.DisposeAsync();
            try
            {
                // Cleanup is attempted only when it starts now or is already pending; any other
                // result rethrows the original exception.
                var cleanup = await store.TryBeginCleanupAsync(
                    scope, operation, CancellationToken.None);
                // Inside this catch block a bare throw rethrows the original exception; the filter
                // below skips it and the bare catch swallows it, so control goes to the final
                // throw. It acts as an early exit.
                if (cleanup is not (DurableUploadCleanupDisposition.Started or
                    DurableUploadCleanupDisposition.CleanupPending))
                    throw;
                // If the slot already names this blob, the binding committed and the blob must
                // stay, so cleanup stops.
                await using var query = ManualTransferBatchSlotStore.Command(db, null,
                    "SELECT blob_name FROM manual_contact_batch_slots " +
                    "WHERE batch_id=@id AND item_index=@index AND transfer_id=@transfer;",
                    ManualTransferBatchSlotStore.Text("@id", id),
                    ManualTransferBatchSlotStore.Number("@index", index),
                    ManualTransferBatchSlotStore.Text("@transfer", slot.TransferId));
                if (await query.ExecuteScalarAsync(CancellationToken.None) as string == blob)
                    throw;
                // Deletion and verification use CancellationToken.None so an aborted request does
                // not stop cleanup.
                await d.stagedBlobStorage.DeleteIfExistsAsync(blob, CancellationToken.None);
                var verified = await d.stagedBlobStorage
                    .GetDescriptorAsync(blob, CancellationToken.None);
                // The reservation is released only once the blob is confirmed gone; otherwise it
                // is kept as cleanup pending.
                if (verified is null)
                    await store.ReleaseNamedPayloadAfterVerifiedCleanupAsync(
                        scope, operation, CancellationToken.None);
                else
                    await store.MarkCleanupPendingAsync(
                        scope, operation, CancellationToken.None);
            }
            catch (Exception cleanupFailure) when (!ReferenceEquals(cleanupFailure, ex))
            {
                // Failures of the cleanup itself are logged by type name only and do not replace
                // the original exception.
                Telemetry.CaptureNotice(
                    $"manual contact batch upload cleanup failed: {cleanupFailure.GetType().Name}",
                    "relay-cleanup", "manual-contact-batch-upload-cleanup",
                    cleanupFailure.GetType().Name);
            }
            catch
            {
            }
            // The original exception always propagates to the middleware, which maps refusal codes
            // to error responses.
            throw;
        }
    }
}
