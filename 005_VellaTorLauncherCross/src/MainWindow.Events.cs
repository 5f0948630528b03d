using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    private void InvalidateRemoteAccessCommandSurface(string deviceId, Services.RemoteAccessTunnelValidationStatus status)
    {
        // Only the overlay currently showing this device is rewritten. The device ids are compared
        // case-insensitively, so a differently cased id from the tunnel service still matches.
        if (!RemoteAccessGuideOverlay.IsVisible ||
            !string.Equals(_remoteAccessCommandDeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Falls back to the raw device id when no display name was captured, so the message never
        // formats an empty name.
        var deviceName = _remoteAccessCommandDisplayName ?? deviceId;
        // A shown TargetOffline is kept when a later TunnelClosed arrives, and the result is
        // stored, so repeated closes after an offline report keep the offline wording.
        status = EffectiveRemoteAccessInvalidation(_remoteAccessShownInvalidation, status);
        _remoteAccessShownInvalidation = status;
        var message = RemoteAccessValidationMessage(status, deviceName);

        RemoteAccessGuideTitleText.Text = status is Services.RemoteAccessTunnelValidationStatus.TunnelClosed or
            Services.RemoteAccessTunnelValidationStatus.ListenerUnavailable
                ? Core.Localization.Loc.T("Main_RemoteAccessTunnelClosedTitle")
                : Core.Localization.Loc.T("Main_RemoteAccessTargetUnavailableTitle");
        RemoteAccessGuideIntroText.Text = message;
        // Every command, address and viewer action is blanked and disabled here. None of the old
        // text can be copied or launched once the tunnel has been reported invalid.
        RemoteAccessGuideFootnoteText.Text = string.Empty;
        RemoteAccessGuideFootnoteText.IsVisible = false;
        RemoteAccessCommandTextBox.Text = string.Empty;
        RemoteAccessCommandPanel.IsVisible = false;
        RemoteDesktopCommandTextBox.Text = string.Empty;
        RemoteDesktopViewerAddressTextBox.Text = string.Empty;
        RemoteDesktopCommandPanel.IsVisible = false;
        RemoteDesktopCopyCommandButton.IsEnabled = false;
        RemoteDesktopCopyViewerAddressButton.IsEnabled = false;
        RemoteDesktopOpenViewerButton.IsEnabled = false;
        RemoteDesktopViewerActionStatusText.IsVisible = false;
        // Dropping the bridge session makes the later RefreshRemoteDesktopBridge calls and
        // selection handlers return early until a new session is set.
        HideManagedRemoteDesktop(); _remoteDesktopBridgeSession = null;
    }

    /// <summary>
    /// Treat a shown target-offline fact as stronger than a later process
    /// exit.  A SIGKILL or sleep can break the tunnel after the target has
    /// already become unreachable, and removing the escalation command then
    /// would hide the only safe local action from the user.
    /// </summary>
    internal static Services.RemoteAccessTunnelValidationStatus
        EffectiveRemoteAccessInvalidation(
            Services.RemoteAccessTunnelValidationStatus? shown,
            Services.RemoteAccessTunnelValidationStatus incoming)
        => shown == Services.RemoteAccessTunnelValidationStatus.TargetOffline &&
           incoming == Services.RemoteAccessTunnelValidationStatus.TunnelClosed
            ? Services.RemoteAccessTunnelValidationStatus.TargetOffline
            : incoming;

    /// <summary>
    /// Username failures get their own wording. TunnelClosed and ListenerUnavailable share the
    /// tunnel-closed text, and every other status falls through to the no-response text.
    /// </summary>
    private static string RemoteAccessValidationMessage(
        Services.RemoteAccessTunnelValidationStatus status,
        string displayName)
        => status switch
        {
            Services.RemoteAccessTunnelValidationStatus.UsernameUnavailable
                => Core.Localization.Loc.TF(
                    "Main_RemoteAccessUsernameUnavailableIntro",
                    displayName),
            Services.RemoteAccessTunnelValidationStatus.TunnelClosed or
                Services.RemoteAccessTunnelValidationStatus.ListenerUnavailable
                => Core.Localization.Loc.TF(
                    "Main_TunnelClosedUnexpectedly",
                    displayName),
            _ => Core.Localization.Loc.TF("Main_DeviceNoResponse", displayName)
        };

    private async Task<Services.RemoteAccessTunnelValidationResult>
        ValidateRemoteAccessCommandSurfaceAsync()
    {
        // With no device selected there is no tunnel to prove, so this reports TunnelClosed
        // instead of TargetUnverified.
        if (string.IsNullOrWhiteSpace(_remoteAccessCommandDeviceId))
        {
            return Services.RemoteAccessTunnelValidationResult.Failed(
                Services.RemoteAccessTunnelValidationStatus.TunnelClosed);
        }

        // ValidateTunnelAsync refreshes the ordinary port snapshot and exact
        // managed desktop service. Close/reopen may allocate a replacement
        // while it waits; this pre-guard keeps the command from validating an
        // identity that was already invalid when the user activated it.
        if (!_remoteAccess.IsTunnelOpen(_remoteAccessCommandDeviceId))
        {
            return Services.RemoteAccessTunnelValidationResult.Failed(
                Services.RemoteAccessTunnelValidationStatus.TunnelClosed);
        }

        // Fetch the target's username across the live tunnel rather than
        // trusting a cache captured during open. Finite commands, a public
        // follow command and a managed viewer bridge therefore share one
        // ownership/presence check, and none can survive sender logout,
        // account switch, stale tunnel state or unavailable account auth.
        var context = await ResolveRemoteAccessContextAsync();
        // A null context means the username could not be re-read across the tunnel. The result is
        // TargetUnverified, which the invalidation path shows with the unavailable-target title.
        if (context is null)
        {
            return Services.RemoteAccessTunnelValidationResult.Failed(
                Services.RemoteAccessTunnelValidationStatus.TargetUnverified);
        }

        // Once this owned tunnel has proved the target, the ordinary command
        // and managed desktop viewer may open even after an explicit logout.
        // The visible desktop retains its own local authority and can be
        // closed independently; unrelated new transfers still require an
        // explicit sign-in elsewhere in the tray/settings flow.
        return await _remoteAccess.ValidateTunnelAsync(
            _remoteAccessCommandDeviceId,
            context.Value.ServerUrl,
            context.Value.AccessToken,
            _deviceCatalog.LocalDeviceId,
            managedRemoteDesktopExecutablePath: null);
    }

    /// <summary>
    /// Re-establish the target's reported username across the live owned
    /// tunnel and atomically validate the full command surface before any
    /// public launcher grammar, finite SSH command, managed OpenSSH child or
    /// visible desktop viewer may be used.  Callers must not use a cached
    /// username as a substitute for this authenticated existence/ownership
    /// check.  Invalid commands are never copied and the viewer action closes.
    /// </summary>
    private async Task<Services.RemoteTunnelSnapshot?>
        GetValidatedRemoteAccessCommandSurfaceAsync()
    {
        try
        {
            // Validation can throw from the tunnel or auth calls, and the catch below turns that
            // into a disabled surface and a toast instead of a faulted async handler.
            var validation = await ValidateRemoteAccessCommandSurfaceAsync();
            // A live tunnel presents a fresh username observation that may
            // prove the OS account is unavailable.  Convert that control
            // result into the visible disabled action and avoid copying or
            // surfacing the otherwise stale old command.
            ApplyTunnelStateToRoster();
            // A snapshot with a non-default status still counts as usable. The caller gets the
            // snapshot, but the user is warned that the username is unavailable. This assumes the
            // default enum member is the success status.
            if (validation.Snapshot is { } snapshot)
            {
                if (validation.Status != default(Services.RemoteAccessTunnelValidationStatus))
                {
                    ShowToast(
                        Core.Localization.Loc.T("Main_ToastTitle_ConnectSsh"),
                        Core.Localization.Loc.TF(
                            "Main_RemoteAccessUsernameUnavailableIntro",
                            _remoteAccessCommandDisplayName ?? string.Empty));
                }
                return snapshot;
            }

            // The device id may have been cleared by closing the guide while validation was
            // awaited. In that case only the toast is shown.
            if (!string.IsNullOrWhiteSpace(_remoteAccessCommandDeviceId))
            {
                InvalidateRemoteAccessCommandSurface(
                    _remoteAccessCommandDeviceId,
                    validation.Status);
            }

            ShowToast(
                Core.Localization.Loc.T("Main_ToastTitle_ConnectSsh"),
                RemoteAccessValidationMessage(
                    validation.Status,
                    _remoteAccessCommandDisplayName ?? string.Empty));
            return null;
        }
        catch (Exception exception)
        {
            // Only the exception type and message are logged, not the stack.
            Diagnostics.DiagLog.Warn(
                "REMOTE",
                $"command surface validation failed: {exception.GetType().Name}: {exception.Message}");

            if (!string.IsNullOrWhiteSpace(_remoteAccessCommandDeviceId))
            {
                // Any exception is treated as TargetUnverified, so the surface is cleared the same
                // way as a failed username re-read.
                InvalidateRemoteAccessCommandSurface(
                    _remoteAccessCommandDeviceId,
                    Services.RemoteAccessTunnelValidationStatus.TargetUnverified);
            }

            // Do not let the Avalonia command handler fault into an opaque
            // root-window focus failure; the prominent owned-desktop viewer,
            // when present, is the authority and the ordinary guide is closed.
            ShowToast(
                Core.Localization.Loc.T("Main_ToastTitle_ConnectSsh"),
                Core.Localization.Loc.T("Main_SshCommandCopyFailed"));
            return null;
        }
    }

    /// <summary>
    /// A successful username re-point moves an exact managed child onto a
    /// brand-new tunnel. Preserve that child itself—not merely its selected
    /// viewer—so the end-to-end desktop remains manageable while obeying the
    /// existing local/remote concurrent viewer limit.
    /// </summary>
    private void RefreshRemoteDesktopBridgeFrom(Services.RemoteTunnelSnapshot snapshot)
    {
        // The bridge session is only re-pointed when it belongs to the device the guide is
        // currently showing. A session left over from another device is left as is.
        if (_remoteDesktopBridgeSession is null ||
            !string.Equals(
                _remoteDesktopBridgeSession.DeviceId,
                _remoteAccessCommandDeviceId,
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Only the SSH port and username change. The device id, key path and local desktop port
        // are carried over from the existing record.
        _remoteDesktopBridgeSession = _remoteDesktopBridgeSession with
        {
            VellaTorSshPort = snapshot.LocalPort,
            SshUsername = snapshot.SshUsername
        };
        RefreshRemoteDesktopBridge();
    }

    private void RemoteDesktopServiceSelectionChanged(
        object? sender,
        SelectionChangedEventArgs e)
    {
        // The flag guards against re-entry. Writing the port box below raises TextChanged, which
        // would otherwise rebuild the bridge a second time with a half-updated state.
        if (_updatingRemoteDesktopControls || _remoteDesktopBridgeSession is null) return;

        var service = GetSelectedRemoteDesktopService();
        // Changing Custom VNC back to a known service also resets the port,
        // so a stale manual value cannot silently leave the initial viewer.
        if (service != Services.RemoteDesktopServiceProfile.CustomVnc ||
            !TryGetRemoteDesktopPort(out _))
        {
            // The flag is cleared right after the write and not in a finally block. If the text
            // assignment threw, later selection and port events would stay ignored.
            _updatingRemoteDesktopControls = true;
            RemoteDesktopPortTextBox.Text = Services.RemoteDesktopBridgeCommand
                .GetDefaultRemotePort(service)
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
            _updatingRemoteDesktopControls = false;
        }

        RefreshRemoteDesktopBridge();
    }

    private void RemoteDesktopViewerSelectionChanged(
        object? sender,
        SelectionChangedEventArgs e)
    {
        if (!_updatingRemoteDesktopControls) RefreshRemoteDesktopBridge();
    }

    private void RemoteDesktopPortTextChanged(
        object? sender,
        TextChangedEventArgs e)
    {
        if (!_updatingRemoteDesktopControls) RefreshRemoteDesktopBridge();
    }

    /// <summary>
    /// Refresh only the generated local details. No SSH/VNC/RDP traffic is
    /// initiated here; the finite command is copied to the target device.
    /// </summary>
    private void RefreshRemoteDesktopBridge()
    {
        if (_remoteDesktopBridgeSession is null) return;

        RemoteDesktopCopyCommandButton.Content = Core.Localization.Loc.T("Main_Copy");
        RemoteDesktopCopyViewerAddressButton.Content = Core.Localization.Loc.T("Main_CopyAddress");
        RemoteDesktopViewerActionStatusText.IsVisible = false;

        // An out-of-range or non-numeric port clears and disables every copy and open action, so a
        // stale command from the previous valid port cannot be used.
        if (!TryGetRemoteDesktopPort(out var port))
        {
            RemoteDesktopBridgeIntroText.Text = Core.Localization.Loc.T("Main_RemoteDesktopInvalidPort");
            RemoteDesktopCommandTextBox.Text = string.Empty;
            RemoteDesktopViewerAddressTextBox.Text = string.Empty;
            RemoteDesktopCopyCommandButton.IsEnabled = false;
            RemoteDesktopCopyViewerAddressButton.IsEnabled = false;
            RemoteDesktopOpenViewerButton.IsEnabled = false;
            return;
        }

        var viewer = GetSelectedRemoteDesktopViewer();
        var instructions = Services.RemoteDesktopBridgeCommand.Build(
            _remoteDesktopBridgeSession.DeviceId,
            _remoteDesktopBridgeSession.VellaTorSshPort,
            _remoteDesktopBridgeSession.SshUsername,
            port,
            viewer,
            _remoteDesktopBridgeSession.LocalDesktopPort);
        // A null build leaves whatever the controls already showed, and nothing is recorded in the
        // preferences.
        if (instructions is null) return;

        RemoteDesktopBridgeIntroText.Text = Core.Localization.Loc.TF(
            "Main_RemoteDesktopBridgeIntro",
            port);
        RemoteDesktopCommandTextBox.Text = instructions.Command;
        RemoteDesktopViewerAddressTextBox.Text = instructions.ViewerAddress;
        RemoteDesktopCopyCommandButton.IsEnabled = true;
        RemoteDesktopCopyViewerAddressButton.IsEnabled = true;
        RemoteDesktopOpenViewerButton.IsEnabled = true;

        // Selection changes can happen before the session ends. Persist the
        // last complete choice at those boundaries so an interrupted process
        // still reopens with the known service and viewer.
        _remoteDesktopPreferences[_remoteDesktopBridgeSession.DeviceId] = new RemoteDesktopPreferenceCacheEntry(
            _remoteDesktopBridgeSession.DeviceId,
            port,
            GetSelectedRemoteDesktopService().ToString(),
            viewer.ToString());
    }

    private Services.RemoteDesktopServiceProfile GetSelectedRemoteDesktopService()
    {
        var index = RemoteDesktopServiceSelect.SelectedIndex;
        // The selected index is mapped straight onto the enum. A selection of -1, or any index
        // outside the enum, falls back to CustomVnc.
        return Enum.IsDefined(typeof(Services.RemoteDesktopServiceProfile), index)
            ? (Services.RemoteDesktopServiceProfile)index
            : Services.RemoteDesktopServiceProfile.CustomVnc;
    }

    private Services.RemoteDesktopViewerKind GetSelectedRemoteDesktopViewer()
    {
        var index = RemoteDesktopViewerSelect.SelectedIndex;
        // As with the service, an unmatched index falls back to TigerVnc.
        return Enum.IsDefined(typeof(Services.RemoteDesktopViewerKind), index)
            ? (Services.RemoteDesktopViewerKind)index
            : Services.RemoteDesktopViewerKind.TigerVnc;
    }

    private bool TryGetRemoteDesktopPort(out int port)
    {
        // NumberStyles.None rejects signs, whitespace and separators, so " 5900", "+5900" and
        // "5,900" are all invalid. Only plain digits in the range 1 to 65535 pass.
        if (int.TryParse(
                RemoteDesktopPortTextBox.Text,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out port))
        {
            return port is >= 1 and <= 65535;
        }

        return false;
    }

    private void CloseRemoteAccessGuideClicked(object? sender, RoutedEventArgs e)
    {
        // Selection changes before dismissal remain useful to the next
        // session even when the local viewer itself is not launched.
        if (_remoteDesktopBridgeSession is not null) SaveSettings();
        // The device id, name, bridge and shown invalidation are cleared together. A late
        // validation or invalidation for the closed guide then finds no matching device and
        // returns early.
        RemoteAccessGuideOverlay.IsVisible = false;
        _remoteAccessCommandDeviceId = null;
        _remoteAccessCommandDisplayName = null;
        _remoteAccessCommandBridgeSession = null;
        _remoteAccessShownInvalidation = null;
    }

    private async void CopyRemoteAccessCommandClicked(object? sender, RoutedEventArgs e)
    {
        // The console invokes this action on button press, not merely when
        // the overlay opens. Refresh the username from the live tunnel first so
        // the copied public follow line is verified at the same authenticated
        // point SSH will use it, never a cache that only existed at open time.
        var snapshot = await GetValidatedRemoteAccessCommandSurfaceAsync();
        // A failed validation has already shown its own toast and cleared the surface, so there is
        // nothing more to report here.
        if (snapshot is null) return;
        // The copy reads the text box after the await. If validation invalidated the surface, the
        // box is empty and the copy returns false.
        if (await TryCopyRemoteAccessCommandAsync(
                RemoteAccessCommandTextBox.Text ?? string.Empty))
        {
            ShowToast(Core.Localization.Loc.T("Main_Copied"), Core.Localization.Loc.T("Main_SshCommandCopied"));
        }
        else
        {
            Diagnostics.DiagLog.Warn("REMOTE", "copy remote-access command failed");
            ShowToast(Core.Localization.Loc.T("Main_ToastTitle_ConnectSsh"), Core.Localization.Loc.T("Main_SshCommandCopyFailed"));
        }
    }

    private async void CopyRemoteDesktopCommandClicked(object? sender, RoutedEventArgs e)
    {
        // Re-check identity from the same live tunnel before copying the
        // second-leg ProxyJump line. The managed OpenSSH viewer uses the
        // same identity-validated process launch rather than this copied
        // text, so it needs neither argv construction nor a local VNC
        // listener on this host.
        var snapshot = await GetValidatedRemoteAccessCommandSurfaceAsync();
        if (snapshot is null) return;
        if (await TryCopyRemoteAccessCommandAsync(RemoteDesktopCommandTextBox.Text ?? string.Empty))
        {
            ShowToast(Core.Localization.Loc.T("Main_Copied"), Core.Localization.Loc.T("Main_RemoteDesktopCommandCopied"));
            RemoteDesktopViewerActionStatusText.Text = string.Empty;
            RemoteDesktopViewerActionStatusText.IsVisible = false;
        }
        else
        {
            ShowToast(Core.Localization.Loc.T("Main_ToastTitle_ConnectSsh"), Core.Localization.Loc.T("Main_RemoteDesktopCommandCopyFailed"));
        }
    }

    private async void CopyRemoteDesktopViewerAddressClicked(object? sender, RoutedEventArgs e)
    {
        // VNC address copy has the same authenticated prerequisite: no
        // stale replacement tunnel's username may underpin a remote command.
        var snapshot = await GetValidatedRemoteAccessCommandSurfaceAsync();
        if (snapshot is null) return;
        if (await TryCopyRemoteAccessCommandAsync(
            RemoteDesktopViewerAddressTextBox.Text ?? string.Empty))
        {
            ShowToast(
                Core.Localization.Loc.T("Main_Copied"),
                Core.Localization.Loc.T("Main_RemoteDesktopViewerAddressCopied"));
            RemoteDesktopViewerActionStatusText.Text = string.Empty;
            RemoteDesktopViewerActionStatusText.IsVisible = false;
        }
        else
        {
            ShowToast(
                Core.Localization.Loc.T("Main_ToastTitle_ConnectSsh"),
                Core.Localization.Loc.T("Main_RemoteDesktopViewerAddressCopyFailed"));
        }
    }

    private async void OpenRemoteDesktopViewerClicked(object? sender, RoutedEventArgs e)
    {
        var snapshot = await GetValidatedRemoteAccessCommandSurfaceAsync();
        // The bridge session is checked again after the await because an invalidation during
        // validation sets it to null.
        if (snapshot is null || _remoteDesktopBridgeSession is null) return;
        // The port is read with the same rule as TryGetRemoteDesktopPort, so an edit made during
        // the await that leaves an invalid port simply ends the action.
        if (!TryGetRemoteDesktopPort(out var port)) return;
        var viewer = GetSelectedRemoteDesktopViewer();
        var request = new Services.ManagedRemoteDesktopRequest(
            _remoteDesktopBridgeSession.DeviceId,
            _remoteDesktopBridgeSession.VellaTorSshPort,
            _remoteDesktopBridgeSession.SshUsername,
            DeviceCatalog.PrivateSshHost,
            port,
            _remoteDesktopBridgeSession.SshKeyPath,
            viewer);
        var result = await _remoteDesktopViewers.LaunchAsync(request);
        // The launch result message is always shown, whether or not the launch succeeded.
        RemoteDesktopViewerActionStatusText.Text = result.Message;
        RemoteDesktopViewerActionStatusText.IsVisible = true;
    }

    internal async Task<bool> TryCopyRemoteAccessCommandAsync(string command)
    {
        // Blank commands are refused, so an invalidated surface never overwrites the clipboard
        // with an empty string.
        if (string.IsNullOrWhiteSpace(command)) return false;
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null) return false;
        return await Services.ClipboardCopy.TrySetTextAsync(clipboard, command);
    }

    private void LogRemoteAccess(string message)
    {
        AppendLog(message);
        try
        {
            // Writing the file is best effort. Any I/O failure is swallowed, and the in-app log
            // line from AppendLog still stands.
            var path = LauncherRuntimeOptions.GetVellaTorPath("remote-access.log");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            Diagnostics.BoundedLogWriter.Append(
                path,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}{Environment.NewLine}");
        }
        catch { }
    }

    private void SaveSettings()
    {
        // Option selectors deliberately do not recreate folder view-models while
        // the user may still be interacting with their dropdown. A raw MainWindow
        // settings edit, however, may replace _folders, and every folder-editing
        // dialog is modal, so that edit's full save must refresh the FERRY rows.
        SaveSettingsWithFolderRefresh(refreshFolderViewModels: true);
    }

    private void SaveSettingsWithFolderRefresh(bool refreshFolderViewModels = true, bool? refreshFolderDiscovery = null)
    {
        // refreshFolderDiscovery is the clipboard-device caller's name for the same choice: false
        // saves without rebuilding the folder rows.
        refreshFolderViewModels = refreshFolderDiscovery ?? refreshFolderViewModels;
        var email = _settingsService.Raw?.EmailSkipped ?? false;
        // EmailSkipped is only carried over while no verified user id is set. A verified sign-in
        // always saves it as false.
        var emailSkipped = string.IsNullOrEmpty(_verifiedUserId) ? email : false;
        SaveSettingsCore(emailSkipped,
            _settingsService.Raw?.BackupNudgeDismissed ?? false,
            refreshFolderViewModels);
    }

    private void SaveSettingsWithEmailSkipped(bool emailSkipped)
    {
        // Name-only sign-in preference—encode it explicitly rather than
        // aliasing verified-email onto a transport value that must be false.
        SaveSettingsCore(emailSkipped);
    }

    /// <summary>
    /// The nudge's "Don't ask again" must outlive the app process: stamp it into the
    /// base record and merge that same value into the disk write, so the next launch
    /// loads it instead of re-nudging forever. Folder list preserved for safety.
    /// </summary>
    private void PersistBackupNudgeDismissed()
    {
        // Preserve EmailSkipped explicitly: "Don't ask again" is NOT acknowledging the
        // no-email statement, so the nudge must not start mirroring as a side effect.
        var email = _settingsService.Raw?.EmailSkipped ?? false;
        // Verified-email sign-in does not retain the one-time option; a later
        // presence-only fallback must not reuse its preference leftovers.
        var emailSkipped = string.IsNullOrEmpty(_verifiedUserId) ? email : false;
        SaveSettingsCore(emailSkipped, backupNudgeDismissed: true);
    }

    private void SaveSettingsCore(bool emailSkipped)
    {
        SaveSettingsCore(emailSkipped,
            _settingsService.Raw?.BackupNudgeDismissed ?? false);
    }

    private void SaveSettingsCore(bool emailSkipped, bool backupNudgeDismissed,
        bool refreshFolderViewModels = true)
    {
        // Logout deliberately writes sanitized per-account state. Do not
        // let a folder-removal flush, clipboard preference callback or
        // other stale queued attempt recreate its evidence afterwards.
        if (_accountTeardownInProgress)
        {
            return;
        }

        // Canonicalise the visible list directly so an unsaved add cannot be lost
        // while also hiding casing variants.
        _folders = NormalizeFolderEntries(_folders);

        var base_ = CaptureSettingsRecord(emailSkipped, backupNudgeDismissed);

        _receivedFolderSaveCoordinator.EnqueueBackgroundSave(async () =>
        {
            // ReceivedFolder is taken from the raw settings at the moment the queued save runs,
            // not from the capture. A received-folder save queued earlier is therefore not
            // overwritten by this older snapshot.
            var queuedBase = _settingsService.Raw ?? base_;
            await _settingsService.SaveRawAsync(Services.ImmediateSettingChange.PreserveCommitted(
                base_ with { ReceivedFolder = queuedBase.ReceivedFolder },
                _settingsService.Raw));
            // The authoritative raw state is the read-back queued save point every
            // mirror writer observes. Avoid a separate second file read here.
        });
        // Binding/default PUT and re-point rows merge and persist without
        // refreshing here (they may run from malformed-list or timer paths).
        // The JWT UI prompt and every explicit add/remove/rename path still
        // refresh so bindings remain user-visible without this side effect.
        if (refreshFolderViewModels) RefreshFolderViewModels();
    }

    /// <summary>
    /// Awaitable form of <see cref="SaveSettings"/>: resolves once the raw settings write has
    /// actually read back the value just queued—which, single-writer and ordered, means it
    /// includes every record already queued ahead of it. "Verified" rather than merely "queued"
    /// is deliberate: an in-memory-only queued save that never reached disk would leave the same
    /// restart-loses-the-folder defect this is meant to fix, just in a rarer window.
    /// </summary>
    private Task<bool> SaveSettingsVerifiedAsync()
    {
        // Ordinary direct-push acknowledgement. No folder-owned lifecycle
        // group is held; its generic stale/missing-record gate still runs.
        return SaveSettingsVerifiedCoreAsync(null, null, null, null);
    }

    /// <summary>
    /// Folder-lifecycle save gate: under the supplied native mutation's
    /// operation, it may reacquire the exact group (re-checking flags and
    /// recreated identity) and revalidate every caller-supplied predicate before the
    /// authoritative raw queue is used. A stale or deterministic hidden
    /// reference leaves the caller on its rollback path, so a preflight
    /// completing after the mutation began cannot make a lost transition look
    /// acknowledged. This helper does not arm rollback or prove finalization.
    /// </summary>
    private Task<bool> SaveSettingsVerifiedForContextAsync(
        Services.TransferOperationContext expectedContext)
    {
        return SaveSettingsVerifiedCoreAsync(
            expectedContext,
            null,
            null,
            null);
    }

    private async Task<bool> PersistPendingFolderRemovalsAsync()
    {
        // Apply removals to the in-memory model and settings only under
        // the lock; perform the account-neutral saves once the shared
        // lifecycle barrier has been released. The service preserves any
        // removal that arrived while an account save was in flight. Passing
        // the batch also prevents a later save from reconstructing it from
        // stale object identity instead of stable folder id.
        var persisted = await _folderRemovalPersistence.TryFlushAsync(
            async folderIds =>
            {
                foreach (var folderId in folderIds)
                    RemoveFolder(folderId);
                RefreshFolderViewModels();
                return await SaveSettingsVerifiedAsync();
            });
        // On success the warning flag is reset, so a later failure reports again.
        if (persisted)
        {
            _folderRemovalPersistenceWarningShown = false;
            return true;
        }

        // The user log and telemetry notice are sent once per run of consecutive failures, not on
        // every retry.
        if (!_folderRemovalPersistenceWarningShown)
        {
            _folderRemovalPersistenceWarningShown = true;
            AppendUserLog(
                "The folder was removed, but its durable removal state could not be fully committed; VellaTor will retry it during the next server reconciliation.");
            Core.Diagnostics.Telemetry.CaptureNotice(
                "A server-folder removal remains pending because its durable local state was not fully committed; reconciliation will retry it.",
                "launcher-sync",
                new[] { "launcher-folder-removal-persistence-pending" });
        }
        return false;
    }

    private async Task<bool> PersistPendingFolderRemovalsOnUiThreadAsync()
    {
        // Folder removal touches UI-bound collections, so off-thread callers are marshalled to the
        // UI thread.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            return await PersistPendingFolderRemovalsAsync();
        }

        return await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
            PersistPendingFolderRemovalsAsync);
    }

    private static async Task<bool> SaveWithReadbackAsync(
        Services.ISettingsService settings, LauncherSettings record)
    {
        await settings.SaveRawAsync(record);
        // No separate read-back: SaveRawAsync commits THIS queued record (reads back
        // the exact thing it wrote). A second LoadRawAsync would spend file I/O comparing a
        // value we already have in hand (Principle III: the source is the truth; never re-read it).
        return Equals(settings.Raw, record);
    }

    private LauncherSettings BuildReceivedFolderRecord(string path) =>
        (_settingsService.Raw ?? new LauncherSettings(
            serverUrl: UseDefaultServerUrl(null),
            token: string.Empty,
            pollSeconds: 3,
            excludePatterns: DefaultExcludePatterns,
            includeHidden: false,
            deviceId: _deviceId)) with
        {
            ReceivedFolder = NormalizeReceivedFolderForSave(path),
        };

    /// <summary>
    /// Canonical settings record from the UI. Single source of truth for
    /// "what the launcher would save if SaveSettings ran now." Every per-user
    /// mutation gate (the verified save, receiver-folder save, UpdateAccountRuntimeState,
    /// and the account-switch persist) starts from this one shape rather than
    /// re-reading the raw settings and re-mapping every field—the old hand-rolled
    /// construction kept drifting (probe/preference/clipboard/sign-out/identity
    /// fields silently dropped), which is the root of the phantom-folder bug.
    /// Empty snapshots are legitimate: the (possibly freshly signed-out) account
    /// state replaces the file's, which is how TEARDOWN leaves sign-out with the
    /// file agreeing with the in-memory state.
    /// </summary>
    private LauncherSettings CaptureSettingsRecord(bool emailSkipped, bool backupNudgeDismissed)
    {
        var serverUrl = _settingsView.CommittedServerUrl.Trim();
        var token = _settingsView.CommittedToken;
        // A non-numeric, zero or negative poll value saves as 3 seconds. For example, "0" becomes
        // 3 and "10" stays 10.
        var pollSeconds = int.TryParse(_settingsView.CommittedPollSeconds.Trim(), out var parsedPollSeconds) && parsedPollSeconds > 0
            ? parsedPollSeconds
            : 3;
        var excludePatterns = _settingsView.CommittedExcludePatterns.Trim();
        var clipboardSyncEnabled = ClipboardSyncCheckBox.IsChecked != false;
        var deviceId = _deviceId;
        var userId = GetConfiguredUserId();
        var folders = _folders;
        var deviceName = _deviceName;
        var emailSkippedValue = emailSkipped;
        var browseRoots = string.IsNullOrWhiteSpace(_browseRoots) ? null : _browseRoots.Trim();
        var receivedFolder = NormalizeReceivedFolderForSave(_receivedFolder);
        var backupNudgeDismissedValue = backupNudgeDismissed;
        var accountEmail = string.IsNullOrWhiteSpace(_accountEmail) ? null : _accountEmail.Trim();
        var remoteAccessEnabled = _remoteAccessEnabled;
        var signedOutDeliberately = _signedOutDeliberately;
        var errorReportingEnabled = _errorReportingEnabled;
        // Empty binding collections are saved as null rather than as empty lists.
        var serverBindings = _serverBindings.Count > 0 ? _serverBindings : null;
        var signedOutFolderBindings = _signedOutFolderBindings.Count > 0 ? _signedOutFolderBindings : null;
        var stoppedFolderBindings = _stoppedFolderBindings.Count > 0 ? _stoppedFolderBindings : null;
        // When there are no in-memory clipboard devices, the previously saved list is kept, unless
        // the baseline was forgotten, in which case it is dropped as null.
        var clipboardDevices = _clipboardDevices.Count > 0
            ? _clipboardDevices.Select(
                d => new ClipboardDeviceCacheEntry(
                    d.DeviceId,
                    d.DeviceName,
                    d.PlatformText,
                    d.IsOn,
                    d.LastSeenUtcMs)).ToList()
            : _clipboardBaselineForgotten
                    ? null
                    : _settingsService.Raw?.ClipboardDevices;
        var clipboardSelfDeviceId = string.IsNullOrWhiteSpace(_clipboardSelfDeviceId)
            ? (_clipboardBaselineForgotten
                ? null
                : _settingsService.Raw?.ClipboardSelfDeviceId)
            : _clipboardSelfDeviceId;
        // A zero stamp means no stamp is held in memory. The saved stamp is kept unless the
        // baseline was forgotten, in which case zero is written.
        var clipboardSelfServerStampMs = _clipboardSelfServerStampMs == 0
            && !_clipboardBaselineForgotten
                ? _settingsService.Raw?.ClipboardSelfServerStampMs ?? 0
                : _clipboardSelfServerStampMs;
        var clipboardSelfDisablePending = _clipboardSelfDisablePending;
        var clipboardPendingOffUserId = string.IsNullOrWhiteSpace(_clipboardPendingOffUserId)
            ? null
            : _clipboardPendingOffUserId;
        var clipboardPendingOffStampMs = _clipboardPendingOffStampMs;
        var clipboardHistoryDeletePreference =
            _settingsService.Raw?.ClipboardHistoryDeletePreference;

        return new LauncherSettings(
            serverUrl,
            token,
            pollSeconds,
            excludePatterns,
            clipboardSyncEnabled,
            deviceId,
            userId,
            folders,
            deviceName,
            null,
            null,
            emailSkippedValue,
            browseRoots,
            receivedFolder,
            backupNudgeDismissedValue,
            accountEmail,
            remoteAccessEnabled,
            signedOutDeliberately,
            errorReportingEnabled,
            serverBindings,
            clipboardDevices,
            clipboardSelfDeviceId,
            clipboardSelfServerStampMs,
            SnapshotFolderRestingStates(_folderRestingStates),
            _startAtLoginEnabled,
            signedOutFolderBindings?.ToList(),
            _remoteDesktopPreferences.Count > 0 ? _remoteDesktopPreferences.Values
                .OrderBy(value => value.DeviceId, StringComparer.OrdinalIgnoreCase)
                .ToList() : null,
            clipboardSelfDisablePending,
            clipboardHistoryDeletePreference,
            stoppedFolderBindings,
            clipboardPendingOffUserId,
            clipboardPendingOffStampMs);
    }


    /// <summary>
    /// True only when an account email is bound to this sign-in.
    /// Drives the Email row's light-blue bound state in the sync/backup matrix.
    /// </summary>
    private bool IsEmailBound => !string.IsNullOrWhiteSpace(_accountEmail);

    /// <summary>
    /// The single "signed in" predicate: has either a LIVE token or a verified
    /// user identity. <see cref="_verifiedUserId"/> is persisted specifically so a
    /// token-minting miss still shows the signed-in UI (see <see cref="LoadRemoteStateAsync"/>); the
    /// NORMAL windowed flow never re-issues a token until the first send, so gating
    /// signed-in on token alone called that state "signed out" and silently split
    /// send-vs-receive. It is not proof the current account can use sync: the launcher
    /// also records whether the ordinary sign-in carried a durable account session.
    /// </summary>
    private bool IsSignedIn => _auth.HasLiveAccountSession() || !string.IsNullOrEmpty(_verifiedUserId);

    private bool IsAccountIdentityUsable => IsAccountIdentityUsableForUi(
        AccountSessionForUi == true,
        !string.IsNullOrEmpty(_verifiedUserId),
        _accountSessionExpiredForUi,
        _signedOutDeliberately,
        SessionExpiredBanner.IsVisible,
        SignedOutBanner.IsVisible);

    internal static bool IsAccountIdentityUsableForUi(
        bool hasLiveAccountSession,
        bool hasPersistedIdentity,
        bool sessionExpiredForUi,
        bool signedOutDeliberately,
        bool sessionExpiredBannerVisible,
        bool signedOutBannerVisible) =>
        !sessionExpiredForUi &&
        !signedOutDeliberately &&
        !sessionExpiredBannerVisible &&
        !signedOutBannerVisible &&
        (hasLiveAccountSession || hasPersistedIdentity);

    private bool IsSyncUiUnavailable => ShouldShowUnavailableSyncUi(
        AccountSessionForUi == true,
        IsDeviceIdentityBlocked,
        SessionExpiredBanner.IsVisible,
        SignedOutBanner.IsVisible);

    internal static bool ShouldShowUnavailableSyncUi(
        bool hasLiveAccountSession,
        bool identityBlocked,
        bool sessionExpiredVisible,
        bool signedOutVisible) =>
        !hasLiveAccountSession ||
        identityBlocked ||
        sessionExpiredVisible ||
        signedOutVisible;


    /// <summary>
    /// Whether an explicit destructive session end should ask first. In the
    /// legacy ACC1 state there is no emailed code, recovery email or per-device
    /// session token. Signing back in can mint a new ACC2 token for the same
    /// account, but older tokens may remain invalid and recovery identity may be
    /// missing until an email is added. Signing into a different account always
    /// cuts this session off, so that target action needs no second warning.
    /// </summary>
    internal static bool ShouldWarnBeforeSignOut(bool signedIn, bool emailBound) =>
        signedIn && !emailBound;


    /// <summary>
    /// Refreshes the Email row's status label and Remove link from the current session.
    /// </summary>
    private void RefreshAccountStatus()
    {
        _settingsView.SetAccountStatus(Controls.AccountIdentityPresenter.Describe(
            IsAccountIdentityUsable, IsEmailBound, _accountEmail, _accountDeviceCount));
    }

    private void ShowSupervisorGiveUpBannerIfNeeded(string? supervisorGiveUpDetail)
    {
        if (string.IsNullOrEmpty(supervisorGiveUpDetail)) return;
        // Older detail was just "1" (meaning ≥1 day ago) - fall back to a generic line in that
        // case. New detail is the DateTimeOffset.ToString("O") from when this was first observed.
        DateTimeOffset when = default;
        SupervisorGiveUpBannerText.Text = Core.Startup.LoginItemManager.TryParseGiveUpAt(supervisorGiveUpDetail, ref when)
            ? Core.Localization.Loc.TF(
                "Startup_SupervisorGaveUpBanner_Since",
                Helpers.LauncherHelpers.FormatLocalDateTime(when))
            : Core.Localization.Loc.T("Startup_SupervisorGaveUpBanner");
        SupervisorGiveUpBanner.IsVisible = true;
    }

    private void SupervisorGiveUpDismissClicked(object? sender, RoutedEventArgs e)
    {
        SupervisorGiveUpBanner.IsVisible = false;
    }

    private void OnUploadsHeldChanged()
    {
        // The event can be raised off the UI thread, so the banner refresh is posted to the
        // dispatcher.
        Avalonia.Threading.Dispatcher.UIThread.Post(RefreshUploadsHeldBanner);
    }
}
