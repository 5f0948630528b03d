/*
 * Database helpers on Program for a server store that can be SQLite or Postgres, covering schema
 * version and index upkeep, invite and user lookups, user upserts, email OTP rows, OTP device
 * enrollment and active device limits. Methods that take a dbPath open their own connection
 * through ServerDb.Create and dispose it on return, while the schema helpers work on a connection
 * the caller already holds. Writes that also append a lifecycle ledger event, or that change two
 * tables together, run in one transaction, so the event or second change commits or rolls back
 * with the row it describes. Invite and OTP rows are mapped by shared reader functions that read
 * columns by ordinal, so every SELECT feeding them must keep the same column order. OTP row
 * identity goes through OtpRowIdColumn, which picks the rowid or id column to match the active
 * backend.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FastRsync.Signature;
using VellaTor.Core.Data;
using VellaTor.Core.Storage;
using VellaTor.Server;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;

internal partial class Program
{
    internal static async Task<int> GetUserVersionAsync(System.Data.Common.DbConnection connection)
    {
        var cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA user_version;";
        var result = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(result);
    }

    internal static async Task SetUserVersionAsync(System.Data.Common.DbConnection connection, int version)
    {
        var cmd = connection.CreateCommand();
        cmd.CommandText = $"PRAGMA user_version = {version};";
        await cmd.ExecuteNonQueryAsync();
    }

    internal static Task<bool> TableExistsAsync(System.Data.Common.DbConnection connection, string tableName)
        => VellaTor.Server.Data.DbDialect.TableExistsAsync(connection, tableName);

    /// <summary>
    /// Creates an index only when its table is present. IF NOT EXISTS makes repeat calls no-ops, so
    /// this can run on every start. The table, index and column names are spliced into the SQL
    /// text, so callers must pass fixed identifiers.
    /// </summary>
    internal static async Task CreateIndexIfAbsentAsync(
        System.Data.Common.DbConnection connection,
        string tableName,
        string indexName,
        string columns)
    {
        // There is nothing to index until the table exists.
        if (!await TableExistsAsync(connection, tableName))
        {
            return;
        }
        var cmd = connection.CreateCommand();
        cmd.CommandText = $"CREATE INDEX IF NOT EXISTS {indexName} ON {tableName}({columns});";
        await cmd.ExecuteNonQueryAsync();
    }

    internal static Task<bool> ColumnExistsAsync(
        System.Data.Common.DbConnection connection,
        string tableName,
        string columnName)
        => VellaTor.Server.Data.DbDialect.ColumnExistsAsync(connection, tableName, columnName);

    /// <summary>
    /// Fetches one invite by id, or null when none matches. The 17 selected columns are in exactly
    /// the order ReadInvite reads them by ordinal.
    /// </summary>
    internal static async Task<InviteRecord?> GetInviteAsync(string dbPath, string id)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var cmd = connection.CreateCommand();
        cmd.CommandText = """
SELECT id, folder_id, created_by_device_id, created_by_device_name, invite_secret_hash, expires_at_utc, consumed_at_utc, revoked_at_utc, folder_display_name, email, e2e_folder_key_ciphertext, e2e_folder_key_nonce, account_user_id, short_code_hash, role, created_by_user_id, scope
FROM invites
WHERE id = @id
LIMIT 1;
""";
        cmd.AddParam("@id", id);
        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            return null;
        }

        return ReadInvite(reader);
    }

    /// <summary>
    /// Lists invites still waiting on a folder. That means no account attached (NULL or empty), not
    /// consumed, not revoked and not yet expired, with the soonest expiry first. The expiry test
    /// compares stored text with the "O" UTC string, so its order is chronological only when stored
    /// values use that same format.
    /// </summary>
    internal static async Task<List<PendingInviteRecord>> ListPendingInvitesAsync(string dbPath, string folderId, DateTimeOffset nowUtc)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var cmd = connection.CreateCommand();
        cmd.CommandText = """
SELECT id, email, expires_at_utc
FROM invites
WHERE folder_id = @folder_id
  AND (account_user_id IS NULL OR account_user_id = '')
  AND consumed_at_utc IS NULL
  AND revoked_at_utc IS NULL
  AND expires_at_utc > @now_utc
ORDER BY expires_at_utc ASC;
""";
        cmd.AddParam("@folder_id", folderId);
        cmd.AddParam("@now_utc", nowUtc.UtcDateTime.ToString("O"));
        var invites = new List<PendingInviteRecord>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Each expiry is parsed and written back as a UTC round-trip string, so output is
            // uniform whatever offset was stored. Status and scope are fixed to "pending" and
            // "folder" because the filter above only admits such rows.
            var expiresAt = DateTimeOffset.Parse(reader.GetString(2));
            invites.Add(new PendingInviteRecord(
                reader.GetString(0),
                reader.IsDBNull(1) ? null : reader.GetString(1),
                expiresAt.UtcDateTime.ToString("O"),
                "pending",
                "folder"));
        }

        return invites;
    }

    /// <summary>
    /// Maps one invites row by ordinal, matching the SELECT lists in GetInviteAsync and
    /// GetInviteByShortCodeHashAsync. Columns 0–5 are read without null checks and must be
    /// non-null. The timestamp columns are parsed as DateTimeOffset. Missing optional text becomes
    /// null, or a default where the record needs one.
    /// </summary>
    internal static InviteRecord ReadInvite(System.Data.Common.DbDataReader reader)
    {
        var id = reader.GetString(0);
        var folderId = reader.GetString(1);
        var deviceId = reader.GetString(2);
        var deviceName = reader.GetString(3);
        var tokenHash = reader.GetString(4);
        var expiresAt = DateTimeOffset.Parse(reader.GetString(5));
        DateTimeOffset? consumedAt = reader.IsDBNull(6) ? null : DateTimeOffset.Parse(reader.GetString(6));
        DateTimeOffset? revokedAt = reader.IsDBNull(7) ? null : DateTimeOffset.Parse(reader.GetString(7));
        var folderDisplayName = reader.IsDBNull(8) ? string.Empty : reader.GetString(8);
        var email = reader.IsDBNull(9) ? null : reader.GetString(9);
        var e2eCiphertext = reader.IsDBNull(10) ? null : reader.GetString(10);
        var e2eNonce = reader.IsDBNull(11) ? null : reader.GetString(11);
        var accountUserId = reader.IsDBNull(12) ? null : reader.GetString(12);
        var shortCodeHash = reader.IsDBNull(13) ? string.Empty : reader.GetString(13);
        // A NULL role, or a stored role that FolderRoleVocabulary.IsGrantableStorageRole rejects,
        // is read as "member". An unexpected value therefore never grants more than membership.
        var role = reader.IsDBNull(14) || !FolderRoleVocabulary.IsGrantableStorageRole(reader.GetString(14)) ? "member" : reader.GetString(14);
        var createdByUserId = reader.IsDBNull(15) ? null : reader.GetString(15);
        var scope = reader.IsDBNull(16) ? "folder" : reader.GetString(16);
        return new InviteRecord(id, folderId, deviceId, deviceName, tokenHash, expiresAt, consumedAt, revokedAt, folderDisplayName, email, e2eCiphertext, e2eNonce, accountUserId, shortCodeHash, role, createdByUserId, scope);
    }

    internal static async Task<InviteRecord?> GetInviteByShortCodeHashAsync(string dbPath, string shortCodeHash)
    {
        // An empty hash returns null without a query. The SQL also skips rows whose
        // short_code_hash is '', so invites without a short code can never be found this way.
        if (string.IsNullOrEmpty(shortCodeHash))
        {
            return null;
        }

        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var cmd = connection.CreateCommand();
        cmd.CommandText = """
SELECT id, folder_id, created_by_device_id, created_by_device_name, invite_secret_hash, expires_at_utc, consumed_at_utc, revoked_at_utc, folder_display_name, email, e2e_folder_key_ciphertext, e2e_folder_key_nonce, account_user_id, short_code_hash, role, created_by_user_id, scope
FROM invites
WHERE short_code_hash = @h AND short_code_hash <> ''
LIMIT 1;
""";
        cmd.AddParam("@h", shortCodeHash);
        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            return null;
        }

        return ReadInvite(reader);
    }

    internal static async Task<UserRecord?> GetUserAsync(string dbPath, string userId)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var cmd = connection.CreateCommand();
        cmd.CommandText = """
-- COALESCE: a row written by a binary that predates Migration065 has no eligibility yet,
-- and reading it as a bare value throws on DBNull, turning every request by that account
-- into a 500. Boot-time backfill normally assigns it; a rollback or a restored backup can
-- still present one. Default to eligible so limits are enforced rather than silently lost.
SELECT id, email, display_name, plan, relay_quota_bytes, created_at_utc,
       COALESCE(monetization_eligible, 1), participant_id
FROM users
WHERE id = @id
LIMIT 1;
""";
        cmd.AddParam("@id", userId);
        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            return null;
        }

        // Column 6 goes through Convert.ToInt64 so any integer or boolean representation the
        // backend returns maps to true when non-zero. A NULL participant_id stays null.
        return new UserRecord(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.GetI64(4),
            DateTimeOffset.Parse(reader.GetString(5)),
            Convert.ToInt64(reader.GetValue(6)) != 0,
            reader.IsDBNull(7) ? null : reader.GetString(7));
    }

    /// <summary>
    /// Inserts a user or updates one in place. The row keeps its original created_at_utc, and
    /// participant_id is set to the user id only on first insert. The existing row is read first,
    /// on a separate connection and outside the transaction. That read decides the creation time,
    /// whether an account_created event is appended, and the eligibility echoed back.
    /// </summary>
    internal static async Task<UserRecord> UpsertUserAsync(
        string dbPath,
        string userId,
        string email,
        string displayName,
        string plan,
        long relayQuotaBytes,
        DateTimeOffset nowUtc,
        string trafficType = "real",
        string identityKind = "unknown",
        LifecycleLedgerService? lifecycleLedger = null,
        string platform = "server",
        string clientVersion = "unknown")
    {
        // The caller's traffic type is first passed through LifecycleTrafficTypes.ForEmail
        // together with the email, and the result is used both for the row and for the ledger
        // event.
        trafficType = LifecycleTrafficTypes.ForEmail(trafficType, email);
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var existing = await GetUserAsync(dbPath, userId);
        var createdAtUtc = existing?.CreatedAtUtc ?? nowUtc;
        // An "unknown" identity kind is resolved from the email. A blank or whitespace email gives
        // "anonymous", anything else gives "email". An explicit kind passes through unchanged.
        var effectiveIdentityKind = identityKind == "unknown"
            ? string.IsNullOrWhiteSpace(email) ? "anonymous" : "email"
            : identityKind;
        await using var transaction = await connection.BeginTransactionAsync();
        var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        // On conflict, an incoming non-"real" traffic type always overwrites. An incoming "real"
        // only upgrades a stored "unknown" to "real" and otherwise keeps the stored value, so
        // stored "qa" stays "qa". identity_kind is replaced only while it is still "unknown".
        cmd.CommandText = """
INSERT INTO users(id, email, display_name, plan, relay_quota_bytes, created_at_utc, participant_id, traffic_type, identity_kind, monetization_eligible)
VALUES (@id, @email, @display_name, @plan, @relay_quota_bytes, @created_at_utc, @id, @traffic_type, @identity_kind, 1)
ON CONFLICT(id) DO UPDATE SET
    email = excluded.email,
    display_name = excluded.display_name,
    plan = excluded.plan,
    relay_quota_bytes = excluded.relay_quota_bytes,
    traffic_type = CASE WHEN excluded.traffic_type <> 'real' THEN excluded.traffic_type
                        WHEN users.traffic_type = 'unknown' THEN 'real'
                        ELSE users.traffic_type END,
    identity_kind = CASE WHEN users.identity_kind = 'unknown' THEN excluded.identity_kind
                         ELSE users.identity_kind END;
""";
        cmd.AddParam("@id", userId);
        cmd.AddParam("@email", email);
        cmd.AddParam("@display_name", displayName);
        cmd.AddParam("@plan", plan);
        cmd.AddParam("@relay_quota_bytes", relayQuotaBytes);
        cmd.AddParam("@created_at_utc", createdAtUtc.UtcDateTime.ToString("O"));
        cmd.AddParam("@traffic_type", trafficType);
        cmd.AddParam("@identity_kind", effectiveIdentityKind);
        await cmd.ExecuteNonQueryAsync();
        // The account_created event is appended only when the earlier read found no row, and
        // inside the same transaction, so it is never recorded for an upsert that did not commit.
        if (existing is null && lifecycleLedger is not null)
        {
            await lifecycleLedger.AppendInTransactionAsync(
                connection,
                transaction,
                new LifecycleEventInput(
                    "account_created",
                    userId,
                    null,
                    nowUtc,
                    "server",
                    platform,
                    clientVersion,
                    trafficType));
        }
        await transaction.CommitAsync();
        // The returned record reflects the inputs, not a re-read. Eligibility comes from the
        // earlier row, or true for a new one, and participant id is null even though the row now
        // holds one.
        return new UserRecord(userId, email, displayName, plan, relayQuotaBytes, createdAtUtc, existing?.MonetizationEligible ?? true, null);
    }

    /// <summary>
    /// Matches email exactly as given, without the trimming and lowercasing that the OTP lookups
    /// apply. participant_id is not selected, so the record always carries null there.
    /// </summary>
    internal static async Task<UserRecord?> GetUserByEmailAsync(string dbPath, string email)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var cmd = connection.CreateCommand();
        cmd.CommandText = """
-- COALESCE: a row written by a binary that predates Migration065 has no eligibility yet,
-- and reading it as a bare value throws on DBNull, turning every request by that account
-- into a 500. Boot-time backfill normally assigns it; a rollback or a restored backup can
-- still present one. Default to eligible so limits are enforced rather than silently lost.
SELECT id, email, display_name, plan, relay_quota_bytes, created_at_utc,
       COALESCE(monetization_eligible, 1)
FROM users
WHERE email = @email
LIMIT 1;
""";
        cmd.AddParam("@email", email);
        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            return null;
        }

        return new UserRecord(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.GetI64(4),
            DateTimeOffset.Parse(reader.GetString(5)),
            Convert.ToInt64(reader.GetValue(6)) != 0,
            null);
    }

    /// <summary>
    /// Sets the verification timestamp only if none is recorded, so repeat calls change nothing. A
    /// ledger event is written only when this call actually made the change, which means each
    /// account gets at most one email_verified event.
    /// </summary>
    internal static async Task MarkUserEmailVerifiedAsync(
        string dbPath,
        string userId,
        DateTimeOffset nowUtc,
        LifecycleLedgerService? lifecycleLedger = null,
        string? deviceId = null,
        string platform = "server",
        string clientVersion = "unknown",
        string trafficType = "real")
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
UPDATE users SET email_verified_at_utc = @now WHERE id = @id AND email_verified_at_utc IS NULL;
""";
        cmd.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
        cmd.AddParam("@id", userId);
        var rows = await cmd.ExecuteNonQueryAsync();
        // The ledger row carries the account's own recorded classification when it is
        // qa or internal, rather than the caller's default.
        if (rows > 0 && lifecycleLedger is not null)
        {
            // A caller default of "real" is checked against the account's stored classification,
            // read inside the same transaction that just updated the row.
            if (trafficType == "real")
            {
                var classCmd = connection.CreateCommand();
                classCmd.Transaction = transaction;
                classCmd.CommandText = "SELECT traffic_type FROM users WHERE id = @id LIMIT 1;";
                classCmd.AddParam("@id", userId);
                if ((await classCmd.ExecuteScalarAsync() as string) is { } recorded
                    && recorded is "qa" or "internal")
                {
                    trafficType = recorded;
                }
            }
            await lifecycleLedger.AppendInTransactionAsync(
                connection,
                transaction,
                new LifecycleEventInput(
                    "email_verified",
                    userId,
                    deviceId,
                    nowUtc,
                    "server",
                    platform,
                    clientVersion,
                    trafficType));
        }

        await transaction.CommitAsync();
    }

    /// <summary>
    /// Always inserts a fresh OTP row with zero attempts, no consumption and zero enrolled devices.
    /// Earlier rows for the email are kept, and readers select the newest. Optional auth id and
    /// link secret hash are sent as DBNull.Value so the columns hold SQL NULL.
    /// </summary>
    internal static async Task StorePendingEmailOtpAsync(
        string dbPath,
        string email,
        string codeHash,
        DateTimeOffset expiresAtUtc,
        DateTimeOffset nowUtc,
        string purpose = "login",
        string? authId = null,
        string? linkSecretHash = null)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var cmd = connection.CreateCommand();
        cmd.CommandText = """
INSERT INTO email_otps(email, code_hash, expires_at_utc, attempts, consumed_at_utc, created_at_utc, purpose, auth_id, link_secret_hash, devices_enrolled)
VALUES(@email, @code_hash, @expires_at_utc, 0, NULL, @created_at_utc, @purpose, @auth_id, @link_secret_hash, 0);
""";
        cmd.AddParam("@email", email);
        cmd.AddParam("@code_hash", codeHash);
        cmd.AddParam("@expires_at_utc", expiresAtUtc.UtcDateTime.ToString("O"));
        cmd.AddParam("@created_at_utc", nowUtc.UtcDateTime.ToString("O"));
        cmd.AddParam("@purpose", purpose);
        cmd.AddParam("@auth_id", authId ?? (object)DBNull.Value);
        cmd.AddParam("@link_secret_hash", linkSecretHash ?? (object)DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// An SQLite rowid and a Postgres bigint <c>id</c> are the same concept; only the
    /// column that holds it differs.
    /// </summary>
    internal static string OtpRowIdColumn()
        => ServerDb.Backend == DbBackend.Postgres ? "id" : "rowid";

    /// <summary>
    /// Column list shared by every OTP SELECT. The row identity comes first because ReadOtpRow
    /// reads it as ordinal 0 and the others follow in its order.
    /// </summary>
    internal static string OtpSelectColumns()
        => OtpRowIdColumn()
           + ", email, code_hash, expires_at_utc, attempts, consumed_at_utc, created_at_utc, purpose, auth_id, link_secret_hash, devices_enrolled";

    /// <summary>
    /// Maps an OTP row by ordinal. A NULL purpose reads as "login" and a NULL devices_enrolled as
    /// 0, so rows without those values still load.
    /// </summary>
    internal static EmailOtpRow ReadOtpRow(System.Data.Common.DbDataReader reader)
        => new(
            reader.GetI64(0),
            reader.GetString(1),
            reader.GetString(2),
            DateTimeOffset.Parse(reader.GetString(3)),
            reader.GetI32(4),
            reader.IsDBNull(5) ? null : DateTimeOffset.Parse(reader.GetString(5)),
            DateTimeOffset.Parse(reader.GetString(6)),
            reader.IsDBNull(7) ? "login" : reader.GetString(7),
            reader.IsDBNull(8) ? null : reader.GetString(8),
            reader.IsDBNull(9) ? null : reader.GetString(9),
            reader.IsDBNull(10) ? 0 : reader.GetI32(10));

    /// <summary>
    /// The newest OTP for an email and purpose is just the list query limited to one row.
    /// </summary>
    internal static async Task<EmailOtpRow?> GetLatestEmailOtpAsync(string dbPath, string email, string purpose = "login")
    {
        var rows = await ListEmailOtpsAsync(dbPath, email, purpose, limit: 1);
        return rows.Count == 0 ? null : rows[0];
    }

    internal static async Task<IReadOnlyList<EmailOtpRow>> ListEmailOtpsAsync(string dbPath, string email, string purpose = "login", int limit = 1)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var cmd = connection.CreateCommand();
        // Two OTPs can share the same created_at_utc, so break the tie by insertion
        // order explicitly.
        cmd.CommandText = $"""
SELECT {OtpSelectColumns()}
FROM email_otps
WHERE LOWER(email) = @email AND purpose = @purpose
ORDER BY created_at_utc DESC, {OtpRowIdColumn()} DESC
LIMIT {Math.Max(1, limit)};
""";
        cmd.AddParam("@email", email.Trim().ToLowerInvariant());
        cmd.AddParam("@purpose", purpose);
        var rows = new List<EmailOtpRow>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            rows.Add(ReadOtpRow(reader));
        }
        return rows;
    }

    /// <summary>
    /// Looks up only login-purpose OTPs by auth id. The query has no ORDER BY, so if several rows
    /// shared an auth id, which one comes back is not defined.
    /// </summary>
    internal static async Task<EmailOtpRow?> GetEmailOtpByAuthIdAsync(string dbPath, string authId)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var cmd = connection.CreateCommand();
        cmd.CommandText = $"""
SELECT {OtpSelectColumns()}
FROM email_otps
WHERE auth_id = @auth_id AND purpose = 'login'
LIMIT 1;
""";
        cmd.AddParam("@auth_id", authId);
        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            return null;
        }

        return ReadOtpRow(reader);
    }

    /// <summary>
    /// Consuming here deletes every login OTP row for the auth id, rather than setting
    /// consumed_at_utc.
    /// </summary>
    internal static async Task ConsumeEmailOtpByAuthIdAsync(string dbPath, string authId)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var cmd = connection.CreateCommand();
        cmd.CommandText = """
DELETE FROM email_otps WHERE auth_id = @auth_id AND purpose = 'login';
""";
        cmd.AddParam("@auth_id", authId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Whether a device was one of those enrolled under a credential, and whether the
    /// credential's recorded device count differs from the devices actually enrolled.
    /// </summary>
    internal static async Task<(bool Known, bool CountChanged)> GetEmailOtpDeviceEnrollmentAsync(
        string dbPath,
        EmailOtpRow otp,
        string deviceId)
    {
        // Without an auth id there are no enrollments to consult, so the device is reported
        // unknown and the count as changed.
        if (string.IsNullOrWhiteSpace(otp.AuthId))
        {
            return (false, true);
        }

        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var cmd = connection.CreateCommand();
        // Both aggregates always produce exactly one row, even with no enrollments: MAX gives
        // NULL, which COALESCE turns into 0, and COUNT gives 0. That is why a single unchecked
        // ReadAsync is enough.
        cmd.CommandText = """
SELECT
    COALESCE(MAX(CASE WHEN device_id = @device_id THEN 1 ELSE 0 END), 0),
    COUNT(*)
FROM email_otp_device_enrollments_v3
WHERE credential_id = @credential_id;
""";
        cmd.AddParam("@credential_id", otp.AuthId);
        cmd.AddParam("@device_id", deviceId);
        await using var reader = await cmd.ExecuteReaderAsync();
        await reader.ReadAsync();
        var known = Convert.ToInt32(reader.GetValue(0)) == 1;
        var distinctDevices = Convert.ToInt32(reader.GetValue(1));
        // For a credential with devices A and B and DevicesEnrolled 2, device A gives (true,
        // false) and device C gives (false, false). If a third enrollment row exists but the
        // recorded count is still 2, CountChanged is true.
        return (known, otp.DevicesEnrolled != distinctDevices);
    }

    /// <summary>
    /// Records a device against an email verification credential and keeps the
    /// credential's device count in step with it.
    /// </summary>
    internal static async Task EnrollOtpDeviceAsync(
        string dbPath,
        long rowId,
        string credentialId,
        string deviceId)
    {
        // The enrollment insert and the count increment share one transaction, so devices_enrolled
        // moves only together with a new enrollment row.
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        // One row per device, so enrolling the same device twice does not inflate the tally.
        insert.CommandText = """
INSERT INTO email_otp_device_enrollments_v3(credential_id, device_id)
VALUES(@credential_id, @device_id)
ON CONFLICT(credential_id, device_id) DO NOTHING;
""";
        insert.AddParam("@credential_id", credentialId);
        insert.AddParam("@device_id", deviceId);
        var rows = await insert.ExecuteNonQueryAsync();
        // A duplicate enrollment inserts nothing and reports zero rows, so the count is bumped
        // only for a device not seen before.
        if (rows > 0)
        {
            var bump = connection.CreateCommand();
            bump.Transaction = transaction;
            // The count is incremented on the OTP row named by the caller's rowId, not looked up
            // from the credential id. The caller must pass the row that owns this credential.
            bump.CommandText = $"UPDATE email_otps SET devices_enrolled = devices_enrolled + 1 WHERE {OtpRowIdColumn()} = @rowid;";
            bump.AddParam("@rowid", rowId);
            var bumped = await bump.ExecuteNonQueryAsync();
            if (bumped != 1)
            {
                // The credential row is gone; leave the transaction uncommitted so the
                // device is not enrolled against nothing.
                throw new InvalidOperationException(
                    "The email verification credential disappeared during device enrollment.");
            }
        }
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Counts a user's unrevoked devices, optionally leaving one device out.
    /// </summary>
    internal static async Task<int> GetActiveDeviceCountAsync(
        string dbPath,
        string userId,
        string? exceptDeviceId = null)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var cmd = connection.CreateCommand();
        cmd.CommandText = """
SELECT COUNT(*)
FROM devices
WHERE user_id = @user_id AND revoked_at_utc IS NULL AND id != @except;
""";
        cmd.AddParam("@user_id", userId);
        // A null exceptDeviceId becomes an empty string, because "id != NULL" is never true in SQL
        // and would drop every row from the count.
        cmd.AddParam("@except", exceptDeviceId ?? string.Empty);
        var result = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// A device already bound to this user is not checked, so signing in again on a known device is
    /// not limited. For any other device, the count of the user's other active devices plus
    /// additionalActiveDeviceCount goes to EnsureDeviceLimit. For example, 2 active devices plus 1
    /// additional gives 3.
    /// </summary>
    internal static async Task EnforceActiveDeviceLimitAsync(
        string dbPath,
        string userId,
        string? deviceId,
        bool monetizationEnabledForAccount,
        string plan,
        int additionalActiveDeviceCount = 0)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        // The bound-device check runs on this method's connection with no transaction. The count
        // then opens its own connection from dbPath.
        var isKnown = await IsDeviceBoundToUserAsync(connection, null, deviceId, userId);
        if (!isKnown)
        {
            var count = await GetActiveDeviceCountAsync(dbPath, userId, deviceId);
            var deviceCount = count + additionalActiveDeviceCount;
            EnsureDeviceLimit(
                monetizationEnabledForAccount,
                plan,
                deviceCount);
        }
    }
}
