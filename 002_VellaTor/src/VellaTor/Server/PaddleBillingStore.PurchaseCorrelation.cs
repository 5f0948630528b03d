/*
 * Links Paddle checkout correlations to Paddle customers, records gift orders, and recomputes a
 * user's plan from their Paddle subscriptions. All of this runs on one connection and transaction
 * that the caller supplies. TryLinkPurchaseCorrelationAsync checks a correlation row against the
 * catalog and binds the customer to the row's user. It marks the correlation consumed and, for
 * gift purchases, hands off to EnsureGiftOrderAsync. ReconcileCustomerEntitlementAsync reads the
 * linked user and filters that user's subscriptions. It picks the highest-priority plan, applies
 * Founder claims and scheduled-change grace, writes users.plan, and runs the Team transitions.
 * Every reader is disposed before the next command, so only one reader is open on the shared
 * connection at a time.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Quota;

namespace VellaTor.Server;

internal sealed partial class PaddleBillingStore
{
    /// <summary>
    /// Every rejection logs a telemetry notice and returns without throwing, so the caller's
    /// transaction keeps going. On success the customer is bound to the correlation's user, the
    /// correlation is marked consumed, and a gift order is created or advanced when the purpose is
    /// gift.
    /// </summary>
    private async Task TryLinkPurchaseCorrelationAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction transaction,
        string? correlationId,
        string priceId, string customerId,
        DateTimeOffset occurredAt, DateTimeOffset processedAt,
        string? transactionId = null, string? subscriptionId = null,
        string? transactionStatus = null)
    {
        // An event without a correlation has no checkout context to link, so nothing is written.
        if (string.IsNullOrWhiteSpace(correlationId))
        {
            return;
        }
        // The event's price must be in the catalog before any row is read, so an unlisted price
        // never reaches the customer upsert.
        if (_catalog.Resolve(priceId) is null)
        {
            Telemetry.CaptureNotice("Paddle event carried a checkout correlation with an unknown price", "billing", "paddle.price_not_allowlisted");
            return;
        }
        // The correlation id is the primary lookup key, and LIMIT 1 keeps the read to a single
        // row.
        var query = connection.CreateCommand();
        query.Transaction = transaction;
        query.CommandText = """
        SELECT user_id, environment, plan_id, billing_period, price_id, expires_at,
               linked_customer_id, purpose, aggregate_id
        FROM paddle_purchase_correlations
        WHERE correlation_id = @id
        LIMIT 1;
        """;
        query.AddParam("@id", correlationId);
        await using var reader = await query.ExecuteReaderAsync();
        // An unknown correlation writes nothing and is reported instead of failing the event.
        if (!await reader.ReadAsync())
        {
            await reader.DisposeAsync();
            Telemetry.CaptureNotice("Paddle event carried an unknown checkout correlation", "billing", "paddle.correlation_not_found");
            return;
        }
        var userId = reader.GetString(0);
        var environment = reader.GetString(1);
        var planId = reader.GetString(2);
        var billingPeriod = reader.GetString(3);
        var expectedPriceId = reader.GetString(4);
        // expires_at is stored as text, and a value that cannot be parsed throws out of this
        // method.
        var expiresAt = DateTimeOffset.Parse(reader.GetString(5));
        // A late link stays possible: Paddle routinely settles checkouts
        // minutes to hours after they start, so an absolute link window
        // would void genuine payments. The row stays bound to its first
        // customer, and the (price, plan) expectation below still
        // constrains what the event may claim.
        var linkedCustomerId = reader.IsDBNull(6) ? null : reader.GetString(6);
        // A NULL purpose is treated as "subscription", so such rows never create gift orders.
        var purpose = reader.IsDBNull(7) ? "subscription" : reader.GetString(7);
        var aggregateId = reader.IsDBNull(8) ? null : reader.GetString(8);
        // The reader is released here because the next commands run on the same connection.
        await reader.DisposeAsync();
        // There are four rejections: the environment differs from the catalog, the event price
        // differs from the stored price, the stored (plan, period, price, purpose) is not an exact
        // catalog tuple, or the row is already bound to a different customer. For example, a row
        // linked to customer A rejects an event from customer B, while a replay from A passes.
        if (!string.Equals(environment, _catalog.Environment, StringComparison.Ordinal) ||
            !string.Equals(priceId, expectedPriceId, StringComparison.Ordinal) ||
            !_catalog.IsExactCheckoutCorrelationTuple(planId, billingPeriod, expectedPriceId, purpose) ||
            (linkedCustomerId is not null && !string.Equals(linkedCustomerId, customerId, StringComparison.Ordinal)))
        {
            Telemetry.CaptureNotice("Paddle checkout correlation validation failed", "billing", "paddle.correlation_rejected");
            return;
        }
        // Only an unlinked row past its expiry is flagged, so replays after the first link stay
        // quiet. For example, with expiresAt 10:00, occurredAt 12:00 and no linked customer, a
        // notice is logged and linking continues.
        if (linkedCustomerId is null && occurredAt > expiresAt)
        {
            // Payment for this intended plan happened after the link window.
            // Recorded for the audit trail; the tuple checks above still hold.
            Telemetry.CaptureNotice(
                "Paddle checkout correlation was linked after it expired — payment honoured",
                "billing", "paddle.correlation_linked_late");
        }

        // This upsert inserts a new customer with this user. An existing customer keeps its
        // current user_id because COALESCE prefers the stored value. An erased customer
        // (erased_at_utc set) gets user_id NULL, so it is never re-bound.
        await ExecuteAsync(connection, transaction, """
        INSERT INTO paddle_customers(
            customer_id, email, user_id, occurred_at, updated_at, erased_at_utc)
        VALUES (@customer_id, NULL, @user_id, @occurred_at, @updated_at, NULL)
        ON CONFLICT(customer_id) DO UPDATE SET
            user_id = CASE
                WHEN paddle_customers.erased_at_utc IS NULL
                    THEN COALESCE(paddle_customers.user_id, excluded.user_id)
                ELSE NULL
            END,
            updated_at = excluded.updated_at;
        """, parameters =>
        {
            parameters("@customer_id", customerId);
            parameters("@user_id", userId);
            parameters("@occurred_at", occurredAt.UtcDateTime.ToString("O"));
            parameters("@updated_at", processedAt.UtcDateTime.ToString("O"));
        });
        // The stored user_id is read back to learn whether the upsert actually bound this user. A
        // customer owned by another user, or an erased customer whose user_id is now NULL, both
        // fail the comparison below.
        var customerCommand = connection.CreateCommand();
        customerCommand.Transaction = transaction;
        customerCommand.CommandText = "SELECT user_id FROM paddle_customers WHERE customer_id = @customer_id;";
        customerCommand.AddParam("@customer_id", customerId);
        var linkedUserId = (await customerCommand.ExecuteScalarAsync())?.ToString();
        // A mismatch stops before the correlation is marked, so the row stays unconsumed and
        // unlinked.
        if (!string.Equals(linkedUserId, userId, StringComparison.Ordinal))
        {
            Telemetry.CaptureNotice("Paddle customer is already linked to another VellaTor account", "billing", "paddle.customer_link_conflict");
            return;
        }
        // Idempotent link: once a correlation is bound to its customer, every
        // later transaction of that customer just finds it already consumed.
        await ExecuteAsync(connection, transaction, """
        UPDATE paddle_purchase_correlations
        SET linked_customer_id = @customer_id,
            transaction_id = COALESCE(@transaction_id, transaction_id),
            subscription_id = COALESCE(@subscription_id, subscription_id),
            consumed_at = COALESCE(consumed_at, @consumed_at),
            updated_at = @updated_at
        WHERE correlation_id = @id;
        """, parameters =>
        {
            // linked_customer_id can be overwritten only because the checks above allow it just
            // when it was NULL or already equal. NULL transaction or subscription ids keep the
            // stored values, and consumed_at keeps its first timestamp.
            parameters("@customer_id", customerId);
            parameters("@transaction_id", transactionId);
            parameters("@subscription_id", subscriptionId);
            parameters("@consumed_at", processedAt.UtcDateTime.ToString("O"));
            parameters("@updated_at", processedAt.UtcDateTime.ToString("O"));
            parameters("@id", correlationId);
        });
        // The gift order id is the row's aggregate_id, falling back to the correlation id when
        // that is NULL.
        if (purpose == "gift")
        {
            // Transaction incorporation is the only authority to fulfil or fail
            // a gift. The reusable Paddle link is merely an acquisition context.
            await EnsureGiftOrderAsync(
                connection, transaction, aggregateId ?? correlationId, userId,
                correlationId, expectedPriceId, transactionId,
                transactionStatus, processedAt);
        }
    }

    /// <summary>
    /// This is an update-then-insert keyed by correlation_id, so repeated transaction events move
    /// one gift order forward instead of creating new ones.
    /// </summary>
    private static async Task EnsureGiftOrderAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction transaction,
        string giftOrderId, string purchaserUserId,
        string correlationId, string priceId, string? transactionId,
        string? transactionStatus,
        DateTimeOffset processedAt)
    {
        // Provider statuses are trimmed and lowercased before mapping. For example, " Completed "
        // becomes "completed" and then "paid", "past_due" maps to "payment_failed", and null or
        // any unlisted value maps to "pending_payment".
        var normalizedTransactionStatus = transactionStatus?.Trim()
            .ToLowerInvariant();
        var status = normalizedTransactionStatus switch
        {
            "completed" or "paid" or "billed" => "paid",
            "canceled" or "payment_failed" or "past_due" => "payment_failed",
            _ => "pending_payment"
        };
        // "paid" is sticky: a later non-paid status leaves a paid order paid, and paid_at_utc is
        // set only once. The first purchaser is kept and a NULL transaction id leaves the stored
        // one, but price_id is always overwritten. The returned count says whether a row existed.
        var rows = await ExecuteAsync(connection, transaction, """
        UPDATE gift_orders
        SET purchaser_user_id = COALESCE(purchaser_user_id, @purchaser_user_id),
            price_id = @price_id,
            transaction_id = COALESCE(@transaction_id, transaction_id),
            status = CASE
                WHEN status = 'paid' AND @status <> 'paid' THEN status
                ELSE @status
            END,
            paid_at_utc = CASE
                WHEN @status = 'paid' THEN COALESCE(paid_at_utc, @updated_at)
                ELSE paid_at_utc
            END,
            updated_at_utc = @updated_at
        WHERE correlation_id = @correlation_id;
        """, parameters =>
        {
            parameters("@purchaser_user_id", purchaserUserId);
            parameters("@price_id", priceId);
            parameters("@transaction_id", transactionId);
            parameters("@status", status);
            parameters("@updated_at", processedAt.UtcDateTime.ToString("O"));
            parameters("@correlation_id", correlationId);
        });
        // A non-zero affected count means an existing order was advanced and no insert is needed.
        if (rows != 0)
        {
            return;
        }
        // No order carries this correlation yet. ON CONFLICT DO NOTHING turns a clash on any
        // unique constraint, such as an existing gift_order_id, into a silent no-op instead of an
        // error.
        await ExecuteAsync(connection, transaction, """
        INSERT INTO gift_orders(
            gift_order_id, purchaser_user_id, price_id, status, correlation_id,
            transaction_id, created_at_utc, paid_at_utc, updated_at_utc)
        VALUES (@gift_order_id, @purchaser_user_id, @price_id, @status, @correlation_id,
                @transaction_id, @created_at, @paid_at, @updated_at)
        ON CONFLICT DO NOTHING;
        """, parameters =>
        {
            parameters("@gift_order_id", giftOrderId);
            parameters("@purchaser_user_id", purchaserUserId);
            parameters("@price_id", priceId);
            parameters("@status", status);
            parameters("@correlation_id", correlationId);
            parameters("@transaction_id", transactionId);
            parameters("@created_at", processedAt.UtcDateTime.ToString("O"));
            // paid_at is filled only when the first status is already paid, which matches the CASE
            // in the update.
            parameters("@paid_at", status == "paid" ? processedAt.UtcDateTime.ToString("O") : null);
            parameters("@updated_at", processedAt.UtcDateTime.ToString("O"));
        });
    }

    /// <summary>
    /// Returns the (old, new) plan transition only when users.plan is actually rewritten. It
    /// returns null when the customer is unlinked, the plan is unchanged, a claimless Founder plan
    /// is protected, the current plan is not Paddle-billed, or the Team gate refuses.
    /// </summary>
    private static async Task<PaddleEntitlementTransition?> ReconcileCustomerEntitlementAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction transaction,
        string customerId, PaddleCatalog catalog, DateTimeOffset processedAt,
        bool reportUnlinkedCustomer)
    {
        // The LEFT JOIN yields a NULL plan when the linked user row is missing, and COALESCE reads
        // a missing quota override as 0.
        var query = connection.CreateCommand();
        query.Transaction = transaction;
        query.CommandText = """
        SELECT c.user_id, u.plan,
               COALESCE(u.relay_quota_bytes, 0)
        FROM paddle_customers c
        LEFT JOIN users u ON u.id = c.user_id
        WHERE c.customer_id = @customer_id;
        """;
        query.AddParam("@customer_id", customerId);
        await using var reader = await query.ExecuteReaderAsync();
        // Both a missing customer row and a NULL user_id (never linked, or erased) end
        // reconciliation here.
        if (!await reader.ReadAsync() || reader.IsDBNull(0))
        {
            await reader.DisposeAsync();
            // The flag lets callers suppress the notice on paths where an unlinked customer is
            // expected.
            if (reportUnlinkedCustomer)
            {
                // A provider event dead end: VellaTor can no longer act on this
                // subscription change, so the captured event cannot look handled.
                // A GDPR erasure deliberately unlinks the customer, so the late
                // webhooks for that withdrawn subscriptions are expected and
                // must not read as operational failures.
                Telemetry.CaptureNotice("Paddle customer is not linked to any VellaTor user — entitlement cannot be applied", "billing", "paddle.customer_unlinked");
            }
            return null;
        }
        var userId = reader.GetString(0);
        var currentPlan = PlanEntitlements.Normalize(reader.IsDBNull(1) ? null : reader.GetString(1));
        var currentQuotaOverride = reader.IsDBNull(2) ? 0L : reader.GetInt64(2);
        await reader.DisposeAsync();
        // Paddle emits `canceled` on failed renewals and several payloads can
        // carry a stale status. The linked correlation's commercial contract
        // must match subscription identity, price identity and the event.
        var subscriptionsCommand = connection.CreateCommand();
        subscriptionsCommand.Transaction = transaction;
        // Each row is a subscription of any customer linked to this user, newest first. It is
        // paired with the most recent correlation for that subscription and user.
        // provider_price_authorized says whether a live or applied plan change targets the current
        // price. fully_reversed is set when an approved full refund or chargeback hits the latest
        // completed transaction, or when no completed transaction exists, and no later matching
        // reversal undid it.
        subscriptionsCommand.CommandText = """
        SELECT s.subscription_id, s.status, s.price_id,
               purchase_correlation.correlation_id,
               purchase_correlation.environment,
               purchase_correlation.plan_id,
               purchase_correlation.billing_period,
               purchase_correlation.price_id,
               purchase_correlation.purpose,
               CASE WHEN EXISTS (
                   SELECT 1 FROM paddle_plan_changes authorized_change
                   WHERE authorized_change.subscription_id = s.subscription_id
                     AND authorized_change.user_id = linked_customer.user_id
                     AND authorized_change.target_price_id = s.price_id
                     AND authorized_change.status IN (
                         'pending', 'processing', 'paddle_applied', 'immediate_authorized',
                         'entitlement_processing', 'applied')
               ) THEN 1 ELSE 0 END AS provider_price_authorized,
               CASE WHEN EXISTS (
            SELECT 1 FROM paddle_adjustments a
            WHERE a.subscription_id = s.subscription_id
              AND a.status = 'approved'
              AND a.adjustment_type = 'full'
              AND a.action IN ('refund', 'chargeback')
              AND (
                  NOT EXISTS (
                      SELECT 1
                      FROM paddle_transactions completed
                      WHERE completed.subscription_id = s.subscription_id
                        AND completed.status = 'completed'
                  )
                  OR a.transaction_id = (
                      SELECT latest.transaction_id
                      FROM paddle_transactions latest
                      WHERE latest.subscription_id = s.subscription_id
                        AND latest.status = 'completed'
                      ORDER BY latest.occurred_at DESC, latest.transaction_id DESC
                      LIMIT 1
                  )
              )
              AND NOT EXISTS (
                  SELECT 1 FROM paddle_adjustments reversal
                  WHERE reversal.transaction_id = a.transaction_id
                    AND reversal.status = 'approved'
                    AND reversal.adjustment_type = 'full'
                    AND (
                        (a.action = 'refund' AND reversal.action = 'credit_reverse')
                        OR (a.action = 'chargeback' AND reversal.action = 'chargeback_reverse')
                    )
                    AND reversal.occurred_at > a.occurred_at
              )
        ) THEN 1 ELSE 0 END AS fully_reversed
        FROM paddle_subscriptions s
        INNER JOIN paddle_customers linked_customer
            ON linked_customer.customer_id = s.customer_id
        LEFT JOIN paddle_purchase_correlations purchase_correlation
            ON purchase_correlation.correlation_id = (
                SELECT candidate.correlation_id
                FROM paddle_purchase_correlations candidate
                WHERE candidate.subscription_id = s.subscription_id
                  AND candidate.user_id = linked_customer.user_id
                ORDER BY candidate.created_at DESC, candidate.correlation_id DESC
                LIMIT 1
            )
        WHERE linked_customer.user_id = @user_id
        ORDER BY s.occurred_at DESC, s.subscription_id DESC;
        """;
        subscriptionsCommand.AddParam("@user_id", userId);
        // authorizedSubscriptions feeds the grace check, immediateRecoverySubscriptions holds only
        // correlation-matched ones for the finalize step, and subscriptionCandidates drives plan
        // selection.
        var authorizedSubscriptions = new Dictionary<string, (string PlanId, string PriceId)>(StringComparer.Ordinal);
        var immediateRecoverySubscriptions = new Dictionary<string, (string PlanId, string BillingPeriod, string PriceId)>(StringComparer.Ordinal);
        var subscriptionCandidates = new List<(string SubscriptionId, string PlanId)>();
        await using (var subscriptions = await subscriptionsCommand.ExecuteReaderAsync())
        {
            while (await subscriptions.ReadAsync())
            {
                var status = subscriptions.GetString(1);
                var priceId = subscriptions.IsDBNull(2) ? null : subscriptions.GetString(2);
                var hasCorrelation = !subscriptions.IsDBNull(3);
                // A match needs the catalog environment, purpose "subscription" and an exact
                // catalog tuple, so a gift correlation never matches here.
                var correlationMatches = hasCorrelation &&
                    string.Equals(subscriptions.GetString(4), catalog.Environment, StringComparison.Ordinal) &&
                    string.Equals(subscriptions.GetString(8), "subscription", StringComparison.Ordinal) &&
                    catalog.IsExactCheckoutCorrelationTuple(
                        subscriptions.GetString(5), subscriptions.GetString(6),
                        subscriptions.GetString(7), subscriptions.GetString(8));
                // An uncorrelated subscription passes. A correlated one passes when its current
                // price equals the correlation's price or a plan-change row authorizes the new
                // price. For example, a correlated monthly Pro subscription moved to another price
                // without any plan-change row is skipped.
                var providerPriceAuthorized = !hasCorrelation ||
                    string.Equals(priceId, subscriptions.GetString(7), StringComparison.Ordinal) ||
                    subscriptions.GetI32(9) == 1;
                var fullyReversed = subscriptions.GetI32(10) == 1;
                var resolvedPrice = catalog.Resolve(priceId);
                var planId = resolvedPrice?.PlanId;
                // This skips prices that are not subscription prices in the catalog, including
                // unknown ones whose Purpose is null, and correlated subscriptions whose
                // correlation fails validation.
                if (resolvedPrice?.Purpose != "subscription" || (hasCorrelation && !correlationMatches)) continue;
                // A Team plan grants only with a valid correlation, so an uncorrelated Team
                // subscription never counts.
                if (planId?.StartsWith("team_", StringComparison.Ordinal) == true && !correlationMatches) continue;
                // Must match GetPlan/EntitlementEnabled. A refunded subscription
                // that keeps status=active on the provider must not contribute
                // its plan, or the second-subscription downgrade below would
                // skip and the refunded plan would be served indefinitely.
                if (!providerPriceAuthorized || fullyReversed) continue;
                // Only active and trialing subscriptions contribute. If none remain, the plan
                // falls to free below.
                var active = status is "active" or "trialing";
                if (active && planId is not null)
                {
                    var sid = subscriptions.GetString(0);
                    authorizedSubscriptions[sid] = (planId, priceId!);
                    subscriptionCandidates.Add((sid, planId));
                    if (hasCorrelation && correlationMatches && resolvedPrice is not null)
                        immediateRecoverySubscriptions[sid] = (
                            resolvedPrice.PlanId, resolvedPrice.BillingPeriod, resolvedPrice.PriceId);
                }
            }
        }
        // Only correlation-matched active subscriptions are passed on, and this runs before the
        // plan is chosen.
        await FinalizeConfirmedImmediateAuthorizationAsync(
            connection, transaction, userId, immediateRecoverySubscriptions, processedAt);
        // A Team subscription is eligible only when exactly one distinct Team candidate exists.
        // For example, team_10 on A and team_20 on B remove both, leaving a Pro candidate or free.
        var unambiguousTeamCandidates = subscriptionCandidates
            .Where(c => c.PlanId.StartsWith("team_", StringComparison.Ordinal))
            .Distinct()
            .ToArray();
        // The highest PlanPriority wins, and the ordinal subscription id breaks ties, so the
        // choice does not depend on query row order.
        var sourceCandidates = subscriptionCandidates
            .Where(c => !c.PlanId.StartsWith("team_", StringComparison.Ordinal) ||
                        unambiguousTeamCandidates.Length == 1)
            .OrderByDescending(c => PlanPriority(c.PlanId))
            .ThenBy(c => c.SubscriptionId, StringComparer.Ordinal)
            .ToArray();
        // With no candidates, the default tuple gives a null PlanId and SubscriptionId, which
        // become free below.
        var selectedSource = sourceCandidates
            .FirstOrDefault();
        var subscribedPlan = selectedSource.PlanId;
        var subscribedSubscriptionId = selectedSource.SubscriptionId;
        // Re-check the granted Founder claim after every replay, so that a
        // subscription event never puts a Founder account back on a plan of
        // lower priority.
        var founderCommand = connection.CreateCommand();
        founderCommand.Transaction = transaction;
        founderCommand.CommandText = """
        SELECT 1
        FROM founder_lifetime_claims
        WHERE user_id = @user_id AND status = 'granted'
        LIMIT 1;
        """;
        founderCommand.AddParam("@user_id", userId);
        var founderClaimActive = await founderCommand.ExecuteScalarAsync() is not null;
        // A granted Founder claim lifts the plan only when Founder outranks the subscribed plan.
        if (founderClaimActive &&
            PlanPriority("founder_lifetime") > PlanPriority(subscribedPlan))
            subscribedPlan = "founder_lifetime";
        // A Founder user with no granted claim is demoted normally only if some claim row exists
        // in another status. With no claim row at all, nothing is written.
        if (currentPlan == "founder_lifetime" && !founderClaimActive)
        {
            // A Founder plan without any claim row was granted outside the
            // claim flow; a subscription event never takes it away.
            var noClaimCommand = connection.CreateCommand();
            noClaimCommand.Transaction = transaction;
            noClaimCommand.CommandText =
                "SELECT 1 FROM founder_lifetime_claims WHERE user_id = @user_id LIMIT 1;";
            noClaimCommand.AddParam("@user_id", userId);
            if (await noClaimCommand.ExecuteScalarAsync() is null)
                return null;
        }
        // Only these plans are Paddle-billed. Reconciliation must never touch an
        // operator-granted relay tier, whose Paddle subscription (if any) runs
        // alongside it and must neither overwrite the grant nor be overwritten.
        if (currentPlan is not ("free" or "pro"
            or "founder_lifetime" or "team_10" or "team_20"
            or "team_30"))
        {
            return null;
        }
        // An empty selection means free, so losing every qualifying subscription downgrades the
        // user.
        var plan = subscribedPlan ?? "free";
        var pendingChangeCommand = connection.CreateCommand();
        pendingChangeCommand.Transaction = transaction;
        // This reads the earliest still-future scheduled change in a live state that records a
        // source plan.
        pendingChangeCommand.CommandText = """
        SELECT source_plan_id, subscription_id, target_plan_id,
               target_billing_period, target_price_id
        FROM paddle_plan_changes
        WHERE user_id = @user_id
          AND status IN ('pending', 'processing', 'paddle_applied')
          AND effective_at_utc > @processed_at
          AND source_plan_id IS NOT NULL
        ORDER BY effective_at_utc
        LIMIT 1;
        """;
        pendingChangeCommand.AddParam("@user_id", userId);
        pendingChangeCommand.AddParam("@processed_at", processedAt.UtcDateTime.ToString("O"));
        string? gracePlan = null;
        string? graceSubscriptionId = null;
        await using (var subscriptions = await pendingChangeCommand.ExecuteReaderAsync())
        {
            if (await subscriptions.ReadAsync())
            {
                var source = subscriptions.IsDBNull(0)
                    ? null : PlanEntitlements.Normalize(subscriptions.GetString(0));
                var subscriptionId = subscriptions.IsDBNull(1) ? null : subscriptions.GetString(1);
                var target = PlanEntitlements.Normalize(subscriptions.GetString(2));
                var targetPeriod = subscriptions.GetString(3);
                var targetPriceId = subscriptions.GetString(4);
                var targetPrice = catalog.Resolve(targetPriceId);
                // Grace needs several things. The scheduled subscription must still be authorized
                // and active. The target price must resolve to exactly the target plan and period.
                // The active plan must equal the source, or already be the target plan on the
                // target price. For a Team source, no other Team candidate may exist. For example,
                // with pro to free scheduled at period end, a still-Pro subscription keeps Pro
                // until effective_at.
                if (subscriptionId is not null && source is not null &&
                    authorizedSubscriptions.TryGetValue(subscriptionId, out var active) &&
                    targetPrice?.Purpose == "subscription" &&
                    string.Equals(
                        targetPrice.PlanId, target, StringComparison.Ordinal) &&
                    string.Equals(
                        targetPrice.BillingPeriod, targetPeriod, StringComparison.Ordinal) &&
                    // A schedule may only let the exact planning source hold the
                    // account through its immediately effective period. This makes
                    // every schedule idempotent and prevents a foreign provider
                    // subscription from inheriting across account-level sources.
                    (string.Equals(active.PlanId, source, StringComparison.Ordinal) ||
                     (string.Equals(active.PlanId, target, StringComparison.Ordinal) &&
                      string.Equals(active.PriceId, targetPriceId,
                          StringComparison.Ordinal))) &&
                    // A Team schedule has one signed source. If another Team
                    // subscription exists, never let the schedule's surviving grace
                    // period bless the arbitrary higher/newer source candidate.
                    (!source.StartsWith("team_", StringComparison.Ordinal) ||
                     !subscriptionCandidates.Any(candidate =>
                         candidate.PlanId.StartsWith("team_", StringComparison.Ordinal) &&
                         !string.Equals(candidate.SubscriptionId, subscriptionId,
                             StringComparison.Ordinal))))
                {
                    gracePlan = source;
                    graceSubscriptionId = subscriptionId;
                }
            }
        }
        // Grace can only raise the plan, never lower it. When it wins, its subscription becomes
        // the source for the Team steps.
        if (!string.IsNullOrWhiteSpace(gracePlan) &&
            PlanPriority(gracePlan) > PlanPriority(plan))
        {
            plan = PlanEntitlements.Normalize(gracePlan);
            subscribedSubscriptionId = graceSubscriptionId;
        }
        // When the Team gate refuses, nothing is written and no transition is reported.
        if (plan.StartsWith("team_", StringComparison.Ordinal) &&
            !await CanApplyLegacyTeamTransitionAsync(
                connection, transaction, userId,
                subscribedSubscriptionId))
        {
            return null;
        }
        // For an unchanged plan, only Team assignments are refreshed, and no transition is
        // returned.
        if (string.Equals(plan, currentPlan, StringComparison.Ordinal))
        {
            if (plan.StartsWith("team_", StringComparison.Ordinal))
            {
                await ApplyLegacyTeamAssignmentTransitionAsync(
                    connection, transaction, userId, plan,
                    processedAt, subscribedSubscriptionId);
            }
            return null;
        }
        // The override is cleared by the update below on every plan change, and this notice
        // records the amount that was lost.
        if (currentQuotaOverride > 0)
        {
            // The operator grants explicit quota overrides for one-off support
            // cases. The plan change supersedes it, and leaving it in place would
            // silently mask the plan's own quota for the rest of the account's
            // life. Logged loudly rather than silently because a genuine
            // operator exception, if one exists, should be re-granted
            // deliberately after the transition.
            Telemetry.CaptureNotice(
                $"Paddle plan change {currentPlan} -> {plan} cleared a relay quota override of " +
                $"{currentQuotaOverride} bytes; the plan's own quota now applies. " +
                "Re-issue the grant explicitly if it was meant to survive.",
                "billing", "relay-quota-override-cleared-on-plan-change");
        }
        // The plan write and the quota reset happen together, so the new plan's own quota applies
        // at once.
        await ExecuteAsync(connection, transaction,
            "UPDATE users SET plan = @plan, relay_quota_bytes = 0 WHERE id = @user_id;",
            parameters =>
            {
                parameters("@plan", plan);
                parameters("@user_id", userId);
            });
        // A shared Pro/Team source with a Team image can trigger either side:
        // a new overlap must resolve, a cleared schedule must restore Team
        // entitlements, and a remaining legacy Pro row must retire with Team.
        var allowTeamTransition = await CanApplyLegacyTeamTransitionAsync(
            connection, transaction, userId,
            plan.StartsWith("team_", StringComparison.Ordinal) ? subscribedSubscriptionId : null);
        // The subscription id is passed only when the new plan is a Team plan. A move away from
        // Team checks the gate with null.
        if (allowTeamTransition)
        {
            await TeamWorkspaceStore.ApplyPlanTransitionAsync(
                connection, transaction, userId, plan, processedAt,
                true);
            await ApplyLegacyTeamAssignmentTransitionAsync(connection, transaction, userId, plan, processedAt,
                subscribedSubscriptionId);
        }

        // The transition is reported only after users.plan was rewritten to a plan that differs
        // from the stored one.
        return new PaddleEntitlementTransition(currentPlan, plan);
    }
}
