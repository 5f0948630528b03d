using System.Text.Json;
using System.Linq;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Durable per-account memory of devices whose accepted reward locator currently points at
/// this launcher. This is deliberately separate from the primary-device crown handoff and does
/// not step down from that role.
/// </summary>
internal static class RehomeTransferRecoveryStore
{
    private const int MaxAccounts = 16;
    private const int MaxDeviceIdsPerAccount = 16;
    private static readonly object Gate = new();
    private static Dictionary<string, List<string>>? _cache;

    internal static string? PathOverride { get; set; }

    private static string FilePath => PathOverride ?? LauncherRuntimeOptions.GetVellaTorPath("rehome-transfer-recovery.json");

    internal static void Remember(string? userId, string? deviceId)
    {
        var account = userId?.Trim();
        var device = deviceId?.Trim();
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(device)) return;

        lock (Gate)
        {
            var map = Load();
            if (!map.TryGetValue(account, out var devices))
            {
                // At capacity the account Load returned first is evicted; a fresh dictionary keeps
                // insertion order only until keys are removed, and a deserialized one makes no
                // promise, so this is not strict oldest-first.
                if (map.Count >= MaxAccounts) map.Remove(map.Keys.First());
                devices = [];
                map[account] = devices;
            }
            // Removing any existing copy before appending moves a repeated device to the end, so
            // the list stays free of duplicates and ordered by most recent Remember.
            devices.RemoveAll(id => id.Equals(device, StringComparison.Ordinal));
            devices.Add(device);
            // Trims from the front, dropping the least recently remembered ids; with 17 entries,
            // one is removed to leave 16.
            if (devices.Count > MaxDeviceIdsPerAccount)
                devices.RemoveRange(0, devices.Count - MaxDeviceIdsPerAccount);
            Save(map);
        }
    }

    internal static IReadOnlyList<string> Get(string? userId)
    {
        var account = userId?.Trim();
        if (string.IsNullOrWhiteSpace(account)) return [];
        lock (Gate)
        {
            // Returns a copy so callers can enumerate while Remember or Remove mutate the cached
            // list under the lock.
            return Load().TryGetValue(account, out var devices) ? devices.ToList() : [];
        }
    }

    internal static void Remove(string? userId, IEnumerable<string>? recoveredDeviceIds)
    {
        var account = userId?.Trim();
        if (string.IsNullOrWhiteSpace(account) || recoveredDeviceIds is null) return;
        var recovered = recoveredDeviceIds.Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.Ordinal);
        if (recovered.Count == 0) return;
        lock (Gate)
        {
            var map = Load();
            if (!map.TryGetValue(account, out var devices)) return;
            // An account whose last device is recovered is dropped entirely, so Get answers empty
            // and the slot no longer counts toward MaxAccounts.
            devices.RemoveAll(recovered.Contains);
            if (devices.Count == 0) map.Remove(account);
            Save(map);
        }
    }

    private static Dictionary<string, List<string>> Load()
    {
        // Callers hold Gate; the cache is read from disk once per process and reused afterwards.
        if (_cache is not null) return _cache;
        try
        {
            // A file that deserializes to a dictionary uses the default comparer, which is ordinal
            // for strings, so lookups match the fresh-dictionary case.
            _cache = File.Exists(FilePath)
                ? (JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(FilePath)) ?? new(StringComparer.Ordinal))
                : new(StringComparer.Ordinal);
        }
        catch
        {
            // A corrupt recovery file must not block launcher startup. Reconnect continues to
            // answer from the live inbound locator and can repopulate this file after a restart.
            _cache = new(StringComparer.Ordinal);
        }
        return _cache;
    }

    private static void Save(Dictionary<string, List<string>> map)
    {
        // The cache is updated before the write so a failed disk write still leaves this process's
        // view current.
        _cache = map;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(map));
        }
        catch
        {
            // Keep the in-memory locator truth for this process; the next accepted writable
            // cutover will retry durable persistence.
        }
    }

    internal static void ResetForTests()
    {
        // Clearing the cache forces the next call to reread FilePath, which lets tests swap
        // PathOverride between cases.
        lock (Gate) _cache = null;
    }
}
