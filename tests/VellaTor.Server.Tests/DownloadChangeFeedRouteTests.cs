/*
 * Checks the read side of a synced file. UploadAsync creates an account, a folder and a device
 * with the operator token, then switches the shared client to that device's bearer and folder
 * headers. It uploads one file in a single chunk and returns the record id. The tests then read
 * the change feed and the blob through that same client, whose default headers now carry the
 * session and folder. Each test starts its own server, so the feed holds only this one upload.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VellaTor.Server.Tests;

/// <summary>
/// What another device of the folder reads after an upload: GET /api/changes lists the file's
/// event and GET /blobs/{id} answers its bytes, whole or one byte range.
/// </summary>
public sealed class DownloadChangeFeedRouteTests
{
    /// <summary>
    /// The text is ASCII, so its 43 UTF-8 bytes match its characters one to one. The range test
    /// relies on this when it reads the slice as a string, and 43 bytes fit in one 1024-byte chunk.
    /// </summary>
    private static readonly byte[] Content = Encoding.UTF8.GetBytes("0123456789 bytes the other device downloads");

    [Fact]
    public async Task An_uploaded_file_is_in_the_change_feed_and_its_blob_answers_its_bytes()
    {
        await using var server = await RunningServer.StartAsync();
        var recordId = await UploadAsync(server.Client);

        // A since of 0 reads from the start of the feed, and a limit of 40 leaves room well beyond
        // the single event this test creates.
        using var feedRequest = new HttpRequestMessage(HttpMethod.Get, "/api/changes?since=0&limit=40");
        feedRequest.Headers.Add("X-Device-Id", "device-dl-1");
        using var feedResponse = await server.Client.SendAsync(feedRequest);
        var feed = await feedResponse.Content.ReadFromJsonAsync<JsonElement>();
        // No Range header is sent, so the whole payload must come back equal to Content.
        var bytes = await server.Client.GetByteArrayAsync("/blobs/" + recordId);

        var change = Assert.Single(feed.GetProperty("events").EnumerateArray());
        Assert.Equal(recordId, change.GetProperty("recordId").GetString());
        Assert.Equal("docs/a.txt", change.GetProperty("relativePath").GetString());
        // With a single event, the cursor returned equals that event's id.
        Assert.Equal(change.GetProperty("eventId").GetInt64(), feed.GetProperty("nextCursor").GetInt64());
        Assert.Equal(Content, bytes);
    }

    [Fact]
    public async Task A_range_answers_206_with_its_slice_and_an_unknown_id_is_not_found()
    {
        await using var server = await RunningServer.StartAsync();
        var recordId = await UploadAsync(server.Client);

        using var ranged = new HttpRequestMessage(HttpMethod.Get, "/blobs/" + recordId);
        // Range bounds are inclusive, so bytes=3-6 covers four bytes, Content[3] through
        // Content[6], which spell "3456".
        ranged.Headers.Range = new RangeHeaderValue(3, 6);
        using var partial = await server.Client.SendAsync(ranged);
        using var unknown = await server.Client.GetAsync("/blobs/no-such-record");

        Assert.Equal(HttpStatusCode.PartialContent, partial.StatusCode);
        Assert.Equal("3456", await partial.Content.ReadAsStringAsync());
        // Content-Range repeats the inclusive bounds and the full length, here bytes 3-6/43.
        Assert.Equal($"bytes 3-6/{Content.Length}", partial.Content.Headers.ContentRange!.ToString());
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    /// <summary>User u1, folder f1 and device device-dl-1 signed in (bearer and folder on every request), then one upload session of <see cref="Content"/>.</summary>
    private static async Task<string> UploadAsync(HttpClient client)
    {
        // The operator token is used only for the setup calls and is removed once the device has
        // its own session.
        client.DefaultRequestHeaders.Add("X-Api-Token", "dev-token");
        (await client.PostAsJsonAsync("/users/upsert", new { userId = "u1", email = "u1@local.vellator", displayName = "u1" })).Dispose();
        (await client.PostAsJsonAsync("/folders/create", new { folderId = "f1", userId = "u1", displayName = "f1", sourceDeviceId = "device-dl-1" })).Dispose();
        using var registered = await client.PostAsJsonAsync("/devices/register",
            new { deviceId = "device-dl-1", userId = "u1", deviceName = "box", platform = "linux", publicKey = "pk" });
        // Registration answers the device's access token, which then replaces the operator token
        // on the client.
        var accessToken = (await registered.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString();
        client.DefaultRequestHeaders.Remove("X-Api-Token");
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // From here on, every request on this client carries the bearer and folder f1, including
        // the tests' feed and blob reads.
        client.DefaultRequestHeaders.Add("X-Folder-Id", "f1");

        // The same hex SHA-256 serves as both the file hash and the chunk hash, because the one
        // chunk is the whole file.
        var hash = Convert.ToHexString(SHA256.HashData(Content));
        using var created = await client.PostAsJsonAsync("/upload-sessions", new
        {
            operationId = Guid.NewGuid().ToString("N"), relativePath = "docs/a.txt", originalFileName = "a.txt",
            contentHash = hash, sizeBytes = (long)Content.Length, chunkSizeBytes = 1024L
        });
        var sessionId = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("sessionId").GetString();
        // This is chunk index 0, the only chunk, since sizeBytes is below chunkSizeBytes.
        using var chunk = new HttpRequestMessage(HttpMethod.Put, $"/upload-sessions/{sessionId}/chunks/0") { Content = new ByteArrayContent(Content) };
        chunk.Headers.Add("X-Chunk-Sha256", hash);
        (await client.SendAsync(chunk)).Dispose();
        using var complete = await client.PostAsync($"/upload-sessions/{sessionId}/complete", null);
        Assert.True(complete.IsSuccessStatusCode, await complete.Content.ReadAsStringAsync());
        // Completion answers the stored record, whose id is what the feed events and the blob
        // route refer to.
        return (await complete.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
    }
}
