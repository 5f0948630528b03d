using System.Collections.Concurrent;
using System.Data.Common;
using Microsoft.Extensions.Logging;
using Serilog;
using VellaTor.Core.Auth;
using VellaTor.Core.Data;
using VellaTor.Core.Storage;
using VellaTor.Server;
using VellaTor.Server.Concurrency;
using VellaTor.Server.Data;
using VellaTor.Server.Transfers;

/// <summary>
/// The account cascade behind the account deletion and reset (Program.Endpoints.Identity.Held.cs):
/// the "delete" e-mail code, the shared folders that block it, the row cascade over the tables
/// keyed by the account, and the best-effort cleanups that run once the rows are gone. Payloads go
/// through the relay payload deletion queue (relay_payload_deletion_receipts), so a blob is never
/// deleted while a row still names it. Billing records, deletion evidence
/// (account_deletion_jobs), the lifecycle ledger, the deletion receipts and the team audit trail
/// are kept.
/// </summary>
internal partial class Program
{
    /// <summary>
    /// Measures folders' relay payloads off the request, ahead of a deletion or reset that then
    /// only measures what appeared since; set at start (<see cref="MapAccountLifecycleRoutes"/>).
    /// </summary>
    internal static FolderPayloadMeasurementCoordinator folderPayloadMeasurer = null!;

    /// <summary>
    /// The relay payload deletion drain the account reset runs once its rows are cleared, so the
    /// queued blobs go at once rather than at the next maintenance sweep.
    /// </summary>
    internal static Task<int> DrainRelayPayloadDeletionsAsync(string dbPath, IBlobStorage storage) =>
        RelayPayloadDeletionStore.DrainAsync(dbPath, storage, CancellationToken.None);

    /// <summary>The newest stored code of this address and purpose.</summary>
    internal static Task<EmailOtpRow?> GetEmailOtpRow(string dbPath, string email, string purpose) =>
        GetLatestEmailOtpAsync(dbPath, email, purpose);

    /// <summary>
    /// Stores a new code for this address and purpose, replacing the earlier ones of that purpose,
    /// so only the newest code confirms.
    /// </summary>
    internal static async Task UpsertEmailOtp(string dbPath, string email, string codeHash, DateTimeOffset expiresAtUtc, DateTimeOffset nowUtc, string purpose)
    {
        await using (var connection = ServerDb.Create(dbPath))
        {
            await connection.OpenAsync();
            var delete = connection.CreateCommand();
            delete.CommandText = "DELETE FROM email_otps WHERE LOWER(email) = @email AND purpose = @purpose;";
            delete.AddParam("@email", email.Trim().ToLowerInvariant());
            delete.AddParam("@purpose", purpose);
            await delete.ExecuteNonQueryAsync();
        }
        await StorePendingEmailOtpAsync(dbPath, email, codeHash, expiresAtUtc, nowUtc, purpose);
    }

    /// <summary>
    /// The account the code confirms, or null: no code, a wrong, expired or used-up code, or an
    /// address locked out after too many wrong codes. A wrong code counts an attempt; a right one
    /// is consumed, so it confirms once.
    /// </summary>
    internal static async Task<string?> GetUserIdFromOtpAsync(string dbPath, string? email, string? code, string purpose)
    {
        var normalized = EmailAuthValidation.NormalizeEmail(email);
        if (normalized is null || string.IsNullOrWhiteSpace(code))
            return null;
        var nowUtc = DateTimeOffset.UtcNow;
        if (await IsEmailOtpLockedOutAsync(dbPath, normalized, purpose, nowUtc))
            return null;
        var latest = await GetLatestEmailOtpAsync(dbPath, normalized, purpose);
        if (latest is null || latest.ConsumedAtUtc is not null)
            return null;
        var result = EmailOtp.Verify(latest.CodeHash, latest.ExpiresAtUtc, latest.Attempts, latest.DevicesEnrolled, code.Trim(), nowUtc);
        if (result != EmailOtpVerifyResult.Ok)
        {
            if (result == EmailOtpVerifyResult.InvalidCode)
                await IncrementEmailOtpAttemptsAsync(dbPath, latest.RowId);
            return null;
        }

        await using (var connection = ServerDb.Create(dbPath))
        {
            await connection.OpenAsync();
            var consume = connection.CreateCommand();
            consume.CommandText = "DELETE FROM email_otps WHERE LOWER(email) = @email AND purpose = @purpose;";
            consume.AddParam("@email", normalized);
            consume.AddParam("@purpose", purpose);
            await consume.ExecuteNonQueryAsync();
        }
        return (await GetUserByEmailAsync(dbPath, normalized))?.UserId;
    }

    /// <summary>
    /// The folders the account owns that another account still belongs to: deleting or resetting
    /// the account would take them from their members, so their ownership must move first.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> GetSharedFoldersBlockingUserDeletion(string dbPath, string userId)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = """
            SELECT DISTINCT f.id FROM folders f
            JOIN folder_members m ON m.folder_id = f.id
            WHERE f.user_id = @user AND m.user_id <> @user AND m.removed_at_utc IS NULL
            ORDER BY f.id;
            """;
        command.AddParam("@user", userId);
        var ids = new List<string>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            ids.Add(reader.GetString(0));
        return ids;
    }

    /// <summary>The refusal of a deletion while the account owns folders others share.</summary>
    internal static IResult BlockingSharedFolderResult(string userId) =>
        RuntimeException(
            StatusCodes.Status409Conflict,
            "ownership_transfer_required",
            "Transfer ownership or delete each shared folder before deleting the account.");

    /// <summary>A refusal carrying a machine-readable code (see <see cref="ProblemResult"/>).</summary>
    internal static IResult RuntimeException(int statusCode, string reasonCode, string detail) =>
        ProblemResult(statusCode, reasonCode, detail);

    /// <summary>
    /// Deletes the account: its folders with their files and history, its memberships, devices,
    /// sessions, contacts, clipboard, transfers, share links and staged uploads, and the account
    /// row, in one transaction; every payload no remaining row names is queued for deletion.
    /// Returns the ids of the removed folders. Runs under the caller's write lock.
    /// </summary>
    internal static string[] DeleteAccountSqliteInternal(string dbPath, string userId) =>
        RunAccountCascadeAsync(dbPath, userId, DateTimeOffset.UtcNow, deleteAccount: true, scrubUserRecovery: true, preMeasured: null, leasedBudget: null)
            .GetAwaiter().GetResult().ToArray();

    /// <summary>
    /// Resets the account to a fresh start: its folders with their files and history, its
    /// memberships, clipboard, contact key set, transfers, share links and staged uploads go; the account, its
    /// devices, sessions, contacts and billing stay (its account-key envelopes too, unless
    /// <paramref name="scrubUserRecovery"/>). Payloads that still need measuring count against
    /// <paramref name="leasedBudget"/> (more throws
    /// <see cref="FolderPayloadDeletionSizing.LeasedMeasurementBudgetExceededException"/>); the
    /// queued payloads are drained with <paramref name="drainPayloadDeletions"/>, and the account's
    /// remote desktop sessions are ended. Runs while the caller holds <paramref name="writeLock"/>.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> ClearAccountDataAsync(
        string dbPath,
        string userId,
        DateTimeOffset nowUtc,
        RemoteDesktopSessionBroker? broker,
        IBlobStorage blobStorage,
        WriteLockManager writeLock,
        bool scrubUserRecovery,
        Func<string, IBlobStorage, Task<int>> drainPayloadDeletions,
        IReadOnlyDictionary<string, long>? preMeasured,
        long leasedBudget)
    {
        var deviceIds = await ReadUserDeviceIdsAsync(dbPath, userId);
        var folderIds = await RunAccountCascadeAsync(dbPath, userId, nowUtc, deleteAccount: false, scrubUserRecovery, preMeasured, leasedBudget);
        // The broker runs only where remote desktop is set up; without it there is no session to end.
        foreach (var deviceId in deviceIds)
            broker?.AbortSessionsFor(deviceId, "account-reset");
        try
        {
            await drainPayloadDeletions(dbPath, blobStorage);
        }
        catch (Exception ex)
        {
            // The receipts stay queued; the maintenance sweep drains them.
            Log.Warning(ex, "Account reset payload drain failed; the maintenance sweep retries it");
        }
        return folderIds;
    }

    private static async Task<List<string>> ReadUserDeviceIdsAsync(string dbPath, string userId)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT id FROM devices WHERE user_id = @user;";
        command.AddParam("@user", userId);
        var ids = new List<string>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            ids.Add(reader.GetString(0));
        return ids;
    }

    // Rows of one owned folder (@folder), children before the folder row.
    private static readonly string[] FolderScopedDeletes =
    [
        "DELETE FROM sync_package_items WHERE package_id IN (SELECT package_id FROM sync_package_objects WHERE folder_id = @folder);",
        "DELETE FROM sync_package_objects WHERE folder_id = @folder;",
        "DELETE FROM sync_upload_receipts_v2 WHERE folder_id = @folder;",
        "DELETE FROM trash_items WHERE folder_id = @folder;",
        "DELETE FROM change_events WHERE folder_id = @folder;",
        "DELETE FROM folder_file_events WHERE folder_id = @folder;",
        "DELETE FROM sync_mutation_audit WHERE folder_id = @folder;",
        "DELETE FROM upload_session_chunks WHERE session_id IN (SELECT session_id FROM upload_sessions WHERE folder_id = @folder);",
        "DELETE FROM upload_sessions WHERE folder_id = @folder;",
        "DELETE FROM clipboard_event_recipients WHERE event_id IN (SELECT id FROM clipboard_events WHERE folder_id = @folder);",
        "DELETE FROM clipboard_events WHERE folder_id = @folder;",
        "DELETE FROM folder_key_envelopes WHERE folder_id = @folder;",
        "DELETE FROM folder_device_subs WHERE folder_id = @folder;",
        "DELETE FROM invites WHERE folder_id = @folder;",
        "DELETE FROM ghost_folder_retirements WHERE folder_id = @folder;",
        "DELETE FROM team_workspace_folders WHERE folder_id = @folder;",
        "DELETE FROM folder_members WHERE folder_id = @folder;",
        "DELETE FROM file_records WHERE folder_id = @folder;",
        "DELETE FROM folders WHERE id = @folder;",
    ];

    // The account's own data that a reset clears as well as a deletion (@user).
    private static readonly string[] UserDataDeletes =
    [
        "DELETE FROM folder_members WHERE user_id = @user;",
        "DELETE FROM folder_device_subs WHERE device_id IN (SELECT id FROM devices WHERE user_id = @user);",
        "DELETE FROM folder_key_envelopes WHERE target_device_id IN (SELECT id FROM devices WHERE user_id = @user);",
        "DELETE FROM clipboard_event_recipients WHERE event_id IN (SELECT id FROM clipboard_events WHERE user_id = @user);",
        "DELETE FROM clipboard_applies WHERE event_id IN (SELECT id FROM clipboard_events WHERE user_id = @user);",
        "DELETE FROM clipboard_skips WHERE event_id IN (SELECT id FROM clipboard_events WHERE user_id = @user);",
        "DELETE FROM clipboard_events WHERE user_id = @user;",
        "DELETE FROM clipboard_publish_idempotency WHERE user_id = @user;",
        "DELETE FROM contact_clipboard_device_grants WHERE owner_user_id = @user;",
        "DELETE FROM contact_clipboard_retired_keysets WHERE owner_user_id = @user;",
        "DELETE FROM contact_clipboard_keysets WHERE owner_user_id = @user;",
        "DELETE FROM share_events WHERE share_link_id IN (SELECT id FROM share_links WHERE user_id = @user);",
        "DELETE FROM share_link_owner_copies WHERE link_id IN (SELECT id FROM share_links WHERE user_id = @user);",
        "DELETE FROM share_link_notes WHERE author_user_id = @user;",
        "DELETE FROM share_link_finalizations WHERE user_id = @user;",
        "DELETE FROM share_links WHERE user_id = @user;",
        "DELETE FROM manual_transfer_notes WHERE author_user_id = @user;",
        "DELETE FROM manual_transfers WHERE user_id = @user OR recipient_user_id = @user;",
        "DELETE FROM manual_transfer_batch_slots WHERE batch_id IN (SELECT id FROM manual_transfer_batches WHERE user_id = @user);",
        "DELETE FROM manual_transfer_batches WHERE user_id = @user;",
        "DELETE FROM upload_session_chunks WHERE session_id IN (SELECT session_id FROM upload_sessions WHERE user_id = @user);",
        "DELETE FROM upload_sessions WHERE user_id = @user;",
        "DELETE FROM staged_blob_physical_sidecars WHERE user_id = @user;",
        "DELETE FROM staged_blobs WHERE user_id = @user;",
        "DELETE FROM diagnostic_reports WHERE user_id = @user;",
        "DELETE FROM diagnostic_episodes WHERE user_id = @user;",
    ];

    // What only a deletion removes: the account's devices, sessions, contacts, keys and the
    // account row itself (@user).
    private static readonly string[] AccountOnlyDeletes =
    [
        "DELETE FROM auth_access_tokens WHERE user_id = @user;",
        "DELETE FROM auth_sessions WHERE user_id = @user;",
        "DELETE FROM device_push_tokens WHERE device_id IN (SELECT id FROM devices WHERE user_id = @user);",
        "DELETE FROM staged_blob_acks WHERE device_id IN (SELECT id FROM devices WHERE user_id = @user);",
        "DELETE FROM clipboard_event_recipients WHERE device_id IN (SELECT id FROM devices WHERE user_id = @user);",
        "DELETE FROM device_sync_cursors WHERE device_id IN (SELECT id FROM devices WHERE user_id = @user);",
        "DELETE FROM email_otp_device_enrollments WHERE device_id IN (SELECT id FROM devices WHERE user_id = @user);",
        "DELETE FROM email_otp_device_enrollments_v2 WHERE device_id IN (SELECT id FROM devices WHERE user_id = @user);",
        "DELETE FROM email_otp_device_enrollments_v3 WHERE device_id IN (SELECT id FROM devices WHERE user_id = @user);",
        "DELETE FROM manual_transfer_e2e_capabilities WHERE owner_user_id = @user;",
        "DELETE FROM manual_contact_batch_capabilities WHERE owner_user_id = @user;",
        "DELETE FROM email_otp_link_intents WHERE user_id = @user;",
        "DELETE FROM device_join_requests WHERE account_user_id = @user;",
        "DELETE FROM devices WHERE user_id = @user;",
        "DELETE FROM contacts WHERE owner_user_id = @user OR contact_user_id = @user;",
        "DELETE FROM contact_relationships WHERE owner_user_id = @user OR contact_user_id = @user;",
        "DELETE FROM contact_invitations WHERE inviter_user_id = @user OR recipient_user_id = @user;",
        "DELETE FROM contact_clipboard_offers WHERE sender_user_id = @user OR recipient_user_id = @user;",
        "DELETE FROM plan_daily_usage WHERE user_id = @user;",
        "DELETE FROM team_account_assignments WHERE user_id = @user;",
        "DELETE FROM team_workspace_members WHERE user_id = @user;",
        "DELETE FROM email_otps WHERE LOWER(email) = (SELECT LOWER(email) FROM users WHERE id = @user);",
        "DELETE FROM users WHERE id = @user;",
    ];

    /// <summary>
    /// The cascade both the deletion and the reset run. Each owned folder's payloads are measured
    /// (see <see cref="CollectFolderRelayPayloadsAsync"/>) before its rows go; the account's share
    /// link, transfer and staged payloads are read from their rows. After the rows are gone, each
    /// payload that no remaining file record, package object, staged blob, share link or transfer
    /// names is queued for deletion, charged to its uploader, in the same transaction.
    /// </summary>
    private static async Task<IReadOnlyList<string>> RunAccountCascadeAsync(
        string dbPath,
        string userId,
        DateTimeOffset nowUtc,
        bool deleteAccount,
        bool scrubUserRecovery,
        IReadOnlyDictionary<string, long>? preMeasured,
        long? leasedBudget)
    {
        var folderIds = await FolderPayloadDeletionSizing.ReadOwnedFolderIdsAsync(dbPath, userId, CancellationToken.None);
        var payloads = new Dictionary<string, (string Owner, long Size)>(StringComparer.Ordinal);
        foreach (var folderId in folderIds)
        {
            foreach (var (storedFileName, owner, size) in await CollectFolderRelayPayloadsAsync(dbPath, string.Empty, folderId, preMeasured, leasedBudget))
                payloads.TryAdd(storedFileName, (owner, size));
        }

        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var existing = new HashSet<string>(StringComparer.Ordinal);
        foreach (var table in AccountTables)
        {
            if (await DbDialect.TableExistsAsync(connection, table))
                existing.Add(table);
        }

        await using var transaction = await connection.BeginTransactionAsync();
        foreach (var statement in new[]
                 {
                     "SELECT stored_file_name, size_bytes FROM share_links WHERE user_id = @user AND stored_file_name IS NOT NULL;",
                     "SELECT stored_file_name, size_bytes FROM manual_transfers WHERE user_id = @user AND stored_file_name IS NOT NULL;",
                     "SELECT stored_file_name, size_bytes FROM staged_blobs WHERE user_id = @user AND blob_deleted_at_utc IS NULL;",
                 })
        {
            await using var read = connection.CreateCommand();
            read.Transaction = transaction;
            read.CommandText = statement;
            read.AddParam("@user", userId);
            await using var reader = await read.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                if (!reader.IsDBNull(0) && !string.IsNullOrWhiteSpace(reader.GetString(0)))
                    payloads.TryAdd(reader.GetString(0), (userId, reader.IsDBNull(1) ? 0L : Math.Max(0L, reader.GetI64(1))));
            }
        }

        // Batch transfers queue their own payloads and withdraw their open slots.
        await ManualTransferBatchSlotStore.EnqueueAccountDeletionAsync(connection, transaction, userId, nowUtc, ownedOnly: !deleteAccount);

        foreach (var folderId in folderIds)
        {
            await FolderPayloadDeletionSizing.ForgetFolderMeasurementsAsync(connection, transaction, folderId, existing.Contains("sync_package_objects"));
            await ExecuteCascadeAsync(connection, transaction, existing, FolderScopedDeletes, "@folder", folderId);
        }
        await ExecuteCascadeAsync(connection, transaction, existing, UserDataDeletes, "@user", userId);
        if (deleteAccount || scrubUserRecovery)
            await ExecuteCascadeAsync(connection, transaction, existing, ["DELETE FROM account_key_envelopes WHERE user_id = @user;"], "@user", userId);
        if (deleteAccount)
            await ExecuteCascadeAsync(connection, transaction, existing, AccountOnlyDeletes, "@user", userId);

        foreach (var (blobName, (owner, size)) in payloads)
        {
            if (await IsPayloadStillNamedAsync(connection, transaction, existing, blobName))
                continue;
            await RelayPayloadDeletionStore.EnqueueAsync(connection, transaction, blobName, owner, size, nowUtc);
        }

        await transaction.CommitAsync();
        return folderIds;
    }

    private static IEnumerable<string> AccountTables =>
        FolderScopedDeletes.Concat(UserDataDeletes).Concat(AccountOnlyDeletes)
            .Select(statement => statement.Split(' ', 4)[2])
            .Append("account_key_envelopes")
            .Distinct(StringComparer.Ordinal);

    private static async Task ExecuteCascadeAsync(
        DbConnection connection, DbTransaction transaction, HashSet<string> existing,
        IEnumerable<string> statements, string parameter, string value)
    {
        foreach (var statement in statements)
        {
            // A table an older schema lacks has no rows to delete.
            if (!existing.Contains(statement.Split(' ', 4)[2]))
                continue;
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = statement;
            command.AddParam(parameter, value);
            await command.ExecuteNonQueryAsync();
        }
    }

    private static async Task<bool> IsPayloadStillNamedAsync(DbConnection connection, DbTransaction transaction, HashSet<string> existing, string blobName)
    {
        var checks = new List<string>
        {
            "SELECT 1 FROM file_records WHERE stored_file_name = @blob OR delta_stored_file_name = @blob LIMIT 1;",
            "SELECT 1 FROM staged_blobs WHERE stored_file_name = @blob LIMIT 1;",
            "SELECT 1 FROM share_links WHERE stored_file_name = @blob LIMIT 1;",
            "SELECT 1 FROM manual_transfers WHERE stored_file_name = @blob LIMIT 1;",
        };
        if (existing.Contains("sync_package_objects"))
            checks.Add("SELECT 1 FROM sync_package_objects WHERE stored_file_name = @blob LIMIT 1;");
        foreach (var check in checks)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = check;
            command.AddParam("@blob", blobName);
            if (await command.ExecuteScalarAsync() is not null)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Deletes the payloads the cascade queued for the removed folders (the relay payload deletion
    /// queue); a failure leaves them queued for the maintenance sweep.
    /// </summary>
    internal static async Task CleanupStagedBlobsForFoldersBestEffort(string dbPath, IBlobStorage blobStorage, IReadOnlyList<string> folderIds, string reason)
    {
        if (folderIds.Count == 0)
            return;
        try
        {
            var drained = await RelayPayloadDeletionStore.DrainAsync(dbPath, blobStorage, CancellationToken.None);
            Log.Information("Payload cleanup after {Reason}: {Folders} folder(s), {Drained} payload(s) deleted", reason, folderIds.Count, drained);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Payload cleanup after {Reason} failed; the maintenance sweep retries it", reason);
        }
    }

    /// <summary>
    /// Releases the account's open upload reservations once their payloads are gone (browse
    /// payloads are left to <see cref="CleanupBrowseRequestsInDb"/>). A reservation that is
    /// finalizing or still written refuses and stays for the maintenance sweep.
    /// </summary>
    internal static async Task CleanupDurableUploadReservationsForUserBestEffort(string dbPath, DurableUploadReservationStore store, string userId, string reason)
    {
        var open = new List<(string Scope, string OperationId, string? Blob)>();
        try
        {
            await using (var connection = ServerDb.Create(dbPath))
            {
                await connection.OpenAsync();
                var command = connection.CreateCommand();
                command.CommandText = """
                    SELECT scope, operation_id, payload_blob_name FROM durable_upload_reservations
                    WHERE user_id = @user AND status <> 'released' AND scope <> 'browse-payload';
                    """;
                command.AddParam("@user", userId);
                await using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                    open.Add((reader.GetString(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2)));
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Upload reservation cleanup after {Reason} could not read the reservations", reason);
            return;
        }

        foreach (var (scope, operationId, blob) in open)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(blob))
                {
                    await stagedBlobStorage.DeleteIfExistsAsync(blob);
                    if (await stagedBlobStorage.ExistsAsync(blob))
                        continue;
                }
                await store.ReleaseAfterCleanupAsync(scope, operationId);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Upload reservation {Scope}/{OperationId} kept after {Reason}", scope, operationId, reason);
            }
        }
    }

    /// <summary>
    /// Ends the in-memory browse relays whose requesting or target device no longer exists (the
    /// removed account's): they expire now, and the next prune deletes their files and holds.
    /// </summary>
    internal static void CleanupBrowseRequestsForUser(ConcurrentDictionary<string, BrowseRelayRequest> requests, string userId)
    {
        if (requests.IsEmpty)
            return;
        var live = new HashSet<string>(StringComparer.Ordinal);
        using (var connection = ServerDb.Create(metadataDbPath))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT id FROM devices;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
                live.Add(reader.GetString(0));
        }
        var nowUtc = DateTimeOffset.UtcNow;
        foreach (var request in requests.Values)
        {
            lock (request)
            {
                if (live.Contains(request.RequesterDeviceId) && live.Contains(request.TargetDeviceId))
                    continue;
                request.IsInvalidated = true;
                request.ExpiresAtUtc = nowUtc;
            }
        }
    }

    /// <summary>
    /// Hands the account's open browse payload holds to the maintenance sweep's cleanup (status
    /// cleanup_pending), which deletes each file and then releases its hold.
    /// </summary>
    internal static void CleanupBrowseRequestsInDb(string dbPath, string userId)
    {
        try
        {
            using var connection = ServerDb.Create(dbPath);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                UPDATE durable_upload_reservations SET status = 'cleanup_pending', updated_at_utc = @now
                WHERE user_id = @user AND scope = 'browse-payload' AND status = 'active';
                """;
            command.AddParam("@user", userId);
            command.AddParam("@now", DateTimeOffset.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Browse payload holds of a deleted account were left for the sweep");
        }
    }

    /// <summary>
    /// After a reset: browse relays over folders that no longer exist end now and are pruned with
    /// their files, and the payload deletion queue is drained.
    /// </summary>
    internal static async Task CleanupOrphanedRelayStateBestEffort(
        ConcurrentDictionary<string, BrowseRelayRequest> requests,
        IBlobStorage blobStorage,
        DurableUploadReservationStore reservationStore,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        try
        {
            if (!requests.IsEmpty)
            {
                var liveFolders = new HashSet<string>(StringComparer.Ordinal);
                await using (var connection = ServerDb.Create(metadataDbPath))
                {
                    await connection.OpenAsync();
                    var command = connection.CreateCommand();
                    command.CommandText = "SELECT id FROM folders;";
                    await using var reader = await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                        liveFolders.Add(reader.GetString(0));
                }
                var nowUtc = DateTimeOffset.UtcNow;
                foreach (var request in requests.Values)
                {
                    lock (request)
                    {
                        if (string.IsNullOrEmpty(request.FolderId) || liveFolders.Contains(request.FolderId))
                            continue;
                        request.IsInvalidated = true;
                        request.ExpiresAtUtc = nowUtc;
                    }
                }
                await PruneExpiredBrowseRequestsAsync(requests, blobStorage, reservationStore, logger);
            }
            await RelayPayloadDeletionStore.DrainAsync(metadataDbPath, blobStorage, CancellationToken.None);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Orphaned relay state cleanup failed; the maintenance sweep retries it");
        }
    }
}
