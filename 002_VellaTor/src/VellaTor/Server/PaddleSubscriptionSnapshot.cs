/*
 * Builds an immutable snapshot of a Paddle subscription from its JSON payload, keeping its
 * identifiers, status, first item's price, scheduled action, period end and timestamps. From swaps
 * each optional nested object that is absent or not an object for a default JsonElement, and reads
 * every string field through StringProperty. Missing required fields throw InvalidDataException.
 */
using System.Globalization;
using System.Text.Json;

namespace VellaTor.Server;

/// <summary>
/// Optional string fields stay null when their JSON is absent or not a string; PeriodEndsAt is kept
/// as raw text and is never parsed.
/// </summary>
internal sealed record PaddleSubscriptionSnapshot(
    string Id,
    string CustomerId,
    string Status,
    string? ProductId,
    string? PriceId,
    string? ScheduledAction,
    string? PeriodEndsAt,
    DateTimeOffset UpdatedAt,
    string? PurchaseCorrelationId = null,
    DateTimeOffset? CreatedAt = null)
{
    internal static PaddleSubscriptionSnapshot From(JsonElement data)
    {
        // Only the first item is read; an empty or missing items array yields a default element
        // whose ValueKind is Undefined, so the price lookup is skipped.
        var item = data.TryGetProperty("items", out var items) &&
            items.ValueKind == JsonValueKind.Array &&
            items.GetArrayLength() > 0
                ? items[0]
                : new JsonElement();
        // These ValueKind checks are needed because TryGetProperty throws on any element that is
        // not an object.
        var price = item.ValueKind == JsonValueKind.Object &&
            item.TryGetProperty("price", out var p) &&
            p.ValueKind == JsonValueKind.Object ? p : new JsonElement();
        var scheduled = data.TryGetProperty("scheduled_change", out var s) &&
            s.ValueKind == JsonValueKind.Object ? s : new JsonElement();
        var period = data.TryGetProperty("current_billing_period", out var b) &&
            b.ValueKind == JsonValueKind.Object ? b : new JsonElement();
        var createdAt = StringProperty(data, "created_at") ??
            throw new InvalidDataException("Paddle subscription is missing its creation timestamp.");
        // A missing updated_at falls back to created_at, so UpdatedAt then equals CreatedAt.
        var updatedAt = StringProperty(data, "updated_at") ??
            createdAt ??
            throw new InvalidDataException("Paddle subscription is missing its update timestamp.");
        var custom = data.TryGetProperty("custom_data", out var c) &&
            c.ValueKind == JsonValueKind.Object ? c : new JsonElement();
        // Both timestamps parse with the invariant culture and RoundtripKind, so an ISO 8601
        // string ending in Z gives a zero offset; malformed text throws FormatException.
        return new PaddleSubscriptionSnapshot(
            StringProperty(data, "id") ?? throw new InvalidDataException("Paddle subscription is missing its id."),
            StringProperty(data, "customer_id") ?? throw new InvalidDataException("Paddle subscription is missing customer_id."),
            StringProperty(data, "status") ?? throw new InvalidDataException("Paddle subscription is missing status."),
            price.ValueKind == JsonValueKind.Object ? StringProperty(price, "product_id") : null,
            price.ValueKind == JsonValueKind.Object ? StringProperty(price, "id") : null,
            scheduled.ValueKind == JsonValueKind.Object ? StringProperty(scheduled, "action") : null,
            period.ValueKind == JsonValueKind.Object ? StringProperty(period, "ends_at") : null,
            DateTimeOffset.Parse(updatedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            custom.ValueKind == JsonValueKind.Object
                ? StringProperty(custom, "purchase_correlation_id")
                : null,
            DateTimeOffset.Parse(createdAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
    }

    /// <summary>
    /// Returns null when the property is absent or holds a number, boolean, JSON null, array or
    /// object.
    /// </summary>
    internal static string? StringProperty(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var property) &&
            property.ValueKind == JsonValueKind.String
                ? property.GetString()
                : null;
    }
}
