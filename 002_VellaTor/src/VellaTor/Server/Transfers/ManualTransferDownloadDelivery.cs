namespace VellaTor.Server.Transfers;

using Microsoft.AspNetCore.Http;
using VellaTor.Core.Storage;

/// <summary>
/// Serves a stored manual-transfer payload for a planned full or ranged relay download: the
/// stream opens at the plan's range and the response carries its validator and range headers.
/// </summary>
internal static class ManualTransferDownloadDelivery
{
    internal static async Task<IResult> CreateAsync(
        IBlobStorage storage,
        string blobName,
        string? fileName,
        RelayFullObjectPlan plan,
        DateTimeOffset lastModified,
        CancellationToken cancellationToken)
    {
        var body = await RelayFullObjectDownload.OpenAsync(storage, blobName, plan, cancellationToken);
        return RelayFullObjectDownload.Result(body, plan, fileName!, lastModified);
    }
}
