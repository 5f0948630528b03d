using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaTor.Core.Trash;

/// <summary>
/// Reads a <see cref="TrashReason"/> written by any version: the member name in any casing, the
/// kebab-case wire name ("remote-delete-local-divergence"), or the number. A reason this build
/// does not know reads as an undefined value instead of failing the whole trash record, and
/// <see cref="TrashReasonText"/> describes it generically. Writes the member name.
/// </summary>
public sealed class TolerantTrashReasonJsonConverter : JsonConverter<TrashReason>
{
    /// <summary>The value an unknown reason reads as; no member has it.</summary>
    public const TrashReason Unknown = (TrashReason)(-1);

    public override TrashReason Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Number when reader.TryGetInt32(out var number):
                return Enum.IsDefined((TrashReason)number) ? (TrashReason)number : Unknown;
            case JsonTokenType.String:
                return Parse(reader.GetString());
            case JsonTokenType.Null:
                return Unknown;
            default:
                reader.Skip();
                return Unknown;
        }
    }

    public override void Write(Utf8JsonWriter writer, TrashReason value, JsonSerializerOptions options)
    {
        if (Enum.IsDefined(value))
            writer.WriteStringValue(value.ToString());
        else
            writer.WriteNumberValue((int)value);
    }

    private static TrashReason Parse(string? text)
    {
        var compact = (text ?? string.Empty).Trim().Replace("-", string.Empty).Replace("_", string.Empty);
        if (compact.Length == 0 || char.IsAsciiDigit(compact[0]) || compact[0] == '+')
            return Unknown;
        return Enum.TryParse<TrashReason>(compact, ignoreCase: true, out var parsed) && Enum.IsDefined(parsed)
            ? parsed
            : Unknown;
    }
}
