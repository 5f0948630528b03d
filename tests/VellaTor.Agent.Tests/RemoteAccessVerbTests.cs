/*
 * Tests the remote-listen and remote-connect agent verbs against a real server, with two devices
 * registered to one user. Each device is registered through the server's API. Its returned tokens
 * are written into a session file and environment variables that the agent process receives. The
 * first test puts a TCP echo listener behind remote-listen, starts remote-connect on a free local
 * port, and checks that bytes sent there come back through the relay with the echo prefix. The
 * second drives a browse and an add-folder command through the server's HTTP API, polling their
 * status until remote-listen has answered.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace VellaTor.Agent.Tests;

/// <summary>
/// remote-listen and remote-connect as the launcher's RemoteAccessService starts them, over the
/// running server's tunnel broker, for two devices of one account.
/// </summary>
public class RemoteAccessVerbTests
{
    /// <summary>
    /// Registers the device under user u1 and returns the response body unchecked; Env reads
    /// accessToken, refreshToken, their expiry times and deviceId from it.
    /// </summary>
    private static async Task<JsonElement> RegisterDeviceAsync(RunningServer server, string deviceId)
        => await (await server.Client.PostAsJsonAsync("/devices/register",
            new { deviceId, userId = "u1", deviceName = deviceId, platform = "linux", publicKey = "pk" })).Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>The launcher's environment for a remote-access agent: token, session file, device.</summary>
    private static Dictionary<string, string> Env(JsonElement device, string url)
    {
        // Every call gets a fresh profile directory, so the two agents of a test never share a
        // session file or app data.
        var profile = AgentProcess.TempDir();
        var sessionFile = Path.Combine(profile, "account-session.json");
        // The expiry strings are copied exactly as the registration response returned them,
        // without being parsed.
        File.WriteAllText(sessionFile, JsonSerializer.Serialize(new
        {
            accessToken = device.GetProperty("accessToken").GetString(),
            accessTokenExpiresAtUtc = device.GetProperty("accessTokenExpiresAtUtc").GetString(),
            refreshToken = device.GetProperty("refreshToken").GetString(),
            refreshTokenExpiresAtUtc = device.GetProperty("refreshTokenExpiresAtUtc").GetString(),
            deviceId = device.GetProperty("deviceId").GetString(),
            ownerUserId = "u1",
            serverUrl = url,
        }));
        // The access token and device id reach the agent both through the session file and as
        // variables of their own.
        return new Dictionary<string, string>
        {
            ["VELLATOR_APPDATA_DIR"] = profile,
            ["VELLATOR_ACCESS_TOKEN"] = device.GetProperty("accessToken").GetString()!,
            ["VELLATOR_SESSION_FILE"] = sessionFile,
            ["VELLATOR_DEVICE_ID"] = device.GetProperty("deviceId").GetString()!,
        };
    }

    /// <summary>
    /// Port 0 makes the OS pick an unused loopback port. The probe is stopped at once so that
    /// remote-connect can bind that port itself.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task Remote_connect_carries_a_local_connection_to_the_listening_device_through_the_relay()
    {
        await using var server = await RunningServer.StartAsync();
        (await server.Client.PostAsJsonAsync("/users/upsert", new { userId = "u1", email = "u1@local.vellator", displayName = "u1" })).EnsureSuccessStatusCode();
        var target = await RegisterDeviceAsync(server, "device-target");
        var initiator = await RegisterDeviceAsync(server, "device-initiator");
        // The target's SSH service: an echo listener on a port of its own, named by the setting.
        var service = new TcpListener(IPAddress.Loopback, 0);
        service.Start();
        // Accepts one connection, reads once into 256 bytes and writes back "echo:" followed by
        // what it read, so sending "hello" returns "echo:hello". A single read is enough for a
        // five-byte message.
        var echo = Task.Run(async () =>
        {
            using var accepted = await service.AcceptTcpClientAsync();
            var stream = accepted.GetStream();
            var buffer = new byte[256];
            var read = await stream.ReadAsync(buffer);
            await stream.WriteAsync(Encoding.UTF8.GetBytes("echo:" + Encoding.UTF8.GetString(buffer, 0, read)));
        });
        var listenEnv = Env(target, server.Url);
        // The listening agent is pointed at the echo listener's actual port through this setting.
        listenEnv["VELLATOR_TUNNEL_SSH_PORT"] = ((IPEndPoint)service.LocalEndpoint).Port.ToString();

        using var listen = new RunningAgent(["remote-listen", server.Url, "device-target"], listenEnv);
        // The relay routes to the target once it holds the control channel, which it logs after the socket opened.
        await listen.WaitUntilAsync(() => Task.FromResult(server.Log.Contains("CONTROL up: device device-target")), "the control channel");
        var localPort = FreePort();
        // The arguments are the target device, the remote port 22 and the local port. The test
        // connects only after the listener_ready line appears, because an earlier connect could
        // find nothing listening on localPort.
        using var connect = new RunningAgent(["remote-connect", server.Url, "device-target", "22", localPort.ToString()], Env(initiator, server.Url));
        await connect.WaitUntilAsync(() => Task.FromResult(connect.Output.Contains("REMOTE_STATE event=listener_ready active=0")), "the local listener");

        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, localPort);
        await client.GetStream().WriteAsync(Encoding.UTF8.GetBytes("hello"));
        var reply = new byte[256];
        // WaitAsync bounds the read to 30 s, so a relay that never answers fails the test instead
        // of hanging it.
        var got = await client.GetStream().ReadAsync(reply).AsTask().WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal("echo:hello", Encoding.UTF8.GetString(reply, 0, got));
        // Awaiting the echo task rethrows any exception it hit, even though the reply already
        // matched.
        await echo;
        // The data_started line is checked only after the reply has arrived, so by then the
        // connection has been carried.
        Assert.Contains("REMOTE_STATE event=data_started active=1 unexpected=false", connect.Output);
        service.Stop();
    }

    [Fact]
    public async Task Remote_listen_answers_a_browse_of_its_approved_root_and_runs_an_add_folder_command()
    {
        await using var server = await RunningServer.StartAsync();
        (await server.Client.PostAsJsonAsync("/users/upsert", new { userId = "u1", email = "u1@local.vellator", displayName = "u1" })).EnsureSuccessStatusCode();
        (await server.Client.PostAsJsonAsync("/folders/create", new { folderId = "f1", userId = "u1", displayName = "F1" })).EnsureSuccessStatusCode();
        var target = await RegisterDeviceAsync(server, "device-target");
        // Only the requester's access token is kept; every call made through SendAsync below
        // authenticates with it.
        var requester = (await RegisterDeviceAsync(server, "device-requester")).GetProperty("accessToken").GetString()!;
        var root = AgentProcess.TempDir();
        Directory.CreateDirectory(Path.Combine(root, "Docs"));
        File.WriteAllText(Path.Combine(root, "notes.txt"), "notes");
        // Adds the requester's bearer token alongside the client's default token header. It
        // returns the body as JSON whatever the status code, so a refusal shows up as a missing
        // property rather than an HTTP exception.
        async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body = null)
        {
            using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", requester);
            using var response = await server.Client.SendAsync(request);
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }
        // The invite's id, and the secret after "#secret=" in its join URL, are passed in the
        // add-folder payload below.
        var invite = await SendAsync(HttpMethod.Post, "/invites/create",
            new { folderId = "f1", createdByDeviceId = "device-requester", createdByDeviceName = "box", expiresInMinutes = 60 });
        var env = Env(target, server.Url);
        // Only this directory is offered for browsing. The browse path "0" lists its contents, and
        // the virtual path "0/Docs/Joined" points inside it.
        env["VELLATOR_BROWSE_ROOTS"] = root;
        using var listen = new RunningAgent(["remote-listen", server.Url, "device-target"], env);
        await listen.WaitUntilAsync(() => Task.FromResult(listen.Output.Contains("remote-listen: control channel up")), "the control channel");

        var browseId = (await SendAsync(HttpMethod.Post, "/devices/device-target/browse", new { folderId = "", path = "0", kind = "list" }))
            .GetProperty("requestId").GetString();
        // Both are assigned inside the polling lambdas, so the last polled response is what the
        // asserts read.
        JsonElement browse = default, command = default;
        await listen.WaitUntilAsync(async () => (browse = await SendAsync(HttpMethod.Get, $"/browse/{browseId}")).GetProperty("status").GetString() == "done",
            "the browse answer");
        var commandId = (await SendAsync(HttpMethod.Post, "/devices/device-target/commands", new
        {
            type = "add-folder",
            payload = new
            {
                inviteId = invite.GetProperty("inviteId").GetString(), inviteSecret = invite.GetProperty("joinUrl").GetString()!.Split("#secret=")[1],
                virtualPath = "0/Docs/Joined", folderId = "f1", createIfMissing = true,
            },
        })).GetProperty("commandId").GetString();
        // The wait stops on either "completed" or "failed", so a failing command ends the wait
        // early. The assert below then prints the agent's output.
        await listen.WaitUntilAsync(async () => (command = await SendAsync(HttpMethod.Get, $"/commands/{commandId}"))
            .GetProperty("status").GetString() is "completed" or "failed", "the command's ack");

        // Expects exactly these two names in this order, with the directory Docs listed before
        // notes.txt.
        Assert.Equal(["Docs", "notes.txt"], browse.GetProperty("entries").EnumerateArray().Select(entry => entry.GetProperty("name").GetString()));
        Assert.True(command.GetProperty("status").GetString() == "completed", listen.Output);
        // A completed add-folder has created Docs/Joined under the approved root, with an
        // auth-session file in its .vellator/state folder.
        Assert.True(File.Exists(Path.Combine(root, "Docs", "Joined", ".vellator", "state", "auth-session.json")));
    }
}
