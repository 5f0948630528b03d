using System.Data.Common;
using VellaTor.Core.Data;
using VellaTor.Core.Sync;
using static VellaTor.Server.ServerHelpers;

namespace VellaTor.Server;

/// <summary>
/// Sync-activity "uploader" stamping. Post-decorates snapshot rows with
/// the display names of the user/device that produced them and of the
/// user/device that acted on them. Rows without resolvable attribution
/// pass through unchanged.
/// </summary>
public static class SyncSnapshotUploaders
{
    /// <summary>
    /// Cap on the distinct participants resolved in one call.
    /// </summary>
    public const int MaxIds = 200;

    /// <summary>
    /// The producing-device attribution of a snapshot row: who and on
    /// which device authored it, and who and on which device acted on it.
    /// </summary>
    internal sealed record Attribution(
        string RecordId,
        string? AuthorUserId,
        string? AuthorDeviceId,
        string? ActorUserId,
        string? ActorDeviceId);

    internal sealed record Names(string? UploadedBy, string? ActedBy);

    /// <summary>
    /// Stamps each page row with its display names. <c>UploadedBy</c>
    /// is the author's resolved name and <c>ActedBy</c> the actor's.
    /// When neither resolves, the row is returned unchanged; otherwise
    /// withNames receives the resolved names, with unresolved ones null.
    /// </summary>
    internal static async Task<List<T>> ApplyAsync<T>(
        DbConnection connection,
        string folderId,
        string callerUserId,
        List<T> page,
        Func<T, Attribution> attributionOf,
        Func<T, Names, T> withNames,
        CancellationToken cancellationToken = default)
    {
        // Materialized once so that attributions[i] lines up with page[i].
        var attributions = page.Select(attributionOf).ToList();
        var participants = attributions
            .SelectMany(a => new[]
            {
                (a.AuthorUserId, a.AuthorDeviceId),
                (a.ActorUserId, a.ActorDeviceId),
            })
            .Where(p => p.Item1 is not null)
            .Select(p => (p.Item1!, p.Item2))
            .ToList();
        var names = await LoadParticipantNamesAsync(
            connection, folderId, callerUserId, participants, cancellationToken);
        var result = new List<T>(page.Count);
        for (var i = 0; i < page.Count; i++)
        {
            var attr = attributions[i];
            var uploadedBy = attr.AuthorUserId is null
                ? (string?)null
                : names.GetValueOrDefault((attr.AuthorUserId, attr.AuthorDeviceId));
            var actedBy = attr.ActorUserId is null
                ? (string?)null
                : names.GetValueOrDefault((attr.ActorUserId, attr.ActorDeviceId));
            // withNames is called only when at least one name resolved.
            result.Add(uploadedBy is null && actedBy is null
                ? page[i]
                : withNames(page[i], new Names(uploadedBy, actedBy)));
        }
        return result;
    }

    /// <summary>
    /// Resolves user/device attribution to display names. Only users
    /// who own the folder or are active members of it resolve. Another
    /// user resolves to the caller's nickname for them, else their
    /// display name; the caller resolves to the name of the given
    /// device, which must belong to the caller's account. Placeholder
    /// and unknown names are absent from the result.
    /// </summary>
    internal static async Task<Dictionary<(string, string?), string?>> LoadParticipantNamesAsync(
        DbConnection connection,
        string folderId,
        string callerUserId,
        IEnumerable<(string UserId, string? DeviceId)> participants,
        CancellationToken cancellationToken = default)
    {
        var result = new Dictionary<(string UserId, string? DeviceId), string?>();
        // Deduplicate before capping, so MaxIds counts distinct (user, device) pairs. Pairs beyond
        // the first 200 stay unresolved, and their rows carry null names.
        var distinct = participants.Distinct().Take(MaxIds).ToList();
        // An empty result makes ApplyAsync return every row unchanged.
        if (distinct.Count == 0 ||
            string.IsNullOrWhiteSpace(folderId) ||
            string.IsNullOrWhiteSpace(callerUserId))
            return result;

        var userNames = new Dictionary<string, string?>(StringComparer.Ordinal);
        await using (var users = connection.CreateCommand())
        {
            var ids = new List<string>();
            foreach (var userId in distinct.Select(p => p.UserId).Distinct(StringComparer.Ordinal))
            {
                // Only generated placeholders such as @u0 and @u1 enter the SQL text. The ids
                // themselves are bound as parameters.
                ids.Add($"@u{ids.Count}");
                users.AddParam(ids[^1], userId);
            }

            // If the folder row is missing, f.user_id is null, so only active, non-removed members
            // match. A nickname applies only from the caller's own non-removed contact entry.
            users.CommandText =
                $"""
                SELECT u.id, COALESCE(c.nickname, u.display_name)
                FROM users u
                LEFT JOIN contacts c ON c.owner_user_id = @caller AND c.contact_user_id = u.id AND c.removed_at_utc IS NULL
                LEFT JOIN folders f ON f.id = @folder_id
                WHERE u.id IN ({string.Join(", ", ids)})
                  AND (u.id = f.user_id OR EXISTS (
                      SELECT 1 FROM folder_members fm
                      WHERE fm.folder_id = @folder_id
                        AND fm.user_id = u.id
                        AND fm.status = 'active'
                        AND fm.removed_at_utc IS NULL));
                """;
            users.AddParam("@caller", callerUserId);
            users.AddParam("@folder_id", folderId);
            await using var reader = await users.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                userNames[reader.GetString(0)] =
                    reader.IsDBNull(1) ? null : reader.GetString(1);
        }

        var deviceNames = new Dictionary<string, string?>(StringComparer.Ordinal);
        // Device names are queried only when the caller passed the owner/member filter. Otherwise
        // the caller's pairs stay unresolved.
        var callerDeviceIds = userNames.ContainsKey(callerUserId)
            ? distinct.Where(p => p.UserId == callerUserId && p.DeviceId is not null)
                      .Select(p => p.DeviceId!)
                      .Distinct(StringComparer.Ordinal)
                      .ToList()
            : [];
        if (callerDeviceIds.Count > 0)
        {
            await using var devices = connection.CreateCommand();
            var ids = new List<string>();
            foreach (var deviceId in callerDeviceIds)
            {
                ids.Add($"@d{ids.Count}");
                devices.AddParam(ids[^1], deviceId);
            }
            devices.CommandText =
                $"SELECT id, name FROM devices WHERE user_id = @caller AND id IN ({string.Join(", ", ids)});";
            devices.AddParam("@caller", callerUserId);
            await using var reader = await devices.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                deviceNames[reader.GetString(0)] =
                    reader.IsDBNull(1) ? null : reader.GetString(1);
        }

        foreach (var participant in distinct)
        {
            if (!userNames.TryGetValue(participant.UserId, out var userName)) continue;
            // The caller is named only by device, so a caller pair with a null device never
            // resolves. Other users ignore the device id, so each of their pairs gets the same
            // name.
            var rawName = participant.UserId == callerUserId
                ? participant.DeviceId is null
                    ? null
                    : deviceNames.GetValueOrDefault(participant.DeviceId)
                : userName;
            // Placeholder names are left out rather than shown. A null from CleanDisplayName also
            // leaves the pair absent.
            if (rawName is null || ServerHelpers.IsPlaceholderDisplayName(rawName))
                continue;
            var name = VellaTor.Core.Sync.InboundFileNotice.CleanDisplayName(rawName);
            if (name is not null)
                result[participant] = name;
        }
        return result;
    }
}
