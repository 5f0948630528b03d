using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Remembers which account a device was previously associated with. A newly provisioned
/// device is always attached to a brand-new anonymous account (see
/// DeviceService.RegisterAsync), even when the person already owns another account
/// that some other device on the same dev team may already have signed into. Keeping only the
/// append-only history lets the client distinguish "this device belongs to the profile already
/// signed in here" from "this device belongs to a different account someone already uses",
/// which is what makes automatic session activation possible on first launch.
/// </summary>
public sealed class Migration066_DeviceAccountHistory : IMigration
{
    public int Version => 66;
    public string Description => "Remember device-to-account associations across account switches";

    /// <summary>
    /// The table must exist before the backfill insert. Both steps are idempotent: IF NOT EXISTS
    /// and ON CONFLICT DO NOTHING.
    /// </summary>
    public async Task UpAsync(DbConnection db)
    {
        await using (var create = db.CreateCommand())
        {
            create.CommandText = DbDialect.Ddl("""
                CREATE TABLE IF NOT EXISTS device_account_history (
                    device_id TEXT NOT NULL,
                    user_id   TEXT NOT NULL,
                    PRIMARY KEY (device_id, user_id)
                );
            """);
            await create.ExecuteNonQueryAsync();
        }

        // Existing devices already carry exactly one user_id; seed their history rather than
        // leaving them indistinguishable from a brand-new, never-seen device.
        await using var backfill = db.CreateCommand();
        // Copies each device's current user as its first history row. The composite key makes a
        // re-run insert nothing new.
        backfill.CommandText = """
            INSERT INTO device_account_history (device_id, user_id)
            SELECT id, user_id
            FROM devices
            WHERE 1 = 1
            ON CONFLICT (device_id, user_id) DO NOTHING;
        """;
        await backfill.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
