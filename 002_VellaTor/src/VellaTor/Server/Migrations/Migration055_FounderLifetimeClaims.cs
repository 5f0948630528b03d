/*
 * Sets up Founder Lifetime bookkeeping in one batch, in this order: a counter table seeded with
 * its single row, a claims table holding at most one claim per user, a backfill that records each
 * existing founder_lifetime user as a granted claim, and a recount that derives both counters from
 * the claims. The seed and the backfill skip rows that conflict, so a rerun only refreshes the
 * counters from whatever claims exist by then.
 */
using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Durable, attributable Founder Lifetime inventory. A checkout reservation is no longer
/// the same event as inventory being consumed: Paddle confirms or withdraws it before the
/// capped offer is really gone.
/// </summary>
public sealed class Migration055_FounderLifetimeClaims : IMigration
{
    public int Version => 55;
    public string Description => "Founder lifetime reservations and fulfillment ledger";

    public async Task UpAsync(DbConnection db)
    {
        await using var command = db.CreateCommand();
        // The recount comes last so that it sees the backfilled rows. With three founder_lifetime
        // users and no earlier claims, granted_count becomes 3 and reserved_count 0. A backfilled
        // claim for user id u1 gets correlation_id legacy-founder-u1, price_id legacy, and
        // created_at_utc in every timestamp column. The UPDATE has no WHERE, so it rewrites every
        // inventory row, which after the seed is the row with id 1.
        command.CommandText = DbDialect.Ddl("""
            CREATE TABLE IF NOT EXISTS founder_lifetime_inventory (
                id INTEGER PRIMARY KEY,
                reserved_count INTEGER NOT NULL,
                granted_count INTEGER NOT NULL,
                updated_at TEXT NOT NULL
            );
            INSERT INTO founder_lifetime_inventory(id, reserved_count, granted_count, updated_at)
            VALUES (1, 0, 0, '1970-01-01T00:00:00.0000000Z')
            ON CONFLICT(id) DO NOTHING;

            CREATE TABLE IF NOT EXISTS founder_lifetime_claims (
                correlation_id TEXT PRIMARY KEY,
                user_id TEXT NOT NULL UNIQUE,
                price_id TEXT NOT NULL,
                status TEXT NOT NULL,
                reserved_at TEXT NOT NULL,
                expires_at TEXT NOT NULL,
                customer_id TEXT NULL,
                transaction_id TEXT NULL UNIQUE,
                granted_at TEXT NULL,
                revoked_at TEXT NULL,
                adjustment_id TEXT NULL,
                updated_at TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_founder_lifetime_claims_status_expiry
                ON founder_lifetime_claims(status, expires_at);

            INSERT INTO founder_lifetime_claims(
                correlation_id, user_id, price_id, status, reserved_at, expires_at,
                granted_at, updated_at)
            SELECT 'legacy-founder-' || id, id, 'legacy', 'granted', created_at_utc,
                   created_at_utc, created_at_utc, created_at_utc
            FROM users
            WHERE plan = 'founder_lifetime'
            ON CONFLICT(user_id) DO NOTHING;

            UPDATE founder_lifetime_inventory
            SET granted_count = (
                    SELECT COUNT(*) FROM founder_lifetime_claims WHERE status = 'granted'
                ),
                reserved_count = (
                    SELECT COUNT(*) FROM founder_lifetime_claims WHERE status = 'reserved'
                );
            """);
        await command.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
