using System.Security.Cryptography;
using FastRsync.Core;
using FastRsync.Delta;
using FastRsync.Signature;
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Data;
using VellaTor.Core.Storage;

/// <summary>
/// What the agent's download and change-feed calls need: the sync request's folder scope and who
/// may read it, the change feed's cursors and reset epoch, and GET /blobs/{id} (the whole object,
/// one byte range, or a delta against content the device already holds).
/// </summary>
internal partial class Program
{
    private const string SyncSessionItem = "vellator.sync.session";

    /// <summary>The folder a sync request is scoped to (<c>X-Folder-Id</c>), trimmed; empty when none is named.</summary>
    internal static string GetFolderId(HttpRequest request) =>
        request.Headers["X-Folder-Id"].FirstOrDefault()?.Trim() ?? string.Empty;

    /// <summary>
    /// Null when the request may read sync state: the operator's API token reads every folder; a
    /// bearer session must name a folder (<c>X-Folder-Id</c>) that its user owns or is an active
    /// member of, and a device id it claims (<c>X-Device-Id</c>) must be its own. Otherwise the
    /// refusal: 401/403 from the session check, 400 without a folder, 403 for another folder or
    /// device.
    /// </summary>
    internal static async Task<IResult?> AuthorizeSyncRequestAsync(HttpRequest request, string? apiToken, string dbPath)
    {
        if (IsAuthorized(request, apiToken))
            return null;
        var (session, failure) = await AuthorizeBearerSessionAsync(request, dbPath);
        if (failure is not null)
            return failure;
        var claimedDeviceId = request.Headers["X-Device-Id"].FirstOrDefault()?.Trim();
        if (!string.IsNullOrEmpty(claimedDeviceId) && !string.Equals(claimedDeviceId, session!.DeviceId, StringComparison.Ordinal))
            return EndpointSecurityResponses.DeviceSessionMismatch(claimedDeviceId);
        var folderId = GetFolderId(request);
        if (folderId.Length == 0)
            return Results.BadRequest("folder scope is required");
        if (!await TryGetOwnedFolderForUserAsync(dbPath, session!.UserId, folderId, ignoreMuted: false))
            return EndpointSecurityResponses.FolderScopeMismatch(folderId);
        request.HttpContext.Items[SyncSessionItem] = session;
        return null;
    }

    /// <summary>The folder's reset epoch (raised by each reset-for-everyone); 0 for no folder or no database.</summary>
    internal static async Task<long> LoadFolderResetEpochAsync(string dbPath, string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId) || !MetadataDbExists(dbPath))
            return 0;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COALESCE(reset_epoch, 0) FROM folders WHERE id = @folder_id LIMIT 1;";
        command.AddParam("@folder_id", folderId);
        return await command.ExecuteScalarAsync() is { } value and not DBNull ? Convert.ToInt64(value) : 0;
    }

    /// <summary>The change cursor the device last acknowledged (POST /changelog/ack); null when it never did.</summary>
    internal static async Task<long?> LoadDeviceCursorAsync(string dbPath, string deviceId)
    {
        if (!MetadataDbExists(dbPath))
            return null;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        if (!await TableExistsAsync(connection, "device_sync_cursors"))
            return null;
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT change_cursor FROM device_sync_cursors WHERE device_id = @device_id LIMIT 1;";
        command.AddParam("@device_id", deviceId);
        return await command.ExecuteScalarAsync() is { } value and not DBNull ? Convert.ToInt64(value) : null;
    }

    /// <summary>Whether the database holds the change_events table yet.</summary>
    internal static bool ChangeEventsTableExists(string dbPath)
    {
        if (!MetadataDbExists(dbPath))
            return false;
        using var connection = ServerDb.Create(dbPath);
        connection.Open();
        return TableExistsAsync(connection, "change_events").GetAwaiter().GetResult();
    }

    /// <summary>
    /// GET /blobs/{id}: the stored bytes of a live file record the caller may read. With
    /// <c>deltaBaseHash</c> (query or <c>X-Delta-Base-Hash</c>) naming content the relay still
    /// holds in the same folder, the answer is a delta against it (<c>X-Transfer-Type: delta</c>,
    /// <c>X-Delta-Wire-Size</c>, <c>X-Delta-Wire-Content-Hash</c>); otherwise the whole object or the
    /// one byte range asked for (<see cref="RelayFullObjectDownload"/>). A payload gone from storage
    /// answers 404 <c>blob_missing</c> and asks the uploader to stage it again.
    /// </summary>
    internal static async Task<IResult> DownloadBlobAsync(HttpRequest request, string id)
    {
        var rejected = await AuthorizeSyncRequestAsync(request, options.Token, metadataDbPath);
        if (rejected is not null)
            return rejected;
        var record = await LoadFileRecordByIdAsync(metadataDbPath, id);
        if (record is null || record.IsDeleted
            || (request.HttpContext.Items.ContainsKey(SyncSessionItem) && !IsRecordInFolder(record, GetFolderId(request))))
            return EndpointSecurityResponses.RecordNotFound(id);

        var cancellationToken = request.HttpContext.RequestAborted;
        using var lifecycleLease = await PackageObjectStore.AcquireLifecycleLeaseAsync(record.StoredFileName, cancellationToken);
        var package = await PackageObjectStore.LoadAsync(metadataDbPath, record.Id);
        var blobName = package?.StoredFileName ?? record.StoredFileName;
        var descriptor = string.IsNullOrWhiteSpace(blobName)
            ? null
            : await stagedBlobStorage.GetDescriptorAsync(blobName, cancellationToken);
        if (descriptor is null)
            return await BlobMissingAsync(record);
        if (!string.Equals(await StagedLedger.GetStatusAsync(metadataDbPath, record.Id), "staged", StringComparison.Ordinal))
            Interlocked.Increment(ref drainedBlobDownloadsCounter);

        var deltaBaseHash = request.Query["deltaBaseHash"].FirstOrDefault() ?? request.Headers["X-Delta-Base-Hash"].FirstOrDefault();
        if (package is null && !string.IsNullOrWhiteSpace(deltaBaseHash))
        {
            var delta = await TryDeltaDownloadAsync(request, record, descriptor, deltaBaseHash.Trim(), cancellationToken);
            if (delta is not null)
                return delta;
        }

        // A packaged record is its slice of the package object; the plan counts within the slice.
        var objectDescriptor = package is null
            ? descriptor
            : new BlobObjectDescriptor(package.StoredFileName, package.LengthBytes, descriptor.LastModifiedUtc);
        var plan = RelayFullObjectDownload.Plan(record.Id, objectDescriptor, request.Headers.Range.ToString(), request.Headers.IfRange.ToString());
        var openPlan = package is null || plan.Range.Kind == RelayBlobRangeKind.Unsatisfiable
            ? plan
            : plan with { Range = new RelayBlobRange(RelayBlobRangeKind.Partial, package.OffsetBytes + plan.Range.Offset, plan.Range.Count) };
        var body = await RelayFullObjectDownload.OpenAsync(stagedBlobStorage, blobName, openPlan, cancellationToken);
        if (plan.Range.Kind != RelayBlobRangeKind.Unsatisfiable)
        {
            if (plan.CountsAsDownload)
                Interlocked.Increment(ref downloadsCounter);
            Interlocked.Add(ref downloadBytesTotalCounter, plan.ServedBytes(descriptor.LengthBytes));
        }
        return RelayFullObjectDownload.Result(
            body, plan, record.OriginalFileName, descriptor.LastModifiedUtc, () => BlobMissingAsync(record));
    }

    /// <summary>
    /// The 404 for a record whose payload is gone: counted, and the record is marked for a
    /// restage so its uploader sends the bytes again.
    /// </summary>
    private static async Task<IResult> BlobMissingAsync(FileRecord record)
    {
        Interlocked.Increment(ref stagedBlobMissingDownloadsCounter);
        await StagedLedger.EnsureMissingBlobIsRestageableAsync(metadataDbPath, record.Id, record.StoredFileName, record.Size);
        await StagedLedger.MarkRestageRequestedAsync(metadataDbPath, record.Id, DateTimeOffset.UtcNow);
        RestageNeededCoalescer.Invalidate(record.FolderId);
        return Results.NotFound(new { error = "blob_missing", id = record.Id });
    }

    /// <summary>
    /// The folder's restage listing (GET /api/transfers/restage-needed): at most
    /// <paramref name="limit"/> latest live revisions whose staged payload expired (a download
    /// found it gone and asked for a restage), with the device it came from; a device that holds
    /// one uploads it again.
    /// </summary>
    internal static async Task<List<RestageNeededItem>> LoadRestageNeededItemsAsync(string dbPath, string folderId, int limit, CancellationToken cancellationToken)
    {
        var items = new List<RestageNeededItem>();
        if (!MetadataDbExists(dbPath))
            return items;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync(cancellationToken);
        foreach (var candidate in await VellaTor.Server.RestageCandidates.LoadExpiredLatestPullableForFolderAsync(connection, folderId, limit, cancellationToken))
        {
            items.Add(new RestageNeededItem(
                candidate.Id, candidate.RelativePath, candidate.ContentHash, candidate.Size,
                candidate.OriginDeviceId ?? string.Empty, candidate.OriginDeviceName ?? string.Empty,
                candidate.OriginHasFolderAccess, folderId, candidate.Version));
        }
        return items;
    }

    /// <summary>
    /// The delta answer, or null for the whole object: only plain (not encrypted) content has one,
    /// against a base the relay still stores in the record's folder, and only when it is smaller
    /// than the object. A delta the uploader sent against the same base is served as it is;
    /// otherwise one is built from the base's signature.
    /// </summary>
    private static async Task<IResult?> TryDeltaDownloadAsync(
        HttpRequest request,
        FileRecord record,
        BlobObjectDescriptor descriptor,
        string deltaBaseHash,
        CancellationToken cancellationToken)
    {
        if (!ServerHelpers.IsSha256Hex(deltaBaseHash)
            || !RelayDeltaDownload.CanServe(descriptor)
            || string.Equals(deltaBaseHash, record.ContentHash, StringComparison.OrdinalIgnoreCase)
            || !IsPlainContent(record))
            return null;

        var deltaPath = Path.Combine(options.StorageRoot, "tmp", "delta-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.GetDirectoryName(deltaPath)!);
        var delta = new FileStream(deltaPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920,
            FileOptions.DeleteOnClose | FileOptions.Asynchronous);
        try
        {
            if (string.Equals(record.TransferType, "delta", StringComparison.OrdinalIgnoreCase)
                && string.Equals(record.BaseBlobHash, deltaBaseHash, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(record.DeltaStoredFileName)
                && await stagedBlobStorage.ExistsAsync(record.DeltaStoredFileName, cancellationToken))
            {
                await using var stored = await stagedBlobStorage.OpenReadAsync(record.DeltaStoredFileName, cancellationToken);
                await stored.CopyToAsync(delta, cancellationToken);
            }
            else
            {
                var baseRecord = await FindDeltaBaseAsync(record, deltaBaseHash, cancellationToken);
                if (baseRecord is null)
                {
                    await delta.DisposeAsync();
                    return null;
                }
                var signature = new MemoryStream();
                await using (var baseStream = await stagedBlobStorage.OpenReadAsync(baseRecord.StoredFileName, cancellationToken))
                    new SignatureBuilder(SupportedAlgorithms.Hashing.XxHash3(), SupportedAlgorithms.Checksum.Adler32RollingV3())
                        .Build(baseStream, new SignatureWriter(signature));
                signature.Position = 0;
                await using var target = await stagedBlobStorage.OpenReadAsync(record.StoredFileName, cancellationToken);
                new DeltaBuilder().BuildDelta(target, new SignatureReader(signature, null),
                    new AggregateCopyOperationsDecorator(new BinaryDeltaWriter(delta, 1024 * 1024)), cancellationToken);
            }

            await delta.FlushAsync(cancellationToken);
            if (delta.Length >= descriptor.LengthBytes)
            {
                await delta.DisposeAsync();
                return null;
            }
            delta.Position = 0;
            var wireHash = Convert.ToHexString(await SHA256.HashDataAsync(delta, cancellationToken));
            delta.Position = 0;
            var headers = request.HttpContext.Response.Headers;
            headers["X-Transfer-Type"] = "delta";
            headers["X-Delta-Wire-Size"] = delta.Length.ToString(System.Globalization.CultureInfo.InvariantCulture);
            headers["X-Delta-Wire-Content-Hash"] = wireHash;
            headers.CacheControl = "no-store";
            Interlocked.Increment(ref downloadsCounter);
            Interlocked.Add(ref downloadBytesTotalCounter, delta.Length);
            return Results.Stream(delta, "application/octet-stream");
        }
        catch
        {
            await delta.DisposeAsync();
            throw;
        }
    }

    /// <summary>Whether the stored bytes are the file's own bytes (no encryption between them).</summary>
    private static bool IsPlainContent(FileRecord record) =>
        string.IsNullOrWhiteSpace(record.WireContentHash)
        || string.Equals(record.WireContentHash, record.ContentHash, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A live plain record of the same folder whose content hash is the base and whose payload the
    /// relay still stores outside any package; the same path first, then the newest.
    /// </summary>
    private static async Task<FileRecord?> FindDeltaBaseAsync(FileRecord record, string deltaBaseHash, CancellationToken cancellationToken)
    {
        var candidates = new List<FileRecord>();
        await using (var connection = ServerDb.Create(metadataDbPath))
        {
            await connection.OpenAsync(cancellationToken);
            await using var select = connection.CreateCommand();
            select.CommandText = "SELECT " + FileRecordColumns + " FROM file_records WHERE folder_id = @folder_id AND upper(content_hash) = @content_hash AND id <> @id ORDER BY version DESC LIMIT 20;";
            select.AddParam("@folder_id", record.FolderId);
            select.AddParam("@content_hash", deltaBaseHash.ToUpperInvariant());
            select.AddParam("@id", record.Id);
            await using var reader = await select.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                candidates.Add(ReadFileRecord(reader));
        }

        foreach (var candidate in candidates
                     .OrderByDescending(c => string.Equals(c.RelativePath, record.RelativePath, StringComparison.OrdinalIgnoreCase))
                     .ThenByDescending(c => c.UploadedAtUtc))
        {
            if (!IsPlainContent(candidate)
                || string.IsNullOrWhiteSpace(candidate.StoredFileName)
                || await PackageObjectStore.LoadAsync(metadataDbPath, candidate.Id) is not null
                || !await stagedBlobStorage.ExistsAsync(candidate.StoredFileName, cancellationToken))
                continue;
            return candidate;
        }
        return null;
    }
}
