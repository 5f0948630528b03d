/*
 * Batch-send work for the main window: each entry point captures the sender identity and account
 * generation, calls the desktop batch-send service, and then re-checks the transfer context so
 * late results never touch a different account. TryCaptureBatchSendOwner must succeed before any
 * service call. The captured context is compared again after every await. Submission marks the
 * send view as the foreground owner through _foregroundBatchOperationId, using the "pending"
 * sentinel until the operation id is known. A released caption waiting on the receiver's key store
 * is tracked in _releasedKeyStoreBatch so later roster answers can reword it. Local batches are
 * merged with account history rows, and every handler catches only the failures that
 * IsBatchHistoryFailure accepts.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Core.Crypto;
using SkiaSharp;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using QRCoder;
using Sentry;
using SqliteConnection = Microsoft.Data.Sqlite.SqliteConnection;
using SqliteCommand = Microsoft.Data.Sqlite.SqliteCommand;
using SqliteDataReader = Microsoft.Data.Sqlite.SqliteDataReader;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Recalls a history row's batch. It does nothing when there is no batch service, the row has
    /// no remote id, or no sender identity can be captured.
    /// </summary>
    private async Task RecallLocalBatchHistoryRowAsync(TransferViewModel row)
    {
        if (_desktopBatchSend is null || row.BatchRemoteId is null
            || !TryCaptureBatchSendOwner(out var owner, out var generation))
        {
            return;
        }
        var context = CaptureTransferContext();
        try
        {
            // The account generation is passed along with the owner, so the service receives the
            // identity that was current when the command started.
            var batch = await _desktopBatchSend.RecallAsync(owner, row.BatchRemoteId, generation);
            // The account or context may have changed during the await. In that case neither the
            // projection nor a toast is published for the old context.
            if (!IsCurrentTransferContext(context))
            {
                return;
            }
            PublishTransferProjection(context);
            // A recall of a batch that had already ended still republishes the projection. The
            // toast only explains why nothing was withdrawn.
            if (IsBatchRecallAlreadyEnded(batch))
            {
                ShowToast(Loc.T("Send_Title"), Loc.T("Transfers_Withdraw_AlreadyEnded"));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (IsBatchHistoryFailure(ex))
        {
            // Only the exception type name reaches the diagnostic log, never the message.
            DiagLog.Notice("BATCH-SEND", $"history-command-failed {ex.GetType().Name}", "batch-send-history-command-failed", ex.GetType().Name);
            if (IsCurrentTransferContext(context))
            {
                ShowToast(Loc.T("Send_Title"), Loc.T("Send_BatchConfirming"));
            }
        }
    }

    /// <summary>
    /// Shared runner for history commands that need the owner, the row's remote id and the
    /// generation. Availability of the service is the caller's concern, because the command
    /// delegate already closes over it. Exceptions outside IsBatchHistoryFailure propagate to the
    /// caller.
    /// </summary>
    private async Task RunBatchHistoryCommandAsync(
        TransferViewModel row, Func<BatchSendOwner, string, long, Task> command)
    {
        if (row.BatchRemoteId is null || !TryCaptureBatchSendOwner(out var owner, out var generation))
        {
            return;
        }
        var context = CaptureTransferContext();
        try
        {
            await command(owner, row.BatchRemoteId, generation);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (IsBatchHistoryFailure(ex))
        {
            DiagLog.Notice("BATCH-SEND", $"history-command-failed {ex.GetType().Name}", "batch-send-history-command-failed", ex.GetType().Name);
            if (IsCurrentTransferContext(context))
            {
                ShowToast(Loc.T("Send_Title"), Loc.T("Send_BatchConfirming"));
            }
        }
    }

    /// <summary>
    /// Builds the sender identity from a single captured context. The generation is always written,
    /// even on failure. On failure the owner is left as a null placeholder, and callers must not
    /// read it.
    /// </summary>
    private bool TryCaptureBatchSendOwner(out BatchSendOwner owner, out long generation)
    {
        owner = null!;
        var context = CaptureTransferContext();
        generation = context.AccountGeneration;
        var userId = context.OwnerAccountId;
        // A relay is normalised only when the committed settings URL is not a non-origin and the
        // user id, device id and owner relay are all present. Otherwise the relay stays null and
        // the capture fails.
        var relay = !BatchSendRelayIsNotAnOrigin()
            && userId != null
            && !string.IsNullOrWhiteSpace(context.DeviceId)
            && context.OwnerRelay != null
            ? TryNormalizeBatchRelay(context.OwnerRelay)
            : null;
        if (relay == null || userId == null || !TryGetOwnParticipant(userId, out var participantId))
        {
            return false;
        }
        // The participant id is formatted with "D". IsCurrentBatchSendOwner compares against that
        // same format, so the two must stay in step.
        owner = new BatchSendOwner(
            relay,
            userId,
            participantId.ToString("D"),
            context.DeviceId!);
        return true;
    }

    /// <summary>
    /// True only when the committed server URL is non-blank after trimming whitespace and trailing
    /// slashes and still fails normalisation. A blank URL yields false, so that case falls to the
    /// sign-in message.
    /// </summary>
    private bool BatchSendRelayIsNotAnOrigin()
    {
        var candidate = _settingsView!.CommittedServerUrl.Trim().TrimEnd('/');
        return !string.IsNullOrWhiteSpace(candidate) && TryNormalizeBatchRelay(candidate) == null;
    }

    /// <summary>
    /// Null input yields null, and a FormatException from normalisation also yields null. Any other
    /// exception type propagates.
    /// </summary>
    internal static string? TryNormalizeBatchRelay(string? relay)
    {
        try
        {
            return relay == null ? null : ContactClipboardCanonical.NormalizeRelayOrigin(relay);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Re-validates a previously captured owner against live state. Every clause must hold, and
    /// they are evaluated left to right with short-circuiting. The relay is re-normalised from the
    /// auth service URL, and the participant is looked up again rather than trusted from the owner.
    /// </summary>
    internal bool IsCurrentBatchSendOwner(BatchSendOwner owner, long generation) =>
        MacOwnKeyCustody.IsCurrentProcessCustody()
        && !_isClosing
        && !Volatile.Read(ref _accountTeardownInProgress)
        && _accountGeneration.IsCurrent(generation)
        // DeviceId is overwritten right after sign-in; between the account gate opening and
        // the device id landing the owner identity is not this device's send authority yet.
        && _deviceId == owner.SenderDeviceId
        && _settingsService.Raw?.SignedOutDeliberately != true
        && _settingsService.Raw?.UserId?.Trim() == owner.OwnerUserId
        && _auth.ReadAccountSession() is { } session
        && session.OwnerUserId == owner.OwnerUserId
        && session.DeviceId == owner.SenderDeviceId
        && _auth.SessionAllowsRelay(session, _auth.ServerUrl)
        && TryNormalizeBatchRelay(_auth.ServerUrl) == owner.CanonicalRelay
        && TryGetOwnParticipant(owner.OwnerUserId, out var participant)
        && participant.ToString("D") == owner.SenderParticipantId;

    /// <summary>
    /// Submits a file collection to one target. The send panel transfer id is cleared before any
    /// early return, so a failed start leaves no stale panel binding.
    /// </summary>
    private async Task SubmitDesktopCollectionAsync(
        IReadOnlyList<SendFileDraftItem> files,
        ManualSendTarget target,
        string note)
    {
        _sendPanelTransferId = null;
        if (_desktopBatchSend is null)
        {
            // Without a batch service the view is put into a failed state instead of silently
            // ignoring the click.
            _manualSendView!.SetSendFailed(Loc.T("ContactSecurity_Unavailable"));
            return;
        }
        if (!TryCaptureBatchSendOwner(out var owner, out var generation))
        {
            // Settings can carry a relay that is not an origin (ADR-0035 8.3.b): the session
            // still has the real relay, so saying "A relay server is required" here would name a
            // field that is filled in and point the way back the user came from.
            var key = BatchSendRelayIsNotAnOrigin() ? "Send_BatchRelayNotHttps" : "Send_BatchSignInRequired";
            _manualSendView!.SetSendFailed(Loc.T(key));
            return;
        }
        // The draft's file revision is captured before the await and passed through, tying the
        // operation to the draft contents as they were when Send was pressed.
        var revision = _manualSendView!.Draft.Files.Revision;
        var context = CaptureTransferContext();
        var startedOperation = false;
        string? plannedOperationId = null;
        var progress = new BatchSendProgressScope { window = this, context = context, owner = owner, generation = generation };
        // "pending" claims the foreground before any operation id exists. Progress callbacks and
        // the finally block treat this sentinel as "still ours".
        _foregroundBatchOperationId = "pending";
        // R2-3: user intent is visible immediately and binds the operation incrementally.
        ResetSendStatusText(Loc.T("Send_BatchChecking"));
        _manualSendView.SetSendInProgress(Loc.T("Send_BatchChecking"));
        try
        {
            var operation = await _desktopBatchSend.SubmitAsync(
                owner,
                generation,
                revision,
                files,
                new BatchSendDestination(
                    target.IsContact ? "contactAccount" : "ownDevice",
                    target.Id,
                    target.DisplayName),
                note,
                batch =>
                {
                    // The progress scope binds the send view's submission to the operation at its
                    // fingerprint (on the UI thread); from then on it has started, and its release
                    // names the send, not a preparation failure.
                    progress.ReportProgress(batch);
                    // startedOperation mirrors the progress scope's flag after each report. The
                    // code after the await and the finally block both read it to decide between a
                    // send release and a preparation failure.
                    startedOperation = progress.started;
                    // Phases are posted to the UI thread only for the foreground operation, or
                    // while still "pending" once the scope reports a start. This keeps an
                    // unrelated batch from overwriting the send view.
                    if (_foregroundBatchOperationId == batch.OperationId
                        || (_foregroundBatchOperationId == "pending" && startedOperation))
                    {
                        Dispatcher.UIThread.Post(() => _manualSendView.ObserveBatchPhase(batch));
                    }
                },
                CancellationToken.None,
                operationId => plannedOperationId = operationId);
            // A context change during submission abandons all view updates. The finally block also
            // skips its cleanup for a stale context.
            if (!IsCurrentTransferContext(context))
            {
                return;
            }
            // This binds the sentinel to the real id. If a progress callback already moved the
            // foreground elsewhere, it is left alone.
            if (_foregroundBatchOperationId == "pending")
            {
                _foregroundBatchOperationId = operation.OperationId;
            }
            // Only a durable handoff or a terminal operation releases the foreground. An operation
            // still awaiting a cancelled outcome keeps the send view bound.
            if (operation.HasDurableHandoff || operation.IsTerminal)
            {
                if (!BatchSendPresentation.AwaitingCancelledOutcome(operation))
                {
                    if (_foregroundBatchOperationId == operation.OperationId
                        || _foregroundBatchOperationId == "pending")
                    {
                        _manualSendView.ObserveBatchPhase(operation);
                        // Refusal before admission is reported as a preparation failure. The flag
                        // marks the case where the error code is exactly
                        // "batch_preparation_failed".
                        if (BatchSendPresentation.RefusedBeforeAdmission(operation))
                        {
                            ReleaseBatchPreparationFailureNoting(
                                operation.OperationId,
                                BatchSendPresentation.RefusalText(operation),
                                operation.LastErrorCode == "batch_preparation_failed",
                                operation.LastErrorCode);
                        }
                        else if (startedOperation || operation.Phase == "Cancelled")
                        {
                            (string Line, bool Key) release = BatchSendPresentation.ForegroundRelease(WithRosterKeyStore(operation));
                            // The third argument is true when no start was reported, which here
                            // means the operation reached Cancelled before starting. The same
                            // enriched snapshot feeds the caption and the key-store tracking.
                            _manualSendView.ReleaseBatchForeground(operation.OperationId, release.Line, !startedOperation, release.Key);
                            TrackReleasedKeyStoreBatch(WithRosterKeyStore(operation), release);
                        }
                        else
                        {
                            // Neither started nor Cancelled: the handoff happened without a
                            // reported start, so it is released as a preparation failure.
                            ReleaseBatchPreparationFailureNoting(
                                operation.OperationId,
                                BatchSendPresentation.RefusalText(operation),
                                operation.LastErrorCode == "batch_preparation_failed",
                                operation.LastErrorCode);
                        }
                        // Once released, the send view no longer follows this operation's phases.
                        _foregroundBatchOperationId = null;
                    }
                }
            }
            // The projection is republished whether or not the foreground was released, so the
            // transfer list reflects the new operation.
            PublishTransferProjection(context);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (IsBatchHistoryFailure(ex))
        {
            DiagLog.Notice("BATCH-SEND", $"submit-failed {ex.GetType().Name}", "batch-send-submit-failed", ex.GetType().Name);
            if (IsCurrentTransferContext(context))
            {
                // The failed state is shown only if the context is still current. Otherwise the
                // message would land on another account's send view.
                _manualSendView.SetSendFailed(Loc.T("Send_BatchPreparationFailed"));
            }
        }
        finally
        {
            // Cleanup clears a foreground still stuck on "pending" or on the planned id of an
            // operation that never started. A started operation keeps its binding.
            if (IsCurrentTransferContext(context)
                && (_foregroundBatchOperationId == "pending"
                    || (!startedOperation && _foregroundBatchOperationId == plannedOperationId)))
            {
                _foregroundBatchOperationId = null;
            }
        }
    }

    // Reads the live roster at render time, never a stored snapshot: what the receiver's
    // machine reports changes between refreshes.
    private BatchSendOperationSnapshot WithRosterKeyStore(BatchSendOperationSnapshot batch)
    {
        // Only own-device routes consult the manual transfer target list. For contact routes both
        // roster flags are passed as false.
        var device = batch.RouteKind == "own-device"
            ? FindManualTransferTarget(batch.Destination.Id)
            : null;
        return BatchSendPresentation.ForDisplay(
            batch,
            device?.KeyStoreBlocked ?? false,
            device is not null && BatchSendPresentation.ReceiverKnownOffline(
                device.IsOnline, device.StatusLabel, device.StatusText, device.DeviceName));
    }

    /// <summary>
    /// Records the operation id, the released line, whether it waits on the receiver's key store,
    /// and the send view's status revision at release time. When the release is not one that should
    /// be tracked, the record is cleared.
    /// </summary>
    private void TrackReleasedKeyStoreBatch(BatchSendOperationSnapshot batch, (string Line, bool Key) release) =>
        _releasedKeyStoreBatch = BatchSendPresentation.TracksReleasedLine(batch, release.Key)
            ? (batch.OperationId, release.Line, BatchSendPresentation.WaitingOnReceiverKeyStore(batch), _manualSendView!.StatusRevision)
            : null;

    private void RewordReleasedKeyStoreBatch(BatchSendOperationSnapshot batch)
    {
        // Ignores snapshots of any operation other than the tracked one.
        if (_releasedKeyStoreBatch is not (var operationId, var line, var key, var revision) || operationId != batch.OperationId)
        {
            return;
        }
        var enriched = WithRosterKeyStore(batch);
        // The caption still counts as ours only if its revision is unchanged and no new send is in
        // flight.
        var caretakerStillOwnsLine = _manualSendView!.StatusRevision == revision && !_manualSendView.IsSendInFlight;
        var retargeted = BatchSendPresentation.ReleasedRewording(
            enriched, line, caretakerStillOwnsLine, key);
        if (retargeted is not null)
        {
            // The revision identifies the copy that WE wrote. A local edit, note edit,
            // or newer relay revision means the caretaker took ownership before this
            // asynchronous roster answer arrived.
            if (!_manualSendView.SetSendStatusMessage(retargeted))
            {
                // The view refused the rewrite, meaning the caption changed hands, so tracking
                // stops.
                _releasedKeyStoreBatch = null;
                return;
            }
            SendStatusText!.Text = retargeted;
            // Tracking continues with the new wording and the revision just produced, so the next
            // roster answer is compared against this write.
            _releasedKeyStoreBatch = BatchSendPresentation.TracksReleasedLine(enriched, false)
                ? (batch.OperationId, retargeted, BatchSendPresentation.WaitingOnReceiverKeyStore(enriched), _manualSendView.StatusRevision)
                : null;
        }
        else if (!caretakerStillOwnsLine || batch.IsTerminal ||
            !BatchSendPresentation.TracksReleasedLine(enriched, false))
        {
            // Someone else owns the caption now; the appeal is over either way.
            _releasedKeyStoreBatch = null;
        }
    }

    /// <summary>
    /// Uses the display name of the local batch whose remote id matches. Otherwise it falls back to
    /// the receiver device's label, and then to the "target unavailable" text.
    /// </summary>
    private string ResolveBatchReceiverName(ManualBatchRecoveryLookup batch)
    {
        var known = _desktopBatchSend is not null && TryCaptureBatchSendOwner(out var owner, out _)
            ? _desktopBatchSend.ForOwner(owner).FirstOrDefault(item => item.RemoteBatchId == batch.BatchId)
            : null;
        if (!string.IsNullOrWhiteSpace(known?.Destination.DisplayName))
        {
            return known!.Destination.DisplayName;
        }
        if (!string.IsNullOrWhiteSpace(batch.ReceiverDeviceId))
        {
            return ResolveClipboardDeviceLabel(batch.ReceiverDeviceId);
        }
        return Loc.T("Transfers_TargetUnavailable");
    }

    // Batches this owner still holds locally replace their account rows of the same identity;
    // account rows without a local batch are shown as they are.
    private IEnumerable<TransferViewModel> OutgoingBatchRows(TransferOperationContext context)
    {
        // Rows from the own-device and contact history sources are combined first. If there is no
        // owner, or the context belongs to a different account, these account rows are returned
        // unchanged.
        var accountRows = _ownBatchHistorySource.RowsFor(context).Concat(_contactBatchHistorySource.RowsFor(context));
        if (_desktopBatchSend is null || !TryCaptureBatchSendOwner(out var owner, out _)
            || context.OwnerAccountId != owner.OwnerUserId)
        {
            return accountRows;
        }
        var batches = _desktopBatchSend.ForOwner(owner);
        // Keys join route kind and remote id. For example, route "own-device" and remote id "b1"
        // give "own-device:b1", and an account row with that BatchHistoryIdentity is hidden behind
        // the local batch.
        var ids = batches
            .Where(batch => batch.RemoteBatchId != null)
            .Select(batch => batch.RouteKind + ":" + batch.RemoteBatchId)
            .ToHashSet();
        // Duplicate identities keep their first row, compared ordinally. Rows without an identity
        // are left out of this lookup.
        var freshAccountRows = accountRows
            .Where(row => row.BatchHistoryIdentity != null)
            .GroupBy(row => row.BatchHistoryIdentity!, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        // Each local batch is shown once, enriched with roster flags, the matching account row's
        // delivery and the contact key confirmation time. Account rows follow, and rows with a
        // null identity always pass, because "" never matches a key.
        return batches
            .Select(batch => BatchSendPresentation.WithFreshDelivery(
                WithRosterKeyStore(batch),
                freshAccountRows.GetValueOrDefault(batch.RouteKind + ":" + batch.RemoteBatchId),
                _contactKeyConfirmations.ConfirmedAt(batch.Destination.Id)))
            .Concat(accountRows.Where(row => !ids.Contains(row.BatchHistoryIdentity ?? "")));
    }

    // Re-sends the batch as new work: the original is never rewritten, and an unsettled
    // batch or a draft already on the Send screen needs the user's confirmation first.
    private async Task SendBatchAsNewAsync(TransferViewModel row)
    {
        // Nothing happens while a send is in flight or when no owner can be captured.
        if (_desktopBatchSend is null || row.BatchRemoteId is null || _manualSendView!.IsSendInFlight
            || !TryCaptureBatchSendOwner(out var owner, out _))
        {
            return;
        }
        // Looks the batch up by its operation id against the row's remote id. If there is no local
        // batch, the action is dropped.
        var batch = _desktopBatchSend.ForOwner(owner)
            .SingleOrDefault(candidate => candidate.OperationId == row.BatchRemoteId);
        if (batch is null)
        {
            return;
        }
        // Each route kind is gated by its own feature flag.
        if (batch.RouteKind == "own-device" ? !FeatureFlags.DesktopBatchOwnSend : !FeatureFlags.DesktopBatchContactSend)
        {
            ShowToast(Loc.T("Send_Title"), Loc.T("Send_BatchDisabled"));
            return;
        }
        var context = CaptureTransferContext();
        // "OutcomeUnknown" and "Paused" count as unsettled. Re-sending those, or overwriting a
        // non-empty draft, requires the dialog.
        var unknown = batch.Phase is "OutcomeUnknown" or "Paused";
        if ((unknown || _manualSendView.Draft.HasContent)
            && !await ConfirmBatchAsNewAsync(unknown, _manualSendView.Draft.HasContent))
        {
            return;
        }
        // The dialog can stay open across an account change, so the context is checked again
        // before the draft is touched.
        if (!IsCurrentTransferContext(context))
        {
            return;
        }
        var client = GetManualTransferE2eClient();
        // The note is read from the local sent record of the first item, through the own-device
        // client or the contact batch client depending on the route. This assumes the batch has at
        // least one item.
        var firstTransferId = batch.Items[0].ClientTransferId;
        var batchNote = batch.RouteKind == "own-device"
            ? client.LocalSent(firstTransferId)?.Logical.Note
            : client.CreateContactBatchClient().LocalSent(firstTransferId)?.Logical.Note;
        await _manualSendView.PrepareBatchAsNewAsync(
            batch.Items.Select(item => (item.SourcePath, item.LogicalFileName)).ToArray(),
            batchNote,
            batch.RouteKind == "own-device"
                ? ManualSendTarget.Device(batch.Destination.Id, batch.Destination.DisplayName)
                : ManualSendTarget.Contact(batch.Destination.Id, batch.Destination.DisplayName));
        // The draft is prepared first, and navigation to Send happens only if the context survived
        // that await.
        if (IsCurrentTransferContext(context))
        {
            Shell.NavigateTo(SendRoute);
        }
    }

    /// <summary>
    /// Modal yes/no dialog whose body combines the unsettled warning and the draft replacement
    /// warning. When only the draft warning applies, the body starts with a newline.
    /// </summary>
    private Task<bool> ConfirmBatchAsNewAsync(
        bool unknown,
        bool replacesDraft)
    {
        var body = (unknown ? Loc.T("Send_BatchUnknownNewWarning") : "")
            + (replacesDraft ? "\n" + Loc.T("Send_BatchReplaceDraftWarning") : "");
        var dialog = new Window
        {
            Title = Loc.T("Send_BatchSendAsNew"),
            Width = 440,
            Height = 250,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false
        };
        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 16 };
        panel.Children.Add(new TextBlock { Text = body, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        var confirm = new Button { Content = Loc.T("Send_BatchContinue") };
        var cancel = new Button { Content = Loc.T("Send_Cancel") };
        confirm.Click += (_, _) => dialog.Close(true);
        cancel.Click += (_, _) => dialog.Close(false);
        row.Children.Add(confirm);
        row.Children.Add(cancel);
        panel.Children.Add(row);
        dialog.Content = panel;
        // Only the Continue button returns true. Cancel returns false, and so does closing the
        // window without a result, which gives the default bool.
        return dialog.ShowDialog<bool>(this);
    }

    /// <summary>
    /// Drops all per-account batch history state: recovery failures, both history sources, the
    /// recovery root, recovery for the current context and both paging cursors.
    /// </summary>
    private void ResetBatchHistorySources()
    {
        ClearBatchRecoveryFailures();
        _ownBatchHistorySource.Reset();
        _contactBatchHistorySource.Reset();
        _batchRecoveryRoot = LauncherRuntimeOptions.TryGetContactSecurityRoot();
        _batchRecoverySource.Disable(CaptureTransferContext());
        _ownHistoryCursor = null;
        _contactHistoryCursor = null;
        // MinValue makes the next account history fetch due at once.
        _nextAccountBatchHistoryAt = DateTimeOffset.MinValue;
    }

    // One failure vocabulary for the whole batch surface: transient storage, relay,
    // parse, auth, MAC and cancellation failures may abandon one history command or
    // recovery pass, never account work, sign-out or lock. Outside this type are
    // genuine programming errors and must stay fatal so they are not laundered away.
    private static bool IsBatchHistoryFailure(Exception ex) =>
        ex is IOException or InvalidDataException or ManualTransferE2eException
            or ManualTransferE2eHttpException or InvalidOperationException
            or UnauthorizedAccessException or HttpRequestException or CryptographicException
            or JsonException or OperationCanceledException;

    /// <summary>
    /// HTTP 401 or 403, or the "manual_e2e_sign_in_required" code, maps to Unauthenticated. Every
    /// other accepted failure maps to Failed.
    /// </summary>
    private static TransferSourceRefreshState BatchHistoryFailureState(Exception ex) => ex switch
    {
        ManualTransferE2eHttpException { Status: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden }
            => TransferSourceRefreshState.Unauthenticated,
        ManualTransferE2eException { Code: "manual_e2e_sign_in_required" }
            => TransferSourceRefreshState.Unauthenticated,
        _ => TransferSourceRefreshState.Failed
    };
}
