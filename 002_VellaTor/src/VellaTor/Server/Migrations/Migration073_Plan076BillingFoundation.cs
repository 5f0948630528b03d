/*
 * Prepares storage for purpose-aware billing in two ordered steps. First it adds purpose, intent
 * and idempotency columns to paddle_purchase_correlations. Then one DDL batch indexes those
 * columns, creates the gift, team assignment, generation, capacity-hold and ledger tables, and
 * backfills assignments. The column step must come first because the batch indexes
 * idempotency_key, purpose and aggregate_id. The backfill reads team_workspace_members and
 * team_workspaces, so those tables must already exist.
 */
using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

public sealed class Migration073_Plan076BillingFoundation : IMigration
{
    public int Version => 73;
    public string Description =>
        "Plan 076 purpose-aware billing intents and entitlement sources";

    public async Task UpAsync(DbConnection db)
    {
        // Each tuple gives a table, a column and its SQL definition. The two NOT NULL columns
        // carry defaults ('subscription' and revision 1) so rows already in the table can take a
        // value; the other four are nullable.
        foreach (var (table, column, definition) in new[]
        {
            ("paddle_purchase_correlations", "purpose",
                "TEXT NOT NULL DEFAULT 'subscription'"),
            ("paddle_purchase_correlations", "intent_id", "TEXT NULL"),
            ("paddle_purchase_correlations", "intent_revision",
                "INTEGER NOT NULL DEFAULT 1"),
            ("paddle_purchase_correlations", "intent_digest", "TEXT NULL"),
            ("paddle_purchase_correlations", "aggregate_id", "TEXT NULL"),
            ("paddle_purchase_correlations", "idempotency_key", "TEXT NULL")
        })
        {
            // Called once per tuple in array order, and each call is awaited before the next.
            await MigrationRunner.AddColumnIfMissingAsync(
                db, table, column, definition);
        }

        await using var cmd = db.CreateCommand();
        // The unique intent index is partial and covers only rows whose idempotency_key is not
        // null. Older correlations, where the new column stays null, therefore never collide,
        // while two rows for one user with the same key are rejected. gift_claims and
        // gift_entitlement_grants each allow a single row per gift_order_id through UNIQUE.
        // team_capacity_holds includes status in its unique tuple, so one identity can hold one
        // row per status within a workspace generation. team_account_assignments is keyed by
        // user_id alone, which gives each user at most one assignment.
        cmd.CommandText = DbDialect.Ddl("""
            CREATE UNIQUE INDEX IF NOT EXISTS idx_paddle_purchase_correlations_intent
                ON paddle_purchase_correlations(user_id, idempotency_key)
                WHERE idempotency_key IS NOT NULL;
            CREATE INDEX IF NOT EXISTS idx_paddle_purchase_correlations_purpose
                ON paddle_purchase_correlations(purpose, aggregate_id, created_at);

            CREATE TABLE IF NOT EXISTS gift_orders (
                gift_order_id TEXT PRIMARY KEY,
                purchaser_user_id TEXT NULL,
                recipient_contact_hash TEXT NULL,
                delivery_contact_ref TEXT NULL,
                display_name_ref TEXT NULL,
                message_ref TEXT NULL,
                price_id TEXT NOT NULL,
                status TEXT NOT NULL,
                correlation_id TEXT NULL UNIQUE,
                transaction_id TEXT NULL UNIQUE,
                recovery_contact_ref TEXT NULL,
                created_at_utc TEXT NOT NULL,
                paid_at_utc TEXT NULL,
                revoked_at_utc TEXT NULL,
                updated_at_utc TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_gift_orders_purchaser
                ON gift_orders(purchaser_user_id, created_at_utc);
            CREATE INDEX IF NOT EXISTS idx_gift_orders_status
                ON gift_orders(status, updated_at_utc);

            CREATE TABLE IF NOT EXISTS gift_claims (
                claim_id TEXT PRIMARY KEY,
                gift_order_id TEXT NOT NULL UNIQUE,
                claim_version INTEGER NOT NULL,
                secret_hash TEXT NOT NULL,
                status TEXT NOT NULL,
                recipient_user_id TEXT NULL,
                redeemed_at_utc TEXT NULL,
                invalidated_at_utc TEXT NULL,
                created_at_utc TEXT NOT NULL,
                updated_at_utc TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_gift_claims_recipient
                ON gift_claims(recipient_user_id, status);

            CREATE TABLE IF NOT EXISTS gift_entitlement_grants (
                grant_id TEXT PRIMARY KEY,
                gift_order_id TEXT NOT NULL UNIQUE,
                claim_id TEXT NOT NULL,
                recipient_user_id TEXT NOT NULL,
                status TEXT NOT NULL,
                redeemed_at_utc TEXT NOT NULL,
                starts_at_utc TEXT NULL,
                ends_at_utc TEXT NULL,
                remaining_seconds INTEGER NULL,
                revoked_at_utc TEXT NULL,
                revoke_reason TEXT NULL,
                queue_position INTEGER NULL,
                created_at_utc TEXT NOT NULL,
                updated_at_utc TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_gift_grants_recipient_state
                ON gift_entitlement_grants(recipient_user_id, status,
                    starts_at_utc, queue_position);

            CREATE TABLE IF NOT EXISTS team_account_assignments (
                user_id TEXT PRIMARY KEY,
                workspace_id TEXT NOT NULL,
                generation_id TEXT NOT NULL,
                status TEXT NOT NULL,
                assigned_at_utc TEXT NOT NULL,
                released_at_utc TEXT NULL,
                updated_at_utc TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_team_account_assignments_workspace
                ON team_account_assignments(workspace_id, status);

            -- Existing managed Teams predate the assignment table. Backfill only an
            -- unambiguous single active membership; ambiguous legacy accounts fail closed
            -- until an operator-safe membership repair creates the authoritative row.
            INSERT INTO team_account_assignments(
                user_id, workspace_id, generation_id, status, assigned_at_utc, updated_at_utc)
            SELECT member.user_id,
                   MIN(member.workspace_id),
                   'legacy-generation-' || MIN(member.workspace_id),
                   'active',
                   MIN(COALESCE(member.joined_at_utc, member.updated_at_utc)),
                   MAX(member.updated_at_utc)
            FROM team_workspace_members member
            INNER JOIN team_workspaces workspace ON workspace.id = member.workspace_id
            WHERE member.status = 'active'
              AND workspace.status IN ('active', 'past_due_grace')
            GROUP BY member.user_id
            HAVING COUNT(*) = 1
            ON CONFLICT(user_id) DO NOTHING;

            CREATE TABLE IF NOT EXISTS team_workspace_generations (
                generation_id TEXT PRIMARY KEY,
                workspace_id TEXT NOT NULL,
                provider_subscription_id TEXT NULL,
                status TEXT NOT NULL,
                created_at_utc TEXT NOT NULL,
                closed_at_utc TEXT NULL,
                updated_at_utc TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_team_workspace_generations_workspace
                ON team_workspace_generations(workspace_id, status, created_at_utc);

            CREATE TABLE IF NOT EXISTS team_capacity_holds (
                hold_id TEXT PRIMARY KEY,
                workspace_id TEXT NOT NULL,
                generation_id TEXT NOT NULL,
                intent_id TEXT NOT NULL,
                identity_key TEXT NOT NULL,
                status TEXT NOT NULL,
                created_at_utc TEXT NOT NULL,
                expires_at_utc TEXT NOT NULL,
                released_at_utc TEXT NULL,
                UNIQUE(workspace_id, generation_id, identity_key, status)
            );
            CREATE INDEX IF NOT EXISTS idx_team_capacity_holds_intent
                ON team_capacity_holds(intent_id, status);

            CREATE TABLE IF NOT EXISTS team_billing_ledger (
                ledger_id TEXT PRIMARY KEY,
                workspace_id TEXT NOT NULL,
                generation_id TEXT NOT NULL,
                transaction_id TEXT NULL,
                adjustment_id TEXT NULL,
                period_start_utc TEXT NULL,
                period_end_utc TEXT NULL,
                amount TEXT NULL,
                currency_code TEXT NULL,
                status TEXT NOT NULL,
                created_at_utc TEXT NOT NULL,
                UNIQUE(generation_id, transaction_id, adjustment_id)
            );
            CREATE INDEX IF NOT EXISTS idx_team_billing_ledger_generation
                ON team_billing_ledger(workspace_id, generation_id, created_at_utc);
        """);
        // Running the batch also runs the backfill. It groups active memberships in active or
        // past_due_grace workspaces by user, and HAVING COUNT(*) = 1 keeps only users with exactly
        // one such membership. For example, a user active in workspaces w1 and w2 gets no row. A
        // user active only in w1 gets workspace w1 and generation 'legacy-generation-w1', and
        // assigned_at_utc comes from joined_at_utc, or from updated_at_utc when that is null. With
        // one row per group, MIN and MAX only pick that row's values. ON CONFLICT(user_id) DO
        // NOTHING keeps existing assignments.
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// DownAsync does nothing, so the added columns, tables and backfilled rows stay when stepping
    /// below 73.
    /// </summary>
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
