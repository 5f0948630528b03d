/*
 * A single test registers two devices under one user. TestSessions.Authorized signs each request
 * with the token of the device it acts as. The order of calls carries the checks: the request is
 * created first, the target's first poll must return it, and the second poll must be empty, which
 * shows a queued request is handed out once. The target then posts the answer, and the requester
 * reads it by requestId.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Server.Tests;

/// <summary>
/// Remote browse between two devices of one account: the requester queues a listing for the
/// target, the target's poll hands it out once, its answer reaches the requester; a device cannot
/// browse itself or drain another device's queue.
/// </summary>
public sealed class RemoteBrowseRouteTests
{
    [Fact]
    public async Task A_listing_request_reaches_the_target_and_its_answer_the_requester()
    {
        await using var server = await RunningServer.StartAsync();
        var requester = await TestSessions.RegisterDeviceAsync(server, "browse-user", "browse-requester");
        var target = await TestSessions.RegisterDeviceAsync(server, "browse-user", "browse-target");

        // The requestId in this response ties the later poll, result post and read together.
        using var created = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/devices/browse-target/browse", requester,
            new { folderId = "", path = "/", kind = "list" }));
        var createdText = await created.Content.ReadAsStringAsync();
        Assert.True(created.IsSuccessStatusCode, createdText);
        var requestId = JsonDocument.Parse(createdText).RootElement.GetProperty("requestId").GetString();
        // Asking a device to browse itself is expected to be a 400.
        using var self = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/devices/browse-requester/browse", requester,
            new { folderId = "", path = "/", kind = "list" }));
        // The requester polling the target's queue gets 403 and does not drain it: the target's
        // own poll right after still finds the request.
        using var foreignPoll = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/devices/browse-target/browse/pending", requester));
        using var poll = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/devices/browse-target/browse/pending", target));
        var pending = (await poll.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("requests");
        // The same target polling again must get an empty requests array, since the first poll
        // already took the request.
        using var secondPoll = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/devices/browse-target/browse/pending", target));
        using var answer = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, $"/browse/{requestId}/result", target, new
        {
            ok = true,
            entries = new[] { new { name = "notes.txt", path = "/notes.txt", isDirectory = false, sizeBytes = 12, modifiedAtUtc = "2026-01-01T00:00:00Z" } }
        }));
        // Only the requester reads the result; the body is the entries the target posted.
        using var result = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, $"/browse/{requestId}", requester));
        var body = await result.Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(HttpStatusCode.BadRequest, self.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, foreignPoll.StatusCode);
        Assert.Equal(requestId, Assert.Single(pending.EnumerateArray()).GetProperty("requestId").GetString());
        Assert.Empty((await secondPoll.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("requests").EnumerateArray());
        Assert.True(answer.IsSuccessStatusCode, await answer.Content.ReadAsStringAsync());
        Assert.True(body.GetProperty("ok").GetBoolean());
        Assert.Equal("notes.txt", Assert.Single(body.GetProperty("entries").EnumerateArray()).GetProperty("name").GetString());
    }
}
