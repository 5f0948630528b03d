using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using SkiaSharp;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Controls;

// Send is actions-first: mode cards/step rail first, then the destination rail.
// The state-bearing file panel, comment, clipboard disclosure, expiry and email
// link settings, and mode results remain long-lived named surfaces. Mode owns
// content, rail owns destination.

public partial class SendView : UserControl
{
    private readonly ObservableCollection<DeviceViewModel> _sendTargets = new();
    private readonly ObservableCollection<DeviceViewModel> _allDevices = new();
    private readonly ObservableCollection<SendContactTargetViewModel> _contactTargets = new();
    private readonly ObservableCollection<SendContactTargetViewModel> _allContacts = new();
    /// <summary>
    /// Contact ids that could never accept delivery, so a repaint can keep
    /// them and their mark.
    /// </summary>
    private readonly ContactReachabilityMarks _unreachableContacts = new();
    private readonly SendComposerViewModel _composer = new();


    private string? _selectedFilePath;
    private ManualSendTarget _selectedTarget;
    private bool _accountRosterKnown;
    private bool _contactSendAvailable;
    private bool _contactClipboardAvailable;
    private bool _contactClipboardImagesAvailable;
    private bool _fileNotesAvailable;
    private bool _devicesSectionExpanded = true;
    private bool _contactsSectionExpanded = true;
    private bool _contactClipboardSecurityReady;
    private string? _contactClipboardSecurityContactId;
    private string? _contactSecurityPendingFor;
    private bool _sendQueuedForSecurityCheck;
    private bool _linkSelected;
    private string? _activeShareLinkId;
    private ShareLinkSummaryViewModel? _activeShareLink;
    private string? _pendingContactId;
    private bool _preservePendingContactOnNextReset;
    private string? _destinationNotice;
    private SendContentMode _contentMode;
    private string? _contentSwitchNoticeKey;
    private ClipboardBundle? _clipboardBundle;
    private bool _clipboardRichWasDiscarded;
    private ManualSendOperationKind _operationKind;
    private string _destinationQuery = string.Empty;
    private int _modeEligibleDeviceCount;
    private bool _sendInFlight;
    /// <summary>Monotonic request/draft identity. Prevents an async clipboard
    /// capture from completing into a later mode, destination, draft or send.</summary>
    private long _draftRevision;
    private long _fileDraftGeneration;
    private bool _sendFailureVisible;
    private bool _singleCollectionRetryOnly;
    private long _statusRevision;
    /// <summary>Sources whose picker selection was queued for validation while a
    /// send was in flight, captured at the moment of the pick.</summary>
    private IReadOnlyList<(string Path, string Name)>? _pendingDrop;
    private string? _securityReviewContactId;
    private string? _keyRecoveryCode;
    private bool _keyRecoveryInFlight;
    /// <summary>The owner selected Cancel while a send was in flight. The
    /// operation cannot honestly stop before its final result, but its user-owned
    /// destination/mode selections are reset immediately.</summary>
    private bool _destinationClearedDuringOperation;
    /// <summary>Narrow desktop/tablet width at which the Mode + Destination
    /// workbench intentionally collapses into one full-width column.</summary>
    private const double SingleColumnBreakpoint = 560.0;
    private bool _workbenchIsStacked;
    private bool _workbenchLaidOut;
    private long _fileAcquisitionId;
    private CancellationTokenSource? _fileAcquisitionCancellation;
    private bool _checkingFiles;
    private readonly DesktopFileSelectionValidator _fileValidator = new();
    /// <summary>
    /// The narrower validator for sources restored from the local draft file.
    /// </summary>
    private readonly DesktopFileSelectionValidator _restoredSourceValidator =
        DesktopFileSelectionValidator.ForRestoredSources();
    /// <summary>
    /// The installed server's per-account daily file cap, server-authored.
    /// Null means not yet told, or unlimited.
    /// </summary>
    private int? _dailySendCap;
    /// <summary>
    /// Recipient address of the created link, so the created panel can state
    /// whether the email was sent. Cleared with it.
    /// </summary>
    private string? _shareLinkResultRecipientEmail;
    private bool _shareLinkResultEmailSent;
    /// <summary>
    /// Captured upload progress that the progress panel renders with name,
    /// size and percentage. Null keeps the indeterminate affordance.
    /// </summary>
    private UploadByteProgress? _fileUploadProgress;
    private string? _fileUploadName;
    private string? _batchStatusText;

    public event EventHandler<ManualSendTarget>? SendRequested;
    /// <summary>Raised when the user dismisses a finished operation's result from
    /// the detached status surface. MainWindow owns the cross-tab detached slot,
    /// so this view cannot clear it directly.</summary>
    public event EventHandler? FinishedOperationDismissed;
    public event EventHandler? ClipboardSnapshotRequested;
    public event EventHandler<TargetedClipboardSendRequest>? ClipboardSendRequested;
    public event EventHandler<ContactClipboardSendRequest>? ContactClipboardSendRequested;
    public event EventHandler<string>? ContactClipboardSecurityRequested;
    /// <summary>A contact's proof changed after it had been reviewed: open the
    /// review dialog again (arg = contact user id).</summary>
    public event EventHandler<string>? ContactSecurityReviewRequested;
    public event EventHandler<string>? FileSecurityReviewRequested;
    /// <summary>
    /// The owner chose to start this device's encrypted history over.
    /// Arg is the recovery code.
    /// </summary>
    public event EventHandler<string>? KeyRecoveryRequested;
    /// <summary>Asks to stop the send in flight.</summary>
    public event EventHandler? CancelSendRequested;
    public event EventHandler? RetrySendRequested;
    public event EventHandler? ShareLinkRequested;
    public event EventHandler<ShareLinkSummaryViewModel>? ShareLinkRevokeRequested;
    public event EventHandler? ShareLinkDetailsRequested;
    public event EventHandler<ShareLinkSummaryViewModel>? ShareLinkCopyRequested;
    public event EventHandler<ShareLinkSummaryViewModel>? ShareLinkRevealFileRequested;
    public event EventHandler<string>? FilePickerFailed;

    internal Func<long>? PickedFileMaxUploadBytesProvider { get; set; }
    internal Func<DateTimeOffset> NowUtc { get; set; } = () => DateTimeOffset.UtcNow;

    private void InvalidateFileAcquisitions()
    {
        // Incrementing the generation makes any file acquisition that started earlier stale. Its
        // result must be compared against this value before it is applied.
        _fileDraftGeneration++;
    }

    internal bool RetainsSingleCollectionFailure => _singleCollectionRetryOnly;
    internal long DraftRevision => _draftRevision;

    private void BeginDraftEdit()
    {
        // Any destination/content edit supersedes a private single-collection
        // retry and the old security failure/key path.
        _singleCollectionRetryOnly = false;
        _sendFailureVisible = false;
        ClearFinishedOperationStatus();
        // Bumping the revision here invalidates any clipboard capture token already handed out. A
        // capture that finishes after this edit fails IsCurrentClipboardCapture and is dropped.
        _draftRevision++;
        _operationKind = ManualSendOperationKind.None;
        SendProgressPanel.IsVisible = false;
        ManualSendRetryButton.IsVisible = false;
        ManualSendCancelButton.IsVisible = false;
        LinkResultPanel.IsVisible = false;
        _activeShareLink = null;
        _activeShareLinkId = null;
    }

    internal long BeginClipboardCapture()
    {
        // Returns -1 when no capture may start: a send is in flight or the mode is not Clipboard.
        // IsCurrentClipboardCapture rejects any negative revision, so a -1 token never matches.
        if (_sendInFlight || _contentMode != SendContentMode.Clipboard) return -1;
        BeginDraftEdit();
        ClearClipboardSnapshot();
        UpdateUi();
        return _draftRevision;
    }

    /// <summary>
    /// A capture result is accepted only when no edit, reset or send has happened since
    /// BeginClipboardCapture. For example, a capture that got revision 7 is discarded once another
    /// edit moves the revision to 8.
    /// </summary>
    internal bool IsCurrentClipboardCapture(long revision)
        => revision >= 0 && revision == _draftRevision && !_sendInFlight
            && _contentMode == SendContentMode.Clipboard;


    public SendView()
    {
        InitializeComponent();
        // The security review button depends on whether retry is shown, so it is re-synced on
        // every visibility change of the retry button.
        ManualSendRetryButton.PropertyChanged += (_, change) =>
        {
            if (change.Property == IsVisibleProperty) SyncSecurityReviewButton();
        };
        // Index 3 is expected to be the 168-hour item. The getter also returns 168 when nothing
        // valid is selected.
        LinkExpiryComboBox.SelectedIndex = 3;

        TargetDevicesList.ItemsSource = _sendTargets;
        TargetContactsList.ItemsSource = _contactTargets;

        // Drag and drop: the whole view is the drop target. DragOver and Drop
        // are added with handledEventsToo so the drop is caught whether or not
        // a child marked the routed event handled.
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
        // DragLeave ignores handled events, unlike DragOver and Drop. A child that handles the
        // leave does not clear the drop state here.
        AddHandler(DragDrop.DragLeaveEvent, OnDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);

        // Recompose code-driven text on a language switch while attached.
        AttachedToVisualTree += (_, _) =>
        {
            // The handler is removed before it is added, so repeated attaches never subscribe it
            // twice.
            Loc.Instance.CultureChanged -= RelocalizeCodeDrivenText;
            Loc.Instance.CultureChanged += RelocalizeCodeDrivenText;
            // Progress is re-rendered on attach and on becoming visible. A change captured while
            // the view was detached or hidden then appears without waiting for the next update.
            RenderFileUploadProgress();
        };
        DetachedFromVisualTree += (_, _) =>
            Loc.Instance.CultureChanged -= RelocalizeCodeDrivenText;
        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty && IsVisible) RenderFileUploadProgress();
        };

        UpdateUi();
    }

    public string? SelectedFilePath => _selectedFilePath;

    public ManualSendTarget SelectedTarget => _selectedTarget;
    public bool IsLinkDestination => _linkSelected;
    internal bool HasVisibleShareLinkDetails =>
        LinkResultPanel.IsVisible && LinkDetailsText.IsVisible && _activeShareLink is not null;
    public bool IsClipboardDestination => _contentMode == SendContentMode.Clipboard;
    internal ManualSendOperationKind OperationKind => _operationKind;
    internal bool IsSendInFlight => _sendInFlight;
    internal bool HasSendStatus => SendProgressPanel.IsVisible;
    /// <summary>
    /// The key recovery action exists only while the status panel is shown and a recovery code is
    /// held.
    /// </summary>
    internal bool HasKeyRecoveryAction => HasSendStatus && _keyRecoveryCode != null;
    internal void SelectContactFromRailForTest(SendContactTargetViewModel contact)
        => SelectContact(contact);
    internal IReadOnlyList<SendContactTargetViewModel> ContactTargetsForTest => _contactTargets;
    public VellaTor.Launcher.Cross.State.SendDraftState Draft => _composer.Draft;

    public int SelectedLinkExpiryHours
    {
        get
        {
            // Only the tags 1, 24, 48 and 168 are accepted. A missing, non-numeric or other tag
            // falls back to 168 hours.
            if (LinkExpiryComboBox.SelectedItem is ComboBoxItem selected
                && int.TryParse(selected.Tag?.ToString(), out var hours)
                && hours is 1 or 24 or 48 or 168)
            {
                return hours;
            }
            return 168;
        }
    }

    public string? SelectedLinkEmail =>
        string.IsNullOrWhiteSpace(LinkEmailTextBox.Text) ? null : LinkEmailTextBox.Text.Trim();

    public void ResetForGenericNavigation()
    {
        // The preserve flag is read and cleared first, so a contact queued by
        // PrepareContactNavigation survives exactly one reset. Any later reset clears the pending
        // contact.
        var preserveContact = _preservePendingContactOnNextReset;
        _preservePendingContactOnNextReset = false;
        if (!preserveContact) _pendingContactId = null;
        _contentSwitchNoticeKey = null;
        _destinationNotice = null;
        ClearPickedFileError();

        // Completion-only cleanup. After a rejected Send, navigating away from the
        // Envoyer tab must not erase the actionable status, retry control or private
        // retry basis.
        if (!_sendInFlight && !_sendFailureVisible)
        {
            _activeShareLink = null;
            _activeShareLinkId = null;
            _operationKind = ManualSendOperationKind.None;
            LinkResultPanel.IsVisible = false;
            SendProgressPanel.IsVisible = false;
            ManualSendCancelButton.IsVisible = false;
            ManualSendRetryButton.IsVisible = false;
        }

        // A queued contact replaces the previous destination, but not while a send is in flight.
        // During a send, the in-flight destination must stay as it is.
        if (preserveContact && !_sendInFlight)
        {
            BeginDraftEdit();
            _selectedTarget = ManualSendTarget.None;
            _linkSelected = false;
            _composer.ClearDestination();
            // File mode is forced only when there is no clipboard snapshot and no file selection.
            // This keeps a draft's content from being dropped just to show the contact.
            if (_clipboardBundle is null && !HasSelectedFiles)
            {
                _contentMode = SendContentMode.File;
                _composer.SelectMode(SendContentMode.File);
            }
        }

        LinkSettingsPanel.IsVisible = _linkSelected;
        PaintModeButtons();
        RepaintSelection();
        ApplySearch();
        UpdateUi();
    }
    public void ResetForSignOut()
    {
        // Invalidate before any state or filesystem cleanup. A pick that was
        // already suspended inside the platform provider must not repopulate the
        // signed-out surface when its Task finally returns.
        InvalidateFileAcquisitions();
        _singleCollectionRetryOnly = false;
        _sendFailureVisible = false;
        // The revision is bumped directly rather than through BeginDraftEdit. Any pending
        // clipboard capture is still invalidated, because the comparison fails.
        _draftRevision++;
        ClearFileUploadProgress();
        _pendingContactId = null;
        _preservePendingContactOnNextReset = false;
        // In-flight is cleared unconditionally, since the signed-out view must not show or gate on
        // the previous owner's send.
        _sendInFlight = false;
        ClearClipboardSnapshot();
        _contentMode = SendContentMode.File;
        // The composer reset must come before SyncCommentBoxToDraft and RenderFileCollection. Both
        // of those read the now-empty draft.
        _composer.ResetForOwnerChange();
        SyncCommentBoxToDraft();
        RenderFileCollection(); // clears the copied source list, panel and count
        _selectedTarget = ManualSendTarget.None;
        _destinationNotice = null;
        _contentSwitchNoticeKey = null;
        _linkSelected = false;
        _activeShareLink = null;
        _activeShareLinkId = null;
        _selectedFilePath = null;
        _operationKind = ManualSendOperationKind.None;
        _allContacts.Clear();
        _contactTargets.Clear();
        ResetContactClipboardSecurity();
        LinkEmailTextBox.Text = string.Empty;
        LinkResultPanel.IsVisible = false;
        LinkSettingsPanel.IsVisible = false;
        SendProgressPanel.IsVisible = false;
        ManualSendCancelButton.IsVisible = false;
        ManualSendRetryButton.IsVisible = false;
        SelectedFilePanel.IsVisible = false;
        ClearPickedFileError();
        PaintModeButtons();
        RepaintSelection();
        ApplySearch();
        UpdateUi();
    }

    internal void AbandonBatchForegroundForAccountChange()
    {
        // This only acts when the composer is locked by a batch. An editable composer has no batch
        // foreground to abandon.
        if (_composer.CanEdit) return;
        // Drop every queued or partially retained item before calling this
        // signed-in view clear of batch progress.
        _composer.ResetForOwnerChange();
        _destinationClearedDuringOperation = false;
        // In-flight is cleared only after the composer drops its queued items. This way UpdateUi
        // never sees an idle view that still holds batch items.
        _sendInFlight = false;
        UpdateUi();
    }

    /// <summary>
    /// Queues the next navigation's recipient selection. Callers on sign-in
    /// should pass null to clear the normal device preselection.
    /// </summary>
    public void PrepareContactNavigation(string? contactUserId)
    {
        // Null, empty or whitespace ids clear both the pending id and the preserve flag. The next
        // reset then falls back to the normal device preselection.
        if (string.IsNullOrWhiteSpace(contactUserId))
        {
            _pendingContactId = null;
            _preservePendingContactOnNextReset = false;
        }
        else
        {
            _pendingContactId = contactUserId;
            _preservePendingContactOnNextReset = true;
        }
    }

}
