/*
 * Exercises the sync-check routes with several devices registered on one running server, each call
 * signed with that device's session through TestSessions.Authorized. The first test runs a whole
 * round in order: device a opens it, device b finds it pending and reports, a device of another
 * account is refused, and a reads back the status. The second test shows that consent gates an
 * automatic round twice. The opening device needs consent to start it, and a polling device that
 * never consented is not offered it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Server.Tests;

/// <summary>
/// A sync-check round between two devices of one account: the initiator opens it, the other
/// device finds it pending and reports (in the launcher's body), the initiator reads that report;
/// a device of another account can neither read nor report to it. An automatic round needs the
/// device's diagnostic consent (POST /diagnostics/consent, in the launcher's body).
/// </summary>
public sealed class SyncCheckRouteTests
{
    [Fact]
    public async Task A_round_opened_by_one_device_is_answered_by_the_other_and_read_back()
    {
        await using var server = await RunningServer.StartAsync();
        // a and b share one account, while stranger belongs to another and must be shut out of
        // their round.
        var a = await TestSessions.RegisterDeviceAsync(server, "check-user", "check-a");
        var b = await TestSessions.RegisterDeviceAsync(server, "check-user", "check-b");
        var stranger = await TestSessions.RegisterDeviceAsync(server, "check-other", "check-c");

        // A round with purpose "user" opens without any consent, unlike the "diagnostic-auto"
        // round in the next test.
        using var started = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/sync-check", a,
            new { folderIds = new[] { "folder-1" }, deep = false, purpose = "user" }));
        var startedText = await started.Content.ReadAsStringAsync();
        // The body text is kept so that a failing assertion shows the server's answer.
        Assert.True(started.IsSuccessStatusCode, startedText);
        var roundId = JsonDocument.Parse(startedText).RootElement.GetProperty("id").GetString();
        using var poll = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/sync-check/pending", b));
        // Assert.Single requires exactly one pending round for b, and its id must be the one a
        // just opened.
        var pending = Assert.Single((await poll.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("rounds").EnumerateArray());
        // b reports one folder with phase sent as "Idle", which is read back below as "idle".
        using var report = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, $"/sync-check/{roundId}/report", b,
            new { folders = new[] { new { folderId = "folder-1", digest = "abc", fileCount = 3, totalBytes = 30L, phase = "Idle", subscriptionEnabled = true } } }));
        // The stranger's report and status calls come after b's report, and both must be refused
        // with 403.
        using var foreignReport = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, $"/sync-check/{roundId}/report", stranger,
            new { folders = Array.Empty<object>() }));
        using var foreignStatus = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, $"/sync-check/{roundId}", stranger));
        using var status = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, $"/sync-check/{roundId}", a));
        var devices = (await status.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("devices").EnumerateArray().ToList();

        Assert.Equal(roundId, pending.GetProperty("id").GetString());
        Assert.True(report.IsSuccessStatusCode, await report.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Forbidden, foreignReport.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, foreignStatus.StatusCode);
        // Exactly one device entry may be marked reported, and it must be check-b.
        var reported = Assert.Single(devices, d => d.GetProperty("reported").GetBoolean());
        Assert.Equal("check-b", reported.GetProperty("deviceId").GetString());
        var folder = Assert.Single(reported.GetProperty("folders").EnumerateArray());
        Assert.Equal("abc", folder.GetProperty("digest").GetString());
        // The phase comes back lowercased, so "Idle" sent is "idle" returned.
        Assert.Equal("idle", folder.GetProperty("phase").GetString());
    }

    [Fact]
    public async Task An_automatic_round_is_refused_without_consent_and_accepted_once_the_device_consents()
    {
        await using var server = await RunningServer.StartAsync();
        var a = await TestSessions.RegisterDeviceAsync(server, "auto-user", "auto-a");
        var b = await TestSessions.RegisterDeviceAsync(server, "auto-user", "auto-b");
        // The same object is posted twice, so a's consent is the only change between the refused
        // call and the accepted one.
        var autoRound = new { folderIds = new[] { "folder-1" }, deep = false, purpose = "diagnostic-auto" };

        using var refused = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/sync-check", a, autoRound));
        // Only a grants consent; b is never asked, which is why b's poll below must come back
        // empty.
        using var consent = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/diagnostics/consent", a,
            new { scope = "outcome-diagnostics-v1", granted = true, capabilities = new[] { "auto-sync-check-v1", "outcome-diagnostics-v1" } }));
        using var accepted = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/sync-check", a, autoRound));
        using var poll = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/sync-check/pending", b));

        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.True(consent.IsSuccessStatusCode, await consent.Content.ReadAsStringAsync());
        Assert.True(accepted.IsSuccessStatusCode, await accepted.Content.ReadAsStringAsync());
        // Device B never consented: the automatic round is not offered to it.
        Assert.Empty((await poll.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("rounds").EnumerateArray());
    }
}
