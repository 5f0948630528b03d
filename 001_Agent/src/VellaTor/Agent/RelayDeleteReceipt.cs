using System.Text.Json;

namespace VellaTor.Agent;

/// <summary>Reads the relay's answer to a delete request.</summary>
internal static class RelayDeleteReceipt
{
    /// <summary>
    /// True when the relay answered success but kept the shared copy: a status naming the ignored
    /// delete (<c>legacy_delete_ignored</c>) or the disabled automatic removal
    /// (<see cref="VellaTor.Core.Sync.AutomaticSharedRemovalPolicy.DisabledStatus" />), or
    /// <c>ignored: true</c>.
    /// </summary>
    internal static bool WasIgnored(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return false;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return false;
            foreach (var property in root.EnumerateObject())
            {
                if (property.Value.ValueKind == JsonValueKind.String
                    && property.Value.GetString() is "legacy_delete_ignored" or VellaTor.Core.Sync.AutomaticSharedRemovalPolicy.DisabledStatus)
                    return true;
                if (string.Equals(property.Name, "ignored", StringComparison.OrdinalIgnoreCase)
                    && property.Value.ValueKind == JsonValueKind.True)
                    return true;
            }
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
