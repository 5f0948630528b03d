/*
 * Keeps the encryption-recovery banners in step with key-store health, routes Escape and keyboard
 * focus through the stack of modal overlays, and accepts files dropped onto the window. Key-store
 * problems are tracked as a set of source names tied to one transfer context; only the UI thread
 * changes that set, and each change is passed to a status reporter and redrawn on the dashboard,
 * send, transfers and devices views. WireEscapeDismiss must run before the Escape and focus
 * handlers can find any layer, because a null layer list means no overlay counts as open. Dropped
 * files take two routes, Avalonia drag-drop on the shell and a native XDND target on Linux X11,
 * and both end by opening Send and handing the files to the manual send view.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window {
    /// <summary>
    /// Work is posted to the UI thread so the owner and the source set are only touched there, and
    /// calls for a closing window, a sign-out or a stale context are dropped.
    /// </summary>
    void SetKeyStoreUnavailable(string source, TransferOperationContext owner) {
        Dispatcher.UIThread.Post(() => {
            if (_isClosing || _signOutInProgress || !IsCurrentTransferContext(owner))
                return;
            // A new owner starts with an empty set, so sources flagged for an earlier account,
            // device or generation never carry over to the current one.
            if (_keyStoreUnavailableOwner is not { } known || !known.Matches(owner))
                _keyStoreUnavailableSources.Clear();
            _keyStoreUnavailableOwner = owner;
            // The banners are redrawn only when Add reports the source as new, but the status is
            // still reported for a duplicate so the reporter sees every observation.
            if (_keyStoreUnavailableSources.Add(source))
                RefreshEncryptionRecoveryStatus();
            ReportKeyStoreStatus(owner);
        });
    }

    /// <summary>
    /// A source is removed only when it belongs to the current owner, so a late "healthy" from an
    /// old context cannot clear the flag of a newer one; ReportKeyStoreStatus then applies the
    /// closing and stale-context checks.
    /// </summary>
    void ClearKeyStoreUnavailable(string source, TransferOperationContext owner) {
        Dispatcher.UIThread.Post(() => {
            if (_keyStoreUnavailableOwner is { } known && known.Matches(owner)
                && _keyStoreUnavailableSources.Remove(source))
                RefreshEncryptionRecoveryStatus();
            ReportKeyStoreStatus(owner);
        });
    }

    /// <summary>
    /// Nothing is reported without a relay URL and a device id. The reporter is created on the
    /// first report that passes these checks and reused afterwards.
    /// </summary>
    void ReportKeyStoreStatus(TransferOperationContext owner) {
        if (_isClosing || _signOutInProgress || !IsCurrentTransferContext(owner)
            || string.IsNullOrWhiteSpace(owner.RelayBaseUrl)
            || string.IsNullOrWhiteSpace(owner.DeviceId))
            return;
        _keyStoreStatusReporter ??= new KeyStoreStatusReporter(
            SendKeyStoreStatusAsync,
            (message, fingerprint) => Telemetry.CaptureNotice(
                message,
                "transfers-refresh",
                fingerprint));
        // The scope joins the context identity, so relay R, account A, device D and generation 3
        // give "R|A|D|3"; a null account id becomes an empty field, as in "R||D|3".
        var scope = string.Join('|',
            owner.RelayBaseUrl, owner.AccountId, owner.DeviceId, owner.AccountGeneration);
        // The task is discarded on purpose. KeyStoreUnavailableShown is read once, now, while
        // isCurrent is a delegate that the reporter can call later to learn whether this context
        // still applies.
        _ = _keyStoreStatusReporter.ObserveAsync(
            scope, owner.RelayBaseUrl, KeyStoreUnavailableShown,
            isCurrent: () => !_isClosing && !_signOutInProgress
                && IsCurrentTransferContext(owner));
    }

    /// <summary>
    /// The enum name of the poll source is the key in the unavailable set, so a healthy poll clears
    /// only the flag that the same source raised.
    /// </summary>
    void ManualPollHealthy(TransferOperationContext context,
        ManualTransferPollSource source) {
        _manualPollEpisodes.Healthy(context, source);
        ClearKeyStoreUnavailable(source.ToString(), context);
    }

    /// <summary>
    /// True only when at least one source is flagged, its owner is still the current context and no
    /// sign-out is in progress.
    /// </summary>
    internal bool KeyStoreUnavailableShown =>
        _keyStoreUnavailableSources.Count > 0
        && _keyStoreUnavailableOwner is { } owner
        && !_signOutInProgress
        && IsCurrentTransferContext(owner);

    void ClearEncryptionRecoveryRequired() {
        _encryptionRecoveryOwner = null;
        _encryptionRecoveryCode = null;
        RefreshEncryptionRecoveryStatus();
    }

    /// <summary>
    /// The method posts itself to the UI thread when called from another thread, because it writes
    /// to controls.
    /// </summary>
    void RefreshEncryptionRecoveryStatus() {
        if (!Dispatcher.UIThread.CheckAccess()) {
            Dispatcher.UIThread.Post(RefreshEncryptionRecoveryStatus);
            return;
        }
        if (_isClosing)
            return;
        var required = _encryptionRecoveryCode is not null
            && _encryptionRecoveryOwner is { } owner
            && !_signOutInProgress
            && IsCurrentTransferContext(owner);
        // Recovery takes precedence: when a recovery code is pending for the current context, the
        // key-store state is ignored even if sources are flagged.
        var keyStoreUnavailable = !required && KeyStoreUnavailableShown;
        foreach (var surface in new Control[] {
            _dashboard,
            _manualSendView,
            _transfersView,
        }) {
            // A surface without a banner named EncryptionRecoveryBanner is skipped rather than
            // treated as an error.
            var banner = surface.FindControl<StateBannerView>(
                "EncryptionRecoveryBanner");
            if (banner is null)
                continue;
            // When neither state applies, the banner still gets the recovery texts but its kind is
            // set to null below.
            banner.Title = Loc.T(keyStoreUnavailable
                ? "EncryptionKeyStore_UnavailableTitle"
                : "EncryptionRecovery_PausedTitle");
            banner.Subtitle = Loc.T(keyStoreUnavailable
                ? "ManualE2e_PollKeyStoreUnavailable"
                : "ManualE2e_PollKeyRecovery");
            // The key-store banner has no action button; only the recovery banner offers the check
            // action.
            banner.ActionText = keyStoreUnavailable
                ? null
                : Loc.T("KeyRecovery_Check");
            banner.BannerKind = required || keyStoreUnavailable ? "paused" : null;
        }
        // The devices view uses the same precedence: the recovery message first, then the
        // key-store message, otherwise null.
        _devicesView.SetKeyRecoveryStatus(required
            ? Loc.T("ManualE2e_PollKeyRecovery")
            : keyStoreUnavailable
                ? Loc.T("ManualE2e_PollKeyStoreUnavailable")
                : null);
        // Folders and device labels surface key state: refresh what is
        // already loaded rather than leaving a recovered key stuck.
        UpdateThisDeviceCoherence();
    }

    /// <summary>Binds a close action: Escape behaves like the overlay's own
    /// close button.</summary>
    Action Dismisses(Action<object?, RoutedEventArgs> clickHandler)
        => () => clickHandler(null, new RoutedEventArgs());

    /// <summary>
    /// Layers with equal ZIndex are ranked by their position in this list, so an earlier entry wins
    /// a tie.
    /// </summary>
    void WireEscapeDismiss() {
        _escapeLayers = [
            new EscapeLayer(ClientBlockOverlay),
            new EscapeLayer(AccountActionDoneOverlay),
            new EscapeLayer(OnboardingOverlay),
            new EscapeLayer(RevokeAccessConfirmOverlay,
                Dismisses(CancelRevokeAccessConfirmClicked)),
            new EscapeLayer(MembershipPickerHost, CloseMembershipPicker),
            new EscapeLayer(SkipEmailWarnOverlay,
                Dismisses(CloseSkipEmailWarnOverlayClicked)),
            new EscapeLayer(SignOutWarnOverlay,
                Dismisses(CloseSignOutWarnOverlayClicked)),
            new EscapeLayer(StartOverOverlay,
                Dismisses(CloseStartOverOverlayClicked)),
            new EscapeLayer(DeleteAccountOverlay,
                Dismisses(CloseDeleteAccountOverlayClicked)),
            new EscapeLayer(RemoteAccessGuideOverlay,
                Dismisses(CloseRemoteAccessGuideClicked)),
            new EscapeLayer(FolderAccessDrawerHost, CloseFolderAccessDrawer),
            new EscapeLayer(ApproveJoinOverlay,
                Dismisses(ApproveJoinLaterClicked)),
            new EscapeLayer(WaitingForApprovalOverlay,
                Dismisses(CancelWaitingForApprovalClicked)),
            new EscapeLayer(SignInDialogOverlay,
                Dismisses(CloseSignInDialogClicked)),
            new EscapeLayer(InviteEmailOverlay,
                Dismisses(CloseInviteEmailOverlayClicked)),
            new EscapeLayer(ShareLinkOverlay,
                Dismisses(CloseShareLinkOverlayClicked)),
            new EscapeLayer(RemoveFolderConfirmDeleteOverlay,
                Dismisses(RemoveFolderCancelDeleteClicked)),
            new EscapeLayer(ManageRelayOverlay,
                Dismisses(CloseManageRelayOverlayClicked)),
            new EscapeLayer(RemoveFolderOverlay,
                Dismisses(CloseRemoveFolderOverlayClicked)),
            new EscapeLayer(RenameFolderOverlay,
                Dismisses(CloseRenameFolderOverlayClicked)),
            new EscapeLayer(RenameDeviceOverlay,
                Dismisses(CloseRenameDeviceOverlayClicked)),
            new EscapeLayer(AddDeviceOverlay,
                Dismisses(CloseAddDeviceOverlayClicked)),
            new EscapeLayer(FolderScopeOverlay,
                Dismisses(CloseFolderScopeOverlayClicked)),
            new EscapeLayer(FileEventsOverlay,
                Dismisses(CloseFileEventsOverlayClicked)),
            new EscapeLayer(RevokeDeviceOverlay,
                Dismisses(CloseRevokeDeviceOverlayClicked)),
            new EscapeLayer(RemoveContactOverlay,
                Dismisses(CloseRemoveContactOverlayClicked)),
            new EscapeLayer(JoinFolderOverlay,
                Dismisses(CloseJoinFolderOverlayClicked)),
            new EscapeLayer(FolderDetailOverlay,
                Dismisses(CloseFolderDetailClicked)),
            new EscapeLayer(ConflictsReportOverlay,
                Dismisses(CloseConflictsReportClicked)),
            new EscapeLayer(UnsyncedReportOverlay,
                Dismisses(CloseUnsyncedReportClicked)),
            new EscapeLayer(PlansOverlay,
                Dismisses(ClosePlansClicked)),
        ];
        WireBackdropDismiss();
        // Escape is caught on the tunnel pass so the window decides before the focused control
        // sees it. The focus-containment handlers use the bubble pass, so keys that a child
        // already handled do not reach them.
        AddHandler(InputElement.KeyDownEvent, EscapeKeyDown,
            RoutingStrategies.Tunnel);
        AddHandler(InputElement.KeyDownEvent,
            ContainFolderAccessDrawerKeyboardFocus, RoutingStrategies.Bubble);
        AddHandler(InputElement.KeyDownEvent,
            ContainFolderDetailKeyboardFocus, RoutingStrategies.Bubble);
        AddHandler(InputElement.KeyDownEvent,
            ContainSignInDialogKeyboardFocus, RoutingStrategies.Bubble);
        AddHandler(InputElement.KeyDownEvent,
            ContainRemoveFolderKeyboardFocus, RoutingStrategies.Bubble);
        // Inline action menus (Manage/More) close when the pointer presses
        // anywhere in the window outside them - another control, an empty
        // grid, a backdrop dismiss, or another card - so a menu can never be
        // trapped behind sibling hit-testing. Tunnel on the window so the
        // decision lands before child controls arm their own toggles.
        AddHandler(InputElement.PointerPressedEvent,
            CloseInlineActionsOnWindowPointerPressed, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// While any overlay is visible, pointer presses leave the inline menus alone, so a click
    /// inside a dialog does not close a menu beneath it. The press source lets each view tell
    /// whether the click landed inside its own menu.
    /// </summary>
    void CloseInlineActionsOnWindowPointerPressed(object? sender,
        PointerPressedEventArgs e) {
        if (EscapeLayerHosts.Any(layer => layer.IsVisible))
            return;
        _folderMembersView?.CloseInlineActionsOnPointerPressed(e.Source);
        _dashboard?.CloseInlineActionsOnPointerPressed(e.Source);
    }

    /// <summary>
    /// Any key except Escape pulls focus back while the sign-in dialog is the topmost layer and
    /// focus has left it, not only Tab.
    /// </summary>
    internal void ContainSignInDialogKeyboardFocus(object? sender,
        KeyEventArgs e) {
        if (e.Key == Key.Escape || !SignInDialogOverlay.IsVisible
            || TopmostVisibleLayer()?.Host != SignInDialogOverlay)
            return;
        var focusedVisual = FocusManager?.GetFocusedElement() as Visual;
        // Popup roots are separate visual trees: focus inside a popup is
        // unrelated to this dialog's content and is left alone.
        if (focusedVisual?.GetVisualRoot() is PopupRoot)
            return;
        // The walk starts at the focused visual itself and climbs through its ancestors, so any
        // focused control inside the overlay counts as contained.
        for (Visual? visual = focusedVisual; visual is not null;
            visual = visual.GetVisualParent()) {
            if (visual == SignInDialogOverlay)
                return;
        }
        // Marking the key handled stops it from acting on the control outside the dialog that held
        // focus.
        SignInDialogView.FocusInitialControl();
        e.Handled = true;
    }

    /// <summary>
    /// The decision is made by the static predicate below so it can be tested without a window;
    /// focus then moves to the drawer's first control.
    /// </summary>
    internal void ContainFolderAccessDrawerKeyboardFocus(object? sender,
        KeyEventArgs e) {
        var visual = FocusManager?.GetFocusedElement() as Visual;
        var focusIsInDrawer = visual is not null && IsInFolderAccessDrawer(visual);
        var focusIsInPopup = visual?.GetVisualRoot() is PopupRoot;
        if (!ShouldContainFolderAccessDrawerKeyboardFocus(e.Key,
            FolderAccessDrawerHost?.IsVisible == true, focusIsInDrawer,
            focusIsInPopup, DrawerIsTopmostLayer()))
            return;
        FolderAccessDrawerHost.FocusInitialControl();
        e.Handled = true;
    }

    /// <summary>
    /// For example, Tab with the drawer open and topmost, focus outside the drawer and not in a
    /// popup, gives true. If the focus is inside a popup, or the key is Escape, it gives false.
    /// </summary>
    internal static bool ShouldContainFolderAccessDrawerKeyboardFocus(
        Key key, bool drawerIsOpen, bool focusIsInDrawer, bool focusIsInPopup,
        bool drawerIsTopmostLayer)
        => key != Key.Escape && drawerIsOpen && drawerIsTopmostLayer
            && !focusIsInDrawer && !focusIsInPopup;

    bool DrawerIsTopmostLayer() => TopmostVisibleLayer()?.Host == FolderAccessDrawerHost;

    /// <summary>
    /// Like the sign-in check, the walk includes the visual itself, so a focused drawer host also
    /// counts as inside.
    /// </summary>
    bool IsInFolderAccessDrawer(Visual visual) {
        for (Visual? candidate = visual; candidate is not null;
            candidate = candidate.GetVisualParent()) {
            if (candidate == FolderAccessDrawerHost)
                return true;
        }
        return false;
    }

    /// <summary>Keep Tab inside the modal detail window while its overlay is
    /// open and the window is the topmost escape layer.</summary>
    internal void ContainFolderDetailKeyboardFocus(object? sender,
        KeyEventArgs e) {
        // This follows the same pattern as the drawer handler, but focus returns to the detail
        // window's close button.
        var visual = FocusManager?.GetFocusedElement() as Visual;
        var focusIsInDetail = visual is not null && IsInFolderDetail(visual);
        var focusIsInPopup = visual?.GetVisualRoot() is PopupRoot;
        if (!ShouldContainFolderDetailKeyboardFocus(e.Key,
            FolderDetailOverlay?.IsVisible == true, focusIsInDetail,
            focusIsInPopup, FolderDetailIsTopmostLayer()))
            return;
        FolderDetailCloseButton.Focus();
        e.Handled = true;
    }

    /// <summary>Whether Tab focus should be pulled back into the detail window.</summary>
    internal static bool ShouldContainFolderDetailKeyboardFocus(
        Key key, bool detailIsOpen, bool focusIsInDetail, bool focusIsInPopup,
        bool detailIsTopmostLayer)
        => key != Key.Escape && detailIsOpen && detailIsTopmostLayer
            && !focusIsInDetail && !focusIsInPopup;

    bool FolderDetailIsTopmostLayer()
        => TopmostVisibleLayer()?.Host == FolderDetailOverlay;

    bool IsInFolderDetail(Visual visual) {
        for (Visual? candidate = visual; candidate is not null;
            candidate = candidate.GetVisualParent()) {
            if (candidate == FolderDetailOverlay)
                return true;
        }
        return false;
    }

    void EscapeKeyDown(object? sender, KeyEventArgs e) {
        if (e.Key != Key.Escape)
            return;
        // Escape walks one layer at a time: it closes the topmost overlay and
        // nothing beneath it.
        if (TryDismissTopmostLayer())
            e.Handled = true;
    }

    /// <summary>
    /// Only visible hosts are compared. For example, with A at ZIndex 0, B at 5 and C at 5 all
    /// visible, B is returned: C does not beat it with an equal value.
    /// </summary>
    EscapeLayer? TopmostVisibleLayer() {
        EscapeLayer? topmostVisibleLayer = null;
        if (_escapeLayers is not null) {
            foreach (var layer in _escapeLayers) {
                if (!layer.Host.IsVisible)
                    continue;
                // Several overlays can stack; the highest ZIndex wins, and on
                // a tie the earlier layer keeps precedence.
                if (topmostVisibleLayer is null
                    || layer.Host.ZIndex > topmostVisibleLayer.Value.Host.ZIndex)
                    topmostVisibleLayer = layer;
            }
        }
        return topmostVisibleLayer;
    }

    /// <summary>
    /// If the topmost layer has no dismiss action, the result is false. Nothing beneath it closes,
    /// and the Escape key stays unhandled.
    /// </summary>
    internal bool TryDismissTopmostLayer() {
        var layer = TopmostVisibleLayer();
        if (layer is { } visibleLayer) {
            if (visibleLayer.Dismiss is null)
                return false;
            visibleLayer.Dismiss();
            return true;
        }
        // With no overlay open, transient overflow popups close first, then
        // inline action menus.
        if (OverflowMenuGuard.AnyOpen) {
            OverflowMenuGuard.CloseAll();
            return true;
        }
        // The check short-circuits: if the folder members view closes a menu, the dashboard menus
        // are not touched by the same key press.
        return _folderMembersView?.CloseInlineActions() == true
            || _dashboard?.CloseInlineActions() == true;
    }

    /// <summary>Every overlay host that Escape can dismiss or guard.</summary>
    internal IReadOnlyList<Control> EscapeLayerHosts =>
        _escapeLayers?.Select(layer => layer.Host).ToList()
        ?? (IReadOnlyList<Control>)Array.Empty<Control>();

    /// <summary>
    /// A folder that is blocked by a root overlap, or is no longer shared, keeps its own state.
    /// Only a folder excluded from this device is painted NotSyncedHere, and true tells the caller
    /// that painting is done.
    /// </summary>
    bool TryPaintExcludedFolder(FolderViewModel vm) {
        if (vm.IsRootOverlapBlocked
            || vm.SyncState == FolderSyncState.NoLongerShared
            || !IsFolderExcludedFromThisDevice(vm.FolderId))
            return false;
        ApplyFolderState(vm, FolderSyncState.NotSyncedHere);
        return true;
    }

    /// <summary>
    /// The Linux target starts after Opened because it needs the native window handle, and it is
    /// disposed on Closed so it does not outlive the window.
    /// </summary>
    void InitializeWindowFileDrop() {
        DragDrop.SetAllowDrop(Shell, true);
        Shell.AddHandler(DragDrop.DragOverEvent, OnShellDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        Shell.AddHandler(DragDrop.DropEvent, OnShellDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        Opened += (_, _) => StartLinuxFileDrop();
        Closed += (_, _) => {
            _linuxFileDrop?.Dispose();
            _linuxFileDrop = null;
        };
    }

    /// <summary>
    /// The native target starts only on Linux, only once, and only for an X11 handle whose
    /// descriptor is "XID".
    /// </summary>
    void StartLinuxFileDrop() {
        if (!OperatingSystem.IsLinux()
            || _linuxFileDrop is not null
            || TryGetPlatformHandle() is not { HandleDescriptor: "XID" } handle)
            return;
        _linuxFileDrop = LinuxXdndDropTarget.TryStart(
            handle.Handle,
            (x, y) => {
                // The point is saved so the drop callback can check the same position again later.
                _linuxFileDropPoint = new PixelPoint(x, y);
                try {
                    var accepted = Dispatcher.UIThread.InvokeAsync(
                        () => WouldAcceptFileDropAt(new PixelPoint(x, y)));
                    // The check waits at most 250 ms for the hit test on the UI thread. On a
                    // timeout the earlier answer stays in _linuxFileDropAccepts and is returned
                    // again.
                    if (accepted.GetTask().Wait(
                        TimeSpan.FromMilliseconds(250)))
                        _linuxFileDropAccepts = accepted.Result;
                } catch (Exception) {
                    // Keep the previous proposal rather than blocking the
                    // compositor; the drop callback still rechecks the target
                    // before accepting it.
                }
                return _linuxFileDropAccepts;
            },
            files => {
                // The drop is checked again on the UI thread at the last saved point, so files are
                // handed over only when the target still accepts them.
                Dispatcher.UIThread.Post(() => {
                    if (WouldAcceptFileDropAt(_linuxFileDropPoint))
                        _ = HandleExternalFileDropSafelyAsync(() => files);
                });
            },
            active => Dispatcher.UIThread.Post(() => {
                // When the drag ends, the saved answer is reset so it cannot carry over into the
                // next drag. Send is highlighted only during an active drag that was accepted.
                if (!active)
                    _linuxFileDropAccepts = false;
                _manualSendView.SetExternalDragActive(active
                    && _linuxFileDropAccepts);
            }));
    }

    /// <summary>
    /// The screen point is converted to client coordinates and hit-tested. The drop is accepted
    /// only when the hit visual is the AppShell or lies inside it, so a miss gives false.
    /// </summary>
    bool WouldAcceptFileDropAt(PixelPoint screen) {
        if (!IsSignedIn || !IsEnabled || !_manualSendView.WouldAcceptDroppedFiles)
            return false;
        var local = this.PointToClient(screen);
        return (this.InputHitTest(local) as Visual)?.FindAncestorOfType<AppShell>(true) is not null;
    }

    async Task HandleExternalFileDropAsync(
        IReadOnlyList<(string DisplayName, string SourcePath)> files) {
        // An empty list does nothing. Otherwise the app switches to Send first, so the files land
        // in the visible view.
        if (!IsSignedIn || files.Count == 0)
            return;
        if (Shell.CurrentRoute != SendRoute)
            Shell.NavigateTo(SendRoute);
        await _manualSendView.AcceptDroppedFilesAsync(files);
    }

    async Task HandleExternalFileDropSafelyAsync(
        Func<IReadOnlyList<(string DisplayName, string SourcePath)>> readFiles) {
        // readFiles is called inside the try, so errors while reading the drop are logged the same
        // way as errors while handing files over. This matters because callers discard the task or
        // await it from async void.
        try {
            await HandleExternalFileDropAsync(readFiles());
        } catch (Exception exception) {
            Telemetry.CaptureError("Dropped files could not be handed to Send", exception);
        }
    }

    /// <summary>A file on Dashboard, Folders, or Devices can move directly into the
    /// upload workflow. Send already owns OS file drop directly, so it is left
    /// untouched rather than processing the same drop twice.</summary>
    bool WantsWindowFileDrop(DragEventArgs e) =>
        IsSignedIn && Shell.CurrentRoute != SendRoute
        && FileDropData.HasFiles(e.DataTransfer);

    /// <summary>
    /// Only drops this handler wants are marked as Copy; any other drag event is left unchanged.
    /// </summary>
    void OnShellDragOver(object? sender, DragEventArgs e) {
        if (!WantsWindowFileDrop(e))
            return;
        e.DragEffects = DragDropEffects.Copy;
        e.Handled = true;
    }

    /// <summary>
    /// Handled is set before the first await, so it takes effect while the event is still being
    /// routed. The drop data is read inside the wrapper that logs failures.
    /// </summary>
    async void OnShellDrop(object? sender, DragEventArgs e) {
        if (!WantsWindowFileDrop(e))
            return;
        e.Handled = true;
        await HandleExternalFileDropSafelyAsync(
            () => FileDropData.Read(e.DataTransfer));
    }

}
