using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Threading.Channels;
using VellaTor.Agent;

internal partial class Program {
    internal static Task<DownloadTargetSnapshot> CaptureDownloadTargetAsync(string targetPath, string? folderRoot, CancellationToken cancellationToken) {
        // Without a folder root, the target's own directory is used as the root.
        var root = string.IsNullOrWhiteSpace(folderRoot) ? Path.GetDirectoryName(Path.GetFullPath(targetPath))! : Path.GetFullPath(folderRoot);
        if (string.IsNullOrWhiteSpace(root)) throw new UnsafeInboundMutationPathException(targetPath);
        // The relative path always uses forward slashes, whatever the platform's separator.
        var relative = Path.GetRelativePath(root, Path.GetFullPath(targetPath)).Replace('\\', '/');
        return RootedInboundMutation.CaptureAsync(root, relative, cancellationToken);
    }

    internal static void ForgetDownloadProgress(string? progressRelativePath, string? expectedContentHash) {
        if (!string.IsNullOrEmpty(progressRelativePath)) {
            VellaTor.Core.Sync.UploadProgressReporter.Forget("download\n" + VellaTor.Core.Sync.UploadProgressReporter.KeyFor(progressRelativePath, expectedContentHash));
        }
    }

    internal static VellaTor.Core.Sync.UploadProgressReporter? CreateDownloadProgressReporter(string? progressRelativePath, string? expectedContentHash, long logicalSize, long? wireSize, out string? key) {
        key = null;
        // No reporter is created without a path or with a size that is not positive; key stays
        // null in that case.
        if (string.IsNullOrEmpty(progressRelativePath) || wireSize is not > 0 || logicalSize <= 0) return null;
        key = "download\n" + VellaTor.Core.Sync.UploadProgressReporter.KeyFor(progressRelativePath, expectedContentHash);
        return new VellaTor.Core.Sync.UploadProgressReporter(key, progressRelativePath, logicalSize, wireSize.Value, Console.WriteLine);
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in either case, the length of a SHA-256 hex string.
    /// </summary>
    internal static bool IsSha256Hex(string value) => value is not null && value.Length == 64 && value.All(Uri.IsHexDigit);

    internal static async Task DownloadRangeChunkAsync(
        HttpClient httpClient,
        string downloadUrl,
        long rangeStart,
        long rangeEnd,
        long expectedTotalWireSize,
        long maximumTotalWireSize,
        string downloadsRoot,
        string partPath,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        Action<long>? onBytes = null,
        string? objectTag = null)
    {
        // Range ends are inclusive, so 0-1023 is a 1024-byte chunk.
        var expectedChunkSize = rangeEnd - rangeStart + 1;
        var partRelativePath = Path.GetRelativePath(downloadsRoot, partPath);
        FileStream? targetStream = null;
        try {
            targetStream = RootedInboundMutation.OpenPartialFile(downloadsRoot, partRelativePath);
            var existingBytes = targetStream.Length;
            // A partial file longer than the requested range cannot belong to this chunk, so it is
            // deleted and reopened empty rather than trimmed.
            if (existingBytes > expectedChunkSize) {
                await targetStream.DisposeAsync();
                targetStream = null;
                RootedInboundMutation.DeleteStagedFile(downloadsRoot, partRelativePath);
                targetStream = RootedInboundMutation.OpenPartialFile(downloadsRoot, partRelativePath);
                existingBytes = 0L;
            }

            if (existingBytes > 0L)
                onBytes?.Invoke(existingBytes); // already-committed on-disk bytes

            // A complete partial file is kept as is and no request is sent; its bytes were already
            // reported to onBytes just above.
            if (existingBytes == expectedChunkSize) {
                return;
            }
            // Resume point: with rangeStart=1000, rangeEnd=1999 and 400 bytes on disk, the request
            // asks for 1400-1999.
            var currentStart = rangeStart + existingBytes;

            // The range start is read from currentStart on each attempt, so every retry by SendWithRetryAsync
            // sends the same resume position.
            async Task<HttpResponseMessage> sendRangeAsync(CancellationToken currentToken)
            {
                var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
                request.Headers.Range = new RangeHeaderValue(currentStart, rangeEnd);
                DownloadResumeValidator.ApplyChunk(request, objectTag);
                return await httpClient.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    currentToken
                );
            }

            using var response = await SendWithRetryAsync(
                sendRangeAsync,
                retryCount,
                retryBaseDelay,
                cancellationToken
            );

            if (!response.IsSuccessStatusCode) {
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                // A 404 is raised as StagedBlobMissingException only when the body is classified
                // as a missing staged blob; any other failure becomes an HttpRequestException
                // carrying the status.
                if (response.StatusCode == HttpStatusCode.NotFound &&
                    StagedBlobMissingResponseClassifier.IsMissing(body)) {
                    throw new StagedBlobMissingException(body);
                }

                throw new HttpRequestException(
                    $"Chunk download failed: HTTP {(int)response.StatusCode}: {body}",
                    null,
                    response.StatusCode
                );
            }

            // Bytes still owed for this chunk; the copy is capped at this count in both bounds so
            // a longer body cannot grow the part past the range.
            var bytesToCopy = expectedChunkSize - existingBytes;
            // The Content-Range total and bounded body length are admitted before the copy.
            DownloadTransportContract.ValidateChunkResponse(
                response.StatusCode, response.Content.Headers.ContentRange,
                response.Content.Headers.ContentLength, currentStart, rangeEnd,
                expectedTotalWireSize, maximumTotalWireSize);
            // Without existing bytes the file is truncated to zero, so a fresh download never
            // appends after stale content.
            var appendMode = existingBytes > 0L;
            if (!appendMode)
                targetStream.SetLength(0L);
            targetStream.Position = appendMode
                ? existingBytes
                : 0L;
            Stream dest = targetStream;
            if (onBytes != null)
                dest = new VellaTor.Core.Sync.ProgressWriteStream(targetStream, onBytes);

            await DownloadTransportContract.CopyBoundedResponseBodyAsync(partPath, response.Content, dest, bytesToCopy, bytesToCopy, cancellationToken);
            await targetStream.FlushAsync(cancellationToken);

            // The length is checked after flushing, so a short body fails here with IOException
            // and the partial bytes stay on disk for the next resume.
            var finalSize = targetStream.Length;
            if (finalSize != expectedChunkSize) {
                throw new IOException(
                    $"Chunk size mismatch: expected={expectedChunkSize} actual={finalSize}"
                );
            }
        }
        finally {
            if (targetStream != null)
                await targetStream.DisposeAsync();
        }
    }

    internal static void DeletePartFiles(string downloadsRoot, string[] partPaths) {
        foreach (var p in partPaths) {
            try {
                RootedInboundMutation.DeleteStagedFile(downloadsRoot, Path.GetRelativePath(downloadsRoot, p));
            }
            catch { }
        }
    }

    internal static string GetPartFilePath(string downloadsRoot, string id, string targetPath)
    {
        // Bind the staged body to one resolved local destination.
        var fullName = Path.GetFullPath(targetPath);
        // The full path is uppercased before hashing, so paths that differ only in case share one
        // part file.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fullName.ToUpperInvariant())));
        return Path.Combine(downloadsRoot, $"{id}-{hash}.part");
    }

    internal static async Task<bool> SendAckBatchAsync(
        HttpClient httpClient,
        string serverUrl,
        LocalStateStore stateStore,
        IReadOnlyList<DownloadAckOutboxRecord> acks,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken)
    {
        // An empty batch sends no request and counts as handled.
        if (acks.Count == 0) return true;
        var payload = JsonSerializer.Serialize(new {
            items = acks.Select(ack => new { id = ack.ItemId, version = ack.Version }).ToArray()
        });
        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        using var response = await SendWithRetryAsync(
            ct => httpClient.PostAsync(serverUrl + "/ack-batch", content, ct),
            retryCount, retryBaseDelay, cancellationToken);
        // A false return tells the caller that the batch endpoint is unavailable; every other
        // outcome returns true.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
            return false;
        if (!response.IsSuccessStatusCode) {
            Console.WriteLine($"[sync] Ack batch deferred status={(int)response.StatusCode}; will retry next cycle.");
            return true; // transient: retain the outbox
        }
        DownloadAckBatchResponse? result;
        try {
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            result = await JsonSerializer.DeserializeAsync<DownloadAckBatchResponse>(
                stream,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                cancellationToken);
        } catch (JsonException) {
            // An unreadable reply leaves every ack in the outbox for the next cycle.
            return true;
        }
        // Only definitive per-item terminal server results leave the outbox.
        var terminal = (result?.Items ?? [])
            .Where(item => string.Equals(item.Status, "acked", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(item.Status, "already_acked", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(item.Status, "not_found", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(item.Status, "expired", StringComparison.OrdinalIgnoreCase))
            .Join(acks, item => item.Id, ack => ack.ItemId, (_, ack) => ack)
            .ToList();
        stateStore.MarkDownloadAckTerminalBatch(terminal);
        return true;
    }

    internal static async Task<bool> SendAckAsync(
        HttpClient httpClient,
        string serverUrl,
        string id,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken) {
        using var response = await SendWithRetryAsync(
            ct => httpClient.PostAsync(serverUrl + "/ack/" + id, null, ct),
            retryCount,
            retryBaseDelay,
            cancellationToken
        );

        if (response.IsSuccessStatusCode)
            return true;

        // A 404 or 409 counts as done, so the ack is not retried.
        if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.Conflict)
            return true;

        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        Console.WriteLine($"[sync] Ack failed id={id} status={(int)response.StatusCode} body={body}");
        return false;
    }

    internal static async Task<bool> AcknowledgeChangeCursorAsync(
        string serverUrl,
        HttpClient httpClient,
        string deviceId,
        long cursor,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken) {
        return await VellaTor.Agent.ChangeCursorAcknowledger.TryAcknowledgeAsync(ct =>
            SendWithRetryAsync(
                attemptToken => VellaTor.Agent.ChangeCursorAcknowledger.SendAsync(httpClient, serverUrl, deviceId, cursor, attemptToken),
                retryCount, retryBaseDelay, ct),
            Console.WriteLine,
            cancellationToken);
    }

}
