/*
 * Maps the relay's share-link HTTP routes: single-request and chunked encrypted uploads, listing,
 * lookup of a finalization by operation id, revocation, event history and an owner-copy store,
 * plus a sweep that purges expired or revoked links. A chunked upload runs begin, then one PUT per
 * chunk, then complete. Begin writes a JSON metadata blob into staged storage and, when a durable
 * reservation store is configured, holds the upload's bytes against user and global limits under
 * one reservation scope. Chunk writes reread that metadata to check ownership and sizes, and take
 * an exclusive writer lease from the same store. Cleanup, reopen checks and reservation requests
 * are local functions that share the dependencies captured by the routes.
 */
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using VellaTor.Core.Auth;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Storage;
using VellaTor.Core.Transfers;
using VellaTor.Core.Email;
using VellaTor.Server.Transfers;
using VellaTor.Core.Quota;

namespace VellaTor.Server.ShareLinks;

internal static partial class ShareLinkEndpoints
{
    /// <summary>
    /// Scope key under which every chunked share upload's durable reservation, writer lease and
    /// cleanup fence is stored. Begin, chunk PUT and cleanup must all pass this same value, or they
    /// would address different reservations for one upload.
    /// </summary>
    private const string ShareChunkedReservationScope = "share-link-chunked";

    /// <summary>
    /// Everything the routes need, passed as one record: options, storage, ledgers, coordinators
    /// and delegates for database reads and response building. The last three members default to
    /// null. When durableUploadReservationStore is set, begin throws unless both committed-usage
    /// readers are supplied as well.
    /// </summary>
    internal sealed record Dependencies(
        ServerOptions options,
        TestOnlyRequestBarrier crossRouteQuotaAdmissionTestBarrier,
        TestOnlyRequestBarrier sharePostCommitTestBarrier,
        string metadataDbPath,
        IBlobStorage stagedBlobStorage,
        QuotaReservationLedger uploadQuotaLedger,
        StagedCapReservationLedger stagedCapLedger,
        UploadScratchReservationFactory uploadScratchReservationFactory,
        string DeviceIdHeaderName,
        ShareFinalizationFaultInjector shareFinalizationFaultInjector,
        IEmailSender emailSender,
        WriteLockManager locker,
        ShareLinkFinalizationCoordinator shareLinkFinalizationCoordinator,
        BuildRelayQuotaExceededResponseHandler BuildRelayQuotaExceededResponse,
        GlobalStagedCapBackpressureHandler GlobalStagedCapBackpressure,
        ShareUploadDirPrefixHandler ShareUploadDirPrefix,
        ShareUploadMetaBlobHandler ShareUploadMetaBlob,
        ShareUploadChunkBlobHandler ShareUploadChunkBlob,
        ReadStagedBlobBytesAsyncHandler ReadStagedBlobBytesAsync,
        ResolveShareLinkAuthAsyncHandler ResolveShareLinkAuthAsync,
        GetUserByIdAsyncHandler GetUserByIdAsync,
        GetDeviceOwnerUserIdAsyncHandler GetDeviceOwnerUserIdAsync,
        GetUserQuotaBytesHandler GetUserQuotaBytes,
        GetUserShareLinkBytesHandler GetUserShareLinkBytes,
        EnsureActiveShareLinkCapacityHandler EnsureActiveShareLinkCapacity,
        IsMonetizationEnabledHandler IsMonetizationEnabled,
        GetEffectiveQuotaBytesHandler GetEffectiveQuotaBytes,
        GetGlobalCommittedPayloadBytesHandler GetGlobalCommittedPayloadBytes,
        ShareLinkFinalizationResponseHandler ShareLinkFinalizationResponse,
        ShareLinkFinalizationUnavailableHandler ShareLinkFinalizationUnavailable,
        InsertShareEventAsyncHandler InsertShareEventAsync,
        GetShareEventsAsyncHandler GetShareEventsAsync,
        GetShareEventStatsAsyncHandler GetShareEventStatsAsync,
        ReadRequestBodyWithLimitAsyncHandler ReadRequestBodyWithLimitAsync,
        DurableUploadReservationStore? durableUploadReservationStore = null,
        GetUserQuotaCommittedBytesHandler? GetUserQuotaCommittedBytes = null,
        GetGlobalCommittedPayloadBaseBytesHandler? GetGlobalCommittedPayloadBaseBytes = null);

    /// <summary>
    /// Delegate shapes for the database readers and response builders carried by Dependencies; most
    /// take the metadata database path explicitly rather than a connection.
    /// </summary>
    internal delegate IResult BuildRelayQuotaExceededResponseHandler(long relayQuotaBytes, long stagedBytes, long requestedBytes, long recoveredBytes, int recoveredItems);
    internal delegate void EnsureActiveShareLinkCapacityHandler(string dbPath, string userId, string? plan);
    internal delegate Task<string?> GetDeviceOwnerUserIdAsyncHandler(string dbPath, string? deviceId);
    internal delegate long GetEffectiveQuotaBytesHandler(UserRecord? user, long relayWideStagedCapBytes);
    internal delegate long GetGlobalCommittedPayloadBaseBytesHandler(string dbPath);
    internal delegate long GetGlobalCommittedPayloadBytesHandler(string dbPath);
    internal delegate Task<Dictionary<string, ShareEventStats>> GetShareEventStatsAsyncHandler(string dbPath, IEnumerable<string> shareLinkIds);
    internal delegate Task<List<ShareEventRecord>> GetShareEventsAsyncHandler(string dbPath, string shareLinkId);
    internal delegate Task<UserRecord?> GetUserByIdAsyncHandler(string dbPath, string userId);
    internal delegate long GetUserQuotaBytesHandler(string dbPath, string userId);
    internal delegate long GetUserQuotaCommittedBytesHandler(string dbPath, string userId);
    internal delegate long GetUserShareLinkBytesHandler(string dbPath, string userId);
    internal delegate IResult GlobalStagedCapBackpressureHandler(long requestedBytes);
    internal delegate Task InsertShareEventAsyncHandler(string dbPath, string shareLinkId, string type, string? recipientEmail, string? ipHash, DateTimeOffset atUtc);
    internal delegate bool IsMonetizationEnabledHandler(UserRecord? user);
    internal delegate Task<byte[]?> ReadRequestBodyWithLimitAsyncHandler(Stream body, long expectedBytes, CancellationToken cancellationToken);
    internal delegate Task<byte[]?> ReadStagedBlobBytesAsyncHandler(IBlobStorage storage, string blobName, CancellationToken ct);
    internal delegate Task<(bool Authorized, IResult? ResponseResult, AuthAccessValidation? Auth)> ResolveShareLinkAuthAsyncHandler(HttpRequest request, string token, string dbPath);
    internal delegate IResult ShareLinkFinalizationResponseHandler(ShareLinkFinalizationResult result, bool emailSent);
    internal delegate IResult ShareLinkFinalizationUnavailableHandler(ShareLinkFinalizationDisposition disposition);
    internal delegate string ShareUploadChunkBlobHandler(string uploadId, int index);
    internal delegate string ShareUploadDirPrefixHandler(string uploadId);
    internal delegate string ShareUploadMetaBlobHandler(string uploadId);

    /// <summary>
    /// Copies each dependency into a local so the route lambdas and the local functions at the end
    /// capture them by name; the delegate members can then be called like methods.
    /// </summary>
    internal static void MapShareLinkEndpoints(this WebApplication app, Dependencies dependencies)
    {
        var options = dependencies.options;
        var crossRouteQuotaAdmissionTestBarrier = dependencies.crossRouteQuotaAdmissionTestBarrier;
        var sharePostCommitTestBarrier = dependencies.sharePostCommitTestBarrier;
        var metadataDbPath = dependencies.metadataDbPath;
        var stagedBlobStorage = dependencies.stagedBlobStorage;
        var uploadQuotaLedger = dependencies.uploadQuotaLedger;
        var stagedCapLedger = dependencies.stagedCapLedger;
        var uploadScratchReservationFactory = dependencies.uploadScratchReservationFactory;
        var durableUploadReservationStore = dependencies.durableUploadReservationStore;
        var DeviceIdHeaderName = dependencies.DeviceIdHeaderName;
        var shareFinalizationFaultInjector = dependencies.shareFinalizationFaultInjector;
        var emailSender = dependencies.emailSender;
        var locker = dependencies.locker;
        var shareLinkFinalizationCoordinator = dependencies.shareLinkFinalizationCoordinator;
        var BuildRelayQuotaExceededResponse = dependencies.BuildRelayQuotaExceededResponse;
        var GlobalStagedCapBackpressure = dependencies.GlobalStagedCapBackpressure;
        var ShareUploadDirPrefix = dependencies.ShareUploadDirPrefix;
        var ShareUploadMetaBlob = dependencies.ShareUploadMetaBlob;
        var ShareUploadChunkBlob = dependencies.ShareUploadChunkBlob;
        var ReadStagedBlobBytesAsync = dependencies.ReadStagedBlobBytesAsync;
        var ResolveShareLinkAuthAsync = dependencies.ResolveShareLinkAuthAsync;
        var GetUserByIdAsync = dependencies.GetUserByIdAsync;
        var GetDeviceOwnerUserIdAsync = dependencies.GetDeviceOwnerUserIdAsync;
        var GetUserQuotaBytes = dependencies.GetUserQuotaBytes;
        var GetUserQuotaCommittedBytes = dependencies.GetUserQuotaCommittedBytes;
        var GetUserShareLinkBytes = dependencies.GetUserShareLinkBytes;
        var EnsureActiveShareLinkCapacity = dependencies.EnsureActiveShareLinkCapacity;
        var IsMonetizationEnabled = dependencies.IsMonetizationEnabled;
        var GetEffectiveQuotaBytes = dependencies.GetEffectiveQuotaBytes;
        var GetGlobalCommittedPayloadBytes = dependencies.GetGlobalCommittedPayloadBytes;
        var GetGlobalCommittedPayloadBaseBytes = dependencies.GetGlobalCommittedPayloadBaseBytes;
        var ShareLinkFinalizationResponse = dependencies.ShareLinkFinalizationResponse;
        var ShareLinkFinalizationUnavailable = dependencies.ShareLinkFinalizationUnavailable;
        var InsertShareEventAsync = dependencies.InsertShareEventAsync;
        var GetShareEventsAsync = dependencies.GetShareEventsAsync;
        var GetShareEventStatsAsync = dependencies.GetShareEventStatsAsync;
        var ReadRequestBodyWithLimitAsync = dependencies.ReadRequestBodyWithLimitAsync;

        // Needs no auth and returns only options.MaxUploadBytes, the same ceiling that begin
        // enforces on SizeBytes.
        app.MapGet("/share-links/upload-limits", () =>
        {
            return Results.Ok(new
            {
                max_upload_size_bytes = options.MaxUploadBytes
            });
        });

        // === Share-Link Uploads ===

        // Single-request share-link upload
        app.MapPost("/share-links", (HttpRequest request) =>
            CreateSingleRequestShareLinkAsync(app, dependencies, request));

        // Chunked upload start
        app.MapPost("/share-links/uploads", async (HttpRequest request, ShareLinkUploadBeginRequest payload) =>
        {
            // The auth result has three outcomes: not authorized (its prepared response is
            // returned), authorized with an account (auth non-null, so user and device come from
            // it), or authorized without one, in which case the device header below names the
            // uploader.
            var (authorized, responseResult, auth) = await ResolveShareLinkAuthAsync(request, options.Token, metadataDbPath);
            if (!authorized)
                return responseResult!;

            // Only EncryptionVersion 1 is accepted, with 428 otherwise, and a request carrying a
            // plaintext NoteText is refused outright rather than having the note dropped.
            if (payload is null || payload.EncryptionVersion != 1)
                return Results.Json(new { error = "share_link_e2e_required" }, statusCode: StatusCodes.Status428PreconditionRequired);
            if (payload.NoteText is not null)
                return Results.BadRequest(new { error = "share_link_note_must_be_encrypted" });

            // SizeBytes must lie in 1..MaxUploadBytes; zero, negative and oversize values all get
            // the same 413 body, which echoes the limit and the requested size.
            if (payload is null
                || payload.SizeBytes <= 0
                || payload.SizeBytes > options.MaxUploadBytes)
            {
                return Results.Json(new
                {
                    error = "upload_limit_exceeded",
                    reason = "max_upload_size_exceeded",
                    max_upload_size_bytes = options.MaxUploadBytes,
                    actual_file_size_bytes = payload?.SizeBytes ?? 0
                }, statusCode: StatusCodes.Status413PayloadTooLarge);
            }

            // The optional content hash is trimmed and upper-cased before it is stored, so later
            // comparisons do not depend on the client's casing. When given, it must be exactly 64
            // hex digits, the length of a hex SHA-256 digest.
            var contentHash = payload.ContentHash?.Trim().ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(contentHash)
                && (contentHash.Length != 64 || contentHash.Any(character => !Uri.IsHexDigit(character))))
                return Results.BadRequest(new { error = "invalid_content_hash" });
            // Every chunked upload records this fixed placeholder instead of a real name; it takes
            // part in the reuse comparison and in the fingerprint.
            var fileName = "encrypted-file";

            string deviceId;
            string userId;
            if (auth is not null)
            {
                deviceId = auth.DeviceId;
                userId = auth.UserId;
            }
            else
            {
                // Without an account, the device header must name a device that has not been
                // revoked, and that row supplies the owning user id. A missing header gives 400;
                // an unknown or revoked device gives 404.
                deviceId = request.Headers[DeviceIdHeaderName].FirstOrDefault()?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(deviceId))
                    return Results.BadRequest("X-Device-Id header is required");

                await using var connection = ServerDb.Create(metadataDbPath);
                await connection.OpenAsync();
                await using var cmd = connection.CreateCommand();
                cmd.CommandText = "SELECT user_id FROM devices WHERE id = @id AND revoked_at_utc IS NULL LIMIT 1;";
                cmd.AddParam("@id", deviceId);
                var scalar = await cmd.ExecuteScalarAsync();
                if (scalar is null)
                    return Results.NotFound(new { error = "device_not_found", deviceId });
                userId = (string)scalar;
            }

            // A missing TTL falls back to the configured default; a supplied one is clamped to
            // 1..8760 hours, so 0 becomes 1 and 10000 becomes 8760.
            var expiresInHours = payload.ExpiresInHours is null
                ? options.ShareLinkDefaultTtlHours
                : Math.Clamp(payload.ExpiresInHours.Value, 1, 8760);

            // A download cap below 1 is raised to 1 (both 0 and -5 become 1), and null means no
            // cap. An email that fails normalization or validation is dropped to null instead of
            // being rejected.
            var maxDownloads = payload.MaxDownloads is null ? (int?)null : Math.Max(1, payload.MaxDownloads.Value);
            var recipientEmail = VellaTor.Core.Auth.EmailAuthValidation.NormalizeEmail(payload.RecipientEmail ?? string.Empty);
            if (recipientEmail is null || !VellaTor.Core.Auth.EmailAuthValidation.IsValidEmail(recipientEmail))
                recipientEmail = null;
            // The chunk size defaults to 4 MiB when absent or non-positive, and is then capped at
            // MaxUploadChunkBytes.
            var chunkSize = payload.ChunkSizeBytes ?? (4L * 1024 * 1024);
            if (chunkSize <= 0)
                chunkSize = 4L * 1024 * 1024;
            if (chunkSize > options.MaxUploadChunkBytes)
                chunkSize = options.MaxUploadChunkBytes;

            // Ceiling division gives the chunk count: 10,485,760 bytes at 4,194,304 per chunk is
            // (10,485,760 + 4,194,303) / 4,194,304 = 3 chunks, the last holding 2,097,152 bytes.
            // SizeBytes is at least 1 here, so the count is never zero.
            var totalChunks = (int)((payload.SizeBytes + chunkSize - 1) / chunkSize);
            // A supplied operation id must be a 32-digit GUID in "N" form, with no hyphens. When
            // it is absent, a fresh one is generated, so a retry that omits it can never match an
            // earlier upload.
            var operationId = payload.OperationId?.Trim();
            if (!string.IsNullOrWhiteSpace(operationId) && !Guid.TryParseExact(operationId, "N", out _))
                return Results.BadRequest(new { error = "invalid_operation_id" });
            operationId = string.IsNullOrWhiteSpace(operationId) ? Guid.NewGuid().ToString("N") : operationId;
            // Staging is keyed by an id derived from both the user and the operation id, so the
            // metadata read next is looked up under that owner-scoped name first.
            var uploadId = ShareLinkEndpoints.OwnerScopedUploadId(userId, operationId);

            // Metadata already staged under the scoped id means this is a retry. It must parse and
            // must name the same user, upload id and operation id; unreadable or mismatched
            // metadata yields 409 operation_conflict and is never overwritten.
            var existingMetaBytes = await ReadStagedBlobBytesAsync(
                stagedBlobStorage, ShareUploadMetaBlob(uploadId), request.HttpContext.RequestAborted);
            ShareLinkUploadMeta? existingMeta = null;
            DurableUploadReservationStore? reservationStore = null;
            if (existingMetaBytes is not null)
            {
                existingMeta = ShareLinkEndpoints.TryReadUploadMetaForBegin(existingMetaBytes);
                if (existingMeta is null
                    || !string.Equals(existingMeta.UserId, userId, StringComparison.Ordinal)
                    || !string.Equals(existingMeta.UploadId, uploadId, StringComparison.Ordinal)
                    || !string.Equals(existingMeta.OperationId, operationId, StringComparison.Ordinal))
                {
                    Telemetry.CaptureNotice(
                        "Share-link upload staging identity is inconsistent.",
                        "share_links",
                        new[] { "share-link-upload-staging-identity-conflict" });
                    return Results.Conflict(new { error = "operation_conflict", operation_id = uploadId });
                }
            }
            else
            {
                // When nothing is staged under the scoped id, metadata under the bare operation id
                // is checked. If it belongs to this user and records either no operation id or the
                // same one, the upload continues under the bare id. Metadata there that is
                // unreadable or owned by another user is ignored, and begin proceeds under the
                // scoped id.
                var legacyStagedMetaBytes = await ReadStagedBlobBytesAsync(
                    stagedBlobStorage, ShareUploadMetaBlob(operationId), request.HttpContext.RequestAborted);
                var legacyStagedMeta = legacyStagedMetaBytes is null
                    ? null : ShareLinkEndpoints.TryReadUploadMetaForBegin(legacyStagedMetaBytes);
                if (legacyStagedMeta is not null
                    && string.Equals(legacyStagedMeta.UserId, userId, StringComparison.Ordinal))
                {
                    if (legacyStagedMeta.OperationId is not null
                        && !string.Equals(legacyStagedMeta.OperationId, operationId, StringComparison.Ordinal))
                        return Results.Conflict(new { error = "operation_conflict", operation_id = operationId });
                    existingMeta = legacyStagedMeta;
                    uploadId = operationId;
                }
                else if (legacyStagedMetaBytes is null)
                {
                    // When nothing is staged under either name, a durable reservation held by this
                    // user under the bare id keeps that id. Otherwise begin continues only if the
                    // coordinator's lookup returns OutcomeUnknown with reason
                    // "lookup_horizon_unknown". Any other disposition, or a null lookup, gives 409
                    // upload_unavailable.
                    var legacyReservation = durableUploadReservationStore is null
                        ? null
                        : await durableUploadReservationStore.GetSnapshotAsync(
                            ShareChunkedReservationScope,
                            operationId,
                            request.HttpContext.RequestAborted);
                    if (legacyReservation is not null
                        && string.Equals(legacyReservation.UserId, userId, StringComparison.Ordinal))
                    {
                        // Preserve an upload whose staged metadata was already swept. The
                        // reservation under the legacy operation id still proves ownership.
                        uploadId = operationId;
                    }
                    else
                    {
                        var legacyLookup = await shareLinkFinalizationCoordinator.LookupAsync(
                            userId, "chunked", operationId, null,
                            request.HttpContext.RequestAborted);
                        if (legacyLookup is null
                            || legacyLookup.Disposition != ShareLinkLookupDisposition.OutcomeUnknown
                            || legacyLookup.ReasonCode != "lookup_horizon_unknown")
                            return Results.Conflict(new { error = "upload_unavailable", operation_id = uploadId });
                    }
                }
            }
            // A retry is reusable only when every stored setting matches the new request, with
            // email and hash compared ignoring case. Chunk size is not compared: the stored chunk
            // size and total are returned, so a retry asking for a different size still gets the
            // original layout. Any mismatch gives 409.
            if (existingMeta is not null)
            {
                if (string.Equals(existingMeta.UploadId, uploadId, StringComparison.Ordinal)
                    && string.Equals(existingMeta.FileName, fileName, StringComparison.Ordinal)
                    && existingMeta.SizeBytes == payload.SizeBytes
                    && existingMeta.ExpiresInHours == expiresInHours
                    && existingMeta.MaxDownloads == maxDownloads
                    && existingMeta.EncryptionVersion == payload.EncryptionVersion
                    && string.Equals(existingMeta.RecipientEmail, recipientEmail, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(existingMeta.ContentHash, contentHash, StringComparison.OrdinalIgnoreCase))
                    return Results.Ok(new
                    {
                        upload_id = existingMeta.UploadId,
                        chunk_size_bytes = existingMeta.ChunkSizeBytes,
                        total_chunks = existingMeta.TotalChunks,
                        reusable = true
                    });
                return Results.Conflict(new { error = "operation_conflict", operation_id = uploadId });
            }

            // Monetized principals are held to their active share-link capacity
            // before the effective quota is resolved.
            var user = await GetUserByIdAsync(metadataDbPath, userId);
            if (IsMonetizationEnabled(user))
                EnsureActiveShareLinkCapacity(metadataDbPath, userId, user?.Plan);
            // The quota used both by the durable reservation and by the quota gate comes from the
            // user record and the relay-wide quota option. The user may be null here and is handed
            // over as is.
            var effectiveQuota = GetEffectiveQuotaBytes(user, options.RelayQuotaBytes);

            // CreatedAtUtc is recorded in round-trip "O" format; ReservationRequest later parses
            // it back to compute the reservation expiry.
            var meta = new ShareLinkUploadMeta(
                uploadId,
                userId,
                deviceId,
                fileName,
                payload.SizeBytes,
                chunkSize,
                totalChunks,
                expiresInHours,
                maxDownloads, recipientEmail, DateTimeOffset.UtcNow.UtcDateTime.ToString("O"),
                contentHash, EncryptionVersion: payload.EncryptionVersion, OperationId: operationId);

            // The metadata JSON is serialized once, and its length sizes both the scratch
            // reservation and the metadata share of the durable reservation. With local blob
            // storage, failing to reserve scratch space for it returns 507 before anything is
            // written or reserved.
            var metaJson = JsonSerializer.SerializeToUtf8Bytes(meta);
            var shareMetaScratchReservation = uploadScratchReservationFactory.HasLocalBlobStorage
                ? uploadScratchReservationFactory.TryReserve(0, 0, metaJson.Length)
                : null;
            try
            {
                if (uploadScratchReservationFactory.HasLocalBlobStorage
                    && shareMetaScratchReservation is null)
                    return Results.Json(new
                    {
                        error = "backpressure",
                        reason = "relay_storage_pressure",
                        size_bytes = metaJson.Length,
                        message = "Relay storage has insufficient free space for this upload metadata. Retry after cleanup or after the operator frees storage."
                    }, statusCode: StatusCodes.Status507InsufficientStorage);
                // In the durable path the store admits the upload against the effective quota and
                // the global staged cap. It reads committed usage through the callback: user quota
                // bytes plus share-link bytes, added with checked arithmetic so an overflow throws
                // instead of wrapping.
                reservationStore = durableUploadReservationStore;
                if (reservationStore is not null)
                {
                    if (GetUserQuotaCommittedBytes is null || GetGlobalCommittedPayloadBaseBytes is null)
                        throw new InvalidOperationException("Durable share-upload admission requires committed-usage readers.");
                    // The reopen flag is set only on the second attempt, after a Released result.
                    // The reopen call also passes the store the no-finalization lookup to run
                    // again.
                    Task<DurableUploadReservationResult> ReserveUploadAsync(bool reopenSweptSession) =>
                        reservationStore!.TryReserveAsync(
                            ReservationRequest(meta, metaJson.Length, effectiveQuota),
                            (_, _, _) => Task.FromResult(new DurableUploadCommittedUsage(
                                checked(GetUserQuotaCommittedBytes!(metadataDbPath, userId)
                                    + GetUserShareLinkBytes(metadataDbPath, userId)),
                                GetGlobalCommittedPayloadBaseBytes!(metadataDbPath))),
                            request.HttpContext.RequestAborted,
                            null,
                            reopenSweptSession,
                            // A reopened upload must prove again that none of its
                            // finalizations completed.
                            reopenSweptSession
                                ? (CancellationToken ct) => NoCompletedChunkedFinalizationPresentAsync(
                                    userId, operationId, uploadId, ct)
                                : null);
                    // The first attempt never reopens. A Released result is retried with reopen
                    // only when CanReopenReleasedUploadAsync agrees. If it does not, or if the
                    // reopen also returns Released, a notice is recorded and the switch turns the
                    // result into 409 upload_unavailable.
                    var admission = await ReserveUploadAsync(false);
                    if (admission.Disposition == DurableUploadReservationDisposition.Released)
                    {
                        // A released upload may reopen only when no finalization of it completed.
                        var NoCommit = await CanReopenReleasedUploadAsync(
                            reservationStore, userId, operationId, uploadId,
                            request.HttpContext.RequestAborted);
                        if (NoCommit)
                        {
                            var reopened = await ReserveUploadAsync(true);
                            if (reopened.Disposition == DurableUploadReservationDisposition.Granted)
                                app.Logger.LogInformation(
                                    "Share-link chunked upload reopened after its staging was swept uploadId={UploadId}",
                                    uploadId);
                            admission = reopened;
                        }
                        if (admission.Disposition == DurableUploadReservationDisposition.Released)
                            Telemetry.CaptureNotice(
                                "Share-link begin refused a released upload operation that cannot be reopened.",
                                "share_links",
                                new[] { "share-link-upload-begin-released" });
                    }
                    // Each admission outcome becomes a response. Granted continues to the metadata
                    // write. UserQuotaExceeded reports usage recomputed from quota and share-link
                    // bytes. GlobalCapExceeded reports size plus metadata length, saturating at
                    // long.MaxValue. Replay means the same upload's begin is still initializing.
                    switch (admission.Disposition)
                    {
                        case DurableUploadReservationDisposition.Granted:
                            break;
                        case DurableUploadReservationDisposition.UserQuotaExceeded:
                            var usedBytes = checked(GetUserQuotaBytes(metadataDbPath, userId)
                                + GetUserShareLinkBytes(metadataDbPath, userId));
                            return BuildRelayQuotaExceededResponse(effectiveQuota, usedBytes, meta.SizeBytes, 0, 0);
                        case DurableUploadReservationDisposition.GlobalCapExceeded:
                            return GlobalStagedCapBackpressure(
                                meta.SizeBytes > long.MaxValue - metaJson.Length
                                    ? long.MaxValue
                                    : meta.SizeBytes + metaJson.Length);
                        case DurableUploadReservationDisposition.Conflict:
                            return Results.Conflict(
                                new { error = "operation_conflict", operation_id = uploadId });
                        case DurableUploadReservationDisposition.Replay:
                            return Results.Conflict(
                                new { error = "upload_initializing", operation_id = uploadId });
                        case DurableUploadReservationDisposition.InProgress:
                        case DurableUploadReservationDisposition.CleanupPending:
                        case DurableUploadReservationDisposition.Released:
                            return Results.Conflict(
                                new { error = "upload_unavailable", operation_id = uploadId });
                        default:
                            throw new InvalidOperationException(
                                "Unknown durable share-upload admission result.");
                    }
                }
                else
                {
                    // Without a durable store the quota is only checked, not held. QuotaGate
                    // weighs current quota bytes, share-link bytes and the new size against the
                    // effective quota, and no hold is recorded for later requests.
                    var userId_quotaBytes = GetUserQuotaBytes(metadataDbPath, userId);
                    var userId_stagedBytesCommitted = GetUserShareLinkBytes(metadataDbPath, userId);
                    if (!QuotaGate.Allows(userId_quotaBytes, userId_stagedBytesCommitted,
                        meta.SizeBytes, effectiveQuota))
                    {
                        return BuildRelayQuotaExceededResponse(
                            effectiveQuota,
                            userId_quotaBytes + userId_stagedBytesCommitted,
                            meta.SizeBytes, 0, 0);
                    }
                }
                // Later chunk and complete requests authorize against this metadata blob. If the
                // write fails under a durable reservation, cleanup deletes any staging for the
                // metadata and all chunk indices and releases the hold, then the exception
                // propagates. Without a store there is no hold to release.
                try
                {
                    await stagedBlobStorage.PutAsync(
                        ShareUploadMetaBlob(uploadId),
                        new MemoryStream(metaJson),
                        request.HttpContext.RequestAborted);
                }
                catch
                {
                    if (reservationStore is not null)
                        await TryCleanupCompletedShareUploadAsync(uploadId, totalChunks, false);
                    throw;
                }
                app.Logger.LogInformation("Share-link chunked upload started uploadId={UploadId} deviceId={DeviceId} sizeBytes={SizeBytes} totalChunks={TotalChunks}", uploadId, deviceId, payload.SizeBytes, totalChunks);
                return Results.Ok(new { upload_id = uploadId, chunk_size_bytes = chunkSize, total_chunks = totalChunks });
            }
            finally
            {
                // The scratch reservation covers only the metadata write and is released when
                // begin returns, whichever path it takes.
                if (shareMetaScratchReservation is not null)
                    ((IDisposable)shareMetaScratchReservation).Dispose();
            }
        });

        // Authorizes against the staged metadata, validates the index and size, and takes the
        // durable writer lease. It then reads, hashes and stores one chunk, and reports how many
        // chunk blobs are now staged.
        app.MapPut("/share-links/uploads/{uploadId}/chunks/{chunkIndex:int}", async (
            HttpRequest request,
            string uploadId,
            int chunkIndex) =>
        {
            // Used for rejections that occur once the durable checks begin, while the chunk body
            // may still be arriving.
            async Task<Microsoft.AspNetCore.Http.IResult> DrainAndReturnAsync(Microsoft.AspNetCore.Http.IResult result)
            {
                // Unless the client negotiated `Expect: 100-continue`, its body is
                // already in flight; read the rest so the client can receive the
                // typed rejection instead of a reset stream.
                var expectsContinue = request.Headers.TryGetValue("Expect", out var expect)
                    && expect.Any(value => value?.Contains("100-continue",
                        StringComparison.OrdinalIgnoreCase) ?? false);
                if (!expectsContinue)
                {
                    try { await request.Body.CopyToAsync(Stream.Null, request.HttpContext.RequestAborted); }
                    catch { }
                }
                return result;
            }

            var auth = await ResolveShareLinkAuthAsync(request, options.Token, metadataDbPath);
            if (!auth.Authorized)
                return auth.ResponseResult!;

            // Missing metadata and metadata that deserializes to null both give the same 404 as an
            // upload id mismatch.
            var metaBytes = await ReadStagedBlobBytesAsync(
                stagedBlobStorage, ShareUploadMetaBlob(uploadId), request.HttpContext.RequestAborted);
            if (metaBytes is null)
                return Results.NotFound(new { error = "not_found", uploadId });

            var meta = JsonSerializer.Deserialize<ShareLinkUploadMeta>(metaBytes);
            if (meta is null)
                return Results.NotFound(new { error = "not_found", uploadId });
            // upload_id is caller-controlled here. Never authorize chunk I/O from
            // a staging-folder path alone: the durable metadata names its owner
            // and must identify exactly the requested upload.
            if (!string.Equals(meta.UploadId, uploadId, StringComparison.Ordinal))
                return Results.NotFound(new { error = "not_found", uploadId });
            // This holds a user id: the account's user id, or else the owner of the device named
            // in the header. It must equal the metadata's owner or be a merged creator alias of
            // that owner, according to the coordinator; otherwise the response is the same 404 as
            // for a missing upload.
            var authDeviceId = auth.Auth?.UserId
                ?? await GetDeviceOwnerUserIdAsync(metadataDbPath,
                    request.Headers[DeviceIdHeaderName].FirstOrDefault()?.Trim());
            if (authDeviceId is null
                || (!string.Equals(authDeviceId, meta.UserId, StringComparison.Ordinal)
                    && !await shareLinkFinalizationCoordinator.IsMergedCreatorAliasAsync(
                        authDeviceId,
                        meta.UserId,
                        request.HttpContext.RequestAborted)))
                return Results.NotFound(new { error = "not_found", uploadId });

            if (meta.EncryptionVersion != 1)
                return Results.Json(new { error = "share_link_e2e_required" }, statusCode: StatusCodes.Status428PreconditionRequired);

            // The index must be in 0..TotalChunks-1. Every chunk is ChunkSizeBytes except the
            // last, which holds the remainder: for 10,485,760 bytes in 4,194,304-byte chunks,
            // indices 0 and 1 expect 4,194,304 and index 2 expects 10,485,760 - 2 × 4,194,304 =
            // 2,097,152.
            if (chunkIndex < 0 || chunkIndex >= meta.TotalChunks)
                return Results.BadRequest("Invalid chunkIndex");

            var isLastChunk = chunkIndex == meta.TotalChunks - 1;
            var expectedSize = isLastChunk ? meta.SizeBytes - (meta.ChunkSizeBytes * (meta.TotalChunks - 1)) : meta.ChunkSizeBytes;

            // Begin caps the chunk size at this option, so this check only fails when the metadata
            // carries a larger size than the current option allows.
            if (expectedSize > options.MaxUploadChunkBytes)
                return Results.BadRequest($"Chunk exceeds configured limit {options.MaxUploadChunkBytes} bytes");

            // A declared Content-Length is checked before any reservation work. When no length is
            // declared, the exact size is enforced only after the body has been read.
            if (request.ContentLength.HasValue)
            {
                if (request.ContentLength.Value != expectedSize)
                    return Results.BadRequest($"Chunk size mismatch. Expected {expectedSize} bytes.");
            }

            DurableUploadWriterLease? shareWriterLease = null;
            try
            {
                // With a durable store, a write proceeds only when the reservation is live, this
                // request holds the exclusive writer lease, and the snapshot taken under that
                // lease still has status "active". Each failure is a retryable 409, so no chunk is
                // written during a completion or cleanup.
                if (durableUploadReservationStore is not null)
                {
                    // Metadata published without a live durable reservation is adopted
                    // before any chunk is written.
                    if (!await durableUploadReservationStore.HasLiveReservationAsync(
                            ShareChunkedReservationScope,
                            uploadId,
                            request.HttpContext.RequestAborted))
                    {
                        // Adoption passes long.MaxValue as the user limit, so the user quota does
                        // not refuse metadata that is already published. A Conflict result means
                        // another upload owns the id; any result other than Granted or Replay is
                        // reported as finalization in progress.
                        var adopted = await durableUploadReservationStore.AdoptExistingAsync(
                            ReservationRequest(
                                meta,
                                metaBytes.Length,
                                long.MaxValue),
                            request.HttpContext.RequestAborted);
                        if (adopted.Disposition == DurableUploadReservationDisposition.Conflict)
                            return await DrainAndReturnAsync(Results.Conflict(new
                            {
                                error = "operation_conflict",
                                operation_id = uploadId
                            }));
                        if (adopted.Disposition is not (
                            DurableUploadReservationDisposition.Granted
                            or DurableUploadReservationDisposition.Replay))
                            return await DrainAndReturnAsync(Results.Json(new
                            {
                                error = "upload_finalization_in_progress",
                                retryability = "retryable",
                                operation_id = uploadId
                            }, statusCode: StatusCodes.Status409Conflict));
                    }

                    // The lease is taken after the live-reservation check and before the status
                    // read, so "active" is observed while no other writer holds this upload. The
                    // finally block releases it after the blob write and listing.
                    shareWriterLease = await durableUploadReservationStore.TryAcquireExclusiveWriterAsync(
                        ShareChunkedReservationScope,
                        uploadId,
                        request.HttpContext.RequestAborted);
                    if (shareWriterLease is null)
                        return await DrainAndReturnAsync(Results.Json(new
                        {
                            error = "upload_finalization_in_progress",
                            retryability = "retryable",
                            operation_id = uploadId
                        }, statusCode: StatusCodes.Status409Conflict));
                    var writerSnapshot = await durableUploadReservationStore.GetSnapshotAsync(
                        ShareChunkedReservationScope,
                        uploadId,
                        request.HttpContext.RequestAborted);
                    if (writerSnapshot?.Status != "active")
                        return await DrainAndReturnAsync(Results.Json(new
                        {
                            error = "upload_finalization_in_progress",
                            retryability = "retryable",
                            operation_id = uploadId
                        }, statusCode: StatusCodes.Status409Conflict));
                }

                // The scratch reservation is scoped with using, so the space held for this chunk
                // is returned when the handler exits.
                using var chunkScratchReservation = uploadScratchReservationFactory.HasLocalBlobStorage
                    ? uploadScratchReservationFactory.TryReserve(0, 0, expectedSize)
                    : null;
                if (uploadScratchReservationFactory.HasLocalBlobStorage && chunkScratchReservation is null)
                    return await DrainAndReturnAsync(Results.Json(new
                    {
                        error = "backpressure",
                        reason = "relay_storage_pressure",
                        size_bytes = expectedSize,
                        message = "Relay storage has insufficient free space for this chunk. Retry after cleanup or after the operator frees storage."
                    }, statusCode: StatusCodes.Status507InsufficientStorage));

                // The body reader is bounded by expectedSize. A null result or a length that
                // differs from expectedSize gives a 400 size mismatch, which also covers requests
                // that declared no Content-Length.
                var chunkBytes = await ReadRequestBodyWithLimitAsync(
                    request.Body, expectedSize, request.HttpContext.RequestAborted);
                if (chunkBytes is null || chunkBytes.LongLength != expectedSize)
                    return Results.BadRequest($"Chunk size mismatch. Expected {expectedSize} bytes.");

                // SHA-256 is always computed. The X-Chunk-Sha256 header is optional; when present
                // it must match the hex digest ignoring case, so a mismatched chunk is rejected
                // before it reaches staged storage.
                var computedHash = System.Convert.ToHexString(SHA256.HashData(chunkBytes));
                var declaredHash = request.Headers["X-Chunk-Sha256"].FirstOrDefault()?.Trim();
                if (!string.IsNullOrWhiteSpace(declaredHash)
                    && !computedHash.Equals(declaredHash, StringComparison.OrdinalIgnoreCase))
                    return Results.BadRequest("Chunk hash mismatch");

                // The blob name depends only on the upload id and the index, so resending a chunk
                // targets the same name as the earlier attempt.
                await stagedBlobStorage.PutAsync(
                    ShareUploadChunkBlob(uploadId, chunkIndex),
                    new MemoryStream(chunkBytes),
                    request.HttpContext.RequestAborted);

                // uploadedChunks counts staged blobs under the upload's prefix whose names end in
                // ".part". Each index has one blob name, so resending an index cannot raise the
                // count past the number of distinct indices written.
                var chunkBlobs = await stagedBlobStorage.ListAsync(
                    ShareUploadDirPrefix(uploadId),
                    request.HttpContext.RequestAborted);
                var uploadedChunks = chunkBlobs.Count(d => d.BlobName.EndsWith(".part", StringComparison.Ordinal));

                return Results.Ok(new
                {
                    status = "ok",
                    uploadId,
                    chunkIndex,
                    uploadedChunks,
                    totalChunks = meta.TotalChunks
                });
            }
            finally
            {
                if (shareWriterLease is not null)
                    await shareWriterLease.DisposeAsync();
            }
        });

        app.MapPost("/share-links/uploads/{uploadId}/complete", (HttpRequest request, string uploadId, ShareLinkUploadCompleteRequest payload) =>
            CompleteShareUploadAsync(app, dependencies, request, uploadId, payload));

        // An account sees only its own links, including note text. A request with deviceId sees
        // that device's links, and any other authorized request sees all links. The limit defaults
        // to 50 and is clamped to 1..200.
        app.MapGet("/share-links", async (HttpRequest request, string? deviceId, int? limit) =>
        {
            var auth = await ResolveShareLinkAuthAsync(request, options.Token, metadataDbPath);
            if (!auth.Authorized)
                return auth.ResponseResult!;

            var resolvedLimit = Math.Clamp(limit ?? 50, 1, 200);
            await using var connection = ServerDb.Create(metadataDbPath);
            await connection.OpenAsync();
            await using var query = connection.CreateCommand();
            if (auth.Auth is not null)
            {
                // Only the account branch selects note text as column 10. selectsNote guards that
                // read, so the other two ten-column queries are never asked for it.
                query.CommandText =
                    "SELECT id, original_file_name, size_bytes, content_hash, max_downloads, download_count, created_at_utc, expires_at_utc, revoked_at_utc, recipient_email,\n" +
                    "       " + FileTransferNotes.ShareLinkTextSubquery + "\n" +
                    "FROM share_links\n" +
                    "WHERE user_id = @user_id\n" +
                    "ORDER BY created_at_utc DESC\n" +
                    "LIMIT @limit;";
                query.AddParam("@user_id", auth.Auth.UserId);
            }
            else if (!string.IsNullOrWhiteSpace(deviceId))
            {
                query.CommandText =
                    "SELECT id, original_file_name, size_bytes, content_hash, max_downloads, download_count, created_at_utc, expires_at_utc, revoked_at_utc, recipient_email\n" +
                    "FROM share_links\n" +
                    "WHERE device_id = @device_id\n" +
                    "ORDER BY created_at_utc DESC\n" +
                    "LIMIT @limit;";
                query.AddParam("@device_id", deviceId.Trim());
            }
            else
            {
                query.CommandText =
                    "SELECT id, original_file_name, size_bytes, content_hash, max_downloads, download_count, created_at_utc, expires_at_utc, revoked_at_utc, recipient_email\n" +
                    "FROM share_links\n" +
                    "ORDER BY created_at_utc DESC\n" +
                    "LIMIT @limit;";
            }
            query.AddParam("@limit", resolvedLimit);

            // Recipient and note are kept in dictionaries keyed by link id and joined back in
            // during the projection, together with the event statistics.
            var links = new List<ShareLinkRecord>();
            var recipientById = new Dictionary<string, string?>(StringComparer.Ordinal);
            var noteById = new Dictionary<string, string?>(StringComparer.Ordinal);
            var selectsNote = auth.Auth is not null;
            await using (var reader = await query.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    var linkId = reader.GetString(0);
                    links.Add(new ShareLinkRecord(
                        linkId,
                        reader.GetString(1),
                        reader.GetI64(2),
                        reader.GetString(3),
                        reader.IsDBNull(4) ? null : reader.GetI32(4),
                        reader.GetI32(5),
                        reader.GetString(6),
                        reader.GetString(7),
                        reader.IsDBNull(8) ? null : reader.GetString(8),
                        0));
                    recipientById[linkId] = reader.IsDBNull(9) ? null : reader.GetString(9);
                    noteById[linkId] = selectsNote && !reader.IsDBNull(10) ? reader.GetString(10) : null;
                }
            }

            // One batched statistics call covers every listed link. The projection is lazy, so it
            // runs when the response is serialized, after the owner copies have been read on the
            // same open connection.
            var stats = await GetShareEventStatsAsync(metadataDbPath, links.Select(l => l.Id));
            var enriched = links.Select(l =>
            {
                stats.TryGetValue(l.Id, out var linkStats);
                recipientById.TryGetValue(l.Id, out var recipient);
                noteById.TryGetValue(l.Id, out var note);
                return new
                {
                    id = l.Id,
                    original_file_name = l.OriginalFileName,
                    size_bytes = l.SizeBytes,
                    max_downloads = l.MaxDownloads,
                    download_count = l.DownloadCount,
                    created_at_utc = l.CreatedAtUtc,
                    expires_at_utc = l.ExpiresAtUtc,
                    revoked_at_utc = l.RevokedAtUtc,
                    recipient_email = recipient,
                    note_text = note,
                    viewed_count = linkStats.ViewedCount,
                    downloaded_count = linkStats.DownloadedCount,
                    unique_viewers = linkStats.UniqueViewers,
                    unique_downloaders = linkStats.UniqueDownloaders
                };
            });
            // Owner copies exist only for account callers; device-only and tokenless listings
            // return owner_copies as null.
            var ownerAuth = auth.Auth;
            var ownerCopies = ownerAuth is not null
                ? await ShareLinkOwnerCopyStore.ReadAsync(
                    connection, ownerAuth.UserId, ownerAuth.DeviceId,
                    links.Select(link => link.Id), request.HttpContext.RequestAborted)
                : null;
            return Results.Ok(new { links = enriched, owner_copies = ownerCopies });
        });

        // The owner-copy route receives auth and bounded body reading as plain functions, so
        // MapOwnerCopyEndpoint depends on nothing else in Dependencies.
        MapOwnerCopyEndpoint(
            app,
            metadataDbPath,
            request => ResolveShareLinkAuthAsync(request, options.Token, metadataDbPath),
            (body, length, cancellation) => ReadRequestBodyWithLimitAsync(body, length, cancellation));

        // Reports the finalization record for an operation, to account callers only. The operation
        // id must be 16 to 200 characters after trimming, and route must appear exactly once in
        // the query string and parse to a known share-link route.
        app.MapGet("/share-links/lookup", async (
            HttpRequest request,
            string? operationId,
            string? route,
            string? fingerprint,
            string? contentHash,
            string? createdAtUtc,
            bool? includePublicToken) =>
        {
            var auth = await ResolveShareLinkAuthAsync(request, options.Token, metadataDbPath);
            if (!auth.Authorized)
                return auth.ResponseResult!;
            if (auth.Auth is null)
                return Results.Unauthorized();

            var normalizedOperationId = (operationId ?? string.Empty).Trim();
            if (normalizedOperationId.Length is < 16 or > 200)
                return Results.BadRequest(new { error = "invalid_operation_id" });

            // The raw query values are read so the number of route parameters can be counted;
            // sending two or more gives 400.
            var routeValues = request.Query["route"];
            if (routeValues.Count == 0 || string.IsNullOrWhiteSpace(route))
                return Results.BadRequest(new { error = "share_lookup_route_required" });
            if (routeValues.Count != 1)
                return Results.BadRequest(new { error = "invalid_share_lookup_route" });
            if (!SendOperationFingerprint.TryParseShareLinkRoute(route.Trim(), out var parsedRoute))
                return Results.BadRequest(new { error = "invalid_share_lookup_route" });
            var routeName = SendOperationFingerprint.ShareLinkRouteName(parsedRoute);

            var lookup = await shareLinkFinalizationCoordinator.LookupAsync(
                auth.Auth.UserId, routeName, normalizedOperationId, fingerprint,
                request.HttpContext.RequestAborted);
            // For a chunked lookup with a GUID "N" id that found nothing (OutcomeUnknown with
            // "lookup_horizon_unknown"), the lookup is repeated under the owner-scoped id. Begin
            // may stage a chunked upload under either the bare or the scoped id.
            if (routeName == "chunked"
                && Guid.TryParseExact(normalizedOperationId, "N", out _)
                && lookup is not null
                && lookup.Disposition == ShareLinkLookupDisposition.OutcomeUnknown
                && lookup.ReasonCode == "lookup_horizon_unknown")
            {
                // Owner-scoped chunked uploads are recorded under their scoped upload id.
                lookup = await shareLinkFinalizationCoordinator.LookupAsync(
                    auth.Auth.UserId, routeName,
                    ShareLinkEndpoints.OwnerScopedUploadId(auth.Auth.UserId, normalizedOperationId),
                    fingerprint, request.HttpContext.RequestAborted);
            }

            if (lookup.Disposition == ShareLinkLookupDisposition.Conflict)
                return Results.Conflict(new
                {
                    error = "operation_conflict",
                    operation_id = normalizedOperationId,
                    reason_code = lookup.ReasonCode
                });
            // OutcomeUnknown is returned as a 200 with status "outcome-unknown", not as an error,
            // and the reason falls back to "lookup_horizon_unknown" when the lookup carries none.
            if (lookup.Disposition == ShareLinkLookupDisposition.OutcomeUnknown)
                return Results.Ok(new
                {
                    operation_id = normalizedOperationId,
                    status = "outcome-unknown",
                    reason_code = lookup.ReasonCode ?? "lookup_horizon_unknown"
                });

            var record = lookup.Record;
            // An optional contentHash must match the record ignoring case. A mismatch returns 409
            // with reason content_hash_mismatch instead of the record.
            if (!string.IsNullOrWhiteSpace(contentHash)
                && !string.Equals(record.ContentHash, contentHash.Trim(), StringComparison.OrdinalIgnoreCase))
                return Results.Conflict(new
                {
                    error = "operation_conflict",
                    operation_id = normalizedOperationId,
                    reason_code = "content_hash_mismatch"
                });

            // public_token is null unless includePublicToken is true. operation_id echoes the
            // caller's id even when the record was found under the scoped id.
            return Results.Ok(new
            {
                operation_id = normalizedOperationId,
                route = routeName,
                fingerprint = record.Fingerprint,
                status = record.Status,
                activity_id = record.ActivityId,
                original_file_name = record.OriginalFileName,
                size_bytes = record.SizeBytes,
                content_hash = record.ContentHash,
                encryption_version = record.EncryptionVersion,
                created_at_utc = record.CreatedAtUtc,
                expires_at_utc = record.ExpiresAtUtc,
                recipient_email = record.RecipientEmail,
                public_token = includePublicToken.GetValueOrDefault() ? record.PublicToken : null,
                reason_code = record.ReasonCode
            });
        });

        // Account callers can revoke only their own links; callers without an account match by id
        // alone. A link that is already revoked returns 200 already_revoked without writing
        // anything.
        app.MapPost("/share-links/{id}/revoke", async (HttpRequest request, string id) =>
        {
            var auth = await ResolveShareLinkAuthAsync(request, options.Token, metadataDbPath);
            if (!auth.Authorized)
                return auth.ResponseResult!;

            await using var connection = ServerDb.Create(metadataDbPath);
            await connection.OpenAsync();
            await using var query = connection.CreateCommand();
            query.CommandText = auth.Auth is not null
                ? "SELECT id, revoked_at_utc FROM share_links WHERE id = @id AND user_id = @user_id LIMIT 1;"
                : "SELECT id, revoked_at_utc FROM share_links WHERE id = @id LIMIT 1;";
            if (auth.Auth is not null)
                query.AddParam("@user_id", auth.Auth.UserId);
            query.AddParam("@id", id);
            await using (var reader = await query.ExecuteReaderAsync())
            {
                if (!await reader.ReadAsync())
                    return Results.NotFound(new { error = "share_link_not_found", id });
                if (!reader.IsDBNull(1))
                    return Results.Ok(new { status = "already_revoked", id });
            }

            // Setting revoked_at_utc and deleting the link's note commit in one transaction, so
            // the note cannot outlive the revocation. The stored payload is left for
            // CleanupExpiredAsync, which selects revoked rows.
            await using (var transaction = await connection.BeginTransactionAsync())
            {
                await using var update = connection.CreateCommand();
                update.Transaction = transaction;
                update.CommandText = "UPDATE share_links SET revoked_at_utc = @now WHERE id = @id;";
                update.AddParam("@id", id);
                update.AddParam("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
                await update.ExecuteNonQueryAsync();
                await FileTransferNotes.DeleteShareLinkNoteAsync(connection, id, transaction);
                await transaction.CommitAsync();
            }

            Serilog.Log.Information("Lifecycle: {Event} {LinkId} {Status}", "share_link_revoked", id, "ok");
            return Results.Ok(new { status = "revoked", id });
        });

        // Visibility follows the same ownership query as revoke: a link the caller cannot see
        // gives 404. Otherwise every event is returned with its type, recipient, hashed IP and
        // time.
        app.MapGet("/share-links/{id}/events", async (HttpRequest request, string id) =>
        {
            var auth = await ResolveShareLinkAuthAsync(request, options.Token, metadataDbPath);
            if (!auth.Authorized)
                return auth.ResponseResult!;

            await using var connection = ServerDb.Create(metadataDbPath);
            await connection.OpenAsync();
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = auth.Auth is not null
                ? "SELECT id FROM share_links WHERE id = @id AND user_id = @user_id LIMIT 1;"
                : "SELECT id FROM share_links WHERE id = @id LIMIT 1;";
            if (auth.Auth is not null)
                cmd.AddParam("@user_id", auth.Auth.UserId);
            cmd.AddParam("@id", id);
            var scalar = await cmd.ExecuteScalarAsync();
            if (scalar is null)
                return Results.NotFound(new { error = "share_link_not_found", id });

            var events = await GetShareEventsAsync(metadataDbPath, id);
            return Results.Ok(new
            {
                id,
                events = events.Select(shareEvent => new
                {
                    type = shareEvent.Type,
                    recipient_email = shareEvent.RecipientEmail,
                    ip_hash = shareEvent.IpHash,
                    at_utc = shareEvent.AtUtc
                })
            });
        });

        // Deletes an upload's staged metadata and chunks, then releases its durable hold. It
        // returns true only when the staging prefix lists empty afterwards and, with a store, the
        // release call has run. Every failure leaves the hold in place, so the upload's bytes stay
        // counted.
        async Task<bool> TryCleanupCompletedShareUploadAsync(
            string uploadId, int? totalChunks, bool committedMetadataProven = false)
        {
            try
            {
                // The durable fence must be won before anything is deleted. When the caller has
                // proven committed metadata and cleanup reports InProgress, it marks cleanup
                // pending and tries again; CleanupPending then counts as holding the fence only in
                // that proven case.
                if (durableUploadReservationStore is not null)
                {
                    var cleanup = await durableUploadReservationStore.TryBeginCleanupAsync(
                        ShareChunkedReservationScope, uploadId, CancellationToken.None);
                    if (committedMetadataProven && cleanup == DurableUploadCleanupDisposition.InProgress)
                    {
                        await durableUploadReservationStore.MarkCleanupPendingAsync(
                            ShareChunkedReservationScope, uploadId, CancellationToken.None);
                        cleanup = await durableUploadReservationStore.TryBeginCleanupAsync(
                            ShareChunkedReservationScope, uploadId, CancellationToken.None);
                    }
                    var fenceAcquired = cleanup is DurableUploadCleanupDisposition.Acquired
                            or DurableUploadCleanupDisposition.Released
                        || (committedMetadataProven && cleanup == DurableUploadCleanupDisposition.CleanupPending);
                    if (!fenceAcquired)
                    {
                        app.Logger.LogWarning(
                            "Share-upload cleanup did not acquire its durable fence; quota hold retained uploadId={UploadId} disposition={Disposition}",
                            uploadId, cleanup);
                        return false;
                    }
                }

                // With a known chunk count the names are computed: the metadata blob first, then
                // indices 0..totalChunks-1. Without one, the prefix is listed and the metadata
                // blob is still deleted first, then the rest in ordinal order. Removing metadata
                // first makes chunk PUTs for this upload return 404 during the deletes.
                // CancellationToken.None keeps an aborted request from stopping cleanup midway.
                if (totalChunks.HasValue)
                {
                    await stagedBlobStorage.DeleteIfExistsAsync(ShareUploadMetaBlob(uploadId), CancellationToken.None);
                    for (var index = 0; index < totalChunks.Value; index++)
                        await stagedBlobStorage.DeleteIfExistsAsync(ShareUploadChunkBlob(uploadId, index), CancellationToken.None);
                }
                else
                {
                    var staged = await stagedBlobStorage.ListAsync(ShareUploadDirPrefix(uploadId), CancellationToken.None);
                    var metaBlob = ShareUploadMetaBlob(uploadId);
                    foreach (var item in staged
                        .OrderBy(item => string.Equals(item.BlobName, metaBlob, StringComparison.Ordinal) ? 0 : 1)
                        .ThenBy(item => item.BlobName, StringComparer.Ordinal))
                    {
                        await stagedBlobStorage.DeleteIfExistsAsync(item.BlobName, CancellationToken.None);
                    }
                }

                // A second listing confirms that the prefix is empty. Any blob still listed keeps
                // the hold and marks cleanup pending instead of releasing.
                var remaining = await stagedBlobStorage.ListAsync(ShareUploadDirPrefix(uploadId), CancellationToken.None);
                if (remaining.Count != 0)
                {
                    if (durableUploadReservationStore is not null)
                        await durableUploadReservationStore.MarkCleanupPendingAsync(
                            ShareChunkedReservationScope, uploadId, CancellationToken.None);
                    return false;
                }

                if (durableUploadReservationStore is not null)
                    await durableUploadReservationStore.ReleaseAfterCleanupAsync(
                        ShareChunkedReservationScope, uploadId, CancellationToken.None);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception is logged and the reservation is marked cleanup pending on a
                // best-effort basis. A failure of that mark is logged as well, and the method
                // returns false rather than throwing.
                app.Logger.LogWarning(ex,
                    "Completed share-upload staging cleanup was not confirmed; quota hold retained uploadId={UploadId}",
                    uploadId);
                if (durableUploadReservationStore is not null)
                {
                    try
                    {
                        await durableUploadReservationStore.MarkCleanupPendingAsync(
                            ShareChunkedReservationScope, uploadId, CancellationToken.None);
                    }
                    catch (Exception markEx)
                    {
                        app.Logger.LogWarning(markEx,
                            "Completed share-upload cleanup state could not be updated; quota hold remains uploadId={UploadId}",
                            uploadId);
                    }
                }
                return false;
            }
        }

        // A released reservation may reopen only when it exists, has status "released", belongs to
        // this user, was created within the last 30 days, and no chunked finalization is found for
        // it.
        async Task<bool> CanReopenReleasedUploadAsync(
            DurableUploadReservationStore store, string userId, string operationId, string uploadId, CancellationToken ct)
        {
            var snapshot = await store.GetSnapshotAsync(ShareChunkedReservationScope, uploadId, ct);
            if (snapshot is null
                || snapshot.Status != "released"
                || !string.Equals(snapshot.UserId, userId, StringComparison.Ordinal)
                || snapshot.CreatedAtUtc < DateTimeOffset.UtcNow.AddDays(-30))
                return false;
            return await NoCompletedChunkedFinalizationPresentAsync(userId, operationId, uploadId, ct);
        }

        // Checks the bare operation id and, when it differs, the scoped upload id. Only a lookup
        // returning OutcomeUnknown with reason "lookup_horizon_unknown" counts as nothing found. A
        // null result, a found record or any other reason returns false, so an uncertain lookup
        // refuses the reopen.
        async Task<bool> NoCompletedChunkedFinalizationPresentAsync(
            string userId, string operationId, string uploadId, CancellationToken ct)
        {
            var candidates = uploadId == operationId
                ? new[] { operationId }
                : new[] { operationId, uploadId };
            foreach (var candidate in candidates)
            {
                var lookup = await shareLinkFinalizationCoordinator.LookupAsync(
                    userId, "chunked", candidate, null, ct);
                if (lookup is null
                    || lookup.Disposition != ShareLinkLookupDisposition.OutcomeUnknown
                    || lookup.ReasonCode != "lookup_horizon_unknown")
                    return false;
            }
            return true;
        }

        // Reserved bytes are size plus metadata length, saturating at long.MaxValue. The global
        // cap is MaxTotalStagedBytes, or 0 when that is not positive. Expiry is CreatedAtUtc plus
        // UploadSessionTtlHours, with a negative TTL treated as 0. An unparsable creation time
        // falls back to now, so a 24-hour TTL then expires a day after this call.
        DurableUploadReservationRequest ReservationRequest(
            ShareLinkUploadMeta meta, long metadataBlobBytes, long userLimitBytes)
        {
            var createdAt = DateTimeOffset.TryParse(meta.CreatedAtUtc, out var parsed)
                ? parsed
                : DateTimeOffset.UtcNow;
            var reservedBytes = meta.SizeBytes > long.MaxValue - metadataBlobBytes
                ? long.MaxValue
                : meta.SizeBytes + metadataBlobBytes;
            return new DurableUploadReservationRequest(
                ShareChunkedReservationScope,
                meta.UploadId,
                meta.UserId,
                ShareLinkEndpoints.ComputeShareUploadFingerprint(meta),
                meta.SizeBytes,
                reservedBytes,
                userLimitBytes,
                options.MaxTotalStagedBytes > 0 ? options.MaxTotalStagedBytes : 0,
                createdAt.AddHours(Math.Max(0, options.UploadSessionTtlHours)),
                null);
        }
    }

    /// <summary>
    /// Forwards to the coordinator, so begin and lookup derive the same scoped id.
    /// </summary>
    private static string OwnerScopedUploadId(string userId, string operationId) =>
        ShareLinkFinalizationCoordinator.OwnerScopedUploadId(userId, operationId);

    /// <summary>
    /// Returns null for JSON that cannot be parsed and records a notice. Begin treats null as a
    /// conflict under the scoped id and as no match under the bare id.
    /// </summary>
    private static ShareLinkUploadMeta? TryReadUploadMetaForBegin(byte[] bytes)
    {
        try
        {
            return JsonSerializer.Deserialize<ShareLinkUploadMeta>(bytes);
        }
        catch (JsonException)
        {
            Telemetry.CaptureNotice(
                "Share-link upload metadata is unreadable during retry.",
                "share_links",
                new[] { "share-link-upload-metadata-unreadable" });
            return null;
        }
    }

    /// <summary>
    /// Sweeps expired or revoked links and returns their stored blob names. Each link is processed
    /// in its own transaction that tags its committed finalizations, deletes its note, queues its
    /// payload for deletion and deletes its row. A failure partway through leaves the earlier links
    /// fully processed.
    /// </summary>
    internal static async Task<List<string>> CleanupExpiredAsync(string dbPath)
    {
        // For a non-Postgres backend, a missing database file is treated as nothing to sweep, and
        // an empty list is returned without opening a connection.
        if (ServerDb.Backend != VellaTor.Core.Data.DbBackend.Postgres && !File.Exists(dbPath))
            return new List<string>();

        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();

        if (!await VellaTor.Server.Data.DbDialect.TableExistsAsync(connection, "share_links"))
            return new List<string>();

        // Expiry is compared against this round-trip "O" string, the same format the other routes
        // write.
        var now = DateTimeOffset.UtcNow.UtcDateTime.ToString("O");

        var toDelete = new List<(string Id, string BlobName, string TerminalReason, string OwnerUserId, long SizeBytes)>();
        await using (var query = connection.CreateCommand())
        {
            query.CommandText =
                "SELECT id, stored_file_name, user_id, size_bytes,\n" +
                "       CASE WHEN revoked_at_utc IS NOT NULL THEN 'share_link_revoked'\n" +
                "            ELSE 'share_link_expired' END\n" +
                "FROM share_links\n" +
                "WHERE expires_at_utc < @now\n" +
                "   OR revoked_at_utc IS NOT NULL;";
            query.AddParam("@now", now);
            await using var reader = await query.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // The tuple order differs from the column order: column 4 (the terminal reason)
                // comes before column 2 (the owner).
                toDelete.Add((
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(4),
                    reader.GetString(2),
                    reader.GetInt64(3)));
            }
        }

        // A blob name is added only after its transaction commits, so the returned list holds
        // exactly the links whose rows were deleted.
        var blobNames = new List<string>(toDelete.Count);
        foreach (var item in toDelete)
        {
            await using var transaction = await connection.BeginTransactionAsync();
            // Committed finalization records for the link keep last_error set to why the link
            // ended, either share_link_expired or share_link_revoked.
            await using (var retain = connection.CreateCommand())
            {
                retain.Transaction = transaction;
                retain.CommandText = """
                    UPDATE share_link_finalizations
                    SET last_error = @terminal_reason
                    WHERE link_id = @link_id AND status = 'committed';
                    """;
                retain.AddParam("@terminal_reason", item.TerminalReason);
                retain.AddParam("@link_id", item.Id);
                await retain.ExecuteNonQueryAsync();
            }
            await FileTransferNotes.DeleteShareLinkNoteAsync(
                connection, item.Id, transaction);
            // The stored blob is queued with its owner and size in the same transaction as the row
            // delete, so neither change commits without the other.
            await RelayPayloadDeletionStore.EnqueueAsync(
                connection,
                transaction,
                item.BlobName,
                item.OwnerUserId,
                item.SizeBytes,
                DateTimeOffset.UtcNow);
            await using (var delete = connection.CreateCommand())
            {
                delete.Transaction = transaction;
                delete.CommandText = "DELETE FROM share_links WHERE id = @id;";
                delete.AddParam("@id", item.Id);
                await delete.ExecuteNonQueryAsync();
            }
            await transaction.CommitAsync();
            blobNames.Add(item.BlobName);
        }

        // Finalization records are retained for 30 days and until their payload
        // deletion has completed.
        var finalizationAuthorityCutoff = DateTimeOffset.UtcNow.AddDays(-30).UtcDateTime.ToString("O");
        // Only direct and chunked records in committed, failed or cleanup_pending status are
        // eligible. Their age is taken from expires_at_utc, or from created_at_utc when that is
        // null, and a record with neither is never purged.
        await using (var finalizations = connection.CreateCommand())
        {
            finalizations.CommandText = """
                DELETE FROM share_link_finalizations
                WHERE route IN ('direct', 'chunked')
                  AND status IN ('committed', 'failed', 'cleanup_pending')
                  AND COALESCE(expires_at_utc, created_at_utc) IS NOT NULL
                  AND COALESCE(expires_at_utc, created_at_utc) < @cutoff
                  AND NOT EXISTS (
                      SELECT 1 FROM relay_payload_deletion_receipts receipt
                      WHERE receipt.stored_file_name = share_link_finalizations.stored_file_name
                        AND receipt.completed_at_utc IS NULL
                  );
                """;
            finalizations.AddParam("@cutoff", finalizationAuthorityCutoff);
            await finalizations.ExecuteNonQueryAsync();
        }

        return blobNames;
    }

    /// <summary>
    /// Fields are written in a fixed order with explicit nulls, then hashed with SHA-256 and
    /// hex-encoded in upper case. CreatedAtUtc and OperationId are left out, so two begins with
    /// identical settings produce the same fingerprint.
    /// </summary>
    private static string ComputeShareUploadFingerprint(ShareLinkUploadMeta meta)
    {
        using var Stream = new MemoryStream();
        using (var Writer = new Utf8JsonWriter(Stream))
        {
            Writer.WriteStartObject();
            Writer.WriteString("uploadId", meta.UploadId);
            Writer.WriteString("userId", meta.UserId);
            Writer.WriteString("deviceId", meta.DeviceId);
            Writer.WriteString("fileName", meta.FileName);
            Writer.WriteNumber("sizeBytes", meta.SizeBytes);
            Writer.WriteNumber("chunkSizeBytes", meta.ChunkSizeBytes);
            Writer.WriteNumber("totalChunks", meta.TotalChunks);
            Writer.WriteNumber("expiresInHours", meta.ExpiresInHours);
            if (meta.MaxDownloads is { } MaxDownloads) Writer.WriteNumber("maxDownloads", MaxDownloads);
            else Writer.WriteNull("maxDownloads");
            if (meta.RecipientEmail is null) Writer.WriteNull("recipientEmail");
            else Writer.WriteString("recipientEmail", meta.RecipientEmail);
            if (meta.ContentHash is null) Writer.WriteNull("contentHash");
            else Writer.WriteString("contentHash", meta.ContentHash);
            Writer.WriteNumber("encryptionVersion", meta.EncryptionVersion);
            Writer.WriteEndObject();
        }
        return Convert.ToHexString(SHA256.HashData(Stream.ToArray()));
    }

    /// <summary>
    /// Lets an account caller with a non-revoked device store a small JSON copy for a link id.
    /// Content-Length must be declared and lie in 1..49,152 bytes (48 KiB), and the id may have at
    /// most 512 characters. The body must parse with case-insensitive property names and pass
    /// protocol validation. The route returns 204 when stored and 404 when the store declines.
    /// </summary>
    public static void MapOwnerCopyEndpoint(
        WebApplication app, string databasePath,
        Func<HttpRequest, Task<(bool Authorized, IResult? ResponseResult, AuthAccessValidation? Auth)>>
            resolveAuth,
        Func<Stream, long, CancellationToken, Task<byte[]?>> readBody)
    {
        app.MapPut("/share-links/{id}/owner-copy",
            async (HttpRequest request, string id) =>
            {
                var (authorized, responseResult, auth) = await resolveAuth(request);
                // A failed auth without a prepared response falls back to 401. Device-only callers
                // (auth null) are also refused.
                if (!authorized) return responseResult ?? Results.Unauthorized();
                if (auth is null || auth.DeviceRevoked) return Results.Unauthorized();
                if (id.Length > 512 || !request.ContentLength.HasValue
                    || request.ContentLength.Value <= 0
                    || request.ContentLength.Value > 48 * 1024)
                    return Results.BadRequest(new { error = "invalid_share_link_owner_copy" });
                var bytes = await readBody(
                    request.Body, request.ContentLength.Value, request.HttpContext.RequestAborted);
                ShareLinkOwnerCopy? payload;
                try { payload = bytes is null ? null
                    : JsonSerializer.Deserialize<ShareLinkOwnerCopy>(
                        bytes, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
                catch (JsonException) { payload = null; }
                if (!ShareLinkOwnerCopyProtocol.IsValid(payload))
                    return Results.BadRequest(new { error = "invalid_share_link_owner_copy" });
                await using var db = ServerDb.Create(databasePath);
                await db.OpenAsync(request.HttpContext.RequestAborted);
                var Stored = await ShareLinkOwnerCopyStore.PutAsync(
                    db, auth.UserId, auth.DeviceId, id, payload!,
                    request.HttpContext.RequestAborted);
                return Stored ? Results.NoContent() : Results.NotFound();
            });
    }
}
