/*
 * Bootstraps the server from top-level statements. It loads options, derives the staged-blob and
 * metadata paths, creates the folder write-lock manager and builds staged blob storage whose
 * capacity comes from the applied active media slots. It then maps the contact, sync-readiness,
 * upload-check, snapshot, change long-poll and transfer-diagnostic endpoints and runs the app.
 * Endpoints authorize either with the configured server token or with a bearer token validated
 * against the metadata database. Folder reads happen while holding a write lease from the shared
 * lock manager, so they see a state consistent with writers that use the same manager.
 */
using System.Diagnostics;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Storage;
using VellaTor.Core.Sync;
using VellaTor.Core.Data;
using VellaTor.Server;
using VellaTor.Server.Contacts;

ServerOptions options = ServerOptions.Load();
// Staged blobs and the metadata database both live under the configured data directory.
string stagedStoragePath = Path.Combine(options.DataDir, "staged");
string metadataDbPath = Path.Combine(options.DataDir, "metadata.db");
// A single lock manager is shared by every endpoint here. Per-folder leases from it are what make
// reads below consistent with writes.
WriteLockManager locker = new WriteLockManager(Path.Combine(options.DataDir, "write.lock"));

WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args });

WebApplication app = builder.Build();

// The applied graph is loaded once at startup in active-slot mode. Its ActiveSlots feed the
// storage budget below.
TbMediaPresentationGraph.Apply tenSlotMediaApply = TbMediaPresentationGraph.LoadApplied(
    metadataDbPath,
    TbMediaPresentationApplyMode.ActiveSlots);
// The budget is passed as a delegate, so the byte total is recomputed from the captured active
// slots each time storage calls it, rather than fixed at construction.
IBlobStorage stagedBlobStorage = new StagedBlobStorage(
    stagedStoragePath,
    () => (long)StagedActiveSlotBudget.ComputeAllActiveSlotsBytes(tenSlotMediaApply.ActiveSlots));

// Only the server token is accepted here. The userId query value is required and trimmed before
// the lookup.
app.MapGet("/api/contacts", async (
    HttpRequest request,
    string? userId
) =>
{
    if (!IsAuthorized(request, options.Token))
    {
        return Results.Unauthorized();
    }

    if (string.IsNullOrWhiteSpace(userId))
    {
        return Results.BadRequest("userId is required");
    }

    IReadOnlyList<ContactRecord> contacts = await LoadContactsAsync(metadataDbPath, userId.Trim());
    return Results.Ok(new { contacts = contacts });
});

// Requires the server token and non-blank owner, contact and display name. Ids and name are
// trimmed before use.
app.MapPost("/api/contacts", async (
    HttpRequest request,
    AddContactRequest payload
) =>
{
    if (!IsAuthorized(request, options.Token))
    {
        return Results.Unauthorized();
    }

    if (string.IsNullOrWhiteSpace(payload.OwnerUserId)
        || string.IsNullOrWhiteSpace(payload.ContactUserId)
        || string.IsNullOrWhiteSpace(payload.DisplayName))
    {
        return Results.BadRequest("ownerUserId, contactUserId, and displayName are required");
    }

    DateTimeOffset nowUtc = DateTimeOffset.UtcNow;
    string ownerUserId = payload.OwnerUserId.Trim();
    string contactUserId = payload.ContactUserId.Trim();
    // The comparison runs after trimming, so " u1" and "u1" are the same account and get the
    // self_contact 400.
    if (string.Equals(ownerUserId, contactUserId, StringComparison.Ordinal))
    {
        return Results.BadRequest(new { error = "self_contact", message = "An account cannot be its own contact." });
    }

    ContactUpsertOutcome outcome = await ContactWrites.UpsertAsync(
        metadataDbPath,
        ownerUserId,
        contactUserId,
        payload.DisplayName.Trim(),
        payload.Email?.Trim(),
        nowUtc);
    // A blocked contact is refused with 409 and is not written.
    if (outcome == ContactUpsertOutcome.RefusedBlocked)
    {
        return Results.Conflict(new { error = "contact_blocked", message = "This account is blocked. Unblock it before adding it as a contact." });
    }

    // After the upsert, the owner's list is reloaded and the row is picked out by contact id. A
    // missing row returns 500 and a telemetry notice instead of an unconfirmed success.
    IReadOnlyList<ContactRecord> contacts = await LoadContactsAsync(metadataDbPath, ownerUserId);
    ContactRecord? saved = contacts.FirstOrDefault(c => string.Equals(c.ContactUserId, contactUserId, StringComparison.Ordinal));
    if (saved == null)
    {
        Telemetry.CaptureNotice(
            "[contacts] committed contact was not readable back",
            "contacts",
            new[] { "contacts-upsert-not-readable-back" });
        return Results.Json(
            new { error = "contact_not_readable", message = "The contact was written but could not be read back." },
            statusCode: 500);
    }

    return Results.Ok(saved);
});

// Accepts either a bearer token or the server token. The owner is derived differently depending on
// which one was presented.
app.MapDelete("/api/contacts/{contactId}", async (
    HttpRequest request,
    string contactId,
    string? userId
) =>
{
    string? accessToken = GetBearerToken(request);
    bool tokenAuthorized = IsAuthorized(request, options.Token);
    // 401 only when neither credential is present. A bearer that is present but invalid is
    // rejected further down.
    if (string.IsNullOrWhiteSpace(accessToken) && !tokenAuthorized)
    {
        return Results.Unauthorized();
    }

    string cid = (contactId ?? string.Empty).Trim();
    if (string.IsNullOrWhiteSpace(cid))
    {
        return Results.BadRequest("contactId is required");
    }

    string? ownerUserId;
    // When a bearer is present it takes precedence. The owner comes from the validated token and
    // any userId query value is ignored, and a revoked device gets the revoked response.
    if (!string.IsNullOrWhiteSpace(accessToken))
    {
        AuthAccessValidation? validation = await ValidateAccessTokenAsync(metadataDbPath, accessToken, DateTimeOffset.UtcNow);
        if (validation == null)
        {
            return Results.Unauthorized();
        }

        if (validation.DeviceRevoked)
        {
            return DeviceRevokedResponse(validation.DeviceId);
        }

        ownerUserId = validation.UserId;
    }
    else
    {
        ownerUserId = userId?.Trim();
    }

    if (string.IsNullOrWhiteSpace(ownerUserId))
    {
        return Results.BadRequest("userId is required");
    }

    DateTimeOffset nowUtc = DateTimeOffset.UtcNow;
    await using var connection = ServerDb.Create(metadataDbPath);
    await connection.OpenAsync();
    // Removal uses the trimmed contact id under the resolved owner. The response is the same
    // "removed" status whatever the call matched.
    await ContactWrites.RemoveByLegacyIdAsync(connection, ownerUserId, cid, nowUtc);
    return Results.Ok(new { status = "removed" });
});

// Lists the folder's active records with rename hints applied. The listing is built while holding
// the folder's write lease.
app.MapGet("/api/sync/readiness", async (
    HttpRequest request
) =>
{
    IResult? rejected = await AuthorizeSyncRequestAsync(request, options.Token, metadataDbPath);
    if (rejected != null)
    {
        return rejected;
    }

    string folderId = GetFolderId(request);
    // The lease is held across both database reads and released in finally, including when a read
    // throws.
    WriteLease lease = await locker.WaitAsync(folderId);
    try
    {
        List<FileRecord> foldersRecords = await LoadFolderFileRecordsAsync(metadataDbPath, folderId);
        List<FileRecord> latest = FilterToActiveFolderScope(foldersRecords, folderId, false);

        // Without a folder id no hints are loaded. The empty dictionary uses the same
        // case-insensitive comparer, so lookups behave the same either way.
        Dictionary<string, ActiveRenameResolution> activeHints =
            string.IsNullOrWhiteSpace(folderId)
                ? new Dictionary<string, ActiveRenameResolution>(StringComparer.OrdinalIgnoreCase)
                : await LoadActiveRenameHintsAsync(metadataDbPath, folderId);

        return Results.Ok(latest
            .Select(record =>
            {
                activeHints.TryGetValue(record.RelativePath, out ActiveRenameResolution? hint);
                return SyncSnapshotProjector.ApplyRenameHintForListing(record, hint);
            })
            .ToList());
    }
    finally
    {
        lease.Release();
    }
});

// Tells an uploader whether the record it means to send is already satisfied on the relay (200) or
// must be restaged (409). A stale or mismatched record gets 404.
app.MapGet("/api/files/{recordId}/upload-check", async (
    HttpRequest request,
    string recordId,
    string relativePath,
    int version
) =>
{
    IResult? rejected = await AuthorizeUploadRequestAsync(request, options.Token, metadataDbPath);
    if (rejected != null)
    {
        return rejected;
    }

    request.HttpContext.Response.Headers.CacheControl = "no-store";
    string folderId = ResolveFolderId(request);
    string path = ServerHelpers.NormalizeRelativePath(relativePath);
    FileRecord? candidate = await LoadFileRecordByIdAsync(metadataDbPath, recordId);
    // The candidate must exist, be live, be in the caller's folder, have exactly the requested
    // version and have the same normalized path, compared case-insensitively.
    if (candidate == null
        || candidate.IsDeleted
        || !IsRecordInFolder(candidate, folderId)
        || candidate.Version != version
        || !candidate.RelativePath.Equals(path, StringComparison.OrdinalIgnoreCase))
    {
        return Results.NotFound();
    }

    // The wait returns a tuple of a held lease (Item1) and the current head record (Item2). The
    // finally block below releases the lease on every path.
    var stableHead = await WaitForStableHeadAsync(folderId, path, candidate.ContentHash, request.HttpContext.RequestAborted);
    try
    {
        // Authorization runs again after the possibly long wait, so a credential revoked meanwhile
        // is refused before any result is returned.
        IResult? recheck = await AuthorizeUploadRequestAsync(request, options.Token, metadataDbPath);
        if (recheck != null)
        {
            return recheck;
        }

        FileRecord? head = stableHead.Item2;
        // The check counts as superseded if the head changed identity, version, folder or path, or
        // was deleted, since the candidate was read.
        bool superseded = head == null
            || head.IsDeleted
            || head.Id != candidate.Id
            || head.Version != version
            || !IsRecordInFolder(head, folderId)
            || !head.RelativePath.Equals(path, StringComparison.OrdinalIgnoreCase);
        if (!superseded)
        {
            // A head that still matches counts as superseded when a path operation on it is still
            // pending.
            superseded = await HasPendingPathOperationAsync(metadataDbPath, folderId, path);
        }

        if (superseded)
        {
            return Results.NotFound();
        }

        bool restageRequested = await StagedLedger.IsRestageRequestedAsync(metadataDbPath, head!.Id);
        bool blobPresent = !string.IsNullOrWhiteSpace(head.StoredFileName)
            && await stagedBlobStorage.ExistsAsync(head.StoredFileName, request.HttpContext.RequestAborted);
        // The record is reported satisfied only when the dedupe rule accepts it, using the hashes,
        // whether the staged blob exists and whether a restage was requested. Otherwise the caller
        // is told to restage and receives the current head.
        if (!UploadDedupe.IsSatisfiedDuplicate(true, head.IsDeleted, head.ContentHash, candidate.ContentHash, blobPresent, restageRequested, true))
        {
            return Results.Conflict(new { status = "restage_required", record = head });
        }

        return Results.Ok(new { status = "satisfied", record = head });
    }
    finally
    {
        stableHead.Item1.Release();
    }
});

// Same locking and hint loading as the readiness listing. Records are filtered with the snapshot
// scope rather than the active-folder scope.
app.MapGet("/api/diag/sync-snapshot", async (
    HttpRequest request
) =>
{
    IResult? rejected = await AuthorizeSyncRequestAsync(request, options.Token, metadataDbPath);
    if (rejected != null)
    {
        return rejected;
    }

    string folderId = GetFolderId(request);
    WriteLease lease = await locker.WaitAsync(folderId);
    try
    {
        List<FileRecord> folderRecords = await LoadFolderFileRecordsAsync(metadataDbPath, folderId);

        Dictionary<string, ActiveRenameResolution> activeHints;
        if (string.IsNullOrWhiteSpace(folderId))
        {
            activeHints = new Dictionary<string, ActiveRenameResolution>(StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            activeHints = await LoadActiveRenameHintsAsync(metadataDbPath, folderId);
        }

        return Results.Ok(BuildSnapshotRecords(FilterToSnapshotScope(folderRecords, folderId), activeHints));
    }
    finally
    {
        lease.Release();
    }
});

// Long-poll that answers as soon as the folder's change cursor passes the caller's since value, or
// when the wait ends.
app.MapGet("/api/events/wait", async (
    HttpRequest request,
    CancellationToken requestAborted
) =>
{
    IResult? rejected = await AuthorizeSyncRequestAsync(request, options.Token, metadataDbPath);
    if (rejected != null)
    {
        return rejected;
    }

    string sinceRaw = request.Query["since"].ToString();
    // A missing since value means 0. Non-numeric or negative values get 400.
    if (!long.TryParse(string.IsNullOrWhiteSpace(sinceRaw) ? "0" : sinceRaw, out long since) || since < 0L)
    {
        return Results.BadRequest("Invalid since cursor");
    }

    // The default wait is 20 s. A numeric waitSeconds is clamped to 1–25, so 60 becomes 25 and 0
    // becomes 1, while a non-numeric value keeps 20.
    int waitSeconds = 20;
    if (int.TryParse(request.Query["waitSeconds"].ToString(), out int rawWait))
    {
        waitSeconds = Math.Clamp(rawWait, 1, 25);
    }

    string folderId = ResolveFolderId(request);
    DateTimeOffset deadlineUtc = DateTimeOffset.UtcNow.AddSeconds(waitSeconds);
    // Each pass registers for change signals before reading the cursor, then either answers or
    // waits. Once woken, it loops and reads again.
    while (true)
    {
        using FolderChangeFeed.Registration registration = FolderChangeFeed.Register(folderId);
        long maxCursor = await LoadLatestChangeFeedCursorAsync(metadataDbPath, folderId);
        if (maxCursor > since)
        {
            return Results.Ok(new
            {
                changed = true,
                changedCursor = maxCursor
            });
        }

        TimeSpan remaining = deadlineUtc - DateTimeOffset.UtcNow;
        // The loop returns unchanged with the latest cursor at the deadline, on client abort, or
        // while the change feed is draining.
        if (remaining <= TimeSpan.Zero || requestAborted.IsCancellationRequested || FolderChangeFeed.IsDraining)
        {
            return Results.Ok(new
            {
                changed = false,
                changedCursor = maxCursor
            });
        }

        try
        {
            // The wait ends on a change signal, on the remaining timeout or on abort. Any of these
            // leads back to the top of the loop.
            await Task.WhenAny(registration.Task, Task.Delay(remaining, requestAborted));
        }
        catch (OperationCanceledException)
        {
            return Results.Ok(new
            {
                changed = false,
                changedCursor = maxCursor
            });
        }
    }
});

// Returns the newest change events for one folder with transfer status. The requested folder must
// match the scope the request is authorized for.
app.MapGet("/api/diag/transfers/recent", async (
    HttpRequest request,
    string? folderId,
    int? limit
) =>
{
    IResult? rejected = await AuthorizeSyncRequestAsync(request, options.Token, metadataDbPath);
    if (rejected != null)
    {
        return rejected;
    }

    string folderIdParam = (folderId ?? string.Empty).Trim();
    if (string.IsNullOrWhiteSpace(folderIdParam))
    {
        return Results.BadRequest("folderId is required");
    }
    if (!EndpointSecurityPolicy.IsRequestedFolderAuthorized(folderIdParam, GetFolderId(request)))
    {
        return EndpointSecurityResponses.FolderScopeMismatch(folderIdParam);
    }

    // A missing limit means 50. Other values are clamped to 1–200.
    int resolvedLimit = Math.Clamp(limit ?? 50, 1, 200);

    await using var connection = ServerDb.Create(metadataDbPath);
    await connection.OpenAsync();
    await using var command = connection.CreateCommand();
    // The device name is that of the origin device of the staged blob whose id equals the event's
    // record id. Size comes from the file record with the same folder, path and version. Rows are
    // ordered newest first, with event id breaking ties.
    command.CommandText = @"SELECT
    ce.event_id,
    ce.folder_id,
    ce.relative_path,
    ce.operation,
    ce.version,
    ce.record_id,
    d.name,
    fr.size,
    ce.created_at_utc,
    sb.status
FROM change_events ce
LEFT JOIN devices d ON d.id = (
    SELECT sb2.origin_device_id
    FROM staged_blobs sb2
    WHERE sb2.id = ce.record_id
    LIMIT 1
)
LEFT JOIN file_records fr ON fr.relative_path = ce.relative_path
    AND fr.version = ce.version
    AND fr.folder_id = ce.folder_id
LEFT JOIN staged_blobs sb ON sb.id = ce.record_id
WHERE ce.folder_id = @folder_id
ORDER BY ce.created_at_utc DESC, ce.event_id DESC
LIMIT @limit;";
    command.AddParam("@folder_id", folderIdParam);
    command.AddParam("@limit", resolvedLimit);

    List<object> transfers = new List<object>();
    await using var reader = await command.ExecuteReaderAsync();
    while (await reader.ReadAsync())
    {
        string? sb_status = reader.IsDBNull(9) ? null : reader.GetString(9);
        string transferState;
        // Maps staged status to transfer state: acked to done, expired to revoked, staged to
        // waiting. Any other status, including no staged row, is reported as done.
        if (sb_status == "acked") transferState = "done";
        else if (sb_status == "expired") transferState = "revoked";
        else if (sb_status == "staged") transferState = "waiting";
        else transferState = "done";

        transfers.Add(new
        {
            eventId = reader.GetI64(0),
            folderId = reader.GetString(1),
            relativePath = reader.GetString(2),
            operation = reader.GetString(3),
            version = reader.GetI32(4),
            recordId = reader.GetString(5),
            deviceName = reader.IsDBNull(6) ? null : reader.GetString(6),
            sizeBytes = reader.IsDBNull(7) ? 0L : reader.GetI64(7),
            eventAtUtc = DateTimeOffset.Parse(reader.GetString(8)),
            stagedStatus = sb_status,
            transferState = transferState
        });
    }

    return Results.Json(transfers);
});

// Returns one staged blob's status, the devices that acked it and the eligible devices that have
// not yet acked it.
app.MapGet("/api/diag/transfers/{recordId}", async (
    HttpRequest request,
    string recordId
) =>
{
    IResult? rejected = await AuthorizeSyncRequestAsync(request, options.Token, metadataDbPath);
    if (rejected != null)
    {
        return rejected;
    }

    await using var connection = ServerDb.Create(metadataDbPath);
    await connection.OpenAsync();

    // Single blob get record
    await using var blobCommand = connection.CreateCommand();
    blobCommand.CommandText = "SELECT sb.id, sb.status, sb.origin_device_id, sb.staged_at_utc, sb.acked_at_utc, sb.size_bytes, sb.stored_file_name,\n       fr.relative_path\nFROM staged_blobs sb\nLEFT JOIN file_records fr ON fr.id = sb.id\nWHERE sb.id = @id\nLIMIT 1;";
    blobCommand.AddParam("@id", recordId);
    await using var blobReader = await blobCommand.ExecuteReaderAsync();
    if (!await blobReader.ReadAsync())
    {
        return Results.NotFound(new { error = "record_not_found", recordId = recordId });
    }

    string blobStatus = blobReader.GetString(1);
    string? originDeviceId = blobReader.IsDBNull(2) ? null : blobReader.GetString(2);
    string stagedAtUtc = blobReader.GetString(3);
    string? ackedAtUtc = blobReader.IsDBNull(4) ? null : blobReader.GetString(4);
    long sizeBytes = blobReader.GetI64(5);
    string? relativePath = blobReader.IsDBNull(7) ? null : blobReader.GetString(7);
    // The blob reader is closed before the next command runs on the same connection.
    await blobReader.CloseAsync();
    string folderId = await TransferStatusScopeLookup.GetFolderIdAsync(connection, recordId, request.HttpContext.RequestAborted);
    // A record outside the caller's folder scope gets the same not-found response as a missing
    // record.
    if (!EndpointSecurityPolicy.IsRecordVisible(folderId, GetFolderId(request)))
    {
        return EndpointSecurityResponses.RecordNotFound(recordId);
    }

    // Acks list
    await using var acksCommand = connection.CreateCommand();
    acksCommand.CommandText = "SELECT a.device_id, d.name, a.acked_at_utc\nFROM staged_blob_acks a\nLEFT JOIN devices d ON d.id = a.device_id\nWHERE a.record_id = @record_id;";
    acksCommand.AddParam("@record_id", recordId);
    List<object> acks = new List<object>();
    await using var acksReader = await acksCommand.ExecuteReaderAsync();
    while (await acksReader.ReadAsync())
    {
        acks.Add(new
        {
            deviceId = acksReader.GetString(0),
            deviceName = acksReader.IsDBNull(1) ? null : acksReader.GetString(1),
            ackedAtUtc = acksReader.GetString(2)
        });
    }
    await acksReader.CloseAsync();

    // Eligible recipients who haven't acked
    await using var pendingCommand = connection.CreateCommand();
    // Pending recipients are non-revoked devices with full folder sync, other than the origin,
    // whose user is an active member of the folder. Under a 'selected' default scope a device
    // needs an explicit enabled subscription; otherwise it is included unless explicitly disabled.
    // Devices that already acked are excluded.
    pendingCommand.CommandText = "SELECT d.id, d.name\nFROM devices d\nWHERE d.revoked_at_utc IS NULL\n  AND d.full_folder_sync_supported = 1\n  AND d.id != @origin_device_id\n  AND EXISTS (\n      SELECT 1\n      FROM folder_members fm\n      JOIN folders f ON f.id = fm.folder_id\n      LEFT JOIN folder_device_subs s ON s.folder_id = f.id AND s.device_id = d.id\n      WHERE fm.folder_id = @folder_id AND fm.user_id = d.user_id\n        AND fm.status = 'active' AND fm.removed_at_utc IS NULL\n        AND (CASE WHEN COALESCE(f.default_scope, 'all_devices') = 'selected'\n                  THEN COALESCE(s.enabled, 0) ELSE COALESCE(s.enabled, 1) END) = 1\n  )\n  AND NOT EXISTS (SELECT 1 FROM staged_blob_acks a WHERE a.record_id = @record_id AND a.device_id = d.id);";
    pendingCommand.AddParam("@folder_id", folderId, System.Data.DbType.String);
    // A null origin is sent as an empty string, so the inequality excludes no device with a
    // non-empty id.
    pendingCommand.AddParam("@origin_device_id", originDeviceId ?? "");
    pendingCommand.AddParam("@record_id", recordId);
    List<object> pending = new List<object>();
    await using var pendingReader = await pendingCommand.ExecuteReaderAsync();
    while (await pendingReader.ReadAsync())
    {
        pending.Add(new
        {
            deviceId = pendingReader.GetString(0),
            deviceName = pendingReader.IsDBNull(1) ? null : pendingReader.GetString(1)
        });
    }

    // Derives the transfer state: acked is done, expired is revoked, any ack so far is active, and
    // no acks is waiting.
    string transferState;
    if (blobStatus == "acked") transferState = "done";
    else if (blobStatus == "expired") transferState = "revoked";
    else if (acks.Count > 0) transferState = "active";
    else transferState = "waiting";

    return Results.Ok(new
    {
        id = recordId,
        relativePath = relativePath,
        folderId = folderId,
        status = blobStatus,
        transferState = transferState,
        originDeviceId = originDeviceId,
        sizeBytes = sizeBytes,
        stagedAtUtc = stagedAtUtc,
        ackedAtUtc = ackedAtUtc,
        acks = acks,
        pendingRecipients = pending
    });
});

// Blocks and serves requests until the host shuts down.
app.Run();
