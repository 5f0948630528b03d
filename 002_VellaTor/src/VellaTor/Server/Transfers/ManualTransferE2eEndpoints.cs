/*
 * Enforces end-to-end encryption rules for manual transfers on the server. A middleware stage
 * stores each manual-transfer request's decoded admission header and matched relay origin in
 * HttpContext.Items, and turns a refused check into a 409 JSON failure. Five routes report the
 * caller's key state, register device and account capabilities, run recipient preflight, publish
 * participant roots and return sealed envelopes. The internal helpers serve upload, batch, claim
 * and receipt steps: each loads the current keyset root, device key, grant and stored certificates
 * from the database and refuses with an error code on any mismatch. Admission is validated before
 * SaveAsync stores an envelope and snapshots the proofs it was admitted under. Later receive and
 * replay checks verify against those retained proofs, and RetireAsync and the sweep clear them
 * once a transfer stops being pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Sentry;
using VellaTor.Core.Data;

namespace VellaTor.Server.Transfers;

internal static partial class ManualTransferE2eEndpoints
{
    /// <summary>
    /// Matched with an ordinal string prefix, not by path segments, so any path starting with these
    /// characters counts as an E2E path and gets the no-store header.
    /// </summary>
    private const string Prefix = "/manual-transfers/e2e";
    /// <summary>
    /// Limit of 16,384 bytes on a capability registration body. It is checked against the declared
    /// Content-Length, again while streaming, and once more by Decode. It is also the decode limit
    /// for stored extended lifetime registration JSON.
    /// </summary>
    internal const int CapabilityMetadataMaxBytes = 16 * 1024;
    internal const int CapabilityMetadataUnknownLengthTransportMaxBytes = 96 * 1024 + 5;
    /// <summary>
    /// Limit of 32,768 bytes for one decoded envelope, certificate or retained authority record.
    /// Every retained batch record, and each certificate string inside it, is measured against this
    /// value.
    /// </summary>
    internal const int RetainedBatchItemMaxBytes = 32 * 1024;
    /// <summary>
    /// Cap on a batch's whole retained authority JSON: 100 items at the per-item limit plus 101
    /// bytes, which is 3,276,901 bytes.
    /// </summary>
    internal const int RetainedBatchMaxBytes = 100 * RetainedBatchItemMaxBytes + 101;
    /// <summary>
    /// SweepAsync makes at most three passes. The retry filter requires attempt &lt; 3, so a third
    /// deadlock propagates to the caller.
    /// </summary>
    private const int SweepMaxAttempts = 3;
    /// <summary>
    /// Reason code that CurrentAccountCapabilityAsync attaches when RecipientNotReadyCodeAsync
    /// finds a recent device join that is still undecided for the recipient.
    /// </summary>
    public const string RecipientSetupPending = "manual_e2e_recipient_setup_pending";
    /// <summary>
    /// Codes for a missing current keyset root. RootMissingCode picks the own-account code when the
    /// owner is the caller and the recipient code otherwise. The recipient code also covers
    /// participant ids that cannot be parsed or are unknown.
    /// </summary>
    internal const string OwnRootMissingCode = "manual_e2e_account_key_approval_required";
    internal const string RecipientRootMissingCode = "manual_e2e_recipient_unavailable";
    /// <summary>
    /// A pending join counts as setup in progress only if the device was seen, or the request was
    /// created, within this 30-day window.
    /// </summary>
    internal static readonly TimeSpan SetupPendingAbandonedAfter = TimeSpan.FromDays(30);

    /// <summary>
    /// Compares the user ids ordinally. For example, owner "u1" with caller "u1" gives the
    /// own-account code, and owner "u2" with caller "u1" gives the recipient code.
    /// </summary>
    internal static string RootMissingCode(string owner, string caller) =>
        string.Equals(owner, caller, StringComparison.Ordinal)
            ? OwnRootMissingCode
            : RecipientRootMissingCode;

    /// <summary>
    /// Returns only the keyset root from LoadRootAsync, refusing with missingCode when the owner
    /// has no current keyset for this relay. Unlike ContactDeviceAsync, it checks no device key or
    /// grant.
    /// </summary>
    internal static async Task<VellaTor.Core.Transfers.ManualTransferRoot> ContactRootAsync(
        System.Data.Common.DbConnection db,
        System.Data.Common.DbTransaction? tx,
        string relay,
        string owner,
        CancellationToken ct,
        string missingCode = OwnRootMissingCode)
    {
        var root = await LoadRootAsync(db, tx, relay, owner, ct, missingCode);
        return root.Root;
    }

    /// <summary>
    /// Resolves three things in order: the owner's current root, the device's approved P-256 key,
    /// and proof that the device may act for that root. Returns the root together with the base64
    /// raw key and the key revision.
    /// </summary>
    internal static async Task<ContactDeviceAuthority> ContactDeviceAsync(
        System.Data.Common.DbConnection db,
        System.Data.Common.DbTransaction? tx,
        string relay,
        string owner,
        string device,
        CancellationToken ct,
        string missingCode = OwnRootMissingCode)
    {
        var root = await LoadRootAsync(db, tx, relay, owner, ct, missingCode);
        var key = await LoadDeviceAsync(db, tx, owner, device, ct);
        // Must run after both loads, because the authority check matches the device's SPKI hash
        // against the root's key set hash and epoch.
        await RequireRootAuthorityAsync(db, tx, relay, root, device, key, ct);
        return new ContactDeviceAuthority(
            root.Root,
            Convert.ToBase64String(key.Raw),
            key.Revision);
    }

    /// <summary>
    /// Result of ContactDeviceAsync. PublicKey is the base64 of the raw point exported by
    /// ParseDeviceKey, not of the SPKI bytes.
    /// </summary>
    internal sealed record ContactDeviceAuthority(
        VellaTor.Core.Transfers.ManualTransferRoot Root,
        string PublicKey,
        long KeyRevision);

    /// <summary>
    /// Registers one middleware stage and five E2E routes. Admitted and Relay only find what this
    /// stage stores in HttpContext.Items for manual-transfer paths.
    /// </summary>
    internal static void Map(WebApplication app, ManualTransferEndpoints.Dependencies d)
    {
        // The relay origin is normalized once, when the routes are mapped, and every request is
        // compared against that single value.
        string? relay;
        try
        {
            relay = VellaTor.Core.Crypto.ContactClipboardCanonical
                .NormalizeRelayOrigin(d.options.PublicUrl ?? "");
        }
        catch (FormatException)
        {
            // A public URL that fails normalization leaves relay null. Every manual request then
            // stores a null relay item, and Relay refuses with
            // manual_e2e_relay_configuration_required instead of the mapping failing.
            relay = null;
        }
        app.Use(async (context, next) =>
        {
            // Path.Value is dereferenced only after HasValue is true, so a request with an empty
            // path never reaches StartsWith.
            var e2ePath = context.Request.Path.HasValue &&
                context.Request.Path.Value!.StartsWith(Prefix, StringComparison.Ordinal);
            // Own-account uploads and batch routes validate against the same relay and read the
            // admission header's context before their body (Admitted).
            var manualPath = e2ePath || context.Request.Path.StartsWithSegments("/manual-transfers", StringComparison.Ordinal)
                || context.Request.Path.StartsWithSegments("/manual-transfer-batches", StringComparison.Ordinal);
            // Non-manual paths get no items, so Admitted or Relay called from such a request would
            // refuse.
            if (manualPath)
            {
                // The no-store header is set only on E2E paths, not on upload or batch paths.
                if (e2ePath) context.Response.Headers.CacheControl = "no-store";
                // A header that does not decode leaves the item unset; Admitted then refuses.
                if (context.Request.Headers[VellaTor.Core.Transfers.ManualTransferE2eProtocol.AdmissionHeader] is { Count: 1 } admissionHeader)
                {
                    // Only a single header value is decoded; zero or repeated values leave the
                    // item unset. Malformed values (crypto, format, JSON and similar exceptions,
                    // or a protocol refusal) are swallowed here and later surface as
                    // manual_e2e_admission_required from Admitted.
                    try { context.Items[AdmissionItem] = VellaTor.Core.Transfers.ManualTransferE2eProtocol.FromHeader<VellaTor.Core.Transfers.ManualTransferAdmission>(admissionHeader[0]!); }
                    catch (Exception malformed) when (IsInvalid(malformed) || malformed is VellaTor.Core.Transfers.ManualTransferE2eException) { }
                }
                // The relay key is written for every manual request, even as null, so a stale
                // value cannot be left in Items.
                if (relay is null) context.Items[RelayItem] = null;
                else
                {
                    // Stores the relay only when the request's scheme plus lowercased Host equals
                    // it case-insensitively. For example, a request arriving over http while the
                    // configured origin is https stores null, and every E2E check on it refuses.
                    context.Items[RelayItem] = string.Equals(
                        context.Request.Scheme + "://" + context.Request.Host.Value.ToLowerInvariant(),
                        relay, StringComparison.OrdinalIgnoreCase) ? relay : null;
                }
            }
            // A refused E2E check answers with its code (Failure's error/reasonCode/accountScope
            // shape) instead of failing the request.
            try
            {
                // Other exceptions, exceptions on non-manual paths, and any exception thrown after
                // the response has started propagate unchanged.
                await next(context);
            }
            catch (VellaTor.Core.Transfers.ManualTransferE2eException refused) when (manualPath && !context.Response.HasStarted)
            {
                // Sends the exception's code, reason code and account scope through Failure with
                // status 409 Conflict.
                await Failure(refused.Code, StatusCodes.Status409Conflict, refused.ReasonCode, refused.AccountScope)
                    .ExecuteAsync(context);
            }
        });
        // Reports the caller's own E2E state. The checks run in order: bearer session, current
        // root for this relay, the session device's key, and that device's authority over the
        // root. The lifetime profile name and user id are filled only when the query carries the
        // one accepted lifetimeProfile value.
        app.MapGet("/manual-transfers/e2e/state", async (HttpRequest request) =>
        {
            // Authentication failures are returned as-is, before any E2E check.
            var auth = await d.RequireBearerSessionAsync(request, d.metadataDbPath);
            if (auth.Failure is not null) return auth.Failure;
            // Read before opening the database, so a request on a mismatched host refuses without
            // a connection.
            var scope = Relay(request);
            await using var db = VellaTor.Core.Data.ServerDb.Create(d.metadataDbPath);
            await db.OpenAsync(request.HttpContext.RequestAborted);
            var root = await LoadRootAsync(db, null, scope, auth.Session!.UserId,
                request.HttpContext.RequestAborted, OwnRootMissingCode);
            var key = await LoadDeviceAsync(db, null, root.Owner, auth.Session.DeviceId,
                request.HttpContext.RequestAborted);
            await RequireRootAuthorityAsync(db, null, scope, root, auth.Session.DeviceId, key,
                request.HttpContext.RequestAborted);
            // The first argument is protocol version 1. RequestedLifetime is evaluated twice, but
            // it gives the same answer both times for one request.
            return Results.Json(new VellaTor.Core.Transfers.ManualTransferE2eState(
                    1, scope, root.Root, auth.Session.DeviceId, Convert.ToBase64String(key.Raw),
                    key.Revision, RequestedLifetime(request) ?
                        "manual-v1-lifetime-30d7d-v1" : null,
                    RequestedLifetime(request) ? auth.Session.UserId : null),
                VellaTor.Core.Transfers.ManualTransferE2eProtocol.Json);
        });
        // Registers or replaces this device's certificate and account capability for the relay,
        // optionally with an extended lifetime registration. It all runs in one transaction that
        // first locks the caller's account authorities.
        app.MapPut("/manual-transfers/e2e/capability", async (HttpRequest request) =>
        {
            var auth = await d.RequireBearerSessionAsync(request, d.metadataDbPath);
            if (auth.Failure is not null) return auth.Failure;
            var scope = Relay(request);
            // Early rejection based on the declared length. A missing Content-Length is null and
            // compares false here, which leaves ReadBoundedAsync to enforce the same 16 KiB while
            // reading.
            if (request.ContentLength > CapabilityMetadataMaxBytes)
                return Failure("manual_e2e_metadata_too_large", 413);
            var body = await ReadBoundedAsync(request.Body, CapabilityMetadataMaxBytes,
                request.HttpContext.RequestAborted);
            // The typed decode accepts the body even when the lifetime fields are present. The
            // extended decode below reads the same bytes again.
            var registration = VellaTor.Core.Transfers.ManualTransferE2eProtocol
                .Decode<VellaTor.Core.Transfers.ManualTransferE2eRegistration>(
                    body, CapabilityMetadataMaxBytes);
            VellaTor.Core.Transfers.ManualTransferExtendedRegistration? dual = null;
            // A second, generic parse serves two purposes. It rejects repeated property names at
            // any depth, and it detects whether any of the three lifetime fields was sent.
            using (var document = JsonDocument.Parse(body))
            {
                RejectDuplicateFields(document.RootElement);
                // Sending any one of the three fields switches to the extended decode. The null
                // check further down then requires all three.
                if (document.RootElement.TryGetProperty("extended", out _) ||
                    document.RootElement.TryGetProperty("lifetimeSupport", out _) ||
                    document.RootElement.TryGetProperty("accountLifetimeSupport", out _))
                    dual = VellaTor.Core.Transfers.ManualTransferE2eProtocol
                        .Decode<VellaTor.Core.Transfers.ManualTransferExtendedRegistration>(body,
                            CapabilityMetadataMaxBytes);
            }
            var session = auth.Session!;
            await using var db = VellaTor.Core.Data.ServerDb.Create(d.metadataDbPath);
            await db.OpenAsync(request.HttpContext.RequestAborted);
            // The transaction begins before the lock. A false result from
            // LockAccountAuthoritiesAsync refuses as manual_e2e_account_unavailable before
            // anything is loaded or written.
            await using var tx = await db.BeginTransactionAsync(request.HttpContext.RequestAborted);
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                await ContactClipboard.ContactClipboardKeysetStore.LockAccountAuthoritiesAsync(
                    db, tx, [session.UserId], request.HttpContext.RequestAborted),
                "manual_e2e_account_unavailable");
            var root = await LoadRootAsync(db, tx, scope, session.UserId,
                request.HttpContext.RequestAborted, OwnRootMissingCode);
            var key = await LoadDeviceAsync(db, tx, session.UserId, session.DeviceId,
                request.HttpContext.RequestAborted);
            await RequireRootAuthorityAsync(db, tx, scope, root, session.DeviceId, key,
                request.HttpContext.RequestAborted);
            // One timestamp, in Unix seconds, is used for every signature check in this request.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Both halves are mandatory even though decoding succeeded. A missing half is reported
            // as an invalid lifetime profile.
            if (registration.Device is null || registration.Account is null)
                throw new VellaTor.Core.Transfers.ManualTransferE2eException(
                    "manual_e2e_lifetime_profile_invalid");
            // Both signatures are verified against the current root's key set for this relay, at
            // the current time.
            registration.Device.Verify(root.Root.PublicKeySet(scope), now);
            registration.Account.Verify(root.Root.PublicKeySet(scope), now);
            // Binds the submitted certificate to the session device's current key: same device id,
            // root epoch on both halves, same key revision, and the same base64 raw key that
            // LoadDeviceAsync produced. A key rotated after the client signed refuses here.
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                registration.Device.DeviceId == session.DeviceId &&
                registration.Device.Epoch == root.Root.Epoch &&
                registration.Account.Epoch == root.Root.Epoch &&
                registration.Device.KeyRevision == key.Revision &&
                registration.Device.PublicKey == Convert.ToBase64String(key.Raw),
                "manual_e2e_device_key_changed");
            if (dual is not null)
            {
                // Once any extended field was sent, all three must be present.
                if (dual.LifetimeSupport is null || dual.Extended is null || dual.AccountLifetimeSupport is null)
                    throw new VellaTor.Core.Transfers.ManualTransferE2eException(
                        "manual_e2e_lifetime_profile_invalid");
                // Checks the extended registration against the plain one verified above, the
                // session's user and device, and the current key. The account lifetime support is
                // then tied to both account capabilities.
                dual.LifetimeSupport.VerifyExtendedSelection(root.Root, scope, session.UserId,
                    session.DeviceId, key.Raw, key.Revision, registration, dual.Extended, now);
                dual.AccountLifetimeSupport.Verify(root.Root, scope, registration.Account,
                    dual.Extended.Account, now);
            }
            // Upsert keyed on (relay_domain, owner_user_id, device_id). A repeat registration
            // overwrites the earlier row. Without extended fields, lifetime_registration_json and
            // extended_expires_at are reset to NULL.
            await using var put = db.CreateCommand();
            put.Transaction = tx;
            put.CommandText = """
INSERT INTO manual_transfer_e2e_capabilities
(relay_domain, owner_user_id, device_id, device_certificate, account_capability,
 key_set_hash, grant_epoch, device_public_hash, device_key_revision, expires_at, lifetime_registration_json, extended_expires_at)
VALUES (@relay,@owner,@device,@certificate,@capability,@hash,@epoch,@public,@revision,@expires,@dual,@extended_expires)
ON CONFLICT(relay_domain,owner_user_id,device_id) DO UPDATE SET
  device_certificate=@certificate, account_capability=@capability,
  key_set_hash=@hash, grant_epoch=@epoch, device_public_hash=@public,
  device_key_revision=@revision, expires_at=@expires, lifetime_registration_json=@dual, extended_expires_at=@extended_expires;
""";
            put.AddParam("@relay", scope);
            put.AddParam("@owner", session.UserId);
            put.AddParam("@device", session.DeviceId);
            put.AddParam("@certificate", JsonSerializer.Serialize(registration.Device,
                VellaTor.Core.Transfers.ManualTransferE2eProtocol.Json));
            put.AddParam("@capability", JsonSerializer.Serialize(registration.Account,
                VellaTor.Core.Transfers.ManualTransferE2eProtocol.Json));
            // Stored in the root's hex form. LoadCertificateAsync and
            // CurrentAccountCapabilityAsync match on this same form, while grant rows use base64
            // of the hash bytes.
            put.AddParam("@hash", root.Root.KeySetHash);
            put.AddParam("@epoch", root.Root.Epoch);
            // The base64 SHA-256 of the device's SPKI. It is the same value grants are matched on,
            // and LoadCertificateAsync requires it to still match.
            put.AddParam("@public", key.SpkiHash);
            put.AddParam("@revision", key.Revision);
            // The row expires at the earlier of the two plain expiries. For example, a device
            // expiry of 2,000 and an account expiry of 1,800 store 1,800.
            put.AddParam("@expires", Math.Min(registration.Device.ExpiresAt, registration.Account.ExpiresAt));
            put.AddParam("@dual", (object?)(dual is null ? null : JsonSerializer.Serialize(dual,
                VellaTor.Core.Transfers.ManualTransferE2eProtocol.Json)) ?? DBNull.Value);
            // NULL without extended fields; otherwise the earlier of the extended device and
            // account expiries. The sweep keeps the row until both expiry columns have passed.
            put.AddParam("@extended_expires", dual is null
                ? DBNull.Value
                : Math.Min(dual.Extended!.Device.ExpiresAt, dual.Extended.Account.ExpiresAt));
            await put.ExecuteNonQueryAsync(request.HttpContext.RequestAborted);
            if (dual is not null)
            {
                await using var supplement = db.CreateCommand();
                supplement.Transaction = tx;
                supplement.CommandText = """
UPDATE manual_transfer_e2e_capabilities SET lifetime_registration_json=@dual, extended_expires_at=@expires WHERE relay_domain=@relay AND owner_user_id=@owner AND device_id=@device;
""";
                supplement.AddParam("@dual", JsonSerializer.Serialize(dual,
                    VellaTor.Core.Transfers.ManualTransferE2eProtocol.Json));
                supplement.AddParam("@expires", Math.Min(dual.Extended!.Device.ExpiresAt,
                    dual.Extended.Account.ExpiresAt));
                supplement.AddParam("@relay", scope);
                supplement.AddParam("@owner", session.UserId);
                supplement.AddParam("@device", session.DeviceId);
                await supplement.ExecuteNonQueryAsync(request.HttpContext.RequestAborted);
            }
            // The commit happens only after every write. A refusal earlier in the request leaves
            // the transaction uncommitted when it is disposed.
            await tx.CommitAsync(request.HttpContext.RequestAborted);
            // The selected profile is named in the response only when an extended registration was
            // stored.
            return dual is null ? Results.Json(new { protocolVersion = 1 }) :
                Results.Json(new
                {
                    protocolVersion = 1,
                    selectedLifetimeProfile = "manual-v1-lifetime-30d7d-v1"
                });
        });
        // Tells the sender which receiver certificate or account capability to seal for, and which
        // profile applies. The receiver is either one of the sender's own devices
        // (receiverDeviceId) or a contact (recipientUserId).
        app.MapGet("/manual-transfers/e2e/preflight", async (
            HttpRequest request, string? receiverDeviceId, string? recipientUserId) =>
        {
            var auth = await d.RequireBearerSessionAsync(request, d.metadataDbPath);
            if (auth.Failure is not null) return auth.Failure;
            var scope = Relay(request);
            var session = auth.Session!;
            // Blank or whitespace-only values become empty, so they count as absent.
            var device = receiverDeviceId?.Trim() ?? "";
            var contact = recipientUserId?.Trim() ?? "";
            // The two sides differ only when exactly one value was given. Both or neither refuses
            // as manual_e2e_recipient_invalid.
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                (device.Length == 0) != (contact.Length == 0), "manual_e2e_recipient_invalid");
            await using var db = VellaTor.Core.Data.ServerDb.Create(d.metadataDbPath);
            await db.OpenAsync(request.HttpContext.RequestAborted);
            var sender = await LoadRootAsync(db, null, scope, session.UserId,
                request.HttpContext.RequestAborted, OwnRootMissingCode);
            // accountScope true marks a device-approval refusal as account-scoped. With no
            // profile, this returns the extended registration when one verifies, and the plain
            // certificate otherwise.
            var senderCertificate = await CurrentCertificateAsync(db, null, scope, sender,
                session.DeviceId, request.HttpContext.RequestAborted, true);
            // Looked up whatever the query says, because the contact branch needs it.
            // senderLifetime keeps the value only when the client asked for lifetime profiles.
            var currentSenderLifetime = await TryLifetimeAsync(db, null, scope, sender,
                session.DeviceId, request.HttpContext.RequestAborted);
            var senderLifetime = RequestedLifetime(request) ? currentSenderLifetime : null;
            if (device.Length != 0)
            {
                // An unknown or revoked device yields a null owner and passes this check. Its
                // certificate load then fails, because LoadDeviceAsync requires the device to
                // belong to the sender.
                var owner = await DeviceOwnerAsync(db, null, device, request.HttpContext.RequestAborted);
                VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(owner is null || owner == session.UserId,
                    "manual_e2e_wrong_account");
                // The receiving device's extended registration is looked up only when the client
                // asked for lifetime profiles and the sender has one.
                var lifetime = senderLifetime is null ? null
                    : await TryLifetimeAsync(db, null, scope, sender, device, request.HttpContext.RequestAborted);
                // accountScope is true only when the target is the session device itself, so an
                // approval refusal for another device is marked as not account-scoped.
                var certificate = await CurrentCertificateAsync(db, null, scope, sender, device,
                    request.HttpContext.RequestAborted, device == session.DeviceId, lifetime is null ?
                        null : "manual-v1-lifetime-30d7d-v1");
                // HasOriginalMainLifetime is consulted only when the receiver has no verified
                // extended registration.
                var original = lifetime is null && VellaTor.Core.Transfers.ManualTransferLifetimeSupport
                    .HasOriginalMainLifetime(certificate);
                // The extended profile goes to a receiver with an extended registration.
                // Otherwise, a certificate with the original main lifetime gets the own-original
                // profile, and every other certificate gets the 7d1d profile.
                var selected = lifetime is not null
                    ? "manual-v1-lifetime-30d7d-v1"
                    : original ? "manual-v1-own-original-30d7d" : "manual-v1-lifetime-7d1d";
                // Without either of those, both certificate halves must span at most 604,800
                // seconds (seven days) from issue to expiry. For example, issued at 0 and expiring
                // at 604,801 refuses as manual_e2e_recipient_upgrade_required.
                VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(original ||
                    lifetime is not null || (certificate.Device.ExpiresAt - certificate.Device.IssuedAt <= 604800 &&
                    certificate.Account.ExpiresAt - certificate.Account.IssuedAt <= 604800),
                    "manual_e2e_recipient_upgrade_required");
                // For own-device sends, the sender's root fills both root slots, the device
                // certificate is returned, and the account capability slot is null.
                return Results.Json(new VellaTor.Core.Transfers.ManualTransferE2ePreflight(1, scope,
                        sender.Root, sender.Root, certificate.Device, null, session.UserId,
                        RequestedLifetime(request) ? selected : null, lifetime, null, null),
                    VellaTor.Core.Transfers.ManualTransferE2eProtocol.Json);
            }
            // The contact path answers 404 when transfers to contacts are switched off. The
            // own-device path above is unaffected.
            if (!d.transfersToContactsEnabled)
                return Failure("transfers_to_contacts_unavailable", 404);
            // Self-sends are refused with 400 before any contact lookup.
            if (contact == session.UserId)
                return Failure("self_recipient", 400);
            await RequireMutualContactAsync(db, null, session.UserId, contact, request.HttpContext.RequestAborted);
            var recipient = await LoadRootAsync(db, null, scope, contact,
                request.HttpContext.RequestAborted, RecipientRootMissingCode);
            // A sender whose own certificate carries the original main lifetime must also hold a
            // verified extended registration before sending to a contact. This applies whether or
            // not the query asked for lifetime profiles.
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                !VellaTor.Core.Transfers.ManualTransferLifetimeSupport.HasOriginalMainLifetime(senderCertificate) ||
                currentSenderLifetime is not null,
                "manual_e2e_sender_upgrade_required");
            // AccountLifetimeAsync returns null unless every authorized recipient device has a
            // verified extended registration. A null result selects the 7d1d profile.
            var accountLifetime = senderLifetime is null ? null
                : await AccountLifetimeAsync(db, null, scope, recipient, request.HttpContext.RequestAborted);
            var accountSelected = accountLifetime is null
                ? "manual-v1-lifetime-7d1d"
                : "manual-v1-lifetime-30d7d-v1";
            var capability = await CurrentAccountCapabilityAsync(db, null, scope, recipient,
                request.HttpContext.RequestAborted, accountSelected);
            // The device certificate slot is null here. The account capability, and the account
            // lifetime support and extended account when present, are returned.
            return Results.Json(new VellaTor.Core.Transfers.ManualTransferE2ePreflight(1, scope,
                    sender.Root, recipient.Root, null, capability, contact,
                    RequestedLifetime(request) ? accountSelected : null, null,
                    accountLifetime?.AccountLifetimeSupport, accountLifetime?.Account),
                VellaTor.Core.Transfers.ManualTransferE2eProtocol.Json);
        });
        // Returns the current root of the account that owns a participant id. The caller's own
        // account is always served. Another account is served only while it has a pending,
        // unexpired transfer addressed to the caller.
        app.MapGet("/manual-transfers/e2e/keys/{participant}", async (
            HttpRequest request, string participant) =>
        {
            var auth = await d.RequireBearerSessionAsync(request, d.metadataDbPath);
            if (auth.Failure is not null) return auth.Failure;
            var scope = Relay(request);
            var session = auth.Session!;
            await using var db = VellaTor.Core.Data.ServerDb.Create(d.metadataDbPath);
            await db.OpenAsync(request.HttpContext.RequestAborted);
            // The participant is canonicalized before the lookup, so different spellings of one id
            // resolve to the same owner.
            var owner = await OwnerForParticipantAsync(db, null,
                VellaTor.Core.Transfers.ManualTransferE2eProtocol.CanonicalParticipant(participant),
                request.HttpContext.RequestAborted);
            if (owner != session.UserId)
            {
                await using var permission = db.CreateCommand();
                permission.CommandText = """
SELECT 1 FROM manual_transfers
WHERE user_id=@sender AND recipient_user_id=@receiver AND status='pending'
  AND expires_at_utc>@now LIMIT 1;
""";
                permission.AddParam("@sender", owner);
                permission.AddParam("@receiver", session.UserId);
                // @now is the current UTC time as a round-trip ("O") string, compared with
                // expires_at_utc in SQL.
                permission.AddParam("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
                VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                    await permission.ExecuteScalarAsync(request.HttpContext.RequestAborted) is not null,
                    "manual_e2e_participant_unavailable");
            }
            // The missing-root code depends on whether the owner is the caller.
            var root = await LoadRootAsync(db, null, scope, owner, request.HttpContext.RequestAborted,
                RootMissingCode(owner, session.UserId));
            return Results.Json(root.Root, VellaTor.Core.Transfers.ManualTransferE2eProtocol.Json);
        });
        // Returns the sealed key envelope once AuthorizeReceiveAsync's checks pass. allowUnclaimed
        // is true, so a contact transfer not yet bound to a device can be read by any device of
        // the recipient.
        app.MapGet("/manual-transfers/e2e/transfers/{id}", async (HttpRequest request, string id) =>
        {
            var auth = await d.RequireBearerSessionAsync(request, d.metadataDbPath);
            if (auth.Failure is not null) return auth.Failure;
            await using var db = VellaTor.Core.Data.ServerDb.Create(d.metadataDbPath);
            await db.OpenAsync(request.HttpContext.RequestAborted);
            // No transaction is passed, so AuthorizeReceiveAsync skips its account lock here.
            var envelope = await AuthorizeReceiveAsync(db, null, request, auth.Session!, id, true,
                request.HttpContext.RequestAborted);
            return Results.Json(envelope, VellaTor.Core.Transfers.ManualTransferE2eProtocol.Json);
        });
    }

    /// <summary>
    /// Private object keys for HttpContext.Items, so no string key used elsewhere can collide with
    /// them.
    /// </summary>
    private static readonly object AdmissionItem = new();
    private static readonly object RelayItem = new();

    /// <summary>
    /// Returns the admission the middleware decoded. An absent, repeated or malformed header
    /// refuses as manual_e2e_admission_required.
    /// </summary>
    internal static VellaTor.Core.Transfers.ManualTransferAdmission Admitted(
        HttpRequest request) =>
        request.HttpContext.Items[AdmissionItem] as
            VellaTor.Core.Transfers.ManualTransferAdmission ??
        throw new VellaTor.Core.Transfers.ManualTransferE2eException(
            "manual_e2e_admission_required");

    /// <summary>
    /// Returns the relay the middleware matched. A null value, from bad configuration or a host
    /// mismatch, refuses.
    /// </summary>
    internal static string Relay(HttpRequest request) =>
        request.HttpContext.Items[RelayItem] as string ??
        throw new VellaTor.Core.Transfers.ManualTransferE2eException(
            "manual_e2e_relay_configuration_required");

    /// <summary>
    /// Checks a multipart upload's e2e form field against the admission header and the upload's
    /// parameters. It requires no plaintext noteText, exactly one e2e value and exactly one file.
    /// </summary>
    internal static VellaTor.Core.Transfers.ManualTransferKeyEnvelope ReadEnvelope(
        HttpRequest request, IFormCollection form, IFormFile file, string operationId,
        string fileName, string receiverDeviceId, string recipientUserId,
        string? clientBatchId = null, int batchIndex = -1)
    {
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(!form.ContainsKey("noteText") &&
            form["e2e"].Count == 1 && form.Files.Count == 1, "manual_e2e_plaintext_metadata_forbidden");
        // The field's text is UTF-8 encoded and decoded with the 32 KiB item limit.
        var envelope = VellaTor.Core.Transfers.ManualTransferE2eProtocol.Decode<
            VellaTor.Core.Transfers.ManualTransferKeyEnvelope>(
            Encoding.UTF8.GetBytes(form["e2e"][0]!), RetainedBatchItemMaxBytes);
        envelope.ValidateManifest();
        var admission = Admitted(request);
        var context = envelope.Admission.Context;
        // Digest equality binds the body's envelope to the admission header. The envelope must
        // also name this operation, file name, byte length, receiver and batch slot; for example,
        // an envelope for batch index 2 posted as index 3 refuses. An empty receiver device needs
        // a non-blank recipient user, and a set one needs none. A null clientBatchId compares as
        // empty, and a single upload uses index -1.
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            envelope.Admission.Digest() == admission.Digest() &&
            context.OperationId == operationId && context.FileName == fileName &&
            envelope.Admission.WireLength == file.Length &&
            context.ReceiverDevice == receiverDeviceId &&
            (context.ReceiverDevice.Length == 0) == !string.IsNullOrWhiteSpace(recipientUserId) &&
            context.ClientBatchId == (clientBatchId ?? "") && context.BatchIndex == batchIndex,
            "manual_e2e_admission_mismatch");
        return envelope;
    }

    /// <summary>
    /// Checks an admission fully against live state. It covers the context shape and time window,
    /// the sender root, device binding and signature, the sender certificate for the implied
    /// profile, and the recipient root. It then requires either mutual contact with a current
    /// account capability, or an own-account device certificate.
    /// </summary>
    internal static async Task ValidateAdmissionAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        AuthAccessValidation session, VellaTor.Core.Transfers.ManualTransferAdmission admission,
        string relay, CancellationToken ct)
    {
        var context = admission.Context;
        context.Validate();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // CreatedAt may be up to 300 seconds ahead of the server clock; ExpiresAt must still be in
        // the future.
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            context.Relay == relay && context.CreatedAt <= now + 300 && context.ExpiresAt > now,
            "manual_e2e_expired_or_wrong_relay");
        var senderRoot = await LoadRootAsync(db, tx, relay, session.UserId, ct, OwnRootMissingCode);
        // The device binding is recomputed from the relay, sender account, session device and
        // operation, so an admission signed for another device or operation refuses.
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            context.SenderAccount == senderRoot.Root.ParticipantId &&
            context.SenderEpoch == senderRoot.Root.Epoch &&
            context.SenderDeviceBinding == VellaTor.Core.Transfers.ManualTransferE2eProtocol.DeviceBinding(
                relay, context.SenderAccount, session.DeviceId, context.OperationId),
            "manual_e2e_sender_binding_invalid");
        // The admission signature is verified with the sender's current key set.
        admission.Verify(senderRoot.Root.PublicKeySet(relay));
        // A window longer than 86,400 seconds (one day) selects the extended profile. For example,
        // CreatedAt 1,000 and ExpiresAt 87,401 span 86,401 seconds and select it, while a window
        // of exactly one day leaves the profile null.
        var profile = context.ExpiresAt - context.CreatedAt > 86400
            ? "manual-v1-lifetime-30d7d-v1" : null;
        VellaTor.Core.Transfers.ManualTransferE2eRegistration sender;
        try
        {
            // allowOriginalMainOwn is true only for own-device sends. Only there can a certificate
            // with the original main lifetime stand in for the extended profile.
            sender = await CurrentCertificateAsync(db, tx, relay, senderRoot, session.DeviceId,
                ct, true, profile, context.ReceiverDevice.Length != 0);
        }
        catch (VellaTor.Core.Transfers.ManualTransferE2eException e)
            when (context.ReceiverDevice.Length == 0 &&
                  profile == "manual-v1-lifetime-30d7d-v1" &&
                  e.Code == "manual_e2e_recipient_upgrade_required")
        {
            // For a contact send on the extended profile, the sender's own missing upgrade is
            // reported as manual_e2e_sender_upgrade_required, with the account scope set, instead
            // of the recipient code.
            throw new VellaTor.Core.Transfers.ManualTransferE2eException(
                "manual_e2e_sender_upgrade_required", null, false, e, true);
        }
        // The owner is resolved from the participant id the sender signed. The root loaded next
        // must match the key id, hash and epoch in the context.
        var recipientOwner = await OwnerForParticipantAsync(db, tx, context.ReceiverAccount, ct);
        var recipient = await LoadRootAsync(db, tx, relay, recipientOwner, ct,
            RootMissingCode(recipientOwner, session.UserId));
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            context.ReceiverKeyId == recipient.Root.KeySetId &&
            context.ReceiverKeyHash == recipient.Root.KeySetHash &&
            context.ReceiverEpoch == recipient.Root.Epoch,
            "manual_e2e_recipient_key_changed");
        if (context.ReceiverDevice.Length == 0)
        {
            await RequireMutualContactAsync(db, tx, session.UserId, recipientOwner, ct);
            // Without the extended window, the 7d1d profile is asked for. Capabilities whose
            // certificates span more than seven days are then not accepted.
            var capability = await CurrentAccountCapabilityAsync(
                db, tx, relay, recipient, ct,
                profile ?? "manual-v1-lifetime-7d1d");
            // ReceiverPublicHash must be the hex SHA-256 of the root's receive key, decoded as 65
            // bytes.
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(context.ReceiverPublicHash ==
                VellaTor.Core.Transfers.ManualTransferE2eProtocol.Hex(SHA256.HashData(
                VellaTor.Core.Transfers.ManualTransferE2eProtocol.B64(
                recipient.Root.ReceivePublicKey, 65))), "manual_e2e_recipient_key_changed");
        }
        else
        {
            // Device-addressed sends are only allowed between devices of the same account.
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                recipientOwner == session.UserId, "manual_e2e_wrong_account");
            // The receiver's certificate must fit the profile, and the context must name its key
            // revision and the hash of its 65-byte public key.
            var certificate = await CurrentCertificateAsync(db, tx, relay, recipient,
                context.ReceiverDevice, ct, context.ReceiverDevice == session.DeviceId,
                profile ?? "manual-v1-lifetime-7d1d", true);
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                context.ReceiverKeyRevision == certificate.Device.KeyRevision &&
                context.ReceiverPublicHash == VellaTor.Core.Transfers.ManualTransferE2eProtocol.Hex(
                SHA256.HashData(VellaTor.Core.Transfers.ManualTransferE2eProtocol.B64(
                certificate.Device.PublicKey, 65))), "manual_e2e_recipient_key_changed");
        }
    }

    /// <summary>
    /// Takes the caller's account lock within tx; a false result refuses as
    /// manual_e2e_account_unavailable.
    /// </summary>
    internal static async Task LockOwnAccountAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction tx,
        string owner, CancellationToken ct)
    {
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            await ContactClipboard.ContactClipboardKeysetStore.LockAccountAuthoritiesAsync(
                db, tx, [owner], ct), "manual_e2e_account_unavailable");
    }

    /// <summary>
    /// Refuses unless the session device holds a valid stored certificate for the caller's own
    /// root. The certificate itself is discarded.
    /// </summary>
    internal static async Task RequireCurrentDeviceAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        HttpRequest request, AuthAccessValidation session, CancellationToken ct)
    {
        var sender = await LoadRootAsync(db, tx, Relay(request), session.UserId, ct,
            OwnRootMissingCode);
        _ = await CurrentCertificateAsync(db, tx, Relay(request), sender, session.DeviceId, ct, true);
    }

    /// <summary>
    /// Checks each manifest item's admission against its slot in this batch, then validates the
    /// admission in full. The account lock is taken only when a transaction is supplied.
    /// </summary>
    internal static async Task ValidateBatchManifestAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        HttpRequest request, AuthAccessValidation session, string clientBatchId,
        string receiver, IReadOnlyList<ManualTransferBatchManifestItem> items,
        CancellationToken ct)
    {
        if (tx is not null)
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                await ContactClipboard.ContactClipboardKeysetStore.LockAccountAuthoritiesAsync(
                    db, tx, [session.UserId], ct), "manual_e2e_account_unavailable");
        // Add returns false on a repeat, so a duplicate operation id anywhere in the manifest
        // fails like a field mismatch.
        var operationIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            // Every item must carry an admission. A single missing one refuses the whole batch
            // before any later item is checked.
            var admission = item.E2e ?? throw new VellaTor.Core.Transfers.
                ManualTransferE2eException("manual_e2e_batch_admission_required");
            var context = admission.Context;
            // The item's index, receiver, file name, byte length, content hash and envelope digest
            // must all equal what the admission signed.
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                context.ClientBatchId == clientBatchId && context.BatchIndex == item.Index &&
                context.ReceiverDevice == receiver && context.FileName == item.FileName &&
                admission.WireLength == item.SizeBytes &&
                admission.WireHash == item.ContentHash &&
                admission.Digest() == item.EnvelopeDigest && operationIds.Add(context.OperationId),
                "manual_e2e_batch_admission_mismatch");
            await ValidateAdmissionAsync(db, tx, session, admission, Relay(request), ct);
        }
    }

    /// <summary>
    /// Runs before a batch commits. It re-reads every pending stored item of the batch in index
    /// order, checks each envelope against its row and the batch, requires the count to equal the
    /// batch's item count, and then re-validates each item against its retained proofs.
    /// </summary>
    internal static async Task VerifyBatchCommitAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        HttpRequest request, AuthAccessValidation session, ManualTransferBatchRecord batch,
        CancellationToken ct)
    {
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            await ContactClipboard.ContactClipboardKeysetStore.LockAccountAuthoritiesAsync(
                db, tx, [session.UserId], ct), "manual_e2e_account_unavailable");
        var envelopes = new List<(string TransferId,
            VellaTor.Core.Transfers.ManualTransferKeyEnvelope Envelope)>();
        await using (var query = db.CreateCommand())
        {
            query.Transaction = tx;
            query.CommandText = """
SELECT e.envelope_json, m.batch_index, m.size_bytes, m.content_hash,
       m.original_file_name, m.id
FROM manual_transfers m JOIN manual_transfer_e2e e ON e.transfer_id=m.id
WHERE m.batch_id=@batch AND m.user_id=@owner AND m.status='pending'
ORDER BY m.batch_index;
""";
            query.AddParam("@batch", batch.Id);
            query.AddParam("@owner", session.UserId);
            await using var reader = await query.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // A row without an envelope, or a row beyond the 100th, makes the batch
                // incomplete.
                VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                    !reader.IsDBNull(0) && envelopes.Count < 100, "manual_e2e_batch_incomplete");
                var envelope = VellaTor.Core.Transfers.ManualTransferE2eProtocol.Decode<
                    VellaTor.Core.Transfers.ManualTransferKeyEnvelope>(
                    Encoding.UTF8.GetBytes(reader.GetString(0)), RetainedBatchItemMaxBytes);
                envelope.ValidateManifest();
                var context = envelope.Admission.Context;
                // The rows are ordered by batch_index and each index must equal the number of
                // items read so far, so indexes must run 0, 1, 2 without a gap or repeat. For
                // example, stored indexes 0 and 2 fail at the second row.
                VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                    context.BatchIndex == envelopes.Count &&
                    context.BatchIndex == reader.GetI32(1) &&
                    context.ClientBatchId == batch.ClientBatchId &&
                    context.ReceiverDevice == batch.ReceiverDeviceId &&
                    envelope.Admission.WireLength == reader.GetI64(2) &&
                    envelope.Admission.WireHash == reader.GetString(3) &&
                    context.FileName == reader.GetString(4), "manual_e2e_batch_item_changed");
                envelopes.Add((reader.GetString(5), envelope));
            }
        }
        // Catches a batch with fewer stored items than declared, including one with none.
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            envelopes.Count == batch.ItemCount, "manual_e2e_batch_incomplete");
        // Each item is validated with the proofs retained on its own transfer row (snapshot null),
        // not with the batch snapshot.
        foreach (var item in envelopes)
            await ValidateRetainedAdmissionAsync(
                db, tx, request, session, item.TransferId, item.Envelope.Admission, null, ct);
    }

    /// <summary>
    /// Re-checks an upload after the envelope was read from the form. For a contact send, the owner
    /// of the signed participant must be the recipientUserId given with the upload. Both accounts
    /// are then locked before any validation.
    /// </summary>
    internal static async Task RevalidateUploadAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        HttpRequest request, AuthAccessValidation session,
        VellaTor.Core.Transfers.ManualTransferKeyEnvelope envelope,
        string? recipientUserId, CancellationToken ct)
    {
        var recipientOwner = await OwnerForParticipantAsync(db, tx,
            envelope.Admission.Context.ReceiverAccount, ct);
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            envelope.Admission.Context.ReceiverDevice.Length != 0 || recipientOwner == recipientUserId,
            "manual_e2e_recipient_binding_invalid");
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            await ContactClipboard.ContactClipboardKeysetStore.LockAccountAuthoritiesAsync(
                db, tx, [session.UserId, recipientOwner], ct), "manual_e2e_account_unavailable");
        // TryRetainedUploadAsync returns false when no earlier retained state fits, and only then
        // is a fresh validation run. A match that fails its retained checks refuses instead of
        // falling back.
        if (!await TryRetainedUploadAsync(
                db, tx, request, session, envelope.Admission, ct))
            await ValidateAdmissionAsync(db, tx, session, envelope.Admission,
                Relay(request), ct);
    }

    /// <summary>
    /// Inserts the E2E row with the envelope, its digest, and the key hashes and epochs it was
    /// sealed under, then snapshots the authority proofs. The manual_transfers row must already
    /// exist, because SaveRetainedAuthorityAsync reads it.
    /// </summary>
    internal static async Task SaveAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        string transferId, VellaTor.Core.Transfers.ManualTransferKeyEnvelope envelope,
        CancellationToken ct)
    {
        await using var insert = db.CreateCommand();
        insert.Transaction = tx;
        insert.CommandText = """
INSERT INTO manual_transfer_e2e
(transfer_id,envelope_json,envelope_digest,sender_key_hash,sender_epoch,
 receiver_key_hash,receiver_epoch,receiver_participant)
VALUES (@id,@json,@digest,@sender_hash,@sender_epoch,@receiver_hash,@receiver_epoch,@participant);
""";
        var admission = envelope.Admission;
        insert.AddParam("@id", transferId);
        insert.AddParam("@json", JsonSerializer.Serialize(envelope, VellaTor.Core.Transfers.ManualTransferE2eProtocol.Json));
        insert.AddParam("@digest", admission.Digest());
        insert.AddParam("@sender_hash", admission.Context.SenderKeyHash);
        insert.AddParam("@sender_epoch", admission.Context.SenderEpoch);
        insert.AddParam("@receiver_hash", admission.Context.ReceiverKeyHash);
        insert.AddParam("@receiver_epoch", admission.Context.ReceiverEpoch);
        insert.AddParam("@participant", admission.Context.ReceiverAccount);
        await insert.ExecuteNonQueryAsync(ct);
        // The snapshot must run after the insert, because its UPDATE matches the row by transfer
        // id and envelope digest.
        await SaveRetainedAuthorityAsync(db, tx, transferId, envelope, ct);
    }

    /// <summary>
    /// Decides whether the session may fetch a transfer's envelope, and returns it. The SQL admits
    /// only transfers addressed to the caller, or own-account transfers with no recipient, whose
    /// batch (if any) is committed. Device, status, expiry, signature, bindings, contact status and
    /// retained proofs are then checked in turn.
    /// </summary>
    internal static async Task<VellaTor.Core.Transfers.ManualTransferKeyEnvelope> AuthorizeReceiveAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        HttpRequest request, AuthAccessValidation session, string transferId,
        bool allowUnclaimed, CancellationToken ct)
    {
        await using var query = db.CreateCommand();
        query.Transaction = tx;
        query.CommandText = """
SELECT e.envelope_json, m.receiver_device_id, m.user_id, m.recipient_user_id, m.status, m.expires_at_utc,
       m.sender_device_id, m.client_transfer_id, m.original_file_name, m.size_bytes, m.content_hash
FROM manual_transfers m JOIN manual_transfer_e2e e ON e.transfer_id=m.id
WHERE m.id=@id AND (m.recipient_user_id=@owner OR (m.recipient_user_id IS NULL AND m.user_id=@owner))
  AND (m.batch_id IS NULL OR EXISTS(SELECT 1 FROM manual_transfer_batches b WHERE b.id=m.batch_id AND b.status='committed'));
""";
        query.AddParam("@id", transferId);
        query.AddParam("@owner", session.UserId);
        string json;
        string senderOwner, senderDevice, operation, fileName, wireHash;
        long length;
        await using (var reader = await query.ExecuteReaderAsync(ct))
        {
            // No row at all (not the caller's, unknown, uncommitted batch, or no E2E row) gives
            // one shared code.
            if (!await reader.ReadAsync(ct))
                throw new VellaTor.Core.Transfers.ManualTransferE2eException(
                    "manual_e2e_legacy_or_unavailable");
            var receiverDevice = reader.GetString(1);
            // The caller must be the bound receiving device. When allowed, an unbound contact
            // transfer (empty device, recipient present) may be read by any of the caller's
            // devices.
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                receiverDevice == session.DeviceId ||
                (allowUnclaimed && receiverDevice.Length == 0 && !reader.IsDBNull(3)),
                "manual_e2e_wrong_device");
            var status = reader.GetString(4);
            var expires = DateTimeOffset.Parse(reader.GetString(5));
            // A retired envelope reports the transfer's final status when it is declined,
            // withdrawn or expired, and the shared code otherwise.
            if (reader.IsDBNull(0))
                throw new VellaTor.Core.Transfers.ManualTransferE2eException(
                    status == "declined" ? "offer_declined" : status == "withdrawn" ? "offer_withdrawn" :
                    status == "expired" ? "offer_expired" : "manual_e2e_legacy_or_unavailable");
            // A pending transfer past its expiry and an expired one both report offer_expired. Any
            // other status, such as downloaded, reports unavailable.
            if (status != "pending" || expires <= DateTimeOffset.UtcNow)
                throw new VellaTor.Core.Transfers.ManualTransferE2eException(status is "pending" or "expired" ? "offer_expired" : "manual_e2e_transfer_unavailable");
            json = reader.GetString(0);
            senderOwner = reader.GetString(2);
            senderDevice = reader.GetString(6);
            operation = reader.GetString(7);
            fileName = reader.GetString(8);
            length = reader.GetI64(9);
            wireHash = reader.GetString(10);
        }
        // The lock comes after the read, because the sender's account id is only known from the
        // row.
        if (tx is not null)
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                await ContactClipboard.ContactClipboardKeysetStore.LockAccountAuthoritiesAsync(
                    db, tx, [session.UserId, senderOwner], ct), "manual_e2e_account_unavailable");
        var relay = Relay(request);
        var envelope = VellaTor.Core.Transfers.ManualTransferE2eProtocol.Decode<
            VellaTor.Core.Transfers.ManualTransferKeyEnvelope>(
            Encoding.UTF8.GetBytes(json), RetainedBatchItemMaxBytes);
        envelope.ValidateManifest();
        var admission = envelope.Admission;
        var context = admission.Context;
        var sender = await LoadRootAsync(db, tx, relay, senderOwner, ct,
            RootMissingCode(senderOwner, session.UserId));
        admission.Verify(sender.Root.PublicKeySet(relay));
        // The envelope must still match the sender's current epoch and this relay, be unexpired,
        // and name the row's operation, file name and length. The wire hash is compared ignoring
        // case, and the sender binding is recomputed from the row's sender device.
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            context.SenderEpoch == sender.Root.Epoch && context.Relay == relay &&
            context.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds() &&
            context.OperationId == operation && context.FileName == fileName &&
            admission.WireLength == length && admission.WireHash.Equals(wireHash,
                StringComparison.OrdinalIgnoreCase) && context.SenderDeviceBinding ==
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.DeviceBinding(
                relay, context.SenderAccount, senderDevice, operation),
            "manual_e2e_stale_or_invalid_binding");
        // The caller's own root, against which the context's recipient fields are checked below.
        var recipient = await LoadRootAsync(db, tx, relay, session.UserId, ct, OwnRootMissingCode);
        // Contact transfers also need the relationship to still be mutual and active when the
        // envelope is read.
        if (context.ReceiverDevice.Length == 0)
            await RequireMutualContactAsync(db, tx, senderOwner, session.UserId, ct);
        // receiving is true by default, so this also checks the current receiving certificate and
        // lifetime rules.
        var receiver = await RetainedAuthorityAsync(
            db, tx, request, transferId, admission, sender, senderDevice, recipient,
            session.DeviceId, ct);
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            context.ReceiverAccount == recipient.Root.ParticipantId &&
            context.ReceiverKeyHash == recipient.Root.KeySetHash &&
            context.ReceiverEpoch == recipient.Root.Epoch,
            "manual_e2e_recipient_key_changed");
        // Device transfers must name this device, and the retained receiver certificate's revision
        // and key hash must match the context.
        if (context.ReceiverDevice.Length != 0)
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                receiver is not null && context.ReceiverDevice == session.DeviceId &&
                context.ReceiverKeyRevision == receiver.KeyRevision &&
                context.ReceiverPublicHash == VellaTor.Core.Transfers.ManualTransferE2eProtocol.Hex(
                SHA256.HashData(VellaTor.Core.Transfers.ManualTransferE2eProtocol.B64(
                receiver.PublicKey, 65))), "manual_e2e_device_key_changed");
        return envelope;
    }

    /// <summary>
    /// Verifies a device's signed claim on a contact transfer that is not yet bound to a device.
    /// The claim must bind this transfer, the envelope digest, the session device, and the
    /// recipient key set and epoch in the envelope.
    /// </summary>
    internal static async Task VerifyClaimAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        HttpRequest request, AuthAccessValidation session, string transferId,
        VellaTor.Core.Transfers.ManualTransferKeyEnvelope envelope, CancellationToken ct)
    {
        // Exactly one claim header value is required; none or several refuse.
        var headers = request.Headers["X-VellaTor-Manual-Claim"];
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            headers.Count == 1, "manual_e2e_claim_required");
        var claim = VellaTor.Core.Transfers.ManualTransferE2eProtocol
            .FromHeader<VellaTor.Core.Transfers.ManualTransferE2eReceipt>(headers[0]!);
        var context = envelope.Admission.Context;
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            context.ReceiverDevice.Length == 0 && claim.TransferId == transferId &&
            claim.EnvelopeDigest == envelope.Admission.Digest() &&
            claim.DeviceId == session.DeviceId && claim.ParticipantId == context.ReceiverAccount &&
            claim.KeySetHash == context.ReceiverKeyHash && claim.Epoch == context.ReceiverEpoch,
            "manual_e2e_claim_binding_invalid");
        // The recipient's current root must still have the epoch and key set hash the claim names.
        var root = await LoadRootAsync(db, tx, Relay(request), session.UserId, ct, OwnRootMissingCode);
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            root.Root.Epoch == claim.Epoch && root.Root.KeySetHash == claim.KeySetHash,
            "manual_e2e_recipient_key_changed");
        // Re-runs the receive authorization and requires the stored envelope to be the one the
        // caller passed, compared by digest.
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            (await AuthorizeReceiveAsync(db, tx, request, session, transferId, true, ct))
                .Admission.Digest() == envelope.Admission.Digest(),
            "manual_e2e_claim_binding_invalid");
        // The signature is checked last, with the recipient root's signing key over the claim's
        // signing bytes for this relay.
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Verify(
            root.Root.PublicKeySet(Relay(request)).SigningPublicKey,
            claim.SigningBytes(Relay(request), "claim"), claim.Signature);
    }

    /// <summary>
    /// Both directed relationship rows must be "active". A "blocked" status on either side is
    /// checked first and refuses as contact_blocked. A missing row leaves its status null and
    /// refuses as manual_e2e_contact_unavailable.
    /// </summary>
    private static async Task RequireMutualContactAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        string sender, string recipient, CancellationToken ct)
    {
        // A user is never their own contact, so equal ids refuse before any query.
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            sender != recipient, "manual_e2e_contact_unavailable");
        await using var query = db.CreateCommand();
        query.Transaction = tx;
        query.CommandText = """
SELECT owner_user_id, status FROM contact_relationships
WHERE (owner_user_id=@sender AND contact_user_id=@recipient)
   OR (owner_user_id=@recipient AND contact_user_id=@sender);
""";
        query.AddParam("@sender", sender);
        query.AddParam("@recipient", recipient);
        string? senderStatus = null, recipientStatus = null;
        await using (var reader = await query.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
            {
                // The row owned by the sender gives the sender's status, and every other row gives
                // the recipient's.
                if (string.Equals(reader.GetString(0), sender, StringComparison.Ordinal))
                    senderStatus = reader.GetString(1);
                else recipientStatus = reader.GetString(1);
            }
        if (string.Equals(senderStatus, "blocked", StringComparison.Ordinal) ||
            string.Equals(recipientStatus, "blocked", StringComparison.Ordinal))
            throw new VellaTor.Core.Transfers.ManualTransferE2eException("contact_blocked");
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            string.Equals(senderStatus, "active", StringComparison.Ordinal) &&
            string.Equals(recipientStatus, "active", StringComparison.Ordinal),
            "manual_e2e_contact_unavailable");
    }

    /// <summary>
    /// Reads and decodes the single receipt header, then delegates to the overload below.
    /// </summary>
    internal static async Task VerifyReceiptAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        HttpRequest request, AuthAccessValidation session, string transferId,
        CancellationToken ct)
    {
        var headers = request.Headers["X-VellaTor-Manual-Receipt"];
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            headers.Count == 1, "manual_e2e_receipt_required");
        var receipt = VellaTor.Core.Transfers.ManualTransferE2eProtocol
            .FromHeader<VellaTor.Core.Transfers.ManualTransferE2eReceipt>(headers[0]!);
        await VerifyReceiptAsync(db, tx, request, session, transferId, receipt, ct);
    }

    /// <summary>
    /// Checks a signed receipt against the stored E2E row and the current keys, then marks the
    /// transfer's batch slot as receipted.
    /// </summary>
    internal static async Task VerifyReceiptAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        HttpRequest request, AuthAccessValidation session, string transferId,
        VellaTor.Core.Transfers.ManualTransferE2eReceipt receipt, CancellationToken ct)
    {
        await using var query = db.CreateCommand();
        query.Transaction = tx;
        query.CommandText = """
SELECT e.envelope_digest,e.receiver_key_hash,e.receiver_epoch,e.receiver_participant,
       m.receiver_device_id,m.user_id,e.sender_key_hash,e.sender_epoch,m.status
FROM manual_transfer_e2e e JOIN manual_transfers m ON m.id=e.transfer_id
WHERE e.transfer_id=@id AND (m.recipient_user_id=@owner OR (m.recipient_user_id IS NULL AND m.user_id=@owner));
""";
        query.AddParam("@id", transferId);
        query.AddParam("@owner", session.UserId);
        string senderOwner, senderHash;
        long senderEpoch;
        await using (var reader = await query.ExecuteReaderAsync(ct))
        {
            // The row must exist and every field must match. Evaluation stops at the first false,
            // so no column is read when there was no row.
            var ok = await reader.ReadAsync(ct) && receipt.TransferId == transferId &&
                receipt.DeviceId == session.DeviceId && reader.GetString(4) == session.DeviceId &&
                reader.GetString(0) == receipt.EnvelopeDigest && reader.GetString(1) == receipt.KeySetHash &&
                reader.GetI64(2) == receipt.Epoch && reader.GetString(3) == receipt.ParticipantId;
            // Only pending or downloaded transfers accept a receipt.
            if (ok) ok = reader.GetString(8) is "pending" or "downloaded";
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                ok, "manual_e2e_receipt_invalid");
            senderOwner = reader.GetString(5);
            senderHash = reader.GetString(6);
            senderEpoch = reader.GetI64(7);
        }
        // Locks both accounts before the roots are loaded and compared.
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            await ContactClipboard.ContactClipboardKeysetStore.LockAccountAuthoritiesAsync(
                db, tx, [session.UserId, senderOwner], ct), "manual_e2e_account_unavailable");
        var relay = Relay(request);
        var root = await LoadRootAsync(db, tx, relay, session.UserId, ct, OwnRootMissingCode);
        // The receiving device must still hold a valid certificate; the result is discarded.
        _ = await CurrentCertificateAsync(db, tx, relay, root, session.DeviceId, ct, true);
        var sender = await LoadRootAsync(
            db, tx, relay, senderOwner, ct, RootMissingCode(senderOwner, session.UserId));
        // Both the receiver's and the sender's keys must be unchanged since the envelope was
        // stored.
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            root.Root.ParticipantId == receipt.ParticipantId &&
            root.Root.KeySetHash == receipt.KeySetHash && root.Root.Epoch == receipt.Epoch &&
            sender.Root.KeySetHash == senderHash && sender.Root.Epoch == senderEpoch,
            "manual_e2e_key_changed");
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Verify(
            root.Root.PublicKeySet(relay).SigningPublicKey,
            receipt.SigningBytes(relay, "receipt"), receipt.Signature);
        // COALESCE keeps the first verification time and digest, so a repeated receipt leaves them
        // as they were. Only slots in "available" or "delivered" are touched, and zero matching
        // rows is not an error. The digest is the hex SHA-256 of the receipt serialized with the
        // protocol JSON options.
        await using var marker = ManualTransferBatchSlotStore.Command(db, tx, """
UPDATE manual_transfer_batch_slots SET receipt_verified_at=COALESCE(receipt_verified_at,@now),
    receipt_digest=COALESCE(receipt_digest,@digest)
WHERE transfer_id=@transfer AND state IN ('available','delivered');
""", ManualTransferBatchSlotStore.Text("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O")),
            ManualTransferBatchSlotStore.Text("@digest",
                VellaTor.Core.Transfers.ManualTransferE2eProtocol.Hex(SHA256.HashData(
                JsonSerializer.SerializeToUtf8Bytes(receipt,
                    VellaTor.Core.Transfers.ManualTransferE2eProtocol.Json)))),
            ManualTransferBatchSlotStore.Text("@transfer", transferId));
        await marker.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// True when the transfer has an E2E row, even one whose envelope has been retired.
    /// </summary>
    internal static async Task<bool> HasReceiptRequirementAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        string transferId, CancellationToken ct = default)
    {
        await using var query = db.CreateCommand();
        query.Transaction = tx;
        query.CommandText = "SELECT 1 FROM manual_transfer_e2e WHERE transfer_id=@id;";
        query.AddParam("@id", transferId);
        return await query.ExecuteScalarAsync(ct) is not null;
    }

    /// <summary>
    /// Clears the envelope and all retained proofs but keeps the row with its digests and key
    /// hashes. HasReceiptRequirementAsync therefore stays true, and VerifyReceiptAsync can still
    /// match the row. AuthorizeReceiveAsync then reports a status-specific refusal.
    /// </summary>
    internal static async Task RetireAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        string transferId, CancellationToken ct = default)
    {
        await using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = """
UPDATE manual_transfer_e2e SET envelope_json=NULL, retained_sender_certificate=NULL,
    retained_receiver_certificate=NULL, retained_account_capability=NULL,
    retained_admission_digest=NULL WHERE transfer_id=@id;
""";
        command.AddParam("@id", transferId);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// sweepOnce lets another pass be supplied in place of SweepOnceAsync, which is the default.
    /// </summary>
    internal static async Task SweepAsync(
        System.Data.Common.DbConnection db, CancellationToken ct = default,
        Func<System.Data.Common.DbConnection, CancellationToken, Task>? sweepOnce = null)
    {
        sweepOnce ??= SweepOnceAsync;
        // Retry the periodic sweep when PostgreSQL aborts this statement as the
        // deadlock victim (SQLSTATE 40P01). The next pass converges.
        for (var attempt = 1;; attempt++)
        {
            try
            {
                // A pass that completes returns at once; only a deadlock on attempts 1 or 2 loops.
                await sweepOnce(db, ct);
                return;
            }
            catch (PostgresException e) when (
                e.SqlState == PostgresErrorCodes.DeadlockDetected &&
                attempt < SweepMaxAttempts)
            {
                // A cancelled sweep stops here instead of waiting and retrying.
                ct.ThrowIfCancellationRequested();
                VellaTor.Core.Diagnostics.Telemetry.AddBreadcrumb(
                    "[manual-transfer-e2e] sweep deadlock victim, retrying",
                    "manual-transfer-e2e", BreadcrumbLevel.Info);
                // Backs off 50 ms times the attempt number plus 0 to 49 ms of jitter: 50 to 99 ms
                // after the first failure, and 100 to 149 ms after the second.
                await Task.Delay(TimeSpan.FromMilliseconds(
                    50 * attempt + Random.Shared.Next(0, 50)), ct);
            }
        }
    }

    /// <summary>
    /// Runs four statements in one command, without a transaction. It retires E2E rows of transfers
    /// that are no longer pending or have expired, and deletes E2E rows whose transfer is gone. It
    /// also drops retained authority of expired or cancelled batches, and deletes capability rows
    /// whose plain and extended expiries have both passed.
    /// </summary>
    private static async Task SweepOnceAsync(System.Data.Common.DbConnection db, CancellationToken ct)
    {
        await using var command = db.CreateCommand();
        command.CommandText = """
UPDATE manual_transfer_e2e SET envelope_json=NULL, retained_sender_certificate=NULL, retained_receiver_certificate=NULL,
    retained_account_capability=NULL, retained_admission_digest=NULL WHERE transfer_id IN (
    SELECT id FROM manual_transfers WHERE status<>'pending' OR expires_at_utc<=@now_text
);
DELETE FROM manual_transfer_e2e WHERE NOT EXISTS (SELECT 1 FROM manual_transfers m WHERE m.id=transfer_id);
UPDATE manual_transfer_batches SET retained_authority_json=NULL WHERE expires_at_utc<=@now_text OR status IN ('cancelled','expired');
DELETE FROM manual_transfer_e2e_capabilities WHERE expires_at<=@now AND (extended_expires_at IS NULL OR extended_expires_at<=@now);
""";
        // @now is Unix seconds for the capability expiry columns; @now_text is the round-trip
        // string for the transfer and batch columns.
        command.AddParam("@now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        command.AddParam("@now_text", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// A keyset root with its owning user id, the device that published it, and that device's SPKI
    /// hash. The publisher pair lets RequireRootAuthorityAsync skip the grant lookup.
    /// </summary>
    private sealed record OwnedRoot(
        string Owner, VellaTor.Core.Transfers.ManualTransferRoot Root,
        string Publisher, string PublisherHash);
    /// <summary>
    /// Raw is the exported raw public point, SpkiHash the base64 SHA-256 of the SPKI bytes, and
    /// Revision the key revision, which is always above zero.
    /// </summary>
    private sealed record DeviceKey(byte[] Raw, string SpkiHash, long Revision);

    /// <summary>
    /// Reads the owner's current keyset for the relay and converts its stored base64 key set hash
    /// to hex. It requires the root's participant id to equal the owner's canonical participant id.
    /// </summary>
    private static async Task<OwnedRoot> LoadRootAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        string relay, string owner, CancellationToken ct,
        string missingCode = OwnRootMissingCode)
    {
        await using var query = db.CreateCommand();
        query.Transaction = tx;
        query.CommandText = """
SELECT k.participant_id,k.key_set_id,k.receive_public_key,k.signing_public_key,k.self_signature,
       k.key_set_hash,k.grant_epoch,k.published_by_device_id,k.published_by_device_public_hash,u.participant_id
FROM contact_clipboard_keysets k JOIN users u ON u.id=k.owner_user_id
WHERE k.relay_domain=@relay AND k.owner_user_id=@owner AND k.state='current';
""";
        query.AddParam("@relay", relay);
        query.AddParam("@owner", owner);
        await using var reader = await query.ExecuteReaderAsync(ct);
        // With no current keyset, the request refuses with missingCode, so callers choose between
        // the own-account and recipient wording.
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            await reader.ReadAsync(ct), missingCode);
        // Arguments are the participant id, key set id, hex key set hash, receive key, signing
        // key, self signature and epoch, from the listed columns.
        var root = new VellaTor.Core.Transfers.ManualTransferRoot(reader.GetString(0),
            reader.GetString(1), VellaTor.Core.Transfers.ManualTransferE2eProtocol.Hex(
            Convert.FromBase64String(reader.GetString(5))), reader.GetString(2),
            reader.GetString(3), reader.GetString(4), reader.GetI64(6));
        root.PublicKeySet(relay);
        // Ties the keyset to the user row, so a keyset naming another participant refuses.
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            root.ParticipantId == VellaTor.Core.Transfers.ManualTransferE2eProtocol
                .CanonicalParticipant(reader.GetString(9)), "manual_e2e_participant_binding_invalid");
        return new OwnedRoot(owner, root, reader.GetString(7), reader.GetString(8));
    }

    /// <summary>
    /// Accepts any id form that ParseParticipantId parses and looks the user up by both the
    /// 32-digit "N" and the hyphenated "D" Guid forms. If both match, the lowest id wins.
    /// Unparseable or unknown ids refuse with the recipient-unavailable code.
    /// </summary>
    internal static async Task<string> OwnerForParticipantAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        string participant, CancellationToken ct)
    {
        Guid id;
        try { id = VellaTor.Core.Crypto.ContactClipboardCanonical.ParseParticipantId(participant); }
        catch (FormatException) { throw new VellaTor.Core.Transfers.ManualTransferE2eException(
            RecipientRootMissingCode); }
        await using var query = db.CreateCommand();
        query.Transaction = tx;
        query.CommandText = "SELECT id FROM users WHERE participant_id=@n OR participant_id=@d ORDER BY id LIMIT 1;";
        query.AddParam("@n", id.ToString("N"));
        query.AddParam("@d", id.ToString("D"));
        return await query.ExecuteScalarAsync(ct) is string owner ? owner
            : throw new VellaTor.Core.Transfers.ManualTransferE2eException(RecipientRootMissingCode);
    }

    /// <summary>
    /// Requires an unrevoked device of that owner with a stored key and a revision above zero;
    /// otherwise the code is manual_e2e_device_approval_required.
    /// </summary>
    private static async Task<DeviceKey> LoadDeviceAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        string owner, string device, CancellationToken ct)
    {
        await using var query = db.CreateCommand();
        query.Transaction = tx;
        query.CommandText = """
SELECT e2e_public_key,e2e_public_key_revision FROM devices
WHERE id=@device AND user_id=@owner AND revoked_at_utc IS NULL;
""";
        query.AddParam("@device", device);
        query.AddParam("@owner", owner);
        await using var reader = await query.ExecuteReaderAsync(ct);
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            await reader.ReadAsync(ct) && !reader.IsDBNull(0) &&
            reader.GetI64(1) > 0, "manual_e2e_device_approval_required");
        return ParseDeviceKey(reader.GetString(0), reader.GetI64(1));
    }

    /// <summary>
    /// Parses a stored base64 SPKI key and requires it to be an exactly encoded P-256 key.
    /// </summary>
    private static DeviceKey ParseDeviceKey(string publicKey, long revision)
    {
        // A null key, such as one from AccountLifetimeAsync's LEFT JOIN, refuses here as approval
        // required, and that caller skips the device.
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            publicKey is not null && revision > 0, "manual_e2e_device_approval_required");
        var raw = VellaTor.Core.Transfers.ManualTransferE2eProtocol.B64Range(
            publicKey!, 80, 128);
        using var key = ECDiffieHellman.Create();
        key.ImportSubjectPublicKeyInfo(raw, out var length);
        // The whole input must be consumed, the curve must be P-256, and re-exporting must
        // reproduce the same bytes, so trailing data or another encoding of the key refuses.
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            length == raw.Length && key.ExportParameters(false).Curve.Oid.Value ==
            ECCurve.NamedCurves.nistP256.Oid.Value &&
            key.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(raw),
            "manual_e2e_device_key_invalid");
        // The raw point is compared with certificate public keys; the SPKI hash is used for grant
        // and capability lookups.
        return new DeviceKey(VellaTor.Core.Crypto.ContactClipboardCanonical.ExportRawPublic(key),
            Convert.ToBase64String(SHA256.HashData(raw)), revision);
    }

    /// <summary>
    /// Returns the owner of an unrevoked device, or null when the device is unknown or revoked.
    /// </summary>
    private static async Task<string?> DeviceOwnerAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        string device, CancellationToken ct)
    {
        await using var query = db.CreateCommand();
        query.Transaction = tx;
        query.CommandText = "SELECT user_id FROM devices WHERE id=@device AND revoked_at_utc IS NULL LIMIT 1;";
        query.AddParam("@device", device);
        return await query.ExecuteScalarAsync(ct) as string;
    }

    /// <summary>
    /// A device may act for a root if it published the root with this same key, or holds an
    /// unretired grant for its current key hash and the root's key set hash and epoch.
    /// </summary>
    private static async Task RequireRootAuthorityAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        string relay, OwnedRoot root, string device, DeviceKey key, CancellationToken ct)
    {
        // Both the device id and the SPKI hash must match, so a rotated key on the publishing
        // device falls through to the grant lookup.
        if (root.Publisher == device && root.PublisherHash == key.SpkiHash) return;
        await using var query = db.CreateCommand();
        query.Transaction = tx;
        query.CommandText = """
SELECT 1 FROM contact_clipboard_device_grants
WHERE relay_domain=@relay AND owner_user_id=@owner AND target_device_id=@device
  AND target_device_public_hash=@public AND key_set_hash=@hash AND grant_epoch=@epoch AND retired_at_utc IS NULL LIMIT 1;
""";
        query.AddParam("@relay", relay);
        query.AddParam("@owner", root.Owner);
        query.AddParam("@device", device);
        query.AddParam("@public", key.SpkiHash);
        // Grant rows store the key set hash as base64 of its bytes, so the root's hex hash is
        // converted before comparing.
        query.AddParam("@hash", Convert.ToBase64String(
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.HashBytes(root.Root.KeySetHash)));
        query.AddParam("@epoch", root.Root.Epoch);
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            await query.ExecuteScalarAsync(ct) is not null, "manual_e2e_device_approval_required");
    }

    /// <summary>
    /// Finds retained proofs that match a repeated upload. Returns false when nothing fits, so the
    /// caller validates afresh.
    /// </summary>
    private static async Task<bool> TryRetainedUploadAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        HttpRequest request, AuthAccessValidation session,
        VellaTor.Core.Transfers.ManualTransferAdmission admission, CancellationToken ct)
    {
        var context = admission.Context;
        // Batch items are recognized by the batch path; single uploads by an earlier transfer with
        // the same operation and envelope digest.
        if (context.ClientBatchId.Length != 0)
        {
            // For example, a path "/manual-transfer-batches/b1/items/3" splits into four parts:
            // parts[1] is the batch id and parts[3] parses as 3. Any other shape, or an index
            // different from the admission's, returns false.
            var parts = (request.Path.Value ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 4 || !parts[0].Equals("manual-transfer-batches",
                StringComparison.OrdinalIgnoreCase) ||
                !parts[2].Equals("items", StringComparison.OrdinalIgnoreCase) ||
                !int.TryParse(parts[3], out var index) || index != context.BatchIndex)
                return false;
            await using var query = db.CreateCommand();
            query.Transaction = tx;
            // Only a batch of this user and sender device, with this client batch id and status
            // "preparing", is considered.
            query.CommandText = """
SELECT manifest_json,retained_authority_json FROM manual_transfer_batches
WHERE id=@id AND user_id=@owner AND sender_device_id=@device AND client_batch_id=@client AND status='preparing';
""";
            query.AddParam("@id", parts[1]);
            query.AddParam("@owner", session.UserId);
            query.AddParam("@device", session.DeviceId);
            query.AddParam("@client", context.ClientBatchId);
            string manifestJson;
            string? proofsJson;
            await using (var reader = await query.ExecuteReaderAsync(ct))
            {
                if (!await reader.ReadAsync(ct)) return false;
                manifestJson = reader.GetString(0);
                proofsJson = reader.IsDBNull(1) ? null : reader.GetString(1);
            }
            var manifest = System.Text.Json.JsonSerializer.Deserialize<
                ManualTransferBatchManifestItem[]>(manifestJson)!;
            // The index must be in range, and both the recorded envelope digest and the digest of
            // the manifest item's own admission must equal this admission's digest.
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                context.BatchIndex >= 0 && context.BatchIndex < manifest.Length &&
                manifest[context.BatchIndex].EnvelopeDigest == admission.Digest() &&
                manifest[context.BatchIndex].E2e!.Digest() == admission.Digest(),
                "manual_e2e_batch_admission_mismatch");
            // With no stored snapshot, falls back to an already stored item of this batch at this
            // index. An unused index returns false, and a different item already at that index
            // refuses.
            if (proofsJson is null)
            {
                var historical = await HistoricalBatchItemAsync(
                    db, tx, session, parts[1]!, admission, ct);
                if (historical is null) return false;
                await ValidateRetainedAdmissionAsync(
                    db, tx, request, session, historical, admission, null, ct);
            }
            else
            {
                // The snapshot must have one record per manifest item. The record at this index is
                // checked with an empty transfer id, because the proofs come from the snapshot.
                var proofs = DecodeBatchAuthority(proofsJson);
                VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                    proofs.Length == manifest.Length, "manual_e2e_batch_admission_mismatch");
                await ValidateRetainedAdmissionAsync(
                    db, tx, request, session, "", admission,
                    proofs[context.BatchIndex], ct);
            }
            return true;
        }
        // Single upload: looks for an earlier pending, unexpired, unbatched transfer from this
        // device with the same operation id and envelope digest.
        await using var existing = db.CreateCommand();
        existing.Transaction = tx;
        existing.CommandText = """
SELECT m.id FROM manual_transfers m JOIN manual_transfer_e2e e ON e.transfer_id=m.id
WHERE m.user_id=@owner AND m.sender_device_id=@device AND m.client_transfer_id=@operation
  AND m.batch_id IS NULL AND m.status='pending' AND m.expires_at_utc>@now AND e.envelope_digest=@digest;
""";
        existing.AddParam("@owner", session.UserId);
        existing.AddParam("@device", session.DeviceId);
        existing.AddParam("@operation", context.OperationId);
        existing.AddParam("@digest", admission.Digest());
        existing.AddParam("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
        // No match returns false, and the caller then runs ValidateAdmissionAsync.
        if (await existing.ExecuteScalarAsync(ct) is not string transferId) return false;
        await ValidateRetainedAdmissionAsync(
            db, tx, request, session, transferId, admission, null, ct);
        return true;
    }

    /// <summary>
    /// One retained proof set per batch item: the admission digest, and the sender and receiver
    /// device certificates as JSON. Account is kept as a field, but the shape check requires it to
    /// be null.
    /// </summary>
    private sealed record RetainedBatchAuthority(
        string Digest, string Sender, string? Receiver, string? Account);
    /// <summary>
    /// One row of AccountLifetimeAsync's device query: the key and revision, the capability row's
    /// SPKI hash, whether a matching grant exists, and the stored plain and extended JSON.
    /// </summary>
    private sealed record AccountDeviceRegistration(string Device, string? PublicKey,
        long Revision, string? CapabilityPublicHash, bool HasGrant, string? LegacyDevice,
        string? LegacyAccount, string? LifetimeJson);

    /// <summary>
    /// Requires 2 to 100 records. Each needs a non-empty sender and receiver certificate, no
    /// account capability, a digest that HashBytes accepts, at most 32 KiB of serialized JSON, and
    /// two certificates that decode with computable signing bytes and a 64-byte signature.
    /// Signatures are only verified later.
    /// </summary>
    private static void ValidateBatchAuthorityShape(RetainedBatchAuthority[] records)
    {
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            records.Length is >= 2 and <= 100, "manual_e2e_batch_admission_mismatch");
        foreach (var item in records)
        {
            if (item is null || string.IsNullOrEmpty(item.Sender) || string.IsNullOrEmpty(item.Receiver) ||
                item.Account is not null)
                throw new VellaTor.Core.Transfers.ManualTransferE2eException(
                    "manual_e2e_retained_authority_unavailable");
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.HashBytes(item.Digest);
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                JsonSerializer.SerializeToUtf8Bytes(
                    item, VellaTor.Core.Transfers.ManualTransferE2eProtocol.Json)
                    .Length <= RetainedBatchItemMaxBytes, "manual_e2e_metadata_invalid");
            // Both certificate strings get the same size, decode and signature-length checks.
            foreach (var json in new[] { item.Sender, item.Receiver })
            {
                VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                    Encoding.UTF8.GetByteCount(json) <= RetainedBatchItemMaxBytes,
                    "manual_e2e_metadata_invalid");
                var certificate = VellaTor.Core.Transfers.ManualTransferE2eProtocol.Decode<
                    VellaTor.Core.Transfers.ManualTransferDeviceCertificate>(
                    Encoding.UTF8.GetBytes(json), RetainedBatchItemMaxBytes);
                _ = certificate.SigningBytes();
                _ = VellaTor.Core.Transfers.ManualTransferE2eProtocol.B64(certificate.Signature, 64);
            }
        }
    }

    /// <summary>
    /// Validates the shape before serializing, then caps the total JSON at RetainedBatchMaxBytes.
    /// </summary>
    private static string EncodeBatchAuthority(RetainedBatchAuthority[] records)
    {
        ValidateBatchAuthorityShape(records);
        var json = JsonSerializer.Serialize(
            records, VellaTor.Core.Transfers.ManualTransferE2eProtocol.Json);
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            Encoding.UTF8.GetByteCount(json) <= RetainedBatchMaxBytes,
            "manual_e2e_metadata_invalid");
        return json;
    }

    /// <summary>
    /// Checks the stored JSON's size and top-level shape before the typed decode, then validates
    /// the decoded records with ValidateBatchAuthorityShape.
    /// </summary>
    private static RetainedBatchAuthority[] DecodeBatchAuthority(string json)
    {
        var byteCount = Encoding.UTF8.GetByteCount(json);
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            byteCount is > 0 and <= RetainedBatchMaxBytes, "manual_e2e_metadata_invalid");
        var bytes = Encoding.UTF8.GetBytes(json);
        try
        {
            // A token scan with nesting depth at most 12 requires a top-level array holding 2 to
            // 100 objects. A mis-shaped or oversized array refuses before any records are built.
            var reader = new Utf8JsonReader(
                bytes, new JsonReaderOptions { MaxDepth = 12 });
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                reader.Read() && reader.TokenType == JsonTokenType.StartArray,
                "manual_e2e_metadata_invalid");
            var count = 0;
            while (reader.Read())
            {
                // At depth 1, every token other than an object end must be an object start, and
                // each one is counted. For example, [{},{},3] refuses on the number, and a 101st
                // object exceeds the count.
                if (reader.CurrentDepth == 1 && reader.TokenType != JsonTokenType.EndObject)
                    VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                        reader.TokenType == JsonTokenType.StartObject && ++count <= 100,
                        "manual_e2e_batch_admission_mismatch");
            }
            // An empty array or a single object refuses.
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                count >= 2, "manual_e2e_batch_admission_mismatch");
        }
        catch (JsonException)
        {
            // JSON that does not parse is reported as invalid metadata, not as a batch mismatch.
            throw new VellaTor.Core.Transfers.ManualTransferE2eException(
                "manual_e2e_metadata_invalid");
        }
        // Decoded only after the scan, with the batch-wide limit.
        var records = VellaTor.Core.Transfers.ManualTransferE2eProtocol.Decode<
            RetainedBatchAuthority[]>(bytes, RetainedBatchMaxBytes);
        ValidateBatchAuthorityShape(records);
        return records;
    }

    /// <summary>
    /// Returns the id of an already stored pending, unexpired transfer of this batch that matches
    /// the admission in every recorded field. If none matches but some transfer occupies that batch
    /// index, refuses; if the index is free, returns null.
    /// </summary>
    private static async Task<string?> HistoricalBatchItemAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        AuthAccessValidation session, string batchId,
        VellaTor.Core.Transfers.ManualTransferAdmission admission, CancellationToken ct)
    {
        await using var query = db.CreateCommand();
        query.Transaction = tx;
        query.CommandText = """
SELECT m.id FROM manual_transfers m JOIN manual_transfer_e2e e ON e.transfer_id=m.id
WHERE m.batch_id=@batch AND m.user_id=@owner AND m.sender_device_id=@device AND m.batch_index=@index
  AND m.client_transfer_id=@operation AND e.envelope_digest=@digest AND m.status='pending'
  AND m.expires_at_utc>@now AND m.original_file_name=@name AND m.size_bytes=@length
  AND m.content_hash=@hash AND m.receiver_device_id=@receiver AND m.recipient_user_id IS NULL;
""";
        query.AddParam("@batch", batchId);
        query.AddParam("@owner", session.UserId);
        query.AddParam("@device", session.DeviceId);
        query.AddParam("@index", admission.Context.BatchIndex);
        query.AddParam("@operation", admission.Context.OperationId);
        query.AddParam("@digest", admission.Digest());
        query.AddParam("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
        query.AddParam("@name", admission.Context.FileName);
        query.AddParam("@length", admission.WireLength);
        // The hash is lowercased before comparing with the stored content hash.
        query.AddParam("@hash", admission.WireHash.ToLowerInvariant());
        query.AddParam("@receiver", admission.Context.ReceiverDevice);
        if (await query.ExecuteScalarAsync(ct) is string transferId) return transferId;

        // Any transfer already at this index, whatever its status, blocks a fresh admission for
        // the slot.
        await using var existing = db.CreateCommand();
        existing.Transaction = tx;
        existing.CommandText = "SELECT 1 FROM manual_transfers WHERE batch_id=@batch AND batch_index=@index LIMIT 1;";
        existing.AddParam("@batch", batchId);
        existing.AddParam("@index", admission.Context.BatchIndex);
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            await existing.ExecuteScalarAsync(ct) is null,
            "manual_e2e_retained_authority_unavailable");
        return null;
    }

    /// <summary>
    /// Builds and stores a batch's retained proof snapshot. For each item it records the sender
    /// device certificate and the receiver device certificate for the profile its window implies,
    /// both checked against the caller's own root.
    /// </summary>
    internal static async Task SaveBatchAuthorityAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        HttpRequest request, AuthAccessValidation session, string batchId,
        IReadOnlyList<ManualTransferBatchManifestItem> items, CancellationToken ct)
    {
        var records = new List<RetainedBatchAuthority>();
        var root = await LoadRootAsync(db, tx, Relay(request), session.UserId, ct, OwnRootMissingCode);
        // Certificates are cached per (device, profile), so a repeated receiver is loaded once,
        // although each use is re-verified at the current time.
        var certificates = new Dictionary<(string Device, string? Profile),
            VellaTor.Core.Transfers.ManualTransferE2eRegistration>();
        async Task<VellaTor.Core.Transfers.ManualTransferDeviceCertificate> Proof(
            string device, string? profile)
        {
            if (!certificates.TryGetValue((device, profile), out var value))
            {
                // accountScope is null, so device-approval refusals keep their original scope.
                // allowOriginalMainOwn is true.
                value = await CurrentCertificateAsync(
                    db, tx, Relay(request), root, device, ct, null, profile, true);
                certificates.Add((device, profile), value);
            }
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            value.Device.Verify(root.Root.PublicKeySet(Relay(request)), now);
            value.Account.Verify(root.Root.PublicKeySet(Relay(request)), now);
            return value.Device;
        }
        foreach (var item in items)
        {
            var admission = item.E2e!;
            var context = admission.Context;
            // A window longer than one day selects the extended profile, and anything shorter the
            // 7d1d profile.
            var profile = context.ExpiresAt - context.CreatedAt > 86400
                ? "manual-v1-lifetime-30d7d-v1"
                : "manual-v1-lifetime-7d1d";
            // The sender asks for the extended profile only on long windows. With null it gets the
            // extended certificate when one verifies, and the plain one otherwise.
            var senderProof = await Proof(session.DeviceId,
                profile == "manual-v1-lifetime-30d7d-v1" ? profile : null);
            // The receiver is always pinned to the item's profile, so on short windows its
            // certificate may span at most seven days.
            var receiverProof = await Proof(context.ReceiverDevice, profile);
            records.Add(new RetainedBatchAuthority(admission.Digest(),
                JsonSerializer.Serialize(senderProof,
                    VellaTor.Core.Transfers.ManualTransferE2eProtocol.Json),
                JsonSerializer.Serialize(receiverProof,
                    VellaTor.Core.Transfers.ManualTransferE2eProtocol.Json), null));
        }
        await using var store = db.CreateCommand();
        store.Transaction = tx;
        store.CommandText = """
UPDATE manual_transfer_batches SET retained_authority_json=@json WHERE id=@id AND user_id=@owner;
""";
        store.AddParam("@json", EncodeBatchAuthority(records.ToArray()));
        store.AddParam("@id", batchId);
        store.AddParam("@owner", session.UserId);
        // Exactly one batch row of this user must be updated; otherwise the batch is reported
        // incomplete.
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            await store.ExecuteNonQueryAsync(ct) == 1, "manual_e2e_batch_incomplete");
    }

    /// <summary>
    /// Revalidates a repeated batch submission. With a stored snapshot, each manifest item is
    /// checked positionally against its record. Without one, each item is matched to an already
    /// stored transfer and checked against that transfer's proofs, or validated afresh when none
    /// exists.
    /// </summary>
    internal static async Task ValidateBatchReplayAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        HttpRequest request, AuthAccessValidation session, string? batchId,
        IReadOnlyList<ManualTransferBatchManifestItem> items, CancellationToken ct)
    {
        await using var query = db.CreateCommand();
        query.Transaction = tx;
        query.CommandText = """
SELECT retained_authority_json FROM manual_transfer_batches
WHERE id=@id AND user_id=@owner AND sender_device_id=@device;
""";
        query.AddParam("@id", batchId);
        query.AddParam("@owner", session.UserId);
        query.AddParam("@device", session.DeviceId);
        string? json;
        await using (var reader = await query.ExecuteReaderAsync(ct))
        {
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                await reader.ReadAsync(ct), "manual_e2e_transfer_unavailable");
            json = reader.IsDBNull(0) ? null : reader.GetString(0);
        }
        // With no snapshot, items are handled one by one, and stored transfers are checked against
        // their own retained proofs.
        if (json is null)
        {
            foreach (var item in items)
            {
                var transferId = await HistoricalBatchItemAsync(
                    db, tx, session, batchId!, item.E2e!, ct);
                if (transferId is null)
                    await ValidateAdmissionAsync(db, tx, session, item.E2e!, Relay(request), ct);
                else
                    await ValidateRetainedAdmissionAsync(
                        db, tx, request, session, transferId, item.E2e!, null, ct);
            }
            return;
        }
        // The snapshot's shape is re-checked on every read, not only when it is written.
        var records = DecodeBatchAuthority(json);
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            records.Length == items.Count, "manual_e2e_batch_admission_mismatch");
        // Records pair with items by position, so item i is checked against record i.
        for (var i = 0; i < records.Length; i++)
            await ValidateRetainedAdmissionAsync(
                db, tx, request, session, "", items[i].E2e!, records[i], ct);
    }

    /// <summary>
    /// Runs the same sender and recipient checks as ValidateAdmissionAsync, but device authority
    /// comes from retained proofs instead of the currently stored certificates. receiving is false,
    /// so the receiver's present certificate and lifetime are not consulted.
    /// </summary>
    private static async Task ValidateRetainedAdmissionAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        HttpRequest request, AuthAccessValidation session,
        string transferId, VellaTor.Core.Transfers.ManualTransferAdmission admission,
        RetainedBatchAuthority? snapshot, CancellationToken ct)
    {
        var context = admission.Context;
        context.Validate();
        var relay = Relay(request);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            context.Relay == relay && context.CreatedAt <= now + 300 && context.ExpiresAt > now,
            "manual_e2e_expired_or_wrong_relay");
        var sender = await LoadRootAsync(db, tx, relay, session.UserId, ct, OwnRootMissingCode);
        admission.Verify(sender.Root.PublicKeySet(relay));
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            context.SenderAccount == sender.Root.ParticipantId &&
            context.SenderEpoch == sender.Root.Epoch &&
            context.SenderDeviceBinding == VellaTor.Core.Transfers.ManualTransferE2eProtocol.DeviceBinding(
                relay, context.SenderAccount, session.DeviceId, context.OperationId),
            "manual_e2e_sender_binding_invalid");
        var recipientOwner = await OwnerForParticipantAsync(db, tx, context.ReceiverAccount, ct);
        var recipient = await LoadRootAsync(db, tx, relay, recipientOwner, ct,
            RootMissingCode(recipientOwner, session.UserId));
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            context.ReceiverKeyId == recipient.Root.KeySetId && context.ReceiverKeyHash == recipient.Root.KeySetHash && context.ReceiverEpoch == recipient.Root.Epoch,
            "manual_e2e_recipient_key_changed");
        // Contact sends need an active mutual relationship; device sends must stay within the
        // caller's own account.
        if (context.ReceiverDevice.Length == 0)
            await RequireMutualContactAsync(db, tx, session.UserId, recipientOwner, ct);
        else
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                recipientOwner == session.UserId, "manual_e2e_wrong_account");
        // The session device is the sender here, and the receiver device comes from the admission.
        var certificate = await RetainedAuthorityAsync(db, tx, request, transferId, admission,
            sender, session.DeviceId, recipient, context.ReceiverDevice, ct, snapshot, receiving: false);
        // For device sends the retained receiver certificate must match the context; for contact
        // sends the context must hash the recipient root's receive key.
        if (context.ReceiverDevice.Length != 0)
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                certificate is not null && context.ReceiverKeyRevision == certificate.KeyRevision &&
                context.ReceiverPublicHash == VellaTor.Core.Transfers.ManualTransferE2eProtocol.Hex(
                    SHA256.HashData(VellaTor.Core.Transfers.ManualTransferE2eProtocol.B64(
                    certificate.PublicKey, 65))), "manual_e2e_recipient_key_changed");
        else
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                context.ReceiverPublicHash == VellaTor.Core.Transfers.ManualTransferE2eProtocol.Hex(
                    SHA256.HashData(VellaTor.Core.Transfers.ManualTransferE2eProtocol.B64(
                    recipient.Root.ReceivePublicKey, 65))), "manual_e2e_recipient_key_changed");
    }

    /// <summary>
    /// Stores the proofs a transfer was admitted under in its E2E row. A batch item with a snapshot
    /// takes its record at its index. Otherwise the currently stored sender certificate is kept,
    /// along with either the receiver device certificate or the recipient's account capability for
    /// the implied profile.
    /// </summary>
    private static async Task SaveRetainedAuthorityAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        string transferId, VellaTor.Core.Transfers.ManualTransferKeyEnvelope envelope,
        CancellationToken ct)
    {
        await using var query = db.CreateCommand();
        query.Transaction = tx;
        query.CommandText = "SELECT user_id,sender_device_id,recipient_user_id FROM manual_transfers WHERE id=@id;";
        query.AddParam("@id", transferId);
        string senderOwner, senderDevice, recipientOwner;
        await using (var reader = await query.ExecuteReaderAsync(ct))
        {
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                await reader.ReadAsync(ct), "manual_e2e_transfer_unavailable");
            senderOwner = reader.GetString(0); senderDevice = reader.GetString(1);
            // A null recipient marks an own-account transfer, so the recipient owner is the
            // sender.
            recipientOwner = reader.IsDBNull(2) ? senderOwner : reader.GetString(2);
        }
        var context = envelope.Admission.Context;
        if (context.ClientBatchId.Length != 0)
        {
            await using var batch = db.CreateCommand();
            batch.Transaction = tx;
            batch.CommandText = """
SELECT b.retained_authority_json FROM manual_transfer_batches b JOIN manual_transfers m ON m.batch_id=b.id
WHERE m.id=@id AND b.user_id=@owner AND b.sender_device_id=@sender AND b.client_batch_id=@client;
""";
            batch.AddParam("@id", transferId);
            batch.AddParam("@owner", senderOwner);
            batch.AddParam("@sender", senderDevice);
            batch.AddParam("@client", context.ClientBatchId);
            string? batchSnapshot;
            await using (var reader = await batch.ExecuteReaderAsync(ct))
            {
                // The batch row must exist and belong to this sender and device, even when its
                // snapshot is null.
                VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                    await reader.ReadAsync(ct), "manual_e2e_retained_authority_unavailable");
                batchSnapshot = reader.IsDBNull(0) ? null : reader.GetString(0);
            }
            // A batch without a snapshot falls through to loading current certificates, like a
            // single transfer.
            if (batchSnapshot is not null)
            {
                var records = DecodeBatchAuthority(batchSnapshot);
                VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                    context.BatchIndex >= 0 && context.BatchIndex < records.Length &&
                    records[context.BatchIndex].Digest == envelope.Admission.Digest(),
                    "manual_e2e_batch_admission_mismatch");
                var proof = records[context.BatchIndex];
                await using var retain = db.CreateCommand();
                retain.Transaction = tx;
                // Both the digest SET and the WHERE use the record's digest, which the check above
                // made equal to this envelope's, so the row from SaveAsync matches exactly once.
                retain.CommandText = """
UPDATE manual_transfer_e2e SET retained_sender_certificate=@sender,retained_receiver_certificate=@receiver,
    retained_account_capability=@account,retained_admission_digest=@digest
WHERE transfer_id=@id AND envelope_digest=@digest;
""";
                retain.AddParam("@sender", proof.Sender);
                retain.AddParam("@receiver", (object?)proof.Receiver ?? DBNull.Value);
                retain.AddParam("@account", (object?)proof.Account ?? DBNull.Value);
                retain.AddParam("@digest", proof.Digest);
                retain.AddParam("@id", transferId);
                VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                    await retain.ExecuteNonQueryAsync(ct) == 1,
                    "manual_e2e_batch_incomplete");
                return;
            }
        }
        // Same window rule as elsewhere: longer than 86,400 seconds selects the extended profile.
        var profile = context.ExpiresAt - context.CreatedAt > 86400
            ? "manual-v1-lifetime-30d7d-v1"
            : "manual-v1-lifetime-7d1d";
        var senderRoot = await LoadRootAsync(db, tx, context.Relay, senderOwner, ct, OwnRootMissingCode);
        var recipientRoot = await LoadRootAsync(db, tx, context.Relay, recipientOwner, ct,
            RootMissingCode(recipientOwner, senderOwner));
        // The sender asks for the extended profile only for long windows, and may use an original
        // main certificate only for own-device sends.
        var sender = await CurrentCertificateAsync(db, tx, context.Relay, senderRoot,
            senderDevice, ct, null,
            profile == "manual-v1-lifetime-30d7d-v1" ? profile : null,
            context.ReceiverDevice.Length != 0);
        VellaTor.Core.Transfers.ManualTransferDeviceCertificate? receiver = null;
        VellaTor.Core.Transfers.ManualTransferAccountCapability? account = null;
        // Exactly one of receiver and account is filled; the other is stored as NULL.
        if (context.ReceiverDevice.Length != 0)
            receiver = (await CurrentCertificateAsync(db, tx, context.Relay, recipientRoot,
                context.ReceiverDevice, ct, null, profile, true)).Device;
        else
            account = await CurrentAccountCapabilityAsync(db, tx, context.Relay, recipientRoot,
                ct, profile);
        await using var store = db.CreateCommand();
        store.Transaction = tx;
        store.CommandText = """
UPDATE manual_transfer_e2e SET retained_sender_certificate=@sender,retained_receiver_certificate=@receiver,
    retained_account_capability=@account,retained_admission_digest=@digest
WHERE transfer_id=@id AND envelope_digest=@digest;
""";
        store.AddParam("@sender", JsonSerializer.Serialize(sender.Device,
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Json));
        store.AddParam("@receiver", (object?)(receiver is null ? null : JsonSerializer.Serialize(receiver,
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Json)) ?? DBNull.Value);
        store.AddParam("@account", (object?)(account is null ? null : JsonSerializer.Serialize(account,
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Json)) ?? DBNull.Value);
        store.AddParam("@digest", envelope.Admission.Digest());
        store.AddParam("@id", transferId);
        // Exactly one row must update, tied to the envelope digest SaveAsync stored.
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            await store.ExecuteNonQueryAsync(ct) == 1, "manual_e2e_stale_or_invalid_binding");
    }

    /// <summary>
    /// Loads retained proofs from the snapshot, or from the E2E row, whose retained digest must
    /// equal this admission's. The sender's retained certificate must match the sender device's
    /// current key and authority. Device transfers return the verified receiver certificate.
    /// Contact transfers verify the account capability and, when receiving, return the session
    /// device's current certificate.
    /// </summary>
    private static async Task<VellaTor.Core.Transfers.ManualTransferDeviceCertificate?>
        RetainedAuthorityAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        HttpRequest request, string transferId,
        VellaTor.Core.Transfers.ManualTransferAdmission admission, OwnedRoot sender,
        string senderDevice, OwnedRoot recipient, string recipientDevice,
        CancellationToken ct, RetainedBatchAuthority? snapshot = null, bool receiving = true)
    {
        var context = admission.Context;
        string senderJson, receiverJson, accountJson;
        // A snapshot must carry this admission's digest and a sender certificate.
        if (snapshot is not null)
        {
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                snapshot.Digest == admission.Digest() && !string.IsNullOrEmpty(snapshot.Sender),
                "manual_e2e_stale_or_invalid_binding");
            senderJson = snapshot.Sender;
            // Receiver or Account may still be null here; the checks below refuse a missing value
            // on the path taken.
            receiverJson = snapshot.Receiver!;
            accountJson = snapshot.Account!;
        }
        else
        {
            await using var query = db.CreateCommand();
            query.Transaction = tx;
            query.CommandText = """
SELECT retained_sender_certificate,retained_receiver_certificate,retained_account_capability FROM manual_transfer_e2e
WHERE transfer_id=@id AND retained_admission_digest=@digest AND envelope_digest=@digest;
""";
            query.AddParam("@id", transferId);
            query.AddParam("@digest", admission.Digest());
            await using var reader = await query.ExecuteReaderAsync(ct);
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                await reader.ReadAsync(ct) && !reader.IsDBNull(0),
                "manual_e2e_retained_authority_unavailable");
            senderJson = reader.GetString(0);
            // Retired or absent columns become null, and are refused below only on the path that
            // needs them.
            receiverJson = reader.IsDBNull(1) ? null! : reader.GetString(1);
            accountJson = reader.IsDBNull(2) ? null! : reader.GetString(2);
        }
        // The sender device must still exist with an approved key and authority over the sender's
        // root at read time.
        var senderKey = await LoadDeviceAsync(db, tx, sender.Owner, senderDevice, ct);
        await RequireRootAuthorityAsync(db, tx, context.Relay, sender, senderDevice, senderKey, ct);
        VerifyRetainedCertificate(senderJson, sender, senderDevice, senderKey, context);
        // A device-addressed transfer needs a retained receiver certificate bound to that device's
        // current key.
        if (context.ReceiverDevice.Length != 0)
        {
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                receiverJson is not null, "manual_e2e_retained_authority_unavailable");
            var key = await LoadDeviceAsync(db, tx, recipient.Owner, recipientDevice, ct);
            await RequireRootAuthorityAsync(db, tx, context.Relay, recipient, recipientDevice, key, ct);
            var certificate = VerifyRetainedCertificate(receiverJson, recipient, recipientDevice, key, context);
            // When receiving, the device must also hold a current certificate and meet the
            // lifetime rules for the admission.
            if (receiving)
            {
                _ = await CurrentCertificateAsync(db, tx, context.Relay, recipient,
                    recipientDevice, ct, true);
                await RequireReceivingLifetimeAsync(db, tx, request, context, recipient,
                    recipientDevice, ct);
            }
            return certificate;
        }
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            accountJson is not null, "manual_e2e_retained_authority_unavailable");
        var account = VellaTor.Core.Transfers.ManualTransferE2eProtocol.Decode<
            VellaTor.Core.Transfers.ManualTransferAccountCapability>(
            Encoding.UTF8.GetBytes(accountJson), RetainedBatchItemMaxBytes);
        // Verified at the time from RetainedProofTime, which is the later of the context's
        // creation time and the capability's issue time.
        account.Verify(recipient.Root.PublicKeySet(context.Relay),
            RetainedProofTime(context, account.IssuedAt));
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            account.Epoch == recipient.Root.Epoch, "manual_e2e_recipient_key_changed");
        // A sender-side validation of a contact send ends here with no certificate.
        if (!receiving) return null;
        await RequireReceivingLifetimeAsync(db, tx, request, context, recipient,
            recipientDevice, ct);
        var current = await CurrentCertificateAsync(db, tx, context.Relay, recipient,
            recipientDevice, ct, true);
        return current.Device;
    }

    /// <summary>
    /// Applies only to admissions whose window exceeds one day.
    /// </summary>
    private static async Task RequireReceivingLifetimeAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        HttpRequest request, VellaTor.Core.Transfers.ManualTransferContext context,
        OwnedRoot recipient, string recipientDevice, CancellationToken ct)
    {
        // Windows of at most 86,400 seconds need no lifetime check.
        if (context.ExpiresAt - context.CreatedAt <= 86400) return;
        var selected = request.Headers["X-VellaTor-Manual-Lifetime"];
        // The request's lifetime header naming the extended profile satisfies the check at once.
        if (selected.Count == 1 && selected[0] == "manual-v1-lifetime-30d7d-v1") return;
        // Otherwise the header must be absent, and the transfer must be own-account and addressed
        // to this same device.
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(selected.Count == 0 &&
            context.ReceiverDevice.Length != 0 && context.SenderAccount == context.ReceiverAccount &&
            context.ReceiverAccount == recipient.Root.ParticipantId &&
            context.ReceiverDevice == recipientDevice,
            "manual_e2e_recipient_upgrade_required");
        var certificate = await CurrentCertificateAsync(db, tx, context.Relay, recipient,
            recipientDevice, ct, true);
        // That device's current certificate must carry the original main lifetime.
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            VellaTor.Core.Transfers.ManualTransferLifetimeSupport.HasOriginalMainLifetime(certificate),
            "manual_e2e_recipient_upgrade_required");
        await using var query = db.CreateCommand();
        query.Transaction = tx;
        query.CommandText = """
SELECT COUNT(*) FROM manual_transfer_e2e_capabilities WHERE relay_domain=@relay AND owner_user_id=@owner AND device_id=@device AND lifetime_registration_json IS NULL;
""";
        query.AddParam("@relay", context.Relay);
        query.AddParam("@owner", recipient.Owner);
        query.AddParam("@device", recipientDevice);
        // The count must be exactly 1, so a missing capability row, or one with an extended
        // registration, refuses.
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            Convert.ToInt64(await query.ExecuteScalarAsync(ct)) == 1L,
            "manual_e2e_recipient_upgrade_required");
    }

    /// <summary>
    /// Proofs issued more than 300 seconds in the future refuse. Otherwise verification happens at
    /// the later of CreatedAt and the issue time; for example, CreatedAt 1,000 and IssuedAt 1,200
    /// verify at 1,200.
    /// </summary>
    private static long RetainedProofTime(
        VellaTor.Core.Transfers.ManualTransferContext context, long issuedAt)
    {
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            issuedAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 300,
            "manual_e2e_retained_authority_unavailable");
        return Math.Max(context.CreatedAt, issuedAt);
    }

    /// <summary>
    /// Decodes a retained device certificate and requires it to match the device's current key,
    /// revision and root epoch.
    /// </summary>
    private static VellaTor.Core.Transfers.ManualTransferDeviceCertificate VerifyRetainedCertificate(
        string json, OwnedRoot root, string device, DeviceKey key,
        VellaTor.Core.Transfers.ManualTransferContext context)
    {
        var certificate = VellaTor.Core.Transfers.ManualTransferE2eProtocol.Decode<
            VellaTor.Core.Transfers.ManualTransferDeviceCertificate>(
            Encoding.UTF8.GetBytes(json), RetainedBatchItemMaxBytes);
        // Verified against the root's key set for the context's relay at the retained proof time.
        certificate.Verify(root.Root.PublicKeySet(context.Relay),
            RetainedProofTime(context, certificate.IssuedAt));
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(certificate.DeviceId == device &&
            certificate.PublicKey == Convert.ToBase64String(key.Raw) &&
            certificate.KeyRevision == key.Revision && certificate.Epoch == root.Root.Epoch,
            "manual_e2e_device_key_changed");
        return certificate;
    }

    /// <summary>
    /// Walks a JSON tree recursively and refuses any object that repeats a property name. Scalars
    /// pass.
    /// </summary>
    private static void RejectDuplicateFields(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
            {
                // Names are compared ignoring case, so "Device" and "device" in one object count
                // as duplicates.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var property in value.EnumerateObject())
                {
                    VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                        names.Add(property.Name), "manual_e2e_lifetime_profile_invalid");
                    RejectDuplicateFields(property.Value);
                }
                break;
            }
            case JsonValueKind.Array:
                foreach (var item in value.EnumerateArray())
                    RejectDuplicateFields(item);
                break;
        }
    }

    /// <summary>
    /// No lifetimeProfile value means false, and exactly one value equal to the extended profile
    /// means true. Anything else, including a repeated value, refuses.
    /// </summary>
    private static bool RequestedLifetime(HttpRequest request)
    {
        var selected = request.Query["lifetimeProfile"];
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            selected.Count == 0 || selected.Count == 1 &&
            selected[0] == "manual-v1-lifetime-30d7d-v1",
            "manual_e2e_lifetime_profile_invalid");
        return selected.Count == 1;
    }

    /// <summary>
    /// Returns the device's verified extended registration, or null when there is no capability
    /// row, no extended JSON, or the JSON fails verification. Device key and root authority are
    /// required first, and their refusals propagate.
    /// </summary>
    private static async Task<VellaTor.Core.Transfers.ManualTransferExtendedRegistration?>
        TryLifetimeAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        string relay, OwnedRoot root, string device, CancellationToken ct)
    {
        var key = await LoadDeviceAsync(db, tx, root.Owner, device, ct);
        await RequireRootAuthorityAsync(db, tx, relay, root, device, key, ct);
        await using var query = db.CreateCommand();
        query.Transaction = tx;
        query.CommandText = """
SELECT device_certificate,account_capability,lifetime_registration_json FROM manual_transfer_e2e_capabilities
WHERE relay_domain=@relay AND owner_user_id=@owner AND device_id=@device;
""";
        query.AddParam("@relay", relay);
        query.AddParam("@owner", root.Owner);
        query.AddParam("@device", device);
        string legacyDevice; string legacyAccount; string json;
        await using (var reader = await query.ExecuteReaderAsync(ct))
        {
            // No row, or a row without extended JSON, returns null instead of refusing.
            if (!await reader.ReadAsync(ct) || reader.IsDBNull(2)) return null;
            legacyDevice = reader.GetString(0); legacyAccount = reader.GetString(1); json = reader.GetString(2);
        }
        return VerifyLifetimeRegistration(relay, root, device, key, legacyDevice, legacyAccount, json);
    }

    /// <summary>
    /// Decodes the stored extended registration and the plain certificate and capability it
    /// extends, verifies the extension against them, and returns the registration with the plain
    /// parts in Device and Account. Any protocol refusal becomes null.
    /// </summary>
    private static
        VellaTor.Core.Transfers.ManualTransferExtendedRegistration? VerifyLifetimeRegistration(
        string relay, OwnedRoot root, string device, DeviceKey key,
        string legacyDevice, string legacyAccount, string json)
    {
        try
        {
            var registration = VellaTor.Core.Transfers.ManualTransferE2eProtocol.Decode<
                VellaTor.Core.Transfers.ManualTransferExtendedRegistration>(
                Encoding.UTF8.GetBytes(json), CapabilityMetadataMaxBytes);
            var original = new VellaTor.Core.Transfers.ManualTransferE2eRegistration(
                VellaTor.Core.Transfers.ManualTransferE2eProtocol.Decode<
                    VellaTor.Core.Transfers.ManualTransferDeviceCertificate>(
                    Encoding.UTF8.GetBytes(legacyDevice), RetainedBatchItemMaxBytes),
                VellaTor.Core.Transfers.ManualTransferE2eProtocol.Decode<
                    VellaTor.Core.Transfers.ManualTransferAccountCapability>(
                    Encoding.UTF8.GetBytes(legacyAccount), RetainedBatchItemMaxBytes));
            // All three extended parts are required; a missing one is turned into null by the
            // catch below.
            if (registration.LifetimeSupport is null || registration.Extended is null ||
                registration.AccountLifetimeSupport is null)
                throw new VellaTor.Core.Transfers.ManualTransferE2eException(
                    "manual_e2e_lifetime_profile_invalid");
            registration.LifetimeSupport.VerifyExtendedSelection(root.Root, relay, root.Owner,
                device, key.Raw, key.Revision, original, registration.Extended,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            registration.AccountLifetimeSupport.Verify(root.Root, relay, original.Account,
                registration.Extended.Account, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // Device and Account are replaced with the plain parts, and Extended keeps the
            // extended certificate and capability.
            return registration with { Device = original.Device, Account = original.Account };
        }
        catch (VellaTor.Core.Transfers.ManualTransferE2eException) { return null; }
    }

    /// <summary>
    /// Returns the recipient's extended registration with the latest extended account expiry, but
    /// only when every device with a valid key and authority over the root has a verified extended
    /// registration. Zero such devices also returns null.
    /// </summary>
    private static async Task<VellaTor.Core.Transfers.ManualTransferExtendedRegistration?>
        AccountLifetimeAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        string relay, OwnedRoot root, CancellationToken ct)
    {
        var devices = new List<AccountDeviceRegistration>();
        await using (var query = db.CreateCommand())
        {
            query.Transaction = tx;
            // One row per unrevoked device, with its capability row and a grant flag computed in
            // SQL. LIMIT 1001 lets the code detect more than 1,000 devices.
            query.CommandText = """
SELECT d.id,d.e2e_public_key,d.e2e_public_key_revision,c.device_public_hash,
       CASE WHEN EXISTS (SELECT 1 FROM contact_clipboard_device_grants g
           WHERE g.relay_domain=@relay AND g.owner_user_id=@owner AND g.target_device_id=d.id
             AND g.target_device_public_hash=c.device_public_hash AND g.key_set_hash=@hash
             AND g.grant_epoch=@epoch AND g.retired_at_utc IS NULL) THEN 1 ELSE 0 END,
       c.device_certificate,c.account_capability,c.lifetime_registration_json
FROM devices d LEFT JOIN manual_transfer_e2e_capabilities c
    ON c.relay_domain=@relay AND c.owner_user_id=@owner AND c.device_id=d.id
WHERE d.user_id=@owner AND d.revoked_at_utc IS NULL ORDER BY d.id LIMIT 1001;
""";
            query.AddParam("@relay", relay);
            query.AddParam("@owner", root.Owner);
            query.AddParam("@hash", Convert.ToBase64String(
                VellaTor.Core.Transfers.ManualTransferE2eProtocol.HashBytes(root.Root.KeySetHash)));
            query.AddParam("@epoch", root.Root.Epoch);
            await using var reader = await query.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                devices.Add(new AccountDeviceRegistration(reader.GetString(0),
                    reader.IsDBNull(1) ? null : reader.GetString(1), reader.GetI64(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3), reader.GetInt32(4) != 0,
                    reader.IsDBNull(5) ? null : reader.GetString(5),
                    reader.IsDBNull(6) ? null : reader.GetString(6),
                    reader.IsDBNull(7) ? null : reader.GetString(7)));
        }
        // More than 1,000 unrevoked devices returns null instead of checking each one.
        if (devices.Count > 1000) return null;
        VellaTor.Core.Transfers.ManualTransferExtendedRegistration? selected = null;
        foreach (var device in devices)
        {
            DeviceKey key;
            try
            {
                key = ParseDeviceKey(device.PublicKey!, device.Revision);
                // Authority by publishing, or by a grant matching the capability row's key hash,
                // skips the per-device query. Otherwise RequireRootAuthorityAsync decides, and a
                // refusal skips the device.
                if (!(root.Publisher == device.Device && root.PublisherHash == key.SpkiHash) &&
                    !(device.CapabilityPublicHash == key.SpkiHash && device.HasGrant))
                    await RequireRootAuthorityAsync(db, tx, relay, root, device.Device, key, ct);
            }
            catch (VellaTor.Core.Transfers.ManualTransferE2eException) { continue; }
            // A missing plain certificate or capability is passed as an empty string, so such a
            // device cannot verify.
            var lifetime = device.LifetimeJson is null ? null
                : VerifyLifetimeRegistration(relay, root, device.Device, key,
                    device.LegacyDevice ?? "", device.LegacyAccount ?? "", device.LifetimeJson);
            // One authorized device without a verified extended registration makes the whole
            // account unusable for the extended profile.
            if (lifetime is null) return null;
            // For example, extended account expiries of 5,000 and 7,000 select the 7,000 one; on a
            // tie, the first in device id order stays.
            if (selected is null || lifetime.Extended!.Account.ExpiresAt > selected.Extended!.Account.ExpiresAt)
                selected = lifetime;
        }
        return selected;
    }

    /// <summary>
    /// Wraps LoadCertificateAsync. When accountScope is given, a device-approval refusal is
    /// rethrown with that scope; other codes, or a null scope, propagate unchanged.
    /// </summary>
    private static async Task<VellaTor.Core.Transfers.ManualTransferE2eRegistration>
        CurrentCertificateAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        string relay, OwnedRoot root, string device, CancellationToken ct,
        bool? accountScope = null, string? lifetimeProfile = null,
        bool allowOriginalMainOwn = false)
    {
        try
        {
            return await LoadCertificateAsync(db, tx, relay, root, device, ct,
                lifetimeProfile, allowOriginalMainOwn);
        }
        catch (VellaTor.Core.Transfers.ManualTransferE2eException e) when (
            accountScope is not null && e.Code == "manual_e2e_device_approval_required")
        {
            // Keeps the original code and reason code and nests the original exception.
            throw new VellaTor.Core.Transfers.ManualTransferE2eException(
                e.Code, e.ReasonCode, false, e, accountScope);
        }
    }

    /// <summary>
    /// Loads a device's current certificate pair for the requested profile.
    /// </summary>
    private static async Task<VellaTor.Core.Transfers.ManualTransferE2eRegistration>
        LoadCertificateAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        string relay, OwnedRoot root, string device, CancellationToken ct,
        string? lifetimeProfile = null, bool allowOriginalMainOwn = false)
    {
        var key = await LoadDeviceAsync(db, tx, root.Owner, device, ct);
        await RequireRootAuthorityAsync(db, tx, relay, root, device, key, ct);
        // Device key and authority come first. Unless the 7d1d profile is asked for, a verified
        // extended registration is returned at once, as its Extended part.
        if (lifetimeProfile != "manual-v1-lifetime-7d1d")
        {
            var lifetime = await TryLifetimeAsync(db, tx, relay, root, device, ct);
            if (lifetime is not null) return lifetime.Extended!;
            // Asking for the extended profile without an extended registration refuses unless
            // allowOriginalMainOwn is set.
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                lifetimeProfile != "manual-v1-lifetime-30d7d-v1" ||
                allowOriginalMainOwn, "manual_e2e_recipient_upgrade_required");
        }
        await using var query = db.CreateCommand();
        query.Transaction = tx;
        query.CommandText = """
SELECT device_certificate,account_capability FROM manual_transfer_e2e_capabilities
WHERE relay_domain=@relay AND owner_user_id=@owner AND device_id=@device AND key_set_hash=@hash
  AND grant_epoch=@epoch AND device_public_hash=@public AND device_key_revision=@revision AND expires_at>@now;
""";
        query.AddParam("@relay", relay);
        query.AddParam("@owner", root.Owner);
        query.AddParam("@device", device);
        query.AddParam("@hash", root.Root.KeySetHash);
        query.AddParam("@epoch", root.Root.Epoch);
        query.AddParam("@public", key.SpkiHash);
        query.AddParam("@revision", key.Revision);
        query.AddParam("@now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        await using var reader = await query.ExecuteReaderAsync(ct);
        // The stored row must match the current key set hash, epoch, SPKI hash and key revision,
        // and be unexpired.
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            await reader.ReadAsync(ct), "manual_e2e_recipient_upgrade_required");
        var result = new VellaTor.Core.Transfers.ManualTransferE2eRegistration(
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Decode<
                VellaTor.Core.Transfers.ManualTransferDeviceCertificate>(
                Encoding.UTF8.GetBytes(reader.GetString(0)), RetainedBatchItemMaxBytes),
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Decode<
                VellaTor.Core.Transfers.ManualTransferAccountCapability>(
                Encoding.UTF8.GetBytes(reader.GetString(1)), RetainedBatchItemMaxBytes));
        // With the extended profile, the plain certificate is accepted only for own-device sends
        // whose certificate has the original main lifetime.
        if (lifetimeProfile == "manual-v1-lifetime-30d7d-v1")
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                allowOriginalMainOwn && VellaTor.Core.Transfers.ManualTransferLifetimeSupport.HasOriginalMainLifetime(result),
                "manual_e2e_recipient_upgrade_required");
        // The 7d1d profile requires both halves to span at most 604,800 seconds.
        if (lifetimeProfile == "manual-v1-lifetime-7d1d")
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                result.Device.ExpiresAt - result.Device.IssuedAt <= 604800 &&
                result.Account.ExpiresAt - result.Account.IssuedAt <= 604800,
                "manual_e2e_recipient_upgrade_required");
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        result.Device.Verify(root.Root.PublicKeySet(relay), now);
        result.Account.Verify(root.Root.PublicKeySet(relay), now);
        // Binds the loaded certificate to this device's current key, revision and root epoch.
        VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
            result.Device.DeviceId == device && result.Device.Epoch == root.Root.Epoch &&
            result.Account.Epoch == root.Root.Epoch && result.Device.KeyRevision == key.Revision &&
            result.Device.PublicKey == Convert.ToBase64String(key.Raw),
            "manual_e2e_device_key_changed");
        return result;
    }

    /// <summary>
    /// Returns an account capability of the recipient's root that is usable for the given profile.
    /// </summary>
    private static async Task<VellaTor.Core.Transfers.ManualTransferAccountCapability>
        CurrentAccountCapabilityAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        string relay, OwnedRoot root, CancellationToken ct,
        string? lifetimeProfile = null)
    {
        // The extended profile needs AccountLifetimeAsync's all-devices check and uses its
        // extended account capability.
        if (lifetimeProfile == "manual-v1-lifetime-30d7d-v1")
        {
            var dual = await AccountLifetimeAsync(db, tx, relay, root, ct);
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(dual is not null,
                "manual_e2e_recipient_upgrade_required");
            return dual!.Extended!.Account;
        }
        var devices = new List<string>();
        await using (var query = db.CreateCommand())
        {
            query.Transaction = tx;
            // Up to 100 capability rows for the root, latest expiry first.
            query.CommandText = """
SELECT device_id FROM manual_transfer_e2e_capabilities WHERE relay_domain=@relay AND owner_user_id=@owner
  AND key_set_hash=@hash AND grant_epoch=@epoch AND expires_at>@now ORDER BY expires_at DESC LIMIT 100;
""";
            query.AddParam("@relay", relay);
            query.AddParam("@owner", root.Owner);
            query.AddParam("@hash", root.Root.KeySetHash);
            query.AddParam("@epoch", root.Root.Epoch);
            query.AddParam("@now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            await using var reader = await query.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) devices.Add(reader.GetString(0));
        }
        // The first device whose certificate passes every check supplies the capability; failures
        // are skipped.
        foreach (var device in devices)
        {
            try { return (await CurrentCertificateAsync(db, tx, relay, root, device, ct,
                false, lifetimeProfile)).Account; }
            catch (VellaTor.Core.Transfers.ManualTransferE2eException) { }
        }
        // When none works, the reason code is RecipientSetupPending only if a pending join was
        // found; otherwise the reason code stays null.
        var code = await RecipientNotReadyCodeAsync(db, tx, relay, root, ct);
        throw new VellaTor.Core.Transfers.ManualTransferE2eException(
            "manual_e2e_recipient_upgrade_required", code == RecipientSetupPending
                ? code : null);
    }

    /// <summary>
    /// Finds a recipient device with a pending, undecided join request whose joining key equals the
    /// device's current key, seen or requested within the last 30 days, that still lacks authority
    /// over the root. The first such device yields RecipientSetupPending.
    /// </summary>
    private static async Task<string> RecipientNotReadyCodeAsync(
        System.Data.Common.DbConnection db, System.Data.Common.DbTransaction? tx,
        string relay, OwnedRoot root, CancellationToken ct)
    {
        var candidates = new List<(string Device, string Active, string Pending,
            string LastSeen, string Created)>();
        await using (var query = db.CreateCommand())
        {
            query.Transaction = tx;
            // Only unrevoked, non-agent devices with clipboard E2E support and a positive key
            // revision are candidates, and at most 100 rows are read.
            query.CommandText = """
SELECT d.id, d.e2e_public_key, j.joining_e2e_public_key, d.last_seen_utc,
       j.created_at_utc
FROM devices d
JOIN device_join_requests j ON j.account_user_id=d.user_id AND j.joining_device_id=d.id
WHERE d.user_id=@owner AND d.revoked_at_utc IS NULL AND d.e2e_public_key IS NOT NULL
  AND d.e2e_public_key_revision>0 AND d.is_server_agent=0 AND d.clipboard_e2e_supported=1
  AND j.status='pending' AND j.decided_at_utc IS NULL AND j.joining_e2e_public_key IS NOT NULL
ORDER BY d.id, j.created_at_utc DESC LIMIT 100;
""";
            query.AddParam("@owner", root.Owner);
            await using var reader = await query.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                candidates.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2),
                    reader.GetString(3), reader.GetString(4)));
        }
        // For example, with the 30-day window, a device last seen 40 days ago whose join request
        // is 10 days old still qualifies.
        var horizon = DateTimeOffset.UtcNow - SetupPendingAbandonedAfter;
        foreach (var candidate in candidates)
        {
            // Keys are compared after trimming surrounding whitespace, so a join for a different
            // key is skipped.
            if (!string.Equals(candidate.Active.Trim(), candidate.Pending.Trim(),
                StringComparison.Ordinal)) continue;
            // A candidate must be recent by at least one of its two timestamps.
            if (!IsAfter(candidate.LastSeen, horizon) && !IsAfter(candidate.Created, horizon))
                continue;
            try
            {
                // Success means the device already has authority, so it is not pending and the
                // loop continues.
                var key = await LoadDeviceAsync(db, tx, root.Owner, candidate.Device, ct);
                await RequireRootAuthorityAsync(db, tx, relay, root, candidate.Device, key, ct);
            }
            catch (VellaTor.Core.Transfers.ManualTransferE2eException e) when (
                e.Code == "manual_e2e_device_approval_required") { return RecipientSetupPending; }
            catch (Exception ex) when (IsInvalid(ex))
            {
                // Not an active attested grant either: a stale joining row that
                // can no longer be resolved to an approvable device.
            }
        }
        // No candidate qualified, so the generic upgrade code is returned.
        return "manual_e2e_recipient_upgrade_required";
    }

    /// <summary>
    /// Unparseable timestamps count as not after the horizon, so such a candidate needs its other
    /// timestamp to be recent.
    /// </summary>
    private static bool IsAfter(string utc, DateTimeOffset horizon) =>
        DateTimeOffset.TryParse(utc, null, System.Globalization.DateTimeStyles.RoundtripKind, out
            var value) && value >= horizon;

    /// <summary>
    /// Reads a stream into memory in 4,096-byte chunks, refusing as soon as the total would exceed
    /// the limit.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(
        Stream stream, int limit, CancellationToken ct)
    {
        using var result = new MemoryStream();
        var buffer = new byte[4096];
        while (true)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(), ct);
            if (read == 0) return result.ToArray();
            // For example, with limit 16,384 and 14,000 bytes already held, a 4,096-byte read
            // fails because 14,000 > 12,288. Exactly limit bytes are accepted.
            VellaTor.Core.Transfers.ManualTransferE2eProtocol.Require(
                result.Length <= limit - read, "manual_e2e_metadata_too_large");
            result.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// Exception types treated as malformed input by the middleware's header decode and by
    /// RecipientNotReadyCodeAsync.
    /// </summary>
    private static bool IsInvalid(Exception ex) => ex
        is System.Security.Cryptography.CryptographicException or FormatException
        or JsonException or ArgumentException or NullReferenceException or OverflowException
        or InvalidDataException;

    /// <summary>
    /// reasonCode defaults to the code, and accountScope appears in the JSON only when a value is
    /// given.
    /// </summary>
    private static IResult Failure(
        string code, int status, string? reasonCode = null, bool? accountScope = null) =>
        accountScope is null
            ? Results.Json(new { error = code, reasonCode = reasonCode ?? code }, statusCode: status)
            : Results.Json(new
            {
                error = code, reasonCode = reasonCode ?? code,
                accountScope = accountScope.Value
            }, statusCode: status);
}
