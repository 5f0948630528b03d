/*
 * The test compares the target route's answer before and after the target opens its WebSocket
 * control channel. GetInfoAsync sends each query with a Bearer token and X-Device-Id for the
 * asking device, and the control socket is opened with the same pair for the target. A device of
 * another user gets 404 instead of the capability. One 30-second token cancels any socket step
 * that hangs.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace VellaTor.Server.Tests;

/// <summary>
/// The managed Remote Desktop relay: a viewer reads the target's advertised capability and keys
/// before it mints an offer; the capability comes from the target's live control channel.
/// </summary>
public sealed class RemoteDesktopRelayRouteTests
{
    [Fact]
    public async Task The_target_route_answers_with_the_capability_a_registered_device_advertises()
    {
        await using var server = await RunningServer.StartAsync();
        var targetToken = await TestSessions.RegisterDeviceAsync(server, "rd-user", "rd-target");
        var viewerToken = await TestSessions.RegisterDeviceAsync(server, "rd-user", "rd-viewer");
        // The stranger belongs to a different user, rd-other, which the route is expected to
        // answer with 404.
        var strangerToken = await TestSessions.RegisterDeviceAsync(server, "rd-other", "rd-stranger");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        // Asked before any control channel exists. The body is expected to say disabled with
        // reasonCode target_offline; its status code is not checked.
        using var offline = await GetInfoAsync(server, "rd-target", viewerToken, "rd-viewer");
        using var control = new ClientWebSocket();
        control.Options.SetRequestHeader("Authorization", "Bearer " + targetToken);
        control.Options.SetRequestHeader("X-Device-Id", "rd-target");
        // The ws URI reuses the client's base host and port with only the scheme swapped to ws.
        await control.ConnectAsync(new Uri(new UriBuilder(server.Client.BaseAddress!) { Scheme = "ws" }.Uri, "/remote-desktop/control"), timeout.Token);
        await SendTextAsync(control, """{"type":"Capability","capability":{"protocolVersion":2,"state":"ready","backendKind":"standard_vnc","backendProfileId":"standard_vnc.loopback"}}""", timeout.Token);
        // The channel answers in order, so after the pong the capability is recorded.
        await SendTextAsync(control, """{"type":"Ping"}""", timeout.Token);
        // One ReceiveAsync reads the pong into 256 bytes, and only the received Count bytes are
        // decoded.
        var pong = new byte[256];
        var pongLength = (await control.ReceiveAsync(pong, timeout.Token)).Count;
        using var online = await GetInfoAsync(server, "rd-target", viewerToken, "rd-viewer");
        using var foreign = await GetInfoAsync(server, "rd-target", strangerToken, "rd-stranger");

        Assert.Contains("pong", Encoding.UTF8.GetString(pong, 0, pongLength), StringComparison.OrdinalIgnoreCase);
        using var offlineBody = JsonDocument.Parse(await offline.Content.ReadAsStringAsync());
        Assert.Equal("disabled", offlineBody.RootElement.GetProperty("capability").GetProperty("state").GetString());
        Assert.Equal("target_offline", offlineBody.RootElement.GetProperty("capability").GetProperty("reasonCode").GetString());
        Assert.Equal(HttpStatusCode.OK, online.StatusCode);
        using var onlineBody = JsonDocument.Parse(await online.Content.ReadAsStringAsync());
        Assert.Equal("ready", onlineBody.RootElement.GetProperty("capability").GetProperty("state").GetString());
        Assert.Equal(HttpStatusCode.NotFound, foreign.StatusCode);
    }

    /// <summary>
    /// Headers go on each request rather than on the shared client's defaults, so other calls keep
    /// their own identity.
    /// </summary>
    private static async Task<HttpResponseMessage> GetInfoAsync(RunningServer server, string target, string token, string deviceId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/remote-desktop/target?target=" + target);
        request.Headers.Add("Authorization", "Bearer " + token);
        request.Headers.Add("X-Device-Id", deviceId);
        return await server.Client.SendAsync(request);
    }

    /// <summary>
    /// Sends the whole string as one final text frame.
    /// </summary>
    private static Task SendTextAsync(WebSocket socket, string text, CancellationToken cancellationToken)
        => socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, cancellationToken);
}
