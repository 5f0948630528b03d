/*
 * Two end-to-end tests of an agent's LAN layer, each run against a real server and one or two
 * agent processes. Both tests wait for marker lines in the agents' output and then act on what
 * those lines reveal. The first signs requests with the folder key that was written into the
 * folder before the agent started, and compares signed with unsigned access to the agent's LAN
 * port. The second puts two agents on one shared discovery port, waits until one finds the other,
 * and then watches a file written in the first copy arrive as a change notification in the second.
 */
using System.Net;
using System.Text.RegularExpressions;
using VellaTor.Agent.Lan;
using VellaTor.Core.Crypto;

namespace VellaTor.Agent.Tests;

/// <summary>The LAN server a sync agent of an end-to-end folder starts: peers holding the folder
/// key read its synced files directly; an unsigned request is refused.</summary>
public class LanTransferTests
{
    [Fact]
    public async Task An_end_to_end_folder_serves_its_synced_files_to_signed_lan_requests_only()
    {
        await using var server = await RunningServer.StartAsync();
        var folder = AgentProcess.TempDir();
        var key = FolderKey.Generate();
        // The key is written into the folder before the agent starts, so the agent and this test
        // sign with the same folder key.
        FolderKeyHandoff.Write(folder, key);
        File.WriteAllText(Path.Combine(folder, "shared.txt"), "over the lan");
        using var agent = new RunningAgent(["sync", folder, server.Url, "1", ""], new Dictionary<string, string>
        {
            ["VELLATOR_TOKEN"] = "dev-token", ["VELLATOR_USER_ID"] = "u1", ["VELLATOR_FOLDER_ID"] = "f-lan",
            ["VELLATOR_APPDATA_DIR"] = AgentProcess.TempDir(), ["VELLATOR_UPLOAD_LEDGER_DIR"] = AgentProcess.TempDir(),
        });
        // Waiting for the upload ensures shared.txt has been synced before it is listed or
        // downloaded below.
        await agent.WaitUntilAsync(() => Task.FromResult(agent.Output.Contains("[sync][IMPORTANT][UPLOAD] size=")), "shared.txt uploaded");
        // Groups[1] holds only the digits, so a line ending "listening on port 41234" yields
        // "41234".
        var port = Regex.Match(agent.Output, @"\[sync\]\[LAN\] HTTP server listening on port (\d+)").Groups[1].Value;
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        // The test process configures LanAuth with the same folder id and key as the agent, so
        // CreateToken below makes tokens for that folder.
        LanAuth.Configure("f-lan", key);
        // Each signed request carries the current Unix seconds and a token computed from the
        // folder id, the method, the path and that timestamp, so each path needs a token of its
        // own.
        HttpRequestMessage Signed(string path)
        {
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var request = new HttpRequestMessage(HttpMethod.Get, path);
            request.Headers.Add("X-Lan-Timestamp", timestamp.ToString());
            request.Headers.Add("X-Lan-Token", LanAuth.CreateToken("f-lan", "GET", path, timestamp));
            return request;
        }

        // This request carries neither the timestamp header nor the token header, and it must come
        // back 401.
        using var unsigned = await http.GetAsync("/lan/files");
        using var files = await http.SendAsync(Signed("/lan/files"));
        using var download = await http.SendAsync(Signed("/lan/download/shared.txt"));

        Assert.Equal(HttpStatusCode.Unauthorized, unsigned.StatusCode);
        // The listing is checked as raw JSON text for the relative path of the file, not parsed.
        Assert.Contains("\"RelativePath\":\"shared.txt\"", await files.Content.ReadAsStringAsync());
        Assert.Equal("over the lan", await download.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Two_agents_of_a_keyed_folder_find_each_other_and_the_second_is_told_of_the_first_ones_new_file()
    {
        await using var server = await RunningServer.StartAsync();
        var key = FolderKey.Generate();
        // Next's upper bound is exclusive, so the port falls in 40000–49999. Both agents of this
        // test get the same port, and another run is unlikely to pick it.
        var discoveryPort = Random.Shared.Next(40000, 50000).ToString();
        RunningAgent Start(string deviceId, out string folder)
        {
            folder = AgentProcess.TempDir();
            FolderKeyHandoff.Write(folder, key);
            // Both agents share the key, the folder id, the discovery port and the loopback
            // broadcast address; only the device id, the device name and the local folder differ.
            return new RunningAgent(["sync", folder, server.Url, "1", ""], new Dictionary<string, string>
            {
                ["VELLATOR_TOKEN"] = "dev-token", ["VELLATOR_USER_ID"] = "u1", ["VELLATOR_FOLDER_ID"] = "f-peers",
                ["VELLATOR_DEVICE_ID"] = deviceId, ["VELLATOR_DEVICE_NAME"] = deviceId,
                ["VELLATOR_LAN_DISCOVERY_PORT"] = discoveryPort, ["VELLATOR_LAN_ANNOUNCE_ADDRESS"] = "127.255.255.255",
                ["VELLATOR_APPDATA_DIR"] = AgentProcess.TempDir(), ["VELLATOR_UPLOAD_LEDGER_DIR"] = AgentProcess.TempDir(),
            });
        }
        using var first = Start("lan-a", out var firstFolder);
        using var second = Start("lan-b", out _);

        // The file is written only after lan-a has logged lan-b as a peer, so the change has a
        // known peer to notify.
        await first.WaitUntilAsync(() => Task.FromResult(first.Output.Contains("[sync][LAN] Peer found: lan-b")), "lan-b found");
        File.WriteAllText(Path.Combine(firstFolder, "news.txt"), "told over the lan");

        await second.WaitUntilAsync(() => Task.FromResult(second.Output.Contains("[sync][LAN] Change notification: news.txt")), "lan-b notified");
    }
}
