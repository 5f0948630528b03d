using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Holds the server's encryption key policy, which the owner's stored copies are synced against.
/// </summary>
internal static class ShareLinkOwnerCopySync
{
    /// <summary>
    /// Mirrors the server's policy reply: whether clipboard end-to-end encryption is on, and the
    /// key version in use.
    /// </summary>
    private sealed record KeyPolicy(bool ClipboardE2eEnabled, int KeyVersion);

    /// <summary>
    /// Fills each link's <see cref="ShareLinkSummary.OwnerCopy"/> from the owner copies the server
    /// sent, opened with the account key of the copy's version. A link this device created (it is in
    /// the local store) but that has no server copy yet gets one sealed and stored on the server, under
    /// the newest key version the reply shows, so the owner's other devices can read it; its row reads
    /// its content from the local store meanwhile. Nothing is
    /// read or written once secrets may not be read or the snapshot stopped being current.
    /// </summary>
    internal static async Task<IReadOnlyList<ShareLinkSummary>> ResolveAsync(
        HttpClient http,
        string serverUrl,
        string accountId,
        IReadOnlyList<ShareLinkSummary> links,
        IReadOnlyDictionary<string, ShareLinkOwnerCopy>? ownerCopies,
        Func<string, ShareLinkLocalStore.Entry?> readLocal,
        Func<string, int, AccountKey?> resolveAccountKey,
        Func<bool> isCurrent,
        Func<bool> canReadSecrets)
    {
        if (!canReadSecrets() || !isCurrent())
            return links;
        var normalizedServer = serverUrl.Trim().TrimEnd('/');
        var policy = ownerCopies is { Count: > 0 }
            ? new KeyPolicy(true, ownerCopies.Values.Max(copy => copy.KeyVersion))
            : null;
        var resolved = new List<ShareLinkSummary>(links.Count);
        foreach (var link in links)
        {
            if (string.IsNullOrWhiteSpace(link.Id) || !isCurrent() || !canReadSecrets())
            {
                resolved.Add(link);
                continue;
            }
            var local = readLocal(link.Id);
            if (ownerCopies is not null && ownerCopies.TryGetValue(link.Id, out var copy)
                && resolveAccountKey(accountId, copy.KeyVersion) is { } key
                && ShareLinkOwnerCopyProtocol.Open(copy, key, accountId, link.Id, normalizedServer) is { } content)
            {
                resolved.Add(link with
                {
                    OwnerCopy = new ShareLinkLocalContent(
                        content.Url,
                        local?.SourcePath ?? string.Empty,
                        content.OriginalFileName,
                        content.PlainSizeBytes),
                });
                continue;
            }
            if (local is not null && policy is { ClipboardE2eEnabled: true, KeyVersion: > 0 }
                && (ownerCopies is null || !ownerCopies.ContainsKey(link.Id))
                && resolveAccountKey(accountId, policy.KeyVersion) is { } currentKey)
            {
                await TryStoreOwnerCopyAsync(http, normalizedServer, accountId, link.Id, local, currentKey, policy.KeyVersion)
                    .ConfigureAwait(true);
            }
            resolved.Add(local is null ? link : link with
            {
                OwnerCopy = new ShareLinkLocalContent(local.Url, local.SourcePath, local.OriginalFileName, local.PlainSizeBytes),
            });
        }
        return resolved;
    }

    private static async Task TryStoreOwnerCopyAsync(
        HttpClient http,
        string serverUrl,
        string accountId,
        string linkId,
        ShareLinkLocalStore.Entry local,
        AccountKey key,
        int keyVersion)
    {
        try
        {
            var sealedCopy = ShareLinkOwnerCopyProtocol.Seal(
                new ShareLinkOwnerContent(local.Url, local.OriginalFileName, local.PlainSizeBytes),
                key, keyVersion, accountId, linkId, serverUrl);
            using var body = new StringContent(JsonSerializer.Serialize(sealedCopy));
            body.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var response = await http.PutAsync(
                serverUrl + "/share-links/" + Uri.EscapeDataString(linkId) + "/owner-copy", body).ConfigureAwait(true);
            if (!response.IsSuccessStatusCode)
                Diagnostics.DiagLog.Warn("SHARELINK", $"owner copy not stored: HTTP {(int)response.StatusCode}");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ArgumentException)
        {
            Diagnostics.DiagLog.Warn("SHARELINK", $"owner copy not stored: {ex.GetType().Name}");
        }
    }
}
