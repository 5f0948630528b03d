/*
 * Tests the chunked upload routes against a running server, through one HttpClient whose default
 * headers SignInDeviceAsync sets up before anything else. A session is created by describing the
 * whole file by its SHA-256 and size. Chunks are then uploaded with their own hashes in
 * X-Chunk-Sha256, and the server is asked to complete the session. CreateSessionAsync is for tests
 * that need a created session, while PostSessionAsync returns the raw response so a refused
 * creation can be inspected. PutChunkAsync hashes exactly the bytes it sends.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VellaTor.Server.Tests;

/// <summary>
/// The agent's chunked upload: POST /upload-sessions, PUT /upload-sessions/{id}/chunks/{index},
/// POST /upload-sessions/{id}/complete, as a device signed in to its folder sends them.
/// </summary>
public sealed class UploadSessionRouteTests
{
    [Fact]
    public async Task A_completed_upload_session_is_listed_by_files_and_its_blob_answers_head()
    {
        await using var server = await RunningServer.StartAsync();
        await SignInDeviceAsync(server.Client);
        // The text is 51 bytes long, so with 20-byte chunks it needs ceil(51 / 20) = 3 chunks of
        // 20, 20 and 11 bytes.
        var content = Encoding.UTF8.GetBytes("hello from the upload session test, in three chunks");

        var session = await CreateSessionAsync(server.Client, content, chunkSizeBytes: 20);
        var sessionId = session.GetProperty("sessionId").GetString()!;
        Assert.Equal(3, session.GetProperty("totalChunks").GetInt32());
        for (var index = 0; index < 3; index++)
        {
            // Skip and Take cut chunk index out of the content: for index 2 this is bytes 40 to
            // 50, and Take stops at the end, so the last chunk is short.
            using var put = await PutChunkAsync(server.Client, sessionId, index, content.Skip(index * 20).Take(20).ToArray());
            Assert.True(put.IsSuccessStatusCode, await put.Content.ReadAsStringAsync());
        }
        using var complete = await server.Client.PostAsync($"/upload-sessions/{sessionId}/complete", null);
        Assert.True(complete.IsSuccessStatusCode, await complete.Content.ReadAsStringAsync());
        // The completed record's id names the stored blob that the HEAD request below asks for.
        var record = await complete.Content.ReadFromJsonAsync<JsonElement>();

        var files = await server.Client.GetFromJsonAsync<JsonElement>("/files");
        using var head = await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Head, "/blobs/" + record.GetProperty("id").GetString()));
        // This request carries its own X-Folder-Id of f2. HttpClient adds a default header only
        // when the request lacks it, so f2 takes the place of the client's f1, and that listing
        // must come back as an empty array.
        using var otherFolder = new HttpRequestMessage(HttpMethod.Get, "/files");
        otherFolder.Headers.Remove("X-Folder-Id");
        otherFolder.Headers.Add("X-Folder-Id", "f2");
        using var otherFolderList = await server.Client.SendAsync(otherFolder);

        var listed = Assert.Single(files.EnumerateArray());
        Assert.Equal("docs/note.txt", listed.GetProperty("relativePath").GetString());
        Assert.Equal(1, listed.GetProperty("version").GetInt32());
        Assert.Equal(content.Length, listed.GetProperty("size").GetInt64());
        Assert.Equal(HttpStatusCode.OK, head.StatusCode);
        Assert.Equal(content.Length, head.Content.Headers.ContentLength);
        Assert.Equal("[]", await otherFolderList.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_chunk_whose_bytes_do_not_match_its_hash_is_refused_and_the_session_cannot_complete()
    {
        await using var server = await RunningServer.StartAsync();
        await SignInDeviceAsync(server.Client);
        var content = Encoding.UTF8.GetBytes("one chunk only");
        var sessionId = (await CreateSessionAsync(server.Client, content, chunkSizeBytes: 1024)).GetProperty("sessionId").GetString()!;

        var tampered = (byte[])content.Clone();
        // Flipping bit 0x20 of the first byte changes the body, while the header below still
        // carries the hash of the unchanged content.
        tampered[0] ^= 0x20;
        using var put = new HttpRequestMessage(HttpMethod.Put, $"/upload-sessions/{sessionId}/chunks/0") { Content = new ByteArrayContent(tampered) };
        put.Headers.Add("X-Chunk-Sha256", Convert.ToHexString(SHA256.HashData(content)));
        using var refused = await server.Client.SendAsync(put);
        // Chunk 0 was refused, so the session still lacks its only chunk, and completing must fail
        // with 409 upload_incomplete.
        using var complete = await server.Client.PostAsync($"/upload-sessions/{sessionId}/complete", null);

        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("chunk_hash_mismatch", await refused.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Conflict, complete.StatusCode);
        Assert.Contains("upload_incomplete", await complete.Content.ReadAsStringAsync());
        Assert.Equal("[]", await server.Client.GetStringAsync("/files"));
    }

    [Fact]
    public async Task An_upload_session_past_the_relay_cap_answers_507_relay_quota_exceeded_of_scope_global()
    {
        // The server starts with a staged-bytes cap of 100, so the 500-byte session below is
        // refused at creation, before any chunk is sent.
        await using var server = await RunningServer.StartAsync("--max-total-staged-bytes", "100");
        await SignInDeviceAsync(server.Client);

        using var refused = await PostSessionAsync(server.Client, new byte[500], chunkSizeBytes: 1024);

        Assert.Equal(HttpStatusCode.InsufficientStorage, refused.StatusCode);
        var body = await refused.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("relay_quota_exceeded", body.GetProperty("error").GetString());
        Assert.Equal("global", body.GetProperty("scope").GetString());
        Assert.Equal(100, body.GetProperty("capBytes").GetInt64());
    }

    /// <summary>As the agent starts by hand: the operator token creates user u1 and folder f1, the device signs in, and its bearer and folder go on every request.</summary>
    private static async Task SignInDeviceAsync(HttpClient client)
    {
        // The operator token authorises the setup calls and is removed once the device has its own
        // access token.
        client.DefaultRequestHeaders.Add("X-Api-Token", "dev-token");
        using var user = await client.PostAsJsonAsync("/users/upsert", new { userId = "u1", email = "u1@local.vellator", displayName = "u1" });
        using var folder = await client.PostAsJsonAsync("/folders/create", new { folderId = "f1", userId = "u1", displayName = "f1", sourceDeviceId = "device-upload-1" });
        using var registered = await client.PostAsJsonAsync("/devices/register",
            new { deviceId = "device-upload-1", userId = "u1", deviceName = "box", platform = "linux", publicKey = "pk" });
        // Only folder creation is asserted here; if device registration fails, reading its
        // accessToken property throws instead.
        Assert.True(folder.IsSuccessStatusCode, await folder.Content.ReadAsStringAsync());
        var accessToken = (await registered.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString();
        client.DefaultRequestHeaders.Remove("X-Api-Token");
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // These headers stay on the client for every later request in the test. The helper must
        // run once per client, because a second run would add X-Folder-Id again.
        client.DefaultRequestHeaders.Add("X-Folder-Id", "f1");
    }

    private static async Task<JsonElement> CreateSessionAsync(HttpClient client, byte[] content, long chunkSizeBytes)
    {
        using var created = await PostSessionAsync(client, content, chunkSizeBytes);
        Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
        return await created.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Each call gets a fresh operationId of 32 hex digits without hyphens, and contentHash is the
    /// uppercase hex SHA-256 of the whole content.
    /// </summary>
    private static Task<HttpResponseMessage> PostSessionAsync(HttpClient client, byte[] content, long chunkSizeBytes) =>
        client.PostAsJsonAsync("/upload-sessions", new
        {
            operationId = Guid.NewGuid().ToString("N"),
            relativePath = "docs/note.txt",
            originalFileName = "note.txt",
            contentHash = Convert.ToHexString(SHA256.HashData(content)),
            sizeBytes = (long)content.Length,
            chunkSizeBytes
        });

    private static Task<HttpResponseMessage> PutChunkAsync(HttpClient client, string sessionId, int index, byte[] bytes)
    {
        // Hashing the exact bytes sent keeps the header matching the body; the mismatch test
        // builds its own request to break that match.
        var request = new HttpRequestMessage(HttpMethod.Put, $"/upload-sessions/{sessionId}/chunks/{index}") { Content = new ByteArrayContent(bytes) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        request.Headers.Add("X-Chunk-Sha256", Convert.ToHexString(SHA256.HashData(bytes)));
        return client.SendAsync(request);
    }
}
