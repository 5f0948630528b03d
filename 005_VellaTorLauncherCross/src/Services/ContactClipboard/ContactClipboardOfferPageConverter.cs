/*
 * Deserializes a relay page envelope so that a bad offer becomes a rejected entry instead of
 * failing the page. Read loads the value into a JsonDocument, checks the envelope, then classifies
 * each item and deserializes the good ones with the caller's options. Reject keeps every offer id
 * it can still read so that isolation can refuse valid offers sharing them. Write emits only items
 * and nextCursor, so rejected entries are lost on a round trip.
 */
using System.Buffers.Text;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>Reads a page envelope and sets malformed items aside instead of failing the whole page.</summary>
internal sealed class ContactClipboardOfferPageConverter : JsonConverter<ContactClipboardOfferPage>
{
    public override ContactClipboardOfferPage Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        // The object check must come first, because HasDuplicateFields enumerates properties,
        // which a non-object element cannot do. Envelope faults, unlike item faults, fail the
        // whole page.
        if (root.ValueKind != JsonValueKind.Object ||
            HasDuplicateFields(root) ||
            !root.TryGetProperty("items", out var items) ||
            items.ValueKind != JsonValueKind.Array)
        {
            throw new JsonException("Invalid contact clipboard page envelope.");
        }

        string? nextCursor = null;
        // A missing cursor and a null cursor both give null; any other non-string kind fails the
        // page.
        if (root.TryGetProperty("nextCursor", out var cursor) &&
            cursor.ValueKind != JsonValueKind.Null)
        {
            if (cursor.ValueKind != JsonValueKind.String)
                throw new JsonException("Invalid contact clipboard page cursor.");

            nextCursor = cursor.GetString();
        }

        var decoded = new List<ContactClipboardOfferDto>();
        var rejected = new List<ContactClipboardRejectedOffer>();
        foreach (var item in items!.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                rejected.Add(new ContactClipboardRejectedOffer(null, ContactClipboardMalformedShape.NonObject));
                continue;
            }

            if (HasDuplicateFields(item))
            {
                Reject(item, ContactClipboardMalformedShape.DuplicateField, rejected);
                continue;
            }

            // Only JsonException becomes a rejection; other exceptions from an item's
            // deserialization propagate.
            try
            {
                var dto = JsonSerializer.Deserialize<ContactClipboardOfferDto>(item, options);
                if (dto is null)
                    Reject(item, ContactClipboardMalformedShape.NonObject, rejected);
                else
                    decoded.Add(dto);
            }
            catch (JsonException)
            {
                Reject(item, ContactClipboardMalformedShape.InvalidFieldType, rejected);
            }
        }

        return new ContactClipboardOfferPage(decoded, nextCursor) { RejectedItems = rejected };
    }

    /// <summary>
    /// Names are compared ordinally and only at this level, so offerId and OfferId differ and
    /// nested objects are not checked.
    /// </summary>
    private static bool HasDuplicateFields(JsonElement value)
    {
        var fields = new HashSet<string>(StringComparer.Ordinal);
        return value.EnumerateObject().Any(property => !fields.Add(property.Name));
    }

    private static void Reject(
        JsonElement item,
        ContactClipboardMalformedShape shape,
        List<ContactClipboardRejectedOffer> rejected)
    {
        // Every string offerId field is read, so an item repeating offerId with ids A and B yields
        // two entries, one per id. Unreadable ids are dropped, and when none remain a single entry
        // without an id is added.
        var identities = item.EnumerateObject()
            .Where(property => property.NameEquals("offerId") &&
                property.Value.ValueKind == JsonValueKind.String)
            .Select(property => ContactClipboardOfferIsolation.TryReadIdentity(property.Value.GetString()))
            .Where(id => id is not null)
            .Distinct()
            .ToArray();
        if (identities.Length == 0)
            rejected.Add(new ContactClipboardRejectedOffer(null, shape));
        else
            foreach (var id in identities)
                rejected.Add(new ContactClipboardRejectedOffer(id, shape));
    }

    public override void Write(
        Utf8JsonWriter writer,
        ContactClipboardOfferPage value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WritePropertyName("items");
        JsonSerializer.Serialize(writer, value.Items, options);
        // A null cursor is written as JSON null, which Read maps back to null.
        writer.WriteString("nextCursor", value.NextCursor);
        writer.WriteEndObject();
    }
}
