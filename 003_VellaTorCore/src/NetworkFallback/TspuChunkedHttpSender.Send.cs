using System.Globalization;
using System.Net;
using System.Text.Json;

namespace VellaTor.Core.NetworkFallback;

public static partial class TspuChunkedHttpSender
{
    /// <summary>Attempts per chunk before the chunked upload gives up.</summary>
    private const int ChunkAttempts = 4;

    /// <summary>
    /// Sends <paramref name="request"/>. A body of known length up to
    /// <see cref="TspuTransportBudget.MaxChunkedUploadBytes"/> is first sent whole while a stall
    /// probe watches its writes; if the writes stall (a path that freezes large uploads) or the
    /// endpoint is already latched, the body goes again as small append chunks ending in a commit,
    /// which the relay reassembles into the original request. Other requests pass through.
    /// </summary>
    public static async Task<HttpResponseMessage> SendWithTspuSupportAsync(
        HttpRequestMessage request,
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> sendCoreAsync,
        CancellationToken cancellationToken,
        TspuProbePolicy? probePolicy)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(sendCoreAsync);
        var content = request.Content;
        var length = content?.Headers.ContentLength;
        if (content is null || length is not > 0 || length > TspuTransportBudget.MaxChunkedUploadBytes ||
            request.RequestUri is not { IsAbsoluteUri: true })
        {
            return await sendCoreAsync(request, cancellationToken).ConfigureAwait(false);
        }

        var headers = content.Headers.ToList();
        var payload = await content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        if (TspuTransportBudget.IsActiveFor(request.RequestUri))
            return await SendChunkedAsync(request, payload, headers, sendCoreAsync, false, cancellationToken).ConfigureAwait(false);

        await using var source = new TspuStreamedBodySource(payload, payload.Length);
        using var probeCts = new CancellationTokenSource();
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, probeCts.Token);
        request.Content = new TspuProbingHttpContent(source, headers, payload.Length, probeCts, probePolicy);
        try
        {
            var response = await sendCoreAsync(request, attempt.Token).ConfigureAwait(false);
            DisarmProbe(probeCts);
            return response;
        }
        catch (Exception error) when (probeCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested &&
                                      source.CanFallbackToChunked && error is OperationCanceledException or HttpRequestException or IOException)
        {
            TspuTransportBudget.RecordStreamStall(request.RequestUri);
            return await SendChunkedAsync(request, payload, headers, sendCoreAsync, true, cancellationToken).ConfigureAwait(false);
        }
    }

    private static async Task<HttpResponseMessage> SendChunkedAsync(
        HttpRequestMessage original,
        byte[] payload,
        IReadOnlyList<KeyValuePair<string, IEnumerable<string>>> contentHeaders,
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> sendCoreAsync,
        bool forceCloseConnection,
        CancellationToken cancellationToken)
    {
        var uploadId = Guid.NewGuid().ToString("D");
        var contentType = contentHeaders
            .Where(header => header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
            .SelectMany(header => header.Value)
            .FirstOrDefault();
        original.Options.TryGetValue(TspuTransportBudget.PieceAcknowledgedOption, out var onPieceAcknowledged);
        var offset = 0;
        var failures = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var count = Math.Min(TspuTransportBudget.ChunkBytes, payload.Length - offset);
            var commit = offset + count == payload.Length;
            using var chunk = ChunkRequest(original, payload, offset, count, commit, uploadId, contentType, forceCloseConnection);
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(commit
                ? TspuTransportBudget.ComputeCommitChunkTimeout(payload.Length)
                : TspuTransportBudget.DefaultChunkTimeout);
            HttpResponseMessage response;
            try
            {
                response = await sendCoreAsync(chunk, deadline.Token).ConfigureAwait(false);
            }
            catch (Exception error) when (!cancellationToken.IsCancellationRequested &&
                                          TspuTransportBudget.IsTransportStall(error, cancellationToken) &&
                                          ++failures < ChunkAttempts)
            {
                forceCloseConnection = true;
                continue;
            }

            if (response.StatusCode == HttpStatusCode.Conflict &&
                await ReadWrittenAsync(response, cancellationToken).ConfigureAwait(false) is { } written &&
                written >= 0 && written <= payload.Length && ++failures < ChunkAttempts)
            {
                // The relay holds a different prefix than this client assumed: resume from it.
                response.Dispose();
                offset = Math.Min(written, payload.Length - 1);
                continue;
            }

            if (commit || !response.IsSuccessStatusCode)
                return response;

            using (response)
            {
                var ack = response.Headers.TryGetValues(TspuTransportBudget.ChunkAckHeader, out var values) &&
                          int.TryParse(values.FirstOrDefault(), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)
                    ? parsed
                    : offset + count;
                if (ack <= offset || ack > payload.Length)
                    throw new HttpRequestException("The relay acknowledged a chunk it was not sent.");
                offset = Math.Min(ack, payload.Length - 1);
                failures = 0;
                TspuTransportBudget.ExtendLatchAfterChunkedProgress(original.RequestUri);
                onPieceAcknowledged?.Invoke();
            }
        }
    }

    private static HttpRequestMessage ChunkRequest(HttpRequestMessage original, byte[] payload, int offset, int count,
        bool commit, string uploadId, string? contentType, bool forceCloseConnection)
    {
        var chunk = new HttpRequestMessage(original.Method, original.RequestUri);
        foreach (var header in original.Headers)
        {
            if (!header.Key.Equals("Expect", StringComparison.OrdinalIgnoreCase) &&
                !header.Key.Equals("Connection", StringComparison.OrdinalIgnoreCase))
                chunk.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
        foreach (var option in original.Options)
            ((IDictionary<string, object?>)chunk.Options)[option.Key] = option.Value;
        chunk.Headers.TryAddWithoutValidation(TspuTransportBudget.UploadIdHeader, uploadId);
        chunk.Headers.TryAddWithoutValidation(TspuTransportBudget.ChunkModeHeader, commit ? "commit" : "append");
        chunk.Headers.TryAddWithoutValidation(TspuTransportBudget.ChunkOffsetHeader, offset.ToString(CultureInfo.InvariantCulture));
        chunk.Headers.TryAddWithoutValidation(TspuTransportBudget.TotalLengthHeader, payload.Length.ToString(CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(contentType))
            chunk.Headers.TryAddWithoutValidation(TspuTransportBudget.OriginalContentTypeHeader, contentType);
        chunk.Content = new ByteArrayContent(payload, offset, count);
        chunk.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        TspuTransportBudget.ConfigureChunkRequest(chunk, forceCloseConnection);
        return chunk;
    }

    /// <summary>The relay's "written" prefix length in a conflict answer, or null.</summary>
    private static async Task<int?> ReadWrittenAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("written", out var written) &&
                   written.ValueKind == JsonValueKind.Number && written.TryGetInt32(out var value)
                ? value
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
