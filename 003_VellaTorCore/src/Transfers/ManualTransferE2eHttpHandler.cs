using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.NetworkFallback;

namespace VellaTor.Core.Transfers;

public sealed partial class ManualTransferE2eHttpHandler : HttpMessageHandler
{
    public const string IncomingRefusedHeader = "X-VellaTor-Incoming-Refused";

    // Enough to name a failure batch precisely; a larger set means the server
    // side is broken, and the poll already aggregates it into one diagnostic
    // sample. Capping the report keeps that one sample from carrying an
    // unbounded transfer-id list.
    private const int MaxReportedIncomingRefusals = 50;

    // The relay names an expired offer as a gone offer so the receiver cleans
    // it up rather than retrying. It shares its code with the per-row refusal
    // below; the projection must keep the two apart.
    public const string OfferGoneCode = "manual_e2e_participant_unavailable";

    public ManualTransferE2eHttpHandler(
        ManualTransferE2eClient client,
        HttpMessageHandler? transport = null) : this(client, transport, null) { }

    /// <summary>The pooled transport, with payload failures told to <paramref name="onPayloadFailure"/>.</summary>
    public ManualTransferE2eHttpHandler(
        ManualTransferE2eClient client,
        Action<ManualTransferPayloadDiagnostic> onPayloadFailure,
        HttpMessageHandler? transport = null) : this(client, transport, onPayloadFailure) { }

    public ManualTransferE2eHttpHandler(
        ManualTransferE2eClient client,
        HttpMessageHandler? transport,
        Action<ManualTransferPayloadDiagnostic>? observePayloadFailure)
    {
        _client = client;
        _observePayloadFailure = observePayloadFailure;
        // Only a caller-given handler is wrapped, and this invoker is owned. HttpMessageInvoker
        // disposes its handler by default, so disposing this handler also disposes the caller's
        // transport. The shared pooled invoker is never disposed.
        _transport = transport is null
            ? PooledTransport
            : new HttpMessageInvoker(transport);
        _ownsTransport = transport is not null;
    }

    private TimeSpan UnlatchedHeaderBudget(HttpRequestMessage request)
    {
        // Scaled to the request's own idle bound (a third of it), and never
        // above the unlatched window.
        TimeSpan? idle = TransferProgressDeadlineHandler.IdleBound(request);
        // With a 9-minute idle bound, a third is 3 minutes and is used. With 30 minutes, a third
        // is 10 minutes, so the 5-minute window applies. A missing or infinite bound also falls
        // back to the window.
        TimeSpan result = idle is { } bound && bound != Timeout.InfiniteTimeSpan &&
                          bound / 3 < UnlatchedWindowHeaderTimeout
            ? bound / 3
            : UnlatchedWindowHeaderTimeout;
        return result;
    }

    /// <summary>
    /// Redirects are not followed, so a 3xx reaches the caller. Pooled connections are reused for
    /// at most 15 minutes.
    /// </summary>
    private static readonly HttpMessageInvoker PooledTransport = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        PooledConnectionIdleTimeout = TimeSpan.FromMinutes(5),
        PooledConnectionLifetime = TimeSpan.FromMinutes(15),
        ConnectTimeout = TimeSpan.FromSeconds(20),
    });

    // A blocked TCP socket only fails the read calls on that socket, so a
    // replacement forced after the stall still waits on the old one. The
    // short window applies only while this relay authority has a
    // remembered stall; a clean source keeps the long chunk budget.
    internal static readonly TimeSpan HeaderStallMemory = TimeSpan.FromMinutes(10);

    // Keyed by authority so a relay blocked only on the short second window
    // cannot shorten later calls to an unrelated relay's desktop listener.
    private static readonly ConcurrentDictionary<string, long> HeaderStalls =
        new(StringComparer.OrdinalIgnoreCase);

    // Bounded key space: the identifying fields come straight off the wire.
    // A refused row stays listed and is re-reported on every poll, so a seen
    // set keeps the diagnostic stream and the local capture sink from filling
    // with duplicates while the row still has nothing actionable to offer.
    private static readonly ConcurrentDictionary<string, byte> ReportedRowRefusals =
        new(StringComparer.Ordinal);

    private readonly ManualTransferE2eClient _client;
    private readonly HttpMessageInvoker _transport;
    private readonly bool _ownsTransport;
    private readonly Action<ManualTransferPayloadDiagnostic>? _observePayloadFailure;

    public TimeSpan SlowDownloadThreshold { get; init; } = TimeSpan.FromSeconds(20);

    internal long ResumeWindowBytes { get; init; } = 4L * 1024 * 1024;

    // Latched window: the header budget for a source with a remembered stall.
    internal TimeSpan LatchedWindowHeaderTimeout { get; init; } = TspuTransportBudget.DefaultChunkTimeout;

    // Unlatched window: only the budget the whole-file GET always had, long
    // enough for the relay to bind and deliver a stored part.
    internal TimeSpan UnlatchedWindowHeaderTimeout { get; init; } = TimeSpan.FromMinutes(5);

    internal TimeSpan RefusalBodyTimeout { get; init; } = TspuTransportBudget.DefaultStreamIdleTimeout;

    private static void NoteHeaderStall(Uri? uri)
    {
        // Relative and loopback URIs are never remembered, so a local listener never shortens any
        // budget.
        if (uri is null || !uri.IsAbsoluteUri || uri.IsLoopback) return;
        string authority = uri.GetLeftPart(UriPartial.Authority);
        // TickCount64 is monotonic, so a wall-clock change cannot stretch or shrink the memory
        // window.
        long now = Environment.TickCount64;
        // A stall on one socket proves little on its own; a second stall on
        // the same authority within the memory window is recorded as a
        // stream stall.
        if (HeaderStalls.TryGetValue(authority, out long first) &&
            now - first < (long)HeaderStallMemory.TotalMilliseconds)
        {
            // The entry is removed once the stream stall is recorded, so each recorded stall needs
            // a fresh pair. With stalls at 0, 4 and 6 minutes, the second records a stall and the
            // third starts a new window.
            HeaderStalls.TryRemove(authority, out _);
            TspuTransportBudget.RecordStreamStall(uri);
            return;
        }
        // This is either the first stall or the old entry is outside the window, so the timestamp
        // is overwritten and the window restarts here.
        HeaderStalls[authority] = now;
    }

    private static void ClearHeaderStall(Uri? uri)
    {
        if (uri is not null && uri.IsAbsoluteUri)
            HeaderStalls.TryRemove(uri.GetLeftPart(UriPartial.Authority), out _);
    }

    internal static void ResetHeaderStallsForTesting()
    {
        // The stall memory is static and shared by every handler instance, so tests must clear it
        // between runs.
        HeaderStalls.Clear();
    }

    private void ReportSlowDownload(TimeSpan setup, TimeSpan firstByte, TimeSpan total, long bytes)
    {
        // setup and firstByte are offsets from the start. With 2 s, 7 s and 25 s, the split is
        // 2.0, 5.0 and 18.0 seconds.
        if (total < SlowDownloadThreshold) return;
        var setupSeconds = setup.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture);
        var requestToHeaders = (firstByte - setup).TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture);
        var bodyAndDecrypt = (total - firstByte).TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture);
        // 1048576 bytes is one MiB, so 5242880 bytes prints "5.0".
        var mib = (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture);
        var totalSeconds = total.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture);
        var diag =
            "[RECV] slow manual-transfer download: setup " + setupSeconds +
            "s, request-to-headers " + requestToHeaders +
            "s, body+decrypt " + bodyAndDecrypt + "s for " + mib +
            " MiB (total " + totalSeconds + "s)";
        // A throwing local sink cannot fail the download.
        try { Telemetry.LocalDiagSink?.Invoke(diag); }
        catch { }
        // The notice rounds to whole seconds, while the local line keeps one decimal.
        Telemetry.CaptureNotice(
            "A manual-transfer download was slow: setup " +
            setup.TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + "s, request-to-headers " +
            (firstByte - setup).TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + "s, body+decrypt " +
            (total - firstByte).TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + "s for " +
            (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MiB.",
            "manual-transfer",
            ["manual-transfer-slow-download"]);
    }

    // Test hook: receives the fields of each reported incoming-row refusal.
    internal Action<string[]>? IncomingRowNoticeForTest { get; init; }

    // Removes the rows a device cannot open from the incoming listing it
    // renders. One device refusing is not a reason to hide the listing from
    // the account's other devices, which can open the same rows: each
    // refusal is reported once and its scalar fields are returned, so the
    // absence is data for the consumer, never an invented row.
    private async Task<JsonArray> ProjectIncomingListingAsync(
        JsonArray rows,
        ManualTransferControl control,
        CancellationToken ct)
    {
        var refused = new JsonArray();
        // The loop walks a copy because rows.Remove below changes the array during the walk.
        foreach (var item in rows.ToArray())
        {
            try
            {
                await ProjectAsync(item, control, false, ct);
            }
            catch (Exception ex) when (IncomingRowRefusalCode(ex) is { } code)
            {
                rows.Remove(item);
                // The cap bounds only the returned list. Rows past the cap, and refused items that
                // are not objects, are still removed and still reported.
                if (refused.Count < MaxReportedIncomingRefusals &&
                    item is JsonObject refusedRow)
                {
                    refused.Add(RefusedIncomingRow(refusedRow, code));
                }
                // Every refusal reaches the reporter; duplicates are dropped there by key, not
                // here.
                ReportIncomingRowRefusal(code, ex);
            }
        }
        // Once a poll refuses nothing, earlier incoming refusals may be
        // reported again should they come back.
        if (refused.Count == 0)
        {
            // The keys are snapshotted before removal. Only incoming keys are cleared; offer,
            // own-sent and account-sent keys stay for the life of the process.
            foreach (var queuedKey in ReportedRowRefusals.Keys.ToArray())
            {
                if (queuedKey.StartsWith("incoming|", StringComparison.Ordinal))
                {
                    ReportedRowRefusals.TryRemove(queuedKey, out _);
                }
            }
        }
        return refused;
    }

    // Copies the refused row's scalar fields. The envelope, digest, note and
    // any earlier refusal mark are left out, so no consumer can read E2E
    // state through it.
    private static JsonObject RefusedIncomingRow(JsonObject row, string code)
    {
        JsonObject refused = new();
        foreach ((string name, JsonNode? value) in row)
        {
            if (name is "e2e" or "e2eDigest" or "noteText" or "e2eRefusal")
            {
                continue;
            }
            // Only scalar values are copied, so nested objects and arrays are dropped too.
            // DeepClone is needed because a System.Text.Json node can have only one parent, and
            // the original still belongs to the row.
            if (value is JsonValue) refused[name] = value.DeepClone();
        }
        // This is set after the copy loop, so it always replaces any mark the row already had.
        refused["e2eRefusal"] = code;
        return refused;
    }

    private void ReportIncomingRowRefusal(string code, Exception ex)
    {
        // A legacy row is still removed and listed as refused; it is only kept out of the
        // diagnostics.
        if (code == "manual_e2e_legacy_transfer_expired")
        {
            // Pre-E2E rows carry no confidential account to reject; the
            // valid plain rows still offer.
            return;
        }

        (string httpStatus, string relayCode) = RowRefusalDetail(ex);
        string kind = ex is ManualTransferE2eException ? "e2e" : ex.GetType().Name;
        // No id in the key or the message: a failure batch can be many
        // rows, and one notice per distinct cause keeps the cost bounded.
        string key = "incoming|" + code + "|" + kind + "|" + httpStatus + "|" + relayCode;
        // TryAdd is atomic, so concurrent polls report a given cause once. With no id in the key,
        // ten rows failing the same way give one notice.
        if (!ReportedRowRefusals.TryAdd(key, 0))
        {
            return;
        }

        string[] fields =
        [
            "incoming-row-e2e-refused",
            code,
            kind,
            httpStatus,
            relayCode,
        ];
        // The hook runs only on a first report, and a throwing hook cannot stop the notice.
        try { IncomingRowNoticeForTest?.Invoke(fields); }
        catch { }
        Telemetry.CaptureNotice(
            $"An incoming transfer could not be opened on this device (code={code} kind={kind} http={httpStatus} relay={relayCode}); " +
            "it is left out of the incoming poll and shown as stuck, so the other transfers still arrive.",
            "manual-transfer",
            fields);
    }

    // The incoming-path counterpart of OfferRowRefusalCode: which row-scoped
    // refusals keep a transfer off the incoming listing. A device-scoped
    // fault hides nothing, and every other case resolves exactly as it does
    // on the offer path, so the two paths share one vocabulary.
    public static string? IncomingRowRefusalCode(Exception ex)
    {
        // Returning null lets the exception escape the catch filter, so a device-scoped or local
        // key and state fault aborts the whole incoming poll instead of removing rows.
        if (ManualTransferE2eClient.IsDeviceScoped(ex) ||
            (ex is ManualTransferE2eException { Code:
                "manual_e2e_local_key_unavailable" or
                "manual_e2e_local_key_missing" or
                "manual_e2e_local_state_unavailable" }))
        {
            return null;
        }
        return OfferRowRefusalCode(ex);
    }

    private bool IsOtherDevicesSentRow(JsonObject row)
    {
        string? senderDevice = row["senderDeviceId"] is JsonValue value &&
                               value.TryGetValue<string>(out var sender)
            ? sender
            : null;
        // True only when the sender device is named, the row is not a batch manifest, and the
        // device differs from this one by ordinal compare.
        return !string.IsNullOrWhiteSpace(senderDevice) &&
               row["slots"] is null &&
               !string.Equals(senderDevice, _client.DeviceId, StringComparison.Ordinal);
    }

    private async Task<bool> ProjectAccountSentRowAsync(JsonObject row, CancellationToken ct)
    {
        ManualTransferE2eProtocol.Require(row["originalFileName"] is not null && row["sizeBytes"] is not null,
            "manual_e2e_row_binding_invalid");
        if (row["e2e"] is not JsonObject)
        {
            // A missing status counts as pending, so a plain pending row is refused as an expired
            // legacy transfer.
            var legacyStatus = row["status"]?.GetValue<string>() ?? "pending";
            ManualTransferE2eProtocol.Require(legacyStatus != "pending", "manual_e2e_legacy_transfer_expired");
            row["noteText"] = null;
            // When PlainLength gives no value, the wire size stays.
            if (ManualTransferBatchLimits.PlainLength(row["sizeBytes"]!.GetValue<long>()) is { } legacySize)
                row["sizeBytes"] = legacySize;
            return true;
        }
        ManualTransferKeyEnvelope envelope =
            RequireEnvelopeShape(row["e2e"].Deserialize<ManualTransferKeyEnvelope>(ManualTransferE2eProtocol.Json));
        var admission = envelope.Admission;
        ManualTransferContext context = admission.Context;

        if (context.SenderAccount == _client.Participant &&
            context.SenderDeviceBinding == ManualTransferE2eProtocol.DeviceBinding(
                _client.Relay,
                _client.Participant,
                _client.DeviceId,
                context.OperationId))
        {
            // False tells the caller this is this device's own send, not another device's.
            return false;
        }

        // This path accepts only the single-row form: batchId must be absent. A missing batchIndex
        // reads as -1 and must match the context. The row's hash is lowercased before the compare,
        // and a missing e2eDigest defaults to the computed digest.
        ManualTransferE2eProtocol.Require(row["originalFileName"]!.GetValue<string>() == context.FileName &&
                row["sizeBytes"]!.GetValue<long>() == admission.WireLength &&
                row["contentHash"]?.GetValue<string>().ToLowerInvariant() == admission.WireHash &&
                (row["e2eDigest"]?.GetValue<string>() ?? admission.Digest()) == admission.Digest() &&
                row["batchId"] is null &&
                (row["batchIndex"]?.GetValue<int>() ?? -1) == context.BatchIndex,
            "manual_e2e_row_binding_invalid");

        bool verified = await _client.VerifyAccountSentAsync(envelope, ct);
        // An unverified row is still listed, returning true with the note cleared. The notice is
        // sent once per process.
        if (!verified &&
            ReportedRowRefusals.TryAdd("account-sent|manual_e2e_sender_key_changed", 0))
        {
            Telemetry.CaptureNotice(
                "A send made from another device of this account was signed under an earlier account key; it is listed with relay-visible fields only.",
                "manual-transfer",
                ["account-sent-row-earlier-key"]);
        }
        // The note is cleared even for a verified row; only the size is adjusted.
        row["noteText"] = null;
        if (ManualTransferBatchLimits.PlainLength(admission.WireLength) is { } size)
            row["sizeBytes"] = size;
        return true;
    }

    private async Task ProjectAsync(
        JsonNode? node,
        ManualTransferControl control,
        bool offers,
        CancellationToken ct,
        bool sentListing = false)
    {
        if (node is JsonArray array)
        {
            foreach (var item in array) await ProjectAsync(item, control, offers, ct, sentListing);
            return;
        }

        if (node is not JsonObject row) return;
        // A manifest announces its protocol and, for version 2, its slot list.
        if (row["protocolVersion"]?.GetValue<int>() == 2 &&
            row["slots"] is JsonArray slots)
        {
            await ProjectBatchSlotsAsync(row, slots, control, offers, ct);
            return;
        }
        // An object without id, name and size is treated as a container, and its property values
        // are walked. For example, in {"items":[...]} each item is projected.
        if (row["originalFileName"] is null || row["sizeBytes"] is null || row["id"] is null)
        {
            foreach (var property in row.ToArray()) await ProjectAsync(property.Value, control, offers, ct, sentListing);
            return;
        }

        string id = row["id"]!.GetValue<string>();
        string status = row["status"]?.GetValue<string>() ?? "pending";
        // Offer polling may not let one unopenable row hide the rest. Only
        // the row-scoped refusals named by OfferRowRefusalCode are converted;
        // device, cancellation and unclassified wire errors still abort the
        // poll, so a planted failure is never a per-row skip. Listing polls
        // stay fail-fast for the same reason: _sent rows must not disappear.
        if (offers)
        {
            try
            {
                // The offer path always projects as a non-listing, so the orphan fallback below
                // never applies to offers.
                await ProjectRowAsync(row, id, status, control, offers, ct, sentListing: false);
            }
            catch (Exception ex) when (OfferRowRefusalCode(ex) is { } refusalCode)
            {
                MarkRefused(row, refusalCode, ex);
            }
            return;
        }
        await ProjectRowAsync(row, id, status, control, offers, ct, sentListing);
    }

    private async Task ProjectRowAsync(
        JsonObject row,
        string id,
        string status,
        ManualTransferControl control,
        bool offers,
        CancellationToken ct,
        bool sentListing = false)
    {
        ManualTransferEncryptedManifest? logical = null;
        if (row["e2e"] is JsonObject e2e)
        {
            ManualTransferKeyEnvelope envelope = RequireEnvelopeShape(e2e.Deserialize<ManualTransferKeyEnvelope>(ManualTransferE2eProtocol.Json));
            var admission = envelope.Admission;
            var context = admission.Context;
            ManualTransferE2eProtocol.Require(row["originalFileName"]!.GetValue<string>() == context.FileName
                    && row["sizeBytes"]!.GetValue<long>() == admission.WireLength
                    && row["contentHash"]?.GetValue<string>().ToLowerInvariant() == admission.WireHash
                    && (row["e2eDigest"]?.GetValue<string>() ?? admission.Digest()) == admission.Digest()
                    && (row["batchIndex"]?.GetValue<int>() ?? -1) == context.BatchIndex,
                "manual_e2e_row_binding_invalid");

            bool sentByCurrentDevice = context.SenderAccount == _client.Participant &&
                                       context.SenderDeviceBinding == ManualTransferE2eProtocol.DeviceBinding(
                                           _client.Relay, _client.Participant, _client.DeviceId, context.OperationId);
            if (sentByCurrentDevice)
            {
                var sent = _client.LocalSent(context.OperationId);
                // Outside a listing, a missing local send state refuses the row instead of
                // projecting it.
                if (sent is null && sentListing)
                {
                    // A listing projection reveals only what the envelope
                    // already signs under the account key: the relay-facing
                    // name, size and hash, the row's own hash, no note. A
                    // full opening still fails closed, and the UI cannot
                    // mistake the result for an openable local send.
                    bool verified = await _client.VerifyOwnOrphanSentAsync(id, envelope, ct);
                    ProjectOrphanedOwnSentRow(row, admission, verified);
                    return;
                }
                if (sent is null) throw new ManualTransferE2eException("manual_e2e_send_state_unavailable");
                // The relay's envelope must match the one stored at send time; any other envelope
                // for this operation is refused.
                ManualTransferE2eProtocol.Require(sent.Envelope.Admission.Digest() == admission.Digest(), "manual_e2e_sent_row_changed");
                logical = sent.Logical;
                _client.ObserveSent(id, context.OperationId, admission.Digest(), status, ct);
            }
            else
            {
                // Offers open with FirstUsePreview trust and a listing with PinnedOnly, and the
                // listing flag is passed inverted as !offers.
                logical = (await _client.ReceiveMetadataAsync(
                    control, id, envelope, !offers, ct, OfferTrust(offers), allowMissingRelayId: true)).Logical;
            }
        }
        else if (status == "pending")
        {
            throw new ManualTransferE2eException("manual_e2e_legacy_transfer_expired");
        }
        else
        {
            // A row this device created opens from its local sent state, a
            // received row from its open state; the relay hit carries only
            // the shape and the confidential name is never placed into relay
            // JSON.
            logical = _client.LocalSentByTransfer(id, status, ct) ??
                      _client.LocalReceived(id);
            if (logical is null && sentListing &&
                ManualTransferBatchLimits.PlainLength(row["sizeBytes"]!.GetValue<long>()) is { } storedSize)
                // Only a listing projection falls back to the plain length;
                // an offer poll stays fail-closed for such rows.
                row["sizeBytes"] = storedSize;
        }
        // The relay's note is always replaced: with the opened note, or with null when nothing
        // opened.
        row["noteText"] = logical?.Note;
        if (logical is not null)
        {
            // Opened values replace the wire size and hash, including any plain-length fallback
            // above.
            row["sizeBytes"] = logical.Length;
            row["contentHash"] = logical.Hash;
        }
    }

    // Own transfers whose local opening state is gone keep no stored note
    // claim: the reporter surfaces only relay-signed fields.
    private static void ProjectOrphanedOwnSentRow(
        JsonObject row, ManualTransferAdmission admission, bool verified)
    {
        if (!verified &&
            ReportedRowRefusals.TryAdd("own-sent|manual_e2e_sender_key_changed", 0))
        {
            Telemetry.CaptureNotice(
                "A send made from this device, with its local send state gone, was signed under an earlier account key; it is listed with relay-visible fields only.",
                "manual-transfer",
                ["manual-e2e-own-sent-row-earlier-key"]);
        }
        row["noteText"] = null;
        if (ManualTransferBatchLimits.PlainLength(admission.WireLength) is { } size)
            row["sizeBytes"] = size;
        // This notice is sent once per process whether or not the signature verified; the
        // earlier-key notice has its own key.
        if (ReportedRowRefusals.TryAdd("own-sent|local-state-missing", 0))
        {
            Telemetry.CaptureNotice(
                "A send made from this device is still listed by the relay but its local send state is gone; it is listed with relay-visible fields only.",
                "manual-transfer",
                ["manual-e2e-own-sent-row-local-state-missing"]);
        }
    }

    // Projects each slot of a version 2 manifest row: its logical file name,
    // size, content hash and note, the same way a single-transfer row is
    // projected.
    private async Task ProjectBatchSlotsAsync(
        JsonObject manifest,
        JsonArray slots,
        ManualTransferControl control,
        bool offers,
        CancellationToken ct)
    {
        // A manifest without a string clientBatchId cannot bind its slots and is refused as a
        // whole.
        if (manifest["clientBatchId"]?.GetValue<string>() is not { } clientBatchId)
            throw new ManualTransferE2eException("manual_e2e_batch_projection_invalid");

        foreach (var slotNode in slots)
        {
            if (slotNode is not JsonObject slot)
                throw new ManualTransferE2eException("manual_e2e_batch_projection_invalid");
            // A slot that cannot be opened is marked refused on an offer poll
            // instead of aborting the listing: one stale or non-decodable
            // slot must not hide the account's other actionable offers,
            // exactly as the one-transfer-per-row projection handles a row.
            if (!offers)
            {
                await ProjectSlotAsync(slot, clientBatchId, control, offers, ct);
            }
            else
            {
                try
                {
                    await ProjectSlotAsync(slot, clientBatchId, control, offers, ct);
                }
                catch (Exception ex) when (OfferRowRefusalCode(ex) is { } refusalCode)
                {
                    // The envelope is removed before marking, so a refused slot carries no E2E
                    // state.
                    slot.Remove("e2e");
                    MarkRefused(slot, refusalCode, ex);
                }
            }
        }
    }

    private async Task ProjectSlotAsync(
        JsonObject slot,
        string clientBatchId,
        ManualTransferControl control,
        bool offers,
        CancellationToken ct)
    {
        // Index is required; a non-integer value throws from GetValue.
        if (slot["index"] is not { } indexNode)
        {
            throw new ManualTransferE2eException("manual_e2e_batch_projection_invalid");
        }

        int batchIndex = indexNode.GetValue<int>();
        string? transferId = slot["transferId"]?.GetValue<string>();
        // A missing state becomes empty, which is neither available nor terminal. Below it is
        // skipped without a transfer id or envelope, and with a transfer id it fails as
        // terminal_state_unavailable.
        string state = slot["state"]?.GetValue<string>() ?? "";
        // A v2 slot carries the batch-wire name, size and hash whether or not
        // the encrypted context is adoptable.
        string? wireName = slot["fileName"]?.GetValue<string>();
        long? wireSize = slot["sizeBytes"]?.GetValue<long?>();
        string? wireHash = slot["contentHash"]?.GetValue<string>();
        ManualTransferKeyEnvelope? envelope =
            slot["e2e"] is JsonObject e2e
                ? e2e.Deserialize<ManualTransferKeyEnvelope>(ManualTransferE2eProtocol.Json)
                : null;
        string? digest = slot["e2eDigest"]?.GetValue<string>();

        // A slot without a transfer id is left untouched unless it claims to be available, which
        // is refused as a legacy expiry.
        if (transferId is null)
        {
            if (state == "available")
            {
                throw new ManualTransferE2eException("manual_e2e_legacy_transfer_expired");
            }
            return;
        }

        if (envelope is null && digest is null)
        {
            if (state == "available")
            {
                throw new ManualTransferE2eException("manual_e2e_legacy_transfer_expired");
            }
            return;
        }

        // A slot with only a digest opens from the local projection this
        // device stored for the transfer; without one, a terminal slot stays
        // listed with its wire fields only.
        var localProjection = envelope is null
            ? _client.LocalProjectionByTransfer(transferId, ct)
            : null;
        if (envelope is null && localProjection is null)
        {
            // Only these terminal states may stay listed without an envelope. Their fileName keeps
            // the wire value and no note is shown.
            if (state is "withdrawn" or "expired" or "storage_lost")
            {
                slot["wireFileName"] = wireName;
                slot["wireSizeBytes"] = wireSize;
                slot["wireContentHash"] = wireHash;
                slot["noteText"] = null;
                return;
            }
            throw new ManualTransferE2eException("manual_e2e_terminal_state_unavailable");
        }

        // The envelope comes from the slot, or else from the stored local projection.
        envelope = RequireEnvelopeShape(envelope ?? localProjection!.Envelope);
        envelope.ValidateManifest();
        var admission = envelope.Admission;
        var context = admission.Context;
        // A missing slot digest defaults to the computed one, so only a digest the slot actually
        // carries can fail the compare.
        digest ??= admission.Digest();
        // The slot's own hash is lowercased before the compare. A slot whose signed context names
        // another relay, batch, index, name, size or digest is refused.
        ManualTransferE2eProtocol.Require(digest == admission.Digest()
                && context.ClientBatchId == clientBatchId
                && context.BatchIndex == batchIndex
                && context.FileName == wireName
                && admission.WireLength == wireSize
                && admission.WireHash == wireHash?.ToLowerInvariant()
                && context.Relay == _client.Relay,
            "manual_e2e_batch_row_binding_invalid");

        bool sentByCurrentDevice = context.SenderAccount == _client.Participant &&
                                   context.SenderDeviceBinding == ManualTransferE2eProtocol.DeviceBinding(
                                       _client.Relay, _client.Participant, _client.DeviceId, context.OperationId);
        ManualTransferEncryptedManifest logical;
        if (sentByCurrentDevice)
        {
            var sent = _client.LocalSent(context.OperationId);
            if (sent is null) throw new ManualTransferE2eException("manual_e2e_send_state_unavailable");
            ManualTransferE2eProtocol.Require(sent.Envelope.Admission.Digest() == admission.Digest(), "manual_e2e_sent_row_changed");
            logical = sent.Logical;
            _client.ObserveSent(
                transferId,
                context.OperationId,
                admission.Digest(),
                state,
                ct);
        }
        else if (localProjection is not null)
        {
            ManualTransferE2eProtocol.Require(localProjection.Envelope.Admission.Digest() == admission.Digest(),
                "manual_e2e_received_row_changed");
            logical = localProjection.Logical;
        }
        else
        {
            logical = (await _client.ReceiveMetadataAsync(
                control, transferId, envelope, !offers, ct, OfferTrust(offers), allowMissingRelayId: true)).Logical;
        }
        // The wire values were read before any writes, so the logical fields below can overwrite
        // fileName, sizeBytes and contentHash. The wire copies stay under wire* names, and the
        // digest is kept while the envelope is removed.
        slot["wireFileName"] = wireName;
        slot["wireSizeBytes"] = wireSize;
        slot["wireContentHash"] = wireHash;
        slot["e2eDigest"] = digest;
        slot.Remove("e2e");
        // The name comes from the signed context; size, hash and note come from the opened
        // manifest.
        slot["fileName"] = context.FileName;
        slot["sizeBytes"] = logical.Length;
        slot["contentHash"] = logical.Hash;
        slot["noteText"] = logical.Note;
    }

    // The relay envelope decodes with every field nullable; one gate before
    // the digest turns any missing field into the typed invalid-payload
    // refusal on both projection paths.
    private static ManualTransferKeyEnvelope RequireEnvelopeShape(ManualTransferKeyEnvelope? envelope)
    {
        var admission = envelope?.Admission;
        var context = admission?.Context;
        // Each field is checked, including an e2e value that decodes to null. Any gap becomes
        // invalid_payload before Digest is computed.
        if (envelope is null || admission is null || context is null ||
            envelope.Manifest is null ||
            admission.WireHash is null || admission.ManifestHash is null ||
            admission.EphemeralPublicKey is null || admission.WrappedKey is null ||
            admission.Signature is null ||
            context.Relay is null || context.OperationId is null ||
            context.SenderAccount is null || context.SenderDeviceBinding is null ||
            context.ReceiverAccount is null || context.ReceiverDevice is null ||
            context.SenderKeyId is null || context.SenderKeyHash is null ||
            context.ReceiverKeyId is null || context.ReceiverKeyHash is null ||
            context.ReceiverPublicHash is null ||
            context.ClientBatchId is null || context.FileName is null)
        {
            throw new ManualTransferE2eException("manual_e2e_invalid_payload");
        }
        return envelope;
    }

    // The only refusals that withhold a relay-listed row from the projection:
    // its own wire data does not decode, or a row-scoped refusal names the
    // row. Session rotation, account-scoped faults and everything
    // unclassified (I/O and transport failures) still abort the poll, so the
    // row filter never converts a transient failure into a dead listing.
    // This single vocabulary gates the skip and names the transfer's refusal
    // mark.
    public static string? OfferRowRefusalCode(Exception ex) => ex switch
    {
        ManualTransferE2eException { Code: "manual_e2e_session_changed" } => null,
        // An account-scoped failure is not the row's fault, so listing must
        // keep aborting instead of hiding other actionable offers.
        ManualTransferE2eException { AccountScoped: true } => null,
        ManualTransferE2eException e => e.Code,
        ManualTransferE2eHttpException { RowScoped: true, Status:
            HttpStatusCode.BadRequest or HttpStatusCode.NotFound or HttpStatusCode.Conflict or HttpStatusCode.Gone } e =>
            e.Code == OfferGoneCode ? e.Code : "manual_e2e_control_unavailable",
        ManualTransferE2eHttpException => null,
        // Corrupt row wire data is the typed E2E failure, unlike a genuine
        // I/O or transport exception, which stays unclassified and aborts.
        CryptographicException or JsonException or FormatException
            or InvalidDataException or InvalidOperationException
            => "manual_e2e_invalid_payload",
        _ => null,
    };

    // A refused offer row cannot be reported as ready; the transfer stays
    // but is marked so the UI surfaces a diagnostic instead of an Accept
    // prompt that would fail every time.
    private static void MarkRefused(JsonObject row, string code, Exception cause)
    {
        // Any earlier mark is replaced, and the note is cleared so nothing from an unopened
        // envelope is shown.
        row["e2eRefusal"] = code;
        row["noteText"] = null;
        // A gone offer is the normal expired-offer cleanup outcome and is
        // not a device-state signal, so it stays out of the diagnostic stream.
        var (httpStatus, relayCode) = RowRefusalDetail(cause);
        // Only the gone code is kept out; every other refusal code is reported.
        if (ReportsRowRefusal(code))
        {
            // Once per distinct (code, status, relay code) per process:
            // this path repeats on every offer poll.
            string key = $"{code}|{httpStatus}|{relayCode}";
            if (ReportedRowRefusals.TryAdd(key, 0))
            {
                Telemetry.CaptureNotice(
                    $"A contact's offer could not be read on this device (code={code} http={httpStatus} relay={relayCode}); " +
                    "it is listed without Accept.",
                    "manual-transfer",
                    ["offer-row-e2e-refused", code, httpStatus, relayCode]);
            }
        }
    }

    public static bool ReportsRowRefusal(string code) => code != OfferGoneCode;

    /// <summary>
    /// The status is the numeric code, such as "410". A non-HTTP cause reports ("local", "none").
    /// </summary>
    public static (string HttpStatus, string RelayCode) RowRefusalDetail(Exception cause) =>
        cause is ManualTransferE2eHttpException http
            ? (((int)http.Status).ToString(CultureInfo.InvariantCulture), BoundedRelayCode(http.Code))
            : ("local", "none");

    // The wire value comes straight from a response body of whatever relays
    // manual transfer traffic, so the diagnostic key reports a known set
    // plus an aggregate bucket instead of keying growth on relay output.
    private static string BoundedRelayCode(string? code) => code switch
    {
        OfferGoneCode or
        "manual_e2e_recipient_unavailable" or
        "manual_e2e_account_key_approval_required" or
        "manual_e2e_participant_binding_invalid" or
        "manual_e2e_key_epoch_invalid" or
        "manual_e2e_directory_invalid" or
        "manual_e2e_participant_invalid" or
        "manual_e2e_encoding_invalid" or
        "manual_e2e_metadata_invalid" => code,
        null => "none",
        _ => "other",
    };

    private static SenderTrust OfferTrust(bool offers) =>
        offers ? SenderTrust.FirstUsePreview : SenderTrust.PinnedOnly;

    /// <summary>
    /// SingleOrDefault throws when the header has more than one value, so a repeated header is not
    /// resolved by picking one.
    /// </summary>
    private static string? OneHeader(HttpResponseMessage response, string name) =>
        response.Headers.TryGetValues(name, out var values) ? values.SingleOrDefault() : null;

    /// <summary>
    /// "/manual-transfers" matches itself and "/manual-transfers/x", but not
    /// "/manual-transfers-old".
    /// </summary>
    private static bool IsManualPath(string path, string prefix) =>
        path.Equals(prefix, StringComparison.Ordinal) ||
        path.StartsWith(prefix + "/", StringComparison.Ordinal);

    // A null segment matches any non-empty segment.
    internal static bool MatchesPath(string path, params string?[] segments)
    {
        // "/manual-transfers/abc/download" matches ("manual-transfers", null, "download"). An
        // empty segment, as in "//download" or a trailing slash, never matches.
        if (!path.StartsWith('/')) return false;
        string[] parts = path[1..].Split('/');
        if (parts.Length != segments.Length) return false;
        for (int i = 0; i < segments.Length; i++)
        {
            if (parts[i].Length == 0) return false;
            string? expected = segments[i];
            if (expected is not null && !string.Equals(parts[i], expected, StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    internal static (string Id, string Action)? TransferAction(string path)
    {
        foreach (string action in new[] { "download", "ack", "accept" })
        {
            if (MatchesPath(path, "manual-transfers", null, action))
                return (path.Split('/')[2], action);
        }
        return null;
    }

    /// <summary>
    /// accountScoped is written only when a scope is given, so the body is {"error":code}
    /// otherwise.
    /// </summary>
    private static HttpResponseMessage Failure(
        HttpStatusCode status,
        string code,
        HttpRequestMessage request,
        bool? accountScope = null) =>
        new(status)
        {
            RequestMessage = request,
            Content = new StringContent(
                accountScope.HasValue
                    ? JsonSerializer.Serialize(new { error = code, accountScoped = accountScope.Value })
                    : JsonSerializer.Serialize(new { error = code }),
                Encoding.UTF8,
                "application/json"),
        };

    private static async Task<byte[]> ReadBoundedAsync(HttpContent content, int limit, CancellationToken ct, Uri? responseUri = null)
    {
        const int bufferSize = 8192;
        // A declared Content-Length over the limit is refused before any byte is read. A body
        // without a length, such as a chunked one, is bounded only by the loop below.
        ManualTransferE2eProtocol.Require(content.Headers.ContentLength is null || content.Headers.ContentLength <= limit, "manual_e2e_metadata_too_large");
        var rawStream = await content.ReadAsStreamAsync(ct);
        await using var _ = rawStream;
        // Only a network response gets the sliding idle bound; a loopback
        // stream carries no timer.
        TspuSlidingReadStream? sliding = responseUri is { IsAbsoluteUri: true } &&
                                         !responseUri.IsLoopback
            ? new TspuSlidingReadStream(
                rawStream,
                TspuTransportBudget.DefaultStreamIdleTimeout,
                overrideWallIdle: true,
                responseUri,
                failCloseWallIdle: true)
            : null;
        await using var _sliding = sliding;
        Stream stream = sliding ?? rawStream;
        using var result = new MemoryStream();
        byte[] buffer = new byte[bufferSize];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct)) != 0)
        {
            // Written as result.Length <= limit - read rather than adding, so the sum can never
            // overflow. With a limit of 65536, 60000 bytes held and 8192 just read, 60000 <= 57344
            // fails and the read is refused before the write. An empty body returns an empty
            // array.
            ManualTransferE2eProtocol.Require(result.Length <= limit - read, "manual_e2e_metadata_too_large");
            result.Write(buffer, 0, read);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Only local write failures become storage exceptions; they name the staging step.
    /// </summary>
    private static async ValueTask WriteStagedAsync(Stream stagedWire, ReadOnlyMemory<byte> bytes, CancellationToken ct)
    {
        try
        {
            await stagedWire.WriteAsync(bytes, ct);
        }
        catch (IOException ex) when (!ct.IsCancellationRequested)
        {
            throw ManualTransferLocalStorageException.From(ex, "stage the download");
        }
    }

    private static void ReportLocalStorage(ManualTransferLocalStorageException ex)
    {
        ManualTransferLocalStorageException.Report(ex);
    }

    private static HttpRequestMessage CloneChunkDownloadRequest(
        HttpRequestMessage source,
        long offset,
        long end,
        string? etag,
        bool forceCloseConnection)
    {
        var chunk = new HttpRequestMessage(HttpMethod.Get, source.RequestUri);
        // The request is rebuilt as a GET with no content. The range, condition and connection
        // headers are dropped so the chunk's own values replace them.
        foreach (var header in source.Headers)
        {
            if (!header.Key.Equals("Range", StringComparison.OrdinalIgnoreCase) &&
                !header.Key.Equals("If-Range", StringComparison.OrdinalIgnoreCase) &&
                !header.Key.Equals("Connection", StringComparison.OrdinalIgnoreCase))
            {
                chunk.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }
        // This runs before Range and If-Range are set, so those two values are the ones the chunk
        // carries.
        TspuTransportBudget.ConfigureChunkRequest(chunk, forceCloseConnection);
        chunk.Headers.Remove(ManualTransferE2eProtocol.LifetimeHeader);
        chunk.Headers.Add(ManualTransferE2eProtocol.LifetimeHeader, ManualTransferLifetimeSupport.ExtendedProfile);
        // Range ends are inclusive: 0 to 4194303 covers the first 4 MiB.
        chunk.Headers.Range = new RangeHeaderValue(offset, end);
        // The first chunk goes unconditioned. Later chunks carry If-Range, so a changed entity is
        // sent whole instead of as a mismatched part.
        if (offset > 0 && etag is not null)
        {
            chunk.Headers.IfRange = new RangeConditionHeaderValue(new EntityTagHeaderValue(etag));
        }
        return chunk;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && _ownsTransport)
        {
            _transport.Dispose();
        }
        base.Dispose(disposing);
    }
}
