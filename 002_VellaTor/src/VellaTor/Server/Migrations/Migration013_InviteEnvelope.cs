using System.Data.Common;
using VellaTor.Core.Data;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Migration 013 — invite-time E2E folder-key envelope.
///
/// Adds two nullable columns to <c>invites</c>:
///   - <c>e2e_folder_key_ciphertext</c>  TEXT — base64 AES-256-GCM blob
///   - <c>e2e_folder_key_nonce</c>       TEXT — base64 once-for-all IV
///
/// The inviting device encrypts the folder key under a secret embedded in the
/// invite URL fragment (#K). The server stores the blob on POST/invite-link
/// and returns it in GET /pending (authenticated path only). The invitee's device
/// decrypts locally via E2eCrypto.UnwrapFolderKeyV1.
///
/// IMPORTANT: the URL fragment is NEVER stored server-side — client-side only.
///
/// Backwards compat: both columns are nullable and default to NULL. Invites
/// created before this migration, or by pre-E2E clients, carry no envelope.
/// The passive join pool path and the POST /pending/decide path continue to
/// function without E2E.
///
/// Idempotent: <see cref="MigrationRunner.AddColumnIfMissingAsync"/> short-circuits
/// if the column already exists, so re-runs on a partial-previous-run DB are safe.
/// </summary>
public sealed class Migration013_InviteEnvelope : IMigration
{
    public int Version => 13;
    public string Description =>
        "invites: add e2e_folder_key_ciphertext + e2e_folder_key_nonce (invite envelope, Slice B)";

    public async Task UpAsync(DbConnection db)
    {
        // Both columns are nullable, so invites created earlier keep no envelope.
        await MigrationRunner.AddColumnIfMissingAsync(
            db, "invites", "e2e_folder_key_ciphertext", "TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(
            db, "invites", "e2e_folder_key_nonce", "TEXT NULL");
    }

    // No reverse DDL needed at this time: the secret lives in the URL fragment
    // (never server-stored) so the blob on the server has no rollback value.
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
