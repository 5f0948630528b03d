using System.Text.Json;
using VellaTor.Core.Data;

internal partial class Program
{
    /// <summary>The consent scope a device grants for outcome diagnostics (sync-check rounds).</summary>
    private const string OutcomeDiagnosticsConsentScope = "outcome-diagnostics-v1";

    /// <summary>
    /// Whether the stored capability list (the JSON array of strings written when the device grants
    /// diagnostic consent) holds <paramref name="capability"/> exactly. Unreadable text holds none.
    /// </summary>
    internal static bool CapabilitiesInclude(string? capabilitiesJson, string capability)
    {
        if (string.IsNullOrWhiteSpace(capabilitiesJson))
            return false;
        try
        {
            using var document = JsonDocument.Parse(capabilitiesJson);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
                return false;
            foreach (var item in document.RootElement.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String
                    && string.Equals(item.GetString(), capability, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Whether the user's live (non-revoked) device consented to outcome diagnostics and listed
    /// <paramref name="capability"/> among its capabilities.
    /// </summary>
    internal static async Task<bool> HasDeviceDiagnosticConsentAsync(
        string dbPath,
        string userId,
        string deviceId,
        string capability,
        CancellationToken cancellationToken)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync(cancellationToken);
        var command = connection.CreateCommand();
        command.CommandText =
            "SELECT diagnostic_consent_scope, diagnostic_capabilities\n" +
            "FROM devices\n" +
            "WHERE id = @device_id AND user_id = @user_id AND revoked_at_utc IS NULL\n" +
            "LIMIT 1;";
        command.AddParam("@device_id", deviceId);
        command.AddParam("@user_id", userId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return false;
        return !reader.IsDBNull(0)
               && string.Equals(reader.GetString(0), OutcomeDiagnosticsConsentScope, StringComparison.Ordinal)
               && !reader.IsDBNull(1)
               && CapabilitiesInclude(reader.GetString(1), capability);
    }
}
