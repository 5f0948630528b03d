/*
 * Contact-batch transfers use this code to encode and hash their fields in a fixed canonical form,
 * to check input values, and to decode JSON strictly. An HTTP handler intercepts requests to the
 * relay under the batch path prefix. The handler checks that each request targets the client's own
 * relay. It has the client validate request bodies and headers before forwarding, using side
 * requests that carry the caller's auth headers. It then replaces the body with the exact bytes it
 * validated and buffers JSON responses within size limits. The client's CheckCurrent is called
 * before and after every send, so a stale client stops the flow at any stage.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Headers;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core.Crypto;
using static VellaTor.Core.Transfers.ManualContactBatchProtocol;

namespace VellaTor.Core.Transfers;

/// <summary>
/// Shared constants and checks for the contact-batch protocol; the static using lets the record and
/// handler call Require and the limits unqualified.
/// </summary>
public static class ManualContactBatchProtocol
{
    /// <summary>
    /// Domain prefixes every canonical encoding purpose, so hashes made here cannot equal those
    /// made by the same encoder under another domain; Prefix is the URL path root the handler
    /// intercepts.
    /// </summary>
    public const string Domain = "vellator-manual-transfer-e2e-v2",
        Prefix = "/manual-transfer-contact-batches/v1",
        Capability = "manual-transfer-contact-batch-v1",
        CryptoCapability = "manual-transfer-e2e-v2";
    public const int ApiVersion = 1, CryptoVersion = 2;
    /// <summary>
    /// Web defaults give camelCase names; unknown members are rejected, name matching is
    /// case-sensitive and numbers must be JSON numbers, never quoted strings. CheckShape relies on
    /// the same camelCase mapping.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 12,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        PropertyNameCaseInsensitive = false,
        NumberHandling = JsonNumberHandling.Strict
    };
    /// <summary>
    /// DoesNotReturnIf(false) lets the compiler treat the condition as true after the call, which
    /// the callers' null-forgiving code relies on.
    /// </summary>
    public static void Require([DoesNotReturnIf(false)] bool condition, string code)
        => ManualTransferE2eProtocol.Require(condition, code);

    /// <summary>
    /// For example, purpose "selection-item" is encoded under
    /// "vellator-manual-transfer-e2e-v2/selection-item".
    /// </summary>
    public static byte[] Encode(string purpose, params byte[][] fields)
        => ContactClipboardCanonical.Encode(Domain + "/" + purpose, fields);

    /// <summary>
    /// DeviceBinding and BatchDeviceBinding differ only in the purpose string, so the same four
    /// inputs give different hashes in each.
    /// </summary>
    public static string DeviceBinding(string relay, string participant, string device, string operation)
        => Binding("sender-device", relay, participant, device, operation);

    public static string BatchDeviceBinding(
        string relay,
        string participant,
        string device,
        string batch
    ) => Binding("batch-sender-device", relay, participant, device, batch);

    /// <summary>
    /// Every input is validated before hashing, and the result is the hex SHA-256 of the four texts
    /// in a fixed order; swapping any two fields changes the hash.
    /// </summary>
    private static string Binding(
        string purpose,
        string relay,
        string participant,
        string device,
        string operation
    )
    {
        RequireRelay(relay);
        ManualTransferE2eProtocol.Participant(participant);
        ManualTransferE2eProtocol.Id(device);
        ManualTransferE2eProtocol.Id(operation);
        return ManualTransferE2eProtocol.Hex(SHA256.HashData(Encode(
            purpose,
            ContactClipboardCanonical.Text(relay),
            ContactClipboardCanonical.Text(participant),
            ContactClipboardCanonical.Text(device),
            ContactClipboardCanonical.Text(operation)
        )));
    }

    /// <summary>
    /// Rejects empty names, "." and "..", path separators, NUL, CR and LF, then caps the strict
    /// UTF-8 length at 1024 bytes.
    /// </summary>
    public static void FileName(string value)
    {
        Require(!string.IsNullOrEmpty(value) && value is not ("." or "..") &&
            value.IndexOfAny(['/', '\\', '\0', '\r', '\n']) < 0, "manual_e2e_filename_invalid");
        try
        {
            // The throwing encoder makes a lone surrogate raise EncoderFallbackException, which is
            // mapped to the same filename code as an oversized name.
            Require(new UTF8Encoding(false, true).GetByteCount(value) <= 1024,
                "manual_e2e_filename_invalid");
        }
        catch (EncoderFallbackException)
        {
            throw new ManualTransferE2eException("manual_e2e_filename_invalid");
        }
    }

    /// <summary>
    /// The span is capped at 604800 units; for example, created 1000 with expires 605800 passes,
    /// while 605801 fails, as does expires equal to created.
    /// </summary>
    internal static void Lifetime(long created, long expires)
        => Require(created > 0 && expires > created && expires - created <= 604800,
            "manual_e2e_expiry_invalid");

    /// <summary>
    /// Compares the validated key set with the expected strings ordinally; GUIDs are formatted "D"
    /// (lowercase, hyphenated), so an uppercase participant or id string never matches.
    /// </summary>
    internal static void Root(
        ContactClipboardPublicKeySet root,
        string relay,
        string participant,
        string id,
        string hash
    )
    {
        root.Validate();
        Require(root.RelayDomain == relay &&
            root.ParticipantId.ToString("D") == participant &&
            root.KeySetId.ToString("D") == id &&
            ManualTransferE2eProtocol.Hex(root.Hash()) == hash,
            "manual_e2e_key_binding_invalid");
    }

    /// <summary>
    /// Runs three passes over the bytes: a scan for duplicate property names, collection-length and
    /// shape checks on a DOM, and finally deserialization with the strict options.
    /// </summary>
    public static T Decode<T>(ReadOnlySpan<byte> bytes, int maxBytes = 32768)
    {
        Require(bytes.Length > 0 && bytes.Length <= maxBytes, "manual_e2e_metadata_invalid");
        try
        {
            var reader = new Utf8JsonReader(bytes, new JsonReaderOptions { MaxDepth = 12 });
            // Holds one name set per open object; arrays push nothing, so each object inside an
            // array gets its own set while names in sibling objects don't collide.
            var names = new Stack<HashSet<string>>();
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.StartObject) names.Push(new(StringComparer.Ordinal));
                if (reader.TokenType == JsonTokenType.EndObject) names.Pop();
                // Separate by exact object scope. Do not suppress property-name-only duplicates globally.
                if (reader.TokenType == JsonTokenType.PropertyName)
                    Require(names.Peek().Add(reader.GetString()!), "manual_e2e_metadata_invalid");
            }
            // A second parse builds the DOM the structural checks walk; ToArray copies the span
            // because JsonDocument cannot hold a span.
            using var document = JsonDocument.Parse(bytes.ToArray(),
                new() { MaxDepth = 12 });
            CheckCollections(document.RootElement);
            CheckShape(document.RootElement, typeof(T));
            // A literal null document deserializes to null and is rejected here.
            return JsonSerializer.Deserialize<T>(bytes, Json)
                ?? throw new ManualTransferE2eException("manual_e2e_metadata_invalid");
        }
        catch (Exception exception) when (exception is JsonException or FormatException or OverflowException
            or ArgumentException or InvalidOperationException)
        {
            throw new ManualTransferE2eException("manual_e2e_metadata_invalid");
        }
    }

    /// <summary>
    /// Walks the JSON against the target CLR type recursively, checking value kinds and which
    /// members may be absent or null before the serializer binds them.
    /// </summary>
    private static void CheckShape(JsonElement element, Type type)
    {
        if (type == typeof(JsonElement)) return;
        var nullable = Nullable.GetUnderlyingType(type);
        if (nullable is not null)
        {
            if (element.ValueKind == JsonValueKind.Null) return;
            type = nullable;
        }
        if (type == typeof(string))
        {
            Require(element.ValueKind == JsonValueKind.String, "manual_e2e_metadata_invalid");
            // The strict encoder throws on lone surrogates; EncoderFallbackException is an
            // ArgumentException, so Decode's filter maps it to the metadata code.
            _ = new UTF8Encoding(false, true).GetByteCount(element.GetString()!);
            return;
        }
        // Numbers, booleans and enums are left to the serializer, whose Strict number handling
        // rejects quoted numbers.
        if (type.IsPrimitive || type.IsEnum) return;
        // Generic collections such as List<T> must be JSON arrays, and each item is checked
        // against the first generic argument.
        if (type.IsGenericType && typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
        {
            Require(element.ValueKind == JsonValueKind.Array, "manual_e2e_metadata_invalid");
            var itemType = type.GetGenericArguments()[0];
            foreach (var item in element.EnumerateArray()) CheckShape(item, itemType);
            return;
        }
        Require(element.ValueKind == JsonValueKind.Object, "manual_e2e_metadata_invalid");
        // The constructor with the most parameters is taken as the binding one, which for records
        // is the primary constructor; a type with no public constructor gets no member checks.
        var constructor = type.GetConstructors()
            .OrderByDescending(value => value.GetParameters().Length).FirstOrDefault();
        if (constructor is null) return;
        NullabilityInfoContext context = new();
        foreach (var parameter in constructor.GetParameters())
        {
            // Maps e.g. ClientTransferId to "clientTransferId", matching the Web naming of the
            // serializer options.
            var name = JsonNamingPolicy.CamelCase.ConvertName(parameter.Name!);
            if (!element.TryGetProperty(name, out var value))
            {
                // A member may be absent only when its constructor parameter declares a default
                // value.
                Require(parameter.HasDefaultValue, "manual_e2e_metadata_invalid");
                continue;
            }
            if (value.ValueKind == JsonValueKind.Null)
            {
                // Explicit null is allowed only for Nullable<T> parameters or reference parameters
                // annotated nullable, as read by NullabilityInfoContext.
                Require(Nullable.GetUnderlyingType(parameter.ParameterType) is not null ||
                    context.Create(parameter).ReadState == System.Reflection.NullabilityState.Nullable,
                    "manual_e2e_metadata_invalid");
                continue;
            }
            CheckShape(value, parameter.ParameterType);
        }
    }

    /// <summary>
    /// Maps the canonical-origin FormatException to the relay-specific code; other exception types
    /// pass through.
    /// </summary>
    public static void RequireRelay(string relay)
    {
        try { ContactClipboardCanonical.RequireCanonicalRelayOrigin(relay); }
        catch (FormatException) { throw new ManualTransferE2eException("manual_e2e_relay_invalid"); }
    }

    /// <summary>
    /// Every array anywhere in the document is limited to 100 elements, the same bound as the
    /// selection item Index range.
    /// </summary>
    private static void CheckCollections(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Array)
        {
            Require(element.GetArrayLength() <= 100,
                "manual_e2e_batch_invalid");
            foreach (var item in element.EnumerateArray()) CheckCollections(item);
        }
        else if (element.ValueKind == JsonValueKind.Object)
            foreach (var item in element.EnumerateObject()) CheckCollections(item.Value);
    }

    /// <summary>
    /// The JSON cap of 6144 bytes applies before base64, so the header text is at most 8192
    /// characters.
    /// </summary>
    public static string Header<T>(T value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        Require(bytes.Length <= 6144, "manual_e2e_header_invalid");
        return Convert.ToBase64String(bytes);
    }
    /// <summary>
    /// The decoded header bytes go through the full strict Decode with the same 6144-byte cap.
    /// </summary>
    public static T FromHeader<T>(string value)
        => Decode<T>(ManualTransferE2eProtocol.B64Range(value, 1, 6144), 6144);
}

public sealed record ContactBatchSelectionItem(
    int Index,
    string ClientTransferId,
    string FileName,
    long WireLength
)
{
    /// <summary>
    /// Validates, then encodes index, id, name and length in a fixed order; Index is 0 to 99 and
    /// WireLength at least 41 bytes.
    /// </summary>
    public byte[] CanonicalBytes()
    {
        Require(Index >= 0 && Index < 100 &&
            WireLength >= 41 &&
            WireLength <= 1073807360,
            "manual_e2e_batch_invalid");
        ManualTransferE2eProtocol.Id(ClientTransferId);
        ManualContactBatchProtocol.FileName(FileName);
        return ManualContactBatchProtocol.Encode("selection-item",
            ContactClipboardCanonical.U32((uint)Index),
            ContactClipboardCanonical.Text(ClientTransferId),
            ContactClipboardCanonical.Text(FileName),
            ContactClipboardCanonical.U64((ulong)WireLength));
    }
}

public sealed class ManualContactBatchE2eHttpHandler : HttpMessageHandler
{
    /// <summary>
    /// Shared invoker used when no transport is given; with redirects off, a 3xx response is
    /// returned to the caller rather than followed to another origin.
    /// </summary>
    private static readonly HttpMessageInvoker Pooled = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(15),
        ConnectTimeout = TimeSpan.FromSeconds(20)
    });
    private readonly ManualContactBatchE2eClient _client;
    private readonly HttpMessageInvoker _transport;
    /// <summary>
    /// True only for a caller-supplied transport, whose wrapping invoker disposes that handler on
    /// Dispose; the shared Pooled invoker is never disposed.
    /// </summary>
    private readonly bool _owns;
    public ManualContactBatchE2eHttpHandler(
        ManualContactBatchE2eClient client,
        HttpMessageHandler? transport = null
    )
    {
        _client = client;
        _transport = transport is null ? Pooled : new(transport);
        _owns = transport is not null;
    }
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken ct
    )
    {
        // Side-request path handed to the client's validators: builds the request from the
        // factory, copies only Authorization, X-Device-Id and X-VellaTor-Client headers from the
        // outer request, and disposes the request object whether or not sending succeeds.
        async Task<HttpResponseMessage> OwnedSendAsync(
            Func<HttpRequestMessage> factory,
            CancellationToken token)
        {
            _client.CheckCurrent(token);
            var query = factory();
            try
            {
                foreach (var (name, values) in request.Headers)
                {
                    if (name.Equals("Authorization", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("X-Device-Id", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("X-VellaTor-Client", StringComparison.OrdinalIgnoreCase))
                        _ = query.Headers.TryAddWithoutValidation(name, values);
                }
                ClientVersionInfo.Stamp(query);
                var response = await _transport.SendAsync(query, token);
                // A response that arrives after the client stops being current is disposed rather
                // than returned.
                try { _client.CheckCurrent(token); return response; }
                catch { response.Dispose(); throw; }
            }
            finally { query.Dispose(); }
        }

        _client.CheckCurrent(ct);
        var uri = request.RequestUri;
        // The request authority must normalize to the client's relay; any other host fails before
        // anything is sent.
        Require(uri is not null && uri.IsAbsoluteUri && ContactClipboardCanonical
            .NormalizeRelayOrigin(uri.GetLeftPart(UriPartial.Authority)) == _client.Relay,
            "manual_e2e_wrong_relay");
        var relative = uri!.AbsolutePath.TrimEnd('/');
        // Paths outside the prefix are forwarded untouched; "/manual-transfer-contact-batches/v1x"
        // is outside because the match needs the exact prefix or prefix plus "/".
        if (relative != Prefix && !relative.StartsWith(Prefix + "/", StringComparison.Ordinal))
            return await _transport.SendAsync(request, ct);
        // Remove then Add leaves exactly one value, "2", whatever the caller set.
        request.Headers.Remove("X-VellaTor-Manual-E2E");
        request.Headers.Add("X-VellaTor-Manual-E2E", "2");
        // For example ".../v1/abc/items/3" gives ["abc", "items", "3"], while the bare prefix
        // gives no segments.
        var segments = relative[Prefix.Length..].Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Item uploads carry their admission in a single header; the body itself is not buffered
        // on this path.
        if (segments.Length == 3 && segments[1] == "items" && request.Method == HttpMethod.Post)
        {
            Require(request.Headers.TryGetValues("X-VellaTor-Manual-Admission", out var uploadHeaders) &&
                uploadHeaders.Count() == 1, "manual_e2e_plaintext_upload_forbidden");
            var admission = ManualContactBatchProtocol.FromHeader<ManualContactBatchItemAdmission>(
                uploadHeaders.Single());
            // The round-trip comparison keeps the index canonical: "03" or "+3" parse to 3 but
            // fail because they don't print back the same.
            Require(int.TryParse(segments[2], out var uploadedIndex) &&
                segments[2] == uploadedIndex.ToString(CultureInfo.InvariantCulture) &&
                admission.Context.BatchIndex == uploadedIndex, "manual_e2e_batch_membership_invalid");
            var mutation = await _client.ValidateSenderMutationForUploadAsync(
                new ManualTransferControl(OwnedSendAsync),
                segments[0],
                ct
            );
            // The server-side mutation's envelope digest at this index must match the admission's
            // digest before the upload itself is validated.
            Require(mutation.Admission.Items[uploadedIndex].EnvelopeDigest ==
                admission.Digest(), "manual_e2e_batch_membership_invalid");
            await _client.ValidateUploadAsync(
                new ManualTransferControl(OwnedSendAsync),
                admission,
                ct
            );
        }
        else if (request.Content is not null)
        {
            // Body limits are 4 MiB for create, 256 KiB for ack and 32 KiB for any other body.
            var limit = segments.Length == 0 ? 4194304 :
                segments.Length == 2 && segments[1] == "ack" ? 262144 : 32768;
            var bytes = await ManualContactBatchE2eClient.ReadBoundedAsync(
                request.Content,
                limit,
                ct
            );
            if (segments.Length == 0 && request.Method == HttpMethod.Post)
            {
                // An interpretation header, if present, must appear once with the value
                // "registered-support-v1"; when it is absent, that value is added after
                // validation.
                if (request.Headers.TryGetValues(
                    "X-VellaTor-Support-Proof-Interpretation",
                    out var interpretation))
                {
                    Require(interpretation.Count() == 1 &&
                        interpretation.Single() == "registered-support-v1",
                        "contact_batch_support_proof_interpretation_invalid");
                }
                var create = ManualContactBatchProtocol.Decode<ManualContactBatchCreate>(bytes, limit);
                await _client.ValidateCreateAsync(
                    new ManualTransferControl(OwnedSendAsync),
                    create,
                    ct
                );
                if (!request.Headers.Contains(
                    "X-VellaTor-Support-Proof-Interpretation"))
                    request.Headers.Add(
                        "X-VellaTor-Support-Proof-Interpretation",
                        "registered-support-v1");
                ManualTransferBatchLimits.SerializeCreate(create);
            }
            else if (segments.Length == 2 && segments[1] == "accept" && request.Method == HttpMethod.Post)
            {
                var claim = ManualContactBatchProtocol.Decode<ContactBatchClaim>(bytes, limit);
                // The claim's batch id must equal the id in the path, so a claim cannot be sent to
                // another batch.
                Require(claim.BatchId == segments[0], "manual_e2e_claim_binding_invalid");
                await _client.ValidateClaimAsync(
                    new ManualTransferControl(OwnedSendAsync),
                    claim,
                    ct
                );
            }
            else if (segments.Length == 2 && segments[1] == "ack" && request.Method == HttpMethod.Post)
            {
                var ack = ManualContactBatchProtocol.Decode<ManualContactBatchAck>(bytes, limit);
                await _client.ValidateAckAsync(
                    new ManualTransferControl(OwnedSendAsync),
                    segments[0],
                    ack,
                    ct
                );
            }
            if (segments.Length == 2 && segments[1] == "commit" && request.Method == HttpMethod.Post)
            {
                var mutation = await _client.ValidateSenderMutationAsync(
                    new ManualTransferControl(OwnedSendAsync),
                    segments[0],
                    ct
                );
                // The commit body's manifestIdentity must equal the identity in the sender
                // mutation fetched from the server.
                using (var document = JsonDocument.Parse(bytes.AsMemory()))
                    Require(document.RootElement.TryGetProperty("manifestIdentity", out var identityProperty) &&
                        identityProperty.GetString() == mutation.ManifestIdentity,
                        "manual_e2e_batch_membership_invalid");
            }
            // The validated bytes replace the original content, so the body sent is exactly the
            // body checked, keeping the caller's content type or defaulting to JSON.
            var mediaType = request.Content.Headers.ContentType;
            request.Content.Dispose();
            request.Content = new ByteArrayContent(bytes);
            request.Content.Headers.ContentType = mediaType ?? new("application/json");
        }
        // Checked again because the validation awaits above may have taken time.
        _client.CheckCurrent(ct);
        var response = await _transport.SendAsync(request, ct);
        try
        {
            _client.CheckCurrent(ct);
            // Only successful JSON responses are buffered; other responses pass through unchanged.
            if (response.IsSuccessStatusCode &&
                response.Content.Headers.ContentType?.MediaType == "application/json")
            {
                // Single-segment "offers" or "sent" lists get 16 MiB and "lookup" 256 KiB. Create
                // and other single-segment paths except capability, preflight and admitted-binding
                // get 4 MiB, as do commit, accept, decline and recall. Everything else, such as
                // ".../abc/ack", gets 32 KiB.
                var received = segments.Length == 1 && segments[0] is "offers" or "sent";
                var decoder = segments.Length == 1 && segments[0] == "lookup";
                var envelope = segments.Length == 0 || (segments.Length == 1 && segments[0] is not
                    ("capability" or "preflight" or "admitted-binding"));
                var plaintext = envelope || (segments.Length == 2 && segments[1] is "commit" or "accept" or
                    "decline" or "recall");
                // Limits: 16 MiB received lists, 256 KiB lookup, 4 MiB envelopes, 32 KiB control.
                var maximum = received ? 16777216 : decoder ? 262144 : plaintext ? 4194304 : 32768;
                // On non-GET requests an oversized body is reported as a 502 with outcome unknown
                // rather than as a request error; GET failures propagate as thrown.
                var payload = default(byte[]);
                try
                {
                    payload = await ManualContactBatchE2eClient.ReadBoundedAsync(response.Content, maximum, ct);
                }
                catch (ManualTransferE2eException)
                    when (request.Method != HttpMethod.Get)
                {
                    throw new ManualTransferE2eHttpException(HttpStatusCode.BadGateway,
                        "manual_e2e_mutation_outcome_unknown", false);
                }
                // Parsed only to confirm well-formed JSON within depth 12, and the document is
                // discarded at once.
                try { using var _ = JsonDocument.Parse(payload.AsMemory(),
                    new() { MaxDepth = 12 }); }
                catch (JsonException)
                    when (request.Method != HttpMethod.Get)
                {
                    throw new ManualTransferE2eHttpException(
                        HttpStatusCode.BadGateway,
                        "manual_e2e_mutation_outcome_unknown",
                        false);
                }
                response.Content.Dispose();
                // The buffered bytes replace the response content, with the content type reset to
                // plain application/json.
                response.Content = new ByteArrayContent(payload);
                response.Content.Headers.ContentType = new("application/json");
            }
            return response;
        }
        catch
        {
            // Any failure after sending disposes the response before rethrowing, so no connection
            // stays held.
            response.Dispose();
            throw;
        }
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing && _owns) _transport.Dispose();
        base.Dispose(disposing);
    }
}
