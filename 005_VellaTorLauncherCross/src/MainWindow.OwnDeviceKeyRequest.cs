/*
 * Runs this device's request for the account's contact key set from another device: it creates or
 * reuses a join request at the origin, stores its id in a local record, polls it, shows and
 * confirms the grant's security code, imports the sealed key set, and withdraws requests that are
 * no longer needed. The fields _ownDeviceKeyApprovalPoll and _ownDeviceKeyApprovalPolledId hold
 * the single live poll and the id it watches. _ownDeviceKeyGate keeps own-device key operations
 * from overlapping, and _ownDeviceKeySession parks declines, queues readiness checks and limits
 * repeated telemetry through FirstReport. After every await the code checks again that it still
 * holds process custody, that the window is not closing and that the captured account generation
 * is still current.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Core;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Entry point for raising the request. A user action always creates a request when none is
        /// found. An activation never creates one automatically, and other callers create one only
        /// after the throttle intervals have passed. A stored id is resumed first, and a fresh
        /// request is looked for or created only if the stored one turns out to be gone.
        /// </summary>
        private async Task RaiseOwnDeviceKeyRequestAsync(bool fromUserAction, bool fromActivation, DateTimeOffset now)
        {
            // Without a session or device key there is nothing to ask for, so the call only logs.
            var context = await ResolveOwnDeviceKeyContextAsync();
            if (context == null)
            {
                DiagLog.Warn("CONTACT-CLIPBOARD", "own-device key request skipped: no session or device key");
                return;
            }
            // This one InviteService for the context's server serves every origin call made by
            // this method and by the helpers it passes it to.
            var invites = new InviteService(context.Server, string.Empty, AppendLog);

            // This device's own request, keyed by the exact identity it was made for. An
            // earlier request is retired only after the replacement exists, and only by its id.
            var record = OwnDeviceKeyRequestRecord.Load(context.Directory);
            // The loaded instance is kept so the ReferenceEquals test below can tell whether the
            // record was swapped for a new identity.
            OwnDeviceKeyRequestRecord replacedRecord = record;
            if (record == null || !record.Matches(context.Server, context.Owner, context.Device,
                context.E2eKey))
            {
                record = new OwnDeviceKeyRequestRecord(context.Server, context.Owner,
                    context.Device, context.E2eKey);
            }
            // Non-null only when a loaded record was replaced. The old record yields the id to
            // retire for the current identity, and that id is passed on to
            // WithdrawStaleOwnRequestsAsync at the end.
            string retiredRequestId = !ReferenceEquals(record, replacedRecord)
                ? replacedRecord?.RetiredJoinRequestIdFor(context.Server, context.Owner,
                    context.Device, context.E2eKey)
                : null;
            // A recorded id is resumed before any new request is considered, because it may
            // already carry a grant, still be pending, or be gone.
            if (record.JoinRequestId != null)
            {
                var resumed = await ResumeOwnDeviceKeyRequestAsync(context, invites, record,
                    fromUserAction, fromActivation);
                // Resuming awaits the origin and may show a dialog, so the context can be stale by
                // now; nothing more is done for it.
                if (!MacOwnKeyCustody.IsCurrentProcessCustody() || _isClosing
                    || !_accountGeneration.IsCurrent(context.Generation))
                {
                    return;
                }

                // The request is closed at the origin: retire its id before a new one is made.
                if (resumed != OwnDeviceKeyApprovalRequest.ResumeState.Gone) return;
                // Only Gone reaches this point. The id is dropped and LastGoneUtc is stamped, and
                // that stamp holds back automatic creation below for one full
                // OwnDeviceKeyApprovalAutoCreateEvery.
                record = record with
                {
                    JoinRequestId = null,
                    LastGoneUtc = DateTimeOffset.UtcNow,
                };
                // If the cleared record cannot be saved, no new request is made while the old id
                // still sits on disk.
                if (!SaveOwnDeviceKeyRequest(context, record)) return;
            }

            // Example: with an interval of 60 minutes, fromUserAction false and fromActivation
            // false, a LastAutoCreatedUtc 90 minutes ago passes, but a LastGoneUtc 20 minutes ago
            // gives 20 < 60, so create is false and FindOrCreateAsync only looks for an existing
            // request. An unset timestamp always passes its test.
            bool create = fromUserAction || (!fromActivation
                && (record.LastAutoCreatedUtc is not { } last
                    || now - last >= OwnDeviceKeyApprovalAutoCreateEvery)
                && (record.LastGoneUtc is not { } gone
                    || now - gone >= OwnDeviceKeyApprovalAutoCreateEvery));
            // CheckOwnDeviceKeyContext runs before the origin call, is handed in as check for use
            // during it, and runs again after it returns.
            CheckOwnDeviceKeyContext(context, CancellationToken.None);
            // When no folder is available an empty string is passed. The failure branch below
            // handles the "no_folder" code with its own telemetry tag and toast text.
            var outcome = await OwnDeviceKeyApprovalRequest.FindOrCreateAsync(
                invites, context.Token, SelectFolderForOwnDeviceKeyRequest() ?? string.Empty,
                context.Device, EnsureLocalDeviceName(),
                LauncherHelpers.GetPlatformToken(), context.E2eKey, CancellationToken.None,
                create,
                check: token => CheckOwnDeviceKeyContext(context, token));
            CheckOwnDeviceKeyContext(context, CancellationToken.None);

            // No pending request was found and none was to be created.
            if (outcome.ErrorCode == "no_pending_request") return;
            // Failures are logged every time. Telemetry is sent once per distinct error code, and
            // a toast appears only for user-initiated calls.
            if (!outcome.Succeeded)
            {
                DiagLog.Fail("CONTACT-CLIPBOARD", "own-device-key-request",
                    $"code={outcome.ErrorCode}");
                // The FirstReport key includes the error code, so each code is reported at most
                // once while any other code can still be reported.
                if (_ownDeviceKeySession.FirstReport(
                    $"request-failed:{outcome.ErrorCode}"))
                {
                    Telemetry.CaptureNotice("This device needs the account's contact key "
                        + "set from another device, but the approval request could not be "
                        + "created (code=" + outcome.ErrorCode + ").",
                        "contact-clipboard",
                        outcome.ErrorCode == "no_folder"
                            ? "own-device-key-request-no-folder"
                            : "own-device-key-request-failed");
                }

                // Only a user-initiated request reports the failure in the foreground.
                if (fromUserAction)
                {
                    // "no_folder" gets its own message, and every other code gets the generic
                    // request-failed text.
                    ShowFailureToast(Loc.T("Main_ToastTitle_Device"),
                        Loc.T(outcome.ErrorCode == "no_folder"
                            ? "OwnDeviceKey_NoFolder"
                            : "OwnDeviceKey_RequestFailed"));
                }
                return;
            }

            // LastAutoCreatedUtc moves to now only for a request this call newly created
            // automatically. A reused request or a user-made one leaves the automatic throttle as
            // it was. CreatedByThisDevice is true exactly when the request was not reused.
            record = record with
            {
                JoinRequestId = outcome.JoinRequestId,
                LastAutoCreatedUtc = !outcome.Reused && !fromUserAction
                    ? now : record.LastAutoCreatedUtc,
                CreatedByThisDevice = !outcome.Reused,
            };
            // A failed save does not stop the flow: polling, the code and the stale withdrawal
            // still run for the request that exists at the origin.
            if (!SaveOwnDeviceKeyRequest(context, record))
            {
                // The request exists even though the small local id record could not be written.
                Telemetry.CaptureNotice(
                    "The own-device key request id could not be saved; an approval made "
                    + "while this device is closed will need a new request.",
                    "contact-clipboard",
                    "own-device-key-request-not-persisted");
            }
            DiagLog.Ok("CONTACT-CLIPBOARD",
                $"own-device key request joinRequest={outcome.JoinRequestId} reused={outcome.Reused}");
            // If a poll for this same id is already running, StartOwnDeviceKeyApprovalPoll leaves
            // it running.
            StartOwnDeviceKeyApprovalPoll(outcome.JoinRequestId, context.Generation);

            // The readiness check is re-armed for the request just made or reused.
            _ownDeviceKeySession.RearmReadyCheck();
            // A user action or an activation is passed as the reason the code may be shown now
            // rather than only when it is due.
            ShowOwnDeviceKeyCodeIfDue(context, outcome.JoinRequestId,
                fromUserAction || fromActivation);
            await RefreshOwnDeviceKeySourcesAsync(context, invites, fromUserAction);
            // Same staleness guard as above, because refreshing the sources awaited the origin.
            if (!MacOwnKeyCustody.IsCurrentProcessCustody() || _isClosing
                || !_accountGeneration.IsCurrent(context.Generation))
            {
                return;
            }
            // Runs last, so the live id is already stored and polled before any other request
            // naming this device is withdrawn.
            await WithdrawStaleOwnRequestsAsync(context, invites, outcome.JoinRequestId,
                retiredRequestId);
        }

        /// <summary>
        /// The live request is the only one this account/device keeps open; other requests
        /// naming this device's identity are withdrawn from the origin.
        /// </summary>
        private async Task WithdrawStaleOwnRequestsAsync(
            OwnDeviceKeyContext context, InviteService invites, string liveRequestId,
            string retiredRequestId)
        {
            // The reportDenied callback logs a successful withdrawal. A failed one is logged every
            // time, and telemetry is sent once per failure reason.
            await OwnDeviceKeyApprovalRequest.WithdrawStaleAsync(invites, context.Token,
                context.Device, context.E2eKey, liveRequestId, retiredRequestId,
                CancellationToken.None, check: token => CheckOwnDeviceKeyContext(context, token),
                reportDenied: denied =>
                {
                    if (denied.IsSuccess)
                    {
                        DiagLog.Ok("CONTACT-CLIPBOARD",
                            "own-device key request withdrew stale request");
                        return;
                    }
                    DiagLog.Warn("CONTACT-CLIPBOARD",
                        $"own-device key stale request not withdrawn reason={denied.FailureReason}");
                    if (_ownDeviceKeySession.FirstReport(
                        $"stale-withdraw-failed:{denied.FailureReason}"))
                    {
                        Telemetry.CaptureNotice(
                            $"A stale key request naming this device could not be withdrawn "
                            + $"(reason={denied.FailureReason}).",
                            "contact-clipboard", "own-device-key-stale-request-withdraw-failed");
                    }
                });
        }

        /// <summary>
        /// Resumes a stored request and acts on its state. It is called from
        /// RaiseOwnDeviceKeyRequestAsync and from each poll tick, which passes fromUserAction
        /// false. The returned state lets both callers clear the id when it is Gone.
        /// </summary>
        private async Task<OwnDeviceKeyApprovalRequest.ResumeState> ResumeOwnDeviceKeyRequestAsync(
            OwnDeviceKeyContext context, InviteService invites, OwnDeviceKeyRequestRecord record,
            bool fromUserAction, bool fromActivation = false)
        {
            // ResumeForAccountAsync wraps ResumeAsync with a predicate that is false once the
            // window closes or the account generation changes. That case comes back with the
            // "account_changed" error code.
            var resumed = await OwnDeviceKeyApprovalRequest.ResumeForAccountAsync(
                () => OwnDeviceKeyApprovalRequest.ResumeAsync(
                    OwnDeviceKeyCoordinator(context), invites, context.Token, record,
                    CancellationToken.None),
                () => !_isClosing && _accountGeneration.IsCurrent(context.Generation));
            // After an account change nothing is shown, polled or reported; only the state is
            // handed back.
            if (resumed.ErrorCode == "account_changed")
            {
                DiagLog.Warn("CONTACT-CLIPBOARD",
                    "own-device key resume dropped: account changed joinRequest="
                        + record.JoinRequestId);
                return resumed.State;
            }
            switch (resumed.State)
            {
                // A grant is waiting for this device and goes to code confirmation and import.
                case OwnDeviceKeyApprovalRequest.ResumeState.ConfirmationRequired:
                    // A user-initiated request clears a parked decline — that is how the
                    // decline is escaped.
                    if (fromUserAction
                        && string.Equals(_ownDeviceKeySession.ConfirmDeclinedId,
                            record.JoinRequestId, StringComparison.Ordinal))
                    {
                        _ownDeviceKeySession.ConfirmDeclinedId = null;
                    }
                    await ConfirmAndImportOwnDeviceKeyGrantAsync(context, record, resumed);
                    break;
                // Still waiting: the poll is kept alive, the code is shown if due, and the sources
                // are refreshed.
                case OwnDeviceKeyApprovalRequest.ResumeState.Pending:
                    StartOwnDeviceKeyApprovalPoll(record.JoinRequestId, context.Generation);
                    ShowOwnDeviceKeyCodeIfDue(context, record.JoinRequestId,
                        fromUserAction || fromActivation);
                    await RefreshOwnDeviceKeySourcesAsync(context, invites, fromUserAction);
                    break;
                case OwnDeviceKeyApprovalRequest.ResumeState.Gone:
                    // The caller removes the id; the code dialog must not outlive it.
                    _ownDeviceKeyGate.CloseCode();
                    DiagLog.Warn("CONTACT-CLIPBOARD",
                        "own-device key request gone joinRequest=" + record.JoinRequestId
                            + " code=" + resumed.ErrorCode);

                    // No foreground announcement: "gone" is an expected, recoverable state.
                    // The origin-reported denial code deliberately does not ride the event.
                    Telemetry.CaptureNotice("This device's key request was denied or "
                        + "expired on the other device before a grant was sealed.",
                        "contact-clipboard", "own-device-key-request-gone");
                    break;
                default:
                    // The request could not be resolved; it stays live.
                    DiagLog.Warn("CONTACT-CLIPBOARD",
                        "own-device key request unresolved joinRequest=" + record.JoinRequestId
                            + " code=" + resumed.ErrorCode);
                    // The FirstReport key and the telemetry tag both include the code, with "none"
                    // standing in for a null code. The tag goes through BoundedCode.
                    if (_ownDeviceKeySession.FirstReport(
                        $"unresolved:{resumed.ErrorCode ?? "none"}"))
                    {
                        Telemetry.CaptureNotice("This device's key request could not be "
                            + "resolved (code=" + (resumed.ErrorCode ?? "none")
                            + "); it keeps polling.",
                            "contact-clipboard",
                            "own-device-key-request-unresolved-"
                                + OwnDeviceKeyApprovalRequest.BoundedCode(resumed.ErrorCode));
                    }
                    // An unresolved request keeps its id, so the poll is restarted or left running
                    // for it.
                    StartOwnDeviceKeyApprovalPoll(record.JoinRequestId, context.Generation);
                    break;
            }
            // Gone is returned even though this method does not clear the id; the callers do that.
            return resumed.State;
        }

        /// <summary>
        /// Shows the grant's short code, and imports the sealed key set only once the
        /// user confirms seeing that same code on the other device, or once that
        /// confirmation has already been recorded.
        /// </summary>
        private async Task ConfirmAndImportOwnDeviceKeyGrantAsync(
            OwnDeviceKeyContext context, OwnDeviceKeyRequestRecord record,
            OwnDeviceKeyApprovalRequest.ResumeOutcome resumed)
        {
            // Evaluated again after each await, because the confirmation dialog and the import can
            // outlast the account, the window or the stored record.
            Func<bool> requestStillCurrent = () => OwnDeviceKeyRequestStillCurrent(context, record);
            if (!requestStillCurrent())
            {
                return;
            }
            // Guid.Parse throws FormatException when the stored id is not a GUID.
            var joinRequestId = Guid.Parse(record.JoinRequestId);
            // Only one confirmation dialog runs at a time, and a code the user already declined
            // for this id is not offered again automatically.
            if (_ownDeviceKeyGate.ConfirmOpen
                || string.Equals(_ownDeviceKeySession.ConfirmDeclinedId,
                    record.JoinRequestId, StringComparison.Ordinal))
            {
                return;
            }
            if (!resumed.ConfirmationRecorded && !OwnDeviceKeyWindowVisible)
            {
                // The code cannot be shown while the window is hidden; the check waits for
                // the next activation, and nothing is imported without its confirmation.
                DeferOwnDeviceKeyToActivation(record.JoinRequestId);
                return;
            }
            // The same coordinator records the confirmation and performs the import below.
            var coordinator = OwnDeviceKeyCoordinator(context);
            // A confirmation already recorded skips the dialog and goes straight to import.
            if (!resumed.ConfirmationRecorded)
            {
                // The gate runs the dialog that shows resumed.SecurityCode, and confirmed reflects
                // the user's answer.
                var confirmed = await _ownDeviceKeyGate.ConfirmAsync(() =>
                    ShowContactDeviceGrantCodeAsync(resumed.SecurityCode, true, false));
                // The dialog may have stayed open a long time, so the request is checked again
                // before the answer is used.
                if (!requestStillCurrent())
                {
                    DiagLog.Warn("CONTACT-CLIPBOARD",
                        "own-device key grant not imported: account changed joinRequest="
                            + record.JoinRequestId);
                    return;
                }
                if (!confirmed)
                {
                    // A declined confirmation is a decision: the same code is not re-shown
                    // automatically. A user-initiated request escapes this.
                    _ownDeviceKeySession.ConfirmDeclinedId = record.JoinRequestId;
                    // The refusal is reported to the relay as this device's code mismatch: the
                    // grant is retired, the request denied, and the approver's watch reads it.
                    await new InviteService(context.Server, string.Empty, AppendLog).DenyJoinRequestAsync(
                        record.JoinRequestId, context.Token, CancellationToken.None, "code_mismatch");
                    Telemetry.CaptureNotice("The user did not confirm the code of the key set "
                        + "another device sealed for this device.", "contact-clipboard",
                        "own-device-key-grant-not-confirmed");
                    return;
                }
                // The confirmed code is stored with the coordinator first; if that fails, nothing
                // is imported.
                if (!coordinator.ConfirmInspectedJoiningDeviceGrant(joinRequestId,
                    resumed.SecurityCode))
                {
                    Telemetry.CaptureNotice("The confirmed key-set grant code could not be "
                        + "saved on this device.", "contact-clipboard",
                        "own-device-key-grant-confirmation-not-saved");
                    return;
                }
            }

            // The device keypair is the recipient the grant was sealed to.
            _folderKeyStore ??= FolderKeyStore.Create();
            // The device keypair is disposed when the using block ends, after the import and its
            // apply callback have finished.
            using (var deviceKey = RunOwnKeyOperation("device-e2e-keypair",
                () => _folderKeyStore.GetOrCreateDeviceKeyPair()))
            {
                // ApplyIfCurrentAsync runs the import and then calls the callback below only if
                // requestStillCurrent still holds. A false result means the outcome was dropped.
                bool applied = await OwnDeviceKeyApprovalRequest.ApplyIfCurrentAsync(
                    () => coordinator.ImportJoiningDeviceGrantAsync(
                        joinRequestId, deviceKey, resumed.SecurityCode,
                        CancellationToken.None, requestStillCurrent),
                    requestStillCurrent,
                    imported =>
                    {
                        // Telemetry for an import failure is sent once per request id and error
                        // code.
                        if (!imported.Succeeded)
                        {
                            DiagLog.Fail("CONTACT-CLIPBOARD", "own-device-key-grant",
                                $"import failed code={imported.ErrorCode}");
                            if (_ownDeviceKeySession.FirstReport(
                                $"import-failed:{record.JoinRequestId}:{imported.ErrorCode}"))
                            {
                                Telemetry.CaptureNotice("A key set another device sealed for "
                                    + "this device could not be imported (code="
                                    + imported.ErrorCode + ").", "contact-clipboard",
                                    "own-device-key-grant-import-failed");
                            }
                            return;
                        }
                        // The request id is cleared before any success is shown, so a restart does
                        // not resume a request that is already complete.
                        if (!SaveOwnDeviceKeyRequest(
                            context, record with { JoinRequestId = null }))
                        {
                            // No success is announced while the completion cannot be saved;
                            // cleanup stays retryable.
                            if (_ownDeviceKeySession.FirstReport(
                                $"import-not-persisted:{record.JoinRequestId}"))
                            {
                                Telemetry.CaptureNotice("The imported key-request completion "
                                    + "could not be saved; cleanup remains retryable.",
                                    "contact-clipboard",
                                    "own-device-key-grant-not-persisted");
                            }
                            return;
                        }
                        // The poll is cancelled only when it watches this id, so a poll for a
                        // newer request keeps running.
                        if (OwnDeviceKeyApprovalRequest.SameRequestId(
                            _ownDeviceKeyApprovalPolledId, record.JoinRequestId))
                        {
                            // The request is closed; stop polling its id.
                            Interlocked.Exchange(ref _ownDeviceKeyApprovalPoll, null)?.Cancel();
                            _ownDeviceKeyApprovalPolledId = null;
                        }
                        // The code dialog is closed because the request it belonged to is
                        // finished.
                        _ownDeviceKeyGate.CloseCode();
                        DiagLog.Ok("CONTACT-CLIPBOARD", "own-device key grant imported joinRequest="
                            + record.JoinRequestId);
                        ShowToast(Loc.T("Main_ToastTitle_Device"), Loc.T("OwnDeviceKey_Approved"));
                        _devicesView.SetKeyRecoveryStatus(Loc.T("OwnDeviceKey_Approved"));
                        // The own-key send failure is replaced by the approval status.
                        string cryptoFailure = Loc.TF("Main_FailedDetail",
                            Loc.T("OwnDeviceKey_SendBlocked"));
                        _manualSendView.ReplaceSendFailure(
                            cryptoFailure, Loc.T("OwnDeviceKey_Approved"));
                        _manualSendView.CompleteKeyRecovery(Loc.T("OwnDeviceKey_Approved"));
                        // The status text is replaced only while it still shows exactly the
                        // send-blocked failure, so a newer status is left as it is.
                        if (string.Equals(SendStatusText.Text, cryptoFailure, StringComparison.Ordinal))
                        {
                            SendStatusText.Text = Loc.T("OwnDeviceKey_Approved");
                        }

                        _contactClipboardSecurity.Clear();
                    });
                if (!applied)
                {
                    DiagLog.Warn("CONTACT-CLIPBOARD",
                        "own-device key import result dropped: account or request changed joinRequest="
                            + record.JoinRequestId);
                }
            }
        }

        /// <summary>
        /// All four conditions must hold: process custody, the window staying open, an unchanged
        /// account generation, and a stored record in context.Directory that IsStillCurrent still
        /// accepts for this record.
        /// </summary>
        private bool OwnDeviceKeyRequestStillCurrent(
            OwnDeviceKeyContext context, OwnDeviceKeyRequestRecord record)
        {
            return MacOwnKeyCustody.IsCurrentProcessCustody()
                && !_isClosing
                && _accountGeneration.IsCurrent(context.Generation)
                && OwnDeviceKeyRequestRecord.IsStillCurrent(context.Directory, record);
        }

        /// <summary>
        /// An account folder for the request: the active one or a live server folder not
        /// pending removal. Null when there is none.
        /// </summary>
        private string SelectFolderForOwnDeviceKeyRequest()
        {
            // The candidate list is copied from _knownLiveServerFolderIds. The active folder id
            // and the ids pending removal are then passed to the shared selection used for
            // account-link invites.
            var candidates = _knownLiveServerFolderIds.ToList();
            var pendingRemoval = PendingFolderRemovalIds();
            string activeFolderId = GetActiveFolderId();
            string selected = SelectNonPendingFolderForAccountLinkInvite(
                activeFolderId, candidates, pendingRemoval);
            return string.IsNullOrWhiteSpace(selected) ? null : selected;
        }

        /// <summary>
        /// Starts at most one poll. If a poll for the same id is running and not cancelled, this
        /// does nothing. Otherwise a new token source takes the slot and any previous poll is
        /// cancelled.
        /// </summary>
        private void StartOwnDeviceKeyApprovalPoll(string joinRequestId, long generation)
        {
            if (string.Equals(_ownDeviceKeyApprovalPolledId, joinRequestId, StringComparison.Ordinal)
                && _ownDeviceKeyApprovalPoll is { IsCancellationRequested: false })
            {
                return;
            }
            // The id is set before the exchange, so the finally block of the replaced poll sees a
            // different id and leaves the new value in place.
            _ownDeviceKeyApprovalPolledId = joinRequestId;
            var poll = new CancellationTokenSource();
            // Interlocked.Exchange installs the new source and returns the old one in a single
            // step, and only the old one is cancelled.
            Interlocked.Exchange(ref _ownDeviceKeyApprovalPoll, poll)?.Cancel();
            // Fire-and-forget: the poll handles its own exceptions.
            _ = PollOwnDeviceKeyApprovalAsync(joinRequestId, generation, poll);
        }

        /// <summary>
        /// Watches this device's own key request until it is resolved — a grant may have
        /// been sealed for it while it was closed. Ticks skip while another own-device key
        /// operation is running.
        /// </summary>
        private async Task PollOwnDeviceKeyApprovalAsync(
            string joinRequestId, long generation, CancellationTokenSource poll)
        {
            // The elapsed time since this start picks the interval. While it is under
            // OwnDeviceKeyApprovalFastWindow each wait is OwnDeviceKeyApprovalFastPoll, and after
            // that each wait is OwnDeviceKeyApprovalSlowPoll.
            var started = DateTimeOffset.UtcNow;
            try
            {
                while (!poll.IsCancellationRequested && !_isClosing
                    && _accountGeneration.IsCurrent(generation))
                {
                    // Cancelling the poll token ends this wait with OperationCanceledException,
                    // which the first catch treats as a normal stop.
                    await Task.Delay(DateTimeOffset.UtcNow - started
                        < OwnDeviceKeyApprovalFastWindow
                            ? OwnDeviceKeyApprovalFastPoll
                            : OwnDeviceKeyApprovalSlowPoll, poll.Token);
                    if (_ownDeviceKeyGate.Busy)
                    {
                        continue;
                    }
                    var context = await ResolveOwnDeviceKeyContextAsync();
                    // A missing context or a generation mismatch skips only this tick; the loop
                    // condition decides whether to go on.
                    if (context == null || context.Generation != generation)
                    {
                        continue;
                    }
                    var record = OwnDeviceKeyRequestRecord.Load(context.Directory);
                    // The stored record no longer holds this id, because it was cleared, replaced
                    // or is unreadable, so this poll has nothing left to watch.
                    if (record == null
                        || !string.Equals(record.JoinRequestId, joinRequestId, StringComparison.Ordinal))
                    {
                        return;
                    }

                    // Starts as Pending, so a tick where the gate did not run the resume (ran
                    // false) is never taken for Gone.
                    var state = OwnDeviceKeyApprovalRequest.ResumeState.Pending;
                    bool ran;
                    try
                    {
                        // TryRunAsync reports whether the resume actually ran under the gate.
                        ran = await _ownDeviceKeyGate.TryRunAsync(async () =>
                        {
                            var resumedState = await ResumeOwnDeviceKeyRequestAsync(
                                context,
                                new InviteService(context.Server, string.Empty, AppendLog),
                                record, fromUserAction: false);
                            state = resumedState;
                        });
                    }
                    finally
                    {
                        // Runs whether or not the resume ran or threw, so an activation queued
                        // while the gate was busy is not left waiting.
                        RunQueuedOwnDeviceKeyActivation();
                    }
                    // The poll also stops once its token source no longer occupies
                    // _ownDeviceKeyApprovalPoll, meaning a newer poll has taken over.
                    if (!MacOwnKeyCustody.IsCurrentProcessCustody()
                        || _isClosing || !_accountGeneration.IsCurrent(generation)
                        || !ReferenceEquals(_ownDeviceKeyApprovalPoll, poll))
                    {
                        return;
                    }

                    // Gone closes the request at the origin; nothing about it can ever be
                    // imported again, so the poll is done until a fresh request is made.
                    if (ran && state == OwnDeviceKeyApprovalRequest.ResumeState.Gone
                        && SaveOwnDeviceKeyRequest(context, record with
                        {
                            JoinRequestId = null,
                            LastGoneUtc = DateTimeOffset.UtcNow,
                        }))
                    {
                        return;
                    }
                }
            }
            catch (OperationCanceledException) when (poll.IsCancellationRequested)
            {
                // This poll was replaced or stopped.
            }
            catch (Exception ex)
            {
                // Any other exception ends the poll and is reported as an error. A later
                // StartOwnDeviceKeyApprovalPoll call can start a new one.
                DiagLog.Fail("CONTACT-CLIPBOARD", "own-device-key-grant",
                    "import poll stopped", ex);
                Telemetry.CaptureError(
                    "Waiting for another device to approve this device's contact key set "
                        + "failed.", ex);
            }
            finally
            {
                // The watched id is cleared only while this poll still owns both the slot and the
                // id, so a replacement poll's id survives.
                if (string.Equals(_ownDeviceKeyApprovalPolledId, joinRequestId, StringComparison.Ordinal)
                    && ReferenceEquals(_ownDeviceKeyApprovalPoll, poll))
                {
                    _ownDeviceKeyApprovalPolledId = null;
                }
            }
        }

        /// <summary>
        /// This device's key set is ready; its own pending request is no longer needed and
        /// is withdrawn.
        /// </summary>
        private void NoteOwnDeviceKeyReady()
        {
            // The generation is captured before posting, so work posted for an account that has
            // since changed is dropped on the UI thread.
            long generation = _accountGeneration.Capture();
            _batchTransferPolling?.ResetLocalRecoveryBackoff();
            // Clearing the recovery state and starting the withdrawal happen on the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                if (_isClosing || !_accountGeneration.IsCurrent(generation)) return;
                ClearEncryptionRecoveryRequired();
                // Fire-and-forget: WithdrawStaleOwnDeviceKeyRequestAsync catches its own
                // exceptions.
                _ = WithdrawStaleOwnDeviceKeyRequestAsync();
            });
        }

        /// <summary>
        /// Closes a pending approval request for this exact account/device once this
        /// device holds the key set.
        ///
        /// Best-effort and retryable: only a successful withdraw (or proof that the
        /// request is already answered) forgets the id. While another own-device key
        /// operation runs, the check is queued instead.
        /// </summary>
        private async Task WithdrawStaleOwnDeviceKeyRequestAsync()
        {
            // Nothing is started while the window is closing.
            if (_isClosing) return;

            // A busy gate queues the readiness check rather than running it alongside another
            // own-device key operation.
            if (_ownDeviceKeyGate.Busy)
            {
                _ownDeviceKeySession.QueueReadyCheck();
                return;
            }
            long generation = _accountGeneration.Capture();
            try
            {
                // CheckReadyAsync receives a delegate that returns true only when the gate ran the
                // core and the core finished its cleanup.
                await _ownDeviceKeySession.CheckReadyAsync(DateTimeOffset.UtcNow,
                    async () =>
                    {
                        // completed stays false when the gate refuses to run, so a skipped run
                        // counts as not done.
                        bool completed = false;
                        return await _ownDeviceKeyGate.TryRunAsync(async () =>
                            completed = await WithdrawStaleOwnDeviceKeyRequestCoreAsync())
                            && completed;
                    });
            }
            catch (Exception ex)
            {
                // Reported once, as a notice: cleanup stays retryable.
                if (!MacOwnKeyCustody.IsCurrentProcessCustody()
                    || _isClosing || !_accountGeneration.IsCurrent(generation))
                {
                    return;
                }
                // The exception is reported only if the context is still current, and then only
                // once.
                if (_ownDeviceKeySession.FirstReport("withdraw-exception"))
                {
                    DiagLog.Notice("CONTACT-CLIPBOARD",
                        $"Withdrawing an obsolete key request threw {ex.GetType().Name}; "
                        + "cleanup remains retryable.",
                        "own-device-key-withdraw-exception");
                }
            }
            finally
            {
                // A queued activation runs even when the withdrawal threw.
                RunQueuedOwnDeviceKeyActivation();
            }
        }

        /// <summary>
        /// Returns true when nothing remains to clean up: no stored id, an id for another identity,
        /// or a withdrawal or answer that was saved. Returns false whenever a retry is needed.
        /// </summary>
        private async Task<bool> WithdrawStaleOwnDeviceKeyRequestCoreAsync()
        {
            long generation = _accountGeneration.Capture();
            // No contact-security root or an unreadable record means the record's state is
            // unknown, so false keeps the check retryable.
            var directory = LauncherRuntimeOptions.TryGetContactSecurityRoot();
            if (directory == null
                || !OwnDeviceKeyRequestRecord.TryLoad(directory, out var record))
            {
                if (_ownDeviceKeySession.FirstReport("withdraw-record-unavailable"))
                {
                    Telemetry.CaptureNotice(
                        "The own-device request record is unavailable; cleanup will be retried.",
                        "contact-clipboard", "own-device-key-withdraw-record-unavailable");
                }
                return false;
            }
            // TryLoad can succeed and still give a null record, which counts as nothing to clean
            // up.
            if (record?.JoinRequestId == null)
            {
                // Nothing persistent to clean up (no pending request, or a profile that
                // never stored one).
                return true;
            }
            var context = await ResolveOwnDeviceKeyContextAsync();
            // The generation was captured before the context was resolved, so an account switch in
            // between makes this attempt fail and retry.
            if (!MacOwnKeyCustody.IsCurrentProcessCustody()
                || context == null || context.Generation != generation) return false;
            if (!record.Matches(context.Server, context.Owner, context.Device, context.E2eKey))
            {
                // The record's request belongs to another account or device identity;
                // this automatic check only speaks for the current one.
                return true;
            }
            // Checked after each origin step, because the record on disk may be replaced while the
            // withdrawal runs.
            Func<bool> requestStillCurrent =
                () => OwnDeviceKeyRequestRecord.IsStillCurrent(directory, record);
            if (!requestStillCurrent()) return false;
            var invites = new InviteService(context.Server, string.Empty, AppendLog);
            string denyFailure = null;

            // WithdrawAsync is given a lookup of the stored id and a denial step, and runs them
            // under _ownDeviceKeyGate.
            var outcome = await OwnDeviceKeyApprovalRequest.WithdrawAsync(
                token => OwnDeviceKeyApprovalRequest.FindAsync(
                    invites, context.Token, record.JoinRequestId, token,
                    knownActive: OwnDeviceKeyApprovalRequest.FindWaitsForClaim,
                    check: token => CheckOwnDeviceKeyContext(context, token)),
                async token =>
                {
                    CheckOwnDeviceKeyContext(context, token);
                    // The denial payload is built from this device's id and E2E key. A failure
                    // reason is kept for the telemetry text below.
                    var completed = await OwnDeviceKeyApprovalRequest.TryDenyRequestAsync(
                        invites, context.Token, record.JoinRequestId,
                        OwnDeviceKeyApprovalRequest.BuildDenialPayloadJson(context.Device,
                            context.E2eKey), token);
                    if (!completed.IsSuccess) denyFailure = completed.FailureReason.ToString();
                    return completed.IsSuccess;
                },
                _ownDeviceKeyGate, CancellationToken.None,
                requestStillCurrent: requestStillCurrent);
            // A record replaced during the withdrawal is not touched; the next check handles the
            // new one.
            if (!requestStillCurrent()) return false;

            // Only Failed and Unconfirmed keep the id. Every other outcome is treated as answered
            // or withdrawn.
            if (outcome is OwnDeviceKeyApprovalRequest.WithdrawResult.Failed
                or OwnDeviceKeyApprovalRequest.WithdrawResult.Unconfirmed)
            {
                // The FirstReport key includes the outcome, so Failed and Unconfirmed are each
                // reported once.
                if (_ownDeviceKeySession.FirstReport($"withdraw-unavailable:{outcome}"))
                {
                    Telemetry.CaptureNotice(
                        $"A key request this device no longer needs could not be withdrawn "
                        + $"(reason={denyFailure ?? outcome.ToString()}).",
                        "contact-clipboard", "own-device-key-request-withdraw-failed");
                }
                return false;
            }
            // Checked again right before the write, so a replacement record made after the outcome
            // is not overwritten.
            if (!requestStillCurrent()) return false;

            // Answered already, or withdrawn: the request no longer needs to be tracked.
            if (!SaveOwnDeviceKeyRequest(context,
                record with { JoinRequestId = null }))
            {
                if (_ownDeviceKeySession.FirstReport("withdraw-not-persisted"))
                {
                    Telemetry.CaptureNotice(
                        "The completed key-request withdrawal could not be saved; cleanup "
                        + "will be retried.", "contact-clipboard",
                        "own-device-key-withdraw-not-persisted");
                }
                return false;
            }
            // Stops the poll only if it watches the id that was just withdrawn.
            if (OwnDeviceKeyApprovalRequest.SameRequestId(_ownDeviceKeyApprovalPolledId,
                record.JoinRequestId))
            {
                Interlocked.Exchange(ref _ownDeviceKeyApprovalPoll, null)?.Cancel();
                _ownDeviceKeyApprovalPolledId = null;
            }
            DiagLog.Ok("CONTACT-CLIPBOARD",
                "own-device key request withdrawn joinRequest=" + record.JoinRequestId);
            return true;
        }

        /// <summary>
        /// A minimized window counts as not visible. ConfirmAndImportOwnDeviceKeyGrantAsync defers
        /// the code to the next activation in that case.
        /// </summary>
        private bool OwnDeviceKeyWindowVisible => IsVisible
            && WindowState != WindowState.Minimized;
    }
}
