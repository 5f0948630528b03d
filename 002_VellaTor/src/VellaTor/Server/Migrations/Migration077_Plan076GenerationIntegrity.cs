/*
 * Runs in two phases. First, one INSERT…SELECT creates a team_workspace_generations row for each
 * generation and workspace pair found in the assignments. Then, but only when a catalog was passed
 * in, it queries subscription candidates for active generations that are still unbound. It filters
 * those candidates in C# against the catalog, gathers the distinct surviving subscription ids per
 * generation, and binds a generation only where exactly one id remains.
 */
using System.Data.Common;
using VellaTor.Core.Data;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Backfills the authoritative Team generation aggregate from the existing
/// account assignments. Only current subscription evidence that matches the
/// workspace plan and the catalog can bind a Team generation. Ambiguous
/// rows stay unbound.
/// </summary>
public sealed class Migration077_Plan076GenerationIntegrity : IMigration
{
    public int Version => 77;
    public string Description =>
        "Backfill authoritative Plan 076 Team generations";

    /// <summary>
    /// Stays null when the public constructor is used. Environment and
    /// IsExactCheckoutCorrelationTuple are the only catalog members read.
    /// </summary>
    private readonly PaddleCatalog? _catalog;

    public Migration077_Plan076GenerationIntegrity()
    {
    }

    internal Migration077_Plan076GenerationIntegrity(PaddleCatalog? catalog)
    {
        _catalog = catalog;
    }

    public async Task UpAsync(DbConnection db)
    {
        await using var command = db.CreateCommand();
        // A generation takes the workspace status when that status is active or past_due_grace and
        // at least one of its assignments is active; otherwise it gets billing_inactive. For
        // example, an active workspace whose assignments are all released yields billing_inactive.
        // created_at_utc is the earliest assigned time and updated_at_utc the latest update. ON
        // CONFLICT keeps existing generation rows as they are.
        command.CommandText = DbDialect.Ddl("""
            INSERT INTO team_workspace_generations(
                generation_id, workspace_id, provider_subscription_id, status,
                created_at_utc, closed_at_utc, updated_at_utc)
            SELECT assignment.generation_id,
                   assignment.workspace_id,
                   NULL,
                   CASE
                       WHEN workspace.status IN ('active', 'past_due_grace')
                        AND MAX(CASE WHEN assignment.status = 'active' THEN 1 ELSE 0 END) = 1
                       THEN workspace.status
                       ELSE 'billing_inactive'
                   END,
                   MIN(assignment.assigned_at_utc),
                   NULL,
                   MAX(assignment.updated_at_utc)
            FROM team_account_assignments assignment
            INNER JOIN team_workspaces workspace ON workspace.id = assignment.workspace_id
            GROUP BY assignment.generation_id, assignment.workspace_id, workspace.status
            ON CONFLICT(generation_id) DO NOTHING;
        """);
        await command.ExecuteNonQueryAsync();

        // Without a catalog no tuple can be checked, so every provider_subscription_id stays null.
        if (_catalog == null) return;

        // Bind a generation only to a subscription whose latest checkout
        // correlation matches the workspace plan and an exact catalog tuple,
        // whose price is the correlated or an authorized changed price, and
        // which has not been fully refunded or charged back.
        await using var candidates = db.CreateCommand();
        // Each row pairs a sole non-closed generation with one subscription of the workspace
        // billing owner. The join goes only through the owner's newest correlation for that
        // subscription (ties broken by correlation_id), and that correlation's plan must equal the
        // workspace plan. The subscription must be active or trialing, or past_due while the
        // workspace is in grace. Column 8 flags an authorized change to the current price. Column
        // 9 flags an approved full refund or chargeback with no later matching reversal, on the
        // latest completed transaction or, when none completed, on any transaction.
        candidates.CommandText = """
            SELECT generation.generation_id,
                   s.subscription_id,
                   s.price_id,
                   correlation.environment,
                   correlation.plan_id,
                   correlation.billing_period,
                   correlation.price_id,
                   correlation.purpose,
                   CASE WHEN EXISTS (
                       SELECT 1 FROM paddle_plan_changes authorized_change
                       WHERE authorized_change.subscription_id = s.subscription_id
                         AND authorized_change.user_id = workspace.billing_owner_user_id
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
            FROM team_workspace_generations generation
            INNER JOIN team_workspaces workspace ON workspace.id = generation.workspace_id
            INNER JOIN paddle_customers customer
                ON customer.user_id = workspace.billing_owner_user_id
            INNER JOIN paddle_subscriptions s
                ON s.customer_id = customer.customer_id
            INNER JOIN paddle_purchase_correlations correlation
                ON correlation.subscription_id = s.subscription_id
               AND correlation.user_id = workspace.billing_owner_user_id
               AND correlation.plan_id = workspace.plan_id
               AND correlation.correlation_id = (
                   SELECT candidate.correlation_id
                   FROM paddle_purchase_correlations candidate
                   WHERE candidate.subscription_id = s.subscription_id
                     AND candidate.user_id = workspace.billing_owner_user_id
                   ORDER BY candidate.created_at DESC, candidate.correlation_id DESC
                   LIMIT 1
               )
            WHERE generation.provider_subscription_id IS NULL
              AND generation.status IN ('active', 'past_due_grace')
              AND 1 = (
                  SELECT COUNT(*)
                  FROM team_workspace_generations sibling
                  WHERE sibling.workspace_id = generation.workspace_id
                    AND sibling.status <> 'closed'
              )
              AND (
                  s.status IN ('active', 'trialing')
                  OR (workspace.status = 'past_due_grace' AND s.status = 'past_due')
              );
        """;
        // A set is used so that repeated rows for the same subscription count once in the size
        // check below.
        var validCandidates = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        await using var reader = await candidates.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // A null subscription price never equals the correlation price, so such a row can pass
            // only through an authorized change.
            string? price = reader.IsDBNull(2) ? null : reader.GetString(2);
            string environment = reader.GetString(3);
            string correlationPlan = reader.GetString(4);
            string period = reader.GetString(5);
            string correlationTuple = reader.GetString(6);
            string purpose = reader.GetString(7);
            // For example, subscription price B with correlation price A passes only when column 8
            // reports an authorized change to B.
            bool priceMatches = string.Equals(price, correlationTuple, StringComparison.Ordinal)
                || reader.GetI32(8) == 1;
            bool fullyReversed = reader.GetI32(9) == 1;
            // All comparisons are ordinal. The catalog check is last, so it runs only for rows
            // that pass the cheaper checks.
            if (!string.Equals(environment, _catalog.Environment, StringComparison.Ordinal)
                || !string.Equals(purpose, "subscription", StringComparison.Ordinal)
                || fullyReversed
                || !priceMatches
                || !_catalog.IsExactCheckoutCorrelationTuple(
                    correlationPlan, period, correlationTuple, purpose))
                continue;
            string generationId = reader.GetString(0);
            if (!validCandidates.TryGetValue(generationId, out var subscriptions))
            {
                subscriptions = new HashSet<string>(StringComparer.Ordinal);
                validCandidates[generationId] = subscriptions;
            }
            subscriptions.Add(reader.GetString(1));
        }
        // Generations with no surviving candidate never enter the map, so they stay unbound.
        foreach (var (generationId, subscriptions) in validCandidates)
        {
            // For example, {S1} binds S1, while {S1, S2} is ambiguous and binds nothing.
            if (subscriptions.Count != 1) continue;
            await using var update = db.CreateCommand();
            // The IS NULL guard keeps any id that is already bound from being overwritten.
            update.CommandText = """
                UPDATE team_workspace_generations
                SET provider_subscription_id = @subscription_id
                WHERE generation_id = @generation_id
                  AND provider_subscription_id IS NULL;
            """;
            update.AddParam("@subscription_id", subscriptions.Single());
            update.AddParam("@generation_id", generationId);
            await update.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// DownAsync does nothing, so generations and bindings stay when stepping below 77.
    /// </summary>
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
