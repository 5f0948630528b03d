/*
 * Publishes two clipboard events from one device and acknowledges them from a second device of the
 * same user: the first as applied, the second as skipped. Both devices switch clipboard on first,
 * and the ids returned by the publish calls tie each ack to its event.
 */
using System.Net;
using System.Text.Json;

namespace VellaTor.Server.Tests;

/// <summary>
/// A receiving device acknowledges another device's clipboard event with the bodies the launcher's
/// ClipboardSyncService sends: POST /clipboard/applied and POST /clipboard/skipped.
/// </summary>
public sealed class ClipboardAckRouteTests
{
    [Fact]
    public async Task The_launcher_s_applied_and_skipped_bodies_are_recorded()
    {
        await using var server = await RunningServer.StartAsync();
        var sender = await TestSessions.RegisterDeviceAsync(server, "u1", "clip-sender");
        var receiver = await TestSessions.RegisterDeviceAsync(server, "u1", "clip-receiver");
        // EnsureSuccessStatusCode throws if either switch is refused, so the test never reaches
        // the publishes without clipboard on.
        foreach (var (device, token) in new[] { ("clip-sender", sender), ("clip-receiver", receiver) })
            (await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Put, $"/devices/{device}/clipboard", token, new { enabled = true }))).EnsureSuccessStatusCode();
        var published = new List<long>();
        for (var i = 0; i < 2; i++)
        {
            using var publish = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/clipboard", sender,
                new { text = "note " + i, originPlatform = "linux", originDeviceId = "clip-sender", contentType = "text/plain" }));
            // The event id is read as a 64-bit number from the publish response; index 0 is the
            // applied event and index 1 the skipped one.
            published.Add(JsonDocument.Parse(await publish.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetInt64());
        }

        // The cast gives appliedFormat a nullable string type, so the body sends an explicit JSON
        // null rather than leaving the field out.
        using var applied = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/clipboard/applied", receiver,
            new { eventId = published[0], receiverPlatform = "linux", receiverDeviceId = "clip-receiver", contentType = "text/plain", appliedFormat = (string?)null }));
        using var skipped = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/clipboard/skipped", receiver,
            new { eventId = published[1], receiverPlatform = "linux", receiverDeviceId = "clip-receiver", reason = "too_large" }));

        Assert.True(applied.StatusCode == HttpStatusCode.OK, await applied.Content.ReadAsStringAsync());
        Assert.True(skipped.StatusCode == HttpStatusCode.OK, await skipped.Content.ReadAsStringAsync());
    }
}
