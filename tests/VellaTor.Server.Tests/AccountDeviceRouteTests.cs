using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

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
        await using var server = await RunningServer.StartAsync();
        var (userId, token) = await TestSessions.SignInAnonymouslyAsync(server, "me-device-1");
        var (_, otherToken) = await TestSessions.SignInAnonymouslyAsync(server, "me-device-2");

        using var rename = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Put, "/devices/me-device-1/name", token, new { name = "Laptop" }));
        using var foreign = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Put, "/devices/me-device-1/name", otherToken, new { name = "Mine" }));
        using var myName = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Put, "/me/name", token, new { name = "  " }));
        using var list = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/me/devices", token));
        using var anonymous = await server.Client.GetAsync("/me/devices");

        Assert.Equal(HttpStatusCode.OK, rename.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, foreign.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, myName.StatusCode);
        Assert.Equal(HttpStatusCode.OK, list.StatusCode);
        var body = await list.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(userId, body.GetProperty("userId").GetString());
        var device = Assert.Single(body.GetProperty("devices").EnumerateArray());
        Assert.Equal("Laptop", device.GetProperty("name").GetString());
        Assert.True(device.GetProperty("isCurrentDevice").GetBoolean());
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
    }

    [Fact]
    public async Task Key_custody_reads_answer_the_session_and_refuse_a_caller_without_one()
    {
        await using var server = await RunningServer.StartAsync();
        var (_, token) = await TestSessions.SignInAnonymouslyAsync(server, "keys-device-1");

        using var policy = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/me/clipboard-e2e-policy", token));
        using var grants = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/me/folder-key/pending-grants", token));
        using var anonymous = await server.Client.GetAsync("/me/account-key-grants/pending");

        Assert.True(policy.IsSuccessStatusCode, await policy.Content.ReadAsStringAsync());
        Assert.True(grants.IsSuccessStatusCode, await grants.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
    }
}
