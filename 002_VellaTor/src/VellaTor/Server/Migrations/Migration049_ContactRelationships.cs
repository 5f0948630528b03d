/*
 * Creates contact_relationships and contact_invitations with their indexes. When a legacy contacts
 * table exists, it then copies its rows into contact_relationships. The schema batch must run
 * first, because the backfill inserts into the new table and checks against it. DownAsync leaves
 * both tables and the copied rows in place.
 */
using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

public sealed class Migration049_ContactRelationships : IMigration
{
    public int Version => 49;
    public string Description => "contact relationships and contact invitations (contacts-v1)";

    public async Task UpAsync(DbConnection db)
    {
        await using var schema = db.CreateCommand();
        // A relationship runs in one direction. UNIQUE(owner_user_id, contact_user_id) allows both
        // (A, B) and (B, A) but not the same pair twice, and the CHECK stops a user from listing
        // themselves. An invitation can name its recipient by user id or by normalized email, and
        // both may be NULL. Its idempotency_key must be unique when set, while any number of rows
        // may leave it NULL.
        schema.CommandText = DbDialect.Ddl("""
            CREATE TABLE IF NOT EXISTS contact_relationships (
                id                TEXT PRIMARY KEY,
                owner_user_id     TEXT NOT NULL,
                contact_user_id   TEXT NOT NULL,
                status            TEXT NOT NULL DEFAULT 'active',
                nickname          TEXT NULL,
                created_at_utc    TEXT NOT NULL,
                accepted_at_utc   TEXT NULL,
                removed_at_utc    TEXT NULL,
                blocked_at_utc    TEXT NULL,
                revision          INTEGER NOT NULL DEFAULT 1,
                UNIQUE(owner_user_id, contact_user_id),
                CHECK (status IN ('active', 'removed', 'blocked')),
                CHECK (owner_user_id <> contact_user_id)
            );
            CREATE INDEX IF NOT EXISTS idx_contact_relationships_owner_status
                ON contact_relationships(owner_user_id, status);
            CREATE INDEX IF NOT EXISTS idx_contact_relationships_contact_status
                ON contact_relationships(contact_user_id, status);

            CREATE TABLE IF NOT EXISTS contact_invitations (
                id                          TEXT PRIMARY KEY,
                inviter_user_id             TEXT NOT NULL,
                recipient_user_id           TEXT NULL,
                recipient_email_normalized  TEXT NULL,
                recipient_email_hash        TEXT NULL,
                secret_hash                 TEXT NULL,
                status                      TEXT NOT NULL DEFAULT 'pending',
                created_at_utc              TEXT NOT NULL,
                expires_at_utc              TEXT NULL,
                accepted_at_utc             TEXT NULL,
                declined_at_utc             TEXT NULL,
                revoked_at_utc              TEXT NULL,
                accepted_by_user_id         TEXT NULL,
                delivery_attempted_at_utc   TEXT NULL,
                idempotency_key             TEXT NULL UNIQUE,
                CHECK (status IN ('pending', 'accepted', 'declined', 'revoked', 'expired'))
            );
            CREATE INDEX IF NOT EXISTS idx_contact_invitations_inviter_status
                ON contact_invitations(inviter_user_id, status);
            CREATE INDEX IF NOT EXISTS idx_contact_invitations_recipient_status
                ON contact_invitations(recipient_user_id, status);
            CREATE INDEX IF NOT EXISTS idx_contact_invitations_email_status
                ON contact_invitations(recipient_email_normalized, status);
            """);
        await schema.ExecuteNonQueryAsync();

        // One-shot backfill: synthesize an `active` relationship for every
        // legacy contact that does not already have one. Existing pairs are
        // skipped, so a re-run after partial success is a no-op rather than
        // a conflict.
        var legacyExists = await DbDialect.TableExistsAsync(db, "contacts");
        if (!legacyExists)
        {
            // A database created without a contacts table has nothing to copy, so the migration
            // stops once the schema is in place.
            return;
        }

        await using var backfill = db.CreateCommand();
        // Only contacts not marked removed are copied, and self-contacts are left out because the
        // CHECK on owner_user_id <> contact_user_id would reject them. Each copy reuses the legacy
        // id, takes added_at_utc as both its creation and acceptance time, and starts at revision
        // 1. The nickname is carried over unchanged.
        backfill.CommandText = DbDialect.Ddl("""
            INSERT INTO contact_relationships (
                id, owner_user_id, contact_user_id, status, nickname,
                created_at_utc, accepted_at_utc, revision)
            SELECT c.id, c.owner_user_id, c.contact_user_id, 'active', c.nickname,
                   c.added_at_utc, c.added_at_utc, 1
            FROM contacts c
            WHERE c.removed_at_utc IS NULL
              AND c.owner_user_id <> c.contact_user_id
              AND NOT EXISTS (
                  SELECT 1 FROM contact_relationships r
                  WHERE r.owner_user_id = c.owner_user_id
                    AND r.contact_user_id = c.contact_user_id);
            """);
        await backfill.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
