/*
 * Checks who may read /files, using one client whose default headers change between calls. It
 * calls first with no headers, then with the operator token, then with a device's bearer session,
 * then with a bearer that names no session. Each response is kept and asserted at the end, and
 * each status reflects the headers set at the time of its call.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Server.Tests;

/// <summary>
/// GET /files, which the agent reads before it plans uploads: the operator token or a device's
/// bearer session may read it, nobody else.
/// </summary>
public sealed class FileListRouteTests
{
    [Fact]
    public async Task Files_answer_the_operator_token_and_a_device_session_and_refuse_anyone_else()
    {
        await using var server = await RunningServer.StartAsync();
        using var anonymous = await server.Client.GetAsync("/files");

        server.Client.DefaultRequestHeaders.Add("X-Api-Token", "dev-token");
        using var user = await server.Client.PostAsJsonAsync("/users/upsert",
            new { userId = "u1", email = "u1@local.vellator", displayName = "u1" });
        Assert.True(user.IsSuccessStatusCode, await user.Content.ReadAsStringAsync());
        // This list call is made while the operator token header is still set.
        using var operatorList = await server.Client.GetAsync("/files");
        using var registered = await server.Client.PostAsJsonAsync("/devices/register",
            new { deviceId = "device-files-1", userId = "u1", deviceName = "box", platform = "linux", publicKey = "pk" });
        var accessToken = (await registered.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString();
        // The operator token is removed before the bearer is set, so the next call is authorized
        // by the session alone.
        server.Client.DefaultRequestHeaders.Remove("X-Api-Token");

        server.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var sessionList = await server.Client.GetAsync("/files");
        // Replacing Authorization on the defaults swaps the session for a string the server never
        // issued.
        server.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "not-a-session");
        using var forged = await server.Client.GetAsync("/files");

        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.Equal(HttpStatusCode.OK, operatorList.StatusCode);
        Assert.Equal(HttpStatusCode.OK, sessionList.StatusCode);
        // The account has no files, so the session's list is an empty JSON array.
        Assert.Equal("[]", await sessionList.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, forged.StatusCode);
    }
}
