using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class SyncCheckService
{
    /// <summary>
    /// Opens a round over this device's subscribed folders (<c>POST /sync-check</c>), reads which
    /// devices each folder is compared across, and reports this device's own state into it at once.
    /// Null when there is no folder to check or the account changed meanwhile; an HTTP failure or a
    /// missing account throws, so the caller can tell "nothing to check" from "could not start".
    /// </summary>
    public async System.Threading.Tasks.Task<SyncCheckRoundHandle?> StartRoundAsync(
        bool deep, System.Threading.CancellationToken ct, string purpose = "user")
    {
        var context = ResolveAccountContext()
            ?? throw new System.InvalidOperationException("No signed-in account to check sync status for.");
        using var linked = TryCreateAccountLinkedTokenSource(context, ct)
            ?? throw new System.InvalidOperationException("Account work was suspended.");

        var folders = (FolderSnapshotProvider?.Invoke() ?? System.Array.Empty<SyncCheckFolderInput>())
            .Where(folder => folder.SubscriptionEnabled && !string.IsNullOrWhiteSpace(folder.FolderId))
            .DistinctBy(folder => folder.FolderId, System.StringComparer.Ordinal)
            .ToList();
        if (!IsCurrent(context) || folders.Count == 0) return null;

        using var client = BuildClient(context.Token);
        using var resp = await client.PostAsJsonAsync(
            $"{context.ServerUrl}/sync-check",
            new { folderIds = folders.Select(folder => folder.FolderId).ToArray(), deep, purpose },
            linked.Token).ConfigureAwait(false);
        if (!IsCurrent(context)) return null;
        resp.EnsureSuccessStatusCode();

        using var document = await JsonDocument.ParseAsync(
            await resp.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false),
            cancellationToken: linked.Token).ConfigureAwait(false);
        var start = document.RootElement.Deserialize<StartResponse>(Json);
        // The relay names the round "id"; older relays answered "roundId".
        var roundId = !string.IsNullOrWhiteSpace(start?.RoundId)
            ? start!.RoundId
            : document.RootElement.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String
                ? id.GetString()
                : null;
        if (string.IsNullOrWhiteSpace(roundId))
            throw new JsonException("The sync-check start reply carries no round id.");

        var byId = folders.ToDictionary(folder => folder.FolderId, System.StringComparer.Ordinal);
        // The relay may have trimmed or capped the list; the round covers what it accepted.
        var roundFolderIds = (start?.FolderIds is { Length: > 0 } accepted ? accepted : byId.Keys.ToArray())
            .Where(byId.ContainsKey)
            .ToArray();
        if (roundFolderIds.Length == 0) return null;

        var memberships = await LoadRoundMembershipsAsync(context, roundFolderIds, linked.Token).ConfigureAwait(false);
        if (!IsCurrent(context)) return null;

        var handle = new SyncCheckRoundHandle(
            roundId!,
            roundFolderIds,
            roundFolderIds.ToDictionary(folderId => folderId, folderId => byId[folderId].DisplayName, System.StringComparer.Ordinal),
            roundFolderIds.ToDictionary(folderId => folderId, folderId => byId[folderId].LocalPath, System.StringComparer.Ordinal),
            start?.ExpiresAtUtc is { } expires && expires > System.DateTimeOffset.UnixEpoch
                ? expires
                : System.DateTimeOffset.UtcNow.AddMinutes(5),
            context.Account.Value,
            context.Account.PrincipalId ?? string.Empty,
            memberships);

        // The initiator is a participant too: its own report goes in before the first poll.
        await ReportAsync(client, context, roundId!, roundFolderIds, linked.Token).ConfigureAwait(false);
        lock (_accountCancellationGate)
        {
            if (_boundAccount == context.Account) _telemetryHandle = handle;
        }
        return handle;
    }
}
