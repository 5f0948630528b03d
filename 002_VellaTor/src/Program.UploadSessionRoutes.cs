/*
 * Serves the relay's changelog acknowledgement, a HEAD probe that reports whether a staged blob
 * can be served, and the create, read and abort routes for chunked upload sessions. Every route
 * checks the request token before loading anything, then checks that the record or session belongs
 * to the caller. Session creation holds a lease keyed by folder id and re-checks the write token
 * under it. It then either re-attaches a known operation id or admits a new session through a
 * durable reservation that writes the session row in its own transaction, with one
 * eviction-and-retry pass when quota is exceeded. Abort holds a lease keyed by organisation,
 * adopts the session's reservation, begins cleanup and deletes the staged chunks.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.WebSockets;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.RateLimiting;
using VellaTor.Core.Auth;
using VellaTor.Core.Data;
using VellaTor.Core.Quota;
using VellaTor.Core.Storage;
using VellaTor.Server;
using Serilog;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;
using Serilog.Sinks.Grafana.Loki;
using Microsoft.AspNetCore.Hosting.Server;

internal partial class Program
{
/// <summary>
/// Maps /changelog/ack, HEAD /blobs/{id} and the /upload-sessions routes (create, read, cancel).
/// </summary>
internal static void MapUploadSessionRoutes(WebApplication app)
{
// The token gate runs first; only then are relay bearer claims validated and bound to the device
// id in the body.
app.MapPost("/changelog/ack", async (HttpRequest request, ChangeAckRequest payload) =>
{
    var unauthorized = await RequireTokenAsync(request, options.Token, metadataDbPath);
    if (unauthorized is not null)
    {
        return unauthorized;
    }

    var relayBearer = GetRelayBearerAccessToken(request);
    // A missing or blank bearer passes null claims, so the security policy alone decides whether
    // that request counts as authenticated.
    AuthAccessValidation? accessClaims = string.IsNullOrWhiteSpace(relayBearer)
        ? null
        : await TryGetValidatedRelayAccessAsync(metadataDbPath, relayBearer, DateTimeOffset.UtcNow);
    var authDecision = EndpointSecurityPolicy.AuthorizeChangeAcknowledgement(accessClaims, payload.DeviceId);
    if (!authDecision.Authenticated)
    {
        return Results.Unauthorized();
    }
    // Authenticated but bound to another device gives the mismatch response, not 401, so the two
    // failures stay distinct.
    if (!authDecision.Authorized)
    {
        return EndpointSecurityResponses.DeviceSessionMismatch(authDecision.DeviceId);
    }

    // The cursor is stored under the device id from the policy decision, not the raw payload
    // field.
    var deviceId = authDecision.DeviceId;
    // Zero is a valid cursor; only negative values are refused, and this happens before any write.
    if (payload.Cursor < 0)
    {
        return Results.BadRequest("cursor must be >= 0");
    }

    await AckChangelogCursorAsync(metadataDbPath, deviceId, payload.Cursor);

    return Results.Ok(new
    {
        status = "ok",
        deviceId,
        cursor = payload.Cursor,
        timestamp = DateTimeOffset.UtcNow
    });
}).RequireRateLimiting(PerIdentityRateLimitPolicyName);

// Runs when a record's staged bytes cannot be served. The counter and warning fire only when the
// ledger says the blob can be restaged. The restage request and the coalescer invalidation for the
// folder happen in every case.
async Task HandleUnavailableStagedBlobAsync(FileRecord record)
{
    var restageable = await StagedLedger.EnsureMissingBlobIsRestageableAsync(
        metadataDbPath,
        record.Id,
        record.StoredFileName,
        record.Size);
    if (restageable)
    {
        Interlocked.Increment(ref stagedBlobsExpiredRepairCounter);
        app.Logger.LogWarning(
            "Relay blob unavailable recordId={RecordId} folderId={FolderId}; donor restage is now actionable",
            record.Id,
            record.FolderId);
    }

    await StagedLedger.MarkRestageRequestedAsync(metadataDbPath, record.Id, DateTimeOffset.UtcNow);
    RestageNeededCoalescer.Invalidate(record.FolderId);
}

// Duplicates are removed by exact, ordinal record id, so a record listed twice is handled once,
// using its first occurrence.
async Task HandleUnavailableStagedBlobsAsync(IEnumerable<FileRecord> records)
{
    foreach (var record in records.DistinctBy(item => item.Id, StringComparer.Ordinal))
    {
        await HandleUnavailableStagedBlobAsync(record);
    }
}

// Answers HEAD with length and content type but no body; a missing record, a deleted record and
// one outside the caller's organisation all get the same 404.
app.MapMethods("/blobs/{id}", new[] { HttpMethods.Head }, async (HttpRequest request, string id) =>
{
    var unauthorized = await RequireTokenAsync(request, options.Token, metadataDbPath);
    if (unauthorized is not null)
    {
        return unauthorized;
    }

    var record = await GetFileAsync(metadataDbPath, id);
    if (record is null || record.IsDeleted || !IsAuthorizedForRelay(record, GetAuthenticatedOrganisation(request)))
    {
        return Results.NotFound();
    }

    try
    {
        // The lease is a using declaration, so it is held through the status, descriptor and
        // package lookups and released when the try block exits, including early returns.
        using var lifecycleLease = await PackageObjectStore.AcquireLifecycleLeaseAsync(
            record.StoredFileName,
            request.HttpContext.RequestAborted);
        var status = await StagedLedger.GetStatusAsync(metadataDbPath, record.Id);
        // The status must equal "staged" exactly (ordinal, case-sensitive); any other status is
        // handled as an unavailable blob before the 404.
        if (!string.Equals(status, "staged", StringComparison.Ordinal))
        {
            await HandleUnavailableStagedBlobAsync(record);
            return Results.NotFound();
        }

        var descriptor = await stagedBlobStorage.GetDescriptorAsync(
            record.StoredFileName,
            request.HttpContext.RequestAborted);
        if (descriptor is null)
        {
            await HandleUnavailableStagedBlobAsync(record);
            return Results.NotFound();
        }

        var package = await PackageObjectStore.LoadAsync(metadataDbPath, record.Id);
        // When the stored name marks the blob as package-backed, a missing package row counts as
        // unavailable even though a descriptor exists.
        if (package is null && IsAuthoritativePackageBlobMarker(record.StoredFileName))
        {
            await HandleUnavailableStagedBlobAsync(record);
            return Results.NotFound();
        }
        // Accept-Ranges is advertised only for plain blobs; a package-backed response omits it.
        if (package is null)
        {
            request.HttpContext.Response.Headers["Accept-Ranges"] = "bytes";
        }
        // The package length wins when present; for example, a package of 10,485,760 bytes reports
        // that length whatever the descriptor says.
        request.HttpContext.Response.ContentLength = package?.LengthBytes ?? descriptor.LengthBytes;
        request.HttpContext.Response.ContentType = "application/octet-stream";
        return Results.Ok();
    }
    catch (HttpRequestException ex) when (IsTransientObjectStoreFailure(ex))
    {
        // Only failures that IsTransientObjectStoreFailure accepts are caught here; any other
        // HttpRequestException propagates. The caught case counts an error, logs the upstream
        // status and returns a retryable unavailable response.
        Interlocked.Increment(ref errorsCounter);
        Log.Warning(
            "Relay blob read dependency unavailable; upstream HTTP status {Status}",
            ex.StatusCode);
        return TransientServiceUnavailable(
            request,
            "The relay blob storage is temporarily unavailable. Please retry.");
    }
});

// Creates or re-attaches an upload session. Cheap input checks run before the folder lease is
// taken; the quota admission runs under it.
app.MapPost("/upload-sessions", async (HttpRequest request, CreateUploadSessionRequest payload) =>
{
    var unauthorized = await RequireWriteTokenAsync(request, options.Token, metadataDbPath);
    if (unauthorized is not null)
    {
        return unauthorized;
    }

    // A null path becomes empty, and normalization yielding an empty string also means the path
    // was rejected.
    var relativePath = ServerHelpers.NormalizeRelativePath(payload.RelativePath ?? string.Empty);
    if (relativePath.Length == 0)
    {
        return Results.BadRequest("Invalid relativePath");
    }

    // Oversized uploads and negative sizes return 413 (a zero-byte upload, such as a folder's
    // directory marker, is a session of no chunks).
    if (payload.SizeBytes < 0 || payload.SizeBytes > options.MaxUploadBytes)
    {
        return Results.Json(new
        {
            error = "upload_limit_exceeded",
            limitType = "max_upload_size_exceeded",
            limit = options.MaxUploadBytes,
            attempted = payload.SizeBytes
        }, statusCode: StatusCodes.Status413PayloadTooLarge);
    }

    // The folder id also keys the creation lease below, so concurrent creates in one folder are
    // serialized.
    var folderId = GetRequestFolderId(request);
    var contentHash = payload.ContentHash?.Trim();
    // The hash is trimmed before validation and upper-cased only when stored, so lower-case input
    // is accepted.
    if (!ServerHelpers.IsSha256Hex(contentHash))
    {
        return Results.BadRequest("contentHash must be a SHA-256 hex string");
    }

    // An omitted chunk size defaults to 4 * 1024 * 1024 = 4,194,304 bytes, and the same bounds
    // apply to it. If MaxUploadChunkBytes is set below that, a request without a chunk size fails
    // here.
    var chunkSizeBytes = payload.ChunkSizeBytes ?? 4L * 1024 * 1024;
    if (chunkSizeBytes <= 0 || chunkSizeBytes > options.MaxUploadChunkBytes)
    {
        return Results.BadRequest($"chunkSizeBytes must be between 1 and {options.MaxUploadChunkBytes}");
    }

    // The operation id is the idempotency key. A blank one becomes a fresh 32-hex-character GUID,
    // so that request can never match an existing session.
    var operationId = string.IsNullOrWhiteSpace(payload.OperationId)
        ? Guid.NewGuid().ToString("N")
        : payload.OperationId.Trim();

    UploadSessionRecord session;
    // The lease is released in the finally block, so every return, and the conflict mapping, frees
    // it.
    var createSessionLease = await locker.WaitAsync(folderId);
    try
    {
        // Re-validate locally under the authenticated organisation's write lease.
        unauthorized = await RequireWriteTokenAsync(request, options.Token, metadataDbPath);
        if (unauthorized is not null)
        {
            return unauthorized;
        }

        // Whether a session already exists for this operation decides between the replay path and
        // the new-admission path.
        var existingForOperation = await GetUploadSessionByOperationIdAsync(metadataDbPath, operationId);
        if (existingForOperation is null)
        {
            // The open-session cap applies only to new operations, so a retry of an existing one
            // is never refused by it. With a cap of 100 and 100 sessions open, a new request gets
            // 429.
            var openSessions = CountOpenUploadSessions(metadataDbPath);
            if (openSessions >= options.MaxOpenUploadSessions)
            {
                return Results.Json(new
                {
                    error = "too_many_open_upload_sessions",
                    currentOpenSessions = openSessions,
                    maxOpenSessions = options.MaxOpenUploadSessions
                }, statusCode: StatusCodes.Status429TooManyRequests);
            }
        }

        // An absent type defaults to "full". The value is compared after trimming and
        // lower-casing, so " Delta " is accepted.
        var transferType = string.IsNullOrWhiteSpace(payload.TransferType)
            ? "full"
            : payload.TransferType.Trim().ToLowerInvariant();
        if (transferType is not ("full" or "delta"))
        {
            return Results.BadRequest("transferType must be 'full' or 'delta'");
        }

        string? baseBlobHash = null;
        long fullSizeBytes = 0;
        if (transferType == "delta")
        {
            // For delta transfers the base hash is upper-cased before validation and the full size
            // must be positive. For full transfers these stay null and 0.
            baseBlobHash = payload.BaseBlobHash?.Trim()?.ToUpperInvariant();
            if (!ServerHelpers.IsSha256Hex(baseBlobHash))
            {
                return Results.BadRequest("baseBlobHash must be a SHA-256 hex string for delta transfers");
            }
            fullSizeBytes = payload.FullSizeBytes ?? 0;
            if (fullSizeBytes <= 0)
            {
                return Results.BadRequest("fullSizeBytes must be > 0 for delta transfers");
            }
        }

        // The device header is used to resolve the owning user; when no user resolves, quota is
        // charged to the "anonymous-relay" sentinel.
        var requestDeviceId = request.Headers["X-Device-Id"].FirstOrDefault()?.Trim();
        var userId = await ResolveUploadUserIdAsync(metadataDbPath, requestDeviceId);
        var reservationUserId = userId ?? "anonymous-relay";

        // Replay path: the existing session's stored user is preferred over the one just resolved,
        // and no quota admission is run again before the staging reservation is recreated.
        if (existingForOperation is not null)
        {
            session = await GetOrCreateUploadSessionByOperationIdAsync(
                metadataDbPath,
                operationId,
                folderId,
                relativePath,
                string.IsNullOrWhiteSpace(payload.OriginalFileName)
                    ? Path.GetFileName(relativePath)
                    : payload.OriginalFileName,
                contentHash.ToUpperInvariant(),
                payload.SizeBytes,
                chunkSizeBytes,
                transferType,
                baseBlobHash,
                fullSizeBytes,
                existingForOperation.UserId ?? reservationUserId);
            await CreateBlobStagingReservationAsync(
                metadataDbPath,
                session,
                request.HttpContext.RequestAborted);
        }
        else
        {
            // The user is charged logical bytes and the relay physical bytes. A 1 MB delta against
            // a 50 MB file reserves 50 MB for the user and 51 MB globally, the sum taken with
            // AddSaturating.
            var reservedBytes = transferType == "delta" ? fullSizeBytes : payload.SizeBytes;
            var reservedPhysicalGlobalBytes = transferType == "delta"
                ? AddSaturating(fullSizeBytes, payload.SizeBytes)
                : payload.SizeBytes;
            var user = await GetUserByIdAsync(metadataDbPath, reservationUserId);
            var effectiveQuota = EffectiveRelayQuotaBytes(user, options.RelayQuotaBytes);
            // The fingerprint carries every semantic field of the session, so the store can tell a
            // true replay of this operation id from one reused with different parameters.
            var reservationRequest = new DurableUploadReservationRequest(
                Scope: "sync-upload-session",
                OperationId: operationId,
                UserId: reservationUserId,
                Fingerprint: BuildUploadSessionSemanticKey(
                    reservationUserId,
                    folderId,
                    relativePath,
                    contentHash,
                    payload.SizeBytes,
                    chunkSizeBytes,
                    transferType,
                    baseBlobHash,
                    fullSizeBytes),
                UserBytes: reservedBytes,
                GlobalBytes: reservedPhysicalGlobalBytes,
                UserLimitBytes: effectiveQuota,
                GlobalLimitBytes: options.MaxTotalStagedBytes,
                ExpiresAtUtc: DateTimeOffset.UtcNow.AddHours(options.UploadSessionTtlHours));

            // The id and creation time are fixed once, before any attempt, so both reservation
            // attempts below propose the same session identity.
            var proposedSessionId = Guid.NewGuid().ToString("N");
            var proposedSessionCreatedAtUtc = DateTimeOffset.UtcNow;
            // Set only by the insert callback when the store runs it; left null otherwise, which
            // is checked after admission.
            UploadSessionRecord? reservedSession = null;
            // The user's committed bytes (less what this path's new version replaces, plus share-link
            // and retained contact-batch bytes) and the relay's, read inside the admission.
            async Task<DurableUploadCommittedUsage> MeasureCommittedUsageAsync(
                System.Data.Common.DbConnection connection,
                System.Data.Common.DbTransaction transaction,
                CancellationToken cancellationToken)
            {
                // The user's retained contact-batch bytes are looked up by user id, and passing
                // null gives the relay-wide total. The first feeds the user figure and the second
                // the global one.
                var contactUserBytes = await VellaTor.Server.Transfers.ManualContactBatchMaintenance.GetRetainedBytesAsync(connection, transaction, reservationUserId, cancellationToken);
                var contactGlobalBytes = await VellaTor.Server.Transfers.ManualContactBatchMaintenance.GetRetainedBytesAsync(connection, transaction, null, cancellationToken);
                return new DurableUploadCommittedUsage(
                    AddSaturating(
                        QuotaGate.EffectiveStagedBytes(
                            GetUserAbsoluteStorageBytes(metadataDbPath, reservationUserId, contactUserBytes),
                            GetReplaceableStagedBytes(metadataDbPath, reservationUserId, folderId, relativePath)),
                        GetUserShareLinkBytes(metadataDbPath, reservationUserId)),
                    AddSaturating(GetStagedLedgerBytes(metadataDbPath), contactGlobalBytes));
            }

            // The session row is written in the reservation's own transaction, so a granted hold
            // always has its session and a refused one leaves none.
            async Task InsertReservedSessionAsync(
                System.Data.Common.DbConnection connection,
                System.Data.Common.DbTransaction transaction,
                CancellationToken cancellationToken)
            {
                reservedSession = await GetOrCreateUploadSessionAsync(
                    connection,
                    transaction,
                    proposedSessionId,
                    operationId,
                    folderId,
                    relativePath,
                    string.IsNullOrWhiteSpace(payload.OriginalFileName)
                        ? Path.GetFileName(relativePath)
                        : payload.OriginalFileName,
                    contentHash.ToUpperInvariant(),
                    payload.SizeBytes,
                    chunkSizeBytes,
                    transferType,
                    baseBlobHash,
                    fullSizeBytes,
                    reservationUserId,
                    proposedSessionCreatedAtUtc,
                    cancellationToken);
            }

            // First admission attempt; its disposition decides whether eviction is tried.
            var durableReservation = await durableUploadReservationStore.TryReserveAsync(
                reservationRequest,
                MeasureCommittedUsageAsync,
                request.HttpContext.RequestAborted,
                InsertReservedSessionAsync,
                false,
                null);

            // On a quota refusal, the overflow is measured from ledger figures, eviction is run
            // for it, and admission is tried exactly once more.
            if (durableReservation.Disposition is
                DurableUploadReservationDisposition.UserQuotaExceeded or
                DurableUploadReservationDisposition.GlobalCapExceeded)
            {
                var isAnonymous = string.Equals(
                    reservationUserId,
                    "anonymous-relay",
                    StringComparison.Ordinal);
                // The anonymous sentinel is measured against global reserved bytes. A named user
                // is measured by staged bytes less what this path's new version would replace,
                // with protected non-TTL bytes counted separately.
                var staleUserOccupancy = isAnonymous
                    ? GetGlobalReservedBytes(metadataDbPath)
                    : QuotaGate.EffectiveStagedBytes(
                        GetStagedBytesForUser(metadataDbPath, reservationUserId),
                        GetReplaceableStagedBytes(metadataDbPath, reservationUserId, folderId, relativePath));
                var protectedUserBytes = isAnonymous
                    ? 0L
                    : GetProtectedNonTtlStagedBytesForUser(metadataDbPath, reservationUserId);
                var userOverflow = QuotaGate.Overflow(staleUserOccupancy, protectedUserBytes, reservedBytes, effectiveQuota);
                // A global cap of zero or less counts as no cap here and gives no global overflow.
                var globalOverflow = options.MaxTotalStagedBytes > 0
                    ? QuotaGate.Overflow(GetGlobalReservedBytes(metadataDbPath), 0, reservedBytes, options.MaxTotalStagedBytes)
                    : 0;
                // Relief targets the larger overflow; a 3 MB user overflow and a 5 MB global
                // overflow ask for 5 MB to be freed.
                var physicalOverflow = Math.Max(userOverflow, globalOverflow);
                if (physicalOverflow > 0)
                {
                    var pressureRelief = await RunQuotaPressureReliefAsync(
                        metadataDbPath,
                        stagedBlobStorage,
                        physicalOverflow,
                        reservationUserId);
                    // Both counters advance by the same evicted count; a pass that evicts nothing
                    // leaves them unchanged.
                    Interlocked.Add(
                        ref stagedBlobsExpiredQuotaCounter,
                        pressureRelief.EvictedCount);
                    Interlocked.Add(
                        ref evictionsQuotaCounter,
                        pressureRelief.EvictedCount);
                    // The single retry; its result falls through to the same disposition checks as
                    // a first attempt that needed no relief.
                    durableReservation = await durableUploadReservationStore.TryReserveAsync(
                        reservationRequest,
                        MeasureCommittedUsageAsync,
                        request.HttpContext.RequestAborted,
                        InsertReservedSessionAsync,
                        false,
                        null);
                }
            }

            // The reported usage adds protected bytes back for named users, so the message
            // reflects everything that counts against the quota, not only evictable bytes.
            if (durableReservation.Disposition == DurableUploadReservationDisposition.UserQuotaExceeded)
            {
                var usedStaged = string.Equals(reservationUserId, "anonymous-relay", StringComparison.Ordinal)
                    ? GetGlobalReservedBytes(metadataDbPath)
                    : AddSaturating(
                        GetStagedBytesForUser(metadataDbPath, reservationUserId),
                        GetProtectedNonTtlStagedBytesForUser(metadataDbPath, reservationUserId));
                return StorageQuotaUserResult(effectiveQuota, usedStaged, reservedBytes);
            }

            if (durableReservation.Disposition == DurableUploadReservationDisposition.GlobalCapExceeded)
            {
                return StorageQuotaGlobalResult(reservedBytes);
            }

            // Anything other than granted or replay becomes an InvalidOperationException, which
            // the catch below turns into 409 operation_conflict.
            if (durableReservation.Disposition is not (
                DurableUploadReservationDisposition.Granted or
                DurableUploadReservationDisposition.Replay))
            {
                throw new InvalidOperationException("Upload session operation id is already reserved by a different or terminal operation.");
            }

            // A granted or replayed admission must have run the insert callback; if it did not,
            // this is also reported as a conflict.
            session = reservedSession ?? throw new InvalidOperationException(
                "The upload-session reservation committed without its recovery identity.");
        }
    }
    catch (InvalidOperationException ex)
    {
        // Any InvalidOperationException raised in the try block, including from helpers, is mapped
        // to 409 with its message as the detail.
        return Results.Conflict(new { error = "operation_conflict", operationId, detail = ex.Message });
    }
    finally
    {
        createSessionLease.Release();
    }

    // The device header is read again for logging only and becomes empty when absent.
    var deviceId = request.Headers["X-Device-Id"].FirstOrDefault()?.Trim() ?? string.Empty;
    // The correlation id is taken from HttpContext.Items, with "none" when no value was stored.
    var correlationId = request.HttpContext.Items["CorrelationId"]?.ToString() ?? "none";
    Log.Information(
        "Lifecycle: {Event} {FileId} {Status} {DeviceId} {CorrelationId} sizeBytes={SizeBytes}",
        "upload_started",
        session.SessionId,
        "session_open",
        deviceId,
        correlationId,
        payload.SizeBytes);

    // Both paths answer with an empty chunk list, including a replay of an operation that may
    // already have chunks.
    return Results.Ok(BuildUploadSessionResponse(session, Array.Empty<UploadSessionChunkRecord>()));
});

// Reading a session needs only the read token, and a session outside the caller's organisation
// looks the same as a missing one.
app.MapGet("/upload-sessions/{sessionId}", async (HttpRequest request, string sessionId) =>
{
    var unauthorized = await RequireTokenAsync(request, options.Token, metadataDbPath);
    if (unauthorized is not null)
    {
        return unauthorized;
    }

    var session = await GetUploadSessionAsync(metadataDbPath, sessionId);
    if (session is null || !IsAuthorizedForOrganisation(session, GetAuthenticatedOrganisation(request)))
    {
        return Results.NotFound(new { error = "not_found", sessionId });
    }

    // While a session is open, each recorded chunk is kept only if a blob of the same name and
    // exact size exists. With three recorded chunks and one blob a byte short, two are returned
    // and the session is reported.
    var chunks = await GetUploadSessionChunksAsync(metadataDbPath, sessionId);
    if (session.State == UploadSessionState.Open)
    {
        var presentChunks = await stagedBlobStorage.ListAsync(
            $".upload-sessions/{session.SessionId}/",
            request.HttpContext.RequestAborted);
        // Built with ordinal keys; ToDictionary throws if the listing ever contains the same blob
        // name twice.
        var presentLengths = presentChunks.ToDictionary(
            static item => item.BlobName,
            static item => item.LengthBytes,
            StringComparer.Ordinal);
        var verifiedChunks = chunks
            .Where(chunk =>
                presentLengths.TryGetValue(chunk.BlobName, out var observedSize)
                && observedSize == chunk.SizeBytes)
            .ToList();
        if (verifiedChunks.Count != chunks.Count)
        {
            UploadChunkIntegrity.Report(sessionId);
        }
        else
        {
            // When every recorded chunk matches storage, any earlier integrity report for this
            // session is cleared.
            UploadChunkIntegrity.Clear(sessionId);
        }
        chunks = verifiedChunks;
    }
    return Results.Ok(BuildUploadSessionResponse(session, chunks));
});

// Rebuilds the reservation request from the stored session, with the same fingerprint fields as
// creation, and asks the store to adopt it. The owner is the session's user, else the user
// resolved from the device, else the anonymous sentinel.
async Task<(DurableUploadReservationResult Reservation, string UserId)> AdoptUploadSessionReservationAsync(
    UploadSessionRecord session,
    string? deviceId,
    CancellationToken cancellationToken)
{
    var userId = session.UserId;
    if (string.IsNullOrWhiteSpace(userId))
    {
        userId = await ResolveUploadUserIdAsync(metadataDbPath, deviceId)
            ?? "anonymous-relay";
    }

    var user = await GetUserByIdAsync(metadataDbPath, userId);
    var effectiveQuota = EffectiveRelayQuotaBytes(user, options.RelayQuotaBytes);
    // Delta sessions charge the full size logically and full plus payload physically, matching
    // what creation reserved.
    var logicalBytes = string.Equals(session.TransferType, "delta", StringComparison.OrdinalIgnoreCase)
        ? session.FullSizeBytes
        : session.SizeBytes;
    var physicalBytes = string.Equals(session.TransferType, "delta", StringComparison.OrdinalIgnoreCase)
        ? AddSaturating(session.FullSizeBytes, session.SizeBytes)
        : session.SizeBytes;
    var durableReservation = new DurableUploadReservationRequest(
        Scope: "sync-upload-session",
        OperationId: session.OperationId,
        UserId: userId,
        Fingerprint: BuildUploadSessionSemanticKey(
            userId,
            session.FolderId,
            session.RelativePath,
            session.ContentHash,
            session.SizeBytes,
            session.ChunkSizeBytes,
            session.TransferType,
            session.BaseBlobHash,
            session.FullSizeBytes),
        UserBytes: logicalBytes,
        GlobalBytes: physicalBytes,
        UserLimitBytes: effectiveQuota,
        GlobalLimitBytes: options.MaxTotalStagedBytes,
        ExpiresAtUtc: DateTimeOffset.UtcNow.AddHours(options.UploadSessionTtlHours));
    var durableResult = await durableUploadReservationStore.AdoptExistingAsync(
        durableReservation,
        cancellationToken);
    // Only when adoption succeeds for a session without an owner is the resolved user written
    // back. The update is limited to open sessions whose user_id is still null, so an owner set
    // concurrently is not overwritten.
    if ((durableResult.Disposition is
            DurableUploadReservationDisposition.Granted or
            DurableUploadReservationDisposition.Replay)
        && string.IsNullOrWhiteSpace(session.UserId))
    {
        await using var connection = ServerDb.Create(metadataDbPath);
        await connection.OpenAsync(cancellationToken);
        var update = connection.CreateCommand();
        update.CommandText = """
UPDATE upload_sessions
SET user_id = @user_id
WHERE session_id = @session_id AND state = 'open' AND user_id IS NULL;
""";
        update.AddParam("@user_id", userId);
        update.AddParam("@session_id", session.SessionId);
        await update.ExecuteNonQueryAsync(cancellationToken);
    }

    return (durableResult, userId);
}

// Aborts a session under a lease keyed by organisation, a different key from the folder lease used
// at creation.
app.MapDelete("/upload-sessions/{sessionId}", async (HttpRequest request, string sessionId) =>
{
    var unauthorized = await RequireWriteTokenAsync(request, options.Token, metadataDbPath);
    if (unauthorized is not null)
    {
        return unauthorized;
    }

    var lease = await locker.WaitAsync(GetAuthenticatedOrganisation(request));
    try
    {
        // The write token is checked again after the lease is acquired, so access revoked while
        // waiting is still enforced.
        unauthorized = await RequireWriteTokenAsync(request, options.Token, metadataDbPath);
        if (unauthorized is not null)
        {
            return unauthorized;
        }

        var session = await GetUploadSessionAsync(metadataDbPath, sessionId);
        if (session is null || !IsAuthorizedForOrganisation(session, GetAuthenticatedOrganisation(request)))
        {
            return Results.NotFound(new { error = "not_found", sessionId });
        }

        // A completed session cannot be aborted; its bytes have already been committed.
        if (session.State == UploadSessionState.Completed)
        {
            return Results.Conflict(new { error = "session_completed", sessionId });
        }

        var adoption = await AdoptUploadSessionReservationAsync(
            session,
            request.Headers["X-Device-Id"].FirstOrDefault()?.Trim(),
            request.HttpContext.RequestAborted);
        // Cleanup proceeds only from granted, replayed, cleanup-pending or already-released
        // reservations; any other disposition is reported as chunks still being written.
        if (adoption.Reservation.Disposition is not (
            DurableUploadReservationDisposition.Granted or
            DurableUploadReservationDisposition.Replay or
            DurableUploadReservationDisposition.CleanupPending or
            DurableUploadReservationDisposition.Released))
        {
            return Results.Conflict(new { error = "upload_chunks_in_progress", sessionId });
        }

        // Writer leases the store can prove dead are reaped first, so that they do not stop
        // cleanup from beginning.
        await durableUploadReservationStore.ReapProvenDeadWriterLeasesAsync(
            "sync-upload-session",
            session.OperationId,
            request.HttpContext.RequestAborted);
        // A missing reservation is also accepted here, so a session whose hold is gone can still
        // be aborted.
        var cleanupDisposition = await durableUploadReservationStore.TryBeginCleanupAsync(
            "sync-upload-session",
            session.OperationId,
            request.HttpContext.RequestAborted);
        if (cleanupDisposition is not (
            DurableUploadCleanupDisposition.CleanupPending or
            DurableUploadCleanupDisposition.Released or
            DurableUploadCleanupDisposition.Missing))
        {
            return Results.Conflict(new { error = "upload_chunks_in_progress", sessionId });
        }

        // When deletion is incomplete, 202 reports the chunks deleted so far; the session is not
        // completed, so a later DELETE takes this same path again.
        var cleanup = await AbortUploadSessionAsync(
            metadataDbPath,
            stagedBlobStorage,
            sessionId,
            session.OperationId);
        if (!cleanup.CleanupComplete)
        {
            return Results.Json(new
            {
                status = "cleanup_pending",
                sessionId,
                deletedChunks = cleanup.DeletedChunks
            }, statusCode: StatusCodes.Status202Accepted);
        }

        return Results.Ok(new
        {
            status = "aborted",
            sessionId,
            deletedChunks = cleanup.DeletedChunks
        });
    }
    finally
    {
        // The lease is released in finally, covering every return inside the try block.
        lease.Release();
    }
});
}
}
