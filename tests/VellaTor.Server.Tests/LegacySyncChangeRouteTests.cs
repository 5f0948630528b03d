/*
 * Sends the legacy agent change routes as the operator, using the X-Api-Token header with folder
 * f-legacy in X-Folder-Id, and then sends a delete for the same folder from an anonymously
 * signed-in session. No file is ever stored in the folder, so the rename source is missing. The
 * batch checks one result per op, in the order the ops were sent.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Server.Tests;

/// <summary>
/// The agent's legacy sync changes (POST /delete, /rename, /changes/batch): a delete never removes
/// the shared copy, a rename of a path the relay doesn't hold is reported and not applied, and a
/// session without access to the folder changes nothing.
/// </summary>
public sealed class LegacySyncChangeRouteTests
{
    [Fact]
    public async Task Deletes_are_ignored_missing_renames_are_reported_and_outsiders_are_refused()
    {
        await using var server = await RunningServer.StartAsync();
        // The anonymous session gets a token but no access to f-legacy.
        var (_, outsiderToken) = await TestSessions.SignInAnonymouslyAsync(server, "legacy-outsider");

        using var delete = await Operator(server, "/delete", new { relativePath = "docs/a.txt" });
        using var rename = await Operator(server, "/rename", new { oldRelativePath = "docs/a.txt", newRelativePath = "docs/b.txt" });
        // Results come back in op order: the delete is ignored, the rename whose old path climbs
        // out with .. gets invalid_path, and chmod gets unknown_op.
        using var batch = await Operator(server, "/changes/batch", new
        {
            ops = new object[]
            {
                new { op = "delete", relativePath = "docs/c.txt" },
                new { op = "rename", oldRelativePath = "docs/../x", newRelativePath = "y" },
                new { op = "chmod", relativePath = "docs/c.txt" },
            }
        });
        // Same delete body as the operator's but with a bearer token, so the expected Forbidden
        // comes from folder access.
        using var outsiderRequest = TestSessions.Authorized(HttpMethod.Post, "/delete", outsiderToken, new { relativePath = "docs/a.txt" });
        outsiderRequest.Headers.Add("X-Folder-Id", "f-legacy");
        using var outsider = await server.Client.SendAsync(outsiderRequest);

        Assert.Equal(HttpStatusCode.OK, delete.StatusCode);
        Assert.Equal("legacy_delete_ignored", (await delete.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetString());
        var renamed = await rename.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("legacy_rename_source_missing", renamed.GetProperty("status").GetString());
        // Version 0 shows that the rename was not applied.
        Assert.Equal(0, renamed.GetProperty("version").GetInt32());
        var results = (await batch.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("results").EnumerateArray()
            .Select(result => result.GetProperty("status").GetString()).ToArray();
        Assert.Equal(new[] { "legacy_delete_ignored", "invalid_path", "unknown_op" }, results);
        Assert.Equal(HttpStatusCode.Forbidden, outsider.StatusCode);
    }

    private static async Task<HttpResponseMessage> Operator(RunningServer server, string path, object body)
    {
        // Each call builds its own request, which is disposed once the response is back.
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        request.Headers.Add("X-Api-Token", "dev-token");
        request.Headers.Add("X-Folder-Id", "f-legacy");
        return await server.Client.SendAsync(request);
    }
}
