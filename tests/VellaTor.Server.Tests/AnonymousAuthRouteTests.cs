using System.Net;
using System.Net.Http.Json;

namespace VellaTor.Server.Tests;

/// <summary>
/// POST /auth/anonymous creates an account and a device and answers a session; a device id that
/// already stands is refused (it needs the authenticated recovery).
/// </summary>
public sealed class AnonymousAuthRouteTests
{
    [Fact]
    public async Task A_new_device_gets_an_account_and_a_session_once()
    {
        await using var server = await RunningServer.StartAsync();

        var (userId, accessToken) = await TestSessions.SignInAnonymouslyAsync(server, "anon-device-1");
        using var again = await server.Client.PostAsJsonAsync("/auth/anonymous",
            new { device = new { deviceId = "anon-device-1", deviceName = "x", platform = "linux", publicKey = "pk" } });
        using var missingDevice = await server.Client.PostAsJsonAsync("/auth/anonymous", new { });
        using var folders = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/folders", accessToken));

        Assert.Matches("^[0-9a-f]{32}$", userId);
        Assert.Equal(HttpStatusCode.Unauthorized, again.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, missingDevice.StatusCode);
        Assert.Equal(HttpStatusCode.OK, folders.StatusCode);
    }
}
