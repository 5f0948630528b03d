/*
 * Exercises the server's account deletion and reset routes against an in-process server. Devices
 * are registered per user through TestSessions, and folders are created with operator calls. Every
 * request is sent before the assertions read their results, so each response reflects the server's
 * state at its own step. Deletion takes two steps: request-otp sends a code, which
 * WaitForCodeAsync reads from the server log, and confirm deletes only when given that code.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;

namespace VellaTor.Server.Tests;

/// <summary>
/// The launcher's account deletion (a "delete" code by e-mail, then its confirmation) and account
/// reset: the account's session and folders go, another account's stay; a wrong code deletes
/// nothing, and a folder shared with others blocks both.
/// </summary>
public sealed class AccountDeletionRouteTests
{
    [Fact]
    public async Task A_confirmed_deletion_removes_the_session_and_folder_and_keeps_other_accounts()
    {
        await using var server = await RunningServer.StartAsync();
        var goneToken = await TestSessions.RegisterDeviceAsync(server, "leaver", "device-leaver");
        var stayToken = await TestSessions.RegisterDeviceAsync(server, "stayer", "device-stayer");
        await TestSessions.OperatorPostAsync(server, "/folders/create", new { folderId = "f-leaver", userId = "leaver", displayName = "Mine" });
        await TestSessions.OperatorPostAsync(server, "/folders/create", new { folderId = "f-stayer", userId = "stayer", displayName = "Theirs" });

        using var requested = await server.Client.PostAsJsonAsync("/account/delete/request-otp", new { email = "leaver@local.vellator" });
        var code = await WaitForCodeAsync(server, "leaver@local.vellator");
        // The wrong code is chosen to differ from the real one: 000000, unless the real code is
        // 000000, in which case 111111.
        using var wrong = await server.Client.PostAsJsonAsync("/account/delete/confirm", new { email = "leaver@local.vellator", code = code == "000000" ? "111111" : "000000" });
        // Read between the wrong and right confirmations: after the failed attempt, the leaver's
        // folder must still be listed.
        using var stillThere = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/folders", goneToken));
        using var confirmed = await server.Client.PostAsJsonAsync("/account/delete/confirm", new { email = "leaver@local.vellator", code });
        // After deletion the leaver's token no longer authorizes, while the stayer's token still
        // lists only the stayer's folders.
        using var afterGone = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/folders", goneToken));
        using var afterStay = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/folders", stayToken));

        Assert.Equal(HttpStatusCode.Accepted, requested.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Contains("f-leaver", await stillThere.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NoContent, confirmed.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, afterGone.StatusCode);
        var stayFolders = await afterStay.Content.ReadAsStringAsync();
        Assert.Contains("f-stayer", stayFolders);
        Assert.DoesNotContain("f-leaver", stayFolders);
    }

    [Fact]
    public async Task A_reset_clears_the_folders_and_keeps_the_session()
    {
        await using var server = await RunningServer.StartAsync();
        var token = await TestSessions.RegisterDeviceAsync(server, "resetter", "device-resetter");
        await TestSessions.OperatorPostAsync(server, "/folders/create", new { folderId = "f-reset", userId = "resetter", displayName = "Old" });

        using var reset = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/account/reset", token, new { }));
        using var folders = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/folders", token));
        // Without a bearer token, the reset is refused with 401.
        using var anonymous = await server.Client.PostAsJsonAsync("/account/reset", new { });

        Assert.Equal(HttpStatusCode.NoContent, reset.StatusCode);
        Assert.Equal(HttpStatusCode.OK, folders.StatusCode);
        Assert.DoesNotContain("f-reset", await folders.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
    }

    [Fact]
    public async Task An_owner_of_a_shared_folder_cannot_reset_until_ownership_moves()
    {
        await using var server = await RunningServer.StartAsync();
        var ownerToken = await TestSessions.RegisterDeviceAsync(server, "sharer", "device-sharer");
        await TestSessions.RegisterDeviceAsync(server, "guest", "device-guest");
        await TestSessions.OperatorPostAsync(server, "/folders/create", new { folderId = "f-shared", userId = "sharer", displayName = "Shared" });
        // Adding guest as a member is what makes f-shared shared and so blocks the owner's reset.
        await TestSessions.OperatorPostAsync(server, "/folders/f-shared/members", new { userId = "guest", role = "member" });

        using var reset = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/account/reset", ownerToken, new { }));
        using var folders = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/folders", ownerToken));

        Assert.Equal(HttpStatusCode.Conflict, reset.StatusCode);
        Assert.Contains("ownership_transfer_required", await reset.Content.ReadAsStringAsync());
        Assert.Contains("f-shared", await folders.Content.ReadAsStringAsync());
    }

    private static async Task<string> WaitForCodeAsync(RunningServer server, string email)
    {
        // Captures the six digits right before the subject's closing quote on the mail line to
        // this address; for example, subject="Code 482913" gives 482913.
        var pattern = new Regex($@"to={Regex.Escape(email)} subject=""[^""]*?(\d{{6}})""");
        // The whole log is searched, which works because each test requests one code for this
        // address; 50 polls 100 ms apart give about five seconds before failing with the full log.
        for (var attempt = 0; attempt < 50; attempt++)
        {
            var match = pattern.Match(server.Log);
            if (match.Success)
                return match.Groups[1].Value;
            await Task.Delay(100);
        }
        throw new Xunit.Sdk.XunitException("No deletion code in the server log:\n" + server.Log);
    }
}
