/*
 * Manages the multi-file send draft, the share-link result and the progress display of the send
 * view. The hosting code reads its state and target lists, and receives notices through its
 * events. Edits rebuild the file rows from the composer's draft. Batch snapshots are mapped into
 * composer observations, and the release methods decide whether a finished or failed operation
 * resets the draft or keeps it for another try. Shared state includes the composer, the in-flight
 * flag, the draft revision counter and the progress fields read by the render methods.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ShellActions;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using SendStatusKind = VellaTor.Launcher.Cross.State.SendObservationKind;

namespace VellaTor.Launcher.Cross.Controls;

public partial class SendView : UserControl
{
    /// <summary>
    /// Any one of these conditions counts as the view holding work in progress, including a send or
    /// file check that is still running with nothing selected.
    /// </summary>
    internal bool HoldsDraft =>
        _sendInFlight || _checkingFiles || HasSelectedFiles ||
        _clipboardBundle is not null || _linkSelected;

    internal bool AcceptsFiles => _contentMode == SendContentMode.File;
    internal bool ContactClipboardAvailable => _contactClipboardAvailable;

    /// <summary>
    /// Builds a new list on each read, so a caller's copy does not change when the device list
    /// changes later.
    /// </summary>
    internal IReadOnlyList<ManualSendTarget> OwnDeviceTargets =>
        _allDevices
            .Select(device => ManualSendTarget.Device(
                device.DeviceId,
                device.DeviceName
            ))
            .ToList();

    internal IReadOnlyList<ManualSendTarget> ContactSendTargets
    {
        get
        {
            // While contact sending is unavailable, an empty list is returned even if contacts are
            // known.
            if (!_contactSendAvailable)
            {
                return new List<ManualSendTarget>();
            }

            // Unreachable contacts are left out, so only contacts marked reachable can be chosen.
            return _allContacts
                .Where(contact => !contact.IsUnreachable)
                .Select(contact => ManualSendTarget.Contact(
                    contact.ContactUserId,
                    contact.DisplayName
                ))
                .ToList();
        }
    }

    /// <summary>
    /// Returns true only if it cleared the selection. It refuses while a send or file check runs,
    /// and when the current selection is not exactly what ShellSendFlow.HoldsOnly accepts for the
    /// menu paths. Clearing goes through the same handler as the clear button.
    /// </summary>
    internal bool DiscardShellFiles(IReadOnlyList<string> menuPaths)
    {
        if (_sendInFlight || _checkingFiles)
        {
            return false;
        }
        var currentPaths = SelectedFiles.Select(file => file.SourcePath).ToList();
        if (!ShellSendFlow.HoldsOnly(currentPaths, menuPaths))
        {
            return false;
        }
        ClearFileClicked(this, new RoutedEventArgs());
        return true;
    }

    private void RaiseTargetsChanged()
    {
        TargetsChanged?.Invoke(this, EventArgs.Empty);
    }

    internal event EventHandler? TargetsChanged;

    private void RaiseSendSettled(
        bool sent,
        string? message,
        ManualSendTarget target,
        ManualSendOperationKind kind,
        bool toast = true
    )
    {
        // A null message is passed on as an empty string, so handlers never see null.
        SendSettled?.Invoke(
            this,
            new SendSettledEventArgs(
                sent,
                message ?? string.Empty,
                target,
                kind,
                toast
            )
        );
    }

    internal event EventHandler<SendSettledEventArgs>? SendSettled;

    private async void AddFilesClicked(object sender, RoutedEventArgs e) =>
        await BrowseCollectionAsync(append: true);

    /// <summary>
    /// The button Tag holds the row position set in RenderFileCollection. Clicks are ignored during
    /// a send, and so is any sender that is not a button with an int Tag.
    /// </summary>
    private void RemoveCollectionFileClicked(object sender, RoutedEventArgs e)
    {
        if (_sendInFlight ||
            sender is not Button { Tag: int index })
        {
            return;
        }
        InvalidateFileAcquisitions();
        BeginDraftEdit();
        // Positions match because rows are rendered in SelectedFiles order, so filtering by index
        // drops exactly the clicked file.
        _composer.SetFiles(SelectedFiles.Where((_, position) => position != index));
        // The primary path follows the new first file, or becomes null when the last file was
        // removed.
        _selectedFilePath = SelectedFiles.FirstOrDefault()?.SourcePath;
        SyncTargetToDraftDestination();
        RenderFileCollection();
        RepaintSelection();
        // After this update, focus moves to the remove button of the row now at the removed
        // position, clamped to the last row. For example, removing index 2 of 3 files leaves two
        // rows, and Skip(Math.Min(2, 1)) focuses the second row's button. With no files left, the
        // Add Files button gets focus.
        UpdateUi();
        (SelectedFilesPanel.Children.OfType<Grid>()
            .Skip(Math.Min(index, SelectedFiles.Count - 1))
            .SelectMany(grid => grid.Children.OfType<Button>())
            .FirstOrDefault() ?? (Control)AddFilesButton).Focus();
    }

    /// <summary>
    /// Once the draft has no destination, the manual target and link choice are dropped. The
    /// confirm-destination notice appears only if one of them had been set.
    /// </summary>
    private void SyncTargetToDraftDestination()
    {
        if (_composer.Draft.Destination is not null)
        {
            return;
        }
        var hadManual = _selectedTarget.IsSet || _linkSelected;
        _selectedTarget = ManualSendTarget.None;
        _linkSelected = false;
        if (hadManual)
        {
            _destinationNotice = Loc.T("Send_BatchConfirmDestination");
        }
    }

    internal int? DailySendCap
    {
        get => _dailySendCap;
        // Re-renders only on a real change, keeping the summary's daily-count note in step with
        // the cap.
        set
        {
            if (_dailySendCap == value) return;
            _dailySendCap = value;
            RenderFileCollection();
        }
    }

    private void RenderFileCollection()
    {
        // Rows are rebuilt from scratch, so every button's index Tag matches the current list.
        SelectedFilesPanel.Children.Clear();
        for (var i = 0; i < SelectedFiles.Count; i++)
        {
            var item = SelectedFiles[i];
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 8
            };
            // With no error, the row shows name and size. For the four listed codes only the error
            // text is shown; for other error codes the name is followed by the error text.
            var label = new TextBlock
            {
                Text = item.ErrorCode is null
                    ? $"{item.FileName} · {ContactOfferPresentation.FormatOfferSize(item.SizeBytes)}"
                    : item.ErrorCode is "Send_Reject_Unreadable"
                        or "Send_Reject_Folder" or "Send_Reject_Missing"
                        or "Send_Reject_NoLocalPath"
                        ? VellaTor.Launcher.Cross.Services.SendDraftRowText.Error(item)
                        : $"{item.FileName} · {VellaTor.Launcher.Cross.Services.SendDraftRowText.Error(item)}",
                TextWrapping = TextWrapping.Wrap
            };
            var remove = new Button
            {
                Content = Loc.T("Send_Remove"),
                Tag = i
            };
            remove.Classes.Add("ghost");
            AutomationProperties.SetName(
                remove,
                $"{Loc.T("Send_Remove")} {item.FileName}"
            );
            remove.Click += RemoveCollectionFileClicked;
            Grid.SetColumn(remove, 1);
            row.Children.Add(label);
            row.Children.Add(remove);
            SelectedFilesPanel.Children.Add(row);
        }
        // The singular format is used for exactly one file. The size is the draft's plaintext
        // total, not a sum of row sizes.
        SelectedFilesSummary.Text = Loc.TF(
            SelectedFiles.Count == 1
                ? "Send_BatchSelectionSummarySingularFmt"
                : "Send_BatchSelectionSummary",
            SelectedFiles.Count,
            ContactOfferPresentation.FormatOfferSize(
                _composer.Draft.Files.PlaintextTotal
            )
        );
        // The daily-cap note is added only when a cap is set and more than one file is selected.
        // For example, 3 files with cap 10 appends a note formatted with 3 and 10.
        if (DailySendCap is { } cap && SelectedFiles.Count > 1)
        {
            SelectedFilesSummary.Text +=
                " · " + Loc.TF(
                    "Send_BatchCountsAgainstDaily",
                    SelectedFiles.Count,
                    cap);
        }
        SelectedFilesCollection.IsVisible = HasSelectedFiles;
        SelectedFileNameText.Text = SelectedFiles.FirstOrDefault()?.FileName;
        SelectedFileSizeText.Text = ContactOfferPresentation.FormatOfferSize(
            _composer.Draft.Files.PlaintextTotal
        );
        // The single-file panel stays hidden because the collection view replaces it.
        SelectedFilePanel.IsVisible = false;
        // Above 100 files, the too-many message shows, with the duplicate note appended when
        // duplicates were skipped. Otherwise skipped duplicates alone show a notice, and with
        // neither the error is cleared.
        if (SelectedFiles.Count > 100)
        {
            PickedFileErrorText.Text =
                _composer.Draft.Files.DuplicateCount > 0
                    ? Loc.T("Send_BatchTooMany") + " " + Loc.T("Send_BatchDuplicateSkipped")
                    : Loc.T("Send_BatchTooMany");
            PickedFileErrorPanel.IsVisible = true;
        }
        else if (_composer.Draft.Files.DuplicateCount > 0)
        {
            PickedFileErrorText.Text =
                Loc.T("Send_BatchDuplicateSkipped");
            PickedFileErrorPanel.IsVisible = true;
        }
        else ClearPickedFileError();
    }

    internal SendOperationSnapshot FinalizeTypedSubmission(
        IReadOnlyList<SendFileIdentity> files,
        string owner,
        string device,
        long generation,
        string operationId
    )
    {
        // The file identities are fixed into the draft before submission starts, so the snapshot
        // returned by BeginSubmit covers them.
        _composer.FinalizeFiles(files);
        return _composer.BeginSubmit(owner, device, generation, operationId);
    }

    /// <summary>
    /// False when no operation is active, or when the active one has another id.
    /// </summary>
    internal bool OwnsBatchForeground(string operationId) =>
        _composer.ActiveOperation?.Snapshot.ClientOperationId == operationId;

    internal bool RecheckSelectedSources(long? expectedRevision = null)
    {
        // A recheck tied to an older revision is refused, because the draft was edited since it
        // was requested.
        if (expectedRevision is not null && expectedRevision != _draftRevision)
        {
            return false;
        }
        var unavailable = _composer.Draft.Files.MarkUnavailable(
            VellaTor.Launcher.Cross.Services.DesktopFileSelectionValidator.RecheckSource
        );
        // MarkUnavailable returns how many files it marked. Zero means nothing changed, so nothing
        // is repainted and the result is false.
        if (unavailable == 0)
        {
            return false;
        }
        RenderFileCollection();
        // Shows the cause that blocks the selection, or the general preparation-failure text when
        // there is none.
        PaintSendFailure(SendDraftRowText.BlockingCause(SelectedFiles) ?? Loc.T("Send_BatchPreparationFailed"), false, true);
        return true;
    }

    internal async Task<bool> RevalidateRestoredSourcesAsync()
    {
        try
        {
            return await RevalidateRestoredFilesAsync();
        }
        catch (Exception ex)
        {
            // Any failure is logged with its type name and reported as false instead of being
            // thrown.
            DiagLog.Fail("SEND", "file-revalidate", ex.GetType().Name, ex);
            return false;
        }
    }

    /// <summary>
    /// Copies the items into an array of path and file-name pairs.
    /// </summary>
    private static IReadOnlyList<(string SourcePath, string FileName)> Sources(
        IReadOnlyList<SendFileDraftItem> items) =>
        items.Select(item => (item.SourcePath, item.FileName)).ToArray();

    internal void ReleaseBatchPreparationFailure(
        string operationId,
        string message,
        bool checkSources = false,
        string? refusalCode = null
    )
    {
        // Proceeds only with no active operation, or when the active one has this id and is
        // terminal. The terminal one is cleared before the failure is shown.
        var active = _composer.ActiveOperation;
        if (active is not null)
        {
            if (active.Snapshot.ClientOperationId != operationId ||
                !active.IsTerminal)
                return;
            _composer.ClearCompletedOperation();
        }
        // When asked, sources are rechecked, and a newly found blocking cause replaces the given
        // message.
        if (checkSources &&
            _composer.Draft.Files.MarkUnavailable(
                VellaTor.Launcher.Cross.Services
                    .DesktopFileSelectionValidator.RecheckSource
            ) > 0)
        {
            message = VellaTor.Launcher.Cross.Services.SendDraftRowText
                .BlockingCause(SelectedFiles) ?? message;
            RenderFileCollection();
        }
        SetSendFailed(message, false, true);
        OfferKeyRecovery(refusalCode);
        _sendFailureVisible = true;
    }

    internal void ReleaseBatchForeground(
        string operationId,
        string message,
        bool releaseUnstarted = false,
        bool stopped = false
    )
    {
        // Ignored unless the id matches the active operation or unstarted release is allowed.
        if (_composer.ActiveOperation?.Snapshot.ClientOperationId !=
                operationId &&
            !releaseUnstarted)
        {
            return;
        }
        if (stopped)
        {
            // A stopped operation keeps the draft for another try and shows the message as a
            // failure. It goes ahead only if the composer released it, or when unstarted release
            // is allowed and the composer is editable.
            if (_composer.ReleaseForeground(operationId, true) is null &&
                (!releaseUnstarted || !_composer.CanEdit))
                return;
            ApplyDestinationClearedDuringOperation();
            _sendInFlight = false;
            SetSendFailed(message, false, false);
            RepaintSelection();
            UpdateUi();
            return;
        }
        // When the composer had nothing to release, the draft is cleared only for an allowed
        // unstarted release while editable.
        if (_composer.ReleaseForeground(operationId, false) is null)
        {
            if (!releaseUnstarted || !_composer.CanEdit)
                return;
            ClearComposerDraft();
        }
        _destinationClearedDuringOperation = false;
        _sendInFlight = false;
        _selectedFilePath = null;
        _selectedTarget = ManualSendTarget.None;
        _linkSelected = false;
        // Raising the revision makes any RecheckSelectedSources call carrying the old revision
        // return false.
        _draftRevision++;
        InvalidateFileAcquisitions();
        SyncCommentBoxToDraft();
        RenderFileCollection();
        if (stopped) SetSendStopped(message);
        else SetSendWaiting(message);
        RepaintSelection();
        UpdateUi();
    }

    internal void ObserveBatchPhase(BatchSendOperationSnapshot operation)
    {
        // Snapshots for any operation other than the active one are ignored.
        if (_composer.ActiveOperation?.Snapshot.ClientOperationId !=
            operation.OperationId)
            return;
        // Unrecognised phases count as uploading. Paused is treated as outcome unknown, Cancelled
        // and Recalled both as recalled, and Revoked as a terminal failure.
        var kind = operation.Phase switch
        {
            "WaitingForDevice" => SendStatusKind.WaitingForDevice,
            "WaitingForAccept" => SendStatusKind.WaitingForAccept,
            "Delivered" => SendStatusKind.Delivered,
            "OutcomeUnknown" or "Paused" => SendStatusKind.OutcomeUnknown,
            "Declined" => SendStatusKind.Declined,
            "Expired" => SendStatusKind.Expired,
            "Cancelled" or "Recalled" => SendStatusKind.Recalled,
            "FailedTerminal" or "Revoked" => SendStatusKind.TerminalFailure,
            "Committing" => SendStatusKind.Publishing,
            _ => SendStatusKind.Uploading
        };
        _composer.ApplyObservation(new SendObservation(
            operation.OperationId,
            operation.Owner.OwnerUserId,
            operation.Owner.SenderDeviceId,
            operation.ExecutionGeneration,
            kind,
            operation.RemoteBatchId,
            operation.LastErrorCode
        ));
    }

    private void RenderShareLinkResultStatus()
    {
        // Nothing is shown without an active link. Otherwise the ready hint is followed by the
        // email feedback text.
        if (_activeShareLink is null)
        {
            return;
        }
        var status = Loc.T("Send_LinkReadyHint");
        LinkResultStatusText.Text = status +
            ShareLinkUploadPresentation.EmailFeedback(
                _shareLinkResultRecipientEmail,
                _shareLinkResultEmailSent);
    }

    internal bool RetireShareLinkResult(string linkId)
    {
        // Ids are matched ignoring case, and a blank id never matches. The result is whether the
        // result panel was visible before, so it is false on a mismatch or when the panel was
        // already hidden.
        if (string.IsNullOrWhiteSpace(linkId) ||
            !string.Equals(
                _activeShareLinkId,
                linkId,
                StringComparison.OrdinalIgnoreCase)
        )
        {
            return false;
        }
        var wasResultShown = LinkResultPanel.IsVisible;
        _activeShareLink = null;
        _activeShareLinkId = null;
        _shareLinkResultRecipientEmail = null;
        _shareLinkResultEmailSent = false;
        LinkUrlTextBox.Text = string.Empty;
        LinkCopyButton.IsEnabled = false;
        LinkRevokeButton.IsVisible = false;
        LinkRevealButton.IsVisible = false;
        LinkResultPanel.IsVisible = false;
        return wasResultShown;
    }

    /// <summary>
    /// For example, status "Uploading" at 42 gives "Uploading · 42%".
    /// </summary>
    internal static string BatchProgressLine(string status, int percent) =>
        status + " · " + percent.ToString() + "%";

    public void SetFileUploadProgress(
        UploadByteProgress progress,
        string fileName,
        string? batchStatus = null
    )
    {
        // Progress is stored only during a file send. A non-null batch status switches the display
        // to the combined batch line.
        if (!_sendInFlight || _operationKind != ManualSendOperationKind.File)
        {
            return;
        }
        _fileUploadProgress = progress;
        _fileUploadName = fileName;
        _batchStatusText = batchStatus;
        RenderFileUploadProgress();
    }

    private void RenderFileUploadProgress()
    {
        // Nothing is drawn without stored progress, which ClearFileUploadProgress removes.
        if (!_sendInFlight ||
            _operationKind != ManualSendOperationKind.File ||
            _fileUploadProgress is not { } progress)
        {
            return;
        }
        SendProgressBar.IsVisible = true;
        SendProgressBar.IsIndeterminate = false;
        SendProgressBar.Value = progress.Percent;
        // In batch mode the separate percent label is emptied and the percent is placed in the
        // status line. The int cast drops any fraction, so 42.9 shows as 42.
        if (_batchStatusText is { } status)
        {
            SendProgressPercent.Text = string.Empty;
            PaintStatusText(BatchProgressLine(status, (int)progress.Percent), false);
            return;
        }
        SendProgressPercent.Text = $"{(int)progress.Percent}%";
        PaintStatusText(
            Loc.TF("Main_SendingFile", _fileUploadName ?? string.Empty),
            false
        );
    }

    private bool TryRefreshBatchStatus(string status)
    {
        // Succeeds only when batch-mode progress is already on screen. Otherwise it returns false
        // and changes nothing.
        if (!_sendInFlight ||
            _operationKind != ManualSendOperationKind.File ||
            _fileUploadProgress is null ||
            _batchStatusText is null)
        {
            return false;
        }
        _batchStatusText = status;
        RenderFileUploadProgress();
        return true;
    }

    internal void SetLinkUploadProgress(int percent)
    {
        if (!_sendInFlight || _operationKind != ManualSendOperationKind.Link)
        {
            return;
        }
        // The shown value is clamped to 0–99, so 150 shows 99 and -5 shows 0. This method never
        // displays 100.
        var shown = Math.Clamp(percent, 0, 99);
        SendProgressBar.IsVisible = true;
        SendProgressBar.IsIndeterminate = false;
        SendProgressBar.Value = shown;
        SendProgressPercent.Text = $"{shown}%";
        PaintStatusText(Loc.TF("Main_UploadingPercent", shown), false);
    }

    /// <summary>
    /// With all three fields reset, rendering and batch-status refreshes do nothing until new
    /// progress arrives.
    /// </summary>
    private void ClearFileUploadProgress()
    {
        _fileUploadProgress = null;
        _fileUploadName = null;
        _batchStatusText = null;
    }
}
