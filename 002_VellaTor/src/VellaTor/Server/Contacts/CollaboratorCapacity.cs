/*
 * Decides whether an owner may give another user a storage role without going over the
 * collaborator limit of the owner's plan. A seat is one distinct user with an active, unremoved
 * member or viewer row in any of the owner's folders. The connection-level CheckAsync first locks
 * the owner's row. It then reads the plan limit and lowers it by any plan change due around now,
 * counts seats, and always allows a target who already holds one. The path-based overload wraps
 * that check in a transaction it rolls back. Exceeded turns a refusal into the matching exception.
 */
using System.Data.Common;
using VellaTor.Core.Data;
using VellaTor.Core.Quota;

namespace VellaTor.Server.Contacts;

/// <summary>
/// Outcome of a capacity check; ReasonCode defaults to the limit-reached code, and CheckAsync
/// returns Limit -1 with Usage 0 when the grant is not counted at all.
/// </summary>
internal sealed record CollaboratorCapacityDecision(
    bool Allowed,
    int Usage,
    int Limit,
    string? RecommendedPlan = null,
    string ReasonCode = CollaboratorCapacity.LimitReachedReasonCode)
{
    /// <summary>
    /// True only when ReasonCode is exactly PlanChangeReasonCode, which CheckAsync sets only when a
    /// scheduled change, and not the current plan, refuses the grant.
    /// </summary>
    internal bool CappedByScheduledChange =>
        string.Equals(
            ReasonCode,
            CollaboratorCapacity.PlanChangeReasonCode,
            StringComparison.Ordinal);
}

internal static class CollaboratorCapacity
{
    internal const string LimitReachedReasonCode = "collaborator_limit_reached";
    internal const string PlanChangeReasonCode = "collaborator_limit_plan_change";
    internal const string PlanChangeTitle = "Your plan change is being applied";

    internal const string PlanChangeDetail =
        "The plan you scheduled takes effect within the hour and its people limit already applies. Free a seat to add this person.";

    /// <summary>
    /// Lower edge of the scheduled-change window: a change whose effective time passed less than an
    /// hour ago and is still in a pending state keeps capping the limit.
    /// </summary>
    private static readonly TimeSpan ScheduledChangeGrace = TimeSpan.FromHours(1);

    /// <summary>
    /// Checks whether a grant fits the owner's collaborator limit, inside a transaction that is rolled back afterwards.
    /// </summary>
    internal static async Task<CollaboratorCapacityDecision> CheckAsync(
        string dbPath,
        string ownerUserId,
        string targetUserId,
        string role,
        CancellationToken cancellationToken = default,
        DateTimeOffset? nowUtc = null)
    {
        // Opens its own connection and transaction, so this overload needs only a database path.
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        var decision = await CheckAsync(
            connection,
            transaction,
            ownerUserId,
            targetUserId,
            role,
            cancellationToken,
            nowUtc);
        // Rolling back discards the no-op plan update and releases its row lock, so nothing this
        // overload does is kept.
        await transaction.RollbackAsync(cancellationToken);
        return decision;
    }

    internal static async Task<CollaboratorCapacityDecision> CheckAsync(
        DbConnection connection,
        DbTransaction transaction,
        string ownerUserId,
        string targetUserId,
        string role,
        CancellationToken cancellationToken,
        DateTimeOffset? nowUtc = null)
    {
        // Only grantable storage roles count, and the plan owner never counts against their own limit.
        if (!FolderRoleVocabulary.IsGrantableStorageRole(role) ||
            string.Equals(ownerUserId, targetUserId, StringComparison.Ordinal))
        {
            // Limit -1 marks a grant that was not checked against any limit.
            return new CollaboratorCapacityDecision(true, 0, -1);
        }

        await using (var owner = connection.CreateCommand())
        {
            owner.Transaction = transaction;
            // A no-op update that writes through to the row, which MVCC treats as an exclusive lock: concurrent grants that also
            // passed this check wait here and then recount the committed roster instead of inserting past the limit.
            owner.CommandText = "UPDATE users SET plan = plan WHERE id = @owner;";
            owner.AddParam("@owner", ownerUserId);
            await owner.ExecuteNonQueryAsync(cancellationToken);
        }

        await using (var plan = connection.CreateCommand())
        {
            plan.Transaction = transaction;
            plan.CommandText = "SELECT plan FROM users WHERE id = @owner LIMIT 1;";
            plan.AddParam("@owner", ownerUserId);
            var value = await plan.ExecuteScalarAsync(cancellationToken);
            // Null when the query returns no value, for example when no users row matches the
            // owner.
            string? planValue = value?.ToString();
            var planLimit = PlanEntitlements.Limits(planValue).ActiveCollaborators;
            // The limit can only shrink below planLimit through Math.Min. planLimit is kept to
            // tell whether the current plan alone would still have allowed the grant.
            var limit = planLimit;

            // A scheduled plan change that is due but not yet applied already caps the limit; anything scheduled further out
            // does not cap.
            await using (var scheduled = connection.CreateCommand())
            {
                scheduled.Transaction = transaction;
                // Only changes still in flight, with an effective time in (now - 1h, now +
                // InitialAttemptLeadTime], and tied to a subscription of the owner's customer
                // record that is active, trialing or past_due count. With now at 12:00, a change
                // effective at 11:30 caps, while one at 10:30 does not.
                scheduled.CommandText =
                    "SELECT pc.target_plan_id\n" +
                    "FROM paddle_plan_changes pc\n" +
                    "WHERE pc.user_id = @owner\n" +
                    "  AND pc.status IN ('pending', 'processing', 'paddle_applied', 'entitlement_processing')\n" +
                    "  AND pc.effective_at_utc > @effective_after\n" +
                    "  AND pc.effective_at_utc <= @window_opens_before\n" +
                    "  AND EXISTS (\n" +
                    "      SELECT 1\n" +
                    "      FROM paddle_subscriptions s\n" +
                    "      INNER JOIN paddle_customers c ON c.customer_id = s.customer_id\n" +
                    "      WHERE s.subscription_id = pc.subscription_id\n" +
                    "        AND c.user_id = @owner\n" +
                    "        AND s.status IN ('active', 'trialing', 'past_due'));";

                // A supplied nowUtc replaces the system clock for both window bounds.
                var effectiveNow = nowUtc ?? DateTimeOffset.UtcNow;
                scheduled.AddParam("@owner", ownerUserId);
                // Both bounds are sent as UTC round-trip ("O") strings.
                scheduled.AddParam(
                    "@effective_after",
                    (effectiveNow - ScheduledChangeGrace).UtcDateTime.ToString("O"));
                scheduled.AddParam(
                    "@window_opens_before",
                    (effectiveNow + PaddlePlanChangeStore.InitialAttemptLeadTime).UtcDateTime.ToString("O"));
                await using var reader = await scheduled.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    // Rows with a null target plan are skipped. If several changes match, the
                    // smallest of their limits wins.
                    if (!reader.IsDBNull(0))
                    {
                        limit = Math.Min(
                            limit,
                            PlanEntitlements.Limits(reader.GetString(0)).ActiveCollaborators);
                    }
                }
            }

            await using var count = connection.CreateCommand();
            count.Transaction = transaction;
            // Counting distinct users makes a person in three of the owner's folders one seat. The
            // owner's own rows never count.
            count.CommandText =
                "SELECT COUNT(DISTINCT fm.user_id)\n" +
                "FROM folder_members fm\n" +
                "INNER JOIN folders f ON f.id = fm.folder_id\n" +
                "WHERE f.user_id = @owner\n" +
                "  AND fm.user_id <> @owner\n" +
                "  AND fm.removed_at_utc IS NULL\n" +
                "  AND fm.status = 'active'\n" +
                "  AND fm.role IN ('member', 'viewer');";
            count.AddParam("@owner", ownerUserId);
            var usage = Convert.ToInt32(await count.ExecuteScalarAsync(cancellationToken));

            await using var existing = connection.CreateCommand();
            existing.Transaction = transaction;
            // Detects whether the target already occupies a seat, so a further grant to them adds
            // no seat and passes even at or above the limit.
            existing.CommandText =
                "SELECT 1\n" +
                "FROM folder_members fm\n" +
                "INNER JOIN folders f ON f.id = fm.folder_id\n" +
                "WHERE f.user_id = @owner\n" +
                "  AND fm.user_id = @target\n" +
                "  AND fm.removed_at_utc IS NULL\n" +
                "  AND fm.status = 'active'\n" +
                "  AND fm.role IN ('member', 'viewer')\n" +
                "LIMIT 1;";
            existing.AddParam("@owner", ownerUserId);
            existing.AddParam("@target", targetUserId);
            var hasExistingSeat = await existing.ExecuteScalarAsync(cancellationToken) is not null;

            // Example: plan limit 10, scheduled limit 5, usage 7, no existing seat gives not
            // allowed and 7 < 10, so the plan-change reason with limit 5. With usage 10 instead,
            // 10 < 10 fails and the plain limit-reached refusal carries an upgrade suggestion.
            var allowed = hasExistingSeat || usage < limit;
            // When only the scheduled change refuses the grant, the refusal is transient and carries no upsell.
            return !allowed && usage < planLimit
                ? new CollaboratorCapacityDecision(
                    false,
                    usage,
                    limit,
                    ReasonCode: PlanChangeReasonCode)
                : new CollaboratorCapacityDecision(
                    allowed,
                    usage,
                    limit,
                    RecommendedPlan(planValue));
        }
    }

    /// <summary>
    /// Builds the refusal from a capacity decision, adopting the schedule-capped wording and the absent upsell together so the
    /// call sites cannot drift apart.
    /// </summary>
    internal static PlanLimitExceededException Exceeded(
        CollaboratorCapacityDecision capacity,
        string upgradeMessage)
    {
        // The schedule-capped branch ignores upgradeMessage and passes no plan. The other branch
        // falls back to "pro" when the decision has no recommended plan.
        return capacity.CappedByScheduledChange
            ? new PlanLimitExceededException(
                capacity.ReasonCode,
                PlanChangeTitle,
                capacity.Usage,
                capacity.Limit,
                null)
            : new PlanLimitExceededException(
                capacity.ReasonCode,
                upgradeMessage,
                capacity.Usage,
                capacity.Limit,
                capacity.RecommendedPlan ?? "pro");
    }

    /// <summary>
    /// Maps the normalized current plan to the next tier up. Any other normalized value gets "pro".
    /// </summary>
    internal static string? RecommendedPlan(string? plan)
    {
        return PlanEntitlements.Normalize(plan) switch
        {
            "pro" or "founder_lifetime" => "team_10",
            "team_10" => "team_20",
            "team_20" => "team_30",
            "team_30" => "custom",
            _ => "pro"
        };
    }

    /// <summary>Current seat count (for building the over-limit error).</summary>
    internal static async Task<int> CountAsync(string dbPath, string ownerUserId, CancellationToken cancellationToken = default)
    {
        // Runs the same seat query as CheckAsync but outside any transaction and without locking
        // the owner row, so a grant committed in between can change the number.
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText =
            "SELECT COUNT(DISTINCT fm.user_id)\n" +
            "FROM folder_members fm\n" +
            "INNER JOIN folders f ON f.id = fm.folder_id\n" +
            "WHERE f.user_id = @owner\n" +
            "  AND fm.user_id <> @owner\n" +
            "  AND fm.removed_at_utc IS NULL\n" +
            "  AND fm.status = 'active'\n" +
            "  AND fm.role IN ('member', 'viewer');";
        cmd.AddParam("@owner", ownerUserId);
        var value = await cmd.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(value);
    }
}
