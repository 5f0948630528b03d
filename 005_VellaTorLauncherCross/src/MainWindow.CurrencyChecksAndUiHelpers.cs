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
    /// The last agent status report of each folder this device syncs now: the evidence the
    /// "not syncing" banner and the device header weigh for whether the relay is reachable.
    /// </summary>
    private IReadOnlyCollection<SyncStatusReport> CurrentReachabilityReports()
        => _folders
            .Select(folder => _lastStatusByFolder.GetValueOrDefault(folder.FolderId))
            .Where(report => report is not null)
            .Select(report => report!)
            .ToList();

    /// <summary>
    /// Whether this device's relay is unreachable, by the same rule as the "not syncing" banner:
    /// failure evidence (an unreachable account poll, an agent blocked) and no fresh sign of
    /// reachability. While the sync UI is unavailable the account poll is not consulted.
    /// </summary>
    private bool CurrentDeviceServerUnreachable()
        => IsDeviceServerUnreachable(
            CurrentReachabilityReports(),
            IsSyncUiUnavailable
                ? null
                : _deviceReachability.Read(CaptureDevicePresentationContext(), DateTimeOffset.UtcNow));

    /// <summary>
    /// The relay a fresh install talks to when neither VELLATOR_SERVER_URL nor the settings name
    /// one: the address this repository's server answers on by default (its ServerOptions: port
    /// 5000 on this machine).
    /// </summary>
    private const string DefaultServerUrl = "http://localhost:5000";

    /// <summary>The agent's output line for a folder it refuses to bind (a link or unsafe root on its path).</summary>
    private const string RootBindingRefusedLine = RootBindingLine.Refused;

    /// <summary>Told to the user when signing out could not secure the outgoing legacy key owner.</summary>
    private static string LegacyKeyOwnerUnsecuredText => Loc.T("Main_LegacyKeyOwnerUnsecured");

    /// <summary>
    /// Shows the relay health the sync channel's server echo reported on the shell's relay
    /// indicator: healthy, unhealthy, or unknown (null), with the echo's detail when it gave one.
    /// </summary>
    private void RefreshRelayEchoStatus(bool? healthy, string? detail)
    {
        if (_isClosing)
            return;
        Shell.SetRelayHealthStatus(
            healthy,
            string.IsNullOrWhiteSpace(detail) ? null : () => detail);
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
    /// user's confirming Join click; the resolve is over, so its progress line goes.</summary>
    private void ShowJoinPreview(string inviteId, InvitePreviewResponse preview, ResolveInviteResponse resolved)
    {
        var view = JoinPreviewPresentation.For(preview, resolved);
        _joinPreviewInviteId = inviteId;
        _joinPreviewShown = (preview, resolved);
        JoinPreviewFolderText.Text = view.Folder;
        JoinPreviewFromText.Text = view.From;
        JoinPreviewRoleText.Text = view.Role;
        JoinPreviewCard.IsVisible = true;
        JoinStatusTextBlock.Text = string.Empty;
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
        _joinPreviewShown = null;
        _joinPreviewConfirmedInviteId = null;
        JoinPreviewCard.IsVisible = false;
        JoinPreviewFolderText.Text = string.Empty;
        JoinPreviewFromText.Text = string.Empty;
        JoinPreviewRoleText.Text = string.Empty;
    }

    /// <summary>A link edited after a refused one may join: Join is usable again (unless a join
    /// is still running).</summary>
    private void JoinLinkTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (!_joinInFlight) JoinConfirmButton.IsEnabled = true;
    }

    /// <summary>Shows a join failure; a retryable one leaves Join enabled for another try (a
    /// refused one until the link is edited).</summary>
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

    /// <summary>The scope overlay; <paramref name="forNewFolder"/> opens it in add mode for a
    /// folder just created.</summary>
    private Task OpenScopeOverlayAsync(string folderId, bool forNewFolder = false)
        => OpenFolderScopeAsync(folderId, forNewFolder);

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
    private FolderActionPolicyResult ResolveCurrentFolderActionPolicy(string folderId, bool judgeSession = true,
        bool allowRefresh = false, bool subscribed = false)
    {
        // allowRefresh: a snapshot that is not fresh is re-read in the background for the next ask.
        if (allowRefresh && _contactStore.Health != ContactSnapshotHealth.Fresh)
            _ = RefreshContactsAsync(folderId);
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
            // subscribed: the caller already holds this device's subscription to the folder.
            subscribed || folder is not null && !string.IsNullOrWhiteSpace(folder.LocalPath),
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

    /// <summary>Pauses or resumes one folder: the saved entry, the runner and its agent. A folder
    /// this device is off for stays paused until it is turned on again here.</summary>
    private void SetFolderPaused(string? folderId, bool paused)
    {
        if (_isClosing || string.IsNullOrWhiteSpace(folderId)) return;
        var index = _folders.FindIndex(f => string.Equals(f.FolderId, folderId, StringComparison.Ordinal));
        if (index < 0 || _folders[index].Paused == paused || !paused && IsFolderExcludedFromThisDevice(folderId)) return;
        var entry = _folders[index] with { Paused = paused };
        _folders[index] = entry;
        _folderRunner.SetPaused(folderId, paused);
        if (paused)
            _folderRunner.StopProcessForFolder(folderId);
        else
            StartExactFolderAgentIfSelected(folderId, entry.LocalPath, _accountGeneration.Capture());
        SaveSettings();
        RefreshFolderViewModels();
        // Resumed, a row left reading Not synced here (which agent statuses do not repaint) checks again.
        if (FolderCard(folderId) is { } vm && (paused || vm.SyncState == FolderSyncState.NotSyncedHere))
            ApplyFolderState(vm, paused ? FolderSyncState.Paused : FolderSyncState.Checking);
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

    // The backing fields of AddFolderPick's LocalPath and Name (MainWindow.FolderDtosAndScopes.cs declares the
    // properties over them, MainWindow.AgentStartRecords.cs the positional constructor that fills them).
    internal sealed partial record AddFolderPick
    {
        private string _localPath = LocalPath;
        private string _name = Name;
    }

    /// <summary>A pending join's follow-up work still applies: the window is open, its metadata
    /// wait was not cancelled, and (when it polls) its lease still owns the pending-join poll.</summary>
    private bool IsPendingJoinStillCurrent(PendingJoinPollingOwner.Lease? pollingLease, CancellationToken cancellation)
        => !_isClosing
            && !cancellation.IsCancellationRequested
            && (pollingLease is null || _pendingJoinPollingOwner.IsCurrent(pollingLease));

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

    // ----- Own-key store reads (MainWindow.RecoveryAndTransferScopes.cs holds the closure's read and notice steps). -----

    /// <summary>The reads of this device's own key slots, so an unreadable slot is reported once an episode.</summary>
    private SecureStoreReadMonitor? _ownKeyOperationReads;

    /// <summary>Bumped for each unreadable-key notice scheduled; a notice whose revision moved on is dropped.</summary>
    private long _ownKeyNoticeRevision;

    /// <summary>The captured state of one own-key operation: the window, the slot and the operation.</summary>
    private sealed partial class OwnKeyOperationCall<T> where T : class
    {
        public MainWindow window = null!;
        public Func<T> operation = null!;
        public string slot = string.Empty;
    }

    /// <summary>
    /// Runs an operation on one of this device's own key slots (its E2E key pair, a folder key)
    /// through the store read monitor. A found value is returned and clears the recovery
    /// navigation once no slot is unreadable; an unreadable store schedules the key-store notice
    /// and, like an absent slot, throws SecureStoreException: no key is ever created or replaced
    /// over a store that could not be read.
    /// </summary>
    private T RunOwnKeyOperation<T>(string slot, Func<T> operation) where T : class
    {
        var call = new OwnKeyOperationCall<T> { window = this, operation = operation, slot = slot };
        _ownKeyOperationReads ??= new SecureStoreReadMonitor("own-key");
        var read = _ownKeyOperationReads.Read(slot, call.ReadSlot);
        if (read.State == SecureStoreState.Found && read.Value is { } value)
        {
            call.RefreshRecoveryNavigation();
            return value;
        }
        if (read.IsFailure)
        {
            var notice = new OwnKeyNoticeScope<T>
            {
                revision = Interlocked.Increment(ref _ownKeyNoticeRevision),
                read = call,
            };
            Dispatcher.UIThread.Post(notice.ShowUnreadableNotice);
        }
        throw new SecureStoreException(read.State);
    }

    /// <summary>
    /// Rolls this device's folder states up into the Devices page's "this device" status: an
    /// identity block and an unreachable relay come first (the banner's rule), and "up to date" is
    /// not claimed while the own-key store cannot be read.
    /// </summary>
    private void UpdateThisDeviceCoherence()
    {
        if (_isClosing || _devicesView is null) return;
        var summary = DeviceStatusSummary
            .FromFolderStates(
                _folderViewModels.Select(folder => folder.SyncState).ToList(),
                identityBlocked: IsDeviceIdentityBlocked,
                serverUnreachable: CurrentDeviceServerUnreachable())
            .WithKeyStoreUnavailable(_ownKeyOperationReads?.HasFailures == true);
        _devicesView.SetThisDeviceCoherence(summary);
    }
}
