/*
 * Drives the contact routes end to end against a running server started per test, with accounts
 * registered through the share-link test helper. CreateContactInviteAsync posts an invite and
 * takes the secret out of the returned join URL, and ConsumeAsync sends that id and secret back as
 * the joining account. ContactIdsAsync reads the list, and every call goes through Send, which
 * puts the bearer session on each request. Responses are captured first and asserted afterwards,
 * so each assertion checks the state at the moment its request ran.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Server.Tests;

/// <summary>
/// Contacts: one account issues a contact invite (/invites/create, scope contact), the other
/// consumes it, and both then list each other under /me/contacts; a blocked account cannot become
/// a contact again, and the list needs a session.
/// </summary>
public sealed class ContactRouteTests
{
    [Fact]
    public async Task A_consumed_contact_invite_lists_both_accounts_and_a_block_refuses_the_next_one()
    {
        // Each test disposes its own server, so no account, invite or contact carries over between
        // tests.
        await using var server = await RunningServer.StartAsync();
        var alice = await ShareLinkRouteTests.RegisterDeviceAsync(server, "alice", "alice-phone");
        var bob = await ShareLinkRouteTests.RegisterDeviceAsync(server, "bob", "bob-laptop");

        // Send sets Authorization per request and never on the client's defaults, so this plain
        // GET carries no session at all.
        using var anonymous = await server.Client.GetAsync("/me/contacts");
        // The inner await creates the invite with the issuer's session first, then the other
        // account consumes it with its own session and ids.
        using var consumed = await ConsumeAsync(server, bob, "bob", "bob-laptop", await CreateContactInviteAsync(server, alice, "alice-phone"));
        var aliceContacts = await ContactIdsAsync(server, alice);
        var bobContacts = await ContactIdsAsync(server, bob);
        // The block runs only after both lists are read, so those lists show the contact as it
        // stood before the block.
        using var blocked = await Send(server, HttpMethod.Post, "/me/contacts/bob/block", alice);
        // A fresh invite is created here, so the Conflict asserted below comes from the block and
        // not from reusing an already consumed invite.
        using var refused = await ConsumeAsync(server, bob, "bob", "bob-laptop", await CreateContactInviteAsync(server, alice, "alice-phone"));

        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.Equal(HttpStatusCode.OK, consumed.StatusCode);
        // Collection expressions compare element by element, so this also proves each list holds
        // exactly one entry.
        Assert.Equal(["bob"], aliceContacts);
        Assert.Equal(["alice"], bobContacts);
        Assert.Equal(HttpStatusCode.OK, blocked.StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
        // The error code is searched for in the raw body text, so only its presence matters and
        // not the JSON around it.
        Assert.Contains("contact_unavailable", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Removing_a_contact_id_that_names_no_account_answers_not_found()
    {
        await using var server = await RunningServer.StartAsync();
        var alice = await ShareLinkRouteTests.RegisterDeviceAsync(server, "alice", "alice-phone");

        // Only one account exists on this server, so this id can name no account and no contact.
        using var removed = await Send(server, HttpMethod.Delete, "/me/contacts/nobody-at-all", alice);

        Assert.Equal(HttpStatusCode.NotFound, removed.StatusCode);
        Assert.Contains("contact_not_found", await removed.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Returns the invite id from the JSON body and the secret from the fragment of the join URL,
    /// the pair ConsumeAsync needs.
    /// </summary>
    private static async Task<(string InviteId, string Secret)> CreateContactInviteAsync(RunningServer server, string accessToken, string deviceId)
    {
        using var created = await Send(server, HttpMethod.Post, "/invites/create", accessToken,
            new { scope = "contact", createdByDeviceId = deviceId, createdByDeviceName = deviceId });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        var invite = await created.Content.ReadFromJsonAsync<JsonElement>();
        var joinUrl = invite.GetProperty("joinUrl").GetString()!;
        // Takes the text between the secret marker and the next ampersand, then unescapes it. For
        // example, a URL ending in #secret=a%2Bb&x=1 yields a%2Bb, then a+b. A URL without the
        // marker makes the [1] index throw, which fails the test.
        var secret = Uri.UnescapeDataString(joinUrl.Split("#secret=")[1].Split('&')[0]);
        return (invite.GetProperty("inviteId").GetString()!, secret);
    }

    /// <summary>
    /// Sends the joining account's user and device ids with the invite, and expectScope repeats the
    /// contact scope the invite was created with.
    /// </summary>
    private static Task<HttpResponseMessage> ConsumeAsync(
        RunningServer server, string accessToken, string userId, string deviceId, (string InviteId, string Secret) invite) =>
        Send(server, HttpMethod.Post, "/invites/consume", accessToken, new
        {
            inviteId = invite.InviteId,
            inviteSecret = invite.Secret,
            expectScope = "contact",
            joiningUserId = userId,
            joiningDeviceId = deviceId,
            joiningDeviceName = deviceId,
            joiningPlatform = "linux",
            joiningPublicKey = "pk",
        });

    /// <summary>
    /// Asserts OK before parsing, so a refused list fails here with its status rather than as a
    /// missing property. The ids keep the order the server returned.
    /// </summary>
    private static async Task<string[]> ContactIdsAsync(RunningServer server, string accessToken)
    {
        using var listed = await Send(server, HttpMethod.Get, "/me/contacts", accessToken);
        Assert.Equal(HttpStatusCode.OK, listed.StatusCode);
        var body = await listed.Content.ReadFromJsonAsync<JsonElement>();
        return body.GetProperty("contacts").EnumerateArray()
            .Select(contact => contact.GetProperty("contactUserId").GetString()!)
            .ToArray();
    }

    /// <summary>
    /// Putting the bearer on the request rather than on the client lets one shared client switch
    /// accounts from call to call. Without a body the request gets no content at all.
    /// </summary>
    private static Task<HttpResponseMessage> Send(RunningServer server, HttpMethod method, string path, string accessToken, object? body = null)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (body is not null)
            request.Content = JsonContent.Create(body);
        return server.Client.SendAsync(request);
    }
}
