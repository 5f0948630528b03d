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
        FolderKeyHandoff.Write(folder, key);
        File.WriteAllText(Path.Combine(folder, "shared.txt"), "over the lan");
        using var agent = new RunningAgent(["sync", folder, server.Url, "1", ""], new Dictionary<string, string>
        {
            ["VELLATOR_TOKEN"] = "dev-token", ["VELLATOR_USER_ID"] = "u1", ["VELLATOR_FOLDER_ID"] = "f-lan",
            ["VELLATOR_APPDATA_DIR"] = AgentProcess.TempDir(), ["VELLATOR_UPLOAD_LEDGER_DIR"] = AgentProcess.TempDir(),
        });
        await agent.WaitUntilAsync(() => Task.FromResult(agent.Output.Contains("[sync][IMPORTANT][UPLOAD] size=")), "shared.txt uploaded");
        var port = Regex.Match(agent.Output, @"\[sync\]\[LAN\] HTTP server listening on port (\d+)").Groups[1].Value;
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        LanAuth.Configure("f-lan", key);
        HttpRequestMessage Signed(string path)
        {
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var request = new HttpRequestMessage(HttpMethod.Get, path);
            request.Headers.Add("X-Lan-Timestamp", timestamp.ToString());
            request.Headers.Add("X-Lan-Token", LanAuth.CreateToken("f-lan", "GET", path, timestamp));
            return request;
        }

        using var unsigned = await http.GetAsync("/lan/files");
        using var files = await http.SendAsync(Signed("/lan/files"));
        using var download = await http.SendAsync(Signed("/lan/download/shared.txt"));

        Assert.Equal(HttpStatusCode.Unauthorized, unsigned.StatusCode);
        Assert.Contains("\"RelativePath\":\"shared.txt\"", await files.Content.ReadAsStringAsync());
        Assert.Equal("over the lan", await download.Content.ReadAsStringAsync());
    }
}
