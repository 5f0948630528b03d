/*
 * Removes a folder's server-side records and names the blobs that belonged to it, gives a device
 * enabled subscriptions to its owner's all-device folders, and stores, claims and releases invites
 * and device join requests. Folder removal works in two phases: it first gathers blob names and
 * retirement holds on one connection, then deletes every dependent row on a second connection
 * inside a single transaction. Invite claiming relies on conditional updates, and a claim can only
 * be released with the exact timestamp that made it. Join-request reads share
 * ReadJoinRequestRecord, so every SELECT must list the same seventeen columns in the same order
 * that WriteJoinRequestAsync inserts.
 */
using System.Data.Common;
using System.Globalization;
using VellaTor.Core.Storage;
using VellaTor.Server;
using VellaTor.Server.Transfers;
using VellaTor.Core.Data;

internal partial class Program
{
    /// <summary>
    /// Returns the distinct blob names tied to the folder: stored and delta file names, the keys of
    /// the payload holds, and the upload-session chunk blob names. It does not touch storage
    /// itself; the caller gets the list to act on. Holds are computed before any deletion starts,
    /// and they are enqueued in the same transaction that removes the rows, so either both happen
    /// or neither does.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> RemoveFolderMetadataFromDatabaseAsync(
        string dbPath,
        string folderId,
        IBlobStorage? blobStorage,
        IReadOnlyDictionary<string, long>? preMeasured = null,
        TimeSpan? leasedBudget = null,
        IReadOnlyList<(string Key, string EnqueueSource, long Budget)>? preparedHolds = null)
    {
        // When the caller passes preparedHolds, the measurement is skipped entirely, and
        // preMeasured and leasedBudget are then unused. Otherwise they are handed through to
        // MeasureFolderPayloadHoldsAsync unchanged.
        var payloadHolds = preparedHolds
                           ?? await MeasureFolderPayloadHoldsAsync(
                               dbPath,
                               blobStorage,
                               folderId,
                               preMeasured,
                               leasedBudget);

        var blobsToDelete = new List<string>();
        // This first connection only reads. Its block closes before the deletion connection opens,
        // so none of these reads overlaps the write transaction.
        await using (var conn = ServerDb.Create(dbPath))
        {
            await conn.OpenAsync();

            var cmd = conn.CreateCommand();
            cmd.CommandText =
                """
                SELECT stored_file_name, delta_stored_file_name FROM file_records
                WHERE folder_id = @folder_id;
                """;
            cmd.AddParam("@folder_id", folderId);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Each column is checked on its own, so a row can add zero, one or two names. A
                // NULL, empty or whitespace-only name is skipped. Repeated names are removed only
                // when the method returns.
                if (!reader.IsDBNull(0) && !string.IsNullOrWhiteSpace(reader.GetString(0)))
                {
                    blobsToDelete.Add(reader.GetString(0));
                }
                if (!reader.IsDBNull(1) && !string.IsNullOrWhiteSpace(reader.GetString(1)))
                {
                    blobsToDelete.Add(reader.GetString(1));
                }
            }

            // Hold keys go into the returned list as well as being enqueued below, so the caller's
            // list covers every payload the folder referenced.
            blobsToDelete.AddRange(payloadHolds.Select(hold => hold.Key));

            // Use the authoritative locator from the session-chunk row, not a filename guess.
            if (await TableExistsAsync(conn, "upload_session_chunks"))
            {
                // The table check lets older schemas without session chunks skip this query. The
                // SQL itself drops NULL and blank-after-trim names, so the loop can add each value
                // without further checks.
                var sessionCmd = conn.CreateCommand();
                sessionCmd.CommandText =
                    """
                    SELECT usc.blob_name
                    FROM upload_session_chunks usc
                    INNER JOIN upload_sessions us ON us.session_id = usc.session_id
                    WHERE us.folder_id = @folder_id
                      AND usc.blob_name IS NOT NULL
                      AND trim(usc.blob_name) <> '';
                    """;
                sessionCmd.AddParam("@folder_id", folderId);
                await using var sessionReader = await sessionCmd.ExecuteReaderAsync();
                while (await sessionReader.ReadAsync())
                {
                    blobsToDelete.Add(sessionReader.GetString(0));
                }
            }
        }

        // This connection is created only after every measurement above had a chance to run.
        // Nothing awaits storage while this deletion transaction holds the single writer, so the
        // many small writes needed to order packages, FKs, and relay-retirement holds commit together.
        await using var conn2 = ServerDb.Create(dbPath);
        await conn2.OpenAsync();

        // All schema probes run before BeginTransaction. Each optional table's DELETE is skipped
        // when the table is absent. The file_records, change_events, trash_items, upload_sessions,
        // invites, folder_members and folders deletes run unconditionally, so those tables must
        // exist.
        var hasFileEvents = await TableExistsAsync(conn2, "folder_file_events");
        var hasDeviceSubs = await TableExistsAsync(conn2, "folder_device_subs");
        var hasUploadSessionChunks = await TableExistsAsync(conn2, "upload_session_chunks");
        var hasFolderKeyEnvelopes = await TableExistsAsync(conn2, "folder_key_envelopes");
        var hasTeamWorkspaceFolders = await TableExistsAsync(conn2, "team_workspace_folders");
        var hasClipboardEvents = await TableExistsAsync(conn2, "clipboard_events");
        var hasClipboardRecipients =
            await TableExistsAsync(conn2, "clipboard_event_recipients");
        var hasClipboardApplies = await TableExistsAsync(conn2, "clipboard_applies");
        var hasClipboardSkips = await TableExistsAsync(conn2, "clipboard_skips");
        var hasPackageItems = await TableExistsAsync(conn2, "sync_package_items");
        var hasPackageObjects = await TableExistsAsync(conn2, "sync_package_objects");
        var hasUploadReceipts =
            await TableExistsAsync(conn2, "sync_upload_receipts_v2");
        var hasMeasuredSizes =
            await TableExistsAsync(conn2, "relay_blob_measured_sizes");
        // The && short-circuits, so the column probe runs only when clipboard_events exists. All
        // four clipboard deletes depend on this flag, because each child delete finds its rows by
        // selecting clipboard_events ids by folder_id.
        var hasClipboardFolderColumn = hasClipboardEvents
                                    && await ColumnExistsAsync(
                                        conn2,
                                        "clipboard_events",
                                        "folder_id");

        // Every statement below is bound to this transaction through ExecuteSqlAsync or an
        // explicit argument. If any of them throws, Commit is never reached and none of the
        // deletions or holds is committed.
        await using var tx = conn2.BeginTransaction();

        // Retirement holds are written in the same transaction that removes the folder's
        // package, cache and session rows.
        foreach (var hold in payloadHolds)
        {
            // Each hold is written with its own key, enqueue source and budget from the measured
            // or prepared tuple, stamped with the current UTC time at the moment of the call.
            await RelayPayloadDeletionStore.EnqueueAsync(
                conn2,
                tx,
                hold.Key,
                hold.EnqueueSource,
                hold.Budget,
                DateTimeOffset.UtcNow);
        }

        if (hasMeasuredSizes)
        {
            // The hasPackageObjects flag is passed on because sync_package_objects may be missing
            // from this schema, and the sizing cleanup must account for that.
            await FolderPayloadDeletionSizing.ForgetFolderMeasurementsAsync(
                conn2,
                tx,
                folderId,
                hasPackageObjects);
        }

        // This runs unconditionally, unlike the table-guarded deletes that follow.
        await StagedLedger.DeleteFolderStagedLedgerAsync(conn2, tx, folderId);

        // Children must leave before their parent packages.
        if (hasPackageItems && hasPackageObjects)
        {
            // Items are found through a subquery on sync_package_objects. If the objects were
            // deleted first, the subquery would match nothing and the items for this folder would
            // be left behind.
            await ExecuteSqlAsync(
                """
                DELETE FROM sync_package_items WHERE package_id IN (SELECT package_id FROM sync_package_objects WHERE folder_id = @folder_id);
                """);
        }

        if (hasPackageObjects)
        {
            // This runs only after the dependent sync_package_items rows have been removed.
            await ExecuteSqlAsync(
                """
                DELETE FROM sync_package_objects WHERE folder_id = @folder_id;
                """);
        }

        if (hasUploadReceipts)
        {
            await ExecuteSqlAsync(
                """
                DELETE FROM sync_upload_receipts_v2 WHERE folder_id = @folder_id;
                """);
        }

        await ExecuteSqlAsync(
            """
            DELETE FROM file_records WHERE folder_id = @folder_id;
            """);

        await ExecuteSqlAsync(
            """
            DELETE FROM change_events WHERE folder_id = @folder_id;
            """);

        await ExecuteSqlAsync(
            """
            DELETE FROM trash_items WHERE folder_id = @folder_id;
            """);

        if (hasUploadSessionChunks)
        {
            // This follows the same parent-child rule as the package items. Chunks are located
            // through upload_sessions, so they must be deleted before the upload_sessions rows.
            await ExecuteSqlAsync(
                """
                DELETE FROM upload_session_chunks WHERE session_id IN (SELECT session_id FROM upload_sessions WHERE folder_id = @folder_id);
                """);
        }

        await ExecuteSqlAsync(
            """
            DELETE FROM upload_sessions WHERE folder_id = @folder_id;
            """);

        if (hasFileEvents)
        {
            await ExecuteSqlAsync(
                """
                DELETE FROM folder_file_events WHERE folder_id = @folder_id;
                """);
        }

        if (hasDeviceSubs)
        {
            await ExecuteSqlAsync(
                """
                DELETE FROM folder_device_subs WHERE folder_id = @folder_id;
                """);
        }

        // The callback selects invite ids for this folder, so it must run while those invites
        // still exist, before the DELETE on invites below. It runs inside tx with a fresh UTC
        // timestamp and cannot be cancelled.
        await DeferredDeviceLinkClaim.EndWaitingOnLinksAsync(
            conn2,
            tx,
            "SELECT id FROM invites WHERE folder_id = @folder_id",
            cmd => cmd.AddParam("@folder_id", folderId),
            DateTimeOffset.UtcNow,
            CancellationToken.None);

        await ExecuteSqlAsync(
            """
            DELETE FROM invites WHERE folder_id = @folder_id;
            """);

        if (hasFolderKeyEnvelopes)
        {
            await ExecuteSqlAsync(
                """
                DELETE FROM folder_key_envelopes WHERE folder_id = @folder_id;
                """);
        }

        if (hasTeamWorkspaceFolders)
        {
            await ExecuteSqlAsync(
                """
                DELETE FROM team_workspace_folders WHERE folder_id = @folder_id;
                """);
        }

        // Recipients, applies and skips are each matched by event_id against clipboard_events, so
        // all three run before the events themselves are deleted.
        if (hasClipboardRecipients && hasClipboardFolderColumn)
        {
            await ExecuteSqlAsync(
                """
                DELETE FROM clipboard_event_recipients WHERE event_id IN (SELECT id FROM clipboard_events WHERE folder_id = @folder_id);
                """);
        }

        if (hasClipboardApplies && hasClipboardFolderColumn)
        {
            await ExecuteSqlAsync(
                """
                DELETE FROM clipboard_applies WHERE event_id IN (SELECT id FROM clipboard_events WHERE folder_id = @folder_id);
                """);
        }

        if (hasClipboardSkips && hasClipboardFolderColumn)
        {
            await ExecuteSqlAsync(
                """
                DELETE FROM clipboard_skips WHERE event_id IN (SELECT id FROM clipboard_events WHERE folder_id = @folder_id);
                """);
        }

        if (hasClipboardFolderColumn)
        {
            await ExecuteSqlAsync(
                """
                DELETE FROM clipboard_events WHERE folder_id = @folder_id;
                """);
        }

        // Bump contacts_revision for any peer who had access (or was owner) so phones learn immediately
        await ExecuteSqlAsync(
            """
            UPDATE users
            SET contacts_revision = contacts_revision + 1
            WHERE id IN (
                SELECT user_id FROM folder_members WHERE folder_id = @folder_id
            )
               OR id = (SELECT user_id FROM folders WHERE id = @folder_id);
            """);

        // Membership rows are deleted only after the contacts_revision update, which reads
        // folder_members and folders to find whose revision to raise.
        await ExecuteSqlAsync(
            """
            DELETE FROM folder_members WHERE folder_id = @folder_id;
            """);

        // The folder row goes last because the revision update's owner lookup reads it.
        await ExecuteSqlAsync(
            """
            DELETE FROM folders WHERE id = @folder_id;
            """);

        // This is the only commit. Blob names are returned only after it succeeds, so a failed
        // deletion returns nothing to the caller.
        tx.Commit();

        // Ordinal Distinct keeps the first occurrence of each name in gathering order. For
        // example, a name that appears both as a stored_file_name and as a chunk blob_name is
        // returned once, in its file-record position.
        return blobsToDelete.Distinct(StringComparer.Ordinal).ToList();

        // This local function captures conn2, tx and folderId. Every statement it runs is enlisted
        // in the deletion transaction and binds @folder_id, even if the SQL does not use it.
        async Task ExecuteSqlAsync(string sql)
        {
            var command = conn2.CreateCommand();
            command.Transaction = tx;
            command.CommandText = sql;
            command.AddParam("@folder_id", folderId);
            await command.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Returns the ids of the user's folders whose default_scope is all_devices, but only when the
    /// device belongs to that user, is not revoked and has full_folder_sync_supported set to a
    /// non-zero value. Otherwise it returns an empty list and writes nothing. Existing subscription
    /// rows, including disabled ones, are left as they are, yet their folder ids are still
    /// returned.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> SetEnabledFolderDeviceIdsAsync(
        string dbPath,
        string userId,
        string deviceId,
        DateTimeOffset nowUtc)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();

        var deviceCommand = connection.CreateCommand();
        deviceCommand.CommandText =
            """
            SELECT full_folder_sync_supported
            FROM devices
            WHERE id = @device_id AND user_id = @user_id AND revoked_at_utc IS NULL
            LIMIT 1;
            """;
        deviceCommand.AddParam("@device_id", deviceId);
        deviceCommand.AddParam("@user_id", userId);
        // ExecuteScalarAsync yields null when no row matches, for example a revoked device or
        // another user's device. The ?? turns that into 0, which takes the empty-result path.
        var supported = Convert.ToInt64(await deviceCommand.ExecuteScalarAsync() ?? 0L);
        if (supported == 0)
        {
            return Array.Empty<string>();
        }

        var foldersCommand = connection.CreateCommand();
        foldersCommand.CommandText =
            """
            SELECT id FROM folders
            WHERE user_id = @user_id AND default_scope = @scope;
            """;
        foldersCommand.AddParam("@user_id", userId);
        foldersCommand.AddParam("@scope", "all_devices");
        var folderIds = new List<string>();
        // The reader is disposed before any insert runs on the same connection. No transaction is
        // opened here, so each insert commits separately, and a failure partway through leaves the
        // earlier subscriptions in place.
        await using (var reader = await foldersCommand.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                folderIds.Add(reader.GetString(0));
            }
        }

        foreach (var folderId in folderIds)
        {
            var subCommand = connection.CreateCommand();
            subCommand.CommandText =
                """
                INSERT INTO folder_device_subs(folder_id, device_id, enabled, updated_at_utc)
                VALUES (@folder_id, @device_id, 1, @updated_at_utc)
                ON CONFLICT(folder_id, device_id) DO NOTHING;
                """;
            subCommand.AddParam("@folder_id", folderId);
            subCommand.AddParam("@device_id", deviceId);
            // Timestamps are stored as round-trip "O" strings of the UTC time. This is the same
            // format that invites and join requests use below.
            subCommand.AddParam("@updated_at_utc", nowUtc.UtcDateTime.ToString("O"));
            await subCommand.ExecuteNonQueryAsync();
        }

        return folderIds;
    }

    /// <summary>
    /// Inserts the invite, or overwrites the row with the same id. The COALESCE on consumed_at_utc
    /// and revoked_at_utc keeps a stored non-NULL value, so an upsert can never clear or change an
    /// existing consumption or revocation. Every other column takes the new value.
    /// </summary>
    internal static async Task UpsertInviteAsync(string dbPath, InviteRecord invite)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();

        var upsert = connection.CreateCommand();
        upsert.CommandText =
            """
            INSERT INTO invites (id, folder_id, created_by_device_id, created_by_device_name, invite_secret_hash, expires_at_utc, consumed_at_utc, revoked_at_utc, folder_display_name, email, e2e_folder_key_ciphertext, e2e_folder_key_nonce, account_user_id, short_code_hash, role, created_by_user_id, scope)
            VALUES (@id, @folder_id, @created_by_device_id, @created_by_device_name, @invite_secret_hash, @expires_at_utc, @consumed_at_utc, @revoked_at_utc, @folder_display_name, @email, @e2e_folder_key_ciphertext, @e2e_folder_key_nonce, @account_user_id, @short_code_hash, @role, @created_by_user_id, @scope)
            ON CONFLICT(id) DO UPDATE SET
                folder_id = excluded.folder_id,
                created_by_device_id = excluded.created_by_device_id,
                created_by_device_name = excluded.created_by_device_name,
                invite_secret_hash = excluded.invite_secret_hash,
                expires_at_utc = excluded.expires_at_utc,
                consumed_at_utc = COALESCE(invites.consumed_at_utc, excluded.consumed_at_utc),
                revoked_at_utc = COALESCE(invites.revoked_at_utc, excluded.revoked_at_utc),
                folder_display_name = excluded.folder_display_name,
                email = excluded.email,
                e2e_folder_key_ciphertext = excluded.e2e_folder_key_ciphertext,
                e2e_folder_key_nonce = excluded.e2e_folder_key_nonce,
                account_user_id = excluded.account_user_id,
                short_code_hash = excluded.short_code_hash,
                role = excluded.role,
                created_by_user_id = excluded.created_by_user_id,
                scope = excluded.scope;
            """;
        upsert.AddParam("@id", invite.Id);
        upsert.AddParam("@folder_id", invite.FolderId);
        upsert.AddParam("@created_by_device_id", invite.CreatedByDeviceId);
        upsert.AddParam("@created_by_device_name", invite.CreatedByDeviceName);
        upsert.AddParam("@invite_secret_hash", invite.InviteSecretHash);
        upsert.AddParam("@expires_at_utc", invite.ExpiresAtUtc.UtcDateTime.ToString("O"));
        upsert.AddParam("@consumed_at_utc", invite.ConsumedAtUtc?.UtcDateTime.ToString("O") ?? (object)DBNull.Value);
        upsert.AddParam("@revoked_at_utc", invite.RevokedAtUtc?.UtcDateTime.ToString("O") ?? (object)DBNull.Value);
        // A null display name and a null short-code hash are stored as empty strings, not NULL.
        // Email, key material, account user and creator user are stored as NULL when missing.
        upsert.AddParam("@folder_display_name", invite.FolderDisplayName ?? string.Empty);
        upsert.AddParam("@email", invite.Email ?? (object)DBNull.Value);
        upsert.AddParam("@e2e_folder_key_ciphertext", invite.E2eFolderKeyCiphertext ?? (object)DBNull.Value);
        upsert.AddParam("@e2e_folder_key_nonce", invite.E2eFolderKeyNonce ?? (object)DBNull.Value);
        upsert.AddParam("@account_user_id", invite.AccountUserId ?? (object)DBNull.Value);
        upsert.AddParam("@short_code_hash", invite.ShortCodeHash ?? string.Empty);
        // Role and scope are normalized before storing. A role that normalizes to null becomes
        // "member". Any scope other than "contact", compared case-insensitively and including
        // null, is stored as "folder".
        upsert.AddParam("@role", FolderRoleVocabulary.NormalizeGrantableStorageRole(invite.Role) ?? "member");
        upsert.AddParam("@created_by_user_id", invite.CreatedByUserId ?? (object)DBNull.Value);
        upsert.AddParam("@scope", string.Equals(invite.Scope, "contact", StringComparison.OrdinalIgnoreCase) ? "contact" : "folder");
        await upsert.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The conditional UPDATE acts as an atomic claim. It returns true only when this call changed
    /// a row. A second claim on the same invite, a revoked invite or an unknown id all return
    /// false.
    /// </summary>
    internal static async Task<bool> TryConsumeInviteAsync(string dbPath, string inviteId, DateTimeOffset consumedAtUtc)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();

        var consume = connection.CreateCommand();
        consume.CommandText =
            """
            UPDATE invites
            SET consumed_at_utc = @consumed_at_utc
            WHERE id = @id AND consumed_at_utc IS NULL AND revoked_at_utc IS NULL;
            """;
        consume.AddParam("@id", inviteId);
        consume.AddParam("@consumed_at_utc", consumedAtUtc.UtcDateTime.ToString("O"));
        var rows = await consume.ExecuteNonQueryAsync();
        return rows > 0;
    }

    /// <summary>
    /// Clears consumed_at_utc only when the stored value equals the "O" string of claimedAtUtc.
    /// Callers must therefore pass the same value they gave TryConsumeInviteAsync. A claim stamped
    /// with a different time stays in place, and so does a consumption on a revoked invite.
    /// </summary>
    internal static async Task ReleaseInviteConsumptionAsync(
        string dbPath,
        string inviteId,
        DateTimeOffset claimedAtUtc)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();

        var release = connection.CreateCommand();
        release.CommandText =
            """
            UPDATE invites
            SET consumed_at_utc = NULL
            WHERE id = @id AND consumed_at_utc = @claimed_at_utc AND revoked_at_utc IS NULL;
            """;
        release.AddParam("@id", inviteId);
        release.AddParam("@claimed_at_utc", claimedAtUtc.UtcDateTime.ToString("O"));
        await release.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Column order must match the SELECT lists in both GetJoinRequestAsync overloads (0 through
    /// 16).
    /// </summary>
    internal static DeviceJoinRequestRecord ReadJoinRequestRecord(DbDataReader reader)
    {
        // Columns 6 and 11 through 14 may be NULL. The remaining string columns are read with
        // GetString directly. Columns 9 and 10 are parsed with RoundtripKind to match the "O"
        // strings that WriteJoinRequestAsync stores. Columns 15 and 16 are integer flags, where
        // NULL or 0 gives false and any other value gives true.
        return new DeviceJoinRequestRecord(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.GetString(4),
            reader.GetString(5),
            reader.IsDBNull(6) ? null : reader.GetString(6),
            reader.GetString(7),
            reader.GetString(8),
            DateTimeOffset.Parse(reader.GetString(9), null, DateTimeStyles.RoundtripKind),
            reader.IsDBNull(10) ? null : DateTimeOffset.Parse(reader.GetString(10), null, DateTimeStyles.RoundtripKind),
            reader.IsDBNull(11) ? null : reader.GetString(11),
            reader.IsDBNull(12) ? null : reader.GetString(12),
            reader.IsDBNull(13) ? null : reader.GetString(13),
            reader.IsDBNull(14) ? null : reader.GetString(14),
            !reader.IsDBNull(15) && Convert.ToInt64(reader.GetValue(15)) != 0,
            !reader.IsDBNull(16) && Convert.ToInt64(reader.GetValue(16)) != 0);
    }

    /// <summary>
    /// Inserts one row using the caller's connection and transaction and never commits, so the
    /// caller decides when the row becomes visible. The statement has no conflict clause. The two
    /// booleans are stored as 1 or 0, which ReadJoinRequestRecord reads back.
    /// </summary>
    internal static async Task WriteJoinRequestAsync(
        DbConnection connection,
        DbTransaction transaction,
        DeviceJoinRequestRecord r)
    {
        var write = connection.CreateCommand();
        write.Transaction = transaction;
        write.CommandText =
            """
            INSERT INTO device_join_requests (id, invite_id, account_user_id, joining_device_id, joining_device_name, joining_platform, joining_public_key, poll_token_hash, status, created_at_utc, decided_at_utc, decided_by_device_id, joining_e2e_public_key, poll_delivery_ciphertext, poll_delivery_nonce, bearer_bound, invite_claim_deferred)
            VALUES (@id, @invite_id, @account_user_id, @joining_device_id, @joining_device_name, @joining_platform, @joining_public_key, @poll_token_hash, @status, @created_at_utc, @decided_at_utc, @decided_by_device_id, @joining_e2e_public_key, @poll_delivery_ciphertext, @poll_delivery_nonce, @bearer_bound, @invite_claim_deferred);
            """;
        write.AddParam("@id", r.Id);
        write.AddParam("@invite_id", r.InviteId);
        write.AddParam("@account_user_id", r.AccountUserId);
        write.AddParam("@joining_device_id", r.JoiningDeviceId);
        write.AddParam("@joining_device_name", r.JoiningDeviceName);
        write.AddParam("@joining_platform", r.JoiningPlatform);
        write.AddParam("@joining_public_key", r.JoiningPublicKey ?? (object)DBNull.Value);
        write.AddParam("@poll_token_hash", r.PollTokenHash);
        write.AddParam("@status", r.Status);
        write.AddParam("@created_at_utc", r.CreatedAtUtc.UtcDateTime.ToString("O"));
        write.AddParam("@decided_at_utc", r.DecidedAtUtc?.UtcDateTime.ToString("O") ?? (object)DBNull.Value);
        write.AddParam("@decided_by_device_id", r.DecidedByDeviceId ?? (object)DBNull.Value);
        write.AddParam("@joining_e2e_public_key", r.JoiningE2ePublicKey ?? (object)DBNull.Value);
        write.AddParam("@poll_delivery_ciphertext", r.PollDeliveryCiphertext ?? (object)DBNull.Value);
        write.AddParam("@poll_delivery_nonce", r.PollDeliveryNonce ?? (object)DBNull.Value);
        write.AddParam("@bearer_bound", r.BearerBound ? 1 : 0);
        write.AddParam("@invite_claim_deferred", r.InviteClaimDeferred ? 1 : 0);
        await write.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Opens its own connection and delegates to the overload with no transaction.
    /// </summary>
    internal static async Task<DeviceJoinRequestRecord?> GetJoinRequestAsync(string dbPath, string id)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        return await GetJoinRequestAsync(connection, null, id);
    }

    /// <summary>
    /// Returns the single matching row mapped through ReadJoinRequestRecord, or null when the id is
    /// not found. The reader is disposed only after the record has been built.
    /// </summary>
    internal static async Task<DeviceJoinRequestRecord?> GetJoinRequestAsync(
        DbConnection connection,
        DbTransaction? transaction,
        string id)
    {
        var read = connection.CreateCommand();
        read.Transaction = transaction;
        read.CommandText =
            """
            SELECT id, invite_id, account_user_id, joining_device_id, joining_device_name, joining_platform, joining_public_key, poll_token_hash, status, created_at_utc, decided_at_utc, decided_by_device_id, joining_e2e_public_key, poll_delivery_ciphertext, poll_delivery_nonce, bearer_bound, invite_claim_deferred FROM device_join_requests WHERE id = @id LIMIT 1;
            """;
        read.AddParam("@id", id);
        await using var reader = await read.ExecuteReaderAsync();
        return await reader.ReadAsync()
            ? ReadJoinRequestRecord(reader)
            : null;
    }

    // Latest invite-bound join row for the same joining device and E2E identity.
    internal static async Task<DeviceJoinRequestRecord?> GetJoinRequestForInviteAndDeviceAsync(
        string dbPath,
        string inviteId,
        string joiningDeviceId,
        string joiningE2ePublicKey)
    {
        // Chooses the newest row for this invite and device whose E2E key matches. COALESCE treats
        // a stored NULL key as an empty string, so a null or empty argument matches rows that have
        // no key. ORDER BY compares the UTC "O" strings as text, which sorts them chronologically.
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();

        var read = connection.CreateCommand();
        read.CommandText =
            """
            SELECT id, invite_id, account_user_id, joining_device_id, joining_device_name, joining_platform, joining_public_key, poll_token_hash, status, created_at_utc, decided_at_utc, decided_by_device_id, joining_e2e_public_key, poll_delivery_ciphertext, poll_delivery_nonce, bearer_bound, invite_claim_deferred FROM device_join_requests
            WHERE invite_id = @invite_id AND joining_device_id = @joining_device_id
              AND COALESCE(joining_e2e_public_key, '') = @e2e
            ORDER BY created_at_utc DESC LIMIT 1;
            """;
        // Parameters are bound by name, so the order of these calls does not matter. The null
        // check turns a null key into an empty string to match the COALESCE in the WHERE clause.
        read.AddParam("@e2e", joiningE2ePublicKey ?? string.Empty);
        read.AddParam("@invite_id", inviteId);
        read.AddParam("@joining_device_id", joiningDeviceId);
        await using var reader = await read.ExecuteReaderAsync();
        return await reader.ReadAsync()
            ? ReadJoinRequestRecord(reader)
            : null;
    }
}
