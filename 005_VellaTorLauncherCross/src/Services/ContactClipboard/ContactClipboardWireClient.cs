/*
 * Wraps the relay's contact-clipboard HTTP API for one signed-in device: it reads and publishes
 * the device's own key set, reads contact key sets, exchanges device grants, and drives an offer
 * from creation through listing, claim, content download, copied receipt, decline or recall. Every
 * call builds a fresh HttpClient from the injected factory, stamps it with the bearer token and
 * device id, and sends one request. Responses pass through one pipeline that turns relay errors
 * into normalised protocol codes and unreadable bodies into "invalid_response". Two optional
 * filter hooks can replace the results of incoming listing and copied acknowledgement before
 * callers see them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal sealed class ContactClipboardWireClient
{
    /// <summary>
    /// The normalised code of the relay's contact_clipboard_device_approval_required refusal: this
    /// device holds no approved key set yet and needs a device grant first.
    /// </summary>
    internal const string DeviceGrantRequired = "device_key_approval_required";

    /// <summary>
    /// Web defaults give camelCase names, but case-insensitive matching is turned back off, so
    /// response fields must match the camelCase names exactly.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = false };

    /// <summary>
    /// Called with the access token and a 30-second timeout each time a request is built; the
    /// client it returns is disposed after that one request.
    /// </summary>
    private readonly Func<string, TimeSpan, HttpClient> _clientFactory;
    private readonly string _baseUrl;
    private readonly string _accessToken;
    private readonly string _deviceId;
    /// <summary>
    /// Receives "get" or "publish" plus the HTTP status for own-key-set reads and publishes only;
    /// any exception it throws is swallowed in SendAsync.
    /// </summary>
    private readonly Action<string, HttpStatusCode>? _observeOwnKeySetResponse;

    internal string DeviceId => _deviceId;

    /// <summary>
    /// When set, gets the offer and the relay's copied result and may return a replacement; a null
    /// return keeps the relay's result.
    /// </summary>
    internal Func<
        ContactClipboardOfferDto,
        ContactClipboardWireResult<ContactClipboardOfferDto>,
        ContactClipboardWireResult<ContactClipboardOfferDto>
    >? QaAcknowledgementFilter { get; set; }

    /// <summary>
    /// Applied only to incoming listings, never to sent ones; a null return keeps the listed page
    /// unchanged.
    /// </summary>
    internal Func<
        ContactClipboardWireResult<ContactClipboardOfferPage>,
        ContactClipboardWireResult<ContactClipboardOfferPage>
    >? QaIncomingFilter { get; set; }

    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 token, 64 characters, which changes whenever the token
    /// changes without carrying the token itself.
    /// </summary>
    internal string AuthenticationStamp =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_accessToken)));

    public ContactClipboardWireClient(
        string baseUrl,
        string accessToken,
        string deviceId,
        Func<string, TimeSpan, HttpClient> clientFactory,
        Action<string, HttpStatusCode>? observeOwnKeySetResponse = null)
    {
        // Trailing slashes are trimmed because every path starts with '/', so a base ending in '/'
        // would otherwise produce a double slash.
        _baseUrl = baseUrl.TrimEnd('/');
        _accessToken = string.IsNullOrWhiteSpace(accessToken)
            ? throw new ArgumentException("Access token is required.")
            : accessToken;
        _deviceId = string.IsNullOrWhiteSpace(deviceId)
            ? throw new ArgumentException("Device id is required.")
            : deviceId;
        // The factory is required, while the key-set observer may be null.
        _clientFactory = clientFactory ??
            throw new ArgumentNullException(nameof(clientFactory));
        _observeOwnKeySetResponse = observeOwnKeySetResponse;
    }

    /// <summary>
    /// SendAsync matches this exact method and path to report the status to the key-set observer,
    /// so changing the path here stops those reports.
    /// </summary>
    public Task<ContactClipboardWireResult<ContactClipboardKeySetDto>> GetOwnKeySetAsync(
        CancellationToken cancellationToken) =>
        SendJsonAsync<ContactClipboardKeySetDto>(
            HttpMethod.Get,
            "/contact-clipboard/v1/me/keyset?includeRekey=true",
            body: null,
            cancellationToken);

    public Task<ContactClipboardWireResult<ContactClipboardKeySetDto>> GetContactKeySetAsync(
        Guid participantId,
        CancellationToken cancellationToken) =>
        SendJsonAsync<ContactClipboardKeySetDto>(
            HttpMethod.Get,
            "/contact-clipboard/v1/contacts/" +
                ContactClipboardCanonical.ParticipantIdText(participantId) +
                "/keyset",
            body: null,
            cancellationToken);

    /// <summary>
    /// Puts the joining device's sealed grant under the join request id from the parameter, while
    /// the body carries the ids, device keys and epoch from the envelope's transcript. Binary
    /// fields go out as base64url, and comparedCodeConfirmed is always true.
    /// expectedDirectoryRevision carries the directory revision the caller last saw.
    /// </summary>
    public Task<ContactClipboardWireResult<ContactClipboardDeviceGrantMutationDto>> PutOwnDeviceGrantAsync(
        Guid joinRequestId,
        long expectedDirectoryRevision,
        ContactClipboardDeviceGrantEnvelope envelope,
        CancellationToken cancellationToken) =>
        SendJsonAsync<ContactClipboardDeviceGrantMutationDto>(
            HttpMethod.Put,
            "/contact-clipboard/v1/me/device-grants/" +
                ContactClipboardCanonical.ParticipantIdText(joinRequestId),
            new
            {
                expectedDirectoryRevision,
                comparedCodeConfirmed = true,
                grant = new
                {
                    relayDomain = envelope.Transcript.RelayDomain,
                    ownerParticipantId = ContactClipboardCanonical.ParticipantIdText(
                        envelope.Transcript.OwnerParticipantId),
                    joinRequestId = ContactClipboardCanonical.ParticipantIdText(
                        envelope.Transcript.JoinRequestId),
                    grantingDeviceId = envelope.Transcript.GrantingDeviceId,
                    grantingDevicePublicKey =
                        ContactClipboardCanonical.Base64Url(
                            envelope.Transcript.GrantingDevicePublicSpki),
                    joiningDeviceId = envelope.Transcript.JoiningDeviceId,
                    joiningDevicePublicKey =
                        ContactClipboardCanonical.Base64Url(
                            envelope.Transcript.JoiningDevicePublicSpki),
                    grantEpoch = envelope.GrantEpoch,
                    keySetHash = ContactClipboardCanonical.Base64Url(
                        envelope.KeySetHash),
                    nonce = ContactClipboardCanonical.Base64Url(
                        envelope.Nonce),
                    ciphertext = ContactClipboardCanonical.Base64Url(
                        envelope.Ciphertext),
                },
            },
            cancellationToken);

    public async Task<ContactClipboardWireResult<ContactClipboardDeviceGrantDto>> GetOwnDeviceGrantAsync(
        Guid joinRequestId,
        CancellationToken cancellationToken)
    {
        var result = await SendJsonAsync<ContactClipboardDeviceGrantDto>(
            HttpMethod.Get,
            "/contact-clipboard/v1/me/device-grants/" +
                ContactClipboardCanonical.ParticipantIdText(joinRequestId),
            body: null,
            cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded) return result;
        // A grant whose fields do not rebuild the envelope, or whose digest does not match, is an
        // invalid response here, so callers never meet a malformed relay grant.
        try
        {
            // Reading these two properties is what triggers the rebuild and digest checks that may
            // throw.
            _ = result.Value!.Grant;
            _ = result.Value.PeerPublicKeyBase64;
            return result;
        }
        catch (Exception error) when (error is FormatException or CryptographicException or ArgumentException)
        {
            // Reported with status 200 because the HTTP exchange itself succeeded; only the grant
            // content was unusable.
            return new(null, new ContactClipboardWireError(HttpStatusCode.OK, "invalid_response", false));
        }
    }

    public Task<ContactClipboardWireResult<ContactClipboardDeviceGrantStateDto>> GetOwnDeviceGrantStateAsync(
        Guid joinRequestId,
        CancellationToken cancellationToken) =>
        SendJsonAsync<ContactClipboardDeviceGrantStateDto>(
            HttpMethod.Get,
            "/contact-clipboard/v1/me/device-grants/" +
                ContactClipboardCanonical.ParticipantIdText(joinRequestId) + "/status",
            body: null,
            cancellationToken);

    /// <summary>
    /// Posts with no body and returns null on success or the parsed relay error otherwise; unlike
    /// the other calls, it reads no success body.
    /// </summary>
    public async Task<ContactClipboardWireError?> MarkOwnDeviceGrantCompletedAsync(
        Guid joinRequestId,
        CancellationToken cancellationToken)
    {
        using var client = BuildClient();
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            _baseUrl + "/contact-clipboard/v1/me/device-grants/" +
                ContactClipboardCanonical.ParticipantIdText(joinRequestId) + "/completed");
        using var response = await client
            .SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken)
            .ConfigureAwait(false);
        // A success status alone counts as completion, whatever the body holds.
        return response.IsSuccessStatusCode ? null
            : await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the full public key set with its self-signature, plus the directory revision and grant
    /// epoch the caller expects. The path must stay identical to the one SendAsync checks for
    /// "publish" reports.
    /// </summary>
    public Task<ContactClipboardWireResult<ContactClipboardKeySetDto>> PublishOwnKeySetAsync(
        ContactClipboardPublicKeySet keySet,
        long expectedDirectoryRevision,
        long expectedGrantEpoch,
        CancellationToken cancellationToken) =>
        SendJsonAsync<ContactClipboardKeySetDto>(
            HttpMethod.Put,
            "/contact-clipboard/v1/me/keyset",
            new
            {
                relayDomain = keySet.RelayDomain,
                participantId = ContactClipboardCanonical.ParticipantIdText(keySet.ParticipantId),
                keySetId = ContactClipboardCanonical.ParticipantIdText(keySet.KeySetId),
                receivePublicKey = ContactClipboardCanonical.Base64Url(keySet.ReceivePublicKey),
                signingPublicKey = ContactClipboardCanonical.Base64Url(keySet.SigningPublicKey),
                selfSignature = ContactClipboardCanonical.Base64Url(keySet.SelfSignature),
                expectedDirectoryRevision,
                expectedGrantEpoch,
                explicitOwnerIntent = true,
            },
            cancellationToken);

    /// <summary>
    /// The caller's expectedRevision is sent under the name expectedDirectoryRevision; resetId is
    /// text-formatted like the other ids.
    /// </summary>
    public Task<ContactClipboardWireResult<ContactClipboardKeySetDto>> ResetOwnKeySetAsync(
        string relayDomain,
        Guid resetId,
        long expectedRevision,
        long expectedGrantEpoch,
        CancellationToken cancellationToken) =>
        SendJsonAsync<ContactClipboardKeySetDto>(
            HttpMethod.Post,
            "/contact-clipboard/v1/me/keyset/reset",
            new
            {
                relayDomain,
                resetId = ContactClipboardCanonical.ParticipantIdText(resetId),
                expectedDirectoryRevision = expectedRevision,
                expectedGrantEpoch,
                explicitOwnerIntent = true,
            },
            cancellationToken);

    public async Task<ContactClipboardWireResult<ContactClipboardOfferDto>> CreateOfferAsync(
        ContactClipboardSealedEnvelope envelope,
        CancellationToken cancellationToken)
    {
        // Runs before any network work, so an envelope that fails its shape check throws here and
        // nothing is uploaded.
        envelope.ValidateShape();
        // The JSON part describes the offer without its payload: header fields, key material,
        // signature, the whole-envelope digest, and a SHA-256 of the exact ciphertext bytes
        // uploaded in the second part.
        var metadata = new
        {
            relayDomain = envelope.Header.RelayDomain,
            offerId = ContactClipboardCanonical.ParticipantIdText(envelope.Header.OfferId),
            senderParticipantId = ContactClipboardCanonical.ParticipantIdText(
                envelope.Header.SenderParticipantId),
            recipientParticipantId = ContactClipboardCanonical.ParticipantIdText(
                envelope.Header.RecipientParticipantId),
            senderKeySetHash = ContactClipboardCanonical.Base64Url(
                envelope.Header.SenderKeySetHash),
            recipientKeySetHash = ContactClipboardCanonical.Base64Url(
                envelope.Header.RecipientKeySetHash),
            createdAtUnixMs = envelope.Header.CreatedAtUnixMs,
            expiresAtUnixMs = envelope.Header.ExpiresAtUnixMs,
            format = envelope.Header.Format,
            bundleLength = envelope.Header.BundleLength,
            ephemeralPublicKey = ContactClipboardCanonical.Base64Url(
                envelope.EphemeralPublicKey),
            contentNonce = ContactClipboardCanonical.Base64Url(
                envelope.ContentNonce),
            contentDigest = ContactClipboardCanonical.Base64Url(
                SHA256.HashData(envelope.ContentCiphertext)),
            wrapNonce = ContactClipboardCanonical.Base64Url(
                envelope.WrapNonce),
            wrappedKey = ContactClipboardCanonical.Base64Url(
                envelope.WrappedKey),
            senderSignature = ContactClipboardCanonical.Base64Url(
                envelope.SenderSignature),
            envelopeDigest = ContactClipboardCanonical.Base64Url(
                envelope.Digest()),
        };
        // Disposing the form at the end also disposes the ciphertext part added to it.
        using var form = new MultipartFormDataContent();
        form.Add(
            new StringContent(
                JsonSerializer.Serialize(metadata, Json),
                Encoding.UTF8,
                "application/json"),
            "metadata");
        // The ciphertext is uploaded as raw bytes in a part named "content", with the fixed file
        // name payload.bin.
        var content = new ByteArrayContent(envelope.ContentCiphertext);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(
            "application/octet-stream");
        // The length is set explicitly from the ciphertext array, so the part states its size.
        content.Headers.ContentLength = envelope.ContentCiphertext.Length;
        form.Add(content, "content", "payload.bin");
        // Goes through SendAsync directly because the body is already built content rather than an
        // object to serialise.
        return await SendAsync<ContactClipboardOfferDto>(
            HttpMethod.Post,
            "/contact-clipboard/v1/offers",
            form,
            cancellationToken)
            .ConfigureAwait(false);
    }

    public Task<ContactClipboardWireResult<ContactClipboardOfferDto>> GetOfferAsync(
        Guid offerId,
        CancellationToken cancellationToken) =>
        SendJsonAsync<ContactClipboardOfferDto>(
            HttpMethod.Get,
            "/contact-clipboard/v1/offers/" + ContactClipboardCanonical.ParticipantIdText(offerId),
            body: null,
            cancellationToken);

    /// <summary>
    /// Collects every incoming page first, then lets QaIncomingFilter see or replace the combined
    /// result.
    /// </summary>
    public async Task<ContactClipboardWireResult<ContactClipboardOfferPage>> ListIncomingAsync(CancellationToken cancellationToken)
    {
        var result = await ListOffersAsync("incoming", cancellationToken).ConfigureAwait(false);
        return QaIncomingFilter?.Invoke(result) ?? result;
    }

    public Task<ContactClipboardWireResult<ContactClipboardOfferPage>> ListSentAsync(CancellationToken cancellationToken) =>
        ListOffersAsync("sent", cancellationToken);

    /// <summary>
    /// Follows the relay's cursors, requesting up to 100 offers per page, and merges all items and
    /// rejected items into one page with no cursor. Any failed page aborts the whole listing with
    /// that page's error. A page without an items list, an empty or whitespace cursor, or a cursor
    /// already seen yields BadGateway "invalid_response".
    /// </summary>
    private async Task<ContactClipboardWireResult<ContactClipboardOfferPage>> ListOffersAsync(
        string direction,
        CancellationToken cancellationToken)
    {
        var items = new List<ContactClipboardOfferDto>();
        var rejectedItems = new List<ContactClipboardRejectedOffer>();
        // Guards against a relay that loops. If page one returns cursor "a" and page two returns
        // "a" again, the second Add fails and the loop ends with an error instead of fetching
        // forever.
        var seenCursors = new HashSet<string>(StringComparer.Ordinal);
        string? cursor = null;
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The cursor is URL-escaped because the relay's value is opaque and may contain
            // reserved characters.
            var path = "/contact-clipboard/v1/offers/" + direction + "?limit=100";
            if (cursor is not null)
                path += "&cursor=" + Uri.EscapeDataString(cursor);
            var result = await SendJsonAsync<ContactClipboardOfferPage>(
                HttpMethod.Get,
                path,
                body: null,
                cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // Cancellation is checked before and after each page so a long listing stops between
            // pages.
            if (!result.Succeeded || result.Value is null)
                return result;
            if (result.Value.Items is null)
                return new(
                    null,
                    new(
                        HttpStatusCode.BadGateway,
                        "invalid_response",
                        false));
            items.AddRange(result.Value.Items);
            rejectedItems.AddRange(result.Value.RejectedItems);
            // Only a null cursor means the last page; an empty string is not treated as the end.
            cursor = result.Value.NextCursor;
            if (cursor is null)
                return new(new(items, null) { RejectedItems = rejectedItems }, null);
        }
        while (!string.IsNullOrWhiteSpace(cursor) && seenCursors.Add(cursor));

        return new(
            null,
            new(HttpStatusCode.BadGateway, "invalid_response", false));
    }

    /// <summary>
    /// Claims the offer for one apply attempt, guarded by the offer's revision and envelope digest
    /// as the caller last saw them. GetContentAsync and MarkCopiedAsync take the same kind of
    /// attempt id and claim token, so callers pass them values from one claim.
    /// </summary>
    public Task<ContactClipboardWireResult<ContactClipboardClaimDto>> ClaimAsync(
        ContactClipboardOfferDto offer,
        Guid attemptId,
        CancellationToken cancellationToken) =>
        SendJsonAsync<ContactClipboardClaimDto>(
            HttpMethod.Post,
            "/contact-clipboard/v1/offers/" + offer.OfferId + "/claim",
            new
            {
                applyAttemptId = ContactClipboardCanonical.ParticipantIdText(attemptId),
                expectedRevision = offer.Revision,
                expectedEnvelopeDigest = offer.EnvelopeDigest,
            },
            cancellationToken);

    /// <summary>
    /// Code and Retryable are required in the relay's error body; ReasonCode is optional.
    /// </summary>
    private sealed record ErrorDto(
        string Code,
        bool Retryable,
        string? ReasonCode = null);

    /// <summary>
    /// Turns a non-success response into a wire error that keeps the HTTP status. A body that is
    /// null JSON or fails to parse becomes "invalid_response" and is not retryable.
    /// </summary>
    private static async Task<ContactClipboardWireError> ReadErrorAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            var error = await response.Content
                .ReadFromJsonAsync<ErrorDto>(Json, cancellationToken)
                .ConfigureAwait(false);
            // The relay's retryable flag and reason code pass through unchanged; only the code is
            // normalised.
            return error is null
                ? new(response.StatusCode, "invalid_response", false)
                : new(
                    response.StatusCode,
                    ProtocolErrorCode(error.Code),
                    error.Retryable,
                    ReasonCode: error.ReasonCode);
        }
        catch (JsonException)
        {
            return new(response.StatusCode, "invalid_response", false);
        }
    }

    /// <summary>
    /// Known relay codes pass through unchanged. Three device-key codes lose their
    /// "contact_clipboard_" form, for example "contact_clipboard_device_key_proof_required" becomes
    /// "device_key_proof_required". Any other code, including an empty one, becomes
    /// "invalid_response".
    /// </summary>
    private static string ProtocolErrorCode(string code) => code switch
    {
        "already_claimed" or "invalid_request" or "keyset_conflict"
            or "not_found" or "offer_expired" or "pending_limit"
            or "operation_conflict" or "payload_too_large" or "rate_limited"
            or "unauthorized" or "rekey_required" or "state_conflict"
            or "temporarily_unavailable"
            or "contact_directory_configuration_unavailable"
            or "upgrade_required" => code,
        "contact_clipboard_device_approval_required" => "device_key_approval_required",
        "contact_clipboard_device_key_proof_required" => "device_key_proof_required",
        "contact_clipboard_device_key_needs_approval" => "device_key_needs_approval",
        _ => "invalid_response",
    };

    /// <summary>
    /// Downloads the claimed ciphertext and returns the raw bytes. It uses its own request so it
    /// can add the attempt id and claim token headers.
    /// </summary>
    public async Task<ContactClipboardWireResult<byte[]>> GetContentAsync(
        ContactClipboardOfferDto offer,
        Guid attemptId,
        string claimToken,
        CancellationToken cancellationToken)
    {
        using var client = BuildClient();
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            _baseUrl + "/contact-clipboard/v1/offers/" + offer.OfferId + "/content");
        // Headers are added without validation, so the claim token is sent exactly as given.
        request.Headers.TryAddWithoutValidation(
            "X-Contact-Apply-Attempt-Id",
            ContactClipboardCanonical.ParticipantIdText(attemptId));
        request.Headers.TryAddWithoutValidation("X-Contact-Claim-Token", claimToken);
        using var response = await client
            .SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var error = await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
            return new(null, error);
        }

        // Uses the limit that ContactClipboardSealedEnvelope.MaxContentCiphertextLength gives for
        // argument 3u.
        var maximumContentBytes =
            ContactClipboardSealedEnvelope.MaxContentCiphertextLength(3u);
        // Refuses an advertised oversize body before reading it. A response without Content-Length
        // is still read in full and then checked below.
        if (response.Content.Headers.ContentLength is { } advertisedLength &&
            advertisedLength > maximumContentBytes)
        {
            return new(
                null,
                new(response.StatusCode, "payload_too_large", false));
        }

        var bytes = await response.Content.ReadAsByteArrayAsync(
            cancellationToken).ConfigureAwait(false);
        // Bounds are inclusive: a body of 16 bytes up to the maximum is accepted, and anything
        // shorter or longer is "invalid_response".
        return bytes.Length >= 16 && bytes.Length <= maximumContentBytes
            ? new(bytes, null)
            : new(
                null,
                new(response.StatusCode, "invalid_response", false));
    }

    /// <summary>
    /// Posts the copied receipt with its attempt id, claim token, time and base64url signature,
    /// then lets QaAcknowledgementFilter see or replace the relay's answer.
    /// </summary>
    public async Task<ContactClipboardWireResult<ContactClipboardOfferDto>> MarkCopiedAsync(
        ContactClipboardOfferDto offer,
        Guid attemptId,
        string claimToken,
        ulong appliedAtUnixMs,
        byte[] receiptSignature,
        CancellationToken cancellationToken,
        uint? appliedFormat = null)
    {
        // The relay is told the applied format only when it differs from the offer's own format.
        var actualFormat = ContactClipboardEnvelope.ResolveAppliedFormat(
            offer.Format,
            appliedFormat);
        var body = new Dictionary<string, object?>
        {
            ["applyAttemptId"] = ContactClipboardCanonical.ParticipantIdText(attemptId),
            ["claimToken"] = claimToken,
            ["appliedAtUnixMs"] = appliedAtUnixMs,
            ["receiptSignature"] =
                ContactClipboardCanonical.Base64Url(receiptSignature),
        };
        // When the resolved format equals offer.Format, the body has no appliedFormat key at all,
        // rather than one repeating the offer's format.
        if (actualFormat != offer.Format)
            body["appliedFormat"] = actualFormat;
        var result = await SendJsonAsync<ContactClipboardOfferDto>(
            HttpMethod.Post,
            "/contact-clipboard/v1/offers/" + offer.OfferId + "/copied",
            body,
            cancellationToken)
            .ConfigureAwait(false);
        return QaAcknowledgementFilter?.Invoke(offer, result) ?? result;
    }

    /// <summary>
    /// Declines using only the offer's current revision as the guard.
    /// </summary>
    public Task<ContactClipboardWireResult<ContactClipboardOfferDto>> DeclineAsync(
        ContactClipboardOfferDto offer,
        CancellationToken cancellationToken) =>
        SendJsonAsync<ContactClipboardOfferDto>(
            HttpMethod.Post,
            "/contact-clipboard/v1/offers/" + offer.OfferId + "/decline",
            new { expectedRevision = offer.Revision },
            cancellationToken);

    /// <summary>
    /// Recall carries the same revision guard as decline, on the recall endpoint.
    /// </summary>
    public Task<ContactClipboardWireResult<ContactClipboardOfferDto>> RecallAsync(
        ContactClipboardOfferDto offer,
        CancellationToken cancellationToken) =>
        SendJsonAsync<ContactClipboardOfferDto>(
            HttpMethod.Post,
            "/contact-clipboard/v1/offers/" + offer.OfferId + "/recall",
            new { expectedRevision = offer.Revision },
            cancellationToken);

    /// <summary>
    /// A null body sends a request with no content, which every GET here relies on.
    /// </summary>
    private Task<ContactClipboardWireResult<T>> SendJsonAsync<T>(
        HttpMethod method,
        string path,
        object? body,
        CancellationToken cancellationToken)
    {
        var content = body is null
            ? null
            : JsonContent.Create(body, options: Json);
        return SendAsync<T>(method, path, content, cancellationToken);
    }

    /// <summary>
    /// Runs one request. It reports own-key-set statuses to the observer, then turns the response
    /// into either a value or an error. Both a JSON body of null and an unparsable body become
    /// "invalid_response" with the real status.
    /// </summary>
    private async Task<ContactClipboardWireResult<T>> SendAsync<T>(
        HttpMethod method,
        string path,
        HttpContent? content,
        CancellationToken cancellationToken)
    {
        using var client = BuildClient();
        using var request = new HttpRequestMessage(method, _baseUrl + path) { Content = content };
        // The body is read only after the status is known, which the headers-read option allows.
        using var response = await client
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // Only these two exact method and path pairs count as key-set calls; the query string must
        // match too.
        var keySetCall = method == HttpMethod.Get &&
            path == "/contact-clipboard/v1/me/keyset?includeRekey=true"
            ? "get"
            : method == HttpMethod.Put && path == "/contact-clipboard/v1/me/keyset"
                ? "publish"
                : null;
        if (keySetCall is not null)
        {
            // The status is reported before error handling, so the observer also sees failed
            // statuses. Exceptions are dropped so that observer failures cannot change the result.
            try
            {
                _observeOwnKeySetResponse?.Invoke(keySetCall, response.StatusCode);
            }
            catch
            {
            }
        }
        // Error bodies go through ReadErrorAsync, so failures carry normalised codes and no value.
        if (!response.IsSuccessStatusCode)
        {
            var error = await ReadErrorAsync(response, cancellationToken)
                .ConfigureAwait(false);
            return new(default, error);
        }
        try
        {
            var value = await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken)
                .ConfigureAwait(false);
            return value is null
                ? new(default, new(response.StatusCode, "invalid_response", false))
                : new(value, null);
        }
        catch (JsonException)
        {
            return new(default, new(response.StatusCode, "invalid_response", false));
        }
    }

    /// <summary>
    /// Takes a client from the factory and adds the bearer token only if the factory left
    /// Authorization unset. It then puts exactly one X-Device-Id header on it.
    /// </summary>
    private HttpClient BuildClient()
    {
        var client = _clientFactory(_accessToken, TimeSpan.FromSeconds(30));
        client.DefaultRequestHeaders.Authorization ??=
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _accessToken);
        // Removing the header first means a client that already carries X-Device-Id ends with this
        // device's id only, not two values.
        client.DefaultRequestHeaders.Remove("X-Device-Id");
        client.DefaultRequestHeaders.TryAddWithoutValidation(
            "X-Device-Id",
            _deviceId);
        return client;
    }
}
