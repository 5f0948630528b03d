/*
 * Downloads and installs a stored object by passing every argument unchanged to
 * DownloadAndInstallObjectAsync and returning its result. The only added behaviour is for a 404
 * response, which is logged as a recovery case and then rethrown, so callers still see the
 * failure.
 */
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
    /// <summary>
    /// The default parallelMinSizeBytes of 4194304 bytes is 4 MiB. The nullable delta, encryption,
    /// target snapshot and wire-size parameters default to null, so callers can omit them.
    /// </summary>
    internal static async Task<string?> DownloadObjectAsync(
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
        int parallelStreams = 1,
        long parallelMinSizeBytes = 4194304L,
        string? deltaBaseHash = null,
        string? localBasePath = null,
        string? encFolderRoot = null,
        string? encFolderId = null,
        DownloadTargetSnapshot? expectedTarget = null,
        InboundMoveSuppressionRegistry? inboundMoveSuppression = null,
        long? expectedLogicalSizeBytes = null,
        long? expectedWireSizeBytes = null,
        string? expectedWireContentHash = null,
        string? progressRelativePath = null)
    {
        try {
            // Arguments are forwarded positionally, so this list must stay in the same order as
            // the inner method's parameters.
            return await DownloadAndInstallObjectAsync(
                httpClient,
                serverUrl,
                id,
                targetPath,
                downloadsRoot,
                expectedContentHash,
                expectedSizeBytes,
                retryCount,
                retryBaseDelay,
                cancellationToken,
                parallelStreams,
                parallelMinSizeBytes,
                deltaBaseHash,
                localBasePath,
                encFolderRoot,
                encFolderId,
                expectedTarget,
                inboundMoveSuppression,
                expectedLogicalSizeBytes,
                expectedWireSizeBytes,
                expectedWireContentHash,
                progressRelativePath);
        } catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound) {
            // Only HttpRequestException with status NotFound reaches this handler. Other status
            // codes, a null status and other exception types pass through without the log line.
            Console.WriteLine($"[sync][RECOVERY] staged blob unavailable id={id}; server queued donor restage, retrying next cycle.");
            // A bare throw rethrows the same exception with its original stack trace.
            throw;
        }
    }

}
