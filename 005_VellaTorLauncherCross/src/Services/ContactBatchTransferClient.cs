/*
 * Talks to the contact-batch transfer endpoints under one path prefix, on top of
 * OwnBatchTransferClient, which sends requests, reads responses and parses backpressure codes. A
 * send starts with CheckEligibilityAsync. It either reuses an admission already bound to the
 * operation's manifest identity, or runs the daily admission, capability and preflight checks to
 * get size limits. Each item is then uploaded as multipart form data to the remote batch, and the
 * batch is committed or recalled. The crypto client given to the constructor supplies the base URL
 * and the admission and preflight lookups.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

sealed class ContactBatchTransferClient : OwnBatchTransferClient
{
    /// <summary>
    /// Code the server pairs with status 507 when staged storage is full. It is shared by
    /// IsCapacityRefusal and the backpressure reader.
    /// </summary>
    internal const string GlobalStagedCapCode = "global_staged_cap_exceeded";

    /// <summary>
    /// The status and the code must match as a pair, because &amp;&amp; binds tighter than ||. So
    /// 403 with the staged-cap code gives false, and only 403/relay_quota_exceeded or
    /// 507/staged-cap give true.
    /// </summary>
    internal static bool IsCapacityRefusal(HttpStatusCode status, string code)
        => status == HttpStatusCode.Forbidden && code == "relay_quota_exceeded"
            || status == HttpStatusCode.InsufficientStorage && code == GlobalStagedCapCode;

    protected override string? ReadRelayBackpressureCode(
        HttpStatusCode status,
        JsonElement body)
    {
        // A code recognised by the base class wins, so this override only adds the two capacity
        // refusals.
        if (base.ReadRelayBackpressureCode(status, body) is { } sharedCode)
            return sharedCode;
        // Only a body that is an object with exactly one string property named "code" qualifies.
        // For example, {"code":"relay_quota_exceeded","detail":"x"} has two properties and yields
        // null.
        if (body.ValueKind != JsonValueKind.Object
            || body.EnumerateObject().Count() != 1
            || !body.TryGetProperty("code", out var codeElement)
            || codeElement.ValueKind != JsonValueKind.String)
            return null;
        var code = codeElement.GetString();
        return IsCapacityRefusal(status, code!) ? code : null;
    }

    /// <summary>
    /// Every request path starts with this prefix, and ConfigureRequest compares against it.
    /// </summary>
    protected override string Prefix => "/manual-transfer-contact-batches/v1";

    private readonly ManualContactBatchE2eClient _crypto;

    internal ContactBatchTransferClient(
        ManualContactBatchE2eClient crypto,
        ManualTransferControl control,
        Action<CancellationToken> check)
        : base(crypto.BaseUrl, control, check)
        => _crypto = crypto;
    protected override void ConfigureRequest(
        HttpRequestMessage request,
        string path)
    {
        // The header goes only on a POST whose path is exactly the prefix. Item, commit and recall
        // paths are longer and get no header.
        if (request.Method == HttpMethod.Post && path == Prefix)
            request.Headers.Add(
                "X-VellaTor-Support-Proof-Interpretation",
                "registered-support-v1");
    }

    public async Task<ManualContactBatchOfferPage> SentHistoryAsync(
        string? cursor,
        CancellationToken ct)
    {
        // Asks for one page of at most 100 entries. The cursor is escaped and appended only when
        // one is given.
        var page = JsonSerializer.Deserialize<ManualContactBatchOfferPage>(
            await RequestJsonAsync(HttpMethod.Get, Prefix + "/sent?limit=100" +
                (cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor)), null, ct),
            ManualContactBatchProtocol.Json)
            ?? throw new InvalidDataException("Invalid contact history.");
        // Rejects a missing list, more than the 100 requested entries, or any null entry, so
        // callers can index the page without null checks.
        if (page.Batches is null || page.Batches.Count > 100 ||
            page.Batches.Any(static batch => batch is null))
            throw new InvalidDataException("Contact history limit exceeded.");
        return page;
    }

    public async Task<ManualContactBatchManifest> LoadManifestAsync(
        string batchId,
        CancellationToken ct)
    {
        // The batch id goes through ManualTransferE2eProtocol.Id before it becomes part of the
        // path.
        var json = await RequestJsonAsync(
            HttpMethod.Get,
            Prefix + "/" + ManualTransferE2eProtocol.Id(batchId),
            null,
            ct);
        var manifest = JsonSerializer.Deserialize<ManualContactBatchManifest>(
            json,
            ManualContactBatchProtocol.Json)
            ?? throw new InvalidDataException("Invalid contact batch manifest.");
        // The manifest is returned only if ValidateProjection accepts it; its exceptions propagate
        // to the caller.
        ManualContactBatchE2eClient.ValidateProjection(manifest);
        return manifest;
    }

    public override async Task<BatchSendLimits> CheckEligibilityAsync(
        BatchSendOperationSnapshot operation,
        CancellationToken ct)
    {
        // An operation that already carries a manifest identity may have been admitted on an
        // earlier attempt. The check below lets a resume skip preflight.
        if (operation.ManifestIdentity is not null)
        {
            var admitted = await _crypto.TryGetAdmittedBindingAsync(
                Control,
                operation.Destination.Id,
                operation.ClientBatchId,
                operation.ManifestIdentity,
                ct);
            if (admitted is not null)
            {
                // The stored create body is needed to recheck the frozen admission. Without it the
                // binding cannot be verified, so the code throws.
                var create = operation.CreateBody is { } body
                    ? JsonSerializer.Deserialize<ManualContactBatchCreate>(
                        body,
                        ManualContactBatchProtocol.Json)
                    : null;
                if (create is null)
                    throw new InvalidDataException("Missing frozen contact admission.");
                // The admission digest must equal the manifest identity. When a remote batch id is
                // already recorded, it must also match the admitted binding's batch id.
                ManualContactBatchProtocol.Require(
                    create.Admission!.Digest() == operation.ManifestIdentity
                    && (operation.RemoteBatchId is null ||
                        admitted.BatchId == operation.RemoteBatchId),
                    "contact_batch_admitted_binding_invalid");
                ManualContactBatchE2eClient.RequireAdmittedSelection(admitted, create.Selection);
                // For an admitted batch the limits are fixed: 100 items and no byte caps.
                // Preflight is skipped.
                return new BatchSendLimits(
                    100,
                    long.MaxValue,
                    long.MaxValue);
            }
            // A known remote batch with no admitted binding is an error and does not fall through
            // to a fresh admission.
            if (operation.RemoteBatchId is not null)
                throw new ManualTransferE2eException(
                    "contact_batch_admitted_binding_unknown");
        }
        // Fresh admission runs in order: daily admission, then required capabilities, then the
        // destination preflight. A failure at any step stops the later ones.
        await CheckDailyAdmissionAsync(operation, ct);
        await RequireCapabilitiesAsync(
            new[] { "manual-transfer-contact-batch-v1", "manual-transfer-e2e-v2" },
            ct);
        // Phase "Initial" requests Eligible trust; any other phase requests Offer.
        var preflight = await _crypto.GetPreflightAsync(
            Control,
            operation.Destination.Id,
            operation.Phase == "Initial" ? SenderTrust.Eligible : SenderTrust.Offer,
            ct);
        if (!preflight.Eligible)
            throw new ManualTransferE2eException("batch_contact_not_ready");
        return new BatchSendLimits(
            preflight.MaxItemsPerBatch,
            preflight.MaxWireBytesPerItem,
            preflight.MaxWireBytesPerBatch);
    }

    public override async Task<string?> UploadAsync(
        BatchSendOperationSnapshot operation,
        BatchSendItem item,
        IProgress<UploadByteProgress>? progress,
        CancellationToken ct)
    {
        // The envelope is parsed before any request is built, because its admission feeds the
        // admission header.
        var envelope = item.Envelope is { } envelopeBody
            ? JsonSerializer.Deserialize<ManualContactBatchEnvelope>(
                envelopeBody,
                ManualContactBatchProtocol.Json)
            : null;
        if (envelope is null) throw new InvalidDataException("Missing contact envelope.");
        // The request is built inside Control.Invoke, and cancellation is checked first.
        var response = await Control.Invoke(() =>
        {
            Check(ct);
            var stream = OpenPayload(item);
            var form = new MultipartFormDataContent();
            // If building the request fails, the form and the payload stream are disposed and the
            // error is rethrown. On success the returned request owns both.
            try
            {
                // Progress starts at 0 of WireLength, which must have a value here. The stream is
                // wrapped for progress only when a reporter exists.
                progress?.Report(new UploadByteProgress(0, item.WireLength!.Value));
                void Report(long sent)
                    => progress?.Report(new UploadByteProgress(
                        sent,
                        item.WireLength!.Value));
                form.Add(progress is null
                    ? new StreamContent(stream)
                    : new ProgressStreamContent(stream, item.WireLength!.Value, Report),
                    "file",
                    item.LogicalFileName);
                form.Add(new StringContent(item.ClientTransferId), "clientTransferId");
                form.Add(new StringContent(item.EnvelopeDigest), "admissionDigest");
                return new HttpRequestMessage(HttpMethod.Post,
                    BaseUrl + Prefix + "/" + operation.RemoteBatchId + "/items/" + item.Index)
                {
                    Content = form,
                    Headers =
                    {
                        { "X-VellaTor-Manual-E2E", "2" },
                        {
                            "X-VellaTor-Manual-Admission",
                            ManualContactBatchProtocol.Header(envelope.Admission!)
                        }
                    }
                };
            }
            catch
            {
                form.Dispose();
                stream.Dispose();
                throw;
            }
        }, ct);
        try
        {
            // The response body read is bounded by the 65536 argument. After a successful read,
            // progress is reported as complete, for example 5000 of 5000.
            var json = await ReadResponseAsync(response, ct, 65536);
            progress?.Report(new UploadByteProgress(
                item.WireLength!.Value,
                item.WireLength.Value));
            // Returns the server's transferId, or null when the response has none.
            return json.TryGetProperty("transferId", out var id) ? id.GetString() : null;
        }
        finally { response?.Dispose(); }
    }

    /// <summary>
    /// The batch id is escaped. The optional manifest identity is sent in the body, and is
    /// serialized even when null.
    /// </summary>
    public override async Task RecallRemoteAsync(
        string remoteBatchId,
        string? manifestIdentity = null,
        CancellationToken cancellationToken = default)
        => await RequestJsonAsync(HttpMethod.Post,
            Prefix + "/" + Uri.EscapeDataString(remoteBatchId) + "/recall",
            JsonSerializer.SerializeToElement(new { manifestIdentity }), cancellationToken);

    /// <summary>
    /// Commit sends the operation's manifest identity so the server can match it against the
    /// admitted batch.
    /// </summary>
    public override async Task CommitAsync(BatchSendOperationSnapshot operation, CancellationToken ct)
        => await RequestJsonAsync(HttpMethod.Post,
            Prefix + "/" + operation.RemoteBatchId + "/commit",
            JsonSerializer.SerializeToElement(new { manifestIdentity = operation.ManifestIdentity }), ct);
}
