/*
 * Builds the main window. The constructor creates the services, stores and hosted sub-views that
 * the other MainWindow pieces read from fields, and registers each shell route with a lazily built
 * page. It then hooks telemetry, timers, culture changes and window lifetime, runs the Initialize
 * and Wire steps, loads settings and shows the current route. Long work waits for Opened: timers
 * start, UI state is restored, persisted sync resumes and transfers load. ViewControl resolves
 * named controls across the hosted views, so the other pieces use them like window fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VellaTor.Core;
using VellaTor.Core.Accounts;
using VellaTor.Core.Auth;
using VellaTor.Core.Cleanup;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Conflicts;
using VellaTor.Core.Contact;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;
using VellaTor.Core.Devices;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Email;
using VellaTor.Core.Errors;
using VellaTor.Core.Folders;
using VellaTor.Core.Invites;
using VellaTor.Core.Localization;
using VellaTor.Core.Logging;
using VellaTor.Core.Monetization;
using VellaTor.Core.NetworkFallback;
using VellaTor.Core.Operations;
using VellaTor.Core.Paths;
using VellaTor.Core.Push;
using VellaTor.Core.Queue;
using VellaTor.Core.Quota;
using VellaTor.Core.RemoteAccess;
using VellaTor.Core.Resilience;
using VellaTor.Core.Startup;
using VellaTor.Core.Status;
using VellaTor.Core.Storage;
using VellaTor.Core.Sync;
using VellaTor.Core.Transfers;
using VellaTor.Core.Trash;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.Services.ContactSecurity;
using VellaTor.Launcher.Cross.Services.RemoteDesktop;
using VellaTor.Launcher.Cross.Services.ShellActions;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the window: the services and sub-views the fields hold, the shell routes, the UI
    /// timers, and the event wiring the handlers in the other MainWindow pieces expect.
    /// <paramref name="healthCheckAsync"/> probes a relay (tests pass a fake);
    /// <paramref name="settingsService"/> defaults to the one the service locator holds.
    /// </summary>
    internal MainWindow(
        Func<string, TimeSpan, Task<ServerHealthCheckResult>> healthCheckAsync,
        ISettingsService? settingsService)
    {
        // A null probe fails construction at once, so later code can call HealthCheckAsync without
        // checking.
        HealthCheckAsync = healthCheckAsync ?? throw new ArgumentNullException(nameof(healthCheckAsync));
        // The order of preference is the given service, then the one registered in the locator,
        // then a new SettingsService.
        _settingsService = settingsService
            ?? ServiceLocator.GetOptional<ISettingsService>()
            ?? new SettingsService();
        // This one gate instance is handed to the share-link coordinator, the sync check, agent UI
        // admission and batch polling below, and IsPublicationBindingCurrent captures it.
        _accountGeneration = new AccountGenerationGate();
        // The auth service uses the same settings instance as everything else built here.
        _auth = new AuthTokenService(_settingsService);
        _windowServiceRegistrations = new List<IDisposable>();

        // Must run before the lines below touch Shell or any other named window control.
        InitializeComponent();

        // Sub-views hosted by the shell routes.
        _dashboard = new SyncDashboardView();
        _settingsView = new SettingsView();
        _manualSendView = new ManualSendView();
        _devicesView = new DevicesView();
        _transfersView = new TransfersView();
        _folderMembersView = new FolderMembersView();
        _contactsView = new ContactsView();
        _contactStore = new ContactFolderSnapshotStore();
        // The home page lists the window's folder rows (its row template binds to each row).
        _dashboard.FindControl<ItemsControl>("FoldersList")!.ItemsSource = _folderViewModels;
        // The dashboard's log list shows the window's visible log entries.
        _dashboard.FindControl<ListBox>("LogsList")!.ItemsSource = _visibleLogEntries;
        FolderScopeDeviceList.ItemsSource = _scopeDevices;
        ManageRelayLinksList.ItemsSource = _manageRelayLinks;
        // Each page's builder is wrapped in Lazy, so its content is built the first time the Lazy
        // is read and then reused.
        Shell.RegisterRoute(HomeRoute, new Lazy<Control>(DashboardViewContent));
        Shell.RegisterRoute(SendRoute, new Lazy<Control>(SendViewContent));
        Shell.RegisterRoute(TransfersRoute, new Lazy<Control>(TransfersViewContent));
        Shell.RegisterRoute(FoldersRoute, new Lazy<Control>(FoldersViewContent));
        Shell.RegisterRoute(ContactsRoute, new Lazy<Control>(BuildContactSurfaces));
        Shell.RegisterRoute(DevicesRoute, new Lazy<Control>(DevicesViewContent));
        Shell.RegisterRoute(SettingsRoute, new Lazy<Control>(SettingsViewContent));
        Shell.RouteChanged += ShellRouteChanged;

        // Services the window owns for its lifetime.
        _folderRunner = new FolderRunnerService();
        // Agent UI events from the folder runner enter the window through HandleAgentEvent.
        _folderRunner.UiEventEmitted += HandleAgentEvent;
        // When a folder's lock becomes available, StartExactFolderAgentIfSelected gets the chance
        // to start that folder's agent.
        _folderRunner.FolderLockAvailable += StartExactFolderAgentIfSelected;
        _remoteAccess = new RemoteAccessService();
        _remoteAccess.TunnelClosed += RemoteTunnelClosed;
        _remoteAccess.TunnelStateChanged += RemoteTunnelStateChanged;
        _agentSupervisor = new AgentSupervisorPolicy();
        // The coordinator resolves bearer tokens, clients and account sessions through the
        // window's methods. It records each completed link locally through the callback.
        _shareLinkCoordinator = new ShareLinkCoordinator(
            ResolveAccountBearerAsync,
            BuildAccountBearerClient,
            resolveAccountSession: ResolveCandidateAccountSessionAsync,
            accountGenerationGate: _accountGeneration,
            persistCompletedLink: Callbacks.Instance.RecordShareLinkLocally);
        _syncCheck = new SyncCheckService(_auth, AppendLog);
        // Rounds this device starts or answers report the window's folder rows.
        _syncCheck.FolderSnapshotProvider = BuildSyncCheckFolderInputs;
        // The folder snapshot provider and the gate are set before either start call, so both are
        // in place for the first round.
        _syncCheck.BindAccountGeneration(_accountGeneration);
        _syncCheck.StartParticipation();
        _syncCheck.StartAutomaticRounds();
        // The single-collection send: its runner, its durable store and the send view's File tab.
        _singleCollectionController = new SingleCollectionController();
        _collectionStore = new CollectionStore();
        // Takes the send view, so the send view must be created above this line.
        _fileTabController = new FileTabController(_manualSendView);

        // Stores and services the other pieces read from the first event on.
        _settingsPath = LauncherRuntimeOptions.GetVellaTorPath("launcher-settings.json");
        // Account settings and general settings are the same service instance.
        _accountSettingsService = _settingsService;
        _themeService = new ThemeService();
        _shareLinkLocalStore = new ShareLinkLocalStore();
        _contactSecurity = new AccountSecuritySnapshot(AccountSecurityState.Normal);
        _receivedContactBatchStore = new ReceivedContactBatchStore();
        // The cache is given ContactSecurityStore.Create as its factory.
        _contactClipboardSecurityStore = new ContactSecurityStoreCache(ContactSecurityStore.Create);
        _folderOperations = new FolderOperationCoordinator(FolderDeletionJournal.CreateDefault());
        _remoteDesktopViewers = new ProcessRemoteDesktopViewerLauncher();
        // _status is the send view's progress text, the same name that SendStatusText looks up.
        _status = _manualSendView.FindControl<TextBlock>("SendProgressText")!;
        // The last callback rebuilds the roster from the cache: it empties the list and clears the
        // seeded flag before reseeding.
        _deviceCatalog = new WindowDeviceCatalog(
            _devices,
            () => _deviceId,
            RefreshDevicesAsync,
            () =>
            {
                _devices.Clear();
                _deviceRosterSeeded = false;
                SeedDeviceRosterFromCache();
            });
        _backupNudgeDataProbe = new BackupNudgeDataProbeCoordinator(
            Callbacks.Instance.ProbeBackupNudge,
            Callbacks.Instance.PostToUiThread);
        // ??= keeps a key store already on the field and creates one only when the field is null.
        _folderKeyStore ??= FolderKeyStore.Create();
        _clipboardSync = new ClipboardSyncService(
            _settingsService,
            _auth,
            _folderKeyStore,
            () => Clipboard,
            AppendLog,
            // The service raises its toasts from its background reads too.
            (title, message) => Dispatcher.UIThread.Post(() => ShowToast(title, message)),
            (title, message) => Dispatcher.UIThread.Post(() => ShowClipboardArrivalToast(title, message)),
            (healthy, detailKey) => Dispatcher.UIThread.Post(() =>
            {
                // Relay health posts that arrive after closing has begun are dropped.
                if (!_isClosing)
                    Shell.SetRelayHealthStatus(healthy, detailKey is null ? null : () => Loc.T(detailKey));
            }),
            () => Dispatcher.UIThread.Post(() => SetSessionExpiredBannerVisible(true)));
        // ClipboardSyncOnLinkChanged runs whenever the clipboard sync's registration-stopped state
        // changes.
        _clipboardSync.RegistrationStoppedChanged += ClipboardSyncOnLinkChanged;
        // The probe reads the live account session and posts its UI actions to the UI thread.
        _accountSessionUiProbe = new AccountSessionUiProbe(
            () => _auth.HasLiveAccountSession(),
            action => Dispatcher.UIThread.Post(action));
        // Admission gets four things: a UI-thread poster, ConsumeAgentUiEvent as the consumer, the
        // gate's IsCurrent check, and OnAgentUiControlOverflow for overflow.
        _agentUiAdmission = new AgentUiAdmission(
            action => Dispatcher.UIThread.Post(action),
            ConsumeAgentUiEvent,
            _accountGeneration.IsCurrent,
            OnAgentUiControlOverflow);
        // With no raw settings loaded, this returns false without saving. Otherwise it saves and
        // reports success only if ReceivedFolder reads back equal, compared ordinally.
        _receivedFolderSaveCoordinator = new ReceivedFolderSaveCoordinator(async receivedFolder =>
        {
            var raw = _settingsService.Raw;
            if (raw is null)
                return false;
            // PreserveCommitted receives both the edited copy and the current Raw.
            await _settingsService.SaveRawAsync(ImmediateSettingChange.PreserveCommitted(raw with { ReceivedFolder = receivedFolder }, _settingsService.Raw));
            return string.Equals(_settingsService.Raw?.ReceivedFolder, receivedFolder, StringComparison.Ordinal);
        });
        // A missing backend registration is passed as an empty string rather than null.
        _persistClipboardForClose = window => WindowsClipboardPersistence.TryPersistOwnedClipboard(
            window.Clipboard,
            WindowsClipboardPersistence.GetRegisteredBackend(Application.Current) ?? string.Empty,
            window.TryGetPlatformHandle());

        // The macOS keychain partition work; each Mac* service keeps its own platform checks.
        var profilePath = LauncherRuntimeOptions.GetVellaTorPath(Array.Empty<string>());
        _macPartitionOwedPath = MacPartitionRetireOwedRecord.DefaultPath;
        _retireMacPartitionForTeardown = RetireMacPartitionForTeardown;
        // When OwedPartitions gives null, the ?. makes the whole result null rather than an empty
        // array.
        _owedMacEnrollments = (accountId, deviceId) => MacOwnKeyRetirement.OwedPartitions(profilePath, deviceId, accountId)
            ?.Select(partition => (partition.Enrollment, (IReadOnlyCollection<string>)partition.Slots))
            .ToArray();
        _retireOwedMacPartitions = (owed, deviceId, stillOwed, listed) =>
            MacOwnKeyRetirement.RetireOwedPartitions(profilePath, deviceId, owed, stillOwed, listed);
        _scrubReturningMacPartition = (binding, deviceId, slots) =>
            MacOwnKeyRetirement.ScrubReturningPartition(profilePath, deviceId, binding, slots);
        _classifyOwedMacPartition = (fingerprint, deviceId, slots) =>
        {
            // Only the enrollment and binding are returned; the second out value is discarded.
            var enrollment = MacOwnKeyRetirement.ClassifyOwed(profilePath, deviceId, fingerprint, slots, out var binding, out _);
            return (enrollment, binding);
        };

        // Agent telemetry feeds the dashboard counters, the transfer readout and the notices.
        _telemetry.SyncStatusUpdated += SyncStatusUpdated;
        _telemetry.FileCountersChanged += SyncCountersUpdated;
        _telemetry.FolderTransferUpdated += FolderTransferUpdated;
        _telemetry.TransferUiRefreshed += FolderTransferSnapshotUpdated;
        // Attention notifications and their count changes go to separate handlers: one shows the
        // notice, the other schedules a recount.
        _telemetry.AttentionNotification += ShowAttentionNotification;
        _telemetry.AttentionCountsChanged += ScheduleTransferAttentionRecount;
        _telemetry.DownloadNotification += ShowIncomingFilesNotification;
        _telemetry.ConflictCopyNotification += ShowConflictCopyNotification;
        _telemetry.OwnEditCopyNotification += ShowOwnEditConflictNotification;
        _telemetry.ConnectionStateChanged += UpdateLocalConnectionBadge;
        _telemetry.UpgradeStatusChanged += ShowClipboardTransferAttention;

        // UI timers; each handler checks _isClosing itself.
        _logFlushTimer = new DispatcherTimer { Interval = LogFlushInterval };
        _logFlushTimer.Tick += LogTimerOnTick;
        _transferUiTimer = new DispatcherTimer { Interval = TransferUiInterval };
        _transferUiTimer.Tick += TransferTimerOnTick;
        _deviceRefreshTimer = new DispatcherTimer { Interval = DeviceRefreshInterval };
        _deviceRefreshTimer.Tick += DeviceRefreshTimerOnTick;
        _relayHealthTimer = new DispatcherTimer { Interval = RelayHealthHeartbeatInterval };
        _relayHealthTimer.Tick += OperatorTickOnTick;
        // Retries the upload budget once a minute. It starts only from Opened, when the persisted
        // resume did not go through.
        _uploadBudgetRetryTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _uploadBudgetRetryTimer.Tick += UploadBudgetRetryTimerOnTick;
        _presenceClock = new DispatcherTimer { Interval = PresenceClockInterval };
        _attentionViewTimer = new DispatcherTimer { Interval = AttentionViewInterval };

        // Runs after every sub-view and service it subscribes to has been assigned above.
        WireSubViewEvents();

        // Window lifetime.
        Opened += OnClientBlockWindowOpened;
        Closed += OnClientBlockWindowClosed;
        Closed += OnWindowClosedReleaseServices;
        Closed += StopRelocalizingPlansReason;
        Closed += StopReapplyingDashboardButtonText;
        Closed += StopUpdatingPreviousAccountFolderNotice;
        Closed += StopRelocalizingContactClipboardStorageStatus;
        Closed += StopRelocalizingApproveJoinStatus;
        Closed += StopRelocalizingFolderWideConfirmation;
        Closed += StopRelocalizingFolderStatusRows;
        Closed += StopRelocalizingSettingsPanels;
        Closed += StopRelocalizingSyncCounters;
        Closed += StopRelocalizingTransferProjection;
        Closed += StopRelocalizingFolderScopeTitle;
        Closed += StopRelocalizingPeerPresence;
        Closed += StopObservingUploadsHeld;
        Closed += StopObservingDeferredResetClearStuck;
        Closed += StopRefreshingUploadsHeldBanner;
        Closed += UnsubscribeJoinPreviewRelocalization;
        // A language switch retranslates the code-set texts (the handlers above detach them).
        Loc.Instance.CultureChanged += RenderPlansReason;
        Loc.Instance.CultureChanged += ReapplyDashboardButtonText;
        Loc.Instance.CultureChanged += UpdatePreviousAccountFolderNotice;
        Loc.Instance.CultureChanged += RelocalizeContactClipboardStorageStatus;
        Loc.Instance.CultureChanged += RelocalizeApproveJoinStatusOnCultureChange;
        Loc.Instance.CultureChanged += RelocalizeFolderWideConfirmation;
        Loc.Instance.CultureChanged += RelocalizeFolderStatusRows;
        Loc.Instance.CultureChanged += RelocalizeSettingsPanels;
        Loc.Instance.CultureChanged += RelocalizeSyncCounters;
        Loc.Instance.CultureChanged += RelocalizeTransferProjection;
        Loc.Instance.CultureChanged += RelocalizeFolderScopeTitle;
        Loc.Instance.CultureChanged += RelocalizePeerPresence;
        Loc.Instance.CultureChanged += RefreshUploadsHeldBanner;
        Loc.Instance.CultureChanged += RelocalizeJoinPreview;
        // OnWindowSizeChanged runs on every resize of the window.
        SizeChanged += OnWindowSizeChanged;
        // A link delivered while the window is open, and network changes for clipboard sync and
        // the relay probe (OnClosing unsubscribes both).
        _inviteUrlHandler = HandleRemoteDeepLink;
        App.InviteUrlReceived += _inviteUrlHandler;
        _networkAddressChangedHandler = ClipboardSyncOnNetworkAvailable;
        NetworkChange.NetworkAddressChanged += _networkAddressChangedHandler;
        // Key-store and session signals the window's close unsubscribes.
        FolderKeyStore.DeferredResetClearStuck += OnDeferredResetClearStuck;
        FolderKeyStore.UiDeferredClearCompleted += OnUiDeferredKeyClearCompleted;
        _auth.SessionFanOutPending += SchedulePendingFolderSessions;
        // Window property changes also feed the timer-viewport handler.
        PropertyChanged += OnWindowPropertyChangedForTimerViewport;
        ServerUrlTextBox.PropertyChanged += OnServerUrlPropertyChanged;

        // The Initialize and Wire steps run after every field above is set and before
        // LoadSettings.
        ApplyPlatformWindowIcon();
        InitializeBannerSlot();
        InitializeAttentionModel();
        InitializeLocalizedActionToasts();
        InitializeFolderOperations();
        InitializeContactClients();
        InitializeContactBatchReceive();
        // Multi-file sends go through the batch coordinator; incoming batches are polled beside it.
        InitializeBatchSend();
        // Null from the E2E preparer becomes a ManualTransferE2eException with the
        // manual_e2e_key_unavailable code, so the poller never receives a null.
        _batchTransferPolling = ManualTransferBatchPollingService.Start(
            _settingsService, _auth, _accountGeneration, _auth.CaptureAccountLifecycleToken,
            ApplyBatchTransferAttentionAsync, Callbacks.Instance.CreateBoundClient,
            async (server, ct) => await PrepareManualTransferE2eAsync(server, ct)
                ?? throw new ManualTransferE2eException("manual_e2e_key_unavailable"),
            OnBatchManualPollRefusal);
        InitializeSendRecipientRefresh();
        InitializeEncryptionRecoveryStatus();
        InitializeShellActions();
        InitializePublicIpDisplay();
        WireMomentBanners();
        WireEnterSubmit();
        WireEscapeDismiss();
        WireQuitCommand();
        ApplyMonetizationFlags();
        // Settings load after the initializers have subscribed, then the presence clock starts.
        LoadSettings();
        StartPresenceClock();
        // The shell's current route starts as home but is applied only on a change: show its page now.
        Shell.NavigateTo(Shell.CurrentRoute ?? HomeRoute);

        // An async handler for each Opened. Steps before the first await run in order; the
        // projection poll and the consent call are not awaited.
        Opened += async (_, _) =>
        {
            SetUiTimersActive(true);
            _deviceRefreshTimer.Start();
            // The folder rows' owner, role and access actions come from the account projection,
            // read now rather than at the timer's first tick.
            _ = PollContactProjectionAsync();
            _relayHealthTimer.Start();
            await LoadUiStateAsync();
            // The launch-time identity probe: a persisted session's device identity and account
            // are confirmed with the relay; the folders' start waits on it.
            if (_auth.ReadAccountSession() is not null)
                _deviceIdentityReadyTask = EnsureUniqueLocalDeviceIdentityAsync();
            // A persisted session resumes its account work (the sync check) and its folders'
            // agents now; while the upload ledger still holds them, the retry timer tries again
            // until the resume goes through.
            _syncCheck.ResumeAccountWork(_verifiedUserId);
            // The automatic rounds need this device's diagnostics consent on the relay: hand on the user's.
            _ = _syncCheck.SetDiagnosticConsentAsync(_errorReportingEnabled);
            // growLedgerOnBlock is false; a false result starts the one-minute retry timer.
            if (!await ResumePersistedSyncOnLaunchAsync(growLedgerOnBlock: false))
                _uploadBudgetRetryTimer.Start();
            StartUpdateChecker();
            // Transfers load after the update checker starts, and onboarding shows last.
            await LoadTransfersAsync();
            ShowOnboardingIfFirstRun();
        };
    }

    /// <summary>Subscribes the handlers of the other pieces to the sub-views' events.</summary>
    private void WireSubViewEvents()
    {
        _dashboard.FolderDetailsClicked += OnFolderDetailClick;
        _dashboard.FolderPauseClicked += OnPauseFolderClick;
        _dashboard.FolderResumeClicked += OnResumeFolderClick;
        _dashboard.FolderRenameClicked += OnRenameFolderClick;
        _dashboard.FolderRemoveClicked += OnRemoveFolderClick;
        _dashboard.FolderScopeClicked += OnFolderScopeClick;
        _dashboard.FolderShareClicked += OnInviteToFolderClick;
        _dashboard.FolderRecoverDeletedClicked += OnRecoverDeletedClick;
        _dashboard.FolderOpenFailed += FolderOpenFailed;
        _dashboard.IncomingSaveClicked += OnSaveIncomingFileClick;
        // These buttons come through ViewControl, so the dashboard must already hold them.
        StartButton.Click += StartClicked;
        StopButton.Click += StopClicked;
        TestButton.Click += TestClicked;
        ConflictsButton.Click += ConflictsButtonClicked;
        UnsyncedFilesButton.Click += UnsyncedFilesButtonClicked;
        SyncAttentionActionButton.Click += SyncAttentionActionClicked;
        RelayGetMoreSpaceButton.Click += RelayGetMoreSpaceClicked;
        ToggleLogsButton.Click += ToggleLogsClicked;
        AllLogsFilterButton.Click += OnLogFilterAllClick;
        ImportantLogsFilterButton.Click += OnLogFilterImportantClick;
        ErrorLogsFilterButton.Click += OnLogFilterErrorsClick;
        RawLogsButton.Click += RawLogsClicked;
        CopyLogsButton.Click += CopyLogsClicked;
        _dashboard.FindControl<Button>("RenameThisDeviceButton")!.Click += RenameThisDeviceClicked;
        _dashboard.FindControl<Button>("PublicIpHomeButton")!.Click += OnCopyPublicIpButtonClick;
        _dashboard.FindControl<Button>("FullScanButton")!.Click += FullScanClicked;
        _dashboard.FindControl<Button>("ManageRelayButton")!.Click += ManageRelayClicked;
        _dashboard.FindControl<Button>("ClearLogsButton")!.Click += ClearLogsClicked;
        // The clipboard switch writes the check box, whose change turns clipboard sync on or off.
        ClipboardSyncCheckBox.IsCheckedChanged += ClipboardSyncCheckBoxChanged;
        _dashboard.FolderUseExistingLocalCopyClicked += OnRebindFolderClick;
        // The folder id comes from the control's Tag at click time; a missing Tag gives an empty
        // id.
        _dashboard.FolderEnableHereClicked += (s, _) => RowMenuEnableHereRequested(s, (s as Control)?.Tag?.ToString() ?? string.Empty);

        // The Folders page: header commands, and row commands whose row holds its folder.
        _folderMembersView.AddFolderRequested += AddFolderClicked;
        _folderMembersView.JoinFolderRequested += JoinFolderClicked;
        _folderMembersView.FolderOpenFailed += FolderOpenFailed;
        // Each row command gets the folder id from the sender's DataContext through RowFolderId.
        _folderMembersView.FolderDetailsRequested += (s, _) => OpenFolderDetailFromControl(RowFolderId(s), s as IInputElement);
        _folderMembersView.ManageMembersRequested += (s, _) => ManageMembersRequestedFromFolderMembersView(_folderMembersView, RowFolderId(s));
        _folderMembersView.FolderEnableHereClicked += (s, _) => RowMenuEnableHereRequested(s, RowFolderId(s));
        _folderMembersView.FolderReselectClicked += (s, _) => RowMenuReselectFolderRequested(s, RowFolderId(s));
        _folderMembersView.FolderScopeClicked += (s, _) => ScopeFolderClicked(s, RowFolderId(s));
        _folderMembersView.FolderShareClicked += (s, _) => InviteFolderClicked(s, RowFolderId(s));
        _folderMembersView.FolderRenameClicked += (s, _) => RenameFolderClicked(s, RowFolderId(s));
        _folderMembersView.FolderRemoveClicked += (s, _) => RemoveFolderClicked(s, RowFolderId(s));
        FolderAccessDrawerHost.SaveRequested += FolderAccessSaveRequested;
        FolderAccessDrawerHost.AddPeopleRequested += FolderAccessAddPeopleRequested;
        FolderAccessDrawerHost.CloseRequested += (_, _) => CloseFolderAccessDrawer();
        FolderAccessDrawerHost.LeaveFolderRequested += FolderAccessLeaveFolderRequested;
        MembershipPickerHost.SaveRequested += MembershipPickerSaveRequested;
        MembershipPickerHost.EmailInviteRequested += MembershipPickerEmailInviteRequested;
        MembershipPickerHost.CloseRequested += (_, _) => CloseMembershipPicker();
        MembershipPickerHost.FolderAccessRequested += OnMembershipPickerFolderAccessRequested;
        FolderScopeDoneButton.Click += (_, _) => SaveFolderScope();

        // Share links and joins.
        ShareLinkRevokeButton.Click += (_, _) => RevokeShareLinkAsync();
        // ?. makes the click do nothing when no code confirmation is pending.
        JoiningCodeMatchesButton.Click += (_, _) => _joiningCodeConfirmation?.TrySetResult(true);
        WaitingForApprovalCompleteJoinButton.Click += (_, _) => ResumeJoinAfterCancellationApprovalWon();

        _settingsView.SettingsSaved += OnSettingsSaved;
        _settingsView.CheckSyncStatusRequested += OnCheckSyncStatusRequested;
        _settingsView.DeleteAccountRequested += OnDeleteAccountRequested;
        _settingsView.DeviceNameSaveRequested += OnDeviceNameSaveRequested;
        _settingsView.ProfileNameSaveRequested += OnProfileNameSaveRequested;
        _settingsView.ReceivedFolderChosen += OnReceivedFolderChosenAsync;
        _settingsView.ReceivedFolderOpenFailed += OnOpenFolderFailed;
        _settingsView.RemoteAccessToggled += OnRemoteAccessToggled;
        _settingsView.AddServerFolderRequested += AddServerFolderClicked;
        _settingsView.ConnectServerRequested += ConnectServerClicked;
        _settingsView.SignOutRequested += OnSignOutRequested;
        _settingsView.StartOverRequested += OnStartOverRequested;
        _settingsView.AddEmailRequested += (_, _) => OpenSignInDialog();
        _settingsView.UseLinkRequested += (_, _) => OpenSignInDialog(preferLink: true);

        _manualSendView.SendRequested += OnManualFileSendRequested;
        _manualSendView.ClipboardSnapshotRequested += OnSendClipboardCaptureRequested;
        _manualSendView.ClipboardSendRequested += OnTargetedClipboardSendRequested;
        _manualSendView.ContactClipboardSendRequested += OnContactClipboardSendRequested;
        _manualSendView.ContactClipboardSecurityRequested += OnClipboardContactSecurityRefresh;
        _manualSendView.ContactSecurityReviewRequested += OnClipboardContactSecurityReview;
        _manualSendView.FileSecurityReviewRequested += OnFileKeyChangeReviewRequested;
        _manualSendView.ShareLinkCopyRequested += OnSendViewCopyShareLink;
        _manualSendView.ShareLinkRevealFileRequested += OnSendViewRevealShareFile;
        _manualSendView.ShareLinkRevokeRequested += OnSendViewRevokeShareLink;
        _manualSendView.CancelSendRequested += CancelClicked;
        _manualSendView.RetrySendRequested += RetryClicked;
        _manualSendView.ShareLinkRequested += UploadShareLinksClicked;
        _manualSendView.ShareLinkDetailsRequested += InlineShareLinkRefreshAccessClicked;
        _manualSendView.FinishedOperationDismissed += OnSendPanelClosed;
        _manualSendView.FilePickerFailed += InlineShareLinksChanged;
        _manualSendView.KeyRecoveryRequested += InlineSessionRecoveryClicked;

        // The transfers page's events go to their OnTransfers handlers one to one.
        _transfersView.RefreshRequested += OnTransfersRefreshRequested;
        _transfersView.FileNoLongerAvailable += OnTransferFileGone;
        _transfersView.FileOpenFailed += OnTransferFileOpenFailed;
        _transfersView.LinkCopyRequested += OnTransfersCopyLink;
        _transfersView.LinkRevokeRequested += OnTransfersRevokeLink;
        _transfersView.ClipboardCopyAgainRequested += OnTransfersCopyClipboardAgain;
        _transfersView.ClipboardDeleteRequested += OnTransfersDeleteClipboard;
        _transfersView.TransferWithdrawRequested += OnTransferWithdrawRequested;
        _transfersView.TransferAcceptRequested += OnTransferAcceptRequested;
        _transfersView.TransferDeclineRequested += OnTransferDeclineRequested;
        _transfersView.TransferBlockRequested += OnTransferBlockRequested;
        _transfersView.ContactClipboardRowAcceptRequested += OnContactClipboardRowAcceptRequested;
        _transfersView.ContactClipboardArchiveRequested += OnContactClipboardArchiveRequested;
        _transfersView.OfferKeyChangeReviewRequested += OnOfferKeyChangeReviewRequested;
        _transfersView.NavigateToSendRequested += OnNavigateToSendRequested;
        _transfersView.HelpRequested += OnTransfersHelpRequested;

        _devicesView.AddDeviceRequested += AddDeviceRequestedFromDevicesView;
        _devicesView.JoinRequested += JoinRequestedFromDevicesView;
        _devicesView.KeyRecoveryRequested += OnRecoverOwnAccountKeysRequested;
        _devicesView.RemoteConnectRequested += RemoteConnectRequestedFromDevicesView;
        _devicesView.RemoteDisconnectRequested += RemoteDisconnectRequestedFromDevicesView;
        _devicesView.RemoteCopySshCommandRequested += RemoteCopySshCommandRequestedFromDevicesView;
        _devicesView.RenameRequested += RenameRequestedFromDevicesView;
        _devicesView.RevokeRequested += RevokeRequestedFromDevicesView;

        _contactsView.AcceptMembershipRequested += AcceptMembershipRequestedFromContactsView;
        _contactsView.CancelInviteRequested += CancelInviteRequestedFromContactsView;
        _contactsView.ChangeRoleRequested += ChangeRoleRequestedFromContactsView;
        _contactsView.InviteRequested += InviteRequestedFromContactsView;
        _contactsView.LeaveFolderRequested += LeaveFolderRequestedFromContactsView;
        _contactsView.NicknameRequested += NicknameRequestedFromContactsView;
        _contactsView.RemoveMemberRequested += RemoveMemberRequestedFromContactsView;

        // The onboarding and sign-in dialog views report sign-ins to separate handlers.
        OnboardingSignInView.SignedIn += OnSignedIn;
        OnboardingSignInView.InviteLinkPasted += OnInviteLinkPastedFromGate;
        SignInDialogView.SignedIn += OnBackupSignedIn;
        OnboardingSignInView.SeePlansRequested += (_, _) => OpenDeviceLimitPlans();
        SignInDialogView.SeePlansRequested += (_, _) => OpenDeviceLimitPlans();
        SignInDialogView.InviteLinkPasted += OnInviteLinkPasted;
    }

    /// <summary>The folder of a Folders-page row control (its DataContext is the row's folder).</summary>
    private static string RowFolderId(object? sender)
        => ((sender as Control)?.DataContext as FolderViewModel)?.FolderId ?? string.Empty;

    /// <summary>An upgrade moment's "See plans" opens the plans screen for that moment.</summary>
    private void MomentSeePlans(object? sender, UpgradeMomentCtaEventArgs e) => OnUpgradeMomentCtaRequested(sender, e);

    /// <summary>
    /// Both handlers post to the UI thread before touching the roster and the devices view.
    /// </summary>
    private void RemoteTunnelClosed(object? sender, EventArgs e)
        => Dispatcher.UIThread.Post(() => { ApplyTunnelStateToRoster(); RefreshDevicesView(); });

    private void RemoteTunnelStateChanged(object? sender, EventArgs e)
        => Dispatcher.UIThread.Post(RefreshDevicesView);

    // Named controls that live in the hosted sub-views (dashboard, settings, send, devices,
    // transfers, folders) rather than in MainWindow.axaml; each is looked up by its x:Name in the
    // views' name scopes, and is null until the view that holds it is built.
    private Button AllLogsFilterButton => ViewControl<Button>("AllLogsFilterButton");
    private Button ConflictsButton => ViewControl<Button>("ConflictsButton");
    private Button CopyLogsButton => ViewControl<Button>("CopyLogsButton");
    private Button ErrorLogsFilterButton => ViewControl<Button>("ErrorLogsFilterButton");
    private Button ImportantLogsFilterButton => ViewControl<Button>("ImportantLogsFilterButton");
    private Button RawLogsButton => ViewControl<Button>("RawLogsButton");
    private Button RelayGetMoreSpaceButton => ViewControl<Button>("RelayGetMoreSpaceButton");
    private Button SendFileButton => ViewControl<Button>("SendButton");
    private Button StartButton => ViewControl<Button>("StartButton");
    private Button StopButton => ViewControl<Button>("StopButton");
    private Button SyncAttentionActionButton => ViewControl<Button>("SyncAttentionActionButton");
    private Button TestButton => ViewControl<Button>("TestButton");
    private Button ToggleLogsButton => ViewControl<Button>("ToggleLogsButton");
    private Button UnsyncedFilesButton => ViewControl<Button>("UnsyncedFilesButton");
    private TextBlock ClipboardDevicesEmpty => ViewControl<TextBlock>("ClipboardDevicesEmpty");
    private TextBlock ClipboardDevicesUnknown => ViewControl<TextBlock>("ClipboardDevicesUnknown");
    private TextBlock IncomingEmptyText => ViewControl<TextBlock>("IncomingEmptyText");
    private TextBlock LogCountText => ViewControl<TextBlock>("LogCountText");
    private TextBlock ProgressTextBlock => ViewControl<TextBlock>("ProgressTextBlock");
    private TextBlock RelayUsagePercentText => ViewControl<TextBlock>("RelayUsagePercentText");
    private TextBlock RelayUsageText => ViewControl<TextBlock>("RelayUsageText");
    private TextBlock SendStatusText => ViewControl<TextBlock>("SendProgressText");
    private TextBlock SpeedTextBlock => ViewControl<TextBlock>("SpeedTextBlock");
    private TextBlock StartButtonText => ViewControl<TextBlock>("StartButtonText");
    private TextBlock SyncStatusTextBlock => ViewControl<TextBlock>("SyncStatusTextBlock");
    private TextBlock SyncedFilesTextBlock => ViewControl<TextBlock>("SyncedFilesTextBlock");
    private TextBlock TestButtonText => ViewControl<TextBlock>("TestButtonText");
    private TextBlock ThisDeviceNameTextBlock => ViewControl<TextBlock>("ThisDeviceNameTextBlock");
    private TextBlock TotalTextBlock => ViewControl<TextBlock>("TotalTextBlock");
    private TextBox ExcludePatternsTextBox => ViewControl<TextBox>("ExcludePatternsTextBox");
    private TextBox LogRawTextBox => ViewControl<TextBox>("LogRawTextBox");
    private TextBox PollSecondsTextBox => ViewControl<TextBox>("PollSecondsTextBox");
    private TextBox ServerUrlTextBox => ViewControl<TextBox>("ServerUrlTextBox");
    private ItemsControl ClipboardDevicesList => ViewControl<ItemsControl>("ClipboardDevicesList");
    private ListBox LogsList => ViewControl<ListBox>("LogsList");
    private Border LogBodyBorder => ViewControl<Border>("LogBodyBorder");
    private ProgressBar SendProgressBar => ViewControl<ProgressBar>("SendProgressBar");
    private ProgressBar SyncProgressBar => ViewControl<ProgressBar>("SyncProgressBar");
    private Control SendProgressPanel => ViewControl<Control>("SendProgressPanel");
    private Panel SyncProgressPanel => ViewControl<Panel>("SyncProgressPanel");
    private ComboBox SendTargetDeviceComboBox => ViewControl<ComboBox>("SendTargetDeviceComboBox");
    private CheckBox ClipboardSyncCheckBox => ViewControl<CheckBox>("ClipboardSyncCheckBox");
    private Avalonia.Controls.Shapes.Shape ThisDeviceHeaderStatusDot => ViewControl<Avalonia.Controls.Shapes.Shape>("ThisDeviceHeaderStatusDot");
    private StatusBadge ConnectionBadge => ViewControl<StatusBadge>("ConnectionBadge");
    private UpgradeMomentBanner RelayUpgradeBanner => ViewControl<UpgradeMomentBanner>("RelayUpgradeBanner");

    /// <summary>
    /// Searches the views in HostedViews order and returns the first match, so a name found in two
    /// views resolves to the earlier one. Views not yet created are skipped.
    /// </summary>
    private T ViewControl<T>(string name) where T : Control
    {
        foreach (var view in HostedViews())
        {
            if (view?.FindControl<T>(name) is { } control)
                return control;
        }
        return null!;
    }

    /// <summary>
    /// The order of this list sets the search order; the contacts view is not in it.
    /// </summary>
    private IEnumerable<Control?> HostedViews()
    {
        yield return _dashboard;
        yield return _settingsView;
        yield return _manualSendView;
        yield return _devicesView;
        yield return _transfersView;
        yield return _folderMembersView;
    }


    /// <summary>The single-collection send is still the pending one and its transfer context is live.</summary>
    private bool IsCurrentCollectionContext(PendingSingleCollection pending)
        => !_isClosing
            && ReferenceEquals(_pendingSingleCollection, pending)
            && IsCurrentTransferContext(pending.Context);

    /// <summary>The device-key publication binding still matches this process's key custody,
    /// account generation, principal and device (the rule the publication closure applies).</summary>
    private bool IsPublicationBindingCurrent(DeviceE2ePublicationBinding publicationBinding)
        => MacOwnKeyCustody.IsCurrentProcessCustody()
            && !_isClosing
            && publicationBinding.Matches(_accountGeneration.Capture(), ResolveDeviceE2ePublicationPrincipal(), _deviceId);

    // Fields whose types do not compile yet (they stand in files still held out of the build).
    // Once a type compiles, move its field line into MainWindow.Fields.cs.
    // Named controls of MainWindow.axaml whose control types are still held out (see MainWindow.Controls.cs).
    internal global::VellaTor.Launcher.Cross.Controls.MembershipPickerView MembershipPickerHost = null!;

    private AppSettings? _appSettings;
    private ManualTransferBatchPollingService? _batchTransferPolling;
    private Func<string, string, IReadOnlyCollection<string>, (MacOwnKeyEnrollment? Enrollment, MacOwnKeyBinding? Binding)> _classifyOwedMacPartition;
    private readonly ClipboardCopyService _clipboardCopyService = new();
    private readonly ClipboardHistoryObservation _clipboardHistoryObservation = new();
    private ClipboardSyncService _clipboardSync;
    private CollectionStore _collectionStore;
    private ConnectServerDialog? _connectServerDialog;
    private ContactBookView _contactBookView;
    private ContactClipboardCoordinator _contactClipboard;
    private readonly ContactClipboardAcknowledgementLedger _contactClipboardAcknowledgements = new();
    private readonly ContactClipboardOperationRegistry _contactClipboardOperations = new();
    private readonly ContactClipboardQaScenarios _contactClipboardQaScenarios = new();
    private AccountSecuritySnapshot _contactSecurity;
    private readonly DeviceE2ePublicationService _deviceE2ePublication = new();
    private readonly DeviceFolderOptOuts _deviceFolderOptOuts = new();
    private readonly FileSendCoordinator _fileSendCoordinator = new();
    private FileTabController _fileTabController;
    private readonly FolderAddAuthority _folderAddAuthority = new();
    private FolderKeyStore? _folderKeyStore;
    private FolderOperationCoordinator _folderOperations;
    private readonly IdleAutoConfirmPackage _idleAutoConfirmPackage = new();
    private readonly LinkedDevicesJanitor _linkedDevicesJanitor = new();
    private RemoteDesktopTargetService? _managedRemoteDesktopTarget;
    private readonly ManualTransferQuarantine _manualTransferQuarantine = new();
    private ContactCardViewModel? _pendingRemoveContactCard;
    private readonly ReceivedReceiptJournal _receiptJournal = new();
    private readonly ReceivedAckReplay _receivedAckReplay = new();
    private ReceivedFolderSaveCoordinator? _receivedFolderSaveCoordinator;
    private ReplacementEpochMintRunner? _replacementEpochMintRunner;
    private Func<AppSettings?, string, bool?> _retireMacPartitionForTeardown;
    private ShareLinkLocalStore _shareLinkLocalStore;
    private SingleCollectionController _singleCollectionController;
    private PendingSingleCollection? _singleCollectionReceipt;
    private DataRootService _tbDataRootService;
    private ThemeService _themeService;
    private TransferQueue? _transferQueue;
    private VisibilityOwedSnapshot? _visibilityOwedSnapshot;
    private ShareUploadRequest? _inlineShareRetryRequest;
    private ShareUploadRequest? _shareUploadRequest;
    /// <summary>
    /// Keyed by folder id, compared ordinally and case-sensitively.
    /// </summary>
    private readonly Dictionary<string, RetiredStatusEnvelopeState> _statusEnvelopeStateByFolder = new(StringComparer.Ordinal);
    /// <summary>
    /// Also keyed by folder id with ordinal comparison.
    /// </summary>
    private readonly Dictionary<string, SyncCheckResultProof> _syncCheckProofByFolder = new(StringComparer.Ordinal);
}
