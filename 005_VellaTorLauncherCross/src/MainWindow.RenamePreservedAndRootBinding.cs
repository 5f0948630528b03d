using System.Net.Http.Json;
using System.Linq;
using System.ComponentModel;
using System.Text.Json;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using VellaTor.Core;
using VellaTor.Core.Auth;
using VellaTor.Core.Sync;
using VellaTor.Core.Localization;
using VellaTor.Core.Diagnostics;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.State;
namespace VellaTor.Launcher.Cross;


public partial class MainWindow
{
    /// <summary>
    /// Listing change detection. Distinct same-name copies can keep a stable Folder detail alive while preserved-copy rows
    /// appear, disappear, or change kind, and also when a dismissal is cleared because its original path now exists again.
    /// This compares the displayed preserved-copy input—stable path, dismiss option, and exact title/status/detail—even
    /// if the grouped count is unchanged. Row visibility never rebuilds.
    /// </summary>
    private string? _renamePreservedSignature;
    private void ApplyRenamePreservedCopies(
        string? folderRoot,
        IReadOnlyList<(RenamePreservedCopyEntry Entry, bool CanDismiss, bool IsInfo)> listed)
    {
        var fresh = listed.Select(item => item.Entry).ToList();
        var displayedTexts = listed
            .Select(item => RenamePreservedNotices.Describe(item.Entry, item.IsInfo))
            .ToList();
        // The signature includes the root and both localized button labels. A language switch or a
        // different open folder therefore rebuilds the rows even when the entries are unchanged.
        var signature = string.Join("\n", new[] { folderRoot ?? string.Empty, Loc.T("FolderDetail_RenamePreserved_Open"), Loc.T("FolderDetail_RenamePreserved_Dismiss") }
            .Concat(listed.Select((item, index) =>
                item.Entry.DismissKey() + "\t" + item.Entry.PreservedRelativePath
                + "\t" + item.CanDismiss + "\t" + displayedTexts[index])));
        // Visibility is set before the signature check, so toggling `_renamePreservedBusy` shows
        // or hides the section without rebuilding it.
        FolderDetailRenamePreservedSection.IsVisible = fresh.Count > 0 && !_renamePreservedBusy;
        if (signature == _renamePreservedSignature)
        {
            return;
        }

        _renamePreservedSignature = signature;
        // Rows are rebuilt wholesale, and automation ids follow the row index, so an id names a
        // position rather than an entry.
        FolderDetailRenamePreservedList.Children.Clear();
        for (var index = 0; index < fresh.Count; index++)
        {
            var entry = fresh[index];
            var text = new TextBlock { Text = displayedTexts[index], TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            text.Name = $"FolderDetailRenamePreservedText_{index}";
            AutomationProperties.SetAutomationId(text, text.Name);
            var open = new Button
            {
                Content = Loc.T("FolderDetail_RenamePreserved_Open"),
                Tag = entry,
                Margin = new Avalonia.Thickness(0, 0, 8, 0)
            };
            open.Name = $"FolderDetailRenamePreservedOpen_{index}";
            AutomationProperties.SetAutomationId(open, open.Name);
            open.Click += RenamePreservedOpenClicked;

            var dismiss = new Button { Content = Loc.T("FolderDetail_RenamePreserved_Dismiss"), Tag = entry };
            dismiss.Name = $"FolderDetailRenamePreservedDismiss_{index}";
            AutomationProperties.SetAutomationId(dismiss, dismiss.Name);
            dismiss.Click += RenamePreservedDismissClicked;

            var actions = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
            actions.Children.Add(open);
            // The dismiss button is always created but attached only when the entry allows
            // dismissal.
            if (listed[index].CanDismiss)
            {
                actions.Children.Add(dismiss);
            }

            var row = new StackPanel { Spacing = 6 };
            row.Children.Add(text);
            row.Children.Add(actions);
            FolderDetailRenamePreservedList.Children.Add(row);
        }
    }

    private string? OpenFolderDetailRoot()
    {
        var openFolderId = _folderDetailOpenFolderId;
        if (openFolderId is null)
        {
            return null;
        }

        return _folderViewModels.FirstOrDefault(folder => folder.FolderId == openFolderId)?.LocalPath;
    }

    private void RenamePreservedOpenClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: RenamePreservedCopyEntry entry } || OpenFolderDetailRoot() is not { } root)
        {
            return;
        }

        var target = RenamePreservedNotices.RevealTarget(root, entry);
        // This is a fallback chain. An existing file is revealed. Otherwise the target is opened
        // if it is a directory, else its parent, else the root. If that open fails, the root is
        // opened as a last try. The toast follows only when every step fails.
        var revealed = System.IO.File.Exists(target)
            ? FolderOpener.TryRevealInFolder(target)
            : FolderOpener.TryOpen(System.IO.Directory.Exists(target)
                ? target
                : System.IO.Path.GetDirectoryName(target) ?? root) || FolderOpener.TryOpen(root);
        if (revealed)
        {
            return;
        }

        Telemetry.CaptureNotice($"Could not open the folder of a rename-preserved copy: {target}", "folder-open-ui",
            new[] { "folder-open-failed-rename-preserved" });
        ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Folders_OpenFolderFailed"));
    }

    private void RenamePreservedDismissClicked(object? sender, RoutedEventArgs e)
    {
        // Both the resolved root and the open folder id are required. If the folder row has gone,
        // the click does nothing.
        if (sender is not Button { Tag: RenamePreservedCopyEntry entry } || OpenFolderDetailRoot() is not { } root
            || _folderDetailOpenFolderId is not { } folderId)
        {
            return;
        }

        // A failed dismissal still falls through to the repopulate below, so the list reflects
        // whatever the listing now holds.
        if (!RenamePreservedCopiesListing.Dismiss(RenamePreservedNotices.ServiceRoot(root), entry.DismissKey()))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("FolderDetail_RenamePreserved_DismissFailed"));
        }

        // Rerun the single downward read path. A server failure keeps the row and only toasts; success hides it.
        PopulateFolderDetail(folderId);
    }

    /// <summary>
    /// True when any online ACK-trusted peer of <paramref name="folderId"/> has an UNKNOWN fingerprint.
    /// This device's own UNKNOWN never counts, and stale/missing presence is not positive knowledge.
    /// </summary>
    private bool HasUnknownRequiredPeer(string folderId, DateTimeOffset now)
    {
        return _folderSubscriptionSnapshots.TryGetValue(folderId, out var subscriptions)
               && subscriptions.Devices.Any(d => d.Enabled
                                                 && d.SupportsFullFolderSync
                                                 && !string.Equals(d.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase)
                                                 && PresenceFor(d.DeviceId, now).Fingerprint == "UNKNOWN");
    }

    private IReadOnlySet<string> OnlineFolderPeerIds(string folderId, DateTimeOffset now)
    {
        if (!_folderSubscriptionSnapshots.TryGetValue(folderId, out var subscriptions))
        {
            // With no subscription snapshot the result is an empty set rather than null, so
            // callers can test membership directly.
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        return subscriptions.Devices
            .Where(d => d.Enabled && !string.Equals(d.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase)
                        && PresenceFor(d.DeviceId, now).IsOnline)
            .Select(d => d.DeviceId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private bool NoteCoverageWait(SyncStatusReport report)
    {
        var isWait = report.FleetCoverageIncomplete && CoverageGapIsWait(report);
        // The flag is written every time, including false, so a cleared wait overwrites an earlier
        // true for the folder.
        _coverageWaitShownByFolder[report.FolderId] = isWait;
        return isWait;
    }

    private bool CoverageGapIsWait(SyncStatusReport report)
        => FolderStatusDiagnosisProjector.CoverageGapIsWait(OnlineFolderPeerIds(report.FolderId, DateTimeOffset.UtcNow), report);

    internal enum RetiredFolderRebindAction { Rebind, DropStaleRow }

    /// <summary>For each mapping the merge retired, keep the account
    /// folder's durable identity intact: park the guest reservation before the server, repair credentials, retain the
    /// path, then delete only the local guest identity. Duplicate account rows simply drop the stale guest row.</summary>
    internal static IReadOnlyList<(FolderEntry Folder, RetiredFolderMapping Mapping, RetiredFolderRebindAction Action)>
        PlanRetiredFolderRebinds(IReadOnlyList<FolderEntry> folders, IReadOnlyList<RetiredFolderMapping> retired)
    {
        var plan = new List<(FolderEntry Folder, RetiredFolderMapping Mapping, RetiredFolderRebindAction Action)>();
        foreach (var mapping in retired ?? Array.Empty<RetiredFolderMapping>())
        {
            var stale = folders.FirstOrDefault(f => string.Equals(f.FolderId, mapping.FolderId, StringComparison.Ordinal));
            if (stale is null)
            {
                continue; // already gone (e.g. the server said it was never linked here) — nothing to do
            }
            // The second clause covers two retired guest folders that map to the same account
            // folder. Only the first becomes Rebind and later ones become DropStaleRow. For
            // example, guests A and B both map to X with X not local, which plans A→Rebind and
            // B→DropStaleRow.
            var targetAlreadyLocal = folders.Any(f => string.Equals(f.FolderId, mapping.ReplacedByFolderId, StringComparison.Ordinal))
                || plan.Any(p => p.Action == RetiredFolderRebindAction.Rebind
                    && string.Equals(p.Mapping.ReplacedByFolderId, mapping.ReplacedByFolderId, StringComparison.Ordinal));
            plan.Add((stale, mapping,
                targetAlreadyLocal ? RetiredFolderRebindAction.DropStaleRow : RetiredFolderRebindAction.Rebind));
        }

        return plan;
    }

    /// <summary>Local ids whose managed top-level tree is genuinely empty. Only this result may become a projection
    /// baseline; a never-started or faulted enumeration owns no observation, so a later active pass retries cleanly.</summary>
    internal static IReadOnlyList<string>? LocallyEmptyFolderIds(IEnumerable<FolderEntry> folders, Func<string, bool> isEmpty)
    {
        // Rows with a blank id or path are skipped, and an id listed twice is returned once.
        var ids = folders.Where(f => !string.IsNullOrWhiteSpace(f.FolderId) && !string.IsNullOrWhiteSpace(f.LocalPath)
                && isEmpty(f.LocalPath))
            .Select(f => f.FolderId).Distinct(StringComparer.Ordinal).ToList();
        // Returns null rather than an empty list when no folder qualifies, so callers must treat
        // null as "no baseline".
        return ids.Count == 0 ? null : ids;
    }

    /// <summary>Sync's top-level enumerator skips ALL dot-prefixed entries, including any tool's private directory.
    /// An empty binding therefore owns no user data; a stranger's state shrinks to exactly <c>.vellator</c>. A
    /// locked/permission-denied read cannot prove emptiness and must not manufacture an empty projection baseline.</summary>
    internal static bool IsLocallyEmptyFolderDirectory(string path)
    {
        try
        {
            // `&&` binds tighter than `||`, so a path that is neither a directory nor a file
            // counts as empty. An existing directory is empty when it has no entries or only
            // `.vellator`, since `All` on no entries is true. A plain file makes the enumeration
            // throw IOException, so it yields false.
            return !System.IO.Directory.Exists(path) && !System.IO.File.Exists(path)   // deleted still has no data to orphan
                || System.IO.Directory.EnumerateFileSystemEntries(path)
                    .All(entry => string.Equals(System.IO.Path.GetFileName(entry), ".vellator", StringComparison.Ordinal));
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // An unreadable directory is never reported empty, so no empty baseline is made from a
            // failed read.
            return false;
        }
    }

    private async Task RebindRetiredFoldersAsync(IReadOnlyList<RetiredFolderMapping> retired, Func<bool> isCurrent)
    {
        var plan = PlanRetiredFolderRebinds(_folders, retired);
        if (plan.Count == 0)
        {
            return;
        }

        var changed = false;
        try
        {
            foreach (var (stale, mapping, action) in plan)
            {
                if (!isCurrent())
                {
                    return;
                }
                // The plan was built from the folder list before any step ran. If the account row
                // this drop relied on has since left `_folders`, the step is upgraded to Rebind.
                // This happens when an earlier mapping's rebind for the same target failed and was
                // removed. Without the upgrade the guest path would be dropped with nothing left
                // bound to it.
                var effective = action == RetiredFolderRebindAction.DropStaleRow
                    && !_folders.Any(f => string.Equals(f.FolderId, mapping.ReplacedByFolderId, StringComparison.Ordinal))
                    ? RetiredFolderRebindAction.Rebind
                    : action;
                if (effective == RetiredFolderRebindAction.DropStaleRow)
                {
                    // A dropped duplicate also loses the auth sessions stored for the guest path.
                    RemoveFolder(mapping.FolderId);
                    _auth.DeleteFolderAuthSessions(stale.LocalPath);
                    changed = true;
                    DiagLog.Step("ONBOARD", $"retired guest folder {mapping.FolderId} dropped; {mapping.ReplacedByFolderId} is already mapped here");
                    continue;
                }

                // Park the whole guest reservation before the server trusts the replacement.
                if (!isCurrent())
                {
                    return;
                }
                // The guest process is stopped and its runtime state and sync proof are cleared
                // before the binding is prepared for the replacement id. This keeps the guest
                // runner from acting on the path while it is rebound.
                _folderRunner.StopProcessForFolder(mapping.FolderId);
                _folderRunner.ClearFolderRuntimeState(mapping.FolderId);
                InvalidateSyncCheckProof(mapping.FolderId);
                var binding = VellaTor.Launcher.Cross.Services.FolderServiceBinding.Prepare(
                    stale.LocalPath, mapping.ReplacedByFolderId, allowPairedCoreCredential: true,
                    parkedFolderIds: ParkedFolderIds());
                // A refused binding drops the guest row and reports it. The loop continues with
                // the remaining mappings.
                if (binding == VellaTor.Launcher.Cross.Services.FolderServiceBindingResult.Refused)
                {
                    RemoveFolder(mapping.FolderId);
                    changed = true;
                    ReportRetiredFolderRebindFailed(mapping, "binding-refused");
                    continue;
                }
                _auth.DeleteFolderAuthSessions(stale.LocalPath);

                if (!await UpsertAndActivateFolderCoreAsync(
                        stale.LocalPath, mapping.ReplacedByFolderId, mapping.DisplayName, false,
                        cancellationToken: default,
                        isCurrentRun: isCurrent,
                        updateDiagnostics: false))
                {
                    // After a failed activation, a superseded run leaves without touching the
                    // guest row. Only the current run removes it.
                    if (!isCurrent())
                    {
                        return;
                    }
                    RemoveFolder(mapping.FolderId);
                    changed = true;
                    ReportRetiredFolderRebindFailed(mapping, "activation-refused");
                    continue;
                }

                changed = true;
                DiagLog.Ok("ONBOARD", $"retired guest folder {mapping.FolderId} rebound to account folder {mapping.ReplacedByFolderId} at {stale.LocalPath}");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagLog.Fail("ONBOARD", "retired-folder-rebind", "exception", ex);
        }
        // Settings are saved and views refreshed only when something changed and this run is still
        // current.
        if (!changed || !isCurrent()) return;
        SaveSettings();
        RefreshFolderViewModels();
    }

    /// <summary>Headless diagnostics must distinguish "the rebind could not be valid" from "sync is in another state".</summary>
    private static void ReportRetiredFolderRebindFailed(RetiredFolderMapping mapping, string cause)
    {
        VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("ONBOARD",
            $"retired guest folder {mapping.FolderId} not rebound to {mapping.ReplacedByFolderId}: {cause}");
        Telemetry.CaptureNotice(
            $"A guest folder the account merge retired could not be rebound to the account's folder ({cause}); "
            + "the device will discover the account folder separately.",
            "onboarding", new[] { $"retired-guest-folder-rebind-{cause}" });
    }

    /// <summary>True only while the exact folder identity and path that self-reported the blocked root are still
    /// current. Removing and adding the same folder ID at another path is therefore a hard diagnosis boundary.</summary>
    private bool HasRootBindingRefusal(string? folderId)
    {
        // The id is matched case-insensitively. The path must match ordinally after trailing
        // slashes and backslashes are trimmed, which matches how line 363 stores it.
        return !string.IsNullOrWhiteSpace(folderId)
               && _rootBindingRefusals.TryGetValue(folderId, out var refusedPath)
               && _folders.Any(folder => string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase)
                                         && string.Equals(folder.LocalPath.TrimEnd('\\', '/'), refusedPath, StringComparison.Ordinal));
    }

    /// <summary>Recognizes only the Core structured marker. Localized prose, absence of a safe marker, and folders not
    /// currently adopted by the signed-in Account Service must have no pre-start or post-exit root-security authority.</summary>
    private bool ApplyRootBindingLine(string folderId, string line)
    {
        // Only these two exact ordinal lines are recognized. Anything else returns false and
        // leaves refusal state untouched.
        var safe = string.Equals(line, "[sync][ROOT-BINDING] result=safe", StringComparison.Ordinal);
        if (!safe && !string.Equals(line, RootBindingRefusedLine, StringComparison.Ordinal))
        {
            return false;
        }
        var folder = _folders.FirstOrDefault(folder => string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        if (folder is null)
        {
            // The line is consumed for a folder that is not in `_folders`, but no state changes.
            return true;
        }
        if (safe)
        {
            _rootBindingRefusals.Remove(folderId);
            var vm = _folderViewModels.FirstOrDefault(folder => folder.FolderId == folderId);
            InvalidateSyncCheckProof(folderId);
            // Root safety liberates only a root-owned projection.
            if (vm?.StatusDiagnosis?.Code == "folder.root_binding_refused")
            {
                InvalidateStructuredFolderStatus(folderId);
                ApplyFolderState(vm, FolderSyncState.Checking);
            }
        }
        else
        {
            _rootBindingRefusals[folderId] = folder.LocalPath.TrimEnd('\\', '/');
            InvalidateSyncCheckProof(folderId);
            var vm = _folderViewModels.FirstOrDefault(folder => folder.FolderId == folderId);
            // The row turns Error only when the root binding may own the diagnosis. It is never
            // applied over revocation, stale status, or an account or folder-key denial.
            if (vm is not null && RootBindingMayOwnDiagnosis(vm, _lastStatusByFolder.GetValueOrDefault(folderId)))
            {
                ApplyFolderState(vm, FolderSyncState.Error);
            }
        }
        UpdatePendingFolderSessionEligibility();
        RefreshStructuredSyncStatus(); // cached master may own a current offline basis
        return true;
    }

    private async Task RecheckRootBindingAsync(string folderId)
    {
        if (RefuseWhileFolderOperationBusy(folderId))
        {
            return;
        }

        await RecheckRootBindingWithCheckAsync(folderId,
            root => RootBindingPreflightProcess.CheckAsync(root), () =>
            {
                // Recheck only this exact safe folder. Continue from the durable account cache,
                // not from an asynchronous service read captured before a sign-out or account switch.
                var recheckToken = _auth.ReadAccountSession()?.AccessToken;
                // Agents start only when a stored account token is present. Without one, the
                // refusal is cleared but nothing is started.
                if (!string.IsNullOrWhiteSpace(recheckToken))
                {
                    StartAgentsForDiscoveredFolders(recheckToken);
                }
            });
    }

    /// <summary>Shared generation-checked seam for the public button and deterministic automated proof.</summary>
    private async Task RecheckRootBindingWithCheckAsync(string folderId,
        Func<string, Task<RootBindingCheck>> checkRoot,
        Action startAfterCheck)
    {
        var folder = _folders.FirstOrDefault(folder => folder.FolderId == folderId);
        // The check runs only for a folder that still holds a current refusal.
        if (folder is null || !HasRootBindingRefusal(folderId)) return;
        var generation = _accountGeneration.Capture();
        var path = folder.LocalPath;
        var checkedRun = _agentUiRuns.CurrentRunId(folderId);
        var check = await checkRoot(path);
        // After the await the result is discarded if the window is closing, the account changed,
        // or the folder row was replaced (checked by reference). It is also discarded if the path
        // moved or a new agent run started. A stale check must not clear a refusal.
        if (_isClosing || !_accountGeneration.IsCurrent(generation)
            || !_folders.Any(folderRow => ReferenceEquals(folderRow, folder))
            || !string.Equals(folder.LocalPath, path, StringComparison.Ordinal)
            || _agentUiRuns.CurrentRunId(folderId) != checkedRun) return;
        if (check is not RootBindingCheck.Safe)
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T(check is RootBindingCheck.BindingRefused
                ? "FolderDiagnosis_Why_RootBinding"
                : "FolderDiagnosis_RootCheckUnavailable"));
            return;
        }
        // Records which run's refusal this safe result retires, before the refusal is cleared.
        if (checkedRun is { } retired) _rootBindingRetiredRefusalRuns[folderId] = retired;
        ApplyRootBindingLine(folderId, "[sync][ROOT-BINDING] result=safe");
        startAfterCheck();
    }

    /// <summary>Keeps a durable local adoption refusal aligned with the current account language. If that exact
    /// folder still owns a fresh offline projection, its current-snapshot reducer will immediately restore the true
    /// Online/Offline projection; otherwise the exact independent Offline error remains evidence.</summary>
    private void RelocalizeRootBindingRefusals()
    {
        foreach (var folder in _folderViewModels)
        {
            if (HasRootBindingRefusal(folder.FolderId) && folder.StatusDiagnosis?.Code == "folder.root_binding_refused")
            {
                var report = _lastStatusByFolder.GetValueOrDefault(folder.FolderId);
                // The stored row kind is used when present. Otherwise one is derived from the
                // current state and last report.
                var row = _lastFolderRowKindByFolder.GetValueOrDefault(folder.FolderId,
                    RowKindForState(folder.SyncState, report));
                ApplyCanonicalFolderDiagnosis(folder, row, report);
                // The open detail pane is repopulated so its text follows the new language too.
                if (_folderDetailOpenFolderId == folder.FolderId)
                {
                    PopulateFolderDetail(folder.FolderId);
                }
            }
        }
    }

    private bool RootBindingMayOwnDiagnosis(FolderViewModel vm, SyncStatusReport? report, FolderSyncState? state = null)
    {
        // Freshness is judged by when the last report arrived. A folder with no report received
        // yet is passed the default time.
        var fresh = FolderPresentationReducer.IsStatusReportFresh(_lastStatusReceivedUtcByFolder.GetValueOrDefault(vm.FolderId), DateTimeOffset.UtcNow);
        var terminalOrRevocation = vm.StatusDiagnosis?.Code == "folder.access_revoked"
                                   || ((state ?? vm.SyncState) is FolderSyncState.AccessRevoked or FolderSyncState.AccessLost);
        var accountOrFolderKeyDenied = report?.Cause is SyncCause.Auth or SyncCause.OfflineSubscriptionRequired or SyncCause.OfflineEntitlementRequired
            or SyncCause.FolderKeyChanged
            || SyncStatusIssueProjection.ReportsFolderKeyBlocked(report);
        // Ownership needs all three conditions. For example, a fresh report with cause Auth
        // returns false, and so does a state of AccessLost, even if the report is fresh.
        return !terminalOrRevocation && fresh && !accountOrFolderKeyDenied;
    }
}
