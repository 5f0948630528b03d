/*
 * Runs a complete end-to-end manual transfer between two devices of one newly made user.
 * RegisterAsync creates the user and each device with its own key pair. The desk publishes the
 * account's contact-clipboard key set and seals a grant of it to the laptop, and both devices then
 * register through ManualTransferE2eClient and announce batch support. The desk seals two files,
 * announces the batch with each item's admission, uploads each wire file with its envelope and
 * commits. The laptop downloads the first item, decrypts it, records it and acknowledges it with a
 * receipt. Every request goes through SendAsync, which sets the bearer token and X-Device-Id for
 * the named device.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;

namespace VellaTor.Server.Tests;

/// <summary>
/// A manual transfer batch between two devices of one account, end to end through the 003 E2E
/// client: the desk publishes the account key set and grants it to the laptop, both register their
/// E2E certificates (PUT /manual-transfers/e2e/capability) and batch support, the desk seals,
/// announces, uploads and commits two items, and the laptop lists, downloads, opens and
/// acknowledges one (GET /manual-transfers/{id}/download, POST /manual-transfers/{id}/ack);
/// the sending device itself cannot download it.
/// </summary>
public sealed class ManualTransferE2eRouteTests
{
    [Fact]
    public async Task A_batch_sent_to_the_accounts_other_device_is_downloaded_there()
    {
        await using var server = await RunningServer.StartAsync("--contact-clipboard", "1", "--public-url", "http://127.0.0.1:{port}");
        // The normalized relay origin is used as the relay domain everywhere below (key set,
        // transcript, grant and clients), so all of them refer to the same relay.
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(server.Client.BaseAddress!.ToString());
        // Formatted with N, that is 32 hex digits without dashes, and parsed back with ParseExact
        // N for the key set.
        var userId = Guid.NewGuid().ToString("N");
        using var deskKey = DeviceKeyPair.Generate();
        using var laptopKey = DeviceKeyPair.Generate();
        var desk = await RegisterAsync(server, userId, "desk-1", deskKey);
        var laptop = await RegisterAsync(server, userId, "laptop-1", laptopKey);
        using var keys = ContactClipboardKeySet.Generate(relay, Guid.ParseExact(userId, "N"));
        var pub = keys.ExportPublic();
        // The desk publishes the key set with expected revision 0 and grant epoch 1; the response
        // returns the directory revision and grant epoch used next.
        using var published = await SendAsync(server, desk, "desk-1", HttpMethod.Put, "/contact-clipboard/v1/me/keyset", new
        {
            relayDomain = relay, participantId = ContactClipboardCanonical.ParticipantIdText(keys.ParticipantId),
            keySetId = keys.KeySetId.ToString("D"), receivePublicKey = ContactClipboardCanonical.Base64Url(pub.ReceivePublicKey),
            signingPublicKey = ContactClipboardCanonical.Base64Url(pub.SigningPublicKey), selfSignature = ContactClipboardCanonical.Base64Url(pub.SelfSignature),
            expectedDirectoryRevision = 0, expectedGrantEpoch = 1, explicitOwnerIntent = true,
        });
        var directory = await published.Content.ReadFromJsonAsync<JsonElement>();
        // The desk hands the account key set to the laptop (an automatic grant to the account's own device).
        var transcript = new ContactClipboardDeviceGrantTranscript(relay, keys.ParticipantId, Guid.NewGuid(), "desk-1",
            Convert.FromBase64String(deskKey.ExportPublicKeyBase64()), "laptop-1", Convert.FromBase64String(laptopKey.ExportPublicKeyBase64()));
        // The epoch is taken from the server's response rather than assumed.
        var epoch = directory.GetProperty("grantEpoch").GetUInt64();
        // The authorization confirms the transcript's own security code, and the grant is sealed
        // with the account keys and the desk's device key.
        var grant = ContactClipboardDeviceGrant.Seal(
            ContactClipboardDeviceGrantAuthorization.ConfirmComparedCode(transcript, epoch, transcript.SecurityCode()), keys, deskKey);
        // Each grant field mirrors the transcript or the sealed grant with binary values in
        // base64url, and the request carries the directory revision returned by the publish.
        using var granted = await SendAsync(server, desk, "desk-1", HttpMethod.Put, "/contact-clipboard/v1/me/device-grants/auto", new
        {
            expectedDirectoryRevision = directory.GetProperty("directoryRevision").GetInt64(),
            grants = new[]
            {
                new
                {
                    relayDomain = relay, ownerParticipantId = ContactClipboardCanonical.ParticipantIdText(keys.ParticipantId),
                    joinRequestId = ContactClipboardCanonical.ParticipantIdText(transcript.JoinRequestId), grantingDeviceId = "desk-1",
                    grantingDevicePublicKey = ContactClipboardCanonical.Base64Url(transcript.GrantingDevicePublicSpki), joiningDeviceId = "laptop-1",
                    joiningDevicePublicKey = ContactClipboardCanonical.Base64Url(transcript.JoiningDevicePublicSpki), grantEpoch = grant.GrantEpoch,
                    keySetHash = ContactClipboardCanonical.Base64Url(grant.KeySetHash), nonce = ContactClipboardCanonical.Base64Url(grant.Nonce),
                    ciphertext = ContactClipboardCanonical.Base64Url(grant.Ciphertext),
                },
            },
        });
        Assert.True(granted.IsSuccessStatusCode, await granted.Content.ReadAsStringAsync());
        // Both clients re-import the same account private keys on each request, find no peer key
        // set, and rebuild their device key from its exported private key.
        var deskClient = Client(server, relay, keys, userId, "desk-1", deskKey);
        var laptopClient = Client(server, relay, keys, userId, "laptop-1", laptopKey);
        // Each control delegate builds a fresh request from the factory and sends it as its own
        // device.
        ManualTransferControl deskControl = (factory, ct) => SendAsync(server, desk, "desk-1", factory(), ct);
        ManualTransferControl laptopControl = (factory, ct) => SendAsync(server, laptop, "laptop-1", factory(), ct);
        // Registration happens after the grant and before the capability PUT, which is expected to
        // return OK here rather than the Conflict seen when no key set exists.
        await deskClient.EnsureRegisteredAsync(deskControl, CancellationToken.None);
        await laptopClient.EnsureRegisteredAsync(laptopControl, CancellationToken.None);
        using var deskCapability = await SendAsync(server, desk, "desk-1", HttpMethod.Put, "/manual-transfer-batches/capability");
        using var laptopCapability = await SendAsync(server, laptop, "laptop-1", HttpMethod.Put, "/manual-transfer-batches/capability");
        Assert.Equal(HttpStatusCode.OK, deskCapability.StatusCode);
        Assert.Equal(HttpStatusCode.OK, laptopCapability.StatusCode);

        // The desk seals two files for the laptop, announces the batch, uploads and commits it.
        var clientBatchId = "batch-" + Guid.NewGuid().ToString("N");
        var prepared = new List<ManualTransferPreparedPayload>();
        for (var index = 0; index < 2; index++)
        {
            var source = Path.Combine(server.StorageRoot, $"source-{index}.txt");
            var text = System.Text.Encoding.UTF8.GetBytes($"file {index} for the laptop");
            await File.WriteAllBytesAsync(source, text);
            // Each item gets a name, an operation id such as batch-…-0, the receiver, its batch
            // position, the plaintext length and a lowercase hex SHA-256; for example "file 0 for
            // the laptop" is 21 bytes.
            prepared.Add(await deskClient.PrepareBatchItemAsync(deskControl, source, $"note-{index}.txt", $"{clientBatchId}-{index}", "laptop-1",
                null, clientBatchId, index, text.Length, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(text)).ToLowerInvariant(), CancellationToken.None));
        }
        // The items announce the sealed wire length and wire hash taken from each admission, not
        // the plaintext values, along with the admission JSON and its digest.
        using var created = await SendAsync(server, desk, "desk-1", HttpMethod.Post, "/manual-transfer-batches", new
        {
            clientBatchId, receiverDeviceId = "laptop-1", senderDeviceId = "desk-1", idempotencyKey = clientBatchId, itemCount = 2,
            items = prepared.Select((item, index) => new
            {
                index, fileName = item.Envelope.Admission.Context.FileName, sizeBytes = item.Envelope.Admission.WireLength,
                contentHash = item.Envelope.Admission.WireHash, e2e = JsonSerializer.SerializeToElement(item.Envelope.Admission, ManualTransferE2eProtocol.Json),
                envelopeDigest = item.Envelope.Admission.Digest(),
            }),
        });
        Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
        // The batch id is assigned by the server and is separate from clientBatchId.
        var batchId = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
        var transferIds = new List<string>();
        for (var index = 0; index < 2; index++)
        {
            var item = prepared[index];
            // The upload sends the sealed wire file, not the source, with the full envelope JSON
            // in the e2e part.
            var form = new MultipartFormDataContent
            {
                { new ByteArrayContent(await File.ReadAllBytesAsync(item.WirePath)), "file", item.Envelope.Admission.Context.FileName },
                { new StringContent("laptop-1"), "receiverDeviceId" },
                { new StringContent(clientBatchId), "clientBatchId" },
                { new StringContent(index.ToString()), "batchIndex" },
                { new StringContent(item.Envelope.Admission.Context.OperationId), "clientTransferId" },
                { new StringContent(JsonSerializer.Serialize(item.Envelope, ManualTransferE2eProtocol.Json), System.Text.Encoding.UTF8, "application/json"), "e2e" },
            };
            var upload = new HttpRequestMessage(HttpMethod.Post, $"/manual-transfer-batches/{batchId}/items/{index}") { Content = form };
            // Both headers mark the upload as end-to-end and carry the item's admission.
            upload.Headers.Add("X-VellaTor-Manual-E2E", "1");
            upload.Headers.Add("X-VellaTor-Manual-Admission", ManualTransferE2eProtocol.Header(item.Envelope.Admission));
            using var uploaded = await SendAsync(server, desk, "desk-1", upload, CancellationToken.None);
            Assert.True(uploaded.IsSuccessStatusCode, await uploaded.Content.ReadAsStringAsync());
            // Transfer ids are collected in index order; the first one is downloaded below.
            transferIds.Add((await uploaded.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!);
        }
        // Committed only after both items are uploaded.
        using var committed = await SendAsync(server, desk, "desk-1", HttpMethod.Post, $"/manual-transfer-batches/{batchId}/commit");
        Assert.True(committed.IsSuccessStatusCode, await committed.Content.ReadAsStringAsync());

        // The laptop finds the batch, downloads and opens the first item, then acknowledges it.
        using var incoming = await SendAsync(server, laptop, "laptop-1", HttpMethod.Get, "/manual-transfer-batches/incoming");
        // The sending device tries to download its own transfer and is expected to get Conflict.
        using var stranger = await SendAsync(server, desk, "desk-1", HttpMethod.Get, $"/manual-transfers/{transferIds[0]}/download");
        // The laptop downloads through the 003 receiver, which names the 30-day lifetime profile it reads.
        await using var wire = new MemoryStream();
        // The receiver gets the base URL, the laptop's token, a client factory that adds
        // X-Device-Id laptop-1, and a sink that copies the body into the wire stream.
        var download = await ManualTransferReceiver.DownloadAsync(server.Client.BaseAddress!.ToString(), transferIds[0],
            () => Task.FromResult<string?>(laptop), _ => new HttpClient { DefaultRequestHeaders = { { "X-Device-Id", "laptop-1" } } },
            (body, ct) => body.CopyToAsync(wire, ct), CancellationToken.None);
        Assert.True(download.Ok, download.ErrorBody);
        var received = await laptopClient.LoadForDownloadAsync(laptopControl, transferIds[0], CancellationToken.None);
        // Rewound because the sink left the stream positioned at its end.
        wire.Position = 0;
        await using var plain = await laptopClient.DecryptDownloadAsync(wire, received, CancellationToken.None);
        var saved = Path.Combine(server.StorageRoot, "received-0.txt");
        // The file is closed when this statement ends, before the commit is recorded.
        await using (var file = File.Create(saved)) await plain.CopyToAsync(file);
        await laptopClient.RecordNativeCommitAsync(transferIds[0], saved, CancellationToken.None);
        var ackRequest = new HttpRequestMessage(HttpMethod.Post, $"/manual-transfers/{transferIds[0]}/ack");
        // The receipt comes from the laptop's client after the commit is recorded, and it is sent
        // as a header on the ack.
        ackRequest.Headers.Add("X-VellaTor-Manual-Receipt", await laptopClient.ReceiptAsync(laptopControl, transferIds[0], CancellationToken.None));
        using var acked = await SendAsync(server, laptop, "laptop-1", ackRequest, CancellationToken.None);

        Assert.Contains(transferIds[0], await incoming.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Conflict, stranger.StatusCode);
        Assert.Equal("file 0 for the laptop", await File.ReadAllTextAsync(saved));
        // Assert.True is used so that a failure reports the response body.
        Assert.True(acked.StatusCode == HttpStatusCode.OK, await acked.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// The client keeps its state in a per-device folder under the storage root, and its key
    /// loaders return copies built from the exported private keys.
    /// </summary>
    private static ManualTransferE2eClient Client(RunningServer server, string relay, ContactClipboardKeySet keys, string userId, string deviceId, DeviceKeyPair deviceKey) =>
        new(server.Client.BaseAddress!.ToString(), userId, deviceId, Path.Combine(server.StorageRoot, "client-" + deviceId),
            _ => Task.FromResult(ContactClipboardKeySet.Import(relay, keys.ParticipantId, keys.KeySetId,
                keys.ExportReceivePrivatePkcs8(), keys.ExportSigningPrivatePkcs8())),
            (_, _) => Task.FromResult<ContactClipboardPublicKeySet?>(null),
            () => DeviceKeyPair.FromPrivateKeyBase64(deviceKey.ExportPrivateKeyBase64()),
            () => true);

    private static async Task<string> RegisterAsync(RunningServer server, string userId, string deviceId, DeviceKeyPair deviceKey)
    {
        using var user = await OperatorAsync(server, "/users/upsert", new { userId, email = deviceId + "@local.vellator", displayName = deviceId });
        Assert.True(user.IsSuccessStatusCode, await user.Content.ReadAsStringAsync());
        using var registered = await OperatorAsync(server, "/devices/register", new
        {
            deviceId, userId, deviceName = deviceId, platform = "linux", publicKey = "pk",
            e2eSupported = true, e2ePublicKey = deviceKey.ExportPublicKeyBase64(),
        });
        Assert.True(registered.IsSuccessStatusCode, await registered.Content.ReadAsStringAsync());
        return (await registered.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString()!;
    }

    /// <summary>
    /// The caller owns the returned response and disposes it.
    /// </summary>
    private static Task<HttpResponseMessage> OperatorAsync(RunningServer server, string path, object body)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        request.Headers.Add("X-Api-Token", "dev-token");
        return server.Client.SendAsync(request);
    }

    private static Task<HttpResponseMessage> SendAsync(RunningServer server, string token, string deviceId, HttpMethod method, string path, object? body = null)
    {
        var request = new HttpRequestMessage(method, path);
        // With no body, the request is sent without content.
        if (body is not null) request.Content = JsonContent.Create(body);
        return SendAsync(server, token, deviceId, request, CancellationToken.None);
    }

    private static Task<HttpResponseMessage> SendAsync(RunningServer server, string token, string deviceId, HttpRequestMessage request, CancellationToken ct)
    {
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Any existing X-Device-Id value is removed first, since Headers.Add would append a second
        // value.
        request.Headers.Remove("X-Device-Id");
        request.Headers.Add("X-Device-Id", deviceId);
        return server.Client.SendAsync(request, ct);
    }
}
