/*
 * Runs a live server per test to check the account, device and key-custody routes as a signed-in
 * session uses them. The first test renames a device and the account and then lists the devices.
 * The second reads the custody routes. The third carries an account key between two devices of one
 * account through the pending-grant list and the envelope routes. The first two sign in
 * anonymously through TestSessions. The third registers both devices through the operator routes
 * with generated E2E key pairs, so the server has public keys to list as pending grants. Each test
 * disposes its own server, so no state crosses tests.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core.Crypto;

namespace VellaTor.Server.Tests;

/// <summary>
/// The account's device list, names and key custody reads as the launcher calls them: GET /me/devices,
/// PUT /me/name and PUT /devices/{id}/name, only for the caller's own account.
/// </summary>
public sealed class AccountDeviceRouteTests
{
    [Fact]
    public async Task A_session_lists_and_renames_only_its_own_devices()
    {
        // await using disposes the server when the test ends, so each test starts from its own
        // instance.
        await using var server = await RunningServer.StartAsync();
        // Two sign-ins under different device ids act as two separate accounts: the second token
        // is refused on the first device, and the first account's list holds a single device.
        var (userId, token) = await TestSessions.SignInAnonymouslyAsync(server, "me-device-1");
        var (_, otherToken) = await TestSessions.SignInAnonymouslyAsync(server, "me-device-2");

        // All requests go out before any assertion, but in this order on purpose: the rename must
        // land before the list reads the device name back.
        using var rename = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Put, "/devices/me-device-1/name", token, new { name = "Laptop" }));
        // The other account's session targets the same device id and is expected to get 403, not
        // success, so one account cannot rename another's device.
        using var foreign = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Put, "/devices/me-device-1/name", otherToken, new { name = "Mine" }));
        // A name made only of spaces is expected to be refused with 400.
        using var myName = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Put, "/me/name", token, new { name = "  " }));
        using var list = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/me/devices", token));
        // No bearer header at all is expected to give 401, which is kept apart from the 403 for a
        // caller who does not own the device.
        using var anonymous = await server.Client.GetAsync("/me/devices");

        Assert.Equal(HttpStatusCode.OK, rename.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, foreign.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, myName.StatusCode);
        Assert.Equal(HttpStatusCode.OK, list.StatusCode);
        var body = await list.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(userId, body.GetProperty("userId").GetString());
        // Assert.Single shows that the second account's device does not appear in this account's
        // list.
        var device = Assert.Single(body.GetProperty("devices").EnumerateArray());
        Assert.Equal("Laptop", device.GetProperty("name").GetString());
        // The flag is true because the listing session is the one signed in from me-device-1.
        Assert.True(device.GetProperty("isCurrentDevice").GetBoolean());
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
    }

    [Fact]
    public async Task Key_custody_reads_answer_the_session_and_refuse_a_caller_without_one()
    {
        await using var server = await RunningServer.StartAsync();
        var (_, token) = await TestSessions.SignInAnonymouslyAsync(server, "keys-device-1");

        // Both custody reads only need a success status; their bodies go into the failure message
        // to make a failing run readable.
        using var policy = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/me/clipboard-e2e-policy", token));
        using var grants = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/me/folder-key/pending-grants", token));
        // The refusal is probed on a third custody route, so that route's auth check is covered
        // too, not just the two read above.
        using var anonymous = await server.Client.GetAsync("/me/account-key-grants/pending");

        Assert.True(policy.IsSuccessStatusCode, await policy.Content.ReadAsStringAsync());
        Assert.True(grants.IsSuccessStatusCode, await grants.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
    }
    [Fact]
    public async Task An_account_key_wrapped_as_the_launcher_wraps_it_reaches_the_accounts_other_device()
    {
        await using var server = await RunningServer.StartAsync();
        // Guid "N" format has no dashes, so [..8] takes eight hex digits and gives an id such as
        // "acct-1a2b3c4d" that differs per run.
        var userId = "acct-" + Guid.NewGuid().ToString("N")[..8];
        using var deskKey = DeviceKeyPair.Generate();
        using var laptopKey = DeviceKeyPair.Generate();
        // Both devices join the same userId, each with its own E2E public key and its own access
        // token.
        var desk = await RegisterE2eDeviceAsync(server, userId, "desk-1", deskKey);
        var laptop = await RegisterE2eDeviceAsync(server, userId, "laptop-1", laptopKey);
        // The pending list is read only after this switch, and envelopes.Count is later asserted
        // to be 2, so the list holds the desk itself as well as the laptop.
        using var enabled = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/me/clipboard-e2e", desk, new { enabled = true }));
        Assert.True(enabled.IsSuccessStatusCode, await enabled.Content.ReadAsStringAsync());

        // The pending list and the envelopes as ClipboardSyncService.FulfillPendingGrantsAsync
        // reads and writes them: each device's key is re-fingerprinted and must match the listed
        // fingerprint and revision before the key is wrapped to it.
        using var pending = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/me/account-key-grants/pending", desk));
        var grants = await pending.Content.ReadFromJsonAsync<JsonElement>();
        // The key version comes from the server and is bound into every envelope, the PUT body and
        // the laptop's fetch, so all three must agree.
        var keyVersion = grants.GetProperty("keyVersion").GetInt32();
        // The account key is generated here on the client, and the test sends it to the server
        // only inside the envelopes.
        var accountKey = AccountKey.Generate();
        var envelopes = new List<object>();
        foreach (var device in grants.GetProperty("devices").EnumerateArray())
        {
            var deviceId = device.GetProperty("deviceId").GetString()!;
            var publicKey = device.GetProperty("e2ePublicKey").GetString()!;
            // The fingerprint is recomputed from the listed public key and compared to the one the
            // server listed; a mismatch fails the test before anything is wrapped to that key.
            var fingerprint = FolderKeyGrantIdentity.FingerprintPublicKey(publicKey);
            Assert.True(FolderKeyGrantIdentity.FingerprintsMatch(fingerprint, device.GetProperty("recipientPublicKeyFingerprint").GetString()));
            // The key is wrapped under userId, keyVersion and the target device id; Unwrap below
            // is given the same three values for the laptop. The name carries an underscore
            // because sealed is a C# keyword.
            var sealed_ = AccountKeyEnvelope.Wrap(accountKey, publicKey, userId, keyVersion, deviceId);
            // The locally computed fingerprint and the listed revision go back with each envelope,
            // tying it to the exact key revision the server listed.
            envelopes.Add(new { targetDeviceId = deviceId, ephemeralPublicKey = sealed_.EphemeralPublicKeyBase64, ciphertext = sealed_.CiphertextBase64, nonce = sealed_.NonceBase64,
                recipientPublicKeyFingerprint = fingerprint, recipientPublicKeyRevision = device.GetProperty("recipientPublicKeyRevision").GetInt64() });
        }
        using var put = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Put, "/me/account-key-envelopes", desk, new { keyVersion, envelopes }));
        // The query names no device, so the server has to pick the laptop's envelope from the
        // laptop's session.
        using var fetched = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, $"/me/account-key-envelope?keyVersion={keyVersion}", laptop));
        // Read again after the PUT: with an envelope stored for every listed device, the pending
        // list is expected to be empty.
        using var after = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/me/account-key-grants/pending", desk));

        Assert.Equal(2, envelopes.Count);
        Assert.True(put.IsSuccessStatusCode, await put.Content.ReadAsStringAsync());
        var envelope = await fetched.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(keyVersion, envelope.GetProperty("keyVersion").GetInt32());
        var opened = AccountKeyEnvelope.Unwrap(new AccountKeyEnvelope.Sealed(envelope.GetProperty("ephemeralPublicKey").GetString()!,
            envelope.GetProperty("ciphertext").GetString()!, envelope.GetProperty("nonce").GetString()!), laptopKey, userId, keyVersion, "laptop-1");
        // Comparing the Base64 forms shows the key survived the round trip byte for byte.
        Assert.Equal(accountKey.ToBase64(), opened.ToBase64());
        Assert.Empty((await after.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("devices").EnumerateArray());
    }

    /// <summary>
    /// Registers one device under userId with an E2E key and clipboard turned on, and returns that
    /// device's access token.
    /// </summary>
    private static async Task<string> RegisterE2eDeviceAsync(RunningServer server, string userId, string deviceId, DeviceKeyPair key)
    {
        // Called once per device with the same userId, so the upsert runs twice for one account;
        // its response is not checked.
        await TestSessions.OperatorPostAsync(server, "/users/upsert", new { userId, email = userId + "@local.vellator", displayName = userId });
        // publicKey is a per-device text, while the real key material travels in e2ePublicKey.
        var registered = await TestSessions.OperatorPostAsync(server, "/devices/register", new
        {
            deviceId, userId, deviceName = deviceId, platform = "linux", publicKey = "pk-" + deviceId,
            e2eSupported = true, e2ePublicKey = key.ExportPublicKeyBase64(), clipboardE2eSupported = true,
        });
        var token = JsonDocument.Parse(registered).RootElement.GetProperty("accessToken").GetString()!;
        // The device's own clipboard switch is turned on with its own token, and a failure stops
        // the test with the response body.
        using var clipboard = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Put, $"/devices/{deviceId}/clipboard", token, new { enabled = true }));
        Assert.True(clipboard.IsSuccessStatusCode, await clipboard.Content.ReadAsStringAsync());
        return token;
    }
}
