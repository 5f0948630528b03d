/*
 * Adds lifetime-registration columns to manual_transfer_e2e_capabilities and retained-authority
 * columns to manual_transfer_e2e and manual_transfer_batches, then fills the manual_transfer_e2e
 * ones from current capability rows. Finally it installs a trigger that clears a capability's
 * lifetime registration whenever device_certificate or account_capability is updated. The trigger
 * has one form for PostgreSQL and another, rowid-based form for any other connection. Rollback
 * does nothing.
 */
using System.Data.Common;
namespace VellaTor.Server.Migrations;
/// <summary>
/// Adds the columns and refresh guards required for genuine legacy and extended lifetime registration,
/// and backfills the retained transfer authority of existing encrypted transfers.
/// </summary>
public sealed class Migration120_ManualTransferLifetimeSupport : IMigration
{
    public int Version => 120;
    public string Description => "Manual v1 genuine legacy and extended lifetime registration";
    public async Task UpAsync(DbConnection db)
    {
        await MigrationRunner.AddColumnIfMissingAsync(db,"manual_transfer_e2e_capabilities","lifetime_registration_json","TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(db,"manual_transfer_e2e_capabilities","extended_expires_at","INTEGER NULL");
        await MigrationRunner.AddColumnIfMissingAsync(db,"manual_transfer_e2e","retained_sender_certificate","TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(db,"manual_transfer_e2e","retained_receiver_certificate","TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(db,"manual_transfer_e2e","retained_account_capability","TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(db,"manual_transfer_e2e","retained_admission_digest","TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(db,"manual_transfer_batches","retained_authority_json","TEXT NULL");
        // The backfill runs after the columns it writes have been added.
        await BackfillRetainedAuthorityAsync(db);
        await using var guard=db.CreateCommand();
        // On PostgreSQL, the BEFORE UPDATE function nulls the fields on NEW before the row is
        // stored, and the DROP/CREATE pair replaces any earlier trigger on a rerun. The other form
        // runs a follow-up UPDATE on the same row; that UPDATE sets only the lifetime columns, so
        // it does not fire the trigger again. IF NOT EXISTS keeps an existing trigger.
        guard.CommandText=db is Npgsql.NpgsqlConnection ? """
CREATE OR REPLACE FUNCTION manual_e2e_lifetime_reset() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    NEW.lifetime_registration_json := NULL;
    NEW.extended_expires_at := NULL;
    RETURN NEW;
END;
$$;
DROP TRIGGER IF EXISTS manual_e2e_lifetime_reset ON manual_transfer_e2e_capabilities;
CREATE TRIGGER manual_e2e_lifetime_reset BEFORE UPDATE OF device_certificate,account_capability
ON manual_transfer_e2e_capabilities FOR EACH ROW EXECUTE FUNCTION manual_e2e_lifetime_reset();
""" : """
CREATE TRIGGER IF NOT EXISTS manual_e2e_lifetime_reset AFTER UPDATE OF device_certificate,account_capability
ON manual_transfer_e2e_capabilities BEGIN
    UPDATE manual_transfer_e2e_capabilities SET lifetime_registration_json=NULL, extended_expires_at=NULL
    WHERE rowid=NEW.rowid;
END;
""";
        await guard.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Fills each encrypted transfer row that has no admission digest yet. The sender certificate
    /// must match the owner, sender device, key hash and epoch. The receiver certificate is looked
    /// up only when recipient_user_id is NULL, and the account capability only when it is set,
    /// choosing the one with the latest expires_at. So a row gets at most one of the two. A
    /// subquery with no match leaves NULL.
    /// </summary>
    public static async Task BackfillRetainedAuthorityAsync(DbConnection db)
    {
        await using var retained = db.CreateCommand();
        retained.CommandText="""
UPDATE manual_transfer_e2e SET
    retained_sender_certificate=(SELECT c.device_certificate FROM manual_transfer_e2e_capabilities c
        JOIN manual_transfers m ON m.id=manual_transfer_e2e.transfer_id
        WHERE c.owner_user_id=m.user_id AND c.device_id=m.sender_device_id
          AND c.key_set_hash=manual_transfer_e2e.sender_key_hash AND c.grant_epoch=manual_transfer_e2e.sender_epoch LIMIT 1),
    retained_receiver_certificate=(SELECT c.device_certificate FROM manual_transfer_e2e_capabilities c
        JOIN manual_transfers m ON m.id=manual_transfer_e2e.transfer_id
        WHERE m.recipient_user_id IS NULL AND c.owner_user_id=m.user_id AND c.device_id=m.receiver_device_id
          AND c.key_set_hash=manual_transfer_e2e.receiver_key_hash AND c.grant_epoch=manual_transfer_e2e.receiver_epoch LIMIT 1),
    retained_account_capability=(SELECT c.account_capability FROM manual_transfer_e2e_capabilities c
        JOIN manual_transfers m ON m.id=manual_transfer_e2e.transfer_id
        WHERE m.recipient_user_id IS NOT NULL AND c.owner_user_id=m.recipient_user_id
          AND c.key_set_hash=manual_transfer_e2e.receiver_key_hash AND c.grant_epoch=manual_transfer_e2e.receiver_epoch
        ORDER BY c.expires_at DESC LIMIT 1),
    retained_admission_digest=envelope_digest
WHERE envelope_json IS NOT NULL AND retained_admission_digest IS NULL;
""";
        await retained.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Rollback does nothing: the columns, backfilled values and trigger all remain.
    /// </summary>
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
