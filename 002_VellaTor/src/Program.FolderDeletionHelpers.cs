using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Serilog;
using VellaTor.Core.Data;
using VellaTor.Core.Storage;
using VellaTor.Server;
using VellaTor.Server.Data;
using VellaTor.Server.Transfers;

/// <summary>
/// What the folder delete, reset and deletion-impact handlers (Program-Membership-Destructive.cs,
/// Program.FolderDeletion.cs) call and no piece declared: the impact preview and its revision,
/// the active-transfer count, the upload-session fences around the lease, the row deletion and
/// the payload cleanup after it.
/// </summary>
internal partial class Program
{
    /// <summary>The most relay bytes a folder may hold and still be deleted for everyone.</summary>
    private sealed record FolderDeleteSizing(long MaxPayloadBytes);

    /// <summary>The relay's staged capacity bounds a deletion; none configured (0 or less) bounds nothing.</summary>
    private static FolderDeleteSizing folderDeleteSizing =>
        new(options.MaxTotalStagedBytes > 0 ? options.MaxTotalStagedBytes : long.MaxValue);

    /// <summary>The upload sessions of a folder a lifecycle operation fenced (see <see cref="FenceUploadSessionsForDeletionAsync"/>).</summary>
    private sealed record FolderUploadFence(
        bool Acquired,
        IReadOnlyList<(string OperationId, string PayloadSetId)> RecoveryIdentities,
        IReadOnlyList<string> NewlyFencedOperationIds);

    /// <summary>
    /// Payloads a committed folder deletion left to clean up beyond its queued holds (its upload
    /// chunks), by delete token, until <see cref="QueueFolderPayloadCleanupAsync"/> takes them.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyList<string>> pendingFolderDeletePayloads = new(StringComparer.Ordinal);

    /// <summary>
    /// What deleting the folder for everyone would affect: the owner's devices, the other active
    /// members with their devices, the pending invitations and the active transfers
    /// (<paramref name="countActiveTransfers"/> over the owner's device ids). Share links carry no
    /// folder here, so none counts. The revision is a hash of all of it, the cancel revision the
    /// same without the transfers, so a deletion that cancels transfers may confirm either.
    /// </summary>
    internal static async Task<FolderDeletionImpact> ComputeFolderDeletionImpactAsync(
        string dbPath,
        FolderRecord folder,
        DateTimeOffset nowUtc,
        Func<IReadOnlySet<string>, int> countActiveTransfers)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var ownerDevices = new SortedSet<string>(StringComparer.Ordinal);
        await using (var devices = connection.CreateCommand())
        {
            devices.CommandText = "SELECT id FROM devices WHERE user_id = @user AND revoked_at_utc IS NULL;";
            devices.AddParam("@user", folder.UserId);
            await using var reader = await devices.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                ownerDevices.Add(reader.GetString(0));
        }

        var people = new List<FolderDeletionPersonImpact>();
        await using (var members = connection.CreateCommand())
        {
            members.CommandText = """
                SELECT m.user_id, COALESCE(u.display_name, ''), m.role,
                       (SELECT COUNT(*) FROM devices d WHERE d.user_id = m.user_id AND d.revoked_at_utc IS NULL)
                FROM folder_members m LEFT JOIN users u ON u.id = m.user_id
                WHERE m.folder_id = @folder AND m.user_id <> @owner AND m.removed_at_utc IS NULL AND m.status = 'active'
                ORDER BY m.user_id;
                """;
            members.AddParam("@folder", folder.FolderId);
            members.AddParam("@owner", folder.UserId);
            await using var reader = await members.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                people.Add(new FolderDeletionPersonImpact(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetI32(3)));
        }

        var invitations = new List<string>();
        await using (var invites = connection.CreateCommand())
        {
            invites.CommandText = """
                SELECT id FROM invites
                WHERE folder_id = @folder AND consumed_at_utc IS NULL AND revoked_at_utc IS NULL AND expires_at_utc > @now
                ORDER BY id;
                """;
            invites.AddParam("@folder", folder.FolderId);
            invites.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
            await using var reader = await invites.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                invitations.Add(reader.GetString(0));
        }

        var transfers = countActiveTransfers(ownerDevices);
        var state = string.Join('\n',
            new[] { folder.FolderId, folder.DisplayName, string.Join(',', ownerDevices), string.Join(',', invitations) }
                .Concat(people.Select(person => $"{person.UserId}:{person.Role}:{person.DeviceCount}")));
        return new FolderDeletionImpact(
            folder.FolderId,
            folder.DisplayName,
            ImpactRevision(state + "\ntransfers:" + transfers),
            ownerDevices.Count,
            people.Count,
            people.Sum(person => person.DeviceCount),
            invitations.Count,
            0,
            transfers,
            people,
            ImpactRevision(state));
    }

    private static string ImpactRevision(string state) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(state)), 0, 16).ToLowerInvariant();

    /// <summary>
    /// The folder's transfers in flight: its open upload sessions touched within the session time
    /// to live, and the devices outside <paramref name="ownerDeviceIds"/> whose fresh sync progress
    /// still reports pending uploads.
    /// </summary>
    static int CountActiveFolderTransfers(string fid, DateTimeOffset nowUtc, IReadOnlySet<string> ownerDeviceIds)
    {
        using var connection = ServerDb.Create(metadataDbPath);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM upload_sessions WHERE folder_id = @folder AND state = 'open' AND updated_at_utc >= @cutoff;";
        command.AddParam("@folder", fid);
        command.AddParam("@cutoff", nowUtc.AddHours(-options.UploadSessionTtlHours).UtcDateTime.ToString("O"));
        var sessions = Convert.ToInt32(command.ExecuteScalar());
        var devices = folderSyncProgress.TryGetValue(fid, out var progress)
            ? progress.Count(entry => !ownerDeviceIds.Contains(entry.Key)
                                      && entry.Value.PendingUploads > 0
                                      && nowUtc - entry.Value.ReportedAtUtc <= syncProgressFreshness)
            : 0;
        return sessions + devices;
    }

    /// <summary>An If-Match value without its weak prefix and quotes; null when blank.</summary>
    static string? NormalizeIfMatchRevision(string? ifMatch)
    {
        var value = (ifMatch ?? string.Empty).Trim();
        if (value.StartsWith("W/", StringComparison.Ordinal))
            value = value[2..];
        value = value.Trim().Trim('"').Trim();
        return value.Length == 0 ? null : value;
    }

    /// <summary>The newest version of a path in a folder (see <see cref="LoadUploadHeadRecordAsync"/>).</summary>
    static Task<FileRecord?> GetFileRecordAsync(string dbPath, string folderId, string relativePath) =>
        LoadUploadHeadRecordAsync(dbPath, folderId, relativePath);

    /// <summary>The write-lease key of a folder: its id, as the folder handlers take it.</summary>
    static string FolderLeaseScope(string folderId) => folderId;

    /// <summary>
    /// Fences the folder's upload sessions before its deletion or reset takes their payloads (see
    /// <see cref="TryFenceAndSnapshotUploadSessionsAsync"/>); each fenced session is a payload set
    /// of its own.
    /// </summary>
    static async Task<FolderUploadFence> FenceUploadSessionsForDeletionAsync(
        DurableUploadReservationStore reservationStore,
        string dbPath,
        IBlobStorage blobStorage,
        string folderId,
        DateTimeOffset reservationExpiryUtc,
        IReadOnlyDictionary<string, UploadSessionFootprint>? preMeasuredFootprints)
    {
        var (success, sessions, fenced, failure) = await TryFenceAndSnapshotUploadSessionsAsync(
            reservationStore, dbPath, blobStorage, folderId, reservationExpiryUtc, preMeasuredFootprints);
        if (!success)
            Log.Warning("Upload sessions of folder {FolderId} could not be fenced: {Reason}", folderId, failure);
        return new FolderUploadFence(
            success,
            sessions.Select(session => (session.OperationId, session.SessionId)).ToList(),
            fenced);
    }

    /// <summary>Lifts the fences this request placed (see <see cref="RestoreUploadSessionCleanupFencesAsync"/>).</summary>
    static Task ReleaseNewlySecuredUploadOperationsAsync(string dbPath, IReadOnlyList<string> operationIds) =>
        RestoreUploadSessionCleanupFencesAsync(operationIds, dbPath);

    /// <summary>
    /// Deletes the folder for everyone under its lease: checks that the live state still matches
    /// the measured <paramref name="impact"/> (else <see cref="FolderMetadataProofMissingException"/>),
    /// then removes every row of the folder in one transaction, its payloads queued for deletion
    /// (<see cref="RemoveFolderMetadataFromDatabaseAsync"/>). The rest of what it names is kept under
    /// <paramref name="deleteToken"/> for <see cref="QueueFolderPayloadCleanupAsync"/>. Returns how
    /// many file records went.
    /// </summary>
    static async Task<int> MarkFolderSnapshotsForDeletionAsync(
        string dbPath,
        FolderRecord folder,
        FolderDeletionImpact impact,
        DateTimeOffset nowUtc,
        string deleteToken,
        string actorUserId,
        bool cancelTransfers)
    {
        var live = await ComputeFolderDeletionImpactAsync(dbPath, folder, nowUtc, ActiveFolderTransferCounter(folder.FolderId, nowUtc));
        if (!string.Equals(live.Revision, impact.Revision, StringComparison.Ordinal)
            && !(cancelTransfers && string.Equals(live.CancelRevision, impact.CancelRevision, StringComparison.Ordinal)))
            throw new FolderMetadataProofMissingException(folder.FolderId);

        int rows;
        await using (var connection = ServerDb.Create(dbPath))
        {
            await connection.OpenAsync();
            await using var count = connection.CreateCommand();
            count.CommandText = "SELECT COUNT(*) FROM file_records WHERE folder_id = @folder;";
            count.AddParam("@folder", folder.FolderId);
            rows = Convert.ToInt32(await count.ExecuteScalarAsync());
        }

        var named = await RemoveFolderMetadataFromDatabaseAsync(dbPath, folder.FolderId, stagedBlobStorage, impact.RelayByteSizes);
        pendingFolderDeletePayloads[deleteToken] = named;
        Log.Information("Folder {FolderId} deleted by {UserId}: {Rows} file record(s), {Payloads} payload name(s)", folder.FolderId, actorUserId, rows, named.Count);
        return rows;
    }

    /// <summary>Deletes the upload staging buffers kept for these folders, if any are left.</summary>
    static Task CleanupStalePauseCheckpointBuffersAsync(string stagingRoot, IEnumerable<string> folderIds) =>
        Task.Run(() =>
        {
            foreach (var folderId in folderIds)
            {
                // Only a plain folder name is a buffer of its own under the staging root.
                if (string.IsNullOrWhiteSpace(folderId) || Path.GetFileName(folderId) != folderId)
                    continue;
                var buffer = Path.Combine(stagingRoot, folderId);
                if (Directory.Exists(buffer))
                    Directory.Delete(buffer, recursive: true);
            }
        });

    /// <summary>
    /// Cleans up the payload sets of a committed folder deletion: the payloads the deletion kept
    /// under its delete token, and the objects each fenced upload session left under its prefix;
    /// then drains the relay payload deletion queue the deletion filled.
    /// </summary>
    static async Task QueueFolderPayloadCleanupAsync(
        string dbPath,
        string folderId,
        string reason,
        string deleteToken,
        IEnumerable<string> payloadSetIds)
    {
        var names = new List<string>();
        foreach (var payloadSetId in payloadSetIds)
        {
            if (pendingFolderDeletePayloads.TryRemove(payloadSetId, out var kept))
                names.AddRange(kept);
            else
                names.AddRange((await stagedBlobStorage.ListAsync(".upload-sessions/" + payloadSetId + "/")).Select(blob => blob.BlobName));
        }

        var deleted = await DeleteUnnamedPayloadsAsync(dbPath, stagedBlobStorage, names);
        var drained = await RelayPayloadDeletionStore.DrainAsync(dbPath, stagedBlobStorage, CancellationToken.None);
        Log.Information("Payload cleanup after {Reason} of folder {FolderId} ({Token}): {Deleted} deleted, {Drained} drained",
            reason, folderId, deleteToken, deleted, drained);
    }

    /// <summary>Resets the folder's sync state (see <see cref="ResetFolderSyncStateCoreAsync"/>); the storage is the shared staged store.</summary>
    static Task<IReadOnlyList<string>?> MarkFolderSnapshotsForResetAsync(
        string dbPath,
        string folderId,
        string actorUserId,
        IBlobStorage blobStorage,
        IReadOnlyDictionary<string, long>? preMeasured,
        long leasedBudget) =>
        ResetFolderSyncStateCoreAsync(dbPath, string.Empty, folderId, actorUserId, preMeasured, leasedBudget);

    /// <summary>
    /// Deletes the payloads a folder reset let go that neither a row nor the deletion queue still
    /// holds, then drains the queue that holds the rest.
    /// </summary>
    static async Task MarkPromotedPayloadsForDeletionAsync(string dbPath, IBlobStorage blobStorage, IReadOnlyList<string> blobNames, string reason)
    {
        var deleted = await DeleteUnnamedPayloadsAsync(dbPath, blobStorage, blobNames);
        var drained = await RelayPayloadDeletionStore.DrainAsync(dbPath, blobStorage, CancellationToken.None);
        Log.Information("Payload cleanup after {Reason}: {Deleted} deleted, {Drained} drained", reason, deleted, drained);
    }

    /// <summary>
    /// Ends the upload sessions a folder reset fenced: the objects under each session's prefix are
    /// deleted, then its recovery rows and reservation are resolved.
    /// </summary>
    static async Task DiscardSessionsForFolderAsync(
        DurableUploadReservationStore reservationStore,
        string dbPath,
        IBlobStorage blobStorage,
        IReadOnlyList<(string OperationId, string PayloadSetId)> sessions)
    {
        foreach (var (operationId, sessionId) in sessions)
        {
            foreach (var blob in await blobStorage.ListAsync(".upload-sessions/" + sessionId + "/"))
                await blobStorage.DeleteIfExistsAsync(blob.BlobName);
            await reservationStore.MarkResolvedAsync(dbPath, operationId, sessionId, CancellationToken.None);
        }
    }

    /// <summary>Ends browse relays over folders that are gone and drains the payload queue (see <see cref="CleanupOrphanedRelayStateBestEffort"/>).</summary>
    static Task InvalidateBrowseRequestsForUploadReservationCleanup(
        ConcurrentDictionary<string, BrowseRelayRequest> requests,
        IBlobStorage blobStorage,
        DurableUploadReservationStore reservationStore,
        Microsoft.Extensions.Logging.ILogger logger) =>
        CleanupOrphanedRelayStateBestEffort(requests, blobStorage, reservationStore, logger);

    /// <summary>Deletes each payload that no row names and the deletion queue doesn't hold; how many it deleted.</summary>
    private static async Task<int> DeleteUnnamedPayloadsAsync(string dbPath, IBlobStorage blobStorage, IEnumerable<string> blobNames)
    {
        var unnamed = new List<string>();
        await using (var connection = ServerDb.Create(dbPath))
        {
            await connection.OpenAsync();
            var existing = new HashSet<string>(StringComparer.Ordinal);
            if (await DbDialect.TableExistsAsync(connection, "sync_package_objects"))
                existing.Add("sync_package_objects");
            await using var transaction = await connection.BeginTransactionAsync();
            await using var queued = connection.CreateCommand();
            queued.Transaction = transaction;
            queued.CommandText = "SELECT 1 FROM relay_payload_deletion_receipts WHERE stored_file_name = @blob LIMIT 1;";
            var blob = queued.AddParam("@blob");
            foreach (var name in blobNames.Distinct(StringComparer.Ordinal))
            {
                blob.Value = name;
                if (await queued.ExecuteScalarAsync() is null && !await IsPayloadStillNamedAsync(connection, transaction, existing, name))
                    unnamed.Add(name);
            }
            await transaction.CommitAsync();
        }

        foreach (var name in unnamed)
            await blobStorage.DeleteIfExistsAsync(name);
        return unnamed.Count;
    }
}
