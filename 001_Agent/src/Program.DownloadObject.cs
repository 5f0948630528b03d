/*
 * Fetches one relay object into a staged part file and hands that file to the finalizer that
 * installs it. The entry method tries a delta first, then picks either a ranged parallel fetch or
 * a single resuming stream, checks the staged bytes against the wire hash, and finalizes. Both
 * fetch paths leave their result at the one path from GetPartFilePath, so the hash check and the
 * finalizer always read the same file. The ranged path hands over to the stream path only through
 * ParallelDownloadFallbackException; every other failure goes to the caller.
 */
using System.Net;
using System.Net.Http.Headers;

internal partial class Program
{
    /// <summary>
    /// Downloads relay object <paramref name="id" /> (GET /blobs/{id}) into its part file under
    /// <paramref name="downloadsRoot" /> and installs it at <paramref name="targetPath" />.
    /// A delta against the local base is tried first when one is named; a large object is fetched
    /// as <paramref name="parallelStreams" /> byte ranges when the relay answers a range probe;
    /// otherwise one stream resumes the part file (a record id names immutable bytes). The body is
    /// checked against the wire size and hash it must have, then handed to
    /// <see cref="DownloadCandidateFinalizer.FinalizeAsync" />. Returns the SHA-256 of the bytes
    /// installed (an encrypted folder's sealed body lands opened).
    /// </summary>
    internal static async Task<string?> DownloadAndInstallObjectAsync(
        HttpClient httpClient,
        string serverUrl,
        string id,
        string targetPath,
        string downloadsRoot,
        string? expectedContentHash,
        long expectedSizeBytes,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        int parallelStreams,
        long parallelMinSizeBytes,
        string? deltaBaseHash,
        string? localBasePath,
        string? encFolderRoot,
        string? encFolderId,
        DownloadTargetSnapshot? expectedTarget,
        InboundMoveSuppressionRegistry? inboundMoveSuppression,
        long? expectedLogicalSizeBytes,
        long? expectedWireSizeBytes,
        string? expectedWireContentHash,
        string? progressRelativePath)
    {
        // The target snapshot is taken once, before any bytes are fetched, and that same value
        // goes to both the delta path and the finalizer; a caller-supplied snapshot skips the
        // capture.
        var target = expectedTarget ?? await CaptureDownloadTargetAsync(targetPath, encFolderRoot, cancellationToken);
        // A delta is attempted only when every input it needs is present; if any one is missing,
        // the whole object is downloaded instead.
        if (!string.IsNullOrWhiteSpace(deltaBaseHash)
            && !string.IsNullOrWhiteSpace(localBasePath)
            && encFolderRoot is not null
            && progressRelativePath is not null
            && expectedContentHash is not null
            && inboundMoveSuppression is not null)
        {
            try
            {
                // A false result falls through to the full download, just as a logged failure
                // does.
                if (await DownloadDeltaAsync(
                        httpClient, serverUrl, id, deltaBaseHash, targetPath, localBasePath, downloadsRoot,
                        encFolderRoot, encFolderId, progressRelativePath, expectedContentHash, expectedSizeBytes,
                        expectedLogicalSizeBytes, expectedWireSizeBytes, expectedWireContentHash,
                        inboundMoveSuppression, retryCount, retryBaseDelay, cancellationToken, target))
                {
                    // On delta success the expected content hash is returned as the installed
                    // hash, and neither the full fetch nor the finalizer call below runs.
                    return expectedContentHash;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException
                                       and not LocalFileChangedDuringDownloadException
                                       and not DownloadPoisonException)
            {
                // Cancellation, a local file change during the download and poison are not caught
                // by the filter above, so they reach the caller instead of turning into a full
                // download; every other failure is logged here and the whole object is fetched.
                Console.WriteLine($"[sync][DELTA][DOWNLOAD] Delta failed id={id}; downloading the whole object: {ex.GetType().Name}: {LogValue.Escape(ex.Message)}");
            }
        }

        // The id is escaped so that reserved characters stay inside the single path segment after
        // /blobs/.
        var downloadUrl = serverUrl + "/blobs/" + Uri.EscapeDataString(id);
        var partPath = GetPartFilePath(downloadsRoot, id, targetPath);
        // A missing logical or wire override falls back to expectedSizeBytes; for example,
        // expectedSizeBytes 5000 with neither override gives a logical size and a wire size of
        // 5000.
        var logicalSize = expectedLogicalSizeBytes ?? expectedSizeBytes;
        var wireSize = expectedWireSizeBytes ?? expectedSizeBytes;
        var progress = CreateDownloadProgressReporter(progressRelativePath, expectedContentHash, logicalSize, wireSize, out _);
        var fetched = false;
        // Parallel fetching needs more than one stream and a wire size at or above the threshold;
        // with parallelStreams of 1, or an object below parallelMinSizeBytes, only the single
        // stream runs.
        if (parallelStreams > 1 && wireSize >= parallelMinSizeBytes)
        {
            try
            {
                await FetchObjectInRangesAsync(
                    httpClient, downloadUrl, id, downloadsRoot, partPath, logicalSize, wireSize, parallelStreams,
                    retryCount, retryBaseDelay, progress, cancellationToken);
                fetched = true;
            }
            catch (ParallelDownloadFallbackException ex)
            {
                // Only this exception switches to one stream, and the single stream then resumes
                // from whatever the part file already holds.
                Console.WriteLine($"[sync][DOWNLOAD] Parallel download not possible id={id} ({ex.Message}); using one stream.");
            }
        }

        if (!fetched)
            await FetchObjectStreamAsync(httpClient, downloadUrl, id, downloadsRoot, partPath, logicalSize, wireSize, retryCount, retryBaseDelay, progress, cancellationToken);

        // The wire hash check runs only when IsSha256Hex accepts the expected wire hash; otherwise
        // the staged bytes reach the finalizer without this check.
        if (IsSha256Hex(expectedWireContentHash!))
            await RequireStagedHashAsync(id, downloadsRoot, partPath, expectedWireContentHash!, cancellationToken);

        // The candidate carries an empty piece list, and the expected content hash is passed in
        // two positions.
        var installedHash = await DownloadCandidateFinalizer.FinalizeAsync(
            new DownloadCandidate(id, partPath, [], downloadsRoot, targetPath, target,
                expectedContentHash, encFolderRoot, encFolderId, inboundMoveSuppression, expectedContentHash,
                logicalSize, expectedWireContentHash, DownloadPayloadRepresentation.AutoDetect, expectedWireSizeBytes),
            cancellationToken);
        // The progress entry is forgotten only after FinalizeAsync returns; an exception from any
        // earlier step leaves it in place.
        ForgetDownloadProgress(progressRelativePath, expectedContentHash);
        return installedHash;
    }

    /// <summary>
    /// One GET that resumes the part file from its current length. A 416 whose total equals the
    /// staged length means the part is already complete.
    /// </summary>
    private static async Task FetchObjectStreamAsync(
        HttpClient httpClient,
        string downloadUrl,
        string id,
        string downloadsRoot,
        string partPath,
        long logicalSize,
        long wireSize,
        int retryCount,
        TimeSpan retryBaseDelay,
        VellaTor.Core.Sync.UploadProgressReporter? progress,
        CancellationToken cancellationToken)
    {
        // The part file is opened relative to downloadsRoot, and its current length decides
        // whether the request is fresh or resumes a previous attempt.
        await using var part = RootedInboundMutation.OpenPartialFile(downloadsRoot, Path.GetRelativePath(downloadsRoot, partPath));
        var existing = part.Length;
        using var response = await SendWithRetryAsync(
            ct =>
            {
                var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
                // A nonzero length asks only for the missing tail; for example, 4096 staged bytes
                // requests from offset 4096 to the end, while an empty part sends a plain GET.
                if (existing > 0)
                    request.Headers.Range = new RangeHeaderValue(existing, null);
                return httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            },
            retryCount,
            retryBaseDelay,
            cancellationToken);
        // A 416 counts as complete only when IsCompleteUnsatisfiedRange accepts the staged length,
        // and progress is then credited with the bytes already staged; any other 416 goes to the
        // failure branch below.
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable
            && DownloadTransportContract.IsCompleteUnsatisfiedRange(response.Content.Headers.ContentRange, existing))
        {
            progress?.AddWireBytes(existing);
            return;
        }

        if (!response.IsSuccessStatusCode)
        {
            // The error body is read so that a missing staged blob can be told apart by its
            // content; in every other case it goes into the exception message.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (response.StatusCode == HttpStatusCode.NotFound && StagedBlobMissingResponseClassifier.IsMissing(body))
                throw new StagedBlobMissingException(body);
            throw new HttpRequestException($"Download failed: HTTP {(int)response.StatusCode}: {body}", null, response.StatusCode);
        }

        // The plan decides from the status, Content-Range, Content-Length and staged length
        // whether the body continues the staged bytes or must replace them.
        var plan = DownloadTransportContract.PlanSuccessfulResponse(
            response.StatusCode, response.Content.Headers.ContentRange, response.Content.Headers.ContentLength, existing);
        // When the body does not continue the staged bytes, the part is truncated so that stale
        // bytes cannot trail the new body.
        if (!plan.AppendToStaged)
            part.SetLength(0);
        var staged = plan.AppendToStaged ? existing : 0L;
        part.Position = staged;
        // The wire length passed on is the plan's when it has one, else the caller's wire size
        // when it is positive, else null.
        await DownloadTransportContract.CopyResponseBodyAsync(
            id,
            response.Content,
            part,
            logicalSize,
            staged,
            plan.ResponseBytes,
            plan.WireLength ?? (wireSize > 0 ? wireSize : null),
            null,
            cancellationToken);
        await part.FlushAsync(cancellationToken);
        // Progress is credited with the whole part length, including bytes staged by earlier
        // attempts.
        progress?.AddWireBytes(part.Length);
    }

    /// <summary>
    /// Fetches the object as <paramref name="streams" /> byte ranges into <c>.N</c> part files
    /// (each resumable through <see cref="DownloadRangeChunkAsync" />, bound to the probe's ETag) and joins them into
    /// <paramref name="partPath" />. A relay that does not answer the 0-9 probe with a 206 is a
    /// <see cref="ParallelDownloadFallbackException" />.
    /// </summary>
    private static async Task FetchObjectInRangesAsync(
        HttpClient httpClient,
        string downloadUrl,
        string id,
        string downloadsRoot,
        string partPath,
        long logicalSize,
        long wireSize,
        int streams,
        int retryCount,
        TimeSpan retryBaseDelay,
        VellaTor.Core.Sync.UploadProgressReporter? progress,
        CancellationToken cancellationToken)
    {
        long total;
        string? objectTag;
        byte[] prefix;
        // The probe asks for bytes 0-9, so one request both proves range support and yields the
        // total length, the ETag and the first ten bytes.
        using (var probe = await SendWithRetryAsync(
                   ct =>
                   {
                       var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
                       request.Headers.Range = new RangeHeaderValue(0, 9);
                       return httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                   },
                   retryCount,
                   retryBaseDelay,
                   cancellationToken))
        {
            // Any other status, a 200 with the whole body included, makes the caller fall back to
            // a single stream.
            if (probe.StatusCode != HttpStatusCode.PartialContent)
                throw new ParallelDownloadFallbackException($"range probe answered HTTP {(int)probe.StatusCode}");
            total = DownloadTransportContract.RequireProbeTotal(
                probe.StatusCode, probe.Content.Headers.ContentRange, probe.Content.Headers.ContentLength);
            // The ETag, which is null when the relay sends none, is passed to every range request.
            objectTag = probe.Headers.ETag?.Tag;
            prefix = await DownloadTransportContract.ReadResponsePrefixAsync(probe.Content, 10, cancellationToken);
        }

        // The first bytes and the logical size set the wire limit; a total above it is poison
        // rather than a fallback, so no ranges are fetched.
        var maximumWire = DownloadTransportContract.CalculateWireLimit(logicalSize, prefix).MaximumWireLength;
        if (total > maximumWire)
            throw new DownloadPoisonException("wire-size-limit", $"Object total exceeds its wire limit id={id} maximum={maximumWire} actual={total}.");

        // One range a stream, never more ranges than bytes.
        var count = (int)Math.Max(1, Math.Min(streams, total));
        // The chunk size is rounded up so that count chunks cover the total; for example, a total
        // of 10 with 4 streams gives a chunk of 3 and the ranges 0-2, 3-5, 6-8 and 9-9.
        var chunk = (total + count - 1) / count;
        // Each range gets its own file, partPath.0, partPath.1 and so on, which lets each range
        // resume on its own.
        var partPaths = Enumerable.Range(0, count).Select(i => partPath + "." + i).ToArray();
        // All ranges run at once; if one fails, WhenAll throws, the join below is skipped and the
        // .N files stay where they are.
        await Task.WhenAll(Enumerable.Range(0, count).Select(i =>
        {
            var start = i * chunk;
            var end = Math.Min(total, start + chunk) - 1;
            return DownloadRangeChunkAsync(httpClient, downloadUrl, start, end, total, maximumWire, downloadsRoot, partPaths[i],
                retryCount, retryBaseDelay, cancellationToken, progress is null ? null : progress.AddWireBytes, objectTag);
        }));

        await using (var joined = RootedInboundMutation.OpenPartialFile(downloadsRoot, Path.GetRelativePath(downloadsRoot, partPath)))
        {
            // The joined file is truncated first, so an older single-stream part cannot precede
            // the ranges, and the pieces are then appended in index order.
            joined.SetLength(0);
            foreach (var piece in partPaths)
            {
                await using var source = RootedInboundMutation.OpenStagedFile(downloadsRoot, Path.GetRelativePath(downloadsRoot, piece));
                await source.CopyToAsync(joined, cancellationToken);
            }

            await joined.FlushAsync(cancellationToken);
            // The joined length must equal the probe's total, and the .N files are deleted only
            // after this check passes.
            DownloadTransportContract.RequireWireLength(id, total, joined.Length);
        }

        DeletePartFiles(downloadsRoot, partPaths);
    }

    /// <summary>The staged body must hash to the relay's wire hash; a mismatch is poison and the part is dropped.</summary>
    private static async Task RequireStagedHashAsync(
        string id,
        string downloadsRoot,
        string partPath,
        string expectedWireContentHash,
        CancellationToken cancellationToken)
    {
        string actual;
        // The hash is computed inside the using block, so the staged file is already closed before
        // it may be deleted below.
        await using (var staged = RootedInboundMutation.OpenStagedFile(downloadsRoot, Path.GetRelativePath(downloadsRoot, partPath)))
            actual = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(staged, cancellationToken));
        // The comparison ignores case because Convert.ToHexString produces uppercase hex.
        if (string.Equals(actual, expectedWireContentHash, StringComparison.OrdinalIgnoreCase))
            return;
        DeletePartFiles(downloadsRoot, [partPath]);
        var message = $"[sync][DOWNLOAD][POISON] id={id} reason=wire-hash-mismatch expected={expectedWireContentHash} actual={actual}";
        // The poison notice is captured with its id and reason before the exception is thrown.
        DownloadCandidateFinalizer.CapturePoisonNoticeOnce(id, "wire-hash-mismatch", message);
        throw new DownloadPoisonException("wire-hash-mismatch", message);
    }
}
