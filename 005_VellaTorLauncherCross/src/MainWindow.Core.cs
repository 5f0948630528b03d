/*
 * Folder rows react to agent scan log lines, and owner-initiated "delete for everyone" requests
 * and their later reconciliation are driven from here, along with the per-folder name-problem list
 * and re-applying verified in-sync reports. `_folderOperations` is the shared coordinator: it
 * hands out leases keyed by account scope and folder id, keeps deletion intents, and reports a
 * status key that every folder surface reads through `ApplyFolderOperationStates`. A deletion
 * first takes a lease, then prepares locally, then sends the server DELETE. An outcome that is not
 * conclusive leaves the intent pending, and a five-second timer re-reads it through
 * `ReconcilePendingFolderDeletions`. After every await the code checks `IsCurrentTransferContext`,
 * so a result that arrives after an account or relay switch never touches the new session's state.
 */
using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Media;
using Avalonia.Controls.Documents;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Avalonia;
using System.Text.Json.Serialization.Metadata;
using System.Linq;
using System.Collections.Generic;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using QRCoder;
using Sentry;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross
{
public partial class MainWindow
{
    /// <summary>
    /// Only two exact ordinal prefixes count, and each includes its trailing space, so any other
    /// scan line returns at once. Lines for folders that have no view model are dropped before the
    /// scan latch is touched.
    /// </summary>
    private void ObserveFolderScan(AgentUiEvent item)
    {
        bool begin = item.Line.StartsWith("[sync][SCAN] phase=start ", StringComparison.Ordinal);
        bool end = item.Line.StartsWith("[sync][SCAN] phase=end ", StringComparison.Ordinal);
        if (!begin && !end) return;
        var folder = _folderViewModels.FirstOrDefault(f => f.FolderId == item.FolderId);
        if (folder is null) return;
        // The latch is updated before the repaint guards below, so the scan pulse follows start
        // and end even when the row's facts are left alone. Only a start line passes the run id;
        // an end line closes by folder id alone.
        if (begin) _folderScans.Start(item.FolderId, item.RunId); else _folderScans.End(item.FolderId);
        // The agent runs an unconditional periodic background rescan.  An end line therefore does
        // not prove that the current presentation is clean; it must not replace a canonical
        // conflict/offline reducer result. A foreground scan may repaint because it already starts a
        // new root sample; the background keepalive only toggles the pulse and leaves facts intact.
        if (FolderPresentationReducer.IsDeviceFactRestingState(folder.SyncState) || folder.IsRootOverlapBlocked) return;
        // An unconditional periodic InSync audit is not new evidence. Projecting "Checking" now and
        // "Synced" because of that identical background pass would make the row flicker in a stable
        // folder. It may still repaint a transfer or device-observed intermediate state.
        if (folder.SyncState == FolderSyncState.InSync && FolderScanLatch.IsBackgroundAudit(item.Line)) return;
        // The decision rests on the last status report stored for the folder, which is the default
        // value when none has arrived yet.
        if (!FolderScanLatch.MayRepaintForScan(
                _lastStatusByFolder.GetValueOrDefault(item.FolderId)))
            return;
        // A start line paints Pending and an end line paints InSync. The diagnosis below follows
        // the same split: LocalWork with ObservingDevices, or Current with InSync.
        ApplyFolderState(folder,
            begin ? FolderSyncState.Pending : FolderSyncState.InSync);
        // The observed time is the local clock now, while the synced time comes from the agent
        // event's own timestamp.
        ApplyCanonicalFolderDiagnosis(
            folder,
            begin ? FolderRowKind.LocalWork : FolderRowKind.Current,
            new SyncStatusReport
            {
                FolderId = item.FolderId,
                Phase = begin ? SyncPhase.ObservingDevices : SyncPhase.InSync
            },
            observedUtc: DateTimeOffset.UtcNow,
            syncedUtc: item.ObservedUtc);
        RefreshStructuredSyncStatus();
    }

    /// <summary>
    /// Overlays local activity on a report without changing the input, because `with` returns a
    /// modified copy. A report with any cause, or one already Conflicted, is returned as is.
    /// Uploading takes precedence over scanning, and either one clears Verified. For example, an
    /// InSync report with Cause None, scanning=true and uploading=true becomes UploadingChanges
    /// with Verified=false.
    /// </summary>
    internal static SyncStatusReport ProjectObservedActivity(
        SyncStatusReport report, bool scanning, bool uploading)
    {
        if (report.Cause is not SyncCause.None || report.Phase == SyncPhase.Conflicted)
            return report;
        if (uploading)
            return report with { Phase = SyncPhase.UploadingChanges, Verified = false };
        if (scanning)
            return report with { Phase = SyncPhase.ObservingDevices, Verified = false };
        return report;
    }

    /// <summary>
    /// Rebuilds the whole list on every call, so the rows always match the `problems` passed in. An
    /// empty list hides the section and still clears any old rows.
    /// </summary>
    private void RenderFolderNameProblems(
        string? root, IReadOnlyList<FolderNameProblem> problems)
    {
        FolderDetailNameProblemsSection.IsVisible = problems.Count > 0;
        FolderDetailNameProblemsList.Children.Clear();
        foreach (var problem in problems)
        {
            var item = new StackPanel { Spacing = 4 };
            item.Children.Add(new TextBlock
            {
                Text = problem.RelativePath,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            item.Children.Add(new TextBlock
            {
                Text = problem.Reason,
                TextWrapping = TextWrapping.Wrap
            });
            // The leaf is the text after the last '/'. On macOS a leaf such as "b:c" also gets a
            // line showing "b/c", the form with the colon replaced by a slash.
            var leaf = problem.RelativePath.Split('/')[^1];
            if (OperatingSystem.IsMacOS() && leaf.Contains(':'))
            {
                item.Children.Add(new TextBlock
                {
                    Text = Loc.TF("FolderName_FinderName", [leaf.Replace(':', '/')]),
                    TextWrapping = TextWrapping.Wrap
                });
            }
            // Without a root no local target can be resolved. In that case the reveal button
            // starts disabled and the source-device note is shown.
            var existingTarget = root is null
                ? null
                : FolderNameProblem.ExistingLocalTarget(
                    root, problem.RelativePath);
            if (existingTarget is null)
            {
                item.Children.Add(new TextBlock
                {
                    Text = Loc.T("FolderName_SourceDevice"),
                    TextWrapping = TextWrapping.Wrap
                });
            }
            var actions = new WrapPanel { Orientation = Orientation.Horizontal };
            // The enabled state reflects the target only at render time; the click handler checks
            // it again.
            var reveal = new Button
            {
                Content = Loc.T("FolderName_Reveal"),
                IsEnabled = existingTarget is not null,
                Margin = new Thickness(0, 0, 8, 0)
            };
            AutomationProperties.SetAutomationId(reveal, "FolderName_Reveal");
            reveal.Click += (_, _) =>
            {
                // Resolve again at the click: the target may appear or vanish
                // after diagnosis; a missing target must fail closed.
                var target = root is not null
                    && FolderNameProblem.ExistingLocalTarget(
                           root, problem.RelativePath) is { } fresh
                    ? fresh
                    : null;
                // One toast covers both a target that has vanished and a reveal call that fails.
                if (target is null || !FolderOpener.TryRevealInFolder(target))
                    ShowToast(Loc.T("Main_ToastTitle_Folders"),
                        Loc.T("Folders_OpenFolderFailed"));
            };
            var copy = new Button { Content = Loc.T("FolderName_CopyPath") };
            // The clipboard gets the relative path, not an absolute one. When no top-level
            // clipboard is available the click does nothing and shows no feedback.
            copy.Click += async (_, _) =>
            {
                var clipboard = GetTopLevel(this)?.Clipboard;
                if (clipboard is not null)
                    await ClipboardCopy.TrySetTextAsync(
                        clipboard,
                        problem.RelativePath);
            };
            actions.Children.Add(reveal);
            actions.Children.Add(copy);
            item.Children.Add(actions);
            FolderDetailNameProblemsList.Children.Add(item);
        }
    }

    /// <summary>
    /// Recomputed from the current transfer context on every read, so the scope follows account or
    /// relay changes.
    /// </summary>
    private string FolderOperationScope => AccountStateScope.From(CaptureTransferContext());

    /// <summary>
    /// The reconcile timer runs only while the window is open. Opening also runs one reconciliation
    /// at once instead of waiting for the first five-second tick.
    /// </summary>
    private void InitializeFolderOperations()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        timer.Tick += (_, _) => ReconcilePendingFolderDeletions();
        Opened += (_, _) =>
        {
            timer.Start();
            ReconcilePendingFolderDeletions();
        };
        Closed += (_, _) =>
        {
            timer.Stop();
        };
    }

    /// <summary>
    /// Returns null in two cases. A stale context returns null quietly, with no toast and no state
    /// refresh. A coordinator refusal shows a toast that tells "busy" apart from an unreadable
    /// journal. Whenever the context is current, row states are refreshed so the new lease shows at
    /// once.
    /// </summary>
    private FolderOperationCoordinator.Lease? BeginFolderOperation(
        TransferOperationContext context,
        IEnumerable<string> folderIds,
        string statusKey)
    {
        if (!IsCurrentTransferContext(context)) return null;
        var lease = _folderOperations.TryBegin(
            AccountStateScope.From(context), folderIds, statusKey);
        if (lease is null)
        {
            ShowToast(
                Loc.T("Main_ToastTitle_Folders"),
                Loc.T(_folderOperations.JournalReadable
                    ? "Access_Toast_Busy"
                    : "FolderOperation_RecoveryBlocked"));
        }
        ApplyFolderOperationStates();
        return lease;
    }

    /// <summary>
    /// Turns a closing window or a stale context into OperationCanceledException, so callers can
    /// stop in the middle of a flow.
    /// </summary>
    private void EnsureFolderOperationContext(TransferOperationContext context)
    {
        if (_isClosing || !IsCurrentTransferContext(context))
            throw new OperationCanceledException();
    }

    /// <summary>
    /// A blank id is never busy. Otherwise the folder counts as busy whenever the coordinator has
    /// any status key for it in the current scope.
    /// </summary>
    private bool IsFolderOperationBusy(string folderId)
        => !string.IsNullOrWhiteSpace(folderId)
           && _folderOperations.StatusKey(FolderOperationScope, folderId) is not null;

    /// <summary>
    /// Returns true after showing the wait toast, so a caller can write `if
    /// (RefuseWhileFolderOperationBusy(id)) return;`.
    /// </summary>
    private bool RefuseWhileFolderOperationBusy(string folderId)
    {
        if (!IsFolderOperationBusy(folderId)) return false;
        ShowToast(
            Loc.T("Main_ToastTitle_Folders"),
            Loc.T("FolderOperation_WaitForRequest"));
        return true;
    }

    private void ApplyFolderOperationStates()
    {
        // Skips the update until the UI controls exist and an auth session is present.
        if (ServerUrlTextBox is null || _auth is null) return;
        var scope = FolderOperationScope;
        foreach (var folder in _folderViewModels)
            folder.OperationStatusKey = _folderOperations.StatusKey(scope, folder.FolderId);
        _contactBookView?.ApplyFolderOperationStates(folderId =>
            _folderOperations.StatusKey(scope, folderId));
        // The access drawer counts as submitting only while its own folder holds a status key.
        if (FolderAccessDrawerHost.IsVisible && FolderAccessDrawerHost.FolderId is { } drawerId)
            FolderAccessDrawerHost.SetSubmitting(
                _folderOperations.StatusKey(scope, drawerId) is not null);
        // Repopulating the open detail overlay lets its buttons reflect the new busy state.
        if (_folderDetailOpenFolderId is { } openId && FolderDetailOverlay.IsVisible)
            PopulateFolderDetail(openId);
    }

    /// <summary>
    /// Merges persisted removal ids with coordinator intents and de-duplicates without regard to
    /// case, so "Docs" and "docs" yield one id.
    /// </summary>
    private IReadOnlyCollection<string> PendingFolderRemovalIds()
        => _folderRemovalPersistence.PendingFolderIds
            .Concat(_folderOperations.Pending(FolderOperationScope)
                .Select(i => i.FolderId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Only intents the server has confirmed as deleted are handled. The local row is removed only
    /// if it still exists, but projections are evicted either way.
    /// </summary>
    private void HideConfirmedDeletedFolders()
    {
        foreach (var intent in _folderOperations.Pending(FolderOperationScope)
                     .Where(i => i.ServerDeleted))
        {
            if (_folders.Any(folder => string.Equals(
                    folder.FolderId,
                    intent.FolderId,
                    StringComparison.OrdinalIgnoreCase)))
            {
                RemoveFolder(intent.FolderId);
            }
            // A confirmed projection wins over persisted advisory state. If the
            // server-side DELETE finished after the client lost its transport,
            // this is the restart/reconciliation edge that converges away the
            // remaining local folder, peers and stale invitations.
            EvictConfirmedDeletedFolderFromProjections(intent.FolderId);
        }
    }

    // A confirmed server DELETE makes the folder's entire advisory client
    // state stale. Keep normal leave history untouched; this is deliberately
    // scoped to an intent that reached the server's explicit "actually missing"
    // answer.
    private void EvictConfirmedDeletedFolderFromProjections(string folderId)
    {
        // A blank id is ignored rather than passed to the stores.
        if (string.IsNullOrWhiteSpace(folderId)) return;
        _outgoingInvitations.ForgetFolder(folderId);
        _outgoingInvitationTransportGaps.Remove(folderId);
        _contactStore.RemoveConfirmedDeletedFolder(folderId);
        // Bindings are matched without regard to case, the same as the other folder-id comparisons
        // in this code.
        _stoppedFolderBindings.RemoveAll(binding =>
            string.Equals(binding.Folder.FolderId, folderId,
                StringComparison.OrdinalIgnoreCase));
        _folderRestingStates.Remove(folderId);
    }

    private void ReconcilePendingFolderDeletions()
    {
        // Nothing runs during close or account teardown, or while no account is signed in.
        if (_isClosing || _accountTeardownInProgress) return;
        var context = CaptureTransferContext();
        if (context.OwnerAccountId is null) return;
        foreach (var intent in _folderOperations.Pending(AccountStateScope.From(context)))
        {
            var key = new FolderOperationKey(intent.Scope, intent.FolderId);
            // A key is skipped when a live lease holds it, or when `_folderDeletionReads.Add`
            // returns false, which means a read is already in flight. This keeps timer ticks from
            // stacking up duplicate requests.
            if (_folderOperations.IsActive(key) || !_folderDeletionReads.Add(key)) continue;
            // The task is discarded on purpose: `ReconcileFolderDeletionAsync` catches its own
            // exceptions and clears the in-flight key in `finally`.
            _ = ReconcileFolderDeletionAsync(context, intent);
        }
    }

    private async Task ReconcileFolderDeletionAsync(
        TransferOperationContext context,
        FolderDeletionIntent intent)
    {
        var key = new FolderOperationKey(intent.Scope, intent.FolderId);
        try
        {
            if (!IsCurrentTransferContext(context)) return;
            // An intent the server has explicitly refused is dropped without another read.
            if (_folderOperations.IsKnownRefusal(key)) { _folderOperations.Forget(key); return; }
            if (intent.ServerDeleted)
            {
                await CommitConfirmedFolderDeletionAsync(context, key);
                return;
            }
            var token = await ResolveFolderManagementAccessTokenAsync(
                context.RelayBaseUrl, intent.FolderId);
            // With no token, or after a context switch, the intent is left pending for a later
            // tick.
            if (!IsCurrentTransferContext(context) || string.IsNullOrWhiteSpace(token)) return;
            var (outcome, impact) = await new FolderSubscriptionClient(context.RelayBaseUrl)
                .GetDeletionImpactAsync(token, intent.FolderId, TimeSpan.FromSeconds(15));
            // NotFound from the impact read is taken as proof of deletion. The confirmation is
            // recorded before the context check, so it survives even if the commit is skipped.
            if (outcome == SubscriptionOutcome.NotFound)
            {
                _folderOperations.ConfirmDeleted(key);
                if (IsCurrentTransferContext(context))
                    await CommitConfirmedFolderDeletionAsync(context, key);
            }
            else if (outcome == SubscriptionOutcome.Success
                     && _folderOperations.IsVerificationOverdue(key, DeletionVerificationWindow))
            {
                // When Forget returns false, nothing is logged and no toast is shown.
                if (!_folderOperations.Forget(key) || !IsCurrentTransferContext(context)) return;
                DiagLog.Notice("FOLDER-OPS",
                    "folder deletion was not confirmed by the server within the verification window; intent dropped",
                    "folder-deletion-verification-expired");
                ShowToast(Loc.T("Main_ToastTitle_Folders"),
                    Loc.TF("Main_FolderDeleteNotConfirmed", ResolveFolderUserFacingName(intent.FolderId)));
            }
        }
        catch (Exception ex)
        {
            // Never write the private folder id here; user-chosen labels and
            // names are telemetry-hostile by design.
            DiagLog.Warn("FOLDER", $"Deletion reconciliation deferred ({ex.GetType().Name}).");
            // Do not persist a remembered restart flag: reconciliation might later
            // prove the folder still exists, and this local in-flight guard must
            // not become delete authority.
        }
        finally
        {
            // Removing the key lets the next timer tick read again. Any outcome not handled above,
            // such as Busy or ServerUnreachable, simply waits for that tick.
            _folderDeletionReads.Remove(key);
            if (IsCurrentTransferContext(context)) ApplyFolderOperationStates();
        }
    }

    /// <summary>
    /// Removes the folder, clears its projections and refreshes the rows before saving. The intent
    /// is forgotten only after a verified save, so a failed save leaves a confirmed intent that the
    /// next tick commits again.
    /// </summary>
    private async Task CommitConfirmedFolderDeletionAsync(
        TransferOperationContext context, FolderOperationKey key)
    {
        if (!IsCurrentTransferContext(context)) return;
        RemoveFolder(key.FolderId);
        // `RemoveFolder` only purges status/incoming records when the local
        // folder still exists. If a peer's QUIT won the race before reconciliation,
        // there is no local row to remove and the pending membership would keep
        // the advisory history visible. The server DELETE outcome is the stronger
        // confirmation and must converge these remembered rows away.
        EvictConfirmedDeletedFolderFromProjections(key.FolderId);
        RefreshFolderViewModels();
        if (await SaveSettingsVerifiedForContextAsync(context) && IsCurrentTransferContext(context))
            _ = _folderOperations.Forget(key);
        if (IsCurrentTransferContext(context))
        {
            // Contact and relay-usage refreshes run only for the context that made the change.
            RefreshContactProjectionAsync(immediate: true);
            RefreshRelayUsageAsync();
        }
    }

    /// <summary>
    /// The caller supplies the impact revision the user confirmed. The server can answer Conflict
    /// when the impact has since changed, which leads to the ImpactChanged toast.
    /// </summary>
    private async Task ExecuteFolderDeletionAsync(
        string folderId,
        string impactRevision,
        bool cancelTransfers = false)
    {
        if (string.IsNullOrWhiteSpace(folderId)) return;
        if (!ResolveCurrentFolderActionPolicy(folderId, subscribed: true)!.CanDeleteEveryone)
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_FolderDeleteNotOwner"));
            return;
        }
        var context = CaptureTransferContext();
        // Needs a signed-in owner and an absolute relay URL before any lease is taken.
        if (context.OwnerAccountId is null ||
            !Uri.TryCreate(context.RelayBaseUrl, UriKind.Absolute, out _))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_FolderActionSessionExpired"));
            return;
        }
        using var deletion = BeginFolderOperation(context, [folderId], "FolderOperation_Deleting");
        if (deletion is null) return;
        // Only one folder id is passed, so the lease holds exactly one key.
        var key = deletion.Keys[0];
        var name = ResolveFolderUserFacingName(folderId);
        var localPreparationCompleted = false;
        try
        {
            var token = await ResolveFolderManagementAccessTokenAsync(
                context.RelayBaseUrl, folderId);
            if (!IsCurrentTransferContext(context)) return;
            if (string.IsNullOrWhiteSpace(token))
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"),
                    Loc.T("Main_FolderActionSessionExpired"));
                return;
            }
            // This flag records whether the DELETE may have been sent. The catch block relies on
            // it to choose between a preflight-failure toast and keeping the intent under
            // verification.
            localPreparationCompleted = _folderOperations.PrepareDeletion(deletion);
            if (!localPreparationCompleted)
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"),
                    Loc.T("FolderOperation_PreflightFailed"));
                return;
            }
            // The 60-second timeout is far longer than the 15-second impact read used in
            // reconciliation.
            var outcome = await new FolderSubscriptionClient(context.RelayBaseUrl)
                .DeleteFolderForEveryoneAsync(
                    token,
                    folderId,
                    impactRevision,
                    TimeSpan.FromSeconds(60),
                    cancelTransfers);
            // NotFound counts as success here, because either answer means the folder is gone on
            // the server.
            if (outcome is SubscriptionOutcome.Success or SubscriptionOutcome.NotFound)
            {
                _folderOperations.ConfirmDeleted(key);
                if (!IsCurrentTransferContext(context)) return;
                await CommitConfirmedFolderDeletionAsync(context, key);
                if (!IsCurrentTransferContext(context)) return;
                ShowToast(Loc.T("Main_ToastTitle_Folders"),
                    Loc.TF("Main_FolderDeletedEveryone", name));
            }
            else if (outcome is SubscriptionOutcome.ServerUnreachable
                     or SubscriptionOutcome.Error)
            {
                // An unreachable server or an error does not prove the delete failed. The intent
                // stays pending with a verifying status for the timer reconciliation to settle.
                _folderOperations.SetStatus(
                    deletion, "FolderOperation_VerifyingDeletion");
                if (!IsCurrentTransferContext(context)) return;
                ApplyFolderOperationStates();
            }
            else
            {
                // Only an explicit server denial/busy response proves that no
                // mutating request was accepted.
                _folderOperations.RecordRefusal(key);
                if (!IsCurrentTransferContext(context)) return;
                // Busy and Conflict get their own messages. Other refusals go through the shared
                // helper, and a null key falls back to a generic message that includes the outcome
                // name.
                var failureKey = outcome switch
                {
                    SubscriptionOutcome.Busy => "Main_RemoveFolder_DeleteBusy",
                    SubscriptionOutcome.Conflict => "Main_RemoveFolder_ImpactChanged",
                    _ => LauncherHelpers.ResolveFolderManagementFailureKey(outcome, true)
                };
                ShowToast(Loc.T("Main_ToastTitle_Folders"),
                    failureKey is null
                        ? Loc.TF("Main_FolderDeleteFailed", outcome.ToString())
                        : Loc.T(failureKey));
            }
        }
        catch (Exception ex)
        {
            DiagLog.Warn("FOLDER", $"Delete request interrupted ({ex.GetType().Name}).");
            if (localPreparationCompleted)
            {
                // Timeout after possible body upload/processing: close the race and
                // leave the reservation protected until a later read proves the
                // authorised management session can no longer see the folder.
                _folderOperations.SetStatus(deletion, "FolderOperation_VerifyingDeletion");
            }
            else if (IsCurrentTransferContext(context))
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"),
                    Loc.T("FolderOperation_PreflightFailed"));
            }
        }
        finally
        {
            // The lease is released before reconciliation runs, so `IsActive` is false for this
            // key and a verifying intent can be read at once.
            deletion.Dispose();
            if (IsCurrentTransferContext(context))
            {
                ApplyFolderOperationStates();
                ReconcilePendingFolderDeletions();
            }
        }
    }

    // A verified in-sync report is re-applied when required-peer presence or
    // fleet coverage no longer matches what the row currently shows.
    private void RefreshRequiredPeerPresence(FolderViewModel folder, DateTimeOffset now)
    {
        // Only a fresh, verified, cause-free InSync report qualifies. Anything else is left to the
        // normal status path.
        if (!_lastStatusByFolder.TryGetValue(folder.FolderId, out var report)
            || report.Phase != SyncPhase.InSync
            || report.Cause != SyncCause.None
            || !report.Verified
            || !FolderPresentationReducer.IsStatusReportFresh(
                _lastStatusReceivedUtcByFolder.GetValueOrDefault(folder.FolderId), now))
            return;
        var hasUnknown = HasUnknownRequiredPeer(folder.FolderId, now);
        // Coverage counts as stale only when a wait-or-not choice was recorded for this folder and
        // the report's current gap classification no longer matches it.
        var staleCoverage = report.FleetCoverageIncomplete
            && _coverageWaitShownByFolder.TryGetValue(folder.FolderId, out var showedWait)
            && CoverageGapIsWait(report) != showedWait;
        // Re-applies the report in three cases: an unknown required peer now exists but the row
        // says InSync; the peer is known again but the row still shows the folder.peer_wait
        // Pending state; or the coverage display is stale.
        if (((hasUnknown && folder.SyncState == FolderSyncState.InSync)
            || (!hasUnknown
                && folder.SyncState == FolderSyncState.Pending
                && folder.StatusDiagnosis?.Code == "folder.peer_wait"))
            || staleCoverage)
        {
            ApplyFolderStatusReport(report, true, false);
        }
    }

    /// <summary>
    /// Created lazily on first use. It groups the device-coherence update and the folder-title
    /// refresh into one batched UI refresh.
    /// </summary>
    private UiRefreshBatch FolderStateRefresh => _folderStateRefresh ??= new UiRefreshBatch(() =>
    {
        UpdateThisDeviceCoherence();
        _folderMembersView?.RefreshFoldersTitle();
    });

    /// <summary>
    /// Lists folders that exist in the contact store's projection and pass the row policy, whether
    /// or not a local folder is configured.
    /// </summary>
    private IEnumerable<string> ProjectionOnlyFolderIds()
        => _contactStore.Current.Folders
            .Where(FolderProjectionRowPolicy.ShouldInclude)
            .Select(folder => folder.FolderId);
}
}
