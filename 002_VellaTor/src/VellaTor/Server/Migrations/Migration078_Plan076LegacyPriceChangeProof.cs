/*
 * Records subscription price changes made before a one-time rollout cutoff as already-applied plan
 * changes, then runs Migration077's step with the same catalog. UpAsync first creates a one-row
 * cutoff table and stores the current UTC time there only if no row exists yet, so every later run
 * keeps the first boundary. Without a catalog it stops at that point. With one, it reads all
 * candidate subscriptions into memory, keeps those whose current price resolves to a subscription
 * price and whose latest purchase correlation matches the catalog exactly, and inserts one
 * 'applied' paddle_plan_changes row per kept subscription. Only after those inserts does
 * Migration077 run.
 */
using VellaTor.Core.Data;
using VellaTor.Server.Data;
using VellaTor.Server.Services;

namespace VellaTor.Server.Migrations;

public sealed class Migration078_Plan076LegacyPriceChangeProof
    : IMigration
{
    /// <summary>
    /// Null when the public constructor is used. In that case UpAsync writes only the cutoff table
    /// and row, and skips both the scan and Migration077.
    /// </summary>
    private readonly PaddleCatalog? _catalog;

    /// <summary>
    /// Leaves _catalog null, so UpAsync returns right after the cutoff row is captured.
    /// </summary>
    public Migration078_Plan076LegacyPriceChangeProof() { }

    /// <summary>
    /// The catalog supplied here is what enables the price-evidence scan and the chained
    /// Migration077 call.
    /// </summary>
    internal Migration078_Plan076LegacyPriceChangeProof(PaddleCatalog catalog)
    {
        _catalog = catalog;
    }

    public int Version => 78;

    public string Description =>
        "Preserve pre-Plan-076 authorized provider price changes";

    public async Task UpAsync(System.Data.Common.DbConnection db)
    {
        await using var schema = db.CreateCommand();
        // IF NOT EXISTS makes a repeated run leave the existing cutoff table and its row
        // untouched.
        schema.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS plan076_legacy_price_change_cutoff (
    singleton_id INTEGER PRIMARY KEY,
    captured_at_utc TEXT NOT NULL
);");
        await schema.ExecuteNonQueryAsync();

        // The first upgrade to reach here captures the single rollout boundary.
        // Keeping it in one immutable row makes future deploys deterministic
        // without replaying all history as "new" evidence.
        await using var captureCutoff = db.CreateCommand();
        // Because singleton_id is fixed at 1 and conflicts do nothing, a second run inserts
        // nothing and the first captured time stays in place.
        captureCutoff.CommandText = @"INSERT INTO plan076_legacy_price_change_cutoff(singleton_id, captured_at_utc)
VALUES (1, @captured_at)
ON CONFLICT(singleton_id) DO NOTHING;";
        // Stored as an ISO 8601 round-trip string. The candidate query compares it in SQL against
        // subscription.updated_at.
        captureCutoff.AddParam("@captured_at", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
        await captureCutoff.ExecuteNonQueryAsync();

        // The scanner intentionally matches only a conservative legacy
        // provenance tuple.
        if (_catalog is null) return;

        await using var candidates = db.CreateCommand();
        // Column order fixes the reader ordinals used below: 0 subscription, 1 user, 2 current
        // price, 3 updated_at, and 4–8 the correlation's environment, plan, period, price and
        // purpose. The CROSS JOIN copies the single cutoff row onto every subscription row. The
        // correlated subquery keeps only the newest correlation for the same subscription and
        // user, ordered by created_at and then correlation_id, so each subscription yields at most
        // one row. The final NOT EXISTS drops a subscription when an approved full refund or
        // chargeback hits its latest completed transaction, or the subscription has no completed
        // transaction at all. That exclusion is lifted when a later approved full reversal of the
        // matching kind exists for the same transaction.
        candidates.CommandText = @"SELECT subscription.subscription_id,
       customer.user_id,
       subscription.price_id,
       subscription.updated_at,
       correlation.environment,
       correlation.plan_id,
       correlation.billing_period,
       correlation.price_id,
       correlation.purpose
FROM paddle_subscriptions subscription
CROSS JOIN plan076_legacy_price_change_cutoff rollout
INNER JOIN paddle_customers customer
    ON customer.customer_id = subscription.customer_id
INNER JOIN paddle_purchase_correlations correlation
    ON correlation.subscription_id = subscription.subscription_id
   AND correlation.user_id = customer.user_id
   AND correlation.correlation_id = (
       SELECT latest.correlation_id
       FROM paddle_purchase_correlations latest
       WHERE latest.subscription_id = subscription.subscription_id
         AND latest.user_id = customer.user_id
       ORDER BY latest.created_at DESC, latest.correlation_id DESC
       LIMIT 1
   )
WHERE customer.user_id IS NOT NULL
  AND subscription.status IN ('active', 'trialing', 'past_due')
  AND subscription.price_id IS NOT NULL
  AND subscription.price_id <> correlation.price_id
  AND subscription.updated_at <= rollout.captured_at_utc
  AND NOT EXISTS (
      SELECT 1 FROM paddle_adjustments adjustment
      WHERE adjustment.subscription_id = subscription.subscription_id
        AND adjustment.status = 'approved'
        AND adjustment.adjustment_type = 'full'
        AND adjustment.action IN ('refund', 'chargeback')
        AND (
            NOT EXISTS (
                SELECT 1 FROM paddle_transactions completed
                WHERE completed.subscription_id = subscription.subscription_id
                  AND completed.status = 'completed'
            )
            OR adjustment.transaction_id = (
                SELECT latest_transaction.transaction_id
                FROM paddle_transactions latest_transaction
                WHERE latest_transaction.subscription_id = subscription.subscription_id
                  AND latest_transaction.status = 'completed'
                ORDER BY latest_transaction.occurred_at DESC,
                         latest_transaction.transaction_id DESC
                LIMIT 1
            )
        )
        AND NOT EXISTS (
            SELECT 1 FROM paddle_adjustments reversal
            WHERE reversal.transaction_id = adjustment.transaction_id
              AND reversal.status = 'approved'
              AND reversal.adjustment_type = 'full'
              AND ((adjustment.action = 'refund' AND reversal.action = 'credit_reverse')
                OR (adjustment.action = 'chargeback' AND reversal.action = 'chargeback_reverse'))
              AND reversal.occurred_at > adjustment.occurred_at
        )
  );";

        // Rows are buffered here so the reader is disposed before any insert command runs on the
        // same connection.
        var legacyProofs = new List<(
            string SubscriptionId,
            string UserId,
            string SourcePlanId,
            string TargetPlanId,
            string BillingPeriod,
            string TargetPriceId,
            string Timestamp)>();
        await using (var reader = await candidates.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                // Ordinal 2 is the subscription's current price, which becomes the target of the
                // recorded change.
                var observedTarget = reader.GetString(2);
                var resolved = _catalog.Resolve(observedTarget);
                // A null resolution or a non-subscription purpose skips the row. Past this check,
                // resolved is non-null.
                if (resolved?.Purpose != "subscription") continue;
                // All three conditions must hold: the correlation's environment equals the
                // catalog's, its purpose is exactly "subscription", and the plan, period, price
                // and purpose tuple at ordinals 5–8 passes the catalog's exact-tuple check.
                var provenanceMatches =
                    string.Equals(
                        reader.GetString(4), _catalog.Environment, StringComparison.Ordinal) &&
                    string.Equals(
                        reader.GetString(8), "subscription", StringComparison.Ordinal) &&
                    _catalog.IsExactCheckoutCorrelationTuple(
                        reader.GetString(5), reader.GetString(6),
                        reader.GetString(7), reader.GetString(8));
                if (!provenanceMatches) continue;
                // The source plan comes from the correlation, which is the plan originally checked
                // out. The target plan and billing period come from the catalog's resolution of
                // the current price.
                var sourcePlanId = reader.GetString(5);
                legacyProofs.Add((
                    SubscriptionId: reader.GetString(0),
                    UserId: reader.GetString(1),
                    SourcePlanId: sourcePlanId,
                    TargetPlanId: resolved.PlanId,
                    BillingPeriod: resolved.BillingPeriod,
                    TargetPriceId: observedTarget,
                    Timestamp: reader.GetString(3)));
            }
        }

        foreach (var proof in legacyProofs)
        {
            await using var insert = db.CreateCommand();
            // All four timestamp columns, including next_attempt_at_utc, take the subscription's
            // updated_at, and attempt_count starts at 0. The NOT EXISTS guard skips the insert
            // when the same subscription, user and target price already has a row in any listed
            // status. ON CONFLICT(id) turns a rerun with the same deterministic id into a no-op.
            insert.CommandText = @"INSERT INTO paddle_plan_changes(
    id, user_id, subscription_id, source_plan_id, target_plan_id,
    target_billing_period, target_price_id, effective_at_utc, status,
    attempt_count, next_attempt_at_utc, created_at_utc, updated_at_utc)
SELECT @id, @user_id, @subscription_id, @source_plan_id, @target_plan_id,
       @target_billing_period, @target_price_id, @timestamp, 'applied',
       0, @timestamp, @timestamp, @timestamp
WHERE NOT EXISTS (
    SELECT 1 FROM paddle_plan_changes existing
    WHERE existing.subscription_id = @subscription_id
      AND existing.user_id = @user_id
      AND existing.target_price_id = @target_price_id
      AND existing.status IN (
          'pending', 'processing', 'paddle_applied', 'entitlement_processing',
          'immediate_authorized', 'applied')
)
ON CONFLICT(id) DO NOTHING;";
            // For example, subscription "sub_1" gets the id "migration078-sub_1", which allows at
            // most one migration-made row per subscription.
            insert.AddParam("@id", $"migration078-{proof.SubscriptionId}");
            insert.AddParam("@user_id", proof.UserId);
            insert.AddParam("@subscription_id", proof.SubscriptionId);
            insert.AddParam("@source_plan_id", proof.SourcePlanId);
            insert.AddParam("@target_plan_id", proof.TargetPlanId);
            insert.AddParam("@target_billing_period", proof.BillingPeriod);
            insert.AddParam("@target_price_id", proof.TargetPriceId);
            insert.AddParam("@timestamp", proof.Timestamp);
            await insert.ExecuteNonQueryAsync();
        }

        // The ownership bridge runs only after this full price-evidence scan.
        await new Migration077_Plan076GenerationIntegrity(_catalog).UpAsync(db);
    }

    /// <summary>
    /// Does nothing, so the cutoff row and any inserted plan-change rows remain after a rollback.
    /// </summary>
    public Task DownAsync(System.Data.Common.DbConnection db) => Task.CompletedTask;
}
