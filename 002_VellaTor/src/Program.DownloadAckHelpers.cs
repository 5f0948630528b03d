using Microsoft.AspNetCore.Http;
using VellaTor.Core.Data;
using VellaTor.Core.Storage;
using VellaTor.Server;

/// <summary>
/// Helpers of the download-ack, restage and invite-creation routes: the client-contract gate,
/// the origin filter, record lookups and the capacity answers.
/// </summary>
internal partial class Program
{
    /// <summary>
    /// The origin device a maintenance caller narrows acknowledgements to (<c>?originDeviceId=</c>);
    /// null when none is given, which matches every record.
    /// </summary>
    internal static string? GetAckOriginFilter(HttpRequest request)
    {
        var value = request.Query["originDeviceId"].FirstOrDefault()?.Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Whether the record's staged payload came from the filtered origin device (compared without
    /// case); every record matches when there is no filter.
    /// </summary>
    internal static bool MatchesOriginFilter(FileRecord record, string? originFilter)
    {
        if (originFilter is null)
            return true;
        using var connection = ServerDb.Create(metadataDbPath);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT origin_device_id FROM staged_blobs WHERE id = @id LIMIT 1;";
        command.AddParam("@id", record.Id);
        return command.ExecuteScalar() is string origin
            && string.Equals(origin, originFilter, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The file records with these ids, narrowed to the origin filter when one is given; ids with
    /// no record (or of another origin) are simply absent.
    /// </summary>
    internal static async Task<IReadOnlyCollection<FileRecord>> TryGetByIdsAsync(string dbPath, IReadOnlyCollection<string> ids, string? originFilter)
    {
        var records = new List<FileRecord>(ids.Count);
        foreach (var id in ids)
        {
            var record = await LoadFileRecordByIdAsync(dbPath, id);
            if (record is not null && MatchesOriginFilter(record, originFilter))
                records.Add(record);
        }
        return records;
    }

    /// <summary>
    /// The device name a request announces (<c>X-Device-Name</c>), recorded with its
    /// acknowledgement; "unknown" when it names none.
    /// </summary>
    internal static string GetObservedDeviceName(HttpRequest request)
    {
        var name = request.Headers["X-Device-Name"].FirstOrDefault()?.Trim();
        return string.IsNullOrWhiteSpace(name) ? "unknown" : name;
    }

    /// <summary>
    /// 426 for a client below the mandatory release's floors (version from
    /// <c>X-VellaTor-Client-Version</c>, protocol from <c>X-VellaTor-Protocol</c>, platform from
    /// <c>X-VellaTor-Platform</c>); null when the client may go on. Operator calls carrying the
    /// admin token are never gated.
    /// </summary>
    internal static Task<IResult?> RejectIfOutdatedAsync(HttpRequest request, string? adminToken, string dbPath)
    {
        if (IsAuthorized(request, adminToken)
            || !ServerHelpers.IsCompatibilityGateEnabled(options.MinSupportedClientVersion, options.MinProtocol)
            || !releaseCatalog.TryGetLatest(out var latest, out _))
            return Task.FromResult<IResult?>(null);

        var clientVersion = request.Headers["X-VellaTor-Client-Version"].FirstOrDefault()?.Trim() ?? string.Empty;
        var protocol = ServerHelpers.TryParseProtocol(request.Headers["X-VellaTor-Protocol"].FirstOrDefault());
        var platform = request.Headers["X-VellaTor-Platform"].FirstOrDefault()?.Trim();
        var gate = ServerHelpers.EvaluateApprovedReleaseGate(
            clientVersion, protocol, latest, options.MinSupportedClientVersion, options.MinProtocol, platform);
        if (!gate.ClientVersionBelowFloor && !gate.ClientProtocolBelowFloor)
            return Task.FromResult<IResult?>(null);

        return Task.FromResult<IResult?>(Results.Json(
            new
            {
                error = "client_too_old",
                minimumClientVersion = latest.Compatibility.MinimumClientVersion,
                minimumProtocol = latest.Compatibility.ProtocolMinimum,
                protocol = 2,
                downloadUrl = ServerHelpers.ResolveClientBlockDownloadUrl(options.PublicUrl),
                message = "This version of VellaTor is no longer supported. Please update to keep syncing."
            },
            statusCode: StatusCodes.Status426UpgradeRequired));
    }

    /// <summary>
    /// The latest live revisions of every folder whose staged payload is gone from blob storage:
    /// the origin device has to upload them again. Storage failures propagate, so the caller can
    /// answer "storage unavailable" instead of a wrong list.
    /// </summary>
    internal static async Task<List<RestageNeededItem>> ListMaintenanceRestageNeededAsync(string dbPath, IBlobStorage blobStorage)
    {
        var items = new List<RestageNeededItem>();
        if (!MetadataDbExists(dbPath))
            return items;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();

        var folderIds = new List<string>();
        await using (var folders = connection.CreateCommand())
        {
            folders.CommandText = "SELECT id FROM folders ORDER BY id;";
            await using var reader = await folders.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                folderIds.Add(reader.GetString(0));
        }

        foreach (var folderId in folderIds)
        {
            foreach (var candidate in await RestageCandidates.LoadLatestPullableForFolderAsync(connection, folderId))
            {
                if (await blobStorage.ExistsAsync(candidate.StoredFileName))
                    continue;
                items.Add(new RestageNeededItem(
                    candidate.Id,
                    candidate.RelativePath,
                    candidate.ContentHash,
                    candidate.Size,
                    candidate.OriginDeviceId ?? string.Empty,
                    candidate.OriginDeviceName ?? string.Empty,
                    candidate.OriginHasFolderAccess,
                    folderId,
                    candidate.Version));
            }
        }
        return items;
    }

    /// <summary>The folders the user owns, oldest first.</summary>
    internal static async Task<IReadOnlyList<FolderRecord>> ListFoldersForUserAsync(string dbPath, string userId)
    {
        var folders = new List<FolderRecord>();
        if (string.IsNullOrWhiteSpace(userId) || !MetadataDbExists(dbPath))
            return folders;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT id, user_id, display_name, created_at_utc, default_scope, e2e_enabled, source_device_id, source_device_recorded
FROM folders
WHERE user_id = @user_id
ORDER BY created_at_utc, id;
""";
        command.AddParam("@user_id", userId);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            folders.Add(new FolderRecord(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                DateTimeOffset.Parse(reader.GetString(3)),
                reader.IsDBNull(4) ? "all_devices" : reader.GetString(4),
                !reader.IsDBNull(5) && reader.GetI64(5) != 0,
                reader.IsDBNull(6) ? null : reader.GetString(6),
                !reader.IsDBNull(7) && reader.GetI64(7) != 0));
        }
        return folders;
    }

    /// <summary>A refused invite: the status, with the reason code clients act on and the detail.</summary>
    internal static IResult GrantInviteProblem(int statusCode, string reasonCode, string detail) =>
        ProblemResult(statusCode, reasonCode, detail);

    /// <summary>
    /// 507 backpressure: the relay-wide staged cap has no room for <paramref name="requestedBytes"/>
    /// more; the client retries later.
    /// </summary>
    internal static IResult GlobalCapacityExceededResult(long requestedBytes) => Results.Json(
        new
        {
            status = "backpressure",
            reason = "global_staged_cap_exceeded",
            requestedBytes,
            maxTotalStagedBytes = options.MaxTotalStagedBytes,
        },
        statusCode: StatusCodes.Status507InsufficientStorage);

    /// <summary>
    /// 507 backpressure: the relay's storage itself is too full, with the staged totals before and
    /// after the attempt to free space.
    /// </summary>
    internal static IResult BlobStorageCapacityExceededResult(
        long totalBytesBefore,
        long totalBytesAfter,
        int stagedFilesBefore,
        int stagedFilesAfter,
        string message) => Results.Json(
        new
        {
            status = "backpressure",
            reason = "relay_storage_pressure",
            totalBytesBefore,
            totalBytesAfter,
            stagedFilesBefore,
            stagedFilesAfter,
            message,
        },
        statusCode: StatusCodes.Status507InsufficientStorage);
}
