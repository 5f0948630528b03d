/*
 * Serves three GET routes: a blob download handed to DownloadBlobAsync, a paged change feed, and a
 * per-folder listing of transfers that need restaging. The change feed first authorizes the sync
 * request. It then takes its cursor from the query or from the device's stored cursor, reads one
 * coalesced page for the request's folder, and adds counters and query time to TbMetrics. The
 * restage listing serves the operator's all-folder listing when no folder is named, and otherwise
 * a capped listing for a sync caller's folder, loaded through RestageNeededCoalescer.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Data;

internal partial class Program
{
/// <summary>
/// Maps the agent's download and change-feed routes that the kept start lacked: GET /blobs/{id}
/// (<see cref="DownloadBlobAsync"/>), and GET /api/changes and the folder's restage listing
/// GET /api/transfers/restage-needed, moved from the older start Program.ContactsApiStartup.cs, which stays out of
/// the build.
/// </summary>
internal static void MapDownloadRoutes(WebApplication app)
{
app.MapGet("/blobs/{id}", (HttpRequest request, string id) => DownloadBlobAsync(request, id));

app.MapGet("/api/changes", async (
    HttpRequest request
) =>
{
    // Authorization runs before any query parsing, so an unauthorized caller gets the rejection
    // even when its cursor is malformed.
    IResult? rejected = await AuthorizeSyncRequestAsync(request, options.Token, metadataDbPath);
    if (rejected != null)
    {
        return rejected;
    }

    string? deviceId = request.Headers["X-Device-Id"].FirstOrDefault()?.Trim();
    string sinceRaw = request.Query["since"].ToString();
    string limitRaw = request.Query["limit"].ToString();
    // An empty since starts from 0. Text that is not a whole number, or any negative value, is
    // answered 400: since=-3 gives 400, and an empty since gives 0.
    if (!long.TryParse(string.IsNullOrWhiteSpace(sinceRaw) ? "0" : sinceRaw, out long since) || since < 0L)
    {
        return Results.BadRequest("Invalid since cursor");
    }

    // The page size defaults to 40, and a parsable limit is clamped into 1..40: limit=500 gives 40
    // and limit=0 gives 1. An unparsable limit keeps 40.
    int limit = 40;
    if (int.TryParse(limitRaw, out int rawLimit))
    {
        limit = Math.Clamp(rawLimit, 1, 40);
    }

    string folderId = GetFolderId(request);
    long resetEpoch = await LoadFolderResetEpochAsync(metadataDbPath, folderId);

    long? deviceCursor = string.IsNullOrWhiteSpace(deviceId)
        ? null
        : await LoadDeviceCursorAsync(metadataDbPath, deviceId);
    // Only a device that sent no since resumes from its stored cursor, or from 0 if it has none;
    // an explicit since, even "0", wins over the stored cursor.
    if (!string.IsNullOrWhiteSpace(deviceId) && string.IsNullOrWhiteSpace(sinceRaw))
    {
        since = deviceCursor ?? 0L;
    }

    // Cancellation propagates: disconnects mid-scan abort the connection/reader.
    CancellationToken requestAbortedToken = request.HttpContext.RequestAborted;
    long queryStarted = Stopwatch.GetTimestamp();
    ChangeFeedQuery.Page feedPage;
    try
    {
        // Without the change table the route answers an empty, uncoalesced page whose cursor stays
        // at since, instead of failing the query.
        if (!ChangeEventsTableExists(metadataDbPath))
        {
            feedPage = new ChangeFeedQuery.Page(new List<ChangeEventRecord>(), since, 0, false);
        }
        else
        {
            await using var feedConnection = ServerDb.Create(metadataDbPath);
            await feedConnection.OpenAsync(requestAbortedToken);
            feedPage = await ChangeFeedQuery.LoadCoalescedPageAsync(
                feedConnection, since, limit, folderId, requestAbortedToken);
        }
    }
    catch (OperationCanceledException) when (requestAbortedToken.IsCancellationRequested)
    {
        // An aborted scan is still counted as a request and also as an abort, and the cancellation
        // is rethrown so no partial page is sent.
        Interlocked.Increment(ref TbMetrics.ChangeFeedRequests);
        Interlocked.Increment(ref TbMetrics.ChangeFeedAborted);
        throw;
    }
    // Elapsed time is kept in whole microseconds: 2.5 ms becomes 2500.
    long queryMicros = (long)(Stopwatch.GetElapsedTime(queryStarted).TotalMilliseconds * 1000.0);
    Interlocked.Increment(ref TbMetrics.ChangeFeedRequests);
    Interlocked.Add(ref TbMetrics.ChangeFeedRowsExamined, feedPage.RowsExamined);
    Interlocked.Add(ref TbMetrics.ChangeFeedEventsReturned, feedPage.Events.Count);
    Interlocked.Add(ref TbMetrics.ChangeFeedQueryMicros, queryMicros);
    List<ChangeEventRecord> events = feedPage.Events;

    return Results.Ok(new
    {
        deviceId = deviceId,
        since = since,
        nextCursor = feedPage.NextCursor,
        count = events.Count,
        hasMore = false,
        coalesced = feedPage.Coalesced,
        resetEpoch = resetEpoch,
        events = events
    });
});

app.MapGet("/api/transfers/restage-needed", async (
    HttpRequest request,
    string? folderId,
    CancellationToken requestAborted
) =>
{
    // The operator's call that names no folder gets the listing over every folder (Program.ListingAndAcks).
    if (GetFolderId(request).Length == 0 && IsAuthorized(request, options.Token))
    {
        // Operator authorization through IsAuthorized is tried only when no folder is named; a
        // folder-scoped call always goes through the sync authorization below.
        return await RestageNeeded(request, options, metadataDbPath, stagedBlobStorage, app);
    }

    IResult? rejected = await AuthorizeSyncRequestAsync(request, options.Token, metadataDbPath);
    if (rejected != null)
    {
        return rejected;
    }

    string scopedFolderId = GetFolderId(request);
    // A sync caller must name a folder; only the operator path above may list without one.
    if (string.IsNullOrWhiteSpace(scopedFolderId))
    {
        return Results.BadRequest("folder scope is required");
    }

    // The default is 500 rows, and a parsable limit is clamped into 1..2000, so limit=5000 gives
    // 2000.
    int limit = 500;
    if (int.TryParse(request.Query["limit"].ToString(), out int rawLimit))
    {
        limit = Math.Clamp(rawLimit, 1, 2000);
    }

    // RestageNeededCoalescer receives the folder, the limit, the request's token and a delegate
    // that loads rows for exactly that folder and limit with the token it is handed.
    List<RestageNeededItem> rows = await RestageNeededCoalescer.GetAsync(
        scopedFolderId,
        limit,
        ct => LoadRestageNeededItemsAsync(metadataDbPath, scopedFolderId, limit, ct),
        requestAborted);

    // Each row is reprojected into camel-case fields, and generatedAtUtc is the time this response
    // was built.
    return Results.Ok(new
    {
        status = "ok",
        generatedAtUtc = DateTimeOffset.UtcNow,
        folderId = scopedFolderId,
        count = rows.Count,
        items = rows.Select(x => new
        {
            id = x.Id,
            relativePath = x.RelativePath,
            contentHash = x.ContentHash,
            size = x.Size,
            version = x.Version,
            originDeviceId = x.OriginDeviceId,
            originDeviceName = x.OriginDeviceName,
            originHasFolderAccess = x.OriginHasFolderAccess
        })
    });
});
}
}
