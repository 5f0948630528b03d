/*
 * Saves the device scope being edited in the folder scope overlay: it sends each device's enabled
 * or disabled change to the relay, reads the subscriptions back and updates the cached snapshot
 * and the folder card. When this device ends up subscribed, it also syncs and seeds the folder and
 * starts agents. The method records the transfer context, the scenario generation and the folder
 * id before it awaits anything. After each await it checks them again and returns without further
 * work if any has changed. A folder operation is held for the whole save, and the operation states
 * are reapplied once it is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    private async void SaveFolderScope()
    {
        // With no folder open in the overlay there is nothing to save.
        if (string.IsNullOrWhiteSpace(_scopeFolderId)) return;

        // These values are read before the first await, so every later check compares against the
        // state that existed when the save began.
        var folderId = _scopeFolderId;
        var context = CaptureTransferContext();
        var generation = _scopeScenarioGeneration;
        // A null result ends the save at once, with no status shown.
        using var folderOperation = BeginFolderOperation(context, new OperationOwner<string>(folderId), "FolderOperation_Saving");
        if (folderOperation == null) return;

        try
        {
            try
            {
                var apiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
                var accessToken = await ResolveFolderAccessTokenAsync(folderId, apiBaseUrl);
                if (!IsCurrentTransferContext(context) || generation != _scopeScenarioGeneration || _scopeFolderId != folderId)
                    return;

                // An empty token means the session could not be resolved; the overlay stays open
                // and shows a sign-in message.
                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    SetFolderScopeStatus(Loc.T("Main_SessionExpiredSignInAgain"), true, true);
                    return;
                }

                // When the folder requires a source, every source device is turned back on before
                // the diff is taken, so that device is never saved as disabled.
                if (_scopeRequiresSource)
                {
                    foreach (var device in _scopeDevices.Where(device => device.IsSource))
                    {
                        device.Enabled = true;
                        device.CanToggle = NewFolderScopePolicy.CanToggle(_scopeRequiresSource, device.IsSource);
                    }
                }

                // The changes are the differences between the draft and the current device rows;
                // an empty list means nothing needs to be sent.
                var changes = _scopeDraft.GetChanges(_scopeDevices);
                if (changes.Count == 0)
                {
                    // Leaving this device off with nothing to send is treated as an error, and the
                    // overlay stays open.
                    if (_scopeDevices.Any(device => device.IsThisDevice && !device.Enabled))
                    {
                        SetFolderScopeStatus(Loc.T("Main_ScopeThisDeviceStillOff"), true, true);
                        return;
                    }
                    // A new folder's add ends here: its scope stands as the server holds it, so
                    // its agent starts now, as after a saved change.
                    if (_scopeRequiresSource)
                        StartAgentsForDiscoveredFolders(accessToken, folderId);
                    CloseFolderScopeOverlay();
                    return;
                }

                // These buttons stay disabled until the finally block below, which stops a second
                // save or a close while requests are in flight.
                FolderScopeDoneButton.IsEnabled = false;
                FolderScopeCloseButton.IsEnabled = false;
                FolderScopeSyncAllButton.IsEnabled = false;
                SetFolderScopeStatus(Loc.T("Main_ScopeSaving"), true, false);

                try
                {
                    var client = new FolderSubscriptionClient(apiBaseUrl);
                    // Every change is sent at the same time, each with a 15-second timeout, and
                    // each outcome is kept together with the change that produced it.
                    var results = await Task.WhenAll(changes.Select(async change =>
                        new ChangeResult<FolderScopeChange, SubscriptionOutcome>(
                            change,
                            await client.SetSubscriptionAsync(accessToken, folderId, change.DeviceId, change.Enabled, TimeSpan.FromSeconds(15), default))));
                    if (!IsCurrentTransferContext(context) || generation != _scopeScenarioGeneration || _scopeFolderId != folderId)
                        return;

                    // Changes that succeeded are logged even when others in the same batch failed.
                    foreach (var result in results.Where(result => result.Outcome == SubscriptionOutcome.Ok))
                    {
                        DiagLog.Ok("SCOPE", $"folder={_scopeFolderId} device={result.Change.DeviceId} enabled={result.Change.Enabled}");
                    }

                    // A device that cannot do full-folder sync causes the scope to be reloaded
                    // from the server, so the rows show what the server actually kept. This case
                    // is reported before the generic failure below.
                    var rejected = results.FirstOrDefault(result => result.Outcome == SubscriptionOutcome.DeviceCannotFullFolderSync);
                    if (rejected != null)
                    {
                        DiagLog.Fail("SCOPE", "subscribe", $"folder={_scopeFolderId} device={rejected.Change.DeviceId} cannot do full-folder sync", null);
                        await PopulateScopeAsync(apiBaseUrl, accessToken, folderId);
                        if (!IsCurrentTransferContext(context) || generation != _scopeScenarioGeneration || _scopeFolderId != folderId)
                            return;
                        SetFolderScopeStatus(Loc.T("Main_ScopeDeviceNoFolderSync"), true, true);
                        return;
                    }

                    // Any other non-Ok outcome leaves the overlay open with a generic error and
                    // skips the read-back.
                    if (results.Any(result => result.Outcome != SubscriptionOutcome.Ok))
                    {
                        SetFolderScopeStatus(Loc.T("Main_CouldNotUpdateDevice"), true, true);
                        return;
                    }

                    // The card is updated optimistically only if a snapshot is already cached; the
                    // server read-back that follows replaces it in either case.
                    if (_folderSubscriptionSnapshots.TryGetValue(folderId, out var cached))
                    {
                        var optimistic = FolderSubscriptionSnapshot.Apply(cached, changes);
                        StoreFolderSubscriptionSnapshot(folderId, optimistic);
                        ApplyFolderSubscriptionSnapshotToCard(folderId, optimistic);
                    }

                    var (outcome, subscriptions) = await client.GetSubscriptionsAsync(accessToken, folderId, TimeSpan.FromSeconds(15), default);
                    if (!IsCurrentTransferContext(context) || generation != _scopeScenarioGeneration || _scopeFolderId != folderId)
                        return;

                    if (outcome != SubscriptionOutcome.Ok || subscriptions == null)
                    {
                        SetFolderScopeStatus(Loc.T("Main_CouldNotLoadSubscriptions"), true, true);
                        return;
                    }

                    StoreFolderSubscriptionSnapshot(folderId, subscriptions);
                    ApplyFolderSubscriptionSnapshotToCard(folderId, subscriptions);

                    // The read-back is compared with what was sent; any change the server did not
                    // apply is reported instead of closing the overlay.
                    var unapplied = FolderScopeReadBack.FindUnapplied(changes, subscriptions);
                    if (unapplied.Count > 0)
                    {
                        await ReportUnappliedScopeChangesAsync(folderId, unapplied, apiBaseUrl, accessToken);
                        return;
                    }

                    // This device is found by an ordinal match between the server's device ids and
                    // the id of the row marked as this device.
                    var thisDevice = subscriptions.Devices.FirstOrDefault(device =>
                        _scopeDevices.Any(scope => scope.IsThisDevice && string.Equals(scope.DeviceId, device.DeviceId, StringComparison.Ordinal)));
                    if (thisDevice != null)
                    {
                        // The resting state follows this device's server-side flag: enabled means
                        // Synced, disabled means NotSyncedHere, kept over a restart.
                        PersistFolderRestingStateIfChanged(folderId, thisDevice.Enabled ? FolderSyncState.Synced : FolderSyncState.NotSyncedHere);
                        // Turned off here, the folder pauses on this device, its entry and path kept;
                        // turned on again, it resumes in place.
                        if (changes.Any(change => string.Equals(change.DeviceId, thisDevice.DeviceId, StringComparison.Ordinal)))
                        {
                            // The runner and the pause state are changed only when this save
                            // toggled this device, so saving other devices leaves a local pause
                            // untouched.
                            _folderRunner.SetSubscriptionDisabled(folderId, !thisDevice.Enabled);
                            SetFolderPaused(folderId, !thisDevice.Enabled);
                        }
                    }

                    // This runs whenever the server shows this device enabled, not only when it
                    // was just switched on.
                    if (subscriptions.Devices.Any(device => device.Enabled
                        && _scopeDevices.Any(scope => scope.IsThisDevice && string.Equals(scope.DeviceId, device.DeviceId, StringComparison.Ordinal))))
                    {
                        // If the opt-out cannot be cleared, the save stops before the folder is
                        // synced, with the overlay still open.
                        if (!_deviceFolderOptOuts.Forget(folderId))
                        {
                            SetFolderScopeStatus(Loc.T("Main_CouldNotUpdateDevice"), true, true);
                            return;
                        }

                        // Only this folder is passed, so the sync is limited to it.
                        await SynchronizeEnabledServerFoldersAsync(apiBaseUrl, accessToken, new HashSet<string>(StringComparer.Ordinal) { folderId });
                        // The folder id is not checked here, so the seeding below still runs if
                        // the overlay has moved on to another folder.
                        if (!IsCurrentTransferContext(context) || generation != _scopeScenarioGeneration)
                            return;

                        // Without a stored session, seeding is skipped but agents are still
                        // started.
                        var session = _auth.ReadAccountSession();
                        if (session != null)
                        {
                            // Access-parked folders are left out, as in the full pass below: seeding
                            // one would unpark it and start its agent against the relay's 403s.
                            SeedFoldersWithSession(session.AccessToken, session.AccessTokenExpiresAtUtc, session.RefreshToken, session.RefreshTokenExpiresAtUtc,
                                session.DeviceId, allowAccountLinkRehome: false, accountLinkRehomeFolderIds: null, serverUrl: session.ServerUrl,
                                scope: _folders.Where(folder => !_folderRunner.IsAccessParked(folder.FolderId)).ToArray());
                        }
                        // Null appears to widen the agent start beyond this folder, unlike the
                        // folder-specific call used for a new folder's add.
                        StartAgentsForDiscoveredFolders(accessToken, null);
                    }

                    RefreshFolderViewModels();
                    CloseFolderScopeOverlay();
                }
                finally
                {
                    // A null folder id means the overlay closed during this save, and its buttons
                    // are re-enabled for the next use.
                    if (IsCurrentTransferContext(context) && generation == _scopeScenarioGeneration
                        && (_scopeFolderId == folderId || _scopeFolderId == null))
                    {
                        FolderScopeDoneButton.IsEnabled = true;
                        FolderScopeCloseButton.IsEnabled = true;
                        FolderScopeSyncAllButton.IsEnabled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception's type name is logged; the status is shown only if the
                // overlay still belongs to this save.
                DiagLog.Warn("SCOPE", "Scope save interrupted (" + ex.GetType().Name + ").");
                if (IsCurrentTransferContext(context) && generation == _scopeScenarioGeneration && _scopeFolderId == folderId)
                {
                    SetFolderScopeStatus(Loc.T("FolderOperation_Failed"), true, true);
                }
            }
        }
        finally
        {
            // The operation is released before the states are reapplied, so the reapplied states
            // no longer include this save.
            folderOperation.Dispose();
            if (IsCurrentTransferContext(context))
            {
                ApplyFolderOperationStates();
            }
        }
    }
}
