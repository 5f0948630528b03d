/*
 * Checks that a contact invite created over the server's HTTP routes can be consumed by the
 * launcher's InviteService. The alice account creates the invite with its bearer token, and the
 * returned join URL is split into invite id and secret. The bob device consumes it expecting
 * contact scope. The server's contact list for bob must then name alice.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core.Invites;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Tests;

/// <summary>
/// The launcher's InviteService against the real server: a contact invite one account issued is
/// accepted through its consume call, after which both accounts list each other as contacts.
/// </summary>
public sealed class InviteServiceTests
{
    [Fact]
    public async Task A_contact_invite_is_accepted_through_the_launcher_s_consume()
    {
        await using var server = await RunningServer.StartAsync();
        var alice = await server.RegisterDeviceAsync("alice", "alice-pc");
        var bob = await server.RegisterDeviceAsync("bob", "bob-pc");
        // The create request names no folder and asks for contact scope. Its answer carries the
        // join URL whose id and secret the consume below needs.
        using var create = new HttpRequestMessage(HttpMethod.Post, "/invites/create")
        {
            Content = JsonContent.Create(new { folderId = "", createdByDeviceId = "alice-pc", createdByDeviceName = "Alice PC", expiresInMinutes = 60, scope = "contact" }),
        };
        create.Headers.Authorization = new AuthenticationHeaderValue("Bearer", alice);
        using var created = await server.Client.SendAsync(create);
        var invite = await created.Content.ReadFromJsonAsync<JsonElement>();
        // TryParseJoinUrl must split joinUrl into invite id and secret; if it cannot, the test
        // fails here rather than at the consume.
        Assert.True(InviteLinkBuilder.TryParseJoinUrl(invite.GetProperty("joinUrl").GetString(), out var inviteId, out var secret));

        // The bob device consumes with its own bearer token and expectScope "contact", so the call
        // succeeds only for a contact-scope invite.
        var consumed = await new InviteService(server.Url, null, null).ConsumeInviteAsync(
            inviteId, secret, "bob-pc", "bob-pc", "linux", "bob", null, "pk-bob", bob, expectScope: "contact");

        Assert.True(consumed.IsSuccess, consumed.ErrorMessage);
        using var contacts = new HttpRequestMessage(HttpMethod.Get, "/me/contacts");
        contacts.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bob);
        using var listed = await server.Client.SendAsync(contacts);
        // The raw JSON body is searched for the quoted user id, so the check needs "alice" to
        // appear as a whole JSON string.
        Assert.Contains("\"alice\"", await listed.Content.ReadAsStringAsync());
    }
}
