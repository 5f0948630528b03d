using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Localization;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Devices;
using VellaTor.Core.RemoteAccess;
using VellaTor.Core.Sync;

using Avalonia;
using Avalonia.Platform.Storage;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

using SkiaSharp;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    // Writes the signed-in account's device clipboard flag (mobileclipboard on)
    // straight to the server, independent of a folder invite; isSelf mirrors into
    // this device's own sync switch so another device's change flips it.
    private async Task PushDeviceClipboardFlagAsync(string deviceId, bool enabled, bool isSelf = false)
    {
        // While a self OFF is still unconfirmed, every self write is sent as OFF, so a queued ON
        // cannot overtake it; only the success path below clears the pending flag.
        if (isSelf && _clipboardSelfDisablePending)
        {
            // Convergence for an OFF queued behind a reconnect-time ON read.
            // ON resumption stays waiting on the successful old-token request.
            enabled = false;
        }
        var owner = CaptureTransferContext();
        if (!IsCurrentClipboardFlagOwner(owner))
        {
            return;
        }

        _clipboardFlagWrites.BindOwner(owner);
        var write = _clipboardFlagWrites.Begin(deviceId, enabled);
        // One gate per device id serialises writes for that device; writes for different devices
        // still run in parallel.
        var writeGate = _clipboardFlagWriteGates.GetOrAdd(
            write.DeviceId, _ => new SemaphoreSlim(1, 1));
        await writeGate.WaitAsync();
        try
        {
            // Ownership and currency are checked again after the wait, since the window, account
            // or relay may have changed, or a newer write may have started, while this one was
            // queued.
            if (!IsCurrentClipboardFlagOwner(owner))
            {
                return;
            }

            if (!_clipboardFlagWrites.IsCurrent(write))
            {
                CompleteSupersededClipboardFlagWrite(write, isSelf);
                return;
            }

            await PushDeviceClipboardFlagCoreAsync(
                write, deviceId, enabled, isSelf, owner);
        }
        finally
        {
            // A concurrent replacement wins. Only the newest in-flight
            // request may currently own the indicator, and it will report
            // its result when it completes.
            _clipboardFlagWrites.Abandon(write);
            writeGate.Release();
        }
    }

    private async Task PushDeviceClipboardFlagCoreAsync(
        ClipboardFlagWriteCoordinator.WriteTicket write,
        string deviceId,
        bool enabled,
        bool isSelf,
        TransferOperationContext owner)
    {
        if (!IsCurrentClipboardFlagOwner(owner))
        {
            return;
        }

        var apiServerUrl = owner.RelayBaseUrl;
        if (string.IsNullOrWhiteSpace(apiServerUrl) || string.IsNullOrWhiteSpace(deviceId))
        {
            // Telemetry is skipped for a self OFF, whose failure is reported through the
            // pending-OFF notice in the rollback instead; every other case still rolls back.
            if (!isSelf || enabled)
            {
                Telemetry.CaptureNotice(
                    enabled
                        ? "Clipboard ON could not be pushed to the server (no session/url); the pending switch will return to the last confirmed state."
                        : "Clipboard OFF could not be pushed to the server (no session/url); the pending switch will return to the last confirmed state.",
                    "clipboard",
                    "clipboard-selfflag-push-no-session", enabled ? "enable" : "disable");
            }

            RollBackClipboardFlagWrite(write, isSelf, InviteFailureReason.ServerUnreachable);

            return;
        }

        try
        {
            var acct = await ResolveAccountBearerAsync(apiServerUrl);
            if (!IsCurrentClipboardFlagOwner(owner))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(acct))
            {
                if (!isSelf || enabled)
                {
                    Telemetry.CaptureNotice("Clipboard sharing flag could not be pushed because the account session is unavailable.", "clipboard",
                        "clipboard-selfflag-push-no-session", enabled ? "enable" : "disable");
                }

                RollBackClipboardFlagWrite(write, isSelf, InviteFailureReason.AuthRejected);

                return;
            }

            var inviteService = new InviteService(apiServerUrl, string.Empty, AppendLog);
            // No envelope distribution or wrap happens in this flow, so any
            // valid active X25519 key is sufficient. Do not idempotently
            // re-register an already ready roster member only to read its token.
            if (enabled && isSelf)
            {
                // Only a self ON needs this device's key ready before the write; registering it
                // when missing is allowed here.
                await _clipboardSync.PrepareE2eReadinessAsync(allowRegisterIfMissing: true);
            }
            if (!IsCurrentClipboardFlagOwner(owner))
            {
                return;
            }

            InviteResult<long>? result = null;
            for (var attempt = 0; attempt < 5; attempt++)
            {
                if (!IsCurrentClipboardFlagOwner(owner))
                {
                    return;
                }

                if (!_clipboardFlagWrites.IsCurrent(write))
                {
                    CompleteSupersededClipboardFlagWrite(write, isSelf);
                    return;
                }
                result = await inviteService.SetDeviceClipboardAsync(
                    deviceId, enabled, acct, allowRosterRefresh: !isSelf || enabled);
                if (!IsCurrentClipboardFlagOwner(owner))
                {
                    return;
                }
                // Retry only a refused ON whose reason is that this device's clipboard key is not
                // ready, at most 5 attempts (0..4) about 1.2 s apart. Any success, any OFF, any
                // other failure reason, the last attempt, or a newer write for the same device
                // ends the loop at once.
                if (result.IsSuccess || !enabled
                    || result.FailureReason != InviteFailureReason.ClipboardE2eDeviceNotReady
                    || attempt == 4 || !_clipboardFlagWrites.IsCurrent(write))
                {
                    break;
                }
                await Task.Delay(TimeSpan.FromMilliseconds(1200));
                if (!IsCurrentClipboardFlagOwner(owner))
                {
                    return;
                }
                if (!_clipboardFlagWrites.IsCurrent(write))
                {
                    CompleteSupersededClipboardFlagWrite(write, isSelf);
                    return;
                }
                // Between retries a self ON re-runs key readiness so the next attempt can see a
                // newly registered key.
                if (isSelf)
                {
                    await _clipboardSync.PrepareE2eReadinessAsync(allowRegisterIfMissing: true);
                }
            }

            if (result!.IsSuccess)
            {
                // A self OFF is accepted only with a positive server stamp; zero or negative is
                // treated as unreachable and rolled back, leaving the OFF pending.
                if (isSelf && !enabled && result.Value <= 0)
                {
                    // An OFF proof must be a strict positive compare-and-swap
                    // timestamp. A legacy/invalid non-conflict response cannot be
                    // replayed later and therefore cannot resolve the pending OFF.
                    RollBackClipboardFlagWrite(
                        write, isSelf, InviteFailureReason.ServerUnreachable);
                    return;
                }

                // Complete returns false when this write is no longer the one that owns the
                // result; a newer value queued meanwhile is then pushed as its own write.
                if (!_clipboardFlagWrites.Complete(
                        write, true, result.Value, out var clipboardEnabled,
                        out var pushQueuedLatest, out var queuedLatestInvitePending))
                {
                    if (pushQueuedLatest)
                    {
                        _ = PushDeviceClipboardFlagAsync(deviceId, queuedLatestInvitePending, isSelf);
                    }

                    return;
                }

                // A confirmed self OFF clears the pending, stamp and notice state and records the
                // server stamp, so later ON reads can be compared against it.
                if (isSelf && !enabled)
                {
                    // Success does not by itself prove that the pre-failure
                    // ON read resolved. ReceiveSelfClipboardFlag does that from
                    // the explicit offline-ON signal and its conflict outcome.
                    _clipboardSelfDisablePending = false;
                    _clipboardPendingOffStampMs = 0;
                    _clipboardSelfDisableFailureNoticed = false;
                    if (result.Value > 0)
                    {
                        _clipboardSelfServerStampMs = result.Value;
                    }

                    SaveSettings();
                    return;
                }
                if (isSelf && result.Value > 0)
                {
                    AdoptSelfClipboardServerStamp(result.Value);
                    return;
                }
            }
            else
            {
                DiagLog.Warn("CLIPBOARD", $"set clipboard flag failed device={deviceId} reason={result.FailureReason}");
                if (!isSelf || enabled)
                {
                    Telemetry.CaptureNotice((string) $"Clipboard sharing flag write rejected (enabled={enabled}): {result.FailureReason}",
                        "clipboard", "clipboard-flag-write-rejected", enabled ? "enable" : "disable");
                }

                RollBackClipboardFlagWrite(write, isSelf, result.FailureReason);
                return;
            }
        }
        catch (Exception ex)
        {
            // A failure after ownership was lost is dropped without logging or rollback, as the
            // early returns above do.
            if (!IsCurrentClipboardFlagOwner(owner))
            {
                return;
            }

            DiagLog.Warn("CLIPBOARD", "set clipboard flag error device=" + deviceId + ": " + ClipboardSyncService.FormatExceptionForLog(ex));
            if (!isSelf || enabled)
            {
                Telemetry.CaptureError((string) $"Clipboard sharing flag write failed (enabled={enabled})", ex);
            }

            RollBackClipboardFlagWrite(write, isSelf, InviteFailureReason.ServerUnreachable);
        }
    }

    private bool IsCurrentClipboardFlagOwner(TransferOperationContext owner)
        => !_isClosing
            && !_accountTeardownInProgress
            && IsCurrentTransferContext(owner);

    private void CompleteSupersededClipboardFlagWrite(
        ClipboardFlagWriteCoordinator.WriteTicket write, bool isSelf)
    {
        // A superseded write completes as not-applied with value 0; only the queued newest value,
        // if any, is sent on.
        _clipboardFlagWrites.Complete(
            write, false, 0,
            out _,
            out var pushQueuedLatest,
            out var queuedLatestInvitePending);

        if (pushQueuedLatest)
        {
            _ = PushDeviceClipboardFlagAsync(write.DeviceId, queuedLatestInvitePending, isSelf);
        }
    }

    private void RollBackClipboardFlagWrite(
        ClipboardFlagWriteCoordinator.WriteTicket write,
        bool isSelf,
        InviteFailureReason reason)
    {
        var rejected = _clipboardFlagWrites.Complete(
            write, false, 0, out var rollbackValue,
            out var pushQueuedLatest, out var queuedLatestInvitePending);
        if (pushQueuedLatest)
        {
            _ = PushDeviceClipboardFlagAsync(write.DeviceId, queuedLatestInvitePending, isSelf);
        }

        // Nothing is reverted when the coordinator reports that this completion was not the
        // rejection that owns the state.
        if (!rejected)
        {
            return;
        }

        // A self write counts as a pending OFF if this write asked for OFF or an earlier OFF is
        // still unconfirmed. Then the local state is forced to OFF whatever value the coordinator
        // would roll back to, so a refused OFF never turns sharing back on.
        var pendingSelfOff = isSelf
            && (_clipboardSelfDisablePending || !write.Desired);
        // The pending-OFF notice is shown once per unresolved OFF; repeated refusals of the same
        // OFF stay silent until a success clears the flag.
        var shouldNotify = !pendingSelfOff || !_clipboardSelfDisableFailureNoticed;
        if (pendingSelfOff)
        {
            rollbackValue = false;
            _clipboardSelfDisablePending = true;
            _clipboardSelfDisableFailureNoticed = true;
        }

        // The reconciling flag wraps the programmatic UI changes so change handlers can tell them
        // from user toggles; finally clears it even if a handler throws.
        _clipboardReconciling = true;
        try
        {
            if (isSelf)
            {
                ClipboardSyncCheckBox.IsChecked = rollbackValue;
                _dashboard.SetClipboardMasterVisual(rollbackValue);

                if (rollbackValue)
                {
                    _clipboardSync.Enable();
                }
                else
                {
                    _clipboardSync.Disable();
                }

                SaveSettings();
            }
            else
            {
                // Device ids are matched ignoring case; a device no longer listed is skipped
                // without error.
                var item = _clipboardDevices.FirstOrDefault(candidate =>
                    string.Equals(
                        candidate.DeviceId, write.DeviceId,
                        StringComparison.OrdinalIgnoreCase));
                if (item != null)
                {
                    item.IsOn = rollbackValue;
                }
            }
        }
        finally
        {
            _clipboardReconciling = false;
        }

        if (!shouldNotify)
        {
            return;
        }

        if (pendingSelfOff)
        {
            Telemetry.CaptureNotice("Clipboard sharing remains OFF locally; the server change is unconfirmed and will be retried.", "clipboard", "clipboard-self-disable-pending");
        }
        var message = pendingSelfOff
            ? Loc.T("Clipboard_LocalOffPending")
            : reason switch
            {
                InviteFailureReason.AuthRejected
                    => Loc.T("Send_ClipboardSignInRequired"),
                InviteFailureReason.ClipboardPolicyMissing
                    or InviteFailureReason.ClipboardPolicyInvalid
                    or InviteFailureReason.ClipboardPolicyUpgradeRequired
                    => Loc.T("Send_ClipboardPolicyUnavailable"),
                InviteFailureReason.ClipboardE2eDeviceNotReady
                    => Loc.T("Send_ClipboardKeyEnvelopePending"),
                _ => Loc.T("Send_ClipboardE2EUnavailable")
            };
        AppendUserLog(message);
        ShowToast(Loc.T("Send_Clipboard"), message);
    }

    // Paints the account devices list instantly from the cache instead of from a network response.
    private void SeedClipboardDevicesFromCache(LauncherSettings? settings)
    {
        // The self id and stamp are loaded even when the cached list is empty, so the early return
        // still leaves them set.
        _clipboardSelfDeviceId = settings?.ClipboardSelfDeviceId ?? string.Empty;
        _clipboardSelfServerStampMs = settings?.ClipboardSelfServerStampMs ?? 0L;
        var cachedDevices = settings?.ClipboardDevices;
        if (cachedDevices == null || cachedDevices.Count == 0)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        var window = DevicePresencePolicy.OnlineWindow;
        // The clipboard roster and this account's self row compose the same display-name cohort, so
        // the self name joins the grouping pass rather than being patched in afterwards.
        List<(string DeviceId, string DeviceName)> seedPool =
            [.. cachedDevices.Select(d => (d.DeviceId, d.DeviceName))];
        // The self row joins the name pool only when a self id is known, so its name takes part in
        // the distinct-name pass.
        if (!string.IsNullOrWhiteSpace(_clipboardSelfDeviceId))
        {
            seedPool.Add((_clipboardSelfDeviceId, DisplayDeviceName));
        }

        var seedNames = DeviceViewModel.ResolveDistinctNames(seedPool, d => d.DeviceId, d => d.DeviceName);
        _clipboardReconciling = true;
        try
        {
            _clipboardDevices.Clear();
            foreach (var cached in cachedDevices)
            {
                // Blank and placeholder ids are never shown, though they still took part in name
                // resolution above.
                if (string.IsNullOrWhiteSpace(cached.DeviceId)
                    || AuthTokenService.IsPlaceholderDeviceId(cached.DeviceId))
                {
                    continue;
                }

                var isOnline = false;
                var statusText = string.Empty;
                IBrush statusColor = Brushes.Gray;
                // A zero last-seen means never seen: the row stays offline with gray status and no
                // text.
                if (cached.LastSeenUtcMs > 0)
                {
                    var (seedOnline, seedStatus, seedTooltip, seedBrush) = DeviceViewModel.FormatStatus(
                        DateTimeOffset.FromUnixTimeMilliseconds(cached.LastSeenUtcMs), now, window);
                    isOnline = seedOnline;
                    statusText = seedStatus;
                    statusColor = seedBrush;
                }

                var item = new ClipboardDeviceViewModel
                {
                    DeviceId = cached.DeviceId,
                    DeviceName = seedNames.TryGetValue(cached.DeviceId, out var seededName)
                        ? seededName
                        : cached.DeviceName,
                    PlatformText = string.IsNullOrWhiteSpace(cached.Platform) ? "device" : DevicePlatform.DisplayName(cached.Platform),
                    IsOn = cached.Enabled,
                    IsOnline = isOnline,
                    StatusText = statusText,
                    StatusColor = statusColor,
                    LastSeenUtcMs = cached.LastSeenUtcMs,
                };
                // The toggle handler is attached only after IsOn is set, so building the row does
                // not fire a write.
                item.PropertyChanged += ClipboardDeviceToggled;
                _clipboardDevices.Add(item);
            }
        }
        finally
        {
            _clipboardReconciling = false;
        }

        UpdateClipboardDevicesVisibility();
    }

    // On a startup clipboard opt-in reset (opt-in on, but this device identity is absent
    // from the roster that still lists a different identity as clipboard ON), surfaces a
    // one-time local + telemetry notice and replaces the one-shot consent flag for this
    // launch only. The comparison runs against the roster fetched by the startup
    // availability reconciliation, before positive fresh-stamp activation persists
    // the new device id.
    private void NoticeClipboardResetIfFreshIdentity(AccountDeviceInfo self)
    {
        if (_clipboardResetNoticed)
        {
            return;
        }

        var priorDeviceId = _settingsService.Raw?.ClipboardSelfDeviceId;
        var wasOn = _settingsService.Raw?.EnableClipboardSync ?? false;

        if (string.IsNullOrWhiteSpace(priorDeviceId))
        {
            return;
        }

        if (string.Equals(priorDeviceId, self.DeviceId, StringComparison.Ordinal))
        {
            return;
        }

        // No notice when nothing was lost: opt-in was already off, or the fresh id
        // already carries the preference (a freshly minted id is always off, so
        // this stays silent for that routine case).
        if (!wasOn || self.ClipboardEnabled)
        {
            return;
        }

        _clipboardResetNoticed = true;
        AppendUserLog(
            "Clipboard sharing was reset because this device re-registered under a new identity. "
            + "Re-enable it to resume sharing.");

        // Only the first 8 characters of each id, or fewer for shorter ids, go into telemetry.
        var priorShort = priorDeviceId[..Math.Min(8, priorDeviceId.Length)];
        var nowShort = self.DeviceId[..Math.Min(8, self.DeviceId.Length)];
        Telemetry.CaptureNotice($"clipboard opt-in reset on fresh device id (was on; prior={priorShort} now={nowShort})", "clipboard", "clipboard-optin-reset-fresh-device");
    }

    private void PersistClipboardRosterCacheIfChanged()
    {
        var current = _clipboardDevices
            .Select(d => new ClipboardDeviceCacheEntry(d.DeviceId, d.DeviceName, d.PlatformText, d.IsOn, d.LastSeenUtcMs))
            .ToList();
        var prior = _settingsService.Raw?.ClipboardDevices ?? [];
        var priorSelf = _settingsService.Raw?.ClipboardSelfDeviceId ?? string.Empty;
        // Rows are compared in order and without LastSeenUtcMs, so changes in presence alone do
        // not cause a save; any reorder, count change or new self id does.
        if (current.Count == prior.Count
            && current.Zip(prior, (a, b) => a.DeviceId == b.DeviceId
                && a.DeviceName == b.DeviceName && a.Platform == b.Platform && a.Enabled == b.Enabled).All(x => x)
            && string.Equals(priorSelf, _clipboardSelfDeviceId, StringComparison.Ordinal))
        {
            return;
        }

        SaveSettingsWithFolderRefresh(refreshFolderDiscovery: false);
    }

    private void UpdateClipboardDevicesVisibility()
    {
        var hasDevices = _clipboardDevices.Count > 0;
        ClipboardDevicesList.IsVisible = hasDevices;
        // The empty and unknown placeholders are mutually exclusive and both hidden while any
        // device is listed.
        ClipboardDevicesEmpty.IsVisible = !hasDevices && _accountRosterKnown;
        ClipboardDevicesUnknown.IsVisible = !hasDevices && !_accountRosterKnown;
    }

    // Per-folder device-count summary: a folder shared with peers who are all online
    // reads as all-online rather than "2 online" nagging the user about two laptops
    // they aren't using.
    internal static string FolderDeviceCountSummary(int enabledCount, int onlineCount)
        => onlineCount < enabledCount
            ? Loc.TPF("Dash_DeviceSummary_Count", enabledCount, onlineCount)
            : Loc.TPF("Dash_DeviceSummary_CountAllOnline", enabledCount);

    private void RelocalizePeerPresence()
    {
        Dispatcher.UIThread.Post(() =>
        {
            RefreshPeerPresenceHonesty();
            foreach (var folder in _folderViewModels)
            {
                foreach (var chip in folder.DeviceChips)
                {
                    chip.RelocalizeText();
                }
            }
        });
    }

    private void RefreshPeerPresenceHonesty()
    {
        var now = DateTimeOffset.UtcNow;
        RefreshClipboardPresence(now);
        RefreshDevicesPresence(now);
    }

    private void SetAccountRosterKnown(bool known)
    {
        if (_accountRosterKnown == known)
        {
            return;
        }

        _accountRosterKnown = known;
        // Roster emptiness comes from two views that cannot tell "the server saw no
        // devices" from "no roster reply" without this flag; now that it knows the
        // mobileclipboard card cannot keep its empty-state lie.
        UpdateClipboardDevicesVisibility();
        // Same for a peer picker offering sends to rosterless peers: a send with no
        // verified roster cannot build the device-scoped invite, so the picker says so
        // rather than offering a send it will certainly reject as ineligible.
        _manualSendView.SetAccountRosterKnown(known);
    }

    /// <summary>
    /// A syncing folder nested inside another (source repo inside a parent project
    /// folder) merged their remote manifests and uploaded into each other. Startup
    /// reconciliation already skips a dirty-overlap root; warning alone turned that
    /// intentional safety into a permanent unexplained "not syncing" state.
    /// </summary>
    private void ReportPreExistingRootOverlaps()
    {
        // Fewer than two roots cannot overlap.
        if (_folders.Count < 2)
        {
            return;
        }

        foreach (var conflict in SyncRootOverlapPolicy.Partition(
            _folders.Select(f => f.LocalPath).ToList()).Conflicts)
        {
            var description = SyncRootOverlapPolicy.Describe(conflict);
            DiagLog.Fail("SETTINGS", "root-overlap", $"relation={conflict.Relation}");
            // conflict.Index points into _folders, which is valid because the partition is given
            // paths in the same order.
            AppendUserLog($"'{_folders[conflict.Index].DisplayName}' is not syncing: {description}");
            Telemetry.CaptureNotice(
                $"Registered sync roots overlap ({conflict.Relation}); the contained folder will not start.",
                "launcher-settings", $"launcher-root-overlap-{conflict.Relation}");
        }
    }

    private void MigrateFolders(LauncherSettings? settings)
    {
        if (settings == null)
        {
            _folders = [];
            return;
        }

        // A non-empty folder list wins over the legacy single FolderPath; entries under internal
        // paths and legacy placeholders are dropped before normalisation, which may drop more.
        if (settings.Folders is { Count: > 0 })
        {
            var migrated = NormalizeFolderEntries(settings.Folders
                .Where(f => !IsInternalVellatorPath(f.LocalPath)
                            && !IsLegacyAutoDiscoveredPlaceholder(f))
                .ToList());

            if (migrated.Count != settings.Folders.Count)
            {
                DiagLog.Step("SETTINGS", $"dropped {settings.Folders.Count - migrated.Count} invalid/duplicate folder(s) from sync roots");
            }

            _folders = migrated;
        }
        else if (!string.IsNullOrWhiteSpace(settings.FolderPath))
        {
            // A legacy folder without an id gets a new 32-hex-digit id with no dashes ("N"
            // format).
            var id = !string.IsNullOrWhiteSpace(settings.FolderId)
                ? settings.FolderId
                : Guid.NewGuid().ToString("N");
            _folders =
            [
                new FolderEntry(settings.FolderPath, id, Loc.T("Main_MyFolderDefault"), settings.ExcludePatterns ?? "", false)
            ];
        }
        else
        {
            _folders = [];
        }
    }

    private void ApplyDefaults()
    {
        // First-run error reporting follows the platform consent the launcher
        // inherited before startup (for example macOS's Debug/Release product
        // build). Absent that handoff, default off. The greeting card persists
        // the first-run choice once on this data path; later boots load that
        // saved value instead of re-deriving consent from executable markers.
        _errorReportingEnabled = DiagnosticsConsentHandoff.LauncherStartupConsentEnabled;

        var serverUrl = UseDefaultServerUrl();
        ServerUrlTextBox.Text = serverUrl;
        _settingsView.ClearToken();
        PollSecondsTextBox.Text = "3";
        ExcludePatternsTextBox.Text = DefaultExcludePatterns;
        ClipboardSyncCheckBox.IsChecked = false;
        _clipboardSync.Disable();
        _remoteAccessEnabled = false;

        // Do not persist synthetic placeholder identity on first run.
        // Device registration must come from authenticated login/device upsert.
        _deviceId = Guid.NewGuid().ToString("N");
        _deviceName = string.Empty;

        _settingsView.LoadValues(
            serverUrl,
            string.Empty,
            "3",
            DefaultExcludePatterns, "", "", "",
            false, _errorReportingEnabled,
            startAtLoginPreference: "",
            readonlySharingDiscovered: true);
        RefreshDevicesView();

        // Surface a supervisor give-up that happened on a prior run.
        ShowSupervisorGiveUpBannerIfNeeded(StartupRegistration.Apply(_startAtLoginEnabled));
    }

    private async void OnSettingsSaved(object? sender, SettingsSavedEventArgs e)
        => await ApplySettingsSavedAsync(e);

    internal async Task ApplySettingsSavedAsync(SettingsSavedEventArgs e)
    {
        if (!ServerUrlResolution.TryNormalizeBaseUrl(e.ServerUrl, out var normalizedServerUrl))
        {
            // Revert the badge and URL text to the last committed value so an invalid
            // entry cannot leave a coherent target/network identity in force. Other
            // committed fields remain as the user entered them.
            _settingsView.RestoreCommittedNetworkValues();
            ShowToast(Loc.T("Main_ToastTitle_Settings"), Loc.T("Main_ServerUrlInvalid"));
            return;
        }

        var pollSeconds = 0;
        var pollEdited = !string.Equals(
            (e.PollSeconds ?? string.Empty).Trim(),
            _settingsView.CommittedPollSeconds.Trim(),
            StringComparison.Ordinal);
        // An unedited poll value that no longer parses, such as one saved by an older version, is
        // clamped instead of rejected; an edited invalid value rejects the whole save.
        if (!pollEdited && !PollIntervalPolicy.TryParse(e.PollSeconds, out pollSeconds))
        {
            pollSeconds = PollIntervalPolicy.ClampLegacy(e.PollSeconds);
        }
        else if (pollEdited && !PollIntervalPolicy.TryParse(e.PollSeconds, out pollSeconds))
        {
            _settingsView.RestoreCommittedNetworkValues();
            ShowToast(
                Loc.T("Main_ToastTitle_Settings"),
                Loc.TF("Main_SettingsPollInvalid", 3600));
            return;
        }

        if (!ApprovedBrowseRoots.IsValidConfiguration(e.BrowseRoots))
        {
            ShowToast(Loc.T("Main_ToastTitle_Settings"), Loc.T("Settings_Browse_RootInvalid"));
            return;
        }

        // The revision and account generation are taken before any await, so
        // StillCurrentSettingsSave can abandon this save when a newer save or account change comes
        // in.
        var saveRevision = ++_settingsSaveRevision;
        var saveAccount = _accountGeneration.Capture();
        bool StillCurrentSettingsSave() => CanAcceptPersistedUiSave(saveRevision, saveAccount);
        // A typed folder change now pauses and saves a recoverable transition before
        // its destructive open-and-verify begins. A later ordinary Save must therefore
        // supersede the older typed check, or its failure would revert this save.
        var receivedFolderCheck = SupersedeTypedReceivedFolderCheck();
        var previousRelayBaseUrl = CaptureTransferContext().RelayBaseUrl;

        var serverUrl = UseDefaultServerUrl(normalizedServerUrl);
        // The relay is compared ignoring case, so a change only in letter case does not rebuild
        // the transfer sources.
        var relayChanged = !string.Equals(
            previousRelayBaseUrl,
            RelayEndpointResolver.ResolveApiBaseUrl(serverUrl),
            StringComparison.OrdinalIgnoreCase);
        ServerUrlTextBox.Text = serverUrl;
        _settingsView.SetToken(e.Token);
        // Store the canonical integer after validation.
        PollSecondsTextBox.Text = pollSeconds.ToString(CultureInfo.InvariantCulture);
        ExcludePatternsTextBox.Text = e.ExcludePatterns;
        // Compared with the committed text before MarkSaved, so "03" then "3" counts as unchanged.
        var intervalChanged = !string.Equals(
            _settingsView.CommittedPollSeconds.Trim(),
            pollSeconds.ToString(CultureInfo.InvariantCulture),
            StringComparison.Ordinal);
        var excludeChanged = !string.Equals(
            (_settingsView.CommittedExcludePatterns ?? string.Empty).Trim(),
            (e.ExcludePatterns ?? string.Empty).Trim(),
            StringComparison.Ordinal);
        var deviceRenamed = !string.Equals(_deviceName, e.DeviceName, StringComparison.Ordinal);
        // Reconcile the authenticated account device roster after a comparison name changes.
        _deviceName = e.DeviceName;
        var browseRootsChanged = !string.Equals(_browseRoots, e.BrowseRoots, StringComparison.Ordinal);
        _browseRoots = e.BrowseRoots;
        var receivedFolderInput = ReceivedFolderInput.Evaluate(
            e.ReceivedFolder,
            _settingsView.CommittedReceivedFolder,
            LauncherHelpers.GetDefaultReceivedFolder(),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            _ => true);
        var remoteAccessChanged = _remoteAccessEnabled != e.RemoteAccessEnabled;
        _remoteAccessEnabled = e.RemoteAccessEnabled;

        ThisDeviceNameTextBlock.Text = DisplayDeviceName;
        Funnel.Configure(ServerUrlTextBox.Text?.Trim().TrimEnd('/'), _deviceId);
        RefreshDevicesView();
        // Commit the markers back to the values that were just applied so the
        // next save can be distinguished from this one by value inequality.
        _settingsView.MarkSaved(
            ServerUrlTextBox.Text ?? string.Empty,
            PollSecondsTextBox.Text ?? string.Empty,
            ExcludePatternsTextBox.Text ?? string.Empty,
            _browseRoots,
            _receivedFolder, _remoteAccessEnabled, _errorReportingEnabled, _startAtLoginEnabled);

        SaveSettings();

        if (deviceRenamed && !string.IsNullOrWhiteSpace(_deviceName))
        {
            _ = PushSelfRenameFromSettingsAsync(_deviceName);
        }

        if (!StillCurrentSettingsSave()) return;

        if (excludeChanged || intervalChanged || HasPreparingAgentStart)
        {
            await RestartAgentsForExcludePatternsChange();
        }

        if (!StillCurrentSettingsSave()) return;

        // The remote listener is reconciled on every save while enabled, not only when its setting
        // changes.
        if (remoteAccessChanged || browseRootsChanged || _remoteAccessEnabled)
        {
            if (_remoteAccessEnabled)
            {
                // Start/reconcile under the just-committed policy.
                StartRemoteAccessListener(false, browseRootsChanged);
            }
            else
            {
                _remoteAccess.Stop();
                LogRemoteAccess("Remote access OFF — this device is no longer reachable.");
            }
        }

        if (relayChanged)
        {
            var relayContext = EnsureTransferSourceOwner();
            PublishTransferProjection(relayContext);
            RefreshAllTransferSourcesAsync();
        }

        RefreshRelayHealthIndicatorAsync();

        switch (receivedFolderInput.Kind)
        {
            case ReceivedFolderInputKind.Commit:
                _ = CommitTypedReceivedFolderAsync(receivedFolderInput.Path, receivedFolderCheck);
                break;
            case ReceivedFolderInputKind.Rejected:
                _settingsView.MarkReceivedFolderSaved(_receivedFolder);
                ShowToast(Loc.T("Main_ToastTitle_Settings"),
                    Loc.TF("Settings_ReceivedFolderRejectedFmt", receivedFolderInput.Path));
                break;
            default:
                ShowToast(Loc.T("Main_ToastTitle_Settings"), Loc.T("Main_SettingsSaved"));
                break;
        }
    }

    private int SupersedeTypedReceivedFolderCheck() => ++_typedReceivedFolderCheck;

    // Off the UI thread for the same reason Apply's recovery revalidation is: the check's
    // directory create + canonicalize + write probe can block on a slow or disconnected
    // network path.
    private async Task CommitTypedReceivedFolderAsync(string path, int check)
    {
        var usableTask = ReceivedFolderSafety.IsAllowed(path, LauncherRuntimeOptions.HasIsolatedQaStorage)
            ? ReceivedFolderInput.TryEnsureDirectoryAsync(path)
            : Task.FromResult(false);
        // The "checking" toast appears only if the probe takes longer than the notice delay and
        // this check is still the newest one.
        if (await Task.WhenAny(usableTask, Task.Delay(ReceivedFolderCheckingNoticeAfter)) != usableTask
            && check == _typedReceivedFolderCheck && !_isClosing)
        {
            ShowToast(Loc.T("Main_ToastTitle_Settings"), Loc.TF("Settings_ReceivedFolderCheckingFmt", path));
        }

        var usable = await usableTask;

        if (_isClosing)
        {
            // The user's typed change is durable, but no destructive open/apply ran.
            // Say the operation did not happen instead of silently discarding it.
            DiagLog.Warn("SETTINGS", "received folder change not applied: the window closed during the folder check");
            return;
        }

        // A newer save or revert bumped the counter, so this result is dropped and does not
        // overwrite it.
        if (check != _typedReceivedFolderCheck)
        {
            return; // superseded by a newer change/revert while checking
        }

        if (usable)
        {
            await OnReceivedFolderChosen(this, path);
            return;
        }

        // When the typed path is refused, the committed marker is reset to the folder still in
        // use.
        _settingsView.MarkReceivedFolderSaved(_receivedFolder);
        ShowToast(Loc.T("Main_ToastTitle_Settings"), Loc.TF("Settings_ReceivedFolderRejectedFmt", path));
    }
}
