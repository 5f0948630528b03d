using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Contacts &amp; Folders wiring. This partial owns the Contacts route and the
/// contact-scoped Folder surfaces, delegating domain work to ContactFolderProjectionClient
/// and MembershipMutationClient. The runtime switch is <see cref="FeatureFlags.Contacts"/>.
/// </summary>
public partial class MainWindow
{
    private void QaOpenSharePicker(string folderId, bool selectReader)
    {
        var store = _contactStore.Current;
        // First throws when no folder with this exact ordinal id is in the current snapshot.
        var row = store.Folders.First(f => string.Equals(f.FolderId, folderId, StringComparison.Ordinal));
        OpenMembershipPicker(
            new FolderContactPickerViewModel(row, store.Contacts),
            store.SnapshotRevision);
        if (selectReader)
        {
            MembershipPickerHost.SelectRole(FolderRole.Reader);
        }
    }

    private void QaCloseContactFolderOverlays()
    {
        CloseMembershipPicker();
        CloseFolderAccessDrawer();
        RemoveContactOverlay.IsVisible = false;
    }

    private static void ApplyFolderAccessFacts(FolderViewModel vm, FolderAccessItem folder)
    {
        vm.IsOwner = folder.IsOwner;
        // In this fixture path outgoing is the same as owned, and the pending invitation count is
        // always zero.
        vm.IsOutgoing = folder.IsOwner;
        vm.OwnerDisplayName = folder.OwnerDisplayName;
        ApplyProjectedFolderActionPolicy(vm, folder.IsOwner);
        vm.EnabledOwnDeviceCount = folder.EnabledOwnDeviceCount;
        vm.ActivePeopleCount = folder.People.Count(p => p.State == MembershipState.Active);
        vm.PendingPeopleCount = folder.People.Count(p => p.State == MembershipState.Pending);
        vm.PendingInvitationCount = 0;
        vm.PendingInviteeDisplayName =
            folder.People.FirstOrDefault(p => p.State == MembershipState.Pending)?.DisplayName
            ?? string.Empty;
        vm.OwnDeviceAvatars.Clear();
        foreach (var (deviceId, name, _) in Diagnostics.ContactFolderVisualFixture.OwnDevices(folder.FolderId))
        {
            vm.OwnDeviceAvatars.Add(FolderStackAvatarViewModel.For(deviceId, name));
        }

        vm.PeopleAvatars.Clear();
        foreach (var person in folder.People.Where(p => p.IsGranted))
        {
            var label = Diagnostics.ContactFolderVisualFixture.ContactNames.TryGetValue(
                person.ContactUserId,
                out var n)
                ? n
                : person.ContactUserId;
            vm.PeopleAvatars.Add(FolderStackAvatarViewModel.For(person.ContactUserId, label));
        }

        // A non-owner's stack is replaced by the owner alone, discarding the granted-people
        // avatars added above.
        if (!folder.IsOwner)
        {
            vm.PeopleAvatars.Clear();
            vm.PeopleAvatars.Add(
                FolderStackAvatarViewModel.For(folder.OwnerUserId, folder.OwnerDisplayName));
        }
    }

    /// <summary>
    /// Builds the People route host. The route has two backings: the
    /// unscoped account-wide <see cref="ContactBookView"/> (rebuilt from the single
    /// account snapshot) and the folder-scoped <see cref="ContactsView"/>.
    /// </summary>
    private Control BuildContactSurfaces()
    {
        _contactBookView = new ContactBookView();
        _contactBookView.ShareWithContactRequested += ContactBookShareWithContactRequested;
        _contactBookView.SendFileToContactRequested += (_, contactUserId) =>
        {
            _manualSendView?.PrepareContactNavigation(contactUserId);
            Shell.NavigateTo(SendRoute);
        };
        _contactBookView.SecurityReviewRequested += async (_, contactUserId) =>
            await RefreshContactClipboardSecurityAsync(
                contactUserId,
                showErrors: true,
                origin: VellaTor.Launcher.Cross.Services.ContactSecurityReviewOrigin.Clipboard,
                allowWhenUnavailable: true);
        _contactBookView.RemoveContactRequested += ContactBookRemoveContactRequested;
        _contactBookView.NicknameRequested += NicknameRequestedFromContactsView;
        _contactBookView.BlockContactRequested += async (_, card) => await SetContactBlockedAsync(card, true);
        _contactBookView.UnblockContactRequested += async (_, card) => await SetContactBlockedAsync(card, false);
        _contactBookView.FolderAccessRequested += ContactBookFolderAccessRequested;
        _contactBookView.SentInvitationAccessRequested += async (_, folderId) =>
        {
            Shell.NavigateTo("folders");
            await OpenFolderAccessDrawerAsync(folderId, null, null, true);
        };
        _contactBookView.ParticipantHolderAccessRequested += ContactBookParticipantHolderAccessRequested;
        _contactBookView.AcceptFolderInvitationRequested += ContactBookAcceptInvitationRequested;
        _contactBookView.DeclineFolderInvitationRequested += ContactBookDeclineInvitationRequested;
        _contactBookView.AddContactRequested += (_, _) => OpenInviteOverlayForFolder(null, true);
        _contactBookView.RetryLoadRequested += async (_, _) => await PollContactProjectionAsync();

        // Collaborator usage and limits come from the plan; re-render when it changes.
        PlanStateChanged += _ => RenderContactBook();

        _peopleRouteHost = new Panel();
        _peopleRouteHost.Children.Add(_contactBookView);
        _peopleRouteHost.Children.Add(_contactsView);
        // The route opens on the account-wide book with the folder-scoped view hidden.
        ShowAccountWideContacts();
        return _peopleRouteHost;
    }

    /// <summary>
    /// Binds the projection and membership-mutation clients once per process. Deliberately
    /// independent of any inbox or startup connect flow: the Contacts projection is
    /// account-scoped and must not depend on the device-bound inbox/live session.
    /// </summary>
    private void InitializeContactClients()
    {
        // Runs once per process: later calls, and any call while the contacts flag is off, return
        // without binding again.
        if (!FeatureFlags.Contacts || _contactSurfacesReady)
        {
            return;
        }
        _contactProjection = new ContactFolderProjectionClient(
            _contactStore,
            ResolveContactAccountTokenForRelayAsync,
            BuildAccountBearerClient,
            ResolveLocalPathForFolder,
            AppendLog);
        _membershipMutations = new MembershipMutationClient(
            ResolveContactAccountTokenForRelayAsync,
            BuildAccountBearerClient,
            AppendLog);
        // Changed can fire off the UI thread; every surface update is posted to the UI dispatcher.
        _contactStore.Changed += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            var grantSignature = ParticipantGrantSignature(_contactStore.Current.Folders);
            // Participant invites and every manager's grant both change owner-device
            // capacity server-side; reload Relay usage only on genuine change.
            if (_lastParticipantGrantSignature is not null &&
                !string.Equals(grantSignature, _lastParticipantGrantSignature, StringComparison.Ordinal))
            {
                // Fire-and-forget: the handler does not await the usage reload.
                _ = RefreshParticipantCapacityAsync();
            }

            // The baseline updates on every snapshot, so one grant change triggers exactly one
            // usage reload.
            _lastParticipantGrantSignature = grantSignature;
            RenderPendingInvitationSurfaces();
            AnnounceNewFolderInvitations();
            // An open Remove-confirm surface must re-render off the fresh
            // ownership snapshot — the manager must never act on a stale ownership read.
            if (RemoveFolderOverlay.IsVisible && !string.IsNullOrWhiteSpace(_pendingRemoveFolderId))
            {
                UpdateRemoveFolderOwnershipControls(_pendingRemoveFolderId);
            }
            // The delete-by-name phase lists what the deletion affects; a live
            // snapshot change rewrites that listing, so the Delete step must never
            // stay armed off the stale listing captured at open time. The phase is
            // closed, its pending state and name box cleared, and the user told.
            if (RemoveFolderConfirmDeleteOverlay.IsVisible)
            {
                RemoveFolderConfirmDeleteOverlay.IsVisible = false;
                _pendingRemoveFolderId = null;
                _pendingFolderWideConfirmation = null;
                RemoveFolderDeleteNameTextBox.Text = string.Empty;
                ShowToast(
                    Loc.T("Main_ToastTitle_Folders"),
                    Loc.T("Main_RemoveFolder_ImpactChanged"));
            }
        });
        _contactSurfacesReady = true;
    }

    /// <summary>
    /// Relay contact reads authorize a per-device Session bound to the launcher's
    /// device key, separate from the Folder EncKey. Resolve it against the account's
    /// configured server rather than trusting whichever folder was searched last —
    /// those only agree when a folder belongs to that same server, which is not
    /// guaranteed (e.g. a test-account Folder while the account points at a
    /// different self-hosted server).
    /// </summary>
    private Task<string?> ResolveContactAccountTokenForRelayAsync(string serverUrl)
        => _auth.ResolveFreshAccountAccessTokenAsync(
            serverUrl,
            BuildSessionCandidateFolders());

    /// <summary>
    /// The per-Folder-Session-first, account-fallback selection is
    /// <see cref="FolderAccessCredentialResolver"/>: a Folder-targeted route must
    /// present that Folder's own Session, and the account credential keeps
    /// serving a Folder while its Session initializes.
    /// </summary>
    private Task<string?> ResolveFolderAccessTokenAsync(string folderId, string serverUrl)
        => FolderAccessCredentialResolver.ResolveAsync(
            folderId,
            () => ResolveContactAccountTokenForRelayAsync(serverUrl!),
            folder => GetAccessTokenForFolder(folder, serverUrl!));

    /// <summary>
    /// Local path of a Folder known on this device, or empty when it is not held here.
    /// </summary>
    private string ResolveLocalPathForFolder(string folderId)
        => _folders.FirstOrDefault(f => string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase))
               ?.LocalPath
           ?? string.Empty;

    private string ResolveContactApiServerUrl()
    {
        // Trailing slashes are trimmed so the same host always resolves to one API base URL; a
        // blank box yields empty, which callers treat as no server.
        var raw = (ServerUrlTextBox?.Text ?? string.Empty).Trim().TrimEnd('/');
        return string.IsNullOrWhiteSpace(raw)
            ? string.Empty
            : VellaTor.Launcher.Cross.Services.RelayEndpointResolver.ResolveApiBaseUrl(raw);
    }

    private void ShowAccountWideContacts()
    {
        // The folder scope is cleared even if the views have not been built yet.
        _contactsFolderId = null;
        if (_contactBookView is not null)
        {
            _contactBookView.IsVisible = true;
            RenderContactBook();
        }
        if (_contactsView is not null)
        {
            _contactsView.IsVisible = false;
        }
    }

    private void ShowFolderScopedContacts(string folderId)
    {
        _contactsFolderId = folderId;
        if (_contactBookView is not null)
        {
            _contactBookView.IsVisible = false;
        }
        if (_contactsView is not null)
        {
            _contactsView.IsVisible = true;
        }
    }

    /// <summary>
    /// Refreshes the account Contacts projection directly from its owning API host.
    /// Request ownership and stale-reader guards live in
    /// <see cref="ContactFolderProjectionClient"/>; this wrapper keeps launcher callers
    /// in one place and never resolves account authority from a sibling Folder in
    /// MainWindow. <paramref name="refreshOutgoingInvitations"/> lets
    /// membership-mutation callers skip the outgoing-invitation re-listing their
    /// own confirmed mutation makes immediately redundant; the poll, Check for
    /// Chatter, and reconnect paths keep it so admin changes made from another
    /// own device still reach this device's pending surfaces.
    /// </summary>
    /// <param name="reloadLocal">Repaint the contact book from the stored snapshot before the fetch.</param>
    /// <param name="immediate">Same as reloadLocal: show what is stored now, not after the round trip.</param>
    /// <param name="force">Repaint after the fetch even when the snapshot came back unchanged.</param>
    /// <param name="forceViewMigration">Same repaint, for callers whose change moved rows between views.</param>
    private async Task<bool> RefreshContactProjectionAsync(bool refreshOutgoingInvitations = true,
        bool force = false, bool forceViewMigration = false, bool immediate = false, bool reloadLocal = false)
    {
        if ((reloadLocal || immediate) && !_isClosing)
        {
            RenderContactBook();
        }
        if (_qaVisualFixtureActive)
        {
            // QA performs no network; retained relay data would replace this run's controlled cohort.
            return false;
        }
        if (_contactProjection is null)
        {
            return false;
        }

        // Ownership is the configured account API host for this Contacts generation only.
        var serverUrl = ResolveContactApiServerUrl();
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            return false;
        }

        // The generation is captured before the first await so every later check compares against
        // the account that started this refresh.
        var accountGeneration = _accountGeneration.Capture();
        var refreshed = await _contactProjection
            .RefreshAsync(serverUrl)
            .ConfigureAwait(true);
        // A refresh that finishes after an account switch or during shutdown is dropped here,
        // before the outgoing-invitation reload can run against the new account's state.
        if (_isClosing || !_accountGeneration.IsCurrent(accountGeneration))
        {
            return false;
        }
        if (refreshOutgoingInvitations)
        {
            await RefreshOutgoingInvitationsAsync(accountGeneration).ConfigureAwait(true);
        }

        // Generation and closing are checked again because the outgoing-invitation await can span
        // an account switch; true means the projection read succeeded and is still current.
        var current = refreshed && !_isClosing && _accountGeneration.IsCurrent(accountGeneration);
        if (current && (force || forceViewMigration))
        {
            RenderContactBook();
        }
        return current;
    }

    /// <summary>
    /// Reloads Relay usage after a change that moves own-device Folder capacity.
    /// </summary>
    private Task RefreshParticipantCapacityAsync()
        => RefreshRelayUsageAsync();

    /// <summary>
    /// A signature of every manager Folder's granted participants — folder,
    /// person and state. Compared between snapshots to trigger a usage refresh
    /// on confirmed grant changes without reloading Relay usage on every
    /// steady-state poll.
    /// </summary>
    internal static string ParticipantGrantSignature(
        IReadOnlyList<FolderAccessItem> folders)
        => string.Join(
            '\n',
            folders
                .Where(folder => folder.IsOwner)
                .SelectMany(
                    folder => folder.People
                        .Where(person => !person.IsFolderOwner && person.IsGranted)
                        .Select(person =>
                            folder.FolderId + "|" +
                            person.ContactUserId + "|" +
                            person.State.ToString()))
                .Order(StringComparer.Ordinal));

    /// <summary>
    /// One full account projection refresh, outgoing invitations included, for the
    /// poll and retry paths.
    /// </summary>
    private async Task PollContactProjectionAsync()
    {
        try
        {
            await RefreshContactProjectionAsync(refreshOutgoingInvitations: true).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Fire-and-forget poll tick: an escaping fault (malformed payload shape,
            // programming error) must degrade quietly instead of surfacing as an
            // app-level unhandled exception a persistent failure cause would turn
            // into one per poll cycle.
            Telemetry.CaptureNotice(
                "[contacts] account projection poll threw: " + ex.GetType().Name,
                "contacts",
                "projection-poll-" + ex.GetType().Name);
        }
    }

    private void AnnounceNewFolderInvitations()
    {
        // A degraded read must not announce invitation rows whose identity it
        // cannot validate, so only a fresh snapshot drives the attention badge
        // and the announcement.
        if (_contactStore.Health != ContactSnapshotHealth.Fresh)
        {
            return;
        }
        var incoming = _contactStore.Current.IncomingFolderInvitations;
        // A null invitation list counts as empty, which lets the badge clear.
        ApplyInvitationAttention(incoming?.Select(f => f.FolderId) ?? Enumerable.Empty<string>());
        // Account-isolation fixtures inject synthetic contacts/invitations; they must not
        // steal the one process-wide claim meant for the real new-install account.
        if (_qaVisualFixtureActive)
        {
            return;
        }

        var newInvitations = (incoming ?? Array.Empty<FolderAccessItem>())
            // The per-account persisted claim is what makes the announcement
            // once-EVER per account (invitation/<FolderId>); restart / logout /
            // account switch no longer re-announce still-pending invitations.
            .Where(invite => ClaimAttentionAnnouncement("invitation", invite.FolderId))
            .ToList();
        if (newInvitations.Count == 0)
        {
            return;
        }

        var body = VellaTor.Launcher.Cross.Services.FolderInvitationToast.Body(
            newInvitations, _contactStore.Current.Contacts);
        ShowNotificationCard(
            NotificationCategory.FolderInvitation,
            Loc.T("Notify_FolderInvitation_Title"),
            body,
            newInvitations.Count);
    }

    private void RenderContactBook()
    {
        // The Send view's contacts and the transfers rows' sender names read the contact
        // directory, which the People view need not have been opened for.
        RefreshContactSendTargets(_contactStore.Current.Contacts);
        if (_contactBookView is null)
        {
            // The folder rows read the snapshot too, before the People view was ever opened.
            ApplyProjectionToFolderRows();
            return;
        }
        var store = _contactStore.Current;
        // The display list overlays parked local staging, while the store snapshot itself stays
        // unchanged for later renders.
        var displayStore = OverlayPendingLocalActivations(
            store.Folders,
            PendingFolderStagingStore.All());
        _contactBookView.Load(
            store.Contacts,
            _contactStore.Health,
            _contactStore.LastErrorCode,
            displayStore,
            _planState?.Usage.ActiveCollaborators ?? -1,
            _planState?.Limits.ActiveCollaborators ?? -1,
            _contactSendCapability ?? false,
            _contactClipboardCapability ?? false,
            _contactStore.HasEverLoaded);
        RenderSentInvitations(store);
        ApplyProjectionSnapshotToFolderRows(store);
        ApplyFolderOperationStates();
        RefreshOwnProfileName();
    }

    /// <summary>
    /// Display state for Folders whose local staging is still parked. Durable
    /// source-device staging is local app evidence, so an already-projected active
    /// Collaborator is shown as pending while its Folder wrap is prepared. The
    /// projection snapshot itself is not mutated.
    /// </summary>
    internal static IReadOnlyList<FolderAccessItem> OverlayPendingLocalActivations(
        IReadOnlyList<FolderAccessItem> folders,
        IReadOnlyList<PendingFolderStagingRecord> parked)
    {
        // With nothing projected or nothing parked, the same list instance is returned unchanged.
        if (folders.Count == 0 || parked.Count == 0)
        {
            return folders;
        }

        var parkedIds = parked
            .Select(item => item.FolderId)
            .Where(folderId => !string.IsNullOrWhiteSpace(folderId))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return folders
            .Select(folder => !parkedIds.Contains(folder.FolderId) || folder.IsOwner
                ? folder
                : folder with { MyState = MembershipState.Pending })
            .ToList();
    }

    /// <summary>
    /// Keeps the Folder row counts and avatars in step with the same account
    /// projection snapshot the Contacts surface renders.
    /// </summary>
    private void ApplyProjectionToFolderRows()
    {
        ApplyProjectionSnapshotToFolderRows(_contactStore.Current);
    }

    private void ApplyProjectionSnapshotToFolderRows(Services.ContactFolderSnapshot store)
    {
        // The scope returned by Begin stays open until this method returns, including the early
        // return on an empty projection.
        using var folderStateRefresh = FolderStateRefresh.Begin();
        // Projection-only rows are not in _folderViewModels; refresh them separately.
        RefreshProjectionOnlyFolderRows();

        var projected = store.Folders;
        if (projected.Count == 0)
        {
            return;
        }

        foreach (var folder in projected)
        {
            // Folder ids are matched case-insensitively, the same way as in the local path lookup.
            var row = _folderViewModels.FirstOrDefault(
                f => string.Equals(f.FolderId, folder.FolderId, StringComparison.OrdinalIgnoreCase));
            if (row is null)
            {
                // The session list no longer shows this folder; the snapshot's
                // state still reaches the Contacts surface.
                continue;
            }
            row.IsOwner = folder.IsOwner;
            row.OwnerDisplayName = ContactDisplayLabel.ForAccount(
                store.Contacts,
                folder.OwnerUserId,
                folder.OwnerDisplayName);
            row.MyRole = folder.MyRole;
            row.EnabledOwnDeviceCount = folder.EnabledOwnDeviceCount;
            // A folder the relay lists keeps its access management (Manage access, Share, Rename)
            // until its access ends here.
            row.CanManageAccess = !row.AccessEnded;
            ApplyProjectedFolderActionPolicy(row, folder.IsOwner);
            row.ActivePeopleCount = folder.People.Count(p => p.State == MembershipState.Active);
            var pendingInvitations = _outgoingInvitations.Read(folder.FolderId);
            var pending = PendingFolderInvitations.For(
                folder,
                pendingInvitations.Items);
            row.PendingPeopleCount = pending.MembershipCount;
            row.PendingInvitationCount = pending.InvitationCount;
            // Unknown means no proven pending list. A non-owner has no pending
            // surface.
            row.PendingInvitationsKnown = !folder.IsOwner ||
                pendingInvitations.Known ||
                _qaVisualFixtureActive;
            row.PendingInvitationsStale = folder.IsOwner &&
                (pendingInvitations.Stale ||
                 _contactStore.Health == ContactSnapshotHealth.StaleWithError);
            row.IsShared = FolderSharedness.FromProjection(folder.IsOwner, row.ActivePeopleCount);
            // ToDictionary throws on a duplicate ContactUserId under ordinal comparison. The map
            // is rebuilt for each folder in the loop.
            var labels = store.Contacts.ToDictionary(
                contact => contact.ContactUserId,
                contact => contact.DisplayLabel,
                StringComparer.Ordinal);
            row.PendingInviteeDisplayName = pending.FirstDisplayName(labels);
            // Avatars are cleared and rebuilt on every pass, so repeated snapshots never stack
            // duplicates.
            row.PeopleAvatars.Clear();

            // Stack order comes from the projection's People order. A non-owner's
            // stack is the owner alone.
            if (folder.IsOwner)
            {
                foreach (var person in folder.People.Where(p => p.IsGranted))
                {
                    var label = labels.TryGetValue(person.ContactUserId, out var l)
                        ? l
                        : person.ContactUserId;
                    row.PeopleAvatars.Add(
                        FolderStackAvatarViewModel.For(person.ContactUserId, label));
                }
            }
            else
            {
                row.PeopleAvatars.Add(FolderStackAvatarViewModel.For(
                    folder.OwnerUserId,
                    row.OwnerDisplayName));
            }
        }
        // The member filter is reapplied once after all rows are updated, and it is skipped when
        // the projection has no folders.
        _folderMembersView?.ReapplyFilter();
    }

    /// <summary>
    /// Account context changed: retires every account-scoped operation and surface
    /// and advances the account generation, so no previous-account response or
    /// snapshot can write into the next account.
    /// </summary>
    private void AdvanceAccountGeneration()
    {
        _folderScans.Clear();
        foreach (var transfer in _transferViewModels)
        {
            transfer.RetireClipboardHistoryActions();
        }
        // A removed Agent window must not keep an in-flight dequeue/write alive
        // into the next account. Invalidate it before the generation advances so
        // the discarded operation is recognized and closes its own reader.
        _agentUiAdmission?.Reset(closeServer: false);
        _agentUiRuns.Clear();
        _rootBindingRefusals.Clear();
        _rootBindingRetiredRefusalRuns.Clear();
        _agentUiStatusOrderingBeforeGap.Clear();
        // Retire a settings write still queued from the outgoing account before it
        // can land as that account's own file.
        _clipboardFlagWrites.Reset();

        // Pending-join polling stops first so no in-flight result can be written
        // after the generation advances, and the resume record for the outgoing
        // account is dropped.
        _pendingJoinPollingOwner.Cancel();
        _volatilePendingJoin = null;
        PendingJoinStore.Clear();

        // Received-folder saves, uploads, sends and renames of the outgoing
        // account stop here.
        Interlocked.Increment(ref _receivedFolderLifecycleGeneration);
        _receivedFolderSaveCoordinator?.AdvanceLifecycle();
        _shareLinkCoordinator?.CancelUpload();
        _fileSendCoordinator?.Cancel();
        _fileSendCoordinator?.ResetForAccountChange();
        ResetManualUploadProgress();
        ResetShareUploadUi();
        ReleaseSingleCollectionForAccountChange();
        _outgoingInvitations.Reset();
        _folderRenameOperations.Close();
        _pendingRenameFolderId = null;
        if (RenameFolderOverlay is not null)
        {
            RenameFolderOverlay.IsVisible = false;
        }

        // Settings writes drain and the custody-park wait is dropped before the
        // account generation advances.
        DrainSettingsWritesForLifecycle();
        DropCustodyParkSurvivorWait();
        // The generation advances only after polling, uploads, sends and settings writes of the
        // outgoing account are cancelled or drained, so none of them can finish under the new
        // generation.
        _accountGeneration.Advance();
        // Reset runs a second time after the advance so admission opened between the first reset
        // and the advance is also invalidated for the new generation.
        _agentUiAdmission?.Reset(closeServer: false);

        CloseRenameFolderOverlayClicked(null, new RoutedEventArgs());
        _renameInFlight = false;
        // The snapshot diff is per-account: the next account's restored folders
        // arrive fresh.
        _folderSubscriptionSnapshots.Clear();
        _folderKeyOfferWatch.Reset();
        AdvanceFolderE2eLifecycle();

        // An in-flight composed batch must not linger into the next account.
        _manualSendView?.AbandonBatchForegroundForAccountChange();

        // Cancel pending membership accepts of the outgoing account.
        var cancellation = _membershipAcceptCancellation;
        // The replacement source is installed before the old one is cancelled, so a continuation
        // that runs on cancellation and reads the field sees the new account's token, never the
        // disposed one.
        _membershipAcceptCancellation = new CancellationTokenSource();
        cancellation.Cancel();
        cancellation.Dispose();

        _syncCheck?.SuspendAccountWork();
        ClearSyncCheckProofs();

        // Account-scoped commands must stop before the account they are pinned to
        // is cleared.
        CancelContactOfferActionsForContextChange();
        // Contact work is cancelled after the generation advances, and it ends with a render and a
        // transfer reload that read the reset store and the new generation.
        CancelContactWorkForAccountChange();

        // Plan and identity state belong to the outgoing account.
        _planState = null;
        if (_manualSendView is not null)
        {
            _manualSendView.DailySendCap = null;
        }
        _settingsView?.ResetIdentityForAccountSwitch();
        ResetOwnDeviceKeyApprovalForAccountChange();
    }

    /// <summary>
    /// Releases every account-scoped Contacts/Folder surface when the account
    /// context changes: in-flight projection and membership work is cancelled, and
    /// the store, drawers and member lists are reset to a neutral state.
    /// </summary>
    private void CancelContactWorkForAccountChange()
    {
        // Any in-flight read/apply or membership mutation is voided before the
        // new account's snapshot is requested, so a stale response cannot write
        // into this account's Contact store or Folder rows.
        _contactProjection?.CancelInFlight();
        _membershipMutations?.CancelInFlight();

        foreach (var folderVm in _folderViewModels)
        {
            folderVm.ClearAccountProjection();
        }
        _folderMembersView?.ReapplyFilter();
        _contactStore.ResetForAccountChange();
        _lastParticipantGrantSignature = null;
        RenderContactBook();
        CloseMembershipPicker();
        CloseFolderAccessDrawer();
        MembershipPickerHost.SetSubmitting(false);
        FolderAccessDrawerHost.SetSubmitting(false);
        _memberViewModels.Clear();
        _pendingMemberViewModels.Clear();
        _pendingInviteViewModels.Clear();
        _contactsLoadedFolderId = null;
        CancelContactClipboardLifecycleForAccountChange();
        // Transfers are cleared after the contact store is reset, so offers reloaded afterwards
        // come from the empty state.
        ClearAccountScopedTransfersForAccountChange();
    }

    /// <summary>
    /// Clears transfer queue, history rows and attention when the local account
    /// context ends. Server transfers belong to the retiring account; only the new
    /// account's refresh may reconstruct them.
    /// </summary>
    private void ClearAccountScopedTransfersForAccountChange()
    {
        // The process-wide transfer queue backs the one shared Transfers screen:
        // forget the retiring account's in-memory queue first.
        _transferQueue?.ResetForAccountChange();

        // Offers and incoming transfers are emptied before the history rows are retired and
        // cleared.
        _contactOffers.Clear();
        _incomingTransfers.Clear();
        foreach (var transfer in _transferViewModels)
        {
            // Either associated route can resolve after the list snapshot; write only
            // its retired operation, never the new account's row at the reused index.
            transfer.RetireClipboardHistoryActions();
        }
        _transferViewModels.Clear();
        ResetAccountAttention();
        if (IncomingEmptyText is not null)
        {
            IncomingEmptyText.IsVisible = true;
        }

        ResetTransferSourceHealthForAccountChange();

        LoadAllContactOffers();
        _transfersView?.ResetSettledForAccountChange();
        _transfersView?.LoadTransfers(_transferViewModels);
        _manualSendView?.LoadRecentSends(_transferViewModels);
        // The screen shows Loading until the new account's refresh rebuilds its transfers.
        _transfersView?.SetScreenState(Cross.State.TransfersState.Loading);
    }
}
