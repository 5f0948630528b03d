/*
 * Writes one stored relay object, or a byte range of it, to an HTTP response as a download. First
 * it sets the headers: Accept-Ranges, ETag, the status code, Content-Length, Content-Range,
 * Content-Disposition and Last-Modified. Then it copies exactly the range's byte count from the
 * stream's current position in fixed-size chunks. If the stream ends early, it records telemetry,
 * runs the optional callback and throws. The `finally` block disposes the stream on every path, so
 * this result owns it.
 */
using System.Globalization;
using Microsoft.Net.Http.Headers;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server;

internal sealed class RelayBlobFileResult(
    Stream body,
    long totalLength,
    RelayBlobRange range,
    string? fileName,
    DateTimeOffset? lastModified,
    bool rangeCapable = true,
    string? entityTag = null,
    Func<Task>? onShortBody = null) : IResult
{
    private readonly Stream _body = body;
    private readonly long _totalLength = totalLength;
    private readonly RelayBlobRange _range = range;
    private readonly string? _fileName = fileName;
    private readonly DateTimeOffset? _lastModified = lastModified;
    private readonly bool _rangeCapable = rangeCapable;
    private readonly string? _entityTag = entityTag;
    private readonly Func<Task>? _onShortBody = onShortBody;

    public async Task ExecuteAsync(HttpContext httpContext)
    {
        var response = httpContext.Response;
        try
        {
            if (_rangeCapable) response.Headers.AcceptRanges = "bytes";
            if (_entityTag != null) response.Headers.ETag = _entityTag;
            if (_range.Kind == RelayBlobRangeKind.Unsatisfiable)
            {
                response.StatusCode = StatusCodes.Status416RangeNotSatisfiable;
                response.Headers.ContentRange = "bytes */" + _totalLength.ToString(
                    CultureInfo.InvariantCulture);
                response.ContentLength = 0;
                return;
            }

            response.StatusCode = _range.Kind == RelayBlobRangeKind.Partial
                ? StatusCodes.Status206PartialContent
                : StatusCodes.Status200OK;
            response.ContentType = "application/octet-stream";
            // The range count, not the total length, sets Content-Length, so the copy loop below
            // must write exactly this many bytes.
            response.ContentLength = _range.Count;
            if (_range.Kind == RelayBlobRangeKind.Partial)
            {
                // The end in Content-Range is inclusive, hence the -1. With offset 100, count 50
                // and total 1000, the header is "bytes 100-149/1000".
                response.Headers.ContentRange = string.Create(
                    CultureInfo.InvariantCulture,
                    $"bytes {_range.Offset}-{_range.Offset + _range.Count - 1}/{_totalLength}");
            }
            if (!string.IsNullOrEmpty(_fileName))
            {
                var disposition = new ContentDispositionHeaderValue("attachment");
                disposition.SetHttpFileName(_fileName);
                response.Headers.ContentDisposition = disposition.ToString();
            }
            if (_lastModified is { } lastWritten)
                response.GetTypedHeaders().LastModified = lastWritten;
            // With no stream or a zero count, only headers are sent. The `finally` block still
            // runs.
            if (_body is null || _range.Count == 0) return;

            var bytes = new byte[81920];
            var remaining = _range.Count;
            var cancellation = httpContext.RequestAborted;
            while (remaining > 0)
            {
                // Math.Min stops each read from going past the range, and the int cast cannot
                // overflow because the value is at most the buffer size. With 100000 remaining,
                // the reads ask for 81920 and then 18080 bytes.
                var count = await _body.ReadAsync(bytes.AsMemory(
                    0,
                    (int)Math.Min(bytes.Length, remaining)),
                    cancellation);
                // A zero-byte read means the stream ended before the declared Content-Length was
                // reached. Throwing keeps a short body from being passed off as complete.
                if (count == 0)
                {
                    Telemetry.CaptureNotice(
                        "A relay object ended before its stored length; the " +
                        "download response was aborted.",
                        "server-download",
                        ["relay-blob-short-body"]);
                    if (_onShortBody is not null)
                    {
                        // A failure in the callback is only logged, so the EndOfStreamException
                        // below is still thrown.
                        try { await _onShortBody(); }
                        catch (Exception restageError)
                        {
                            Telemetry.CaptureNotice(
                                "Restage of a short relay object failed: " +
                                restageError.GetType().Name,
                                "server-download",
                                ["relay-blob-short-body-restage-failed",
                                    restageError.GetType().Name]);
                        }
                    }
                    throw new EndOfStreamException(
                        $"Relay object ended {remaining} byte(s) before its " +
                        $"stored length.");
                }
                await response.Body.WriteAsync(bytes.AsMemory(0, count), cancellation);
                remaining -= count;
            }
        }
        finally
        {
            if (_body is not null) await _body.DisposeAsync();
        }
    }
}
