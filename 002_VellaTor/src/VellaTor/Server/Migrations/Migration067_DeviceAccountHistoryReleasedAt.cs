using System.Data.Common;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Records when a device stopped being a member of an account it has been a member of before.
/// Migration066 deliberately kept this history append-only, which also means a device that leaves
/// an account stays remembered on it and can still be automatically activated onto it (v0.2.810).
/// A NULL value means the device has never left that account, so every existing row stays
/// behaviorally identical: the history entry still appears, it just is no longer an unconditional
/// activation authority -- a current (non-removed) membership now decides instead.
/// </summary>
public sealed class Migration067_DeviceAccountHistoryReleasedAt : IMigration
{
    public int Version => 67;
    public string Description => "Record when a device left an account it is remembered on";

    public async Task UpAsync(DbConnection db)
    {
        // NULL means the device has not left the account, so existing history rows keep their
        // meaning.
        await MigrationRunner.AddColumnIfMissingAsync(
            db, "device_account_history", "released_at_utc", "TEXT NULL");
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
