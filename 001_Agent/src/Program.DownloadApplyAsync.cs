/*
 * Fetches one remote file from the sync server and applies it to a local path. A diagnostic is
 * recorded, then a retried GET returns as soon as the headers arrive, and the result branches on
 * status. A 404 records a not-found event and returns quietly. A 200 waits for a download-lane
 * slot, waits for the local target to settle, and hands the still-open response to
 * ApplyDownloadedFileReceivedAsync. Any other status throws. After a successful apply, the
 * transfer time and the restored size go to telemetry.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using VellaTor.Agent;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;

internal partial class Program
{
    private static async Task ReceiveDownloadTransferAsync(HttpClient httpClient, string downloadsRoot, int retryCount, TimeSpan retryBaseDelay, DownloadTargetSnapshot expectedTarget, string targetPath, string? encFolderRoot, CancellationToken cancellationToken, string? id = null, string? expectedContentHash = null, string? encFolderId = null, InboundMoveSuppressionRegistry? inboundMoveSuppression = null, long? expectedLogicalSizeBytes = null, string? expectedWireContentHash = null, long? expectedWireSizeBytes = null, string? serverUrl = null, long expectedLogicalSize = 0, int streamCount = 1, string? progressRelativePath = null)
    {
        // Started before the request, so the time reported to telemetry covers retries, throttling
        // and the apply step, not only the body read.
        var downloadStopwatch = Stopwatch.StartNew();
        string requestPath = BuildRequestPath(expectedTarget.RemotePath);
        SyncPreconditionDiagnostics.RecordTransfer(
            "send",
            targetPath,
            expectedTarget.RemotePath,
            expectedTarget.ContentHash,
            expectedTarget.SizeBytes,
            expectedLogicalSizeBytes,
            expectedWireContentHash,
            expectedWireSizeBytes ?? expectedTarget.SizeBytes,
            expectedTarget.ModifiedAtUtc.ToString("O"));
        // Explicit expected values win over the snapshot. With no expectedLogicalSizeBytes, both
        // logical size slots fall back to expectedTarget.SizeBytes, and the wire hash falls back
        // to the snapshot's ContentHash.
        DownloadCandidate candidate = new(
            expectedTarget.RemotePath,
            targetPath,
            expectedContentHash,
            Path.GetExtension(targetPath),
            expectedLogicalSizeBytes ?? expectedTarget.SizeBytes,
            expectedTarget.TreeId,
            expectedTarget.Name,
            expectedTarget.ModifiedAtUtc,
            expectedWireContentHash ?? expectedTarget.ContentHash,
            expectedLogicalSizeBytes ?? expectedTarget.SizeBytes,
            expectedWireSizeBytes ?? expectedTarget.SizeBytes,
            expectedTarget.EncryptionFramingVersion,
            expectedTarget.IsDelta,
            expectedTarget.BaseContentHash);

        using HttpResponseMessage response = await RetryTransferAsync(
            ct => httpClient.GetAsync(
                requestPath,
                HttpCompletionOption.ResponseHeadersRead,
                ct),
            retryCount,
            retryBaseDelay,
            cancellationToken);

        // A missing remote file is not an error here. It is logged as a receive probe with HTTP
        // 404, and the method returns without touching the local file, so the caller sees normal
        // completion.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            SyncPreconditionDiagnostics.Record(
                eventName: "receive_not_found",
                operation: "receive",
                queueState: "download_transfer",
                path: targetPath,
                remotePath: expectedTarget.RemotePath,
                expectedHash: expectedTarget.ContentHash,
                actualHash: null,
                modifiedAtUtc: expectedTarget.ModifiedAtUtc,
                stateSource: SyncPreconditionDiagnostics.StateSources.ReceiveProbe,
                httpStatus: 404,
                ("content_hash", expectedTarget.ContentHash),
                ("conflict_direction", "receive"),
                ("expected_logical_size_bytes", expectedTarget.SizeBytes.ToString()),
                ("expected_wire_content_hash", expectedWireContentHash),
                ("expected_wire_size_bytes", (expectedWireSizeBytes ?? expectedTarget.SizeBytes).ToString()),
                ("expected_framing_version", expectedTarget.EncryptionFramingVersion.ToString()));
            SyncPreconditionDiagnostics.RecordTransfer("priority", targetPath, expectedTarget.RemotePath, expectedTarget.ContentHash, expectedTarget.SizeBytes, expectedLogicalSizeBytes, expectedWireContentHash, expectedWireSizeBytes ?? expectedTarget.SizeBytes, expectedTarget.ModifiedAtUtc.ToString("O"));
            return;
        }

        if (response.StatusCode == HttpStatusCode.OK)
        {
            // Throttling comes after the headers arrive but before the body is read, so the held
            // response waits for a download-lane slot at priority 0 and is not exempt.
            await ThrottleAsync(
                serverUrl,
                FileTransferQueueManager.LaneDownload,
                priority: 0,
                exempt: false,
                lane: "download",
                remotePath: candidate.RemotePath,
                cancellationToken: cancellationToken);

            await waitForFileStability(targetPath, cancellationToken);

            // Full file download
            string reconciledOutputPath = resolveDownloadTargetPath(downloadsRoot, expectedTarget.RemotePath);
            // The caller-supplied hash takes precedence; the snapshot's ContentHash is used only
            // when none was passed.
            string finalExpectedContentHash = expectedContentHash ?? expectedTarget.ContentHash;

            // The response was requested with ResponseHeadersRead, so its body is still unread and
            // is consumed inside this call; the response is disposed only when this method exits.
            // Content-Length and Content-Range values are forwarded along with the expected wire
            // size, which falls back to the snapshot size.
            await ApplyDownloadedFileReceivedAsync(
                expectedTarget,
                targetPath,
                reconciledOutputPath,
                encFolderId,
                encFolderRoot,
                finalExpectedContentHash,
                downloadsRoot,
                httpClient,
                expectedTarget.RemotePath,
                retryCount,
                retryBaseDelay,
                inboundMoveSuppression,
                serverUrl,
                cancellationToken,
                id,
                response.Content.Headers.ContentLength,
                response.Content.Headers.ContentRange?.Unit,
                response.Content.Headers.ContentRange?.Length,
                expectedWireSizeBytes ?? expectedTarget.SizeBytes);

            // The size is read back from the target path after the apply, so the metric reflects
            // what ended up on disk rather than the bytes on the wire.
            long downloadedSize = GetRestoredSizeBytes(targetPath);
            Telemetry.AddTransferMetrics(downloadedSize, downloadStopwatch.Elapsed, "download");
            return;
        }

        // Any status other than 200 and 404, for example 206 or 500, ends here as an exception
        // carrying the numeric code.
        throw new InvalidOperationException($"Receive failed with status {(int)response.StatusCode}.");
    }
}
