using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Quota;

namespace VellaTor.Server.ShareLinks;

internal static partial class ShareLinkEndpoints
{
    /// <summary>
    /// POST /share-links: one multipart request (<c>file</c> plus <c>encryptionVersion</c>,
    /// <c>expiresInHours</c>, <c>maxDownloads</c>, <c>recipientEmail</c>, <c>operationId</c>,
    /// <c>contentHash</c>) becomes a share link through a "direct" finalization. Like the chunked
    /// route, only end-to-end encrypted payloads with no plaintext note are accepted.
    /// </summary>
    private static async Task<IResult> CreateSingleRequestShareLinkAsync(
        WebApplication app, Dependencies dependencies, HttpRequest request)
    {
        var options = dependencies.options;
        var dbPath = dependencies.metadataDbPath;
        var ct = request.HttpContext.RequestAborted;
        var (authorized, responseResult, auth) = await dependencies.ResolveShareLinkAuthAsync(request, options.Token, dbPath);
        if (!authorized)
            return responseResult!;
        if (!request.HasFormContentType)
            return Results.BadRequest(new { error = "multipart_form_required" });

        var form = await request.ReadFormAsync(ct);
        if (form["encryptionVersion"].Count != 1 || form["encryptionVersion"][0] != "1")
            return Results.Json(new { error = "share_link_e2e_required" }, statusCode: StatusCodes.Status428PreconditionRequired);
        if (form.ContainsKey("noteText"))
            return Results.BadRequest(new { error = "share_link_note_must_be_encrypted" });
        var file = form.Files.Count == 1 ? form.Files[0] : null;
        if (file is null)
            return Results.BadRequest(new { error = "file_required" });
        if (file.Length <= 0 || file.Length > options.MaxUploadBytes)
            return Results.Json(new
            {
                error = "upload_limit_exceeded",
                reason = "max_upload_size_exceeded",
                max_upload_size_bytes = options.MaxUploadBytes,
                actual_file_size_bytes = file.Length
            }, statusCode: StatusCodes.Status413PayloadTooLarge);

        string deviceId, userId;
        if (auth is not null)
        {
            deviceId = auth.DeviceId;
            userId = auth.UserId;
        }
        else
        {
            deviceId = request.Headers[dependencies.DeviceIdHeaderName].FirstOrDefault()?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(deviceId))
                return Results.BadRequest("X-Device-Id header is required");
            var owner = await dependencies.GetDeviceOwnerUserIdAsync(dbPath, deviceId);
            if (owner is null)
                return Results.NotFound(new { error = "device_not_found", deviceId });
            userId = owner;
        }

        int? Number(string name) =>
            int.TryParse(form[name].FirstOrDefault(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? value : null;
        var expiresInHours = Number("expiresInHours") is { } hours
            ? Math.Clamp(hours, 1, 8760)
            : options.ShareLinkDefaultTtlHours;
        var maxDownloads = Number("maxDownloads") is { } downloads ? Math.Max(1, downloads) : (int?)null;
        var recipientEmail = VellaTor.Core.Auth.EmailAuthValidation.NormalizeEmail(form["recipientEmail"].FirstOrDefault() ?? string.Empty);
        if (recipientEmail is null || !VellaTor.Core.Auth.EmailAuthValidation.IsValidEmail(recipientEmail))
            recipientEmail = null;
        var operationId = form["operationId"].FirstOrDefault()?.Trim();
        if (!string.IsNullOrWhiteSpace(operationId) && operationId.Length is < 16 or > 200)
            return Results.BadRequest(new { error = "invalid_operation_id" });

        var user = await dependencies.GetUserByIdAsync(dbPath, userId);
        if (dependencies.IsMonetizationEnabled(user))
            dependencies.EnsureActiveShareLinkCapacity(dbPath, userId, user?.Plan);
        var effectiveQuota = dependencies.GetEffectiveQuotaBytes(user, options.RelayQuotaBytes);
        var committedBytes = dependencies.GetUserQuotaBytes(dbPath, userId);
        var shareBytes = dependencies.GetUserShareLinkBytes(dbPath, userId);
        if (!QuotaGate.Allows(committedBytes, shareBytes, file.Length, effectiveQuota))
            return dependencies.BuildRelayQuotaExceededResponse(effectiveQuota, committedBytes + shareBytes, file.Length, 0, 0);

        string contentHash;
        await using (var hashed = file.OpenReadStream())
            contentHash = Convert.ToHexString(await SHA256.HashDataAsync(hashed, ct));
        var declaredHash = form["contentHash"].FirstOrDefault()?.Trim();
        if (!string.IsNullOrWhiteSpace(declaredHash)
            && !string.Equals(declaredHash, contentHash, StringComparison.OrdinalIgnoreCase))
            return Results.BadRequest(new { error = "content_hash_mismatch" });

        // Without a client operation id the row still gets a key of its own, so the prepared
        // payload is counted and protected from the orphan sweep until it commits.
        var input = new ShareLinkFinalizationInput(
            userId, "direct", string.IsNullOrWhiteSpace(operationId) ? Guid.NewGuid().ToString("N") : operationId, deviceId,
            "encrypted-file", file.Length, contentHash, maxDownloads, recipientEmail, expiresInHours,
            EncryptionVersion: 1);
        return await FinalizeShareLinkAsync(app, dependencies, input, ShareFinalizationRoute.Direct,
            file.OpenReadStream, ct);
    }

    /// <summary>
    /// POST /share-links/uploads/{uploadId}/complete: once every chunk is staged, the chunks are
    /// joined, hashed and finalized as a "chunked" link recorded under the upload id; the
    /// staging and its durable reservation are then released. Missing chunks answer 409
    /// <c>{"status":"incomplete","missingChunks":[…]}</c> so the client resends them.
    /// </summary>
    private static async Task<IResult> CompleteShareUploadAsync(
        WebApplication app, Dependencies dependencies, HttpRequest request, string uploadId,
        ShareLinkUploadCompleteRequest? payload)
    {
        var options = dependencies.options;
        var dbPath = dependencies.metadataDbPath;
        var storage = dependencies.stagedBlobStorage;
        var ct = request.HttpContext.RequestAborted;
        var auth = await dependencies.ResolveShareLinkAuthAsync(request, options.Token, dbPath);
        if (!auth.Authorized)
            return auth.ResponseResult!;

        var metaBytes = await dependencies.ReadStagedBlobBytesAsync(storage, dependencies.ShareUploadMetaBlob(uploadId), ct);
        var meta = metaBytes is null ? null : JsonSerializer.Deserialize<ShareLinkUploadMeta>(metaBytes);
        if (meta is null || !string.Equals(meta.UploadId, uploadId, StringComparison.Ordinal))
            return Results.NotFound(new { error = "not_found", uploadId });
        var callerUserId = auth.Auth?.UserId
            ?? await dependencies.GetDeviceOwnerUserIdAsync(dbPath,
                request.Headers[dependencies.DeviceIdHeaderName].FirstOrDefault()?.Trim());
        if (callerUserId is null
            || (!string.Equals(callerUserId, meta.UserId, StringComparison.Ordinal)
                && !await dependencies.shareLinkFinalizationCoordinator.IsMergedCreatorAliasAsync(callerUserId, meta.UserId, ct)))
            return Results.NotFound(new { error = "not_found", uploadId });
        if (meta.EncryptionVersion != 1)
            return Results.Json(new { error = "share_link_e2e_required" }, statusCode: StatusCodes.Status428PreconditionRequired);

        var staged = (await storage.ListAsync(dependencies.ShareUploadDirPrefix(uploadId), ct))
            .Select(item => item.BlobName).ToHashSet(StringComparer.Ordinal);
        var missing = Enumerable.Range(0, meta.TotalChunks)
            .Where(index => !staged.Contains(dependencies.ShareUploadChunkBlob(uploadId, index)))
            .ToArray();
        if (missing.Length > 0)
            return Results.Conflict(new { status = "incomplete", missingChunks = missing });

        var joinedPath = Path.Combine(Path.GetTempPath(), "vellator-share-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            string contentHash;
            long joinedBytes;
            await using (var joined = new FileStream(joinedPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                for (var index = 0; index < meta.TotalChunks; index++)
                {
                    await using var chunk = await storage.OpenReadAsync(dependencies.ShareUploadChunkBlob(uploadId, index), ct);
                    await chunk.CopyToAsync(joined, ct);
                }
                joinedBytes = joined.Length;
            }
            if (joinedBytes != meta.SizeBytes)
                return Results.BadRequest(new { error = "upload_size_mismatch", expected = meta.SizeBytes, actual = joinedBytes });
            await using (var hashed = File.OpenRead(joinedPath))
                contentHash = Convert.ToHexString(await SHA256.HashDataAsync(hashed, ct));
            foreach (var expected in new[] { meta.ContentHash, payload?.ContentHash?.Trim() })
            {
                if (!string.IsNullOrWhiteSpace(expected)
                    && !string.Equals(expected, contentHash, StringComparison.OrdinalIgnoreCase))
                    return Results.BadRequest(new { error = "content_hash_mismatch" });
            }

            var input = new ShareLinkFinalizationInput(
                meta.UserId, "chunked", uploadId, meta.DeviceId, meta.FileName, meta.SizeBytes,
                contentHash, meta.MaxDownloads, meta.RecipientEmail, meta.ExpiresInHours,
                EncryptionVersion: meta.EncryptionVersion, PhysicalUploadId: uploadId);
            var result = await FinalizeShareLinkAsync(app, dependencies, input, ShareFinalizationRoute.Chunked,
                () => File.OpenRead(joinedPath), ct,
                () => ReleaseCompletedStagingAsync(app, dependencies, uploadId, meta.TotalChunks));
            return result;
        }
        finally
        {
            try { File.Delete(joinedPath); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Writes the payload under the scope's stored file name and commits the link. A failure
    /// before the commit removes the written blob and marks the attempt failed (or
    /// cleanup_pending when the blob could not be removed), so the same operation may retry.
    /// </summary>
    private static async Task<IResult> FinalizeShareLinkAsync(
        WebApplication app, Dependencies dependencies, ShareLinkFinalizationInput input,
        ShareFinalizationRoute route, Func<Stream> openPayload, CancellationToken ct,
        Func<Task>? afterCommit = null)
    {
        var faults = dependencies.shareFinalizationFaultInjector;
        void Fault(ShareFinalizationFaultPoint point)
        {
            if (faults?.ShouldFail(route, point) == true)
                throw ShareFinalizationFaultInjector.CreateFailure(route, point);
        }

        await using var scope = await dependencies.shareLinkFinalizationCoordinator.BeginAsync(input, ct);
        if (scope.Disposition == ShareLinkFinalizationDisposition.Replay)
            return dependencies.ShareLinkFinalizationResponse(scope.Result, false);
        if (scope.Disposition != ShareLinkFinalizationDisposition.Created)
            return dependencies.ShareLinkFinalizationUnavailable(scope.Disposition);

        try
        {
            Fault(ShareFinalizationFaultPoint.BeforeBlobWrite);
            await using (var payload = openPayload())
                await dependencies.stagedBlobStorage.PutAsync(scope.StoredFileName, payload, ct);
            scope.BlobWritten = true;
            Fault(ShareFinalizationFaultPoint.AfterBlobWrite);

            await using var connection = ServerDb.Create(dependencies.metadataDbPath);
            await connection.OpenAsync(ct);
            await using (var transaction = await connection.BeginTransactionAsync(ct))
            {
                await ShareLinkFinalizationCoordinator.InsertLinkAsync(scope, connection, transaction, ct);
                Fault(ShareFinalizationFaultPoint.MetadataInsert);
                await transaction.CommitAsync(ct);
            }
            ShareLinkFinalizationCoordinator.MarkCommitted(scope);
        }
        catch (Exception ex)
        {
            app.Logger.LogWarning(ex, "Share-link finalization failed route={Route} linkId={LinkId}", route, scope.LinkId);
            if (scope.BlobWritten)
            {
                try
                {
                    await dependencies.stagedBlobStorage.DeleteIfExistsAsync(scope.StoredFileName, CancellationToken.None);
                    scope.BlobWritten = false;
                }
                catch (Exception deleteEx)
                {
                    Telemetry.CaptureError("Share-link finalization could not remove its written payload.", deleteEx);
                }
            }
            await dependencies.shareLinkFinalizationCoordinator.AbortAsync(
                scope, ex is OperationCanceledException ? "finalization_cancelled" : "finalization_failed",
                CancellationToken.None);
            throw;
        }

        // The link exists from here on: later steps report but never undo it.
        try
        {
            Fault(ShareFinalizationFaultPoint.CreatedEventInsert);
            await dependencies.InsertShareEventAsync(dependencies.metadataDbPath, scope.LinkId, "created",
                scope.Result.RecipientEmail, null, scope.Result.CreatedAtUtc);
        }
        catch (Exception ex)
        {
            app.Logger.LogWarning(ex, "Share-link created event was not recorded linkId={LinkId}", scope.LinkId);
        }
        if (afterCommit is not null)
            await afterCommit();
        if (dependencies.sharePostCommitTestBarrier is { } barrier)
            await barrier.SignalAndWaitAsync(ct);
        if (faults?.ShouldFail(route, ShareFinalizationFaultPoint.AfterMetadataCommitCancellation) == true)
            await ShareFinalizationFaultInjector.WaitForRequestCancellationAfterCommitAsync(ct);
        Fault(ShareFinalizationFaultPoint.AfterMetadataCommit);
        Serilog.Log.Information("Lifecycle: {Event} {LinkId} {Status} sizeBytes={SizeBytes}",
            "share_link_created", scope.LinkId, "ok", scope.Result.SizeBytes);
        return dependencies.ShareLinkFinalizationResponse(scope.Result, false);
    }

    /// <summary>
    /// After a chunked link committed: deletes the upload's staging (metadata last) and releases
    /// its durable reservation, whose bytes the committed link now counts. A failure leaves the
    /// reservation marked cleanup-pending for the stale-upload sweep.
    /// </summary>
    private static async Task ReleaseCompletedStagingAsync(
        WebApplication app, Dependencies dependencies, string uploadId, int totalChunks)
    {
        var store = dependencies.durableUploadReservationStore;
        var storage = dependencies.stagedBlobStorage;
        try
        {
            if (store is not null)
            {
                var cleanup = await store.TryBeginCleanupAsync(ShareChunkedReservationScope, uploadId, CancellationToken.None);
                if (cleanup == DurableUploadCleanupDisposition.InProgress)
                {
                    await store.MarkCleanupPendingAsync(ShareChunkedReservationScope, uploadId, CancellationToken.None);
                    cleanup = await store.TryBeginCleanupAsync(ShareChunkedReservationScope, uploadId, CancellationToken.None);
                }
                if (cleanup is not (DurableUploadCleanupDisposition.Acquired
                    or DurableUploadCleanupDisposition.Released or DurableUploadCleanupDisposition.CleanupPending))
                    return;
            }
            for (var index = 0; index < totalChunks; index++)
                await storage.DeleteIfExistsAsync(dependencies.ShareUploadChunkBlob(uploadId, index), CancellationToken.None);
            await storage.DeleteIfExistsAsync(dependencies.ShareUploadMetaBlob(uploadId), CancellationToken.None);
            if (store is not null)
                await store.ReleaseAfterCleanupAsync(ShareChunkedReservationScope, uploadId, CancellationToken.None);
        }
        catch (Exception ex)
        {
            app.Logger.LogWarning(ex, "Completed share-upload staging was not released uploadId={UploadId}", uploadId);
            if (store is not null)
                await store.MarkCleanupPendingAsync(ShareChunkedReservationScope, uploadId, CancellationToken.None);
        }
    }
}
