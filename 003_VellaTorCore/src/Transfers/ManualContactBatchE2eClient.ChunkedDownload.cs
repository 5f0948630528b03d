using System.Net;
using System.Net.Http.Headers;
using VellaTor.Core.NetworkFallback;

namespace VellaTor.Core.Transfers;

public sealed partial class ManualContactBatchE2eClient
{
    /// <summary>Bytes per ranged request, kept under the size a filtering path freezes on.</summary>
    private const int ChunkedDownloadBytes = TspuTransportBudget.TspuMaxFreezeThresholdBytes;

    /// <summary>Attempts per range before the download fails.</summary>
    private const int ChunkedDownloadAttempts = 4;

    /// <summary>
    /// Downloads the batch item's ciphertext as consecutive byte ranges into
    /// <paramref name="stagedWire"/>, each under its own deadline, so a path that stalls large
    /// responses still delivers. Every range must carry this envelope's binding and exactly the
    /// requested bytes; later ranges are conditioned on the first one's entity tag.
    /// </summary>
    /// <param name="forceCloseConnection">Use a fresh connection per range (after a stall).</param>
    /// <param name="stallCause">The failure that led here, if any; kept as the inner exception when the ranges fail too.</param>
    async Task DownloadChunkedBatchWireAsync(ManualTransferControl control, string suffix, string envelopeDigest,
        long wireLength, Stream stagedWire, bool forceCloseConnection, Exception? stallCause, CancellationToken ct)
    {
        long offset = 0;
        string? etag = null;
        var buffer = new byte[16 * 1024];
        while (offset < wireLength)
        {
            var end = Math.Min(offset + ChunkedDownloadBytes, wireLength) - 1;
            for (var attempt = 1; ; attempt++)
            {
                var position = stagedWire.Position;
                try
                {
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    deadline.CancelAfter(TspuTransportBudget.DefaultChunkTimeout);
                    var from = offset;
                    var to = end;
                    var condition = etag;
                    using var response = await control.Invoke(() =>
                    {
                        var request = CreateRequest(HttpMethod.Get, suffix, null, ct);
                        TspuTransportBudget.ConfigureChunkRequest(request, forceCloseConnection);
                        request.Headers.Range = new RangeHeaderValue(from, to);
                        if (from > 0 && condition is not null)
                            request.Headers.IfRange = new RangeConditionHeaderValue(new EntityTagHeaderValue(condition));
                        return request;
                    }, deadline.Token);
                    if (!response.IsSuccessStatusCode) throw await FailureAsync(response, ct, BodyIdleTimeout);
                    var range = response.Content.Headers.ContentRange;
                    ManualContactBatchProtocol.Require(response.StatusCode == HttpStatusCode.PartialContent &&
                        OneHeader(response, "X-VellaTor-Manual-E2E") == "2" &&
                        OneHeader(response, "X-VellaTor-Manual-Envelope") == envelopeDigest &&
                        range is { From: { } rangeFrom, To: { } rangeTo } && rangeFrom == from && rangeTo == to &&
                        (range.Length is null || range.Length == wireLength),
                        "manual_e2e_download_binding_invalid");
                    etag ??= response.Headers.ETag?.Tag;
                    await using var body = await response.Content.ReadAsStreamAsync(deadline.Token);
                    var remaining = to - from + 1;
                    int read;
                    while (remaining > 0 &&
                           (read = await body.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), deadline.Token)) > 0)
                    {
                        await stagedWire.WriteAsync(buffer.AsMemory(0, read), ct);
                        remaining -= read;
                    }
                    ManualContactBatchProtocol.Require(remaining == 0 && await body.ReadAsync(buffer.AsMemory(0, 1), deadline.Token) == 0,
                        "manual_e2e_download_binding_invalid");
                    TspuTransportBudget.ExtendLatchAfterChunkedProgress(response.RequestMessage?.RequestUri);
                    offset = end + 1;
                    break;
                }
                catch (Exception error) when (TspuTransportBudget.IsTransportStall(error, ct) && attempt < ChunkedDownloadAttempts)
                {
                    // The partial range is discarded and the same range is asked for again on a
                    // fresh connection.
                    stagedWire.SetLength(position);
                    stagedWire.Position = position;
                    forceCloseConnection = true;
                }
                catch (Exception error) when (TspuTransportBudget.IsTransportStall(error, ct) && stallCause is not null)
                {
                    throw new IOException("The batch item could not be downloaded in ranges.", new AggregateException(stallCause, error));
                }
            }
        }
    }
}
