/*
 * Re-localizes derived folder, log, relay and overlay text after a language switch, and holds the
 * small guards that decide whether a late async result still applies. The relabel pass reads
 * cached per-folder snapshots, status reports, diagnoses and painted transfers and paints them
 * again, so it needs no fresh data. The guards combine `_isClosing`, the `_accountGeneration`
 * token, sign-out and teardown flags and exact device or session matches, so results from a stale
 * account or a closing window are dropped. The rest are event handlers and thin wrappers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Re-applies cached state in a fixed order: subscriptions and statuses first, then per-card
    /// summaries and chips, then the status line, logs, relay usage, derived text, scope title,
    /// access drawer, progress and detail overlay.
    /// </summary>
    private void RelocalizeDerivedSurfacesAfterLanguageSwitch()
    {
        try
        {
            // Iterates over a copy, so the loop stays valid even if applying a snapshot changes
            // the dictionary.
            foreach (var (folderId, snapshot) in _folderSubscriptionSnapshots.ToList())
            {
                ApplyFolderSubscriptionSnapshotToCard(folderId, snapshot);
            }

            foreach (var status in _lastStatusByFolder.Values.ToList())
            {
                // Re-apply each status report with a forced relabel; only the derived copy changes.
                ApplyFolderStatusReport(status, forceRelabel: true, acceptStateJump: false);
            }

            RelocalizeRootBindingRefusals();

            // Recompute the device summary for cards that show the add-devices prompt.
            foreach (var card in _folderViewModels.ToList())
            {
                if (card.ShowAddDevices)
                {
                    // Other devices exclude this one. With no snapshot for the folder, the list is
                    // empty.
                    var others = _folderSubscriptionSnapshots.TryGetValue(card.FolderId, out var workSnap)
                        ? workSnap.Devices.Where(device => device.DeviceId != _deviceId).ToList()
                        : new List<FolderSubDevice>();
                    // `Count > 0` is needed because `All` is true on an empty list. Two other
                    // devices that both lack full folder sync give the phones-only summary. No
                    // other devices gives the plain one.
                    card.DeviceSummary = others.Count > 0 && others.All(device => !device.SupportsFullFolderSync)
                        ? Loc.T("Dash_DeviceSummary_OnlyThisPhonesOnly")
                        : Loc.T("Dash_DeviceSummary_OnlyThis");
                }
                if (_lastStatusByFolder.TryGetValue(card.FolderId, out var cardStatus))
                {
                    card.ExcludedNote = DescribeExcludedNote(cardStatus);
                    // The tooltip describes the unreadable local files only when at least one was
                    // counted. Otherwise it shows the generic excluded tip.
                    card.ExcludedNoteTooltip = cardStatus.UnreadableLocalFiles > 0
                        ? FolderStatusDiagnosisProjector.DescribeLocalUnreadable(cardStatus)
                        : Loc.T("Dash_Excluded_Tip");
                }
                // A lane is ready only with a known status and no incomplete agent run.
                var paintStatusLaneIsReady = _lastStatusByFolder.ContainsKey(card.FolderId)
                                             && !_agentUiRuns.IsIncomplete(card.FolderId);
                // The painted error row is checked only when the state chip does not need
                // relabeling, so at most one of the two is repainted per card.
                if (FolderStateChipNeedsRelocalize(card.SyncState, paintStatusLaneIsReady))
                {
                    RelocalizeFolderStatusText(card);
                }
                else if (PaintedErrorChipNeedsRelocalize(
                             card.SyncState,
                             _lastDiagnosisSnapshotByFolder.GetValueOrDefault(card.FolderId),
                             HasRootBindingRefusal(card.FolderId),
                             card.AccessEnded))
                {
                    RelocalizePaintedErrorRow(card);
                }
            }
            // Structured folders take the structured refresh path. Without any, the single status
            // line is rendered instead.
            if (_structuredFolders.Count > 0)
            {
                RefreshStructuredSyncStatus();
            }
            else
            {
                RenderSyncStatusLine();
            }
            UpdateLogCountText();
            // The button label key is picked from the current raw/pretty flag.
            RawLogsButton.Content = Loc.T(_rawLogView ? "Dash_LogPretty" : "Dash_LogRaw");

            if (_lastRelayQuota is not null)
            {
                RenderRelayUsage(_lastRelayQuota);
            }

            foreach (var folder in _folderViewModels)
            {
                folder.RelocalizeDerivedText();
            }
            FolderRowIdentityPresentation.Apply(_folderViewModels);

            if (!string.IsNullOrWhiteSpace(_scopeFolderId))
            {
                RenderFolderScopeTitle();
            }

            // A missing drawer host yields null here, which skips the drawer update.
            var accessFolderId = FolderAccessDrawerHost?.FolderId;
            if (accessFolderId is not null)
            {
                FolderAccessDrawerHost!.UpdateFolderDisplayName(
                    ResolveFolderDisplayLabel(accessFolderId, null));
                FolderAccessDrawerHost.RelocalizePendingInvitationsWarning();
            }

            foreach (var card in _folderViewModels)
            {
                // A null result means the current progress text needs no change, so it is kept.
                var localized = RelocalizedFolderProgressText(
                    card.ProgressText,
                    _lastPaintedTransferByFolder.TryGetValue(card.FolderId, out var progress) ? progress : null);
                if (localized is not null)
                {
                    card.ProgressText = localized;
                }
            }

            // The detail view is rebuilt only when a folder is recorded as open and the overlay is
            // visible.
            if (_folderDetailOpenFolderId is { } detailFolderId && FolderDetailOverlay.IsVisible)
            {
                PopulateFolderDetail(detailFolderId);
            }
        }
        catch (Exception ex)
        {
            // Any failure stops the rest of the pass and is reported only by exception type name,
            // so no exception leaves the language-change handler.
            Telemetry.CaptureNotice(
                $"Could not re-localize folder status rows after a language change: {ex.GetType().Name}",
                area: "localization",
                tags: new[] { "folder-status-relabel-failed" });
        }
    }

    private bool IsOtherDevice(FolderSubDevice device) => device.DeviceId != _deviceId;

    /// <summary>
    /// Share link ids compare case-insensitively. Device ids elsewhere in this class compare
    /// ordinally.
    /// </summary>
    private bool IsCurrentShareLinkTransfer(TransferOperationContext context, string? linkId) =>
        !_isClosing
        && IsCurrentTransferContext(context)
        && string.Equals(_shareLinkId, linkId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A refresh applies only while the window is open, the generation is current and the device id
    /// matches exactly.
    /// </summary>
    private bool CanAcceptAccountRefresh(long generation, string? deviceId) =>
        !_isClosing
        && _accountGeneration.IsCurrent(generation)
        && string.Equals(_deviceId, deviceId, StringComparison.Ordinal);

    /// <summary>Pauses the UI timers while the window is minimized.</summary>
    private void OnWindowPropertyChangedForTimerViewport(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.Property == Window.WindowStateProperty)
        {
            // Every window state other than Minimized, such as normal or maximized, turns the
            // timers back on.
            SetUiTimersActive(WindowState != WindowState.Minimized);
        }
    }

    /// <summary>
    /// Only the latest save revision is accepted. An older save completing after a newer one is
    /// ignored, as is any save during sign-out or teardown.
    /// </summary>
    private bool CanAcceptPersistedUiSave(long saveRevision, long saveAccount) =>
        saveRevision == _settingsSaveRevision
        && _accountGeneration.IsCurrent(saveAccount)
        && !_isClosing
        && !_signOutInProgress
        && !_accountTeardownInProgress;

    /// <summary>
    /// Null text becomes an empty string before copying.
    /// </summary>
    private Task<bool> CopyRemoteDesktopCommandAsync() =>
        TryCopyRemoteAccessCommandAsync(RemoteDesktopCommandTextBox.Text ?? string.Empty);

    private Task<bool> CopyRemoteViewerAddressAsync() =>
        TryCopyRemoteAccessCommandAsync(RemoteDesktopViewerAddressTextBox.Text ?? string.Empty);

    /// <summary>
    /// Cancellation always wins. A null `isCurrent` callback counts as current.
    /// </summary>
    private static bool IsStillCurrent(CancellationToken cancellationToken, Func<bool>? isCurrent) =>
        !cancellationToken.IsCancellationRequested && (isCurrent?.Invoke() ?? true);

    /// <summary>
    /// Starts opening the overlay without awaiting it.
    /// </summary>
    private void RequestAddDeviceOverlay() => OpenAddDeviceOverlayAsync();

    private void FocusFolderDetailCloseButton() =>
        FolderDetailCloseButton.Focus(NavigationMethod.Unspecified, KeyModifiers.None);

    /// <summary>
    /// True for a matched or differing cell that belongs to this device and carries a non-blank
    /// digest.
    /// </summary>
    private bool IsOwnDigestCell(SyncCheckCell cell) =>
        cell.State is SyncCheckCellState.Matched or SyncCheckCellState.Differs
        && string.Equals(cell.DeviceId, _deviceId, StringComparison.Ordinal)
        && !string.IsNullOrWhiteSpace(cell.Digest);

    private void AttachOverlayBackdropDismissal(Control host, Func<bool>? canDismiss = null, TextBox? draft = null)
    {
        // `Single` throws unless exactly one escape layer is registered for this host, so the
        // layer must be registered before attaching.
        var layer = _escapeLayers.Single(item => ReferenceEquals(item.Host, host));
        OverlayBackdropDismissal.Attach(host, host, layer.Dismiss, () => IsTopmostOverlay(host), canDismiss, draft);
    }

    private bool CanDismissFolderRename() => !_folderRenameOperations.IsBusy;

    /// <summary>
    /// Dismissal is blocked while the close button is disabled or the scope draft has unsaved
    /// changes.
    /// </summary>
    private bool CanDismissFolderScope() =>
        FolderScopeCloseButton.IsEnabled && _scopeDraft.GetChanges(_scopeDevices).Count == 0;

    /// <summary>
    /// The banner's parent must be a `Panel`. The cast throws otherwise.
    /// </summary>
    internal static BannerSlotController.Entry CreateBannerEntry(
        Control banner,
        TextBlock text,
        Border surface,
        Func<bool>? urgent = null) =>
        new BannerSlotController.Entry(banner.Name, banner, (Panel)banner.Parent!, text, surface, urgent);

    private bool IsUpdateBannerUrgent() => UpdateBannerControl.Mandatory;

    private static bool TryCommitTransferRows(
        TransferSourceSnapshot<TransferViewModel> source,
        TransferSourceRequest request,
        TransferSourceRefreshState state,
        List<TransferViewModel> rows,
        bool pageRead,
        TransferOperationContext current)
    {
        // When a page was read, its rows are committed as Succeeded first, and a refused commit
        // returns false. The final commit then records `state` and passes rows only for Succeeded.
        // For example, pageRead with state Failed commits rows, then Failed with null.
        if (pageRead && !source.TryCommit(request, current, TransferSourceRefreshState.Succeeded, rows))
        {
            return false;
        }
        return source.TryCommit(request, current, state, state == TransferSourceRefreshState.Succeeded ? rows : null);
    }

    private bool CanApplyAccountResult(long generation) =>
        !_isClosing && _accountGeneration.IsCurrent(generation);

    private bool CanApplyAccountRefresh(long generation) =>
        !_isClosing && _accountGeneration.IsCurrent(generation);

    private void UnsubscribeJoinPreviewRelocalization(object? sender, EventArgs e)
    {
        Loc.Instance.CultureChanged -= RelocalizeJoinPreview;
    }

    private void OnUpgradeMomentCtaRequested(object? sender, UpgradeMomentCtaEventArgs e)
    {
        OpenPlansScreen(e.Moment, null);
    }

    private bool IsNativeTesterSessionCurrent(
        long generation,
        string profilePath,
        string rawEndpoint,
        TransferOperationContext context,
        AgentAuthSessionFile session)
    {
        // The cheap flag and generation checks run before the configuration lookup. The endpoint
        // is compared after trimming whitespace and every trailing slash, so "a/ " matches "a".
        if (_isClosing
            || _signedOutDeliberately
            || !_accountGeneration.IsCurrent(generation)
            || !LauncherRuntimeOptions.TryGetNativeTesterIdentityConfiguration(out var configuredProfilePath, out _, out _)
            || !string.Equals(configuredProfilePath, profilePath, StringComparison.Ordinal)
            || !string.Equals(rawEndpoint, (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'), StringComparison.Ordinal)
            || !context.Matches(CaptureTransferContext()))
        {
            return false;
        }

        // The stored session must be unexpired and match the given one on both tokens, device and
        // owner, all ordinally.
        var current = _auth.ReadAccountSession();
        return current is not null
            && current.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow
            && string.Equals(current.AccessToken, session.AccessToken, StringComparison.Ordinal)
            && string.Equals(current.RefreshToken, session.RefreshToken, StringComparison.Ordinal)
            && string.Equals(current.DeviceId, session.DeviceId, StringComparison.Ordinal)
            && string.Equals(current.OwnerUserId, session.OwnerUserId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Both copy buttons start the same copy without awaiting it.
    /// </summary>
    private void OnCopyPublicIpClick(object? sender, RoutedEventArgs e)
    {
        CopyPublicIpAsync();
    }

    private void OnCopyPublicIpButtonClick(object? sender, RoutedEventArgs e)
    {
        CopyPublicIpAsync();
    }

    private void OnQuitRequested(object? sender, EventArgs e) => RequestQuit();
}
