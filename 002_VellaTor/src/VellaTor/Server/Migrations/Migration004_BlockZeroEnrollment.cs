using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Block-zero F2: schema for QR + 6-digit auto-enroll with URL-fragment binding.
///
/// Per SMOKE-APK-protocol-v0.1.md the canonical enroll URL is
/// <c>HTTP://HOST/connect?ID=&lt;token_id&gt;&amp;CODE=&lt;6-digit&gt;#L=&lt;link_secret_b64&gt;</c>.
/// The fragment <c>#L=...</c> carries the link secret — it must
/// never leave the client except through this very flow.
///
/// Two tables:
///
///   <c>enrollment_tokens</c> — the issued token + link-secret-hash + optional 6-digit
///                              code. The scanner must present the correct
///                              `link_secret` (matched against `link_secret_hash`) AND
///                              either the right `code` or approval from an existing
///                              device before we mint a real device + token row.
///
///   <c>enrollment_pending</c> — per-scanner entry while the join is in flight
///                              (status: pending → approved | denied | expired).
///                              Existing devices poll this until their UI flips
///                              from "Pending" to "Approve this device".
///
/// Block-zero F2 ships this way first.
/// </summary>
public sealed class Migration004_BlockZeroEnrollment : IMigration
{
    public int Version => 4;
    public string Description => "Block-zero F2: enrollment_tokens + enrollment_pending tables";

    public async Task UpAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        // Tokens are keyed by id, and the indexes back lookups by account and by code hash;
        // code_hash may be NULL for approval-only tokens.
        cmd.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS enrollment_tokens (
    id                  TEXT PRIMARY KEY,
    account_user_id     TEXT NOT NULL,
    link_secret_hash    TEXT NOT NULL,
    code_hash           TEXT NULL,
    code_expires_at_utc TEXT NULL,
    code_attempts       INTEGER NOT NULL DEFAULT 0,
    expires_at_utc      TEXT NOT NULL,
    revoked_at_utc      TEXT NULL,
    created_at_utc      TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS ix_enrollment_tokens_account
    ON enrollment_tokens(account_user_id);
CREATE INDEX IF NOT EXISTS ix_enrollment_tokens_code
    ON enrollment_tokens(code_hash);

CREATE TABLE IF NOT EXISTS enrollment_pending (
    token_id         TEXT NOT NULL,
    device_id        TEXT NOT NULL,
    device_name      TEXT NULL,
    platform         TEXT NULL,
    public_key       TEXT NULL,
    status           TEXT NOT NULL DEFAULT 'pending',
    requested_at_utc TEXT NOT NULL,
    decided_at_utc   TEXT NULL,
    PRIMARY KEY (token_id, device_id)
);");
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DownAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        // Tables and indexes are dropped in the reverse of creation order, and every drop is IF
        // EXISTS, so a partial earlier run does not stop the rollback.
        cmd.CommandText = DbDialect.Ddl(@"DROP TABLE IF EXISTS enrollment_pending;
DROP INDEX IF EXISTS ix_enrollment_tokens_code;
DROP INDEX IF EXISTS ix_enrollment_tokens_account;
DROP TABLE IF EXISTS enrollment_tokens;");
        await cmd.ExecuteNonQueryAsync();
    }
}
