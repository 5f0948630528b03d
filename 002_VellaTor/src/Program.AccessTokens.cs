/*
 * Validates bearer access tokens against the database, checks whether a folder has an active
 * owner, resolves invite records to status strings and maps those to error codes, and prepares the
 * database at startup. Token validation first looks the hashed token up in auth_access_tokens
 * joined to its session and device. If no row matches, it falls back to the session's current or
 * previous access-token hash. Each rejection records a reason through AuthRejectDiagnostics and
 * increments a TbMetrics counter. ResolveInvite and ResolveInviteWithoutSecret produce the status
 * strings that MapInviteStatusToError translates.
 */
using System.IO.Compression;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.Sqlite;
using Serilog;
using Serilog.Events;
using FastRsync.Core;
using FastRsync.Diagnostics;
using FastRsync.Hash;
using FastRsync.Signature;
using FastRsync.Delta;
using VellaTor.Server;
using Npgsql;
using Sentry;
using System.Net.Mail;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Web;
using System.Text.Json;
using System.Net.WebSockets;
using System.Text;
using System.Security.Cryptography;
using VellaTor.Core.Data;

internal partial class Program
{
	/// <summary>
	/// Runs on the caller's connection and transaction and queries only by the hashed token. It
	/// returns null on rejection. A revoked device instead yields a non-null result with the
	/// revoked flag set, so callers must check that flag as well as null.
	/// </summary>
	internal static async Task<AuthAccessValidation?> ValidateAccessTokenAsync(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction transaction,
	string accessToken, DateTimeOffset nowUtc)
	{
		string accessTokenHash = ServerHelpers.HashSessionToken(accessToken);
		var cmd = connection.CreateCommand();
		cmd.Transaction = transaction;
		cmd.CommandText = """
SELECT t.device_id, t.user_id, t.expires_at_utc, s.revoked_at_utc, d.revoked_at_utc,
       t.session_id
FROM auth_access_tokens t
JOIN auth_sessions s
  ON s.session_id = t.session_id
 AND s.device_id = t.device_id
 AND s.user_id = t.user_id
JOIN devices d
  ON d.id = t.device_id
 AND d.user_id = t.user_id
 AND d.user_id = s.user_id
WHERE t.access_token_hash = @access_token_hash
LIMIT 1;
""";
		cmd.AddParam("@access_token_hash", accessTokenHash);
		await using (var ringReader = await cmd.ExecuteReaderAsync())
		{
			if (await ringReader.ReadAsync())
			{
				// The device revocation (column 4) is checked before session revocation and
				// expiry, so a revoked device takes precedence; no reject reason or metric is
				// recorded on that branch.
				bool ringCut = !ringReader.IsDBNull(4) && !string.IsNullOrWhiteSpace(ringReader.GetString(4));
				if (ringCut)
				{
					return new AuthAccessValidation(ringReader.GetString(0), ringReader.GetString(1),
						true, ringReader.IsDBNull(5) ? null : ringReader.GetString(5));
				}

				bool ringRevoked = !ringReader.IsDBNull(3) && !string.IsNullOrWhiteSpace(ringReader.GetString(3));
				if (ringRevoked)
				{
					AuthRejectDiagnostics.Record("session_revoked");
					Interlocked.Increment(ref TbMetrics.AuthFailuresBearer);
					return null;
				}

				// A missing expiry counts as expired, and so does an expiry exactly equal to
				// nowUtc.
				if (ringReader.IsDBNull(2) || DateTimeOffset.Parse(ringReader.GetString(2)) <= nowUtc)
				{
					AuthRejectDiagnostics.Record("token_expired");
					Interlocked.Increment(ref TbMetrics.AuthFailuresExpired);
					return null;
				}

				return new AuthAccessValidation(ringReader.GetString(0), ringReader.GetString(1), false,
					ringReader.IsDBNull(5) ? null : ringReader.GetString(5));
			}
		}

		// This fallback is reached only when auth_access_tokens had no matching row; the first
		// reader is already disposed here. The query matches either the session's current or its
		// previous token hash.
		var cmd_1 = connection.CreateCommand();
		cmd_1.Transaction = transaction;
		cmd_1.CommandText = """
SELECT s.device_id, s.user_id, s.revoked_at_utc, s.access_expires_at_utc, d.revoked_at_utc,
       s.access_token_hash, s.rotated_at_utc, s.session_id
FROM auth_sessions s
JOIN devices d
  ON d.id = s.device_id
 AND d.user_id = s.user_id
WHERE s.access_token_hash = @access_token_hash OR s.prev_access_token_hash = @access_token_hash
LIMIT 1;
""";
		cmd_1.AddParam("@access_token_hash", accessTokenHash);
		await using var reader = await cmd_1.ExecuteReaderAsync();
		if (!await reader.ReadAsync())
		{
			AuthRejectDiagnostics.Record("token_unknown");
			Interlocked.Increment(ref TbMetrics.AuthFailuresBearer);
			return null;
		}

		// PREVIOUS token (prev_access_token_hash): only 60s of grace after rotation.
		string? sessionTokenHash = reader.IsDBNull(5) ? null : reader.GetString(5);
		// If the stored current hash differs from the presented hash, the row must have matched
		// prev_access_token_hash. For example, with rotation at 10:00:00, a request at 10:00:45
		// (45s) passes, while one at 10:01:01 (61s) is rejected. The grace check runs before the
		// device check, so a stale previous token on a revoked device returns null.
		bool isPrevToken = !string.Equals(sessionTokenHash, accessTokenHash, StringComparison.Ordinal);
		if (isPrevToken)
		{
			string? ringRotated = reader.IsDBNull(6) ? null : reader.GetString(6);
			if (ringRotated is null || (nowUtc - DateTimeOffset.Parse(ringRotated)).TotalSeconds > 60)
			{
				AuthRejectDiagnostics.Record("rotation_grace_expired");
				Interlocked.Increment(ref TbMetrics.AuthFailuresExpired);
				return null;
			}
		}

		bool revoked = !reader.IsDBNull(4) && !string.IsNullOrWhiteSpace(reader.GetString(4));

		if (revoked)
		{
			return new AuthAccessValidation(reader.GetString(0), reader.GetString(1), true,
				reader.IsDBNull(7) ? null : reader.GetString(7));
		}

		// Here any non-null session revocation value rejects the token, whereas the first path
		// also ignores blank strings.
		if (!reader.IsDBNull(2))
		{
			AuthRejectDiagnostics.Record("session_revoked");
			Interlocked.Increment(ref TbMetrics.AuthFailuresBearer);
			return null;
		}

		// The PREVIOUS token deliberately outlives the acting session's access_expires_at_utc.
		if (!isPrevToken)
		{
			if (reader.IsDBNull(3) || DateTimeOffset.Parse(reader.GetString(3)) <= nowUtc)
			{
				AuthRejectDiagnostics.Record("token_expired");
				Interlocked.Increment(ref TbMetrics.AuthFailuresExpired);
				return null;
			}

		}

		return new AuthAccessValidation(reader.GetString(0), reader.GetString(1), false,
			reader.IsDBNull(7) ? null : reader.GetString(7));
	}
	/// <summary>
	/// Opens its own connection instead of joining a transaction. Returns true only if the folder
	/// exists and has at least one owner membership that is active and not removed. A blank id
	/// returns false without querying.
	/// </summary>
	internal static async Task<bool> FolderHasActiveOwnerAsync(string dbPath, string folderId)
	{
		if (string.IsNullOrWhiteSpace(folderId))
		{
			return false;
		}

		await using var connection = ServerDb.Create(dbPath);
		await connection.OpenAsync();
		var cmd = connection.CreateCommand();
		cmd.CommandText = """
SELECT 1
FROM folders f
WHERE f.id = @folder_id
  AND EXISTS (
    SELECT 1
    FROM folder_members owner
    WHERE owner.folder_id = f.id
      AND owner.role = 'owner'
      AND owner.status = 'active'
      AND owner.removed_at_utc IS NULL)
LIMIT 1;
""";
		cmd.AddParam("@folder_id", folderId);
		var exists = await cmd.ExecuteScalarAsync();
		return exists is not null;
	}
	/// <summary>
	/// A non-blank account user id wins over scope. Scope is compared case-insensitively, and any
	/// scope other than contact maps to folder.
	/// </summary>
	internal static string GetInviteKind(InviteRecord invite)
	{
		if (!string.IsNullOrWhiteSpace(invite.AccountUserId))
		{
			return "account";
		}

		return string.Equals(invite.Scope, "contact", StringComparison.OrdinalIgnoreCase) ? "contact" : "folder";
	}
	internal static InviteResolution ResolveInvite(InviteRecord? invite, string? inviteSecret, DateTimeOffset nowUtc)
	{
		if (invite is null)
		{
			return new InviteResolution("not_found", null);
		}

		// The secret is checked before revocation, consumption and expiry, so a wrong secret
		// yields invalid_secret whatever the invite's state. Both hashes are compared as UTF-8
		// bytes in fixed time.
		if (!CryptographicOperations.FixedTimeEquals(
			Encoding.UTF8.GetBytes(invite.InviteSecretHash),
			Encoding.UTF8.GetBytes(ServerHelpers.HashInviteSecret(inviteSecret))))
		{
			return new InviteResolution("invalid_secret", invite);
		}

		if (invite.RevokedAtUtc is not null)
		{
			return new InviteResolution("invite_revoked", invite);
		}

		if (invite.ConsumedAtUtc is not null)
		{
			return new InviteResolution("already_used", invite);
		}

		// An expiry equal to nowUtc already counts as expired.
		if (invite.ExpiresAtUtc <= nowUtc)
		{
			return new InviteResolution("expired", invite);
		}

		return new InviteResolution("ok", invite);
	}
	/// <summary>
	/// Applies the same checks in the same order as ResolveInvite, except the secret comparison.
	/// </summary>
	internal static InviteResolution ResolveInviteWithoutSecret(InviteRecord? invite, DateTimeOffset nowUtc)
	{
		if (invite is null)
		{
			return new InviteResolution("not_found", null);
		}
		if (invite.RevokedAtUtc is not null)
		{
			return new InviteResolution("invite_revoked", invite);
		}
		if (invite.ConsumedAtUtc is not null)
		{
			return new InviteResolution("already_used", invite);
		}

		if (invite.ExpiresAtUtc <= nowUtc)
		{
			return new InviteResolution("expired", invite);
		}

		return new InviteResolution("ok", invite);
	}
	/// <summary>
	/// Any status not listed, including "ok", maps to invite_consume_failed.
	/// </summary>
	internal static string MapInviteStatusToError(string status)
	{
		return status switch
		{
			"already_used" => "invite_consumed",
			"expired" =>  "invite_expired",
			"invite_revoked" =>  "invite_revoked",
			"not_found" =>  "invite_not_found",
			"invalid_secret" =>  "invite_secret_invalid",
			_ =>  "invite_consume_failed"
		};
	}
	/// <summary>
	/// On SQLite it creates the database file's directory, enables WAL with a 5000 ms busy timeout,
	/// and after the migration runner also applies MigrateSchemaAsync. On Postgres it first creates
	/// the nocase collation the schema can rely on.
	/// </summary>
	internal static async Task InitializeDatabaseAsync(string dbPath, PaddleCatalog paddleCatalog)
	{
		bool isSqlite = ServerDb.Backend == DbBackend.Sqlite;
		if (isSqlite)
		{
			var dir = Path.GetDirectoryName(dbPath);
			if (!string.IsNullOrWhiteSpace(dir))
			{
				Directory.CreateDirectory(dir);
			}
		}

		await using var connection = ServerDb.CreateForMigrations(dbPath);
		await connection.OpenAsync();
		if (isSqlite)
		{
			var walInit = connection.CreateCommand();
			walInit.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;";
			await walInit.ExecuteNonQueryAsync();
		}
		else
		{
			var collInit = connection.CreateCommand();
			// level2 = case-insensitive, accent-sensitive. Already present → CREATE IF NOT EXISTS no-ops.
			collInit.CommandText =
				"CREATE COLLATION IF NOT EXISTS nocase " +
				"(provider = icu, locale = 'und-u-ks-level2', deterministic = false);";
			await collInit.ExecuteNonQueryAsync();
		}
		await VellaTor.Server.Migrations.MigrationRunner.RunWithCatalogAsync(connection, paddleCatalog, null);
		if (isSqlite)
		{
			await MigrateSchemaAsync(connection);
		}
	}
	/// <summary>
	/// On SQLite, the database exists exactly when a file is present at dbPath.
	/// </summary>
	internal static bool DatabaseExists(string dbPath)
	{
		// Postgres has no on-disk database file to probe.
		return ServerDb.Backend == DbBackend.Postgres || File.Exists(dbPath);
	}
}
