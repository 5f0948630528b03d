using System.Data.Common;
using System.Security.Cryptography;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.Sqlite;
using Serilog;
using VellaTor.Core.Auth;
using VellaTor.Core.Data;
using VellaTor.Server;

/// <summary>
/// The helpers the upload-session routes (Program.UploadSessionRoutes) call: who may write, which folder a request
/// acts in, the session's durable reservation and quota answers, and the two routes that take a
/// session's chunks and complete it into a file record.
/// </summary>
internal partial class Program
{
    /// <summary>The rate-limit policy /changelog/ack runs under: one window per credential.</summary>
    internal const string PerIdentityRateLimitPolicyName = "per-identity";

    /// <summary>The folder a request names when it names none (the folder column's own fallback).</summary>
    internal const string DefaultRequestFolderId = "default-folder";

    private const string UploadSessionReservationScope = "sync-upload-session";
    private const string UploadRequestUserIdItem = "vellator.upload.user-id";

    /// <summary>
    /// Bounds how many PUT chunk bodies are buffered in memory at once (each at most
    /// MaxUploadChunkBytes); the processor count clamped to 2..16, as the batch upload slots are.
    /// </summary>
    private static readonly SemaphoreSlim uploadChunkBufferGate = new(Math.Clamp(Environment.ProcessorCount, 2, 16));

    /// <summary>
    /// The disk a completion is about to use (the joined temp file, and the stored object) counted
    /// per volume against its real free space, so concurrent completions cannot together fill it.
    /// </summary>
    private static readonly UploadScratchReservationLedger uploadScratchLedger = new(lowWaterReserveBytes: 0);

    /// <summary>
    /// Registers <see cref="PerIdentityRateLimitPolicyName"/>: a fixed one-minute window per bearer
    /// token or API token (hashed), or per client address for a request that carries neither. The
    /// permit is VELLATOR_PER_IDENTITY_PERMIT, 600 when unset or not a positive number.
    /// </summary>
    internal static void AddPerIdentityRateLimitPolicy(RateLimiterOptions rateLimiter)
    {
        var permit = int.TryParse(Environment.GetEnvironmentVariable("VELLATOR_PER_IDENTITY_PERMIT"), out var configured) && configured > 0
            ? configured
            : 600;
        rateLimiter.AddPolicy(PerIdentityRateLimitPolicyName, context =>
        {
            var bearer = ExtractBearerToken(context.Request);
            var apiToken = context.Request.Headers[ApiTokenHeaderName].FirstOrDefault();
            var key = bearer.Length > 0
                ? "bearer:" + VellaTor.Server.ServerHelpers.HashRateLimitComponent(bearer)
                : !string.IsNullOrWhiteSpace(apiToken)
                    ? "api:" + VellaTor.Server.ServerHelpers.HashRateLimitComponent(apiToken)
                    : "ip:" + VellaTor.Server.ServerHelpers.GetRateLimitClientIp(context);
            return RateLimitPartition.GetFixedWindowLimiter(key, _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = permit,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0,
                QueueProcessingOrder = QueueProcessingOrder.OldestFirst
            });
        });
    }

    /// <summary>
    /// Null when the request may read relay data: it carries the server's API token, or a live
    /// bearer session whose account can open the folder the request names (X-Folder-Id). A bearer
    /// session also fixes the device the request acts for: an X-Device-Id naming another device is
    /// refused, and a missing one is taken from the session. Otherwise the refusal to answer with.
    /// </summary>
    internal static async Task<IResult?> RequireTokenAsync(HttpRequest request, string? apiToken, string dbPath)
    {
        if (IsAuthorized(request, apiToken))
            return null;
        var (session, failure) = await AuthorizeBearerSessionAsync(request, dbPath);
        if (failure is not null)
            return failure;

        var claimedDevice = request.Headers["X-Device-Id"].FirstOrDefault()?.Trim();
        if (!string.IsNullOrEmpty(claimedDevice) && !string.Equals(claimedDevice, session!.DeviceId, StringComparison.Ordinal))
            return EndpointSecurityResponses.DeviceSessionMismatch(claimedDevice);
        if (string.IsNullOrEmpty(claimedDevice))
            request.Headers["X-Device-Id"] = session!.DeviceId;

        var folderId = GetRequestFolderId(request);
        var folders = await ListFoldersAsync(dbPath, session!.UserId);
        if (!folders.Any(folder => string.Equals(folder.FolderId, folderId, StringComparison.Ordinal)))
            return Results.Json(new { error = "folder_access_denied", folderId }, statusCode: StatusCodes.Status403Forbidden);

        request.HttpContext.Items[UploadRequestUserIdItem] = session.UserId;
        return null;
    }

    /// <summary>
    /// The check for requests that change relay data (upload sessions, chunks, completion): the same
    /// credentials as <see cref="RequireTokenAsync"/>; once the server has begun stopping a write is
    /// refused with 503 and a retry hint, so the client repeats it against the next instance.
    /// </summary>
    internal static async Task<IResult?> RequireWriteTokenAsync(HttpRequest request, string? apiToken, string dbPath)
    {
        if (app is not null && app.Lifetime.ApplicationStopping.IsCancellationRequested)
        {
            request.HttpContext.Response.Headers["Retry-After"] = "2";
            return Results.Json(new { error = "server_stopping" }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        return await RequireTokenAsync(request, apiToken, dbPath);
    }

    /// <summary>The folder a request acts in: its X-Folder-Id header, trimmed; "default-folder" when it names none.</summary>
    internal static string GetRequestFolderId(HttpRequest request)
    {
        var folderId = GetFolderId(request);
        return folderId.Length == 0 ? DefaultRequestFolderId : folderId;
    }

    /// <summary>
    /// The scope a request's relay objects live in: the folder it names. Sessions and file records
    /// of other folders are not visible to it.
    /// </summary>
    internal static string GetAuthenticatedOrganisation(HttpRequest request) => GetRequestFolderId(request);

    /// <summary>True when the upload session belongs to the request's folder scope.</summary>
    internal static bool IsAuthorizedForOrganisation(UploadSessionRecord session, string organisation) =>
        string.Equals(session.FolderId, organisation, StringComparison.Ordinal);

    /// <summary>True when the file record belongs to the request's folder scope.</summary>
    internal static bool IsAuthorizedForRelay(FileRecord record, string organisation) =>
        EndpointSecurityPolicy.IsRecordVisible(record.FolderId, organisation);

    /// <summary>How many upload sessions are open (see <see cref="LoadOpenUploadSessionCount"/>).</summary>
    internal static int CountOpenUploadSessions(string dbPath) => LoadOpenUploadSessionCount(dbPath);

    /// <summary>
    /// The account an upload is charged to: the user of the (non-revoked) device the request acts
    /// for; null when the device is unknown or none is named.
    /// </summary>
    internal static async Task<string?> ResolveUploadUserIdAsync(string dbPath, string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId) || !MetadataDbExists(dbPath))
            return null;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT user_id FROM devices WHERE id = @id AND revoked_at_utc IS NULL LIMIT 1;";
        command.AddParam("@id", deviceId.Trim());
        return await command.ExecuteScalarAsync() is string userId && !string.IsNullOrWhiteSpace(userId) ? userId : null;
    }

    /// <summary>The session already recorded for an operation id, checked against the retried payload (see <see cref="EnsureUploadSessionAsync"/>).</summary>
    internal static Task<UploadSessionRecord> GetOrCreateUploadSessionByOperationIdAsync(
        string dbPath, string operationId, string folderId, string relativePath, string originalFileName,
        string contentHash, long sizeBytes, long chunkSizeBytes, string transferType, string? baseBlobHash,
        long fullSizeBytes, string? userId) =>
        EnsureUploadSessionAsync(dbPath, operationId, folderId, relativePath, originalFileName, contentHash,
            sizeBytes, chunkSizeBytes, transferType, baseBlobHash, fullSizeBytes, userId);

    /// <summary>
    /// Makes sure an open session that a retried create returns holds its durable staging
    /// reservation: a session from before durable reservations gets one recorded as it stands
    /// (no limit check, it was admitted already), and an existing hold is extended for another
    /// session lifetime. A session that is not open needs none.
    /// </summary>
    internal static async Task CreateBlobStagingReservationAsync(string dbPath, UploadSessionRecord session, CancellationToken cancellationToken)
    {
        if (session.State != UploadSessionState.Open)
            return;
        var userId = string.IsNullOrWhiteSpace(session.UserId) ? "anonymous-relay" : session.UserId;
        var user = await GetUserByIdAsync(dbPath, userId);
        var isDelta = string.Equals(session.TransferType, "delta", StringComparison.OrdinalIgnoreCase);
        var adoption = await durableUploadReservationStore.AdoptExistingAsync(
            new DurableUploadReservationRequest(
                Scope: UploadSessionReservationScope,
                OperationId: session.OperationId,
                UserId: userId,
                Fingerprint: BuildUploadSessionSemanticKey(userId, session.FolderId, session.RelativePath, session.ContentHash,
                    session.SizeBytes, session.ChunkSizeBytes, session.TransferType, session.BaseBlobHash, session.FullSizeBytes),
                UserBytes: isDelta ? session.FullSizeBytes : session.SizeBytes,
                GlobalBytes: isDelta ? AddSaturating(session.FullSizeBytes, session.SizeBytes) : session.SizeBytes,
                UserLimitBytes: EffectiveRelayQuotaBytes(user, options.RelayQuotaBytes),
                GlobalLimitBytes: options.MaxTotalStagedBytes,
                ExpiresAtUtc: DateTimeOffset.UtcNow.AddHours(options.UploadSessionTtlHours)),
            cancellationToken);
        if (adoption.Disposition == DurableUploadReservationDisposition.Replay)
            await TouchUploadSessionAsync(dbPath, session.SessionId, session.OperationId, TimeSpan.FromHours(options.UploadSessionTtlHours));
    }

    /// <summary>The account row of a user id (see <see cref="LoadUserAsync"/>).</summary>
    internal static Task<UserRecord?> GetUserByIdAsync(string dbPath, string userId) => LoadUserAsync(dbPath, userId);

    /// <summary>The relay quota a user's uploads are checked against (see <see cref="GetEffectiveQuota"/>).</summary>
    internal static long EffectiveRelayQuotaBytes(UserRecord? user, long relayQuotaBytes) => GetEffectiveQuota(user, relayQuotaBytes);

    /// <summary>The fingerprint an upload session's reservation is bound to (see <see cref="BuildBaseSignatureRequestHash"/>).</summary>
    internal static string BuildUploadSessionSemanticKey(string userId, string folderId, string relativePath, string contentHash,
        long sizeBytes, long chunkSizeBytes, string transferType, string? baseBlobHash, long fullSizeBytes) =>
        BuildBaseSignatureRequestHash(userId, folderId, relativePath, contentHash, sizeBytes, chunkSizeBytes, transferType, baseBlobHash, fullSizeBytes);

    /// <summary>Everything the relay holds or has promised: staged payloads plus live durable holds (see <see cref="GetStagedDiskBytes"/>).</summary>
    internal static long GetGlobalReservedBytes(string dbPath) => GetStagedDiskBytes(dbPath);

    /// <summary>The staged bytes charged to a user (see <see cref="GetUserStagedBytes"/>).</summary>
    internal static long GetStagedBytesForUser(string dbPath, string userId) => GetUserStagedBytes(dbPath, userId);

    /// <summary>The user's staged bytes at this folder and path, which a new version replaces (see <see cref="GetOutgoingStagedBytesForPath"/>).</summary>
    internal static long GetReplaceableStagedBytes(string dbPath, string userId, string folderId, string relativePath) =>
        GetOutgoingStagedBytesForPath(dbPath, userId, folderId, relativePath);

    /// <summary>
    /// The user's bytes that no eviction can free but that still count: the live holds of uploads
    /// in flight (see <see cref="GetUserDurableReservationBytes"/>).
    /// </summary>
    internal static long GetProtectedNonTtlStagedBytesForUser(string dbPath, string userId) =>
        GetUserDurableReservationBytes(dbPath, userId);

    /// <summary>Frees relay space under quota pressure, the uploader's own snapshots first (see <see cref="WriterReliefQuotaAsync"/>).</summary>
    internal static Task<QuotaPressureReliefResult> RunQuotaPressureReliefAsync(
        string dbPath, VellaTor.Core.Storage.IBlobStorage blobStorage, long bytesToFree, string? userId) =>
        WriterReliefQuotaAsync(dbPath, blobStorage, bytesToFree, userId);

    /// <summary>
    /// 507 relay_quota_exceeded with the figures the agent reports: the account's relay quota, what
    /// it holds, what was asked for and how much is missing.
    /// </summary>
    internal static IResult StorageQuotaUserResult(long relayQuotaBytes, long stagedBytes, long requestedBytes) =>
        Results.Json(new
        {
            error = "relay_quota_exceeded",
            relayQuotaBytes,
            stagedBytes,
            requestedBytes,
            missingBytes = Math.Max(0L, AddSaturating(stagedBytes, requestedBytes) - relayQuotaBytes)
        }, statusCode: StatusCodes.Status507InsufficientStorage);

    /// <summary>
    /// 507 relay_quota_exceeded of scope global (the name RejectGlobalStagedCap and the agent use):
    /// the relay as a whole has no room for the request.
    /// </summary>
    internal static IResult StorageQuotaGlobalResult(long requestedBytes) =>
        Results.Json(new
        {
            error = "relay_quota_exceeded",
            scope = "global",
            capBytes = options.MaxTotalStagedBytes,
            requestedBytes
        }, statusCode: StatusCodes.Status507InsufficientStorage);

    /// <summary>
    /// An upload session as the agent reads it (its UploadSessionDto): the session's fields, the
    /// state in lower case, and the chunks the relay holds, indexes ascending.
    /// </summary>
    internal static object BuildUploadSessionResponse(UploadSessionRecord session, IReadOnlyCollection<UploadSessionChunkRecord> chunks)
    {
        var uploaded = chunks.Select(chunk => chunk.ChunkIndex).Distinct().Order().ToArray();
        return new
        {
            sessionId = session.SessionId,
            operationId = session.OperationId,
            relativePath = session.RelativePath,
            originalFileName = session.OriginalFileName,
            contentHash = session.ContentHash,
            sizeBytes = session.SizeBytes,
            chunkSizeBytes = session.ChunkSizeBytes,
            totalChunks = session.TotalChunks,
            uploadedChunks = uploaded.Length,
            uploadedChunkIndexes = uploaded,
            state = session.State.ToString().ToLowerInvariant(),
            fileRecordId = session.FileRecordId,
            createdAtUtc = session.CreatedAtUtc,
            updatedAtUtc = session.UpdatedAtUtc,
            transferType = session.TransferType,
            baseBlobHash = session.BaseBlobHash,
            fullSizeBytes = session.FullSizeBytes
        };
    }

    /// <summary>The accepted chunks of an upload session, index order (see <see cref="ListUploadSessionChunksAsync"/>).</summary>
    internal static Task<List<UploadSessionChunkRecord>> GetUploadSessionChunksAsync(string dbPath, string sessionId) =>
        ListUploadSessionChunksAsync(dbPath, sessionId);

    /// <summary>Aborts an upload session and deletes its stored pieces (see <see cref="CleanupUploadSessionAsync"/>).</summary>
    internal static Task<UploadSessionCleanupResult> AbortUploadSessionAsync(
        string dbPath, VellaTor.Core.Storage.IBlobStorage blobStorage, string sessionId, string operationId) =>
        CleanupUploadSessionAsync(dbPath, blobStorage, sessionId, operationId);

    /// <summary>The file record with this id (see <see cref="LoadFileRecordByIdAsync"/>).</summary>
    internal static Task<FileRecord?> GetFileAsync(string dbPath, string recordId) => LoadFileRecordByIdAsync(dbPath, recordId);

    /// <summary>
    /// True when a record's stored name is a package object (a stored name package rows hold): its
    /// bytes then exist only as slices of that package, never as the record's own blob.
    /// </summary>
    internal static bool IsAuthoritativePackageBlobMarker(string storedFileName)
    {
        if (string.IsNullOrWhiteSpace(storedFileName) || !MetadataDbExists(metadataDbPath))
            return false;
        using var connection = ServerDb.Create(metadataDbPath);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM sync_package_objects WHERE stored_file_name = @stored_file_name LIMIT 1;";
        command.AddParam("@stored_file_name", storedFileName);
        return command.ExecuteScalar() is not null and not DBNull;
    }

    /// <summary>503 with a retry hint while blob storage is briefly unavailable (see <see cref="TransientBlobStorageResult"/>).</summary>
    internal static IResult TransientServiceUnavailable(HttpRequest request, string message) => TransientBlobStorageResult(request, message);

    /// <summary>The access token a relay request carries (its Authorization bearer).</summary>
    internal static string GetRelayBearerAccessToken(HttpRequest request) => ExtractBearerToken(request);

    /// <summary>
    /// The live session of a relay access token; null for an unknown or expired token, or one whose
    /// device was revoked.
    /// </summary>
    internal static async Task<AuthAccessValidation?> TryGetValidatedRelayAccessAsync(string dbPath, string accessToken, DateTimeOffset nowUtc)
    {
        var session = await ValidateAccessTokenAsync(dbPath, accessToken, nowUtc);
        return session is null || session.DeviceRevoked ? null : session;
    }

    /// <summary>
    /// Records how far a device has read the change log. The stored cursor only moves forward, so a
    /// late or repeated acknowledgement never rewinds it.
    /// </summary>
    internal static async Task AckChangelogCursorAsync(string dbPath, string deviceId, long cursor)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO device_sync_cursors(device_id, change_cursor, updated_at_utc)
            VALUES(@device_id, @cursor, @now)
            ON CONFLICT(device_id) DO UPDATE SET
                change_cursor = CASE WHEN excluded.change_cursor > device_sync_cursors.change_cursor
                                     THEN excluded.change_cursor ELSE device_sync_cursors.change_cursor END,
                updated_at_utc = excluded.updated_at_utc;
            """;
        command.AddParam("@device_id", deviceId);
        command.AddParam("@cursor", cursor);
        command.AddParam("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Maps the two upload-session routes the agent calls after creating a session (Program.UploadSessionRoutes maps
    /// create, read and cancel): PUT /upload-sessions/{sessionId}/chunks/{chunkIndex} and
    /// POST /upload-sessions/{sessionId}/complete.
    /// </summary>
    internal static void MapUploadSessionChunkRoutes(WebApplication app)
    {
        app.MapPut("/upload-sessions/{sessionId}/chunks/{chunkIndex:int}", PutUploadSessionChunkAsync);
        app.MapPost("/upload-sessions/{sessionId}/complete", CompleteUploadSessionAsync);
    }

    /// <summary>
    /// Takes one chunk of an open session: the body must be exactly the chunk's length (the last
    /// chunk takes the remainder) and, when the agent sends X-Chunk-Sha256, hash to it. The bytes
    /// are stored as a fresh attempt blob under the session's prefix while a writer lease keeps
    /// finalization and cleanup out, then swapped into the chunk's slot; a chunk already held with
    /// the same bytes is acknowledged without being stored again.
    /// </summary>
    internal static async Task<IResult> PutUploadSessionChunkAsync(HttpRequest request, string sessionId, int chunkIndex)
    {
        var cancellationToken = request.HttpContext.RequestAborted;
        var unauthorized = await RequireWriteTokenAsync(request, options.Token, metadataDbPath);
        if (unauthorized is not null)
            return unauthorized;

        var session = await GetUploadSessionAsync(metadataDbPath, sessionId);
        if (session is null || !IsAuthorizedForOrganisation(session, GetAuthenticatedOrganisation(request)))
            return Results.NotFound(new { error = "not_found", sessionId });
        if (session.State != UploadSessionState.Open)
            return UploadSessionNotOpenResult(session);
        if (chunkIndex < 0 || chunkIndex >= session.TotalChunks)
            return Results.BadRequest(new { error = "invalid_chunk_index", sessionId, chunkIndex, totalChunks = session.TotalChunks });

        var expectedBytes = GetChunkLength(session, chunkIndex);
        if (request.ContentLength is { } declaredBytes && declaredBytes != expectedBytes)
            return Results.BadRequest(new { error = "chunk_size_mismatch", sessionId, chunkIndex, expectedBytes, declaredBytes });
        var declaredHash = request.Headers["X-Chunk-Sha256"].FirstOrDefault()?.Trim();
        if (!string.IsNullOrEmpty(declaredHash) && !VellaTor.Server.ServerHelpers.IsSha256Hex(declaredHash))
            return Results.BadRequest(new { error = "invalid_chunk_hash", sessionId, chunkIndex });

        await uploadChunkBufferGate.WaitAsync(cancellationToken);
        using var buffered = new BufferedUploadChunk(uploadChunkBufferGate);
        if (!buffered.TryAttach(await ReadRequestBodyAsync(request.Body, expectedBytes, cancellationToken), expectedBytes))
            return Results.BadRequest(new { error = "chunk_size_mismatch", sessionId, chunkIndex, expectedBytes });
        var chunkHash = Convert.ToHexString(SHA256.HashData(buffered.Bytes));
        if (!string.IsNullOrEmpty(declaredHash) && !string.Equals(declaredHash, chunkHash, StringComparison.OrdinalIgnoreCase))
            return Results.BadRequest(new { error = "chunk_hash_mismatch", sessionId, chunkIndex });

        await using var writer = await durableUploadReservationStore.TryAcquireWriterAsync(
            UploadSessionReservationScope, session.OperationId, cancellationToken);
        if (writer is null)
            return await UploadReservationNotActiveResultAsync(session, cancellationToken);

        var previous = (await ListUploadSessionChunksAsync(metadataDbPath, sessionId))
            .FirstOrDefault(chunk => chunk.ChunkIndex == chunkIndex);
        if (previous is not null
            && previous.SizeBytes == expectedBytes
            && string.Equals(previous.ContentHash, chunkHash, StringComparison.OrdinalIgnoreCase)
            && await stagedBlobStorage.GetDescriptorAsync(previous.BlobName, cancellationToken) is { } held
            && held.LengthBytes == expectedBytes)
        {
            return Results.Ok(new { sessionId, chunkIndex, sizeBytes = expectedBytes, sha256 = chunkHash, status = "already_stored" });
        }

        var blobName = UploadChunkIntegrity.AttemptBlobName(sessionId, chunkIndex);
        using (var content = new MemoryStream(buffered.Bytes, writable: false))
            await stagedBlobStorage.PutPrehashedAsync(blobName, content, expectedBytes, chunkHash.ToLowerInvariant(), cancellationToken);
        try
        {
            await SaveUploadSessionChunkAsync(
                metadataDbPath, sessionId, chunkIndex, blobName, expectedBytes, chunkHash, previous?.BlobName,
                null, null, null, session.OperationId, TimeSpan.FromHours(options.UploadSessionTtlHours));
        }
        catch (InvalidOperationException ex)
        {
            await stagedBlobStorage.DeleteIfExistsAsync(blobName, CancellationToken.None);
            return ex.Message == "upload_chunk_changed_during_attempt"
                ? Results.Conflict(new { error = "upload_chunk_changed_during_attempt", sessionId, chunkIndex })
                : Results.Conflict(new { error = "session_not_open", sessionId });
        }

        // The slot now names the new attempt, so the bytes it replaced are no longer referenced.
        if (previous is not null && !string.Equals(previous.BlobName, blobName, StringComparison.Ordinal))
            await stagedBlobStorage.DeleteIfExistsAsync(previous.BlobName, CancellationToken.None);
        Interlocked.Add(ref uploadBytesTotalCounter, expectedBytes);
        return Results.Ok(new { sessionId, chunkIndex, sizeBytes = expectedBytes, sha256 = chunkHash, status = "stored" });
    }

    /// <summary>
    /// Completes an open session into a file version: every chunk must be held; the chunks are
    /// joined and checked against the declared size and SHA-256, stored as the version's object,
    /// and in one transaction the file record, its staged blob, its upload operation and the
    /// change-log event are written, the session is marked completed and its hold moves to
    /// committed. The chunks are removed afterwards. When the path's newest version already holds
    /// these bytes, that version is the answer and no new one is written. A new version keeps the
    /// content identity a sealed upload declares (X-Logical-Content-Hash). A completed session
    /// answers its record again, so a retried completion is idempotent.
    /// </summary>
    internal static async Task<IResult> CompleteUploadSessionAsync(HttpRequest request, string sessionId)
    {
        var cancellationToken = request.HttpContext.RequestAborted;
        var unauthorized = await RequireWriteTokenAsync(request, options.Token, metadataDbPath);
        if (unauthorized is not null)
            return unauthorized;

        var session = await GetUploadSessionAsync(metadataDbPath, sessionId);
        if (session is null || !IsAuthorizedForOrganisation(session, GetAuthenticatedOrganisation(request)))
            return Results.NotFound(new { error = "not_found", sessionId });
        if (session.State != UploadSessionState.Open)
            return await CompletedUploadSessionResultAsync(session);

        var chunks = await ListUploadSessionChunksAsync(metadataDbPath, sessionId);
        var missingChunks = Enumerable.Range(0, session.TotalChunks)
            .Except(chunks.Select(chunk => chunk.ChunkIndex))
            .ToArray();
        if (missingChunks.Length > 0)
            return Results.Conflict(new { error = "upload_incomplete", sessionId, missingChunks });

        var head = await UploadHeadLockCoordinator.AcquireAsync(
            () => LoadUploadHeadRecordAsync(metadataDbPath, session.FolderId, session.RelativePath),
            (record, token) => stagedBlobStorage.ExistsAsync(record.StoredFileName, token),
            () => locker.WaitAsync(session.FolderId),
            session.ContentHash,
            cancellationToken);
        using var folderLease = head.Lease;

        // Another completion may have finished while the lease was awaited.
        session = await GetUploadSessionAsync(metadataDbPath, sessionId);
        if (session is null)
            return Results.NotFound(new { error = "not_found", sessionId });
        if (session.State != UploadSessionState.Open)
            return await CompletedUploadSessionResultAsync(session);

        var userId = string.IsNullOrWhiteSpace(session.UserId) ? "anonymous-relay" : session.UserId;
        var isDelta = string.Equals(session.TransferType, "delta", StringComparison.OrdinalIgnoreCase);
        // While the joined object is written the chunks still exist: the peak is the chunks plus
        // the whole file (the uploaded size twice, or a delta plus the file it rebuilds).
        var finalization = await durableUploadReservationStore.TryBeginFinalizationWithGlobalPeakAndWriterAsync(
            UploadSessionReservationScope,
            session.OperationId,
            userId,
            AddSaturating(session.SizeBytes, isDelta ? session.FullSizeBytes : session.SizeBytes),
            options.MaxTotalStagedBytes,
            (_, _, _) => Task.FromResult(GetStagedLedgerBytes(metadataDbPath)),
            cancellationToken);
        switch (finalization.Disposition)
        {
            case DurableUploadFinalizationDisposition.Begun:
                break;
            case DurableUploadFinalizationDisposition.ActiveWriters:
                return Results.Conflict(new { error = "upload_chunks_in_progress", sessionId });
            case DurableUploadFinalizationDisposition.InProgress:
                return Results.Conflict(new { error = "upload_finalization_in_progress", sessionId });
            case DurableUploadFinalizationDisposition.GlobalCapExceeded:
                return StorageQuotaGlobalResult(session.SizeBytes);
            default:
                return Results.Conflict(new { error = "session_expired", sessionId });
        }

        await using var finalizer = finalization.WriterLease;
        var deviceId = request.Headers["X-Device-Id"].FirstOrDefault()?.Trim() ?? string.Empty;
        AssembledUploadTempFile? assembled = null;
        string? finalBlobName = null;
        var committed = false;
        try
        {
            // Finalizing admits no chunk writer, so the chunks read now are the ones joined.
            chunks = await ListUploadSessionChunksAsync(metadataDbPath, sessionId);
            missingChunks = Enumerable.Range(0, session.TotalChunks).Except(chunks.Select(chunk => chunk.ChunkIndex)).ToArray();
            if (missingChunks.Length > 0)
                return Results.Conflict(new { error = "upload_incomplete", sessionId, missingChunks });
            FileRecord record;
            var reused = head.ExistingBlobPresent && head.Head is not null;
            if (reused)
            {
                record = head.Head!;
            }
            else
            {
                var wholeBytes = isDelta ? session.FullSizeBytes : session.SizeBytes;
                using var scratch = uploadScratchLedger.TryReserve(
                    (GetStorageTempDirectory(storageRoot, "upload-assembly"), AddSaturating(session.SizeBytes, isDelta ? wholeBytes : 0)),
                    (Path.GetFullPath(Path.Combine(storageRoot, "staged")), wholeBytes));
                if (scratch is null && wholeBytes > 0)
                    return Results.Json(new { error = "relay_disk_full", sessionId, requiredBytes = wholeBytes }, statusCode: StatusCodes.Status507InsufficientStorage);
                assembled = await AssembleUploadSessionToTempFileAsync(storageRoot, stagedBlobStorage, session, chunks, cancellationToken);
                if (assembled.SizeBytes != session.SizeBytes)
                    return Results.UnprocessableEntity(new { error = "upload_size_mismatch", sessionId, expectedBytes = session.SizeBytes, actualBytes = assembled.SizeBytes });
                var expectedBytes = session.SizeBytes;
                if (isDelta)
                {
                    // The chunks are a delta against an earlier version of the path; the file it
                    // rebuilds must have the declared full size and hash. Without that version the
                    // agent uploads the whole file under a fresh operation.
                    var delta = assembled;
                    assembled = null;
                    try
                    {
                        assembled = await RebuildUploadFromDeltaAsync(session, delta.Path, cancellationToken);
                    }
                    finally
                    {
                        TryDelete(delta.Path);
                    }
                    if (assembled is null)
                        return Results.Conflict(new { error = "delta_base_unavailable", sessionId });
                    expectedBytes = session.FullSizeBytes;
                    if (assembled.SizeBytes != expectedBytes)
                        return Results.UnprocessableEntity(new { error = "upload_size_mismatch", sessionId, expectedBytes, actualBytes = assembled.SizeBytes });
                }
                if (!string.Equals(assembled.ContentHash, session.ContentHash, StringComparison.OrdinalIgnoreCase))
                    return Results.UnprocessableEntity(new { error = "content_hash_mismatch", sessionId });

                var recordId = Guid.NewGuid().ToString("N");
                finalBlobName = recordId;
                // The output is recorded before it is written, so an abandoned finalization's
                // cleanup knows the object to remove.
                await RecordUploadSessionFinalizationOutputsAsync(
                    metadataDbPath, sessionId, session.OperationId, finalBlobName, null,
                    finalizer.WriterId, finalization.WriterScope, cancellationToken);
                await using (var content = File.OpenRead(assembled.Path))
                {
                    await stagedBlobStorage.PutPrehashedAsync(
                        finalBlobName, content, assembled.SizeBytes, assembled.ContentHash!.ToLowerInvariant(), cancellationToken);
                }
                record = new FileRecord(
                    recordId, session.RelativePath, session.OriginalFileName, finalBlobName, expectedBytes,
                    session.ContentHash, 0, DateTimeOffset.UtcNow, false, null, session.FolderId,
                    LogicalContentHash: request.Headers["X-Logical-Content-Hash"].FirstOrDefault());
            }

            await using (var connection = ServerDb.Create(metadataDbPath))
            {
                await connection.OpenAsync(cancellationToken);
                await using var transaction = connection is SqliteConnection sqlite
                    ? sqlite.BeginTransaction(deferred: false)
                    : await connection.BeginTransactionAsync(cancellationToken);
                await DurableUploadReservationStore.AcquireGateInTransactionAsync(connection, transaction, cancellationToken);
                if (!reused)
                {
                    record = record with { Version = await ReadNextFileVersionAsync(connection, transaction, session.FolderId, session.RelativePath) };
                    await UpsertFileRecordsAsync(connection, transaction, new[] { record }, options.HistoryPerPath);
                    await InsertStagedBlobAsync(
                        connection, transaction, record.Id, finalBlobName!, record.Size, deviceId,
                        string.Equals(userId, "anonymous-relay", StringComparison.Ordinal) ? null : userId,
                        record.UploadedAtUtc);
                    await UpsertUploadOperationAsync(
                        connection, transaction, session.OperationId, record.RelativePath, record.ContentHash,
                        record.Size, UploadOperationState.Staged, record.Id, null);
                    await AppendChangeAsync(connection, transaction, record, ChangeOperationType.Upsert, session.OperationId);
                }
                await MarkUploadSessionCompletedAsync(connection, transaction, sessionId, record.Id);
                await DeleteUploadSessionFinalizationOutputsInTransactionAsync(connection, transaction, sessionId, session.OperationId, cancellationToken);
                // The chunks stay on disk until the cleanup below, so their bytes stay held globally.
                await DurableUploadReservationStore.TransferToCommittedInTransactionAsync(
                    connection, transaction, UploadSessionReservationScope, session.OperationId, cancellationToken,
                    remainingGlobalHoldBytes: session.SizeBytes,
                    finalizerWriterId: finalizer.WriterId,
                    finalizerWriterScope: finalization.WriterScope);
                await transaction.CommitAsync(cancellationToken);
                committed = true;
            }

            if (!reused)
            {
                FolderChangeFeed.Pulse(session.FolderId);
                Interlocked.Increment(ref uploadsCounter);
                Interlocked.Increment(ref writesCounter);
            }
            await RemoveCompletedUploadSessionChunksAsync(session, chunks);
            Log.Information(
                "Lifecycle: {Event} {FileId} {Status} {DeviceId} {CorrelationId} sizeBytes={SizeBytes}",
                "upload_completed",
                record.Id,
                reused ? "unchanged" : "stored",
                deviceId,
                request.HttpContext.Items["CorrelationId"]?.ToString() ?? "none",
                record.Size);
            return Results.Ok(record);
        }
        catch (UploadChunkIntegrityException)
        {
            UploadChunkIntegrity.Report(sessionId);
            return Results.Conflict(new { error = "upload_chunk_integrity", sessionId });
        }
        catch (InvalidOperationException ex) when (ex.Message == "upload_session_not_open")
        {
            return Results.Conflict(new { error = "session_not_open", sessionId });
        }
        finally
        {
            if (assembled is not null)
                TryDelete(assembled.Path);
            if (!committed)
            {
                // Nothing became live: the written object goes, and the hold is active again so the
                // agent can resend chunks or complete once more.
                if (finalBlobName is not null)
                    await stagedBlobStorage.DeleteIfExistsAsync(finalBlobName, CancellationToken.None);
                await ClearUploadSessionFinalizationOutputsAsync(metadataDbPath, sessionId, session.OperationId, CancellationToken.None);
                await durableUploadReservationStore.RestoreActiveAfterFailedFinalizationAsync(
                    UploadSessionReservationScope, session.OperationId, CancellationToken.None,
                    restoredGlobalHoldBytes: null,
                    finalizerWriterId: finalizer.WriterId,
                    finalizerWriterScope: finalization.WriterScope);
            }
        }
    }

    /// <summary>
    /// The answer for a session that is no longer open: a completed one answers its file record
    /// again; one whose record is gone, or an aborted one, is the not-open refusal.
    /// </summary>
    private static async Task<IResult> CompletedUploadSessionResultAsync(UploadSessionRecord session)
    {
        if (session.State == UploadSessionState.Completed
            && await LoadFileRecordByIdAsync(metadataDbPath, session.FileRecordId) is { } record)
        {
            return Results.Ok(record);
        }
        return UploadSessionNotOpenResult(session);
    }

    /// <summary>409 with the code the agent reads to start a fresh session: session_completed or session_aborted.</summary>
    private static IResult UploadSessionNotOpenResult(UploadSessionRecord session) =>
        Results.Conflict(new
        {
            error = session.State == UploadSessionState.Completed ? "session_completed" : "session_aborted",
            sessionId = session.SessionId
        });

    /// <summary>
    /// Why a session's hold admits no chunk writer: its completion is running (409
    /// upload_finalization_in_progress), or it expired or is being cleaned up (409 session_expired).
    /// </summary>
    private static async Task<IResult> UploadReservationNotActiveResultAsync(UploadSessionRecord session, CancellationToken cancellationToken)
    {
        var snapshot = await durableUploadReservationStore.GetSnapshotAsync(UploadSessionReservationScope, session.OperationId, cancellationToken);
        return snapshot?.Status == "finalizing"
            ? Results.Conflict(new { error = "upload_finalization_in_progress", sessionId = session.SessionId })
            : Results.Conflict(new { error = "session_expired", sessionId = session.SessionId });
    }

    /// <summary>
    /// Rebuilds the file a delta session describes: the delta (at <paramref name="deltaPath"/>)
    /// applied to the newest live version of the session's path whose content hash is the session's
    /// base hash. Null when no such version with a plain stored object is held, or the delta does
    /// not apply to it. The rebuilt file lies in the upload temp area, with its size and SHA-256.
    /// </summary>
    private static async Task<AssembledUploadTempFile?> RebuildUploadFromDeltaAsync(
        UploadSessionRecord session,
        string deltaPath,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(session.BaseBlobHash))
            return null;
        FileRecord? baseRecord = null;
        await using (var connection = ServerDb.Create(metadataDbPath))
        {
            await connection.OpenAsync(cancellationToken);
            await using var select = connection.CreateCommand();
            select.CommandText = "SELECT " + FileRecordColumns + """
                 FROM file_records
                WHERE folder_id = @folder_id AND relative_path = @relative_path COLLATE NOCASE
                  AND content_hash = @content_hash COLLATE NOCASE AND is_deleted = 0
                ORDER BY version DESC
                LIMIT 1;
                """;
            select.AddParam("@folder_id", session.FolderId);
            select.AddParam("@relative_path", session.RelativePath);
            select.AddParam("@content_hash", session.BaseBlobHash);
            await using var reader = await select.ExecuteReaderAsync(cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
                baseRecord = ReadFileRecord(reader);
        }
        if (baseRecord is null
            || await PackageObjectStore.LoadAsync(metadataDbPath, baseRecord.Id) is not null
            || !await stagedBlobStorage.ExistsAsync(baseRecord.StoredFileName, cancellationToken))
            return null;

        var tempRoot = GetStorageTempDirectory(storageRoot, "upload-assembly");
        Directory.CreateDirectory(tempRoot);
        var outputPath = Path.Combine(tempRoot, $"{session.SessionId}-{Guid.NewGuid():N}.rebuilt");
        try
        {
            await using (var basis = await stagedBlobStorage.OpenReadAsync(baseRecord.StoredFileName, cancellationToken))
            await using (var delta = File.OpenRead(deltaPath))
            await using (var output = new FileStream(outputPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                new FastRsync.Delta.DeltaApplier(4 * 1024 * 1024).Apply(
                    basis, new FastRsync.Delta.BinaryDeltaReader(delta, null, 4 * 1024 * 1024), output);
            }
            await using var rebuilt = File.OpenRead(outputPath);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(rebuilt, cancellationToken));
            return new AssembledUploadTempFile(outputPath, rebuilt.Length, hash);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            TryDelete(outputPath);
            Log.Warning(ex, "Upload delta did not apply to its base sessionId={SessionId}", session.SessionId);
            return null;
        }
    }

    /// <summary>The newest version of a path in a folder (path compared without case); null when it has none.</summary>
    internal static async Task<FileRecord?> LoadUploadHeadRecordAsync(string dbPath, string folderId, string relativePath)
    {
        if (!MetadataDbExists(dbPath))
            return null;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var select = connection.CreateCommand();
        select.CommandText = "SELECT " + FileRecordColumns + """
             FROM file_records
            WHERE folder_id = @folder_id AND relative_path = @relative_path COLLATE NOCASE
            ORDER BY version DESC
            LIMIT 1;
            """;
        select.AddParam("@folder_id", folderId);
        select.AddParam("@relative_path", relativePath);
        await using var reader = await select.ExecuteReaderAsync();
        return await reader.ReadAsync() ? ReadFileRecord(reader) : null;
    }

    /// <summary>The version a new record of the path takes: one past its newest, 1 for a new path.</summary>
    private static async Task<int> ReadNextFileVersionAsync(DbConnection connection, DbTransaction transaction, string folderId, string relativePath)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT COALESCE(MAX(version), 0)
            FROM file_records
            WHERE folder_id = @folder_id AND relative_path = @relative_path COLLATE NOCASE;
            """;
        command.AddParam("@folder_id", folderId);
        command.AddParam("@relative_path", relativePath);
        return checked(Convert.ToInt32(await command.ExecuteScalarAsync() ?? 0) + 1);
    }

    /// <summary>
    /// Removes a completed session's chunk objects and then its chunk rows and hold (see
    /// <see cref="CompleteUploadSessionCleanupAsync"/>). A failure leaves the hold in cleanup and
    /// is logged; the stale-session sweep finishes it.
    /// </summary>
    private static async Task RemoveCompletedUploadSessionChunksAsync(UploadSessionRecord session, IReadOnlyList<UploadSessionChunkRecord> chunks)
    {
        try
        {
            foreach (var chunk in chunks)
                await stagedBlobStorage.DeleteIfExistsAsync(chunk.BlobName, CancellationToken.None);
            foreach (var leftover in await stagedBlobStorage.ListAsync($".upload-sessions/{session.SessionId}/", CancellationToken.None))
                await stagedBlobStorage.DeleteIfExistsAsync(leftover.BlobName, CancellationToken.None);
            await CompleteUploadSessionCleanupAsync(metadataDbPath, session.SessionId, session.OperationId, stagedBlobStorage, CancellationToken.None);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or DbException)
        {
            Log.Warning(ex, "Upload session chunk cleanup deferred sessionId={SessionId}", session.SessionId);
        }
    }
}
