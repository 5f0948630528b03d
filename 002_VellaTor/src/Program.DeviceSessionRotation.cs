/*
 * Three static helpers on Program work against a SQLite database and the file system. The first
 * runs inside a caller's connection and transaction: it finds the best session for a device and,
 * if it still belongs to the requesting user and nothing is revoked or expired, rotates its tokens
 * in place, registers the new access-token hash, deletes other users' auth rows for that device
 * and stamps the device as seen. The second opens its own connection to insert a folder and turns
 * a constraint failure into null. The third probes a file by reading one byte and returns its
 * length or null.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Auth;
using VellaTor.Core.Data;

partial class Program
{
    /// <summary>
    /// Returns the new raw tokens plus the row count reported by the eviction step, or null when no
    /// usable session exists; every command joins the caller's transaction, so nothing persists
    /// until the caller commits.
    /// </summary>
    static async Task<(AuthSessionTokens, int)?> TryGetActiveSessionForDeviceAsync(
        DbConnection connection,
        DbTransaction transaction,
        string deviceId,
        string userId,
        DateTimeOffset nowUtc,
        TimeSpan accessTokenTtl,
        TimeSpan refreshTokenTtl)
    {
        var ownershipCommand = connection.CreateCommand();
        ownershipCommand.Transaction = transaction;
        // The join drops sessions whose device row belongs to a different user; ordering then
        // prefers the requesting user's session, then an unrevoked one, then the latest refresh
        // expiry, so a device holding only another user's sessions yields that row and the user
        // check below rejects it.
        ownershipCommand.CommandText = """
            SELECT s.session_id, s.user_id, s.revoked_at_utc, s.refresh_expires_at_utc,
                   d.revoked_at_utc, s.refresh_token_hash, s.access_token_hash
            FROM auth_sessions s
            JOIN devices d
              ON d.id = s.device_id
             AND d.user_id = s.user_id
            WHERE s.device_id = @device_id
            ORDER BY
                CASE WHEN s.user_id = @user_id THEN 0 ELSE 1 END,
                CASE WHEN s.revoked_at_utc IS NULL THEN 0 ELSE 1 END,
                s.refresh_expires_at_utc DESC
            LIMIT 1;
            """;
        ownershipCommand.AddParam("@device_id", deviceId);
        ownershipCommand.AddParam("@user_id", userId);

        string sessionId;
        string sessionUserId;
        bool sessionRevoked;
        bool refreshExpired;
        bool deviceRevoked;
        string? prevRefreshHash;
        string? prevAccessHash;

        await using (var reader = await ownershipCommand.ExecuteReaderAsync())
        {
            if (!await reader.ReadAsync())
            {
                return null;
            }
            sessionId = reader.GetString(0);
            sessionUserId = reader.GetString(1);
            sessionRevoked = !reader.IsDBNull(2);
            // A missing refresh expiry counts as expired, and an expiry equal to nowUtc is also
            // expired; a value that does not parse makes DateTimeOffset.Parse throw.
            refreshExpired = reader.IsDBNull(3) || DateTimeOffset.Parse(reader.GetString(3)) <= nowUtc;
            // A device counts as revoked only when the column holds non-blank text, so an empty or
            // whitespace value leaves it active.
            deviceRevoked = !reader.IsDBNull(4) && !string.IsNullOrWhiteSpace(reader.GetString(4));
            prevRefreshHash = reader.IsDBNull(5) ? null : reader.GetString(5);
            prevAccessHash = reader.IsDBNull(6) ? null : reader.GetString(6);
        }

        if (sessionRevoked || refreshExpired || deviceRevoked
            || !String.Equals(sessionUserId, userId, StringComparison.Ordinal))
        {
            return null;
        }

        // Only hashes of these tokens are written to the database; the raw values exist solely in
        // the returned AuthSessionTokens.
        var newAccessToken = ServerHelpers.GenerateSessionToken();
        var newRefreshToken = ServerHelpers.GenerateSessionToken();
        var accessExpiresAt = nowUtc.Add(accessTokenTtl);
        var refreshExpiresAt = nowUtc.Add(refreshTokenTtl);

        var update = connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = """
            UPDATE auth_sessions
            SET issued_at_utc = @issued_at_utc,
                access_token_hash = @access_token_hash,
                access_expires_at_utc = @access_expires_at_utc,
                refresh_token_hash = @refresh_token_hash,
                refresh_expires_at_utc = @refresh_expires_at_utc,
                prev_access_token_hash = @prev_access_token_hash,
                prev_refresh_token_hash = @prev_refresh_token_hash,
                rotated_at_utc = @rotated_at_utc
            WHERE session_id = @session_id;
            """;
        update.AddParam("@session_id", sessionId);
        update.AddParam("@issued_at_utc", nowUtc.UtcDateTime.ToString("O"));
        update.AddParam("@access_token_hash", ServerHelpers.HashSessionToken(newAccessToken));
        update.AddParam("@access_expires_at_utc", accessExpiresAt.UtcDateTime.ToString("O"));
        update.AddParam("@refresh_token_hash", ServerHelpers.HashSessionToken(newRefreshToken));
        update.AddParam("@refresh_expires_at_utc", refreshExpiresAt.UtcDateTime.ToString("O"));
        // The hashes read before rotation move into the prev_* columns, overwriting whatever was
        // stored there, so one prior generation is kept; a null hash is stored as NULL.
        update.AddParam("@prev_access_token_hash", (object?)prevAccessHash ?? DBNull.Value);
        update.AddParam("@prev_refresh_token_hash", (object?)prevRefreshHash ?? DBNull.Value);
        update.AddParam("@rotated_at_utc", nowUtc.UtcDateTime.ToString("O"));
        await update.ExecuteNonQueryAsync();

        // Seed access-token lookup row for O(1) verification on subsequent calls.
        var seedToken = connection.CreateCommand();
        seedToken.Transaction = transaction;
        // The first statement purges expired access-token rows for all sessions, not just this
        // one, before the insert; on a hash collision the upsert repoints the existing row at this
        // session, device and user.
        seedToken.CommandText = """
            DELETE FROM auth_access_tokens WHERE expires_at_utc <= @now;
            INSERT INTO auth_access_tokens(access_token_hash, session_id, device_id, user_id, expires_at_utc)
            VALUES(@access_token_hash, @session_id, @device_id, @user_id, @expires_at_utc)
            ON CONFLICT(access_token_hash) DO UPDATE SET
                session_id = excluded.session_id,
                device_id = excluded.device_id,
                user_id = excluded.user_id,
                expires_at_utc = excluded.expires_at_utc;
            """;
        seedToken.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
        seedToken.AddParam("@access_token_hash", ServerHelpers.HashSessionToken(newAccessToken));
        seedToken.AddParam("@session_id", sessionId);
        seedToken.AddParam("@device_id", deviceId);
        seedToken.AddParam("@user_id", userId);
        seedToken.AddParam("@expires_at_utc", accessExpiresAt.UtcDateTime.ToString("O"));
        await seedToken.ExecuteNonQueryAsync();

        // Evict stale auth rows for this device under other users.
        var evictStaleDeviceAuthCommand = connection.CreateCommand();
        evictStaleDeviceAuthCommand.Transaction = transaction;
        // Runs after rotation and deletes only rows whose user differs, so the session just
        // rotated for userId survives; the count returned is the provider's total for this
        // two-statement batch.
        evictStaleDeviceAuthCommand.CommandText = """
            DELETE FROM auth_access_tokens WHERE device_id = @device_id AND user_id <> @user_id;
            DELETE FROM auth_sessions WHERE device_id = @device_id AND user_id <> @user_id;
            """;
        evictStaleDeviceAuthCommand.AddParam("@device_id", deviceId);
        evictStaleDeviceAuthCommand.AddParam("@user_id", userId);
        var evictedRowCount = await evictStaleDeviceAuthCommand.ExecuteNonQueryAsync();

        var touch = connection.CreateCommand();
        touch.Transaction = transaction;
        touch.CommandText = "UPDATE devices SET last_seen_utc = @last_seen_utc WHERE id = @device_id;";
        touch.AddParam("@device_id", deviceId);
        touch.AddParam("@last_seen_utc", nowUtc.UtcDateTime.ToString("O"));
        await touch.ExecuteNonQueryAsync();

        // Expiry times are nowUtc plus each TTL, e.g. a 15-minute access TTL at 10:00 gives 10:15.
        return (new AuthSessionTokens(newAccessToken, accessExpiresAt, newRefreshToken, refreshExpiresAt), evictedRowCount);
    }

    /// <summary>
    /// Whitespace-only or null sourceDeviceId is stored as NULL with source_device_recorded 0;
    /// otherwise the trimmed id is stored with 1.
    /// </summary>
    static async Task<FolderRecord?> InsertFolderWithAllDevicesAccessAsync(
        string dbPath,
        string? sourceDeviceId,
        string folderId,
        string userId,
        string displayName,
        DateTimeOffset nowUtc)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();

        var normalizedSourceDeviceId = string.IsNullOrWhiteSpace(sourceDeviceId) ? null : sourceDeviceId.Trim();
        var insert = connection.CreateCommand();
        insert.CommandText = """
            INSERT INTO folders(id, user_id, display_name, created_at_utc, source_device_id, source_device_recorded)
            VALUES (@id, @user_id, @display_name, @created_at_utc, @source_device_id, @source_device_recorded);
            """;
        insert.AddParam("@id", folderId);
        insert.AddParam("@user_id", userId);
        insert.AddParam("@display_name", displayName);
        insert.AddParam("@created_at_utc", nowUtc.UtcDateTime.ToString("O"));
        insert.AddParam("@source_device_id", (object?)normalizedSourceDeviceId ?? DBNull.Value);
        insert.AddParam("@source_device_recorded", normalizedSourceDeviceId is null ? 0 : 1);

        try
        {
            await insert.ExecuteNonQueryAsync();
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            return null;
        }

        // DefaultScope and E2eEnabled are not columns of the insert above; they are set only on
        // the returned record.
        return new FolderRecord(
            FolderId: folderId,
            UserId: userId,
            DisplayName: displayName,
            CreatedAtUtc: nowUtc,
            DefaultScope: "all_devices",
            E2eEnabled: false,
            SourceDeviceId: normalizedSourceDeviceId,
            SourceDeviceRecorded: normalizedSourceDeviceId is not null);
    }

    /// <summary>
    /// Returns null for an empty, missing, inaccessible or otherwise unreadable file, and the
    /// length in bytes otherwise; cancellation is not swallowed.
    /// </summary>
    static async Task<long?> GetFileSizeOrNullAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var buffer = new byte[1];
            // Reading one byte checks that the file can actually be read and holds data before its
            // length is trusted.
            var read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
            if (read <= 0)
            {
                return null;
            }

            // Both the one-byte read and the reported length must be positive for a size to be
            // returned.
            if (stream.Length <= 0)
            {
                return null;
            }

            return stream.Length;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees it rather than a null size.
            throw;
        }
        catch (Exception ex) when (
            ex is FileNotFoundException or
            DirectoryNotFoundException or
            UnauthorizedAccessException or
            IOException)
        {
            // Only these file-access exceptions map to null; any other exception propagates.
            return null;
        }
    }
}
