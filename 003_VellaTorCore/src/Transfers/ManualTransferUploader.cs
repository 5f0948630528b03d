/*
 * Sends one file to the relay as an end-to-end encrypted manual transfer and folds every result
 * into an Outcome instead of throwing, apart from argument errors, a missing E2E client and
 * cancellation. SendAsync validates the addressing and the note, opens an authenticated executor,
 * runs the relay's admission check and has the E2E client prepare an encrypted wire file. It then
 * tries a staged body upload first. If that yields nothing, it makes a single direct multipart
 * POST, and it switches to staging midway when a large POST stalls on a transport fault. The local
 * functions share the prepared payload, the transfer identity, the progress reporter and the
 * captured finalize result.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Resilience;

namespace VellaTor.Core.Transfers;

/// <summary>
/// Uploads a picked file as an end-to-end encrypted manual transfer over the
/// authenticated relay client, with bounded retry and a staged-body fallback.
/// Deliberately free of UI.
/// </summary>
public static class ManualTransferUploader
{
    /// <summary>Attempts per request under the upload's retry policy.</summary>
    public const int MaxAttempts = 5;

    /// <summary>The relay's answer to an upload.</summary>
    /// <param name="SuccessJson">The raw success body; null unless the upload succeeded.</param>
    public sealed record Outcome(
        HttpStatusCode Status,
        string? ErrorBody,
        string? SuccessJson,
        bool NoSession = false,
        bool RefusedLocally = false,
        TransferAdmissionFailure? AdmissionFailure = null
    )
    {
        /// <summary>
        /// Success is decided by SuccessJson alone. A successful response always stores its read
        /// text there, even an empty string, so every 2xx status that is not flagged NoSession
        /// reads as Ok.
        /// </summary>
        public bool Ok => SuccessJson is not null;
    }

    /// <param name="backoff">
    /// Injectable for tests.
    /// </param>
    /// <param name="recipientUserId">
    /// An accepted contact to restrict the send to. Provide
    /// exactly one of this and <paramref name="receiverDeviceId"/>.
    /// </param>
    /// <param name="noteText">
    /// An optional note that travels with the file, checked
    /// up front in UTF-16 units.
    /// </param>
    /// <param name="progress">
    /// Reports the wire bytes of the upload as they are sent.
    /// </param>
    /// <param name="expectedContentFingerprint">
    /// Re-verifies the prepared plaintext before any body-staging work. A
    /// fingerprint mismatch sends nothing.
    /// </param>
    public static async Task<Outcome> SendAsync(
        string serverUrl,
        string filePath,
        string fileName,
        string? receiverDeviceId,
        Func<Task<string>> tokenProvider,
        Func<string, HttpClient> clientFactory,
        CancellationToken ct,
        string? clientTransferId = null,
        Func<int, CancellationToken, Task>? backoff = null,
        string? recipientUserId = null,
        string? noteText = null,
        ManualTransferUploadSnapshotCache? snapshotCache = null,
        IManualTransferE2eClient? e2e = null,
        IProgress<UploadByteProgress>? progress = null,
        ManualTransferUploadContentFingerprint? expectedContentFingerprint = null)
    {
        // Cancellation is honoured before any validation or I/O, so an already cancelled token
        // throws instead of producing an Outcome.
        ct.ThrowIfCancellationRequested();
        var note = TransferNoteText.Validate(noteText);
        if (note.IsTooLong)
            throw new ArgumentException(
                "A file comment is limited to 4096 UTF-16 units;"
                    + $" this one is {note.Length}.",
                nameof(noteText));
        // Whitespace-only ids count as absent. Exactly one of the contact and the device must be
        // present, and the two checks below reject both and neither.
        var toContact = !string.IsNullOrWhiteSpace(recipientUserId);
        if (toContact && !string.IsNullOrWhiteSpace(receiverDeviceId))
            throw new ArgumentException(
                "A transfer is addressed to a device or to a contact, never both.",
                nameof(recipientUserId));
        if (!toContact && string.IsNullOrWhiteSpace(receiverDeviceId))
            throw new ArgumentException(
                "A transfer must name a receiver device or a contact.",
                nameof(receiverDeviceId));
        // The parameter is optional, but a missing E2E client throws instead of returning an
        // Outcome.
        if (e2e is null)
            throw new ManualTransferE2eException("manual_e2e_client_required");
        // CheckCurrent runs again before preparation and before each multipart body is built, so
        // the client's state is confirmed before every stage.
        e2e.CheckCurrent(ct);
        // Only the last path segment is kept and then trimmed. For example, "dir/a.txt " becomes
        // "a.txt", and that is the name placed in the form part.
        fileName = Path.GetFileName(fileName).Trim();
        // Every trailing slash is removed, so appending "/manual-transfers" below never produces a
        // double slash.
        var baseUrl = serverUrl.TrimEnd('/');
        RelayTransferLimits.NoteRelay(baseUrl);
        // The identity is a caller-supplied id, trimmed, or else a fresh 32-hex-digit GUID. It is
        // reused for admission, preparation, the staged-body boundary and key, and the
        // clientTransferId form field.
        var transferIdentity = string.IsNullOrWhiteSpace(clientTransferId)
            ? Guid.NewGuid().ToString("N")
            : clientTransferId.Trim();

        // A null executor returns Unauthorized with NoSession before any request is made. The
        // `using` keeps the executor alive until the method returns, because the later closures
        // need it.
        using var executor = await AuthenticatedRequestExecutor.CreateAsync(tokenProvider, clientFactory);
        if (executor is null)
            return new Outcome(
                HttpStatusCode.Unauthorized,
                "No usable account session.",
                null,
                NoSession: true);
        ct.ThrowIfCancellationRequested();
        var policy = new RetryPolicy(MaxAttempts, BaseDelayMs: 500, MaxDelayMs: 8000, Multiplier: 2, JitterFraction: 0);
        // Control routes control requests through the same retry policy and transient-status test.
        // When retries end without a response, it substitutes a 503 so callers always receive a
        // message.
        async Task<HttpResponseMessage> Control(Func<HttpRequestMessage> factory, CancellationToken cancellation) =>
            (await executor.SendAsync(factory, policy,
                ShareLinkChunkedUploader.IsTransientStatus, cancellation, backoff))
                .Response ?? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
        ManualTransferPreparedPayload prepared;
        try
        {
            // The admission check is asked about one transfer. A non-null refusal is returned as a
            // Conflict marked RefusedLocally, carrying the refusal code and limit as JSON.
            var admission = await TransferSendAdmission.CheckAsync(
                new ManualTransferControl(Control), baseUrl, 1, ct, transferIdentity);
            if (admission is not null)
                return new Outcome(
                    HttpStatusCode.Conflict,
                    JsonSerializer.Serialize(new { error = admission.Code, limit = admission.Limit }),
                    null,
                    RefusedLocally: true);
            e2e.CheckCurrent(ct);
            // For a contact send the device id is passed as an empty string, and the contact id
            // goes alongside it.
            prepared = await e2e.PrepareAsync(
                new ManualTransferControl(Control), filePath, fileName, transferIdentity,
                receiverDeviceId ?? "", recipientUserId, note.Text, ct);
        }
        catch (ManualTransferE2eHttpException e)
        {
            // The error body is chosen in order. A coded, account-scoped error becomes JSON with
            // code and accountSpecific. A code that TransferRefusal recognises becomes JSON with
            // error. Otherwise the raw code is used, or a fixed message when there is no code.
            var code = e.Code is not null && e.AccountScope is { } accounted
                         ? JsonSerializer.Serialize(
                             new { code = e.Code, accountSpecific = accounted })
                         : TransferRefusal.FromCode(e.Code) is not null
                             ? JsonSerializer.Serialize(new { error = e.Code })
                             : e.Code ?? "The relay refused the authenticated E2E control request.";
            return new Outcome(
                e.Status,
                code,
                null,
                NoSession: e.Status == HttpStatusCode.Unauthorized,
                AdmissionFailure: TransferSendAdmission.FailureOf(e));
        }
        catch (ManualTransferE2eException e)
        {
            // An account scope wraps the code as JSON; otherwise the bare code becomes the error
            // body, always under Conflict.
            var code = e.AccountScope is { } accounted
                ? JsonSerializer.Serialize(
                    new { code = e.Code, accountSpecific = accounted })
                : e.Code;
            return new Outcome(
                HttpStatusCode.Conflict,
                code,
                null);
        }
        catch (ManualTransferE2eFileTooLargeException large)
        {
            // A too-large refusal returns 413. It has a JSON body with size and limit only when a
            // positive length is known, and otherwise uses the exception message.
            return new Outcome(
                HttpStatusCode.RequestEntityTooLarge,
                large.Length > 0
                    ? JsonSerializer.Serialize(new
                    {
                        error = "max_upload_size_exceeded",
                        fileSize = large.Length,
                        limit = large.Limit
                    })
                    : large.Message,
                null);
        }
        // The prepared plaintext must match both the expected size and the SHA-256 text, compared
        // ordinally so case matters. Any mismatch returns Conflict before anything is uploaded.
        if (expectedContentFingerprint is not null
            && (prepared.Logical.Length != expectedContentFingerprint.SizeBytes
                || !string.Equals(
                    prepared.Logical.Hash, expectedContentFingerprint.Sha256, StringComparison.Ordinal)))
        {
            return new Outcome(
                HttpStatusCode.Conflict,
                "The selected file changed before it could be verified for sending.",
                null);
        }
        // The encrypted wire length, not the plaintext length, drives progress scaling and the
        // staging threshold below.
        var wireLength = prepared.Envelope.Admission.WireLength;
        var reporter = progress is null ? null : new TransferUploadProgressReporter(wireLength, progress);
        // Zero is reported up front, so a listener sees the transfer begin even if the first byte
        // is slow.
        reporter?.Report(0);
        // Both staged-finalize callbacks write this, which lets the final selection reuse the
        // executor's own result for the finalize POST.
        AuthenticatedRequestResult? finalized = null;
        // Each call opens a new FileStream on the wire file, so every retry or staging pass sends
        // the body from the start. Staged bodies use a boundary derived from the transfer
        // identity; direct posts use a default boundary.
        MultipartFormDataContent Multipart(bool staged)
        {
            ct.ThrowIfCancellationRequested();
            e2e.CheckCurrent(ct);
            var path = prepared.WirePath;
            var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
            var content = staged
                ? new MultipartFormDataContent(ManualTransferStagedBody.Boundary(transferIdentity))
                : new MultipartFormDataContent();
            // If building the parts throws, the content and stream are disposed here, because no
            // request owns them yet.
            try
            {
                // Byte-level progress wrapping applies only to the direct POST. Staged uploads
                // report progress through the scaled callback passed to TrySendAsync.
                HttpContent fileContent = reporter is null || staged
                    ? new StreamContent(stream)
                    : new ProgressStreamContent(stream, wireLength, reporter.Report);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.vellator.manual-e2e");
                content.Add(fileContent, "file", fileName);
                // The contact id is trimmed; the device id is sent exactly as given.
                if (toContact)
                    content.Add(new StringContent(recipientUserId!.Trim()), "recipientUserId");
                else
                    content.Add(new StringContent(receiverDeviceId!), "receiverDeviceId");
                content.Add(new StringContent(transferIdentity), "clientTransferId");
                content.Add(
                    new StringContent(
                        JsonSerializer.Serialize(
                            prepared.Envelope, ManualTransferE2eProtocol.Json),
                        Encoding.UTF8,
                        "application/json"),
                    "e2e");
                return content;
            }
            catch
            {
                content.Dispose();
                stream.Dispose();
                throw;
            }
        }
        // A null id builds the full multipart body and asks for 100-continue, so the relay can
        // refuse before the file streams. Any other id sends an empty body that names the staged
        // upload in a header.
        HttpRequestMessage Request(string? stagedBodyId)
        {
            HttpContent content = stagedBodyId is null
                ? Multipart(false)
                : new ByteArrayContent(Array.Empty<byte>());
            var message = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/manual-transfers")
            {
                Content = content
            };
            if (stagedBodyId is null)
                message.Headers.ExpectContinue = true;
            else
                message.Headers.Add("X-VellaTor-Staged-Body", stagedBodyId);
            message.Headers.Add("X-VellaTor-Manual-E2E", "1");
            message.Headers.Add(
                "X-VellaTor-Manual-Admission",
                ManualTransferE2eProtocol.Header(prepared.Envelope.Admission));
            return message;
        }
        // The staged path is tried first, keyed by the identity joined with the admission header.
        // A null result sends control to the direct POST below.
        var body = await ManualTransferStagedBody.TrySendAsync(
            new ManualTransferControl(Control), baseUrl, transferIdentity,
            () => Multipart(true),
            transferIdentity + "|"
                + ManualTransferE2eProtocol.Header(prepared.Envelope.Admission),
            async id =>
            {
                // Recording the executor result keeps its session and transport flags for the
                // Outcome built later.
                var posted = await executor.SendAsync(() => Request(id), policy,
                    ShareLinkChunkedUploader.IsTransientStatus, ct, backoff);
                finalized = posted;
                return posted.Response;
            },
            reporter is null ? null : (sent, total) =>
                reporter.Report(
                    total == 0
                        ? 0
                        : (long)((double)sent / total * wireLength)),
            ct,
            () => Request("shape"));

        // A single POST that stalls on a transport fault falls back to a staged
        // body when the relay offers one.
        AuthenticatedRequestResult? fallback = null;
        if (body is null)
        {
            // Staging is considered only above 8 MiB (8,388,608 wire bytes). The && skips the
            // relay query for smaller files.
            var canStage = wireLength > 8L * 1024 * 1024
                && await ManualTransferStagedBody.RelayOffersAsync(
                    new ManualTransferControl(Control), baseUrl, ct);
            // The linked source lets the retry hook abort this one POST loop without cancelling
            // the caller's token.
            using var singleAttempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var stalled = false;
            try
            {
                fallback = await executor.SendAsync(
                    () => Request(null), policy,
                    ShareLinkChunkedUploader.IsTransientStatus,
                    singleAttempt.Token, backoff,
                    onTransientRetry: (attempt, wait, reason) =>
                    {
                        // Retries caused by an HTTP status continue normally. Only non-HTTP
                        // transient faults on a stageable transfer mark a stall and cancel the
                        // loop.
                        if (!canStage || reason.StartsWith("HTTP ", StringComparison.Ordinal))
                            return;
                        stalled = true;
                        ManualTransferStagedBody.NoteSinglePostStalled(transferIdentity);
                        singleAttempt.Cancel();
                    });
            }
            catch (OperationCanceledException) when (stalled && !ct.IsCancellationRequested)
            {
                fallback = null;
            }

            // Staging is retried only when the stalled POST did not end in success. Any partial
            // response is disposed before it is replaced.
            if (stalled && fallback?.Response?.IsSuccessStatusCode != true)
            {
                fallback?.Response?.Dispose();
                body = await ManualTransferStagedBody.TrySendAsync(
                    new ManualTransferControl(Control), baseUrl, transferIdentity,
                    () => Multipart(true),
                    transferIdentity + "|"
                        + ManualTransferE2eProtocol.Header(prepared.Envelope.Admission),
                    async id =>
                    {
                        var posted = await executor.SendAsync(() => Request(id),
                            policy, ShareLinkChunkedUploader.IsTransientStatus, ct, backoff);
                        finalized = posted;
                        return posted.Response;
                    },
                    reporter is null ? null : (sent, total) =>
                        reporter.Report(
                            total == 0
                                ? 0
                                : (long)((double)sent / total * wireLength)),
                    ct,
                    () => Request("shape"));
                // If staging also yields nothing, a synthetic result with no response stands in,
                // which leads to the "kept failing" Outcome below.
                fallback = body is null
                    ? new AuthenticatedRequestResult(
                        null, HttpStatusCode.ServiceUnavailable, null, 1,
                        false, true, true)
                    : null;
            }
        }

        // The direct POST result takes precedence. Otherwise the finalize result is kept only when
        // it holds the same response that the staged body returned.
        var result = fallback ?? finalized;
        // When no matching finalize result exists, a result is built from the staged body's
        // response and transport failure, deriving its session and failure flags from them.
        if (fallback is null && (result is null || result.Response != body!.Response))
            result = new AuthenticatedRequestResult(
                body!.Response,
                body.Response?.StatusCode ?? HttpStatusCode.ServiceUnavailable,
                body.TransportFailure, 1,
                body.Response?.StatusCode == HttpStatusCode.Unauthorized,
                body.Response is null,
                body.TransportFailure is not null);
        var response = result.Response;
        // A missing response after all paths becomes a 503 Outcome instead of an exception.
        if (response is null)
            return new Outcome(
                HttpStatusCode.ServiceUnavailable,
                "The transfer kept failing after several retries.",
                null);
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync(ct);
            // A lost session takes priority over the status code, so NoSession is reported even
            // before success is checked.
            if (result.NoSession)
                return new Outcome(HttpStatusCode.Unauthorized, text, null, NoSession: true);
            if (response.IsSuccessStatusCode)
                return new Outcome(response.StatusCode, string.Empty, text);
            // Failure bodies are passed to the relay limit tracker before they are returned as the
            // error body.
            RelayTransferLimits.LearnFromRelayResponse(text, baseUrl);
            return new Outcome(response.StatusCode, text, null);
        }
    }
}
