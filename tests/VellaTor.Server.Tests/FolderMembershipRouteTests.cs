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
        await using var server = await RunningServer.StartAsync();
        var ownerToken = await TestSessions.RegisterDeviceAsync(server, "owner", "device-owner");
        var memberToken = await TestSessions.RegisterDeviceAsync(server, "member", "device-member");
        await TestSessions.OperatorPostAsync(server, "/folders/create", new { folderId = "f-shared", userId = "owner", displayName = "Shared" });
        await TestSessions.OperatorPostAsync(server, "/folders/f-shared/members", new { userId = "member", role = "member" });

        using var subscriptions = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/folders/f-shared/subscriptions", ownerToken));
        using var roster = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/folders/f-shared/members", memberToken));
        var rosterText = await roster.Content.ReadAsStringAsync();
        using var removeOwner = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Delete, "/folders/f-shared/members/owner", memberToken));
        using var removeMember = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Delete, "/folders/f-shared/members/member", ownerToken));
        using var rosterAfter = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/folders/f-shared/members", memberToken));
        using var anonymous = await server.Client.GetAsync("/folders/f-shared/members");

        Assert.Equal(HttpStatusCode.OK, subscriptions.StatusCode);
        Assert.Contains("device-owner", await subscriptions.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, roster.StatusCode);
        Assert.Contains("member", rosterText);
        Assert.Equal(HttpStatusCode.Forbidden, removeOwner.StatusCode);
        Assert.True(removeMember.IsSuccessStatusCode, await removeMember.Content.ReadAsStringAsync());
        Assert.False(rosterAfter.IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
    }
}
