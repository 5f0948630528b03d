/*
 * Drives a running server over HTTP to check folder membership rules. Each test starts its own
 * server, registers an owner device and a member device, and creates the shared folder through
 * operator calls before any user-token request is sent. The first test sends all of its requests
 * in order and only then asserts, so each request sees the state left by the ones before it. The
 * second test joins the member twice through e-mail-addressed invites, with a leave in between,
 * and carries the member's token forward because each consume replaces it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Server.Tests;

/// <summary>
/// The folder roster and member removal the launcher calls: a member may leave but not remove the
/// owner; the owner may remove a member, who then no longer reads the roster.
/// </summary>
public sealed class FolderMembershipRouteTests
{
    [Fact]
    public async Task A_member_cannot_remove_the_owner_and_the_owner_can_remove_a_member()
    {
        // Disposed asynchronously when the test ends, so each test gets a fresh server with no
        // folders or memberships left over from another test.
        await using var server = await RunningServer.StartAsync();
        // Both registrations return bearer tokens for the requests below; the owner's device id is
        // what the subscriptions body is later checked to contain.
        var ownerToken = await TestSessions.RegisterDeviceAsync(server, "owner", "device-owner");
        var memberToken = await TestSessions.RegisterDeviceAsync(server, "member", "device-member");
        // The operator creates the folder with the owner as its user and then adds the member with
        // the member role; both calls must come before the token calls, since membership decides
        // every outcome asserted below.
        await TestSessions.OperatorPostAsync(server, "/folders/create", new { folderId = "f-shared", userId = "owner", displayName = "Shared" });
        await TestSessions.OperatorPostAsync(server, "/folders/f-shared/members", new { userId = "member", role = "member" });

        using var subscriptions = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/folders/f-shared/subscriptions", ownerToken));
        using var roster = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/folders/f-shared/members", memberToken));
        // The body is read straight away because the later removal changes what the member may
        // read.
        var rosterText = await roster.Content.ReadAsStringAsync();
        // The member targets the owner's entry and is expected to get Forbidden, so the owner
        // still holds the folder when it makes the next removal.
        using var removeOwner = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Delete, "/folders/f-shared/members/owner", memberToken));
        using var removeMember = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Delete, "/folders/f-shared/members/member", ownerToken));
        // Same request and same member token as before; after the removal it must not succeed, and
        // the test accepts any error status.
        using var rosterAfter = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/folders/f-shared/members", memberToken));
        // Sent with no Authorization header at all, so the expected Unauthorized comes from
        // missing credentials rather than from missing membership.
        using var anonymous = await server.Client.GetAsync("/folders/f-shared/members");

        Assert.Equal(HttpStatusCode.OK, subscriptions.StatusCode);
        Assert.Contains("device-owner", await subscriptions.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, roster.StatusCode);
        // Only a substring of the body is checked, not the roster's structure.
        Assert.Contains("member", rosterText);
        Assert.Equal(HttpStatusCode.Forbidden, removeOwner.StatusCode);
        // IsSuccessStatusCode accepts any 2xx code, and the body becomes the failure message.
        Assert.True(removeMember.IsSuccessStatusCode, await removeMember.Content.ReadAsStringAsync());
        Assert.False(rosterAfter.IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
    }

    [Fact]
    public async Task A_link_addressed_to_an_accounts_email_joins_it_and_a_later_link_joins_it_again()
    {
        await using var server = await RunningServer.StartAsync();
        var ownerToken = await TestSessions.RegisterDeviceAsync(server, "owner", "device-owner");
        var memberToken = await TestSessions.RegisterDeviceAsync(server, "member", "device-member");
        // The folder is created with no member added, so the member can join only through the
        // invites below.
        await TestSessions.OperatorPostAsync(server, "/folders/create", new { folderId = "f-shared", userId = "owner", displayName = "Shared" });

        // The member's contacts poll turns the e-mail-addressed invite into a pending membership
        // before the link is consumed, as the member's window does.
        async Task<HttpResponseMessage> JoinByEmailLinkAsync()
        {
            // Created with the owner's token and addressed by e-mail rather than by user id.
            using var created = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/invites/create", ownerToken,
                new { folderId = "f-shared", createdByDeviceId = "device-owner", createdByDeviceName = "device-owner", email = "member@local.vellator" }));
            // The response gives the invite id and a joinUrl whose fragment carries the secret
            // after #secret=.
            var invite = await created.Content.ReadFromJsonAsync<JsonElement>();
            (await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/me/contacts", memberToken))).Dispose();
            // The secret is the text after #secret=, unescaped so percent-encoded characters are
            // restored; for example ab%2Bc becomes ab+c.
            using var consumed = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/invites/consume", memberToken, new
            {
                inviteId = invite.GetProperty("inviteId").GetString(),
                inviteSecret = Uri.UnescapeDataString(invite.GetProperty("joinUrl").GetString()!.Split("#secret=")[1]),
                joiningUserId = "member", joiningDeviceId = "device-member", joiningDeviceName = "device-member", joiningPlatform = "linux", joiningPublicKey = "pk-device-member",
            }));
            // Read once so the same text serves as the assertion message and as the source of the
            // new token.
            var consumedText = await consumed.Content.ReadAsStringAsync();
            Assert.True(consumed.IsSuccessStatusCode, consumedText);
            // The consume replaces the device's session; the member goes on with the new one.
            memberToken = JsonDocument.Parse(consumedText).RootElement.GetProperty("device").GetProperty("accessToken").GetString()!;
            // Accept runs after consume and uses the token the consume returned; the caller owns
            // the response and disposes it.
            return await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/folders/f-shared/members/member/accept", memberToken, new { }));
        }

        using var first = await JoinByEmailLinkAsync();
        // The member leaves by deleting its own entry, using the token the first join produced.
        using var left = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Delete, "/folders/f-shared/members/member", memberToken));
        // A second e-mail invite for the same account, expected to succeed even though the member
        // already joined once and then left.
        using var second = await JoinByEmailLinkAsync();

        Assert.True(first.IsSuccessStatusCode, await first.Content.ReadAsStringAsync());
        Assert.True(left.IsSuccessStatusCode, await left.Content.ReadAsStringAsync());
        Assert.True(second.IsSuccessStatusCode, await second.Content.ReadAsStringAsync());
    }
}
