using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Server.Tests;

/// <summary>Sessions for the route tests: an anonymous sign-in (as the launcher does) or a device the operator registers.</summary>
internal static class TestSessions
{
    public static async Task<(string UserId, string AccessToken)> SignInAnonymouslyAsync(RunningServer server, string deviceId)
    {
        using var response = await server.Client.PostAsJsonAsync("/auth/anonymous",
            new { device = new { deviceId, deviceName = deviceId, platform = "linux", publicKey = "pk-" + deviceId } });
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        using var body = JsonDocument.Parse(text);
        return (body.RootElement.GetProperty("userId").GetString()!, body.RootElement.GetProperty("accessToken").GetString()!);
    }

    /// <summary>Creates the account (if new) and registers a device in it with the operator token; the device's access token.</summary>
    public static async Task<string> RegisterDeviceAsync(RunningServer server, string userId, string deviceId)
    {
        await OperatorPostAsync(server, "/users/upsert", new { userId, email = userId + "@local.vellator", displayName = userId });
        var registered = await OperatorPostAsync(server, "/devices/register",
            new { deviceId, userId, deviceName = deviceId, platform = "linux", publicKey = "pk-" + deviceId });
        return JsonDocument.Parse(registered).RootElement.GetProperty("accessToken").GetString()!;
    }

    /// <summary>A POST with the operator token that must succeed; its body.</summary>
    public static async Task<string> OperatorPostAsync(RunningServer server, string path, object body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        request.Headers.Add("X-Api-Token", "dev-token");
        using var response = await server.Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"POST {path}: {(int)response.StatusCode} {text}");
        return text;
    }

    public static HttpRequestMessage Authorized(HttpMethod method, string path, string accessToken, object? json = null)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (json is not null) request.Content = JsonContent.Create(json);
        return request;
    }
}
