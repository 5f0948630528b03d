using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Per-session ring of issued access tokens. Each refresh used to
/// overwrite both <c>token_hash</c> and <c>access_token_hash</c> on the
/// session row, which invalidated every freshly-issued-but-unpersisted
/// access token in realistic interleavings (reload mid-flight, scheduler
/// catch-up, second tab) and surfaced as <c>HTTP 401 TOKEN_EXPIRED</c>
/// with a perfectly valid refresh.
///
/// Instead, every issued access token becomes its own row here pointing
/// back at the session. <c>ValidateAccessTokenAsync</c> joins both the
/// per-token ring and the legacy columns; <c>WhoAmIAsync</c> probes the
/// same. The session row keeps its existing role for refresh + device
/// identity + last_seen.
///
/// Additive only: no existing column changes. Pre-migration sessions keep
/// working through the legacy <c>access_token_hash</c> path until they
/// rotate or expire naturally.
/// </summary>
public sealed class Migration029_AuthAccessTokenRing : IMigration
{
    public int Version => 29;

    public string Description => "auth_access_tokens table (per-token access ring)";

    public async Task UpAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        // access_token_hash is the primary key, so issuing the same hash twice fails. Each issued
        // token is one row.
        cmd.CommandText = DbDialect.Ddl(@"
CREATE TABLE IF NOT EXISTS auth_access_tokens (
    access_token_hash TEXT PRIMARY KEY,
    session_id        TEXT NOT NULL,
    device_id         TEXT NOT NULL,
    user_id           TEXT NOT NULL,
    expires_at_utc    TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_auth_access_tokens_session ON auth_access_tokens(session_id);
CREATE INDEX IF NOT EXISTS idx_auth_access_tokens_device  ON auth_access_tokens(device_id);
CREATE INDEX IF NOT EXISTS idx_auth_access_tokens_expires ON auth_access_tokens(expires_at_utc);");
        await cmd.ExecuteNonQueryAsync();
    }

    // No-op Down — additive tables roll forward only (same pattern as
    // Migration021 / Migration027). Dropping the table would also
    // forget live access tokens.
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
