/*
 * Runs the built agent's join verb as a child process, either against a small in-process endpoint
 * that imitates the consume route or against the running server, then checks its exit code, its
 * stdout lines and the files it leaves under the joined folder's .vellator/state directory. The
 * fake endpoint records each request body so a test can compare what the agent sent with what it
 * stored. Each test gives the agent a fresh folder and app-data directory, so no session or device
 * id carries over between runs. Several tests also check that the invite secret never reaches
 * stdout.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Crypto;

namespace VellaTor.Agent.Tests;

public class JoinVerbTests
{
    /// <summary>Answers POST /invites/consume the way the server's consume route does for a folder
    /// invite with device fields; the last two tests use the running server itself.</summary>
    private static async Task<(WebApplication App, string Url, List<JsonElement> Requests)> StartConsumeEndpointAsync(
        InviteEnvelope.Sealed? folderKeyEnvelope = null)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        var requests = new List<JsonElement>();
        // The handler runs on the server's threads while the test reads the same list afterwards,
        // so additions go under a lock.
        app.MapPost("/invites/consume", async (HttpRequest request) =>
        {
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
            lock (requests) requests.Add(body);
            // Only "secret-1" is accepted; anything else gets 409 with invalid_secret, which is
            // what the refused-invite test expects to see as "HTTP 409".
            if (body.GetProperty("inviteSecret").GetString() != "secret-1")
                return Results.Conflict(new { status = "invalid_secret" });
            // The joining device id is echoed back so a test can match it against the device-id
            // file the agent writes.
            var deviceId = body.GetProperty("joiningDeviceId").GetString();
            // Without an envelope both e2e fields serialize as null, which is the case of a folder
            // that is not encrypted.
            return Results.Ok(new
            {
                status = "consumed",
                folderId = "folder-1",
                membershipStatus = "active",
                role = "editor",
                e2eFolderKeyCiphertext = folderKeyEnvelope?.CiphertextBase64,
                e2eFolderKeyNonce = folderKeyEnvelope?.NonceBase64,
                device = new
                {
                    deviceId, userId = "user-1", deviceName = "d", platform = "linux",
                    registeredAtUtc = "2026-01-01T00:00:00.0000000Z", lastSeenAtUtc = "2026-01-01T00:00:00.0000000Z",
                    revoked = false, accessToken = "access-1", accessTokenExpiresAtUtc = "2030-01-01T00:00:00.0000000Z",
                    refreshToken = "refresh-1", refreshTokenExpiresAtUtc = "2030-02-01T00:00:00.0000000Z",
                },
            });
        });
        await app.StartAsync();
        return (app, app.Urls.First(), requests);
    }

    [Fact]
    public async Task Join_consumes_the_invite_and_keeps_the_device_session_in_the_folder()
    {
        var (app, url, requests) = await StartConsumeEndpointAsync();
        // Disposing the app at the end of the test stops its listener.
        await using var _ = app;
        var folder = Path.Combine(AgentProcess.TempDir(), "joined");
        var env = new Dictionary<string, string> { ["VELLATOR_APPDATA_DIR"] = AgentProcess.TempDir() };

        // AgentProcess.Run waits synchronously for the child to exit, so it runs on a pool thread
        // and the test's own async flow stays free while the in-process endpoint answers the
        // agent.
        var result = await Task.Run(() => AgentProcess.Run(["join", "invite-1", "secret-1", url, folder], env));

        Assert.Equal(0, result.ExitCode);
        Assert.Contains(result.StdoutLines, line => line.StartsWith("[join] Successfully joined folder folder-1", StringComparison.Ordinal));
        // The session file must hold the access token and user from the consume answer, and the
        // same device id the agent kept in its device-id file.
        var session = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, ".vellator", "state", "auth-session.json"))).RootElement;
        var deviceId = File.ReadAllText(Path.Combine(folder, ".vellator", "state", "device-id")).Trim();
        Assert.Equal("access-1", session.GetProperty("AccessToken").GetString());
        Assert.Equal("user-1", session.GetProperty("OwnerUserId").GetString());
        Assert.Equal(deviceId, session.GetProperty("DeviceId").GetString());
        // Exactly one consume request is expected; a retry or a second call would fail here.
        var sent = Assert.Single(requests);
        Assert.Equal("invite-1", sent.GetProperty("inviteId").GetString());
        Assert.Equal(deviceId, sent.GetProperty("joiningDeviceId").GetString());
        Assert.DoesNotContain("secret-1", result.Stdout);
    }

    [Fact]
    public async Task Join_reads_an_invite_secret_of_dash_from_the_environment()
    {
        var (app, url, _) = await StartConsumeEndpointAsync();
        await using var _app = app;
        var folder = Path.Combine(AgentProcess.TempDir(), "joined");

        // A secret of "-" makes the agent take it from VELLATOR_INVITE_SECRET instead of the
        // argument list.
        var result = await Task.Run(() => AgentProcess.Run(["join", "invite-1", "-", url, folder],
            new Dictionary<string, string>
            {
                ["VELLATOR_APPDATA_DIR"] = AgentProcess.TempDir(),
                ["VELLATOR_INVITE_SECRET"] = "secret-1",
            }));

        Assert.Equal(0, result.ExitCode);
        Assert.True(File.Exists(Path.Combine(folder, ".vellator", "state", "auth-session.json")));
    }

    [Fact]
    public async Task Join_with_a_refused_invite_fails_and_stores_no_session()
    {
        var (app, url, _) = await StartConsumeEndpointAsync();
        await using var _app = app;
        var folder = Path.Combine(AgentProcess.TempDir(), "joined");

        // "wrong" is refused by the fake endpoint, so the agent must exit 1 and leave no session
        // file behind.
        var result = await Task.Run(() => AgentProcess.Run(["join", "invite-1", "wrong", url, folder],
            new Dictionary<string, string> { ["VELLATOR_APPDATA_DIR"] = AgentProcess.TempDir() }));

        Assert.Equal(1, result.ExitCode);
        Assert.Contains("HTTP 409", result.Stdout);
        Assert.False(File.Exists(Path.Combine(folder, ".vellator", "state", "auth-session.json")));
    }

    [Fact]
    public async Task Join_of_an_encrypted_folder_keeps_the_folder_key_opened_with_the_wrap_secret()
    {
        var key = FolderKey.Generate();
        // The folder key is sealed with "wrap-secret" and bound to folder-1; the agent can only
        // open it when the same wrap secret arrives through VELLATOR_FOLDER_WRAP_SECRET.
        var (app, url, _) = await StartConsumeEndpointAsync(InviteEnvelope.Wrap(key, "wrap-secret", "folder-1"));
        await using var _app = app;
        var folder = Path.Combine(AgentProcess.TempDir(), "joined");

        var result = await Task.Run(() => AgentProcess.Run(["join", "invite-1", "secret-1", url, folder],
            new Dictionary<string, string>
            {
                ["VELLATOR_APPDATA_DIR"] = AgentProcess.TempDir(),
                ["VELLATOR_FOLDER_WRAP_SECRET"] = "wrap-secret",
            }));

        Assert.Equal(0, result.ExitCode);
        Assert.Contains("[join] Stored E2E folder key for folder folder-1.", result.StdoutLines);
        // Comparing the base64 forms checks that the key handed off in the folder is byte for byte
        // the generated one.
        Assert.Equal(key.ToBase64(), FolderKeyHandoff.TryRead(folder)?.ToBase64());
    }

    [Fact]
    public async Task Join_against_the_running_server_passes_on_its_refusal_of_an_unknown_invite()
    {
        // This test and the next use the real server, so the refusal text comes from its own
        // consume route.
        await using var server = await RunningServer.StartAsync();
        var folder = Path.Combine(AgentProcess.TempDir(), "joined");

        var result = await Task.Run(() => AgentProcess.Run(["join", "invite-unknown", "secret-1", server.Url, folder],
            new Dictionary<string, string> { ["VELLATOR_APPDATA_DIR"] = AgentProcess.TempDir() }));

        Assert.Equal(1, result.ExitCode);
        // The agent must pass on the server's reason (invite_not_found) along with the HTTP
        // status.
        Assert.Contains(result.StdoutLines, line => line.StartsWith("[join] Invite consume failed (HTTP 409)", StringComparison.Ordinal)
                                                    && line.Contains("invite_not_found", StringComparison.Ordinal));
        Assert.False(File.Exists(Path.Combine(folder, ".vellator", "state", "auth-session.json")));
        Assert.DoesNotContain("secret-1", result.Stdout);
    }

    [Fact]
    public async Task Join_against_the_running_server_consumes_its_folder_invite()
    {
        await using var server = await RunningServer.StartAsync();
        (await server.Client.PostAsJsonAsync("/users/upsert", new { userId = "u1", email = "u1@local.vellator", displayName = "u1" })).EnsureSuccessStatusCode();
        (await server.Client.PostAsJsonAsync("/folders/create", new { folderId = "f1", userId = "u1", displayName = "F1" })).EnsureSuccessStatusCode();
        var owner = await (await server.Client.PostAsJsonAsync("/devices/register",
            new { deviceId = "device-owner", userId = "u1", deviceName = "box", platform = "linux", publicKey = "pk" })).Content.ReadFromJsonAsync<JsonElement>();
        using var create = new HttpRequestMessage(HttpMethod.Post, "/invites/create")
        {
            Content = JsonContent.Create(new { folderId = "f1", createdByDeviceId = "device-owner", createdByDeviceName = "box", expiresInMinutes = 60 }),
        };
        // The create call is authorised with the owner device's access token taken from the
        // register answer.
        create.Headers.Authorization = new AuthenticationHeaderValue("Bearer", owner.GetProperty("accessToken").GetString());
        var invite = await (await server.Client.SendAsync(create)).Content.ReadFromJsonAsync<JsonElement>();
        // The secret is the part of joinUrl after "#secret=", so it is never a separate field of
        // the create answer.
        var secret = invite.GetProperty("joinUrl").GetString()!.Split("#secret=")[1];
        var folder = Path.Combine(AgentProcess.TempDir(), "joined");

        var result = await Task.Run(() => AgentProcess.Run(["join", invite.GetProperty("inviteId").GetString()!, secret, server.Url, folder],
            new Dictionary<string, string> { ["VELLATOR_APPDATA_DIR"] = AgentProcess.TempDir() }));

        Assert.Equal(0, result.ExitCode);
        Assert.Contains(result.StdoutLines, line => line.StartsWith("[join] Successfully joined folder f1 as device ", StringComparison.Ordinal));
        var session = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, ".vellator", "state", "auth-session.json"))).RootElement;
        Assert.False(string.IsNullOrEmpty(session.GetProperty("AccessToken").GetString()));
        // The real secret, which differs on every run, must not leak into the agent's output
        // either.
        Assert.DoesNotContain(secret, result.Stdout);
    }
}
