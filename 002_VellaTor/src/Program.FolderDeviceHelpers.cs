using System.Data.Common;
using Serilog;
using VellaTor.Core.Auth;
using VellaTor.Core.Data;
using VellaTor.Core.Storage;
using VellaTor.Server;

/// <summary>
/// Folder, device and subscription helpers the membership and folder handlers call.
/// </summary>
internal partial class Program
{
    /// <summary>
    /// Whether the user holds a live membership of the folder (see <see cref="HasAccessRole"/>):
    /// an active one, or with <paramref name="requirePending"/> an invitation still pending.
    /// </summary>
    internal static Task<bool> UserHasFolderAccessAsync(string dbPath, string userId, string folderId, bool requirePending = false) =>
        HasAccessRole(dbPath, userId, folderId, requirePending);

    /// <summary>The account's live (non-revoked) devices, oldest first.</summary>
    internal static async Task<IReadOnlyList<AccountDeviceRecord>> GetAccountDevicesAsync(string dbPath, string userId)
    {
        var devices = new List<AccountDeviceRecord>();
        if (string.IsNullOrWhiteSpace(userId) || !MetadataDbExists(dbPath))
            return devices;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, name, platform, full_folder_sync_supported
            FROM devices
            WHERE user_id = @user_id AND revoked_at_utc IS NULL
            ORDER BY created_at_utc, id;
            """;
        command.AddParam("@user_id", userId);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            devices.Add(new AccountDeviceRecord(
                reader.GetString(0),
                reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                // A NULL flag reads as supported, the column's default.
                reader.IsDBNull(3) || reader.GetI64(3) != 0));
        }
        return devices;
    }

    /// <summary>The owning account of a live device; null for an unknown or revoked device.</summary>
    internal static async Task<string?> GetAccountDeviceUserIdAsync(string dbPath, string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId) || !MetadataDbExists(dbPath))
            return null;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT user_id FROM devices WHERE id = @id AND revoked_at_utc IS NULL LIMIT 1;";
        command.AddParam("@id", deviceId.Trim());
        return await command.ExecuteScalarAsync() is string userId ? userId : null;
    }

    /// <summary>
    /// Whether a live device can keep a full copy of a folder (devices.full_folder_sync_supported);
    /// false for an unknown or revoked device.
    /// </summary>
    internal static async Task<bool> DeviceSupportsFolderSubscriptionAsync(string dbPath, string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId) || !MetadataDbExists(dbPath))
            return false;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = """
            SELECT full_folder_sync_supported
            FROM devices
            WHERE id = @id AND revoked_at_utc IS NULL
            LIMIT 1;
            """;
        command.AddParam("@id", deviceId.Trim());
        var value = await command.ExecuteScalarAsync();
        return value is not null && value is not DBNull && Convert.ToInt64(value) != 0;
    }

    /// <summary>Each device's own subscription choice for the folder (folder_device_subs), by device id.</summary>
    internal static async Task<IReadOnlyDictionary<string, bool>> GetFolderDeviceSubscriptionsAsync(string dbPath, string folderId)
    {
        var subscriptions = new Dictionary<string, bool>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(folderId) || !MetadataDbExists(dbPath))
            return subscriptions;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT device_id, enabled FROM folder_device_subs WHERE folder_id = @folder_id;";
        command.AddParam("@folder_id", folderId);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            subscriptions[reader.GetString(0)] = !reader.IsDBNull(1) && reader.GetI64(1) != 0;
        return subscriptions;
    }

    /// <summary>Records a device's subscription choice for a folder, replacing any earlier one.</summary>
    internal static async Task SetFolderSubscriptionAsync(
        string dbPath,
        string folderId,
        string deviceId,
        bool enabled,
        DateTimeOffset nowUtc)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO folder_device_subs (folder_id, device_id, enabled, updated_at_utc)
            VALUES (@folder_id, @device_id, @enabled, @updated_at_utc)
            ON CONFLICT (folder_id, device_id) DO UPDATE
            SET enabled = excluded.enabled, updated_at_utc = excluded.updated_at_utc;
            """;
        command.AddParam("@folder_id", folderId);
        command.AddParam("@device_id", deviceId);
        command.AddParam("@enabled", enabled ? 1 : 0);
        command.AddParam("@updated_at_utc", nowUtc.UtcDateTime.ToString("O"));
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Sets the folder's default device scope (stored normalized). Devices that already made their
    /// own choice keep it; the others follow the new scope. Folders keep no change time, so
    /// <paramref name="nowUtc"/> is not stored.
    /// </summary>
    internal static async Task SetFolderDefaultScopeAsync(string dbPath, string folderId, string scope, DateTimeOffset nowUtc)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "UPDATE folders SET default_scope = @scope WHERE id = @id;";
        command.AddParam("@scope", VellaTor.Core.Folders.FolderScope.Normalize(scope));
        command.AddParam("@id", folderId);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>Renames the folder.</summary>
    internal static async Task SetFolderDisplayNameAsync(string dbPath, string folderId, string displayName)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "UPDATE folders SET display_name = @display_name WHERE id = @id;";
        command.AddParam("@display_name", displayName);
        command.AddParam("@id", folderId);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// One file_records row, read from the columns in the order the record store selects them:
    /// id, relative_path, original_file_name, stored_file_name, size, content_hash, version,
    /// uploaded_at_utc, is_deleted, renamed_to_relative_path, folder_id, transfer_type,
    /// base_blob_hash, delta_stored_file_name, logical_size_bytes, logical_content_hash,
    /// wire_size_bytes, wire_content_hash.
    /// </summary>
    internal static FileRecord ReadFileRecord(DbDataReader reader) => new(
        reader.GetString(0),
        reader.GetString(1),
        reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
        reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
        reader.GetI64(4),
        reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
        reader.GetI32(6),
        DateTimeOffset.Parse(reader.GetString(7)),
        !reader.IsDBNull(8) && reader.GetI64(8) != 0,
        reader.IsDBNull(9) ? null! : reader.GetString(9),
        reader.GetString(10),
        reader.IsDBNull(11) ? "full" : reader.GetString(11),
        reader.IsDBNull(12) ? null : reader.GetString(12),
        reader.IsDBNull(13) ? null : reader.GetString(13),
        reader.IsDBNull(14) ? null : reader.GetI64(14),
        reader.IsDBNull(15) ? null : reader.GetString(15),
        reader.IsDBNull(16) ? null : reader.GetI64(16),
        reader.IsDBNull(17) ? null : reader.GetString(17));

    private const string FileRecordColumns =
        "id, relative_path, original_file_name, stored_file_name, size, content_hash, version, uploaded_at_utc, is_deleted, renamed_to_relative_path, folder_id, transfer_type, base_blob_hash, delta_stored_file_name, logical_size_bytes, logical_content_hash, wire_size_bytes, wire_content_hash";

    /// <summary>The file record with this id; null when there is none or no database yet.</summary>
    internal static async Task<FileRecord?> LoadFileRecordByIdAsync(string dbPath, string recordId)
    {
        if (string.IsNullOrWhiteSpace(recordId) || !MetadataDbExists(dbPath))
            return null;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var select = connection.CreateCommand();
        select.CommandText = "SELECT " + FileRecordColumns + " FROM file_records WHERE id = @id LIMIT 1;";
        select.AddParam("@id", recordId);
        await using var reader = await select.ExecuteReaderAsync();
        return await reader.ReadAsync() ? ReadFileRecord(reader) : null;
    }

    /// <summary>
    /// Every file record of every folder, grouped by folder, then by path (case-insensitive), versions
    /// ascending; empty when there is no database yet.
    /// </summary>
    internal static async Task<List<FileRecord>> LoadAllFileRecordsAsync(string dbPath)
    {
        var records = new List<FileRecord>();
        if (!MetadataDbExists(dbPath))
            return records;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var select = connection.CreateCommand();
        select.CommandText = "SELECT " + FileRecordColumns + " FROM file_records ORDER BY folder_id, relative_path COLLATE NOCASE, version;";
        await using var reader = await select.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            records.Add(ReadFileRecord(reader));
        return records;
    }

    /// <summary>
    /// True when the staged blob store no longer holds <paramref name="storedFileName"/> (a blank
    /// name counts as missing).
    /// </summary>
    internal static bool IsStagedBlobMissing(string storedFileName) =>
        string.IsNullOrWhiteSpace(storedFileName)
        || !stagedBlobStorage.ExistsAsync(storedFileName).GetAwaiter().GetResult();

    /// <summary>Appends a change event inside the caller's transaction (see <see cref="InsertChangeEventAsync"/>).</summary>
    internal static Task AppendChangeAsync(
        DbConnection connection,
        DbTransaction transaction,
        FileRecord record,
        ChangeOperationType operation,
        string? uploadOperationId) =>
        InsertChangeEventAsync(connection, transaction, record, operation, uploadOperationId);

    /// <summary>
    /// Stored blob names that durable retention keeps (names ignore case): the blobs of the file
    /// records retention protects (see <see cref="DurableRetention.AddProtectedFileRecordBlobsAsync"/>),
    /// and with <paramref name="includeTombstones"/> also the blobs of deleted records still
    /// restorable from the trash.
    /// </summary>
    internal static async Task<HashSet<string>> ListProtectedDurableBlobNamesAsync(
        string dbPath,
        bool includeTombstones,
        DateTimeOffset? supersededGraceCutoffUtc)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!MetadataDbExists(dbPath))
            return names;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await DurableRetention.AddProtectedFileRecordBlobsAsync(connection, supersededGraceCutoffUtc, names);
        if (!includeTombstones)
            return names;

        var command = connection.CreateCommand();
        command.CommandText = """
            SELECT fr.stored_file_name, fr.delta_stored_file_name
            FROM trash_items ti
            INNER JOIN file_records fr ON fr.id = ti.deleted_record_id
            WHERE ti.restored_at_utc IS NULL
              AND ti.expires_at_utc > @now_utc;
            """;
        command.AddParam("@now_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            for (var ordinal = 0; ordinal < 2; ordinal++)
            {
                if (!reader.IsDBNull(ordinal) && !string.IsNullOrWhiteSpace(reader.GetString(ordinal)))
                    names.Add(reader.GetString(ordinal));
            }
        }
        return names;
    }

    /// <summary>
    /// Physically deletes blobs whose rows were just expired, skipping any name still in use: a
    /// staged blob row not yet expired, or a blob durable retention (trash included) still keeps.
    /// Failures are logged and counted, never thrown, since callers run this in the background.
    /// </summary>
    internal static async Task CleanupOrphansAsync(string dbPath, IBlobStorage blobStorage, IReadOnlyCollection<string> blobNames)
    {
        if (blobNames.Count == 0)
            return;
        try
        {
            var protectedNames = await ListProtectedDurableBlobNamesAsync(
                dbPath,
                includeTombstones: true,
                DurableRetention.SupersedeGraceCutoffUtc(DateTimeOffset.UtcNow));
            await using var connection = ServerDb.Create(dbPath);
            await connection.OpenAsync();
            var stillStaged = connection.CreateCommand();
            stillStaged.CommandText = """
                SELECT 1 FROM staged_blobs
                WHERE stored_file_name = @stored_file_name AND status <> 'expired'
                LIMIT 1;
                """;
            var nameParameter = stillStaged.AddParam("@stored_file_name");
            foreach (var blobName in blobNames.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (protectedNames.Contains(blobName))
                    continue;
                nameParameter.Value = blobName;
                if (await stillStaged.ExecuteScalarAsync() is not null)
                    continue;
                await DeleteBlobWithRetriesAsync(blobStorage, blobName);
            }
        }
        catch (Exception ex)
        {
            Interlocked.Increment(ref cleanupFailuresTotalCounter);
            Log.Warning(ex, "Orphan blob cleanup failed for {Count} blob(s)", blobNames.Count);
        }
    }

    /// <summary>Staged blobs every required device has acknowledged since start (see <see cref="RecordCompletedStagedBlob"/>).</summary>
    internal static long stagedBlobsCompletedCounter;
    /// <summary>Sum, in milliseconds, of the time those blobs took from staging to the last acknowledgement.</summary>
    internal static long stagedBlobDeliveryMillisTotal;

    /// <summary>
    /// Counts a staged blob that just became fully acknowledged, and its delivery time from
    /// <paramref name="stagedAtRaw"/> (round-trip text; an unreadable or missing time adds no latency).
    /// </summary>
    internal static void RecordCompletedStagedBlob(string? stagedAtRaw, DateTimeOffset acknowledgedAtUtc)
    {
        Interlocked.Increment(ref stagedBlobsCompletedCounter);
        if (stagedAtRaw is not null
            && DateTimeOffset.TryParse(stagedAtRaw, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var stagedAtUtc)
            && acknowledgedAtUtc >= stagedAtUtc)
        {
            Interlocked.Add(ref stagedBlobDeliveryMillisTotal, (long)(acknowledgedAtUtc - stagedAtUtc).TotalMilliseconds);
        }
    }

    /// <summary>
    /// True when no device that must receive the record is still missing its acknowledgement: every
    /// live, full-folder-sync device (other than the origin) of an active member, subscribed under
    /// the folder's default scope, has a staged_blob_acks row. A record with no folder, or whose
    /// folder is gone, needs no further acknowledgement. <paramref name="folderScopeCache"/> (folder
    /// id to default scope, null for a missing folder) spares a batch repeated scope lookups.
    /// </summary>
    internal static async Task<bool> IsAckedByAllRequiredDevicesAsync(
        DbConnection connection,
        DbTransaction transaction,
        string recordId,
        string? originDeviceId,
        Dictionary<string, string?>? folderScopeCache = null)
    {
        var folderCommand = connection.CreateCommand();
        folderCommand.Transaction = transaction;
        folderCommand.CommandText = "SELECT folder_id FROM file_records WHERE id = @id LIMIT 1;";
        folderCommand.AddParam("@id", recordId);
        if (await folderCommand.ExecuteScalarAsync() is not string folderId || string.IsNullOrWhiteSpace(folderId))
            return true;

        if (folderScopeCache is null || !folderScopeCache.TryGetValue(folderId, out var scope))
        {
            var scopeCommand = connection.CreateCommand();
            scopeCommand.Transaction = transaction;
            scopeCommand.CommandText = "SELECT COALESCE(default_scope, 'all_devices') FROM folders WHERE id = @id LIMIT 1;";
            scopeCommand.AddParam("@id", folderId);
            scope = await scopeCommand.ExecuteScalarAsync() as string;
            if (folderScopeCache is not null)
                folderScopeCache[folderId] = scope;
        }
        if (scope is null)
            return true;

        var pendingCommand = connection.CreateCommand();
        pendingCommand.Transaction = transaction;
        pendingCommand.CommandText = """
            SELECT 1
            FROM devices d
            WHERE d.revoked_at_utc IS NULL
              AND d.full_folder_sync_supported = 1
              AND d.id <> @origin_device_id
              AND EXISTS (
                  SELECT 1
                  FROM folder_members fm
                  LEFT JOIN folder_device_subs s ON s.folder_id = fm.folder_id AND s.device_id = d.id
                  WHERE fm.folder_id = @folder_id AND fm.user_id = d.user_id
                    AND fm.status = 'active' AND fm.removed_at_utc IS NULL
                    AND (CASE WHEN @scope = 'selected'
                              THEN COALESCE(s.enabled, 0) ELSE COALESCE(s.enabled, 1) END) = 1)
              AND NOT EXISTS (SELECT 1 FROM staged_blob_acks a WHERE a.record_id = @record_id AND a.device_id = d.id)
            LIMIT 1;
            """;
        pendingCommand.AddParam("@origin_device_id", originDeviceId ?? string.Empty);
        pendingCommand.AddParam("@folder_id", folderId);
        pendingCommand.AddParam("@scope", VellaTor.Core.Folders.FolderScope.Normalize(scope));
        pendingCommand.AddParam("@record_id", recordId);
        return await pendingCommand.ExecuteScalarAsync() is null;
    }

    /// <summary>
    /// Forgets a stored blob that was confirmed deleted: its acked and expired staged rows are marked
    /// blob-deleted and its package metadata removed, in one transaction
    /// (<see cref="PackageObjectStore.FinalizeDeletedStoredBlobAsync"/>).
    /// </summary>
    internal static async Task RemoveReferenceMetadataAsync(string dbPath, string storedFileName, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(storedFileName) || !MetadataDbExists(dbPath))
            return;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync(cancellationToken);
        await PackageObjectStore.FinalizeDeletedStoredBlobAsync(connection, storedFileName, DateTimeOffset.UtcNow);
    }

    // Device registration (Program.DeviceUpsert) asks for these under older names.

    /// <summary>Whether the device was ever bound to the account (see <see cref="IsDeviceBoundToUserAsync"/>).</summary>
    internal static Task<bool> IsDeviceKnownToAccountAsync(DbConnection connection, DbTransaction transaction, string deviceId, string userId) =>
        IsDeviceBoundToUserAsync(connection, transaction, deviceId, userId);

    /// <summary>Refuses a device past the plan's device limit (see <see cref="EnsureDeviceLimit"/>).</summary>
    internal static void TrackDeviceRegistrationForPlan(bool monetizationEnabledForAccount, string? plan, int activeDeviceCount) =>
        EnsureDeviceLimit(monetizationEnabledForAccount, plan ?? string.Empty, activeDeviceCount);

    /// <summary>
    /// When the device still holds a live session issued to another account (it has just moved to
    /// <paramref name="userId"/>), takes that session over for the new owner: the device's other
    /// sessions and all its access tokens are purged, and the adopted session gets fresh tokens under
    /// the new owner, keeping its id. Null when there is no such session.
    /// Runs in the caller's transaction, which already holds the device's ownership lock.
    /// </summary>
    internal static async Task<(AuthSessionTokens Tokens, int Purged)?> TryAdoptForeignAccountSessionAsync(
        DbConnection connection,
        DbTransaction transaction,
        string deviceId,
        string userId,
        DateTimeOffset nowUtc,
        TimeSpan accessTokenTtl,
        TimeSpan refreshTokenTtl)
    {
        var find = connection.CreateCommand();
        find.Transaction = transaction;
        find.CommandText = """
            SELECT session_id
            FROM auth_sessions
            WHERE device_id = @device_id AND user_id <> @user_id AND revoked_at_utc IS NULL
            ORDER BY issued_at_utc DESC
            LIMIT 1;
            """;
        find.AddParam("@device_id", deviceId);
        find.AddParam("@user_id", userId);
        if (await find.ExecuteScalarAsync() is not string sessionId)
            return null;

        var purge = connection.CreateCommand();
        purge.Transaction = transaction;
        // One session per device, as a fresh session would leave: every other session of the
        // device goes, and so do all its access tokens (the adopted session gets a new one below).
        purge.CommandText = """
            DELETE FROM auth_access_tokens WHERE device_id = @device_id;
            DELETE FROM auth_sessions WHERE device_id = @device_id AND session_id <> @session_id;
            """;
        purge.AddParam("@device_id", deviceId);
        purge.AddParam("@session_id", sessionId);
        var purged = await purge.ExecuteNonQueryAsync();

        var accessToken = ServerHelpers.GenerateSessionToken();
        var refreshToken = ServerHelpers.GenerateSessionToken();
        var accessExpiresAtUtc = nowUtc.Add(accessTokenTtl);
        var refreshExpiresAtUtc = nowUtc.Add(refreshTokenTtl);
        var adopt = connection.CreateCommand();
        adopt.Transaction = transaction;
        adopt.CommandText = """
            UPDATE auth_sessions
            SET user_id = @user_id,
                issued_at_utc = @issued_at_utc,
                access_token_hash = @access_token_hash,
                access_expires_at_utc = @access_expires_at_utc,
                refresh_token_hash = @refresh_token_hash,
                refresh_expires_at_utc = @refresh_expires_at_utc,
                prev_access_token_hash = NULL,
                prev_refresh_token_hash = NULL,
                rotated_at_utc = NULL
            WHERE session_id = @session_id;
            INSERT INTO auth_access_tokens(access_token_hash, session_id, device_id, user_id, expires_at_utc)
            VALUES(@access_token_hash, @session_id, @device_id, @user_id, @access_expires_at_utc);
            """;
        adopt.AddParam("@user_id", userId);
        adopt.AddParam("@device_id", deviceId);
        adopt.AddParam("@session_id", sessionId);
        adopt.AddParam("@issued_at_utc", nowUtc.UtcDateTime.ToString("O"));
        adopt.AddParam("@access_token_hash", ServerHelpers.HashSessionToken(accessToken));
        adopt.AddParam("@access_expires_at_utc", accessExpiresAtUtc.UtcDateTime.ToString("O"));
        adopt.AddParam("@refresh_token_hash", ServerHelpers.HashSessionToken(refreshToken));
        adopt.AddParam("@refresh_expires_at_utc", refreshExpiresAtUtc.UtcDateTime.ToString("O"));
        await adopt.ExecuteNonQueryAsync();

        return (new AuthSessionTokens(accessToken, accessExpiresAtUtc, refreshToken, refreshExpiresAtUtc), purged);
    }

    /// <summary>
    /// The relay payloads of a folder about to lose its rows, each as a retirement hold: the blob,
    /// the account its bytes stay charged to until the blob is gone (its uploader, else the folder's
    /// owner) and its size. Sizes come from <paramref name="preMeasured"/>, else from fresh stored
    /// measurements, else are measured now (see
    /// <see cref="FolderPayloadDeletionSizing.MeasureAndPersistForDeletionAsync"/>); measuring that
    /// cannot finish within <paramref name="leasedBudget"/>, or needs a store that is not given,
    /// throws <see cref="FolderPayloadDeletionSizing.LeasedMeasurementBudgetExceededException"/>.
    /// </summary>
    internal static async Task<IReadOnlyList<(string Key, string EnqueueSource, long Budget)>> MeasureFolderPayloadHoldsAsync(
        string dbPath,
        IBlobStorage? blobStorage,
        string folderId,
        IReadOnlyDictionary<string, long>? preMeasured = null,
        TimeSpan? leasedBudget = null)
    {
        List<string> blobNames;
        string? folderOwner;
        await using (var connection = ServerDb.Create(dbPath))
        {
            await connection.OpenAsync();
            blobNames = await FolderPayloadDeletionSizing.ReadFolderPayloadBlobNamesAsync(connection, folderId, CancellationToken.None);
            var ownerCommand = connection.CreateCommand();
            ownerCommand.CommandText = "SELECT user_id FROM folders WHERE id = @id LIMIT 1;";
            ownerCommand.AddParam("@id", folderId);
            folderOwner = await ownerCommand.ExecuteScalarAsync() as string;
        }
        if (blobNames.Count == 0)
            return [];

        var sizes = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var name in blobNames)
        {
            if (preMeasured is not null && preMeasured.TryGetValue(name, out var size))
                sizes[name] = Math.Max(0L, size);
        }
        var unmeasured = blobNames.Count(name => !sizes.ContainsKey(name));
        if (unmeasured > 0)
        {
            if (blobStorage is null)
                throw new FolderPayloadDeletionSizing.LeasedMeasurementBudgetExceededException(unmeasured);
            using var budget = leasedBudget is { } limit ? new CancellationTokenSource(limit) : new CancellationTokenSource();
            using var probeSlots = new SemaphoreSlim(8);
            try
            {
                var run = await FolderPayloadDeletionSizing.MeasureAndPersistForDeletionAsync(
                    dbPath, blobStorage, folderId, probeSlots, 4, budget.Token);
                foreach (var (name, size) in run.Sizes)
                    sizes.TryAdd(name, size);
            }
            catch (OperationCanceledException) when (budget.IsCancellationRequested)
            {
                throw new FolderPayloadDeletionSizing.LeasedMeasurementBudgetExceededException(unmeasured);
            }
        }

        var holds = new List<(string Key, string EnqueueSource, long Budget)>(blobNames.Count);
        await using (var connection = ServerDb.Create(dbPath))
        {
            await connection.OpenAsync();
            var uploader = connection.CreateCommand();
            uploader.CommandText = """
                SELECT user_id FROM staged_blobs
                WHERE stored_file_name = @stored_file_name AND user_id IS NOT NULL AND trim(user_id) <> ''
                ORDER BY staged_at_utc
                LIMIT 1;
                """;
            var nameParameter = uploader.AddParam("@stored_file_name");
            foreach (var name in blobNames)
            {
                nameParameter.Value = name;
                var owner = await uploader.ExecuteScalarAsync() as string ?? folderOwner;
                // A payload nobody can be charged for needs no retirement hold.
                if (string.IsNullOrWhiteSpace(owner))
                    continue;
                holds.Add((name, owner, sizes.TryGetValue(name, out var size) ? size : 0L));
            }
        }
        return holds;
    }

    /// <summary>
    /// The folder's relay payloads as (stored name, charged account, size) for a sync-state reset
    /// (see <see cref="MeasureFolderPayloadHoldsAsync"/>), measured in the shared staged store. At
    /// most <paramref name="leasedBudget"/> payloads may still need measuring; more throws
    /// <see cref="FolderPayloadDeletionSizing.LeasedMeasurementBudgetExceededException"/>.
    /// </summary>
    internal static async Task<IReadOnlyList<(string StoredFileName, string PayloadKey, long MeasuredSizeBytes)>> CollectFolderRelayPayloadsAsync(
        string dbPath,
        string blobStorage,
        string folderId,
        IReadOnlyDictionary<string, long>? preMeasured,
        long? leasedBudget)
    {
        if (leasedBudget is { } allowed)
        {
            await using var connection = ServerDb.Create(dbPath);
            await connection.OpenAsync();
            var names = await FolderPayloadDeletionSizing.ReadFolderPayloadBlobNamesAsync(connection, folderId, CancellationToken.None);
            var cutoff = (DateTimeOffset.UtcNow - FolderPayloadDeletionSizing.MeasurementTtl).UtcDateTime.ToString("O");
            var stored = connection.CreateCommand();
            stored.CommandText = "SELECT 1 FROM relay_blob_measured_sizes WHERE blob_name = @blob AND measured_at_utc >= @cutoff LIMIT 1;";
            var blobParameter = stored.AddParam("@blob");
            stored.AddParam("@cutoff", cutoff);
            long unmeasured = 0;
            foreach (var name in names)
            {
                if (preMeasured is not null && preMeasured.ContainsKey(name))
                    continue;
                blobParameter.Value = name;
                if (await stored.ExecuteScalarAsync() is null)
                    unmeasured++;
            }
            if (unmeasured > allowed)
                throw new FolderPayloadDeletionSizing.LeasedMeasurementBudgetExceededException(unmeasured);
        }

        var holds = await MeasureFolderPayloadHoldsAsync(dbPath, stagedBlobStorage, folderId, preMeasured);
        return holds.Select(hold => (hold.Key, hold.EnqueueSource, hold.Budget)).ToList();
    }
}
