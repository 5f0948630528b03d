using System.Text.Json;

namespace VellaTor.Core;

/// <summary>
/// Helpers for values that travel or are stored in their wire form.
/// </summary>
public static class WireFormat
{
    /// <summary>
    /// Whether a stored capability list (a JSON array of strings, as the relay keeps it) names
    /// <paramref name="capability"/> exactly. A missing, malformed or non-array value names none.
    /// </summary>
    public static bool CapabilitiesInclude(string? capabilitiesJson, string capability)
    {
        if (string.IsNullOrWhiteSpace(capabilitiesJson) || string.IsNullOrEmpty(capability))
            return false;
        try
        {
            using var document = JsonDocument.Parse(capabilitiesJson);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
                return false;
            foreach (var item in document.RootElement.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String &&
                    string.Equals(item.GetString(), capability, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
