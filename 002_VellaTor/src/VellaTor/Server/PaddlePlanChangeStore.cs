/*
 * Stores plan changes for a billing provider as rows of paddle_plan_changes and moves each row
 * through a set of status values. Scheduled rows start as pending and are listed by GetDueAsync.
 * TryClaimAsync then leases them, and they end as paddle_applied, are retried, or are closed with
 * a failure status. paddle_applied rows take a second leased pass through
 * GetAppliedEntitlementsDueAsync and TryClaimAppliedEntitlementAsync to reach applied. Immediate
 * changes start as immediate_authorized and end as applied or canceled, and applying one replaces
 * older open rows of the same subscription. Leased updates match on status and token together, so
 * a worker whose lease lapsed and was reclaimed changes nothing.
 */
using System.Data;
using System.Data.Common;
using VellaTor.Core.Data;

namespace VellaTor.Server;

/// <summary>
/// Holds only the database path. Each operation opens and disposes its own connection from that
/// path, except SupersedeOtherChangesAsync, which runs on its caller's connection and transaction.
/// Every timestamp is written as UtcDateTime.ToString("O"), a fixed-width UTC text, so the &lt;=
/// comparisons in the SQL order instants correctly as strings.
/// </summary>
internal sealed class PaddlePlanChangeStore(string databasePath)
{
    /// <summary>
    /// How far before effective_at a scheduled change first becomes due: a change effective at
    /// 12:00 gets next_attempt_at_utc 11:10.
    /// </summary>
    internal static readonly TimeSpan InitialAttemptLeadTime = TimeSpan.FromMinutes(50);
    /// <summary>
    /// Cut-off used by RecordFailureAsync: a retry is scheduled only if it lands at least this long
    /// before effective_at, so no later than 11:25 for a 12:00 change. That leaves 15 minutes
    /// between the first attempt and the cut-off.
    /// </summary>
    internal static readonly TimeSpan LatestSafeAttemptLeadTime = TimeSpan.FromMinutes(35);

    /// <summary>
    /// Records a change that takes effect at effectiveAt and returns it with attempt count 0 and no
    /// lease token. The supersede and the insert run in one transaction, so they are committed
    /// together.
    /// </summary>
    internal async Task<ScheduledPaddlePlanChange> ScheduleAsync(
        string userId,
        string subscriptionId,
        string sourcePlanId,
        string targetPlanId,
        string targetBillingPeriod,
        string targetPriceId,
        DateTimeOffset effectiveAt,
        DateTimeOffset now)
    {
        await using var connection = ServerDb.Create(databasePath);
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        // Runs before the insert so that the new row, which is also pending, is not itself marked
        // replaced. It matches on user only, so pending or paddle_applied rows of any of the
        // user's subscriptions are replaced, while immediate_authorized and leased rows are left
        // as they are.
        var supersede = connection.CreateCommand();
        supersede.Transaction = transaction;
        supersede.CommandText = """
            UPDATE paddle_plan_changes
            SET status = 'replaced', updated_at_utc = @updated_at
            WHERE user_id = @user_id AND status IN ('pending', 'paddle_applied');
            """;
        supersede.AddParam("@updated_at", now.UtcDateTime.ToString("O"));
        supersede.AddParam("@user_id", userId);
        await supersede.ExecuteNonQueryAsync();

        // Ids are 32-digit hex GUID strings without dashes, the same form every insert here uses.
        var id = Guid.NewGuid().ToString("N");
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO paddle_plan_changes(
                id, user_id, subscription_id, target_plan_id, target_billing_period,
                target_price_id, effective_at_utc, status, attempt_count, next_attempt_at_utc,
                created_at_utc, updated_at_utc, source_plan_id)
            VALUES (@id, @user_id, @subscription_id, @target_plan, @target_period,
                    @target_price, @effective_at, 'pending', 0, @next_attempt,
                    @created_at, @updated_at, @source_plan);
            """;
        command.AddParam("@id", id);
        command.AddParam("@user_id", userId);
        command.AddParam("@subscription_id", subscriptionId);
        command.AddParam("@source_plan", sourcePlanId);
        command.AddParam("@target_plan", targetPlanId);
        command.AddParam("@target_period", targetBillingPeriod);
        command.AddParam("@target_price", targetPriceId);
        command.AddParam("@effective_at", effectiveAt.UtcDateTime.ToString("O"));
        // The first attempt is due InitialAttemptLeadTime before the change takes effect, not at
        // effectiveAt itself.
        command.AddParam(
            "@next_attempt",
            effectiveAt.Subtract(InitialAttemptLeadTime).UtcDateTime.ToString("O"));
        command.AddParam("@created_at", now.UtcDateTime.ToString("O"));
        command.AddParam("@updated_at", now.UtcDateTime.ToString("O"));
        await command.ExecuteNonQueryAsync();

        await transaction.CommitAsync();
        // The attempt count is 0 because the row was just inserted with attempt_count 0.
        return new ScheduledPaddlePlanChange(
            id,
            userId,
            subscriptionId,
            sourcePlanId,
            targetPlanId,
            targetBillingPeriod,
            targetPriceId,
            effectiveAt,
            0);
    }

    /// <summary>
    /// Returns the newest immediate_authorized row with exactly the same user, subscription, source
    /// and target plan, period and price, with false as the last argument. If there is none, it
    /// inserts a new row and returns it with true.
    /// </summary>
    internal async Task<ImmediatePaddlePlanChangeAuthorization> AuthorizeImmediateAsync(
        string userId,
        string subscriptionId,
        string sourcePlanId,
        string targetPlanId,
        string targetBillingPeriod,
        string targetPriceId,
        DateTimeOffset now)
    {
        // Reuse a compatible authorized row instead of creating duplicate authorizations.
        await using var connection = ServerDb.Create(databasePath);
        await connection.OpenAsync();
        var query = connection.CreateCommand();
        // Ties on created_at_utc are broken by id, so repeated calls pick the same row.
        query.CommandText = """
            SELECT id, effective_at_utc, attempt_count, status
            FROM paddle_plan_changes
            WHERE user_id = @user_id
              AND subscription_id = @subscription_id
              AND source_plan_id = @source_plan_id
              AND target_plan_id = @target_plan_id
              AND target_billing_period = @target_billing_period
              AND target_price_id = @target_price_id
              AND status = 'immediate_authorized'
            ORDER BY created_at_utc DESC, id DESC
            LIMIT 1;
            """;
        query.AddParam("@user_id", userId);
        query.AddParam("@subscription_id", subscriptionId);
        query.AddParam("@source_plan_id", sourcePlanId);
        query.AddParam("@target_plan_id", targetPlanId);
        query.AddParam("@target_billing_period", targetBillingPeriod);
        query.AddParam("@target_price_id", targetPriceId);
        await using (var reader = await query.ExecuteReaderAsync())
        {
            if (await reader.ReadAsync())
            {
                var existing = new ScheduledPaddlePlanChange(
                    reader.GetString(0),
                    userId,
                    subscriptionId,
                    sourcePlanId,
                    targetPlanId,
                    targetBillingPeriod,
                    targetPriceId,
                    DateTimeOffset.Parse(reader.GetString(1)),
                    reader.GetInt32(2));
                // The status read back is always immediate_authorized because the query filters on
                // it. The returned change carries the stored effective time and attempt count, not
                // this call's now.
                return new ImmediatePaddlePlanChangeAuthorization(
                    existing,
                    reader.GetString(3),
                    false);
            }
        }

        // A new authorization takes effect at once, so effective, next-attempt, created and
        // updated times all hold the same instant. Its status is never pending, so GetDueAsync and
        // TryClaimAsync never pick it up. It leaves immediate_authorized only through the
        // finalize, fail or cancel methods, or when another immediate change is finalized and
        // supersedes it.
        var id = Guid.NewGuid().ToString("N");
        var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO paddle_plan_changes(
                id, user_id, subscription_id, source_plan_id, target_plan_id,
                target_billing_period, target_price_id, effective_at_utc, status,
                attempt_count, next_attempt_at_utc, created_at_utc, updated_at_utc)
            VALUES (
                @id, @user_id, @subscription_id, @source_plan_id, @target_plan_id,
                @target_billing_period, @target_price_id, @now, 'immediate_authorized',
                0, @now, @now, @now);
            """;
        command.AddParam("@id", id);
        command.AddParam("@user_id", userId);
        command.AddParam("@subscription_id", subscriptionId);
        command.AddParam("@source_plan_id", sourcePlanId);
        command.AddParam("@target_plan_id", targetPlanId);
        command.AddParam("@target_billing_period", targetBillingPeriod);
        command.AddParam("@target_price_id", targetPriceId);
        command.AddParam("@now", now.UtcDateTime.ToString("O"));
        await command.ExecuteNonQueryAsync();

        return new ImmediatePaddlePlanChangeAuthorization(
            new ScheduledPaddlePlanChange(
                id,
                userId,
                subscriptionId,
                sourcePlanId,
                targetPlanId,
                targetBillingPeriod,
                targetPriceId,
                now,
                0),
            "immediate_authorized",
            true);
    }

    /// <summary>
    /// Finalizes by id. The row must still belong to userId and be immediate_authorized, otherwise
    /// nothing changes and no other rows are superseded. subscriptionId only limits which other
    /// rows are replaced.
    /// </summary>
    internal Task MarkImmediateAppliedAsync(
        string id,
        string userId,
        string subscriptionId,
        DateTimeOffset now) =>
        FinalizeImmediateAuthorizationAsync(id, userId, subscriptionId, now);

    /// <summary>
    /// Cancels the authorization and stores the failure text, but only while the row is still
    /// immediate_authorized, so a row already applied or replaced stays as it is.
    /// </summary>
    internal Task MarkImmediateFailedAsync(string id, string failure, DateTimeOffset now) =>
        SetUnleasedStatusAsync(id, "immediate_authorized", "canceled", failure, now);

    /// <summary>
    /// Marks the latest matching immediate authorization as applied and
    /// supersedes the other open changes for that subscription.
    /// </summary>
    internal async Task<bool> FinalizeMatchingImmediateAuthorizationAsync(
        string userId,
        string subscriptionId,
        string targetPlanId,
        string targetBillingPeriod,
        string targetPriceId,
        DateTimeOffset now)
    {
        await using var connection = ServerDb.Create(databasePath);
        await connection.OpenAsync();
        // The select, the update and the superseding share one transaction, so replaced rows are
        // committed only together with the applied status.
        await using var transaction = await connection.BeginTransactionAsync();

        string? id;
        var query = connection.CreateCommand();
        query.Transaction = transaction;
        query.CommandText = """
            SELECT id FROM paddle_plan_changes
            WHERE user_id = @user_id
              AND subscription_id = @subscription_id
              AND target_plan_id = @target_plan_id
              AND target_billing_period = @target_billing_period
              AND target_price_id = @target_price_id
              AND status = 'immediate_authorized'
            ORDER BY created_at_utc DESC, id DESC
            LIMIT 1;
            """;
        query.AddParam("@user_id", userId);
        query.AddParam("@subscription_id", subscriptionId);
        query.AddParam("@target_plan_id", targetPlanId);
        query.AddParam("@target_billing_period", targetBillingPeriod);
        query.AddParam("@target_price_id", targetPriceId);
        // The result is null when nothing matches. The source plan is not part of this match,
        // unlike in AuthorizeImmediateAsync.
        id = (await query.ExecuteScalarAsync())?.ToString();
        if (string.IsNullOrWhiteSpace(id))
        {
            // Nothing has been written, so committing only closes the transaction; false tells the
            // caller that no authorization matched.
            await transaction.CommitAsync();
            return false;
        }

        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            UPDATE paddle_plan_changes
            SET status = 'applied', updated_at_utc = @now
            WHERE id = @id AND status = 'immediate_authorized';
            """;
        command.AddParam("@id", id);
        command.AddParam("@now", now.UtcDateTime.ToString("O"));
        // The update re-checks the status. If the row left immediate_authorized after the select,
        // zero rows change, finalized is false and nothing is superseded.
        var finalized = await command.ExecuteNonQueryAsync() == 1;
        if (finalized)
        {
            await SupersedeOtherChangesAsync(
                connection,
                transaction,
                id,
                userId,
                subscriptionId,
                now);
        }
        await transaction.CommitAsync();
        return finalized;
    }

    /// <summary>
    /// Returns up to 100 pending rows whose next attempt time has passed, with the oldest
    /// next_attempt_at_utc first; further rows come back on later calls. The rows are not claimed,
    /// so each must go through TryClaimAsync before work starts on it.
    /// </summary>
    internal async Task<IReadOnlyList<ScheduledPaddlePlanChange>> GetDueAsync(DateTimeOffset now)
    {
        await using var connection = ServerDb.Create(databasePath);
        await connection.OpenAsync();

        // Release expired leases left by a crash so those rows can be claimed again.
        var recover = connection.CreateCommand();
        // Recovered rows keep their attempt_count and next_attempt_at_utc. That next attempt time
        // had already passed when they were claimed, so the select below lists them again at once.
        recover.CommandText = """
            UPDATE paddle_plan_changes
            SET status = 'pending', lease_token = NULL, lease_expires_at_utc = NULL
            WHERE status = 'processing' AND lease_expires_at_utc <= @now;
            """;
        recover.AddParam("@now", now.UtcDateTime.ToString("O"));
        await recover.ExecuteNonQueryAsync();

        var command = connection.CreateCommand();
        // A null source_plan_id is read as 'free', so GetString never meets a null in that column.
        command.CommandText = """
            SELECT id, user_id, subscription_id, COALESCE(source_plan_id, 'free'), target_plan_id, target_billing_period,
                   target_price_id, effective_at_utc, attempt_count
            FROM paddle_plan_changes
            WHERE status = 'pending' AND next_attempt_at_utc <= @now
            ORDER BY next_attempt_at_utc
            LIMIT 100;
            """;
        command.AddParam("@now", now.UtcDateTime.ToString("O"));
        var changes = new List<ScheduledPaddlePlanChange>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            changes.Add(new ScheduledPaddlePlanChange(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetString(6),
                DateTimeOffset.Parse(reader.GetString(7)),
                reader.GetInt32(8)));
        }
        return changes;
    }

    /// <summary>
    /// Claims one listed change by moving it from pending to processing with a fresh lease token.
    /// The lease expires after leaseLifetime, or after two minutes by default. When two pollers
    /// race for the same row, only one update matches and the other caller gets null. The winner
    /// gets a copy of change carrying the token, which the processing setters and
    /// RecordFailureAsync require.
    /// </summary>
    internal async Task<ScheduledPaddlePlanChange?> TryClaimAsync(
        ScheduledPaddlePlanChange change,
        DateTimeOffset now,
        TimeSpan? leaseLifetime = null)
    {
        var leaseToken = Guid.NewGuid().ToString("N");
        await using var connection = ServerDb.Create(databasePath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE paddle_plan_changes
            SET status = 'processing', lease_token = @lease_token,
                lease_expires_at_utc = @lease_expires_at, updated_at_utc = @updated_at
            WHERE id = @id AND status = 'pending' AND next_attempt_at_utc <= @updated_at;
            """;
        command.AddParam("@lease_token", leaseToken);
        command.AddParam(
            "@lease_expires_at",
            now.Add(leaseLifetime ?? TimeSpan.FromMinutes(2)).UtcDateTime.ToString("O"));
        // @updated_at also serves as the due-time check, so a row whose next attempt was pushed
        // later after it was listed is not claimed.
        command.AddParam("@updated_at", now.UtcDateTime.ToString("O"));
        command.AddParam("@id", change.Id);
        return await command.ExecuteNonQueryAsync() == 1
            ? change with { LeaseToken = leaseToken }
            : null;
    }

    /// <summary>
    /// Lists paddle_applied rows that have reached both effective_at and their next attempt time,
    /// up to 100, with the earliest effective_at first. Like GetDueAsync, it first returns
    /// entitlement_processing rows whose lease has lapsed to paddle_applied.
    /// </summary>
    internal async Task<IReadOnlyList<ScheduledPaddlePlanChange>>
        GetAppliedEntitlementsDueAsync(DateTimeOffset now)
    {
        await using var connection = ServerDb.Create(databasePath);
        await connection.OpenAsync();

        // Releases lapsed entitlement leases so those rows can be claimed again; attempt_count is
        // kept.
        var recover = connection.CreateCommand();
        recover.CommandText = """
            UPDATE paddle_plan_changes
            SET status = 'paddle_applied', lease_token = NULL, lease_expires_at_utc = NULL
            WHERE status = 'entitlement_processing' AND lease_expires_at_utc <= @now;
            """;
        recover.AddParam("@now", now.UtcDateTime.ToString("O"));
        await recover.ExecuteNonQueryAsync();

        var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, user_id, subscription_id, COALESCE(source_plan_id, 'free'), target_plan_id,
                   target_billing_period, target_price_id, effective_at_utc, attempt_count
            FROM paddle_plan_changes
            WHERE status = 'paddle_applied'
              AND effective_at_utc <= @now
              AND next_attempt_at_utc <= @now
            ORDER BY effective_at_utc
            LIMIT 100;
            """;
        command.AddParam("@now", now.UtcDateTime.ToString("O"));
        var changes = new List<ScheduledPaddlePlanChange>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            changes.Add(new ScheduledPaddlePlanChange(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetString(6),
                DateTimeOffset.Parse(reader.GetString(7)),
                reader.GetInt32(8)));
        }
        return changes;
    }

    /// <summary>
    /// Moves a paddle_applied row to entitlement_processing with a two-minute lease, and only once
    /// effective_at has passed. Returns null when another claimer won or the row's status changed.
    /// Otherwise it returns a copy with the token that CompleteEntitlementAsync or
    /// DeferEntitlementProofAsync must present.
    /// </summary>
    internal async Task<ScheduledPaddlePlanChange?> TryClaimAppliedEntitlementAsync(
        ScheduledPaddlePlanChange change,
        DateTimeOffset now)
    {
        var leaseToken = Guid.NewGuid().ToString("N");
        await using var connection = ServerDb.Create(databasePath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE paddle_plan_changes
            SET status = 'entitlement_processing', lease_token = @lease_token,
                lease_expires_at_utc = @lease_expires_at, updated_at_utc = @updated_at
            WHERE id = @id AND status = 'paddle_applied' AND effective_at_utc <= @updated_at;
            """;
        command.AddParam("@lease_token", leaseToken);
        command.AddParam("@lease_expires_at", now.AddMinutes(2).UtcDateTime.ToString("O"));
        command.AddParam("@updated_at", now.UtcDateTime.ToString("O"));
        command.AddParam("@id", change.Id);
        return await command.ExecuteNonQueryAsync() == 1
            ? change with { LeaseToken = leaseToken }
            : null;
    }

    /// <summary>
    /// Ends the first phase: a processing row held with this token becomes paddle_applied, and
    /// GetAppliedEntitlementsDueAsync picks it up once effective_at passes. With a wrong or expired
    /// token, nothing changes.
    /// </summary>
    internal Task MarkPaddleAppliedAsync(string id, string leaseToken, DateTimeOffset now) =>
        SetProcessingStatusAsync(id, leaseToken, "paddle_applied", null, now);

    /// <summary>
    /// Finishes the second phase: only a row still in entitlement_processing under this token
    /// becomes applied.
    /// </summary>
    internal Task CompleteEntitlementAsync(string id, string leaseToken, DateTimeOffset now) =>
        SetLeasedStatusAsync(
            id,
            leaseToken,
            "entitlement_processing",
            "applied",
            null,
            now);

    /// <summary>
    /// Returns a claimed entitlement row to paddle_applied, counts the attempt and delays the next
    /// check by five minutes. A row deferred at 12:03 is listed again from 12:08. The lease token
    /// must still match, otherwise nothing changes.
    /// </summary>
    internal async Task DeferEntitlementProofAsync(
        string id,
        string leaseToken,
        DateTimeOffset now)
    {
        await using var connection = ServerDb.Create(databasePath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE paddle_plan_changes
            SET status = 'paddle_applied',
                attempt_count = attempt_count + 1,
                next_attempt_at_utc = @next_attempt,
                failure = 'The claimed operation does not yet match authoritative provider entitlement proof.',
                updated_at_utc = @updated_at,
                lease_token = NULL,
                lease_expires_at_utc = NULL
            WHERE id = @id
              AND status = 'entitlement_processing'
              AND lease_token = @lease_token;
            """;
        command.AddParam("@next_attempt", now.AddMinutes(5).UtcDateTime.ToString("O"));
        command.AddParam("@updated_at", now.UtcDateTime.ToString("O"));
        command.AddParam("@id", id);
        command.AddParam("@lease_token", leaseToken);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Records a failed processing attempt and sets the next one with a backoff of 15·2^n minutes,
    /// where n is previousAttemptCount capped at 6. So 0 gives 15 minutes, 2 gives 60, and 6 or
    /// more gives 960. If that next attempt falls after the cut-off, the row becomes
    /// failed_before_lock instead of pending. Returns true only when the computed next attempt is
    /// still before the cut-off.
    /// </summary>
    internal async Task<bool> RecordFailureAsync(
        string id,
        string leaseToken,
        int previousAttemptCount,
        string failure,
        DateTimeOffset effectiveAt,
        DateTimeOffset now)
    {
        var backoffMinutes = Math.Min(
            24 * 60,
            15 * Math.Pow(2, Math.Min(previousAttemptCount, 6)));
        var nextAttempt = now.AddMinutes(backoffMinutes);
        // For a change effective at 12:00 the cut-off is 11:25. A failure at 11:00 with 0 prior
        // attempts gives 11:15, so the row stays pending; with 1 prior attempt it gives 11:30, so
        // retries stop.
        var canRetryBeforeLock = nextAttempt <= effectiveAt.Subtract(LatestSafeAttemptLeadTime);
        await using var connection = ServerDb.Create(databasePath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE paddle_plan_changes
            SET attempt_count = attempt_count + 1,
                next_attempt_at_utc = @next_attempt,
                status = @status,
                failure = @failure,
                updated_at_utc = @updated_at,
                lease_token = NULL,
                lease_expires_at_utc = NULL
            WHERE id = @id AND status = 'processing' AND lease_token = @lease_token;
            """;
        command.AddParam("@next_attempt", nextAttempt.UtcDateTime.ToString("O"));
        command.AddParam("@status", canRetryBeforeLock ? "pending" : "failed_before_lock");
        command.AddParam(
            "@failure",
            failure.Length > 500 ? failure[..500] : failure);
        command.AddParam("@updated_at", now.UtcDateTime.ToString("O"));
        command.AddParam("@id", id);
        command.AddParam("@lease_token", leaseToken);
        await command.ExecuteNonQueryAsync();
        // The returned value comes from the computed times alone; the number of rows the update
        // touched is not read.
        return canRetryBeforeLock;
    }

    /// <summary>
    /// Cancels every pending, provider-applied or immediately authorized change
    /// of a user that has been deleted from VellaTor.
    /// </summary>
    internal async Task CancelPendingForUserAsync(
        string userId,
        string reason,
        DateTimeOffset now)
    {
        await using var connection = ServerDb.Create(databasePath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        // Rows in processing or entitlement_processing are not touched by this update. The reason
        // is stored in failure.
        command.CommandText = """
            UPDATE paddle_plan_changes
            SET status = 'canceled', failure = @reason, updated_at_utc = @updated_at
            WHERE user_id = @user_id
              AND status IN ('pending', 'paddle_applied', 'immediate_authorized');
            """;
        command.AddParam("@reason", reason);
        command.AddParam("@updated_at", now.UtcDateTime.ToString("O"));
        command.AddParam("@user_id", userId);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Closes a leased processing row as capacity_exceeded and records both counts in failure, for
    /// example "Current participant count 12 exceeds target capacity 10."
    /// </summary>
    internal Task MarkCapacityExceededAsync(
        string id,
        string leaseToken,
        int participants,
        int targetCapacity,
        DateTimeOffset now) =>
        SetProcessingStatusAsync(
            id,
            leaseToken,
            "capacity_exceeded",
            $"Current participant count {participants} exceeds target capacity {targetCapacity}.",
            now);

    /// <summary>
    /// Closes a leased processing row as lock_window_missed with a fixed failure text; like the
    /// other processing setters, it needs the current lease token.
    /// </summary>
    internal Task MarkLockWindowMissedAsync(
        string id,
        string leaseToken,
        DateTimeOffset now) =>
        SetProcessingStatusAsync(
            id,
            leaseToken,
            "lock_window_missed",
            "The downgrade could not be applied before the Paddle renewal lock window.",
            now);

    /// <summary>
    /// Changes the status of rows that carry no lease. It applies only while the row is still in
    /// expectedStatus, so a row that another path has moved on is left alone.
    /// </summary>
    private async Task SetUnleasedStatusAsync(
        string id,
        string expectedStatus,
        string status,
        string failure,
        DateTimeOffset now)
    {
        await using var connection = ServerDb.Create(databasePath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE paddle_plan_changes
            SET status = @status, failure = @failure, updated_at_utc = @updated_at
            WHERE id = @id AND status = @expected_status;
            """;
        command.AddParam("@status", status);
        command.AddParam("@failure", failure);
        command.AddParam("@updated_at", now.UtcDateTime.ToString("O"));
        command.AddParam("@id", id);
        command.AddParam("@expected_status", expectedStatus);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Applies the immediate change and supersedes older open rows in one transaction, so the
    /// superseding is never committed without the applied status.
    /// </summary>
    private async Task FinalizeImmediateAuthorizationAsync(
        string id,
        string userId,
        string subscriptionId,
        DateTimeOffset now)
    {
        await using var connection = ServerDb.Create(databasePath);
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            UPDATE paddle_plan_changes
            SET status = 'applied', updated_at_utc = @updated_at
            WHERE id = @id
              AND user_id = @user_id
              AND status = 'immediate_authorized';
            """;
        command.AddParam("@updated_at", now.UtcDateTime.ToString("O"));
        command.AddParam("@id", id);
        command.AddParam("@user_id", userId);
        var updated = await command.ExecuteNonQueryAsync();
        if (updated == 1)
        {
            await SupersedeOtherChangesAsync(
                connection,
                transaction,
                id,
                userId,
                subscriptionId,
                now);
        }
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Marks the user's other open rows of the same subscription as replaced, with a fixed failure
    /// text, inside the caller's transaction. Only rows created at or before the finalized row are
    /// affected, so a change requested after the authorization survives. If commandId matches no
    /// row, the subquery is null and COALESCE falls back to each row's own created_at_utc, so the
    /// time condition holds. Leased or already closed rows are untouched.
    /// </summary>
    private static async Task SupersedeOtherChangesAsync(
        DbConnection connection,
        DbTransaction transaction,
        string commandId,
        string userId,
        string subscriptionId,
        DateTimeOffset now)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            UPDATE paddle_plan_changes
            SET status = 'replaced', failure = 'Superseded by a confirmed immediate subscription change.',
                updated_at_utc = @updated_at
            WHERE user_id = @user_id
              AND subscription_id = @subscription_id
              AND (id <> @command_id OR @command_id IS NULL)
              AND created_at_utc <= COALESCE(
                  (SELECT finalized.created_at_utc
                   FROM paddle_plan_changes finalized
                   WHERE finalized.id = @command_id),
                  created_at_utc)
              AND status IN ('pending', 'paddle_applied', 'immediate_authorized');
            """;
        command.AddParam("@updated_at", now.UtcDateTime.ToString("O"));
        command.AddParam("@user_id", userId);
        command.AddParam("@subscription_id", subscriptionId);
        command.AddParam("@command_id", commandId, DbType.String);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Shared by the first-phase outcomes. It writes the final status and failure (a null failure
    /// clears it) and drops the lease, but only while the row is processing under the given token.
    /// Otherwise zero rows change and no error is raised.
    /// </summary>
    private async Task SetProcessingStatusAsync(
        string id,
        string leaseToken,
        string status,
        string? failure,
        DateTimeOffset now)
    {
        await using var connection = ServerDb.Create(databasePath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE paddle_plan_changes
            SET status = @status, failure = @failure, updated_at_utc = @updated_at,
                lease_token = NULL, lease_expires_at_utc = NULL
            WHERE id = @id AND status = 'processing' AND lease_token = @lease_token;
            """;
        command.AddParam("@status", status);
        command.AddParam("@failure", failure);
        command.AddParam("@updated_at", now.UtcDateTime.ToString("O"));
        command.AddParam("@id", id);
        command.AddParam("@lease_token", leaseToken);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Works like SetProcessingStatusAsync but for any expected leased status;
    /// CompleteEntitlementAsync uses it with entitlement_processing.
    /// </summary>
    private async Task SetLeasedStatusAsync(
        string id,
        string leaseToken,
        string expectedStatus,
        string status,
        string? failure,
        DateTimeOffset now)
    {
        await using var connection = ServerDb.Create(databasePath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE paddle_plan_changes
            SET status = @status, failure = @failure, updated_at_utc = @updated_at,
                lease_token = NULL, lease_expires_at_utc = NULL
            WHERE id = @id AND status = @expected_status AND lease_token = @lease_token;
            """;
        command.AddParam("@status", status);
        command.AddParam("@failure", failure);
        command.AddParam("@updated_at", now.UtcDateTime.ToString("O"));
        command.AddParam("@id", id);
        command.AddParam("@expected_status", expectedStatus);
        command.AddParam("@lease_token", leaseToken);
        await command.ExecuteNonQueryAsync();
    }
}
