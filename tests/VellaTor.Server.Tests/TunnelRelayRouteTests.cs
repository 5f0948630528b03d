/*
 * Runs the tunnel relay end to end over WebSockets against a running server. The target first
 * opens its control socket, and the initiator tries to open tunnels only after the server reports
 * the target online. It tries a refused port first and then port 22. Opening the port-22 tunnel
 * makes the server send the target a dial message carrying a tunnelId, and the target opens the
 * data socket for that id. One message each way then proves the relay. All socket steps share one
 * 30-second token, so a stalled step fails the test instead of hanging it.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace VellaTor.Server.Tests;

/// <summary>
/// The remote-access tunnel relay: a target device holds its control channel, a second device of
/// the same account opens a tunnel to it, the target dials back, and bytes pass both ways; only
/// the SSH port may be reached.
/// </summary>
public sealed class TunnelRelayRouteTests
{
    [Fact]
    public async Task An_opened_tunnel_relays_bytes_between_two_devices_of_one_account()
    {
        await using var server = await RunningServer.StartAsync();
        var targetToken = await TestSessions.RegisterDeviceAsync(server, "tunnel-user", "tunnel-target");
        var initiatorToken = await TestSessions.RegisterDeviceAsync(server, "tunnel-user", "tunnel-initiator");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        using var control = await ConnectAsync(server, "/v1/tunnel/control", targetToken, "tunnel-target", timeout.Token);
        // The server registers the control channel just after the socket is accepted: ask until it shows.
        var targetInfo = "";
        // The delay sits in the iterator, so it runs after each query. The loop stops once the
        // body shows isOnline true or after 50 tries, about five seconds.
        for (var attempt = 0; attempt < 50 && !targetInfo.Contains("\"isOnline\":true"); attempt++, await Task.Delay(100))
        {
            using var targetQuery = new HttpRequestMessage(HttpMethod.Get, "/v1/tunnel/target?target=tunnel-target");
            targetQuery.Headers.Add("Authorization", "Bearer " + initiatorToken);
            targetQuery.Headers.Add("X-Device-Id", "tunnel-initiator");
            using var answer = await server.Client.SendAsync(targetQuery);
            targetInfo = await answer.Content.ReadAsStringAsync();
        }
        // Port 23 is refused after the socket is accepted: the server closes it, so the receive
        // returns a Close frame with port_not_allowed as its description.
        using var refused = await ConnectAsync(server, "/v1/tunnel/open?target=tunnel-target&port=23", initiatorToken, "tunnel-initiator", timeout.Token);
        var refusal = await refused.ReceiveAsync(new byte[256], timeout.Token);
        using var initiator = await ConnectAsync(server, "/v1/tunnel/open?target=tunnel-target&port=22", initiatorToken, "tunnel-initiator", timeout.Token);
        // The dial message arrives on the target's control socket, and its tunnelId ties the data
        // socket opened next to this tunnel.
        using var dial = JsonDocument.Parse(await ReceiveTextAsync(control, timeout.Token));
        var tunnelId = dial.RootElement.GetProperty("tunnelId").GetString();
        using var data = await ConnectAsync(server, "/v1/tunnel/data/" + tunnelId, targetToken, "tunnel-target", timeout.Token);
        await initiator.SendAsync(Encoding.UTF8.GetBytes("SSH-2.0-client"), WebSocketMessageType.Binary, true, timeout.Token);
        var atTarget = await ReceiveTextAsync(data, timeout.Token);
        await data.SendAsync(Encoding.UTF8.GetBytes("SSH-2.0-server"), WebSocketMessageType.Binary, true, timeout.Token);
        var atInitiator = await ReceiveTextAsync(initiator, timeout.Token);

        Assert.Contains("\"isOnline\":true", targetInfo);
        Assert.Equal(WebSocketMessageType.Close, refusal.MessageType);
        Assert.Equal("port_not_allowed", refused.CloseStatusDescription);
        // The type is compared after lowercasing, so any casing of "dial" passes.
        Assert.Equal("dial", dial.RootElement.GetProperty("type").GetString()!.ToLowerInvariant());
        Assert.Equal("SSH-2.0-client", atTarget);
        Assert.Equal("SSH-2.0-server", atInitiator);
    }

    private static async Task<ClientWebSocket> ConnectAsync(RunningServer server, string path, string token, string deviceId, CancellationToken cancellationToken)
    {
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
        socket.Options.SetRequestHeader("X-Device-Id", deviceId);
        // Keeps the host and port of the HTTP client's base address and changes only the scheme to
        // ws; the path, with its query, is then resolved against it.
        var address = new UriBuilder(server.Client.BaseAddress!) { Scheme = "ws" }.Uri;
        await socket.ConnectAsync(new Uri(address, path), cancellationToken);
        return socket;
    }

    private static async Task<string> ReceiveTextAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[4096];
        var text = new StringBuilder();
        WebSocketReceiveResult result;
        // A message larger than the 4096-byte buffer arrives over several receives, so each piece
        // is appended until EndOfMessage is set.
        do
        {
            result = await socket.ReceiveAsync(buffer, cancellationToken);
            text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
        }
        while (!result.EndOfMessage);
        return text.ToString();
    }
}
