/*
 * Holds the shared state of the main window (sub-views, pending join-approval and send state, and
 * timing constants) and the small event handlers that pass UI events on to the rest of the class.
 * Key-recovery reporting and join-grant recovery check an account generation, the closing flag and
 * the captured credentials before they touch any view, so a stale attempt does nothing.
 * Transfer-row handlers pick a path by checking the id against the contact clipboard offers, then
 * pending batch rows, then plain contact offers. Send requests retire any pending contact
 * clipboard send lease before they replace it. Window close detaches the remote-access events and
 * disposes the service registrations.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using QRCoder;
using VellaTor.Core.Devices;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.ViewModels;


namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Static, so one set of entries is shared by every MainWindow instance and outlives any single
    /// window; keys are cause strings compared ordinally, so the comparison is case-sensitive.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> ReportedJoinApproveStoreCauses =
        new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
    /// <summary>
    /// IsJoinGrantRecoveryCurrent requires this to equal the request's JoinRequestId, so a recovery
    /// counts as current only while this id still matches.
    /// </summary>
    private string? _joinGrantRecoveryRequestId;
    /// <summary>
    /// OnAddDeviceCopyFeedbackClosed dereferences this with the null-forgiving operator, so it must
    /// be assigned before that handler can fire.
    /// </summary>
    private DispatcherTimer? _addDeviceCopyFeedbackTimer;

    // Navigation key for the Send surface — never localized.

    private const string SendRoute = "send";

    /// <summary>
    /// Used for the stored user id check in IsJoinGrantRecoveryCurrent and as the target of
    /// SaveSettingsWithReadbackAsync.
    /// </summary>
    private readonly VellaTor.Launcher.Cross.Services.ISettingsService _settingsService;

    /// <summary>
    /// Once set, IsKeyRecoveryAttemptCurrent returns false for every generation, so no key-recovery
    /// status is reported during or after close.
    /// </summary>
    private bool _isClosing;

    // Explicit authentication, verification state, and sign-in UX.
    private readonly AuthTokenService _auth;
    /// <summary>
    /// Key-recovery reporting passes its generation here; when IsCurrent returns false for it, all
    /// of its UI updates are dropped.
    /// </summary>
    private readonly AccountGenerationGate _accountGeneration;
    /// <summary>
    /// Each entry is disposed on window close and the list is then cleared, so a repeated close
    /// handler finds nothing left to dispose.
    /// </summary>
    private readonly List<IDisposable> _windowServiceRegistrations;
    /// <summary>
    /// Compared with both the handler's device argument and the stored session's DeviceId during
    /// join-grant recovery.
    /// </summary>
    private string _deviceId = string.Empty;

    /// <summary>
    /// Updated by OnReceivedFolderSaved before the settings view is told about the saved path.
    /// </summary>
    private string _receivedFolder = string.Empty;

    /// <summary>
    /// Read only through Volatile.Read, so a reader on another thread sees the latest written
    /// generation.
    /// </summary>
    private long _receivedFolderLifecycleGeneration;

    /// <summary>
    /// Declared non-null with null!, so it has to be assigned before OnWindowClosedReleaseServices
    /// detaches its TunnelClosed and TunnelStateChanged handlers.
    /// </summary>
    private RemoteAccessService _remoteAccess = null!;

    /// <summary>
    /// A join-grant recovery is current only when the owner argument is non-blank and equal to
    /// this.
    /// </summary>
    private string? _verifiedUserId;

    /// <summary>
    /// Cleared together with the pending single collection and the contact clipboard send when the
    /// send panel closes.
    /// </summary>
    private string? _sendPanelTransferId;
    /// <summary>
    /// The recovery check requires this id, the request object's id and _joinGrantRecoveryRequestId
    /// to all agree.
    /// </summary>
    private string? _pendingJoinRequestId;
    /// <summary>
    /// Compared by reference in IsJoinGrantRecoveryCurrent, so an equal but different request
    /// object does not count as the same card.
    /// </summary>
    private PendingJoinRequest? _pendingJoinApprovalRequest;

    /// <summary>
    /// The token and server captured here must equal the values the recovery started with; a change
    /// in either makes the recovery stale.
    /// </summary>
    private string? _pendingJoinApprovalAccessToken;
    private string? _pendingJoinApprovalApiServerUrl;

    // Sync dashboard sub-view
    private SyncDashboardView? _dashboard;

    // Manual send sub-view
    private ManualSendView? _manualSendView;
    /// <summary>Why the manual send page is open: a file send or a
    /// clipboard send.</summary>
    private ManualSendOperation _manualSendOperation;
    /// <summary>
    /// Set when a targeted clipboard send starts and cleared when a contact clipboard send replaces
    /// it, so at most one of the two clipboard sends is pending.
    /// </summary>
    private TargetedClipboardSendRequest? _pendingTargetedClipboardSend;
    /// <summary>
    /// Holds the client event id of the current targeted clipboard send, marked through
    /// MarkRichIntent when rich content was discarded.
    /// </summary>
    private string? _targetedClipboardClientEventId;

    // Folder-centric sub-view.
    private FolderMembersView? _folderMembersView;

    // Settings sub-view
    private SettingsView? _settingsView;

    // Devices and transfers sub-views
    private DevicesView? _devicesView;
    /// <summary>
    /// Transfers sub-view; TransfersViewContent returns it as the page content.
    /// </summary>
    private TransfersView? _transfersView;

    // Normalized snapshot of the server URL field text.
    private volatile string? _serverUrlSnapshot;

    /// <summary>
    /// Per-folder deadlines keyed by folder id with ordinal comparison; emptied on window close.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _folderDiagnosisDeadlineByFolder =
        new(StringComparer.Ordinal);

    /// <summary>Latches true once the window has closed.</summary>
    private bool _folderDiagnosisLifetimeClosed;
    /// <summary>
    /// Stopped on window close after the lifetime latch is set.
    /// </summary>
    private DispatcherTimer? _folderDiagnosisDeadlineTimer;

    /// <summary>
    /// Dropped when the send panel closes.
    /// </summary>
    private PendingSingleCollection? _pendingSingleCollection;

    /// <summary>
    /// Membership in this map decides whether accept, decline and block act on a contact clipboard
    /// offer or on another kind of transfer.
    /// </summary>
    private readonly Dictionary<string, ContactClipboardOfferDto> _contactClipboardOffers =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Before this is replaced or cleared, its SendLease is retired, so a superseded request's
    /// lease does not stay active.
    /// </summary>
    private ContactClipboardSendRequest? _pendingContactClipboardSend;

    internal static readonly TimeSpan CardDuration = TimeSpan.FromSeconds(6);
    internal static readonly TimeSpan InfoCardMinimumVisible = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Candidate health endpoint paths, from the most specific readiness path to the plain health
    /// path.
    /// </summary>
    private static readonly string[] HealthCheckPaths = { "/health/ready", "/ready", "/health/live", "/health" };
    /// <summary>
    /// Tied to DevicePresencePolicy.OnlineWindow, so the online threshold changes whenever that
    /// policy value changes.
    /// </summary>
    private static readonly TimeSpan OnlineThreshold = DevicePresencePolicy.OnlineWindow;
    internal static readonly TimeSpan ServerCheckDoubleClickWindow = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan DeviceRefreshWatchdogTimeout = TimeSpan.FromSeconds(25);
    /// <summary>
    /// Offered expiry choices in hours: 1 hour, 24 = one day, 48 = two days, 168 = seven days.
    /// </summary>
    internal static readonly int[] ShareLinkExpiryHourOptions = { 1, 24, 48, 168 };
    internal static readonly TimeSpan ReceivedFolderCheckingNoticeAfter = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan CustodyParkAgentExitBudget = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan RelayHealthProbeTimeout = TimeSpan.FromSeconds(12);
    /// <summary>
    /// Derived from the probe timeout: 12 s + 1 s = 13 s, so the grace always runs one second
    /// longer than a relay health probe.
    /// </summary>
    private static readonly TimeSpan ConnectivityDiagnosisGrace = RelayHealthProbeTimeout + TimeSpan.FromSeconds(1);
    private static readonly TimeSpan RelayHealthHeartbeatInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// 90 s is three 30 s heartbeat intervals.
    /// </summary>
    private static readonly TimeSpan RelayHeartbeatStarvationTolerance = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan FolderGoneRecheckInterval = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan RelayRequestTimeout = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan ReceiveFailureReminderInterval = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan HistoryRecallPatience = TimeSpan.FromMinutes(2);
    private static readonly string[] QaVisualStateIds =
    {
        "F01", "F02", "F03", "F04", "F05",
        "C01", "C02", "C03", "C04", "C05",
        "A01", "A02",
        "P01", "P02", "P03",
        "S01", "S02",
        "T01",
        "D01", "D02",
    };
    /// <summary>
    /// Case-insensitive property matching, so JSON property names need not match the DTO's casing.
    /// </summary>
    private static readonly JsonSerializerOptions OfferJsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly TimeSpan DeletionVerificationWindow = TimeSpan.FromMinutes(15);
    /// <summary>
    /// A mutable static delegate that defaults to Directory.Exists; because it is not readonly,
    /// assigning it changes the stopped-path check for every window.
    /// </summary>
    internal static Func<string, bool> StoppedPathExists = Directory.Exists;
    /// <summary>
    /// Also mutable and static; any new value applies to every window.
    /// </summary>
    internal static TimeSpan StoppedPathProbeBudget = TimeSpan.FromSeconds(3);
    /// <summary>
    /// With the fast interval across the whole fast window, 30 min / 15 s gives 120 polls.
    /// </summary>
    private static readonly TimeSpan OwnDeviceKeyApprovalFastPoll = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan OwnDeviceKeyApprovalSlowPoll = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan OwnDeviceKeyApprovalFastWindow = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan OwnDeviceKeyApprovalAutoRetry = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan OwnDeviceKeyApprovalAutoCreateEvery = TimeSpan.FromHours(24);
    private static readonly TimeSpan PublicIpCopiedFeedback = TimeSpan.FromSeconds(1.5);
    internal static readonly TimeSpan ShellLinkPreparingNoticeDelay = TimeSpan.FromSeconds(2);
    internal static readonly TimeSpan ShellColdStartSessionGrace = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan ShellColdStartSessionRetryDelay = TimeSpan.FromSeconds(3);
    internal static readonly TimeSpan ShellTargetWaitPoll = TimeSpan.FromSeconds(1);

    // Own-account key recovery reporting.

    private bool IsKeyRecoveryAttemptCurrent(long generation)
        => !_isClosing && _accountGeneration.IsCurrent(generation);

    /// <summary>
    /// Always updates the devices view when the attempt is current. It overwrites the send view's
    /// status only when that view already shows a status whose revision still equals the caller's
    /// revision and no send is in flight. In that case it writes the failure, stores the new
    /// revision back through the ref so the caller's next report can overwrite again, and returns
    /// true. Otherwise it returns false and leaves the send status alone.
    /// </summary>
    private bool ReportKeyRecoveryStatus(string message, bool retry, long generation,
        bool updateSendStatus, ref long revision)
    {
        if (IsKeyRecoveryAttemptCurrent(generation))
            _devicesView.SetKeyRecoveryStatus(message);
        if (IsKeyRecoveryAttemptCurrent(generation) && updateSendStatus
            && _manualSendView.HasSendStatus
            && _manualSendView.StatusRevision == revision
            && !_manualSendView.IsSendInFlight)
        {
            _manualSendView.SetSendFailed(message, retry, false);
            revision = _manualSendView.StatusRevision;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns at once for a stale attempt. Otherwise it maps the error code to a message key, a
    /// recovery key and an approval flag. The recovery action is offered on the send view only when
    /// ReportKeyRecoveryStatus actually rewrote the send status. The approval requirement is noted
    /// when flagged, and a toast is shown in every current case.
    /// </summary>
    private void ReportKeyRecoveryFailure(long generation, bool updateSendStatus, ref long revision,
        string? errorCode = null)
    {
        if (!IsKeyRecoveryAttemptCurrent(generation))
            return;
        var (messageKey, recoveryKey, requiresApproval) = OwnAccountKeyRecoveryFailure(errorCode);
        var message = Loc.T(messageKey);
        if (ReportKeyRecoveryStatus(message, false, generation, updateSendStatus, ref revision))
            _manualSendView.OfferKeyRecovery(recoveryKey, null);
        if (requiresApproval)
            NoteOwnDeviceKeyApprovalRequired(true);
        ShowToast(Loc.T("KeyRecovery_Title"), message);
    }

    // A join-grant recovery still applies only while the same approval card,
    // credentials, account and device are showing.
    private bool IsJoinGrantRecoveryCurrent(CancellationTokenSource lifecycle, long generation, PendingJoinRequest request,
        string? token, string? server, string? owner, string device)
    {
        // Every one of these must hold: the contact clipboard lifecycle and generation are
        // current, the approval overlay is visible, the same request object and id are pending,
        // the captured token and server are unchanged, the owner is non-blank and verified, and
        // the device matches.
        if (IsCurrentContactClipboardLifecycle(lifecycle, generation)
            && ApproveJoinOverlay.IsVisible
            && ReferenceEquals(request, _pendingJoinApprovalRequest)
            && _pendingJoinRequestId == request.JoinRequestId
            && _joinGrantRecoveryRequestId == request.JoinRequestId
            && _pendingJoinApprovalAccessToken == token
            && _pendingJoinApprovalApiServerUrl == server
            && !string.IsNullOrWhiteSpace(owner)
            && _verifiedUserId == owner
            && _deviceId == device)
        {
            // The settings user id, trimmed, must also equal the owner, and the stored session
            // must belong to the same owner and device; relay permission for the server then
            // decides. Failing any check returns false.
            if (_settingsService.Raw?.UserId?.Trim() == owner)
            {
                var session = _auth.ReadAccountSession();
                if (session is not null && session.OwnerUserId == owner && session.DeviceId == device)
                    return _auth.SessionAllowsRelay(session, server);
            }
        }
        return false;
    }

    private void OnAddDeviceCopyFeedbackElapsed(object? sender, EventArgs e)
        => ResetAddDeviceCopyFeedback();

    /// <summary>
    /// Stops the timer and unsubscribes from culture changes, so the feedback text is no longer
    /// refreshed after the feedback closes.
    /// </summary>
    private void OnAddDeviceCopyFeedbackClosed(object? sender, EventArgs e)
    {
        _addDeviceCopyFeedbackTimer!.Stop();
        Loc.Instance.CultureChanged -= RefreshAddDeviceCopyFeedback;
    }

    /// <summary>
    /// A child blocks when its ZIndex is 20 or more and it is visible and hit-testable; for
    /// example, a ZIndex of 19 never counts. The notification card and the upload pill are excluded
    /// even when they match.
    /// </summary>
    private bool IsBlockingOverlayChild(Control child)
        => child.ZIndex >= 20
           && child.IsVisible
           && child.IsHitTestVisible
           && child != InAppNotificationCard
           && child != UploadPill;

    /// <summary>
    /// Built from the same Unix-millisecond clock as ContactClipboardNowUnixMs, so both readings
    /// agree to the millisecond.
    /// </summary>
    private DateTimeOffset ContactClipboardNow()
        => DateTimeOffset.FromUnixTimeMilliseconds(ContactClipboardNowUnixMs());

    /// <summary>
    /// Retires the settings view's code-driven text, then sets the lifetime latch before it stops
    /// the deadline timer and clears the deadlines. It then detaches the tunnel events and disposes
    /// every registration before emptying the list.
    /// </summary>
    private void OnWindowClosedReleaseServices(object? sender, EventArgs e)
    {
        _settingsView.RetireCodeDrivenText();
        _folderDiagnosisLifetimeClosed = true;
        _folderDiagnosisDeadlineTimer?.Stop();
        _folderDiagnosisDeadlineByFolder.Clear();
        _remoteAccess.TunnelClosed -= RemoteTunnelClosed;
        _remoteAccess.TunnelStateChanged -= RemoteTunnelStateChanged;
        foreach (var registration in _windowServiceRegistrations)
            registration.Dispose();
        _windowServiceRegistrations.Clear();
    }

    private bool IsWindowClosing() => _isClosing;

    private Task<bool> SaveSettingsWithReadbackAsync(LauncherSettings settings)
        => SaveWithReadbackAsync(_settingsService, settings);

    /// <summary>
    /// Stores the path first, then marks it saved in the settings view.
    /// </summary>
    private void OnReceivedFolderSaved(string path)
    {
        _receivedFolder = path;
        _settingsView.MarkReceivedFolderSaved(path);
    }

    private void ShowSettingsSavedToast()
        => ShowToast(Loc.T("Main_ToastTitle_Settings"), Loc.T("Main_SettingsSaved"));

    private void ShowSettingsUnexpectedErrorToast()
        => ShowFailureToast(Loc.T("Main_ToastTitle_Settings"), Loc.T("Main_UnexpectedError"));

    private long ReadReceivedFolderLifecycleGeneration()
        => Volatile.Read(ref _receivedFolderLifecycleGeneration);

    private void OnOpenFolderFailed(object? sender, string path)
        => ShowToast(Loc.T("Main_ToastTitle_Settings"), Loc.T("Folders_OpenFolderFailed"));

    private void OnSignInRequested(object? sender, EventArgs e) => OpenSignInDialog(false);

    private void OnAccountSignInRequested(object? sender, EventArgs e) => OpenSignInDialog(false);

    /// <summary>
    /// Supersedes any typed-path check still running before it hands the chosen path to
    /// OnReceivedFolderChosen.
    /// </summary>
    private Task OnReceivedFolderChosenAsync(object? sender, string path)
    {
        SupersedeTypedReceivedFolderCheck();
        return OnReceivedFolderChosen(sender, path);
    }

    private void OnReceivedFolderEditing(object? sender, EventArgs e)
        => SupersedeTypedReceivedFolderCheck();

    /// <summary>
    /// async void: an exception from the awaited task is raised on the synchronization context and
    /// is not returned to the event source.
    /// </summary>
    private async void OnRecoverOwnAccountKeysRequested(object? sender, EventArgs e)
        => await RecoverOwnAccountKeysAsync(false);

    /// <summary>
    /// Batch sends are observed before all transfer sources are refreshed.
    /// </summary>
    private async void OnTransfersRefreshRequested(object? sender, EventArgs e)
    {
        ObserveBatchSendsNow();
        await RefreshAllTransferSourcesAsync();
    }

    private void OnNavigateToSendRequested(object? sender, EventArgs e) => Shell.NavigateTo(SendRoute);

    /// <summary>
    /// The title is the link text with trailing spaces and arrows trimmed; for example, "Help →"
    /// becomes "Help".
    /// </summary>
    private void OnTransfersHelpRequested(object? sender, EventArgs e)
        => ShowToast(Loc.T("Transfers_Empty_Link").TrimEnd(' ', '→'), Loc.T("Transfers_Help_Body"));

    // Transfer row actions.

    private async void OnTransferAcceptRequested(object? sender, string id)
    {
        // Routing order: a contact clipboard offer id wins, then a pending contact batch row is
        // accepted as a batch, and any other id is treated as a single contact offer.
        if (_contactClipboardOffers.ContainsKey(id))
        {
            await AcceptContactClipboardOfferAsync(id);
            return;
        }
        var batchRow = PendingContactBatchRow(id);
        if (batchRow is not null)
            await ContactBatchDecisionAsync(batchRow, true);
        else
            await AcceptContactOfferAsync(id);
    }

    private async void OnContactClipboardArchiveRequested(object? sender, string id)
    {
        // Cancellation ends the archive silently; any other exception is logged under
        // CONTACT-CLIPBOARD and shown as a failure toast.
        try
        {
            await ArchiveContactClipboardOfferAsync(id);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            DiagLog.Fail("CONTACT-CLIPBOARD", "archive", "clipboard archive failed", ex);
            ShowFailureToast(Loc.T("Transfers_Type_Clipboard"), Loc.T("ContactClipboard_ArchiveFailed"));
        }
    }

    private async void OnContactClipboardRowAcceptRequested(object? sender, string id)
    {
        // Row ids that do not parse into an offer id are ignored.
        if (ContactClipboardRowId.TryParseOfferId(id, out var offerId))
            await AcceptContactClipboardOfferAsync(offerId);
    }

    /// <summary>
    /// Uses the same routing as accept, with false as the batch decision.
    /// </summary>
    private async void OnTransferDeclineRequested(object? sender, string id)
    {
        if (_contactClipboardOffers.ContainsKey(id))
        {
            await DeclineContactClipboardOfferAsync(id);
            return;
        }
        var batchRow = PendingContactBatchRow(id);
        if (batchRow is not null)
            await ContactBatchDecisionAsync(batchRow, false);
        else
            await DeclineContactOfferAsync(id);
    }

    private async void OnOfferKeyChangeReviewRequested(object? sender, string senderUserId)
        => await RefreshContactClipboardSecurityAsync(senderUserId, true,
            ContactSecurityReviewOrigin.OfferKeyChange, false);

    /// <summary>
    /// Unlike accept and decline, there is no batch-row branch: any id not in the offer map goes to
    /// sender blocking.
    /// </summary>
    private async void OnTransferBlockRequested(object? sender, string id)
    {
        if (_contactClipboardOffers.ContainsKey(id))
            await BlockContactClipboardOfferAsync(id);
        else
            await BlockOfferSenderAsync(id);
    }

    /// <summary>
    /// Chooses by the row id's format rather than by membership in the offer map, so a clipboard
    /// row no longer in the map is still recalled.
    /// </summary>
    private async void OnTransferWithdrawRequested(object? sender, string id)
    {
        if (ContactClipboardRowId.IsContactClipboardRow(id))
            await RecallContactClipboardOfferAsync(id);
        else
            await WithdrawContactOfferAsync(id);
    }

    private void OnTransferFileGone(object? sender, TransferDirection direction)
    {
        var (title, body) = FileGoneToast(direction);
        ShowToast(title, body);
    }

    /// <summary>
    /// The exit code picks the message: an exit that means no application gives the no-application
    /// text, and any other failure gives the generic one.
    /// </summary>
    private void OnTransferFileOpenFailed(object? sender, int exitCode)
        => ShowFailureToast(Loc.T("Shell_NavTransfers"),
            Loc.T(FolderOpener.OpenExitMeansNoApplication(exitCode)
                ? "Main_FileOpenNoApplication"
                : "Main_FileOpenFailed"));

    // Folder access drawer and membership picker.

    private void OnFolderAccessDrawerCloseRequested(object? sender, EventArgs e) => CloseFolderAccessDrawer();

    private void OnMembershipPickerCloseRequested(object? sender, EventArgs e) => CloseMembershipPicker();

    private async void OnMembershipPickerFolderAccessRequested(object? sender, (string, string) target)
    {
        // While the picker is visible with staged work, the request is ignored so that work is not
        // discarded by closing the picker.
        if (MembershipPickerHost.IsVisible && MembershipPickerHost.HasStagedWork)
            return;
        CloseMembershipPicker();
        Shell.NavigateTo("folders");
        // The tuple's two strings are passed in order as the drawer's first two arguments.
        await OpenFolderAccessDrawerAsync(target.Item1, target.Item2, null, true);
    }

    // Shell page content.

    private Control DashboardViewContent()
    {
        // The home screen lists the window's folder rows.
        _dashboard.FindControl<ItemsControl>("FoldersList")!.ItemsSource = _folderViewModels;
        return _dashboard;
    }

    private Control SendViewContent() => _manualSendView;

    private Control TransfersViewContent() => _transfersView;

    private Control FoldersViewContent() => _folderMembersView;

    private Control DevicesViewContent() => _devicesView;

    private Control SettingsViewContent() => _settingsView;

    /// <summary>
    /// Throws an InvalidOperationException naming the missing control instead of returning null.
    /// </summary>
    private T DashboardControl<T>(string name) where T : Control
        => _dashboard.FindControl<T>(name)
           ?? throw new InvalidOperationException("Control '" + name + "' not found in SyncDashboardView");

    private T SettingsControl<T>(string name) where T : Control
        => _settingsView.FindControl<T>(name)
           ?? throw new InvalidOperationException("Control '" + name + "' not found in SettingsView");

    private void OnServerUrlPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only Text changes update the snapshot; the field is volatile, so readers on other
        // threads see the latest normalized value.
        if (e.Property == TextBox.TextProperty)
            _serverUrlSnapshot = NormalizeServerUrlSnapshot(e.NewValue as string);
    }

    // Detach handlers for culture and service notifications.

    private void StopRelocalizingPlansReason(object? sender, EventArgs e)
        => Loc.Instance.CultureChanged -= RenderPlansReason;

    /// <summary>
    /// Same pattern as the method above: when raised as an event handler it detaches its
    /// culture-change handler.
    /// </summary>
    private void StopReapplyingDashboardButtonText(object? sender, EventArgs e)
        => Loc.Instance.CultureChanged -= ReapplyDashboardButtonText;

    private void StopUpdatingPreviousAccountFolderNotice(object? sender, EventArgs e)
        => Loc.Instance.CultureChanged -= UpdatePreviousAccountFolderNotice;

    private void OnPreviousAccountFolderNoticeRecheck(object? sender, EventArgs e)
        => RecheckPreviousAccountFolderNotice();

    private void StopRelocalizingContactClipboardStorageStatus(object? sender, EventArgs e)
        => Loc.Instance.CultureChanged -= RelocalizeContactClipboardStorageStatus;

    private void StopRelocalizingApproveJoinStatus(object? sender, EventArgs e)
        => Loc.Instance.CultureChanged -= RelocalizeApproveJoinStatusOnCultureChange;

    private void StopRelocalizingFolderWideConfirmation(object? sender, EventArgs e)
        => Loc.Instance.CultureChanged -= RelocalizeFolderWideConfirmation;

    private void StopRelocalizingFolderStatusRows(object? sender, EventArgs e)
        => Loc.Instance.CultureChanged -= RelocalizeFolderStatusRows;

    private void StopRelocalizingSettingsPanels(object? sender, EventArgs e)
        => Loc.Instance.CultureChanged -= RelocalizeSettingsPanels;

    private void StopRelocalizingSyncCounters(object? sender, EventArgs e)
        => Loc.Instance.CultureChanged -= RelocalizeSyncCounters;

    private void StopRelocalizingTransferProjection(object? sender, EventArgs e)
        => Loc.Instance.CultureChanged -= RelocalizeTransferProjection;

    private void StopRelocalizingFolderScopeTitle(object? sender, EventArgs e)
        => Loc.Instance.CultureChanged -= RelocalizeFolderScopeTitle;

    private void StopRelocalizingPeerPresence(object? sender, EventArgs e)
        => Loc.Instance.CultureChanged -= RelocalizePeerPresence;

    /// <summary>
    /// UploadLedgerStartup.Changed is static, and a static event keeps its subscriber reachable
    /// until the handler is removed.
    /// </summary>
    private void StopObservingUploadsHeld(object? sender, EventArgs e)
        => UploadLedgerStartup.Changed -= OnUploadsHeldChanged;

    private void StopObservingDeferredResetClearStuck(object? sender, EventArgs e)
        => FolderKeyStore.DeferredResetClearStuck -= OnDeferredResetClearStuck;

    private void StopRefreshingUploadsHeldBanner(object? sender, EventArgs e)
        => Loc.Instance.CultureChanged -= RefreshUploadsHeldBanner;

    // Log filter buttons.

    private void OnLogFilterAllClick(object? sender, RoutedEventArgs e) => SetLogFilter(LogFilter.All);

    private void OnLogFilterImportantClick(object? sender, RoutedEventArgs e) => SetLogFilter(LogFilter.Important);

    private void OnLogFilterErrorsClick(object? sender, RoutedEventArgs e) => SetLogFilter(LogFilter.Errors);

    // Folder row menu actions; the row's folder id is carried in the control's Tag.

    private void OnRemoveFolderClick(object? sender, RoutedEventArgs e)
        => OpenRemoveFolderOverlay((sender as Control)?.Tag?.ToString());

    private void OnInviteToFolderClick(object? sender, RoutedEventArgs e)
        => OpenInviteOverlayForFolder((sender as Button)?.Tag?.ToString(), false);

    /// <summary>
    /// Blank or missing Tag ids are ignored, and the overlay task is discarded rather than awaited.
    /// </summary>
    private void OnFolderScopeClick(object? sender, RoutedEventArgs e)
    {
        var folderId = (sender as Button)?.Tag?.ToString();
        if (!string.IsNullOrWhiteSpace(folderId))
            _ = OpenScopeOverlayAsync(folderId, false);
    }

    /// <summary>
    /// Pause passes true; the resume handler below passes false for the same folder id.
    /// </summary>
    private void OnPauseFolderClick(object? sender, RoutedEventArgs e)
        => SetFolderPaused((sender as Control)?.Tag?.ToString(), true);

    private void OnResumeFolderClick(object? sender, RoutedEventArgs e)
        => SetFolderPaused((sender as Control)?.Tag?.ToString(), false);

    private void OnRenameFolderClick(object? sender, RoutedEventArgs e)
        => OpenRenameFolderOverlay((sender as Control)?.Tag?.ToString());

    /// <summary>
    /// Fire-and-forget: the dialog task is discarded, so its result and any failure are not seen
    /// here.
    /// </summary>
    private void OnRecoverDeletedClick(object? sender, RoutedEventArgs e)
        => _ = OpenRecoverDeletedDialogAsync((sender as Control)?.Tag?.ToString());

    private void OnRebindFolderClick(object? sender, RoutedEventArgs e)
        => _ = RebindFolderToExistingLocalCopyAsync((sender as Control)?.Tag?.ToString());

    private void OnFolderDetailClick(object? sender, RoutedEventArgs e)
        => OpenFolderDetailFromControl((sender as Control)?.Tag?.ToString(), sender as IInputElement);

    private void OnSaveIncomingFileClick(object? sender, RoutedEventArgs e) => SaveIncomingFileClicked(sender, e);

    // Send page requests.

    private async void OnManualFileSendRequested(object? sender, ManualSendTarget target)
    {
        // Retires the previous contact clipboard lease before dropping it and switching the page
        // to a file send.
        _pendingContactClipboardSend?.SendLease.Retire();
        _pendingContactClipboardSend = null;
        _manualSendOperation = ManualSendOperation.File;
        await SendManualFileAsync(target);
    }

    private async void OnSendClipboardCaptureRequested(object? sender, EventArgs e)
        => await CaptureSendClipboardSnapshotAsync();

    /// <summary>
    /// Resets all per-send state, retiring the contact clipboard lease before the reference is
    /// cleared.
    /// </summary>
    private void OnSendPanelClosed(object? sender, EventArgs e)
    {
        _sendPanelTransferId = null;
        _pendingSingleCollection = null;
        _pendingContactClipboardSend?.SendLease.Retire();
        _pendingContactClipboardSend = null;
    }

    private async void OnTargetedClipboardSendRequested(object? sender, TargetedClipboardSendRequest request)
    {
        _pendingContactClipboardSend?.SendLease.Retire();
        _pendingContactClipboardSend = null;
        _manualSendOperation = ManualSendOperation.Clipboard;
        _pendingTargetedClipboardSend = request;
        // Format "N" gives 32 hex digits without hyphens.
        var clientEventId = Guid.NewGuid().ToString("N");
        _targetedClipboardClientEventId = request.RichWasDiscarded
            ? TargetedClipboardSendService.MarkRichIntent(clientEventId)
            : clientEventId;
        // The operation is begun before the send and passed in along with the client event id
        // stored above.
        var operation = BeginTargetedClipboardOperation();
        await SendTargetedClipboardAsync(request, _targetedClipboardClientEventId, operation);
    }

    private async void OnClipboardContactSecurityRefresh(object? sender, string contactUserId)
        => await RefreshContactClipboardSecurityAsync(contactUserId, false,
            ContactSecurityReviewOrigin.Clipboard, false);

    private async void OnClipboardContactSecurityReview(object? sender, string contactUserId)
        => await RefreshContactClipboardSecurityAsync(contactUserId, true,
            ContactSecurityReviewOrigin.Clipboard, false);

    private async void OnFileKeyChangeReviewRequested(object? sender, string contactUserId)
        => await RefreshContactClipboardSecurityAsync(contactUserId, true,
            ContactSecurityReviewOrigin.FileKeyChange, false);

    private async void OnContactClipboardSendRequested(object? sender, ContactClipboardSendRequest request)
    {
        // Unlike the targeted path, this clears the targeted request and then replaces the contact
        // request with the new one instead of leaving it null.
        _pendingContactClipboardSend?.SendLease.Retire();
        _pendingTargetedClipboardSend = null;
        _manualSendOperation = ManualSendOperation.Clipboard;
        _pendingContactClipboardSend = request;
        var operation = BeginTargetedClipboardOperation();
        await SendContactClipboardAsync(request, operation);
    }
}
