/*
 * Works out which plan a user is entitled to from their stored billing records, and answers
 * related lookups for checkout correlations, purchase conversions and linked customers.
 * ResolveEntitlementAsync runs five queries on one connection: recurring subscriptions, refunded
 * recurring subscriptions, founder claims, gift grants and team assignments. Each query adds
 * PaddleEntitlementSource records to a shared list. The list is then filtered through
 * IsEffectiveEntitlementSource and ranked by PlanPriority to pick an overall plan and a personal
 * plan. Every public method opens its own connection, and ParseOptionalTimestamp turns any
 * timestamp text that is not in canonical UTC form into null instead of throwing.
 */
using System.Data.Common;
using System.Globalization;
using System.Linq;
using VellaTor.Core.Data;
using VellaTor.Core.Quota;

namespace VellaTor.Server;

internal sealed partial class PaddleBillingStore
{
    /// <summary>
    /// Builds a snapshot holding the overall plan, the personal plan (team plans left out), every
    /// source found, and the queued gifts. The now argument only affects the gift time window and
    /// the team plan-change check. A user with no rows in any table gets "free" for both plans.
    /// </summary>
    internal async Task<PaddleEntitlementSnapshot> ResolveEntitlementAsync(
        string userId,
        DateTimeOffset now)
    {
        await using var connection = ServerDb.Create(_databasePath);
        await connection.OpenAsync();
        var sources = new List<PaddleEntitlementSource>();
        var recurringCommand = connection.CreateCommand();
        // Returns the user's active or trialing subscriptions, newest first. The WHERE clause
        // leaves out any subscription with an approved full refund or chargeback that has not been
        // reversed. Such an adjustment counts when it targets the latest completed transaction, or
        // when the subscription has no completed transaction at all. Column 5 repeats this test
        // with refund paired to credit_reverse and chargeback to chargeback_reverse; a value of 1
        // turns the source's status into "refunded".
        recurringCommand.CommandText =
@"SELECT s.subscription_id, c.user_id, s.status, s.price_id,
       s.current_period_ends_at,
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
INNER JOIN paddle_customers c ON c.customer_id = s.customer_id
WHERE c.user_id = @user_id
  AND s.status IN ('active', 'trialing')
  AND NOT EXISTS (
      SELECT 1
      FROM paddle_adjustments a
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
            SELECT 1
            FROM paddle_adjustments reversal
            WHERE reversal.transaction_id = a.transaction_id
              AND reversal.status = 'approved'
              AND reversal.adjustment_type = 'full'
              AND reversal.action IN ('chargeback_reverse', 'credit_reverse')
              AND reversal.occurred_at > a.occurred_at
        )
  )
ORDER BY s.occurred_at DESC, s.subscription_id DESC;";
        recurringCommand.AddParam("@user_id", userId);
        await using (var reader = await recurringCommand.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                // Only catalog prices with purpose "subscription" and a non-team plan count as
                // personal recurring entitlements. A price id that is null or unknown to the
                // catalog is skipped silently.
                var price = _catalog.Resolve(reader.IsDBNull(3) ? null : reader.GetString(3));
                if (price is not null && price.Purpose == "subscription" &&
                    !price.PlanId.StartsWith("team_", StringComparison.Ordinal))
                {
                    // Ordinal 4 is current_period_ends_at, stored as the source's end time; the
                    // start time is left null for recurring sources.
                    sources.Add(new PaddleEntitlementSource(
                        "recurring",
                        price.PlanId,
                        reader.GetString(0),
                        reader.GetI32(5) == 1 ? "refunded" : reader.GetString(2),
                        null,
                        ParseOptionalTimestamp(reader, 4)));
                }
            }
        }
        // Picks the same active or trialing subscriptions whose refund or chargeback test comes
        // out as 1. They are recorded as "refunded" so they appear in the snapshot but never count
        // as effective.
        var recurringReplacementCommand = connection.CreateCommand();
        recurringReplacementCommand.CommandText =
@"SELECT s.subscription_id, s.price_id, s.current_period_ends_at
FROM paddle_subscriptions s
INNER JOIN paddle_customers c ON c.customer_id = s.customer_id
WHERE c.user_id = @user_id
  AND s.status IN ('active', 'trialing')
  AND (CASE WHEN EXISTS (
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
) THEN 1 ELSE 0 END) = 1
ORDER BY s.occurred_at DESC, s.subscription_id DESC;";
        recurringReplacementCommand.AddParam("@user_id", userId);
        await using (var reader = await recurringReplacementCommand.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                var price = _catalog.Resolve(reader.IsDBNull(1) ? null : reader.GetString(1));
                if (price is not null && price.Purpose == "subscription" &&
                    !price.PlanId.StartsWith("team_", StringComparison.Ordinal))
                {
                    sources.Add(new PaddleEntitlementSource(
                        "recurring",
                        price.PlanId,
                        reader.GetString(0),
                        "refunded",
                        null,
                        ParseOptionalTimestamp(reader, 2)));
                }
            }
        }
        // At most one granted founder claim is read because of LIMIT 1. It becomes an "active"
        // source for the "founder_lifetime" plan, with granted_at as its start time and no end
        // time.
        var founderCommand = connection.CreateCommand();
        founderCommand.CommandText =
@"SELECT correlation_id, granted_at
FROM founder_lifetime_claims
WHERE user_id = @user_id AND status = 'granted'
LIMIT 1;";
        founderCommand.AddParam("@user_id", userId);
        await using (var reader = await founderCommand.ExecuteReaderAsync())
        {
            if (await reader.ReadAsync())
                sources.Add(new PaddleEntitlementSource("founder", "founder_lifetime",
                    reader.GetString(0), "active",
                    ParseOptionalTimestamp(reader, 1), null));
        }
        // Active grants come before queued ones, and queued grants are ordered by queue_position,
        // then redemption time, then grant id. Every gift maps to the "pro" plan.
        var giftCommand = connection.CreateCommand();
        giftCommand.CommandText =
@"SELECT grant_id, status, starts_at_utc, ends_at_utc, queue_position
FROM gift_entitlement_grants
WHERE recipient_user_id = @user_id
  AND status IN ('active', 'queued')
ORDER BY CASE WHEN status = 'active' THEN 0 ELSE 1 END,
         queue_position,
         redeemed_at_utc,
         grant_id;";
        giftCommand.AddParam("@user_id", userId);
        await using (var reader = await giftCommand.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                var startsAt = ParseOptionalTimestamp(reader, 2);
                var endsAt = ParseOptionalTimestamp(reader, 3);
                // A stored "active" grant is only live inside its window: the start is at or
                // before now and the end is after now. For example, a grant whose end equals now
                // exactly is no longer live, and a grant with a missing or unparseable timestamp
                // is never live.
                var activeNow = reader.GetString(1) == "active" &&
                                startsAt is not null && startsAt <= now &&
                                endsAt is not null && endsAt > now;
                // A grant marked active but outside its window is relabelled "inactive", so
                // IsEffectiveEntitlementSource rejects it. Queued grants keep the status "queued".
                var status = reader.GetString(1) == "active" && !activeNow ? "inactive" : reader.GetString(1);
                sources.Add(new PaddleEntitlementSource(
                    "gift",
                    "pro",
                    reader.GetString(0),
                    status,
                    startsAt,
                    endsAt,
                    reader.IsDBNull(4) ? null : reader.GetI32(4)));
            }
        }

        // Returns team assignments for the user that sit in a workspace with exactly one
        // non-closed generation. Column 2 becomes "billing_inactive" if the assignment, workspace
        // or generation has that status. Column 6 is non-null only when the subscription's
        // customer belongs to the workspace's billing owner. Column 7 flags a future scheduled
        // change from the workspace plan to the current price. Columns 8 to 13 come from the
        // owner's newest purchase correlation for the subscription. Column 14 flags any authorized
        // change to the current price, and column 15 is the same refund test used above.
        var teamCommand = connection.CreateCommand();
        teamCommand.CommandText =
@"    SELECT w.id, w.plan_id,
           CASE
               WHEN a.status = 'billing_inactive'
                 OR w.status = 'billing_inactive'
                 OR g.status = 'billing_inactive'
               THEN 'billing_inactive'
               ELSE w.status
           END,
           g.provider_subscription_id,
           s.status,
           s.price_id,
           provider_customer.user_id,
           CASE WHEN EXISTS (
               SELECT 1 FROM paddle_plan_changes plan_change
               WHERE plan_change.subscription_id = g.provider_subscription_id
                 AND plan_change.user_id = w.billing_owner_user_id
                 AND plan_change.source_plan_id = w.plan_id
                 AND plan_change.target_price_id = s.price_id
                 AND plan_change.status IN ('pending', 'processing', 'paddle_applied')
                 AND plan_change.effective_at_utc > @now
           ) THEN 1 ELSE 0 END,
           provider_correlation.correlation_id,
           provider_correlation.environment,
           provider_correlation.plan_id,
           provider_correlation.billing_period,
           provider_correlation.price_id,
           provider_correlation.purpose,
           CASE WHEN EXISTS (
               SELECT 1 FROM paddle_plan_changes authorized_change
               WHERE authorized_change.subscription_id = g.provider_subscription_id
                 AND authorized_change.user_id = w.billing_owner_user_id
                 AND authorized_change.target_price_id = s.price_id
                 AND authorized_change.status IN (
                     'pending', 'processing', 'paddle_applied', 'immediate_authorized',
                     'entitlement_processing', 'applied')
           ) THEN 1 ELSE 0 END,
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
    FROM team_account_assignments a
    INNER JOIN team_workspace_generations g
        ON g.generation_id = a.generation_id
       AND g.workspace_id = a.workspace_id
    INNER JOIN team_workspace_members m
        ON m.workspace_id = a.workspace_id AND m.user_id = a.user_id
    INNER JOIN team_workspaces w ON w.id = a.workspace_id
    LEFT JOIN paddle_subscriptions s
        ON s.subscription_id = g.provider_subscription_id
    LEFT JOIN paddle_customers provider_customer
        ON provider_customer.customer_id = s.customer_id
       AND provider_customer.user_id = w.billing_owner_user_id
    LEFT JOIN paddle_purchase_correlations provider_correlation
        ON provider_correlation.correlation_id = (
            SELECT candidate.correlation_id
            FROM paddle_purchase_correlations candidate
            WHERE candidate.subscription_id = g.provider_subscription_id
              AND candidate.user_id = w.billing_owner_user_id
            ORDER BY candidate.created_at DESC, candidate.correlation_id DESC
            LIMIT 1
        )
    WHERE a.user_id = @user_id
      AND a.status IN ('active', 'billing_inactive')
      AND g.status IN ('active', 'past_due_grace', 'billing_inactive')
      AND m.status = 'active'
      AND w.status IN ('active', 'past_due_grace', 'billing_inactive')
      AND 1 = (
          SELECT COUNT(*)
          FROM team_workspace_generations sibling
          WHERE sibling.workspace_id = w.id
            AND sibling.status <> 'closed'
      );";
        teamCommand.AddParam("@user_id", userId);
        // Passed as round-trip UTC text, so the effective_at_utc > @now test in SQL compares
        // strings.
        teamCommand.AddParam("@now", now.UtcDateTime.ToString("O"));
        await using (var reader = await teamCommand.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                var workspaceStatus = reader.GetString(2);
                var workspacePlan = PlanEntitlements.Normalize(reader.GetString(1));
                var workspacePrice = _catalog.Resolve(
                    reader.IsDBNull(5) ? null : reader.GetString(5));
                var subscriptionStatus = reader.IsDBNull(4) ? null : reader.GetString(4);
                // A past_due subscription still counts as present while the workspace is in its
                // past_due_grace period.
                var subscriptionExists = subscriptionStatus == "active" ||
                    subscriptionStatus == "trialing" ||
                    (workspaceStatus == "past_due_grace" && subscriptionStatus == "past_due");
                // Needs a correlation row whose environment matches the catalog, whose purpose is
                // "subscription", and whose plan, billing period, price and purpose form an exact
                // catalog tuple.
                var trustedProviderCorrelation =
                    !reader.IsDBNull(8) &&
                    string.Equals(reader.GetString(9), _catalog.Environment, StringComparison.Ordinal) &&
                    string.Equals(reader.GetString(13), "subscription",
                        StringComparison.Ordinal) &&
                    _catalog.IsExactCheckoutCorrelationTuple(
                        reader.GetString(10), reader.GetString(11), reader.GetString(12),
                        reader.GetString(13));
                // Passes when the subscription's current price equals the correlation's price (two
                // nulls also compare equal), or when an authorized plan change targets that price.
                var catalogMatches =
                    string.Equals(
                        reader.IsDBNull(5) ? null : reader.GetString(5),
                        reader.IsDBNull(12) ? null : reader.GetString(12),
                        StringComparison.Ordinal) ||
                    reader.GetI32(14) == 1;
                // Despite its name, priceMismatch is true only when every check holds. The
                // generation has a provider subscription, the subscription is present and owned by
                // the billing owner, and the correlation is trusted and matches. The subscription
                // is not fully reversed, and the current price resolves to a subscription price.
                // Finally, that price's plan equals the workspace plan, or a scheduled change to
                // it is pending.
                var priceMismatch =
                    !reader.IsDBNull(3) &&
                    subscriptionExists &&
                    !reader.IsDBNull(6) &&
                    trustedProviderCorrelation &&
                    catalogMatches &&
                    reader.GetI32(15) == 0 &&
                    workspacePrice?.Purpose == "subscription" &&
                    (string.Equals(
                         workspacePrice.PlanId,
                         workspacePlan,
                         StringComparison.Ordinal) ||
                     reader.GetI32(7) == 1);
                var eligibleStatus = workspaceStatus == "active" ||
                                     workspaceStatus == "past_due_grace";
                // Skips eligible rows that fail the checks. A billing_inactive row is still
                // recorded, but because its status is not effective it grants nothing.
                if (eligibleStatus && !priceMismatch) continue;
                sources.Add(new PaddleEntitlementSource(
                    "team",
                    workspacePlan,
                    reader.GetString(0),
                    workspaceStatus,
                    null,
                    null));
                // Only the first recorded team row is kept. The team query sets no row order, so
                // when several rows qualify, the database's row order decides which one is kept.
                break;
            }
        }

        // The effective source with the highest PlanPriority wins. Ties go to the ordinally
        // smallest Kind, in the order founder, gift, recurring, team. With no effective source the
        // plan is "free".
        var plan = sources
            .Where(IsEffectiveEntitlementSource)
            .OrderByDescending(source => PlanPriority(source.PlanId))
            .ThenBy(source => source.Kind, StringComparer.Ordinal)
            .FirstOrDefault()?.PlanId ?? "free";
        // Uses the same ranking as the overall plan, but leaves out team sources and any plan id
        // starting with "team_".
        var personalSource = sources
            .Where(source => source.Kind != "team" &&
                             !source.PlanId.StartsWith("team_", StringComparison.Ordinal) &&
                             IsEffectiveEntitlementSource(source))
            .OrderByDescending(source => PlanPriority(source.PlanId))
            .ThenBy(source => source.Kind, StringComparer.Ordinal)
            .FirstOrDefault();
        // A live team membership lifts a user with no personal entitlement to "pro" as their
        // personal plan. Any personal source takes precedence over this.
        var proOverlay = sources.Any(source =>
            source.Kind == "team" &&
            source.Status is "active" or "past_due_grace");
        var personalPlan = personalSource?.PlanId ?? (proOverlay ? "pro" : "free");
        return new PaddleEntitlementSnapshot(
            userId,
            PlanEntitlements.Normalize(plan),
            PlanEntitlements.Normalize(personalPlan),
            sources,
            sources.Where(source => source.Kind == "gift" && source.Status == "queued").ToArray());
    }

    /// <summary>
    /// Decides whether a source grants its plan. Recurring counts when active or trialing, gift and
    /// founder when active, and team when active or past_due_grace. Statuses such as "refunded",
    /// "inactive", "queued" and "billing_inactive" grant nothing, and neither does any unknown
    /// kind.
    /// </summary>
    static bool IsEffectiveEntitlementSource(PaddleEntitlementSource source) => source.Kind switch
    {
        "recurring" => source.Status is "active" or "trialing",
        "gift" => source.Status == "active",
        "team" => source.Status is "active" or "past_due_grace",
        "founder" => source.Status == "active",
        _ => false
    };

    /// <summary>
    /// Accepts only the exact text that a UTC DateTime produces with the "O" format, such as a
    /// value ending in "Z" with seven fractional digits. Surrounding whitespace is trimmed first. A
    /// "+00:00" suffix or fewer fractional digits fails the round-trip string comparison and yields
    /// null, as does unparseable text, so callers never see an exception from this method.
    /// </summary>
    static DateTimeOffset? ParseOptionalTimestamp(DbDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal))
            return null;
        var text = reader.GetString(ordinal).Trim();
        if (!DateTimeOffset.TryParseExact(text, "O", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var value) ||
            value.Offset != TimeSpan.Zero ||
            !string.Equals(text, value.UtcDateTime.ToString(
                "O", System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal))
            return null;
        return value.ToUniversalTime();
    }

    /// <summary>
    /// Returns the stored checkout correlation when it exists, has not been consumed and has not
    /// expired; otherwise it returns null. An expiry equal to now is still valid. A missing purpose
    /// defaults to "subscription" and a missing intent revision defaults to 1.
    /// </summary>
    internal async Task<PaddleCheckoutCorrelationValidation?> ValidateCheckoutCorrelationAsync(
        string correlationId,
        DateTimeOffset now)
    {
        await using var connection = ServerDb.Create(_databasePath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText =
@"SELECT environment, plan_id, billing_period, price_id, expires_at, purpose,
       intent_revision, intent_digest, aggregate_id
FROM paddle_purchase_correlations
WHERE correlation_id = @id
  AND consumed_at IS NULL
LIMIT 1;";
        command.AddParam("@id", correlationId);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
            return null;
        // DateTimeOffset.Parse runs here without an explicit culture and throws on malformed text,
        // so a bad expires_at value surfaces as an exception rather than as null.
        var expiresAt = DateTimeOffset.Parse(reader.GetString(4));
        if (expiresAt < now)
            return null;
        return new PaddleCheckoutCorrelationValidation(
            reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
            expiresAt,
            reader.IsDBNull(5) ? "subscription" : reader.GetString(5),
            reader.IsDBNull(6) ? 1 : reader.GetI32(6),
            reader.IsDBNull(7) ? null : reader.GetString(7),
            reader.IsDBNull(8) ? null : reader.GetString(8));
    }

    /// <summary>
    /// Reports whether a recent, catalog-consistent subscription checkout has turned into a
    /// completed transaction. Returns null when no row exists or when the correlation fails the
    /// catalog or age checks.
    /// </summary>
    internal async Task<PaddlePurchaseConversionStatus?> ResolvePurchaseConversionAsync(
        string correlationId,
        DateTimeOffset now,
        TimeSpan? lookupWindow = null)
    {
        await using var connection = ServerDb.Create(_databasePath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = ResolvePurchaseConversionSql;
        command.AddParam("@id", correlationId);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
            return null;
        var environment = reader.GetString(0);
        var planId = reader.GetString(1);
        var billingPeriod = reader.GetString(2);
        var priceId = reader.GetString(3);
        var purpose = reader.IsDBNull(4) ? "subscription" : reader.GetString(4);
        var createdAt = DateTimeOffset.Parse(
            reader.GetString(5),
            System.Globalization.CultureInfo.InvariantCulture);
        // Rejects a correlation created more than five minutes after now, as well as one older
        // than the window. With the default 24-hour window, a correlation created 25 hours ago
        // returns null, while one created 23 hours ago is checked for a transaction.
        var maxAge = lookupWindow ?? TimeSpan.FromHours(24);
        if (!string.Equals(environment, _catalog.Environment, StringComparison.Ordinal) ||
            purpose != "subscription" ||
            !_catalog.IsExactCheckoutCorrelationTuple(planId, billingPeriod, priceId, purpose) ||
            createdAt > now.AddMinutes(5) ||
            now - createdAt > maxAge)
            return null;
        var hasMatchingTransaction = !reader.IsDBNull(6);
        var transactionId = reader.IsDBNull(7) ? null : reader.GetString(7);
        var status = reader.IsDBNull(8) ? null : reader.GetString(8);
        var currencyCode = reader.IsDBNull(9)
            ? null
            : reader.GetString(9).Trim().ToUpperInvariant();
        var total = reader.IsDBNull(10) ? null : reader.GetString(10);
        var amount = ToMajorCurrencyUnits(total, currencyCode);
        // Completion needs a matching transaction row, a non-blank transaction id, the exact
        // status "completed" and an amount that parses. If any of these fails, the result still
        // carries the environment, but the transaction id, amount and currency are null.
        var completed = hasMatchingTransaction &&
                        !string.IsNullOrWhiteSpace(transactionId) &&
                        string.Equals(status, "completed", StringComparison.Ordinal) &&
                        amount is not null;
        return new PaddlePurchaseConversionStatus(
            environment,
            completed,
            completed ? transactionId : null,
            completed ? amount : null,
            completed ? currencyCode : null);
    }

    /// <summary>
    /// Converts an integer amount in minor units to major units. The currency must be exactly three
    /// uppercase ASCII letters. NumberStyles.None accepts plain digits only, so a sign, decimal
    /// point, whitespace or thousands separator makes the method return null.
    /// </summary>
    static decimal? ToMajorCurrencyUnits(string? total, string? currency)
    {
        if (currency is null || currency.Length != 3 ||
            currency.Any(character => character is < 'A' or > 'Z') ||
            !decimal.TryParse(
                total,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var amount))
            return null;
        // CLP, JPY, KRW and VND are divided by 1 and every other currency by 100. For example,
        // "1999" in USD gives 19.99, and "1500" in JPY stays 1500.
        var divisor = currency is "CLP" or "JPY" or "KRW" or "VND" ? 1m : 100m;
        return amount / divisor;
    }

    /// <summary>
    /// Lists the ids of every customer linked to a user, sorted by customer_id; unlinked customers
    /// are left out.
    /// </summary>
    internal async Task<IReadOnlyList<string>> GetLinkedCustomerIdsAsync()
    {
        await using var connection = ServerDb.Create(_databasePath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT customer_id FROM paddle_customers WHERE user_id IS NOT NULL ORDER BY customer_id;";
        var result = new List<string>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) result.Add(reader.GetString(0));
        return result;
    }

    /// <summary>
    /// Captures a subscription observation from the same database file this store uses.
    /// </summary>
    internal Task<PaddleSubscriptionObservation> CaptureSubscriptionObservationAsync(
        CancellationToken cancellationToken = default)
        => PaddleSubscriptionObservation.CaptureAsync(_databasePath, cancellationToken);

    /// <summary>
    /// Passes a null fourth argument and no cancellation token to ReconcileSubscriptionsCoreAsync.
    /// </summary>
    internal Task ReconcileSubscriptionsAsync(string customerId,
        IReadOnlyList<PaddleSubscriptionSnapshot> subscriptions, DateTimeOffset processedAt)
        => ReconcileSubscriptionsCoreAsync(customerId, subscriptions, processedAt, null, default);
}
