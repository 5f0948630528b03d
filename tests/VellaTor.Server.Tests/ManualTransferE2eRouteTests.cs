using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;

namespace VellaTor.Server.Tests;

/// <summary>
/// Manual-transfer end-to-end registration: the device that published its account's key set
/// registers its E2E certificate through the 003 client (PUT /manual-transfers/e2e/capability,
/// whose confirmation the client checks), then announces batch support; a transfer it was never
/// sent cannot be downloaded or acknowledged.
/// </summary>
public sealed class ManualTransferE2eRouteTests
{
    [Fact]
    public async Task The_key_holding_device_registers_its_certificate_and_announces_batches()
    {
        await using var server = await RunningServer.StartAsync("--contact-clipboard", "1", "--public-url", "http://127.0.0.1:{port}");
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(server.Client.BaseAddress!.ToString());
        var userId = Guid.NewGuid().ToString("N");
        using var deviceKey = DeviceKeyPair.Generate();
        var token = await RegisterAsync(server, userId, "desk-1", deviceKey);
        using var keys = ContactClipboardKeySet.Generate(relay, Guid.ParseExact(userId, "N"));
        using var published = await SendAsync(server, token, "desk-1", HttpMethod.Put, "/contact-clipboard/v1/me/keyset", new
        {
            relayDomain = relay,
            participantId = ContactClipboardCanonical.ParticipantIdText(keys.ParticipantId),
            keySetId = keys.KeySetId.ToString("D"),
            receivePublicKey = ContactClipboardCanonical.Base64Url(keys.ExportPublic().ReceivePublicKey),
            signingPublicKey = ContactClipboardCanonical.Base64Url(keys.ExportPublic().SigningPublicKey),
            selfSignature = ContactClipboardCanonical.Base64Url(keys.ExportPublic().SelfSignature),
            expectedDirectoryRevision = 0,
            expectedGrantEpoch = 1,
            explicitOwnerIntent = true,
        });
        Assert.Equal(HttpStatusCode.OK, published.StatusCode);
        var storage = Path.Combine(server.StorageRoot, "client-e2e");
        var client = new ManualTransferE2eClient(server.Client.BaseAddress!.ToString(), userId, "desk-1", storage,
            _ => Task.FromResult(ContactClipboardKeySet.Import(relay, keys.ParticipantId, keys.KeySetId,
                keys.ExportReceivePrivatePkcs8(), keys.ExportSigningPrivatePkcs8())),
            (_, _) => Task.FromResult<ContactClipboardPublicKeySet?>(null),
            () => DeviceKeyPair.FromPrivateKeyBase64(deviceKey.ExportPrivateKeyBase64()),
            () => true);

        await client.EnsureRegisteredAsync((factory, ct) => SendAsync(server, token, "desk-1", factory(), ct), CancellationToken.None);
        using var capability = await SendAsync(server, token, "desk-1", HttpMethod.Put, "/manual-transfer-batches/capability");
        using var download = await SendAsync(server, token, "desk-1", HttpMethod.Get, "/manual-transfers/unknown-transfer/download");
        using var ack = await SendAsync(server, token, "desk-1", HttpMethod.Post, "/manual-transfers/unknown-transfer/ack");

        Assert.Equal(HttpStatusCode.OK, capability.StatusCode);
        Assert.Equal("manual-transfer-batch-v1", (await capability.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("protocol").GetString());
        Assert.Equal(HttpStatusCode.Conflict, download.StatusCode);
        Assert.Contains("manual_e2e_legacy_or_unavailable", await download.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Conflict, ack.StatusCode);
        Assert.Contains("manual_e2e_receipt_required", await ack.Content.ReadAsStringAsync());
    }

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

    private static Task<HttpResponseMessage> OperatorAsync(RunningServer server, string path, object body)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        request.Headers.Add("X-Api-Token", "dev-token");
        return server.Client.SendAsync(request);
    }

    private static Task<HttpResponseMessage> SendAsync(RunningServer server, string token, string deviceId, HttpMethod method, string path, object? body = null)
    {
        var request = new HttpRequestMessage(method, path);
        if (body is not null) request.Content = JsonContent.Create(body);
        return SendAsync(server, token, deviceId, request, CancellationToken.None);
    }

    private static Task<HttpResponseMessage> SendAsync(RunningServer server, string token, string deviceId, HttpRequestMessage request, CancellationToken ct)
    {
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Remove("X-Device-Id");
        request.Headers.Add("X-Device-Id", deviceId);
        return server.Client.SendAsync(request, ct);
    }
}
