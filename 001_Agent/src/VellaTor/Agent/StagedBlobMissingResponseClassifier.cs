using System.Text.Json;

namespace VellaTor.Agent;

/// <summary>
/// Tells a 404 that means "the relay no longer holds this object's staged bytes" (its JSON body
/// names <c>error: blob_missing</c>) from any other 404, such as an unknown route or record.
/// </summary>
internal static class StagedBlobMissingResponseClassifier
{
    internal static bool IsMissing(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return false;
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String
                && string.Equals(error.GetString(), "blob_missing", StringComparison.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
