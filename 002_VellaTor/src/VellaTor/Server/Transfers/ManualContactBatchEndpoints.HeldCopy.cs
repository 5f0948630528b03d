/*
 * Serves the HTTP API for contact batches under one path prefix: a sender registers capability,
 * runs a preflight, creates a batch, uploads each encrypted item and commits it as an offer, and
 * the recipient then lists offers, accepts with a signed claim, downloads the items and
 * acknowledges them with signed receipts. A middleware step in Map puts the caller's session, the
 * clock and the admission flag into the request items, and every handler reads them back from
 * there. Nearly every handler opens its own connection and transaction and calls LockedAsync,
 * which checks that the caller is a party to the batch, locks the batch row and applies expiry.
 * Only after that does it check state and write. Creation and upload also reserve quota through
 * the durable reservation store, and upload writes the blob before binding it to its slot.
 */
using System.Data; using System.Data.Common;
using Microsoft.AspNetCore.Http.Features;
using VellaTor.Core.Transfers;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;
using VellaTor.Core.Quota;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server.Transfers;

/// <summary>
/// Endpoint handlers are private and are reached only through the routes that Map registers, so
/// they depend on the middleware registered there having already filled the request items.
/// </summary>
internal static class ManualContactBatchEndpoints
{
  private const string Prefix = "/manual-transfer-contact-batches/v1";
  /// <summary>
  /// The key objects are private instances, so they are compared by reference, and no other
  /// component can read or overwrite these request item entries by accident.
  /// </summary>
  private static readonly object SessionItem = new();
  private static readonly object ClockItem = new();
  private static readonly object AdmissionEnabledItem = new();
  /// <summary>
  /// Body of the commit request. The manifest identity it carries must equal the stored batch
  /// identity before a commit is allowed.
  /// </summary>
  private sealed record CommitRequest(string ManifestIdentity);

  /// <summary>
  /// Registers the prefix middleware first and then the routes. Every handler assumes the
  /// middleware has run, because Session, RequestClock and the admission flag are read with
  /// null-forgiving casts. The feature switch is read once here, so changing it takes effect only
  /// at the next Map call.
  /// </summary>
  internal static void Map(WebApplication app, ManualTransferEndpoints.Dependencies d,
    TimeProvider? timeProvider = null)
  {
    bool enabled = ServerCapabilities.IsManualContactBatchEnabled();
    TimeProvider clock = timeProvider ?? TimeProvider.System;
    app.Use(async (context, next) =>
    {
      // Paths outside the prefix pass through without any session check.
      if (!context.Request.Path.StartsWithSegments(Prefix))
      {
        await next(context);
        return;
      }
      // Requests under the prefix that carry no authenticated principal get the closed validation
      // response, and no handler runs for them.
      if (!context.TryGetAuthAccessPrincipal(out var session))
      {
        await context.WriteClosedValidationResponseAsync(clock);
        return;
      }
      // The admission decision is stored as a flag and does not block here. Preflight reports it,
      // and creation refuses new batches when it is false, while reads and retries still go
      // through.
      bool admitted = AuthAccessValidation.ClassifyMutationAdmission(
        context.Request.Method, "/manual-transfer-contact-batches", enabled) == MutationAdmission.Continue;
      context.Items[SessionItem] = session; context.Items[ClockItem] = clock;
      context.Items[AdmissionEnabledItem] = admitted;
      await next(context);
    });

    app.MapPut(Prefix + "/capability", async (HttpRequest r) => await RegisterAsync(r, d));
    app.MapGet(Prefix + "/admitted-binding", async (HttpRequest r) => await AdmittedBindingAsync(r, d));
    app.MapGet(Prefix + "/preflight", async (HttpRequest r, string recipientUserId) =>
      await PreflightAsync(r, recipientUserId, d));
    app.MapPost(Prefix, async (HttpRequest r) => await CreateAsync(r, d));
    app.MapGet(Prefix + "/lookup", async (HttpRequest r, string clientBatchId) =>
      await LookupAsync(r, clientBatchId, d));
    app.MapGet(Prefix + "/offers", async (HttpRequest r, int? limit, string? cursor) =>
      await OffersAsync(r, limit, cursor, d));
    app.MapGet(Prefix + "/sent", async (HttpRequest r, int? limit, string? cursor) =>
      await SentAsync(r, limit, cursor, d));
    // The "{id}" routes come after the fixed segments such as "/lookup", "/offers" and "/sent".
    // Routing picks literal segments over parameters, so those fixed names are never read as batch
    // ids.
    app.MapGet(Prefix + "/{id}", async (HttpRequest r, string id) => await ManifestAsync(r, id, d));
    app.MapGet(Prefix + "/{id}/status", async (HttpRequest r, string id, string manifestIdentity) =>
      await RecipientStatusAsync(r, id, manifestIdentity, d));
    app.MapGet(Prefix + "/{id}/sender-key", async (HttpRequest r, string id) => await SenderKeyAsync(r, id, d));
    app.MapPost(Prefix + "/{id}/items/{index:int}", async (HttpRequest r, string id, int index) =>
      await UploadAsync(r, id, index, d));
    app.MapPost(Prefix + "/{id}/commit", async (HttpRequest r, string id) => await CommitAsync(r, id, d));
    app.MapPost(Prefix + "/{id}/accept", async (HttpRequest r, string id) => await AcceptAsync(r, id, d));
    app.MapGet(Prefix + "/{id}/items/{index:int}/download", async (HttpRequest r, string id, int index) =>
      await DownloadAsync(r, id, index, d));
    app.MapPost(Prefix + "/{id}/ack", async (HttpRequest r, string id) => await AckAsync(r, id, d));
    // One handler covers cancel, decline and recall. The target string chooses the permission rule
    // and the terminal reason inside TerminalAsync.
    app.MapDelete(Prefix + "/{id}", async (HttpRequest r, string id) =>
      await TerminalAsync(r, id, "cancelled", d));
    app.MapPost(Prefix + "/{id}/decline", async (HttpRequest r, string id) =>
      await TerminalAsync(r, id, "declined", d));
    app.MapPost(Prefix + "/{id}/recall", async (HttpRequest r, string id) =>
      await TerminalAsync(r, id, "recalled", d));
  }

  /// <summary>
  /// Error responses use a JSON body with a single error code. The status defaults to 409 unless a
  /// caller passes another one.
  /// </summary>
  private static IResult Error(string code, int status = 409) =>
    Results.Json(new { error = code }, statusCode: status);
  private static AuthAccessValidation Session(HttpRequest r) => (AuthAccessValidation)r.HttpContext.Items[SessionItem]!;
  private static TimeProvider RequestClock(HttpRequest r) => (TimeProvider)r.HttpContext.Items[ClockItem]!;
  /// <summary>
  /// A missing PublicUrl is passed through as an empty string, and every relay comparison and key
  /// binding in this class uses the normalized result.
  /// </summary>
  private static string Relay(ManualTransferEndpoints.Dependencies d) =>
    ContactClipboardCanonical.NormalizeRelayOrigin(d.options.PublicUrl ?? "");
  /// <summary>
  /// The bounded reader returns null when the body is larger than max. That becomes the
  /// metadata-too-large error, and the same limit is passed on to the decoder.
  /// </summary>
  private static async Task<T> BodyAsync<T>(HttpRequest r, int max)
  {
    byte[]? b = await BoundedRequestBodyReader.ReadAsync(r.Body, max, r.HttpContext.RequestAborted);
    ManualTransferE2eProtocol.Require(b is not null, "contact_batch_metadata_too_large");
    return ManualContactBatchProtocol.Decode<T>(b, max);
  }

  /// <summary>
  /// If opening fails, the connection is disposed before the exception is rethrown, so a failed
  /// open leaks nothing. A successful open gives ownership of the connection to the caller.
  /// </summary>
  private static async Task<DbConnection> OpenAsync(
    ManualTransferEndpoints.Dependencies d, CancellationToken ct)
  {
    var db = ServerDb.Create(d.metadataDbPath);
    try { await db.OpenAsync(ct); return db; } catch { await db.DisposeAsync(); throw; }
  }

  /// <summary>
  /// Shared guard for per-batch handlers. It reads the header without a lock to check that the
  /// caller is the sender or the recipient. A stranger gets the same not-found code as for a
  /// missing batch. It then requires an active sender relationship with the other party and, unless
  /// statusOnly is set, checks the selection authority. Only after that does it lock the row, apply
  /// expiry at the given clock's time, and read the header again. Callers therefore see the status
  /// after expiry.
  /// </summary>
  private static async Task<ManualContactBatchStore.Header> LockedAsync(
    DbConnection db, DbTransaction tx, AuthAccessValidation session, string id,
    string relay, CancellationToken ct, bool statusOnly = false, TimeProvider? timeProvider = null)
  {
    ManualTransferE2eProtocol.Id(id);
    ManualContactBatchStore.Header? initial =
      await ManualContactBatchStore.ReadHeaderAsync(db, tx, id, ct);
    if (initial is null) throw new ManualTransferE2eException("contact_batch_not_found");
    ManualTransferE2eProtocol.Require(session.UserId == initial.SenderOwner ||
      session.UserId == initial.RecipientOwner, "contact_batch_not_found");
    // The counterpart passed in is always the other party: the recipient when the caller is the
    // sender, and the sender otherwise.
    await TransferAccountAuthority.RequireActiveSenderAsync(db, tx,
      session.UserId, session.DeviceId, ct,
      session.UserId == initial.SenderOwner ? initial.RecipientOwner : initial.SenderOwner);
    if (!statusOnly)
      _ = await ManualContactBatchAuthority.RequireSelectionAsync(db, tx, initial.Selection,
        initial.SenderOwner, initial.SenderDevice, initial.RecipientOwner,
        session.UserId, relay, ct, timeProvider);
    await ManualContactBatchStore.LockAsync(db, tx, id, ct);
    await ManualContactBatchLifecycle.ExpireAsync(db, tx, id,
      (timeProvider ?? TimeProvider.System).GetUtcNow(), ct);
    // The header is read again after locking and expiry so that any status change made by
    // ExpireAsync is visible. The null-forgiving operator relies on the row still existing after
    // the lock.
    return (await ManualContactBatchStore.ReadHeaderAsync(db, tx, id, ct))!;
  }

  /// <summary>
  /// Stores the caller's capability registration in one transaction and replies with fixed protocol
  /// version values. The body is capped at 32 KiB.
  /// </summary>
  private static async Task<IResult> RegisterAsync(HttpRequest r, ManualTransferEndpoints.Dependencies d)
  {
    var ct = r.HttpContext.RequestAborted;
    ManualContactBatchCapabilityRegistration registration =
      await BodyAsync<ManualContactBatchCapabilityRegistration>(r, 32 * 1024);
    await using var db = await OpenAsync(d, ct);
    await using var tx = await db.BeginTransactionAsync(ct);
    await ManualContactBatchAuthority.RegisterAsync(db, tx, Relay(d), Session(r), registration, ct);
    await tx.CommitAsync(ct);
    return Results.Ok(new { protocol = "manual-transfer-contact-batch-v1",
      clientMin = 1,
      clientMax = 2,
      server = 100 });
  }

  /// <summary>
  /// Requires the query parameter to appear exactly once and not be empty. For example,
  /// "?clientBatchId=a&amp;clientBatchId=b" or "?clientBatchId=" fails with the binding-invalid
  /// code.
  /// </summary>
  private static string ExactQuery(HttpRequest request, string name)
  {
    ManualTransferE2eProtocol.Require(request.Query.TryGetValue(name, out var values) &&
      values.Count == 1 && !string.IsNullOrEmpty(values[0]), "contact_batch_admitted_binding_invalid");
    return values[0]!;
  }

  /// <summary>
  /// Lets a sender confirm that a client batch id still maps to the exact batch it expects. The
  /// answer is "unknown" when no batch exists. The answer is "found", with the full binding, only
  /// when the owner, device, client id, recipient and manifest identity all match and the batch is
  /// still live.
  /// </summary>
  private static async Task<IResult> AdmittedBindingAsync(
    HttpRequest r, ManualTransferEndpoints.Dependencies d)
  {
    string clientId = ManualTransferE2eProtocol.Id(ExactQuery(r, "clientBatchId"));
    string recipient = ManualTransferE2eProtocol.Id(ExactQuery(r, "recipientUserId"));
    // The identity is only checked for hash format here. Its value is compared with the stored
    // identity further down.
    string identity = ExactQuery(r, "manifestIdentity"); ManualTransferE2eProtocol.HashBytes(identity);
    var session = Session(r); var ct = r.HttpContext.RequestAborted; string relay = Relay(d);
    await using var db = await OpenAsync(d, ct);
    await using var tx = await db.BeginTransactionAsync(ct);
    await TransferAccountAuthority.RequireActiveSenderAsync(db, tx,
        session.UserId, session.DeviceId, ct, recipient);
    string? id = await ManualContactBatchStore.FindByClientIdAsync(db, tx,
      session.UserId, session.DeviceId, clientId, ct);
    ManualContactBatchStore.Header? header = id is null ? null :
      await ManualContactBatchStore.ReadHeaderAsync(db, tx, id, ct);
    // When no batch exists, the transaction still commits and the reply is "unknown" rather than
    // an error. A client can probe this way without creating anything.
    if (header is null)
    {
      await tx.CommitAsync(ct);
      return Results.Json(new ManualContactBatchAdmittedLookup("unknown", null),
        ManualContactBatchProtocol.Json);
    }
    // This match runs before the lock, on the unlocked header. Any mismatch gives the
    // binding-invalid error and does not fall back to "unknown".
    ManualTransferE2eProtocol.Require(header.SenderOwner == session.UserId &&
        header.SenderDevice == session.DeviceId && header.Selection.ClientBatchId == clientId &&
        header.RecipientOwner == recipient && header.Identity == identity,
      "contact_batch_admitted_binding_invalid");
    header = await LockedAsync(db, tx, session, id!, relay, ct, timeProvider: RequestClock(r));
    // A batch counts as live only while it is preparing, offered or accepted and its expiry is
    // still later than the request clock. The header used here is the one re-read after
    // LockedAsync has applied expiry.
    bool active = header.Identity == identity && header.RecipientOwner == recipient &&
      header.Status is "preparing" or "offered" or "accepted" &&
      DateTimeOffset.Parse(header.Expires, System.Globalization.CultureInfo.InvariantCulture) >
      RequestClock(r).GetUtcNow();
    ManualTransferE2eProtocol.Require(active, "contact_batch_admitted_binding_unavailable");
    // The selection is checked again with the session as the sender. The returned owner and
    // recipient roots are placed in the binding.
    var roots = await ManualContactBatchAuthority.RequireSelectionAsync(db, tx, header.Selection,
      session.UserId, session.DeviceId, recipient, session.UserId, relay, ct, RequestClock(r));
    var value = new ManualContactBatchAdmittedBinding(1, 2, relay, header.Id, clientId,
      recipient, header.Selection.Identity(), header.Identity, roots.owner, roots.recipient,
      header.Selection.RelationshipPermissionGeneration, header.Status, header.Revision,
      header.Expires);
    await tx.CommitAsync(ct);
    return Results.Json(new ManualContactBatchAdmittedLookup("found", value),
      ManualContactBatchProtocol.Json);
  }

  /// <summary>
  /// Returns false when the header is missing. When it is present, it must hold exactly one value
  /// equal to "registered-support-v1", otherwise the request fails, so a wrong value is never
  /// treated as if the header were missing.
  /// </summary>
  private static bool RegisteredSupportRequested(HttpRequest request)
  {
    if (!request.Headers.TryGetValue(
      "X-VellaTor-Support-Proof-Interpretation", out var values))
      return false;
    ManualTransferE2eProtocol.Require(values.Count == 1 &&
      values[0] == "registered-support-v1",
      "contact_batch_support_proof_interpretation_invalid");
    return true;
  }

  /// <summary>
  /// Tells a sender whether a batch to this recipient could be admitted now, without reserving
  /// anything. It checks the relationship, the sender device key, the recipient root and the
  /// recipient's capability, then reports limits and the admission outcome.
  /// </summary>
  private static async Task<IResult> PreflightAsync(HttpRequest r, string recipient, ManualTransferEndpoints.Dependencies d)
  {
    bool registeredSupport = RegisteredSupportRequested(r);
    var ct = r.HttpContext.RequestAborted; var session = Session(r); string relay = Relay(d);
    await using var db = await OpenAsync(d, ct);
    await using var tx = await db.BeginTransactionAsync(ct);
    await TransferAccountAuthority.RequireActiveSenderAsync(db, tx,
        session.UserId, session.DeviceId, ct, recipient);
    long generation = await ManualContactBatchAuthority.RequireRelationshipAuthorityAsync(db, tx,
      session.UserId, recipient, ct);
    var sender = await ManualTransferE2eEndpoints.ContactDeviceAsync(db, tx, relay, session.UserId,
      session.DeviceId, ct, "manual_e2e_account_key_approval_required");
    var root = await ManualTransferE2eEndpoints.ContactRootAsync(db, tx, relay, recipient, ct,
      "manual_e2e_recipient_unavailable");
    var capability = await ManualContactBatchAuthority.CapabilityAsync(
      db, tx, relay, recipient, root, ct);
    // With no capability at all, the reply is 428 and tells the caller that the recipient must
    // upgrade.
    if (capability is null)
      return Error("contact_batch_recipient_upgrade_required", 428);
    // A caller without the registered-support header also needs a capability backed by a
    // registered support proof. That is a second and stricter lookup, with its own 428 code.
    if (!registeredSupport)
    {
      capability =
        await ManualContactBatchAuthority.CapabilityAsync(db, tx, relay, recipient, root,
          ct, requireRegisteredSupportProof: true);
      if (capability is null)
        return Error("contact_batch_support_proof_upgrade_required", 428);
    }
    // Authorization is checked with zero bytes, so only the relationship and offer limits are
    // tested here, not the size.
    var admission = await ContactTransferAuthorization.AuthorizeAsync(
      db, session.UserId, recipient, 0, DateTimeOffset.UtcNow, ct, tx);
    // Admission is reported as true only when the middleware flag is set and authorization passes.
    // The per-item limit is the configured maximum upload, capped at 2,147,483,648 bytes (2 GiB).
    // That same figure is the fixed total limit.
    var result = new ManualContactBatchPreflight(1, 2, relay, recipient, sender.Root,
      root, capability.Account, generation,
      (bool)r.HttpContext.Items[AdmissionEnabledItem]! && admission.IsAuthorized,
      100,
      Math.Min(d.options.MaxUploadBytes, 2147483648L),
      2147483648L,
      registeredSupport ? "registered-support-v1" : null);
    await tx.CommitAsync(ct);
    return Results.Json(result, ManualContactBatchProtocol.Json);
  }

  /// <summary>
  /// Creates a batch, or returns the existing batch for a retried client batch id. All checks and
  /// writes run inside one admission transaction while the per-user and global admission gate is
  /// held. The manifest is then read on a new connection after that transaction has finished.
  /// </summary>
  private static async Task<IResult> CreateAsync(HttpRequest r, ManualTransferEndpoints.Dependencies d)
  {
    bool registeredSupport = RegisteredSupportRequested(r);
    // The body is capped at 4 MiB. Membership validation checks that the admission entries match
    // the selection and the envelopes before any size limit or database access.
    var payload = await BodyAsync<ManualContactBatchCreate>(r, 4 * 1024 * 1024); payload.Admission.ValidateMembership(payload.Selection, payload.Envelopes);
    // Several failures share one limit code: a client batch id that differs from the selection's,
    // a total size above 2 GiB, or any single envelope larger than the maximum upload.
    ManualTransferE2eProtocol.Require(payload.ClientBatchId == payload.Selection.ClientBatchId &&
      payload.Admission.TotalWireBytes <= 2147483648L &&
      payload.Envelopes.All(x => x.Admission.WireLength <= d.options.MaxUploadBytes),
      "contact_batch_limit_exceeded");
    var session = Session(r); var ct = r.HttpContext.RequestAborted; string relay = Relay(d);
    var user = await d.GetUserByIdAsync(d.metadataDbPath, session.UserId);
    long quota = d.GetEffectiveQuotaBytes(user, d.options.RelayQuotaBytes);
    var store = Reservations(d);
    // The admission gate stays held until the method returns, so it covers the whole transaction
    // below and the manifest read as well.
    await using var admission = await PayloadAdmissionCoordinator.EnterUserAndGlobalAsync(
      session.UserId, ct);
    string id = await store.ExecuteAdmissionAsync(async (db, tx, token) =>
    {
      await TransferAccountAuthority.RequireActiveSenderAsync(db, tx,
        session.UserId, session.DeviceId, token, payload.RecipientUserId);
      var roots = await ManualContactBatchAuthority.RequireSelectionAsync(
        db, tx, payload.Selection, session.UserId, session.DeviceId,
        payload.RecipientUserId, session.UserId, relay, token, RequestClock(r));
      // The batch admission and every envelope admission must verify against the sender root's
      // keys. Their device bindings must also match bindings computed here from the relay, the
      // participant, the current device and the client or operation id. A batch signed for another
      // device is refused.
      payload.Admission.Verify(roots.owner.PublicKeySet(relay));
      ManualTransferE2eProtocol.Require(payload.Admission.SenderDeviceBinding ==
        ManualContactBatchProtocol.BatchDeviceBinding(relay, roots.owner.ParticipantId,
          session.DeviceId, payload.ClientBatchId), "contact_batch_sender_binding_invalid");
      foreach (var envelope in payload.Envelopes)
      {
        envelope.Admission.Verify(roots.owner.PublicKeySet(relay));
        ManualTransferE2eProtocol.Require(envelope.Admission.Context.SenderDeviceBinding ==
          ManualContactBatchProtocol.DeviceBinding(relay, roots.owner.ParticipantId,
            session.DeviceId, envelope.Admission.Context.OperationId),
          "contact_batch_sender_binding_invalid");
      }
      // This is the idempotent retry path. An existing batch with this client id is returned only
      // if its identity equals the admission digest and it has the same recipient, otherwise the
      // result is a conflict. It runs before the admission-disabled check, so retries still
      // succeed when new admission is switched off.
      string? prior = await ManualContactBatchStore.FindByClientIdAsync(db, tx,
        session.UserId, session.DeviceId, payload.ClientBatchId, token);
      if (prior is not null)
      {
        var header = await ManualContactBatchStore.ReadHeaderAsync(db, tx, prior, token);
        ManualTransferE2eProtocol.Require(header is not null &&
          header.Identity == payload.Admission.Digest() &&
          header.RecipientOwner == payload.RecipientUserId, "client_batch_id_conflict");
        return prior;
      }
      ManualTransferE2eProtocol.Require((bool)r.HttpContext.Items[AdmissionEnabledItem]!,
        "contact_batch_admission_disabled");
      var capability = await ManualContactBatchAuthority.CapabilityAsync(
        db, tx, relay, payload.RecipientUserId, roots.recipient, token);
      ManualTransferE2eProtocol.Require(capability is not null,
        "contact_batch_recipient_upgrade_required");
      // When the caller did not send the registered-support header, the recipient must also have a
      // capability backed by a registered support proof, as in Preflight.
      if (!registeredSupport)
      {
        ManualContactBatchCapabilityRegistration? supportCapability =
          await ManualContactBatchAuthority.CapabilityAsync(db, tx, relay,
            payload.RecipientUserId, roots.recipient, token, requireRegisteredSupportProof: true);
        ManualTransferE2eProtocol.Require(supportCapability is not null,
          "contact_batch_support_proof_upgrade_required");
      }
      // Every client transfer id in the selection must be new for this sender and device. One
      // reused id rejects the whole batch before any row is written.
      foreach (var selected in payload.Selection.Items)
      {
        await using var reused = ManualTransferBatchSlotStore.Command(db, tx,
          "SELECT 1 FROM manual_contact_batch_slots WHERE sender_user_id=@owner AND sender_device_id=@device AND client_transfer_id=@client;",
          ManualTransferBatchSlotStore.Text("@owner", session.UserId),
          ManualTransferBatchSlotStore.Text("@device", session.DeviceId),
          ManualTransferBatchSlotStore.Text("@client", selected.ClientTransferId));
        object? existingClient = await reused.ExecuteScalarAsync(token);
        ManualTransferE2eProtocol.Require(existingClient is null, "client_transfer_id_conflict");
      }
      var authorization = await ContactTransferAuthorization.AuthorizeAsync(db, session.UserId,
        payload.RecipientUserId, payload.Admission.TotalWireBytes, DateTimeOffset.UtcNow, token,
        tx);
      // A refused authorization maps to the offer-limit code when that was the verdict. Every
      // other refusal maps to permission revoked.
      ManualTransferE2eProtocol.Require(authorization.IsAuthorized,
        authorization.Verdict == ContactTransferVerdict.OfferLimitReached
          ? "contact_batch_offer_limit_reached" : "contact_batch_permission_revoked");
      // The checked sums throw on overflow rather than wrapping to a smaller value. User usage
      // counts stored bytes, share-link bytes and in-memory reservations. Global usage counts
      // committed payload bytes plus staged reservations.
      long committed = checked(
        d.GetUserQuotaBytes(d.metadataDbPath, session.UserId) +
        d.GetUserShareLinkBytes(d.metadataDbPath, session.UserId) +
        d.uploadQuotaLedger.ReservedBytes(session.UserId));
      long globalCommitted = checked(
        d.GetGlobalCommittedPayloadBytes(d.metadataDbPath) + d.stagedCapLedger.ReservedBytes);
      // The remaining quota floors at zero. For example, with a quota of 100 and 120 bytes
      // committed, Math.Min gives 100 and the remaining space is 0, so any nonzero total is
      // refused and the value never goes negative.
      ManualTransferE2eProtocol.Require(
        payload.Admission.TotalWireBytes <= quota - Math.Min(quota, committed),
        "relay_quota_exceeded");
      // A global cap of zero or less turns off the staged-bytes check. Otherwise the same
      // floor-at-zero rule as the user quota applies.
      ManualTransferE2eProtocol.Require(d.options.MaxTotalStagedBytes <= 0 ||
        payload.Admission.TotalWireBytes <= d.options.MaxTotalStagedBytes -
          Math.Min(d.options.MaxTotalStagedBytes, globalCommitted),
        "global_staged_cap_exceeded");
      // The daily charge counts one transfer for each selected item, and it is written in the same
      // transaction as the batch, so a failed create rolls the charge back too.
      await ChargeDailyAsync(db, tx, d, user, session.UserId, payload.Selection.ItemCount, token);
      return await ManualContactBatchStore.CreateAsync(db, tx,
        session.UserId, session.DeviceId, payload, token);
    }, ct);
    await using var result = await OpenAsync(d, ct);
    return Results.Json(await ManualContactBatchStore.ManifestAsync(result, null, id,
      session.UserId, ct), ManualContactBatchProtocol.Json);
  }

  /// <summary>
  /// Uses the configured reservation store when there is one. Otherwise it builds a store over the
  /// metadata database that reads the live in-memory user and staged ledgers.
  /// </summary>
  private static DurableUploadReservationStore Reservations(ManualTransferEndpoints.Dependencies d) =>
    d.durableUploadReservationStore ?? new DurableUploadReservationStore(d.metadataDbPath,
      null, d.uploadQuotaLedger.ReservedBytes, () => d.stagedCapLedger.ReservedBytes);

  /// <summary>
  /// Adds count to today's per-user transfer tally. Nothing is charged when monetization is off for
  /// the user or when the plan limit is -1.
  /// </summary>
  private static async Task ChargeDailyAsync(DbConnection db, DbTransaction? tx,
    ManualTransferEndpoints.Dependencies d, UserRecord? user, string owner, int count,
    CancellationToken ct)
  {
    int limit = PlanEntitlements.Limits(user?.Plan).TransfersPerDay;
    if (!d.IsMonetizationEnabled(user) || limit == -1)
      return;
    // A single batch bigger than the daily limit fails here, before the upsert. This check is also
    // the only guard when no row for today exists yet.
    ManualTransferE2eProtocol.Require(count <= limit, "transfer_daily_limit_reached");
    DateTimeOffset now = DateTimeOffset.UtcNow;
    // The conditional upsert touches a row only when the current count plus this count stays
    // within the limit. For example, with a limit of 10, a stored count of 8 and a count of 2, the
    // condition 8 <= 8 holds and the row becomes 10. With a count of 3, 8 <= 7 fails, no row
    // changes and the call reports the limit.
    await using var command = ManualTransferBatchSlotStore.Command(db, tx,
      """
      INSERT INTO plan_daily_usage(user_id,usage_date,transfer_count,updated_at) VALUES(@owner,@date,@count,@now)
      ON CONFLICT(user_id,usage_date) DO UPDATE SET transfer_count=plan_daily_usage.transfer_count+@count,updated_at=excluded.updated_at
      WHERE plan_daily_usage.transfer_count<=@limit-@count;
      """, ManualTransferBatchSlotStore.Text("@owner", owner),
      ManualTransferBatchSlotStore.Text("@date", now.UtcDateTime.ToString("yyyy-MM-dd")),
      ManualTransferBatchSlotStore.Number("@count", count), ManualTransferBatchSlotStore.Text("@now", now.UtcDateTime.ToString("O")),
      ManualTransferBatchSlotStore.Number("@limit", limit));
    int changed = await command.ExecuteNonQueryAsync(ct);
    ManualTransferE2eProtocol.Require(changed == 1, "transfer_daily_limit_reached");
  }

  /// <summary>
  /// Returns the lookup record for one of the caller's client batch ids. The batch's expiry is
  /// applied and its lookup record is synced first, so a stale record is not returned.
  /// </summary>
  private static async Task<IResult> LookupAsync(HttpRequest r, string clientId, ManualTransferEndpoints.Dependencies d)
  {
    ManualTransferE2eProtocol.Id(clientId);
    var session = Session(r); var ct = r.HttpContext.RequestAborted;
    await using var db = await OpenAsync(d, ct);
    await using var tx = await db.BeginTransactionAsync(ct);
    await TransferAccountAuthority.RequireActiveSenderAsync(db, tx,
        session.UserId, session.DeviceId, ct);
    string? id = await ManualContactBatchStore.FindByClientIdAsync(db, tx,
      session.UserId, session.DeviceId, clientId, ct);
    if (id is not null && await ManualContactBatchStore.ReadHeaderAsync(db, tx, id, ct) is not null)
    {
      await ManualContactBatchLifecycle.ExpireAsync(db, tx, id, DateTimeOffset.UtcNow, ct);
      await ManualContactBatchStore.SyncLookupAsync(db, tx, id, ct);
    }
    var result = await ManualContactBatchStore.LookupAsync(db, tx, session.UserId,
      session.DeviceId, clientId, ct);
    await tx.CommitAsync(ct);
    return Results.Json(result, ManualContactBatchProtocol.Json);
  }

  /// <summary>
  /// Returns the manifest to either party. A recipient sees nothing while the batch is preparing. A
  /// recipient must also pass the selection authority check and hold a receiver capability for the
  /// current device. statusOnly is set so that LockedAsync does not repeat the selection check.
  /// </summary>
  private static async Task<IResult> ManifestAsync(HttpRequest r, string id, ManualTransferEndpoints.Dependencies d)
  {
    var session = Session(r); var ct = r.HttpContext.RequestAborted;
    await using var db = await OpenAsync(d, ct);
    await using var tx = await db.BeginTransactionAsync(ct);
    var header = await LockedAsync(db, tx, session, id, Relay(d), ct, true, RequestClock(r));
    if (session.UserId == header.RecipientOwner)
    {
      if (header.Status == "preparing") return Error("contact_batch_not_offered", 404);
      _ = await ManualContactBatchAuthority.RequireSelectionAsync(db, tx, header.Selection,
        header.SenderOwner, header.SenderDevice, header.RecipientOwner, session.UserId,
        Relay(d), ct, RequestClock(r));
      var root = await ManualTransferE2eEndpoints.ContactRootAsync(db, tx, Relay(d), session.UserId, ct,
        "manual_e2e_account_key_approval_required");
      var capability = await ManualContactBatchAuthority.CapabilityAsync(db, tx, Relay(d), session.UserId, root,
        ct, deviceId: session.DeviceId);
      ManualTransferE2eProtocol.Require(capability is not null, "contact_batch_receiver_capability_required");
    }
    var result = await ManualContactBatchStore.ManifestAsync(db, tx, id, session.UserId, ct);
    await tx.CommitAsync(ct);
    return Results.Json(result, ManualContactBatchProtocol.Json);
  }

  /// <summary>
  /// Lightweight status poll for the recipient. Every failed check, including a different claimant
  /// device, returns not-found, so the reply does not tell which condition failed. The response is
  /// marked no-store so caches do not keep it.
  /// </summary>
  private static async Task<IResult> RecipientStatusAsync(
    HttpRequest r, string id, string manifestIdentity, ManualTransferEndpoints.Dependencies d)
  {
    var session = Session(r); var ct = r.HttpContext.RequestAborted;
    ManualTransferE2eProtocol.HashBytes(manifestIdentity);
    await using var db = await OpenAsync(d, ct);
    await using var tx = await db.BeginTransactionAsync(ct);
    var header = await LockedAsync(db, tx, session, id, Relay(d), ct, true, RequestClock(r));
    // While no device has claimed the batch, any of the recipient's devices may poll. Once it is
    // claimed, only the claimant device may poll.
    ManualTransferE2eProtocol.Require(session.UserId == header.RecipientOwner &&
      header.Offered is not null && manifestIdentity == header.Identity &&
      header.Selection.Relay == Relay(d) &&
      (header.ClaimantDevice is null || header.ClaimantDevice == session.DeviceId),
      "contact_batch_not_found");
    var manifest = await ManualContactBatchStore.ManifestAsync(db, tx, id,
      session.UserId, ct);
    var result = ManualContactBatchStatus.FromManifest(manifest, session.DeviceId);
    await tx.CommitAsync(ct);
    r.HttpContext.Response.Headers.CacheControl = "no-store";
    return Results.Json(result, ManualContactBatchProtocol.Json);
  }

  /// <summary>
  /// Gives the recipient the sender's contact root, but only while the batch is offered or
  /// accepted. If the root is missing, the error code comes from RootMissingCode.
  /// </summary>
  private static async Task<IResult> SenderKeyAsync(HttpRequest r, string id, ManualTransferEndpoints.Dependencies d)
  {
    var session = Session(r); var ct = r.HttpContext.RequestAborted;
    await using var db = await OpenAsync(d, ct); await using var tx = await db.BeginTransactionAsync(ct);
    var header = await LockedAsync(db, tx, session, id, Relay(d), ct, timeProvider: RequestClock(r));
    ManualTransferE2eProtocol.Require(session.UserId == header.RecipientOwner &&
      header.Status is "offered" or "accepted", "contact_batch_not_found");
    var root = await ManualTransferE2eEndpoints.ContactRootAsync(db, tx, Relay(d), header.SenderOwner, ct,
      ManualTransferE2eEndpoints.RootMissingCode(header.SenderOwner, session.UserId));
    await tx.CommitAsync(ct);
    return Results.Json(root, ManualContactBatchProtocol.Json);
  }

  /// <summary>
  /// Pages through offers addressed to the caller, ordered by batch id. The cursor is the last id
  /// of the previous page. Batches whose expiry is older than 30 days are left out.
  /// </summary>
  private static async Task<IResult> OffersAsync(HttpRequest r, int? limit, string? cursor, ManualTransferEndpoints.Dependencies d)
  {
    if (cursor is not null) ManualTransferE2eProtocol.Id(cursor);
    var session = Session(r); var ct = r.HttpContext.RequestAborted;
    await using var db = await OpenAsync(d, ct);
    var root = await ManualTransferE2eEndpoints.ContactRootAsync(db, null, Relay(d), session.UserId, ct,
      "manual_e2e_account_key_approval_required");
    var capability = await ManualContactBatchAuthority.CapabilityAsync(db, null, Relay(d), session.UserId, root, ct,
      deviceId: session.DeviceId);
    ManualTransferE2eProtocol.Require(capability is not null, "contact_batch_receiver_capability_required");
    // The page size defaults to 20 and is clamped to 1..100. For example, 0 becomes 1 and 500
    // becomes 100. One extra row is queried so that a further page can be detected.
    int size = Math.Clamp(limit ?? 20, 1, 100);
    var ids = new List<string>();
    // The id query runs without a transaction. Each batch is then locked and summarized in its own
    // short transaction, so one batch's lock is held only while that batch is handled.
    await using (var query = ManualTransferBatchSlotStore.Command(db, null,
      """
      SELECT batch_id FROM manual_contact_batches WHERE recipient_user_id=@owner AND offered_at_utc IS NOT NULL
          AND expires_at_utc>=@cutoff AND (@cursor IS NULL OR batch_id>@cursor) ORDER BY batch_id LIMIT @limit;
      """, ManualTransferBatchSlotStore.Text("@owner", session.UserId),
      ManualTransferBatchSlotStore.Text("@cutoff", DateTimeOffset.UtcNow.AddDays(-30).UtcDateTime.ToString("O")),
      ("@cursor", (object?)cursor, DbType.String),
      ManualTransferBatchSlotStore.Number("@limit", size + 1)))
    await using (var reader = await query.ExecuteReaderAsync(ct)) while (await reader.ReadAsync(ct))
      ids.Add(reader.GetString(0));
    var summaries = new List<ManualContactBatchOfferSummary>();
    foreach (string id in ids.Take(size))
    {
      await using var tx = await db.BeginTransactionAsync(ct);
      var header = await LockedAsync(db, tx, session, id, Relay(d), ct,
        statusOnly: true, timeProvider: RequestClock(r));
      // A failed selection check does not fail the page. Its error code is stored as the refusal
      // field of that summary, and any other kind of exception still ends the whole request.
      string? refusal = null;
      try
      {
        _ = await ManualContactBatchAuthority.RequireSelectionAsync(db, tx, header.Selection,
          header.SenderOwner, header.SenderDevice, header.RecipientOwner,
          session.UserId, Relay(d), ct, RequestClock(r));
      }
      catch (ManualTransferE2eException exception) { refusal = exception.Code; }
      var manifest = await ManualContactBatchStore.ManifestAsync(db, tx, id,
        session.UserId, ct);
      summaries.Add(new ManualContactBatchOfferSummary(id, header.Selection.ClientBatchId,
        header.Identity, header.Revision, header.Selection.ItemCount, manifest.Status,
        header.Created, header.Expires, refusal));
      await tx.CommitAsync(ct);
    }
    // When the extra row came back, the next cursor is the last id actually returned. For example,
    // with size 20 and 21 ids, the cursor is ids[19] and the next page asks for ids greater than
    // it.
    return Results.Json(new ManualContactBatchOfferPage(summaries, ids.Count > size ? ids[size - 1] : null),
      ManualContactBatchProtocol.Json);
  }

  /// <summary>
  /// Turns a fully uploaded batch from preparing into offered. Only the sender device that created
  /// the batch can do this, and the manifest identity must match. Repeating the commit on a batch
  /// that is already offered returns the manifest without changing anything.
  /// </summary>
  private static async Task<IResult> CommitAsync(HttpRequest r, string id, ManualTransferEndpoints.Dependencies d)
  {
    var payload = await BodyAsync<CommitRequest>(r, 32 * 1024);
    var session = Session(r); var ct = r.HttpContext.RequestAborted;
    await using var db = await OpenAsync(d, ct); await using var tx = await db.BeginTransactionAsync(ct);
    var header = await LockedAsync(db, tx, session, id, Relay(d), ct, timeProvider: RequestClock(r));
    ManualTransferE2eProtocol.Require(session.UserId == header.SenderOwner &&
      session.DeviceId == header.SenderDevice && payload.ManifestIdentity == header.Identity,
      "contact_batch_sender_binding_invalid");
    // The batch is complete only when the number of available slots with a bound blob equals the
    // item count. The update is also guarded on status='preparing', so if another commit has
    // already moved the batch, zero rows change and the commit-race error follows.
    if (header.Status == "preparing")
    {
      await using var complete = ManualTransferBatchSlotStore.Command(db, tx,
        "SELECT COUNT(*) FROM manual_contact_batch_slots WHERE batch_id=@id AND state='available' AND blob_name IS NOT NULL;",
        ManualTransferBatchSlotStore.Text("@id", id));
      object? count = await complete.ExecuteScalarAsync(ct);
      ManualTransferE2eProtocol.Require(Convert.ToInt64(count) == header.Selection.ItemCount,
        "contact_batch_incomplete");
      await using var update = ManualTransferBatchSlotStore.Command(db, tx,
        "UPDATE manual_contact_batches SET status='offered',offered_at_utc=@now,revision=revision+1 WHERE batch_id=@id AND status='preparing';",
        ManualTransferBatchSlotStore.Text("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O")),
        ManualTransferBatchSlotStore.Text("@id", id));
      int changed = await update.ExecuteNonQueryAsync(ct);
      ManualTransferE2eProtocol.Require(changed == 1, "contact_batch_commit_race");
      await ManualContactBatchStore.SyncLookupAsync(db, tx, id, ct);
    }
    else
      ManualTransferE2eProtocol.Require(header.Offered is not null, "contact_batch_not_preparing");
    var manifest = await ManualContactBatchStore.ManifestAsync(db, tx, id, session.UserId, ct);
    await tx.CommitAsync(ct);
    return Results.Json(manifest, ManualContactBatchProtocol.Json);
  }

  /// <summary>
  /// Pages through batches the caller sent, using the same cursor and size rules as OffersAsync,
  /// all in one transaction. Expiry is applied to each batch before its manifest is read. No
  /// refusal is reported for sent batches.
  /// </summary>
  private static async Task<IResult> SentAsync(HttpRequest r, int? limit, string? cursor, ManualTransferEndpoints.Dependencies d)
  {
    if (cursor is not null) ManualTransferE2eProtocol.Id(cursor);
    var session = Session(r); var ct = r.HttpContext.RequestAborted; int size = Math.Clamp(limit ?? 20, 1, 100);
    await using var db = await OpenAsync(d, ct); await using var tx = await db.BeginTransactionAsync(ct);
    await TransferAccountAuthority.RequireActiveSenderAsync(db, tx,
      session.UserId, session.DeviceId, ct);
    var ids = new List<string>();
    await using (var query = ManualTransferBatchSlotStore.Command(db, tx,
      """
      SELECT batch_id FROM manual_contact_batches WHERE sender_user_id=@owner AND expires_at_utc>=@cutoff
          AND (@cursor IS NULL OR batch_id>@cursor) ORDER BY batch_id LIMIT @limit;
      """, ManualTransferBatchSlotStore.Text("@owner", session.UserId),
      ("@cursor", (object?)cursor, DbType.String),
      ManualTransferBatchSlotStore.Number("@limit", size + 1),
      ManualTransferBatchSlotStore.Text("@cutoff",
        DateTimeOffset.UtcNow.AddDays(-30).UtcDateTime.ToString("O"))))
    await using (var reader = await query.ExecuteReaderAsync(ct))
      while (await reader.ReadAsync(ct)) ids.Add(reader.GetString(0));
    var rows = new List<ManualContactBatchOfferSummary>();
    foreach (string id in ids.Take(size))
    {
      await ManualContactBatchLifecycle.ExpireAsync(db, tx, id, DateTimeOffset.UtcNow, ct);
      var manifest = await ManualContactBatchStore.ManifestAsync(db, tx, id, session.UserId, ct);
      rows.Add(new(id, manifest.Selection.ClientBatchId, manifest.ManifestIdentity,
        manifest.ManifestRevision, manifest.Selection.ItemCount, manifest.Status,
        manifest.CreatedAtUtc, manifest.ExpiresAtUtc, null));
    }
    await tx.CommitAsync(ct);
    return Results.Json(new ManualContactBatchOfferPage(rows, ids.Count > size ? ids[size - 1] : null),
      ManualContactBatchProtocol.Json);
  }

  /// <summary>
  /// The recipient device claims the batch. The claim must verify against the recipient root's keys
  /// and name exactly this batch, relay, manifest identity, device, participant, root epoch, device
  /// key revision and public key hash. The store then records the accept.
  /// </summary>
  private static async Task<IResult> AcceptAsync(HttpRequest r, string id, ManualTransferEndpoints.Dependencies d)
  {
    var claim = await BodyAsync<ContactBatchClaim>(r, 32 * 1024);
    var session = Session(r); var ct = r.HttpContext.RequestAborted; string relay = Relay(d);
    await using var db = await OpenAsync(d, ct); await using var tx = await db.BeginTransactionAsync(ct);
    var header = await LockedAsync(db, tx, session, id, relay, ct, timeProvider: RequestClock(r));
    ManualTransferE2eProtocol.Require(session.UserId == header.RecipientOwner,
      "contact_batch_not_found");
    var current = await ManualTransferE2eEndpoints.ContactDeviceAsync(db, tx, relay,
      session.UserId, session.DeviceId, ct, "manual_e2e_account_key_approval_required");
    var capability = await ManualContactBatchAuthority.CapabilityAsync(db, tx, relay, session.UserId,
      current.Root, ct, deviceId: session.DeviceId);
    ManualTransferE2eProtocol.Require(capability is not null, "contact_batch_receiver_capability_required");
    // The claim's signature is checked before its fields are compared, so an unsigned claim with
    // matching fields is still refused.
    claim.Verify(current.Root.PublicKeySet(relay));
    // The device key hash is SHA-256 over the stored public key, decoded with the expected length
    // 65, in hex. The claim must carry the same value.
    ManualTransferE2eProtocol.Require(claim.BatchId == id && claim.Relay == relay &&
      claim.ManifestIdentity == header.Identity && claim.ClaimantDeviceId == session.DeviceId &&
      claim.RecipientParticipant == current.Root.ParticipantId && claim.ReceiverEpoch == current.Root.Epoch &&
      claim.ClaimantDeviceKeyRevision == current.KeyRevision &&
      claim.ClaimantDevicePublicHash == ManualTransferE2eProtocol.Hex(
        System.Security.Cryptography.SHA256.HashData(ManualTransferE2eProtocol.B64(current.PublicKey, 65))),
      "contact_batch_claim_binding_invalid");
    await ManualContactBatchStore.AcceptAsync(db, tx, id, session.DeviceId, current,
      claim, DateTimeOffset.UtcNow, ct);
    var manifest = await ManualContactBatchStore.ManifestAsync(db, tx, id,
      session.UserId, ct);
    await tx.CommitAsync(ct);
    return Results.Json(manifest, ManualContactBatchProtocol.Json);
  }

  /// <summary>
  /// The claimant device acknowledges received items with signed receipts. Receipts are all
  /// validated before any is recorded, so one bad receipt rejects the whole request. Only slots
  /// that are still available are recorded, and the reply lists the indices that now show as
  /// delivered.
  /// </summary>
  private static async Task<IResult> AckAsync(HttpRequest r, string id, ManualTransferEndpoints.Dependencies d)
  {
    var payload = await BodyAsync<ManualContactBatchAck>(r, 256 * 1024);
    var session = Session(r); var ct = r.HttpContext.RequestAborted; string relay = Relay(d);
    await using var db = await OpenAsync(d, ct); await using var tx = await db.BeginTransactionAsync(ct);
    var header = await LockedAsync(db, tx, session, id, relay, ct, timeProvider: RequestClock(r));
    ManualTransferE2eProtocol.Require(session.UserId == header.RecipientOwner && header.Claim is not null &&
      header.ClaimantDevice == session.DeviceId, "contact_batch_claim_required");
    var claim = header.Claim ?? throw new ManualTransferE2eException("contact_batch_claim_required");
    // A stale manifest identity or revision is not an error that discards the work. The reply is a
    // 409 carrying the current manifest, and the transaction still commits, so expiry applied by
    // LockedAsync is kept.
    if (payload.ManifestIdentity != header.Identity || payload.ManifestRevision != header.Revision)
    {
      var refresh = await ManualContactBatchStore.ManifestAsync(db, tx, id,
        session.UserId, ct);
      await tx.CommitAsync(ct);
      return Results.Json(new { error = "batch_manifest_revision_mismatch", refresh },
        ManualContactBatchProtocol.Json, statusCode: 409);
    }
    // The receipt count must be 1..100 and the indices strictly increasing with no repeats. For
    // example, [0,2,5] passes, while [2,0] or [1,1] fails the comparison with the sorted,
    // de-duplicated list.
    ManualTransferE2eProtocol.Require(payload.Receipts is { Count: > 0 and <= 100 } &&
      payload.Receipts.Select(x => x.Index).SequenceEqual(payload.Receipts.Select(x => x.Index).Distinct().Order()),
      "contact_batch_invalid_receipt_indices");
    var current = await ManualTransferE2eEndpoints.ContactDeviceAsync(db, tx, relay,
      session.UserId, session.DeviceId, ct, "manual_e2e_account_key_approval_required");
    // If the device key revision or the root epoch has changed since the claim, every receipt is
    // refused, even one that would verify under the new key.
    ManualTransferE2eProtocol.Require(current.KeyRevision == claim.ClaimantDeviceKeyRevision &&
      current.Root.Epoch == claim.ReceiverEpoch, "contact_batch_claim_key_changed");
    var manifest = await ManualContactBatchStore.ManifestAsync(db, tx, id,
      session.UserId, ct);
    foreach (var receipt in payload.Receipts)
    {
      ManualTransferE2eProtocol.Require(receipt.Index >= 0 && receipt.Index < manifest.Slots.Count,
        "contact_batch_invalid_receipt_indices");
      var slot = manifest.Slots[receipt.Index];
      receipt.Verify(current.Root.PublicKeySet(relay));
      ManualTransferE2eProtocol.Require(receipt.Relay == relay && receipt.BatchId == id &&
        receipt.ManifestIdentity == header.Identity &&
        receipt.ClientTransferId == slot.ClientTransferId &&
        receipt.RemoteTransferId == slot.TransferId && receipt.EnvelopeDigest == slot.EnvelopeDigest &&
        receipt.ServerClaimId == header.ClaimId && receipt.ClaimantDeviceId == session.DeviceId &&
        receipt.RecipientParticipant == current.Root.ParticipantId &&
        receipt.ReceiverEpoch == current.Root.Epoch &&
        receipt.ClaimantDeviceKeyRevision == current.KeyRevision,
        "contact_batch_receipt_binding_invalid");
    }
    // Receipts for slots that are no longer available, such as ones already delivered, are
    // skipped, so repeating an acknowledgement records nothing twice.
    foreach (var receipt in payload.Receipts)
      if (manifest.Slots[receipt.Index].State == "available")
        await ManualContactBatchStore.RecordReceiptAsync(db, tx, header, current, receipt,
          DateTimeOffset.UtcNow, ct);
    manifest = await ManualContactBatchStore.ManifestAsync(db, tx, id,
      session.UserId, ct);
    await tx.CommitAsync(ct);
    // The manifest is read again after recording, so the delivered list is based on the state
    // written in this transaction.
    return Results.Json(new { status = "ok", manifest,
      delivered = payload.Receipts.Where(x => manifest.Slots[x.Index].State == "delivered").Select(x => x.Index) },
      ManualContactBatchProtocol.Json);
  }

  /// <summary>
  /// Applies cancel, decline or recall. Decline records reason "declined" and the other two record
  /// "withdrawn". Each rule lets a terminal state repeat, so a retry of the same action succeeds.
  /// </summary>
  private static async Task<IResult> TerminalAsync(
    HttpRequest r, string id, string target, ManualTransferEndpoints.Dependencies d)
  {
    var session = Session(r); var ct = r.HttpContext.RequestAborted;
    await using var db = await OpenAsync(d, ct); await using var tx = await db.BeginTransactionAsync(ct);
    var header = await LockedAsync(db, tx, session, id, Relay(d), ct,
      statusOnly: true, timeProvider: RequestClock(r));
    if (target == "declined")
    {
      // Only the recipient may decline, only before any claim, and only while the batch is offered
      // or already declined.
      bool allowed = session.UserId == header.RecipientOwner && header.ClaimId is null &&
        header.Status is "offered" or "declined";
      ManualTransferE2eProtocol.Require(allowed, "contact_batch_cannot_decline");
    }
    else
    {
      // Cancel must come from the sending device. Recall may come from any device of the sender.
      ManualTransferE2eProtocol.Require(session.UserId == header.SenderOwner &&
        (target == "recalled" || session.DeviceId == header.SenderDevice), "contact_batch_sender_binding_invalid");
      // Cancel is allowed only while the batch is preparing, or already cancelled, and gives
      // already-committed after that. Recall requires that the batch was offered.
      ManualTransferE2eProtocol.Require(target == "cancelled"
        ? header.Status is "preparing" or "cancelled" : header.Offered is not null,
        target == "cancelled" ? "batch_already_committed" : "contact_batch_not_offered");
    }
    await ManualContactBatchLifecycle.TerminalizeAsync(db, tx, id, target,
      target == "declined" ? "declined" : "withdrawn", DateTimeOffset.UtcNow, ct);
    var result = await ManualContactBatchStore.ManifestAsync(db, tx, id,
      session.UserId, ct);
    await tx.CommitAsync(ct);
    return Results.Json(result, ManualContactBatchProtocol.Json);
  }

  /// <summary>
  /// Streams one available item to the claimant device of an accepted batch. The slot details are
  /// read and that transaction is committed before streaming starts, so no row lock is held while
  /// the blob is sent.
  /// </summary>
  private static async Task<IResult> DownloadAsync(HttpRequest r, string id, int index, ManualTransferEndpoints.Dependencies d)
  {
    var session = Session(r); var ct = r.HttpContext.RequestAborted;
    await using var db = await OpenAsync(d, ct);
    string blob; string digest; string hash; long length;
    await using (var tx = await db.BeginTransactionAsync(ct))
    {
      var header = await LockedAsync(db, tx, session, id, Relay(d), ct,
        timeProvider: RequestClock(r));
      ManualTransferE2eProtocol.Require(header.Status == "accepted" && header.RecipientOwner == session.UserId &&
        header.ClaimantDevice == session.DeviceId && header.Claim is not null,
        "contact_batch_claim_required");
      var claim = header.Claim ?? throw new ManualTransferE2eException("contact_batch_claim_required");
      var current = await ManualTransferE2eEndpoints.ContactDeviceAsync(db, tx, Relay(d),
        session.UserId, session.DeviceId, ct, "manual_e2e_account_key_approval_required");
      // If the claimant device key or the root epoch has changed since the claim, the download is
      // refused, as it is for acknowledgements.
      ManualTransferE2eProtocol.Require(current.KeyRevision == claim.ClaimantDeviceKeyRevision &&
        current.Root.Epoch == claim.ReceiverEpoch, "contact_batch_claim_key_changed");
      await using var query = ManualTransferBatchSlotStore.Command(db, tx,
        """
        SELECT blob_name,envelope_digest,wire_hash,wire_length FROM manual_contact_batch_slots
        WHERE batch_id=@id AND item_index=@index AND state='available';
        """, ManualTransferBatchSlotStore.Text("@id", id),
        ManualTransferBatchSlotStore.Number("@index", index));
      await using var reader = await query.ExecuteReaderAsync(ct);
      // The slot must exist, be available and have a blob name. A null blob name counts the same
      // as a missing slot.
      ManualTransferE2eProtocol.Require(await reader.ReadAsync(ct) && !reader.IsDBNull(0), "contact_batch_item_unavailable");
      blob = reader.GetString(0); digest = reader.GetString(1); hash = reader.GetString(2);
      // The reader is disposed before the commit so that no open reader is left on the transaction
      // when it commits.
      length = reader.GetI64(3); await reader.DisposeAsync(); await tx.CommitAsync(ct);
    }
    var descriptor = await d.stagedBlobStorage.GetDescriptorAsync(blob, ct);
    // A blob missing from storage is recorded as lost. A new transaction locks the batch, moves
    // the slot to storage_lost and marks the blob's deletion as verified. The client gets 410.
    if (descriptor is null)
    {
      await using var tx = await db.BeginTransactionAsync(ct);
      await ManualContactBatchStore.LockAsync(db, tx, id, ct);
      await ManualContactBatchStore.TransitionSlotAsync(db, tx, id, index,
        "storage_lost", DateTimeOffset.UtcNow, ct);
      await RelayPayloadDeletionStore.MarkVerifiedDeletedAsync(db, tx, blob,
        DateTimeOffset.UtcNow, ct);
      await tx.CommitAsync(ct);
      return Error("contact_batch_storage_lost", 410);
    }
    r.HttpContext.Response.Headers["X-VellaTor-Manual-E2E"] = "2";
    r.HttpContext.Response.Headers["X-VellaTor-Manual-Envelope"] = digest;
    r.HttpContext.Response.Headers["X-Content-Hash"] = hash;
    // The content length comes from the stored wire length, not from the storage descriptor.
    r.HttpContext.Response.ContentLength = length;
    return Results.Stream(await d.stagedBlobStorage.OpenReadAsync(blob, ct), "application/octet-stream");
  }

  /// <summary>
  /// Receives the ciphertext for one slot. The form and its hash are checked against the stored
  /// admission before any quota is reserved. A durable named reservation with a writer lease is
  /// then taken, the blob is written, and the blob is bound to the slot in its own transaction. A
  /// failure after the reservation starts cleanup of the blob and the reservation.
  /// </summary>
  private static async Task<IResult> UploadAsync(
    HttpRequest r, string id, int index, ManualTransferEndpoints.Dependencies d)
  {
    var ct = r.HttpContext.RequestAborted; var session = Session(r);
    ManualTransferE2eProtocol.Require(r.HasFormContentType,
      "contact_batch_ciphertext_form_required");
    var admissionHeader = r.Headers["X-VellaTor-Manual-Admission"];
    ManualTransferE2eProtocol.Require(admissionHeader.Count == 1,
      "manual_e2e_admission_required");
    // The admission comes from a request header rather than the form. This lets the exact
    // ciphertext size be known before the body is read.
    var admitted = ManualContactBatchProtocol.FromHeader<ManualContactBatchItemAdmission>(
      admissionHeader[0]!);
    string relay = Relay(d);
    await using var db = await OpenAsync(d, ct);
    ManualContactBatchSlot slot;
    // This first transaction only checks that the caller is the preparing sender device, that the
    // index is in range, and that the header admission equals both the slot's digest and its
    // stored admission record. It commits at once, so no lock is held while the body is read.
    await using (var initial = await db.BeginTransactionAsync(ct))
    {
      var header = await LockedAsync(db, initial, session, id, relay, ct, timeProvider: RequestClock(r));
      ManualTransferE2eProtocol.Require(session.UserId == header.SenderOwner &&
        session.DeviceId == header.SenderDevice && header.Status == "preparing",
        "contact_batch_not_preparing");
      var manifest = await ManualContactBatchStore.ManifestAsync(db, initial, id,
        session.UserId, ct);
      ManualTransferE2eProtocol.Require(index >= 0 && index < manifest.Slots.Count,
        "contact_batch_index_invalid");
      slot = manifest.Slots[index];
      ManualTransferE2eProtocol.Require(
        admitted.Digest() == slot.EnvelopeDigest && admitted == slot.Envelope?.Admission &&
        admitted.WireLength <= d.options.MaxUploadBytes,
        "manual_e2e_admission_mismatch");
      await initial.CommitAsync(ct);
    }
    // The allowance is the exact ciphertext length plus 64 KiB for multipart framing. For example,
    // a wire length of 1,000,000 allows 1,065,536 bytes. The server body limit is raised or
    // lowered to this value only when that limit can still be changed.
    long maximum = checked(admitted.WireLength + 65536);
    if (r.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } limit)
      limit.MaxRequestBodySize = maximum;
    ManualTransferE2eProtocol.Require(r.ContentLength is null || r.ContentLength <= maximum,
      "contact_batch_ciphertext_form_too_large");
    // The form reader is replaced with tight limits: the whole multipart body within the
    // allowance, small headers and values, and at most three values. This takes effect only
    // because the form has not been read yet.
    r.HttpContext.Features.Set<IFormFeature>(new FormFeature(r, new FormOptions
    {
      MultipartBodyLengthLimit = maximum,
      MultipartHeadersLengthLimit = 8 * 1024,
      MultipartBoundaryLengthLimit = 128,
      ValueLengthLimit = 32 * 1024,
      ValueCountLimit = 3,
      MemoryBufferThreshold = 64 * 1024
    }));
    // Local scratch space is reserved for the body at the declared length, capped at the
    // allowance. Without a reservation, the request fails with storage pressure before the form is
    // read.
    using var scratch = d.uploadScratchReservationFactory.TryReserve(
      Math.Min(r.ContentLength ?? maximum, maximum), 0L, admitted.WireLength);
    ManualTransferE2eProtocol.Require(scratch is not null, "relay_storage_pressure");
    if (!r.HasFormContentType) return Error("contact_batch_ciphertext_form_invalid", 400);
    IFormCollection form;
    // Multipart limit failures and malformed forms raise InvalidDataException, and they are
    // returned as a 400 instead of a server error.
    try { form = await r.ReadFormAsync(ct); }
    catch (InvalidDataException) { return Error("contact_batch_ciphertext_form_invalid", 400); }
    // The form must hold exactly one file part named "file", with exactly the admitted length, and
    // exactly two fields. Those fields must repeat the slot's client transfer id and envelope
    // digest.
    ManualTransferE2eProtocol.Require(form.Files.Count == 1 && form.Files[0].Name == "file" &&
      form.Files[0].Length == admitted.WireLength && form.Count == 2 &&
      form["clientTransferId"].Count == 1 && form["clientTransferId"][0] == slot.ClientTransferId &&
      form["admissionDigest"].Count == 1 && form["admissionDigest"][0] == slot.EnvelopeDigest,
      "contact_batch_ciphertext_form_invalid");
    await using var input = form.Files[0].OpenReadStream();
    // The whole uploaded file is hashed and the hex result must equal the admitted wire hash, so
    // content that does not match is refused before any reservation.
    byte[] digestBytes = await System.Security.Cryptography.SHA256.HashDataAsync(input, ct);
    string actualHash = ManualTransferE2eProtocol.Hex(digestBytes);
    ManualTransferE2eProtocol.Require(actualHash == admitted.WireHash,
      "manual_e2e_ciphertext_hash_mismatch");
    // A slot that is already available makes the upload idempotent. The ciphertext has already
    // been checked, so success is returned without storing anything. The state read here comes
    // from the first transaction.
    if (slot.State == "available")
      return Results.Ok(new { transferId = slot.TransferId, index, state = "available" });
    ManualTransferE2eProtocol.Require(slot.State == "reserved", "contact_batch_item_unavailable");
    var user = await d.GetUserByIdAsync(d.metadataDbPath, session.UserId);
    long quota = d.GetEffectiveQuotaBytes(user, d.options.RelayQuotaBytes);
    var reservations = Reservations(d);
    string scope = ManualContactBatchStore.Scope(id);
    string operation = ManualContactBatchStore.Operation(index, slot.TransferId);
    string blob = ManualContactBatchStore.BlobName(slot.TransferId);
    // The hold is named by batch scope and slot operation and sized at the wire length. It lasts
    // until the admission's expiry. The callback runs inside the reservation's transaction, locks
    // the batch again, and requires the slot to still be reserved.
    var reservation = await reservations.TryReserveNamedPayloadWithWriterAsync(
      new DurableNamedPayloadHoldRequest(scope, operation, session.UserId,
        slot.EnvelopeDigest, blob, admitted.WireLength, admitted.WireLength,
        quota, d.options.MaxTotalStagedBytes,
        DateTimeOffset.FromUnixTimeSeconds(admitted.Context.ExpiresAt)),
      async (connection, transaction, token) =>
      {
        var header = await LockedAsync(connection, transaction, session, id,
          relay, token, timeProvider: RequestClock(r));
        ManualTransferE2eProtocol.Require(header.Status == "preparing" &&
          header.SenderDevice == session.DeviceId, "contact_batch_not_preparing");
        await using var state = ManualTransferBatchSlotStore.Command(connection, transaction,
          "SELECT state FROM manual_contact_batch_slots WHERE batch_id=@id AND item_index=@index;",
          ManualTransferBatchSlotStore.Text("@id", id), ManualTransferBatchSlotStore.Number("@index", index));
        object? currentState = await state.ExecuteScalarAsync(token);
        ManualTransferE2eProtocol.Require(currentState as string == "reserved",
          "contact_batch_item_not_reserved");
        DurableUploadHeldBytes held = await DurableUploadReservationStore.GetHeldBytesInTransactionAsync(
          connection, transaction, session.UserId, token);
        long userPersistent = checked(d.GetUserQuotaBytes(d.metadataDbPath, session.UserId) +
          d.GetUserShareLinkBytes(d.metadataDbPath, session.UserId));
        // Usage is reported without bytes already held for the user and without this upload,
        // floored at zero. For example, 500 persistent bytes, 100 held and a wire length of 50
        // give 350.
        return new DurableUploadCommittedUsage(
          Math.Max(0, userPersistent - held.UserBytes - admitted.WireLength),
          Math.Max(0, d.GetGlobalCommittedPayloadBytes(d.metadataDbPath) -
            held.GlobalBytes - admitted.WireLength));
      }, ct, requireUpdatableMetadata: true, holdWriter: true);
    // Without a writer lease, the reservation's disposition becomes the error: user quota, global
    // cap, conflict, or otherwise an upload already in progress.
    DurableUploadWriterLease lease = reservation.WriterLease ?? throw new ManualTransferE2eException(
      reservation.Disposition == DurableUploadReservationDisposition.UserQuotaExceeded
        ? "relay_quota_exceeded" : reservation.Disposition ==
        DurableUploadReservationDisposition.GlobalCapExceeded ? "global_staged_cap_exceeded" :
        reservation.Disposition == DurableUploadReservationDisposition.Conflict
          ? "client_transfer_id_conflict" : "contact_batch_upload_in_progress");
    await using (lease)
    {
      try
      {
        await using (var blobWrite = form.Files[0].OpenReadStream())
          await d.stagedBlobStorage.PutAsync(blob, blobWrite, ct);
        // The blob is written before the binding transaction. That transaction takes the
        // reservation gate, locks the batch again and checks that it is still preparing before
        // binding the blob, scope, operation and writer to the slot.
        await using var write = await db.BeginTransactionAsync(ct);
        await DurableUploadReservationStore.AcquireGateInTransactionAsync(db, write, ct);
        var header = await LockedAsync(db, write, session, id, relay, ct,
          timeProvider: RequestClock(r));
        ManualTransferE2eProtocol.Require(header.Status == "preparing" && header.SenderDevice == session.DeviceId,
          "contact_batch_not_preparing");
        await ManualContactBatchStore.BindUploadAsync(db, write, id, index, blob,
          scope, operation, lease.WriterId, ct);
        await write.CommitAsync(ct);
      }
      catch (Exception original)
      {
        // The lease is released first. Cleanup then runs with no cancellation token, so a
        // cancelled request still cleans up.
        await lease.DisposeAsync();
        try
        {
          var cleanup = await reservations.TryBeginCleanupAsync(scope, operation, CancellationToken.None);
          // If cleanup could not begin and is not already pending, the original exception is
          // rethrown and the blob is left alone.
          if (cleanup is not (DurableUploadCleanupDisposition.Begun or
            DurableUploadCleanupDisposition.CleanupPending))
            throw;
          await using var ownership = ManualTransferBatchSlotStore.Command(db, null,
            "SELECT blob_name FROM manual_contact_batch_slots WHERE batch_id=@id AND item_index=@index AND transfer_id=@transfer;",
            ManualTransferBatchSlotStore.Text("@id", id),
            ManualTransferBatchSlotStore.Number("@index", index),
            ManualTransferBatchSlotStore.Text("@transfer", slot.TransferId));
          object? bound = await ownership.ExecuteScalarAsync(CancellationToken.None);
          // If the slot already points at this blob, the binding was saved, so the blob is kept
          // and only the original error is rethrown.
          if (bound as string == blob) throw;
          await d.stagedBlobStorage.DeleteIfExistsAsync(blob, CancellationToken.None);
          // When the blob still exists after the delete, cleanup is marked pending. Only a
          // confirmed absence releases the named reservation.
          if (await d.stagedBlobStorage.GetDescriptorAsync(blob, CancellationToken.None) is not null)
            await reservations.MarkCleanupPendingAsync(scope, operation, CancellationToken.None);
          else
            await reservations.ReleaseNamedPayloadAfterVerifiedCleanupAsync(scope, operation, CancellationToken.None);
        }
        catch (Exception cleanupFailure) when (!ReferenceEquals(cleanupFailure, original))
        {
          Telemetry.CaptureNotice("manual contact batch upload cleanup failed: " + cleanupFailure.GetType().Name,
            "relay-cleanup", new[] { "manual-contact-batch-upload-cleanup", cleanupFailure.GetType().Name });
        }
        catch
        {
        }
        throw;
      }
      // The reply has the same shape as the idempotent reply for an item that is already
      // available, so a retry cannot tell the two apart.
      return Results.Ok(new { transferId = slot.TransferId, index, state = "available" });
    }
  }
}
