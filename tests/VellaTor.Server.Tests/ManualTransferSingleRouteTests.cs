/*
 * Runs end-to-end checks of the manual-transfer routes against a live server started fresh for
 * each test. Every test builds its own users and devices through operator endpoints and the
 * contact-clipboard key routes. The nested Account record pairs a bearer token and device id with
 * a ManualTransferE2eClient. The client's control delegate sends through the same Send as raw test
 * calls, so both carry identical auth and X-Device-Id headers. A transfer only works after the
 * account factory has registered the devices, published the key set and, for a desk/laptop pair,
 * sealed the laptop's device grant and registered both E2E certificates.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;

namespace VellaTor.Server.Tests;

/// <summary>
/// A single manual transfer between two devices of one account, sealed and opened by the 003 E2E
/// client: the desk uploads it (POST /manual-transfers), the laptop finds it incoming, downloads,
/// opens and acknowledges it, and the desk's sent list shows it downloaded. The sending device
/// cannot download it, and a transfer the laptop declined is no longer served.
/// </summary>
public sealed class ManualTransferSingleRouteTests
{
    /// <summary>The lifetime profile the 003 client's E2E reads name.</summary>
    private static readonly (string, string) Lifetime = (ManualTransferE2eProtocol.LifetimeHeader, "manual-v1-lifetime-30d7d-v1");

    [Fact]
    public async Task A_file_sent_to_the_accounts_other_device_is_delivered_and_shown_downloaded()
    {
        // Every test enables the contact-clipboard option, because account setup publishes key
        // sets and device grants through /contact-clipboard routes.
        await using var server = await RunningServer.StartAsync("--contact-clipboard", "1", "--public-url", "http://127.0.0.1:{port}");
        var (desk, laptop) = await Account.CreateAsync(server);

        // The desk seals the text for device laptop-1 and gets back the server's transfer id.
        var transferId = await desk.SendAsync(server, "for the laptop", "hello.txt", "laptop-1");
        using var incoming = await laptop.CallAsync(server, HttpMethod.Get, "/manual-transfers/incoming?deviceId=laptop-1");
        // The sending device asks for its own transfer before the laptop has touched it, so the
        // Conflict asserted later comes from who is asking, not from the transfer already being
        // downloaded.
        using var stranger = await desk.CallAsync(server, HttpMethod.Get, $"/manual-transfers/{transferId}/download");
        // Like the 003 client's own E2E calls, the download names the lifetime profile it reads.
        using var download = await laptop.CallAsync(server, HttpMethod.Get, $"/manual-transfers/{transferId}/download",
            [Lifetime]);
        // Assert.True with the body as message is used so a failed status shows the server's error
        // text.
        Assert.True(download.StatusCode == HttpStatusCode.OK, await download.Content.ReadAsStringAsync());
        // Decryption needs the client's own record of the transfer, loaded here, alongside the
        // downloaded bytes.
        var received = await laptop.Client.LoadForDownloadAsync(laptop.Control, transferId, CancellationToken.None);
        // The whole ciphertext is buffered in memory; this is fine for the few bytes of this test.
        await using var wire = new MemoryStream(await download.Content.ReadAsByteArrayAsync());
        await using var plain = await laptop.Client.DecryptDownloadAsync(wire, received, CancellationToken.None);
        var saved = Path.Combine(server.StorageRoot, "received.txt");
        await using (var file = File.Create(saved)) await plain.CopyToAsync(file);
        // The saved path is recorded as committed before the receipt is built on the next call,
        // and the receipt goes to the ack route as a header.
        await laptop.Client.RecordNativeCommitAsync(transferId, saved, CancellationToken.None);
        using var acked = await laptop.CallAsync(server, HttpMethod.Post, $"/manual-transfers/{transferId}/ack",
            [("X-VellaTor-Manual-Receipt", await laptop.Client.ReceiptAsync(laptop.Control, transferId, CancellationToken.None))]);
        // The sent list is filtered to this transfer id, so exactly one row is expected.
        using var sent = await desk.CallAsync(server, HttpMethod.Get, $"/manual-transfers/sent?deviceId=desk-1&ids={transferId}");

        Assert.Contains(transferId, await incoming.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Conflict, stranger.StatusCode);
        Assert.Equal("for the laptop", await File.ReadAllTextAsync(saved));
        Assert.True(acked.StatusCode == HttpStatusCode.OK, await acked.Content.ReadAsStringAsync());
        var row = Assert.Single((await sent.Content.ReadFromJsonAsync<JsonElement>()).EnumerateArray());
        Assert.Equal("downloaded", row.GetProperty("status").GetString());
    }

    /// <summary>
    /// 9 × 1024 × 1024 = 9,437,184 random bytes, just over 8 MiB (8,388,608), are written so the
    /// body exceeds that size.
    /// </summary>
    [Fact]
    public async Task A_file_over_8_MiB_crosses_as_a_staged_body_the_003_stager_hands_off_and_is_delivered()
    {
        await using var server = await RunningServer.StartAsync("--contact-clipboard", "1", "--public-url", "http://127.0.0.1:{port}");
        var (desk, laptop) = await Account.CreateAsync(server);
        var source = Path.Combine(server.StorageRoot, "big.bin");
        await File.WriteAllBytesAsync(source, System.Security.Cryptography.RandomNumberGenerator.GetBytes(9 * 1024 * 1024));
        // No recipient user is given, so this is a device-to-device transfer to laptop-1, sealed
        // into a wire file at prepared.WirePath.
        var prepared = await desk.Client.PrepareAsync(desk.Control, source, "big.bin", Guid.NewGuid().ToString("N"), "laptop-1", null, null, CancellationToken.None);
        // The admission's operation id serves as the staged body's identity, the multipart
        // boundary seed and the clientTransferId field.
        var identity = prepared.Envelope.Admission.Context.OperationId;
        var admission = ManualTransferE2eProtocol.Header(prepared.Envelope.Admission);
        var wire = await File.ReadAllBytesAsync(prepared.WirePath);
        // As the uploader does after a stalled single POST: the body goes piecewise and the
        // finalize names the staged body instead of carrying it.
        ManualTransferStagedBody.NoteSinglePostStalled(identity);
        // The form is passed as a factory so fresh content can be built whenever it is needed. The
        // finalize callback posts to /manual-transfers with only the staged-body header plus the
        // E2E and admission headers, and no file body.
        var staged = await ManualTransferStagedBody.TrySendAsync(desk.Control, server.Client.BaseAddress!.ToString(), identity,
            () => new MultipartFormDataContent(ManualTransferStagedBody.Boundary(identity))
            {
                { new ByteArrayContent(wire), "file", "big.bin" },
                { new StringContent("laptop-1"), "receiverDeviceId" },
                { new StringContent(identity), "clientTransferId" },
                { new StringContent(JsonSerializer.Serialize(prepared.Envelope, ManualTransferE2eProtocol.Json), System.Text.Encoding.UTF8, "application/json"), "e2e" },
            },
            identity + "|" + admission,
            id => desk.CallAsync(server, HttpMethod.Post, "/manual-transfers",
                [(ManualTransferStagedBody.Header, id), ("X-VellaTor-Manual-E2E", "1"), ("X-VellaTor-Manual-Admission", admission)]),
            null, CancellationToken.None);

        // TrySendAsync may return null or a result without a response, so both are ruled out
        // before the status is read.
        Assert.NotNull(staged?.Response);
        Assert.True(staged.Response.IsSuccessStatusCode, await staged.Response.Content.ReadAsStringAsync());
        // The transfer id comes from the finalize response, the same shape as a single-POST
        // upload.
        var transferId = (await staged.Response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
        using var incoming = await laptop.CallAsync(server, HttpMethod.Get, "/manual-transfers/incoming?deviceId=laptop-1");
        Assert.Contains(transferId, await incoming.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_transfer_to_an_earlier_device_id_moves_to_the_re_homed_device()
    {
        await using var server = await RunningServer.StartAsync("--contact-clipboard", "1", "--public-url", "http://127.0.0.1:{port}");
        var (desk, laptop) = await Account.CreateAsync(server);
        // The transfer is addressed to laptop-1 before any re-homing takes place.
        var transferId = await desk.SendAsync(server, "for the laptop", "hello.txt", "laptop-1");
        // A second device of the same user is registered through the operator route, and its
        // access token drives the recovery calls.
        var registered = await TestSessions.OperatorPostAsync(server, "/devices/register",
            new { deviceId = "laptop-2", userId = desk.UserId, deviceName = "laptop-2", platform = "linux", publicKey = "pk" });
        var rehomed = JsonDocument.Parse(registered).RootElement.GetProperty("accessToken").GetString()!;

        // One listed id was never registered, to show that recovery reports only ids that actually
        // had something to move.
        using var recovery = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/manual-transfers/rehome-recovery", rehomed,
            new { previousDeviceIds = new[] { "laptop-1", "never-seen" } }));
        // Repeating the recovery for laptop-1 is expected to return an empty list, so each earlier
        // device is recovered at most once.
        using var again = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/manual-transfers/rehome-recovery", rehomed,
            new { previousDeviceIds = new[] { "laptop-1" } }));
        // laptop-1 still uses its own token here, and its incoming list should no longer show the
        // moved transfer.
        using var incoming = await laptop.CallAsync(server, HttpMethod.Get, "/manual-transfers/incoming?deviceId=laptop-1");

        Assert.Equal("[\"laptop-1\"]", (await recovery.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("recoveredDeviceIds").GetRawText());
        Assert.Equal("[]", (await again.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("recoveredDeviceIds").GetRawText());
        Assert.DoesNotContain(transferId, await incoming.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_file_offered_to_a_contact_is_accepted_on_its_device_and_delivered()
    {
        // Transfers to contacts are switched on through the VELLATOR_TRANSFERS_TO_CONTACTS
        // environment value given to the server.
        await using var server = await RunningServer.StartAsync(new Dictionary<string, string> { ["VELLATOR_TRANSFERS_TO_CONTACTS"] = "1" }, "--contact-clipboard", "1", "--public-url", "http://127.0.0.1:{port}");
        var alice = await Account.SoloAsync(server, "alice-1");
        var bob = await Account.SoloAsync(server, "bob-1");
        using var invited = await alice.CallAsync(server, HttpMethod.Post, "/invites/create",
            body: new { scope = "contact", createdByDeviceId = "alice-1", createdByDeviceName = "alice-1" });
        var invite = await invited.Content.ReadFromJsonAsync<JsonElement>();
        var joinUrl = invite.GetProperty("joinUrl").GetString()!;
        // The invite secret is the URL-unescaped text after "#secret=" in the join URL, cut at the
        // next '&'.
        using var consumed = await bob.CallAsync(server, HttpMethod.Post, "/invites/consume", body: new
        {
            inviteId = invite.GetProperty("inviteId").GetString(),
            inviteSecret = Uri.UnescapeDataString(joinUrl.Split("#secret=")[1].Split('&')[0]), expectScope = "contact",
            joiningUserId = bob.UserId, joiningDeviceId = "bob-1", joiningDeviceName = "bob-1", joiningPlatform = "linux", joiningPublicKey = "pk",
        });
        Assert.True(consumed.IsSuccessStatusCode, await consumed.Content.ReadAsStringAsync());
        // Both compared their security codes: each pins the other's key set.
        alice.Trusted[Guid.ParseExact(bob.UserId, "N")] = bob.PublicKeys!;
        // Each Trusted map is the same dictionary instance the account's client consults, so
        // pinning here, after the clients were built, still reaches their trust lookups.
        bob.Trusted[Guid.ParseExact(alice.UserId, "N")] = alice.PublicKeys!;

        // An empty device id together with a recipient user id makes SendAsync send a
        // recipientUserId field instead of a receiverDeviceId field.
        var transferId = await alice.SendAsync(server, "for bob", "offer.txt", "", bob.UserId);
        using var offers = await bob.CallAsync(server, HttpMethod.Get, "/manual-transfers/offers");
        // Accepting needs a claim proof computed by bob's client plus the lifetime header; only
        // then is the download attempted.
        using var accepted = await bob.CallAsync(server, HttpMethod.Post, $"/manual-transfers/{transferId}/accept",
            [(ManualTransferE2eProtocol.ClaimHeader, await bob.Client.AcceptProofAsync(bob.Control, transferId, CancellationToken.None)), Lifetime]);
        using var download = await bob.CallAsync(server, HttpMethod.Get, $"/manual-transfers/{transferId}/download",
            [Lifetime]);
        // Once accepted, the transfer is expected to leave bob's offers list.
        using var offersAfter = await bob.CallAsync(server, HttpMethod.Get, "/manual-transfers/offers");

        Assert.Contains(transferId, await offers.Content.ReadAsStringAsync());
        Assert.True(accepted.StatusCode == HttpStatusCode.OK, await accepted.Content.ReadAsStringAsync());
        Assert.True(download.StatusCode == HttpStatusCode.OK, await download.Content.ReadAsStringAsync());
        Assert.DoesNotContain(transferId, await offersAfter.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_declined_transfer_is_not_downloaded()
    {
        await using var server = await RunningServer.StartAsync("--contact-clipboard", "1", "--public-url", "http://127.0.0.1:{port}");
        var (desk, laptop) = await Account.CreateAsync(server);
        var transferId = await desk.SendAsync(server, "not wanted", "unwanted.txt", "laptop-1");

        // The laptop declines before any download, so the later download must be refused with
        // offer_declined.
        using var declined = await laptop.CallAsync(server, HttpMethod.Post, $"/manual-transfers/{transferId}/decline");
        using var download = await laptop.CallAsync(server, HttpMethod.Get, $"/manual-transfers/{transferId}/download");
        using var incoming = await laptop.CallAsync(server, HttpMethod.Get, "/manual-transfers/incoming?deviceId=laptop-1");

        Assert.Equal(HttpStatusCode.OK, declined.StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, download.StatusCode);
        Assert.Contains("offer_declined", await download.Content.ReadAsStringAsync());
        Assert.DoesNotContain(transferId, await incoming.Content.ReadAsStringAsync());
    }

    /// <summary>One registered device of the test account with its 003 E2E client.</summary>
    private sealed record Account(string UserId, string Token, string DeviceId, ManualTransferE2eClient Client)
    {
        /// <summary>The contacts' key sets this device confirmed (its pinned trust).</summary>
        public Dictionary<Guid, ContactClipboardPublicKeySet> Trusted => _trusted;
        /// <summary>
        /// Accounts made by CreateAsync keep their own empty map, which is never passed to their
        /// client. Their client's trust lookup therefore always yields null.
        /// </summary>
        private Dictionary<Guid, ContactClipboardPublicKeySet> _trusted = new();
        /// <summary>
        /// PublicKeys is set only by SoloAsync, so it stays null for desk and laptop accounts.
        /// </summary>
        public ContactClipboardPublicKeySet? PublicKeys { get; private set; }
        /// <summary>
        /// Each client call runs the factory once and sends the result through Send, which adds
        /// this device's bearer token and device id.
        /// </summary>
        public ManualTransferControl Control => (factory, ct) => Send(factory(), ct);
        /// <summary>
        /// The factories set _server in their initializers, and CallAsync fills it if it is still
        /// missing. Send relies on it being non-null.
        /// </summary>
        private RunningServer? _server;

        /// <summary>The desk and laptop of one account: the key set is published and granted to the laptop, both register their E2E certificates.</summary>
        public static async Task<(Account Desk, Account Laptop)> CreateAsync(RunningServer server)
        {
            // The relay origin is normalised once and reused for the key set, the clients, the
            // publish body and the grant transcript, so all of them name the same relay.
            var relay = ContactClipboardCanonical.NormalizeRelayOrigin(server.Client.BaseAddress!.ToString());
            var userId = Guid.NewGuid().ToString("N");
            var deskKey = DeviceKeyPair.Generate();
            var laptopKey = DeviceKeyPair.Generate();
            // One key set serves both devices: each client re-imports the same private keys, which
            // is what makes them one account.
            var keys = ContactClipboardKeySet.Generate(relay, Guid.ParseExact(userId, "N"));
            var desk = new Account(userId, await RegisterAsync(server, userId, "desk-1", deskKey), "desk-1", ClientOf(server, relay, keys, userId, "desk-1", deskKey)) { _server = server };
            var laptop = new Account(userId, await RegisterAsync(server, userId, "laptop-1", laptopKey), "laptop-1", ClientOf(server, relay, keys, userId, "laptop-1", laptopKey)) { _server = server };
            // Only the desk publishes. The response supplies the grantEpoch and directoryRevision
            // the grant step needs.
            using var published = await desk.PublishAsync(server, relay, keys);
            var directory = await published.Content.ReadFromJsonAsync<JsonElement>();
            // The transcript has a random join request id, the desk as granting device and the
            // laptop as joining device, each with raw public-key bytes decoded from base64.
            var transcript = new ContactClipboardDeviceGrantTranscript(relay, keys.ParticipantId, Guid.NewGuid(), "desk-1",
                Convert.FromBase64String(deskKey.ExportPublicKeyBase64()), "laptop-1", Convert.FromBase64String(laptopKey.ExportPublicKeyBase64()));
            // The security code is taken from the transcript itself, which stands for both devices
            // having compared matching codes. The grant is sealed with the key set and the desk's
            // device key.
            var grant = ContactClipboardDeviceGrant.Seal(ContactClipboardDeviceGrantAuthorization.ConfirmComparedCode(
                transcript, directory.GetProperty("grantEpoch").GetUInt64(), transcript.SecurityCode()), keys, deskKey);
            // The PUT passes the directory revision just returned by the publish call as
            // expectedDirectoryRevision.
            using var granted = await desk.CallAsync(server, HttpMethod.Put, "/contact-clipboard/v1/me/device-grants/auto", body: new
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
            // E2E certificates are registered only after the grant, once both devices belong to
            // the account's key set.
            await desk.Client.EnsureRegisteredAsync(desk.Control, CancellationToken.None);
            await laptop.Client.EnsureRegisteredAsync(laptop.Control, CancellationToken.None);
            return (desk, laptop);
        }

        /// <summary>An account of one device that published its own key set and registered its E2E certificate.</summary>
        public static async Task<Account> SoloAsync(RunningServer server, string deviceId)
        {
            var relay = ContactClipboardCanonical.NormalizeRelayOrigin(server.Client.BaseAddress!.ToString());
            var userId = Guid.NewGuid().ToString("N");
            var deviceKey = DeviceKeyPair.Generate();
            var keys = ContactClipboardKeySet.Generate(relay, Guid.ParseExact(userId, "N"));
            // The trust map is created first so the same instance can be given to the client and
            // stored in _trusted.
            var trusted = new Dictionary<Guid, ContactClipboardPublicKeySet>();
            var account = new Account(userId, await RegisterAsync(server, userId, deviceId, deviceKey), deviceId,
                ClientOf(server, relay, keys, userId, deviceId, deviceKey, trusted)) { _server = server, PublicKeys = keys.ExportPublic() };
            account._trusted = trusted;
            using var published = await account.PublishAsync(server, relay, keys);
            // A solo account checks its publish status directly, since no later grant step would
            // surface a failure.
            Assert.True(published.IsSuccessStatusCode, await published.Content.ReadAsStringAsync());
            await account.Client.EnsureRegisteredAsync(account.Control, CancellationToken.None);
            return account;
        }

        private Task<HttpResponseMessage> PublishAsync(RunningServer server, string relay, ContactClipboardKeySet keys)
        {
            // The body starts from revision 0 and grant epoch 1 and sets explicitOwnerIntent.
            var pub = keys.ExportPublic();
            return CallAsync(server, HttpMethod.Put, "/contact-clipboard/v1/me/keyset", body: new
            {
                relayDomain = relay, participantId = ContactClipboardCanonical.ParticipantIdText(keys.ParticipantId),
                keySetId = keys.KeySetId.ToString("D"), receivePublicKey = ContactClipboardCanonical.Base64Url(pub.ReceivePublicKey),
                signingPublicKey = ContactClipboardCanonical.Base64Url(pub.SigningPublicKey), selfSignature = ContactClipboardCanonical.Base64Url(pub.SelfSignature),
                expectedDirectoryRevision = 0, expectedGrantEpoch = 1, explicitOwnerIntent = true,
            });
        }

        /// <summary>Seals <paramref name="text"/> for the receiver and uploads it as the 003 uploader does; returns the transfer id.</summary>
        public async Task<string> SendAsync(RunningServer server, string text, string fileName, string receiverDeviceId, string? recipientUserId = null)
        {
            // The plaintext is written to source-<fileName> under the storage root, so two sends
            // with the same file name in one test overwrite each other.
            var source = Path.Combine(server.StorageRoot, "source-" + fileName);
            await File.WriteAllTextAsync(source, text);
            // Each send uses a new client id; the form below sends the admission's operation id as
            // clientTransferId.
            var prepared = await Client.PrepareAsync(Control, source, fileName, Guid.NewGuid().ToString("N"), receiverDeviceId, recipientUserId, null, CancellationToken.None);
            var request = new HttpRequestMessage(HttpMethod.Post, "/manual-transfers")
            {
                Content = new MultipartFormDataContent
                {
                    { new ByteArrayContent(await File.ReadAllBytesAsync(prepared.WirePath)), "file", fileName },
                    // The uploader names a contact or a device, never both.
                    { new StringContent(recipientUserId ?? receiverDeviceId), recipientUserId is null ? "receiverDeviceId" : "recipientUserId" },
                    { new StringContent(prepared.Envelope.Admission.Context.OperationId), "clientTransferId" },
                    { new StringContent(JsonSerializer.Serialize(prepared.Envelope, ManualTransferE2eProtocol.Json), System.Text.Encoding.UTF8, "application/json"), "e2e" },
                },
            };
            // The E2E marker and admission headers go with every sealed upload; the staged-body
            // test sends the same pair on its finalize.
            request.Headers.Add("X-VellaTor-Manual-E2E", "1");
            request.Headers.Add("X-VellaTor-Manual-Admission", ManualTransferE2eProtocol.Header(prepared.Envelope.Admission));
            // Send is called directly because the multipart content cannot go through CallAsync,
            // which only builds JSON bodies.
            using var uploaded = await Send(request, CancellationToken.None);
            Assert.True(uploaded.IsSuccessStatusCode, await uploaded.Content.ReadAsStringAsync());
            return (await uploaded.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
        }

        public Task<HttpResponseMessage> CallAsync(RunningServer server, HttpMethod method, string path, (string Name, string Value)[]? headers = null, object? body = null)
        {
            // The first server given is kept for later Send calls; a later call with a different
            // server does not replace it.
            _server ??= server;
            var request = new HttpRequestMessage(method, path);
            // Without a body the request goes out with no content at all, as for the GET and the
            // decline/ack POSTs.
            if (body is not null) request.Content = JsonContent.Create(body);
            foreach (var (name, value) in headers ?? []) request.Headers.Add(name, value);
            return Send(request, CancellationToken.None);
        }

        private Task<HttpResponseMessage> Send(HttpRequestMessage request, CancellationToken ct)
        {
            // Authorization is always replaced with this device's token, whatever the caller set.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            // Any existing X-Device-Id is removed first, so a request carries exactly one device
            // id and it names this account's device.
            request.Headers.Remove("X-Device-Id");
            request.Headers.Add("X-Device-Id", DeviceId);
            return _server!.Client.SendAsync(request, ct);
        }

        /// <summary>
        /// The client gets the server base address, the user and device ids, and a per-device state
        /// folder client-&lt;deviceId&gt;. Its key-set loader re-imports the key set from its
        /// exported private keys on every call. Its trust lookup reads the optional map and returns
        /// null when there is none. It also gets a device key rebuilt from the exported private key
        /// and a final delegate that always returns true.
        /// </summary>
        private static ManualTransferE2eClient ClientOf(RunningServer server, string relay, ContactClipboardKeySet keys, string userId, string deviceId, DeviceKeyPair deviceKey,
            Dictionary<Guid, ContactClipboardPublicKeySet>? trusted = null) =>
            new(server.Client.BaseAddress!.ToString(), userId, deviceId, Path.Combine(server.StorageRoot, "client-" + deviceId),
                _ => Task.FromResult(ContactClipboardKeySet.Import(relay, keys.ParticipantId, keys.KeySetId,
                    keys.ExportReceivePrivatePkcs8(), keys.ExportSigningPrivatePkcs8())),
                (id, _) => Task.FromResult(trusted?.GetValueOrDefault(id)),
                () => DeviceKeyPair.FromPrivateKeyBase64(deviceKey.ExportPrivateKeyBase64()),
                () => true);

        /// <summary>
        /// The user is upserted before the device is registered, so the second device of a pair
        /// only updates the same user record. The returned access token is the bearer used by Send.
        /// </summary>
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
        /// Operator calls carry the API token header and no bearer or device id, so they are not
        /// tied to any account.
        /// </summary>
        private static Task<HttpResponseMessage> OperatorAsync(RunningServer server, string path, object body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
            request.Headers.Add("X-Api-Token", "dev-token");
            return server.Client.SendAsync(request);
        }
    }
}
