using System.Data.Common;
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Data;
using VellaTor.Core.Storage;
using VellaTor.Server;
using VellaTor.Server.Concurrency;
using VellaTor.Server.Storage;

/// <summary>
/// The figures behind /stats, /metrics, /metrics/json and /health/ready: operator-token checks,
/// staged-blob, upload and manifest tallies read from the metadata database, and the JSON shapes
/// of the write-lock and lifecycle snapshots.
/// </summary>
internal partial class Program
{
    /// <summary>The release catalog read from the storage root; the start sets it.</summary>
    internal static ReleaseCatalog releaseCatalog = null!;

    /// <summary>True when the request carries the operator's admin token.</summary>
    internal static bool IsAdminAuthorized(HttpRequest request, string? adminToken) =>
        IsAuthorized(request, adminToken);

    /// <summary>
    /// True when the request carries the admin token or the read-only monitor token, so a scraper
    /// can be given the monitor token alone. A blank monitor token authorizes nothing.
    /// </summary>
    internal static bool IsMonitorAuthorized(HttpRequest request, string? adminToken, string? monitorToken) =>
        IsAuthorized(request, adminToken) || IsAuthorized(request, monitorToken);

    /// <summary>The same check as <see cref="IsMonitorAuthorized"/>, under the name older routes use.</summary>
    internal static bool HasMonitorAuth(HttpRequest request, string? adminToken, string? monitorToken) =>
        IsMonitorAuthorized(request, adminToken, monitorToken);

    /// <summary>
    /// 503 with the <c>blob_storage_unavailable</c> reason code and a short Retry-After: the blob
    /// backend could not be reached, the request may be repeated.
    /// </summary>
    internal static IResult BlobStorageUnavailableProblem(HttpRequest request, string detail)
    {
        request.HttpContext.Response.Headers.RetryAfter = "5";
        return Results.Problem(
            detail: detail,
            statusCode: StatusCodes.Status503ServiceUnavailable,
            title: "Blob storage is unavailable",
            extensions: new Dictionary<string, object?> { ["reasonCode"] = "blob_storage_unavailable" });
    }

    /// <summary>The same answer as <see cref="BlobStorageUnavailableProblem"/>, under the name older handlers use.</summary>
    internal static IResult StorageUnavailable(HttpRequest request, string detail) =>
        BlobStorageUnavailableProblem(request, detail);

    /// <summary>
    /// The bytes the staged blobs waiting for delivery actually occupy in blob storage, read from
    /// each object's descriptor; an object that is gone counts nothing. Storage failures propagate
    /// so the caller can answer "storage unavailable" rather than report a wrong figure.
    /// </summary>
    internal static async Task<long> GetStagedFileBytesAsync(string dbPath, IBlobStorage blobStorage)
    {
        if (!MetadataDbExists(dbPath))
            return 0L;
        var blobNames = new List<string>();
        await using (var connection = ServerDb.Create(dbPath))
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT DISTINCT stored_file_name FROM staged_blobs WHERE status = 'staged';";
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                blobNames.Add(reader.GetString(0));
        }

        long total = 0;
        foreach (var blobName in blobNames)
        {
            var descriptor = await blobStorage.GetDescriptorAsync(blobName);
            if (descriptor is { LengthKnown: true })
                total = AddSaturating(total, descriptor.LengthBytes);
        }
        return total;
    }

    /// <summary>
    /// File records in the manifest: every row, the live ones and the deleted ones.
    /// </summary>
    internal static async Task<(long ManifestCount, long ActiveRecords, long DeletedRecords)> GetManifestCountsAsync(string dbPath)
    {
        if (!MetadataDbExists(dbPath))
            return (0L, 0L, 0L);
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT COUNT(*),
       COALESCE(SUM(CASE WHEN is_deleted = 0 THEN 1 ELSE 0 END), 0),
       COALESCE(SUM(CASE WHEN is_deleted <> 0 THEN 1 ELSE 0 END), 0)
FROM file_records;
""";
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
            return (0L, 0L, 0L);
        return (reader.GetI64(0), reader.GetI64(1), reader.GetI64(2));
    }

    /// <summary>Upload operations by state (staged, acked, expired, failed): <see cref="LoadUploadOperationStats"/>.</summary>
    internal static UploadOperationStats GetUploadOperationStats(string dbPath) => LoadUploadOperationStats(dbPath);

    /// <summary>
    /// Upload sessions by state (open, completed, aborted) with their chunks and chunk bytes:
    /// <see cref="LoadUploadSessionStats"/>.
    /// </summary>
    internal static UploadSessionStats GetUploadSessionStats(string dbPath) => LoadUploadSessionStats(dbPath);

    /// <summary>The lifecycle ledger's aggregate snapshot as of now.</summary>
    internal static Task<LifecycleAggregateSnapshot> LoadLifecycleAggregateSnapshotAsync(string dbPath) =>
        lifecycleLedger.GetAggregatesAsync(dbPath, DateTimeOffset.UtcNow);

    /// <summary>The same snapshot as <see cref="LoadLifecycleAggregateSnapshotAsync"/>, under the name older routes use.</summary>
    internal static Task<LifecycleAggregateSnapshot> ReadLifecycleAggregateAsync(string dbPath) =>
        LoadLifecycleAggregateSnapshotAsync(dbPath);

    /// <summary>
    /// The product totals of a lifecycle snapshot; every figure is null while the ledger is
    /// unavailable, so a missing ledger never reads as zero users.
    /// </summary>
    internal static object ToProductLifecycleProjection(LifecycleAggregateSnapshot lifecycle) => new
    {
        accountIdentitiesTotal = lifecycle.Available ? lifecycle.AccountIdentitiesTotal : null,
        anonymousInstallIdentitiesTotal = lifecycle.Available ? lifecycle.AnonymousInstallIdentitiesTotal : null,
        verifiedAccountsTotal = lifecycle.Available ? lifecycle.VerifiedAccountsTotal : null,
        newInstallations24h = lifecycle.Available ? lifecycle.NewInstallations24h : null,
        activatedAccountsTotal = lifecycle.Available ? lifecycle.ActivatedAccountsTotal : null,
        activatedAccounts24h = lifecycle.Available ? lifecycle.ActivatedAccounts24h : null,
        activeActivatedAccounts24h = lifecycle.Available ? lifecycle.ActiveActivatedAccounts24h : null,
        devicesSeen24h = lifecycle.Available ? lifecycle.DevicesSeen24h : null,
        lifecycleEventsTotal = lifecycle.Available ? lifecycle.LifecycleEventsTotal : null,
        lastLifecycleEventUtc = lifecycle.Available ? lifecycle.LastLifecycleEventUtc : null,
    };

    /// <summary>The lifecycle snapshot as /metrics/json reports it: availability, coverage and the totals.</summary>
    internal static object ProjectLifecycleMetrics(LifecycleAggregateSnapshot lifecycle) => new
    {
        available = lifecycle.Available,
        unavailableReason = lifecycle.UnavailableReason,
        generatedAtUtc = lifecycle.GeneratedAtUtc,
        coverageStartUtc = lifecycle.CoverageStartUtc,
        coverageStatus = lifecycle.CoverageStatus,
        coverageIncomplete = lifecycle.ActivationCoverageIncomplete,
        freshness = lifecycle.Freshness,
        totals = ToProductLifecycleProjection(lifecycle),
    };

    /// <summary>The write-lock snapshot as /metrics/json reports it, with the noisiest tenants.</summary>
    internal static object ProjectWriteLockMetrics(WriteLockMetricsSnapshot snapshot) => new
    {
        mode = snapshot.Mode,
        folderLockCount = snapshot.FolderLockCount,
        acquisitions = snapshot.Acquisitions,
        waitMicrosTotal = snapshot.WaitMicrosTotal,
        busyTimeouts = snapshot.BusyTimeouts,
        globalBusyTimeouts = snapshot.GlobalBusyTimeouts,
        throttleDelays = snapshot.ThrottleDelays,
        throttleDelayMicros = snapshot.ThrottleDelayMicros,
        topNoisyTenants = snapshot.TopNoisyTenants.Select(tenant => new
        {
            key = tenant.Key,
            acquisitions = tenant.Acquisitions,
            waitMicrosTotal = tenant.WaitMicrosTotal,
            waitMicrosMax = tenant.WaitMicrosMax,
            busyTimeouts = tenant.BusyTimeouts,
            throttleDelays = tenant.ThrottleDelays,
            inFlight = tenant.InFlight,
        }).ToArray(),
    };
}
