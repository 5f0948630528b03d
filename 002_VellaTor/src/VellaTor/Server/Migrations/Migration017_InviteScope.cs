using System.Data.Common;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Adds <c>invites.account_user_id</c>: nullable column referencing the
/// account (user_id) that an account-scope invite belongs to. NULL for
/// folder-scope invites (existing behaviour).
///
/// Background: anonymous-first onboarding. A device
/// generated an X25519 keypair and called POST /api/v1/anonymous/register,
/// which minted a users row + an anonymous account_json without an email.
/// For a second device to attach, we now allow the existing device (via
/// the new POST /api/v1/account/invite-link endpoint) to mint a 7-day
/// account-scope invite. The joining device scans the QR/URL, generates
/// its own keypair, calls POST /api/v1/invites/{token}/join, and joins
/// the account silently (no email, no code) when account_user_id is set.
///
/// Idempotent: <see cref="MigrationRunner.AddColumnIfMissingAsync"/>
/// short-circuits when the column already exists.
/// </summary>
public sealed class Migration017_InviteScope : IMigration
{
    public int Version => 17;
    public string Description =>
        "invites: add account_user_id (account-scope device-link, anonymous-first Фаза 2)";

    public async Task UpAsync(DbConnection db)
    {
        // The column is nullable; a NULL value leaves the invite folder-scoped, as before.
        await MigrationRunner.AddColumnIfMissingAsync(
            db, "invites", "account_user_id", "TEXT NULL");
    }

    // Additive — no rollback path. The column is nullable (legacy
    // folder-scope invites carry no value) and does not invalidate
    // pre-Migration017 rows.
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
