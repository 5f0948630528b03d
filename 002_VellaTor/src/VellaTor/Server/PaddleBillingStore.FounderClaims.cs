/*
 * Keeps founder lifetime claims and the single founder inventory row (id 1) in step with Paddle
 * billing events, and reads fields from Paddle webhook JSON. Every database method runs on a
 * connection and transaction supplied by the caller, so the claim change and its inventory count
 * change commit or roll back together. The claim and reservation methods change claim status first
 * and then adjust the inventory counters by the number of claim rows actually changed. The JSON
 * helpers return null for absent or wrongly typed fields, and only RequiredString throws.
 */
using Microsoft.Data.Sqlite;
using VellaTor.Core;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using Npgsql;

namespace VellaTor.Server;

internal sealed partial class PaddleBillingStore
{
    /// <summary>
    /// Sets a claim's state from the newest approved full refund or chargeback for the transaction.
    /// If one is found, granted claims are revoked and granted_count drops by the rows changed. If
    /// none is found, revoked claims tied to a refund or chargeback are granted again and the count
    /// rises. For example, a refund revokes one claim (delta −1). A later credit_reverse hides that
    /// refund, so the claim is restored (delta +1).
    /// </summary>
    private static async Task ReconcileFounderAdjustmentsAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction transaction,
        string transactionId,
        DateTimeOffset processedAt)
    {
        var existingClaim = connection.CreateCommand();
        existingClaim.Transaction = transaction;
        existingClaim.CommandText =
            """
            SELECT 1 FROM founder_lifetime_claims
            WHERE transaction_id = @transaction_id AND status IN ('granted', 'revoked');
            """;
        existingClaim.AddParam("@transaction_id", transactionId);
        // Claims that are still reserved or have expired, and transactions with no claim, are left
        // untouched.
        if (await existingClaim.ExecuteScalarAsync() is null)
        {
            return;
        }

        var adjustment = connection.CreateCommand();
        adjustment.Transaction = transaction;
        // A reversal cancels an adjustment only if it occurred strictly later. Ties on occurred_at
        // are broken by the larger adjustment_id.
        adjustment.CommandText =
            """
            SELECT a.adjustment_id, a.occurred_at
            FROM paddle_adjustments a
            WHERE a.transaction_id = @transaction_id
              AND a.status = 'approved'
              AND a.adjustment_type = 'full'
              AND a.action IN ('refund', 'chargeback')
              AND NOT EXISTS (
                  SELECT 1 FROM paddle_adjustments reversal
                  WHERE reversal.transaction_id = a.transaction_id
                    AND reversal.status = 'approved'
                    AND reversal.adjustment_type = 'full'
                    AND ((a.action = 'refund' AND reversal.action = 'credit_reverse')
                         OR (a.action = 'chargeback' AND reversal.action = 'chargeback_reverse'))
                    AND reversal.occurred_at > a.occurred_at
              )
            ORDER BY a.occurred_at DESC, a.adjustment_id DESC
            LIMIT 1;
            """;
        adjustment.AddParam("@transaction_id", transactionId);
        string? adjustmentId = null;
        string? revokedAt = null;
        await using (var reader = await adjustment.ExecuteReaderAsync())
        {
            // LIMIT 1 allows at most one row, so a single read is enough.
            if (await reader.ReadAsync())
            {
                adjustmentId = reader.GetString(0);
                revokedAt = reader.GetString(1);
            }
        }

        var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The restore branch only clears revocations whose stored adjustment is a refund or
        // chargeback for this same transaction.
        command.CommandText =
            adjustmentId is null
                ? """
                UPDATE founder_lifetime_claims
                SET status = 'granted', revoked_at = NULL,
                    adjustment_id = NULL, updated_at = @updated_at
                WHERE transaction_id = @transaction_id AND status = 'revoked'
                  AND EXISTS (
                      SELECT 1 FROM paddle_adjustments previous
                      WHERE previous.adjustment_id = founder_lifetime_claims.adjustment_id
                        AND previous.transaction_id = founder_lifetime_claims.transaction_id
                        AND previous.action IN ('refund', 'chargeback')
                  );
                """
                : """
                UPDATE founder_lifetime_claims
                SET status = 'revoked', revoked_at = @revoked_at,
                    adjustment_id = @adjustment_id, updated_at = @updated_at
                WHERE transaction_id = @transaction_id AND status = 'granted';
                """;
        command.AddParam("@transaction_id", transactionId);
        command.AddParam("@updated_at", processedAt.UtcDateTime.ToString("O"));
        if (adjustmentId is not null)
        {
            command.AddParam("@adjustment_id", adjustmentId);
            command.AddParam("@revoked_at", revokedAt, System.Data.DbType.String);
        }

        var changed = await command.ExecuteNonQueryAsync();
        // Zero rows means the claims already match the adjustments, so replaying the same event
        // leaves the inventory count unchanged.
        if (changed == 0) return;
        // The count is clamped at zero, so an over-decrement never leaves it negative.
        await ExecuteAsync(connection, transaction,
            """
            UPDATE founder_lifetime_inventory
            SET granted_count = CASE
                    WHEN granted_count + @delta < 0 THEN 0
                    ELSE granted_count + @delta
                END,
                updated_at = @updated_at
            WHERE id = 1;
            """,
            parameters =>
            {
                parameters("@delta", adjustmentId is null ? changed : -changed);
                parameters("@updated_at", processedAt.UtcDateTime.ToString("O"));
            });
    }

    /// <summary>
    /// The no-op write makes the transaction take a write lock on the inventory row, so other
    /// transactions that call this method wait until it finishes.
    /// </summary>
    private static async Task LockFounderInventoryAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction transaction)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "UPDATE founder_lifetime_inventory SET reserved_count = reserved_count WHERE id = 1;";
        var changed = await command.ExecuteNonQueryAsync();
        // Anything other than exactly one row means the inventory row is missing. The throw aborts
        // the caller's work so it can be rolled back.
        if (changed != 1)
        {
            Telemetry.CaptureNotice(
                "Founder Lifetime inventory is missing — billing transaction will be rolled back",
                "billing", "paddle.founder.inventory_missing");
            throw new InvalidOperationException("Founder Lifetime inventory is unavailable.");
        }
    }

    /// <summary>
    /// Grants a claim only when its correlation, price and current status match, and when the
    /// correlation is linked to the same customer. The returned row count lets the caller see when
    /// those preconditions failed (0).
    /// </summary>
    private static Task<int> GrantFounderClaimAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction transaction,
        string requiredStatus,
        string correlationId,
        string priceId,
        string customerId,
        string transactionId,
        DateTimeOffset occurredAt,
        DateTimeOffset processedAt) =>
        ExecuteAsync(connection, transaction,
            """
            UPDATE founder_lifetime_claims
            SET status = 'granted',
                customer_id = @customer_id,
                transaction_id = @transaction_id,
                granted_at = @granted_at,
                updated_at = @updated_at
            WHERE correlation_id = @correlation_id
              AND price_id = @price_id
              AND status = @required_status
              AND EXISTS (
                  SELECT 1
                  FROM paddle_purchase_correlations correlation
                  WHERE correlation.correlation_id = founder_lifetime_claims.correlation_id
                    AND correlation.linked_customer_id = @customer_id
              );
            """,
            parameters =>
            {
                parameters("@customer_id", customerId);
                parameters("@transaction_id", transactionId);
                // granted_at records when the event occurred, and updated_at records when it was
                // processed.
                parameters("@granted_at", occurredAt.UtcDateTime.ToString("O"));
                parameters("@updated_at", processedAt.UtcDateTime.ToString("O"));
                parameters("@correlation_id", correlationId);
                parameters("@price_id", priceId);
                parameters("@required_status", requiredStatus);
            });

    /// <summary>
    /// Expires overdue reservations and releases their share of reserved_count, after first locking
    /// the inventory row.
    /// </summary>
    private static async Task ExpireFounderReservationsAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction transaction,
        DateTimeOffset now)
    {
        await LockFounderInventoryAsync(connection, transaction);
        // The comparison is on ISO "O" strings of UTC times, so it follows time order only if
        // expires_at is stored in the same format.
        var expired = await ExecuteAsync(connection, transaction,
            """
            UPDATE founder_lifetime_claims
            SET status = 'expired', updated_at = @updated_at
            WHERE status = 'reserved' AND expires_at < @updated_at;
            """,
            parameters => parameters("@updated_at", now.UtcDateTime.ToString("O")));

        if (expired == 0) return;
        // For example, reserved_count 3 with 2 expired becomes 1, and reserved_count 1 with 2
        // expired is clamped to 0.
        await ExecuteAsync(connection, transaction,
            """
            UPDATE founder_lifetime_inventory
            SET reserved_count = CASE
                    WHEN reserved_count >= @expired THEN reserved_count - @expired
                    ELSE 0
                END,
                updated_at = @updated_at
            WHERE id = 1;
            """,
            parameters =>
            {
                parameters("@expired", expired);
                parameters("@updated_at", now.UtcDateTime.ToString("O"));
            });
    }

    /// <summary>
    /// Runs one non-query statement in the transaction and returns the affected row count. The bind
    /// callback receives a function that adds each named parameter to the command.
    /// </summary>
    private static async Task<int> ExecuteAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction transaction,
        string sql,
        Action<Action<string, object?>> bind)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        bind((name, value) => command.AddParam(name, value));
        return await command.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Throws InvalidDataException when the property is absent or is not a JSON string.
    /// </summary>
    private static string RequiredString(System.Text.Json.JsonElement element, string property) =>
        OptionalString(element, property) ?? throw new InvalidDataException($"Paddle webhook is missing '{property}'.");

    /// <summary>
    /// Numbers, nulls and objects give null rather than being converted.
    /// </summary>
    private static string? OptionalString(System.Text.Json.JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString() : null;

    /// <summary>
    /// Only the first element of items is read, and only if its price is an object.
    /// </summary>
    private static string? FirstItemPriceString(System.Text.Json.JsonElement data, string property) =>
        data.TryGetProperty("items", out var items)
        && items.ValueKind == System.Text.Json.JsonValueKind.Array
        && items.GetArrayLength() > 0
        && items[0].TryGetProperty("price", out var price)
        && price.ValueKind == System.Text.Json.JsonValueKind.Object
            ? OptionalString(price, property)
            : null;

    private static string? CustomDataString(System.Text.Json.JsonElement data, string property) =>
        data.TryGetProperty("custom_data", out var customData)
        && customData.ValueKind == System.Text.Json.JsonValueKind.Object
            ? OptionalString(customData, property)
            : null;

    /// <summary>
    /// Reports only subscriptions in active, trialing, past_due or paused status, and transactions
    /// in completed, paid or billed status. Any other event type or status returns false.
    /// </summary>
    private static bool ShouldReportUnlinkedCustomer(string eventType, System.Text.Json.JsonElement data)
    {
        var status = OptionalString(data, "status");
        return (eventType.StartsWith("subscription.", StringComparison.Ordinal)
                && status is "active" or "trialing" or "past_due" or "paused")
            || (eventType.StartsWith("transaction.", StringComparison.Ordinal)
                && status is "completed" or "paid" or "billed");
    }

    /// <summary>
    /// The prefix check is ordinal and case-sensitive, so an id with any other prefix gives null.
    /// </summary>
    private static string? OptionalEntityId(System.Text.Json.JsonElement data, string prefix)
    {
        var value = OptionalString(data, "id");
        return value?.StartsWith(prefix, StringComparison.Ordinal) == true ? value : null;
    }

    /// <summary>
    /// Trims value and returns it only if it is at most 64 characters of ASCII letters, digits, '-'
    /// or '_'. Otherwise it returns fallback. For example, " spring_sale " becomes "spring_sale",
    /// while "a b" gives fallback.
    /// </summary>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(fallback))]
    private static string? NormalizeAttribution(string? value, string? fallback = null)
    {
        // A blank value is replaced by fallback before the check, so an invalid fallback is still
        // returned as is.
        var normalized = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        return normalized is null || normalized.Length > 64
               || normalized.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '_'))
            ? fallback
            : normalized;
    }
}
