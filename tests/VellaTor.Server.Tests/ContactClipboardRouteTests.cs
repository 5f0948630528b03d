using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core.Crypto;

namespace VellaTor.Server.Tests;

/// <summary>
/// Contact clipboard key directory: each account's device publishes its key set
/// (PUT /contact-clipboard/v1/me/keyset) and a contact fetches it
/// (GET /contact-clipboard/v1/contacts/{participantId}/keyset); an account that is no contact
/// gets nothing.
/// </summary>
public sealed class ContactClipboardRouteTests
{
    [Fact]
    public async Task A_contact_fetches_the_published_key_set_and_a_stranger_does_not()
    {
        await using var server = await RunningServer.StartAsync(
            "--contact-clipboard", "1", "--public-url", "http://127.0.0.1:{port}");
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(server.Client.BaseAddress!.ToString());
        var alice = await Account.CreateAsync(server, "alice-desk");
        var bob = await Account.CreateAsync(server, "bob-desk");
        var carol = await Account.CreateAsync(server, "carol-desk");
        await MakeContactsAsync(server, alice, bob);
        using var aliceKeys = ContactClipboardKeySet.Generate(relay, alice.Participant);

        using var published = await alice.SendAsync(server, HttpMethod.Put, "/contact-clipboard/v1/me/keyset", KeySetBody(aliceKeys.ExportPublic()));
        using var republished = await alice.SendAsync(server, HttpMethod.Put, "/contact-clipboard/v1/me/keyset", KeySetBody(aliceKeys.ExportPublic()));
        using var own = await alice.SendAsync(server, HttpMethod.Get, "/contact-clipboard/v1/me/keyset");
        var aliceId = ContactClipboardCanonical.ParticipantIdText(alice.Participant);
        using var fetched = await bob.SendAsync(server, HttpMethod.Get, $"/contact-clipboard/v1/contacts/{aliceId}/keyset");
        using var stranger = await carol.SendAsync(server, HttpMethod.Get, $"/contact-clipboard/v1/contacts/{aliceId}/keyset");
        using var unbound = await server.Client.GetAsync("/contact-clipboard/v1/me/keyset");

        Assert.Equal(HttpStatusCode.OK, published.StatusCode);
        Assert.Equal(HttpStatusCode.OK, republished.StatusCode);
        Assert.Equal(HttpStatusCode.OK, own.StatusCode);
        Assert.Equal(HttpStatusCode.OK, fetched.StatusCode);
        var keySetId = aliceKeys.KeySetId.ToString("D");
        Assert.Contains(keySetId, await own.Content.ReadAsStringAsync());
        Assert.Contains(keySetId, await fetched.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, stranger.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, unbound.StatusCode);
    }

    private static object KeySetBody(ContactClipboardPublicKeySet keys) => new
    {
        relayDomain = keys.RelayDomain,
        participantId = ContactClipboardCanonical.ParticipantIdText(keys.ParticipantId),
        keySetId = keys.KeySetId.ToString("D"),
        receivePublicKey = ContactClipboardCanonical.Base64Url(keys.ReceivePublicKey),
        signingPublicKey = ContactClipboardCanonical.Base64Url(keys.SigningPublicKey),
        selfSignature = ContactClipboardCanonical.Base64Url(keys.SelfSignature),
        expectedDirectoryRevision = 0,
        expectedGrantEpoch = 1,
        explicitOwnerIntent = true,
    };

    private static async Task MakeContactsAsync(RunningServer server, Account issuer, Account acceptor)
    {
        using var created = await issuer.SendAsync(server, HttpMethod.Post, "/invites/create",
            new { scope = "contact", createdByDeviceId = issuer.DeviceId });
        var joinUrl = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("joinUrl").GetString()!;
        using var consumed = await acceptor.SendAsync(server, HttpMethod.Post, "/invites/consume", new
        {
            inviteId = new Uri(joinUrl).AbsolutePath.Trim('/'),
            inviteSecret = Uri.UnescapeDataString(joinUrl.Split("#secret=")[1].Split('&')[0]),
            expectScope = "contact",
            joiningUserId = acceptor.UserId,
            joiningDeviceId = acceptor.DeviceId,
            joiningDeviceName = acceptor.DeviceId,
            joiningPlatform = "linux",
            joiningPublicKey = "pk",
        });
        Assert.Equal(HttpStatusCode.OK, consumed.StatusCode);
    }

    /// <summary>An account whose id is its participant id, with one device holding a P-256 E2E key.</summary>
    private sealed record Account(string UserId, string DeviceId, string AccessToken)
    {
        public Guid Participant => Guid.ParseExact(UserId, "N");

        public static async Task<Account> CreateAsync(RunningServer server, string deviceId)
        {
            var userId = Guid.NewGuid().ToString("N");
            using var deviceKey = DeviceKeyPair.Generate();
            using var user = await Operator(server, "/users/upsert", new { userId, email = deviceId + "@local.vellator", displayName = deviceId });
            Assert.True(user.IsSuccessStatusCode, await user.Content.ReadAsStringAsync());
            using var registered = await Operator(server, "/devices/register", new
            {
                deviceId, userId, deviceName = deviceId, platform = "linux", publicKey = "pk",
                e2eSupported = true, e2ePublicKey = deviceKey.ExportPublicKeyBase64(),
            });
            Assert.True(registered.IsSuccessStatusCode, await registered.Content.ReadAsStringAsync());
            var accessToken = (await registered.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString()!;
            return new Account(userId, deviceId, accessToken);
        }

        public Task<HttpResponseMessage> SendAsync(RunningServer server, HttpMethod method, string path, object? body = null)
        {
            var request = new HttpRequestMessage(method, path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            request.Headers.Add("X-Device-Id", DeviceId);
            if (body is not null) request.Content = JsonContent.Create(body);
            return server.Client.SendAsync(request);
        }

        private static Task<HttpResponseMessage> Operator(RunningServer server, string path, object body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
            request.Headers.Add("X-Api-Token", "dev-token");
            return server.Client.SendAsync(request);
        }
    }
}
