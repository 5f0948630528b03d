using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.NetworkFallback;

namespace VellaTor.Core.Transfers;

/// <summary>Client side of the shared staged-body capability.</summary>
public static class ManualTransferStagedBody
{
    public const string Capability = "manual-transfer-staged-body";
    public const string Route = "/manual-transfer-staged-bodies";
    public const string Header = "X-VellaTor-Staged-Body";
    public const string TargetHeader = "X-VellaTor-Staged-Target";
    public const long ThresholdBytes = 8L * 1024 * 1024;
    public const int PieceBytes = 4 * 1024 * 1024;
    // One bad read during an honestly slow upload must not restage a healthy
    // body; the retry cannot itself re-enter the stager.
    internal const int MaxStalledRounds = 4;
    internal const int MaxRestages = 2;
    static readonly TimeSpan OfferedMemory = TimeSpan.FromMinutes(10);
    static readonly TimeSpan NotOfferedMemory = TimeSpan.FromMinutes(2);
    static readonly ConcurrentDictionary<string, (bool Supported, long At)> Offers = new(StringComparer.OrdinalIgnoreCase);
    // A false liveness hint costs one later upload, so the memory is
    // generous.
    static readonly TimeSpan StallMemory = TimeSpan.FromHours(1);
    static readonly ConcurrentDictionary<string, long> StalledSends = new(StringComparer.Ordinal);

    internal static void ResetForTesting()
    {
        Offers.Clear();
        StalledSends.Clear();
    }

    /// <summary>Whether this transfer should cross as a staged body rather
    /// than a direct POST.</summary>
    public static bool Wanted(string baseUrl, string transferIdentity) =>
        TspuTransportBudget.IsActiveFor(new Uri(baseUrl.TrimEnd('/') + "/")) ||
        (StalledSends.TryGetValue(transferIdentity, out var stalledAt) && Environment.TickCount64 < stalledAt);

    /// <summary>Remembers that a single POST of this transfer stalled, so
    /// later attempts of the same transfer are staged instead.</summary>
    public static void NoteSinglePostStalled(string transferIdentity)
    {
        // The value is an expiry tick, one hour ahead. Expired entries are pruned only when
        // another stall is noted.
        StalledSends[transferIdentity] = Environment.TickCount64 + (long)StallMemory.TotalMilliseconds;
        foreach (var pair in StalledSends.Where(pair => Environment.TickCount64 >= pair.Value).ToList())
            StalledSends.TryRemove(pair);
    }

    /// <summary>The multipart boundary UploadWorker emits for this
    /// identity, so the staged body finalizes through the shared
    /// finish-honestly route without regenerating the manifest.</summary>
    public static string Boundary(string transferIdentity) =>
        "tbmt-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            "vellator-manual-body|" + transferIdentity))).Substring(0, 40).ToLowerInvariant();

    sealed class Tracker
    {
        public string? Id;
    }

    /// <summary>The admission a finalize shape carries, copied verbatim:
    /// the server derives tokens from the request URL, which a relay
    /// rewrites to its own path, and only a literal header survives.</summary>
    static void AddAdmission(HttpRequestMessage create, Func<HttpRequestMessage>? finalizeShape)
    {
        if (finalizeShape is null)
            return;
        using var shape = finalizeShape();
        // Without an admission header nothing is copied, not even the target path.
        if (shape.RequestUri is null ||
            !shape.Headers.TryGetValues("X-VellaTor-Manual-Admission", out var admission))
            return;
        create.Headers.TryAddWithoutValidation("X-VellaTor-Manual-Admission", admission);
        if (shape.Headers.TryGetValues("X-VellaTor-Manual-E2E", out var seal))
            create.Headers.TryAddWithoutValidation("X-VellaTor-Manual-E2E", seal);
        // AbsolutePath excludes the query string.
        create.Headers.TryAddWithoutValidation(TargetHeader, shape.RequestUri.AbsolutePath);
    }

    /// <summary>Hands the body off, one piece at a time. The result is the
    /// terminal finishing answer, or null for every reason the caller
    /// should send the bytes the normal way; a body refused on its merits
    /// is returned so the caller names that truthfully.</summary>
    public sealed record Result(HttpResponseMessage? Response, Exception? TransportFailure = null);

    public static async Task<Result?> TrySendAsync(
        ManualTransferControl control,
        string baseUrl,
        string transferIdentity,
        Func<HttpContent> body, // request content, recreatable for a restart
        string keySeed,
        Func<string, Task<HttpResponseMessage?>> finalize,
        Action<long, long>? progress, // (net sent, body total)
        CancellationToken ct,
        Func<HttpRequestMessage>? finalizeShape = null)
    {
        baseUrl = baseUrl.TrimEnd('/');
        if (!Wanted(baseUrl, transferIdentity))
            return null;

        long total;
        string contentType;
        // The probe only reads headers and is disposed; PieceSource calls the factory again for
        // the bytes.
        using (var probe = body())
        {
            // A body is staged only when its length is known and above 8 MiB and it declares a
            // content type. An 8 MiB body exactly goes the normal way.
            if (probe.Headers.ContentLength is not { } length || length <= ThresholdBytes ||
                probe.Headers.ContentType is not { } type)
                return null;
            total = length;
            contentType = type.ToString();
        }

        if (!await RelayOffersAsync(control, baseUrl, ct).ConfigureAwait(false))
            return null;
        // The key is 64 lowercase hex characters over the seed, content type and length. The same
        // seed with a different length or type yields a different key.
        var clientKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            keySeed + "\n" + contentType + "\n" + total.ToString(CultureInfo.InvariantCulture)))).ToLowerInvariant();
        // The id lives outside StageAsync so the finally block still sees it when staging throws.
        // Each restage overwrites it with the newest id.
        var tracker = new Tracker();
        Result? refusal = null;
        try
        {
            for (var restage = 0; ; restage++)
            {
                var staged = await StageAsync(control, baseUrl, body, total, contentType, clientKey,
                    progress, tracker, finalizeShape, ct).ConfigureAwait(false);
                if (staged.Id is null)
                    return refusal = new Result(staged.Refusal, staged.Failure);
                // The whole body is reported as sent before the finalize, which may still refuse
                // it.
                progress?.Invoke(total, total);
                var final = await finalize(staged.Id).ConfigureAwait(false);
                if (final is null)
                    return refusal = new(null);
                // A restart that drops registry memory or the content root while
                // a client lives evicts its body; such a finalize is staged again.
                if (restage >= MaxRestages || !await NamesAsync(final, ct,
                    (HttpStatusCode.NotFound, "staged_body_not_found"),
                    (HttpStatusCode.Conflict, "staged_body_incomplete")).ConfigureAwait(false))
                    return refusal = new(final);
                Telemetry.CaptureNotice("A manual-transfer finalize found its staged body gone or incomplete; staging it again.",
                    "manual-transfer", "manual-transfer-staged-body-restage",
                    ((int)final.StatusCode).ToString(CultureInfo.InvariantCulture));
                // This answer is not returned, so it is disposed before the next pass.
                final.Dispose();
            }
        }
        finally
        {
            var relayId = tracker.Id;
            // The body is released on cancellation or on a non-success answer that is not
            // transient. A success, a transient status or a null response (a transport failure or
            // a null finalize) leaves it on the server.
            if (relayId is not null && (ct.IsCancellationRequested ||
                refusal?.Response is { } answer && !answer.IsSuccessStatusCode && !Transient(answer.StatusCode)))
                await ReleaseAsync(control, baseUrl, relayId).ConfigureAwait(false);
        }
    }

    static async Task ReleaseAsync(ManualTransferControl control, string baseUrl, string id)
    {
        try
        {
            // The release gets its own 15-second token because ct may already be cancelled when
            // this runs.
            using var bounded = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var response = await control.Invoke(() => new HttpRequestMessage(HttpMethod.Delete,
                baseUrl + Route + "/" + Uri.EscapeDataString(id)), bounded.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException or InvalidOperationException)
        {
            // Cleanup is best-effort and its failure is silent by design, but
            // it leaves behind bytes the client chose to abandon.
            Telemetry.AddBreadcrumb("[manual-transfer] staged body release failed: " + ex.GetType().Name,
                "manual-transfer");
        }
    }

    /// <summary>Whether the server advertises the staged-body capability,
    /// remembered per base URL for a while.</summary>
    public static async Task<bool> RelayOffersAsync(ManualTransferControl control, string baseUrl, CancellationToken ct)
    {
        // TickCount64 is monotonic, so wall-clock changes do not stretch or cut the memory. A
        // refusal is remembered for 2 minutes and support for 10.
        if (Offers.TryGetValue(baseUrl, out var remembered) &&
            Environment.TickCount64 - remembered.At <
                (remembered.Supported ? OfferedMemory : NotOfferedMemory).TotalMilliseconds)
            return remembered.Supported;
        try
        {
            // The server's /version lists the capabilities it advertises.
            using var response = await control.Invoke(() => new HttpRequestMessage(HttpMethod.Get, baseUrl + "/version"), ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                if (document.RootElement.TryGetProperty("capabilities", out var capabilities) &&
                    capabilities.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.String && item.GetString() == Capability))
                {
                    Offers[baseUrl] = (true, Environment.TickCount64);
                    return true;
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException or InvalidOperationException or JsonException)
        {
            Telemetry.AddBreadcrumb("[manual-transfer] staged body capability probe did not answer: " + ex.GetType().Name,
                "manual-transfer");
        }
        // Every path that did not find the capability, including a caught exception, is remembered
        // as unsupported.
        Offers[baseUrl] = (false, Environment.TickCount64);
        return false;
    }

    static async Task<Staging> StageAsync(ManualTransferControl control, string baseUrl, Func<HttpContent> body,
        long total, string contentType, string clientKey, Action<long, long>? progress,
        Tracker tracker, Func<HttpRequestMessage>? finalizeShape, CancellationToken ct)
    {
        // Each staging pass opens its own source, so a restage rebuilds the content from the
        // factory.
        await using var source = new PieceSource(body);
        var buffer = new byte[PieceBytes];
        string? uploadId = null;
        long sent = 0;
        var rounds = 0;
        Exception? faulted = null;
        while (true)
        {
            if (uploadId is null)
            {
                using var create = await control.Invoke(() =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + Route) { Content = JsonContent(new
                    {
                        totalBytes = total, contentType, clientKey,
                    }) };
                    AddAdmission(request, finalizeShape);
                    return request;
                }, ct).ConfigureAwait(false);
                // These four statuses at create are returned as refusals. Any other failure yields
                // no answer, so the caller sends the normal way.
                if (create.StatusCode is HttpStatusCode.Unauthorized or
                    HttpStatusCode.Forbidden or
                    HttpStatusCode.NotFound or
                    HttpStatusCode.RequestEntityTooLarge)
                    return new(null, await DetachAsync(create, ct).ConfigureAwait(false));
                if (!create.IsSuccessStatusCode)
                    return new(null, null);
                var created = await ReadStateAsync(create, ct).ConfigureAwait(false);
                if (created.UploadId is null)
                    return new(null, null);
                uploadId = created.UploadId;
                tracker.Id = uploadId;
                // A nonzero receivedBytes on create means the server already holds part of this
                // body, so sending resumes there. The value is clamped to 0..total.
                sent = Math.Max(0, Math.Min(total, created.ReceivedBytes));
            }
            if (sent >= total)
                return new(uploadId, null);
            progress?.Invoke(sent, total);
            var id = uploadId;
            var offset = sent;
            // The piece is at most PieceBytes. For example, a 10 MiB body goes as 4, 4 and 2 MiB
            // at offsets 0, 4194304 and 8388608.
            var length = (int)Math.Min(PieceBytes, total - offset);
            // A read failure here is not caught and leaves the staging routine.
            await source.ReadAsync(offset, buffer, length, ct).ConfigureAwait(false);
            HttpResponseMessage? answer = null;
            try
            {
                answer = await control.Invoke(() =>
                {
                    // The factory builds fresh content over the shared buffer each time it is
                    // called.
                    var piece = new ByteArrayContent(buffer, 0, length);
                    piece.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    return new HttpRequestMessage(HttpMethod.Put,
                        $"{baseUrl}{Route}/{Uri.EscapeDataString(id)}?offset={offset.ToString(CultureInfo.InvariantCulture)}") { Content = piece };
                }, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && ex is HttpRequestException or IOException or OperationCanceledException)
            {
                // A relay that cannot take a piece belongs under the resync
                // below, never as a naked throw out of the staging routine.
                faulted = ex;
            }
            using (answer)
            {
                if (answer is not null)
                {
                    if (answer.IsSuccessStatusCode)
                    {
                        var state = await ReadStateAsync(answer, ct).ConfigureAwait(false);
                        // Progress counts only if the server moved past this piece's offset
                        // without exceeding total. A success that does not advance is treated as a
                        // stalled round.
                        if (state.ReceivedBytes > offset && state.ReceivedBytes <= total)
                        {
                            sent = state.ReceivedBytes;
                            faulted = null;
                            // Resetting here makes MaxStalledRounds count consecutive stalls, not
                            // stalls over the whole body.
                            rounds = 0;
                            if (state.Finalized && sent == total)
                                return new(uploadId, null);
                            continue;
                        }
                    }
                    else if (answer.StatusCode != HttpStatusCode.Conflict && !Transient(answer.StatusCode))
                    {
                        return new(null, await DetachAsync(answer, ct).ConfigureAwait(false));
                    }
                }
            }
            // Rounds 1 through 4 each get a resync. The fifth consecutive stall gives up and
            // carries the last transport failure, if any.
            if (++rounds > MaxStalledRounds)
                return new(null, null, faulted);
            var reconcile = await ResyncAsync(control, baseUrl, id, sent, ct).ConfigureAwait(false);
            if (reconcile is null)
                return new(null, null, faulted);
            // Resync may move sent backwards; PieceSource then rewinds or rebuilds the source.
            sent = Math.Max(0, Math.Min(total, reconcile.Value));
        }
    }

    /// <summary>Reconciles a failed piece against the server's own record
    /// of the body's length; null when the server no longer knows the
    /// body.</summary>
    static async Task<long?> ResyncAsync(ManualTransferControl control, string baseUrl, string id,
        long fallback, CancellationToken ct)
    {
        using var response = await control.Invoke(() => new HttpRequestMessage(HttpMethod.Get,
            baseUrl + Route + "/" + Uri.EscapeDataString(id)), ct).ConfigureAwait(false);
        // A 404 means the server lost the body, and this staging pass ends.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        // Absence must not become a length: an unreadable answer keeps the
        // length already known.
        if (!response.IsSuccessStatusCode)
            return fallback;
        return (await ReadStateAsync(response, ct).ConfigureAwait(false)).ReceivedBytes;
    }

    /// <summary>
    /// Transient means 5xx, 408 or 429.
    /// </summary>
    static bool Transient(HttpStatusCode status) => (int)status >= 500 ||
        status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests;

    static HttpContent JsonContent(object value) => new ByteArrayContent(
        JsonSerializer.SerializeToUtf8Bytes(value)) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } };

    static async Task<(string? UploadId, long ReceivedBytes, bool Finalized)> ReadStateAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var data = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        // Answers over 64 KiB throw InvalidDataException, which none of the catch filters here
        // take.
        if (data.Length > 64 * 1024)
            throw new InvalidDataException("Staged body answer too large.");
        using var document = JsonDocument.Parse(data);
        var root = document.RootElement;
        var id = root.TryGetProperty("id", out var id2) && id2.ValueKind == JsonValueKind.String ? id2.GetString() : null;
        // A missing or non-numeric receivedBytes reads as 0.
        var received = root.TryGetProperty("receivedBytes", out var received2) && received2.ValueKind == JsonValueKind.Number ? received2.GetInt64() : 0;
        var finalized = root.TryGetProperty("consumed", out var finalized2) && finalized2.ValueKind == JsonValueKind.True;
        return (id, received, finalized);
    }

    /// <summary>Rehouses a relay answer after its header block landed, so
    /// nothing else typed can land before the call consumes it.</summary>
    static async Task<HttpResponseMessage> DetachAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // LoadIntoBufferAsync alone only pulls the whole body across; the
        // caller still owns the stream, so the bytes are copied into an
        // answer of their own.
        var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        // Only the status, body and content type are carried over.
        var copy = new HttpResponseMessage(response.StatusCode) { Content = new ByteArrayContent(bytes) };
        if (response.Content.Headers.ContentType is { } type)
            copy.Content.Headers.ContentType = type;
        return copy;
    }

    /// <summary>Whether the answer carries one of the named refusals. An
    /// error page that is not the API's JSON is not a named refusal.</summary>
    static async Task<bool> NamesAsync(HttpResponseMessage response, CancellationToken ct, params (HttpStatusCode Status, string Code)[] refusals)
    {
        if (!refusals.Any(refusal => refusal.Status == response.StatusCode))
            return false;
        // Buffering lets the caller read the body again if this answer is returned.
        await response.Content.LoadIntoBufferAsync().ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("error", out var code) && code.ValueKind == JsonValueKind.String &&
                refusals.Any(refusal => refusal.Status == response.StatusCode && refusal.Code == code.GetString());
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// A non-null Id means the body is fully staged. Otherwise Refusal or Failure explains why.
    /// </summary>
    sealed record Staging(string? Id, HttpResponseMessage? Refusal, Exception? Failure = null);

    /// <summary>Replayable source: a failed pass may have fed only part of
    /// one piece, so every continuation piece counts from its own known
    /// offset and the source rebuilds from the content factory whenever
    /// that offset lies behind its position.</summary>
    sealed class PieceSource(Func<HttpContent> factory) : IAsyncDisposable
    {
        Stream? _stream;
        long _position;
        HttpContent? _content;

        public async Task<int> ReadAsync(long offset, byte[] buffer, int count, CancellationToken ct)
        {
            // The source is rebuilt when none is open or when a non-seekable stream must go back.
            if (_stream is null || offset < _position && !_stream.CanSeek)
            {
                await DisposeAsync().ConfigureAwait(false);
                _content = factory();
                _stream = await _content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                _position = 0;
            }
            if (offset != _position)
            {
                if (_stream.CanSeek)
                {
                    _stream.Position = offset;
                }
                else
                {
                    // A non-seekable stream moves forward by reading and discarding up to 64 KiB
                    // at a time.
                    var skip = new byte[64 * 1024];
                    while (_position < offset)
                    {
                        var chunk = await _stream.ReadAsync(skip.AsMemory(0, (int)Math.Min(skip.Length, offset - _position)), ct).ConfigureAwait(false);
                        if (chunk == 0) throw new IOException("The prepared body ended early.");
                        _position += chunk;
                    }
                }
                _position = offset;
            }
            var filled = 0;
            // The piece is filled completely. A stream that ends short throws instead of sending a
            // partial piece.
            while (filled < count)
            {
                var chunk = await _stream.ReadAsync(buffer.AsMemory(filled, count - filled), ct).ConfigureAwait(false);
                if (chunk == 0) throw new IOException("The prepared body ended early.");
                filled += chunk;
            }
            _position += filled;
            return filled;
        }

        public async ValueTask DisposeAsync()
        {
            if (_stream is not null) await _stream.DisposeAsync().ConfigureAwait(false);
            _content?.Dispose();
            // Nulling these makes the next read rebuild from the factory.
            _stream = null;
            _content = null;
        }
    }
}
