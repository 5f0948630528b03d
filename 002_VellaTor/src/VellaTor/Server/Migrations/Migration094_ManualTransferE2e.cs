/*
 * Creates a per-transfer envelope table and a per-device capability table. It then drains pending
 * manual transfers that have no envelope row: their notes are deleted, and their expiry is set to
 * the current time, as is that of any open batch holding one. Down throws, so a rollback cannot
 * pass this version.
 */
using VellaTor.Core.Data;

namespace VellaTor.Server.Migrations;

public sealed class Migration094_ManualTransferE2e : IMigration
{
    public int Version => 94;
    public string Description => "manual transfer ciphertext envelopes, signed capabilities and legacy drain";

    public async Task UpAsync(System.Data.Common.DbConnection db)
    {
        using var command = db.CreateCommand();
        // Deleting a transfer also removes its envelope row through the cascade. Capabilities hold
        // one row per relay domain, owner and device, with expires_at indexed.
        command.CommandText = VellaTor.Server.Data.DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS manual_transfer_e2e (
    transfer_id TEXT NOT NULL PRIMARY KEY,
    envelope_json TEXT NULL,
    envelope_digest TEXT NOT NULL,
    sender_key_hash TEXT NOT NULL,
    sender_epoch INTEGER NOT NULL,
    receiver_key_hash TEXT NOT NULL,
    receiver_epoch INTEGER NOT NULL,
    receiver_participant TEXT NOT NULL,
    FOREIGN KEY(transfer_id) REFERENCES manual_transfers(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS manual_transfer_e2e_capabilities (
    relay_domain TEXT NOT NULL,
    owner_user_id TEXT NOT NULL,
    device_id TEXT NOT NULL,
    device_certificate TEXT NOT NULL,
    account_capability TEXT NOT NULL,
    key_set_hash TEXT NOT NULL,
    grant_epoch INTEGER NOT NULL,
    device_public_hash TEXT NOT NULL,
    device_key_revision INTEGER NOT NULL,
    expires_at INTEGER NOT NULL,
    PRIMARY KEY(relay_domain, owner_user_id, device_id)
);
CREATE INDEX IF NOT EXISTS ix_manual_e2e_capability_expiry
    ON manual_transfer_e2e_capabilities(expires_at);");
        await command.ExecuteNonQueryAsync();

        using var expire = db.CreateCommand();
        // On a store where the envelope table was just created empty, every pending transfer
        // matches. Example: in a committed batch of three with one such pending item, that item
        // and the batch both get an expiry of now, while transfers in other states keep theirs.
        expire.CommandText = @"DELETE FROM manual_transfer_notes
WHERE transfer_id IN (
    SELECT mt.id FROM manual_transfers mt
    WHERE mt.status = 'pending'
      AND NOT EXISTS (
          SELECT 1 FROM manual_transfer_e2e e
          WHERE e.transfer_id = mt.id
      )
);
UPDATE manual_transfers SET expires_at_utc=@now
WHERE status = 'pending'
  AND NOT EXISTS (
      SELECT 1 FROM manual_transfer_e2e e
      WHERE e.transfer_id = manual_transfers.id
  );
UPDATE manual_transfer_batches
SET expires_at_utc=@now
WHERE status IN ('preparing', 'committed')
  AND EXISTS (
      SELECT 1 FROM manual_transfers mt
      WHERE mt.batch_id = manual_transfer_batches.id
        AND mt.status = 'pending'
        AND NOT EXISTS (
            SELECT 1 FROM manual_transfer_e2e e
            WHERE e.transfer_id = mt.id
        )
  );";
        // Both UPDATE statements share one UTC timestamp in round-trip "O" format.
        expire.AddParam("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
        await expire.ExecuteNonQueryAsync();
    }

    public Task DownAsync(System.Data.Common.DbConnection db)
        => throw new NotSupportedException(
            "Manual Send E2E cannot be downgraded to plaintext admission. Pause transfers before rollback.");
}
