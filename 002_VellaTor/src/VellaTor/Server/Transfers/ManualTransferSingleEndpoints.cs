using System.Data.Common;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Data;
using VellaTor.Core.Transfers;

namespace VellaTor.Server.Transfers;

/// <summary>
/// The single manual transfer, as the 003 clients call it (ManualTransferUploader,
/// ManualTransferReceiver, ManualTransferE2eHttpHandler): POST /manual-transfers takes one sealed
/// payload for one of the sender's own devices (<c>receiverDeviceId</c>) or for a contact
/// (<c>recipientUserId</c>, an offer any of the contact's devices may accept); GET /incoming,
/// /offers and /sent list them; POST /{id}/accept claims an offer for the calling device under its
/// signed claim, /{id}/decline refuses it, DELETE /{id} withdraws the sender's pending one.
/// Download and acknowledgement are <see cref="ManualTransferDeliveryEndpoints"/>.
/// </summary>
internal static class ManualTransferSingleEndpoints
{
    private const string NotExpired = "status = 'pending' AND expires_at_utc > @now AND batch_id IS NULL";

    internal static void Map(WebApplication app, ManualTransferEndpoints.Dependencies d)
    {
        app.MapPost("/manual-transfers", (HttpRequest request) => UploadAsync(request, d));
        // The receiving device's own pending transfers: addressed to it, or contact offers it claimed.
        app.MapGet("/manual-transfers/incoming", (HttpRequest request) => ListAsync(request, d, $"""
            receiver_device_id = @device AND {NotExpired}
              AND (recipient_user_id = @owner OR (recipient_user_id IS NULL AND user_id = @owner))
            """));
        // Contact offers to this account that no device has accepted yet.
        app.MapGet("/manual-transfers/offers", (HttpRequest request) => ListAsync(request, d, $"""
            recipient_user_id = @owner AND receiver_device_id = '' AND {NotExpired}
            """));
        app.MapGet("/manual-transfers/sent", (HttpRequest request) => SentAsync(request, d));
        app.MapPost("/manual-transfers/{id}/accept", (HttpRequest request, string id) => AcceptAsync(request, id, d));
        app.MapPost("/manual-transfers/{id}/decline", (HttpRequest request, string id) => EndAsync(request, id, d, "declined", """
            (recipient_user_id = @owner AND receiver_device_id IN ('', @device))
            OR (recipient_user_id IS NULL AND user_id = @owner AND receiver_device_id = @device)
            """));
        app.MapDelete("/manual-transfers/{id}", (HttpRequest request, string id) => EndAsync(request, id, d, "withdrawn",
            "user_id = @owner AND sender_device_id = @device"));
    }

    private static async Task<IResult> UploadAsync(HttpRequest request, ManualTransferEndpoints.Dependencies d)
    {
        var auth = await d.RequireBearerSessionAsync(request, d.metadataDbPath);
        if (auth.Failure is not null) return auth.Failure;
        var session = auth.Session!;
        var ct = request.HttpContext.RequestAborted;
        var admitted = ManualTransferE2eEndpoints.Admitted(request);
        ManualTransferE2eProtocol.Require(admitted.Context.ClientBatchId.Length == 0 && admitted.Context.BatchIndex == -1,
            "manual_e2e_admission_mismatch");
        if (admitted.WireLength > d.options.MaxUploadBytes)
            return Results.Json(new { error = "upload_limit_exceeded", code = "max_upload_size_exceeded", limit_bytes = d.options.MaxUploadBytes },
                statusCode: StatusCodes.Status413PayloadTooLarge);
        var toContact = admitted.Context.ReceiverDevice.Length == 0;
        if (toContact && !d.transfersToContactsEnabled)
            return Results.NotFound(new { error = "transfers_to_contacts_disabled" });

        await using var db = ServerDb.Create(d.metadataDbPath);
        await db.OpenAsync(ct);
        // A retried send (same operation from the same device) answers with the row it made.
        if (await ReadRowAsync(db, null, "user_id = @owner AND sender_device_id = @device AND client_transfer_id = @op",
                session, ("@op", admitted.Context.OperationId)) is { } prior)
            return prior.E2eDigest == admitted.Digest()
                ? Results.Ok(ManualTransferProjection.ForSender(prior))
                : Results.Conflict(new { error = "client_transfer_id_conflict", operation_id = admitted.Context.OperationId });

        // The sender's relay quota and the relay-wide staged cap hold the admitted bytes until the row commits.
        var length = admitted.WireLength;
        using var stagedCap = await d.stagedCapLedger.TryReserveAsync(length, d.options.MaxTotalStagedBytes,
            token => d.GetGlobalCommittedPayloadBytes(d.metadataDbPath, token), ct);
        if (stagedCap is null) return d.GlobalStagedCapBackpressure(length);
        var quotaLimit = d.GetEffectiveQuotaBytes(await d.GetUserByIdAsync(d.metadataDbPath, session.UserId), d.options.RelayQuotaBytes);
        using var quota = await d.uploadQuotaLedger.TryReserveAsync(session.UserId, length,
            token => d.GetUserShareLinkBytes(d.metadataDbPath, session.UserId, token), quotaLimit,
            token => d.GetUserQuotaBytes(d.metadataDbPath, session.UserId, token), ct);
        if (quota is null)
            return d.BuildRelayQuotaExceededResponse(quotaLimit,
                d.GetUserQuotaBytes(d.metadataDbPath, session.UserId) + d.GetUserShareLinkBytes(d.metadataDbPath, session.UserId), length, 0, 0);

        var formLimit = ManualTransferEndpoints.ApplyManualTransferFormLimits(request, length);
        if (request.ContentLength > formLimit)
            return Results.Json(new { error = "upload_limit_exceeded", code = "max_upload_size_exceeded", limit_bytes = d.options.MaxUploadBytes },
                statusCode: StatusCodes.Status413PayloadTooLarge);
        var form = await request.ReadFormAsync(ct);
        if (form.Files.GetFile("file") is not { } file)
            return Results.BadRequest(new { error = "file_required" });
        var clientTransferId = form["clientTransferId"].ToString().Trim();
        var recipientUserId = toContact ? form["recipientUserId"].ToString().Trim() : null;
        var receiverDeviceId = toContact ? "" : form["receiverDeviceId"].ToString().Trim();
        if (!ManualTransferBatchEndpoints.IsSafeId(clientTransferId))
            return Results.BadRequest(new { error = "invalid_client_transfer_id" });
        var fileName = Path.GetFileName(file.FileName).Trim();
        var envelope = ManualTransferE2eEndpoints.ReadEnvelope(request, form, file, clientTransferId, fileName,
            receiverDeviceId, recipientUserId ?? "");

        var transferId = Guid.NewGuid().ToString("N");
        var storedFileName = "manual_" + transferId;
        await using (var upload = file.OpenReadStream())
        {
            var temp = await d.StreamUploadToTempFileAsync(d.storageRoot, upload, length, ct);
            await using var staged = d.OpenTempFileForReadAndDeleteOnClose(temp.Path);
            // The stored bytes must be the admitted sealed wire file (TBM1 v1.1 header, hash as signed).
            var header = new byte[20];
            ManualTransferE2eProtocol.Require(temp.SizeBytes == length &&
                temp.ContentHash.Equals(admitted.WireHash, StringComparison.OrdinalIgnoreCase), "manual_e2e_wire_hash_mismatch");
            await staged.ReadExactlyAsync(header, ct);
            ManualTransferE2eProtocol.Require(header.AsSpan(0, 4).SequenceEqual("TBM1"u8) && header[4] == 1 && header[5] == 1,
                "manual_e2e_wire_format_required");
            staged.Position = 0;
            await d.stagedBlobStorage.PutAsync(storedFileName, staged, ct);
        }

        var now = DateTimeOffset.UtcNow;
        ManualTransferRow row;
        try
        {
            await using var tx = await db.BeginTransactionAsync(ct);
            await TransferAccountAuthority.RequireActiveSenderAsync(db, tx, session.UserId, session.DeviceId, ct, recipientUserId);
            await ManualTransferE2eEndpoints.RevalidateUploadAsync(db, tx, request, session, envelope, recipientUserId, ct);
            // Names as each side sees them: device names for an own-account send, the account
            // display names for a contact offer (the receiving device is named when one accepts).
            await using (var insert = db.Command(tx, """
                INSERT INTO manual_transfers (id, client_transfer_id, sender_device_id, sender_device_name,
                    receiver_device_id, receiver_device_name, user_id, original_file_name, stored_file_name,
                    size_bytes, content_hash, status, created_at_utc, expires_at_utc, recipient_user_id,
                    sender_display_name, recipient_display_name)
                SELECT @id, @op, s.id, s.name, COALESCE(r.id, ''), COALESCE(r.name, ''), s.user_id, @file, @stored,
                    @size, @hash, 'pending', @now, @expires, @recipient,
                    (SELECT display_name FROM users WHERE id = s.user_id),
                    (SELECT display_name FROM users WHERE id = @recipient)
                FROM devices s LEFT JOIN devices r ON r.id = @receiver AND r.user_id = s.user_id AND r.revoked_at_utc IS NULL
                WHERE s.id = @device AND s.user_id = @owner AND (@receiver = '' OR r.id IS NOT NULL);
                """, ("@id", transferId), ("@op", clientTransferId), ("@file", fileName), ("@stored", storedFileName),
                ("@size", length), ("@hash", admitted.WireHash), ("@now", now.UtcDateTime.ToString("O")),
                ("@expires", DateTimeOffset.FromUnixTimeSeconds(admitted.Context.ExpiresAt).UtcDateTime.ToString("O")),
                ("@recipient", recipientUserId), ("@receiver", receiverDeviceId),
                ("@device", session.DeviceId), ("@owner", session.UserId)))
            {
                if (await insert.ExecuteNonQueryAsync(ct) != 1)
                    throw new KeyNotFoundException("receiver_device_not_found");
            }
            await ManualTransferE2eEndpoints.SaveAsync(db, tx, transferId, envelope, ct);
            row = (await ReadRowAsync(db, tx, "id = @id", session, ("@id", transferId)))!.Value;
            await tx.CommitAsync(ct);
        }
        catch (Exception refused)
        {
            // Nothing points at the stored payload: it goes.
            await d.stagedBlobStorage.DeleteIfExistsAsync(storedFileName, CancellationToken.None);
            if (refused is TransferAccountUnavailableException)
                return Results.Unauthorized();
            if (refused is KeyNotFoundException)
                return Results.NotFound(new { error = "receiver_device_not_found" });
            throw;
        }
        return Results.Ok(ManualTransferProjection.ForSender(row));
    }

    private static async Task<IResult> ListAsync(HttpRequest request, ManualTransferEndpoints.Dependencies d, string where)
    {
        var auth = await d.RequireBearerSessionAsync(request, d.metadataDbPath);
        if (auth.Failure is not null) return auth.Failure;
        await using var db = ServerDb.Create(d.metadataDbPath);
        await db.OpenAsync(request.HttpContext.RequestAborted);
        var rows = new List<ManualTransferRecord>();
        await using var query = db.Command(null,
            $"SELECT {ManualTransferQueries.RowColumns()} FROM manual_transfers WHERE {where} ORDER BY created_at_utc DESC LIMIT 200;",
            ("@owner", auth.Session!.UserId), ("@device", auth.Session.DeviceId),
            ("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O")));
        await using var reader = await query.ExecuteReaderAsync(request.HttpContext.RequestAborted);
        while (await reader.ReadAsync(request.HttpContext.RequestAborted))
            rows.Add(ManualTransferProjection.ForRecipient(ManualTransferProjection.ReadRow(reader)));
        return Results.Ok(rows);
    }

    private static async Task<IResult> SentAsync(HttpRequest request, ManualTransferEndpoints.Dependencies d)
    {
        var auth = await d.RequireBearerSessionAsync(request, d.metadataDbPath);
        if (auth.Failure is not null) return auth.Failure;
        var scope = ManualTransferSentHistory.ParseScope(request.Query["scope"]);
        if (scope == string.Empty) return Results.BadRequest(new { error = "invalid_scope" });
        var ids = request.Query["ids"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (ids.Length > 100 || !ids.All(ManualTransferBatchEndpoints.IsSafeId))
            return Results.BadRequest(new { error = "invalid_ids" });
        var limit = int.TryParse(request.Query["limit"], out var asked) ? Math.Clamp(asked, 1, 200) : 50;
        await using var db = ServerDb.Create(d.metadataDbPath);
        await db.OpenAsync(request.HttpContext.RequestAborted);
        return Results.Ok(await ManualTransferSentHistory.ListAsync(db, auth.Session!.UserId, auth.Session.DeviceId,
            scope is not null, limit, ids, DateTimeOffset.UtcNow));
    }

    private static async Task<IResult> AcceptAsync(HttpRequest request, string id, ManualTransferEndpoints.Dependencies d)
    {
        var auth = await d.RequireBearerSessionAsync(request, d.metadataDbPath);
        if (auth.Failure is not null) return auth.Failure;
        var session = auth.Session!;
        var ct = request.HttpContext.RequestAborted;
        await using var db = ServerDb.Create(d.metadataDbPath);
        await db.OpenAsync(ct);
        await using var tx = await db.BeginTransactionAsync(ct);
        // The offer must still be receivable by this account, and the claim signed by this device
        // under the recipient key the sender sealed to.
        var envelope = await ManualTransferE2eEndpoints.AuthorizeReceiveAsync(db, tx, request, session, id, true, ct);
        await ManualTransferE2eEndpoints.VerifyClaimAsync(db, tx, request, session, id, envelope, ct);
        await using (var claim = db.Command(tx, """
            UPDATE manual_transfers SET receiver_device_id = @device, offer_accepted_at_utc = @now,
                receiver_device_name = COALESCE((SELECT name FROM devices WHERE id = @device), '')
            WHERE id = @id AND recipient_user_id = @owner AND receiver_device_id = '' AND status = 'pending';
            """, ("@device", session.DeviceId), ("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O")),
            ("@id", id), ("@owner", session.UserId)))
        {
            if (await claim.ExecuteNonQueryAsync(ct) != 1)
                return Results.Conflict(new { error = "offer_already_claimed" });
        }
        var row = (await ReadRowAsync(db, tx, "id = @id", session, ("@id", id)))!.Value;
        await tx.CommitAsync(ct);
        return Results.Ok(ManualTransferProjection.ForRecipient(row));
    }

    /// <summary>
    /// Ends a pending transfer that <paramref name="who"/> lets the caller end: its key envelope is
    /// retired (a later download answers offer_declined / offer_withdrawn) and its payload is queued
    /// for deletion.
    /// </summary>
    private static async Task<IResult> EndAsync(HttpRequest request, string id, ManualTransferEndpoints.Dependencies d, string status, string who)
    {
        var auth = await d.RequireBearerSessionAsync(request, d.metadataDbPath);
        if (auth.Failure is not null) return auth.Failure;
        var session = auth.Session!;
        var ct = request.HttpContext.RequestAborted;
        var now = DateTimeOffset.UtcNow;
        await using var db = ServerDb.Create(d.metadataDbPath);
        await db.OpenAsync(ct);
        await using var tx = await db.BeginTransactionAsync(ct);
        if (await ReadRowAsync(db, tx, $"id = @id AND batch_id IS NULL AND ({who})", session, ("@id", id)) is not { } row)
            return Results.NotFound(new { error = "transfer_not_found" });
        if (row.Status != "pending")
            return Results.Conflict(new { error = "transfer_not_pending", status = row.Status });
        string? blobName;
        await using (var end = db.Command(tx, $"""
            UPDATE manual_transfers SET status = @status{(status == "declined" ? ", offer_declined_at_utc = @now" : "")}
            WHERE id = @id AND status = 'pending' RETURNING stored_file_name;
            """, ("@status", status), ("@now", now.UtcDateTime.ToString("O")), ("@id", id)))
            blobName = await end.ExecuteScalarAsync(ct) as string;
        if (blobName is null)
            return Results.Conflict(new { error = "transfer_not_pending" });
        await ManualTransferE2eEndpoints.RetireAsync(db, tx, id, ct);
        await RelayPayloadDeletionStore.EnqueueTransferAsync(db, tx, id, blobName, now, cancellationToken: ct);
        await tx.CommitAsync(ct);
        return Results.Ok(new { id, status });
    }

    /// <summary>One row under <paramref name="where"/> (with @owner and @device bound to the caller), or null.</summary>
    private static async Task<ManualTransferRow?> ReadRowAsync(DbConnection db, DbTransaction? tx, string where,
        AuthAccessValidation session, (string Name, object? Value) extra)
    {
        await using var query = db.Command(tx, $"SELECT {ManualTransferQueries.RowColumns()} FROM manual_transfers WHERE {where} LIMIT 1;",
            ("@owner", session.UserId), ("@device", session.DeviceId), extra);
        await using var reader = await query.ExecuteReaderAsync();
        return await reader.ReadAsync() ? ManualTransferProjection.ReadRow(reader) : null;
    }
}
