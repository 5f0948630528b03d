using System.Data.Common;
using VellaTor.Server.Transfers;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Tells a sender that a recipient has keys opened straight into the OS store and no pickup path.
/// The sent-transfer projection listed such a recipient in idle_device_ids identically to one that simply
/// had not opened the app, so the sender's client kept it on a finite retry plan that exits the moment
/// the plan runs out: the item failed and cleaned up while the transfer stayed open with no count moving
/// and no edge firing, so the queue kept it and the indicator showed progress forever. The wire has always
/// carried the reading -- key_store_blocked on the device payload -- but nothing stored it, so the client
/// defaulted to "load not recorded" and scheduled the bounded retries. Additive; a Down that dropped the
/// column would keep the status strip blind to a recipient that still cannot accept, so it is refused.
/// </summary>
public sealed class Migration135_DeviceKeyStoreBlocked : IMigration
{
    public int Version => 135;
    public string Description => "devices.key_store_blocked_at_utc so a sender can say why a send is still waiting";

    /// <summary>
    /// NULL means no blocked key store has been recorded. Existing devices start NULL until a
    /// device payload reports it.
    /// </summary>
    public Task UpAsync(DbConnection db) => MigrationRunner.AddColumnIfMissingAsync(db, "devices", "key_store_blocked_at_utc", "TEXT NULL");

    public Task DownAsync(DbConnection db) => throw new NotSupportedException(
        "key_store_blocked_at_utc is additive and read only by the sent-transfer projection; keep it.");
}
