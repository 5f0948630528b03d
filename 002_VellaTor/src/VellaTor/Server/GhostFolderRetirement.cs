/*
 * Retires a ghost user's empty folders once a target user holds a matching folder, and separately
 * records folder file events only for active members. RetireDuplicateEmptyGhostFoldersAsync runs
 * one query that pairs each retirable ghost folder with the target's best-matching folder and
 * keeps only IDs the caller passed as rebindable. For each candidate it then calls
 * LockAndRecheckAsync, deletes the folder's rows and writes a retirement record, all inside the
 * caller's transaction. RetirablePredicate is shared by the selection and the recheck, so both
 * apply the same emptiness test.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using VellaTor.Core.Auth;
using VellaTor.Core.Data;
using Microsoft.Data.Sqlite;

namespace VellaTor.Server;

/// <summary>
/// Retires empty ghost-owned folder roots after a verified legacy restore rebinds
/// the matching canonical folders. The caller must supply rebindable IDs in the
/// same transaction. Numbered receipts where a ghost folder can still win the
/// canonical-ID conflict are therefore excluded before this function runs.
/// </summary>
internal static class GhostFolderRetirement
{
    /// <summary>
    /// Test hook called once per candidate, with its folder ID, after selection and before the
    /// locked recheck. When it is null, nothing is called. The field is static, so a value set here
    /// applies to every caller.
    /// </summary>
    internal static System.Func<DbConnection, DbTransaction, string, System.Threading.Tasks.Task>
        AfterCandidatesSelectedForTests;

    private const string TargetHasActiveAccess = """
                      EXISTS (
                      SELECT 1 FROM folder_members tm
                      WHERE tm.folder_id = t.id AND tm.user_id = @target
                        AND tm.status = 'active' AND tm.removed_at_utc IS NULL)
                      """;

    // The two built-in starter folder names share one key. All other names
    // compare case-insensitively after trimming.
    internal static string StarterFolderNameKey(string column)
        => $"CASE WHEN lower(trim({column})) IN ('vellator', 'foldpair') "
         + "THEN 'vellator' ELSE lower(trim(" + column + ")) END";

    private static readonly string RetirablePredicate = """
      NOT EXISTS (
          SELECT 1 FROM devices d
          WHERE d.user_id = @ghost AND d.id <> @device AND d.revoked_at_utc IS NULL)
      AND NOT EXISTS (SELECT 1 FROM file_records x WHERE x.folder_id = g.id)
      AND NOT EXISTS (SELECT 1 FROM upload_sessions x WHERE x.folder_id = g.id)
      AND NOT EXISTS (SELECT 1 FROM trash_items x WHERE x.folder_id = g.id)
      AND NOT EXISTS (SELECT 1 FROM change_events x WHERE x.folder_id = g.id)
      AND NOT EXISTS (SELECT 1 FROM sync_package_objects x WHERE x.folder_id = g.id)
      AND NOT EXISTS (SELECT 1 FROM sync_upload_receipts_v2 x WHERE x.folder_id = g.id)
      AND NOT EXISTS (
          SELECT 1 FROM folder_file_events x
          WHERE x.folder_id = g.id
            AND x.type NOT IN ('reporting_off', 'reporting_on'))
      AND NOT EXISTS (SELECT 1 FROM clipboard_events x WHERE x.folder_id = g.id)
      AND NOT EXISTS (SELECT 1 FROM invites x WHERE x.folder_id = g.id)
      AND NOT EXISTS (SELECT 1 FROM team_workspace_folders x WHERE x.folder_id = g.id)
      AND NOT EXISTS (SELECT 1 FROM folder_members x WHERE x.folder_id = g.id AND x.user_id <> @ghost)
      AND NOT EXISTS (
          SELECT 1 FROM folder_device_subs x
          WHERE x.folder_id = g.id AND x.device_id <> @device AND x.enabled <> 0)
      """;

    /// <summary>
    /// Runs in its own transaction on the connection. It returns false when the folder no longer
    /// exists or the user is not an active member. It returns true only after exactly one row is
    /// inserted and committed.
    /// </summary>
    internal static async System.Threading.Tasks.Task<bool> TryInsertFolderFileEventAsync(
        DbConnection connection, string folderId, string deviceId, string userId,
        string relativePath, string type, System.DateTimeOffset atUtc)
    {
        // In Microsoft.Data.Sqlite, passing false for the deferred flag begins an immediate
        // transaction, which takes the write lock up front.
        await using var transaction = connection is SqliteConnection sqlite
            ? sqlite.BeginTransaction(false)
            : await connection.BeginTransactionAsync();

        await using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            // On other providers, FOR SHARE holds a shared lock on the folder row until commit. A
            // concurrent FOR UPDATE in LockAndRecheckAsync must therefore wait, so the folder
            // cannot be deleted between this check and the insert.
            select.CommandText = connection is SqliteConnection
                ? "SELECT id FROM folders WHERE id = @folder;"
                : "SELECT id FROM folders WHERE id = @folder FOR SHARE;";
            select.AddParam("@folder", folderId);
            if (await select.ExecuteScalarAsync() is null)
            {
                await transaction.RollbackAsync();
                return false;
            }
        }

        bool wrote;
        await using (var insert = connection.CreateCommand())
        {
            insert.Transaction = transaction;
            // INSERT ... SELECT ... WHERE EXISTS writes zero rows when the user lacks active
            // membership. The membership check and the write therefore happen in one statement.
            insert.CommandText = """
INSERT INTO folder_file_events (folder_id, device_id, user_id, relative_path, type, at_utc)
SELECT @folder_id, @device_id, @user_id, @relative_path, @type, @at_utc
WHERE EXISTS (
    SELECT 1 FROM folder_members
    WHERE folder_id = @folder_id AND user_id = @user_id
      AND status = 'active' AND removed_at_utc IS NULL);
""";
            insert.AddParam("@folder_id", folderId);
            insert.AddParam("@device_id", deviceId);
            insert.AddParam("@user_id", userId);
            insert.AddParam("@relative_path", relativePath);
            insert.AddParam("@type", type);
            // Stores the UTC instant as a round-trip "O" string.
            insert.AddParam("@at_utc", atUtc.UtcDateTime.ToString("O"));
            wrote = await insert.ExecuteNonQueryAsync() == 1;
        }

        // Zero affected rows means the membership test failed; rolling back drops the transaction
        // without a write.
        if (!wrote)
        {
            await transaction.RollbackAsync();
            return false;
        }
        await transaction.CommitAsync();
        return true;
    }

    internal static async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<RetiredFolderMapping>>
        RetireDuplicateEmptyGhostFoldersAsync(
            DbConnection connection, DbTransaction transaction, string ghostUserId,
            string targetUserId, string verifyingDeviceId,
            System.Collections.Generic.IReadOnlyList<string> rebindableFolderIds)
    {
        // Ordinal set, so IDs match exactly and duplicate IDs collapse into one.
        var rebindable = rebindableFolderIds.ToHashSet(System.StringComparer.Ordinal);
        var candidates = new System.Collections.Generic.List<RetiredFolderMapping>();
        await using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            // Both subqueries share one filter and ordering, so the name and ID always come from
            // the same row. An exact trimmed, case-insensitive name beats the starter alias, then
            // the oldest wins, then the lowest ID. For a ghost "Foldpair", a target "foldpair"
            // wins over an older "VellaTor".
            select.CommandText = $"""
SELECT g.id,
       (SELECT t.display_name FROM folders t
        WHERE t.user_id = @target
          AND {StarterFolderNameKey("t.display_name")} = {StarterFolderNameKey("g.display_name")}
          AND {TargetHasActiveAccess}
        ORDER BY CASE WHEN lower(trim(t.display_name)) = lower(trim(g.display_name)) THEN 0 ELSE 1 END,
                 t.created_at_utc, t.id
        LIMIT 1) AS replacement_name,
       (SELECT t.id FROM folders t
        WHERE t.user_id = @target
          AND {StarterFolderNameKey("t.display_name")} = {StarterFolderNameKey("g.display_name")}
          AND {TargetHasActiveAccess}
        ORDER BY CASE WHEN lower(trim(t.display_name)) = lower(trim(g.display_name)) THEN 0 ELSE 1 END,
                 t.created_at_utc, t.id
        LIMIT 1) AS replacement_id
FROM folders g
WHERE g.user_id = @ghost
  AND {RetirablePredicate}
ORDER BY g.id;
""";
            select.AddParam("@ghost", ghostUserId);
            select.AddParam("@target", targetUserId);
            select.AddParam("@device", verifyingDeviceId);
            await using var reader = await select.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // null → no target counterpart: not a restore duplicate, keep it.
                if (reader.IsDBNull(2))
                {
                    continue;
                }
                var id = reader.GetString(0);
                // A ghost folder with a target counterpart is still kept unless the caller marked
                // it rebindable. Column 2 (replacement_id) is passed before column 1
                // (replacement_name).
                if (rebindable.Contains(id))
                {
                    candidates.Add(new RetiredFolderMapping(
                        id, reader.GetString(2), reader.GetString(1)));
                }
            }
        }

        // Candidates that fail the recheck are skipped, so the result can be shorter than the
        // candidate list.
        var retired = new System.Collections.Generic.List<RetiredFolderMapping>(
            candidates.Count);
        foreach (var candidate in candidates)
        {
            if (AfterCandidatesSelectedForTests is not null)
            {
                await AfterCandidatesSelectedForTests(
                    connection, transaction, candidate.FolderId);
            }

            // A false result means the folder changed or gained activity after selection. It is
            // left in place, and only a kept status is logged.
            if (!await LockAndRecheckAsync(
                    connection, transaction, candidate.FolderId,
                    ghostUserId, verifyingDeviceId))
            {
                Serilog.Log.Information(
                    "Lifecycle: {Event} {FolderId} {Status}",
                    "ghost_folder_retired", candidate.FolderId,
                    "kept_activity_arrived");
                continue;
            }

            await using (var delete = connection.CreateCommand())
            {
                delete.Transaction = transaction;
                // Child rows in folder_key_envelopes, folder_file_events, folder_device_subs and
                // folder_members are removed before the folders row. The folders delete also
                // requires ghost ownership. The audit row stores the target folder's display name,
                // taken from replacement_name, not the ghost folder's name.
                delete.CommandText = """
DELETE FROM folder_key_envelopes WHERE folder_id = @folder;
DELETE FROM folder_file_events WHERE folder_id = @folder;
DELETE FROM folder_device_subs WHERE folder_id = @folder;
DELETE FROM folder_members WHERE folder_id = @folder;
DELETE FROM folders WHERE id = @folder AND user_id = @ghost;
INSERT INTO ghost_folder_retirements
    (folder_id, ghost_user_id, user_id, device_id, replaced_by_folder_id, display_name, retired_at_utc)
VALUES (@folder, @ghost, @target, @device, @replacement, @name, @now);
""";
                delete.AddParam("@folder", candidate.FolderId);
                delete.AddParam("@ghost", ghostUserId);
                delete.AddParam("@target", targetUserId);
                delete.AddParam("@device", verifyingDeviceId);
                delete.AddParam("@replacement", candidate.ReplacedByFolderId);
                delete.AddParam("@name", candidate.DisplayName);
                // Each candidate gets its own timestamp, taken when its delete is built.
                delete.AddParam(
                    "@now", System.DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
                await delete.ExecuteNonQueryAsync();
            }
            retired.Add(candidate);
            // Logged only after the delete batch returns. Because this runs inside the caller's
            // transaction, the change is not yet committed at this point.
            Serilog.Log.Information(
                "Lifecycle: {Event} {FolderId} {Status} {ReplacementFolderId}",
                "ghost_folder_retired", candidate.FolderId, "ok",
                candidate.ReplacedByFolderId);
        }
        return retired;
    }

    // Doing the final emptiness check behind the row lock lets concurrent
    // activity on the ghost root win instead of racing a destructive cascade.
    private static async System.Threading.Tasks.Task<bool> LockAndRecheckAsync(
        DbConnection connection, DbTransaction transaction, string folderId,
        string ghostUserId, string verifyingDeviceId)
    {
        // Non-SQLite providers lock the ghost folder row with FOR UPDATE. A null result means the
        // row is gone or no longer owned by the ghost, so the folder is kept. The SQLite path
        // skips this lock and goes straight to the recheck.
        if (connection is not SqliteConnection)
        {
            await using var lock_ = connection.CreateCommand();
            lock_.Transaction = transaction;
            lock_.CommandText =
                "SELECT id FROM folders WHERE id = @folder AND user_id = @ghost FOR UPDATE;";
            lock_.AddParam("@folder", folderId);
            lock_.AddParam("@ghost", ghostUserId);
            if (await lock_.ExecuteScalarAsync() is null)
            {
                return false;
            }
        }

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Reapplies the same predicate used for selection, now behind the lock. Activity committed
        // since selection, such as a new file record or another member, makes this return no row.
        command.CommandText = $"""
SELECT 1 FROM folders g
WHERE g.id = @folder AND g.user_id = @ghost
  AND {RetirablePredicate};
""";
        command.AddParam("@folder", folderId);
        command.AddParam("@ghost", ghostUserId);
        command.AddParam("@device", verifyingDeviceId);
        // A non-null scalar means the folder still exists, is owned by the ghost and is still
        // empty, so deletion may proceed.
        return await command.ExecuteScalarAsync() is not null;
    }
}
