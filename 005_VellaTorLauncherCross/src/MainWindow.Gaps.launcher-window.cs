using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// The last agent status report of each folder this device syncs now: the evidence the
    /// "not syncing" banner and the device header weigh for whether the relay is reachable.
    /// </summary>
    private IReadOnlyCollection<SyncStatusReport> CurrentReachabilityReports()
        => _folders
            .Select(folder => _lastStatusByFolder.GetValueOrDefault(folder.FolderId))
            .Where(report => report is not null)
            .Select(report => report!)
            .ToList();

    /// <summary>
    /// Whether this device's relay is unreachable, by the same rule as the "not syncing" banner:
    /// failure evidence (an unreachable account poll, an agent blocked) and no fresh sign of
    /// reachability. While the sync UI is unavailable the account poll is not consulted.
    /// </summary>
    private bool CurrentDeviceServerUnreachable()
        => IsDeviceServerUnreachable(
            CurrentReachabilityReports(),
            IsSyncUiUnavailable
                ? null
                : _deviceReachability.Read(CaptureDevicePresentationContext(), DateTimeOffset.UtcNow));

    /// <summary>
    /// The relay a fresh install talks to when neither VELLATOR_SERVER_URL nor the settings name
    /// one: the address this repository's server answers on by default (its ServerOptions: port
    /// 5000 on this machine).
    /// </summary>
    private const string DefaultServerUrl = "http://localhost:5000";

    /// <summary>The agent's output line for a folder it refuses to bind (a link or unsafe root on its path).</summary>
    private const string RootBindingRefusedLine = RootBindingLine.Refused;

    /// <summary>Told to the user when signing out could not secure the outgoing legacy key owner.</summary>
    private static string LegacyKeyOwnerUnsecuredText => Loc.T("Main_LegacyKeyOwnerUnsecured");

    /// <summary>
    /// Shows the relay health the sync channel's server echo reported on the shell's relay
    /// indicator: healthy, unhealthy, or unknown (null), with the echo's detail when it gave one.
    /// </summary>
    private void RefreshRelayEchoStatus(bool? healthy, string? detail)
    {
        if (_isClosing)
            return;
        Shell.SetRelayHealthStatus(
            healthy,
            string.IsNullOrWhiteSpace(detail) ? null : () => detail);
    }
}
