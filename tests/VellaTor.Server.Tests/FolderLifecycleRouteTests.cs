/*
 * Runs the folder lifecycle routes on a folder shared between two accounts. ShareFolderAsync
 * builds that setup with the operator token and returns each account's bearer token. UploadAsync
 * creates an upload session, sends one chunk and completes it. Folder, Delete, ListFoldersAsync
 * and ReadAsync build and send the requests, with the bearer and, for folder-scoped routes, the
 * X-Folder-Id header. Each test gets a fresh server, so checks on the staged directory see only
 * this test's upload.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VellaTor.Server.Tests;

/// <summary>
/// The folder calls of the launcher's FolderSubscriptionClient (deletion impact, delete for
/// everyone with the confirmed revision as If-Match, reset, a device's subscription, the default
/// scope through PATCH /folders/{id}) and of the agent (peer state, upload-satisfied), on a folder
/// an owner shares with an accepted member.
/// </summary>
public sealed class FolderLifecycleRouteTests
{
    [Fact]
    public async Task Deleting_with_the_confirmed_impact_removes_the_folder_for_every_member()
    {
        await using var server = await RunningServer.StartAsync();
        var (owner, member) = await ShareFolderAsync(server);
        await UploadAsync(server, owner, "a.txt", "alpha");

        // The owner reads the preview first, and its revision is the value each delete below sends
        // in If-Match.
        var impact = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/folders/f1/deletion-impact", owner));
        var preview = await impact.Content.ReadFromJsonAsync<JsonElement>();
        // The member sends the correct revision and is still refused, so this refusal depends on
        // role and not on the revision.
        using var byMember = await server.Client.SendAsync(Delete(member, preview.GetProperty("revision").GetString()!));
        // A revision that does not match gives Conflict and leaves the folder in place for the
        // owner's next delete.
        using var stale = await server.Client.SendAsync(Delete(owner, "stale"));
        using var deleted = await server.Client.SendAsync(Delete(owner, preview.GetProperty("revision").GetString()!));

        // The preview counts one active account besides the owner, the member accepted in setup.
        Assert.Equal(1, preview.GetProperty("activeExternalAccountCount").GetInt32());
        Assert.Equal(HttpStatusCode.Forbidden, byMember.StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        Assert.True(deleted.IsSuccessStatusCode, await deleted.Content.ReadAsStringAsync());
        Assert.DoesNotContain("f1", await ListFoldersAsync(server, owner));
        Assert.DoesNotContain("f1", await ListFoldersAsync(server, member));
        // After the delete, the uploaded payload is also gone from the staged directory.
        Assert.Empty(Directory.GetFiles(Path.Combine(server.StorageRoot, "staged")));
    }

    [Fact]
    public async Task An_owner_reset_empties_the_folder_and_keeps_it()
    {
        await using var server = await RunningServer.StartAsync();
        var (owner, member) = await ShareFolderAsync(server);
        await UploadAsync(server, owner, "a.txt", "alpha");

        // The member's reset is tried first and refused, so the upload is still there for the
        // owner's reset.
        using var byMember = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/folders/f1/reset", member));
        using var reset = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/folders/f1/reset", owner));

        Assert.Equal(HttpStatusCode.Forbidden, byMember.StatusCode);
        Assert.True(reset.IsSuccessStatusCode, await reset.Content.ReadAsStringAsync());
        // After the reset the folder's file list is an empty array, yet the folder still appears
        // in the member's folder list.
        Assert.Equal("[]", await ReadAsync(server, Folder(owner, "/files")));
        Assert.Contains("f1", await ListFoldersAsync(server, member));
    }

    [Fact]
    public async Task A_device_subscription_and_the_default_scope_set_by_the_owner_read_back()
    {
        await using var server = await RunningServer.StartAsync();
        var (owner, member) = await ShareFolderAsync(server);

        using var subscribe = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Put, "/folders/f1/subscriptions/owner-device", owner, new { enabled = false }));
        using var scope = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Patch, "/folders/f1", owner, new { defaultScope = "selected" }));
        // The member's PATCH is Forbidden, so the default scope read back below is still the
        // owner's value.
        using var scopeByMember = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Patch, "/folders/f1", member, new { defaultScope = "all_devices" }));
        var roster = await (await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/folders/f1/subscriptions", owner))).Content.ReadFromJsonAsync<JsonElement>();

        Assert.True(subscribe.IsSuccessStatusCode, await subscribe.Content.ReadAsStringAsync());
        Assert.True(scope.IsSuccessStatusCode, await scope.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Forbidden, scopeByMember.StatusCode);
        Assert.Equal("selected", roster.GetProperty("defaultScope").GetString());
        // The roster holds a single device, which reports as not subscribed after the owner's PUT
        // above.
        Assert.False(Assert.Single(roster.GetProperty("devices").EnumerateArray()).GetProperty("isSubscribed").GetBoolean());
    }

    [Fact]
    public async Task The_peer_state_counts_the_other_devices_that_sync_the_folder()
    {
        await using var server = await RunningServer.StartAsync();
        var (owner, member) = await ShareFolderAsync(server);

        // When read by the owner, the member's device is the one enabled peer.
        var shared = JsonDocument.Parse(await ReadAsync(server, Folder(owner, "/folders/f1/peer-state"))).RootElement;
        // The member turns off its own device's subscription, after which the owner sees no
        // enabled peer.
        using var off = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Put, "/folders/f1/subscriptions/member-device", member, new { enabled = false }));
        var alone = JsonDocument.Parse(await ReadAsync(server, Folder(owner, "/folders/f1/peer-state"))).RootElement;

        Assert.Equal(1, shared.GetProperty("enabledPeerCount").GetInt32());
        Assert.True(shared.GetProperty("hasEnabledPeers").GetBoolean());
        Assert.False(alone.GetProperty("hasEnabledPeers").GetBoolean());
    }

    [Fact]
    public async Task A_head_whose_payload_is_gone_needs_a_restage()
    {
        await using var server = await RunningServer.StartAsync();
        var (owner, _) = await ShareFolderAsync(server);
        var record = await UploadAsync(server, owner, "a.txt", "alpha");
        // Version 1 is the version the single upload produced, and the query names its record and
        // path.
        var query = $"/files/upload-satisfied?recordId={record.GetProperty("id").GetString()}&relativePath=a.txt&version=1";

        var satisfied = JsonDocument.Parse(await ReadAsync(server, Folder(owner, query))).RootElement;
        // Deletes the stored payload behind the head while the record stays, so the same query now
        // finds a head whose bytes are missing.
        File.Delete(Path.Combine(server.StorageRoot, "staged", record.GetProperty("storedFileName").GetString()!));
        using var gone = await server.Client.SendAsync(Folder(owner, query));
        using var listing = new HttpRequestMessage(HttpMethod.Get, "/api/transfers/restage-needed");
        // The restage list is read with the operator token rather than a device session.
        listing.Headers.Add("X-Api-Token", "dev-token");
        using var restage = await server.Client.SendAsync(listing);

        Assert.Equal("satisfied", satisfied.GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.Conflict, gone.StatusCode);
        Assert.Contains("restage_required", await gone.Content.ReadAsStringAsync());
        // The raw JSON text is searched, so this depends on compact camelCase output with no
        // spaces around the colon.
        Assert.Contains("\"relativePath\":\"a.txt\"", await restage.Content.ReadAsStringAsync());
    }

    /// <summary>Owner and member accounts with one device each that keeps full folders; the owner's folder f1, which the member accepted.</summary>
    private static async Task<(string Owner, string Member)> ShareFolderAsync(RunningServer server)
    {
        // Index 0 is the owner's token and index 1 the member's, matching the loop order.
        var tokens = new List<string>();
        foreach (var user in new[] { "owner", "member" })
        {
            await TestSessions.OperatorPostAsync(server, "/users/upsert", new { userId = user, email = user + "@local.vellator", displayName = user });
            var registered = await TestSessions.OperatorPostAsync(server, "/devices/register", new
            {
                deviceId = user + "-device", userId = user, deviceName = user, platform = "linux", publicKey = "pk-" + user, fullFolderSyncSupported = true
            });
            tokens.Add(JsonDocument.Parse(registered).RootElement.GetProperty("accessToken").GetString()!);
        }
        await TestSessions.OperatorPostAsync(server, "/folders/create", new { folderId = "f1", userId = "owner", displayName = "Shared", sourceDeviceId = "owner-device" });
        // The member is added with the operator token but joins only when its own session accepts,
        // below.
        await TestSessions.OperatorPostAsync(server, "/folders/f1/members", new { userId = "member", role = "member" });
        using var accepted = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/folders/f1/members/member/accept", tokens[1], new { }));
        Assert.True(accepted.IsSuccessStatusCode, await accepted.Content.ReadAsStringAsync());
        return (tokens[0], tokens[1]);
    }

    /// <summary>One file uploaded in one chunk by the owner's device, as the agent sends it; its record.</summary>
    private static async Task<JsonElement> UploadAsync(RunningServer server, string token, string path, string text)
    {
        var content = Encoding.UTF8.GetBytes(text);
        // Every upload request gets the folder header through Folder.
        var create = Folder(token, "/upload-sessions", HttpMethod.Post);
        create.Content = JsonContent.Create(new
        {
            operationId = Guid.NewGuid().ToString("N"), relativePath = path, originalFileName = path,
            contentHash = Convert.ToHexString(SHA256.HashData(content)), sizeBytes = (long)content.Length, chunkSizeBytes = 1024L
        });
        using var created = await server.Client.SendAsync(create);
        var sessionId = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("sessionId").GetString();
        var chunk = Folder(token, $"/upload-sessions/{sessionId}/chunks/0", HttpMethod.Put);
        chunk.Content = new ByteArrayContent(content);
        // The chunk goes as raw octet-stream, with X-Chunk-Sha256 equal to the file hash, because
        // one chunk holds the whole file.
        chunk.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        chunk.Headers.Add("X-Chunk-Sha256", Convert.ToHexString(SHA256.HashData(content)));
        // The chunk response is disposed unchecked. A failed chunk shows up as a failed completion
        // below.
        using var put = await server.Client.SendAsync(chunk);
        using var complete = await server.Client.SendAsync(Folder(token, $"/upload-sessions/{sessionId}/complete", HttpMethod.Post));
        Assert.True(complete.IsSuccessStatusCode, await complete.Content.ReadAsStringAsync());
        return await complete.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// The method defaults to GET, and the folder header is always f1, the only folder these tests
    /// create.
    /// </summary>
    private static HttpRequestMessage Folder(string token, string path, HttpMethod? method = null)
    {
        var request = TestSessions.Authorized(method ?? HttpMethod.Get, path, token);
        request.Headers.Add("X-Folder-Id", "f1");
        return request;
    }

    private static HttpRequestMessage Delete(string token, string revision)
    {
        var request = TestSessions.Authorized(HttpMethod.Delete, "/folders/f1", token);
        // The revision is wrapped in double quotes, the entity-tag form that If-Match uses, and is
        // added without header validation.
        request.Headers.TryAddWithoutValidation("If-Match", "\"" + revision + "\"");
        return request;
    }

    private static Task<string> ListFoldersAsync(RunningServer server, string token) =>
        ReadAsync(server, TestSessions.Authorized(HttpMethod.Get, "/folders", token));

    /// <summary>
    /// Returns the body text whatever the status. Callers that need the status send the request
    /// themselves.
    /// </summary>
    private static async Task<string> ReadAsync(RunningServer server, HttpRequestMessage request)
    {
        using var response = await server.Client.SendAsync(request);
        return await response.Content.ReadAsStringAsync();
    }
}
