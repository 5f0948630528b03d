/*
 * Drives ContactClipboardCoordinator and the related launcher services against a RunningServer
 * over HTTP. Accounts and devices are created through operator endpoints by RegisterAsync, which
 * returns each device's bearer token. Coordinator and E2eClient build per-device clients over
 * separate temp stores, so each simulated device keeps its own keys. Each test follows the flow's
 * order: a device recovers its local key set, and an invite or key request produces a join request
 * id. The approver then derives a security code and seals a grant, and the receiver confirms that
 * code before importing or copying.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.Services.ContactSecurity;

namespace VellaTor.Launcher.Tests;

/// <summary>
/// The launcher's ContactClipboardCoordinator against the real server: the desk approves the
/// laptop's pending join request with the compared code and seals the account's contact key set
/// to it (PUT /contact-clipboard/v1/me/device-grants/{id}), which the server stores; a contact's
/// clipboard offer is copied by the other contact.
/// </summary>
public sealed class ContactClipboardCoordinatorTests
{
    [Fact]
    public async Task The_desks_approval_seals_the_key_set_to_the_joining_laptop_and_the_server_stores_the_grant()
    {
        // The contact clipboard arguments are given only to the tests that use it; the participant
        // lookup test starts the server without them.
        await using var server = await RunningServer.StartAsync("--contact-clipboard", "1", "--public-url", "http://127.0.0.1:{port}");
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(server.Url);
        var participant = Guid.NewGuid();
        // The user id is the participant Guid in N format (32 hex digits, no hyphens), so the
        // server's user and the contact participant are one identity.
        var userId = participant.ToString("N");
        using var deskKey = DeviceKeyPair.Generate();
        using var laptopKey = DeviceKeyPair.Generate();
        var deskToken = await RegisterAsync(server, userId, "desk-1", deskKey);
        var desk = Coordinator(server, relay, participant, "desk-1", deskToken);
        // The desk recovers its key set first, because that set is what the approval later seals
        // to the laptop.
        Assert.True((await desk.RecoverLocalKeySetAsync(CancellationToken.None)).Succeeded);

        // The laptop of the account asks to join through the desk's account invite.
        await RegisterAsync(server, userId, "laptop-1", laptopKey);
        // The account invite is created against a folder, so one is made first, with an id built
        // from the first eight characters of the user id.
        await Operator(server, "/folders/create", new { folderId = "f-" + userId[..8], userId, displayName = "Home" });
        using var invite = await Send(server, deskToken, HttpMethod.Post, "/invites/create",
            new { folderId = "f-" + userId[..8], scope = "account", createdByDeviceId = "desk-1", createdByDeviceName = "desk-1" });
        // The join URL carries the invite id as its path and the secret in the #secret= fragment,
        // up to the next '&' if any. For a URL ending in /abc#secret=x%2By, the consume body gets
        // inviteId abc and inviteSecret x+y.
        var joinUrl = (await invite.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("joinUrl").GetString()!;
        // Consume is posted without a bearer, so the laptop is named only by the ids and the E2E
        // public key in the body. That same key is what the security code and the import are later
        // computed with.
        using var consumed = await server.Client.PostAsJsonAsync("/invites/consume", new
        {
            inviteId = new Uri(joinUrl).AbsolutePath.Trim('/'),
            inviteSecret = Uri.UnescapeDataString(joinUrl.Split("#secret=")[1].Split('&')[0]),
            expectScope = "account", joiningDeviceId = "laptop-1", joiningDeviceName = "laptop-1", joiningPlatform = "linux",
            joiningPublicKey = "pk", joiningE2ePublicKey = laptopKey.PublicKeyBase64,
        });
        Assert.True(consumed.IsSuccessStatusCode, await consumed.Content.ReadAsStringAsync());
        // The server returns the join request id in N format, which ParseExact requires.
        var joinRequestId = Guid.ParseExact((await consumed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("joinRequestId").GetString()!, "N");
        // The code the laptop shows and the user types on the desk; the transcript names both
        // devices by the ids the server knows them by.
        // The desk's approve prompt shows the code its coordinator works out for the request; Allow passes it on.
        var code = desk.JoiningDeviceSecurityCode(joinRequestId, "laptop-1", laptopKey.PublicKeyBase64, deskKey);

        var approved = await desk.ApproveJoiningDeviceAsync(joinRequestId, "laptop-1", laptopKey.PublicKeyBase64, code, deskKey, CancellationToken.None);
        // A separate wire client with the desk's token reads the grant back, so the last assertion
        // checks what the server stored rather than the coordinator's own result.
        var state = await new ContactClipboardWireClient(server.Url, deskToken, "desk-1", (_, timeout) => new HttpClient { Timeout = timeout })
            .GetOwnDeviceGrantStateAsync(joinRequestId, CancellationToken.None);

        Assert.Equal(ContactClipboardDeviceGrantStatus.ApprovedByGrant, approved.Status);
        Assert.Equal(code, approved.SecurityCode);
        Assert.True(state.Succeeded, state.Error?.Code);
    }

    [Fact]
    public async Task The_window_s_own_participant_lookup_binds_a_signed_in_device_with_no_key_set_and_no_folder_from_its_quota()
    {
        // Started without the contact clipboard arguments; the lookup here relies only on the
        // device's registration.
        await using var server = await RunningServer.StartAsync();
        var userId = Guid.NewGuid().ToString("N");
        using var key = DeviceKeyPair.Generate();
        var token = await RegisterAsync(server, userId, "desk-1", key);
        using var http = new HttpClient();
        // The getter passed to ResolveAsync sends through this client, so every lookup request
        // carries the device's bearer token.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

        // KnownOwnParticipantAsync's lookup: /me/quota must name the participant, since a fresh
        // account has no contact key set (404) and no folder to read it from.
        var participant = await AccountParticipantIdentity.ResolveAsync(userId, server.Url, Array.Empty<string>(),
            (path, ct) => http.GetAsync(server.Url + path, ct), _ => { }, CancellationToken.None);

        // RegisterAsync used the N-format user id, so the resolved participant equals that Guid.
        Assert.Equal(Guid.ParseExact(userId, "N"), participant);
    }

    [Fact]
    public async Task A_second_own_device_signed_in_to_the_account_gets_the_key_set_through_its_own_key_request()
    {
        await using var server = await RunningServer.StartAsync("--contact-clipboard", "1", "--public-url", "http://127.0.0.1:{port}");
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(server.Url);
        var participant = Guid.NewGuid();
        var userId = participant.ToString("N");
        using var deskKey = DeviceKeyPair.Generate();
        using var laptopKey = DeviceKeyPair.Generate();
        var deskToken = await RegisterAsync(server, userId, "desk-1", deskKey);
        // Each device gets its own ContactSecurityStore folder, so the laptop holds the desk's key
        // set only through the grant it imports.
        var deskStore = new ContactSecurityStore(LauncherProfile.TempDir("contact-security-desk-1"));
        var desk = new ContactClipboardCoordinator(deskStore,
            new ContactClipboardWireClient(server.Url, deskToken, "desk-1", (_, timeout) => new HttpClient { Timeout = timeout }), relay, participant);
        Assert.True((await desk.RecoverLocalKeySetAsync(CancellationToken.None)).Succeeded);
        // The key request below names this folder id, so the folder is created before the laptop
        // asks.
        await Operator(server, "/folders/create", new { folderId = "f-" + userId[..8], userId, displayName = "Home" });

        // The laptop, signed in to the same account, raises its own key request with its session.
        var laptopToken = await RegisterAsync(server, userId, "laptop-1", laptopKey);
        var laptopStore = new ContactSecurityStore(LauncherProfile.TempDir("contact-security-laptop-1"));
        var laptop = new ContactClipboardCoordinator(laptopStore,
            new ContactClipboardWireClient(server.Url, laptopToken, "laptop-1", (_, timeout) => new HttpClient { Timeout = timeout }), relay, participant);
        // Its recovery only makes a local key set: the relay already serves the desk's.
        await laptop.RecoverLocalKeySetAsync(CancellationToken.None);
        var invites = new InviteService(server.Url, string.Empty, null);
        // FindOrCreateAsync raises the laptop's own join request with its session token and E2E
        // public key, and its JoinRequestId comes back in N format.
        var raised = await OwnDeviceKeyApprovalRequest.FindOrCreateAsync(invites, laptopToken, "f-" + userId[..8], "laptop-1",
            "laptop-1", "linux", laptopKey.PublicKeyBase64, CancellationToken.None);
        Assert.True(raised.Succeeded, raised.ErrorCode);
        var joinRequestId = Guid.ParseExact(raised.JoinRequestId!, "N");
        // The desk's approve prompt shows the code its coordinator works out for the request; Allow passes it on.
        var code = desk.JoiningDeviceSecurityCode(joinRequestId, "laptop-1", laptopKey.PublicKeyBase64, deskKey);
        var approved = await desk.ApproveJoiningDeviceAsync(joinRequestId, "laptop-1", laptopKey.PublicKeyBase64, code, deskKey, CancellationToken.None);
        Assert.Equal(ContactClipboardDeviceGrantStatus.ApprovedByGrant, approved.Status);

        // The laptop's resume finds the sealed grant with the code to compare, and imports it.
        var record = new OwnDeviceKeyRequestRecord(relay, userId, "laptop-1", laptopKey.PublicKeyBase64, raised.JoinRequestId);
        var resumed = await OwnDeviceKeyApprovalRequest.ResumeAsync(laptop, invites, laptopToken, record, CancellationToken.None);
        Assert.True(resumed.State == OwnDeviceKeyApprovalRequest.ResumeState.ConfirmationRequired, resumed.ErrorCode);
        Assert.Equal(code, resumed.SecurityCode); // the laptop shows the code the desk showed
        // Confirming the inspected grant with the compared code comes before the import, which
        // takes the same code and the laptop's key pair to open the sealed set.
        Assert.True(laptop.ConfirmInspectedJoiningDeviceGrant(joinRequestId, code));
        var imported = await laptop.ImportJoiningDeviceGrantAsync(joinRequestId, laptopKey, code, CancellationToken.None);
        Assert.Equal(ContactClipboardDeviceGrantStatus.Imported, imported.Status);

        // A file the desk sends to the laptop through the launcher's send coordinator arrives
        // there and opens with the imported key set.
        var deskE2e = E2eClient(server, relay, deskStore, participant, "desk-1", deskKey);
        var laptopE2e = E2eClient(server, relay, laptopStore, participant, "laptop-1", laptopKey);
        // The laptop registers through its own control delegate before the desk sends to it.
        await laptopE2e.EnsureRegisteredAsync(Control(server, laptopToken, "laptop-1"), CancellationToken.None);
        var source = Path.Combine(LauncherProfile.TempDir("send"), "hello.txt");
        await File.WriteAllTextAsync(source, "for the laptop");
        var sender = new FileSendCoordinator();
        // The send coordinator gets bearer providers that always return the desk's token, a
        // factory for the encrypted relay client, the desk's E2E client, and a token that is never
        // cancelled.
        sender.Configure((_, _) => new ManualTransferBearerProviders(() => Task.FromResult<string?>(deskToken), _ => Task.FromResult<string?>(deskToken),
            (token, timeout) => EncryptedClient(server, deskE2e, token, "desk-1", timeout)), () => deskE2e, () => CancellationToken.None);
        // The target is the laptop device, given by id and name; a fresh N-format Guid goes in,
        // and the final callback does nothing.
        var sent = await sender.SendAsync(server.Url, source, "hello.txt", new ManualSendTarget(ManualSendTargetKind.Device, "laptop-1", "laptop-1"),
            Guid.NewGuid().ToString("N"), _ => { });
        Assert.True(sent.Ok, $"{sent.Status} {sent.ErrorBody}");
        // The transfer id comes from the id property of the success JSON and is used for both the
        // key load and the download URL.
        var transferId = JsonDocument.Parse(sent.SuccessJson!).RootElement.GetProperty("id").GetString()!;
        // LoadForDownloadAsync runs before the GET. The download then goes through the laptop's
        // encrypted client, and since the assertion expects the plain text, the body must come
        // back decrypted by its handler.
        var received = await laptopE2e.LoadForDownloadAsync(Control(server, laptopToken, "laptop-1"), transferId, CancellationToken.None);
        using var download = await EncryptedClient(server, laptopE2e, laptopToken, "laptop-1", TimeSpan.FromMinutes(1))
            .GetAsync($"/manual-transfers/{transferId}/download");
        Assert.True(download.IsSuccessStatusCode, await download.Content.ReadAsStringAsync());
        Assert.Equal("for the laptop", await download.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Builds a device's ManualTransferE2eClient. The participant goes in D format (with hyphens),
    /// the key set loads from the device's store, and the contact key lookup returns null. Each
    /// request for the device key restores a new pair from the exported private key, not the test's
    /// own instance.
    /// </summary>
    private static ManualTransferE2eClient E2eClient(RunningServer server, string relay, ContactSecurityStore store, Guid participant, string deviceId, DeviceKeyPair key) =>
        new(server.Url, participant.ToString("D"), deviceId, LauncherProfile.TempDir("manual-" + deviceId),
            _ => Task.FromResult(store.LoadKeySet(relay, participant).KeySet!), (_, _) => Task.FromResult<ContactClipboardPublicKeySet?>(null),
            () => DeviceKeyPair.FromPrivateKeyBase64(key.ExportPrivateKeyBase64()), () => true);

    /// <summary>The window's encrypted relay client (CreateEncryptedManualTransferClient): the E2E handler, the bearer and the device.</summary>
    internal static HttpClient EncryptedClient(RunningServer server, ManualTransferE2eClient e2e, string token, string deviceId, TimeSpan timeout)
    {
        // The base address lets callers pass relative paths such as
        // /manual-transfers/{id}/download, and every request carries the bearer and X-Device-Id
        // headers.
        var client = new HttpClient(new ManualTransferE2eHttpHandler(e2e)) { BaseAddress = new Uri(server.Url), Timeout = timeout };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        client.DefaultRequestHeaders.Add("X-Device-Id", deviceId);
        return client;
    }

    internal static ManualTransferControl Control(RunningServer server, string token, string deviceId) => (factory, ct) =>
    {
        // The factory is called on every send because an HttpRequestMessage cannot be sent twice;
        // the headers go on that fresh request.
        var request = factory();
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Add("X-Device-Id", deviceId);
        return server.Client.SendAsync(request, ct);
    };

    [Fact]
    public async Task A_clipboard_offer_sent_by_one_contacts_coordinator_is_copied_by_the_others()
    {
        await using var server = await RunningServer.StartAsync("--contact-clipboard", "1", "--public-url", "http://127.0.0.1:{port}");
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(server.Url);
        // Alice and Bob are separate accounts, each with one device and a recovered key set.
        var (alice, aliceToken) = await SoloAsync(server, relay, "alice-1");
        var (bob, bobToken) = await SoloAsync(server, relay, "bob-1");
        // The contact-scoped invite is created without a folder id, unlike the account invite in
        // the first test.
        using var invite = await Send(server, aliceToken, HttpMethod.Post, "/invites/create", new { scope = "contact", createdByDeviceId = "alice-1", createdByDeviceName = "alice-1" });
        var joinUrl = (await invite.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("joinUrl").GetString()!;
        // Bob consumes with his own bearer and names his user id, unlike the bearer-less
        // account-invite consume.
        using var accepted = await Send(server, bobToken, HttpMethod.Post, "/invites/consume", new
        {
            inviteId = new Uri(joinUrl).AbsolutePath.Trim('/'),
            inviteSecret = Uri.UnescapeDataString(joinUrl.Split("#secret=")[1].Split('&')[0]),
            expectScope = "contact", joiningUserId = bob.Participant.ToString("N"), joiningDeviceId = "bob-1", joiningDeviceName = "bob-1",
            joiningPlatform = "linux", joiningPublicKey = "pk",
        });
        Assert.True(accepted.IsSuccessStatusCode, await accepted.Content.ReadAsStringAsync());

        using var bundle = VellaTor.Core.Clipboard.ClipboardBundle.Create("hello bob");
        var offerId = Guid.NewGuid();
        // Send takes the bundle, Bob's participant id, Alice's device id, the offer id that Bob's
        // side later reports, and a fresh send lease.
        var sent = await alice.Coordinator.SendAsync(bundle, bob.Participant, "alice-1", offerId, new ContactClipboardSendLease(), CancellationToken.None);
        var incoming = await bob.Coordinator.ListIncomingAsync(CancellationToken.None);

        Assert.True(sent.Status == ContactClipboardOperationStatus.Succeeded, sent.ErrorCode);
        var offer = Assert.Single(incoming.Value!.Items);
        Assert.Equal(offerId, offer.ParsedOfferId);
        // Bob compares Alice's code and confirms her key, as the contact's security view asks, and
        // copies the offer.
        var aliceSecurity = await bob.Coordinator.InspectSecurityAsync(alice.Participant, CancellationToken.None);
        bob.Coordinator.ConfirmSecurity(aliceSecurity, verified: true, explicitRiskAcknowledgement: false);
        string? copied = null;
        // The copy callback receives the decoded bundle; recording its text and returning true
        // reports the copy as done.
        var applied = await bob.Coordinator.AcceptAndCopyAsync(offer,
            (received, _) => { copied = received.PlainText; return Task.FromResult(true); }, CancellationToken.None);
        // Alice's sent list is read after Bob's accept, so its copied state shows that the accept
        // reported back through the server.
        var sentList = await alice.Coordinator.ListSentAsync(CancellationToken.None);

        Assert.True(applied.Status == ContactClipboardOperationStatus.Succeeded, applied.ErrorCode);
        Assert.Equal("hello bob", copied);
        Assert.Equal("copied", Assert.Single(sentList.Value!.Items).State);
    }

    /// <summary>
    /// Creates a one-device account under a new participant, registers it and recovers its key set.
    /// The device key pair only supplies the public key for registration and is disposed on return.
    /// </summary>
    private static async Task<((ContactClipboardCoordinator Coordinator, Guid Participant) Account, string Token)> SoloAsync(RunningServer server, string relay, string deviceId)
    {
        var participant = Guid.NewGuid();
        using var key = DeviceKeyPair.Generate();
        var token = await RegisterAsync(server, participant.ToString("N"), deviceId, key);
        var coordinator = Coordinator(server, relay, participant, deviceId, token);
        Assert.True((await coordinator.RecoverLocalKeySetAsync(CancellationToken.None)).Succeeded);
        return ((coordinator, participant), token);
    }

    private static ContactClipboardCoordinator Coordinator(RunningServer server, string relay, Guid participant, string deviceId, string token)
    {
        // The store folder is named after the device id, so two devices in one test do not share
        // key material.
        var store = new ContactSecurityStore(LauncherProfile.TempDir("contact-security-" + deviceId));
        // The HttpClient factory uses the timeout the wire client asks for and ignores its first
        // argument.
        var wire = new ContactClipboardWireClient(server.Url, token, deviceId, (_, timeout) => new HttpClient { Timeout = timeout });
        return new ContactClipboardCoordinator(store, wire, relay, participant);
    }

    internal static async Task<string> RegisterAsync(RunningServer server, string userId, string deviceId, DeviceKeyPair key)
    {
        // Upserts the user before registering a device under it; the email is derived from the
        // user id.
        await Operator(server, "/users/upsert", new { userId, email = userId + "@local.vellator", displayName = userId });
        // The device registers with E2E and clipboard E2E support and its real E2E public key,
        // while the publicKey field gets fixed text.
        var registered = await Operator(server, "/devices/register", new
        {
            deviceId, userId, deviceName = deviceId, platform = "linux", publicKey = "pk",
            e2eSupported = true, e2ePublicKey = key.PublicKeyBase64, clipboardE2eSupported = true,
        });
        return registered.GetProperty("accessToken").GetString()!;
    }

    private static async Task<JsonElement> Operator(RunningServer server, string path, object body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        // Operator endpoints are called with the X-Api-Token header instead of a bearer.
        request.Headers.Add("X-Api-Token", "dev-token");
        using var response = await server.Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"POST {path}: {(int)response.StatusCode} {text}");
        // Clone gives an element that stays valid on its own, apart from the parsed document.
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    internal static Task<HttpResponseMessage> Send(RunningServer server, string token, HttpMethod method, string path, object body)
    {
        var request = new HttpRequestMessage(method, path) { Content = JsonContent.Create(body) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The response is returned undisposed, so callers own it and dispose it with using.
        return server.Client.SendAsync(request);
    }
}
