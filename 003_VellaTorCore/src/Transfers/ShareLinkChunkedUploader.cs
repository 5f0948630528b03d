/*
 * Encrypts a local file on this device and publishes it as a share link on a relay, using a
 * chunked upload that can resume, or returns a link that an earlier attempt with the same
 * operation id already made ready. UploadAsync checks the note and the file size, reads the
 * relay's size limit, and hashes the source. It then encrypts the file to a temporary copy and
 * sends begin, the chunk PUTs and complete through one AuthenticatedRequestExecutor and one
 * RetryPolicy. When complete answers 409 with an incomplete status, ParseMissingChunksResponse and
 * TryReadMissingChunks turn the body into the list of pieces to resend before complete is tried
 * again. The local functions share the executor, the cancellation token, the encrypted file's size
 * and hash, and the begin response, so they are only valid inside the encrypted-file scope.
 */
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Resilience;

namespace VellaTor.Core.Transfers;

/// <summary>
/// Resumable share-link upload (<c>POST /share-links/uploads</c>, the
/// <c>PUT …/chunks/{i}</c> loop and <c>POST …/complete</c>) for a file that is encrypted on this
/// device before it leaves.
/// <para>
/// Every request goes through the same <see cref="AuthenticatedRequestExecutor"/> and retry policy;
/// 5xx, 408 and 429 answers are retried with backoff.
/// </para>
/// <para>When <c>begin</c> reuses a still-open upload, no chunk is sent up front: the relay's
/// <c>incomplete</c> answer to <c>complete</c> names the pieces still missing, and only those are sent.</para>
/// </summary>
public static class ShareLinkChunkedUploader {
    /// <summary>Attempts per request.</summary>
    public const int MaxAttempts = 5;

    /// <summary>Default chunk size (4 MiB); the relay reports the real value from <c>begin</c>.</summary>
    public const long DefaultChunkSizeBytes = 4194304L;

    /// <summary>Statuses worth retrying: any 5xx, 408 and 429.</summary>
    public static bool IsTransientStatus(HttpStatusCode s) =>
        (int)s >= 500 || s == HttpStatusCode.RequestTimeout || s == HttpStatusCode.TooManyRequests;

    /// <summary>Backoff before retry <paramref name="attempt"/> (1-based): 500 ms, doubling, capped at 8 s.</summary>
    public static Task DefaultBackoffAsync(int attempt, CancellationToken ct) =>
        Task.Delay((int)Math.Min(8000d, 500d * Math.Pow(2d, attempt - 1)), ct);

    /// <summary>
    /// Indexes a body lists as still missing (<c>missingChunks</c>), in the relay's own order.
    /// Empty when the body carries none or the list is malformed.
    /// </summary>
    public static List<int> ParseMissingChunks(string? body) {
        // A null, empty or whitespace body gives an empty list without any parsing.
        if (string.IsNullOrWhiteSpace(body)) return [];
        try {
            using var doc = JsonDocument.Parse(body);
            // Every kind of failure gives the same empty list as a body with no list at all: a
            // non-object root, a repeated key, a non-integer element or unparsable text. Callers
            // cannot tell these cases apart.
            return TryReadMissingChunks(doc.RootElement, out var missing) ? missing : [];
        } catch (JsonException) { return []; }
    }

    /// <summary>
    /// Succeeds only when the root is an object with exactly one missingChunks property whose value
    /// is an array of Int32 numbers. Array order and duplicate entries are kept. An empty array
    /// succeeds with an empty list.
    /// </summary>
    private static bool TryReadMissingChunks(JsonElement root, out List<int> missing)
    {
        missing = [];
        if (root.ValueKind != JsonValueKind.Object) return false;

        // A JSON object can contain a property more than once. Accept only one, exact
        // property so ambiguity cannot choose a different missing-piece list.
        JsonElement raw = default;
        var found = false;
        foreach (var property in root.EnumerateObject()) {
            if (property.Name != "missingChunks") continue;
            // A second missingChunks property, or a value that is not an array, rejects the whole
            // body at once. For example, {"missingChunks":[1],"missingChunks":[2]} gives false
            // rather than either list.
            if (found || property.Value.ValueKind != JsonValueKind.Array) return false;
            found = true;
            raw = property.Value;
        }
        if (!found) return false;
        var list = new List<int>();
        foreach (var el in raw.EnumerateArray()) {
            // A value such as 1.5 or 3000000000 fails TryGetInt32 and rejects the whole list
            // instead of being skipped.
            if (el.ValueKind != JsonValueKind.Number || !el.TryGetInt32(out var i)) return false;
            list.Add(i);
        }
        // The list is only assigned here, so every false return leaves the caller with the empty
        // list set at the start.
        missing = list;
        return true;
    }

    /// <summary>
    /// Sorts a complete answer into three cases. Other means the body does not claim to be an
    /// incomplete status, so the caller treats it as a normal answer. Invalid means it claims
    /// incomplete but is malformed. Incomplete means it is well formed, and missing then holds the
    /// list.
    /// </summary>
    private static MissingChunksResponse ParseMissingChunksResponse(string? body, out List<int> missing)
    {
        missing = [];
        if (string.IsNullOrWhiteSpace(body)) return MissingChunksResponse.Other;
        try {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return MissingChunksResponse.Other;

            // A relay status object has one typed field. A body with both fields or either
            // field repeated is not that response, so malformed input remains recoverable
            // without choosing whichever duplicate a consumer reads last.
            var statusFieldCount = 0;
            var hasIncomplete = false;
            var allIncomplete = true;
            foreach (var property in root.EnumerateObject()) {
                // Property names are matched exactly and with case. The value check below ignores
                // case, so "Incomplete" counts.
                if (property.Name is not "status" and not "error") continue;

                statusFieldCount++;
                var hasIncompleteValue = property.Value.ValueKind == JsonValueKind.String &&
                    string.Equals(property.Value.GetString(), "incomplete", StringComparison.OrdinalIgnoreCase);
                // hasIncomplete records that some status or error field says incomplete, while
                // allIncomplete records that every one does. For
                // {"status":"incomplete","error":"x"} the count is 2 and allIncomplete is false,
                // so the result is Invalid.
                hasIncomplete |= hasIncompleteValue;
                allIncomplete &= hasIncompleteValue;
            }
            // If no field says incomplete the answer is Other, even when a missingChunks list is
            // present.
            if (!hasIncomplete) return MissingChunksResponse.Other;
            // {"status":"incomplete","missingChunks":[2,5]} gives Incomplete with [2,5].
            // {"error":"incomplete"} with no list gives Invalid, because TryReadMissingChunks
            // fails.
            return statusFieldCount == 1 &&
                allIncomplete &&
                TryReadMissingChunks(root, out missing)
                    ? MissingChunksResponse.Incomplete
                    : MissingChunksResponse.Invalid;
        } catch (JsonException) { return MissingChunksResponse.Other; }
    }

    /// <summary>
    /// On success SuccessJson holds the link JSON and E2eFragment and PlainSizeBytes are set. On
    /// failure ErrorBody holds the relay body or a message. NoResponse marks a request that got no
    /// HTTP answer at all. StaleOperation marks a begin refusal whose operation the lookup reports
    /// as unusable.
    /// </summary>
    public sealed record Outcome(HttpStatusCode Status, string? ErrorBody, string? SuccessJson,
        string? E2eFragment = null, long? PlainSizeBytes = null, bool StaleOperation = false, bool NoResponse = false);

    /// <summary>
    /// Reused is read from the JSON name "reusable". The other names come from the snake_case
    /// naming policy, for example upload_id.
    /// </summary>
    private sealed record BeginResponse(string UploadId, long ChunkSizeBytes, int TotalChunks,
        [property: JsonPropertyName("reusable")] bool Reused = false);
    private sealed record UploadLimitsResponse([property: JsonPropertyName("max_upload_size_bytes")] long MaxUploadBytes);
    /// <summary>
    /// Token is read from "public_token". The other fields follow the snake_case policy, so
    /// ActivityId matches activity_id.
    /// </summary>
    private sealed record LookupResponse(
        string Status, string? ReasonCode, string ActivityId, [property: JsonPropertyName("public_token")] string? Token, string? OriginalFileName,
        long? SizeBytes, string? ContentHash, int EncryptionVersion, string? CreatedAtUtc,
        string? ExpiresAtUtc, string? RecipientEmail);

    /// <summary>
    /// The result of sorting a 409 complete body; see ParseMissingChunksResponse.
    /// </summary>
    private enum MissingChunksResponse
    {
        Other,
        Invalid,
        Incomplete
    }
    /// <summary>
    /// Code holds the "error" string of a refused begin.
    /// </summary>
    private sealed record BeginRefusal([property: JsonPropertyName("error")] string? Code);
    /// <summary>SHA-256 over the file, read once, as upper-case hex.</summary>
    public static async Task<string> ComputeContentHashAsync(string filePath, CancellationToken ct = default) {
        // The file is streamed through the hash in 80 KiB blocks, so it is never held in memory
        // whole.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var stream = TransferFileAccess.OpenSequentialRead(filePath);
        var buf = new byte[81920];
        int n;
        while ((n = await stream.ReadAsync(buf.AsMemory(), ct)) > 0) hash.AppendData(buf, 0, n);
        // Convert.ToHexString gives upper-case hex. The comparisons in this class ignore case, so
        // lower-case hashes from callers or the relay still match.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Uploads <paramref name="filePath"/> as an encrypted share link via the chunked protocol.
    /// Reads the relay's upload limit, encrypts the file to a temporary copy, and — when
    /// <paramref name="operationId"/> already produced a ready link for the same ciphertext — returns
    /// that link instead of uploading again. Otherwise it runs <c>begin</c>, the chunk PUTs and
    /// <c>complete</c>, resending only the pieces an <c>incomplete</c> answer names. The link's
    /// fragment is returned with a successful completion only.
    /// </summary>
    public static async Task<Outcome> UploadAsync(string serverUrl, string filePath,
        string? recipientEmail, int? maxDownloads, Func<Task<string?>> tokenProvider,
        Func<string?, HttpClient> clientFactory, IProgress<int>? progress, CancellationToken ct,
        Func<int, CancellationToken, Task>? backoff = null, int? expiresInHours = null, string? noteText = null,
        string? operationId = null, string? expectedContentHash = null,
        ReadOnlyMemory<byte>? encryptionKey = null, ReadOnlyMemory<byte>? noncePrefix = null) {
        // Trailing slashes are removed so that appended paths such as "/share-links/uploads"
        // always have a single separator.
        var baseUrl = serverUrl.TrimEnd('/');
        var note = TransferNoteText.Validate(noteText);
        // The note is checked before any file or network work. The error body reports a 4096
        // maximum and the note's actual length.
        if (note.IsTooLong)
            return new Outcome(HttpStatusCode.BadRequest,
                JsonSerializer.Serialize(new {
                    error = "note_too_long",
                    maxLength = 4096,
                    length = note.Length
                }), null);
        // A zero-length file is refused here, before a session is opened.
        var sourceSizeBytes = new FileInfo(filePath).Length;
        if (sourceSizeBytes <= 0)
            return new Outcome(HttpStatusCode.BadRequest, "Empty files cannot be shared as a link.", null);
        // A null executor means no account session could be obtained, so the result is 401 without
        // any request being sent.
        using var executor = await AuthenticatedRequestExecutor.CreateAsync(tokenProvider, clientFactory);
        if (executor is null) return new Outcome(HttpStatusCode.Unauthorized, "No usable account session.", null);
        // Property names are matched case-insensitively in snake_case, so the records read fields
        // such as max_upload_size_bytes.
        var jsonOpts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
        // Every request below uses this one policy, so the limits, lookup, begin, chunk and
        // complete calls all share the same retry settings.
        var requestPolicy = new RetryPolicy(MaxAttempts, 500, 8000, 2d, 0d);

        // The relay's share-link size ceiling comes from the server config — read it once up front
        // and fail fast if we can't.
        var limitsResult = await executor.SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, baseUrl + "/share-links/upload-limits"),
            requestPolicy, IsTransientStatus, ct, backoff);
        // A null response means no HTTP answer arrived even after retries. The executor's status
        // is passed on and the outcome is marked NoResponse.
        if (limitsResult.Response is null)
            return new Outcome(limitsResult.Status,
                limitsResult.Exception?.Message ?? "Could not read the relay's share-link upload limit.", null,
                NoResponse: true);
        long maximumEncryptedBytes;
        using (limitsResult.Response)
        {
            var limitsJson = await limitsResult.Response.Content.ReadAsStringAsync(ct);
            // A lost session is reported as 401 with whatever body came back, before the status
            // code is checked.
            if (limitsResult.NoSession)
                return new Outcome(HttpStatusCode.Unauthorized, limitsJson, null);
            if (!limitsResult.Response.IsSuccessStatusCode)
                return new Outcome(limitsResult.Response.StatusCode, limitsJson, null);
            var limits = JsonSerializer.Deserialize<UploadLimitsResponse>(limitsJson, jsonOpts);
            // A missing, zero or negative limit is treated as a bad relay answer (502) and not as
            // "no limit".
            if (limits is null || limits.MaxUploadBytes <= 0)
                return new Outcome(HttpStatusCode.BadGateway, "The relay returned an invalid share-link upload limit.", null);
            maximumEncryptedBytes = limits.MaxUploadBytes;
        }
        // The relay's limit applies to the encrypted size; convert it to the largest plaintext that fits.
        var maxPlaintextBytes = ShareLinkE2eProtocol.MaximumPlaintextSizeForWireLimit(
            maximumEncryptedBytes);
        // The check is against the plaintext size derived from the encrypted limit, not against
        // the limit itself.
        if (sourceSizeBytes > maxPlaintextBytes)
            return new Outcome(HttpStatusCode.RequestEntityTooLarge,
                $"'{Path.GetFileName(filePath)}' is larger than this relay accepts for an encrypted share link " +
                $"({maxPlaintextBytes:N0} bytes maximum).", null);

        // Whether a ready link can be reused is decided now but used only after encryption,
        // because the lookup needs the encrypted file's hash.
        var reusingOperation = !string.IsNullOrWhiteSpace(operationId);
        // Hash the local bytes immediately before encrypting them, so a source that changed since the
        // caller last looked is refused instead of sent.
        var actualContentHash = await ComputeContentHashAsync(filePath, ct);
        // The length is checked again after hashing, and the hash is compared with the caller's
        // expected hash after trimming and ignoring case. The hash check is skipped when no
        // expected hash is given, but the length check always runs.
        if (new FileInfo(filePath).Length != sourceSizeBytes ||
            (!string.IsNullOrWhiteSpace(expectedContentHash) &&
             !actualContentHash.Equals(expectedContentHash.Trim(), StringComparison.OrdinalIgnoreCase)))
            return new Outcome(HttpStatusCode.BadRequest,
                $"'{Path.GetFileName(filePath)}' changed on disk before it was sent. Send it again.", null);

        // The name is normalized to FormC, so the fragment and the encrypted file both carry the
        // same composed form of the name.
        var originalFileName = Path.GetFileName(filePath).Normalize(NormalizationForm.FormC);
        // ToArray copies any key or nonce prefix the caller supplies, so zeroing these arrays
        // later leaves the caller's memory untouched.
        var e2eKey = encryptionKey?.ToArray() ?? ShareLinkE2eProtocol.CreateKey();
        var e2eNoncePrefix = noncePrefix?.ToArray() ?? ShareLinkE2eProtocol.CreateNoncePrefix();
        string attemptFragment;
        ShareLinkE2eEncryptedFile encryptedFile;
        try {
            attemptFragment = ShareLinkE2eProtocol.BuildFragment(
                e2eKey, originalFileName, sourceSizeBytes, note.Text);
            encryptedFile = await ShareLinkE2eProtocol.EncryptToTemporaryFileAsync(
                filePath, originalFileName, sourceSizeBytes, actualContentHash,
                e2eKey, e2eNoncePrefix, ct);
        } finally {
            // Zeroing sits in finally, so the key material is wiped even when encryption throws.
            // The fragment has already been built from the key by then.
            CryptographicOperations.ZeroMemory(e2eKey);
            CryptographicOperations.ZeroMemory(e2eNoncePrefix);
        }

        // encryptedFile is disposed when this block exits, on every return path below.
        using (encryptedFile) {
            var uploadPath = encryptedFile.Path;
            // sizeBytes and uploadHash describe the encrypted wire file. They are what begin,
            // lookup, complete and the chunk reads use, not the source file's values.
            var sizeBytes = encryptedFile.WireSizeBytes;
            var uploadHash = encryptedFile.WireHash;

            // The lookup is best effort. A missing answer, a lost session, an error status or a
            // link that is not ready all fall through to a normal begin.
            if (reusingOperation)
            {
                var lookupResult = await executor.SendAsync(LookupRequest,
                    requestPolicy, IsTransientStatus, ct, backoff);
                if (lookupResult.Response is not null)
                {
                    using var lookup = lookupResult.Response;
                    var body = await lookup.Content.ReadAsStringAsync(ct);
                    if (!lookupResult.NoSession && lookup.IsSuccessStatusCode)
                    {
                        var re = JsonSerializer.Deserialize<LookupResponse>(body, jsonOpts);
                        // Reuse needs a link-ready status, encryption version 1, a non-blank
                        // activity id and token, and a content hash equal to this attempt's wire
                        // hash.
                        if (re?.Status == "link-ready" && re.EncryptionVersion == 1 &&
                            !string.IsNullOrWhiteSpace(re.ActivityId) &&
                            !string.IsNullOrWhiteSpace(re.Token) &&
                            string.Equals(re.ContentHash, uploadHash, StringComparison.OrdinalIgnoreCase))
                        {
                            // Builds link JSON from the lookup. Fields the relay leaves out are
                            // filled with local values or the current time, and downloadCount is
                            // reported as 0 with revoked as false.
                            var json = JsonSerializer.Serialize(new {
                                activityId = re.ActivityId,
                                token = re.Token,
                                originalFileName = re.OriginalFileName ?? originalFileName,
                                sizeBytes = re.SizeBytes ?? sizeBytes,
                                contentHash = re.ContentHash ?? string.Empty,
                                maxDownloads,
                                downloadCount = 0,
                                createdAt = re.CreatedAtUtc ?? DateTimeOffset.UtcNow.ToString("O"),
                                expiresAt = re.ExpiresAtUtc ?? DateTimeOffset.UtcNow.ToString("O"),
                                recipientEmail = re.RecipientEmail,
                                revoked = false,
                                encryptionVersion = 1
                            });
                            // The returned fragment is the one built from this attempt's key.
                            return new Outcome(HttpStatusCode.OK, string.Empty, json, attemptFragment, sourceSizeBytes);
                        }
                    }
                }
            }

            // BeginRequest is passed as a factory, because an HttpRequestMessage cannot be sent
            // twice and each try needs a new one.
            var beginResult = await executor.SendAsync(BeginRequest, requestPolicy, IsTransientStatus, ct, backoff);
            if (beginResult.Response is null)
                return new Outcome(beginResult.Status,
                    beginResult.Exception?.Message ?? "Couldn't start the upload.", null,
                    NoResponse: true);
            BeginResponse? begin;
            using (beginResult.Response)
            {
                var beginJson = await beginResult.Response.Content.ReadAsStringAsync(ct);
                if (beginResult.NoSession) return new Outcome(HttpStatusCode.Unauthorized, beginJson, null);
                if (!beginResult.Response.IsSuccessStatusCode)
                {
                    // A refusal is only flagged stale when all of these hold: the status is 409,
                    // an operation id was given, the code is upload_unavailable, and the follow-up
                    // lookup confirms the operation is unusable.
                    var refused = beginResult.Response.StatusCode == HttpStatusCode.Conflict &&
                        !string.IsNullOrWhiteSpace(operationId) &&
                        ReadBeginRefusalCode(beginJson, jsonOpts) == "upload_unavailable";
                    if (refused)
                        refused = IsUnusableLookup(await LookupUploadAsync());
                    if (refused)
                        return new Outcome(beginResult.Response.StatusCode, beginJson, null,
                            StaleOperation: true);

                    return new Outcome(beginResult.Response.StatusCode, beginJson, null);
                }
                begin = JsonSerializer.Deserialize<BeginResponse>(beginJson, jsonOpts);
            }
            // A missing upload id or a non-positive chunk size is reported as 503, since chunk
            // offsets could not be computed.
            if (begin is null || string.IsNullOrWhiteSpace(begin.UploadId) || begin.ChunkSizeBytes <= 0)
                return new Outcome(HttpStatusCode.ServiceUnavailable, "Couldn't start the upload.", null);

            // This is the same value as uploadHash. CompleteRequest captures it as the hash of the
            // whole file.
            var fullContentHash = encryptedFile.WireHash;
            if (!begin.Reused)
            {
                // A fresh upload sends every piece before completing; a reused one waits for the
                // relay to name what it still lacks.
                var checksum = await ComputeContentHashAsync(uploadPath, ct);
                if (!checksum.Equals(uploadHash, StringComparison.OrdinalIgnoreCase))
                    return new Outcome(HttpStatusCode.BadRequest, ChangedWhileSendingMessage(), null);

                (progress as IShareLinkUploadProgress)?.ReportNoRetainedChunks();
                // Progress is a whole percentage of TotalChunks.
                progress?.Report(0);
                await using (var src = TransferFileAccess.OpenSequentialRead(uploadPath)) {
                    for (int i = 0; i < begin.TotalChunks; i++) {
                        ct.ThrowIfCancellationRequested();
                        // An empty result means the chunk could not be read in full, which is
                        // reported as the file having changed.
                        var payloadBytes = await ReadChunkAsync(src, i, begin.ChunkSizeBytes);
                        if (payloadBytes.Length == 0)
                            return new Outcome(HttpStatusCode.BadRequest, ChangedWhileSendingMessage(), null);
                        // Each PUT carries the chunk's own SHA-256 as upper-case hex in
                        // X-Chunk-Sha256.
                        var put = await PutChunkAsync(begin.UploadId, i, payloadBytes,
                            Convert.ToHexString(SHA256.HashData(payloadBytes)));
                        if (!put.Ok)
                            return new Outcome(put.Status, put.Error, null, NoResponse: put.NoResponse);
                        // After chunk index 2 of 8 the report is 3*100/8 = 37.
                        progress?.Report(begin.TotalChunks > 0 ? (i + 1) * 100 / begin.TotalChunks : 100);
                    }
                }
            }

            HttpStatusCode? lastStatus = null;
            // A reused upload sends nothing up front, so its first complete is spent learning the
            // missing list. It gets one extra attempt so it has the same number of resend rounds
            // as a fresh upload.
            var completeAttempts = begin.Reused ? MaxAttempts + 1 : MaxAttempts;
            for (var attempt = 1; attempt <= completeAttempts; attempt++) {
                ct.ThrowIfCancellationRequested();
                var result = await executor.SendAsync(CompleteRequest,
                    requestPolicy, IsTransientStatus, ct, backoff);
                // Each complete is sent with the full retry policy. No answer at all ends the
                // upload.
                if (result.Response is null)
                    return new Outcome(result.Status,
                        result.Exception?.Message ?? "The upload couldn't be finalized after several retries.", null,
                        NoResponse: true);
                HttpStatusCode status;
                string json;
                using (result.Response) {
                    status = result.Response.StatusCode;
                    json = await result.Response.Content.ReadAsStringAsync(ct);
                    if (result.NoSession)
                        return new Outcome(HttpStatusCode.Unauthorized, json, null);
                    // RetryExhausted means transient statuses kept coming until the policy gave
                    // up. ExhaustedStatus chooses the reported code.
                    if (result.RetryExhausted)
                        return new Outcome(ExhaustedStatus(result),
                            "The upload couldn't be finalized after several retries.", null);
                    lastStatus = status;
                }

                // Only a 409 is checked for an incomplete list. Other 409 bodies fall through to
                // the plain error return.
                if (status == HttpStatusCode.Conflict)
                {
                    // {"status":"incomplete","missingChunks":[…]} names the pieces the relay still lacks.
                    var missingResponse = ParseMissingChunksResponse(json, out var missing);
                    if (missingResponse != MissingChunksResponse.Other)
                    {
                        // Rejects a malformed claim, an empty list, an index out of range or a
                        // repeated index. With TotalChunks 4, the list [1,4] is rejected because 4
                        // is out of range, and the result is 502.
                        if (missingResponse == MissingChunksResponse.Invalid ||
                            missing.Count == 0 ||
                            missing.Any(index => index < 0 || index >= begin.TotalChunks) ||
                            missing.Distinct().Count() != missing.Count)
                        {
                            Telemetry.CaptureNotice("Share-link resume refused an invalid missing-chunk set",
                                "sharelink", new[] { "sharelink.resume-invalid-chunks" });
                            return new Outcome(HttpStatusCode.BadGateway,
                                "The relay returned an invalid missing-piece list.", null);
                        }

                        int I = Math.Max(0, begin.TotalChunks - missing.Count);
                        // On the first round of a reused upload, a list that names every chunk
                        // means the relay kept nothing from before.
                        if (attempt == 1 && I == 0 && begin.Reused)
                            (progress as IShareLinkUploadProgress)?.ReportNoRetainedChunks();
                        progress?.Report(begin.TotalChunks > 0 ? I * 100 / begin.TotalChunks : 100);
                        // The local size already equals the relay's; the bytes in the file may not.
                        var currentHash = await ComputeContentHashAsync(uploadPath, ct);
                        if (!currentHash.Equals(uploadHash, StringComparison.OrdinalIgnoreCase))
                            return new Outcome(HttpStatusCode.BadRequest, ChangedWhileSendingMessage(), null);
                        await using (var src = TransferFileAccess.OpenSequentialRead(uploadPath)) {
                            // Pieces are resent in the order the relay listed them.
                            foreach (var ci in missing) {
                                ct.ThrowIfCancellationRequested();
                                var payloadBytes = await ReadChunkAsync(src, ci, begin.ChunkSizeBytes);
                                if (payloadBytes.Length == 0)
                                    return new Outcome(HttpStatusCode.BadRequest, ChangedWhileSendingMessage(), null);
                                var put = await PutChunkAsync(begin.UploadId, ci, payloadBytes,
                                    Convert.ToHexString(SHA256.HashData(payloadBytes)));
                                if (!put.Ok)
                                    return new Outcome(put.Status, put.Error, null, NoResponse: put.NoResponse);
                                I++;
                                progress?.Report(begin.TotalChunks > 0 ? I * 100 / begin.TotalChunks : 100);
                            }
                        }
                        // The next round sends complete again, which either succeeds or names
                        // further missing pieces.
                        continue;
                    }
                }

                // Any non-2xx answer is returned with its body, including a 409 that is not an
                // incomplete status.
                if ((int)status is < 200 or >= 300)
                    return new Outcome(status, json, null);
                // Success is the only place in the chunked path where the fragment and the
                // plaintext size are returned.
                return new Outcome(status, string.Empty, json, attemptFragment, sourceSizeBytes);
            }
            // This is reached only after every attempt ended with an incomplete list that was
            // resent.
            return new Outcome(HttpStatusCode.ServiceUnavailable,
                lastStatus is null
                    ? "The upload couldn't be finalized after several retries."
                    : $"The upload couldn't be finalized: the relay still reported missing pieces after {MaxAttempts} attempts (its last answer was HTTP {(int)lastStatus.Value}).",
                null);

            // The message states the expected size of the source file.
            string ChangedWhileSendingMessage() =>
                $"'{Path.GetFileName(filePath)}' changed on disk while it was being sent " +
                $"({sourceSizeBytes:N0} bytes expected). Send it again.";

            // Returns Ok plus the status and error text to report. NoResponse is true only when no
            // HTTP answer was received.
            async Task<(bool Ok, HttpStatusCode Status, string Error, bool NoResponse)> PutChunkAsync(
                string uploadId, int chunkIndex, byte[] payload, string chunkHash) {
                var put = await executor.SendAsync(() => {
                    var r = new HttpRequestMessage(HttpMethod.Put,
                        $"{baseUrl}/share-links/uploads/{uploadId}/chunks/{chunkIndex}")
                    { Content = new ByteArrayContent(payload) };
                    r.Headers.TryAddWithoutValidation("X-Chunk-Sha256", chunkHash);
                    return r;
                },
                    requestPolicy, IsTransientStatus, ct, backoff);
                if (put.Response is null)
                    return (false, put.Status,
                        put.Exception?.Message ?? "The upload kept failing after several retries.", true);
                using var response = put.Response;
                // The body is only read for a failed PUT, where it becomes the error text.
                var body = response.IsSuccessStatusCode
                    ? string.Empty
                    : await response.Content.ReadAsStringAsync(ct);
                // A lost session becomes 401, whatever status the server sent.
                if (put.NoSession)
                    return (false, HttpStatusCode.Unauthorized, body, false);
                if (response.IsSuccessStatusCode)
                    return (true, response.StatusCode, string.Empty, false);
                // Retries exhausted on a transient status give a generic message together with the
                // last status.
                if (put.RetryExhausted)
                    return (false, response.StatusCode, "The upload kept failing after several retries.", false);
                return (false, response.StatusCode, body, false);
            }

            // The offset is computed as a long. With 4 MiB chunks and a 10 MiB file, index 2
            // starts at 8 MiB and reads 2 MiB, while index 3 would have a negative length and
            // gives an empty result.
            async Task<byte[]> ReadChunkAsync(FileStream s, int chunkIndex, long chunkSize) {
                var pos = chunkIndex * chunkSize;
                var len = (int)Math.Min(chunkSize, sizeBytes - pos);
                if (len <= 0) return [];
                var buf = new byte[len];
                s.Position = pos;
                var read = 0;
                // ReadAsync can return fewer bytes than asked for, so the loop keeps reading until
                // the chunk is full or end of file.
                while (read < len) {
                    var n = await s.ReadAsync(buf.AsMemory(read, len - read), ct);
                    if (n <= 0) break;
                    read += n;
                }
                // A short read gives an empty array, which callers report as the file having
                // changed while it was sent.
                return read == len ? buf : [];
            }

            // Gives null for no response, a lost session, a non-success status or JSON that does
            // not parse.
            async Task<LookupResponse?> LookupUploadAsync()
            {
                var lookupResult = await executor.SendAsync(LookupRequest, requestPolicy, IsTransientStatus, ct, backoff);
                if (lookupResult.Response is null)
                    return null;
                using var lookup = lookupResult.Response;
                if (lookupResult.NoSession || !lookup.IsSuccessStatusCode)
                    return null;
                var body = await lookup.Content.ReadAsStringAsync(ct);
                try {
                    return JsonSerializer.Deserialize<LookupResponse>(body, jsonOpts);
                } catch (JsonException) {
                    return null;
                }
            }

            // Both callers check that operationId is non-blank first. The query asks for the
            // chunked route, the public token, and a match on the wire content hash.
            HttpRequestMessage LookupRequest() =>
                new(HttpMethod.Get,
                    $"{baseUrl}/share-links/lookup?operationId={Uri.EscapeDataString(operationId!)}" +
                    $"&route=chunked&includePublicToken=true&contentHash={Uri.EscapeDataString(uploadHash)}");

            // The relay is told only a fixed placeholder name. The real file name travels inside
            // the encrypted file and the fragment.
            HttpRequestMessage BeginRequest() =>
                new(HttpMethod.Post, baseUrl + "/share-links/uploads")
                {
                    Content = JsonContent.Create(new
                    {
                        fileName = "encrypted-file",
                        sizeBytes,
                        recipientEmail,
                        maxDownloads,
                        expiresInHours,
                        operationId,
                        contentHash = uploadHash,
                        encryptionVersion = 1
                    })
                };

            // This is only called after begin has been checked as non-null with an upload id.
            HttpRequestMessage CompleteRequest() =>
                new(HttpMethod.Post, baseUrl + "/share-links/uploads/" + begin!.UploadId + "/complete")
                {
                    Content = JsonContent.Create(new { contentHash = fullContentHash })
                };
        }
    }

    /// <summary>
    /// A body that is not valid JSON gives null, so the refusal is not treated as
    /// upload_unavailable.
    /// </summary>
    private static string? ReadBeginRefusalCode(string? body, JsonSerializerOptions jsonOpts)
    {
        try { return JsonSerializer.Deserialize<BeginRefusal>(body!, jsonOpts)?.Code; }
        // Callers already have the raw body and will map the refusal itself.
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// If the exhausted result carries no response, it is reported as 503.
    /// </summary>
    private static HttpStatusCode ExhaustedStatus(AuthenticatedRequestResult result)
        => result.HasResponse ? result.Status : HttpStatusCode.ServiceUnavailable;

    /// <summary>
    /// An operation counts as unusable when it is revoked, expired or failed-retryable, or
    /// outcome-unknown with reason lookup_horizon_unknown. A null lookup or any other status counts
    /// as usable, so the begin refusal is not marked stale.
    /// </summary>
    private static bool IsUnusableLookup(LookupResponse? lookup)
    {
        if (lookup?.Status is null) return false;
        return lookup.Status switch
        {
            "outcome-unknown" => lookup.ReasonCode is "lookup_horizon_unknown",
            "revoked" or "expired" or "failed-retryable" => true,
            _ => false
        };
    }
}
