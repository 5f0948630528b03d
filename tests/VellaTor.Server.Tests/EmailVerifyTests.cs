/*
 * Checks code verification and what the returned session can do. StartAndReadCodeAsync starts an
 * e-mail sign-in and polls server.Log for the six-digit code, and VerifyAsync sends the address,
 * the code and the device to register. The returned access token is then tried on /auth/link, and
 * the refresh token on /auth/refresh. Each test runs on a fresh server, so every address and
 * device id starts unused.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VellaTor.Server.Tests;

/// <summary>
/// Sign-in by e-mail code through /auth/email/verify: the code from the server log gives the
/// device a bearer session that the authorized /auth/link route accepts.
/// </summary>
public sealed class EmailVerifyTests
{
    [Fact]
    public async Task The_logged_code_signs_the_device_in_and_its_bearer_is_accepted()
    {
        await using var server = await RunningServer.StartAsync();
        var code = await StartAndReadCodeAsync(server, "carol@example.com");

        using var verify = await VerifyAsync(server, "carol@example.com", code, "laptop-1");

        Assert.Equal(HttpStatusCode.OK, verify.StatusCode);
        using var body = JsonDocument.Parse(await verify.Content.ReadAsStringAsync());
        var root = body.RootElement;
        var accessToken = root.GetProperty("accessToken").GetString();
        Assert.False(string.IsNullOrWhiteSpace(accessToken));
        Assert.False(string.IsNullOrWhiteSpace(root.GetProperty("refreshToken").GetString()));
        Assert.Equal("carol@example.com", root.GetProperty("email").GetString());
        var device = root.GetProperty("device");
        Assert.Equal("laptop-1", device.GetProperty("deviceId").GetString());
        // The device is registered under the account that verification signed in, so its userId
        // equals the top-level one.
        Assert.Equal(root.GetProperty("userId").GetString(), device.GetProperty("userId").GetString());

        using var link = new HttpRequestMessage(HttpMethod.Post, "/auth/link");
        link.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var linked = await server.Client.SendAsync(link);
        // An accepted bearer gets Created from this route, not OK.
        Assert.Equal(HttpStatusCode.Created, linked.StatusCode);

        // The same route without an Authorization header is refused, so the Created above depends
        // on the token.
        using var anonymous = await server.Client.PostAsync("/auth/link", null);
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
    }

    [Fact]
    public async Task The_refresh_token_rotates_the_session_and_a_wrong_one_is_refused()
    {
        await using var server = await RunningServer.StartAsync();
        var code = await StartAndReadCodeAsync(server, "erin@example.com");
        using var verify = await VerifyAsync(server, "erin@example.com", code, "desk-1");
        using var body = JsonDocument.Parse(await verify.Content.ReadAsStringAsync());
        var refreshToken = body.RootElement.GetProperty("refreshToken").GetString();

        // The refresh call carries no bearer, only the device id and the refresh token in the
        // body.
        using var refreshed = await server.Client.PostAsJsonAsync("/auth/refresh", new { deviceId = "desk-1", refreshToken });
        using var wrong = await server.Client.PostAsJsonAsync("/auth/refresh", new { deviceId = "desk-1", refreshToken = "not-a-token" });

        Assert.Equal(HttpStatusCode.OK, refreshed.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        using var rotated = JsonDocument.Parse(await refreshed.Content.ReadAsStringAsync());
        var accessToken = rotated.RootElement.GetProperty("accessToken").GetString();
        // The rotated access token differs from the first, and the /auth/link call below shows it
        // is accepted.
        Assert.NotEqual(body.RootElement.GetProperty("accessToken").GetString(), accessToken);
        using var link = new HttpRequestMessage(HttpMethod.Post, "/auth/link");
        link.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var linked = await server.Client.SendAsync(link);
        Assert.Equal(HttpStatusCode.Created, linked.StatusCode);
    }

    [Fact]
    public async Task A_code_signs_in_once_and_a_wrong_code_is_refused()
    {
        await using var server = await RunningServer.StartAsync();
        var code = await StartAndReadCodeAsync(server, "dave@example.com");
        // Picks a six-digit code that always differs from the real one: 000000, unless that is the
        // real code.
        var wrong = code == "000000" ? "111111" : "000000";

        // The wrong try comes first and the real code still works after it, so one wrong guess
        // does not void the code.
        using var refused = await VerifyAsync(server, "dave@example.com", wrong, "phone-1");
        using var accepted = await VerifyAsync(server, "dave@example.com", code, "phone-1");
        // The same code used a second time, for another device, is refused, so a code signs in
        // only once.
        using var reused = await VerifyAsync(server, "dave@example.com", code, "phone-2");

        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal(HttpStatusCode.OK, accepted.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, reused.StatusCode);
    }

    [Fact]
    public async Task A_device_of_another_account_is_not_signed_in_without_its_owner_session()
    {
        await using var server = await RunningServer.StartAsync();
        var first = await StartAndReadCodeAsync(server, "frank@example.com");
        // This first registers the device id under the first account.
        using var owner = await VerifyAsync(server, "frank@example.com", first, "shared-1");
        var second = await StartAndReadCodeAsync(server, "grace@example.com");

        // A valid code for the second account, sent with no session of the device's owner, cannot
        // claim that device id and gets Forbidden.
        using var taken = await VerifyAsync(server, "grace@example.com", second, "shared-1");

        Assert.Equal(HttpStatusCode.OK, owner.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, taken.StatusCode);
    }

    private static Task<HttpResponseMessage> VerifyAsync(RunningServer server, string email, string code, string deviceId) =>
        server.Client.PostAsJsonAsync("/auth/email/verify", new
        {
            email,
            code,
            device = new { deviceId, deviceName = "Test device", platform = "linux", publicKey = "test-public-key" },
        });

    private static async Task<string> StartAndReadCodeAsync(RunningServer server, string email)
    {
        using var start = await server.Client.PostAsJsonAsync("/auth/email/start", new { email });
        Assert.Equal(HttpStatusCode.Accepted, start.StatusCode);
        // This is the same search as in the start tests: six digits in the subject of the line
        // addressed to this e-mail, polled for about five seconds.
        var pattern = new Regex($@"to={Regex.Escape(email)} subject=""[^""]*?(\d{{6}})""");
        for (var attempt = 0; attempt < 50; attempt++)
        {
            var match = pattern.Match(server.Log);
            if (match.Success)
                return match.Groups[1].Value;
            await Task.Delay(100);
        }
        throw new Xunit.Sdk.XunitException("No sign-in code in the server log:\n" + server.Log);
    }
}
