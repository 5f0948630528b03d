using System.Collections.Concurrent;
using System.Data.Common;
using VellaTor.Core.Data;

namespace VellaTor.Core.Devices;

/// <summary>
/// Decides whether a push to one device is actionable: the device belongs to the user, is not
/// revoked and has a push token registered. Each device's actionable push is recorded at most once
/// per <see cref="RecordWindow"/>, so a burst of changes yields one record, not one per change.
/// </summary>
public static class DevicePushRegistryService
{
    public static readonly TimeSpan RecordWindow = TimeSpan.FromMinutes(1);

    private static readonly ConcurrentDictionary<string, DateTimeOffset> LastRecorded = new(StringComparer.Ordinal);

    /// <summary>True when the push to <paramref name="deviceId"/> is actionable and was not recorded within the window.</summary>
    public static async Task<bool> TryRecordActionablePushAsync(
        string metadataDbPath,
        string deviceId,
        string userId,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(userId)) return false;

        await using DbConnection connection = ServerDb.Create(metadataDbPath);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT 1\n" +
            "FROM devices d\n" +
            "JOIN device_push_tokens t ON t.device_id = d.id\n" +
            "WHERE d.id = @device_id AND d.user_id = @user_id AND d.revoked_at_utc IS NULL\n" +
            "LIMIT 1;";
        command.AddParam("@device_id", deviceId);
        command.AddParam("@user_id", userId);
        if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is null) return false;

        var now = DateTimeOffset.UtcNow;
        while (true)
        {
            if (!LastRecorded.TryGetValue(deviceId, out var last))
            {
                if (LastRecorded.TryAdd(deviceId, now)) return true;
                continue;
            }
            if (now - last < RecordWindow && now >= last) return false;
            if (LastRecorded.TryUpdate(deviceId, now, last)) return true;
        }
    }
}
