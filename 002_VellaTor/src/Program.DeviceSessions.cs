/*
 * Stores and reads device join requests, device rows, invite counts and auth sessions, opening a
 * ServerDb connection per call or running on a caller's connection and transaction. For an
 * approved join request, the issued session tokens are sealed with AES-GCM under a key hashed from
 * the poll token and bound to the request id. PersistDeviceJoinPollDelivery writes that sealed
 * blob once, and TryOpenDeviceJoinPollDelivery reverses it. Session issuing runs in a transaction
 * that first locks the account authority and re-checks device ownership. It then either takes the
 * result of TryAdoptForeignAccountSessionAsync or replaces the device's session rows. Refresh
 * rotation is serialized per device through AuthRefreshCoalescer, so repeat presentations of one
 * refresh token within 60 seconds reuse a single result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Mail;
using System.Net.WebSockets;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Auth;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using Serilog;
using Serilog.Events;
using VellaTor.Server;
using VellaTor.Server.ContactClipboard;
using Npgsql;

internal partial class Program
{
    /// <summary>
    /// Overwrites poll_token_hash for the given id whatever the request's status; the affected row
    /// count is not checked, so an unknown id changes nothing and raises no error.
    /// </summary>
    internal static async Task UpdateDevicePollToken(string dbPath, string id, string pollTokenHash)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var update = connection.CreateCommand();
        update.CommandText =
            "UPDATE device_join_requests SET poll_token_hash = @poll_token_hash WHERE id = @id;";
        update.AddParam("@poll_token_hash", pollTokenHash);
        update.AddParam("@id", id);
        await update.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Pending device-join requests awaiting approval on <paramref name="accountUserId"/>.
    /// Returns them oldest-first.
    /// </summary>
    internal static async Task<List<DeviceJoinRequestRecord>> ListPendingDeviceJoinRequests(string dbPath, string accountUserId)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        // Runs DeferredDeviceLinkClaim.EndWhereLinkGoneAsync for this account on the same
        // connection first, so whatever it changes is already visible to the query below.
        await DeferredDeviceLinkClaim.EndWhereLinkGoneAsync(connection, null!, accountUserId, null, DateTimeOffset.UtcNow, CancellationToken.None);
        var command = connection.CreateCommand();
        // Keeps only pending rows that the RevokedDeviceJoinRequests.StalePredicate fragment does
        // not match; that fragment is spliced into the SQL text, built from the table name, not
        // bound as a parameter.
        command.CommandText =
            $@"SELECT id, invite_id, account_user_id, joining_device_id, joining_device_name, joining_platform, joining_public_key, poll_token_hash, status, created_at_utc, decided_at_utc, decided_by_device_id, joining_e2e_public_key, poll_delivery_ciphertext, poll_delivery_nonce, bearer_bound, invite_claim_deferred FROM device_join_requests
WHERE account_user_id = @uid AND status = 'pending'
  AND NOT {RevokedDeviceJoinRequests.StalePredicate("device_join_requests")}
ORDER BY created_at_utc ASC;";
        command.AddParam("@uid", accountUserId);

        var results = new List<DeviceJoinRequestRecord>();

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            results.Add(ReadDeviceJoinRequest(reader));
        }

        return results;
    }

    internal static async Task PersistDeviceJoinPollDelivery(string dbPath, string id, string ciphertext, string nonce)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var update = connection.CreateCommand();
        // The WHERE clause makes this write-once: it matches only an approved request whose
        // ciphertext and nonce are both still null, so a repeat call, an unapproved request or an
        // unknown id updates zero rows.
        update.CommandText =
            $@"UPDATE device_join_requests
SET poll_delivery_ciphertext = @ciphertext, poll_delivery_nonce = @nonce
WHERE id = @id AND status = 'approved' AND poll_delivery_ciphertext IS NULL AND poll_delivery_nonce IS NULL;";

        update.AddParam("@id", id);
        update.AddParam("@ciphertext", ciphertext);
        update.AddParam("@nonce", nonce);

        var affected = await update.ExecuteNonQueryAsync();
        // Anything other than exactly one updated row throws, so a caller that returns normally
        // knows this call stored the delivery.
        if (affected != 1)
        {
            throw new InvalidOperationException("Could not persist the device join poll delivery.");
        }
    }

    /// <summary>
    /// Serializes the four token fields to JSON and encrypts them with a key that is the SHA-256 of
    /// the UTF-8 poll token (32 bytes, so AES-256) and a fresh random 12-byte nonce. Only someone
    /// holding the poll token can rebuild the key.
    /// </summary>
    internal static DeviceJoinPollDelivery CreateDeviceJoinPollDelivery(
        DeviceJoinRequestRecord joinRequest,
        string pollToken,
        AuthSessionTokens tokens)
    {
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(new DeviceJoinPollDeliveryPayload(
            tokens.AccessToken,
            tokens.AccessTokenExpiresAtUtc,
            tokens.RefreshToken,
            tokens.RefreshTokenExpiresAtUtc));
        var key = SHA256.HashData(Encoding.UTF8.GetBytes(pollToken));
        var nonce = RandomNumberGenerator.GetBytes(12);
        // One buffer holds the ciphertext (same length as the plaintext) followed by the 16-byte
        // tag, e.g. 200 bytes of JSON give 216 bytes; TryOpenDeviceJoinPollDelivery splits it at
        // Length - 16.
        var combined = new byte[plaintext.Length + 16];
        try
        {
            using var aes = new AesGcm(key, 16);
            // The request id goes in as associated data, so a blob copied onto a different join
            // request fails tag verification.
            aes.Encrypt(nonce, plaintext, combined.AsSpan(0, plaintext.Length), combined.AsSpan(plaintext.Length), DeviceJoinPollDeliveryAssociatedData(joinRequest.Id));
            return new DeviceJoinPollDelivery(Convert.ToBase64String(combined), Convert.ToBase64String(nonce));
        }
        finally
        {
            // Key and plaintext bytes are wiped whether encryption succeeds or throws; the
            // returned base64 strings are separate copies and stay intact.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Mirror of CreateDeviceJoinPollDelivery. Malformed base64, a wrong nonce size, a tag mismatch
    /// (wrong poll token or request id), bad JSON and blank tokens all return false with tokens
    /// left null.
    /// </summary>
    internal static bool TryOpenDeviceJoinPollDelivery(DeviceJoinRequestRecord joinRequest, string pollToken, out AuthSessionTokens tokens)
    {
        tokens = null;
        try
        {
            // Both columns must already be set on the record; the null-forgiving operators assume
            // it.
            var combined = Convert.FromBase64String(joinRequest.PollDeliveryCiphertext!);
            var nonce = Convert.FromBase64String(joinRequest.PollDeliveryNonce!);
            // The nonce must be exactly 12 bytes, and the blob must exceed 16 bytes so at least
            // one ciphertext byte precedes the tag; a 16-byte blob would be a tag alone.
            if (nonce.Length != 12 || combined.Length <= 16)
            {
                return false;
            }
            var key = SHA256.HashData(Encoding.UTF8.GetBytes(pollToken));
            var plaintext = new byte[combined.Length - 16];
            try
            {
                using var aes = new AesGcm(key, 16);
                aes.Decrypt(
                    nonce,
                    combined.AsSpan(0, plaintext.Length),
                    combined.AsSpan(plaintext.Length),
                    plaintext,
                    DeviceJoinPollDeliveryAssociatedData(joinRequest.Id));
                var payload = JsonSerializer.Deserialize<DeviceJoinPollDeliveryPayload>(plaintext);
                // Whitespace-only access or refresh tokens are rejected; the expiry values are
                // passed through without checks.
                if (payload is null || String.IsNullOrWhiteSpace(payload.AccessToken) || String.IsNullOrWhiteSpace(payload.RefreshToken))
                {
                    return false;
                }
                tokens = new AuthSessionTokens(
                    payload.AccessToken,
                    payload.AccessTokenExpiresAtUtc,
                    payload.RefreshToken,
                    payload.RefreshTokenExpiresAtUtc);
                return true;
            }
            finally
            {
                // Wiped in the inner finally so key and plaintext are cleared even when Decrypt
                // throws and the outer catch turns that into false.
                CryptographicOperations.ZeroMemory(key);
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
        catch (CryptographicException)
        {
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Associated data is a fixed prefix plus the request id; changing the prefix would make every
    /// stored delivery fail to open.
    /// </summary>
    internal static byte[] DeviceJoinPollDeliveryAssociatedData(string joinRequestId) =>
        Encoding.UTF8.GetBytes("vellator-device-join-poll-v1:" + joinRequestId);

    /// <summary>
    /// Counts this user's contact-scope invites that are neither consumed nor revoked and whose
    /// expiry is later than nowUtc. The time is compared as a UTC round-trip "O" string.
    /// </summary>
    internal static async Task<long> CountActiveUserContactInvitesAsync(string dbPath, string createdByUserId, DateTimeOffset nowUtc)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText =
            @"SELECT COUNT(*) FROM invites
WHERE scope = 'contact'
  AND created_by_user_id = @user_id
  AND consumed_at_utc IS NULL
  AND revoked_at_utc IS NULL
  AND expires_at_utc > @now_utc;";
        command.AddParam("@user_id", createdByUserId);
        command.AddParam("@now_utc", nowUtc.UtcDateTime.ToString("O"));

        var value = await command.ExecuteScalarAsync();
        // Convert.ToInt64 accepts whichever integer type the provider returns for COUNT(*).
        return Convert.ToInt64(value);
    }

    /// <summary>
    /// Same liveness filters as the contact count, but keyed by folder and counting invites of any
    /// scope.
    /// </summary>
    internal static async Task<long> CountActiveFolderInvitesAsync(string dbPath, string folderId, DateTimeOffset nowUtc)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText =
            @"SELECT COUNT(*) FROM invites
WHERE folder_id = @folder_id
  AND consumed_at_utc IS NULL
  AND revoked_at_utc IS NULL
  AND expires_at_utc > @now_utc;";
        command.AddParam("@folder_id", folderId);
        command.AddParam("@now_utc", nowUtc.UtcDateTime.ToString("O"));

        var value = await command.ExecuteScalarAsync();
        return Convert.ToInt64(value);
    }

    /// <summary>
    /// Runs inside the caller's transaction when one is passed. A missing device row reports false;
    /// only a device with a non-null revoked_at_utc reports true.
    /// </summary>
    internal static async Task<bool> IsDeviceRevokedAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction? transaction,
        string deviceId)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT revoked_at_utc FROM devices WHERE id = @id LIMIT 1;";
        command.AddParam("@id", deviceId);

        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            return false;
        }

        return !reader.IsDBNull(0);
    }

    /// <summary>
    /// Exists is false when no row matches. HasKey needs e2e_public_key to be non-null and not
    /// blank, so a row holding an empty key gives (true, false).
    /// </summary>
    internal static async Task<(bool Exists, bool HasKey)> DeviceDirectorStateAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction? transaction,
        string deviceId)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT e2e_public_key FROM devices WHERE id = @id LIMIT 1;";
        command.AddParam("@id", deviceId);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return (false, false);
        return (true, !reader.IsDBNull(0) && !string.IsNullOrWhiteSpace(reader.GetString(0)));
    }

    /// <summary>
    /// The scalar is 1 when a pending request from this device exists for the account and null
    /// otherwise, which is what the null test distinguishes.
    /// </summary>
    internal static async Task<bool> HasPendingDeviceJoinRequestForDeviceAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction transaction,
        string accountUserId,
        string deviceId)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            @"SELECT 1 FROM device_join_requests
WHERE account_user_id = @account AND joining_device_id = @id AND status = 'pending'
LIMIT 1;";
        command.AddParam("@account", accountUserId);
        command.AddParam("@id", deviceId);
        var value = await command.ExecuteScalarAsync();
        return value is not null;
    }

    /// <summary>Returns the account that already owns <paramref name="deviceId"/>, or null if none.</summary>
    internal static async Task<string?> GetDeviceOwnerAccountIdAsync(string dbPath, string deviceId)
    {
        // A blank id returns null without opening a connection; a matching row whose user_id is
        // null also yields null.
        if (String.IsNullOrWhiteSpace(deviceId))
        {
            return null;
        }
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT user_id FROM devices WHERE id = @id LIMIT 1;";
        command.AddParam("@id", deviceId);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync() || reader.IsDBNull(0))
        {
            return null;
        }
        return reader.GetString(0);
    }

    /// <summary>
    /// Opens its own connection and transaction, delegates to the connection-level overload, and
    /// commits. On SQLite, deferred: false begins an immediate transaction, taking the write lock
    /// at the start rather than upgrading from a read lock part-way through.
    /// </summary>
    internal static async Task<DeviceRegistrationRecord> UpsertDeviceAsync(
        string dbPath,
        string deviceId,
        string userId,
        string deviceName,
        string platform,
        string publicKey,
        DateTimeOffset nowUtc,
        bool allowUnrevoke = true,
        bool? e2eSupported = null,
        string? e2ePublicKey = null,
        bool? clipboardE2eSupported = null,
        bool? isServerAgent = null,
        bool? fullFolderSyncSupported = null,
        string trafficType = "real",
        LifecycleLedgerService? lifecycleLedger = null,
        string clientVersion = "unknown",
        EmailDeviceBindingProof? emailBindingProof = null,
        Func<bool, bool>? isMonetizationEnabledForAccount = null)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var transaction = connection is SqliteConnection sqliteConnection
            ? sqliteConnection.BeginTransaction(deferred: false)
            : await connection.BeginTransactionAsync();

        try
        {
            var registration = await UpsertDeviceAsync(connection, transaction, deviceId, userId, deviceName, platform, publicKey, e2eSupported, e2ePublicKey, clipboardE2eSupported, isServerAgent, clientVersion, allowUnrevoke, lifecycleLedger, fullFolderSyncSupported, trafficType, emailBindingProof: emailBindingProof, isMonetizationEnabledForAccount: isMonetizationEnabledForAccount);
            // If the inner upsert throws, the commit is skipped and disposing the uncommitted
            // transaction rolls it back.
            await transaction.CommitAsync();
            return registration;
        }
        finally
        {
            await transaction.DisposeAsync();
        }
    }

    /// <summary>
    /// Trims and lowercases first, so " iOS " counts as mobile; null, empty and any other value
    /// count as non-mobile.
    /// </summary>
    internal static bool IsNonMobilePlatform(string? platform)
    {
        var normalized = (platform ?? String.Empty).Trim().ToLowerInvariant();
        return normalized != "android" && normalized != "ios";
    }

    /// <summary>
    /// Locks the account authority for userId, then re-reads the device owner, on Postgres with FOR
    /// UPDATE so the row stays locked until the transaction ends. Throws
    /// DeviceOwnershipChangedException if the lock is not obtained or the owner is no longer
    /// userId.
    /// </summary>
    internal static async Task LockDeviceOwnershipChangeAccountAuthoritiesAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction transaction,
        string deviceId,
        string userId)
    {
        var lockedAccounts = await ContactClipboardKeysetStore.LockAccountAuthoritiesAsync(
            connection,
            transaction,
            [userId]);
        if (!lockedAccounts)
        {
            throw new DeviceOwnershipChangedException();
        }
        var owner = connection.CreateCommand();
        try
        {
            owner.Transaction = transaction;
            owner.CommandText = "SELECT user_id FROM devices WHERE id = @device_id" +
                                (ServerDb.Backend == DbBackend.Postgres ? " FOR UPDATE" : String.Empty) + ";";
            owner.AddParam("@device_id", deviceId);
            var locked = await owner.ExecuteScalarAsync();
            // Ordinal comparison; a missing device or a null user_id gives a null scalar, which
            // never equals userId and so also throws.
            if (!String.Equals(locked as string, userId, StringComparison.Ordinal))
            {
                throw new DeviceOwnershipChangedException();
            }
        }
        finally
        {
            await owner.DisposeAsync();
        }
    }

    /// <summary>
    /// Passes forceNewSession true, so this overload always mints new tokens and never tries
    /// adoption.
    /// </summary>
    internal static Task<AuthSessionTokens> CreateOrReplaceDeviceSessionAsync(
        string dbPath,
        string deviceId,
        string userId,
        DateTimeOffset nowUtc,
        TimeSpan accessTokenTtl,
        TimeSpan refreshTokenTtl) =>
        CreateOrReplaceDeviceSessionAsync(dbPath, deviceId, userId, nowUtc, accessTokenTtl, refreshTokenTtl, true);

    /// <summary>
    /// Mints new access and refresh tokens, stores only their hashes, and returns the raw values.
    /// Expiries are nowUtc plus each TTL, e.g. 12:00 with a 15-minute access TTL gives 12:15. Runs
    /// on the caller's connection and transaction.
    /// </summary>
    internal static async Task<AuthSessionTokens> CreateSessionTokensAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction? transaction,
        string deviceId,
        string userId,
        DateTimeOffset nowUtc,
        TimeSpan accessTokenTtl,
        TimeSpan refreshTokenTtl)
    {
        var accessToken = ServerHelpers.GenerateSessionToken();
        var refreshToken = ServerHelpers.GenerateSessionToken();
        var accessExpiresAtUtc = nowUtc.Add(accessTokenTtl);
        var refreshExpiresAtUtc = nowUtc.Add(refreshTokenTtl);

        var command = connection.CreateCommand();
        command.Transaction = transaction;
        // One batched command: the deletes remove every existing session and access-token row for
        // the device before the inserts, so the device is left with exactly this one session and
        // its old tokens stop matching.
        command.CommandText =
            @"DELETE FROM auth_sessions WHERE device_id = @device_id;
INSERT INTO auth_sessions(
    session_id,
    device_id,
    user_id,
    issued_at_utc,
    revoked_at_utc,
    access_token_hash,
    access_expires_at_utc,
    refresh_token_hash,
    refresh_expires_at_utc)
VALUES(
    @session_id,
    @device_id,
    @user_id,
    @issued_at_utc,
    NULL,
    @access_token_hash,
    @access_expires_at_utc,
    @refresh_token_hash,
    @refresh_expires_at_utc);
DELETE FROM auth_access_tokens WHERE device_id = @device_id;
INSERT INTO auth_access_tokens(access_token_hash, session_id, device_id, user_id, expires_at_utc)
VALUES(@access_token_hash, @session_id, @device_id, @user_id, @access_expires_at_utc);";
        command.AddParam("@session_id", Guid.NewGuid().ToString("N"));
        command.AddParam("@device_id", deviceId);
        command.AddParam("@user_id", userId);
        command.AddParam("@issued_at_utc", nowUtc.UtcDateTime.ToString("O"));
        command.AddParam("@access_token_hash", ServerHelpers.HashSessionToken(accessToken));
        command.AddParam("@access_expires_at_utc", accessExpiresAtUtc.UtcDateTime.ToString("O"));
        command.AddParam("@refresh_token_hash", ServerHelpers.HashSessionToken(refreshToken));
        command.AddParam("@refresh_expires_at_utc", refreshExpiresAtUtc.UtcDateTime.ToString("O"));
        await command.ExecuteNonQueryAsync();

        return new AuthSessionTokens(accessToken, accessExpiresAtUtc, refreshToken, refreshExpiresAtUtc);
    }

    internal static async Task<AuthSessionTokens> CreateOrReplaceDeviceSessionAsync(
        string dbPath,
        string deviceId,
        string userId,
        DateTimeOffset nowUtc,
        TimeSpan accessTokenTtl,
        TimeSpan refreshTokenTtl,
        bool forceNewSession)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var transaction = connection is SqliteConnection sqliteConnection
            ? sqliteConnection.BeginTransaction(deferred: false)
            : await connection.BeginTransactionAsync();
        try
        {
            // Ownership is locked and checked before any session work; if it throws, the
            // transaction is disposed uncommitted and nothing is written.
            await LockDeviceOwnershipChangeAccountAuthoritiesAsync(connection, transaction, deviceId, userId);

            (AuthSessionTokens Tokens, int Purged)? adopted = null;
            if (!forceNewSession)
            {
                adopted = await TryAdoptForeignAccountSessionAsync(
                    connection, transaction, deviceId, userId, nowUtc, accessTokenTtl, refreshTokenTtl);
            }

            // Falls back to fresh tokens when adoption was not attempted or returned nothing.
            var tokens = adopted?.Tokens ?? await CreateSessionTokensAsync(
                connection, transaction, deviceId, userId, nowUtc, accessTokenTtl, refreshTokenTtl);

            await transaction.CommitAsync();

            // Telemetry is sent only after the commit succeeds, and only when adoption actually
            // purged rows.
            if (adopted is not null && adopted.Value.Purged > 0)
            {
                Telemetry.CaptureNotice(
                    $"adopted device session and purged {adopted.Value.Purged} row(s) belonging to another account",
                    "auth",
                    "auth-adopt-foreign-session-purged");
            }

            // Clears AuthRefreshCoalescer state for the device after the commit, so
            // TryRotateDeviceRefreshTokenAsync cannot hand back a result cached before this
            // session was issued.
            AuthRefreshCoalescer.InvalidateDevice(deviceId);
            return tokens;
        }
        finally
        {
            await transaction.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns null when the device has no owner or the core rotation returns null. Only successful
    /// rotations are cached, keyed by the hash of the presented refresh token.
    /// </summary>
    internal static async Task<AuthSessionTokens?> TryRotateDeviceRefreshTokenAsync(
        string dbPath,
        string deviceId,
        string refreshToken,
        DateTimeOffset nowUtc,
        TimeSpan accessTokenTtl,
        TimeSpan refreshTokenTtl)
    {
        var presentedRefreshHash = ServerHelpers.HashSessionToken(refreshToken);
        // Window passed to TryGetFresh during which a repeat of the same refresh token is served
        // from the cache.
        var grace = TimeSpan.FromSeconds(60);

        // Devices without an owner are rejected before taking the per-device lock.
        var userId = await GetDeviceOwnerAccountIdAsync(dbPath, deviceId);
        if (userId is null)
        {
            return null;
        }

        // Per-device serialization: a concurrent presentation of the same current token
        // waits for this rotation to finish, then reuses its cached result.
        var deviceLock = AuthRefreshCoalescer.LockFor(deviceId);
        await deviceLock.WaitAsync();
        try
        {
            // A second request carrying the same old token, arriving within the grace window after
            // the first rotated it, gets the same new pair instead of failing against the
            // already-rotated session.
            if (AuthRefreshCoalescer.TryGetFresh(deviceId, presentedRefreshHash, nowUtc, grace, out var cached))
            {
                return new AuthSessionTokens(
                    cached.AccessToken,
                    cached.AccessTokenExpiresAtUtc,
                    cached.RefreshToken,
                    cached.RefreshTokenExpiresAtUtc);
            }

            var tokens = await TryRotateDeviceRefreshTokenCoreAsync(dbPath, deviceId, refreshToken, nowUtc, accessTokenTtl, refreshTokenTtl);
            if (tokens is not null)
            {
                AuthRefreshCoalescer.Store(deviceId, presentedRefreshHash,
                    new AuthRefreshCoalescer.CachedTokens(
                        tokens.AccessToken,
                        tokens.AccessTokenExpiresAtUtc,
                        tokens.RefreshToken,
                        tokens.RefreshTokenExpiresAtUtc),
                    nowUtc);
            }
            return tokens;
        }
        finally
        {
            // Released in finally so an exception during rotation does not leave the device's lock
            // held.
            deviceLock.Release();
        }
    }

}
