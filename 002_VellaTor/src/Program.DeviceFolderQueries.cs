/*
 * Database reads and writes for devices, folders, email sign-in codes, folder members and
 * contacts. Most methods open their own connection from a database path, run one parameterised
 * command and map each row to a record. The device-binding, history and ghost-folder helpers
 * instead run on a connection and transaction passed in by the caller. RetireGhostFoldersAsync
 * writes rows to ghost_folder_retirements stamped with the verifying device and the current time,
 * and ListRecentlyRetiredFoldersAsync reads back the ones from the last seven days. Timestamps are
 * bound as round-trip ("O") UTC strings, so range filters rely on those strings ordering the same
 * way as the times.
 */
using System.Data.Common;
using VellaTor.Core.Auth;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Quota;
using VellaTor.Server;
using VellaTor.Server.Contacts;
using Serilog;

internal partial class Program
{
    /// <summary>
    /// True while the device is an active device of the user. A device that has left the
    /// account still counts as the user's until another device of that user was created
    /// after it left.
    /// </summary>
    internal static async Task<bool> IsDeviceBoundToUserAsync(DbConnection connection, DbTransaction transaction, string deviceId, string userId)
    {
        // First check: a non-revoked devices row for this user and device settles the answer at
        // once.
        var activeCommand = connection.CreateCommand();
        activeCommand.Transaction = transaction;
        activeCommand.CommandText =
            "SELECT 1\n" +
            "FROM devices\n" +
            "WHERE id = @device_id AND user_id = @user_id AND revoked_at_utc IS NULL\n" +
            "LIMIT 1;";
        DbExtensions.AddParam(activeCommand, "@device_id", deviceId);
        DbExtensions.AddParam(activeCommand, "@user_id", userId);
        // Any row means the device is currently active for the user, so none of the later queries
        // run.
        if (await activeCommand.ExecuteScalarAsync() is not null)
        {
            return true;
        }

        var leftCommand = connection.CreateCommand();
        leftCommand.Transaction = transaction;
        // Finds when the device left the user. A release time in the account history wins over the
        // revocation time in devices because of COALESCE.
        leftCommand.CommandText =
            "SELECT COALESCE(\n" +
            "    (SELECT released_at_utc FROM device_account_history\n" +
            "     WHERE device_id = @device_id AND user_id = @user_id LIMIT 1),\n" +
            "    (SELECT revoked_at_utc FROM devices\n" +
            "     WHERE id = @device_id AND user_id = @user_id LIMIT 1));";
        DbExtensions.AddParam(leftCommand, "@device_id", deviceId);
        DbExtensions.AddParam(leftCommand, "@user_id", userId);
        var leftAt = await leftCommand.ExecuteScalarAsync();
        // Null or DBNull means no release time and no revoked devices row for this user. The first
        // query already ruled out an active row. The answer then rests only on whether a history
        // row exists at all.
        if (leftAt is null or DBNull)
        {
            return await HasDeviceAccountHistoryAsync(connection, transaction, deviceId, userId);
        }

        // The device left at leftAt, so it stays bound only if no other active device of the user
        // was created after that moment.
        var newerCommand = connection.CreateCommand();
        newerCommand.Transaction = transaction;
        newerCommand.CommandText =
            "SELECT 1\n" +
            "FROM devices\n" +
            "WHERE user_id = @user_id\n" +
            "  AND id <> @device_id\n" +
            "  AND revoked_at_utc IS NULL\n" +
            "  AND created_at_utc > @left_at\n" +
            "LIMIT 1;";
        DbExtensions.AddParam(newerCommand, "@user_id", userId);
        DbExtensions.AddParam(newerCommand, "@device_id", deviceId);
        // The left time is bound as the stored string so it compares against created_at_utc as the
        // same kind of value.
        DbExtensions.AddParam(newerCommand, "@left_at", (string)leftAt);
        // Example: the device left at 10:00. An active sibling created at 11:00 makes this false,
        // and one created at 09:00 leaves it true.
        return await newerCommand.ExecuteScalarAsync() is null;
    }

    /// <summary>
    /// True when any history row links the device and user, whatever its release time holds.
    /// </summary>
    internal static async Task<bool> HasDeviceAccountHistoryAsync(DbConnection connection, DbTransaction transaction, string deviceId, string userId)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT 1\n" +
            "FROM device_account_history\n" +
            "WHERE device_id = @device_id AND user_id = @user_id\n" +
            "LIMIT 1;";
        DbExtensions.AddParam(command, "@device_id", deviceId);
        DbExtensions.AddParam(command, "@user_id", userId);
        return await command.ExecuteScalarAsync() is not null;
    }

    /// <summary>
    /// Throws only when monetization is on for the account. The limit is reached when the count
    /// equals it, so with a limit of 2, a count of 2 already throws. With monetization off, no
    /// count is refused.
    /// </summary>
    internal static void EnsureDeviceLimit(bool monetizationEnabledForAccount, string plan, int activeDeviceCount)
    {
        var limit = PlanEntitlements.Limits(plan).Devices;
        if (monetizationEnabledForAccount && activeDeviceCount >= limit)
        {
            throw new PlanLimitExceededException("device_limit_reached", "Pro is required to add another device.", activeDeviceCount, limit, "pro");
        }
    }

    /// <summary>
    /// Active devices of the user, other than the given one, that have a push token.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> ListPushableDeviceIdsAsync(string dbPath, string userId, string exceptDeviceId)
    {
        // Opens its own connection, so it does not see uncommitted writes from a caller's
        // transaction.
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        // The inner join drops devices without a token row and yields one id per matching token
        // row.
        command.CommandText =
            "SELECT d.id\n" +
            "FROM devices d\n" +
            "INNER JOIN device_push_tokens pt ON pt.device_id = d.id\n" +
            "WHERE d.user_id = @user_id\n" +
            "  AND d.revoked_at_utc IS NULL\n" +
            "  AND d.id != @except;";
        DbExtensions.AddParam(command, "@user_id", userId);
        DbExtensions.AddParam(command, "@except", exceptDeviceId);
        var result = new List<string>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(reader.GetString(0));
        }
        return result;
    }

    /// <summary>
    /// Retires the ghost user's folders that hold no content and no sharing, and that have a
    /// same-named folder under the target user to stand in for them. Only folders listed as
    /// rebindable are retired; each retirement is recorded in ghost_folder_retirements.
    /// </summary>
    internal static async Task<IReadOnlyList<RetiredFolderMapping>> RetireGhostFoldersAsync(DbConnection connection, DbTransaction transaction, string ghostUserId, string targetUserId, string? verifyingDeviceId, IReadOnlyList<string> rebindableFolderIds)
    {
        // Ordinal set, so folder ids must match exactly, including case.
        var rebindable = rebindableFolderIds.ToHashSet(StringComparer.Ordinal);
        var candidates = new List<RetiredFolderMapping>();
        await using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            // Both subqueries use the same filter and ordering, so the name and id come from the
            // same target folder: the earliest created, with ties broken by id. Names match
            // ignoring case and surrounding spaces, so " Photos" pairs with "photos". The devices
            // check makes the whole result empty whenever the ghost has an active device other
            // than the verifying one.
            select.CommandText =
                "SELECT g.id,\n" +
                "       (SELECT t.display_name FROM folders t\n" +
                "        WHERE t.user_id = @target\n" +
                "          AND lower(trim(t.display_name)) = lower(trim(g.display_name))\n" +
                "        ORDER BY t.created_at_utc, t.id\n" +
                "        LIMIT 1) AS replacement_name,\n" +
                "       (SELECT t.id FROM folders t\n" +
                "        WHERE t.user_id = @target\n" +
                "          AND lower(trim(t.display_name)) = lower(trim(g.display_name))\n" +
                "        ORDER BY t.created_at_utc, t.id\n" +
                "        LIMIT 1) AS replacement_id\n" +
                "FROM folders g\n" +
                "WHERE g.user_id = @ghost\n" +
                "  AND NOT EXISTS (\n" +
                "      SELECT 1 FROM devices d\n" +
                "      WHERE d.user_id = @ghost AND d.id <> @device AND d.revoked_at_utc IS NULL)\n" +
                "  AND NOT EXISTS (SELECT 1 FROM file_records x WHERE x.folder_id = g.id)\n" +
                "  AND NOT EXISTS (SELECT 1 FROM upload_sessions x WHERE x.folder_id = g.id)\n" +
                "  AND NOT EXISTS (SELECT 1 FROM trash_items x WHERE x.folder_id = g.id)\n" +
                "  AND NOT EXISTS (SELECT 1 FROM change_events x WHERE x.folder_id = g.id)\n" +
                "  AND NOT EXISTS (SELECT 1 FROM sync_package_objects x WHERE x.folder_id = g.id)\n" +
                "  AND NOT EXISTS (SELECT 1 FROM sync_upload_receipts_v2 x WHERE x.folder_id = g.id)\n" +
                "  AND NOT EXISTS (SELECT 1 FROM folder_file_events x WHERE x.folder_id = g.id)\n" +
                "  AND NOT EXISTS (SELECT 1 FROM clipboard_events x WHERE x.folder_id = g.id)\n" +
                "  AND NOT EXISTS (SELECT 1 FROM invites x WHERE x.folder_id = g.id)\n" +
                "  AND NOT EXISTS (SELECT 1 FROM team_workspace_folders x WHERE x.folder_id = g.id)\n" +
                "  AND NOT EXISTS (SELECT 1 FROM folder_members x WHERE x.folder_id = g.id AND x.user_id <> @ghost)\n" +
                "  AND NOT EXISTS (\n" +
                "      SELECT 1 FROM folder_device_subs x\n" +
                "      WHERE x.folder_id = g.id AND x.device_id <> @device AND x.enabled <> 0)\n" +
                "ORDER BY g.id;";
            DbExtensions.AddParam(select, "@ghost", ghostUserId);
            DbExtensions.AddParam(select, "@target", targetUserId);
            DbExtensions.AddParam(select, "@device", verifyingDeviceId);
            await using var reader = await select.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Column 2 is the replacement id, and DBNull there means the target user has no
                // same-named folder. The mapping stores the target folder's name, not the ghost
                // folder's.
                if (!reader.IsDBNull(2) && rebindable.Contains(reader.GetString(0)))
                {
                    candidates.Add(new RetiredFolderMapping(reader.GetString(0), reader.GetString(2), reader.GetString(1)));
                }
            }
        }

        // Deletes run only after the select's reader is disposed, so all reading on the shared
        // connection is finished before any write starts.
        foreach (var retired in candidates)
        {
            await using var retire = connection.CreateCommand();
            retire.Transaction = transaction;
            // Key envelopes, subscriptions and memberships are removed before the folder row. The
            // folder delete is also limited to the ghost user, and the retirement row records what
            // replaced it.
            retire.CommandText =
                "DELETE FROM folder_key_envelopes WHERE folder_id = @folder;\n" +
                "DELETE FROM folder_device_subs WHERE folder_id = @folder;\n" +
                "DELETE FROM folder_members WHERE folder_id = @folder;\n" +
                "DELETE FROM folders WHERE id = @folder AND user_id = @ghost;\n" +
                "INSERT INTO ghost_folder_retirements\n" +
                "    (folder_id, ghost_user_id, user_id, device_id, replaced_by_folder_id, display_name, retired_at_utc)\n" +
                "VALUES (@folder, @ghost, @target, @device, @replacement, @name, @now);";
            DbExtensions.AddParam(retire, "@folder", retired.FolderId);
            DbExtensions.AddParam(retire, "@ghost", ghostUserId);
            DbExtensions.AddParam(retire, "@target", targetUserId);
            DbExtensions.AddParam(retire, "@device", verifyingDeviceId);
            DbExtensions.AddParam(retire, "@replacement", retired.ReplacedByFolderId);
            DbExtensions.AddParam(retire, "@name", retired.DisplayName);
            // Each retirement takes its own current time rather than one time shared by the batch.
            DbExtensions.AddParam(retire, "@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
            await retire.ExecuteNonQueryAsync();
            Log.Information("Lifecycle: {Event} {FolderId} {Status} {ReplacementFolderId}", "ghost_folder_retired", retired.FolderId, "ok", retired.ReplacedByFolderId);
        }

        // An empty list, not null, when nothing was retired.
        return candidates;
    }

    /// <summary>
    /// Folders retired for this user and device during the last seven days whose replacement
    /// folder still belongs to the user, limited to the rebindable ones; null when there are none.
    /// </summary>
    internal static async Task<IReadOnlyList<RetiredFolderMapping>?> ListRecentlyRetiredFoldersAsync(string dbPath, string userId, string deviceId, IReadOnlyList<string> rebindableFolderIds, DateTimeOffset nowUtc)
    {
        // Exact-match set, so the rebindable filter is applied in code after the query.
        var rebindable = rebindableFolderIds.ToHashSet(StringComparer.Ordinal);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync();
        await using var select = db.CreateCommand();
        // Only retirements recorded for this user and this device count. The EXISTS drops any
        // mapping whose replacement folder was deleted or now belongs to someone else.
        select.CommandText =
            "SELECT r.folder_id, r.replaced_by_folder_id, r.display_name\n" +
            "FROM ghost_folder_retirements r\n" +
            "WHERE r.user_id = @user AND r.device_id = @device AND r.retired_at_utc >= @since\n" +
            "  AND EXISTS (SELECT 1 FROM folders f WHERE f.id = r.replaced_by_folder_id AND f.user_id = @user)\n" +
            "ORDER BY r.folder_id;";
        DbExtensions.AddParam(select, "@user", userId);
        DbExtensions.AddParam(select, "@device", deviceId);
        // Seven-day window: with now at noon on day 10, retirements from noon on day 3 onward are
        // returned.
        DbExtensions.AddParam(select, "@since", nowUtc.AddDays(-7).UtcDateTime.ToString("O"));
        var retired = new List<RetiredFolderMapping>();
        await using var reader = await select.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            if (rebindable.Contains(reader.GetString(0)))
            {
                retired.Add(new RetiredFolderMapping(reader.GetString(0), reader.GetString(1), reader.GetString(2)));
            }
        }
        // Null rather than an empty list, so callers can test for "none" with a null check.
        return retired.Count == 0 ? null : retired;
    }

    /// <summary>
    /// Whether the email has used up its code-verify attempts for this purpose, counting the
    /// last hour and the last day, each widened by the code lifetime.
    /// </summary>
    internal static async Task<bool> IsEmailOtpLockedOutAsync(string dbPath, string email, string purpose, DateTimeOffset nowUtc)
    {
        // Code lifetime used to widen both windows: the hour window reaches back two hours and the
        // day window 25 hours.
        var ttl = TimeSpan.FromMinutes(60);
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        // Column 0 sums attempts only for codes inside the widened hour, and column 1 sums
        // attempts for every code inside the widened day. COALESCE turns the sum over no rows into
        // 0.
        command.CommandText =
            "SELECT COALESCE(SUM(CASE WHEN created_at_utc >= @hour_start THEN attempts ELSE 0 END), 0),\n" +
            "       COALESCE(SUM(attempts), 0)\n" +
            "FROM email_otps\n" +
            "WHERE LOWER(email) = @email AND purpose = @purpose AND created_at_utc >= @day_start;";
        // The stored email is lowercased in SQL but not trimmed, so it matches only if it was
        // stored without surrounding spaces.
        DbExtensions.AddParam(command, "@email", email.Trim().ToLowerInvariant());
        DbExtensions.AddParam(command, "@purpose", purpose);
        DbExtensions.AddParam(command, "@hour_start", (nowUtc - TimeSpan.FromHours(1) - ttl).UtcDateTime.ToString("O"));
        DbExtensions.AddParam(command, "@day_start", (nowUtc - TimeSpan.FromDays(1) - ttl).UtcDateTime.ToString("O"));
        await using var reader = await command.ExecuteReaderAsync();
        // An aggregate query returns a row even when nothing matches; a missing row is read as not
        // locked out.
        if (!await reader.ReadAsync())
        {
            return false;
        }

        // Sums are clamped before narrowing, so 3,000,000,000 attempts becomes int.MaxValue
        // instead of wrapping to a negative count.
        var lockedOut = EmailOtp.IsEmailLockedOut(
            (int)Math.Min(int.MaxValue, DbExtensions.GetI64(reader, 0)),
            (int)Math.Min(int.MaxValue, DbExtensions.GetI64(reader, 1)));
        // The telemetry notice is gated by ShouldCapture per purpose and time, and the lockout
        // result does not depend on it.
        if (lockedOut && EmailOtpLockoutNotices.ShouldCapture(purpose, nowUtc))
        {
            Telemetry.CaptureNotice("email code lockout refused a verify (purpose=" + purpose + ")", "server-auth", new[] { "email-otp-lockout:" + purpose });
        }
        return lockedOut;
    }

    internal static async Task IncrementEmailOtpAttemptsAsync(string dbPath, long rowId)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        // The row-id column name comes from OtpRowIdColumn and is spliced into the SQL, while the
        // id itself is bound as a parameter.
        command.CommandText = "UPDATE email_otps SET attempts = attempts + 1 WHERE " + OtpRowIdColumn() + " = @rowid;";
        DbExtensions.AddParam(command, "@rowid", rowId);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Creates the folder or updates its owner and name. Creation time, default scope,
    /// encryption flag and source device of an existing folder are kept.
    /// </summary>
    internal static async Task<FolderRecord> UpsertFolderAsync(string dbPath, string folderId, string userId, string displayName, string? sourceDeviceId, DateTimeOffset nowUtc)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        // The existing row is read on a separate connection, outside any transaction with the
        // write below.
        var existing = await GetFolderAsync(dbPath, folderId);
        var createdAtUtc = existing?.CreatedAtUtc ?? nowUtc;
        var defaultScope = existing?.DefaultScope ?? "all_devices";
        // A blank or whitespace-only source device counts as none, and others are trimmed.
        var requestedSourceDeviceId = string.IsNullOrWhiteSpace(sourceDeviceId) ? null : sourceDeviceId.Trim();
        // An existing folder keeps its stored source fields whatever the request says. A new
        // folder records the flag as true only when a source device was given.
        var persistedSourceDeviceId = existing is not null ? existing.SourceDeviceId : requestedSourceDeviceId;
        var persistedSourceDeviceRecorded = existing is not null ? existing.SourceDeviceRecorded : requestedSourceDeviceId is not null;
        var command = connection.CreateCommand();
        // On conflict only owner and name change, so creation time and source values in VALUES
        // take effect only on first insert. Default scope and encryption are not written, so a new
        // row gets the column defaults.
        command.CommandText =
            "INSERT INTO folders(id, user_id, display_name, created_at_utc, source_device_id, source_device_recorded)\n" +
            "VALUES (@id, @user_id, @display_name, @created_at_utc, @source_device_id, @source_device_recorded)\n" +
            "ON CONFLICT(id) DO UPDATE SET\n" +
            "    user_id = excluded.user_id,\n" +
            "    display_name = excluded.display_name;";
        DbExtensions.AddParam(command, "@id", folderId);
        DbExtensions.AddParam(command, "@user_id", userId);
        DbExtensions.AddParam(command, "@display_name", displayName);
        DbExtensions.AddParam(command, "@created_at_utc", createdAtUtc.UtcDateTime.ToString("O"));
        // An empty stored source id is written as NULL.
        DbExtensions.AddParam(command, "@source_device_id", !string.IsNullOrWhiteSpace(persistedSourceDeviceId) ? persistedSourceDeviceId : DBNull.Value);
        DbExtensions.AddParam(command, "@source_device_recorded", persistedSourceDeviceRecorded ? 1 : 0);
        await command.ExecuteNonQueryAsync();
        // For a new folder the record reports scope "all_devices" and encryption off, the values
        // GetFolderAsync also substitutes for NULL.
        return new FolderRecord(folderId, userId, displayName, createdAtUtc, defaultScope, existing?.E2eEnabled ?? false, persistedSourceDeviceId, persistedSourceDeviceRecorded);
    }

    internal static async Task<FolderRecord?> GetFolderAsync(string dbPath, string folderId)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText =
            "SELECT id, user_id, display_name, created_at_utc, default_scope, e2e_enabled, source_device_id, source_device_recorded\n" +
            "FROM folders\n" +
            "WHERE id = @id\n" +
            "LIMIT 1;";
        DbExtensions.AddParam(command, "@id", folderId);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            return null;
        }

        // NULL scope reads as "all_devices" and any non-zero e2e or source flag reads as true. The
        // creation time is parsed from its stored string.
        return new FolderRecord(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            DateTimeOffset.Parse(reader.GetString(3)),
            reader.IsDBNull(4) ? "all_devices" : reader.GetString(4),
            !reader.IsDBNull(5) && DbExtensions.GetI64(reader, 5) != 0,
            reader.IsDBNull(6) ? null : reader.GetString(6),
            !reader.IsDBNull(7) && DbExtensions.GetI64(reader, 7) != 0);
    }

    internal static async Task<bool> FolderExistsAsync(string dbPath, string folderId)
    {
        var folder = await GetFolderAsync(dbPath, folderId);
        return folder is not null;
    }

    /// <summary>
    /// True when the folder has at least one non-revoked device and every such device supports
    /// end-to-end encryption.
    /// </summary>
    internal static async Task<bool> AllFolderDevicesSupportE2eAsync(string dbPath, string folderId)
    {
        // Revoked devices are ignored. An empty active list gives false even though All would be
        // true on it.
        var devices = await GetFolderDevicesAsync(dbPath, folderId);
        var active = devices.Where(d => !d.IsRevoked).ToList();
        return active.Count > 0 && active.All(d => d.E2eSupported);
    }

    internal static async Task<bool> AllFolderDevicesSupportKeyedContentHashAsync(string dbPath, string folderId)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        // Uses its own connection and no cancellation token.
        return await KeyedContentHashCapability.AllFolderDevicesSupportAsync(connection, folderId, default);
    }

    internal static async Task SetFolderE2eEnabledAsync(string dbPath, string folderId, bool enabled)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        // Updates zero rows without error when the folder id does not exist.
        command.CommandText = "UPDATE folders SET e2e_enabled = @enabled WHERE id = @id;";
        DbExtensions.AddParam(command, "@enabled", enabled ? 1 : 0);
        DbExtensions.AddParam(command, "@id", folderId);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Active members of the folder, oldest first. The caller's own nickname for a member,
    /// when the member is one of the caller's contacts, takes the place of the display name.
    /// </summary>
    internal static async Task<IReadOnlyList<FolderMemberRecord>> ListFolderMembersAsync(string dbPath, string folderId, string? callerUserId = null)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        // A nickname replaces the display name only for the caller's non-removed contacts. The
        // participant id prefers a canonical alias, then the user's own participant id, then the
        // user id. Last seen is the latest time across all of the member's devices, including
        // revoked ones.
        command.CommandText =
            "SELECT fm.id, fm.folder_id, fm.user_id, fm.role, fm.invited_by_user_id, fm.joined_at_utc,\n" +
            "       COALESCE(c.nickname, u.display_name) AS display_name, fm.source, fm.status,\n" +
            "       COALESCE(pa.canonical_participant_id, u.participant_id, fm.user_id) AS participant_id,\n" +
            "       u.email,\n" +
            "       (SELECT MAX(d.last_seen_utc) FROM devices d WHERE d.user_id = fm.user_id) AS last_seen_utc\n" +
            "FROM folder_members fm\n" +
            "LEFT JOIN users u ON u.id = fm.user_id\n" +
            "LEFT JOIN participant_aliases pa ON pa.alias_participant_id = u.participant_id\n" +
            "LEFT JOIN contacts c ON c.owner_user_id = @caller AND c.contact_user_id = fm.user_id AND c.removed_at_utc IS NULL\n" +
            "WHERE fm.folder_id = @folder_id AND fm.removed_at_utc IS NULL\n" +
            "ORDER BY fm.joined_at_utc ASC;";
        DbExtensions.AddParam(command, "@folder_id", folderId);
        DbExtensions.AddParam(command, "@caller", callerUserId ?? string.Empty);
        var members = new List<FolderMemberRecord>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // NULL source reads as "same_account" and NULL status as "active". A NULL participant
            // id falls back to the member's user id.
            members.Add(new FolderMemberRecord(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.GetString(5),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.IsDBNull(7) ? "same_account" : reader.GetString(7),
                reader.IsDBNull(8) ? "active" : reader.GetString(8),
                reader.IsDBNull(9) ? reader.GetString(2) : reader.GetString(9),
                reader.IsDBNull(10) ? null : reader.GetString(10),
                reader.IsDBNull(11) ? null : reader.GetString(11)));
        }
        return members;
    }

    /// <summary>
    /// Delegates to ContactWrites with no cancellation token.
    /// </summary>
    internal static Task UpsertContactAsync(string dbPath, string ownerUserId, string contactUserId, string displayName, string? email, DateTimeOffset addedAtUtc) =>
        ContactWrites.UpsertAsync(dbPath, ownerUserId, contactUserId, displayName, email, addedAtUtc, default);

    internal static async Task<IReadOnlyList<ContactRecord>> ListContactsAsync(string dbPath, string ownerUserId)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        // Removed contacts are skipped, and rows sort by the stored display name.
        command.CommandText =
            "SELECT id, owner_user_id, contact_user_id, display_name, email, added_at_utc\n" +
            "FROM contacts\n" +
            "WHERE owner_user_id = @owner_user_id AND removed_at_utc IS NULL\n" +
            "ORDER BY display_name ASC;";
        DbExtensions.AddParam(command, "@owner_user_id", ownerUserId);
        var contacts = new List<ContactRecord>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            contacts.Add(new ContactRecord(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.GetString(5)));
        }
        return contacts;
    }
}
