/*
 * Reads and maintains Paddle billing records in a SQL database: checkout correlations, customers,
 * subscriptions, adjustments and the founder lifetime inventory. Every method that touches the
 * database opens its own connection through ServerDb.Create with the stored path and disposes it
 * in a finally block, so no connection is shared between calls. The subscription resolvers join
 * customers to subscriptions and drop any subscription whose relevant transaction has an
 * unreversed full refund or chargeback. They then map each price id through the catalog and skip
 * rows that are not subscription prices. Founder methods call the inventory helpers inside a
 * transaction before reading or changing counts. Retain lookups turn database failures into a
 * telemetry notice and a null result.
 */
using System.Data.Common;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server;

internal sealed partial class PaddleBillingStore
{
    /// <summary>
    /// Projection that yields 1 for a subscription aliased s when an approved full refund or
    /// chargeback applies and has not been undone. It applies when s has no completed transaction
    /// at all, or when it targets the latest completed one (newest occurred_at, ties broken by the
    /// highest transaction_id). It is undone only by a later approved full reversal of the matching
    /// kind: refund pairs with credit_reverse and chargeback with chargeback_reverse. Example: a
    /// refund at t1 followed by a chargeback_reverse at t2 &gt; t1 still yields 1. The inline
    /// queries below accept either reversal action.
    /// </summary>
    internal const string SubscriptionFullReversalProjectionSql =
        "CASE WHEN EXISTS (\n    SELECT 1 FROM paddle_adjustments a\n    WHERE a.subscription_id = s.subscription_id\n      AND a.status = 'approved'\n      AND a.adjustment_type = 'full'\n      AND a.action IN ('refund', 'chargeback')\n      AND (\n          NOT EXISTS (\n              SELECT 1\n              FROM paddle_transactions completed\n              WHERE completed.subscription_id = s.subscription_id\n                AND completed.status = 'completed'\n          )\n          OR a.transaction_id = (\n              SELECT latest.transaction_id\n              FROM paddle_transactions latest\n              WHERE latest.subscription_id = s.subscription_id\n                AND latest.status = 'completed'\n              ORDER BY latest.occurred_at DESC, latest.transaction_id DESC\n              LIMIT 1\n          )\n      )\n      AND NOT EXISTS (\n          SELECT 1 FROM paddle_adjustments reversal\n          WHERE reversal.transaction_id = a.transaction_id\n            AND reversal.status = 'approved'\n            AND reversal.adjustment_type = 'full'\n            AND (\n                (a.action = 'refund' AND reversal.action = 'credit_reverse')\n                OR (a.action = 'chargeback' AND reversal.action = 'chargeback_reverse')\n            )\n            AND reversal.occurred_at > a.occurred_at\n      )\n) THEN 1 ELSE 0 END";
    internal const string ResolvePurchaseConversionSql =
        "SELECT correlation.environment,\n       correlation.plan_id,\n       correlation.billing_period,\n       correlation.price_id,\n       correlation.purpose,\n       correlation.created_at,\n       correlation.consumed_at,\n       purchase_transaction.transaction_id,\n       purchase_transaction.status,\n       purchase_transaction.currency_code,\n       purchase_transaction.total\nFROM paddle_purchase_correlations correlation\nLEFT JOIN paddle_transactions purchase_transaction\n  ON purchase_transaction.transaction_id = COALESCE(\n      correlation.transaction_id,\n      (\n          SELECT fallback_transaction.transaction_id\n          FROM paddle_transactions fallback_transaction\n          WHERE correlation.transaction_id IS NULL\n            AND correlation.subscription_id IS NOT NULL\n            AND fallback_transaction.subscription_id = correlation.subscription_id\n            AND fallback_transaction.status = 'completed'\n            AND fallback_transaction.occurred_at >= correlation.created_at\n          ORDER BY fallback_transaction.occurred_at ASC,\n                   fallback_transaction.transaction_id ASC\n          LIMIT 1\n      ))\nWHERE correlation.correlation_id = @id\nLIMIT 1;";
    /// <summary>
    /// Path handed to ServerDb.Create for each fresh connection.
    /// </summary>
    private readonly string _databasePath;
    private readonly PaddleCatalog _catalog; // Immutable runtime price binding; never overwritten by account/desktop APIs.
    /// <summary>
    /// Total founder lifetime slots; remaining is this minus reserved plus granted, floored at
    /// zero.
    /// </summary>
    private readonly int _founderLifetimeCap;
    private readonly Func<Task>? _beforeCheckoutCommitHook;

    internal PaddleBillingStore(
        string databasePath,
        PaddleCatalog? catalog = null,
        int? founderLifetimeCap = null,
        Func<Task>? beforeCheckoutCommitHook = null)
    {
        _databasePath = databasePath;
        // A null catalog falls back to one built from the environment.
        _catalog = catalog ?? PaddleCatalog.FromEnvironment();
        // Precedence is the explicit argument, then the environment variable if it parses as an
        // int, else 1000. An unset or non-numeric variable gives 1000, while an explicit or parsed
        // 0 or negative value is kept as is.
        _founderLifetimeCap = founderLifetimeCap
            ?? (int.TryParse(Environment.GetEnvironmentVariable("VELLATOR_FOUNDER_LIFETIME_CAP"), out var configuredCap)
                ? configuredCap
                : 1000);
        _beforeCheckoutCommitHook = beforeCheckoutCommitHook;
    }

    // Return the existing intent's own idempotency key so an equal-digest retry can mint
    // a fresh anonymous verifier, while a different-digest retry reaches the immutable refusal.
    internal async Task<string?> FindActiveCheckoutIdempotencyKeyAsync(
        string userId, string planId, string billingPeriod, string source,
        string? upgradeMoment, DateTimeOffset now, string purpose,
        int intentRevision, string? intentDigest, string? aggregateId)
    {
        // The SQL and the in-loop checks compare stored columns against these normalized forms,
        // not against the raw arguments.
        var normalizedPurpose = NormalizePurpose(purpose);
        var normalizedSource = NormalizeAttribution(source, "app");
        var normalizedUpgradeMoment = NormalizeAttribution(upgradeMoment, null);
        var normalizedDigest = NormalizeIntentDigest(intentDigest);
        var normalizedAggregateId = NormalizeAggregateId(aggregateId);
        var connection = ServerDb.Create(_databasePath);
        try
        {
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            // Matches only unexpired rows for the exact user/plan/period/purpose/source tuple.
            // upgrade_moment needs the explicit IS NULL branch because NULL = NULL is not true in
            // SQL. Rows come newest first and are capped at 32, so a matching row older than the
            // 32 newest candidates is not found.
            command.CommandText =
                "SELECT idempotency_key, intent_revision, intent_digest, aggregate_id\nFROM paddle_purchase_correlations\nWHERE user_id = @user_id\n  AND plan_id = @plan_id\n  AND billing_period = @billing_period\n  AND purpose = @purpose\n  AND source = @source\n  AND ((upgrade_moment = @upgrade_moment) OR (upgrade_moment IS NULL AND @upgrade_moment IS NULL))\n  AND expires_at >= @now\nORDER BY created_at DESC\nLIMIT 32;";
            command.AddParam("@user_id", userId);
            command.AddParam("@plan_id", planId);
            command.AddParam("@billing_period", billingPeriod);
            command.AddParam("@purpose", normalizedPurpose);
            command.AddParam("@source", normalizedSource);
            // Null is sent as DBNull so the parameter is SQL NULL and the IS NULL branch can
            // match.
            command.AddParam("@upgrade_moment", normalizedUpgradeMoment ?? (object)DBNull.Value);
            // The time is converted to UTC and formatted with the round-trip "O" pattern before
            // binding.
            command.AddParam("@now", now.UtcDateTime.ToString("O"));
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Rows without a key, or from a different intent revision, are never returned.
                if (reader.IsDBNull(0) || reader.GetInt32(1) != intentRevision) continue;
                var existingDigest = reader.IsDBNull(2) ? null : reader.GetString(2);
                var existingAggregate = reader.IsDBNull(3) ? null : reader.GetString(3);
                // Digest and aggregate must both match ordinally, and null equals only null. A
                // stored digest with a null request digest is therefore skipped, as is a digest
                // that differs only in case.
                if (!string.Equals(existingDigest, normalizedDigest, StringComparison.Ordinal) ||
                    !string.Equals(existingAggregate, normalizedAggregateId, StringComparison.Ordinal)) continue;
                // The first qualifying row is the newest, because of the ORDER BY.
                return reader.GetString(0);
            }
            return null;
        }
        finally { await connection.DisposeAsync(); }
    }

    /// <summary>
    /// Expires stale reservations inside the same transaction before reading, so they do not count
    /// as used.
    /// </summary>
    internal async Task<int> GetFounderLifetimeRemainingAsync(DateTimeOffset now)
    {
        var connection = ServerDb.Create(_databasePath);
        try
        {
            await connection.OpenAsync();
            var transaction = await connection.BeginTransactionAsync();
            try
            {
                await ExpireFounderReservationsAsync(connection, transaction, now);
                var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText =
                    "SELECT reserved_count, granted_count\nFROM founder_lifetime_inventory\nWHERE id = 1;";
                await using var reader = await command.ExecuteReaderAsync();
                // A missing inventory row counts as zero used and yields the full cap. Example:
                // cap 1000, reserved 12, granted 980 gives 8; a used total of 1005 gives 0 through
                // Math.Max.
                var used = await reader.ReadAsync() ? reader.GetI32(0) + reader.GetI32(1) : 0;
                // The reader is closed before CommitAsync so the commit does not run with an open
                // result set on the connection.
                await reader.DisposeAsync();
                // The commit persists whatever the expiry step changed, even though this method
                // only reads afterwards.
                await transaction.CommitAsync();
                return Math.Max(0, _founderLifetimeCap - used);
            }
            finally { await transaction.DisposeAsync(); }
        }
        finally
        {
            await connection.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns the most recently recorded customer id for the user, or null when the user has none.
    /// </summary>
    internal async Task<string?> ResolveCustomerIdForUserAsync(string userId)
    {
        var connection = ServerDb.Create(_databasePath);
        try
        {
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText =
                "SELECT customer_id FROM paddle_customers\nWHERE user_id = @user_id\nORDER BY occurred_at DESC\nLIMIT 1;";
            command.AddParam("@user_id", userId);
            return await command.ExecuteScalarAsync() is { } value ? value.ToString() : null;
        }
        finally { await connection.DisposeAsync(); }
    }

    /// <summary>
    /// Picks the linked customer from the user's most recently updated correlation in the given
    /// environment. The customer row must still belong to the same user and must not be erased.
    /// </summary>
    internal async Task<string?> ResolveRetainCustomerIdAsync(string userId, string environment)
    {
        var connection = ServerDb.Create(_databasePath);
        try
        {
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            // The user id expression is a parameter name here, so the value is bound rather than
            // spliced into the SQL; @environment is already fixed in the text.
            command.CommandText = RetainCustomerSql("@user_id");
            command.AddParam("@user_id", userId);
            command.AddParam("@environment", environment);
            return await command.ExecuteScalarAsync() is { } value ? value.ToString() : null;
        }
        finally { await connection.DisposeAsync(); }
    }

    // Retain lookup exists only to pre-fill Paddle checkout. A provider or Npgsql
    // failure must not cascade into an unexpected generic 500 from this route.
    internal async Task<string?> TryResolveRetainCustomerIdAsync(string userId, string environment)
    {
        // Only DbException is absorbed; any other exception still propagates to the caller.
        try { return await ResolveRetainCustomerIdAsync(userId, environment); }
        catch (DbException error)
        {
            // The notice is tagged paddle.retain_lookup_failed, and the null result lets checkout
            // go ahead without a pre-filled customer.
            Telemetry.CaptureNotice(DescribeRetainLookupFailure(error), "billing", new[] { "paddle.retain_lookup_failed" });
            return null;
        }
    }

    /// <summary>
    /// Builds the telemetry text from the exception type, its SqlState (or "none") and the message
    /// cut to 300 characters plus an ellipsis. Example: a 450-character message becomes its first
    /// 300 characters followed by "…".
    /// </summary>
    internal static string DescribeRetainLookupFailure(DbException ex)
    {
        // Retain is only a checkout hint. Paddle's own state and the later webhook remain
        // authoritative, so a temporary lookup/token failure must not become a checkout 500.
        var sanitized = ex.Message.Length > 300 ? ex.Message[..300] + "…" : ex.Message;
        return "Paddle Retain customer lookup failed after the checkout correlation was created; checkout continues without the hint " +
               $"({ex.GetType().Name}, SqlState={ex.SqlState ?? "none"}: {sanitized})";
    }

    private static string RetainCustomerSql(string userIdExpression) =>
        "SELECT correlation.linked_customer_id\nFROM paddle_purchase_correlations correlation\nINNER JOIN paddle_customers customer\n    ON customer.customer_id = correlation.linked_customer_id\nWHERE correlation.user_id = " + userIdExpression + "\n  AND correlation.environment = @environment\n  AND customer.user_id = correlation.user_id\n  AND customer.erased_at_utc IS NULL\nORDER BY correlation.updated_at DESC\nLIMIT 1;";

    /// <summary>
    /// Returns every customer id for the user, newest first, or an empty list when there are none.
    /// </summary>
    internal async Task<IReadOnlyList<string>> ResolveCustomerIdsForUserAsync(string userId)
    {
        var connection = ServerDb.Create(_databasePath);
        try
        {
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText =
                "SELECT customer_id FROM paddle_customers\nWHERE user_id = @user_id\nORDER BY occurred_at DESC;";
            command.AddParam("@user_id", userId);
            var customerIds = new List<string>();
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                customerIds.Add(reader.GetString(0));
            return customerIds;
        }
        finally { await connection.DisposeAsync(); }
    }

    /// <summary>
    /// True when any of the user's customers has a subscription in a billable status. Unlike the
    /// resolvers below, this applies no refund or chargeback filter.
    /// </summary>
    internal async Task<bool> HasPotentiallyBillableSubscriptionForUserAsync(string userId)
    {
        var connection = ServerDb.Create(_databasePath);
        try
        {
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText =
                "SELECT 1\nFROM paddle_customers customer\nINNER JOIN paddle_subscriptions subscription\n    ON subscription.customer_id = customer.customer_id\nWHERE customer.user_id = @user_id\n  AND subscription.status IN ('active', 'trialing', 'past_due', 'paused')\nLIMIT 1;";
            command.AddParam("@user_id", userId);
            return await command.ExecuteScalarAsync() is not null;
        }
        finally { await connection.DisposeAsync(); }
    }

    /// <summary>
    /// True when the user has a correlation that is not yet consumed and has not expired at now.
    /// </summary>
    internal async Task<bool> HasPendingCheckoutForUserAsync(string userId, DateTimeOffset now)
    {
        var connection = ServerDb.Create(_databasePath);
        try
        {
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText =
                "SELECT 1 FROM paddle_purchase_correlations\nWHERE user_id = @user_id\n  AND consumed_at IS NULL\n  AND expires_at >= @now\nLIMIT 1;";
            command.AddParam("@user_id", userId);
            command.AddParam("@now", now.UtcDateTime.ToString("O"));
            return await command.ExecuteScalarAsync() is not null;
        }
        finally { await connection.DisposeAsync(); }
    }

    /// <summary>
    /// Runs in one transaction and releases the user's identity from founder claims. It counts the
    /// user's reserved claims, subtracts that count from reserved_count, deletes non-granted claims
    /// and anonymizes granted ones. The count must run before the DELETE, because the DELETE
    /// removes the reserved rows it counts.
    /// </summary>
    internal async Task EraseFounderIdentityAsync(string userId, DateTimeOffset now)
    {
        var connection = ServerDb.Create(_databasePath);
        try
        {
            await connection.OpenAsync();
            var transaction = await connection.BeginTransactionAsync();
            try
            {
                // The inventory lock is taken before counting, so the count and the decrement
                // below work on the same state within this transaction.
                await LockFounderInventoryAsync(connection, transaction);
                var countCommand = connection.CreateCommand();
                countCommand.Transaction = transaction;
                countCommand.CommandText =
                    "SELECT COUNT(*) FROM founder_lifetime_claims\nWHERE user_id = @user_id AND status = 'reserved';";
                countCommand.AddParam("@user_id", userId);
                var reserved = Convert.ToInt32(await countCommand.ExecuteScalarAsync());
                // The decrement clamps at zero. Example: reserved_count 3 with 5 reserved claims
                // for this user sets it to 0, not -2.
                if (reserved > 0)
                    await ExecuteAsync(
                        connection, transaction,
                        "UPDATE founder_lifetime_inventory\nSET reserved_count = CASE\n        WHEN reserved_count >= @reserved THEN reserved_count - @reserved\n        ELSE 0\n    END,\n    updated_at = @updated_at\nWHERE id = 1;",
                        parameters =>
                        {
                            parameters("@reserved", reserved);
                            parameters("@updated_at", now.UtcDateTime.ToString("O"));
                        });
                // Removes reserved claims and any other status except granted.
                await ExecuteAsync(
                    connection,
                    transaction,
                    "DELETE FROM founder_lifetime_claims\nWHERE user_id = @user_id AND status <> 'granted';",
                    parameters => parameters("@user_id", userId));
                // Granted claims stay, so granted_count remains matched by rows, but they lose
                // their link to the user. Both replacement ids are generated once per call, so all
                // of the user's granted rows receive the same pair, and customer_id is cleared.
                await ExecuteAsync(
                    connection, transaction,
                    "UPDATE founder_lifetime_claims\nSET correlation_id = @correlation_id,\n    user_id = @anonymous_user_id,\n    customer_id = NULL,\n    updated_at = @updated_at\nWHERE user_id = @user_id AND status = 'granted';",
                    parameters =>
                    {
                        parameters("@correlation_id", $"deleted-founder-claim-{Guid.NewGuid():N}");
                        parameters("@anonymous_user_id", $"deleted-founder-user-{Guid.NewGuid():N}");
                        parameters("@updated_at", now.UtcDateTime.ToString("O"));
                        parameters("@user_id", userId);
                    });
                // If any step throws, CommitAsync is skipped and disposing the uncommitted
                // transaction rolls it back, leaving counts and claims unchanged.
                await transaction.CommitAsync();
            }
            finally { await transaction.DisposeAsync(); }
        }
        finally { await connection.DisposeAsync(); }
    }

    /// <summary>
    /// Considers only active or trialing subscriptions. A subscription is excluded when an approved
    /// full refund or chargeback hits its latest completed transaction, or any transaction when
    /// none is completed, unless a later approved full reversal of either kind exists.
    /// Subscriptions are tried newest first.
    /// </summary>
    internal async Task<PaddleActiveSubscription?> ResolveActiveSubscriptionForUserAsync(string userId)
    {
        var connection = ServerDb.Create(_databasePath);
        try
        {
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText =
                "SELECT s.subscription_id, s.price_id, s.status, s.current_period_ends_at,\n       s.scheduled_action, c.customer_id\nFROM paddle_customers c\nINNER JOIN paddle_subscriptions s ON s.customer_id = c.customer_id\nWHERE c.user_id = @user_id\n  AND s.status IN ('active', 'trialing')\n  AND NOT EXISTS (\n      SELECT 1\n      FROM paddle_adjustments a\n      WHERE a.subscription_id = s.subscription_id\n        AND a.status = 'approved'\n        AND a.adjustment_type = 'full'\n        AND a.action IN ('refund', 'chargeback')\n        AND (\n            NOT EXISTS (\n                SELECT 1\n                FROM paddle_transactions completed\n                WHERE completed.subscription_id = s.subscription_id\n                  AND completed.status = 'completed'\n            )\n            OR a.transaction_id = (\n                SELECT latest.transaction_id\n                FROM paddle_transactions latest\n                WHERE latest.subscription_id = s.subscription_id\n                  AND latest.status = 'completed'\n                ORDER BY latest.occurred_at DESC, latest.transaction_id DESC\n                LIMIT 1\n            )\n        )\n        AND NOT EXISTS (\n            SELECT 1\n            FROM paddle_adjustments reversal\n            WHERE reversal.transaction_id = a.transaction_id\n              AND reversal.status = 'approved'\n              AND reversal.adjustment_type = 'full'\n              AND reversal.action IN ('chargeback_reverse', 'credit_reverse')\n              AND reversal.occurred_at > a.occurred_at\n        )\n  )\nORDER BY s.occurred_at DESC, s.subscription_id DESC;";
            command.AddParam("@user_id", userId);
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var priceId = reader.IsDBNull(1) ? null : reader.GetString(1);
                var price = _catalog.Resolve(priceId);
                // Unknown prices (null) and non-subscription purposes are skipped, so the first
                // row that resolves to a subscription price wins.
                if (price?.Purpose != "subscription") continue;
                // Plan and billing period come from the catalog, not from stored columns.
                return new PaddleActiveSubscription(
                    reader.GetString(0), price.PlanId,
                    price.BillingPeriod, reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.IsDBNull(4) ? null : reader.GetString(4), reader.GetString(5));
            }
            // Null when no row resolves to a subscription price.
            return null;
        }
        finally { await connection.DisposeAsync(); }
    }

    // Team management is intentionally stricter and intentionally separate from
    // the legacy resolver: signed public server memberships/configuration remain the
    // durable Team authority, while a seat-backed Team Paddle price may later exist
    // under the same generic active/trialing rules without becoming a local seat.
    internal async Task<PaddleActiveSubscription?> ResolveManagedSubscriptionForUserAsync(string userId)
        => await ResolveManagedSubscriptionForUserAsync(userId, includeTeamSubscriptions: true);

    /// <summary>
    /// Same resolution as the managed variant, but plans whose id starts with "team_" are skipped.
    /// </summary>
    internal async Task<PaddleActiveSubscription?> ResolvePersonalManagedSubscriptionForUserAsync(string userId)
        => await ResolveManagedSubscriptionForUserAsync(userId, includeTeamSubscriptions: false);

    /// <summary>
    /// Wider than the active resolver: past_due and paused subscriptions also qualify, with the
    /// same refund and chargeback exclusion.
    /// </summary>
    private async Task<PaddleActiveSubscription?> ResolveManagedSubscriptionForUserAsync(string userId, bool includeTeamSubscriptions)
    {
        var connection = ServerDb.Create(_databasePath);
        try
        {
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText =
                "SELECT s.subscription_id, s.price_id, s.status, s.current_period_ends_at,\n       s.scheduled_action, c.customer_id\nFROM paddle_customers c\nINNER JOIN paddle_subscriptions s ON s.customer_id = c.customer_id\nWHERE c.user_id = @user_id\n  AND s.status IN ('active', 'trialing', 'past_due', 'paused')\n  AND NOT EXISTS (\n      SELECT 1\n      FROM paddle_adjustments a\n      WHERE a.subscription_id = s.subscription_id\n        AND a.status = 'approved'\n        AND a.adjustment_type = 'full'\n        AND a.action IN ('refund', 'chargeback')\n        AND (\n            NOT EXISTS (\n                SELECT 1\n                FROM paddle_transactions completed\n                WHERE completed.subscription_id = s.subscription_id\n                  AND completed.status = 'completed'\n            )\n            OR a.transaction_id = (\n                SELECT latest.transaction_id\n                FROM paddle_transactions latest\n                WHERE latest.subscription_id = s.subscription_id\n                  AND latest.status = 'completed'\n                ORDER BY latest.occurred_at DESC, latest.transaction_id DESC\n                LIMIT 1\n            )\n        )\n        AND NOT EXISTS (\n            SELECT 1\n            FROM paddle_adjustments reversal\n            WHERE reversal.transaction_id = a.transaction_id\n              AND reversal.status = 'approved'\n              AND reversal.adjustment_type = 'full'\n              AND reversal.action IN ('chargeback_reverse', 'credit_reverse')\n              AND reversal.occurred_at > a.occurred_at\n        )\n  )\nORDER BY s.occurred_at DESC, s.subscription_id DESC;";
            command.AddParam("@user_id", userId);
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var priceId = reader.IsDBNull(1) ? null : reader.GetString(1);
                var price = _catalog.Resolve(priceId);
                if (price?.Purpose != "subscription") continue;
                // Example: with includeTeamSubscriptions false, a "team_pro" plan is skipped and
                // the next newer-to-older row is tried, while "pro" is returned.
                if (!includeTeamSubscriptions && price.PlanId.StartsWith("team_", StringComparison.Ordinal)) continue;
                return new PaddleActiveSubscription(
                    reader.GetString(0), price.PlanId,
                    price.BillingPeriod, reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.IsDBNull(4) ? null : reader.GetString(4), reader.GetString(5));
            }
            // Null when every row was filtered out or the user has no qualifying subscription.
            return null;
        }
        finally { await connection.DisposeAsync(); }
    }
}
