/*
 * Maps a contact receipt to and from JSON through a custom converter that rejects repeated or
 * mistyped fields. Read parses the whole value into a JsonDocument, reads the optional applied
 * format through the envelope helper, and then scans for repeated names. It then requires
 * applyAttemptId and signature as strings and appliedAtUnixMs as an unsigned 64-bit number. Write
 * emits the three required fields and adds appliedFormat only when it is set, so a null format
 * round-trips as an absent property.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

[JsonConverter(typeof(ContactClipboardReceiptProjectionConverter))]
internal sealed record ContactClipboardReceiptProjection(
    string ApplyAttemptId,
    ulong AppliedAtUnixMs,
    string Signature,
    uint? AppliedFormat = null);

internal sealed class ContactClipboardReceiptProjectionConverter :
    JsonConverter<ContactClipboardReceiptProjection> {
    public override ContactClipboardReceiptProjection Read(
        ref Utf8JsonReader reader,
        Type type,
        JsonSerializerOptions options) {
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        var appliedFormat = ContactClipboardEnvelope.ReadAppliedFormat(root, "appliedFormat");
        // Ordinal comparison keeps names that differ only in case distinct, so "Signature" beside
        // "signature" passes this check, and the lookups below are case-sensitive as well.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject()) {
            if (!names.Add(property.Name)) {
                throw new JsonException("Duplicate receipt field.");
            }
        }
        // A negative or fractional appliedAtUnixMs fails TryGetUInt64 and gets the same error as a
        // missing field, while unknown extra properties are accepted.
        if (!root.TryGetProperty("applyAttemptId", out var attempt)
            || attempt.ValueKind != JsonValueKind.String
            || !root.TryGetProperty("appliedAtUnixMs", out var at)
            || at.ValueKind != JsonValueKind.Number
            || !at.TryGetUInt64(out var appliedAt)
            || !root.TryGetProperty("signature", out var signature)
            || signature.ValueKind != JsonValueKind.String) {
            throw new JsonException("Invalid contact receipt fields.");
        }
        return new ContactClipboardReceiptProjection(
            attempt.GetString()!,
            appliedAt,
            signature.GetString()!,
            appliedFormat);
    }

    public override void Write(
        Utf8JsonWriter writer,
        ContactClipboardReceiptProjection value,
        JsonSerializerOptions options) {
        writer.WriteStartObject();
        writer.WriteString("applyAttemptId", value.ApplyAttemptId);
        writer.WriteNumber("appliedAtUnixMs", value.AppliedAtUnixMs);
        writer.WriteString("signature", value.Signature);
        if (value.AppliedFormat is uint appliedFormat) {
            writer.WriteNumber("appliedFormat", appliedFormat);
        }
        writer.WriteEndObject();
    }
}
