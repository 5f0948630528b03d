using System.Collections.Concurrent;
using VellaTor.Core.Data;

/// <summary>
/// Clipboard helpers the clipboard routes share: the presence-touch throttle state and the
/// device's end-to-end capability.
/// </summary>
internal partial class Program
{
    /// <summary>When each device's clipboard presence last refreshed its last_seen_utc.</summary>
    internal static readonly ConcurrentDictionary<string, DateTimeOffset> clipboardPresenceTouched = new(StringComparer.Ordinal);

    /// <summary>The least time between two presence touches of one device.</summary>
    internal static TimeSpan clipboardPresenceThrottle = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Whether the device can read end-to-end encrypted clipboard events: it is not revoked, it
    /// announced clipboard E2E support and it has published a public key.
    /// </summary>
    internal static async Task<bool> GetDeviceClipboardE2eCapabilityAsync(string dbPath, string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId) || !MetadataDbExists(dbPath))
            return false;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT 1 FROM devices
WHERE id = @id
  AND revoked_at_utc IS NULL
  AND clipboard_e2e_supported = 1
  AND e2e_public_key IS NOT NULL
  AND TRIM(e2e_public_key) <> ''
LIMIT 1;
""";
        command.AddParam("@id", deviceId.Trim());
        return await command.ExecuteScalarAsync() is not null;
    }
}
