// The older owner-route batch start (BatchSendOwner.StartAsync): nothing calls it (the send view goes through SendDesktopCollectionWithFallbackAsync / SubmitDesktopCollectionAsync); held out of the build, see README.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using VellaTor.DesktopUpdate;
using VellaTor.Core;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
        /// <summary>
        /// Starts a send of the chosen files either through a captured batch owner or, when that
        /// route is not available, through SubmitDesktopCollectionAsync directly. On the owner
        /// route it gives CollectionSendRouting.SendAsync a primary callback that runs
        /// owner.StartAsync and two fallbacks that both call SubmitDesktopCollectionAsync. The
        /// transfer context and owner generation captured before the await decide afterwards
        /// whether an outcome may still change the send view. Cancellation, history-related
        /// failures and release of the shared _singleCollectionCancellation field are handled
        /// around that routed call.
        /// </summary>
        private async Task StartSelectedBatchAsync(
            ManualSendTarget target,
            IReadOnlyList<SendFileDraftItem> files,
            string? note,
            Func<BatchSendOperationSnapshot, CancellationToken, Action<CancellationToken>, Task<BatchSendRuntime>>? runtimeFactory = null)
        {
            // Clears single-collection state left by an earlier send, so the null check in the
            // cancellation handler below reflects this run only.
            _pendingSingleCollection = null;
            _singleCollectionReceipt = null;
            // A contact target, a disabled flag or a failed owner capture each skip straight to
            // the plain submit at the end.
            if (!target.IsContact
                && FeatureFlags.DesktopBatchOwnSend
                && TryCaptureBatchSendOwner(out var owner, out var ownerGeneration))
            {
                // Later results are compared against this snapshot with IsCurrentTransferContext,
                // so a stale completion cannot overwrite the status of a newer send.
                var context = CaptureTransferContext();
                _sendPanelTransferId = null;
                using var cancellation = new CancellationTokenSource();
                // Published in a shared field so other code can cancel this run; the using
                // declaration disposes the source when the method exits.
                _singleCollectionCancellation = cancellation;
                ResetSendStatusText(Loc.T("Send_BatchChecking"));
                _manualSendView.SetSendInProgress(Loc.T("Send_BatchChecking"), indeterminate: false);
                try
                {
                    // SendAsync receives the owner callback first and two identical fallbacks;
                    // which of them runs is decided inside CollectionSendRouting.
                    await CollectionSendRouting.SendAsync(
                        target,
                        async sendToken =>
                        {
                            // A caller-supplied runtimeFactory replaces the default
                            // BatchSendRuntimeFactory.Create.
                            Func<BatchSendOperationSnapshot, CancellationToken, Action<CancellationToken>, Task<BatchSendRuntime>> factory =
                                runtimeFactory ?? BatchSendRuntimeFactory.Create;
                            // The note is trimmed and blank notes become null, so "  hi " is sent
                            // as "hi" and "   " as null; ConfigureAwait(true) resumes on the
                            // captured context before the view is updated.
                            var outcome = await owner.StartAsync(
                                files,
                                target,
                                string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
                                (snapshot, token, onPauseObserved) => factory(snapshot, token, onPauseObserved),
                                sendToken).ConfigureAwait(true);
                            // Drops the outcome if a newer transfer started, if no owner
                            // generation was captured, or if the generation changed, e.g. captured
                            // 3 while the field now reads 4; Volatile.Read fetches the current
                            // value of the shared field.
                            if (!IsCurrentTransferContext(context)
                                || ownerGeneration is not int runOwnerGeneration
                                || runOwnerGeneration != Volatile.Read(ref _batchSendOwnerGeneration))
                            {
                                return;
                            }
                            switch (outcome)
                            {
                                case BatchSendPlanRefusal refusal:
                                    // A daily-limit refusal shows count-based text and is marked
                                    // as waiting for automatic retry; any other refusal shows its
                                    // own message or the generic preparation-failure text.
                                    var dailyLimit = refusal.Reason == BatchSendRefusalReason.DailyLimitExceeded;
                                    _manualSendView.SetSendFailed(
                                        dailyLimit
                                            ? BatchSendPresentation.DailyLimitText(files.Count)
                                            : refusal.Message ?? Loc.T("Send_BatchPreparationFailed"),
                                        toast: false,
                                        autoRetryWaiting: dailyLimit);
                                    break;
                                case BatchSendRouteDenied denied:
                                    // Only the three E2E account-key states are marked as waiting
                                    // for automatic retry; every other denial is shown as a plain
                                    // failure.
                                    _manualSendView.SetSendFailed(
                                        BatchSendPresentation.DeniedText(denied.Outcome, isGroup: false),
                                        toast: false,
                                        autoRetryWaiting: denied.Outcome is
                                            SendStartOutcome.E2eAccountKeyApprovalRequired
                                            or SendStartOutcome.E2eAccountKeyRotationReadiness
                                            or SendStartOutcome.E2eAccountKeyDeviceEpochProvisioning);
                                    break;
                                case BatchSendCompleted completed:
                                    // A completed batch is finished with its summary and the
                                    // target's contact token, still inside the routed send, so
                                    // errors from it reach the handlers below.
                                    await CompleteOwnerBatchAsync(context, completed.Summary, target.ContactToken).ConfigureAwait(true);
                                    break;
                            }
                        },
                        () => SubmitDesktopCollectionAsync(files, target, note),
                        () => SubmitDesktopCollectionAsync(files, target, note),
                        cancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    // Pause deliberately cancels the child token. Preserved
                    // progress is already in the owner's pause summary; the
                    // resumable toast is raised at that summary, not here.
                    if (IsCurrentTransferContext(context) && _pendingSingleCollection is null)
                    {
                        _manualSendView.SetSendFailed(
                            Loc.T("Main_UploadCancelled"),
                            toast: false,
                            allowResume: false);
                    }
                }
                catch (Exception ex) when (IsBatchHistoryFailure(ex))
                {
                    // Only the HTTP E2E exception yields a structured refusal built from its
                    // status and code; for any other exception, refusal stays null.
                    var refusal = ex is ManualTransferE2eHttpException httpRefusal
                        ? TransferRefusal.FromStatus(httpRefusal.Status, httpRefusal.Code)
                        : null;
                    // Exactly one log entry is written, chosen in order: admission failure,
                    // expected user-state refusal, otherwise a notice.
                    if (TransferSendAdmission.FailureOf(ex) is { } accountAdmissionFailure)
                    {
                        DiagLog.Warn(
                            "SEND",
                            $"collection-admission-failed cause={accountAdmissionFailure}");
                    }
                    else if (refusal?.IsExpectedUserState == true)
                    {
                        // Structured capacity/policy refusal — expected
                        // product state, not an incidental exception.
                        DiagLog.Warn("SEND", $"collection-refused-by-plan code={refusal.Code}");
                    }
                    else
                    {
                        // Type + StorageProblem code only — never the inner
                        // HttpRequestException message (folder names ride in
                        // free-text detail fields there).
                        DiagLog.Notice(
                            "SEND",
                            $"collection-eligibility-failed {ex.GetType().Name}",
                            "collection-eligibility-failed",
                            ex is ManualTransferE2eException eligibility ? eligibility.Code : ex.GetType().Name);
                    }
                    if (IsCurrentTransferContext(context))
                    {
                        // Message priority is daily-limit text, then the refusal's cause text,
                        // then a code-specific preparation text for E2E exceptions, then the
                        // generic text; resume is allowed here, unlike the cancellation path.
                        _manualSendView.SetSendFailed(
                            refusal is { Kind: TransferRefusalKind.DailyLimit }
                                ? BatchSendPresentation.DailyLimitText(files.Count)
                                : refusal?.CauseText()
                                    ?? (ex is ManualTransferE2eException preparation
                                        ? BatchSendPresentation.PreparationFailureText(preparation.Code)
                                        : Loc.T("Send_BatchPreparationFailed")),
                            toast: false,
                            allowResume: true);
                    }
                    // Own-device split/provision/recovery lands on the account
                    // flow: the chip offers it and the user acts — one read per
                    // state, same as distribute-for-me.
                    if (IsCurrentTransferContext(context) && ex is ManualTransferE2eException e2eAccountOffer)
                    {
                        // The approval-required code also records that own-device key approval is
                        // needed, before the recovery offer is made.
                        if (e2eAccountOffer.Code == "manual_e2e_account_key_approval_required")
                        {
                            NoteOwnDeviceKeyApprovalRequired();
                        }
                        // Any E2E exception in a current context offers key recovery keyed by its
                        // code.
                        _manualSendView.OfferKeyRecovery(e2eAccountOffer.Code);
                    }
                }
                finally
                {
                    // Another send may have replaced the shared field meanwhile; clearing it only
                    // when it still holds this source keeps the newer send's handle intact.
                    if (ReferenceEquals(_singleCollectionCancellation, cancellation))
                    {
                        _singleCollectionCancellation = null;
                    }
                }
                // The owner route ends here even after a failure; fallbacks run only from inside
                // SendAsync.
                return;
            }
            // The direct route sets up no context snapshot or local cancellation source here.
            await SubmitDesktopCollectionAsync(files, target, note);
    }
}
