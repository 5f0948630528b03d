/*
 * Lets a sender upload a manual-transfer request body in resumable pieces and then submit it as
 * the body of the real manual-transfer request. A create call checks the requested shape and runs
 * an admission precheck, then takes staged-cap, quota and disk reservations before the store
 * admits an entry. PUT calls append bytes only at the entry's current length, and GET or DELETE
 * read or drop an entry the caller owns. A middleware catches the finalizing POST, swaps the
 * stored file in as the request body and runs the inner route. It records the inner route's answer
 * for replay, or sets the entry back to receiving with fresh reservations so the client can retry.
 */
namespace VellaTor.Server.Transfers;

using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using VellaTor.Core.Diagnostics;
using EntryState = VellaTor.Server.Transfers.ManualTransferStagedBodyStore.EntryState;

/// <summary>
/// Resumable staging of manual-transfer request bodies for low-bandwidth
/// senders. A caller creates a staged body under its own client key, appends
/// pieces at exact offsets (from any number of invocations), and finalizes
/// by posting to the original manual-transfer route with the
/// <c>X-VellaTor-Staged-Body</c> header instead of an inline body. The
/// stored bytes are then replayed as that request's body and the answer is
/// recorded so a retry of the same finalize gets the same reply.
/// Authentication is unchanged.
/// </summary>
internal static class ManualTransferStagedBodyEndpoints
{
    /// <summary>
    /// Base path for create, and with an "/{id}" suffix for piece upload, status and delete.
    /// </summary>
    internal const string Route = "/manual-transfer-staged-bodies";

    /// <summary>
    /// Carries the staged entry id on the finalizing POST; its presence, together with a matching
    /// path, is what makes the middleware take over the request.
    /// </summary>
    const string StagedBodyHeader = "X-VellaTor-Staged-Body";
    /// <summary>
    /// Optional header on the create call naming the route finalize will use, so that route's
    /// admission precheck can run up front.
    /// </summary>
    const string StagedTargetHeader = "X-VellaTor-Staged-Target";
    /// <summary>
    /// Upper bound for a single PUT piece: 8 × 1024 × 1024 = 8,388,608 bytes, enforced both as the
    /// server body limit and while reading.
    /// </summary>
    const long MaxPieceBodyBytes = 8L * 1024 * 1024;
    /// <summary>
    /// At most 256 × 1024 = 262,144 bytes of the inner answer are kept for replay; larger answers
    /// still reach the client but are not recorded.
    /// </summary>
    const int CaptureLimit = 256 * 1024;

    /// <summary>
    /// Client keys must be 16 to 128 characters from letters, digits, underscore and hyphen; \A and
    /// \z anchor the whole string, so a key with a trailing newline does not match.
    /// </summary>
    static readonly Regex ClientKeyShape = new("\\A[A-Za-z0-9_-]{16,128}\\z", RegexOptions.Compiled);
    /// <summary>
    /// Routes a staged body may finalize against, case-insensitively, with each id segment a single
    /// non-empty path segment: "/manual-transfer-batches/b1/items/i2" matches, while
    /// "/manual-transfers/x" or an id containing a slash does not.
    /// </summary>
    static readonly Regex FinalizePaths = new(
        "\\A/(manual-transfers|manual-transfer-batches/[^/]+/items/[^/]+|manual-transfer-contact-batches/v1/[^/]+/items/[^/]+)\\z",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Registers the finalize middleware and the create, delete, status and piece-upload endpoints,
    /// all sharing one store and one set of dependencies.
    /// </summary>
    internal static void Map(
        WebApplication app,
        ManualTransferEndpoints.Dependencies d,
        ManualTransferStagedBodyStore store)
    {
        // A POST to a manual-transfer route that names a staged body is
        // served from the stored bytes; everything else passes through.
        app.Use(
            async (context, next) =>
            {
                // All three conditions must hold; the path loses trailing slashes first, so
                // "/manual-transfers/" also finalizes, and a missing path becomes "" and never
                // matches.
                if (!HttpMethods.IsPost(context.Request.Method) ||
                    !context.Request.Headers.ContainsKey(StagedBodyHeader) ||
                    !FinalizePaths.IsMatch((context.Request.Path.Value ?? "").TrimEnd('/')))
                {
                    await next(context);
                    return;
                }

                // The continuation is passed as a closure so the inner route runs later, after the
                // request body has been replaced with the stored file.
                await FinalizeAsync(context, () => next(context), d, store);
            });

        app.MapPost(
            Route,
            async (HttpRequest request) =>
            {
                // Creation needs a valid bearer session; the failure result is returned as is,
                // before any sweep or body read.
                var sessionAccess = await d.RequireBearerSessionAsync(request, d.metadataDbPath);
                if (sessionAccess.Failure is not null) return sessionAccess.Failure;
                var session = sessionAccess.Value;
                // Sweep for every caller, including an idempotent re-attach;
                // without this an abandoned id would never age out for the
                // rest of a busy process.
                store.SweepIfDue();

                var ct = request.HttpContext.RequestAborted;

                // A declared Content-Length over 4096 is refused before reading; a request without
                // one is bounded by the read loop below instead.
                if (request.ContentLength is > 4096)
                {
                    return Refusal("staged_body_request_too_large", StatusCodes.Status413PayloadTooLarge);
                }
                // The feature is absent or read-only on some hosts or once the body has started,
                // so the cap is applied only when it can be changed.
                var bodyControl = request.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();
                if (bodyControl is { IsReadOnly: false })
                {
                    // A fixed cap, independent of the configured request
                    // body limit.
                    bodyControl.MaxRequestBodySize = 4096;
                }

                CreateRequest? payload;
                try
                {
                    // One byte more than the limit: filling all 4097 bytes proves the body is over
                    // 4096 without reading the rest, so a 5000-byte body stops at 4097 and gets
                    // 413.
                    var raw = new byte[4097];
                    var length = 0;
                    while (length < raw.Length)
                    {
                        var read = await request.Body.ReadAsync(raw.AsMemory(length), ct);
                        // A zero-length read means end of body; the loop also ends once the buffer
                        // is full.
                        if (read == 0) break;
                        length += read;
                    }
                    if (length > 4096)
                    {
                        return Refusal("staged_body_request_too_large", StatusCodes.Status413PayloadTooLarge);
                    }
                    // Web defaults make property names case-insensitive and camelCase, so
                    // "totalBytes" binds to TotalBytes; an empty body throws JsonException and the
                    // JSON literal null yields a null payload, both ending in 400.
                    payload = JsonSerializer.Deserialize<CreateRequest>(
                        raw.AsSpan(0, length),
                        new JsonSerializerOptions(JsonSerializerDefaults.Web));
                }
                catch (JsonException)
                {
                    return Refusal("staged_body_request_invalid", StatusCodes.Status400BadRequest);
                }

                // A missing content type or client key becomes "", which the checks below refuse.
                var contentType = payload?.ContentType?.Trim() ?? "";
                var clientKey = payload?.ClientKey ?? "";
                // The declared total must be positive, and the content type must be a non-empty
                // multipart/form-data type of at most 256 characters that carries a boundary
                // parameter.
                if (payload is null
                    || payload.TotalBytes <= 0
                    || contentType.Length is > 256 or 0
                    || !contentType.StartsWith(
                        "multipart/form-data",
                        StringComparison.OrdinalIgnoreCase)
                    || !contentType.Contains("boundary=", StringComparison.OrdinalIgnoreCase)
                    || !ClientKeyShape.IsMatch(clientKey))
                {
                    return Refusal("staged_body_request_invalid", StatusCodes.Status400BadRequest);
                }

                // The finalize body is the original multipart request, so it
                // may exceed the upload limit only by the multipart envelope.
                var maximumTotal = d.options.MaxUploadBytes + 65536;
                // Worked example: with MaxUploadBytes at 104,857,600 the ceiling is 104,923,136,
                // and a declared total above that gets the upload-limit 413 with the configured
                // limit echoed back.
                if (payload.TotalBytes > maximumTotal)
                {
                    return Results.Json(
                        new
                        {
                            error = "upload_limit_exceeded",
                            reason = "max_upload_size_exceeded",
                            limitBytes = d.options.MaxUploadBytes,
                            receivedBytes = payload.TotalBytes,
                        },
                        statusCode: StatusCodes.Status413PayloadTooLarge);
                }

                // Same (user, device, key) with the same shape: attach
                // instead of restarting, so the client resumes at the staged
                // length. An entry being finalized or one that was consumed
                // with a success is replayed without a new admission check.
                var existing = store.FindByClientKey(session.UserId, session.DeviceId, clientKey);
                // Because && binds tighter than ||, this reads as Finalizing, or Consumed with a
                // 2xx result; these two cases skip the precheck.
                var retrySafe =
                    existing is not null &&
                    (existing.State == EntryState.Finalizing
                     || existing.State == EntryState.Consumed &&
                        existing.ResultStatus is >= 200 and <= 299);
                // Every other case, including a fresh key or an entry still receiving, runs the
                // admission precheck of the target route.
                if (!retrySafe)
                {
                    // A body whose multipart would fail these validations
                    // could never finalize, yet would sit holding both
                    // reservations and quota until its TTL. Refuse it now.
                    var precheckRefusal =
                        await PrecheckAsync(request, session, d);
                    if (precheckRefusal is not null)
                    {
                        Telemetry.AddBreadcrumb(
                            "[manual-transfer] staged body refused at create: finalize would refuse its admission",
                            "manual-transfer");
                        // A refused precheck also drops an older entry under the same key, unless
                        // a finalize currently holds it.
                        if (existing is not null)
                        {
                            // Evict under the entry's gate, never while a
                            // finalize holds the body.
                            await existing.Gate.WaitAsync(ct);
                            try
                            {
                                if (existing.State != EntryState.Finalizing)
                                {
                                    store.Remove(existing, "admission_refused");
                                }
                            }
                            finally
                            {
                                existing.Gate.Release();
                            }
                        }
                        return precheckRefusal;
                    }
                }
                // A consumed entry whose recorded answer was not 2xx is never re-attached; it is
                // replaced by a new entry below.
                var refused = existing is not null
                    && existing.State == EntryState.Consumed && existing.ResultStatus is < 200 or > 299;
                // Re-attach needs the entry still registered under its id, the same total and an
                // exactly equal content type; any difference falls through to replacement.
                if (existing is not null
                    && !refused
                    && ReferenceEquals(store.Find(existing.Id), existing)
                    && existing.TotalBytes == payload.TotalBytes
                    && string.Equals(existing.ContentType, contentType, StringComparison.Ordinal))
                {
                    // A consumed entry keeps its timestamp, so re-attaching does not extend its
                    // retention.
                    if (existing.State != EntryState.Consumed)
                    {
                        existing.Touched = store.Now;
                    }
                    return Describe(existing);
                }
                // The entry is left alone while Finalizing; creation then continues and admission
                // below decides the outcome.
                if (existing is not null)
                {
                    // Different shape or a refused result: the old body and
                    // its reservations go before the new body's are taken.
                    // The same rule as the eviction above.
                    await existing.Gate.WaitAsync(ct);
                    try
                    {
                        if (existing.State != EntryState.Finalizing)
                        {
                            store.Remove(existing, refused ? "consumed-expired" : "replaced");
                        }
                    }
                    finally
                    {
                        existing.Gate.Release();
                    }
                }

                var total = payload.TotalBytes;
                // The user record supplies the per-user quota override; the relay default applies
                // through GetEffectiveQuotaBytes.
                var user = await d.GetUserByIdAsync(d.metadataDbPath, session.UserId);
                var effectiveQuota = d.GetEffectiveQuotaBytes(user, d.options.RelayQuotaBytes);

                // The relay-wide staged cap is reserved first; the callback supplies the committed
                // payload total the ledger counts against MaxTotalStagedBytes.
                var stagedCap = await d.stagedCapLedger.TryReserveAsync(
                    total,
                    d.options.MaxTotalStagedBytes,
                    token => d.GetGlobalCommittedPayloadBytes(
                        d.metadataDbPath,
                        token),
                    ct);
                // No room under the global cap: nothing else has been reserved yet, so the
                // backpressure answer is returned directly.
                if (stagedCap is null)
                {
                    return d.GlobalStagedCapBackpressure(total);
                }

                // Kept nullable outside the try so the catch releases only what was actually
                // reserved.
                QuotaReservation? quota = null;
                UploadScratchReservation? disk = null;
                try
                {
                    // Per-user quota, counted against both committed bytes and share-link bytes
                    // through the two callbacks.
                    quota = await d.uploadQuotaLedger.TryReserveAsync(
                        session.UserId,
                        total,
                        async token =>
                            await d.GetUserShareLinkBytes(
                                d.metadataDbPath,
                                session.UserId,
                                token),
                        effectiveQuota,
                        token => d.GetUserQuotaBytes(
                            d.metadataDbPath,
                            session.UserId,
                            token),
                        ct);
                    // On a quota refusal, committed and share-link bytes are read again only to
                    // fill the response; the staged-cap reservation is released first.
                    if (quota is null)
                    {
                        Telemetry.AddBreadcrumb(
                            "[manual-transfer] staged body refused: sender quota full",
                            "manual-transfer");
                        var committed = await d.GetUserQuotaBytes(
                            d.metadataDbPath,
                            session.UserId,
                            ct);
                        var shareLinks = await d.GetUserShareLinkBytes(
                            d.metadataDbPath,
                            session.UserId,
                            ct);
                        stagedCap.Dispose();
                        return d.BuildRelayQuotaExceededResponse(
                            effectiveQuota,
                            committed + shareLinks,
                            total,
                            0,
                            0);
                    }

                    // Scratch space for the full declared total is requested for a path inside the
                    // store's directory.
                    disk = d.uploadScratchReservationFactory.TryReservePath(
                        Path.Combine(store.Directory, "staged.body"),
                        total);
                    // No disk room: the earlier reservations are released in reverse order and 507
                    // is returned with a backpressure body, which IsCapacityRefusal recognises.
                    if (disk is null)
                    {
                        store.Notice(
                            "A staged manual-transfer body was refused: relay storage has no room for it.",
                            "manual-transfer-staged-body-refused",
                            "relay_storage_pressure");
                        quota.Dispose();
                        stagedCap.Dispose();
                        return Results.Json(
                            new
                            {
                                status = "backpressure",
                                reason = "relay_storage_pressure",
                                totalBytes = total,
                            },
                            statusCode: StatusCodes.Status507InsufficientStorage);
                    }

                    // The store decides admission; it returns the entry plus whether it was newly
                    // admitted.
                    var (entry, admitted) = store.TryAdmit(
                        session.UserId,
                        session.DeviceId,
                        total,
                        contentType,
                        clientKey,
                        quota,
                        stagedCap,
                        disk);
                    // An entry returned with admitted false is an existing twin; a null entry
                    // means the per-device limit refused it.
                    if (!admitted)
                    {
                        if (entry is not null)
                        {
                            // Two concurrent creates of the same logical
                            // manual-transfer that the unlocked lookup above
                            // both missed: the loser must never create a
                            // second, reservation-carrying twin.
                            return Describe(entry);
                        }
                        store.Notice(
                            "A staged manual-transfer body was refused: the device already has its limit of live staged bodies.",
                            "manual-transfer-staged-body-refused",
                            "caller_limit");
                        disk.Dispose();
                        quota.Dispose();
                        stagedCap.Dispose();
                        // Retry-After is set on the response directly because Results.Json carries
                        // only the body and status code.
                        request.HttpContext.Response.Headers.RetryAfter = "30";
                        return Results.Json(
                            new { error = "staged_body_limit", retryAfterSeconds = 30 },
                            statusCode: StatusCodes.Status429TooManyRequests);
                    }

                    disk.Dispose();
                    quota.Dispose();
                    stagedCap.Dispose();
                    return Describe(entry);
                }
                catch
                {
                    disk?.Dispose();
                    quota?.Dispose();
                    stagedCap.Dispose();
                    throw;
                }
            });

        // Delete requires ownership by the same user and device; an unknown id and a foreign id
        // both answer 404.
        app.MapDelete(
            Route + "/{id}",
            async (HttpRequest request, string id) =>
            {
                var sessionAccess = await d.RequireBearerSessionAsync(request, d.metadataDbPath);
                if (sessionAccess.Failure is not null) return sessionAccess.Failure;
                var session = sessionAccess.Value;

                var entry = store.Find(id);
                if (entry is null || !entry.OwnedBy(session.UserId, session.DeviceId))
                {
                    return Refusal("staged_body_not_found", StatusCodes.Status404NotFound);
                }
                // Taking the gate waits out any piece upload in progress, so the file is never
                // removed mid-write.
                await entry.Gate.WaitAsync(request.HttpContext.RequestAborted);
                try
                {
                    // A body handed to a finalize is never removed by a
                    // DELETE racing in alongside it.
                    if (entry.State == EntryState.Finalizing)
                    {
                        return Refusal("staged_body_busy", StatusCodes.Status409Conflict);
                    }
                    // Consumed entries can be deleted too, which also drops their recorded answer.
                    store.Remove(entry, "deleted");
                    return Results.NoContent();
                }
                finally
                {
                    entry.Gate.Release();
                }
            });

        // Status lookup reads without taking the gate, so the reported length may be one piece
        // behind an upload in progress.
        app.MapGet(
            Route + "/{id}",
            async (HttpRequest request, string id) =>
            {
                var sessionAccess = await d.RequireBearerSessionAsync(request, d.metadataDbPath);
                if (sessionAccess.Failure is not null) return sessionAccess.Failure;
                var session = sessionAccess.Value;
                store.SweepIfDue();

                var entry = store.Find(id);
                if (entry is null || !entry.OwnedBy(session.UserId, session.DeviceId))
                {
                    return Refusal("staged_body_not_found", StatusCodes.Status404NotFound);
                }
                return Describe(entry);
            });

        // The offset is not a route value, so it binds from the query string, as in
        // "?offset=1048576".
        app.MapPut(
            Route + "/{id}",
            async (HttpRequest request, string id, long? offset) =>
            {
                var sessionAccess = await d.RequireBearerSessionAsync(request, d.metadataDbPath);
                if (sessionAccess.Failure is not null) return sessionAccess.Failure;
                var session = sessionAccess.Value;
                store.SweepIfDue();

                var entry = store.Find(id);
                if (entry is null || !entry.OwnedBy(session.UserId, session.DeviceId))
                {
                    return Refusal("staged_body_not_found", StatusCodes.Status404NotFound);
                }
                // A missing or negative offset is refused before the gate is taken.
                if (offset is null or < 0)
                {
                    return Refusal("staged_body_offset_required", StatusCodes.Status400BadRequest);
                }
                var bodyControl = request.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();
                if (bodyControl is { IsReadOnly: false })
                {
                    // A piece may be up to 8 MiB; the remaining bytes stay
                    // the real ceiling.
                    bodyControl.MaxRequestBodySize = MaxPieceBodyBytes;
                }
                // A dead connection aborts the read with OCE and rolls the
                // file back to the last acknowledged length; the retry then
                // uploads the identical piece again.
                var ct = request.HttpContext.RequestAborted;
                // Unlike finalize, a piece upload waits for the gate instead of failing fast.
                await entry.Gate.WaitAsync(ct);
                try
                {
                    // The entry must still be receiving and still be the one the store holds under
                    // this id.
                    if (entry.State != EntryState.Receiving
                        || !ReferenceEquals(store.Find(id), entry))
                    {
                        // A second uploader for the same content or a
                        // finalize won the race: recheck under the gate so
                        // the losing hop answers 409 instead of touching an
                        // entry that meanwhile finished, aborted or was
                        // removed from the store.
                        return Results.Json(
                            new
                            {
                                error = "staged_body_not_receiving",
                                receivedBytes = entry.ReceivedBytes,
                                totalBytes = entry.TotalBytes,
                            },
                            statusCode: StatusCodes.Status409Conflict);
                    }
                    // Pieces must continue exactly at the acknowledged length: with 1,048,576
                    // bytes stored, a retry at offset 0 gets 409 and the receivedBytes value to
                    // resume from.
                    if (offset.Value != entry.ReceivedBytes)
                    {
                        return Results.Json(
                            new
                            {
                                error = "staged_body_offset_mismatch",
                                receivedBytes = entry.ReceivedBytes,
                                totalBytes = entry.TotalBytes,
                            },
                            statusCode: StatusCodes.Status409Conflict);
                    }

                    entry.Touched = store.Now;
                    // Worked example: a 10,000-byte total with 6,000 received leaves 4,000, so a
                    // piece of up to 4,000 bytes is accepted.
                    var remaining = entry.TotalBytes - entry.ReceivedBytes;
                    long written = 0;
                    var committed = false;
                    // Open, not create: the file must already exist, and no other handle may share
                    // it while the piece is written.
                    await using var file = new FileStream(
                        entry.Path,
                        FileMode.Open,
                        FileAccess.Write,
                        FileShare.None,
                        bufferSize: 64 * 1024,
                        options: FileOptions.Asynchronous);
                    // Append-only: anything past the acknowledged length is
                    // the remains of an interrupted piece.
                    file.SetLength(entry.ReceivedBytes);
                    // Writing starts at the acknowledged length, after any leftover tail has been
                    // cut off.
                    file.Position = entry.ReceivedBytes;
                    try
                    {
                        var buffer = new byte[64 * 1024];
                        while (true)
                        {
                            var read = await request.Body.ReadAsync(buffer, ct);
                            if (read == 0) break;
                            written += read;
                            // The check runs before the chunk is written, so a chunk that crosses
                            // the limit is never stored; a 5,000-byte piece against 4,000
                            // remaining answers 413 and leaves 6,000 received.
                            if (written > remaining || written > MaxPieceBodyBytes)
                            {
                                return Results.Json(
                                    new
                                    {
                                        error = "staged_body_overflow",
                                        receivedBytes = entry.ReceivedBytes,
                                        totalBytes = entry.TotalBytes,
                                    },
                                    statusCode: StatusCodes.Status413PayloadTooLarge);
                            }
                            await file.WriteAsync(buffer.AsMemory(0, read), ct);
                        }
                        // Only after a successful flush is the piece committed; every earlier exit
                        // leaves committed false.
                        await file.FlushAsync(ct);
                        committed = true;
                    }
                    finally
                    {
                        // Covers the overflow return, a cancelled read and any write error alike:
                        // the file goes back to its acknowledged length, so a piece is stored in
                        // full or not at all.
                        if (!committed)
                        {
                            file.SetLength(entry.ReceivedBytes);
                        }
                    }

                    // An empty piece changes nothing on disk but is refused, so a client never
                    // mistakes it for progress.
                    if (written == 0)
                    {
                        return Refusal("staged_body_piece_empty", StatusCodes.Status400BadRequest);
                    }
                    // The length advances only after the data is flushed, which is what makes the
                    // offset check above resumable.
                    entry.ReceivedBytes += written;
                    entry.Touched = store.Now;
                    return Describe(entry);
                }
                finally
                {
                    entry.Gate.Release();
                }
            });
    }

    /// <summary>
    /// A consumed entry reports receivedBytes equal to the total, so a re-attaching client sees it
    /// as fully uploaded.
    /// </summary>
    static IResult Describe(ManualTransferStagedBodyStore.Entry entry)
    {
        var consumed = entry.State == EntryState.Consumed;
        return Results.Json(
            new
            {
                id = entry.Id,
                receivedBytes = consumed ? entry.TotalBytes : entry.ReceivedBytes,
                totalBytes = entry.TotalBytes,
                consumed,
            });
    }

    /// <summary>
    /// Every simple refusal has the same shape: a JSON object with only an error code.
    /// </summary>
    static IResult Refusal(string code, int status)
    {
        return Results.Json(new { error = code }, statusCode: status);
    }

    /// <summary>Server-side and timeout answers keep the body for a retry,
    /// unless they are a capacity refusal.</summary>
    static bool KeepForRetry(int status, byte[]? answer)
    {
        // The grouping is (status ≥ 500 and not 507), 408 or 429: 503 is kept for a retry, 507 is
        // not, 502 with a backpressure body is not, and any 2xx or other 4xx is terminal.
        return (status >= 500 && status != 507 || status == 408 || status == 429)
               && !IsCapacityRefusal(answer);
    }

    /// <summary>
    /// Recognises a capacity answer by its JSON body: a "backpressure" status, a quota or
    /// storage-pressure reason, or one of three capacity codes.
    /// </summary>
    internal static bool IsCapacityRefusal(byte[]? answer)
    {
        // A missing or empty answer, including one whose capture overflowed, never counts as a
        // capacity refusal.
        if (answer is null || answer.Length <= 0)
        {
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(answer);
            var root = document.RootElement;
            // Arrays and scalars are valid JSON but carry no fields, so they are not capacity
            // refusals.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            return ReadString(root, "status") == "backpressure"
                   || ReadString(root, "reason") is "relay_quota_exceeded" or "relay_storage_pressure"
                   || ReadString(root, "code") is "relay_quota_exceeded"
                       or "global_staged_cap_exceeded"
                       or "relay_storage_pressure";
        }
        catch (JsonException)
        {
            // A body that is not valid JSON, such as an HTML error page, is not a capacity
            // refusal.
            return false;
        }
    }

    /// <summary>
    /// Yields a property only when it is a JSON string; a missing property or a number, bool or
    /// null gives null.
    /// </summary>
    internal static string? ReadString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }

    /// <summary>
    /// Returns null when the target passes or no precheck applies, otherwise the refusal to send
    /// back to the creating caller.
    /// </summary>
    static Task<IResult?> PrecheckAsync(
        HttpRequest request,
        AuthAccessValidation session,
        ManualTransferEndpoints.Dependencies d)
    {
        // Admission of the request finalize will validate, run against the
        // route named by the staged-target header, so a body that cannot
        // pass is refused at create instead of after it holds both
        // reservations and the sender's quota until the TTL.
        var target = request.Headers[StagedTargetHeader] is { Count: 1 } target1
            ? target1[0]
            : null;
        // No target header, or more than one value, skips the precheck; the create then goes ahead
        // unchecked.
        if (target is null)
        {
            return Task.FromResult<IResult?>(null);
        }
        var path = target.Trim().TrimEnd('/');
        // A target outside the finalize routes also skips the precheck instead of being refused.
        if (!FinalizePaths.IsMatch(path))
        {
            return Task.FromResult<IResult?>(null);
        }

        // Worked example: "/manual-transfer-contact-batches/v1/B/items/I" splits into five
        // segments, so segments[2] is "B" and segments[4] is "I"; any other matching shape passes
        // the whole path on.
        var segments = path.Split(
            '/',
            StringSplitOptions.RemoveEmptyEntries);
        return !segments[0].Equals("manual-transfer-contact-batches", StringComparison.OrdinalIgnoreCase)
            ? ManualTransferE2eEndpoints.PrecheckUploadAsync(request, path, session, d)
            : ManualContactBatchEndpoints.PrecheckItemAsync(request, segments[2], segments[4], session, d);
    }

    /// <summary>
    /// Runs in place of the normal pipeline for a staged POST: it authenticates, checks ownership,
    /// gates the entry, replays a recorded answer or feeds the stored file to the inner route, then
    /// settles the entry.
    /// </summary>
    static async Task FinalizeAsync(
        HttpContext context,
        Func<Task> next,
        ManualTransferEndpoints.Dependencies d,
        ManualTransferStagedBodyStore store)
    {
        var request = context.Request;
        // A request whose body is supplied by reference has no legitimate
        // inline body: it is refused before authentication is performed.
        if (request.ContentLength is > 0)
        {
            await Refusal("staged_body_inline_body", StatusCodes.Status400BadRequest)
                .ExecuteAsync(context);
            return;
        }
        var sessionAccess = await d.RequireBearerSessionAsync(request, d.metadataDbPath);
        if (sessionAccess.Failure is not null)
        {
            await sessionAccess.Failure.ExecuteAsync(context);
            return;
        }
        var session = sessionAccess.Value;
        store.SweepIfDue();

        // The entry the header names must be this caller's before the inner
        // route sees anything, so a wrong or foreign id answers exactly like
        // "the relay does not hold that body".
        var id = request.Headers[StagedBodyHeader].ToString().Trim();
        var entry = store.Find(id);
        if (entry is null || !entry.OwnedBy(session.UserId, session.DeviceId))
        {
            store.Notice(
                "A manual-transfer finalize named a staged body this relay does not hold for the caller.",
                "manual-transfer-staged-body-refused",
                "finalize_not_found");
            await Refusal("staged_body_not_found", StatusCodes.Status404NotFound)
                .ExecuteAsync(context);
            return;
        }

        // One finalize at a time per entry; a concurrent hop does not wait
        // and answers 429, which the client retries.
        var gated = await entry.Gate.WaitAsync(TimeSpan.Zero);
        if (!gated)
        {
            context.Response.Headers.RetryAfter = "2";
            await Refusal("staged_body_busy", StatusCodes.Status429TooManyRequests).ExecuteAsync(context);
            return;
        }
        try
        {
            // Replay sends back the recorded status, content type and body bytes; no other
            // response headers are recorded.
            if (entry.State == EntryState.Consumed)
            {
                // A retried finalize keeps answering with the recorded
                // answer; without a recorded body it is refused.
                if (entry.ResultBody is null)
                {
                    await Refusal("staged_body_finalized", StatusCodes.Status409Conflict)
                        .ExecuteAsync(context);
                    return;
                }
                context.Response.StatusCode = entry.ResultStatus;
                if (entry.ResultContentType is not null)
                {
                    context.Response.ContentType = entry.ResultContentType;
                }
                await context.Response.Body.WriteAsync(
                    entry.ResultBody,
                    context.RequestAborted);
                return;
            }
            // The upload must be complete, and the entry must not have been removed while this
            // call waited to get here.
            if (entry.ReceivedBytes != entry.TotalBytes
                || !ReferenceEquals(store.Find(id), entry))
            {
                await Results.Json(
                        new
                        {
                            error = "staged_body_incomplete",
                            receivedBytes = entry.ReceivedBytes,
                            totalBytes = entry.TotalBytes,
                        },
                        statusCode: StatusCodes.Status409Conflict)
                    .ExecuteAsync(context);
                return;
            }

            // Hand over before the inner route runs so no sweep can age
            // the body out mid-use.
            entry.State = EntryState.Finalizing;
            ManualTransferStagedBodyStore.ReleaseLogical(entry);

            var originalResponseBody = context.Response.Body;
            // The capture wraps the real response stream, so the client gets the answer live while
            // a copy of up to CaptureLimit bytes is kept.
            var capture = new CaptureStream(originalResponseBody, CaptureLimit);
            var completed = false;
            Exception? failure = null;
            try
            {
                await using var body = new FileStream(
                    entry.Path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    bufferSize: 64 * 1024,
                    options: FileOptions.SequentialScan | FileOptions.Asynchronous);
                // Removing the header means nothing downstream sees the staged reference.
                request.Headers.Remove(StagedBodyHeader);
                // The inner route reads the stored file as if it had been the inline body, with
                // the length and multipart content type declared at create.
                request.Body = body;
                request.ContentLength = entry.TotalBytes;
                request.ContentType = entry.ContentType;
                context.Response.Body = capture;
                // Runs the rest of the pipeline, which ends in the matched manual-transfer route.
                await next();
                completed = true;
            }
            catch (Exception ex) when (Remember(ex, out failure))
            {
                throw;
            }
            finally
            {
                // Push the inner answer through the capture before deciding
                // whether the staged body is spent. This flush must happen
                // while Response.Body is still the capture, never after it
                // is restored below.
                if (completed)
                {
                    try
                    {
                        await context.Response.BodyWriter.FlushAsync(context.RequestAborted);
                    }
                    catch (Exception flushFailure) when (
                        flushFailure is OperationCanceledException or IOException)
                    {
                        Telemetry.AddBreadcrumb(
                            "[manual-transfer] staged finalize answer could not be flushed: " +
                            flushFailure.GetType().Name,
                            "manual-transfer");
                    }
                }
                // Restored before the status is read, so any later writes go straight to the
                // client.
                context.Response.Body = originalResponseBody;
                var status = context.Response.StatusCode;
                // Worked outcomes: a 201 or a 400 is consumed for replay, a 503 falls to the last
                // branch and is kept, and a 502 whose body reads as backpressure is consumed.
                if (completed
                    && !KeepForRetry(status, capture.Overflowed ? null : capture.Captured()))
                {
                    // Terminal answer: consume the entry so late retries of
                    // the same hop replay the recorded outcome.
                    store.Consume(
                        entry,
                        status,
                        capture.Overflowed ? null : capture.Captured(),
                        context.Response.ContentType,
                        store.Now);
                }
                else if (!completed && failure is PlanLimitExceededException limitRefusal)
                {
                    // A plan-limit refusal is recorded so a late retry gets
                    // the same parseable error.
                    store.Consume(
                        entry,
                        StatusCodes.Status409Conflict,
                        JsonSerializer.SerializeToUtf8Bytes(
                            limitRefusal.ResponseBody,
                            new JsonSerializerOptions(JsonSerializerDefaults.Web)),
                        "application/json; charset=utf-8",
                        store.Now);
                }
                else if (!completed && IsPermanentFailure(failure))
                {
                    store.Remove(entry, "finalize_refused");
                }
                else
                {
                    // Every remaining case reopens the entry as receiving with a fresh timestamp;
                    // with the upload already complete, the client can finalize again.
                    entry.State = EntryState.Receiving;
                    entry.Touched = store.Now;
                    // No notice is raised when the client itself went away.
                    if (!context.RequestAborted.IsCancellationRequested)
                    {
                        // The cause is the HTTP status when the route completed, otherwise the
                        // exception type name, or "exception" when none was recorded.
                        var cause = completed ? "HTTP " + status.ToString(CultureInfo.InvariantCulture) : failure?.GetType().Name ?? "exception";
                        store.Notice(
                            "A staged manual-transfer finalize ended with " +
                            cause +
                            "; the body is kept for the client's retry.",
                            "manual-transfer-staged-body-finalize-retry",
                            completed ? status.ToString(CultureInfo.InvariantCulture) : cause);
                    }
                    // Runs while the gate is still held, so no other call sees a receiving entry
                    // without its reservations being settled.
                    await RestoreReservationsAsync(entry, d, store);
                }
            }
        }
        finally
        {
            entry.Gate.Release();
        }
    }

    /// <summary>
    /// Only BadHttpRequestException with a status below 500 is permanent; null and any other
    /// exception are retryable.
    /// </summary>
    static bool IsPermanentFailure(Exception? failure)
    {
        return failure is BadHttpRequestException { StatusCode: < 500 };
    }

    /// <summary>
    /// Always returns false so the when-filter never catches, yet the exception is stored in
    /// failure first.
    /// </summary>
    static bool Remember(Exception ex, out Exception? failure)
    {
        failure = ex;
        // A when-filter that stores instead of filtering: the exception
        // keeps propagating unchanged.
        return false;
    }

    /// <summary>
    /// Re-reserves the global staged cap and then the sender's quota for the full total, and drops
    /// the entry if either cannot be had.
    /// </summary>
    static async Task RestoreReservationsAsync(
        ManualTransferStagedBodyStore.Entry entry,
        ManualTransferEndpoints.Dependencies d,
        ManualTransferStagedBodyStore store)
    {
        try
        {
            var user = await d.GetUserByIdAsync(d.metadataDbPath, entry.UserId);
            var effectiveQuota = d.GetEffectiveQuotaBytes(user, d.options.RelayQuotaBytes);
            // CancellationToken.None, because this often runs after the client's request was
            // aborted.
            entry.StagedCap = await d.stagedCapLedger.TryReserveAsync(
                entry.TotalBytes,
                d.options.MaxTotalStagedBytes,
                token => d.GetGlobalCommittedPayloadBytes(
                    d.metadataDbPath,
                    token),
                CancellationToken.None);
            // Quota is requested only when the staged cap was granted; otherwise Quota becomes
            // null and the entry is removed below.
            entry.Quota = entry.StagedCap is null
                ? null
                : await d.uploadQuotaLedger.TryReserveAsync(
                    entry.UserId,
                    entry.TotalBytes,
                    async token => await d.GetUserShareLinkBytes(
                        d.metadataDbPath,
                        entry.UserId,
                        token),
                    effectiveQuota,
                    token => d.GetUserQuotaBytes(
                        d.metadataDbPath,
                        entry.UserId,
                        token),
                    CancellationToken.None);
        }
        catch (Exception ex)
        {
            // An exception while reserving is logged, not rethrown, so the gate release in the
            // caller still happens.
            Telemetry.CaptureError(
                "Could not re-reserve a staged manual-transfer body after a failed finalize.",
                ex);
        }

        // An entry without both reservations cannot stay receiving; removing it means the client
        // must create it again.
        if (entry.StagedCap is null || entry.Quota is null)
        {
            store.Remove(entry, "reservation_lost");
        }
    }

    /// <summary>
    /// Body of the create call; a missing totalBytes binds as 0 and is refused by the
    /// positive-total check.
    /// </summary>
    private sealed record CreateRequest(long TotalBytes, string ContentType, string ClientKey);

    /// <summary>Forwards the inner response through a limited tee so the
    /// answer is stored for replay while the client receives the complete,
    /// unmodified stream.</summary>
    sealed class CaptureStream : Stream
    {
        /// <summary>
        /// The stream the real response was writing to; every write goes through to it.
        /// </summary>
        readonly Stream _inner;
        readonly MemoryStream _captured = new();
        /// <summary>
        /// Capture ceiling in bytes, set once from the constructor.
        /// </summary>
        int _limit;

        public CaptureStream(Stream inner, int limit)
        {
            _inner = inner;
            _limit = limit;
        }

        /// <summary>
        /// Once set it stays set, and the captured copy is empty from then on.
        /// </summary>
        public bool Overflowed { get; private set; }

        /// <summary>
        /// Returns a new array each call, so the two uses in finalize get separate copies.
        /// </summary>
        public byte[] Captured() => _captured.ToArray();

        /// <summary>
        /// Worked example with the 262,144 limit: 200,000 captured plus a 70,000-byte write gives
        /// 270,000, so capture stops and the buffer is cleared; a write landing exactly on the
        /// limit still fits.
        /// </summary>
        void Record(ReadOnlySpan<byte> data)
        {
            if (Overflowed) return;
            if (_captured.Length + data.Length > _limit)
            {
                Overflowed = true;
                _captured.SetLength(0);
                return;
            }
            _captured.Write(data);
        }

        /// <summary>
        /// Write-only and non-seekable; every read, seek or length query throws.
        /// </summary>
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Flushes reach the real response stream; the captured copy needs no flush.
        /// </summary>
        public override void Flush() => _inner.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => _inner.FlushAsync(cancellationToken);
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>
        /// Records before forwarding, so the copy and the client receive bytes in the same order.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            Record(buffer.AsSpan(offset, count));
            _inner.Write(buffer, offset, count);
        }

        public override async ValueTask WriteAsync(
            ReadOnlyMemory<byte> buffer,
            CancellationToken cancellationToken = default)
        {
            Record(buffer.Span);
            await _inner.WriteAsync(buffer, cancellationToken);
        }

        /// <summary>
        /// The array overload routes through the memory overload, so every async write is recorded
        /// exactly once.
        /// </summary>
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    }
}
