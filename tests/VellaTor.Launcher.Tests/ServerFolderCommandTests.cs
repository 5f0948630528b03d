/*
 * Runs a device-to-device folder command round trip through the server, all in one process.
 * Operator routes create user u1, folder f1 and two devices. The box device's session is written
 * to a file and handed to RemoteAccessService, which listens for the account's commands over a
 * browse root holding one file. The pc device's token then drives ServerFolderService. It lists
 * the root, makes a Shared directory, and enqueues an add-folder command for an invite of f1 into
 * it, polling until the command ends. Assertions come after all the calls, and the listener is
 * stopped in every case.
 */
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Tests;

/// <summary>
/// Another device of the account through the launcher's ServerFolderService, against the
/// remote-access listener the launcher's RemoteAccessService starts on that device: a browse lists
/// the device's approved root and an add-folder command is run there and reads back done.
/// </summary>
public sealed class ServerFolderCommandTests
{
    [Fact]
    public async Task Browse_and_add_folder_reach_the_listening_device_and_its_answers_come_back()
    {
        using var profile = new LauncherProfile();
        await using var server = await RunningServer.StartAsync();
        async Task<JsonElement> OperatorPostAsync(string path, object body)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
            // Operator routes are authorized by the X-Api-Token header rather than a bearer token;
            // the status is not checked here.
            request.Headers.Add("X-Api-Token", "dev-token");
            using var response = await server.Client.SendAsync(request);
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }
        await OperatorPostAsync("/users/upsert", new { userId = "u1", email = "u1@local.vellator", displayName = "u1" });
        await OperatorPostAsync("/folders/create", new { folderId = "f1", userId = "u1", displayName = "F1" });
        var target = await OperatorPostAsync("/devices/register", new { deviceId = "box", userId = "u1", deviceName = "box", platform = "linux", publicKey = "pk-box" });
        var here = (await OperatorPostAsync("/devices/register", new { deviceId = "pc", userId = "u1", deviceName = "pc", platform = "linux", publicKey = "pk-pc" }))
            .GetProperty("accessToken").GetString()!;
        var root = LauncherProfile.TempDir("browse-root");
        File.WriteAllText(Path.Combine(root, "notes.txt"), "notes");
        // The box device's registration answer is stored verbatim as the session file for the
        // listener.
        var sessionFile = Path.Combine(profile.AppData, "box-session.json");
        File.WriteAllText(sessionFile, target.GetRawText());
        var listener = new RemoteAccessService();
        var log = new List<string>();
        // Log lines from the listener and the service go into one list under a lock, since the
        // callbacks can run concurrently.
        listener.Start(server.Url, "box", target.GetProperty("accessToken").GetString()!, line => { lock (log) log.Add(line); }, sessionFile, root);
        try
        {
            var folders = new ServerFolderService(server.Url, line => { lock (log) log.Add(line); });
            // The listing runs before the mkdir, so it sees only notes.txt; in the other order,
            // Shared would be a second entry.
            var listing = await folders.BrowseListAsync(here, "box", "0", CancellationToken.None);
            var made = await folders.BrowseMkdirAsync(here, "box", "0", "Shared", CancellationToken.None);
            using var invite = new HttpRequestMessage(HttpMethod.Post, "/invites/create")
            {
                Content = JsonContent.Create(new { folderId = "f1", createdByDeviceId = "pc", createdByDeviceName = "pc", expiresInMinutes = 60 }),
            };
            invite.Headers.Authorization = new("Bearer", here);
            var created = await (await server.Client.SendAsync(invite)).Content.ReadFromJsonAsync<JsonElement>();
            // The secret is the part of the join URL after #secret=, and the target 0/Shared is
            // the directory just made under root 0.
            var commandId = await folders.EnqueueAddFolderAsync(here, "box", created.GetProperty("inviteId").GetString()!,
                created.GetProperty("joinUrl").GetString()!.Split("#secret=")[1], "0/Shared", "f1", null, CancellationToken.None);
            var result = await folders.PollCommandAsync(here, commandId!, TimeSpan.FromSeconds(60), CancellationToken.None);

            Assert.True(listing.Ok, listing.Error + string.Join('\n', log));
            Assert.Equal("notes.txt", Assert.Single(listing.Entries).Name);
            Assert.True(made.Ok, made.Error);
            Assert.True(result.Ok, $"{result.Status} {result.ErrorCode} {result.Error}\n{string.Join('\n', log)}");
            // The session file under Shared/.vellator/state shows the add-folder command really
            // joined the folder on the box device.
            Assert.True(File.Exists(Path.Combine(root, "Shared", ".vellator", "state", "auth-session.json")));
        }
        finally
        {
            listener.Stop();
        }
    }
}
