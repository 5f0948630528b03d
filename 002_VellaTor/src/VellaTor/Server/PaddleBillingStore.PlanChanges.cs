/*
 * Applies Paddle-driven billing changes to local accounts inside database transactions. A leased
 * plan change is checked against the stored subscription, its purchase correlation, its refund and
 * chargeback history and the price catalog before the user's plan is rewritten. When that plan
 * leaves or enters the team tier, the owner's team workspaces, their generations and the owner's
 * seat assignment are moved into or out of a billing-inactive state. Helpers finalize immediate
 * plan authorizations, build checkout intent ids and check replays against them, and record
 * founder lifetime grants against inventory counters. Each write helper takes the caller's
 * connection and transaction, so the caller decides when the changes commit.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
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
    /// Installs only the Paddle-authorized catalog change. The target comes
    /// from the transaction lease, not from the mutable account row, so a
    /// plan edit made while Paddle is running cannot later be overwritten by
    /// a stale webhook result.
    /// </summary>
    internal async Task<bool> ApplyScheduledPlanEntitlementAsync(
        ScheduledPaddlePlanChange change,
        DateTimeOffset now)
    {
        // A blank lease token could never match a leased row, so the method fails before it opens
        // a connection.
        if (string.IsNullOrWhiteSpace(change.LeaseToken)) return false;

        await using var connection = ServerDb.Create(_databasePath);
        await connection.OpenAsync();
        // The proof query, the team checks and the plan update share one transaction. A row that
        // changes between the check and the write therefore cannot slip through.
        await using var transaction = await connection.BeginTransactionAsync();

        await using var proof = connection.CreateCommand();
        proof.Transaction = transaction;
        proof.CommandText = """
            SELECT account.plan,
                   plan_change.user_id, plan_change.subscription_id,
                   plan_change.source_plan_id, plan_change.target_plan_id,
                   plan_change.target_billing_period, plan_change.target_price_id,
                   subscription.status, subscription.price_id,
                   correlation.environment, correlation.plan_id,
                   correlation.billing_period, correlation.price_id, correlation.purpose,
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
            FROM paddle_plan_changes plan_change
            INNER JOIN users account ON account.id = plan_change.user_id
            INNER JOIN paddle_subscriptions s
                ON s.subscription_id = plan_change.subscription_id
            INNER JOIN paddle_subscriptions subscription
                ON subscription.subscription_id = s.subscription_id
            INNER JOIN paddle_customers customer
                ON customer.customer_id = subscription.customer_id
               AND customer.user_id = plan_change.user_id
            LEFT JOIN paddle_purchase_correlations correlation
                ON correlation.correlation_id = (
                    SELECT latest.correlation_id
                    FROM paddle_purchase_correlations latest
                    WHERE latest.subscription_id = subscription.subscription_id
                      AND latest.user_id = plan_change.user_id
                    ORDER BY latest.created_at DESC, latest.correlation_id DESC
                    LIMIT 1
                )
            WHERE plan_change.id = @id
              AND plan_change.status = 'entitlement_processing'
              AND plan_change.lease_token = @lease_token;
            """;
        // The row must match the id and the caller's lease token, and it must still be in
        // 'entitlement_processing'. A change whose lease was taken over or already completed
        // yields no row.
        proof.AddParam("@id", change.Id);
        proof.AddParam("@lease_token", change.LeaseToken);
        await using var proofReader = await proof.ExecuteReaderAsync();
        // No row also results when an inner join fails, for example when the subscription's
        // customer is not linked to the same user as the plan change.
        if (!await proofReader.ReadAsync())
        {
            await transaction.RollbackAsync();
            return false;
        }

        // A NULL plan column is passed to Normalize as null, so a user with no stored plan
        // compares against the target in normalized form.
        var currentPlan = PlanEntitlements.Normalize(
            proofReader.IsDBNull(0) ? null : proofReader.GetString(0));
        var normalizedTarget = PlanEntitlements.Normalize(proofReader.GetString(4));
        // Column 8 is the subscription's stored price id. When it is NULL or unknown to the
        // catalog, Resolve can return null, and paddlePriceMatches then comes out false.
        var correlationPriceId = proofReader.IsDBNull(8) ? null : proofReader.GetString(8);
        var paddlePrice = _catalog.Resolve(correlationPriceId);
        // Every column copied into the lease row must still equal the in-memory change, compared
        // ordinally. Column 3 may be NULL and then matches only a null SourcePlanId.
        var proofIsCurrent = string.Equals(
                proofReader.GetString(1), change.UserId, StringComparison.Ordinal) &&
            string.Equals(
                proofReader.GetString(2), change.SubscriptionId, StringComparison.Ordinal) &&
            string.Equals(
                proofReader.IsDBNull(3) ? null : proofReader.GetString(3),
                change.SourcePlanId, StringComparison.Ordinal) &&
            string.Equals(
                proofReader.GetString(4), change.TargetPlanId, StringComparison.Ordinal) &&
            string.Equals(
                proofReader.GetString(5), change.TargetBillingPeriod,
                StringComparison.Ordinal) &&
            string.Equals(
                proofReader.GetString(6), change.TargetPriceId, StringComparison.Ordinal);
        // Column 9 is NULL when the LEFT JOIN found no correlation for this subscription and user.
        // The short-circuit stops before columns 10 to 13 are read as strings.
        var correlationIsExact = !proofReader.IsDBNull(9) &&
            string.Equals(
                proofReader.GetString(9), _catalog.Environment,
                StringComparison.Ordinal) &&
            string.Equals(
                proofReader.GetString(13), "subscription",
                StringComparison.Ordinal) &&
            _catalog.IsExactCheckoutCorrelationTuple(
                proofReader.GetString(10), proofReader.GetString(11),
                proofReader.GetString(12), proofReader.GetString(13));
        // The plan is granted only while the stored subscription status is 'active' or 'trialing'.
        // A 'past_due' or 'canceled' subscription fails here.
        var subscriptionAllowsEntitlement = proofIsCurrent &&
            proofReader.GetString(7) is "active" or "trialing";
        // fully_reversed is 1 when an approved full refund or chargeback hits the latest completed
        // transaction, or hits a subscription with no completed transaction, and no later approved
        // full reversal of the same kind exists. For example, a refund followed by a later
        // 'credit_reverse' counts as not reversed.
        var fullyReversed = proofReader.GetI32(14) != 0;
        var paddlePriceMatches = paddlePrice?.Purpose == "subscription" &&
            string.Equals(
                paddlePrice.PriceId, change.TargetPriceId,
                StringComparison.Ordinal) &&
            string.Equals(
                paddlePrice.PlanId, normalizedTarget, StringComparison.Ordinal) &&
            string.Equals(
                paddlePrice.BillingPeriod, change.TargetBillingPeriod,
                StringComparison.Ordinal);
        var proofIsValid = subscriptionAllowsEntitlement &&
            !fullyReversed && paddlePriceMatches && correlationIsExact;
        // The subscription id is copied out before the reader is disposed. Every later step uses
        // this value.
        var providerSubscriptionId = change.SubscriptionId;
        // The reader is closed here so that later commands can run on the same connection.
        await proofReader.DisposeAsync();
        if (!proofIsValid)
        {
            await transaction.RollbackAsync();
            return false;
        }

        // A team target is rejected before any write when the owner's workspaces cannot take the
        // transition, for example when there are several active workspaces or a generation bound
        // to another subscription.
        if (normalizedTarget.StartsWith("team_", StringComparison.Ordinal) &&
            !await CanApplyLegacyTeamTransitionAsync(
                connection, transaction, change.UserId, providerSubscriptionId))
        {
            await transaction.RollbackAsync();
            return false;
        }

        // When the user already has the target plan, nothing is written, but the method still
        // commits and returns true.
        if (!string.Equals(currentPlan, normalizedTarget, StringComparison.Ordinal))
        {
            // relay_quota_bytes is reset to 0 together with the plan change.
            await ExecuteAsync(
                connection, transaction,
                "UPDATE users SET plan = @plan, relay_quota_bytes = 0 WHERE id = @user_id;",
                parameters =>
                {
                    parameters("@plan", normalizedTarget);
                    parameters("@user_id", change.UserId);
                });

            // This check runs again after the plan update, for any target. It decides whether
            // workspace and assignment transitions run, which covers deactivating team workspaces
            // on a downgrade. When it fails, only the plan update is committed.
            if (await CanApplyLegacyTeamTransitionAsync(
                connection, transaction, change.UserId, providerSubscriptionId))
            {
                await TeamWorkspaceStore.ApplyPlanTransitionAsync(
                    connection, transaction, change.UserId,
                    normalizedTarget, now, syncEntitlement: true);
                await ApplyLegacyTeamAssignmentTransitionAsync(
                    connection, transaction, change.UserId, normalizedTarget,
                    now, providerSubscriptionId);
            }
        }

        // Committing ends the transaction, and the lease row's status is left unchanged here.
        await transaction.CommitAsync();
        return true;
    }

    /// <summary>
    /// Runs the assignment transition in its own transaction with no subscription id. As a result,
    /// the subscription-matching clauses in the SQL accept generations bound to any subscription.
    /// </summary>
    internal async Task ApplyLegacyTeamAssignmentTransitionAsync(
        string ownerUserId, string? plan, DateTimeOffset now)
    {
        await using var connection = ServerDb.Create(_databasePath);
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        await ApplyLegacyTeamAssignmentTransitionAsync(
            connection, transaction, ownerUserId, plan, now, null);
        await transaction.CommitAsync();
    }

    private static async Task ApplyLegacyTeamAssignmentTransitionAsync(
        DbConnection connection,
        DbTransaction transaction,
        string ownerUserId,
        string? plan,
        DateTimeOffset now,
        string? providerSubscriptionId)
    {
        // One ISO 8601 UTC timestamp is shared by every row written in this call.
        var timestamp = now.UtcDateTime.ToString("O");

        // A plan without the "team_" prefix takes the deactivation branch. A null plan takes it
        // too, because it reaches StartsWith only after Normalize.
        if (!PlanEntitlements.Normalize(plan).StartsWith("team_", StringComparison.Ordinal))
        {
            // The owner's assignment is marked inactive only inside workspaces they own as billing
            // owner. A seat in someone else's workspace keeps its status.
            await ExecuteAsync(
                connection, transaction,
                """
                UPDATE team_account_assignments
                SET status = 'billing_inactive', updated_at_utc = @timestamp
                WHERE user_id = @owner
                  AND workspace_id IN (
                      SELECT id FROM team_workspaces WHERE billing_owner_user_id = @owner
                  );
                """,
                parameters =>
                {
                    parameters("@owner", ownerUserId);
                    parameters("@timestamp", timestamp);
                });
            // Closed generations and closed workspaces keep 'closed'. Only open rows become
            // 'billing_inactive'.
            await ExecuteAsync(
                connection, transaction,
                """
                UPDATE team_workspace_generations
                SET status = 'billing_inactive', updated_at_utc = @timestamp
                WHERE status <> 'closed'
                  AND workspace_id IN (
                      SELECT id FROM team_workspaces WHERE billing_owner_user_id = @owner
                  );
                """,
                parameters =>
                {
                    parameters("@owner", ownerUserId);
                    parameters("@timestamp", timestamp);
                });
            await ExecuteAsync(
                connection, transaction,
                """
                UPDATE team_workspaces
                SET status = 'billing_inactive', updated_at_utc = @timestamp
                WHERE status <> 'closed' AND billing_owner_user_id = @owner;
                """,
                parameters =>
                {
                    parameters("@owner", ownerUserId);
                    parameters("@timestamp", timestamp);
                });
            return;
        }

        // This backfills one generation for each active or grace workspace that has none, with the
        // id 'legacy-generation-' plus the workspace id. Because of the NOT EXISTS clause and ON
        // CONFLICT, running it again adds no rows.
        await ExecuteAsync(
            connection, transaction,
            """
            INSERT INTO team_workspace_generations(
                generation_id, workspace_id, provider_subscription_id, status,
                created_at_utc, closed_at_utc, updated_at_utc)
            SELECT 'legacy-generation-' || id, id, @subscription_id, status,
                   @timestamp, NULL, @timestamp
            FROM team_workspaces
            WHERE billing_owner_user_id = @owner
              AND status IN ('active', 'past_due_grace')
              AND NOT EXISTS (
                  SELECT 1 FROM team_workspace_generations existing
                  WHERE existing.workspace_id = team_workspaces.id
              )
            ON CONFLICT(generation_id) DO NOTHING;
            """,
            parameters =>
            {
                parameters("@owner", ownerUserId);
                parameters("@subscription_id", providerSubscriptionId);
                parameters("@timestamp", timestamp);
            });
        // Open generations with no provider subscription are bound to this subscription. The
        // '@subscription_id IS NOT NULL' clause makes this step do nothing when the id is null.
        await ExecuteAsync(
            connection, transaction,
            """
            UPDATE team_workspace_generations
            SET provider_subscription_id = @subscription_id,
                updated_at_utc = @timestamp
            WHERE provider_subscription_id IS NULL
              AND @subscription_id IS NOT NULL
              AND status IN ('active', 'past_due_grace')
              AND workspace_id IN (
                  SELECT id FROM team_workspaces
                  WHERE billing_owner_user_id = @owner
                    AND status IN ('active', 'past_due_grace')
              );
            """,
            parameters =>
            {
                parameters("@owner", ownerUserId);
                parameters("@subscription_id", providerSubscriptionId);
                parameters("@timestamp", timestamp);
            });
        // Generations left 'billing_inactive' by an earlier downgrade take their workspace's
        // current status, 'active' or 'past_due_grace'. Generations bound to a different
        // subscription are skipped unless the id is null.
        await ExecuteAsync(
            connection, transaction,
            """
            UPDATE team_workspace_generations
            SET status = (
                    SELECT status FROM team_workspaces
                    WHERE id = team_workspace_generations.workspace_id
                ),
                provider_subscription_id = COALESCE(provider_subscription_id, @subscription_id),
                updated_at_utc = @timestamp
            WHERE status = 'billing_inactive'
              AND (@subscription_id IS NULL
                   OR provider_subscription_id IS NULL
                   OR provider_subscription_id = @subscription_id)
              AND workspace_id IN (
                  SELECT id FROM team_workspaces
                  WHERE billing_owner_user_id = @owner
                    AND status IN ('active', 'past_due_grace')
              );
            """,
            parameters =>
            {
                parameters("@owner", ownerUserId);
                parameters("@subscription_id", providerSubscriptionId);
                parameters("@timestamp", timestamp);
            });
        // This step runs last because it selects from the generations created and reactivated
        // above. ON CONFLICT(user_id) reactivates an existing assignment only when it points to
        // the same workspace and generation, so a seat held elsewhere is left unchanged.
        await ExecuteAsync(
            connection, transaction,
            """
            INSERT INTO team_account_assignments(
                user_id, workspace_id, generation_id, status,
                assigned_at_utc, released_at_utc, updated_at_utc)
            SELECT @owner, generation.workspace_id, generation.generation_id,
                   'active', @timestamp, NULL, @timestamp
            FROM team_workspace_generations generation
            INNER JOIN team_workspaces workspace ON workspace.id = generation.workspace_id
            WHERE workspace.billing_owner_user_id = @owner
              AND workspace.status IN ('active', 'past_due_grace')
              AND generation.status IN ('active', 'past_due_grace')
              AND (generation.provider_subscription_id = @subscription_id
                   OR generation.provider_subscription_id IS NULL
                   OR @subscription_id IS NULL)
            ON CONFLICT(user_id) DO UPDATE SET
                status = 'active', released_at_utc = NULL, updated_at_utc = excluded.updated_at_utc
            WHERE team_account_assignments.workspace_id = excluded.workspace_id
              AND team_account_assignments.generation_id = excluded.generation_id;
            """,
            parameters =>
            {
                parameters("@owner", ownerUserId);
                parameters("@subscription_id", providerSubscriptionId);
                parameters("@timestamp", timestamp);
            });
    }

    /// <summary>
    /// Returns true only when the owner's workspaces fit a single open track. With a known
    /// subscription id, the cardinality limits must hold, and in every case the divergence check
    /// below must also pass.
    /// </summary>
    private static async Task<bool> CanApplyLegacyTeamTransitionAsync(
        DbConnection connection,
        DbTransaction transaction,
        string ownerUserId,
        string? providerSubscriptionId)
    {
        // Check workspace cardinality constraints (only if subscription ID is known)
        if (providerSubscriptionId != null)
        {
            // The sums run over workspace rows joined to their generations. A result above 1 in
            // either column rejects the transition. With no owned workspaces, both SUMs are NULL,
            // which passes.
            await using var cardinality = connection.CreateCommand();
            cardinality.Transaction = transaction;
            cardinality.CommandText = """
                SELECT
                    SUM(CASE WHEN workspace.status IN ('active', 'past_due_grace') THEN 1 ELSE 0 END),
                    SUM(CASE WHEN generation.status <> 'closed' THEN 1 ELSE 0 END)
                FROM team_workspaces workspace
                LEFT JOIN team_workspace_generations generation
                    ON generation.workspace_id = workspace.id
                WHERE workspace.billing_owner_user_id = @owner;
                """;
            cardinality.AddParam("@owner", ownerUserId);
            await using var cardinalityReader = await cardinality.ExecuteReaderAsync();
            // An aggregate query with no GROUP BY returns one row, so ReadAsync fails only in
            // unusual cases. Even then, the method rejects.
            if (!await cardinalityReader.ReadAsync() ||
                (!cardinalityReader.IsDBNull(0) && cardinalityReader.GetI32(0) > 1) ||
                (!cardinalityReader.IsDBNull(1) && cardinalityReader.GetI32(1) > 1))
            {
                return false;
            }
        }

        // Check for closed generations or provider subscription mismatches
        await using var divergence = connection.CreateCommand();
        divergence.Transaction = transaction;
        // Any closed workspace or closed generation blocks the transition. So does an open
        // generation bound to a different subscription, when an id is given. For example, an open
        // generation on subscription A blocks a change for subscription B.
        divergence.CommandText = """
            SELECT 1
            FROM team_workspaces workspace
            WHERE workspace.billing_owner_user_id = @owner
              AND (
                  workspace.status = 'closed'
                  OR EXISTS (
                      SELECT 1 FROM team_workspace_generations generation
                      WHERE generation.workspace_id = workspace.id
                        AND generation.status = 'closed'
                  )
                  OR (
                      @subscription_id IS NOT NULL
                      AND EXISTS (
                          SELECT 1 FROM team_workspace_generations generation
                          WHERE generation.workspace_id = workspace.id
                            AND generation.status <> 'closed'
                            AND generation.provider_subscription_id IS NOT NULL
                            AND generation.provider_subscription_id <> @subscription_id
                      )
                  )
              )
            LIMIT 1;
            """;
        divergence.AddParam("@owner", ownerUserId);
        // The DbType is given explicitly because the value may be null, and the SQL tests it with
        // IS NULL.
        divergence.AddParam("@subscription_id", providerSubscriptionId, DbType.String);
        var divergedWorkspace = await divergence.ExecuteScalarAsync();

        // ExecuteScalarAsync yields null when no diverging row exists, which means the transition
        // may proceed.
        return divergedWorkspace is null;
    }

    /// <summary>
    /// For each subscription whose target was confirmed, the newest matching 'immediate_authorized'
    /// change becomes 'applied' and older open changes are marked 'replaced'. An empty dictionary
    /// writes nothing.
    /// </summary>
    private static async Task FinalizeConfirmedImmediateAuthorizationAsync(
        DbConnection connection,
        DbTransaction transaction,
        string userId,
        IReadOnlyDictionary<string, (string PlanId, string BillingPeriod, string PriceId)> validSubscriptions,
        DateTimeOffset now)
    {
        foreach (var (subscriptionId, target) in validSubscriptions)
        {
            await using var select = connection.CreateCommand();
            select.Transaction = transaction;
            // Ties on created_at_utc are broken by id, so one row is chosen deterministically when
            // several authorizations match.
            select.CommandText = """
                SELECT id
                FROM paddle_plan_changes
                WHERE user_id = @user_id
                  AND subscription_id = @subscription_id
                  AND target_plan_id = @target_plan_id
                  AND target_billing_period = @target_billing_period
                  AND target_price_id = @target_price_id
                  AND status = 'immediate_authorized'
                ORDER BY created_at_utc DESC, id DESC
                LIMIT 1;
                """;
            select.AddParam("@user_id", userId);
            select.AddParam("@subscription_id", subscriptionId);
            select.AddParam("@target_plan_id", target.PlanId);
            select.AddParam("@target_billing_period", target.BillingPeriod);
            select.AddParam("@target_price_id", target.PriceId);
            var id = (await select.ExecuteScalarAsync())?.ToString();
            // A subscription with no matching authorized row is skipped, so its other open changes
            // are not marked replaced either.
            if (string.IsNullOrWhiteSpace(id)) continue;
            await ExecuteAsync(
                connection, transaction,
                """
                UPDATE paddle_plan_changes
                SET status = 'applied', updated_at_utc = @updated_at
                WHERE id = @id AND status = 'immediate_authorized';
                """,
                parameters =>
                {
                    parameters("@updated_at", now.UtcDateTime.ToString("O"));
                    parameters("@id", id);
                });
            // The replaced set covers rows created at or before the finalized one, excluding that
            // row itself. A change created later, for example a pending change made after the
            // authorization, stays open.
            await ExecuteAsync(
                connection, transaction,
                """
                UPDATE paddle_plan_changes
                SET status = 'replaced',
                    failure = 'Superseded by a confirmed immediate subscription change.',
                    updated_at_utc = @updated_at
                WHERE user_id = @user_id
                  AND subscription_id = @subscription_id
                  AND id <> @id
                  AND created_at_utc <= (
                      SELECT finalized.created_at_utc
                      FROM paddle_plan_changes finalized
                      WHERE finalized.id = @id
                  )
                  AND status IN ('pending', 'paddle_applied', 'immediate_authorized');
                """,
                parameters =>
                {
                    parameters("@updated_at", now.UtcDateTime.ToString("O"));
                    parameters("@user_id", userId);
                    parameters("@subscription_id", subscriptionId);
                    parameters("@id", id);
                });
        }
    }

    /// <summary>
    /// Ranks normalized plans, with unknown or null plans at 0. For example, team_10 (20) outranks
    /// founder_lifetime (15), which outranks pro (10).
    /// </summary>
    private static int PlanPriority(string? plan) => PlanEntitlements.Normalize(plan) switch
    {
        "team_30" => 40,
        "team_20" => 30,
        "team_10" => 20,
        "founder_lifetime" => 15,
        "pro" => 10,
        _ => 0
    };

    private static string NormalizePurpose(string? purpose)
    {
        // A missing purpose defaults to "subscription", and the value is trimmed and lowercased.
        // For example, " Gift " becomes "gift", while "donation" throws.
        var normalized = (purpose ?? "subscription").Trim().ToLowerInvariant();
        if (normalized is not ("subscription" or "gift" or "team"))
            throw new InvalidOperationException("Unsupported Paddle checkout purpose.");
        return normalized;
    }

    internal static string BuildLegacyCheckoutIntentId(
        string userId, string planId, string billingPeriod, string source,
        string? upgradeMoment, string purpose, int intentRevision,
        string? intentDigest, string? aggregateId)
    {
        // Fields are joined with the U+001F unit separator, so neighbouring values cannot run
        // together into the same identity. Missing optional fields become empty strings, and the
        // revision is formatted invariantly.
        var identity = string.Join(
            '\u001F', userId.Trim(), planId.Trim().ToLowerInvariant(),
            billingPeriod.Trim().ToLowerInvariant(),
            NormalizeAttribution(source, "app"),
            NormalizeAttribution(upgradeMoment, null) ?? string.Empty,
            NormalizePurpose(purpose),
            intentRevision.ToString(CultureInfo.InvariantCulture),
            NormalizeIntentDigest(intentDigest) ?? string.Empty,
            NormalizeAggregateId(aggregateId) ?? string.Empty);
        // The result is "legacy:" followed by 64 lowercase hex digits of the SHA-256 of the UTF-8
        // identity, 71 characters in all. Equal inputs always give the same id.
        return "legacy:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))).ToLowerInvariant();
    }

    private static string? NormalizeIdempotencyKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        // Surrounding whitespace is trimmed before hashing, so "abc" and " abc " give the same
        // 64-digit hex key. Blank keys return null.
        var bytes = Encoding.UTF8.GetBytes(key.Trim());
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    private static string? NormalizeIntentDigest(string? digest)
    {
        if (string.IsNullOrWhiteSpace(digest)) return null;
        // The digest is lowercased and trimmed before the length check. A value still over 128
        // characters throws instead of being cut short.
        var value = digest.Trim().ToLowerInvariant();
        if (value.Length > 128)
            throw new InvalidOperationException("Checkout intent digest is too long.");
        return value;
    }

    private static string? NormalizeAggregateId(string? aggregateId)
    {
        if (string.IsNullOrWhiteSpace(aggregateId)) return null;
        // The aggregate id is trimmed but keeps its case, unlike the digest. The same
        // 128-character limit applies.
        var value = aggregateId.Trim();
        if (value.Length > 128)
            throw new InvalidOperationException("Checkout aggregate id is too long.");
        return value;
    }

    /// <summary>
    /// Reads columns 0 to 11 in a fixed order. A NULL purpose becomes "subscription", a NULL
    /// revision becomes 1 and a NULL source becomes "app", so older rows compare like new default
    /// requests.
    /// </summary>
    private static PaddleCheckoutCorrelationResult ReadCheckoutCorrelationResult(
        DbDataReader reader) => new(
            reader.GetString(0), reader.GetString(1), reader.GetString(2),
            reader.GetString(3), reader.GetString(4),
            DateTimeOffset.Parse(reader.GetString(5)),
            reader.IsDBNull(6) ? "subscription" : reader.GetString(6),
            reader.IsDBNull(7) ? 1 : reader.GetI32(7),
            reader.IsDBNull(8) ? null : reader.GetString(8),
            reader.IsDBNull(9) ? null : reader.GetString(9),
            reader.IsDBNull(10) ? "app" : reader.GetString(10),
            reader.IsDBNull(11) ? null : reader.GetString(11));

    private static void EnsureSameCheckoutIntent(
        PaddleCheckoutCorrelationResult existing,
        PaddleCatalogPrice requestedPrice,
        string requestedPurpose,
        int requestedRevision,
        string? requestedDigest,
        string? requestedAggregateId,
        string requestedSource,
        string requestedUpgradeMoment)
    {
        // Every intent field must match ordinally, including case and nulls. For example, a stored
        // revision of 1 against a requested revision of 2 throws the idempotency conflict instead
        // of reusing the checkout.
        if (!string.Equals(existing.Purpose, requestedPurpose, StringComparison.Ordinal) ||
            !string.Equals(existing.PriceId, requestedPrice.PriceId, StringComparison.Ordinal) ||
            !string.Equals(existing.PlanId, requestedPrice.PlanId, StringComparison.Ordinal) ||
            !string.Equals(existing.BillingPeriod, requestedPrice.BillingPeriod, StringComparison.Ordinal) ||
            existing.IntentRevision != requestedRevision ||
            !string.Equals(existing.IntentDigest, requestedDigest, StringComparison.Ordinal) ||
            !string.Equals(existing.AggregateId, requestedAggregateId, StringComparison.Ordinal) ||
            !string.Equals(existing.Source, requestedSource, StringComparison.Ordinal) ||
            !string.Equals(existing.UpgradeMoment, requestedUpgradeMoment, StringComparison.Ordinal))
        {
            throw new PaddleCheckoutIdempotencyConflictException();
        }
    }

    /// <summary>
    /// Applies the provider facts that make the terminal lifetime a finite
    /// launch asset: one claim per verified payment and one final grant after
    /// capacity is reserved, followed by reconciliation of the payment's
    /// adjustments.
    /// </summary>
    private async Task ApplyFounderLifetimeLifecycleAsync(
        DbConnection connection, DbTransaction transaction,
        string eventType, JsonElement data, string? customerId,
        DateTimeOffset occurredAt, DateTimeOffset processedAt)
    {
        // Only completed transactions create grants. Adjustment events only reconcile, and all
        // other event types are ignored.
        if (eventType == "transaction.completed")
        {
            var correlationId = CustomDataString(data, "purchase_correlation_id");
            var transactionId = OptionalEntityId(data, "txn_");
            var priceId = FirstItemPriceString(data, "id");
            // The event is ignored unless it carries a correlation id and a "txn_" transaction id,
            // and its first item price resolves to founder_lifetime in the catalog.
            if (string.IsNullOrWhiteSpace(correlationId) ||
                string.IsNullOrWhiteSpace(transactionId) ||
                _catalog.Resolve(priceId)?.PlanId != "founder_lifetime") return;

            var granted = await GrantFounderClaimAsync(
                connection, transaction, "reserved", correlationId, priceId!,
                customerId, transactionId, occurredAt, processedAt);
            // A value of 1 means a reserved claim was granted here, so one unit moves from
            // reserved to granted. The reserved count is clamped so it never goes below 0.
            if (granted == 1)
            {
                await ExecuteAsync(
                    connection, transaction,
                    """
                    UPDATE founder_lifetime_inventory
                    SET reserved_count = CASE WHEN reserved_count > 0 THEN reserved_count - 1 ELSE 0 END,
                        granted_count = granted_count + 1,
                        updated_at = @updated_at
                    WHERE id = 1;
                    """,
                    parameters => parameters("@updated_at", processedAt.UtcDateTime.ToString("O")));
            }
            else
            {
                // Reservations expire. Payment proof is the finite resource,
                // so an expired reservation must not strand the verified
                // completion, even if the nominal cap is exceeded in that edge.
                var lateGranted = await GrantFounderClaimAsync(
                    connection, transaction, "expired", correlationId, priceId!,
                    customerId, transactionId, occurredAt, processedAt);
                // Only granted_count rises here, because the reservation no longer holds a unit.
                if (lateGranted == 1)
                {
                    await ExecuteAsync(
                        connection, transaction,
                        """
                        UPDATE founder_lifetime_inventory
                        SET granted_count = granted_count + 1,
                            updated_at = @updated_at
                        WHERE id = 1;
                        """,
                        parameters => parameters(
                            "@updated_at", processedAt.UtcDateTime.ToString("O")));
                    Telemetry.CaptureNotice(
                        "Founder Lifetime granted against an expired reservation — inventory cap may be exceeded",
                        "billing", "paddle.founder.late_grant");
                }
                else
                {
                    // This covers a replayed completion for a claim already granted or revoked.
                    // When such a claim exists, the code falls through so adjustments are still
                    // reconciled.
                    await using var alreadyGranted = connection.CreateCommand();
                    alreadyGranted.Transaction = transaction;
                    alreadyGranted.CommandText = """
                        SELECT 1 FROM founder_lifetime_claims
                        WHERE correlation_id = @correlation_id
                          AND transaction_id = @transaction_id
                          AND customer_id = @customer_id
                          AND price_id = @price_id
                          AND status IN ('granted', 'revoked');
                        """;
                    alreadyGranted.AddParam("@correlation_id", correlationId);
                    alreadyGranted.AddParam("@transaction_id", transactionId);
                    alreadyGranted.AddParam("@customer_id", customerId);
                    alreadyGranted.AddParam("@price_id", priceId);
                    if (await alreadyGranted.ExecuteScalarAsync() is null)
                    {
                        Telemetry.CaptureNotice(
                            "Founder Lifetime payment completed but no matching claim could be granted — entitlement not applied",
                            "billing", "paddle.founder.grant_unmatched");
                        // With no claim found, the event only produces the notice, and adjustments
                        // are not reconciled.
                        return;
                    }
                }
            }

            // This runs after every successful grant or replay. Refunds or chargebacks recorded
            // before the completion are then applied to the claim.
            await ReconcileFounderAdjustmentsAsync(
                connection, transaction, transactionId, processedAt);
            return;
        }

        if (eventType is not ("adjustment.created" or "adjustment.updated")) return;
        // transaction_id is required here, unlike the optional id on completion events.
        await ReconcileFounderAdjustmentsAsync(
            connection, transaction, RequiredString(data, "transaction_id"), processedAt);
    }
}
