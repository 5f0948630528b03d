using System.Globalization;
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Data;
using VellaTor.Server;
using VellaTor.Server.Membership;

/// <summary>
/// Folder, team-workspace and file-event helpers the folder routes (Program.Routes) call: folder
/// create/list, folder access, device presence and the folder_file_events log.
/// </summary>
internal partial class Program
{
    /// <summary>The operator's shared-token check (<see cref="IsAuthorized"/>), under the name the folder routes use.</summary>
    internal static bool IsAdminRequest(HttpRequest request, string? token) => IsAuthorized(request, token);

    /// <summary>The request's (session, failure) pair (<see cref="AuthorizeBearerSessionAsync"/>), under the name the team routes use.</summary>
    internal static Task<(AuthAccessValidation? Session, IResult? Failure)> TryValidatePersonalAccessAccountSessionAsync(
        HttpRequest request,
        string dbPath) =>
        AuthorizeBearerSessionAsync(request, dbPath);

    /// <summary>The access-token check (<see cref="ValidateAccessTokenAsync(string, string?, DateTimeOffset)"/>), under the name the folder routes use.</summary>
    internal static Task<AuthAccessValidation?> TryValidatePersonalAccessAccountSessionAsync(
        string dbPath,
        string? accessToken,
        DateTimeOffset nowUtc) =>
        ValidateAccessTokenAsync(dbPath, accessToken, nowUtc);

    /// <summary>The user's team workspace (<see cref="LoadTeamWorkspaceSummaryAsync"/>), under the name the team routes use.</summary>
    internal static Task<TeamWorkspaceSummary?> TryGetMyTeamWorkspaceAsync(
        string dbPath,
        string userId,
        PaddleCatalog? catalog,
        int? founderLifetimeCap,
        CancellationToken cancellationToken,
        bool recordAvailabilityNotice) =>
        LoadTeamWorkspaceSummaryAsync(dbPath, userId, catalog, founderLifetimeCap, cancellationToken, recordAvailabilityNotice);

    /// <summary>The folder create-or-rewrite (<see cref="UpsertFolderAsync"/>), under the name the admin create path uses.</summary>
    internal static Task<FolderRecord> UpsertFolderRecordAsync(string dbPath, string folderId, string userId, string displayName, string? sourceDeviceId, DateTimeOffset nowUtc) =>
        UpsertFolderAsync(dbPath, folderId, userId, displayName, sourceDeviceId, nowUtc);

    /// <summary>A device's subscription choice (<see cref="SetFolderSubscriptionAsync"/>), under the name the create route uses.</summary>
    internal static Task SetDeviceFolderSubscriptionAsync(string dbPath, string folderId, string deviceId, bool subscribed, DateTimeOffset updatedAtUtc) =>
        SetFolderSubscriptionAsync(dbPath, folderId, deviceId, subscribed, updatedAtUtc);

    /// <summary>
    /// Inserts a new folder owned by the user; null when the id is already taken, in which case
    /// nothing is written and the existing folder keeps its owner.
    /// </summary>
    internal static async Task<FolderRecord?> TryCreateOwnedFolderRecordAsync(string dbPath, string folderId, string userId, string displayName, string? sourceDeviceId, DateTimeOffset nowUtc)
    {
        var source = string.IsNullOrWhiteSpace(sourceDeviceId) ? null : sourceDeviceId.Trim();
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO folders(id, user_id, display_name, created_at_utc, source_device_id, source_device_recorded)
VALUES (@id, @user_id, @display_name, @created_at_utc, @source_device_id, @source_device_recorded)
ON CONFLICT(id) DO NOTHING;
""";
        command.AddParam("@id", folderId);
        command.AddParam("@user_id", userId);
        command.AddParam("@display_name", displayName);
        command.AddParam("@created_at_utc", nowUtc.UtcDateTime.ToString("O"));
        command.AddParam("@source_device_id", source is null ? DBNull.Value : source);
        command.AddParam("@source_device_recorded", source is null ? 0 : 1);
        if (await command.ExecuteNonQueryAsync() != 1)
            return null;
        return await GetFolderAsync(dbPath, folderId);
    }

    /// <summary>
    /// Writes the user's membership row for the folder through <see cref="FolderMemberUpsert"/>
    /// (<paramref name="memberKind"/> is its source, <paramref name="assignedBy"/> its issuer). With
    /// <paramref name="autoAccept"/> a pending membership is stored active straight away; a given
    /// <paramref name="expiresAtUtc"/> replaces the pending invitation's default deadline.
    /// folder_members keeps no licence flag, so <paramref name="isAgentSubscriberLicense"/> is not stored.
    /// </summary>
    internal static async Task UpsertFolderMemberRecordAsync(
        string dbPath,
        string folderId,
        string userId,
        string role,
        string? invitedByUserId,
        DateTimeOffset updatedAtUtc,
        string memberKind,
        string membershipStatus,
        bool autoAccept,
        DateTimeOffset? expiresAtUtc,
        bool isAgentSubscriberLicense,
        string? assignedBy)
    {
        var status = autoAccept && string.Equals(membershipStatus, "pending", StringComparison.Ordinal)
            ? "active"
            : membershipStatus;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        await FolderMemberUpsert.ExecuteAsync(connection, transaction, folderId, userId, role, invitedByUserId, updatedAtUtc, memberKind, status, assignedBy);
        if (expiresAtUtc is { } expires && string.Equals(status, "pending", StringComparison.Ordinal))
        {
            await using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = """
UPDATE folder_members SET invitation_expires_at_utc = @expires
WHERE folder_id = @folder_id AND user_id = @user_id AND status = 'pending' AND removed_at_utc IS NULL;
""";
            update.AddParam("@expires", expires.UtcDateTime.ToString("O"));
            update.AddParam("@folder_id", folderId);
            update.AddParam("@user_id", userId);
            await update.ExecuteNonQueryAsync();
        }
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Folders oldest first: every folder when <paramref name="userId"/> is blank, else the ones the
    /// user owns or holds an active membership of.
    /// </summary>
    internal static async Task<IReadOnlyList<FolderRecord>> ListFoldersAsync(string dbPath, string? userId)
    {
        var folders = new List<FolderRecord>();
        if (!MetadataDbExists(dbPath))
            return folders;
        var allUsers = string.IsNullOrWhiteSpace(userId);
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT f.id, f.user_id, f.display_name, f.created_at_utc, f.default_scope, f.e2e_enabled, f.source_device_id, f.source_device_recorded
FROM folders f
WHERE @all = 1
   OR f.user_id = @user_id
   OR EXISTS (SELECT 1 FROM folder_members m
              WHERE m.folder_id = f.id AND m.user_id = @user_id
                AND m.status = 'active' AND m.removed_at_utc IS NULL)
ORDER BY f.created_at_utc, f.id;
""";
        command.AddParam("@all", allUsers ? 1 : 0);
        command.AddParam("@user_id", allUsers ? string.Empty : userId!);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            folders.Add(new FolderRecord(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                DateTimeOffset.Parse(reader.GetString(3), CultureInfo.InvariantCulture),
                reader.IsDBNull(4) ? "all_devices" : reader.GetString(4),
                !reader.IsDBNull(5) && reader.GetI64(5) != 0,
                reader.IsDBNull(6) ? null : reader.GetString(6),
                !reader.IsDBNull(7) && reader.GetI64(7) != 0));
        }
        return folders;
    }

    /// <summary>
    /// Whether the folder exists and the user owns it or holds an active membership. The server
    /// keeps no mute state for a membership, so <paramref name="ignoreMuted"/> changes nothing here.
    /// </summary>
    internal static async Task<bool> TryGetOwnedFolderForUserAsync(string dbPath, string userId, string folderId, bool ignoreMuted)
    {
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(folderId) || !MetadataDbExists(dbPath))
            return false;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT 1 FROM folders f
WHERE f.id = @folder_id
  AND (f.user_id = @user_id
       OR EXISTS (SELECT 1 FROM folder_members m
                  WHERE m.folder_id = f.id AND m.user_id = @user_id
                    AND m.status = 'active' AND m.removed_at_utc IS NULL))
LIMIT 1;
""";
        command.AddParam("@folder_id", folderId);
        command.AddParam("@user_id", userId);
        return await command.ExecuteScalarAsync() is not null;
    }

    /// <summary>
    /// The ids of the folder's live (non-revoked) devices that support E2E, the ones whose copies
    /// can travel through the relay off the LAN encrypted end to end.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> GetMachinesReadyForOffLanTransportAsync(string dbPath, string folderId)
    {
        var devices = await GetFolderDevicesAsync(dbPath, folderId);
        return devices.Where(d => !d.IsRevoked && d.E2eSupported).Select(d => d.DeviceId).ToList();
    }

    /// <summary>
    /// When the device first saw or downloaded a file of the folder, as Unix milliseconds; 0 when
    /// it has reported none.
    /// </summary>
    internal static async Task<long> GetFirstDownloadedTimestampAsync(string dbPath, string folderId, string deviceId)
    {
        if (!MetadataDbExists(dbPath))
            return 0;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT at_utc FROM folder_file_events
WHERE folder_id = @folder_id AND device_id = @device_id AND type IN ('seen', 'downloaded');
""";
        command.AddParam("@folder_id", folderId);
        command.AddParam("@device_id", deviceId);
        long first = 0;
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            if (!DateTimeOffset.TryParse(reader.GetString(0), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at))
                continue;
            var ms = at.ToUnixTimeMilliseconds();
            if (ms > 0 && (first == 0 || ms < first))
                first = ms;
        }
        return first;
    }

    /// <summary>
    /// Records a file event: a repeat for the same folder, device, path and type moves the stored
    /// event's time instead of adding a row; a new one is written only while the folder exists and
    /// the user is an active member (<see cref="GhostFolderRetirement.TryInsertFolderFileEventAsync"/>).
    /// </summary>
    internal static async Task<bool> UpsertFileEventAsync(string dbPath, string folderId, string deviceId, string userId, string relativePath, string type, DateTimeOffset atUtc)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using (var update = connection.CreateCommand())
        {
            update.CommandText = """
UPDATE folder_file_events SET at_utc = @at_utc, user_id = @user_id
WHERE folder_id = @folder_id AND device_id = @device_id AND relative_path = @relative_path AND type = @type;
""";
            update.AddParam("@at_utc", atUtc.UtcDateTime.ToString("O"));
            update.AddParam("@user_id", userId);
            update.AddParam("@folder_id", folderId);
            update.AddParam("@device_id", deviceId);
            update.AddParam("@relative_path", relativePath);
            update.AddParam("@type", type);
            if (await update.ExecuteNonQueryAsync() > 0)
                return true;
        }
        return await GhostFolderRetirement.TryInsertFolderFileEventAsync(connection, folderId, deviceId, userId, relativePath, type, atUtc);
    }

    /// <summary>The folder's stored seen and downloaded events, with each device's name.</summary>
    internal static Task<IReadOnlyList<FolderFileEventRecord>> ListFileEventsAsync(string dbPath, string folderId) =>
        ReadFolderFileEventsAsync(dbPath, folderId, "e.type IN ('seen', 'downloaded')");

    /// <summary>
    /// The folder's file-open telemetry: the opened events, leaving out those a device reported
    /// while its latest reporting marker before the event was reporting_off.
    /// </summary>
    internal static Task<IReadOnlyList<FolderFileEventRecord>> ListFileOpenTelemetryAsync(string dbPath, string folderId) =>
        ReadFolderFileEventsAsync(dbPath, folderId, """
e.type = 'opened'
  AND COALESCE((SELECT r.type FROM folder_file_events r
                WHERE r.folder_id = e.folder_id AND r.device_id = e.device_id
                  AND r.type IN ('reporting_off', 'reporting_on') AND r.at_utc <= e.at_utc
                ORDER BY r.at_utc DESC LIMIT 1), 'reporting_on') = 'reporting_on'
""");

    private static async Task<IReadOnlyList<FolderFileEventRecord>> ReadFolderFileEventsAsync(string dbPath, string folderId, string typeFilter)
    {
        var items = new List<FolderFileEventRecord>();
        if (!MetadataDbExists(dbPath))
            return items;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = $"""
SELECT e.device_id, d.name, e.user_id, e.relative_path, e.type, e.at_utc
FROM folder_file_events e
LEFT JOIN devices d ON d.id = e.device_id
WHERE e.folder_id = @folder_id AND {typeFilter}
ORDER BY e.at_utc;
""";
        command.AddParam("@folder_id", folderId);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            items.Add(new FolderFileEventRecord(
                reader.GetString(0),
                reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5)));
        }
        return items;
    }
}
