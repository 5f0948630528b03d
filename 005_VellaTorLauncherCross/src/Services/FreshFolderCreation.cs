/*
 * Creates a server folder under a locally allocated id and then completes that folder's local key
 * operation. isCurrent is checked before and after each await, so a stale request stops and
 * returns null. The created folder is returned only when its id and owner match the allocation and
 * the account.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

internal static class FreshFolderCreation
{
    internal static async Task<FolderListItem?> CreateAsync(
        HttpClient http,
        FolderKeyStore keys,
        string accountId,
        string serverUrl,
        string requestId,
        string displayName,
        Func<MacFreshFolderOperation> allocate,
        Func<bool> isCurrent,
        Action<string> log,
        CancellationToken token,
        Action<int>? onRelayFailure = null)
    {
        token.ThrowIfCancellationRequested();
        if (!isCurrent()) return null;
        var fresh = allocate();
        token.ThrowIfCancellationRequested();
        if (!isCurrent()) return null;
        using var response = await http.PostAsJsonAsync(
            $"{serverUrl}/folders/create",
            new { folderId = fresh.FolderId, displayName },
            token);
        var json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        FolderListItem? created;
        // A 409 Conflict for a reused id can mean an earlier attempt already created the folder.
        // The server's folder list is searched for that id and owner instead of treating the 409
        // as a failure.
        if (response.StatusCode == HttpStatusCode.Conflict && fresh.Reused)
        {
            if (!isCurrent()) return null;
            using var listResponse = await http.GetAsync($"{serverUrl}/folders", token);
            var folders = listResponse.IsSuccessStatusCode
                ? await listResponse.Content.ReadFromJsonAsync<List<FolderListItem>>(json, token)
                : null;
            created = folders?.SingleOrDefault(folder =>
                folder.FolderId == fresh.FolderId && folder.UserId == accountId);
        }
        else if (!response.IsSuccessStatusCode)
        {
            onRelayFailure?.Invoke((int)response.StatusCode);
            log($"Create folder failed: HTTP {(int)response.StatusCode}");
            return null;
        }
        else
        {
            created = await response.Content.ReadFromJsonAsync<FolderListItem>(json, token);
        }
        token.ThrowIfCancellationRequested();
        if (!isCurrent() || created is null || created.FolderId != fresh.FolderId
            || created.UserId != accountId)
            return null;
        // If completing the key operation fails, this is only logged, and the folder is still
        // returned.
        if (!keys.CompleteFreshFolderOperation(accountId, serverUrl, requestId, fresh.FolderId))
            log("Created folder key is retained; its creation intent will be reconciled on retry.");
        return created;
    }
}
