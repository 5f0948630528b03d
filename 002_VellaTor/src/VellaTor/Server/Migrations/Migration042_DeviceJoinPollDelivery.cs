/*
 * Adds nullable TEXT columns poll_delivery_ciphertext and poll_delivery_nonce to
 * device_join_requests. Each column goes through AddColumnIfMissingAsync on its own, so a run that
 * stopped after the first one can be repeated; DownAsync removes neither.
 */
using System.Data.Common;

namespace VellaTor.Server.Migrations;

public sealed class Migration042_DeviceJoinPollDelivery : IMigration
{
    public int Version => 42;
    public string Description => "device join poll delivery envelope";

    public async Task UpAsync(DbConnection db)
    {
        await MigrationRunner.AddColumnIfMissingAsync(
            db,
            "device_join_requests",
            "poll_delivery_ciphertext",
            "TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(
            db,
            "device_join_requests",
            "poll_delivery_nonce",
            "TEXT NULL");
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
