/*
 * Handles the security checks and the sending for the contact-clipboard feature, and watches the
 * device-grant code window. A targeted send in SendContactClipboardAsync creates a coordinator and
 * asks EnsureContactSecurityReadyAsync whether the contact's key surface allows the send. It then
 * sends and either waits for acceptance or reports a retryable or permanent failure.
 * RefreshContactClipboardSecurityAsync inspects a contact and tries automatic recovery of a
 * rekey-required state. It caches the snapshot in _contactClipboardSecurity, updates the send view
 * and can open the review dialog in ShowContactSecurityDialogAsync. Async work is checked against
 * a captured lifecycle and account generation, so results from an earlier account do not change
 * current state.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Timers;
using System.Buffers;
using System.Buffers.Binary;
using System.Dynamic;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Data.Sqlite;
using System.Text.Json.Serialization;
using VellaTor.Core;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.Services.ContactSecurity;
using QRCoder;
using AvaloniaControls=Avalonia.Controls;
using CC=VellaTor.Launcher.Cross.Services.ContactClipboard;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Microsoft.Win32;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : AvaloniaControls.Window
{
    /// <summary>
    /// Wall-clock bound on the contact-security refresh the send button waits on before it can
    /// answer. This caps only the worst case (a silently stalled relay). Internal and settable
    /// so tests can exercise the watchdog without any delay layer.
    /// </summary>
    internal TimeSpan ContactSecurityRefreshTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Watches the grant state of a join request while the code window is open, through
    /// DeviceGrantCompletionWatch. The state-fetch delegate builds a new wire client on each call,
    /// using a relay access token fetched on the thread pool. The watch is told to stop once the
    /// captured lifecycle is no longer current.
    /// </summary>
    private async Task CloseGrantCodeWhenJoinerCompletesAsync(
        OwnDeviceKeyCodeWindow window,
        Guid joinRequestId,
        string serverUrl,
        string? joiningDeviceName = null)
    {
        // The lifecycle and account generation are captured once, so the isCurrent check can
        // detect an account switch. The device id is also copied once, so a later change to
        // _deviceId does not alter the client this watch builds.
        var lifecycle = CaptureContactClipboardLifecycle(out var accountGeneration);
        var device = _deviceId;
        try
        {
            var end = await DeviceGrantCompletionWatch.WatchSentGrantAsync(
                async ct =>
                {
                    // The token lookup runs off the UI thread, and ConfigureAwait(true) resumes on
                    // the captured context. A null token is passed on as an empty string.
                    var accessToken = await Task.Run(() => _auth.GetAccountAccessTokenForRelay(serverUrl), ct)
                        .ConfigureAwait(true);
                    return await new ContactClipboardWireClient(serverUrl, accessToken ?? string.Empty, device,
                        BuildAccountBearerClient).GetOwnDeviceGrantStateAsync(joinRequestId, ct);
                },
                window,
                () => IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration),
                _ownDeviceKeyGate.CloseCodeIfShowing,
                message =>
                {
                    // On a code mismatch a separate notice window is shown. Its localized text
                    // comes from EndMessage for DeclinedCodeMismatch with the joining device name,
                    // and falls back to the raw message when EndMessage returns null.
                    ShowDeviceGrantMismatchNotice(
                        message,
                        () => DeviceGrantCompletionWatch.EndMessage(
                            DeviceGrantWatchEnd.DeclinedCodeMismatch,
                            joiningDeviceName) ?? message);
                },
                joiningDeviceName,
                Task.Delay,
                MaxRenderedLogLines,
                lifecycle.Token);
            // Records the end reason that the watch returned, together with the join request, for
            // diagnostics.
            DiagLog.Step("CONTACT-CLIPBOARD",
                $"device grant code window watch ended={end} joinRequest={joinRequestId}");
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, and the exception is not rethrown, so a
            // failed watch ends with this line alone.
            DiagLog.Warn("CONTACT-CLIPBOARD", $"device grant code window watch failed ({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// Reuses the code window as a plain notice. The message is appended to the log, and the code
    /// and the second text field are given empty strings. The code text is hidden, and only a close
    /// button label is supplied.
    /// </summary>
    private void ShowDeviceGrantMismatchNotice(string message, Func<string> localizedMessage)
    {
        AppendLog(message);
        var window = new OwnDeviceKeyCodeWindow(
            this,
            Loc.T("Main_ToastTitle_Device"),
            message,
            string.Empty,
            string.Empty,
            Loc.T("Main_Close"));
        window.CodeText.IsVisible = false;
        // Hands the window the title key and the function that builds the localized body, instead
        // of a fixed string.
        window.FollowLanguage("Main_ToastTitle_Device", localizedMessage);
        window.Show();
    }

    /// <summary>
    /// The contact-security refresh the send button waits on, bounded by a wall-clock timeout.
    /// The bound exists only for a relay that goes silent. On timeout the refresh is abandoned,
    /// the shippable diagnostic "contact-clipboard-security-refresh" + "timeout-&lt;stage&gt;"
    /// line is printed and the contact is shown as unavailable. Every other invocation shape has
    /// no caller waiting on the result and is not bounded.
    /// </summary>
    /// <param name="showErrors">A review the person asked for: the dialog opens and problems are
    /// shown (the same as <paramref name="openDialog"/>).</param>
    /// <param name="allowWhenUnavailable">The review goes ahead when contact clipboard is unavailable:
    /// the reason no review can be shown is reported rather than the contact only being marked
    /// unavailable.</param>
    private async Task RefreshContactClipboardSecurityAsync(string contactUserId, bool openDialog = false, ContactSecurityReviewOrigin origin = ContactSecurityReviewOrigin.Clipboard, bool fromPeople = false, bool showErrors = false, bool allowWhenUnavailable = false)
    {
        // A request to show errors always implies opening the dialog.
        openDialog |= showErrors;
        // Each refresh takes the next id from _contactSecurityRefreshLatest, so a later refresh
        // supersedes an earlier one. The progress object is disposed when this method returns.
        using var progress = new ContactSecurityRefreshProgress(Interlocked.Increment(ref _contactSecurityRefreshLatest));
        // The core work is started before any waiting, so it runs the same way whether or not a
        // timeout applies.
        var work = RefreshContactClipboardSecurityCoreAsync(contactUserId, openDialog, origin, fromPeople, progress, allowWhenUnavailable);
        // Only a clipboard refresh that opens no dialog has a caller waiting for its answer, so
        // only that case is bounded.
        if (origin == ContactSecurityReviewOrigin.Clipboard && !openDialog)
        {
            using var timeoutCts = new CancellationTokenSource();
            var timeout = Task.Delay(ContactSecurityRefreshTimeout, timeoutCts.Token);
            // Waits for whichever comes first: the core signalling an answer, the core ending, or
            // the timeout. For example, with the default 30 s and a relay that stays silent during
            // inspection, the timeout wins and the stage reads "inspect".
            await Task.WhenAny(progress.Answered.Task, work, timeout);
            // Cancels the delay so its timer does not keep running after an answer arrives.
            timeoutCts.Cancel();
            // The timeout counts only when there is neither an answer nor a finished core, and
            // this refresh is still the latest. A newer refresh owns the contact's status, so a
            // superseded one reports nothing.
            if (!progress.Answered.Task.IsCompleted && !work.IsCompleted &&
                Interlocked.Read(in _contactSecurityRefreshLatest) == progress.Id)
            {
                // TimedOut is set and TimeoutCts is cancelled. The core links TimeoutCts into its
                // token, so its awaits are cancelled and its first catch filter handles that
                // without a second report.
                progress.TimedOut = true;
                progress.TimeoutCts.Cancel();
                DiagLog.Notice("CONTACT-CLIPBOARD",
                    $"security refresh: no answer after {ContactSecurityRefreshTimeout.TotalSeconds:0}s stage={progress.Stage}",
                    "contact-clipboard-security-refresh", "timeout-" + progress.Stage);
                SetContactClipboardSecurity(contactUserId,
                    Loc.T("ContactSecurity_Unavailable"), false);
            }
        }
        // The core is awaited in every case, so this method returns only after the core has ended,
        // even after a timeout.
        await work;
    }

    private async Task RefreshContactClipboardSecurityCoreAsync(string contactUserId, bool openDialog, ContactSecurityReviewOrigin origin, bool fromPeople, ContactSecurityRefreshProgress progress, bool allowWhenUnavailable = false)
    {
        var lifecycle = CaptureContactClipboardLifecycle(out var accountGeneration);
        // The core's token is cancelled when the contact-clipboard lifecycle ends or when the
        // watchdog fires, whichever happens first.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(lifecycle.Token, progress.TimeoutCts.Token);
        var cancellationToken = linkedCts.Token;
        // A contact id that cannot be resolved is logged and shown as unavailable, but only when
        // progress.StillCurrent() returns true.
        if (!TryResolveParticipantId(contactUserId, out var participantId))
        {
            DiagLog.Notice("CONTACT-CLIPBOARD", "security refresh: contact id could not be resolved to a participant id",
                "contact-clipboard-security-refresh", "invalid-participant-id");
            if (progress.StillCurrent())
            {
                SetContactClipboardSecurity(contactUserId, Loc.T("ContactSecurity_Unavailable"), false);
            }
            return;
        }
        try
        {
            // The coordinator can come back null. What happens then depends on the origin and on
            // allowWhenUnavailable.
            var coordinator = await CreateContactClipboardCoordinatorAsync(cancellationToken, origin);
            if (coordinator is null)
            {
                if (origin != ContactSecurityReviewOrigin.Clipboard || allowWhenUnavailable)
                {
                    // A review requested outside the clipboard flow explains why no review
                    // can be shown instead of marking the clipboard target unavailable.
                    ReportNoKeyChangeReview(contactUserId, origin, "coordinator-unavailable");
                    return;
                }
                DiagLog.Notice("CONTACT-CLIPBOARD", "security refresh: coordinator unavailable",
                    "contact-clipboard-security-refresh", "coordinator-unavailable");
                if (progress.StillCurrent())
                {
                    SetContactClipboardSecurity(contactUserId, Loc.T("ContactSecurity_Unavailable"), false);
                }
                return;
            }

            // The Stage value is what the watchdog's diagnostic tag reports as "timeout-<stage>".
            progress.Stage = "inspect";
            var snapshot = await coordinator.InspectSecurityAsync(participantId, cancellationToken);
            var code = snapshot.ErrorCode;
            // Recovery is tried only for either rekey code when the snapshot also has no local key
            // set. A rekey code with a local key set present is passed on unchanged.
            if ((string.Equals(code, "local_rekey_required", StringComparison.Ordinal)
                || string.Equals(code, "rekey_required", StringComparison.Ordinal))
                && snapshot.LocalKeySet == null)
            {
                progress.Stage = "recover";
                // A rekey_required state with no local key set may be this device's own
                // recovery; try the automatic recovery before reporting it.
                var recoveryOutcome = await coordinator.TryAutoRecoverRekeyRequiredAsync(cancellationToken);
                if (recoveryOutcome.Succeeded)
                {
                    // After a successful recovery the device ready check is rearmed, and the
                    // contact is inspected again so the snapshot reflects the recovered key set.
                    _ownDeviceKeySession.RearmReadyCheck();
                    NoteOwnDeviceKeyReady();
                    snapshot = await coordinator.InspectSecurityAsync(participantId, cancellationToken);
                }
                else
                {
                    // A recovery that is waiting for approval is reported as an approval
                    // requirement, not as a failure.
                    var recoveryCode = recoveryOutcome.ErrorCode;
                    if (string.Equals(recoveryCode, "device_key_needs_approval", StringComparison.Ordinal)
                        || string.Equals(recoveryCode, "device_key_approval_required", StringComparison.Ordinal))
                    {
                        // The with expression builds a changed copy of the snapshot. A recovery
                        // failure with any other code keeps the original snapshot.
                        snapshot = snapshot with
                        {
                            State = ContactClipboardSecurityState.RekeyRequired,
                            ErrorCode = "device_key_approval_required",
                        };
                    }
                }
            }
            // If the account changed during the awaits, the result is dropped. StillCurrent is
            // called here without its result being used.
            if (!IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration))
            {
                progress.StillCurrent();
                return;
            }
            // This cache is read by EnsureContactSecurityReadyAsync and by
            // ShowContactSecurityDialogAsync. It is written even when a newer refresh has started.
            _contactClipboardSecurity[contactUserId] = snapshot;
            if (!snapshot.CanProceed)
            {
                // The diagnostic tag uses the error code, or the state name when there is no code.
                string blockedCode = snapshot.ErrorCode ?? snapshot.State.ToString();
                DiagLog.Notice("CONTACT-CLIPBOARD", $"security refresh: contact transfer stays blocked state={snapshot.State} code={snapshot.ErrorCode ?? "none"}",
                    "contact-clipboard-security-blocked", blockedCode);
            }
            // The view update is awaited on the UI thread, so the status is already shown before
            // Answered releases the waiting wrapper.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Only an own-device key surface starts the approval flow; a changed remote key
                // or any other blocked kind shows the current status only.
                if (OwnDeviceKeyClassification.IsOwnDeviceKeySurface(snapshot.ErrorCode))
                {
                    NoteOwnDeviceKeyApprovalRequired(false);
                }
                _manualSendView.SetContactClipboardSecurity(contactUserId,
                    ContactClipboardUiText.SecurityMessage(snapshot),
                    snapshot.CanProceed);
            });
            // A superseded refresh stops here. It neither signals an answer nor opens a dialog.
            if (!progress.StillCurrent())
            {
                return;
            }
            // Releases the timeout wait in RefreshContactClipboardSecurityAsync. TrySetResult is
            // used, so a second signal has no effect.
            progress.Answered.TrySetResult();
            if (openDialog)
            {
                // Outside the clipboard flow the dialog opens only when this refresh found
                // something to review; otherwise the cause is reported instead.
                if (origin != ContactSecurityReviewOrigin.Clipboard)
                {
                    // The review is withdrawn based on the snapshot state and on whether a remote
                    // key set exists. A null cause means there is something to review.
                    var withdrawalCause = ContactSecurityReview.NoReviewCause(
                        snapshot.State,
                        snapshot.RemoteKeySet is not null);
                    if (withdrawalCause is not null)
                    {
                        ReportNoKeyChangeReview(contactUserId, origin, withdrawalCause);
                        return;
                    }
                }
                // A clipboard-origin refresh always opens the dialog when openDialog is set.
                await ShowContactSecurityDialogAsync(contactUserId, coordinator, snapshot, origin, fromPeople);
            }
        }
        catch (OperationCanceledException) when (progress.TimeoutCts.IsCancellationRequested)
        {
            // The wall-clock watchdog abandoned this refresh and already reported it.
        }
        catch (OperationCanceledException) when (lifecycle.IsCancellationRequested)
        {
            // The account lifecycle ended, so nothing is shown. StillCurrent is called here
            // without its result being used.
            progress.StillCurrent();
        }
        catch (Exception ex)
        {
            // The failure is classified first, because both the log line and the surface depend on
            // whether the cause is "transport".
            var cause = ContactSecurityReview.FailureCause(ex);
            // A transport failure behind a review request is reported by the review notice
            // rather than as a failure line.
            if (origin == ContactSecurityReviewOrigin.Clipboard || cause != "transport")
            {
                DiagLog.Fail("CONTACT-CLIPBOARD", "inspect-security", "security inspection failed", ex);
            }
            // A failure from an older account generation does not get to mutate the current
            // account's state.
            if (!IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration))
            {
                progress.StillCurrent();
                return;
            }
            // Clipboard refreshes mark the contact unavailable. A transport failure from a review
            // is logged as a notice and shown. Any other review failure was already logged by Fail
            // above, so it is only shown.
            if (origin == ContactSecurityReviewOrigin.Clipboard)
            {
                if (progress.StillCurrent())
                {
                    SetContactClipboardSecurity(contactUserId, Loc.T("ContactSecurity_Unavailable"), false);
                }
            }
            else if (cause == "transport")
            {
                ReportNoKeyChangeReview(contactUserId, origin, cause);
            }
            else
            {
                ShowNoKeyChangeReview(contactUserId, origin, cause);
            }
        }
    }

    /// <summary>
    /// Writes a notice whose diagnostic tag is the cause, then shows the same cause through
    /// ShowNoKeyChangeReview.
    /// </summary>
    private void ReportNoKeyChangeReview(string contactUserId, ContactSecurityReviewOrigin origin, string cause)
    {
        DiagLog.Notice(
            "CONTACT-SECURITY",
            $"key-change review could not read the contact's key surface={origin} cause={cause}; files with that contact stay blocked",
            "contact-key-changed-no-review", cause);
        ShowNoKeyChangeReview(contactUserId, origin, cause);
    }

    /// <summary>
    /// The message key is chosen from the origin and the cause. The surface update is posted to the
    /// UI thread, so this method can be called from any thread.
    /// </summary>
    private void ShowNoKeyChangeReview(string contactUserId, ContactSecurityReviewOrigin origin, string cause)
    {
        var message = Loc.T(ContactSecurityReview.NoReviewMessageKey(origin, cause));
        Dispatcher.UIThread.Post(() =>
        {
            if (origin == ContactSecurityReviewOrigin.FileKeyChange)
            {
                // The card that asked for the review stays selected and blocked; the failure
                // cause is shown on it as a full line.
                _manualSendView.ReplaceSecurityReviewFailure(
                    contactUserId,
                    Loc.TF("Main_FailedDetail", message));
            }
            else
            {
                // Share dialogs have no strip; a failure toast is their only surface.
                ShowToast(Loc.T("Main_ToastTitle_Send"), message);
            }
        });
    }

    /// <summary>
    /// The display name is taken from the cached send targets first. Next comes a lookup by
    /// participant id, using Guid.Empty when the id cannot be resolved. The raw contact id is the
    /// last fallback.
    /// </summary>
    private string ResolveContactDisplayName(string contactUserId)
    {
        var fromCache = _contactSendTargets
            .FirstOrDefault(c => string.Equals(c.ContactUserId, contactUserId, StringComparison.Ordinal))?.DisplayName;
        if (fromCache is not null) return fromCache;
        return LookupContactNameByParticipantId(
            TryResolveParticipantId(contactUserId, out var participantId) ? participantId : Guid.Empty) ?? contactUserId;
    }

    /// <summary>
    /// The contact presentation for the security dialog: the locally saved display name, with
    /// the contact's email beside it when it is different from the name.
    /// </summary>
    private string ResolveContactParticipantLabel(string contactUserId)
    {
        var name = ResolveContactDisplayName(contactUserId);
        var email = ContactEmailLine.Inline(LookupContactEmail(contactUserId), name);
        // ContactEmailLine.Inline returns an empty string when the email adds nothing, which gives
        // just "name". Otherwise the label reads "name · email".
        return email.Length == 0 ? name : name + " · " + email;
    }

    /// <summary>
    /// Posts the status change to the UI thread, so callers on any thread can use it.
    /// </summary>
    private void SetContactClipboardSecurity(string contactUserId, string message, bool canProceed)
    {
        Dispatcher.UIThread.Post(() =>
            _manualSendView.SetContactClipboardSecurity(contactUserId, message, canProceed));
    }

    /// <summary>
    /// Returns true only when the user confirms the key and the refresh that follows leaves the
    /// contact able to proceed. Every other path returns false.
    /// </summary>
    private async Task<bool> ShowContactSecurityDialogAsync(
        string contactUserId,
        ContactClipboardCoordinator coordinator,
        ContactClipboardSecuritySnapshot snapshot,
        ContactSecurityReviewOrigin origin = ContactSecurityReviewOrigin.Clipboard,
        bool fromPeople = false)
    {
        // The account generation is captured before the dialog and checked after each step that
        // can take time. A different account after the dialog causes a plain false, with no state
        // changes.
        var generation = _accountGeneration.Capture();
        if (!IsCurrentAccount(generation))
        {
            return false;
        }
        // The participant id is passed to the dialog in the hyphenated "D" form, or as null when
        // it cannot be resolved.
        var participantId = TryResolveParticipantId(contactUserId, out var resolvedParticipantId)
            ? resolvedParticipantId.ToString("D")
            : null;
        if (!IsCurrentAccount(generation))
        {
            return false;
        }
        var dialog = new ContactSecurityDialog();
        dialog.Configure(
            DisplayDeviceName,
            ResolveContactParticipantLabel(contactUserId),
            participantId,
            LookupContactEmail(contactUserId),
            snapshot);
        await dialog.ShowDialog(this);
        if (!IsCurrentAccount(generation))
        {
            return false;
        }
        var result = dialog.Result;
        if (result == ContactSecurityDialogResult.RepairLocal)
        {
            // The local repair is cancelled if the contact-clipboard lifecycle ends.
            var lifecycle = CaptureContactClipboardLifecycle(out var accountGeneration);
            var outcome = await coordinator.RecoverLocalKeySetAsync(lifecycle.Token);
            if (!IsCurrentAccount(generation))
            {
                return false;
            }
            // The repair status is shown with canProceed false. After a success, the refresh below
            // replaces this line with the contact's actual state.
            SetContactClipboardSecurity(contactUserId,
                Loc.T(outcome.Succeeded ? "ContactSecurity_RepairDone" : "ContactSecurity_RepairFailed"),
                false);
            if (fromPeople && !outcome.Succeeded)
            {
                // The dialog is already closed, so the card line would go unseen: the failure
                // is shown as a toast as well.
                var (title, body) = ContactClipboardUiText.PeopleSecurityFailureToast(
                    Loc.T("ContactSecurity_RepairFailed"));
                ShowFailureToast(title, body);
            }
            if (outcome.Succeeded)
            {
                // The repaired key set is registered; rearm the device ready check before
                // refreshing this contact.
                _ownDeviceKeySession.RearmReadyCheck();
                NoteOwnDeviceKeyReady();
                // This refresh opens no dialog. It is bounded by the watchdog only when origin is
                // Clipboard. The method still returns false, so the current send does not go
                // ahead.
                await RefreshContactClipboardSecurityAsync(contactUserId, false, origin);
            }
            return false;
        }
        // None, Dismissed and Mismatch leave the contact blocked with a dismissal message.
        // People-page callers also get a toast when PeopleSecurityOutcomeToast returns one.
        if (result == ContactSecurityDialogResult.None
            || result == ContactSecurityDialogResult.Dismissed
            || result == ContactSecurityDialogResult.Mismatch)
        {
            SetContactClipboardSecurity(contactUserId, ContactClipboardUiText.DialogDismissalBody(result), false);
            if (fromPeople)
            {
                var outcomeToast = ContactClipboardUiText.PeopleSecurityOutcomeToast(result);
                if (outcomeToast is not null)
                {
                    var (title, body) = outcomeToast.Value;
                    ShowFailureToast(title, body);
                }
            }
            return false;
        }
        // The remaining results confirm the key. The flags record whether it was verified or was
        // replaced while unverified.
        var confirm = coordinator.ConfirmSecurity(
            snapshot,
            result == ContactSecurityDialogResult.Verified,
            result == ContactSecurityDialogResult.ReplaceUnverified);
        // Persisted, NotifyFailed and AlreadyApplied all count as saved. Any other status is
        // reported as a save failure.
        if (confirm.Status is not (ContactSecurityMutationStatus.Persisted or
            ContactSecurityMutationStatus.NotifyFailed or
            ContactSecurityMutationStatus.AlreadyApplied))
        {
            SetContactClipboardSecurity(contactUserId, Loc.T("ContactSecurity_SaveFailed"), false);
            if (fromPeople)
            {
                var (title, body) = ContactClipboardUiText.PeopleSecurityFailureToast(
                    Loc.T("ContactSecurity_SaveFailed"));
                ShowFailureToast(title, body);
            }
            return false;
        }
        // After a saved confirmation the contact is refreshed. The answer is then read from the
        // cache that the refresh writes.
        await RefreshContactClipboardSecurityAsync(contactUserId, false, origin);
        return IsCurrentAccount(generation) &&
               _contactClipboardSecurity.TryGetValue(contactUserId, out var refreshed) &&
               refreshed.CanProceed;
    }

    /// <summary>
    /// Checks the contact's key surface before a send. Missing local key sets are recovered when
    /// possible; changed or still-missing key surfaces open the review dialog. The result only
    /// says whether the send may proceed.
    /// </summary>
    private async Task<bool> EnsureContactSecurityReadyAsync(string contactUserId, ContactClipboardCoordinator coordinator, CancellationToken cancellationToken)
    {
        // A cached snapshot is reused. Only a missing entry causes an inspection, and its result
        // is cached.
        if (!_contactClipboardSecurity.TryGetValue(contactUserId, out var snapshot))
        {
            if (!TryResolveParticipantId(contactUserId, out var participantId))
            {
                return false;
            }
            snapshot = await coordinator.InspectSecurityAsync(participantId, cancellationToken);
            _contactClipboardSecurity[contactUserId] = snapshot;
        }
        var code = snapshot.ErrorCode;
        // This is the same automatic recovery as in the refresh core. Here every changed snapshot
        // is also written back to the cache.
        if ((string.Equals(code, "local_rekey_required", StringComparison.Ordinal)
            || string.Equals(code, "rekey_required", StringComparison.Ordinal))
            && snapshot.LocalKeySet == null)
        {
            // A rekey_required state with no local key set may be this device's own recovery;
            // try the automatic recovery first.
            var recoveryOutcome = await coordinator.TryAutoRecoverRekeyRequiredAsync(cancellationToken);
            if (recoveryOutcome.Succeeded)
            {
                _ownDeviceKeySession.RearmReadyCheck();
                NoteOwnDeviceKeyReady();
                // The participant id is resolved again because the earlier out variable is scoped
                // to the cache-miss branch.
                if (!TryResolveParticipantId(contactUserId, out var participantId))
                {
                    return false;
                }
                snapshot = await coordinator.InspectSecurityAsync(participantId, cancellationToken);
                _contactClipboardSecurity[contactUserId] = snapshot;
            }
            else
            {
                // A recovery waiting for approval is an approval requirement, not a failure.
                var recoveryCode = recoveryOutcome.ErrorCode;
                if (string.Equals(recoveryCode, "device_key_needs_approval", StringComparison.Ordinal)
                    || string.Equals(recoveryCode, "device_key_approval_required", StringComparison.Ordinal))
                {
                    snapshot = snapshot with
                    {
                        State = ContactClipboardSecurityState.RekeyRequired,
                        ErrorCode = "device_key_approval_required",
                    };
                    _contactClipboardSecurity[contactUserId] = snapshot;
                }
            }
        }
        // An approval-required code starts the approval flow, whether it came from the cache or
        // from recovery.
        if (string.Equals(snapshot.ErrorCode, "device_key_approval_required", StringComparison.Ordinal))
        {
            NoteOwnDeviceKeyApprovalRequired(false);
        }
        // A changed key, a local rekey requirement or a missing local key set opens the review
        // dialog. The send is refused whatever the dialog result, so the user has to send again.
        if (snapshot.State == ContactClipboardSecurityState.Changed
            || string.Equals(snapshot.ErrorCode, "local_rekey_required", StringComparison.Ordinal)
            || snapshot.LocalKeySet == null)
        {
            await ShowContactSecurityDialogAsync(contactUserId, coordinator, snapshot);
            return false;
        }
        // In all other cases the snapshot's own CanProceed decides.
        return snapshot.CanProceed;
    }

    /// <summary>
    /// The generation identifies this targeted clipboard operation. Results are applied only while
    /// that operation and the account lifecycle are still current.
    /// </summary>
    private async Task SendContactClipboardAsync(ContactClipboardSendRequest request, long generation)
    {
        var lifecycle = CaptureContactClipboardLifecycle(out var accountGeneration);
        var token = lifecycle.Token;
        // An operation that is already stale returns without touching the send view or the lease.
        if (!IsCurrentTargetedClipboardOperation(generation) ||
            !IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration))
        {
            return;
        }
        if (!TryResolveParticipantId(request.ContactUserId, out var participantId))
        {
            // The lease is retired and the pending request is cleared if it is this one, so the
            // failure shown is not retryable.
            request.SendLease.Retire();
            if (ReferenceEquals(_pendingContactClipboardSend, request))
            {
                _pendingContactClipboardSend = null;
            }
            _manualSendView.SetSendFailed(Loc.T("ContactSecurity_Unavailable"), false, restoreRichState: true);
            return;
        }

        // Cancel a prior in-flight targeted send and track this operation under linked
        // cancellation, so the next attempt does not overlap this one.
        using var operationCts = CancellationTokenSource.CreateLinkedTokenSource(token);
        Interlocked.Exchange(ref _targetedClipboardSendCts, operationCts)?.Cancel();
        // From here on, a newer send that cancels operationCts also cancels every await in this
        // send.
        token = operationCts.Token;
        _sendPanelTransferId = null;
        _manualSendView.SetSendInProgress(Loc.TF("Send_SendingClipboardTo", request.ContactDisplayName));
        try
        {
            var coordinator = await CreateContactClipboardCoordinatorAsync(token, ContactSecurityReviewOrigin.Clipboard);
            if (coordinator is null)
            {
                DiagLog.Notice("CONTACT-CLIPBOARD", "send: coordinator unavailable",
                    "contact-clipboard-send", "coordinator-unavailable");
                // A missing coordinator is a temporary failure. The lease is not retired, and the
                // failure is shown as retryable.
                _manualSendView.SetSendFailed(Loc.T("ContactClipboard_ErrorTemporary"), true, restoreRichState: true);
                return;
            }
            if (!await EnsureContactSecurityReadyAsync(request.ContactUserId, coordinator, token))
            {
                request.SendLease.Retire();
                if (ReferenceEquals(_pendingContactClipboardSend, request))
                {
                    _pendingContactClipboardSend = null;
                }
                // Ensure can refuse even when the cached snapshot now allows proceeding, for
                // example after the key was accepted in the dialog. That case is shown as key
                // accepted rather than as a failure.
                var contactKeyChanged = _contactClipboardSecurity.TryGetValue(request.ContactUserId, out var blockedSecurity) &&
                    blockedSecurity.CanProceed;
                if (blockedSecurity?.State == ContactClipboardSecurityState.AuthenticationRequired)
                {
                    // An expired session shows the session banner instead of claiming key
                    // trouble.
                    EmailReminderBanner.IsVisible = false;
                    SetSessionExpiredBannerVisible(true);
                }
                // The message is chosen in this order: key accepted, then session expired for
                // AuthenticationRequired, then a permanent error.
                _manualSendView.SetSendFailed(
                    contactKeyChanged
                        ? Loc.T("ContactSecurity_KeyAccepted")
                        : blockedSecurity?.State == ContactClipboardSecurityState.AuthenticationRequired
                            ? Loc.T("ContactClipboard_ErrorSession")
                            : Loc.T("ContactClipboard_ErrorPermanent"),
                    false, restoreRichState: true);
                return;
            }
            var outcome = await coordinator.SendAsync(
                request.Bundle, participantId, DisplayDeviceName, request.OfferId, request.SendLease, token);
            // The send is checked again for staleness, so a newer operation or account keeps its
            // own view state.
            if (!IsCurrentTargetedClipboardOperation(generation) ||
                !IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration))
            {
                return;
            }
            if (outcome.Status == ContactClipboardOperationStatus.Succeeded)
            {
                _manualSendOperation = ManualSendOperation.None;
                _pendingContactClipboardSend = null;
                // A plain-text fallback notice is added when rich content was discarded, or when
                // older receivers would refuse this bundle.
                var plainFallback = request.RichWasDiscarded
                    || ClipboardLegacyCompatibility.OlderReceiversRefuse(request.Bundle);
                _manualSendView.SetSendWaiting(plainFallback
                    ? Loc.T("Send_ClipboardPlainFallbackReady") + " " + Loc.T("ContactClipboard_WaitingAcceptance")
                    : Loc.T("ContactClipboard_WaitingAcceptance"));
                // After a successful send the window waits for the receiver's acceptance through
                // PollContactClipboardSentAsync.
                await PollContactClipboardSentAsync();
            }
            else
            {
                // The request is kept pending for a retry. It is cleared again just below if the
                // status is not retryable.
                _pendingContactClipboardSend = request;
                DiagLog.Notice("CONTACT-CLIPBOARD",
                    $"send: outcome not succeeded status={outcome.Status} errorCode={outcome.ErrorCode ?? "(none)"}",
                    "contact-clipboard-send", "outcome-not-succeeded", outcome.Status.ToString(),
                    outcome.ErrorCode ?? "(none)");
                // A refusal because this device's key needs approval opens the approval flow.
                NoteContactClipboardApprovalRefusal(outcome.ErrorCode);
                var retryable = outcome.Status == ContactClipboardOperationStatus.RetryableFailure;
                if (!retryable)
                {
                    request.SendLease.Retire();
                    _pendingContactClipboardSend = null;
                }
                _manualSendView.SetSendFailed(ContactClipboardUiText.SendError(outcome.ErrorCode, retryable), retryable, restoreRichState: true);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // A cancelled send is shown only when it is still the current operation and the window
            // is not closing.
            if (IsCurrentTargetedClipboardOperation(generation) && !_isClosing)
            {
                _manualSendView.SetSendCancelled(Loc.T("Send_ClipboardCancelled"));
            }
        }
        catch (OperationCanceledException) when (lifecycle.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            DiagLog.Fail("CONTACT-CLIPBOARD", SendRoute, "send failed", ex);
            if (IsCurrentTargetedClipboardOperation(generation) && !_isClosing)
            {
                _pendingContactClipboardSend = request;
                // After an unexpected failure, a retry is offered only while the send lease has
                // not been retired.
                var retryable = !request.SendLease.IsRetired;
                if (!retryable)
                {
                    _pendingContactClipboardSend = null;
                }
                _manualSendView.SetSendFailed(Loc.T("ContactClipboard_ErrorTemporary"), retryable, restoreRichState: true);
            }
        }
        finally
        {
            // The field is cleared only if it still holds this operation's source, so a newer
            // send's source stays in place.
            Interlocked.CompareExchange(ref _targetedClipboardSendCts, null, operationCts);
        }
    }

    /// <summary>
    /// Only the approval-required code is handled. The whole security cache is cleared so every
    /// contact is inspected again, and the approval flow is started.
    /// </summary>
    private void NoteContactClipboardApprovalRefusal(string? errorCode)
    {
        if (!string.Equals(errorCode, "device_key_approval_required", StringComparison.Ordinal))
        {
            return;
        }
        _contactClipboardSecurity.Clear();
        NoteOwnDeviceKeyApprovalRequired(true);
    }

    /// <summary>
    /// The phase line for a known contact offer: an offer awaiting activation while it is being
    /// applied asks the user to click to finish copying.
    /// </summary>
    private string ContactClipboardPhaseText(string offerId, string key)
    {
        // For example, with key "ContactClipboard_Applying" and an offer that is awaiting
        // activation, the click-to-finish text is returned. Any other key is translated as given.
        return key == "ContactClipboard_Applying" && _contactClipboardAwaitingActivation.Contains(offerId)
            ? Loc.T("ContactClipboard_ClickToFinishCopying")
            : Loc.T(key);
    }

}
