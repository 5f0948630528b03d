/*
 * The tests register a device, then set and clear the shared client's Authorization header around
 * each step, so the order of those assignments decides whether a request acts as the owner or
 * anonymously. ShareForm builds the multipart body the upload route takes, with encryptionVersion
 * defaulting to 1. RegisterDeviceAsync is internal and returns the access token that every test
 * here uses as its Bearer token.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace VellaTor.Server.Tests;

/// <summary>
/// Share links: a device uploads an (already encrypted) file to POST /share-links and anyone with
/// the link's token downloads it from /dl/{token}; an unknown or revoked token gets nothing.
/// </summary>
public sealed class ShareLinkRouteTests
{
    [Fact]
    public async Task A_shared_file_downloads_by_its_token_until_the_link_is_revoked()
    {
        await using var server = await RunningServer.StartAsync();
        var accessToken = await RegisterDeviceAsync(server, "u1", "share-device-1");
        var payload = Encoding.UTF8.GetBytes("ciphertext of a shared file");

        // Sent before the Bearer header is set, so it must be refused with 401.
        using var anonymous = await server.Client.PostAsync("/share-links", ShareForm(payload));
        server.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var created = await server.Client.PostAsync("/share-links", ShareForm(payload));
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        var link = await created.Content.ReadFromJsonAsync<JsonElement>();
        var token = link.GetProperty("token").GetString();
        server.Client.DefaultRequestHeaders.Authorization = null;

        using var download = await server.Client.GetAsync($"/dl/{token}");
        // An unknown token gets 404, while a revoked one gets 410 with share_link_revoked, so the
        // two cases can be told apart.
        using var unknown = await server.Client.GetAsync("/dl/not-a-share-token");
        server.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // Revoking goes by the link id, not the token, and the revoked link still shows in the
        // owner's listing afterwards.
        using var revoke = await server.Client.PostAsync($"/share-links/{link.GetProperty("id").GetString()}/revoke", null);
        using var listed = await server.Client.GetAsync("/share-links");
        server.Client.DefaultRequestHeaders.Authorization = null;
        using var afterRevoke = await server.Client.GetAsync($"/dl/{token}");

        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.Equal(HttpStatusCode.OK, download.StatusCode);
        Assert.Equal(payload, await download.Content.ReadAsByteArrayAsync());
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.True(revoke.IsSuccessStatusCode, await revoke.Content.ReadAsStringAsync());
        Assert.Contains(link.GetProperty("id").GetString()!, await listed.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Gone, afterRevoke.StatusCode);
        Assert.Contains("share_link_revoked", await afterRevoke.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_plaintext_share_is_refused()
    {
        await using var server = await RunningServer.StartAsync();
        var accessToken = await RegisterDeviceAsync(server, "u2", "share-device-2");
        server.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        // encryptionVersion 0 is refused with 428 and share_link_e2e_required.
        using var plaintext = await server.Client.PostAsync("/share-links", ShareForm("plain"u8.ToArray(), encryptionVersion: "0"));

        Assert.Equal((HttpStatusCode)428, plaintext.StatusCode);
        Assert.Contains("share_link_e2e_required", await plaintext.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_chunked_share_upload_completes_only_with_every_chunk()
    {
        await using var server = await RunningServer.StartAsync();
        var accessToken = await RegisterDeviceAsync(server, "u3", "share-device-3");
        server.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // 10,000 bytes in 4096-byte chunks make three chunks: 0 to 4095, 4096 to 8191, and 8192 to
        // 9999 (1808 bytes). i * 7 wraps when cast to byte, so the bytes vary and a misplaced
        // chunk would fail the equality check.
        var payload = Enumerable.Range(0, 10_000).Select(i => (byte)(i * 7)).ToArray();

        using var begun = await server.Client.PostAsJsonAsync("/share-links/uploads",
            new { sizeBytes = payload.Length, chunkSizeBytes = 4096, encryptionVersion = 1 });
        // The upload id comes back under the snake_case key upload_id.
        var uploadId = (await begun.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("upload_id").GetString();
        // Only chunks 0 and 1 are sent, leaving chunk 2 missing for the first complete call.
        for (var index = 0; index < 2; index++)
            (await server.Client.PutAsync($"/share-links/uploads/{uploadId}/chunks/{index}",
                new ByteArrayContent(payload[(index * 4096)..((index + 1) * 4096)]))).EnsureSuccessStatusCode();
        // With chunk 2 missing, completion is expected to fail with 409 and missingChunks [2]. The
        // upload stays open and takes chunk 2 afterwards.
        using var incomplete = await server.Client.PostAsJsonAsync($"/share-links/uploads/{uploadId}/complete", new { });
        (await server.Client.PutAsync($"/share-links/uploads/{uploadId}/chunks/2", new ByteArrayContent(payload[8192..]))).EnsureSuccessStatusCode();
        // The second complete, now with all three chunks, returns the share token used for the
        // anonymous download.
        using var completed = await server.Client.PostAsJsonAsync($"/share-links/uploads/{uploadId}/complete", new { });
        var token = (await completed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        server.Client.DefaultRequestHeaders.Authorization = null;
        var downloaded = await server.Client.GetByteArrayAsync($"/dl/{token}");

        Assert.Equal(HttpStatusCode.Conflict, incomplete.StatusCode);
        Assert.Contains("\"missingChunks\":[2]", await incomplete.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, completed.StatusCode);
        Assert.Equal(payload, downloaded);
    }

    /// <summary>
    /// The file part is always named "encrypted-file"; only the payload and encryptionVersion vary.
    /// </summary>
    private static MultipartFormDataContent ShareForm(byte[] payload, string encryptionVersion = "1") => new()
    {
        { new StringContent(encryptionVersion), "encryptionVersion" },
        { new ByteArrayContent(payload), "file", "encrypted-file" },
    };

    /// <summary>An account and a device made with the operator token; returns the device's access token.</summary>
    internal static async Task<string> RegisterDeviceAsync(RunningServer server, string userId, string deviceId)
    {
        // Creating the user and registering the device both need the operator token in
        // X-Api-Token; each step asserts success and shows the response body on failure.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/users/upsert")
        {
            Content = JsonContent.Create(new { userId, email = userId + "@local.vellator", displayName = userId }),
        };
        request.Headers.Add("X-Api-Token", "dev-token");
        using var user = await server.Client.SendAsync(request);
        Assert.True(user.IsSuccessStatusCode, await user.Content.ReadAsStringAsync());
        using var register = new HttpRequestMessage(HttpMethod.Post, "/devices/register")
        {
            Content = JsonContent.Create(new { deviceId, userId, deviceName = deviceId, platform = "linux", publicKey = "pk" }),
        };
        register.Headers.Add("X-Api-Token", "dev-token");
        using var registered = await server.Client.SendAsync(register);
        Assert.True(registered.IsSuccessStatusCode, await registered.Content.ReadAsStringAsync());
        // The registration response's accessToken is what the callers put in their Bearer header.
        return (await registered.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString()!;
    }
}
