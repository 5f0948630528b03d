/*
 * Downloads a binary delta for a file from the server and rebuilds the new content by applying it
 * to a local base file, then hands the rebuilt file to the shared download finalizer. Response
 * headers are checked before anything is written, so a false return means no usable delta was
 * offered and nothing was staged. The delta and the reconstructed output are staged under the
 * downloads root. Any exception while staging deletes those staging files and is then rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using FastRsync.Delta;
using VellaTor.Agent;
using VellaTor.Core.Sync;

internal partial class Program
{
    private static async Task<bool> DownloadDeltaAsync(
        HttpClient httpClient,
        string serverUrl,
        string id,
        string deltaBaseHash,
        string targetPath,
        string localBasePath,
        string downloadsRoot,
        string encFolderRoot,
        string? encFolderId,
        string progressRelativePath,
        string expectedContentHash,
        long expectedSizeBytes,
        long? expectedLogicalSizeBytes,
        long? expectedWireSizeBytes,
        string? expectedWireContentHash,
        InboundMoveSuppressionRegistry inboundMoveSuppression,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        DownloadTargetSnapshot? expectedTarget = null)
    {
        // A caller-supplied snapshot is used as is; otherwise one is captured before the request,
        // and its FolderRoot is required later for opening the base file.
        var target = expectedTarget ?? await CaptureDownloadTargetAsync(targetPath, encFolderRoot, cancellationToken);
        using var response = await SendWithRetryAsync(
            token => RequestDeltaDownloadAsync(httpClient, serverUrl, id, deltaBaseHash, token),
            retryCount, retryBaseDelay, cancellationToken);

        if (!response.IsSuccessStatusCode)
            return false;
        var transferType = response.Headers.TryGetValues("X-Transfer-Type", out var transferTypes) ? transferTypes.FirstOrDefault() : null;
        // The transfer type is compared without regard to case, and any other value, or a missing
        // header, returns false.
        if (!string.Equals(transferType, "delta", StringComparison.OrdinalIgnoreCase))
            return false;
        var wireSizeHeader = response.Headers.TryGetValues("X-Delta-Wire-Size", out var wireSizes) ? wireSizes.FirstOrDefault() : null;
        string? deltaWireHash = response.Headers.TryGetValues("X-Delta-Wire-Content-Hash", out var wireHashes) ? wireHashes.FirstOrDefault() : null;
        // The declared delta size must parse as a non-negative number, and the wire hash must be
        // SHA-256 hex.
        if (!long.TryParse(wireSizeHeader, out var deltaWireSize) || deltaWireSize < 0 || !IsSha256Hex(deltaWireHash!))
            return false;
        // Content-Length is compared only when the response carries one; a chunked body skips this
        // check.
        if (response.Content.Headers.ContentLength is long contentLength && contentLength >= 0 && contentLength != deltaWireSize)
            return false;

        var deltaPath = Path.Combine(downloadsRoot, id + ".delta-dl");
        var reconstructedPath = Path.Combine(downloadsRoot, id + ".delta-reconstructed");
        var deltaRelativePath = Path.GetRelativePath(downloadsRoot, deltaPath);
        var reconstructedRelativePath = Path.GetRelativePath(downloadsRoot, reconstructedPath);
        long deltaBytes;
        long reconstructedBytes;
        try
        {
            // The cap is never below 50 MiB (52,428,800 bytes): with no wire size and a 10 MB
            // expected size it is 50 MiB, while an expected wire size of 200 MiB raises it to 200
            // MiB.
            var maxDeltaBytes = Math.Max(50L * 1024 * 1024, expectedWireSizeBytes ?? expectedSizeBytes);
            if (deltaWireSize > maxDeltaBytes)
                return false;

            await using (var deltaStream = RootedInboundMutation.OpenPartialFile(downloadsRoot, deltaRelativePath))
            {
                // Truncation discards any partial file left by an earlier attempt under the same
                // id.
                deltaStream.SetLength(0);
                deltaStream.Position = 0;
                // The copy is bounded both by the cap and by the declared size, and it receives
                // the header hash.
                await DownloadTransportContract.CopyBoundedResponseBodyAsync(id, response.Content, deltaStream, maxDeltaBytes, deltaWireSize, cancellationToken, deltaWireHash);
                await deltaStream.FlushAsync(cancellationToken);
                deltaBytes = deltaStream.Length;
            }

            var folderRoot = target.FolderRoot ?? throw new InvalidOperationException("A rooted target snapshot is required for delta reconstruction.");
            // The base path is made relative to the snapshot's folder root with forward slashes,
            // as the rooted open expects.
            var baseRelativePath = Path.GetRelativePath(folderRoot, Path.GetFullPath(localBasePath)).Replace('\\', '/');
            await using (var baseStream = RootedInboundMutation.OpenExistingFile(folderRoot, baseRelativePath))
            await using (var stagedDelta = RootedInboundMutation.OpenStagedFile(downloadsRoot, deltaRelativePath))
            await using (var output = RootedInboundMutation.OpenPartialFile(downloadsRoot, reconstructedRelativePath))
            {
                output.SetLength(0);
                output.Position = 0;
                var logicalSize = expectedLogicalSizeBytes ?? expectedSizeBytes;
                var progress = CreateDownloadProgressReporter(progressRelativePath, expectedContentHash, logicalSize, logicalSize, out _);
                // Progress counts reconstructed output bytes against the logical size, not delta
                // bytes.
                Stream destination = progress != null ? new ProgressWriteStream(output, progress.AddWireBytes) : output;
                // Both the applier and the reader use 4 MiB buffers; the apply runs synchronously.
                new DeltaApplier(4 * 1024 * 1024).Apply(baseStream, new BinaryDeltaReader(stagedDelta, null, 4 * 1024 * 1024), destination);
                await output.FlushAsync(cancellationToken);
                reconstructedBytes = output.Length;
            }

            // This throw sends control to the cleanup below, so a wrongly sized result is never
            // finalized.
            if (expectedLogicalSizeBytes is long expectedLogical && expectedLogical >= 0 && reconstructedBytes != expectedLogical)
                throw new IOException($"Delta download size mismatch id={id} expected={expectedLogical} actual={reconstructedBytes}");
        }
        catch
        {
            // A cleanup failure is only logged; the original exception still propagates.
            if (!DownloadCandidateFinalizer.CleanupDeltaStagingArtifacts(downloadsRoot, id))
                Console.WriteLine("[sync][DELTA][DOWNLOAD] Stage cleanup failed id=" + id);
            throw;
        }

        // The delta file is passed as an extra artifact, and the expected content hash is passed
        // twice.
        await DownloadCandidateFinalizer.FinalizeAsync(
            new DownloadCandidate(id, reconstructedPath, [deltaPath], downloadsRoot, targetPath, target,
                expectedContentHash, encFolderRoot, encFolderId, inboundMoveSuppression, expectedContentHash,
                expectedLogicalSizeBytes, expectedWireContentHash, DownloadPayloadRepresentation.AutoDetect, expectedWireSizeBytes),
            cancellationToken);
        // Progress state is forgotten only after finalization succeeds.
        ForgetDownloadProgress(progressRelativePath, expectedContentHash);
        Console.WriteLine($"[sync][DELTA][DOWNLOAD] Applied delta for {LogValue.Escape(Path.GetFileName(targetPath))}: {FormatBytes(deltaBytes)} instead of {FormatBytes(expectedLogicalSizeBytes ?? expectedSizeBytes)}");
        return true;
    }
}
