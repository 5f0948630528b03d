using System.Data.Common;
using System.Threading.Tasks;
using VellaTor.Core.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Creates <c>email_otp_link_intents</c>: per-device intents bound to an email OTP and
/// keyed by (auth_id, device_id), with an index on the expiry. With these intents, adding
/// an email refuses a merge into another existing account.
/// </summary>
public sealed class Migration145_EmailOtpLinkIntents : IMigration
{
    public int Version => 145;
    public string Description => "email_otp_link_intents (Add email refuses a merge into another existing account)";

    public async Task UpAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        // The composite key allows one intent per auth_id and device, and a second insert for the
        // same pair violates it. The index serves queries by expires_at_utc, and times are stored
        // as TEXT.
        cmd.CommandText = """
CREATE TABLE IF NOT EXISTS email_otp_link_intents (
    auth_id TEXT NOT NULL,
    device_id TEXT NOT NULL,
    user_id TEXT NOT NULL,
    expires_at_utc TEXT NOT NULL,
    created_at_utc TEXT NOT NULL,
    PRIMARY KEY (auth_id, device_id)
);
CREATE INDEX IF NOT EXISTS ix_email_otp_link_intents_expires
    ON email_otp_link_intents(expires_at_utc);
""";
        await cmd.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
