/*
 * Keeps the Send workbench's controls in step with its fields (content mode, selected files,
 * frozen clipboard snapshot, chosen target and the in-flight flags) and loads picked files into
 * the composer draft. UpdateUi is the central repaint: it works out readiness, labels, hints, the
 * three-step rail, contact accessibility text and empty-state messages, so code that changes a
 * field calls it afterwards. File loading goes from the picker or QA queue, through
 * BrowseCollectionAsync, into AcquireFilesAsync, which validates off the UI thread and applies
 * results back on it. A rising _fileAcquisitionId, together with the owner generation and identity
 * delegates, lets a newer pick, a cancel or an owner change quietly drop stale results. The layout
 * switches between one stacked column and two columns at SingleColumnBreakpoint.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using VellaTor.Launcher.Cross.Controls;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using QRCoder;
using SkiaSharp;
using VellaTor.Core;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.Core.Logging;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
#nullable enable
namespace VellaTor.Launcher.Cross.Controls
{
    /// <summary>Owns the mode switch and the chosen payload from source to relay submission.</summary>
    public partial class SendView : UserControl
    {
        #region Send namespace lifecycle and refresh region
        /// <summary>
        /// Refreshes unreachable markers on contacts, then mirrors them into each contact button's
        /// accessible help text.
        /// </summary>
        private void UpdateContactRowAccessibility()
        {
            // Per-contact flags are recomputed only when DropExpired returns true. On other calls
            // the flags already set on each row are used as they are.
            if (_unreachableContacts.DropExpired(NowUtc()))
            {
                foreach (SendContactTargetViewModel contact in _allContacts)
                    contact.IsUnreachable = _unreachableContacts.IsUnreachable(contact.ContactUserId, NowUtc());
            }

            // Only buttons that are currently in TargetContactsList's visual tree are reached, and
            // each is matched to its contact through its DataContext.
            foreach (Button button in TargetContactsList.GetVisualDescendants().OfType<Button>())
            {
                if (button.DataContext is not SendContactTargetViewModel contact)
                    continue;
                // An empty string clears earlier help text, so a contact that is reachable again
                // stops announcing the warning.
                AutomationProperties.SetHelpText(button, contact.IsUnreachable
                    ? Loc.T("Send_ContactUnreachable") : string.Empty);
            }
        }

        /// <summary>Repaints the whole Send workbench from the current model.</summary>
        private void UpdateUi()
        {
            // Cancel is shown while files are being checked. It is hidden only when neither a
            // check nor a send is running, and during a send its current visibility is left alone.
            if (_checkingFiles)
                ManualSendCancelButton.IsVisible = true;
            else if (!_sendInFlight)
                ManualSendCancelButton.IsVisible = false;
            // Mode, content and destination inputs are frozen while a send is in flight, so the
            // submission's payload and target can't change underneath it.
            FileModeButton.IsEnabled = !_sendInFlight;
            ClipboardModeButton.IsEnabled = !_sendInFlight;
            DropZone.IsEnabled = !_sendInFlight;
            SelectedFilePanel.IsEnabled = !_sendInFlight;
            ClipboardContractPanel.IsEnabled = !_sendInFlight;
            SendDestinationRail.IsEnabled = !_sendInFlight;
            bool hasSelectedFiles = HasSelectedFiles;
            // When there are no files and no snapshot, no content is left for a switch notice to
            // describe, so the notice is dropped.
            if (!hasSelectedFiles && _clipboardBundle is null)
            {
                _contentSwitchNoticeKey = null;
            }

            // Ready means the draft can be submitted and neither a send nor key recovery is
            // running.
            bool readyToSend = CanSubmit() && !_sendInFlight && !_keyRecoveryInFlight;
            bool contactCheckPending = ContactSecurityCheckPendingForSelection;
            // A send queued behind a pending contact security check disables the button so it
            // can't be submitted twice. Example: ready, check pending and queued gives a disabled
            // button, while ready, check pending and not queued leaves it enabled and the hint
            // reads "checking".
            bool deferredSnapshotSend = _sendQueuedForSecurityCheck && contactCheckPending;
            // countdownReady additionally needs no pending security check. It drives the hint, its
            // visibility and step 3.
            bool countdownReady = readyToSend && !contactCheckPending;
            SendButton.IsEnabled = readyToSend && !deferredSnapshotSend;
            // The label is picked in priority order: the share link first, then clipboard mode,
            // then more than one file (batch), and otherwise a single file.
            SendButton.Content = Loc.T(_linkSelected
                ? "Send_CreateLink"
                : _contentMode == SendContentMode.Clipboard ? "Send_SendClipboard"
                    : SelectedFiles.Count > 1 ? "Send_BatchSend"
                    : "Send_SendFile");
            // Share links exist only in file mode; the other mode shows a hint saying so.
            ShareLinkEntryButton.IsVisible = _contentMode == SendContentMode.File;
            ShareLinkFileOnlyHint.IsVisible = _contentMode != SendContentMode.File;
            SendModeTitleText.Text = _contentMode == SendContentMode.Clipboard ? Loc.T("Send_ClipboardTitle") : Loc.T("Send_Title");
            ClipboardContractPanel.IsVisible = _contentMode == SendContentMode.Clipboard;
            DropZone.IsVisible = _contentMode == SendContentMode.File;
            // Selected files are listed in SelectedFilesCollection, and SelectedFilePanel stays
            // hidden.
            SelectedFilePanel.IsVisible = false;
            SelectedFilesCollection.IsVisible = hasSelectedFiles && _contentMode == SendContentMode.File;
            SelectedFilesCollection.IsEnabled = !_sendInFlight;
            BatchLinkNotice.IsVisible = SelectedFiles.Count > 1;
            // The share link path reads only the first file, so it can't be entered with two or
            // more files selected.
            ShareLinkEntryButton.IsEnabled = SelectedFiles.Count < 2;
            // The returned line, when there is one, is used as a low-priority hint in the chain
            // below.
            string? commentLine = UpdateCommentUi();

            #region Key recovery and target repaint
            SyncSecurityReviewButton();
            // Key recovery is offered only when a recovery code exists, no send is running, and
            // the progress panel is showing.
            ManualSendKeyRecoveryButton.IsVisible = _keyRecoveryCode is not null && !_sendInFlight && SendProgressPanel.IsVisible;
            ManualSendKeyRecoveryButton.IsEnabled = !_keyRecoveryInFlight;
            ManualSendRetryButton.IsEnabled = CanRetrySend;
            ContactClipboardSecurityNotice.IsVisible = _selectedTarget.IsContact && _contentMode == SendContentMode.Clipboard;
            #endregion

            #region Review + hint text
            // An empty or whitespace email is allowed because the field is optional. Only text
            // that fails normalization shows the error.
            LinkEmailErrorText.IsVisible = !string.IsNullOrWhiteSpace(LinkEmailTextBox.Text)
                && !ShareLinkCoordinator.TryNormalizeOptionalEmail(LinkEmailTextBox.Text, out _);
            // Review text: the link takes priority over a chosen target, and with neither chosen
            // the text prompts for whichever step of the current mode is missing.
            if (_linkSelected)
            {
                SendReviewText.Text = Loc.T(hasSelectedFiles ? "Send_ReviewFileLink" : "Send_ReviewChooseFile");
            }
            else if (_selectedTarget.IsSet)
            {
                string mode = Loc.T(_contentMode == SendContentMode.Clipboard ? "Send_Clipboard" : "Send_File");
                // Example: a file sent to a device named "Laptop" reads "File → Laptop". A contact
                // also gets " · " and its email line appended.
                SendReviewText.Text = $"{mode} → {_selectedTarget.DisplayName}{SelectedContactAddressSuffix()}";
            }
            else
                SendReviewText.Text = _contentMode == SendContentMode.File ? Loc.T("Send_ReviewInitial")
                    : Loc.T(ContentChosen
                        ? "Send_ReviewClipboardDestination"
                        : "Send_ReviewClipboardSnapshot");

            // The hint chain stops at the first match, so a file's blocking cause outranks
            // notices, security checks and readiness text. If no branch matches, the hint keeps
            // its earlier text.
            if (_contentMode == SendContentMode.File && hasSelectedFiles &&
                SendDraftRowText.BlockingCause(SelectedFiles) is { } blockingCause)
                SendHintText.Text = blockingCause;
            else if (_contentSwitchNoticeKey is not null)
                SendHintText.Text = Loc.T(_contentSwitchNoticeKey);
            else if (contactCheckPending)
                SendHintText.Text = Loc.T("Send_ContactSecurityChecking");
            else if (countdownReady && _contentMode == SendContentMode.Clipboard && _selectedTarget.IsContact)
                SendHintText.Text = Loc.TF("Send_ClipboardContactOfferHint", _selectedTarget.DisplayName);
            else if (countdownReady)
                SendHintText.Text = Loc.T(_linkSelected ? "Send_CheckLink" : "Send_CheckDestination");
            else if (_contentMode == SendContentMode.File && hasSelectedFiles &&
                SendDraftRowText.BlockingCause(SelectedFiles) is { } localBlockingCause)
                SendHintText.Text = localBlockingCause;
            else if (!string.IsNullOrWhiteSpace(_destinationNotice))
                SendHintText.Text = _destinationNotice;
            else if (_contentMode == SendContentMode.Clipboard && !ContentChosen)
                SendHintText.Text = Loc.T("Send_TakeFrozenSnapshot");
            else if (_contentMode == SendContentMode.File && !hasSelectedFiles)
                SendHintText.Text = Loc.T("Send_AddFile");
            else if (commentLine is not null)
                SendHintText.Text = commentLine;
            else if (_linkSelected && LinkEmailErrorText.IsVisible)
                SendHintText.Text = Loc.T("Send_FixEmail");
            else if (!_linkSelected && !_selectedTarget.IsSet)
                SendHintText.Text = Loc.T("Send_ChooseDestination");
            // The button's help text repeats the hint, so assistive technology hears why the
            // button is disabled or what it will do.
            AutomationProperties.SetHelpText(SendButton, SendHintText.Text);
            // The hint is hidden during a send. Otherwise it shows for a pending notice, for any
            // not-ready state, and for the clipboard-to-contact offer, which stays visible even
            // when ready.
            SendHintText.IsVisible = !_sendInFlight &&
                (_contentSwitchNoticeKey is not null || !countdownReady ||
                 (_contentMode == SendContentMode.Clipboard && _selectedTarget.IsContact));

            // Passing countdownReady, not readyToSend, keeps step 3 inactive while a contact
            // security check is still pending.
            UpdateStepper(countdownReady);
            #endregion

            UpdateContactRowAccessibility();

            #region Empty states + recipient panel
            // Empty device states rule each other out in order: roster unknown, no devices at all,
            // devices but none eligible for this mode, and eligible devices hidden by the search.
            bool noTargets = _sendTargets.Count == 0;
            TargetDevicesUnknownText.IsVisible = noTargets && !_accountRosterKnown;
            NoTargetDevicesText.IsVisible = noTargets && _accountRosterKnown && _allDevices.Count == 0;
            // The rich-clipboard empty state is never shown by this repaint.
            NoRichClipboardCapableDevicesText.IsVisible = false;
            // Example: roster known, 3 devices and 0 mode-eligible shows the clipboard-capable
            // message, not the "no match" one.
            NoClipboardCapableDevicesText.IsVisible = noTargets && _accountRosterKnown && _allDevices.Count > 0 && _modeEligibleDeviceCount == 0;
            NoMatchingDevicesText.IsVisible = noTargets && _accountRosterKnown && _modeEligibleDeviceCount > 0;

            ContactTargetsSection.IsVisible = ContactsVisible;
            bool noContactTargets = _contactTargets.Count == 0;
            // Contact empty states split the same way: no contacts at all, or contacts that the
            // search filtered out.
            NoContactTargetsText.IsVisible = ContactsVisible && noContactTargets && _allContacts.Count == 0;
            NoMatchingContactsText.IsVisible = ContactsVisible && noContactTargets && _allContacts.Count > 0;
            // Clearing the search is offered only when a query exists and it caused one of the "no
            // matching" messages.
            ClearDestinationSearchButton.IsVisible = _destinationQuery.Length > 0
                && (NoMatchingDevicesText.IsVisible || NoMatchingContactsText.IsVisible);

            // The recipient summary names the chosen target and its route: a contact's label and
            // address, or "my device".
            SelectedRecipientPanel.IsVisible = _selectedTarget.IsSet;
            SelectedRecipientText.Text = _selectedTarget.DisplayName;
            SelectedRecipientRouteText.Text = _selectedTarget.IsContact
                ? SelectedContactRouteText()
                : Loc.T("Send_MyDevice");

            UpdateRailSections();
            #endregion

            PaintModeButtons();
        }

        /// <summary>Route line for a selected contact: the contact label and its address.</summary>
        private string SelectedContactRouteText()
        {
            // With no matching contact row or an empty Subtitle, the route is just the localized
            // contact label.
            string label = Loc.T("Send_Contact");
            string email = SelectedContactRow()?.Subtitle ?? string.Empty;
            return email.Length == 0 ? label : label + " · " + email;
        }

        /// <summary>
        /// Returns " · " plus the contact's inline email line. It returns empty for device targets
        /// or when ContactEmailLine.Inline yields nothing.
        /// </summary>
        private string SelectedContactAddressSuffix()
        {
            if (!_selectedTarget.IsContact)
                return string.Empty;
            SendContactTargetViewModel? contact = SelectedContactRow();
            string email = ContactEmailLine.Inline(contact?.Email, contact?.DisplayName);
            return email.Length == 0 ? string.Empty : " · " + email;
        }

        /// <summary>
        /// Matches the selected target id against ContactUserId ordinally. It returns null when the
        /// contact is no longer in _allContacts.
        /// </summary>
        private SendContactTargetViewModel? SelectedContactRow()
            => _allContacts.FirstOrDefault(c =>
                string.Equals(c.ContactUserId, _selectedTarget.Id, StringComparison.Ordinal));

        /// <summary>True when the active mode can target a contact.</summary>
        private bool ContactsVisible => _contentMode == SendContentMode.File
            ? _contactSendAvailable : _contactClipboardAvailable;

        /// <summary>Drops contact clipboard readiness and hides its notice.</summary>
        private void ResetContactClipboardSecurity()
        {
            // Readiness, the contact it was granted for, the pending check and the queued send are
            // all cleared together, so none of them carries over to the next selection.
            _contactClipboardSecurityReady = false;
            _contactClipboardSecurityContactId = null;
            _contactSecurityPendingFor = null;
            _sendQueuedForSecurityCheck = false;
            // The fields are reset even before the named controls exist; only the UI part is
            // skipped then.
            if (ContactClipboardSecurityNotice is null)
                return;
            ContactClipboardSecurityNotice.IsVisible = false;
            ContactClipboardSecurityText.Text = string.Empty;
            ContactSecurityReviewButton.IsVisible = false;
            ContactSecurityRecheckButton.IsVisible = false;
        }
        /// <summary>Rewrites code-behind-assigned text after an app language change.</summary>
        private void RelocalizeCodeDrivenText()
        {
            // Posting to the UI thread lets this run from any thread, and the rewrite happens
            // after the current work finishes.
            Dispatcher.UIThread.Post(() =>
            {
                // SendStepper acts as a marker that the workbench controls exist. Before that,
                // only the snapshot text below can be touched.
                if (SendStepper is not null)
                {
                    foreach (DeviceViewModel device in _allDevices) device.RelocalizeText();
                    RenderFileCollection();
                    UpdateUi();
                    RenderFileUploadProgress();
                    RenderShareLinkResultStatus();
                }
                // Only a snapshot status currently showing the "snapshotReady" state is rewritten,
                // because the other status texts are left to their own setters.
                if (_clipboardBundle is { } clipboard &&
                    ClipboardSnapshotStatusText.IsVisible &&
                    ClipboardSnapshotStatusText.Classes.Contains("snapshotReady"))
                    ClipboardSnapshotStatusText.Text = ClipboardSnapshotReadyText(
                        clipboard, _clipboardRichWasDiscarded);
            });
        }
        /// <summary>Destroys the frozen snapshot and clears its status.</summary>
        private void ClearClipboardSnapshot()
        {
            // The queued send is dropped first, since it referred to the snapshot being destroyed.
            _sendQueuedForSecurityCheck = false;
            // The bundle is disposed here and not just dropped, because this view owns the
            // snapshot.
            _clipboardBundle?.Dispose();
            _clipboardBundle = null;
            _clipboardRichWasDiscarded = false;
            // The composer content is cleared only for a clipboard draft, so a file draft survives
            // a snapshot clear.
            if (_composer.Draft.Mode == SendContentMode.Clipboard)
                _composer.ClearContent();
            if (ClipboardSnapshotStatusText is not null)
            {
                ClipboardSnapshotStatusText.Text = string.Empty;
                ClipboardSnapshotStatusText.IsVisible = false;
                ClearClipboardButton.IsVisible = false;
            }
            if (_contentMode == SendContentMode.Clipboard)
                ApplySearch();
        }

        #region Stepper
        /// <summary>True once the selected mode has its content ready to send.</summary>
        private bool ContentChosen => _contentMode != SendContentMode.Clipboard ? HasSendableFile(SelectedFiles) : _clipboardBundle is not null;
        /// <summary>
        /// A draft counts as sendable once any item is valid. An empty list gives false.
        /// </summary>
        internal static bool HasSendableFile(IReadOnlyList<SendFileDraftItem> files) => files.Any(@file => @file.IsValid);

        /// <summary>True once either a share link or a target is chosen.</summary>
        private bool DestinationChosen => _linkSelected || _selectedTarget.IsSet;

        /// <summary>Numbered progress rail: the next step to act on is marked active, a
        /// finished step shows a check.</summary>
        /// <remarks>The accessible label names the current step, not the whole rail.</remarks>
        private void UpdateStepper(bool readyToSend)
        {
            // The current step is the first one not finished. Example: content chosen and no
            // destination gives step 2.
            string[] names = StepNames();
            bool contentChosen = ContentChosen;
            bool destinationChosen = DestinationChosen;
            int currentStep = !contentChosen ? 1 : !destinationChosen ? 2 : 3;
            PaintStep(SendStep1, SendStep1Mark, SendStep1Text, names[0], "1", contentChosen, currentStep == 1);
            PaintStep(SendStep2, SendStep2Mark, SendStep2Text, names[1], "2", destinationChosen, currentStep == 2);
            // The send step is never marked done. It becomes active only at step 3 while ready.
            PaintStep(SendStep3, SendStep3Mark, SendStep3Text, names[2], "3", false, currentStep == 3 && readyToSend);
            // Example accessible name: "<step 2 name> (2/3)".
            AutomationProperties.SetName(SendStepper,
                $"{names[currentStep - 1]} ({currentStep}/3)");
        }

        /// <summary>Repaints one step: a done step shows a check, an active one keeps its number.</summary>
        private static void PaintStep(Border chip, TextBlock mark, TextBlock label,
            string name, string ordinal, bool done, bool active)
        {
            label.Text = name;
            // A finished step swaps its number for a check mark, while the "active" class marks
            // the step to act on.
            mark.Text = done ? "✓" : ordinal;
            chip.Classes.Set("done", done);
            chip.Classes.Set("active", active);
        }

        /// <summary>Splits the localized "One › Two › Three" trail into its three step names;
        /// a trail that doesn't split into three falls back to separate strings.</summary>
        private static string[] StepNames()
        {
            string trail = Loc.T("Send_Steps");
            // Example: "A › B › C" splits into three parts, which are trimmed to "A", "B", "C".
            // Empty segments from doubled separators are dropped first.
            string[] parts = trail.Split('›', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 3)
                return parts.Select(part => part.Trim()).ToArray();
            // The fallback uses the whole trimmed trail as the first name.
            return new[] { trail.Trim(), Loc.T("Send_Destination"), Loc.T("Send_SendFile") };
        }
        #endregion
        #endregion
        #region Send namespace composer workbench region
        /// <summary>Restacks the workbench around the destination rail when the window narrows.</summary>
        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);
            // Every size change is forwarded, and ApplyWorkbenchLayout rebuilds the grid only when
            // the breakpoint is crossed.
            ApplyWorkbenchLayout(e.NewSize.Width);
        }

        private void ApplyWorkbenchLayout(double width)
        {
            // A zero or negative width, which can arrive before measurement, is ignored, as is a
            // call made before the grid exists.
            if (width <= 0 || SendWorkbench is null)
                return;

            bool stacked = width < SingleColumnBreakpoint;
            // The first call always lays out because _workbenchLaidOut is still false. After that,
            // only a change between stacked and side by side rebuilds the grid.
            if (stacked == _workbenchIsStacked && _workbenchLaidOut)
                return;

            _workbenchIsStacked = stacked;
            _workbenchLaidOut = true;

            if (stacked)
            {
                // Stacked: one column, with the rail in an Auto row under the content and capped
                // at 240 high so it can't push the content off screen.
                SendWorkbench.ColumnDefinitions = new ColumnDefinitions("*");
                SendWorkbench.RowDefinitions = new RowDefinitions("*,Auto");
                Grid.SetColumn(SendContentColumn, 0);
                Grid.SetRow(SendContentColumn, 0);
                Grid.SetColumn(SendDestinationRail, 0);
                Grid.SetRow(SendDestinationRail, 1);
                SendDestinationRail.MaxHeight = 240;
            }
            else
            {
                SendWorkbench.RowDefinitions = new RowDefinitions("*");
                // Side by side, the rail takes a 0.36 star share clamped to 225–360. Example: 1000
                // wide gives about 1000 × 0.36 / 1.36 ≈ 265.
                SendWorkbench.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(new GridLength(0.36, GridUnitType.Star)) { MinWidth = 225, MaxWidth = 360 }
                };
                Grid.SetColumn(SendContentColumn, 0);
                Grid.SetRow(SendContentColumn, 0);
                Grid.SetColumn(SendDestinationRail, 1);
                Grid.SetRow(SendDestinationRail, 0);
                // Infinity lifts the stacked-mode height cap.
                SendDestinationRail.MaxHeight = double.PositiveInfinity;
            }
        }
        /// <summary>Shows which job Send prepares.</summary>
        private void PaintModeButtons()
        {
            // Exactly one mode button carries "selected", matching _contentMode.
            FileModeButton.Classes.Set("selected", _contentMode == SendContentMode.File);
            ClipboardModeButton.Classes.Set("selected", _contentMode == SendContentMode.Clipboard);
        }

        #region File selection
        private void ClearPickedFileError()
        {
            PickedFileErrorText.Text = string.Empty;
            PickedFileErrorPanel.IsVisible = false;
        }

        /// <summary>
        /// These delegates let the hosting owner be compared before and after each await. A null
        /// delegate counts as generation 0 and identity null.
        /// </summary>
        internal Func<string?>? SelectionOwnerIdentity { get; set; }
        internal Func<long>? SelectionOwnerGeneration { get; set; }
        public IReadOnlyList<SendFileDraftItem> SelectedFiles => _composer.Draft.Files.Items;
        private bool HasSelectedFiles => SelectedFiles.Count > 0;

        // This entry is also used by the QA automation path from other files;
        // keep it non-private to the assembly.
        internal async Task AcquireFilesAsync(IReadOnlyList<(string Path, string DisplayName)> files,
            bool append = false, CancellationToken cancellationToken = default)
        {
            // Acquisition is a no-op during a send, outside file mode, or for an empty list.
            if (_sendInFlight || _contentMode != SendContentMode.File || files.Count == 0)
                return;
            // Taking a new id makes every earlier acquisition fail its id check and throw away its
            // results.
            long acquisition = ++_fileAcquisitionId;
            _fileAcquisitionCancellation?.Cancel();
            // The linked source also cancels when the caller's token does. `using var` disposes it
            // when this method returns.
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _fileAcquisitionCancellation = cancellation;
            // Snapshots taken before the awaits; each is compared again once validation returns.
            long fileDraft = _fileDraftGeneration, generation = SelectionOwnerGeneration?.Invoke() ?? 0L;
            string? identity = SelectionOwnerIdentity?.Invoke();
            // Setting _checkingFiles before the repaint shows the cancel button for the duration
            // of validation.
            _checkingFiles = true;
            UpdateUi();
            try
            {
                // An injected byte limit takes priority over the relay's effective upload limit
                // for user transfers.
                long limit = PickedFileMaxUploadBytesProvider?.Invoke()
                    ?? VellaTor.Core.Transfers.RelayTransferLimits.EffectiveMaxUploadBytesForUserTransfer();
                IReadOnlyList<SendFileDraftItem> verified = await _fileValidator.ValidateAsync(files, limit, cancellation.Token);
                // Only append mode revalidates the draft's restorable items. Otherwise the second
                // validation is skipped entirely.
                IReadOnlyList<SendFileDraftItem> restorable = append
                    ? _composer.Draft.Files.RestorableItems
                    : Array.Empty<SendFileDraftItem>();
                IReadOnlyList<SendFileDraftItem> restored = restorable.Count == 0 ? restorable
                    : await _restoredSourceValidator.ValidateAsync(
                        Sources(restorable), limit, cancellation.Token);
                // Results are applied on the UI thread, where the draft and controls can be
                // touched.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Results are dropped if a newer pick started, the token was cancelled, the
                    // owner changed, a send began, or the mode left File.
                    if (acquisition != _fileAcquisitionId || cancellation.IsCancellationRequested ||
                        generation != (SelectionOwnerGeneration?.Invoke() ?? 0L) ||
                        identity != SelectionOwnerIdentity?.Invoke() ||
                        _sendInFlight || _contentMode != SendContentMode.File)
                        return;
                    // An earlier pick error is cleared only when the draft generation changed
                    // while validation was running.
                    if (fileDraft != _fileDraftGeneration)
                        ClearPickedFileError();
                    bool hadFiles = HasSelectedFiles;
                    IReadOnlyList<SendFileDraftItem> retained = ApplyValidatedFileSelection(
                        _composer.Draft.Files.Items, verified, append);
                    IReadOnlyList<SendFileDraftItem> desired = retained.Concat(restored
                        .Where(validated => validated.IsValid
                            && retained.Any(current => StarterFolderPlacement.SamePath(current.SourcePath, validated.SourcePath))))
                        .ToArray();
                    _composer.SetFiles(desired);
                    // The single-file paths (the share link) read the first file, as after a removal.
                    _selectedFilePath = SelectedFiles.FirstOrDefault()?.SourcePath;
                    BeginDraftEdit();
                    _contentSwitchNoticeKey = null;
                    // Once a valid file is present the clipboard snapshot is disposed, so only one
                    // kind of content is held at a time.
                    if (_contentMode == SendContentMode.File && HasSendableFile(SelectedFiles))
                    {
                        _clipboardBundle?.Dispose();
                        _clipboardBundle = null;
                    }
                    // Contact clipboard readiness is reset only when files were already selected
                    // before this pick.
                    if (hadFiles) ResetContactClipboardSecurity();
                    RenderFileCollection();
                    UpdateUi();
                    // The contact security check is scheduled after the repaint, against the new
                    // file set.
                    ScheduleContactSecurityCheck();
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Failures are logged with the exception type name. The error panel shows only if
                // this is still the latest acquisition for the same owner and mode.
                DiagLog.Fail("SEND", "file-selection", ex.GetType().Name, ex);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (acquisition == _fileAcquisitionId &&
                        generation == (SelectionOwnerGeneration?.Invoke() ?? 0L) &&
                        identity == SelectionOwnerIdentity?.Invoke() &&
                        !_sendInFlight && _contentMode == SendContentMode.File)
                    {
                        PickedFileErrorText.Text = Loc.T("Send_FileValidationFailed");
                        PickedFileErrorPanel.IsVisible = true;
                        UpdateUi();
                    }
                });
            }
            finally
            {
                // The source is disposed when this call ends, so a later pick must not cancel it.
                if (ReferenceEquals(_fileAcquisitionCancellation, cancellation))
                    _fileAcquisitionCancellation = null;
                // _checkingFiles is cleared only by the latest acquisition. A newer one keeps its
                // own flag and cancel button.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (acquisition == _fileAcquisitionId &&
                        generation == (SelectionOwnerGeneration?.Invoke() ?? 0L) &&
                        identity == SelectionOwnerIdentity?.Invoke() &&
                        _checkingFiles && !_sendInFlight && _contentMode == SendContentMode.File)
                    {
                        _checkingFiles = false;
                        UpdateUi();
                    }
                });
            }
        }
        /// <summary>
        /// Opens the file picker, or takes queued QA paths, and passes the chosen files to
        /// AcquireFilesAsync.
        /// </summary>
        private async Task BrowseCollectionAsync(bool append)
        {
            if (_sendInFlight || _contentMode != SendContentMode.File)
                return;
            // Taking a new id and cancelling any running check means an open picker supersedes
            // earlier validation. _checkingFiles is cleared because waiting on the dialog isn't a
            // check.
            long acquisition = ++_fileAcquisitionId;
            _fileAcquisitionCancellation?.Cancel();
            _checkingFiles = false;
            UpdateUi();
            long fileDraft = _fileDraftGeneration;
            long generation = SelectionOwnerGeneration?.Invoke() ?? 0L;
            string? identity = SelectionOwnerIdentity?.Invoke();
            try
            {
                // Queued QA paths skip the dialog, and each display name is the path's file name.
                if (QaPickerBridge.TryDequeueFiles(out IReadOnlyList<string> paths))
                {
                    await AcquireFilesAsync(paths.Select(path =>
                        (path, System.IO.Path.GetFileName(path))).ToArray(), append);
                    return;
                }
                // Without a top-level window there is no storage provider, so nothing happens.
                TopLevel? topLevel = TopLevel.GetTopLevel(this);
                if (topLevel is null)
                    return;
                IReadOnlyList<IStorageFile> files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = Loc.T("Send_FilePickerTitle"),
                    AllowMultiple = true
                });
                // After the dialog closes, the selection is dropped if a newer pick started or the
                // owner changed. An empty selection, such as a dismissed dialog, does nothing.
                if (acquisition == _fileAcquisitionId &&
                    generation == (SelectionOwnerGeneration?.Invoke() ?? 0L) &&
                    identity == SelectionOwnerIdentity?.Invoke() &&
                    files.Count > 0)
                {
                    await AcquireFilesAsync(files.Select(file => (
                        file.TryGetLocalPath(), file.Name)).ToArray(), append);
                }
            }
            catch (Exception ex)
            {
                // Failures from the picker or from acquisition are logged. The error is shown only
                // under the same latest-acquisition and owner checks.
                DiagLog.Fail("SEND", "file-picker", ex.GetType().Name, ex);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (acquisition == _fileAcquisitionId &&
                        generation == (SelectionOwnerGeneration?.Invoke() ?? 0L) &&
                        identity == SelectionOwnerIdentity?.Invoke() &&
                        !_sendInFlight && _contentMode == SendContentMode.File)
                    {
                        PickedFileErrorText.Text = Loc.T("Send_FileValidationFailed");
                        PickedFileErrorPanel.IsVisible = true;
                        UpdateUi();
                    }
                });
            }
        }

        /// <summary>
        /// Starts a fresh file draft from given files and a note, then picks the target when it is
        /// still present.
        /// </summary>
        internal async Task PrepareBatchAsNewAsync(
            IReadOnlyList<(string Path, string DisplayName)> files, string note,
            ManualSendTarget target = default)
        {
            if (_sendInFlight)
                return;
            // Running acquisitions are invalidated and content, snapshot, target, link and mode
            // are reset before the new files load.
            InvalidateFileAcquisitions();
            BeginDraftEdit();
            ClearComposerDraft();
            ClearClipboardSnapshot();
            _contentMode = SendContentMode.File;
            _selectedTarget = ManualSendTarget.None;
            _selectedFilePath = null;
            _linkSelected = false;
            _composer.SelectMode(SendContentMode.File);
            _composer.SetNote(note);
            SyncCommentBoxToDraft();
            long generation = SelectionOwnerGeneration?.Invoke() ?? 0L;
            string? identity = SelectionOwnerIdentity?.Invoke();
            // Predicts the id AcquireFilesAsync will take. Example: id 7 expects 8, and any other
            // value afterwards means another pick ran or acquisition returned early without taking
            // an id.
            long acquisition = _fileAcquisitionId + 1;
            await AcquireFilesAsync(files, false);
            // The target is applied only if this batch loaded files, no target was chosen
            // meanwhile, and owner, send state and mode are unchanged.
            if (generation != (SelectionOwnerGeneration?.Invoke() ?? 0L) ||
                identity != SelectionOwnerIdentity?.Invoke() ||
                acquisition != _fileAcquisitionId || SelectedFiles.Count == 0 || _selectedTarget.IsSet ||
                _sendInFlight || _contentMode != SendContentMode.File)
                return;
            // A device is looked up by id. If it is found, both the view and the composer's
            // destination are set; if not, no target is chosen.
            if (target.Kind == ManualSendTargetKind.Device)
            {
                DeviceViewModel? device = _allDevices.FirstOrDefault(device =>
                    device.DeviceId == target.Id);
                if (device is not null)
                {
                    _selectedTarget = ManualSendTarget.Device(device.DeviceId, device.DeviceName);
                    _composer.SetDestination(new VellaTor.Core.Transfers.SendDestination.OwnDevice(
                        device.DeviceId, device.DeviceName));
                    RepaintSelection();
                    UpdateUi();
                    return;
                }
            }
            // A contact target goes through SelectContact, which does the contact-selection work.
            if (target.IsContact)
            {
                SendContactTargetViewModel? contact = _allContacts.FirstOrDefault(contact =>
                    contact.ContactUserId == target.Id);
                if (contact is not null) SelectContact(contact);
            }
        }
        /// <summary>
        /// Stops a running file check. Returns false when none is running.
        /// </summary>
        private bool CancelFileAcquisition()
        {
            if (!_checkingFiles)
                return false;
            // Taking a new id makes the pending result fail its id check even if validation
            // ignores the token.
            _fileAcquisitionId++;
            CancellationTokenSource? cancellation = _fileAcquisitionCancellation;
            // The source is detached before being cancelled. Disposing it is left to the
            // acquisition's own `using`.
            _fileAcquisitionCancellation = null;
            cancellation?.Cancel();
            // The flag is cleared here because the superseded acquisition's finally will no longer
            // clear it.
            _checkingFiles = false;
            UpdateUi();
            return true;
        }
        #endregion
        #endregion
    }
}
