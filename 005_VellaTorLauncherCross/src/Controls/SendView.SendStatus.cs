using System.Collections.ObjectModel;
using System.Threading;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

public partial class SendView
{
    public void SetSendInProgress(string message, bool keepBatchProgress = false, bool indeterminate = true,
        bool showProgress = true)
    {
        // Starting or resuming a send owns the composer. Invalidate any older file-acquisition retry so a late cancellation or
        // grant completion cannot reopen this same draft later (which would duplicate the first enqueued item).
        InvalidateFileAcquisitions();
        // With keepBatchProgress, a batch that can still refresh its own status keeps its progress
        // display and skips the single-send reset below.
        if (keepBatchProgress && TryRefreshBatchStatus(message))
            return;
        // A plain send progress update means the retained single-file draft failed container preparation and is being retried.
        // Keep its preparation panel readable instead of labelling that background work as an upload.
        _singleCollectionRetryOnly = false;
        _sendFailureVisible = false;
        // Bumping the draft revision marks any work tied to the previous draft as stale once this
        // send takes the composer.
        _draftRevision++;
        ClearFileUploadProgress();
        // A send respects the selected operation mode: in Clipboard mode this composer may only ever run the clipboard codec/pipeline, never a file upload.
        if (_operationKind == ManualSendOperationKind.None)
            _operationKind = _contentMode == SendContentMode.Clipboard ? ManualSendOperationKind.Clipboard : ManualSendOperationKind.File;
        SendProgressPanel.IsVisible = true;
        // showProgress false: a send without byte progress (a clipboard publish) shows only its
        // status line.
        SendProgressBar.IsVisible = showProgress;
        // Indeterminate until real byte progress arrives; the percent text stays empty so no
        // misleading 0% is shown. A caller that reports its own steps asks for a determinate bar.
        SendProgressBar.IsIndeterminate = indeterminate;
        SendProgressBar.Value = 0;
        PaintStatusText(message);
        SendProgressPercent.Text = string.Empty;
        // While _sendInFlight is true, SetSendStatusMessage, ClearSendStatus, ReplaceSendFailure,
        // SetSendStatusFailure, snapshot updates and contact preselection all return early.
        _sendInFlight = true;
        ManualSendCancelButton.IsVisible = true;
        ManualSendRetryButton.IsVisible = false;
        SendButton.IsEnabled = false;
        UpdateUi();
    }

    public void SetSendCompleted(string message) => ReleaseComposerAfterSend(message);

    public void SetSendWaiting(string message)
    {
        ReleaseComposerAfterSend(message);
    }

    // A deliberate "Stop" tears down the stalled QUIC connection. That interruption is not a completed send, so it must not be
    // recorded as delivered history: unlike SetSendCompleted, this releases the composer WITHOUT saving a recent-send entry or
    // showing the delivery "Sent." banner. The link-sharing counterpart already behaved this way (SetLinkUploadFailed).
    internal void SetSendStopped(string message) => ReleaseComposerAfterSend(message, sent: false);

    public bool SetSendStatusMessage(string message)
    {
        // Only a settled, visible status panel may be overwritten; an in-flight send or a hidden
        // panel leaves the status untouched and reports false.
        if (_sendInFlight || !SendProgressPanel.IsVisible)
            return false;
        ClearFileUploadProgress();
        SendProgressPanel.IsVisible = true;
        ShowStatusWithoutProgress();
        PaintStatusText(message);
        ManualSendCancelButton.IsVisible = false;
        ManualSendRetryButton.IsVisible = false;
        // Called after container preparation has saved, so composer choices become recoverable draft state again.
        UpdateUi();
        return true;
    }

    private void ShowStatusWithoutProgress()
    {
        SendProgressBar.IsVisible = false;
        SendProgressBar.IsIndeterminate = false;
        SendProgressBar.Value = 0;
        SendProgressPercent.Text = string.Empty;
    }

    private void ReleaseComposerAfterSend(string message, bool sent = true)
    {
        // Target and mode are captured before the reset below clears them, so the settled event
        // still reports what was actually sent.
        var completedTarget = _selectedTarget;
        var completedMode = _operationKind;
        _sendFailureVisible = false;
        ClearFileUploadProgress();
        _sendInFlight = false;
        SendProgressPanel.IsVisible = true;
        ShowStatusWithoutProgress();
        PaintStatusText(message);
        ManualSendCancelButton.IsVisible = false;
        ManualSendRetryButton.IsVisible = false;
        // Resetting the operation kind lets the next send pick its kind from the content mode
        // again.
        _operationKind = ManualSendOperationKind.None;
        _selectedFilePath = null;
        // Sent; release the buffered images too, so the next composition is not pinned by a previous send's memory.
        ClearClipboardSnapshot();
        _selectedTarget = ManualSendTarget.None;
        _destinationNotice = null;
        _linkSelected = false;
        // Clearing the draft also invalidates pending file acquisitions and drops the
        // single-collection retry flag.
        ClearComposerDraft();
        // Re-selecting the current content mode keeps the composer on the mode the user chose,
        // with an empty draft.
        _composer.SelectMode(_contentMode);
        SelectedFilePanel.IsVisible = false;
        LinkSettingsPanel.IsVisible = false;
        RepaintSelection();
        UpdateUi();
        // Raised last, after every field is reset, so listeners see an idle composer; sent is
        // false only for a stop.
        RaiseSendSettled(sent, message, completedTarget, completedMode);
    }

    public void SetSendFailed(string message, bool canRetry = true, bool danger = false,
        bool restoreRichState = false, bool explainTargetFormatLimit = false,
        bool toast = true, bool allowResume = true, bool? allowRetry = null)
    {
        // allowRetry is the retry switch under its other name; a send that may not resume offers no retry.
        PaintSendFailure(message, (allowRetry ?? canRetry) && allowResume, danger);
        // A failed contact clipboard send keeps its captured bundle: show it as ready again so the
        // retry sends the same rich content instead of an emptied draft.
        if (restoreRichState && _clipboardBundle is not null)
        {
            ClipboardSnapshotStatusText.Text = ClipboardSnapshotReadyText(_clipboardBundle, richWasDiscarded: false);
            SetClipboardSnapshotTone(ready: true, error: false);
            ClipboardSnapshotStatusText.IsVisible = true;
        }
        // A targeted device send may refuse a format the device cannot take; say so under the
        // snapshot rather than leave a bare failure.
        if (explainTargetFormatLimit && _clipboardBundle is not null)
        {
            ClipboardSnapshotStatusText.Text = Loc.T("Send_ClipboardTargetUnsupportedFormat");
            SetClipboardSnapshotTone(ready: false, error: false);
            ClipboardSnapshotStatusText.IsVisible = true;
        }
        // Internal container repair owns the composer and keeps the file explicitly actionable for retry.
        RaiseSendSettled(false, message, _selectedTarget, _operationKind, toast);
    }

    private void PaintSendFailure(string message, bool canRetry, bool danger = false)
    {
        // The failure counts as visible only for the single-collection retry path; ordinary
        // failures leave it false.
        _sendFailureVisible = _singleCollectionRetryOnly;
        // A failure drops any pending security review, so a later review result cannot act on this
        // attempt.
        _securityReviewContactId = null;
        ClearFileUploadProgress();
        _sendInFlight = false;
        // A failure arriving before any send recorded a kind still needs one for retry: Link wins
        // over the content mode, then Clipboard, else File.
        if (_operationKind == ManualSendOperationKind.None)
            _operationKind = _linkSelected
                ? ManualSendOperationKind.Link
                : _contentMode == SendContentMode.Clipboard ? ManualSendOperationKind.Clipboard : ManualSendOperationKind.File;
        SendProgressPanel.IsVisible = true;
        ShowStatusWithoutProgress();
        PaintStatusText(message, danger);
        ManualSendCancelButton.IsVisible = false;
        // The retry button is the only actionable control left; the cancel button hides because
        // nothing is running.
        ManualSendRetryButton.IsVisible = canRetry;
        // A failure is a real, recoverable draft state; treating it as an in-flight send would lock out editing and persist a state that returns transient.
        UpdateUi();
    }

    // Quick-send uses this only before bytes are checkpointed. Concealing the retry action is deliberate: the visible file has
    // no composer lease between presentations, so there is no live draft for visual send to resume.
    internal void AbandonSingleCollectionRetry(string message)
    {
        _singleCollectionRetryOnly = false;
        // The flag is cleared before SetSendFailed so PaintSendFailure records no visible failure,
        // matching the hidden retry button.
        SetSendFailed(message, canRetry: false, danger: true);
    }

    // Called only after the fresh-collection CAS is committed. The failed file is now named, durable, and ordinary upload state,
    // so its preserved progress can safely become the composer draft with no second copy.
    internal void ReleaseSingleCollectionRetry()
    {
        // Idempotent: a second release, or a release with no temporary retry pending, does
        // nothing.
        if (!_singleCollectionRetryOnly)
            return;
        _singleCollectionRetryOnly = false;
        // This committed draft is resumable through the normal actionable failure path, not the temporary preparation retry.
        _sendFailureVisible = false;
        ManualSendRetryButton.IsVisible = false;
        UpdateUi();
    }

    internal void SetSingleCollectionFailed(string message, bool canRetry)
    {
        // Set before SetSendFailed so PaintSendFailure copies it into _sendFailureVisible.
        _singleCollectionRetryOnly = true;
        SetSendFailed(message, canRetry, danger: true);
    }

    public void SetSendCancelled(string message)
    {
        // Cancellation paints like a retryable, non-danger failure and keeps the draft, unlike a
        // stop, which releases it.
        PaintSendFailure(message, true, false);
        RaiseSendSettled(false, message, _selectedTarget, _operationKind);
    }

    // Clears the status only while the same composer attempt still owns it. A failure reset and its replacement can both context-switch across yields.
    public void ClearSendStatus(long ownedRevision) { if (StatusRevision == ownedRevision) ClearSendStatus(); }
    /// <summary>
    /// Read with Interlocked to match the Interlocked increment in PaintStatusText, so the 64-bit
    /// revision is never read torn.
    /// </summary>
    public long StatusRevision => Interlocked.Read(ref _statusRevision);

    private void PaintStatusText(string message, bool danger = false)
    {
        // Any new status text supersedes a key recovery code shown with the old one.
        _keyRecoveryCode = null;
        SendProgressText.Classes.Set("danger", danger);
        SendProgressText.Text = message;
        // Every status change starts a new owner era, even when two different messages would render equally.
        Interlocked.Increment(ref _statusRevision);
    }

    public void ClearSendStatus()
    {
        // The status panel belongs to a running send; clearing it mid-send would hide its progress
        // and cancel button.
        if (_sendInFlight)
            return;
        _sendFailureVisible = false;
        _securityReviewContactId = null;
        ClearFileUploadProgress();
        SendProgressPanel.IsVisible = false;
        ManualSendCancelButton.IsVisible = false;
        ManualSendRetryButton.IsVisible = false;
        // Returned to an idle composer; the attachment and destination return to whatever is actually selected.
        UpdateUi();
    }

    // Replaces an automatic connection-failure banner only while that exact banner still owns the status area. Explicit sends and
    // cancellations remain untouchable, and an unrelated later message also wins over a slow recovery result.
    public bool ReplaceSendFailure(string shownFailure, string replacement)
    {
        // An ordinal text match shows the failure banner is still on screen; any other message or
        // a running send means the replacement arrived too late.
        if (_sendInFlight || !SendProgressPanel.IsVisible || !string.Equals(SendProgressText.Text, shownFailure, StringComparison.Ordinal))
            return false;
        SetSendFailed(replacement, canRetry: true);
        return true;
    }

    public void SetSendStatusFailure(string message, bool canRetry = true)
    {
        if (_sendInFlight || !SendProgressPanel.IsVisible)
            return;
        SetSendFailed(message, canRetry, danger: true);
    }

    // --- Pasted from Clipboard mode ---

    // Adopts a bundle the MainWindow read off the system clipboard, selecting Clipboard mode to show the preview and the
    // destination. The send itself uploads through the long-term clipboard key.
    //
    // A new snapshot supersedes the whole of an interrupted operation -- path choice, error banner and cancelled attempt alike --
    // not just the previous snapshot. Snapshot and send are mutually exclusive; a memory-pressure read failure must leave no stale completion state.
    //
    // richWasDiscarded: the clipboard carried rich content too large to send rich, so the snapshot was trimmed to plain text. The
    // note belongs here rather than in the MainWindow's status line -- this bar is what actually says the content changed, and the
    // status bar is transient while this panel stays on screen until the send completes.
    public void SetClipboardSnapshot(ClipboardBundle bundle, bool richWasDiscarded = false)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        // A snapshot arriving mid-send or outside Clipboard mode is not adopted; this method
        // disposes it because nothing else will take ownership.
        if (_sendInFlight || _contentMode != SendContentMode.Clipboard)
        {
            bundle.Dispose();
            return;
        }
        // Destination availability belongs to this exact snapshot; keep the send unlocked until the image-capable read succeeds.
        BeginDraftEdit();
        // The previous snapshot is released before the new bundle is stored, so only one buffered
        // bundle is held at a time.
        ClearClipboardSnapshot();
        _clipboardBundle = bundle;
        _clipboardRichWasDiscarded = richWasDiscarded;
        // The composer identifies the clipboard by version and SHA-256, not by the buffered
        // content.
        _composer.SetClipboard(new SendClipboardIdentity((int)bundle.Version, bundle.BundleSha256));
        ClipboardSnapshotStatusText.Text = ClipboardSnapshotReadyText(bundle, richWasDiscarded);
        SetClipboardSnapshotTone(ready: true, error: false);
        ClipboardSnapshotStatusText.IsVisible = true;
        ClearClipboardButton.IsVisible = true;
        SendProgressPanel.IsVisible = false;
        // Image snapshots cannot go to contacts unless contact image support is on, so a selected
        // contact is dropped with an explanation.
        if (bundle.IsImage && !_contactClipboardImagesAvailable && _selectedTarget.Kind == ManualSendTargetKind.Contact)
            ClearDestination(Loc.T("Send_ClipboardImageOwnDevicesOnly"));
        // A clipboard change swaps the content a send would use, so the list's enabled state and any security reset follow it.
        if (_contentMode == SendContentMode.Clipboard)
        {
            // Own devices accept files and clipboard bundles independently. A file-only selected device must not inherit a copied
            // clipboard bundle merely because this new snapshot copied it.
            if (_selectedTarget.Kind == ManualSendTargetKind.Device && !IsCurrentClipboardTargetEligible())
                ClearDestination(Loc.T("Send_ClipboardTargetUnavailable"));
            // Re-filtering lets the destination list reflect which targets accept this snapshot.
            ApplySearch();
        }
        UpdateUi();
    }

    private static string ClipboardSnapshotReadyText(ClipboardBundle bundle, bool richWasDiscarded)
    {
        if (bundle.IsImage)
            return Loc.T("Send_ClipboardImageReady");
        // Image is checked first; for text, rich beats the plain-fallback note, which appears only
        // when rich content was trimmed away.
        return Loc.T(bundle.IsRich
            ? "Send_ClipboardRichReady"
            : richWasDiscarded ? "Send_ClipboardPlainFallbackReady" : "Send_ClipboardPlainReady");
    }

    internal bool ClipboardSnapshotIsImage => _clipboardBundle?.IsImage == true;

    // Fail-closed replica state: a copied snapshot may outlive its destinations and phase before this controller is brought back
    // into sync. A failure needs no security review, but it must revoke that stale snapshot and its destination immediately.
    // A running send/link composer remains owned by the operation the user started; creation validates its snapshot later.
    public void SetClipboardSnapshotFailed(string message, bool isError = true, bool allowRetry = false)
    {
        // Same gate as SetClipboardSnapshot: a running send keeps its snapshot and validates it
        // itself.
        if (_sendInFlight || _contentMode != SendContentMode.Clipboard)
            return;
        BeginDraftEdit();
        ClearClipboardSnapshot();
        ClipboardSnapshotStatusText.Text = message;
        SetClipboardSnapshotTone(ready: false, error: isError);
        ClipboardSnapshotStatusText.IsVisible = true;
        // A failure that a new read can fix (clipboard busy or unreadable) offers the retry button.
        ManualSendRetryButton.IsVisible = allowRetry;
        UpdateUi();
    }

    private void SetClipboardSnapshotTone(bool ready, bool error)
    {
        ClipboardSnapshotStatusText.Classes.Set("snapshotReady", ready);
        // The three tone classes are mutually exclusive: ready, error or muted.
        ClipboardSnapshotStatusText.Classes.Set("danger", !ready && error);
        ClipboardSnapshotStatusText.Classes.Set("muted", !ready && !error);
    }

    // UI-test seam: captures the presence evidence the Send surface currently shows for every device.
    internal object CapturePresenceEvidence()
    {
        // Complete per-target presence, not just the offline subset: two clients can register one account as the same opaque
        // device, so a receiver the relay considers live must still resolve as live on this surface.
        return _allDevices.Select(d => (d.DeviceId, d.IsOnline, d.StatusLabel)).ToArray();
    }

    // ---- load/offline update (Sec-CCS-11) ----

    public void LoadDevices(ObservableCollection<DeviceViewModel> devices)
    {
        // Mutate in place, keyed by device ID. The friends list refreshes every few seconds; replacing these rows would drop
        // the list's hover and keyboard-focus state and flicker its presence badges. Online now sorts above offline.
        var loaded = devices.Where(d => !d.IsThisDevice)
            .OrderByDescending(d => d.IsOnline).ThenBy(d => d.DeviceName, StringComparer.OrdinalIgnoreCase).ToList();
        // Rows are reconciled in place by device ID, ignoring case, rather than replaced, so
        // existing view models keep their UI state.
        ObservableCollectionReconciler.ReconcileByKey(
            _allDevices, loaded, device => device.DeviceId,
            (existing, updated) => existing.UpdateFrom(updated), StringComparer.OrdinalIgnoreCase);
        ApplySearch();
        // Pending contact selection runs after the list refresh so it can match against current
        // rows.
        ApplyPendingContactSelection();
        // Confirm the current device selection still refers to a not-clipboard-offline device; fail closed if it no longer does.
        // A selected device no longer on the roster is removed at once rather than surviving from rail memory.
        if (_selectedTarget.Kind == ManualSendTargetKind.Device && _composer.CanEdit)
        {
            // The roster lookup is ordinal while the reconciler ignores case, so a selected ID
            // differing only in case counts as removed.
            var selected = _allDevices.FirstOrDefault(d => string.Equals(d.DeviceId, _selectedTarget.Id, StringComparison.Ordinal));
            if (selected is null)
                ClearDestination(Loc.T("Send_DeviceRemoved"));
            else if (_contentMode == SendContentMode.Clipboard && (!selected.ClipboardEnabled || !selected.ClipboardE2eReady))
                ClearDestination(Loc.T("Send_ClipboardTargetUnavailable"));
            else
            {
                // The target is rebuilt from the roster row so a renamed device shows its current
                // name in both the selection and the composer.
                _selectedTarget = ManualSendTarget.Device(selected.DeviceId, selected.DeviceName);
                _composer.SetDestination(new SendDestination.OwnDevice(selected.DeviceId, selected.DeviceName));
            }
        }
        RepaintSelection();
        UpdateUi();
        RaiseTargetsChanged();
    }

    public void LoadContactTargets(IEnumerable<SendContactTargetViewModel> contacts)
    {
        _allContacts.Clear();
        foreach (var c in contacts.OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            // Unreachability is recomputed against the current time on every load, so a stale
            // refusal can expire between loads.
            c.IsUnreachable = _unreachableContacts.IsUnreachable(c.ContactUserId, NowUtc());
            _allContacts.Add(c);
        }
        ApplySearch();
        ApplyPendingContactSelection();
        // A removed contact takes precedence over the clipboard availability check.
        if (_selectedTarget.Kind == ManualSendTargetKind.Contact
            && !_allContacts.Any(c => string.Equals(c.ContactUserId, _selectedTarget.Id, StringComparison.Ordinal)))
            ClearDestination(Loc.T("Send_ContactRemoved"));
        else if (_contentMode == SendContentMode.Clipboard && _selectedTarget.IsContact && !_contactClipboardAvailable)
            ClearDestination(Loc.T("Send_ClipboardOwnDevicesOnly"));
        RepaintSelection();
        UpdateUi();
        RaiseTargetsChanged();
    }

    // --- Text note ---

    public void SetFileNotesAvailable(bool available)
    {
        // Unchanged availability skips the UI refresh.
        if (_fileNotesAvailable == available) return;
        _fileNotesAvailable = available;
        UpdateUi();
    }

    /// <summary>
    /// An empty or null note is always sendable, even when the relay lacks note support.
    /// </summary>
    internal bool CanSendFileNote(string note) => _fileNotesAvailable || string.IsNullOrEmpty(note);

    /// <summary>
    /// A single-collection retry also requires its note to be sendable, since it resends the same
    /// draft note.
    /// </summary>
    private bool CanRetrySend => !_sendInFlight && !_keyRecoveryInFlight &&
        (!_singleCollectionRetryOnly || CanSendFileNote(_composer.Draft.NoteText));

    private void CommentChanged(object? sender, TextChangedEventArgs e)
    {
        var oldText = _composer.Draft.NoteText;
        _composer.SetNote(CommentTextBox.Text);
        // Only a real text change during an editable session starts a draft edit; programmatic
        // syncs that set the same text do not.
        if (!_sendInFlight && !string.Equals(oldText, _composer.Draft.NoteText, StringComparison.Ordinal))
            BeginDraftEdit();
        UpdateUi();
    }

    private void ReplaceFileClicked(object? sender, RoutedEventArgs e) => BrowseClicked(sender, e);

    // The destination horizon can outlive the user's intent. Reopening it must leave no selected target, typed destination text, pending handoff or notice
    // that could later be mistaken for an explicit choice. The clipboard snapshot and composer draft remain ready to reuse it.
    private void ChangeDestinationClicked(object? sender, RoutedEventArgs e)
    {
        if (_sendInFlight)
            return;
        BeginDraftEdit();
        _selectedTarget = ManualSendTarget.None;
        _destinationNotice = null;
        // Starting a new destination choice also abandons any link composer; it is recreated on demand when Link mode is selected again.
        _linkSelected = false;
        _composer.ClearDestination();
        LinkSettingsPanel.IsVisible = false;
        ResetContactClipboardSecurity();
        RepaintSelection();
        UpdateUi();
        DestinationSearchTextBox.Focus();
    }
    private void ToggleDevicesSectionClicked(object? sender, RoutedEventArgs e) { _devicesSectionExpanded = !_devicesSectionExpanded; UpdateUi(); }
    private void ToggleContactsSectionClicked(object? sender, RoutedEventArgs e) { _contactsSectionExpanded = !_contactsSectionExpanded; UpdateUi(); }

    // The character counter is always present and the row reserves its height, so a 4096-character note never stretches the panel
    // or shoves the destination list around. Validation errors replace the hint on their own line.
    private string? UpdateCommentUi()
    {
        if (CommentPanel is null)
            return null;

        var draft = _composer.Draft;
        var result = draft.Note;
        var hasText = !string.IsNullOrEmpty(CommentTextBox.Text);
        // The note panel stays visible when text exists but notes are unsupported, so the user can
        // see the error and remove it.
        CommentPanel.IsVisible = draft.SupportsNote && _contentMode == SendContentMode.File && (_fileNotesAvailable || hasText);
        CommentTextBox.IsEnabled = (_fileNotesAvailable || hasText) && !_sendInFlight;
        // The limit of 4096 is formatted with the current culture to match the count beside it.
        CommentCountText.Text = Loc.TF("Send_CommentCount",
            result.Length.ToString(System.Globalization.CultureInfo.CurrentCulture),
            4096.ToString(System.Globalization.CultureInfo.CurrentCulture));
        CommentCountText.Classes.Set("over", result.IsTooLong);

        var error = result.IsTooLong ? Loc.T("Send_ShortenComment")
            : hasText && !_fileNotesAvailable ? Loc.T("Send_CommentUnsupportedByRelay") : null;
        CommentErrorText.Text = error ?? string.Empty;
        CommentErrorText.IsVisible = error is not null && CommentPanel.IsVisible;
        // The error is appended to the help text so screen readers hear both the count and the
        // problem.
        AutomationProperties.SetHelpText(CommentTextBox, CommentCountText.Text + (error is null ? "" : " — " + error));
        return error;
    }

    // Keeps the two section counts in step with the lists and pins the toggle's accessible name to the state it is about,
    // so a screen reader announces "Collapse section" rather than a bare "+".
    private void UpdateRailSections()
    {
        // Null before the template loads; the other section controls are assumed present together
        // with this one.
        if (DevicesSectionBody is null)
            return;
        DevicesCountText.Text = _sendTargets.Count.ToString(System.Globalization.CultureInfo.CurrentCulture);
        ContactsCountText.Text = _contactTargets.Count.ToString(System.Globalization.CultureInfo.CurrentCulture);
        DevicesSectionBody.IsVisible = _devicesSectionExpanded;
        ContactsSectionBody.IsVisible = _contactsSectionExpanded;
        DevicesSectionGlyph.Text = _devicesSectionExpanded ? "−" : "+";
        ContactsSectionGlyph.Text = _contactsSectionExpanded ? "−" : "+";
        AutomationProperties.SetName(DevicesSectionHeader, Loc.TF(_devicesSectionExpanded ? "Send_CollapseSection" : "Send_ExpandSection", Loc.T("Send_MyDevices")));
        AutomationProperties.SetName(ContactsSectionHeader, Loc.TF(_contactsSectionExpanded ? "Send_CollapseSection" : "Send_ExpandSection", Loc.T("Send_Contacts")));
    }

    private void ClearComposerDraft()
    {
        // Pending file acquisitions are invalidated first so none can repopulate the draft once it
        // is cleared.
        InvalidateFileAcquisitions();
        _singleCollectionRetryOnly = false;
        _composer.ClearDraft();
        SyncCommentBoxToDraft();
    }

    private void SyncCommentBoxToDraft()
    {
        if (CommentTextBox is null)
            return;
        var current = _composer.Draft.NoteText;
        // Writing only on a difference avoids a TextChanged round trip through CommentChanged.
        if (!string.Equals(CommentTextBox.Text ?? string.Empty, current, StringComparison.Ordinal))
            CommentTextBox.Text = current;
    }

    // --- Contact section ---

    public void SetContactSendAvailable(bool available)
    {
        _contactSendAvailable = available;
        ContactTargetsSection.IsVisible = ContactsVisible;
        // In Clipboard mode a contact stays selected while contact clipboard sends remain
        // available.
        if (!available && _selectedTarget.IsContact && (_contentMode == SendContentMode.File || !_contactClipboardAvailable))
            ClearDestination(Loc.T("Send_ContactUnavailable"));
        UpdateUi();
        RaiseTargetsChanged();
    }

    public void SetContactClipboardAvailable(bool available, bool imagesAvailable)
    {
        _contactClipboardAvailable = available;
        // Image availability never exceeds overall clipboard availability.
        _contactClipboardImagesAvailable = available && imagesAvailable;
        if (!available && _contentMode == SendContentMode.Clipboard && _selectedTarget.IsContact)
            ClearDestination(Loc.T("Send_ClipboardOwnDevicesOnly"));
        else if (!_contactClipboardImagesAvailable && _contentMode == SendContentMode.Clipboard
            && _selectedTarget.IsContact && ClipboardSnapshotIsImage)
            ClearDestination(Loc.T("Send_ClipboardImageOwnDevicesOnly"));
        // Availability affects the contact list itself as well as the send enabled state.
        ApplySearch();
        UpdateUi();
        RaiseTargetsChanged();
    }

    public void SetContactClipboardSecurity(string contactUserId, string message, bool canProceed)
    {
        // Results for any contact other than the current selection are ignored as stale.
        if (!_selectedTarget.IsContact || !string.Equals(_selectedTarget.Id, contactUserId, StringComparison.Ordinal))
            return;
        _contactClipboardSecurityContactId = contactUserId;
        _contactClipboardSecurityReady = canProceed;
        // Only a send queued for this same contact may resume; the queue flags are cleared
        // whatever the result.
        var queuedSend = _sendQueuedForSecurityCheck
            && string.Equals(_contactSecurityPendingFor, contactUserId, StringComparison.Ordinal);
        _contactSecurityPendingFor = null;
        _sendQueuedForSecurityCheck = false;
        ContactClipboardSecurityText.Text = message;
        ContactClipboardSecurityNotice.IsVisible = _contentMode == SendContentMode.Clipboard;
        ContactSecurityReviewButton.IsVisible = _contentMode == SendContentMode.Clipboard;
        ContactSecurityRecheckButton.IsVisible = !canProceed && _contentMode == SendContentMode.Clipboard;
        UpdateUi();
        // The queued send runs only after the UI reflects the result, and only if the check
        // allowed proceeding.
        if (queuedSend && canProceed)
            SendClicked(this, new RoutedEventArgs());
    }

    // Called by the MainWindow from the contact list and from every refused send. Removal from the list alone does not happen here
    // (contacts can be absent from a roster snapshot for unrelated reasons), only the offline-eligibility picture changes.
    public void SetContactUnreachable(string contactUserId, bool unreachable)
    {
        if (string.IsNullOrWhiteSpace(contactUserId)) return;
        if (unreachable) _unreachableContacts.Refused(contactUserId, NowUtc());
        else _unreachableContacts.Reachable(contactUserId);
        // Ordinal equality, matching the selection comparison below.
        var match = _allContacts.FirstOrDefault(c => c.ContactUserId == contactUserId);
        if (match is not null) match.IsUnreachable = unreachable;
        if (unreachable && _selectedTarget.IsContact && string.Equals(_selectedTarget.Id, contactUserId, StringComparison.Ordinal))
            ClearDestination(Loc.T("Send_ContactUnreachable"));
        UpdateUi();
    }

    public void PreselectContact(string contactUserId)
    {
        // A send owns the composer. If that outcome later fails (for example the file no longer exists), the contact may be selected
        // from the history then; do not retain it only to override a later explicit destination choice.
        if (_sendInFlight) return;
        _pendingContactId = contactUserId;
        // An explicit preselection replaces any pending contact that was meant to survive the next
        // reset.
        _preservePendingContactOnNextReset = false;
        ApplyPendingContactSelection();
    }

    private void ApplyPendingContactSelection()
    {
        if (_sendInFlight) return;
        if (string.IsNullOrWhiteSpace(_pendingContactId))
            return;
        // Once the composer has any destination or link choice, that explicit choice is sacrosanct.
        if (_selectedTarget.IsSet || _linkSelected)
        {
            _pendingContactId = null;
            return;
        }
        var match = _allContacts.FirstOrDefault(c => string.Equals(c.ContactUserId, _pendingContactId, StringComparison.Ordinal));
        if (match is null || !_contactSendAvailable)
            // A contact can arrive slightly before or after the account roster feature flag; retain the prompted selection for
            // the next PreselectContact/LoadContactTargets pass instead of replacing it with a stale empty composer.
            return;
        SelectContact(match);
        // The pending ID is kept if selection did not take, so a later pass can retry it.
        if (_selectedTarget.IsContact && string.Equals(_selectedTarget.Id, _pendingContactId, StringComparison.Ordinal))
            _pendingContactId = null;
    }

    public void SetAccountRosterKnown(bool known)
    {
        _accountRosterKnown = known;
        UpdateUi();
    }

    // --- Recent sends ---

    public void LoadRecentSends(ObservableCollection<TransferViewModel> transfers) { /* SendView no longer renders its own "Recent sends" strip; kept for the call sites that still push a list here. */ }

    // --- Link sharing: settings, progress, result ---

    public void LoadShareLinks(IEnumerable<ShareLinkSummaryViewModel> links)
    {
        // Without an active link result there is nothing to refresh from the list.
        if (_activeShareLinkId is null)
            return;
        var match = links.FirstOrDefault(link => string.Equals(link.Id, _activeShareLinkId, StringComparison.Ordinal));
        if (match is null)
            return;
        if (!match.IsActive)
        {
            // A link that became inactive retires the shown result instead of refreshing it.
            RetireShareLinkResult(match.Id);
            return;
        }
        _activeShareLink = match;
        LinkDetailsText.Text = $"{match.FileName} · {match.StatsText} · {match.MetaText}";
        LinkRevokeButton.IsVisible = match.CanRevoke;
        LinkRevealButton.IsVisible = match.CanRevealFile;
    }

    // The primary button doubles as the upload button while a link upload runs: it becomes "Cancel sending" behind the same progress
    // region a file send uses. Building one more native dialog, one more state set and one more status surface for futures/failure
    // states is what the cheap-and-manageable-state rule forbids, so this path reuses the one the existing artifact-upload cancel uses.
    public void SetLinkUploadPending(string message)
    {
        // As with a file send, starting a link upload invalidates stale acquisitions and bumps the
        // draft revision.
        InvalidateFileAcquisitions();
        _draftRevision++;
        ClearFileUploadProgress();
        _sendInFlight = true;
        _operationKind = ManualSendOperationKind.Link;
        ManualSendRetryButton.IsVisible = false;
        LinkResultPanel.IsVisible = false;
        SendProgressPanel.IsVisible = true;
        PaintStatusText(message);
        SendProgressBar.IsVisible = true;
        SendProgressBar.IsIndeterminate = true;
        SendProgressBar.Value = 0;
        SendProgressPercent.Text = string.Empty;
        ManualSendRetryButton.IsVisible = false;
        SendButton.IsEnabled = false;
        ManualSendCancelButton.IsVisible = true;
        UpdateUi();
    }

    public void SetLinkUploadFailed(string message, bool canRetry = true)
    {
        _sendInFlight = false;
        // The kind stays Link so a retry re-runs the link upload rather than a device send.
        _operationKind = ManualSendOperationKind.Link;
        SendProgressPanel.IsVisible = true;
        ShowStatusWithoutProgress();
        PaintStatusText(message);
        ManualSendCancelButton.IsVisible = false;
        ManualSendRetryButton.IsVisible = canRetry;
        // Keep the link composer recoverable while retry remains available; losing the destination and URL would lose the retry.
        UpdateUi();
    }

    public void SetShareLinkResult(ShareLinkSummaryViewModel link, string url, string? recipientEmail = null, bool emailSent = false)
    {
        _sendInFlight = false;
        _activeShareLink = link;
        _activeShareLinkId = link.Id;
        LinkUrlTextBox.Text = url;
        // Kept beside _sendInFlight through every reset below, so the result status reflects this link's email attempt only.
        _shareLinkResultRecipientEmail = recipientEmail;
        _shareLinkResultEmailSent = emailSent;
        RenderShareLinkResultStatus();
        LinkDetailsText.Text = $"{link.FileName} · {link.StatsText} · {link.MetaText}";
        // No visible heading says what `LinkDetailsText` restates as plain text; keeping it visible duplicated the same sentence
        // beneath the URL it describes.
        LinkDetailsText.IsVisible = false;
        LinkRevokeButton.IsVisible = link.CanRevoke;
        LinkRevealButton.IsVisible = link.CanRevealFile;
        // Copy is enabled only for a non-blank URL.
        LinkCopyButton.IsEnabled = !string.IsNullOrWhiteSpace(url);
        LinkResultPanel.IsVisible = true;
        LinkSettingsPanel.IsVisible = false;
        SendProgressPanel.IsVisible = false;
        ManualSendCancelButton.IsVisible = false;
        ManualSendRetryButton.IsVisible = false;
        _operationKind = ManualSendOperationKind.None;
        _selectedFilePath = null;
        _selectedTarget = ManualSendTarget.None;
        _destinationNotice = null;
        // A finished link was a one-shot flow; return the composer to the mode selector so the next send does not inherit Link mode and immediately present link settings for a new file.
        _linkSelected = false;
        ClearComposerDraft();
        // Mode selection follows the draft clear so the composer returns empty in the current
        // content mode.
        _composer.SelectMode(_contentMode);
        SelectedFilePanel.IsVisible = false;
        RepaintSelection();
        UpdateUi();
    }
}
