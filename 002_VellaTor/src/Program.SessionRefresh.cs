/*
 * Rotates device-bound session tokens, reads a device's revocation state, and reconciles
 * blob_store rows against publish_backup_plan, checking blob storage along the way. Each write
 * path opens its own connection through ServerDb.Create. On SQLite it begins an immediate
 * transaction, so the write lock is held before any row is read. Returning or throwing before the
 * commit leaves the transaction to be rolled back when it is disposed. Tokens are compared and
 * stored only as hashes; raw tokens go back to the caller.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Auth;
using VellaTor.Core.Data;
using VellaTor.Core.Storage;

partial class Program
{
    /// <summary>
    /// Returns null when no devices row matches both the id and the owner. Otherwise it reports the
    /// device as revoked when revoked_at_utc holds any non-blank text, along with revoke_key_scope
    /// (null when that column is null).
    /// </summary>
    static async Task<(bool IsRevoked, string? RevokeScope)?> HasPublishedRollbackBaselineAsync(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction? transaction, string deviceId, string ownerUserId)
    {
        var q = connection.CreateCommand();
        q.Transaction = transaction;
        q.CommandText = @"SELECT revoked_at_utc, revoke_key_scope FROM devices
WHERE id=@id AND user_id=@owner_user_id LIMIT 1;";
        q.AddParam("@id", deviceId);
        q.AddParam("@owner_user_id", ownerUserId);
        await using var r = await q.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        // A blank or whitespace-only timestamp counts as not revoked, the same test the refresh
        // path applies to d.revoked_at_utc.
        bool isRevoked = !r.IsDBNull(0) && !string.IsNullOrWhiteSpace(r.GetString(0));
        string? revokeScope = r.IsDBNull(1) ? null : r.GetString(1);
        return (isRevoked, revokeScope);
    }
    /// <summary>
    /// Returns null for every rejection: unknown owner, ownership changed, no matching hash,
    /// revoked or expired session, or revoked device. Otherwise it returns fresh tokens. A
    /// presented refresh token may match the current or the previous hash, so the token replaced by
    /// the last rotation is still accepted once.
    /// </summary>
    static async Task<AuthSessionTokens?> RefreshSessionAsync(string dbPath, string refreshToken, string deviceId, DateTimeOffset nowUtc, TimeSpan accessTokenTtl, TimeSpan refreshTokenTtl)
    {
        // Only hashes are stored, so the incoming token is hashed before any lookup.
        var refreshTokenHash = ServerHelpers.HashSessionToken(refreshToken);
        // Resolve ownership before opening the transaction connection; the
        // devices row is the authoritative owner.
        var ownerUserId = await LookupDeviceOwnerAsync(dbPath, deviceId);
        if (ownerUserId is null) return null;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        // deferred: false takes SQLite's write lock at BEGIN, so concurrent refreshes of the same
        // session run one after another instead of both reading the same row before writing.
        await using var transaction = connection is SqliteConnection sqlite
            ? sqlite.BeginTransaction(deferred: false)
            : await connection.BeginTransactionAsync();
        // Re-verify ownership UNDER the transaction in case the device was
        // disowned between lookup and here.
        try
        {
            await VerifyDeviceOwnershipInTransactionAsync(connection, transaction, deviceId, ownerUserId);
        }
        catch (DeviceOwnershipChangedException)
        {
            // Nothing has been committed, so disposal rolls the transaction back.
            return null;
        }
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The join requires the devices row to belong to the session's user, so a session whose
        // user no longer owns the device yields no row.
        command.CommandText = @"SELECT s.session_id, s.user_id, s.revoked_at_utc, s.refresh_expires_at_utc, d.revoked_at_utc,
       s.refresh_token_hash, s.prev_refresh_token_hash, s.rotated_at_utc,
       s.access_token_hash, s.prev_access_token_hash
FROM auth_sessions s
JOIN devices d
  ON d.id = s.device_id
 AND d.user_id = s.user_id
WHERE s.device_id = @device_id
  AND (s.refresh_token_hash = @refresh_token_hash OR s.prev_refresh_token_hash = @refresh_token_hash)
LIMIT 1;";
        command.AddParam("@device_id", deviceId);
        command.AddParam("@refresh_token_hash", refreshTokenHash);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            return null;
        }
        // Rejects when the session's revoked_at_utc is set, the refresh expiry is null or at or
        // before nowUtc, or the device's revoked_at_utc is non-blank. For example, an expiry of
        // 10:00 checked at exactly 10:00 is rejected.
        if (!reader.IsDBNull(2) || reader.IsDBNull(3) || DateTimeOffset.Parse(reader.GetString(3)) <= nowUtc || (!reader.IsDBNull(4) && !string.IsNullOrWhiteSpace(reader.GetString(4))))
        {
            return null;
        }
        var currentHash = reader.IsDBNull(5) ? null : reader.GetString(5);
        var previousHash = reader.IsDBNull(6) ? null : reader.GetString(6);
        var previousAccessHash = reader.IsDBNull(8) ? null : reader.GetString(8);
        var sessionId = reader.GetString(0);
        var userId = reader.GetString(1);
        // The reader is released before the next commands run on the same connection.
        await reader.DisposeAsync();
        var accessToken = ServerHelpers.GenerateSessionToken();
        var newRefreshToken = ServerHelpers.GenerateSessionToken();
        // For example, nowUtc 12:00 with a 15-minute accessTokenTtl gives an access expiry of
        // 12:15.
        var accessExpiresUtc = nowUtc.Add(accessTokenTtl);
        var refreshExpiresUtc = nowUtc.Add(refreshTokenTtl);
        var newRefreshHash = ServerHelpers.HashSessionToken(newRefreshToken);
        // The hash that was current becomes the previous one. If the request matched through the
        // previous hash, that older hash is dropped, so the same token cannot be replayed after
        // this rotation.
        var previousForCurrent = currentHash;
        var prevAccessHash = previousAccessHash;
        var nowUtcString = nowUtc.UtcDateTime.ToString("O");
        var update = connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = @"UPDATE auth_sessions
SET issued_at_utc = @issued_at_utc,
    access_token_hash = @access_token_hash,
    access_expires_at_utc = @access_expires_at_utc,
    refresh_token_hash = @refresh_token_hash,
    refresh_expires_at_utc = @refresh_expires_at_utc,
    prev_access_token_hash = @prev_access_token_hash,
    prev_refresh_token_hash = @prev_refresh_token_hash,
    rotated_at_utc = @rotated_at_utc
WHERE session_id = @session_id;";
        update.AddParam("@session_id", sessionId);
        update.AddParam("@issued_at_utc", nowUtc.UtcDateTime.ToString("O"));
        update.AddParam("@access_token_hash", ServerHelpers.HashSessionToken(accessToken));
        update.AddParam("@access_expires_at_utc", accessExpiresUtc.UtcDateTime.ToString("O"));
        update.AddParam("@refresh_token_hash", newRefreshHash);
        update.AddParam("@refresh_expires_at_utc", refreshExpiresUtc.UtcDateTime.ToString("O"));
        // The outgoing access hash moves to prev_access_token_hash, or to NULL when the session
        // had none.
        update.AddParam("@prev_access_token_hash", prevAccessHash ?? (object)DBNull.Value);
        update.AddParam("@prev_refresh_token_hash", previousForCurrent ?? (object)DBNull.Value);
        update.AddParam("@rotated_at_utc", nowUtcString);
        await update.ExecuteNonQueryAsync();
        var accessInsert = connection.CreateCommand();
        accessInsert.Transaction = transaction;
        // Rows that expired at or before now are purged first. The upsert then makes a repeated
        // hash overwrite its old mapping instead of failing the insert.
        accessInsert.CommandText = @"DELETE FROM auth_access_tokens WHERE expires_at_utc <= @now;
INSERT INTO auth_access_tokens(access_token_hash, session_id, device_id, user_id, expires_at_utc)
VALUES(@access_token_hash, @session_id, @device_id, @user_id, @expires_at_utc)
ON CONFLICT(access_token_hash) DO UPDATE SET
    session_id = excluded.session_id,
    device_id = excluded.device_id,
    user_id = excluded.user_id,
    expires_at_utc = excluded.expires_at_utc;";
        accessInsert.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
        accessInsert.AddParam("@access_token_hash", ServerHelpers.HashSessionToken(accessToken));
        accessInsert.AddParam("@session_id", sessionId);
        accessInsert.AddParam("@device_id", deviceId);
        accessInsert.AddParam("@user_id", userId);
        accessInsert.AddParam("@expires_at_utc", accessExpiresUtc.UtcDateTime.ToString("O"));
        await accessInsert.ExecuteNonQueryAsync();
        var touchSeen = connection.CreateCommand();
        touchSeen.Transaction = transaction;
        touchSeen.CommandText = @"UPDATE devices
SET last_seen_utc = @last_seen_utc
WHERE id = @device_id;";
        touchSeen.AddParam("@device_id", deviceId);
        touchSeen.AddParam("@last_seen_utc", nowUtc.UtcDateTime.ToString("O"));
        await touchSeen.ExecuteNonQueryAsync();
        // The new hashes become visible only on commit. Any exception before this line leaves the
        // session untouched.
        transaction.Commit();
        return new AuthSessionTokens(accessToken, accessExpiresUtc, newRefreshToken, refreshExpiresUtc);
    }
    /// <summary>
    /// Collects unverified plan rows that have a required action, backfills blob_store rows that
    /// are missing, and deletes rows flagged as phantom, all in one transaction. A throw anywhere
    /// leaves nothing persisted. The returned counts are rows found, not rows changed.
    /// </summary>
    static async Task<StagedRepairResult> ApplyStagedRepairDraftAsync(string dbPath, IBlobStorage blobStorage)
    {
        var missingHashes = new List<(string OwnerUserId, string BlobHash)>();
        var phantomHashes = new List<(string OwnerUserId, string BlobHash)>();
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var transaction = connection is SqliteConnection sqlite
            ? sqlite.BeginTransaction(deferred: false)
            : await connection.BeginTransactionAsync();
        {
            var read = connection.CreateCommand();
            read.Transaction = transaction;
            // The LEFT JOIN gives a null s.blob_hash when blob_store has no row for that user and
            // hash, which marks the pair as missing.
            read.CommandText = @"SELECT pb.user_id, pb.blob_hash,
       CASE WHEN s.blob_hash IS NULL THEN 1 ELSE 0 END AS is_missing,
       CASE WHEN s.blob_hash IS NOT NULL AND pb.blob_hash IS NULL THEN 1 ELSE 0 END AS is_phantom
FROM publish_backup_plan pb
LEFT JOIN blob_store s ON s.user_id = pb.user_id AND s.blob_hash = pb.blob_hash
WHERE pb.verification_state != 'verified' AND pb.required_action IS NOT NULL;";
            await using var reader = await read.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var ownerUserId = reader.GetString(0);
                var blobHash = reader.GetString(1);
                // Several plan rows for the same pair add the pair several times. Later backfills
                // then hit the ON CONFLICT branch, and each duplicate still counts in the result.
                if (reader.GetInt64(2) == 1) missingHashes.Add((ownerUserId, blobHash));
                if (reader.GetInt64(3) == 1) phantomHashes.Add((ownerUserId, blobHash));
            }
            await reader.DisposeAsync();
        }
        foreach (var (ownerUserId, blobHash) in missingHashes)
        {
            // A blob_store row is created only when the payload exists in blob storage. Otherwise
            // the throw discards the backfills already made.
            if (!await blobStorage.ExistsAsync(ownerUserId, blobHash))
            {
                throw new FileNotFoundException("artifact payload missing under ownerUserId=" + ownerUserId + " blobHash=" + blobHash);
            }
            var backfill = connection.CreateCommand();
            backfill.Transaction = transaction;
            // file_length fills both file_length and received_bytes from the plan row with the
            // highest publish_id, so the upload is recorded as complete. An existing row is only
            // re-marked Finalized with a new timestamp.
            backfill.CommandText = @"INSERT INTO blob_store(user_id, blob_hash, upload_tus_id, file_length, received_bytes, storage_key, state, updated_at_utc)
SELECT @user_id, @blob_hash, NULL, file_length, file_length, 'Local:' || @blob_hash, 'Finalized', @now
FROM publish_backup_plan
WHERE user_id = @user_id AND blob_hash = @blob_hash
ORDER BY publish_id DESC LIMIT 1
ON CONFLICT(user_id, blob_hash) DO UPDATE SET state = 'Finalized', updated_at_utc = excluded.updated_at_utc;";
            backfill.AddParam("@user_id", ownerUserId);
            backfill.AddParam("@blob_hash", blobHash);
            // The wall clock is read per iteration, so each backfilled row gets its own timestamp.
            backfill.AddParam("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
            await backfill.ExecuteNonQueryAsync();
        }
        foreach (var (ownerUserId, blobHash) in phantomHashes)
        {
            var clean = connection.CreateCommand();
            clean.Transaction = transaction;
            // The row is removed only when no plan row references the pair.
            clean.CommandText = @"DELETE FROM blob_store
WHERE user_id = @user_id AND blob_hash = @blob_hash
  AND NOT EXISTS (SELECT 1 FROM publish_backup_plan WHERE user_id = @user_id AND blob_hash = @blob_hash);";
            clean.AddParam("@user_id", ownerUserId);
            clean.AddParam("@blob_hash", blobHash);
            var deleted = await clean.ExecuteNonQueryAsync();
            // Zero deletions means the plan still references the pair or blob_store has no row for
            // it. Either way the whole repair is aborted.
            if (deleted == 0)
            {
                throw new InvalidOperationException("storage claims user_id=" + ownerUserId + " blobHash=" + blobHash + " but backup plan does not");
            }
        }
        await transaction.CommitAsync();
        return new StagedRepairResult(missingHashes.Count, phantomHashes.Count);
    }
}
