using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core.Crypto;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Tests;

/// <summary>
/// A folder's sync agent as the launcher runs it: FolderRunnerService starts the real VellaTor.Agent
/// (agent/ beside the tests, as beside the launcher) against the real server on loopback, and the
/// launcher reads the agent's status lines.
/// </summary>
public sealed class FolderRunnerTests
{
    [Fact]
    public async Task A_started_folder_agent_syncs_a_file_to_the_server_and_reports_its_status()
    {
        using var profile = new LauncherProfile();
        await using var server = await RunningServer.StartAsync();
        var folderPath = Directory.CreateDirectory(Path.Combine(profile.Root, "Documents")).FullName;
        File.WriteAllText(Path.Combine(folderPath, "hello.txt"), "from the launcher's folder");

        // The launcher's first-run sign-in (a guest account for this device), then the folder on
        // the relay, its key and its session handed to the agent as the main window does.
        var deviceId = "dev-" + Guid.NewGuid().ToString("N")[..12];
        var (outcome, session) = await new EmailAuthClient(server.Url).AnonymousAsync(
            new EmailVerifyDeviceInfo(deviceId, "Test PC", "linux", "pk-" + deviceId), TimeSpan.FromSeconds(30));
        Assert.Equal(EmailAuthOutcome.Ok, outcome);
        var folderId = "f" + Guid.NewGuid().ToString("N")[..12];
        using (var create = new HttpRequestMessage(HttpMethod.Post, "/folders/create")
               { Content = JsonContent.Create(new { folderId, displayName = "Documents" }) })
        {
            create.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session!.AccessToken);
            using var created = await server.Client.SendAsync(create);
            Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
        }
        FolderKeyHandoff.WriteToPath(FolderRunnerService.GetFolderKeyHandoffPath(folderId), FolderKey.Generate());
        Assert.True(FolderRunnerService.TryPublishCreatedFolderOwnerRole(
            FolderRunnerService.GetFolderRoleHandoffPath(folderId), folderId, session.UserId));
        // The folder's agent session, written where the agent reads it, as the main window does.
        Assert.True(new AuthTokenService(new SettingsService()).WriteAgentAuthSession(
            session.AccessToken, session.AccessTokenExpiresAtUtc, session.RefreshToken, session.RefreshTokenExpiresAtUtc,
            folderPath, session.DeviceId, session.UserId, false, false, server.Url));

        var runner = new FolderRunnerService();
        var lines = new List<string>();
        var lockFree = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        runner.LogEmitted += (_, line, _) => { lock (lines) lines.Add(line); };
        runner.ErrorEmitted += (_, line, _) => { lock (lines) lines.Add("ERR: " + line); };
        runner.FolderLockAvailable += (id, _, _) => { if (id == folderId) lockFree.TrySetResult(); };
        var allStopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        runner.AllStopped += manual => allStopped.TrySetResult(manual);
        var folders = new[] { new FolderEntry(folderPath, folderId, "Documents") };
        var uiLog = new List<string>();
        int Start() => runner.StartProcessForFolder(folderId, folders, server.Url, session.AccessToken, 1, "",
            session.DeviceId, "Test PC", session.UserId, "", line => { lock (uiLog) uiLog.Add(line); });
        try
        {
            // The first start only probes the folder's agent lock; the launcher starts the agent
            // when the probe finds it free.
            if (Start() == 0)
            {
                await lockFree.Task.WaitAsync(TimeSpan.FromSeconds(60));
                Assert.Equal(1, Start());
            }
            Assert.True(runner.IsRunningFor(folderId));

            SyncStatusReport? report = null;
            var deadline = DateTime.UtcNow.AddSeconds(120);
            while (DateTime.UtcNow < deadline && !(report is not null && await ServerHoldsAsync(server, session.AccessToken, folderId, "hello.txt")))
            {
                lock (lines)
                    foreach (var line in lines)
                        if (SyncStatusReport.TryParse(line, out var parsed) && parsed.FolderId == folderId)
                            report = parsed;
                await Task.Delay(250);
            }
            string Output() { lock (lines) return string.Join('\n', lines); }
            Assert.True(report is not null, "No status line from the agent:\n" + Output());
            Assert.True(await ServerHoldsAsync(server, session.AccessToken, folderId, "hello.txt"),
                "hello.txt never reached the server:\n" + Output());

            // The user's stop ends the agent and is reported as a manual stop (not a crash).
            runner.StopProcesses(manuallyRequested: true);
            Assert.True(await allStopped.Task.WaitAsync(TimeSpan.FromSeconds(60)));
            Assert.False(runner.IsRunningFor(folderId));
        }
        finally
        {
            runner.StopProcesses(manuallyRequested: true);
            runner.Close();
        }
    }

    private static async Task<bool> ServerHoldsAsync(RunningServer server, string accessToken, string folderId, string relativePath)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/files");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Add("X-Folder-Id", folderId);
        using var response = await server.Client.SendAsync(request);
        if (!response.IsSuccessStatusCode) return false;
        var files = await response.Content.ReadFromJsonAsync<List<JsonElement>>();
        return files!.Any(file => file.GetProperty("relativePath").GetString() == relativePath);
    }
}
