using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Brief §A5 — parameterize email-OTP sends by purpose so the same
/// <c>email_otps</c> table backs both the login flow and the
/// delete-confirmation flow. Existing rows default to
/// <c>'login'</c> so the pre-brief behaviour is preserved by every
/// endpoint that doesn't yet pass an explicit purpose.
///
/// Migration is additive — a single <c>ALTER TABLE … ADD COLUMN</c> with
/// a default. Idempotent: <see cref="MigrationRunner.AddColumnIfMissingAsync"/>
/// short-circuits when the column already exists.
/// </summary>
public sealed class Migration009_EmailOtpPurpose : IMigration
{
    public int Version => 9;
    public string Description =>
        "email_otps.purpose column (login|delete), default 'login'";

    public async Task UpAsync(DbConnection db)
    {
        // The NOT NULL default backfills every existing row with 'login' when the column is added.
        await MigrationRunner.AddColumnIfMissingAsync(
            db, "email_otps", "purpose", "TEXT NOT NULL DEFAULT 'login'");
    }

    /// <summary>
    /// The no-op rollback keeps purpose values that were written in the meantime.
    /// </summary>
    public async Task DownAsync(DbConnection db)
    {
        // Additive — leave the column on rollback to avoid data loss on prod.
        await Task.CompletedTask;
    }
}
