/*
 * Creates the storage for the contact clipboard key directory in one DDL batch: each owner's
 * current key set per relay domain, the hashes of retired key sets, and encrypted per-device
 * grants. Every statement uses IF NOT EXISTS, so a rerun adds nothing, and DownAsync removes
 * nothing.
 */
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

public sealed class Migration079_ContactClipboardKeyDirectory : IMigration
{
    public int Version => 79;
    public string Description => "Contact Clipboard public key directory and opaque device grants";

    public async Task UpAsync(System.Data.Common.DbConnection db)
    {
        await using var command = db.CreateCommand();
        // The primary key allows one current key set per owner in each relay domain. UNIQUE
        // (relay_domain, participant_id) ties each participant id to a single owner there, which
        // also makes the wider participant and key-set unique constraint follow from it. Revision
        // and epoch must be at least 1, and state is limited to 'current' or 'rekey_required'. A
        // retired key-set hash can be recorded only once per participant. For grants, a join
        // request id is unique per owner, and a target device can hold at most one grant for each
        // grant_epoch. The grant index leads with the target device and ends with retired_at_utc,
        // so lookups can filter on retired or active grants.
        command.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS contact_clipboard_keysets (
    relay_domain           TEXT NOT NULL,
    owner_user_id          TEXT NOT NULL,
    participant_id         TEXT NOT NULL,
    key_set_id             TEXT NOT NULL,
    receive_public_key     TEXT NOT NULL,
    signing_public_key     TEXT NOT NULL,
    self_signature         TEXT NOT NULL,
    key_set_hash           TEXT NOT NULL,
    directory_revision     INTEGER NOT NULL,
    grant_epoch            INTEGER NOT NULL,
    state                  TEXT NOT NULL,
    published_by_device_id TEXT NOT NULL,
    published_by_device_public_hash TEXT NOT NULL,
    last_reset_id          TEXT NULL,
    created_at_utc         TEXT NOT NULL,
    updated_at_utc         TEXT NOT NULL,
    PRIMARY KEY (relay_domain, owner_user_id),
    UNIQUE (relay_domain, participant_id),
    UNIQUE (relay_domain, participant_id, key_set_id),
    CHECK (directory_revision > 0),
    CHECK (grant_epoch > 0),
    CHECK (state IN ('current', 'rekey_required'))
);
CREATE INDEX IF NOT EXISTS idx_contact_clipboard_keysets_participant
    ON contact_clipboard_keysets(relay_domain, participant_id);

CREATE TABLE IF NOT EXISTS contact_clipboard_retired_keysets (
    relay_domain   TEXT NOT NULL,
    owner_user_id  TEXT NOT NULL,
    participant_id TEXT NOT NULL,
    key_set_id     TEXT NOT NULL,
    key_set_hash   TEXT NOT NULL,
    retired_epoch  INTEGER NOT NULL,
    retired_at_utc TEXT NOT NULL,
    PRIMARY KEY (relay_domain, participant_id, key_set_hash)
);
CREATE INDEX IF NOT EXISTS idx_contact_clipboard_retired_owner
    ON contact_clipboard_retired_keysets(relay_domain, owner_user_id);

CREATE TABLE IF NOT EXISTS contact_clipboard_device_grants (
    relay_domain                TEXT NOT NULL,
    owner_user_id               TEXT NOT NULL,
    participant_id              TEXT NOT NULL,
    join_request_id             TEXT NOT NULL,
    granting_device_id          TEXT NOT NULL,
    granting_device_public_spki TEXT NOT NULL,
    granting_device_public_hash TEXT NOT NULL,
    target_device_id            TEXT NOT NULL,
    target_device_public_spki   TEXT NOT NULL,
    target_device_public_hash   TEXT NOT NULL,
    grant_epoch                 INTEGER NOT NULL,
    key_set_hash                TEXT NOT NULL,
    nonce                       TEXT NOT NULL,
    ciphertext                  TEXT NOT NULL,
    envelope_digest             TEXT NOT NULL,
    created_at_utc              TEXT NOT NULL,
    consumed_at_utc             TEXT NULL,
    retired_at_utc              TEXT NULL,
    PRIMARY KEY (relay_domain, owner_user_id, join_request_id),
    UNIQUE (relay_domain, owner_user_id, target_device_id, grant_epoch),
    CHECK (grant_epoch > 0)
);
CREATE INDEX IF NOT EXISTS idx_contact_clipboard_grants_target
    ON contact_clipboard_device_grants(relay_domain, owner_user_id, target_device_id, retired_at_utc);");
        // All three tables and their indexes are sent as one command, so DbDialect.Ddl must pass
        // the multi-statement batch through.
        await command.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Does nothing, so a rollback keeps the tables and their data.
    /// </summary>
    public Task DownAsync(System.Data.Common.DbConnection db) => Task.CompletedTask;
}
