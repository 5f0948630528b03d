using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using VellaTor.Core.NetworkFallback;

namespace VellaTor.Core.Transfers;

public sealed partial class ManualTransferE2eHttpHandler
{
    /// <summary>Largest listing body projected.</summary>
    private const int MaxListingBytes = 4 * 1024 * 1024;

    /// <summary>Resumed ranges allowed for one download after its body stalled.</summary>
    private const int MaxDownloadResumes = 3;

    /// <summary>
    /// The manual-transfer E2E boundary for an app that speaks the plain relay API: uploads must
    /// already be encrypted, listings and offers come back with names, sizes and notes opened
    /// locally (rows this device cannot open are refused or dropped, never shown raw), accept and
    /// ack carry this device's signed claim or receipt, and downloads are decrypted before the
    /// caller sees a byte. Every other request passes through unchanged.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var path = request.RequestUri?.AbsolutePath ?? string.Empty;
        // The batch v2 incoming listing carries manifests whose slots open like listed rows.
        var batchListing = request.Method == HttpMethod.Get && MatchesPath(path, "manual-transfer-batches", "v2", "incoming");
        if (!batchListing && (!IsManualPath(path, "/manual-transfers") || IsManualPath(path, "/manual-transfers/e2e")))
            return await _transport.SendAsync(request, cancellationToken).ConfigureAwait(false);

        var control = OuterControl(request);
        try
        {
            if (request.Method == HttpMethod.Post && MatchesPath(path, "manual-transfers"))
            {
                // Only an upload that already carries its encrypted admission may leave this device.
                ManualTransferE2eProtocol.Require(
                    request.Headers.Contains("X-VellaTor-Manual-E2E") &&
                    request.Headers.Contains("X-VellaTor-Manual-Admission"),
                    "manual_e2e_plaintext_upload_forbidden");
                return await _transport.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }

            if (batchListing || request.Method == HttpMethod.Get && MatchesPath(path, "manual-transfers", "incoming"))
                return await ListingAsync(request, control, ListingKind.Incoming, cancellationToken).ConfigureAwait(false);
            if (request.Method == HttpMethod.Get && MatchesPath(path, "manual-transfers", "offers"))
                return await ListingAsync(request, control, ListingKind.Offers, cancellationToken).ConfigureAwait(false);
            if (request.Method == HttpMethod.Get && MatchesPath(path, "manual-transfers", "sent"))
                return await ListingAsync(request, control, ListingKind.Sent, cancellationToken).ConfigureAwait(false);

            if (TransferAction(path) is { } action)
            {
                var id = ManualTransferE2eProtocol.Id(Uri.UnescapeDataString(action.Id));
                switch (action.Action)
                {
                    case "accept" when request.Method == HttpMethod.Post:
                        request.Headers.Remove(ManualTransferE2eProtocol.ClaimHeader);
                        request.Headers.Add(ManualTransferE2eProtocol.ClaimHeader,
                            await _client.AcceptProofAsync(control, id, cancellationToken).ConfigureAwait(false));
                        return await _transport.SendAsync(request, cancellationToken).ConfigureAwait(false);
                    case "ack" when request.Method == HttpMethod.Post:
                        request.Headers.Remove("X-VellaTor-Manual-Receipt");
                        request.Headers.Add("X-VellaTor-Manual-Receipt",
                            await _client.ReceiptAsync(control, id, cancellationToken).ConfigureAwait(false));
                        return await _transport.SendAsync(request, cancellationToken).ConfigureAwait(false);
                    case "download" when request.Method == HttpMethod.Get:
                        return await DownloadAsync(request, control, id, cancellationToken).ConfigureAwait(false);
                }
            }

            return await _transport.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (ManualTransferE2eHttpException error)
        {
            return Failure(error.Status, error.Code, request, error.AccountScope);
        }
        catch (ManualTransferE2eException error) when (!cancellationToken.IsCancellationRequested)
        {
            return Failure(HttpStatusCode.Conflict, error.Code, request, error.AccountScope);
        }
        catch (ManualTransferLocalStorageException error) when (!cancellationToken.IsCancellationRequested)
        {
            ReportLocalStorage(error);
            return Failure(HttpStatusCode.InsufficientStorage, "manual_e2e_local_storage_failed", request);
        }
    }

    private enum ListingKind
    {
        Incoming,
        Offers,
        Sent,
    }

    /// <summary>
    /// Inner E2E control requests go through the same transport and carry the outer request's
    /// authorization, device and client-identity headers, nothing else.
    /// </summary>
    private ManualTransferControl OuterControl(HttpRequestMessage outer) => async (factory, ct) =>
    {
        _client.CheckCurrent(ct);
        var inner = factory();
        foreach (var (name, values) in outer.Headers)
        {
            if (name.Equals("Authorization", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("X-Device", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("X-VellaTor-Client", StringComparison.OrdinalIgnoreCase))
            {
                inner.Headers.Remove(name);
                inner.Headers.TryAddWithoutValidation(name, values);
            }
        }
        var response = await _transport.SendAsync(inner, ct).ConfigureAwait(false);
        _client.CheckCurrent(ct);
        return response;
    };

    private async Task<HttpResponseMessage> ListingAsync(HttpRequestMessage request, ManualTransferControl control,
        ListingKind kind, CancellationToken ct)
    {
        var response = await _transport.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return response;
        byte[] body;
        using (response)
            body = await ReadBoundedAsync(response.Content, MaxListingBytes, ct, response.RequestMessage?.RequestUri).ConfigureAwait(false);
        var root = JsonNode.Parse(body, documentOptions: new JsonDocumentOptions { MaxDepth = 32 });
        JsonArray? refused = null;
        switch (kind)
        {
            case ListingKind.Incoming:
                var rows = root as JsonArray ?? (root as JsonObject)?.Select(p => p.Value).OfType<JsonArray>().FirstOrDefault();
                if (rows is not null) refused = await ProjectIncomingListingAsync(rows, control, ct).ConfigureAwait(false);
                break;
            case ListingKind.Offers:
                await ProjectAsync(root, control, offers: true, ct).ConfigureAwait(false);
                break;
            case ListingKind.Sent:
                await ProjectSentListingAsync(root, control, ct).ConfigureAwait(false);
                break;
        }
        var projected = new HttpResponseMessage(response.StatusCode)
        {
            RequestMessage = request,
            Version = response.Version,
            Content = new StringContent(root?.ToJsonString() ?? "null", Encoding.UTF8, "application/json"),
        };
        if (refused is { Count: > 0 })
            projected.Headers.TryAddWithoutValidation(IncomingRefusedHeader, refused.ToJsonString());
        return projected;
    }

    /// <summary>
    /// Sent rows of this account's other devices are checked against the account key; this
    /// device's own rows are opened from local send state.
    /// </summary>
    private async Task ProjectSentListingAsync(JsonNode? root, ManualTransferControl control, CancellationToken ct)
    {
        var rows = root as JsonArray ?? (root as JsonObject)?.Select(p => p.Value).OfType<JsonArray>().FirstOrDefault();
        if (rows is null)
        {
            await ProjectAsync(root, control, offers: false, ct, sentListing: true).ConfigureAwait(false);
            return;
        }
        foreach (var item in rows.ToArray())
        {
            if (item is JsonObject row && IsOtherDevicesSentRow(row) &&
                await ProjectAccountSentRowAsync(row, ct).ConfigureAwait(false))
                continue;
            await ProjectAsync(item, control, offers: false, ct, sentListing: true).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Fetches the ciphertext into a private staging file (resuming by range when the body stalls
    /// after making progress), then decrypts it; the caller receives only the plaintext.
    /// </summary>
    private async Task<HttpResponseMessage> DownloadAsync(HttpRequestMessage request, ManualTransferControl control,
        string id, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        var received = await _client.LoadForDownloadAsync(control, id, ct).ConfigureAwait(false);
        var setup = clock.Elapsed;
        var wireLength = received.Envelope.Admission.WireLength;
        var uri = request.RequestUri;
        var directory = Path.Combine(Path.GetTempPath(), "vellator-manual-downloads");
        Directory.CreateDirectory(directory);
        Stream staged;
        try
        {
            staged = ManualTransferE2eClient.CreatePrivateDownload(Path.Combine(directory, Guid.NewGuid().ToString("N") + ".wire"));
        }
        catch (IOException error)
        {
            throw ManualTransferLocalStorageException.From(error, "stage the download");
        }
        await using var stagedWire = staged;
        TimeSpan? firstByte = null;
        string? etag = null;
        long offset = 0;
        var resumes = 0;
        var buffer = new byte[64 * 1024];
        while (true)
        {
            using var attempt = offset == 0
                ? CloneChunkDownloadRequest(request, 0, Math.Max(0, wireLength - 1), null, false)
                : CloneChunkDownloadRequest(request, offset, wireLength - 1, etag, true);
            if (offset == 0) attempt.Headers.Range = null;
            HttpResponseMessage response;
            using (var headers = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                headers.CancelAfter(TspuTransportBudget.IsActiveFor(uri) || HeaderStalls.ContainsKey(uri?.GetLeftPart(UriPartial.Authority) ?? "")
                    ? LatchedWindowHeaderTimeout
                    : UnlatchedHeaderBudget(request));
                try
                {
                    response = await _transport.SendAsync(attempt, headers.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    NoteHeaderStall(uri);
                    Observe(ManualTransferPayloadStage.Download, ManualTransferPayloadFailureKind.Transport);
                    return Failure(HttpStatusCode.GatewayTimeout, "manual_e2e_download_stalled", request);
                }
            }
            ClearHeaderStall(uri);
            using (response)
            {
                if (response.StatusCode == HttpStatusCode.Gone)
                    Observe(ManualTransferPayloadStage.Download, ManualTransferPayloadFailureKind.Gone);
                if (!response.IsSuccessStatusCode) return Failure(response.StatusCode, "manual_e2e_download_failed", request);
                ManualTransferE2eProtocol.Require(
                    offset == 0 ? response.StatusCode == HttpStatusCode.OK
                        : response.StatusCode == HttpStatusCode.PartialContent &&
                          response.Content.Headers.ContentRange is { From: { } from } && from == offset,
                    "manual_e2e_download_binding_invalid");
                etag ??= response.Headers.ETag?.Tag;
                firstByte ??= clock.Elapsed;
                var start = offset;
                try
                {
                    await using var body = new TspuSlidingReadStream(
                        await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false),
                        TspuTransportBudget.BulkStreamIdleTimeout, true, uri, true);
                    int read;
                    while ((read = await body.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    {
                        ManualTransferE2eProtocol.Require(offset + read <= wireLength, "manual_e2e_download_binding_invalid");
                        await WriteStagedAsync(stagedWire, buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        offset += read;
                    }
                }
                catch (IOException error) when (error is not ManualTransferLocalStorageException && !ct.IsCancellationRequested)
                {
                    // A stalled body that still made progress resumes from where it stopped, once
                    // the relay has named the entity it is serving.
                    if (offset - start <= 0 || etag is null || ++resumes > MaxDownloadResumes)
                    {
                        Observe(ManualTransferPayloadStage.Download, ManualTransferPayloadFailureKind.Transport);
                        return Failure(HttpStatusCode.BadGateway, "manual_e2e_download_stalled", request);
                    }
                    continue;
                }
            }
            if (offset != wireLength)
            {
                Observe(ManualTransferPayloadStage.Verify, ManualTransferPayloadFailureKind.Integrity);
                throw new ManualTransferE2eException("manual_e2e_download_binding_invalid");
            }
            break;
        }

        await stagedWire.FlushAsync(ct).ConfigureAwait(false);
        stagedWire.Position = 0;
        FileStream plain;
        try
        {
            plain = await _client.DecryptDownloadAsync(stagedWire, received, ct).ConfigureAwait(false);
        }
        catch (System.Security.Cryptography.CryptographicException) when (!ct.IsCancellationRequested)
        {
            Observe(ManualTransferPayloadStage.Decrypt, ManualTransferPayloadFailureKind.Authentication);
            throw;
        }
        ReportSlowDownload(setup, firstByte ?? clock.Elapsed, clock.Elapsed, wireLength);
        var content = new StreamContent(plain);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        content.Headers.ContentLength = received.Logical.Length;
        var result = new HttpResponseMessage(HttpStatusCode.OK) { RequestMessage = request, Content = content };
        result.Headers.TryAddWithoutValidation("X-Content-Hash", received.Logical.Hash);
        return result;
    }

    private void Observe(ManualTransferPayloadStage stage, ManualTransferPayloadFailureKind kind)
    {
        try { _observePayloadFailure?.Invoke(new ManualTransferPayloadDiagnostic(stage, kind)); }
        catch { }
    }
}
