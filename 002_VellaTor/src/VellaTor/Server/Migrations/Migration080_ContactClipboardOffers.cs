/*
 * Creates the table of encrypted clipboard offers together with a queue of pending payload-blob
 * deletions, in a single DDL batch using IF NOT EXISTS. Each offer row carries its envelope
 * fields, a state, a revision, and the optional claim and receipt details. The deletion table has
 * columns for attempts, next-attempt time, writer lease and completion. DownAsync leaves both
 * tables in place.
 */
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

public sealed class Migration080_ContactClipboardOffers : IMigration
{
    public int Version => 80;
    public string Description => "Contact Clipboard encrypted offers, claims, receipts and deletion obligations";

    public async Task UpAsync(System.Data.Common.DbConnection db)
    {
        await using var command = db.CreateCommand();
        // The size checks allow a bundle of 16 to 1048576 bytes and ciphertext of 16 to 1049088
        // bytes, a ceiling 512 bytes above the bundle's. Expiry must fall strictly after creation,
        // format must be 1 or 2, revision must be at least 1, and state must be one of the nine
        // listed values. blob_name is nullable yet unique, so each stored blob belongs to at most
        // one offer. The sender and recipient indexes order listings by creation time and then
        // offer id. The cleanup index leads with state and the expiry and claim deadlines. In the
        // deletion table, blob_name is also globally unique, attempt_count starts at 0 and cannot
        // go negative, and the due index leads with completed_at_utc to separate finished rows
        // from open ones.
        command.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS contact_clipboard_offers (
    relay_domain                  TEXT NOT NULL,
    offer_id                     TEXT NOT NULL,
    sender_user_id                TEXT NOT NULL,
    sender_participant_id         TEXT NOT NULL,
    recipient_user_id             TEXT NOT NULL,
    recipient_participant_id      TEXT NOT NULL,
    sender_key_set_hash           TEXT NOT NULL,
    recipient_key_set_hash        TEXT NOT NULL,
    created_at_unix_ms            INTEGER NOT NULL,
    expires_at_unix_ms            INTEGER NOT NULL,
    format                        INTEGER NOT NULL,
    bundle_length                 INTEGER NOT NULL,
    ephemeral_public_key          TEXT NOT NULL,
    content_nonce                 TEXT NOT NULL,
    content_digest                TEXT NOT NULL,
    wrap_nonce                    TEXT NOT NULL,
    wrapped_key                   TEXT NOT NULL,
    sender_signature              TEXT NOT NULL,
    envelope_digest               TEXT NOT NULL,
    blob_name                     TEXT NULL,
    ciphertext_length             INTEGER NOT NULL,
    state                         TEXT NOT NULL,
    revision                      INTEGER NOT NULL,
    claim_device_id               TEXT NULL,
    claim_attempt_id              TEXT NULL,
    claim_token_hash              TEXT NULL,
    claimed_at_unix_ms            INTEGER NULL,
    claim_deadline_unix_ms         INTEGER NULL,
    receipt_applied_at_unix_ms    INTEGER NULL,
    receipt_signature             TEXT NULL,
    terminal_at_utc               TEXT NULL,
    payload_deleted_at_utc        TEXT NULL,
    created_at_utc                TEXT NOT NULL,
    updated_at_utc                TEXT NOT NULL,
    PRIMARY KEY (relay_domain, offer_id),
    UNIQUE (relay_domain, sender_participant_id, offer_id),
    UNIQUE (blob_name),
    CHECK (created_at_unix_ms >= 0),
    CHECK (expires_at_unix_ms > created_at_unix_ms),
    CHECK (format IN (1, 2)),
    CHECK (bundle_length >= 16 AND bundle_length <= 1048576),
    CHECK (ciphertext_length >= 16 AND ciphertext_length <= 1049088),
    CHECK (revision > 0),
    CHECK (state IN ('staging', 'pending', 'claimed', 'copied', 'declined', 'recalled', 'expired', 'apply_unknown', 'invalidated_key'))
);
CREATE INDEX IF NOT EXISTS idx_contact_clipboard_offers_sender
    ON contact_clipboard_offers(relay_domain, sender_user_id, created_at_unix_ms, offer_id);
CREATE INDEX IF NOT EXISTS idx_contact_clipboard_offers_recipient
    ON contact_clipboard_offers(relay_domain, recipient_user_id, created_at_unix_ms, offer_id);
CREATE INDEX IF NOT EXISTS idx_contact_clipboard_offers_active_pair
    ON contact_clipboard_offers(relay_domain, sender_user_id, recipient_user_id, state, expires_at_unix_ms);
CREATE INDEX IF NOT EXISTS idx_contact_clipboard_offers_cleanup
    ON contact_clipboard_offers(state, expires_at_unix_ms, claim_deadline_unix_ms, payload_deleted_at_utc);

CREATE TABLE IF NOT EXISTS contact_clipboard_offer_deletions (
    relay_domain       TEXT NOT NULL,
    offer_id          TEXT NOT NULL,
    blob_name         TEXT NOT NULL,
    sender_user_id    TEXT NOT NULL,
    recipient_user_id TEXT NOT NULL,
    ciphertext_length INTEGER NOT NULL,
    due_at_utc        TEXT NOT NULL,
    attempt_count     INTEGER NOT NULL DEFAULT 0,
    next_attempt_at_utc TEXT NOT NULL,
    writer_token      TEXT NULL,
    writer_lease_until_utc TEXT NULL,
    storage_session_id TEXT NULL,
    last_error_code   TEXT NULL,
    completed_at_utc  TEXT NULL,
    created_at_utc    TEXT NOT NULL,
    updated_at_utc    TEXT NOT NULL,
    PRIMARY KEY (relay_domain, offer_id, blob_name),
    UNIQUE (blob_name),
    CHECK (ciphertext_length >= 0),
    CHECK (attempt_count >= 0)
);
CREATE INDEX IF NOT EXISTS idx_contact_clipboard_offer_deletions_due
    ON contact_clipboard_offer_deletions(completed_at_utc, next_attempt_at_utc, due_at_utc);");
        // Both tables and all five indexes are created by this single command.
        await command.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Does nothing, so a rollback keeps offers and any pending deletion rows.
    /// </summary>
    public Task DownAsync(System.Data.Common.DbConnection db) => Task.CompletedTask;
}
