using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Server.Tests;

/// <summary>Signs a new device in through POST /auth/anonymous (as the launcher does) and returns its session.</summary>
internal static class AnonymousSignIn
{
    public static async Task<(string UserId, string AccessToken)> SignInAsync(RunningServer server, string deviceId)
    {
        using var response = await server.Client.PostAsJsonAsync("/auth/anonymous",
            new { device = new { deviceId, deviceName = deviceId, platform = "linux", publicKey = "pk-" + deviceId } });
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        using var body = JsonDocument.Parse(text);
        return (body.RootElement.GetProperty("userId").GetString()!, body.RootElement.GetProperty("accessToken").GetString()!);
    }

    public static HttpRequestMessage Authorized(HttpMethod method, string path, string accessToken, object? json = null)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (json is not null) request.Content = JsonContent.Create(json);
        return request;
    }
}
