/*
 * Exercises the server routes the launcher calls, each test on its own server: device join
 * requests created by consuming an account-scope invite, a clipboard event addressed to one
 * device, and diagnostics outcome reporting gated by consent. AccountInviteAsync registers the
 * owner, creates folder f1 and an account invite, and returns the owner's token with the join URL.
 * ConsumeAsync then consumes that URL with no token as device edv_new and returns the join
 * request. The join request is read back with its poll secret as the bearer token. ReadAsync sends
 * a request and returns its body as text, disposing the response.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server.Tests;

/// <summary>
/// Launcher calls in the launcher's bodies: the invite's folder-key envelope and the joining
/// device's poll of its join request by id and its cancel, a targeted clipboard event's delivery, its place in the
/// transfers screen's clipboard history and its deletion,
/// and an operation outcome reported and read back by its episode.
/// </summary>
public sealed class LauncherCallRouteTests
{
    [Fact]
    public async Task A_join_request_reads_back_by_id_pending_then_approved_with_the_envelope_the_issuer_set()
    {
        await using var server = await RunningServer.StartAsync();
        var (owner, joinUrl) = await AccountInviteAsync(server);
        // The invite id is the join URL's path with its slashes trimmed; the #secret= fragment is
        // not part of AbsolutePath, so a URL ending in /abc#secret=s gives abc.
        var inviteId = new Uri(joinUrl).AbsolutePath.Trim('/');
        // The owner stores the folder-key envelope on the invite before any join request exists;
        // the approved poll must later return this same ciphertext.
        using var envelope = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Put, $"/invites/{inviteId}/envelope", owner,
            new { ciphertext = "Y2lwaGVy", nonce = "bm9uY2U=" }));
        var request = await ConsumeAsync(server, joinUrl);
        var path = "/device-join-requests/" + request.GetProperty("joinRequestId").GetString();
        // The poll secret is the only credential used for this join request's own route.
        var pollToken = request.GetProperty("pollSecret").GetString()!;

        // Read before the owner decides, so the status is still pending.
        var pending = await ReadAsync(server, TestSessions.Authorized(HttpMethod.Get, path, pollToken));
        // The owner approves with its account token on the request's decide route.
        using var approve = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, path + "/decide", owner, new { decision = "approve" }));
        // After approval the same poll returns the envelope's ciphertext and a session for the
        // joining device edv_new.
        var approved = JsonDocument.Parse(await ReadAsync(server, TestSessions.Authorized(HttpMethod.Get, path, pollToken))).RootElement;
        // Any other bearer value is expected to give NotFound rather than Unauthorized.
        using var wrongToken = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, path, "not-the-poll-token"));

        Assert.True(envelope.IsSuccessStatusCode, await envelope.Content.ReadAsStringAsync());
        // A raw substring check on the JSON text, so it depends on the serializer writing no space
        // around the colon.
        Assert.Contains("\"status\":\"pending\"", pending);
        Assert.True(approve.IsSuccessStatusCode, await approve.Content.ReadAsStringAsync());
        Assert.Equal("approved", approved.GetProperty("status").GetString());
        Assert.Equal("Y2lwaGVy", approved.GetProperty("folderKeyCiphertext").GetString());
        Assert.Equal("edv_new", approved.GetProperty("session").GetProperty("deviceId").GetString());
        Assert.Equal(HttpStatusCode.NotFound, wrongToken.StatusCode);
    }

    [Fact]
    public async Task A_join_request_cancelled_by_its_device_is_gone_from_the_owners_list()
    {
        await using var server = await RunningServer.StartAsync();
        var (owner, joinUrl) = await AccountInviteAsync(server);
        var request = await ConsumeAsync(server, joinUrl);
        var id = request.GetProperty("joinRequestId").GetString()!;
        // The owner's pending list, read before the cancel so it should contain the new request.
        var listed = await ReadAsync(server, TestSessions.Authorized(HttpMethod.Get, "/device-join-requests?status=pending", owner));

        // As the launcher's CancelWaitingForApprovalAsync sends it through InviteService.CancelJoinRequestAsync.
        using var cancelled = await server.Client.PostAsJsonAsync($"/device-join-requests/{id}/cancel",
            new { device_id = "edv_new", poll_token = request.GetProperty("pollSecret").GetString() });
        // Same pending query after the cancel; the id must be gone from it.
        var after = await ReadAsync(server, TestSessions.Authorized(HttpMethod.Get, "/device-join-requests?status=pending", owner));

        Assert.Contains(id, listed);
        Assert.True(cancelled.IsSuccessStatusCode, await cancelled.Content.ReadAsStringAsync());
        Assert.DoesNotContain(id, after);
    }

    [Fact]
    public async Task A_targeted_clipboard_event_reports_its_delivery_until_applied_and_can_be_deleted()
    {
        await using var server = await RunningServer.StartAsync();
        var desk = await TestSessions.RegisterDeviceAsync(server, "u1", "desk");
        // Both devices belong to user u1, so the desk can address the laptop directly.
        var laptop = await TestSessions.RegisterDeviceAsync(server, "u1", "laptop");
        // Clipboard is switched on for both devices before publishing; these responses are not
        // checked, and the assertions below rely on the calls having taken effect.
        foreach (var (device, token) in new[] { ("desk", desk), ("laptop", laptop) })
            await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Put, $"/devices/{device}/clipboard", token, new { enabled = true }));
        // Published by the desk and addressed only to the laptop through recipientDeviceIds.
        using var published = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/clipboard", desk, new
        {
            text = "hi", originPlatform = "linux", originDeviceId = "desk", contentType = "text/plain", payloadBase64 = "",
            recipientDeviceIds = new[] { "laptop" }
        }));
        // The numeric event id is reused in the paths and the apply body below.
        var eventId = (await published.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt64();

        // The sender reads the laptop's delivery before the apply, so both applied and expired are
        // expected to be false.
        var waiting = JsonDocument.Parse(await ReadAsync(server, TestSessions.Authorized(HttpMethod.Get, $"/clipboard/{eventId}/delivery/laptop", desk))).RootElement;
        // The laptop reports applying the event; the plain eventId member keeps the JSON property
        // name eventId.
        using var applied = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/clipboard/applied", laptop, new
        {
            eventId, receiverPlatform = "linux", receiverDeviceId = "laptop", contentType = "text/plain", appliedFormat = "plain"
        }));
        // Same delivery read after the apply, which should now show applied with the reported
        // format plain.
        var delivered = JsonDocument.Parse(await ReadAsync(server, TestSessions.Authorized(HttpMethod.Get, $"/clipboard/{eventId}/delivery/laptop", desk))).RootElement;
        // The desk was never a recipient, so its delivery record is expected to be NotFound.
        using var notTargeted = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, $"/clipboard/{eventId}/delivery/desk", desk));
        // The transfers screen's clipboard history, as MainWindow.RemoveContactAndLoadTransfers asks it through ManualFilesApiUrls.
        var history = JsonDocument.Parse(await ReadAsync(server, TestSessions.Authorized(HttpMethod.Get, "/manual-files/records/received/desk", desk))).RootElement;
        // The sender deletes the event; afterwards even the recipient's read returns NotFound.
        using var deleted = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Delete, $"/clipboard/{eventId}", desk));
        using var afterDelete = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, $"/clipboard/{eventId}", laptop));

        Assert.False(waiting.GetProperty("applied").GetBoolean());
        Assert.False(waiting.GetProperty("expired").GetBoolean());
        Assert.True(applied.IsSuccessStatusCode, await applied.Content.ReadAsStringAsync());
        Assert.True(delivered.GetProperty("applied").GetBoolean());
        Assert.Equal("plain", delivered.GetProperty("appliedFormat").GetString());
        Assert.Equal(HttpStatusCode.NotFound, notTargeted.StatusCode);
        Assert.Equal(eventId, Assert.Single(history.GetProperty("events").EnumerateArray()).GetProperty("id").GetInt64());
        Assert.Equal("laptop", Assert.Single(history.GetProperty("applies").EnumerateArray()).GetProperty("receiverDeviceId").GetString());
        Assert.True(deleted.IsSuccessStatusCode, await deleted.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, afterDelete.StatusCode);
    }

    [Fact]
    public async Task An_operation_outcome_reported_with_consent_reads_back_by_its_episode()
    {
        await using var server = await RunningServer.StartAsync();
        var token = await TestSessions.RegisterDeviceAsync(server, "u1", "desk");
        // As SyncCheckService.PublishOutcomeAsync builds it for a divergent round.
        var outcome = new OperationOutcome(1, Guid.NewGuid().ToString("N"), "round-1", OperationKind.SyncCheck, OperationStage.Aborting,
            OperationOutcomeState.Unresolved, "sync_check_divergence", DateTimeOffset.UtcNow.Ticks, DateTimeOffset.UtcNow, null, null,
            "launcher", "1.0.0", null, "Unix", "https", new[] { "auto-sync-check-v1", "outcome-diagnostics-v1" }, OperationEligibility.None,
            EvidenceOrigin.DevicePush, 1, null, null, null, null, null, null, null, "round-1");

        // The first report is sent before any consent and is expected to be Forbidden; the same
        // outcome is sent again after consent.
        using var refused = await server.Client.SendAsync(Report(token, outcome));
        // The consent response is not checked; the later report succeeding shows it took effect.
        await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/diagnostics/consent", token,
            new { scope = "outcome-diagnostics-v1", granted = true, capabilities = new[] { "auto-sync-check-v1", "outcome-diagnostics-v1" } }));
        using var reported = await server.Client.SendAsync(Report(token, outcome));
        // The report returns the episode id used to read the outcome back.
        var episodeId = (await reported.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("episodeId").GetString();
        using var episode = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/diagnostics/outcomes/" + episodeId, token));

        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.True(reported.IsSuccessStatusCode, await reported.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, episode.StatusCode);
        Assert.Contains("sync_check_divergence", await episode.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// A fresh message is built for every report, because HttpClient will not send the same
    /// HttpRequestMessage twice.
    /// </summary>
    private static HttpRequestMessage Report(string token, OperationOutcome outcome)
    {
        var request = TestSessions.Authorized(HttpMethod.Post, "/diagnostics/outcomes", token);
        // Serialized with OperationOutcome's own JsonOptions rather than JsonContent's default
        // options.
        request.Content = JsonContent.Create(outcome, options: OperationOutcome.JsonOptions);
        return request;
    }

    /// <summary>The owner's device link (an account-scope invite to its folder f1) and the owner's token.</summary>
    private static async Task<(string Owner, string JoinUrl)> AccountInviteAsync(RunningServer server)
    {
        var owner = await TestSessions.RegisterDeviceAsync(server, "owner", "owner-device");
        await TestSessions.OperatorPostAsync(server, "/folders/create", new { folderId = "f1", userId = "owner", displayName = "f1" });
        // scope account makes this an invite for the owner's new devices, not a folder invite sent
        // to another user.
        using var created = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/invites/create", owner,
            new { folderId = "f1", createdByDeviceId = "owner-device", createdByDeviceName = "owner-device", scope = "account" }));
        return (owner, (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("joinUrl").GetString()!);
    }

    /// <summary>A new device "edv_new" consumes the link: its join request waits for the owner.</summary>
    private static async Task<JsonElement> ConsumeAsync(RunningServer server, string joinUrl)
    {
        // Sent with no token, since the joining device has no session yet.
        using var consumed = await server.Client.PostAsJsonAsync("/invites/consume", new
        {
            inviteId = new Uri(joinUrl).AbsolutePath.Trim('/'), inviteSecret = joinUrl.Split("#secret=")[1].Split('&')[0],
            joiningDeviceId = "edv_new", joiningDeviceName = "new", joiningPlatform = "linux", joiningPublicKey = "pk-new"
        });
        // The status is not checked; a failed consume shows up when callers read joinRequestId.
        return await consumed.Content.ReadFromJsonAsync<JsonElement>();
    }

    private static async Task<string> ReadAsync(RunningServer server, HttpRequestMessage request)
    {
        using var response = await server.Client.SendAsync(request);
        return await response.Content.ReadAsStringAsync();
    }
}
