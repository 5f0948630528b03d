using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Data;
using VellaTor.Core.Storage;

namespace VellaTor.Server.Transfers;

/// <summary>
/// The receiving device's side of one stored manual transfer (a single transfer or one item of a
/// committed batch): GET /manual-transfers/{id}/download serves the sealed wire bytes as the
/// sender uploaded them (full, or a resumed range under the object's validator), and
/// POST /manual-transfers/{id}/ack takes the device's signed receipt
/// (<c>X-VellaTor-Manual-Receipt</c>), marks the transfer "downloaded", a batch item's slot
/// "delivered", and queues the payload's deletion. Both run the E2E receive checks first
/// (<see cref="ManualTransferE2eEndpoints.AuthorizeReceiveAsync"/>), so only the addressed device
/// of the recipient account gets the bytes.
/// </summary>
internal static class ManualTransferDeliveryEndpoints
{
    internal static void Map(WebApplication app, ManualTransferEndpoints.Dependencies d)
    {
        app.MapGet("/manual-transfers/{id}/download", (HttpRequest request, string id) => DownloadAsync(request, id, d));
        app.MapPost("/manual-transfers/{id}/ack", (HttpRequest request, string id) => AckAsync(request, id, d));
    }

    private static async Task<IResult> DownloadAsync(HttpRequest request, string id, ManualTransferEndpoints.Dependencies d)
    {
        var auth = await d.RequireBearerSessionAsync(request, d.metadataDbPath);
        if (auth.Failure is not null) return auth.Failure;
        var session = auth.Session!;
        var ct = request.HttpContext.RequestAborted;
        string blobName, envelopeDigest;
        long wireLength;
        DateTimeOffset createdAt;
        await using (var db = ServerDb.Create(d.metadataDbPath))
        {
            await db.OpenAsync(ct);
            var envelope = await ManualTransferE2eEndpoints.AuthorizeReceiveAsync(db, null, request, session, id, false, ct);
            envelopeDigest = envelope.Admission.Digest();
            await using var query = db.Command(null,
                "SELECT stored_file_name, size_bytes, created_at_utc FROM manual_transfers WHERE id = @id;",
                ("@id", id));
            await using var reader = await query.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct) || reader.IsDBNull(0))
                return Results.NotFound(new { error = "transfer_not_found" });
            blobName = reader.GetString(0);
            wireLength = reader.GetI64(1);
            createdAt = DateTimeOffset.Parse(reader.GetString(2), System.Globalization.CultureInfo.InvariantCulture);
        }

        var descriptor = await d.stagedBlobStorage.GetDescriptorAsync(blobName, ct);
        if (descriptor is null)
            return Results.Json(new { error = "transfer_payload_gone" }, statusCode: StatusCodes.Status410Gone);
        request.HttpContext.Response.Headers["X-VellaTor-Manual-E2E"] = "1";
        request.HttpContext.Response.Headers["X-VellaTor-Manual-Envelope"] = envelopeDigest;
        request.HttpContext.Response.Headers.CacheControl = "no-store";
        // A store that reports no length is planned over the wire length recorded at upload, so a
        // stalled download can still resume by range.
        var known = descriptor.LengthKnown
            ? descriptor
            : new BlobObjectDescriptor(blobName, wireLength, descriptor.LastModifiedUtc, true);
        var plan = RelayFullObjectDownload.Plan(id, known, request.Headers.Range.ToString(), request.Headers.IfRange.ToString());
        return await ManualTransferDownloadDelivery.CreateAsync(
            d.stagedBlobStorage, blobName, null, plan, createdAt, ct);
    }

    private static async Task<IResult> AckAsync(HttpRequest request, string id, ManualTransferEndpoints.Dependencies d)
    {
        var auth = await d.RequireBearerSessionAsync(request, d.metadataDbPath);
        if (auth.Failure is not null) return auth.Failure;
        var session = auth.Session!;
        var ct = request.HttpContext.RequestAborted;
        await using var db = ServerDb.Create(d.metadataDbPath);
        await db.OpenAsync(ct);
        await using var tx = await db.BeginTransactionAsync(ct);
        await ManualTransferE2eEndpoints.VerifyReceiptAsync(db, tx, request, session, id, ct);
        var now = DateTimeOffset.UtcNow;
        string? blobName, batchId;
        await using (var query = db.Command(tx,
            "SELECT stored_file_name, batch_id FROM manual_transfers WHERE id = @id;", ("@id", id)))
        await using (var reader = await query.ExecuteReaderAsync(ct))
        {
            if (!await reader.ReadAsync(ct))
                return Results.NotFound(new { error = "transfer_not_found" });
            blobName = reader.IsDBNull(0) ? null : reader.GetString(0);
            batchId = reader.IsDBNull(1) ? null : reader.GetString(1);
        }
        int changed;
        await using (var downloaded = db.Command(tx,
            """
            UPDATE manual_transfers SET status = 'downloaded', downloaded_at_utc = @now
            WHERE id = @id AND status = 'pending';
            """,
            ("@now", now.UtcDateTime.ToString("O")), ("@id", id)))
        {
            changed = await downloaded.ExecuteNonQueryAsync(ct);
        }
        if (changed == 1 && batchId is not null)
        {
            // The receipt was verified above, so the slot's delivery carries that evidence; the
            // payload goes to the batch's deletion queue as the batch acknowledgement does.
            await using (var slot = db.Command(tx,
                """
                UPDATE manual_transfer_batch_slots
                SET state = 'delivered',
                    state_revision = (SELECT b.manifest_revision + 1 FROM manual_transfer_batches b WHERE b.id = @batch),
                    delivery_evidence = 'relay-verified-receipt',
                    updated_at_utc = @now
                WHERE batch_id = @batch AND transfer_id = @id AND state = 'available';
                """,
                ("@batch", batchId), ("@id", id), ("@now", now.UtcDateTime.ToString("O"))))
            {
                if (await slot.ExecuteNonQueryAsync(ct) == 1)
                    await ManualTransferBatchSlotStore.BumpManifestRevisionAsync(db, tx, batchId, ct);
            }
            await using var queue = db.Command(tx,
                """
                INSERT INTO manual_batch_blob_deletions (transfer_id, batch_id, stored_file_name, enqueued_at_utc)
                SELECT t.id, @batch, t.stored_file_name, @now FROM manual_transfers t WHERE t.id = @id
                ON CONFLICT(transfer_id) DO NOTHING;
                """,
                ("@batch", batchId), ("@id", id), ("@now", now.UtcDateTime.ToString("O")));
            await queue.ExecuteNonQueryAsync(ct);
        }
        else if (changed == 1 && blobName is not null)
        {
            await RelayPayloadDeletionStore.EnqueueTransferAsync(db, tx, id, blobName, now, cancellationToken: ct);
        }
        await tx.CommitAsync(ct);
        return Results.Ok(new { id, status = "downloaded" });
    }
}
