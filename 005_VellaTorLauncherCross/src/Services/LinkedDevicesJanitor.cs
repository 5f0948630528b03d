using System.Text.Json;
using VellaTor.Core;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Retires the earlier device identities of this machine (the prior device-id history) that are
/// still active on the account an account reset ended. A revoke that fails is kept as owed in a
/// small state file and tried again by the next collection; a reset clears that owed list first,
/// because entries of the ended generation can no longer be retired under it.
/// </summary>
internal sealed class LinkedDevicesJanitor
{
    private readonly string _statePath;
    private readonly string _historyPath;

    public LinkedDevicesJanitor()
        : this(LauncherRuntimeOptions.GetVellaTorPath("linked-devices-owed.json"), PriorDeviceIdHistory.DefaultPath)
    {
    }

    internal LinkedDevicesJanitor(string statePath, string historyPath)
    {
        _statePath = statePath;
        _historyPath = historyPath;
    }

    private sealed record OwedRetirement(string DeviceId, DateTimeOffset RecordedAtUtc);

    /// <summary>Forgets every owed retirement.</summary>
    public void ClearPersistedState()
    {
        try
        {
            if (File.Exists(_statePath))
                File.Delete(_statePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagLog.Warn("ACCOUNT", $"linked-device state could not be cleared: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Revokes, under <paramref name="session"/>'s account, each earlier device id of this machine
    /// (and each owed one) that the relay still lists as active. Ids whose revoke fails stay owed,
    /// stamped with <paramref name="clockSource"/>'s time.
    /// </summary>
    public async Task CollectAsync(
        AccountClient client,
        AccountSession session,
        AccountClient clockSource,
        CancellationToken cancellationToken)
    {
        var candidates = PriorDeviceIdHistory.Read(_historyPath)
            .Concat(ReadOwed().Select(owed => owed.DeviceId))
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (candidates.Length == 0)
            return;
        var active = await client.ListActiveDeviceIdsAsync(cancellationToken).ConfigureAwait(false);
        if (active is null)
        {
            // The list could not be read: everything stays owed for the next collection.
            WriteOwed(candidates.Select(id => new OwedRetirement(id, clockSource.NowUtc)).ToArray());
            return;
        }
        var stillOwed = new List<OwedRetirement>();
        foreach (var deviceId in candidates.Where(id => active.Contains(id, StringComparer.Ordinal)))
        {
            if (!await client.RevokeDeviceAsync(deviceId, "account_reset", cancellationToken).ConfigureAwait(false))
                stillOwed.Add(new OwedRetirement(deviceId, clockSource.NowUtc));
        }
        WriteOwed(stillOwed);
        DiagLog.Step("ACCOUNT", $"linked devices collected for account reset: owed={stillOwed.Count} owner-set={!string.IsNullOrWhiteSpace(session.OwnerUserId)}");
    }

    private IReadOnlyList<OwedRetirement> ReadOwed()
    {
        try
        {
            return File.Exists(_statePath)
                ? JsonSerializer.Deserialize<List<OwedRetirement>>(File.ReadAllText(_statePath)) ?? new List<OwedRetirement>()
                : new List<OwedRetirement>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new List<OwedRetirement>();
        }
    }

    private void WriteOwed(IReadOnlyList<OwedRetirement> owed)
    {
        try
        {
            if (owed.Count == 0)
            {
                ClearPersistedState();
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            File.WriteAllText(_statePath, JsonSerializer.Serialize(owed));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagLog.Warn("ACCOUNT", $"owed linked-device retirements could not be saved: {ex.GetType().Name}");
        }
    }
}
