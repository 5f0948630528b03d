/*
 * Checks device registration from both of its callers, on a fresh running server per test. The
 * first test sets the operator token on the client, creates an account through /users/upsert, and
 * then registers one device under that account and one under an account id that was never created.
 * The second test signs an account in through the shared session helper and sends the snake_case
 * body with that bearer session. Both tests read camelCase fields back from the response.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Server.Tests;

/// <summary>
/// POST /devices/register as the sync agent (camelCase) and the launcher's clipboard session
/// (snake_case, with the account's bearer session) call it: the device is registered under the
/// account and gets a session back; an unknown account is refused.
/// </summary>
public sealed class DeviceRegistrationRouteTests
{
    [Fact]
    public async Task Operator_token_registers_a_device_and_gets_session_tokens()
    {
        await using var server = await RunningServer.StartAsync();
        // The header goes on the client's defaults, so the upsert and both registrations below all
        // carry the operator token.
        server.Client.DefaultRequestHeaders.Add("X-Api-Token", "dev-token");
        using var user = await server.Client.PostAsJsonAsync("/users/upsert",
            new { userId = "u1", email = "u1@local.vellator", displayName = "u1", serviceTier = "starter" });
        // The response body is the assertion message, so a failed upsert shows the server's
        // reason.
        Assert.True(user.IsSuccessStatusCode, await user.Content.ReadAsStringAsync());

        using var response = await server.Client.PostAsJsonAsync("/devices/register",
            new { deviceId = "device-test-1", userId = "u1", deviceName = "box", platform = "linux", publicKey = "pk" });
        // This is the same body shape with an account id that was never upserted. Even with the
        // operator token it is refused as Forbidden.
        using var unknown = await server.Client.PostAsJsonAsync("/devices/register",
            new { deviceId = "device-test-2", userId = "nobody", deviceName = "box", platform = "linux", publicKey = "pk" });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("device-test-1", body.GetProperty("deviceId").GetString());
        Assert.Equal("u1", body.GetProperty("userId").GetString());
        // Only that a non-empty access token came back is checked, not its form.
        Assert.False(string.IsNullOrEmpty(body.GetProperty("accessToken").GetString()));
        Assert.Equal(HttpStatusCode.Forbidden, unknown.StatusCode);
        Assert.Contains("unknown_user_id", await unknown.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task The_launcher_s_snake_case_clipboard_session_body_registers_its_device()
    {
        await using var server = await RunningServer.StartAsync();
        var (userId, accessToken) = await TestSessions.SignInAnonymouslyAsync(server, "launcher-1");

        // The body ClipboardSyncService's RegisterClipboardSessionAsync sends, with the account's session.
        using var response = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/devices/register", accessToken, new
        {
            device_id = "launcher-1", user_id = userId, device_name = "Launcher PC", platform = "linux",
            public_key = "pk", role = "clipboard-session", reset = true,
        }));

        var text = await response.Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var body = JsonDocument.Parse(text).RootElement;
        // The request used snake_case names, yet the response is read with camelCase names, the
        // same shape the first test reads.
        Assert.Equal("launcher-1", body.GetProperty("deviceId").GetString());
        Assert.Equal(userId, body.GetProperty("userId").GetString());
        // This test checks the refresh token where the first checks the access token, so together
        // they cover both session fields.
        Assert.False(string.IsNullOrEmpty(body.GetProperty("refreshToken").GetString()));
    }
}
