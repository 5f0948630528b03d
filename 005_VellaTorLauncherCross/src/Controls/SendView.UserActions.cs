/*
 * Handles the Send panel's user gestures: dropped and picked files, switching between file and
 * clipboard content, choosing a device, contact or share-link destination, and the Send, Cancel,
 * Retry, recovery and link buttons. Almost every handler returns early while _sendInFlight is set,
 * so a running send is never reshaped under the user. Handlers update the shared selection fields
 * (_contentMode, _selectedTarget, _linkSelected, _destinationNotice), mirror content and
 * destination into _composer, then call RepaintSelection and UpdateUi to redraw. Clipboard
 * capture, contact security checks, sending and link actions are not done here; they are raised as
 * events for the host, which answers through the public methods. CanSubmit gates Send by combining
 * composer draft state, file-check flags, clipboard-contact security and link email validity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

public partial class SendView
{
    /// <summary>
    /// Validation failure detected outside the send operation. The link result
    /// panel is hidden and the failure is shown as a retryable upload failure.
    /// </summary>
    public void SetLinkResultError(string message)
    {
        // The result panel is hidden first so a stale link never sits beside the failure; canRetry
        // is true so the retry path stays open.
        LinkResultPanel.IsVisible = false;
        SetLinkUploadFailed(message, canRetry: true);
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Drags that carry no files are left unhandled, so other handlers can still react to them.
        if (!FileDropData.HasFiles(e.DataTransfer)) return;
        bool accept = WouldAcceptDroppedFiles;
        // Copy or None tells the platform whether a drop would be taken, and the same flag drives
        // the dragActive highlight.
        e.DragEffects = accept ? DragDropEffects.Copy : DragDropEffects.None;
        DropZone.Classes.Set("dragActive", accept);
        e.Handled = true;
    }

    private void OnDragLeave(object? sender, RoutedEventArgs e)
    {
        // The highlight is cleared on leave whether or not the drag would have been accepted.
        DropZone.Classes.Set("dragActive", false);
    }

    /// <summary>
    /// Files are accepted only while no send runs and either File mode is active or Clipboard mode
    /// has no captured bundle. Example: Clipboard mode with _clipboardBundle null gives true, and
    /// AcceptDroppedFilesAsync then switches to File; with a captured bundle it gives false, so the
    /// snapshot is not silently thrown away.
    /// </summary>
    internal bool WouldAcceptDroppedFiles =>
        !_sendInFlight && (_contentMode == SendContentMode.File || _clipboardBundle == null);

    /// <summary>
    /// Lets other code toggle the same dragActive highlight that OnDragOver sets.
    /// </summary>
    internal void SetExternalDragActive(bool active)
    {
        DropZone.Classes.Set("dragActive", active);
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        if (!FileDropData.HasFiles(e.DataTransfer)) return;
        // The highlight is cleared and the event marked handled before the acceptance check, so a
        // refused drop still ends the drag visuals and does not fall through to other handlers.
        DropZone.Classes.Set("dragActive", false);
        e.Handled = true;
        if (!WouldAcceptDroppedFiles) return;
        // Reading is passed as a delegate so that failures while reading the transfer data also
        // land in the guarded try block.
        await AcceptDroppedFilesSafelyAsync(() => FileDropData.Read(e.DataTransfer));
    }

    /// <summary>
    /// Drops and jump-list items are user gestures, not lifecycle code. Failure
    /// is reported instead of escaping the handler.
    /// </summary>
    internal async Task AcceptDroppedFilesSafelyAsync(
        Func<IReadOnlyList<(string, string)>> readFiles)
    {
        try
        {
            // readFiles runs inside the try, so an exception from reading the files is reported
            // the same way as one from acquiring them.
            await AcceptDroppedFilesAsync(readFiles());
        }
        catch (Exception ex)
        {
            // The error goes to telemetry instead of escaping; an exception leaving the async void
            // OnDrop caller would otherwise surface on the UI thread.
            Core.Diagnostics.Telemetry.CaptureError(
                "Dropped files could not be added to Send", ex);
        }
    }

    /// <summary>
    /// Returns false when the drop is refused outright, and true once AcquireFilesAsync has
    /// finished with the batch.
    /// </summary>
    internal async Task<bool> AcceptDroppedFilesAsync(IReadOnlyList<(string path, string name)> files)
    {
        // A running send or an empty list refuses the drop without touching any state.
        if (_sendInFlight || files.Count == 0) return false;
        if (_contentMode != SendContentMode.File)
        {
            if (_clipboardBundle != null) return false;
            // Switching goes through the same path as the File button, so destination, link and
            // contact state are reset exactly as for a click.
            FileModeClicked(null, new RoutedEventArgs());
        }
        // Example: a first drop of [a] is still being read when [b] arrives; the second call
        // builds [a, b] and passes it to AcquireFilesAsync.
        var batch = _pendingDrop == null
            ? files
            : _pendingDrop.Concat(files).ToList();
        // Stored so a drop arriving during acquisition can find and extend this batch.
        _pendingDrop = batch;
        try
        {
            // Drops arriving while files are still being read join the same batch.
            await AcquireFilesAsync(batch, HasSelectedFiles, default);
        }
        finally
        {
            // Only the call whose batch is still current clears it. In the example above the [a]
            // call finds _pendingDrop pointing at [a, b] and leaves it for the second call to
            // clear.
            if (ReferenceEquals(_pendingDrop, batch)) _pendingDrop = null;
        }
        return true;
    }

    /// <summary>
    /// Also called by AcceptDroppedFilesAsync with a null sender, so the handler must not depend on
    /// sender.
    /// </summary>
    private void FileModeClicked(object? sender, RoutedEventArgs e)
    {
        if (_sendInFlight) return;
        // Re-selecting File only dismisses a pending switch notice such as Send_RemoveFileFirst.
        if (_contentMode == SendContentMode.File)
        {
            ClearContentSwitchNotice();
            return;
        }

        InvalidateFileAcquisitions();
        BeginDraftEdit();
        // Dismisses any notice left by an earlier refused switch to Clipboard.
        _contentSwitchNoticeKey = null;
        // Entering ordinary Send starts a fresh user task, not a continuation of
        // an earlier pinned-contact return.
        _pendingContactId = null;
        _preservePendingContactOnNextReset = false;
        // Switching to File deliberately drops an un-sent clipboard snapshot.
        _contentMode = SendContentMode.File;
        ClearClipboardSnapshot();
        ClearPickedFileError();
        _composer.SelectMode(SendContentMode.File);
        SyncCommentBoxToDraft();
        // A destination chosen under the other mode is dropped, because the eligible device and
        // contact lists differ between modes.
        _selectedTarget = ManualSendTarget.None;
        ResetContactClipboardSecurity();
        _destinationNotice = null;
        _linkSelected = false;
        LinkSettingsPanel.IsVisible = false;
        RepaintSelection();
        PaintModeButtons();
        // ApplySearch rebuilds the device list for the new mode and calls UpdateUi itself; the
        // trailing UpdateUi repaints once more after all fields are settled.
        ApplySearch();
        UpdateUi();
    }

    private void ClearContentSwitchNotice()
    {
        // Returns early when no notice is shown, to avoid a needless redraw.
        if (_contentSwitchNoticeKey == null) return;
        _contentSwitchNoticeKey = null;
        UpdateUi();
    }

    private void ClipboardModeClicked(object? sender, RoutedEventArgs e)
    {
        // Clicking the already active mode does nothing.
        if (_sendInFlight || _contentMode == SendContentMode.Clipboard) return;
        // With a file staged, the mode stays File and only a notice is shown; the user must clear
        // the file first.
        if (HasSelectedFiles)
        {
            // One body must not hide a staged file behind a clipboard preparation.
            _contentSwitchNoticeKey = "Send_RemoveFileFirst";
            UpdateUi();
            return;
        }
        InvalidateFileAcquisitions();
        BeginDraftEdit();
        // The contact-return source is consumed as soon as the user leaves it.
        _pendingContactId = null;
        _preservePendingContactOnNextReset = false;
        _contentMode = SendContentMode.Clipboard;
        ClearPickedFileError();
        _composer.SelectMode(SendContentMode.Clipboard);
        SyncCommentBoxToDraft();
        _selectedTarget = ManualSendTarget.None;
        ResetContactClipboardSecurity();
        _destinationNotice = null;
        _linkSelected = false;
        LinkSettingsPanel.IsVisible = false;
        RepaintSelection();
        PaintModeButtons();
        // In Clipboard mode ApplySearch keeps only devices that can receive the clipboard.
        ApplySearch();
        UpdateUi();
        // The host takes the clipboard snapshot.
        ClipboardSnapshotRequested?.Invoke(this, EventArgs.Empty);
    }

    private void TakeClipboardClicked(object? sender, RoutedEventArgs e)
    {
        // A new snapshot is requested only while idle and already in Clipboard mode.
        if (!_sendInFlight && _contentMode == SendContentMode.Clipboard)
            ClipboardSnapshotRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ClearClipboardClicked(object? sender, RoutedEventArgs e)
    {
        if (_sendInFlight) return;
        // The snapshot is cleared but the mode stays Clipboard, so the user can take a new one.
        BeginDraftEdit();
        ClearClipboardSnapshot();
        UpdateUi();
    }

    private async void BrowseClicked(object? sender, RoutedEventArgs e)
    {
        await BrowseCollectionAsync(false);
    }

    /// <summary>
    /// Returns true when the picked file is accepted. InvalidateFileAcquisitions runs before the
    /// mode check, so it happens even when the pick is then refused.
    /// </summary>
    internal bool TryAcceptPickedFile(string localPath, string displayName, string source)
    {
        InvalidateFileAcquisitions();
        if (_sendInFlight || _contentMode != SendContentMode.File)
            return false;

        // The host's provider sets the size cap when present; otherwise the relay's user-transfer
        // limit applies.
        long userUploadCap = PickedFileMaxUploadBytesProvider?.Invoke()
            ?? Core.Transfers.RelayTransferLimits.EffectiveMaxUploadBytesForUserTransfer();
        // The verdict carries acceptance, a display name and size for an accepted file, or a
        // message key, format arguments and a rejection reason.
        var verdict = PickedFilePolicy.Evaluate(localPath, displayName, userUploadCap);
        if (verdict.Accepted)
        {
            // The display name comes from the verdict rather than the raw name, and the size text
            // is formatted from the verdict's byte count.
            SetSelectedFile(
                localPath,
                verdict.DisplayName,
                ContactOfferPresentation.FormatOfferSize(verdict.SizeBytes));
            return true;
        }

        // A rejected reselect must not leave the previous committed picker result
        // visible beside an error. This is a user draft edit, not a send/cancel.
        BeginDraftEdit();
        // Clearing path, composer content and the file panel together means the error never
        // appears beside an earlier committed file.
        _selectedFilePath = null;
        _composer.ClearContent();
        RenderFileCollection();
        SelectedFilePanel.IsVisible = false;
        // The rejection message is localized from the verdict's key and arguments.
        PickedFileErrorText.Text = Loc.TF(verdict.MessageKey, verdict.FormatArgs);
        PickedFileErrorPanel.IsVisible = true;
        UpdateUi();
        // The log records the pick source and rejection reason only, not the file path.
        Diagnostics.DiagLog.Warn(
            "SEND", $"picked file rejected source={source} reason={verdict.Rejection}");
        return false;
    }

    /// <summary>
    /// Public entry used by TryAcceptPickedFile and the host; InvalidateFileAcquisitions again runs
    /// before the in-flight check.
    /// </summary>
    public void SetSelectedFile(string filePath, string fileName, string sizeText)
    {
        InvalidateFileAcquisitions();
        if (_sendInFlight) return;
        // This is a user draft edit, not a send/cancel.
        BeginDraftEdit();

        // Entering File drops clipboard content and any destination chosen for it.
        if (_contentMode != SendContentMode.File)
        {
            ClearClipboardSnapshot();
            _selectedTarget = ManualSendTarget.None;
            _linkSelected = false;
            ResetContactClipboardSecurity();
            _destinationNotice = null;
            _pendingContactId = null;
        }
        _contentSwitchNoticeKey = null;
        _contentMode = SendContentMode.File;
        _selectedFilePath = filePath;
        // A path that does not exist gives a size of 0 instead of an exception; the shown size
        // text comes from the caller.
        long size = System.IO.File.Exists(filePath) ? new System.IO.FileInfo(filePath).Length : 0L;
        _composer.SetFileDraft(new SendFileDraft(filePath, fileName, size));
        RenderFileCollection();

        SelectedFileNameText.Text = fileName;
        SelectedFileSizeText.Text = sizeText;
        SelectedFilePanel.IsVisible = true;
        // A share link already chosen in File mode survives the file change, and its settings
        // panel follows _linkSelected.
        LinkSettingsPanel.IsVisible = _linkSelected;
        LinkResultPanel.IsVisible = false;
        // Choosing a new file dismisses the previous send's finished status once.
        ClearFinishedOperationStatus();
        ClearPickedFileError();
        PaintModeButtons();
        ApplySearch();
        RepaintSelection();
        UpdateUi();
    }

    /// <summary>
    /// A finished send keeps its status visible. Choosing the next file
    /// dismisses that status once.
    /// </summary>
    private void ClearFinishedOperationStatus()
    {
        // Nothing to dismiss while a send runs or when no status panel is shown.
        if (_sendInFlight || !SendProgressPanel.IsVisible) return;
        _sendFailureVisible = false;
        _draftRevision++;
        _operationKind = ManualSendOperationKind.None;
        SendProgressPanel.IsVisible = false;
        ManualSendCancelButton.IsVisible = false;
        ManualSendRetryButton.IsVisible = false;
        // Tells the host the finished status was dismissed.
        FinishedOperationDismissed?.Invoke(this, EventArgs.Empty);
    }

    private void ClearFileClicked(object? sender, RoutedEventArgs e)
    {
        // Acquisitions are invalidated even when the in-flight check then returns.
        InvalidateFileAcquisitions();
        if (_sendInFlight) return;
        // Clearing the file is a user draft edit.
        BeginDraftEdit();
        _selectedFilePath = null;
        _composer.ClearContent();
        // Clearing content may change the draft's note, so the comment box is resynced from the
        // composer.
        SyncCommentBoxToDraft();
        RepaintSelection();
        RenderFileCollection();
        SelectedFilePanel.IsVisible = false;
        ClearPickedFileError();
        UpdateUi();
    }

    private void TargetDeviceClicked(object? sender, RoutedEventArgs e)
    {
        if (_sendInFlight) return;
        // The device comes from the button's row DataContext; any other sender is ignored.
        if (sender is Button { DataContext: DeviceViewModel dv })
        {
            _contentSwitchNoticeKey = null;
            _destinationNotice = null;
            // The local target and the composer destination are set together; SendClicked reads
            // the former, CanSubmit the composer's draft.
            _selectedTarget = ManualSendTarget.Device(dv.DeviceId, dv.DeviceName);
            ResetContactClipboardSecurity();
            BeginDraftEdit();
            _composer.SetDestination(new SendDestination.OwnDevice(dv.DeviceId, dv.DeviceName));
            // A device destination replaces any share-link choice.
            _linkSelected = false;
            LinkSettingsPanel.IsVisible = false;
            RepaintSelection();
            UpdateUi();
        }
    }

    private void TargetContactClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: SendContactTargetViewModel contact })
            SelectContact(contact);
    }

    private void SelectContact(SendContactTargetViewModel contact)
    {
        if (_sendInFlight) return;
        // In Clipboard mode, contacts need the contact-clipboard capability; when refused the
        // notice is shown and the previous selection is kept.
        if (_contentMode == SendContentMode.Clipboard
            && !_contactClipboardAvailable)
        {
            _destinationNotice = Loc.T("Send_ClipboardOwnDevicesOnly");
            SendHintText.Text = _destinationNotice;
            UpdateUi();
            return;
        }
        // Image snapshots need a separate capability for contacts, checked only when the first
        // passes.
        if (_contentMode == SendContentMode.Clipboard
            && ClipboardSnapshotIsImage
            && !_contactClipboardImagesAvailable)
        {
            _destinationNotice = Loc.T("Send_ClipboardImageOwnDevicesOnly");
            SendHintText.Text = _destinationNotice;
            UpdateUi();
            return;
        }
        // An unreachable contact is flagged on its row and refused; the check uses the current UTC
        // time.
        if (_unreachableContacts.IsUnreachable(contact.ContactUserId, NowUtc()))
        {
            contact.IsUnreachable = true;
            _destinationNotice = Loc.T("Send_ContactUnreachable");
            UpdateUi();
            return;
        }
        // The flag is reset so a contact that became reachable again no longer shows as
        // unreachable.
        contact.IsUnreachable = false;

        _contentSwitchNoticeKey = null;
        _selectedTarget = ManualSendTarget.Contact(
            contact.ContactUserId, contact.DisplayName);
        BeginDraftEdit();
        _destinationNotice = null;
        _composer.SetDestination(new SendDestination.Contact(
            contact.ContactUserId, contact.DisplayName));
        _linkSelected = false;
        LinkSettingsPanel.IsVisible = false;
        RepaintSelection();
        UpdateUi();

        // Clipboard to a contact needs a security check; _contactSecurityPendingFor marks which
        // contact it is for, and the host answers the raised event.
        if (_contentMode == SendContentMode.Clipboard)
        {
            ResetContactClipboardSecurity();
            ContactClipboardSecurityText.Text = Loc.T("Send_ContactSecurityChecking");
            ContactClipboardSecurityNotice.IsVisible = true;
            _contactSecurityPendingFor = contact.ContactUserId;
            UpdateUi();
            ContactClipboardSecurityRequested?.Invoke(this, contact.ContactUserId);
        }
    }

    private void ShareLinkEntryClicked(object? sender, RoutedEventArgs e)
    {
        if (_sendInFlight) return;
        if (_contentMode != SendContentMode.File)
        {
            // A share link only carries a file; other content modes leave the
            // form unchanged.
            return;
        }
        // More than one staged file refuses the link and only shows a notice, keeping the current
        // destination.
        if (SelectedFiles.Count > 1)
        {
            // A share URL has one payload.
            _destinationNotice = Loc.T("Send_BatchLinkUnavailable");
            UpdateUi();
            return;
        }
        _contentSwitchNoticeKey = null;
        _selectedTarget = ManualSendTarget.None;
        _destinationNotice = null;
        _linkSelected = true;
        // Options are built from the current expiry and email selections; LinkEmailChanged
        // rebuilds them the same way, so both places must stay in step.
        _composer.SetDestination(new SendDestination.ShareLink(new SendShareLinkOptions(
            SelectedLinkExpiryHours,
            10,
            SelectedLinkEmail)));
        LinkSettingsPanel.IsVisible = true;
        // A new link choice hides the result of an earlier link.
        LinkResultPanel.IsVisible = false;
        RepaintSelection();
        UpdateUi();
    }

    private void SendClicked(object? sender, RoutedEventArgs e)
    {
        // Re-entrancy is guarded here, not only by the button's IsEnabled state.
        if (_sendInFlight || _keyRecoveryInFlight) return;
        // CanSubmit is rechecked because the button state may lag behind field changes.
        if (!CanSubmit()) return;
        if (ContactSecurityCheckPendingForSelection)
        {
            // While the selected contact's security check is pending, the press is remembered
            // instead of sending now.
            _sendQueuedForSecurityCheck = true;
            UpdateUi();
            return;
        }
        // The clipboard target is rechecked at press time, since device or contact capability may
        // have changed after it was chosen.
        if (_contentMode == SendContentMode.Clipboard
            && !IsCurrentClipboardTargetEligible())
        {
            ClearDestination(Loc.T("Send_ClipboardTargetUnavailable"));
            UpdateUi();
            return;
        }
        if (_contentMode == SendContentMode.Clipboard
            && ClipboardSnapshotIsImage
            && !_contactClipboardImagesAvailable
            && _selectedTarget.Kind == ManualSendTargetKind.Contact)
        {
            // Clipboard images cannot go to this contact; clear the destination
            // so the notice describes the choice.
            ClearDestination(Loc.T("Send_ClipboardImageOwnDevicesOnly"));
            UpdateUi();
            return;
        }

        // The operation kind is recorded before any request event is raised.
        BeginNewSendOperation();
        // A chosen share link takes precedence over any target; clipboard sends split by target
        // kind into device and contact requests.
        if (_linkSelected)
        {
            ShareLinkRequested?.Invoke(this, EventArgs.Empty);
        }
        else if (_contentMode == SendContentMode.Clipboard
            && _clipboardBundle != null
            && _selectedTarget.Kind == ManualSendTargetKind.Device)
        {
            ClipboardSendRequested?.Invoke(this, new TargetedClipboardSendRequest(
                _clipboardBundle, _selectedTarget.Id,
                _selectedTarget.DisplayName, _clipboardRichWasDiscarded));
        }
        else if (_contentMode == SendContentMode.Clipboard
            && _clipboardBundle != null
            && _selectedTarget.Kind == ManualSendTargetKind.Contact)
        {
            ContactClipboardSendRequested?.Invoke(this,
                new ContactClipboardSendRequest(
                    _clipboardBundle, _selectedTarget.Id, _selectedTarget.DisplayName,
                    _clipboardRichWasDiscarded));
        }
        else
        {
            // Every remaining case, including file sends to a device or contact, goes through
            // SendRequested with the selected target.
            SendRequested?.Invoke(this, _selectedTarget);
        }
    }

    private void ContactSecurityReviewClicked(object? sender, RoutedEventArgs e)
    {
        // Review only applies to a clipboard send to a contact.
        if (_contentMode == SendContentMode.Clipboard && _selectedTarget.IsContact)
            ContactSecurityReviewRequested?.Invoke(this, _selectedTarget.Id);
    }

    private void ContactSecurityRecheckClicked(object? sender, RoutedEventArgs e)
    {
        if (_contentMode != SendContentMode.Clipboard || !_selectedTarget.IsContact) return;
        ContactClipboardSecurityText.Text = Loc.T("Send_ContactSecurityChecking");
        ContactSecurityRecheckButton.IsVisible = false;
        // A recheck clears any queued send, so it does not send on its own when the check
        // finishes.
        _sendQueuedForSecurityCheck = false;
        _contactSecurityPendingFor = _selectedTarget.Id;
        UpdateUi();
        ContactClipboardSecurityRequested?.Invoke(this, _selectedTarget.Id);
    }

    private void BeginNewSendOperation()
    {
        // Example: a share link chosen in File mode gives ShareLink; no link in Clipboard mode
        // gives Clipboard; otherwise File.
        _operationKind = _linkSelected
            ? ManualSendOperationKind.ShareLink
            : _contentMode == SendContentMode.Clipboard
                ? ManualSendOperationKind.Clipboard
                : ManualSendOperationKind.File;
    }

    /// <summary>
    /// Manual-send E2E refused because the local key state needs repair or the
    /// own device needs approval. Offers a dedicated recovery action for that
    /// refusal code; any other code hides it.
    /// </summary>
    public void OfferKeyRecovery(string code,
        bool? accountScoped = null)
    {
        // The code is kept only when it calls for local key repair or own-device approval; any
        // other code stores null, which hides the action.
        _keyRecoveryCode = ManualTransferE2eRefusal.NeedsLocalKeyRecovery(code)
            || ManualTransferE2eRefusal.NeedsOwnDeviceApproval(code, accountScoped) ? code : null;
        // The label reads Repair for local key recovery and Approve otherwise, including for codes
        // that leave the action hidden.
        ManualSendKeyRecoveryButton.Content = Loc.T(
            ManualTransferE2eRefusal.NeedsLocalKeyRecovery(code)
                ? "KeyRecovery_Repair" : "KeyRecovery_Approve");
        UpdateUi();
    }

    /// <summary>Disable the repair action while its round trip is in flight.</summary>
    public void SetKeyRecoveryInFlight(bool busy)
    {
        // Stored so SendClicked and KeyRecoveryClicked refuse while the round trip runs, and
        // UpdateUi can disable the button.
        _keyRecoveryInFlight = busy;
        UpdateUi();
    }

    /// <summary>
    /// The repaired retry is reported here so the status surface shows the result.
    /// </summary>
    public void CompleteKeyRecovery(string message)
    {
        // The result is shown only while a recovery action is offered and no send runs.
        if (!HasKeyRecoveryAction || _sendInFlight) return;
        SetSendFailed(message, true, false);
    }

    private void KeyRecoveryClicked(object? sender, RoutedEventArgs e)
    {
        // These guards mirror the button's visible and enabled state, so a stale click does
        // nothing.
        if (!ManualSendKeyRecoveryButton.IsVisible || _keyRecoveryInFlight || _sendInFlight)
            return;
        var code = _keyRecoveryCode;
        if (code != null) KeyRecoveryRequested?.Invoke(this, code);
    }

    public void OfferSecurityReview(string contactUserId)
    {
        // Stores which contact the review is for; the button appears only when
        // SyncSecurityReviewButton's conditions all hold.
        _securityReviewContactId = contactUserId;
        SyncSecurityReviewButton();
    }

    public bool ReplaceSecurityReviewFailure(string contactUserId, string failure)
    {
        // The failure text is replaced only when idle, a status is showing and the contact matches
        // ordinally; the return value says whether it was replaced.
        if (_sendInFlight || !SendProgressPanel.IsVisible
            || !string.Equals(_securityReviewContactId, contactUserId, StringComparison.Ordinal))
            return false;
        PaintStatusText(failure, false);
        return true;
    }

    private void SyncSecurityReviewButton()
    {
        // Example: a failed file send to contact X with Retry visible shows the button; a
        // clipboard send to X, or a retry target of contact Y, hides it.
        ManualSendSecurityReviewButton.IsVisible =
            _securityReviewContactId != null && !_sendInFlight
            && ManualSendRetryButton.IsVisible
            && _contentMode == SendContentMode.File
            && _selectedTarget.IsContact
            && string.Equals(_selectedTarget.Id, _securityReviewContactId, StringComparison.Ordinal);
    }

    private void FileSecurityReviewClicked(object? sender, RoutedEventArgs e)
    {
        if (!ManualSendSecurityReviewButton.IsVisible) return;
        // Read once into a local before raising the event.
        var contactId = _securityReviewContactId;
        if (contactId == null) return;
        FileSecurityReviewRequested?.Invoke(this, contactId);
    }

    private void CancelSendClicked(object? sender, RoutedEventArgs e)
    {
        // A file acquisition in progress is cancelled first; the send cancel is raised only when
        // there was none.
        if (!CancelFileAcquisition())
            CancelSendRequested?.Invoke(this, EventArgs.Empty);
    }

    private void RetrySendClicked(object? sender, RoutedEventArgs e)
    {
        // Both the retry state and the button's visibility must agree before a retry is raised.
        if (CanRetrySend && ManualSendRetryButton.IsVisible)
            RetrySendRequested?.Invoke(this, EventArgs.Empty);
    }

    private void CopyLinkClicked(object? sender, RoutedEventArgs e)
    {
        // Each link action does nothing without an active link.
        if (_activeShareLink != null) ShareLinkCopyRequested?.Invoke(this, _activeShareLink);
    }

    private void RevealLinkFileClicked(object? sender, RoutedEventArgs e)
    {
        if (_activeShareLink != null)
            ShareLinkRevealFileRequested?.Invoke(this, _activeShareLink);
    }

    private void RevokeLinkClicked(object? sender, RoutedEventArgs e)
    {
        if (_activeShareLink != null)
            ShareLinkRevokeRequested?.Invoke(this, _activeShareLink);
    }

    private void LinkDetailsClicked(object? sender, RoutedEventArgs e)
    {
        // Details are requested only when the panel opens, not when it closes.
        LinkDetailsText.IsVisible = !LinkDetailsText.IsVisible;
        if (LinkDetailsText.IsVisible)
            ShareLinkDetailsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void LinkEmailChanged(object? sender, TextChangedEventArgs e)
    {
        // Trimmed text; an empty value counts as valid because the email is optional.
        string raw = LinkEmailTextBox.Text?.Trim() ?? string.Empty;
        bool valid = string.IsNullOrEmpty(raw)
            || ShareLinkCoordinator.TryNormalizeOptionalEmail(raw, out _);
        LinkEmailErrorText.IsVisible = !valid;
        // An invalid email leaves the composer with the last valid link options.
        if (_linkSelected && valid)
        {
            _composer.SetDestination(new SendDestination.ShareLink(new SendShareLinkOptions(
                SelectedLinkExpiryHours,
                10,
                SelectedLinkEmail)));
        }
        UpdateUi();
    }

    private void DestinationSearchChanged(object? sender, TextChangedEventArgs e)
    {
        ApplySearch();
    }

    private void ClearDestinationSearchClicked(object? sender, RoutedEventArgs e)
    {
        // The search box may be absent while the view is being rebuilt.
        if (DestinationSearchTextBox != null) DestinationSearchTextBox.Text = string.Empty;
        ApplySearch();
    }

    private void ApplySearch()
    {
        // A missing search box or text gives an empty query, which shows every eligible row.
        string query = DestinationSearchTextBox?.Text?.Trim() ?? string.Empty;
        _destinationQuery = query;
        // Text search never invalidates a just-selected device or contact. It only
        // narrows the list, so the Send target remains authoritative even while the
        // selected row is filtered out.
        IEnumerable<DeviceViewModel> visibleDevices = _allDevices;
        // Mode filtering runs before text filtering, and the eligible count is taken between the
        // two. Example: 5 devices, 3 clipboard-ready, query matching 1 gives
        // _modeEligibleDeviceCount 3.
        if (_contentMode == SendContentMode.Clipboard)
            visibleDevices = visibleDevices.Where(CanReceiveCurrentClipboard);
        // Materialized once so the count and later filtering do not enumerate the filter twice;
        // _allDevices itself is reused when it is already a list.
        var eligibleDevices = visibleDevices as IList<DeviceViewModel>
            ?? visibleDevices.ToList();
        _modeEligibleDeviceCount = eligibleDevices.Count;
        visibleDevices = eligibleDevices;
        if (!string.IsNullOrEmpty(query))
        {
            // Devices match on name or platform text, case-insensitively.
            visibleDevices = visibleDevices.Where(d =>
                d.DeviceName.Contains(query, StringComparison.OrdinalIgnoreCase)
                || d.PlatformText.Contains(query, StringComparison.OrdinalIgnoreCase));
        }
        // Contacts are filtered only by the query, not by content mode.
        IEnumerable<SendContactTargetViewModel> visibleContacts = !string.IsNullOrEmpty(query)
            ? _allContacts.Where(c => c.Matches(query))
            : _allContacts;
        // Device rows are reconciled by id, case-insensitively, updating existing rows in place,
        // while contact rows are rebuilt from scratch.
        ObservableCollectionReconciler.ReconcileByKey(
            _sendTargets,
            visibleDevices.ToList(),
            device => device.DeviceId,
            (existing, updated) => existing.UpdateFrom(updated),
            StringComparer.OrdinalIgnoreCase);
        _contactTargets.Clear();
        foreach (var contact in visibleContacts)
            _contactTargets.Add(contact);
        // Keep the selection state synchronized with the new rows.
        RepaintSelection();
        UpdateUi();
    }

    private void ApplyDestinationClearedDuringOperation()
    {
        // Apply a deferred destination clear only once the draft is editable again.
        if (!_destinationClearedDuringOperation || !_composer.CanEdit) return;
        // The flag is cleared first so the deferred clear runs at most once.
        _destinationClearedDuringOperation = false;
        // Share-link sessions keep their selection until explicit revoke.
        if (_selectedTarget.Kind == ManualSendTargetKind.None && !_linkSelected)
        {
            // Cleared only when nothing was chosen since; a device, contact or link picked in the
            // meantime is kept.
            _composer.ClearDestination();
        }
    }

    private void ClearDestination(string reason)
    {
        // Outside a send, dropping a no-longer-eligible destination is a user
        // draft edit.
        if (!_sendInFlight) BeginDraftEdit();
        // The local target, notice and link choice change at once, even during a send.
        _selectedTarget = ManualSendTarget.None;
        _destinationNotice = reason;
        _linkSelected = false;
        // When the composer is locked, the clear is deferred to
        // ApplyDestinationClearedDuringOperation.
        if (_composer.CanEdit)
        {
            _composer.ClearDestination();
        }
        else
        {
            // Show the notice now; clear the composer once the draft is editable again.
            _destinationClearedDuringOperation = true;
        }
        ResetContactClipboardSecurity();
        // The hint shows the reason immediately, whether or not the composer clear was deferred.
        SendHintText.Text = reason;
        RepaintSelection();
    }

    /// <summary>
    /// A device needs clipboard sync both enabled and end-to-end ready.
    /// </summary>
    private bool CanReceiveCurrentClipboard(DeviceViewModel device) =>
        device.ClipboardEnabled && device.ClipboardE2eReady;

    private bool IsCurrentClipboardTargetEligible()
    {
        // A device must still be listed and clipboard-capable; a contact needs the capability, a
        // ready security check and a listed, reachable row; no target is never eligible.
        return _selectedTarget.Kind switch
        {
            ManualSendTargetKind.Device => _allDevices.Any(device =>
                string.Equals(device.DeviceId, _selectedTarget.Id, StringComparison.Ordinal)
                && CanReceiveCurrentClipboard(device)),
            ManualSendTargetKind.Contact => _contactClipboardAvailable
                && _contactClipboardSecurityReady
                && _allContacts.Any(contact =>
                    string.Equals(contact.ContactUserId, _selectedTarget.Id,
                        StringComparison.Ordinal)
                    && !contact.IsUnreachable),
            _ => false,
        };
    }

    private void RepaintSelection()
    {
        // At most one row across both lists is marked, and only in the list matching the target's
        // kind.
        foreach (var d in _allDevices)
            d.IsSelectedTarget = _selectedTarget.Kind == ManualSendTargetKind.Device
                && d.DeviceId == _selectedTarget.Id;
        foreach (var c in _allContacts)
            c.IsSelectedTarget = _selectedTarget.Kind == ManualSendTargetKind.Contact
                && c.ContactUserId == _selectedTarget.Id;
    }

    /// <summary>
    /// True only in Clipboard mode while the pending check is for the selected contact itself.
    /// </summary>
    private bool ContactSecurityCheckPendingForSelection =>
        _contentMode == SendContentMode.Clipboard && _selectedTarget.IsContact
        && string.Equals(_contactSecurityPendingFor, _selectedTarget.Id,
            StringComparison.Ordinal);

    private bool CanSubmit()
    {
        // A running file check, a retry-only collection state or a draft the composer refuses
        // blocks Send.
        if (_checkingFiles || _singleCollectionRetryOnly || !_composer.Draft.CanSubmit)
            return false;
        if (!CanSendFileNote(_composer.Draft.NoteText))
            return false;
        // For clipboard to a contact, a missing capability always refuses. While the selection's
        // check is pending Send stays allowed so SendClicked can queue it; otherwise the security
        // result must be ready and belong to this exact contact.
        if (_contentMode == SendContentMode.Clipboard && _selectedTarget.IsContact
            && (!_contactClipboardAvailable
                || (!ContactSecurityCheckPendingForSelection
                    && (!_contactClipboardSecurityReady
                        || !string.Equals(
                            _contactClipboardSecurityContactId, _selectedTarget.Id,
                            StringComparison.Ordinal)))))
        {
            return false;
        }
        // An optional link email must be valid.
        string linkEmail = SelectedLinkEmail;
        // Without a link the email is ignored; with a link an empty email passes and any other
        // must normalize.
        return !_linkSelected || string.IsNullOrWhiteSpace(linkEmail)
            || ShareLinkCoordinator.TryNormalizeOptionalEmail(linkEmail, out _);
    }
}
