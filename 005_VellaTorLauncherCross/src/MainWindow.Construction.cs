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
        HealthCheckAsync = healthCheckAsync ?? throw new ArgumentNullException(nameof(healthCheckAsync));
        _settingsService = settingsService
            ?? ServiceLocator.GetOptional<ISettingsService>()
            ?? new SettingsService();
        _accountGeneration = new AccountGenerationGate();
        _auth = new AuthTokenService(_settingsService);
        _windowServiceRegistrations = new List<IDisposable>();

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
        _folderRunner.UiEventEmitted += HandleAgentEvent;
        _remoteAccess = new RemoteAccessService();
        _remoteAccess.TunnelClosed += RemoteTunnelClosed;
        _remoteAccess.TunnelStateChanged += RemoteTunnelStateChanged;
        _agentSupervisor = new AgentSupervisorPolicy();
        _shareLinkCoordinator = new ShareLinkCoordinator(
            ResolveAccountBearerAsync,
            BuildAccountBearerClient,
            accountGenerationGate: _accountGeneration);
        _syncCheck = new SyncCheckService(_auth, AppendLog);

        // Agent telemetry feeds the dashboard counters, the transfer readout and the notices.
        _telemetry.SyncStatusUpdated += SyncStatusUpdated;
        _telemetry.FileCountersChanged += SyncCountersUpdated;
        _telemetry.FolderTransferUpdated += FolderTransferUpdated;
        _telemetry.TransferUiRefreshed += FolderTransferSnapshotUpdated;
        _telemetry.AttentionNotification += ShowAttentionNotification;
        _telemetry.AttentionCountsChanged += ScheduleTransferAttentionRecount;
        _telemetry.DownloadNotification += ShowIncomingFilesNotification;
        _telemetry.ConflictCopyNotification += ShowConflictCopyNotification;
        _telemetry.OwnEditCopyNotification += ShowOwnEditConflictNotification;
        _telemetry.ConnectionStateChanged += UpdateLocalConnectionBadge;

        // UI timers; each handler checks _isClosing itself.
        _logFlushTimer = new DispatcherTimer { Interval = LogFlushInterval };
        _logFlushTimer.Tick += LogTimerOnTick;
        _transferUiTimer = new DispatcherTimer { Interval = TransferUiInterval };
        _transferUiTimer.Tick += TransferTimerOnTick;
        _deviceRefreshTimer = new DispatcherTimer { Interval = DeviceRefreshInterval };
        _deviceRefreshTimer.Tick += DeviceRefreshTimerOnTick;
        _relayHealthTimer = new DispatcherTimer { Interval = RelayHealthHeartbeatInterval };
        _relayHealthTimer.Tick += OperatorTickOnTick;
        _uploadBudgetRetryTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _uploadBudgetRetryTimer.Tick += UploadBudgetRetryTimerOnTick;
        _presenceClock = new DispatcherTimer { Interval = PresenceClockInterval };
        _attentionViewTimer = new DispatcherTimer { Interval = AttentionViewInterval };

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
        SizeChanged += OnWindowSizeChanged;
        PropertyChanged += OnWindowPropertyChangedForTimerViewport;
        ServerUrlTextBox.PropertyChanged += OnServerUrlPropertyChanged;

        ApplyPlatformWindowIcon();
        InitializeBannerSlot();
        InitializeAttentionModel();
        InitializeLocalizedActionToasts();
        InitializeFolderOperations();
        InitializeContactClients();
        InitializeContactBatchReceive();
        InitializeSendRecipientRefresh();
        InitializeEncryptionRecoveryStatus();
        InitializeShellActions();
        InitializePublicIpDisplay();
        WireMomentBanners();
        WireEnterSubmit();
        WireQuitCommand();
        ApplyMonetizationFlags();
        LoadSettings();
        StartPresenceClock();

        Opened += async (_, _) =>
        {
            SetUiTimersActive(true);
            _deviceRefreshTimer.Start();
            _relayHealthTimer.Start();
            await LoadUiStateAsync();
            StartUpdateChecker();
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

        _settingsView.SettingsSaved += OnSettingsSaved;
        _settingsView.CheckSyncStatusRequested += OnCheckSyncStatusRequested;
        _settingsView.DeleteAccountRequested += OnDeleteAccountRequested;
        _settingsView.DeviceNameSaveRequested += OnDeviceNameSaveRequested;
        _settingsView.ProfileNameSaveRequested += OnProfileNameSaveRequested;
        _settingsView.ReceivedFolderChosen += OnReceivedFolderChosenAsync;
        _settingsView.ReceivedFolderOpenFailed += OnOpenFolderFailed;
        _settingsView.RemoteAccessToggled += OnRemoteAccessToggled;
        _settingsView.SignOutRequested += OnSignOutRequested;
        _settingsView.StartOverRequested += OnStartOverRequested;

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
        _contactsView.InviteRequested += InviteRequestedFromContactsView;
        _contactsView.LeaveFolderRequested += LeaveFolderRequestedFromContactsView;
        _contactsView.NicknameRequested += NicknameRequestedFromContactsView;
        _contactsView.RemoveMemberRequested += RemoveMemberRequestedFromContactsView;

        OnboardingSignInView.SignedIn += OnSignedIn;
        OnboardingSignInView.InviteLinkPasted += OnInviteLinkPastedFromGate;
        SignInDialogView.SignedIn += OnBackupSignedIn;
        SignInDialogView.InviteLinkPasted += OnInviteLinkPasted;
    }

    /// <summary>An upgrade moment's "See plans" opens the plans screen for that moment.</summary>
    private void MomentSeePlans(object? sender, UpgradeMomentCtaEventArgs e) => OnUpgradeMomentCtaRequested(sender, e);

    private void RemoteTunnelClosed(object? sender, EventArgs e)
        => Dispatcher.UIThread.Post(RefreshDevicesView);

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
    private Button SendFileButton => ViewControl<Button>("SendFileButton");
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
    private TextBlock SendStatusText => ViewControl<TextBlock>("SendStatusText");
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
    private Panel SendProgressPanel => ViewControl<Panel>("SendProgressPanel");
    private Panel SyncProgressPanel => ViewControl<Panel>("SyncProgressPanel");
    private ComboBox SendTargetDeviceComboBox => ViewControl<ComboBox>("SendTargetDeviceComboBox");
    private CheckBox ClipboardSyncCheckBox => ViewControl<CheckBox>("ClipboardSyncCheckBox");
    private Avalonia.Controls.Shapes.Shape ThisDeviceHeaderStatusDot => ViewControl<Avalonia.Controls.Shapes.Shape>("ThisDeviceHeaderStatusDot");
    private StatusBadge ConnectionBadge => ViewControl<StatusBadge>("ConnectionBadge");
    private UpgradeMomentBanner RelayUpgradeBanner => ViewControl<UpgradeMomentBanner>("RelayUpgradeBanner");

    private T ViewControl<T>(string name) where T : Control
    {
        foreach (var view in HostedViews())
        {
            if (view?.FindControl<T>(name) is { } control)
                return control;
        }
        return null!;
    }

    private IEnumerable<Control?> HostedViews()
    {
        yield return _dashboard;
        yield return _settingsView;
        yield return _manualSendView;
        yield return _devicesView;
        yield return _transfersView;
        yield return _folderMembersView;
    }

    // ----- Currency checks: a captured account generation or context is still the live one. -----

    /// <summary>True while the window is open and no sign-out, removal or account switch has
    /// advanced the account generation since <paramref name="generation"/> was captured.</summary>
    private bool IsFolderBindingCurrent(long generation)
        => !_isClosing && _accountGeneration.IsCurrent(generation);

    /// <summary>Same test for the folder add/refresh flows, which re-check after every await.</summary>
    private bool RefreshGenerationStillCurrent(long generation)
        => !_isClosing && _accountGeneration.IsCurrent(generation);

    private bool IsAccountGenerationCurrent(long generation)
        => _accountGeneration.IsCurrent(generation);

    private bool IsCurrentAccount(long generation)
        => !_isClosing && _accountGeneration.IsCurrent(generation);

    private bool IsAccountScopedMutationStillCurrent(long generation)
        => !_isClosing && _accountGeneration.IsCurrent(generation);

    private bool BelongsToTransferContext(TransferOperationContext context)
        => IsCurrentTransferContext(context);

    private bool IsCurrentTransferOwner(TransferOperationContext owner)
        => !_isClosing && IsCurrentTransferContext(owner);

    private bool IsCurrentTransferOperation(TransferOperationContext context)
        => !_isClosing && IsCurrentTransferContext(context);

    private bool IsCurrentBatchHistoryContext(TransferOperationContext context)
        => !_isClosing && IsCurrentTransferContext(context);

    /// <summary>The owner context still matches and the caller's own check still holds.</summary>
    private bool IsTransferContextCurrent(TransferOperationContext owner, Func<bool> isCurrent)
        => !_isClosing && IsCurrentTransferContext(owner) && isCurrent();

    /// <summary>Throws once the batch history pass no longer belongs to the live context, so the
    /// pass stops before it writes rows for an older account or relay.</summary>
    private void ThrowIfBatchHistoryStale(TransferOperationContext context, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!IsCurrentBatchHistoryContext(context))
            throw new OperationCanceledException("batch history context changed", ct);
    }

    /// <summary>The transfer context the manual flows run under; captured once per flow.</summary>
    private TransferOperationContext RequireTransferContext() => CaptureTransferContext();

    private bool IsCurrentPendingJoinPollingLease(PendingJoinPollingOwner.Lease lease)
        => !_isClosing && _pendingJoinPollingOwner.IsCurrent(lease);

    // ----- Text helpers -----

    /// <summary>Localized text for <paramref name="key"/>.</summary>
    private static string T(string key) => VellaTor.Core.Localization.Loc.T(key);

    /// <summary>Localized text for <paramref name="key"/> with its format arguments.</summary>
    private static string TF(string key, params object[] args) => VellaTor.Core.Localization.Loc.TF(key, args);

    /// <summary>The server box text as the relay address the requests use: trimmed, with no
    /// trailing slash.</summary>
    private static string NormalizeServerAddress(string? text)
        => (text ?? string.Empty).Trim().TrimEnd('/');

    /// <summary>Writes a line to the launcher log and to the diagnostics log under its category.</summary>
    private void EmitConsoleLog(string category, string message)
    {
        DiagLog.Step(category, message);
        AppendLog(message);
    }

    // ----- Paths -----

    /// <summary>
    /// A path under <paramref name="directory"/> for <paramref name="name"/> that does not exist
    /// yet: the name itself, else "name (2).ext", "name (3).ext", ...
    /// </summary>
    private static string GetUniqueInboxPath(string directory, string name)
    {
        var candidate = Path.Combine(directory, name);
        if (!File.Exists(candidate) && !Directory.Exists(candidate))
            return candidate;
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        for (var n = 2; ; n++)
        {
            candidate = Path.Combine(directory, $"{stem} ({n}){extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
                return candidate;
        }
    }

    // ----- Devices -----

    /// <summary>Re-renders the Devices page from the current roster and this device's state.</summary>
    private void RefreshDevicesView()
    {
        if (_isClosing || _devicesView is null) return;
        _devicesView.LoadDevices(
            _devices,
            _deviceId,
            string.IsNullOrWhiteSpace(_deviceName) ? _deviceId : _deviceName,
            LauncherHelpers.GetPlatformToken(),
            _lastRelayLatencyMs is not null);
    }

    /// <summary>Forgets the account's device roster (sign-out, account switch, teardown).</summary>
    private void ClearDeviceRoster()
    {
        _devices.Clear();
        _manualTransferTargets.Clear();
        _accountRosterSnapshot = Array.Empty<AccountDeviceInfo>();
        _accountRosterSnapshotAtUtc = null;
        _accountDeviceCount = 0;
        SetAccountRosterKnown(false);
        _manualSendView?.LoadDevices(_manualTransferTargets);
        RefreshDevicesView();
    }

    // ----- Join flow -----

    /// <summary>Shows the join status line as an error or as plain progress.</summary>
    private void ApplyJoinStatusTone(bool isError)
    {
        JoinStatusBorder.Classes.Set("error", isError);
        JoinStatusTextBlock.Classes.Set("error", isError);
    }

    /// <summary>Ends a pending joining-code confirmation as not confirmed.</summary>
    private void ResetJoiningCodeConfirmation()
    {
        var pending = _joiningCodeConfirmation;
        _joiningCodeConfirmation = null;
        pending?.TrySetResult(false);
    }

    // ----- Dialogs -----

    /// <summary>Places <paramref name="dialog"/> at the centre of <paramref name="owner"/>.</summary>
    private static void CenterDialogOnOwner(Window dialog, Window owner)
    {
        var scale = owner.RenderScaling;
        var ownerSize = owner.FrameSize ?? owner.ClientSize;
        var dialogSize = dialog.FrameSize ?? dialog.ClientSize;
        var x = owner.Position.X + (int)((ownerSize.Width - dialogSize.Width) * scale / 2);
        var y = owner.Position.Y + (int)((ownerSize.Height - dialogSize.Height) * scale / 2);
        dialog.Position = new PixelPoint(Math.Max(0, x), Math.Max(0, y));
    }

    // ----- Navigation -----

    /// <summary>Opens the page at <paramref name="index"/> of the legacy tab order
    /// (0 home, 1 send, 2 shared folders, 3 transfers, 4 people, 5 devices, 6 settings).</summary>
    private void NavigateTo(int index)
    {
        string[] routes = [HomeRoute, SendRoute, FoldersRoute, TransfersRoute, ContactsRoute, DevicesRoute, SettingsRoute];
        if (index >= 0 && index < routes.Length)
            Shell.NavigateTo(routes[index]);
    }

    // ----- Join flow (continued) -----

    /// <summary>The invite whose preview card is showing; a Join click while it shows confirms it.</summary>
    private string? _joinPreviewInviteId;

    /// <summary>Join button: a click while an invite's preview shows confirms that invite, then
    /// the join flow runs (again) from the pasted link.</summary>
    private Task RunJoinConfirmAsync(object? sender, RoutedEventArgs e)
    {
        if (JoinPreviewCard.IsVisible && _joinPreviewInviteId is { } shown)
            _joinPreviewConfirmedInviteId = shown;
        return JoinFromLinkAsync();
    }

    /// <summary>Shows what joining the invite gives (folder, sender, role) and waits for the
    /// user's confirming Join click.</summary>
    private void ShowJoinPreview(string inviteId, InvitePreviewResponse preview, ResolveInviteResponse resolved)
    {
        var view = JoinPreviewPresentation.For(preview, resolved);
        _joinPreviewInviteId = inviteId;
        JoinPreviewFolderText.Text = view.Folder;
        JoinPreviewFromText.Text = view.From;
        JoinPreviewRoleText.Text = view.Role;
        JoinPreviewCard.IsVisible = true;
        ApplyJoinStatusTone(isError: false);
        JoinConfirmButton.IsEnabled = true;
    }

    /// <summary>The folder name the join status names: the preview's display name, else the
    /// localized default folder name (the rule JoinPreviewPresentation.For uses).</summary>
    private static string JoinPreviewFolderLabel(InvitePreviewResponse? preview)
        => string.IsNullOrWhiteSpace(preview?.FolderDisplayName)
            ? VellaTor.Core.Localization.Loc.T("Main_SharedFolderDefault")
            : preview!.FolderDisplayName.Trim();

    private void ResetJoinPreview()
    {
        _joinPreviewInviteId = null;
        _joinPreviewConfirmedInviteId = null;
        JoinPreviewCard.IsVisible = false;
        JoinPreviewFolderText.Text = string.Empty;
        JoinPreviewFromText.Text = string.Empty;
        JoinPreviewRoleText.Text = string.Empty;
    }

    /// <summary>Shows a join failure; a retryable one leaves Join enabled for another try.</summary>
    private void SetJoinStatusError(string message, bool retryable)
    {
        JoinStatusTextBlock.Text = message;
        JoinStatusBorder.IsVisible = true;
        ApplyJoinStatusTone(isError: true);
        JoinConfirmButton.IsEnabled = retryable;
    }

    // ----- Own account key recovery status -----

    // The send-status revision the current recovery run last wrote (or saw), per run.
    private long _ownKeyRecoveryRevision;
    private (long Generation, long StatusRevision) _ownKeyRecoveryRun;

    private void SyncOwnKeyRecoveryRun(long generation, long statusRevision)
    {
        if (_ownKeyRecoveryRun == (generation, statusRevision)) return;
        _ownKeyRecoveryRun = (generation, statusRevision);
        _ownKeyRecoveryRevision = statusRevision;
    }

    /// <summary>Writes a recovery status for the run that captured <paramref name="generation"/>
    /// and <paramref name="statusRevision"/>; a ready status offers the send's retry. Returns true
    /// when the send status was written.</summary>
    private bool SetOwnKeyRecoveryStatus(string message, bool ready, long generation, long statusRevision, bool updateSendStatus)
    {
        SyncOwnKeyRecoveryRun(generation, statusRevision);
        return ReportKeyRecoveryStatus(message, ready, generation, updateSendStatus, ref _ownKeyRecoveryRevision);
    }

    private bool OwnKeyRecoveryStillCurrent(long generation, long statusRevision, bool updateSendStatus)
        => IsKeyRecoveryAttemptCurrent(generation);

    private void FailOwnKeyRecovery(string? errorCode, long generation, long statusRevision, bool updateSendStatus)
    {
        SyncOwnKeyRecoveryRun(generation, statusRevision);
        ReportKeyRecoveryFailure(generation, updateSendStatus, ref _ownKeyRecoveryRevision, errorCode);
    }

    // ----- Sign-in finish -----

    /// <summary>The live account session while it is still the one the finish started with
    /// (same owner and device) and the account generation has not moved; else null.</summary>
    private AgentAuthSessionFile? SignInFinishSession(AgentAuthSessionFile session, long generation)
    {
        if (_isClosing || !_accountGeneration.IsCurrent(generation)) return null;
        var current = _auth.ReadAccountSession();
        return current is not null
            && string.Equals(current.OwnerUserId, session.OwnerUserId, StringComparison.Ordinal)
            && string.Equals(current.DeviceId, session.DeviceId, StringComparison.Ordinal)
            ? current
            : null;
    }

    private bool SignInFinishStillCurrent(AgentAuthSessionFile session, long generation)
        => SignInFinishSession(session, generation) is not null;

    private static void TraceSettleStep(string step)
        => DiagLog.Step("AUTH", "sign-in settle: " + step);

    // ----- UI thread and overlays -----

    private static void RunOnUiThread(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action);
    }

    private static void UiInvoke(Action action) => RunOnUiThread(action);

    /// <summary>The overlays' backdrop click and Escape dismissal (see AttachOverlayBackdropDismissal).</summary>
    private void WireOverlayBackdropDismiss(Control overlay, Func<bool>? canDismiss, TextBox? draft)
        => AttachOverlayBackdropDismissal(overlay, canDismiss, draft);

    // ----- Names the pieces call for methods that stand in the pieces under another name -----

    private Task CopyLogsCoreAsync() => CopyLogsButton_Click(CopyLogsButton, new RoutedEventArgs());

    private Task CopyAddDeviceLinkAsync() => CopyAddDeviceInviteAsync();

    private Task PollForJoinApprovalAsync(
        InviteService service,
        string joinRequestId,
        string pollToken,
        string folderId,
        string joinFolderInput,
        string wrapSecret,
        PendingJoinPollingOwner.Lease pollingLease)
        => PollJoinApprovalAsync(service, joinRequestId, pollToken, folderId, joinFolderInput, wrapSecret, pollingLease);

    /// <summary>The joining-code comparison inside the waiting-for-approval overlay.</summary>
    private Task<bool> ConfirmJoiningCodeInlineAsync(string securityCode, CancellationToken cancellationToken)
        => ConfirmJoiningCodeAsync(securityCode, cancellationToken);

    private Task<bool> ShowContactDeviceGrantCodeAsync(
        string securityCode,
        bool requireConfirmation,
        bool approvedExistingDevice = false,
        Guid? closeWhenJoinerCompletes = null,
        string? grantServerUrl = null)
        => ContactEnrollment_ConfirmDeviceKeyGrantAsync(
            securityCode, requireConfirmation, closeWhenJoinerCompletes, grantServerUrl,
            approvedExistingDevice: approvedExistingDevice);

    private Task OpenScopeOverlayAsync(string folderId, bool addMode = false)
        => OpenFolderScopeAsync(folderId, addMode);

    private Task RetryJoinGrantStorageAsync() => ApproveJoinRetryStorageAsync();

    private Task PerformSignOutAsync() => SignOutDeviceAsync();

    /// <summary>Re-reads the plan from the relay (Settings' "Refresh my plan").</summary>
    private Task RefreshMyPlanAsync() => UpgradeSelfServePlanGateAsync();

    // ----- Sync start -----

    /// <summary>The Start click runs the same start sequence the diagnostics request runs.</summary>
    private Task<SyncStartRefusal> TryStartSyncAsync(long clickEpoch, long clickAccount)
        => DiagnosticsStartSyncRefusalAsync(clickEpoch, clickAccount);

    /// <summary>A start request stays valid while no newer start was requested, the account
    /// generation is the one captured, and the relay box still names the relay it started for
    /// (trailing slashes ignored).</summary>
    private bool IsDiagnosticStartAuthValid(long requestEpoch, long requestAccount, string requestedRelay)
        => !_isClosing
            && Volatile.Read(ref _agentStartRequestEpoch) == requestEpoch
            && _accountGeneration.IsCurrent(requestAccount)
            && string.Equals(NormalizeServerAddress(ServerUrlTextBox.Text), requestedRelay, StringComparison.OrdinalIgnoreCase);

    // ----- Device name -----

    /// <summary>This device's name; a device that has none yet takes the machine name, cut to
    /// <see cref="MaxNameLength"/>.</summary>
    private string EnsureLocalDeviceName()
    {
        if (string.IsNullOrWhiteSpace(_deviceName))
        {
            var machine = Environment.MachineName.Trim();
            _deviceName = machine.Length > MaxNameLength ? machine[..MaxNameLength] : machine;
        }
        return _deviceName;
    }

    // ----- Folder actions -----

    /// <summary>What the user may do with <paramref name="folderId"/> now, from the contact
    /// snapshot and this device's mapping; <paramref name="judgeSession"/> also weighs the
    /// account session (actions do, the access drawer's read-only view does not).</summary>
    private FolderActionPolicyResult ResolveCurrentFolderActionPolicy(string folderId, bool judgeSession = true)
    {
        var folder = _folders.FirstOrDefault(f => string.Equals(f.FolderId, folderId, StringComparison.Ordinal));
        var session = judgeSession
            ? ResolveFolderActionSessionState(
                deviceRevoked: false,
                identityBlocked: IsDeviceIdentityBlocked,
                sessionExpired: _accountSessionExpiredForUi,
                signedOut: !IsSignedIn)
            : FolderSessionState.Valid;
        return LauncherHelpers.ResolveFolderActionPolicy(
            _contactStore.Health,
            _contactStore.Current.Folders,
            folderId,
            folder is not null && !string.IsNullOrWhiteSpace(folder.LocalPath),
            FolderSyncDirection.Unknown,
            session);
    }

    /// <summary>Opens the remove-folder sheet for <paramref name="folderId"/> with the choices
    /// its policy allows, then re-reads ownership in the background.</summary>
    private void OpenRemoveFolderOverlay(string? folderId)
    {
        if (_isClosing || string.IsNullOrWhiteSpace(folderId)) return;
        _pendingRemoveFolderId = folderId;
        _removeFolderReturnFocus = FocusManager?.GetFocusedElement() as Control;
        RemoveFolderTitleText.Text = VellaTor.Core.Localization.Loc.TF("Main_RemoveFolderTitle", ResolveFolderDisplayLabel(folderId));
        UpdateRemoveFolderOwnershipControls(folderId);
        RemoveFolderOverlay.IsVisible = true;
        RemoveFolderCancelButton.Focus();
        _ = RefreshRemoveFolderOwnershipAsync(folderId);
    }

    /// <summary>Shows the remove choices the current policy allows and, for a folder someone
    /// else owns, who owns it.</summary>
    private void UpdateRemoveFolderOwnershipControls(string folderId)
    {
        var policy = ResolveCurrentFolderActionPolicy(folderId, true);
        RemoveFolderStopHereButton.IsEnabled = policy.CanStopHere || policy.CanCleanUpLocally;
        RemoveFolderResetEveryoneButton.IsVisible = policy.CanResetEveryone;
        RemoveFolderDeleteEveryoneButton.IsVisible = policy.CanDeleteEveryone;
        var access = _contactStore.Current.Folders.FirstOrDefault(
            f => string.Equals(f.FolderId, folderId, StringComparison.Ordinal));
        var ownedByOther = access is { IsOwner: false } && !string.IsNullOrWhiteSpace(access.OwnerDisplayName);
        RemoveFolderOwnerText.IsVisible = ownedByOther;
        RemoveFolderOwnerText.Text = ownedByOther ? VellaTor.Core.Localization.Loc.TF("Main_RemoveFolderOwnedBy", access!.OwnerDisplayName) : string.Empty;
    }

    /// <summary>Pauses or resumes one folder: the saved entry, the runner and its agent.</summary>
    private void SetFolderPaused(string? folderId, bool paused)
    {
        if (_isClosing || string.IsNullOrWhiteSpace(folderId)) return;
        var index = _folders.FindIndex(f => string.Equals(f.FolderId, folderId, StringComparison.Ordinal));
        if (index < 0 || _folders[index].Paused == paused) return;
        var entry = _folders[index] with { Paused = paused };
        _folders[index] = entry;
        _folderRunner.SetPaused(folderId, paused);
        if (paused)
            _folderRunner.StopProcessForFolder(folderId);
        else
            StartExactFolderAgentIfSelected(folderId, entry.LocalPath, _accountGeneration.Capture());
        SaveSettings();
        RefreshFolderViewModels();
    }

    /// <summary>The name this device shows for itself (its own name, else the machine name).</summary>
    private string DisplayDeviceName => EnsureLocalDeviceName();

    // ----- Share-link rows -----

    private static string FormatTimeAgo(DateTimeOffset createdAtUtc) => LauncherHelpers.FormatTimeAgo(createdAtUtc);

    /// <summary>Time left before expiry in words ("2 days"); an expired span reads as none left.</summary>
    private static string FormatTimeRemaining(TimeSpan remaining)
        => LauncherHelpers.FormatDurationWords(remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining);

    /// <summary>Downloads so far, against the cap when the link has one ("3 / 5"), else the count.</summary>
    private static string FormatDownloadsUsed(ShareLinkSummary link)
        => link.MaxDownloads is int max
            ? VellaTor.Core.Localization.Loc.TF("Main_ShareLinkDownloadsOfMax", link.DownloadCount, max)
            : VellaTor.Core.Localization.Loc.TF("Main_ShareLinkDownloads", link.DownloadCount);

    /// <summary>Revoked, expired, used up (cap reached) or active, judged at <paramref name="now"/>.</summary>
    private static string FormatShareLinkStatus(ShareLinkSummary link, DateTimeOffset now)
    {
        if (link.RevokedAtUtc.HasValue) return VellaTor.Core.Localization.Loc.T("Main_ShareLinkRevoked");
        if (link.ExpiresAtUtc <= now) return VellaTor.Core.Localization.Loc.T("Main_ShareLinkExpired");
        if (link.MaxDownloads is int max && link.DownloadCount >= max)
            return VellaTor.Core.Localization.Loc.T("Main_ShareLinkUsedUp");
        return VellaTor.Core.Localization.Loc.T("Main_ShareLinkActive");
    }

    /// <summary>True while no sign-out, account teardown or account-store switch is under way,
    /// so an action's results still belong to the account that started it.</summary>
    private bool CheckAccountTransition()
        => !_isClosing
            && !_signOutInProgress
            && !Volatile.Read(ref _accountTeardownInProgress)
            && !_accountStoreSwitchHold;

    /// <summary>Home's "Save" on an incoming file: the transfer save flow (button Tag = transfer id).</summary>
    private void SaveIncomingFileClicked(object? sender, RoutedEventArgs e) => OnSaveTransferClick(sender, e);

    // The backing fields of AddFolderPick's LocalPath and Name (MainWindow.29.axaml.cs declares the
    // properties over them, MainWindow.37.cs the positional constructor that fills them).
    internal sealed partial record AddFolderPick
    {
        private string fnr = LocalPath;
        private string fns = Name;
    }

    /// <summary>A pending join's follow-up work still applies: the window is open, its metadata
    /// wait was not cancelled, and (when it polls) its lease still owns the pending-join poll.</summary>
    private bool IsPendingJoinStillCurrent(PendingJoinPollingOwner.Lease? pollingLease, CancellationToken cancellation)
        => !_isClosing
            && !cancellation.IsCancellationRequested
            && (pollingLease is null || _pendingJoinPollingOwner.IsCurrent(pollingLease));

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

    /// <summary>The contact-clipboard lifecycle and account generation an approval started under
    /// are still live and the window still points at the relay it used.</summary>
    private bool IsCurrentContactClipboardScope(CancellationTokenSource lifecycle, string serverUrl, long generation)
        => IsCurrentContactClipboardLifecycle(lifecycle, generation)
            && string.Equals(
                RelayEndpointResolver.ResolveApiBaseUrl(NormalizeServerAddress(ServerUrlTextBox.Text)).TrimEnd('/'),
                (serverUrl ?? string.Empty).TrimEnd('/'),
                StringComparison.OrdinalIgnoreCase);

    /// <summary>Switches the window to a new device id in memory; the saved settings keep their
    /// routing id until the new session is bound (the caller saves them).</summary>
    private void SetDeviceId(string deviceId)
    {
        _deviceId = deviceId ?? string.Empty;
        RefreshDevicesView();
    }


    // Fields whose types do not compile yet (they stand in files still held out of the build).
    // Once a type compiles, move its field line into MainWindow.Fields.cs.
    // Named controls of MainWindow.axaml whose control types are still held out (see MainWindow.Controls.cs).
    internal global::VellaTor.Launcher.Cross.Controls.UpdateBanner UpdateBannerControl = null!;
    internal global::VellaTor.Launcher.Cross.Controls.UpgradeMomentBanner SecondDeviceBanner = null!;
    internal global::VellaTor.Launcher.Cross.Controls.AppShell Shell = null!;
    internal global::VellaTor.Launcher.Cross.Controls.UpgradeMomentBanner FolderDetailUpgradeBanner = null!;
    internal global::VellaTor.Launcher.Cross.Controls.EmailSignInView OnboardingSignInView = null!;
    internal global::VellaTor.Launcher.Cross.Controls.EmailSignInView SignInDialogView = null!;
    internal global::VellaTor.Launcher.Cross.Controls.UpgradeMomentBanner ManageRelayUpgradeBanner = null!;
    internal global::VellaTor.Launcher.Cross.Controls.UpgradeMomentBanner AddDeviceUpgradeBanner = null!;
    internal global::VellaTor.Launcher.Cross.Controls.FolderAccessDrawer FolderAccessDrawerHost = null!;
    internal global::VellaTor.Launcher.Cross.Controls.MembershipPickerView MembershipPickerHost = null!;

    private ContactSecurityDialog? _accountKeyRecoveryDialog;
    private LogFilter _activeLogFilter = LogFilter.All;
    private readonly Dictionary<string, TransferViewModel> _activeTransfers = new(StringComparer.Ordinal);
    private CoalescedStartupDispatch<AgentStartRequest, AgentStartDispatchOutcome>? _agentStartDispatch;
    private AgentUiAdmission? _agentUiAdmission;
    private readonly AgentUiBoundaryProbe _agentUiBoundaryProbe = new();
    private readonly AgentUiRunLedger _agentUiRuns = new();
    private AppSettings? _appSettings;
    private readonly AttentionTracker _attention = new();
    private BannerSlotController _bannerSlot;
    private readonly BatchNotificationOutbox _batchNotificationOutbox = new();
    private readonly TransferSourceSnapshot<TransferViewModel> _batchRecoverySource = new();
    private ManualTransferBatchPollingService? _batchTransferPolling;
    private Func<string, string, IReadOnlyList<MacOwnKeySlot>, (MacOwnKeyEnrollment? Enrollment, MacOwnKeyBinding? Binding)> _classifyOwedMacPartition;
    private readonly ClipboardCopyService _clipboardCopyService = new();
    private readonly ObservableCollection<ClipboardDeviceViewModel> _clipboardDevices = new();
    private readonly ClipboardHistoryObservation _clipboardHistoryObservation = new();
    private ClipboardSyncService _clipboardSync;
    private readonly TransferSourceSnapshot<TransferViewModel> _clipboardTransferSource = new();
    private CollectionStore _collectionStore;
    private ConnectServerDialog? _connectServerDialog;
    private readonly TransferSourceSnapshot<TransferViewModel> _contactBatchHistorySource = new();
    private IReadOnlyList<IncomingContactBatchOffer> _contactBatchIncoming = Array.Empty<IncomingContactBatchOffer>();
    private ContactBatchPollingService? _contactBatchReceive;
    private readonly ContactBatchReceiveCoordinator _contactBatchReceiveCoordinator = new();
    private ContactBookView _contactBookView;
    private ContactClipboardCoordinator _contactClipboard;
    private readonly ContactClipboardAcknowledgementLedger _contactClipboardAcknowledgements = new();
    private readonly ContactClipboardActionGeneration _contactClipboardActionGeneration = new();
    private readonly ContactClipboardHistoryStore _contactClipboardHistory = new();
    private readonly Dictionary<string, TransferViewModel> _contactClipboardIncomingHistoryRows = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ContactClipboardLifecycle> _contactClipboardLifecycles = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ViewModels.ContactOfferViewModel> _contactClipboardOfferRows = new(StringComparer.Ordinal);
    private readonly ContactClipboardOperationRegistry _contactClipboardOperations = new();
    private readonly ContactClipboardQaScenarios _contactClipboardQaScenarios = new();
    private readonly Dictionary<string, ContactSecuritySnapshot> _contactClipboardSecurity = new(StringComparer.Ordinal);
    private ContactSecurityStoreCache _contactClipboardSecurityStore;
    private readonly Dictionary<string, TransferViewModel> _contactClipboardSentRows = new(StringComparer.Ordinal);
    private readonly TransferSourceSnapshot<TransferViewModel> _contactOfferSource = new();
    private readonly List<ViewModels.ContactOfferViewModel> _contactOffers = new();
    private ContactFolderProjectionClient? _contactProjection;
    private AccountSecuritySnapshot _contactSecurity;
    private DesktopBatchSendCoordinator? _desktopBatchSend;
    private readonly DeviceE2ePublicationService _deviceE2ePublication = new();
    private readonly DeviceFolderOptOuts _deviceFolderOptOuts = new();
    private DiscoveredStartRequest? _discoveredFolderStartPending;
    private DisplayNameChangeNotice? _displayNameChangeNotice;
    private EscapeLayer[]? _escapeLayers;
    private readonly FileSendCoordinator _fileSendCoordinator = new();
    private FileTabController _fileTabController;
    private readonly FolderAddAuthority _folderAddAuthority = new();
    private readonly FolderE2eClient _folderE2eClient = new();
    private FolderKeyStore? _folderKeyStore;
    private FolderOperationCoordinator _folderOperations;
    private readonly FolderRemovalPersistenceCoordinator _folderRemovalPersistence = new();
    private FolderRunnerService _folderRunner;
    private readonly FolderScanLatch _folderScans = new();
    private UiRefreshBatch? _folderStateRefresh;
    private readonly ObservableCollection<FolderViewModel> _folderViewModels = new();
    private GuiExecutor _guiExecutor;
    private readonly IdleAutoConfirmPackage _idleAutoConfirmPackage = new();
    private readonly IncomingContactBatchOfferLedger _incomingContactBatchOffers = new();
    private ShareUploadRequest? _inlineShareRetryRequest;
    private InviteService _inviteService;
    private DeviceLinkMintResult? _lastDeviceLinkMint;
    private readonly Dictionary<string, FolderStatusDiagnosisSnapshot> _lastDiagnosisSnapshotByFolder = new(StringComparer.Ordinal);
    private readonly LastKnownRowCache _lastKnownRows = new();
    private readonly Dictionary<string, (FolderStatusSignal Signal, DateTimeOffset ObservedUtc)> _lastLegacyStatusByFolder = new(StringComparer.Ordinal);
    private ManualSendRequest? _lastManualSendRequest;
    private RelayQuotaResponse? _lastRelayQuota;
    private SyncAttentionTarget? _lastSyncAttentionTarget;
    private UploadsHeldBannerKind _lastUploadsHeldBannerKind;
    private readonly LinkedDevicesJanitor _linkedDevicesJanitor = new();
    private readonly ObservableCollection<ManageRelayLinkRowViewModel> _manageRelayLinks = new();
    private RemoteDesktopCredentialStore? _managedRemoteDesktopCredentials;
    private RemoteDesktopSessionService? _managedRemoteDesktopSession;
    private RemoteDesktopBackendConfigurationService? _managedRemoteDesktopSetup;
    private RemoteDesktopTargetService? _managedRemoteDesktopTarget;
    private readonly ManualTransferPollEpisodes _manualPollEpisodes = new();
    private readonly ManualTransferE2eClientCache _manualTransferE2eClientCache = new();
    private readonly ManualTransferQuarantine _manualTransferQuarantine = new();
    private readonly TransferSourceSnapshot<TransferViewModel> _manualTransferSource = new();
    private readonly ManualUploadReadout _manualUploads = new();
    private MembershipMutationClient? _membershipMutations;
    private readonly TransferSourceSnapshot<TransferViewModel> _ownBatchHistorySource = new();
    private readonly PendingLogBuffer _pendingDiagnosticLogEntries = new();
    private readonly PendingLogBuffer _pendingLogEntries = new();
    private MembershipChangeRequest? _pendingMembershipChange;
    private ContactCardViewModel? _pendingRemoveContactCard;
    private PlanState? _planState;
    private readonly ReceivedReceiptJournal _receiptJournal = new();
    private readonly ReceivedAckReplay _receivedAckReplay = new();
    private ReceivedContactBatchStore _receivedContactBatchStore;
    private ReceivedFolderSaveCoordinator? _receivedFolderSaveCoordinator;
    private readonly ReceivedTransferStore _receivedStore = new();
    private readonly ObservableCollection<TransferViewModel> _receivedTransfers = new();
    private readonly RelayHealthPolicy _relayHealthPolicy = new();
    private readonly RelayUsageRefreshGenerationGate _relayUsageRefreshGeneration = new();
    private RemoteAccessInvalidation? _remoteAccessShownInvalidation;
    private ReplacementEpochMintRunner _replacementEpochMintRunner;
    private Func<AppSettings, string?, bool> _retireMacPartitionForTeardown;
    private AccountSessionStore _sessionStore;
    private SettingsStore _settingsStore;
    private ShareLinkCoordinator _shareLinkCoordinator;
    private ShareLinkLocalStore _shareLinkLocalStore;
    private ShareUploadRequest? _shareUploadRequest;
    private SingleCollectionController _singleCollectionController;
    private SingleCollectionReceipt? _singleCollectionReceipt;
    private Task<StartupFolderSessionPreparation.Result>? _startupFolderPreparation;
    private readonly Dictionary<string, RetiredStatusEnvelopeState> _statusEnvelopeStateByFolder = new(StringComparer.Ordinal);
    private SyncCheckService? _syncCheck;
    private readonly Dictionary<string, SyncCheckResultProof> _syncCheckProofByFolder = new(StringComparer.Ordinal);
    private DataRootService _tbDataRootService;
    private readonly SyncTelemetryTracker _telemetry = new();
    private ThemeService _themeService;
    private TransferQueue? _transferQueue;
    private readonly ObservableCollection<TransferViewModel> _transferViewModels = new();
    private UpdateChecker? _updateChecker;
    private UploadPillState? _uploadPillState;
    private VisibilityOwedSnapshot? _visibilityOwedSnapshot;
}
