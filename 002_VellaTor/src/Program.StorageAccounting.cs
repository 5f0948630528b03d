/*
 * Works out how many bytes the relay holds for quota and health reporting, and runs a deep
 * round-trip check of blob storage. The probe first reserves local scratch space when local blob
 * storage is in use, then takes a durable named-payload hold, and only then writes a random
 * object, reads its descriptor, downloads it, finds it by listing, and reports a pass or a
 * labelled failure. Most accounting helpers open their own connection with ServerDb.Create and
 * return 0 when the user id is blank or HasServerSchema reports no schema. The VELLATOR_QUOTA_MODE
 * switch chooses between durable ledger bytes and staged-blob tables, and turns the folder-level
 * outgoing and peer helpers into constant zero. Sums that combine separate queries go through
 * CheckedAddNonNegative, which caps them at long.MaxValue.
 */
using System.Security.Cryptography;
using VellaTor.Core.Data;
using VellaTor.Core.Quota;
using VellaTor.Server;
using VellaTor.Server.ContactClipboard;
using VellaTor.Server.Transfers;

internal partial class Program
{
    /// <summary>
    /// Releases both reservations on every exit path: the writer lease in the inner finally, the
    /// local scratch reservation in the outer one, which also covers the early failure returns
    /// before the hold exists. The two failure flags tell callers whether the durable quota or
    /// local disk blocked the probe.
    /// </summary>
    static async Task<BlobStorageDeepProbeResult> ProbeBlobStorageDeepAsync(
        string dbPath,
        VellaTor.Core.Storage.IBlobStorage blobStorage,
        DurableUploadReservationStore reservationStore,
        UploadScratchReservationFactory scratchReservationFactory,
        long globalStagedCapBytes)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // A fresh GUID in "N" form (32 hex digits, no hyphens) keeps concurrent probes from
        // sharing a name, and the .health/deep/ prefix is what the list step searches.
        var blobName = $".health/deep/{Guid.NewGuid():N}.bin";
        // Random content means the byte comparison after download cannot pass on stale or
        // zero-filled data.
        var payload = RandomNumberGenerator.GetBytes(64);
        bool checksPassed;
        string failureMessage;
        bool cleanupVerified;
        // Scratch is reserved only for local blob storage; a null result there means the
        // reservation was refused, while null for remote storage is expected.
        UploadScratchReservation? localBlobReservation = scratchReservationFactory.HasLocalBlobStorage
            ? scratchReservationFactory.TryReserve(0, 0, payload.Length)
            : null;
        try
        {
        // Local storage with no reservation fails before any durable hold is taken, so nothing
        // else needs releasing.
        if (scratchReservationFactory.HasLocalBlobStorage && localBlobReservation is null)
            return BlobStorageDeepProbeResult.Failed(blobName, payload.Length, stopwatch.ElapsedMilliseconds,
                "Local disk capacity could not be verified or reserved for the 64-byte storage probe.",
                insufficientDurableQuota: false, localDiskReservationFailed: true);

        // The hold carries a random operation id, the blob name, the 64-byte size,
        // globalStagedCapBytes and a five-minute expiry. The callback loads the committed usage
        // ledger inside the store's own connection and transaction.
        var hold = await reservationStore.TryReserveNamedPayloadWithWriterAsync(
            new DurableNamedPayloadHoldRequest(
                "ops-probe", Guid.NewGuid().ToString("N"), "ops-probe", blobName, blobName, 0, payload.Length,
                long.MaxValue, globalStagedCapBytes, DateTimeOffset.UtcNow.AddMinutes(5)),
            (connection, transaction, cancellationToken) =>
                Task.FromResult(DurableUploadCommittedUsageLedger.Load(connection, transaction)));
        // Only a full global cap is reported as insufficient durable quota; every other refusal is
        // handled by the next check.
        if (hold.Disposition == DurableUploadReservationDisposition.GlobalCapExceeded)
            return BlobStorageDeepProbeResult.Failed(blobName, payload.Length, stopwatch.ElapsedMilliseconds,
                "The global staged-byte cap does not have room for the 64-byte storage probe.", insufficientDurableQuota: true, localDiskReservationFailed: false);
        // Both Reserved and Existing count as success, but either still needs a writer lease. Any
        // other outcome fails, and the disposition name goes into the message, e.g. "Could not
        // reserve the storage probe payload (X)."
        if (hold.Disposition is not (DurableUploadReservationDisposition.Reserved or DurableUploadReservationDisposition.Existing)
            || hold.WriterLease is null)
            return BlobStorageDeepProbeResult.Failed(blobName, payload.Length, stopwatch.ElapsedMilliseconds,
                $"Could not reserve the storage probe payload ({hold.Disposition}).", insufficientDurableQuota: false, localDiskReservationFailed: false);

        var writer = hold.WriterLease;
        try
        {
            // The lifecycle lease on this blob name is held across the put, read and list steps,
            // and is released before the writer lease is disposed.
            using var lifecycleLease = await PackageObjectStore.AcquireLifecycleLeaseAsync(blobName);
            // These locals are reset here because the local function CleanupProbeAsync captures
            // them and builds the result from their current values.
            checksPassed = false;
            failureMessage = "Storage probe did not complete.";
            cleanupVerified = false;
            try
            {
                await blobStorage.PutAsync(blobName, new MemoryStream(payload));
                var descriptor = await blobStorage.GetDescriptorAsync(blobName);
                // A missing descriptor right after a successful put means the store cannot
                // describe the object it just accepted.
                if (descriptor == null)
                {
                    failureMessage = "Probe object descriptor was not returned.";
                    return await CleanupProbeAsync(false);
                }

                // With the 64-byte payload, any other reported length fails, e.g. "Expected 64,
                // got 0."
                if (descriptor.LengthBytes != payload.Length)
                {
                    failureMessage = $"Probe object length mismatch. Expected {payload.Length}, got {descriptor.LengthBytes}.";
                    return await CleanupProbeAsync(false);
                }

                // The whole object is read into memory, which is fine only because the payload is
                // 64 bytes.
                await using (var readStream = await blobStorage.OpenReadAsync(blobName))
                using (var readBuffer = new MemoryStream())
                {
                    await readStream.CopyToAsync(readBuffer);
                    if (!readBuffer.ToArray().SequenceEqual(payload))
                    {
                        failureMessage = "Probe object downloaded bytes do not match uploaded bytes.";
                        return await CleanupProbeAsync(false);
                    }
                }

                var listed = await blobStorage.ListAsync(".health/deep/");
                // The name match ignores case, so a store that changes the case of names still
                // passes.
                if (!listed.Any(descriptor => string.Equals(descriptor.BlobName, blobName, StringComparison.OrdinalIgnoreCase)))
                {
                    failureMessage = "Probe object was not returned by list operation.";
                    return await CleanupProbeAsync(false);
                }

                // Reached only after put, descriptor, download and list have all succeeded.
                checksPassed = true;
                return await CleanupProbeAsync(true);
            }
            catch (Exception ex)
            {
                // Any exception from the storage calls becomes a failure message of the form
                // "TypeName: message" instead of propagating.
                failureMessage = $"{ex.GetType().Name}: {ex.Message}";
                return await CleanupProbeAsync(false);
            }
        }
        finally
        {
            await writer.DisposeAsync();
        }
        }
        finally
        {
            localBlobReservation?.Dispose();
        }

        // The parameter hides the outer checksPassed. A failure sets both quota flags to false,
        // because storage errors are neither quota nor local-disk problems.
        async Task<BlobStorageDeepProbeResult> CleanupProbeAsync(bool checksPassed)
        {
            return checksPassed
                ? BlobStorageDeepProbeResult.Passed(blobName, payload.Length, stopwatch.ElapsedMilliseconds, cleanupVerified)
                : BlobStorageDeepProbeResult.Failed(blobName, payload.Length, stopwatch.ElapsedMilliseconds, failureMessage, false, false, cleanupVerified);
        }
    }

    /// <summary>
    /// Returns null for a blank id, an unknown device, or a device row with no user. A non-blank
    /// revoked_at_utc marks the device as revoked, and a blank public key becomes null; any other
    /// key is trimmed.
    /// </summary>
    static async Task<RemoteDesktopDeviceRecord?> LoadRemoteDesktopDeviceAsync(string dbPath, string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return null;

        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT user_id, revoked_at_utc, e2e_public_key FROM devices WHERE id = @id LIMIT 1;";
        cmd.AddParam("@id", deviceId);

        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
            return null;

        var userId = reader.IsDBNull(0) ? null : reader.GetString(0);
        if (string.IsNullOrWhiteSpace(userId))
            return null;

        var revoked = !reader.IsDBNull(1) && !string.IsNullOrWhiteSpace(reader.GetString(1));
        var e2ePublicKey = reader.IsDBNull(2) ? null : reader.GetString(2);
        return new RemoteDesktopDeviceRecord(deviceId, userId, revoked, string.IsNullOrWhiteSpace(e2ePublicKey) ? null : e2ePublicKey.Trim());
    }

    /// <summary>
    /// False for a blank id, a missing row or a NULL column; otherwise any non-zero integer value
    /// means supported.
    /// </summary>
    static async Task<bool> LoadFullFolderSyncSupportAsync(string dbPath, string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return false;

        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT full_folder_sync_supported FROM devices WHERE id = @id LIMIT 1;";
        cmd.AddParam("@id", deviceId);
        var result = await cmd.ExecuteScalarAsync();
        return result is not null && result is not DBNull && Convert.ToInt64(result) != 0;
    }

    /// <summary>
    /// The CTE groups rows by stored file, so several staged_blobs rows that share one file are
    /// charged once. It prefers the package object's payload size over the row's size, e.g. two
    /// rows of 100 bytes with a 120-byte package object count as 120. Acked and expired rows still
    /// count until their blob is deleted. Sidecars count until deleted, unless an open deletion
    /// receipt exists for them.
    /// </summary>
    static long GetUserStagedBytes(string dbPath, string userId)
    {
        if (string.IsNullOrWhiteSpace(userId))
            return 0;
        if (!HasServerSchema(dbPath))
            return 0;

        using var connection = ServerDb.Create(dbPath);
        connection.Open();
        var cmd = connection.CreateCommand();
        cmd.CommandText =
            """
            WITH physical_staged AS (
                SELECT sb.stored_file_name,
                       COALESCE(MAX(po.payload_size_bytes), MAX(sb.size_bytes)) AS physical_bytes
                FROM staged_blobs sb
                LEFT JOIN sync_package_objects po ON po.stored_file_name = sb.stored_file_name
                WHERE sb.user_id = @user_id
                  AND (sb.status = 'staged' OR
                       (sb.status IN ('acked', 'expired') AND sb.blob_deleted_at_utc IS NULL))
                GROUP BY sb.stored_file_name
            )
            SELECT COALESCE((SELECT SUM(physical_bytes) FROM physical_staged), 0)
                 + COALESCE((
                     SELECT SUM(size_bytes)
                     FROM staged_blob_physical_sidecars
                     WHERE user_id = @user_id AND deleted_at_utc IS NULL
                       AND NOT EXISTS (
                           SELECT 1 FROM relay_payload_deletion_receipts receipt
                           WHERE receipt.stored_file_name=staged_blob_physical_sidecars.blob_name
                             AND receipt.completed_at_utc IS NULL
                       )
                 ), 0);
            """;
        cmd.AddParam("@user_id", userId);
        // Both branches are wrapped in COALESCE, so the scalar is never NULL for Convert.ToInt64.
        return Convert.ToInt64(cmd.ExecuteScalar());
    }
    static long GetOutgoingStagedBytesForPath(string dbPath, string userId, string folderId, string relativePath)
    {
        // In durable quota mode this always returns 0. Otherwise it blocks on the async
        // StagedLedger call with GetAwaiter().GetResult().
        if (DurableQuotaAuthorityEnabled() || string.IsNullOrWhiteSpace(userId) ||
            string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(relativePath) ||
            !HasServerSchema(dbPath))
            return 0;

        using var connection = ServerDb.Create(dbPath);
        connection.Open();
        return StagedLedger.GetSupersededStagedBytesForPathAsync(
            connection, userId, folderId, relativePath).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Returns the largest per-path sum, not the folder total. For example, path A with 30 and 20
    /// bytes and path B with 40 bytes gives 50. Only rows in 'staged' status count, using
    /// size_bytes without grouping by stored file.
    /// </summary>
    static long GetOutgoingStagedBytes(string dbPath, string userId, string folderId)
    {
        if (DurableQuotaAuthorityEnabled() || string.IsNullOrWhiteSpace(userId) ||
            string.IsNullOrWhiteSpace(folderId) || !HasServerSchema(dbPath))
            return 0;

        using var connection = ServerDb.Create(dbPath);
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            """
            SELECT COALESCE(MAX(path_bytes), 0)
            FROM (
                SELECT SUM(sb.size_bytes) AS path_bytes
                FROM staged_blobs sb
                INNER JOIN file_records fr ON fr.id = sb.id
                WHERE sb.user_id = @user_id
                  AND fr.folder_id = @folder_id
                  AND sb.status = 'staged'
                GROUP BY fr.relative_path
            ) AS staged_paths;
            """;
        cmd.AddParam("@user_id", userId);
        cmd.AddParam("@folder_id", folderId);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Unlike GetOutgoingStagedBytes this sums every staged row in the folder, so the same example
    /// gives 90; it also returns 0 in durable quota mode.
    /// </summary>
    static long GetPeerStagedBytes(string dbPath, string userId, string folderId)
    {
        if (DurableQuotaAuthorityEnabled() || string.IsNullOrWhiteSpace(userId) ||
            string.IsNullOrWhiteSpace(folderId) || !HasServerSchema(dbPath))
            return 0;

        using var connection = ServerDb.Create(dbPath);
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            """
            SELECT COALESCE(SUM(sb.size_bytes), 0)
            FROM staged_blobs sb
            INNER JOIN file_records fr ON fr.id = sb.id
            WHERE sb.user_id = @user_id AND fr.folder_id = @folder_id
              AND sb.status = 'staged';
            """;
        cmd.AddParam("@user_id", userId);
        cmd.AddParam("@folder_id", folderId);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// The environment variable is read on each call, so changing it at runtime changes which
    /// accounting path is used.
    /// </summary>
    static bool DurableQuotaAuthorityEnabled() =>
        string.Equals(Environment.GetEnvironmentVariable("VELLATOR_QUOTA_MODE"), "durable", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Counts only 'staged' rows in folders linked to the workspace, grouped by stored file and
    /// sized like GetUserStagedBytes. Unlike the user query, acked or expired blobs and sidecars
    /// are not included.
    /// </summary>
    static async Task<long> GetWorkspaceStagedBytesAsync(
        string dbPath,
        string workspaceId)
    {
        if (!HasServerSchema(dbPath))
            return 0;

        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var cmd = connection.CreateCommand();
        cmd.CommandText =
            """
            WITH physical_staged AS (
                SELECT sb.stored_file_name,
                       COALESCE(MAX(po.payload_size_bytes), MAX(sb.size_bytes)) AS physical_bytes
                FROM staged_blobs sb
                INNER JOIN file_records fr ON fr.id = sb.id
                INNER JOIN team_workspace_folders wf ON wf.folder_id = fr.folder_id
                LEFT JOIN sync_package_objects po ON po.stored_file_name = sb.stored_file_name
                WHERE wf.workspace_id = @workspace_id
                  AND sb.status = 'staged'
                GROUP BY sb.stored_file_name
            )
            SELECT COALESCE(SUM(physical_bytes), 0) FROM physical_staged;
            """;
        cmd.AddParam("@workspace_id", workspaceId);
        var result = await cmd.ExecuteScalarAsync();
        return Convert.ToInt64(result);
    }
    /// <summary>
    /// Adds active durable reservation holds to absolute storage, using the saturating add.
    /// </summary>
    static long GetUserManualBytes(string dbPath, string userId)
    {
        return CheckedAddNonNegative(
            GetUserAbsoluteStorageBytes(dbPath, userId),
            GetUserDurableReservationBytes(dbPath, userId));
    }
    static long GetUserAbsoluteStorageBytes(string dbPath, string userId) =>
        GetUserAbsoluteStorageBytes(dbPath, userId, null);
    static long GetUserAbsoluteStorageBytes(
        string dbPath, string userId, long? contactRetainedBytes)
    {
        // Durable mode reads the retention ledger; otherwise it uses the staged-blob query. Manual
        // transfer, contact, clipboard and open upload-session bytes are added in both modes.
        var manualBytes = DurableQuotaAuthorityEnabled()
            ? GetUserDurableBytes(dbPath, userId)
            : GetUserStagedBytes(dbPath, userId);
        var durableBytes = manualBytes + GetManualTransferBytes(dbPath, userId);
        // Callers that already know the contact retained bytes can pass them to skip a second
        // lookup; a blank user always contributes 0 here.
        var contactBytes = string.IsNullOrWhiteSpace(userId)
            ? 0
            : contactRetainedBytes ?? ManualContactBatchMaintenance.GetRetainedBytes(dbPath, userId);
        return durableBytes + contactBytes +
            ContactClipboardOfferStore.GetRetainedBytes(dbPath, userId) +
            GetUploadSessionLedgerBytes(dbPath, userId);
    }
    /// <summary>Charges ordinary open upload scratch only until its reservation is
    /// active.</summary>
    static long GetUploadSessionLedgerBytes(string dbPath, string userId)
    {
        // An open session drops out of this sum once a sync-upload-session reservation with the
        // same operation_id is active, finalizing or cleanup_pending, because those bytes are then
        // counted through the reservation ledger.
        if (string.IsNullOrWhiteSpace(userId) || !HasServerSchema(dbPath)) return 0;
        using var connection = ServerDb.Create(dbPath);
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
SELECT COALESCE(SUM(us.size_bytes), 0)
FROM upload_sessions us
WHERE us.user_id = @user_id AND us.state = 'open'
  AND NOT EXISTS (
      SELECT 1 FROM durable_upload_reservations r
      WHERE r.scope = 'sync-upload-session'
        AND r.operation_id = us.operation_id
        AND r.status IN ('active', 'finalizing', 'cleanup_pending')
  );
""";
        cmd.AddParam("@user_id", userId);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }
    static long GetUserDurableBytes(string dbPath, string userId)
    {
        if (string.IsNullOrWhiteSpace(userId) || !HasServerSchema(dbPath)) return 0;
        using var connection = ServerDb.Create(dbPath);
        connection.Open();
        return DurableRetention.LoadUserDurableBytes(connection, userId);
    }

    /// <summary>
    /// Uses the same three live statuses as GetDurableReservationLedgerBytes, but sums the per-user
    /// hold column instead of the global one.
    /// </summary>
    static long GetUserDurableReservationBytes(string dbPath, string userId)
    {
        if (string.IsNullOrWhiteSpace(userId) || !HasServerSchema(dbPath)) return 0;
        using var connection = ServerDb.Create(dbPath);
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            """
            SELECT COALESCE(SUM(user_hold_bytes), 0)
            FROM durable_upload_reservations
            WHERE user_id = @user_id AND status IN ('active', 'finalizing', 'cleanup_pending');
            """;
        cmd.AddParam("@user_id", userId);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// The total has three parts. Pending transfers count unless their stored file has an open
    /// deletion receipt; open receipts count in their own right, so a payload being deleted is
    /// charged once. Each preparing batch adds its declared total minus the items already recorded,
    /// floored at 0, e.g. total 500 with 200 recorded adds 300, while 600 recorded adds 0.
    /// </summary>
    static long GetManualTransferBytes(string dbPath, string userId)
    {
        if (string.IsNullOrWhiteSpace(userId) || !HasServerSchema(dbPath))
            return 0;

        using var connection = ServerDb.Create(dbPath);
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            """
            SELECT COALESCE((
                   SELECT SUM(size_bytes)
                   FROM manual_transfers
                   WHERE user_id = @user_id
                     AND status = 'pending'
                     AND NOT EXISTS (
                         SELECT 1 FROM relay_payload_deletion_receipts receipt
                         WHERE receipt.stored_file_name=manual_transfers.stored_file_name
                           AND receipt.completed_at_utc IS NULL
                     )
               ), 0)
             + COALESCE((
                   SELECT SUM(size_bytes)
                   FROM relay_payload_deletion_receipts
                   WHERE user_id=@user_id AND completed_at_utc IS NULL
               ), 0)
             + COALESCE((
                   SELECT SUM(
                       CASE
                           WHEN b.total_size_bytes > COALESCE((
                               SELECT SUM(item.size_bytes)
                               FROM manual_transfers item
                               WHERE item.batch_id = b.id
                           ), 0)
                           THEN b.total_size_bytes - COALESCE((
                               SELECT SUM(item.size_bytes)
                               FROM manual_transfers item
                               WHERE item.batch_id = b.id
                           ), 0)
                           ELSE 0
                       END)
                   FROM manual_transfer_batches b
                   WHERE b.user_id = @user_id
                     AND b.status = 'preparing'
               ), 0);
            """;
        cmd.AddParam("@user_id", userId);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Links count whatever their revocation or expiry, unless an open deletion receipt covers
    /// their stored file. Prepared direct finalizations are added through UNION ALL, so equal sizes
    /// are not merged.
    /// </summary>
    static long GetUserShareLinkBytes(string dbPath, string userId)
    {
        if (string.IsNullOrWhiteSpace(userId) || !HasServerSchema(dbPath))
            return 0;

        using var connection = ServerDb.Create(dbPath);
        connection.Open();
        var cmd = connection.CreateCommand();
        cmd.CommandText =
            """
            SELECT COALESCE(SUM(size_bytes), 0)
            FROM (
                SELECT share_links.size_bytes
                FROM share_links
                WHERE share_links.user_id = @user_id
                  AND NOT EXISTS (
                      SELECT 1 FROM relay_payload_deletion_receipts receipt
                      WHERE receipt.stored_file_name=share_links.stored_file_name
                        AND receipt.completed_at_utc IS NULL
                  )
                UNION ALL
                SELECT finalization.size_bytes
                FROM share_link_finalizations finalization
                WHERE finalization.user_id = @user_id
                  AND finalization.route = 'direct'
                  AND finalization.status = 'prepared'
            ) retained_share_payloads;
            """;
        cmd.AddParam("@user_id", userId);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    static int GetActiveShareLinkCount(string dbPath, string userId)
    {
        if (string.IsNullOrWhiteSpace(userId) || !HasServerSchema(dbPath))
            return 0;

        using var connection = ServerDb.Create(dbPath);
        connection.Open();
        var cmd = connection.CreateCommand();
        // Expiry is compared as text against the round-trip "O" string, so it orders correctly
        // only when stored values use the same format.
        cmd.CommandText =
            """
            SELECT COUNT(*) FROM share_links
            WHERE user_id = @user_id AND revoked_at_utc IS NULL AND expires_at_utc > @now;
            """;
        cmd.AddParam("@user_id", userId);
        cmd.AddParam("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    static void EnforceActiveShareLinkLimit(string dbPath, string userId, string? plan)
    {
        // A limit of -1 means unlimited. Otherwise reaching the limit throws, e.g. with a limit of
        // 3 and 3 active links the next create is refused.
        var limit = PlanEntitlements.Limits(plan).ActiveShareLinks;
        if (limit == -1)
            return;

        var activeLinks = GetActiveShareLinkCount(dbPath, userId);
        if (activeLinks >= limit)
        {
            throw new PlanLimitExceededException(
                "share_link_limit_reached",
                "Pro is required to create another active share link.",
                activeLinks,
                limit,
                "pro");
        }
    }

    static string GetUserPlan(string? plan) => PlanEntitlements.Normalize(plan);

    static int GetEffectiveUserTtlHours(string? plan, int globalTtlHours)
    {
        return PlanEntitlements.EffectiveRetentionHours(plan, globalTtlHours);
    }

    /// <summary>Returns the plan-effective quota for a known user; otherwise the relay-wide staged cap.</summary>
    static long GetEffectiveQuota(UserRecord? user, long relayWideStagedCapBytes)
    {
        return user is not null
            ? PlanEntitlements.EffectiveQuotaBytes(user.RelayQuotaBytes, user.Plan)
            : relayWideStagedCapBytes;
    }

    /// <summary>
    /// Status counts cover all staged_blobs rows, but the byte total covers only staged rows and
    /// undeleted acked or expired blobs, grouped per stored file. Column 4, the live sidecar bytes,
    /// is added to that total with the saturating add.
    /// </summary>
    static StagedBlobStats GetStagedBlobStats(string dbPath)
    {
        if (!HasServerSchema(dbPath))
            return new StagedBlobStats(0, 0, 0, 0);

        using var connection = ServerDb.Create(dbPath);
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            """
            WITH physical_staged AS (
                SELECT sb.stored_file_name,
                       COALESCE(MAX(po.payload_size_bytes), MAX(sb.size_bytes)) AS physical_bytes
                FROM staged_blobs sb
                LEFT JOIN sync_package_objects po ON po.stored_file_name = sb.stored_file_name
                WHERE sb.status = 'staged' OR
                      (sb.status IN ('acked', 'expired') AND sb.blob_deleted_at_utc IS NULL)
                GROUP BY sb.stored_file_name
            )
            SELECT
                COALESCE((SELECT SUM(physical_bytes) FROM physical_staged), 0),
                COALESCE(SUM(CASE WHEN status = 'staged' THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN status = 'acked' THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN status = 'expired' THEN 1 ELSE 0 END), 0),
                COALESCE((
                    SELECT SUM(size_bytes)
                    FROM staged_blob_physical_sidecars
                    WHERE deleted_at_utc IS NULL
                      AND NOT EXISTS (
                          SELECT 1 FROM relay_payload_deletion_receipts receipt
                          WHERE receipt.stored_file_name=staged_blob_physical_sidecars.blob_name
                            AND receipt.completed_at_utc IS NULL
                      )
                ), 0)
            FROM staged_blobs
            """;

        // An aggregate without GROUP BY yields one row, so the empty fallback is a guard only.
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
            return new StagedBlobStats(0, 0, 0, 0);

        return new StagedBlobStats(
            CheckedAddNonNegative(reader.GetI64(0), reader.GetI64(4)),
            reader.GetI32(1),
            reader.GetI32(2),
            reader.GetI32(3));
    }

    /// <summary>
    /// Disk usage is the staged ledger plus global holds of reservations that are still live.
    /// </summary>
    static long GetStagedDiskBytes(string dbPath)
    {
        return CheckedAddNonNegative(
            GetStagedLedgerBytes(dbPath),
            GetDurableReservationLedgerBytes(dbPath));
    }
    static long GetStagedLedgerBytes(string dbPath) =>
        GetStagedLedgerBytes(dbPath, null);

    static long GetDurableReservationLedgerBytes(string dbPath)
    {
        if (!HasServerSchema(dbPath))
            return 0;
        using var connection = ServerDb.Create(dbPath);
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            """
            SELECT COALESCE(SUM(global_hold_bytes), 0)
            FROM durable_upload_reservations
            WHERE status IN ('active', 'finalizing', 'cleanup_pending');
            """;
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Saturates instead of overflowing or going negative: long.MaxValue - 5 plus 10 gives
    /// long.MaxValue, and any negative input also returns long.MaxValue.
    /// </summary>
    static long CheckedAddNonNegative(long first, long second)
    {
        if (first < 0 || second < 0 || first > long.MaxValue - second)
            return long.MaxValue;
        return first + second;
    }
}
