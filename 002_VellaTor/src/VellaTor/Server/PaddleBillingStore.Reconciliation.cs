/*
 * Writes Paddle billing state into the server database along two paths: webhook envelopes go
 * through ProcessAsync, and Merchant-API subscription listings go through the reconciliation
 * methods. Each path opens its own connection and transaction, records a per-customer subscription
 * observation, and upserts rows with timestamp guards so older data does not overwrite newer data.
 * Each path that reaches the entitlement step recomputes the customer's cached entitlement before
 * committing. Webhooks advance the observation, and a reconciliation whose earlier observation can
 * no longer be claimed rolls back, which fences listings against webhooks committed in the
 * meantime.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server;

/// <summary>Persists verified Paddle events as authoritative, idempotent billing state.</summary>
internal sealed partial class PaddleBillingStore
{
    /// <summary>
    /// Atomically installs a same-customer Merchant-API subscription snapshot
    /// and recomputes the one cached entitlement row. This is read repair, not
    /// a second webhook stream: the customer is explicit, stale timestamps lose,
    /// and a concurrent checkout waits on the same subscription transaction.
    /// Callers may discard malformed/un-reconcilable subscription rows before
    /// entrusting the slim authenticated snapshot to this method.
    /// </summary>
    internal Task<bool> ReconcileSubscriptionsAsync(
        string customerId,
        IReadOnlyList<PaddleSubscriptionSnapshot> subscriptions,
        DateTimeOffset processedAt,
        PaddleSubscriptionObservation? observation,
        CancellationToken cancellationToken = default)
        => ReconcileSubscriptionsCoreAsync(
            customerId,
            subscriptions,
            processedAt,
            observation ?? throw new ArgumentNullException(nameof(observation)),
            cancellationToken);

    /// <summary>
    /// Rereads Paddle until an unchanged listing is installed atomically. The
    /// local observation fence prevents a page fetched before an accepted
    /// webhook from writing after that authenticated event commits.
    /// </summary>
    internal async Task ReconcileFreshSubscriptionsAsync(
        string customerId,
        PaddleApiClient api,
        CancellationToken cancellationToken)
    {
        // At most two attempts are made. Each attempt captures a new observation and a new
        // listing, so a listing that loses the fence is thrown away instead of installed. For
        // example, if a webhook commits during attempt 0, the claim is refused, false comes back,
        // and attempt 1 rereads.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // The observation is captured before the API call so that any webhook accepted while
            // the page is in flight makes the later claim fail; capturing it afterwards would miss
            // that window.
            var observation = await CaptureSubscriptionObservationAsync(cancellationToken);
            var listed = await api.ListSubscriptionsAsync(customerId, cancellationToken);
            // The local clock, not a Paddle timestamp, becomes processedAt. It lands in
            // updated_at, in the absence marks and in the entitlement recomputation.
            if (await ReconcileSubscriptionsAsync(
                    customerId, listed, DateTimeOffset.UtcNow, observation,
                    cancellationToken))
                return;
        }

        // Reached only when both attempts returned false. Nothing has been written and no
        // exception is raised, so the stored state simply stays as the webhooks left it.
        Telemetry.CaptureNotice(
            "Paddle subscription reconciliation deferred after concurrent billing updates.",
            "billing",
            "paddle.subscription_reconcile_contended");
    }

    /// <summary>
    /// Validates the listing, then either claims the observation or advances it, in one
    /// transaction. It upserts each subscription and, only when an observation was supplied, marks
    /// stored subscriptions absent from the listing as canceled. It then recomputes entitlement and
    /// commits. It returns false only when the claim is refused; every other failure throws.
    /// </summary>
    private async Task<bool> ReconcileSubscriptionsCoreAsync(
        string customerId,
        IReadOnlyList<PaddleSubscriptionSnapshot> subscriptions,
        DateTimeOffset processedAt,
        PaddleSubscriptionObservation? observation,
        CancellationToken cancellationToken)
    {
        // Every check up to the database open runs before any connection exists, so a malformed
        // listing throws InvalidDataException with no write at all.
        ArgumentException.ThrowIfNullOrWhiteSpace(customerId);
        if (subscriptions.Any(item =>
                !string.Equals(item.CustomerId, customerId, StringComparison.Ordinal)))
        {
            throw new InvalidDataException(
                "Paddle returned a subscription for the wrong customer.");
        }
        // The set doubles as the source for absence detection later. An empty listing passes
        // validation and leaves the set empty, so with an observation every stored subscription of
        // the customer is then marked absent.
        var returnedIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var subscription in subscriptions)
        {
            if (string.IsNullOrWhiteSpace(subscription.Id) ||
                !returnedIds.Add(subscription.Id))
            {
                throw new InvalidDataException(
                    "Paddle returned an empty or duplicate subscription ID.");
            }
        }

        await using var connection = ServerDb.Create(_databasePath);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        // The claim runs on the same connection and transaction as the writes that follow, so the
        // fence check and the installed rows commit or roll back together.
        if (observation is not null &&
            !await observation.TryClaimAsync(
                _databasePath,
                connection,
                transaction,
                customerId,
                cancellationToken))
        {
            // A refused claim rolls back explicitly and reports false, which
            // ReconcileFreshSubscriptionsAsync treats as a signal to refetch.
            await transaction.RollbackAsync(cancellationToken);
            return false;
        }
        if (observation is null)
        {
            // Without an observation, this advances the customer's observation the same way
            // ProcessAsync does for webhooks, inside this transaction.
            await PaddleSubscriptionObservation.AdvanceAsync(
                connection, transaction, customerId, cancellationToken);
        }

        // Ordering is by this store's canonical subscription ID, never by
        // Paddle's response order. Use stable ordinal identity for both the
        // database read and the in-memory lookup: it must not depend on
        // invariant collation or the host CultureInfo.
        foreach (var subscription in subscriptions.OrderBy(
            item => item.Id, StringComparer.Ordinal))
        {
            // Cancelling between subscriptions throws before commit, so none of the rows upserted
            // so far in this call are committed.
            cancellationToken.ThrowIfCancellationRequested();
            // Records whether the stored row already equals the snapshot, so that correlation
            // linking still runs when the upsert's guard leaves the row untouched and reports zero
            // rows.
            var identicalStoredState = false;
            await using (var lookup = connection.CreateCommand())
            {
                lookup.Transaction = transaction;
                lookup.CommandText = """
SELECT customer_id, status, product_id, price_id, scheduled_action,
       current_period_ends_at, occurred_at, reconciliation_absent
FROM paddle_subscriptions WHERE subscription_id = @id;
""";
                lookup.AddParam("@id", subscription.Id);
                await using var reader = await lookup.ExecuteReaderAsync(cancellationToken);
                if (await reader.ReadAsync(cancellationToken))
                {
                    // A stored row with this ID under another customer aborts the whole
                    // reconciliation rather than skipping the row.
                    if (!string.Equals(reader.GetString(0), customerId, StringComparison.Ordinal))
                    {
                        throw new InvalidDataException(
                            "Paddle subscription belongs to a different customer.");
                    }
                    // All snapshot fields must match, and the stored occurred_at is parsed back
                    // and compared with UpdatedAt. reconciliation_absent must be 0, so a row
                    // previously marked absent is never treated as identical even when every field
                    // matches.
                    identicalStoredState = reader.GetString(1) == subscription.Status &&
                        Optional(2) == subscription.ProductId &&
                        Optional(3) == subscription.PriceId &&
                        Optional(4) == subscription.ScheduledAction &&
                        Optional(5) == subscription.PeriodEndsAt &&
                        DateTimeOffset.Parse(
                            reader.GetString(6), CultureInfo.InvariantCulture) == subscription.UpdatedAt &&
                        reader.GetI32(7) == 0;

                    // Maps SQL NULL to a C# null, so that null-to-null comparisons in the
                    // expression above count as equal.
                    string? Optional(int column)
                        => reader.IsDBNull(column)
                            ? null
                            : reader.GetString(column);
                }
            }

            // The update fires only for the same customer and either a strictly newer Paddle
            // timestamp, or an absent-marked row at an equal timestamp during a complete
            // observation. Example: stored 10:00 with absent=1 and a snapshot at 10:00 with an
            // observation revives the row. Stored 10:05 against a snapshot at 10:00 leaves it
            // alone and returns 0. Timestamps are compared as text, which keeps time order because
            // both sides use the fixed-width UTC round-trip format.
            var rows = await ExecuteAsync(
                connection,
                transaction,
                """
INSERT INTO paddle_subscriptions(
    subscription_id, customer_id, status, product_id, price_id, scheduled_action,
    current_period_ends_at, occurred_at, updated_at, reconciliation_absent)
VALUES (@id, @customer_id, @status, @product_id, @price_id, @scheduled_action,
        @period_end, @occurred_at, @updated_at, 0)
ON CONFLICT(subscription_id) DO UPDATE SET
    status = excluded.status,
    product_id = excluded.product_id,
    price_id = excluded.price_id,
    scheduled_action = excluded.scheduled_action,
    current_period_ends_at = excluded.current_period_ends_at,
    occurred_at = excluded.occurred_at,
    updated_at = excluded.updated_at,
    reconciliation_absent = 0
WHERE paddle_subscriptions.customer_id = excluded.customer_id
  AND (paddle_subscriptions.occurred_at < excluded.occurred_at
    OR (paddle_subscriptions.reconciliation_absent = 1
      AND paddle_subscriptions.occurred_at = excluded.occurred_at
      AND @complete_observation = 1));
""",
                parameters =>
                {
                    parameters("@id", subscription.Id);
                    parameters("@customer_id", subscription.CustomerId);
                    parameters("@status", subscription.Status);
                    parameters("@product_id", subscription.ProductId);
                    parameters("@price_id", subscription.PriceId);
                    parameters("@scheduled_action", subscription.ScheduledAction);
                    parameters("@period_end", subscription.PeriodEndsAt);
                    parameters(
                        "@occurred_at",
                        subscription.UpdatedAt.UtcDateTime.ToString("O"));
                    parameters("@updated_at", processedAt.UtcDateTime.ToString("O"));
                    // Distinguishes a fenced full listing from an unfenced one. Only a fenced
                    // listing may revive rows it previously marked absent.
                    parameters("@complete_observation", observation is null ? 0 : 1);
                });
            // Linking is skipped when a stale snapshot was rejected, so an out-of-date listing
            // cannot attach a purchase correlation. CreatedAt falls back to UpdatedAt when Paddle
            // gave no creation time.
            if (rows > 0 || identicalStoredState)
            {
                await TryLinkPurchaseCorrelationAsync(
                    connection,
                    transaction,
                    subscription.PurchaseCorrelationId,
                    subscription.PriceId,
                    subscription.CustomerId,
                    subscription.CreatedAt ?? subscription.UpdatedAt,
                    processedAt,
                    subscriptionId: subscription.Id);
            }
        }

        // Absence is inferred only from a fenced listing. Every stored subscription of this
        // customer whose ID was not returned is set to canceled with reconciliation_absent=1.
        // occurred_at is left unchanged, so the next ordering comparison still uses Paddle's last
        // time.
        if (observation is not null)
        {
            // IDs are collected first and updated afterwards, so the reader is closed before
            // update commands run on the same connection.
            var missingIds = new List<string>();
            await using (var lookup = connection.CreateCommand())
            {
                lookup.Transaction = transaction;
                lookup.CommandText = """
SELECT subscription_id FROM paddle_subscriptions
WHERE customer_id = @customer_id ORDER BY subscription_id;
""";
                lookup.AddParam("@customer_id", customerId);
                await using var reader = await lookup.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    var id = reader.GetString(0);
                    if (!returnedIds.Contains(id))
                        missingIds.Add(id);
                }
            }

            foreach (var id in missingIds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await ExecuteAsync(connection, transaction, """
UPDATE paddle_subscriptions
SET status = 'canceled', reconciliation_absent = 1, updated_at = @now
WHERE customer_id = @customer_id AND subscription_id = @id;
""", parameters =>
                {
                    parameters("@customer_id", customerId);
                    parameters("@id", id);
                    parameters("@now", processedAt.UtcDateTime.ToString("O"));
                });
            }
        }

        // Entitlement is recomputed after every subscription row has changed and within the same
        // transaction, so the cached row never reflects a half-installed listing.
        await ReconcileCustomerEntitlementAsync(
            connection, transaction, customerId, _catalog, processedAt,
            reportUnlinkedCustomer: true);
        // A last cancellation check before commit. Cancelling here discards all work done above.
        cancellationToken.ThrowIfCancellationRequested();
        await transaction.CommitAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Parses the envelope, deduplicates by event ID, and advances the customer's observation. It
    /// then upserts the entity the event type names, links purchase correlations, and recomputes
    /// entitlement when the purchase purpose allows. All of this runs in one transaction, which
    /// commits before the result is built.
    /// </summary>
    internal async Task<PaddleWebhookProcessResult?> ProcessAsync(
        JsonDocument envelope,
        DateTimeOffset processedAt)
    {
        var root = envelope.RootElement;
        var eventId = RequiredString(root, "event_id");
        var eventType = RequiredString(root, "event_type");
        // RoundtripKind keeps the offset carried in the string, so the UTC conversion further down
        // gives the same instant Paddle reported.
        var occurredAt = DateTimeOffset.Parse(
            RequiredString(root, "occurred_at"),
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind);
        // Envelope fields are checked before the database is opened, so a malformed envelope
        // throws without inserting its event ID.
        if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Paddle webhook data must be an object.");

        await using var connection = ServerDb.Create(_databasePath);
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        // The founder inventory lock is taken before the event row or any entity row is written.
        // It applies to adjustments and to completed transactions whose first item resolves to the
        // founder_lifetime plan.
        if (eventType is "adjustment.created" or "adjustment.updated" ||
            (eventType == "transaction.completed" &&
             _catalog.Resolve(FirstItemPriceString(data, "id"))?.PlanId == "founder_lifetime"))
            await LockFounderInventoryAsync(connection, transaction);
        // ON CONFLICT DO NOTHING makes a replayed event_id insert zero rows; that zero is the
        // duplicate signal below.
        var rows = await ExecuteAsync(
            connection,
            transaction,
            """
INSERT INTO paddle_webhook_events(event_id, event_type, occurred_at, processed_at)
VALUES (@event_id, @event_type, @occurred_at, @processed_at)
ON CONFLICT(event_id) DO NOTHING;
""",
            parameters =>
            {
                parameters("@event_id", eventId);
                parameters("@event_type", eventType);
                parameters("@occurred_at", occurredAt.UtcDateTime.ToString("O"));
                parameters("@processed_at", processedAt.UtcDateTime.ToString("O"));
            });
        if (rows == 0)
        {
            // A duplicate rolls back everything in the transaction, including the founder lock,
            // and reports Duplicate with no plan change.
            await transaction.RollbackAsync();
            return new PaddleWebhookProcessResult(
                eventId, eventType, Duplicate: true, PreviousPlan: null,
                CurrentPlan: null, ActivationLatencySeconds: null);
        }

        // For customer.* events the customer is the entity itself, so data.id is used when data
        // has no customer_id. Advancing here makes a reconciliation that captured its observation
        // earlier fail its claim.
        var observedCustomerId = OptionalString(data, "customer_id") ??
            (eventType.StartsWith("customer.", StringComparison.Ordinal)
                ? OptionalString(data, "id") : null);
        if (!string.IsNullOrWhiteSpace(observedCustomerId))
            await PaddleSubscriptionObservation.AdvanceAsync(
                connection, transaction, observedCustomerId);
        // Event types not listed here still keep their event_id row, so replays of them are
        // reported as duplicates too.
        switch (eventType)
        {
            case "customer.created" or "customer.updated":
                await UpsertCustomerAsync(connection, transaction, data, occurredAt, processedAt);
                break;
            case "subscription.created" or "subscription.updated" or
                "subscription.resumed" or "subscription.activated" or
                "subscription.canceled" or "subscription.past_due" or
                "subscription.trialing" or "subscription.paused":
                await UpsertSubscriptionAsync(connection, transaction, data, occurredAt, processedAt);
                break;
            case "transaction.paid" or "transaction.past_due" or
                "transaction.canceled" or "transaction.completed" or "transaction.created" or
                "transaction.updated" or "transaction.revised" or "transaction.billed" or
                "transaction.ready" or "transaction.payment_failed":
                await UpsertTransactionAsync(connection, transaction, data, occurredAt, processedAt);
                break;
            case "adjustment.created" or "adjustment.updated":
                await UpsertAdjustmentAsync(connection, transaction, data, occurredAt, processedAt);
                break;
            default:
                break;
        }

        var customerId = OptionalString(data, "customer_id") ??
            (eventType.StartsWith("customer.", StringComparison.Ordinal)
                ? OptionalString(data, "id") : null);
        string? purchasePurpose = null;
        // The price is resolved from the first item's price ID. A plan ID starting with "team_"
        // marks the event as a team SKU.
        var eventPrice = _catalog.Resolve(FirstItemPriceString(data, "id"));
        bool isTeamSku = eventPrice?.PlanId.StartsWith("team_", StringComparison.Ordinal) == true;
        bool isUncorrelatedActiveTeamEvent = false;
        if (!string.IsNullOrWhiteSpace(customerId))
        {
            purchasePurpose = await ResolvePurchasePurposeAsync(
                connection,
                transaction,
                CustomDataString(data, "purchase_correlation_id"));
            // A subscription.* event whose data status is canceled, past_due or paused counts as a
            // cancellation lifecycle. The "is ... or" pattern binds tighter than the preceding &&.
            bool isCancellationLifecycle =
                eventType.StartsWith("subscription.", StringComparison.Ordinal) &&
                OptionalString(data, "status") is "canceled" or "past_due" or "paused";
            // Example: a team SKU event with status active and no stored correlation purpose skips
            // the entitlement recomputation below. The same event with status canceled does not
            // skip it.
            isUncorrelatedActiveTeamEvent =
                isTeamSku && purchasePurpose is null && !isCancellationLifecycle;
            await TryLinkPurchaseCorrelationAsync(
                connection, transaction, data, customerId, occurredAt, processedAt);
            // The founder lifetime lifecycle applies only when the purchase purpose is unknown or
            // "subscription".
            if (purchasePurpose is null or "subscription")
            {
                await ApplyFounderLifetimeLifecycleAsync(
                    connection, transaction, eventType, data, customerId,
                    occurredAt, processedAt);
            }
        }
        PaddleEntitlementTransition? transition = null;
        // Entitlement is recomputed only with a customer, an unknown or "subscription" purpose,
        // and not an uncorrelated active team event. Otherwise the transition stays null.
        if (!string.IsNullOrWhiteSpace(customerId) &&
            (purchasePurpose is null or "subscription") &&
            !isUncorrelatedActiveTeamEvent)
        {
            transition = await ReconcileCustomerEntitlementAsync(
                connection, transaction, customerId, _catalog, processedAt,
                ShouldReportUnlinkedCustomer(eventType, data));
        }

        await transaction.CommitAsync();
        // Propagation is reported only for a paid plan. Example: occurred 10:00:00 and processed
        // 10:00:07 gives 7. A processedAt earlier than occurredAt clamps to 0.
        double? propagation = transition?.CurrentPlan is null or "free"
            ? null
            : Math.Max(0, (processedAt - occurredAt).TotalSeconds);
        return new PaddleWebhookProcessResult(
            eventId, eventType, Duplicate: false,
            transition?.PreviousPlan, transition?.CurrentPlan, propagation);
    }

    /// <summary>
    /// Returns null for a blank correlation ID or when no correlation row exists. Otherwise it
    /// returns the stored purpose as a string.
    /// </summary>
    private static async Task<string?> ResolvePurchasePurposeAsync(
        DbConnection connection, DbTransaction transaction, string? correlationId)
    {
        if (string.IsNullOrWhiteSpace(correlationId)) return null;
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT purpose FROM paddle_purchase_correlations WHERE correlation_id = @id LIMIT 1;
""";
        command.AddParam("@id", correlationId);
        var value = await command.ExecuteScalarAsync();
        return value?.ToString();
    }

    private static async Task UpsertCustomerAsync(
        DbConnection connection,
        DbTransaction transaction,
        JsonElement data,
        DateTimeOffset occurredAt,
        DateTimeOffset processedAt)
    {
        var customerId = RequiredString(data, "id");
        var email = OptionalString(data, "email")?.Trim().ToLowerInvariant();
        await ExecuteAsync(
            connection,
            transaction,
            """
INSERT INTO paddle_customers(
    customer_id, email, user_id, occurred_at, updated_at, erased_at_utc)
VALUES (@customer_id, @email, @user_id, @occurred_at, @updated_at, NULL)
ON CONFLICT(customer_id) DO UPDATE SET
    email = CASE
        WHEN paddle_customers.erased_at_utc IS NULL THEN excluded.email
        ELSE NULL
    END,
    user_id = CASE
        WHEN paddle_customers.erased_at_utc IS NULL
            THEN COALESCE(excluded.user_id, paddle_customers.user_id)
        ELSE NULL
    END,
    occurred_at = excluded.occurred_at,
    updated_at = excluded.updated_at
WHERE paddle_customers.occurred_at <= excluded.occurred_at;
""",
            parameters =>
            {
                parameters("@customer_id", customerId);
                parameters("@email", email);
                parameters("@user_id", (string?)null);
                parameters("@occurred_at", occurredAt.UtcDateTime.ToString("O"));
                parameters("@updated_at", processedAt.UtcDateTime.ToString("O"));
            });
    }

    /// <summary>
    /// Unlike reconciliation, a webhook may move a subscription to another customer_id. At an equal
    /// timestamp it overwrites only rows not marked absent, so a webhook cannot revive a row that
    /// reconciliation canceled at the same Paddle time.
    /// </summary>
    private static async Task UpsertSubscriptionAsync(
        DbConnection connection,
        DbTransaction transaction,
        JsonElement data,
        DateTimeOffset occurredAt,
        DateTimeOffset processedAt)
    {
        var subscriptionId = RequiredString(data, "id");
        var customerId = RequiredString(data, "customer_id");
        var status = RequiredString(data, "status");
        var productId = FirstItemPriceString(data, "product_id");
        var priceId = FirstItemPriceString(data, "id");
        // scheduled_action and the period end are read only when their parent properties are JSON
        // objects. Otherwise they are stored as null.
        var scheduledAction = data.TryGetProperty("scheduled_change", out var scheduledChange) &&
            scheduledChange.ValueKind == JsonValueKind.Object
                ? OptionalString(scheduledChange, "action") : null;
        var periodEnd = data.TryGetProperty("current_billing_period", out var period) &&
            period.ValueKind == JsonValueKind.Object
                ? OptionalString(period, "ends_at") : null;
        await ExecuteAsync(
            connection,
            transaction,
            """
INSERT INTO paddle_subscriptions(
    subscription_id, customer_id, status, product_id, price_id, scheduled_action,
    current_period_ends_at, occurred_at, updated_at, reconciliation_absent)
VALUES (@subscription_id, @customer_id, @status, @product_id, @price_id,
        @scheduled_action, @period_end, @occurred_at, @updated_at, 0)
ON CONFLICT(subscription_id) DO UPDATE SET
    customer_id = excluded.customer_id,
    status = excluded.status,
    product_id = excluded.product_id,
    price_id = excluded.price_id,
    scheduled_action = excluded.scheduled_action,
    current_period_ends_at = excluded.current_period_ends_at,
    occurred_at = excluded.occurred_at,
    updated_at = excluded.updated_at,
    reconciliation_absent = 0
WHERE paddle_subscriptions.occurred_at < excluded.occurred_at
   OR (paddle_subscriptions.occurred_at = excluded.occurred_at
       AND paddle_subscriptions.reconciliation_absent = 0);
""",
            parameters =>
            {
                parameters("@subscription_id", subscriptionId);
                parameters("@customer_id", customerId);
                parameters("@status", status);
                parameters("@product_id", productId);
                parameters("@price_id", priceId);
                parameters("@scheduled_action", scheduledAction);
                parameters("@period_end", periodEnd);
                parameters("@occurred_at", occurredAt.UtcDateTime.ToString("O"));
                parameters("@updated_at", processedAt.UtcDateTime.ToString("O"));
            });
    }

    /// <summary>
    /// Stores the transaction's status, currency and total. A missing customer or subscription ID
    /// is stored as null. The &lt;= guard lets an equal-timestamp event overwrite.
    /// </summary>
    private static async Task UpsertTransactionAsync(
        DbConnection connection,
        DbTransaction transaction,
        JsonElement data,
        DateTimeOffset occurredAt,
        DateTimeOffset processedAt)
    {
        // When a property is missing, default(JsonElement) has ValueKind Undefined, which lets
        // each later check fall through to null instead of throwing.
        var details = data.TryGetProperty("details", out var candidate) &&
            candidate.ValueKind == JsonValueKind.Object
                ? candidate : default;
        var totals = details.ValueKind == JsonValueKind.Object &&
            details.TryGetProperty("totals", out var value) &&
            value.ValueKind == JsonValueKind.Object
                ? value : default;
        await ExecuteAsync(
            connection,
            transaction,
            """
INSERT INTO paddle_transactions(
    transaction_id, customer_id, subscription_id, status, currency_code, total, occurred_at, updated_at)
VALUES (@id, @customer_id, @subscription_id, @status, @currency_code, @total, @occurred_at, @updated_at)
ON CONFLICT(transaction_id) DO UPDATE SET
    customer_id = excluded.customer_id,
    subscription_id = excluded.subscription_id,
    status = excluded.status,
    currency_code = excluded.currency_code,
    total = excluded.total,
    occurred_at = excluded.occurred_at,
    updated_at = excluded.updated_at
WHERE paddle_transactions.occurred_at <= excluded.occurred_at;
""",
            parameters =>
            {
                parameters("@id", RequiredString(data, "id"));
                parameters("@customer_id", OptionalString(data, "customer_id"));
                parameters("@subscription_id", OptionalString(data, "subscription_id"));
                parameters("@status", RequiredString(data, "status"));
                parameters("@currency_code", OptionalString(data, "currency_code"));
                // The total is stored as the string Paddle sent, with no numeric conversion.
                parameters("@total", totals.ValueKind == JsonValueKind.Object
                    ? OptionalString(totals, "total") : null);
                parameters("@occurred_at", occurredAt.UtcDateTime.ToString("O"));
                parameters("@updated_at", processedAt.UtcDateTime.ToString("O"));
            });
    }

    /// <summary>
    /// Adjustments need an ID, customer, transaction, action and status. Subscription and type may
    /// be null. The same &lt;= timestamp guard as transactions applies.
    /// </summary>
    private static async Task UpsertAdjustmentAsync(
        DbConnection connection,
        DbTransaction transaction,
        JsonElement data,
        DateTimeOffset occurredAt,
        DateTimeOffset processedAt)
    {
        await ExecuteAsync(
            connection,
            transaction,
            """
INSERT INTO paddle_adjustments(
    adjustment_id, customer_id, transaction_id, subscription_id, action,
    adjustment_type, status, occurred_at, updated_at)
VALUES (@id, @customer_id, @transaction_id, @subscription_id, @action,
        @adjustment_type, @status, @occurred_at, @updated_at)
ON CONFLICT(adjustment_id) DO UPDATE SET
    customer_id = excluded.customer_id,
    transaction_id = excluded.transaction_id,
    subscription_id = excluded.subscription_id,
    action = excluded.action,
    adjustment_type = excluded.adjustment_type,
    status = excluded.status,
    occurred_at = excluded.occurred_at,
    updated_at = excluded.updated_at
WHERE paddle_adjustments.occurred_at <= excluded.occurred_at;
""",
            parameters =>
            {
                parameters("@id", RequiredString(data, "id"));
                parameters("@customer_id", RequiredString(data, "customer_id"));
                parameters("@transaction_id", RequiredString(data, "transaction_id"));
                parameters("@subscription_id", OptionalString(data, "subscription_id"));
                parameters("@action", RequiredString(data, "action"));
                parameters("@adjustment_type", OptionalString(data, "type"));
                parameters("@status", RequiredString(data, "status"));
                parameters("@occurred_at", occurredAt.UtcDateTime.ToString("O"));
                parameters("@updated_at", processedAt.UtcDateTime.ToString("O"));
            });
    }

    /// <summary>
    /// Adapts webhook data to the correlation-linking overload: the correlation ID comes from
    /// custom data and the price from the first item. The subscription ID is taken from
    /// subscription_id when present, and the transaction status from the data's status.
    /// </summary>
    private async Task TryLinkPurchaseCorrelationAsync(
        DbConnection connection,
        DbTransaction transaction,
        JsonElement data,
        string customerId,
        DateTimeOffset occurredAt,
        DateTimeOffset processedAt)
    {
        var correlationId = CustomDataString(data, "purchase_correlation_id");
        var priceId = FirstItemPriceString(data, "id");
        await TryLinkPurchaseCorrelationAsync(
            connection,
            transaction,
            correlationId,
            priceId,
            customerId,
            occurredAt,
            processedAt,
            transactionId: OptionalEntityId(data, "txn_"),
            subscriptionId: OptionalString(data, "subscription_id") ??
                OptionalEntityId(data, "sub_"),
            transactionStatus: OptionalString(data, "status"));
    }
}
