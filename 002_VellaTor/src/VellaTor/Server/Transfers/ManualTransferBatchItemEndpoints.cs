/*
 * Registers an HTTP POST handler that accepts the encrypted file for one index of a manual
 * transfer batch. It checks the upload against the batch's stored manifest and the request's
 * end-to-end admission, reserves quota, stages the bytes as a blob and records a pending transfer
 * row. The handler first authenticates and loads the batch and manifest item. It then looks for an
 * earlier row for the same slot or the same client operation id, so a repeated upload returns the
 * existing result instead of creating a second row. New uploads claim a durable reservation
 * through TryClaimItemAsync, take a writer lease, read the multipart form and stream it into a
 * temp file. The blob, the row, the slot binding and the reservation promotion are then committed
 * together. Once the claim is granted, a finally block either releases it or marks it
 * cleanup-pending, depending on whether the staged bytes are proven committed or absent.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using VellaTor.Core.Data;
using VellaTor.Core.Storage;
using VellaTor.Core.Transfers;

namespace VellaTor.Server.Transfers;

/// <summary>
/// Static holder for the batch item route and its helpers; all state comes from the Dependencies
/// object captured by the route lambda and from the metadata database.
/// </summary>
internal static class ManualTransferBatchItemEndpoints
{
    /// <summary>
    /// Reservation scope for a batch is this prefix plus the batch id, e.g. batch "abc" gives
    /// "manual-batch-item:abc", so every item of one batch shares one scope and only the per-item
    /// operation id tells them apart.
    /// </summary>
    private const string ItemReservationScopePrefix = "manual-batch-item:";

    /// <summary>
    /// Must be called once while the app is being built; the lambda below closes over both app (for
    /// its logger) and dependencies for the lifetime of the app.
    /// </summary>
    internal static void Map(
        Microsoft.AspNetCore.Builder.WebApplication app,
        ManualTransferEndpoints.Dependencies dependencies)
    {
        // The int route constraint means a non-integer index segment never reaches this handler;
        // negative integers do match and are rejected below.
        app.MapPost("/manual-transfer-batches/{id}/items/{index:int}",
            async (HttpRequest request, string id, int index) =>
            {
                // Bearer authentication runs before anything else; when it yields a non-null
                // result, that result (an error response) is returned unchanged and session is not
                // used.
                var dep = dependencies.RequireBearerSessionAsync;
                (AuthAccessValidation session, IResult? result) = await dep(
                    request, dependencies.metadataDbPath);
                if (result is not null) return result;

                // The batch id is checked with IsSafeId before it is used anywhere, and only the
                // lower bound of index is checked here; the upper bound needs the declared item
                // count from the database.
                if (!ManualTransferBatchEndpoints.IsSafeId(id) || index < 0)
                    return Results.BadRequest(new { error = "invalid_batch_item_identity" });
                // The admission read from the request supplies the wire length, wire hash, digest
                // and context (batch id, index, file name, operation id) that almost every later
                // check compares against.
                var admitted = ManualTransferE2eEndpoints.Admitted(request);

                // One connection serves every query in this handler, including the final commit
                // transaction and the post-failure lookups.
                await using var db = ServerDb.Create(dependencies.metadataDbPath);
                await db.OpenAsync();
                // Declared outside the following block so they outlive the command and reader that
                // the block disposes.
                string receiverDeviceId, senderDeviceName, receiverDeviceName, clientBatchId;
                int declaredCount;
                List<ManualTransferBatchManifestItem> manifest;
                ManualTransferBatchManifestItem item;
                {
                    await using var cmd = db.CreateCommand();
                    // Both joins require the sender and receiver devices to belong to the batch's
                    // user and to be unrevoked, and the WHERE ties the batch to this user and this
                    // sender device, so a foreign batch or a revoked device shows up as not found
                    // rather than forbidden.
                    cmd.CommandText = @"SELECT b.receiver_device_id, b.item_count, b.status, b.expires_at_utc,
       sender.name, receiver.name, b.manifest_json, b.client_batch_id
FROM manual_transfer_batches b
JOIN devices sender ON sender.id = b.sender_device_id
    AND sender.user_id = b.user_id AND sender.revoked_at_utc IS NULL
JOIN devices receiver ON receiver.id = b.receiver_device_id
    AND receiver.user_id = b.user_id AND receiver.revoked_at_utc IS NULL
WHERE b.id = @id AND b.user_id = @user_id AND b.sender_device_id = @sender_device_id
LIMIT 1;";
                    cmd.AddParam("@id", id);
                    cmd.AddParam("@user_id", session.UserId);
                    cmd.AddParam("@sender_device_id", session.DeviceId);
                    // Every database call in the handler uses the request-aborted token, so a
                    // client disconnect cancels pending queries.
                    await using var reader = await cmd.ExecuteReaderAsync(request.HttpContext.RequestAborted);
                    if (!await reader.ReadAsync(request.HttpContext.RequestAborted))
                        return Results.NotFound(new { error = "batch_not_found" });
                    receiverDeviceId = reader.GetString(0);
                    declaredCount = reader.GetI32(1);
                    var status = reader.GetString(2);
                    // Expiry is stored as text and parsed here; a value that does not parse throws
                    // rather than being treated as expired.
                    var expiresAt = DateTimeOffset.Parse(reader.GetString(3));
                    senderDeviceName = reader.GetString(4);
                    receiverDeviceName = reader.GetString(5);
                    clientBatchId = reader.GetString(7);
                    // A null manifest deserialises to an empty list, so every index then falls
                    // through to the sentinel below and is reported as a manifest mismatch.
                    manifest = JsonSerializer.Deserialize<List<ManualTransferBatchManifestItem>>(
                        reader.GetString(6)) ?? new List<ManualTransferBatchManifestItem>();
                    // SingleOrDefault throws if the manifest holds two items with the same index.
                    // When no item matches, a sentinel with Index -1 and size -1 is used so the
                    // checks below can report a mismatch without null handling.
                    item = manifest.SingleOrDefault(i => i.Index == index) ??
                        new ManualTransferBatchManifestItem(-1, null!, -1, null!, null!, null!);
                    // Status and expiry are checked before the index range, so a closed or expired
                    // batch answers 409 even for an out-of-range index.
                    if (status != "preparing" || expiresAt <= DateTimeOffset.UtcNow)
                        return Results.Conflict(new { error = "batch_not_preparing", status });
                    // Valid indices run from 0 to item_count - 1; with item_count 3, index 3 is
                    // rejected here with 400.
                    if (index >= declaredCount)
                        return Results.BadRequest(new { error = "batch_index_out_of_range", index, item_count = declaredCount });
                    // The sentinel's Index -1 can never equal a non-negative index, so a manifest
                    // without this index lands here with 409.
                    if (item.Index != index || item.SizeBytes < 0)
                        return Results.Conflict(new { error = "batch_item_manifest_mismatch", batch_id = id, index });
                    // The manifest size is checked against the upload limit before any body is
                    // read, so an oversized item is refused with 413 without consuming the
                    // request.
                    if (item.SizeBytes > dependencies.options.MaxUploadBytes)
                        return Results.Json(new
                        {
                            error = "upload_limit_exceeded",
                            code = "max_upload_size_exceeded",
                            limit_bytes = dependencies.options.MaxUploadBytes
                        }, statusCode: StatusCodes.Status413PayloadTooLarge);
                    // The byte length the client was admitted for must equal the manifest's size
                    // for this item.
                    ManualTransferE2eProtocol.Require(admitted.WireLength == item.SizeBytes, "manual_e2e_admission_mismatch");
                    // Binds the admission to exactly this batch, index, file name, envelope digest
                    // and wire hash. Hashes are compared case-insensitively because they are hex
                    // strings whose letter case can differ.
                    ManualTransferE2eProtocol.Require(admitted.Context.ClientBatchId == clientBatchId &&
                        admitted.Context.BatchIndex == index && admitted.Context.FileName == item.FileName &&
                        item.EnvelopeDigest == admitted.Digest() &&
                        string.Equals(item.ContentHash, admitted.WireHash, StringComparison.OrdinalIgnoreCase),
                        "manual_e2e_admission_mismatch");
                }
                // First replay check: does a transfer already occupy this batch slot?
                string? priorOperation = null;
                ManualTransferRow? prior = null;
                {
                    await using var cmd = db.CreateCommand();
                    // The query appends client_transfer_id after RowColumns, and the reader takes
                    // it from ordinal 22, so this relies on RowColumns yielding exactly 22 columns
                    // (ordinals 0 to 21).
                    cmd.CommandText = @"SELECT " + ManualTransferQueries.RowColumns("status") + @", client_transfer_id
FROM manual_transfers
WHERE batch_id = @batch_id AND batch_index = @batch_index
LIMIT 1;";
                    cmd.AddParam("@batch_id", id);
                    cmd.AddParam("@batch_index", index);
                    await using var reader = await cmd.ExecuteReaderAsync(request.HttpContext.RequestAborted);
                    if (await reader.ReadAsync(request.HttpContext.RequestAborted))
                    {
                        prior = dependencies.ReadManualTransferRow(reader);
                        priorOperation = reader.GetString(22);
                    }
                }
                // The slot is already filled. Every stored attribute, including the client
                // operation id, must match this admission; then the request body itself is hashed
                // so a retry returns 200 with the existing row only when it carries the same
                // bytes.
                if (prior is { } existing)
                {
                    if (!string.Equals(priorOperation, admitted.Context.OperationId, StringComparison.Ordinal) ||
                        existing.BatchId != id || existing.BatchIndex != index ||
                        existing.E2eDigest != admitted.Digest() || existing.OriginalFileName != item.FileName ||
                        existing.SizeBytes != admitted.WireLength ||
                        !string.Equals(existing.ContentHash, admitted.WireHash, StringComparison.OrdinalIgnoreCase))
                        return Results.Conflict(new { error = "batch_index_conflict", batch_id = id, index });
                    // Reads and hashes the multipart body directly instead of staging it, because
                    // nothing will be stored for a replay.
                    var replayHash = await ReadReplayContentHashAsync(
                        request, receiverDeviceId, clientBatchId, index, item);
                    return string.Equals(existing.ContentHash, replayHash, StringComparison.OrdinalIgnoreCase)
                        ? Results.Ok(ManualTransferProjection.ForSender(existing))
                        : Results.Conflict(new { error = "batch_index_conflict", batch_id = id, index });
                }
                // Second replay check: the same client operation id may already be used by this
                // user and sender device for another slot, which the slot lookup above would not
                // find.
                ManualTransferRow? operationPrior = null;
                {
                    await using var cmd = db.CreateCommand();
                    cmd.CommandText = @"SELECT " + ManualTransferQueries.RowColumns("status") + @"
FROM manual_transfers
WHERE user_id = @user_id AND sender_device_id = @sender_device_id
  AND client_transfer_id = @client_transfer_id
LIMIT 1;";
                    cmd.AddParam("@user_id", session.UserId);
                    cmd.AddParam("@sender_device_id", session.DeviceId);
                    cmd.AddParam("@client_transfer_id", admitted.Context.OperationId);
                    await using var reader = await cmd.ExecuteReaderAsync(request.HttpContext.RequestAborted);
                    if (await reader.ReadAsync(request.HttpContext.RequestAborted))
                        operationPrior = dependencies.ReadManualTransferRow(reader);
                }
                if (operationPrior is { } operationExisting)
                {
                    // An operation id reused for a different batch, index, digest, name, size or
                    // hash is a client_transfer_id_conflict rather than a batch_index_conflict.
                    if (operationExisting.BatchId != id || operationExisting.BatchIndex != index ||
                        operationExisting.E2eDigest != admitted.Digest() ||
                        operationExisting.OriginalFileName != item.FileName ||
                        operationExisting.SizeBytes != admitted.WireLength ||
                        !string.Equals(operationExisting.ContentHash, admitted.WireHash, StringComparison.OrdinalIgnoreCase))
                        return Results.Conflict(new { error = "client_transfer_id_conflict", operation_id = admitted.Context.OperationId });
                    var replayHash = await ReadReplayContentHashAsync(
                        request, receiverDeviceId, clientBatchId, index, item);
                    return string.Equals(operationExisting.ContentHash, replayHash, StringComparison.OrdinalIgnoreCase)
                        ? Results.Ok(ManualTransferProjection.ForSender(operationExisting))
                        : Results.Conflict(new { error = "client_transfer_id_conflict", operation_id = admitted.Context.OperationId });
                }

                // Quota is computed only for new uploads, after both replay paths have returned.
                var user = await dependencies.GetUserByIdAsync(dependencies.metadataDbPath, session.UserId);
                var userLimit = dependencies.GetEffectiveQuotaBytes(user, dependencies.options.RelayQuotaBytes);
                // Generated before the claim because it becomes part of the reservation operation
                // id and of the stored blob name; format "N" gives 32 hex digits with no hyphens.
                var transferId = Guid.NewGuid().ToString("N");
                // Delay only when the environment variable parses to an integer from 1 to 10000
                // milliseconds; the wait is cancelled with the request.
                if (int.TryParse(Environment.GetEnvironmentVariable(
                        "VELLATOR_TEST_MANUAL_BATCH_ITEM_ADMISSION_DELAY_MS"), out var itemDelayMs) &&
                    itemDelayMs > 0 && itemDelayMs <= 10000)
                {
                    app.Logger.LogInformation(
                        "Test hook: manual batch item admission delayed batch={BatchId} index={Index}", id, index);
                    await Task.Delay(itemDelayMs, request.HttpContext.RequestAborted);
                }
                // Uses the shared durable reservation store when one is configured; otherwise it
                // builds one whose reserved-bytes callbacks read the in-memory upload quota and
                // staged cap ledgers.
                var batchItemReservationStore = dependencies.durableUploadReservationStore ??
                    new DurableUploadReservationStore(
                        dependencies.metadataDbPath,
                        null,
                        scope => dependencies.uploadQuotaLedger.ReservedBytes(scope),
                        () => dependencies.stagedCapLedger.ReservedBytes);
                // Claims quota for this item in the batch scope before the body is read, so quota
                // and global cap failures are answered without consuming the upload.
                var itemClaim = await TryClaimItemAsync(
                        batchItemReservationStore,
                        dependencies,
                        id,
                        index,
                        session.UserId,
                        session.DeviceId,
                        admitted.Digest(),
                        transferId,
                        item.SizeBytes,
                        userLimit,
                        request.HttpContext.RequestAborted);
                // Each non-granted claim returns early, before the try block, so the finally block
                // that releases claims is never reached for a claim that was not granted.
                if (itemClaim.Disposition == BatchItemClaimDisposition.Stale)
                    return Results.Conflict(new { error = "batch_not_preparing" });
                if (itemClaim.Disposition == BatchItemClaimDisposition.InProgress)
                    return Results.Conflict(new
                    {
                        error = "batch_item_in_progress",
                        batch_id = id,
                        index
                    });
                // The quota response reports current usage as the user's quota bytes plus
                // share-link bytes, with this item's size as the requested amount.
                if (itemClaim.Disposition == BatchItemClaimDisposition.UserQuotaExceeded)
                {
                    var shareLinkBytes = dependencies.GetUserShareLinkBytes(dependencies.metadataDbPath, session.UserId);
                    return dependencies.BuildRelayQuotaExceededResponse(
                        userLimit,
                        dependencies.GetUserQuotaBytes(dependencies.metadataDbPath, session.UserId) + shareLinkBytes,
                        item.SizeBytes,
                        0,
                        0);
                }
                if (itemClaim.Disposition == BatchItemClaimDisposition.GlobalCapExceeded)
                    return dependencies.GlobalStagedCapBackpressure(item.SizeBytes);
                // Guards against a claim value that none of the branches above handle.
                if (itemClaim.Disposition != BatchItemClaimDisposition.Granted)
                    throw new InvalidOperationException("Unexpected manual batch item admission result.");
                // Starts true because nothing has been staged yet, so releasing the claim is
                // correct for any early return before the blob upload begins.
                var releaseItemAfterCleanup = true;

                try
                {
                    // Only one writer may hold the lease for this scope and operation id; it is
                    // disposed at the end of the try block.
                    await using var itemWriterLease = await batchItemReservationStore.TryAcquireWriterAsync(
                        itemClaim.Scope!, itemClaim.OperationId!, request.HttpContext.RequestAborted);
                    // Another writer holds this claim, so the finally block marks it
                    // cleanup-pending instead of releasing it, and the caller gets 409.
                    if (itemWriterLease is null)
                    {
                        releaseItemAfterCleanup = false;
                        return Results.Conflict(new
                        {
                            error = "batch_item_in_progress",
                            batch_id = id,
                            index
                        });
                    }
                    // Sets the request's form limits for this wire length and returns the logical
                    // limit on the whole form size.
                    var logicalFormLimit = ManualTransferEndpoints.ApplyManualTransferFormLimits(
                        request, admitted.WireLength);
                    // A declared Content-Length above the form limit is refused with 413 before
                    // the body is read; requests without a Content-Length pass this check.
                    if (request.ContentLength is { } contentLength && contentLength > logicalFormLimit)
                        return Results.Json(new
                        {
                            error = "upload_limit_exceeded",
                            code = "max_upload_size_exceeded",
                            limit_bytes = dependencies.options.MaxUploadBytes
                        }, statusCode: StatusCodes.Status413PayloadTooLarge);
                    // Scratch estimate is Content-Length clamped between 1 and the form limit;
                    // with limit 1,000,000, no Content-Length gives 1,000,000 and a Content-Length
                    // of 0 gives 1.
                    long itemScratchEstimate = Math.Max(1L, Math.Min(request.ContentLength ?? logicalFormLimit,
                        logicalFormLimit));
                    // Reserves local scratch space for reading the form; a null result means not
                    // enough free space and is answered with 507.
                    var itemScratch = dependencies.uploadScratchReservationFactory.TryReserve(
                        itemScratchEstimate,
                        admitted.WireLength,
                        admitted.WireLength);
                    if (itemScratch is null)
                    {
                        return Results.Json(new
                        {
                            status = "backpressure",
                            reason = "relay_storage_pressure",
                            estimated_upload_bytes = request.ContentLength ?? logicalFormLimit,
                            message = "Relay storage has insufficient free space for this transfer. Retry after cleanup or after the operator frees storage."
                        }, statusCode: StatusCodes.Status507InsufficientStorage);
                    }
                    // Disposing the reservation at the end of the try block returns the scratch
                    // space, whichever way the handler exits.
                    using var scratchReservation = itemScratch;
                    // Reads the whole multipart form under the limits set above, so the file
                    // length is known before any further checks.
                    var form = await request.ReadFormAsync(request.HttpContext.RequestAborted);
                    var formFile = form.Files.GetFile("file");
                    // A missing clientTransferId field yields an empty string here, which IsSafeId
                    // then judges.
                    var itemClientTransferId = form["clientTransferId"].ToString().Trim();
                    if (formFile is null)
                        return Results.BadRequest("Missing form file field 'file'");
                    // The form's file length must equal the admitted wire length exactly, not
                    // merely fit under it.
                    if (formFile.Length != admitted.WireLength)
                        return Results.BadRequest("Uploaded file length did not match the authenticated admission");
                    // Shrinks or grows the scratch reservation from the estimate to the real file
                    // length; if growing fails, the request is answered with 507.
                    if (!dependencies.uploadScratchReservationFactory.TryResize(
                            scratchReservation, itemScratchEstimate, formFile.Length, formFile.Length))
                        return Results.Json(new
                        {
                            status = "backpressure",
                            reason = "relay_storage_pressure",
                            estimated_upload_bytes = formFile.Length,
                            message = "Relay storage has insufficient free space for this transfer. Retry after cleanup or after the operator frees storage."
                        }, statusCode: StatusCodes.Status507InsufficientStorage);
                    if (!ManualTransferBatchEndpoints.IsSafeId(itemClientTransferId))
                        return Results.BadRequest(new { error = "invalid_client_transfer_id" });
                    // Repeats the upload limit check on the actual file, in addition to the
                    // manifest-size check made earlier.
                    if (formFile.Length > dependencies.options.MaxUploadBytes)
                        return Results.Json(new
                        {
                            error = "upload_limit_exceeded",
                            code = "max_upload_size_exceeded",
                            limit_bytes = dependencies.options.MaxUploadBytes
                        }, statusCode: StatusCodes.Status413PayloadTooLarge);
                    // Keeps only the last path segment of the client-supplied name and trims it,
                    // e.g. "docs/a.txt " becomes "a.txt".
                    var originalName = Path.GetFileName(formFile.FileName).Trim();
                    // Rebuilds the encryption envelope from the form fields, bound to this
                    // receiver, client batch id and index.
                    var envelope = ManualTransferE2eEndpoints.ReadEnvelope(
                        request, form, formFile, itemClientTransferId, originalName,
                        receiverDeviceId, null, clientBatchId, index);
                    // The envelope carried in the form must have the same digest as the manifest
                    // recorded at batch creation.
                    ManualTransferE2eProtocol.Require(
                        item.EnvelopeDigest == envelope.Admission.Digest(),
                        "manual_e2e_batch_item_changed");
                    // File names are compared ordinally, so case or Unicode-form differences count
                    // as a mismatch.
                    if (item.Index != index || !string.Equals(item.FileName, originalName, StringComparison.Ordinal) ||
                        item.SizeBytes != formFile.Length)
                        return Results.Conflict(new
                        {
                            error = "batch_item_manifest_mismatch", batch_id = id, index
                        });
                    {
                        // Repeats the slot lookup now that the body has been read, because a
                        // parallel request may have committed this slot since the first check; the
                        // uploaded file itself is hashed for comparison.
                        await using var cmd = db.CreateCommand();
                        cmd.CommandText = @"SELECT " + ManualTransferQueries.RowColumns("status") + @", client_transfer_id
FROM manual_transfers
WHERE batch_id = @batch_id AND batch_index = @batch_index
LIMIT 1;";
                        cmd.AddParam("@batch_id", id);
                        cmd.AddParam("@batch_index", index);
                        await using var reader = await cmd.ExecuteReaderAsync(request.HttpContext.RequestAborted);
                        if (await reader.ReadAsync(request.HttpContext.RequestAborted))
                        {
                            var row = dependencies.ReadManualTransferRow(reader);
                            var uploadHash = await ComputeContentHashAsync(formFile, request.HttpContext.RequestAborted);
                            // Returns the existing row only when the stored operation id, digest,
                            // name, size and content hash all match this upload; otherwise the
                            // slot conflict is reported.
                            return string.Equals(reader.GetString(22), itemClientTransferId, StringComparison.Ordinal) &&
                                row.E2eDigest == envelope.Admission.Digest() && row.OriginalFileName == originalName &&
                                row.SizeBytes == formFile.Length &&
                                string.Equals(row.ContentHash, uploadHash, StringComparison.OrdinalIgnoreCase)
                                ? Results.Ok(ManualTransferProjection.ForSender(row))
                                : Results.Conflict(new { error = "batch_index_conflict", batch_id = id, index });
                        }
                    }
                    {
                        // Repeats the operation id lookup for the same reason, using the id from
                        // the form rather than the one from the admission.
                        await using var cmd = db.CreateCommand();
                        cmd.CommandText = @"SELECT " + ManualTransferQueries.RowColumns("status") + @"
FROM manual_transfers
WHERE user_id = @user_id AND sender_device_id = @sender_device_id
  AND client_transfer_id = @client_transfer_id
LIMIT 1;";
                        cmd.AddParam("@user_id", session.UserId);
                        cmd.AddParam("@sender_device_id", session.DeviceId);
                        cmd.AddParam("@client_transfer_id", itemClientTransferId);
                        await using var reader = await cmd.ExecuteReaderAsync(request.HttpContext.RequestAborted);
                        if (await reader.ReadAsync(request.HttpContext.RequestAborted))
                        {
                            var row = dependencies.ReadManualTransferRow(reader);
                            var uploadHash = await ComputeContentHashAsync(formFile, request.HttpContext.RequestAborted);
                            return row.BatchId == id && row.BatchIndex == index &&
                                row.E2eDigest == envelope.Admission.Digest() && row.OriginalFileName == originalName &&
                                row.SizeBytes == formFile.Length &&
                                string.Equals(row.ContentHash, uploadHash, StringComparison.OrdinalIgnoreCase)
                                ? Results.Ok(ManualTransferProjection.ForSender(row))
                                : Results.Conflict(new { error = "client_transfer_id_conflict", operation_id = itemClientTransferId });
                        }
                    }
                    // Copies the upload into a temp file under the storage root, passing the
                    // manifest size as the expected length; the result carries the temp path, size
                    // and content hash.
                    await using var uploadStream = formFile.OpenReadStream();
                    var tempFile = await dependencies.StreamUploadToTempFileAsync(
                        dependencies.storageRoot, uploadStream, item.SizeBytes, request.HttpContext.RequestAborted);
                    // The staged stream deletes the temp file when disposed, so the temp copy is
                    // removed at the end of the try block on every path.
                    await using var stagedStream = dependencies.OpenTempFileForReadAndDeleteOnClose(tempFile.Path);
                    // Compares bytes actually written to disk against the multipart file length.
                    if (tempFile.SizeBytes != formFile.Length)
                        return Results.BadRequest("Uploaded file length did not match multipart metadata");
                    // The hash of the staged bytes must equal the manifest's content hash, which
                    // closes the gap between what was declared and what arrived.
                    if (item.Index != index || !string.Equals(item.FileName, originalName, StringComparison.Ordinal) ||
                        item.SizeBytes != formFile.Length ||
                        !string.Equals(item.ContentHash, tempFile.ContentHash, StringComparison.OrdinalIgnoreCase))
                        return Results.Conflict(new
                        {
                            error = "batch_item_manifest_mismatch", batch_id = id, index
                        });
                    // The staged bytes' hash must also equal the wire hash inside the envelope.
                    ManualTransferE2eProtocol.Require(
                        tempFile.ContentHash.Equals(envelope.Admission.WireHash, StringComparison.OrdinalIgnoreCase),
                        "manual_e2e_wire_hash_mismatch");
                    var header = new byte[20];
                    // ReadExactlyAsync throws EndOfStreamException when the file holds fewer than
                    // 20 bytes, so very short uploads fail here.
                    await stagedStream.ReadExactlyAsync(header, request.HttpContext.RequestAborted);
                    // Requires the first four bytes to be the ASCII text "TBM1" and bytes 4 and 5
                    // to both equal 1.
                    ManualTransferE2eProtocol.Require(
                        header.AsSpan(0, 4).SequenceEqual("TBM1"u8) && header[4] == 1 && header[5] == 1,
                        "manual_e2e_wire_format_required");
                    // Rewinds so that the blob upload below stores the file from its first byte,
                    // including the header just read.
                    stagedStream.Position = 0;
                    // Blob name is derived from the fresh transfer id, so it is unique to this
                    // attempt and can be deleted without touching another transfer's bytes.
                    var storedFileName = "manual_" + transferId;
                    var createdAt = DateTimeOffset.UtcNow;
                    // Transfer expiry comes from the admission context's Unix seconds, not from
                    // the batch's own expiry.
                    var expiresAt = DateTimeOffset.FromUnixTimeSeconds(envelope.Admission.Context.ExpiresAt);
                    try
                    {
                        // Cleared before the blob upload: from here on bytes may exist in storage,
                        // so any exit that does not prove them committed or deleted leaves the
                        // claim cleanup-pending.
                        releaseItemAfterCleanup = false;
                        await dependencies.stagedBlobStorage.PutAsync(
                            storedFileName, stagedStream, request.HttpContext.RequestAborted);
                        // Everything from the gate to the reservation promotion runs in one
                        // transaction so the row, the envelope, the slot binding and the promotion
                        // become visible together.
                        await using var tx2 = await db.BeginTransactionAsync(request.HttpContext.RequestAborted);
                        // Takes the reservation store's gate inside this transaction before any
                        // check, so the checks and writes below are made under that gate.
                        await DurableUploadReservationStore.AcquireGateInTransactionAsync(
                            db, tx2, request.HttpContext.RequestAborted);
                        // Fails with TransferAccountUnavailableException when the sender is no
                        // longer active; that is caught below and answered with 401.
                        await TransferAccountAuthority.RequireActiveSenderAsync(
                            db, tx2, session.UserId, session.DeviceId, request.HttpContext.RequestAborted);
                        await ManualTransferE2eEndpoints.RevalidateUploadAsync(
                            db, tx2, request, session, envelope, null,
                            request.HttpContext.RequestAborted);
                        // Re-verify inside the answer transaction: the
                        // preparing batch and a non-revoked receiver.
                        await using (var verify = db.CreateCommand()) {
                        verify.Transaction = tx2;
                        // A no-op UPDATE counts the matching receiver row as a write inside the
                        // transaction; anything other than one affected row means the receiver is
                        // gone, revoked or owned by another user.
                        verify.CommandText = @"UPDATE devices SET user_id = user_id
WHERE id = @receiver_device_id AND user_id = @user_id
  AND revoked_at_utc IS NULL;";
                        verify.AddParam("@receiver_device_id", receiverDeviceId);
                        verify.AddParam("@user_id", session.UserId);
                        if (await verify.ExecuteNonQueryAsync(request.HttpContext.RequestAborted) != 1)
                            throw new BatchNoLongerPreparingException();
                        }
                        await using (var verify = db.CreateCommand()) {
                        verify.Transaction = tx2;
                        // Rechecks, inside the commit transaction, that the batch is still
                        // preparing, unexpired, owned by this sender and still has a non-revoked
                        // receiver.
                        verify.CommandText = @"UPDATE manual_transfer_batches
SET status = status
WHERE id = @id AND user_id = @user_id
  AND sender_device_id = @sender_device_id AND status = 'preparing'
  AND expires_at_utc > @now
  AND EXISTS (
      SELECT 1 FROM devices receiver
      WHERE receiver.id = manual_transfer_batches.receiver_device_id
        AND receiver.user_id = manual_transfer_batches.user_id
        AND receiver.revoked_at_utc IS NULL
  );";
                        verify.AddParam("@id", id);
                        verify.AddParam("@user_id", session.UserId);
                        verify.AddParam("@sender_device_id", session.DeviceId);
                        // expires_at_utc is compared as text against this round-trip string, so
                        // stored values must use the same "O" format for the order to hold.
                        verify.AddParam("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
                        if (await verify.ExecuteNonQueryAsync(request.HttpContext.RequestAborted) != 1)
                            throw new BatchNoLongerPreparingException();
                        }
                        await using (var insertCmd = db.CreateCommand()) {
                        insertCmd.Transaction = tx2;
                        // Inserts the transfer as pending with no download time or recipient
                        // fields; batch_id and batch_index tie it to the slot checked above.
                        insertCmd.CommandText = @"INSERT INTO manual_transfers (
    id, client_transfer_id, sender_device_id, sender_device_name,
    receiver_device_id, receiver_device_name, user_id, original_file_name,
    stored_file_name, size_bytes, content_hash, status, created_at_utc,
    downloaded_at_utc, expires_at_utc, recipient_user_id,
    sender_display_name, recipient_display_name, batch_id, batch_index)
VALUES (
    @id, @client_transfer_id, @sender_device_id, @sender_device_name,
    @receiver_device_id, @receiver_device_name, @user_id, @original_file_name,
    @stored_file_name, @size_bytes, @content_hash, 'pending', @created_at_utc,
    NULL, @expires_at_utc, NULL, NULL, NULL, @batch_id, @batch_index);";
                        insertCmd.AddParam("@id", transferId);
                        insertCmd.AddParam("@client_transfer_id", itemClientTransferId);
                        insertCmd.AddParam("@sender_device_id", session.DeviceId);
                        insertCmd.AddParam("@sender_device_name", senderDeviceName);
                        insertCmd.AddParam("@receiver_device_id", receiverDeviceId);
                        insertCmd.AddParam("@receiver_device_name", receiverDeviceName);
                        insertCmd.AddParam("@user_id", session.UserId);
                        insertCmd.AddParam("@original_file_name", originalName);
                        insertCmd.AddParam("@stored_file_name", storedFileName);
                        insertCmd.AddParam("@size_bytes", formFile.Length);
                        // The envelope's wire hash is stored; it was already proven equal to the
                        // staged file's hash.
                        insertCmd.AddParam("@content_hash", envelope.Admission.WireHash);
                        insertCmd.AddParam("@created_at_utc", createdAt.UtcDateTime.ToString("O"));
                        insertCmd.AddParam("@expires_at_utc", expiresAt.UtcDateTime.ToString("O"));
                        insertCmd.AddParam("@batch_id", id);
                        insertCmd.AddParam("@batch_index", index);
                        await insertCmd.ExecuteNonQueryAsync(request.HttpContext.RequestAborted);
                        }
                        // The envelope and the slot binding are written in the same transaction as
                        // the row, so a rollback leaves no partial item.
                        await ManualTransferE2eEndpoints.SaveAsync(db, tx2, transferId, envelope,
                            request.HttpContext.RequestAborted);
                        await ManualTransferBatchSlotStore.BindUploadedAsync(
                            db, tx2, id, index, transferId, request.HttpContext.RequestAborted);
                        // Promote the reservation inside this same
                        // transaction: either the promotion and the relay
                        // answer are visible together, or neither is.
                        await DurableUploadReservationStore
                            .TransferWriterToCommittedInTransactionAsync(
                                db, tx2, itemClaim.Scope!, itemClaim.OperationId!,
                                itemWriterLease.WriterId, request.HttpContext.RequestAborted);
                        // Only after a successful commit is the claim safe to release, because the
                        // committed reservation now accounts for the stored blob.
                        await tx2.CommitAsync(request.HttpContext.RequestAborted);
                        releaseItemAfterCleanup = true;
                    }
                    catch (TransferAccountUnavailableException)
                    {
                        // The blob is deleted and the claim released only if its absence is then
                        // verified; otherwise the claim stays cleanup-pending.
                        releaseItemAfterCleanup = await DeleteAndVerifyAbsenceAsync(
                            dependencies.stagedBlobStorage, storedFileName, app.Logger, transferId);
                        return Results.Unauthorized();
                    }
                    catch (BatchNoLongerPreparingException)
                    {
                        // Same cleanup rule as above, answered with 409 because the batch or
                        // receiver changed during the upload.
                        releaseItemAfterCleanup = await DeleteAndVerifyAbsenceAsync(
                            dependencies.stagedBlobStorage, storedFileName, app.Logger, transferId);
                        return Results.Conflict(new { error = "batch_not_preparing" });
                    }
                    catch (DbException dbEx)
                    {
                        // A database failure may mean another request filled this slot or used
                        // this operation id. The lookups below turn that case into a replay answer
                        // or a conflict, and decide whether the staged blob can go.
                        try
                        {
                            await using (var afterCmd = db.CreateCommand()) {
                            afterCmd.CommandText = @"SELECT " + ManualTransferQueries.RowColumns("status") + @", client_transfer_id
FROM manual_transfers
WHERE batch_id = @batch_id AND batch_index = @batch_index
LIMIT 1;";
                            afterCmd.AddParam("@batch_id", id);
                            afterCmd.AddParam("@batch_index", index);
                            await using var reader = await afterCmd.ExecuteReaderAsync(request.HttpContext.RequestAborted);
                            if (await reader.ReadAsync(request.HttpContext.RequestAborted))
                            {
                                var row = dependencies.ReadManualTransferRow(reader);
                                // If the slot's row has this attempt's own transfer id, the insert
                                // did commit and the blob is in use, so the claim is released
                                // without deleting; otherwise the blob is deleted and verified
                                // absent first.
                                releaseItemAfterCleanup = string.Equals(
                                    row.Id, transferId, StringComparison.Ordinal) ||
                                    await DeleteAndVerifyAbsenceAsync(
                                        dependencies.stagedBlobStorage, storedFileName, app.Logger, transferId);
                                // Returns the other row as a replay when its operation id, digest,
                                // name, size and staged hash all match; otherwise the slot
                                // conflict is reported.
                                return string.Equals(reader.GetString(22), itemClientTransferId, StringComparison.Ordinal) &&
                                    row.E2eDigest == envelope.Admission.Digest() && row.OriginalFileName == originalName &&
                                    row.SizeBytes == formFile.Length &&
                                    string.Equals(row.ContentHash, tempFile.ContentHash, StringComparison.OrdinalIgnoreCase)
                                    ? Results.Ok(ManualTransferProjection.ForSender(row))
                                    : Results.Conflict(new
                                    { error = "batch_index_conflict", batch_id = id, index });
                            }
                            }
                            await using (var afterCmd = db.CreateCommand()) {
                            afterCmd.CommandText = @"SELECT " + ManualTransferQueries.RowColumns("status") + @"
FROM manual_transfers
WHERE user_id = @user_id AND sender_device_id = @sender_device_id
  AND client_transfer_id = @client_transfer_id
LIMIT 1;";
                            afterCmd.AddParam("@user_id", session.UserId);
                            afterCmd.AddParam("@sender_device_id", session.DeviceId);
                            afterCmd.AddParam("@client_transfer_id", itemClientTransferId);
                            await using var reader = await afterCmd.ExecuteReaderAsync(request.HttpContext.RequestAborted);
                            if (await reader.ReadAsync(request.HttpContext.RequestAborted))
                            {
                                var row = dependencies.ReadManualTransferRow(reader);
                                // Another transfer holds this operation id, so this attempt's blob
                                // is deleted before answering.
                                releaseItemAfterCleanup = await DeleteAndVerifyAbsenceAsync(
                                    dependencies.stagedBlobStorage, storedFileName, app.Logger, transferId);
                                return row.BatchId == id && row.BatchIndex == index &&
                                    row.E2eDigest == envelope.Admission.Digest() && row.OriginalFileName == originalName &&
                                    row.SizeBytes == formFile.Length &&
                                    string.Equals(row.ContentHash, tempFile.ContentHash, StringComparison.OrdinalIgnoreCase)
                                    ? Results.Ok(ManualTransferProjection.ForSender(row))
                                    : Results.Conflict(new
                                    { error = "client_transfer_id_conflict", operation_id = itemClientTransferId });
                            }
                            }
                            // Counts rows with this sender device and operation id without
                            // filtering by user; any match is reported as an operation id
                            // conflict.
                            await using (var afterCmd = db.CreateCommand()) {
                            afterCmd.CommandText = @"SELECT COUNT(*) FROM manual_transfers
WHERE sender_device_id = @sender_device_id
  AND client_transfer_id = @client_transfer_id;";
                            afterCmd.AddParam("@sender_device_id", session.DeviceId);
                            afterCmd.AddParam("@client_transfer_id", itemClientTransferId);
                            var operationCount = Convert.ToInt64(await afterCmd.ExecuteScalarAsync(
                                request.HttpContext.RequestAborted));
                            if (operationCount != 0)
                            {
                                releaseItemAfterCleanup = await DeleteAndVerifyAbsenceAsync(
                                    dependencies.stagedBlobStorage, storedFileName, app.Logger, transferId);
                                return Results.Conflict(new
                                { error = "client_transfer_id_conflict", operation_id = itemClientTransferId });
                            }
                            }
                            // No competing row was found, so the blob is deleted and the original
                            // database exception is rethrown after this block.
                            releaseItemAfterCleanup = await DeleteAndVerifyAbsenceAsync(
                                dependencies.stagedBlobStorage, storedFileName, app.Logger, transferId);
                        }
                        catch (Exception ex)
                        {
                            // The lookups themselves failed, so whether the blob is in use is
                            // unknown; it is kept, the claim stays cleanup-pending, and both
                            // exceptions are raised together.
                            app.Logger.LogWarning(ex,
                                "Batch item conflict outcome is unknown; retaining staged blob transfer={TransferId}",
                                transferId);
                            throw new AggregateException(dbEx, ex);
                        }
                        // Reached only when none of the lookups returned a response; rethrows the
                        // original database exception.
                        throw;
                    }
                    catch (Exception)
                    {
                        // Commit outcome is UNKNOWN (a timeout or a dropped
                        // connection may have committed server-side). Confirm
                        // whether the promotion and relay answer committed;
                        // delete the staged bytes ONLY after proving the
                        // transfer is absent. If the state cannot be proven,
                        // retain the reservation and its bytes.
                        bool committed = false;
                        // True only when the confirming query ran, which makes committed
                        // meaningful.
                        bool outcomeProven = false;
                        try
                        {
                            await using var confirm = db.CreateCommand();
                            // The row's presence by this attempt's transfer id decides whether the
                            // commit happened: one row means committed, zero means absent.
                            confirm.CommandText = "SELECT COUNT(*) FROM manual_transfers WHERE id = @id;";
                            confirm.AddParam("@id", transferId);
                            // The query uses the request token; if the request was already aborted
                            // it can fail, leaving the outcome unproven and the blob kept.
                            committed = Convert.ToInt64(await confirm.ExecuteScalarAsync(
                                request.HttpContext.RequestAborted)) == 1;
                            outcomeProven = true;
                        }
                        catch (Exception ex)
                        {
                            app.Logger.LogWarning(ex,
                                "Batch item commit outcome is unknown; retaining staged blob transfer={TransferId}",
                                transferId);
                        }
                        // Commit proven: the blob belongs to the committed transfer, so the claim
                        // is released without deleting anything.
                        if (committed && outcomeProven)
                        {
                            releaseItemAfterCleanup = true;
                        }
                        else if (outcomeProven)
                        {
                            // Absence proven: the blob is deleted and the claim released only if
                            // deletion is verified. When the outcome is unproven, neither branch
                            // runs and the claim stays cleanup-pending.
                            releaseItemAfterCleanup = await DeleteAndVerifyAbsenceAsync(
                                dependencies.stagedBlobStorage, storedFileName, app.Logger, transferId);
                        }
                        throw;
                    }
                    // Builds the response from local values instead of rereading the committed
                    // row; declaredCount and the serialised envelope are included in the
                    // projection.
                    return Results.Ok(ManualTransferProjection.ForSender(new ManualTransferRow(
                        transferId, session.DeviceId, senderDeviceName, receiverDeviceId,
                        receiverDeviceName, originalName, formFile.Length,
                        tempFile.ContentHash, "pending", createdAt.UtcDateTime.ToString("O"),
                        null, expiresAt.UtcDateTime.ToString("O"), null, null, null,
                        session.UserId, null, id, index, declaredCount,
                        JsonSerializer.Serialize(envelope, ManualTransferE2eProtocol.Json),
                        envelope.Admission.Digest())));
                }
                finally
                {
                    // Always true inside this try block, since non-granted claims returned
                    // earlier; CancellationToken.None lets the release or mark still run after the
                    // client disconnects.
                    if (itemClaim.Disposition == BatchItemClaimDisposition.Granted)
                    {
                        if (releaseItemAfterCleanup)
                            await batchItemReservationStore.ReleaseAfterCleanupAsync(
                                itemClaim.Scope!, itemClaim.OperationId!, CancellationToken.None);
                        else
                            await batchItemReservationStore.MarkCleanupPendingAsync(
                                itemClaim.Scope!, itemClaim.OperationId!, CancellationToken.None);
                    }
                }
            });
    }

    /// <summary>
    /// Parses the raw multipart body of a replayed request without buffering the file and returns
    /// the uppercase hex SHA-256 of its single file part. It also rebuilds the envelope from the
    /// parsed fields and requires it to match the manifest item. Any structural deviation fails
    /// through ManualTransferE2eProtocol.Require with an admission or metadata error code.
    /// </summary>
    private static async Task<string> ReadReplayContentHashAsync(
        HttpRequest request, string receiverDeviceId, string clientBatchId, int index,
        ManualTransferBatchManifestItem expectedItem)
    {
        var ct = request.HttpContext.RequestAborted;
        var admitted = ManualTransferE2eEndpoints.Admitted(request);
        // Applies the same form limits as a fresh upload; a declared Content-Length above them
        // fails, while a missing length passes.
        var limit = ManualTransferEndpoints.ApplyManualTransferFormLimits(request, admitted.WireLength);
        ManualTransferE2eProtocol.Require(
            request.ContentLength is null || request.ContentLength <= limit,
            "manual_e2e_admission_mismatch");
        // Only multipart/form-data is accepted, compared case-insensitively; the parsed header
        // supplies the boundary below.
        ManualTransferE2eProtocol.Require(
            MediaTypeHeaderValue.TryParse(request.ContentType, out var mediaType) &&
            string.Equals(mediaType.MediaType.Value, "multipart/form-data", StringComparison.OrdinalIgnoreCase),
            "manual_e2e_admission_mismatch");
        // Quotes are stripped from the boundary, which must be non-blank and at most 128
        // characters long.
        var boundary = HeaderUtilities.RemoveQuotes(mediaType!.Boundary).Value;
        ManualTransferE2eProtocol.Require(
            !string.IsNullOrWhiteSpace(boundary) && boundary.Length <= 128,
            "manual_e2e_admission_mismatch");
        // Each section may have at most 8 headers totalling 8192 bytes, and a section body may be
        // at most the wire length or 32 KiB, whichever is larger; wire length 1000 gives a
        // 32768-byte limit.
        var reader = new MultipartReader(boundary!, request.Body)
        {
            HeadersCountLimit = 8,
            HeadersLengthLimit = 8192,
            BodyLengthLimit = Math.Max(admitted.WireLength, 32 * 1024)
        };
        var fields = new Dictionary<string, StringValues>(StringComparer.OrdinalIgnoreCase);
        var files = new FormFileCollection();
        string? contentHash = null;
        int sections = 0;
        while (await reader.ReadNextSectionAsync(ct) is { } section)
        {
            // At most 9 sections are allowed: one file plus at most 8 fields.
            ManualTransferE2eProtocol.Require(++sections <= 9, "manual_e2e_plaintext_metadata_forbidden");
            // Every section must use a form-data content disposition with a non-blank name.
            ManualTransferE2eProtocol.Require(
                ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var disposition) &&
                string.Equals(disposition.DispositionType.Value, "form-data", StringComparison.OrdinalIgnoreCase),
                "manual_e2e_admission_mismatch");
            var name = HeaderUtilities.RemoveQuotes(disposition!.Name).Value;
            ManualTransferE2eProtocol.Require(!string.IsNullOrWhiteSpace(name), "manual_e2e_admission_mismatch");
            // The RFC 5987 filename* value is preferred, with the plain filename used only when it
            // is empty.
            var fileName = HeaderUtilities.RemoveQuotes(disposition.FileNameStar).Value;
            if (string.IsNullOrEmpty(fileName))
                fileName = HeaderUtilities.RemoveQuotes(disposition.FileName).Value;
            if (!string.IsNullOrEmpty(fileName))
            {
                // A file part is allowed only under the name "file", and only once.
                ManualTransferE2eProtocol.Require(
                    name == "file" && files.Count == 0, "manual_e2e_plaintext_metadata_forbidden");
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[32 * 1024];
                long bytes = 0;
                int read;
                while ((read = await section.Body.ReadAsync(buffer, ct)) != 0)
                {
                    // Checks each chunk before counting it, so the running total never exceeds the
                    // admitted wire length; with wire length 100, reads of 40 then 70 fail on the
                    // second because 70 exceeds 60.
                    ManualTransferE2eProtocol.Require(
                        read <= admitted.WireLength - bytes, "manual_e2e_admission_mismatch");
                    bytes += read;
                    hash.AppendData(buffer, 0, read);
                }
                // Convert.ToHexString yields uppercase hex, which is why callers compare hashes
                // case-insensitively.
                contentHash = Convert.ToHexString(hash.GetHashAndReset());
                // The FormFile wraps Stream.Null because the body has already been consumed; it
                // carries only the name and length that ReadEnvelope and the checks below need.
                files.Add(new FormFile(Stream.Null, 0, bytes, "file", fileName));
                continue;
            }
            // Fewer than 8 fields and no duplicate names are allowed; the dictionary ignores case,
            // so "A" and "a" count as duplicates.
            ManualTransferE2eProtocol.Require(
                fields.Count < 8 && !fields.ContainsKey(name!), "manual_e2e_plaintext_metadata_forbidden");
            // Each field value is read up to 32 KiB; a null result fails the check below.
            var value = await BoundedRequestBodyReader.ReadAsync(section.Body, 32 * 1024, ct);
            ManualTransferE2eProtocol.Require(value is not null, "manual_e2e_plaintext_metadata_forbidden");
            fields.Add(name!, Encoding.UTF8.GetString(value!));
        }
        // A request without a file part is rejected even if all its fields are valid.
        ManualTransferE2eProtocol.Require(files.Count == 1 && contentHash is not null,
            "manual_e2e_admission_mismatch");
        var form = new FormCollection(fields, files);
        var file = files[0];
        // The operation id comes from the form field, trimmed, just as in the fresh-upload path.
        var itemClientTransferId = form["clientTransferId"].ToString().Trim();
        var originalName = System.IO.Path.GetFileName(file.FileName).Trim();
        // The envelope is rebuilt with the same arguments as the fresh-upload path, so both
        // produce comparable digests.
        var envelope = ManualTransferE2eEndpoints.ReadEnvelope(
            request, form, file, itemClientTransferId, originalName,
            receiverDeviceId, null, clientBatchId, index);
        ManualTransferE2eProtocol.Require(
            expectedItem.EnvelopeDigest == envelope.Admission.Digest(),
            "manual_e2e_batch_item_changed");
        // Name comparison here uses ==, which is ordinal, matching the fresh-upload check.
        ManualTransferE2eProtocol.Require(
            expectedItem.Index == index && expectedItem.FileName == originalName &&
            expectedItem.SizeBytes == file.Length,
            "manual_e2e_admission_mismatch");
        // Non-null is guaranteed by the files.Count and contentHash check above.
        return contentHash!;
    }

    /// <summary>
    /// Hashes the whole uploaded file with SHA-256 and returns uppercase hex, the same format as
    /// the replay hash, for comparison with stored hashes.
    /// </summary>
    private static async Task<string> ComputeContentHashAsync(
        IFormFile file,
        CancellationToken cancellationToken)
    {
        await using var inputStream = file.OpenReadStream();
        var hash = await SHA256.HashDataAsync(inputStream, cancellationToken);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Deletes a staged blob and returns true only when a follow-up existence check shows it is
    /// gone. Remaining bytes or any exception give false, which callers use to keep the reservation
    /// cleanup-pending. CancellationToken.None keeps cleanup running after the request is aborted.
    /// </summary>
    internal static async Task<bool> DeleteAndVerifyAbsenceAsync(
        IBlobStorage storage,
        string blobName,
        Microsoft.Extensions.Logging.ILogger logger,
        string transferId)
    {
        try
        {
            await storage.DeleteIfExistsAsync(blobName, CancellationToken.None);
            if (await storage.ExistsAsync(blobName, CancellationToken.None))
            {
                logger.LogWarning(
                    "Manual batch item cleanup left staged bytes; reservation retained transferId={TransferId}",
                    transferId);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex,
                "Manual batch item cleanup could not verify staged-byte absence; reservation retained transferId={TransferId}",
                transferId);
            return false;
        }
    }

    /// <summary>
    /// Outcome of a batch item claim; only Granted carries a scope and operation id.
    /// </summary>
    private enum BatchItemClaimDisposition
    {
        Granted,
        Stale,
        InProgress,
        UserQuotaExceeded,
        GlobalCapExceeded
    }

    /// <summary>
    /// Scope and OperationId are null for every disposition except Granted, which is why the
    /// handler dereferences them only after checking for Granted.
    /// </summary>
    private sealed record BatchItemClaim(
        BatchItemClaimDisposition Disposition,
        string? Scope = null,
        string? OperationId = null);

    /// <summary>
    /// Claims the reservation for one batch item inside the durable store's admission transaction.
    /// It locks the batch slot, verifies batch and slot state, rejects a slot that already has a
    /// live hold, and computes committed usage for the user and globally. It then asks the store to
    /// reserve the item's bytes. Runs under the user and global payload admission coordinator for
    /// its whole duration.
    /// </summary>
    private static async Task<BatchItemClaim> TryClaimItemAsync(
        DurableUploadReservationStore store,
        ManualTransferEndpoints.Dependencies dependencies,
        string batchId,
        int index,
        string userId,
        string senderDeviceId,
        string fingerprint,
        string transferId,
        long bytes,
        long userLimit,
        CancellationToken cancellationToken)
    {
        // All items of a batch share this scope; the sum query below limits itself to holds in it.
        var scope = ItemReservationScopePrefix + batchId;
        // The operation id starts with the index and a colon so the slot's holds can be found with
        // a LIKE prefix; index 2 with transfer "ab" gives "2:ab".
        var operationId = $"{index}:{transferId}";
        // Payload-bearing retries must not create unbounded live
        // transactions and predicate readers.
        await using var payloadAdmission = await PayloadAdmissionCoordinator.EnterUserAndGlobalAsync(
            userId, cancellationToken);
        // The store runs the callback with its own connection and transaction; every query below
        // is bound to that transaction.
        return await store.ExecuteAdmissionAsync(async (db, transaction, ct) =>
        {
            // A batch that cannot be locked is treated as stale.
            if (!await ManualTransferBatchSlotStore.LockAsync(db, transaction, batchId, ct))
                return new BatchItemClaim(BatchItemClaimDisposition.Stale);
            await using (var firstRead = db.CreateCommand())
            {
                firstRead.Transaction = transaction;
                // The last column is the batch's unused budget: declared total size minus the
                // sizes of transfers already in the batch, with no transfers counting as 0.
                firstRead.CommandText = @"SELECT b.status, b.expires_at_utc, s.state, s.size_bytes,
       b.total_size_bytes - COALESCE((
           SELECT SUM(t.size_bytes) FROM manual_transfers t WHERE t.batch_id = b.id
       ), 0)
FROM manual_transfer_batches b
JOIN manual_transfer_batch_slots s ON s.batch_id = b.id AND s.batch_index = @index
WHERE b.id = @batch_id AND b.user_id = @user_id
  AND b.sender_device_id = @sender_device_id;";
                firstRead.AddParam("@index", index);
                firstRead.AddParam("@batch_id", batchId);
                firstRead.AddParam("@user_id", userId);
                firstRead.AddParam("@sender_device_id", senderDeviceId);
                await using var first = await firstRead.ExecuteReaderAsync(ct);
                // Stale unless the batch is preparing and unexpired, the slot is "reserved" with a
                // size equal to this item's bytes, and the remaining budget covers the item; total
                // 100 with 70 already used leaves 30, so a 40-byte item is stale.
                if (!await first.ReadAsync(ct) || first.GetString(0) != "preparing" ||
                    DateTimeOffset.Parse(first.GetString(1)) <= DateTimeOffset.UtcNow ||
                    first.GetString(2) != "reserved" || first.IsDBNull(3) ||
                    first.GetI64(3) != bytes || first.GetI64(4) < bytes)
                    return new BatchItemClaim(BatchItemClaimDisposition.Stale);
            }
            long userOtherBytes;
            long globalOtherBytes;
            await using (var otherRead = db.CreateCommand())
            {
                otherRead.Transaction = transaction;
                // Index 1 gives "1:%", which does not match "12:x" because the second character
                // must be a colon.
                var slotPrefix = $"{index}:%";
                // Sums user and global holds of live reservations in this batch scope with a
                // positive user hold, and counts how many of them belong to this slot.
                otherRead.CommandText = @"SELECT COALESCE(SUM(user_hold_bytes), 0),
       COALESCE(SUM(global_hold_bytes), 0),
       COALESCE(SUM(CASE WHEN operation_id LIKE @slot_prefix THEN 1 ELSE 0 END), 0)
FROM durable_upload_reservations
WHERE scope = @scope AND status IN ('active', 'finalizing', 'cleanup_pending')
  AND user_hold_bytes > 0;";
                otherRead.AddParam("@scope", scope);
                otherRead.AddParam("@slot_prefix", slotPrefix);
                await using var totals = await otherRead.ExecuteReaderAsync(ct);
                if (!await totals.ReadAsync(ct)) throw new InvalidOperationException(
                    "Batch item claim totals are unavailable.");
                // Any live hold for this slot means another upload of the same index is under way.
                if (totals.GetI64(2) != 0)
                    return new BatchItemClaim(BatchItemClaimDisposition.InProgress);
                userOtherBytes = totals.GetI64(0);
                globalOtherBytes = totals.GetI64(1);
            }
            // Holds recorded for this user in the durable store, read inside the same transaction.
            var held = await DurableUploadReservationStore.GetHeldBytesInTransactionAsync(
                db, transaction, userId, ct);
            var userBase = dependencies.GetUserQuotaBytes(dependencies.metadataDbPath, userId);
            var globalBase = dependencies.GetGlobalCommittedPayloadBytes(dependencies.metadataDbPath);
            // Expiry is checked again after the reads above, because time has passed since the
            // first check.
            await using (var expiry = db.CreateCommand())
            {
                expiry.Transaction = transaction;
                expiry.CommandText = @"SELECT COUNT(*) FROM manual_transfer_batches
WHERE id = @id AND status = 'preparing' AND expires_at_utc > @now;";
                expiry.AddParam("@id", batchId);
                expiry.AddParam("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
                if (Convert.ToInt64(await expiry.ExecuteScalarAsync(ct)) != 1)
                    return new BatchItemClaim(BatchItemClaimDisposition.Stale);
            }
            // Committed usage excludes held bytes, other holds in this batch and this item,
            // floored at 0; user base 500, held 100, other 50 and item 30 give 320.
            var computedUser = Math.Max(0L, userBase - held.UserBytes - userOtherBytes - bytes);
            var computedGlobal = Math.Max(0L, globalBase - held.GlobalBytes - globalOtherBytes - bytes);
            // In-memory ledger reservations are added back, saturating at long.MaxValue instead of
            // wrapping.
            computedUser = SaturatingAdd(computedUser, dependencies.uploadQuotaLedger.ReservedBytes(userId));
            computedGlobal = SaturatingAdd(computedGlobal, dependencies.stagedCapLedger.ReservedBytes);
            var now = DateTimeOffset.UtcNow;
            // Requested and maximum bytes are both the item size; the reservation expires after
            // the session TTL in hours, at least 1, so a TTL of 0 gives one hour.
            var request = new DurableUploadReservationRequest(
                scope, operationId, userId, fingerprint, bytes, bytes, userLimit,
                dependencies.options.MaxTotalStagedBytes,
                now.AddHours(Math.Max(1, dependencies.options.UploadSessionTtlHours)));
            // Share-link bytes are added in a checked context, so an overflow throws
            // OverflowException instead of wrapping.
            var result = await DurableUploadReservationStore.TryReserveInTransactionAsync(
                db, transaction, request,
                new DurableUploadCommittedUsage(
                    checked(computedUser + dependencies.GetUserShareLinkBytes(dependencies.metadataDbPath, userId)),
                    computedGlobal), ct);
            // Any store result other than Granted, UserQuotaExceeded or GlobalCapExceeded is
            // reported as InProgress.
            return result.Disposition switch
            {
                DurableUploadReservationDisposition.Granted =>
                new BatchItemClaim(BatchItemClaimDisposition.Granted, scope, operationId),
                DurableUploadReservationDisposition.UserQuotaExceeded =>
                new BatchItemClaim(BatchItemClaimDisposition.UserQuotaExceeded),
                DurableUploadReservationDisposition.GlobalCapExceeded =>
                new BatchItemClaim(BatchItemClaimDisposition.GlobalCapExceeded),
                _ => new BatchItemClaim(BatchItemClaimDisposition.InProgress)
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Adds without overflow for a non-negative right operand, capping at long.MaxValue; left =
    /// long.MaxValue - 5 with right 10 gives long.MaxValue.
    /// </summary>
    private static long SaturatingAdd(long left, long right)
        => left > long.MaxValue - right ? long.MaxValue : left + right;

    /// <summary>
    /// Thrown by the in-transaction receiver and batch checks and caught in the handler, which
    /// deletes the staged blob and answers 409.
    /// </summary>
    private sealed class BatchNoLongerPreparingException : Exception;
}
