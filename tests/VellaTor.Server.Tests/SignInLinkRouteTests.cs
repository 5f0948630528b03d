/*
 * Drives a running server through the e-mail sign-in flow: a start request makes the server write
 * a sign-in link to its log, and the test scrapes the link's id and secret from that log. It then
 * asks for the link's details once with the right secret and once with a wrong one.
 * WaitForLinkAsync must run after the start request, because the link appears only once the server
 * has handled it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VellaTor.Server.Tests;

/// <summary>
/// The sign-in link's details (POST /auth/link/preview, as the launcher asks, and /auth/link/info):
/// the e-mail for the link's own secret, the same "link expired" answer for any other.
/// </summary>
public sealed class SignInLinkRouteTests
{
    [Fact]
    public async Task A_link_shows_its_address_only_with_its_own_secret()
    {
        await using var server = await RunningServer.StartAsync();
        using var start = await server.Client.PostAsJsonAsync("/auth/email/start", new { email = "carol@example.com" });
        Assert.Equal(HttpStatusCode.Accepted, start.StatusCode);
        var link = await WaitForLinkAsync(server);

        using var preview = await server.Client.PostAsJsonAsync("/auth/link/preview", new { authId = link.Groups[1].Value, secret = link.Groups[2].Value });
        using var info = await server.Client.PostAsJsonAsync("/auth/link/info", new { authId = link.Groups[1].Value, secret = link.Groups[2].Value });
        // The real authId is sent with a made-up secret, and the server must answer as it would
        // for an expired link.
        using var forged = await server.Client.PostAsJsonAsync("/auth/link/preview", new { authId = link.Groups[1].Value, secret = "not-the-secret" });

        Assert.Equal(HttpStatusCode.OK, preview.StatusCode);
        Assert.Equal("carol@example.com", (await preview.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("email").GetString());
        Assert.Equal(HttpStatusCode.OK, info.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, forged.StatusCode);
        Assert.Contains("link_expired", await forged.Content.ReadAsStringAsync());
    }

    private static async Task<Match> WaitForLinkAsync(RunningServer server)
    {
        // Group 1 is the 32-hex-digit authId in the path, and group 2 is the secret after "#s=",
        // made of URL-safe characters.
        var pattern = new Regex(@"/a/([0-9a-f]{32})#s=([A-Za-z0-9_\-]+)");
        // Checks the log up to 50 times, 100 ms apart, so it waits about five seconds before
        // failing with the whole log in the message.
        for (var attempt = 0; attempt < 50; attempt++)
        {
            var match = pattern.Match(server.Log);
            if (match.Success)
                return match;
            await Task.Delay(100);
        }
        throw new Xunit.Sdk.XunitException("No sign-in link in the server log:\n" + server.Log);
    }
}
