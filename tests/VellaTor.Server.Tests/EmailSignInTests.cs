/*
 * Checks the start of an e-mail sign-in on a server with no mail transport, where each outgoing
 * message is written to server.Log as a line with to= and subject=. Each test starts a fresh
 * server. The route answers Accepted in every case, so the tests read the log to learn what was
 * sent. WaitForCodeAsync polls the log because the line may appear only after the response has
 * returned.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VellaTor.Server.Tests;

/// <summary>
/// Sign-in by e-mail code on a server without SMTP: the code goes to the server's log.
/// </summary>
public sealed class EmailSignInTests
{
    [Fact]
    public async Task Email_start_writes_the_sign_in_code_to_the_log_without_smtp()
    {
        await using var server = await RunningServer.StartAsync();

        // The address is sent in mixed case, but the log is searched for the lower-case form, so
        // the message is addressed to the normalized address.
        using var response = await server.Client.PostAsJsonAsync("/auth/email/start", new { email = "Alice@Example.com" });

        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal("sent", body.RootElement.GetProperty("status").GetString());
        var authId = body.RootElement.GetProperty("authId").GetString();
        Assert.False(string.IsNullOrWhiteSpace(authId));
        var code = await WaitForCodeAsync(server, "alice@example.com");
        Assert.Matches("^[0-9]{6}$", code);
        // The log also holds a link path built from the returned auth id and followed by an s=
        // fragment.
        Assert.Contains($"/a/{authId}#s=", server.Log);
    }

    [Fact]
    public async Task An_oversized_email_start_is_refused_and_logged_with_its_correlation_id()
    {
        await using var server = await RunningServer.StartAsync();
        // The pad alone is 70,000 characters, which makes the body larger than this route accepts.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/auth/email/start")
        {
            Content = JsonContent.Create(new { email = "carol@example.com", pad = new string('x', 70_000) })
        };
        request.Headers.Add("X-Correlation-Id", "corr-oversized-start");

        using var response = await server.Client.SendAsync(request);
        // Polls up to 50 times at 100 ms, about five seconds, until the request log line with the
        // correlation id appears.
        for (var i = 0; i < 50 && !server.Log.Contains("correlationId=corr-oversized-start"); i++) await Task.Delay(100);

        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, response.StatusCode);
        Assert.Contains("HTTP POST /auth/email/start => 413", server.Log);
        Assert.Contains("correlationId=corr-oversized-start", server.Log);
    }

    [Fact]
    public async Task A_second_start_within_30_seconds_reuses_the_auth_id_and_sends_nothing()
    {
        await using var server = await RunningServer.StartAsync();

        var first = await StartAsync(server, "bob@example.com");
        await WaitForCodeAsync(server, "bob@example.com");
        // This call is made after the first code is in the log, so the first message is already
        // written when the repeat arrives.
        var second = await StartAsync(server, "bob@example.com");

        Assert.Equal(first, second);
        // The pause gives a second message time to appear. Exactly one to= line for the address
        // means the repeat sent nothing.
        await Task.Delay(500);
        Assert.Single(Regex.Matches(server.Log, "to=bob@example.com"));
    }

    [Fact]
    public async Task An_invalid_address_gets_the_same_answer_and_no_mail()
    {
        await using var server = await RunningServer.StartAsync();

        // An invalid address still gets Accepted and an auth id, the same answer a valid address
        // gets.
        var authId = await StartAsync(server, "not-an-address");

        Assert.False(string.IsNullOrWhiteSpace(authId));
        await Task.Delay(500);
        // After the pause, the log holds no [email] line at all, so nothing was sent for the
        // invalid address.
        Assert.DoesNotContain("[email]", server.Log);
    }

    private static async Task<string> StartAsync(RunningServer server, string email)
    {
        using var response = await server.Client.PostAsJsonAsync("/auth/email/start", new { email });
        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return body.RootElement.GetProperty("authId").GetString()!;
    }

    private static async Task<string> WaitForCodeAsync(RunningServer server, string email)
    {
        var pattern = new Regex($@"to={Regex.Escape(email)} subject=""[^""]*?(\d{{6}})""");
        for (var attempt = 0; attempt < 50; attempt++)
        {
            var match = pattern.Match(server.Log);
            if (match.Success)
                return match.Groups[1].Value;
            await Task.Delay(100);
        }
        // After 50 tries, the whole log goes into the failure message.
        throw new Xunit.Sdk.XunitException("No sign-in code in the server log:\n" + server.Log);
    }
}
