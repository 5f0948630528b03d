/*
 * Follows one add-folder command through its life on a live server, between two devices registered
 * to the same user. The requester queues it for the target, the target polls for it, the requester
 * reads its status, and then both devices try to ack it. The steps must run in this order. The
 * status reads "dispatched" only after the target's poll, and the final "failed" state with its
 * errorCode comes from the target's ack.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Server.Tests;

/// <summary>
/// Agent commands between two devices of one account: the requester queues an add-folder command
/// for the target, the target's poll hands it out once with its payload, the target's ack is what
/// the requester reads back; only the target may ack.
/// </summary>
public sealed class AgentCommandRouteTests
{
    [Fact]
    public async Task A_queued_command_reaches_the_target_and_its_ack_the_requester()
    {
        await using var server = await RunningServer.StartAsync();
        var requester = await TestSessions.RegisterDeviceAsync(server, "command-user", "command-requester");
        var target = await TestSessions.RegisterDeviceAsync(server, "command-user", "command-target");

        using var created = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/devices/command-target/commands", requester,
            new { type = "add-folder", payload = new { inviteId = "inv-1", virtualPath = "0/Shared" } }));
        var createdText = await created.Content.ReadAsStringAsync();
        Assert.True(created.IsSuccessStatusCode, createdText);
        // The id returned on creation is the handle for both the status route and the ack route.
        var commandId = JsonDocument.Parse(createdText).RootElement.GetProperty("commandId").GetString();
        using var poll = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/devices/command-target/commands/pending", target));
        // Assert.Single shows the poll hands out exactly this one command.
        var pending = Assert.Single((await poll.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("commands").EnumerateArray());
        using var dispatched = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, $"/commands/{commandId}", requester));
        // The requester tries to ack its own command and is expected to get 403, since only the
        // target may ack.
        using var foreignAck = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, $"/commands/{commandId}/ack", requester,
            new { status = "completed" }));
        // A failed outcome is still a successful request: the failure travels in status, errorCode
        // and error, and the requester reads it back.
        using var ack = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, $"/commands/{commandId}/ack", target,
            new { status = "failed", errorCode = "join_failed", error = "no invite" }));
        using var done = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, $"/commands/{commandId}", requester));
        var state = await done.Content.ReadFromJsonAsync<JsonElement>();

        // payloadJson arrives as a JSON string, so it is parsed a second time to reach the
        // inviteId sent at creation.
        Assert.Equal("inv-1", JsonDocument.Parse(pending.GetProperty("payloadJson").GetString()!).RootElement.GetProperty("inviteId").GetString());
        Assert.Equal("dispatched", (await dispatched.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, foreignAck.StatusCode);
        Assert.True(ack.IsSuccessStatusCode, await ack.Content.ReadAsStringAsync());
        Assert.Equal("failed", state.GetProperty("status").GetString());
        Assert.Equal("join_failed", state.GetProperty("errorCode").GetString());
    }
}
