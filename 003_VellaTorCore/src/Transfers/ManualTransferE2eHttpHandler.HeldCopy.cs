using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Transfers;

namespace VellaTor.Core.Transfers;

/// <summary>End-to-end manual transfer wrapper for HttpClient and Refit callers.</summary>
public sealed partial class ManualTransferE2eHttpHandler : HttpMessageHandler
{
    void ReportSlowDownload(TimeSpan setup, TimeSpan firstByte, TimeSpan total, long bytes)
    {
        // Downloads under the threshold report nothing; exactly at the threshold they are
        // reported.
        if (total < SlowDownloadThreshold) return;
        // Phases are derived from cumulative stamps: e.g. setup 2 s, firstByte 5 s, total 25 s
        // gives 3 s to headers and 20 s of body plus decrypt.
        var line = string.Create(CultureInfo.InvariantCulture,
            $"[RECV] slow manual-transfer download: setup {setup.TotalSeconds:0.0}s, request-to-headers {(firstByte - setup).TotalSeconds:0.0}s, body+decrypt {(total - firstByte).TotalSeconds:0.0}s for {bytes / (1024.0 * 1024):0.0} MiB (total {total.TotalSeconds:0.0}s)");
        // The local sink's failure is swallowed so the telemetry capture still happens.
        try { Telemetry.LocalDiagSink?.Invoke(line); } catch { }
        Telemetry.CaptureNotice(string.Create(CultureInfo.InvariantCulture,
            $"A manual-transfer download was slow: setup {setup.TotalSeconds:0}s, request-to-headers {(firstByte - setup).TotalSeconds:0}s, body+decrypt {(total - firstByte).TotalSeconds:0}s for {bytes / (1024.0 * 1024):0.0} MiB."),
            "manual-transfer", "manual-transfer-slow-download");
    }

    /// <summary>
    /// Redirects are off, so a relay redirect reaches the caller as the response itself;
    /// connections are recycled every 15 minutes.
    /// </summary>
    static readonly HttpMessageInvoker PooledTransport = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        PooledConnectionIdleTimeout = TimeSpan.FromMinutes(5),
        PooledConnectionLifetime = TimeSpan.FromMinutes(15),
        ConnectTimeout = TimeSpan.FromSeconds(20)
    });
    private readonly ManualTransferE2eClient _client;
    private readonly HttpMessageInvoker _transport;
    private readonly bool _ownsTransport;
    private readonly Action<ManualTransferPayloadDiagnostic>? _observePayloadFailure;
    /// <summary>Response header for the incoming rows this device refused.</summary>
    public const string IncomingRefusedHeader = "X-VellaTor-Incoming-Refused";
    const int MaxReportedIncomingRefusals = 50;
    /// <summary>Error code carried on an offer row whose participant is no
    /// longer available. The row stays in the list and is not reported.</summary>
    public const string OfferGoneCode = "manual_e2e_participant_unavailable";

    // One refusal per distinct cause: a persistent relay or local-key
    // failure repeats the same per-row code on every poll, and each one is
    // a capture.
    static readonly ConcurrentDictionary<string, byte> ReportedRowRefusals =
        new(StringComparer.Ordinal);

    // Refusal notices are keyed on the CAUSE (bounded code + HTTP status +
    // relay correlation code).
    // `manual_e2e_participant_unavailable` is excluded at the CAPTURE site,
    // not in the classification table.
    public ManualTransferE2eHttpHandler(ManualTransferE2eClient client,
        HttpMessageHandler? transport = null)
        : this(client, transport, null) { }
    /// <summary>The total download time (setup + request-to-headers +
    /// body+decrypt) above which a manual-transfer download is reported as
    /// slow. Default 20 s.</summary>
    public TimeSpan SlowDownloadThreshold { get; init; } = TimeSpan.FromSeconds(20);
    public ManualTransferE2eHttpHandler(ManualTransferE2eClient client,
        HttpMessageHandler? transport, Action<ManualTransferPayloadDiagnostic>? observePayloadFailure)
    {
        _client = client;
        _observePayloadFailure = observePayloadFailure;
        // A caller's handler is wrapped and owned by this instance; without one, the shared static
        // pool is used and never disposed here.
        _transport = transport is null ? PooledTransport : new HttpMessageInvoker(transport);
        _ownsTransport = transport is not null;
    }

    /// <summary>Test seam: receives the exact refusal notice fields on the
    /// per-row path, since the repeat guard keeps a failure class to one
    /// capture and the cross-class test then sees nothing.</summary>
    internal Action<string[]>? IncomingRowNoticeForTest { get; init; }

    /// <summary>The incoming listing is a poll worklist, not a decode
    /// precondition: a row that fails row-local validation must not poison
    /// the other rows. Such a row is removed and reported (deduplicated per
    /// cause); device-scoped, local-key, relay or account-scoped failures
    /// still poison the whole load.</summary>
    async Task<JsonArray> ProjectIncomingListingAsync(JsonArray rows, ManualTransferControl control,
        CancellationToken ct)
    {
        var refused = new JsonArray();
        // Iterates a snapshot because refused rows are removed from the live array inside the
        // loop.
        foreach (var node in rows.ToArray())
        {
            try
            {
                await ProjectAsync(node, control, false, ct);
            }
            catch (Exception ex) when (IncomingRowRefusalCode(ex) is { } code)
            {
                // Row-local: only this row is dropped and reported, the
                // other rows still load.
                rows.Remove(node);
                // Only the returned refused list is capped at 50 entries; every refused row is
                // still removed and still goes through the per-cause report.
                if (refused.Count < MaxReportedIncomingRefusals &&
                    node is JsonObject row) refused.Add(RefusedIncomingRow(row, code));
                ReportIncomingRowRefusal(code, ex);
            }
        }
        // Clears only the "incoming|" ledger keys; offer-row keys and the account-sent key are
        // left untouched here.
        if (refused.Count == 0)
            // Back to green on a poll without refusals: the per-cause ledger
            // is cleared so a recurrence of the same cause is reported again.
            foreach (var key in ReportedRowRefusals.Keys.ToArray())
                if (key.StartsWith("incoming|", StringComparison.Ordinal)) ReportedRowRefusals.TryRemove(key, out _);
        return refused;
    }

    /// <summary>Minimal JSON-serializable subset of a poll row for the
    /// refused list: its scalar fields only, never the envelope, its digest
    /// or the note.</summary>
    static JsonObject RefusedIncomingRow(JsonObject row, string code)
    {
        var copy = new JsonObject();
        foreach (var (name, value) in row)
            if (name is not ("e2e" or "e2eDigest" or "noteText" or "e2eRefusal")
                && value is System.Text.Json.Nodes.JsonValue) copy[name] = value?.DeepClone();
        copy["e2eRefusal"] = code;
        return copy;
    }

    /// <summary>One notice per cause (code, kind, HTTP status and relay code)
    /// until a poll has no refusals.</summary>
    void ReportIncomingRowRefusal(string code, Exception ex)
    {
        // A legacy row without an envelope is expected on every poll and is
        // not captured.
        if (code == "manual_e2e_legacy_transfer_expired") return;
        var (http, relay) = RowRefusalDetail(ex);
        var kind = ex is ManualTransferE2eException ? "e2e" : ex.GetType().Name;
        // TryAdd is the repeat guard: a second row with the same code, kind, status and relay code
        // on this or a later poll captures nothing until the ledger is cleared.
        if (!ReportedRowRefusals.TryAdd($"incoming|{code}|{kind}|{http}|{relay}", 0)) return;
        var diagnostic = new[] { "incoming-row-e2e-refused", code, kind, http, relay };
        // The test hook and the capture receive the same field array, and a throwing hook never
        // stops the capture.
        try { IncomingRowNoticeForTest?.Invoke(diagnostic); } catch { }
        Telemetry.CaptureNotice(
            $"An incoming transfer could not be opened on this device (code={code} kind={kind} http={http} relay={relay}); " +
            "it is left out of the incoming poll and shown as stuck, so the other transfers still arrive.",
            "manual-transfer", diagnostic);
    }

    /// <summary>The bounded code an INCOMING listing may quarantine one
    /// row on, or null when the row must keep failing the whole listing
    /// (device-scoped or local-key failures, and everything
    /// <see cref="OfferRowRefusalCode"/> does not classify).</summary>
    public static string? IncomingRowRefusalCode(Exception ex)
    {
        // Device-scoped failures are checked first, so they fail the whole listing even when the
        // offer classification would give them a code.
        if (ManualTransferE2eClient.IsDeviceScoped(ex)) return null;
        if (ex is ManualTransferE2eException
            {
                Code: "manual_e2e_local_key_unavailable" or "manual_e2e_local_key_missing"
                    or "manual_e2e_local_state_unavailable"
            }) return null;
        return OfferRowRefusalCode(ex);
    }

    // A single-file row sent by another device of this account.
    bool IsOtherDevicesSentRow(JsonObject row)
    {
        var sender = row["senderDeviceId"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        return !string.IsNullOrWhiteSpace(sender) && row["slots"] is null &&
            !string.Equals(sender, _client.DeviceId, StringComparison.Ordinal);
    }

    /// <summary>Projects a row sent by this account with relay-visible
    /// fields only; false when the row was sent from this device and needs
    /// the regular projection.</summary>
    async Task<bool> ProjectAccountSentRowAsync(JsonObject row, CancellationToken ct)
    {
        ManualTransferE2eProtocol.Require(
            row["originalFileName"] is not null && row["sizeBytes"] is not null,
            "manual_e2e_row_binding_invalid");
        if (row["e2e"] is not JsonObject envelopeValue)
        {
            // An envelope-less row is only listed once it is no longer pending.
            ManualTransferE2eProtocol.Require(
                (row["status"]?.GetValue<string>() ?? "pending") != "pending",
                "manual_e2e_legacy_transfer_expired");
            row["noteText"] = null;
            // PlainLength may return null, in which case the wire size stays in the row.
            if (ManualTransferBatchLimits.PlainLength(row["sizeBytes"]!.GetValue<long>()) is { } legacySize)
                row["sizeBytes"] = legacySize;
            return true;
        }
        var envelope = RequireEnvelopeShape(
            JsonSerializer.Deserialize<ManualTransferKeyEnvelope>(row["e2e"], ManualTransferE2eProtocol.Json)!);
        var admission = envelope.Admission;
        var context = admission.Context;
        // A row sent from this very device returns false before any binding check, leaving the
        // caller to run the regular projection.
        if (context.SenderAccount == _client.Participant &&
            context.SenderDeviceBinding == ManualTransferE2eProtocol.DeviceBinding(
                _client.Relay, _client.Participant, _client.DeviceId, context.OperationId))
            return false;
        // Unlike the regular projection, an account-sent single-file row must carry no batchId.
        ManualTransferE2eProtocol.Require(
            row["originalFileName"]!.GetValue<string>() == context.FileName &&
            row["sizeBytes"]!.GetValue<long>() == admission.WireLength &&
            row["contentHash"]?.GetValue<string>().ToLowerInvariant() == admission.WireHash &&
            (row["e2eDigest"]?.GetValue<string>() ?? admission.Digest()) == admission.Digest() &&
            row["batchId"] is null && (row["batchIndex"]?.GetValue<int>() ?? -1) == context.BatchIndex,
            "manual_e2e_row_binding_invalid");
        // The earlier-key notice is captured at most once per process, since this key is never
        // removed; the row is still listed either way.
        if (!await _client.VerifyAccountSentAsync(envelope, ct) && ReportedRowRefusals.TryAdd(
                "account-sent|manual_e2e_sender_key_changed", 0))
            Telemetry.CaptureNotice(
                "A send made from another device of this account was signed under an earlier account key; it is listed with relay-visible fields only.",
                "manual-transfer", "account-sent-row-earlier-key");
        row["noteText"] = null;
        if (ManualTransferBatchLimits.PlainLength(admission.WireLength) is { } plainSize)
            row["sizeBytes"] = plainSize;
        return true;
    }

    async Task ProjectAsync(JsonNode? node, ManualTransferControl control, bool offers, CancellationToken ct)
    {
        if (node is JsonArray children)
        {
            foreach (var child in children)
                await ProjectAsync(child, control, offers, ct);
            return;
        }
        if (node is not JsonObject row) return;
        // Only a row that says protocolVersion 2 and carries a slots array is treated as a batch;
        // otherwise the slots are walked as ordinary children below.
        if (row["protocolVersion"]?.GetValue<int>() == 2 && row["slots"] is JsonArray slots)
        {
            await ProjectBatchSlotsAsync(row, slots, control, offers, ct);
            return;
        }
        if (row["originalFileName"] is null || row["sizeBytes"] is null || row["id"] is null)
        {
            // Not a transfer row: project its children.
            foreach (var child in row.ToArray())
                await ProjectAsync(child.Value, control, offers, ct);
            return;
        }
        var id = row["id"]!.GetValue<string>();
        var status = row["status"]?.GetValue<string>() ?? "pending";
        // Only offers turn a classified failure into a per-row refusal; outside offers every
        // failure reaches the caller.
        if (offers)
        {
            try { await ProjectRowAsync(row, id, status, control, offers, ct); }
            catch (Exception ex) when (OfferRowRefusalCode(ex) is { } code) { MarkRefused(row, code, ex); }
            return;
        }
        await ProjectRowAsync(row, id, status, control, offers, ct);
    }

    async Task ProjectRowAsync(JsonObject row, string id, string status, ManualTransferControl control,
        bool offers, CancellationToken ct)
    {
        ManualTransferEncryptedManifest? logical = null;
        if (row["e2e"] is JsonObject e2e)
        {
            var envelope = RequireEnvelopeShape(JsonSerializer.Deserialize<ManualTransferKeyEnvelope>(e2e, ManualTransferE2eProtocol.Json)!);
            var admission = envelope.Admission;
            var context = admission.Context;
            ManualTransferE2eProtocol.Require(
                row["originalFileName"]!.GetValue<string>() == context.FileName &&
                row["sizeBytes"]!.GetValue<long>() == admission.WireLength &&
                row["contentHash"]?.GetValue<string>().ToLowerInvariant() == admission.WireHash &&
                (row["e2eDigest"]?.GetValue<string>() ?? admission.Digest()) == admission.Digest() &&
                (row["batchIndex"]?.GetValue<int>() ?? -1) == context.BatchIndex,
                "manual_e2e_row_binding_invalid");
            if (context.SenderAccount == _client.Participant && context.SenderDeviceBinding ==
                ManualTransferE2eProtocol.DeviceBinding(_client.Relay, _client.Participant, _client.DeviceId, context.OperationId))
            {
                // A send of this device must have local state whose digest matches the listed
                // envelope; the relay's copy alone is not used.
                var local = _client.LocalSent(context.OperationId) ?? throw new ManualTransferE2eException(
                    "manual_e2e_send_state_unavailable", null, false);
                ManualTransferE2eProtocol.Require(local.Envelope.Admission.Digest() == admission.Digest(), "manual_e2e_sent_row_changed");
                logical = local.Logical; _client.ObserveSent(id, context.OperationId, admission.Digest(), status, ct);
            }
            else
            {
                // Offers get the first-use preview trust; other rows stay
                // pinned-only.
                logical = (await _client.ReceiveMetadataAsync(control, id, envelope, !offers, ct,
                    OfferTrust(offers), true)).Logical;
            }
        }
        else
        {
            if (status == "pending") throw new ManualTransferE2eException(
                "manual_e2e_legacy_transfer_expired", null, false);
            // An envelope-less row that is no longer pending is looked up as this device's own
            // sent transfer first, then as a received one; if neither is found, the note is
            // cleared and the wire size and hash stay.
            logical = _client.LocalSentByTransfer(id, status, ct) ?? _client.LocalReceived(id);
        }
        // The note is set on every path, so a row with no local projection ends up with a null
        // note.
        row["noteText"] = logical?.Note;
        if (logical is not null)
        {
            row["sizeBytes"] = logical.Length;
            row["contentHash"] = logical.Hash;
        }
    }

    // A v2 batch: each slot row is projected on its own against the batch's
    // clientBatchId. On offers a failing slot is marked refused without
    // poisoning its siblings.
    async Task ProjectBatchSlotsAsync(JsonObject manifest, JsonArray slots, ManualTransferControl control,
        bool offers, CancellationToken ct)
    {
        var clientBatchId = manifest["clientBatchId"]?.GetValue<string>()
            ?? throw new ManualTransferE2eException("manual_e2e_batch_projection_invalid", null, false);
        // Inside a batch, slots that are not objects or have no clientBatchId fail the whole
        // batch, even on offers, because these throws happen outside the per-slot catch.
        foreach (var node in slots)
        {
            if (node is not JsonObject slot)
                throw new ManualTransferE2eException("manual_e2e_batch_projection_invalid", null, false);
            if (!offers)
            {
                // Outside offers a failing slot fails the whole load.
                await ProjectSlotAsync(slot, clientBatchId, control, offers, ct);
                continue;
            }
            try
            {
                await ProjectSlotAsync(slot, clientBatchId, control, offers, ct);
            }
            catch (Exception ex) when (OfferRowRefusalCode(ex) is { } code)
            {
                // The envelope is dropped before marking so a refused slot carries no envelope.
                slot.Remove("e2e");
                MarkRefused(slot, code, ex);
            }
        }
    }

    async Task ProjectSlotAsync(JsonObject slot, string clientBatchId, ManualTransferControl control,
        bool offers, CancellationToken ct)
    {
        var index = slot["index"]?.GetValue<int>() ?? throw new ManualTransferE2eException("manual_e2e_batch_projection_invalid", null, false);
        var transferId = slot["transferId"]?.GetValue<string>();
        var state = slot["state"]?.GetValue<string>() ?? "";
        // Keep the relay's wire values as data and show the bound inner values.
        var wireName = slot["fileName"]?.GetValue<string>();
        var wireSize = slot["sizeBytes"]?.GetValue<long?>();
        var wireHash = slot["contentHash"]?.GetValue<string>();
        var envelopeValue = slot["e2e"] as JsonObject;
        var envelope = envelopeValue is not null ? JsonSerializer.Deserialize<ManualTransferKeyEnvelope>(envelopeValue, ManualTransferE2eProtocol.Json) : null;
        var digest = slot["e2eDigest"]?.GetValue<string>();
        if (transferId is null)
        {
            // A leg without a transfer id (reserved, or its bytes are gone)
            // has nothing to project; an available one is refused as legacy.
            if (state == "available")
                throw new ManualTransferE2eException(
                    "manual_e2e_legacy_transfer_expired", null, false);
            return;
        }
        // A slot with an envelope or a digest continues; with only a digest, the envelope must
        // come from the local projection.
        if (envelope is null && digest is null)
        {
            if (state == "available")
                throw new ManualTransferE2eException("manual_e2e_legacy_transfer_expired", null, false);
            return;
        }
        // The local projection is consulted only when the slot has no envelope; a listed envelope
        // always wins.
        var localDurable = envelope is null ? _client.LocalProjectionByTransfer(transferId, ct) : null;
        if (envelope is null && localDurable is null)
        {
            // Without an envelope or a local projection only a terminal
            // state is accepted, with the wire fields kept as data.
            if (state is "withdrawn" or "expired" or "storage_lost")
            {
                slot["wireFileName"] = wireName;
                slot["wireSizeBytes"] = wireSize;
                slot["wireContentHash"] = wireHash;
                slot["noteText"] = null;
                return;
            }
            throw new ManualTransferE2eException("manual_e2e_terminal_state_unavailable", null, false);
        }
        envelope = RequireEnvelopeShape(envelope ?? localDurable!.Envelope);
        envelope.ValidateManifest();
        var admission = envelope.Admission;
        var context = admission.Context;
        // A missing digest is taken from the envelope itself, so the digest check then always
        // holds.
        digest ??= admission.Digest();
        // Beyond the single-row checks, a slot must also match its batch id, its index and this
        // client's relay.
        ManualTransferE2eProtocol.Require(
            digest == admission.Digest() && context.ClientBatchId == clientBatchId &&
            context.BatchIndex == index && context.FileName == wireName &&
            admission.WireLength == wireSize && admission.WireHash == wireHash?.ToLowerInvariant() &&
            context.Relay == _client.Relay,
            "manual_e2e_batch_row_binding_invalid");
        ManualTransferEncryptedManifest logical;
        if (context.SenderAccount == _client.Participant && context.SenderDeviceBinding ==
            ManualTransferE2eProtocol.DeviceBinding(_client.Relay, _client.Participant, _client.DeviceId, context.OperationId))
        {
            var local = _client.LocalSent(context.OperationId) ?? throw new ManualTransferE2eException(
                "manual_e2e_send_state_unavailable", null, false);
            ManualTransferE2eProtocol.Require(local.Envelope.Admission.Digest() == admission.Digest(), "manual_e2e_sent_row_changed");
            logical = local.Logical;
            _client.ObserveSent(transferId, context.OperationId, admission.Digest(), state, ct);
        }
        else if (localDurable is not null)
        {
            // A locally stored projection must match the listed envelope digest.
            ManualTransferE2eProtocol.Require(localDurable.Envelope.Admission.Digest() == admission.Digest(), "manual_e2e_received_row_changed");
            logical = localDurable.Logical;
        }
        else
        {
            logical = (await _client.ReceiveMetadataAsync(control, transferId, envelope, !offers, ct,
                OfferTrust(offers), true)).Logical;
        }
        // The relay's wire values are kept beside the bound inner ones, which overwrite fileName,
        // sizeBytes and contentHash.
        slot["wireFileName"] = wireName;
        slot["wireSizeBytes"] = wireSize;
        slot["wireContentHash"] = wireHash;
        slot["e2eDigest"] = digest;
        slot.Remove("e2e");
        slot["fileName"] = context.FileName;
        slot["sizeBytes"] = logical.Length;
        slot["contentHash"] = logical.Hash;
        slot["noteText"] = logical.Note;
    }

    static ManualTransferKeyEnvelope RequireEnvelopeShape(ManualTransferKeyEnvelope envelope)
    {
        var admission = envelope?.Admission;
        var context = admission?.Context;
        // Every field the bindings and the key checks read must be present; any gap is one
        // invalid-payload refusal, never a null dereference later.
        if (envelope is null || admission is null || context is null || envelope.Manifest is null ||
            admission.WireHash is null || admission.ManifestHash is null || admission.EphemeralPublicKey is null ||
            admission.WrappedKey is null || admission.Signature is null || context.Relay is null ||
            context.OperationId is null || context.SenderAccount is null || context.SenderDeviceBinding is null ||
            context.ReceiverAccount is null || context.ReceiverDevice is null || context.SenderKeyId is null ||
            context.SenderKeyHash is null ||
            context.ReceiverKeyId is null || context.ReceiverKeyHash is null || context.ReceiverPublicHash is null ||
            context.ClientBatchId is null || context.FileName is null)
            throw new ManualTransferE2eException("manual_e2e_invalid_payload", null, false);
        return envelope;
    }

    /// <summary>The code an offer row is refused with, or null when the
    /// failure must fail the whole load.</summary>
    public static string? OfferRowRefusalCode(Exception ex) => ex switch
    {
        ManualTransferE2eException { Code: "manual_e2e_session_changed" } => null,
        // Account-scoped failures fail the whole load.
        ManualTransferE2eException { AccountScoped: true } => null,
        ManualTransferE2eException e => e.Code,
        // A row-scoped relay refusal (bad request, not found, conflict,
        // gone) is shown on that row instead of failing the whole page.
        ManualTransferE2eHttpException
        {
            // Only row-scoped relay refusals with these four statuses become a row code; any other
            // status or a non-row-scoped one fails the load.
            RowScoped: true,
            Status: HttpStatusCode.BadRequest or HttpStatusCode.NotFound
                or HttpStatusCode.Conflict or HttpStatusCode.Gone
        } h => h.Code switch
        {
            // The ended participant keeps its own code; every other relay
            // refusal is a control failure.
            "manual_e2e_participant_unavailable" => OfferGoneCode,
            _ => "manual_e2e_control_unavailable"
        },
        // A local decryption or parse failure is row-local too.
        CryptographicException or JsonException or FormatException or InvalidDataException
            or InvalidOperationException => "manual_e2e_invalid_payload",
        _ => null
    };

    static void MarkRefused(JsonObject row, string code, Exception cause)
    {
        row["e2eRefusal"] = code;
        row["noteText"] = null;
        var (http, relay) = RowRefusalDetail(cause);
        // One capture per distinct refusal cause: a persistent relay failure
        // would otherwise capture on every poll.
        if (ReportsRowRefusal(code) &&
            ReportedRowRefusals.TryAdd($"{code}|{http}|{relay}", 0))
            Telemetry.CaptureNotice(
                $"A contact's offer could not be read on this device (code={code} http={http} relay={relay}); " +
                "it is listed without Accept.",
                "manual-transfer", "offer-row-e2e-refused", code, http, relay);
    }

    /// <summary>The one refusal code that must NOT be captured: it is the
    /// legitimate revoked/ended-user state, expected on every poll rather
    /// than a defect worth a notice.</summary>
    public static bool ReportsRowRefusal(string code) => code != OfferGoneCode;

    /// <summary>HTTP-status and relay-code correlation for an offer row's
    /// refusal cause. The relay code is reduced to a closed set; no other
    /// response detail is carried.</summary>
    public static (string http, string relay) RowRefusalDetail(Exception cause) => cause switch
    {
        ManualTransferE2eHttpException h => ((int)h.Status + "", BoundedRelayCode(h.Code)),
        _ => ("local", "none")
    };

    /// <summary>
    /// Any relay code outside this closed set is reported as "other", so the telemetry values stay
    /// bounded.
    /// </summary>
    static string BoundedRelayCode(string? code) => code switch
    {
        null => "none",
        // The user-ended offer is a clean first-class offer error, so
        // its code belongs to the closed relay code domain.
        OfferGoneCode or "manual_e2e_recipient_unavailable" or
        "manual_e2e_account_key_approval_required" or
        "manual_e2e_participant_binding_invalid" or
        "manual_e2e_key_epoch_invalid" or "manual_e2e_directory_invalid" or
        "manual_e2e_participant_invalid" or "manual_e2e_encoding_invalid" or
        "manual_e2e_metadata_invalid" => code,
        _ => "other"
    };

    // Offers get the first-use preview trust; everything else stays
    // pinned-only.
    static SenderTrust OfferTrust(bool offers) =>
        offers ? SenderTrust.FirstUsePreview : SenderTrust.PinnedOnly;

    /// <summary>
    /// SingleOrDefault throws if the header repeats, so a duplicated header is a failure rather
    /// than a silent pick.
    /// </summary>
    static string? OneHeader(HttpResponseMessage response, string name) =>
        response.Headers.TryGetValues(name, out var values) ? values.SingleOrDefault() : null;

    // Segment-exact path prefix: true for the prefix itself or a path below
    // it, not merely a string tail.
    static bool IsManualPath(string path, string prefix) =>
        path.Equals(prefix, StringComparison.Ordinal) || path.StartsWith(prefix + "/", StringComparison.Ordinal);

    /// <summary>Exact relative-path match: every literal segment must
    /// match and every other segment must be non-empty. Path separators
    /// inside a path VARIABLE segment arrive percent-encoded (Refit keeps
    /// the assembled path escaped), so an injected token, id, transferId,
    /// or pageToken cannot split into extra route segments to satisfy or
    /// dodge a match. Do not decode and re-split here.</summary>
    internal static bool MatchesPath(string path, params string?[] segments)
    {
        // Paths must be rooted; the first split part is the first segment after the slash.
        if (!path.StartsWith('/')) return false;
        var parts = path[1..].Split('/');
        if (parts.Length != segments.Length) return false;
        for (var i = 0; i < segments.Length; i++)
        {
            // Empty parts come from doubled or trailing slashes, so "/manual-transfers//download"
            // matches nothing.
            if (parts[i].Length == 0) return false;
            if (segments[i] is { } literal && !string.Equals(parts[i], literal, StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    /// <summary>The {transferId} of a manual-transfers path with the exact
    /// action literal, or null.</summary>
    internal static (string TransferId, string Action)? TransferAction(string path)
    {
        // Segment 2 of the raw split is the transferId, since split part 0 is the empty string
        // before the leading slash.
        foreach (var action in new[] { "download", "ack", "accept" })
            if (MatchesPath(path, "manual-transfers", null, action))
                return (path.Split('/')[2], action);
        return null;
    }

    static HttpResponseMessage Failure(HttpStatusCode status, string code, HttpRequestMessage request,
        bool? accountScope = null) =>
        new(status)
        {
            RequestMessage = request,
            Content = new StringContent(accountScope is { } isAccount
                ? JsonSerializer.Serialize(new { code, accountScope = isAccount })
                : JsonSerializer.Serialize(new { code }), Encoding.UTF8, "application/json")
        };

    static async Task<byte[]> ReadBoundedAsync(HttpContent content, int limit, CancellationToken ct)
    {
        // A declared length over the limit fails before any byte is read; a missing length falls
        // back to the per-chunk check below.
        ManualTransferE2eProtocol.Require(content.Headers.ContentLength is null || content.Headers.ContentLength <= limit, "manual_e2e_metadata_too_large");
        await using var stream = await content.ReadAsStreamAsync(ct);
        using var bytes = new MemoryStream();
        var buffer = new byte[8192]; int read;
        while ((read = await stream.ReadAsync(buffer, ct)) != 0)
        {
            // Checked before the write and phrased as length <= limit - read so the sum never
            // overflows; a body of exactly limit bytes passes, and one more byte fails.
            ManualTransferE2eProtocol.Require(bytes.Length <= limit - read, "manual_e2e_metadata_too_large");
            bytes.Write(buffer, 0, read);
        }
        return bytes.ToArray();
    }
    protected override void Dispose(bool disposing)
    {
        // The shared pooled transport is never disposed because other instances keep using it.
        if (disposing && _ownsTransport) _transport.Dispose();
        base.Dispose(disposing);
    }
}
