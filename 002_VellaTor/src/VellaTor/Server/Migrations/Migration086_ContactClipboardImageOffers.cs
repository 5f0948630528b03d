/*
 * Rebuilds the contact clipboard offer table with wider CHECK limits. It creates a copy under a
 * temporary name, copies every column of every row across, drops the old table, renames the copy
 * into place and recreates its four indexes. The two ceilings are class constants interpolated
 * into the SQL text, so each limit is written in one place. Up returns early when the table is
 * absent, and Down changes nothing.
 */
namespace VellaTor.Server.Migrations;

/// <summary>
/// Widens the contact-clipboard durable store to carry an image (format 3).
/// SQLite cannot alter a table constraint in place, so the table is rebuilt with
/// the widened ceiling and every existing row preserved.
/// </summary>
public sealed class Migration086_ContactClipboardImageOffers : IMigration
{
    /// <summary>
    /// Upper bound spliced into the bundle_length CHECK; the lower bound of 16 stays a literal in
    /// the SQL. Any old row with a larger value violates the new CHECK and makes the copying INSERT
    /// fail.
    /// </summary>
    internal const long MaxImageBundleLength = 8388608;
    /// <summary>
    /// Ceiling for ciphertext_length, 512 above the bundle ceiling: a bundle of length 8388608 may
    /// still be stored with a ciphertext_length of up to 8389120.
    /// </summary>
    internal const long MaxImageCiphertextLength = 8389120;

    public int Version => 86;
    public string Description => "Allow contact clipboard offers to carry an image (format 3)";

    /// <summary>
    /// Up works in two steps: the existence check, then a single command that holds the whole
    /// rebuild script.
    /// </summary>
    public async Task UpAsync(System.Data.Common.DbConnection db)
    {
        // Only a store that already holds the pre-image table is rebuilt.
        if (!await VellaTor.Server.Data.DbDialect.TableExistsAsync(db, "contact_clipboard_offers"))
            return;

        await using var cmd = db.CreateCommand();
        // The copy is built as contact_clipboard_offers_v86 so the old table stays readable until
        // INSERT ... SELECT has moved its rows. Both column lists are written in the same order,
        // so a new column must be added to the definition and to both lists. UNIQUE (blob_name)
        // still lets many rows hold NULL there, since SQLite and Postgres treat NULLs as distinct.
        cmd.CommandText = VellaTor.Server.Data.DbDialect.Ddl($@"CREATE TABLE IF NOT EXISTS contact_clipboard_offers_v86 (
    relay_domain                  TEXT NOT NULL,
    offer_id                      TEXT NOT NULL,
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
    claim_deadline_unix_ms        INTEGER NULL,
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
    CHECK (format IN (1, 2, 3)),
    CHECK (bundle_length >= 16 AND bundle_length <= {MaxImageBundleLength}),
    CHECK (ciphertext_length >= 16 AND ciphertext_length <= {MaxImageCiphertextLength}),
    CHECK (revision > 0),
    CHECK (state IN ('staging', 'pending', 'claimed', 'copied', 'declined', 'recalled', 'expired', 'apply_unknown', 'invalidated_key'))
);

INSERT INTO contact_clipboard_offers_v86 (
    relay_domain, offer_id, sender_user_id, sender_participant_id, recipient_user_id,
    recipient_participant_id, sender_key_set_hash, recipient_key_set_hash, created_at_unix_ms,
    expires_at_unix_ms, format, bundle_length, ephemeral_public_key, content_nonce,
    content_digest, wrap_nonce, wrapped_key, sender_signature, envelope_digest, blob_name,
    ciphertext_length, state, revision, claim_device_id, claim_attempt_id, claim_token_hash,
    claimed_at_unix_ms, claim_deadline_unix_ms, receipt_applied_at_unix_ms, receipt_signature,
    terminal_at_utc, payload_deleted_at_utc, created_at_utc, updated_at_utc
)
SELECT
    relay_domain, offer_id, sender_user_id, sender_participant_id, recipient_user_id,
    recipient_participant_id, sender_key_set_hash, recipient_key_set_hash, created_at_unix_ms,
    expires_at_unix_ms, format, bundle_length, ephemeral_public_key, content_nonce,
    content_digest, wrap_nonce, wrapped_key, sender_signature, envelope_digest, blob_name,
    ciphertext_length, state, revision, claim_device_id, claim_attempt_id, claim_token_hash,
    claimed_at_unix_ms, claim_deadline_unix_ms, receipt_applied_at_unix_ms, receipt_signature,
    terminal_at_utc, payload_deleted_at_utc, created_at_utc, updated_at_utc
FROM contact_clipboard_offers;

DROP TABLE contact_clipboard_offers;
ALTER TABLE contact_clipboard_offers_v86 RENAME TO contact_clipboard_offers;

CREATE INDEX IF NOT EXISTS idx_contact_clipboard_offers_sender
    ON contact_clipboard_offers(relay_domain, sender_user_id, created_at_unix_ms, offer_id);
CREATE INDEX IF NOT EXISTS idx_contact_clipboard_offers_recipient
    ON contact_clipboard_offers(relay_domain, recipient_user_id, created_at_unix_ms, offer_id);
CREATE INDEX IF NOT EXISTS idx_contact_clipboard_offers_active_pair
    ON contact_clipboard_offers(relay_domain, sender_user_id, recipient_user_id, state, expires_at_unix_ms);
CREATE INDEX IF NOT EXISTS idx_contact_clipboard_offers_cleanup
    ON contact_clipboard_offers(state, expires_at_unix_ms, claim_deadline_unix_ms, payload_deleted_at_utc);");
        // Dropping the old table also drops the indexes defined on it, which is why the script
        // ends by recreating them under the same names on the renamed table.
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Nothing is reversed: after a downgrade the rebuilt table keeps format 3 and the wider
    /// ceilings.
    /// </summary>
    public Task DownAsync(System.Data.Common.DbConnection db)
    {
        return Task.CompletedTask;
    }
}
