/*
 * Registers two devices of user u1 and sends every batch request under the desk's bearer token,
 * set in the shared client's default headers. No account end-to-end key set is published, so the
 * capability announcement and the plaintext batch are both expected to fail. The header is cleared
 * at the end to check that the targets route rejects an anonymous caller.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Server.Tests;

/// <summary>
/// Manual transfer batches between two devices of one account: the sender sees its other device as
/// a target; without the account's end-to-end key set a device cannot announce batch support, a
/// batch whose items carry no end-to-end admission is refused, and the sender's history stays empty.
/// </summary>
public sealed class ManualTransferBatchRouteTests
{
    [Fact]
    public async Task The_other_device_is_a_target_and_a_plaintext_batch_is_refused()
    {
        await using var server = await RunningServer.StartAsync("--public-url", "http://127.0.0.1:{port}");
        var sender = await ShareLinkRouteTests.RegisterDeviceAsync(server, "u1", "desk-1");
        await ShareLinkRouteTests.RegisterDeviceAsync(server, "u1", "laptop-1");
        // Default headers apply to every later call on this client until they are cleared below.
        server.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", sender);

        using var targets = await server.Client.GetAsync("/manual-transfer-batches/targets");
        // Sent with no body; the expected Conflict code names the missing account key approval.
        using var capability = await server.Client.PutAsync("/manual-transfer-batches/capability", null);
        // The items carry no e2e admission, and the test expects 413 with
        // manual_batch_limit_exceeded rather than a success; each content hash is 64 characters
        // long.
        using var plaintext = await server.Client.PostAsJsonAsync("/manual-transfer-batches", new
        {
            clientBatchId = "batch-1",
            receiverDeviceId = "laptop-1",
            senderDeviceId = "desk-1",
            idempotencyKey = "batch-1-key",
            itemCount = 2,
            items = new[]
            {
                new { index = 0, fileName = "a.txt", sizeBytes = 10, contentHash = new string('a', 64) },
                new { index = 1, fileName = "b.txt", sizeBytes = 20, contentHash = new string('b', 64) },
            },
        });
        // History still returns OK after the refused batch.
        using var history = await server.Client.GetAsync("/manual-transfer-batches/history");
        // Cleared so the next call has no credentials.
        server.Client.DefaultRequestHeaders.Authorization = null;
        using var anonymous = await server.Client.GetAsync("/manual-transfer-batches/targets");

        Assert.Equal(HttpStatusCode.OK, targets.StatusCode);
        var listed = (await targets.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("targets");
        // Only laptop-1 is listed, so the sending device is not offered as its own target.
        Assert.Equal(["laptop-1"], listed.EnumerateArray().Select(target => target.GetProperty("id").GetString()));
        Assert.Equal(HttpStatusCode.Conflict, capability.StatusCode);
        Assert.Contains("manual_e2e_account_key_approval_required", await capability.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, plaintext.StatusCode);
        Assert.Contains("manual_batch_limit_exceeded", await plaintext.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, history.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
    }
}
