/*
 * Sends one file to a relay as an end-to-end prepared manual transfer and turns each kind of
 * failure into an Outcome. It validates the note and the single target, requires a current E2E
 * client, and opens an authenticated executor. One retry policy and one transfer identity are
 * shared by the admission check, the payload preparation and the final multipart POST. The POST
 * goes out only after admission passes, preparation succeeds and, when one is given, the prepared
 * content matches the expected fingerprint.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using VellaTor.Core.Resilience;

namespace VellaTor.Core.Transfers;

/// <summary>Uploads a manual transfer via <see cref="AuthenticatedRequestExecutor"/>:
/// an admission check, then an E2E-prepared payload sent as multipart with the file part first,
/// with 401-recover. Up to <see cref="MaxAttempts"/> tries; transient statuses are retried (the same
/// <c>clientTransferId</c> makes a retry safe).</summary>
public static class ManualTransferUploader
{
    /// <summary>
    /// Feeds the single RetryPolicy below, so it bounds the admission and preparation control
    /// requests as well as the upload.
    /// </summary>
    public const int MaxAttempts = 5;

    public static async Task<Outcome> SendAsync(
        string serverUrl, string filePath, string fileName, string? receiverDeviceId,
        Func<Task<string?>> tokenProvider,
        Func<string, HttpClient> clientFactory, CancellationToken ct,
        string? clientTransferId = null,
        Func<int, CancellationToken, Task>? backoff = null,
        string? recipientUserId = null,
        string? noteText = null,
        ManualTransferUploadSnapshotCache? snapshotCache = null,
        IManualTransferE2eClient? e2e = null,
        IProgress<UploadByteProgress>? progress = null,
        ManualTransferUploadContentFingerprint? expectedContentFingerprint = null)
    {
        ct.ThrowIfCancellationRequested();
        var note = TransferNoteText.Validate(noteText);
        // An over-long note is a caller error and throws, unlike relay or admission failures,
        // which come back as an Outcome.
        if (note.IsTooLong)
            throw new ArgumentException(
                $"A file comment is limited to {4096} UTF-16 units; this one is {note.Length}.",
                nameof(noteText));
        // Exactly one target: a device or a contact, never both.
        bool toContact = !string.IsNullOrWhiteSpace(recipientUserId);
        if (toContact && !string.IsNullOrWhiteSpace(receiverDeviceId))
            throw new ArgumentException(
                "A transfer is addressed to a device or to a contact, never both.",
                nameof(recipientUserId));
        if (!toContact && string.IsNullOrWhiteSpace(receiverDeviceId))
            throw new ArgumentException(
                "A transfer must name a receiver device or a contact.",
                nameof(receiverDeviceId));
        if (e2e is null)
            throw new ManualTransferE2eException("manual_e2e_client_required");
        e2e.CheckCurrent(ct);
        // Strips any directory part before trimming, so "dir/a.txt " becomes "a.txt".
        fileName = Path.GetFileName(fileName).Trim();
        var baseUrl = serverUrl.TrimEnd('/');
        RelayTransferLimits.NoteRelay(baseUrl);
        // A fresh 32-hex-digit GUID is generated when none is supplied. The same value goes to
        // admission, preparation and every upload attempt.
        var transferIdentity = string.IsNullOrWhiteSpace(clientTransferId)
            ? Guid.NewGuid().ToString("N")
            : clientTransferId!.Trim();

        using var executor = await AuthenticatedRequestExecutor.CreateAsync(
            tokenProvider, clientFactory,
            onSuccessfulRecovery: null);
        // With no usable session nothing is sent, and the caller gets a 401 Outcome flagged
        // NoSession.
        if (executor is null)
            return new Outcome(HttpStatusCode.Unauthorized, "No usable account session.", null,
                NoSession: true);
        ct.ThrowIfCancellationRequested();

        var policy = new RetryPolicy(MaxAttempts, initialDelayMs: 500, maxDelayMs: 8000,
            backoffMultiplier: 2, jitterFactor: 0);

        // Routes control requests through the shared executor and policy. A missing response is
        // replaced by a synthesized 503, so callers always receive a message.
        async Task<HttpResponseMessage> Control(Func<HttpRequestMessage> factory, CancellationToken cancellation) =>
            (await executor.SendAsync(factory, policy, ShareLinkChunkedUploader.IsTransientStatus,
                cancellation, backoff)).Response
            ?? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);

        ManualTransferPreparedPayload prepared;
        try
        {
            var refusal = await TransferSendAdmission.CheckAsync(
                new ManualTransferControl(Control), baseUrl, 1, ct, transferIdentity);
            // A refusal becomes a 409 whose body is JSON holding the refusal code and limit,
            // marked RefusedLocally.
            if (refusal is not null)
                return new Outcome(HttpStatusCode.Conflict,
                    JsonSerializer.Serialize(new { error = refusal.Code, limit = refusal.Limit }),
                    null, RefusedLocally: true);
            // Checked again because the admission call awaited and the E2E state may have changed
            // meanwhile.
            e2e.CheckCurrent(ct);
            prepared = await e2e.PrepareAsync(
                new ManualTransferControl(Control), filePath, fileName, transferIdentity, receiverDeviceId,
                recipientUserId, note.Text, ct);
        }
        catch (ManualTransferE2eHttpException err)
        {
            // Picks the body in order: JSON with error and accountScope when both exist; JSON with
            // only error when TransferRefusal recognises the code; otherwise the raw code or a
            // fixed fallback text. A 401 also sets NoSession.
            return new Outcome(err.Status, err.AccountScope is { } scope && err.Code is not null
                    ? JsonSerializer.Serialize(new { error = err.Code, accountScope = scope })
                    : TransferRefusal.FromCode(err.Code) is null
                        ? err.Code ?? "The relay refused the authenticated E2E control request."
                        : JsonSerializer.Serialize(new { error = err.Code }),
                null, NoSession: err.Status == HttpStatusCode.Unauthorized,
                AdmissionFailure: TransferSendAdmission.FailureOf(err));
        }
        catch (ManualTransferE2eException err)
        {
            return new Outcome(HttpStatusCode.Conflict, err.AccountScope is { } scope
                    ? JsonSerializer.Serialize(new { error = err.Code, accountScope = scope })
                    : err.Code,
                null);
        }
        catch (ManualTransferE2eFileTooLargeException big)
        {
            // A positive length yields structured JSON with the length and limit; otherwise the
            // exception message is the body.
            return new Outcome(HttpStatusCode.RequestEntityTooLarge, big.Length > 0
                    ? JsonSerializer.Serialize(new {
                        error = "max_upload_size_exceeded", length = big.Length, limit = big.Limit })
                    : big.Message,
                null);
        }
        // Compares the prepared logical length and the ordinal SHA-256 text against the expected
        // fingerprint. Any difference stops the send with a 409 before the file is uploaded.
        if (expectedContentFingerprint is not null &&
            (prepared.Logical.Length != expectedContentFingerprint.SizeBytes ||
             !string.Equals(
                 prepared.Logical.Hash, expectedContentFingerprint.Sha256,
                 StringComparison.Ordinal)))
            return new Outcome(HttpStatusCode.Conflict, "The selected file changed before it could be verified for sending.",
                null);
        // Progress is measured against the wire length of the prepared payload, not the logical
        // file size, and starts at zero.
        var wireLength = prepared.Envelope.Admission.WireLength;
        var clearProgress = progress;
        var reporter = clearProgress is null
            ? null : new TransferUploadProgressReporter(wireLength, clearProgress);
        reporter?.Report(0);

        // The factory runs once per attempt, so each retry reopens WirePath and builds fresh
        // content instead of reusing a consumed stream.
        var attempt = await executor.SendAsync(() =>
        {
            ct.ThrowIfCancellationRequested();
            // Re-checked on every attempt, so a retry does not go out once the E2E client reports
            // it is no longer current.
            e2e.CheckCurrent(ct);
            var stream = new FileStream(
                prepared.WirePath, FileMode.Open, FileAccess.Read,
                FileShare.Read, 65536,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            var content = new MultipartFormDataContent();
            try
            {
                HttpContent filePart = reporter is null
                    ? new StreamContent(stream)
                    : new ProgressStreamContent(stream, wireLength, reporter.Report);
                filePart.Headers.ContentType =
                    new MediaTypeHeaderValue("application/vnd.vellator.manual-e2e");
                content.Add(filePart, "file", fileName);
                // The contact id is trimmed, while the device id is sent as given.
                if (toContact) content.Add(new StringContent(recipientUserId!.Trim()), "recipientUserId");
                else content.Add(new StringContent(receiverDeviceId!), "receiverDeviceId");
                content.Add(new StringContent(transferIdentity), "clientTransferId");
                content.Add(
                    new StringContent(
                        JsonSerializer.Serialize(prepared.Envelope, ManualTransferE2eProtocol.Json),
                        System.Text.Encoding.UTF8, "application/json"),
                    "e2e");

                var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/manual-transfers")
                {
                    Content = content
                };
                // Lets the relay reject the request from its headers before the body is streamed.
                request.Headers.ExpectContinue = true;
                request.Headers.Add("X-VellaTor-Manual-E2E", "1");
                request.Headers.Add("X-VellaTor-Manual-Admission",
                    ManualTransferE2eProtocol.Header(prepared.Envelope.Admission));
                return request;
            }
            catch
            {
                // If building fails, the content and stream are disposed here. On success the
                // returned request owns them.
                content.Dispose();
                stream.Dispose();
                throw;
            }
        }, policy, ShareLinkChunkedUploader.IsTransientStatus, ct, backoff);

        var resp = attempt.Response;
        // A null response after the policy runs out is reported as 503.
        if (resp is null)
            return new Outcome(HttpStatusCode.ServiceUnavailable, "The transfer kept failing after several retries.", null);
        // Disposes the final response once its body has been read.
        using var owned = resp;
        var body = await owned.Content.ReadAsStringAsync(ct);
        // A lost session is reported as 401 with the relay body, ahead of any status check.
        if (attempt.NoSession)
            return new Outcome(HttpStatusCode.Unauthorized, body, null, NoSession: true);

        // On success the relay body becomes SuccessJson and ErrorBody is empty.
        if (owned.IsSuccessStatusCode)
            return new Outcome(owned.StatusCode, string.Empty, body);
        // Failure bodies are handed to RelayTransferLimits for this relay before being returned.
        RelayTransferLimits.LearnFromRelayResponse(body, baseUrl);
        return new Outcome(owned.StatusCode, body, null);
    }

    public sealed record Outcome(HttpStatusCode Status, string ErrorBody, string? SuccessJson,
        bool NoSession = false, bool RefusedLocally = false,
        TransferAdmissionFailure? AdmissionFailure = null)
    {
        /// <summary>
        /// True only on the success path, the one place that sets SuccessJson.
        /// </summary>
        public bool Ok => SuccessJson is not null;
    }
}
